/*
 * Judges whether a shipment's landed-cost result is ready to finalize, freezes a reviewed result,
 * and later restores it. Inspect sorts issues into "required", "assumptions" and "information"
 * groups. It draws them from the result's errors, blockers and warnings, and, for reviewed
 * shipments, also from prices, routes, currencies, expenses, VAT recovery and exchange-rate
 * metadata. AssessPayments then totals outstanding and deferred payments. Freeze refuses an
 * incomplete shipment; otherwise it stores the tax profile as XML, the result as JSON and a
 * SHA-256 hash of the inputs. RestoreResult rebuilds the result from that JSON only while the
 * current inputs still hash to the stored value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace ValroLor
{
 public static class LandedAssessment
 {
  /// <summary>
  /// A null shipment counts as not reviewed; revision 2 or higher switches on the stricter review
  /// checks in Inspect, Freeze, Profile and RestoreResult.
  /// </summary>
  public static bool Reviewed(Shipment s) => s != null && s.CalculationRevision >= 2;
  /// <summary>
  /// A zero estimate counts as known only when EstimateKnown is set; an actual value or any nonzero
  /// estimate is enough on its own.
  /// </summary>
  public static bool AmountKnown(Expense e) => e.Actual.HasValue || e.EstimateKnown || e.Estimate != 0;
  public static bool Excluded(Expense e) => e.Treatment == "not_applicable" || e.Treatment == "another_party";
  public static decimal RecoveryFraction(Shipment s)
  {
   // Unreviewed shipments recover all or nothing, based only on VatRegistered.
   if(!Reviewed(s)) return s.VatRegistered ? 1m : 0m;
   // Only a confirmed percentage within 0 to 100 counts, for example 60 gives 0.6; otherwise the
   // result is 0, even for a VAT-registered shipment.
   return s.VatRecoveryConfirmed && s.VatRecoveryPercent >= 0m && s.VatRecoveryPercent <= 100m
    ? s.VatRecoveryPercent / 100m : 0m;
  }
  /// <summary>
  /// Target names the screen section, or "expense:" plus the expense id, that the issue points to.
  /// </summary>
  static void Add(LandedReadiness r,string group,string code,string message,string target)
  { r.Issues.Add(new LandedReadinessIssue{Group=group,Code=code,Message=message,Target=target}); }
  public static LandedReadiness Inspect(Shipment s,LandedResult result)
  {
   var r=new LandedReadiness();
   // Null inputs give a readiness object with its defaults and no issues.
   if(s==null||result==null)return r;
   r.HasProducts=s.Lines.Count>0;
   if(!r.HasProducts)Add(r,"required","products",LandedReviewText.T("products"),"products");
   // Calculation errors block completion as required issues, blockers become assumptions, and
   // warnings are only information.
   foreach(var error in result.Errors)Add(r,"required","calculation",error,"products");
   foreach(var blocker in result.Blockers)Add(r,"assumptions","review",blocker,"customs");
   foreach(var warning in result.Warnings)Add(r,"information","information",warning,"details");
   UserTaxSchedule userSchedule;
   if(Reviewed(s))
   {
    // A zero price blocks only when the line is not marked UnitPriceKnown, so a deliberately free
    // line passes.
    foreach(var l in s.Lines)if(l.UnitPrice==0&&!l.UnitPriceKnown)Add(r,"required","price",LandedReviewText.T("price")+": "+l.Number,"products");
    foreach(var problem in LandedRoute.Problems(s))Add(r,"assumptions","route",problem,"route");
    // Distinct reports a currency shared by invoice, report and customs once; a currency without
    // known minor units is a required issue.
    foreach(var code in new[]{s.InvoiceCurrency,s.ReportCurrency,s.CustomsCurrency}.Distinct())
     if(!ReferenceCatalog.CurrencyMinorUnits(code).HasValue)Add(r,"required","currency",LandedReviewText.T("currency")+" "+code,"details");
    if(s.InvoiceChargeMode!="lines_include_charges"&&s.InvoiceChargeMode!="separate_invoice_charges")
     Add(r,"required","invoice_mode",LandedReviewText.T("invoiceMode"),"details");
    // The supplier total, converted to report currency and rounded, must equal InvoiceRep exactly:
    // 1000 at rate 1.1 gives 1100.00, and an InvoiceRep of 1099.99 raises the issue.
    if(s.SupplierInvoiceTotal.HasValue
     &&Math.Abs(LandedEngine.RoundMoney(s,s.SupplierInvoiceTotal.Value*LandedEngine.Rate(s.InvoiceFx,s.InvoiceCurrency,s.ReportCurrency),s.ReportCurrency)-result.InvoiceRep)>0)
     Add(r,"required","reconcile",LandedReviewText.T("reconcile"),"details");
    foreach(var e in s.Expenses)
    {
     // An unlisted treatment and a missing amount on a counted expense both raise UnknownExpenses,
     // which AssessPayments reads later.
     if(!new[]{"additional","included","another_party","not_applicable"}.Contains(e.Treatment)){r.UnknownExpenses++;Add(r,"assumptions","expense_state",LandedReviewText.T("expenseState")+": "+e.Description,"expense:"+e.Id);}
     else if(!Excluded(e)&&!AmountKnown(e)){r.UnknownExpenses++;Add(r,"required","expense_amount",LandedReviewText.T("amount")+": "+e.Description,"expense:"+e.Id);}
     // An expense borne by another party still needs an amount when it adds to or deducts from the
     // customs value.
     if(e.Treatment=="another_party"&&(e.CustomsAdjustment=="add"||e.CustomsAdjustment=="deduct")
      &&!(e.Actual.HasValue||e.EstimateKnown||e.Estimate!=0))Add(r,"required","valuation_amount",LandedReviewText.T("amount")+": "+e.Description,"expense:"+e.Id);
     if(e.Treatment=="included"&&e.Current!=0&&!e.Actual.HasValue)Add(r,"assumptions","invoice_charge_estimate",L.F("lcB_est",e.Description),"expense:"+e.Id);
     // A decision source is required whenever the expense enters the cost or its customs
     // adjustment is set by hand.
     if((e.Treatment=="included"||e.Treatment=="additional"||e.CustomsAdjustment!="auto")&&string.IsNullOrWhiteSpace(e.DecisionSource))
      Add(r,"assumptions","expense_source",LandedReviewText.T("decision")+": "+e.Description,"expense:"+e.Id);
     if(!new[]{"auto","add","deduct","none"}.Contains(e.CustomsAdjustment))
      Add(r,"required","valuation",LandedReviewText.T("decision")+": "+e.Description,"expense:"+e.Id);
     // Only expenses with a nonzero current amount need rate metadata.
     if(e.Treatment!="not_applicable"&&e.Current!=0)CheckFx(r,e.Fx,e.Currency,s.ReportCurrency,"expense:"+e.Id);
    }
    // With an applied schedule, only its steps marked RecoverableIfVatRegistered trigger the
    // recovery check; without one, the tax's IsVat flag is used instead.
    userSchedule=UserTaxSchedule.Applied(s);
    var conditional=userSchedule==null?null:new HashSet<string>(userSchedule.Rules.Steps.Where(step=>step.RecoverableIfVatRegistered).Select(step=>step.Code));
    // Raised when the user bears such a tax with a nonzero amount, and recovery is unconfirmed,
    // out of range or has a blank basis.
    if(result.Lines.SelectMany(x=>x.Taxes).Any(x=>x.Yours&&x.AmountRep!=0&&(conditional==null?x.IsVat:conditional.Contains(x.Code)))
     &&(!s.VatRecoveryConfirmed||s.VatRecoveryPercent<0||s.VatRecoveryPercent>100||string.IsNullOrWhiteSpace(s.VatRecoveryBasis)))
     Add(r,"assumptions","recovery",LandedReviewText.T("recovery"),"recovery");
    CheckFx(r,s.InvoiceFx,s.InvoiceCurrency,s.ReportCurrency,"details");
    // The customs rate is checked in the report-to-customs direction, the same direction
    // AssessPayments inverts.
    CheckFx(r,s.CustomsFx,s.ReportCurrency,s.CustomsCurrency,"customs");
    foreach(var rate in s.CustomsRates)CheckFx(r,rate,rate.From,s.CustomsCurrency,"customs");
   }
   // Must run after the expense loop because it starts from UnknownExpenses.
   AssessPayments(s,result,r);
   r.KnownSubtotal=result.LandedRep;
   r.CanShowTotals=r.HasProducts&&result.Errors.Count==0;
   // Information issues never block completion; required and assumption issues always do.
   r.Complete=r.CanShowTotals&&result.CanBeFinal&&!r.Issues.Any(x=>x.Group=="required"||x.Group=="assumptions");
   r.SelectedOverheads=result.OverheadsRep;
   // An empty line list gives false.
   r.ProfitComplete=r.Complete&&result.Lines.Count>0&&result.Lines.All(x=>x.HasSellPrice);
   r.Status=!r.HasProducts?"not_calculated":r.Complete?"reviewed":"incomplete";
   return r;
  }
  static void CheckFx(LandedReadiness r,FxRate rate,string from,string to,string target)
  {
   // Same-currency pairs need no rate.
   if(from==to)return;
   DateTime d;
   // A rate stored in the reverse direction fails, as does a missing, unparseable date or a blank
   // source.
   if(rate==null||rate.From!=from||rate.To!=to||!LandedCustomsRules.Date(rate.Date,out d)||string.IsNullOrWhiteSpace(rate.Source))
    Add(r,"assumptions","rate_metadata",LandedReviewText.T("rate")+": "+from+" → "+to,target);
  }
  static void AssessPayments(Shipment s,LandedResult result,LandedReadiness r)
  {
   // Starts true only when there are products, no errors and no unknown expenses; any payment
   // below can still clear it.
   r.PaymentsKnown=result.Errors.Count==0&&s.Lines.Count>0&&r.UnknownExpenses==0;
   // Totals are in report currency; paid is multiplied by rate before comparison.
   Action<string,decimal,decimal,decimal,string,string,string> add=(status,total,paid,rate,source,due,target)=>
   {
    // Zero totals have nothing to pay and are skipped.
    if(total==0)return;
    // An unknown status or a non-positive rate clears PaymentsKnown without adding an issue for
    // that payment.
    if(status=="unknown"||!new[]{"paid","partial","unpaid","deferred"}.Contains(status)||rate<=0) { r.PaymentsKnown=false; return; }
    decimal conv=LandedEngine.RoundMoney(s,paid*rate,s.ReportCurrency);
    // A "paid" status counts the whole total as settled, whatever amount was entered.
    if(status=="paid")conv=total;
    // A partial payment must lie strictly between zero and the total; for example 200 of 500 is
    // valid and leaves 300.
    bool valid=conv>=0&&conv<=total&&(status!="partial"||(conv>0&&conv<total));
    DateTime d;
    // A deferred payment also needs a parseable due date and a source.
    if(status=="deferred")valid=valid&&LandedCustomsRules.Date(due,out d)&&!string.IsNullOrWhiteSpace(source);
    if(!valid) { r.PaymentsKnown=false; Add(r,"information","payment_invalid",LandedReviewText.T("paymentInvalid"),target); return; }
    // Deferred balances go to DeferredPayments and all other outstanding balances to
    // PaymentsRemaining; "unpaid" with nothing paid adds the full total.
    if(status=="deferred")r.DeferredPayments+=(total-conv);
    else r.PaymentsRemaining+=(total-conv);
   };
   // The supplier invoice is owed only when the user is the buyer.
   if(s.UserIsBuyer)add(s.SupplierPaymentStatus,result.InvoiceRep,s.SupplierPaidAmount,LandedEngine.Rate(s.InvoiceFx,s.InvoiceCurrency,s.ReportCurrency),s.SupplierPaymentSource,s.PaymentDueDate,"details");
   decimal customs=LandedEngine.Rate(s.CustomsFx,s.ReportCurrency,s.CustomsCurrency);
   // The customs rate converts report to customs, so its inverse turns a customs-currency payment
   // into report currency: a rate of 2 gives 0.5. A zero rate passes 0, which add treats as
   // unknown.
   add(s.CustomsPaymentStatus,result.TaxNonRecovRep+result.TaxRecovRep,s.CustomsPaidAmount,customs>0?1m/customs:0,s.CustomsPaymentSource,s.PaymentDueDate,"customs");
   foreach(var x in result.Expenses.Where(x=>x.Included&&x.AmountRep!=0))
    {
     // The expense's paid amount is converted and rounded here, so add receives a rate of 1.
     var e=x.E;decimal rate=LandedEngine.Rate(e.Fx,e.Currency,s.ReportCurrency);
     decimal paid=LandedEngine.RoundMoney(s,e.PaidAmount*rate,s.ReportCurrency);
     add(e.PaymentStatus,x.AmountRep,paid,1m,e.PaymentSource,e.PaymentDueDate,"expense:"+e.Id);
    }
   // One summary issue is added, however many payments were unclear.
   if(!r.PaymentsKnown)Add(r,"information","payment_unknown",LandedReviewText.T("payment"),"details");
  }

  /// <summary>
  /// The customs problems of a reviewed shipment under a heading line; nothing when there are none.
  /// </summary>
  public static IEnumerable<string> Warnings(Shipment s,string heading)
  {
   // Profile makes finalized shipments use their frozen tax profile; repeated problems appear
   // once.
   var problems=LandedCustomsRules.Problems(s,Profile(s,LandedCustomsRules.ProfileFor(s))).Distinct().ToList();
   if(problems.Count==0)return problems;
   return new[]{heading}.Concat(problems).ToList();
  }
  public static TaxProfile Profile(Shipment s,TaxProfile current)
  {
   // The current profile is used unless the shipment is reviewed, final or received, and holds
   // frozen XML.
   if(s==null||!Reviewed(s)||(s.Status!="final"&&s.Status!="received")||string.IsNullOrEmpty(s.FrozenProfileXml))return current;
   var x=new XmlSerializer(typeof(TaxProfile));
   using(var sr=new StringReader(s.FrozenProfileXml))return(TaxProfile)x.Deserialize(sr);
  }
  public static void Freeze(Shipment s,TaxProfile profile,LandedResult result)
  {
   // Unreviewed shipments are left unfrozen without error. Cleaning strings first means both
   // Inspect and the stored hash see the cleaned values.
   if(!Reviewed(s))return;LandedStore.CleanStrings(s);
   // An incomplete readiness throws, so nothing is stored.
   var readiness=Inspect(s,result);if(!readiness.Complete)throw new InvalidOperationException(LandedReviewText.T("final"));
   var x=new XmlSerializer(typeof(TaxProfile));
   using(var sw=new StringWriter(CultureInfo.InvariantCulture)){x.Serialize(sw,profile);s.FrozenProfileXml=sw.ToString();}
   // The "o" format records the UTC time in round-trip form with invariant culture.
   s.FrozenEngineVersion="landed-review-v2";s.FrozenCalculationUtc=DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture);
   // The hash is taken last, after cleaning, so RestoreResult can compare it with a fresh hash of
   // the same inputs.
   s.FrozenResultJson=CaptureResult(s,result);s.FrozenInputHash=InputHash(s);
  }
  /// <summary>
  /// Takes alternating key and value arguments; keys must be strings, and an odd argument count
  /// indexes past the array.
  /// </summary>
  static Dictionary<string,object> D(params object[] pairs){var d=new Dictionary<string,object>();for(int i=0;i<pairs.Length;i+=2)d[(string)pairs[i]]=pairs[i+1];return d;}
  public static string CaptureResult(Shipment s,LandedResult r)
  {
   // Every key here must match the names RestoreResult reads back, or restoring throws.
   var lines=r.Lines.Select(x=>D("id",x.L.Id,"number",x.L.Number,"qty",x.L.Qty,"goods",x.GoodsRep,"expenses",x.ExpensesRep,"freight",x.FreightRep,"other",x.OtherRep,"cvReport",x.CvRep,"customsValue",x.CvCustoms,"invoiceCustoms",x.InvoiceCustoms,"vatExtra",x.VatBaseExtraCustoms,"vatBase",x.VatBaseCustoms,"nonRecoverableTax",x.TaxNonRecovRep,"recoverableTax",x.TaxRecovRep,"landed",x.LandedTotal,"unitLanded",x.LandedUnit,"dutyRate",x.DutyRateUsed,"preference",x.PrefUsed,"overheads",x.OverheadsRep,"selling",x.SellPrice,"hasSelling",x.HasSellPrice,"grossProfit",x.ProfitTotal,"profitUnit",x.ProfitUnit,"netUnit",x.NetProfitUnit,"netProfit",x.NetProfitTotal,"margin",x.MarginPct,"markup",x.MarkupPct,
     "taxes",x.Taxes.Select(t=>D("code",t.Code,"label",t.Label,"customsAmount",t.AmountCustoms,"reportAmount",t.AmountRep,"recoveryFraction",t.RecoveryFraction,"isVat",t.IsVat,"yours",t.Yours,"declared",t.Declared,"confirmed",t.Confirmed)).ToArray(),
     "valuation",x.ValuationAdjustments.Select(v=>D("id",v.ExpenseId,"description",v.Description,"amount",v.Amount,"source",v.Source)).ToArray())).ToArray();
   // Allocation is stored as null when the expense has no per-line split.
   var exps=r.Expenses.Select(x=>D("id",x.E.Id,"amount",x.AmountRep,"estimate",x.EstimateRep,"payer",x.Payer.ToString(),"state",x.State,"included",x.Included,"why",x.Why,"inCv",x.InCv,"allocation",x.PerLine==null?null:x.PerLine.Select(v=>(object)v).ToArray(),"rule",D("payer",x.Rule.Payer.ToString(),"inPrice",x.Rule.InPrice,"condition",x.Rule.Condition))).ToArray();
   // The "snapshotVersion" of 1 is what RestoreResult requires.
   return SupplierDeskJson.Encode(D("version",2,"snapshotVersion",1,"currency",s.ReportCurrency,"customsCurrency",s.CustomsCurrency,"basis",r.Basis,"basisConfirmed",r.BasisConfirmed,"invoice",r.InvoiceRep,"expenses",r.ExpensesRep,"nonRecoverableTax",r.TaxNonRecovRep,"recoverableTax",r.TaxRecovRep,"landedCost",r.LandedRep,"fundingTotal",r.CashRep,"grossProfit",r.ProfitTotal,"estimate",r.EstimateRep,"current",r.CurrentRep,"overheads",r.OverheadsRep,"lines",lines,"expenseRows",exps,"computedTaxes",r.ComputedTaxTotals.Select(t=>D("code",t.Key,"amount",t.Value)).ToArray(),"warnings",r.Warnings.Select(x=>(object)x).ToArray()));
  }
  /// <summary>
  /// A missing or non-boolean value reads as false.
  /// </summary>
  static bool B(Dictionary<string,object> d,string key){object o;return d.TryGetValue(key,out o)&&o is bool&&(bool)o;}
  static decimal N(Dictionary<string,object> d,string key)
  {
   object o;decimal n;
   // Only a sign and a decimal point are allowed after invariant formatting; a missing, null or
   // unparseable value throws instead of defaulting to zero.
   if(!d.TryGetValue(key,out o)||o==null||!decimal.TryParse(Convert.ToString(o,CultureInfo.InvariantCulture),NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out n))
    throw new InvalidDataException("Frozen financial amount is invalid: "+key);
   return n;
  }
  static string S(Dictionary<string,object> d,string key) { return SupplierDeskJson.Text(d,key); }
  public static LandedResult RestoreResult(Shipment s)
  {
   // Returns null for drafts and unreviewed shipments, which are not restored from a snapshot.
   if(!Reviewed(s)||(s.Status!="final"&&s.Status!="received"))return null;
   if(string.IsNullOrWhiteSpace(s.FrozenResultJson))throw new InvalidDataException("The finalized shipment has no frozen calculation. Review and finalize a draft before using its totals.");
   var o=SupplierDeskJson.Decode(s.FrozenResultJson);
   if(!o.ContainsKey("snapshotVersion")||N(o,"snapshotVersion")!=1m)throw new InvalidDataException("The finalized shipment uses an unsupported calculation snapshot version.");
   // Any change to a hashed input after freezing makes the snapshot unusable until the shipment is
   // finalized again.
   if(s.FrozenInputHash!=InputHash(s))throw new InvalidDataException("Reviewed financial inputs differ from the frozen result. Reopen the draft and finalize the revised calculation.");
   if(S(o,"currency")!=s.ReportCurrency||S(o,"customsCurrency")!=s.CustomsCurrency)throw new InvalidDataException("Frozen shipment currency differs from the reviewed result.");
   var r=new LandedResult{InvoiceRep=N(o,"invoice"),ExpensesRep=N(o,"expenses"),TaxNonRecovRep=N(o,"nonRecoverableTax"),TaxRecovRep=N(o,"recoverableTax"),LandedRep=N(o,"landedCost"),CashRep=N(o,"fundingTotal"),ProfitTotal=N(o,"grossProfit"),EstimateRep=N(o,"estimate"),CurrentRep=N(o,"current"),OverheadsRep=N(o,"overheads"),Basis=S(o,"basis"),BasisConfirmed=B(o,"basisConfirmed")};
   var used=new HashSet<string>();
   foreach(object item in SupplierDeskJson.Arr(o,"lines"))
   {
    // Each frozen line must match exactly one shipment line by id, number and quantity.
    var l=SupplierDeskJson.Obj(item);var sl=s.Lines.Where(x=>x.Id==S(l,"id")&&x.Number==S(l,"number")&&x.Qty==N(l,"qty")).ToList();
    if(sl.Count!=1)throw new InvalidDataException("Frozen shipment product identity differs from the reviewed result.");
    // Together with the count check after the loop, this keeps frozen lines and shipment lines
    // one-to-one.
    if(!used.Add(S(l,"id")))throw new InvalidDataException("Frozen shipment contains a duplicate product identity.");
    var row=new LineResult{L=sl[0],GoodsRep=N(l,"goods"),ExpensesRep=N(l,"expenses"),FreightRep=N(l,"freight"),OtherRep=N(l,"other"),CvRep=N(l,"cvReport"),CvCustoms=N(l,"customsValue"),InvoiceCustoms=N(l,"invoiceCustoms"),VatBaseExtraCustoms=N(l,"vatExtra"),VatBaseCustoms=N(l,"vatBase"),TaxNonRecovRep=N(l,"nonRecoverableTax"),TaxRecovRep=N(l,"recoverableTax"),LandedTotal=N(l,"landed"),LandedUnit=N(l,"unitLanded"),DutyRateUsed=N(l,"dutyRate"),PrefUsed=B(l,"preference"),OverheadsRep=N(l,"overheads"),SellPrice=N(l,"selling"),HasSellPrice=B(l,"hasSelling"),ProfitTotal=N(l,"grossProfit"),ProfitUnit=N(l,"profitUnit"),NetProfitUnit=N(l,"netUnit"),NetProfitTotal=N(l,"netProfit"),MarginPct=N(l,"margin"),MarkupPct=N(l,"markup")};
    // Recoverable is not stored; it is derived from a fraction above zero.
    foreach(object t in SupplierDeskJson.Arr(l,"taxes")){var tt=SupplierDeskJson.Obj(t);row.Taxes.Add(new LineTax{Code=S(tt,"code"),Label=S(tt,"label"),AmountCustoms=N(tt,"customsAmount"),AmountRep=N(tt,"reportAmount"),RecoveryFraction=N(tt,"recoveryFraction"),Recoverable=N(tt,"recoveryFraction")>0,IsVat=B(tt,"isVat"),Yours=B(tt,"yours"),Declared=B(tt,"declared"),Confirmed=B(tt,"confirmed")});}
    foreach(object v in SupplierDeskJson.Arr(l,"valuation")){var vv=SupplierDeskJson.Obj(v);row.ValuationAdjustments.Add(new ValuationAdjustment{ExpenseId=S(vv,"id"),Description=S(vv,"description"),Amount=N(vv,"amount"),Source=S(vv,"source")});}
    r.Lines.Add(row);
   }
   if(r.Lines.Count!=s.Lines.Count)throw new InvalidDataException("Frozen shipment line count differs from the reviewed result.");
   foreach(object item in SupplierDeskJson.Arr(o,"expenseRows"))
   {
    // Single throws when the expense id is missing from the shipment or appears twice.
    var x=SupplierDeskJson.Obj(item);var e=s.Expenses.Single(z=>z.Id==S(x,"id"));
    Party payer,rulePayer;if(!Enum.TryParse(S(x,"payer"),out payer))throw new InvalidDataException("Frozen expense payer is invalid.");
    var rule=SupplierDeskJson.Obj(x["rule"]);if(!Enum.TryParse(S(rule,"payer"),out rulePayer))throw new InvalidDataException("Frozen expense rule is invalid.");
    var row=new ExpenseResult{E=e,AmountRep=N(x,"amount"),EstimateRep=N(x,"estimate"),Payer=payer,State=S(x,"state"),Included=B(x,"included"),Why=S(x,"why"),InCv=B(x,"inCv"),Rule=new LandedRules.Cell{Payer=rulePayer,InPrice=B(rule,"inPrice"),Condition=S(rule,"condition")}};
    // Allocation values are converted with Convert.ToDecimal rather than N, so they are not run
    // through N's missing-value check.
    object alloc;if(x.TryGetValue("allocation",out alloc)&&alloc!=null)row.PerLine=SupplierDeskJson.Arr(x,"allocation").Select(v=>Convert.ToDecimal(v,CultureInfo.InvariantCulture)).ToArray();
    r.Expenses.Add(row);
   }
   // A repeated tax code keeps the last amount.
   foreach(object item in SupplierDeskJson.Arr(o,"computedTaxes")){var t=SupplierDeskJson.Obj(item);r.ComputedTaxTotals[S(t,"code")]=N(t,"amount");}
   r.Warnings.AddRange(SupplierDeskJson.Arr(o,"warnings").Select(v=>Convert.ToString(v,CultureInfo.InvariantCulture)));
   return r;
  }
  public static string InputHash(Shipment shipment)
  {
   // Adding an applied tax schedule switches the schema to v2 and hashes the schedule XML, so the
   // hash changes even when every other input is the same.
   var payload=D("schema","landed-input-v1","shipment",InputValue(shipment));
   if(!String.IsNullOrEmpty(shipment.AppliedTaxScheduleXml))
   {
    payload["schema"]="landed-input-v2";
    payload["userTaxSchedule"]=InputValue(shipment.AppliedTaxScheduleXml);
   }
   string text=SupplierDeskJson.Encode(payload);
   // Gives 64 uppercase hex characters from the UTF-8 bytes of the encoded JSON.
   using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-","");
  }
  /// <summary>
  /// Space-separated public field names hashed for each type, in order. Changing a list changes
  /// every hash, so every frozen shipment then fails RestoreResult.
  /// </summary>
  static readonly Dictionary<Type,string> InputFields=new Dictionary<Type,string>{
   {typeof(Shipment),"Name Supplier Incoterm NamedPlace PlaceKind UserIsBuyer OriginCountry OriginPlace DestCountry DestPlace Mode InvoiceCurrency ReportCurrency InvoiceFx CustomsCurrency CustomsFx PrefOrigin OriginProofAvailable ForResale VatRegistered DomiciliationFiles CustomsRates CustomsActuals CustomsConfirmed ProfileConfirmed SellerRegisteredInDest DdpVatUnpaid Lines Expenses Notes CalculationRevision AssessmentDate DeclarationDate InvoiceChargeMode SupplierInvoiceTotal VatRecoveryConfirmed VatRecoveryPercent VatRecoveryBasis SupplierPaymentStatus CustomsPaymentStatus SupplierPaidAmount CustomsPaidAmount SupplierPaymentSource CustomsPaymentSource PaymentDueDate CustomsProcedure CustomsRuleId CustomsRuleEdition CustomsRuleSource OriginClaims Route IncotermsEdition NamedLocation SupplierCountry"},
   {typeof(ShipLine),"Id ItemId Brand Number Name Qty UnitPrice UnitCost WeightKg Cbm ManualShare Category Hs6Flag Hs6 NationalCode DutyRate DutyConfirmed DutySource PrefRate PrefEligible SafeguardRate VatRate SpecificTaxPerUnit SellPrice SellExpensePerUnit Notes UnitPriceKnown QuantityUnit PackageCode UnitSource UnitEdition PackageSource PackageEdition PackageCount OriginCountry DutyKind DutySpecificUnit DutySupplementaryUnit DutySpecificRate DutySpecificBasisQuantity DutySupplementaryQuantity DutyReviewed"},
   {typeof(Expense),"Id Type Description Stage Estimate Actual Currency Fx Payer PayerOverridden OverrideReason OverrideTerm OverrideRole InCustomsValue InSupplierInvoice Recoverable Alloc DirectLineId Notes Treatment CustomsAdjustment DecisionSource CostPurpose EstimateKnown PaymentStatus PaymentSource PaymentDueDate PaidAmount FreightReferenceKey FreightReferenceCode FreightMode FreightReferenceSource FreightReferenceEdition VatBaseTreatment VatBaseSource"},
   {typeof(FxRate),"From To Date Source Rate"},
   {typeof(TaxActual),"Code Amount"},
   {typeof(LandedOriginClaim),"Id Arrangement OriginCountry ProofType Reference IssueDate ValidUntil VerifiedBy VerifiedDate Source Verified LineIds"},
   {typeof(ShipmentRoute),"Dispatch Loading Discharge CustomsClearance FinalDelivery"},{typeof(LocationSnapshot),"Id Kind Name Country Admin1 Aliases Source Edition Latitude Longitude"}};
  static object InputValue(object value)
  {
   // Strings, numbers and enums are normalized so that equal inputs always encode the same way.
   if(value==null||value is int||value is bool)return value;
   // Line endings become "\n", so CRLF and LF text hash alike.
   if(value is string)return((string)value).Replace("\r\n","\n").Replace("\r","\n");
   // The format drops trailing zeros, so 1.50 and 1.5 hash the same.
   if(value is decimal)return ((decimal)value).ToString("0.############################",CultureInfo.InvariantCulture);
   if(value is Enum)return value.ToString();
   if(value is double)return ((double)value).ToString("R",CultureInfo.InvariantCulture);
   // Strings are handled above because a string is also enumerable and would otherwise be split
   // into characters.
   var list=value as System.Collections.IEnumerable;
   if(list!=null)
   {
    var values=new List<object>();foreach(var item in list)values.Add(InputValue(item));return values.ToArray();
   }
   string fields;
   // Any type missing from InputFields throws, so new nested types must be listed before they can
   // be hashed.
   if(!InputFields.TryGetValue(value.GetType(),out fields))throw new InvalidDataException("Unsupported frozen input type.");
   var d=new Dictionary<string,object>();
   foreach(string name in fields.Split(' '))
   {
    // GetField finds only public fields; a name that is a property or has been removed throws.
    FieldInfo field=value.GetType().GetField(name);if(field==null)throw new InvalidDataException("Frozen input schema field is missing: "+name);
    d[name]=InputValue(field.GetValue(value));
   }
   return d;
  }
 }
}
