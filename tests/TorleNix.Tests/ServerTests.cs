/*
 * Exercises the server lifecycle from the tray menu with a config that points NodePath at node and
 * ServerScript at the server.js under stubs. Tests read the server's pid from the pid file, check
 * listening ports and the process command line, and use Age to make the auto-restart due. One test
 * puts a script in the SC_SERVICES folder so the sc.exe on PATH reports the service as installed.
 * The last test walks through the prompts for a missing node, a missing package and a node that
 * fails to start.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace TorleNix.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// autoStart maps to AutoStartServer. No npm is configured, so the server runs straight
        /// from ServerScript.
        /// </summary>
        private static Tray WithServer(bool autoStart = false)
        {
            return new Tray(c => { c.NodePath = Tray.Node; c.ServerScript = Tray.ServerScript; c.AutoStartServer = autoStart; });
        }

        [Fact]
        public void StartStopAndRestartFromTheMenu()
        {
            using (var tray = WithServer().Start())
            {
                // The icon before starting is kept so the test can check that the running state
                // changes it.
                var stoppedIcon = tray.Field<System.Drawing.Icon>("_currentIcon");
                tray.Click("启动 MCP 服务");
                var running = "MCP 服务：运行中 · 端口 " + tray.Port + " · CAD 未连接";
                tray.Pump(() => tray.State == running, running);
                Assert.NotSame(stoppedIcon, tray.Field<System.Drawing.Icon>("_currentIcon"));
                tray.Pump(() => tray.HasBalloon("服务已启动"), "服务已启动 balloon");
                var pid = Tray.ServerPid();
                Assert.True(pid > 0);
                // Reads the process's /proc command line, whose arguments are NUL-separated, to
                // check that the configured port was passed.
                Assert.Contains("--port " + tray.Port, File.ReadAllText("/proc/" + pid + "/cmdline").Replace('\0', ' '));
                Assert.NotEmpty(Directory.GetFiles(Paths.LogDir, "server-*.log"));

                tray.Click("重启 MCP 服务");
                tray.Pump(() => Tray.ServerPid() > 0 && Tray.ServerPid() != pid && tray.State == running, "a new server pid");

                var second = Tray.ServerPid();
                tray.Click("停止 MCP 服务");
                tray.Pump(() => tray.State.StartsWith("MCP 服务：已停止"), "stopped state");
                // After a stop the pid file is gone, the port is free and the old process no
                // longer exists, so GetProcessById throws.
                Assert.False(File.Exists(Paths.PidPath));
                Assert.False(Tray.Listening(tray.Port));
                Assert.ThrowsAny<System.Exception>(() => Process.GetProcessById(second).HasExited.ToString());
            }
        }

        [Fact]
        public void ADeadServerIsReportedAndStartedAgainWithAutoStart()
        {
            using (var tray = WithServer(autoStart: true).Start())
            {
                tray.Pump(() => tray.State.StartsWith("MCP 服务：运行中"), "started on launch");
                var pid = Tray.ServerPid();
                // Killing the process from outside must be reported as an abnormal exit with a
                // balloon. LastError must carry the exit code and the server's last output.
                Process.GetProcessById(pid).Kill();
                tray.Pump(() => tray.HasBalloon("服务异常退出"), "crash balloon", 20);
                var error = tray.Field<ServerManager>("_server").LastError;
                Assert.Contains("退出码", error);
                Assert.Contains("listening on 127.0.0.1:" + tray.Port, error);

                // Age(31) moves the start time back so the auto-restart check runs now.
                tray.Age(31);
                tray.Pump(() => Tray.ServerPid() != pid && tray.State.StartsWith("MCP 服务：运行中"), "restarted server");
                Assert.Contains("auto-restart: MCP 服务异常退出，第 1 次自动拉起", tray.Log);
            }
        }

        [Fact]
        public void StartServerFlagStartsItOnLaunch()
        {
            // With startServer true the server is started during construction, so a pid already
            // exists when Start returns.
            using (var tray = WithServer().Start(startServer: true))
            {
                Assert.True(Tray.ServerPid() > 0);
                Assert.Contains("auto-start server on tray launch", tray.Log);
                tray.Pump(() => tray.State.StartsWith("MCP 服务：运行中"), "running");
            }
        }

        [Fact]
        public void AnInstalledWindowsServiceIsStartedAndStoppedInsteadOfNode()
        {
            using (var tray = WithServer())
            {
                Directory.CreateDirectory(Path.Combine(tray.Home, "sc"));
                // The script in the services folder runs the server on the test port, which makes
                // the tray start and stop it as a service.
                File.WriteAllText(Path.Combine(tray.Home, "sc", "elvarix-mcp.cmd"), "exec node '" + Tray.ServerScript + "' --port " + tray.Port + "\n");
                tray.Start();
                tray.Click("启动 MCP 服务");
                tray.Pump(() => tray.State.StartsWith("MCP 服务：运行中"), "service running");
                // No pid file is written, because the tray does not launch node itself here.
                Assert.False(File.Exists(Paths.PidPath));

                tray.Click("环境诊断…");
                Assert.Contains("Windows 服务 : 已安装 / 运行中", tray.Window("环境诊断"));

                tray.Click("停止 MCP 服务");
                tray.Pump(() => tray.State.StartsWith("MCP 服务：已停止"), "service stopped");
                // The port can still be in use after the state reads stopped, so the release gets
                // its own wait.
                tray.Pump(() => !Tray.Listening(tray.Port), "port released", 10);
            }
        }

        [Fact]
        public void MissingNodeOrPackageLeadsToTheInstallPrompts()
        {
            // No NodePath is set, so the click shows the missing Node.js dialog and a direct Start
            // throws TrayException.
            using (var tray = new Tray().Start())
            {
                tray.Click("启动 MCP 服务");
                Assert.Contains(tray.Dialogs, d => d.Contains("未检测到 Node.js。"));
                var ex = Assert.Throws<TrayException>(() => tray.Field<ServerManager>("_server").Start());
                Assert.StartsWith("未检测到 Node.js", ex.Message);

                // The live config object is changed, not the file, to step through each check in
                // turn.
                tray.Field<TrayConfig>("_config").NodePath = Tray.Node;
                tray.Click("启动 MCP 服务");
                Assert.Contains(tray.Dialogs, d => d.Contains("尚未安装 @lisp MCP Server。"));
                ex = Assert.Throws<TrayException>(() => tray.Field<ServerManager>("_server").Start());
                Assert.StartsWith("尚未安装 @lisp MCP Server", ex.Message);

                // NodePath now names the config file, which exists but is not a program, so
                // starting node fails with an error dialog.
                tray.Field<TrayConfig>("_config").NodePath = Paths.TrayConfigPath;
                tray.Field<TrayConfig>("_config").ServerScript = Tray.ServerScript;
                tray.Click("启动 MCP 服务");
                Assert.Contains(tray.Dialogs, d => d.StartsWith("@lisp MCP 托盘 - 启动服务失败|启动 node 失败："));
            }
        }
    }
}
