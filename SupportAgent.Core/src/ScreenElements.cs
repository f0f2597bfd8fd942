using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    // Inventory of the active window for screen assist — the consent
    // boundary from the assist spec. Everything the helper may send is
    // built (or validated) here; the Windows side only harvests raw
    // programmatic names and magnitudes, and everything that would
    // identify the monitor or its contents is re-checked here.
    public static class ScreenElements
    {
        /// <summary>
        /// Caps the inventory at 300 entries; Result stops at this count and marks the frame
        /// truncated when more were harvested.
        /// </summary>
        public const int MaxElements = 300;
        public const int MaxName = 80;
        public const int MaxTitle = 120;
        public const int MaxRequestId = 64;

        // The harvest budget: the Windows side stops walking the
        // accessibility tree at the deadline and reports what it has,
        // truncated. One request can never pin the helper; on deadline
        // the bridge answers read_failed instead — an un-annotated
        // screenshot, schema-compatible, never a silent wrong point.
        public const int BudgetMs = 1500;

        /// <summary>
        /// Ordinal, so role matching is case-sensitive: "button" is not interactive, only "Button"
        /// is.
        /// </summary>
        static readonly HashSet<string> Interactive = new HashSet<string>(StringComparer.Ordinal)
        {
            "Button", "MenuItem", "TabItem", "ListItem", "TreeItem",
            "Hyperlink", "CheckBox", "RadioButton", "ComboBox", "Edit",
            "SplitButton", "DataItem"
        };

        /// <summary>
        /// Case-insensitive, so "Chrome.EXE" and "chrome" both match once IsBrowser strips the
        /// extension.
        /// </summary>
        static readonly HashSet<string> Browsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // The window processes that draw a tabbed browser chrome.
            "chrome", "msedge", "firefox", "brave", "opera", "browser",
            "coccoc", "vivaldi", "iexplore"
        };

        public static bool IsInteractive(string role) { return Interactive.Contains(role); }

        public static bool IsBrowser(string process)
        {
            // A null process is treated as empty, which matches no entry, so the answer is false
            // rather than an exception.
            var name = (process ?? "").Trim();
            // Only a trailing ".exe" is removed, so "chrome.exe" becomes "chrome" but
            // "chrome.exe.bak" stays unmatched.
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 4);
            return Browsers.Contains(name);
        }

        // "UIA_ButtonControlTypeId" -> "Button". The element kind is the
        // only server-trusted field, but it is run through the same
        // role-as-data wrapping as names on the server side.
        public static string RoleOf(string programmaticName)
        {
            // Null or empty yields "", which is not in Interactive, so IsInteractive on the result
            // is false.
            if (string.IsNullOrEmpty(programmaticName)) return "";
            // LastIndexOf keeps only the final segment, so "A.B.Button" gives "Button"; a name
            // with no dot is returned whole.
            var dot = programmaticName.LastIndexOf('.');
            return dot < 0 ? programmaticName : programmaticName.Substring(dot + 1);
        }

        // Correlation id: echoed verbatim or the result is unroutable. A
        // present-but-unusable id is a protocol error on the screen paths,
        // never a best-effort reply: we refuse to attach an inventory to a
        // request we cannot correlate.
        public static string RequestIdOf(JObject raw)
        {
            // A non-string id, such as the number 5, is rejected rather than converted, so the
            // echoed id always matches the request byte for byte.
            if (!(raw["requestId"] is JValue v) || v.Type != JTokenType.String) return null;
            var id = (v.Value<string>() ?? "");
            // An empty id or one over 64 characters returns null; callers treat null as an id they
            // cannot correlate.
            if (id.Length == 0 || id.Length > MaxRequestId) return null;
            return id;
        }

        // Strict helper-side cleaning (server-side frames get the exact
        // same treatment before they reach the prompt or the hub string
        // budget):
        // - strips control characters — names can embed newlines that
        //   would otherwise look like prompt structure,
        // - collapses whitespace runs,
        // - bounds the length.
        public static string CleanText(string text, int max = MaxName)
        {
            // Null and empty both give "", so Result never writes a null name or title.
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            foreach (var c in text)
                sb.Append(char.IsControl(c) ? ' ' : c);
            // Only runs of spaces collapse; a lone control character becomes one space, so
            // "a\n\nb" becomes "a b".
            var cleaned = Regex.Replace(sb.ToString(), @" {2,}", " ").Trim();
            // Truncation can cut mid-word; TrimEnd drops a trailing space left by the cut, so the
            // result may be shorter than max.
            if (cleaned.Length > max) cleaned = cleaned.Substring(0, max).TrimEnd();
            return cleaned;
        }

        // Normalized monitor-relative rect. The helper knows monitor edges
        // but must never transmit them; it clips the raw element bounds to
        // the monitor, then reports origin and size in fixed [0,1]
        // fractions. An element wholly on another monitor yields no rect,
        // so it is dropped rather than dragged into the inventory.
        public static double[] NormalizeRect(double left, double top, double width, double height,
                                             int monitorX, int monitorY, int monitorWidth, int monitorHeight)
        {
            // A non-positive monitor size would divide by zero below, so it yields no rect.
            if (monitorWidth <= 0 || monitorHeight <= 0) return null;

            // A non-finite bound is unmappable — NaN from 0*Infinity in
            // real UIA bounds — and NaN/Infinity can never pass as a
            // normalized rect.
            if (double.IsNaN(left) || double.IsNaN(top) || double.IsNaN(width) || double.IsNaN(height))
                return null;
            if (double.IsInfinity(left) || double.IsInfinity(top) || double.IsInfinity(width) || double.IsInfinity(height))
                return null;

            // Checked before clipping, so a degenerate element is dropped even when it sits on the
            // monitor.
            if (width <= 0 || height <= 0) return null;

            var l = Math.Max(left, monitorX);
            var t = Math.Max(top, monitorY);
            var r = Math.Min(left + width, monitorX + monitorWidth);
            var b = Math.Min(top + height, monitorY + monitorHeight);
            // Clipping leaves nothing when the element is wholly off this monitor; touching edges
            // (r == l) count as no overlap too.
            if (r <= l || b <= t) return null;

            // Example: monitor 1920x1080 at (0,0), element (960,540,192,108) gives [0.5, 0.5, 0.1,
            // 0.1]; rounding to four places bounds the precision sent.
            return new[]
            {
                Math.Round((l - monitorX) / monitorWidth, 4),
                Math.Round((t - monitorY) / monitorHeight, 4),
                Math.Round((r - l) / monitorWidth, 4),
                Math.Round((b - t) / monitorHeight, 4)
            };
        }

        public static string Result(string requestId, int monitor, string title, string process,
                                    IList<ScreenElement> elements, bool truncated = false)
        {
            var arr = new JArray();
            // Assumes every element's Rect has four entries; NormalizeRect's null results must be
            // filtered out before this point.
            for (var i = 0; i < elements.Count && i < MaxElements; i++)
            {
                var e = elements[i];
                arr.Add(new JObject
                {
                    // Dense index within the inventory.
                    ["id"] = i + 1,
                    ["name"] = CleanText(e.Name, MaxName),
                    ["role"] = e.Role,
                    ["rect"] = new JArray(e.Rect[0], e.Rect[1], e.Rect[2], e.Rect[3]),
                    ["enabled"] = e.Enabled
                });
            }
            var frame = new JObject
            {
                ["type"] = "screenElementsResult",
                ["requestId"] = requestId,
                ["monitor"] = monitor,
                ["window"] = new JObject
                {
                    ["title"] = CleanText(title, MaxTitle),
                    ["process"] = CleanText(process, 64)
                },
                ["elements"] = arr
            };
            // Set when either the harvester reported a deadline cut or the list exceeded
            // MaxElements; the key is absent, not false, otherwise.
            if (truncated || elements.Count > MaxElements) frame["truncated"] = true;
            return frame.ToString(Formatting.None);
        }

        /// <summary>
        /// Same frame type as a success, so the receiver routes both by requestId and tells them
        /// apart by the error key.
        /// </summary>
        public static string Error(string requestId, string error)
        {
            return new JObject
            {
                ["type"] = "screenElementsResult",
                ["requestId"] = requestId,
                ["error"] = error
            }.ToString(Formatting.None);
        }
    }

    /// <summary>One element of the active window, as the app reads it for a screenElements request.</summary>
    public sealed class ScreenElement
    {
        public ScreenElement(string name, string role, double[] rect, bool enabled)
        {
            Name = name;
            Role = role;
            Rect = rect;
            Enabled = enabled;
        }

        public string Name { get; }
        public string Role { get; }
        public double[] Rect { get; }
        public bool Enabled { get; }
    }
}
