using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;
using LinuxPorts = NorraVio.Ports.Linux;

namespace EltaRen.Tests
{
    /// <summary>
    /// EltaRenMsgHost.exe started by the browser stand-in, under the X display the tests run on.
    /// </summary>
    public class HostTests
    {
        static string SlotFile(string prefix) => Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".eltaren", prefix);

        [Fact]
        public void HostBridgesAClientToTheExtensionAndEndsWithTheBrowser()
        {
            var replies = new BlockingCollection<JObject>();
            var closed = false;
            WebSocket staying;
            int key;
            var browser = new BrowserRun("chrome");
            using (browser)
            {
                Assert.Contains("Start server for chrome", browser.Log);
                Run.Until(() => browser.Requests.Contains("\"commandName\":\"OnBridgeChanged\""), "the host sends OnBridgeChanged");
                // Another process finds the port in Chrome's slot.
                Assert.Equal(browser.Port, new LinuxPorts.NamedSharePortImpl(new LinuxPorts.ChromeHost()).ReadPort());
                key = NorraVio.Libc.ftok(SlotFile(new LinuxPorts.ChromeHost().NamePrefix), 1);

                var client = new WebSocket("ws://127.0.0.1:" + browser.Port);
                client.OnMessage += (s, e) => replies.Add(JObject.Parse(e.Data));
                client.Connect();
                Run.Until(() => browser.Log.Contains("Application connected @ 127.0.0.1:"), "the host logs the client");
                var clientPort = Regex.Match(browser.Log, @"Application connected @ 127\.0\.0\.1:(\d+)").Groups[1].Value;
                JObject Ask(string command)
                {
                    client.Send(command);
                    Assert.True(replies.TryTake(out JObject reply, 10000), "no reply to " + command);
                    return reply;
                }

                var created = Ask("{\"commandName\":\"CreateTab\",\"url\":\"http://example.org\",\"active\":true,\"uuid\":\"u-1\"}");
                Assert.Equal("u-1", (string)created["uuid"]);
                Assert.Equal("CreateTab", (string)created["commandName"]);
                Assert.Null(created["returnId"]);

                // The host answers this itself, from the window the stand-in showed.
                Run.Until(() => browser.Requests.Contains("OnWindowHandle"), "the host looks the window up");
                var window = Ask("{\"commandName\":\"GetChromeWindowHandle\",\"windowId\":1,\"uuid\":\"u-2\"}");
                Assert.NotEqual(0, (int)window["handle"]);

                var active = Ask("{\"commandName\":\"GetActiveTabId\",\"handle\":" + (int)window["handle"] + ",\"uuid\":\"u-3\"}");
                Assert.Equal((int)created["tabId"], (int)active["tabId"]);
                Assert.Contains("{\"commandName\":\"GetActiveTabId\",\"uuid\":\"u-3\",\"windowId\":1,", browser.Requests);

                // A handle of no window is no browser window (-1, the focused one), and the host lives on.
                Assert.Equal((int)created["tabId"], (int)Ask("{\"commandName\":\"GetActiveTabId\",\"handle\":12345,\"uuid\":\"u-4\"}")["tabId"]);
                Assert.Contains("\"uuid\":\"u-4\",\"windowId\":-1,", browser.Requests);

                // A web page's connection carries its Origin and is closed at once.
                var page = new WebSocket("ws://127.0.0.1:" + browser.Port) { Origin = "http://example.com" };
                var pageClosed = false;
                page.OnClose += (s, e) => pageClosed = true;
                page.Connect();
                Run.Until(() => pageClosed, "the host closes a web page's connection");

                // A client that leaves is logged and dropped; one that stays is closed by the host.
                staying = new WebSocket("ws://127.0.0.1:" + browser.Port);
                staying.OnClose += (s, e) => closed = true;
                staying.Connect();
                client.Close();
                Run.Until(() => browser.Log.Contains("Application closed @ 127.0.0.1:" + clientPort + "\n"), "the host logs the client leaving");
            }

            Assert.True(browser.Exited);
            Run.Until(() => closed, "the host closes its clients");
            Assert.Contains("Process exited due to all chrome closed", browser.Log);
            Assert.DoesNotContain("Close client error", browser.Log);
            Assert.Equal(-1, NorraVio.Libc.shmget(key, UIntPtr.Zero, 0));
        }

        [Fact]
        public void HostStartedByFirefoxUsesFirefoxsSlot()
        {
            using (var browser = new BrowserRun("firefox"))
            {
                Assert.Contains("Start server for firefox", browser.Log);
                Assert.Equal(browser.Port, new LinuxPorts.NamedSharePortImpl(new LinuxPorts.FirefoxHost()).ReadPort());
            }
        }
    }
}
