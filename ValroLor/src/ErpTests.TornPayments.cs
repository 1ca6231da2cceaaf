using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ValroLor {
    public static partial class ErpTests {
        // T-ACC-08: payments.tsv read whole then truncated, and its failure modes.
        static void Torn(string root) {
            World wb = NewWorld(root, "acc08");
            ImsCustomer cust = Cust(wb, "Client T");
            string path = Path.Combine(wb.Dir, "payments.tsv");
            Action<string> rawAppend = s => {
                using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write)) {
                    byte[] ba = (new UTF8Encoding(false)).GetBytes(s);
                    fs.Write(ba, 0, ba.Length);
                }
            };
            wb.Erp.RecordPayment(cust.Id, Day(0), "CASH", 100m, "");           // seq 1 on its own
            rawAppend(2 + "\t" + ImsStore.Now() + "\tu\tPAY\t" + Day(0) + "\t" + cust.Id + "\tCASH\t12"); // no tab, no end
            World ad = Reload(wb);
            Ok(ad.Erp.Payments.Count == 1 && ad.Erp.Torn.Count == 1 && ad.Erp.Torn[0].Value == 3 && ad.Erp.NextSeq() == 2,
                "T-ACC-08 a row cut inside 'amount' is skipped (line 3), not counted in seq");
            ad.Erp.RecordPayment(cust.Id, Day(0), "CASH", 200m, "");   // appended behind the cut row: one line, comes back as Torn
            World ae = Reload(wb);
            Ok(ae.Erp.Payments.Count == 2 && ae.Erp.Payments[1].Seq == 2 && ae.Erp.Payments[1].Amount == 200m
                && ae.Erp.Torn.Count == 1 && ae.Erp.Torn[0].Value == 3
                && Accounts.Of(ae.Ims, ae.Erp, cust.Id, DateTime.Today).Balance == -300.0m,
                "T-ACC-08 the cut row, made a whole line by the next append, stays skipped; the next valid row (seq 2) loads");

            rawAppend("3\t" + ImsStore.Now() + "\tu\tPAY\t" + Day(0) + "\t" + cust.Id + "\tCASH\t50.00\t\t\t\t\t\t\tnote\t\r\n");   // no 'end'
            rawAppend("4\t" + ImsStore.Now() + "\tu\tPAY\t" + Day(0) + "\t" + cust.Id + "\tCASH\t50.00\t\t\t\t\t\t\tnote\t.\textra\r\n"); // 17 columns
            rawAppend("5\t" + ImsStore.Now() + "\tu\tPAY\t" + Day(0) + "\t" + cust.Id + "\tCASH\t50,00\t\t\t\t\t\t\t\t.\r\n");      // unreadable amount
            rawAppend("99\t" + ImsStore.Now() + "\tu\tPAY\tlater\t" + cust.Id + "\tCASH\t50.00\t\t\t\t\t\t\t\t.\r\n");             // a date we can't read
            rawAppend("\0\0\0\0\0\0");                                                                                          // looks like a line (NUL), not seq
            World af = Reload(wb);
            Ok(af.Erp.Payments.Count == 2 && af.Erp.Torn.Count == 6 && af.Erp.NextSeq() == 3
                && af.Erp.Warnings.Count == 1 && af.Erp.Warnings[0] == af.Erp.TornText() && af.Erp.Bad == "",
                "T-ACC-08 'end' missing, an extra tab, an unreadable amount or date, a NUL tail: each skipped; one remark per load; seq after the last valid row (" + af.Erp.TornText() + ")");
            PayRow after = af.Erp.RecordPayment(cust.Id, Day(0), "CASH", 300m, "");
            World ag = Reload(wb);
            Ok(after.Seq == 3 && ag.Erp.Payments.Count == 3 && ag.Erp.Payments.Last().Amount == 300m && ag.Erp.Torn.Count == 6
                && Accounts.Of(ag.Ims, ag.Erp, cust.Id, DateTime.Today).Balance == -600.0m,
                "T-ACC-08 after the NUL tail the next row is appended on its own line and loads");
            Ok(ag.Ims.Loaded && ag.Ims.LoadWarnings.Count == 0, "T-ACC-08 the damaged rows never touch the stock and the invoices");

            // payments.tsv that is not a payment log: accounts read only, invoices unaffected
            World al = NewWorld(root, "acc08b");
            ImsCustomer cu = Cust(al, "Client U");
            File.WriteAllText(Path.Combine(al.Dir, "payments.tsv"), "date\tamount\r\n2025-01-01\t100\r\n"); // a CSV with a header (a bare one scans as empty)
            World bl = Reload(al);
            string busy = Err(() => bl.Erp.RecordPayment(cu.Id, Day(0), "CASH", 10m, ""));
            ImsDoc inv = new ImsDoc { Type = "FAC", Date = Day(0), CustName = "X", CustAddress = "Y", TvaRate = 19m, Payment = "CASH" };
            inv.Lines.Add(new ImsLine { ItemId = bl.Item.Id, Qty = 1m, Price = 10m });
            string why = Err(() => bl.Ims.Validate(inv));
            Ok(bl.Erp.Bad == "payments.tsv" && !bl.Erp.CanWrite && busy == L.F("erpBadFile", "payments.tsv") && bl.Erp.Warnings.Contains(L.F("erpBadFile", "payments.tsv")) && why == null && inv.No != ""
                && File.ReadAllText(Path.Combine(al.Dir, "payments.tsv")).StartsWith("date\tamount"),
                "T-ACC-08 payments.tsv not ours: accounts read only (red notice), the file untouched, an invoice still validates");

            ImsDoc bill = new ImsDoc { Type = "FAC", Date = Day(0), CustomerId = cu.Id, CustName = cu.Name, CustAddress = "Alger", TvaRate = 19m, Payment = "VIREMENT" };
            bill.Lines.Add(new ImsLine { ItemId = bl.Item.Id, Qty = 1m, Price = 400000m });
            bl.Ims.Validate(bill);   // a bill, so Owes is non-empty (Net is computed at validation; Line reads the cache)
            AccountState sa = Accounts.Of(bl.Ims, bl.Erp, cu.Id, DateTime.Today);
            var all = Accounts.All(bl.Ims, bl.Erp, DateTime.Today);
            Ok(sa.Unknown && sa.Tone == "bad" && sa.Line == bl.Erp.BadText && sa.Line == L.F("erpBadFile", "payments.tsv")
                && Accounts.Question(sa) == L.F("erpBalUnknown", "payments.tsv")
                && all.All(a => a.Unknown && a.Line == sa.Line),
                "T-ACC-08 payments.tsv not readable: every account is 'unknown' with the red reason as its line (never 'Owes " + bill.Net + "'), and the validation question says so: '" + Accounts.Question(sa) + "'");

            // payments.tsv in use by another program: the same read only
            World aj = NewWorld(root, "acc08c");
            ImsCustomer cax = Cust(aj, "Client Busy");
            aj.Erp.RecordPayment(cax.Id, Day(0), "CASH", 100m, "");
            string tsv = Path.Combine(aj.Dir, "payments.tsv");
            using (new FileStream(tsv, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                var locked = new ErpStore(aj.Ims); locked.Load();
                Ok(locked.Bad == "payments.tsv" && locked.BadBusy && !locked.CanWrite && locked.Warnings.Contains(L.F("erpBusyFile", "payments.tsv")) && !locked.Warnings.Contains(L.F("erpBadFile", "payments.tsv"))
                    && locked.BadText == L.F("erpBusyFile", "payments.tsv"),
                    "T-ACC-08 payments.tsv held by another program at start: read only with 'in use by another program... do not restore it', not 'restore it from the backup'");
            }
            // 0.1 s lock: open attempts at 0, 0.2 and 0.4 s (3 tries over 0.6 s), so reading succeeds on the next try
            FileStream lockF = new FileStream(tsv, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            Thread release = new Thread(() => { Thread.Sleep(100); lockF.Dispose(); });
            release.Start();
            var retry = new ErpStore(aj.Ims); retry.Load();
            release.Join();
            Ok(retry.Bad == "" && retry.CanWrite && retry.Payments.Count == 1,
                "T-ACC-08 payments.tsv released 0.1 s later: read on the next try (3 tries over 0.6 s)");

            TornRowRulesAndSpecialFiles(root);
        }

        // T-ACC-08: the detection rules (signed or zero amount) and
        // the special files (BOM-only, empty, open in Excel).
        static void TornRowRulesAndSpecialFiles(string root) {
            // A signed amount, a zero amount, a signed old debt (OB), a customer_id 0 and a copied line are skipped
            // and reported on load; the valid rows around them load.
            World wx = NewWorld(root, "acc08n");
            ImsCustomer cpn = Cust(wx, "Client Neg");
            Opening(wx, cpn, "N-1", "2025-01-01", "2025-02-01", 10000m);
            string tsv = Path.Combine(wx.Dir, "payments.tsv");
            Func<int, string, int, string, string> rawRow = (seq, kind, cust, amount) =>
                seq + "\t" + ImsStore.Now() + "\tu\t" + kind + "\t" + "2025-03-01" + "\t" + cust + "\tCASH\t" + amount
                + "\t\t\t\t\t\t\t\t" + "." + "\r\n";
            string dupLine = File.ReadAllLines(tsv, Encoding.UTF8)[1] + "\r\n";   // a copy of the recorded PAY line
            File.AppendAllText(tsv,
                rawRow(2, "PAY", cpn.Id, "-5000.00")      // a negative payment would raise what they owe
                + rawRow(3, "PAY", cpn.Id, "0.00")        // a payment of 0 replaces nothing, like a row without amount
                + rawRow(4, "OB", cpn.Id, "-3000.00")     // a signed old debt raises what they owe
                + rawRow(5, "PAY", cpn.Id, "+100.00")     // a signed amount cannot be trusted
                + rawRow(6, "PAY", 0, "500.00")           // customer_id 0, a walk-in
                + dupLine                                  // copied whole: seq 1 twice.
                + rawRow(7, "PAY", cpn.Id, "2000.00"),    // a valid one, after the rejected rows
                new UTF8Encoding(false));
            World wy = Reload(wx);
            AccountState sy = Accounts.Of(wy.Ims, wy.Erp, cpn.Id, DateTime.Today);
            var ally = Accounts.All(wy.Ims, wy.Erp, DateTime.Today);
            Ok(wy.Erp.Payments.Select(x => x.Seq).SequenceEqual(new[] { 1, 7 })
                && wy.Erp.Torn.Select(t => t.Value).SequenceEqual(new[] { 3, 4, 5, 6, 7, 8 })
                && wy.Erp.Warnings.Contains(wy.Erp.TornText())
                && sy.Balance == 8000.0m && sy.Unapplied == 0m && ally.Sum(x => x.Balance) == 8000.0m && wy.Erp.NextSeq() == 8,
                "T-ACC-08 a payment of -5 000, 0 or +100, an old debt of -3 000, a payment of customer 0 and a line copied whole (seq 1 twice) are skipped and reported (lines "
                + string.Join(",", wy.Erp.Torn.Select(t => t.Value.ToString(IC)).ToArray()) + "): owes 10 000 - 2 000 = 8 000 (got " + sy.Balance + ")");

            // Byte order mark only, 0 bytes, and payments.tsv open in Excel.
            World wb2 = NewWorld(root, "acc08bom");
            ImsCustomer cb2 = Cust(wb2, "Client Bom");
            string p2 = Path.Combine(wb2.Dir, "payments.tsv");
            File.WriteAllBytes(p2, new byte[] { 0xEF, 0xBB, 0xBF });
            World wm = Reload(wb2);
            string busy = Err(() => wm.Erp.RecordPayment(cb2.Id, Day(0), "CASH", 1000m, ""));
            bool missingAsk = wm.Erp.Bad == "payments.tsv" && !wm.Erp.BadBusy && !wm.Erp.CanWrite && busy == L.F("erpBadFile", "payments.tsv")
                && new FileInfo(p2).Length == 3;
            File.WriteAllBytes(p2, new byte[0]);
            World wmb = Reload(wb2);
            wmb.Erp.RecordPayment(cb2.Id, Day(0), "CASH", 1000m, "");
            World wn = Reload(wb2);
            Ok(missingAsk && wmb.Erp.Bad == "" && wn.Erp.Bad == "" && wn.Erp.Payments.Count == 1
                && File.ReadAllText(p2, new UTF8Encoding(false)).StartsWith("seq\ttime\tuser\tkind\tdate\tcustomer_id\tmode\tamount\tref\tbank\texpected\talloc\tlink\tby\tnote\tend\r\n"),
                "T-ACC-08 payments.tsv holding only a byte order mark: read only ('" + busy + "'), the file untouched; an empty file (0 bytes) gets its header with the first payment");
            // The error right before writing: payments.tsv open in Excel during the pre-lock reload.
            World wo = NewWorld(root, "acc08xl");
            ImsCustomer co = Cust(wo, "Client Excel");
            PayRow prepared = wo.Erp.RecordPayment(co.Id, Day(0), "CASH", 100m, "");
            string p3 = Path.Combine(wo.Dir, "payments.tsv");
            byte[] kept = File.ReadAllBytes(p3);
            int kept3 = wo.Erp.Payments.Count;
            string busyN, busyV;
            using (new FileStream(p3, FileMode.Open, FileAccess.Read, FileShare.Read)) {   // FILE_SHARE_READ: a read still passes, a write is refused
                busyN = Err(() => wo.Erp.RecordPayment(co.Id, Day(0), "CASH", 200m, ""));
                busyV = Err(() => wo.Erp.VoidRow(prepared.Seq, "typed twice"));
            }
            bool keptExcel = busyN == L.F("imsErrFileBusy", "payments.tsv")
                && busyV == busyN
                && File.ReadAllBytes(p3).SequenceEqual(kept)
                && wo.Erp.Payments.Count == kept3 && wo.Erp.NextSeq() == prepared.Seq + 1;
            Ok(keptExcel,
                "T-ACC-08 payments.tsv open in Excel: Record payment and Cancel this line say '" + busyN + "', nothing written");
        }
    }
}
