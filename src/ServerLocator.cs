/*
 * Finds Node.js, npm and the installed package's folder, version and entry script, and caches the
 * result. Resolve returns the cached ServerInfo or calls Detect. Detect takes the first existing
 * candidate for each tool, asks npm for its global folder through GlobalRoot, parses package.json
 * with ReadManifest and derives the script with EntryScript. Invalidate clears the cache so the
 * next Resolve detects again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace TorleNix
{
    /// <summary>Locates Node.js, npm and the globally installed @elvarix/mcp package.</summary>
    internal static class ServerLocator
    {
        public const string PackageName = "@elvarix/mcp";

        /// <summary>
        /// Guards only _cached and _cachedAt. Detection itself runs outside the lock.
        /// </summary>
        private static readonly object Sync = new object();
        private static ServerInfo _cached;
        private static DateTime _cachedAt = DateTime.MinValue;

        public static void Invalidate()
        {
            lock (Sync)
            {
                _cached = null;
                _cachedAt = DateTime.MinValue;
            }
        }

        /// <summary>Answers from a cache of up to 60 seconds unless force is set.</summary>
        public static ServerInfo Resolve(TrayConfig config, bool force)
        {
            lock (Sync)
            {
                // Example: a result cached 45 s ago is reused, and one cached 61 s ago is not.
                // After Invalidate, _cached is null, so detection runs.
                if (!force && _cached != null && (DateTime.UtcNow - _cachedAt).TotalSeconds < 60)
                {
                    return _cached;
                }
            }
            // Detect runs unlocked because it can wait up to 20 seconds on npm. Two callers at
            // once may both detect, and whichever stores last wins.
            var info = Detect(config);
            lock (Sync)
            {
                _cached = info;
                _cachedAt = DateTime.UtcNow;
            }
            return info;
        }

        private static ServerInfo Detect(TrayConfig config)
        {
            var info = new ServerInfo();
            var programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
            // Preference order: the configured path, the portable Node folder, PATH, then Program
            // Files\nodejs. Empty or non-existent candidates are skipped.
            info.NodePath = FirstExisting(
                config.NodePath,
                Path.Combine(Paths.PortableNodeDir, "node.exe"),
                ProcessRunner.Where("node.exe"),
                string.IsNullOrEmpty(programFiles) ? null : Path.Combine(programFiles, "nodejs", "node.exe"));

            var nodeDir = info.NodePath == null ? null : Path.GetDirectoryName(info.NodePath);
            // npm is looked for beside the chosen node.exe unless one is configured. npm-cli.js
            // lets NpmRunner run npm through node directly.
            info.NpmPath = FirstExisting(config.NpmPath, nodeDir == null ? null : Path.Combine(nodeDir, "npm.cmd"));
            info.NpmCliPath = FirstExisting(nodeDir == null ? null : Path.Combine(nodeDir, "node_modules", "npm", "bin", "npm-cli.js"));
            // With neither node nor npm there is no way to ask npm for its global folder, so the
            // package fields stay null.
            if (info.NodePath == null && info.NpmPath == null)
            {
                return info;
            }

            var packageDir = Path.Combine(GlobalRoot(info), "@elvarix", "mcp");
            var manifest = ReadManifest(Path.Combine(packageDir, "package.json"));
            if (manifest != null)
            {
                // PackageDir and Version are set only when package.json exists and parses as a
                // JSON object.
                info.PackageDir = packageDir;
                object version;
                if (manifest.TryGetValue("version", out version) && version != null)
                {
                    info.Version = Convert.ToString(version);
                }
            }
            // A configured ServerScript that exists wins over the manifest's entry script.
            info.ScriptPath = FirstExisting(config.ServerScript, EntryScript(packageDir, manifest));
            return info;
        }

        /// <summary>npm's global node_modules folder, from `npm root -g`, else %APPDATA%\npm\node_modules.</summary>
        private static string GlobalRoot(ServerInfo info)
        {
            // This process is never started. It only supplies the file name and arguments that
            // ProcessRunner.Run launches and waits on for up to 20 seconds, reporting -1 after a
            // timeout.
            var process = NpmRunner.Create(null, info, "root -g", null, null);
            if (process != null)
            {
                int exit;
                var output = ProcessRunner.Run(process.StartInfo.FileName, process.StartInfo.Arguments, 20000, out exit, Encoding.UTF8);
                process.Dispose();
                if (exit == 0)
                {
                    // The first output line naming an existing folder is used. A failed run, a
                    // timed-out run or no such line falls back to %APPDATA%\npm\node_modules.
                    foreach (var line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (Directory.Exists(line.Trim()))
                        {
                            return line.Trim();
                        }
                    }
                }
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm", "node_modules");
        }

        private static Dictionary<string, object> ReadManifest(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                // Top-level JSON that is not an object yields null through the cast.
                return new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
            }
            catch (Exception ex)
            {
                // Read and parse errors are logged and treated as having no manifest.
                AppLog.Write("读取 " + path + " 失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>The package's "bin" entry (a string, or the first of a map), else "main".</summary>
        private static string EntryScript(string packageDir, Dictionary<string, object> manifest)
        {
            if (manifest == null)
            {
                return null;
            }
            object value;
            string relative = null;
            if (manifest.TryGetValue("bin", out value))
            {
                // A string bin is used directly. For a map, the first value enumerated is used:
                // {"name": "dist/cli.js"} gives dist/cli.js.
                relative = value as string;
                var map = value as Dictionary<string, object>;
                if (map != null)
                {
                    foreach (var entry in map.Values)
                    {
                        relative = entry as string;
                        break;
                    }
                }
            }
            // main is the fallback when bin is absent or gave no string.
            if (string.IsNullOrEmpty(relative) && manifest.TryGetValue("main", out value))
            {
                relative = value as string;
            }
            // GetFullPath resolves segments such as ./ or ../ against the package folder.
            return string.IsNullOrEmpty(relative) ? null : Path.GetFullPath(Path.Combine(packageDir, relative));
        }

        private static string FirstExisting(params string[] candidates)
        {
            foreach (var candidate in candidates)
            {
                if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }
    }
}
