/*
 * Tests the program's instrument handling, both by feeding lines to its serial ports and by
 * calling its parsers and controllers directly, then checking the log rows, static values and port
 * output. Every test shares the one RunningProgram fixture, so state carries over from test to
 * test: SynchTime and InitElmo act only on their first call, and direct parser calls go through
 * Quiet so that the mission loop holds off meanwhile.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using GHI.Premium.Hardware;
using Xunit;

namespace miniCPF.Tests
{
    [Collection("program")]
    public class InstrumentTests
    {
        private readonly RunningProgram program;

        public InstrumentTests(RunningProgram program)
        {
            this.program = program;
        }

        // A logged row: date, time, state, then the log array's header and its fields
        private static string Column(string[] row, Logger.ColumnNums column)
        {
            // The four fixed columns take indices 0 to 3, so column number n is at index 4 + n.
            return row[4 + (int)column];
        }

        [Fact]
        public void GpsRmcSynchsTheTimeAndLogsThePosition()
        {
            // SynchTime does nothing if another test already synched, so these asserts hold
            // whichever test runs first.
            program.SynchTime();
            Assert.False(program.SynchedBeforeRmc);
            // The RTC must read the RMC sentence's time, plus at most two minutes passed since the
            // synch.
            Assert.InRange(RealTimeClock.GetTime(), new DateTime(2026, 12, 11, 12, 35, 19), new DateTime(2026, 12, 11, 12, 37, 19));
            Assert.True(RunningProgram.Until(() => program.Log().Contains("RMC message for Time Synch"), 5), program.Log());
            string[][] rows = program.Rows();
            string[] comments = rows.Select(row => row[3]).ToArray();
            Assert.Contains(comments, c => c.StartsWith("Before synchTime DateTime.Now = "));
            Assert.Contains(comments, c => c.StartsWith("Before synchTime RTC.Now = "));
            Assert.Contains(comments, c => c.StartsWith("After synchTime DateTime.Now = "));
            Assert.Contains(comments, c => c.StartsWith("After synchTime RTC.Now = 12/11/2026 12:35:"));
            // Each coordinate column holds the value and its hemisphere, joined by a comma.
            string[] rmc = rows.Last(row => row[3] == "RMC message for Time Synch");
            Assert.Equal("4807.038,N", Column(rmc, Logger.ColumnNums.lat));
            Assert.Equal("01131.000,E", Column(rmc, Logger.ColumnNums.lon));
        }

        [Fact]
        public void Sbe41LinesAreLoggedWithTheirPressures()
        {
            string[] pressures = { "1001.25", "1002.50", "1003.75", "1004.00" };
            foreach (string pressure in pressures)
            {
                program.Send("com4", "   " + pressure + "\r\n");
                System.Threading.Thread.Sleep(1000);
            }
            // The first line has no line feed before it; a line sent while the port is closed for the
            // wake-up is read with the next one
            string[] logged = null;
            Assert.True(RunningProgram.Until(() => (logged = program.Rows().Where(row => row[3] == "SBE Message")
                .Select(row => Column(row, Logger.ColumnNums.pressure)).ToArray()).Length >= 2, 5), program.Log());
            // The first line sent is never logged, so with three rows logged they must be 1002.50,
            // 1003.75 and 1004.00, in that order.
            Assert.Equal(pressures.Skip(1).Take(logged.Length), logged);
        }

        private static string Sbe41Pressure(string line)
        {
            // The line is copied into a zero-filled 256-byte buffer. Parse returns NUL-separated
            // fields, and the trailing NUL padding is trimmed before splitting.
            byte[] message = new byte[256];
            Encoding.UTF8.GetBytes(line).CopyTo(message, 0);
            string[] fields = Encoding.UTF8.GetString(SBE41.parse(message)).TrimEnd('\0').Split('\0');
            Assert.Equal("SBE Message", fields[0]);
            // Field 0 is the header, so column number n is at index 1 + n.
            return fields[1 + (int)Logger.ColumnNums.pressure];
        }

        [Fact]
        public void Sbe41ParseTakesTheFirstNumberAfterTheHeader()
        {
            program.Quiet(() =>
            {
                Assert.Equal("1234.56", Sbe41Pressure("SBE41     1234.56\r"));
                Assert.Equal(1234.56, SBE41.pressure, 6);
                Assert.Equal("-3.25", Sbe41Pressure("SBE41 -3.25\r"));
                Assert.Equal(-3.25, SBE41.pressure, 6);
                // With two numbers after the header, only the first is taken.
                Assert.Equal("12.5", Sbe41Pressure("SBE41 12.5, 21.3\r"));
                Assert.Equal(12.5, SBE41.pressure, 6);
            });
        }

        private static bool ParseADuC(string packet)
        {
            byte[] bytes = new byte[256];
            Encoding.UTF8.GetBytes(packet).CopyTo(bytes, 0);
            // parseADuC is private and static, so it is reached by reflection and its boxed bool
            // is unboxed.
            return (bool)typeof(ADuC).GetMethod("parseADuC", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { bytes });
        }

        private static double BellowsPosition()
        {
            return (double)typeof(ADuC).GetField("bellowsPosition", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        [Fact]
        public void ADuCPacketsArePrintedAndParsed()
        {
            program.Send("COM2", "$ 1.234 29.50 3.30\r\n");
            Assert.True(RunningProgram.Until(() => program.Printed.Contains("$ 1.234 29.50 3.30\r\n"), 5), program.Printed);
            Assert.Equal(1.234, BellowsPosition(), 6);

            // A false result still stores the first number as the bellows position.
            Assert.False(ParseADuC("$ -2.5 27.90\r\n"));
            Assert.Equal(-2.5, BellowsPosition(), 6);
            Assert.True(ParseADuC("$ 125 29.50\r\n"));
            Assert.Equal(125, BellowsPosition(), 6);
            Assert.True(ParseADuC("$ 0.5 28.0 1.0 2.0 3.0 4.0 5.0 6.0 7.0 8.0 9.0 10.0 11.0 12.0 13.0\r\n"));
            Assert.Equal(0.5, BellowsPosition(), 6);
        }

        [Fact]
        public void ElmoInitStopsTheMotorAndSendJVRunsIt()
        {
            Assert.Equal("ST;", program.InitElmo());
            // The velocity goes out rounded to the nearest integer, so -1234.7 is sent as
            // JV=-1235.
            Elmo.sendJV(-1234.7);
            Assert.Equal("MO=1;JV=-1235;BG;", program.Receive("COM2", "BG;"));
        }

        private double PIDJogVelocity(string sbe41Line)
        {
            program.Quiet(() => Sbe41Pressure(sbe41Line));
            BuoyancyControl.PIDPlatformVelocity(0.1);
            string sent = program.Receive("COM2", "BG;");
            Match jogVelocity = Regex.Match(sent, "^MO=1;JV=(-?\\d+);BG;$");
            Assert.True(jogVelocity.Success, sent);
            return double.Parse(jogVelocity.Groups[1].Value);
        }

        [Fact]
        public void BuoyancyControlSendsTheVelocityFromThePressureChange()
        {
            // Order matters because the PID step keeps state: the same 0.05 reading gives 30769
            // first and 31953 next.
            program.InitElmo();
            // 0.05 dbar in the 0.5 s step from 0: the set point, then no change, then a fast descent
            Assert.Equal(30769, PIDJogVelocity("SBE41 0.05\r"));
            Assert.Equal(31953, PIDJogVelocity("SBE41 0.05\r"));
            Assert.Equal(-100000, PIDJogVelocity("SBE41 100.0\r"));
        }
    }
}
