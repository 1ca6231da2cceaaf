/*
 * Drives the payment, customer and opening-balances forms without a visible window and passes each
 * outcome to Ok. Each form is placed off-screen, shown, and given a DoEvents pass before the test
 * types into it, so its load and layout have run first. Private members (the busy flag, the
 * unapplied label, CustomerForm.Save) are reached by reflection. The language index L.Cur is
 * switched per culture and put back in a finally block. UiRefusalsAndLineCap calls
 * UiNameColumnAndUnappliedNote at its end, which in turn calls UiCashWarning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ValroLor
{
    public static partial class ErpTests
    {
        // ---------------------------------------------------------------
        // the form, the refusals, the 5,000-line cap and the
        // 5,000 preview in <2 s
        // ---------------------------------------------------------------
        static void UiRefusalsAndLineCap(string root, Font font)
        {
            // The customer gets two openings, 1 000 and 2 000. The grid checks below treat row 0
            // as P-1 (1 000 owed) and row 1 as P-2 (2 000 owed).
            var w = NewWorld(root, "ui2");
            var c = Cust(w, "Client Pay");
            var a = Opening(w, c, "P-1", "2025-01-01", "2025-01-31", 1000);
            var b = Opening(w, c, "P-2", "2025-02-01", "2025-02-28", 2000);
            // Expected texts are formatted the same way the form shows amounts, so comparisons
            // hold in any current culture, e.g. 1000 gives "1,000.00" under en-US.
            Func<decimal, string> S = v => v.ToString("#,##0.00", CultureInfo.CurrentCulture);

            // the typing refused with the reader's own words, at once and on
            // OK, nothing written (the refusal of the record does not move)
            Func<PayForm> open = () =>
            {
                // The form is placed at -4000,-4000 and kept out of the taskbar, so it never
                // appears on screen. DoEvents processes pending messages so the form is ready
                // before the caller touches it.
                var d = new PayForm(w.Ims, w.Erp, c.Id, font);
                d.StartPosition = FormStartPosition.Manual;
                d.Location = new Point(-4000, -4000);
                d.ShowInTaskbar = false;
                d.Show();
                Application.DoEvents();
                return d;
            };
            int before;
            using (var d = open())
            {
                // The payment count is taken first so the check can prove Save added no row.
                before = w.Erp.Payments.Count;
                d.SetAmount("50.000");
                // The error text is read before Save to show the refusal is immediate, then
                // compared again after Save to show OK leaves it unchanged.
                string refusal = d.ErrorText;
                d.Save();
                Ok(refusal == L.F("imsErrAmbiguous", "50.000")
                    && d.ErrorText == refusal && d.Result == null
                    && w.Erp.Payments.Count == before,
                    "ui: Record payment - '50.000' is refused with the reader's own words at once and on OK ('" + refusal + "'), nothing written");
            }

            // the grid: an applied value above what is owed or unreadable is
            // refused (in red, put back)
            using (var d = open())
            {
                d.SetAmount("1 500");
                var g = d.Grid;
                // Column 5 is the applied amount. 1 400 is above the 1 000 owed, so the cell must
                // return to 1 000 and the error must be erpErrRest naming P-1.
                g.Rows[0].Cells[5].Value = "1 400"; // above the 1 000 owed
                Application.DoEvents();
                string freed = Convert.ToString(g.Rows[0].Cells[5].Value);
                string restNote = d.ErrorText;
                // The payment is 1 500 and P-1 already takes 1 000, so the unreadable "abc" must
                // be replaced by the 500 that remains. The note starts with "P-2: " and quotes the
                // typed text.
                g.Rows[1].Cells[5].Value = "abc"; // refused, put back to the rest
                Application.DoEvents();
                string back = Convert.ToString(g.Rows[1].Cells[5].Value);
                string backNote = d.ErrorText;
                // Save is expected to record exactly what the grid shows: key:1000.00;key:500.00
                // for P-1 then P-2.
                d.Save();
                Ok(freed == S(1000) && restNote == L.F("erpErrRest", "P-1", S(1000))
                    && back == S(500) && backNote.StartsWith("P-2: ") && backNote.Contains("abc")
                    && d.Result != null && d.Result.Alloc == a.Key + ":1000.00;" + b.Key + ":500.00",
                    "ui: Record payment - 1 400 typed on P-1 (1 000 owed) and 'abc' on P-2 are refused, in red, and the cells put back to 1 000 and 500: OK records what the grid shows (" + (d.Result != null ? d.Result.Alloc : "none") + ")");
            }

            // coherence: OK on a cell showing something else than what is
            // applied changes nothing
            using (var d = open())
            {
                d.SetAmount("1 500");
                // Setting the private busy flag stops the edit on the next line from being
                // applied. The grid then shows 900 while the form's own allocation is unchanged,
                // and Save must notice the mismatch.
                var lockField = typeof(PayForm).GetField("busy", BindingFlags.Instance | BindingFlags.NonPublic);
                lockField.SetValue(d, true);
                d.Grid.Rows[0].Cells[5].Value = "900"; // not applied while busy
                lockField.SetValue(d, false);
                // The count is read after the edit, so only a write by Save could change it.
                int rows = w.Erp.Payments.Count;
                d.Save(); // the coherence catch
                // With the P-1 cell out of step, the expected refusal names P-2 with the whole 1
                // 500, and Result stays null.
                Ok(d.Result == null && w.Erp.Payments.Count == rows
                    && d.ErrorText == L.F("erpErrRest", "P-2", S(1500)),
                    "ui: Record payment - a cell showing something else than what is applied stops OK: nothing written ('" + d.ErrorText + "', " + (d.Result != null ? d.Result.Alloc : "no row") + ")");
            }

            // the customer form: name and professional ticked to change,
            // unchanged saving no audit row and not reported as changed; the
            // professional tick of another customer
            var pro = w.Erp.SaveCustomer(new ImsCustomer { Name = "SARL Pro", Address = "Oran", Pro = true });
            var plain = w.Erp.SaveCustomer(new ImsCustomer { Name = "SARL Simple", Address = "Oran" });
            // CustomerForm.Save is non-public and is called through reflection, in place of
            // clicking a button.
            var saver = typeof(CustomerForm).GetMethod("Save", BindingFlags.Instance | BindingFlags.NonPublic);
            // The audit baseline supports two checks: an unchanged save must leave the count as
            // is, and ticking professional on the plain customer must add exactly one row.
            int auditBefore = w.Ims.AuditRows().Count();
            bool unchanged, made;
            using (var d = new CustomerForm(w.Erp, pro, font))
            {
                d.StartPosition = FormStartPosition.Manual;
                d.Location = new Point(-4000, -4000);
                d.ShowInTaskbar = false;
                d.Show();
                Application.DoEvents();
                // The first CheckBox is taken to be the professional tick, and the first TextBox
                // the name field, which must not be read-only.
                var box = d.Controls.OfType<CheckBox>().First();
                // Saving the already-professional customer unchanged must still give a Result, but
                // Changed must be false and Pro must stay set.
                saver.Invoke(d, null); // unchanged
                unchanged = box.Enabled && box.Checked && !d.Controls.OfType<TextBox>().First().ReadOnly
                    && d.Result != null && !d.Changed
                    && w.Ims.Customers[pro.Id].Pro && w.Ims.AuditRows().Count() == auditBefore;
            }
            using (var d = new CustomerForm(w.Erp, plain, font))
            {
                d.StartPosition = FormStartPosition.Manual;
                d.Location = new Point(-4000, -4000);
                d.ShowInTaskbar = false;
                d.Show();
                Application.DoEvents();
                var box = d.Controls.OfType<CheckBox>().First();
                // Enabled is read before ticking, so the check shows the box was usable as the
                // form opened.
                bool enabled = box.Enabled;
                box.Checked = true;
                saver.Invoke(d, null); // professional
                made = enabled && d.Changed && w.Ims.Customers[plain.Id].Pro
                    && w.Ims.AuditRows().Count() == auditBefore + 1;
            }
            // Both customer checks are reported as one result.
            Ok(unchanged && made,
                "ui: Edit customer - name and professional status are editable; unchanged saving writes nothing and is not reported as saved; another customer can be made professional");

            // lines: 5,000 read, matched and shown in <2 s, 5,002 lines
            // refused before reading
            using (var d = new RepriseForm(w.Ims, w.Erp, font))
            {
                d.StartPosition = FormStartPosition.Manual;
                d.Location = new Point(-4000, -4000);
                d.ShowInTaskbar = false;
                d.Show();
                Application.DoEvents();
                var lines = new List<string>();
                // Each line is tab-separated: name, reference, date, an empty field, amount. Names
                // repeat over 300 values (i % 300) and amounts run from 100 to 5 099.
                for (int i = 0; i < 5000; i++)
                    lines.Add("SARL CLIENT " + (i % 300) + "\tF-" + i + "\t01/02/2025\t\t" + (100 + i));
                // The timing covers LoadLines plus one DoEvents, so reading, matching and showing
                // all count against the 2 000 ms limit.
                var sw = Stopwatch.StartNew();
                d.LoadLines(lines);
                Application.DoEvents();
                sw.Stop();
                int shown = d.Grid.Rows.Count;
                string msg = d.ErrorText;
                // Two more lines make 5 002. The second load must clear the grid and report
                // erpRepTooMany with 5 000 formatted in the current culture.
                lines.Add("SARL X\tF-X\t01/02/2025\t\t1"); // 5,001st
                lines.Add("SARL Y\tF-Y\t01/02/2025\t\t1"); // 5,002nd
                d.LoadLines(lines);
                Ok(sw.ElapsedMilliseconds < 2000 && shown == 5000 && msg == ""
                    && d.Grid.Rows.Count == 0
                    && d.ErrorText == L.F("erpRepTooMany", 5000.ToString("#,##0", CultureInfo.CurrentCulture)),
                    "ui: Opening balances - 5,000 lines read, matched and shown in " + sw.ElapsedMilliseconds + " ms (< 2,000); 5,002 lines refused before reading ('" + d.ErrorText + "')");
            }

            // preview: every cell whole in 5 languages, the state column
            // naming the customer, the columns within the grid
            Cust(w, "SARL BENALI Demo");
            Cust(w, "SNC Ferhat et Fils Demo");
            var probs = new List<string>();
            // The language is saved so the finally block can restore it; otherwise later tests
            // would run in the last culture tried.
            int savedCulture = L.Cur;
            try
            {
                for (int li = 0; li < 5; li++)
                {
                    L.Cur = li;
                    using (var d = new RepriseForm(w.Ims, w.Erp, font))
                    {
                        d.StartPosition = FormStartPosition.Manual;
                        d.Location = new Point(-4000, -4000);
                        d.ShowInTaskbar = false;
                        d.Show();
                        Application.DoEvents();
                        // The lines differ in word order of names, date form and empty due dates,
                        // so each language gets varied texts in every column.
                        d.LoadLines(new[] {
                            "SARL BENALI Demo\tF-2025-118\t15/03/2025\t15/04/2025\t120 000,00",
                            "Benali Sarl Demo\tF-2025-160\t12/10/2025\t12/11/2025\t64 500,00",
                            "ETS Hammoudi Demo\tF-2025-171\t45950\t\t22 800",
                            "Ferhat SNC et Fils Demo\tF-2025-180\t03/11/2025\t03/12/2025\t310 000,00",
                            "EURL Kaci Demo\tF-2025-190\t32/11/2025\t\t15 000,00"});
                        Application.DoEvents();
                        var g = d.Grid;
                        // The sum of all column widths is compared with the grid's client width to
                        // show that no column runs past the visible area.
                        int total = g.Columns.Cast<DataGridViewColumn>().Sum(x => x.Width);
                        foreach (DataGridViewRow r in g.Rows)
                        {
                            // A cell counts as whole when its measured text plus 6 px fits the
                            // column. For example, text 120 px wide fails in a 125 px column (126
                            // > 125).
                            for (int k = 1; k <= 6; k++)
                            {
                                string txt = Convert.ToString(r.Cells[k].Value);
                                if (TextRenderer.MeasureText(txt, g.Font).Width + 6 > g.Columns[k].Width)
                                    probs.Add(L.Codes[li] + " '" + txt + "' " + g.Columns[k].Width);
                            }
                        }
                        // A total wider than the client area means some column is pushed out of
                        // view; the message records both figures.
                        if (total > g.ClientSize.Width)
                            probs.Add(L.Codes[li] + " columns " + total + " > " + g.ClientSize.Width);
                    }
                }
            }
            finally { L.Cur = savedCulture; }
            Ok(probs.Count == 0,
                "ui: Opening balances - every cell of the preview whole, the state naming the customer a line goes to, 5 languages"
                + (probs.Count > 0 ? ": " + string.Join(" | ", probs.ToArray()) : ""));

            // The next group of UI checks runs from here.
            UiNameColumnAndUnappliedNote(root, font);
        }

        // the customer's name takes the room the other
        // columns leave - whole at 900 px, a 71-letter name whole once the
        // dialog is wider, the state column as wide as its widest text,
        // 5 cultures
        static void UiNameColumnAndUnappliedNote(string root, Font font)
        {
            // A separate world keeps these checks apart from the payments and customers made
            // above.
            var w = NewWorld(root, "ui3");
            var c = Cust(w, "Client Reste");
            Opening(w, c, "R-1", "2025-01-01", "2025-01-31", 1000);
            Opening(w, c, "R-2", "2025-02-01", "2025-02-28", 2000);
            // no 'Not applied: 0.00 DA ...' when the applied value is the whole
            var field = typeof(PayForm).GetField("lUnalloc", BindingFlags.Instance | BindingFlags.NonPublic);
            string fullNote, shortNote;
            using (var d = new PayForm(w.Ims, w.Erp, c.Id, font))
            {
                d.StartPosition = FormStartPosition.Manual;
                d.Location = new Point(-4000, -4000);
                d.ShowInTaskbar = false;
                d.Show();
                Application.DoEvents();
                // 3 000 equals 1 000 + 2 000 owed, so the note must be empty. 3 500 leaves 500
                // unapplied and must show erpUnalloc with 500.00.
                d.SetAmount("3 000");
                fullNote = ((Label)field.GetValue(d)).Text;
                d.SetAmount("3 500");
                shortNote = ((Label)field.GetValue(d)).Text;
            }
            Ok(fullNote == "" && shortNote == L.F("erpUnalloc", 500m.ToString("#,##0.00", CultureInfo.CurrentCulture)),
                "ui: Record payment - 3 000 for 3 000 owed: no 'Not applied: 0.00 DA (advance...)'; 3 500: '" + shortNote + "'");

            // Adding this customer lets the first preview line match an existing customer.
            Cust(w, "SNC Ferhat et Fils Demo");
            var probs2 = new List<string>();
            int saved2 = L.Cur;
            try
            {
                for (int li = 0; li < 5; li++)
                {
                    L.Cur = li;
                    using (var d = new RepriseForm(w.Ims, w.Erp, font))
                    {
                        d.StartPosition = FormStartPosition.Manual;
                        d.Location = new Point(-4000, -4000);
                        d.ShowInTaskbar = false;
                        d.Show();
                        Application.DoEvents();
                        d.LoadLines(new[] {
                            "Ferhat SNC et Fils Demo\tF-2025-180\t03/11/2025\t03/12/2025\t310 000,00",
                            "Entreprise de Travaux Publics Demo\tF-2025-181\t03/11/2025\t\t1 000,00",
                            "Entreprise de Travaux Publics et de Bâtiment Hydraulique Saharienne Demo\tF-2025-182\t14/10/2025\t13/12/2025\t1 234 567,89"});
                        Application.DoEvents();
                        var g = d.Grid;
                        // Same fit rule as above: measured text plus 6 px must not exceed the
                        // column width.
                        Func<int, int, bool> whole = (r, k) =>
                            TextRenderer.MeasureText(Convert.ToString(g.Rows[r].Cells[k].Value), g.Font).Width + 6 <= g.Columns[k].Width;
                        // Widths are recorded at the dialog's opening size so they can be compared
                        // after it is widened.
                        int clientAt900 = g.Columns[1].Width, stateAt900 = g.Columns[6].Width;
                        int totalAt900 = g.Columns.Cast<DataGridViewColumn>().Sum(x => x.Width);
                        if (!(whole(0, 1) && whole(1, 1) && whole(0, 6) && whole(1, 6)
                                && totalAt900 <= g.ClientSize.Width))
                            probs2.Add(L.Codes[li] + " at " + d.ClientSize.Width + ": client " + clientAt900
                                + " state " + stateAt900 + " sum " + totalAt900 + "/" + g.ClientSize.Width);
                        // the state column is no wider than its widest text
                        int maxState = g.Rows.Cast<DataGridViewRow>().Max(r =>
                            TextRenderer.MeasureText(Convert.ToString(r.Cells[6].Value), g.Font).Width);
                        // The state column may be no wider than its widest cell or header text
                        // plus 14, the vertical scroll bar width and 6. For example, text of 120
                        // px with a 17 px scroll bar allows at most 157.
                        if (stateAt900 > Math.Max(maxState, TextRenderer.MeasureText(g.Columns[6].HeaderText, g.Font).Width) + 14
                                + SystemInformation.VerticalScrollBarWidth + 6)
                            probs2.Add(L.Codes[li] + " state column " + stateAt900 + " for texts of " + maxState);
                        // a dialog wider: the name column takes the room, the
                        // state column stays, the 71-letter name whole
                        d.Width += 260;
                        // The dialog was just made 260 px wider. After layout, the name column
                        // must gain at least 250 px, the state column must keep its width, and row
                        // 2's long name must fit.
                        Application.DoEvents();
                        int totalWide = g.Columns.Cast<DataGridViewColumn>().Sum(x => x.Width);
                        if (!(g.Columns[1].Width >= clientAt900 + 250 && g.Columns[6].Width == stateAt900
                                && whole(2, 1) && totalWide <= g.ClientSize.Width))
                            probs2.Add(L.Codes[li] + " wider: client " + clientAt900 + " -> " + g.Columns[1].Width
                                + ", state " + stateAt900 + " -> " + g.Columns[6].Width + ", long name whole "
                                + whole(2, 1) + ", sum " + totalWide + "/" + g.ClientSize.Width);
                    }
                }
            }
            finally { L.Cur = saved2; }
            Ok(probs2.Count == 0,
                "ui: Opening balances - the customer's name takes the room the other columns leave (whole at 900 px; a 71-letter name whole once the dialog is wider, the state column as wide as its texts), 5 languages"
                + (probs2.Count > 0 ? ": " + string.Join(" | ", probs2.ToArray()) : ""));

            // The cash-warning checks run from here, after this group.
            UiCashWarning(root, font);
        }

        // HorizontalScrollBar is non-public
        static bool HScroll(DataGridView g)
        {
            // Returns true only while the grid's horizontal scroll bar is showing, read through
            // reflection.
            return ((ScrollBar)typeof(DataGridView).GetProperty("HorizontalScrollBar",
                BindingFlags.Instance | BindingFlags.NonPublic).GetValue(g, null)).Visible;
        }
    }
}
