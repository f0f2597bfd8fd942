using System;
using System.Globalization;

namespace SupportAgent.Core
{
    /// <summary>Builds the download URL for one driver package; the delivery token rides in the URL
    /// query.</summary>
    /// <remarks>
    /// Token recognition is by shape, generously: prefix, length range and URL-safe alphabet.
    /// </remarks>
    public static class DriverPackageUrl
    {
        public const string TokenPrefix = "sdt_";
        private const int MinBodyLength = 16;
        private const int MaxBodyLength = 100;

        /// <summary>True when the value is a plausible package token: our prefix, then 16-100 chars of
        /// [A-Za-z0-9_-].</summary>
        public static bool IsPlausibleToken(string? token)
        {
            if (token == null) return false;
            // Surrounding whitespace is ignored, but callers must trim themselves, as Build does,
            // before using the token.
            var t = token.Trim();
            if (!t.StartsWith(TokenPrefix, StringComparison.Ordinal)) return false;
            var body = t.Substring(TokenPrefix.Length);
            // Length counts the body only. Example: the prefix plus 16 characters is 20 in total,
            // the shortest accepted.
            if (body.Length < MinBodyLength || body.Length > MaxBodyLength) return false;
            foreach (var ch in body)
            {
                var ok = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z')
                         || ch == '_' || ch == '-';
                if (!ok) return false;
            }
            return true;
        }

        public static string? Build(string? apiBaseUrl, int packageId, string? downloadToken)
        {
            // Any invalid input returns null rather than throwing, so callers check for null only.
            if (packageId < 1) return null;
            var root = (apiBaseUrl ?? string.Empty).Trim().TrimEnd('/');
            if (root.Length == 0) return null;
            if (!root.StartsWith("http://", StringComparison.Ordinal)
                && !root.StartsWith("https://", StringComparison.Ordinal)) return null;
            var token = (downloadToken ?? string.Empty).Trim();
            if (!IsPlausibleToken(token)) return null;

            return root + "/api/support/driver-packages/"
                + packageId.ToString(CultureInfo.InvariantCulture)
                + "/download?token=" + Uri.EscapeDataString(token);
        }
    }
}
