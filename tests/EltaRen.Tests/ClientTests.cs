using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EltaRen;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using VelraTec;
using Xunit;

namespace EltaRen.Tests
{
    /// <summary>
    /// MsgHostClient against the real message host, started by the browser stand-in. Mono keeps
    /// the client's named port map inside one process, so the test hands it the port the host
    /// published.
    /// </summary>
    public class ClientTests : IClassFixture<ClientTests.Host>
    {
        public sealed class Host : IDisposable
        {
            public readonly BrowserRun Browser = new BrowserRun("chrome");

            public Host()
            {
                NamedSharePort<Chrome360Host>.Instance.WritePort(Browser.Port);
            }

            public void Dispose()
            {
                Browser.Dispose();
            }
        }

        readonly Host _host;
        readonly MsgHostClient _client = new MsgHostClient();

        public ClientTests(Host host)
        {
            _host = host;
        }

        [Fact]
        public void TabCommandsOpenFindActivateAndCloseTabs()
        {
            var first = _client.CreateTab("tabs.test/first");
            var second = _client.CreateTab("https://tabs.test/second", false);
            Assert.Contains("\"url\":\"http://tabs.test/first\"", _host.Browser.Requests);

            Assert.Equal(first, _client.GetActiveTabId());
            Assert.Equal(second, _client.UpdateTab(second));
            Assert.Equal(second, _client.GetActiveTabId());
            Assert.Equal(1, _client.GetWindowIdForTabId(second));

            _client.CloseTab(second);
            Assert.Equal(new[] { first }, _client.QueryTab("http*://tabs.test/*"));

            // A new client's first commands, started on several threads at once, share one connection.
            var fresh = new MsgHostClient();
            var errors = new ConcurrentQueue<Exception>();
            var threads = Enumerable.Range(0, 4).Select(_ => new Thread(() =>
            {
                try { fresh.QueryTab("http*://tabs.test/*"); } catch (Exception e) { errors.Enqueue(e); }
            })).ToList();
            threads.ForEach(thread => thread.Start());
            threads.ForEach(thread => thread.Join());
            Assert.Empty(errors);
        }

        [Fact]
        public void ElementCommandsReadWhatWasWritten()
        {
            var tab = _client.CreateTab("elements.test");
            _client.WriteTextHtmlElem(tab, "form|name", "Ada", false);
            _client.WriteTextHtmlElem(tab, "form|name", " Lovelace", true);
            Assert.Equal("Ada Lovelace", _client.GetHtmlValue(tab, "form|name"));

            foreach (var (name, value) in new[] { ("left", "10"), ("top", "20"), ("width", "30"), ("height", "40") })
            {
                _client.SetHtmlAttribute(tab, "form|box", name, value);
            }
            Assert.Equal("30", _client.GetHtmlAttribute(tab, "form|box", "width"));
            Assert.Equal("40", (string)_client.GetHtmlAttrValuesList(tab, "form|box")["height"]);
            var rect = _client.GetHtmlRectangle(tab, "form|box", 0, 0, 0, 0);
            Assert.Equal((10, 20, 40, 60), (rect.Left, rect.Top, rect.Right, rect.Bottom));

            _client.ClickElement(tab, "form|box", 0, 0, 0);
            _client.ClickElement(tab, "form|box", 0, 0, 0);
            Assert.Equal("2", _client.GetHtmlAttribute(tab, "form|box", "clicks"));

            _client.SetHtmlAttribute(tab, "form|list", "options", "red,green,blue");
            _client.HtmlSetSelectedItems(tab, "form|list", new JArray("green"));
            Assert.Equal(new[] { "green" }, _client.HtmlGetSelectedItems(tab, "form|list").Select(t => (string)t));
            Assert.Equal(new[] { "blue" }, _client.HtmlSelectedItems(tab, "form|list", 0, new JArray("blue")).Select(t => (string)t));
            Assert.Equal(3, _client.HtmlGetSelectedItems(tab, "form|list", 1).Count);
        }

        [Fact]
        public void SelectedItemsReportUnsupportedAndMissingItems()
        {
            var tab = _client.CreateTab("select.test");
            _client.SetHtmlAttribute(tab, "form|list", "options", "red");

            Assert.Equal("2012", Assert.Throws<ReportableException>(() => _client.HtmlGetSelectedItems(tab, "form|text")).Message);
            Assert.Equal("2013", Assert.Throws<ReportableException>(() => _client.HtmlSetSelectedItems(tab, "form|list", new JArray("blue"))).Message);
        }

        [Fact]
        public void ScriptsRunAndTheirErrorsAreRaised()
        {
            var tab = _client.CreateTab("script.test");

            Assert.Equal(42, ((JToken)_client.InjectAndRunJs(tab, "", "6 * 7")).Value<int>());
            Assert.StartsWith("Script error: ", Assert.Throws<Exception>(() => _client.InjectAndRunJs(tab, "", "6 *")).Message);
        }

        [Fact]
        public void NavigationSendsOnlyBackReloadAndForward()
        {
            var tab = _client.CreateTab("navigation.test");

            _client.NavigationCommand(tab, "Reload");
            Assert.Contains("\"command\":\"Reload\"", _host.Browser.Requests);
            Assert.Throws<Exception>(() => _client.NavigationCommand(tab, "home"));
            Assert.DoesNotContain("\"command\":\"home\"", _host.Browser.Requests);
        }

        [Fact]
        public void PatternIsFoundAndItsDataExtracted()
        {
            var tab = _client.CreateTab("pattern.test");
            _client.SetHtmlAttribute(tab, "rows|item1", "text", "one");
            _client.SetHtmlAttribute(tab, "rows|item2", "text", "two");

            var pattern = _client.FindExtractPattern(tab, "rows|item1", "rows|item2");
            Assert.Equal("rows|item", (string)pattern["pattern"]);
            var data = _client.ExtractDataByPattern(tab, "rows|item", 0, new JArray("text"));
            Assert.Equal("[[\"one\"],[\"two\"]]", data["data"].ToString(Newtonsoft.Json.Formatting.None));

            // A failed search gives back the extension's error reply.
            Assert.Equal(0, (int)_client.FindExtractPattern(tab, "rows|item1", "rows|none")["retCode"]);
        }

        [Fact]
        public void CustomIdsFollowTheHostVersion()
        {
            var tab = _client.CreateTab("ids.test");
            // Host 4 and newer: the frame part of a three-part id is dropped, other shapes are empty.
            _client.WriteTextHtmlElem(tab, "frame|form|id", "new", false);
            Assert.Equal("new", _client.GetHtmlValue(tab, "form|id"));
            _client.WriteTextHtmlElem(tab, "plain", "x", false);
            Assert.Contains("\"customId\":\"\",\"text\":\"x\"", _host.Browser.Requests);

            const string extension = @"Software\Google\Chrome\Extensions\ibaplnmplhenbbbdcmkjkncbcjdfifdf";
            using (var key = Registry.CurrentUser.CreateSubKey(extension))
            {
                key.SetValue("version", "3.0.0.0");
            }
            try
            {
                // Host 3 and older: a number stays, "a|b" becomes "b". A new client reads the
                // version again once it connects.
                var old = new MsgHostClient();
                old.QueryTab("*");
                old.WriteTextHtmlElem(tab, "17", "old", false);
                Assert.Equal("old", old.GetHtmlValue(tab, "frame|17"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(extension);
                new MsgHostClient().QueryTab("*");
            }
        }

        [Fact]
        public void FailedRepliesGiveTheDefaults()
        {
            Assert.Null(_client.GetHtmlAttrValuesList(999, "form|box"));
            Assert.Equal(999, _client.UpdateTab(999));
            Assert.Equal(-1, _client.GetWindowIdForTabId(999));
        }

        [Fact]
        public void HostThatIsNotRunningCantBeReached()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            NamedSharePort<Chrome360Host>.Instance.WritePort(closedPort);
            try
            {
                Assert.Throws<TimeoutException>(() => new MsgHostClient().CreateTab("nowhere.test"));
            }
            finally
            {
                NamedSharePort<Chrome360Host>.Instance.WritePort(_host.Browser.Port);
            }
        }
    }
}
