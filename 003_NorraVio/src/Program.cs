/*
 * Runs a message host for one browser. It identifies the launching browser from the parent process
 * and holds a named mutex so only one host per browser name runs. It then starts a local WebSocket
 * server on an OS-chosen port and hands that port to a port operator chosen from the plugins
 * table. JSON requests from WebSocket clients are forwarded through PluginMessager, and
 * CallbackManager records which socket waits on each callerId. A receiver task routes replies
 * (returnId > 0) to CallbackManager and other messages to MessageHandler, while a sender task runs
 * CallbackManager. When either task ends, Main closes all clients and disposes the port operator.
 */
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.Ports;
using Microsoft.Win32;
using NorraVio.Ports.Win;

namespace NorraVio
{
    class Program
    {

        /// <summary>
        /// Serializes WriteLog's file appends across the WebSocket, receiver and sender threads.
        /// </summary>
        static readonly ReaderWriterLockSlim LogWriteLock = new ReaderWriterLockSlim();
        static Logger _logger = new Logger(typeof(Program));
        static object LogLock = new object();
        /// <summary>
        /// Names the log file. It stays "chrome" until Main assigns the detected browser, so log
        /// lines written before that land in msghost5_chrome.log.
        /// </summary>
        static string _browser = "chrome";

        [STAThread]
        static void Main(string[] args)
        {
            string localhost = "127.0.0.1";
            // Port 0 lets the OS pick a free port; the port actually bound is read from
            // server.Port after Start and passed to the port operator.
            int port = 0;
            string browser = "chrome";
            string browserPath = "chrome.exe";

            // With more than one argument the browser is taken from the parent process; otherwise
            // the chrome defaults stay.
            if (args.Length > 1)
            {
                var parentProc = ParentProcessUtilities.GetParentProcess();
                var processName = parentProc.ProcessName.ToLower();
                browserPath = parentProc.MainModule.FileName;

                // When launched through cmd, the grandparent is used instead; if none is found,
                // cmd's own name and path remain.
                if (processName == "cmd")
                {
                    var grandParent = ParentProcessUtilities.GetParentProcess(parentProc.Handle);
                    if (grandParent != null)
                    {
                        processName = grandParent.ProcessName.ToLower();
                        browserPath = grandParent.MainModule.FileName;
                    }
                }

                // A name starting with 360 other than 360se or 360ent collapses to 360chrome, e.g.
                // 360chromex becomes 360chrome.
                if (processName.StartsWith("360"))
                {
                    if (processName == "360se" || processName == "360ent")
                    {
                        browser = processName;
                    }
                    else
                    {
                        browser = "360chrome";
                    }
                }
                else
                {
                    browser = processName;
                }
            }

            // 确保消息主机唯一
            bool createdNew = false;
            // The mutex name includes the browser, so one host may run per browser; a second
            // instance for the same name exits at once with code 0.
            var mutex = new Mutex(true, @"ELTAREN_MSGHOT_V5_" + browser, out createdNew);
            if (!createdNew) Environment.Exit(0);

            // Open client sockets keyed by their client port, kept so all of them can be closed at
            // shutdown.
            var clientConnections = new ConcurrentDictionary<int, IWebSocketConnection>();

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;

            // Maps browser names to factories for the port operator. Only the entry for the chosen
            // browser is ever invoked, and only after the server has started.
            var plugins = new Dictionary<string, Func<object>>();
            // On Linux the port is published through Ports/Linux, whose slots other processes
            // reach; Mono keeps Ports/Win's named map inside this process.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                plugins.Add("chrome", () => { return Ports.Linux.NamedSharePort<Ports.Linux.ChromeHost>.Instance; });
                plugins.Add("firefox", () => { return Ports.Linux.NamedSharePort<Ports.Linux.FirefoxHost>.Instance; });
                plugins.Add("browser360", () => { return Ports.Linux.NamedSharePort<Ports.Linux.Chrome360Host>.Instance; });
                plugins.Add("qaxbrowser", () => { return Ports.Linux.NamedSharePort<Ports.Linux.ChromeQAXHost>.Instance; });
                plugins.Add("chromium", () => { return Ports.Linux.NamedSharePort<Ports.Linux.ChromiumHost>.Instance; });
                if (!plugins.ContainsKey(browser))
                {
                    // Any other Linux browser name gets a host whose file names come from a hash
                    // of its executable path.
                    plugins.Add(browser, () => { return new Ports.Linux.NamedSharePortImpl(new Ports.Linux.ChromeOtherHost(browserPath)); });
                }
            }
            else
            {
                // Chrome's host type depends on IsHost3Exist: ChromeHost when the extension key is
                // absent, ChromeHost5 when it is present.
                plugins.Add("chrome", () => { if (!IsHost3Exist()) { return NamedSharePort<ChromeHost>.Instance; } else { return NamedSharePort<ChromeHost5>.Instance; } });
                plugins.Add("msedge", () => { return NamedSharePort<ChromeEdgeHost>.Instance; });
                plugins.Add("360se", () => { return NamedSharePort<Chrome360Host>.Instance; });
                plugins.Add("360chrome", () => { return NamedSharePort<Chrome360CHost>.Instance; });
                plugins.Add("360ent", () => { return NamedSharePort<Chrome360EntHost>.Instance; });
                plugins.Add("firefox", () => { return NamedSharePort<FirefoxHost>.Instance; });
                if (!plugins.ContainsKey(browser))
                {
                    plugins.Add(browser, () => { return new NamedSharePortImpl(new ChromeOtherHost(browserPath)); });
                }
            }
            var pluginMessager = new PluginMessager();
            MessageHandler messageHandler = new MessageHandler(pluginMessager);

            // An empty action silences Fleck's own logging.
            FleckLog.LogAction = (level, message, ex) =>
            {
            };

            _browser = browser;

            WriteLog("Start server for " + browser);
            var server = new WebSocketServer(string.Format("ws://{0}:{1}", localhost, port));
            CallbackManager callbackManager = new CallbackManager();
            // Each accepted socket gets its own handlers, which share socketInfo; its ClientPort
            // is the key in clientConnections.
            server.Start(socket =>
            {
                var socketInfo = socket.ConnectionInfo;
                socket.OnOpen = () =>
                {
                    // A web page's connection carries its Origin; the host's clients are local programs.
                    if (!string.IsNullOrEmpty(socketInfo.Origin))
                    {
                        socket.Close();
                        return;
                    }
                    // TryAdd leaves any existing entry for the same client port in place.
                    clientConnections.TryAdd(socketInfo.ClientPort, socket);
                    WriteLog($"[WsServer] Application connected @ {socketInfo.ClientIpAddress}:{socketInfo.ClientPort}");
                };
                socket.OnClose = () =>
                {
                    IWebSocketConnection socketRemoved;
                    // Close and error both remove the entry, so whichever fires first closes the
                    // socket and the other finds nothing to remove.
                    if (clientConnections.TryRemove(socketInfo.ClientPort, out socketRemoved) && socketRemoved != null)
                    {
                        socketRemoved.Close();
                    }
                    WriteLog($"[WsServer] Application closed @ {socketInfo.ClientIpAddress}:{socketInfo.ClientPort}");
                };
                socket.OnError = e =>
                {
                    IWebSocketConnection socketRemoved;
                    if (clientConnections.TryRemove(socketInfo.ClientPort, out socketRemoved) && socketRemoved != null)
                    {
                        socketRemoved.Close();
                    }
                    WriteLog($"[WsServer] Application Error @ {socketInfo.ClientIpAddress}:{socketInfo.ClientPort}");
                    WriteLog(e?.ToString());
                };

                socket.OnMessage = message =>
                {

                    // Blank messages are dropped without a reply.
                    if (String.IsNullOrWhiteSpace(message))
                    {
                        return;
                    }

                    var o = Newtonsoft.Json.Linq.JObject.Parse(message);
                    var uuid = o.Value<string>("uuid");
                    var commandName = o.Value<string>("commandName");

                    // GetChromeWindowHandle is answered here without a plugin round trip. The
                    // handle is cast to int in the reply, and if the lookup fails no reply is
                    // sent.
                    if ("GetChromeWindowHandle".Equals(commandName))
                    {
                        try
                        {
                            var hwnd = MessageHandler.GetWindowHandleByWindowId(o.Value<int>("windowId"));
                            var rsp = new JObject
                            {
                                ["uuid"] = uuid,
                                ["commandName"] = commandName,
                                ["handle"] = (int)hwnd
                            };
                            socket.Send(rsp.ToString(Formatting.None));
                        }
                        catch (Exception e)
                        {
                            WriteLog(e.ToString());
                        }
                        return;
                    }

                    if ("GetActiveTabId".Equals(commandName))
                    {
                        try
                        {
                            // GetActiveTabId is rewritten so the plugin receives windowId instead
                            // of handle; if the lookup throws, the original message, still
                            // carrying handle, is forwarded unchanged.
                            var windowId = MessageHandler.GetWindowIdByHandle(new IntPtr(o.Value<int>("handle")));
                            o["windowId"] = windowId;
                            o.Remove("handle");
                            message = o.ToString(Formatting.None);
                        }
                        catch (Exception e)
                        {
                            WriteLog(e.ToString());
                        }
                    }

                    int callerId = 0;
                    // BuildRequest assigns callerId. The callback context is registered before
                    // SendRequest, so a reply that comes back quickly already finds its socket,
                    // uuid and commandName.
                    var messageToPlugin = pluginMessager.BuildRequest(message, ref callerId);
                    callbackManager.RegisterCallbackContext(callerId, uuid, commandName, socket);
                    pluginMessager.SendRequest(messageToPlugin);
                };
            });

            // The browser's port operator is created only now and receives the bound port through
            // WritePort.
            var portOperator = plugins[browser]();
            (portOperator as IPortOperator).WritePort(server.Port);
            WriteLog(string.Format("bind port = {0}", server.Port));
            var stopEvent = new ManualResetEvent(false);
            int id = 0;
            // Sends an OnBridgeChanged command at startup; BuildRequest fills id, but no callback
            // is registered for it.
            var onBridgeChanged = pluginMessager.BuildRequest(new JObject { ["commandName"] = "OnBridgeChanged" }.ToString(Formatting.None), ref id);
            pluginMessager.SendRequest(onBridgeChanged);

            var receiver = new Task(() =>
            {
                #region 接收线程
                string message;
                while (true)
                {
                    // A null or empty read ends the loop and signals shutdown.
                    message = pluginMessager.ReadMessage();
                    if (string.IsNullOrEmpty(message)) break;

                    if (!string.IsNullOrEmpty(message))
                    {
                        try
                        {
                            var r = JObject.Parse(message);
                            var returnId = r.Value<int>("returnId");
                            // A positive returnId marks a reply to a WebSocket client's request;
                            // anything else is a command for MessageHandler. Parse errors are
                            // logged and the loop continues.
                            if (returnId > 0)
                            {
                                callbackManager.PushMessage(message);
                            }
                            else
                            {
                                messageHandler.HandleCommand(message);
                            }
                        }
                        catch (Exception e)
                        {
                            WriteLog(e.ToString());
                        }

                    }
                }
                stopEvent.Set();
                #endregion
            });
            receiver.Start();

            var sender = new Task(() =>
            {
                #region 发送线程
                try
                {
                    // Runs CallbackManager on this task; when Start returns or throws, shutdown is
                    // signalled.
                    callbackManager.Start();
                }
                catch (Exception e)
                {
                    WriteLog(e.ToString());
                }
                stopEvent.Set();
                #endregion
            });
            sender.Start();

            // Blocks until whichever task ends first; the other task is not stopped here.
            stopEvent.WaitOne(-1);
            //关闭所有连接的客户端
            foreach (var client in clientConnections.Values)
            {
                // Each close has its own guard, so one failing client does not stop the rest from
                // being closed.
                try
                {
                    WriteLog($"Try to close client: {client.ConnectionInfo.ClientIpAddress}:{client.ConnectionInfo.ClientPort}");
                    client.Close();
                }
                catch (Exception e1)
                {
                    WriteLog("Close client error: " + e1.Message);
                }
            }
            WriteLog("Process exited due to all " + browser + " closed");

            (portOperator as IDisposable).Dispose();
            // Keeps the mutex referenced until Main ends, so it is not collected and released
            // while the host still runs.
            GC.KeepAlive(mutex);
        }

        private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            WriteLog(@"Process exited");
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            WriteLog(e.ExceptionObject.ToString());
        }

        /// <summary>
        /// Appends one line, "[short date long time] - log", to msghost5_&lt;browser&gt;.log in a
        /// Logs folder under ApplicationData, creating the folder if needed. Exceptions inside are
        /// swallowed, so logging failures do not reach the caller.
        /// </summary>
        public static void WriteLog(string log)
        {
            //检查目录
            try
            {
                var appDataPath = "";
                {
                    LogWriteLock.EnterWriteLock();
                    appDataPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garletix Automation", "Logs");
                    if (!Directory.Exists(appDataPath))
                    {
                        Directory.CreateDirectory(appDataPath);
                    }

                    string fileName = @"msghost5_" + _browser + ".log";
                    using (StreamWriter sw = File.AppendText(Path.Combine(appDataPath, fileName)))
                    {
                        string logLine = String.Format("[{0}] - {1}",
                                                      DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString(),
                                                      log);
                        sw.WriteLine(logLine);
                        sw.Close();
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                LogWriteLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns true only when HKCU's Chrome Extensions key has a subkey with this extension id;
        /// a missing key or any registry error gives false.
        /// </summary>
        private static bool IsHost3Exist()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Google\Chrome\Extensions"))
                {
                    if (key != null)
                    {
                        string[] subKeyNames = key.GetSubKeyNames();
                        if (subKeyNames.Contains("dcpbjfdnadeepmhmbbdifjnfhgaaiini"))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Searches HKCU, then HKLM's 64-bit view (on 64-bit systems only), then HKLM's 32-bit
        /// view, and returns the location value of the first key found. A key whose value is not a
        /// string is skipped, because the failed cast is caught. A key with no location value
        /// returns null. If no key is found, the result is an empty string.
        /// </summary>
        private static string GetBrowserPathByName(string name)
        {
            var hives = new List<RegistryKey>();
            hives.Add(Registry.CurrentUser);
            if (Environment.Is64BitOperatingSystem)
                hives.Add(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64));
            hives.Add(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32));

            foreach (var hive in hives)
            {
                var browserKey = hive.OpenSubKey(@"SOFTWARE\EltaRen\OtherBrowsers\" + name);
                if (browserKey != null)
                {
                    try
                    {
                        return (string)browserKey.GetValue("location");
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    finally
                    {
                        browserKey.Close();
                    }
                }
            }

            return "";
        }

    }

}
