using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EltaRen.Tests
{
    /// <summary>
    /// ZalveRen.exe run as a user runs it, each test with a HOME and registry of its own and a
    /// source folder holding a crx for MV2 and MV3, an xpi and the built message host.
    /// </summary>
    public class InstallerTests
    {
        readonly string _home = Run.NewDir();
        readonly string _source;
        readonly string _hostVersion = FileVersionInfo.GetVersionInfo(Path.Combine(Run.Bin, "EltaRenMsgHost.exe")).FileVersion;

        public InstallerTests()
        {
            _source = Path.Combine(_home, "source");
            Directory.CreateDirectory(_source);
            foreach (var file in new[] { "EltaRenMsgHost.exe", "EltaRenMsgHost.exe.config", "Newtonsoft.Json.dll", "websocket-sharp.dll" })
            {
                File.Copy(Path.Combine(Run.Bin, file), Path.Combine(_source, file));
            }
            foreach (var file in new[] { "eltarenmv2_5_1_2_0.crx", "eltarenmv3_6_0_0_1.crx", "eltaren_firefox_6_0_1_0.xpi" })
            {
                File.WriteAllText(Path.Combine(_source, file), file);
            }
        }

        string AppData => Path.Combine(_home, ".local", "share");

        (int Code, string Out, string Err) Z(string args)
        {
            return Run.Exe("ZalveRen.exe", args + " --source \"" + _source + "\"", _home);
        }

        JObject Version(string browser)
        {
            var result = Z("version " + browser);
            Assert.Equal(0, result.Code);
            return JObject.Parse(result.Out);
        }

        /// <summary>
        /// Registers program's path under App Paths in the user's registry, as Mono stores it.
        /// </summary>
        void RegisterProgram(string program, string path)
        {
            var key = Path.Combine(_home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "app paths", program);
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values>\n<value name=\"\"\ntype=\"string\">" + path + "</value>\n</values>\n");
        }

        [Fact]
        public void ChromeInstallWritesHostManifestAndCrxThenUninstallRemovesTheExtension()
        {
            Assert.Equal(0, Z("install chrome").Code);

            var manifest = JObject.Parse(File.ReadAllText(Path.Combine(AppData, "EltaRen", "manifest5.json")));
            Assert.Equal("cn.com.eltaren.msghost", (string)manifest["name"]);
            Assert.Equal(Path.Combine(AppData, "EltaRen", "msghost5", "chrome", "EltaRenMsgHost.exe"), (string)manifest["path"]);
            Assert.True(File.Exists((string)manifest["path"]));
            Assert.True(File.Exists(Path.Combine(AppData, "EltaRen", "msghost5", "chrome", "eltarenmv3_6_0_0_1.crx")));
            var version = Version("chrome");
            Assert.Equal("6.0.0.1", (string)version["Version"]);
            Assert.Equal(_hostVersion, (string)version["MsgHostVersion"]);
            Assert.Equal("6.0.0.1", (string)version["InstalledVersion"]);
            Assert.Equal(_hostVersion, (string)version["InstalledMsgHostVersion"]);

            Assert.Equal(0, Z("uninstall chrome").Code);
            Assert.Equal("", (string)Version("chrome")["InstalledVersion"]);
        }

        [Fact]
        public void ManifestVersionPicksTheCrxAndAReinstallReplacesTheOther()
        {
            Assert.Equal(0, Z("install chrome --mv 3").Code);
            Assert.Equal(0, Z("install chrome --mv 2").Code);

            Assert.Equal("5.1.2.0", (string)Version("chrome --mv 2")["InstalledVersion"]);
            Assert.Equal("5.1.2.0", (string)Version("chrome --mv 3")["InstalledVersion"]);

            // The installed copy is no stand-in for a host missing from the source.
            File.Delete(Path.Combine(_source, "EltaRenMsgHost.exe"));
            Assert.Equal(8, Z("install chrome").Code);
        }

        [Fact]
        public void EdgeInstallsAndUninstalls()
        {
            Assert.Equal(0, Z("install edge").Code);
            Assert.Equal("6.0.0.1", (string)Version("edge")["InstalledVersion"]);
            Assert.True(File.Exists(Path.Combine(AppData, "EltaRen", "manifest5.json")));

            Assert.Equal(0, Z("uninstall edge").Code);
            Assert.Equal("", (string)Version("edge")["InstalledVersion"]);
        }

        [Fact]
        public void FirefoxInstallRegistersTheHostAndUninstallReturns16()
        {
            Assert.Equal(0, Z("install firefox").Code);

            var manifest = JObject.Parse(File.ReadAllText(Path.Combine(AppData, "EltaRen", "manifest5_ff.json")));
            Assert.Equal("eltaren_msghost", (string)manifest["name"]);
            Assert.True(File.Exists((string)manifest["path"]));
            var version = Version("firefox");
            Assert.Equal("6.0.1.0", (string)version["Version"]);
            Assert.Equal("6.0.1.0", (string)version["InstalledVersion"]);
            Assert.Equal(_hostVersion, (string)version["InstalledMsgHostVersion"]);

            Assert.Equal(16, Z("uninstall firefox").Code);
            Assert.Equal("", (string)Version("firefox")["InstalledMsgHostVersion"]);
        }

        [Fact]
        public void Browser360InstallRecordsTheVersionAndUninstallReturns46()
        {
            var browser = Path.Combine(_home, "360se.exe");
            File.WriteAllText(browser, "not a program");
            RegisterProgram("360se.exe", browser);

            Assert.Equal(0, Z("install 360").Code);
            Assert.Equal("6.0.0.1", (string)Version("360")["InstalledVersion"]);

            Assert.Equal(46, Z("uninstall 360").Code);
            Assert.Equal("", (string)Version("360")["InstalledVersion"]);
        }

        [Fact]
        public void Browser360EntOlderThanV3IsPinnedToManifestVersion2()
        {
            // A program whose file version (13.0) is below 13.3.3120.115.
            var browser = Path.Combine(_home, "360ent.exe");
            File.Copy(Path.Combine(Run.Bin, "Newtonsoft.Json.dll"), browser);
            RegisterProgram("360ent.exe", browser);

            Assert.Equal(0, Z("install 360ent --mv 3").Code);
            var version = Version("360ent --mv 3");
            Assert.Equal("5.1.2.0", (string)version["Version"]);
            Assert.Equal("5.1.2.0", (string)version["InstalledVersion"]);
        }

        [Fact]
        public void Missing360BrowsersReturnTheirCodes()
        {
            Assert.Equal(41, Z("install 360").Code);
            Assert.Equal(51, Z("install 360c").Code);
            Assert.Equal(52, Z("install 360ent").Code);
        }

        [Fact]
        public void OtherBrowserInstallsUnderItsNameAndUninstalls()
        {
            var browser = Path.Combine(_home, "mybrowser.exe");
            File.WriteAllText(browser, "not a program");

            var install = Z("install other \"" + browser + "\"");
            Assert.Equal(0, install.Code);
            Assert.Equal("mybrowser", install.Out.Trim().Split('\n').Last().Trim());
            Assert.True(Directory.Exists(Path.Combine(_home, "registry", "LocalMachine", "software", "eltaren", "otherbrowsers", "ubmybrowser")));
            Assert.Equal("6.0.0.1", (string)Version("other \"" + browser + "\"")["InstalledVersion"]);

            Assert.Equal(0, Z("uninstall other \"" + browser + "\"").Code);
            Assert.False(Directory.Exists(Path.Combine(_home, "registry", "LocalMachine", "software", "eltaren", "otherbrowsers", "ubmybrowser")));
        }

        [Fact]
        public void OtherBrowserRefusesBuiltInAndMissingPrograms()
        {
            var chrome = Path.Combine(_home, "chrome.exe");
            File.WriteAllText(chrome, "not a program");

            Assert.Equal(55, Z("install other \"" + chrome + "\"").Code);
            Assert.Equal(4, Z("install other \"" + Path.Combine(_home, "gone.exe") + "\"").Code);
        }

        [Fact]
        public void MissingOrBadlyNamedCrxFailsTheInstall()
        {
            File.Delete(Path.Combine(_source, "eltarenmv3_6_0_0_1.crx"));
            Assert.Equal(4, Z("install chrome").Code);

            File.WriteAllText(Path.Combine(_source, "eltarenmv3_6_0_1.crx"), "three version parts");
            Assert.Equal(14, Z("install chrome").Code);
            Assert.Equal(14, Z("install edge").Code);
        }

        [Fact]
        public void RunningBrowserStopsTheInstall()
        {
            var dir = Run.NewDir();
            foreach (var name in new[] { "chrome", "firefox" })
            {
                File.Copy("/bin/sleep", Path.Combine(dir, name));
            }
            var chrome = Process.Start(Path.Combine(dir, "chrome"), "60");
            var firefox = Process.Start(Path.Combine(dir, "firefox"), "60");
            try
            {
                Assert.Equal(5, Z("install chrome").Code);
                Assert.Equal(9, Z("install firefox").Code);
                Assert.False(File.Exists(Path.Combine(AppData, "EltaRen", "manifest5.json")));
            }
            finally
            {
                chrome.Kill();
                firefox.Kill();
            }
        }

        [Fact]
        public void RunningHostStopsTheInstallAndUninstallEndsIt()
        {
            Assert.Equal(0, Z("install firefox").Code);
            var manifest = JObject.Parse(File.ReadAllText(Path.Combine(AppData, "EltaRen", "manifest5_ff.json")));
            using (var host = Run.Start((string)manifest["path"], "", _home))
            {
                try
                {
                    Assert.Equal(10, Z("install chrome").Code);
                    Assert.Equal(16, Z("uninstall firefox").Code);
                    Assert.True(host.WaitForExit(10000), "uninstall ends the host");
                }
                finally
                {
                    if (!host.HasExited)
                    {
                        host.Kill();
                    }
                }
            }
        }

        [Fact]
        public void InstallUnpinsTheOldExtensionAndDropsTheInstallSignature()
        {
            var profile = Path.Combine(AppData, "Google", "Chrome", "User Data", "Default");
            Directory.CreateDirectory(profile);
            var preferences = Path.Combine(profile, "Preferences");
            File.WriteAllText(preferences, "{\"extensions\":{\"install_signature\":{\"ids\":[]},\"toolbar\":[\"ibaplnmplhenbbbdcmkjkncbcjdfifdf\",\"keepthisoneaaaaaaaaaaaaaaaaaaaaa\"]}}");

            Assert.Equal(0, Z("install chrome").Code);

            var extensions = JObject.Parse(File.ReadAllText(preferences))["extensions"];
            Assert.Null(extensions["install_signature"]);
            var toolbar = (JArray)extensions["toolbar"];
            Assert.Equal(new[] { "keepthisoneaaaaaaaaaaaaaaaaaaaaa" }, toolbar.Select(t => (string)t));
        }
    }
}
