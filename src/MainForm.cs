/*
 * Builds and runs the single classification window: a fixed, hand-scaled layout of cards for
 * project fields, radio groups, design data, result values, special provisions and a diagram, plus
 * header, footer and buttons. Every radio button and design-data box reports changes to
 * InputChanged, which enables the volume or DN box to match the equipment type, drops any shown
 * result and refreshes the calculate button's look from Missing. Calculate rejects incomplete
 * input, copies the choices and parsed numbers into an Inputs object, and asks PedLogic for table,
 * category and module. ShowResult then fills the labels, the provisions text and the diagram. The
 * shared busy flag keeps programmatic edits from counting as user changes, and result holds the
 * last calculation for Print.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Windows.Forms;

namespace Garbenia.Ped
{
    // Main window: cards laid out on a fixed grid below a header band.
    // The header band scales with its own factor and adds HX px: everything
    // below the header is simply shifted down by HX. Screens too small for the
    // form scroll.
    internal class MainForm : Form
    {
        RadioButton[] rType, rFg, rVp, rQa, rProd;
        TextBox tPs, tV, tDn, tProj, tSubj, tBy, tDate;
        Label lKat, lModul, lDia, lExc, lDiagTitle;
        Button bCalc, bClear, bPrint, bClose;
        DiagramView diag;
        Card cExc;
        /// <summary>
        /// While true, InputChanged ignores events, so code that sets radios or boxes itself is not
        /// treated as a user edit.
        /// </summary>
        bool busy;
        /// <summary>
        /// Last calculated inputs and results, or null; it is non-null only while no radio or
        /// design-data box has changed since Calculate, and it gates the Print button.
        /// </summary>
        Inputs result;
        InfoPopup popup;
        /// <summary>
        /// Icon whose popup most recently closed with Tag "source", and when; ShowInfo uses the
        /// pair to tell a second click on the same icon from a fresh open.
        /// </summary>
        Control popupClosedBy;
        DateTime popupClosedAt;

        public MainForm()
        {
            Text = "PED Category & Module  –  GARBENIA Engineering ApS";
            // Sizes come from S and SH by hand, so WinForms auto-scaling is off to avoid scaling
            // the layout a second time.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            Font = Theme.Body;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            SuspendLayout();
            // Full design size of the layout; the height includes HX because everything below the
            // header band is pushed down by that amount.
            int W = S(Theme.DesignW);
            int H = S(Theme.DesignH) + HX;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // The client area is clamped to the working area minus small margins. If either side
            // had to shrink, scrolling is enabled with the full design size as the minimum, so no
            // card becomes unreachable.
            int cw = Math.Min(W, wa.Width - S(20)), ch = Math.Min(H, wa.Height - S(45));
            if (cw < W || ch < H)
            {
                AutoScroll = true;
                AutoScrollMinSize = new Size(W, H);
            }
            ClientSize = new Size(cw, ch);

            // The builders must run before ShowResult and UpdateCalcState, which touch the result
            // labels, diagram and buttons. BuildButtons comes after BuildInputs, so any event
            // raised while inputs are built must be muted by busy.
            BuildHeader(W);
            BuildProject();
            BuildInputs();
            BuildResult();
            BuildDiagram();
            BuildButtons();
            BuildFooter(W);

            ResumeLayout(false);
            PerformLayout();
            // Starts with the empty result state ("–" values and a blank diagram) and the
            // calculate button in its dimmed look.
            ShowResult(null);
            UpdateCalcState();
            // Enter anywhere on the form runs Calculate.
            AcceptButton = bCalc;
            // The help popup is a separate window, so it is closed whenever the main form loses
            // activation or moves, or it would be left floating out of place.
            Deactivate += ClosePopup;
            LocationChanged += ClosePopup;
            Shown += delegate { bCalc.Focus(); };
        }

        static int S(float v) { return Theme.S(v); }
        /// <summary>
        /// Scales a design value by the header factor KH instead of the body factor. If KH is 1.25,
        /// SH(94) is Math.Round(117.5) = 118.
        /// </summary>
        static int SH(float v) { return (int)Math.Round(v * Theme.KH); }   // header band scale
        /// <summary>
        /// Extra height the header band gains over the body scale. If S(94) is 94 and KH is 1.25,
        /// HX is 118 − 94 = 24, and every card, button and the footer sit 24 px lower.
        /// </summary>
        static int HX { get { return SH(94) - S(94); } }                             // extra header-band height

        void BuildHeader(int W)
        {
            PaintPanel p = new PaintPanel();
            p.Location = new Point(0, 0);
            p.Size = new Size(W, SH(94));
            p.BackColor = Theme.Navy;
            // Paints a navy band SH(90) tall with a SH(4) accent stripe under it, then the title,
            // the subtitle and either the logo image or a text fallback.
            p.Paint += delegate(object sender, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                using (SolidBrush b = new SolidBrush(Theme.Navy)) g.FillRectangle(b, 0, 0, p.Width, SH(90));
                using (SolidBrush b = new SolidBrush(Theme.Accent)) g.FillRectangle(b, 0, SH(90), p.Width, SH(4));
                TextRenderer.DrawText(g, Theme.AppTitle, Theme.Title,
                    new Point(S(25), SH(8.8f)), Color.White,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, Theme.AppSub, Theme.Sub,
                    new Point(S(25), SH(51.8f)), Theme.SubTitle,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                Image logo = Theme.Logo;
                if (logo != null)
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    // The logo is drawn SH(53.7) tall and its width keeps the image's aspect
                    // ratio. A 400×120 image with lh 54 gives lw = round(54 × 400 / 120) = 180,
                    // right-aligned 25 px from the edge.
                    int lh = SH(53.7f), lw = (int)Math.Round(lh * (double)logo.Width / logo.Height);
                    g.DrawImage(logo, new Rectangle(p.Width - S(25) - lw, SH(17), lw, lh));
                }
                else TextRenderer.DrawText(g, "GARBENIA", Theme.Title,
                    new Rectangle(0, SH(20), p.Width - SH(25), SH(70)), Color.White,
                    TextFormatFlags.NoPrefix | TextFormatFlags.Right);
            };
            Controls.Add(p);
        }

        // Footer row: two lines of text with a contact link after the second
        // line, and the copyright right-aligned.
        void BuildFooter(int W)
        {
            PaintPanel p = new PaintPanel();
            // The footer starts right after the design height of the body (1001), shifted by HX
            // like the cards.
            p.Location = new Point(0, S(1001) + HX);
            p.Size = new Size(W, S(56));
            p.BackColor = Theme.FooterBg;
            TextFormatFlags pt = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
            // The two text rows are placed from the measured height of one line. With lnH 17 and S
            // as identity, r1 = (56 − 34 − 4) / 2 = 9 and r2 = 9 + 17 + 4 = 30, centring both
            // lines and their 4 px gap in the band.
            int lnH = TextRenderer.MeasureText("Ag", Theme.Small, Size.Empty, pt).Height;
            int r1 = (S(56) - 2 * lnH - S(4)) / 2, r2 = r1 + lnH + S(4);
            p.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (Pen bp = new Pen(Theme.Border)) e.Graphics.DrawLine(bp, 0, 0, p.Width, 0);
                TextRenderer.DrawText(e.Graphics, Theme.FootLine1, Theme.Small,
                    new Point(S(25), r1), Theme.Muted, pt);
                TextRenderer.DrawText(e.Graphics, Theme.FootLine2, Theme.Small,
                    new Point(S(25), r2), Theme.Muted, pt);
                // Drawn into a rectangle that ends 25 px before the right edge, with Right and
                // VerticalCenter flags, so it hugs the right side independent of the two left-hand
                // rows.
                TextRenderer.DrawText(e.Graphics, Theme.FootRight, Theme.Small,
                    new Rectangle(0, 0, p.Width - S(25), p.Height), Theme.Muted,
                    pt | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            };
            LinkLabel link = new LinkLabel();
            link.Text = "Contact GARBENIA";
            link.Font = Theme.Small;
            link.AutoSize = true;
            link.BackColor = Theme.FooterBg;
            link.LinkColor = Theme.LinkBlue;
            link.ActiveLinkColor = Theme.Navy;
            link.Padding = Padding.Empty;
            link.Margin = Padding.Empty;
            // The link starts where the second row's unpadded text ends plus a 4 px gap. LeftPad
            // is subtracted so the link's visible text, not its padding, begins at that gap.
            link.Location = new Point(S(25)
                + TextW(Theme.FootLine2, Theme.Small)
                + S(4) - LeftPad(link.Text, Theme.Small), r2);
            link.LinkClicked += delegate
            {
                // Failure to start a browser is swallowed, so a click that cannot open the page
                // does nothing.
                try { System.Diagnostics.Process.Start(Theme.ContactUrl); } catch { }
            };
            p.Controls.Add(link);
            Controls.Add(p);
        }

        // ---------- building blocks ----------

        Card AddCard(int x, int y, int w, int h, string heading)
        {
            Card c = new Card();
            c.Location = new Point(S(x), S(y) + HX);
            c.Size = new Size(S(w), S(h));
            Controls.Add(c);
            if (heading != null) AddHeading(c, heading, S(22), S(24), 0);
            return c;
        }

        // width 0 = size it to the text
        TextLabel AddHeading(Control parent, string text, int x, int cy, int width)
        {
            TextLabel h = new TextLabel();
            h.UseMnemonic = false;
            h.AutoSize = false;
            h.Font = Theme.Head;
            h.ForeColor = Theme.Navy;
            h.BackColor = parent.BackColor;
            h.Text = text;
            // Height comes from measuring "Ag" rather than the heading text, so every heading has
            // the same height and centres on cy the same way.
            int hgt = TextRenderer.MeasureText("Ag", Theme.Head).Height;
            h.Size = new Size(width > 0 ? width : TextW(text, Theme.Head) + S(6), hgt);
            h.Location = new Point(x, cy - hgt / 2);
            parent.Controls.Add(h);
            return h;
        }

        Label AddLabel(Control parent, string text, Font f, Color col, int x, int cy)
        {
            // Size the label with the same metrics TextRenderer draws with, so the
            // text is vertically centred on cy.
            Label l = new TextLabel();
            l.UseMnemonic = false;
            l.AutoSize = false;
            l.Text = text;
            l.Font = f;
            l.ForeColor = col;
            l.BackColor = parent.BackColor;
            Size m = TextRenderer.MeasureText(text, f, Size.Empty, TextFormatFlags.NoPrefix);
            l.Size = new Size(m.Width + S(6), m.Height);
            l.Location = new Point(x, cy - m.Height / 2);
            parent.Controls.Add(l);
            return l;
        }

        // Horizontal padding TextRenderer adds on each side of a piece of text
        // (empty text is measured as "Ag").
        static int LeftPad(string text, Font f)
        {
            if (string.IsNullOrEmpty(text)) text = "Ag";
            Size m = TextRenderer.MeasureText(text, f, Size.Empty, TextFormatFlags.NoPrefix);
            int right = m.Width;
            int ink = TextRenderer.MeasureText(text, f, Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
            // Half of the difference between the padded and unpadded widths, never negative. A
            // text measuring 110 with padding and 98 without gives 6.
            return Math.Max(0, (right - ink) / 2);
        }

        // Width of a piece of text without padding.
        static int TextW(string text, Font f)
        {
            return TextRenderer.MeasureText(text, f, Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
        }

        Label AddValue(Control parent, Font f, Color col, int x, int cy, int w)
        {
            // The label is created with "Ag" so it gets a full text-line height and is centred on
            // cy. It is then blanked and widened, leaving an empty value slot ready for
            // ShowResult.
            Label l = AddLabel(parent, "Ag", f, col, x, cy);
            l.Width = w;
            l.Text = "";
            return l;
        }

        // An (i) on a card heading opens a help popup.
        void ShowInfo(Control ic, string text)
        {
            // A click on (i) that is dismissed by losing focus would reopen the popup
            // in the same click; clicking (i) again right afterwards only closes it.
            if (ReferenceEquals(popupClosedBy, ic)
                && (DateTime.Now - popupClosedAt).TotalMilliseconds < 400)
            {
                popupClosedBy = null;
                return;
            }
            if (popup != null) popup.Close();
            InfoPopup p = new InfoPopup(text, Theme.F(15, FontStyle.Regular), S(520));
            p.Source = ic;
            // The popup opens below the icon, 8 px from the card's left edge, in screen
            // coordinates.
            Point pt = ic.Parent.PointToScreen(new Point(S(8), ic.Bottom + S(8)));
            Rectangle wa = Screen.FromControl(ic).WorkingArea;
            // If it would run past the right of the screen's working area it is pulled back left.
            // If it would run past the bottom it is placed above the icon instead.
            if (pt.X + p.Width > wa.Right) pt.X = wa.Right - p.Width;
            if (pt.Y + p.Height > wa.Bottom) pt.Y = ic.Parent.PointToScreen(new Point(0, ic.Top - S(8))).Y - p.Height;
            p.Location = pt;
            p.FormClosed += delegate
            {
                // Only a close whose Tag is "source" is recorded for the same-click check. Any
                // close clears popup if this popup is still the current one, so a newer popup is
                // not lost.
                if (p.Tag as string == "source")
                {
                    popupClosedBy = ic;
                    popupClosedAt = DateTime.Now;
                }
                if (ReferenceEquals(popup, p)) popup = null;
            };
            popup = p;
            p.Show(this);
        }

        void ClosePopup(object sender, EventArgs e) { if (popup != null) popup.Close(); }

        void AddInfo(Card c, string heading, string title, string text)
        {
            InfoIcon ic = new InfoIcon();
            int sz = S(17);
            ic.Size = new Size(sz, sz);
            ic.BackColor = c.BackColor;
            // The icon sits 10 px after the heading text's unpadded width and is centred on the
            // heading's centre line at 24.
            ic.Location = new Point(S(22) + TextW(heading, Theme.Head) + S(10), S(24) - sz / 2);
            ic.Click += delegate { ShowInfo(ic, text); };
            c.Controls.Add(ic);
            ic.BringToFront();             // keep (i) above the heading's text
        }

        RadioButton AddRadio(Control parent, string text, string tag, int x, int cy)
        {
            RadioButton rb = new RadioButton();
            rb.UseMnemonic = false;
            rb.Text = text;
            rb.Tag = tag;
            rb.Font = Theme.Body;
            rb.ForeColor = Theme.Text;
            rb.BackColor = parent.BackColor;
            rb.AutoSize = true;
            parent.Controls.Add(rb);
            // Keep the body font size whenever the option fits, and only shrink a
            // long option just enough to fit (to 80 % at most): the others stay
            // unchanged.
            float baseSize = rb.Font.Size;
            float minSize = baseSize * 0.8f;
            // The font drops in 0.5 steps while the option overruns the card width minus 12 px. It
            // stops once the option fits or the size has reached 80 % of the starting size, so a
            // text that still does not fit at that size stays wider.
            while (x + rb.PreferredSize.Width > parent.Width - S(12) && baseSize > minSize)
            {
                baseSize -= 0.5f;
                rb.Font = new Font(Theme.FontName, baseSize, FontStyle.Regular, GraphicsUnit.Pixel);
            }
            Size ps = rb.PreferredSize;
            // Placed after any shrinking, so vertical centring on cy uses the final preferred
            // height.
            rb.Location = new Point(x, cy - ps.Height / 2);
            rb.CheckedChanged += InputChanged;
            return rb;
        }

        TextBox AddBox(Control parent, int x, int cy, int w, HorizontalAlignment al)
        {
            TextBox t = new TextBox();
            t.Font = Theme.Body;
            t.BorderStyle = BorderStyle.FixedSingle;
            t.TextAlign = al;
            t.Width = w;
            // Width and font are set before the height is read, so the box is centred on cy using
            // its real single-line height.
            t.Location = new Point(x, cy - t.Height / 2);
            parent.Controls.Add(t);
            t.BringToFront();      // fields stay above neighbouring labels
            // 7 px inner left/right margins
            t.HandleCreated += delegate { PadBox(t); };
            // The margins can only be sent to a created window. They are applied when the handle
            // is created and applied again on any later font change.
            t.FontChanged += delegate { if (t.IsHandleCreated) PadBox(t); };
            return t;
        }

        static void PadBox(TextBox t)
        {
            int p = Theme.S(7);
            // The low word of lParam is the left margin and the high word the right, both p
            // pixels, with flags choosing both sides.
            SendMessage(t.Handle, 211, new IntPtr(EC_LEFTMARGIN | EC_RIGHTMARGIN), new IntPtr(p | (p << 16)));
        }

        RadioButton[] Options(Card c, string[] texts, string[] tags, int firstCy)
        {
            RadioButton[] r = new RadioButton[texts.Length];
            for (int i = 0; i < texts.Length; i++)
                r[i] = AddRadio(c, texts[i], tags[i], S(22), S(firstCy + i * 32));
            return r;
        }

        // ---------- project fields ----------

        void BuildProject()
        {
            Card c = AddCard(25, 116, 1460, 52, null);
            int cy = S(26); int byLabelX;
            Font lf = Theme.BoldBody;
            // Each label sits a 10 px gap before its box; the columns are 26 px apart.
            int gap = S(10), step = S(26);
            int x = S(22);
            AddLabel(c, "Project No.", lf, Theme.Navy, x, cy);
            x += TextW("Project No.", lf) + gap;
            tProj = AddBox(c, x, cy, S(143), HorizontalAlignment.Left);
            x += S(143) + step;                   // start of column 2
            AddLabel(c, "Subject / Equipment", lf, Theme.Navy, x, cy);
            int subjX = x + TextW("Subject / Equipment", lf) + gap;

            // Date and Prepared by are laid out from the card's right edge (19 px inset).
            int rightEdge = c.Width - S(19);
            int dateX = rightEdge - S(131);
            int dateLabelX = dateX - gap - TextW("Date", lf);
            // Positions are worked out right to left: the Date box is inset from the edge, its
            // label sits one gap before it, the Prepared by box sits one column step before that
            // label, and byLabelX is where the Prepared by label starts.
            int byX = dateLabelX - step - S(203);
            byLabelX = byX - gap - TextW("Prepared by", lf);
            AddLabel(c, "Date", lf, Theme.Navy, dateLabelX, cy);
            tDate = AddBox(c, dateX, cy, S(131), HorizontalAlignment.Left);
            AddLabel(c, "Prepared by", lf, Theme.Navy, byLabelX, cy);   // keeps the gap to its box
            tBy = AddBox(c, byX, cy, S(203), HorizontalAlignment.Left);

            // The middle column takes the room that is left, at least 120 px.
            tSubj = AddBox(c, subjX, cy, Math.Max(S(120), (byLabelX - step) - subjX), HorizontalAlignment.Left);

            // The boxes are created in a different order, so the tab order is set explicitly to
            // run left to right across the row.
            tProj.TabIndex = 0; tSubj.TabIndex = 1; tBy.TabIndex = 2; tDate.TabIndex = 3;
            // Only the date gets a default value; ClearAll puts the same value back.
            tDate.Text = DateTime.Now.ToString("dd-MM-yyyy");
        }

        // ---------- selection cards ----------

        void BuildInputs()
        {
            Card c = AddCard(25, 184, 351, 149, "EQUIPMENT TYPE");
            AddInfo(c, "EQUIPMENT TYPE", "Equipment type", "Select the type of pressure equipment to be classified.");
            rType = Options(c, new[] { "Pressure vessel", "Piping", "Fired or heated equipment" },
                new[] { "vessel", "pipe", "fired" }, 57);

            c = AddCard(391, 184, 351, 149, "FLUID GROUP");
            AddInfo(c, "FLUID GROUP", "Fluid group", "Fluid classification according to Article 13 of PED 2014/68/EU.");
            rFg = Options(c, new[] { "Group 1", "Group 2" }, new[] { "fg1", "fg2" }, 57);

            c = AddCard(25, 349, 717, 117, "FLUID STATE");
            AddInfo(c, "FLUID STATE", "Fluid state", "Vapour pressure at the maximum allowable temperature, TS, relative to normal atmospheric pressure.");
            rVp = Options(c, new[] { "Gases, vapours and liquids with vapour pressure > 0.5 bar above atmospheric pressure at TS",
                "Liquids with vapour pressure ≤ 0.5 bar above atmospheric pressure at TS" },
                new[] { "vpo", "vpu" }, 57);

            c = AddCard(25, 481, 351, 117, "QUALITY ASSURANCE SYSTEM");
            AddInfo(c, "QUALITY ASSURANCE SYSTEM", "Quality assurance system", "Is a PED-approved quality assurance system used for the applicable conformity assessment module?");
            rQa = Options(c, new[] { "Yes", "No" }, new[] { "qay", "qan" }, 57);

            c = AddCard(391, 481, 351, 117, "PRODUCTION TYPE");
            AddInfo(c, "PRODUCTION TYPE", "Production type", "Select whether the equipment is manufactured as an individual unit or in series.");
            rProd = Options(c, new[] { "Single-unit production", "Series production" }, new[] { "s", "m" }, 57);

            c = AddCard(25, 614, 351, 158, "DESIGN DATA");
            string[] labs = { "Max. allowable pressure, PS", "Volume, V", "Nominal size, DN" };
            int lw = 0;
            foreach (string l in labs) lw = Math.Max(lw, TextW(l, Theme.Body));
            // All three boxes share one x, 10 px past the widest label. The unit labels sit 7 px
            // past the boxes, so the column lines up whatever the label widths are.
            int bx = S(22) + lw + S(10), bw = S(66), sx = bx + bw + S(7);
            AddLabel(c, labs[0], Theme.Body, Theme.Text, S(22), S(60));
            AddLabel(c, labs[1], Theme.Body, Theme.Text, S(22), S(95));
            AddLabel(c, labs[2], Theme.Body, Theme.Text, S(22), S(130));
            tPs = AddBox(c, bx, S(60), bw, HorizontalAlignment.Center);
            tV = AddBox(c, bx, S(95), bw, HorizontalAlignment.Center);
            tDn = AddBox(c, bx, S(130), bw, HorizontalAlignment.Center);
            AddLabel(c, "bar", Theme.Body, Theme.Muted, sx, S(60));
            AddLabel(c, "liter", Theme.Body, Theme.Muted, sx, S(95));
            AddLabel(c, "–", Theme.Body, Theme.Muted, sx, S(130));
            tPs.TextChanged += InputChanged;
            tV.TextChanged += InputChanged;
            tDn.TextChanged += InputChanged;
            // Volume and DN stay disabled and empty until an equipment type is picked. SetField
            // raises busy, so any TextChanged this causes is ignored before the buttons exist.
            SetField(tV, false); SetField(tDn, false);
        }

        // ---------- result card ----------

        void BuildResult()
        {
            Card c = AddCard(391, 614, 351, 158, null);
            c.BackColor = Theme.ResultBg;
            AddHeading(c, "PED CLASSIFICATION", S(22), S(24), 0);
            // Result rows: the values all start after the widest label plus a gap
            // and fill the rest of the row.
            string[] rowLabels = new[] { "Category", "Applicable module", "Annex II table" };
            int labW = 0;
            foreach (string l in rowLabels) labW = Math.Max(labW, TextW(l, Theme.Body));
            // All values start 24 px past the widest row label and stretch to 8 px from the card's
            // right edge.
            int resultValueX = S(22) + labW + S(24);
            int resultValueW = c.Width - resultValueX - S(8);
            AddLabel(c, rowLabels[0], Theme.Body, Theme.Muted, S(22), S(61));
            AddLabel(c, rowLabels[1], Theme.Body, Theme.Muted, S(22), S(97));
            AddLabel(c, rowLabels[2], Theme.Body, Theme.Muted, S(22), S(133));
            lKat = AddValue(c, Theme.Value, Theme.Navy, resultValueX, S(61), resultValueW);
            lModul = AddValue(c, Theme.Value, Theme.Navy, resultValueX, S(97), resultValueW);
            lDia = AddValue(c, Theme.Value, Theme.Navy, resultValueX, S(133), resultValueW);

            cExc = AddCard(25, 787, 717, 142, "SPECIAL PROVISIONS");
            cExc.Cursor = Cursors.Hand;
            TextLabel exTL = new TextLabel(); exTL.Wrap = true;
            lExc = exTL;
            lExc.UseMnemonic = false;
            lExc.AutoSize = false;
            lExc.Font = Theme.F(15, FontStyle.Regular);
            lExc.BackColor = cExc.BackColor;
            lExc.Location = new Point(S(22), S(44));      // text aligned under the heading
            lExc.Size = new Size(S(673), S(92));
            lExc.Cursor = Cursors.Hand;
            cExc.Controls.Add(lExc);
            // The whole provisions card and its text open the full list of provisions. The label
            // needs its own handler because a click on a child label is not passed to the card.
            cExc.Click += ShowAllExceptions;
            lExc.Click += ShowAllExceptions;              // labels don't bubble clicks
        }

        void BuildDiagram()
        {
            Card c = AddCard(757, 184, 728, 745, null);
            // Given a fixed width of 400, so the heading has room when its text later grows to
            // "TABLE n".
            lDiagTitle = AddHeading(c, "TABLE", S(22), S(24), S(400));
            diag = new DiagramView();
            diag.Location = new Point(S(14), S(46));
            diag.Size = new Size(S(700), S(692));
            c.Controls.Add(diag);
        }

        // style: 0 = primary navy, 1 = outlined navy, 2 = outlined gray
        Button FlatBtn(string text, int x, int w, int style)
        {
            Button b = new Button();
            b.Text = text;
            b.Font = Theme.Btn;
            b.FlatStyle = FlatStyle.Flat;
            // Every button sits on the same row below the cards, shifted by HX like the rest of
            // the body.
            b.Location = new Point(S(x), S(949) + HX);
            b.Size = new Size(S(w), S(40));
            b.Cursor = Cursors.Hand;
            b.UseVisualStyleBackColor = false;
            if (style == 0)
            {
                b.BackColor = Theme.Navy; b.ForeColor = Color.White;
                b.FlatAppearance.BorderSize = 0;
                b.FlatAppearance.MouseOverBackColor = Theme.NavySoft;
                b.FlatAppearance.MouseDownBackColor = Theme.NavySoft;
            }
            else
            {
                b.BackColor = Color.White; b.ForeColor = Theme.Navy;
                b.FlatAppearance.BorderSize = 1;
                b.FlatAppearance.BorderColor = style == 1 ? Theme.Navy : Theme.Border;
                b.FlatAppearance.MouseOverBackColor = Theme.HoverLight;
                b.FlatAppearance.MouseDownBackColor = Theme.Border;
            }
            Controls.Add(b);
            return b;
        }

        void BuildButtons()
        {
            // "&&" shows a literal ampersand; a single "&" would be taken as a mnemonic marker.
            bCalc = FlatBtn("Category && Module", 25, 201, 0);
            bClear = FlatBtn("Clear", 236, 107, 1);
            bPrint = FlatBtn("Print", 353, 107, 2);
            bClose = FlatBtn("Close", 1378, 107, 1);
            bClose.Click += delegate { Close(); };
            bCalc.Click += delegate { Calculate(); };
            bClear.Click += delegate { ClearAll(); };
            // Project boxes do not feed InputChanged, so editing them keeps the result. Their
            // current text is copied into the result here so the printed report reflects edits
            // made after Calculate.
            bPrint.Click += delegate
            {
                if (result == null) return;
                result.ProjectNo = tProj.Text.Trim();
                result.Subject = tSubj.Text.Trim();
                result.PreparedBy = tBy.Text.Trim();
                result.DateText = tDate.Text.Trim();
                Report.ShowPreview(this, result);
            };
        }

        // ---------- logic ----------

        static string Sel(RadioButton[] arr)
        {
            // Returns the Tag of the first checked button in the group, or null when none is
            // checked; Missing and the logic work with these tags.
            foreach (RadioButton r in arr) if (r.Checked) return (string)r.Tag;
            return null;
        }
        static string SelText(RadioButton[] arr)
        {
            // Same as Sel but returns the visible option text, with "–" when nothing is checked,
            // for display in the report.
            foreach (RadioButton r in arr) if (r.Checked) return r.Text;
            return "–";
        }

        static bool TryNum(string s, out double v)
        {
            v = 0;
            if (s == null) return false;
            // Spaces are removed and commas become dots before invariant parsing, so "1 234,5"
            // becomes "1234.5" and parses to 1234.5, while "1,234.5" becomes "1.234.5" and is
            // rejected.
            s = s.Trim().Replace(" ", "").Replace(",", ".");
            if (s.Length == 0) return false;
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return false;
            // Zero, negatives, NaN and infinity all count as missing, matching the "(value > 0)"
            // wording in Missing.
            if (double.IsNaN(v) || double.IsInfinity(v) || v <= 0) return false;
            return true;
        }

        /// <summary>
        /// A null type (nothing picked) matches neither, so both the volume and DN boxes stay
        /// disabled.
        /// </summary>
        static bool UsesVolume(string type) { return type == "vessel" || type == "fired"; }
        static bool UsesDn(string type) { return type == "pipe"; }

        void SetField(TextBox t, bool on)
        {
            // The previous busy value is saved and restored instead of cleared, so a call made
            // while ClearAll already holds busy does not re-enable events partway through.
            bool b = busy; busy = true;   // never shows up as a user change
            if (!on) t.Text = "";
            t.Enabled = on;
            t.BackColor = on ? Color.White : Theme.FieldOff;
            busy = b;
        }

        List<string> Missing()
        {
            List<string> m = new List<string>();
            string type = Sel(rType);
            if (type == null) m.Add("Equipment Type");
            // Fired or heated equipment does not need a fluid group or fluid state, so for that
            // type these groups are not required.
            if (type != "fired")
            {
                if (Sel(rFg) == null) m.Add("Fluid Group");
                if (Sel(rVp) == null) m.Add("Fluid State");
            }
            if (Sel(rQa) == null) m.Add("Quality Assurance System");
            if (Sel(rProd) == null) m.Add("Production Type");
            double d;
            if (!TryNum(tPs.Text, out d)) m.Add("Max. Allowable Pressure (value > 0)");
            // The size check follows the type: piping needs DN and every other type, including
            // none picked, needs volume, so exactly one size is always listed when invalid.
            if (UsesDn(type)) { if (!TryNum(tDn.Text, out d)) m.Add("Nominal Size, DN (value > 0)"); }
            else if (!TryNum(tV.Text, out d)) m.Add("Volume, V (value > 0)");
            return m;
        }

        void UpdateCalcState()
        {
            // The calculate button is never disabled, only shown dimmed, so clicking it while
            // incomplete still explains what is missing.
            bool ok = Missing().Count == 0;
            bCalc.BackColor = ok ? Theme.Navy : Theme.CalcDim;
            bCalc.ForeColor = ok ? Color.White : Theme.Navy;
            bCalc.FlatAppearance.MouseOverBackColor = ok ? Theme.NavySoft : Theme.CalcDim;
            bPrint.Enabled = result != null;
        }

        void InputChanged(object sender, EventArgs e)
        {
            if (busy) return;
            RadioButton rb = sender as RadioButton;
            if (rb != null && Array.IndexOf(rType, rb) >= 0)
            {
                // Changing the type raises CheckedChanged twice, first for the button being
                // cleared. Only the newly checked one is acted on, to avoid handling the switch
                // twice.
                if (!rb.Checked) return;   // the old selection unchecks first
                string t = Sel(rType);
                // Enabling or disabling also empties a box that no longer applies, so a stale
                // volume or DN cannot be used for the new type.
                SetField(tV, UsesVolume(t));
                SetField(tDn, UsesDn(t));
            }
            if (result != null) ShowResult(null);   // any change drops the old result
            UpdateCalcState();
        }

        void Calculate()
        {
            List<string> m = Missing();
            if (m.Count > 0)
            {
                MessageBox.Show(this,
                    "Please fill in all fields before calculating.\n\nMissing or invalid:\n• " + string.Join("\n• ", m.ToArray()),
                    Theme.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Inputs r = new Inputs();
            r.Type = Sel(rType); r.TypeText = SelText(rType);
            r.Fg = Sel(rFg); r.FgText = SelText(rFg);
            r.Vp = Sel(rVp); r.VpText = SelText(rVp);
            r.Qa = Sel(rQa); r.QaText = SelText(rQa);
            r.Prod = Sel(rProd); r.ProdText = SelText(rProd);
            // The return values are ignored because Missing has just confirmed these numbers
            // parse. Only the size field that matches the type is filled, and the other stays 0.
            TryNum(tPs.Text, out r.Ps);
            if (UsesDn(r.Type)) TryNum(tDn.Text, out r.Dn);
            else TryNum(tV.Text, out r.V);
            r.ProjectNo = tProj.Text.Trim();
            r.Subject = tSubj.Text.Trim();
            r.PreparedBy = tBy.Text.Trim();
            r.DateText = tDate.Text.Trim();
            // For fired equipment the fluid group and state may still be null here, since Missing
            // did not require them; they are passed to TableFor as they are.
            r.Table = PedLogic.TableFor(r.Type, r.Fg, r.Vp);
            r.Kat = PedLogic.Classify(r.Table, r.Ps, r.X);
            // The module depends on the category together with whether a quality system is used
            // ("qay") and whether production is single-unit ("s").
            r.Modul = PedLogic.Module(r.Kat, r.Qa == "qay", r.Prod == "s");
            ShowResult(r);
        }

        void ShowResult(Inputs r)
        {
            result = r;
            // Null resets every result display to its empty state and clears the diagram;
            // UpdateCalcState then disables Print because result is now null.
            if (r == null)
            {
                lKat.Text = "–";
                lModul.Text = "–";
                lDia.Text = "–";
                lExc.ForeColor = Theme.Muted;
                lExc.Text = "Shown together with the result.";
                lDiagTitle.Text = "TABLE";
                diag.Set(null, 0, 0, null);
                UpdateCalcState();
                return;
            }
            // "NotPED" is the category for pressures outside the directive: the table shows "–"
            // and the provisions text explains why, though the diagram is still drawn for the
            // table.
            bool notPed = r.Kat == "NotPED";
            lKat.Text = PedLogic.KatText(r.Kat);
            lModul.Text = string.IsNullOrEmpty(r.Modul) ? "–" : r.Modul;
            lDia.Text = notPed ? "–" : r.Table.ToString();
            lExc.ForeColor = Theme.Text;
            string exc = Exceptions.Get(r.Table);
            if (notPed) lExc.Text = "PS ≤ 0.5 bar is not covered by the PED.";
            else if (exc != null) lExc.Text = "Table " + r.Table + ": " + exc;
            else lExc.Text = "No special provisions apply to table " + r.Table + ".";
            lDiagTitle.Text = "TABLE " + r.Table;
            diag.Set(Diagrams.Get(r.Table), r.Ps, r.X, r.Kat);
            UpdateCalcState();
        }

        void ClearAll()
        {
            // Busy stays on while every radio is cleared and the boxes are emptied, so the many
            // change events do not each redo the result and button state.
            busy = true;
            foreach (var arr in new[] { rType, rFg, rVp, rQa, rProd })
                foreach (RadioButton r in arr) r.Checked = false;
            tPs.Text = "";
            tProj.Text = ""; tSubj.Text = ""; tBy.Text = "";
            tDate.Text = DateTime.Now.ToString("dd-MM-yyyy");
            SetField(tV, false);
            SetField(tDn, false);
            busy = false;
            // Runs once after busy is off, so result is cleared and the buttons are refreshed a
            // single time.
            ShowResult(null);
            tProj.Focus();
        }

        void ShowAllExceptions(object sender, EventArgs e)
        {
            // Shown modally over the main form and disposed when it closes.
            using (ExceptionsForm f = new ExceptionsForm())
                f.ShowDialog(this);
        }

        // ---------- native bits ----------
        // EM_SETMARGINS (211)
        const int EC_LEFTMARGIN = 1, EC_RIGHTMARGIN = 2;
        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
