using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using SupportAgent.Core;

namespace SupportAgent.App
{
    /// <summary>
    /// The small window at the screen's edge that stands in for the main window while a session
    /// runs compact: the status, the chat with the staff, a way back to the full window, and
    /// disconnect.
    /// </summary>
    internal sealed class EdgeDock
    {
        // 96-DPI pixels, scaled through UiScale like the main window.
        private const int Width0 = 320;
        private const int Height0 = 400;
        private const int Pad = 12;
        private const int Row = 30;

        private readonly AppChat _chat;
        private readonly DockWindow _window;
        private readonly Label _title;
        private readonly Label _status;
        private readonly RoundedPanel _chatCard;
        private readonly ChatView _messages;
        private readonly TextBox _input;
        private readonly RoundButton _send;
        private readonly RoundButton _expand;
        private readonly RoundButton _disconnect;

        public EdgeDock(AppChat chat, Action disconnect, Action expand)
        {
            _chat = chat;
            _window = new DockWindow
            {
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                TopMost = true,
                StartPosition = FormStartPosition.Manual,
                AutoScaleMode = AutoScaleMode.None,
                BackColor = Color.White,
                Font = UiScale.F(UiTheme.Body),
                ClientSize = new Size(UiScale.Px(Width0), UiScale.Px(Height0)),
                Text = "Support Hub — Hỗ trợ từ xa",
            };
            _title = new Label
            {
                AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false,
                Font = UiScale.F(UiTheme.Strong), ForeColor = UiTheme.Ink, BackColor = Color.White, Text = "Hỗ trợ từ xa"
            };
            _status = new Label
            {
                AutoSize = false, AutoEllipsis = true, UseMnemonic = false,
                Font = UiScale.F(UiTheme.Small), ForeColor = UiTheme.Muted, BackColor = Color.White
            };
            _chatCard = new RoundedPanel { Fill = UiTheme.Canvas, BorderColor = UiTheme.Line, BackColor = Color.White, CornerRadius = UiScale.Px(10) };
            _messages = new ChatView
            {
                Font = UiScale.F(UiTheme.Body),
                Text = "Tin nhắn của nhân viên hỗ trợ sẽ hiện ở đây. Bạn cũng có thể nhắn cho họ."
            };
            _chatCard.Controls.Add(_messages);
            _input = new TextBox { BorderStyle = BorderStyle.FixedSingle, Font = UiScale.F(UiTheme.Body), MaxLength = 1000 };
            _input.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Return) return;
                e.SuppressKeyPress = true;
                Send();
            };
            _send = UiTheme.NewPrimary("Gửi");
            _send.Click += (_, __) => Send();
            _expand = UiTheme.NewGhost("Mở cửa sổ");
            _expand.Click += (_, __) => expand();
            _disconnect = UiTheme.NewGhost("Ngắt kết nối");
            _disconnect.Danger = true;
            _disconnect.Click += (_, __) => disconnect();
            foreach (var button in new[] { _send, _expand, _disconnect }) button.Ellipsis = true;
            _window.Controls.AddRange(new Control[] { _title, _status, _chatCard, _input, _send, _expand, _disconnect });
            // Alt+F4 on the dock must not destroy it under the main window, which shows it again
            // later; closing it means the customer wants the window back.
            _window.FormClosing += (_, e) =>
            {
                if (e.CloseReason != CloseReason.UserClosing) return;
                e.Cancel = true;
                expand();
            };
            UiScale.Apply(_window);
            _chat.Changed += () => Post(ShowMessages);
        }

        public void Show(string status)
        {
            SetStatus(status);
            Place();
            ShowMessages();
            _window.Show();
        }

        public void Hide() => _window.Hide();

        /// <summary>Nothing is kept from one session to the next: neither the chat nor a line
        /// typed and not sent.</summary>
        public void Clear()
        {
            _input.Text = string.Empty;
            _chat.Clear();
        }

        public void SetStatus(string status) => _status.Text = status;

        /// <summary>Bottom right of the work area the main window was last on.</summary>
        private void Place()
        {
            var area = PromptWindow.AgentWorkArea.IsEmpty ? Screen.PrimaryScreen.WorkingArea : PromptWindow.AgentWorkArea;
            var width = UiScale.Px(Width0);
            var height = UiScale.Px(Height0);
            var want = new GuideRect(area.Right - WindowFit.Margin - width, area.Bottom - WindowFit.Margin - height, width, height);
            // A work area too small for the dock shrinks it; the layout follows the size granted.
            var fit = WindowFit.Inside(want, new GuideRect(area.X, area.Y, area.Width, area.Height));
            _window.Bounds = new Rectangle(fit.X, fit.Y, fit.Width, fit.Height);
            Arrange();
        }

        private void Arrange()
        {
            int S(int pixels) => UiScale.Px(pixels);
            var width = _window.ClientSize.Width;
            var height = _window.ClientSize.Height;
            var inner = Math.Max(1, width - 2 * S(Pad));
            var row = S(Row);
            _title.SetBounds(S(Pad), S(14), inner, S(22));
            _status.SetBounds(S(Pad), S(36), inner, S(34));
            var buttonsTop = height - S(Pad) - row;
            var inputTop = buttonsTop - S(10) - row;
            var chatTop = S(76);
            _chatCard.SetBounds(S(Pad), chatTop, inner, Math.Max(1, inputTop - S(8) - chatTop));
            var edge = S(6);
            _messages.SetBounds(edge, edge, Math.Max(1, _chatCard.Width - 2 * edge), Math.Max(1, _chatCard.Height - 2 * edge));
            var sendWidth = S(64);
            var boxHeight = _input.PreferredHeight;
            _input.SetBounds(S(Pad), inputTop + (row - boxHeight) / 2, Math.Max(1, inner - sendWidth - S(8)), boxHeight);
            _send.SetBounds(S(Pad) + inner - sendWidth, inputTop, sendWidth, row);
            var half = Math.Max(1, (inner - S(8)) / 2);
            _expand.SetBounds(S(Pad), buttonsTop, half, row);
            _disconnect.SetBounds(S(Pad) + inner - half, buttonsTop, half, row);
            _window.Round(S(10));
        }

        private void ShowMessages() => _messages.Messages = _chat.Messages;

        private async void Send()
        {
            var text = _input.Text.Trim();
            if (text.Length == 0) return;
            _input.Text = string.Empty;
            try
            {
                await _chat.SendAsync(text, CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception)
            {
                // The line did not go out; it goes back in the box to be sent again.
                if (_input.Text.Length == 0) _input.Text = text;
            }
        }

        /// <summary>The chat changes on the socket's thread; the list belongs to the UI thread.</summary>
        private void Post(Action action)
        {
            // Without a handle the dock was never shown, and Show fills the list itself.
            if (_window.IsDisposed || !_window.IsHandleCreated) return;
            if (!_window.InvokeRequired) { action(); return; }
            try { _window.BeginInvoke(action); } catch (Exception) { }
        }

        /// <summary>The dock's window: a white rounded card with the brand stripe along its top,
        /// shown without taking the focus from what the customer is doing.</summary>
        private sealed class DockWindow : Form
        {
            private Size _regionSize;

            public DockWindow()
            {
                DoubleBuffered = true;
            }

            protected override bool ShowWithoutActivation => true;

            public void Round(int radius)
            {
                // The region is rebuilt only for a new size; the old one goes once the new is set.
                if (_regionSize == Size) return;
                _regionSize = Size;
                using (var path = UiTheme.RoundRect(new RectangleF(0, 0, Width, Height), radius))
                {
                    var old = Region;
                    Region = new Region(path);
                    old?.Dispose();
                }
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var stripe = new Rectangle(0, 0, Width, Math.Max(2, UiScale.Px(3)));
                using (var brush = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, Width), stripe.Height + 1), UiTheme.Brand, UiTheme.BrandDeep, 0f))
                    g.FillRectangle(brush, stripe);
                // Inset by half a pixel so the 1 px pen stays inside the rounded region.
                using (var pen = new Pen(UiTheme.Line))
                using (var path = UiTheme.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), UiScale.Px(10)))
                    g.DrawPath(pen, path);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) Region?.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
