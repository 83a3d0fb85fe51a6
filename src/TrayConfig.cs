/*
 * Holds the tray's user settings, their defaults and their round trip through a JSON file. Load
 * starts from the constructor defaults, replaces them with whatever the file deserializes to, then
 * runs Normalize, and it writes the file only when none existed. Save serializes every public
 * property. Normalize clamps the numbers to fixed ranges, turns null strings into empty ones, and
 * refills blank URLs and versions with the defaults. Code reading a loaded or copied instance can
 * therefore rely on non-null strings and in-range numbers.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;

namespace TorleNix
{
    public sealed class TrayConfig
    {
        public int Port { get; set; }
        public string NodePath { get; set; }
        public string NpmPath { get; set; }
        public string ServerScript { get; set; }
        public string ConfigFile { get; set; }
        public string NpmRegistry { get; set; }
        public string NodeVersion { get; set; }
        public string NodeMirror { get; set; }
        public bool AutoStartServer { get; set; }
        public bool CheckUpdateOnStart { get; set; }
        public bool StopServerOnExit { get; set; }
        public bool AutoInstall { get; set; }
        public bool AutoUpgrade { get; set; }
        public int AutoUpgradeHours { get; set; }
        public int HealthyPollSeconds { get; set; }
        public string DwgKbUrl { get; set; }
        public string DwgKbApiKey { get; set; }
        public string PythonVersion { get; set; }
        public string PythonMirror { get; set; }
        public string PythonPath { get; set; }
        public bool DwgKbAutoStart { get; set; }
        public bool DwgKbAutoUpgrade { get; set; }

        /// <summary>
        /// The serializer builds the object through this constructor and then sets only the keys
        /// found in the file, so a missing key keeps the default below.
        /// </summary>
        public TrayConfig()
        {
            Port = 8110;
            NodePath = "";
            NpmPath = "";
            ServerScript = "";
            ConfigFile = "";
            NpmRegistry = "";
            NodeVersion = "22.12.0";
            NodeMirror = "https://npmmirror.com/mirrors/node";
            AutoStartServer = true;
            CheckUpdateOnStart = true;
            StopServerOnExit = false;
            AutoInstall = true;
            AutoUpgrade = true;
            AutoUpgradeHours = 1;
            HealthyPollSeconds = 5;
            DwgKbUrl = "http://127.0.0.1:8322";
            DwgKbApiKey = "";
            PythonVersion = "3.12.8";
            PythonMirror = "https://registry.npmmirror.com/-/binary/python";
            PythonPath = "";
            DwgKbAutoStart = true;
            DwgKbAutoUpgrade = true;
        }

        public static TrayConfig Load()
        {
            var config = new TrayConfig();
            // Recorded before reading, so that a file which fails to parse is never overwritten by
            // the Save below.
            var existed = File.Exists(Paths.TrayConfigPath);
            try
            {
                if (existed)
                {
                    var serializer = new JavaScriptSerializer();
                    var loaded = serializer.Deserialize<TrayConfig>(File.ReadAllText(Paths.TrayConfigPath, Encoding.UTF8));
                    // A file containing just JSON null deserializes to null, and the defaults are
                    // kept.
                    if (loaded != null)
                    {
                        config = loaded;
                    }
                }
            }
            catch (Exception ex)
            {
                // A malformed file falls back to the defaults for this run and is left on disk
                // unchanged.
                AppLog.Write("读取托盘配置失败，使用默认值: " + ex.Message);
            }

            config.Normalize();
            if (!existed)
            {
                config.Save();
            }
            return config;
        }

        /// <summary>
        /// Updates this instance in place, so every holder of the reference sees the new values. A
        /// property added to the class must also be copied here.
        /// </summary>
        public void CopyFrom(TrayConfig other)
        {
            if (other == null)
            {
                return;
            }

            Port = other.Port;
            NodePath = other.NodePath;
            NpmPath = other.NpmPath;
            ServerScript = other.ServerScript;
            ConfigFile = other.ConfigFile;
            NpmRegistry = other.NpmRegistry;
            NodeVersion = other.NodeVersion;
            NodeMirror = other.NodeMirror;
            AutoStartServer = other.AutoStartServer;
            CheckUpdateOnStart = other.CheckUpdateOnStart;
            StopServerOnExit = other.StopServerOnExit;
            AutoInstall = other.AutoInstall;
            AutoUpgrade = other.AutoUpgrade;
            AutoUpgradeHours = other.AutoUpgradeHours;
            HealthyPollSeconds = other.HealthyPollSeconds;
            DwgKbUrl = other.DwgKbUrl;
            DwgKbApiKey = other.DwgKbApiKey;
            PythonVersion = other.PythonVersion;
            PythonMirror = other.PythonMirror;
            PythonPath = other.PythonPath;
            DwgKbAutoStart = other.DwgKbAutoStart;
            DwgKbAutoUpgrade = other.DwgKbAutoUpgrade;
            Normalize();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Paths.DataDir);
                var serializer = new JavaScriptSerializer();
                // Rewrites the whole file as UTF-8 without a byte-order mark; a failure is only
                // logged.
                File.WriteAllText(Paths.TrayConfigPath, serializer.Serialize(this), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                AppLog.Write("保存托盘配置失败: " + ex.Message);
            }
        }

        public void Normalize()
        {
            // For example, a port of 0 or 70000 becomes 8110, a poll of 1 or 90 seconds becomes 5,
            // and an upgrade period of 0 or 200 hours becomes 1.
            if (Port < 1 || Port > 65535)
            {
                Port = 8110;
            }

            if (HealthyPollSeconds < 2 || HealthyPollSeconds > 60)
            {
                HealthyPollSeconds = 5;
            }

            if (AutoUpgradeHours < 1 || AutoUpgradeHours > 168)
            {
                AutoUpgradeHours = 1;
            }

            NodePath = NodePath ?? "";
            NpmPath = NpmPath ?? "";
            ServerScript = ServerScript ?? "";
            ConfigFile = ConfigFile ?? "";
            NpmRegistry = NpmRegistry ?? "";
            NodeVersion = NormalizeNodeVersion(NodeVersion);
            NodeMirror = (NodeMirror ?? "").Trim().TrimEnd('/');
            if (NodeMirror.Length == 0)
            {
                NodeMirror = "https://npmmirror.com/mirrors/node";
            }

            DwgKbUrl = (DwgKbUrl ?? "").Trim().TrimEnd('/');
            if (DwgKbUrl.Length == 0)
            {
                DwgKbUrl = "http://127.0.0.1:8322";
            }
            if (!DwgKbUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !DwgKbUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                DwgKbUrl = "http://" + DwgKbUrl;
            }

            DwgKbApiKey = DwgKbApiKey ?? "";
            // The Python version is only trimmed; unlike the Node version, its format is not
            // checked.
            PythonVersion = (PythonVersion ?? "").Trim();
            if (PythonVersion.Length == 0)
            {
                PythonVersion = "3.12.8";
            }
            PythonMirror = (PythonMirror ?? "").Trim().TrimEnd('/');
            if (PythonMirror.Length == 0)
            {
                PythonMirror = "https://registry.npmmirror.com/-/binary/python";
            }
            PythonPath = PythonPath ?? "";
        }

        /// <summary>
        /// A leading "v" is dropped, so "v20.11.1" becomes "20.11.1". Values such as "20" or "lts"
        /// fall back to 22.12.0.
        /// </summary>
        private static string NormalizeNodeVersion(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "22.12.0";
            }

            var v = value.Trim();
            if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                v = v.Substring(1);
            }

            // Exactly three dot-separated number groups are accepted.
            return Regex.IsMatch(v, @"^\d+\.\d+\.\d+$") ? v : "22.12.0";
        }
    }
}
