using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace VelraTec
{
    interface IPortOperator
    {
        int ReadPort();
        void WritePort(int port);
    }

    /// <summary>
    /// There is one instance per host type T, shared across processes through a named mapping and a
    /// named mutex derived from T's prefix.
    /// </summary>
    class NamedSharePort<T> : IPortOperator, IDisposable where T:ChromeHost,new()
    {
        /// <summary>
        /// Marker kept in the high bits of the stored int. For example, port 9633 (0x25A1) is
        /// stored as 0x5A5A25A1.
        /// </summary>
        const int MASK = 0x5A5A0000;
        /// <summary>
        /// Only the first 4 bytes of the mapping are used.
        /// </summary>
        const int CAPACITY = 32;
        const int INVALID_PORT = -1;
        MemoryMappedFile _mmf;
        Mutex _mutex;
        int _port;
        string _namePrefix;
        int _defaultPort;

        static NamedSharePort<T> _instance;
        static object singleLock = new object();
        bool _isDisposed;

        public static NamedSharePort<T> Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (singleLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new NamedSharePort<T>();
                        }
                    }
                }

                return _instance;
            }
        }

        private NamedSharePort()
        {
            var inst = new T();
            _namePrefix = inst.NamePrefix;
            _defaultPort = inst.DefaultPort;

            // Every process using the same T opens the same mapping and mutex, such as
            // "ELTAREN_CHROME_PORT_MUTEX".
            string mmfName = _namePrefix + "_PORT";
            string mutexName = mmfName + "_MUTEX";

            this._mmf = MemoryMappedFile.CreateOrOpen(mmfName, CAPACITY);
            if (!Mutex.TryOpenExisting(mutexName, out this._mutex))
            {
                // The mutex is created unowned, so the first WaitOne still has to acquire it.
                this._mutex = new Mutex(false, mutexName);
            }

            this._port = INVALID_PORT;
        }

        public int ReadPort()
        {
            this._mutex.WaitOne();

            try
            {
                using (var viewStream = this._mmf.CreateViewStream(0, CAPACITY))
                {
                    var reader = new BinaryReader(viewStream);
                    var data = reader.ReadInt32();
                    // A freshly created mapping is zero-filled, so the marker is absent. In that
                    // case the last cached value is returned, which is -1 until a port is read or
                    // written.
                    if ((data & MASK) == MASK)
                    {
                        // Only the low 16 bits hold the port.
                        this._port = data & 0x0000FFFF;
                    }
                }
            }
            finally
            {
                this._mutex.ReleaseMutex();
            }

            return this._port;
        }

        public void WritePort(int port)
        {
            // The port is cached before locking, so this process's later reads return it even if
            // the mapping lacks the marker.
            this._port = port;
            this._mutex.WaitOne();

            try
            {
                using (var viewStream = this._mmf.CreateViewStream())
                {
                    var writer = new BinaryWriter(viewStream);
                    writer.Write(port | MASK);
                }
            }
            finally
            {
                this._mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Gets the port stored in shared memory.
        /// </summary>
        public static int Port
        {
            get
            {
                return Instance.ReadPort();
            }
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                // A finalizer call skips the handles, which may already have been finalized
                // themselves.
                if (disposing)
                {
                    this._mutex.Dispose();
                    this._mmf.Dispose();
                }
                
                // Note disposing has been done.
                _isDisposed = true;
            }
        }

        ~NamedSharePort()
        {
            Dispose(false);
        }
    }
}
