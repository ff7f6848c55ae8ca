/*
 * Supplies the Annex II diagram of each table. Get builds a DiagramSpec for tables 1 to 9 whose
 * boundary lines, Roman numerals and Art. 4(3) point follow the bands of PedLogic.Classify: x is
 * the volume V in litres (tables 1 to 5) or the nominal size DN (piping tables 6 to 9), y is PS in
 * bar, and both axes are logarithmic. Draw paints a spec into a rectangle of any Graphics, on
 * screen in pixels or on paper in 1/100 inch, with fonts scaled by k and pens by penScale, and
 * marks the operating point in the accent colour.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Garbenia.Ped
{
    /// <summary>
    /// Stateless: Get builds a fresh DiagramSpec on every call, and Draw reads only the spec and
    /// its own arguments, so one spec can be drawn on screen and on paper alike.
    /// </summary>
    internal static class Diagrams
    {
        // =====================================================================
        //  SPECS (every line is a band limit of PedLogic.Classify)
        // =====================================================================
        public static DiagramSpec Get(int table)
        {
            // Line and Roman append to this spec's Lines and Romans, so the order of the calls
            // below is the order in which Draw paints the lines and their labels.
            DiagramSpec d = new DiagramSpec();
            d.Table = table;
            // Tables 6 and above are piping. Dn switches the x axis to DN, moves its lower end to
            // 1 and makes Draw place labels at the stored LabelX, LabelY and Side.
            d.Dn = table >= 6;
            // Both axes end at 10000, so V spans five decades (0.1 to 10000), DN four and PS five.
            // MapX and MapY divide by these log spans.
            d.XMin = d.Dn ? 1 : 0.1; d.XMax = 10000;
            d.YMin = 0.1; d.YMax = 10000;
            // Below PS = 0.5 every table gives "NotPED".
            Line(d, d.XMin, 0.5, d.XMax, 0.5, "PS = 0.5", 3, 0.5, 1);
            // A table outside 1 to 9 matches no case and keeps only the PS = 0.5 line, with no
            // title and no numerals.
            switch (table)
            {
                case 1:
                    d.Title = "Vessels – fluid group 1, gases and vapours";
                    Line(d, 1, 25, 1, 200, "V = 1", 0, 0, 0);
                    // A constant PS·V is a straight line of slope −1 on log axes, so two end
                    // points suffice: 1 × 25 = 25 and 50 × 0.5 = 25.
                    Line(d, 1, 25, 50, 0.5, "PS·V = 25", 0, 0, 0);
                    Line(d, 1, 50, 100, 0.5, "PS·V = 50", 0, 0, 0);
                    Line(d, 1, 200, 400, 0.5, "PS·V = 200", 0, 0, 0);
                    Line(d, 1, 1000, 2000, 0.5, "PS·V = 1000", 0, 0, 0);
                    Line(d, d.XMin, 200, 1, 200, "PS = 200", 0, 0, 0);
                    Line(d, d.XMin, 1000, 1, 1000, "PS = 1000", 0, 0, 0);
                    // Each numeral sits inside its band at (V, PS). For I, PS·V = 20 × 1.75 = 35
                    // lies between the 25 and 50 lines.
                    Roman(d, "I", 20, 1.75); Roman(d, "II", 40, 2.5); Roman(d, "III", 10, 50);
                    Roman(d, "IV", 100, 100);
                    break;
                case 2:
                    d.Title = "Vessels – fluid group 2, gases and vapours";
                    Line(d, 1, 50, 1, 1000, "V = 1", 0, 0, 0);
                    Line(d, 1, 50, 100, 0.5, "PS·V = 50", 0, 0, 0);
                    Line(d, 1, 200, 400, 0.5, "PS·V = 200", 0, 0, 0);
                    Line(d, 1, 1000, 2000, 0.5, "PS·V = 1000", 0, 0, 0);
                    // The PS·V = 3000 limit stops at (750, 4), where 750 × 4 = 3000; from there
                    // the PS = 4 line carries the limit to the right edge.
                    Line(d, 1, 3000, 750, 4, "PS·V = 3000", 0, 0, 0);
                    Line(d, 750, 4, d.XMax, 4, "PS = 4", 0, 0, 0);
                    Line(d, d.XMin, 1000, 1, 1000, "PS = 1000", 0, 0, 0);
                    Line(d, d.XMin, 3000, 1, 3000, "PS = 3000", 0, 0, 0);
                    Roman(d, "I", 10, 10); Roman(d, "II", 10, 50); Roman(d, "III", 10, 200);
                    Roman(d, "IV", 200, 200);
                    break;
                case 3:
                    d.Title = "Vessels – fluid group 1, liquids";
                    // The PS·V = 200 limit is split at (20, 10), where the PS = 10 line begins: 1
                    // × 200 and 20 × 10 both give 200.
                    Line(d, 1, 200, 20, 10, "PS·V = 200", 0, 0, 0);
                    Line(d, 20, 10, 400, 0.5, "PS·V = 200", 0, 0, 0);
                    Line(d, 1, 200, 1, d.YMax, "V = 1", 0, 0, 0);
                    Line(d, 20, 10, d.XMax, 10, "PS = 10", 0, 0, 0);
                    Line(d, d.XMin, 500, d.XMax, 500, "PS = 500", 0, 0, 0);
                    // Category II is written at two separate points of this chart.
                    Roman(d, "I", 300, 3); Roman(d, "II", 100, 50); Roman(d, "II", 0.3, 2000);
                    Roman(d, "III", 100, 2000);
                    break;
                case 4:
                    d.Title = "Vessels – fluid group 2, liquids";
                    Line(d, 1000, 10, d.XMax, 10, "PS = 10", 0, 0, 0);
                    // Sloped limit with the same product at both ends: 1000 × 10 = 10 × 1000 =
                    // 10000.
                    Line(d, 1000, 10, 10, 1000, "PS·V = 10000", 0, 0, 0);
                    Line(d, 20, 500, d.XMax, 500, "PS = 500", 0, 0, 0);
                    Line(d, d.XMin, 1000, 10, 1000, "PS = 1000", 0, 0, 0);
                    Line(d, 10, 1000, 10, d.YMax, "V = 10", 0, 0, 0);
                    Roman(d, "I", 1000, 70); Roman(d, "I", 1, 3000); Roman(d, "II", 200, 2000);
                    break;
                case 5:
                    d.Title = "Fired or heated equipment";
                    Line(d, 2, 0.5, 2, d.YMax, "V = 2", 0, 0, 0);
                    // Fired equipment limits start at V = 2: 2 × 25 = 100 × 0.5 = 50 on this line,
                    // and 6.25 × 32 = 400 × 0.5 = 200 on the next.
                    Line(d, 2, 25, 100, 0.5, "PS·V = 50", 0, 0, 0);
                    Line(d, 6.25, 32, 400, 0.5, "PS·V = 200", 0, 0, 0);
                    Line(d, 2, 32, 93.75, 32, "PS = 32", 0, 0, 0);
                    // 93.75 × 32 and 1000 × 3 both give 3000, so this line joins the end of PS =
                    // 32 to the top of V = 1000.
                    Line(d, 93.75, 32, 1000, 3, "PS·V = 3000", 0, 0, 0);
                    Line(d, 1000, 0.5, 1000, 3, "V = 1000", 0, 0, 0);
                    Roman(d, "I", 8, 1.5); Roman(d, "II", 4, 20); Roman(d, "III", 60, 15);
                    Roman(d, "IV", 100, 1000);
                    break;
                case 6:
                    d.Title = "Piping – fluid group 1, gases and vapours";
                    // From here on, the last three arguments place each label in data units (DN,
                    // PS). Side chooses left or right of a vertical line, and below or above a
                    // sloped one.
                    Line(d, 25, 0.5, 25, d.YMax, "DN = 25", 25, 2000, -1);
                    // 25 × 40 = 100 × 10 = 1000, and the label point 60 × 16.7 ≈ 1002 lies on the
                    // line itself, so the text runs along it.
                    Line(d, 25, 40, 100, 10, "PS·DN = 1000", 60, 16.7, 1);
                    Line(d, 100, 0.5, 100, 10, "DN = 100", 100, 2, -1);
                    Line(d, 100, 35, 100, d.YMax, "DN = 100", 100, 2000, 1);
                    Line(d, 100, 35, 350, 10, "PS·DN = 3500", 220, 16, 1);
                    Line(d, 350, 0.5, 350, 10, "DN = 350", 350, 2, 1);
                    Roman(d, "I", 50, 3); Roman(d, "II", 180, 3); Roman(d, "III", 1000, 100);
                    break;
                case 7:
                    d.Title = "Piping – fluid group 2, gases and vapours";
                    // 32 × 31.25 and 2000 × 0.5 both give 1000; this line and DN = 32 meet at (32,
                    // 31.25).
                    Line(d, 32, 31.25, 32, d.YMax, "DN = 32", 32, 2000, -1);
                    Line(d, 32, 31.25, 2000, 0.5, "PS·DN = 1000", 250, 4, -1);
                    Line(d, 100, 35, 100, d.YMax, "DN = 100", 100, 300, -1);
                    Line(d, 100, 35, 7000, 0.5, "PS·DN = 3500", 700, 5, -1);
                    Line(d, 250, 20, 250, d.YMax, "DN = 250", 250, 2000, 1);
                    // 250 × 20 = 10000 × 0.5 = 5000. Side 1 writes this label above its line,
                    // while the two sloped limits before it carry theirs below.
                    Line(d, 250, 20, d.XMax, 0.5, "PS·DN = 5000", 2000, 2.5, 1);
                    Roman(d, "I", 300, 6); Roman(d, "II", 170, 300); Roman(d, "III", 1000, 100);
                    break;
                case 8:
                    d.Title = "Piping – fluid group 1, liquids";
                    Line(d, 25, 80, 4000, 0.5, "PS·DN = 2000", 400, 5, -1);
                    Line(d, 200, 10, d.XMax, 10, "PS = 10", 3000, 10, 1);
                    Line(d, 25, 80, 25, d.YMax, "DN = 25", 25, 2000, -1);
                    Line(d, 25, 500, d.XMax, 500, "PS = 500", 3000, 500, 1);
                    Roman(d, "I", 1000, 4); Roman(d, "II", 300, 60); Roman(d, "III", 300, 2000);
                    break;
                case 9:
                    d.Title = "Piping – fluid group 2, liquids";
                    Line(d, 500, 10, d.XMax, 10, "PS = 10", 3000, 10, 1);
                    // 200 × 25 = 500 × 10 = 5000. The label point (316, 15.8) is the geometric
                    // mean of the ends, the midpoint of the line on log axes.
                    Line(d, 200, 25, 500, 10, "PS·DN = 5000", 316, 15.8, -1);
                    Line(d, 200, 25, 200, d.YMax, "DN = 200", 200, 2000, -1);
                    Line(d, 200, 500, d.XMax, 500, "PS = 500", 3000, 500, 1);
                    Roman(d, "I", 1500, 60); Roman(d, "II", 1500, 2000);
                    break;
            }
            // Left of the smallest limit and above PS = 0.5 no band matches.
            d.ArtX = d.Dn ? 5 : 0.3; d.ArtY = 5;
            return d;
        }

        /// <summary>
        /// Records a segment in data units, with x as V or DN and y as PS. Draw reads LabelX,
        /// LabelY and Side only for Dn specs and ignores them otherwise.
        /// </summary>
        static void Line(DiagramSpec d, double x1, double y1, double x2, double y2, string label,
            double labelX, double labelY, int side)
        {
            DLine l = new DLine();
            l.X1 = x1; l.Y1 = y1; l.X2 = x2; l.Y2 = y2; l.Label = label;
            l.LabelX = labelX; l.LabelY = labelY; l.Side = side;
            d.Lines.Add(l);
        }

        /// <summary>
        /// Records where a category numeral is centred, in the same (V or DN, PS) data units as the
        /// lines.
        /// </summary>
        static void Roman(DiagramSpec d, string r, double x, double y)
        {
            DRoman m = new DRoman();
            m.R = r; m.X = x; m.Y = y;
            d.Romans.Add(m);
        }

        // =====================================================================
        //  DRAWING (fonts in world units × k, pens × penScale)
        // =====================================================================
        public static void Draw(Graphics g, RectangleF r, float k, float penScale, DiagramSpec d,
            bool showPoint, double ps, double x, string kat)
        {
            // Saving first lets the final Restore undo the clip, smoothing, text hint and
            // transforms, so the caller's Graphics is left as it was.
            GraphicsState st = g.Save();
            // Nothing drawn, including labels pushed past the plot, can reach outside r.
            g.IntersectClip(r);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // Plot area: room for tick values and the PS title on the left, the title on top and
            // the tick values and the x title below.
            RectangleF p = RectangleF.FromLTRB(r.Left + 64 * k, r.Top + 34 * k, r.Right - 24 * k,
                r.Bottom - 46 * k);
            // F creates fonts in world units, so their size follows g's page unit as the
            // coordinates do. Every font, pen and brush is disposed when the block ends.
            using (Font fTick = F(12, FontStyle.Regular, k))
            using (Font fAxis = F(13, FontStyle.Bold, k))
            using (Font fTitle = F(14, FontStyle.Bold, k))
            using (Font fLine = F(12, FontStyle.Regular, k))
            using (Font fRoman = F(24, FontStyle.Bold, k))
            using (Font fPoint = F(15, FontStyle.Bold, k))
            using (Pen grid = new Pen(Theme.Grid, penScale))
            using (Pen frame = new Pen(Theme.Muted, penScale))
            using (Pen line = new Pen(Theme.Navy, 1.5f * penScale))
            using (SolidBrush brText = new SolidBrush(Theme.Text))
            using (SolidBrush brNavy = new SolidBrush(Theme.Navy))
            using (SolidBrush brMuted = new SolidBrush(Theme.Muted))
            using (SolidBrush brRoman = new SolidBrush(Theme.NavySoft))
            using (SolidBrush brAcc = new SolidBrush(Theme.Accent))
            using (StringFormat cc = new StringFormat())
            {
                cc.Alignment = StringAlignment.Center; cc.LineAlignment = StringAlignment.Center;
                // ---- decade grid and tick values ----
                for (double v = d.XMin; v <= d.XMax * 1.0001; v *= 10)
                {
                    // The loop steps one decade at a time. The 1.0001 margin lets the top value,
                    // reached by repeated ×10 with rounding, still get its gridline: six lines
                    // from 0.1 for V, five from 1 for DN.
                    float gx = MapX(d, p, v);
                    g.DrawLine(grid, gx, p.Top, gx, p.Bottom);
                    g.DrawString(Theme.Fmt(v), fTick, brMuted, gx, p.Bottom + 10 * k, cc);
                }
                for (double v = d.YMin; v <= d.YMax * 1.0001; v *= 10)
                {
                    float gy = MapY(d, p, v);
                    g.DrawLine(grid, p.Left, gy, p.Right, gy);
                    SizeF s = g.MeasureString(Theme.Fmt(v), fTick);
                    // Y values are right-aligned 4·k left of the plot and centred on their
                    // gridline, which needs the measured width and height.
                    g.DrawString(Theme.Fmt(v), fTick, brMuted, p.Left - 4 * k - s.Width, gy - s.Height / 2);
                }
                // The frame is drawn after the grid, so it covers the outermost gridlines.
                g.DrawRectangle(frame, p.X, p.Y, p.Width, p.Height);

                // ---- titles ----
                g.DrawString(d.Title, fTitle, brNavy, p.Left, r.Top + 8 * k);
                g.DrawString(d.Dn ? "DN" : "V [liter]", fAxis, brText,
                    p.Left + p.Width / 2, r.Bottom - 12 * k, cc);
                // Translating to the title's centre and then rotating by −90° makes the text read
                // bottom to top, centred there; ts undoes only this transform.
                GraphicsState ts = g.Save();
                g.TranslateTransform(r.Left + 12 * k, p.Top + p.Height / 2);
                g.RotateTransform(-90);
                g.DrawString("PS [bar]", fAxis, brText, 0, 0, cc);
                g.Restore(ts);

                // ---- boundary lines and their labels ----
                foreach (DLine l in d.Lines)
                {
                    // All lines are painted in this first pass, so every label drawn in the second
                    // pass lies on top of every line.
                    PointF a = new PointF(MapX(d, p, l.X1), MapY(d, p, l.Y1));
                    PointF b = new PointF(MapX(d, p, l.X2), MapY(d, p, l.Y2));
                    g.DrawLine(line, a, b);
                }
                foreach (DLine l in d.Lines)
                {
                    // Written along the line, on its upper side, read left to right or bottom to
                    // top: at its middle, or from its left end when it is level. Piping labels sit
                    // at (LabelX, LabelY) on the Side of the line, level beside a vertical one.
                    SizeF s = g.MeasureString(l.Label, fLine);
                    PointF a = new PointF(MapX(d, p, l.X1), MapY(d, p, l.Y1));
                    PointF b = new PointF(MapX(d, p, l.X2), MapY(d, p, l.Y2));
                    // Orders the ends so a is the left end, or the lower end of a vertical line
                    // (the larger screen Y). This keeps the angle below within −90° to 90°, so the
                    // text stays upright.
                    if (b.X < a.X || (b.X == a.X && b.Y > a.Y)) { PointF t = a; a = b; b = t; }
                    // The pixel midpoint is the geometric mean of the ends in data units, e.g. V =
                    // √(1 × 50) ≈ 7.1 for PS·V = 25 in table 1.
                    PointF c = new PointF((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                    int side = 1;
                    // Piping labels move to their stored point and side. A level vessel line's
                    // label starts 4·k right of its left end instead of at its middle.
                    if (d.Dn) { c = new PointF(MapX(d, p, l.LabelX), MapY(d, p, l.LabelY)); side = l.Side; }
                    else if (a.Y == b.Y) c.X = a.X + 4 * k + s.Width / 2;
                    GraphicsState ls = g.Save();
                    g.TranslateTransform(c.X, c.Y);
                    // Labels of vertical piping lines stay level, 3·k to the right, or to the left
                    // when Side is negative, and are centred vertically on the anchor.
                    if (d.Dn && a.X == b.X)
                        g.DrawString(l.Label, fLine, brNavy, side < 0 ? -3 * k - s.Width : 3 * k, -s.Height / 2);
                    else
                    {
                        // Rotated to the line's screen angle. A Side of zero or more puts the text
                        // above the line and a negative Side below it, each with a gap of
                        // penScale.
                        g.RotateTransform((float)(Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI));
                        g.DrawString(l.Label, fLine, brNavy, -s.Width / 2, side < 0 ? penScale : -s.Height - penScale);
                    }
                    g.Restore(ls);
                }

                // ---- regions ----
                foreach (DRoman m in d.Romans)
                    g.DrawString(m.R, fRoman, brRoman, MapX(d, p, m.X), MapY(d, p, m.Y), cc);
                // The Art. 4(3) text is placed at ArtX, ArtY, which RuleTests checks classifies as
                // Art.
                g.DrawString(PedLogic.KatText("Art"), fLine, brMuted, MapX(d, p, d.ArtX),
                    MapY(d, p, d.ArtY), cc);

                // ---- operating point, held inside the axes ----
                if (showPoint)
                {
                    // Clamping keeps the marker on the frame for out-of-range input and keeps
                    // Log10 away from zero or negative values. In table 1, V = 1e6 and PS = 0.001
                    // land on the bottom-right corner.
                    float px = MapX(d, p, Math.Max(d.XMin, Math.Min(d.XMax, x)));
                    float py = MapY(d, p, Math.Max(d.YMin, Math.Min(d.YMax, ps)));
                    float rad = 6 * k;
                    using (Pen ring = new Pen(Color.White, 1.5f * penScale))
                    {
                        // The white ring over the filled disc sets the marker apart from lines
                        // beneath it.
                        g.FillEllipse(brAcc, px - rad, py - rad, 2 * rad, 2 * rad);
                        g.DrawEllipse(ring, px - rad, py - rad, 2 * rad, 2 * rad);
                    }
                    string txt = PedLogic.KatText(kat);
                    SizeF s = g.MeasureString(txt, fPoint);
                    float tx = px + rad + 3 * k;
                    // The label goes right of the marker unless it would cross the plot's right
                    // edge; in that case it goes to the left.
                    if (tx + s.Width > p.Right) tx = px - rad - 3 * k - s.Width;
                    // The label sits above the marker, but never above the plot's top.
                    g.DrawString(txt, fPoint, brAcc, tx, Math.Max(p.Top, py - rad - s.Height));
                }
            }
            g.Restore(st);
        }

        /// <summary>
        /// In GraphicsUnit.World a font size is measured in g's current units, so size·k follows
        /// whatever page unit the caller set.
        /// </summary>
        static Font F(float size, FontStyle style, float k)
        {
            return new Font(Theme.FontName, size * k, style, GraphicsUnit.World);
        }

        /// <summary>
        /// Maps V or DN to a pixel by its log fraction of the axis. For table 1, v = 10 gives (1 −
        /// (−1)) / (4 − (−1)) = 0.4 of the width from the left.
        /// </summary>
        static float MapX(DiagramSpec d, RectangleF p, double v)
        {
            return p.Left + (float)((Math.Log10(v) - Math.Log10(d.XMin)) /
                (Math.Log10(d.XMax) - Math.Log10(d.XMin)) * p.Width);
        }

        /// <summary>
        /// Applies the same log fraction to PS, measured up from the bottom because screen Y grows
        /// downward.
        /// </summary>
        static float MapY(DiagramSpec d, RectangleF p, double v)
        {
            return p.Bottom - (float)((Math.Log10(v) - Math.Log10(d.YMin)) /
                (Math.Log10(d.YMax) - Math.Log10(d.YMin)) * p.Height);
        }
    }
}
