/*
 * Entry point of the tray program. It reads the command-line switches, starts the log, admits one
 * instance per session through a named mutex, lets TraySelfUpdate hand over to another copy, and
 * then runs the TrayApplication message loop. Every message box here is skipped in silent mode.
 * The two static flags are set before anything else runs, so later code can read them.
 */
using System;
using System.Net;
using System.Web;
using System.Web.Script.Serialization;
using System.Threading;
using System.Windows.Forms;

namespace TorleNix
{
    internal static class Program
    {
        internal const string AppVersion = BuildInfo.TrayVersion;
        /// <summary>
        /// The "Local\" prefix scopes the mutex to the current logon session, so each signed-in
        /// user can run one tray.
        /// </summary>
        private const string MutexName = "Local\\elvarix-mcp-tray";
        internal static bool SilentMode;
        internal static bool StartServerRequested;

        [STAThread]
        private static void Main(string[] args)
        {
            var silent = false;
            // Switches are matched case-insensitively; unknown arguments are ignored.
            foreach (var arg in args)
            {
                if (string.Equals(arg, "--silent", StringComparison.OrdinalIgnoreCase))
                {
                    silent = true;
                    continue;
                }
                if (string.Equals(arg, "--start-server", StringComparison.OrdinalIgnoreCase))
                {
                    StartServerRequested = true;
                }
            }

            SilentMode = silent;
            // The log starts before the mutex check, so a second instance that exits at once still
            // writes its start line and may rotate the log.
            AppLog.Init();
            try
            {
                // The OR adds TLS 1.2 to whatever protocols are already enabled; a runtime that
                // rejects the value throws, and that is ignored.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch
            {
                // 旧系统忽略
            }

            bool createdNew;
            // The mutex is requested as initially owned; createdNew is false when another process
            // already holds the name. It stays held until the using block disposes it.
            using (var mutex = new Mutex(true, MutexName, out createdNew))
            {
                if (!createdNew)
                {
                    if (!silent)
                    {
                        MessageBox.Show(
                            "@lisp MCP 托盘已经在运行，请查看任务栏通知区域。",
                            "@lisp MCP 托盘",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                string selfUpdateDetail;
                // When relocation reports true, this process logs the detail and returns without
                // running the tray; disposing the using block releases the mutex.
                if (TraySelfUpdate.TryRelocate(out selfUpdateDetail))
                {
                    AppLog.Write("tray-selfupdate: " + selfUpdateDetail);
                    return;
                }
                if (!string.IsNullOrEmpty(selfUpdateDetail))
                {
                    AppLog.Write("tray-selfupdate: 跳过自迁移：" + selfUpdateDetail);
                }

                // The handlers are registered after the relocation check, so they cover only the
                // tray run itself.
                Application.ThreadException += (sender, e) =>
                {
                    AppLog.Write("ThreadException: " + (e.Exception == null ? "" : e.Exception.ToString()));
                    if (!silent)
                    {
                        MessageBox.Show(
                            e.Exception.Message,
                            "@lisp MCP 托盘 - 错误",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }
                };
                // Errors outside the UI thread are only logged; no message box is shown.
                AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                    AppLog.Write("UnhandledException: " + (e.ExceptionObject == null ? "" : e.ExceptionObject.ToString()));

                try
                {
                    // Passes the silent and start-server switches to the tray application.
                    using (var context = new TrayApplication(silent, StartServerRequested))
                    {
                        Application.Run(context);
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Write("fatal: " + (ex == null ? "" : ex.ToString()));
                    if (!silent)
                    {
                        MessageBox.Show(
                            ex.Message,
                            "@lisp MCP 托盘 - 启动失败",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }
                }

                // Keeps the mutex object reachable until the message loop has ended.
                GC.KeepAlive(mutex);
            }
        }
    }
}
