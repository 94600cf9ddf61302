// The running program, shared by every test: the ports of stubs/ports.sh made once in a folder of
// its own, Program.Main started once there on a background thread, and what it prints kept.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace miniCPF.Tests
{
    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<RunningProgram>
    {
    }

    public class RunningProgram : IDisposable
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("miniCPF").FullName;
        private readonly Process ports;
        private readonly Dictionary<string, SerialPort> devs = new Dictionary<string, SerialPort>();
        private readonly StringWriter output = new Output();

        public RunningProgram()
        {
            ports = Process.Start(new ProcessStartInfo("bash", Path.Combine(AppContext.BaseDirectory, "ports.sh")) { WorkingDirectory = Folder });
            foreach (string port in new[] { "COM2", "COM3", "com4" })
            {
                Until(() => File.Exists(Path.Combine(Folder, port)) && File.Exists(Path.Combine(Folder, port + ".dev")), 10);
                devs[port] = new SerialPort(Path.Combine(Folder, port + ".dev")) { ReadTimeout = 3000 };
                devs[port].Open();
            }
            Directory.SetCurrentDirectory(Folder);
            Console.SetOut(output);
            new Thread(Program.Main) { IsBackground = true }.Start();
        }

        public string Printed
        {
            get { return output.ToString(); }
        }

        // The mission log file: SD\<date and time> in the program's folder
        public string Log()
        {
            string[] files = Directory.GetFiles(Folder, "SD\\*");
            if (files.Length == 0) return "";
            using (StreamReader reader = new StreamReader(new FileStream(files[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        public static bool Until(Func<bool> done, int seconds)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(100))
                if (DateTime.Now > end) return false;
            return true;
        }

        public void Dispose()
        {
            ports.Kill(true);
            Directory.Delete(Folder, true);
        }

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
