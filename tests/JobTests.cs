/*
 * One test per job of the program, through MainForm as Program.Main starts it (Theme.Init first),
 * on an X display (Xvfb). Private fields and handlers of MainForm are reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Garbenia.Ped.Tests
{
    /// <summary>
    /// Each test opens its own MainForm and drives it through its controls. Private fields are
    /// looked up by name, so renaming one in MainForm breaks these tests only at run time.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// These binding flags are broad enough to find private and static members by name.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Runs Theme.Init once, before any test of this class builds a form.
        /// </summary>
        static JobTests() { Theme.Init(); }

        /// <summary>
        /// Showing the form and pumping messages creates its window handles and processes queued
        /// messages before a test reads controls.
        /// </summary>
        static MainForm Open()
        {
            MainForm f = new MainForm();
            f.Show();
            Application.DoEvents();
            return f;
        }

        /// <summary>
        /// GetField returns null for an unknown name, so a misspelled field ends in a
        /// NullReferenceException rather than a failed assertion.
        /// </summary>
        static T Get<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, Any).GetValue(o);
        }

        static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, Any).Invoke(o, args);
        }

        /// <summary>
        /// Raises Click through the protected OnClick for controls such as Card and InfoIcon, then
        /// pumps messages so that work queued by the handler gets processed.
        /// </summary>
        static void Click(Control c)
        {
            typeof(Control).GetMethod("OnClick", Any).Invoke(c, new object[] { EventArgs.Empty });
            Application.DoEvents();
        }

        /// <summary>
        /// Checks every radio button whose Tag equals tag; an unknown tag leaves the group as it
        /// was.
        /// </summary>
        static void Pick(MainForm f, string group, string tag)
        {
            foreach (RadioButton r in Get<RadioButton[]>(f, group))
                if ((string)r.Tag == tag) r.Checked = true;
        }

        // Fills every input as a user would; size goes to V, or to DN for piping.
        static void Fill(MainForm f, string type, string fg, string vp, string qa, string prod, string ps, string size)
        {
            Pick(f, "rType", type);
            // A null group is left unpicked, as for fired equipment.
            if (fg != null) Pick(f, "rFg", fg);
            if (vp != null) Pick(f, "rVp", vp);
            Pick(f, "rQa", qa);
            Pick(f, "rProd", prod);
            Get<TextBox>(f, "tPs").Text = ps;
            // Size goes into tDn for piping and into tV for every other type.
            Get<TextBox>(f, type == "pipe" ? "tDn" : "tV").Text = size;
        }

        static string Text(MainForm f, string label) { return Get<Label>(f, label).Text; }

        /// <summary>
        /// Missing returns a List&lt;string&gt;; converting it to an array lets Assert.Equal
        /// compare it in order with array literals.
        /// </summary>
        static string[] Missing(MainForm f) { return ((List<string>)Call(f, "Missing")).ToArray(); }

        [Fact]
        public void Start_ShowsFormWithEmptyResult()
        {
            using (MainForm f = Open())
            {
                Assert.True(f.Visible);
                // Button text doubles an ampersand to show it literally, so the text is undoubled
                // before comparing.
                Assert.Equal("Category & Module", Get<Button>(f, "bCalc").Text.Replace("&&", "&"));
                // A dash marks an empty result.
                Assert.Equal("–", Text(f, "lKat"));
                Assert.Equal("–", Text(f, "lModul"));
                Assert.Equal("–", Text(f, "lDia"));
                Assert.Null(Get<DiagramView>(f, "diag").Spec);
                Assert.False(Get<Button>(f, "bPrint").Enabled);
            }
        }

        [Fact]
        public void Classify_ShowsCategoryModuleTableProvisionsAndDiagram()
        {
            using (MainForm f = Open())
            {
                // Table 1 with PS 10 and V 10 gives PS·V = 100, category II. lModul then shows the
                // text of Module("II", true, false) in RuleTests.
                Fill(f, "vessel", "fg1", "vpo", "qay", "s", "10", "10");
                Get<Button>(f, "bCalc").PerformClick();
                Assert.Equal("II", Text(f, "lKat"));
                Assert.Equal("D1 or E1", Text(f, "lModul"));
                Assert.Equal("1", Text(f, "lDia"));
                Assert.Equal("Table 1: " + Exceptions.Get(1), Text(f, "lExc"));
                DiagramView d = Get<DiagramView>(f, "diag");
                Assert.Equal(1, d.Spec.Table);
                // The diagram view carries the entered PS and V as its operating point.
                Assert.Equal(10, d.Ps);
                Assert.Equal(10, d.X);
                Assert.True(Get<Button>(f, "bPrint").Enabled);

                // Piping reads DN: PS·DN = 4000 in table 7 is category II.
                Fill(f, "pipe", "fg2", "vpo", "qan", "m", "20", "200");
                Get<Button>(f, "bCalc").PerformClick();
                Assert.Equal("II", Text(f, "lKat"));
                // A2 matches Module("II", false, true) in RuleTests.
                Assert.Equal("A2", Text(f, "lModul"));
                Assert.Equal("7", Text(f, "lDia"));
                // The same view instance now holds table 7's spec, with DN 200 as x.
                Assert.Equal(7, d.Spec.Table);
                Assert.Equal(200, d.X);
            }
        }

        [Fact]
        public void Validation_ListsWhatIsMissingOrInvalid()
        {
            using (MainForm f = Open())
            {
                // With nothing entered, all seven entries are listed in this order.
                Assert.Equal(new[] { "Equipment Type", "Fluid Group", "Fluid State", "Quality Assurance System",
                    "Production Type", "Max. Allowable Pressure (value > 0)", "Volume, V (value > 0)" },
                    Missing(f));
                // Fired equipment asks no fluid group or state.
                Fill(f, "fired", null, null, "qay", "s", "0", "5");
                // PS 0 fails the value > 0 rule while every other entry is valid.
                Assert.Equal(new[] { "Max. Allowable Pressure (value > 0)" }, Missing(f));
                // Text that is not a number gives the same message as zero.
                Get<TextBox>(f, "tPs").Text = "abc";
                Assert.Equal(new[] { "Max. Allowable Pressure (value > 0)" }, Missing(f));
                // Piping asks DN instead of V.
                Pick(f, "rType", "pipe");
                Pick(f, "rFg", "fg1");
                Pick(f, "rVp", "vpo");
                // With a valid PS, only the empty DN remains; V is no longer asked for.
                Get<TextBox>(f, "tPs").Text = "3";
                Assert.Equal(new[] { "Nominal Size, DN (value > 0)" }, Missing(f));
            }
        }

        [Fact]
        public void Clear_EmptiesFieldsAndDropsResult()
        {
            using (MainForm f = Open())
            {
                Fill(f, "vessel", "fg1", "vpo", "qay", "s", "10", "10");
                Get<TextBox>(f, "tProj").Text = "P-1";
                Get<Button>(f, "bCalc").PerformClick();
                Get<Button>(f, "bClear").PerformClick();
                foreach (string g in new[] { "rType", "rFg", "rVp", "rQa", "rProd" })
                    foreach (RadioButton r in Get<RadioButton[]>(f, g)) Assert.False(r.Checked);
                foreach (string t in new[] { "tPs", "tV", "tDn", "tProj", "tSubj", "tBy" })
                    Assert.Equal("", Get<TextBox>(f, t).Text);
                // After Clear no type is chosen, and tV is disabled.
                Assert.False(Get<TextBox>(f, "tV").Enabled);
                // The date box is reset to today's date in dd-MM-yyyy form.
                Assert.Equal(DateTime.Now.ToString("dd-MM-yyyy"), Get<TextBox>(f, "tDate").Text);
                Assert.Null(Get<Inputs>(f, "result"));
                Assert.Equal("–", Text(f, "lKat"));
                Assert.False(Get<Button>(f, "bPrint").Enabled);
            }
        }

        [Fact]
        public void Print_DrawsOnePageReport()
        {
            // The result outlives the form's disposal, so the report below is built from Inputs
            // alone.
            Inputs r;
            using (MainForm f = Open())
            {
                Fill(f, "vessel", "fg1", "vpo", "qay", "s", "10", "10");
                Get<Button>(f, "bCalc").PerformClick();
                r = Get<Inputs>(f, "result");
            }
            PrintDocument doc = Report.Create(r);
            // The preview controller renders each page into an image instead of sending it to a
            // printer.
            PreviewPrintController pc = new PreviewPrintController();
            doc.PrintController = pc;
            doc.Print();
            PreviewPageInfo[] pages = pc.GetPreviewPageInfo();
            Assert.Single(pages);
            int navy = 0, accent = 0;
            // Every second pixel in each direction is sampled, and only exact colour matches
            // count, so anti-aliased edges are left out.
            using (Bitmap b = new Bitmap(pages[0].Image))
                for (int y = 0; y < b.Height; y += 2)
                    for (int x = 0; x < b.Width; x += 2)
                    {
                        int c = b.GetPixel(x, y).ToArgb();
                        if (c == Theme.Navy.ToArgb()) navy++;
                        if (c == Theme.Accent.ToArgb()) accent++;
                    }
            // More than 1000 sampled navy pixels are taken as the header band.
            Assert.True(navy > 1000, "header band: " + navy);
            Assert.True(accent > 0, "operating point");
        }

        [Fact]
        public void SpecialProvisions_CardOpensListOfAllProvisions()
        {
            using (MainForm f = Open())
            {
                string text = null;
                // The delegate is queued before the click and runs once messages are pumped. It
                // reads the provisions window's text and closes that window so the test can go on.
                f.BeginInvoke(new MethodInvoker(delegate
                {
                    foreach (Form o in Application.OpenForms)
                        if (o is ExceptionsForm)
                        {
                            text = Find<RichTextBox>(o).Text;
                            o.Close();
                        }
                }));
                Click(Get<Card>(f, "cExc"));
                Assert.NotNull(text);
                // Each table number appears as a "Table t" heading, followed on the next line by
                // its provisions.
                foreach (int t in Exceptions.Tables)
                    Assert.Contains("Table " + t + "\n" + Exceptions.Get(t), text);
            }
        }

        /// <summary>
        /// Searches c's descendants depth first, in Controls order. It does not test c itself and
        /// returns null when nothing matches.
        /// </summary>
        static T Find<T>(Control c) where T : Control
        {
            foreach (Control ch in c.Controls)
            {
                T t = ch as T ?? Find<T>(ch);
                if (t != null) return t;
            }
            return null;
        }

        [Fact]
        public void Help_IconOpensPopupAndNextClickClosesIt()
        {
            using (MainForm f = Open())
            {
                // The first InfoIcon in control order is the one whose help text, checked below,
                // concerns the equipment type.
                InfoIcon ic = Find<InfoIcon>(f);
                Click(ic);
                InfoPopup p = Get<InfoPopup>(f, "popup");
                Assert.True(p.Visible);
                Assert.Equal("Select the type of pressure equipment to be classified.", Get<string>(p, "body"));
                // The next click on the icon: its button-down reaches the popup's message filter
                // first, then the click itself.
                Message m = Message.Create(ic.Handle, 0x201, IntPtr.Zero, IntPtr.Zero);
                // Handing the button-down message straight to the filter takes the place of a real
                // mouse press, which the test does not generate.
                p.PreFilterMessage(ref m);
                Application.DoEvents();
                Click(ic);
                // The click that follows the filtered message leaves the popup disposed and the
                // field cleared, rather than reopening it.
                Assert.True(p.IsDisposed);
                Assert.Null(Get<InfoPopup>(f, "popup"));
            }
        }

        [Fact]
        public void Close_ButtonClosesWindow()
        {
            // No using block: the Close button is what must dispose the form.
            MainForm f = Open();
            Get<Button>(f, "bClose").PerformClick();
            Assert.True(f.IsDisposed);
        }
    }
}
