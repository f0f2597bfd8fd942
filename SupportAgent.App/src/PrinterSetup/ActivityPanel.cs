using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SupportAgent.App.PrinterSetup
{
    /// <summary>The strip above the buttons while a step runs: what the app is doing, a line of detail,
    /// and a bar — filled to <see cref="Progress"/>, or a sliding segment while it is unknown.</summary>
    internal sealed class ActivityPanel : AnimatedControl
    {
        private string _title;
        private string _detail;
        private double? _progress;
        private double _shown;        // the bar as drawn: it eases towards Progress instead of jumping
        private double _since;        // Phase when the step began; the dots and the sliding segment count from it
        private double _painted;

        public string Title
        {
            get { return _title; }
            set { _title = value; Invalidate(); }
        }

        public string Detail
        {
            get { return _detail; }
            set { _detail = value; Invalidate(); }
        }

        /// <summary>0..1, or null while the length of the step is unknown.</summary>
        public double? Progress
        {
            get { return _progress; }
            set { _progress = value; Invalidate(); }
        }

        /// <summary>A new step: no bar left over from the last one to ease down from, and the dots
        /// and the sliding segment start again.</summary>
        public void ResetProgress()
        {
            _progress = null;
            _shown = 0;
            _since = Phase;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = Prepare(e.Graphics);
            var elapsed = Phase - _since;
            // Easing runs on paint time, so a bar that is not on screen does not move.
            if (_progress != null) _shown += (_progress.Value - _shown) * Math.Min(1, (Phase - _painted) * 6);
            _painted = Phase;

            var face = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (GraphicsPath card = UiTheme.RoundRect(face, Px(12)))
            using (var fill = new SolidBrush(Color.White))
            using (var line = new Pen(UiTheme.Line, Math.Max(1f, Px(1))))
            { g.FillPath(fill, card); g.DrawPath(line, card); }

            float pad = Px(18), top = Px(14);
            var width = Math.Max(Px(40), Width - pad * 2);
            var percent = _progress != null ? (int)Math.Round(Math.Max(0, Math.Min(1, _progress.Value)) * 100) + "%" : string.Empty;
            var percentWidth = percent.Length > 0 ? g.MeasureString(percent, PrinterUi.CardTitle).Width + Px(8) : 0;
            // The title breathes like a busy card's pill: its own ellipsis gives way to 0–3 dots.
            var dots = (int)(elapsed * 2.5) % 4;
            var title = (_title ?? string.Empty).TrimEnd('…', '.') + new string('.', dots);
            using (var ink = new SolidBrush(UiTheme.Ink))
            using (var muted = new SolidBrush(UiTheme.Muted))
            using (var brand = new SolidBrush(UiTheme.Brand))
            using (var trim = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            using (var wrap = new StringFormat { Trimming = StringTrimming.EllipsisWord })
            using (var right = new StringFormat { Alignment = StringAlignment.Far, FormatFlags = StringFormatFlags.NoWrap })
            {
                g.DrawString(title, PrinterUi.CardTitle, ink, new RectangleF(pad, top, Math.Max(Px(40), width - percentWidth), Px(24)), trim);
                if (percent.Length > 0) g.DrawString(percent, PrinterUi.CardTitle, brand, new RectangleF(pad, top, width, Px(24)), right);
                // Up to two lines of detail between the title and the bar.
                var detailTop = top + Px(26);
                var barTop = Height - Px(16) - Px(6);
                if (!string.IsNullOrEmpty(_detail) && barTop - Px(6) > detailTop)
                    g.DrawString(_detail, PrinterUi.CardText, muted, new RectangleF(pad, detailTop, width, Math.Min(Px(40), barTop - Px(6) - detailTop)), wrap);
                PaintBar(g, new RectangleF(pad, barTop, width, Px(6)), elapsed);
            }
        }

        private void PaintBar(Graphics g, RectangleF track, double elapsed)
        {
            using (GraphicsPath path = UiTheme.RoundRect(track, track.Height / 2))
            using (var soft = new SolidBrush(UiTheme.BrandSoft))
                g.FillPath(soft, path);
            RectangleF part;
            if (_progress != null)
                part = new RectangleF(track.X, track.Y, (float)(track.Width * Math.Max(0, Math.Min(1, _shown))), track.Height);
            else
            {
                // A segment a third of the track wide slides through it every 1.6 s, entering and
                // leaving at the ends.
                var segment = track.Width / 3;
                var x = track.X - segment + (float)(elapsed / 1.6 % 1) * (track.Width + segment);
                var left = Math.Max(track.X, x);
                part = new RectangleF(left, track.Y, Math.Min(track.Right, x + segment) - left, track.Height);
            }
            if (part.Width < 1) return;
            using (GraphicsPath path = UiTheme.RoundRect(part, track.Height / 2))
            using (var brand = new SolidBrush(UiTheme.Brand))
                g.FillPath(brand, path);
        }
    }
}
