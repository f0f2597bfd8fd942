using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SupportAgent.App.PrinterSetup
{
    /// <summary>The hero's printer. While the page is working a sheet feeds out of the slot and
    /// the light pulses; otherwise it stands still.</summary>
    internal sealed class PrinterArt : AnimatedControl
    {
        private const double FeedSeconds = 1.8, HoldSeconds = 0.5, FadeSeconds = 0.3;
        private static readonly Color Edge = Color.FromArgb(148, 163, 184);
        private bool _working;
        private float _unit, _left, _top;

        public bool Working
        {
            get { return _working; }
            set
            {
                if (_working == value) return;
                _working = value;
                Invalidate();
            }
        }

        public override bool Moving => _working;

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = Prepare(e.Graphics);
            // The drawing is on a 300 × 250 grid, fitted and centred in the control.
            _unit = Math.Min(Width / 300f, Height / 250f);
            if (_unit <= 0) return;
            _left = (Width - 300 * _unit) / 2;
            _top = (Height - 250 * _unit) / 2;

            using (var shadow = new SolidBrush(UiTheme.BrandSoft))
                g.FillEllipse(shadow, R(30, 214, 240, 28));
            using (var line = new Pen(Edge, Math.Max(1f, 1.4f * _unit)) { LineJoin = LineJoin.Round })
            {
                // The sheet waiting in the feeder stands behind the body.
                var waiting = R(95, 22, 110, 70);
                using (var paper = new SolidBrush(Color.White)) g.FillRectangle(paper, waiting);
                g.DrawRectangle(line, waiting.X, waiting.Y, waiting.Width, waiting.Height);
                using (var text = new Pen(UiTheme.Line, Math.Max(1f, 3f * _unit)))
                    for (var k = 0; k < 3; k++) g.DrawLine(text, X(110), Y(38 + k * 12), X(k == 2 ? 160 : 190), Y(38 + k * 12));

                using (var lid = UiTheme.RoundRect(R(40, 72, 220, 40), 14 * _unit))
                using (var fill = new SolidBrush(Color.FromArgb(214, 221, 232)))
                { g.FillPath(fill, lid); g.DrawPath(line, lid); }
                var bodyRect = R(28, 96, 244, 100);
                using (var body = UiTheme.RoundRect(bodyRect, 16 * _unit))
                using (var face = new LinearGradientBrush(bodyRect, Color.White, Color.FromArgb(236, 240, 247), LinearGradientMode.Vertical))
                { g.FillPath(face, body); g.DrawPath(line, body); }

                using (var slot = UiTheme.RoundRect(R(78, 150, 144, 10), 4 * _unit))
                using (var dark = new SolidBrush(Color.FromArgb(51, 65, 85)))
                    g.FillPath(dark, slot);

                // The light breathes in the brand colour while working and is a dull grey at rest.
                var glow = _working ? 0.5 + 0.5 * Math.Sin(Phase * 5) : 0;
                using (var light = new SolidBrush(_working ? Alpha(UiTheme.Brand, 110 + (int)(145 * glow)) : Color.FromArgb(226, 232, 240)))
                    g.FillEllipse(light, R(236, 116, 12, 12));
                g.DrawEllipse(line, R(236, 116, 12, 12));
                using (var key = new SolidBrush(Color.FromArgb(226, 232, 240)))
                {
                    g.FillEllipse(key, R(212, 116, 12, 12));
                    g.FillEllipse(key, R(188, 116, 12, 12));
                }

                if (_working) Feed(g, line);
            }
        }

        /// <summary>One printed sheet: it comes out of the slot with its lines, rests, fades, and the next one starts.</summary>
        private void Feed(Graphics g, Pen line)
        {
            var cycle = Phase % (FeedSeconds + HoldSeconds + FadeSeconds);
            var t = Math.Min(1, cycle / FeedSeconds);
            var eased = t * t * (3 - 2 * t);
            var fade = cycle > FeedSeconds + HoldSeconds ? 1 - (cycle - FeedSeconds - HoldSeconds) / FadeSeconds : 1;
            var alpha = (int)(255 * Math.Max(0, Math.Min(1, fade)));
            // The sheet hangs from the slot; its leading edge travels 72 units down.
            var slot = 155f;
            var bottom = slot + (float)(72 * eased);
            if (bottom - slot < 1) return;
            using (var paper = new SolidBrush(Alpha(Color.White, alpha)))
            using (var edge = new Pen(Alpha(line.Color, alpha), line.Width))
            {
                var sheet = R(90, slot, 120, bottom - slot);
                g.FillRectangle(paper, sheet);
                g.DrawLines(edge, new[] { new PointF(X(90), Y(slot)), new PointF(X(90), Y(bottom)), new PointF(X(210), Y(bottom)), new PointF(X(210), Y(slot)) });
            }
            // The printed lines ride on the paper: each is a fixed distance above the leading edge and
            // shows once it has left the slot.
            using (var ink = new Pen(Alpha(UiTheme.Brand, alpha * 3 / 4), Math.Max(1f, 3f * _unit)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                for (var k = 0; k < 5; k++)
                {
                    var y = bottom - 12 - k * 12;
                    if (y > slot + 4) g.DrawLine(ink, X(104), Y(y), X(k % 2 == 0 ? 196 : 170), Y(y));
                }
        }

        private float X(float v) => _left + v * _unit;
        private float Y(float v) => _top + v * _unit;
        private RectangleF R(float x, float y, float width, float height) => new RectangleF(X(x), Y(y), width * _unit, height * _unit);
    }

    /// <summary>The done screen's mark: a green disc grows in and a tick is drawn across it, then it rests.</summary>
    internal sealed class DoneArt : AnimatedControl
    {
        private const double GrowSeconds = 0.45, TickFrom = 0.3, TickSeconds = 0.5;

        public override bool Moving => Phase < TickFrom + TickSeconds;

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = Prepare(e.Graphics);
            var radius = Math.Min(Width, Height) * 0.22f;
            if (radius <= 0) return;
            float cx = Width / 2f, cy = Height / 2f;
            var grow = (float)Ease(Phase / GrowSeconds);
            var drawn = (float)Ease((Phase - TickFrom) / TickSeconds);

            var halo = radius * 1.4f * grow;
            using (var soft = new SolidBrush(UiTheme.OkSoft))
                g.FillEllipse(soft, cx - halo, cy - halo, halo * 2, halo * 2);
            var disc = radius * grow;
            using (var ok = new SolidBrush(UiTheme.Ok))
                g.FillEllipse(ok, cx - disc, cy - disc, disc * 2, disc * 2);
            if (drawn <= 0) return;

            // The tick is drawn along its length: the short stroke first, then the long one.
            var points = new[]
            {
                new PointF(cx - radius * 0.42f, cy + radius * 0.02f),
                new PointF(cx - radius * 0.12f, cy + radius * 0.32f),
                new PointF(cx + radius * 0.45f, cy - radius * 0.28f),
            };
            var first = Distance(points[0], points[1]);
            var second = Distance(points[1], points[2]);
            var along = drawn * (first + second);
            using (var tick = new Pen(Color.White, Math.Max(2f, radius * 0.16f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                if (along <= first) g.DrawLine(tick, points[0], Lerp(points[0], points[1], along / first));
                else g.DrawLines(tick, new[] { points[0], points[1], Lerp(points[1], points[2], (along - first) / second) });
            }
        }

        private static double Ease(double x)
        {
            x = Math.Max(0, Math.Min(1, x));
            return x * x * (3 - 2 * x);
        }

        private static float Distance(PointF a, PointF b) => (float)Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        private static PointF Lerp(PointF a, PointF b, float t) => new PointF(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
    }
}
