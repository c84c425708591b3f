/*
 * Tests run the built launcher as a child process and check its exit codes and standard output,
 * then call its static helpers directly. Each process test copies the launcher into a new
 * temporary folder, which also receives the runtime and companion files from the stubs folder when
 * asked. Run points XDG_DATA_HOME either at the Edge stub folder or back at the temp folder, and
 * that choice decides whether Edge counts as present. Tests that start the companion then call
 * --stop-wechat in the same folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace PelveBex.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// Climbs four levels from the test output directory; with a base such as
        /// tests/bin/Debug/net48/, this lands on a stubs folder beside tests.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
        static readonly string Edge = Path.Combine(Stubs, "edge");

        // A fresh folder holding PelveBex.exe and, where asked, the companion stand-ins beside it.
        static string NewFolder(bool companion)
        {
            // A random name gives each test its own folder, so companion pid and log files never
            // carry over between tests.
            var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            // The assembly holding Launcher is copied under the name PelveBex.exe, which is the
            // name Run starts.
            File.Copy(typeof(Launcher).Assembly.Location, Path.Combine(dir, "PelveBex.exe"));
            // These relative paths follow the runtime/pythonw.exe and companion/main.py layout
            // that CompanionStartInfo builds under its root.
            foreach (var file in companion ? new[] { Path.Combine("runtime", "pythonw.exe"), Path.Combine("companion", "main.py") } : new string[0])
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file)));
                File.Copy(Path.Combine(Stubs, file), Path.Combine(dir, file));
            }

            return dir;
        }

        // Runs PelveBex.exe with LocalApplicationData (XDG_DATA_HOME) at dataHome, or at dir.
        static Tuple<int, string> Run(string dir, string dataHome, string arguments)
        {
            // UseShellExecute must be false for standard output to be redirected and for the
            // environment change below to reach the child.
            var info = new ProcessStartInfo(Path.Combine(dir, "PelveBex.exe"), arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            // With null, the data home is the temp folder itself, which holds no Edge files.
            info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome ?? dir;
            using (var process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output);
            }
        }

        // Waits until the companion stand-in has recorded its process id, then returns its log.
        static string CompanionLog(string dir)
        {
            var pid = Path.Combine(dir, "companion", "companion.pid");
            // Polls at most 100 times, 100 ms apart, so about ten seconds, and stops early once
            // the pid file exists and is non-empty.
            for (var i = 0; i < 100 && (!File.Exists(pid) || new FileInfo(pid).Length == 0); i++)
            {
                Thread.Sleep(100);
            }

            // After a timeout the log is still read, so a missing log fails the test here.
            return File.ReadAllText(Path.Combine(dir, "companion", "companion.log"));
        }

        [Fact]
        public void VersionPrintsRelease()
        {
            var result = Run(NewFolder(false), null, "--version");
            Assert.Equal(0, result.Item1);
            Assert.Equal("0.3.0", result.Item2.Trim());
        }

        [Fact]
        public void CheckWithoutEdgeOrCompanionReportsBothMissingAndExits2()
        {
            var result = Run(NewFolder(false), null, "--check");
            Assert.Equal(2, result.Item1);
            Assert.Contains("\"edgeAvailable\":false", result.Item2);
            Assert.Contains("\"wechatCompanion\":false", result.Item2);
        }

        [Fact]
        public void CheckWithEdgeAndCompanionReportsBothAndExits0()
        {
            var result = Run(NewFolder(true), Edge, "--check");
            Assert.Equal(0, result.Item1);
            Assert.Contains("\"edgeAvailable\":true", result.Item2);
            Assert.Contains("\"wechatCompanion\":true", result.Item2);
        }

        [Fact]
        public void TwoArgumentsOrAnUnlistedOneExit64()
        {
            var dir = NewFolder(false);
            // Two arguments together give 64, as does a single flag the launcher does not accept.
            Assert.Equal(64, Run(dir, null, "--check --version").Item1);
            Assert.Equal(64, Run(dir, null, "--help").Item1);
        }

        [Fact]
        public void OpenStartsCompanionInBackgroundThenEdgeAppWindow()
        {
            var dir = NewFolder(true);
            // An empty argument string runs the default open action.
            var result = Run(dir, Edge, "");
            var log = CompanionLog(dir);
            // The companion is stopped before any assertion, so a failing assertion cannot leave
            // it running.
            Assert.Equal(0, Run(dir, Edge, "--stop-wechat").Item1);
            Assert.Equal(0, result.Item1);
            Assert.Contains("msedge stand-in: --app=https://portal.example/app", result.Item2);
            Assert.Contains("--background", log);
        }

        [Fact]
        public void ConnectWeChatServesUntilStopAndStopPassesHelperExitCode()
        {
            var dir = NewFolder(true);
            Assert.Equal(0, Run(dir, Edge, "charms://connect-wechat/").Item1);
            Assert.Contains("--serve", CompanionLog(dir));
            Assert.Equal(0, Run(dir, Edge, "--stop-wechat").Item1);
            // With nothing left to stop, the helper's exit code of 1 comes back through the
            // launcher.
            Assert.Equal(1, Run(dir, Edge, "--stop-wechat").Item1);
        }

        [Fact]
        public void BackgroundAndStopWithoutCompanionSucceedQuietly()
        {
            var dir = NewFolder(false);
            Assert.Equal(0, Run(dir, null, "--background").Item1);
            Assert.Equal(0, Run(dir, null, "--stop-wechat").Item1);
        }

        [Fact]
        public void IsPinnedUrlAcceptsOnlyThePinnedAddress()
        {
            Assert.True(Launcher.IsPinnedUrl("https://portal.example/app"));
            Assert.True(Launcher.IsPinnedUrl("https://PORTAL.EXAMPLE/app"));
            // Each address differs from the accepted one in one part only: trailing slash, scheme,
            // port, user info, query, fragment or host.
            foreach (var url in new[] { "https://portal.example/app/", "http://portal.example/app", "https://portal.example:8443/app", "https://user@portal.example/app", "https://portal.example/app?x=1", "https://portal.example/app#x", "https://other.example/app" })
            {
                Assert.False(Launcher.IsPinnedUrl(url), url);
            }
        }

        [Fact]
        public void CompanionStartInfoQuotesScriptAndPassesMode()
        {
            // The space in the folder name checks that the script path is quoted.
            var root = Path.Combine(Path.GetTempPath(), "with space");
            var info = Launcher.CompanionStartInfo(root, LaunchAction.ConnectWeChat);
            Assert.Equal(Path.Combine(root, "runtime", "pythonw.exe"), info.FileName);
            Assert.Equal("-B \"" + Path.Combine(root, "companion", "main.py") + "\" --serve", info.Arguments);
            Assert.EndsWith(" --background", Launcher.CompanionStartInfo(root, LaunchAction.Background).Arguments);
            Assert.EndsWith(" --stop", Launcher.CompanionStartInfo(root, LaunchAction.StopWeChat).Arguments);
            // Open has no companion mode, so asking for its start info throws.
            Assert.Throws<ArgumentException>(() => Launcher.CompanionStartInfo(root, LaunchAction.Open));
        }
    }
}
