/*
 * Opens a web app in a Microsoft Edge app window and controls a bundled Python companion process.
 * Main turns the single command-line argument into a LaunchAction and refuses every action with
 * exit code 70 unless the configured URL passes IsPinnedUrl. It then prints the version, hands
 * companion actions to StartCompanion, prints a JSON status, or starts the companion in the
 * background and launches Edge with --app. Other exit codes are 64 for bad arguments, 2 when Edge
 * or a needed companion is missing, and 1 when a process cannot start.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace PelveBex
{
    /// <summary>
    /// One value per accepted command-line form; Invalid covers every other input, including more
    /// than one argument.
    /// </summary>
    enum LaunchAction
    {
        Open,
        Check,
        Version,
        ConnectWeChat,
        Background,
        StopWeChat,
        Invalid
    }

    static class Launcher
    {
        internal const string AppUrl = ReleaseConfig.AppUrl;
        internal const string Release = "0.3.0";

        [STAThread]
        static int Main(string[] args)
        {
            var action = ParseArguments(args);
            if (action == LaunchAction.Invalid)
            {
                return 64;
            }

            // The check runs before every action, --version included, so a build with bad URL
            // settings exits with 70 whatever the argument.
            if (!IsPinnedUrl(AppUrl))
            {
                return 70;
            }

            if (action == LaunchAction.Version)
            {
                Console.WriteLine(Release);
                return 0;
            }

            if (action == LaunchAction.ConnectWeChat || action == LaunchAction.Background || action == LaunchAction.StopWeChat)
            {
                return StartCompanion(action);
            }

            var edge = FindEdge();
            if (action == LaunchAction.Check)
            {
                // The name, version and url here are literal text, so they don't follow Release or
                // AppUrl; the JSON is printed even when Edge is absent, and only the exit code (2)
                // reports that.
                Console.WriteLine("{\"name\":\"PelveBex\",\"version\":\"0.3.0\",\"url\":\"https://portal.example/app\",\"edgeAvailable\":" + (edge == null ? "false" : "true") + ",\"mode\":\"cloud-app-launcher\",\"wechatCompanion\":" + (CompanionAvailable() ? "true" : "false") + "}");
                return edge == null ? 2 : 0;
            }

            if (edge == null)
            {
                MessageBox.Show("Microsoft Edge is needed to open the Charms app window.\n\nYou can also use Charms in your browser:\n" + AppUrl, "PelveBex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 2;
            }

            try
            {
                // The return value is ignored, so a missing or failed companion never blocks the
                // Edge window; StartCompanion catches the same exception types itself, so this
                // catch mainly covers starting Edge.
                StartCompanion(LaunchAction.Background);
                Process.Start(CreateStartInfo(edge));
                return 0;
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is IOException)
            {
                MessageBox.Show("Charms could not open its app window.\n\nPlease open this address in your browser:\n" + AppUrl, "PelveBex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 1;
            }
        }

        /// <summary>
        /// Matches are exact and case-sensitive: no arguments gives Open, and ["--check", "x"]
        /// gives Invalid because only one argument is accepted.
        /// </summary>
        internal static LaunchAction ParseArguments(string[] args)
        {
            if (args.Length == 0)
            {
                return LaunchAction.Open;
            }

            if (args.Length != 1)
            {
                return LaunchAction.Invalid;
            }

            if (args[0] == "--check")
            {
                return LaunchAction.Check;
            }

            if (args[0] == "--version")
            {
                return LaunchAction.Version;
            }

            if (args[0] == "--connect-wechat" || args[0] == "charms://connect-wechat" || args[0] == "charms://connect-wechat/")
            {
                return LaunchAction.ConnectWeChat;
            }

            if (args[0] == "--background")
            {
                return LaunchAction.Background;
            }

            return args[0] == "--stop-wechat" ? LaunchAction.StopWeChat : LaunchAction.Invalid;
        }

        /// <summary>
        /// All three conditions must hold: a 64-bit OS plus both the Python runtime and the script
        /// under the launcher's base directory.
        /// </summary>
        internal static bool CompanionAvailable() => Environment.Is64BitOperatingSystem && File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "pythonw.exe")) && File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "companion", "main.py"));

        static int StartCompanion(LaunchAction action)
        {
            if (!CompanionAvailable())
            {
                if (action == LaunchAction.ConnectWeChat)
                {
                    MessageBox.Show("Install the latest 64-bit Charms app to connect WeChat.", "PelveBex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                // With no companion installed, Background and StopWeChat count as success (0)
                // because there is nothing to run or stop; ConnectWeChat returns 2 after showing
                // its message.
                return action == LaunchAction.Background || action == LaunchAction.StopWeChat ? 0 : 2;
            }

            try
            {
                using (var process = Process.Start(CompanionStartInfo(AppDomain.CurrentDomain.BaseDirectory, action)))
                {
                    // Only StopWeChat waits, up to 50000 ms; a timeout or a null process gives 1,
                    // otherwise the companion's exit code becomes the launcher's. Other actions
                    // return 0 at once, and disposing the Process handle leaves the child running.
                    if (action == LaunchAction.StopWeChat)
                    {
                        if (process == null || !process.WaitForExit(50000))
                        {
                            return 1;
                        }

                        return process.ExitCode;
                    }
                }

                return 0;
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is IOException)
            {
                if (action == LaunchAction.ConnectWeChat)
                {
                    MessageBox.Show("The WeChat connection could not start. Reinstall the latest Charms app and try again.", "PelveBex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                return 1;
            }
        }

        /// <summary>
        /// Maps ConnectWeChat to --serve, StopWeChat to --stop and Background to --background, and
        /// throws for any other action. With root C:\Apps\Charms\ and Background, the command is
        /// pythonw.exe -B "C:\Apps\Charms\companion\main.py" --background; the quotes keep a root
        /// with spaces intact, and -B stops Python writing bytecode files.
        /// </summary>
        internal static ProcessStartInfo CompanionStartInfo(string root, LaunchAction action)
        {
            if (action != LaunchAction.ConnectWeChat && action != LaunchAction.Background && action != LaunchAction.StopWeChat)
            {
                throw new ArgumentException("Invalid companion action.");
            }

            var script = Path.Combine(root, "companion", "main.py");
            string mode;
            switch (action)
            {
                case LaunchAction.ConnectWeChat:
                    mode = "--serve";
                    break;
                case LaunchAction.StopWeChat:
                    mode = "--stop";
                    break;
                default:
                    mode = "--background";
                    break;
            }

            return new ProcessStartInfo
            {
                FileName = Path.Combine(root, "runtime", "pythonw.exe"),
                Arguments = "-B \"" + script + "\" " + mode,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = root
            };
        }

        internal static bool IsPinnedUrl(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && String.Equals(uri.Host, ReleaseConfig.AppHost, StringComparison.OrdinalIgnoreCase)
                && uri.Port == 443
                && uri.UserInfo.Length == 0
                && uri.AbsolutePath == "/app"
                && uri.Query.Length == 0
                && uri.Fragment.Length == 0;
        }

        internal static ProcessStartInfo CreateStartInfo(string edge)
        {
            // Edge is started directly rather than through the shell, with its own folder as the
            // working directory.
            return new ProcessStartInfo { FileName = edge, Arguments = "--app=" + AppUrl, UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(edge) };
        }

        /// <summary>
        /// Probes the 32-bit Program Files, then Program Files, then the per-user local app data
        /// folder; the first msedge.exe found wins, empty folder paths are skipped, and null means
        /// none was found.
        /// </summary>
        internal static string FindEdge()
        {
            var roots = new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) };
            foreach (var root in roots)
            {
                if (String.IsNullOrEmpty(root))
                {
                    continue;
                }

                var candidate = Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// AppHost must equal the host of AppUrl, otherwise IsPinnedUrl rejects the URL and Main exits
    /// with 70.
    /// </summary>
    static class ReleaseConfig
    {
        internal const string AppHost = "portal.example";
        internal const string AppUrl = "https://portal.example/app";
    }
}
