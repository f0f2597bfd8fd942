using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    /// <summary>
    /// The target's presentation rect: active-window-normalized fractions
    /// (x,y,w,h within [0,1]) the helper maps onto the guide's monitor. The
    /// same normalization domain as the element inventory, so one mapping
    /// serves both layers. A malformed rect yields no target — the bar
    /// centers without a pointer instead of erroring.
    /// </summary>
    public sealed class GuideTarget
    {
        public GuideTarget(double x, double y, double w, double h)
        {
            X = x; Y = y; W = w; H = h;
        }

        public double X { get; }
        public double Y { get; }
        public double W { get; }
        public double H { get; }

        /// <summary>Parses a 4-element [x,y,w,h] fraction array; null when
        /// the shape or values are unusable (a presentation detail, never a
        /// protocol error). The rect is clipped to the unit square.</summary>
        public static GuideTarget From(JToken token)
        {
            // A wrong shape is a presentation fallback (null), never an exception.
            if (!(token is JArray arr) || arr.Count != 4) return null;
            var values = new double[4];
            for (var i = 0; i < 4; i++)
            {
                // Numeric strings such as "0.5" are rejected, not parsed.
                if (arr[i].Type != JTokenType.Integer && arr[i].Type != JTokenType.Float)
                    return null;
                values[i] = arr[i].Value<double>();
                if (double.IsNaN(values[i]) || double.IsInfinity(values[i])) return null;
            }
            // Negative sizes are refused, but negative origins are accepted and clipped to 0
            // below.
            if (values[2] < 0 || values[3] < 0) return null;
            var x = Math.Max(0, values[0]);
            var y = Math.Max(0, values[1]);
            var x2 = Math.Min(1, values[0] + values[2]);
            var y2 = Math.Min(1, values[1] + values[3]);
            // A rect lying wholly outside the unit square gives x2 < x and is dropped; a rect
            // touching an edge survives with zero size.
            if (x2 < x || y2 < y) return null;
            return new GuideTarget(x, y, x2 - x, y2 - y);
        }

        /// <summary>
        /// Maps the normalized rect onto a monitor: x* = monitor.X +
        /// round(x*width), with width and height at least one pixel.
        /// </summary>
        public GuideRect On(GuideRect monitor)
        {
            // Example: X=0.25 on a 1920-wide monitor at X=-1920 gives left -1440.
            var left = monitor.X + (int)Math.Round(X * monitor.Width);
            var top = monitor.Y + (int)Math.Round(Y * monitor.Height);
            // The one-pixel floor keeps a zero-size target from collapsing into an empty box that
            // the overlap tests could never hit.
            return new GuideRect(left, top,
                                 Math.Max(1, (int)Math.Round(W * monitor.Width)),
                                 Math.Max(1, (int)Math.Round(H * monitor.Height)));
        }
    }
}
