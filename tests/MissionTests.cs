/*
 * Tests the running program's mission side: the log file it opens, the order of states it logs,
 * the row layout of Logger.write, the limits of ByteQueue and the tick/tock timer. All tests share
 * the one RunningProgram fixture and read either its printed output or its log file, so each test
 * waits with Until for the program to produce what it checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace miniCPF.Tests
{
    [Collection("program")]
    public class MissionTests
    {
        private readonly RunningProgram program;

        public MissionTests(RunningProgram program)
        {
            this.program = program;
        }

        [Fact]
        public void LogStartOpensTheLogFileAndPrintsTheVolumeRows()
        {
            Assert.True(RunningProgram.Until(() => program.Printed.Contains("Volume Free Space:"), 10), program.Printed);
            // The file name is captured from the tab-separated Initialize row, as a path relative
            // to the program folder.
            Match name = Regex.Match(program.Printed, @"\tInitialize +\tFile Name = (SD\\\d{4}-\d+-\d+T\d+-\d+-\d+)\t");
            Assert.True(name.Success, program.Printed);
            Assert.True(File.Exists(Path.Combine(program.Folder, name.Groups[1].Value)));
            Assert.Matches(@"\tInitialize +\tVolume Total Size: +[1-9]\d*\t", program.Printed);
            Assert.Matches(@"\tInitialize +\tVolume Free Space: +[1-9]\d*\t", program.Printed);
        }

        private static List<string> States(IEnumerable<string[]> rows)
        {
            List<string> states = new List<string>();
            // Consecutive rows in the same state count once, trimmed of the state column's
            // padding, so states A, A, B, A give A, B, A.
            foreach (string[] row in rows)
                if (states.Count == 0 || states[states.Count - 1] != row[2].Trim()) states.Add(row[2].Trim());
            return states;
        }

        [Fact]
        public void MissionRunLogsEveryStateInTurn()
        {
            string[] expected = { "Initialize", "PreMissionDelay", "StartSurfaceOps", "WaitingForTimeSynch", "SurfaceOps",
                "StartAutoBallast", "Autoballast", "StartDescend", "Descend", "StartDescendPark", "DescendPark",
                "StartAscend", "Ascend", "StartAscendPark", "AscendPark", "SurfaceOps" };
            program.SynchTime();
            string[][] rows = null;
            Assert.True(RunningProgram.Until(() =>
            {
                rows = program.Rows();
                return States(rows).Count >= expected.Length;
            }, 30), program.Log());
            Assert.Equal(expected, States(rows));
            // The NC rows on their own must give the same sequence, without Initialize.
            Assert.Equal(expected.Skip(1), States(rows.Where(r => r[3] == "NC")));
            // SurfaceOps lasts its timeout after the synch timeout too
            TimeSpan surfaceOps = TimeSpan.Parse(rows.First(r => r[2].StartsWith("StartAutoBallast"))[1]) - TimeSpan.Parse(rows.First(r => r[2].StartsWith("SurfaceOps"))[1]);
            // Column 1 holds the time of day, so the span runs from the first SurfaceOps row to
            // the first StartAutoBallast row.
            Assert.InRange(surfaceOps.TotalSeconds, 9, 12);
        }

        [Fact]
        public void LoggerWriteMakesOneRowWithTheNumberInItsColumn()
        {
            program.Quiet(() =>
            {
                Logger.write(Logger.ColumnNums.comment, "Logger test", Logger.ColumnNums.pressure, 1234.5);
                // The row must end with the comment, then the pressure printed with six decimals
                // as 1234.500000, then fifteen tabs for the empty columns.
                Assert.Matches(@"\n\w{3} \d\d, \d{4}\t\d\d:\d\d:\d\d\.\d{3}\t\w+ *\tLogger test\t1234\.500000\t{15}\n$", program.Log());
                // A row longer than 256 bytes, with text that is more bytes than characters
                object[] values = new object[32];
                for (int i = 0; i < 16; i++)
                {
                    values[2 * i] = (Logger.ColumnNums)i;
                    values[2 * i + 1] = -100000.0;
                }
                values[1] = "Température";
                Logger.write(values);
                // Every number prints as -100000.000000, which is fourteen characters plus a tab,
                // so the fifteen numbers take 225 bytes. Température has eleven characters but
                // takes twelve bytes in UTF-8.
                Assert.EndsWith("\tTempérature" + string.Concat(Enumerable.Repeat("\t-100000.000000", 15)) + "\t\n", program.Log());
            });
        }

        [Fact]
        public void ByteQueueIsFirstInFirstOutAndThrowsWhenFullOrEmpty()
        {
            // ByteQueue keeps its messages in static fields: a copy of its own keeps the program's queue apart
            dynamic queue = Activator.CreateInstance(new AssemblyLoadContext(null, true)
                .LoadFromAssemblyPath(typeof(ByteQueue).Assembly.Location).GetType("miniCPF.ByteQueue"));
            // The queue is typed dynamic because its type belongs to a separate load context.
            // Message i holds i in two little-endian bytes, and 512 messages fit before Enqueue
            // throws.
            for (int i = 0; i < 512; i++) queue.Enqueue(new byte[] { (byte)i, (byte)(i >> 8) });
            Assert.Throws<InvalidOperationException>(() => { queue.Enqueue(new byte[1]); });
            for (int i = 0; i < 512; i++)
            {
                byte[] message = queue.Dequeue();
                Assert.Equal(i, message[0] | message[1] << 8);
            }
            // After all 512 messages come back in order, Dequeue on the empty queue must throw.
            Assert.Throws<InvalidOperationException>(() => { queue.Dequeue(); });
        }

        [Fact]
        public void TickTockPrintsTheElapsedMilliseconds()
        {
            CPFUtilities.tick();
            Thread.Sleep(300);
            CPFUtilities.tock();
            // The first elapsed-time match in the printed output is read, and the 1000 ms upper
            // bound leaves room for a slow thread wake-up.
            int elapsed = int.Parse(Regex.Match(program.Printed, @"Elapsed time \(mSec\) = (\d+)").Groups[1].Value);
            Assert.InRange(elapsed, 300, 1000);
        }
    }
}
