using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ProcUI.Licensing;
using Xunit;

namespace ProcUI.Tests
{
    public class LicenseTests
    {
        // The licence cache lives under the user's ApplicationData (XDG_CONFIG_HOME on Linux): point
        // that at a scratch folder before anything reads it, so no test touches the user's own files.
        [ModuleInitializer]
        internal static void UseScratchConfigFolder()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
                Directory.CreateTempSubdirectory("procui-tests-").FullName);
        }

        private static string RunScript(string script)
        {
            string drawing = Path.GetTempFileName();
            var output = new StringWriter();
            AcadHost.Host.Run(drawing, new StringReader(script), output);
            File.Delete(drawing);
            return output.ToString();
        }

        [Fact]
        public void LicenseStatusCommandReportsUnlicensedAndTheCachePath()
        {
            string output = RunScript("PROCLICENSESTATUS\n");

            Assert.Contains("Licensed: False", output);
            Assert.Contains("License File: " + LemonSqueezyLicense.GetLicenseFilePath(), output);
        }

        [Fact]
        public void LicenseIsRefusedWithNoCacheFile()
        {
            Assert.False(File.Exists(LemonSqueezyLicense.GetLicenseFilePath()));

            Assert.False(LemonSqueezyLicense.ValidateLicense());
            Assert.False(LemonSqueezyLicense.IsLicensed);
            Assert.Equal("No license cache found. Please activate.", LemonSqueezyLicense.StatusMessage);
        }

        [Fact]
        public void LicenseIsRefusedWithACacheFileFromAnotherMachine()
        {
            // Recent enough that no server check is due: only the hardware ID can refuse it.
            string path = LemonSqueezyLicense.GetLicenseFilePath();
            Assert.StartsWith(Path.GetTempPath(), path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(new LicenseData
            {
                LicenseKey = "key-of-another-machine",
                HardwareId = "hardware-id-of-another-machine",
                LastAttempt = DateTime.UtcNow,
                LastSuccessfulValidation = DateTime.UtcNow
            }));
            try
            {
                Assert.False(LemonSqueezyLicense.ValidateLicense());
                Assert.Equal("Hardware mismatch detected!", LemonSqueezyLicense.StatusMessage);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void HelpCommandFindsTheTechnicalManual()
        {
            string output = RunScript("PROCHELP\n");

            Assert.Contains("Opening technical manual: ", output);
            Assert.DoesNotContain("not found", output);
        }
    }
}
