using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace ValroLor
{
    public static partial class TrackTests
    {
        // What the documents window check (PartsListTests, then DocumentsWindowCheck.CheckWindow
        // on the timer) shares: the supplier folder, the long supplier name, what was seen and
        // what went wrong.
        private static string longName, sup;
        private static List<string> docInfo, docBad;
        private static int ticks;
        private static bool seen;
        private static Timer timer;

        // The rest of the timer check: the main window and the folder of the parts-list files.
        private sealed partial class DocumentsWindowCheck
        {
            public FormRef main;
            public string pl;
        }

        /// <summary>A piece of a pasted text with the range of the paste it came from (From..To, both inclusive).</summary>
        private sealed class PieceRange<TP, TFrom, TTo>
        {
            public TP P { get; private set; }
            public TFrom From { get; private set; }
            public TTo To { get; private set; }
            public PieceRange(TP p, TFrom from, TTo to) { P = p; From = from; To = to; }
        }

        /// <summary>
        /// Opens the main window off-screen on a test workspace under exeDir\tktest-data, runs the
        /// screen checks and the parts-list checks, and writes tktest.txt under exeDir. Returns 0 when
        /// every check passes and 1 otherwise; the report's first line is "ALL PASS" or "n FAIL".
        /// </summary>
        public static int Run(string exeDir)
        {
            o = new StringBuilder(); fails = 0;
            string dir = Path.Combine(exeDir, "tktest-data");
            string prev = ImsStore.Override;
            try
            {
                // Every store the window opens reads and writes under tktest-data, so the user's
                // workspace is never touched, and message boxes are only recorded.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
                ImsStore.Override = dir;
                Quiet.Forced = true;
                MainForm m = new MainForm(Path.Combine(Path.Combine(exeDir, "data"), "kk-cummins.pack"))
                    { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, -4000), ShowInTaskbar = false };
                try
                {
                    m.Show();
                    m.Activate();
                    Pump();
                    const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    // The window's own fields and methods, by name: a method called with fewer
                    // arguments than it takes gets null for the rest.
                    Func<string, object> get = n =>
                    {
                        FieldInfo f = typeof(MainForm).GetField(n, any);
                        if (f != null) return f.GetValue(m);
                        PropertyInfo p = typeof(MainForm).GetProperty(n, any);
                        if (p == null) throw new MissingMemberException("MainForm", n);
                        return p.GetValue(m, null);
                    };
                    Func<string, object[], object> call = (n, a) =>
                    {
                        MethodInfo mi = typeof(MainForm).GetMethods(any).Where(x => x.Name == n && x.GetParameters().Length >= a.Length)
                            .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
                        if (mi == null) throw new MissingMethodException("MainForm", n);
                        object[] args = new object[mi.GetParameters().Length];
                        Array.Copy(a, args, a.Length);
                        return mi.Invoke(m, args);
                    };
                    LayoutTests(m, get, call);
                    PartsListTests(m, get, call, dir);
                }
                finally { m.Close(); m.Dispose(); }
            }
            catch (Exception ex) { Ok(false, "unexpected error: " + (ex.InnerException ?? ex)); }
            finally { ImsStore.Override = prev; }
            o.Insert(0, (fails == 0 ? "ALL PASS" : fails + " FAIL") + "\r\n");
            File.WriteAllText(Path.Combine(exeDir, "tktest.txt"), o.ToString(), Encoding.UTF8);
            return fails == 0 ? 0 : 1;
        }

        static void Ok(bool c, string msg)
        {
            o.AppendLine((c ? "PASS " : "FAIL ") + msg);
            if (!c) fails++;
        }

        /// <summary>Lets the window handle what is queued: layout, paint, posted keys and work put off with BeginInvoke.</summary>
        static void Pump()
        {
            for (int i = 0; i < 4; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(15); }
            Application.DoEvents();
        }

        /// <summary>Where c sits in root's client area, whatever parents lie between; a page scrolled down gives negative tops.</summary>
        static Rectangle In(Control root, Control c)
        {
            return root.RectangleToClient(c.Parent.RectangleToScreen(c.Bounds));
        }

        /// <summary>
        /// The ink of a button: the pixels of its picture nearer its text colour than its face, inside
        /// a 4-pixel margin so the frame and the focus marks do not count.
        /// </summary>
        static int Ink(Button b)
        {
            using (Bitmap bmp = new Bitmap(b.Width, b.Height))
            {
                b.DrawToBitmap(bmp, new Rectangle(0, 0, b.Width, b.Height));
                Color fg = b.ForeColor, bg = b.BackColor;
                Func<Color, Color, int> dist = (p, q) => Math.Abs(p.R - q.R) + Math.Abs(p.G - q.G) + Math.Abs(p.B - q.B);
                int n = 0;
                for (int y = 4; y < b.Height - 4; y++)
                    for (int x = 4; x < b.Width - 4; x++)
                    {
                        Color p = bmp.GetPixel(x, y);
                        if (dist(p, fg) < dist(p, bg)) n++;
                    }
                return n;
            }
        }

        // A container number as it was mistyped or misread (SlipVariants), and as it was spaced or
        // cased (SpacingVariants).
        static IEnumerable<string> PastSlips(string box) { return new SlipVariants(-2) { givenBox = box }; }
        static IEnumerable<string> PastForms(string n) { return new SpacingVariants(-2) { givenNumber = n }; }
    }
}
