using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace TorleNix
{
    /// <summary>
    /// Keeps the running tray out of node_modules and takes a newer tray exe that the installed
    /// package ships. Copies run from Paths.TrayHomeDir.
    /// </summary>
    internal static class TraySelfUpdate
    {
        private static string ExePath
        {
            get { return typeof(TraySelfUpdate).Assembly.Location; }
        }

        /// <summary>
        /// From inside node_modules the exe would be locked during npm's next upgrade: copy it to
        /// the tray's home (unless a same-or-newer copy is there) and run that copy instead.
        /// </summary>
        public static bool TryRelocate(out string detail)
        {
            detail = "";
            var exe = ExePath;
            var marker = Path.DirectorySeparatorChar + "node_modules" + Path.DirectorySeparatorChar;
            if (exe.IndexOf(marker, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }
            var target = Path.Combine(Paths.TrayHomeDir, Path.GetFileName(exe));
            try
            {
                var existing = VersionOf(target);
                if (existing == null || existing < Current)
                {
                    Install(exe, target);
                }
            }
            catch (Exception ex)
            {
                detail = ex.Message;
                return false;
            }
            var args = Environment.GetCommandLineArgs();
            var arguments = string.Join(" ", args, 1, args.Length - 1);
            LaunchOnExit(target, arguments);
            detail = "从 " + exe + " 迁移到 " + target;
            return true;
        }

        /// <summary>
        /// A tray exe of this file name in the installed package with a newer assembly version is
        /// copied to the tray's home and started with --silent once this process has exited.
        /// </summary>
        public static bool TryApplyUpdate(ServerInfo info, bool startServerAfter, out string detail)
        {
            detail = "";
            if (info == null || string.IsNullOrEmpty(info.PackageDir) || !Directory.Exists(info.PackageDir))
            {
                return false;
            }
            try
            {
                var name = Path.GetFileName(ExePath);
                string shipped = null;
                Version shippedVersion = null;
                foreach (var file in Directory.GetFiles(info.PackageDir, name, SearchOption.AllDirectories))
                {
                    var version = VersionOf(file);
                    if (version != null && version > Current && (shippedVersion == null || version > shippedVersion))
                    {
                        shipped = file;
                        shippedVersion = version;
                    }
                }
                if (shipped == null)
                {
                    return false;
                }
                var target = Path.Combine(Paths.TrayHomeDir, name);
                Install(shipped, target);
                LaunchOnExit(target, "--silent" + (startServerAfter ? " --start-server" : ""));
                detail = "托盘 v" + BuildInfo.TrayVersion + " → v" + shippedVersion + "：" + target;
                return true;
            }
            catch (Exception ex)
            {
                detail = "托盘自更新失败：" + ex.Message;
                return false;
            }
        }

        private static Version Current
        {
            get { return VersionUtil.Parse(BuildInfo.TrayVersion); }
        }

        /// <summary>The assembly version as major.minor.build, comparable with Current.</summary>
        private static Version VersionOf(string path)
        {
            try
            {
                return File.Exists(path) ? VersionUtil.Parse(AssemblyName.GetAssemblyName(path).Version.ToString()) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>A running exe cannot be overwritten but can be renamed, so the old copy moves aside first.</summary>
        private static void Install(string source, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (File.Exists(target))
            {
                var old = target + ".old";
                try { File.Delete(old); } catch { }
                File.Move(target, old);
            }
            File.Copy(source, target);
        }

        /// <summary>Starts the copy after this process has released the single-instance mutex.</summary>
        private static void LaunchOnExit(string path, string arguments)
        {
            AppDomain.CurrentDomain.ProcessExit += delegate
            {
                try
                {
                    var psi = new ProcessStartInfo(path, arguments);
                    psi.UseShellExecute = false;
                    psi.WorkingDirectory = Path.GetDirectoryName(path);
                    Process.Start(psi);
                }
                catch (Exception ex)
                {
                    AppLog.Write("tray-selfupdate: 启动新托盘失败 " + ex.Message);
                }
            };
        }
    }
}
