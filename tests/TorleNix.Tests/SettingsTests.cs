/*
 * Checks that each menu toggle updates both its check mark and the saved config JSON. It also
 * checks that reloading the config restarts a running server on a changed port, and that an
 * unparsable file falls back to defaults without being overwritten.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace TorleNix.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void EachSettingFlipsItsCheckMarkAndIsSaved()
        {
            using (var tray = new Tray().Start())
            {
                // Autostart is expected to be on here. It is flipped twice so it ends as it began,
                // and Dispose also restores the value seen before the test.
                Assert.True(tray.Item("随 Windows 启动托盘").Checked);
                tray.Click("随 Windows 启动托盘");
                Assert.False(AutostartHelper.IsEnabled());
                Assert.False(tray.Item("随 Windows 启动托盘").Checked);
                tray.Click("随 Windows 启动托盘");
                Assert.True(AutostartHelper.IsEnabled());

                // Each pair holds a menu item's text and the JSON key that the item writes.
                var settings = new[]
                {
                    new[] { "启动托盘时自动启动 MCP", "AutoStartServer" },
                    new[] { "启动时自动补齐运行环境", "AutoInstall" },
                    new[] { "自动升级 @lisp/mcp", "AutoUpgrade" },
                    new[] { "随托盘自动启动", "DwgKbAutoStart" },
                    new[] { "自动检查新版本", "DwgKbAutoUpgrade" },
                };
                foreach (var setting in settings)
                {
                    tray.Click(setting[0]);
                    Assert.True(tray.Item(setting[0]).Checked, setting[0]);
                    Assert.Contains("\"" + setting[1] + "\":true", File.ReadAllText(Paths.TrayConfigPath));
                    tray.Click(setting[0]);
                    Assert.False(tray.Item(setting[0]).Checked, setting[0]);
                    Assert.Contains("\"" + setting[1] + "\":false", File.ReadAllText(Paths.TrayConfigPath));
                }
                // One second of pumping lets the balloons raised by the toggles appear before they
                // are checked.
                tray.Pump(1);
                foreach (var title in new[] { "开机自启", "自动补齐运行环境", "定时自动检查并升级", "尚未安装知识库" })
                {
                    Assert.True(tray.HasBalloon(title), title + " in " + string.Join(" / ", tray.Balloons));
                }
            }
        }

        [Fact]
        public void ReloadMovesARunningServerToTheNewPortAndABrokenFileGivesTheDefaults()
        {
            using (var tray = new Tray(c => { c.NodePath = Tray.Node; c.ServerScript = Tray.ServerScript; }).Start())
            {
                tray.Click("启动 MCP 服务");
                tray.Pump(() => tray.State.StartsWith("MCP 服务：运行中"), "running");
                var port = Tray.FreePort();
                // Only the file changes: its serialized Port value is replaced with a new free
                // port.
                File.WriteAllText(Paths.TrayConfigPath, File.ReadAllText(Paths.TrayConfigPath).Replace("\"Port\":" + tray.Port, "\"Port\":" + port));
                tray.Click("重新加载配置");
                tray.Pump(() => tray.State == "MCP 服务：运行中 · 端口 " + port + " · CAD 未连接", "running on the new port");
                Assert.False(Tray.Listening(tray.Port));
                Assert.Contains("配置已重新加载|端口：" + port + "（服务已重启）", tray.Balloons);

                tray.Click("停止 MCP 服务");
                tray.Pump(() => tray.State.StartsWith("MCP 服务：已停止"), "stopped");
                File.WriteAllText(Paths.TrayConfigPath, "{broken");
                tray.Click("重新加载配置");
                // A broken file loads as defaults, with port 8110, and is left on disk unchanged.
                Assert.Equal(8110, tray.Field<TrayConfig>("_config").Port);
                Assert.Contains("读取托盘配置失败，使用默认值", tray.Log);
                Assert.Equal("{broken", File.ReadAllText(Paths.TrayConfigPath));
            }
        }
    }
}
