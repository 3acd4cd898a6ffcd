using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace BelteLio.Tests
{
    // Each test starts the built EvviVio-Helper.exe under mono, the way a user or the browser starts it,
    // with HOME and TMPDIR in a fresh folder and stubs/ first on PATH.
    public class ProgramTests
    {
        private const string ChromeKey = @"software\google\chrome\nativemessaginghosts\fenneria.clickonce.helper";
        private const string FirefoxKey = @"software\mozilla\nativemessaginghosts\fenneria.clickonce.helper";
        private const string UninstallKey = @"software\microsoft\windows\currentversion\uninstall\evvivio-helper.exe";

        /// <summary>
        /// xUnit builds a new instance per test, so every test gets its own HOME.
        /// </summary>
        private readonly string home = Directory.CreateTempSubdirectory("evvivio-").FullName;

        /// <summary>
        /// On Unix the backslash is a literal character, so this is one folder name. That backslash
        /// is why the manifests must escape it as \\ in JSON.
        /// </summary>
        private string InstallPath => Path.Combine(home, ".local", "share", @"EvviVio\ClickOnceHelper");
        private string InstalledExe => Path.Combine(InstallPath, "EvviVio-Helper.exe");
        private string ChromeManifest => Path.Combine(InstallPath, "com.evvivio.clickonce.json");
        private string FirefoxManifest => Path.Combine(InstallPath, "com.evvivio.clickonce.firefox.json");
        private string RundllLog => Path.Combine(home, "rundll32.log");

        private static string Metadata(string key) =>
            typeof(ProgramTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;

        private byte[] Run(string exe, byte[] input, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true };
            info.ArgumentList.Add(exe);
            foreach (string arg in args) info.ArgumentList.Add(arg);
            info.Environment["HOME"] = home;
            info.Environment["TMPDIR"] = home;
            // stubs/ comes first so that rundll32 resolves to the stub, which writes rundll32.log
            // into HOME.
            info.Environment["PATH"] = Metadata("StubsDir") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");

            using (Process proc = Process.Start(info)!)
            {
                // Closing stdin gives the helper end of input. Without it, a helper waiting for
                // another message would never exit.
                proc.StandardInput.BaseStream.Write(input);
                proc.StandardInput.Close();
                MemoryStream output = new MemoryStream();
                // Reads until the helper closes stdout, before waiting for exit.
                proc.StandardOutput.BaseStream.CopyTo(output);
                Assert.True(proc.WaitForExit(30000));
                return output.ToArray();
            }
        }

        private static byte[] Frame(string message)
        {
            byte[] data = Encoding.UTF8.GetBytes(message);
            // Native messaging frame: a 4-byte length in host byte order, then the UTF-8 bytes.
            // For example, "{}" on little-endian is 02 00 00 00 7B 7D.
            return BitConverter.GetBytes(data.Length).Concat(data).ToArray();
        }

        private string? RegistryValue(string key, string name)
        {
            // Mono keeps the registry on Unix as one values.xml per key under
            // $HOME/.mono/registry, with a folder per key segment. A key that was never written or
            // was deleted has no file, so this returns null.
            string file = Path.Combine(new[] { home, ".mono", "registry", "CurrentUser" }.Concat(key.Split('\\')).Append("values.xml").ToArray());
            return File.Exists(file)
                ? XDocument.Load(file).Root!.Elements("value").SingleOrDefault(v => (string?)v.Attribute("name") == name)?.Value
                : null;
        }

        private void InstallSilently()
        {
            Assert.Empty(Run(Metadata("HelperExe"), new byte[0], "/Silent"));
        }

        [Fact]
        public void InstallCopiesItselfWritesManifestsAndRegistersThem()
        {
            InstallSilently();

            Assert.True(File.Exists(InstalledExe));
            string escapedExe = "\"path\": \"" + InstalledExe.Replace(@"\", @"\\") + "\"";
            string chromeManifest = File.ReadAllText(ChromeManifest);
            string firefoxManifest = File.ReadAllText(FirefoxManifest);
            Assert.Contains(escapedExe, chromeManifest);
            Assert.Contains("\"allowed_origins\": [\"chrome-extension://", chromeManifest);
            Assert.Contains(escapedExe, firefoxManifest);
            Assert.Contains("\"allowed_extensions\": [\"ClickOnceHelper@evvivio.com\"]", firefoxManifest);

            Assert.Equal(ChromeManifest, RegistryValue(ChromeKey, ""));
            Assert.Equal(FirefoxManifest, RegistryValue(FirefoxKey, ""));
            Assert.Equal(InstalledExe + " /Uninstall", RegistryValue(UninstallKey, "UninstallString"));
        }

        [Fact]
        public void LaunchHandsHttpUrlToClickOnceAndAnswersOk()
        {
            byte[] answer = Run(Metadata("HelperExe"), Frame("{\"url\":\"https://apps.example.com/app.application\"}"));

            Assert.Equal(Frame("{\"result\":\"OK\"}"), answer);
            Assert.Equal("dfshim.dll,ShOpenVerbApplication https://apps.example.com/app.application\n", File.ReadAllText(RundllLog));
        }

        [Theory]
        [InlineData("ftp://apps.example.com/app.application")]
        [InlineData("https://apps.example.com/my app.application")]
        [InlineData("https://apps.example.com/app\"x.application")]
        public void LaunchRefusesUrlThatIsNotPlainHttp(string url)
        {
            byte[] answer = Run(Metadata("HelperExe"), Frame("{\"url\":\"" + url + "\"}"));

            Assert.Equal(Frame("{\"result\":\"FAILED\"}"), answer);
            // A refused URL must never reach rundll32.
            Assert.False(File.Exists(RundllLog));
        }

        [Fact]
        public void LaunchGivesNoAnswerToAnotherMessage()
        {
            // An unknown message gets no reply frame at all.
            Assert.Empty(Run(Metadata("HelperExe"), Frame("{\"text\":\"https://apps.example.com/app.application\"}")));
            Assert.False(File.Exists(RundllLog));
        }

        [Fact]
        public void UninstallRemovesKeysManifestsAndInstallFolder()
        {
            InstallSilently();

            Run(InstalledExe, new byte[0], "/Uninstall", "/Silent");

            Assert.Null(RegistryValue(ChromeKey, ""));
            Assert.Null(RegistryValue(FirefoxKey, ""));
            Assert.Null(RegistryValue(UninstallKey, "UninstallString"));
            Assert.False(File.Exists(ChromeManifest));
            Assert.False(File.Exists(FirefoxManifest));
            // The install folder may still exist briefly after the uninstall process returns, so
            // poll for up to 100 × 100 ms = 10 s.
            for (int i = 0; i < 100 && Directory.Exists(InstallPath); i++) Thread.Sleep(100);
            Assert.False(Directory.Exists(InstallPath));
        }
    }
}
