/*
 * Tests that check customer-account wording and payment allocation, the translated text tables,
 * how a company folder from an earlier build loads, and the Accounting dialogs. Most tests build a
 * fresh World under root with NewWorld, seed it with Cust, Opening and RecordPayment, read the
 * result back through Acct, Accounts or the dialog itself, and record each check through Ok with a
 * message that quotes the actual text. Tests that change L.Cur or the thread culture restore them
 * in a finally block, so later tests run in the language they started with. Dialogs are shown at
 * -4000,-4000 with no taskbar entry so they run off-screen, and each one is disposed in finally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace ValroLor
{
    public static partial class ErpTests
    {
        /// <summary>With automatic allocation off, a payment stays unapplied beside the overdue debt, and the line and the question say both.</summary>
        private static void AutoOff(string root)
        {
            World w = NewWorld(root, "autooff");
            ImsCustomer c = Cust(w, "Client Auto");
            // Setting this key to "off" turns automatic allocation off. Removing it later at 37
            // brings allocation back (on.AutoAlloc is expected true), so a missing key counts as
            // on.
            w.Ims.Settings["acc.alloc.auto"] = "off";
            // Amounts are formatted with the current culture, as the texts under test are, so the
            // expected strings match whatever culture the tests run in.
            Func<decimal, string> m = v => v.ToString("#,##0.00", CultureInfo.CurrentCulture);
            // Invoiced 60 days ago and due 30 days ago, so the oldest overdue age is 30. The row
            // is kept so its remaining amount can be checked once allocation is on.
            PayRow debt = Opening(w, c, "A-1", Day(-60), Day(-30), 10000);
            // Paying exactly 10 000 today makes the balance 0. With allocation off, nothing is
            // applied, so the full 10 000 stays overdue and 10 000 stays unapplied.
            w.Erp.RecordPayment(c.Id, Day(0), "VIREMENT", 10000, "", "", "", null, "");
            AccountState a = Acct(w, c, 0);
            // While the opening-balance step is not marked done, both the line and the question
            // end with this tag. After SetRepriseDone(true) at 32, the expected line has no tag.
            string untag = " " + L.T("erpNoRepriseTag");
            // The "Even" text keys are the ones expected when the balance is zero but an overdue
            // debt and an unapplied payment sit side by side.
            bool red = a.Balance == 0 && a.Overdue == 10000 && a.OldestDays == 30 && a.Unapplied == 10000
                && a.Tone == "red" && !a.AutoAlloc
                && a.Line == L.F("erpOverdueUnallocEven", L.T("erpUpToDate"), m(10000), 30, m(10000)) + untag
                && Accounts.Question(a) == L.F("erpAskOverdueUnallocEven", m(10000), 30, m(10000)) + untag;
            w.Erp.SetRepriseDone(true);                 // responsible, and it has already answered
            AccountState tagged = Acct(w, c, 0);
            // and now also owing: 5 000 more invoiced 60 days ago, due 30 days ago
            Opening(w, c, "A-2", Day(-60), Day(-30), 5000);
            // With A-2 added: 15 000 invoiced minus 10 000 received gives a balance of 5 000. All
            // 15 000 is overdue and 10 000 is still unapplied, so the plain erpOverdueUnalloc text
            // is expected.
            AccountState owe = Acct(w, c, 0);
            w.Ims.Settings.Remove("acc.alloc.auto");
            // With allocation back on, the 10 000 is expected to clear A-1 (Rest 0). That leaves 5
            // 000 owed and overdue, nothing unapplied, and the erpOwesOverdue text.
            AccountState on = Acct(w, c, 0);
            Ok(red && tagged.Tone == "red"
                && tagged.Line == L.F("erpOverdueUnallocEven", L.T("erpUpToDate"), m(10000), 30, m(10000))
                && owe.Balance == 5000
                && owe.Line == L.F("erpOverdueUnalloc", m(5000), m(15000), 30, m(10000))
                && on.Balance == 5000 && on.Overdue == 5000 && on.Unapplied == 0
                && on.Line == L.F("erpOwesOverdue", m(5000), m(5000), 30)
                && Item(on, debt.Key).Rest == 0 && on.AutoAlloc,
                "acc.alloc.auto = off: 10 000 overdue and 10 000 received not applied -> red '" + a.Line + "' and the question says it; owing 5 000 with 15 000 overdue -> '" + owe.Line + "'; auto on: '" + on.Line + "'");

            // a second company with automatic allocation off: owing with an overdue part and a payment not applied,
            // read in French and English, and the question this line turns into
            World k = NewWorld(root, "autooff2");
            ImsCustomer s = Cust(k, "SARL Depot");
            k.Ims.Settings["acc.alloc.auto"] = "off";
            k.Erp.SetRepriseDone(true);
            // K-1 has been overdue for 45 days, and K-2 falls due in 20 days. Together with the 30
            // 000 paid at 56, that gives a balance of 120 000 + 310 000 − 30 000 = 400 000, of
            // which 120 000 is overdue.
            Opening(k, s, "K-1", Day(-80), Day(-45), 120000);
            Opening(k, s, "K-2", Day(-5), Day(20), 310000);
            k.Erp.RecordPayment(s.Id, Day(0), "VIREMENT", 30000, "", "", "", null, "");
            // The thread culture and the language index are saved here and put back in the finally
            // block, so the French settings below do not leak into other tests.
            CultureInfo saveC = Thread.CurrentThread.CurrentCulture; int saveL = L.Cur;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR"); L.Cur = 1;
            string line, ask, englishLine, advance;
            try
            {
                AccountState w1 = Acct(k, s, 0);
                line = Flat(w1.Line);
                ask = Flat(Accounts.Question(w1));
                L.Cur = 0;
                // Only L.Cur changes to 0 here. The thread culture stays fr-FR, so the English
                // wording is expected with French number formatting ("400 000,00").
                englishLine = Flat(Acct(k, s, 0).Line);
                L.Cur = 1;
                // 410 000 more received the same day: an advance, with the 120 000 still overdue and 440 000 not applied
                k.Erp.RecordPayment(s.Id, Day(0), "VIREMENT", 410000, "", "", "", null, "");
                advance = Flat(Acct(k, s, 0).Line);
            }
            finally { Thread.CurrentThread.CurrentCulture = saveC; L.Cur = saveL; }
            Ok(line == "Doit 400 000,00 DZD, dont 120 000,00 DZD échus depuis 45 j ; 30 000,00 DZD reçus non affectés"
                && englishLine == "Owes 400 000,00 DZD, of which 120 000,00 DZD overdue for 45 days; 30 000,00 DZD received not applied"
                && ask == "Ce client doit 400 000,00 DZD, dont 120 000,00 DZD échus (plus ancienne échéance : 45 jours) ; 30 000,00 DZD reçus non affectés."
                && advance == "Avance 10 000,00 DZD ; 120 000,00 DZD échus depuis 45 j ; 440 000,00 DZD reçus non affectés",
                "acc.alloc.auto = off, owing 400 000 with 120 000 overdue and 30 000 not applied: '" + line + "' / '" + englishLine + "'; the question: '" + ask + "'; then an advance: '" + advance + "'");
        }

        /// <summary>The payment label with its mode, the opening balance texts and the cancel question, without nested parentheses.</summary>
        private static void Wording()
        {
            // The raw table entries are checked directly in French and English, before any mode
            // text is put into the label.
            Ok(L.All("erpLblPayment")[(int)Lang.Fr] == "Encaissement ({0})"
                && L.All("erpLblPayment")[(int)Lang.En] == "Payment ({0})"
                && L.All("erpRepNew")[(int)Lang.Fr] == "nouveau client (sera créé)"
                && L.All("erpRepNew")[(int)Lang.En] == "new customer (will be created)"
                && L.All("erpRepTwice")[(int)Lang.Fr] == "en double dans la liste",
                "texts: « Encaissement (Virement) », « nouveau client (sera créé) » (nothing is created before Import), « en double dans la liste »");
            List<string> bad = new List<string>();
            // The current language index is saved and restored in finally, because the loop below
            // walks through every language.
            int h0 = L.Cur;
            try
            {
                // The loop covers five language indices, the same count that L.Codes is indexed
                // with in the failure message.
                for (int i = 0; i < 5; i++)
                {
                    L.Cur = i;
                    foreach (string mode in ErpStore.PayModes)
                    {
                        string got = L.F("erpLblPayment", PayForm.PayModeText(mode));
                        // ASCII and full-width opening parentheses are both counted. More than one
                        // means the mode text added its own parentheses inside "Payment (...)".
                        if (got.Count(ch => ch == '(' || ch == '\uff08') > 1) bad.Add(L.Codes[i] + " " + got);
                    }
                }
                L.Cur = (int)Lang.Fr;
                // In erpAskVoid the quoted label, which contains parentheses, sits inside « », so
                // the question itself never adds a second level of parentheses.
                Ok(bad.Count == 0
                    && L.F("erpLblPayment", PayForm.PayModeText("EFFET")) == "Encaissement (Effet de commerce)"
                    && L.F("erpAskVoid", "Encaissement (Virement) VIR BNA 0001234567 du 12/10 180 000,00 DA")
                        == "Motif de l'annulation de la ligne « Encaissement (Virement) VIR BNA 0001234567 du 12/10 180 000,00 DA » :",
                    "texts: « " + L.F("erpLblPayment", PayForm.PayModeText("EFFET")) + " », no nested parentheses in any mode or language"
                    + (bad.Count > 0 ? " (" + string.Join(" | ", bad.ToArray()) + ")" : "")
                    + "; « " + L.F("erpAskVoid", "Encaissement (Virement) 180 000,00 DA") + " »");
            }
            finally { L.Cur = h0; }
        }

        /// <summary>An IMS company written by the build before the Accounting tab is opened as it was: no payments.tsv is no payment yet.</summary>
        private static void CompanyFromEarlierBuild(string root)
        {
            World w = NewWorld(root, "upg");
            ImsCustomer c = Cust(w, "Client Upg");
            string moves = Path.Combine(w.Dir, "moves.tsv");
            // The stock journal's bytes and the item's quantity and average cost are captured
            // before any accounting action, so the checks can later prove those actions left them
            // untouched.
            byte[] before = File.ReadAllBytes(moves);
            decimal q0 = w.Item.Qty, m0 = w.Item.AvgCost;
            Opening(w, c, "U-1", "2025-01-01", "2025-02-01", 1000);
            w.Erp.RecordPayment(c.Id, Day(0), "CASH", 400, "", "", "", null, "");
            w.Erp.VoidRow(w.Erp.Payments.Last().Seq, "test");
            // A Reprise line is tab-separated: name, reference, invoice date, an empty due date
            // and the amount. Its unknown name becomes a second customer on Import, which is why
            // Customers.Count is expected to be 2 later.
            List<RepriseRow> lines = Reprise.Parse(new string[] { "Client Upg Neuf\tN-1\t01/01/2025\t\t500" }, DateTime.Today);
            Reprise.Match(w.Ims, w.Erp, lines);
            Reprise.Import(w.Erp, lines);
            w.Erp.SetRepriseDone(true);
            Ok(before.SequenceEqual(File.ReadAllBytes(moves)), "upg: payments, old debts, cancellations and the Reprise never write the stock journal (moves.tsv bytes identical)");

            // Deleting payments.tsv makes the folder look as it did before the Accounting tab
            // existed.
            File.Delete(Path.Combine(w.Dir, "payments.tsv"));
            ImsStore ims = new ImsStore(w.Dir); ims.Load();
            // These are the legacy headers for each IMS file. Every file is expected to still use
            // them, apart from the optional trailing columns accepted below.
            Dictionary<string, string> header = new Dictionary<string, string>
            {
                { "items.tsv", "id\tbrand\tnumber\tname\tlocation\tsale_price\treorder\tcreated\tnotes" },
                { "moves.tsv", "id\ttime\titem_id\ttype\tqty\tunit_cost\tunit_price\tdoc\tparty\tuser\tnote" },
                { "customers.tsv", "id\tname\taddress\tphone\tnif\tnis\trc\tai\temail\tpro\tactivity" },
                { "audit.tsv", "time\tuser\taction\tref\tdetails" }
            };
            List<string> odd = new List<string>();
            foreach (KeyValuePair<string, string> kv in header)
            {
                List<string> rows = File.ReadAllLines(Path.Combine(w.Dir, kv.Key), Encoding.UTF8).Where(x => x != "").ToList();
                int oldColumns = kv.Value.Split('\t').Length;
                // moves.tsv may carry one extra warehouse_id column, and customers.tsv may carry
                // two extra columns, country and registration. Each is accepted only when the
                // whole header line matches exactly.
                bool warehouse = kv.Key == "moves.tsv" && rows[0] == kv.Value + "\twarehouse_id";
                bool registration = kv.Key == "customers.tsv" && rows[0] == kv.Value + "\tcountry\tregistration";
                if (rows[0] != kv.Value && !warehouse && !registration) odd.Add(kv.Key + " header");
                // A data row is flagged only if its field count matches neither the legacy count
                // nor the widened count its header allows. For example, a moves row with 12 fields
                // passes only when the warehouse header was found.
                if (rows.Skip(1).Any(x => x.Split('\t').Length != oldColumns
                    && (!warehouse || x.Split('\t').Length != oldColumns + 1)
                    && (!registration || x.Split('\t').Length != oldColumns + 2))) odd.Add(kv.Key + " columns");
            }
            Ok(odd.Count == 0 && ims.Loaded && ims.LoadWarnings.Count == 0
                && ims.Items[w.Item.Id].Qty == q0 && ims.Items[w.Item.Id].AvgCost == m0 && ims.Customers.Count == 2,
                "upg: without payments.tsv the IMS files load with no remark; optional warehouse and customer registration columns preserve legacy rows, quantities and average cost" + (odd.Count > 0 ? ": " + string.Join(", ", odd.ToArray()) : ""));
            // A new ErpStore is built over the reloaded IMS store. A missing payments.tsv should
            // load as an empty, writable ledger with no error, and the customer's balance should
            // be 0.
            ErpStore erp = new ErpStore(ims);
            erp.Load();
            Ok(erp.Loaded && erp.Bad == "" && erp.Payments.Count == 0 && erp.CanWrite
                && Accounts.Of(ims, erp, c.Id, DateTime.Today).Balance == 0,
                "upg: no payments.tsv = no payment yet (the next one creates it)");
        }

        /// <summary>
        /// Every key in ErpText.Keys is checked for five entries that are neither empty nor padded
        /// with spaces, the same placeholders in each language, no arrow or shape characters, and a
        /// real translation.
        /// </summary>
        private static void Texts()
        {
            List<string> bad = new List<string>();
            Regex braces = new Regex(@"\{\d+\}");
            foreach (string key in ErpText.Keys)
            {
                string[] c = L.All(key);
                if (c.Length != 5 || c.Any(x => string.IsNullOrEmpty(x) || x.Trim() != x)) { bad.Add(key + " missing or padded"); continue; }
                // Placeholders are sorted before they are joined, so "{1} … {0}" and "{0} … {1}"
                // both give "{0},{1}". A translation may reorder placeholders, but it may not drop
                // or add one.
                string ph = string.Join(",", braces.Matches(c[0]).Cast<Match>().Select(m => m.Value).OrderBy(x => x).ToArray());
                for (int i = 1; i < 5; i++)
                    if (string.Join(",", braces.Matches(c[i]).Cast<Match>().Select(m => m.Value).OrderBy(x => x).ToArray()) != ph) bad.Add(key + " placeholders " + L.Codes[i]);
                // These ranges are the Unicode Arrows, Geometric Shapes, and Miscellaneous Symbols
                // and Arrows blocks.
                if (c.Any(x => x.Any(ch => (ch >= '\u2190' && ch <= '\u21ff') || (ch >= '\u25a0' && ch <= '\u25ff') || (ch >= '\u2b00' && ch <= '\u2bff')))) bad.Add(key + " arrow or shape");
                // A key is flagged only when French, Spanish and German all equal the English
                // text. erpTornAt is exempt from this check.
                if (c[(int)Lang.Fr] == c[(int)Lang.En] && c[(int)Lang.Es] == c[(int)Lang.En] && c[(int)Lang.De] == c[(int)Lang.En] && key != "erpTornAt") bad.Add(key + " not translated");
            }
            // The key list must also have more than 60 entries with no duplicates, which the
            // Distinct count proves.
            Ok(bad.Count == 0 && ErpText.Keys.Count > 60 && ErpText.Keys.Distinct().Count() == ErpText.Keys.Count,
                "texts: " + ErpText.Keys.Count + " keys, each in the 5 languages with the same placeholders, no arrow or shape character, no key twice" + (bad.Count > 0 ? ": " + string.Join(", ", bad.ToArray()) : ""));
            Ok(L.All("erpTab").SequenceEqual(new string[] { "Customers", "Clients", "Clientes", "Kunden", "客户" }),
                "texts: the tab is Customers / Clients / Clientes / Kunden / 客户");
        }

        /// <summary>The Accounting dialogs shown off-screen: one payment across two debts, the opening balances wizard, a USD company, the customer form, the read-only copy.</summary>
        private static void Ui(string root)
        {
            Application.EnableVisualStyles();
            World w = NewWorld(root, "ui");
            ImsCustomer c = Cust(w, "Client Ui");
            // Two debts, 1 000 and 2 000, give the payment dialog something to allocate in date
            // order.
            PayRow d1 = Opening(w, c, "U-1", "2025-01-01", "2025-01-31", 1000);
            PayRow d2 = Opening(w, c, "U-2", "2025-02-01", "2025-02-28", 2000);

            Font f = new Font("Tahoma", 9f);
            PayForm p = new PayForm(w.Ims, w.Erp, c.Id, f) { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, -4000), ShowInTaskbar = false };
            try
            {
                // The form is shown and pending window messages are processed before the test sets
                // any input.
                p.Show(); Application.DoEvents();
                p.SetAmount("1 500");                       // a separator typed in the box is accepted
                p.Save();
                // The allocation is stored as "key:amount" pairs with two decimals, separated by
                // ";". 1 500 fills U-1's 1 000 first and puts the remaining 500 on U-2. The
                // default mode expected is VIREMENT.
                Ok(p.Result != null && p.Result.Amount == 1500m
                    && p.Result.Alloc == d1.Key + ":1000.00;" + d2.Key + ":500.00"
                    && p.Result.Mode == "VIREMENT" && p.Result.Expected == "" && p.DialogResult == System.Windows.Forms.DialogResult.OK,
                    "ui: Record payment - 1 500 typed: the oldest debt ticked for 1 000, the next for 500, one PAY row (" + (p.Result != null ? p.Result.Alloc : "none") + ")");
            }
            finally { if (p != null) p.Dispose(); }

            {
                PayForm zero = new PayForm(w.Ims, w.Erp, c.Id, f) { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, -4000), ShowInTaskbar = false };
                try
                {
                    zero.Show(); Application.DoEvents();
                    int before = w.Erp.Payments.Count;
                    zero.SetAmount("0");
                    zero.Save();
                    // A zero amount must leave the dialog without a result or an OK answer, and
                    // the payment count must not change.
                    Ok(zero.Result == null && w.Erp.Payments.Count == before && !(zero.DialogResult == System.Windows.Forms.DialogResult.OK),
                        "ui: Record payment - an amount of 0 is refused in the dialog, nothing written");
                }
                finally { if (zero != null) zero.Dispose(); }
            }

            // The Reprise wizard: the line already imported is left alone when it is pasted again
            // beside new lines, and a line with an impossible date makes an error rather than running on.
            {
                RepriseForm r = new RepriseForm(w.Ims, w.Erp, f) { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, -4000), ShowInTaskbar = false };
                try
                {
                    r.Show(); Application.DoEvents();
                    int before = w.Erp.Payments.Count;
                    // The first line repeats the already imported U-1 and is skipped. U-3 adds a
                    // debt to an existing customer, N-1 creates "Nouveau Ui", and 99/99/2025
                    // cannot be parsed. That gives two new rows totalling 700 + 300 = 1 000.
                    r.LoadLines(new string[]{
                        "Client Ui\tU-1\t01/01/2025\t31/01/2025\t1 000",
                        "Client Ui\tU-3\t01/03/2025\t\t700",
                        "Nouveau Ui\tN-1\t01/03/2025\t\t300",
                        "Bad\tB-1\t99/99/2025\t\t1"});
                    r.Import();
                    Ok(w.Erp.Payments.Count == before + 2
                        && r.Status == L.F("erpRepStatus", 2, (1000m).ToString("#,##0.00", CultureInfo.CurrentCulture), 1)
                        && w.Ims.Customers.Values.Any(x => x.Name == "Nouveau Ui"),
                        "ui: Opening balances - the line already imported left unticked, the error left, 2 lines and 1 new customer imported: " + r.Status);
                }
                finally { if (r != null) r.Dispose(); }
            }
            // a USD company: every amount the wizard and its buttons show is written with dollars, never " DZD" or " DA"
            {
                World u = NewWorld(root, "ui-usd");
                // The company is switched to USD, and the money.legacy_confirmed_utc setting is
                // removed before the wizard opens.
                u.Ims.Settings["currency"] = "USD";
                u.Ims.Settings.Remove("money.legacy_confirmed_utc");
                RepriseForm r = new RepriseForm(u.Ims, u.Erp, f) { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, -4000), ShowInTaskbar = false };
                try
                {
                    r.Show(); Application.DoEvents();
                    // The expected amount uses the same culture-dependent format as the wizard, so
                    // the check is about the currency suffix and not about separators.
                    string amount = (1500m).ToString("#,##0.00", CultureInfo.CurrentCulture);
                    r.LoadLines(new string[]{"Client Usd\tD-1\t01/04/2025\t\t1 500"});
                    // The totals text is read before Import, so the check covers what the wizard
                    // shows while lines are only loaded.
                    string totals = r.TotalsText;
                    r.Import();
                    Ok(totals.Contains(amount + " USD") && !totals.Contains(" DA") && !totals.Contains(" DZD")
                        && r.Status.Contains(amount + " USD") && !r.Status.Contains(" DA") && !r.Status.Contains(" DZD"),
                        "ui: Opening balances in a USD company - the totals line and the status name USD, never DA: '" + totals + "' / '" + r.Status + "'");
                }
                finally { if (r != null) r.Dispose(); }
            }
            // the customer form holds nine boxes and ends inside its own width at the default window size
            {
                CustomerForm n = new CustomerForm(w.Erp, null, f) { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, -4000), ShowInTaskbar = false };
                try
                {
                    n.Show(); Application.DoEvents();
                    // Each direct child's right edge must fall within the client width, so no
                    // control is cut off at the default size.
                    Ok(n.Controls.OfType<TextBox>().Count() == 9 && n.ClientSize.Width >= n.Controls.Cast<Control>().Max(x => x.Right),
                        "ui: New customer - nine boxes, nothing beyond the window's edge");
                }
                finally { if (n != null) n.Dispose(); }
            }
            // read-only copy: the dialog writes nothing
            {
                // The world is reloaded through Reload with true, which the check below treats as
                // the read-only copy. Saving a payment there must produce no result and no new
                // row.
                World s = Reload(w, true);
                PayForm r = new PayForm(s.Ims, s.Erp, c.Id, f) { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, -4000), ShowInTaskbar = false };
                try
                {
                    r.Show(); Application.DoEvents();
                    int before = s.Erp.Payments.Count;
                    r.SetAmount("10");
                    r.Save();
                    Ok(r.Result == null && s.Erp.Payments.Count == before,
                        "ui: Record payment on the read-only copy writes nothing");
                }
                finally { if (r != null) r.Dispose(); }
            }
            // The remaining refusal and line-cap dialog checks run with the same root and font.
            UiRefusalsAndLineCap(root, f);
        }
    }
}
