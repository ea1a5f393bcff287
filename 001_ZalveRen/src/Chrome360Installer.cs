/*
 * Shared installer for the 360 variants. Install returns a variant-specific code when no browser
 * location is found. Otherwise it runs the process and admin checks, installs the host files for
 * the current user, starts each browser executable with the crx path, and records the crx version.
 * SubName, which the derived classes override, selects both the install locations and the registry
 * subtree. GetInstalledCrxVersion clears that bookkeeping when the browser is gone, and reads the
 * manifest-3 record first when manifest version 3 is active.
 */
using ZalveRen;
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics;

namespace ZalveRen
{
    /// <summary>
    /// Installs into 360 browsers by launching each found browser executable with the crx path;
    /// versions are recorded under SOFTWARE\EltaRen\{SubName}.
    /// </summary>
    public class Chrome360Installer : ChromeInstaller
    {
        /// <summary>
        /// Overrides of this name change the install locations that are searched, the registry
        /// subtree, and the code returned when no browser is found.
        /// </summary>
        protected virtual string SubName
        {
            get { return "360"; }
        }

        public override int Install(InstallUser user)
        {
            string[] appLocations = Helper.Chrome360InstallLocations(SubName);
            if (!appLocations.Any())
            {
                // Each variant reports a missing browser with its own code; the base name returns
                // 41.
                if (SubName == "360C")
                {
                    return 51;
                }

                if (SubName == "360Ent")
                {
                    return 52;
                }

                return 41;
            }

            int ret = 0;

            try
            {
                ProcessCheck();
                AdminCheck();
                // Only the current user's hive and local app data are used here; the user argument
                // is not read.
                RegistryKey user_baseKey = Registry.CurrentUser;
                string user_appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                InstallHostFiles(user_baseKey, user_appDataDir);

                InstallCrxFile(user_baseKey, appLocations);
            }
            catch (Exception ex)
            {
                // When the exception message parses as an integer, such as the UnsupportedCRX
                // value thrown by InstallCrxFile, it is returned as the code; any other exception
                // is logged and returns 99.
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
        /// Only the EltaRen bookkeeping keys are removed. The return value is 46, not 0, even when
        /// removal succeeds.
        /// </summary>
        public override int UnInstall()
        {
            var ids = new[] { CRX_ID_MV2, CRX_ID_MV3 };
            foreach (string crxId in ids)
            {
                try
                {
                    // The key is opened writable on each pass, and a failure for either id stops
                    // the loop and returns AccessDenied.
                    using (var subKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey($@"SOFTWARE\EltaRen\{SubName}", true))
                    {
                        if (subKey != null)
                        {
                            if (subKey.GetSubKeyNames().Contains(crxId))
                            {
                                subKey.DeleteSubKey(crxId);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    return (int)MessageHeader.AccessDenied;
                }
            }

            return 46;
        }

        protected override string GetInstalledCrxVersion()
        {
            string[] installLocs = Helper.Chrome360InstallLocations(SubName);
            if (installLocs.Length == 0)
            {
                // When no browser is installed, the leftover bookkeeping keys are removed before
                // an empty version is reported.
                UnInstall();
                return "";
            }
            string strKey = $@"SOFTWARE\EltaRen\{SubName}\";

            try
            {
                RegistryKey baseKey = Registry.CurrentUser;
                // The manifest-3 record is used when manifest version 3 is active; if that key is
                // absent, the manifest-2 record is used instead.
                if (GetManifestVersion() >= 3)
                {
                    using (var subKey = baseKey.OpenSubKey(strKey + CRX_ID_MV3))
                    {
                        if (subKey != null)
                        {
                            // "as string" gives null when the value is missing or is not a string.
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
            catch (Exception)
            {
            }

            return "";
        }

        private void InstallCrxFile(RegistryKey baseKey, string[] appLocations)
        {
            string crxFile = Helper.FindCrxFile(SourceDir, GetManifestVersion());
            string fileName = new FileInfo(crxFile).Name;
            // The name must split into exactly six parts (a prefix, four version numbers and the
            // extension); otherwise the install stops with UnsupportedCRX.
            string[] crxFileInfo = fileName.Split(new[] { '_', '.' });
            if (crxFileInfo.Length != 6)
            {
                throw new Exception(Convert.ToString((int)MessageHeader.UnsupportedCRX));
            }
            string version = crxFileInfo[1] + "." + crxFileInfo[2] + "." + crxFileInfo[3] + "." + crxFileInfo[4];

            foreach (string loc in appLocations)
            {
                // A failed launch at one location is ignored, so the version is recorded even when
                // no browser started.
                try
                {
                    if (File.Exists(loc))
                    {
                        using (Process process = new Process())
                        {
                            process.StartInfo = new ProcessStartInfo()
                            {
                                FileName = loc,
                                Arguments = "\"" + crxFile + "\""
                            };
                            process.Start();
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            var ids = new[] { CRX_ID_MV2, CRX_ID_MV3 };
            // Requires manifest version 2 or 3, which map to index 0 or 1.
            string id = ids[GetManifestVersion() - 2];
            using (var subKey = baseKey.CreateSubKey($@"SOFTWARE\EltaRen\{SubName}\" + id))
            {
                subKey?.SetValue("version", version);
            }
        }
    }
}
