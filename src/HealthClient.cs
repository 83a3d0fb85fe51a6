/*
 * Polls a local HTTP /health endpoint and turns its JSON reply into a HealthSnapshot that can be
 * reduced to one status line. HealthClient.Check makes one blocking GET to the loopback address,
 * hands the body to Parse, and reports every failure through the snapshot instead of throwing.
 * HealthMonitor calls Check in a loop on a background thread. It publishes each result by
 * replacing the volatile _snapshot reference, so a reader of Snapshot gets either the old object
 * or the new one, whole. CheckNow runs the same probe on the caller's thread and writes the same
 * field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace TorleNix
{
    internal sealed class TrayException : Exception
    {
        public TrayException(string message)
            : base(message)
        {
        }
    }

    internal sealed class HealthSnapshot
    {
        /// <summary>
        /// True once a response body was read, even if it then failed to parse; in that case the
        /// other fields keep their defaults.
        /// </summary>
        public bool Ok;
        /// <summary>
        /// Set only when a WebException reports the Timeout status; other failures leave it false.
        /// </summary>
        public bool Timeout;
        public bool CadConnected;
        public string CadStatus;
        public string CadPlatform;
        public string CadVersion;
        public double UptimeSeconds;
        public int ToolCount;
        public int CommandQueueSize;
        public string Error;

        /// <summary>
        /// The checks run in priority order: an unreachable service comes first, then a missing CAD
        /// connection, then a busy state; only a connected, idle CAD lists platform and version.
        /// </summary>
        public string CadSummary()
        {
            if (!Ok)
            {
                return Timeout ? "响应超时（CAD 可能正忙）" : "服务未响应";
            }
            if (!CadConnected)
            {
                return "CAD 未连接";
            }
            // The comparison ignores case, so "BUSY" also counts as busy.
            if (string.Equals(CadStatus, "busy", StringComparison.OrdinalIgnoreCase))
            {
                // With a queue size of 3 this gives the busy text followed by a queue note
                // containing 3; with 0 the note is left out.
                return CommandQueueSize > 0
                    ? "CAD 忙（队列 " + CommandQueueSize.ToString() + "）"
                    : "CAD 忙";
            }
            var desc = "CAD 已连接";
            if (!string.IsNullOrEmpty(CadPlatform))
            {
                desc += " · " + CadPlatform;
            }
            if (!string.IsNullOrEmpty(CadVersion))
            {
                desc += " " + CadVersion;
            }
            return desc;
        }
    }

    internal static class HealthClient
    {
        /// <summary>
        /// Ten seconds, used by both the monitor loop and CheckNow.
        /// </summary>
        public const int TimeoutMs = 10000;

        public static HealthSnapshot Check(int port, int timeoutMs)
        {
            var snapshot = new HealthSnapshot();
            try
            {
                var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port.ToString() + "/health");
                request.Method = "GET";
                // With no proxy, the loopback request is not routed through a system-wide proxy.
                request.Proxy = null;
                request.KeepAlive = false;
                // Timeout bounds GetResponse and ReadWriteTimeout bounds each read of the body, so
                // a slow service can hold this call for about two periods.
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;
                request.UserAgent = "torlenix/" + Program.AppVersion;
                // A non-success HTTP status makes GetResponse throw a WebException, which lands in
                // the catch below with Timeout false.
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    Parse(reader.ReadToEnd(), snapshot);
                }

                // Ok is set only after the body was fully read, so a read that times out midway
                // still counts as a failure.
                snapshot.Ok = true;
            }
            catch (WebException ex)
            {
                snapshot.Ok = false;
                snapshot.Timeout = ex.Status == WebExceptionStatus.Timeout;
                snapshot.Error = ex.Message;
            }
            catch (Exception ex)
            {
                snapshot.Ok = false;
                snapshot.Error = ex.Message;
            }

            return snapshot;
        }

        private static void Parse(string json, HealthSnapshot snapshot)
        {
            try
            {
                var serializer = new JavaScriptSerializer();
                // A top-level array or scalar gives null here, and the snapshot keeps its
                // defaults.
                var obj = serializer.DeserializeObject(json) as Dictionary<string, object>;
                if (obj == null)
                {
                    return;
                }

                object cadObj;
                if (obj.TryGetValue("cad", out cadObj))
                {
                    var cad = cadObj as Dictionary<string, object>;
                    if (cad != null)
                    {
                        snapshot.CadConnected = GetBool(cad, "connected");
                        snapshot.CadStatus = GetString(cad, "status");
                        snapshot.CadPlatform = GetString(cad, "platform");
                        snapshot.CadVersion = GetString(cad, "version");
                        // JSON numbers can arrive as int, long, decimal or double, so they go
                        // through GetDouble; the cast truncates, so 3.7 becomes 3.
                        snapshot.CommandQueueSize = (int)GetDouble(cad, "commandQueueSize");
                    }
                }

                object sysObj;
                if (obj.TryGetValue("system", out sysObj))
                {
                    var sys = sysObj as Dictionary<string, object>;
                    if (sys != null)
                    {
                        snapshot.UptimeSeconds = GetDouble(sys, "uptime");
                    }
                }

                object mcpObj;
                if (obj.TryGetValue("mcp", out mcpObj))
                {
                    var mcp = mcpObj as Dictionary<string, object>;
                    if (mcp != null)
                    {
                        snapshot.ToolCount = (int)GetDouble(mcp, "tools");
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse errors are only logged, so Check still reports Ok.
                AppLog.Write("解析 /health 失败: " + ex.Message);
            }
        }

        private static bool GetBool(Dictionary<string, object> dict, string key)
        {
            object value;
            // Only a real JSON boolean counts; the string "true" or the number 1 gives false.
            return dict != null && dict.TryGetValue(key, out value) && value is bool && (bool)value;
        }

        private static string GetString(Dictionary<string, object> dict, string key)
        {
            object value;
            // Non-string values are converted with the invariant culture, so a number 25 becomes
            // "25"; a missing key or JSON null gives null.
            return dict != null && dict.TryGetValue(key, out value) && value != null
                ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
        }

        private static double GetDouble(Dictionary<string, object> dict, string key)
        {
            object value;
            if (dict == null || !dict.TryGetValue(key, out value) || value == null)
            {
                return 0;
            }

            try
            {
                // A value that cannot be converted, such as "abc" or a nested object, yields 0
                // through the catch below.
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }
    }

    /// <summary>后台周期性探测 /health。</summary>
    internal sealed class HealthMonitor : IDisposable
    {
        /// <summary>
        /// Assigned once, under _sync, in Start.
        /// </summary>
        private Thread _thread;
        private volatile bool _stop;
        private volatile int _port;
        private volatile int _intervalMs;
        private volatile HealthSnapshot _snapshot;
        private readonly object _sync = new object();

        public HealthMonitor(int port, int intervalMs)
        {
            _port = port;
            // Intervals are floored at 2000 ms, so a request for 500 becomes 2000.
            _intervalMs = Math.Max(2000, intervalMs);
        }

        public HealthSnapshot Snapshot
        {
            get { return _snapshot; }
        }

        public void CheckNow()
        {
            // Blocks the caller for up to TimeoutMs and may race with the loop; the later write
            // wins.
            _snapshot = HealthClient.Check(_port, HealthClient.TimeoutMs);
        }

        public void SetPort(int port)
        {
            // Takes effect on the next loop pass; a check already running keeps the old port.
            _port = port;
        }

        public void Start()
        {
            lock (_sync)
            {
                // A second Start is a no-op, so at most one polling thread exists per instance.
                if (_thread != null)
                {
                    return;
                }

                _stop = false;
                _thread = new Thread(Run);
                // A background thread does not keep the process alive when the UI exits.
                _thread.IsBackground = true;
                _thread.Name = "elvarix-health";
                _thread.Start();
            }
        }

        private void Run()
        {
            while (!_stop)
            {
                try
                {
                    _snapshot = HealthClient.Check(_port, HealthClient.TimeoutMs);
                }
                catch (Exception ex)
                {
                    AppLog.Write("健康检查异常: " + ex.Message);
                }

                // The wait starts after each check finishes, so the real period is the check time
                // plus the interval. It sleeps in 200 ms steps so that a stop is noticed quickly;
                // 5000 ms means 25 naps.
                for (var i = 0; i < _intervalMs && !_stop; i += 200)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public void Dispose()
        {
            // Only raises the flag: a check in progress runs to its end (up to TimeoutMs), and the
            // thread is not joined.
            _stop = true;
        }
    }
}
