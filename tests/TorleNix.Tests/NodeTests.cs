/*
 * Tests the ways the tray installs Node.js: the manual MSI download run with msiexec, the winget
 * and download-page fallbacks after a failed download, and the automatic portable-zip bootstrap
 * with its retry state. The configured NodeVersion selects what the mirror serves. 22.12.0
 * downloads, 22.99.0 fails to download, and 22.98.0 gets a zip built here that has no node.exe.
 * Retry state is kept in BootstrapStatePath as two lines: first the retry time, then the failure
 * count.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace TorleNix.Tests
{
    public class NodeTests
    {
        [Fact]
        public void MsiIsDownloadedAndInstalledWithMsiexec()
        {
            using (var tray = new Tray().Start())
            {
                // The install downloads the MSI and runs msiexec. The balloon saying Node is not
                // yet detected, and a node-msi log that names the MSI file, show the install ran.
                tray.Click("安装 Node.js v22.12.0…");
                tray.Pump(() => tray.HasBalloon("Node.js 安装完成"), "Node.js 安装完成 balloon");
                Assert.Contains("下载完成：", tray.Window("下载 Node.js v22.12.0"));
                Assert.Contains(tray.Balloons, b => b.Contains("暂未检测到 Node.js"));
                var msiLog = Directory.GetFiles(Paths.LogDir, "node-msi-2*.log").Single();
                Assert.Contains("node-v22.12.0-x64.msi", File.ReadAllText(msiLog));
            }
        }

        [Fact]
        public void AFailedDownloadOffersWingetOrTheDownloadPage()
        {
            using (var tray = new Tray(c => c.NodeVersion = "22.99.0").Start())
            {
                tray.Click("安装 Node.js v22.99.0…");
                // The first click fails the download and offers winget; with Yes set, the second
                // click runs winget with the LTS package id.
                tray.Pump(() => tray.Dialogs.Any(d => d.Contains("是否改用 winget 安装 Node.js LTS？")), "the winget offer");
                Assert.Contains("下载失败：", tray.Window("下载 Node.js v22.99.0"));

                tray.Answer = System.Windows.Forms.DialogResult.Yes;
                tray.Click("安装 Node.js v22.99.0…");
                tray.Pump(() => tray.HasBalloon("Node.js 安装完成"), "winget install");
                Assert.Contains("install --id OpenJS.NodeJS.LTS", tray.Window("安装 Node.js"));

                // With PATH set to the test home, the third click falls through to the download
                // page, which the shell fails to open.
                Tray.SetPath(tray.Home);
                tray.Click("安装 Node.js v22.99.0…");
                tray.Pump(() => tray.Dialogs.Any(d => d.Contains("无法打开链接")), "the download page handed to the shell");
            }
        }

        [Fact]
        public void AutoInstallWithoutNodeBringsPortableNodeThenThePackageThenTheServer()
        {
            using (var tray = new Tray(c => { c.AutoInstall = true; c.AutoStartServer = true; }).Start())
            {
                tray.Pump(() => tray.State.StartsWith("MCP 服务：运行中"), "server running after bootstrap", 180);
                // Bootstrap lays out portable Node with npm.cmd, and the resolved server uses that
                // node.exe and package 1.1.0.
                Assert.True(File.Exists(Path.Combine(Paths.PortableNodeDir, "npm.cmd")));
                var info = ServerLocator.Resolve(tray.Field<TrayConfig>("_config"), true);
                Assert.Equal(Path.Combine(Paths.PortableNodeDir, "node.exe"), info.NodePath);
                Assert.Equal("1.1.0", info.Version);
                tray.Click("环境诊断…");
                Assert.Contains("portable 目录: " + Paths.PortableNodeDir, tray.Window("环境诊断"));
            }
        }

        [Fact]
        public void AZipWithoutNodeExeFailsAndSchedulesARetry()
        {
            // The mirror folder for 22.98.0 gets a zip holding only npm.cmd, so extraction finds
            // no node.exe.
            var folder = Path.Combine(Environment.GetEnvironmentVariable("TORLENIX_MIRROR_DIR"), "v22.98.0");
            Directory.CreateDirectory(folder);
            using (var zip = ZipFile.Open(Path.Combine(folder, "node-v22.98.0-win-x64.zip"), ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("node-v22.98.0-win-x64/npm.cmd").Open()))
                {
                    writer.Write("npm");
                }
            }
            using (var tray = new Tray(c => { c.AutoInstall = true; c.NodeVersion = "22.98.0"; }).Start())
            {
                tray.Pump(() => tray.HasBalloon("自动安装 Node.js 失败"), "failure balloon", 30);
                Assert.Contains(tray.Balloons, b => b.Contains("压缩包中没有 node.exe。"));
                var state = File.ReadAllLines(Paths.BootstrapStatePath);
                // After the first failure the count line is 1 and the time line lies 30 to 60
                // seconds ahead, which matches the one-minute back-off.
                Assert.Equal("1", state[1]);
                Assert.InRange((DateTime.Parse(state[0]).ToUniversalTime() - DateTime.UtcNow).TotalSeconds, 30, 60);

                // Moving the retry time to now triggers the second attempt without waiting out the
                // back-off.
                tray.SetField("_autoInstallRetryAt", DateTime.UtcNow);
                tray.Pump(() => tray.Log.Contains("auto-install 第 2 次失败"), "the retried download", 30);
            }
        }

        [Fact]
        public void AutoInstallWithNodeButNoNpmBacksOffInsteadOfAskingAtEveryTick()
        {
            using (var tray = new Tray(c => { c.AutoInstall = true; c.NodePath = Tray.Node; }).Start())
            {
                // Node is present but npm is not: the first failure enters the back-off, and over
                // the following pumps the missing-npm message must appear only once, not at every
                // tick.
                tray.Pump(() => tray.Log.Contains("auto-install 第 1 次失败，1 分钟后重试"), "the back-off", 30);
                tray.Pump(3);
                Assert.Single(tray.Log.Split('\n'), line => line.Contains("找不到可用的 npm"));
            }
        }

        [Fact]
        public void AFailedDownloadFallsBackToTheMsiOnceAndBacksOffUntilTheThirdFailure()
        {
            using (var tray = new Tray(c => { c.AutoInstall = true; c.NodeVersion = "22.97.0"; }))
            {
                // State seeded with 2 failures and a past retry time makes this attempt the third.
                // The portable route fails, MSI is tried once, and the back-off grows to 30
                // minutes.
                File.WriteAllText(Paths.BootstrapStatePath, DateTime.UtcNow.AddMinutes(-1).ToString("o") + "\n2");
                tray.Start().Pump(() => tray.HasBalloon("自动安装 Node.js 失败"), "failure balloon", 30);
                Assert.Contains("auto-install: portable 路线失败，改用 MSI 安装", tray.Log);
                Assert.Contains("auto-install 第 3 次失败，30 分钟后重试", tray.Log);
            }
            using (var tray = new Tray(c => { c.AutoInstall = true; c.NodeVersion = "22.97.0"; }))
            {
                // With the count at 3 and the time only a minute past, the log must show no
                // portable download starting within 5 pump seconds.
                File.WriteAllText(Paths.BootstrapStatePath, DateTime.UtcNow.AddMinutes(-1).ToString("o") + "\n3");
                tray.Start().Pump(5);
                Assert.DoesNotContain("下载 portable Node.js", tray.Log);
            }
        }
    }
}
