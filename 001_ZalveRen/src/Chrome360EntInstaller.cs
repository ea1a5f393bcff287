/*
 * Chooses the manifest version for the enterprise variant from the installed browser's file
 * version, and reports the bundled and installed versions of the extension and message host as
 * JSON. The first call to VersionInfo or SetManifestVersion probes the browser once and caches 2
 * or 3 in _manifestVerUsed, and later calls reuse that value. When the probe gives 2, any
 * requested manifest version is overridden and fixed version strings are reported. Otherwise the
 * extension version is parsed from the crx file name and the host version is read from the bundled
 * executable.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;

namespace ZalveRen
{
    public class Chrome360EntInstaller : Chrome360Installer
    {
        /// <summary>
        /// Cached probe result: 0 until the first probe, then 2 or 3, because GetExtensionVersion
        /// returns only those two values.
        /// </summary>
        private int _manifestVerUsed;
        protected override string SubName
        {
            get { return "360Ent"; }
        }
        /// <summary>
        /// A browser whose file version is equal to or above this value is treated as supporting
        /// manifest version 3.
        /// </summary>
        private const string _v3BrowserVersion = "13.3.3120.115";

        public override string VersionInfo()
        {
            var info = new ExtensionVersionInfo();

            // 获取manifest版本
            if (_manifestVerUsed == 0)
            {
                _manifestVerUsed = GetExtensionVersion();
            }

            if (_manifestVerUsed == 2)
            {
                // For a browser limited to manifest version 2, fixed strings are reported and no
                // bundled file is read.
                info.Version = "5.1.2.0";
                info.MsgHostVersion = "5.6.0.4";
            }
            else
            {
                var sourceDir = SourceDir;
                try
                {
                    var fileName = new FileInfo(Helper.FindCrxFile(sourceDir, GetManifestVersion())).Name;
                    // A name such as ext_5_1_2_0.crx splits into ext, 5, 1, 2, 0, crx, so indices
                    // 1 to 4 hold the version 5.1.2.0.
                    var versions = fileName.Split(new[] { '_', '.' });
                    try
                    {
                        info.Version = versions[1] + "." + versions[2] + "." + versions[3] + "." + versions[4];
                    }
                    catch (Exception)
                    {
                        // If the name has too few parts, the error code goes to stderr and Version
                        // stays unset, but JSON is still returned.
                        Console.Error.WriteLine((int)MessageHeader.InvalidCRX);
                    }
                }
                catch (Exception)
                {
                    Console.Error.WriteLine((int)MessageHeader.VersionNotFound);
                }

                var hostFileName = Path.Combine(sourceDir, "EltaRenMsgHost.exe");
                if (File.Exists(hostFileName))
                {
                    var localVersion = FileVersionInfo.GetVersionInfo(hostFileName);
                    info.MsgHostVersion = localVersion.FileVersion;
                }
                else
                {
                    Console.Error.WriteLine((int)MessageHeader.VersionNotFound);
                }
            }

            // Both branches read the installed versions, and the crx lookup depends on the
            // manifest version chosen earlier.
            info.InstalledVersion = GetInstalledCrxVersion();
            info.InstalledMsgHostVersion = GetInstalledMsgHostVersion();
            return JsonConvert.SerializeObject(info);
        }

        public override void SetManifestVersion(int version)
        {
            // 获取manifest版本
            if (_manifestVerUsed == 0)
            {
                _manifestVerUsed = GetExtensionVersion();
            }
            if (_manifestVerUsed == 2)
            {
                // A browser limited to manifest version 2 forces 2, whatever version the caller
                // requested.
                _manifestVersion = _manifestVerUsed;
            }
            else
            {
                _manifestVersion = version;
            }
        }

        private int GetExtensionVersion()
        {
            int version = 2;
            var installLocs = Helper.Chrome360InstallLocations(SubName);
            if (installLocs.Length > 0)
            {
                // Only the first install location found is probed.
                var localVersion = FileVersionInfo.GetVersionInfo(installLocs[0]);
                if (CompareVersions(localVersion.FileVersion, _v3BrowserVersion) >= 0)
                {
                    version = 3;
                }
            }
            return version;
        }
        /// <summary>
        /// Compares dotted numeric versions part by part and treats a missing part as 0, returning
        /// 1, -1 or 0; for example, 13.3.3120.115 against 13.3 returns 1 at index 2, because 3120
        /// is greater than 0.
        /// </summary>
        private int CompareVersions(string version1, string version2)
        {
            var arr1 = version1.Split('.');
            var arr2 = version2.Split('.');
            var len = Math.Max(arr1.Length, arr2.Length);
            for (var i = 0; i < len; ++i)
            {
                var num1 = i < arr1.Length ? int.Parse(arr1[i]) : 0;
                var num2 = i < arr2.Length ? int.Parse(arr2[i]) : 0;
                if (num1 > num2) return 1;
                if (num1 < num2) return -1;
            }
            return 0;
        }
    }
}
