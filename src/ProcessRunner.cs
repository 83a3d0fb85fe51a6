using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace TorleNix
{
    /// <summary>Starts hidden child processes, plain or elevated, and finds programs on PATH.</summary>
    internal static class ProcessRunner
    {
        /// <summary>Win32 error for a declined UAC prompt.</summary>
        private const int ErrorCancelled = 1223;

        /// <summary>
        /// Runs to the end and returns stdout followed by stderr. Never throws: a process that
        /// cannot start, or runs past the timeout and is killed, gives exit code -1.
        /// </summary>
        public static string Run(string file, string arguments, int timeoutMs, out int exitCode, Encoding encoding)
        {
            exitCode = -1;
            var output = new StringBuilder();
            var error = new StringBuilder();
            try
            {
                using (var process = Create(file, arguments, encoding, null,
                    delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) output.AppendLine(e.Data); },
                    delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) error.AppendLine(e.Data); }))
                {
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    if (!process.WaitForExit(timeoutMs))
                    {
                        try { process.Kill(); } catch { }
                    }
                    else
                    {
                        // The parameterless wait lets the asynchronous readers reach the end of both streams.
                        process.WaitForExit();
                        exitCode = process.ExitCode;
                    }
                }
            }
            catch (Exception ex)
            {
                exitCode = -1;
                return ex.Message;
            }
            return output.ToString() + error.ToString();
        }

        /// <summary>The first file of that name in a folder of PATH, else null.</summary>
        public static string Where(string fileName)
        {
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (var dir in path.Split(Path.PathSeparator))
            {
                try
                {
                    var folder = dir.Trim().Trim('"');
                    if (folder.Length == 0)
                    {
                        continue;
                    }
                    var candidate = Path.Combine(folder, fileName);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                catch
                {
                    // 忽略无效的 PATH 项
                }
            }
            return null;
        }

        /// <summary>
        /// A hidden process with both streams redirected, not started yet. A null working directory
        /// keeps the current one.
        /// </summary>
        public static Process Create(string file, string arguments, Encoding encoding, string workingDirectory,
            DataReceivedEventHandler outputHandler, DataReceivedEventHandler errorHandler)
        {
            if (string.IsNullOrEmpty(file))
            {
                return null;
            }
            var psi = new ProcessStartInfo();
            psi.FileName = file;
            psi.Arguments = arguments ?? "";
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = encoding;
            psi.StandardErrorEncoding = encoding;
            if (!string.IsNullOrEmpty(workingDirectory))
            {
                psi.WorkingDirectory = workingDirectory;
            }
            var process = new Process();
            process.StartInfo = psi;
            if (outputHandler != null)
            {
                process.OutputDataReceived += outputHandler;
            }
            if (errorHandler != null)
            {
                process.ErrorDataReceived += errorHandler;
            }
            return process;
        }

        public static string Quote(string value)
        {
            return "\"" + value + "\"";
        }

        /// <summary>Starts a program through the shell with the "runas" verb (UAC prompt).</summary>
        public static Process StartElevatedExecutable(string file, string arguments, out string error)
        {
            return RunAs(file, arguments, null, out error);
        }

        /// <summary>
        /// Runs a command line elevated through cmd.exe, its output redirected into logFile, which
        /// LongTask.AttachElevated reads at the end.
        /// </summary>
        public static Process StartElevated(string commandLine, string logFile, string nodePath, out string error)
        {
            var arguments = "/c \"" + commandLine + " > " + Quote(logFile) + " 2>&1\"";
            var workingDirectory = string.IsNullOrEmpty(nodePath) ? null : Path.GetDirectoryName(nodePath);
            return RunAs("cmd.exe", arguments, workingDirectory, out error);
        }

        private static Process RunAs(string file, string arguments, string workingDirectory, out string error)
        {
            error = null;
            try
            {
                var psi = new ProcessStartInfo();
                psi.FileName = file;
                psi.Arguments = arguments;
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                if (!string.IsNullOrEmpty(workingDirectory))
                {
                    psi.WorkingDirectory = workingDirectory;
                }
                return Process.Start(psi);
            }
            catch (Win32Exception ex)
            {
                error = ex.NativeErrorCode == ErrorCancelled ? "已取消管理员授权" : ex.Message;
                return null;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }
    }
}
