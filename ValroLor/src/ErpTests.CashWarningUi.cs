/*
 * Drives the record-payment and cancel-reason forms off screen in each of five languages and
 * checks that their text fits. It seeds one customer with four open invoices and opens PayForm in
 * cash mode for two amounts. For each amount it measures the cash warning and the grid cells
 * against their controls. It then checks ReasonForm's question, a second customer's nine-item
 * grid, and the unallocated label with automatic allocation off. Layout failures are gathered into
 * warns and reported by a single Ok at the end, while the global language index L.Cur and the
 * acc.alloc.auto setting are restored in finally.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Reflection.Emit;
using System.Runtime.Serialization.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Data;
using System.Linq;

namespace ValroLor {
public static partial class ErpTests {
    /// <summary>
    /// root tells NewWorld where to build its test world, and font is the base font for every form
    /// except those of the fifth language.
    /// </summary>
    static void UiCashWarning(string root, Font font)
    {
        World w = NewWorld(root, "ui4");
        var c = Cust(w, "SARL Chantier");
        // 1) Four open invoices, two of them with the same number; the first one carries a site
        //    name that may only be shown on hover.
        Opening(w, c, "FAC 2025/131 BL 4471 (chantier Corso)", "2025-03-01", "2025-04-01", 1234567.89m);
        Opening(w, c, "FACTURE N° 2025/000123 DU 14/10", "2025-04-01", "2025-05-01", 2500000m);
        Opening(w, c, "FAC 2025/131 BL 4471", "2025-05-01", "2025-06-01", 1500000m);
        Opening(w, c, "FAC 2025/131 BL 4502", "2025-06-01", "2025-07-01", 1600000m);
        // warns collects every layout failure and fails the final check; hovers only records site
        // names that moved to a tooltip and is appended to the message.
        var warns = new List<string>();
        var hovers = new List<string>();
        // Saved so the finally block puts back the language that was current before the loops
        // switched it.
        int curSave = L.Cur;
        // Gives the height in pixels that text needs when word-wrapped at width wd; a zero height
        // in the proposed size leaves the height unbounded, and NoPrefix keeps an ampersand from
        // being read as a mnemonic.
        Func<string, Font, int, int> H = (t, f, wd) =>
            TextRenderer.MeasureText(t, f, new Size(wd, 0),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
        try {
            for (int li = 0; li < 5; li++) {
                L.Cur = li;
                string code = L.Codes[li];
                // The fifth language is drawn in Microsoft YaHei at 9 points when that family is
                // installed, otherwise in the base font.
                Font lf = li == 4 && FontFamily.Families.Any(ff => ff.Name == "Microsoft YaHei")
                    ? new Font("Microsoft YaHei", 9f) : font;
                // Two cash amounts: one settles the first two invoices, the other all four.
                // The warning has to name them and stay whole above the OK button.
                foreach (string amount in new[] { "3 734 567,89", "6 834 567,89" }) {
                // Placed at -4000,-4000 so the form gets a real layout without appearing on
                // screen; DoEvents after Show lets pending layout and events run before any size
                // is read.
                var f = new PayForm(w.Ims, w.Erp, c.Id, lf)
                    { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, -4000),
                      ShowInTaskbar = false };
                try {
                    f.Show();
                    Application.DoEvents();
                    ((ComboBox)typeof(PayForm).GetField("mode", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f))
                        .SelectedIndex = Array.IndexOf(ErpStore.PayModes, "CASH");
                    // Cash mode is chosen through the private mode combo before the amount is set,
                    // so the warning checked below is the one shown for cash.
                    f.SetAmount(amount);
                    Application.DoEvents();
                    var warn = f.WarnLabel;
                    var lErr = (System.Windows.Forms.Label)typeof(PayForm).GetField("lErr", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                    var btn = f.Controls.OfType<Button>().First(b => b.Text == "OK");
                    string tipWarn = ((ToolTip)typeof(PayForm).GetField("tip", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f)).GetToolTip(warn);
                    // Despite its name, needW is the height the warning text needs when wrapped at
                    // the label's current width.
                    int needW = H(warn.Text, warn.Font, warn.Width);
                    // The expected warning lists the invoice references in order: 3 734 567,89 = 1
                    // 234 567,89 + 2 500 000 covers the first two, while 6 834 567,89 adds 1 500
                    // 000 and 1 600 000 to cover all four.
                    string expect = L.F("erpCashWarn",
                        string.Join(", ", (amount.StartsWith("3")
                            ? new[] { "FAC 2025/131 BL 4471 (chantier Corso)", "FACTURE N° 2025/000123 DU 14/10" }
                            : new[] { "FAC 2025/131 BL 4471 (chantier Corso)", "FACTURE N° 2025/000123 DU 14/10", "FAC 2025/131 BL 4471", "FAC 2025/131 BL 4502" }).ToArray()));
                    // For the larger amount the label may hold a shortened text as long as the
                    // tooltip holds the full note; the smaller amount must show it in full, and
                    // the window must be tall enough to show the whole OK button.
                    bool okK = warn.Text != "" && needW <= warn.Height && warn.Bottom <= btn.Top
                        && warn.Bottom <= lErr.Top
                        // The full note may sit on the hover tip, but only for the larger amount.
                        && (warn.Text == expect || tipWarn == expect)
                        && (!amount.StartsWith("3") || warn.Text == expect)
                        && f.ClientSize.Height >= btn.Bottom;
                    if (!okK) warns.Add(code + " " + amount + ": warning " + warn.Width + "x" + warn.Height
                        + " needs " + needW + " (bottom " + warn.Bottom + ", OK " + btn.Top + ", error "
                        + lErr.Top + ") '" + warn.Text + "'");
                    // Every cell of columns 1 to 5 has to fit its column, measured in the table's font.
                    var gridq = f.Grid;
                    // The sum of all column widths is compared with the grid's client width below
                    // to detect overflow.
                    int tw = gridq.Columns.Cast<DataGridViewColumn>().Sum(x => x.Width);
                    foreach (DataGridViewRow r in gridq.Rows)
                        for (int c2 = 1; c2 <= 5; c2++) {
                            string v = Convert.ToString(r.Cells[c2].Value);
                            var sz = TextRenderer.MeasureText(v, gridq.Font);
                            // A cell counts as fitting only with 6 pixels to spare beyond its
                            // measured text width.
                            bool fits = sz.Width + 6 <= gridq.Columns[c2].Width;
                            // « (chantier Corso) » may be longer than the reference's column: it is
                            // then only shown on hover.
                            if (!fits && v.EndsWith("(chantier Corso)")) {
                                // The overflow is recorded from the smaller amount only, so each
                                // language lists it once instead of once per amount.
                                if (amount.StartsWith("3")) hovers.Add(code + " '" + v + "' on hover");
                            } else if (!fits)
                                warns.Add(code + " '" + v + "' " + gridq.Columns[c2].Width + " ["
                                    + string.Join(",", gridq.Columns.Cast<DataGridViewColumn>().Select(x => x.Width.ToString()).ToArray())
                                    + " of " + gridq.ClientSize.Width + " font " + gridq.Font.Name + " " + gridq.Font.Size + "]");
                        }
                    // No sideways scroll bar: the columns fit the table's width.
                    if (tw > gridq.ClientSize.Width || HScroll(gridq))
                        warns.Add(code + " columns " + tw + " of " + gridq.ClientSize.Width + ": sideways scroll bar");
                } finally { if (f != null) f.Dispose(); }
                }
                // 2) Cancelling a payment line asks for a reason: the question names a long line
                //    and has to show whole above the reason box, inside the window.
                string ln = L.F("erpLblPayment", PayForm.PayModeText("EFFET")) + " VIR BNA 0001234567 du 12/10"
                    + " (chantier Corso, Hydra) " + (1234567.89m).ToString("#,##0.00", CultureInfo.CurrentCulture) + " DA";
                // The question text combines an EFFET payment label, a bank reference, a site name
                // and an amount formatted in the current culture.
                var ask = new ReasonForm(L.F("erpAskVoid", ln), lf)
                    { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, -4000),
                      ShowInTaskbar = false };
                try {
                    ask.Show();
                    Application.DoEvents();
                    var q = ask.Question;
                    int needQ = H(q.Text, q.Font, q.Width);
                    // These are the rightmost and lowest edges over all controls; both must lie
                    // inside the client area, and the text box must start below the question.
                    int cMaxRb = ask.Controls.Cast<Control>().Max(x => x.Right);
                    int cMaxBb = ask.Controls.Cast<Control>().Max(x => x.Bottom);
                    var box = ask.Controls.OfType<TextBox>().First();
                    if (!(needQ <= q.Height && needQ > 16 && box.Top >= q.Bottom && cMaxRb <= ask.ClientSize.Width && cMaxBb <= ask.ClientSize.Height))
                        warns.Add(code + " reason: question " + q.Width + "x" + q.Height + " needs " + needQ + ", box at " + box.Top);
                } finally { if (ask != null) ask.Dispose(); }
            }
            // 3) Nine open items: the table scrolls vertically, never sideways, and the
            //    references stay whole.
            var w2 = Cust(w, "SARL Beaucoup");
            // References run from BL 4500 to BL 4508, dated the first of months 01 to 09, with due
            // dates on the 15th and amounts from 1000 to 1008.
            for (int i = 0; i < 9; i++)
                Opening(w, w2, "FAC 2025/131 BL 45" + i.ToString("00", IC),
                    "2025-0" + (i + 1) + "-01", "2025-0" + (i + 1) + "-15", 1000m + i);
            for (int li = 0; li < 5; li++) {
                L.Cur = li;
                var f = new PayForm(w.Ims, w.Erp, w2.Id, font)
                    { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, -4000),
                      ShowInTaskbar = false };
                try {
                    f.Show();
                    Application.DoEvents();
                    var g = f.Grid;
                    // DataGridView exposes its vertical scroll bar only through the non-public
                    // VerticalScrollBar property; with nine rows it must be visible.
                    bool vert = ((ScrollBar)typeof(DataGridView).GetProperty("VerticalScrollBar", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(g, null)).Visible;
                    bool refWhole = g.Rows.Cast<DataGridViewRow>().All(r =>
                        TextRenderer.MeasureText(Convert.ToString(r.Cells[1].Value), g.Font).Width + 6 <= g.Columns[1].Width);
                    if (!vert || HScroll(g) || !refWhole)
                        warns.Add(L.Codes[li] + " 9 open items: vertical " + vert + ", sideways " + HScroll(g)
                            + ", references whole " + refWhole);
                } finally { if (f != null) f.Dispose(); }
            }
            // With automatic allocation off, the unallocated label shows what the amount
            // received leaves over the open items.
            L.Cur = 1;
            // Turns automatic allocation off for the run on the first customer; finally removes
            // the setting again if anything throws.
            w.Ims.Settings["acc.alloc.auto"] = "off";
            string unalloc;
            using (var f = new PayForm(w.Ims, w.Erp, c.Id, font) { StartPosition = FormStartPosition.Manual,
                      Location = new Point(-4000, -4000), ShowInTaskbar = false }) {
                f.Show();
                Application.DoEvents();
                // Paying 7 000 000 against the four invoices, which total 6 834 567,89, leaves 165
                // 432,11, the value the label must show.
                f.SetAmount("7 000 000");
                unalloc = ((System.Windows.Forms.Label)typeof(PayForm).GetField("lUnalloc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f)).Text;
            }
            w.Ims.Settings.Remove("acc.alloc.auto");
            // The label must equal the erpUnallocOff text and must not contain the word
            // automatiquement.
            Ok(unalloc == L.F("erpUnallocOff", (165432.11m).ToString("#,##0.00", CultureInfo.CurrentCulture))
                && !unalloc.Contains("automatiquement"), "ui: Record payment, acc.alloc.auto = off: '" + unalloc + "'");
        } finally { L.Cur = curSave; w.Ims.Settings.Remove("acc.alloc.auto"); }
        // A single assertion covers every layout check and passes only when warns is empty; hovers
        // only adds detail to the message.
        Ok(warns.Count == 0, "ui: Record payment - the cash warning for 2 and 4 invoices above 1,000,000 DA whole above the OK row (the first one named, the rest on hover, when 4 need more than 3 lines); « FAC 2025/131 BL 4471 », « ... BL 4502 », « FACTURE N° 2025/000123 DU 14/10 », dates and amounts whole"
            + (hovers.Count > 0 ? " (" + string.Join(", ", hovers.Distinct().ToArray()) + ")" : "")
            + "; Cancel this line asks with the line whole, 5 languages"
            + (warns.Count > 0 ? ": " + string.Join(" | ", warns.ToArray()) : ""));
    }
}
}
