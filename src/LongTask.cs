/*
 * Collects the output of one background process in memory and in a log file, so a UI timer can
 * show it incrementally. The process is either started here through Attach, with the caller's
 * output handlers feeding AppendLine, or tracked through AttachElevated, where its output is read
 * from a separate log file after it exits. The UI calls Drain for new text and Poll until it
 * returns true. Poll records the exit code and closes the log writer. One lock guards the shared
 * state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace TorleNix
{
    /// <summary>Runs a background process and accumulates its output for polling by the UI.</summary>
    internal sealed class LongTask : IDisposable
    {
        private readonly object _sync = new object();
        private readonly StringBuilder _all = new StringBuilder();
        private StreamWriter _writer;
        private Process _process;
        /// <summary>
        /// Index into _all up to which Drain has already returned text.
        /// </summary>
        private int _drainPosition;
        private bool _finished;
        /// <summary>
        /// Stays -1 until Poll reads a real exit code. It remains -1 when the process could not be
        /// started or its code could not be read.
        /// </summary>
        private int _exitCode = -1;
        private readonly string _logFile;
        private string _elevatedLog;

        /// <summary>
        /// A failure to open the log is only written to the app log. The task still runs with
        /// in-memory output, and _writer stays null.
        /// </summary>
        public LongTask(string title, string logFile)
        {
            Title = title;
            _logFile = logFile;
            try
            {
                var dir = Path.GetDirectoryName(logFile);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                var stream = new FileStream(logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                _writer = new StreamWriter(stream, new UTF8Encoding(false));
                _writer.AutoFlush = true;
            }
            catch (Exception ex)
            {
                AppLog.Write("打开任务日志失败: " + ex.Message);
            }
        }

        public string Title { get; private set; }
        public string LogFile { get { return _logFile; } }
        public bool Finished { get { lock (_sync) { return _finished; } } }
        public int ExitCode { get { lock (_sync) { return _exitCode; } } }

        public string Output
        {
            get
            {
                lock (_sync)
                {
                    return _all.ToString();
                }
            }
        }

        /// <summary>
        /// The process must already be configured with redirected output and error streams and with
        /// data handlers. This method starts it and begins the asynchronous reads. A start failure
        /// marks the task finished with exit code -1 at once.
        /// </summary>
        public void Attach(Process process)
        {
            _process = process;
            try
            {
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                AppendLine("[error] " + ex.Message);
                lock (_sync)
                {
                    _finished = true;
                    _exitCode = -1;
                    CloseWriter();
                }
            }
        }

        /// <summary>Track a UAC-elevated process that runs elsewhere; its real output is appended from a file afterwards.</summary>
        public void AttachElevated(Process process, string elevatedLog)
        {
            _process = process;
            _elevatedLog = elevatedLog;
            // A null process means the elevated launch did not happen. The task is finished at
            // once with -1, and Poll returns true on its next call.
            if (process == null)
            {
                lock (_sync)
                {
                    _finished = true;
                    _exitCode = -1;
                }
            }
        }

        /// <summary>Thread-safe append, used by process output events.</summary>
        public void AppendLine(string line)
        {
            lock (_sync)
            {
                // Memory holds roughly 4,000,000 characters at most. Past that point, lines still
                // go to the log file but no longer reach Output or Drain.
                if (_all.Length < 4000000)
                {
                    _all.AppendLine(line);
                }
                if (_writer != null)
                {
                    try
                    {
                        _writer.WriteLine(line);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>Returns text appended since the last drain (call from UI thread).</summary>
        public string Drain()
        {
            lock (_sync)
            {
                // Example: with 120 characters buffered and 100 already drained, this returns the
                // last 20 and moves the position to 120. A second call then returns an empty
                // string.
                if (_drainPosition >= _all.Length)
                {
                    return "";
                }
                var chunk = _all.ToString(_drainPosition, _all.Length - _drainPosition);
                _drainPosition = _all.Length;
                return chunk;
            }
        }

        /// <summary>
        /// Returns true once the task is finished. It returns false while the process runs or
        /// before any process is attached. On the first call after exit it waits for output, reads
        /// the exit code, appends any elevated log, then marks the task finished and closes the
        /// writer.
        /// </summary>
        public bool Poll()
        {
            lock (_sync)
            {
                if (_finished)
                {
                    return true;
                }
            }
            var process = _process;
            if (process == null)
            {
                return false;
            }

            bool exited;
            try
            {
                exited = process.HasExited;
            }
            catch
            {
                // An exception from HasExited is treated as exit, so polling still comes to an
                // end.
                exited = true;
            }
            if (!exited)
            {
                return false;
            }

            try
            {
                // Only the wait without a timeout also waits for the asynchronous output readers to end.
                if (process.WaitForExit(2000))
                {
                    process.WaitForExit();
                }
            }
            catch
            {
            }
            int code = -1;
            try
            {
                code = process.ExitCode;
            }
            catch
            {
            }

            // The elevated log is appended before _finished is set, so a caller that sees Finished
            // can Drain the complete text.
            if (!string.IsNullOrEmpty(_elevatedLog))
            {
                try
                {
                    if (File.Exists(_elevatedLog))
                    {
                        AppendLine(File.ReadAllText(_elevatedLog, Encoding.UTF8));
                    }
                }
                catch (Exception ex)
                {
                    AppendLine("[error] 读取安装日志失败: " + ex.Message);
                }
            }

            lock (_sync)
            {
                _exitCode = code;
                _finished = true;
                CloseWriter();
            }
            return true;
        }

        /// <summary>
        /// Callers hold _sync, because AppendLine writes to _writer under the same lock.
        /// </summary>
        private void CloseWriter()
        {
            if (_writer != null)
            {
                try
                {
                    _writer.Dispose();
                }
                catch
                {
                }
                _writer = null;
            }
        }

        /// <summary>
        /// Closing the writer under the lock keeps AppendLine from writing to a disposed stream.
        /// The process object is released but not killed.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                CloseWriter();
            }
            if (_process != null)
            {
                try
                {
                    _process.Dispose();
                }
                catch
                {
                }
                _process = null;
            }
        }
    }
}
