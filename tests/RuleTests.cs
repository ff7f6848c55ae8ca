/*
 * The rules the jobs rest on: PedLogic's table, category and module, MainForm's number parsing,
 * and the Annex II diagrams drawn from Classify's bands.
 */
using System;
using System.Drawing;
using System.Reflection;
using Xunit;

namespace Garbenia.Ped.Tests
{
    /// <summary>
    /// Checks PedLogic, MainForm.TryNum and Diagrams directly, without opening a form; only Marker
    /// draws, into an in-memory bitmap.
    /// </summary>
    public class RuleTests
    {
        [Theory]
        [InlineData("vessel", "fg1", "vpo", 1)]
        [InlineData("vessel", "fg2", "vpo", 2)]
        [InlineData("vessel", "fg1", "vpu", 3)]
        [InlineData("vessel", "fg2", "vpu", 4)]
        [InlineData("fired", null, null, 5)]
        [InlineData("pipe", "fg1", "vpo", 6)]
        [InlineData("pipe", "fg2", "vpo", 7)]
        [InlineData("pipe", "fg1", "vpu", 8)]
        [InlineData("pipe", "fg2", "vpu", 9)]
        [InlineData(null, "fg1", "vpo", 0)]
        public void TableFor_MapsTypeGroupAndState(string type, string fg, string vp, int table)
        {
            // Vessels use tables 1 to 4 by fluid group and state, fired equipment uses 5 and
            // piping 6 to 9; with no type the result is 0.
            Assert.Equal(table, PedLogic.TableFor(type, fg, vp));
        }

        // Each row: table, PS, V or DN, category; pairs sit on both sides of a band limit.
        [Theory]
        [InlineData(1, 0.5, 5000, "NotPED")] [InlineData(1, 0.51, 5000, "IV")]
        [InlineData(1, 12.5, 2, "Art")] [InlineData(1, 12.6, 2, "I")] [InlineData(1, 25, 2, "I")]
        [InlineData(1, 26, 2, "II")] [InlineData(1, 100, 2, "II")] [InlineData(1, 101, 2, "III")]
        [InlineData(1, 500, 2, "III")] [InlineData(1, 501, 2, "IV")] [InlineData(1, 200, 1, "Art")]
        [InlineData(1, 201, 1, "III")] [InlineData(1, 1000, 1, "III")] [InlineData(1, 1001, 1, "IV")]
        [InlineData(2, 25, 2, "Art")] [InlineData(2, 26, 2, "I")] [InlineData(2, 101, 2, "II")]
        [InlineData(2, 501, 2, "III")] [InlineData(2, 1500, 2, "III")] [InlineData(2, 1501, 2, "IV")]
        [InlineData(2, 1001, 1, "III")] [InlineData(2, 3001, 1, "IV")] [InlineData(2, 4, 800, "III")]
        [InlineData(2, 4.1, 800, "IV")] [InlineData(2, 1, 1000, "II")] [InlineData(2, 0.6, 3000, "III")]
        [InlineData(3, 10, 20, "Art")] [InlineData(3, 10, 21, "I")] [InlineData(3, 11, 20, "II")]
        [InlineData(3, 500, 1, "Art")] [InlineData(3, 501, 1, "II")] [InlineData(3, 501, 2, "III")]
        [InlineData(4, 10, 2000, "Art")] [InlineData(4, 11, 1000, "I")] [InlineData(4, 501, 19.9, "Art")]
        [InlineData(4, 501, 21, "II")] [InlineData(4, 1001, 10, "I")] [InlineData(4, 1001, 11, "II")]
        [InlineData(5, 20, 2, "Art")] [InlineData(5, 1, 3, "I")] [InlineData(5, 17, 3, "II")]
        [InlineData(5, 33, 3, "IV")] [InlineData(5, 20, 20, "III")] [InlineData(5, 3, 1000, "III")]
        [InlineData(5, 3.1, 1000, "IV")] [InlineData(5, 0.6, 1001, "IV")]
        [InlineData(6, 100, 25, "Art")] [InlineData(6, 10, 100, "I")] [InlineData(6, 11, 100, "II")]
        [InlineData(6, 35, 100, "II")] [InlineData(6, 11, 101, "II")] [InlineData(6, 35, 101, "III")]
        [InlineData(6, 0.6, 351, "III")]
        [InlineData(7, 100, 32, "Art")] [InlineData(7, 31.25, 33, "I")] [InlineData(7, 10, 100, "Art")]
        [InlineData(7, 35, 100, "I")] [InlineData(7, 36, 100, "I")] [InlineData(7, 20, 200, "II")]
        [InlineData(7, 20, 250, "II")] [InlineData(7, 20, 251, "III")] [InlineData(7, 10, 500, "II")]
        [InlineData(8, 10, 200, "Art")] [InlineData(8, 10, 201, "I")] [InlineData(8, 10.1, 201, "II")]
        [InlineData(8, 81, 25, "Art")] [InlineData(8, 81, 26, "II")] [InlineData(8, 501, 26, "III")]
        [InlineData(9, 20, 250, "Art")] [InlineData(9, 20, 251, "I")] [InlineData(9, 10, 600, "Art")]
        [InlineData(9, 501, 200, "Art")] [InlineData(9, 501, 201, "II")] [InlineData(0, 10, 10, "Art")]
        public void Classify_BandEdges(int table, double ps, double x, string kat)
        {
            // Band limits belong to the lower category: in table 1, PS·V = 12.5 × 2 = 25 is still
            // Art, while 12.6 × 2 = 25.2 is I. Table 0 gives Art.
            Assert.Equal(kat, PedLogic.Classify(table, ps, x));
        }

        [Theory]
        [InlineData("I", true, true, "A")] [InlineData("II", true, false, "D1 or E1")]
        [InlineData("III", true, true, "B+D or H")] [InlineData("III", true, false, "B+E or H")]
        [InlineData("IV", true, true, "H1")] [InlineData("IV", true, false, "B+D")]
        [InlineData("I", false, false, "A")] [InlineData("II", false, true, "A2")]
        [InlineData("III", false, true, "B+F")] [InlineData("III", false, false, "B+C2")]
        [InlineData("IV", false, true, "G")] [InlineData("IV", false, false, "B+F")]
        [InlineData("Art", true, true, "")] [InlineData("NotPED", false, false, "")]
        public void Module_ByQualitySystemAndProduction(string kat, bool qa, bool single, string module)
        {
            Assert.Equal(module, PedLogic.Module(kat, qa, single));
        }

        [Theory]
        [InlineData("1 234,5", true, 1234.5)] [InlineData(" 2.5e1 ", true, 25)]
        [InlineData("1,234.5", false, 0)] [InlineData("0", false, 0)] [InlineData("-3", false, 0)]
        [InlineData("NaN", false, 0)] [InlineData("", false, 0)] [InlineData(null, false, 0)]
        public void TryNum_ParsesPositiveNumbers(string s, bool ok, double value)
        {
            // Invoke writes the out parameter back into args[1], so the parsed value is read from
            // there.
            object[] args = new object[] { s, 0.0 };
            // Accepted: a space as thousands separator with a decimal comma, and an exponent with
            // surrounding spaces. Rejected: comma thousands, zero, negatives, NaN, empty and null.
            Assert.Equal(ok, (bool)typeof(MainForm).GetMethod("TryNum", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args));
            if (ok) Assert.Equal(value, (double)args[1]);
        }

        [Fact]
        public void Diagrams_AgreeWithClassify()
        {
            for (int t = 1; t <= 9; t++)
            {
                DiagramSpec d = Diagrams.Get(t);
                Assert.Equal(t, d.Table);
                Assert.Equal(t >= 6, d.Dn);
                foreach (DRoman m in d.Romans)
                    Assert.Equal(m.R, PedLogic.Classify(t, m.Y, m.X));
                Assert.Equal("Art", PedLogic.Classify(t, d.ArtY, d.ArtX));
                foreach (DLine l in d.Lines)
                {
                    // Just beside the middle of each line (on the log axes) the category differs.
                    double x = Math.Sqrt(l.X1 * l.X2), y = Math.Sqrt(l.Y1 * l.Y2);
                    // A vertical line is crossed by moving V or DN 2 % each way, and any other
                    // line by moving PS. For PS·V = 25 in table 1, the midpoint (7.07, 3.54)
                    // becomes PS 3.61 and 3.47.
                    bool upright = l.X1 == l.X2;
                    string a = PedLogic.Classify(t, upright ? y : y * 1.02, upright ? x * 1.02 : x);
                    string b = PedLogic.Classify(t, upright ? y : y / 1.02, upright ? x / 1.02 : x);
                    Assert.True(a != b, "table " + t + ", " + l.Label + ": " + a);
                }
            }
        }

        // Centre of the Accent pixels: the operating point's marker (no label for an empty kat).
        static PointF Marker(double x, double ps)
        {
            using (Bitmap b = new Bitmap(700, 692))
            using (Graphics g = Graphics.FromImage(b))
            {
                g.Clear(Color.White);
                Diagrams.Draw(g, new RectangleF(0, 0, 700, 692), 1f, 1f, Diagrams.Get(1), true, ps, x, "");
                // Averages the positions of all pixels that are exactly the accent colour; the
                // white ring and the anti-aliased fringe do not count.
                float sx = 0, sy = 0; int n = 0;
                for (int j = 0; j < b.Height; j++)
                    for (int i = 0; i < b.Width; i++)
                        if (b.GetPixel(i, j).ToArgb() == Theme.Accent.ToArgb()) { sx += i; sy += j; n++; }
                // More than 20 such pixels shows that a marker was drawn.
                Assert.True(n > 20, "marker drawn");
                return new PointF(sx / n, sy / n);
            }
        }

        [Fact]
        public void Draw_PlacesPointOnLogAxesAndHoldsItInside()
        {
            // Table 1 spans V 0.1..10000 and PS 0.1..10000: (10, 10) is 2 of 5 decades up both.
            PointF lo = Marker(0.1, 0.1), hi = Marker(10000, 10000), p = Marker(10, 10);
            // The corner markers lie over 400 pixels apart on both axes, so the ±1 pixel windows
            // below are narrow.
            Assert.True(hi.X - lo.X > 400 && lo.Y - hi.Y > 400);
            // The point must land within 1 pixel of 0.4 of the corner-to-corner span, to the right
            // along x and upward along y.
            Assert.InRange(p.X, lo.X + 0.4f * (hi.X - lo.X) - 1, lo.X + 0.4f * (hi.X - lo.X) + 1);
            Assert.InRange(p.Y, lo.Y - 0.4f * (lo.Y - hi.Y) - 1, lo.Y - 0.4f * (lo.Y - hi.Y) + 1);
            // Draw clamps a point beyond both axes onto the right edge at the bottom, the same
            // spot as the top V at the lowest PS.
            PointF edge = Marker(1e6, 0.001);
            Assert.InRange(edge.X, hi.X - 1, hi.X + 1);
            Assert.InRange(edge.Y, lo.Y - 1, lo.Y + 1);
        }
    }
}
