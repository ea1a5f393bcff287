using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ZalveRen
{
    public static class RegistryApi
    {
        /// <summary>
        /// Runs callback on the root key of the hive of the user with that SID: the loaded one
        /// under HKEY_USERS when the user is logged on, else the hive loaded from
        /// profileDir\NTUSER.DAT for the time of the call. A hive that can't be loaded is skipped.
        /// </summary>
        public static void LoadFromProfile(string sid, string profileDir, Action<RegistryKey> callback)
        {
            using (var loaded = Registry.Users.OpenSubKey(sid, true))
            {
                if (loaded != null)
                {
                    callback(loaded);
                    return;
                }
            }

            var hiveName = "EltaRen_" + sid;
            EnablePrivilege("SeRestorePrivilege");
            EnablePrivilege("SeBackupPrivilege");
            if (RegLoadKey(HKEY_USERS, hiveName, Path.Combine(profileDir, "NTUSER.DAT")) != 0)
            {
                return;
            }
            try
            {
                using (var hive = Registry.Users.OpenSubKey(hiveName, true))
                {
                    callback(hive);
                }
            }
            finally
            {
                // The hive unloads only once no handle to it is left open.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                RegUnLoadKey(HKEY_USERS, hiveName);
            }
        }

        static readonly UIntPtr HKEY_USERS = new UIntPtr(0x80000003u);
        const uint TOKEN_ADJUST_PRIVILEGES = 0x20;
        const uint TOKEN_QUERY = 0x8;
        const uint SE_PRIVILEGE_ENABLED = 0x2;

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        struct TokenPrivileges
        {
            public uint Count;
            public long Luid;
            public uint Attributes;
        }

        static void EnablePrivilege(string privilege)
        {
            if (!OpenProcessToken(System.Diagnostics.Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out IntPtr token))
            {
                return;
            }
            var privileges = new TokenPrivileges { Count = 1, Attributes = SE_PRIVILEGE_ENABLED };
            if (LookupPrivilegeValue(null, privilege, ref privileges.Luid))
            {
                AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero);
            }
            Installer.CloseHandle(token);
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegLoadKeyW")]
        static extern int RegLoadKey(UIntPtr key, string subKey, string file);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegUnLoadKeyW")]
        static extern int RegUnLoadKey(UIntPtr key, string subKey);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "LookupPrivilegeValueW", SetLastError = true)]
        static extern bool LookupPrivilegeValue(string system, string name, ref long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivileges newState, uint length, IntPtr previous, IntPtr returnLength);
    }
}
