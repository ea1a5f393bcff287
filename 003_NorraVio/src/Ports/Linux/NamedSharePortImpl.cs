/*
 * Shares one port number among processes through a small shared-memory segment, and falls back to
 * a JSON file under $HOME/.eltaren when the segment can't be used. The constructor writes a pid
 * file named after the host prefix, derives the segment key from that file, creates the segment
 * and opens a named mutex with the same prefix. ReadPort and WritePort hold the mutex around each
 * segment access. On the file path they hold a whole-file fcntl lock on the pid file while the
 * JSON is read or rewritten. A stored value carries a marker in its high 16 bits and the port in
 * its low 16, so an untouched, zero-filled segment reads as no port. NamedSharePort<T> wraps the
 * class as a lazily created single instance per host type.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;


namespace NorraVio.Ports.Linux
{
    class NamedSharePortImpl : IPortOperator, IDisposable
    {
        /// <summary>
        /// Marker for the high 16 bits of the stored value; a read accepts the value only if all
        /// marker bits are set. Example: port 9633 is stored as MASK | 9633, and a read masks with
        /// 0xFFFF to get 9633 back, so a port above 0xFFFF would not come back intact.
        /// </summary>
        const int MASK = 'Z' << 24 | 'Z' << 16;
        /// <summary>
        /// Size in bytes requested for the segment; only its first four bytes are used.
        /// </summary>
        const int CAPACITY = 32;

        /// <summary>
        /// Compared against both the shmget id and the shmat address (cast to long) to detect
        /// failure.
        /// </summary>
        const int INVALID_PORT = -1;

        /// <summary>
        /// fcntl command that waits until the requested record lock can be taken.
        /// </summary>
        const int F_SETLKW = 7;

        /// <summary>
        /// Derived by ftok from the pid file; ReadPort looks the segment up again with it on every
        /// call.
        /// </summary>
        int _key = 0;
        /// <summary>
        /// Set by the constructor and replaced by each ReadPort lookup; WritePort and Dispose use
        /// whichever value was stored last, so a failed lookup in ReadPort sends the next WritePort
        /// to the file path.
        /// </summary>
        int _shmid = 0;
        /// <summary>
        /// Named mutex shared by every process that uses the same host prefix; it serializes
        /// segment reads and writes.
        /// </summary>
        Mutex _mutex = null;

        /// <summary>
        /// Last known port: the host default at first, then the result of the last successful read
        /// or any write.
        /// </summary>
        int _port;

        ChromeHost _host;
        bool _isDisposed;

        readonly Logger _logger = new Logger(typeof(NamedSharePortImpl));

        /// <summary>
        /// Order matters here: ftok needs the pid file to exist, and shmget needs the key. A failed
        /// shmget is only logged and leaves _shmid at -1, so writes then go to the JSON file.
        /// </summary>
        public NamedSharePortImpl(ChromeHost host)
        {
            string path = ConfigDir + '/' + host.NamePrefix;
            CreatePidFile(path);
            _key = Libc.ftok(path, 1);

            _shmid = Libc.shmget(_key, (UIntPtr)CAPACITY, Libc.IPC_CREAT | 0x1B6);
            if (_shmid == INVALID_PORT)
            {
                Program.WriteLog($"shmget err,key={_key},errno={Libc.errno()}");
            }

            _port = host.DefaultPort;

            string mutexName = host.NamePrefix;

            // Opens the mutex if another process already created it, otherwise creates it unowned,
            // so all instances with one prefix share a single lock.
            if (!Mutex.TryOpenExisting(host.NamePrefix, out this._mutex))
            {
                this._mutex = new Mutex(false, mutexName, out bool _);
            }

            _host = host;
        }

        /// <summary>
        /// Returns $HOME/.eltaren and creates the directory on demand. Errors are swallowed: if
        /// HOME is unset, Path.Combine throws and the result is an empty string, so every path
        /// built from it becomes a name directly under the filesystem root.
        /// </summary>
        string ConfigDir
        {
            get
            {
                string path = string.Empty;
                try
                {
                    path = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".eltaren");
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                }
                catch (Exception)
                {
                    // ignored
                }

                return path;
            }
        }

        /// <summary>
        /// Takes a write lock over the whole file (start 0 from the beginning, length 0 meaning to
        /// end of file) and blocks until it is granted. It returns true only when fcntl returns 0.
        /// The lock guards the JSON file across processes.
        /// </summary>
        bool LockFile(int fd)
        {
            var fl = new Libc.flock()
            {
                l_type = Libc.F_WRLCK,
                l_start = 0,
                l_whence = 0,
                l_len = 0,
                l_pid = Libc.getpid(),
            };
            return Libc.fcntl(fd, F_SETLKW, ref fl) == 0;
        }

        /// <summary>
        /// Releases the lock taken by LockFile over the same whole-file range.
        /// </summary>
        bool UnlockFile(int fd)
        {
            var fl = new Libc.flock()
            {
                l_type = Libc.F_UNLCK,
                l_start = 0,
                l_whence = 0,
                l_len = 0,
                l_pid = Libc.getpid(),
            };
            return Libc.fcntl(fd, F_SETLKW, ref fl) == 0;
        }

        /// <summary>
        /// Writes the current process id bytes at the start of the file so that ftok has an
        /// existing file to key on. OpenOrCreate does not truncate, so any longer earlier content
        /// stays after those bytes. Failures are ignored.
        /// </summary>
        void CreatePidFile(string fileName)
        {
            try
            {
                using (FileStream file = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    var bytes = BitConverter.GetBytes(Libc.getpid());
                    file.Write(bytes, 0, bytes.Length);
                    file.Close();
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Prefers the segment: under the mutex it looks the segment up by key, attaches, reads the
        /// first int and detaches. A positive value with the marker becomes the result. Otherwise
        /// it reads the JSON file's "port" key under the pid-file lock. If that key is missing or
        /// unreadable, it returns the previous _port, which starts as the host default.
        /// </summary>
        public int ReadPort()
        {
            // 1. 读取共享内存的值
            int port = 0;
            this._mutex.WaitOne();
            try
            {
                // Size 0 and no flags only look up an existing segment, so a segment that is gone
                // yields -1 here.
                _shmid = Libc.shmget(_key, UIntPtr.Zero, 0);
                if (_shmid != INVALID_PORT)
                {
                    IntPtr ptr = Libc.shmat(_shmid, IntPtr.Zero, 0);
                    if ((long)ptr != INVALID_PORT)
                    {
                        int num = Marshal.ReadInt32(ptr);
                        // A zero-filled new segment or foreign data fails this test and leaves
                        // port at 0, which triggers the file fallback.
                        if ((num & MASK) == MASK)
                        {
                            port = num & 0xFFFF;
                        }
                        Libc.shmdt(ptr);
                    }
                }
            }
            finally
            {
                _mutex.ReleaseMutex();
            }

            if (port > 0)
            {
                return _port = port;
            }

            // The pid file is only the lock target; the data lives in the file at SharedFilePath.
            int fd = Libc.open(ConfigDir + '/' + _host.NamePrefix, Libc.O_RDWR);
            if (fd >= 0)
            {
                if (LockFile(fd))
                {
                    JObject j = null;
                    FileStream file = null;
                    try
                    {
                        file = new FileStream(ConfigDir + '/' + _host.SharedFilePath, FileMode.Open, FileAccess.Read);
                    }
                    catch (Exception)
                    {
                        // ignored
                    }

                    if (file != null)
                    {
                        StreamReader reader = null;
                        try
                        {
                            reader = new StreamReader(file);
                        }
                        catch (Exception)
                        {
                            // ignored
                        }

                        if (reader != null)
                        {
                            string json = null;
                            try
                            {
                                json = reader.ReadToEnd();
                            }
                            catch (Exception)
                            {
                                // ignored
                            }

                            if (json != null)
                            {
                                try
                                {
                                    j = JObject.Parse(json);
                                }
                                catch (Exception)
                                {
                                    // ignored
                                }
                            }

                            reader.Close();
                        }

                        file.Close();
                    }

                    // Each step above swallows its own errors, so any failure just leaves j null
                    // and _port unchanged.
                    if (j != null && j.ContainsKey("port"))
                    {
                        _port = (int)j["port"];
                    }

                    UnlockFile(fd);
                }
                // The descriptor is closed whether or not the lock was obtained.
                Libc.close(fd);
            }

            return _port;
        }

        /// <summary>
        /// Updates the cached port first, then tries the segment under the mutex with the id kept
        /// from the constructor or the last ReadPort. It rewrites the JSON file under the pid-file
        /// lock only if the segment write fails, so a successful segment write leaves the file
        /// untouched.
        /// </summary>
        public void WritePort(int port)
        {
            // 1. 写入共享内存
            bool haveSavedPort = false;
            _port = port;
            _mutex.WaitOne();
            try
            {
                if (this._shmid != INVALID_PORT)
                {
                    IntPtr ptr = Libc.shmat(_shmid, IntPtr.Zero, 0);
                    if ((long)ptr != INVALID_PORT)
                    {
                        // Only the low 16 bits of port come back on read, because MASK fills the
                        // high 16.
                        Marshal.WriteInt32(ptr, port | MASK);
                        Libc.shmdt(ptr);
                        haveSavedPort = true;
                    }
                }
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
            
            // 没有申请成功
            if (!haveSavedPort)
            {
                int fd = Libc.open(ConfigDir + '/' + _host.NamePrefix, Libc.O_RDWR);
                if (fd >= 0)
                {
                    if (LockFile(fd))
                    {
                        // The existing JSON is read first so that keys other than "port" are kept
                        // when the file is rewritten.
                        JObject j = null;
                        FileStream file = null;
                        try
                        {
                            file = new FileStream(ConfigDir + '/' + _host.SharedFilePath, FileMode.Open, FileAccess.Read);
                        }
                        catch (Exception)
                        {
                            // ignored
                        }

                        if (file != null)
                        {
                            StreamReader reader = null;
                            try
                            {
                                reader = new StreamReader(file);
                            }
                            catch (Exception)
                            {
                                // ignored
                            }

                            if (reader != null)
                            {
                                string json = null;
                                try
                                {
                                    json = reader.ReadToEnd();
                                }
                                catch (Exception)
                                {
                                    // ignored
                                }

                                if (json != null)
                                {
                                    try
                                    {
                                        j = JObject.Parse(json);
                                    }
                                    catch (Exception)
                                    {
                                        // ignored
                                    }
                                }

                                reader.Close();
                            }

                            file.Close();
                        }

                        // Truncation empties the old file so that a shorter rewrite leaves no
                        // trailing text. If the file doesn't exist, this throws and the error is
                        // ignored, and the OpenOrCreate below creates it.
                        try
                        {
                            file = new FileStream(ConfigDir+ '/' + _host.SharedFilePath, FileMode.Truncate, FileAccess.ReadWrite);
                            file.Close();
                        }
                        catch
                        {
                            // ignored
                        }

                        file = new FileStream(ConfigDir + '/' + _host.SharedFilePath,
                            FileMode.OpenOrCreate,
                            FileAccess.ReadWrite);
                        var writer = new StreamWriter(file);

                        if (j == null)
                        {
                            j = new JObject();
                        }

                        // Sets or replaces "port" and writes the whole object back; closing the
                        // writer also closes the stream.
                        j["port"] = port;
                        writer.Write(j.ToString());
                        writer.Close();

                        // The lock is released only after the writer is closed, so another process
                        // that takes the lock never sees a half-written file.
                        UnlockFile(fd);
                    }
                    Libc.close(fd);
                }
            }
        }

        #region IDisposable members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// On explicit disposal this closes this process's mutex handle and passes the segment id
        /// with command 0 to shmctl. The finalizer path only sets the flag, so these resources are
        /// released only through Dispose().
        /// </summary>
        void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    _mutex.Dispose();
                    if (_shmid != INVALID_PORT)
                    {
                        Libc.shmctl(_shmid, 0, IntPtr.Zero);
                    }
                }
                _isDisposed = true;
            }
        }

        ~NamedSharePortImpl()
        {
           Dispose(false);
        }
        #endregion

    }

    /// <summary>
    /// Creates one instance lazily with double-checked locking. Statics are per closed generic
    /// type, so each host type T gets its own instance and lock.
    /// </summary>
    class NamedSharePort<T> : NamedSharePortImpl where T : ChromeHost, new()
    {
        static NamedSharePort<T> _instance;
        static object singleLock = new object();
        public static NamedSharePort<T> Instance
        {
            get {
                if (_instance == null) {
                    lock (singleLock) {
                        if (_instance == null) {
                            _instance = new NamedSharePort<T>(new T());
                        }
                    }
                }
                return _instance;
            }
        }

        NamedSharePort(ChromeHost host) : base(host)
        {
        }

        /// <summary>
        /// Reads the shared value again on every access instead of returning the cached port.
        /// </summary>
        public static int Port
        {
            get { return Instance.ReadPort(); }
        }
    }
}
