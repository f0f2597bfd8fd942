/*
 * Draws a click-through, full-monitor frame with annotations, plus a draggable status bar with
 * pause, stop and revoke-control buttons, over the screen being shared. Both windows live on one
 * dedicated STA thread that runs its own message loop. Every public method hands its work to that
 * thread through Post, so callers on any thread never touch the forms directly. The frame keeps a
 * list of annotation shapes: timers on it remove expired shapes and repaint pulsing ones. A guide
 * bar is created lazily on first use, and Dispose closes all three windows, which ends the overlay
 * thread's message loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using SupportAgent.Core;

namespace SupportAgent.App
{
    /// <summary>
    /// Lớp phủ trên màn hình đang chia sẻ: khung đỏ và thanh trạng thái biểu thị phiên và cho phép
    /// tạm dừng hoặc ngừng chia sẻ. Cả hai cửa sổ đều loại trừ mình khỏi ảnh chụp.
    /// </summary>
    internal sealed class ScreenOverlay : IDisposable
    {
        /// <summary>
        /// Transparency key for the frame: pixels painted in this colour become see-through, so the
        /// frame shows only its border and shapes.
        /// </summary>
        private static readonly Color Key = Color.FromArgb(255, 0, 255);
        private static readonly Color Rose = Color.FromArgb(225, 29, 72);
        private static readonly Color Amber = Color.FromArgb(217, 119, 6);
        /// <summary>
        /// Owns the overlay windows and their message loop; every form field below is created and
        /// changed only on this thread.
        /// </summary>
        private readonly Thread _thread;
        private FrameForm _frame;
        private BarForm _bar;
        private GuideBarForm _guide;
        private Rectangle _monitor;
        private readonly Func<string, string, bool> _onGuideAction;
        /// <summary>
        /// Set once the overlay thread has created and shown the frame and bar, so the constructor
        /// can return with the forms in place.
        /// </summary>
        private readonly ManualResetEventSlim _ready = new ManualResetEventSlim(false);

        /// <summary>
        /// The callbacks run on the overlay thread when the bar's buttons or the guide bar are
        /// used, so handlers that touch other UI must marshal themselves.
        /// </summary>
        public ScreenOverlay(Rectangle monitor, string viewer, Action<bool> onPauseChanged, Action onStop,
                             Action onRevokeControl, Func<string, string, bool> onGuideAction)
        {
            _monitor = monitor;
            _onGuideAction = onGuideAction;
            _thread = new Thread(() =>
            {
                // Khung và thanh phải lấy đúng kích thước màn hình, cũng ở màn giữ 125%.
                DpiScope.EnterForThread();
                _frame = new FrameForm(monitor);
                _bar = new BarForm(monitor, viewer, onPauseChanged, onStop, onRevokeControl);
                _frame.Show();
                _bar.Show();
                // Signalled before Application.Run, which blocks until the frame closes.
                _ready.Set();
                // Closing _frame, the context's main form, ends this loop and lets the thread
                // finish.
                Application.Run(new ApplicationContext(_frame));
            }) { IsBackground = true, Name = "screen-overlay" };
            // WinForms windows need a single-threaded apartment; this has to be set before Start.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            // Waits at most 5 seconds; if creation takes longer, Post silently drops calls until
            // _frame exists.
            _ready.Wait(5000);
        }

        public void MoveTo(Rectangle monitor)
        {
            // _monitor is stored on the overlay thread so a guide bar created later by Guide opens
            // on the current monitor.
            Post(() => { _monitor = monitor; _frame?.MoveTo(monitor); _bar?.MoveTo(monitor); _guide?.MoveTo(monitor); });
        }

        public void Annotate(ScreenAnnotation shape) { Post(() => _frame?.Add(shape)); }

        public void ClearAnnotations() { Post(() => _frame?.ClearShapes()); }

        public void SetPaused(bool paused)
        {
            Post(() =>
            {
                // Pausing hides the guide bar, but resuming does not bring it back; the next Guide
                // call with Show set does that.
                _bar?.ShowPaused(paused);
                _frame?.ShowPaused(paused);
                if (paused) _guide?.HideBar();
            });
        }

        // Cùng một thanh ở tất cả trạng thái; nó chỉ đổi nội dung, để không hiện
        // một cửa sổ mới mỗi lần đổi bước.
        public void Guide(GuideBarFrame frame)
        {
            Post(() =>
            {
                // A frame with Show false only hides the bar and keeps the form, so the next
                // visible frame reuses it through Apply.
                if (!frame.Show) { _guide?.HideBar(); return; }
                // A guide bar that has been closed is disposed, so a fresh one is built at the
                // current monitor rather than reusing the dead form.
                if (_guide == null || _guide.IsDisposed)
                    _guide = new GuideBarForm(_monitor, _onGuideAction);
                _guide.Apply(frame);
            });
        }

        public void SetControl(bool controlled)
        {
            Post(() => { _bar?.ShowControl(controlled); _frame?.ShowControl(controlled); });
        }

        /// <summary>
        /// Queues the action on the overlay thread through the frame's handle; it is dropped when
        /// the frame does not exist yet or is already disposed.
        /// </summary>
        private void Post(Action action)
        {
            var frame = _frame;
            if (frame == null || frame.IsDisposed) return;
            // BeginInvoke fails once the handle is gone, for example during shutdown; that failure
            // is swallowed, so the action is simply lost.
            try { frame.BeginInvoke(action); } catch (Exception) { }
        }

        public void Dispose()
        {
            // The frame is closed last because it is the message loop's main form; closing it
            // stops the overlay thread.
            Post(() => { _guide?.Close(); _bar?.Close(); _frame?.Close(); });
        }

        /// <summary>Cả khung lẫn thanh không hiện trong luồng chia sẻ của chính mình.</summary>
        private static void ExcludeFromCapture(IntPtr handle)
        {
            // Keeps the window out of screen captures; any failure from the call is ignored and
            // the window then stays visible in captures.
            try { SetWindowDisplayAffinity(handle, WDA_EXCLUDEFROMCAPTURE); }
            catch (Exception) { }
        }

        [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);

        /// <summary>
        /// Extended window styles OR-ed into CreateParams by the two forms below.
        /// </summary>
        private const int WS_EX_LAYERED = 0x80000;
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_TOOLWINDOW = 0x80;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOPMOST = 0x8;
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        // Một đồng hồ chung cho mọi hình trên khung, để nhịp luôn ở cùng pha.
        private static readonly System.Diagnostics.Stopwatch PulseClock = System.Diagnostics.Stopwatch.StartNew();

        // ---------------------------------------------------------------- Khung đỏ toàn màn hình
        private sealed class FrameForm : Form
        {
            /// <summary>
            /// One annotation on the frame, with its expiry time (null means it never expires) and
            /// the area it covered at the last paint.
            /// </summary>
            private sealed class Shape
            {
                public ScreenAnnotation Annotation;
                public DateTime? Expires;
                /// <summary>
                /// Filled in by OnPaint; Breathe uses it to repaint only that area. It stays Empty
                /// for kinds whose Draw returns Rectangle.Empty.
                /// </summary>
                public Rectangle Drawn;
            }
            private bool _paused;
            private bool _controlled;
            private readonly List<Shape> _shapes = new List<Shape>();
            /// <summary>
            /// Polls four times a second, so a shape disappears up to about 250 ms after its expiry
            /// time.
            /// </summary>
            private readonly System.Windows.Forms.Timer _expire = new System.Windows.Forms.Timer { Interval = 250 };
            // Chỉ chạy khi trên khung có hình cần nhịp.
            private readonly System.Windows.Forms.Timer _pulse = new System.Windows.Forms.Timer { Interval = 60 };

            public FrameForm(Rectangle monitor)
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                TopMost = true;
                BackColor = Key;
                TransparencyKey = Key;
                DoubleBuffered = true;
                Bounds = monitor;
                // The expiry timer runs for the frame's whole life, while the pulse timer is
                // started and stopped by UpdatePulse.
                _expire.Tick += delegate { Expire(); };
                _expire.Start();
                _pulse.Tick += delegate { Breathe(); };
            }

            /// <summary>
            /// Showing the frame must not take focus away from the window the user is working in.
            /// </summary>
            protected override bool ShowWithoutActivation { get { return true; } }

            protected override CreateParams CreateParams
            {
                get
                {
                    CreateParams p = base.CreateParams;
                    // Layered plus transparent lets mouse clicks pass through to the windows
                    // below; the tool-window style keeps the frame out of the taskbar and Alt+Tab.
                    p.ExStyle |= WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW
                               | WS_EX_NOACTIVATE | WS_EX_TOPMOST;
                    return p;
                }
            }

            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                ScreenOverlay.ExcludeFromCapture(Handle);
            }

            public void MoveTo(Rectangle monitor)
            {
                Bounds = monitor;
                // Shape points are stored as fractions of the frame's size, so shapes are dropped
                // instead of being stretched over the new monitor.
                _shapes.Clear();
                UpdatePulse();
                Invalidate();
            }

            public void ShowPaused(bool paused) { _paused = paused; Invalidate(); }

            public void ShowControl(bool controlled)
            {
                _controlled = controlled;
                Invalidate();
            }

            public void Add(ScreenAnnotation annotation)
            {
                // At most one pointer exists at a time; any other kind with a non-empty Id
                // replaces the earlier shape with that Id, and an empty Id always adds a new
                // shape.
                if (annotation.Kind == "pointer") _shapes.RemoveAll(s => s.Annotation.Kind == "pointer");
                else if (annotation.Id.Length > 0) _shapes.RemoveAll(s => s.Annotation.Id == annotation.Id);
                // A result of zero or less gives the shape no expiry time, so it stays until
                // replaced or cleared.
                int seconds = AnnotationLife.Seconds(annotation.Kind, annotation.Ttl);
                _shapes.Add(new Shape { Annotation = annotation, Expires = seconds <= 0 ? (DateTime?)null : DateTime.UtcNow.AddSeconds(seconds) });
                UpdatePulse();
                Invalidate();
            }

            public void ClearShapes() { _shapes.Clear(); UpdatePulse(); Invalidate(); }

            private void Expire()
            {
                DateTime now = DateTime.UtcNow;
                // Repaints only when at least one shape was removed, so idle ticks cost nothing.
                if (_shapes.RemoveAll(s => s.Expires.HasValue && s.Expires <= now) > 0)
                {
                    UpdatePulse();
                    Invalidate();
                }
            }

            private void UpdatePulse()
            {
                // The pulse timer runs only while at least one shape wants to pulse; this is
                // called after every change to the list.
                bool wanted = _shapes.Exists(s => s.Annotation.Pulse);
                if (wanted && !_pulse.Enabled) _pulse.Start();
                else if (!wanted && _pulse.Enabled) _pulse.Stop();
            }

            private void Breathe()
            {
                foreach (var shape in _shapes)
                {
                    if (!shape.Annotation.Pulse) continue;
                    // Chỉ dựng lại đúng vùng vừa vẽ; dựng lại cả màn hình sẽ giật.
                    if (shape.Drawn.IsEmpty) { Invalidate(); return; }
                    // Drawn is padded by 16 px on each side to cover the thicker pen and the rings
                    // that pulsing adds beyond the painted area.
                    Invalidate(Rectangle.Inflate(shape.Drawn, 16, 16));
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.None;

                // The border is thicker while the viewer is in control: 8 px instead of 5.
                int edge = _controlled ? 8 : 5;
                // Drawing at edge/2 with size minus edge keeps the centred stroke inside the
                // window; with edge 5 the rectangle starts at 2 and is Width-5 wide.
                using (Pen pen = new Pen(_paused ? Amber : Rose, edge))
                    g.DrawRectangle(pen, edge / 2, edge / 2, Width - edge, Height - edge);

                if (_controlled && !_paused)
                {
                    // Nhãn nằm ở mép dưới, không lấn vùng thanh trạng thái ở mép trên.
                    DrawControlTag(g);
                }

                // Cả khung dùng chung một pha nhịp.
                double breath = AnnotationLife.Pulse(PulseClock.ElapsedMilliseconds);
                // Each paint records where a shape landed, for Breathe to repaint only those areas
                // later.
                foreach (Shape shape in _shapes)
                    shape.Drawn = Draw(g, shape.Annotation, shape.Annotation.Pulse ? breath : (double?)null);
            }

            // Pha màu về phía trắng (tối đa ~45%) theo nhịp.
            private static Color Breath(Color color, double breath)
            {
                // Mixes the colour toward white by t: breath 1 leaves it unchanged, breath 0 mixes
                // 45%. For Rose at breath 0.5, t is 0.225 and green becomes 29 + 226*0.225 =
                // 79.85, which rounds to 80.
                double t = 0.45 * (1 - breath);
                return Color.FromArgb(
                    (int)Math.Round(color.R + (255 - color.R) * t),
                    (int)Math.Round(color.G + (255 - color.G) * t),
                    (int)Math.Round(color.B + (255 - color.B) * t));
            }

            private void DrawControlTag(Graphics g)
            {
                using (Font font = new Font("Segoe UI Semibold", 11f))
                {
                    // The tag box is the text size plus 28 px across and 12 px down, centred on
                    // the bottom edge of the frame.
                    Size measured = TextRenderer.MeasureText(g, "Nhân viên đang điều khiển", font,
                                                             Size.Empty, TextFormatFlags.NoPadding);
                    int width = measured.Width + 28;
                    int height = measured.Height + 12;
                    var box = new Rectangle((Width - width) / 2, Height - height, width, height);
                    using (var brush = new SolidBrush(Rose)) g.FillRectangle(brush, box);
                    TextRenderer.DrawText(g, "Nhân viên đang điều khiển", font, box,
                        Color.White, Rose, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }

            private Rectangle Draw(Graphics g, ScreenAnnotation a, double? breath)
            {
                // The colour arrives as an HTML colour string from the annotation.
                Color color = ColorTranslator.FromHtml(a.Color);
                // A shape in the key colour would be turned transparent by the frame, so it is
                // drawn in Rose instead.
                if (color.ToArgb() == Key.ToArgb()) color = Rose;

                // Points are fractions of the frame size; for example (0.5, 0.25) on a 1920x1080
                // frame becomes (960, 270).
                PointF[] points = new PointF[a.Points.Length];
                for (int i = 0; i < points.Length; i++)
                    points[i] = new PointF((float)(a.Points[i][0] * Width), (float)(a.Points[i][1] * Height));

                switch (a.Kind)
                {
                    case "pointer":
                    {
                        // Chấm tròn với một vòng bao quanh.
                        using (var fill = new SolidBrush(color))
                        using (var ring = new Pen(color, 3))
                        {
                            // Only the latest point is shown: a 16 px dot inside a 36 px ring.
                            PointF p = points[points.Length - 1];
                            g.FillEllipse(fill, p.X - 8, p.Y - 8, 16, 16);
                            g.DrawEllipse(ring, p.X - 18, p.Y - 18, 36, 36);
                        }
                        return Rectangle.Empty;
                    }
                    case "pen":
                        if (points.Length < 2) return Rectangle.Empty;
                        using (var pen = new Pen(color, 5)
                            { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                            g.DrawLines(pen, points);
                        return Rectangle.Empty;
                    case "arrow":
                        if (points.Length < 2) return Rectangle.Empty;
                        // The arrow is a single straight line from the first point to the last;
                        // any points in between are ignored.
                        using (var cap = new AdjustableArrowCap(4, 4, true))
                        using (var arrow = new Pen(color, 5))
                        {
                            arrow.CustomEndCap = cap;
                            g.DrawLine(arrow, points[0], points[points.Length - 1]);
                        }
                        return Rectangle.Empty;
                    case "box":
                        if (points.Length < 2) return Rectangle.Empty;
                        // A pulsing box's pen ranges from 3 to 7 px wide with breath; for example
                        // breath 0.5 gives 3 + 2 = 5 px, and a steady box is 4 px.
                        using (var pen = new Pen(breath == null ? color : Breath(color, breath.Value),
                                                 breath == null ? 4 : 3 + (int)Math.Round(4 * breath.Value)))
                        {
                            // The first and last points are opposite corners in any order; Min and
                            // Abs turn them into a rectangle with a positive size.
                            PointF p0 = points[0], p1 = points[points.Length - 1];
                            var rect = new RectangleF(Math.Min(p0.X, p1.X), Math.Min(p0.Y, p1.Y),
                                                      Math.Abs(p1.X - p0.X), Math.Abs(p1.Y - p0.Y));
                            g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
                            // 8 px of padding covers the pen's width, so Breathe's repaint fully
                            // covers the stroke.
                            return Rectangle.Inflate(Rectangle.Round(rect), 8, 8);
                        }
                    case "label":
                        return DrawLabel(g, points[0], a.Text, color, breath);
                    default:
                        return Rectangle.Empty;
                }
            }

            /// <summary>
            /// Nhãn gồm một chấm tại điểm được chỉ và một thẻ chữ bên cạnh, nối với nhau bằng một mũi nhọn.
            /// </summary>
            private Rectangle DrawLabel(Graphics g, PointF p, string text, Color color, double? breath)
            {
                using (Font font = new Font("Segoe UI Semibold", 11f))
                {
                    // Wraps the text at a third of the frame's width, held between 120 and 360 px;
                    // a 1920 px frame gives 640, clamped to 360.
                    int maxWidth = Math.Max(120, Math.Min(360, Width / 3));
                    Size measured = TextRenderer.MeasureText(g, text, font, new Size(maxWidth, int.MaxValue),
                                                             TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                    int width = measured.Width + 20, height = measured.Height + 20;

                    // Đặt nhãn về phía còn chỗ trống để khỏi che chính nội dung đang chỉ vào.
                    bool right = p.X + 16 + width <= Width - 8;
                    // The card goes 16 px right of the point if it fits 8 px inside the right
                    // edge; otherwise it goes left. With Width 1920, width 200 and p.X 1800, 2016
                    // is past 1912, so left becomes 1584.
                    float left = right ? p.X + 16 : p.X - 16 - width;
                    // Either way the card is clamped to stay 8 px inside the frame's left and
                    // right edges.
                    left = Math.Max(8, Math.Min(Width - 8 - width, left));
                    // The card is centred vertically on the point, then clamped 8 px inside the
                    // top and bottom edges.
                    float top = Math.Max(8, Math.Min(Height - 8 - height, p.Y - height / 2f));
                    var box = new RectangleF(left, top, width, height);

                    // Weighted brightness on a 0 to 255 scale picks a dark or white text colour;
                    // Rose gives (67275 + 17023 + 8208) / 1000 = 92, so its text is white.
                    int luminance = (color.R * 299 + color.G * 587 + color.B * 114) / 1000;
                    Color textColor = luminance > 160 ? Color.FromArgb(15, 23, 42) : Color.White;

                    using (var fill = new SolidBrush(color))
                    using (var border = new Pen(Color.White, 2))
                    using (GraphicsPath card = UiTheme.RoundRect(box, 8))
                    {
                        // Mũi nhọn nối thẻ với điểm được chỉ.
                        float edge = right ? box.Left : box.Right;
                        // The tip's base is kept at least 8 px from the card's corners, even when
                        // clamping has moved the card away from the point.
                        float tipY = Math.Max(box.Top + 8, Math.Min(box.Bottom - 8, p.Y));
                        PointF tip = new PointF(right ? p.X + 6 : p.X - 6, p.Y);
                        g.FillPolygon(fill, new[] { new PointF(edge, tipY - 7), new PointF(edge, tipY + 7), tip });
                        g.FillPath(fill, card);
                        g.FillEllipse(fill, p.X - 7, p.Y - 7, 14, 14);
                        g.DrawEllipse(border, p.X - 7, p.Y - 7, 14, 14);

                        if (breath != null)
                        {
                            // Hai vòng theo nhịp: một quanh chấm, một quanh thẻ.
                            double t = breath.Value;
                            // The dot's ring radius grows from 11 to 18 px with breath.
                            float ring = 11 + (float)(7 * t);
                            using (var pulse = new Pen(Breath(color, t), 3))
                                g.DrawEllipse(pulse, p.X - ring, p.Y - ring, ring * 2, ring * 2);
                            // The outer ring's pen runs from 1 to 4 px, fading opposite to the
                            // dot's ring, and the outline grows with it so it stays outside the
                            // card.
                            int emit = 1 + (int)Math.Round(3 * t);
                            using (var ripple = new Pen(Breath(color, 1 - t), emit))
                            using (GraphicsPath outer = UiTheme.RoundRect(RectangleF.Inflate(box, 2 + emit / 2f, 2 + emit / 2f), 10))
                                g.DrawPath(ripple, outer);
                        }
                    }

                    // The text is inset 10 px, matching the 20 px padding added to the measured
                    // size.
                    TextRenderer.DrawText(g, text, font,
                        new Rectangle((int)box.X + 10, (int)box.Y + 10, measured.Width + 1, measured.Height + 1),
                        textColor, color, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);

                    // Returns the card and the 40 px area around the dot, plus 8 px, so Breathe's
                    // repaint covers both pulsing rings.
                    return Rectangle.Inflate(Rectangle.Union(Rectangle.Round(box),
                                             Rectangle.Round(new RectangleF(p.X - 20, p.Y - 20, 40, 40))), 8, 8);
                }
            }

            protected override void Dispose(bool disposing)
            {
                // Both timers belong to this form and are released with it.
                if (disposing) { _expire.Dispose(); _pulse.Dispose(); }
                base.Dispose(disposing);
            }
        }

        // ---------------------------------------------------------------- Thanh trạng thái
        private sealed class BarForm : Form
        {
            private readonly string _viewer;
            private readonly Action<bool> _onPauseChanged;
            /// <summary>
            /// Converts a size designed at 96 DPI to device pixels; at 120 DPI the scale is 1.25,
            /// so s(44) is 55.
            /// </summary>
            private readonly Func<int, int> _s;
            private bool _paused;
            private bool _controlled;
            private readonly Label _text = new Label();
            private readonly Button _revoke = new Button();
            private readonly Button _pause = new Button();
            private readonly Button _stop = new Button();

            public BarForm(Rectangle monitor, string viewer, Action<bool> onPauseChanged, Action onStop,
                           Action onRevokeControl)
            {
                _viewer = viewer;
                _onPauseChanged = onPauseChanged;
                float scale;
                // The DPI is read once, from this window's own Graphics, after the overlay thread
                // has set its DPI mode.
                using (Graphics probe = CreateGraphics())
                    scale = probe.DpiX / 96f;
                _s = px => (int)Math.Round(px * scale);

                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                TopMost = true;
                BackColor = Color.FromArgb(15, 23, 42);
                // Turned off because _s already does the scaling; WinForms scaling on top of it
                // would scale the controls twice.
                AutoScaleMode = AutoScaleMode.None;
                Font = UiTheme.Body;

                _text.AutoSize = false;
                _text.ForeColor = Color.White;
                _text.BackColor = Color.Transparent;
                _text.TextAlign = ContentAlignment.MiddleLeft;
                _text.MouseDown += Drag;

                Style(_revoke, Amber);
                _revoke.Text = "Thu hồi điều khiển";
                _revoke.Font = UiTheme.Strong;
                _revoke.Visible = false;
                _revoke.Click += delegate { onRevokeControl(); };
                Style(_pause, Color.FromArgb(51, 65, 85));
                // The button flips its own state, updates the bar, then reports the change to the
                // callback; SetPaused from outside updates the bar without calling the callback.
                _pause.Click += delegate { _paused = !_paused; ShowPaused(_paused); _onPauseChanged(_paused); };
                Style(_stop, Rose);
                _stop.Text = "Dừng";
                _stop.Click += delegate { onStop(); };

                Controls.Add(_text);
                Controls.Add(_revoke);
                Controls.Add(_pause);
                Controls.Add(_stop);
                MouseDown += Drag;

                // Arrange sets the size before MoveTo centres the bar, since centring uses Width.
                Arrange();
                ShowPaused(false);
                MoveTo(monitor);
            }

            private void Arrange()
            {
                Func<int, int> s = _s;
                // The revoke button takes an extra 156 scaled px only while controlled, pushing
                // pause and stop to the right. At scale 1 the bar is 520 px wide, or 676 px when
                // controlled.
                int revoke = _controlled ? s(156) : 0;
                Size = new Size(s(520) + revoke, s(44));
                _text.SetBounds(s(30), 0, s(300), s(44));
                // When not controlled the width is negative, but the button is hidden in that
                // state.
                _revoke.SetBounds(s(336), s(7), revoke - s(6), s(30));
                _revoke.Visible = _controlled;
                _pause.SetBounds(s(336) + revoke, s(7), s(88), s(30));
                _stop.SetBounds(s(430) + revoke, s(7), s(80), s(30));
            }

            public void ShowControl(bool controlled)
            {
                // Nothing to do if the state is unchanged, which keeps the bar from being resized
                // and re-centred for nothing.
                if (_controlled == controlled) return;
                _controlled = controlled;
                // Arrange changes Width, so the old centre has to be taken first and reapplied
                // after it.
                int center = Left + Width / 2;
                Arrange();
                Left = center - Width / 2; // giữ tâm thanh khi nó rộng ra hoặc hẹp lại
                ShowPaused(_paused);
            }

            private static void Style(Button b, Color back)
            {
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderSize = 0;
                b.BackColor = back;
                b.ForeColor = Color.White;
                b.Cursor = Cursors.Hand;
                b.TabStop = false;
            }

            public void ShowPaused(bool paused)
            {
                _paused = paused;
                _text.Text = paused
                    ? "Đã tạm dừng chia sẻ màn hình"
                    : _controlled
                        ? "Nhân viên đang điều khiển"
                        : "Đang chia sẻ màn hình với " + _viewer;
                _pause.Text = paused ? "Tiếp tục" : "Tạm dừng";
                // Vẽ lại chấm báo trạng thái trước chữ.
                Invalidate();
            }

            public void MoveTo(Rectangle monitor)
            {
                // Centres the bar horizontally, 12 px below the monitor's top edge.
                Location = new Point(monitor.Left + (monitor.Width - Width) / 2, monitor.Top + 12);
            }

            protected override bool ShowWithoutActivation { get { return true; } }

            protected override CreateParams CreateParams
            {
                get
                {
                    CreateParams p = base.CreateParams;
                    // Unlike the frame, this form is not transparent to the mouse, so its buttons
                    // and drag area receive clicks.
                    p.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_TOPMOST;
                    return p;
                }
            }

            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                ScreenOverlay.ExcludeFromCapture(Handle);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                // The dot is a quarter of the bar's height; at 44 px it is 11 px, placed at (11,
                // 17), left of the text at x 30.
                int dot = Height / 4;
                using (var brush = new SolidBrush(_paused ? Amber : Rose))
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    e.Graphics.FillEllipse(brush, Height / 2 - dot / 2 - 6, Height / 2 - dot / 2, dot, dot);
                }
            }

            // Kéo phần trống của thanh để dời nó đi.
            private void Drag(object sender, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                // The mouse capture taken on button-down is released first, then the message hands
                // the drag to Windows so the whole bar follows the pointer.
                ReleaseCapture();
                SendMessage(Handle, 0xA1, 0x2, 0);
            }
        }
    }
}
