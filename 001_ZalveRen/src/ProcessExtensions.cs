using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace ZalveRen
{
    public static class ProcessExtensions
    {
        public static bool IsAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// DOMAIN\user of the user logged on to the session, who may differ from the user the
        /// process runs as when it was elevated. On Linux the login uid, which su and sudo keep,
        /// names that user; without one it is the process's own user.
        /// </summary>
        public static string GetCurrentUser()
        {
            if (Installer.IsUnix)
            {
                uint uid;
                var known = uint.TryParse(File.ReadAllText("/proc/self/loginuid").Trim(), out uid) && uid != uint.MaxValue;
                return Environment.UserDomainName + "\\" + (known ? UnixUserName(uid) : Environment.UserName);
            }

            var session = WTSGetActiveConsoleSessionId();
            return SessionInfo(session, WTSDomainName) + "\\" + SessionInfo(session, WTSUserName);
        }

        /// <summary>
        /// The ids of the processes of that name (without .exe) that belong to user, given as
        /// DOMAIN\user; the user's name is compared without regard to case. On Linux Mono names
        /// each program it runs after itself, so a process whose command line runs NAME.exe
        /// counts too.
        /// </summary>
        public static List<int> GetProcessesByUser(string name, string user)
        {
            var ids = new List<int>();
            IEnumerable<Process> processes = Process.GetProcessesByName(name);
            if (Installer.IsUnix)
            {
                processes = processes.Concat(Process.GetProcesses().Where(p => RunsExe(p.Id, name)));
            }
            foreach (var process in processes)
            {
                try
                {
                    if (!ids.Contains(process.Id) && string.Equals(OwnerOf(process.Id), user, StringComparison.OrdinalIgnoreCase))
                    {
                        ids.Add(process.Id);
                    }
                }
                catch (Exception)
                {
                    // the process has ended
                }
            }
            return ids;
        }

        static bool RunsExe(int processId, string name)
        {
            var image = new StringBuilder(1024);
            var size = (uint)image.Capacity;
            return Installer.QueryFullProcessImageName(new IntPtr(processId), 0, image, ref size) &&
                string.Equals(Path.GetFileName(image.ToString()), name + ".exe", StringComparison.OrdinalIgnoreCase);
        }

        static string OwnerOf(int processId)
        {
            if (Installer.IsUnix)
            {
                var uidLine = File.ReadAllLines("/proc/" + processId + "/status").First(l => l.StartsWith("Uid:"));
                var uid = uint.Parse(uidLine.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
                return Environment.UserDomainName + "\\" + UnixUserName(uid);
            }

            using (var process = new ManagementObject("Win32_Process.Handle='" + processId + "'"))
            {
                var owner = new object[2];
                process.InvokeMethod("GetOwner", owner);
                return owner[1] + "\\" + owner[0];
            }
        }

        static string UnixUserName(uint uid)
        {
            var entry = File.ReadAllLines("/etc/passwd").Select(l => l.Split(':'))
                .FirstOrDefault(f => f.Length > 2 && f[2] == uid.ToString());
            return entry != null ? entry[0] : uid.ToString();
        }

        const int WTSUserName = 5;
        const int WTSDomainName = 7;

        static string SessionInfo(uint session, int infoClass)
        {
            if (!WTSQuerySessionInformation(IntPtr.Zero, session, infoClass, out IntPtr buffer, out uint _))
            {
                return "";
            }
            try
            {
                return Marshal.PtrToStringUni(buffer);
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }

        [DllImport("kernel32.dll")]
        static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
        static extern bool WTSQuerySessionInformation(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out uint bytesReturned);

        [DllImport("wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr memory);
    }
}
