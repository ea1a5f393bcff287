/*
 * Defines, per browser, the file names and default port under which a message host's port is
 * published on Linux. ChromeHost holds Chrome's values plus a Version that every subclass
 * inherits. The other hosts override only the name prefix, the shared-file path and the port, and
 * Program uses each one as the type argument of NamedSharePort. ChromeOtherHost covers any browser
 * without a fixed entry: it derives both names from a seeded hash of the browser's install path,
 * so different paths get different names and the same path always gets the same ones.
 */
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using NorraVio.Ports;
using Xlib = NorraVio.Xlib;

namespace NorraVio.Ports.Linux
{
    class ChromeHost
    {
        public virtual string NamePrefix
        {
            get
            {
                return "eltaren_msghost_chrome.pid";
            }
        }
        public virtual string SharedFilePath
        {
            get
            {
                return "eltaren_msghost_shared";
            }
        }
        /// <summary>
        /// Each host has its own default port (9633 here, 9634 Firefox, 9636, 9638 and 9639 for the
        /// other fixed hosts, 9640 for ChromeOtherHost), so no two shown hosts share one by
        /// default.
        /// </summary>
        public virtual int DefaultPort
        {
            get
            {
                return 9633;
            }
        }
        /// <summary>
        /// Only the base class defines Version, so every host here reports the same value.
        /// </summary>
        public virtual string Version
        {
            get
            {
                return "5.0.0.0";
            }
        }
    }

    class FirefoxHost : ChromeHost
    {
        public override string NamePrefix
        {
            get
            {
                return "eltaren_msghost_firefox.pid";
            }
        }
        public override string SharedFilePath
        {
            get
            {
                return "eltaren_msghost_shared_ff";
            }
        }
        public override int DefaultPort
        {
            get
            {
                return 9634;
            }
        }
    }

    class Chrome360Host : ChromeHost
    {
        public override string NamePrefix
        {
            get
            {
                return "eltaren_msghost_browser360.pid";
            }
        }
        public override string SharedFilePath
        {
            get
            {
                return "eltaren_msghost_shared_bs360";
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


    class ChromeQAXHost : ChromeHost
    {
        public override string NamePrefix
        {
            get
            {
                return "eltaren_msghost_qaxbrowser.pid";
            }
        }
        public override string SharedFilePath
        {
            get
            {
                return "eltaren_msghost_shared_qax";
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

    class ChromiumHost : ChromeHost
    {
        public override string NamePrefix
        {
            get
            {
                return "eltaren_msghost_chromium.pid";
            }
        }
        public override string SharedFilePath
        {
            get
            {
                return "eltaren_msghost_shared_chromium";
            }
        }
        public override int DefaultPort
        {
            get
            {
                return 9639;
            }
        }
    }

    class ChromeOtherHost : ChromeHost
    {
        /// <summary>
        /// The fixed seed keeps the hash, and so both names, the same across runs for one install
        /// path.
        /// </summary>
        private const uint _seed = 666;
        private string _installPath;

        public ChromeOtherHost(string path)
        {
            _installPath = path;
        }
        public override string NamePrefix
        {
            get
            {
                // The uint hash is formatted in decimal, giving a name of the form
                // eltaren_msghost_<digits>.pid; SharedFilePath uses the same hash, so the two
                // names always agree for one path.
                return string.Format("eltaren_msghost_{0}.pid", Hash(_installPath, _seed)); 
            }
        }
        public override string SharedFilePath
        {
            get
            {
                return string.Format("eltaren_msghost_shared_{0}", Hash(_installPath, _seed));
            }
        }
        public override int DefaultPort
        {
            get
            {
                return 9640;
            }
        }
        /// <summary>
        /// Hashes the UTF-8 bytes of input in 4-byte blocks. Each full block is scrambled with c1,
        /// a 15-bit rotate and c2, then folded into h1 with a 13-bit rotate and h1*5+0xe6546b64. A
        /// final 1 to 3 byte tail is scrambled the same way but only XORed in. The byte count is
        /// then XORed in and fmix mixes the result. Example: "abcde" gives one full block, a
        /// one-byte tail 'e' and txtLength 5. An empty string skips the loop, so the result is
        /// fmix(seed ^ 0).
        /// </summary>
        private static uint Hash(string input, uint seed)
        {
            uint rotl32(uint x, byte y)
            {
                return (x << y) | (x >> (32 - y));
            }
            // Final mixing with alternating shifts and multiplies, which spreads the influence of
            // each input bit across the whole word.
            uint fmix(uint h)
            {
                h ^= h >> 16;
                h *= 0x85ebca6b;
                h ^= h >> 13;
                h *= 0xc2b2ae35;
                h ^= h >> 16;

                return h;
            }

            uint c1 = 0xcc9e2d51;
            uint c2 = 0x1b873593;

            uint h1 = seed;
            uint k1 = 0;
            uint txtLength = 0;

            // On a MemoryStream, ReadBytes(4) returns fewer than 4 bytes only at the end, so a 1
            // to 3 byte case runs at most once and always last; an empty array ends the loop.
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(input)))
            using (BinaryReader reader = new BinaryReader(stream))
                for (var bytes = reader.ReadBytes(4); bytes.Length > 0; bytes = reader.ReadBytes(4))
                {
                    txtLength = txtLength + (uint)bytes.Length;
                    switch (bytes.Length)
                    {
                        case 4:
                            // Bytes are combined little-endian, so bytes[0] becomes the lowest
                            // byte of k1.
                            k1 = (uint)(bytes[0] | bytes[1] << 8 | bytes[2] << 16 | bytes[3] << 24);
                            k1 *= c1;
                            k1 = rotl32(k1, 15);
                            k1 *= c2;
                            h1 ^= k1;
                            h1 = rotl32(h1, 13);
                            h1 = h1 * 5 + 0xe6546b64;
                            break;
                        // The tail cases leave out the rotate-and-add step on h1 that full blocks
                        // get.
                        case 3:
                            k1 = (uint)(bytes[0] | bytes[1] << 8 | bytes[2] << 16);
                            k1 *= c1;
                            k1 = rotl32(k1, 15);
                            k1 *= c2;
                            h1 ^= k1;
                            break;
                        case 2:
                            k1 = (uint)(bytes[0] | bytes[1] << 8);
                            k1 *= c1;
                            k1 = rotl32(k1, 15);
                            k1 *= c2;
                            h1 ^= k1;
                            break;
                        case 1:
                            k1 = (uint)bytes[0];
                            k1 *= c1;
                            k1 = rotl32(k1, 15);
                            k1 *= c2;
                            h1 ^= k1;
                            break;
                    }
                }

            // Mixing in the length separates inputs such as "a" and "a\0", whose tails produce the
            // same k1.
            h1 ^= txtLength;
            h1 = fmix(h1);

            return h1;
        }
    }
}
