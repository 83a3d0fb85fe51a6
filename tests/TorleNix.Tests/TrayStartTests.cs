/*
 * Runs Start once on a fresh tray and checks that it writes the default port to the config, logs
 * the start banner, builds every expected menu entry, shows the icon and registers autostart.
 */
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace TorleNix.Tests
{
    public class TrayStartTests
    {
        [Fact]
        public void FirstStartWritesDefaultsLogsAndBuildsTheWholeMenu()
        {
            using (var tray = new Tray(writeConfig: false))
            {
                // Turning autostart off first means the autostart checks at the end can only pass
                // if Start turns it back on.
                AutostartHelper.SetEnabled(false);
                tray.Start();

                Assert.Contains("\"Port\":8110", File.ReadAllText(Paths.TrayConfigPath));
                Assert.Contains("---- tray start v1.12.6 ----", tray.Log);
                var texts = Tray.Items(tray.Menu.Items).Select(i => i.Text).ToList();
                foreach (var expected in new[] { "@lisp MCP 服务", "MCP 服务：", "图纸知识库", "打开 Agent Chat", "启动 MCP 服务",
                    "日志与诊断", "设置", "更新与安装", "关于 @lisp MCP…", "退出托盘", "环境诊断…", "检查更新", "安装 Node.js v22.12.0…" })
                {
                    // Ordinal prefix matching still accepts entries that have more text after the
                    // expected words.
                    Assert.Contains(texts, t => t.StartsWith(expected, System.StringComparison.Ordinal));
                }
                Assert.True(tray.Field<System.Windows.Forms.NotifyIcon>("_tray").Visible);
                Assert.True(File.Exists(Paths.AutostartDefaultPath));
                using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    // The Run command must end with a closing quote followed by the silent flag.
                    Assert.EndsWith("\" --silent", (string)run.GetValue("elvarix-mcp-tray"));
                }
            }
        }
    }
}
