/*
 * Shares one port number between processes on Windows through a named memory-mapped file and a
 * named mutex, both named from the host prefix, for example ELTAREN_CHROME_PORT and
 * ELTAREN_CHROME_PORT_MUTEX. The first four bytes hold the port in the low 16 bits and the MASK
 * marker in the high 16. Every read and write holds the mutex. NamedSharePort<T> exposes a lazily
 * created single instance per host type.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace NorraVio.Ports.Win
{
    //Chrome
    class NamedSharePortImpl : IPortOperator, IDisposable
    {
        // 高16位标记
        const int MASK = 'Z' << 24 | 'Z' << 16;

        // capacity of memory-mapped file
        const int CAPACITY = 32;

        const int INVALID_PORT = -1;

        MemoryMappedFile _mmf = null;
        Mutex _mutex = null;

        int _port;
        // 跟名称有关的属性
        string _namePrefix;
        int _defaultPort;

        bool _isDisposed;

        public NamedSharePortImpl(ChromeHost host)
        {
            _namePrefix = host.NamePrefix;
            _defaultPort = host.DefaultPort;

            string mmfName = _namePrefix + "_PORT";
            string mutexName = mmfName + "_MUTEX";

            // Opens the mapping if another process made it, or else creates a zero-filled one,
            // which fails the marker check until someone writes to it.
            this._mmf = MemoryMappedFile.CreateOrOpen(mmfName, CAPACITY);

            if (!Mutex.TryOpenExisting(mutexName, out this._mutex))
            {
                this._mutex = new Mutex(false, mutexName, out bool _);
            }
            
            _port = _defaultPort;
        }

        /// <summary>
        /// Reads the first int. Without the marker, _port is left as it was, so the result is the
        /// host default or the last value this instance read or wrote.
        /// </summary>
        public int ReadPort()
        {
            this._mutex.WaitOne();
            try {
                using (var accessor = _mmf.CreateViewStream(0, CAPACITY)) {
                    BinaryReader reader = new BinaryReader(accessor);
                    int p = reader.ReadInt32();
                    // 高16位一致
                    if ((p & MASK) == MASK) {
                        _port = p & 0xFFFF;
                    }
                }
            } finally {
                this._mutex.ReleaseMutex();
            }
            return _port;
        }

        public void WritePort(int port)
        {
            _port = port;
            this._mutex.WaitOne();
            try {
                using (var viewStream = _mmf.CreateViewStream()) {
                    BinaryWriter writer = new BinaryWriter(viewStream);
                    // BinaryWriter puts the masked int little-endian into the first four bytes,
                    // the same layout that BinaryReader expects in ReadPort.
                    writer.Write(port | MASK);
                }
            } finally {
                this._mutex.ReleaseMutex();
            }
        }

        #region IDisposable members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    this._mutex.Dispose();
                    this._mmf.Dispose();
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
    /// Double-checked lazy singleton; statics are per closed generic type, so each host type T has
    /// its own instance.
    /// </summary>
    class NamedSharePort<T> : NamedSharePortImpl where T : ChromeHost, new()
    {
        static NamedSharePort<T> _instance;
        static object singleLock = new object();
        public static NamedSharePort<T> Instance
        {
            get {
                if (_instance == null)
                {
                    lock (singleLock) {
                        if (_instance == null)
                        {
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

        public static int Port
        {
            get { return Instance.ReadPort(); }
        }
    }

}
