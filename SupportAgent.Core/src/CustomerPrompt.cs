namespace SupportAgent.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// One question the server wants answered on the customer's screen, parsed from a PROMPT
    /// frame. Pure string logic -- no UI, no Win32 -- so it stays unit-testable. Every limit here
    /// is the agent's own.
    /// </summary>
    public sealed class CustomerPrompt
    {
        /// <summary>
        /// Lower clamp for the server's timeoutMs; smaller values are raised to 5 seconds.
        /// </summary>
        public const int MinTimeoutMs = 5000;

        /// <summary>10 minutes: the longest a prompt may wait for the customer.</summary>
        public const int MaxTimeoutMs = 600000;

        /// <summary>
        /// Used when the frame has no numeric timeoutMs, or when it is NaN.
        /// </summary>
        public const int DefaultTimeoutMs = 120000;

        /// <summary>
        /// Options past this count are dropped from Options but still counted in TotalOptions.
        /// </summary>
        public const int MaxOptions = 5;

        public const int MaxTextLength = 500;

        public const int MaxLabelLength = 80;

        public const int MaxAnswerTextLength = 500;

        /// <summary>Answer ids for a prompt that carries no options and no free text.</summary>
        public const string YesId = "yes";
        /// <summary>
        /// These two ids are the only answers IsOffered accepts for a yes/no prompt.
        /// </summary>
        public const string NoId = "no";

        private CustomerPrompt(string promptId, string text, IReadOnlyList<PromptOption> options, int totalOptions, int timeoutMs, bool freeText)
        {
            PromptId = promptId;
            Text = text;
            Options = options;
            TotalOptions = totalOptions;
            TimeoutMs = timeoutMs;
            FreeText = freeText;
        }

        public string PromptId { get; }

        public string Text { get; }

        /// <summary>The choices, already bounded to <see cref="MaxOptions"/>. Empty for a yes/no
        /// or free-text prompt.</summary>
        public IReadOnlyList<PromptOption> Options { get; }

        /// <summary>How many usable options the frame carried, including any beyond <see cref="MaxOptions"/>.</summary>
        public int TotalOptions { get; }

        public int TimeoutMs { get; }

        /// <summary>True when the surface must offer a typing box.</summary>
        public bool FreeText { get; }

        /// <summary>
        /// A prompt with no usable options and no freeText flag falls back to yes/no.
        /// </summary>
        public bool IsYesNo { get { return Options.Count == 0 && !FreeText; } }

        /// <summary>
        /// Parses one wire frame.
        /// Null means "there is no usable prompt inside this frame" — a prompt without an id or
        /// without text has nothing to answer and nothing to say. Never throws.
        /// </summary>
        public static CustomerPrompt From(ServerFrame frame)
        {
            // Only frames whose Kind is exactly "prompt" are parsed; anything else yields null.
            if (frame.Kind != "prompt") return null;

            var id = frame.PromptId;
            // Whitespace-only or overlong ids are rejected; an accepted id is kept untrimmed.
            if (id == null || id.Trim().Length == 0 || id.Length > 100) return null;

            var text = (frame.Text ?? string.Empty).Trim();
            if (text.Length == 0) return null;
            // Truncated text keeps the cap: 499 characters plus the ellipsis makes 500.
            if (text.Length > MaxTextLength) text = text.Substring(0, MaxTextLength - 1) + "…";

            var raw = frame.Raw;

            var options = new List<PromptOption>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var totalOptions = 0;
            // A missing or non-array "options" leaves the prompt with no options.
            var rawOptions = raw["options"] as JArray;
            if (rawOptions != null)
            {
                foreach (var entry in rawOptions)
                {
                    var o = entry as JObject;
                    if (o == null) continue;
                    var oid = o["id"] != null && o["id"].Type == JTokenType.String ? o["id"].Value<string>() : null;
                    var label = o["label"] != null && o["label"].Type == JTokenType.String ? o["label"].Value<string>() : null;
                    // An option the customer could not choose or recognize is noise, and a
                    // repeated id keeps only its first option.
                    if (oid == null || oid.Length == 0 || oid.Length > 100) continue;
                    label = (label ?? string.Empty).Trim();
                    if (label.Length == 0) continue;
                    // Duplicates are dropped before counting, so TotalOptions counts distinct ids.
                    if (!seen.Add(oid)) continue;
                    totalOptions++;
                    if (options.Count >= MaxOptions) continue;
                    // Labels longer than 80 become 79 characters plus "…".
                    if (label.Length > MaxLabelLength) label = label.Substring(0, MaxLabelLength - 1) + "…";
                    options.Add(new PromptOption(oid, label));
                }
            }

            // Free text is offered only when no option survived and freeText is a real JSON true.
            bool freeText = options.Count == 0
                            && raw["freeText"] != null && raw["freeText"].Type == JTokenType.Boolean
                            && raw["freeText"].Value<bool>();

            var timeoutMs = DefaultTimeoutMs;
            var rawTimeout = raw["timeoutMs"];
            if (rawTimeout != null && (rawTimeout.Type == JTokenType.Integer || rawTimeout.Type == JTokenType.Float))
            {
                double d = rawTimeout.Value<double>();
                // NaN is skipped; infinities and huge values clamp, e.g. 1e12 becomes 600000 and 0
                // becomes 5000.
                if (!double.IsNaN(d))
                    timeoutMs = (int)Math.Min(MaxTimeoutMs, Math.Max(MinTimeoutMs, d));
            }

            return new CustomerPrompt(id, text, options, totalOptions, timeoutMs, freeText);
        }

        /// <summary>
        /// The PROMPT_ANSWER frame for whatever the customer did with this prompt. Never throws:
        /// anything that is not a choice we can honor becomes a dismissal.
        /// </summary>
        public string AnswerFrame(PromptReply reply)
        {
            // A dismissal wins over any id or text the reply also carries.
            if (reply.Dismissed) return AgentFrames.PromptAnswer(PromptId, null, null, true);

            if (FreeText)
            {
                var typed = (reply.Text ?? string.Empty).Trim();
                // Blank typed text counts as a dismissal rather than an empty answer.
                if (typed.Length == 0) return AgentFrames.PromptAnswer(PromptId, null, null, true);
                // Trimmed answer text is cut to 500 characters, without an ellipsis.
                if (typed.Length > MaxAnswerTextLength) typed = typed.Substring(0, MaxAnswerTextLength);
                return AgentFrames.PromptAnswer(PromptId, null, typed, false);
            }

            // Only ids this prompt actually offered are sent; anything else is a dismissal.
            if (reply.AnswerId != null && IsOffered(reply.AnswerId))
                return AgentFrames.PromptAnswer(PromptId, reply.AnswerId, null, false);

            return AgentFrames.PromptAnswer(PromptId, null, null, true);
        }

        /// <summary>
        /// Interprets what the customer typed in a console surface. A yes/no prompt accepts the
        /// words either language would use; a numbered prompt accepts the digit printed before
        /// its label; a free-text prompt takes the whole line. Anything else is not an answer.
        /// </summary>
        public PromptReply ParseTyped(string line)
        {
            string s = (line ?? string.Empty).Trim();
            // Blank input is PromptReply.None, which the answer frame treats as dismissed.
            if (s.Length == 0) return PromptReply.None;

            if (FreeText) return PromptReply.Typed(s);

            if (IsYesNo)
            {
                // Accented and unaccented Vietnamese forms plus English forms match after
                // lowercasing.
                switch (s.ToLowerInvariant())
                {
                    case "co": case "có": case YesId: case "c": case "y":
                        return PromptReply.Chose(YesId);
                    case NoId: case "khong": case "không": case "k": case "n":
                        return PromptReply.Chose(NoId);
                    default:
                        return PromptReply.None;
                }
            }

            int number;
            // NumberStyles.None rejects signs and spaces inside; "2" picks Options[1].
            if (int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out number)
                && number >= 1 && number <= Options.Count)
                return PromptReply.Chose(Options[number - 1].Id);

            return PromptReply.None;
        }

        /// <summary>
        /// The words the customer saw for an answer id.
        /// Empty when the id is not one this prompt offered.
        /// </summary>
        public string LabelFor(string answerId)
        {
            if (IsYesNo)
                return answerId == YesId ? "Có" : answerId == NoId ? "Không" : string.Empty;

            foreach (var option in Options)
                if (option.Id == answerId) return option.Label;
            return string.Empty;
        }

        private bool IsOffered(string answerId)
        {
            // Yes/no prompts accept only the fixed ids, whatever the frame's options said.
            if (IsYesNo) return answerId == YesId || answerId == NoId;
            foreach (var option in Options)
                if (option.Id == answerId) return true;
            return false;
        }
    }

    /// <summary>One labelled choice from a PROMPT frame: an answer id and the words the customer sees.</summary>
    public sealed class PromptOption
    {
        public PromptOption(string id, string label)
        {
            Id = id;
            Label = label;
        }

        public string Id { get; }

        public string Label { get; }
    }

    /// <summary>What the customer did with a prompt, as a surface reports it.</summary>
    public sealed class PromptReply
    {
        private PromptReply(string answerId, string text, bool dismissed)
        {
            AnswerId = answerId;
            Text = text;
            Dismissed = dismissed;
        }

        /// <summary>The id the customer chose; null when the prompt asked for free text or was dismissed.</summary>
        public string AnswerId { get; }

        /// <summary>The words the customer typed for a free-text prompt; null otherwise.</summary>
        public string Text { get; }

        public bool Dismissed { get; }

        public static PromptReply Chose(string answerId) { return new PromptReply(answerId, null, false); }

        public static PromptReply Typed(string text) { return new PromptReply(null, text, false); }

        /// <summary>
        /// Shared instance; a reply that carries no answer is treated as dismissed.
        /// </summary>
        public static readonly PromptReply None = new PromptReply(null, null, true);
    }
}
