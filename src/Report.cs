/*
 * Builds and shows a one-page A4 portrait report of the classification inputs and results, with a
 * print preview window and a dialog listing the special-provision texts. Report.Create returns a
 * PrintDocument whose PrintPage handler calls Draw once per print or preview run. Draw lays the
 * page out top to bottom, with each Row and Section call taking the current y and returning the
 * next free y. The footer and the diagram are placed up from a fixed bottom line, so the diagram
 * gets whatever height the text above leaves. PreviewForm shows the same document and can send it
 * to the printer.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace Garbenia.Ped
{
    /// <summary>
    /// Fixed dialog that lists the provision text for each table in Exceptions.Tables in a
    /// read-only rich text box, with a Close bar at the bottom.
    /// </summary>
    internal class ExceptionsForm : Form
    {
        public ExceptionsForm()
        {
            Text = "Special provisions – PED Annex II";
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            ClientSize = new Size(Theme.S(640), Theme.S(470));

            Panel bar = new Panel();
            bar.Dock = DockStyle.Bottom; bar.Height = Theme.S(60); bar.BackColor = Theme.Bg;
            Button ok = new Button();
            ok.Text = "Close"; ok.Font = Theme.Btn; ok.FlatStyle = FlatStyle.Flat;
            ok.BackColor = Theme.Navy; ok.ForeColor = Color.White;
            ok.FlatAppearance.BorderSize = 0;
            ok.Size = new Size(Theme.S(110), Theme.S(38));
            ok.Location = new Point(ClientSize.Width - Theme.S(130), Theme.S(11));
            ok.DialogResult = DialogResult.OK;
            bar.Controls.Add(ok);
            // Both Enter and Esc press the one button, so either key closes the dialog with
            // DialogResult.OK.
            AcceptButton = ok; CancelButton = ok;

            Panel body = new Panel();
            body.Dock = DockStyle.Fill;
            body.Padding = new Padding(Theme.S(22), Theme.S(18), Theme.S(14), Theme.S(8));
            body.BackColor = Color.White;
            RichTextBox rtf = new RichTextBox();
            rtf.Dock = DockStyle.Fill; rtf.ReadOnly = true; rtf.BorderStyle = BorderStyle.None;
            rtf.BackColor = Color.White; rtf.ScrollBars = RichTextBoxScrollBars.Vertical;
            body.Controls.Add(rtf);

            // The fill panel is added before the bottom bar so the bar is docked first and the
            // body fills only the space left above it; reversing the order would let the body run
            // under the bar.
            Controls.Add(body);
            Controls.Add(bar);

            Font head = Theme.F(16f, FontStyle.Bold), text = Theme.F(15f, FontStyle.Regular);
            foreach (int t in Exceptions.Tables)
            {
                // The selection font and colour must be set before AppendText, because appended
                // text takes the current selection attributes.
                rtf.SelectionFont = head; rtf.SelectionColor = Theme.Navy;
                rtf.AppendText("Table " + t + "\n");
                rtf.SelectionFont = text; rtf.SelectionColor = Theme.Text;
                rtf.AppendText(Exceptions.Get(t) + "\n\n");
            }
            // Moves the caret back to the start instead of leaving it after the last appended
            // text.
            rtf.Select(0, 0);
        }
    }

    internal static class Report
    {
        // All widths in world units of a 100 dpi Graphics.
        const float TX = 10f;

        /// <summary>
        /// Any exception from building the document or from drawing it inside the modal preview is
        /// caught and shown as a warning instead of propagating to the caller.
        /// </summary>
        public static void ShowPreview(IWin32Window owner, Inputs inp)
        {
            try
            {
                PrintDocument doc = Create(inp);
                using (PreviewForm f = new PreviewForm(doc)) f.ShowDialog(owner);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "Printing failed:\n" + ex.Message,
                    Theme.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Accessing printer paper sizes or page settings can throw when no usable printer is
        /// installed, so each step is guarded and falls back to the printer defaults.
        /// </summary>
        public static PrintDocument Create(Inputs inp)
        {
            PrintDocument doc = new PrintDocument();
            doc.DocumentName = Theme.AppTitle;
            // Prefer A4.
            try
            {
                foreach (PaperSize ps in doc.PrinterSettings.PaperSizes)
                    if (ps.Kind == PaperKind.A4) { doc.DefaultPageSettings.PaperSize = ps; break; }
            }
            catch { /* keep printer default */ }
            // Portrait even if the printer default is landscape.
            try { doc.DefaultPageSettings.Landscape = false;
                doc.DefaultPageSettings.Margins = new Margins(60, 60, 55, 55); } catch { }
            // The handler captures inp and doc; Draw reads the inputs on every run, and
            // HasMorePages = false ends each run after one page.
            doc.PrintPage += delegate(object sender, PrintPageEventArgs e)
            {
                Draw(e, inp, doc);
                e.HasMorePages = false;
            };
            return doc;
        }

        /// <summary>
        /// Typographic format without the default padding or wrapping, so single-line labels start
        /// exactly at the given point.
        /// </summary>
        static readonly StringFormat TF = MakeTF();
        static StringFormat MakeTF()
        {
            StringFormat f = new StringFormat(StringFormat.GenericTypographic);
            f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            return f;
        }

        /// <summary>
        /// Draws a label/value row and returns the y of its bottom line. The label sits at L + TX
        /// and the value column starts at 32% of W; with W = 687 the value starts at L + 219.84 and
        /// is 463.16 wide. The value wraps inside that width, and the row is at least 22 high or
        /// the measured text height plus 7, whichever is larger.
        /// </summary>
        static float Row(Graphics g, float y, float L, float W, string lab, string val,
            Font fl, Font fv, Pen line)
        {
            float vx = L + W * 0.32f, vw = W - (vx - L) - 4;
            g.DrawString(lab, fl, Brushes.DimGray, L + TX, y + 4, TF);
            using (SolidBrush b = new SolidBrush(Theme.Navy))
            using (StringFormat wf = new StringFormat(TF)) // wrap long values
            {
                wf.FormatFlags &= ~StringFormatFlags.NoWrap;
                // A null value is drawn as an empty string; the 1000 height only bounds the
                // measurement so long text wraps by width alone.
                SizeF m = g.MeasureString(val ?? "", fv, new SizeF(vw, 1000f), wf);
                g.DrawString(val ?? "", fv, b, new RectangleF(vx, y + 4, vw, m.Height + 2), wf);
                float hh = Math.Max(22, m.Height + 7);
                g.DrawLine(line, L, y + hh, L + W, y + hh);
                return y + hh;
            }
        }

        /// <summary>
        /// Adds a TX gap, draws the title, a 52-wide accent mark and a full-width rule 24 below,
        /// and returns y + 28, so a section uses 38 units of height in total.
        /// </summary>
        static float Section(Graphics g, float y, float L, float W, string title, Font fh, Pen line)
        {
            y += TX;
            using (SolidBrush b = new SolidBrush(Theme.Navy))
                g.DrawString(title, fh, b, L, y);
            using (SolidBrush ac = new SolidBrush(Theme.Accent))
                g.FillRectangle(ac, L + 1, y + 21, 52, 3);
            g.DrawLine(line, L, y + 24, L + W, y + 24);
            return y + 28;
        }

        static void Draw(PrintPageEventArgs e, Inputs inp, PrintDocument doc)
        {
            Graphics g = e.Graphics;
            // On a printer Graphics the Display unit is 1/100 inch, which matches PageBounds and
            // the hard margins.
            g.PageUnit = GraphicsUnit.Display;            // world unit = 1/100 inch
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // When printing for real, the Graphics origin is at the corner of the printable area,
            // so shifting by the hard margins puts it back at the paper corner; the preview
            // already starts at the paper corner and must not be shifted.
            if (!doc.PrintController.IsPreview)
            {
                try { g.TranslateTransform(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY); }
                catch { }
            }
            // Content uses a fixed margin of 70 at both sides; on A4 the page is 827 wide, which
            // gives W = 687.
            Rectangle pb = e.PageBounds;
            const int m = 70;
            float L = m, W = pb.Width - m - m;
            float R = L + W;
            float y = 55;
            using (Font fH = new Font(Theme.FontName, 20, FontStyle.Bold))
            using (Font fS = new Font(Theme.FontName, 8.5f))
            using (Font fL = new Font(Theme.FontName, 10))
            using (Font fB = new Font(Theme.FontName, 10, FontStyle.Bold))
            using (Font fSec = new Font(Theme.FontName, 11, FontStyle.Bold))
            using (Font fTx = new Font(Theme.FontName, 10))
            using (Font fFt = new Font(Theme.FontName, 7.5f))
            using (Font fFt2 = new Font(Theme.FontName, 8))
            using (Pen line = new Pen(Color.FromArgb(222, 218, 210), 1))
            using (SolidBrush brNavy = new SolidBrush(Theme.Navy))
            using (SolidBrush brAcc = new SolidBrush(Theme.Accent))
            using (SolidBrush brMut = new SolidBrush(Theme.Muted))
            using (SolidBrush brTxt = new SolidBrush(Theme.Text))
            using (SolidBrush brRb = new SolidBrush(Theme.ResultBg))
            using (SolidBrush brSub = new SolidBrush(Theme.SubTitle))
            {
            // ---- header band ----
            g.FillRectangle(brNavy, L, y, W, 88);
            g.FillRectangle(brAcc, L, y + 88, W, 4);
            g.DrawString(Theme.AppTitle, fH, Brushes.White, L + TX, y + 14, TF);
            g.DrawString(Theme.AppSub, fS, brSub, L + TX, y + 56, TF);
            // The logo is 124 units wide, with its height taken from Theme.Logo's aspect ratio,
            // and it is vertically centred on the middle of the 88-high band.
            Image logo = Theme.Logo;
            if (logo != null)
            {
                float lw = 124, lh = lw * logo.Height / logo.Width;
                // raster at the printer's own resolution so the logo stays crisp
                float dx = Math.Max(96, Math.Min(1200, g.DpiX)), dy = Math.Max(96, Math.Min(1200, g.DpiY));
                int pw = Math.Max(1, (int)Math.Round(lw / 100f * dx));
                int ph = Math.Max(1, (int)Math.Round(lh / 100f * dy));
                using (Bitmap bmp = new Bitmap(pw, ph, PixelFormat.Format24bppRgb))
                {
                    bmp.SetResolution(dx, dy);
                    using (Graphics bg = Graphics.FromImage(bmp))
                    {
                        // The bitmap has no alpha, so it is cleared to the band colour first and
                        // transparent parts of the logo blend into the header.
                        bg.Clear(Theme.Navy);
                        bg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        bg.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        bg.CompositingQuality = CompositingQuality.HighQuality;
                        bg.DrawImage(Theme.LogoOnNavy, new Rectangle(0, 0, pw, ph));
                    }
                    g.DrawImage(bmp, new RectangleF(R - TX - lw, y + 44 - lh / 2, lw, lh));
                }
            }
            // Skips the 88 band, the 4 accent strip and a 14 gap.
            y += 106;

            // Same 32% split as Row, so these values line up with the value column of every row
            // below.
            const float fvx = 0.32f;
            g.DrawString("Project No.", fL, Brushes.DimGray, L + TX, y + 4, TF);
            g.DrawString(inp.ProjectNo, fB, brNavy, L + W * fvx, y + 4, TF);
            g.DrawString("Date", fL, Brushes.DimGray, L + W * 0.66f, y + 4, TF);
            g.DrawString(inp.DateText, fB, brNavy, L + W * 0.745f, y + 4, TF);
            g.DrawLine(line, L, y + 22, R, y + 22);
            // This row has a fixed height of 22 and does not wrap, unlike Row.
            y += 22;
            y = Row(g, y, L, W, "Subject / Equipment", inp.Subject, fL, fB, line);
            y = Row(g, y, L, W, "Prepared by", inp.PreparedBy, fL, fB, line);

            y = Section(g, y, L, W, "INPUT", fSec, line);
            y = Row(g, y, L, W, "Equipment type", inp.TypeText, fL, fB, line);
            y = Row(g, y, L, W, "Fluid group", inp.FgText, fL, fB, line);
            y = Row(g, y, L, W, "Fluid state", inp.VpText, fL, fB, line);
            y = Row(g, y, L, W, "Quality assurance system", inp.QaText, fL, fB, line);
            y = Row(g, y, L, W, "Production type", inp.ProdText, fL, fB, line);
            y = Row(g, y, L, W, "Max. allowable pressure, PS", Theme.Fmt(inp.Ps) + " bar", fL, fB, line);
            // Pipes are sized by DN; every other type shows the volume.
            if (inp.Type == "pipe") y = Row(g, y, L, W, "Nominal size, DN", Theme.Fmt(inp.Dn), fL, fB, line);
            else y = Row(g, y, L, W, "Volume, V", Theme.Fmt(inp.V) + " liter", fL, fB, line);
            bool notped = inp.Kat == "NotPED";
            y = Section(g, y, L, W, "PED CLASSIFICATION", fSec, line);
            y += 2;
            // The box holds three 22-high lines starting 3 below its top, which leaves 3 spare at
            // the bottom: 3 + 3 × 22 + 3 = 72.
            float rbH = 72;
            g.FillRectangle(brRb, L, y, W, rbH);           // result box
            g.FillRectangle(brAcc, L, y, 5, rbH);          // accent stripe
            {
            string[] rl = { "Category", "Applicable module", "Annex II table" };
            string[] rv = { PedLogic.KatText(inp.Kat),
                            string.IsNullOrEmpty(inp.Modul) ? "–" : inp.Modul,
                            notped ? "–" : inp.Table.ToString() };
            for (int i = 0; i < 3; i++)
            {
                float ry = y + 3 + i * 22;
                g.DrawString(rl[i], fL, Brushes.DimGray, L + TX, ry + 4, TF);
                g.DrawString(rv[i], fB, brNavy, L + W * fvx, ry + 4, TF);
            }
            }
            y += rbH;

            {
            string exTitle = null, exBody = null;
            // NotPED gets a fixed note; otherwise the section appears only when Exceptions.Get
            // returns text for the table.
            if (notped) { exTitle = "NOTE"; exBody = "PS ≤ 0.5 bar is not covered by the PED."; }
            else
            {
                string ex = Exceptions.Get(inp.Table);
                if (ex != null) { exTitle = "SPECIAL PROVISIONS – TABLE " + inp.Table; exBody = ex; }
            }
            if (exBody != null)
            {
                y = Section(g, y, L, W, exTitle, fSec, line);
                // Measured with W as the wrap width, and the extra 2 keeps the last line from
                // being clipped.
                SizeF s = g.MeasureString(exBody, fTx, (int)W);
                g.DrawString(exBody, fTx, brTxt, new RectangleF(L, y, W, s.Height + 2));
                y += s.Height + 4;
            }
            // The footer rule sits 81 above the page bottom, and the disclaimer is stacked upward
            // from it.
            float tableBottom = pb.Height - 55 - 26;
            y = Section(g, y, L, W, "TABLE " + inp.Table, fSec, line);
            SizeF sf = g.MeasureString(Theme.Disclaimer, fFt2, (int)W);
            float fy = tableBottom - TX - sf.Height;
            g.DrawString(Theme.Disclaimer, fFt2, brMut, new RectangleF(L, fy, W, sf.Height + 2));
            // The diagram fills the gap between the current y and 12 above the disclaimer, capped
            // at 560, and is skipped when there is 120 or less. Its width is 1.15 × its height,
            // capped at W and centred; for example, a height of 560 gives a width of 644, centred
            // 21.5 in from L.
            float diagH = Math.Min(560, fy - 12 - y);
            if (diagH > 120)
            {
                float dw = Math.Min(W, diagH * 1.15f);
                RectangleF dr = new RectangleF(L + (W - dw) / 2, y, dw, diagH);
                Diagrams.Draw(g, dr, 0.7f, 2f, Diagrams.Get(inp.Table), true,
                    inp.Ps, inp.X, inp.Kat);
            }

            g.FillRectangle(brAcc, L, tableBottom, W, 2);
            g.DrawString(Theme.Copyright, fFt, brMut, L, tableBottom + 8);
            // Far alignment anchors this text's right end at R.
            using (StringFormat fr = new StringFormat())
            {
                fr.Alignment = StringAlignment.Far;
                g.DrawString("www.garbenia.example   ·   PED Category & Module v1.6", fFt, brMut, R, tableBottom + 8, fr);
            }
            }
            }
        }
    }

    /// <summary>
    /// Modal preview of a PrintDocument with Print and Close buttons in a top bar.
    /// </summary>
    internal class PreviewForm : Form
    {
        public PreviewForm(PrintDocument doc)
        {
            Text = "Print preview";
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; ShowInTaskbar = false;
            // If the executable's icon cannot be read, the form keeps its default icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // The height is 94% of the working area or Theme.S(1080), whichever is smaller, and
            // the width is 0.78 of that height (at most 90% of the screen width), which gives a
            // portrait window.
            int h = (int)Math.Min(wa.Height * 0.94, Theme.S(1080));
            int w = (int)Math.Min(wa.Width * 0.9, h * 0.78);
            Size = new Size(w, h);

            Panel tb = new Panel();
            tb.Dock = DockStyle.Top; tb.Height = Theme.S(64); tb.BackColor = Theme.Navy;
            Button pr = new Button();
            pr.Text = "Print…"; pr.Font = Theme.Btn;
            pr.FlatStyle = FlatStyle.Flat; pr.FlatAppearance.BorderSize = 0;
            pr.BackColor = Theme.Accent; pr.ForeColor = Color.White;
            pr.Location = new Point(Theme.S(14), Theme.S(12));
            pr.Size = new Size(Theme.S(118), Theme.S(40));
            pr.Cursor = Cursors.Hand;
            Button cl = new Button();
            cl.Text = "Close"; cl.Font = Theme.Btn;
            cl.FlatStyle = FlatStyle.Flat; cl.FlatAppearance.BorderSize = 0;
            cl.BackColor = Color.White; cl.ForeColor = Theme.Navy;
            cl.Location = new Point(Theme.S(144), Theme.S(12));
            cl.Size = new Size(Theme.S(100), Theme.S(40));
            cl.Cursor = Cursors.Hand;
            cl.DialogResult = DialogResult.Cancel;
            tb.Controls.Add(pr); tb.Controls.Add(cl);

            PrintPreviewControl ppv = new PrintPreviewControl();
            ppv.Dock = DockStyle.Fill;
            ppv.Document = doc;
            ppv.AutoZoom = true;
            ppv.UseAntiAlias = true;
            ppv.BackColor = Color.FromArgb(160, 164, 172);

            // Added before the toolbar so the top bar docks first and the preview fills the rest.
            Controls.Add(ppv);
            Controls.Add(tb);
            CancelButton = cl;

            // The print dialog writes the chosen printer into doc.PrinterSettings, and page ranges
            // are disabled because the report has one page. A successful print closes the preview;
            // a failure shows a warning and leaves it open.
            pr.Click += delegate
            {
                using (PrintDialog pd = new PrintDialog())
                {
                    pd.Document = doc;
                    pd.UseEXDialog = true;
                    pd.AllowSomePages = false;
                    if (pd.ShowDialog(this) == DialogResult.OK)
                    {
                        // The preview control leaves its preview controller on the document
                        // (as Mono's does), so a printing one is set back first.
                        try { doc.PrintController = new PrintControllerWithStatusDialog(new StandardPrintController());
                            doc.Print(); Close(); }
                        catch (Exception ex)
                        {
                            MessageBox.Show(this, "Printing failed:\n" + ex.Message,
                                Theme.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                }
            };
        }
    }
}
