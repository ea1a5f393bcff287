// Stand-in for a browser with the extension installed (Chrome, or Firefox when run as
// firefox.exe). The browser is a host program and is not rebuilt: this plays its part for the
// message host. It starts EltaRenMsgHost.exe with the browser's arguments, answers the host's
// requests from a small state of its own (the tabs it was asked to open, the values and
// attributes set through it), shows one window under X when DISPLAY is set and tells the host
// that window's title, and closes the host's input when its own standard input ends.
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrowserStandIn
{
    class Browser
    {
        const int WindowId = 1;
        readonly Dictionary<int, string> _tabs = new Dictionary<int, string>();
        readonly SortedDictionary<string, JObject> _elements = new SortedDictionary<string, JObject>(StringComparer.Ordinal);
        int _activeTab = -1;
        int _lastTabId;
        Stream _toHost;

        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono chrome.exe|firefox.exe PATH/EltaRenMsgHost.exe");
                return 2;
            }
            // A browser is known by its program's name, which under Mono is the runtime's own:
            // the stand-in runs again through a copy of the runtime named chrome or firefox.
            var role = Path.GetFileNameWithoutExtension(typeof(Browser).Assembly.Location);
            var runtime = Process.GetCurrentProcess().MainModule.FileName;
            if (Environment.OSVersion.Platform == PlatformID.Unix && Path.GetFileName(runtime) != role)
            {
                var named = Path.Combine(Path.GetTempPath(), "eltaren-browser", role);
                if (!File.Exists(named))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(named));
                    File.Copy(runtime, named);
                }
                var browser = Process.Start(new ProcessStartInfo(named, "\"" + typeof(Browser).Assembly.Location + "\" \"" + args[0] + "\"") { UseShellExecute = false });
                browser.WaitForExit();
                return browser.ExitCode;
            }
            return new Browser().Run(args[0]);
        }

        int Run(string hostPath)
        {
            // Chrome on Linux passes the caller's origin; Firefox passes the host manifest's path
            // and the extension's id.
            var hostArgs = Process.GetCurrentProcess().ProcessName == "firefox"
                ? "\"" + Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".mozilla", "native-messaging-hosts", "eltaren_msghost.json") + "\" ibaplnmplhenbbbdcmkjkncbcjdfifdf"
                : "chrome-extension://ibaplnmplhenbbbdcmkjkncbcjdfifdf/";
            var unix = Environment.OSVersion.Platform == PlatformID.Unix;
            var host = Process.Start(new ProcessStartInfo
            {
                FileName = unix ? "mono" : hostPath,
                Arguments = (unix ? "\"" + hostPath + "\" " : "") + hostArgs,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            _toHost = host.StandardInput.BaseStream;
            var fromHost = host.StandardOutput.BaseStream;
            var reader = new Thread(() =>
            {
                for (var request = Read(fromHost); request != null; request = Read(fromHost))
                {
                    Console.Error.WriteLine("[browser] <- " + request);
                    var answer = Answer(JObject.Parse(request));
                    if (answer != null)
                    {
                        Send(answer);
                    }
                }
            }) { IsBackground = true };
            reader.Start();

            var title = ShowWindow();
            if (title != null)
            {
                Send(new JObject { ["commandName"] = "OnWindowTitle", ["windowId"] = WindowId, ["title"] = title });
            }

            while (Console.In.ReadLine() != null)
            {
            }
            _toHost.Close();
            host.WaitForExit();
            return host.ExitCode;
        }

        void Send(JObject message)
        {
            var body = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            lock (this)
            {
                _toHost.Write(BitConverter.GetBytes(body.Length), 0, 4);
                _toHost.Write(body, 0, body.Length);
                _toHost.Flush();
            }
        }

        static string Read(Stream from)
        {
            var header = ReadExactly(from, 4);
            var body = header == null ? null : ReadExactly(from, BitConverter.ToInt32(header, 0));
            return body == null ? null : Encoding.UTF8.GetString(body);
        }

        static byte[] ReadExactly(Stream from, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = from.Read(buffer, read, count - read)) <= 0)
                {
                    return null;
                }
            }
            return buffer;
        }

        /// <summary>
        /// The reply to one request of the host, with returnId set to its callerId; retCode 1 is
        /// success and 0 failure. Messages that answer nothing (OnWindowHandle) get no reply.
        /// </summary>
        JObject Answer(JObject q)
        {
            var a = new JObject { ["returnId"] = q["callerId"], ["retCode"] = 1 };
            var tabId = q.Value<int?>("tabId") ?? 0;
            var hasTab = _tabs.ContainsKey(tabId);
            var key = tabId + "/" + q.Value<string>("customId");
            switch (q.Value<string>("commandName"))
            {
                case "OnWindowHandle":
                    return null;
                case "OnBridgeChanged":
                    return a;
                case "CreateTab":
                    _tabs[++_lastTabId] = q.Value<string>("url");
                    if (q.Value<bool>("active"))
                    {
                        _activeTab = _lastTabId;
                    }
                    a["tabId"] = _lastTabId;
                    return a;
                case "QueryTab":
                    var pattern = "^" + Regex.Escape(q.Value<string>("url")).Replace("\\*", ".*") + "$";
                    a["tabs"] = new JArray(_tabs.Where(t => Regex.IsMatch(t.Value, pattern)).Select(t => t.Key));
                    return a;
                case "UpdateTab":
                    if (hasTab && q.Value<bool>("active"))
                    {
                        _activeTab = tabId;
                    }
                    a["tabId"] = tabId;
                    return hasTab ? a : Fail(a, "no tab " + tabId);
                case "CloseTab":
                    _tabs.Remove(tabId);
                    _activeTab = _activeTab == tabId ? _tabs.Keys.DefaultIfEmpty(-1).Max() : _activeTab;
                    return hasTab ? a : Fail(a, "no tab " + tabId);
                case "GetActiveTabId":
                    // A negative window id asks for the focused window, which is the only one.
                    var windowId = q.Value<int>("windowId");
                    a["tabId"] = _activeTab;
                    return (windowId < 0 || windowId == WindowId) && _activeTab > 0 ? a : Fail(a, "no active tab in window " + windowId);
                case "GetWindowIdForTabId":
                    a["windowId"] = WindowId;
                    return hasTab ? a : Fail(a, "no tab " + tabId);
                case "NavigationCommand":
                    return hasTab ? a : Fail(a, "no tab " + tabId);
                case "InjectAndRunJs":
                    // The script runs as an expression of System.Data, the stand-in's only engine.
                    try
                    {
                        a["result"] = JToken.FromObject(new DataTable().Compute(q.Value<string>("jsCode"), null));
                        a["isScriptErr"] = 0;
                    }
                    catch (Exception e)
                    {
                        a["result"] = e.Message;
                        a["isScriptErr"] = 1;
                    }
                    return hasTab ? a : Fail(a, "no tab " + tabId);
                case "FindExtractPattern":
                    var first = q.Value<string>("customId1");
                    var second = q.Value<string>("customId2");
                    if (!_elements.ContainsKey(tabId + "/" + first) || !_elements.ContainsKey(tabId + "/" + second))
                    {
                        return Fail(a, "element not found");
                    }
                    var length = 0;
                    while (length < Math.Min(first.Length, second.Length) && first[length] == second[length])
                    {
                        length++;
                    }
                    a["pattern"] = first.Substring(0, length);
                    return a;
                case "ExtractDataByPattern":
                    var columns = (JArray)q["columns"];
                    a["data"] = new JArray(_elements.Where(e => e.Key.StartsWith(key)).Select(e => new JArray(columns.Select(c => e.Value[(string)c]))));
                    return a;
            }

            if (!hasTab)
            {
                return Fail(a, "no tab " + tabId);
            }
            if (!_elements.TryGetValue(key, out JObject element))
            {
                _elements[key] = element = new JObject();
            }
            int Number(string name) => int.TryParse((string)element[name], out int n) ? n : 0;
            switch (q.Value<string>("commandName"))
            {
                case "GetHtmlValue":
                    a["value"] = (string)element["value"] ?? "";
                    return a;
                case "WriteTextHtmlElem":
                    element["value"] = (q.Value<bool>("append") ? (string)element["value"] : "") + q.Value<string>("text");
                    return a;
                case "SetHtmlAttribute":
                    element[q.Value<string>("attrName")] = q.Value<string>("attrValue");
                    return a;
                case "GetHtmlAttribute":
                    a["attrValue"] = element[q.Value<string>("attrName")];
                    return a;
                case "GetHtmlAttrValuesList":
                    a["htmlAttributes"] = element.DeepClone();
                    return a;
                case "GetHtmlRectangle":
                    a["left"] = Number("left");
                    a["top"] = Number("top");
                    a["right"] = Number("left") + Number("width");
                    a["bottom"] = Number("top") + Number("height");
                    return a;
                case "ClickHtmlElem":
                    element["clicks"] = (Number("clicks") + 1).ToString();
                    return a;
                case "HtmlSetSelectedItems":
                case "HtmlGetSelectedItems":
                case "HtmlSelectedItems":
                    // An element without options can't select (2); an item it lacks is 3.
                    var options = ((string)element["options"])?.Split(',');
                    var toSelect = (q["selectedItems"] ?? q["itemsToSelect"]) as JArray;
                    if (options == null)
                    {
                        a["retCode"] = 2;
                    }
                    else if (toSelect != null && toSelect.Any(item => !options.Contains((string)item)))
                    {
                        a["retCode"] = 3;
                    }
                    else
                    {
                        if (toSelect != null)
                        {
                            element["selected"] = string.Join(",", toSelect);
                        }
                        var selected = ((string)element["selected"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        a["selectedItems"] = new JArray(q.Value<int?>("getAllItems") > 0 ? options : selected);
                    }
                    return a;
            }
            return Fail(a, "unsupported command");
        }

        static JObject Fail(JObject answer, string error)
        {
            answer["retCode"] = 0;
            answer["error"] = error;
            return answer;
        }

        [DllImport("libX11.so.6")]
        static extern IntPtr XOpenDisplay(string display);

        [DllImport("libX11.so.6")]
        static extern ulong XDefaultRootWindow(IntPtr display);

        [DllImport("libX11.so.6")]
        static extern ulong XCreateSimpleWindow(IntPtr display, ulong parent, int x, int y, uint width, uint height, uint borderWidth, ulong border, ulong background);

        [DllImport("libX11.so.6")]
        static extern int XStoreName(IntPtr display, ulong window, string name);

        [DllImport("libX11.so.6")]
        static extern int XMapWindow(IntPtr display, ulong window);

        [DllImport("libX11.so.6")]
        static extern int XSync(IntPtr display, bool discard);

        /// <summary>
        /// Opens the browser's window, named as a browser names it: the page title, then the
        /// browser. Gives the page title, or null without a display.
        /// </summary>
        static string ShowWindow()
        {
            var display = Environment.GetEnvironmentVariable("DISPLAY") == null ? IntPtr.Zero : XOpenDisplay(null);
            if (display == IntPtr.Zero)
            {
                return null;
            }
            var title = "New Tab " + Process.GetCurrentProcess().Id;
            var window = XCreateSimpleWindow(display, XDefaultRootWindow(display), 0, 0, 800, 600, 0, 0, 0);
            XStoreName(display, window, title + " - " + Process.GetCurrentProcess().ProcessName);
            XMapWindow(display, window);
            XSync(display, false);
            return title;
        }
    }
}
