/*
 * Tests the tray's drawing knowledge-base features: the status line, the settings dialog, pip
 * install and upgrade, starting, stopping and restarting the local service, rebuild with an API
 * key, and the automatic install, upgrade and restart paths. WithPython gives the tray the Python
 * from Tray.Python for a package version, where null means the package is absent. Serve runs the
 * package's serve command on a port. Ready waits for the first environment probe, because the menu
 * items checked afterwards depend on its result. Assertions read menu texts, dialogs, balloons and
 * the tray log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TorleNix.Tests
{
    public class KnowledgeBaseTests
    {
        private static Tray WithPython(string packageVersion, Action<TrayConfig> more = null)
        {
            var python = Tray.Python(packageVersion);
            return new Tray(c => { c.PythonPath = python; if (more != null) more(c); });
        }

        /// <summary>
        /// Polls up to 100 times at 100 ms, so about 10 seconds. The process is returned whether or
        /// not it ever listened, and the caller's later assertions catch one that did not.
        /// </summary>
        private static Process Serve(int port)
        {
            var psi = new ProcessStartInfo(Tray.Python("0.1.0"), "-m elvarix_dwg_kb.cli serve --host 127.0.0.1 --port " + port + " --no-browser");
            psi.UseShellExecute = false;
            var process = Process.Start(psi);
            for (var i = 0; i < 100 && !Tray.Listening(port); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            return process;
        }

        /// <summary>The first status and Python probe run on a worker thread after the tray starts.</summary>
        private static Tray Ready(Tray tray)
        {
            // The runtime item keeps its trailing probing text until the worker thread finishes.
            tray.Pump(() => !tray.Item("运行环境：").Text.EndsWith("检测中…"), "Python probed");
            return tray;
        }

        private static string Status(Tray tray)
        {
            return tray.Item("图纸知识库：").Text;
        }

        [Fact]
        public void StatusFollowsTheServiceAndAnOutsideListenerIsStoppedOnlyWhenItIsPython()
        {
            using (var tray = WithPython("0.1.0").Start())
            {
                // Nothing listens on KbPort yet, so the status must read not connected before the
                // outside service starts.
                tray.Pump(() => Status(tray) == "图纸知识库：未连接", "未连接");
                using (var outside = Serve(tray.KbPort))
                {
                    tray.Click("重新检测连接");
                    // Re-checking queries the outside process at once; the expected text carries
                    // the version and triple count from its answer.
                    tray.Pump(() => Status(tray) == "图纸知识库：在线 · 服务 v0.1.0 · 5条三元组", "在线");

                    // Yes answers the confirmation for a service the tray did not start. The
                    // dialog text and the process exiting within 5 seconds show that the tray
                    // stopped it, because that listener is Python.
                    tray.Answer = DialogResult.Yes;
                    tray.Click("停止本地知识库服务");
                    Assert.Contains(tray.Dialogs, d => d.Contains("上的知识库不是托盘启动的"));
                    Assert.True(outside.WaitForExit(5000), string.Join(" / ", tray.Dialogs));
                    tray.Pump(() => tray.HasBalloon("知识库服务已停止"), "知识库服务已停止 balloon", 5);
                }
                // A node server that answers {} on the same port also reads as online. Stopping it
                // is refused with the message that it does not look like the service, and the
                // process must still be running afterwards.
                using (var node = Process.Start(Tray.Node, "-e \"require('http').createServer((q, s) => s.end('{}')).listen(" + tray.KbPort + ")\""))
                {
                    tray.Pump(() => Tray.Listening(tray.KbPort), "node listening", 10);
                    tray.Click("重新检测连接");
                    tray.Pump(() => Status(tray).StartsWith("图纸知识库：在线"), "node answers");
                    tray.Click("停止本地知识库服务");
                    Assert.Contains(tray.Dialogs, d => d.Contains("不像是知识库服务，已取消。"));
                    Assert.False(node.HasExited);
                    node.Kill();
                }
            }
        }

        [Fact]
        public void SettingsDialogTestsTheConnectionAndSavesTheNormalizedAddress()
        {
            // live has a real service; the second candidate address below uses another free port
            // that nothing listens on.
            var live = Tray.FreePort();
            using (var kb = Serve(live))
            using (var tray = WithPython("0.1.0").Start())
            {
                var results = new System.Collections.Generic.List<string>();
                // Runs when the settings form opens. It tries three addresses with the test
                // button, recording the result label after each, then saves an address with spaces
                // and a trailing slash so that the saved value shows the normalization.
                tray.OnDialog = form =>
                {
                    // The first TextBox is the address and the second the API key; the last Label
                    // holds the test result.
                    var boxes = form.Controls.OfType<TextBox>().ToList();
                    var label = form.Controls.OfType<Label>().Last();
                    var test = form.Controls.OfType<Button>().First(b => b.Text == "测试连接");
                    foreach (var url in new[] { "", "127.0.0.1:" + Tray.FreePort(), "http://127.0.0.1:" + live })
                    {
                        boxes[0].Text = url;
                        test.PerformClick();
                        results.Add(label.Text);
                    }
                    boxes[0].Text = " 127.0.0.1:" + live + "/ ";
                    boxes[1].Text = "secret";
                    form.Controls.OfType<Button>().First(b => b.Text == "保存").PerformClick();
                };
                tray.Click("设置地址与 API Key…");
                // An empty address, an unreachable port and the live service give these three
                // messages in order.
                Assert.Equal("请填写地址。", results[0]);
                Assert.StartsWith("不可达：", results[1]);
                Assert.Equal("连接成功：v0.1.0 · 5 三元组", results[2]);
                var saved = File.ReadAllText(Paths.TrayConfigPath);
                // The saved config has the scheme added and the spaces and trailing slash removed.
                Assert.Contains("\"DwgKbUrl\":\"http://127.0.0.1:" + live + "\"", saved);
                Assert.Contains("\"DwgKbApiKey\":\"secret\"", saved);
                tray.Pump(() => Status(tray).StartsWith("图纸知识库：在线"), "status of the new address");
                kb.Kill();
            }
        }

        [Fact]
        public void InstallAndUpgradeRunPipInATaskWindow()
        {
            // With no package installed the menu offers install. The second block starts from
            // 0.1.0 and offers upgrade to 0.2.0. pip gets up to 120 seconds each time.
            using (var tray = WithPython(null).Start())
            {
                Ready(tray).Click("安装知识库…");
                tray.Pump(() => tray.HasBalloon("知识库已安装"), "知识库已安装 balloon", 120);
                Assert.Contains("Successfully installed elvarix-dwg-kb-0.2.0", tray.Window("安装知识库（PyPI）"));
                Assert.StartsWith("运行环境：Python 3.", tray.Item("运行环境：").Text);
                Assert.EndsWith(" · 本机包 v0.2.0", tray.Item("运行环境：").Text);
            }
            using (var tray = WithPython("0.1.0").Start())
            {
                Ready(tray).Click("升级知识库（当前 v0.1.0）…");
                tray.Pump(() => tray.HasBalloon("知识库已升级"), "知识库已升级 balloon", 120);
                Assert.EndsWith(" · 本机包 v0.2.0", tray.Item("运行环境：").Text);
            }
        }

        [Fact]
        public void LocalServiceStartsStopsAndRestartsFromTheMenu()
        {
            using (var tray = WithPython("0.1.0").Start())
            {
                Ready(tray).Click("启动本地知识库服务");
                // Starting writes the pid file that ReadPid reads back, and the service's output
                // goes to dwgkb-*.log files in the log directory.
                var pid = DwgKbServer.ReadPid();
                Assert.True(pid > 0);
                Assert.NotEmpty(Directory.GetFiles(Paths.LogDir, "dwgkb-*.log"));
                tray.Pump(() => Status(tray).StartsWith("图纸知识库：在线 · 服务 v0.1.0"), "在线");

                // Restart must give a new pid. Listening is awaited because the new process may
                // not have bound the port yet.
                tray.Click("重启本地知识库服务");
                var second = DwgKbServer.ReadPid();
                Assert.NotEqual(pid, second);
                tray.Pump(() => Tray.Listening(tray.KbPort), "restarted service listening", 20);

                tray.Click("停止本地知识库服务");
                // After stop, ReadPid gives 0 and the old process is gone, so GetProcessById
                // throws.
                Assert.Equal(0, DwgKbServer.ReadPid());
                Assert.ThrowsAny<Exception>(() => Process.GetProcessById(second).HasExited.ToString());

                using (var other = Process.Start("sleep", "60"))
                {
                    // A pid file naming an unrelated sleep process: the status goes to not
                    // connected, start stays enabled, and Stop succeeds without killing that
                    // process.
                    File.WriteAllText(Paths.DwgKbPidPath, other.Id.ToString());
                    tray.Pump(() => Status(tray) == "图纸知识库：未连接", "未连接");
                    Assert.True(tray.Item("启动本地知识库服务").Enabled, "a stale pid file naming another program counts as the service");
                    string error;
                    Assert.True(DwgKbServer.Stop(out error));
                    Assert.False(other.HasExited);
                    other.Kill();
                }
            }
        }

        [Fact]
        public void RebuildSendsTheApiKey()
        {
            // Set for the whole process, so the service the tray starts inherits the key; finally
            // clears it so other tests run without it.
            Environment.SetEnvironmentVariable("DWG_KB_API_KEY", "secret");
            try
            {
                using (var tray = WithPython("0.1.0", c => c.DwgKbApiKey = "secret").Start())
                {
                    tray.Answer = DialogResult.Yes;
                    Ready(tray).Click("启动本地知识库服务");
                    tray.Pump(() => Status(tray).StartsWith("图纸知识库：在线"), "在线");
                    tray.Click("重建索引…");
                    tray.Pump(() => tray.HasBalloon("知识库重建已提交"), "rebuild accepted");

                    // Changing only the tray's config key makes the next rebuild send a key that
                    // the service rejects, which shows up as a failure balloon containing 401.
                    tray.Field<TrayConfig>("_config").DwgKbApiKey = "wrong";
                    tray.Click("重建索引…");
                    tray.Pump(() => tray.HasBalloon("知识库重建失败"), "rebuild refused");
                    Assert.Contains(tray.Balloons, b => b.StartsWith("知识库重建失败|") && b.Contains("401"));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("DWG_KB_API_KEY", null);
            }
        }

        [Fact]
        public void AutoStartWithNothingInstalledInstallsPythonThenThePackageThenStartsTheService()
        {
            // With only Node set, AutoInstall and DwgKbAutoStart must install Python under
            // PythonDir, then package 0.2.0, then start the service, all without a single dialog
            // and within 180 seconds.
            using (var tray = new Tray(c => { c.AutoInstall = true; c.DwgKbAutoStart = true; c.NodePath = Tray.Node; c.ServerScript = Tray.ServerScript; }).Start())
            {
                tray.Pump(() => DwgKbServer.IsRunning() && Tray.Listening(tray.KbPort), "service started", 180);
                Assert.True(File.Exists(Path.Combine(Paths.PythonDir, "python.exe")));
                Assert.Contains("dwg-kb auto: 安装完成 0.2.0", tray.Log);
                Assert.Empty(tray.Dialogs);
            }
        }

        [Fact]
        public void AutoUpgradeRestartsTheServiceOnTheNewVersionAndADeadServiceIsStartedAgain()
        {
            using (var tray = WithPython("0.1.0", c => { c.DwgKbAutoStart = true; c.DwgKbAutoUpgrade = true; }).Start())
            {
                // Age(31) lets the auto-upgrade check come due. The log must then show the upgrade
                // from 0.1.0 to 0.2.0 and the first restart that applies it.
                tray.Age(31);
                tray.Pump(() => tray.Log.Contains("dwg-kb auto-upgrade: 0.1.0 -> 0.2.0"), "auto-upgrade", 120);
                tray.Pump(() => Status(tray).StartsWith("图纸知识库：在线 · 服务 v0.2.0"), "service on 0.2.0", 120);
                Assert.Contains("落后于本机 v0.2.0，第 1 次自动重启以应用新版本", tray.Log);

                var pid = DwgKbServer.ReadPid();
                // Killing the service leaves a stale pid. After Age(91) the tray must start a new
                // process with a different pid and log its first automatic restart.
                Process.GetProcessById(pid).Kill();
                tray.Age(91);
                tray.Pump(() => DwgKbServer.ReadPid() != pid && DwgKbServer.IsRunning(), "service started again", 30);
                Assert.Contains("dwg-kb: 服务未运行，自动拉起（第 1 次", tray.Log);
            }
        }
    }
}
