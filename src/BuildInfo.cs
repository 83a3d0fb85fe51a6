/*
 * Holds the tray version string as a compile-time constant visible only inside this assembly.
 */
namespace TorleNix
{
    internal static class BuildInfo
    {
        internal const string TrayVersion = "1.12.6";
    }
}
