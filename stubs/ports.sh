#!/bin/bash
# Stand-in for the float's serial wiring: one pseudo-terminal pair per port, made with socat in
# the current folder. The program opens COM2 (ADuC, Elmo), COM3 (GPS) and com4 (SBE41); the
# instruments' end of each is COM2.dev, COM3.dev and com4.dev.
# Given a command, runs it once the ports are made and removes them after; else runs until it is
# stopped or the process that started it ends.
trap 'kill $(jobs -p) 2>/dev/null' EXIT
for port in COM2 COM3 com4; do
    socat pty,raw,echo=0,link=$port pty,raw,echo=0,link=$port.dev &
done
if [ $# -eq 0 ]; then while kill -0 $PPID 2> /dev/null; do sleep 1; done; exit; fi
until [ -e COM2.dev ] && [ -e COM3.dev ] && [ -e com4.dev ]; do sleep 0.1; done
"$@"
