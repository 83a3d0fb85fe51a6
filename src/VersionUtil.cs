using System;
using System.Text.RegularExpressions;

namespace TorleNix
{
    /// <summary>Compares npm / PyPI style version strings by their numeric part.</summary>
    internal static class VersionUtil
    {
        private static readonly Regex Leading = new Regex(@"^\s*v?(\d+)\.(\d+)(?:\.(\d+))?", RegexOptions.IgnoreCase);
        private static readonly Regex WholeLine = new Regex(@"^v?\d+\.\d+\.\d+(?:[-+][0-9A-Za-z.-]+)?$", RegexOptions.IgnoreCase);

        /// <summary>"v1.2.3" and "1.2.3-beta.1" give 1.2.3, "1.2" gives 1.2.0; null without number.number.</summary>
        public static Version Parse(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            var match = Leading.Match(text);
            if (!match.Success)
            {
                return null;
            }
            try
            {
                return new Version(
                    int.Parse(match.Groups[1].Value),
                    int.Parse(match.Groups[2].Value),
                    match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : 0);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>True when candidate parses and is above current, or current does not parse.</summary>
        public static bool IsNewer(string candidate, string current)
        {
            var next = Parse(candidate);
            if (next == null)
            {
                return false;
            }
            var now = Parse(current);
            return now == null || next > now;
        }

        /// <summary>The version that `npm view … version` printed on a line of its own, else null.</summary>
        public static string Extract(string npmOutput)
        {
            if (string.IsNullOrEmpty(npmOutput))
            {
                return null;
            }
            string found = null;
            foreach (var raw in npmOutput.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var line = raw.Trim();
                if (WholeLine.IsMatch(line))
                {
                    found = line;
                }
            }
            return found;
        }
    }
}
