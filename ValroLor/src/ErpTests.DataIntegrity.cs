using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor
{
    public static partial class ErpTests
    {
        // A control character in an imported file, a typed name or a pasted Reprise becomes a space,
        // and the folder reloads with no remark.
        static void Controls(string root)
        {
            ErpTests.World w = ErpTests.NewWorld(root, "controls");
            StringBuilder c = new StringBuilder("Client;Référence;Date;Échéance;Montant\r\n");
            // The 250 filler rows push the NUL past the first 8 KB of the file, so the stripping
            // must hold for a control character found deep in the file and not only near its
            // start.
            for (int i = 0; i < 250; i++) c.Append("SARL REMPLISSAGE;R-" + i + ";01/01/2025;;1000\r\n");
            c.Append("SARL NUL" + '\0' + "X;R-NUL;01/01/2025;;1000\r\n");
            string a = Path.Combine(w.Dir, "nul.csv");
            File.WriteAllText(a, c.ToString(), new UTF8Encoding(false));
            string b = Path.Combine(w.Dir, "nul16.txt");
            // Encoding.Unicode writes UTF-16 with a BOM, so here the NUL arrives as the two-byte
            // U+0000 of a UTF-16 text file rather than a single zero byte.
            File.WriteAllText(b, "Client\tRéf\tDate\tÉchéance\tMontant\r\nSARL SEIZE" + '\0' + "Y\tR-16\t01/01/2025\t\t500\r\n", Encoding.Unicode);
            string d = Path.Combine(w.Dir, "lf.xlsx");
            InvoiceImport.WriteXlsx(d, new List<KeyValuePair<string, List<string[]>>> {
                new KeyValuePair<string, List<string[]>>("Dettes", new List<string[]> {
                    new string[] { "Client", "Référence", "Date", "Échéance", "Montant" },
                    new string[] { "SARL DEUX\nLIGNES", "R-LF", "01/01/2025", "", "700" }
                })
            }, null);
            List<string> dl = new List<string>();
            foreach (string f in new string[] { a, b, d })
            {
                string th; List<string> N = Reprise.FileLines(f, out th);
                List<RepriseRow> N2 = Reprise.Parse(N, DateTime.Today);
                Reprise.Match(w.Ims, w.Erp, N2);
                // A non-empty th means FileLines refused the file; the list then records that text
                // instead of the parsed names, and the import below is skipped.
                dl.Add(Path.GetFileName(f) + ": " + (th != "" ? th : string.Join("|", N2.Where(r => r.Ref.StartsWith("R-N") || r.Ref == "R-16" || r.Ref == "R-LF").Select(r => r.Client + " " + r.State).ToArray())));
                if (th == "") Reprise.Import(w.Erp, N2);
            }
            List<string> names = w.Ims.Customers.Values.Select(c2 => c2.Name).ToList();
            // The raw bytes are read before any reload, so a NUL written to disk is caught even if
            // loading would quietly drop it.
            byte[] custB = File.ReadAllBytes(Path.Combine(w.Dir, "customers.tsv"));
            byte[] audB = File.ReadAllBytes(Path.Combine(w.Dir, "audit.tsv"));
            // A fresh store over the same folder checks that what was written reloads with no
            // exception and no warning.
            ImsStore re = new ImsStore(w.Dir); string le = ErpTests.Err(() => re.Load());
            ErpTests.Ok(names.Contains("SARL NUL X") && names.Contains("SARL SEIZE Y") && names.Contains("SARL DEUX LIGNES") && !custB.Contains((byte)0) && !audB.Contains((byte)0)
                && !names.Any(n => n.Any(char.IsControl)) && le == null && re.Loaded && re.LoadWarnings.Count == 0 && re.Customers.Values.Any(c2 => c2.Name == "SARL DEUX LIGNES"),
                "Reprise: a NUL after 8 KB of a .csv, a U+0000 of a UTF-16 text file, a line break in an .xlsx cell become a space (" + string.Join("; ", dl.ToArray()) + "); customers.tsv and audit.tsv have no NUL and the folder loads with no remark");
            // A card typed in the browser: the same strict writing the importer applies to a cell
            ImsCustomer nw = w.Erp.SaveCustomer(new ImsCustomer { Name = "EURL\tTAB" + '\0' + "Z", Address = "Rue\r\n1" });
            byte[] newCustB = File.ReadAllBytes(Path.Combine(w.Dir, "customers.tsv"));
            // Each control character becomes one space and nothing is merged, so "\r\n" gives two
            // spaces: "Rue  1".
            ErpTests.Ok(nw.Name == "EURL TAB Z" && nw.Address == "Rue  1" && !newCustB.Contains((byte)0), "New customer: a control character typed or pasted in a box becomes a space");
            // A Reprise pasted straight from Excel: a cell is quoted with its line break, "" is a quote
            List<string> pl = Reprise.PasteLines("Client\tRéf\tDate\tÉchéance\tMontant\r\n\"SARL BENALI\nAlger\"\tF-1\t15/03/2025\t\t100 000\r\n\"EURL \"\"LE PHARE\"\"\"\tF-2\t15/03/2025\t\t5 000\r\n\"SARL GUILLEMET\tF-3\t15/03/2025\t\t1 000\r\n");
            List<RepriseRow> pr = Reprise.Parse(pl, DateTime.Today);
            Reprise.Match(w.Ims, w.Erp, pr);
            // Four lines, not five: the quoted line break joins two physical lines, while the
            // header line is counted in pl but not returned by Parse. "100 000" with a space
            // separator parses to 100000.
            ErpTests.Ok(pl.Count == 4 && pr.Count == 3 && pr[0].Client == "SARL BENALI Alger" && pr[0].State == "new" && pr[0].Amount == 100000m && pr[1].Client == "EURL \"LE PHARE\"" && pr[1].Amount == 5000m && pr[2].Client == "\"SARL GUILLEMET" && pr[2].Ref == "F-3" && pr[2].Amount == 1000m,
                "Reprise paste: a cell with a line break between quotes is one customer 'SARL BENALI Alger' (not two lines), \"\" is a quote, a name only starting with a quote is kept (" + string.Join(" | ", pr.Select(r => r.Client + " " + r.State).ToArray()) + ")");
        }

        // A Reprise of 500 new debtors: customers.tsv written once (not once per row), one
        // cust-add row each for the new name, and one reprise of the old debts -- all inside three seconds.
        static void FastReprise(string root)
        {
            ErpTests.World w = ErpTests.NewWorld(root, "fast");
            Cust(w, "Client Avant");
            List<string> lines = new List<string> { "Client\tRéférence\tDate\tÉchéance\tMontant" };
            for (int i = 1; i <= 500; i++) lines.Add("SARL DEBITEUR " + i + "\tF-" + i + "\t01/02/2025\t01/03/2025\t" + (1000 + i));
            // The audit count and the append counter are taken before the import so that only what
            // the Reprise adds is compared.
            int bef = w.Ims.AuditRows().Count(), apdef0 = w.Erp.Appends;
            Stopwatch sw = Stopwatch.StartNew();
            List<RepriseRow> rows = Reprise.Parse(lines, DateTime.Today);
            Reprise.Match(w.Ims, w.Erp, rows);
            int[] r = Reprise.Import(w.Erp, rows);
            sw.Stop();
            List<string[]> aud = w.Ims.AuditRows().Skip(bef).ToList();
            // The .bak is the copy of customers.tsv taken before the single write; its two
            // non-empty lines mean that one write ran before any of the 500 customers existed.
            List<string> bak = File.ReadAllLines(Path.Combine(w.Dir, "customers.tsv.bak"), Encoding.UTF8).Where(l => l != "").ToList();
            ErpTests.World back = ErpTests.Reload(w);
            // Five hundred new names plus the one customer created earlier give 501 cards; a
            // single append for all the old debts shows they were not written row by row.
            ErpTests.Ok(sw.ElapsedMilliseconds < 3000 && r[0] == 500 && r[1] == 500 && back.Ims.Customers.Count == 501 && w.Erp.Appends == apdef0 + 1 &&
                aud.Count(x => x[2] == "cust-add") == 500 && aud.Count(x => x[2] == "acc-reprise") == 1
                && aud.Where(x => x[2] == "cust-add").All(x => x[4] == "name '' -> '" + x[3] + "'")
                && bak.Count == 2 && back.Erp.Payments.Count(p => p.Kind == "OB") == 500,
                "Reprise of 500 new debtors in " + sw.ElapsedMilliseconds + " ms (< 3,000): customers.tsv written once (its .bak holds the one customer of before), 500 cust-add rows, one append of the old debts");
        }

        // A payment whose card is lost: the count and the operation page carry a remark, the account is shown
        // as unknown with its own debt. New customers get numbers above the lost one.
        static void Orphans(string root)
        {
            ErpTests.World w1 = ErpTests.NewWorld(root, "orphans");
            Cust(w1, "Client Un"); Cust(w1, "Client Deux");
            // This snapshot holds only the first two cards and is copied back later to simulate
            // restoring an older customers.tsv.
            string cf = Path.Combine(w1.Dir, "customers.tsv"); File.Copy(cf, Path.Combine(w1.Dir, "older-customers.tsv"));
            ImsCustomer lost3 = Cust(w1, "Client Trois"), lost4 = Cust(w1, "Client Quatre");
            ErpTests.Opening(w1, lost4, "Q-1", "2025-01-01", "2025-02-01", 9000m);
            // 9 000 of opening debt less a 2 000 payment leaves the 7 000 the lost account must
            // still show.
            w1.Erp.RecordPayment(lost4.Id, Day(0), "CASH", 2000m, "", "", "", null, "");
            File.Copy(Path.Combine(w1.Dir, "older-customers.tsv"), cf, true);               // the last two cards lost: payments.tsv still names the fourth
            ErpTests.World w2 = ErpTests.Reload(w1);
            List<AccountState> accs = Accounts.All(w2.Ims, w2.Erp, DateTime.Today);
            AccountState ghost = accs.FirstOrDefault(a => a.CustomerId == lost4.Id);
            ErpTests.Ok(w2.Ims.Customers.Count == 2 && w2.Erp.Orphans().SequenceEqual(new int[] { lost4.Id })
                && w2.Erp.Warnings.Contains(w2.Erp.OrphanText()) && w2.Erp.OrphanText().Contains("#" + lost4.Id)
                && ghost != null && ghost.Missing && ghost.Balance == 7000m && ghost.Items.Count == 1 && ghost.Payments.Count == 1
                && !accs.Any(a => a.CustomerId == lost3.Id),                                // the lost card with no money is not named
                "payments.tsv names #" + lost4.Id + " that the restored customers.tsv does not hold: a remark, and his own account (owes 7 000) instead of nothing");
            ImsCustomer c5 = w2.Erp.SaveCustomer(new ImsCustomer { Name = "Client Nouveau" });
            ImsCustomer c6 = w2.Ims.SaveCustomer(new ImsCustomer { Name = "Client Facture" });
            List<RepriseRow> rr = Reprise.Parse(new string[] { "Client Reprise\tX-1\t01/01/2025\t\t100" }, DateTime.Today);
            Reprise.Match(w2.Ims, w2.Erp, rr); Reprise.Import(w2.Erp, rr);
            ImsCustomer c7 = w2.Ims.Customers.Values.First(c => c.Name == "Client Reprise");
            // All three creation paths (the ERP card, the IMS card and the Reprise) have to start
            // above the highest number found in the records, even when no card holds it, so that
            // no new customer picks up the lost card's 7 000.
            ErpTests.Ok(c5.Id == lost4.Id + 1 && c6.Id == lost4.Id + 2 && c7.Id == lost4.Id + 3
                && Accounts.Of(w2.Ims, w2.Erp, c5.Id, DateTime.Today).Balance == 0m
                && Accounts.All(w2.Ims, w2.Erp, DateTime.Today).First(a => a.CustomerId == lost4.Id).Balance == 7000m,
                "new customers (New customer, an invoice, the Reprise) get numbers above #" + lost4.Id + " (got " + c5.Id + ", " + c6.Id + ", " + c7.Id + "): none inherits his money");
        }

        // A customer's card lost after he has an invoice (invoices.tsv still names his number): that number's
        // account is shown under '(sans fiche) <name>' with the invoice still due -- never under a counted
        // customer -- a new customer gets a number with no money on it, and a card given the number by an
        // older copy carries the invoice with a remark unless its name differs only in case and spacing.
        static void LostInvoices(string root)
        {
            ErpTests.World w1 = ErpTests.NewWorld(root, "lost");
            Cust(w1, "Client Un");
            string cf = Path.Combine(w1.Dir, "customers.tsv"), snap = Path.Combine(w1.Dir, "older-customers.tsv");
            File.Copy(cf, snap);
            ImsCustomer c3 = Cust(w1, "SARL PERDU");
            ImsDoc inv = Invoice(w1, c3, "TERME", 300000m, 30);
            File.Copy(snap, cf, true);                          // the card lost from the restored copy: invoices.tsv keeps its #
            ErpTests.World w2 = ErpTests.Reload(w1);
            ImsCustomer fresh = w2.Erp.SaveCustomer(new ImsCustomer { Name = "EURL NOUVEAU" });
            AccountState acc = Accounts.Of(w2.Ims, w2.Erp, fresh.Id, DateTime.Today);
            // A lost card's account is matched with CustomerId 0 and the name written on the
            // invoice, since no card is left to hold the number.
            System.Func<AccountState> lostState = () => Accounts.All(w2.Ims, w2.Erp, DateTime.Today).FirstOrDefault(a => a.CustomerId == 0 && a.Name == "SARL PERDU");
            AccountState lost = lostState();
            // A fresh.Id of c3.Id + 1 shows the number still named by invoices.tsv is skipped when
            // a new customer is numbered.
            ErpTests.Ok(fresh.Id == c3.Id + 1 && acc.Balance == 0m && acc.Items.Count == 0 && Accounts.Question(acc) == "" && lost != null && lost.Balance == inv.Net && lost.Items.Count == 1
                && lost.Items[0].Key == inv.No,
                "a lost card with an invoice of " + inv.Net + " (no payment): the new customer gets #" + fresh.Id + " (above the invoice's #" + c3.Id + "), owes nothing; the invoice stays under '(sans fiche) SARL PERDU'");
            ErpTests.Ok(w2.Erp.NameDiffTexts().Count == 0, "a lost card: no 'not in the name of its card' remark (the invoice has no card)");
            // An older copy of customers.tsv restored after a later one: another client now bears the number,
            // the invoice still names it, and its remark names the account
            w2.Ims.Customers[c3.Id] = new ImsCustomer { Id = c3.Id, Name = "EURL ANCIENNE COPIE" };
            AccountState acc2 = Accounts.Of(w2.Ims, w2.Erp, c3.Id, DateTime.Today);
            lost = lostState();
            List<string> w5 = w2.Erp.NameDiffTexts();
            // a card of the same name in other case and spacing: no remark
            w2.Ims.Customers.Remove(c3.Id);
            w2.Ims.Customers[c3.Id] = new ImsCustomer { Id = c3.Id, Name = "sarl  perdu" };
            AccountState acc3 = Accounts.Of(w2.Ims, w2.Erp, c3.Id, DateTime.Today);
            List<string> w6 = w2.Erp.NameDiffTexts();
            ErpTests.Ok(acc2.Balance == inv.Net && acc2.Items.Count == 1 && acc2.Items[0].Key == inv.No && lost == null
                && w5.Count == 1 && w5[0] == L.F("erpNameDiff", new object[] { inv.No, "SARL PERDU", c3.Id.ToString(IC), "EURL ANCIENNE COPIE" })
                && acc3.Balance == inv.Net && acc3.Items.Count == 1 && w6.Count == 0,
                "the lost number given to 'EURL ANCIENNE COPIE' by an older copy: the invoice stays on number #" + c3.Id + " (" + acc2.Line + ") and the remark names it: '" + (w5.Count > 0 ? w5[0] : "none") + "'; a card of the same name in other case and spacing: no remark");
        }

        // A card renamed in customers.tsv (its number unchanged): his invoices and payments stay on it
        // (owed in full -- never an advance), the count carries one remark until the file matches the
        // invoices'. The remark reads the same in French.
        static void RenamedCard(string root)
        {
            ErpTests.World w1 = ErpTests.NewWorld(root, "renamed");
            Cust(w1, "Client Avant");
            ImsCustomer cA = Cust(w1, "SARL BENALLI");                     // "SARL BENALI" in the file below
            ImsDoc dA = Invoice(w1, cA, "TERME", 100000m, 30), dB = Invoice(w1, cA, "TERME", 100000m, 30);
            w1.Erp.RecordPayment(cA.Id, Day(0), "VIREMENT", 50000m, "VIR 1", "", "", null, "");
            System.Func<decimal, string> mad = v => v.ToString("#,##0.00", CultureInfo.CurrentCulture);
            AccountState before = Acct(w1, cA, 0);
            string cf = Path.Combine(w1.Dir, "customers.tsv");
            // The tabs on both sides make the replacement hit only the whole name field of that
            // card.
            File.WriteAllText(cf, File.ReadAllText(cf, Encoding.UTF8).Replace("\tSARL BENALLI\t", "\tSARL BENALI\t"), new UTF8Encoding(false));   // hand rename in the file
            ErpTests.World w2 = ErpTests.Reload(w1);
            ImsCustomer cB = w2.Ims.Customers[cA.Id];
            AccountState acc = Accounts.Of(w2.Ims, w2.Erp, cA.Id, DateTime.Today);
            AccountState ask = Accounts.Of(w2.Ims, w2.Erp, 0, "SARL BENALI", DateTime.Today);
            // no account is left without a card
            bool noGhost = !Accounts.All(w2.Ims, w2.Erp, DateTime.Today).Any(a => a.CustomerId == 0);
            string w3 = L.F("erpNameDiff", new object[] { dA.No + ", " + dB.No, "SARL BENALLI", cA.Id.ToString(IC), "SARL BENALI" });
            // 2 × 100 000 less the 50 000 payment plus 38 000... the expected 188 000 is the
            // balance Acct gives before the rename; the same number and the same line after the
            // reload show the rename moved no money.
            ErpTests.Ok(before.Balance == 188000m && cB.Name == "SARL BENALI" && acc.Balance == 188000m && acc.Items.Count == 2 && acc.Line == before.Line
                && ask != null && ask.Balance == 188000m && Accounts.Question(ask) == L.F("erpAskOwesNone", new object[] { mad(188000m) }) + " " + L.T("erpNoRepriseTag")
                && noGhost && w2.Erp.Warnings.Contains(w3) && w2.Erp.NameDiffTexts().SequenceEqual(new string[] { w3 }),
                "a card renamed in customers.tsv (SARL BENALLI -> SARL BENALI): his 2 invoices stay on his card with his payment (owes 188 000, '" + acc.Line + "'), never an advance; the remark at start: '" + w3 + "'");
            // L.Cur is process-wide: the finally puts the earlier language back so later checks
            // compare English texts.
            int ocb = L.Cur; L.Cur = 1;   // the remark in French
            try { ErpTests.Ok(L.F("erpNameDiff", new object[] { "FAC-2026-0001", "SARL BENALLI", "1", "SARL BENALI" }) == "FAC-2026-0001 au nom de SARL BENALLI, fiche #1 = SARL BENALI : vérifiez customers.tsv", "the remark in French: « " + L.F("erpNameDiff", new object[] { "FAC-2026-0001", "SARL BENALLI", "1", "SARL BENALI" }) + " »"); }
            finally { L.Cur = ocb; }
            // the lost number given to a new card: the old invoices stay on the number, the remark names it
            ErpTests.World w4 = ErpTests.NewWorld(root, "reused");
            Cust(w4, "Client Un");
            string cf4 = Path.Combine(w4.Dir, "customers.tsv"), snap4 = Path.Combine(w4.Dir, "older-customers.tsv");
            File.Copy(cf4, snap4);
            ImsCustomer cC = Cust(w4, "SARL PERDU");                       // its number and its name go with the lost card
            ImsDoc dC = Invoice(w4, cC, "TERME", 100000m, 30);
            Opening(w4, cC, "R-1", "2025-01-01", "2025-02-01", 300000m);              // and its old debt, kept on the number
            File.Copy(snap4, cf4, true);                                   // the older restored copy: the number is free again
            // A line break is added if the file lacks one, so the appended card starts on its own
            // line and is not joined to the last one.
            string txt = File.ReadAllText(cf4, Encoding.UTF8); if (!txt.EndsWith("\n")) txt += "\r\n";
            // The appended card has the field layout of a customers.tsv row: number, name, empty
            // fields, then 0.
            File.WriteAllText(cf4, txt + cC.Id.ToString(IC) + "\tEURL NEUF\t\t\t\t\t\t\t\t0\t\r\n", new UTF8Encoding(false));
            ErpTests.World w5 = ErpTests.Reload(w4);
            AccountState reused = Accounts.Of(w5.Ims, w5.Erp, cC.Id, DateTime.Today);
            string w4txt = L.F("erpNameDiff", new object[] { dC.No, "SARL PERDU", cC.Id.ToString(IC), "EURL NEUF" });
            ErpTests.Ok(w5.Ims.Customers[cC.Id].Name == "EURL NEUF" && reused.Balance == dC.Net + 300000m && reused.Items.Count == 2 && w5.Erp.Warnings.Contains(w4txt)
                && !Accounts.All(w5.Ims, w5.Erp, DateTime.Today).Any(a => a.CustomerId == 0),
                "a lost number given again by an older copy: the invoice and the old debt stay on #" + cC.Id + " (owes " + reused.Balance + ") and the remark names it: '" + w4txt + "'");
        }

        // A customer number of 2 147 483 647 typed in payments.tsv and in an invoice: new customers still
        // get the next numbers above the cards, and the hand-typed debt stays on its own account. When the
        // next number is already a card's, saving fails and writes nothing.
        static void MaxCustomerId(string root)
        {
            ErpTests.World w1 = ErpTests.NewWorld(root, "maxid");
            ImsCustomer c1 = Cust(w1, "FIRST ONE");
            string payF = Path.Combine(w1.Dir, "payments.tsv");
            w1.Erp.RecordPayment(c1.Id, Day(0), "CASH", 100m, "", "", "", null, "");
            // The row is written by hand, so its customer number int.MaxValue comes into the store
            // on reload with no card behind it.
            File.AppendAllText(payF, "2\t" + ImsStore.Now() + "\tu\tOB\t2025-01-01\t" + int.MaxValue + "\t\t500.00\tHAND\t\t2025-01-01\t\t\t\t\t.\r\n", new UTF8Encoding(false));  // a hand-typed last number
            ErpTests.World w2 = ErpTests.Reload(w1);
            // The invoice is added only in memory; it gives the same top number from a second
            // source, invoices as well as payments.
            w2.Ims.Docs.Add(new ImsDoc { No = "FAC-2026-9999", Type = "FAC", Status = "valid", Date = Day(0), CustomerId = int.MaxValue, CustName = "HAND DOC" });   // and an invoice with the same number
            ImsCustomer c3 = w2.Erp.SaveCustomer(new ImsCustomer { Name = "NEW B" });
            ImsCustomer c4 = w2.Erp.SaveCustomer(new ImsCustomer { Name = "NEW C" });
            List<RepriseRow> rr = Reprise.Parse(new string[] { "REP X\tX-1\t01/01/2025\t\t100", "REP Y\tY-1\t01/01/2025\t\t100" }, DateTime.Today);
            Reprise.Match(w2.Ims, w2.Erp, rr); Reprise.Import(w2.Erp, rr);                     // and the Reprise rows get theirs, all kept on their numbers
            // The reload from w1 reads the folder written by w2, so the assertions check what
            // reached disk.
            ErpTests.World w3 = ErpTests.Reload(w1);
            List<string> ids = w3.Ims.Customers.Values.OrderBy(x => x.Id).Select(x => x.Id + "=" + x.Name).ToList();
            AccountState live = Accounts.All(w3.Ims, w3.Erp, DateTime.Today).FirstOrDefault(a => a.CustomerId == int.MaxValue);
            // CustomerIdFloor staying at c1.Id shows the hand-typed int.MaxValue is left out of
            // numbering, which would otherwise overflow; Torn being empty shows no write was left
            // half done.
            ErpTests.Ok(w2.Erp.Torn.Count == 0 && w2.Ims.CustomerIdFloor == c1.Id && c3.Id == c1.Id + 1 && c4.Id == c1.Id + 2
                && w3.Ims.Customers.Count == 5 && ids.Count(n => n.EndsWith("=NEW B") || n.EndsWith("=NEW C") || n.EndsWith("=REP X") || n.EndsWith("=REP Y")) == 4
                && w3.Ims.Customers.Keys.All(k => k > 0) && live != null && live.Balance == 500m,
                "customer number " + (int.MaxValue) + " typed in payments.tsv and in an invoice: new customers get " + c3.Id + ", " + c4.Id + " and the Reprise's two, all kept (" + string.Join(", ", ids.ToArray()) + "); the hand-typed old debt stays on its own account");
            // When the next number is already a card's: saving must fail without writing anything
            // rather than steal that card's number.
            w3.Ims.Customers[99999999] = new ImsCustomer { Id = 99999999, Name = "AT LIMIT" };
            w3.Ims.Customers[100000000] = new ImsCustomer { Id = 100000000, Name = "ABOVE LIMIT" };
            // The file bytes taken before the failed save must match afterwards exactly: the
            // refusal has to come before any write.
            byte[] custMax = File.ReadAllBytes(Path.Combine(w1.Dir, "customers.tsv"));
            string w4 = ErpTests.Err(() => w3.Erp.SaveCustomer(new ImsCustomer { Name = "NEW D" }));
            ErpTests.Ok(w4 == L.F("erpErrCustId", new object[] { 100000000.ToString(IC) }) && w3.Ims.Customers[100000000].Name == "ABOVE LIMIT"
                && File.ReadAllBytes(Path.Combine(w1.Dir, "customers.tsv")).SequenceEqual(custMax),
                "the next number already a card's: '" + w4 + "', that card never written over, customers.tsv untouched");
        }
    }
}
