using System;
using System.Collections.Generic;
using System.IO;

namespace TorleNix
{
    /// <summary>
    /// After an install with --ignore-scripts, does the file work of edge-js's own Windows install
    /// script: each version sub-folder of lib\native\win32\{arch} gets the VC++ runtime DLLs that sit
    /// in that arch folder.
    /// </summary>
    internal static class EdgeNativeSupport
    {
        private static readonly string[] Architectures = { "ia32", "x64", "arm64" };
        private static readonly string[] RuntimeDlls = { "concrt140.dll", "msvcp140.dll", "vccorlib140.dll", "vcruntime140.dll" };

        /// <summary>One line for the log: what was copied, or why nothing was. Never throws.</summary>
        public static string Repair(ServerInfo info)
        {
            try
            {
                var edge = FindEdge(info);
                if (edge == null)
                {
                    return "未找到 edge-js，跳过原生文件补齐";
                }
                var copied = new List<string>();
                foreach (var arch in Architectures)
                {
                    var archDir = Path.Combine(edge, "lib", "native", "win32", arch);
                    if (!Directory.Exists(archDir))
                    {
                        continue;
                    }
                    foreach (var versionDir in Directory.GetDirectories(archDir))
                    {
                        foreach (var dll in RuntimeDlls)
                        {
                            var source = Path.Combine(archDir, dll);
                            var target = Path.Combine(versionDir, dll);
                            if (File.Exists(source) && !File.Exists(target))
                            {
                                File.Copy(source, target);
                                copied.Add(arch + "/" + Path.GetFileName(versionDir) + "/" + dll);
                            }
                        }
                    }
                }
                return copied.Count == 0
                    ? "原生文件已齐全：" + edge
                    : "已补齐 " + copied.Count + " 个原生文件（" + string.Join(", ", copied.ToArray()) + "）：" + edge;
            }
            catch (Exception ex)
            {
                return "补齐原生文件失败：" + ex.Message;
            }
        }

        /// <summary>The package's own node_modules\edge-js, else a hoisted one beside the package.</summary>
        private static string FindEdge(ServerInfo info)
        {
            if (info == null || string.IsNullOrEmpty(info.PackageDir))
            {
                return null;
            }
            var own = Path.Combine(info.PackageDir, "node_modules", "edge-js");
            if (Directory.Exists(own))
            {
                return own;
            }
            var scope = Path.GetDirectoryName(info.PackageDir);
            var hoisted = Path.Combine(Path.GetDirectoryName(scope) ?? scope, "edge-js");
            return Directory.Exists(hoisted) ? hoisted : null;
        }
    }
}
