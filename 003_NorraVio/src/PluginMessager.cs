using System;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NorraVio
{
    /// <summary>
    /// The browser's native messaging on standard input and output: each message is a 4-byte
    /// length in native byte order followed by that many bytes of UTF-8 JSON.
    /// </summary>
    class PluginMessager
    {
        static int _lastCallerId;
        readonly Stream _input = Console.OpenStandardInput();
        readonly Stream _output = Console.OpenStandardOutput();
        readonly object _writeLock = new object();

        /// <summary>
        /// Gives the message a new callerId, which the extension's reply carries back as
        /// returnId.
        /// </summary>
        public string BuildRequest(string message, ref int callerId)
        {
            var request = JObject.Parse(message);
            callerId = Interlocked.Increment(ref _lastCallerId);
            request["callerId"] = callerId;
            return request.ToString(Formatting.None);
        }

        public void SendRequest(string message)
        {
            var body = Encoding.UTF8.GetBytes(message);
            lock (_writeLock)
            {
                _output.Write(BitConverter.GetBytes(body.Length), 0, 4);
                _output.Write(body, 0, body.Length);
                _output.Flush();
            }
        }

        /// <summary>
        /// The next message from the browser, or null once it has closed the pipe.
        /// </summary>
        public string ReadMessage()
        {
            var header = ReadExactly(4);
            var body = header == null ? null : ReadExactly(BitConverter.ToInt32(header, 0));
            return body == null ? null : Encoding.UTF8.GetString(body);
        }

        byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = _input.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return null;
                }
            }
            return buffer;
        }
    }
}
