/*
 * Supplies the shared pieces of the classifier: a static Theme with colours, texts and DPI-aware
 * fonts, the special-rule texts for each table, the classification logic, and plain data holders
 * for inputs and diagrams. Classification runs as a chain of calls. TableFor maps the equipment
 * type, fluid group and state codes to a table number. Classify turns that table, the pressure and
 * the volume or size into a category code. Module maps the category to suggested modules, and
 * KatText maps it to display text. The Theme fonts are null until Theme.Init runs, and S and F
 * scale by 1 until Init sets K.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Garbenia.Ped
{
    // =====================================================================
    //  THEME  (one place to restyle the app)
    // =====================================================================
    internal static class Theme
    {
        public static readonly Color Navy = Color.FromArgb(18, 32, 68);
        public static readonly Color NavySoft = Color.FromArgb(40, 58, 104);
        public static readonly Color Accent = Color.FromArgb(232, 119, 34);
        public static readonly Color AccentSoft = Color.FromArgb(251, 228, 209);
        public static readonly Color Bg = Color.FromArgb(241, 238, 232);
        public static readonly Color Border = Color.FromArgb(226, 222, 214);
        public static readonly Color Text = Color.FromArgb(30, 38, 58);
        public static readonly Color Muted = Color.FromArgb(112, 117, 130);
        public static readonly Color ResultBg = Color.FromArgb(236, 240, 248);
        public static readonly Color FooterBg = Color.FromArgb(232, 228, 220);
        public static readonly Color FieldOff = Color.FromArgb(230, 227, 221);
        public static readonly Color CalcDim = Color.FromArgb(169, 180, 204);
        public static readonly Color Grid = Color.FromArgb(236, 233, 228);
        public static readonly Color NotPedBg = Color.FromArgb(243, 241, 237); // muted grey for "Not PED"
        public static readonly Color AccentDark = Color.FromArgb(206, 98, 18);
        public static readonly Color AccentDim = Color.FromArgb(243, 196, 160);
        public static readonly Color LinkBlue = Color.FromArgb(29, 95, 179);
        public static readonly Color TagColor = Color.FromArgb(174, 184, 207);
        public static readonly Color HoverLight = Color.FromArgb(245, 243, 238);
        public static readonly Color SubTitle = Color.FromArgb(205, 212, 228);

        public const string FontName = "Segoe UI";
        public const string MonoName = "Consolas";
        public const float HeadSpacing = 2.2f; // extra px between letters in section headings
        public const string FootLine1 = "Free tool according to PED 2014/68/EU, Annex II. Runs locally on your PC; no data is sent or stored.";
        public const string FootLine2 = "The result is for guidance only – the manufacturer remains responsible for the final classification. Need help with PED or CE marking?";
        public const string FootRight = "© 2026 GARBENIA Engineering ApS  ·  www.garbenia.example";
        public const string ContactUrl = "https://www.garbenia.example";
        public const string Company = "GARBENIA Engineering ApS";
        public const string Copyright = "© 2026 GARBENIA Engineering ApS. All rights reserved.";
        public const string Web = "www.garbenia.example";
        public const string Version = "v1.6";
        public const string AppTitle = "PED Category & Module";
        public const string Disclaimer = "The result is for guidance only. The manufacturer remains responsible for the final classification and the choice of conformity assessment procedure according to 2014/68/EU.";
        public const string AppSub = "Classification according to the Pressure Equipment Directive 2014/68/EU";

        /// <summary>
        /// Reference layout size that Init fits into the primary screen's working area.
        /// </summary>
        public const int DesignW = 1510;
        public const int DesignH = 1057;
        public const float UiScale = 0.87f; // UI slightly smaller than the canonical layout
        public static float K = 1f;   // overall scale (DPI × screen fit × UiScale)
        public static float KH = 1f;  // vertical-only scale (DPI × screen fit)

        /// <summary>
        /// These are null until Init creates them, and every Init call replaces them with new Font
        /// objects.
        /// </summary>
        public static Font Title, Sub, Head, Body, Small, Value, Btn, BoldBody, HeadMono, Tag;

        // ---- Logo image ----------------------
        // Prefers logo.png embedded in the exe; falls back to logo.png in the app folder.
        private static Image logo;
        /// <summary>
        /// Set on the first read, so a missing logo is searched for only once; later reads return
        /// the cached image or null.
        /// </summary>
        private static bool logoTried;
        public static Image Logo
        {
            get
            {
                if (!logoTried)
                {
                    logoTried = true;
                    try
                    {
                        // Looks up a manifest resource whose name is exactly "logo.png"; if none
                        // is found, the file beside the executable is tried.
                        Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png");
                        if (s != null) logo = Image.FromStream(s);
                    }
                    catch { }
                    if (logo == null)
                    {
                        try
                        {
                            // Any error while loading the file leaves the logo null instead of
                            // throwing.
                            string p = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "logo.png");
                            if (File.Exists(p)) logo = Image.FromFile(p);
                        }
                        catch { }
                    }
                }
                return logo;
            }
        }

        /// <summary>
        /// Scales a layout length by K and rounds to whole pixels, e.g. with K ≈ 0.819 a 100 px
        /// design width becomes 82 px.
        /// </summary>
        public static int S(float v) { return (int)Math.Round(v * K); }
        /// <summary>
        /// Builds a font whose pixel size is scaled by K; each call creates a new Font object.
        /// </summary>
        public static Font F(float px, FontStyle st) { return new Font(FontName, px * K, st, GraphicsUnit.Pixel); }

        // Fit the canonical design (1510x1057) to the working area minus taskbar/borders,
        // scaled for HiDPI. Never larger than nat-size, never smaller than 60% of that.
        public static void Init()
        {
            // Screen DPI as a factor of 96; it stays 1 if the desktop Graphics cannot be created.
            float dpi = 1f;
            try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) dpi = g.DpiX / 96f; }
            catch { }
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            float sBorders = 20f * dpi, sChrome = 45f * dpi; // borders + title bar (no Minimize/Maximize)
            // The scale is the smallest of the DPI factor and the width and height fits, so the
            // layout never grows beyond its DPI-natural size. Example at 96 DPI on a 1920×1040
            // working area: (1920−20)/1510 ≈ 1.258 and (1040−45)/1057 ≈ 0.941, so k ≈ 0.941 and K
            // ≈ 0.819.
            float k = Math.Min(dpi, Math.Min((wa.Width - sBorders) / DesignW,
                                             (wa.Height - sChrome) / DesignH));
            // This floor keeps very small screens readable, but the scaled layout can then be
            // larger than the working area.
            if (k < 0.6f * dpi) k = 0.6f * dpi;
            KH = k;            // vertical scale: DPI × fit only
            K = k * UiScale;   // font scale: additionally UiScale

            // Title, Sub and Tag use KH, so UiScale does not shrink them, while the other fonts go
            // through F and K.
            Title = new Font(FontName, 30 * KH, FontStyle.Bold, GraphicsUnit.Pixel);
            Sub = new Font(FontName, 14 * KH, FontStyle.Regular, GraphicsUnit.Pixel);
            Head = F(16, FontStyle.Bold);
            Body = F(16, FontStyle.Regular);
            BoldBody = F(16, FontStyle.Bold);
            Small = F(13, FontStyle.Regular);
            Value = F(17, FontStyle.Bold);
            Btn = F(16, FontStyle.Bold);
            HeadMono = new Font(MonoName, 13.5f * K, FontStyle.Bold, GraphicsUnit.Pixel);
            Tag = new Font(FontName, 12.5f * KH, FontStyle.Regular, GraphicsUnit.Pixel);
        }

        // Per-glyph letter spacing
        private static int CharW(Font f) { return TextRenderer.MeasureText("M", f, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width; }
        /// <summary>
        /// Estimates the width of letter-spaced text as if every character were as wide as "M",
        /// plus sp between characters. For example, "ABC" with an M width of 10 and sp 2.2 gives
        /// 3·10 + 2·2.2 = 34.4, rounded up to 35. Null or empty text is 0 wide.
        /// </summary>
        public static int SpacedW(string t, Font f, float sp)
        {
            if (String.IsNullOrEmpty(t)) return 0;
            return (int)Math.Ceiling(t.Length * CharW(f) + (t.Length - 1) * sp);
        }
        /// <summary>
        /// Draws the text one glyph at a time on the same fixed pitch that SpacedW assumes, so
        /// headings line up with the width SpacedW reports. Spaces are not drawn but still advance
        /// the pen.
        /// </summary>
        public static void DrawSpaced(Graphics g, string t, Font f, Color c, float x, int y, float sp)
        {
            if (String.IsNullOrEmpty(t)) return;
            // Measured once per call rather than once per character.
            int cw = CharW(f);
            foreach (char ch in t)
            {
                if (ch != ' ')
                    TextRenderer.DrawText(g, ch.ToString(), f, new Point((int)Math.Round(x), y), c, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                x += cw + sp;
            }
        }

        // ---- Logo source -------------------------------------------------
        // Renders the logo on an OPAQUE navy canvas (bicubic + high quality).
        private static Bitmap logoOpaque;
        public static Image LogoOnNavy
        {
            get
            {
                // Built once and cached; while no logo is available this stays null and the
                // property returns null.
                if (logoOpaque == null && Logo != null)
                {
                    // A 24-bit format has no alpha channel, so transparent parts of the logo end
                    // up blended onto the navy background instead of staying see-through.
                    Bitmap b = new Bitmap(Logo.Width, Logo.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    using (Graphics g = Graphics.FromImage(b))
                    {
                        g.Clear(Navy);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        g.CompositingQuality = CompositingQuality.HighQuality;
                        g.DrawImage(Logo, new Rectangle(0, 0, b.Width, b.Height));
                    }
                    logoOpaque = b;
                }
                return logoOpaque;
            }
        }

        /// <summary>
        /// Created on the first Fmt call and reused afterwards.
        /// </summary>
        private static NumberFormatInfo nfi;
        public static string Fmt(double v)
        {
            if (nfi == null)
            {
                // Clones the invariant format, because the invariant culture's own
                // NumberFormatInfo is read-only and cannot take the custom separators.
                nfi = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
                nfi.NumberDecimalSeparator = ",";
                nfi.NumberGroupSeparator = " ";
            }
            // Shows up to two decimals, drops trailing zeros and groups thousands, e.g. 12345.678
            // gives "12 345,68" and 2.5 gives "2,5".
            return v.ToString("#,0.##", nfi);
        }
    }

    // =====================================================================
    //  EXCEPTION RULES (texts from official PED 2014/68/EU, by table)
    // =====================================================================
    internal static class Exceptions
    {
        /// <summary>
        /// Table numbers for which Get returns a special-rule text; for any other number Get
        /// returns null.
        /// </summary>
        public static readonly int[] Tables = new int[] { 1, 2, 4, 5, 6, 7 };

        public static string Get(int table)
        {
            switch (table)
            {
                case 1: return "Vessels intended to contain an unstable gas and falling within categories I or II on the basis of table 1 shall be classified in category III.";
                case 2: return "Portable extinguishers and bottles for breathing equipment shall be classified at least in category III.";
                case 4: return "Assemblies intended for generating warm water as referred to in the second subparagraph of Article 4(2), shall be subject either to an EU-type examination (Module B – design type) with respect to their conformity with the essential requirements referred to in points 2.10, 2.11, 3.4, 5(a) and 5(d) of Annex I, or to full quality assurance (Module H).";
                case 5: return "The design of pressure-cookers shall be subject to a conformity assessment procedure equivalent to at least one of the category III modules.";
                case 6: return "Piping intended for unstable gases and falling within categories I or II on the basis of Table 6 shall be classified in category III.";
                case 7: return "Piping classified as Category II shall be classified as Category III if TS exceeds 350 °C.";
                default: return null;
            }
        }
    }

    // =====================================================================
    //  PED CLASSIFICATION LOGIC
    // =====================================================================
    internal static class PedLogic
    {
        /// <summary>
        /// Maps the codes to a table number from 1 to 9. Only "fg1" selects group 1 and only "vpo"
        /// selects the first table of each pair, so any other fg or vp value falls to the other
        /// table. An unknown type gives 0.
        /// </summary>
        public static int TableFor(string type, string fg, string vp)
        {
            // Fired equipment uses one table whatever the fluid group or state.
            if (type == "fired") return 5;
            if (type == "vessel")
            {
                if (fg == "fg1") return vp == "vpo" ? 1 : 3;
                return vp == "vpo" ? 2 : 4;
            }
            if (type == "pipe")
            {
                if (fg == "fg1") return vp == "vpo" ? 6 : 8;
                return vp == "vpo" ? 7 : 9;
            }
            return 0;
        }

        /// <summary>
        /// Returns "NotPED", a category from "I" to "IV", or "Art" when no band matches. x is the
        /// volume for vessels and fired equipment and the nominal size for piping, so v and dn are
        /// the same number under two names, and psxv equals psxdn.
        /// </summary>
        public static string Classify(int table, double ps, double x)
        {
            // Pressures at or below 0.5 are out of scope before any table is checked.
            if (ps <= 0.5) return "NotPED";
            double v = x, dn = x, psxv = ps * x, psxdn = ps * x;
            string kat = "";
            // Within each table the tests run from the lowest to the highest category, and each
            // match overwrites kat, so the last and highest matching band wins. For example, in
            // table 1 with ps = 10 and v = 10, psxv = 100 matches only the II band, which gives
            // "II".
            switch (table)
            {
                case 1: // vessels, fg1, vpo
                    if ((v > 1 && psxv > 25 && psxv <= 50)) kat = "I";
                    if ((v > 1 && psxv > 50 && psxv <= 200)) kat = "II";
                    if ((v > 1 && psxv > 200 && psxv <= 1000) || (v <= 1 && ps > 200 && ps <= 1000)) kat = "III";
                    if ((ps > 1000 && v <= 1) || (psxv > 1000 && v > 1 && v <= 2000) || (v > 2000 && ps > 0.5)) kat = "IV";
                    break;
                case 2: // vessels, fg2, vpo
                    if ((v > 1 && psxv > 50 && ps > 0.5 && psxv <= 200)) kat = "I";
                    if ((v > 1 && psxv > 200 && ps > 0.5 && psxv <= 1000)) kat = "II";
                    if ((v > 1 && psxv > 1000 && v <= 750 && psxv <= 3000) ||
                        (v <= 1 && ps > 1000 && ps <= 3000) ||
                        (v > 750 && psxv > 1000 && v <= 2000 && ps <= 4) ||
                        (v > 2000 && ps > 0.5 && ps <= 4)) kat = "III";
                    if ((ps > 3000 && v <= 1) || (psxv > 3000 && v > 1 && v <= 750) || (ps > 4 && v > 750)) kat = "IV";
                    break;
                case 3: // vessels, fg1, not vpo
                    if (psxv > 200 && ps > 0.5 && ps <= 10) kat = "I";
                    if ((v > 1 && psxv > 200 && ps > 10 && ps <= 500) || (v <= 1 && ps > 500)) kat = "II";
                    if (v > 1 && ps > 500) kat = "III";
                    break;
                case 4: // vessels, fg2, not vpo
                    if ((psxv > 10000 && ps > 10 && ps <= 500) || (ps > 1000 && v <= 10)) kat = "I";
                    if ((v > 10 && psxv > 10000 && ps > 500)) kat = "II";
                    break;
                case 5: // fired equipment
                    if (v > 2 && ps > 0.5 && psxv <= 50) kat = "I";
                    if (v > 2 && psxv > 50 && ps > 0.5 && psxv <= 200 && ps <= 32) kat = "II";
                    if (psxv > 200 && ps > 0.5 && v <= 1000 && psxv <= 3000 && ps <= 32) kat = "III";
                    if ((v > 2 && ps > 32 && v <= 93.75) || (v > 93.75 && psxv > 3000 && v <= 1000) || (v > 1000 && ps > 0.5)) kat = "IV";
                    break;
                case 6: // piping, fg1, vpo (Dn)
                    if (dn > 25 && ps > 0.5 && dn <= 100 && psxdn <= 1000) kat = "I";
                    if ((dn > 25 && psxdn > 1000 && dn <= 100) || (dn > 100 && ps > 0.5 && dn <= 350 && psxdn <= 3500)) kat = "II";
                    if ((dn > 100 && psxdn > 3500 && dn <= 350) || (dn > 350 && ps > 0.5)) kat = "III";
                    break;
                case 7: // piping, fg2, vpo (Dn)
                    if ((dn > 32 && psxdn > 1000 && dn <= 100) || (dn > 100 && psxdn > 1000 && ps > 0.5 && psxdn <= 3500)) kat = "I";
                    if ((dn > 100 && psxdn > 3500 && dn <= 250) || (dn > 250 && psxdn > 3500 && ps > 0.5 && psxdn <= 5000)) kat = "II";
                    if (dn > 250 && psxdn > 5000 && ps > 0.5) kat = "III";
                    break;
                case 8: // piping, fg1, not vpo (Dn)
                    if (psxdn > 2000 && ps > 0.5 && ps <= 10) kat = "I";
                    if (dn > 25 && psxdn > 2000 && ps > 10 && ps <= 500) kat = "II";
                    if (dn > 25 && ps > 500) kat = "III";
                    break;
                case 9: // piping, fg2, not vpo (Dn)
                    if (psxdn > 5000 && dn > 200 && ps > 10 && ps <= 500) kat = "I";
                    if (dn > 200 && ps > 500) kat = "II";
                    break;
            }
            // An empty kat maps to "Art", and so does any table number without a case, such as 0
            // from TableFor.
            return kat == "" ? "Art" : kat; // "Art" = Art. 4(3)
        }

        /// <summary>
        /// Suggests modules for a category code: qa picks the first branch, and single picks the
        /// first alternative within it. Codes with no branch, such as "Art" or "NotPED", give an
        /// empty string.
        /// </summary>
        public static string Module(string kat, bool qa, bool single)
        {
            if (qa)
            {   // Production: QA modules
                if (kat == "I") return "A";
                if (kat == "II") return single ? "D1 or E1" : "D1 or E1";
                if (kat == "III") return single ? "B+D or H" : "B+E or H";
                if (kat == "IV") return single ? "H1" : "B+D";
            }
            else
            {   // Design: design/type modules
                if (kat == "I") return "A";
                if (kat == "II") return "A2";
                if (kat == "III") return single ? "B+F" : "B+C2";
                if (kat == "IV") return single ? "G" : "B+F";
            }
            return "";
        }

        /// <summary>
        /// Turns the internal category codes into display text; roman numerals pass through
        /// unchanged.
        /// </summary>
        public static string KatText(string kat)
        {
            if (kat == "Art") return "Art. 4, Para. 3";
            if (kat == "NotPED") return "Not PED";
            return kat;
        }
    }

    // =====================================================================
    //  DATA
    // =====================================================================
    internal class Inputs
    {
        public string Type, Fg, Vp, Qa, Prod;
        public string TypeText, FgText, VpText, QaText, ProdText;
        public double Ps, V, Dn;
        public string ProjectNo, Subject, PreparedBy, DateText;
        /// <summary>
        /// Table, Kat and Modul are plain fields, so nothing here keeps them in step with the
        /// inputs; they must be set again after any input changes.
        /// </summary>
        public int Table;
        public string Kat, Modul;

        /// <summary>
        /// Gives the size value that Classify takes as x: Dn when Type is "pipe", otherwise V. Only
        /// the field that matches the type needs to be filled.
        /// </summary>
        public double X
        {
            get { return Type == "pipe" ? Dn : V; }
        }
    }

    internal class DLine
    {
        public double X1, Y1, X2, Y2;
        public double LabelY; // pipes only
        public double LabelX; // pipes only
        public string Label;
        public int Side;      // pipes: -1 left / +1 right
    }

    internal class DRoman
    {
        public string R;
        public double X, Y;
    }

    internal class DiagramSpec
    {
        public int Table;
        public bool Dn;
        public double XMin, XMax, YMin, YMax;
        public string Title;
        public double ArtX, ArtY;
        /// <summary>
        /// Both lists start empty rather than null, so a spec can be filled with Add calls right
        /// after it is constructed.
        /// </summary>
        public System.Collections.Generic.List<DLine> Lines = new System.Collections.Generic.List<DLine>();
        public System.Collections.Generic.List<DRoman> Romans = new System.Collections.Generic.List<DRoman>();
    }
}
