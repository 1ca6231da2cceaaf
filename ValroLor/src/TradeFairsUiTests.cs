/*
 * Opens the main window off-screen on a freshly emptied scratch folder beside the program and
 * reaches its private fields and parameterless methods by reflection. It then brings up the
 * exhibitors page and runs ten passes, one per window size and language. Each pass walks every
 * visible control with a caption under that page, noting any that leave the area their parent
 * shows or scrolls to, or cannot fit their text, and any result column whose title differs from
 * its translated key. The store override and the current language are put back in finally blocks,
 * even after a throw.
 */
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
    /// <summary>
    /// The Trade Fairs exhibitors screen in the main window, shown off-screen on a scratch workspace:
    /// in the 5 languages and at 1180 x 760 and 1024 x 740, every button, tick box and one-line label
    /// is whole and lies inside the area its parent shows or scrolls to, and the results list carries
    /// the column titles of the language. Nothing is fetched from a network.
    /// </summary>
    public static class TradeFairsUiTests
    {
        /// <summary>Returns 0 only when every check passed; the report starts with "ALL PASS" or "n FAIL".</summary>
        public static int Run(string outputFile)
        {
            StringBuilder output = new StringBuilder();
            int checks = 0, failures = 0;
            // Every call counts toward the total, and false calls also count as failures; the
            // report header uses both numbers.
            Action<bool, string> check = (value, message) =>
            {
                checks++;
                if (!value) failures++;
                output.AppendLine((value ? "PASS " : "FAIL ") + message);
            };
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fairuitest-data");
            // Both are saved so that a later run in the same process does not keep the scratch
            // folder or the last language tried.
            string prev = ImsStore.Override;
            int lang = L.Cur;
            try
            {
                // Deleting first means nothing an earlier run left in the folder is read again.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
                ImsStore.Override = dir;
                Quiet.Forced = true;
                string pack = Path.Combine(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "data"), "kk-cummins.pack");
                MainForm m = new MainForm(pack) { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, -4000), ShowInTaskbar = false };
                try
                {
                    m.Show();
                    Pump();
                    const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    // A missing field makes GetField return null, so GetValue throws; the outer
                    // catch then reports it as one failure.
                    Func<string, object> get = n => typeof(MainForm).GetField(n, any).GetValue(m);
                    // Only a parameterless method is found; anything it throws comes back wrapped,
                    // and the outer catch reports the inner exception.
                    Action<string> call = n => typeof(MainForm).GetMethod(n, any, null, Type.EmptyTypes, null).Invoke(m, null);
                    // The exhibitors screen is there only under the tradefairs plan and the
                    // employee's read right; without them there is nothing to look at.
                    bool allowed = PlanAccess.Has("tradefairs") && EmployeeAccess.Has("tradefairs.read");
                    check(allowed, "the Trade Fairs exhibitors screen is open to this licence (plan 'tradefairs', right 'tradefairs.read')");
                    if (allowed)
                    {
                        TabControl mainTabs = (TabControl)get("mainTabs");
                        // The outer tab is selected before the inner one, so the exhibitors page
                        // is the one that gets shown and laid out.
                        mainTabs.SelectedTab = (TabPage)get("pgFairs");
                        ((TabControl)get("fairWorkspaceTabs")).SelectedTab = (TabPage)get("fairExhibitorsPage");
                        Pump();
                        TabPage page = (TabPage)get("fairExhibitorsPage");
                        ListView results = (ListView)get("fairResults");
                        string[] columns = (string[])get("fairColumns");
                        List<string> bad = new List<string>(), titles = new List<string>();
                        // Sizes form the outer loop and languages the inner one: two sizes times
                        // five languages gives ten passes.
                        foreach (Size size in new[] { new Size(1180, 760), new Size(1024, 740) })
                            for (int i = 0; i < 5; i++)
                            {
                                L.Cur = i;
                                call("ApplyLanguage");
                                // The language is applied before the size is set, and Pump runs
                                // after both, so the checks see the layout with the new captions
                                // at this size.
                                m.Size = size;
                                Pump();
                                string at = L.Codes[i] + "@" + size.Width + "x" + size.Height + " ";
                                foreach (Control c in All(page).Where(x => x.Visible && x.Text != ""))
                                {
                                    Control p = c.Parent;
                                    // A scrolled parent's DisplayRectangle covers what it can
                                    // scroll to. For example, client (0,0,400,300) and display
                                    // (0,-200,400,600) give a union spanning y = -200 to 400, so a
                                    // control with top -150 still counts as in reach.
                                    Rectangle area = Rectangle.Union(p.ClientRectangle, p.DisplayRectangle);
                                    if (!area.Contains(c.Bounds))
                                        bad.Add(at + Name(c) + " " + c.Bounds + " outside " + area);
                                    // This is the one-line width of the caption in the control's
                                    // own font.
                                    int need = TextRenderer.MeasureText(c.Text, c.Font).Width;
                                    // Buttons keep 4 px a side for their border; a one-line label
                                    // must hold its caption unless it cuts it with '...' on purpose.
                                    if (c is Button && need + 8 > c.Width
                                        || c is CheckBox && ((CheckBox)c).PreferredSize.Width > c.Width
                                        || c is Label && !((Label)c).AutoEllipsis && !((Label)c).AutoSize && c.Height < 2 * c.Font.Height
                                            && c.Text.IndexOf('\n') < 0 && need > c.Width)
                                        bad.Add(at + Name(c) + " needs " + need + " has " + c.Width);
                                }
                                // Each fairColumns entry is a key, and the list must show its
                                // translation. If the list has fewer columns than keys, the
                                // indexer throws and the whole run counts as an unexpected error.
                                for (int k = 0; k < columns.Length; k++)
                                    if (results.Columns[k].Text != L.T(columns[k]))
                                        titles.Add(at + "column " + k + " '" + results.Columns[k].Text + "'");
                            }
                        // Distinct removes repeated entries, so only distinct problems are listed
                        // in the message.
                        check(bad.Count == 0, "Trade Fairs exhibitors: buttons, tick boxes and labels whole and in reach at 1180 x 760 and 1024 x 740, 5 languages"
                            + (bad.Count > 0 ? ": " + string.Join(" | ", bad.Distinct().ToArray()) : ""));
                        check(titles.Count == 0, "Trade Fairs exhibitors: the results list titles its columns in the language shown"
                            + (titles.Count > 0 ? ": " + string.Join(" | ", titles.ToArray()) : ""));
                    }
                }
                finally { L.Cur = lang; m.Close(); m.Dispose(); }
            }
            catch (Exception ex) { check(false, "unexpected error: " + (ex.InnerException ?? ex)); }
            finally { ImsStore.Override = prev; L.Cur = lang; }
            // The header goes in front of the report after every check has run, so it can carry
            // the final counts.
            output.Insert(0, (failures == 0 ? "ALL PASS" : failures + " FAIL") + " — " + checks + " checks\r\n");
            File.WriteAllText(outputFile, output.ToString(), new UTF8Encoding(false));
            return failures == 0 ? 0 : 1;
        }

        /// <summary>
        /// Walks depth-first, yielding each control before any of its children, through every level
        /// of nesting.
        /// </summary>
        static IEnumerable<Control> All(Control c)
        {
            foreach (Control x in c.Controls)
            {
                yield return x;
                foreach (Control y in All(x)) yield return y;
            }
        }

        /// <summary>
        /// Controls without a Name are shown by their type name, with the caption added so they can
        /// be told apart.
        /// </summary>
        static string Name(Control c) { return (c.Name != "" ? c.Name : c.GetType().Name) + " '" + c.Text + "'"; }

        /// <summary>
        /// Four rounds of DoEvents with short sleeps, then one more, let queued layout, paint and
        /// deferred work run before the next measurement.
        /// </summary>
        static void Pump()
        {
            for (int i = 0; i < 4; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(15); }
            Application.DoEvents();
        }
    }
}
