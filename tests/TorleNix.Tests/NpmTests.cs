/*
 * Drives the tray's npm-backed install and upgrade features end to end through the Tray harness.
 * Each test builds a scratch home whose config points NodePath and NpmPath at the node and npm
 * found on PATH. It then clicks menu items by their leading text and pumps the message loop until
 * a balloon, log line or state text appears. Tests that need an older install call Tray.NpmInstall
 * before Start, so the tray finds the package on launch. Failure tests switch NpmPath to
 * npm-failing.sh and choose the error through the process-wide NPM_FAILURE variable, which they
 * clear in finally.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace TorleNix.Tests
{
    public class NpmTests
    {
        /// <summary>
        /// Builds a Tray whose saved config uses the node and npm resolved from PATH. more runs
        /// after those two assignments, so it can override NpmPath, as the failure tests do.
        /// </summary>
        private static Tray WithNpm(Action<TrayConfig> more = null)
        {
            return new Tray(c =>
            {
                c.NodePath = Tray.Node;
                c.NpmPath = Tray.Npm;
                if (more != null) more(c);
            });
        }

        /// <summary>
        /// Global install folder of the package under the npm prefix. The prefix is read from
        /// npm_config_prefix, which the Tray constructor sets, so this only matches the current
        /// Tray once one has been constructed.
        /// </summary>
        private static string Package
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("npm_config_prefix"), "lib", "node_modules", "@elvarix", "mcp"); }
        }

        [Fact]
        public void InstallFromTheMenuSkipsScriptsRepairsEdgeAndStartsTheServer()
        {
            // AutoStartServer makes the tray start the server as soon as the install finishes; the
            // last Pump waits for exactly that.
            using (var tray = WithNpm(c => c.AutoStartServer = true).Start())
            {
                tray.Click("下载并安装 @lisp MCP Server");
                // The install runs a real npm against the registry in TORLENIX_NPM_REGISTRY, so
                // the wait is raised to 120 seconds.
                tray.Pump(() => tray.HasBalloon("安装完成"), "安装完成 balloon", 120);
                var window = tray.Window("安装 @lisp MCP Server");
                Assert.Contains("已跳过 npm 安装脚本", window);
                Assert.Contains("added 1 package", window);
                Assert.True(File.Exists(Path.Combine(Package, "bin", "server.js")));
                Assert.Equal("@lisp MCP 服务  v1.1.0", tray.Item("@lisp MCP 服务").Text);
                // The log must report four native files added to edge-js, and one of them is then
                // checked on disk.
                Assert.Contains("edge-js: 已补齐 4 个原生文件", tray.Log);
                Assert.True(File.Exists(Path.Combine(Package, "node_modules", "edge-js", "lib", "native", "win32", "x64", "22.12.0", "vcruntime140.dll")));
                tray.Pump(() => tray.State.StartsWith("MCP 服务：运行中"), "server started after install");
            }
        }

        [Fact]
        public void CheckFindsTheNewerVersionAndUpgradeRestartsTheServer()
        {
            using (var tray = WithNpm())
            {
                // Installing 1.0.0 before Start makes the tray find an older version than the
                // registry's latest, 1.1.0.
                Tray.NpmInstall("1.0.0");
                tray.Start();
                tray.Click("检查更新");
                tray.Pump(() => tray.HasBalloon("发现新版本"), "发现新版本 balloon");
                Assert.Equal("更新与安装（有新版 v1.1.0）", tray.Item("更新与安装").Text);

                tray.Click("启动 MCP 服务");
                tray.Pump(() => tray.State.StartsWith("MCP 服务：运行中"), "running");
                // The pid from the pid file is kept so the next Pump can prove the upgrade
                // restarted the server as a new process.
                var pid = Tray.ServerPid();
                tray.Click("升级到 v1.1.0（当前 v1.0.0）");
                tray.Pump(() => tray.HasBalloon("安装完成") && Tray.ServerPid() != pid && tray.State.StartsWith("MCP 服务：运行中"), "upgraded and restarted", 120);
                Assert.Equal("@lisp MCP 服务  v1.1.0", tray.Item("@lisp MCP 服务").Text);

                // A second check after the upgrade must now report that the installed version is
                // current.
                tray.Click("检查更新");
                tray.Pump(() => tray.HasBalloon("已是最新版本"), "已是最新版本 balloon");
            }
        }

        [Fact]
        public void AutoUpgradeChecksAndUpgradesSilently()
        {
            using (var tray = WithNpm(c => c.AutoUpgrade = true))
            {
                Tray.NpmInstall("1.0.0");
                // Age(21) backdates the tray's start, so its timed auto-upgrade job is due at
                // once.
                tray.Start().Age(21);
                tray.Pump(() => tray.Log.Contains("auto-upgrade: 已升级到 v1.1.0"), "auto-upgrade", 120);
                Assert.Contains("auto-upgrade: 发现新版本 1.1.0（当前 v1.0.0），开始自动升级", tray.Log);
                // The upgrade is silent: no message box was recorded at any point.
                Assert.Empty(tray.Dialogs);
            }
        }

        [Fact]
        public void MirrorToggleChangesTheRegistryOfTheNextNpmCommand()
        {
            // An empty NpmRegistry gives install arguments with no --registry flag. The tray's own
            // config object is read by reflection so the test sees the toggle's in-memory change.
            using (var tray = WithNpm(c => c.NpmRegistry = "").Start())
            {
                var config = tray.Field<TrayConfig>("_config");
                Assert.DoesNotContain("--registry", NpmRunner.InstallServerArgs(config));
                tray.Click("使用 npmmirror 国内镜像");
                Assert.True(tray.Item("使用 npmmirror 国内镜像").Checked);
                // One click both sets the registry in memory and saves it to the config file.
                Assert.Contains("\"NpmRegistry\":\"https://registry.npmmirror.com\"", File.ReadAllText(Paths.TrayConfigPath));
                Assert.Contains("install -g @elvarix/mcp@latest --registry https://registry.npmmirror.com", NpmRunner.InstallServerArgs(config));
                tray.Click("使用 npmmirror 国内镜像");
                Assert.False(tray.Item("使用 npmmirror 国内镜像").Checked);
                // Once the item is unchecked, WithRegistry returns the npm arguments unchanged.
                Assert.Equal("view @elvarix/mcp version", NpmRunner.WithRegistry(config, "view @elvarix/mcp version"));
            }
        }

        [Fact]
        public void PermissionFailureIsRetriedElevatedThroughCmd()
        {
            // NPM_FAILURE makes npm-failing.sh fail with EACCES. It is set before the tray starts
            // and reset in finally, so later tests get a working npm.
            Environment.SetEnvironmentVariable("NPM_FAILURE", "EACCES");
            try
            {
                using (var tray = WithNpm(c => c.NpmPath = Path.Combine(Tray.Root, "tests", "TorleNix.Tests", "npm-failing.sh")).Start())
                {
                    // Watch answers the retry-as-administrator message box with Yes.
                    tray.Answer = System.Windows.Forms.DialogResult.Yes;
                    tray.Click("下载并安装 @lisp MCP Server");
                    tray.Pump(() => tray.HasBalloon("安装完成"), "elevated install", 120);
                    Assert.Contains(tray.Dialogs, d => d.Contains("是否以管理员身份重试？"));
                    // The elevated retry opens its own output window, whose title carries the
                    // administrator suffix.
                    Assert.Contains("added 1 package", tray.Window("安装 @lisp MCP Server（管理员）"));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("NPM_FAILURE", null);
            }
        }

        [Fact]
        public void FileLockStopsTheServerAndRetriesOnce()
        {
            // EBUSY makes the install fail as if a file were locked. The tray must then stop the
            // running server and retry the install once.
            Environment.SetEnvironmentVariable("NPM_FAILURE", "EBUSY");
            try
            {
                using (var tray = WithNpm(c => c.NpmPath = Path.Combine(Tray.Root, "tests", "TorleNix.Tests", "npm-failing.sh")))
                {
                    Tray.NpmInstall("1.0.0");
                    tray.Start().Click("启动 MCP 服务");
                    tray.Pump(() => tray.State.StartsWith("MCP 服务：运行中"), "running");
                    var pid = Tray.ServerPid();
                    // The upgrade runs while the server is running. The Pump requires a new pid,
                    // which proves the server was stopped and then started again.
                    tray.Click("升级到最新版");
                    tray.Pump(() => tray.HasBalloon("安装完成") && Tray.ServerPid() != pid && tray.State.StartsWith("MCP 服务：运行中"), "retried upgrade", 120);
                    Assert.Contains("upgrade: 替换文件被占用，停止服务后重试安装", tray.Log);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("NPM_FAILURE", null);
            }
        }

        [Fact]
        public void ANewerTrayExeInThePackageReplacesTheTray()
        {
            using (var tray = WithNpm())
            {
                Tray.NpmInstall("1.0.0");
                tray.Start();
                var info = ServerLocator.Resolve(tray.Field<TrayConfig>("_config"), true);
                // TryApplyTraySelfUpdate is private, so it is found by reflection and called with
                // the resolved server info and a bool flag.
                var apply = typeof(TrayApplication).GetMethod("TryApplyTraySelfUpdate", BindingFlags.NonPublic | BindingFlags.Instance);

                // A copy of the running assembly at the package root has the same version, so no
                // update is applied.
                File.Copy(typeof(TrayApplication).Assembly.Location, Path.Combine(Package, "TorleNix.exe"));
                Assert.False((bool)apply.Invoke(tray.App, new object[] { info, false }));
                File.Delete(Path.Combine(Package, "TorleNix.exe"));

                var source = Path.Combine(tray.Home, "newer.cs");
                Directory.CreateDirectory(Path.Combine(Package, "tray"));
                File.WriteAllText(source, "[assembly: System.Reflection.AssemblyVersion(\"9.9.9.0\")] class P { static void Main() { } }");
                Tray.Run("mcs", "-out:" + Path.Combine(Package, "tray", "TorleNix.exe") + " " + source);
                Assert.True((bool)apply.Invoke(tray.App, new object[] { info, true }));
                // The newer exe must be copied into the tray home, the log must report the version
                // jump, and the tray icon must be hidden afterwards.
                var copy = Path.Combine(Paths.TrayHomeDir, "TorleNix.exe");
                Assert.Equal(new Version(9, 9, 9, 0), AssemblyName.GetAssemblyName(copy).Version);
                Assert.Contains("tray-selfupdate: 托盘 v1.12.6 → v9.9.9", tray.Log);
                Assert.False(tray.Field<System.Windows.Forms.NotifyIcon>("_tray").Visible);
            }
        }

        [Fact]
        public void ATrayStartedFromNodeModulesRelaunchesFromItsHome()
        {
            // This tray is never started in this process. The test launches a separate mono
            // process of the tray from inside node_modules instead.
            using (var tray = new Tray())
            {
                var inside = Path.Combine(tray.Home, "npm", "lib", "node_modules", "@elvarix", "mcp", "tray", "TorleNix.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(inside));
                File.Copy(typeof(TrayApplication).Assembly.Location, inside);
                using (var process = System.Diagnostics.Process.Start("mono", inside + " --silent"))
                {
                    // The launched copy is expected to exit within 30 seconds after relaunching
                    // itself from the tray home.
                    Assert.True(process.WaitForExit(30000));
                }
                Assert.Contains("tray-selfupdate: 从 " + inside + " 迁移到 " + Path.Combine(Paths.TrayHomeDir, "TorleNix.exe"), tray.Log);
                // The log file is shared. Three pieces after splitting on the start marker mean
                // two tray starts were logged: the one from node_modules and the relocated one.
                tray.Pump(() => tray.Log.Split(new[] { "---- tray start" }, StringSplitOptions.None).Length == 3, "the relocated tray's start", 30);
            }
        }
    }
}
