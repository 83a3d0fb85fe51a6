/*
 * Builds the file and folder locations the tray uses and provides a small append-only log file.
 * Settings, the log and the pid files sit under the roaming application data folder; downloads,
 * the runtimes and the tray copy sit under the local one. Each property recomputes its path on
 * every read and creates nothing. AppLog.Init rotates the log once at start-up, and AppLog.Write
 * appends timestamped lines, swallowing its own errors so logging cannot interrupt the caller.
 */
using System;
using System.IO;
using System.Text;

namespace TorleNix
{
    internal static class Paths
    {
        /// <summary>
        /// LogDir, the settings file, the pid files and the state files all derive from this
        /// folder, so changing it moves all of them.
        /// </summary>
        public static string DataDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "elvarix-mcp");
            }
        }

        public static string LogDir
        {
            get { return Path.Combine(DataDir, "logs"); }
        }

        public static string TrayConfigPath
        {
            get { return Path.Combine(DataDir, "tray.json"); }
        }

        public static string TrayLogPath
        {
            get { return Path.Combine(LogDir, "tray.log"); }
        }

        public static string PidPath
        {
            get { return Path.Combine(DataDir, "server.pid"); }
        }

        /// <summary>
        /// Uses local rather than roaming application data, like the runtime and tray folders
        /// below.
        /// </summary>
        public static string DownloadDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "elvarix-mcp",
                    "downloads");
            }
        }

        public static string PortableNodeDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "elvarix-mcp",
                    "node");
            }
        }

        public static string PythonDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "elvarix-mcp",
                    "python");
            }
        }

        /// <summary>
        /// The tray's own home: the copy that runs from here is not locked by npm upgrades.
        /// </summary>
        public static string TrayHomeDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "elvarix-mcp",
                    "tray");
            }
        }

        public static string AutostartDefaultPath
        {
            get { return Path.Combine(DataDir, "autostart-default.txt"); }
        }

        public static string BootstrapStatePath
        {
            get { return Path.Combine(DataDir, "bootstrap.state"); }
        }

        public static string DwgKbPidPath
        {
            get { return Path.Combine(DataDir, "dwgkb.pid"); }
        }
    }

    internal static class AppLog
    {
        /// <summary>
        /// Serializes writers inside this process only; another process writing the same file is
        /// not covered.
        /// </summary>
        private static readonly object Sync = new object();

        public static void Init()
        {
            try
            {
                Directory.CreateDirectory(Paths.LogDir);
                // The limit is 2 * 1024 * 1024 = 2,097,152 bytes. It is checked only here, so the
                // log can grow past it during one run.
                if (File.Exists(Paths.TrayLogPath) && new FileInfo(Paths.TrayLogPath).Length > 2 * 1024 * 1024)
                {
                    var backup = Paths.TrayLogPath + ".1";
                    // Only one backup is kept; the old one is deleted first because File.Move
                    // fails when the target exists.
                    if (File.Exists(backup))
                    {
                        File.Delete(backup);
                    }
                    File.Move(Paths.TrayLogPath, backup);
                }
                // Written after rotation, so a rotated log starts with this marker line.
                Write("---- tray start v" + Program.AppVersion + " ----");
            }
            catch
            {
                // 忽略
            }
        }

        public static void Write(string message)
        {
            lock (Sync)
            {
                try
                {
                    Directory.CreateDirectory(Paths.LogDir);
                    // Uses the local time and CRLF line endings.
                    var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + "\r\n";
                    // A UTF-8 encoding without a preamble keeps a byte-order mark from being
                    // written when the file is created.
                    File.AppendAllText(Paths.TrayLogPath, line, new UTF8Encoding(false));
                }
                catch
                {
                    // 忽略
                }
            }
        }
    }
}
