using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace VelraTec
{
    static class User32
    {
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        static extern uint NativeGetWindowThreadProcessId(IntPtr hWnd, out int processId);

        /// <summary>
        /// The id of the thread that created the window, 0 when there is none. Outside Windows
        /// there is no user32, so no window is known and 0 is returned.
        /// </summary>
        public static uint GetWindowThreadProcessId(IntPtr hWnd, out int processId)
        {
            processId = 0;
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return 0;
            }
            return NativeGetWindowThreadProcessId(hWnd, out processId);
        }
    }

    static class DesktopUtils
    {
        /// <summary>
        /// The name of the process without its extension, or "" when it has gone.
        /// </summary>
        public static string GetProcessName(int processId)
        {
            try
            {
                return Process.GetProcessById(processId).ProcessName;
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
