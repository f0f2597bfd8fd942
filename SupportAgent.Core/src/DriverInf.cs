using System;
using System.Collections.Generic;

namespace SupportAgent.Core
{
    /// <summary>Pure planning for driver extraction. Extracted packages may be wrapped in a folder and
    /// sectioned by architecture (<c>i386/</c>, <c>amd64/</c>). Pick the inf that is the catalog's
    /// packaged inf name if it survives extraction, else the architecture-matching one, preferring
    /// shallower paths.</summary>
    public static class DriverInf
    {
        /// <summary>
        /// Directory names that mark an architecture section; matched whole-segment and
        /// case-insensitively.
        /// </summary>
        private static readonly string[] For64Bit = { "x64", "amd64", "ntamd64", "x86_64" };
        private static readonly string[] For32Bit = { "win32", "x86", "i386", "ntx86" };

        public static string? Choose(IEnumerable<string> extractedPaths, string? preferredName, bool is64Bit)
        {
            // A null list yields null, as does a list with no .inf entry.
            if (extractedPaths == null) return null;
            var preferred = LastSegment(preferredName);
            string? best = null;
            var bestKey = string.Empty;
            var bestRank = int.MaxValue;
            foreach (var path in extractedPaths)
            {
                if (path == null) continue;
                var key = Normalize(path);
                if (!key.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)) continue;
                // Weights keep tiers strict: name mismatch 1000000 beats architecture 100000 per
                // step, which beats depth 1000 per level. Example: preferred name matched, other
                // architecture, depth 2 gives 202000.
                var rank = (preferred.Length == 0 ? 0 : Matches(key, preferred) ? 0 : 1000000)
                    + ArchitecturePenalty(key, is64Bit) * 100000
                    + Depth(key) * 1000;
                // Equal ranks fall back to ordinal case-insensitive path order so the choice does
                // not depend on enumeration order.
                if (best == null || rank < bestRank
                    || (rank == bestRank && string.Compare(key, bestKey, StringComparison.OrdinalIgnoreCase) < 0))
                {
                    // The original path is returned, not the normalized key.
                    best = path;
                    bestKey = key;
                    bestRank = rank;
                }
            }
            return best;
        }

        /// <summary>0 = matches this system, 1 = no architecture marker (often a shared .inf),
        /// 2 = the other architecture, or Itanium (ia64), which neither system installs. Walks path
        /// segments only (never substring-matches "x64-driver.inf").</summary>
        private static int ArchitecturePenalty(string key, bool is64Bit)
        {
            var segments = key.Split('/');
            // Starts at the parent folder and walks outward, so the file name itself is never
            // tested and the innermost marker wins.
            for (var i = segments.Length - 2; i >= 0; i--)
            {
                if (string.Equals(segments[i], "ia64", StringComparison.OrdinalIgnoreCase)) return 2;
                if (Contains(For64Bit, segments[i])) return is64Bit ? 0 : 2;
                if (Contains(For32Bit, segments[i])) return is64Bit ? 2 : 0;
            }
            return 1;
        }

        private static bool Contains(string[] values, string segment)
        {
            foreach (var value in values)
            {
                if (string.Equals(value, segment, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static bool Matches(string key, string wanted) =>
            wanted.Length != 0 && string.Equals(LastSegment(key), wanted, StringComparison.OrdinalIgnoreCase);

        private static int Depth(string key)
        {
            var depth = 0;
            foreach (var ch in key) if (ch == '/') depth++;
            return depth;
        }

        /// <summary>
        /// Accepts either slash style; a null or blank path gives an empty string.
        /// </summary>
        private static string LastSegment(string? path)
        {
            if (path == null) return string.Empty;
            var name = Normalize(path);
            var idx = name.LastIndexOf('/');
            return idx < 0 ? name : name.Substring(idx + 1);
        }

        private static string Normalize(string path) => path?.Replace('\\', '/').Trim() ?? string.Empty;
    }
}
