using System;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>Pure pixel geometry for the guide bar, on plain rectangles so
    /// it unit-tests without a UI framework and so every value is already
    /// per-monitor-DPI-correct pixels.</summary>
    public readonly struct GuideRect : IEquatable<GuideRect>
    {
        public GuideRect(int x, int y, int width, int height)
        {
            X = x; Y = y; Width = width; Height = height;
        }

        public int X { get; }
        public int Y { get; }
        public int Width { get; }
        public int Height { get; }
        public int Right { get { return X + Width; } }
        public int Bottom { get { return Y + Height; } }

        public bool IntersectsWith(GuideRect other)
        {
            // Strict comparisons: rects that only share an edge do not intersect.
            return other.X < Right && X < other.Right && other.Y < Bottom && Y < other.Bottom;
        }

        public bool Inside(GuideRect outer)
        {
            return X >= outer.X && Y >= outer.Y && Right <= outer.Right && Bottom <= outer.Bottom;
        }

        public GuideRect Inflate(int by)
        {
            // A negative value shrinks the rect; enough of it makes the width or height negative.
            return new GuideRect(X - by, Y - by, Width + by * 2, Height + by * 2);
        }

        public bool Equals(GuideRect other)
        {
            return X == other.X && Y == other.Y && Width == other.Width && Height == other.Height;
        }

        public override bool Equals(object obj) { return obj is GuideRect o && Equals(o); }
        /// <summary>
        /// Combines all four fields in order, so swapping width and height changes the hash.
        /// </summary>
        public override int GetHashCode() { return ((X * 397 ^ Y) * 397 ^ Width) * 397 ^ Height; }
        public override string ToString() { return X + "," + Y + " " + Width + "x" + Height; }
    }

    public static class GuideBarPlacement
    {
        /// <summary>Padding the target rect's user box is inflated by before
        /// the overlap test — the user's thumb must not land on the bar.</summary>
        public const int TargetClearance = 12;

        /// <summary>Width clamp of the bar.</summary>
        public const int MaxWidth = 760;

        /// <summary>~70% of the work-area width — the whole point of the bar:
        /// steps do not wrap into scrolling.</summary>
        public const int WidthPercent = 70;

        /// <summary>The collapsed strip's height.</summary>
        public const int CollapsedHeight = 44;

        /// <summary>SPI_GETWORKAREA can claim the whole monitor at display
        /// setup; an empty work area or one not inside the monitor falls
        /// back to the full monitor.</summary>
        public static GuideRect WorkAreaOf(GuideRect monitor, GuideRect? workArea)
        {
            if (workArea == null) return monitor;
            var wa = workArea.Value;
            // A zero-size or out-of-monitor work area is treated as unreliable, so the whole
            // monitor is used.
            if (wa.Width <= 0 || wa.Height <= 0 || !wa.Inside(monitor)) return monitor;
            return wa;
        }

        public static TaskbarEdge Taskbar(GuideRect monitor, GuideRect workArea)
        {
            var wa = WorkAreaOf(monitor, workArea);
            var bottom = monitor.Bottom - wa.Bottom;
            var top = wa.Y - monitor.Y;
            var left = wa.X - monitor.X;
            var right = monitor.Right - wa.Right;
            // The edge with the largest inset is taken as the taskbar. Ties resolve bottom, top,
            // left, right; for example, equal top and bottom insets report Bottom.
            var max = Math.Max(Math.Max(bottom, top), Math.Max(left, right));
            // No inset at all means no taskbar, for example an auto-hidden one.
            if (max <= 0) return TaskbarEdge.None;
            if (bottom == max) return TaskbarEdge.Bottom;
            if (top == max) return TaskbarEdge.Top;
            if (left == max) return TaskbarEdge.Left;
            return TaskbarEdge.Right;
        }

        /// <summary>~70% of the work-area width, at least one pixel.</summary>
        public static int StripWidth(GuideRect workArea, int maxWidth)
        {
            // Widened to long so width*70 cannot overflow; example: a 1920 work area gives 1344,
            // clamped to maxWidth.
            return Math.Max(1, Math.Min(maxWidth, (int)((long)workArea.Width * WidthPercent / 100)));
        }

        /// <summary>Top vs bottom home: the bar docks at the top only when
        /// the taskbar claims the top edge.</summary>
        public static bool HomeIsTop(GuideRect monitor, GuideRect workArea)
        {
            return Taskbar(monitor, workArea) == TaskbarEdge.Top;
        }

        /// <summary>Centered-horizontal dock, clamped inside the work area.
        /// `topReserve` keeps the bar below the host's top strip when it owns
        /// the top. Everything stays inside the work area.</summary>
        public static GuideRect Dock(GuideRect monitor, GuideRect workArea, int width, int height,
                                     bool top, int margin, int topReserve)
        {
            var wa = WorkAreaOf(monitor, workArea);
            var edge = Taskbar(monitor, wa);
            // The requested size is clamped to the work area first, so the final clamp on y always
            // has room.
            width = Math.Max(1, Math.Min(width, wa.Width));
            height = Math.Max(1, Math.Min(height, wa.Height));
            var x = wa.X + (wa.Width - width) / 2;
            int y;
            if (top)
            {
                // No margin when the bar sits against the taskbar edge, since the taskbar already
                // separates it from the screen edge.
                y = wa.Y + (edge == TaskbarEdge.Top ? 0 : margin);
                // The reserve is measured from the monitor top, not the work area top.
                y = Math.Max(y, monitor.Y + topReserve);
            }
            else
            {
                y = wa.Bottom - height - (edge == TaskbarEdge.Bottom ? 0 : margin);
            }
            // The final clamp wins over topReserve when the two conflict, keeping the bar inside
            // the work area.
            y = Math.Max(wa.Y, Math.Min(y, wa.Bottom - height));
            return new GuideRect(x, y, width, height);
        }

        /// <summary>Layout anchored on the target rect with the three-level
        /// target clearance: prefer the home dock; if it would cover the
        /// padded target box, take the opposite top/bottom home; if both
        /// cover, the home whose dock center sits farther from the target
        /// center wins (ties keep the home dock).</summary>
        public static GuideRect Place(GuideRect monitor, GuideRect workArea, int width, int height,
                                      GuideRect? target, int margin, int topReserve)
        {
            var homeTop = HomeIsTop(monitor, workArea);
            var placed = Dock(monitor, workArea, width, height, homeTop, margin, topReserve);
            if (target == null) return placed;
            // The bar must clear the target plus 12 px on every side.
            var clear = target.Value.Inflate(TargetClearance);
            if (!placed.IntersectsWith(clear)) return placed;

            var alternate = Dock(monitor, workArea, width, height, !homeTop, margin, topReserve);
            if (!alternate.IntersectsWith(clear)) return alternate;

            var targetCenterY = target.Value.Y + target.Value.Height / 2.0;
            var placedDelta = Math.Abs(placed.Y + placed.Height / 2.0 - targetCenterY);
            var alternateDelta = Math.Abs(alternate.Y + alternate.Height / 2.0 - targetCenterY);
            // The 0.5 px slack makes near-ties keep the home dock rather than jump between docks.
            return alternateDelta > placedDelta + 0.5 ? alternate : placed;
        }

        /// <summary>Bottom-anchored resize (expand / collapse) clamped to
        /// the monitor: size clamped to its size, and the rect slid inward
        /// when it would cross an edge.</summary>
        public static GuideRect Resize(GuideRect current, int width, int height, GuideRect monitor)
        {
            width = Math.Max(1, Math.Min(width, monitor.Width));
            height = Math.Max(1, Math.Min(height, monitor.Height));
            // The left edge is kept and only slid inward when the new width would cross the right
            // edge of the monitor.
            var x = Math.Max(monitor.X, Math.Min(current.X, monitor.Right - width));
            // Anchored on the current bottom, so expanding grows upward.
            var y = Math.Max(monitor.Y, Math.Min(current.Bottom - height, monitor.Bottom - height));
            return new GuideRect(x, y, width, height);
        }

        /// <summary>Re-dock on a monitor handoff or work-area change unless
        /// the user dragged the bar AND it still overlaps the monitor without
        /// covering the padded target. A fully stranded dragged bar re-docks
        /// too.</summary>
        public static bool ShouldMove(GuideRect current, bool dragged, GuideRect monitor,
                                      GuideRect? target)
        {
            if (!dragged) return true;
            if (!current.IntersectsWith(monitor)) return true;
            // A dragged bar on this monitor moves only when it covers the padded target.
            if (target != null) return current.IntersectsWith(target.Value.Inflate(TargetClearance));
            return false;
        }
    }
}
