/*
 * Controls a local knowledge-base server that runs as a Python child process. It derives the port
 * and bind address from a URL, starts the server with its output logged to a timestamped file, and
 * stops it again. The PID file under Paths is the shared state: Start writes it, ReadPid and
 * IsRunning read it, and both stop paths delete it. A listener started some other way is found by
 * parsing netstat output. It is killed only when its process name looks like Python or the
 * package, so an unrelated program on the port is left running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TorleNix
{
    /// <summary>Manages the local DWG-KB admin server process.</summary>
    internal static class DwgKbServer
    {
        private static Process _process;

        /// <summary>
        /// True only for an absolute URL whose host is localhost (in any case) or a loopback
        /// literal; the IPv6 form is accepted with or without brackets. Unparsable input yields
        /// false.
        /// </summary>
        public static bool IsLocalUrl(string url)
        {
            try
            {
                Uri uri;
                if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                {
                    return false;
                }
                var host = uri.Host ?? "";
                return host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                       host == "127.0.0.1" || host == "::1" || host == "[::1]";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uri fills in a scheme's default port, so an http URL without an explicit port still
        /// returns 80. The fallback applies only when parsing fails or the scheme has no known
        /// port, in which case Port is -1.
        /// </summary>
        public static int PortOf(string url, int fallback)
        {
            try
            {
                Uri uri;
                if (Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Port > 0)
                {
                    return uri.Port;
                }
            }
            catch
            {
            }
            return fallback;
        }

        /// <summary>
        /// A local URL binds the server to loopback only. Any other host binds all interfaces.
        /// </summary>
        public static string BindHost(string url)
        {
            return IsLocalUrl(url) ? "127.0.0.1" : "0.0.0.0";
        }

        /// <summary>
        /// Probes only the IPv4 loopback address and gives up after 800 ms. A refused connection
        /// makes EndConnect throw, which also yields false.
        /// </summary>
        public static bool IsPortListening(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    var async = client.BeginConnect("127.0.0.1", port, null, null);
                    if (!async.AsyncWaitHandle.WaitOne(800))
                    {
                        return false;
                    }
                    client.EndConnect(async);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 0 when the PID file is missing, unreadable or not an integer. Callers treat 0 as
        /// meaning no recorded server.
        /// </summary>
        public static int ReadPid()
        {
            var path = Paths.DwgKbPidPath;
            try
            {
                if (!File.Exists(path))
                {
                    return 0;
                }
                int pid;
                return int.TryParse(File.ReadAllText(path).Trim(), out pid) ? pid : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// The name check keeps a recorded PID that has been reused by an unrelated process from
        /// counting as the server.
        /// </summary>
        public static bool IsRunning()
        {
            var pid = ReadPid();
            if (pid <= 0)
            {
                return false;
            }
            try
            {
                var process = Process.GetProcessById(pid);
                return !process.HasExited && IsKnowledgeBaseProcess(process.ProcessName);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Which process is listening on this port (PID + image name), 0 if none/unknown.</summary>
        public static int FindListener(int port, out string imageName)
        {
            imageName = null;
            int exit;
            // -ano prints PID in the last column; process names come from the process table.
            var output = ProcessRunner.Run("netstat.exe", "-ano", 6000, out exit, Encoding.Default);
            // A failed or empty netstat run is treated as no listener.
            if (exit != 0 || string.IsNullOrEmpty(output))
            {
                return 0;
            }
            foreach (var raw in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = raw.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Rows read Proto, Local, Foreign, State, PID. UDP rows, short rows and TCP rows
                // not in a listening state are skipped.
                if (parts.Length < 5 || !parts[0].Equals("TCP", StringComparison.OrdinalIgnoreCase) ||
                    parts[3].IndexOf("LISTEN", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                var local = parts[1];
                // The port always follows the final colon, so LastIndexOf also works for bracketed
                // IPv6 local addresses.
                var colon = local.LastIndexOf(':');
                int p;
                if (colon <= 0 || !int.TryParse(local.Substring(colon + 1), out p) || p != port)
                {
                    continue;
                }
                int pid;
                if (!int.TryParse(parts[4], out pid))
                {
                    continue;
                }
                try
                {
                    imageName = Process.GetProcessById(pid).ProcessName;
                }
                catch
                {
                    imageName = null;
                }
                // The first matching row wins. Its PID is returned even when the process name
                // could not be read, in which case imageName stays null.
                return pid;
            }
            return 0;
        }

        /// <summary>
        /// Compares the process name, which has no .exe suffix, case-insensitively. It accepts an
        /// exact python, pythonw or python3, or any name containing the package name in dashed or
        /// underscored form. Example: 'Python' becomes 'python' and matches, while 'python3.12'
        /// does not.
        /// </summary>
        public static bool IsKnowledgeBaseProcess(string imageName)
        {
            if (string.IsNullOrEmpty(imageName))
            {
                return false;
            }
            var lower = imageName.ToLowerInvariant();
            return lower == "python" || lower == "pythonw" || lower == "python3" ||
                   lower.IndexOf("elvarix-dwg-kb", StringComparison.Ordinal) >= 0 ||
                   lower.IndexOf("elvarix_dwg_kb", StringComparison.Ordinal) >= 0;
        }

        /// <summary>Stop a knowledge-base listener on this port that the tray did not start.</summary>
        public static bool StopListener(int port, out string error)
        {
            error = null;
            string image;
            var pid = FindListener(port, out image);
            if (pid <= 0)
            {
                error = "端口 " + port + " 上没有找到监听进程。";
                return false;
            }
            // A null image name also fails this check, so a listener whose process could not be
            // inspected is never killed.
            if (!IsKnowledgeBaseProcess(image))
            {
                error = "端口 " + port + " 被 " + (image ?? "未知进程") + "（PID " + pid + "）占用，不像是知识库服务，已取消。";
                return false;
            }
            try
            {
                var process = Process.GetProcessById(pid);
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            catch (Exception ex)
            {
                error = "停止 PID " + pid + " 失败：" + ex.Message + "\r\n如果它由 Windows 服务/系统服务启动，请用服务管理器停止。";
                return false;
            }
            // Waits for the port to close with up to 30 probes and 100 ms sleeps between them.
            // Each probe can itself take up to 800 ms, and true is returned even if the port still
            // answers afterwards.
            for (int i = 0; i < 30 && IsPortListening(port); i++)
            {
                Thread.Sleep(100);
            }
            try
            {
                // Any PID file is removed as well, since a recorded server is no longer valid once
                // the listener is gone.
                File.Delete(Paths.DwgKbPidPath);
            }
            catch
            {
            }
            AppLog.Write("dwg-kb: stopped external listener pid=" + pid + " port=" + port);
            return true;
        }

        /// <summary>
        /// Launches the server module with the chosen Python, starts asynchronous reads of both
        /// output streams into a log file, then records the PID. It returns null with error set
        /// when launch fails. A failure to open the log alone is ignored, and the server then runs
        /// unlogged.
        /// </summary>
        public static Process Start(PythonInfo info, string url, out string error)
        {
            error = null;
            StreamWriter writer = null;
            try
            {
                var port = PortOf(url, 8322);
                var args = "-m elvarix_dwg_kb.cli serve --host " + BindHost(url) + " --port " + port + " --no-browser";
                var psi = new ProcessStartInfo();
                psi.FileName = info.PythonPath;
                psi.Arguments = args;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                psi.StandardErrorEncoding = Encoding.UTF8;
                // Force UTF-8 output regardless of the console code page.
                psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
                // Unbuffered output lets each line reach the log as it is printed rather than when
                // a buffer fills.
                psi.EnvironmentVariables["PYTHONUNBUFFERED"] = "1";

                var process = new Process();
                process.StartInfo = psi;
                var logPath = Path.Combine(Paths.LogDir, "dwgkb-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                try
                {
                    Directory.CreateDirectory(Paths.LogDir);
                    // Opened for append with shared read/write access, so the log can be read
                    // while the server writes to it. AutoFlush keeps the file current.
                    writer = new StreamWriter(new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));
                    writer.AutoFlush = true;
                }
                catch
                {
                }
                var log = writer;
                // Both event handlers share this counter through the closure. Each stream signals
                // its end with a null Data value, and the second such signal closes the writer.
                var openStreams = 2;
                DataReceivedEventHandler handler = delegate(object sender, DataReceivedEventArgs e)
                {
                    if (log == null)
                    {
                        return;
                    }
                    try
                    {
                        // Locking on the writer serialises stdout and stderr lines, which can
                        // arrive on different threads, and protects the counter.
                        lock (log)
                        {
                            if (e.Data != null)
                            {
                                log.WriteLine(e.Data);
                            }
                            else if (--openStreams == 0)
                            {
                                // Both output streams have ended: the process is gone.
                                log.Dispose();
                            }
                        }
                    }
                    catch
                    {
                    }
                };
                process.OutputDataReceived += handler;
                process.ErrorDataReceived += handler;
                // The handlers are attached before Start, and the Begin*ReadLine calls that follow
                // rely on the redirection set in psi above.
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                Directory.CreateDirectory(Paths.DataDir);
                // Written only after a successful launch. A failed launch leaves any earlier PID
                // file as it was.
                File.WriteAllText(Paths.DwgKbPidPath, process.Id.ToString(), new UTF8Encoding(false));
                _process = process;
                AppLog.Write("dwg-kb: started pid=" + process.Id + " " + args + " log=" + logPath);
                return process;
            }
            catch (Exception ex)
            {
                if (writer != null)
                {
                    writer.Dispose();
                }
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Stops the server recorded in the PID file. A process that is already gone
        /// (ArgumentException from GetProcessById) counts as stopped. A live process is killed only
        /// if its name passes IsKnowledgeBaseProcess. Either way the PID file is removed and true
        /// is returned.
        /// </summary>
        public static bool Stop(out string error)
        {
            error = null;
            var pid = ReadPid();
            if (pid <= 0)
            {
                error = "没有找到托盘启动的知识库进程。\r\n如果服务是手动或系统服务方式启动的，请用对应方式停止。";
                return false;
            }
            try
            {
                var process = Process.GetProcessById(pid);
                if (!process.HasExited && IsKnowledgeBaseProcess(process.ProcessName))
                {
                    process.Kill();
                    // Waits at most 5 seconds. The method returns true whether or not the process
                    // has exited by then.
                    process.WaitForExit(5000);
                }
            }
            catch (ArgumentException)
            {
                // already gone
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            try
            {
                File.Delete(Paths.DwgKbPidPath);
            }
            catch
            {
            }
            _process = null;
            AppLog.Write("dwg-kb: stopped pid=" + pid);
            return true;
        }
    }
}
