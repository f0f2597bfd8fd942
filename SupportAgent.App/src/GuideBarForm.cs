/*
 * Shows a borderless, always-on-top strip with the current guide step and lets the user report
 * "done" or "not found", stop, or type a question. Each action goes to the onAction callback as a
 * string key plus optional text. Apply copies each frame into fields, refreshes the labels and
 * calls Fit. Fit measures the layout through Arrange and then places the window through
 * GuideBarPlacement, using the monitor's work area and the frame's target. After an accepted
 * action a spinner shows until the next frame arrives or an 8-second timer lapses. Opening the
 * question box pulls keyboard focus to the bar, and closing it hands focus back to the window that
 * had it before.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SupportAgent.Core;

namespace SupportAgent.App
{
    /// <summary>Thanh hướng dẫn: dòng phép lớn, bước một nút, hỏi AI áp theo ngữ cảnh.</summary>
    internal sealed class GuideBarForm : Form
    {
        /// <summary>
        /// Pad is in 96-DPI units and Arrange scales it through _s.
        /// </summary>
        const int Pad = 12;
        const int FullTextLines = 3;
        /// <summary>
        /// The longest time the spinner stays up after a user action if no new frame arrives.
        /// </summary>
        const int WaitMs = 8000;
        const int WS_EX_TOOLWINDOW = 0x0080, WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOPMOST = 0x0008;
        const int EM_SETCUEBANNER = 0x1501, WM_SETTINGCHANGE = 0x001A, WM_DISPLAYCHANGE = 0x007E;
        const long SPI_SETWORKAREA = 0x002F;
        const uint MONITOR_DEFAULTTONEAREST = 2;
        /// <summary>
        /// Receives the action key ("done", "not_found", "stop" or "ask") and the question text for
        /// "ask", null otherwise. A false return means the action was refused, and the bar then
        /// does not start waiting, hide or clear the question.
        /// </summary>
        readonly Func<string, string?, bool> _onAction;
        /// <summary>
        /// Converts a 96-DPI pixel length to device pixels, using the DPI read once in the
        /// constructor.
        /// </summary>
        readonly Func<int, int> _s;
        readonly Label _stepLabel = new Label();
        readonly Label _text = new Label();
        readonly Label _full = new Label();
        readonly Label _note = new Label();
        readonly RoundButton _done = UiTheme.NewPrimary("Xong rồi");
        readonly RoundButton _notFound = UiTheme.NewGhost("Không thấy nút");
        readonly RoundButton _askToggle = UiTheme.NewGhost("Hỏi AI");
        readonly RoundButton _stop = UiTheme.NewGhost("Dừng");
        readonly GuideSpinner _busy = new GuideSpinner();
        readonly TextBox _ask = new TextBox();
        readonly RoundButton _send = UiTheme.NewPrimary("Gửi");
        readonly ToolTip _tip = new ToolTip { ShowAlways = true, AutoPopDelay = 20000, InitialDelay = 400 };
        /// <summary>
        /// A one-shot wait timer: its Tick handler stops it, so it fires at most once per Start.
        /// </summary>
        readonly System.Windows.Forms.Timer _wait = new System.Windows.Forms.Timer { Interval = WaitMs };
        /// <summary>
        /// Full bounds of the monitor the bar is on; Fit derives the work area from it on every
        /// call.
        /// </summary>
        Rectangle _monitor;
        GuideTarget? _target;
        int _step;
        bool _busyState, _waiting;
        /// <summary>
        /// _dragged records that the user moved the bar by hand, _placed that Fit has positioned it
        /// at least once, and _expanded that the question area is open.
        /// </summary>
        bool _dragged, _placed, _expanded;
        string _stepText = "", _noteText = "";
        /// <summary>
        /// The size the current rounded Region was built for, so Fit rebuilds the region only when
        /// the size changes.
        /// </summary>
        Size _regionSize;
        /// <summary>
        /// Arrange computes _icon and _rowTop; only OnPaint reads them, to draw the badge and the
        /// separator above the main row.
        /// </summary>
        Rectangle _icon;
        int _rowTop;
        /// <summary>
        /// The window that was in front before the bar took the keyboard, restored by
        /// GiveKeyboardBack; zero when nothing is pending.
        /// </summary>
        IntPtr _previousForeground;

        public GuideBarForm(Rectangle monitor, Func<string, string?, bool> onAction)
        {
            _monitor = monitor;
            _onAction = onAction;
            // The scale is fixed here: at 144 DPI it is 1.5, so _s(44) gives 66. AutoScaleMode is
            // set to None below so WinForms does not scale the layout a second time.
            using (Graphics g = CreateGraphics()) { float scale = g.DpiX / 96f; _s = px => (int)Math.Round(px * scale); }
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            BackColor = Color.White;
            AutoScaleMode = AutoScaleMode.None;
            Font = UiTheme.Body;
            DoubleBuffered = true;
            Text = "Trợ lý AI hướng dẫn";
            // UseMnemonic is off on every label so an ampersand in step text shows literally
            // instead of turning into an underline marker.
            _stepLabel.AutoSize = false; _stepLabel.ForeColor = UiTheme.Brand; _stepLabel.BackColor = Color.White; _stepLabel.Font = UiTheme.Strong; _stepLabel.TextAlign = ContentAlignment.MiddleLeft; _stepLabel.UseMnemonic = false;
            _text.AutoSize = false; _text.AutoEllipsis = true; _text.ForeColor = UiTheme.Ink; _text.BackColor = Color.White; _text.Font = UiTheme.Body; _text.TextAlign = ContentAlignment.MiddleLeft; _text.UseMnemonic = false;
            _full.AutoSize = false; _full.AutoEllipsis = true; _full.ForeColor = UiTheme.Ink; _full.BackColor = Color.White; _full.Font = UiTheme.Body; _full.UseMnemonic = false;
            _note.AutoSize = false; _note.AutoEllipsis = true; _note.ForeColor = UiTheme.Muted; _note.BackColor = Color.White; _note.Font = UiTheme.Small; _note.UseMnemonic = false;
            // The buttons cannot take tab focus, so clicking them does not pull focus out of the
            // question box.
            foreach (RoundButton b in new RoundButton[] { _done, _notFound, _askToggle, _stop, _send }) { b.TabStop = false; b.Font = UiTheme.Body; b.Ellipsis = true; }
            _done.Click += (_, __) => Act("done");
            _notFound.Click += (_, __) => Act("not_found");
            _askToggle.Click += (_, __) => { if (_expanded) Collapse(); else Expand(); };
            // The bar hides only if the callback accepts "stop".
            _stop.Click += (_, __) => { if (_onAction("stop", null)) HideBar(); };
            _send.Click += (_, __) => SendQuestion();
            _ask.BorderStyle = BorderStyle.FixedSingle; _ask.Font = UiTheme.Body; _ask.MaxLength = 500; _ask.Visible = false; _send.Visible = false;
            // The cue banner message needs a live handle, so it is sent from HandleCreated.
            _ask.HandleCreated += (_, __) => SetHint();
            // Clicking the box brings the bar to the foreground, since showing the bar never
            // activates it.
            _ask.MouseDown += (_, __) => TakeKeyboard();
            _ask.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; SendQuestion(); }
                else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Collapse(); }
            };
            _busy.Visible = false;
            _full.Visible = false;
            _note.Visible = false;
            // When the wait lapses with no new frame, the spinner goes away and Done and Not found
            // come back.
            _wait.Tick += (_, __) => { _wait.Stop(); _waiting = false; Fit(false); };
            Controls.Add(_stepLabel); Controls.Add(_text); Controls.Add(_full); Controls.Add(_note);
            Controls.Add(_done); Controls.Add(_notFound); Controls.Add(_busy); Controls.Add(_askToggle); Controls.Add(_stop);
            Controls.Add(_ask); Controls.Add(_send);
            // Pressing on the form background or on any label starts a window drag; the buttons
            // and the text box are not hooked.
            MouseDown += (_, e) => Drag(e);
            foreach (Label l in new Label[] { _stepLabel, _text, _full, _note }) l.MouseDown += (_, e) => Drag(e);
            // A forced first layout places the bar before any frame has arrived.
            Fit(true);
        }

        public void Apply(GuideBarFrame frame)
        {
            // A frame with Show false hides the bar and keeps the previous step state.
            if (!frame.Show) { HideBar(); return; }
            _step = frame.Step;
            _target = frame.Target;
            _busyState = frame.Busy;
            // A new frame ends any wait started by Act or SendQuestion, so the spinner now follows
            // only frame.Busy.
            _waiting = false;
            _wait.Stop();
            _stepText = frame.Text;
            _noteText = frame.Note;
            UpdateTexts();
            Fit(false);
            // Show does not activate the window, because ShowWithoutActivation returns true.
            if (!Visible) Show();
        }

        public void HideBar()
        {
            _wait.Stop();
            _waiting = false;
            // The question area is collapsed first so the keyboard goes back to the earlier window
            // before the bar disappears.
            if (_expanded) { _expanded = false; GiveKeyboardBack(); Fit(false); }
            if (Visible) Hide();
        }

        /// <summary>Đổi màn hình: thả neo mép, tính lại vùng làm việc.</summary>
        public void MoveTo(Rectangle monitor)
        {
            _monitor = monitor;
            // Clearing _dragged and forcing the fit lets Place choose a fresh spot on the new
            // monitor, even if the user had moved the bar.
            _dragged = false;
            Fit(true);
        }

        void Act(string action)
        {
            // A refused action starts no wait.
            if (!_onAction(action, null)) return;
            _waiting = true;
            // Stopping before Start restarts the 8-second countdown from this action, even if an
            // earlier wait was still running.
            _wait.Stop();
            _wait.Start();
            Fit(false);
        }

        void SendQuestion()
        {
            string q = _ask.Text.Trim();
            // Empty or whitespace-only text is ignored and the box stays open.
            if (q.Length == 0) return;
            if (!_onAction("ask", q)) return;
            _ask.Text = "";
            _waiting = true;
            _wait.Stop();
            _wait.Start();
            // Collapse also hands the keyboard back, so the user returns to the window they were
            // working in.
            Collapse();
        }

        void Expand()
        {
            if (_expanded) return;
            _expanded = true;
            Fit(false);
            TakeKeyboard();
        }

        void Collapse()
        {
            if (!_expanded) return;
            _expanded = false;
            GiveKeyboardBack();
            Fit(false);
        }

        void TakeKeyboard()
        {
            try
            {
                // The form shows without activation, so the text box gets no keystrokes until the
                // bar is made the foreground window. The window in front is remembered first,
                // unless it is already the bar.
                if (Form.ActiveForm != this)
                {
                    IntPtr fg = GetForegroundWindow();
                    if (fg != Handle) _previousForeground = fg;
                    SetForegroundWindow(Handle);
                    Activate();
                }
                _ask.Focus();
            }
            catch (Exception) { }
        }

        void GiveKeyboardBack()
        {
            IntPtr target = _previousForeground;
            // The field is cleared before the attempt, so a stale handle is never reused on a
            // later collapse.
            _previousForeground = IntPtr.Zero;
            try
            {
                // Focus is handed back only while the bar is still the active form and the saved
                // window still exists; otherwise the active window stays as it is.
                if (target != IntPtr.Zero && Form.ActiveForm == this && IsWindow(target)) SetForegroundWindow(target);
            }
            catch (Exception) { }
        }

        void UpdateTexts()
        {
            // The main row is a single line, so line breaks become spaces; the full multi-line
            // text goes to _full, which is visible only when expanded.
            string one = _stepText.Replace('\n', ' ');
            // Fallback order is step text, then note, then empty while the assistant is busy, or a
            // fixed hint otherwise.
            _text.Text = one.Length > 0 ? one : _noteText.Length > 0 ? _noteText : (_busyState ? "" : "Làm theo hướng dẫn trên màn hình.");
            _stepLabel.Text = _step > 0 ? "Bước " + _step : "";
            _full.Text = _stepText;
            _note.Text = _noteText;
            // The tooltip shows step and note on two lines when both exist, and otherwise the main
            // label's text, so ellipsized text can still be read in full.
            string tip = _stepText.Length > 0 && _noteText.Length > 0 ? _stepText + "\n" + _noteText : _text.Text;
            _tip.SetToolTip(_text, tip);
            _tip.SetToolTip(_stepLabel, tip);
        }

        void Fit(bool force)
        {
            Func<int, int> s = _s;
            GuideRect mon = new GuideRect(_monitor.X, _monitor.Y, _monitor.Width, _monitor.Height);
            GuideRect work = WorkArea(mon);
            // The width comes from the placement helper, given the work area and a preferred width
            // of 760 scaled pixels.
            int width = GuideBarPlacement.StripWidth(work, s(760));
            // Arrange positions the children for this width and returns the content height, which
            // grows when the question area is open.
            int baseH = Arrange(width);
            // Null when the frame carried no target.
            GuideRect? anchor = _target?.On(mon);
            // The bar's current position with the new size, used when the bar stays where it is.
            GuideRect current = GuideBarPlacement.Resize(new GuideRect(Left, Top, Width, Height), width, baseH, mon);
            GuideRect rect;
            // The bar is re-placed when forced, on the very first call, or when ShouldMove reports
            // it for the current rect, drag flag, monitor and anchor; otherwise it keeps its spot,
            // including one chosen by dragging.
            if (force || !_placed || GuideBarPlacement.ShouldMove(current, _dragged, mon, anchor))
            {
                rect = GuideBarPlacement.Place(mon, work, width, baseH, anchor, s(8), Pad + s(44) + s(8));
                // A fresh placement discards the manual position.
                _dragged = false;
            }
            else
            {
                rect = current;
            }
            _placed = true;
            Rectangle bounds = new Rectangle(rect.X, rect.Y, rect.Width, rect.Height);
            // Bounds is assigned only when it changes, which avoids a redundant window move.
            if (Bounds != bounds) Bounds = bounds;
            if (_regionSize != bounds.Size)
            {
                _regionSize = bounds.Size;
                // The window is clipped to a rounded rectangle with a corner size of s(10).
                using (GraphicsPath path = UiTheme.RoundRect(new RectangleF(0, 0, bounds.Width, bounds.Height), s(10)))
                { Region old = Region; Region = new Region(path); if (old != null) old.Dispose(); }
            }
            Invalidate();
        }

        /// <summary>
        /// Positions children top to bottom. When expanded, that is the full step text (capped at
        /// FullTextLines lines), the note line and the question row, followed by the main row of
        /// s(44). Returns the total height.
        /// </summary>
        int Arrange(int width)
        {
            Func<int, int> s = _s;
            int pad = s(Pad);
            int innerW = Math.Max(1, width - pad * 2);
            int mainH = s(44), rowH = s(30);
            using (Graphics g = CreateGraphics())
            {
                // Measuring "Ág" gives a line height that covers an accented capital and a
                // descender; it is used as the single-line text height.
                int fontH = TextRenderer.MeasureText(g, "Ág", _text.Font, Size.Empty, TextFormatFlags.NoPadding).Height;
                int top = 0;
                _full.Visible = _expanded && _stepText.Length > 0;
                _note.Visible = _expanded && _noteText.Length > 0;
                _ask.Visible = _expanded;
                _send.Visible = _expanded;
                if (_expanded)
                {
                    top += s(10);
                    if (_full.Visible)
                    {
                        // Example: with a 16-pixel line, wrapped text five lines tall is capped at
                        // 48, plus 2, giving 50; anything longer is cut off with an ellipsis by
                        // the label.
                        int fullH = Math.Min(TextRenderer.MeasureText(g, _stepText, _full.Font, new Size(innerW, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height, fontH * FullTextLines) + 2;
                        _full.SetBounds(pad, top, innerW, fullH);
                        top += fullH + s(4);
                    }
                    if (_note.Visible)
                    {
                        int noteH = TextRenderer.MeasureText(g, "Ág", _note.Font).Height;
                        _note.SetBounds(pad, top, innerW, noteH);
                        top += noteH + s(4);
                    }
                    top += s(2);
                    int sendW = Math.Max(s(56), TextRenderer.MeasureText(g, _send.Text, _send.Font).Width + s(24));
                    int aH = _ask.PreferredHeight;
                    // The row height is the larger of the text box's preferred height and the
                    // 30-pixel button row. The box is centred in it and the send button fills it.
                    int rowBox = Math.Max(aH, rowH);
                    _ask.SetBounds(pad, top + (rowBox - aH) / 2, Math.Max(1, innerW - sendW - s(8)), aH);
                    _send.SetBounds(pad + innerW - sendW, top, sendW, rowBox);
                    top += rowBox + s(10);
                }
                // _rowTop marks the top of the main row, where OnPaint draws the separator when
                // expanded.
                _rowTop = top;
                int rowY = top + (mainH - rowH) / 2;
                int x = pad;
                int iconSize = s(24);
                _icon = new Rectangle(x, top + (mainH - iconSize) / 2, iconSize, iconSize);
                x += iconSize + s(8);
                _stepLabel.Visible = _step > 0;
                if (_step > 0)
                {
                    int stepW = TextRenderer.MeasureText(g, _stepLabel.Text, _stepLabel.Font).Width + s(2);
                    _stepLabel.SetBounds(x, top, stepW, mainH);
                    x += stepW + s(6);
                }
                // A button's width is its measured caption plus 24 scaled pixels of padding, never
                // below its scaled minimum.
                Func<RoundButton, int, int> bw = (b, min) => Math.Max(s(min), TextRenderer.MeasureText(g, b.Text, b.Font).Width + s(24));
                // Buttons are laid out from the right edge leftwards (Stop, Ask AI, Not found,
                // Done), each 6 scaled pixels apart.
                int right = width - pad;
                int stopW = bw(_stop, 52);
                right -= stopW; _stop.SetBounds(right, rowY, stopW, rowH);
                right -= s(6);
                int askW = bw(_askToggle, 64);
                right -= askW; _askToggle.SetBounds(right, rowY, askW, rowH);
                right -= s(6);
                int notW = bw(_notFound, 100);
                right -= notW; int notX = right;
                right -= s(6);
                int doneW = bw(_done, 80);
                right -= doneW; int doneX = right;
                _done.SetBounds(doneX, rowY, doneW, rowH);
                _notFound.SetBounds(notX, rowY, notW, rowH);
                // The spinner spans from Done's left edge to Not found's right edge, so it sits in
                // their place while they are hidden.
                _busy.SetBounds(doneX, rowY, notX + notW - doneX, rowH);
                // A gap is reserved before the buttons; the main text gets whatever room is left
                // between the step label and this point.
                right -= s(Pad);
                // The spinner shows while the frame says busy or while waiting after a user
                // action, and the two report buttons are hidden in the meantime.
                bool busyShown = _busyState || _waiting;
                _busy.Text = _busyState ? "Trợ lý AI đang xem màn hình…" : "Đang chờ trợ lý AI…";
                _busy.Visible = busyShown;
                _done.Visible = !busyShown;
                _notFound.Visible = !busyShown;
                int textH = fontH + s(4);
                _text.SetBounds(x, top + (mainH - textH) / 2, Math.Max(0, right - x), textH);
                // The main text is hidden when fewer than 24 scaled pixels remain or when it has
                // nothing to show.
                _text.Visible = right - x > s(24) && _text.Text.Length > 0;
                // When collapsed, top is 0 and the height is just the main row, for example 44 at
                // scale 1.
                return top + mainH;
            }
        }

        GuideRect WorkArea(GuideRect monitor)
        {
            try
            {
                // A 1x1 rectangle at the monitor's centre selects the monitor that contains it, or
                // the nearest one.
                RECT probe = new RECT { Left = monitor.X + monitor.Width / 2, Top = monitor.Y + monitor.Height / 2, Right = monitor.X + monitor.Width / 2 + 1, Bottom = monitor.Y + monitor.Height / 2 + 1 };
                IntPtr hMonitor = MonitorFromRect(ref probe, MONITOR_DEFAULTTONEAREST);
                MONITORINFO info = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
                if (hMonitor != IntPtr.Zero && GetMonitorInfo(hMonitor, ref info))
                {
                    RECT wr = info.rcWork;
                    // The system's work area is handed to the placement helper together with the
                    // monitor bounds.
                    return GuideBarPlacement.WorkAreaOf(monitor, new GuideRect(wr.Left, wr.Top, wr.Right - wr.Left, wr.Bottom - wr.Top));
                }
            }
            catch (Exception) { }
            // If the lookup fails, the whole monitor is used as the work area.
            return monitor;
        }

        /// <summary>
        /// Showing the bar leaves focus with the user's current window.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // The tool-window style keeps the bar off the taskbar and out of Alt+Tab,
                // no-activate stops clicks from taking focus, and topmost keeps it above ordinary
                // windows.
                cp.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TOPMOST;
                return cp;
            }
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // The bar is re-laid out only when the work area changes or the display mode changes.
            if ((m.Msg == WM_SETTINGCHANGE && m.WParam.ToInt64() == SPI_SETWORKAREA) || m.Msg == WM_DISPLAYCHANGE)
            {
                if (Visible)
                {
                    // The call is posted rather than run inline so the layout happens after this
                    // message has been handled; a failure to post is ignored.
                    try { BeginInvoke(new Action(() => Fit(false))); }
                    catch (Exception) { }
                }
            }
        }

        void SetHint()
        {
            // Shows grey hint text while the question box is empty.
            try { SendMessage(_ask.Handle, EM_SETCUEBANNER, 1, "Hỏi trợ lý AI…"); }
            catch (Exception) { }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Func<int, int> s = _s;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A brand stripe runs across the top edge, at least 2 pixels tall.
            Rectangle stripe = new Rectangle(0, 0, Width, Math.Max(2, s(3)));
            // The brush rectangle is one pixel taller than the stripe and at least one pixel wide,
            // so the gradient is never built from an empty rectangle.
            using (LinearGradientBrush stripeBrush = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, Width), stripe.Height + 1), UiTheme.Brand, UiTheme.BrandDeep, 0f))
                g.FillRectangle(stripeBrush, stripe);
            if (_icon.Width > 0)
            {
                using (LinearGradientBrush iconBrush = new LinearGradientBrush(_icon, UiTheme.Brand, UiTheme.BrandDeep, 45f))
                    g.FillEllipse(iconBrush, _icon);
                TextRenderer.DrawText(g, "AI", UiTheme.CardHeader, _icon, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            // A separator between the question area and the main row, drawn only while the area is
            // open.
            if (_expanded && _rowTop > 0)
            {
                using (Pen line = new Pen(UiTheme.Line))
                    g.DrawLine(line, s(Pad), _rowTop - 1, Width - s(Pad), _rowTop - 1);
            }
            using (Pen border = new Pen(UiTheme.Line))
            using (GraphicsPath path = UiTheme.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), s(10)))
                g.DrawPath(border, path);
        }

        void Drag(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            // If the location changes across the message call, the bar is marked as moved by hand,
            // so later Fit calls keep it there unless ShouldMove says otherwise; a plain click
            // leaves the flag as it was.
            Point before = Location;
            ReleaseCapture();
            SendMessage(Handle, 0x00A1, 2, 0);
            if (Location != before) _dragged = true;
        }

        protected override void Dispose(bool disposing)
        {
            // The Region built in Fit belongs to the form and is disposed along with it.
            if (disposing) { _wait.Dispose(); _tip.Dispose(); if (Region != null) Region.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// These layouts match the Win32 RECT and MONITORINFO structures; cbSize must be set to the
        /// struct size before GetMonitorInfo is called.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }
        [DllImport("user32.dll")] static extern IntPtr MonitorFromRect(ref RECT rect, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, string lParam);
    }
}
