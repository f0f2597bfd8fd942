using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SupportAgent.Core
{
    /// <summary>
    /// Reporting helpers for printer setup: the portal token behind a download, why an
    /// install did not happen, the connection a port name implies, and which printers
    /// appeared after an install.
    /// </summary>
    public static class SetupFunnel
    {
        /// <summary>
        /// Multiline lets the anchors match the HostUrl line anywhere in the record.
        /// </summary>
        static readonly Regex HostUrlLine = new Regex(@"^\s*HostUrl\s*=\s*(\S+)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        static readonly Regex TokenShape = new Regex("^[A-Za-z0-9_-]{1,16}$");

        /// <summary>
        /// The portal identifier (<c>?t=</c>) in the HostUrl line of an installer's
        /// Zone.Identifier record, or null when there is none or it is not well-formed.
        /// </summary>
        public static string DownloadToken(string zoneIdentifier)
        {
            if (string.IsNullOrEmpty(zoneIdentifier)) return null;
            var m = HostUrlLine.Match(zoneIdentifier);
            if (!m.Success) return null;
            Uri u;
            if (!Uri.TryCreate(m.Groups[1].Value, UriKind.Absolute, out u)) return null;
            // Only web downloads carry a portal token; other schemes yield null.
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return null;
            var pairs = u.Query.TrimStart('?').Split('&');
            foreach (var pair in pairs)
            {
                var eq = pair.IndexOf('=');
                // Only the exact, case-sensitive key "t" counts; "T=" or "=x" are skipped.
                if (eq <= 0 || !string.Equals(pair.Substring(0, eq), "t", StringComparison.Ordinal))
                    continue;
                var value = pair.Substring(eq + 1);
                // The first "t" decides: a malformed value gives null even if a later one is
                // well-formed.
                return TokenShape.IsMatch(value) ? value : null;
            }
            return null;
        }

        /// <summary>
        /// Why a setup offer did or did not install, in the words the report stores.
        /// </summary>
        public static string OutcomeReason(SetupProposal proposal, bool? installOk)
        {
            // An install result overrides every other reason.
            if (installOk == true) return "installed";
            if (installOk == false) return "failed";
            if (proposal.State == SetupState.NeedsDriver) return "no-driver";
            if (proposal.State == SetupState.NeedsPort) return "no-port";
            // An unticked offer on a LAN connection is reported apart from other unticked offers.
            if (!proposal.Preselected) return proposal.Connection == "lan" ? "office-lan" : "not-ticked";
            return "closed";
        }

        /// <summary>
        /// The connection a port name implies: USB, COM or Bluetooth by prefix, otherwise LAN.
        /// </summary>
        public static string Connection(string port)
        {
            var p = (port ?? string.Empty).Trim().ToUpperInvariant();
            // Prefix tests run on the trimmed, upper-cased name, so "usb001" is "usb"; null or
            // empty yields "lan".
            if (p.StartsWith("USB", StringComparison.Ordinal)) return "usb";
            if (p.StartsWith("COM", StringComparison.Ordinal)) return "com";
            if (p.StartsWith("BTH", StringComparison.Ordinal)) return "bluetooth";
            return "lan";
        }

        /// <summary>
        /// The printers now present none of whose names (its name or any queue) were known
        /// before or named by the app, compared case-insensitively. Empty without a baseline.
        /// </summary>
        public static List<InstalledPrinter> Appeared(IEnumerable<string> before, IEnumerable<InstalledPrinter> now, IEnumerable<string> byApp)
        {
            if (before == null) return new List<InstalledPrinter>();  // no baseline: appearance unknowable
            var known = new HashSet<string>(before, StringComparer.OrdinalIgnoreCase);
            // byApp must not be null; only before is allowed to be.
            var made = new HashSet<string>(byApp, StringComparer.OrdinalIgnoreCase);
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(now, p =>
                !System.Linq.Enumerable.Any(System.Linq.Enumerable.Concat(p.Queues, new[] { p.Name }),
                    q => known.Contains(q) || made.Contains(q))));
        }
    }
}
