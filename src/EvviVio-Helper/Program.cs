using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Reflection;

namespace BelteLio
{
    internal static class Program
    {
        // Set to true to get verbosity.
        private const bool bDebug = false;
        // ASCII R s
        private const int sig1 = 82, sig2 = 115;

        // https://developer.chrome.com/extensions/nativeMessaging

        private const string NativeMessagingHostsRegKey = "Software\\Google\\Chrome\\NativeMessagingHosts\\"; // + ExtensionNamespace
        private const string NativeMessagingHostsFirefoxRegKey = "Software\\Mozilla\\NativeMessagingHosts\\"; // + ExtensionNamespace
        private const string UninstallRegKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";  // + AssemblyFileName

        // The repository path (our choice)
        private const string ExtensionNamespace = "fenneria.clickonce.helper";                                 // (our choice)

        private const string ManifestFileName = "com.evvivio.clickonce.json";
        private const string ManifestFirefoxFileName = "com.evvivio.clickonce.firefox.json";
        private const string NativeDescription = "EvviVio ClickOnce helper";
        private const string NativePublisher = "Eltedor Media";
        private const string NativeUninstallInfo = NativeDescription + " Uninstall";

        // Extension origin
        private const string ExtensionId = "YOUR_CHROME_EXTENSION_ID";

        private const string InstallRelativePath = @"EvviVio\ClickOnceHelper";
        private static readonly string[] ManifestTemplate = {
            "{{",
            "  \"name\": \"{0}\",",
            "  \"description\": \"{1}\",",
            "  \"path\": \"{2}\",",
            "  \"type\": \"stdio\",",
            "  \"allowed_origins\": [\"chrome-extension://{3}/\"]",
            "}}"
        };

        // https://developer.mozilla.org/en-US/Add-ons/WebExtensions/Native_messaging

        private static readonly string[] ManifestTemplateFirefox = {
            "{{",
            "  \"name\": \"{0}\",",
            "  \"description\": \"{1}\",",
            "  \"path\": \"{2}\",",
            "  \"type\": \"stdio\",",
            "  \"allowed_extensions\": [\"ClickOnceHelper@evvivio.com\"]",
            "}}"
        };

        private static void Main()
        {
            LogMessage(string.Format("{0} Started.", ExtensionNamespace));
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                bool isUninstall = false;
                bool verbose = true;
                for (var i = 1; i < args.Length; i++)
                {
                    // args[0] is the program path, hence the loop starts at 1. /Silent only
                    // suppresses message boxes.
                    if (args[i].Equals("/Uninstall", StringComparison.InvariantCultureIgnoreCase)) isUninstall = true;
                    else if (args[i].Equals("/Silent", StringComparison.InvariantCultureIgnoreCase)) verbose = false;

                    LogMessage(string.Format("args[] = {0}", args[i]));
                }

                if (isUninstall)
                {
                    Uninstall(verbose);
                }
                else
                {
                    string message = ReadGoogleNativeMessage();

                    // Started without a native message (for example by double-clicking), stdin
                    // gives a zero length and so an empty string, which is what triggers
                    // installation.
                    if (string.IsNullOrEmpty(message))
                    {
                        LogMessage("Empty string received. Running installation.");
                        Install(verbose);
                    }
                    else
                    {
                        LogMessage("STDIO received: " + message);
                        // Only a message of exactly this shape is acted on. Any other non-empty
                        // message gets no reply at all.
                        if (message.StartsWith("{\"url\":\"", StringComparison.InvariantCultureIgnoreCase) && message.EndsWith("\"}", StringComparison.InvariantCultureIgnoreCase))
                        {
                            string url = message.Substring("{\"url\":\"".Length, message.Length - "{\"url\":\"".Length - "\"}".Length);

                            LogMessage(string.Format("Command: {0}", url));
                            bool success = LaunchClickOnce(url);
                            if (success)
                            {
                                SendGoogleNativeMessage("{\"result\":\"OK\"}");
                            }
                            else
                            {
                                SendGoogleNativeMessage("{\"result\":\"FAILED\"}");
                            }
                        }

                    }
                }
            }
            catch { }
        }

        private static string GetLogFile()
        {
            return Path.Combine(Path.GetTempPath(), "com.evvivio.clickonce.debug.txt");
        }

        private static void LogMessage(string message)
        {
#pragma warning disable CS0162 // bDebug is a compile-time switch
            // bDebug is a compile-time constant. With it false, nothing is ever written to the
            // temp log.
            if (bDebug) File.AppendAllText(GetLogFile(), message + Environment.NewLine);
#pragma warning restore CS0162
        }

        private static string ReadGoogleNativeMessage()
        {
            LogMessage("Checking for STDIO...");
            string data;
            using (Stream stdin = Console.OpenStandardInput())
            {
                // Read the first 4 Bytes to get message size.
                byte[] lengthBytes = new byte[4];
                stdin.Read(lengthBytes, 0, 4);
                // BitConverter uses machine byte order, which matches the native-order length
                // prefix on little-endian Windows.
                int length = BitConverter.ToInt32(lengthBytes, 0);
                // Caps the buffer at 1 MiB (1048576 bytes), so a corrupt prefix cannot force a
                // huge allocation.
                if (length > 1048576)
                {
                    LogMessage(string.Format("Message length too big: {0}", length));
                    length = 1048576;
                }

                LogMessage(string.Format("Message length: {0}", length));

                // Read the message and convert to a string
                byte[] bytes = new byte[length];
                stdin.Read(bytes, 0, length);
                data = Encoding.UTF8.GetString(bytes);
            }
            return data;
        }

        private static void SendGoogleNativeMessage(string stringData)
        {
            int length = stringData.Length;

            // Writing to stdout. This is Google's "standard".
            Stream stdout = Console.OpenStandardOutput();

            // The first four bytes represent the length of the message.
            stdout.WriteByte((byte)((length >> 0) & 0xFF));
            stdout.WriteByte((byte)((length >> 8) & 0xFF));
            stdout.WriteByte((byte)((length >> 16) & 0xFF));
            stdout.WriteByte((byte)((length >> 24) & 0xFF));

            // Now writing the actual data.
            Console.Write(stringData);
        }

        private static bool LaunchClickOnce(string url)
        {
            // https://docs.microsoft.com/en-us/dotnet/api/system.diagnostics.process.start?view=netframework-4.0#System_Diagnostics_Process_Start_System_Diagnostics_ProcessStartInfo

            Uri uri;
            // The URL is pasted into a single rundll32 argument string. A space, tab, quote or
            // line break would split or extend that command line, so only absolute http/https URLs
            // without them are accepted.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || url.IndexOfAny(new[] { ' ', '\t', '"', '\r', '\n' }) >= 0)
            {
                return false;
            }

            using (Process proc = new Process())
            {
                proc.StartInfo = new ProcessStartInfo("rundll32.exe", "dfshim.dll,ShOpenVerbApplication " + url);
                proc.Start();
                // Waits at most 666 ms. The exit code is never read, so any URL that gets this far
                // counts as success.
                proc.WaitForExit(666);
            }

            return true; // Cannot really determine the exit status.
        }

        

        private static void Install(bool verbose)
        {
            try
            {
                string installPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), InstallRelativePath);
                string currentPath = Assembly.GetExecutingAssembly().Location;
                // The module file name names both the installed copy and the Uninstall key.
                // Uninstall recomputes it the same way, so both must stay in step.
                string fileName = Assembly.GetExecutingAssembly().ManifestModule.ScopeName;
                string newPath = Path.Combine(installPath, fileName);
                string manifestPath = Path.Combine(installPath, ManifestFileName);
                string manifestFirefoxPath = Path.Combine(installPath, ManifestFirefoxFileName);
                // Everything is written under HKEY_CURRENT_USER, so install and uninstall stay
                // per-user.
                string uninstallKey = string.Format(@"HKEY_CURRENT_USER\{0}{1}", UninstallRegKey, fileName);

                FileVersionInfo version = FileVersionInfo.GetVersionInfo(currentPath);
                
                Directory.CreateDirectory(installPath);
                // Overwrite is allowed, so running the installer again replaces an existing copy.
                File.Copy(currentPath, newPath, true);

                using (StreamWriter writer = new StreamWriter(manifestPath, false))
                {
                    // The doubled braces in the template are string.Format escapes for literal
                    // JSON braces. The path has its backslashes doubled so it stays a valid JSON
                    // string.
                    writer.Write(string.Format(string.Join("\n", ManifestTemplate),
                        ExtensionNamespace,
                        NativeDescription,
                        newPath.Replace(@"\", @"\\"), // Escape backslash
                        ExtensionId));
                }

                using (StreamWriter writer = new StreamWriter(manifestFirefoxPath, false))
                {
                    writer.Write(string.Format(string.Join("\n", ManifestTemplateFirefox),
                        ExtensionNamespace,
                        NativeDescription,
                        newPath.Replace(@"\", @"\\"))); // Escape backslash
                }

                // Chrome
                Registry.SetValue(string.Format(@"HKEY_CURRENT_USER\{0}{1}", NativeMessagingHostsRegKey, ExtensionNamespace), "", manifestPath);

                // Firefox
                Registry.SetValue(string.Format(@"HKEY_CURRENT_USER\{0}{1}", NativeMessagingHostsFirefoxRegKey, ExtensionNamespace), "", manifestFirefoxPath);

                // Register uninstaller
                Registry.SetValue(uninstallKey, "Comments", NativeUninstallInfo);
                Registry.SetValue(uninstallKey, "DisplayName", NativeUninstallInfo);
                Registry.SetValue(uninstallKey, "DisplayIcon", newPath);
                Registry.SetValue(uninstallKey, "DisplayVersion", string.Format("{0}.{1}", version.FileMajorPart, version.FileMinorPart));
                Registry.SetValue(uninstallKey, "Publisher", NativePublisher);
                Registry.SetValue(uninstallKey, "NoModify", 1);
                Registry.SetValue(uninstallKey, "NoRepair", 1);
                // Runs the installed copy with /Uninstall, which Main routes to Uninstall.
                Registry.SetValue(uninstallKey, "UninstallString", string.Format("{0} /Uninstall", newPath));
                Registry.SetValue(uninstallKey, "URLInfoAbout", "https://www.evvivio.example");

                LogMessage(string.Format("Installed to: {0}", newPath));

                if (verbose)
                    MessageBox.Show(NativeDescription + " installed successfully.", NativeDescription);
            }
            catch (Exception ex)
            {
                if (verbose)
                    MessageBox.Show(string.Format("The ClickOnce helper could not be installed:\n{0}", ex.Message), "Error");
            }
        }

        private static void Uninstall(bool verbose)
        {
            try
            {
                string installPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), InstallRelativePath);
                string assemblyFileName = Assembly.GetExecutingAssembly().ManifestModule.ScopeName;

                // Remove registry
                const string chromeKey = NativeMessagingHostsRegKey + ExtensionNamespace;
                // Without a throwOnMissing argument, DeleteSubKeyTree throws when the key is
                // absent. A missing key therefore skips every later step, including file removal.
                Registry.CurrentUser.DeleteSubKeyTree(chromeKey);

                const string mozKey = NativeMessagingHostsFirefoxRegKey + ExtensionNamespace;
                Registry.CurrentUser.DeleteSubKeyTree(mozKey);

                string uninstallKey = UninstallRegKey + assemblyFileName;
                Registry.CurrentUser.DeleteSubKeyTree(uninstallKey);

                // Remove files
                File.Delete(Path.Combine(installPath, ManifestFileName));
                File.Delete(Path.Combine(installPath, ManifestFirefoxFileName));

                if (verbose)
                    MessageBox.Show(NativeDescription + " uninstalled successfully.", NativeDescription);

                // choice /T 3 /D Y acts as a roughly 3-second delay. It gives this process time to
                // exit before rd removes the folder, since Windows will not delete a running
                // executable.
                ProcessStartInfo info = new ProcessStartInfo()
                {
                    Arguments = string.Format("/C choice /C Y /N /D Y /T 3 & rd /S /Q \"{0}\"", installPath),
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    FileName = "cmd.exe"
                };
                Process.Start(info);
            }
            catch (Exception ex)
            {
                if (verbose)
                    MessageBox.Show(string.Format("The ClickOnce helper could not be uninstalled:\n{0}", ex.Message), "Error");
            }
        }
    }
}
