// Stand-in for the Fleck WebSocket server library, which no package registry here serves. It
// keeps only the members the message host calls and hands the WebSocket work on to
// WebSocketSharp-netstandard's server.
using System;
using System.Net;
using System.Net.Sockets;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }

    public static class FleckLog
    {
        public static Action<LogLevel, string, Exception> LogAction = (level, message, ex) => { };
    }

    public interface IWebSocketConnectionInfo
    {
        string ClientIpAddress { get; }
        int ClientPort { get; }
        string Origin { get; }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Action<Exception> OnError { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        void Send(string message);
        void Close();
    }

    public class WebSocketServer : IDisposable
    {
        readonly Uri _location;
        WebSocketSharp.Server.WebSocketServer _server;

        /// <summary>
        /// location is ws://address:port; port 0 lets the system pick one, which Port tells
        /// after Start.
        /// </summary>
        public WebSocketServer(string location)
        {
            _location = new Uri(location);
            Port = _location.Port;
        }

        public int Port { get; private set; }

        public void Start(Action<IWebSocketConnection> config)
        {
            var address = IPAddress.Parse(_location.Host);
            if (Port == 0)
            {
                // WebSocketSharp takes no port 0, so the system's pick is asked of a listener
                // that is closed again at once.
                var probe = new TcpListener(address, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            _server = new WebSocketSharp.Server.WebSocketServer(address, Port);
            // WebSocketSharp writes its log to the console, which the host keeps for the browser.
            _server.Log.Output = (data, file) => FleckLog.LogAction(LogLevel.Error, data.Message, null);
            _server.AddWebSocketService<Connection>("/", connection => config(connection));
            _server.Start();
        }

        public void Dispose()
        {
            _server?.Stop();
        }

        class Connection : WebSocketBehavior, IWebSocketConnection, IWebSocketConnectionInfo
        {
            Action _onOpen = () => { };
            Action _onClose = () => { };
            Action<string> _onMessage = message => { };
            Action<Exception> _onError = e => { };

            Action IWebSocketConnection.OnOpen { get => _onOpen; set => _onOpen = value; }
            Action IWebSocketConnection.OnClose { get => _onClose; set => _onClose = value; }
            Action<string> IWebSocketConnection.OnMessage { get => _onMessage; set => _onMessage = value; }
            Action<Exception> IWebSocketConnection.OnError { get => _onError; set => _onError = value; }

            // The endpoint is kept when the session opens: it is not known yet while the server's
            // config callback runs, and can't be read any more once the socket has closed.
            public IWebSocketConnectionInfo ConnectionInfo => this;
            public string ClientIpAddress { get; private set; }
            public int ClientPort { get; private set; }
            public string Origin { get; private set; }

            void IWebSocketConnection.Send(string message)
            {
                Send(message);
            }

            public void Close()
            {
                if (Context.WebSocket.ReadyState == WebSocketState.Open)
                {
                    Context.WebSocket.Close();
                }
            }

            protected override void OnOpen()
            {
                ClientIpAddress = Context.UserEndPoint.Address.ToString();
                ClientPort = Context.UserEndPoint.Port;
                Origin = Context.Origin;
                _onOpen();
            }

            protected override void OnClose(CloseEventArgs e)
            {
                _onClose();
            }

            protected override void OnError(ErrorEventArgs e)
            {
                _onError(e.Exception);
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                if (e.IsText)
                {
                    _onMessage(e.Data);
                }
            }
        }
    }
}
