/*
 * Turns the raw JSON of a server frame into an immutable marker, and returns null when the frame
 * gives nothing drawable. Kinds outside the five known ones are dropped. Points outside the unit
 * square are discarded and at most 400 are kept. A label keeps one anchor point and cleaned,
 * length-capped text. Color, id, time-to-live and pulse are read leniently, with defaults for
 * absent or badly typed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>
    /// A marker the support technician sends during a screen view: a pointer,
    /// pen path, arrow, box or label. Each vertex is a fraction (0..1) of the
    /// shared screen's size. <see cref="Pulse"/> applies to boxes and labels only.
    /// </summary>
    public sealed class ScreenAnnotation
    {
        public const int MaxLabelText = 120;

        /// <summary>
        /// Returns null for an unknown kind, a missing or empty points array, no surviving point,
        /// or a label whose cleaned text is empty.
        /// </summary>
        public static ScreenAnnotation From(ServerFrame frame)
        {
            var o = frame.Raw;
            var kind = o["kind"]?.Type == Newtonsoft.Json.Linq.JTokenType.String ? o["kind"].Value<string>() : null;
            if (kind != "pointer" && kind != "pen" && kind != "arrow" && kind != "box" && kind != "label")
                return null;
            if (!(o["points"] is Newtonsoft.Json.Linq.JArray pts) || pts.Count == 0)
                return null;
            var list = new List<double[]>();
            foreach (var pt in pts)
            {
                // Entries that are not arrays of at least two elements are skipped, and elements
                // after the first two are ignored.
                if (!(pt is Newtonsoft.Json.Linq.JArray xy) || xy.Count < 2) continue;
                // A non-numeric coordinate becomes -1, so the range check below discards the
                // point.
                double x = xy[0].Type == Newtonsoft.Json.Linq.JTokenType.Float
                        || xy[0].Type == Newtonsoft.Json.Linq.JTokenType.Integer
                    ? xy[0].Value<double>() : -1;
                double y = xy[1].Type == Newtonsoft.Json.Linq.JTokenType.Float
                        || xy[1].Type == Newtonsoft.Json.Linq.JTokenType.Integer
                    ? xy[1].Value<double>() : -1;
                if (x < 0 || x > 1 || y < 0 || y > 1) continue;
                list.Add(new[] { x, y });
                // The cap counts kept points only. With 500 valid points, the first 400 survive.
                if (list.Count >= 400) break;
            }
            if (list.Count == 0) return null;
            var text = "";
            if (kind == "label")
            {
                var raw = o["text"]?.Type == Newtonsoft.Json.Linq.JTokenType.String
                    ? o["text"].Value<string>()
                    : "";
                text = raw ?? "";
                // Control characters become spaces, then runs of spaces collapse and the ends are
                // trimmed. For example, "Hi\n\nthere" becomes "Hi  there", then "Hi there".
                var cleaned = new System.Text.StringBuilder(text.Length);
                foreach (var ch in text)
                    cleaned.Append(char.IsControl(ch) ? ' ' : ch);
                text = Regex.Replace(cleaned.ToString(), " {2,}", " ").Trim();
                if (text.Length == 0) return null;
                // The text is cut to 120 characters and then trimmed at the end, so it can end up
                // shorter than 120.
                if (text.Length > MaxLabelText)
                    text = text.Substring(0, MaxLabelText).TrimEnd();
                // A label is drawn at a single spot, so only its first valid point is kept.
                list.RemoveRange(1, list.Count - 1);
            }
            var color = o["color"]?.Type == Newtonsoft.Json.Linq.JTokenType.String
                ? o["color"].Value<string>() ?? ""
                : "";
            // Anything other than exactly # plus six hex digits, such as "red" or "#fff", falls
            // back to the default color.
            if (!Regex.IsMatch(color, "^#[0-9a-fA-F]{6}$")) color = "#e11d48";
            var id = o["id"]?.Type == Newtonsoft.Json.Linq.JTokenType.String
                ? o["id"].Value<string>() ?? ""
                : "";
            // A missing or non-string id becomes empty, and a longer id is cut to 40 characters.
            if (id.Length > 40) id = id.Substring(0, 40);
            var ttl = AnnotationLife.ParseTtl(o["ttl"]);
            // Pulse is read only for boxes and labels. A non-boolean value counts as false.
            var pulse = (kind == "box" || kind == "label")
                     && o["pulse"]?.Type == Newtonsoft.Json.Linq.JTokenType.Boolean
                      ? o["pulse"].Value<bool>() : false;
            return new ScreenAnnotation(id, kind, list.ToArray(), color, text, ttl, pulse);
        }

        /// <summary>
        /// The constructor validates nothing, so only From enforces the ranges and caps above.
        /// </summary>
        public ScreenAnnotation(string id, string kind, double[][] points, string color, string text = "",
            int? ttl = null, bool pulse = false)
        {
            Id = id;
            Kind = kind;
            Points = points;
            Color = color;
            Text = text;
            Ttl = ttl;
            Pulse = pulse;
        }

        public string Id { get; }
        public string Kind { get; }
        public double[][] Points { get; }
        public string Color { get; }
        public string Text { get; }
        public int? Ttl { get; }
        public bool Pulse { get; }
    }
}
