using System;
using System.Collections.Concurrent;
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NorraVio
{
    /// <summary>
    /// Delivers each reply of the extension to the WebSocket client whose command it answers.
    /// </summary>
    class CallbackManager
    {
        class CallbackContext
        {
            public string Uuid;
            public string CommandName;
            public IWebSocketConnection Socket;
        }

        readonly ConcurrentDictionary<int, CallbackContext> _contexts = new ConcurrentDictionary<int, CallbackContext>();
        readonly BlockingCollection<string> _replies = new BlockingCollection<string>();

        public void RegisterCallbackContext(int callerId, string uuid, string commandName, IWebSocketConnection socket)
        {
            _contexts[callerId] = new CallbackContext { Uuid = uuid, CommandName = commandName, Socket = socket };
        }

        public void PushMessage(string message)
        {
            _replies.Add(message);
        }

        /// <summary>
        /// The delivery loop; it does not return. A reply goes out under the uuid and command
        /// name of the client's command; one that answers no registered command is dropped.
        /// </summary>
        public void Start()
        {
            foreach (var message in _replies.GetConsumingEnumerable())
            {
                var reply = JObject.Parse(message);
                if (!_contexts.TryRemove(reply.Value<int>("returnId"), out CallbackContext context))
                {
                    continue;
                }
                reply.Remove("returnId");
                reply["uuid"] = context.Uuid;
                reply["commandName"] = context.CommandName;
                try
                {
                    context.Socket.Send(reply.ToString(Formatting.None));
                }
                catch (Exception e)
                {
                    Program.WriteLog(e.ToString());
                }
            }
        }
    }
}
