using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace ZalveRen
{
    /// <summary>
    /// What every browser's installer does. Failures inside an install travel as exceptions whose
    /// message is a MessageHeader code.
    /// </summary>
    public abstract class Installer
    {
        public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        protected int _manifestVersion = 3;

        /// <summary>
        /// The folder that holds the crx, the xpi and EltaRenMsgHost.exe with its libraries;
        /// the installer's own folder unless set.
        /// </summary>
        public string SourceDir { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

        public abstract int Install(InstallUser user);

        public abstract int UnInstall();

        public abstract string VersionInfo();

        public virtual string GetBrowserDisplayName()
        {
            return "";
        }

        /// <summary>
        /// The path of the browser's icon saved as PNG, or "" when there is none.
        /// </summary>
        public virtual string ExtractProgramIcon()
        {
            return "";
        }

        public virtual void SetManifestVersion(int version)
        {
            _manifestVersion = version;
        }

        public int GetManifestVersion()
        {
            return _manifestVersion;
        }

        protected void OutputError(string error)
        {
            Console.Error.WriteLine(error);
        }

        /// <summary>
        /// Copies EltaRenMsgHost.exe, its config and the libraries beside it from SourceDir to
        /// &lt;appDataDir&gt;\EltaRen\msghost5\&lt;browser&gt;, and gives the copied executable's
        /// path. Throws AccessDenied, or FailedOnIO for any other failure or a missing host.
        /// </summary>
        protected string CopyHostFiles(string browser, string appDataDir)
        {
            var destDir = Path.Combine(appDataDir, "EltaRen", "msghost5", browser);
            var exePath = Path.Combine(destDir, "EltaRenMsgHost.exe");
            if (!File.Exists(Path.Combine(SourceDir, "EltaRenMsgHost.exe")))
            {
                Console.WriteLine(@"EltaRenMsgHost.exe not found in " + SourceDir);
                throw new Exception(Convert.ToString((int)MessageHeader.FailedOnIO));
            }
            try
            {
                Console.WriteLine(@"Copy message host to " + destDir);
                Directory.CreateDirectory(destDir);
                SetAccessControl(destDir);
                foreach (var file in Directory.GetFiles(SourceDir)
                    .Where(f => Path.GetFileName(f).StartsWith("EltaRenMsgHost.exe") || f.EndsWith(".dll")))
                {
                    var destFile = Path.Combine(destDir, Path.GetFileName(file));
                    File.Copy(file, destFile, true);
                    SetAccessControl(destFile);
                }
            }
            catch (UnauthorizedAccessException e)
            {
                Console.WriteLine(e);
                throw new Exception(Convert.ToString((int)MessageHeader.AccessDenied));
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw new Exception(Convert.ToString((int)MessageHeader.FailedOnIO));
            }

            return exePath;
        }

        /// <summary>
        /// DOMAIN\user of the user logged on to the session, whose browsers the checks look for.
        /// </summary>
        public static string CurrentUserName()
        {
            return ProcessExtensions.GetCurrentUser();
        }

        /// <summary>
        /// Lets every user of the machine read and change the file or folder (and what a folder
        /// will hold), since a machine-wide install is used by all of them. On Linux the mode
        /// bits say the same.
        /// </summary>
        public static void SetAccessControl(string path)
        {
            var isDirectory = Directory.Exists(path);
            if (IsUnix)
            {
                chmod(path, isDirectory ? 0x1FFu : 0x1B6u); // 0777, 0666
                return;
            }

            var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            if (isDirectory)
            {
                var security = Directory.GetAccessControl(path);
                security.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.Modify,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                Directory.SetAccessControl(path, security);
            }
            else
            {
                var security = File.GetAccessControl(path);
                security.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.Modify, AccessControlType.Allow));
                File.SetAccessControl(path, security);
            }
        }

        internal static bool IsUnix => Environment.OSVersion.Platform == PlatformID.Unix;

        /// <summary>
        /// MB_YESNO asks a question and gives IDYES (6) or IDNO (7). Linux has no message box:
        /// the question goes to the console, and only an answer starting with y is yes.
        /// </summary>
        public static int MessageBox(IntPtr hWnd, string text, string caption, uint type)
        {
            if (!IsUnix)
            {
                return NativeMessageBox(hWnd, text, caption, type);
            }
            Console.Error.Write(caption + ": " + text + " [y/N] ");
            var answer = Console.In.ReadLine();
            return answer != null && answer.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase) ? 6 : 7;
        }

        /// <summary>
        /// On Linux a process id serves as the process's handle.
        /// </summary>
        public static IntPtr OpenProcess(uint access, bool inheritHandle, int processId)
        {
            return IsUnix ? new IntPtr(processId) : NativeOpenProcess(access, inheritHandle, processId);
        }

        /// <summary>
        /// The full path of the process's program. On Linux that is the first argument of its
        /// command line, or the .exe among them that Mono runs.
        /// </summary>
        public static bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder exeName, ref uint size)
        {
            if (!IsUnix)
            {
                return NativeQueryFullProcessImageName(process, flags, exeName, ref size);
            }
            try
            {
                var args = File.ReadAllText("/proc/" + process.ToInt32() + "/cmdline").Split('\0');
                var image = args.FirstOrDefault(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) ?? args[0];
                exeName.Clear().Append(Path.GetFullPath(image));
                size = (uint)exeName.Length;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool CloseHandle(IntPtr handle)
        {
            return IsUnix || NativeCloseHandle(handle);
        }

        /// <summary>
        /// Linux programs carry no icons, so none is found there.
        /// </summary>
        public static uint PrivateExtractIcons(string file, int iconIndex, int cxIcon, int cyIcon, IntPtr[] icons, uint[] iconIds, uint count, uint flags)
        {
            return IsUnix ? 0 : NativePrivateExtractIcons(file, iconIndex, cxIcon, cyIcon, icons, iconIds, count, flags);
        }

        public static bool DestroyIcon(IntPtr icon)
        {
            return IsUnix || NativeDestroyIcon(icon);
        }

        [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
        static extern int NativeMessageBox(IntPtr hWnd, string text, string caption, uint type);

        [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
        static extern IntPtr NativeOpenProcess(uint access, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool NativeQueryFullProcessImageName(IntPtr process, uint flags, StringBuilder exeName, ref uint size);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        static extern bool NativeCloseHandle(IntPtr handle);

        [DllImport("user32.dll", EntryPoint = "PrivateExtractIconsW", CharSet = CharSet.Unicode)]
        static extern uint NativePrivateExtractIcons(string file, int iconIndex, int cxIcon, int cyIcon, IntPtr[] icons, uint[] iconIds, uint count, uint flags);

        [DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
        static extern bool NativeDestroyIcon(IntPtr icon);

        [DllImport("libc", SetLastError = true)]
        static extern int chmod(string path, uint mode);
    }
}
