using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SupportAgent.Core;

namespace SupportAgent.App
{
    /// <summary>
    /// The screen pixels as change-detected JPEG tiles. Only the cells that actually
    /// changed cross the network — a pointer moving over a document costs one cell;
    /// a still screen costs nothing. Cell geometry and the adaptive quality controller
    /// live in the core's <see cref="TileGrid"/>.
    /// </summary>
    static class TileStream
    {
        public const long QualitySharp = 85L;
        public const long QualityTop = 70L;
        public const long QualityFloor = 40L;
        public const double RegionScaleLimit = 0.4;

        public static List<Rectangle> DirtyCells(Rectangle[] changed, Size source, Size scaled)
            => TileGrid.DirtyCells(changed, source, scaled);

        public static List<Rectangle> AllCells(Size scaled) => TileGrid.AllCells(scaled);

        public static long Adapt(long quality, long sendMs) => TileGrid.Adapt(quality, sendMs);

        /// <summary>
        /// Resolved once at type initialisation. If no JPEG encoder is installed, First throws and
        /// every use of TileStream fails.
        /// </summary>
        private static readonly ImageCodecInfo JpegCodec =
            ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");

        /// <summary>Encodes every changed cell of a full-scale frame in parallel.</summary>
        public static byte[][] Encode(Bitmap picture, List<Rectangle> cells, long quality)
        {
            // The clones are cut one by one on the calling thread. Each parallel encode then works
            // on its own Bitmap, since one GDI+ image must not be used by several threads at once.
            var parts = new Bitmap[cells.Count];
            for (var i = 0; i < cells.Count; i++)
                parts[i] = picture.Clone(cells[i], PixelFormat.Format24bppRgb);
            // output[i] holds the tile for cells[i].
            var output = new byte[cells.Count][];
            try
            {
                System.Threading.Tasks.Parallel.For(0, cells.Count,
                    i => output[i] = Jpeg(parts[i], quality));
            }
            finally
            {
                // The clones are freed even when an encode throws.
                foreach (var part in parts) part.Dispose();
            }
            return output;
        }

        public static byte[] Jpeg(Bitmap bitmap, long quality)
        {
            using (var parameters = new EncoderParameters(1))
            using (var stream = new MemoryStream())
            {
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                bitmap.Save(stream, JpegCodec, parameters);
                return stream.ToArray();
            }
        }

        /// <summary>Scales a frame down when it exceeds the width cap.</summary>
        public static Bitmap Scale(Bitmap source, int maxWidth, Bitmap reuse)
        {
            // Never upscales. A 2560x1440 frame with maxWidth 1280 gives width 1280 and height
            // 1440 * 0.5 = 720.
            var width = Math.Min(maxWidth, source.Width);
            var height = (int)Math.Round(source.Height * (width / (double)source.Width));
            // The passed bitmap is reused when its size matches; otherwise it is disposed here.
            // The caller must use only the returned bitmap afterwards.
            var target = reuse != null && reuse.Width == width && reuse.Height == height
                ? reuse
                : new Bitmap(width, height, PixelFormat.Format24bppRgb);
            if (!ReferenceEquals(target, reuse)) reuse?.Dispose();
            using (var graphics = Graphics.FromImage(target))
            {
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                // At 1:1, nearest neighbour copies pixels exactly instead of filtering them.
                graphics.InterpolationMode = width == source.Width
                    ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor
                    : System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                graphics.DrawImage(source, 0, 0, width, height);
            }
            return target;
        }

        /// <summary>
        /// Repaints only the changed cells of <paramref name="target"/> from a full-scale
        /// frame, so a region encode never redraws the parts of the screen that did not
        /// move. The two-pixel margins keep the boundary samples identical to a full scale, so
        /// the viewer's seams match a full repaint.
        /// </summary>
        public static void ScaleRegions(Bitmap source, Bitmap target, Rectangle[] changed)
        {
            var ratioX = target.Width / (double)source.Width;
            var ratioY = target.Height / (double)source.Height;
            using (var graphics = Graphics.FromImage(target))
            {
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                var full = new Rectangle(0, 0, source.Width, source.Height);
                var bounds = new Rectangle(0, 0, target.Width, target.Height);
                foreach (var raw in changed)
                {
                    // The source is sampled with a 2-pixel margin, clipped to the frame. That way
                    // bilinear filtering at the cell edge reads the same neighbours a full scale
                    // would.
                    var padded = Rectangle.Intersect(Rectangle.Inflate(raw, 2, 2), full);
                    if (padded.Width <= 0 || padded.Height <= 0) continue;
                    // The target rectangle is rounded outward so partly covered pixels are
                    // redrawn. At ratio 0.5, a source span of 101..111 maps to 50.5..55.5 and
                    // becomes 50..56.
                    var dest = Rectangle.Intersect(Rectangle.FromLTRB(
                        (int)Math.Floor(raw.Left * ratioX), (int)Math.Floor(raw.Top * ratioY),
                        (int)Math.Ceiling(raw.Right * ratioX), (int)Math.Ceiling(raw.Bottom * ratioY)), bounds);
                    if (dest.Width <= 0 || dest.Height <= 0) continue;
                    graphics.SetClip(dest);
                    // The padded source is drawn at the full-scale ratio, so it lands where a full
                    // repaint would put it. The clip keeps the margins from overwriting
                    // neighbouring pixels.
                    graphics.DrawImage(source, new RectangleF(
                        (float)(padded.X * ratioX), (float)(padded.Y * ratioY),
                        (float)(padded.Width * ratioX), (float)(padded.Height * ratioY)),
                        padded, GraphicsUnit.Pixel);
                }
                graphics.ResetClip();
            }
        }

        /// <summary>Share of the screen this frame's changed areas cover, 0.0-1.0.</summary>
        public static double ChangedShare(Rectangle[] changed, Size screen)
        {
            long area = 0;
            foreach (var rect in changed)
                area += (long)rect.Width * rect.Height;
            var total = (long)screen.Width * screen.Height;
            // A zero-sized screen counts as fully changed.
            return total == 0 ? 1 : Math.Min(1, area / (double)total);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CURSORINFO
        {
            /// <summary>
            /// This must hold the struct's size before the call, or GetCursorInfo fails.
            /// </summary>
            public int cbSize;
            public int flags;
            public IntPtr hCursor;
            public POINT ptScreenPos;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        private static extern bool GetCursorInfo(ref CURSORINFO info);

        [DllImport("user32.dll")]
        private static extern IntPtr LoadCursor(IntPtr instance, IntPtr name);

        // Standard system cursor handles -> CSS cursor names.
        private static readonly Dictionary<IntPtr, string> Shapes = new Dictionary<IntPtr, string>
        {
            { LoadCursor(IntPtr.Zero, (IntPtr)32512), "default" },    // IDC_ARROW
            { LoadCursor(IntPtr.Zero, (IntPtr)32513), "text" },       // IDC_IBEAM
            { LoadCursor(IntPtr.Zero, (IntPtr)32514), "wait" },
            { LoadCursor(IntPtr.Zero, (IntPtr)32515), "crosshair" },
            { LoadCursor(IntPtr.Zero, (IntPtr)32642), "nwse-resize" },  // IDC_SIZENWSE
            { LoadCursor(IntPtr.Zero, (IntPtr)32643), "nesw-resize" },  // IDC_SIZENESW
            { LoadCursor(IntPtr.Zero, (IntPtr)32644), "ew-resize" },    // IDC_SIZEWE
            { LoadCursor(IntPtr.Zero, (IntPtr)32645), "ns-resize" },    // IDC_SIZENS
            { LoadCursor(IntPtr.Zero, (IntPtr)32646), "move" },       // IDC_SIZEALL
            { LoadCursor(IntPtr.Zero, (IntPtr)32648), "not-allowed" },
            { LoadCursor(IntPtr.Zero, (IntPtr)32649), "pointer" },    // IDC_HAND
            { LoadCursor(IntPtr.Zero, (IntPtr)32650), "progress" },   // IDC_APPSTARTING
        };

        /// <summary>
        /// Where the pointer sits on this monitor, as fractions plus its shape, or null
        /// when it is not over this monitor right now.
        /// </summary>
        public static (double X, double Y, string Shape)? Pointer(Rectangle monitor)
        {
            var info = new CURSORINFO { cbSize = Marshal.SizeOf(typeof(CURSORINFO)) };
            // Bit 1 is CURSOR_SHOWING. A hidden pointer is reported like one that is off this
            // monitor.
            if (!GetCursorInfo(ref info) || (info.flags & 1) == 0) return null;
            var x = info.ptScreenPos.X - monitor.X;
            var y = info.ptScreenPos.Y - monitor.Y;
            // The right and bottom edges are exclusive, so a pointer exactly on the next monitor's
            // first column does not count here.
            if (x < 0 || y < 0 || x >= monitor.Width || y >= monitor.Height) return null;
            // Cursors outside the standard set, such as an application's own, are reported as
            // "default".
            var shape = Shapes.TryGetValue(info.hCursor, out var name) ? name : "default";
            // On a monitor 1920 wide, x = 960 gives 0.5. Rounding to 4 places keeps the frame
            // short.
            return (Math.Round(x / (double)monitor.Width, 4), Math.Round(y / (double)monitor.Height, 4), shape);
        }
    }
}
