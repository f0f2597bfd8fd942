/*
 * Animates a step-by-step guide to loading a paper roll into a printer, drawn in a simple oblique
 * 3D projection, and supplies the matching Vietnamese captions. On each paint, PaperGuideArt turns
 * the base Phase clock into a current step and an eased move value, derives a progress value for
 * every phase, then draws the shadow, body, rolls, paper strip, front face, lid, hint arrow and
 * step dots in a fixed back-to-front order. The paper path is rebuilt every paint into shared
 * fields (way, lipIndex, along, shown) that At(int) and PaperStrip read, so Bez has to run before
 * them. PaperGuideWords maps the same phase names to a title and an instruction.
 */
namespace SupportAgent.App.PrinterSetup;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using SupportAgent.Core;

internal sealed class PaperGuideArt : AnimatedControl
{
    /// <summary>
    /// Each step lasts StepSeconds; its motion eases over the first MoveSeconds and then holds.
    /// After the last step, the final pose holds RestSeconds more before the loop restarts.
    /// </summary>
    private const double MoveSeconds = 1.5, StepSeconds = 3.6, RestSeconds = 1.8;
    /// <summary>
    /// Only LabelRibbon gets the extra "ribbon" phase, so Steps is 5 for it and 4 for every other
    /// kind.
    /// </summary>
    private readonly string[] phases;
    /// <summary>
    /// Stays -1 until the first full paint, which stores Phase here so the loop always begins at
    /// the first step.
    /// </summary>
    private double start = -1;
    private Graphics Graphics;
    private double move;
    /// <summary>
    /// Unit converts model units to pixels; OriginX/OriginY place model point (0,0,0) so that the
    /// whole scene is centered.
    /// </summary>
    private float Unit, OriginX, OriginY;
    private double paperLeft, paperRight;
    private double angle;
    /// <summary>
    /// Each entry is [depth z, height y] in the paper's side plane; the paper width comes from
    /// paperLeft/paperRight along x.
    /// </summary>
    private List<double[]> way;
    /// <summary>
    /// Index of the path point at the exit slot: points up to it are inside the printer, and points
    /// after it hang out in front.
    /// </summary>
    private int lipIndex;
    /// <summary>
    /// along[k] is the polyline length from point 0 to point k, so along[0] is 0 and the last entry
    /// is the full path length.
    /// </summary>
    private double[] along;
    private double shown;

    public PaperGuideArt(PaperLoadKind kind)
    {
        Kind = kind;
        phases = kind == PaperLoadKind.LabelRibbon
            ? ["open", "ribbon", "roll", "pull", "close"] : ["open", "roll", "pull", "close"];
    }

    public PaperLoadKind Kind { get; }
    public int Steps => phases.Length;
    public int Step { get; private set; }
    /// <summary>
    /// Clamped so that PhaseName stays valid even if Step were ever past the end.
    /// </summary>
    public string PhaseName => phases[Math.Min(Step, phases.Length - 1)];
    /// <summary>
    /// True for every kind except ReceiptDropIn, LabelRibbon included.
    /// </summary>
    private bool Label => Kind != PaperLoadKind.ReceiptDropIn;

    /// <summary>
    /// Smoothstep on a clamped input: 0.5 gives 0.5 and 0.25 gives 0.15625, so motion starts and
    /// stops gently.
    /// </summary>
    private static double Ease(double x)
    {
        x = Math.Max(0, Math.Min(1, x));
        return x * x * (3 - 2 * x);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics = Prepare(e.Graphics);
        // Below this size nothing is drawn, and Step, start and the path are left as they were.
        if (Width < 120 || Height < 100) return;
        if (start < 0) start = Phase;
        // Example with 4 phases: period = 4*3.6+1.8 = 16.2. At cycle 8.0, Step = 2 ("pull") and
        // move = Ease(0.8/1.5) ≈ 0.55. At cycle 15.5, Step is clamped to 3 and move clamps to 1
        // during the rest.
        var period = Steps * StepSeconds + RestSeconds;
        var cycle = (Phase - start) % period;
        Step = Math.Min(Steps - 1, (int)(cycle / StepSeconds));
        move = Ease((cycle - Step * StepSeconds) / MoveSeconds);
        var opening = Progress("open");
        var ribbon = Progress("ribbon");
        var rolling = Progress("roll");
        var pulling = Progress("pull");
        var closing = Progress("close");
        // Ramps 0→1 over the first 0.35 s and 1→0 over the last 0.35 s of the loop; the wash near
        // the end uses it to hide the jump back to the start.
        var fade = cycle > period - 0.35 ? (period - cycle) / 0.35 : cycle < 0.35 ? cycle / 0.35 : 1.0;
        // Fits a 440×290 model area into the control, leaving 26 px at the bottom for the step
        // dots.
        Unit = Math.Min(Width / 440f, (Height - Px(26f)) / 290f);
        OriginX = Width / 2f - 150f * Unit;
        OriginY = (Height - Px(26f)) / 2f + 105f * Unit;
        // Label rolls are drawn narrower (x 48–152) than receipt rolls (x 36–164).
        paperLeft = Label ? 48.0 : 36;
        paperRight = Label ? 152.0 : 164;
        using var shadow = new SolidBrush(Alpha(UiTheme.BrandSoft, 255));
        var shadowCenter = P(100, -6, 75);
        Graphics.FillEllipse(shadow, shadowCenter.X - C(190), shadowCenter.Y - C(40), C(380), C(80));
        using var line = new Pen(Color.FromArgb(148, 163, 184), Math.Max(1, C(1.4f))) { LineJoin = LineJoin.Round };

        // The lid opens to 104° while "open" progresses and swings back to 0 as "close"
        // progresses.
        angle = opening * (1 - closing) * 104 * Math.PI / 180;
        // Past 0.5 rad the raised lid is drawn first so that the body covers it; otherwise it is
        // drawn last, on top of the front face.
        var lidBehind = angle > 0.5;
        if (lidBehind) Wedge(line);

        // The right side face at x = 200; it is also the clip excluded later so that rolls and
        // paper appear inside the body.
        var box = new[] { P(200, 0, 0), P(200, 0, 150), P(200, 78, 150), P(200, 78, 0) };
        using (var brush = new SolidBrush(Color.FromArgb(214, 221, 232))) Graphics.FillPolygon(brush, box);
        Graphics.DrawPolygon(line, box);
        var top = new[] { P(0, 78, 0), P(200, 78, 0), P(200, 78, 150), P(0, 78, 150) };
        using (var brush = new SolidBrush(Color.FromArgb(51, 65, 85))) Graphics.FillPolygon(brush, top);
        // The back wall from y 44 to 78 is clipped to the top outline, so only the part seen
        // through the opening is painted dark.
        var well = new[] { P(0, 78, 150), P(200, 78, 150), P(200, 44, 150), P(0, 44, 150) };
        var saved = Graphics.Save();
        using (var clip = new GraphicsPath())
        {
            clip.AddPolygon(top);
            Graphics.SetClip(clip, CombineMode.Intersect);
            using var fill = new SolidBrush(Color.FromArgb(71, 85, 105));
            Graphics.FillPolygon(fill, well);
        }
        Graphics.Restore(saved);
        Graphics.DrawPolygon(line, top);
        var front = new[] { P(0, 0, 0), P(200, 0, 0), P(200, 78, 0), P(0, 78, 0) };
        // The exit slot height rises from 81 to 88 as the lid closes.
        var slot = 81 + 7 * closing;
        way = [];
        // Label paper leaves from the top of the roll (y 84 = 51 + 33) and runs forward to the
        // slot. Receipt paper leaves from the roll's underside (y 18 = 51 − 33), curves up the
        // front wall and reaches the slot.
        if (Label)
        {
            Bez(75, 84, 47, 84, 26, slot + 4, 10, slot);
            Bez(10, slot, 6, slot - 0.5, 3, slot, 0, slot + 0.5);
        }
        else
        {
            Bez(75, 18, 39, 15, 13, 26, 7, 62);
            Bez(7, 62, 5, 74, 4, slot, 0, slot + 1);
        }
        // The first Bez adds 13 points and the next adds 12, so the inside path has 25 points and
        // lipIndex is 24.
        lipIndex = way.Count - 1;
        var lipY = way[lipIndex][1];
        // These two curves continue from the lip downward and forward (negative z) to form the
        // strip hanging out of the slot.
        Bez(0, lipY, -8, lipY + 1, -12, 64, -12, 48);
        Bez(-12, 48, -12, 36, -16, 26, -24, 21);
        along = new double[way.Count];
        for (var k = 1; k < way.Count; k++)
        {
            var dx = way[k][0] - way[k - 1][0];
            var dy = way[k][1] - way[k - 1][1];
            along[k] = along[k - 1] + Math.Sqrt(dx * dx + dy * dy);
        }
        // Length of paper currently pulled out, measured along the path; 0 before "pull" and the
        // full length once it completes.
        shown = pulling * along[along.Length - 1];
        var underLid = Graphics.Save();
        using (var hide = new GraphicsPath())
        {
            hide.AddPolygon(box);
            Graphics.SetClip(hide, CombineMode.Exclude);
        }

        // The ribbon spool drops from y 220 to 100 while "ribbon" progresses and then sinks 32
        // more with closing. Its alpha reaches full within the first third of its move.
        if (ribbon > 0) Drum(paperLeft, paperRight, 100 - 32 * closing + (1 - ribbon) * 120, 124, 12,
            Alpha(Color.FromArgb(30, 41, 59), (int)(255 * Math.Min(1, ribbon * 3))),
            Alpha(Color.FromArgb(51, 65, 85), (int)(255 * Math.Min(1, ribbon * 3))),
            Color.FromArgb(148, 163, 184), null, line);
        if (rolling > 0)
        {
            var body = (int)(255 * Math.Min(1, rolling * 3));
            // The roll drops from y 201 to its seat at y 51. Its turn is arc length over the
            // radius 33, negated for label rolls because they unwind from the top.
            Drum(paperLeft, paperRight, 51 + (1 - rolling) * 150, 75, 33,
                Alpha(Color.FromArgb(248, 250, 252), body), Alpha(Color.White, body),
                Alpha(Color.FromArgb(148, 163, 184), body), (Label ? -1 : 1) * shown / 33, line);
        }
        if (Label)
        {
            // Two orange arms grip the roll's free edges.
            foreach (var side in new[] { -1, 1 })
            {
                // Each arm slides 17 units inward toward the roll edge as "pull" progresses, and
                // its top lowers from 108 to 83 with closing.
                var arm = side < 0 ? paperLeft - 20 + pulling * 17 : paperRight + 20 - pulling * 17;
                var tip = 108 - 25 * closing;
                var bar = new[] { P(arm, 72, 30), P(arm, 72, 120), P(arm, tip, 120), P(arm, tip, 30) };
                using (var brush = new SolidBrush(Color.FromArgb(245, 158, 11))) Graphics.FillPolygon(brush, bar);
                using var edge = new Pen(Color.FromArgb(180, 83, 9), Math.Max(1, C(1.2f)));
                Graphics.DrawPolygon(edge, bar);
            }
        }
        // The inside run of the strip is hidden once the lid is half closed.
        if (shown > 0 && closing < 0.5) PaperStrip(0, lipIndex, line);
        Graphics.Restore(underLid);
        // The front face's alpha drops from 255 to 90 early in "pull" so the paper path inside
        // shows through, then returns to 255 as the lid closes.
        var firmness = Ease(pulling * 3) * (1 - closing);
        var shade = 255 - (int)(165 * firmness);
        using (var face = new LinearGradientBrush(new PointF(0, P(0, 78, 0).Y), new PointF(0, P(0, 0, 0).Y + 1),
            Alpha(Color.White, shade), Alpha(Color.FromArgb(236, 240, 247), shade)))
        {
            Graphics.FillPolygon(face, front);
            Graphics.DrawPolygon(line, front);
            var center = P(170, 26, 0);
            // After closing completes, the FEED key's brightness oscillates between 0 and 1.
            var fed = closing >= 1 ? 0.5 + 0.5 * Math.Sin(Phase * 6) : 0.0;
            using (var dot = new SolidBrush(fed > 0 ? Alpha(UiTheme.Brand, 120 + (int)(135 * fed)) : Color.FromArgb(226, 232, 240)))
                Graphics.FillEllipse(dot, center.X - C(9), center.Y - C(9), C(18), C(18));
            Graphics.DrawEllipse(line, center.X - C(9), center.Y - C(9), C(18), C(18));
            if (closing >= 1)
            {
                // Feeding pulses outward from the key.
                var age = (float)(Phase * 0.9 % 1);
                using var pulse = new Pen(Alpha(UiTheme.Brand, (int)(200 * (1 - age))), C(2));
                Graphics.DrawEllipse(pulse, center.X - C(9 + 16 * age), center.Y - C(9 + 16 * age), C(18 + 32 * age), C(18 + 32 * age));
            }
            using var font = new Font("Segoe UI Semibold", Math.Max(6, C(8.5f)), FontStyle.Regular, GraphicsUnit.Pixel);
            using var ink = new SolidBrush(UiTheme.Muted);
            using var sf = new StringFormat
            {
                Alignment = StringAlignment.Center,
            };
            Graphics.DrawString("FEED", font, ink, center.X, center.Y + C(11), sf);
        }
        if (!lidBehind) Wedge(line);
        // The hanging part is drawn after the front face and lid so that it stays in front of
        // them.
        if (shown > along[lipIndex]) PaperStrip(lipIndex, way.Count - 1, line);
        var sway = (float)Math.Sin(Phase * 4) * C(5);
        using var arrow = new Pen(UiTheme.Brand, Math.Max(2, C(3.2f)))
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.ArrowAnchor,
        };
        using var cap = new AdjustableArrowCap(4, 4);
        arrow.CustomEndCap = cap;
        // Each phase shows its hint arrow only while its motion runs (move < 1); sway bobs the
        // arrow by up to 5 units.
        switch (PhaseName)
        {
            case "open" when move < 1:
            {
                var h = P(234, 68, 20);
                Graphics.DrawBezier(arrow, h.X, h.Y + sway, h.X + C(30), h.Y - C(40) + sway, h.X + C(24), h.Y - C(90) + sway, h.X - C(6), h.Y - C(118) + sway);
                break;
            }
            case "roll" or "ribbon" when move < 1:
            {
                var b = P(paperLeft, 183, 75);
                Graphics.DrawLine(arrow, b.X - C(30), b.Y - C(24) + sway, b.X - C(30), b.Y + C(34) + sway);
                break;
            }
            case "pull" when move < 1:
            {
                var end = P(-26, 86, 0);
                Graphics.DrawLine(arrow, end.X, end.Y + sway, end.X, end.Y + C(50) + sway);
                break;
            }
            case "close" when move < 1:
            {
                var h = P(230, 174, 60);
                Graphics.DrawBezier(arrow, h.X, h.Y + sway, h.X + C(28), h.Y + C(30) + sway, h.X + C(26), h.Y + C(64) + sway, h.X + C(4), h.Y + C(88) + sway);
                break;
            }
        }

        // Covers the scene, but not the dot strip, with the background color (white when
        // transparent), fully opaque where fade is 0.
        if (fade < 1)
        {
            using var wash = new SolidBrush(Alpha(BackColor.A == 0 ? Color.White : BackColor, (int)(255 * (1 - fade))));
            Graphics.FillRectangle(wash, 0, 0, Width, Height - Px(26f));
        }
        var dotSize = Px(8f);
        var gap = Px(6f);
        var dotWide = Px(24f);
        // Centers the row: with 4 steps, Px(8) = 8, Px(6) = 6 and Px(24) = 24, the total width is
        // 3*(8+6)+24 = 66.
        var dotX = (Width - ((Steps - 1) * (dotSize + gap) + dotWide)) / 2f;
        var dotY = Height - Px(16f);
        for (var k = 0; k < Steps; k++)
        {
            var size = k == Step ? dotWide : dotSize;
            using var brush = new SolidBrush(k <= Step ? UiTheme.Brand : UiTheme.Line);
            using var pill = new GraphicsPath();
            // Two half circles joined into a pill; when size equals dotSize, they close into a
            // plain circle. Only the current step is wide, and steps up to it are filled in the
            // brand color.
            pill.AddArc(dotX, dotY, dotSize, dotSize, 90, 180);
            pill.AddArc(dotX + size - dotSize, dotY, dotSize, dotSize, 270, 180);
            pill.CloseFigure();
            Graphics.FillPath(brush, pill);
            dotX += size + gap;
        }
    }

    /// <summary>
    /// 1 for phases already passed, the eased move for the current one, and 0 for later phases or
    /// names not in this kind's list.
    /// </summary>
    private double Progress(string phase)
    {
        var i = Array.IndexOf(phases, phase);
        if (i < 0) return 0;
        return i < Step ? 1 : i == Step ? move : 0;
    }

    /// <summary>
    /// Oblique projection: x runs right, y up, and depth z shifts 0.52 right and 0.36 up per unit.
    /// For example, P(200,78,150) lies 278 units right and 132 up from the origin.
    /// </summary>
    private PointF P(double x, double y, double z) =>
        new(OriginX + (float)(x + z * 0.52) * Unit, OriginY - (float)(y + z * 0.36) * Unit);
    private float C(float v) => v * Unit;

    /// <summary>
    /// Maps a point on the lid, with y measured from the rear hinge toward the front, onto the
    /// body. At angle 0 it gives P(x, 78+lift, 150−y), lying flat on the top; at 90° it stands
    /// upright above the hinge.
    /// </summary>
    private PointF At(double x, double y, double lift)
    {
        return P(x, 78 + y * Math.Sin(angle) + lift * Math.Cos(angle),
                     150 - y * Math.Cos(angle) + lift * Math.Sin(angle));
    }

    /// <summary>
    /// Draws the lid as a slab 9 units thick with a shaded right edge, a brand-colored rear hinge
    /// face and a tinted window.
    /// </summary>
    private void Wedge(Pen line)
    {
        var rise = 9.0;
        var lid = new[] { At(0, 0, rise), At(200, 0, rise), At(200, 150, rise), At(0, 150, rise) };
        var rear = new[] { At(0, 150, 0), At(200, 150, 0), At(200, 150, rise), At(0, 150, rise) };
        var side = new[] { At(200, 0, 0), At(200, 150, 0), At(200, 150, rise), At(200, 0, rise) };
        using (var shaded = new SolidBrush(Color.FromArgb(226, 232, 240))) Graphics.FillPolygon(shaded, side);
        Graphics.DrawPolygon(line, side);
        using (var white = new SolidBrush(Color.White)) Graphics.FillPolygon(white, lid);
        Graphics.DrawPolygon(line, lid);
        using (var hinge = new SolidBrush(UiTheme.Brand)) Graphics.FillPolygon(hinge, rear);
        var hole = new[] { At(60, 45, rise), At(140, 45, rise), At(140, 108, rise), At(60, 108, rise) };
        using (var glass = new SolidBrush(Alpha(UiTheme.Brand, 38))) Graphics.FillPolygon(glass, hole);
    }

    /// <summary>
    /// Samples the cubic at 13 evenly spaced t values. Once the path is non-empty, the t = 0 point
    /// is skipped because it repeats the previous curve's last point.
    /// </summary>
    private void Bez(double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3)
    {
        for (var i = way.Count == 0 ? 0 : 1; i <= 12; i++)
        {
            var t = i / 12.0;
            var u = 1 - t;
            way.Add([u * u * u * x0 + 3 * u * u * t * x1 + 3 * u * t * t * x2 + t * t * t * x3,
                     u * u * u * y0 + 3 * u * u * t * y1 + 3 * u * t * t * y2 + t * t * t * y3]);
        }
    }

    /// <summary>
    /// Points past the lip swing in depth by up to 1.6 units, scaled by d², with d going from 0 at
    /// the lip to 1 at the tip. The slot end stays put while the free end flutters.
    /// </summary>
    private double[] At(int k)
    {
        if (k <= lipIndex) return way[k];
        var d = (double)(k - lipIndex) / (way.Count - 1 - lipIndex);
        return [way[k][0] - Math.Sin(Phase * 2.4 + k * 0.3) * 1.6 * d * d, way[k][1]];
    }

    private void PaperStrip(int from, int to, Pen line)
    {
        var near = new List<PointF>();
        var far = new List<PointF>();
        var tabs = new List<PointF[]>();
        // Stops at the first segment starting beyond shown, so only the pulled-out length is
        // drawn.
        for (var k = from; k < to && along[k] < shown; k++)
        {
            var a = At(k);
            var b = At(k + 1);
            // Shortens the segment that crosses shown so the strip ends at exactly that length;
            // the 0.0001 guard avoids dividing by zero on repeated points.
            if (along[k + 1] >= shown)
            {
                var t = (shown - along[k]) / Math.Max(0.0001, along[k + 1] - along[k]);
                b = [a[0] + (b[0] - a[0]) * t, a[1] + (b[1] - a[1]) * t];
            }
            // The share of the segment that is vertical (0 to 1); steeper parts are shaded up to
            // 15 levels darker.
            var down = Math.Abs(b[1] - a[1]) / Math.Max(0.0001, Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1])));
            var shade = 255 - (int)(15 * down);
            var q = new[] { P(paperLeft, a[1], a[0]), P(paperRight, a[1], a[0]), P(paperRight, b[1], b[0]), P(paperLeft, b[1], b[0]) };
            using (var brush = new SolidBrush(Color.FromArgb(shade, shade, Math.Min(255, shade + 3))))
            using (var edge = new Pen(brush.Color))
            {
                Graphics.FillPolygon(brush, q);
                Graphics.DrawPolygon(edge, q);
            }
            // The first segment contributes both of its ends, and each later one adds only its far
            // end, giving two continuous edge polylines.
            if (near.Count == 0) { near.Add(q[0]); far.Add(q[1]); }
            near.Add(q[3]);
            far.Add(q[2]);
            // On label stock outside the slot, segments whose midpoint lies 8–23 or 32–47 units
            // past the lip become two label shapes, inset 7 units and set 0.4 forward.
            if (Label && k >= lipIndex)
            {
                var turned = (along[k] + along[k + 1]) / 2 - along[lipIndex];
                if (turned is > 8 and < 23 || turned is > 32 and < 47)
                    tabs.Add([P(paperLeft + 7, a[1], a[0] - 0.4), P(paperRight - 7, a[1], a[0] - 0.4),
                              P(paperRight - 7, b[1], b[0] - 0.4), P(paperLeft + 7, b[1], b[0] - 0.4)]);
            }
        }
        // Nothing was drawn (shown at or before from), so there are no edges to outline.
        if (near.Count < 2) return;
        using (var fill = new SolidBrush(Color.FromArgb(254, 243, 199)))
        using (var gap = new Pen(Color.FromArgb(254, 243, 199), 1))
        using (var tab = new Pen(Color.FromArgb(217, 119, 6), Math.Max(1, C(1f))))
        {
            foreach (var q in tabs)
            {
                Graphics.FillPolygon(fill, q);
                Graphics.DrawPolygon(gap, q);
            }
            foreach (var q in tabs)
            {
                Graphics.DrawLine(tab, q[0], q[3]);
                Graphics.DrawLine(tab, q[1], q[2]);
            }
        }
        Graphics.DrawLines(line, near.ToArray());
        Graphics.DrawLines(line, far.ToArray());
        Graphics.DrawLine(line, near[near.Count - 1], far[far.Count - 1]);
    }

    /// <summary>
    /// Draws a roll lying along x at height y and depth z. Its ends are ellipses 0.42 as wide as
    /// they are tall: a half ellipse on the left and a full cap on the right, joined by a filled
    /// band. The core is drawn last, over any ticks.
    /// </summary>
    private void Drum(double x1, double x2, double y, double z, double radius, Color body, Color cap, Color core, double? turn, Pen line)
    {
        var l = P(x1, y, z);
        var r = P(x2, y, z);
        var rx = C((float)radius);
        var ry = rx * 0.42f;
        using (var fill = new SolidBrush(body))
        {
            Graphics.FillEllipse(fill, l.X - ry, l.Y - rx, ry * 2, rx * 2);
            Graphics.FillRectangle(fill, l.X, l.Y - rx, r.X - l.X, rx * 2);
        }
        // Sweeping 180° from 90° draws only the left half of the left end.
        Graphics.DrawArc(line, l.X - ry, l.Y - rx, ry * 2, rx * 2, 90, 180);
        Graphics.DrawLine(line, l.X, l.Y - rx, r.X, r.Y - rx);
        Graphics.DrawLine(line, l.X, l.Y + rx, r.X, r.Y + rx);
        using (var face = new SolidBrush(cap)) Graphics.FillEllipse(face, r.X - ry, r.Y - rx, ry * 2, rx * 2);
        Graphics.DrawEllipse(line, r.X - ry, r.Y - rx, ry * 2, rx * 2);
        if (turn != null)
        {
            // Two ticks on the unwind end turn as the roll feeds, so the
            // cylindrical roll reads as turning.
            using var tick = new Pen(Alpha(Color.FromArgb(100, 116, 139), 130), Math.Max(1, C(1.1f)));
            Graphics.DrawEllipse(tick, r.X - ry * 0.66f, r.Y - rx * 0.66f, ry * 1.32f, rx * 1.32f);
            for (var i = 0; i < 2; i++)
            {
                var a = turn.Value + i * Math.PI;
                Graphics.DrawLine(tick, r.X + (float)Math.Cos(a) * ry * 0.36f, r.Y + (float)Math.Sin(a) * rx * 0.36f,
                    r.X + (float)Math.Cos(a) * ry * 0.94f, r.Y + (float)Math.Sin(a) * rx * 0.94f);
            }
        }
        using var coreBrush = new SolidBrush(core);
        Graphics.FillEllipse(coreBrush, r.X - ry * 0.32f, r.Y - rx * 0.32f, ry * 0.64f, rx * 0.64f);
    }
}

/// <summary>
/// Captions are returned in Vietnamese and used as they stand.
/// </summary>
internal static class PaperGuideWords
{
    public const string Title = "Lắp giấy vào máy in";

    /// <summary>
    /// step and steps are printed as given, so the caller decides whether counting starts at 0 or
    /// 1.
    /// </summary>
    public static string Step(int step, int steps, string caption) =>
        "Bước " + step + "/" + steps + " · " + caption;

    /// <summary>
    /// Returns (title, instruction) for a phase. As in PaperGuideArt.Label, every kind except
    /// ReceiptDropIn gets the label-printer wording.
    /// </summary>
    public static (string, string) Of(PaperLoadKind kind, string phase)
    {
        var label = kind != PaperLoadKind.ReceiptDropIn;
        // "ribbon" gets the same text for any kind.
        switch (phase)
        {
            case "ribbon": return ("Lắp cuộn mực (ruy băng)", "Đặt cuộn mực vào trục phía sau, kéo đầu mực qua dưới đầu in rồi dán vào lõi cuốn. Máy in nhiệt trực tiếp thì bỏ qua bước này.");
        }
        switch (phase)
        {
            case "open": return label ? ("Mở nắp máy in tem", "Bấm hai lẫy hai bên rồi nhấc nắp lên.") : ("Mở nắp máy in", "Kéo lẫy bên hông hoặc bấm nút mở nắp, rồi nhấc nắp lên.");
            case "roll": return label ? ("Đặt cuộn tem vào trục", "Mặt tem ngửa lên trên, đầu giấy hướng về phía trước máy.") : ("Thả cuộn giấy vào khoang", "Đầu giấy đi ra từ phía dưới cuộn, hướng về phía trước máy. Lắp ngược mặt thì giấy ra trắng.");
            case "pull": return label ? ("Kẹp hai thanh chặn, kéo giấy ra", "Đẩy hai thanh chặn màu cam ôm sát mép cuộn tem, luồn giấy dưới đầu in và kéo ra khỏi khe.") : ("Kéo đầu giấy ra ngoài", "Kéo giấy thò ra khỏi khe cắt khoảng 2–3 cm.");
            // Covers "close" and any other phase name not matched above.
            default: return label ? ("Đóng nắp và bấm FEED", "Đóng nắp tới khi nghe tiếng tách. Bấm FEED: máy tự dò khoảng cách giữa các tem rồi dừng đúng mép tem.") : ("Đóng nắp và bấm FEED", "Đóng nắp tới khi nghe tiếng tách. Bấm nút FEED, giấy chạy ra là được.");
        }
    }
}
