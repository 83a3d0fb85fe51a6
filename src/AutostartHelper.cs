/*
 * Reads and writes the current user's Run value that starts this executable with --silent at
 * logon. IsEnabled checks that the value holds a non-empty string, and SetEnabled writes the value
 * or removes it.
 */
using System.Windows.Forms;
using Microsoft.Win32;

namespace TorleNix
{
    /// <summary>The tray's entry under HKCU\...\Run: this exe with --silent.</summary>
    internal static class AutostartHelper
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "elvarix-mcp-tray";

        public static bool IsEnabled()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey, false))
                {
                    // A missing key, a missing value or a non-string value all read as disabled,
                    // and so does any registry error caught below.
                    return key != null && !string.IsNullOrEmpty(key.GetValue(ValueName) as string);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Throws when the registry cannot be written.</summary>
        public static void SetEnabled(bool enabled)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (enabled)
                {
                    // Quoting the path keeps an install folder with spaces as one token of the
                    // command.
                    key.SetValue(ValueName, ProcessRunner.Quote(Application.ExecutablePath) + " --silent");
                }
                else
                {
                    // Passing false makes removing a value that is already absent a no-op.
                    key.DeleteValue(ValueName, false);
                }
            }
        }
    }
}
