using System.IO;
using AcadHost;
using Xunit;

namespace ProcUI.Tests
{
    /// <summary>The command line's rules that every plug-in command rests on.</summary>
    public class HostTests
    {
        [Fact]
        public void UnknownCommandIsReportedAndTheScriptGoesOn()
        {
            string drawing = Path.GetTempFileName();
            File.WriteAllText(drawing, "LINE 0 0 10 10\n");
            var output = new StringWriter();

            Host.Run(drawing, new StringReader("NoSuchCommand\nnosuch2\n"), output);

            Assert.Contains("Unknown command \"NOSUCHCOMMAND\".", output.ToString());
            Assert.Contains("Unknown command \"NOSUCH2\".", output.ToString());
        }
    }
}
