using System;
using System.Text;
using System.Text.RegularExpressions;

namespace TorleNix
{
    /// <summary>The MCP server's Windows service "elvarix-mcp", asked through sc.exe.</summary>
    internal static class ServiceHelper
    {
        public const string ServiceName = "elvarix-mcp";

        private static readonly object Sync = new object();
        private static bool _installed;
        private static bool _running;
        private static DateTime _queriedAt = DateTime.MinValue;

        /// <summary>
        /// refresh=false may answer from the last query of the past few seconds. A missing sc.exe
        /// counts as not installed.
        /// </summary>
        public static void Query(out bool installed, out bool running, bool refresh)
        {
            lock (Sync)
            {
                if (!refresh && (DateTime.UtcNow - _queriedAt).TotalSeconds < 5)
                {
                    installed = _installed;
                    running = _running;
                    return;
                }
            }
            int exit;
            var output = ProcessRunner.Run("sc.exe", "query " + ServiceName, 5000, out exit, Encoding.Default);
            // Exit 1060: no such service; -1: sc.exe could not be run.
            installed = exit == 0;
            running = installed && Regex.IsMatch(output ?? "", @"STATE\s*:.*RUNNING", RegexOptions.IgnoreCase);
            lock (Sync)
            {
                _installed = installed;
                _running = running;
                _queriedAt = DateTime.UtcNow;
            }
        }

        public static bool IsRunning()
        {
            bool installed;
            bool running;
            Query(out installed, out running, false);
            return running;
        }

        /// <summary>sc.exe start|stop; returns null on success, else the reason.</summary>
        public static string Control(string verb)
        {
            int exit;
            var output = ProcessRunner.Run("sc.exe", verb + " " + ServiceName, 30000, out exit, Encoding.Default);
            lock (Sync)
            {
                _queriedAt = DateTime.MinValue;
            }
            return exit == 0 ? null : "sc.exe " + verb + " " + ServiceName + " 失败（退出码 " + exit + "）：" + (output ?? "").Trim();
        }
    }
}
