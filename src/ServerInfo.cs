namespace TorleNix
{
    /// <summary>Where Node.js, npm and the installed @elvarix/mcp package were found.</summary>
    internal sealed class ServerInfo
    {
        public string NodePath;
        public string NpmPath;
        public string NpmCliPath;
        public string ScriptPath;
        public string Version;
        /// <summary>The installed package's folder, null when npm's global folder has none.</summary>
        public string PackageDir;

        public bool IsInstalled { get { return !string.IsNullOrEmpty(ScriptPath) && System.IO.File.Exists(ScriptPath); } }

        public string VersionText { get { return string.IsNullOrEmpty(Version) ? "未安装" : "v" + Version; } }
    }
}
