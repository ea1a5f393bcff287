/*
 * Describes each browser integration for the port-sharing code: a NamePrefix that names the shared
 * objects and a DefaultPort used until another value is read. ChromeHost also reports an installed
 * version from per-user registry keys. The subclasses override the prefix, the port and, for
 * Firefox, how the version is found.
 */
using Microsoft.Win32;
using System;

namespace NorraVio.Ports.Win
{
    //Chrome实例
    class ChromeHost
    {
        //版本
        public virtual string Version
        {
            // Tries two extension keys in order and returns the "version" value of the first key
            // that exists. If that key has no string value, the result is null and the second key
            // is not tried. With neither key present, or on any registry error, it returns
            // 5.0.0.0.
            get
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Google\\Chrome\\Extensions\\nbacobmbjgnmmdangdadkbjiabhamnco"))
                    {
                        if (key != null)
                        {
                            return key.GetValue("version") as string;
                        }
                    }
                }
                catch (Exception)
                {
                    // ignored
                }

                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Google\\Chrome\\Extensions\\dcpbjfdnadeepmhmbbdifjnfhgaaiini"))
                    {
                        if (key != null)
                        {
                            return key.GetValue("version") as string;
                        }
                    }
                }
                catch (Exception)
                {
                    // ignored
                }

                return "5.0.0.0";
            }
        }

        //名称前缀
        public virtual string NamePrefix => "ELTAREN_CHROME";
        /// <summary>
        /// Port assumed before any shared value has been read; each host type in this file has its
        /// own default between 9630 and 9639.
        /// </summary>
        public virtual int DefaultPort => 9633;
    }

    //Chrome实例
    class ChromeHost5 : ChromeHost
    {
        //名称前缀
        public override string NamePrefix => "ELTAREN_CHROME5";
        public override int DefaultPort => 9630;
    }
    
    class FirefoxHost : ChromeHost
    {
        //版本
        public override string Version
        {
            get
            {
                string version = "0.0.0.0";
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Mozilla\\NativeMessagingHosts\\eltaren_msghost"))
                    {
                        if (key != null)
                        {
                            object value = key.GetValue("version");
                            version = value == null ? "1.0.0.0" : Convert.ToString(value);
                        }
                    }
                }
                catch (Exception)
                {
                    // ignored
                }

                return version;
            }
        }

        //名称前缀
        public override string NamePrefix => "ELTAREN_FIREFOX";
        public override int DefaultPort => 9634;
    }

    class ChromeEdgeHost : ChromeHost
    {
        //名称前缀
        public override string NamePrefix => "ELTAREN_EDGE";
        public override int DefaultPort => 9635;
    }

    class Chrome360Host : ChromeHost
    {
        //名称前缀
        public override string NamePrefix => "ELTAREN_360";
        public override int DefaultPort => 9636;
    }

    class Chrome360CHost : ChromeHost
    {
        //名称前缀
        public override string NamePrefix => "ELTAREN_360C";
        public override int DefaultPort => 9637;
    }

    class Chrome360EntHost : ChromeHost
    {
        //名称前缀
        public override string NamePrefix => "ELTAREN_360ENT";
        public override int DefaultPort => 9638;
    }

    class ChromeOtherHost : ChromeHost
    {
        string _installPath;
        public ChromeOtherHost(string path)
        {
            _installPath = path;
        }

        //名称前缀
        public override string NamePrefix {
            // Builds a per-install prefix by percent-encoding the path, then forces parentheses to
            // %28 and %29 in case the escaping left them. Example: C:\Program Files (x86) gives
            // ELTAREN_C%3A%5CProgram%20Files%20%28x86%29.
            get {
                string path = Uri.EscapeDataString(_installPath);
                path = path.Replace("(", "%28");
                path = path.Replace(")", "%29");
                return "ELTAREN_" + path;
            }
        }
        public override int DefaultPort => 9639;
    }
}
