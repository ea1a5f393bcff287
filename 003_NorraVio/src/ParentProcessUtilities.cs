using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace NorraVio
{
    /// <summary>
    /// Finds the process that started this one, which for the message host is the browser.
    /// </summary>
    static class ParentProcessUtilities
    {
        [StructLayout(LayoutKind.Sequential)]
        struct ProcessBasicInformation
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass,
            ref ProcessBasicInformation processInformation, int processInformationLength, out int returnLength);

        static bool IsUnix => Environment.OSVersion.Platform == PlatformID.Unix;

        public static Process GetParentProcess()
        {
            if (IsUnix)
            {
                // The parent's id is the second field after the command name in /proc/self/stat;
                // the name is in parentheses and may hold spaces.
                var stat = File.ReadAllText("/proc/self/stat");
                var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                return Process.GetProcessById(int.Parse(fields[1]));
            }
            return GetParentProcess(Process.GetCurrentProcess().Handle);
        }

        /// <summary>
        /// The parent of the process behind handle, or null when it is gone. On Linux a handle
        /// names no process that the system can be asked about, so the answer is null there.
        /// </summary>
        public static Process GetParentProcess(IntPtr handle)
        {
            if (IsUnix)
            {
                return null;
            }
            var info = new ProcessBasicInformation();
            if (NtQueryInformationProcess(handle, 0, ref info, Marshal.SizeOf(info), out int _) != 0)
            {
                return null;
            }
            try
            {
                return Process.GetProcessById(info.InheritedFromUniqueProcessId.ToInt32());
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
