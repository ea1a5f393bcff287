using System;
using System.Collections.Generic;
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
    /// Installs the native messaging host and the extension for Chrome-family browsers. Every
    /// registry path used is under Software\Google\Chrome, in either HKCU or the 32-bit view of
    /// HKLM. Failures travel as exceptions whose message is a numeric MessageHeader code, and
    /// Install turns that code back into its return value.
    /// </summary>
    public class ChromeInstaller : Installer
    {
        /// <summary>
        /// Extension IDs are used as registry subkey names and as profile directory and preference
        /// keys. The order of MV2 then MV3 matters: InstallCrxFile picks from the pair by indexing
        /// with manifest version minus 2.
        /// </summary>
        protected const string CRX_ID_OLD = "dcpbjfdnadeepmhmbbdifjnfhgaaiini";
        protected const string CRX_ID_MV2 = "nbacobmbjgnmmdangdadkbjiabhamnco";
        protected const string CRX_ID_MV3 = "ibaplnmplhenbbbdcmkjkncbcjdfifdf";
        /// <summary>
        /// Port name of the native host. It is the last path segment of the NativeMessagingHosts
        /// registry key.
        /// </summary>
        protected const string NATIVE_PORT_NAME = "cn.com.eltaren.msghost";

        /// <summary>
        /// Returns 0 on success and 2 when a global install is requested without elevation.
        /// Otherwise it returns the numeric MessageHeader code carried in an exception message, or
        /// 99 for anything else.
        /// </summary>
        public override int Install(InstallUser user)
        {
            try
            {
                // Both checks run before any registry or file change, so a running browser or a
                // declined prompt leaves the machine untouched. ProcessCheck throws a code that
                // the catch below returns; AdminCheck may end the process.
                ProcessCheck();
                AdminCheck();

                if (!ProcessExtensions.IsAdministrator() && user == InstallUser.Global)
                {
                    return 2; // administrator required for global install
                }

                RegistryKey baseKey = Registry.CurrentUser;
                string appdataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                // An elevated current-user install is treated like a global one unless
                // Helper.ChromeIsCurrentUser says otherwise. Only the global path writes to HKLM.
                // Before it does, it strips every local account's hive of earlier registrations,
                // so no per-user entry is left alongside the machine-wide one.
                if ((user == InstallUser.Current && ProcessExtensions.IsAdministrator() && !Helper.ChromeIsCurrentUser())
                    || user == InstallUser.Global)
                {
                    // clear hosts for all users both in HKLM and HKCU
                    // and install for HKLM
                    using (RegistryKey profileList = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
                    {
                        foreach (var sid in profileList.GetSubKeyNames())
                        {
                            // Only SIDs with the S-1-5-21 prefix (domain and local accounts) are
                            // visited. This skips the built-in service profiles such as S-1-5-18.
                            if (sid.StartsWith("S-1-5-21"))
                            {
                                using (RegistryKey subkey = profileList.OpenSubKey(sid))
                                {
                                    string profileDir = (string)subkey.GetValue("ProfileImagePath");
                                    // The user's hive is loaded from the profile so the clean-up
                                    // can run even when that user is not logged on. The callback
                                    // receives that hive's root key.
                                    RegistryApi.LoadFromProfile(sid, profileDir, delegate (RegistryKey userKey)
                                    {
                                        int cleared = ClearOldVersion(userKey, Path.Combine(profileDir, "AppData", "Local"));
                                        if (cleared != 0) throw new Exception(cleared.ToString());
                                        RemoveAllHost(userKey);
                                    });
                                }
                            }
                        }
                    }

                    // The 32-bit registry view is used so an HKLM entry lands in the same place
                    // whether this process runs as 32- or 64-bit. IsInHKLM and the version readers
                    // query the same view.
                    baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    // The parent of the common desktop folder is the public profile directory, for
                    // example C:\Users\Public. It serves as the shared data root for machine-wide
                    // files.
                    appdataDir = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)).Parent.FullName;
                    int cleared = ClearOldVersion(baseKey, appdataDir);
                    if (cleared != 0) throw new Exception(cleared.ToString());
                    RemoveAllHost(baseKey);
                }
                else
                {
                    // On the per-user path, only the current user's hive and local app data are
                    // cleared.
                    int cleared = ClearOldVersion(baseKey, appdataDir);
                    if (cleared != 0) throw new Exception(cleared.ToString());
                    RemoveAllHost(baseKey);
                }

                // install manifest.json and json out
                InstallHostFiles(baseKey, appdataDir);

                // install crx file
                InstallCrxFile(baseKey, appdataDir);
            }
            catch (Exception e)
            {
                // Inner failures throw exceptions whose message is a numeric code. A message that
                // parses as an integer is returned unchanged as the exit code.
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
        /// A global install is detected through its HKLM extension key, and removing it needs
        /// elevation; in that case the method returns 2. Otherwise the result is ClearOldVersion's:
        /// 0, or 7 if the registry could not be accessed. The native host registration is not
        /// removed here.
        /// </summary>
        public override int UnInstall()
        {
            var isInHKLM = false;
            if (IsInHKLM())
            {
                if (!ProcessExtensions.IsAdministrator())
                {
                    return 2; // administrator required for global install
                }
                else
                {
                    isInHKLM = true;
                }
            }

            var baseKey = Registry.CurrentUser;
            var appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            if (isInHKLM)
            {
                using (RegistryKey profileList = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
                {
                    foreach (var sid in profileList.GetSubKeyNames())
                    {
                        if (sid.StartsWith("S-1-5-21"))
                        {
                            using (RegistryKey subkey = profileList.OpenSubKey(sid))
                            {
                                string profileDir = (string)subkey.GetValue("ProfileImagePath");
                                // Each user's hive is cleared of the extension keys, and so is
                                // that user's Chrome profile preferences. The HKLM entry is
                                // cleared afterwards.
                                RegistryApi.LoadFromProfile(sid, profileDir, delegate (RegistryKey userKey)
                                {
                                    ClearOldVersion(userKey, Path.Combine(profileDir, "AppData", "Local"));
                                });
                            }
                        }
                    }
                }

                baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                appDataDir = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)).Parent.FullName;
                return ClearOldVersion(baseKey, appDataDir);
            }
            else
            {
                return ClearOldVersion(baseKey, appDataDir);
            }
        }

        public override string VersionInfo()
        {
            var info = new ExtensionVersionInfo();
            var dir = SourceDir;

            try
            {
                var crxFileInfo = new FileInfo(Helper.FindCrxFile(dir, GetManifestVersion()));
                var nameParts = crxFileInfo.Name.Split(new[] { '_', '.' });
                try
                {
                    info.Version = nameParts[1] + '.' + nameParts[2] + '.' + nameParts[3] + '.' + nameParts[4];
                }
                catch (Exception)
                {
                    // A name too short to index reports InvalidCRX on stderr, and Version is left
                    // unset. The rest of the report is still produced.
                    Console.Error.WriteLine((int) MessageHeader.InvalidCRX);
                }
            }
            catch (Exception)
            {
                Console.Error.WriteLine((int) MessageHeader.VersionNotFound);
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

            // The installed versions come from the registry. An empty string means nothing was
            // found or the lookup failed.
            info.InstalledVersion = GetInstalledCrxVersion();
            info.InstalledMsgHostVersion = GetInstalledMsgHostVersion();

            // The result is serialised JSON. Errors for individual fields go to stderr as numeric
            // codes, so stdout carries only this JSON.
            return JsonConvert.SerializeObject(info);
        }

        /// <summary>
        /// 先检查chrome是否在运行，Issue:https://stackoverflow.com/questions/18419592/why-does-chrome-extension-remain-in-the-extensions-list-after-the-registry-key
        /// </summary>
        /// <exception cref="Exception"></exception>
        protected void ProcessCheck()
        {
            String user = CurrentUserName();
            if (ProcessExtensions.GetProcessesByUser("chrome", user).Any())
            {
                throw new Exception(Convert.ToString((int)MessageHeader.ChromeRunning));
            }

            if (ProcessExtensions.GetProcessesByUser("msedge", user).Any())
            {
                throw new Exception(Convert.ToString((int)MessageHeader.EdgeRunning));
            }

            if (ProcessExtensions.GetProcessesByUser("360se", user).Any())
            {
                throw new Exception(Convert.ToString((int)MessageHeader.Se360Running));
            }

            if (ProcessExtensions.GetProcessesByUser("360ent", user).Any())
            {
                throw new Exception(Convert.ToString((int)MessageHeader.Ent360Running));

            }

            if (ProcessExtensions.GetProcessesByUser("360chrome", user).Any() ||
                    ProcessExtensions.GetProcessesByUser("360ChromeX", user).Any())
            {
                throw new Exception(Convert.ToString((int)MessageHeader.Chrome360Running));

            }

            // A running host would keep its executable locked, so CopyHostFiles could not replace
            // it.
            if (ProcessExtensions.GetProcessesByUser("EltaRenMsgHost", user).Any())
            {
                throw new Exception(Convert.ToString((int)MessageHeader.MsgHostRunning));
            }
        }

        /// <summary>
        /// 检查用户是否是管理员用户, 并且当前用户是否和操作系统记录的当前用户一致, 不一致需要弹出窗口进行提示
        /// </summary>
        protected void AdminCheck()
        {
            // The check only applies when elevated. Elevation can run the process as a different
            // account from the one logged on to the session, and HKCU and local app data would
            // then belong to that other account.
            if (ProcessExtensions.IsAdministrator())
            {
                string currentUser = ProcessExtensions.GetCurrentUser();
                string user = (Environment.UserDomainName + "\\" + Environment.UserName);
                if (string.Compare(user, currentUser) != 0)
                {
                    if (Installer.MessageBox(IntPtr.Zero,
                            string.Format(Messages.warnText, user, currentUser),
                            Messages.warnCaption, 0x44) == 7)
                    {
                        Environment.Exit(0);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the host manifest to &lt;appDataDir&gt;\EltaRen\manifest5.json, with "path" set
        /// to the copied executable. The manifest's location becomes the default value of the
        /// NativeMessagingHosts\&lt;port&gt; key. Any failure is rethrown as AccessDenied.
        /// </summary>
        protected void InstallHostFiles(RegistryKey baseKey, string appDataDir)
        {
            string installedManifestLocation;
            var portName = NATIVE_PORT_NAME;

            // copy msghost related files to appdata directory
            var exePath = CopyHostFiles("chrome", appDataDir);

            //generate manifest for native client and write to disk
            try
            {
                var manifestJsonFile = Path.Combine(Path.Combine(appDataDir, "EltaRen"), "manifest5.json");
                Console.Write(@"Saving manifest.json ...");
                var manifestJson = JObject.Parse(Helper.GetResourceAsString(@"manifest_chrome.json"));
                manifestJson["path"] = exePath;

                // FileMode.Create truncates an existing manifest, so a reinstall overwrites it
                // rather than appending to it.
                using (var file = new StreamWriter(new FileStream(manifestJsonFile, FileMode.Create, FileAccess.Write)))
                {
                    file.Write(manifestJson.ToString(Formatting.Indented));
                    Console.WriteLine(@"succeed");
                }

                Installer.SetAccessControl(manifestJsonFile);

                Console.Write(@"Writing registry under " + baseKey.ToString() + @"...");
                installedManifestLocation = @"Software\Google\Chrome\NativeMessagingHosts\" + portName;
                using (RegistryKey key = baseKey.CreateSubKey(installedManifestLocation))
                {
                    // The default (unnamed) value holds the manifest path. RemoveAllHost and
                    // GetInstalledMsgHostVersion read the same value back.
                    key?.SetValue(@"", manifestJsonFile);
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
                Console.WriteLine(e);
                throw new Exception(Convert.ToString((int)MessageHeader.AccessDenied));
            }
        }

        /// <summary>
        /// Copies the CRX into &lt;appDataDir&gt;\EltaRen\msghost5\chrome and registers it as an
        /// external extension, using the "path" and "version" values. A file name that does not
        /// split into exactly six parts throws UnsupportedCRX before anything is copied.
        /// </summary>
        private void InstallCrxFile(RegistryKey baseKey, string appDataDir)
        {
            // The manifest version must be 2 or 3. Version 2 picks CRX_ID_MV2 and version 3 picks
            // CRX_ID_MV3; any other value throws IndexOutOfRange, which is not inside the try
            // below.
            string crxId = new[] { CRX_ID_MV2, CRX_ID_MV3 }[GetManifestVersion() - 2];
            string crxFilePath = Helper.FindCrxFile(SourceDir, GetManifestVersion());
            var parts = new FileInfo(crxFilePath).Name.Split(new[] { '_', '.' });
            // Six parts means name_a_b_c_d.crx: one name segment, four version numbers, and the
            // extension.
            if (parts.Length != 6)
            {
                throw new Exception(Convert.ToString((int)MessageHeader.UnsupportedCRX));
            }
            string version = parts[1] + '.' + parts[2] + '.' + parts[3] + '.' + parts[4];

            try
            {
                Console.WriteLine(@"Crx found @ " + crxFilePath + @", version " + version);
                var crxFileName = new FileInfo(crxFilePath).Name;
                var destDir = Path.Combine(appDataDir, "EltaRen", "msghost5", "chrome");
                if (!Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                var localPath = Path.Combine(destDir, crxFileName);

                Console.WriteLine(@"Copy crx " + crxFilePath + @" to " + localPath);

                // File.Copy without overwrite would fail on an existing file, so the old copy is
                // deleted first.
                if (File.Exists(localPath))
                {
                    File.Delete(localPath);
                }

                File.Copy(crxFilePath, localPath);

                Installer.SetAccessControl(localPath);

                string crxKey = @"Software\Google\Chrome\Extensions\" + crxId;
                using (RegistryKey key = baseKey.CreateSubKey(crxKey))
                {
                    key?.SetValue(@"path", localPath);
                    key?.SetValue(@"version", version);
                }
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
                // Errors other than access errors are reported as FailedOnCopyCRX rather than
                // AccessDenied.
                Console.WriteLine(e.Message);
                throw new Exception(Convert.ToString((int)MessageHeader.FailedOnCopyCRX));
            }
        }

        /**
         * Returns the installed version of the CRX or the empty string.
         */
        protected virtual string GetInstalledCrxVersion()
        {
            var REGKEY_TMPL = @"Software\Google\Chrome\Extensions\";

            try
            {
                // HKCU is checked before HKLM. Within each hive, MV3 is checked before MV2 when
                // the manifest version is 3 or more. The first key found wins, even if its version
                // value is missing, in which case the result is null.
                foreach (RegistryKey baseKey in new RegistryKey[] { Registry.CurrentUser, RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32) })
                {
                    if (GetManifestVersion() >= 3)
                    {
                        using (RegistryKey subkey = baseKey.OpenSubKey(REGKEY_TMPL + CRX_ID_MV3))
                        {
                            if (subkey != null)
                            {
                                return subkey.GetValue("version") as string;
                            }
                        }
                    }
                    using (RegistryKey subkey = baseKey.OpenSubKey(REGKEY_TMPL + CRX_ID_MV2))
                    {
                        if (subkey != null)
                        {
                            return subkey.GetValue("version") as string;
                        }
                    }
                }
                // The oldest extension ID is looked up only in HKCU, and only after neither
                // current ID was found in either hive.
                using (RegistryKey subkey = Registry.CurrentUser.OpenSubKey(REGKEY_TMPL + CRX_ID_OLD))
                {
                    if (subkey != null)
                    {
                        return subkey.GetValue("version") as string;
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
            // The installed host version is the file version of the executable that the registered
            // manifest points to. A manifest that is registered but no longer on disk falls
            // through to the next hive.
            var REGKEY = @"Software\Google\Chrome\NativeMessagingHosts\" + NATIVE_PORT_NAME;

            try
            {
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

        /// <summary>
        /// Deletes this host's NativeMessagingHosts registration from the given hive. Before that,
        /// it ends any process of the checked name, owned by the current user, whose image path
        /// equals the manifest's "path". Only processes at that exact path are killed, compared
        /// without regard to case.
        /// </summary>
        protected static void RemoveAllHost(RegistryKey baseKey)
        {
            var portName = NATIVE_PORT_NAME;
            var extensionsKey = @"Software\Google\Chrome\NativeMessagingHosts";
            using (RegistryKey subKey = baseKey.OpenSubKey(extensionsKey, true))
            {
                if (subKey != null)
                {
                    var exists = subKey.GetSubKeyNames().Contains(portName);
                    if (exists)
                    {
                        using (RegistryKey manifestKey = subKey.OpenSubKey(portName))
                        {
                            // The default value is assumed to exist on the port key; if it is
                            // missing, ToString throws out of this method.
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
                                    // Paths longer than 1024 characters make the query fail, and
                                    // such a process is then left running.
                                    fileNameBuilder = new StringBuilder(1024);
                                    capacity = (uint)fileNameBuilder.Capacity;
                                    if (Installer.QueryFullProcessImageName(hprocess, 0, fileNameBuilder, ref capacity) &&
                                        String.Equals(exePath, fileNameBuilder.ToString(), StringComparison.OrdinalIgnoreCase))
                                    {
                                        matched = true;
                                    }

                                    // The handle is closed before any kill, so it is released
                                    // whether or not the paths matched.
                                    Installer.CloseHandle(hprocess);

                                    if (matched)
                                    {
                                        var process = System.Diagnostics.Process.GetProcessById(pid);
                                        process.Kill();
                                    }
                                }
                            }
                        }

                        // DeleteSubKey throws if the port key has child keys. The host key written
                        // by this installer has none.
                        subKey.DeleteSubKey(portName);
                    }
                }
            }
        }

        /// <summary>
        /// Reports a machine-wide install when the 32-bit HKLM view holds either current extension
        /// ID. The oldest ID is not considered.
        /// </summary>
        private static bool IsInHKLM()
        {
            String extensionsKey = @"Software\Google\Chrome\Extensions";
            using (RegistryKey subKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(extensionsKey))
            {
                return subKey != null && (subKey.GetSubKeyNames().Contains(CRX_ID_MV2) || subKey.GetSubKeyNames().Contains(CRX_ID_MV3));
            }
        }

        /// <summary>
        /// Removes both current extension IDs from the hive's Extensions key, and strips them from
        /// every Chrome profile under appDataDir. Returns 7 as soon as a step fails; an ID that
        /// comes later is then not processed.
        /// </summary>
        private static int ClearOldVersion(RegistryKey baseKey, string appDataDir)
        {
            foreach (string crxId in new[] { CRX_ID_MV2, CRX_ID_MV3 })
            {
                //clear old version and preferences
                try
                {
                    String extensionsKey = @"Software\Google\Chrome\Extensions";
                    using (RegistryKey subKey = baseKey.OpenSubKey(extensionsKey, true))
                    {
                        if (subKey != null && subKey.GetSubKeyNames().Contains(crxId))
                            subKey.DeleteSubKey(crxId);
                    }

                    ClearPreference(Path.Combine(appDataDir, "Google", "Chrome", "User Data"), crxId);
                }
                catch (Exception)
                {
                    //can not clear current version
                    return (int)MessageHeader.AccessDenied;
                }
            }
            return 0;
        }

        /// <summary>
        /// Removes every trace of crxId from each profile directory under userDataDir: the unpacked
        /// extension folder, Secure Preferences, and Preferences. Each step swallows its own errors
        /// so that the other profiles are still processed. A missing userDataDir is a no-op.
        /// </summary>
        protected static void ClearPreference(string userDataDir, string crxId)
        {
            if (!Directory.Exists(userDataDir))
            {
                return;
            }

            // Every subdirectory is treated as a profile, such as Default or Profile 1. A
            // non-profile folder simply has none of the files, so nothing happens there.
            foreach (var profileDir in Directory.GetDirectories(userDataDir))
            {
                // remove from extensions folder
                try
                {
                    var extDir = Path.Combine(profileDir, "Extensions", crxId);
                    if (Directory.Exists(extDir))
                    {
                        Directory.Delete(extDir, true);
                    }
                }
                catch (System.Exception) { }

                // remove from secure preferences
                String securePreferenceFile = Path.Combine(profileDir, "Secure Preferences");
                if (File.Exists(securePreferenceFile))
                {
                    Console.WriteLine("Secure Preferences found. open now.");
                    try
                    {
                        String secureContent = "";
                        JObject preferencesJson;
                        using (StreamReader file = File.OpenText(securePreferenceFile))
                        {
                            secureContent = file.ReadToEnd();
                        }

                        // The entry is removed from both extensions.settings and its MAC in
                        // protection.macs. Removing only one of them would leave a settings entry
                        // without a matching hash, or the reverse.
                        preferencesJson = JObject.Parse(secureContent);

                        // remove extension entry from plain objects
                        try
                        {
                            ((JObject)preferencesJson["extensions"]["settings"])?.Remove(crxId);
                        }
                        catch (Exception) { /* could be missing */ }

                        // remove extension hashes from secure preferences
                        try
                        {
                            ((JObject)preferencesJson["protection"]["macs"]["extensions"]["settings"])?.Remove(crxId);
                        }
                        catch (Exception) { /* could be missing */ }

                        // FileMode.Create truncates the file before writing, and FileShare.None
                        // makes the write fail while another process holds the file open. Such a
                        // failure is caught below, and the profile is left as it was read.
                        using (var file = new StreamWriter(new FileStream(securePreferenceFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None)))
                        {
                            var jsonStr = preferencesJson.ToString(Formatting.None);
                            file.Write(jsonStr);
                        }

                        Console.WriteLine("Secure Preferences File fixed!");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
                }

                // remove from preferences
                var preferenceFile = Path.Combine(profileDir, "Preferences");
                if (File.Exists(preferenceFile))
                {
                    Console.WriteLine("Preferences found. open now.");
                    try
                    {
                        String content = "";
                        JObject preferencesJson;
                        using (StreamReader file = File.OpenText(preferenceFile))
                        {
                            content = file.ReadToEnd();
                        }

                        preferencesJson = JObject.Parse(content);

                        // remove extension related entries from plain objects
                        try
                        {
                            Console.Write("Removing extensions::settings ... ");

                            // remove the installation signature
                            try
                            {
                                // The whole install signature is dropped, not only the part for
                                // this extension.
                                preferencesJson["extensions"]["install_signature"]?.Parent.Remove();
                            }
                            catch (Exception) { }

                            // removed forced removal on browser start of CRX
                            try
                            {
                                var externalUninstalls = preferencesJson["extensions"]["external_uninstalls"];
                                if (externalUninstalls is JArray uninstalls)
                                {
                                    // The external_uninstalls list is cleared entirely. This stops
                                    // the browser from removing the reinstalled external extension
                                    // again on its next start.
                                    uninstalls.RemoveAll();
                                }
                            }
                            catch (Exception) { }

                            // remove extension from pinned extensions
                            try
                            {
                                var toolbar = preferencesJson["extensions"]["toolbar"];
                                if (toolbar is JArray)
                                {
                                    JArray list = ((JArray)toolbar);
                                    // JArray.Contains and Remove compare tokens by reference, so
                                    // the entries are matched by their string value.
                                    foreach (var pinned in list.Where(t => (string)t == crxId).ToList())
                                    {
                                        pinned.Remove();
                                    }
                                }
                            }
                            catch (Exception) { }

                            // remove info pertaining to possible updates for the extension
                            try
                            {
                                ((JObject)preferencesJson["updateclientdata"]["apps"])?.Remove(crxId);
                            }
                            catch (Exception) { }

                            Console.WriteLine("done");
                        }
                        catch (System.Exception e)
                        {
                            Console.WriteLine(e);
                        }

                        // remove read-only flag before writing (e.g. as found in Chromium Registry VM)
                        File.SetAttributes(preferenceFile, File.GetAttributes(preferenceFile) & ~FileAttributes.ReadOnly);

                        using (var file = new StreamWriter(new FileStream(preferenceFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None)))
                        {
                            var jsonStr = preferencesJson.ToString(Formatting.None);
                            file.Write(jsonStr);
                        }

                        Console.WriteLine("Secure Preferences File fixed!");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
                }
            }
        }
    }
}
