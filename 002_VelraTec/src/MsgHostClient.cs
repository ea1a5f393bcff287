using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp;
using Newtonsoft.Json.Linq;
using EltaRen;
namespace VelraTec
{
    public class MsgHostClient
    {
        /// <summary>
        /// Pending requests keyed by the uuid string sent in each command. ExecuteCommand adds and
        /// removes entries while the socket's receive thread looks them up in _webSocket_OnMessage,
        /// so both sides touch the map concurrently.
        /// </summary>
        ConcurrentDictionary<string, CommandObject> _commandObjects;
        /// <summary>
        /// Static and bumped only through Interlocked.Increment, so ids are unique across every
        /// instance in the process; the first id handed out is 1.
        /// </summary>
        volatile static int _requestId = 0;
        /// <summary>
        /// Guards connection setup. EnsureSocketConnected takes it and ConnectMessagingHost takes
        /// it again on the same thread, which Monitor locks allow.
        /// </summary>
        private readonly object _lock = new object();
        volatile bool _websocketConnected;
        /// <summary>
        /// True only while the connect task runs between its start and the end of its wait. It
        /// makes ConnectMessagingHost return early and lets OnClose and OnError wake the waiting
        /// task.
        /// </summary>
        volatile bool _websocketConnecting;
        /// <summary>
        /// Replaced on each reconnect; SendCommand writes to whichever socket is current.
        /// </summary>
        private WebSocket _webSocket;
        /// <summary>
        /// Window used by HostPort to find the browser process; while it stays IntPtr.Zero the port
        /// is found by probing instead.
        /// </summary>
        private IntPtr _browserWnd = IntPtr.Zero;
        /// <summary>
        /// Signalled by OnOpen, or by OnClose and OnError during a connect, to end the connect
        /// task's 3-second wait early.
        /// </summary>
        private ManualResetEvent _connectEvent = new ManualResetEvent(false);
        private string _browser;
        private ChromeHost _host;
        /// <summary>
        /// Cached major version shared by all instances. -1 means not read yet, and any value &lt;=
        /// 0 makes HostVersion parse it again.
        /// </summary>
        private static int _iHostVersion = -1;

        /// <summary>
        /// Starts with an empty pending map and a fixed host object, which HostVersion and
        /// EnsureSocketConnected read the version from.
        /// </summary>
        public MsgHostClient()
        {
            _commandObjects = new ConcurrentDictionary<string, CommandObject>();
            _browser = "360";
            _host = new Chrome360Host();
        }

        /// <summary>
        /// Closes a still-open socket when the object is collected; the null-conditional with ??
        /// false skips the close when no socket was ever made.
        /// </summary>
        ~MsgHostClient()
        {
            if (_webSocket?.IsAlive ?? false)
                _webSocket.Close();
        }

        /// <summary>
        /// Setting this before a connect makes HostPort choose the port from that window's process.
        /// </summary>
        public IntPtr BrowserWnd
        {
            set { _browserWnd = value; }
        }

        /// <summary>
        /// Major version of the host, taken from the text before the first '.', so a version of
        /// "4.1.0" gives 4. GetCustomId, GetHtmlElemById, GetHtmlIndex and
        /// GetHtmlInterestingParentId switch protocol on whether it is &lt;= 3.
        /// </summary>
        public int HostVersion
        {
            get
            {
                if(_iHostVersion <=0)
                    _iHostVersion = int.Parse(_host.Version.Split('.')[0]);
                return _iHostVersion;
            }
        }

        /// <summary>
        /// Port of the messaging host, read through NamedSharePort for one of three host types. A
        /// negative result means no port is published yet, and ConnectMessagingHost throws on it.
        /// </summary>
        public int HostPort
        {
            get
            {
                int port = 0;
                string browserName = "";
                int processId;
                // GetWindowThreadProcessId returns 0 on failure; browserName then stays empty and
                // the probing branch below runs.
                if (_browserWnd != IntPtr.Zero && User32.GetWindowThreadProcessId(_browserWnd, out processId) != 0)
                {
                    browserName = DesktopUtils.GetProcessName(processId);
                }

                // With a known process name the type is chosen from it, and any name outside the
                // listed ones falls to the third type.
                if (!string.IsNullOrEmpty(browserName))
                {
                    if (browserName == "360se")
                    {
                        port = NamedSharePort<Chrome360Host>.Port;
                    }
                    else if (browserName == "360chrome" || browserName == "360ChromeX")
                    {
                        port = NamedSharePort<Chrome360CHost>.Port;
                    }
                    else
                    {
                        port = NamedSharePort<Chrome360EntHost>.Port;
                    }
                }
                else
                {
                    // Without a process name each type is tried in order, and the next is read
                    // only while the port is still negative. For example, first -1 and second 5000
                    // gives 5000, while three negative values return the third one.
                    port = NamedSharePort<Chrome360Host>.Port;
                    if (port < 0)
                    {
                        port = NamedSharePort<Chrome360CHost>.Port;
                        if (port < 0)
                        {
                            port = NamedSharePort<Chrome360EntHost>.Port;
                        }
                    }
                }
                return port;
            }
        }

        /// <summary>
        /// Replaces any existing socket with a new one and blocks the caller until it is open or a
        /// timeout exception is thrown.
        /// </summary>
        void ConnectMessagingHost()
        {
            // If a connect is already running on the task, this returns without waiting, and the
            // caller continues with whatever socket state exists.
            if (_websocketConnecting)
            {
                return;
            }

            // Handlers are detached before Close so a late OnClose from the dropped socket cannot
            // clear _websocketConnected for the new one. Errors from Close are ignored, and the
            // fields are reset either way.
            if (_webSocket != null)
            {
                try
                {
                    _webSocket.OnMessage -= _webSocket_OnMessage;
                    _webSocket.OnError -= _webSocket_OnError;
                    _webSocket.OnOpen -= _webSocket_OnOpen;
                    _webSocket.OnClose -= _webSocket_OnClose;
                    _webSocket.Close();
                }
                catch (Exception)
                {
                }
                finally
                {
                    _webSocket = null;
                    _websocketConnected = false;
                }
            }

            // A negative port aborts before any socket is created; the previous socket has already
            // been dropped above.
            int port = this.HostPort;
            if (port < 0)
            {
                throw new Exception("port not ready");
            }
            _webSocket = new WebSocket("ws://127.0.0.1:" + port);
            _webSocket.OnMessage += _webSocket_OnMessage;
            _webSocket.OnError += _webSocket_OnError;
            _webSocket.OnOpen += _webSocket_OnOpen;
            _webSocket.OnClose += _webSocket_OnClose;
            // The connect runs on a separate task so the caller can bound the whole attempt to 5
            // seconds even if Connect itself blocks.
            lock (_lock)
            {
                Task task = new Task(() =>
               {
                   this._websocketConnecting = true;
                   // Reset before Connect so a signal left from an earlier attempt cannot end this
                   // wait.
                   _connectEvent.Reset();
                   _webSocket.Connect();
                   // Waits up to 3 seconds for OnOpen, OnClose or OnError to signal. Only OnOpen
                   // sets _websocketConnected, so the check below fails for the other two and for
                   // a plain timeout.
                   _connectEvent.WaitOne(3000);
                   this._websocketConnecting = false;
                   if (!this._websocketConnected)
                   {
                       throw new TimeoutException("Message host is not started!");
                   }
               });
                task.Start();
                try
                {
                    // Task.Wait returns false after 5 seconds while the task is still running. A
                    // TimeoutException thrown inside the task instead arrives wrapped in
                    // AggregateException and is rethrown below with a different message.
                    if (!task.Wait(5 * 1000))
                    {
                        throw new TimeoutException("Connect to message host timeout!");
                    }
                }
                catch (AggregateException)
                {

                    throw new TimeoutException("Can't connect to message host!");
                }

            }
        }

        /// <summary>
        /// Reconnects when there is no socket, it is not alive, or OnOpen has not marked it
        /// connected. It then refreshes the cached host version so version-dependent commands
        /// follow the host now on the other end.
        /// </summary>
        void EnsureSocketConnected()
        {
            // Callers that find the socket down wait for one connect and then use its socket.
            lock (_lock)
            {
                if (this._webSocket == null || !this._webSocket.IsAlive || !this._websocketConnected)
                {
                    this.ConnectMessagingHost();
                    // Parsed directly rather than through HostVersion, so the value is refreshed
                    // even when a positive one is already cached.
                    _iHostVersion = int.Parse(_host.Version.Split('.')[0]);
                }
            }
        }

        /// <summary>
        /// Runs on the socket's thread once the handshake completes.
        /// </summary>
        private void _webSocket_OnOpen(object sender, EventArgs e)
        {
            this._websocketConnected = true;
            _connectEvent.Set();
        }

        /// <summary>
        /// Marks the socket down so the next EnsureSocketConnected reconnects. During a connect it
        /// also wakes the waiting task, which then throws because the flag is false.
        /// </summary>
        private void _webSocket_OnClose(object sender, CloseEventArgs e)
        {
            this._websocketConnected = false;
            if (this._websocketConnecting)
            {
                _connectEvent.Set();
            }
        }

        /// <summary>
        /// Only wakes a pending connect. Outside one, an error leaves the connected flag as it is,
        /// and the next check relies on IsAlive.
        /// </summary>
        private void _webSocket_OnError(object sender, ErrorEventArgs e)
        {
            if (this._websocketConnecting)
            {
                _connectEvent.Set();
            }
        }

        /// <summary>
        /// Runs on the socket's receive thread and parses only text frames. A reply whose uuid has
        /// no entry, such as one that arrives after its command timed out, is dropped.
        /// </summary>
        private void _webSocket_OnMessage(object sender, MessageEventArgs e)
        {
            if (e.IsText)
            {
                var obj = JObject.Parse(e.Data);
                string uuid = obj.Value<string>("uuid");
                CommandObject commandObj;
                if (_commandObjects.TryGetValue(uuid, out commandObj))
                {
                    // With ExceptionOnError set and retCode 0, the handler throws before storing
                    // the result. The waiter is then not signalled, so the caller's ExecuteCommand
                    // ends with its timeout exception.
                    if (commandObj.ExceptionOnError)
                    {
                        if (obj.Value<int>("retCode") == 0)
                        {
                            throw new Exception(string.Format("{0} failed.", obj.Value<string>("commandName")));
                        }
                    }
                    // The result is stored before Set so the waiting thread finds it filled in
                    // when it wakes.
                    commandObj.Result = obj;
                    commandObj.Waiter.Set();
                }
            }
        }

        int GetRequestId()
        {

            return Interlocked.Increment(ref _requestId);
        }

        /// <summary>
        /// Sends the command as compact single-line JSON; ExecuteCommand makes sure the socket is
        /// connected first.
        /// </summary>
        private void SendCommand(JObject command)
        {
            var commandString = command.ToString(Newtonsoft.Json.Formatting.None);
            _webSocket.Send(commandString);
        }

        /// <summary>
        /// Core request/reply path used by every public method. A retCode of 0 counts as failure
        /// and goes to failHandler, which most callers leave null, so the method returns its
        /// default value. A missing retCode or any other value, such as 2 or 3, goes to
        /// successHandler. Both handlers run on the calling thread, so an exception they throw
        /// reaches the public method's caller. iTimeout is in milliseconds, 10 seconds by default.
        /// </summary>
        void ExecuteCommand(JObject jCommand, Action<JObject> successHandler, Action<JObject> failHandler = null, bool exceptionOnError = false, int iTimeout = 10 * 1000)
        {
            EnsureSocketConnected();
            // The waiter is disposed when this method returns, after its entry has been removed
            // from the map on both the reply and timeout paths.
            using (ManualResetEvent waiter = new ManualResetEvent(false))
            {
                // The uuid is written into the caller's JObject and overwrites any earlier one, so
                // a reused command object, like the idInfo in GetHtmlElemById, gets a new id on
                // each call.
                var id = this.GetRequestId().ToString();
                jCommand["uuid"] = id;
                string name = jCommand.Value<string>("commandName");
                CommandObject commandObj = new CommandObject { Waiter = waiter, ExceptionOnError = exceptionOnError };
                // Ids come from the process-wide counter, so the key is always new unless the
                // counter has wrapped.
                if (!_commandObjects.ContainsKey(id))
                {
                    _commandObjects[id] = commandObj;
                }
                SendCommand(jCommand);
                // On timeout the entry is dropped, so a late reply is ignored.
                if (waiter.WaitOne(iTimeout))
                {
                    CommandObject completed;
                    // TryRemove fails only if the entry disappeared after the signal; the reply is
                    // then treated as missing.
                    if (_commandObjects.TryRemove(id, out completed))
                    {
                        JObject result = completed.Result;
                        if (result.ContainsKey("retCode") && result.Value<int>("retCode") == 0)
                        {
                            failHandler?.Invoke(result);
                        }
                        else
                        {
                            successHandler(result);
                        }
                    }
                    else
                    {
                        throw new Exception(string.Format("Command {0} result not existed", name));
                    }
                }
                else
                {
                    _commandObjects.TryRemove(id, out _);
                    throw new Exception(string.Format("Command {0} timeout!", name));
                }
            }

        }

        /// <summary>
        /// Converts an element id into the form the current host accepts; blank input gives an
        /// empty string. For host versions up to 3, a plain integer is returned as is, and "a|b"
        /// yields "b"; a leading '|' or any other part count gives empty. For later versions, a
        /// two-part id is returned unchanged, a three-part id is rejoined with '|' from the pieces
        /// SubArray(1, 2) selects, and a plain integer such as "42" gives empty.
        /// </summary>
        private string GetCustomId(string customId)
        {
            if (string.IsNullOrWhiteSpace(customId))
            {
                return string.Empty;
            }

            if (this.HostVersion <= 3)
            {
                int intNodeId; //旧的id
                if (int.TryParse(customId, out intNodeId))
                {
                    return customId;
                }
                else
                {
                    //带二级id
                    if (customId.IndexOf("|") > 0) //新的id
                    {
                        var ids = customId.Split('|');
                        if (ids.Length == 2)
                        {
                            return ids[1];
                        }
                    }
                }
            }
            else
            {
                var ids = customId.Split('|');
                if (ids.Length == 3)
                {
                    //去掉第一个值 iframe
                    return string.Join("|", ids.SubArray(1, 2));
                }
                else if (ids.Length == 2)
                {
                    return customId;
                }
            }
            return string.Empty;
        }



        /// <summary>
        /// Closes the socket without touching the pending map; the next command sees IsAlive false
        /// and reconnects.
        /// </summary>
        public void Stop()
        {
            _webSocket?.Close();
        }

        /// <summary>
        /// windowHandle -1 is sent when no handle is given. No fail handler is passed, so the
        /// result stays -1 when the host replies with retCode 0. The getters below follow the same
        /// pattern with their own defaults.
        /// </summary>
        public int GetActiveTabId(int windowHandle = -1)
        {

            JObject jCommand = new JObject
            {
                ["commandName"] = "GetActiveTabId",
                ["handle"] = windowHandle
            };
            int tabId = -1;
            Action<JObject> successAction = result =>
            {
                tabId = result.Value<int>("tabId");
            };
            ExecuteCommand(jCommand, successAction);
            return tabId;
        }

        /// <summary>
        /// Same shape as GetActiveTabId: returns windowId from the reply, or -1 if the host reports
        /// failure.
        /// </summary>
        public int GetWindowIdForTabId(int tabId)
        {

            JObject jCommand = new JObject
            {
                ["commandName"] = "GetWindowIdForTabId",
                ["tabId"] = tabId
            };
            int windowId = -1;
            Action<JObject> successAction = result =>
            {
                windowId = result.Value<int>("windowId");
            };
            ExecuteCommand(jCommand, successAction);
            return windowId;
        }

        /// <summary>
        /// Sends the screen point together with the window origin and render offsets. The C# names
        /// pageRenderOfX/Y go out under the keys pageRenderOfsX/Y. The reply's customId goes
        /// through GetCustomId, so an id in a form the host version does not accept comes back
        /// empty.
        /// </summary>
        public string GetHtmlFromPoint(int windowId, int screenX, int screenY, int windowLeft, int windowTop, int pageRenderOfX, int pageRenderOfY )
        {
            JObject jCommand = new JObject
            {
                ["windowId"] = windowId,
                ["commandName"] = "GetHtmlFromPoint",
                ["screenX"] = screenX,
                ["screenY"] = screenY,
                ["windowLeft"] = windowLeft,
                ["windowTop"] = windowTop,
                ["pageRenderOfsX"] = pageRenderOfX,
                ["pageRenderOfsY"] = pageRenderOfY
            };
            string customId = "";
            Action<JObject> successAction = result =>
            {
                customId = result.Value<string>("customId");
            };
            ExecuteCommand(jCommand, successAction);

            return GetCustomId(customId);
        }

        /// <summary>
        /// The id is normalized before sending. The success handler is the only writer of rect, so
        /// it keeps its initial field values if the host reports failure.
        /// </summary>
        public HtmlRect GetHtmlRectangle(int tabId, string customId, int useClientCoordinates, int scrollIntoView, int pageRenderOfsX, int pageRenderOfsY )
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "GetHtmlRectangle",
                ["tabId"] = tabId,
                ["customId"] = this.GetCustomId(customId),
                ["useClientCoordinates"] = useClientCoordinates,
                ["scrollIntoView"] = scrollIntoView,
                ["pageRenderOfsX"] = pageRenderOfsX,
                ["pageRenderOfsY"] = pageRenderOfsY
            };
            HtmlRect rect = new HtmlRect();
            Action<JObject> successAction = result =>
            {
                rect.Left = result.Value<int>("left");
                rect.Top = result.Value<int>("top");
                rect.Right = result.Value<int>("right");
                rect.Bottom = result.Value<int>("bottom");
            };

            ExecuteCommand(jCommand, successAction);
            return rect;

        }

        public int CreateTab(string url, bool activeTab = true, int position = 0)
        {
            string fullUrl = url;
            if (!fullUrl.StartsWith("http://") && !fullUrl.StartsWith("https://"))
            {
                fullUrl = "http://" + fullUrl;
            }
            JObject jCommand = new JObject
            {
                ["commandName"] = "CreateTab",
                ["url"] = fullUrl,
                ["active"] = activeTab,
                ["index"] = position
            };
            int tabId = -1;
            Action<JObject> successAction = result =>
            {
                tabId = result.Value<int>("tabId");
            };

            ExecuteCommand(jCommand, successAction);
            return tabId;
        }

        /// <summary>
        /// Activates the tab and returns the id from the reply. The handler overwrites the
        /// parameter itself, so a failed reply returns the tabId that was passed in.
        /// </summary>
        public int UpdateTab(int tabId)
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "UpdateTab",
                ["tabId"] = tabId,
                ["active"] = true
            };
            Action<JObject> successAction = result =>
            {
                tabId = result.Value<int>("tabId");
            };

            ExecuteCommand(jCommand, successAction);
            return tabId;

        }

        /// <summary>
        /// Empty handler: only ExecuteCommand's exceptions report a problem, and both success and
        /// retCode 0 return silently. The other void commands below behave the same way.
        /// </summary>
        public void CloseTab(int tabId)
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "CloseTab",
                ["tabId"] = tabId
            };
            Action<JObject> successAction = result =>
            {
            };

            ExecuteCommand(jCommand, successAction);

        }
        /// <summary>
        /// tabs stays an empty array until a successful reply replaces it with the reply's "tabs"
        /// list.
        /// </summary>
        public int[] QueryTab(string urlPattern)
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "QueryTab",
                ["url"] = urlPattern
            };
            var tabs = new int[0]; 
            Action<JObject> successAction = result =>
            {
                tabs = result["tabs"].ToObject<int[]>();
            };

            ExecuteCommand(jCommand, successAction);
            return tabs;
        }

        public string GetHtmlAttribute(int tabId, string customId, string attrName)
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "GetHtmlAttribute",
                ["tabId"] = tabId,
                ["attrName"] = attrName,
                ["customId"] = this.GetCustomId(customId)
            };
            string attrValue = "";
            Action<JObject> successAction = result =>
            {
                attrValue = result.Value<string>("attrValue");
            };

            ExecuteCommand(jCommand, successAction);
            return attrValue;
        }

        /// <summary>
        /// The parent id is normalized like the element id. Removing retCode, commandName and uuid
        /// leaves only the element's fields, and this object is what GetHtmlElemById takes back as
        /// idInfo. Returns null if the host reports failure.
        /// </summary>
        public JObject GetHtmlIdInfo(int tabId, string customId, int computeIndex = 1, string parentId = "")
        {
            JObject idInfo = null;
            JObject jCommand = new JObject
            {
                ["commandName"] = "GetHtmlIdInfo",
                ["tabId"] = tabId,
                ["customId"] = this.GetCustomId(customId),
                ["computeIndex"] = computeIndex,
                ["parentCustomId"] = this.GetCustomId(parentId)
            };

            Action<JObject> successAction = result =>
            {
                result.Remove("retCode");
                result.Remove("commandName");
                result.Remove("uuid");
                idInfo = result;
            };

            ExecuteCommand(jCommand, successAction);
            return idInfo;
        }

        /// <summary>
        /// Uses idInfo itself as the command, so the caller's object gains commandName, tabId,
        /// parentCustomId and, inside ExecuteCommand, a uuid. Later reuse of that object sees those
        /// keys. parentCustomId is sent without normalizing.
        /// </summary>
        public string GetHtmlElemById(int tabId, JObject idInfo, string parentCustomId = "")
        {
            if (tabId <= 0)
            {
                throw new ArgumentOutOfRangeException("tabId");
            }
            if (idInfo == null)
            {
                throw new ArgumentNullException("idInfo");
            }
            var jCommand = idInfo;
            jCommand["commandName"] = "GetHtmlElemById";
            jCommand["tabId"] = tabId;
            jCommand["parentCustomId"] = parentCustomId;
            string outCustomId = "";
            if (this.HostVersion <= 3)
            {
                Action<JObject> successAction = result =>
                {
                    outCustomId = result.Value<string>("customId");
                };

                ExecuteCommand(jCommand, successAction);
            }
            else
            {
                // Newer hosts report isDocumentReady. The command is repeated up to 5 times with a
                // 1-second sleep after each not-ready reply; for example, ready on the third try
                // costs two sleeps. After five not-ready replies the last customId is returned
                // anyway, about 5 seconds later.
                for (int i = 0; i < 5; i++)
                {
                    int isDocumentReady = 0;
                    Action<JObject> successAction = result =>
                    {
                        outCustomId = result.Value<string>("customId");
                        isDocumentReady = result.Value<int>("isDocumentReady");
                    };

                    ExecuteCommand(jCommand, successAction);
                    if (isDocumentReady > 0)
                    {
                        break;
                    }
                    Thread.Sleep(1000);
                }
            }
            return this.GetCustomId(outCustomId);
        }

        /// <summary>
        /// getFullText defaults to 1 and is passed through; the result is the reply's "value" key,
        /// or "" on failure.
        /// </summary>
        public string GetHtmlValue(int tabId, string customId, int getFullText = 1)
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "GetHtmlValue",
                ["tabId"] = tabId,
                ["customId"] = this.GetCustomId(customId),
                ["getFullText"] = getFullText
            };
            string text = "";
            Action<JObject> successAction = result =>
            {
                text = result.Value<string>("value");
            };

            ExecuteCommand(jCommand, successAction);
            return text;
        }

        /// <summary>
        /// Unlike most element commands here, customId is sent without GetCustomId. A reply with
        /// isScriptErr 1 throws from the success handler, and the exception reaches the caller
        /// through ExecuteCommand. The returned token is the reply's "result" entry, or null when
        /// it has none or the host reports retCode 0.
        /// </summary>
        public object InjectAndRunJs(int tabId, string customId, string jsCode, JToken input = null)
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "InjectAndRunJs",
                ["tabId"] = tabId,
                ["customId"] = customId,
                ["jsCode"] = jsCode,
                ["input"] = input
            };
            object jObject = null;
            Action<JObject> successAction = result =>
            {
                if (result.Value<int>("isScriptErr") == 1)
                {
                    var errorInfo = result.Value<string>("result");
                    throw new Exception("Script error: " + errorInfo);
                }

                if (result.ContainsKey("result"))
                {
                    jObject = result["result"];
                }
            };

            ExecuteCommand(jCommand, successAction);
            return jObject;
        }

        /// <summary>
        /// The command is matched case-insensitively against back, reload and forward but sent with
        /// its original casing, so "Reload" passes and goes out as "Reload". Any other value throws
        /// before a connection is attempted.
        /// </summary>
        public void NavigationCommand(int tabId, string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                throw new ArgumentNullException("command");
            }
            var supported = new string[] { "back", "reload", "forward" };
            if (supported.Contains(command.ToLower()))
            {
                JObject jCommand = new JObject
                {
                    ["commandName"] = "NavigationCommand",
                    ["tabId"] = tabId,
                    ["command"] = command
                };
                Action<JObject> successAction = result =>
                {
                    
                };
                ExecuteCommand(jCommand, successAction);

            }
            else
            {
                throw new Exception(string.Format("Navigation command does not support {0}", command));
            }
            
        }

        /// <summary>
        /// The id is normalized, while attrName and attrValue are sent as given; the reply carries
        /// nothing this method reads.
        /// </summary>
        public void SetHtmlAttribute(int tabId, string customId , string attrName, string attrValue )
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "SetHtmlAttribute",
                ["tabId"] = tabId,
                ["customId"] = this.GetCustomId(customId),
                ["attrName"] = attrName,
                ["attrValue"] = attrValue
            };
            Action<JObject> successAction = result =>
            {
              
            };

            ExecuteCommand(jCommand, successAction);

        }

        /// <summary>
        /// The focused element's id is passed through GetCustomId, so an id in a form the host
        /// version does not accept comes back empty.
        /// </summary>
        public string GetFocusedHtmlElement(int tabId)
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "GetFocusedHtmlElement",
                ["tabId"] = tabId
            };
            string customId = "";
            Action<JObject> successAction = result =>
            {
                customId = result.Value<string>("customId");
            };

            ExecuteCommand(jCommand, successAction);
            return this.GetCustomId(customId);
        }


        /// <summary>
        /// Focuses the element named by the normalized id; nothing from the reply is read.
        /// </summary>
        public void SetFocusedHtmlElement(int tabId, string customId)
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "SetFocusedHtmlElement",
                ["tabId"] = tabId,
                ["customId"] = this.GetCustomId(customId)
            };
            Action<JObject> successAction = result =>
            {

            };

            ExecuteCommand(jCommand, successAction);
        }

        /// <summary>
        /// The host reports the outcome through retCode. A value of 0 skips the handler and returns
        /// the empty array, 2 and 3 throw ReportableException with codes 2012 and 2013, and any
        /// other value reads selectedItems.
        /// </summary>
        public JArray HtmlSelectedItems(int tabId , string customId,int getAllItems = 0, JArray itemsToSelect = null)
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "HtmlSelectedItems",
                ["tabId"] = tabId,
                ["customId"] = this.GetCustomId(customId),
                ["getAllItems"] =  getAllItems,
                ["itemsToSelect"] = itemsToSelect
            };
            JArray selectedItems = new JArray();
            Action<JObject> successAction = result =>
            {
                var retCode = result.Value<int>("retCode");
                if (retCode == 2)
                {
                    //unsupported
                    throw EltaRen.ReportableException.FromInt(2012);
                }
                else if (retCode == 3)
                {
                    throw EltaRen.ReportableException.FromInt(2013);
                }
                else
                {
                    selectedItems = result.Value<JArray>("selectedItems");
                }
            };

            ExecuteCommand(jCommand, successAction);
            return selectedItems;
        }

        /// <summary>
        /// Same retCode handling as HtmlSelectedItems; itemMode defaults to "text" and is passed
        /// through.
        /// </summary>
        public JArray HtmlGetSelectedItems(int tabId, string customId, int getAllItems = 0, string itemMode = "text")
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "HtmlGetSelectedItems",
                ["tabId"] = tabId,
                ["customId"] = this.GetCustomId(customId),
                ["getAllItems"] = getAllItems,
                ["itemMode"] = itemMode
            };
            JArray selectedItems = new JArray();
            Action<JObject> successAction = result =>
            {
                var retCode = result.Value<int>("retCode");
                if (retCode == 2)
                {
                    //unsupported
                    throw EltaRen.ReportableException.FromInt(2012);
                }
                else if (retCode == 3)
                {
                    throw EltaRen.ReportableException.FromInt(2013);
                }
                else
                {
                    selectedItems = result.Value<JArray>("selectedItems");
                }
            };

            ExecuteCommand(jCommand, successAction);
            return selectedItems;
        }

        /// <summary>
        /// Sends reset and selectIfDisabled as true on every call. retCode 2 and 3 map to the same
        /// exceptions as the getters, and other codes return normally.
        /// </summary>
        public void HtmlSetSelectedItems(int tabId, string customId, JArray itemsToSelect = null, string itemMode = "text")
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "HtmlSetSelectedItems",
                ["tabId"] = tabId,
                ["customId"] = this.GetCustomId(customId),
                ["reset"] = true,
                ["selectIfDisabled"] = true,
                ["selectedItems"] = itemsToSelect,
                ["itemMode"] = itemMode
            };

            Action<JObject> successAction = result =>
            {
                var retCode = result.Value<int>("retCode");
                if (retCode == 2)
                {
                    //unsupported
                    throw EltaRen.ReportableException.FromInt(2012);
                }
                else if (retCode == 3)
                {
                    throw EltaRen.ReportableException.FromInt(2013);
                }
            };

            ExecuteCommand(jCommand, successAction);
        }

        /// <summary>
        /// x and y default to -1 and are sent unchanged along with the window origin and flags; the
        /// host's command name here is ClickHtmlElem.
        /// </summary>
        public void ClickElement(int tabId , string customId, int windowLeft , int windowTop, int flags ,  int x = -1, int y = -1)
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "ClickHtmlElem",
                ["tabId"] = tabId,
                ["customId"] = this.GetCustomId(customId),
                ["windowLeft"] = windowLeft,
                ["windowTop"] = windowTop,
                ["x"] = x,
                ["y"] = y,
                ["flags"] = flags
               
            };
            Action<JObject> successAction = result =>
            {
               
            };

            ExecuteCommand(jCommand, successAction);
        }

        /// <summary>
        /// windowLeft and windowTop default to 0, and doCheck is passed through as an int.
        /// </summary>
        public void CheckHtmlElem(int tabId, string customId, int doCheck, int windowLeft = 0, int windowTop = 0)
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "CheckHtmlElem",
                ["tabId"] =tabId,
                ["customId"] = this.GetCustomId(customId),
                ["doCheck"] = doCheck,
                ["windowLeft"] = windowLeft,
                ["windowTop"] = windowTop
            };
            Action<JObject> successAction = result =>
            {

            };

            ExecuteCommand(jCommand, successAction);
        }

        /// <summary>
        /// Hosts up to version 3 take the parent under "parentId", later ones under
        /// "parentCustomId". In both cases parentId is sent raw, not through GetCustomId. Returns
        /// -1 on failure.
        /// </summary>
        public int GetHtmlIndex(int tabId , string customId, string parentId ="" , JObject attrMap = null)
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "GetHtmlIndex",
                ["tabId"] = tabId,
                ["customId"] = this.GetCustomId(customId),
                ["attrMap"] = attrMap
            };

            if (this.HostVersion <= 3)
            {
                jCommand["parentId"] = parentId;
            }
            else
            {
                jCommand["parentCustomId"] = parentId;
            }

            int index = -1;
            Action<JObject> successAction = result =>
            {
                index = result.Value<int>("index");
            };

            ExecuteCommand(jCommand, successAction);
            return index;
        }

        /// <summary>
        /// Hosts up to version 3 use the GetHtmlParentCustomId command and accept only a parent id
        /// with '|' after its first character. For example, "3|7" becomes "7" through GetCustomId,
        /// while "12" gives "". Later hosts use GetHtmlInterestingParentId and always normalize the
        /// reply.
        /// </summary>
        public string GetHtmlInterestingParentId(int tabId, string customId)
        {
            if (this.HostVersion <= 3)
            {
                JObject jCommand = new JObject
                {
                    ["commandName"] = "GetHtmlParentCustomId",
                    ["tabId"] = tabId,
                    ["customId"] = this.GetCustomId(customId)
                };
                string parentId = "";
                Action<JObject> successAction = result =>
                {
                    parentId = result.Value<string>("parentCustomId");
                };

                ExecuteCommand(jCommand, successAction);
                if (parentId.IndexOf("|") > 0)
                {
                    return this.GetCustomId(parentId);
                }
                else
                {
                    return "";
                }
            }
            else
            {
                JObject jCommand = new JObject
                {
                    ["commandName"] = "GetHtmlInterestingParentId",
                    ["tabId"] = tabId,
                    ["customId"] = this.GetCustomId(customId)
                };
                string parentId = "";
                Action<JObject> successAction = result =>
                {
                    parentId = result.Value<string>("parentCustomId");
                };
                ExecuteCommand(jCommand, successAction);
                return this.GetCustomId(parentId);
            }

        }

        /// <summary>
        /// Returns the whole reply, with retCode, commandName and uuid still in it, or null when
        /// the host reports failure.
        /// </summary>
        public JObject GetTextFromScreenRect(int tabId, int windowId, int windowLeft, int windowTop, int left, int top, int width, int height, int pageRenderOfsX , int pageRenderOfsY )
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "GetTextFromScreenRect",
                ["tabId"] = tabId,
                ["windowId"] = windowId,
                ["windowLeft"] = windowLeft,
                ["windowTop"] = windowTop,
                ["left"] = left,
                ["top"] = top,
                ["width"] = width,
                ["height"] = height,
                ["pageRenderOfsX"] = pageRenderOfsX,
                ["pageRenderOfsY"] = pageRenderOfsY
            };
            JObject outResult = null;
            Action<JObject> successAction = result =>
            {
                outResult = result;
            };

            ExecuteCommand(jCommand, successAction);
            return outResult;
        }

        /// <summary>
        /// customId is sent without normalizing. The full reply is returned, or null on failure.
        /// </summary>
        public JObject GetElementTextInfoEx(int tabId, string customId , int windowLeft , int windowTop, int pageRenderOfsX , int pageRenderOfsY )
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "GetElementTextInfoEx",
                ["tabId"] = tabId,
                ["customId"] = customId,
                ["windowLeft"] = windowLeft,
                ["windowTop"] = windowTop,
                ["pageRenderOfsX"] = pageRenderOfsX,
                ["pageRenderOfsY"] = pageRenderOfsY
            };
            JObject outResult = null;
            Action<JObject> successAction = result =>
            {
                outResult = result;
            };

            ExecuteCommand(jCommand, successAction);
            return outResult;
        }

        /// <summary>
        /// Both ids are normalized. The fail handler also stores the reply, so a failed search
        /// returns the host's error object instead of null, and callers must read its retCode
        /// themselves. The timeout is 60 seconds.
        /// </summary>
        public JObject FindExtractPattern(int tabId, string customId1, string customId2)
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "FindExtractPattern",
                ["tabId"] = tabId,
                ["customId1"] = this.GetCustomId(customId1),
                ["customId2"] = this.GetCustomId(customId2)
            };
            JObject outResult = null;
            Action<JObject> successAction = result =>
            {
                outResult = result;
            };
            Action<JObject> failAction = error =>
            {
                outResult = error;
            };
            ExecuteCommand(jCommand, successAction , failAction ,  false, 1000 * 60);
            return outResult;
        }

        /// <summary>
        /// Same contract as FindExtractPattern: a 60-second timeout, and the reply is returned
        /// whether retCode marks success or failure.
        /// </summary>
        public JObject ExtractDataByPattern(int tabId, string customId, int extractTable, JArray columns)
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "ExtractDataByPattern",
                ["tabId"] = tabId,
                ["customId"] = this.GetCustomId(customId),
                ["extractTable"] = extractTable,
                ["columns"] = columns
            };
            JObject outResult = null;
            Action<JObject> successAction = result =>
            {
                outResult = result;
            };

            Action<JObject> failAction = error =>
            {
                outResult = error;
            };

            ExecuteCommand(jCommand, successAction, failAction, false, 1000 * 60);
            return outResult;
        }

        /// <summary>
        /// append is sent as a JSON boolean, and nothing from the reply is read.
        /// </summary>
        public void WriteTextHtmlElem(int tabId, string customId , string text, bool append)
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "WriteTextHtmlElem",
                ["tabId"] = tabId,
                ["customId"] = this.GetCustomId(customId),
                ["text"] = text,
                ["append"] =append
            };
            Action<JObject> successAction = result =>
            {
                
            };

            ExecuteCommand(jCommand, successAction);
        }

        /// <summary>
        /// Waits up to 30 seconds and returns only the reply's htmlAttributes object; with no fail
        /// handler, a failed reply leaves null.
        /// </summary>
        public JObject GetHtmlAttrValuesList(int tabId, string customId)
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "GetHtmlAttrValuesList",
                ["tabId"] = tabId,
                ["customId"] = this.GetCustomId(customId)
            };
            JObject outResult = null;
            Action<JObject> successAction = result =>
            {
                outResult = (JObject)result["htmlAttributes"];
            };

            ExecuteCommand(jCommand, successAction, null, false, 30000);
            return outResult;
        }

        /// <summary>
        /// Uses the default 10-second timeout; only exceptions from ExecuteCommand report a
        /// problem.
        /// </summary>
        public void ScrollIntoView(int tabId, string customId)
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "ScrollIntoView",
                ["tabId"] = tabId,
                ["customId"] = this.GetCustomId(customId)
            };
            Action<JObject> successAction = result =>
            {

            };

            ExecuteCommand(jCommand, successAction);
        }

        /// <summary>
        /// Sends only the tab id; any reply that arrives within the timeout ends the call.
        /// </summary>
        public void CloseBrowser(int tabId)
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "CloseBrowser",
                ["tabId"] = tabId
              
            };
            Action<JObject> successAction = result =>
            {

            };

            ExecuteCommand(jCommand, successAction);

        }

        /// <summary>
        /// Returns the reply's nodeHierarchyInfo array after waiting up to 30 seconds; a failed
        /// reply leaves the empty array created here.
        /// </summary>
        public JArray GetHtmlAncestryInfo(int tabId, string customId, int getFlags)
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "GetHtmlAncestryInfo",
                ["tabId"] = tabId,
                ["customId"] = this.GetCustomId(customId),
                ["getFlags"] = getFlags
            };
            JArray outResult = new JArray();
            Action<JObject> successAction = result =>
            {
                outResult = (JArray)result["nodeHierarchyInfo"];
            };


            ExecuteCommand(jCommand, successAction, null, false, 30000);
            return outResult;
        }

        /// <summary>
        /// customId is normalized and sent as parentCustomId. A reply with customIdList returns
        /// that list directly. Otherwise each object in "results" contributes its m_customId
        /// string. Failure leaves the empty array.
        /// </summary>
        public JArray GetHtmlCollectionById(int tabId , string customId , int getAllDescendants, string tagName , JObject attrMap ,int maxElems)
        {
            JObject jCommand = new JObject
            {
                ["commandName"] = "GetHtmlCollectionById",
                ["tabId"] = tabId,
                ["parentCustomId"] = this.GetCustomId(customId),
                ["getAllDescendants"] = getAllDescendants,
                ["tagName"] = tagName,
                ["attrMap"] = attrMap,
                ["maxElems"] = maxElems
            };
            JArray outResult = new JArray();
            Action<JObject> successAction = result =>
            {
                if (result.ContainsKey("customIdList"))
                {
                    //new version
                    outResult = (JArray)result["customIdList"];
                }
                else
                {
                    foreach(JObject o in (JArray)result["results"])
                    {
                        outResult.Add((string)o["m_customId"]);
                    }
                }
            };

            ExecuteCommand(jCommand, successAction);
            return outResult;
        }
    }
}
