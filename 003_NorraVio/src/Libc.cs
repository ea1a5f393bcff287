using System;
using System.Runtime.InteropServices;

namespace NorraVio
{
    /// <summary>
    /// The C library calls behind the Linux port slot: System V shared memory and fcntl locks.
    /// </summary>
    static class Libc
    {
        public const int IPC_CREAT = 0x200; // 01000
        public const int O_RDWR = 2;
        public const short F_WRLCK = 1;
        public const short F_UNLCK = 2;

        /// <summary>
        /// struct flock as x86-64 and arm64 Linux lay it out: the 64-bit offsets are aligned to
        /// 8 bytes, which Sequential layout does by itself.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct flock
        {
            public short l_type;
            public short l_whence;
            public long l_start;
            public long l_len;
            public int l_pid;
        }

        [DllImport("libc", SetLastError = true)]
        public static extern int ftok(string pathname, int proj_id);

        [DllImport("libc", SetLastError = true)]
        public static extern int shmget(int key, UIntPtr size, int shmflg);

        [DllImport("libc", SetLastError = true)]
        public static extern IntPtr shmat(int shmid, IntPtr shmaddr, int shmflg);

        [DllImport("libc", SetLastError = true)]
        public static extern int shmdt(IntPtr shmaddr);

        [DllImport("libc", SetLastError = true)]
        public static extern int shmctl(int shmid, int cmd, IntPtr buf);

        [DllImport("libc")]
        public static extern int getpid();

        [DllImport("libc", SetLastError = true)]
        public static extern int open(string pathname, int flags);

        [DllImport("libc", SetLastError = true)]
        public static extern int close(int fd);

        [DllImport("libc", SetLastError = true)]
        public static extern int fcntl(int fd, int cmd, ref flock lk);

        /// <summary>
        /// The errno that the last of the calls above left.
        /// </summary>
        public static int errno()
        {
            return Marshal.GetLastWin32Error();
        }
    }
}
