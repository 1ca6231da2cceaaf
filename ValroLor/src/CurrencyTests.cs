/*
 * Exercises the multi-currency ledger end to end against a throwaway company folder and writes a
 * PASS/FAIL report. Run collects results through a check delegate that RunCases calls once per
 * scenario. RunCases works on the same stores from start to end, so each scenario depends on the
 * balances, files and sequence numbers left by the ones before it. Refused wraps operations that
 * are expected to throw. Open, Invoice and Quote build stores, drafts and rates with synthetic
 * data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ValroLor {
 public static class CurrencyTests {
  /// <summary>
  /// Returns 0 when every check passed and 1 otherwise. An exception escaping RunCases counts as
  /// one extra failure and skips every later check, so the total shows only the checks that
  /// actually ran. The report is written as UTF-8 without a byte order mark.
  /// </summary>
  public static int Run(string outputFile) {
   var report = new StringBuilder();
   var count = 0;
   var failed = 0;
   // Counts each result and appends one report line to the shared StringBuilder, so the totals and
   // the report always match.
   Action<bool, string> check = delegate(bool pass, string name) {
    count++;
    if (!pass) failed++;
    report.AppendLine((pass ? "PASS " : "FAIL ") + name);
   };
   try {
    RunCases(check);
   } catch (Exception ex) {
    failed++;
    report.AppendLine("FAIL unexpected diagnostic error: " + ex);
   }
   report.AppendLine(failed == 0 ? "ALL PASS — " + count + " checks"
    : failed + " FAILED — " + count + " checks");
   File.WriteAllText(outputFile, report.ToString(), new UTF8Encoding(false));
   return failed == 0 ? 0 : 1;
  }
  /// <summary>
  /// Any exception type counts as a refusal. A normal return counts as acceptance, so a refusal
  /// check fails if the operation silently does nothing.
  /// </summary>
  static bool Refused(Action operation) {
   try { operation(); return false; } catch (Exception) { return true; }
  }
  /// <summary>
  /// Load runs before TestGuard.SyntheticCompany, so the guard sees whatever is already on disk in
  /// the folder.
  /// </summary>
  static ImsStore Open(string folder) {
   var store = new ImsStore(folder);
   store.Load();
   TestGuard.SyntheticCompany(store);
   return store;
  }
  /// <summary>
  /// Builds an unsaved single-line draft with TvaRate 0, so its net should equal qty times price.
  /// For example, 2 at 1 gives Net 2. Payment is on terms and due 14 days after today.
  /// </summary>
  static ImsDoc Invoice(ImsStore ims, ImsItem item, ImsCustomer customer,
   decimal qty, decimal price, string type) {
   var doc = new ImsDoc {
    Type = type, Date = ImsStore.Today(), CustName = customer.Name,
    CustAddress = "SYNTHETIC address", CustomerId = customer.Id,
    Payment = "TERME", DueDate = DateTime.Today.AddDays(14).ToString("yyyy-MM-dd"),
    TvaRate = 0
   };
   doc.Lines.Add(new ImsLine {
    ItemId = item.Id, Number = item.Number, Name = item.Name,
    Qty = qty, Price = price
   });
   return doc;
  }
  /// <summary>
  /// The quote converts one unit of from into rate units of to, dated today, with a non-empty
  /// source.
  /// </summary>
  static CurrencyRate Quote(string from, string to, decimal rate) {
   return new CurrencyRate {
    Currency = from, BaseCurrency = to, Rate = rate,
    Date = ImsStore.Today(), Source = "SYNTHETIC bank test quote"
   };
  }
  public static void RunCases(Action<bool, string> check) {
   CurrencyText.Add();
   // A fresh GUID folder under the base directory gives each run an empty store, so the earlier
   // steps cannot be affected by earlier runs.
   var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
    "currency-test-" + Guid.NewGuid().ToString("N"));
   var ims = Open(root);
   var erp = new ErpStore(ims);
   erp.Load();
   ims.Settings["capital"] = "SYNTHETIC 100 DZD";
   var customer = erp.SaveCustomer(new ImsCustomer {
    Name = "SYNTHETIC currency customer", Address = "SYNTHETIC address"
   });
   var item = ims.AddItem("TEST", "TEST-CURRENCY-PART", "Synthetic currency item",
    "BIN", 100, 0, 100, 40, "TEST", true, "main", "");
   // Legacy invoice of 100 with a payment of 20 recorded before any baseline gives the 80 balance
   // checked below.
   var histDoc = ims.Validate(Invoice(ims, item, customer, 1, 100, "FAC"));
   erp.RecordPayment(customer.Id, ImsStore.Today(), "VIREMENT", 20, "LEGACY-TEST",
    "", "", null, "");
   // Byte snapshots taken here are compared later to prove that baseline confirmation rewrites
   // nothing.
   var payBefore = File.ReadAllBytes(Path.Combine(root, "payments.tsv"));
   var movesBefore = File.ReadAllBytes(Path.Combine(root, "moves.tsv"));
   var qtyBefore = item.Qty;
   var docNoBefore = histDoc.No;
   check(!CurrencyLedger.Confirmed(ims) && Accounts.Of(ims, erp, customer.Id,
    DateTime.Today).Balance == 80m && CurrencyLedger.DisplayCurrency(ims).Contains(
    CurrencyText.T("moneyUnconfirmed")),
    "unconfirmed legacy ledger keeps its existing amounts and clearly exposes the missing currency baseline");

   var invoice = Invoice(ims, item, customer, 2, 1, "FAC");
   invoice.Currency = "USD"; invoice.BaseCurrency = "DZD"; invoice.FxRate = 130;
   invoice.FxDate = ImsStore.Today(); invoice.FxSource = "SYNTHETIC quote";
   // Docs.Count stays 1 (only histDoc), showing the refused validation allocated no document
   // number.
   check(Refused(delegate { ims.Validate(invoice); }) && item.Qty == qtyBefore &&
    ims.Docs.Count == 1,
    "new conversions are refused before baseline confirmation without consuming stock or document numbers");
   // The two refused calls must come before the successful confirmation, because a confirmed
   // baseline refuses every later change (see the EUR check).
   check(Refused(delegate { ims.ConfirmCurrencyBaseline("DZD", false); }) &&
    !CurrencyLedger.Confirmed(ims), "baseline requires an explicit historical-money acknowledgement");
   check(Refused(delegate { ims.ConfirmCurrencyBaseline("USD", true); }) &&
    !CurrencyLedger.Confirmed(ims), "baseline cannot relabel the existing stock cost currency");
   ims.ConfirmCurrencyBaseline("DZD", true);
   check(CurrencyLedger.Confirmed(ims) && Accounts.Of(ims, erp, customer.Id,
    DateTime.Today).Balance == 80m && payBefore.SequenceEqual(File.ReadAllBytes(
    Path.Combine(root, "payments.tsv"))) && movesBefore.SequenceEqual(File.ReadAllBytes(
    Path.Combine(root, "moves.tsv"))) && histDoc.No == docNoBefore,
    "baseline confirmation records currency without rewriting historical payments, movements, amounts or numbering");
   check(Refused(delegate { ims.ConfirmCurrencyBaseline("EUR", true); }),
    "a confirmed company currency baseline is immutable");

   // Net 2 USD at rate 130 gives BaseNet 260. The balance becomes 80 + 260 = 340, and profit 180
   // leaves 80 of base cost for the two units.
   invoice = ims.Validate(invoice);
   check(invoice.Net == 2 && invoice.BaseNet == 260 && invoice.Currency == "USD" &&
    invoice.BaseCurrency == "DZD" && invoice.FxDate == ImsStore.Today() &&
    invoice.FxSource == "SYNTHETIC quote",
    "foreign invoice preserves original amount and a frozen sourced base amount");
   check(Accounts.Of(ims, erp, customer.Id, DateTime.Today).Balance == 340m &&
    CurrencyLedger.BaseProfit(ims, invoice) == 180m &&
    ims.Moves.First(delegate(ImsMove x) { return x.Doc == invoice.No; }).UnitPrice == 130m,
    "customer debt, profit and stock sale price use base currency rather than raw foreign amounts");

   // 10 EUR at 25 gives 250 base, all allocated to the USD invoice. Balance 340 - 250 = 90, and
   // the invoice keeps 260 - 250 = 10 open.
   var pay = erp.RecordPayment(customer.Id, ImsStore.Today(), "VIREMENT", 10,
    "FOREIGN-TEST", "", "", new[] { new KeyValuePair<string, decimal>(invoice.No, 250m) },
    "SYNTHETIC EUR payment", Quote("EUR", "DZD", 25));
   var afterPayment = Accounts.Of(ims, erp, customer.Id, DateTime.Today);
   check(pay.Amount == 10 && pay.Currency == "EUR" && pay.BaseAmount == 250 &&
    afterPayment.Balance == 90 && afterPayment.Items.First(delegate(OpenItem x) {
     return x.Key == invoice.No; }).Rest == 10,
    "cross-currency payment is allocated only as its explicitly converted frozen base value");
   // Take(payBefore.Length) compares only the old prefix, so the journal may grow but its earlier
   // bytes must be identical.
   check(File.ReadAllBytes(Path.Combine(root, "payments.tsv")).Take(payBefore.Length)
    .SequenceEqual(payBefore) && File.Exists(Path.Combine(Path.Combine(root,
    "currency-payments"), pay.Seq + ".xml")),
    "new currency payment snapshots leave all old journal bytes untouched");
   // New store instances read everything back from disk, so these checks test persistence rather
   // than in-memory state.
   var ims2 = Open(root);
   var erp2 = new ErpStore(ims2);
   erp2.Load();
   check(erp2.Bad == "" && erp2.Payments.Last().Currency == "EUR" &&
    Accounts.Of(ims2, erp2, customer.Id, DateTime.Today).Balance == 90 &&
    ims2.Docs.First(delegate(ImsDoc x) { return x.No == invoice.No; }).BaseNet == 260,
    "currency document/payment snapshots and balances survive a fresh load");
   // 1 EUR at 25 is worth 25 base, so allocating 26 exceeds it by one.
   check(Refused(delegate { erp.RecordPayment(customer.Id, ImsStore.Today(), "VIREMENT",
    1, "OVER-ALLOCATION", "", "", new[] { new KeyValuePair<string, decimal>(
     invoice.No, 26) }, "", Quote("EUR", "DZD", 25)); }),
    "allocation cannot exceed a payment's converted base value");
   var zeroRate = Quote("USD", "DZD", 130); zeroRate.Source = "";
   check(Refused(delegate { erp.RecordPayment(customer.Id, ImsStore.Today(), "VIREMENT", 1,
    "MISSING-SOURCE", "", "", null, "", zeroRate); }), "foreign payment cannot omit its explicit rate source");
   zeroRate.Source = "same currency";
   check(Refused(delegate { CurrencyLedger.ValidateRate(zeroRate, ImsStore.Today()); }),
    "switching to a foreign currency cannot reuse the same-currency source placeholder as an exchange-rate quote");
   // The rate is dated tomorrow against a transaction dated today.
   zeroRate = Quote("USD", "DZD", 130); zeroRate.Date = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
   check(Refused(delegate { CurrencyLedger.ValidateRate(zeroRate, ImsStore.Today()); }),
    "future or post-transaction rate dates are refused");
   var badBase = Quote("USD", "EUR", 1.2m);
   check(Refused(delegate { erp.RecordPayment(customer.Id, ImsStore.Today(), "VIREMENT", 1,
    "WRONG-BASE", "", "", null, "", badBase); }), "a payment with a different base currency cannot enter the ledger");

   var paymentMetadata = Path.Combine(Path.Combine(root, "currency-payments"), pay.Seq + ".xml");
   var metadataBytes = File.ReadAllBytes(paymentMetadata);
   // The metadata file is deleted, then restored byte for byte, with a reload after each step to
   // show the ledger depends on that exact file.
   File.Delete(paymentMetadata);
   erp2.Load();
   check(erp2.Bad != "" && Accounts.Of(ims2, erp2, customer.Id, DateTime.Today)
    .Unknown, "missing metadata for a tagged payment makes its ledger unavailable instead of treating foreign money as base");
   File.WriteAllBytes(paymentMetadata, metadataBytes);
   erp2.Load();
   check(erp2.Bad == "" && Accounts.Of(ims2, erp2, customer.Id, DateTime.Today).Balance == 90,
    "restoring exact currency metadata restores the previously verified balance");
   var payBytes = File.ReadAllBytes(Path.Combine(root, "payments.tsv"));
   // Editing only the reference text of the foreign payment row is enough to break its binding to
   // the metadata. The original bytes are written back immediately afterwards.
   var payedited = File.ReadAllText(Path.Combine(root, "payments.tsv"))
    .Replace("FOREIGN-TEST", "ALTERED-TEST");
   File.WriteAllText(Path.Combine(root, "payments.tsv"), payedited, new UTF8Encoding(false));
   erp2.Load();
   check(erp2.Bad != "", "payment metadata is bound to the exact journal row and rejects a changed record");
   File.WriteAllBytes(Path.Combine(root, "payments.tsv"), payBytes);
   var savedBase = invoice.BaseNet;
   // The tampered BaseNet is set in memory only and restored right after the check, so later
   // balances use the frozen 260.
   invoice.BaseNet = savedBase + 1;
   check(Accounts.Of(ims, erp, customer.Id, DateTime.Today).Unknown,
    "a conflicting invoice base amount is not silently recomputed or summed");
   invoice.BaseNet = savedBase;

   // After the void the balance returns from 90 to 340. Exactly one VOID row links to the
   // payment's sequence number.
   erp.VoidRow(pay.Seq, "Synthetic payment reversal");
   check(Accounts.Of(ims, erp, customer.Id, DateTime.Today).Balance == 340m &&
    erp.Payments.Count(delegate(PayRow x) { return x.Kind == "VOID" &&
     x.Link == pay.Seq.ToString(CultureInfo.InvariantCulture); }) == 1,
    "voiding a foreign payment reverses its exact frozen base effect without a new FX rate");
   check(Refused(delegate { erp.VoidRow(pay.Seq, "Duplicate reversal"); }),
    "a foreign payment cannot be reversed twice");
   // Cancelling the 260 invoice takes the balance from 340 back to the legacy 80, and the stock
   // quantity returns to its starting value.
   ims.Cancel(invoice, "Synthetic cancelled foreign invoice");
   check(Accounts.Of(ims, erp, customer.Id, DateTime.Today).Balance == 80m &&
    item.Qty == qtyBefore,
    "foreign invoice cancellation reverses its base debt and returns the original stock quantities/costs");

   var proforma = Invoice(ims, item, customer, 1, 2, "PRO");
   // The rate is set on the proforma draft before validation, so Convert must carry that quote
   // onto the invoice. 1 at 2 USD times 130 gives BaseNet 260.
   CurrencyLedger.SetDraftRate(ims, proforma, Quote("USD", "DZD", 130), false, 0);
   proforma = ims.Validate(proforma);
   var converted = ims.Convert(proforma, ImsStore.Today());
   check(converted.Currency == "USD" && converted.FxRate == 130 &&
    converted.BaseNet == 260 && converted.From == proforma.No,
    "proforma conversion preserves its currency quote and freezes the invoice's base amount");
   var printed = File.ReadAllText(ImsPrint.Write(ims, converted, false));
   // The expected "260,00" uses a comma decimal separator.
   check(printed.Contains("USD") && printed.Contains("260,00") &&
    !printed.Contains("dinar algérien"),
    "foreign invoice print output preserves original/base money and never spells USD as Algerian dinars");

   var manualCash = Invoice(ims, item, customer, 1, 2, "FAC");
   manualCash.Payment = "CASH";
   CurrencyLedger.SetDraftRate(ims, manualCash, Quote("USD", "DZD", 130), false, 0);
   check(Refused(delegate { ims.Validate(manualCash); }),
    "an explicitly foreign cash invoice requires an explicit manual stamp confirmation");
   // 1 at 2 plus a stamp of 0.25 gives Net 2.25 USD, and 2.25 times 130 gives BaseNet 292.50.
   manualCash.ManualStampConfirmed = true; manualCash.Timbre = 0.25m;
   manualCash = ims.Validate(manualCash);
   check(manualCash.Timbre == .25m && manualCash.Net == 2.25m && manualCash.BaseNet == 292.50m,
    "confirmed manual cash stamp remains in original invoice currency without guessed tax conversion");

   // No rate argument gives a base-currency payment with an empty Currency and a base value equal
   // to its amount.
   var normal = erp.RecordPayment(customer.Id, ImsStore.Today(), "VIREMENT", 2,
    "BASE-TEST", "", "", null, "");
   check(normal.Currency == "" && CurrencyLedger.PaymentBase(ims, normal) == 2.0m,
    "ordinary base-currency payments retain their original journal workflow after baseline setup");

   // legacyErp commits a payment through the same store, which leaves erp holding a stale view of
   // the journal and its next sequence.
   var legacyErp = new ErpStore(ims);
   legacyErp.Load();
   legacyErp.RecordPayment(customer.Id, ImsStore.Today(), "VIREMENT", 1,
    "SYNTHETIC-ALREADY-COMMITTED", "", "", null, "");
   var committedBytes = File.ReadAllBytes(Path.Combine(root, "payments.tsv"));
   // The equal payment counts show erp ends up with the same rows as legacyErp, and the unchanged
   // bytes show no duplicate was appended.
   check(Refused(delegate { erp.RecordPayment(customer.Id, ImsStore.Today(), "VIREMENT", 1,
    "SYNTHETIC-STALE-RETRY", "", "", null, "", Quote("EUR", "DZD", 2)); }) &&
    committedBytes.SequenceEqual(File.ReadAllBytes(Path.Combine(root, "payments.tsv"))) &&
    erp.Payments.Count == legacyErp.Payments.Count,
    "stale sequence after an already committed payment reloads safely without replacing metadata or appending a duplicate");
   // The sequence number is read before the lock, so the check can later confirm that no metadata
   // file exists under it.
   var lockedSeq = erp.NextSeq();
   var lockedMetadata = Path.Combine(Path.Combine(root, "currency-payments"), lockedSeq + ".xml");
   bool refused;
   // FileShare.None holds the journal exclusively until the using block ends, so the payment write
   // inside it cannot open the file.
   using (var locked = new FileStream(Path.Combine(root, "payments.tsv"), FileMode.Open,
    FileAccess.ReadWrite, FileShare.None)) {
    refused = Refused(delegate { erp.RecordPayment(customer.Id, ImsStore.Today(), "VIREMENT", 1,
     "LOCKED-CURRENCY-PAYMENT", "", "", null, "", Quote("EUR", "DZD", 2)); });
   }
   check(refused &&
    !File.Exists(lockedMetadata) && committedBytes.SequenceEqual(File.ReadAllBytes(
    Path.Combine(root, "payments.tsv"))),
    "locked payment journal prevents both currency metadata creation and payment append");
   // A placeholder metadata file under the reserved sequence is held locked, to simulate a
   // metadata write that fails before the journal append.
   File.WriteAllText(lockedMetadata, "SYNTHETIC uncommitted metadata fixture");
   using (var locked = new FileStream(lockedMetadata, FileMode.Open, FileAccess.ReadWrite,
    FileShare.None)) {
    refused = Refused(delegate { erp.RecordPayment(customer.Id, ImsStore.Today(), "VIREMENT", 1,
     "LOCKED-METADATA", "", "", null, "", Quote("EUR", "DZD", 2)); });
   }
   check(refused &&
    erp.NextSeq() == lockedSeq && committedBytes.SequenceEqual(File.ReadAllBytes(
    Path.Combine(root, "payments.tsv"))),
    "currency metadata disk failure cannot commit a payment or consume its sequence");
   // The locks are released at this point, so the retry reuses lockedSeq. 1 EUR at 2 gives base
   // 2.0.
   var retried = erp.RecordPayment(customer.Id, ImsStore.Today(), "VIREMENT", 1,
    "METADATA-RETRY", "", "", null, "", Quote("EUR", "DZD", 2));
   check(retried.Seq == lockedSeq && retried.BaseAmount == 2.0m,
    "retry after metadata unlock writes the correct new snapshot and one payment");

   // A second company nested under root, whose currency is set to USD before any baseline, starts
   // its own independent ledger.
   var basicRoot = Path.Combine(root, "basic-usd");
   var basic = Open(basicRoot);
   basic.Settings["currency"] = "USD";
   basic.Settings["capital"] = "TEST capital";
   var basicItem = basic.AddItem("TEST", "TEST-USD-BASE", "Synthetic basic item", "",
    20, 0, 10, 1, "TEST", true, "main", "");
   var basicCustomer = basic.SaveCustomer(new ImsCustomer {
    Name = "Synthetic USD base customer", Address = "TEST"
   });
   var preBaselineDoc = Invoice(basic, basicItem, basicCustomer, 1, 20, "FAC");
   preBaselineDoc.Payment = "CASH";
   preBaselineDoc = basic.Validate(preBaselineDoc);
   check(!CurrencyLedger.Confirmed(basic) && !preBaselineDoc.ManualStampConfirmed &&
    preBaselineDoc.No != "" && preBaselineDoc.Currency == "",
    "pre-baseline USD company keeps its ordinary base-currency cash workflow without premium FX setup");
   var historicalNet = preBaselineDoc.Net;
   // Changing the setting after the invoice must not change the currency recorded on that invoice,
   // so confirming DZD stays refused.
   basic.Settings["currency"] = "DZD"; basic.SaveSettings();
   check(CurrencyLedger.HistoricalCurrency(preBaselineDoc) == "USD" &&
    Refused(delegate { basic.ConfirmCurrencyBaseline("DZD", true); }),
    "historical seller currency is preserved and blocks a mismatched baseline until explicitly sourced");
   // The attached 130 rate has no effect until confirmation. Base net stays equal to Net, which is
   // 1 at 20, that is 20.
   basic.AttachLegacyDocumentRate(preBaselineDoc.No, Quote("USD", "DZD", 130));
   check(!CurrencyLedger.Confirmed(basic) && preBaselineDoc.Net == historicalNet &&
    CurrencyLedger.DocumentBaseNet(basic, preBaselineDoc) == historicalNet,
    "preparing an explicit legacy rate never changes pre-confirmation balances or original invoice amounts");
   // After confirmation the prepared rate applies: R2(20 × 130) = 2600, while the invoice's
   // original Net stays 20.
   basic.ConfirmCurrencyBaseline("DZD", true);
   check(preBaselineDoc.Net == historicalNet && CurrencyLedger.DocumentBaseNet(basic,
    preBaselineDoc) == ImsStore.R2(historicalNet * 130m),
    "an explicitly prepared historical rate applies only after the user confirms the currency baseline");
  }
 }
}
