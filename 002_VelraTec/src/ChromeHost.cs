using System;
using System.Diagnostics.SymbolStore;
using System.Security.Cryptography;
using System.IO.MemoryMappedFiles;

namespace VelraTec
{
    /// <summary>
    /// Base host, which also serves as the Chrome host. Each subclass supplies its own name prefix
    /// and default port, and so gets its own shared-memory port slot.
    /// </summary>
    class ChromeHost
    {
        /// <summary>
        /// Extension IDs used as registry subkey names under the Chrome extensions path.
        /// </summary>
        public const string CRX_ID_OLD = "dcpbjfdnadeepmhmbbdifjnfhgaaiini";
        public const string CRX_ID_MV2 = "nbacobmbjgnmmdangdadkbjiabhamnco";
        public const string CRX_ID_MV3 = "ibaplnmplhenbbbdcmkjkncbcjdfifdf";

        public virtual string NamePrefix
        {
            get
            {
                // The shared memory and mutex names are built from this prefix, such as
                // "ELTAREN_CHROME_PORT".
                return "ELTAREN_CHROME";
            }
        }

        public virtual int DefaultPort
        {
            get
            {
                return 9633;
            }
        }

        public virtual string Version
        {
            get
            {
                var path = "Software\\Google\\Chrome\\Extensions\\";
                try
                {
                    // The per-user hive is searched before the 32-bit view of the machine hive, so
                    // a per-user install wins.
                    var basekeys = new []{ Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32) };

                    // Within each hive the MV3 ID is checked before MV2. The first key found ends
                    // the search, even if its "version" value is missing or not a string, in which
                    // case null is returned.
                    foreach(var bk in basekeys){
                        using (var key = bk.OpenSubKey(path + CRX_ID_MV3)){
                            if (key != null){
                                return key.GetValue("version") as string;
                            }
                        }
                        using (var key = bk.OpenSubKey(path + CRX_ID_MV2)){
                            if (key != null){
                                return key.GetValue("version") as string;
                            }
                        }
                    }

                    // The old ID is looked up only in the per-user hive, and only after both newer
                    // IDs have failed in both hives.
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path + CRX_ID_OLD)){
                        if (key != null){
                            return key.GetValue("version") as string;
                        }
                    }
                }
                catch (Exception) { }

                // Also reached when an exception is swallowed above.
                return "5.0.0.0";
            }
        }
    }

    class ChromeHost5 : ChromeHost
    {
        public override string NamePrefix
        {
            get
            {
                return "ELTAREN_CHROME5";
            }
        }

        public override int DefaultPort
        {
            get
            {
                return 9630;
            }
        }
    }

    class FirefoxHost : ChromeHost
    {
        public override string NamePrefix
        {
            get
            {
                return "ELTAREN_FIREFOX";
            }
        }

        public override int DefaultPort
        {
            get
            {
                return 9634;
            }
        }

        public override string Version
        {
            get
            {
                var ver = "0.0.0.0";
                try
                {
                    var api = "Software\\Mozilla\\NativeMessagingHosts\\eltaren_msghost";
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(api))
                    {
                        if (key != null)
                        {
                            var v = key.GetValue("version");
                            // Convert.ToString accepts non-string registry values, such as DWORDs.
                            ver = (v == null) ? "1.0.0.0" : Convert.ToString(v);
                        }
                    }
                }
                catch (Exception) { }
                return ver;
            }
        }
    }

    class ChromeEdgeHost : ChromeHost
    {
        public override string NamePrefix
        {
            get
            {
                return "ELTAREN_EDGE";
            }
        }

        public override int DefaultPort
        {
            get
            {
                return 9635;
            }
        }
    }

    class Chrome360Host : ChromeHost
    {
        public override string NamePrefix
        {
            get
            {
                return "ELTAREN_360";
            }
        }

        public override int DefaultPort
        {
            get
            {
                return 9636;
            }
        }
    }

    class Chrome360CHost : ChromeHost
    {
        public override string NamePrefix
        {
            get
            {
                return "ELTAREN_360C";
            }
        }

        public override int DefaultPort
        {
            get
            {
                return 9637;
            }
        }
    }

    class Chrome360EntHost : ChromeHost
    {
        public override string NamePrefix
        {
            get
            {
                return "ELTAREN_360ENT";
            }
        }

        public override int DefaultPort
        {
            get
            {
                return 9638;
            }
        }
    }
}
