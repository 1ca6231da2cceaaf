/*
 * Runs end-to-end checks of debt import, account performance and customer search, each recording
 * its outcome through Ok with a message that names the test. Every import scenario follows the
 * same order: Reprise.Parse turns text lines into RepriseRow records with a state, Reprise.Match
 * links those rows to existing customers and to earlier imports, and Reprise.Import writes the
 * ticked rows and creates missing customers. Each scenario builds its own World through NewWorld
 * under a distinct name, so the counts of writes, payments and Changes-log rows it compares start
 * from that world alone. Reprises ends by calling RepriseDoublesHeadersAndEmptyClients.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace ValroLor
{
    public static partial class ErpTests
    {
        // ─ Encours AVEC REPRISE (T-ACC-09), after the debts import ────
        static void Reprises(string root)
        {
            World w = NewWorld(root, "acc09");
            // Only the first customer is kept in a variable; the second exists so that the
            // lowercase name on the last pasted line has a customer to find.
            ImsCustomer benali = Cust(w, "SARL BENALI");
            Cust(w, "Client Autre");
            string[] list =
            {
                "Client\tRéférence\tDate\tÉchéance\tMontant",
                "SARL BENALI\tF-1\t15/03/2025\t15/04/2025\t120 000,00",
                "Benali Sarl\tF-2\t02/06/2025\t\t85 000,00",
                "ETS NOUVEAU\tF-3\t2025-07-01\t2025-08-01\t1 000",
                "Ets Nouveau\tF-4\t45850\t\t2000",
                "ETS NOUVEAU\tF-5\t01/08/2025\t\t3000,50 DA",
                "\tF-6\t01/08/2025\t\t100",
                "CLIENT X\tF-7\t32/13/2025\t\t100",
                "CLIENT X\tF-8\t01/08/2025\t\tabc",
                "CLIENT X\tF-9\t01/08/2025\t\t3.600",
                "CLIENT X\tF-10\t" + DateTime.Today.AddDays(1).ToString("dd/MM/yyyy", IC) + "\t\t100",
                "CLIENT X\tF-11\t01/08/2025\t01/07/2025\t100",
                "",
                "client autre\tF-12\t01.09.2025\t\t-5"
            };
            // Parse skips the header line and the empty line, so the 14 input lines give 12 rows.
            // Today is passed in so that F-10, dated tomorrow, counts as a future date.
            List<RepriseRow> rows = Reprise.Parse(list, DateTime.Today);
            Reprise.Match(w.Ims, w.Erp, rows);
            // The expected states line up with F-1 to F-12 in order. F-2 is "match" because a
            // differently spelled name resolves to the existing customer and is ticked. F-4's day
            // number 45850 is expected to become 2025-07-12, and its empty due date takes that
            // date. F-5's "3000,50 DA" still reads as 3000.50. F-9's "3.600" is rejected as
            // ambiguous, and F-12's -5 as negative.
            string states = string.Join(",", rows.Select(r => r.State).ToArray());
            Ok(states == "found,match,new,new,new,errclient,errdate,erramount,erramount,errdate,errdate,erramount"
                && rows[1].Target == "SARL BENALI" && rows[1].CustomerId == benali.Id && rows[1].Tick
                && rows[2].Target == "ETS NOUVEAU" && rows[3].Target == "ETS NOUVEAU" && rows[3].Date == "2025-07-12"
                && rows[3].Due == "2025-07-12" && rows[4].Amount == 3000.50M
                && rows.Where(r => r.State.StartsWith("err")).All(r => !r.Tick),
                "T-ACC-09 paste: header skipped; found / cleaned-name match (ticked) / new; Excel day number 45850 = 12/07/2025; errors: no customer, bad or future date, due before date, bad, ambiguous or negative amount (" + states + ")");

            // Appends and the Changes-log row count are taken before the import, so that the
            // checks below measure only what this one import adds.
            int appends = w.Erp.Appends;
            int auditBefore = w.Ims.AuditRows().Count();
            // done[0] counts imported rows and done[1] counts customers created. The five good
            // rows give 120000 + 85000 + 1000 + 2000 + 3000.50 = 211000.50.
            int[] done = Reprise.Import(w.Erp, rows);
            // Imported debts are payments of kind "OB". The check expects all five to share one
            // Time and to carry consecutive Seq values, which shows that they were written as a
            // single batch.
            List<PayRow> ob = w.Erp.Payments.Where(p => p.Kind == "OB").ToList();
            // Accounts.NameKey strips the name down to a key. Finding exactly one customer under
            // that key proves that the three spellings of the new name created one customer, not
            // three.
            List<ImsCustomer> nouveau = w.Ims.Customers.Values.Where(c => Accounts.NameKey(c.Name) == "NOUVEAU").ToList();
            Ok(done[0] == 5 && done[1] == 1 && w.Erp.Appends == appends + 1
                && ob.Count == 5 && ob.Select(p => p.Time).Distinct().Count() == 1
                && ob.Select(p => p.Seq).SequenceEqual(Enumerable.Range(ob[0].Seq, 5))
                && nouveau.Count == 1 && nouveau[0].Name == "ETS NOUVEAU" && ob.Count(p => p.CustomerId == nouveau[0].Id) == 3
                && ob.Count(p => p.CustomerId == benali.Id) == 2,
                "T-ACC-09 import: 5 lines in ONE write, 1 customer created once for his 3 lines, the 7 error lines not imported");
            // The Changes log: the customer created and the import, once each.
            var added = w.Ims.AuditRows().Skip(auditBefore).ToList();
            // Row [2] of an audit entry holds the action and row [4] its detail. The last entry
            // must be the import summary, so the customer creation has to be logged before it.
            Ok(added.Count(x => x[2] == "cust-add") == 1 && added.Count(x => x[2] == "acc-reprise") == 1
                && added.Last()[4].StartsWith("5 rows, total 211000.50"),
                "T-ACC-09 changes log: the customer created, then acc-reprise (5 rows, total 211 000.50)");
            // 120000 + 85000 = 205000 for the found customer, and 1000 + 2000 + 3000.50 = 6000.50
            // for the new one. The first item keeps its given due date, while the second, which
            // had none, falls due on its own date.
            Ok(Acct(w, benali, 0).Balance == 205000M && Acct(w, nouveau[0], 0).Balance == 6000.5M
                && Item(Acct(w, benali, 0), ob[0].Key).Due == "2025-04-15" && Item(Acct(w, benali, 0), ob[1].Key).Due == "2025-06-02",
                "T-ACC-09 SARL BENALI owes 205 000 (both spellings), ETS NOUVEAU 6 000.50; due dates kept (or the date)");

            // The same list a second time: everything already there.
            List<RepriseRow> twice = Reprise.Parse(list, DateTime.Today);
            // Matching against the data written above marks every importable row "dup" and
            // unticked. Import is then expected to fail with the erpRepNothing text, and this
            // failed call adds no write to the Appends total.
            Reprise.Match(w.Ims, w.Erp, twice);
            Ok(twice.Where(r => r.Importable).All(r => r.State == "dup" && !r.Tick)
                && Err(() => Reprise.Import(w.Erp, twice)) == L.T("erpRepNothing"),
                "T-ACC-09 the same list again: every line 'already imported', unticked, nothing to import");

            // A .xlsx, then a .csv (;), and what Reprise.FileLines gives for each.
            string xls = Path.Combine(w.Dir, "reprise.xlsx");
            // The workbook holds a single visible sheet, so FileLines is expected to return its
            // rows as tab-joined lines with no error text in p1.
            InvoiceImport.WriteXlsx(xls, new List<KeyValuePair<string, List<string[]>>>
            {
                new KeyValuePair<string, List<string[]>>("Dettes", new List<string[]>
                {
                    new string[]{"Client","Référence","Date","Échéance","Montant"},
                    new string[]{"SNC FERHAT","X-1","10/01/2025","10/02/2025","50000"},
                    new string[]{"Snc Ferhat","X-2","45700","","25000.5"},          // a date given as a number, no due date
                    new string[]{"SNC FERHAT","X-3","abc","","1"},
                })
            });
            string p1;
            List<string> t1 = Reprise.FileLines(xls, out p1);
            List<RepriseRow> x1 = Reprise.Parse(t1, DateTime.Today);
            Reprise.Match(w.Ims, w.Erp, x1);
            int[] d1 = Reprise.Import(w.Erp, x1);
            ImsCustomer ferhat = w.Ims.Customers.Values.First(c => c.Name == "SNC FERHAT");
            // Three rows come back because the header is skipped. X-3's date "abc" leaves that row
            // in error, and X-2's day number 45700 is expected to read as 2025-02-12. 50000 +
            // 25000.5 gives the 75000.5 balance.
            Ok(p1 == "" && x1.Count == 3 && d1[0] == 2 && d1[1] == 1 && Acct(w, ferhat, 0).Balance == 75000.5M
                && x1[1].Date == "2025-02-12",
                "T-ACC-09 .xlsx: 2 lines imported, 1 customer created, the error line left (" + string.Join(",", x1.Select(r => r.State).ToArray()) + ")");

            string csv = Path.Combine(w.Dir, "reprise.csv");
            // The file is written with a byte-order mark and a quoted amount containing a comma.
            // FileLines must strip the mark, so the header is still recognised, and must keep "12
            // 500,00" as one cell even though the separator is ';'.
            File.WriteAllText(csv, "Client;Référence;Date;Échéance;Montant\r\nEURL KACI;K-1;05/05/2025;05/06/2025;\"12 500,00\"\r\nEurl Kaci;K-2;06/05/2025;;7 500\r\nEURL KACI;K-3;06/05/2025;;\r\n", new UTF8Encoding(true));
            string p2;
            List<string> t2 = Reprise.FileLines(csv, out p2);
            List<RepriseRow> x2 = Reprise.Parse(t2, DateTime.Today);
            Reprise.Match(w.Ims, w.Erp, x2);
            int[] d2 = Reprise.Import(w.Erp, x2);
            ImsCustomer kaci = w.Ims.Customers.Values.First(c => c.Name == "EURL KACI");
            // K-3 has an empty amount, so it stays "erramount". 12500 + 7500 = 20000.
            Ok(p2 == "" && d2[0] == 2 && d2[1] == 1 && Acct(w, kaci, 0).Balance == 20000M && x2.Count == 3 && x2[2].State == "erramount",
                "T-ACC-09 .csv (;): 2 lines imported, 1 customer created, the line without amount left");

            // A workbook with a hidden sheet of old debts, after or before
            // « Dettes »: only the visible sheet is read …
            Func<string, bool, bool, List<string>> probe = (name, oldFirst, onlyOld) =>
            {
                // probe writes a workbook, reopens it as a zip and marks the sheet named 2024
                // hidden in xl/workbook.xml. It then rewrites the file and returns what FileLines
                // gives, or a single "ERROR " line if FileLines reports a problem. The two flags
                // choose the sheet order, or a workbook holding only the old sheet.
                string path = Path.Combine(w.Dir, name);
                var oldSheet = new KeyValuePair<string, List<string[]>>("2024", new List<string[]> { new string[] { "Client", "Référence", "Date", "Échéance", "Montant" }, new string[] { "EURL CACHE", "H-OLD", "10/01/2024", "", "9000" } });
                var debts = new KeyValuePair<string, List<string[]>>("Dettes", new List<string[]> { new string[] { "Client", "Référence", "Date", "Échéance", "Montant" }, new string[] { "EURL CACHE", "H-1", "10/01/2025", "", "1000" } });
                InvoiceImport.WriteXlsx(path, onlyOld ? new List<KeyValuePair<string, List<string[]>>> { oldSheet } : oldFirst ? new List<KeyValuePair<string, List<string[]>>> { oldSheet, debts } : new List<KeyValuePair<string, List<string[]>>> { debts, oldSheet });
                Dictionary<string, byte[]> entries = Zip.Read(File.ReadAllBytes(path));
                // The attribute is added by text replacement on the sheet element, so the tag must
                // match exactly as WriteXlsx emits it; otherwise nothing is hidden.
                entries["xl/workbook.xml"] = System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(entries["xl/workbook.xml"]).Replace("<sheet name=\"2024\"", "<sheet name=\"2024\" state=\"hidden\""));
                using (var zw = File.Create(path)) { Zip.Write(zw, entries.Select(kv => new KeyValuePair<string, byte[]>(kv.Key, kv.Value)).ToList()); }
                string e;
                var lines = Reprise.FileLines(path, out e);
                return e == "" ? lines : new List<string> { "ERROR " + e };
            };
            // a1 and a2 should each hold the header and the one visible row, whatever the position
            // of the hidden sheet. a3 has no visible sheet and must still yield its rows.
            List<string> a1 = probe("reprise-hidden-after.xlsx", false, false), a2 = probe("reprise-hidden-first.xlsx", true, false), a3 = probe("reprise-hidden-only.xlsx", false, true);
            // … and a workbook made ENTIRELY of hidden sheets is still read.
            Ok(a1.Count == 2 && a2.Count == 2 && a2[0].StartsWith("Client\t") && !a1.Concat(a2).Any(l => l.Contains("H-OLD"))
                && a3.Any(l => l.Contains("H-OLD")),
                "T-ACC-09 .xlsx with a hidden sheet of old debts (after or before the visible one): only the visible sheet is offered; a workbook whose sheets are all hidden is still read (" + string.Join(" | ", a1.Concat(a2).Concat(a3).Select(l => l.Replace("\t", " ")).ToArray()) + ")");

            // One write per import, never one per line.
            Ok(w.Erp.Appends == appends + 3, "T-ACC-09 one write per import (" + (w.Erp.Appends - appends) + ")");
            // Runs in a separate world, so its writes and customers do not affect the totals
            // checked above.
            RepriseDoublesHeadersAndEmptyClients(root);
        }

        // Reprise rules for a doubled line, no header
        // row with no customer on the first line, a customer cell left empty.
        static void RepriseDoublesHeadersAndEmptyClients(string root)
        {
            // A fresh world keeps the balances below independent of the first scenario.
            World w = NewWorld(root, "acc09b");
            ImsCustomer atlas = Cust(w, "SARL ATLAS");
            // A list that gives the same line twice, for a found and for a new
            // customer; the fifth line is a new debt.
            List<RepriseRow> pasted = Reprise.Parse(new string[]
            {
                "SARL ATLAS\tF-2025-1\t15/03/2025\t\t100 000",
                "SARL ATLAS\tF-2025-1\t15/03/2025\t\t100 000",
                "EURL NEUF\tF-2025-9\t15/03/2025\t\t50 000",
                "Eurl Neuf\tF-2025-9\t15/03/2025\t\t50 000",
                "SARL ATLAS\tF-2025-2\t15/03/2025\t\t100 000"
            }, DateTime.Today);
            // A row that repeats customer, reference, date and amount of an earlier row in the
            // same list is marked "twice" and left unticked. This holds even when the customer is
            // new and spelled differently, as with the fourth line.
            Reprise.Match(w.Ims, w.Erp, pasted);
            string pasteStates = string.Join(",", pasted.Select(r => r.State + (r.Tick ? "+" : "-")).ToArray());
            // Three ticked rows are written: two for the existing customer at 100000 each, giving
            // 200000, and one for the new customer, which is created once for 50000.
            int[] pd = Reprise.Import(w.Erp, pasted);
            ImsCustomer neuf = w.Ims.Customers.Values.FirstOrDefault(x => x.Name == "EURL NEUF");
            Ok(pasteStates == "found+,twice-,new+,twice-,found+" && pd[0] == 3 && pd[1] == 1
                && Acct(w, atlas, 0).Balance == 200000M && neuf != null && Acct(w, neuf, 0).Balance == 50000M,
                "T-ACC-09 the same line twice in one list (a found and a new customer): the second « " + L.T("erpRepTwice") + " », unticked; imported once (" + pasteStates + ")");
            // A line can still be ticked (two real debts with no reference, same day,
            // same amount: they look like a line twice but are not).
            List<RepriseRow> noRef = Reprise.Parse(new string[] { "SARL ATLAS\t\t01/04/2025\t\t700", "SARL ATLAS\t\t01/04/2025\t\t700" }, DateTime.Today);
            Reprise.Match(w.Ims, w.Erp, noRef);
            // The state is recorded before the tick is forced, because the manual tick would
            // otherwise hide whether Match flagged the row.
            bool twiceState = !noRef[1].Tick && noRef[1].State == "twice";
            noRef[1].Tick = true;
            // With the second row ticked by hand, both 700 rows are imported: 200000 + 1400 =
            // 201400.
            Reprise.Import(w.Erp, noRef);
            Ok(twiceState && Acct(w, atlas, 0).Balance == 201400M, "T-ACC-09 a line twice can still be ticked (two real debts with no reference, same day, same amount): both imported");

            // A paste with no header row and a first debt with a typo: the typo
            // is an « error » line, not a header to skip; a real header row is skipped.
            List<RepriseRow> noHeader = Reprise.Parse(new string[]
            {
                "SARL PREMIER\tF-1\t32/13/2025\t\t12a00",
                "SARL SECOND\tF-2\t01/02/2025\t\t5000"
            }, DateTime.Today);
            List<RepriseRow> withHeader = Reprise.Parse(new string[]
            {
                "Client\tN° facture\tDate (jj/mm/aaaa)\tÉchéance\tMontant TTC",
                "SARL SECOND\tF-2\t01/02/2025\t\t5000"
            }, DateTime.Today);
            // The first line's state is "errdate" even though its amount is also bad, so the date
            // is judged first.
            Ok(noHeader.Count == 2 && noHeader[0].Line == 1 && noHeader[0].Client == "SARL PREMIER" && noHeader[0].State == "errdate"
                && withHeader.Count == 1 && withHeader[0].Line == 2,
                "T-ACC-09 no header row and a first debt with a typo in both cells: listed as an error line (" + noHeader.Count + " rows); a header row is skipped");

            // A line whose Client cell is empty: the SAME row, from a .csv, an
            // .xlsx and a paste, gives the SAME state (« no customer named »).
            string csvE = Path.Combine(w.Dir, "empty-client.csv"), xlsE = Path.Combine(w.Dir, "empty-client.xlsx");
            // This .csv has no byte-order mark and a second, valid row, which is why fromCsv is
            // expected to hold two rows.
            File.WriteAllText(csvE, "Client;Référence;Date;Échéance;Montant\r\n;F-9;01/02/2025;;5000\r\nSARL X;F-10;01/02/2025;;100\r\n", new UTF8Encoding(false));
            InvoiceImport.WriteXlsx(xlsE, new List<KeyValuePair<string, List<string[]>>> { new KeyValuePair<string, List<string[]>>("Dettes", new List<string[]> { new string[] { "Client", "Référence", "Date", "Échéance", "Montant" }, new string[] { "", "F-9", "01/02/2025", "", "5000" } }) });
            string a, b;
            // same joins the raw cell texts and the state, so the three sources are compared on
            // exactly what Parse keeps.
            Func<RepriseRow, string> same = r => r.Client + "|" + r.Ref + "|" + r.DateText + "|" + r.AmountText + "|" + r.State;
            List<RepriseRow> fromCsv = Reprise.Parse(Reprise.FileLines(csvE, out a), DateTime.Today);
            List<RepriseRow> fromXls = Reprise.Parse(Reprise.FileLines(xlsE, out b), DateTime.Today);
            // PasteLines splits pasted text on its line breaks; the leading tab gives the same
            // empty first cell as the file sources.
            List<RepriseRow> fromPaste = Reprise.Parse(Reprise.PasteLines("\tF-9\t01/02/2025\t\t5000\r\n"), DateTime.Today);
            Ok(a == "" && b == "" && same(fromCsv[0]) == "|F-9|01/02/2025|5000|errclient" && same(fromXls[0]) == same(fromCsv[0]) && same(fromPaste[0]) == same(fromCsv[0]) && fromCsv.Count == 2,
                "T-ACC-09 an empty Client cell: the same row from a .csv, an .xlsx and a paste (" + same(fromCsv[0]) + " / " + (fromXls.Count > 0 ? same(fromXls[0]) : "none") + " / " + same(fromPaste[0]) + ")");
        }

        // ─ Performance: 1,000 CUSTOMERS, 20,000 INVOICES, 30,000 PAYMENTS ───
        // Every account is worked out in under half a second, and the balances
        // add up to the invoices on credit plus the opening debts, less the payments.
        static void Perf(string root)
        {
            // An in-memory ERP store marked Loaded, filled directly, so only account computation
            // is timed.
            ImsStore ims = new ImsStore(Path.Combine(root, "perf"));
            ErpStore erp = new ErpStore(ims) { Loaded = true };
            // A fixed seed makes the generated dates, customers and amounts repeat on every run.
            Random rnd = new Random(7);
            ims.Items[1] = new ImsItem { Id = 1, Number = "1" };
            for (int id = 1; id <= 1000; id++)
                ims.Customers[id] = new ImsCustomer { Id = id, Name = "Client " + id };
            string[] modes = { "CASH", "CHEQUE", "VIREMENT", "TERME" };
            decimal owed = 0M, paid = 0M;
            for (int n = 1; n <= 20000; n++)
            {
                ImsDoc doc = new ImsDoc
                {
                    No = "FAC-2026-" + n.ToString("00000", IC),
                    Type = "FAC",
                    Status = "valid",
                    Date = DateTime.Today.AddDays(-rnd.Next(400)).ToString("yyyy-MM-dd", IC),
                    CustomerId = 1 + rnd.Next(1000),
                    TvaRate = 19M,
                    Payment = modes[rnd.Next(4)]
                };
                doc.DueDate = doc.Date;
                doc.CustName = "Client " + doc.CustomerId;
                doc.Lines.Add(new ImsLine { ItemId = 1, Qty = 1 + rnd.Next(5), Price = 1000 + rnd.Next(90000) });
                ims.Docs.Add(doc);
                // Only VIREMENT and TERME invoices add to the expected debt; CASH and CHEQUE
                // invoices add nothing here.
                owed += doc.Payment == "VIREMENT" || doc.Payment == "TERME" ? doc.Net : 0M;
            }
            for (int n = 1; n <= 30000; n++)
            {
                PayRow pay = new PayRow
                {
                    Seq = n,
                    Kind = n % 10 == 0 ? "OB" : "PAY",
                    Date = DateTime.Today.AddDays(-rnd.Next(400)).ToString("yyyy-MM-dd", IC),
                    CustomerId = 1 + rnd.Next(1000),
                    Mode = "CASH",
                    Amount = 1000 + rnd.Next(50000)
                };
                // Every tenth payment is an opening debt of kind "OB" with Expected set to its
                // date, and it adds to what is owed; every other payment reduces it.
                if (pay.Kind == "OB")
                {
                    pay.Expected = pay.Date;
                    owed += pay.Amount;
                }
                else
                    paid += pay.Amount;
                erp.Payments.Add(pay);
            }
            // The first, untimed call absorbs one-time costs, so the stopwatch measures a warm
            // pass.
            Accounts.All(ims, erp, DateTime.Today);          // once before the timed pass
            Stopwatch watch = Stopwatch.StartNew();
            List<AccountState> all = Accounts.All(ims, erp, DateTime.Today);
            watch.Stop();
            // The sum must match owed − paid exactly, and decimal keeps that comparison free of
            // rounding drift.
            Ok(watch.ElapsedMilliseconds < 500 && all.Count == 1000 && all.Sum(s => s.Balance) == owed - paid,
                "T-ACC-13 1,000 customers, 20,000 invoices, 30,000 payments: every account in " + watch.ElapsedMilliseconds + " ms (< 500), the balances add up exactly");
        }

        // ─ ONE text typed, it is looked for everywhere (search) ─────
        // Every typed word, as it comes, in any order, case and accents
        // ignored, Latin or Arabic; nothing typed is everyone.
        static void Search(string root)
        {
            // Three customers give a known list, so each query is checked against the exact names
            // it returns.
            World w = NewWorld(root, "search");
            ImsCustomer nour = Cust(w, "شركة النور للتجارة");                        // a name in Arabic, « شركة » and « للتجارة » included
            ImsCustomer benali = w.Erp.SaveCustomer(new ImsCustomer { Name = "SARL BENALI", Phone = "0550 12 34 56", Nif = "000216001234567" });
            Cust(w, "ETS HAMMOUDI");
            List<AccountState> rows = Accounts.All(w.Ims, w.Erp, DateTime.Today);
            // hits joins, in account order, the names of all accounts that Accounts.Matches
            // accepts for the query, so "" means no match.
            Func<string, string> hits = q => string.Join(",", rows.Where(a => Accounts.Matches(a, q)).Select(a => a.Name).ToArray());
            // Each word of the query must appear somewhere, in any order. "12 34" is a two-word
            // query found in the phone number, and "216001" is a run of digits inside the NIF. A
            // blank query returns every account.
            Ok(hits("النور") == nour.Name                                            // one Arabic word of the name
                && hits("شركة النور") == nour.Name && hits("للتجارة شركة") == nour.Name
                && hits("مؤسسة") == ""                                               // an Arabic word the name does not have
                && (hits("  ") == string.Join(",", rows.Select(a => a.Name).ToArray()))   // nothing typed: everyone
                && hits("benali sarl") == benali.Name && hits("Bénali") == benali.Name   // any order, accents ignored
                && hits("12 34") == benali.Name && hits("216001") == benali.Name
                && hits("hamm") == "ETS HAMMOUDI" && hits("xyz") == "",              // a substring, a miss is nothing
                "search: an Arabic name by one or two of its words (any order), nothing for another Arabic word; Latin words in any order, accents ignored; 3+ digits of the phone or the NIF; nothing typed = everyone");
        }
    }
}
