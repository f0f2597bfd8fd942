/*
 * Splits a scaled frame into a fixed 4×2 grid of tiles and picks the tiles touched by source-pixel
 * dirty rectangles. It also moves JPEG quality up or down from the last send time. DirtyCells and
 * AllCells both build their tiles through Cell, so they return identical rectangles in the same
 * row-major order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace SupportAgent.Core
{
    public static class TileGrid
    {
        public const int Cols = 4;
        public const int Rows = 2; // 4x2 = 8 tiles, each a full JPEG.
        public const long QualityTop = 70;      // ceiling: clear on LAN.
        public const long QualityFloor = 40;    // under congestion, HD stays the fallback.
        // Only used with the first desktop frame and when the admin asks for
        // Trung bình/Nét: one sharp keyframe, then steady-state stays cheap.
        public const long QualitySharp = 85;

        // Dirty rects are in source pixels; tiles are cut on the scaled frame,
        // so project before testing. Cells that share an edge with a dirty
        // area are kept too — at high JPEG quality, gradients and
        // semi-transparent window chrome leave visible edges one pixel out.
        public static List<Rectangle> DirtyCells(Rectangle[] changed, Size source, Size scaled)
        {
            // Scale factors from source to scaled pixels: a 1920×1080 source sent at 960×540 gives
            // sx = sy = 0.5.
            var sx = (double)scaled.Width / source.Width;
            var sy = (double)scaled.Height / source.Height;
            var result = new List<Rectangle>();
            for (var row = 0; row < Rows; row++)
            {
                for (var col = 0; col < Cols; col++)
                {
                    var cell = Cell(col, row, scaled);
                    foreach (var r in changed)
                    {
                        // Floor and Ceiling widen the projection outward, then one pixel is added
                        // on each side. With sx 0.5, a dirty span from 101 to 103 becomes 49 to
                        // 53, so a cell whose edge sits at 53 still intersects.
                        var projected = Rectangle.FromLTRB(
                            (int)Math.Floor(r.Left * sx) - 1,
                            (int)Math.Floor(r.Top * sy) - 1,
                            (int)Math.Ceiling(r.Right * sx) + 1,
                            (int)Math.Ceiling(r.Bottom * sy) + 1);
                        if (projected.IntersectsWith(cell))
                        {
                            result.Add(cell);
                            // Stops at the first hit, so each cell is added at most once and the
                            // list keeps row-major order.
                            break;
                        }
                    }
                }
            }

            return result;
        }

        public static List<Rectangle> AllCells(Size scaled)
        {
            var result = new List<Rectangle>();
            for (var row = 0; row < Rows; row++)
            {
                for (var col = 0; col < Cols; col++)
                {
                    result.Add(Cell(col, row, scaled));
                }
            }

            return result;
        }

        private static Rectangle Cell(int col, int row, Size s)
        {
            // Integer edges that tile the whole frame exactly.
            var x0 = s.Width * col / Cols;
            // With width 1001 the column edges are 0, 250, 500, 750 and 1001, so the last column
            // is 251 wide and no pixel is lost or shared.
            var x1 = s.Width * (col + 1) / Cols;
            var y0 = s.Height * row / Rows;
            var y1 = s.Height * (row + 1) / Rows;
            return new Rectangle(x0, y0, x1 - x0, y1 - y0);
        }

        public static long Adapt(long quality, long sendMs)
        {
            // A slow send drops 10 and a fast one adds 5, with the result clamped on that side
            // only: 45 at 150 ms gives 40, and 85 (sharp) at 30 ms gives 70. From 40 to 120 ms
            // inclusive the quality is unchanged.
            if (sendMs > 120) return Math.Max(QualityFloor, quality - 10);
            if (sendMs < 40) return Math.Min(QualityTop, quality + 5);
            return quality;
        }
    }
}
