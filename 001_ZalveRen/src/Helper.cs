using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace ZalveRen
{
    public static class Helper
    {
        const string AppPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\";

        /// <summary>
        /// Whether the extension goes to the current user alone even when elevated: Chrome was
        /// installed for this user only (under its local app data), or the machine keeps no
        /// profile list of other users (as under Mono on Linux).
        /// </summary>
        public static bool ChromeIsCurrentUser()
        {
            var userChrome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Google", "Chrome", "Application", "chrome.exe");
            using (var profileList = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
            {
                return File.Exists(userChrome) || profileList == null;
            }
        }

        /// <summary>
        /// The crx for the manifest version in dir: its name part ends in mv2 or mv3, as in
        /// eltarenmv3_6_0_0_1.crx; the last by name when there are several. Throws
        /// FailedOnCopyCRX when there is none.
        /// </summary>
        public static string FindCrxFile(string dir, int manifestVersion)
        {
            var files = Directory.GetFiles(dir, "*mv" + manifestVersion + "_*.crx");
            if (files.Length == 0)
            {
                Console.Error.WriteLine("No crx for manifest version " + manifestVersion + " in " + dir);
                throw new Exception(Convert.ToString((int)MessageHeader.FailedOnCopyCRX));
            }
            return files.OrderBy(f => f, StringComparer.Ordinal).Last();
        }

        /// <summary>
        /// The xpi in dir, named as name_browser_a_b_c_d.xpi; the last by name when there are
        /// several. Throws InvalidFirefoxplugin when there is none.
        /// </summary>
        public static string FindXpiFile(string dir)
        {
            var files = Directory.GetFiles(dir, "*.xpi");
            if (files.Length == 0)
            {
                Console.Error.WriteLine("No xpi in " + dir);
                throw new Exception(Convert.ToString((int)MessageHeader.InvalidFirefoxplugin));
            }
            return files.OrderBy(f => f, StringComparer.Ordinal).Last();
        }

        public static string GetResourceAsString(string name)
        {
            using (var stream = typeof(Helper).Assembly.GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The executables of the 360 browser (subName 360, 360C or 360Ent) that are installed:
        /// the registered App Paths of its programs that exist on disk.
        /// </summary>
        public static string[] Chrome360InstallLocations(string subName)
        {
            var programs = subName == "360C" ? new[] { "360chrome.exe", "360ChromeX.exe" }
                : subName == "360Ent" ? new[] { "360ent.exe" }
                : new[] { "360se.exe" };
            return programs.SelectMany(RegisteredPaths).Where(File.Exists).Distinct().ToArray();
        }

        /// <summary>
        /// The registered path of firefox.exe, or "" when Firefox is not registered.
        /// </summary>
        public static string TryToFindFirefoxInstallDir()
        {
            return RegisteredPaths("firefox.exe").FirstOrDefault() ?? "";
        }

        static IEnumerable<string> RegisteredPaths(string program)
        {
            foreach (var baseKey in new[] { Registry.CurrentUser, Registry.LocalMachine, RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32) })
            {
                using (var key = baseKey.OpenSubKey(AppPaths + program))
                {
                    if (key?.GetValue("") is string path)
                    {
                        yield return path.Trim('"');
                    }
                }
            }
        }
    }
}
