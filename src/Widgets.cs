/*
 * Supplies the painted controls for the window, each drawing itself in OnPaint from a few fields
 * and the shared Theme colours, fonts and S scaling. Card, TextLabel, InfoIcon, PaintPanel and
 * DiagramView are plain controls that repaint on resize or when their state changes. InfoPopup is
 * a separate borderless window sized to its wrapped text. While it is shown, it registers itself
 * as an application-wide message filter, so the first click or key press anywhere in the process
 * queues its own Close. DiagramView holds the last spec, values and Kat passed to Set, and hands
 * them to Diagrams.Draw on each repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Garbenia.Ped {

    // ---------------------------------------------------------------
    //  Bordered surface (white card with an accent bar on the left)
    // ---------------------------------------------------------------
    class Card : Panel {
        public Card() {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.White;
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            using (var pen = new Pen(Theme.Border))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            // The bar is filled after the border, so it covers the left edge of the outline over
            // the full height.
            using (var br = new SolidBrush(Theme.Accent))
                e.Graphics.FillRectangle(br, 0, 0, Theme.S(5), Height);
        }
    }

    // ---------------------------------------------------------------
    //  Label that can word-wrap or draw letter-spaced eyebrow text
    // ---------------------------------------------------------------
    class TextLabel : Label {
        public bool Wrap;
        public float Spacing;

        protected override void OnPaint(PaintEventArgs e) {
            // A positive Spacing takes the letter-spaced path and ignores Wrap, so the spaced text
            // is never wrapped.
            if (Spacing > 0) {
                var g = e.Graphics;
                // The height of "M" is the line height used for centring; for example, a label 20
                // high with th 14 gets y = 3.
                int th = TextRenderer.MeasureText("M", Font, Size.Empty,
                    TextFormatFlags.NoPadding).Height;
                Theme.DrawSpaced(g, Text, Font, ForeColor, 0, (Height - th) / 2, Spacing);
            } else {
                // NoPrefix makes an ampersand in Text draw as itself instead of marking a
                // mnemonic.
                var flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
                // Wrapped text starts at the top of the client area, while single-line text is
                // centred vertically.
                if (Wrap) flags |= TextFormatFlags.WordBreak;
                else flags |= TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
                TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
                    BackColor, flags);
            }
        }
    }

    // ---------------------------------------------------------------
    //  Circle-i control. Transparent background, so it sits on any
    //  parent. Drawn darker while the mouse is over it.
    // ---------------------------------------------------------------
    class InfoIcon : Control {
        bool hover;

        public InfoIcon() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            TabStop = false;
        }

        protected override void OnMouseEnter(EventArgs e) {
            hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }
        protected override void OnMouseLeave(EventArgs e) {
            hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            Color col = hover ? Theme.Navy : Theme.Muted;
            // The stroke scales with the control, with a floor of 1; at Width 26 the pen is 2
            // wide, and the ellipse is inset by half of that so the stroke stays inside the
            // bounds.
            float pw = Math.Max(1f, Width / 13f);
            using (var pen = new Pen(col, pw))
                g.DrawEllipse(pen, pw / 2f + 0.5f, pw / 2f + 0.5f, Width - pw - 1.5f,
                    Height - pw - 1.5f);
            float cx = (Width - 1) / 2f;
            using (var br = new SolidBrush(col)) {
                // The dot is 13% of the width and sits at 24% of the height; the stem below it is
                // 84% of the dot's width and runs from 42% to 76% of the height.
                float dot = Width * 0.13f;
                g.FillEllipse(br, cx - dot / 2f, Height * 0.24f, dot, dot);
                g.FillRectangle(br, cx - dot * 0.42f, Height * 0.42f, dot * 0.84f,
                    Height * 0.34f);
            }
        }
    }

    // ---------------------------------------------------------------
    //  Popup window: a borderless form that never takes focus, does
    //  not appear in the taskbar, and closes as soon as the user
    //  does anything else (a click anywhere, including on a window
    //  frame, or a key press).
    // ---------------------------------------------------------------
    class InfoPopup : Form, IMessageFilter {
        readonly string body;
        readonly Font font;
        readonly int padX, padY;
        public Control Source;
        /// <summary>
        /// Set on the first qualifying message, so later clicks or keys before the close runs do
        /// not queue Close again.
        /// </summary>
        bool closing;

        public InfoPopup(string text, Font f, int maxTextW) {
            body = text;
            font = f;
            padX = Theme.S(14);
            padY = Theme.S(9);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Color.White;
            DoubleBuffered = true;
            // Measuring with the same flags and width limit that OnPaint uses makes the text wrap
            // the same way when drawn. For example, if S gives 14 and 9, a 200 by 40 text yields a
            // 228 by 58 client area.
            var size = TextRenderer.MeasureText(text, f, new Size(maxTextW, 0),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak |
                TextFormatFlags.NoPadding);
            ClientSize = new Size(size.Width + 2 * padX, size.Height + 2 * padY);
        }

        protected override bool ShowWithoutActivation {
            get { return true; }
        }

        protected override CreateParams CreateParams {
            get {
                var cp = base.CreateParams;
                // These style bits are ORed into what the base class produces, so its other styles
                // stay as they are.
                cp.ClassStyle |= 0x00020000;
                cp.ExStyle |= 0x08000000 | 0x00000080;
                return cp;
            }
        }

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int size);

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // Any exception from the call is ignored, and the popup still shows with the corners
            // it has without it.
            try {
                int v = 2;                    // DWMWCP_ROUND
                DwmSetWindowAttribute(Handle, 33, ref v, 4);
            } catch { }
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // The filter is added only once the popup is visible and removed when it closes, so it
            // watches messages only during that span.
            Application.AddMessageFilter(this);
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            Application.RemoveMessageFilter(this);
            base.OnFormClosed(e);
        }

        const int WM_LBUTTONDOWN = 0x201, WM_RBUTTONDOWN = 0x204, WM_MBUTTONDOWN = 0x207,
                  WM_SYSKEYDOWN = 0x104, WM_NCLBUTTONDOWN = 0xA1;
        const int WM_KEYDOWN = 0x100, WM_NCRBUTTONDOWN = 0xA4;

        public bool PreFilterMessage(ref Message m) {
            if (m.Msg == WM_LBUTTONDOWN || m.Msg == WM_RBUTTONDOWN || m.Msg == WM_MBUTTONDOWN ||
                m.Msg == WM_NCLBUTTONDOWN || m.Msg == WM_NCRBUTTONDOWN ||
                m.Msg == WM_KEYDOWN || m.Msg == WM_SYSKEYDOWN) {
                if (!closing) {
                    closing = true;
                    // Tag records that the closing message was aimed at the Source control's own
                    // window; for key messages, m.HWnd is the window that had focus.
                    if (Source != null && m.HWnd == Source.Handle) Tag = "source";
                    // Close is posted, so it runs after this filter returns.
                    BeginInvoke(new MethodInvoker(Close));
                }
            }
            // Returning false lets every message, including the one that closes the popup, go on
            // to its target window as usual.
            return false;
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.Clear(Color.White);
            using (var pen = new Pen(Color.FromArgb(214, 214, 214)))
                g.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            // The text rectangle is the client area less the padding, which matches the measured
            // text size from the constructor.
            var rect = new Rectangle(padX, padY, ClientSize.Width - 2 * padX,
                ClientSize.Height - 2 * padY);
            TextRenderer.DrawText(g, body, font, rect, Theme.Text, Color.White,
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }
    }

    // ---------------------------------------------------------------
    //  Panel with double buffering on
    // ---------------------------------------------------------------
    class PaintPanel : Panel {
        public PaintPanel() {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }
    }

    // ---------------------------------------------------------------
    //  The vector diagram, drawn over the whole control area.
    // ---------------------------------------------------------------
    class DiagramView : Control {
        public DiagramSpec Spec;
        public double Ps;
        public double X;
        public string Kat;

        public DiagramView() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
        }

        /// <summary>
        /// Writing the public fields directly does not repaint the control; Set invalidates it
        /// after storing all four values.
        /// </summary>
        public void Set(DiagramSpec spec, double ps, double x, string kat) {
            Spec = spec;
            Ps = ps;
            X = x;
            Kat = kat;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(BackColor);
            // Before any spec has been set, a centred placeholder message is shown instead of the
            // diagram.
            if (Spec == null) {
                TextRenderer.DrawText(e.Graphics, "Shown together with the result.",
                    Theme.Body, ClientRectangle, Theme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
                    TextFormatFlags.VerticalCenter);
                return;
            }
            // The diagram is drawn over the full control size on each repaint.
            Diagrams.Draw(e.Graphics, new RectangleF(0f, 0f, Width, Height), Theme.K, 1f,
                Spec, true, Ps, X, Kat);
        }
    }
}
