/*
 * Finds a Python 3.10 or newer interpreter, reports its version, its pip and the installed package
 * version, and builds the commands that install Python or the package. PythonLocator tries
 * candidate paths in a fixed order and takes the first one that runs and reports a high enough
 * version. It then queries pip and package metadata with that interpreter and caches the result
 * for 60 seconds unless forced or invalidated. PythonRunner works from the resulting PythonInfo:
 * it picks an installer for the OS architecture, builds the download URL, runs the installer
 * silently, creates pip install processes, and looks up the latest published package version, with
 * pip as a fallback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TorleNix
{
    /// <summary>Detected Python installation for DWG-KB.</summary>
    internal sealed class PythonInfo
    {
        public string PythonPath;
        public string Version;       // e.g. "3.12.4"
        public string PipVersion;    // e.g. "pip 24.0 from ..."
        public string PackageVersion; // installed elvarix-dwg-kb version (if any)
        public string Error;

        /// <summary>
        /// Each Has* flag only means the matching field is non-empty. Detect sets PythonPath only
        /// after a successful version probe.
        /// </summary>
        public bool HasPython { get { return !string.IsNullOrEmpty(PythonPath); } }
        public bool HasPackage { get { return !string.IsNullOrEmpty(PackageVersion); } }
        public bool HasPip { get { return !string.IsNullOrEmpty(PipVersion); } }

        /// <summary>Compact runtime summary for the menu.</summary>
        public string RuntimeText
        {
            get
            {
                if (!HasPython)
                {
                    return "运行环境：未检测到 Python 3.10+（可自动安装）";
                }
                var text = "运行环境：Python " + (Version ?? "?");
                text += " · 本机包 " + (HasPackage ? "v" + PackageVersion : "未安装");
                if (!HasPip)
                {
                    text += " · pip 不可用";
                }
                return text;
            }
        }
    }

    /// <summary>Locates a Python &gt;= 3.10 interpreter and queries its version + pip.</summary>
    internal static class PythonLocator
    {
        /// <summary>
        /// Guards only the cache fields. Detection itself runs outside the lock.
        /// </summary>
        private static readonly object Sync = new object();
        private static PythonInfo _cached;
        private static DateTime _cachedAt = DateTime.MinValue;

        public static void Invalidate()
        {
            lock (Sync)
            {
                _cached = null;
                _cachedAt = DateTime.MinValue;
            }
        }

        /// <summary>
        /// force bypasses the 60-second cache. Detect runs outside the lock, so concurrent callers
        /// may each probe, and the later result is the one stored.
        /// </summary>
        public static PythonInfo Resolve(TrayConfig config, bool force)
        {
            lock (Sync)
            {
                if (!force && _cached != null && (DateTime.UtcNow - _cachedAt).TotalSeconds < 60)
                {
                    return _cached;
                }
            }
            var info = Detect(config);
            lock (Sync)
            {
                _cached = info;
                _cachedAt = DateTime.UtcNow;
            }
            return info;
        }

        /// <summary>
        /// Candidates come in this order: the configured path, the managed runtime directory,
        /// python.exe and python3.exe from PATH, then whatever py -3 reports. The same path can
        /// appear more than once and is then simply probed again.
        /// </summary>
        private static PythonInfo Detect(TrayConfig config)
        {
            var info = new PythonInfo();
            var candidates = new List<string>();

            // 1. Explicit configured path.
            if (!string.IsNullOrEmpty(config.PythonPath))
            {
                candidates.Add(config.PythonPath);
            }

            // 2. Our own managed runtime (installed by the app for us).
            candidates.Add(Path.Combine(Paths.PythonDir, "python.exe"));

            // 3. Interpreters found on PATH.
            var fromWhere = ProcessRunner.Where("python.exe");
            if (!string.IsNullOrEmpty(fromWhere))
            {
                candidates.Add(fromWhere);
            }
            var from3 = ProcessRunner.Where("python3.exe");
            if (!string.IsNullOrEmpty(from3))
            {
                candidates.Add(from3);
            }
            // Windows py launcher: `py -3` resolves the best installed 3.x.
            var pyLauncher = ProcessRunner.Where("py.exe");
            if (!string.IsNullOrEmpty(pyLauncher))
            {
                int launcherExit;
                // Asks the launcher which interpreter it would run. Each printed line that names
                // an existing file is added as a candidate.
                var resolved = ProcessRunner.Run(pyLauncher, "-3 -c \"import sys;print(sys.executable)\"", 8000, out launcherExit, Encoding.UTF8);
                if (launcherExit == 0)
                {
                    foreach (var line in resolved.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var t = line.Trim();
                        if (t.Length > 0 && File.Exists(t))
                        {
                            candidates.Add(t);
                        }
                    }
                }
            }

            // The first candidate that exists and passes ProbeVersion wins, and later ones are not
            // probed.
            for (int i = 0; i < candidates.Count; i++)
            {
                var path = candidates[i];
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    continue;
                }
                var version = ProbeVersion(path);
                if (version == null)
                {
                    continue;
                }
                info.PythonPath = path;
                info.Version = version;
                break;
            }

            // Without an interpreter, the pip and package checks are skipped and only Error is
            // set.
            if (!info.HasPython)
            {
                info.Error = "未检测到 Python 3.10+";
                return info;
            }

            int pipExit;
            // Only a zero exit counts. PipVersion keeps the first non-blank output line.
            var pipOut = ProcessRunner.Run(info.PythonPath, "-m pip --version", 20000, out pipExit, Encoding.UTF8);
            if (pipExit == 0)
            {
                var line = FirstLine(pipOut);
                if (!string.IsNullOrEmpty(line))
                {
                    info.PipVersion = line;
                }
            }

            // Installed DWG-KB package version via importlib.metadata.
            int metaExit;
            // A missing package makes the metadata lookup raise, which gives a nonzero exit and
            // leaves PackageVersion null. The Traceback check rejects error text that still
            // arrived with exit 0.
            var metaOut = ProcessRunner.Run(info.PythonPath, "-c \"import importlib.metadata as m;print(m.version('elvarix-dwg-kb'))\"", 20000, out metaExit, Encoding.UTF8);
            if (metaExit == 0)
            {
                var line = FirstLine(metaOut);
                if (!string.IsNullOrEmpty(line) && line.IndexOf("Traceback", StringComparison.Ordinal) < 0)
                {
                    info.PackageVersion = line.Trim();
                }
            }
            return info;
        }

        /// <summary>
        /// Returns the trimmed version string only for 3.10 or newer. Example: '3.12.4' splits into
        /// 3 and 12 and is accepted, while '3.9.18' fails the minor check and returns null. A
        /// nonzero exit or unparsable output also returns null.
        /// </summary>
        private static string ProbeVersion(string pythonPath)
        {
            int exit;
            var output = ProcessRunner.Run(pythonPath, "-c \"import sys;print('%d.%d.%d' % sys.version_info[:3])\"", 10000, out exit, Encoding.UTF8);
            if (exit != 0)
            {
                return null;
            }
            var line = FirstLine(output);
            if (string.IsNullOrEmpty(line))
            {
                return null;
            }
            var parts = line.Split('.');
            if (parts.Length < 2)
            {
                return null;
            }
            int major;
            int minor;
            if (!int.TryParse(parts[0], out major) || !int.TryParse(parts[1], out minor))
            {
                return null;
            }
            if (major < 3 || (major == 3 && minor < 10))
            {
                return null;
            }
            return line.Trim();
        }

        /// <summary>
        /// Returns the first non-blank line, trimmed, or null when there is none.
        /// </summary>
        private static string FirstLine(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            foreach (var raw in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = raw.Trim();
                if (t.Length > 0)
                {
                    return t;
                }
            }
            return null;
        }
    }

    /// <summary>Builds commands for installing DWG-KB with the detected Python.</summary>
    internal static class PythonRunner
    {
        /// <summary>Maps the OS architecture to the suffix used by the Python installer file names.</summary>
        public static string DetectArch()
        {
            // PROCESSOR_ARCHITEW6432 holds the native architecture when a 32-bit process runs on
            // 64-bit Windows, so ARM64 is detected from either variable.
            var arch = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "").ToUpperInvariant();
            var arch6432 = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ?? "").ToUpperInvariant();
            if (arch.IndexOf("ARM64", StringComparison.Ordinal) >= 0 || arch6432.IndexOf("ARM64", StringComparison.Ordinal) >= 0)
            {
                return "arm64";
            }
            // Any other 64-bit system is treated as x64. Only a 32-bit OS returns win32.
            if (Environment.Is64BitOperatingSystem)
            {
                return "amd64";
            }
            return "win32";
        }

        /// <summary>Installer URL on the configured mirror (npmmirror by default).</summary>
        public static string BuildInstallerUrl(TrayConfig config, string version, string arch)
        {
            var mirror = string.IsNullOrEmpty(config.PythonMirror) ? "https://registry.npmmirror.com/-/binary/python" : config.PythonMirror;
            // Example: version 3.12.4 with amd64 gives mirror + '/3.12.4/python-3.12.4-amd64.exe',
            // while win32 has no suffix and gives 'python-3.12.4.exe'. Trailing slashes on the
            // mirror are trimmed first.
            var suffix = arch == "win32" ? "" : "-" + arch;
            return mirror.TrimEnd('/') + "/" + version + "/python-" + version + suffix + ".exe";
        }

        /// <summary>Create (but do not start) `python -m pip install -U PACKAGE` as a hidden, redirected process.</summary>
        public static Process CreatePipInstall(string pythonPath, string package, DataReceivedEventHandler outputHandler, DataReceivedEventHandler errorHandler)
        {
            // --upgrade also installs when the package is absent. The version-check flag keeps
            // pip's upgrade notice out of the output.
            var args = "-m pip install --upgrade --disable-pip-version-check " + package;
            return ProcessRunner.Create(pythonPath, args, Encoding.UTF8, null, outputHandler, errorHandler);
        }

        /// <summary>Resolve the latest published version: prefer PyPI JSON API, fall back to pip index.</summary>
        public static string CheckLatestVersion(PythonInfo info, string package, out string error)
        {
            error = null;
            var fromApi = PyPiClient.LatestVersion(package, 8000, out error);
            if (!string.IsNullOrEmpty(fromApi))
            {
                return fromApi.Trim();
            }
            var apiError = error; // surfaced only if the pip fallback also fails
            // Without a usable interpreter, the API error already stored in error becomes the
            // result.
            if (info == null || !info.HasPython)
            {
                return null;
            }
            int exit;
            var output = ProcessRunner.Run(info.PythonPath, "-m pip index versions " + package + " --disable-pip-version-check", 40000, out exit, Encoding.UTF8);
            if (exit == 0)
            {
                // Expects pip index output such as 'name (1.2.3)' and returns the text in the
                // parentheses, here 1.2.3. The package name is escaped so that dots and similar
                // characters match literally.
                var match = Regex.Match(output, Regex.Escape(package) + "\\s*\\(([^)]+)\\)", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    error = null;
                    return match.Groups[1].Value.Trim();
                }
            }
            // When the API gave no message, the pip exit code is reported instead. A zero exit
            // without a match reports code 0.
            if (string.IsNullOrEmpty(apiError))
            {
                apiError = "pip index 退出码 " + exit;
            }
            error = apiError;
            return null;
        }

        /// <summary>Install Python silently to a managed directory; returns the process exit code (blocking).</summary>
        public static int InstallSilently(string installerPath, string targetDir, out string error)
        {
            error = null;
            try
            {
                // Installs per user into targetDir with no PATH change, shortcuts, tests, docs,
                // Tcl/Tk or launcher, but with pip included, so the later pip checks and installs
                // can work.
                var args = "/quiet InstallAllUsers=0 TargetDir=\"" + targetDir + "\" PrependPath=0 Shortcuts=0 Include_pip=1 Include_test=0 Include_doc=0 Include_tcltk=0 Include_launcher=0";
                int exit;
                var output = ProcessRunner.Run(installerPath, args, 300000, out exit, Encoding.UTF8);
                if (exit != 0)
                {
                    // A nonzero exit adds up to the last 300 characters of the installer's output
                    // to the error.
                    error = "安装程序退出码 " + exit + (string.IsNullOrEmpty(output) ? "" : "：" + TailText(output, 300));
                }
                return exit;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// Example: a trimmed text of 1000 characters returns characters 700 to 999. Text of max
        /// length or less is returned whole.
        /// </summary>
        private static string TailText(string text, int max)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            text = text.Trim();
            return text.Length <= max ? text : text.Substring(text.Length - max);
        }
    }
}
