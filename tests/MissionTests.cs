using System.IO;
using System.Text.RegularExpressions;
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
            Match name = Regex.Match(program.Printed, @"\tInitialize +\tFile Name = (SD\\\d{4}-\d+-\d+T\d+-\d+-\d+)\t");
            Assert.True(name.Success, program.Printed);
            Assert.True(File.Exists(Path.Combine(program.Folder, name.Groups[1].Value)));
            Assert.Matches(@"\tInitialize +\tVolume Total Size: +[1-9]\d*\t", program.Printed);
            Assert.Matches(@"\tInitialize +\tVolume Free Space: +[1-9]\d*\t", program.Printed);
        }
    }
}
