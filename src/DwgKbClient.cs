/*
 * Talks to a knowledge-base HTTP service and to PyPI using HttpWebRequest and
 * JavaScriptSerializer. Check probes /health and folds every outcome into a DwgKbStatus, with
 * Parse filling in optional fields from the body. Build posts an empty JSON object to /build and
 * lets failures propagate to the caller. Both share Trim to normalize the base URL before a path
 * is appended. PyPiClient.LatestVersion fetches a package's JSON and walks to info.version,
 * reporting failures as a null result plus an out error message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace TorleNix
{
    /// <summary>
    /// 知识库 HTTP 客户端 —— 使用 WebRequest + Script.Serialization.JavaScriptSerializer，
    /// 无 System.Net.Http 依赖。
    /// </summary>
    internal static class DwgKbClient
    {
        /// <summary>GET /health，返回知识库连接状态。不抛出，所有失败都封装进 status.Error。</summary>
        public static DwgKbStatus Check(string baseUrl, int timeoutMs)
        {
            var status = new DwgKbStatus();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(Trim(baseUrl) + "/health");
                req.Method = "GET";
                // A null Proxy sends the request straight to the host, ignoring any system proxy
                // setting.
                req.Proxy = null;
                req.KeepAlive = false;
                req.Timeout = timeoutMs;
                // Timeout bounds getting the response, and ReadWriteTimeout bounds the stream
                // reads, so a stalled body cannot hang ReadToEnd indefinitely.
                req.ReadWriteTimeout = timeoutMs;
                req.UserAgent = "torlenix/" + Program.AppVersion;
                // GetResponse throws WebException for non-success HTTP statuses, so a 4xx or 5xx
                // from /health lands in the catch with Reachable false.
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var stream = resp.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    Parse(reader.ReadToEnd(), status);
                }
                // Set only after the body was read; Parse swallows its own errors, so a malformed
                // body still reports the service as reachable.
                status.Reachable = true;
            }
            catch (Exception ex)
            {
                status.Reachable = false;
                status.Error = ex.Message;
            }
            return status;
        }

        /// <summary>POST /build —— 请求知识库重建，返回响应正文。失败时抛出异常。</summary>
        public static string Build(string baseUrl, string apiKey, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(Trim(baseUrl) + "/build");
            req.Method = "POST";
            req.Proxy = null;
            req.KeepAlive = false;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.ContentType = "application/json";
            req.UserAgent = "torlenix/" + Program.AppVersion;
            // With an empty or null key no X-API-Key header is sent at all.
            if (!string.IsNullOrEmpty(apiKey))
            {
                req.Headers["X-API-Key"] = apiKey;
            }
            byte[] body = Encoding.UTF8.GetBytes("{}");
            // ContentLength must be set before GetRequestStream is called, because the length
            // cannot change once the stream is opened.
            req.ContentLength = body.Length;
            // Disposing the request stream finishes the upload before GetResponse waits for the
            // reply.
            using (var rs = req.GetRequestStream())
            {
                rs.Write(body, 0, body.Length);
            }
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var stream = resp.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                // The raw body is returned unparsed; interpreting it is left to the caller.
                return reader.ReadToEnd();
            }
        }

        private static string Trim(string url)
        {
            return (url ?? "").Trim().TrimEnd('/');
        }

        private static void Parse(string json, DwgKbStatus status)
        {
            // /health 返回 {"version":"...","triples":N,"rdf_loaded":bool}
            try
            {
                var ser = new JavaScriptSerializer();
                // JavaScriptSerializer yields a Dictionary for a JSON object; an array or scalar
                // root fails the cast, and the status is left with its defaults.
                var root = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null)
                {
                    return;
                }
                object v;
                if (root.TryGetValue("version", out v) && v != null)
                {
                    status.Version = Convert.ToString(v);
                }
                long triples;
                // Going through a string accepts whatever numeric type the serializer chose, e.g.
                // 1500 arrives as int and parses to 1500L; a fractional value such as 12.5 fails
                // TryParse and leaves Triples unchanged.
                if (root.TryGetValue("triples", out v) && v != null && long.TryParse(Convert.ToString(v), out triples))
                {
                    status.Triples = triples;
                }
                // Only a real JSON boolean is accepted; a string such as "true" is ignored.
                if (root.TryGetValue("rdf_loaded", out v) && v is bool)
                {
                    status.RdfLoaded = (bool)v;
                }
            }
            catch
            {
                /* tolerate malformed body */
            }
        }
    }

    /// <summary>
    /// 查询 PyPI 上某个包的最新版本。
    ///
    /// 端点：GET https://pypi.org/pypi/{package}/json → 解析顶层 "info.version"。
    ///
    /// 本类失败（网络不可达）时返回 null，由调用方决定 fallback。
    /// </summary>
    internal static class PyPiClient
    {
        /// <summary>查询失败时返回 null，并把错误信息复制到 <paramref name="error"/>。</summary>
        public static string LatestVersion(string package, int timeoutMs, out string error)
        {
            error = null;
            try
            {
                string url = "https://pypi.org/pypi/" + package + "/json";
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Proxy = null;
                req.KeepAlive = false;
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.UserAgent = "torlenix/" + Program.AppVersion;

                string body;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var stream = resp.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                var ser = new JavaScriptSerializer();
                // Each check below sets error to a specific message and returns null, so a caller
                // gets either a version or a reason.
                var root = ser.DeserializeObject(body) as Dictionary<string, object>;
                if (root == null)
                {
                    error = "PyPI 响应不是 JSON 对象";
                    return null;
                }
                object info;
                if (!root.TryGetValue("info", out info))
                {
                    error = "PyPI 响应缺少 info 字段";
                    return null;
                }
                var infoDict = info as Dictionary<string, object>;
                if (infoDict == null)
                {
                    error = "PyPI 响应 info 字段格式异常";
                    return null;
                }
                object vObj;
                if (!infoDict.TryGetValue("version", out vObj) || vObj == null)
                {
                    error = "PyPI 响应缺少 version 字段";
                    return null;
                }
                // Whitespace-only versions trim to empty and are rejected just below.
                string version = Convert.ToString(vObj).Trim();
                if (version.Length == 0)
                {
                    error = "PyPI 返回空版本号";
                    return null;
                }
                return version;
            }
            catch (Exception ex)
            {
                // Network errors, HTTP error statuses and JSON parse exceptions all end here with
                // only the exception message kept.
                error = ex.Message;
                return null;
            }
        }
    }
}
