/*
 * Registers and installs the extension for any browser executable given by its path. Install
 * rejects missing files and browsers from the built-in list. It then records the browser under
 * SOFTWARE\EltaRen\OtherBrowsers, keyed by the prefixed exe name and holding its crx version, and
 * adds a display label to the language-specific WebBrowser.json command config. For exe names
 * starting with 360, the name is appended to a shared process filter and the crx is handed
 * directly to the executable. Other browsers get a support folder copied from BrowserTemplate, and
 * fall back to the inherited install while an installed version is still missing. UnInstall
 * removes the registry entries, the config option and the support folder, and ExtractProgramIcon
 * saves the exe's icon as a PNG named by an MD5 hash of its path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using ZalveRen;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using System.Drawing;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace ZalveRen
{
    public class OtherInstaller : ChromeInstaller
    {
        /// <summary>
        /// Full path of the browser executable; its name without extension keys the registry entry,
        /// the config option, the process filter and the support folder.
        /// </summary>
        private string _browserPath;
        /// <summary>
        /// Prepended to the exe name to form the registry and config key; for example, foo.exe
        /// becomes ubfoo.
        /// </summary>
        private string _namePrefix = "ub";
        /// <summary>
        /// Stays empty until Install resolves it, so GetBrowserDisplayName returns an empty string
        /// before then.
        /// </summary>
        private string _displayName = "";
        /// <summary>
        /// Install refuses these exe names with code 55; Contains compares case-sensitively, so
        /// Chrome would not match chrome.
        /// </summary>
        private string[] _builtinSupportBrowser = { "chrome", "firefox", "msedge", "360chrome", "360ChromeX", "360se", "InnerBrowser" };
        public OtherInstaller(string browserPath)
        {
            _browserPath = browserPath;
        }

        public override int Install(InstallUser user)
        {
            // A missing executable returns 4 before anything is written.
            if (!File.Exists(_browserPath))
            {
                return 4;
            }

            string fileName = Path.GetFileNameWithoutExtension(_browserPath);
            // The name is taken without its extension, so C:\x\chrome.exe is compared as chrome.
            if (_builtinSupportBrowser.Contains(fileName))
            {
                return 55;
            }

            string name = _namePrefix + fileName;
            // 获得crx版本号
            string crxFile = Helper.FindCrxFile(SourceDir, GetManifestVersion());
            string crxFileName = new FileInfo(crxFile).Name;
            string[] crxFileInfo = crxFileName.Split(new[]
			{
				'_',
				'.'
			});
            // This throw is outside any catch in Install, so it reaches the caller as an exception
            // rather than a return code.
            if (crxFileInfo.Length != 6)
            {
                throw new Exception(Convert.ToString((int)MessageHeader.UnsupportedCRX));
            }
            string crxVersion = crxFileInfo[1] + "." + crxFileInfo[2] + "." + crxFileInfo[3] + "." + crxFileInfo[4];

            // Administrators write under HKLM and other users under HKCU; UnInstall and
            // GetInstalledCrxVersion look in both.
            var rootKey = ProcessExtensions.IsAdministrator() ? Registry.LocalMachine : Registry.CurrentUser;
            // CreateSubKey opens an existing key, so a reinstall overwrites location and version
            // in place.
            RegistryKey subKey = rootKey.CreateSubKey(@"SOFTWARE\EltaRen\" + @"OtherBrowsers");
            using (RegistryKey browserKey = subKey.CreateSubKey(name))
            {
                browserKey.SetValue("location", _browserPath);
                browserKey.SetValue("version", crxVersion);
            }
            subKey.Close();
            // The label is resolved after the registry write, so a config failure (54) leaves the
            // registry entry in place.
            _displayName = GetDisplayName(_browserPath);
            var result = AddBrowserTypeConfig(name, _displayName);
            if (result != 0)
                return result;

            // Exe names starting with 360 are installed directly here; every other name goes
            // through the template and the inherited install.
            if (fileName.StartsWith("360"))
            {
                // 将配置文件process_filter追加名称
                var filterFileName = Path.Combine(new string[] { SourceDir, "..", "..", "support", "360", "config.json" });
                if (Directory.Exists(Path.Combine(SourceDir, "..", "..", "support", "360")))
                {
                    if (File.Exists(filterFileName))
                    {
                        Installer.SetAccessControl(filterFileName);
                        JObject json = JObject.Parse(File.ReadAllText(filterFileName));
                        string processFilter = json.Value<string>("process_filter");
                        // The name is only appended when missing from the comma-separated list, so
                        // repeated installs do not duplicate it.
                        if (!processFilter.Split(',').Contains(fileName))
                        {
                            // For example, a filter "a,b" with exe name c becomes "a,b,c".
                            json["process_filter"] = processFilter + "," + fileName;
                            File.WriteAllText(filterFileName, json.ToString());
                        }
                    }
                }

                // The crx install runs even when the shared support folder or its config is
                // missing.
                return InstallOtherChromium();
            }
            else
            {
                // The template is used only if it exists; without it, no support folder is
                // created.
                var browserTemplate = Path.Combine(new string[] { SourceDir, "..", "..", "support", "BrowserTemplate" });
                if (Directory.Exists(browserTemplate))
                {
                    DirectoryInfo templateDir = new DirectoryInfo(browserTemplate);
                    templateDir.GetDirectories();

                    // Each browser gets its own support folder, named after the exe, which
                    // DeleteSupport later removes.
                    var supportDir = Path.Combine(new string[] { SourceDir, "..", "..", "support", fileName });
                    if (!Directory.Exists(supportDir))
                        Directory.CreateDirectory(supportDir);
                    // Only top-level template files are copied and existing copies are
                    // overwritten; a file that fails to copy is skipped without notice.
                    foreach (var file in templateDir.GetFiles())
                    {
                        string temp = Path.Combine(supportDir, file.Name);
                        try
                        {
                            file.CopyTo(temp, true);
                        }
                        catch (Exception)
                        {

                        }
                    }
                    // 写入配置文件支持的进程名
                    var filterFileName = Path.Combine(supportDir, "config.json");
                    if (File.Exists(filterFileName))
                    {
                        Installer.SetAccessControl(filterFileName);
                        JObject json = JObject.Parse(File.ReadAllText(filterFileName));
                        // Unlike the 360 case, the filter is replaced by this exe name alone, and
                        // on_off is set to 1.
                        json["process_filter"] = fileName;
                        json["on_off"] = 1;
                        File.WriteAllText(filterFileName, json.ToString());
                    }
                }

                // This calls the override below, which reads OtherBrowsers, where the version was
                // just written above, so the message host version normally decides whether the
                // inherited install runs.
                string installedVersion = GetInstalledCrxVersion();
                string installedMsgHostVersion = GetInstalledMsgHostVersion();
                // A browser that already has both versions returns 0 without reinstalling.
                if (string.IsNullOrEmpty(installedVersion) || string.IsNullOrEmpty(installedMsgHostVersion))
                {
                    return base.Install(user);
                }
                return 0;
            }
        }

        public override int UnInstall()
        {
            // Collects the EltaRen key from HKLM and from HKCU; OpenSubKey returns null for a
            // missing key, and the loop skips nulls.
            List<RegistryKey> rootKey = new List<RegistryKey>();
            try
            {
                // A failure to open HKLM, for example without admin rights, is ignored, but a
                // failure on HKCU returns AccessDenied.
                rootKey.Add(Registry.LocalMachine.OpenSubKey("SOFTWARE\\EltaRen", true));
            }
            catch
            {

            }
            try
            {
                rootKey.Add(Registry.CurrentUser.OpenSubKey("SOFTWARE\\EltaRen", true));
            }
            catch
            {
                return (int)MessageHeader.AccessDenied;
            }

            string filename = Path.GetFileNameWithoutExtension(_browserPath);
            string name = _namePrefix + filename;
            // Both roots are cleared, because Install may have written to either, depending on
            // admin rights at the time.
            for (int i = 0; i < rootKey.Count; i++)
            {
                var reg = rootKey[i];
                if (reg != null)
                {
                    RegistryKey browsersKey = reg.OpenSubKey("OtherBrowsers", true);
                    if (browsersKey != null)
                    {
                        if (browsersKey.GetSubKeyNames().Contains(name))
                        {
                            // DeleteSubKeyTree also removes any child keys under the browser
                            // entry.
                            browsersKey.DeleteSubKeyTree(name);
                        }
                        browsersKey.Close();
                    }
                    reg.Close();
                }
            }
            // The config and support-folder cleanup run whether or not a registry entry was found,
            // and their errors are logged or ignored rather than returned.
            DeleteBrowserTypeConfig(name);
            DeleteSupport();
            return 0;
        }

        public override string GetBrowserDisplayName()
        {
            return _displayName;
        }

        /// <summary>
        /// Looks for an Uninstall entry whose DisplayIcon starts with the exe path and uses its
        /// DisplayName; if none matches, the exe name without extension is kept.
        /// </summary>
        private string GetDisplayName(string programPath)
        {
            string exename = Path.GetFileNameWithoutExtension(programPath);
            var displayName = exename;
            // 1.HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall
            // 2.HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall
            // 3.HKEY_CURRENT_USER\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall
            // 4.HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall
            List<ProgramRegInfo> progRegList = new List<ProgramRegInfo>();
            progRegList.Add(new ProgramRegInfo(Registry.LocalMachine, "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall"));
            progRegList.Add(new ProgramRegInfo(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"));
            progRegList.Add(new ProgramRegInfo(Registry.CurrentUser, "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall"));
            progRegList.Add(new ProgramRegInfo(Registry.CurrentUser, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"));
            // A registry error ends the search and keeps whatever name has been found so far.
            try
            {
                for (int i = 0; i < progRegList.Count; i++)
                {
                    ProgramRegInfo pInfo = progRegList[i];
                    // A missing root returns null and is skipped.
                    RegistryKey progKey = pInfo._key.OpenSubKey(pInfo._subKey);
                    if (progKey != null)
                    {
                        foreach (var subkeyName in progKey.GetSubKeyNames())
                        {
                            using (RegistryKey productKey = progKey.OpenSubKey(subkeyName))
                            {
                                string iconPath = (string)productKey.GetValue("DisplayIcon");
                                // The prefix match accepts icon values that carry an index, such
                                // as the path followed by ",0"; the comparison is case-sensitive,
                                // so a path with different casing does not match.
                                if (iconPath != null && iconPath.StartsWith(programPath))
                                {
                                    var name = (string)productKey.GetValue("DisplayName");
                                    if (!string.IsNullOrEmpty(name))
                                    {
                                        displayName = name;
                                        // break leaves only the current root's loop; the later
                                        // roots are still scanned, and a match there overwrites
                                        // this one.
                                        break;
                                    }
                                }
                            }
                        }
                        progKey.Close();
                    }
                }
            }
            catch
            {
            }
            return displayName;
        }

        /// <summary>
        /// Returns the saved PNG path, or an empty string for a missing executable, an exe with no
        /// icon, or any exception.
        /// </summary>
        public override string ExtractProgramIcon()
        {
            try
            {
                if (!File.Exists(_browserPath))
                    return "";

                MD5 md5 = MD5.Create();
                // The MD5 hash of the path, in the default encoding, gives 16 bytes or 32 hex
                // characters, so each browser path keeps one fixed icon file that later calls
                // overwrite.
                byte[] hash = md5.ComputeHash(Encoding.Default.GetBytes(_browserPath));
                StringBuilder stringBuilder = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    stringBuilder.Append(hash[i].ToString("x2"));
                }
                string iconName = stringBuilder.ToString() + ".png";
                // Resolved to a full path so the returned location contains no ".." segments.
                string targetDir = Path.Combine(new string[] { SourceDir, "..", "..", "resources" });
                targetDir = Path.GetFullPath(targetDir);
                if (!Directory.Exists(targetDir))
                    Directory.CreateDirectory(targetDir);
                string outFile = Path.Combine(targetDir, iconName);

                IntPtr[] phicon = new IntPtr[1];
                uint[] piconid = new uint[1];
                // Asks for one icon of 128 by 128 pixels starting at index 0; count is the number
                // of icons extracted.
                uint count = Installer.PrivateExtractIcons(_browserPath, 0, 128, 128, phicon, piconid, 1, 0);
                // A zero count or a null handle means nothing was extracted, so no file is
                // written.
                if (count == 0 || phicon[0] == IntPtr.Zero)
                    return "";

                try
                {
                    using (Bitmap bitmap = Icon.FromHandle(phicon[0]).ToBitmap())
                    {
                        bitmap.Save(outFile, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                finally
                {
                    // The icon handle is released in finally, so a failed save does not keep it.
                    Installer.DestroyIcon(phicon[0]);
                }
                return outFile;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// ProcessCheck here is this class's private method, so it looks for running processes of
        /// this exe. The other steps follow the shared pattern: a numeric exception message becomes
        /// the return code, and anything else is logged and returns 99.
        /// </summary>
        private int InstallOtherChromium()
        {
            int ret = 0;

            try
            {
                ProcessCheck();
                AdminCheck();
                RegistryKey baseKey = Registry.CurrentUser;
                string appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                InstallHostFiles(baseKey, appDataDir);
                InstallCrxFile();
            }
            catch (Exception ex)
            {
                if (int.TryParse(ex.Message, out ret))
                {
                    return ret;
                }
                Console.WriteLine(ex);
                OutputError(ex.ToString());
                return 99;
            }

            return 0;
        }

        /// <summary>
        /// Throws code 53 as the message when a process with this exe name runs for the current
        /// user; InstallOtherChromium parses it back.
        /// </summary>
        private void ProcessCheck()
        {
            string fileName = Path.GetFileNameWithoutExtension(_browserPath);
            var userName = Installer.CurrentUserName();
            var processes = ProcessExtensions.GetProcessesByUser(fileName, userName);
            if (processes.Any())
            {
                throw new Exception(53.ToString());
            }
        }

        private void InstallCrxFile()
        {
            // 获得crx版本号
            string crxFile = Helper.FindCrxFile(SourceDir, GetManifestVersion());
            string crxFileName = new FileInfo(crxFile).Name;
            string[] crxFileInfo = crxFileName.Split(new[]
            {
                    '_',
                    '.'
                });
            // A name that does not split into six parts throws UnsupportedCRX before anything is
            // launched.
            if (crxFileInfo.Length != 6)
            {
                throw new Exception(Convert.ToString((int)MessageHeader.UnsupportedCRX));
            }
            string crxVersion = crxFileInfo[1] + "." + crxFileInfo[2] + "." + crxFileInfo[3] + "." + crxFileInfo[4];

            try
            {
                // A missing executable returns without an error, so the install still reports
                // success.
                if (!File.Exists(_browserPath))
                {
                    return;
                }
                using (Process process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo()
                    {
                        FileName = _browserPath,
                        Arguments = "\"" + crxFile + "\""
                    };
                    process.Start();
                }
            }
            catch (Exception)
            {
                // The browser installs the crx when it starts with it, so a failed start fails the install.
                throw new Exception(((int)MessageHeader.AccessDenied).ToString());
            }
        }

        /// <summary>
        /// Adds type as a key with displayName as its label to the sType options in the first
        /// parameter group of each Create or BindBrowser command that lists windows among its
        /// platforms, then rewrites the file. Returns 0 when the creator config folder is absent,
        /// and 54 when the command file is missing or cannot be processed.
        /// </summary>
        private int AddBrowserTypeConfig(string type, string displayName)
        {
            string lang = GetLang();
            string configFile = Path.Combine(new string[] { SourceDir, "..", "..", "gui", "resources", "creator", "commands", lang, "WebBrowser.json" });
            // The presence of config\creator decides whether anything is updated; its absence is
            // not treated as an error.
            if (!Directory.Exists(Path.Combine(new string[] { SourceDir, "..", "..", "config", "creator" })))
                return 0;

            if (!File.Exists(configFile))
            {
                Console.WriteLine("config file not exist " + configFile);
                return 54;
            }

            try
            {
                string txt = File.ReadAllText(configFile, System.Text.Encoding.UTF8);
                JArray jsonArray = JArray.Parse(txt);
                // Every matching command is updated, so both Create and BindBrowser get the
                // option.
                foreach (var command in jsonArray)
                {
                    var name = command.Value<string>("name");
                    if (name != null)
                    {
                        if (name == "Create" || name == "BindBrowser")
                        {
                            // A command without platforms is skipped; a matching command that has
                            // no groups or parameters throws, which the catch reports as 54.
                            var platforms = command.Value<JArray>("platforms");
                            if (platforms != null)
                            {
                                bool windowsSupport = false;
                                foreach (var platform in platforms)
                                {
                                    if (platform.Value<string>() == "windows")
                                    {
                                        windowsSupport = true;
                                        break;
                                    }
                                }
                                if (windowsSupport)
                                {
                                    JArray groups = command.Value<JArray>("groups");
                                    if (groups.Count > 0)
                                    {
                                        var group = groups[0];
                                        var parameters = group.Value<JArray>("parameters");
                                        foreach (var parameter in parameters)
                                        {
                                            var pname = parameter.Value<string>("name");
                                            if (pname == "sType")
                                            {
                                                var options = parameter.Value<JObject>("options");
                                                if (options == null)
                                                    break;
                                                // The indexer adds or replaces the entry, so
                                                // reinstalling the same browser updates its label
                                                // instead of adding a second one.
                                                options[type] = displayName;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // The file is rewritten even when no command matched; re-serializing does not keep
                // the original formatting.
                txt = jsonArray.ToString();
                File.WriteAllText(configFile, txt);
            }
            catch (Exception ex)
            {
                Console.WriteLine("add browser config error " + ex.ToString());
                return 54;
            }
            return 0;
        }

        /// <summary>
        /// Mirrors AddBrowserTypeConfig but removes the key and skips a missing one. It does not
        /// check for the creator config folder, and it only logs failures.
        /// </summary>
        private void DeleteBrowserTypeConfig(string type)
        {
            string lang = GetLang();
            string configFile = Path.Combine(new string[] { SourceDir, "..", "..", "gui", "resources", "creator", "commands", lang, "WebBrowser.json" });
            if (!File.Exists(configFile))
            {
                Console.WriteLine("config file not exist " + configFile);
                return;
            }
            try
            {
                string txt = File.ReadAllText(configFile, System.Text.Encoding.UTF8);
                JArray jsonArray = JArray.Parse(txt);
                foreach (var command in jsonArray)
                {
                    var name = command.Value<string>("name");
                    if (name != null)
                    {
                        if (name == "Create" || name == "BindBrowser")
                        {
                            var platforms = command.Value<JArray>("platforms");
                            if (platforms != null)
                            {
                                bool windowsSupport = false;
                                foreach (var platform in platforms)
                                {
                                    if (platform.Value<string>() == "windows")
                                    {
                                        windowsSupport = true;
                                        break;
                                    }
                                }
                                if (windowsSupport)
                                {
                                    JArray groups = command.Value<JArray>("groups");
                                    if (groups.Count > 0)
                                    {
                                        var group = groups[0];
                                        var parameters = group.Value<JArray>("parameters");
                                        foreach (var parameter in parameters)
                                        {
                                            var pname = parameter.Value<string>("name");
                                            if (pname == "sType")
                                            {
                                                var options = parameter.Value<JObject>("options");
                                                if (options == null || !options.ContainsKey(type))
                                                    break;
                                                options.Remove(type);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                txt = jsonArray.ToString();
                File.WriteAllText(configFile, txt);
            }
            catch (Exception ex)
            {
                Console.WriteLine("add browser config error " + ex.ToString());
            }
        }

        /// <summary>
        /// Searches HKCU in the default view, then the 64-bit HKLM and HKCU views on 64-bit
        /// systems, then the 32-bit views; the first non-null version wins. This covers both roots
        /// that Install may write to.
        /// </summary>
        protected override string GetInstalledCrxVersion()
        {
            string exename = Path.GetFileNameWithoutExtension(_browserPath);
            var name = _namePrefix + exename;
            List<RegistryKey> rootKey = new List<RegistryKey>();
            rootKey.Add(Registry.CurrentUser);
            // The 64-bit views are added only on a 64-bit operating system.
            if (Environment.Is64BitOperatingSystem)
            {
                rootKey.Add(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64));
                rootKey.Add(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64));
            }
            rootKey.Add(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32));
            rootKey.Add(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32));
            foreach (var key in rootKey)
            {
                using (RegistryKey subKey = key.OpenSubKey(@"SOFTWARE\EltaRen\OtherBrowsers\" + name))
                {
                    if (subKey != null)
                    {
                        object obj = subKey.GetValue("version");
                        if (obj != null)
                        {
                            return obj.ToString();
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Defaults to zh-CN; a missing file or a parse error keeps the default. The result selects
        /// the commands subfolder that holds WebBrowser.json.
        /// </summary>
        private string GetLang()
        {
            string lang = "zh-CN";
            string configFile = Path.Combine(new string[] { SourceDir, "..", "..", "config", "creator", "config.json" });
            if (File.Exists(configFile))
            {
                try
                {
                    string txt = File.ReadAllText(configFile, System.Text.Encoding.UTF8);
                    JObject jObject = JObject.Parse(txt);
                    if (jObject.ContainsKey("lang"))
                    {
                        lang = jObject.Value<string>("lang");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("read config error " + ex.ToString());
                }
            }
            return lang;
        }

        /// <summary>
        /// Removes the per-browser folder created from BrowserTemplate; deletion errors are
        /// ignored, so files in use can leave the folder behind.
        /// </summary>
        private void DeleteSupport()
        {
            string fileName = Path.GetFileNameWithoutExtension(_browserPath);
            var supportDir = Path.Combine(new string[] { SourceDir, "..", "..", "support", fileName });
            if (Directory.Exists(supportDir))
            {
                try
                {
                    Directory.Delete(supportDir, true);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
