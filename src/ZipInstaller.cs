/*
 * Installs a zipped Node runtime into a folder. It extracts into a uniquely named sibling temp
 * folder and checks that node.exe and npm.cmd landed at the top. Only then does it delete the old
 * folder and move the temp folder into its place, so the previous install is removed only after
 * the new one passed its checks. CommonRoot finds one top-level folder shared by all entries,
 * StripRoot removes it from each entry name, and IsUnder stops the install when an entry resolves
 * outside the temp folder. The finally block removes whatever temp folder remains.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace TorleNix
{
    internal static class ZipInstaller
    {
        /// <summary>把 Node zip 解压到 destDir。zip 通常形如 node-v22.12.0-win-x64/。</summary>
        public static string ExtractNodeZip(string zipPath, string destDir)
        {
            if (!File.Exists(zipPath))
            {
                throw new IOException("安装包不存在：" + zipPath);
            }

            // Creating the destination ensures its parent exists for the sibling temp folder. On a
            // first install this empty folder is deleted again before the move.
            Directory.CreateDirectory(destDir);
            // For example, C:\x\node gives C:\x\node.tmp-1a2b3c4d; a sibling stays on the same
            // volume, which Directory.Move requires.
            var temp = destDir + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);

            try
            {
                using (var stream = File.OpenRead(zipPath))
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    if (archive.Entries.Count == 0)
                    {
                        throw new IOException("压缩包为空。");
                    }

                    var root = CommonRoot(archive);
                    foreach (var entry in archive.Entries)
                    {
                        // The top folder's own entry, such as "pkg/", strips to an empty name and
                        // is skipped.
                        var rel = StripRoot(entry.FullName, root);
                        if (rel.Length == 0)
                        {
                            continue;
                        }

                        // GetFullPath resolves ".." segments, so an entry such as pkg/../../a.txt
                        // lands outside temp and aborts the whole install.
                        var target = Path.GetFullPath(Path.Combine(temp, rel));
                        if (!IsUnder(temp, target))
                        {
                            throw new IOException("压缩包含非法路径：" + entry.FullName);
                        }

                        // Zip directory entries end with a separator and carry no data.
                        var isDir = entry.FullName.EndsWith("/", StringComparison.Ordinal)
                                    || entry.FullName.EndsWith("\\", StringComparison.Ordinal);
                        if (isDir)
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }

                        var parent = Path.GetDirectoryName(target);
                        if (!string.IsNullOrEmpty(parent))
                        {
                            Directory.CreateDirectory(parent);
                        }

                        using (var input = entry.Open())
                        using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            input.CopyTo(output);
                        }
                    }
                }

                // The executables must sit at the top of the stripped layout, not in a subfolder.
                var node = Path.Combine(temp, "node.exe");
                if (!File.Exists(node))
                {
                    throw new IOException("压缩包中没有 node.exe。");
                }

                if (!File.Exists(Path.Combine(temp, "npm.cmd")))
                {
                    throw new IOException("压缩包中没有 npm.cmd。");
                }

                if (Directory.Exists(destDir))
                {
                    try
                    {
                        // A failed delete becomes an IOException; the finally block then removes
                        // the new extraction.
                        Directory.Delete(destDir, true);
                    }
                    catch (Exception ex)
                    {
                        throw new IOException("无法替换已有目录（可能有 node.exe 正在运行）：" + ex.Message);
                    }
                }

                // After the move the temp folder no longer exists, so the cleanup in finally does
                // nothing.
                Directory.Move(temp, destDir);
                return Path.Combine(destDir, "node.exe");
            }
            finally
            {
                try
                {
                    if (Directory.Exists(temp))
                    {
                        Directory.Delete(temp, true);
                    }
                }
                catch
                {
                    // 忽略清理失败
                }
            }
        }

        /// <summary>
        /// Entries pkg/node.exe and pkg/npm.cmd give "pkg". Any file at the top level, or a second
        /// top folder, gives "" and nothing is stripped. Matching ignores case.
        /// </summary>
        private static string CommonRoot(ZipArchive archive)
        {
            string root = null;
            foreach (var entry in archive.Entries)
            {
                var name = entry.FullName.Replace('\\', '/');
                var slash = name.IndexOf('/');
                // A name without a slash, or one starting with a slash, means there is no shared
                // folder.
                if (slash <= 0)
                {
                    return ""; // 根目录直接放 node.exe
                }
                var part = name.Substring(0, slash);
                if (root == null)
                {
                    root = part;
                    continue;
                }
                if (!string.Equals(root, part, StringComparison.OrdinalIgnoreCase))
                {
                    return "";
                }
            }

            return root ?? "";
        }

        private static string StripRoot(string fullName, string root)
        {
            var name = fullName.Replace('\\', '/');
            if (root.Length > 0)
            {
                if (name.Length <= root.Length)
                {
                    return "";
                }
                if (!name.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    return "";
                }

                // For "pkg/bin/x", the root and its slash are removed, leaving "bin/x"; "pkg/"
                // reduces to "".
                name = name.Substring(root.Length).TrimStart('/');
            }

            return name.Replace('/', Path.DirectorySeparatorChar);
        }

        private static bool IsUnder(string root, string target)
        {
            // The trailing separator stops a sibling from passing: with root C:\a\b, the path
            // C:\a\bc\f shares the prefix but lacks "C:\a\b\". The comparison ignores case, as
            // Windows paths do.
            var full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return target.StartsWith(full, StringComparison.OrdinalIgnoreCase);
        }
    }
}
