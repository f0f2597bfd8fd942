/*
 * Builds the outgoing JSON frames for screen-share and remote-control state, and turns a raw
 * screenStart frame into bounded parameters. ScreenStartRequest reads each numeric field through
 * ReadNumber, which falls back to a default when the field is missing or not a number, then clamps
 * it; the mask list goes through MaskedApps.Parse. QualityOf and WidthOf apply the same clamping
 * to a raw object without building a whole request.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    public static class ScreenFrames
    {
        public static string State(string state, JObject extra)
        {
            // Cloning keeps the caller's extra object unchanged; type and state are written
            // afterwards, so they override any keys of the same name in extra.
            var o = extra != null ? (JObject)extra.DeepClone() : new JObject();
            o["type"] = "screenState";
            o["state"] = state;
            return o.ToString(Formatting.None);
        }
    }

    /// <summary>Frames of the remote-control channel, the sibling of the screen-share state.</summary>
    public static class ControlFrames
    {
        public static string State(string state)
        {
            return new JObject { ["type"] = "controlState", ["state"] = state }.ToString(Formatting.None);
        }
    }

    /// <summary>Validated screenStart parameters.</summary>
    public sealed class ScreenStartRequest
    {
        public ScreenStartRequest(ServerFrame frame)
        {
            var raw = frame.Raw;
            // A missing or non-string viewer falls back to the fixed default name, and either
            // value is then cut to 80 characters.
            Viewer = (raw["viewer"] != null && raw["viewer"].Type == JTokenType.String
                ? raw["viewer"].Value<string>() : null) ?? "Nhân viên hỗ trợ";
            if (Viewer.Length > 80) Viewer = Viewer.Substring(0, 80);
            Monitor = Clamp(ReadNumber(raw["monitor"], 0), 0, 8);
            // Fps is clamped to [0.5, 5] but not rounded, so 0.7 stays 0.7 and 12 becomes 5.
            Fps = Math.Min(5, Math.Max(0.5, ReadNumber(raw["fps"], 2)));
            MaxWidth = Clamp(ReadNumber(raw["maxWidth"], 1280), 640, 1920);
            JpegQuality = QualityOf(raw);
            Tiles = raw["tiles"] != null && raw["tiles"].Type == JTokenType.Boolean
                    && raw["tiles"].Value<bool>();
            MaskApps = MaskedApps.Parse(raw["maskApps"]);
        }

        /// <summary>The requested JPEG quality as a percentage, clamped to
        /// [40, 85].</summary>
        public static long QualityOf(JObject raw)
        {
            // A fraction clamped to [0.4, 0.85], then scaled: missing gives 62, 0.9 gives 85, and
            // a percent-style 70 also clamps to 85.
            var q = ReadNumber(raw["quality"], 0.62);
            return (long)Math.Round(Math.Min(0.85, Math.Max(0.4, q)) * 100);
        }

        /// <summary>The requested width, clamped like <see cref="MaxWidth"/>.</summary>
        public static int WidthOf(JObject raw)
        {
            return Clamp(ReadNumber(raw["maxWidth"], 1280), 640, 1920);
        }

        public string Viewer { get; }
        public int Monitor { get; }
        public double Fps { get; }
        public int MaxWidth { get; }
        public long JpegQuality { get; }
        public bool Tiles { get; }
        public string[] MaskApps { get; }

        private static double ReadNumber(JToken token, double fallback)
        {
            if (token == null) return fallback;
            return token.Type == JTokenType.Integer || token.Type == JTokenType.Float
                ? token.Value<double>() : fallback;
        }

        private static int Clamp(double value, int min, int max)
        {
            // Rounds before clamping, with Math.Round's default to-even midpoint: 7.6 gives 8, 2.5
            // gives 2, -1 gives 0.
            return (int)Math.Min(max, Math.Max(min, Math.Round(value)));
        }
    }

    /// <summary>Bounded, validated process-name mask list.</summary>
    public static class MaskedApps
    {
        public const int MaxCount = 30;
        public const int MaxLength = 64;

        static readonly System.Text.RegularExpressions.Regex Valid =
            new System.Text.RegularExpressions.Regex(@"^[a-z0-9._ -]+\.exe$");

        public static string[] Parse(Newtonsoft.Json.Linq.JToken token)
        {
            var result = new System.Collections.Generic.List<string>();
            // Anything but an array yields an empty array, never null.
            if (!(token is Newtonsoft.Json.Linq.JArray arr)) return result.ToArray();
            foreach (var item in arr)
            {
                if (item.Type != Newtonsoft.Json.Linq.JTokenType.String) continue;
                // Trimming and lowercasing come before the pattern and duplicate checks, so "
                // Chrome.EXE" and "chrome.exe" count as the same entry.
                var name = (item.Value<string>() ?? "").Trim().ToLowerInvariant();
                if (name.Length == 0 || name.Length > MaxLength) continue;
                if (!Valid.IsMatch(name) || result.Contains(name)) continue;
                result.Add(name);
                // Stops once 30 distinct valid names are kept; later items are ignored.
                if (result.Count >= MaxCount) break;
            }
            return result.ToArray();
        }
    }
}
