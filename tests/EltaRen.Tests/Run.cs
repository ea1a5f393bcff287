using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EltaRen.Tests
{
    /// <summary>
    /// Runs the built programs under Mono the way a user starts them.
    /// </summary>
    static class Run
    {
        public static string Bin => AppDomain.CurrentDomain.BaseDirectory;

        public static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "eltaren-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Starts exe from the test's folder under Mono; home, when given, becomes its HOME and
        /// holds its registry.
        /// </summary>
        public static Process Start(string exe, string args, string home = null)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            if (home != null)
            {
                info.EnvironmentVariables["HOME"] = home;
                info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(home, "registry");
            }
            return Process.Start(info);
        }

        public static (int Code, string Out, string Err) Exe(string exe, string args, string home)
        {
            using (var process = Start(exe, args, home))
            {
                process.StandardInput.Close();
                var err = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), exe + " " + args + " did not end");
                return (process.ExitCode, output, err.Result);
            }
        }

        public static void Until(Func<bool> condition, string what)
        {
            for (var i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition(), what);
        }
    }

    /// <summary>
    /// The browser stand-in with the message host it started, in this process's HOME.
    /// </summary>
    public sealed class BrowserRun : IDisposable
    {
        readonly Process _browser;
        readonly StringBuilder _requests = new StringBuilder();
        readonly string _log;
        readonly long _logStart;

        public BrowserRun(string role)
        {
            var exe = role + ".exe";
            if (!File.Exists(Path.Combine(Run.Bin, exe)))
            {
                File.Copy(Path.Combine(Run.Bin, "chrome.exe"), Path.Combine(Run.Bin, exe));
            }
            _log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garletix Automation", "Logs", "msghost5_" + role + ".log");
            _logStart = File.Exists(_log) ? new FileInfo(_log).Length : 0;
            _browser = Run.Start(exe, "\"" + Path.Combine(Run.Bin, "EltaRenMsgHost.exe") + "\"");
            _browser.ErrorDataReceived += (s, e) => { lock (_requests) _requests.AppendLine(e.Data); };
            _browser.BeginErrorReadLine();
            Run.Until(() => Port > 0, "the host logs its port");
        }

        /// <summary>
        /// What the host wrote to its log since this browser started.
        /// </summary>
        public string Log
        {
            get
            {
                if (!File.Exists(_log))
                {
                    return "";
                }
                using (var stream = new FileStream(_log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    stream.Seek(_logStart, SeekOrigin.Begin);
                    return new StreamReader(stream).ReadToEnd();
                }
            }
        }

        public int Port
        {
            get
            {
                var match = Regex.Match(Log, @"bind port = (\d+)");
                return match.Success ? int.Parse(match.Groups[1].Value) : 0;
            }
        }

        /// <summary>
        /// The requests the host sent to the browser, as the stand-in prints them.
        /// </summary>
        public string Requests
        {
            get { lock (_requests) return _requests.ToString(); }
        }

        public bool Exited => _browser.HasExited;

        /// <summary>
        /// Closes the browser's end as when its last window closes; the host then ends.
        /// </summary>
        public void Dispose()
        {
            if (!_browser.HasExited)
            {
                _browser.StandardInput.Close();
                _browser.WaitForExit(20000);
            }
        }
    }
}
