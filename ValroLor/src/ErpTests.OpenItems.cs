/*
 * Runs the customer-account checks in one long sequence: invoices and opening debts are created in
 * fresh test worlds, payments are recorded, allocated or voided, and each resulting AccountState
 * is compared with hand-worked amounts, dates and tones. Most steps build on the same world and
 * customers created earlier, so the order matters: balances such as 5 950 carry forward from one
 * check to the next. Settings changed for a check are removed right after they are read, so later
 * accounts see the defaults again. Other test groups are started from inside the sequence with the
 * same root folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ValroLor {
  public static partial class ErpTests {
    /// <summary>Open items and allocated payments.</summary>
    private static void OpenItemsAndPayments(string root) {
      ErpTests.World w = NewWorld(root, "acc01");
      ImsCustomer a = Cust(w, "Client A");
      // Paid at issue: cash, bank cheque.
      ImsDoc c = Invoice(w, a, "CASH",     1000, 30, null);
      ImsDoc d = Invoice(w, a, "CHEQUE",   1000, 30, null);
      ImsDoc e = Invoice(w, a, "VIREMENT", 2000, 30, null);
      ImsDoc g = Invoice(w, a, "TERME",    3000, 30, null);
      AccountState s0 = Acct(w, a);
      // The expected nets are the base plus 19 %: 1 000 gives 1 190, 2 000 gives 2 380 and 3 000
      // gives 3 570. The cash invoice carries 12 more, giving 1 202.
      Ok(c.Net == 1202 && d.Net == 1190 && e.Net == 2380 && g.Net == 3570,
        "T-ACC-01 invoices: cash 1 202 (stamp 12), cheque 1 190, transfer 2 380, On account 3 570 (got " + c.Net + " / " + d.Net + " / " + e.Net + " / " + g.Net + ")");
      // Only the transfer and On account invoices stay open, so the balance is 2 380 + 3 570 = 5
      // 950.
      Ok(Item(s0, c.No).Rest == 0 && Item(s0, c.No).PaidAtIssue && Item(s0, d.No).Rest == 0 && Item(s0, d.No).PaidAtIssue
        && Item(s0, e.No).Rest == 2380 && Item(s0, g.No).Rest == 3570
        && s0.Balance == 5950 && s0.Overdue == 0 && s0.Tone == "amber",
        "T-ACC-01 cash and cheque paid at issue, transfer and On account open: balance 5 950, nothing overdue (got " + s0.Balance + ", " + s0.Line + ")");
      // The On account invoice is expected to fall due at Day(30), the end of its 30-day term. The
      // transfer invoice is expected to fall due at Day(0), its own date.
      Ok(Item(s0, g.No).Due == Day(30) && Item(s0, e.No).Due == Day(0),
        "T-ACC-01 due date: the settlement date of an On account invoice, the invoice date otherwise");
      // The setting "acc.paidatissue.until.CHEQUE": a cheque invoice dated before that day stays
      // paid at issue, one dated from that day on is open.
      w.Ims.Settings["acc.paidatissue.until.CHEQUE"] = Day(1);
      // The cheque invoice is dated Day(0). A cutoff of Day(1) is after its date, so it stays paid
      // at issue and owes 0.
      bool until1 = Item(Acct(w, a), d.No).Rest == 0;
      w.Ims.Settings["acc.paidatissue.until.CHEQUE"] = Day(0);
      // With the cutoff moved to Day(0), the invoice date is no longer before it, so the full 1
      // 190 is open.
      bool until2 = Item(Acct(w, a), d.No).Rest == 1190;
      w.Ims.Settings.Remove("acc.paidatissue.until.CHEQUE");
      Ok(until1 && until2,
        "T-ACC-01 acc.paidatissue.until.CHEQUE: a cheque invoice dated before it stays paid at issue, one from that date is open");
      // A cancelled invoice is no debt.
      ImsDoc dbt = Invoice(w, a, "TERME", 500, 30, null);
      // The number is read before Cancel so the invoice can still be looked up by it afterwards.
      string dno = dbt.No;
      w.Ims.Cancel(dbt, "test");
      // The cancelled invoice (500 base, 595 net) must not show as an item, and the balance stays
      // at the earlier 5 950.
      Ok(Item(Acct(w, a), dno) == null && Acct(w, a).Balance == 5950,
        "T-ACC-01 a cancelled invoice is no debt");
      // A proforma is no sale, no debt.
      ImsDoc pro = new ImsDoc { Type = "PRO", Date = Day(0), CustomerId = a.Id, CustName = a.Name, TvaRate = 19, Payment = "TERME", DueDate = Day(10) };
      pro.Lines.Add(new ImsLine { ItemId = w.Item.Id, Qty = 1, Price = 9999m });
      // The proforma is validated with a 9 999 line, yet the balance must not move.
      w.Ims.Validate(pro);
      Ok(Acct(w, a).Balance == 5950, "T-ACC-01 a proforma is no debt");
      // A payment is allocated over the debts oldest first; the rest is an advance, which a later
      // invoice consumes.
      ImsCustomer b = Cust(w, "Client B");
      PayRow o1 = Opening(w, b, "F-1", "2025-01-01", "2025-01-31", 100000);
      PayRow o2 = Opening(w, b, "F-2", "2025-03-01", "2025-03-31", 50000);
      // The 120 000 pays F-1's 100 000 first. The remaining 20 000 goes on F-2, leaving 30 000.
      // F-2 was due 2025-03-31, so those 30 000 count as overdue.
      PayRow p1 = w.Erp.RecordPayment(b.Id, Day(0), "VIREMENT", 120000m, "VIR 1");
      AccountState s = Acct(w, b);
      Ok(Item(s, o1.Key).Rest == 0 && Item(s, o2.Key).Rest == 30000 && s.Balance == 30000 && s.Overdue == 30000,
        "T-ACC-02 120 000 paid: the oldest 100 000 settled, 20 000 on the next (30 000 left, overdue) (got balance " + s.Balance + ")");
      // Applied.Count is 2 because the single payment touched both debts. Unapplied is 0 because
      // all of it was used.
      Ok(ItemState(Item(s, o2.Key)) == "late" && s.Payments.Count == 1 && s.Payments[0].Applied.Count == 2 && s.Payments[0].Unapplied == 0,
        "T-ACC-02 the payment shows what it settled; the partly paid debt is late");
      // After this payment, 50 000 is paid against the 30 000 still owed. The 20 000 left over
      // becomes an advance, so the balance is -20 000 and the tone is blue.
      w.Erp.RecordPayment(b.Id, Day(0), "VERSEMENT", 50000m);
      AccountState s2 = Acct(w, b);
      Ok(s2.Balance == -20000m && s2.Tone == "blue" && s2.Unapplied == 20000 && s2.Overdue == 0,
        "T-ACC-02 a payment above the debts leaves an advance of 20 000 (blue line: " + s2.Line + ")");
      // The new invoice nets 50 000 × 1.19 = 59 500. The 20 000 advance is consumed by it, leaving
      // 39 500.
      ImsDoc dA = Invoice(w, b, "TERME", 50000, 30, null);
      AccountState s3 = Acct(w, b);
      Ok(dA.Net == 59500 && Item(s3, dA.No).Paid == 20000 && Item(s3, dA.No).Rest == 39500
        && s3.Balance == 39500 && s3.Unapplied == 0,
        "T-ACC-02 the advance is applied to the later invoice: 59 500 - 20 000 = 39 500 still owed (got " + s3.Balance + ")");
      // An explicit allocation settles the chosen debt, even a newer one.
      ImsCustomer custC = Cust(w, "Client C");
      PayRow oOld = Opening(w, custC, "OLD", "2025-01-01", "2025-01-01", 10000);
      PayRow oNew = Opening(w, custC, "NEW", "2025-06-01", "2025-06-01", 10000);
      // The explicit allocation names the newer debt. The oldest-first order is bypassed, and the
      // older 10 000 stays open and overdue.
      w.Erp.RecordPayment(custC.Id, Day(0), "CASH", 10000m, "", "", "", new[] { Al(oNew.Key, 10000) });
      AccountState s4 = Acct(w, custC);
      Ok(Item(s4, oNew.Key).Rest == 0 && Item(s4, oOld.Key).Rest == 10000 && s4.Overdue == 10000,
        "T-ACC-03 10 000 explicitly applied to the newer debt: it is paid, the older stays overdue");
      // An allocation beyond what the debt owes is capped; an unknown key is ignored and the
      // unallocated part goes to the oldest debt.
      ImsCustomer c3b = Cust(w, "Client C2");
      PayRow o3 = Opening(w, c3b, "A", "2025-01-01", "2025-01-01", 8000);
      PayRow o4 = Opening(w, c3b, "B", "2025-02-01", "2025-02-01", 5000);
      // The row is appended directly with a raw Alloc text of key:amount pairs separated by
      // semicolons. This allows an over-allocation and an unknown key that the recording path
      // would not build.
      w.Erp.AppendPayments(new List<PayRow> { new PayRow {
        Kind = "PAY", Date = Day(0), CustomerId = c3b.Id, Mode = "CASH", Amount = 12000m,
        Alloc = o4.Key + ":9000.00;FAC-9999-0001:1000.00" } });
      AccountState s6 = Acct(w, c3b);
      // Of the 12 000, only 5 000 goes to B because its cap is what B owes. The 1 000 for the
      // unknown key is dropped. The remaining 7 000 goes to the oldest debt A, so 8 000 − 7 000 =
      // 1 000 is left.
      Ok(Item(s6, o4.Key).Rest == 0 && Item(s6, o3.Key).Rest == 1000 && s6.Balance == 1000,
        "T-ACC-03 an allocation above what is owed is capped (5 000 of 9 000), an unknown key and the rest go to the oldest: 1 000 left (got " + s6.Balance + ")");
      // The user's own allocation cannot go over what is received.
      Ok(Err(() => w.Erp.RecordPayment(c3b.Id, Day(0), "CASH", 100m, "", "", "", new[] { Al(o3.Key, 200) })) != null,
        "T-ACC-03 applying more than the amount received is refused");
      // Due date and days overdue: effective due date included, first overdue day is due + 1.
      ImsCustomer d2 = Cust(w, "Client D");
      // The debt is dated Day(-40) and due Day(-10). The third argument of Acct sets the day the
      // account is viewed from.
      PayRow oD = Opening(w, d2, "D-1", Day(-40), Day(-10), 5000);
      AccountState before = Acct(w, d2, -11), edge = Acct(w, d2, -10), plus1 = Acct(w, d2, -9);
      // Viewed at -11 or -10 the debt is not yet late. At -9 it is 1 day late, and viewed today it
      // is 10 days late.
      Ok(before.Overdue == 0 && edge.Overdue == 0 && edge.OldestDays == 0 && plus1.Overdue == 5000 && plus1.OldestDays == 1
        && Acct(w, d2, 0).OldestDays == 10,
        "T-ACC-04 due date -1 day and the due date itself: not overdue; +1 day: overdue 1 day; today: 10 days");
      ImsDoc dOb = Invoice(w, d2, "TERME", 1000, 30, null); // On account: falls due 30 days after its date
      // A 30-day On account invoice is not late on day 30 and is 1 day late on day 31.
      Ok(Item(Acct(w, d2, 30), dOb.No).DaysLate == 0 && Item(Acct(w, d2, 31), dOb.No).DaysLate == 1,
        "T-ACC-04 an On account invoice is overdue the day after its settlement date");
      // The tolerance: a residue below 100 DA on an overdue debt is not counted as overdue.
      w.Erp.RecordPayment(d2.Id, Day(0), "CASH", 4950m, "", "", "",
        new[] { Al(oD.Key, 4950) });
      AccountState sT = Acct(w, d2);
      Ok(Item(sT, oD.Key).Rest == 50 && sT.Overdue == 0 && sT.OldestDays == 0,
        "T-ACC-04 50 DA left on an overdue debt: below the tolerance (100 DA), not counted as overdue");
      // Lowering the tolerance to 10 makes the 50 left count. It has been overdue since Day(-10),
      // so the debt shows 10 days.
      w.Ims.Settings["acc.tolerance"] = "10";
      AccountState sT2 = Acct(w, d2);
      w.Ims.Settings.Remove("acc.tolerance");
      Ok(sT2.Overdue == 50 && sT2.OldestDays == 10,
        "T-ACC-04 with acc.tolerance = 10 the 50 DA are overdue (10 days)");
      // An old debt taken over as an open item.
      ImsCustomer custE = Cust(w, "Client E");
      // No due date is given, so the item is expected to fall due on 2024-11-02. Its key is OB-
      // followed by the row's Seq.
      PayRow oOpen = Opening(w, custE, "F-2024-77", "2024-11-02", "", 12345.67m); // no due date: due on its date
      AccountState se = Acct(w, custE);
      OpenItem oe = Item(se, oOpen.Key);
      Ok(oe != null && oe.Kind == "OB" && oe.Ref == "F-2024-77" && oe.Due == "2024-11-02" && oe.Amount == (1234567m/100m)
        && se.Balance == 1234567m/100m && oOpen.Key == "OB-" + oOpen.Seq,
        "T-ACC-05 an old debt is an open item OB-<seq> with its reference, its date as due date, 12 345.67 owed");
      // An invoice with a typed name only: its customer is 0.
      ImsCustomer cL = Cust(w, "Client Legacy");
      // Both invoices get no customer card, only a typed name. "CLIENT LEGACY" must still land on
      // the "Client Legacy" card, because names are matched ignoring case.
      ImsDoc legacy = Invoice(w, null, "TERME", 2000, 30, "CLIENT LEGACY");
      ImsDoc lost   = Invoice(w, null, "TERME", 3000, 30, "Inconnu Sans Fiche");
      List<AccountState> all = Accounts.All(w.Ims, w.Erp, DateTime.Today);
      // Accounts.All must list "Inconnu Sans Fiche" as its own id-0 account. A lowercase lookup of
      // that name finds it, while a name with no card and no invoice returns null.
      Ok(legacy.CustomerId == 0 && Item(Acct(w, cL), legacy.No) != null
        && all.Any(x => x.CustomerId == 0 && x.Name == "Inconnu Sans Fiche" && x.Balance == lost.Net)
        && Accounts.Of(w.Ims, w.Erp, 0, "inconnu sans fiche", DateTime.Today).Balance == lost.Net
        && Accounts.Of(w.Ims, w.Erp, 0, "Nobody", DateTime.Today) == null,
        "T-ACC-06 customer id 0: matched by name ignoring case; a name with no card has its own account; a name with neither card nor invoice has none");
      // Cancel by line.
      ImsCustomer cancelC = Cust(w, "Client G");
      PayRow oCancel = Opening(w, cancelC, "G-1", "2025-01-01", "2025-02-01", 7000);
      PayRow payC = w.Erp.RecordPayment(cancelC.Id, Day(0), "CASH", 3000, "R1");
      // The opening of 7 000 minus the 3 000 cash payment leaves 4 000.
      Ok(Acct(w, cancelC).Balance == 4000, "T-ACC-07 before: 7 000 - 3 000 = 4 000");
      w.Erp.VoidRow(payC.Seq, "typed twice");
      // Voiding the payment restores the 7 000. The row moves from Payments to Voided instead of
      // disappearing.
      Ok(Acct(w, cancelC).Balance == 7000 && Acct(w, cancelC).Voided.Count == 1 && Acct(w, cancelC).Payments.Count == 0,
        "T-ACC-07 the payment cancelled: 7 000 owed again, the line kept as cancelled");
      w.Erp.VoidRow(oCancel.Seq, "wrong customer");
      AccountState sC = Acct(w, cancelC);
      // Voiding the opening debt removes the item itself. The balance drops to 0 and both voids
      // are listed.
      Ok(sC.Balance == 0 && sC.Items.Count == 0 && sC.Voided.Count == 2,
        "T-ACC-07 the old debt cancelled: nothing owed");
      // Three refusals are checked, each with its own message: a second void of the same row, a
      // Seq 1 000 past the last row, and a reason that is only blank.
      Ok(Err(() => w.Erp.VoidRow(oCancel.Seq, "again")) == L.T("erpErrVoided")
        && Err(() => w.Erp.VoidRow(oCancel.Seq + 1000, "x")) == L.T("erpErrNoLine")
        && Err(() => w.Erp.VoidRow(oCancel.Seq, " ")) == L.T("imsErrReason"),
        "T-ACC-07 a line cannot be cancelled twice, an unknown line is refused, a reason is required");
      // Reloaded from payments.tsv: the same accounts, nothing marked as damaged.
      PayRow lastPay = w.Erp.Payments.Last();
      ErpTests.World c7 = Reload(w);
      // The reloaded copy must have as many rows as the live one, with none in Torn, and must give
      // the same zero balance.
      Ok(c7.Erp.Payments.Count == w.Erp.Payments.Count && c7.Erp.Torn.Count == 0
        && Accounts.Of(c7.Ims, c7.Erp, cancelC.Id, DateTime.Today).Balance == 0
        && lastPay.Kind == "VOID" && lastPay.Link == oCancel.Seq.ToString(IC),
        "T-ACC-07 reloaded from payments.tsv: the same accounts, no damaged line");
      Torn(root);
      Reprises(root);
      // A new card, the same customer in other letters (no double card; blank fields completed,
      // filled ones kept), and the changes log.
      ErpTests.World w10 = NewWorld(root, "acc10");
      // The audit row count is taken first, so that only rows added by the three saves below are
      // inspected.
      int auditBase = w10.Ims.AuditRows().Count();
      ImsCustomer cA = w10.Erp.SaveCustomer(new ImsCustomer { Name = "  Sarl Atlas  ", Address = "Oran" });
      ImsCustomer cB = w10.Erp.SaveCustomer(new ImsCustomer { Name = "SARL ATLAS", Phone = "0550 11 22 33", Address = "" });
      // The three names differ only in case and surrounding spaces, so all three saves must
      // resolve to one card. The first save sets the trimmed name and address, and the second adds
      // the phone. The blank address of the second save does not erase "Oran", and the third save
      // changes nothing.
      ImsCustomer cC = w10.Erp.SaveCustomer(new ImsCustomer { Name = "sarl atlas" });
      List<string[]> logs = w10.Ims.AuditRows().Skip(auditBase).ToList();
      Ok(cA.Id == cB.Id && cB.Id == cC.Id && w10.Ims.Customers.Count == 1 && cB.Name == "Sarl Atlas" && cB.Address == "Oran" && cB.Phone == "0550 11 22 33",
        "T-ACC-10 a new customer, then the same name in other letters completes it (phone added, address kept)");
      // Only two log rows are expected, the add and the phone edit. Column 2 holds the action and
      // column 4 holds the field changes.
      Ok(logs.Count == 2 && logs[0][2] == "cust-add" && logs[0][4].Contains("name '' -> 'Sarl Atlas'") && logs[0][4].Contains("address '' -> 'Oran'")
        && logs[1][2] == "cust-edit" && logs[1][4] == "phone '' -> '0550 11 22 33'",
        "T-ACC-10 changes log: cust-add with its fields, cust-edit 'phone '' -> ...', nothing when nothing changed (" + string.Join(" | ", logs.Select(x => x[2] + " " + x[4]).ToArray()) + ")");
      Ok(Err(() => w10.Erp.SaveCustomer(new ImsCustomer { Name = " " })) == L.T("imsErrCustomer"),
        "T-ACC-10 a customer needs a name");
      // The Reprise done status: grey with nothing owed, the tag when something is owed, green
      // once done and settled.
      ErpTests.World w11 = NewWorld(root, "acc11");
      ImsCustomer repC = Cust(w11, "Client H");
      AccountState noRep = Acct(w11, repC);
      // A customer with nothing owed, while the Reprise is not done, gets the grey line carrying
      // today's date.
      Ok(noRep.Tone == "grey" && !noRep.RepriseDone && noRep.Line == L.F("erpNoReprise", DateTime.Today.ToString("d")),
        "T-ACC-11 nothing owed, Reprise not done: grey '" + noRep.Line + "'");
      Opening(w11, repC, "H-1", "2025-01-01", "2025-01-15", 1000);
      // The opening debt was due 2025-01-15, so it is overdue and the tone is red. The not-done
      // tag is appended to the line.
      Ok(Acct(w11, repC).Line.EndsWith(" " + L.T("erpNoRepriseTag")) && Acct(w11, repC).Tone == "red",
        "T-ACC-11 any other line says the Reprise is not done: '" + Acct(w11, repC).Line + "'");
      w11.Erp.SetRepriseDone(true);
      // The world is reloaded after the flag is set, so the check below reads the flag from what
      // was saved.
      ErpTests.World c11 = Reload(w11);
      w11.Erp.RecordPayment(repC.Id, Day(0), "CASH", 1000);
      AccountState settled = Acct(w11, repC);
      // The 1 000 payment settles H-1, so with the Reprise done the line is green and reads up to
      // date.
      Ok(Accounts.RepriseDone(c11.Ims) && settled.Tone == "green"
        && settled.Line == L.T("erpUpToDate")
        && w11.Ims.AuditRows().Any(r => r[2] == "acc-reprise-done"),
        "T-ACC-11 Reprise marked done (settings.txt, changes log): green '" + settled.Line + "'");
      // The account line and the validation question in French.
      CultureInfo five = Thread.CurrentThread.CurrentCulture;
      Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
      L.Cur = 1;
      try {
        ImsCustomer frC = Cust(w11, "SARL Exemple");
        Opening(w11, frC, "E-1", Day(-80), Day(-45), 120000);
        Opening(w11, frC, "E-2", Day(-5), Day(20), 280000);
        // 120 000 fell due 45 days ago, while 280 000 is due in 20 days. The line is expected to
        // show 400 000 owed, of which 120 000 has been due for 45 days.
        AccountState fr = Acct(w11, frC);
        Ok(Flat(fr.Line) == "Doit 400 000,00 DZD, dont 120 000,00 DZD échus depuis 45 j" && fr.Tone == "red",
          "T-ACC-11 the owner's example in French: '" + Flat(fr.Line) + "'");
        Ok(Flat(Accounts.Question(fr)) == "Ce client doit 400 000,00 DZD, dont 120 000,00 DZD échus (plus ancienne échéance : 45 jours).",
          "T-ACC-11 the sentence of the validation question: '" + Flat(Accounts.Question(fr)) + "'");
      } finally { Thread.CurrentThread.CurrentCulture = five; L.Cur = 0; }
      // A read-only copy shows the same accounts, refuses every write and changes no file.
      ErpTests.World c8 = Reload(w, true);
      string payPath = Path.Combine(w.Dir, "payments.tsv"), custPath = Path.Combine(w.Dir, "customers.tsv"), stPath = Path.Combine(w.Dir, "settings.txt");
      byte[] pays = File.ReadAllBytes(payPath), custs = File.ReadAllBytes(custPath), settingsNow = File.ReadAllBytes(stPath);
      // A one-line tab-separated Reprise entry for a customer with no card is parsed, giving the
      // import attempt below something to write.
      List<RepriseRow> backLater = Reprise.Parse(new[] { "Nouveau RO\tX\t01/01/2025\t\t100" }, DateTime.Today);
      Reprise.Match(c8.Ims, c8.Erp, backLater);
      string[] errs = new[] {
        Err(() => c8.Erp.RecordPayment(b.Id, Day(0), "CASH", 10)),
        Err(() => c8.Erp.VoidRow(p1.Seq, "x")),
        Err(() => c8.Erp.SetRepriseDone(true)),
        Err(() => Reprise.Import(c8.Erp, backLater)),
        Err(() => c8.Erp.SaveCustomer(new ImsCustomer { Name = "Nouveau RO" }))
      };
      // Every write attempt must return the read-only message. All three files must be
      // byte-identical to the snapshot, and the copy must give the same balance for Client B as
      // the live world.
      Ok(!c8.Erp.CanWrite && errs.All(x => x == L.T("imsReadOnly"))
        && new[] { payPath, custPath, stPath }.Select(File.ReadAllBytes).Zip(new[] { pays, custs, settingsNow }, (x, y) => x.SequenceEqual(y)).All(x => x)
        && Accounts.Of(c8.Ims, c8.Erp, b.Id, DateTime.Today).Balance == Acct(w, b).Balance,
        "T-ACC-12 the read-only copy shows the same accounts and refuses every write (payment, cancel, Reprise done, import, customer); no file changed");
      ErpTests.Perf(root);
      ErpTests.Search(root);
      ErpTests.Controls(root);
      ErpTests.FastReprise(root);
      ErpTests.Orphans(root);
      ErpTests.LostInvoices(root);
      ErpTests.AutoOff(root);
      ErpTests.Wording();
      ErpTests.RenamedCard(root);
      ErpTests.MaxCustomerId(root);
      // The word-cleaner: legal forms and accents gone, the words sorted, Arabic names keep their
      // own key.
      Ok(Accounts.NameKey("Benali Sarl") == "BENALI" && Accounts.NameKey("SARL BENALI") == "BENALI"
        && Accounts.NameKey("S.A.R.L. Bénali") == "BENALI" && Accounts.NameKey("Ets. Ben Ali") == "ALI BEN"
        && Accounts.NameKey("SARL") == "SARL" && Accounts.NameKey("شركة النور") != "" && Accounts.NameKey("شركة النور") != Accounts.NameKey("مؤسسة الأمل")
        && Accounts.NameKey("Société Générale Alg") == "ALG GENERALE",
        "cleaned name: 'Benali Sarl' = 'SARL BENALI' = 'S.A.R.L. Bénali'; legal forms and accents removed, words sorted; Arabic names keep their own key");
      // The money: a 3-place payment is kept to 2 places (half away from zero), and no cent drift
      // builds up.
      ErpTests.World w14 = NewWorld(root, "acc14");
      ImsCustomer qC = Cust(w14, "Client Q");
      Opening(w14, qC, "Q", "2025-01-01", "2025-01-01", 0.1m);
      Opening(w14, qC, "Q2", "2025-01-01", "2025-01-01", 0.2m);
      // The 0.10 and 0.20 openings are paid by 0.30 and come to zero exactly in decimal
      // arithmetic.
      w14.Erp.RecordPayment(qC.Id, Day(0), "CASH", 0.3m);
      w14.Erp.RecordPayment(qC.Id, Day(0), "CASH", 10.005m);
      // The balance is read from a reloaded copy, so the rounding is checked on what was stored.
      // The 10.005 payment kept as 10.01 gives a balance of -10.01.
      AccountState qS = Accounts.Of(Reload(w14).Ims, Reload(w14).Erp, qC.Id, DateTime.Today);
      Ok(qS.Balance == -10.01m && w14.Erp.Payments.Last().Amount == 10.01m,
        "money: 0.10 + 0.20 - 0.30 = 0 exactly; 10.005 is kept as 10.01 (half away from zero); balance -10.01 (got " + qS.Balance + ")");
    }

    /// <summary>
    /// Maps an item to a state word, testing in a fixed order: nothing left is paid, then any
    /// lateness, then any partial payment. Because of that order, F-2 above (20 000 paid, 30 000
    /// left and past due) reads "late" and not "partial".
    /// </summary>
    private static string ItemState(OpenItem it) {
      if (it.Rest <= 0) return "paid";
      if (it.DaysLate > 0) return "late";
      if (it.Paid > 0) return "partial";
      return "open";
    }
  }
}
