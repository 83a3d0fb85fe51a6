/*
 * Checks helper rules that need no tray. These are version parsing and comparison, picking a
 * version out of noisy npm output, and unpacking a Node zip into a folder without its top-level
 * directory while refusing entries that leave it. The last test checks ProcessRunner.Run's
 * combined output and its exit codes, including -1 for a timeout and for a program that cannot
 * start.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace TorleNix.Tests
{
    public class RulesTests
    {
        [Fact]
        public void VersionsParseCompareAndComeOutOfNpmOutput()
        {
            Assert.Equal(new Version(1, 2, 3), VersionUtil.Parse("v1.2.3"));
            Assert.Equal(new Version(1, 2, 3), VersionUtil.Parse("1.2.3-beta.1"));
            Assert.Equal(new Version(1, 2, 0), VersionUtil.Parse("1.2"));
            Assert.Null(VersionUtil.Parse("latest"));
            // Versions compare numerically per component, so 1.10.0 is newer than 1.9.9. A null
            // current version counts as older, and an unparsable candidate is never newer.
            Assert.True(VersionUtil.IsNewer("1.10.0", "1.9.9"));
            Assert.False(VersionUtil.IsNewer("1.0.0", "v1.0.0"));
            Assert.True(VersionUtil.IsNewer("1.0.0", null));
            Assert.False(VersionUtil.IsNewer("unknown", "1.0.0"));
            // Extract picks a line that is only a version and skips warning lines. A version
            // inside an error line does not count.
            Assert.Equal("1.1.0", VersionUtil.Extract("npm warn config production Use `--omit=dev` instead.\r\n1.1.0\r\n"));
            Assert.Null(VersionUtil.Extract("npm error 404 Not Found - GET http://127.0.0.1/@elvarix%2fmcp 1.0.0"));
        }

        [Fact]
        public void NodeZipIsUnpackedWithoutItsRootFolderAndAnEntryOutsideIsRefused()
        {
            var dir = Path.Combine(Path.GetTempPath(), "torlenix-zip-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // Every entry shares the node-v22 root, which ExtractNodeZip strips; the method
                // returns the path of node.exe in the target folder.
                var good = Zip(dir, "good.zip", "node-v22/node.exe", "node-v22/npm.cmd", "node-v22/node_modules/npm/package.json");
                Assert.Equal(Path.Combine(dir, "node", "node.exe"), ZipInstaller.ExtractNodeZip(good, Path.Combine(dir, "node")));
                Assert.True(File.Exists(Path.Combine(dir, "node", "node_modules", "npm", "package.json")));

                // The entry with .. resolves outside the target. Extraction must throw and must
                // write no file outside the target.
                var evil = Zip(dir, "evil.zip", "node-v22/node.exe", "node-v22/npm.cmd", "node-v22/../../escaped.txt");
                var ex = Assert.Throws<IOException>(() => ZipInstaller.ExtractNodeZip(evil, Path.Combine(dir, "other")));
                Assert.StartsWith("压缩包含非法路径：", ex.Message);
                Assert.False(File.Exists(Path.Combine(dir, "escaped.txt")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Creates a zip whose entries contain their own names as text, and returns its path.
        /// </summary>
        private static string Zip(string dir, string name, params string[] entries)
        {
            var path = Path.Combine(dir, name);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var entry in entries)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                    {
                        writer.Write(entry);
                    }
                }
            }
            return path;
        }

        [Fact]
        public void RunReturnsBothStreamsAndTheExitCodeOrMinusOne()
        {
            int exit;
            // stdout and stderr come back in one string. Carriage returns are removed before
            // comparing so the check does not depend on line endings.
            var output = ProcessRunner.Run("sh", "-c \"echo out; echo err >&2; exit 3\"", 10000, out exit, Encoding.UTF8);
            Assert.Equal(3, exit);
            Assert.Equal("out\nerr\n", output.Replace("\r", ""));
            // A 300 ms timeout on a 5-second sleep gives -1, and so does a program that cannot be
            // started.
            ProcessRunner.Run("sleep", "5", 300, out exit, Encoding.UTF8);
            Assert.Equal(-1, exit);
            ProcessRunner.Run("no-such-program.exe", "", 1000, out exit, Encoding.UTF8);
            Assert.Equal(-1, exit);
        }
    }
}
