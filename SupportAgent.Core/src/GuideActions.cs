using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>
    /// Built-in bar-button vocabulary: the only actions the helper relays
    /// are allowlisted data. Done and Stop are LOCAL actions: the helper
    /// never runs a command, never saves the guide, and never stops it
    /// itself.
    /// </summary>
    public static class GuideActions
    {
        public const string Done = "done";
        public const string NotFound = "not_found";
        // Local cancellation only: the helper must NOT stop/end the guide.
        public const string Stop = "stop";

        /// <summary>The one customer-authored action channel: an "Ask"
        /// chip sends the typed text as a guideAction{action:"ask",text}.
        /// Local like every member here: the helper still never stops or
        /// ends the guide itself.</summary>
        public const string Ask = "ask";
        public const int MaxAskText = 500;

        /// <summary>{"type":"guideAction","action":"done"} — the bar's
        /// button payload. Null for anything off-vocabulary, which also
        /// keeps control characters in the cleaned text out of the protocol.
        /// `text` applies ONLY to ask; any other action drops it (a caller
        /// can never smuggle a second command through Done).</summary>
        public static string Build(string action, string text = null)
        {
            // Ordinal string equality, so "Done" or "DONE" is off-vocabulary and yields null.
            if (action != Done && action != NotFound && action != Stop && action != Ask)
                return null;
            var o = new JObject { ["type"] = "guideAction", ["action"] = action };
            if (action == Ask)
            {
                // Ask text is cleaned without newlines, so it always goes out as one line of at
                // most 500 characters.
                var cleaned = GuideBarFrame.Clean(new JValue(text ?? ""), MaxAskText, false);
                // An ask that cleans to nothing is refused rather than sent empty.
                if (cleaned.Length == 0) return null;
                o["text"] = cleaned;
            }
            return o.ToString(Formatting.None);
        }
    }

    /// <summary>
    /// Local-action rate limit: at most one button click every 500 ms,
    /// and ask additionally gets its own 2 s floor (a text-spam guard that
    /// never trips Done/Stop). Time is passed in so the policy unit-tests
    /// deterministically.
    /// </summary>
    public sealed class GuideActionLimiter
    {
        public const long MinGapMs = 500;
        public const long AskGapMs = 2000;
        private long? _last;
        private long? _lastAsk;

        public bool Allow(string action, long nowMs)
        {
            // A rejected click does not update either timestamp, so repeated refused clicks never
            // extend the wait.
            if (_last != null && nowMs - _last.Value < MinGapMs) return false;
            // Example: ask at 0, done at 600 allowed, ask at 1200 refused (under 2000 since the
            // last ask), ask at 2100 allowed.
            if (action == GuideActions.Ask && _lastAsk != null && nowMs - _lastAsk.Value < AskGapMs)
                return false;
            _last = nowMs;
            if (action == GuideActions.Ask) _lastAsk = nowMs;
            return true;
        }
    }

    /// <summary>
    /// Advisory completion evidence: reports that the customer pressed the
    /// step's target. Strictly advisory — button Done and task_completed
    /// keep their plain semantics.
    /// </summary>
    public static class GuideEvidence
    {
        public const string Pressed = "target_pressed";

        public static string PressedFrame(int step)
        {
            // Step 0, meaning no step, never produces evidence; the upper bound mirrors the bar's
            // MaxStep.
            if (step < 1 || step > GuideBarFrame.MaxStep) return null;
            return new JObject
            {
                ["type"] = "guideEvidence",
                ["step"] = step,
                ["kind"] = Pressed
            }.ToString(Formatting.None);
        }
    }

    /// <summary>
    /// Click-down, move, and release timing in one polling panel; accepted
    /// only on an inside release with small cursor movement and a short hold,
    /// so a drag-off or long press never reports progress. This does not
    /// call Win32 and is exhaustively unit-testable.
    /// </summary>
    public sealed class GuidePressTracker
    {
        public const int PadPixels = 6;
        public const int MaxMovePixels = 12;
        public const long MaxHoldMs = 1500;

        private GuideRect? _box;
        private bool _down;
        private bool _downInside;
        private int _downX;
        private int _downY;
        private long _downAt;

        /// <summary>Stale other-step clicks cannot satisfy the new
        /// checkpoint. Passing null disarms (Hide).</summary>
        public void Watch(GuideRect? box)
        {
            // Only the press's inside flag is reset: the button's state is kept, so a press that
            // began under the old box is not seen again as a fresh press under the new one.
            _box = box;
            _downInside = false;
        }

        /// <summary>True while a box is installed — the runtime polls only
        /// then, so an idle guide adds no work.</summary>
        public bool Watching { get { return _box != null; } }

        /// <summary>Feed one mouse-state sample: cursor position (real pixels)
        /// and left-button state. Returns true on a release whose press and
        /// release both lie inside the padded box (target box inflated by
        /// PadPixels), with press-to-release movement at most MaxMovePixels
        /// per axis and press-to-release time at most MaxHoldMs.</summary>
        public bool Feed(bool buttonDown, int x, int y, long nowMs)
        {
            var box = _box;
            // With no box, the button state is still tracked, so a press held across Watch is not
            // seen as a fresh press.
            if (box == null)
            {
                _down = buttonDown;
                _downInside = false;
                return false;
            }
            // Only the up-to-down edge starts a press; holding the button down across samples
            // records it once.
            if (buttonDown && !_down)
            {
                _down = true;
                _downInside = Inside(box.Value, x, y);
                _downX = x;
                _downY = y;
                _downAt = nowMs;
                return false;
            }
            if (!buttonDown && _down)
            {
                _down = false;
                var pressedInside = _downInside;
                _downInside = false;
                // Both the press and the release must be inside the padded box; pressing outside
                // and dragging in does not count.
                if (!pressedInside || !Inside(box.Value, x, y)) return false;
                if (Math.Abs(x - _downX) > MaxMovePixels || Math.Abs(y - _downY) > MaxMovePixels)
                    return false;
                // Inclusive limits: exactly 1500 ms of hold, or exactly 12 px of movement, is
                // still accepted.
                return nowMs - _downAt <= MaxHoldMs;
            }
            return false;
        }

        private static bool Inside(GuideRect box, int x, int y)
        {
            // Inclusive on all four sides, so the padded area is one pixel wider than Right +
            // PadPixels suggests.
            return x >= box.X - PadPixels && x <= box.Right + PadPixels
                && y >= box.Y - PadPixels && y <= box.Bottom + PadPixels;
        }
    }
}
