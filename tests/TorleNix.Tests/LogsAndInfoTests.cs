/*
 * Tests the tray's log, file and information menu items. The first test checks that the log folder
 * goes to explorer, whose argument ends up in explorer.log under the test home. It also calls
 * FindLatestServerLog by reflection and checks that opening files through the shell reports
 * failure. The second starts the MCP server against installed package 1.0.0 and checks each line
 * of the diagnostics window, its button layout, the about dialog and the debug-panel link.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TorleNix.Tests
{
    public class LogsAndInfoTests
    {
        [Fact]
        public void LogFolderGoesToExplorerAndFilesToTheShell()
        {
            using (var tray = new Tray().Start())
            {
                tray.Click("打开日志目录");
                tray.Pump(() => File.Exists(Path.Combine(tray.Home, "explorer.log")), "explorer.exe run", 10);
                Assert.Equal(Paths.LogDir, File.ReadAllText(Path.Combine(tray.Home, "explorer.log")).Trim());

                File.WriteAllText(Path.Combine(Paths.LogDir, "server-20260101-000000.log"), "old");
                File.WriteAllText(Path.Combine(Paths.LogDir, "server-20261231-000000.log"), "new");
                // FindLatestServerLog is private and static, so it is reached by reflection; of
                // the two names it must return the one dated 20261231.
                var latest = typeof(TrayApplication).GetMethod("FindLatestServerLog", BindingFlags.NonPublic | BindingFlags.Static);
                Assert.EndsWith("server-20261231-000000.log", (string)latest.Invoke(null, null));
                // Viewing the server log and opening the config both go to the shell, which fails
                // here, so two cannot-open dialogs are expected.
                tray.Click("查看服务器日志");
                tray.Click("打开配置文件");
                Assert.Equal(2, tray.Dialogs.Count(d => d.Contains("无法打开：")));
            }
        }

        [Fact]
        public void DiagnosticsAndAboutShowTheLiveState()
        {
            using (var tray = new Tray(c => { c.NodePath = Tray.Node; c.NpmPath = Tray.Npm; }))
            {
                Tray.NpmInstall("1.0.0");
                tray.Start().Click("启动 MCP 服务");
                tray.Pump(() => tray.State.StartsWith("MCP 服务：运行中"), "running");
                tray.Pump(2);
                tray.Click("环境诊断…");
                var text = tray.Window("环境诊断");
                // Each expected line includes its padded label, so a change in label width or
                // wording breaks the match.
                foreach (var line in new[] { "托盘版本     : v1.12.6", "配置文件     : " + Paths.TrayConfigPath, "端口         : " + tray.Port,
                    "托盘自启     : 已启用", "Node.js      : " + Tray.Node, "npm          : " + Tray.Npm, "npm-cli.js   : 未检测到",
                    "@lisp/mcp    : ", "服务版本     : v1.0.0", "托盘服务状态 : 运行中", "Windows 服务 : 未安装", "健康检查     : 正常",
                    "CAD 状态     : CAD 未连接", "工具数量     : 4", "知识库地址   : http://127.0.0.1:" + tray.KbPort, "知识库环境   : 运行环境：",
                    "日志目录     : " + Paths.LogDir, "托盘日志     : " + Paths.TrayLogPath })
                {
                    Assert.Contains(line, text);
                }
                // Controls[0].Controls[2] is taken to be the output form's button panel; every
                // button in it must lie inside its client area, so none is cut off.
                var buttons = Application.OpenForms.OfType<OutputForm>().Last().Controls[0].Controls[2];
                Assert.All(buttons.Controls.Cast<Control>(), b => Assert.True(buttons.ClientRectangle.Contains(b.Bounds), b.Text + " at " + b.Bounds));

                tray.Click("关于 @lisp MCP…");
                Assert.Contains(tray.Dialogs, d => d.StartsWith("关于 @lisp MCP 托盘|") && d.Contains("服务版本：v1.0.0") && d.Contains("端口：" + tray.Port));

                tray.Click("打开调试面板");
                Assert.Contains(tray.Dialogs, d => d.Contains("无法打开链接"));
            }
        }
    }
}
