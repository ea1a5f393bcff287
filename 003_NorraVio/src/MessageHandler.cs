using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NorraVio
{
    /// <summary>
    /// Handles the messages the extension sends of its own accord, and keeps which native window
    /// shows each of the browser's windows.
    /// </summary>
    class MessageHandler
    {
        /// <summary>
        /// Browser window id to native window.
        /// </summary>
        static readonly ConcurrentDictionary<int, ulong> _windows = new ConcurrentDictionary<int, ulong>();
        readonly PluginMessager _messager;
        static readonly Xlib.XErrorHandler _ignoreXErrors = (display, errorEvent) => 0;

        public MessageHandler(PluginMessager messager)
        {
            _messager = messager;
            try
            {
                // A handle a client names may be of no window: that query fails, not the host.
                Xlib.XSetErrorHandler(_ignoreXErrors);
            }
            catch (DllNotFoundException)
            {
                // no libX11 (Windows, or Linux without X): no window is looked up
            }
        }

        /// <summary>
        /// OnWindowTitle (windowId, title) tells the title the browser window shows now; the
        /// native window whose name holds it becomes that window's, and the extension is told its
        /// handle by OnWindowHandle (0 when none was found).
        /// </summary>
        public void HandleCommand(string message)
        {
            var command = JObject.Parse(message);
            if (command.Value<string>("commandName") != "OnWindowTitle")
            {
                return;
            }
            var windowId = command.Value<int>("windowId");
            var window = FindWindowByTitle(command.Value<string>("title"));
            if (window != 0)
            {
                _windows[windowId] = window;
            }
            int callerId = 0;
            var answer = new JObject { ["commandName"] = "OnWindowHandle", ["windowId"] = windowId, ["handle"] = window };
            _messager.SendRequest(_messager.BuildRequest(answer.ToString(Formatting.None), ref callerId));
        }

        public static IntPtr GetWindowHandleByWindowId(int windowId)
        {
            return _windows.TryGetValue(windowId, out ulong window) ? new IntPtr((long)window) : IntPtr.Zero;
        }

        /// <summary>
        /// The id of the browser window that handle belongs to: the window itself or one of its
        /// ancestors is a known browser window. -1 when there is none.
        /// </summary>
        public static int GetWindowIdByHandle(IntPtr handle)
        {
            var display = Xlib.XOpenDisplay(null);
            try
            {
                var window = new Xlib.Window((ulong)handle.ToInt64());
                while (window.Value != 0 && window.Value != Xlib.InvalidWindow.Value)
                {
                    var known = _windows.Where(w => w.Value == window.Value).Select(w => (int?)w.Key).FirstOrDefault();
                    if (known != null)
                    {
                        return known.Value;
                    }
                    var parent = new Xlib.Window(0);
                    // XQueryTree gives 0, the value of Status.Success, when it fails.
                    if (display == IntPtr.Zero || Xlib.XQueryParent(display, window, ref parent) == Xlib.Status.Success)
                    {
                        break;
                    }
                    window = parent;
                }
                return -1;
            }
            finally
            {
                if (display != IntPtr.Zero)
                {
                    Xlib.XCloseDisplay(display);
                }
            }
        }

        /// <summary>
        /// The first window, breadth first from the root, whose name holds title; 0 when none
        /// does or there is no display.
        /// </summary>
        static ulong FindWindowByTitle(string title)
        {
            var display = string.IsNullOrEmpty(title) ? IntPtr.Zero : Xlib.XOpenDisplay(null);
            if (display == IntPtr.Zero)
            {
                return 0;
            }
            try
            {
                var pending = new Queue<Xlib.Window>();
                pending.Enqueue(Xlib.XDefaultRootWindow(display));
                while (pending.Count > 0)
                {
                    var window = pending.Dequeue();
                    if (Xlib.XGetWindowName(display, window, out string name) == Xlib.Status.Success && name.Contains(title))
                    {
                        return window.Value;
                    }
                    var root = new Xlib.Window(0);
                    var parent = new Xlib.Window(0);
                    Xlib.XQueryTree(display, window, ref root, ref parent, out List<Xlib.Window> children);
                    children.ForEach(pending.Enqueue);
                }
                return 0;
            }
            finally
            {
                Xlib.XCloseDisplay(display);
            }
        }
    }
}
