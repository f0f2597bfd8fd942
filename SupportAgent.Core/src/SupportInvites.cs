using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SupportAgent.Core
{
    /// <summary>
    /// A support invite decoded from the <c>support-hub:</c> protocol URI.
    /// </summary>
    public sealed class SupportInvite
    {
        public SupportInvite(string origin, string token, string apiBaseUrl)
        {
            Origin = origin;
            Token = token;
            ApiBaseUrl = apiBaseUrl;
        }

        /// <summary>Page origin that issued the invite.</summary>
        public string Origin { get; }
        public string Token { get; }

        /// <summary>
        /// Optional API base for development. Always a loopback address — never
        /// trusted from the URL beyond that.
        /// </summary>
        public string ApiBaseUrl { get; }
    }

    /// <summary>
    /// Parses <c>support-hub://redeem?origin=...&amp;token=...[&amp;api=...]</c>.
    /// Pure: no registry, no OS, so the whole decision is testable on any machine.
    /// </summary>
    public static class ProtocolUrl
    {
        public const string Scheme = "support-hub";

        /// <summary>
        /// Origins an invite is accepted from, with or without a trailing slash.
        /// </summary>
        private static readonly HashSet<string> TrustedOrigins = new HashSet<string>(StringComparer.Ordinal)
        {
            "https://remote-help.example",
            "https://remote-help.example/",
            "http://localhost:19574",
            "http://localhost:19574/",
        };

        /// <summary>Shape of every token the server issues: "sit_" + lowercase hex.</summary>
        private static readonly Regex TokenPattern = new Regex("^sit_[0-9a-f]{16,128}$", RegexOptions.Compiled);

        public static SupportInvite TryExtractInvite(string rawUrl)
        {
            if (rawUrl == null || rawUrl.Length == 0) return null;
            if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out Uri uri) || uri == null) return null;
            // Uri lowercases the scheme, so an uppercase "SUPPORT-HUB:" still matches this ordinal
            // check.
            if (!string.Equals(uri.Scheme, Scheme, StringComparison.Ordinal)) return null;
            if (!string.Equals(uri.Host, "redeem", StringComparison.Ordinal)) return null;
            var query = ParseQuery(uri.Query);
            string origin = query.ContainsKey("origin") ? query["origin"] : null;
            string token = query.ContainsKey("token") ? query["token"] : null;
            string apiBase = query.ContainsKey("api") ? query["api"] : null;
            // The comparison is exact and ordinal, so any other casing, port or path of a trusted
            // origin is refused.
            if (origin == null || !TrustedOrigins.Contains(origin)) return null;
            // A token that is uppercase, too short or has no prefix is refused before any network
            // use.
            if (token == null || !TokenPattern.IsMatch(token)) return null;
            // An unusable api value is dropped without rejecting the invite.
            return new SupportInvite(origin, token, DevApiBase(apiBase));
        }

        /// <summary>
        /// Only an http(s) loopback address may serve as the api base; anything
        /// else is ignored.
        /// </summary>
        private static string DevApiBase(string value)
        {
            if (value == null || value.Length == 0) return null;
            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri api) || api == null) return null;
            if (api.Scheme != Uri.UriSchemeHttp && api.Scheme != Uri.UriSchemeHttps) return null;
            // Only these two host names are allowed; other loopback forms such as "[::1]" are
            // refused.
            if (!string.Equals(api.Host, "localhost", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(api.Host, "127.0.0.1", StringComparison.Ordinal)) return null;
            // Trims trailing slashes so callers can append paths starting with "/".
            return value.TrimEnd('/');
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            string trimmed = (query ?? string.Empty).TrimStart('?');
            if (trimmed.Length == 0) return result;
            foreach (string pair in trimmed.Split('&'))
            {
                if (pair.Length == 0) continue;
                int equals = pair.IndexOf('=');
                // Skips pairs that have no '=' or an empty key.
                if (equals <= 0) continue;
                string key = Uri.UnescapeDataString(pair.Substring(0, equals));
                // '+' becomes a space before unescaping, so an encoded "%2B" still decodes to a
                // literal plus.
                string value = Uri.UnescapeDataString(pair.Substring(equals + 1).Replace("+", " "));
                // When a key repeats, the first value wins, so a later duplicate cannot replace an
                // origin or token.
                if (!result.ContainsKey(key)) result[key] = value;
            }
            return result;
        }
    }
}
