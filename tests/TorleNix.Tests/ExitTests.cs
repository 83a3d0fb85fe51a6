/*
 * Tests what exiting the tray does to the MCP server it started. Running builds a tray with Node
 * and the server script set, starts the service from the menu and waits for the running state.
 * Each test then clicks the exit item and checks the app's ThreadExit flag, the tray icon and
 * whether the server port still listens. The second test also starts a new tray on the same home,
 * which must adopt the live server but not a pid file that names another process.
 */
using System.Windows.Forms;
using Xunit;

namespace TorleNix.Tests
{
    public class ExitTests
    {
        /// <summary>
        /// StopServerOnExit decides whether exiting also ends the server; waiting on the state text
        /// means later clicks act on a server that has already reached running.
        /// </summary>
        private static Tray Running(bool stopOnExit)
        {
            var tray = new Tray(c => { c.NodePath = Tray.Node; c.ServerScript = Tray.ServerScript; c.StopServerOnExit = stopOnExit; }).Start();
            tray.Click("启动 MCP 服务");
            tray.Pump(() => tray.State.StartsWith("MCP 服务：运行中"), "running");
            return tray;
        }

        [Fact]
        public void ExitStopsTheServerWhenStopServerOnExit()
        {
            using (var tray = Running(true))
            {
                var exited = false;
                // ThreadExit firing is the sign that exit went through; a flag still false after a
                // click means the exit was held back.
                tray.App.ThreadExit += delegate { exited = true; };
                tray.Click("退出托盘");
                Assert.True(exited);
                Assert.False(tray.Field<NotifyIcon>("_tray").Visible);
                Assert.False(Tray.Listening(tray.Port));
            }
        }

        [Fact]
        public void ExitDuringATaskAsksFirstAndLeavesTheServerRunningForTheNextTray()
        {
            using (var tray = Running(false))
            {
                // Putting a DownloadJob into the private field makes the tray see a task in
                // progress, so the first exit click only shows the warning and does not exit until
                // Answer is set to Yes.
                tray.SetField("_downloadJob", new DownloadJob(Tray.Mirror + "/none", System.IO.Path.Combine(tray.Home, "none")));
                var exited = false;
                tray.App.ThreadExit += delegate { exited = true; };
                tray.Click("退出托盘");
                Assert.Contains(tray.Dialogs, d => d.Contains("正在下载/更新，退出托盘不会中断该操作。"));
                Assert.False(exited);

                tray.Answer = DialogResult.Yes;
                tray.Click("退出托盘");
                Assert.True(exited);
                // StopServerOnExit is false here, so the port stays open after exit for the next
                // tray to take over.
                Assert.True(Tray.Listening(tray.Port));

                tray.App.Dispose();
                tray.Start().Pump(() => tray.State.StartsWith("MCP 服务：运行中"), "the next tray adopts the server");
                Assert.Contains("adopted running server pid=", tray.Log);
                tray.Click("停止 MCP 服务");
                tray.Pump(() => tray.State.StartsWith("MCP 服务：已停止") && !Tray.Listening(tray.Port), "adopted server stopped");

                // The pid file now names a live sleep process that is not the server, and the new
                // tray must report stopped instead of adopting it.
                using (var other = System.Diagnostics.Process.Start("sleep", "60"))
                {
                    System.IO.File.WriteAllText(Paths.PidPath, other.Id.ToString());
                    tray.App.Dispose();
                    Assert.StartsWith("MCP 服务：已停止", tray.Start().State);
                    other.Kill();
                }
            }
        }
    }
}
