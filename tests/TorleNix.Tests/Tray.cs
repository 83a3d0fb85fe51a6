/*
 * Sets up and tears down the environment each test runs in, and gives tests reflection-based
 * access to the running tray. The constructor moves the config, data, npm prefix and sc services
 * locations into a fresh temporary home, puts stubs/bin first on PATH, clears the cached locators
 * and writes a config with the automatic install, start, upgrade and update-check options off.
 * Start follows Program's order. Tests then drive the tray through Click, Item and Pump, while
 * Watch records balloons, answers message boxes and hands other modal forms to OnDialog. Dispose
 * stops servers and the service, kills leftover processes by command line and deletes the home.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorleNix.Tests
{
    /// <summary>
    /// A scratch home (ApplicationData, LocalApplicationData, npm prefix, sc.exe services) and the
    /// tray as Program creates it, with stubs/bin first on PATH and the hosts of stubs/hosts.sh.
    /// Message boxes are answered from a timer; balloons are recorded.
    /// </summary>
    internal sealed class Tray : IDisposable
    {
        /// <summary>
        /// Repository root, found by walking up from the test assembly to TorleNix.csproj; null if
        /// none is found.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static readonly string ServerScript = Path.Combine(Root, "stubs", "elvarix-mcp", "bin", "server.js");
        /// <summary>
        /// Resolved once when the type is initialized, which happens before any Tray constructor
        /// puts stubs/bin first on PATH.
        /// </summary>
        public static readonly string Node = ProcessRunner.Where("node");
        public static readonly string Npm = ProcessRunner.Where("npm");
        public static string Registry { get { return Environment.GetEnvironmentVariable("TORLENIX_NPM_REGISTRY"); } }
        public static string Mirror { get { return Environment.GetEnvironmentVariable("TORLENIX_MIRROR"); } }
        /// <summary>
        /// PATH as it was when the type was initialized. SetPath always prepends to this value, so
        /// repeated calls do not stack directories.
        /// </summary>
        private static readonly string BasePath = Environment.GetEnvironmentVariable("PATH");

        /// <summary>
        /// Each instance gets its own random eight-character folder under the temp path.
        /// </summary>
        public readonly string Home = Path.Combine(Path.GetTempPath(), "torlenix-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        /// <summary>
        /// Ports found free at construction: one for the MCP server and one for the knowledge-base
        /// server.
        /// </summary>
        public readonly int Port = FreePort();
        public readonly int KbPort = FreePort();
        public readonly List<string> Balloons = new List<string>();
        public readonly List<string> Dialogs = new List<string>();
        /// <summary>The answer to the next message boxes.</summary>
        public DialogResult Answer = DialogResult.No;
        /// <summary>Called for any other modal dialog (the knowledge-base settings form).</summary>
        public Action<Form> OnDialog;
        public TrayApplication App;
        public TrayConfig Config;
        /// <summary>
        /// Autostart state before the test, restored in Dispose.
        /// </summary>
        private readonly bool _autostartBefore = AutostartHelper.IsEnabled();
        /// <summary>
        /// A WinForms timer, so Watch runs on the UI thread whenever messages are pumped, including
        /// inside modal loops.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();

        public Tray(Action<TrayConfig> configure = null, bool writeConfig = true)
        {
            Directory.CreateDirectory(Home);
            // Every location the tray reads is moved into Home through environment variables.
            // These are process-wide and affect all later code in this process.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
            Environment.SetEnvironmentVariable("npm_config_prefix", Path.Combine(Home, "npm"));
            Environment.SetEnvironmentVariable("SC_SERVICES", Path.Combine(Home, "sc"));
            Environment.SetEnvironmentVariable("EXPLORER_LOG", Path.Combine(Home, "explorer.log"));
            // stubs/bin goes first on PATH, so its programs are found before system ones of the
            // same name.
            SetPath(Path.Combine(Root, "stubs", "bin"));
            // The locators cache what they find; invalidating them makes them search again under
            // the new environment.
            ServerLocator.Invalidate();
            PythonLocator.Invalidate();
            bool installed, running;
            ServiceHelper.Query(out installed, out running, true);
            // With writeConfig false, Config stays null and no config file is written.
            if (writeConfig)
            {
                // The configure callback runs after these defaults and before Save, so it can
                // change any of them.
                Config = new TrayConfig
                {
                    Port = Port, DwgKbUrl = "http://127.0.0.1:" + KbPort, NpmRegistry = Registry,
                    NodeMirror = Mirror, PythonMirror = Mirror, AutoInstall = false, AutoStartServer = false,
                    AutoUpgrade = false, CheckUpdateOnStart = false, DwgKbAutoStart = false, DwgKbAutoUpgrade = false
                };
                if (configure != null)
                {
                    configure(Config);
                }
                Config.Save();
            }
            // The timer runs Watch every 100 ms. Message boxes opened inside a handler's nested
            // modal loop are still answered, because that loop keeps firing the timer.
            _timer.Interval = 100;
            _timer.Tick += delegate { Watch(); };
            _timer.Start();
        }

        public static void SetPath(string first)
        {
            Environment.SetEnvironmentVariable("PATH", first + Path.PathSeparator + BasePath);
        }

        public string DataDir { get { return Paths.DataDir; } }

        /// <summary>Program.Main's order: the log first, then the tray context.</summary>
        public Tray Start(bool startServer = false)
        {
            // The log is initialized before the tray is constructed, so the constructor can
            // already write to it.
            AppLog.Init();
            App = new TrayApplication(true, startServer);
            return this;
        }

        public T Field<T>(string name)
        {
            // Throws if the name does not match a private instance field, because GetField then
            // returns null.
            return (T)typeof(TrayApplication).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(App);
        }

        public void SetField(string name, object value)
        {
            typeof(TrayApplication).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(App, value);
        }

        /// <summary>Moves the tray's start time back, so its timed jobs are due now.</summary>
        public void Age(int seconds)
        {
            // Backdating _createdAt makes jobs timed from the tray's start due. For example,
            // Age(31) puts the start 31 seconds in the past.
            SetField("_createdAt", DateTime.UtcNow.AddSeconds(-seconds));
        }

        public ContextMenuStrip Menu { get { return Field<ContextMenuStrip>("_menu"); } }

        /// <summary>
        /// Walks menu items depth-first, each item before its submenu items, and skips separators
        /// and other non-menu items.
        /// </summary>
        public static IEnumerable<ToolStripMenuItem> Items(ToolStripItemCollection items)
        {
            foreach (var item in items.OfType<ToolStripMenuItem>())
            {
                yield return item;
                foreach (var sub in Items(item.DropDownItems))
                {
                    yield return sub;
                }
            }
        }

        /// <summary>The menu item whose text starts with this, after the menu's own refresh on opening.</summary>
        public ToolStripMenuItem Item(string text)
        {
            // Invokes OnMenuOpening directly, so texts, check marks and enabled states are
            // refreshed as when a user opens the menu.
            typeof(TrayApplication).GetMethod("OnMenuOpening", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(App, new object[] { Menu, new System.ComponentModel.CancelEventArgs() });
            // First match by ordinal prefix. This lets a short text find items whose text carries
            // changing details, such as the state line.
            var found = Items(Menu.Items).FirstOrDefault(i => i.Text.StartsWith(text, StringComparison.Ordinal));
            Assert.True(found != null, "no menu item " + text + " in: " + string.Join(" | ", Items(Menu.Items).Select(i => i.Text)));
            return found;
        }

        public void Click(string text)
        {
            var item = Item(text);
            // A disabled item fails the test rather than the click silently doing nothing.
            Assert.True(item.Enabled, text + " is disabled");
            item.PerformClick();
            // Watch runs right after the click to record balloons and dialogs from handlers that
            // ran synchronously.
            Watch();
        }

        /// <summary>Runs the message loop (the tray's 1-second timer included) until the condition holds.</summary>
        public void Pump(Func<bool> until, string what, int seconds = 60)
        {
            // Polls every 50 ms. On timeout the failure message lists the balloons, dialogs and
            // log to show what did happen.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                Application.DoEvents();
                Watch();
                if (until())
                {
                    return;
                }
                Thread.Sleep(50);
            }
            Assert.True(false, "timed out waiting for " + what + "\nballoons: " + string.Join(" / ", Balloons)
                + "\ndialogs: " + string.Join(" / ", Dialogs) + "\nlog:\n" + Log);
        }

        /// <summary>
        /// Pumps for a fixed time without any condition.
        /// </summary>
        public void Pump(int seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                Application.DoEvents();
                Watch();
                Thread.Sleep(50);
            }
        }

        public bool HasBalloon(string title)
        {
            // Balloons are stored as title|text, so the whole title must match up to the
            // separator.
            return Balloons.Any(b => b.StartsWith(title + "|", StringComparison.Ordinal));
        }

        public string Log
        {
            // Empty string until the tray log file exists.
            get { return File.Exists(Paths.TrayLogPath) ? File.ReadAllText(Paths.TrayLogPath) : ""; }
        }

        /// <summary>
        /// The text of the menu item that starts with the service-state prefix, refreshed through
        /// Item.
        /// </summary>
        public string State { get { return Item("MCP 服务：").Text; } }

        /// <summary>The text of the open output window with this title.</summary>
        public string Window(string title)
        {
            // Takes the most recently opened output window whose title starts with title. Its
            // first control's second child holds the output text, and the first child holds the
            // status that WindowStatus reads. Returns null when no such window is open.
            var form = Application.OpenForms.OfType<OutputForm>().LastOrDefault(f => f.Text.StartsWith(title, StringComparison.Ordinal));
            return form == null ? null : form.Controls[0].Controls[1].Text;
        }

        public string WindowStatus(string title)
        {
            var form = Application.OpenForms.OfType<OutputForm>().LastOrDefault(f => f.Text.StartsWith(title, StringComparison.Ordinal));
            return form == null ? null : form.Controls[0].Controls[0].Text;
        }

        public static int ServerPid()
        {
            // Returns 0 when no pid file exists; a file with non-numeric content throws from
            // int.Parse.
            return File.Exists(Paths.PidPath) ? int.Parse(File.ReadAllText(Paths.PidPath).Trim()) : 0;
        }

        public static bool Listening(int port)
        {
            return DwgKbServer.IsPortListening(port);
        }

        private void Watch()
        {
            // OpenForms is copied first, because closing or handling a form changes the collection
            // during the loop.
            foreach (Form form in new System.Collections.ArrayList(Application.OpenForms))
            {
                var type = form.GetType();
                // The balloon and message box forms are recognized by type name and read through
                // their private fields.
                if (type.Name == "BalloonWindow")
                {
                    var entry = Private(form, "title") + "|" + Private(form, "text");
                    // Each distinct balloon is recorded once, although Watch sees it on every tick
                    // while it stays open.
                    if (!Balloons.Contains(entry))
                    {
                        Balloons.Add(entry);
                    }
                }
                else if (type.Name == "MessageBoxForm" && form.Visible)
                {
                    // Records the box as caption|text, then closes it with the current Answer.
                    // Only visible boxes are handled.
                    Dialogs.Add(form.Text + "|" + Private(form, "msgbox_text"));
                    form.DialogResult = Answer;
                }
                else if (form.Modal && form.Visible && OnDialog != null && !(form is OutputForm))
                {
                    // The handler is cleared before it runs, so it handles only one modal form; a
                    // test must set OnDialog again for the next one.
                    var handler = OnDialog;
                    OnDialog = null;
                    handler(form);
                }
            }
        }

        private static string Private(object target, string name)
        {
            var field = target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
            // A missing field gives an empty string rather than an error.
            return field == null ? "" : Convert.ToString(field.GetValue(target));
        }

        /// <summary>Runs a program to its end; fails the test when it does not exit with 0.</summary>
        public static string Run(string file, string arguments)
        {
            int exit;
            // Waits up to 180 seconds. A timeout gives -1, which fails the assert and shows the
            // output.
            var output = ProcessRunner.Run(file, arguments, 180000, out exit, Encoding.UTF8);
            Assert.True(exit == 0, file + " " + arguments + " exited " + exit + ":\n" + output);
            return output;
        }

        /// <summary>npm install -g of the stand-in at a version from the local registry, into this home's prefix.</summary>
        public static void NpmInstall(string version)
        {
            // The prefix comes from npm_config_prefix, so a Tray must have been constructed first.
            // Installation scripts are skipped.
            Run(Npm, "install -g @elvarix/mcp@" + version + " --ignore-scripts --registry " + Registry);
        }

        private static string _venv;

        /// <summary>A venv shared by the tests (python3 -m venv --copies) with the KB stand-in at this version, or without it.</summary>
        public static string Python(string packageVersion)
        {
            // The venv is created once in a fixed temp folder and reused on later runs if its
            // python exists; the path is then cached for the process.
            if (_venv == null)
            {
                var dir = Path.Combine(Path.GetTempPath(), "torlenix-test-venv");
                if (!File.Exists(Path.Combine(dir, "bin", "python")))
                {
                    Run("python3", "-m venv --copies " + dir);
                }
                _venv = Path.Combine(dir, "bin", "python");
            }
            // A null version uninstalls the package, and the exit code is ignored so this also
            // works when the package is not installed.
            if (packageVersion == null)
            {
                int exit;
                ProcessRunner.Run(_venv, "-m pip uninstall -y elvarix-dwg-kb", 60000, out exit, Encoding.UTF8);
            }
            else
            {
                Run(_venv, "-m pip install --disable-pip-version-check elvarix-dwg-kb==" + packageVersion);
            }
            // The locator cache is cleared so the tray finds the changed install.
            PythonLocator.Invalidate();
            return _venv;
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose a free loopback port, which is released
            // again before returning.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // The timer is disposed first, so Watch cannot run on forms that are being disposed.
            _timer.Dispose();
            if (App != null)
            {
                // The server, the knowledge-base server and the service are stopped while the tray
                // still exists. Failures are ignored so the cleanup goes on.
                try { Field<ServerManager>("_server").StopSync(); } catch { }
                string error;
                DwgKbServer.Stop(out error);
                ProcessRunner.Run("sc.exe", "stop elvarix-mcp", 10000, out _exit, Encoding.UTF8);
                App.Dispose();
                Application.DoEvents();
            }
            foreach (Form form in new System.Collections.ArrayList(Application.OpenForms))
            {
                try { form.Dispose(); } catch { }
            }
            // pkill -f matches full command lines, so any process on either test port or started
            // from within Home is killed.
            foreach (var pattern in new[] { "--port " + Port, "--port " + KbPort, Home })
            {
                ProcessRunner.Run("pkill", "-f -- \"" + pattern + "\"", 10000, out _exit, Encoding.UTF8);
            }
            // Autostart is restored and Home removed last, with errors ignored.
            try { AutostartHelper.SetEnabled(_autostartBefore); } catch { }
            try { Directory.Delete(Home, true); } catch { }
        }

        /// <summary>
        /// Receives the unused exit codes of the cleanup runs.
        /// </summary>
        private static int _exit;

        private static string FindRoot()
        {
            var dir = Path.GetDirectoryName(typeof(Tray).Assembly.Location);
            // Reaches the filesystem root and yields null when no project file is found.
            while (dir != null && !File.Exists(Path.Combine(dir, "TorleNix.csproj")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }
    }
}
