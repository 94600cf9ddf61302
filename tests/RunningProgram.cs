// The running program, shared by every test: the ports of stubs/ports.sh made once in a folder of
// its own, Program.Main started once there on a background thread, and what it prints kept.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace miniCPF.Tests
{
    /// <summary>
    /// Every test in this collection shares one RunningProgram, and test parallelization is off.
    /// </summary>
    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<RunningProgram>
    {
    }

    public class RunningProgram
    {
        public readonly string Folder = Path.Combine(AppContext.BaseDirectory, "run");
        private readonly Dictionary<string, SerialPort> devs = new Dictionary<string, SerialPort>();
        private readonly StringWriter output = new Output();
        private bool synched;
        private string elmoInitSent;
        public bool SynchedBeforeRmc;

        // The ports end with this process, as the program does: it has no stop
        public RunningProgram()
        {
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            Directory.CreateDirectory(Folder);
            Process.Start(new ProcessStartInfo("bash", Path.Combine(AppContext.BaseDirectory, "ports.sh")) { WorkingDirectory = Folder });
            foreach (string port in new[] { "COM2", "COM3", "com4" })
            {
                Until(() => File.Exists(Path.Combine(Folder, port)) && File.Exists(Path.Combine(Folder, port + ".dev")), 10);
                devs[port] = new SerialPort(Path.Combine(Folder, port + ".dev")) { ReadTimeout = 3000 };
                devs[port].Open();
            }
            // Set before Main starts, so the program's relative paths, such as SD, land in Folder.
            Directory.SetCurrentDirectory(Folder);
            Console.SetOut(output);
            // No GPS time arrives before the synch timeout: the time is synched in SurfaceOps
            configFile.synchTimeTimeout = 3000;
            new Thread(Program.Main) { IsBackground = true }.Start();
        }

        public string Printed
        {
            get { return output.ToString(); }
        }

        // The mission log file: SD\<date and time> in the program's folder
        public string[][] Rows()
        {
            // Rows split on '\n' with empty rows dropped, fields on tabs; an empty or missing log
            // gives no rows.
            return Log().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(row => row.Split('\t')).ToArray();
        }

        public string Log()
        {
            string[] files = Directory.GetFiles(Folder, "SD\\*");
            if (files.Length == 0) return "";
            // FileShare.ReadWrite lets the log be read while the program still has it open for
            // writing.
            using (StreamReader reader = new StreamReader(new FileStream(files[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        public void Send(string port, string line)
        {
            devs[port].Write(line);
        }

        // What the program sent on the port until it sent the expected text, or for 3 s
        public string Receive(string port, string expected)
        {
            string received = "";
            // Text read on earlier polls is kept, so an expected text split across two reads is
            // still found.
            Until(() => (received += devs[port].ReadExisting()).Contains(expected), 3);
            return received;
        }

        // Elmo.init opens its port once per process: what it sent then
        public string InitElmo()
        {
            lock (this)
            {
                if (elmoInitSent == null)
                {
                    Elmo.init();
                    elmoInitSent = Receive("COM2", "ST;");
                }
                return elmoInitSent;
            }
        }

        // Feeds the GPS in SurfaceOps a GGA sentence and an RMC sentence without a fix, then the RMC
        // sentence that synchs the time
        public void SynchTime()
        {
            lock (this)
            {
                // Ports and program run once per process, so the time is synched at most once.
                if (synched) return;
                Assert.True(Until(() => Printed.Contains("\tSurfaceOps "), 15), Printed);
                Send("COM3", "$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47\r\n");
                Send("COM3", "$GPRMC,,V,,,,,,,,,,N*53\r\n");
                // Gives the program time to handle the no-fix sentences before the synch flag is
                // read.
                Thread.Sleep(1000);
                SynchedBeforeRmc = Program.timeSynched;
                Send("COM3", "$GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,111226,003.1,W*6A\r\n");
                synched = Until(() => Printed.Contains("After synchTime RTC.Now"), 10);
                Assert.True(synched, Printed);
            }
        }

        // Runs the action while the mission loop waits on its queue lock, so that no buffer is shared
        public void Quiet(Action action)
        {
            lock (Program.programLock)
            {
                Thread.Sleep(50);
                action();
            }
        }

        public static bool Until(Func<bool> done, int seconds)
        {
            // Polls every 100 ms and checks done before the deadline, so a condition already true
            // returns true even when seconds is 0.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(100))
                if (DateTime.Now > end) return false;
            return true;
        }

        /// <summary>
        /// The program thread writes while tests read, so both sides take the same lock.
        /// </summary>
        private class Output : StringWriter
        {
            public override void WriteLine(string value)
            {
                lock (this) base.WriteLine(value);
            }

            public override string ToString()
            {
                lock (this) return base.ToString();
            }
        }
    }
}
