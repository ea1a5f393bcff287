/*
 * Installs the extension for this browser by copying the crx into local app data and writing its
 * path and version under the browser's Extensions registry key. Both Install and UnInstall work
 * either on the current user or, for a global request by an administrator, on each profile in
 * ProfileList whose SID starts with S-1-5-21, running the same steps against that profile's loaded
 * hive. Each install first clears both extension ids from the registry and from the browser
 * preferences, so an older manifest-2 or manifest-3 entry does not remain. Failures travel as
 * exceptions whose message is a numeric code, which Install turns back into its return value.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using ZalveRen;

namespace ZalveRen
{
    public class EdgeInstaller : ChromeInstaller
    {
        public override int Install(InstallUser user)
        {
            int ret = 0;

            try
            {
                ProcessCheck();
                AdminCheck();
                // A global install without administrator rights returns 2 before any file or
                // registry change is made.
                if (!ProcessExtensions.IsAdministrator() && user == InstallUser.Global)
                {
                    return 2;
                }
                if (user == InstallUser.Global)
                {
                    using (var profileList = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
                    {
                        foreach (var keyName in profileList.GetSubKeyNames())
                        {
                            // SIDs starting with S-1-5-21 are user accounts, so built-in accounts
                            // such as S-1-5-18 are skipped.
                            if (keyName.StartsWith("S-1-5-21"))
                            {
                                using (var sid = profileList.OpenSubKey(keyName))
                                {
                                    string profileDir = (string)sid.GetValue("ProfileImagePath");
                                    RegistryApi.LoadFromProfile(keyName, profileDir, (baseKey) =>
                                    {
                                        // The path is built from the profile directory, because
                                        // LocalApplicationData would resolve to the caller's own
                                        // folder rather than that profile's.
                                        string localAppDir = Path.Combine(profileDir, "AppData", "Local");
                                        int cleared = ClearOldVersion(baseKey, localAppDir);
                                        if (cleared != 0) throw new Exception(cleared.ToString());
                                        InstallHostFiles(baseKey, localAppDir);
                                        InstallCrxFile(baseKey, localAppDir);
                                    });
                                }
                            }
                        }
                    }
                }
                else
                {
                    RegistryKey user_baseKey = Registry.CurrentUser;
                    string localAppDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    int cleared = ClearOldVersion(user_baseKey, localAppDir);
                    // A nonzero code is thrown as the exception message, so the catch below parses
                    // it back into the return value.
                    if (cleared != 0) throw new Exception(cleared.ToString());
                    InstallHostFiles(user_baseKey, localAppDir);
                    InstallCrxFile(user_baseKey, localAppDir);
                }
            }
            catch (Exception ex)
            {
                // A numeric message, such as AccessDenied from ClearOldVersion or a code thrown by
                // InstallCrxFile, is returned as it is; any other exception is logged and returns
                // 99.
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

        private void InstallCrxFile(RegistryKey baseKey, string appDataDir)
        {
            string id;
            string crxDstDir;
            string crxDstFile;
            string[] ids = { CRX_ID_MV2, CRX_ID_MV3 };
            // Manifest version 2 selects the MV2 id and version 3 selects the MV3 id.
            id = ids[GetManifestVersion() - 2];

            string crxFile = Helper.FindCrxFile(SourceDir, GetManifestVersion());
            string fileName = new FileInfo(crxFile).Name;
            string[] crxFileInfo = fileName.Split(new[] { '_', '.' });
            // Exactly six parts are required; for example, ext_1_2_3_4.crx becomes ext, 1, 2, 3,
            // 4, crx, which gives version 1.2.3.4.
            if (crxFileInfo.Length != 6)
            {
                throw new Exception(Convert.ToString((int)MessageHeader.UnsupportedCRX));
            }
            string crxVersion = crxFileInfo[1] + "." + crxFileInfo[2] + "." + crxFileInfo[3] + "." + crxFileInfo[4];
            try
            {
                Console.WriteLine("Crx found @ " + crxFile + ", version " + crxVersion);

                string crxFileName = new FileInfo(crxFile).Name;
                // 要拷贝到new目录下，增加msghost5
                crxDstDir = Path.Combine(new [] { appDataDir, "EltaRen", "msghost5", "chrome" });
                if (!Directory.Exists(crxDstDir))
                {
                    Directory.CreateDirectory(crxDstDir);
                }
                crxDstFile = Path.Combine(crxDstDir, crxFileName);
                Console.WriteLine("Copy crx " + crxFile + " to " + crxDstFile);
                // An existing copy is deleted first, because File.Copy without overwrite throws
                // when the target already exists.
                if (File.Exists(crxDstFile))
                {
                    File.Delete(crxDstFile);
                }
                File.Copy(crxFile, crxDstFile);
                // The registry entry is written only after the copy succeeds, so a failed copy
                // leaves no path registered.
                Installer.SetAccessControl(crxDstFile);

                using (var subKey =
                        baseKey.CreateSubKey(@"Software\Microsoft\Edge\Extensions\" + id))
                {
                    // subKey is null-checked because CreateSubKey returns null when the operation
                    // fails.
                    subKey?.SetValue("path", crxDstFile);
                    subKey?.SetValue("version", crxVersion);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access errors become AccessDenied and any other failure becomes FailedOnCopyCRX;
                // each is rethrown as a numeric message for Install.
                Console.WriteLine(ex);
                throw new Exception(Convert.ToString((int)MessageHeader.AccessDenied));
            }
            catch (System.Security.SecurityException ex)
            {
                Console.WriteLine(ex);
                throw new Exception(Convert.ToString((int)MessageHeader.AccessDenied));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw new Exception(Convert.ToString((int)MessageHeader.FailedOnCopyCRX));
            }
        }

        public override int UnInstall()
        {
            RegistryKey user_baseKey = Registry.CurrentUser;
            // The --global switch is read from the process command line, because this method takes
            // no user argument.
            if (System.Environment.GetCommandLineArgs().Contains("--global"))
            {
                if (!ProcessExtensions.IsAdministrator())
                {
                    return 2; // ADMIN_NEEDED
                }
                else
                {
                    // retCode is set inside the callback; the first profile that fails to clear
                    // stops the loop, and its code is returned.
                    int retCode = 0;
                    using (var profileList = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
                    {
                        foreach (var keyName in profileList.GetSubKeyNames())
                        {
                            if (keyName.StartsWith("S-1-5-21"))
                            {
                                using (var sid = profileList.OpenSubKey(keyName))
                                {
                                    string profileDir = (string)sid.GetValue("ProfileImagePath");
                                    RegistryApi.LoadFromProfile(keyName, profileDir, (baseKey) =>
                                    {
                                        string localAppDir = Path.Combine(profileDir, "AppData", "Local");
                                        retCode = ClearOldVersion(baseKey, localAppDir);
                                    });
                                    if (retCode != 0)
                                        break;
                                }
                            }
                        }
                    }

                    return retCode;
                }
            }
            else
            {
                string localAppDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return ClearOldVersion(user_baseKey, localAppDir);
            }
        }

        /// <summary>
        /// Reads only the current user's hive. The MV3 record is preferred when manifest version 3
        /// is active, with MV2 as the fallback.
        /// </summary>
        protected override string GetInstalledCrxVersion()
        {
            string strKey = @"Software\Microsoft\Edge\Extensions\";
            try
            {
                RegistryKey baseKey = Registry.CurrentUser;
                if (GetManifestVersion() >= 3)
                {
                    using (var subKey = baseKey.OpenSubKey(strKey + CRX_ID_MV3))
                    {
                        if (subKey != null)
                        {
                            return subKey.GetValue("version") as string;
                        }
                    }
                }
                using (var subKey = baseKey.OpenSubKey(strKey + CRX_ID_MV2))
                {
                    if (subKey != null)
                    {
                        return subKey.GetValue("version") as string;
                    }
                }
            }
            catch (Exception) { }
            return "";
        }

        /// <summary>
        /// For each extension id, deletes its registry subkey and passes the id and the User Data
        /// directory to ClearPreference. Any exception returns AccessDenied at once and leaves the
        /// remaining ids unprocessed; 0 means both ids were handled.
        /// </summary>
        private int ClearOldVersion(RegistryKey baseKey, string appDataDir)
        {
            var ids = new[] { CRX_ID_MV2, CRX_ID_MV3 };
            foreach (string crxId in ids)
            {
                try
                {
                    // The key is opened writable so subkeys can be deleted; a missing key is
                    // skipped, not created.
                    using (var subKey = baseKey.OpenSubKey(@"Software\Microsoft\Edge\Extensions", true))
                    {
                        if (subKey != null)
                        {
                            if (subKey.GetSubKeyNames().Contains(crxId))
                            {
                                subKey.DeleteSubKey(crxId);
                            }
                        }
                    }
                    string preferenceDir = Path.Combine(appDataDir, "Microsoft", "Edge", "User Data");
                    ClearPreference(preferenceDir, crxId);
                }
                catch (Exception)
                {
                    return (int)MessageHeader.AccessDenied;
                }
            }
            return 0;
        }
    }
}
