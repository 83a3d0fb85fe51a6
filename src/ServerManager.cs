/*
 * Runs the MCP server's lifecycle. Start prefers an installed Windows service; otherwise it
 * launches node with the detected script, a port and an optional config file, writes both output
 * streams to a per-start log, and records the pid. Refresh turns process liveness, service status
 * and each health snapshot into a ServerState and records an unexpected exit once. StopSync,
 * StopAsync and RestartAsync stop the service or kill node, and the constructor's Adopt reattaches
 * to a node process left running earlier. Shared fields are guarded by _sync, except _stopping,
 * which is read without it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace TorleNix
{
    /// <summary>
    /// Starts, stops and watches the local MCP server: a hidden node process of the tray's own, or
    /// the "elvarix-mcp" Windows service when that is installed.
    /// </summary>
    internal sealed class ServerManager : IDisposable
    {
        /// <summary>
        /// Guards _process, the log fields and the state flags. Refresh only tries to take it,
        /// while Start, StopSync, Dispose and Fail wait for it.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>The tray edits this object in place, so every start reads the current settings.</summary>
        private readonly TrayConfig _config;
        private Process _process;
        private StreamWriter _log;
        private string _logPath;
        /// <summary>
        /// Volatile because Refresh reads it even when it cannot take the lock, and StopAsync sets
        /// it before the stop begins.
        /// </summary>
        private volatile bool _stopping;
        /// <summary>
        /// Set by a stop and cleared by Start. An exit while it is set is not reported as a crash.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// Keeps one crash from being logged again on later refreshes, and makes Refresh show Error
        /// rather than Stopped.
        /// </summary>
        private bool _failed;
        /// <summary>
        /// The latest snapshot passed to Refresh, copied into _staleHealth when a stop begins.
        /// </summary>
        private HealthSnapshot _lastHealth;
        /// <summary>The snapshot seen when the server went away; it no longer proves the server runs.</summary>
        private HealthSnapshot _staleHealth;

        public ServerManager(TrayConfig config)
        {
            _config = config;
            State = ServerState.Stopped;
            // Adopt runs before any Refresh, so a server still running from an earlier tray is
            // treated as this tray's own process.
            Adopt();
        }

        public ServerState State { get; private set; }
        public string LastError { get; private set; }

        public ServerState Refresh(HealthSnapshot health)
        {
            // A stop or start holding the lock is not waited for: the UI thread keeps the last state.
            if (!Monitor.TryEnter(_sync))
            {
                return _stopping ? ServerState.Stopping : State;
            }
            try
            {
                _lastHealth = health;
                var alive = IsAlive(_process);
                // Only the first refresh after an unrequested exit records the report. The health
                // object of that moment is marked stale.
                if (_process != null && !alive && !_stopRequested && !_failed)
                {
                    _failed = true;
                    _staleHealth = health;
                    LastError = ExitReport(_process);
                    AppLog.Write("MCP 服务异常退出: " + LastError);
                }

                if (_stopping)
                {
                    State = ServerState.Stopping;
                }
                else if (health != null && health.Ok && !ReferenceEquals(health, _staleHealth))
                {
                    State = ServerState.Running;
                }
                else if (alive || (_process == null && ServiceHelper.IsRunning()))
                {
                    State = ServerState.Starting;
                }
                else
                {
                    State = _failed ? ServerState.Error : ServerState.Stopped;
                }
                return State;
            }
            finally
            {
                Monitor.Exit(_sync);
            }
        }

        /// <summary>Throws TrayException with a readable message when the server cannot start.</summary>
        public void Start()
        {
            lock (_sync)
            {
                // A live own process makes Start a no-op, even if settings changed since.
                if (IsAlive(_process))
                {
                    return;
                }
                bool installed;
                bool running;
                ServiceHelper.Query(out installed, out running, true);
                // With the service installed, the node path is skipped entirely. A service that is
                // already running just clears the error state.
                if (installed)
                {
                    if (!running)
                    {
                        var error = ServiceHelper.Control("start");
                        if (error != null)
                        {
                            throw new TrayException(error);
                        }
                    }
                    Reset();
                    AppLog.Write("已启动 Windows 服务 " + ServiceHelper.ServiceName);
                    return;
                }

                // Forced so that a freshly installed Node or package is seen.
                var info = ServerLocator.Resolve(_config, true);
                if (string.IsNullOrEmpty(info.NodePath))
                {
                    throw new TrayException("未检测到 Node.js。请先通过托盘菜单「更新与安装 → 安装 Node.js」安装，或在 tray.json 里设置 NodePath。");
                }
                if (!info.IsInstalled)
                {
                    throw new TrayException("尚未安装 @lisp MCP Server（" + ServerLocator.PackageName + "）。请先通过托盘菜单「更新与安装 → 下载并安装 @lisp MCP Server」安装。");
                }

                // Example: script C:\x\cli.js, port 3000 and no config file give "C:\x\cli.js"
                // --port 3000.
                var args = ProcessRunner.Quote(info.ScriptPath) + " --port " + _config.Port;
                if (!string.IsNullOrEmpty(_config.ConfigFile))
                {
                    args += " --config " + ProcessRunner.Quote(_config.ConfigFile);
                }
                CloseLog();
                Directory.CreateDirectory(Paths.LogDir);
                _logPath = Path.Combine(Paths.LogDir, "server-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                // FileShare.ReadWrite lets ExitReport read the file while this writer holds it,
                // and AutoFlush keeps that tail current.
                _log = new StreamWriter(new FileStream(_logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));
                _log.AutoFlush = true;
                // The handler captures this start's writer rather than the field, so replacing
                // _log later does not redirect it. Locking the writer pairs with CloseLog's lock,
                // and writes after disposal throw and are ignored.
                var log = _log;
                DataReceivedEventHandler handler = delegate(object sender, DataReceivedEventArgs e)
                {
                    if (e.Data == null)
                    {
                        return;
                    }
                    try
                    {
                        lock (log)
                        {
                            log.WriteLine(e.Data);
                        }
                    }
                    catch
                    {
                        // 日志已关闭
                    }
                };
                // One handler serves both stdout and stderr, so their lines interleave in one
                // file.
                var process = ProcessRunner.Create(info.NodePath, args, Encoding.UTF8, null, handler, handler);
                try
                {
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                }
                catch (Exception ex)
                {
                    process.Dispose();
                    throw new TrayException("启动 node 失败：" + ex.Message);
                }
                // The old Process object is released only after the new one has started, so a
                // failed start leaves _process as it was.
                if (_process != null)
                {
                    _process.Dispose();
                }
                _process = process;
                Reset();
                Directory.CreateDirectory(Paths.DataDir);
                // Adopt reads this pid file when the next tray starts.
                File.WriteAllText(Paths.PidPath, process.Id.ToString(), new UTF8Encoding(false));
                AppLog.Write("server started pid=" + process.Id + " node=" + info.NodePath + " " + args + " log=" + _logPath);
            }
        }

        public void StopAsync()
        {
            // Setting the flag before queuing makes Refresh report Stopping at once, even while
            // StopSync waits for the lock.
            _stopping = true;
            ThreadPool.QueueUserWorkItem(delegate { StopSync(); });
        }

        public void RestartAsync()
        {
            _stopping = true;
            // The stop and the start run in sequence on one pool thread. A failed start becomes
            // the Error state instead of an exception.
            ThreadPool.QueueUserWorkItem(delegate
            {
                StopSync();
                try
                {
                    Start();
                }
                catch (Exception ex)
                {
                    Fail("重启失败：" + ex.Message);
                }
            });
        }

        /// <summary>Blocks until the service or the tray's own process has stopped.</summary>
        public void StopSync()
        {
            _stopping = true;
            try
            {
                lock (_sync)
                {
                    _stopRequested = true;
                    _failed = false;
                    // The snapshot from before the stop is marked stale, so Refresh will not
                    // report Running from it.
                    _staleHealth = _lastHealth;
                    // Without an own process, a running service is stopped instead. This path
                    // returns before the log is closed or the pid file is deleted.
                    if (_process == null && ServiceHelper.IsRunning())
                    {
                        var error = ServiceHelper.Control("stop");
                        if (error != null)
                        {
                            _failed = true;
                            LastError = error;
                        }
                        return;
                    }
                    if (_process != null)
                    {
                        if (IsAlive(_process))
                        {
                            // Kill is followed by a wait of up to 10 seconds, and the object is
                            // disposed either way.
                            _process.Kill();
                            _process.WaitForExit(10000);
                        }
                        AppLog.Write("server stopped pid=" + _process.Id);
                        _process.Dispose();
                        _process = null;
                    }
                    CloseLog();
                    try { File.Delete(Paths.PidPath); } catch { }
                }
            }
            catch (Exception ex)
            {
                // Fail takes the lock itself; this catch sits outside the locked block.
                Fail("停止失败：" + ex.Message);
            }
            finally
            {
                // Cleared on every path, so a failed stop does not leave Refresh stuck on
                // Stopping.
                _stopping = false;
            }
        }

        /// <summary>Releases handles only: the server keeps running.</summary>
        public void Dispose()
        {
            // No Kill happens here, so the pid file also stays for Adopt.
            lock (_sync)
            {
                if (_process != null)
                {
                    _process.Dispose();
                    _process = null;
                }
                CloseLog();
            }
        }

        /// <summary>A server that an earlier tray started and left running is watched again.</summary>
        private void Adopt()
        {
            try
            {
                int pid;
                if (File.Exists(Paths.PidPath) && int.TryParse(File.ReadAllText(Paths.PidPath).Trim(), out pid))
                {
                    var process = Process.GetProcessById(pid);
                    // The name check keeps a reused pid belonging to another program from being
                    // taken for the server.
                    if (!process.HasExited && process.ProcessName.Equals("node", StringComparison.OrdinalIgnoreCase))
                    {
                        _process = process;
                        AppLog.Write("adopted running server pid=" + pid);
                        return;
                    }
                }
            }
            catch
            {
                // 进程已不存在
            }
            // Reached only when nothing was adopted, so a leftover pid file is removed.
            try { File.Delete(Paths.PidPath); } catch { }
        }

        private void Reset()
        {
            // Clears the stop and crash markers and the message after a successful start.
            _stopRequested = false;
            _failed = false;
            LastError = null;
        }

        private void Fail(string message)
        {
            // Called from pool threads outside the lock, so it takes the lock for the two fields
            // it changes.
            lock (_sync)
            {
                _failed = true;
                LastError = message;
            }
            AppLog.Write("MCP 服务" + message);
        }

        /// <summary>The exit code (when known) and the last lines of the server log.</summary>
        private string ExitReport(Process process)
        {
            var text = "MCP 服务已退出";
            try
            {
                text += "（退出码 " + process.ExitCode + "）";
            }
            catch
            {
                // 非本进程启动，无法读取退出码
            }
            try
            {
                if (_logPath != null && File.Exists(_logPath))
                {
                    using (var reader = new StreamReader(new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8))
                    {
                        var lines = reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        var start = Math.Max(0, lines.Length - 5);
                        text += "\r\n" + string.Join("\r\n", lines, start, lines.Length - start);
                    }
                }
            }
            catch
            {
                // 日志不可读
            }
            return text.Trim();
        }

        private void CloseLog()
        {
            if (_log != null)
            {
                try
                {
                    // Locking the writer keeps a handler from writing while it is disposed.
                    lock (_log)
                    {
                        _log.Dispose();
                    }
                }
                catch
                {
                }
                _log = null;
            }
        }

        private static bool IsAlive(Process process)
        {
            try
            {
                // A process whose state cannot be read counts as not alive.
                return process != null && !process.HasExited;
            }
            catch
            {
                return false;
            }
        }
    }
}
