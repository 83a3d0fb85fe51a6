using System.Diagnostics;
using System.IO;
using System.Text;

namespace TorleNix
{
    /// <summary>Builds npm commands for @elvarix/mcp and the processes that run them.</summary>
    internal static class NpmRunner
    {
        public static string WithRegistry(TrayConfig config, string arguments)
        {
            return string.IsNullOrEmpty(config.NpmRegistry) ? arguments : arguments + " --registry " + config.NpmRegistry;
        }

        /// <summary>
        /// Without a .NET SDK, edge-js's install script fails (spawn dotnet ENOENT), so scripts are
        /// skipped and EdgeNativeSupport does their file work afterwards.
        /// </summary>
        public static string InstallServerArgs(TrayConfig config)
        {
            var arguments = WithRegistry(config, "install -g " + ServerLocator.PackageName + "@latest");
            return ProcessRunner.Where("dotnet.exe") == null ? arguments + " --ignore-scripts" : arguments;
        }

        /// <summary>Not started. node + npm-cli.js when both exist, else the npm launcher; null without npm.</summary>
        public static Process Create(TrayConfig config, ServerInfo info, string arguments,
            DataReceivedEventHandler outputHandler, DataReceivedEventHandler errorHandler)
        {
            if (UsesCli(info))
            {
                return ProcessRunner.Create(info.NodePath, ProcessRunner.Quote(info.NpmCliPath) + " " + arguments, Encoding.UTF8, null, outputHandler, errorHandler);
            }
            if (!string.IsNullOrEmpty(info.NpmPath))
            {
                return ProcessRunner.Create(info.NpmPath, arguments, Encoding.UTF8, null, outputHandler, errorHandler);
            }
            return null;
        }

        /// <summary>The same command as Create, as one quoted command line; null without npm.</summary>
        public static string BuildCommandLine(ServerInfo info, string arguments)
        {
            if (UsesCli(info))
            {
                return ProcessRunner.Quote(info.NodePath) + " " + ProcessRunner.Quote(info.NpmCliPath) + " " + arguments;
            }
            if (!string.IsNullOrEmpty(info.NpmPath))
            {
                return ProcessRunner.Quote(info.NpmPath) + " " + arguments;
            }
            return null;
        }

        private static bool UsesCli(ServerInfo info)
        {
            return !string.IsNullOrEmpty(info.NodePath) && File.Exists(info.NodePath)
                && !string.IsNullOrEmpty(info.NpmCliPath) && File.Exists(info.NpmCliPath);
        }
    }
}
