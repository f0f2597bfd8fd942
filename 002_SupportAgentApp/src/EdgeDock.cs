using System;
using System.Drawing;
using System.Windows.Forms;

namespace SupportAgent.App
{
    /// <summary>
    /// The small window at the screen's edge that stands in for the main window while a session
    /// runs compact: the status, a way back to the full window, and disconnect.
    /// </summary>
    internal sealed class EdgeDock
    {
        private readonly Form _window;
        private readonly Label _status;

        public EdgeDock(AppChat chat, Action disconnect, Action expand)
        {
            _window = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                TopMost = true,
                StartPosition = FormStartPosition.Manual,
                BackColor = Color.White,
                ClientSize = new Size(300, 64),
                Text = "Support Hub — Hỗ trợ từ xa",
            };
            _status = new Label { AutoEllipsis = true, Bounds = new Rectangle(12, 8, 276, 22) };
            var open = new LinkLabel { AutoSize = true, Text = "Mở cửa sổ", Location = new Point(12, 38) };
            var stop = new LinkLabel { AutoSize = true, Text = "Ngắt kết nối", Location = new Point(120, 38) };
            open.LinkClicked += (_, __) => expand();
            stop.LinkClicked += (_, __) => disconnect();
            _window.Controls.AddRange(new Control[] { _status, open, stop });
        }

        public void Show(string status)
        {
            SetStatus(status);
            // Bottom right of the screen the main window was on.
            var area = PromptWindow.AgentWorkArea.IsEmpty ? Screen.PrimaryScreen.WorkingArea : PromptWindow.AgentWorkArea;
            _window.Location = new Point(area.Right - _window.Width - 12, area.Bottom - _window.Height - 12);
            _window.Show();
        }

        public void Hide() => _window.Hide();

        /// <summary>Nothing is kept from one session to the next.</summary>
        public void Clear() { }

        public void SetStatus(string status) => _status.Text = status;
    }
}
