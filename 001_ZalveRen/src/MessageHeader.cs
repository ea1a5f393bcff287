using Microsoft.Win32;

namespace ZalveRen
{
    public enum InstallUser
    {
        Current,
        Global
    }

    /// <summary>
    /// The codes the installers return and print. 2, 16, 41, 46, 51 to 55 and 99 are written as
    /// literals in the installers.
    /// </summary>
    public enum MessageHeader
    {
        VersionNotFound = 3,
        FailedOnCopyCRX = 4,
        ChromeRunning = 5,
        EdgeRunning = 6,
        AccessDenied = 7,
        FailedOnIO = 8,
        FirefoxRunning = 9,
        MsgHostRunning = 10,
        Se360Running = 11,
        Ent360Running = 12,
        Chrome360Running = 13,
        InvalidCRX = 14,
        UnsupportedCRX = 14,
        UnsupportedXPI = 15,
        InvalidFirefoxplugin = 17
    }

    /// <summary>
    /// The versions that VersionInfo reports as JSON: of the files to install, and of what is
    /// installed ("" when nothing is).
    /// </summary>
    public class ExtensionVersionInfo
    {
        public string Version { get; set; }
        public string MsgHostVersion { get; set; }
        public string InstalledVersion { get; set; }
        public string InstalledMsgHostVersion { get; set; }
    }

    /// <summary>
    /// A registry key under which installed programs are listed.
    /// </summary>
    public class ProgramRegInfo
    {
        public RegistryKey _key;
        public string _subKey;

        public ProgramRegInfo(RegistryKey key, string subKey)
        {
            _key = key;
            _subKey = subKey;
        }
    }
}
