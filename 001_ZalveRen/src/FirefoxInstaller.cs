using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZalveRen.Resources;

namespace ZalveRen
{
    /// <summary>
    /// Installs the native messaging host for Firefox, for the current user only. Installing the
    /// XPI itself is left to Firefox: it is only offered by launching the browser with the file.
    /// </summary>
    public class FirefoxInstaller : Installer
    {
        /// <summary>
        /// Firefox takes a port name without dots. It must equal the hard-coded key suffix in
        /// GetInstalledXpiVersion and GetInstalledMsgHostVersion.
        /// </summary>
        private const string NATIVE_PORT_NAME = "eltaren_msghost";

        /// <summary>
        /// Returns 0 on success and FirefoxRunning if Firefox is open for this user. Otherwise it
        /// returns the numeric MessageHeader code carried in an exception message, or 99. The user
        /// argument is not read: the install always goes to HKCU.
        /// </summary>
        public override int Install(InstallUser user)
        {
            var portName = NATIVE_PORT_NAME;

            try
            {
                var username = CurrentUserName();
                if (ProcessExtensions.GetProcessesByUser("firefox", username).Any())
                {
                    return (int)MessageHeader.FirefoxRunning;
                }

                // As in ChromeInstaller.AdminCheck, an elevated run as another account asks for
                // confirmation. IDNO (7) exits the process.
                if (ProcessExtensions.IsAdministrator())
                {
                    var currentUser = ProcessExtensions.GetCurrentUser();
                    var processUser = (Environment.UserDomainName + @"\" + Environment.UserName);
                    if (string.Compare(processUser, currentUser) != 0)
                    {
                        if (Installer.MessageBox(IntPtr.Zero,
                                string.Format(Messages.warnText, processUser, currentUser),
                                Messages.warnCaption, 0x44) == 7)
                        {
                            Environment.Exit(0);
                        }
                    }
                }

                var registryKey = Registry.CurrentUser;

                // appData directory inside of the user's local app directory
                var appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                // copy msghost related files to appdata directory
                var exePath = CopyHostFiles("firefox", appDataDir);

                // installed version string
                var installedVersion = string.Empty;
                // file name of the XPI plugin
                var xpiPath = Helper.FindXpiFile(SourceDir);

                // full path of the XPI plugin
                var xpiFullPath = Path.Combine(SourceDir, xpiPath);
                var parts = new FileInfo(xpiFullPath).Name.Split(new[] { '_', '.' });
                if (parts.Length != 7)
                {
                    throw new Exception(Convert.ToString((int)MessageHeader.UnsupportedXPI));
                }
                installedVersion = parts[2] + '.' + parts[3] + '.' + parts[4] + '.' + parts[5];

                // The found path may be either the install directory or firefox.exe itself. Both
                // forms become a full path to firefox.exe.
                var targetProgram = Helper.TryToFindFirefoxInstallDir();

                // -- 自动安装XPI也没有任何用处，不管安装不安装XPI，都要安装对应的 NMCORE
                try
                {
                    var programPath = targetProgram.EndsWith("firefox.exe") ? targetProgram : Path.Combine(targetProgram, "firefox.exe");
                    // Firefox is launched only if the executable exists. When it cannot be found,
                    // the XPI step is silently skipped and the host is still registered.
                    if (!(string.IsNullOrWhiteSpace(programPath) || !File.Exists(programPath) || !programPath.EndsWith("firefox.exe")))
                    {
                        // 最新版的Firefox不能使用命令行安装插件
                        new Process
                        {
                            StartInfo =
                            {
                                FileName = programPath,
                                Arguments = '"' + xpiFullPath + '"',
                            }
                        }.Start();
                    }
                }
                catch (Exception e)
                {
                    // A launch failure ends the install. The outer catch then returns it as 99
                    // unless its message is numeric.
                    throw;
                }

                try
                {
                    var localMsgHostDir = Path.Combine(appDataDir, "EltaRen");
                    if (!Directory.Exists(localMsgHostDir))
                    {
                        Directory.CreateDirectory(localMsgHostDir);
                    }

                    // Access rights are set on the directory before the manifest is written into
                    // it.
                    Installer.SetAccessControl(localMsgHostDir);

                    var manifestJsonFile = Path.Combine(localMsgHostDir, "manifest5_ff.json");

                    Console.Write(@"Saving manifest_ff.json ...");
                    var manifestJson = JObject.Parse(Helper.GetResourceAsString(@"manifest_firefox.json"));
                    manifestJson["path"] = exePath;

                    using (var file = new StreamWriter(new FileStream(manifestJsonFile, FileMode.Create, FileAccess.Write)))
                    {
                        file.Write(manifestJson.ToString(Formatting.Indented));
                        Console.WriteLine(@"succeed");
                    }


                    Installer.SetAccessControl(manifestJsonFile);

                    Console.Write(@"Writing registry under " + registryKey.ToString() + @"...");
                    var keyName = @"Software\Mozilla\NativeMessagingHosts\" + portName;
                    using (RegistryKey key = registryKey.CreateSubKey(keyName))
                    {
                        key?.SetValue(@"", manifestJsonFile);
                        // The XPI version is stored next to the manifest path.
                        // GetInstalledXpiVersion reports it from here, since Firefox keeps no
                        // comparable registry entry for the add-on.
                        key?.SetValue(@"version", installedVersion);
                    }

                    Console.WriteLine(@"succeed");
                }
                catch (UnauthorizedAccessException e)
                {
                    Console.WriteLine(e);
                    throw new Exception(Convert.ToString((int)MessageHeader.AccessDenied));
                }
                catch (System.Security.SecurityException e)
                {
                    Console.WriteLine(e);
                    throw new Exception(Convert.ToString((int)MessageHeader.AccessDenied));
                }
                catch (Exception e)
                {
                    // Errors other than access errors are reported as FailedOnIO.
                    Console.WriteLine(e);
                    throw new Exception(Convert.ToString((int)MessageHeader.FailedOnIO));
                }
            }
            catch (Exception e)
            {
                int ret;
                if (int.TryParse(e.Message, out ret))
                {
                    return ret;
                }
                else
                {
                    Console.WriteLine(e);
                    OutputError(e.ToString());
                    return 99; // unknown error
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns 16 whenever no exception occurs, whether or not a registration existed. Returns
        /// 7 for any failure. Only HKCU is touched.
        /// </summary>
        public override int UnInstall()
        {
            try
            {
                var registryKey = Registry.CurrentUser;
                var portName = NATIVE_PORT_NAME;
                var extensionRegistryPoint = @"Software\Mozilla\NativeMessagingHosts";

                using (RegistryKey subKey = registryKey.OpenSubKey(extensionRegistryPoint, true))
                {
                    var exists = subKey != null && subKey.GetSubKeyNames().Contains(portName);
                    if (exists)
                    {
                        using (RegistryKey manifestKey = subKey.OpenSubKey(portName))
                        {
                            // The default value is assumed to be present. If it is missing, the
                            // exception makes the method return 7.
                            var manifestFile = manifestKey.GetValue("").ToString();
                            if (File.Exists(manifestFile))
                            {
                                JObject manifestJson;
                                using (StreamReader file = File.OpenText(manifestFile))
                                {
                                    manifestJson = (JObject)JToken.ReadFrom(new JsonTextReader(file));
                                }

                                var exePath = (string)manifestJson["path"];

                                var username = CurrentUserName();
                                var processes = ProcessExtensions.GetProcessesByUser("EltaRenMsgHost", username);
                                foreach (int pid in processes)
                                {
                                    bool matched = false;

                                    IntPtr hprocess;
                                    uint capacity;
                                    StringBuilder fileNameBuilder;

                                    hprocess = Installer.OpenProcess(Installer.PROCESS_QUERY_LIMITED_INFORMATION,
                                        false, pid);
                                    fileNameBuilder = new StringBuilder(1024);
                                    capacity = (uint)fileNameBuilder.Capacity;
                                    if (Installer.QueryFullProcessImageName(hprocess, 0, fileNameBuilder, ref capacity) &&
                                        String.Equals(exePath, fileNameBuilder.ToString(), StringComparison.OrdinalIgnoreCase))
                                    {
                                        matched = true;
                                    }

                                    // The handle is released before any kill, whatever the outcome
                                    // of the path comparison.
                                    Installer.CloseHandle(hprocess);

                                    if (matched)
                                    {
                                        var process = System.Diagnostics.Process.GetProcessById(pid);
                                        process.Kill();
                                    }
                                }
                            }
                        }

                        // DeleteSubKeyTree also removes any subkeys under the port key.
                        subKey.DeleteSubKeyTree(portName);
                    }
                }
            }
            catch (Exception e)
            {
                return (int)MessageHeader.AccessDenied;
            }

            return 16; // no need to uninstall UbMsgHost
        }

        public override string VersionInfo()
        {
            var info = new ExtensionVersionInfo();
            var dir = SourceDir;

            try
            {
                // The same naming rule as in Install applies: version parts at indexes 2 to 5. A
                // shorter name reports InvalidFirefoxplugin, and Version is left unset.
                var xpiFileInfo = new FileInfo(Helper.FindXpiFile(dir));
                var nameParts = xpiFileInfo.Name.Split(new[] { '_', '.' });
                try
                {
                    info.Version = nameParts[2] + '.' + nameParts[3] + '.' + nameParts[4] + '.' + nameParts[5];
                }
                catch (Exception)
                {
                    Console.Error.WriteLine((int)MessageHeader.InvalidFirefoxplugin);
                }
            }
            catch (Exception)
            {
                Console.Error.WriteLine((int)MessageHeader.VersionNotFound);
            }

            var msgHostFile = Path.Combine(dir, "EltaRenMsgHost.exe");
            if (File.Exists(msgHostFile))
            {
                var fvi = FileVersionInfo.GetVersionInfo(msgHostFile);
                info.MsgHostVersion = fvi.FileVersion;
            }
            else
            {
                Console.Error.WriteLine((int)MessageHeader.VersionNotFound);
            }

            // Empty strings mean no registration was found.
            info.InstalledVersion = GetInstalledXpiVersion();
            info.InstalledMsgHostVersion = GetInstalledMsgHostVersion();

            return JsonConvert.SerializeObject(info);
        }

        /**
         * Returns the installed version of the XPI or the empty string.
         */
        protected virtual string GetInstalledXpiVersion()
        {
            var REGKEY = @"Software\Mozilla\NativeMessagingHosts\eltaren_msghost";

            try
            {
                // HKCU is checked first. The 32-bit HKLM view is also read, although Install
                // writes only to HKCU.
                foreach (RegistryKey baseKey in new RegistryKey[] { Registry.CurrentUser, RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32) })
                {
                    using (RegistryKey subkey = baseKey.OpenSubKey(REGKEY))
                    {
                        if (subkey != null)
                        {
                            var version = subkey.GetValue("version");

                            return version == null ? "1.0.0.0" : Convert.ToString(version);
                        }
                    }
                }
            }
            catch (Exception) { }
            return "";
        }

        /**
         * Returns the installed version of the NM host or the empty string.
         */
        protected virtual string GetInstalledMsgHostVersion()
        {
            var REGKEY = @"Software\Mozilla\NativeMessagingHosts\eltaren_msghost";

            try
            {
                // The version is that of the executable named in the registered manifest. A
                // manifest missing from disk moves on to the next hive.
                foreach (RegistryKey baseKey in new RegistryKey[] { Registry.CurrentUser, RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32) })
                {
                    using (RegistryKey subkey = baseKey.OpenSubKey(REGKEY))
                    {
                        if (subkey != null)
                        {
                            string manifestFile = subkey.GetValue("").ToString();
                            if (File.Exists(manifestFile))
                            {
                                JObject manifestJson;
                                using (StreamReader file = File.OpenText(manifestFile))
                                {
                                    manifestJson = (JObject)JToken.ReadFrom(new JsonTextReader(file));
                                }
                                return FileVersionInfo.GetVersionInfo((string)manifestJson["path"]).FileVersion;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            return "";
        }
    }
}
