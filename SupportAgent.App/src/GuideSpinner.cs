/*
 * Paints a white control holding a ring, made of a pale full circle and a brand-coloured
 * three-quarter arc that starts at the top, followed by its Text in muted small type with an
 * ellipsis when it does not fit.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SupportAgent.App
{
    /// <summary>Nhãn có vòng xoay: trợ lý AI đang làm.</summary>
    internal sealed class GuideSpinner : Control
    {
        public GuideSpinner()
        {
            // All painting is done in OnPaint, double buffered, and the control is redrawn on
            // every resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            Font = UiTheme.Small;
        }

        protected override void OnTextChanged(System.EventArgs e)
        {
            base.OnTextChanged(e);
            // Painting is custom, so a text change must trigger a redraw itself.
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The ring diameter is half the height, at least 10. Example: at Height 30, d is 15,
            // the pen is 2.5 wide, the ring top is 7.5 and the text starts at x = 25.
            int d = System.Math.Max(10, Height / 2);
            float top = (Height - d) / 2f;
            using (Pen track = new Pen(UiTheme.BrandSoft, System.Math.Max(2f, d / 6f)))
            using (Pen arc = new Pen(UiTheme.Brand, System.Math.Max(2f, d / 6f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.DrawEllipse(track, 2, top, d, d);
                // The arc starts at -90 degrees, the 12 o'clock position, and sweeps 270 degrees
                // clockwise.
                g.DrawArc(arc, 2, top, d, d, -90, 270);
            }
            TextRenderer.DrawText(g, Text, Font, new Rectangle(d + 10, 0, System.Math.Max(0, Width - d - 10), Height), UiTheme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }
}
