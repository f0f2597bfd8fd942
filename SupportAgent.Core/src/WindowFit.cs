using System;

namespace SupportAgent.Core
{
    /// <summary>
    /// Where a window belongs. Pure arithmetic, so the UI can ask for its size, its place
    /// and its containment before the window exists.
    /// </summary>
    /// <remarks>
    /// Every figure here is in device coordinates: pixels of one monitor's work area, in the
    /// space the windowing system lays windows out in. The caller supplies them; nothing in
    /// this class knows what a DPI is.
    /// </remarks>
    public static class WindowFit
    {
        /// <summary>Breathing room kept between a window and the edge it sits near.</summary>
        public const int Margin = 12;

        /// <summary>
        /// The size a window is granted: what was wanted, kept on the work area with a margin
        /// on each side. Never below 1x1, whether the request was below that or the margins
        /// took the whole work area.
        /// </summary>
        public static GuideRect Size(int wantWidth, int wantHeight, GuideRect work)
        {
            // Margin comes off both sides, so a 1920-wide work area grants at most 1896; the outer
            // Max keeps a negative remainder or a zero request from yielding an empty window.
            int w = Math.Max(1, Math.Min(wantWidth, work.Width - 2 * Margin));
            int h = Math.Max(1, Math.Min(wantHeight, work.Height - 2 * Margin));
            return new GuideRect(0, 0, w, h);
        }

        /// <summary>
        /// Centre in the work area, never off it: a window larger than the area is first
        /// shrunk to fit inside the margins.
        /// </summary>
        public static GuideRect Centre(int wantWidth, int wantHeight, GuideRect work)
        {
            GuideRect size = Size(wantWidth, wantHeight, work);
            // Integer halving of the slack: a 1000-wide window on a 1921-wide area at X 0 gets
            // left 460, the odd pixel going right.
            int left = work.X + (work.Width - size.Width) / 2;
            int top = work.Y + (work.Height - size.Height) / 2;
            return new GuideRect(left, top, size.Width, size.Height);
        }

        /// <summary>
        /// The window as it must stand to be allowed there: untouched when it already is,
        /// slid onto the area when it is not, and shrunk only when the area is too small
        /// to hold it.
        /// </summary>
        public static GuideRect Inside(GuideRect window, GuideRect work)
        {
            // Shrinking happens before the slide, so maxLeft and maxTop are computed for the size
            // actually granted.
            GuideRect size = Size(window.Width, window.Height, work);
            int minLeft = work.X + Margin;
            int minTop = work.Y + Margin;
            // Because Size leaves room for both margins, maxLeft is never below minLeft and the
            // clamp below has a well-formed range.
            int maxLeft = work.Right - Margin - size.Width;
            int maxTop = work.Bottom - Margin - size.Height;

            // A window that needs no shrinking and lies wholly on the work area is taken as it
            // stands, even where it sits closer to the edge than the margin.
            if (window.Width == size.Width
                && window.Height == size.Height
                && window.X >= work.X && window.Y >= work.Y
                && window.Right <= work.Right && window.Bottom <= work.Bottom)
            {
                return window;
            }

            // Min before Max: a window past the far edge is pulled back first, then one before the
            // near edge is pushed out, landing exactly a margin inside.
            int left = Math.Max(minLeft, Math.Min(window.X, maxLeft));
            int top = Math.Max(minTop, Math.Min(window.Y, maxTop));
            return new GuideRect(left, top, size.Width, size.Height);
        }
    }
}
