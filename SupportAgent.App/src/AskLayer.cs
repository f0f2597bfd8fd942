/*
 * Shows the agent's questions one at a time as a white card over a dimmed picture of the page, and
 * completes each caller's TaskCompletionSource with the answer. Ask wraps a question in a Job,
 * adds it to AskQueue and calls Pump. Pump drops items that are already completed, builds the next
 * card and starts a 250 ms timer, and OnTick answers the card with its expiry index once the queue
 * reports it expired. Finish, Withdraw and Dispose each set Job.Finished first, so whichever
 * reaches a job first decides its outcome. LayoutCard stacks the card's parts top to bottom, and
 * FocusRing outlines the focused button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SupportAgent.App.PrinterSetup;
using SupportAgent.Core;
using Agent = SupportAgent.Core.AgentPrinterSetup;

namespace SupportAgent.App
{
    // One card over the guide at a time. Questions from the Agent wait their turn in a queue
    // instead of stacking; each card may carry its own timeout, after which it is answered
    // with its expiry option.
    internal sealed class AskLayer : UserControl
    {
        /// <summary>
        /// Unscaled base fonts. The properties below pass them through UiScale.F on every read, so
        /// cards built later pick up the current scale.
        /// </summary>
        private static readonly Font BaseEyebrowFont = new Font("Segoe UI Semibold", 9.75f);
        private static readonly Font BaseTitleFont = new Font("Segoe UI Semibold", 14f);
        private static readonly Font BaseTextFont = new Font("Segoe UI", 10.5f);
        private static readonly Font BaseWhyFont = new Font("Segoe UI", 9.75f);
        private static readonly Font BaseSmallFont = new Font("Segoe UI", 9.75f);
        private static readonly Font BaseButtonFont = new Font("Segoe UI Semibold", 10f);

        private static Font EyebrowFont { get { return UiScale.F(BaseEyebrowFont); } }
        private static Font TitleFont { get { return UiScale.F(BaseTitleFont); } }
        private static Font TextFont { get { return UiScale.F(BaseTextFont); } }
        private static Font WhyFont { get { return UiScale.F(BaseWhyFont); } }
        private static Font SmallFont { get { return UiScale.F(BaseSmallFont); } }
        private static Font ButtonFont { get { return UiScale.F(BaseButtonFont); } }

        // The guide dims under the card instead of going dark.
        private static readonly Color Wash = Color.FromArgb(222, UiTheme.Canvas);

        /// <summary>
        /// Holds the order, timing and pause state of questions. Each AskItem's Tag points back to
        /// the Job that wraps it.
        /// </summary>
        private readonly AskQueue _queue = new AskQueue();
        private readonly SynchronizationContext _sync;
        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread. Four ticks a second refresh the
        /// countdown and check for expiry.
        /// </summary>
        private readonly System.Windows.Forms.Timer _clock = new System.Windows.Forms.Timer { Interval = 250 };
        /// <summary>
        /// OnUi compares against this to decide whether an action can run at once.
        /// </summary>
        private readonly int _uiThread;
        /// <summary>
        /// The job whose card is on screen, or null between cards.
        /// </summary>
        private Job _shown;
        /// <summary>
        /// True from the Opening event of a run until its Closed event, and exposed as Busy.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Guards against re-entry, since setting bounds and the scroll size inside PlaceCard can
        /// raise OnResize, which calls PlaceCard again.
        /// </summary>
        private bool _placing;
        /// <summary>
        /// Owned by the layer: SetBackdrop and Dispose dispose images that are replaced or dropped.
        /// </summary>
        private Image _backdrop;
        private Point _backdropOffset;

        public AskLayer()
        {
            // The layer must be constructed on the UI thread, because OnUi marshals to the thread
            // id and SynchronizationContext captured here.
            _uiThread = Thread.CurrentThread.ManagedThreadId;
            _sync = SynchronizationContext.Current;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Sizes come from S() through PrinterUi.Factor, so WinForms auto-scaling is switched
            // off to avoid scaling twice.
            AutoScaleMode = AutoScaleMode.None;
            // The card can be taller than the layer, in which case PlaceCard sets a scroll range.
            AutoScroll = true;
            BackColor = UiTheme.Canvas;
            Font = TextFont;
            Visible = false;
            _clock.Tick += delegate { OnTick(); };
            // The backdrop is drawn relative to the client area, so the layer and all its children
            // repaint after each scroll.
            Scroll += delegate { Invalidate(true); };
        }

        public event Action Opening;
        public event Action Opened;
        public event Action Closed;

        public bool Busy { get { return _running; } }
        internal AskQueue Queue { get { return _queue; } }

        /// <summary>
        /// Scales a design-pixel size by this control's factor and rounds it. For example, a factor
        /// of 1.5 turns 12 into 18.
        /// </summary>
        private int S(int pixels)
        {
            return (int)Math.Round(pixels * PrinterUi.Factor(this));
        }

        // Queues a question; the cancellation token withdraws it on the UI thread.
        public void Ask(Agent.AgentAsk ask, AskKind kind, TimeSpan? timeout, int primary, CancellationToken cancellationToken, TaskCompletionSource<Agent.AgentAnswer> done)
        {
            if (ask == null) { throw new ArgumentNullException("ask"); }
            if (done == null) { throw new ArgumentNullException("done"); }
            // An already-cancelled token queues nothing and cancels the task with that same token.
            if (cancellationToken.IsCancellationRequested) { done.TrySetCanceled(cancellationToken); return; }
            // A question with no options, or a disposed layer, gets the expiry answer at once and
            // is never shown.
            if (IsDisposed || ask.Options.Count == 0) { done.TrySetResult(Expired(kind, ask)); return; }

            AskItem item = _queue.Add(kind, ask, timeout);
            Job job = new Job(item, done, cancellationToken, primary);
            // This back-reference lets Pump, Finish and Dispose reach the Job from a queue item.
            item.Tag = job;
            // If a card is already up, this only refreshes its count of waiting questions.
            Pump();

            // The callback runs on whichever thread cancels the token, hence OnUi. The
            // registration is disposed by whichever path ends the job.
            job.Registration = cancellationToken.Register(delegate { OnUi(delegate { Withdraw(job); }); });
        }

        // The answer a card gives when nobody answered it.
        internal static Agent.AgentAnswer Expired(AskKind kind, Agent.AgentAsk ask)
        {
            // Clamps Safe into the option range. With 3 options, Safe 7 becomes 2 and Safe -1
            // becomes 0; AskQueue then maps the result by kind.
            int safe = Math.Max(0, Math.Min(ask.Options.Count - 1, ask.Safe));
            int answer = AskQueue.ExpiryAnswer(kind, safe);
            // A negative index from AskQueue means the question is skipped. Otherwise the answer
            // carries no text and a selection of -1.
            return answer >= 0 ? new Agent.AgentAnswer(answer, null, -1) : Agent.AgentAnswer.Skipped;
        }

        // Stops the question's countdown, e.g. while a menu is open.
        public void Pause()
        {
            _queue.Pause(DateTime.UtcNow);
        }

        public void Resume()
        {
            _queue.Resume(DateTime.UtcNow);
            // After the pause, a card may be waiting or the remaining time may have changed, so
            // the queue is pumped and the countdown text redrawn immediately.
            Pump();
            if (_shown != null) { UpdateCountdown(_shown); }
        }

        // A picture of the page, drawn dimmed under the card.
        public void SetBackdrop(Image picture, Point offset)
        {
            Image old = _backdrop;
            _backdrop = picture;
            _backdropOffset = offset;
            // The old image is disposed only when it is a different object, so passing the same
            // image again keeps it alive.
            if (old != null && !ReferenceEquals(old, picture)) { old.Dispose(); }
            Invalidate();
        }

        public int PreferredHeight(int width)
        {
            Job job = _shown;
            // Returns 0 when no card is shown.
            if (job?.Card == null) { return 0; }
            // Measures without applying, using a height large enough that buttons always get
            // full-height rows in one column. Adds the same S(12) top and bottom margins that
            // PlaceCard uses.
            return LayoutCard(job, width, int.MaxValue / 4, false) + S(12) * 2;
        }

        public void FocusSafe()
        {
            Job job = _shown;
            // Once a job has finished, its controls may already be disposed.
            if (job == null || job.Finished) { return; }

            TextBox box = job.Input as TextBox;
            if (box != null) { box.Focus(); return; }

            // Focus what Enter actually presses — the safe option — not merely the first button.
            int safe = job.Item.Safe;
            // A Safe value outside the buttons, such as -1, leaves focus where it is.
            if (safe >= 0 && safe < job.Buttons.Count)
            {
                // ActiveControl is set as well as focus, because FocusRing.Follow also accepts the
                // container's ActiveControl.
                ActiveControl = job.Buttons[safe];
                job.Buttons[safe].Focus();
            }

            // The ring is refreshed even if no focus event fires, for example when the button
            // already had focus.
            job.Ring?.Follow();
        }

        private void OnUi(Action action)
        {
            if (IsDisposed) { return; }
            // On the UI thread the action runs inline, so cancelling there withdraws the question
            // before Cancel returns.
            if (Thread.CurrentThread.ManagedThreadId == _uiThread) { action(); return; }
            if (_sync != null)
            {
                // Disposal is checked again on delivery, because the layer can be disposed between
                // posting and running.
                _sync.Post(delegate { if (!IsDisposed) { action(); } }, null);
                return;
            }
            // This is the fallback when there is no context. BeginInvoke throws when no handle
            // exists, and the action is then dropped.
            try { BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        // Bring the queue forward: show the next card, or come back down.
        //
        // Looping, not recursive: a question that is already answered or withdrawn never
        // becomes visible; it is taken off the queue and the next one takes its place.
        private void Pump()
        {
            if (IsDisposed) { return; }
            // While the queue has a current item, nothing new opens. Only the waiting-count line
            // updates, and the card is re-laid out if that line changes.
            if (_queue.Current != null) { if (_shown != null) { UpdateMore(_shown); } return; }

            for (;;)
            {
                AskItem next = _queue.TakeNext();
                if (next == null) { break; }

                Job job = (Job)next.Tag;
                // The caller owns the TaskCompletionSource, so Done can complete outside this
                // layer. Such items are discarded without ever being shown.
                if (job.Finished || job.Done.Task.IsCompleted)
                {
                    job.Finished = true;
                    job.Registration.Dispose();
                    _queue.Remove(next);
                    continue;
                }

                // Opening fires once per run, before the first card. Opened fires after every
                // card.
                if (!_running) { _running = true; Opening?.Invoke(); }
                Open(job);
                // The countdown for this item is measured from this moment, after the card has
                // been built.
                _queue.MarkShown(next, DateTime.UtcNow);
                UpdateCountdown(job);
                _clock.Start();
                Opened?.Invoke();
                FocusSafe();
                return;
            }

            // The layer hides only when nothing is current or waiting, so consecutive cards stay
            // in one run without Closed and Opening in between.
            if (_running && _queue.Current == null && _queue.Waiting == 0)
            {
                _running = false;
                _clock.Stop();
                Visible = false;
                SetBackdrop(null, Point.Empty);
                Closed?.Invoke();
            }
        }

        private void Open(Job job)
        {
            Agent.AgentAsk ask = job.Item.Ask;
            _shown = job;
            // Layout is suspended while controls are added. ResumeLayout(false) skips the
            // automatic pass because PlaceCard positions everything explicitly.
            SuspendLayout();
            // Disposes the previous card's controls.
            ClearCard();

            RoundedPanel card = new RoundedPanel();
            card.Fill = Color.White;
            card.BorderColor = UiTheme.Line;
            // A transparent back colour lets the rounded corners show the layer behind them.
            card.BackColor = Color.Transparent;
            card.CornerRadius = S(14);
            job.Card = card;

            // Only permission questions get the eyebrow label above the title.
            if (job.Item.Kind == AskKind.Permission)
            {
                job.Eyebrow = NewLabel("Xin phép bạn", EyebrowFont, UiTheme.Brand);
                card.Controls.Add(job.Eyebrow);
            }
            job.Title = NewLabel(ask.Title, TitleFont, UiTheme.Ink);
            job.Message = NewLabel(ask.Message, TextFont, UiTheme.Ink);
            card.Controls.Add(job.Title);
            card.Controls.Add(job.Message);
            if (!string.IsNullOrWhiteSpace(ask.Why))
            {
                job.Why = NewLabel(ask.Why, WhyFont, UiTheme.Muted);
                card.Controls.Add(job.Why);
            }

            job.Input = NewInput(ask);
            if (job.Input != null) { card.Controls.Add(job.Input); }

            // The countdown label exists only for timed questions; UpdateCountdown and LayoutCard
            // skip it when it is null.
            if (job.Item.Timeout.HasValue)
            {
                job.Countdown = NewLabel(string.Empty, SmallFont, UiTheme.Muted);
                card.Controls.Add(job.Countdown);
            }

            for (int i = 0; i < ask.Options.Count; i++)
            {
                // Copies the loop index so that each click handler reports its own option.
                int index = i;
                string label = ask.Options[i] ?? string.Empty;
                // The primary index comes from the caller. An out-of-range value makes every
                // button a ghost button.
                RoundButton button = (i == job.Primary) ? UiTheme.NewPrimary(label) : UiTheme.NewGhost(label);
                button.Font = ButtonFont;
                // Rounding takes its background from here: the card is white.
                button.Surface = Color.White;
                button.Ellipsis = true;
                // Keep the full label where the visible text is cut short.
                button.AccessibleName = label;
                // Finish ignores clicks on disabled buttons and any answer after the first.
                button.Click += delegate { Finish(job, index); };
                job.Buttons.Add(button);
                card.Controls.Add(button);
            }

            // With a text box, the first button stays disabled until something is typed.
            TextBox box = job.Input as TextBox;
            if (box != null && job.Buttons.Count > 0)
            {
                RoundButton send = job.Buttons[0];
                send.Enabled = false;
                // Text that is only whitespace keeps the button disabled, and Finish trims the
                // text the same way.
                box.TextChanged += delegate { send.Enabled = box.Text.Trim().Length > 0; };
            }

            // Always created, even when empty; LayoutCard hides it while its text is empty.
            job.More = NewLabel(string.Empty, SmallFont, UiTheme.Muted);
            job.More.TextAlign = ContentAlignment.TopCenter;
            card.Controls.Add(job.More);

            // Built after the buttons so it tracks all of them.
            job.Ring = FocusRing.Track(card, job.Buttons);

            Controls.Add(card);
            UpdateMoreText(job);
            Visible = true;
            BringToFront();
            // Each new card starts scrolled to the top.
            AutoScrollPosition = Point.Empty;
            ResumeLayout(false);
            PlaceCard();
            Invalidate(true);
        }

        /// <summary>
        /// Labels have a fixed size so LayoutCard can set their heights from measured text. With
        /// UseMnemonic off, '&amp;' shows literally.
        /// </summary>
        private static Label NewLabel(string text, Font font, Color color)
        {
            return new Label
            {
                Text = text ?? string.Empty,
                Font = font,
                ForeColor = color,
                BackColor = Color.White,
                AutoSize = false,
                UseMnemonic = false
            };
        }

        /// <summary>
        /// Returns null when the question needs no extra input. Finish reads the control back by
        /// its type.
        /// </summary>
        private Control NewInput(Agent.AgentAsk ask)
        {
            switch (ask.Input)
            {
                case Agent.AgentAskInput.Text:
                    return new TextBox
                    {
                        Font = TextFont,
                        BorderStyle = BorderStyle.FixedSingle,
                        MaxLength = 500
                    };
                case Agent.AgentAskInput.Choice:
                    ComboBox combo = new ComboBox
                    {
                        DropDownStyle = ComboBoxStyle.DropDownList,
                        Font = TextFont,
                        IntegralHeight = false,
                        MaxDropDownItems = 12
                    };
                    foreach (string choice in ask.Choices) { combo.Items.Add(choice ?? string.Empty); }
                    // A Selected value out of range leaves no selection, so a SelectedIndex of -1
                    // goes into the answer.
                    if (ask.Selected >= 0 && ask.Selected < combo.Items.Count) { combo.SelectedIndex = ask.Selected; }
                    return combo;
                case Agent.AgentAskInput.Orientation:
                    // Uses the same S(96) height that LayoutCard reserves for the picker.
                    OrientationPicker picker = new OrientationPicker(ask.Choices, ask.Selected, S(96));
                    picker.Font = TextFont;
                    return picker;
                default:
                    return null;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            PlaceCard();
        }

        // Centres the card in the layer and sets the scroll range when it does not fit.
        private void PlaceCard()
        {
            Job job = _shown;
            if (job?.Card == null || _placing) { return; }
            _placing = true;
            try
            {
                Size area = ClientSize;
                int height = LayoutCard(job, area.Width, area.Height, true);
                int width = job.Card.Width;
                // The card is centred horizontally. When the area is narrower than the card's
                // minimum width, it is pinned to the left edge.
                int x = Math.Max(0, (area.Width - width) / 2);
                // Keeps at least S(12) above the card. A card taller than the area starts there
                // and scrolls.
                int y = Math.Max(S(12), (area.Height - height) / 2);
                Point scroll = AutoScrollPosition;
                // AutoScrollPosition is negative when scrolled, so adding it converts the position
                // into scrolled coordinates.
                job.Card.Location = new Point(x + scroll.X, y + scroll.Y);
                int total = height + S(12) * 2;
                // At factor 1, a 700-pixel card in a 600-pixel area gives a total of 724 and a
                // scroll range of 724. A 500-pixel card needs no scrolling.
                AutoScrollMinSize = total > area.Height ? new Size(0, total) : Size.Empty;
            }
            finally { _placing = false; }
        }

        /// <summary>
        /// Walks down the card, advancing y past each part. When apply is false it only measures,
        /// and in both cases it returns the card's height.
        /// </summary>
        private int LayoutCard(Job job, int areaWidth, int areaHeight, bool apply)
        {
            // The width is clamped between S(280) and S(640), with S(16) spare per side. At factor
            // 1, an area of 500 gives 468, 1000 gives 640, and 200 gives 280.
            int width = Math.Min(S(640), Math.Max(S(280), areaWidth - S(32)));
            int left = S(26);
            int inner = width - left * 2;
            int y = S(22);

            if (job.Eyebrow != null) { Place(job.Eyebrow, Measure(job.Eyebrow.Text, job.Eyebrow.Font, inner) + S(2), S(2)); }
            Place(job.Title, Measure(job.Title.Text, job.Title.Font, inner) + S(4), S(8));
            Place(job.Message, Measure(job.Message.Text, job.Message.Font, inner) + S(4), S(10));
            if (job.Why != null) { Place(job.Why, Measure(job.Why.Text, job.Why.Font, inner) + S(4), S(12)); }
            if (job.Input != null)
            {
                int inputHeight = job.Input is OrientationPicker ? S(96) : Math.Max(job.Input.PreferredSize.Height, S(32));
                Place(job.Input, inputHeight, S(14));
            }
            if (job.Countdown != null) { Place(job.Countdown, Measure(job.Countdown.Text, job.Countdown.Font, inner) + S(2), S(10)); }

            List<RoundButton> buttons = job.Buttons;
            int moreHeight = (job.More != null && job.More.Text.Length > 0) ? Measure(job.More.Text, job.More.Font, inner) + S(6) : 0;
            // The height left for buttons below the parts already placed, after the waiting-count
            // line and S(26) of bottom reserve.
            int room = areaHeight - y - moreHeight - S(26);
            // Splits the room among the buttons and clamps each row to 42–52 scaled pixels. A room
            // of 300 with 4 buttons gives 75, clamped to 52; a room of 150 gives 37, raised to 42.
            int buttonHeight = Math.Max(S(42), Math.Min(S(52), room / Math.Max(1, buttons.Count)));

            // More than three options that do not fit in one column go into two.
            bool twoColumns = buttonHeight * buttons.Count > room && buttons.Count > 3;
            // Rows round up, so 5 buttons make 3 rows and the last row holds only a left-column
            // button.
            int rows = twoColumns ? (buttons.Count + 1) / 2 : buttons.Count;
            // Recomputed per row. With a room of 150 and 5 buttons, 42 × 5 = 210 exceeds 150, so
            // two columns are used; 150 / 3 = 50 is within range.
            if (twoColumns) { buttonHeight = Math.Max(S(42), Math.Min(S(52), room / Math.Max(1, rows))); }
            // The two columns are split by an S(10) gutter.
            int columnWidth = twoColumns ? (inner - S(10)) / 2 : inner;

            if (apply)
            {
                for (int i = 0; i < buttons.Count; i++)
                {
                    int row = twoColumns ? i / 2 : i;
                    int column = twoColumns ? i % 2 : 0;
                    // Each button is S(8) shorter than its row, which leaves the gap between rows.
                    buttons[i].Bounds = new Rectangle(left + column * (columnWidth + S(10)), y + row * buttonHeight, columnWidth, buttonHeight - S(8));
                }
            }
            y += rows * buttonHeight;

            if (job.More != null)
            {
                if (apply)
                {
                    job.More.Visible = moreHeight > 0;
                    // The height is at least 1 so an empty label still gets valid bounds.
                    job.More.Bounds = new Rectangle(left, y, inner, Math.Max(1, moreHeight));
                }
                y += moreHeight;
            }

            int cardHeight = y + S(14);
            if (apply) { job.Card.Size = new Size(width, cardHeight); }
            return cardHeight;

            // The local function shares y, left, inner and apply with the method. A null control
            // is skipped without moving y.
            void Place(Control control, int height, int gapAfter)
            {
                if (control == null) { return; }
                if (apply) { control.Bounds = new Rectangle(left, y, inner, height); }
                y += height + gapAfter;
            }
        }

        /// <summary>
        /// Returns the wrapped height at the given width. Empty text is measured as one space, so
        /// an empty label still takes one line.
        /// </summary>
        private static int Measure(string text, Font font, int width)
        {
            return TextRenderer.MeasureText(
                string.IsNullOrEmpty(text) ? " " : text,
                font,
                new Size(width, 0),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
        }

        private void OnTick()
        {
            Job job = _shown;
            if (job == null) { _clock.Stop(); return; }

            // The wait was already completed elsewhere: take the card down.
            if (job.Done.Task.IsCompleted && !job.Finished) { Finish(job, -1); return; }

            // The expiry index can be negative, and Finish then answers Skipped.
            if (_queue.IsExpired(job.Item, DateTime.UtcNow)) { Finish(job, job.Item.ExpiryIndex); return; }

            UpdateCountdown(job);
        }

        private void UpdateCountdown(Job job)
        {
            if (job.Countdown == null) { return; }
            TimeSpan? remaining = _queue.Remaining(job.Item, DateTime.UtcNow);
            // With no remaining time reported, the text stays as it is.
            if (!remaining.HasValue) { return; }
            int seconds = AskQueue.CountdownSeconds(remaining.Value);
            string text;
            IReadOnlyList<string> options = job.Item.Ask.Options;
            // The text names the option expiry will choose: ExpiryIndex, or Safe when that is
            // negative, or a fixed skip label when neither indexes an option.
            int safe = job.Item.ExpiryIndex >= 0 ? job.Item.ExpiryIndex : job.Item.Safe;
            string onExpiry = (safe >= 0 && safe < options.Count) ? options[safe] : "Bỏ qua";
            // From 120 seconds up the text shows minutes rounded up, so 125 s reads 3 minutes; 119
            // s still shows seconds.
            text = seconds >= 120
                ? "Còn " + ((seconds + 59) / 60).ToString() + " phút — không trả lời thì coi như “" + onExpiry + "”."
                : "Còn " + seconds.ToString() + " giây — không trả lời thì coi như “" + onExpiry + "”.";
            // Set only on change, so the label is not repainted on every tick.
            if (job.Countdown.Text != text) { job.Countdown.Text = text; }
        }

        private void UpdateMore(Job job)
        {
            string before = job.More?.Text ?? string.Empty;
            UpdateMoreText(job);
            // A line appearing or vanishing changes the card's height, so the card is re-placed
            // only when the text changed.
            if ((job.More?.Text ?? string.Empty) != before) { PlaceCard(); }
        }

        private void UpdateMoreText(Job job)
        {
            if (job.More == null) { return; }
            int waiting = _queue.Waiting;
            job.More.Text = waiting > 0 ? "Còn " + waiting.ToString() + " câu hỏi nữa" : string.Empty;
        }

        // Answers the wait with whatever the controls say, then lifts the card or hands over to
        // the next question in the queue. Whichever of an answer, a timeout or a cancel gets
        // here second is ignored.
        private void Finish(Job job, int index)
        {
            if (job.Finished) { return; }
            // A disabled button, such as send before anything is typed, is ignored without
            // finishing the job. This also covers Enter and Escape.
            if (index >= 0 && index < job.Buttons.Count && !job.Buttons[index].Enabled) { return; }
            // Set before anything else, so re-entrant calls from events raised during teardown
            // return at once.
            job.Finished = true;
            job.Registration.Dispose();

            Agent.AgentAnswer answer;
            // A negative index, from a skip-type expiry or outside completion, gives Skipped
            // without reading the input.
            if (index < 0) { answer = Agent.AgentAnswer.Skipped; }
            else
            {
                string text = null;
                int selected = -1;
                TextBox box = job.Input as TextBox;
                ComboBox combo = job.Input as ComboBox;
                if (box != null) { text = box.Text.Trim(); }
                else if (combo != null) { selected = combo.SelectedIndex; }
                else if (job.Input is OrientationPicker) { selected = job.Item.Ask.Selected; }
                answer = new Agent.AgentAnswer(index, text, selected);
            }

            // The card closes only if the item was still in the queue.
            if (_queue.Remove(job.Item)) { CloseCard(job); }
            // TrySetResult keeps any result the caller already set. Pump then shows the next card
            // or ends the run.
            job.Done.TrySetResult(answer);
            Pump();
        }

        private void Withdraw(Job job)
        {
            if (job.Finished) { return; }
            job.Finished = true;
            job.Registration.Dispose();
            if (_queue.Remove(job.Item)) { CloseCard(job); }
            // Cancelled with the job's own token, so awaiting code sees the token it passed.
            job.Done.TrySetCanceled(job.Token);
            Pump();
        }

        private void CloseCard(Job job)
        {
            // _shown is cleared only if this job is the one on screen.
            if (ReferenceEquals(_shown, job)) { _shown = null; }
            ClearCard();
        }

        private void ClearCard()
        {
            // Move focus off the card's controls before they are disposed.
            if (ContainsFocus)
            {
                // Focus moves to the host form so that no disposed control keeps it.
                Form host = FindForm();
                if (host != null)
                {
                    host.ActiveControl = null;
                    host.Focus();
                }
            }

            // The controls are copied first, because disposing a child while iterating Controls
            // would change the collection.
            Control[] old = Controls.Cast<Control>().ToArray();
            Controls.Clear();
            foreach (Control control in old) { control.Dispose(); }
            // Clearing the card also clears the scroll range.
            AutoScrollMinSize = Size.Empty;
        }

        // Escape answers with the expiry option; Enter presses the focused button, or the
        // first button while the text box has focus.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            Job job = _shown;
            if (job != null && !job.Finished)
            {
                if (keyData == Keys.Escape)
                {
                    // Never while the combo box's list is down — Escape closes that.
                    ComboBox open = job.Input as ComboBox;
                    // Escape finishes with the expiry index, which may mean Skipped.
                    if (open == null || !open.DroppedDown) { Finish(job, job.Item.ExpiryIndex); return true; }
                }
                if (keyData == Keys.Return)
                {
                    TextBox box = job.Input as TextBox;
                    if (box != null && box.Focused)
                    {
                        // Enter in the text box is consumed even while send is disabled, so it
                        // does not fall through to other handlers.
                        if (job.Buttons.Count > 0 && job.Buttons[0].Enabled) { Finish(job, 0); }
                        return true;
                    }
                    // Otherwise Enter presses the focused button. With no button focused, the key
                    // goes to the base handler.
                    for (int i = 0; i < job.Buttons.Count; i++)
                    {
                        if (job.Buttons[i].Focused) { Finish(job, i); return true; }
                    }
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(UiTheme.Canvas);
            if (_backdrop == null) { return; }
            try
            {
                // The picture is shifted by the offset, so the point at the offset lands at the
                // client origin.
                g.DrawImageUnscaled(_backdrop, -_backdropOffset.X, -_backdropOffset.Y);
                // A canvas-coloured wash at alpha 222 dims the picture.
                using (SolidBrush wash = new SolidBrush(Wash)) { g.FillRectangle(wash, ClientRectangle); }
            }
            catch (Exception) { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer stops first so no tick runs during teardown.
                _clock.Stop();
                _clock.Dispose();
                // Unanswered questions get their expiry answer instead of waiting forever.
                List<AskItem> unanswered = new List<AskItem>();
                // The items are collected before removal, since removing them changes the queue.
                if (_queue.Current != null) { unanswered.Add(_queue.Current); }
                unanswered.AddRange(_queue.WaitingItems);
                foreach (AskItem item in unanswered)
                {
                    _queue.Remove(item);
                    Job job = item.Tag as Job;
                    if (job == null || job.Finished) { continue; }
                    job.Finished = true;
                    job.Registration.Dispose();
                    // Unanswered jobs complete with the expiry answer rather than cancellation.
                    job.Done.TrySetResult(Expired(item.Kind, item.Ask));
                }
                _shown = null;
                _backdrop?.Dispose();
                _backdrop = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// One question's state: its queue item, completion source and cancellation link, plus the
        /// card controls built when shown. Finished makes completion happen only once.
        /// </summary>
        private sealed class Job
        {
            public Job(AskItem item, TaskCompletionSource<Agent.AgentAnswer> done, CancellationToken token, int primary)
            {
                Item = item;
                Done = done;
                Token = token;
                Primary = primary;
            }

            public AskItem Item { get; }
            public TaskCompletionSource<Agent.AgentAnswer> Done { get; }
            public CancellationToken Token { get; }
            public int Primary { get; }
            /// <summary>
            /// Disposed when the job ends, which detaches the cancel callback.
            /// </summary>
            public CancellationTokenRegistration Registration { get; set; }
            public bool Finished { get; set; }

            public RoundedPanel Card { get; set; }
            public Label Eyebrow { get; set; }
            public Label Title { get; set; }
            public Label Message { get; set; }
            public Label Why { get; set; }
            public Control Input { get; set; }
            public Label Countdown { get; set; }
            public Label More { get; set; }
            /// <summary>
            /// A button's position in this list is the option index reported in the answer.
            /// </summary>
            public List<RoundButton> Buttons { get; } = new List<RoundButton>();
            public FocusRing Ring { get; set; }
        }
    }

    // A thin rounded line drawn around the card's focused button. Not focusable and not in
    // the tab order: it only goes where Follow puts it.
    internal sealed class FocusRing : Control
    {
        private readonly List<Control> _buttons = new List<Control>();

        /// <summary>
        /// Private, so a ring is only created through Track.
        /// </summary>
        private FocusRing()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            Visible = false;
        }

        // Sits behind the buttons, so a button can never be covered by it.
        public static FocusRing Track(Control card, IEnumerable<RoundButton> buttons)
        {
            // The white background matches the card, so only the outline is visible.
            FocusRing ring = new FocusRing { BackColor = Color.White };
            card.Controls.Add(ring);
            ring.SendToBack();
            foreach (RoundButton button in buttons)
            {
                ring._buttons.Add(button);
                // Focus, layout, visibility and enabled changes can each move or hide the ring, so
                // each one triggers Follow.
                button.GotFocus += delegate { ring.Follow(); };
                button.Enter += delegate { ring.Follow(); };
                button.LostFocus += delegate { ring.Follow(); };
                button.Leave += delegate { ring.Follow(); };
                button.LocationChanged += delegate { ring.Follow(); };
                button.SizeChanged += delegate { ring.Follow(); };
                button.VisibleChanged += delegate { ring.Follow(); };
                button.EnabledChanged += delegate { ring.Follow(); };
            }
            return ring;
        }

        /// <summary>
        /// At least 3 pixels, scaled; a factor of 2 gives 6.
        /// </summary>
        private int Gap { get { return Math.Max(3, (int)Math.Round(3f * PrinterUi.Factor(this))); } }

        public void Follow()
        {
            if (IsDisposed) { return; }
            Control focused = null;
            // A button counts if it has focus or is its container's ActiveControl. If several
            // match, the last one in the list wins.
            foreach (Control button in _buttons)
            {
                if (button.IsDisposed || !button.Visible || !button.Enabled) { continue; }
                if (!button.Focused && (button.GetContainerControl() == null || button.GetContainerControl().ActiveControl != button)) { continue; }
                focused = button;
            }
            if (focused == null) { if (Visible) { Visible = false; } return; }

            // The ring is the button's bounds grown by Gap on every side, in card coordinates
            // because both are children of the card.
            Rectangle wanted = Rectangle.Inflate(focused.Bounds, Gap, Gap);
            if (Bounds != wanted) { Bounds = wanted; }
            if (!Visible) { Visible = true; }
            // Behind the buttons.
            SendToBack();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float stroke = Math.Max(2f, 2f * PrinterUi.Factor(this));
            // Insets by half the stroke plus half a pixel so the pen stays inside the control's
            // bounds.
            float inset = stroke / 2f + 0.5f;
            // The corner radius grows with Gap, keeping the outline's curve wider than the
            // button's edge.
            using (GraphicsPath path = UiTheme.RoundRect(new RectangleF(inset, inset, Width - 2f * inset - 1f, Height - 2f * inset - 1f), 8 + Gap))
            using (Pen pen = new Pen(UiTheme.Brand, stroke))
            {
                g.DrawPath(pen, path);
            }
        }
    }
}
