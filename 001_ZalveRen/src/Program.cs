using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalveRen
{
    class Program
    {
        const string Usage =
            "usage: ZalveRen.exe install|uninstall|version|icon chrome|edge|firefox|360|360c|360ent|other [BROWSER_EXE]\n" +
            "                    [--global] [--mv 2|3] [--source DIR]\n" +
            "  other takes the browser's executable; icon is for other alone.\n" +
            "  --global installs for every user (administrator), --mv picks the extension's manifest\n" +
            "  version (3 unless given), --source names the folder with the crx, the xpi and\n" +
            "  EltaRenMsgHost.exe (the installer's own folder unless given).";

        /// <summary>
        /// Exits with the installer's code: 0 on success, a MessageHeader or literal code on a
        /// failure, 1 for a command line it can't read, 99 for an unknown error.
        /// </summary>
        static int Main(string[] args)
        {
            var words = args.ToList();
            var source = TakeOption(words, "--source");
            var manifestVersion = TakeOption(words, "--mv") ?? "3";
            var global = words.Remove("--global");
            var installer = words.Count >= 2 ? CreateInstaller(words[1].ToLowerInvariant(), words.Skip(2).FirstOrDefault()) : null;
            if (installer == null || !int.TryParse(manifestVersion, out int version))
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }
            if (source != null)
            {
                installer.SourceDir = Path.GetFullPath(source);
            }

            try
            {
                installer.SetManifestVersion(version);
                switch (words[0])
                {
                    case "install":
                        var ret = installer.Install(global ? InstallUser.Global : InstallUser.Current);
                        if (ret == 0 && installer is OtherInstaller)
                        {
                            Console.WriteLine(installer.GetBrowserDisplayName());
                        }
                        return ret;
                    case "uninstall":
                        return installer.UnInstall();
                    case "version":
                        Console.WriteLine(installer.VersionInfo());
                        return 0;
                    case "icon":
                        Console.WriteLine(installer.ExtractProgramIcon());
                        return 0;
                }
                Console.Error.WriteLine(Usage);
                return 1;
            }
            catch (Exception e)
            {
                // Failures thrown outside an installer's own catch carry their code as message.
                if (int.TryParse(e.Message, out int code))
                {
                    return code;
                }
                Console.Error.WriteLine(e);
                return 99;
            }
        }

        static Installer CreateInstaller(string browser, string browserPath)
        {
            switch (browser)
            {
                case "chrome": return new ChromeInstaller();
                case "edge": return new EdgeInstaller();
                case "firefox": return new FirefoxInstaller();
                case "360": return new Chrome360Installer();
                case "360c": return new Chrome360CInstaller();
                case "360ent": return new Chrome360EntInstaller();
                case "other": return browserPath == null ? null : new OtherInstaller(Path.GetFullPath(browserPath));
                default: return null;
            }
        }

        static string TakeOption(List<string> words, string name)
        {
            var i = words.IndexOf(name);
            if (i < 0 || i + 1 >= words.Count)
            {
                return null;
            }
            var value = words[i + 1];
            words.RemoveRange(i, 2);
            return value;
        }
    }
}
