using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>
    /// The guide bar state message: the helper has
    /// no model, so the server tells it WHICH step to show, not what to say
    /// — and any malformed value is confined to presentation. An unreadable
    /// `state` is a protocol error (the caller warns and ignores); an
    /// unreadable `step` or `target` degrades to step "" / a centered bar.
    /// Hide carries no payload and is not a Frame.
    /// </summary>
    public sealed class GuideBarFrame
    {
        /// <summary>
        /// Step text, note and step number are bounded here so a malformed server value stays a
        /// presentation problem.
        /// </summary>
        public const int MaxStepText = 300;
        public const int MaxNote = 120;
        public const int MaxStep = 999;

        private GuideBarFrame(bool show, int step, string text, GuideTarget target, bool busy, string note)
        {
            Show = show;
            Step = step;
            Text = text;
            Target = target;
            Busy = busy;
            Note = note;
        }

        public bool Show { get; }
        public int Step { get; }
        public string Text { get; }
        public GuideTarget Target { get; }
        public bool Busy { get; }
        public string Note { get; }

        public static GuideBarFrame Hide()
        {
            // Hide uses step 0 and a null target, so the bar has nothing to point at.
            return new GuideBarFrame(false, 0, "", null, false, "");
        }

        /// <summary>Parses a state:"show" frame; null when the state value
        /// itself is unreadable (the only helper-side protocol error).</summary>
        public static GuideBarFrame From(JObject raw)
        {
            // A non-string state, such as true or 1, is read as null and reaches the
            // protocol-error return.
            var state = raw["state"] != null && raw["state"].Type == JTokenType.String
                ? raw["state"].Value<string>() : null;
            if (state == "hide") return Hide();
            // Any string other than "show" or "hide", including a different casing, is a protocol
            // error.
            if (state != "show") return null;

            var step = 0;
            var text = "";
            if (raw["step"] is JObject stepOb)
            {
                var n = stepOb["n"];
                // Float is accepted, and Math.Round uses banker's rounding: 2.5 becomes step 2,
                // and 1e9 clamps to 999.
                if (n != null && (n.Type == JTokenType.Integer || n.Type == JTokenType.Float))
                {
                    var v = n.Value<double>();
                    // NaN is skipped explicitly because casting NaN to int gives an unspecified
                    // value; infinities clamp through Min/Max.
                    if (!double.IsNaN(v)) step = (int)Math.Max(0, Math.Min(MaxStep, Math.Round(v)));
                }
                text = Clean(stepOb["text"], MaxStepText, true);
            }

            // Only a JSON boolean true sets busy; the string "true" or the number 1 leaves it
            // false.
            var busy = raw["busy"] != null && raw["busy"].Type == JTokenType.Boolean
                       && raw["busy"].Value<bool>();
            var note = Clean(raw["note"], MaxNote, false);
            var targetOb = raw["target"] as JObject;
            // A target object without a usable rect yields null, so the bar centers with no
            // pointer.
            var target = targetOb != null ? GuideTarget.From(targetOb["rect"]) : null;

            return new GuideBarFrame(true, step, text, target, busy, note);
        }

        /// <summary>
        /// Strict control-character cleaning for every string the bar
        /// renders: strips control characters (keeping newlines when asked),
        /// collapses horizontal whitespace runs, bounds the length.
        /// </summary>
        internal static string Clean(JToken token, int max, bool keepNewlines)
        {
            // A non-string token, such as a number, renders as "" rather than its JSON text.
            if (token == null || token.Type != JTokenType.String) return "";
            var text = token.Value<string>() ?? "";
            var sb = new System.Text.StringBuilder(text.Length);
            foreach (var c in text)
            {
                if (c == '\n' && keepNewlines) sb.Append('\n');
                else if (c == '\r') continue;              // CRLF collapses to one break
                else sb.Append(char.IsControl(c) ? ' ' : c);
            }
            // Horizontal whitespace only: step text keeps its newlines.
            var cleaned = System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @"[ \t]{2,}", " ");
            // Removes spaces around line breaks so the newline collapse below sees consecutive
            // breaks.
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @" *\n *", "\n");
            // Keeps at most one blank line between paragraphs; when newlines are dropped this
            // never matches, because they already became spaces.
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\n{3,}", "\n\n").Trim();
            // Length is counted after cleaning, so collapsed whitespace does not use up the
            // budget.
            if (cleaned.Length > max) cleaned = cleaned.Substring(0, max).TrimEnd();
            return cleaned;
        }
    }
}
