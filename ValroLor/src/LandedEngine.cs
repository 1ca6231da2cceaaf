/*
 * Works out the landed cost of a shipment. Goods are converted to the report currency, expenses
 * are sorted by who pays them under the trade term and spread over the lines, and customs values
 * are adjusted for charges inside or outside the price. Taxes are then stepped on those values,
 * and landed cost and profit follow per line. Calculate is the entry point; CalculateCore fills
 * one LandedResult with errors, blockers and warnings but keeps computing, so problems are listed
 * together rather than stopping at the first. Allocate and AllocateMoney split amounts by weights
 * without losing a minor unit, and LineTaxes is called repeatedly per DDP line before its final
 * call records the taxes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor
    {
/// <summary>
/// Stateless helpers plus the calculation; every result is built fresh from the Shipment and
/// TaxProfile passed in.
/// </summary>
public static class LandedEngine
        {
        static readonly CultureInfo IC=System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Rounds half away from zero, so 2.345 becomes 2.35 rather than the banker's 2.34.
        /// </summary>
        public static decimal R2(decimal v){return Math.Round(v,2,MidpointRounding.AwayFromZero);}
        public static decimal R4(decimal v){return Math.Round(v,4,MidpointRounding.AwayFromZero);}
        /// <summary>
        /// Shipments below calculation revision 2 always round to two decimals; later revisions use
        /// the currency's minor units from the catalog, falling back to two when the catalog has
        /// none.
        /// </summary>
        public static decimal RoundMoney(Shipment s, decimal value, string currency){
            if(s.CalculationRevision<2)
            return Math.Round(value,2,MidpointRounding.AwayFromZero);
	            var n=ReferenceCatalog.CurrencyMinorUnits(currency);
            int decimals=n??2;
            return Math.Round(value,decimals,MidpointRounding.AwayFromZero);}
        /// <summary>
        /// Allocate works in hundredths, so the total is scaled until one minor unit of the
        /// currency becomes one hundredth. With 0 decimals scale is 0.01: 1000 becomes 10.00, is
        /// split in hundredths, and dividing back gives whole units. With 3 decimals scale is 10:
        /// 1.234 becomes 12.34. A null from Allocate passes through unchanged.
        /// </summary>
        public static decimal[] AllocateMoney(Shipment s, decimal total, decimal[] weights, string currency){
	            int decimals=s.CalculationRevision<2?2:ReferenceCatalog.CurrencyMinorUnits(currency)??2;
            if(decimals==2)return Allocate(total,weights);
            var scale=1m;for(int i=0;i<decimals;i++)scale*=10m;scale/=100m;var arr=Allocate(total*scale,weights);
            if(arr!=null)for(int i=0;i<arr.Length;i++)arr[i]/=scale;return arr;}
        /// <summary>
        /// Cost 80 at 25 % markup gives 80 × 1.25 = 100.00; a zero cost returns 0 whatever the
        /// markup.
        /// </summary>
        public static decimal PriceForMarkup(decimal cost, decimal markupPct){
            if(cost==0m)return 0m;
            return R2(cost*(1m+markupPct/100m));}
        /// <summary>
        /// Cost 80 at a 20 % margin gives 80 / 0.8 = 100.00; margins of 100 % or more would divide
        /// by zero or give a negative price, so they throw.
        /// </summary>
        public static decimal PriceForMargin(decimal cost, decimal marginPct){
            if(marginPct>=100m)throw new ArgumentException("margin must be below 100 %");
            return R2(cost/(1m-marginPct/100m));}

        /// <summary>
        /// Largest-remainder split in hundredths: returns null when any weight is negative or all
        /// weights sum to zero, and an empty array for no weights. Total 10.00 over weights 1,1,1
        /// gives 333.33 hundredths each, floors of 333 leave 1 over, and the first index wins the
        /// tie: 3.34, 3.33, 3.33. The parts always add up to the rounded total.
        /// </summary>
        public static decimal[] Allocate(decimal total, decimal[] weights){
            total=R2(total);var r=new decimal[weights.Length];decimal w=0;
            foreach(var x in weights){if(x<0)return null;w+=x;}
            if(weights.Length==0)return r;
            if(w==0)return null;
            var sign=total<0?-1L:1L;
            // The magnitude is split and the sign reapplied at the end, so negative totals round
            // the same way as positive ones; a total too large for a long makes this cast throw
            // OverflowException.
            var abs=(long)(Math.Abs(total)*100m);
            long given=0;var rem=new decimal[weights.Length];
            for(int i=0;i<weights.Length;i++){
                var share=abs*weights[i]/w;
                var fl=(long)Math.Floor(share);r[i]=fl;rem[i]=share-fl;given+=fl;}
            long left=abs-given;
            // Ties on the remainder go to the lower index, so the same input always gives the same
            // split.
            foreach(var k in Enumerable.Range(0,weights.Length).OrderByDescending(i=>rem[i]).ThenBy(i=>i).Take((int)left))
            r[k]+=1;
            for(int i=0;i<r.Length;i++)r[i]=sign*r[i]/100m;
            return r;}

        // Weights per line for an allocation method.
        static decimal[] Weights(Shipment s, AllocBasis b, string directId, decimal[] goodsRep){
            var w=new decimal[s.Lines.Count];
            for(int i=0;i<w.Length;i++){var l=s.Lines[i];
            switch(b){case AllocBasis.Value:
            w[i]=goodsRep[i];break;case AllocBasis.Weight:w[i]=l.WeightKg;break;case AllocBasis.Volume:
            w[i]=l.Cbm;break;case AllocBasis.Quantity:w[i]=l.Qty;break;case AllocBasis.Manual:w[i]=l.ManualShare;break;case AllocBasis.Direct:
            w[i]=l.Id==directId?1m:0m;break;}}
            return w;}

        // A rate without currencies applies to any pair; a rate for another pair gives 0.
        public static decimal Rate(FxRate fx, string from, string to){
            if(string.Equals(from,to,StringComparison.OrdinalIgnoreCase))return 1;
            if(fx==null||fx.Rate<=0)return 0;
            var expected=(fx.From??"")==""&&(fx.To??"")=="";
            if(!expected)
            if(!string.Equals(fx.From,from,StringComparison.OrdinalIgnoreCase)||!string.Equals(fx.To,to,StringComparison.OrdinalIgnoreCase))return 0;
            return fx.Rate;}

        // Factor into the customs currency: a registered customs rate if there is one,
        // otherwise the chain through the report currency.
        static decimal CustomsRate(Shipment s,string cur,decimal payRateToRep,decimal repToC,LandedResult r,bool taxesYours){
            if(string.Equals(cur,s.CustomsCurrency,StringComparison.OrdinalIgnoreCase))return 1m;
            var fx=s.CustomsRates.FirstOrDefault(x=>string.Equals(x.From,cur,StringComparison.OrdinalIgnoreCase)&&string.Equals(x.To,s.CustomsCurrency,StringComparison.OrdinalIgnoreCase)&&x.Rate>0);
            if(fx!=null)return fx.Rate;
            if(taxesYours)r.Blockers.Add(L.F("lcB_custrate",cur,s.CustomsCurrency));
            return payRateToRep*repToC;}

        // Customs tax schedule assigned to this shipment. Any arithmetic overflow makes
        // the whole computation unavailable rather than presenting a partial tax liability.
        public static LandedResult Calculate(Shipment s,TaxProfile p){
            if(string.IsNullOrEmpty(s.AppliedTaxScheduleXml))return CalculateCore(s,p);
            try{return CalculateCore(s,p);}
            catch(OverflowException){return new LandedResult{Errors={TaxScheduleText.T("range")}};}
        }
        static LandedResult CalculateCore(Shipment s,TaxProfile p){
            var r=new LandedResult();
            // A stored assessment result is returned as is, skipping all checks; failing to
            // restore it gives a result carrying only that error.
            try{var snapshot=LandedAssessment.RestoreResult(s);if(snapshot!=null)return snapshot;}
            catch(Exception ex){r.Errors.Add(LandedReviewText.T("snapshot")+": "+ex.Message);return r;}
            bool reviewed=LandedAssessment.Reviewed(s);
            // An applied schedule replaces the profile passed in, and a profile from it that is
            // not user defined is flagged as a mismatch; the assessment may then adjust the
            // profile further.
            if(!string.IsNullOrEmpty(s.AppliedTaxScheduleXml)){p=LandedCustomsRules.ProfileFor(s);if(!p.UserDefined)r.Blockers.Add(TaxScheduleText.T("mismatch"));}
            p=LandedAssessment.Profile(s,p);
            // money rounds in the report currency and f in the customs currency, each to that
            // currency's minor units from revision 2 on.
            Func<decimal,decimal> money=v=>RoundMoney(s,v,s.ReportCurrency);
            Func<decimal,decimal> f=v=>RoundMoney(s,v,s.CustomsCurrency);
            Party you=s.UserIsBuyer?Party.Buyer:Party.Seller;
            // Compared with an expense's OverrideRole to check that a payer override was made for
            // the same role.
            string h=s.UserIsBuyer?"buyer":"seller";
            if(!LandedRules.Loaded)r.Errors.Add(L.F("lcE_table",LandedRules.LoadError));
            if(!LandedRules.Incoterms.Contains(s.Incoterm))r.Errors.Add(L.F("lcE_term",s.Incoterm));
            else if(!LandedRules.ModeAllowed(s.Incoterm,s.Mode))
            r.Errors.Add(L.F("lcE_mode",s.Incoterm,s.Incoterm=="FOB"||s.Incoterm=="FAS"?"FCA":(s.Incoterm=="CFR"?"CPT":"CIP"),L.T("lcMode_"+s.Mode)));
            if(s.Lines.Count==0)r.Errors.Add(L.T("lcE_nolines"));
            if ((s.NamedPlace ?? "").Trim()=="")r.Blockers.Add(L.T("lcB_place"));
            if(s.PlaceKind==PlaceKind.Unspecified)r.Warnings.Add(L.T("lcW_placekind"));
            else if(!LandedRules.PlaceFits(s.Incoterm,s.PlaceKind))r.Errors.Add(L.F("lcE_placefit",s.Incoterm,L.T("lcPK_"+s.PlaceKind)));
            bool ddp=s.Incoterm=="DDP";
            // A missing invoice rate is reported but not fatal: j stays 0, so goods values become
            // 0 and the rest still runs to list further problems.
            decimal j=Rate(s.InvoiceFx,s.InvoiceCurrency,s.ReportCurrency);
            if(j==0m)r.Errors.Add(L.F("lcE_fx",s.InvoiceCurrency,s.ReportCurrency));
            var goods=new decimal[s.Lines.Count];
            for(int i=0;i<s.Lines.Count;i++){var l=s.Lines[i];
            if(l.Qty<=0)r.Errors.Add(L.F("lcE_qty",l.Number));
            if(l.UnitPrice<0||l.UnitCost<0||l.SellPrice<0||l.SellExpensePerUnit<0)r.Errors.Add(L.F("lcE_price",l.Number));
            // A PrefRate or VatRate of exactly -1 is accepted; for VAT any negative rate makes
            // LineTaxes fall back to the standard or step rate.
            if(l.DutyRate<0||l.SafeguardRate<0||l.SpecificTaxPerUnit<0||l.WeightKg<0||l.Cbm<0||l.ManualShare<0||
            ((l.PrefRate<0&&l.PrefRate!=-1)||(l.VatRate<0&&l.VatRate!=-1)))r.Errors.Add(L.F("lcE_negline",l.Number));
            // A seller's cost comes from the unit cost, so it has to be set.
            if(!s.UserIsBuyer&&l.UnitCost<=0)r.Blockers.Add(L.F("lcB_unitcost",l.Number));
            // Example: quantity 3 at 12.50 with a rate of 1.1 gives 41.25; each line is rounded
            // before summing, so InvoiceRep is the sum of rounded lines.
            goods[i]=money(l.Qty*l.UnitPrice*j);
            r.Lines.Add(new LineResult{L=l,GoodsRep=goods[i]});}
            r.InvoiceRep=goods.Sum();
            if(s.InvoiceFx!=null&&s.InvoiceCurrency!=s.ReportCurrency)
            {if((s.InvoiceFx.Date??"")=="")r.Warnings.Add(L.T("lcW_fxdate"));}

            // Collects labels of own costs left at zero and not marked actual, reported in one
            // blocker after the loop.
            var q=new List<string>();
            foreach(var e in s.Expenses){var x=new ExpenseResult{E=e};var t=LandedRules.TypeOf(e.Type);
            x.Rule=LandedRules.Rule(s.Incoterm,e.Type,s.PlaceKind,s.DestCountry);
            // A per-expense override wins over the table figure.
            x.Payer=e.PayerOverridden?e.Payer:x.Rule.Payer;
            if(e.PayerOverridden){
                // An override needs a reason and holds only for the term and role it was made for.
                if((e.OverrideReason??"").Trim()=="")r.Blockers.Add(L.F("lcB_reason",Label(e)));
                if(((e.OverrideTerm??"")!=""&&e.OverrideTerm!=s.Incoterm)||((e.OverrideRole??"")!=""&&e.OverrideRole!=h))r.Blockers.Add(L.F("lcB_override",Label(e)));
            }
            // A known expense type decides from the type table whether it belongs in the customs
            // value; an unknown type uses the flag stored on the expense.
            x.InCv=t!=null?t.InCustomsValue:e.InCustomsValue;
            // Negative amounts are allowed only for adjustments, or when a review marked the
            // charge not applicable and zeroes it anyway.
            if(e.Current<0&&e.Type!="ADJUSTMENT"&&!(reviewed&&e.Treatment=="not_applicable"))
            r.Errors.Add(L.F("lcE_neg",Label(e)));
            decimal fx2=Rate(e.Fx,e.Currency,s.ReportCurrency);
            if(fx2==0m&&e.Current!=0&&!(reviewed&&e.Treatment=="not_applicable"))
            r.Errors.Add(L.F("lcE_fxexp",e.Currency,s.ReportCurrency,Label(e)));
            // Without a usable rate fx2 is 0, so the amounts become 0 and the expense is not
            // allocated.
            x.AmountRep=money(e.Current*fx2);
            x.EstimateRep=money(e.Estimate*fx2);
            if(x.Payer==Party.Depends)x.State="confirm";
            else x.State=x.Payer==you?"yours":"other";
            // A buyer does not count a charge already in the supplier invoice, since it is inside
            // the goods value; this check comes before the payer state.
            if(e.InSupplierInvoice&&s.UserIsBuyer){x.Included=false;x.Why=L.T("lcWhy_invoice");}
            else if(x.State=="yours"){x.Included=true;x.Why=L.T("lcWhy_yours");}
            else if(x.State=="confirm"){x.Included=x.AmountRep!=0m;
            x.Why=L.T("lcWhy_confirm")+": "+x.Rule.Condition;
            if(x.AmountRep!=0m&&!(reviewed&&new[]{"additional","included","another_party","not_applicable"}.Contains(e.Treatment)))r.Blockers.Add(L.F("lcB_confirm",Label(e)));}
            else{x.Included=false;x.Why=L.T("lcWhy_other")+(x.Rule.Condition!=""?": "+x.Rule.Condition:"");}
            // A review treatment overrides the table: not_applicable zeroes the charge,
            // another_party hands it to the other side, included makes it the seller's (counted
            // only when the user is the seller), and additional makes it the user's own.
            if(reviewed){
                if(e.Treatment=="not_applicable"){x.AmountRep=x.EstimateRep=0;x.Included=false;x.State="other";}
                else if(e.Treatment=="another_party"){x.Included=false;x.State="other";x.Payer=you==Party.Buyer?Party.Seller:Party.Buyer;}
                else if(e.Treatment=="included"){x.Included=!s.UserIsBuyer;x.State=s.UserIsBuyer?"other":"yours";x.Payer=Party.Seller;}
                else if(e.Treatment=="additional"){x.Included=true;x.State="yours";x.Payer=you;}
                if(e.CostPurpose!="acquisition"&&e.CostPurpose!="overhead")r.Blockers.Add(LandedReviewText.T("purpose")+": "+Label(e));
            }
            // Included charges with an amount that are still estimates block the result.
            if(x.Included&&!e.IsActual&&x.AmountRep!=0m)
            r.Blockers.Add(L.F("lcB_est",Label(e)));
            // Own costs still at zero and not confirmed as actual are listed together.
            if(x.Included&&x.State=="yours"&&!e.IsActual&&e.Current==0m)q.Add(Label(e));
            // Only charges with an amount get a PerLine split; later loops skip expenses whose
            // PerLine is null.
            if(x.AmountRep!=0m){
                if(e.Alloc==AllocBasis.Direct&&!s.Lines.Any(l=>l.Id==e.DirectLineId))r.Errors.Add(L.F("lcE_direct",Label(e)));
                else{
                x.PerLine=AllocateMoney(s,x.AmountRep,Weights(s,e.Alloc,e.DirectLineId,goods),s.ReportCurrency);
                if(x.PerLine==null)r.Errors.Add(L.F("lcE_alloc",Label(e),L.T("lcAlloc_"+e.Alloc)));}
            }
            r.Expenses.Add(x);}
            // With six labels the message names the first four followed by "...".
            if(q.Count>0)r.Blockers.Add(L.F("lcB_empty",q.Count,string.Join(", ",q.Take(4).ToArray())+(q.Count>4?"...":"")));
            // Manual shares must add up to 100 within 0.0001 only when some manually allocated
            // charge has an amount: reviewed runs look at amounts after treatments, others at the
            // raw current amounts.
            if(s.Lines.Count>0&&(reviewed
	                ?r.Expenses.Any(x=>x.E.Alloc==AllocBasis.Manual&&x.AmountRep!=0m)
	                :s.Expenses.Any(e=>e.Alloc==AllocBasis.Manual&&e.Current!=0m))
            &&Math.Abs(s.Lines.Sum(l=>l.ManualShare)-100m)>0.0001m)
            r.Errors.Add(L.T("lcE_manual"));

            // Custom and adjustment types may legitimately repeat, so only other types are warned
            // about when counted more than once.
            foreach(var g in r.Expenses.Where(x=>x.Included&&x.AmountRep!=0m&&x.E.Type!="CUSTOM"&&x.E.Type!="ADJUSTMENT").GroupBy(x=>x.E.Type).Where(g=>g.Count()>1))
            r.Warnings.Add(L.F("lcW_dup",g.Count(),L.T("lcX_"+g.Key)));

            // Per line: add up the allocated expenses, main freight apart
            for(int i=0;i<s.Lines.Count;i++){
                var lr=r.Lines[i];
                foreach(var x in r.Expenses.Where(x=>x.Included&&x.PerLine!=null)){
                    lr.ExpensesRep+=x.PerLine[i];
                    // Charges in the main carriage stage count as freight, all others as other
                    // costs; both are part of ExpensesRep per line.
                    if(x.E.Stage==Stage.MainCarriage)lr.FreightRep+=x.PerLine[i];
                    else lr.OtherRep+=x.PerLine[i];}
            }
            r.ExpensesRep=r.Expenses.Where(x=>x.Included).Sum(x=>x.AmountRep);
            r.EstimateRep=r.Expenses.Where(x=>x.Included).Sum(x=>x.EstimateRep);
            r.CurrentRep=r.ExpensesRep;
            // When a reviewed buyer invoice lists charges separately, the included
            // charges count as goods value.
            if(reviewed&&s.UserIsBuyer&&s.InvoiceChargeMode=="separate_invoice_charges"){
                foreach(var x in r.Expenses.Where(x=>x.E.Treatment=="included"&&x.PerLine!=null))
                    for(int i=0;i<goods.Length;i++){goods[i]+=x.PerLine[i];r.Lines[i].GoodsRep=goods[i];}
                r.InvoiceRep=goods.Sum();}

            // Who pays each tax step: per-file charges fall on the buyer,
            // everything else follows the import duty.
            var dutyRule=LandedRules.Rule(s.Incoterm,"IMPORT_DUTY");
            // Per-file charges always fall on the buyer. With DDP and VAT left unpaid, VAT steps
            // and any step whose base uses a VAT code go to the buyer. Otherwise the import duty's
            // payer applies, and a table answer of Depends counts as the buyer.
            Func<TaxStep,Party> stepPayer=st=>{
                if(st.Kind=="perfile")return Party.Buyer;
                // The DDP seller may pay the duty without thereby undertaking the final VAT.
                bool vatBase=p.UserDefined?p.Steps.Any(v=>v.Kind=="vat"&&st.Base.Contains(v.Code)):(st.Base.Contains("TVA")||st.Base.Contains("VAT"));
                if(ddp&&s.DdpVatUnpaid&&(st.Kind=="vat"||vatBase))return Party.Buyer;
                return dutyRule.Payer!=Party.Depends?dutyRule.Payer:Party.Buyer;};
            Func<TaxStep,bool> stepYours=st=>stepPayer(st)==you;

            // Per-file charges are left out here, so they alone never make the taxes yours.
            bool anyTaxYours=p.Steps.Any(st=>st.Kind!="perfile"&&stepYours(st));
            // Reviewed runs take the customs country from the route rather than the destination
            // field.
            var destCountry=reviewed?LandedRoute.CustomsCountry(s):s.DestCountry;
            r.Basis=LandedRules.ValuationBasis(destCountry,out bool basisOfficial);
            // A basis counts as confirmed when the table marks it official or the user confirmed
            // the profile.
            r.BasisConfirmed=basisOfficial||s.ProfileConfirmed;
            if(!r.BasisConfirmed)r.Warnings.Add(L.F("lcW_basis",s.DestCountry,r.Basis));

            // Customs reporting
            decimal rateToC=Rate(s.CustomsFx,s.ReportCurrency,s.CustomsCurrency);
            if(rateToC==0m)r.Errors.Add(L.F("lcE_fxcust",s.ReportCurrency,s.CustomsCurrency));
            // Terms under which the seller's price carries main carriage.
            bool includeFreight=new[]{"CFR","CIF","CPT","CIP","DAP","DPU","DDP"}.Contains(s.Incoterm);
            // Factor from the invoice currency straight into the customs currency, preferring a
            // registered customs rate.
            decimal pay2rep=CustomsRate(s,s.InvoiceCurrency,j,rateToC,r,anyTaxYours);
            // Factor per allocated expense from its report amount into the customs currency, as
            // the customs rate divided by its own report rate. With 0.5 into report and 300 into
            // customs it is 600; without a registered customs rate it reduces to rateToC. It is 0
            // when the expense has no rate.
            var erate=new Dictionary<ExpenseResult,decimal>();
            foreach(var x in r.Expenses.Where(x=>x.PerLine!=null)){
                var er=Rate(x.E.Fx,x.E.Currency,s.ReportCurrency);
                erate[x]=er==0m?0m:CustomsRate(s,x.E.Currency,er,rateToC,r,anyTaxYours)/er;}

            // Each blocker is reported once.
            r.Blockers=r.Blockers.Distinct().ToList();

            for(int i=0;i<s.Lines.Count;i++){
                var lr=r.Lines[i];
                // cvRep starts from the rounded goods value, while cvCust is recomputed from
                // quantity and price with the direct customs factor so it avoids the report
                // currency's rounding.
                decimal cvRep=goods[i];
                decimal cvCust=s.Lines[i].Qty*s.Lines[i].UnitPrice*pay2rep;
                if(reviewed&&s.UserIsBuyer&&s.InvoiceChargeMode=="separate_invoice_charges")
                foreach(var x in r.Expenses.Where(x=>x.E.Treatment=="included"&&x.PerLine!=null))
                        cvCust+=x.PerLine[i]*erate[x];
                lr.InvoiceCustoms=cvCust;
                foreach(var x in r.Expenses.Where(x=>x.PerLine!=null)){
                    var tt=LandedRules.TypeOf(x.E.Type);
                    // Types marked as computed are left out of the valuation adjustments.
                    if(tt!=null&&tt.Computed)continue;
                    var stage=tt!=null?tt.Stage:x.E.Stage;
                    bool includeRd=reviewed&&x.E.Treatment!=""&&x.E.Treatment!="unresolved";
                    // bearBuyer means the charge is already inside the price the buyer pays: a
                    // reviewed included treatment, or else a charge in the supplier invoice or a
                    // seller charge the table puts in the price without an override.
                    bool bearBuyer=includeRd?x.E.Treatment=="included":x.E.InSupplierInvoice||(x.Payer==Party.Seller&&x.Rule.InPrice&&!x.E.PayerOverridden);
                    // A charge outside the price that the buyer bears, or whose payer is still
                    // unsettled, has to be added to the value.
                    bool smuggled=!bearBuyer&&(x.Payer==Party.Buyer||x.State=="confirm");
                    decimal sign=0m;
                    // A CIF basis adds costs up to main carriage that are outside the price and
                    // deducts destination charges inside it. A FOB basis deducts main carriage and
                    // destination charges inside the price and adds earlier costs outside it. A
                    // later test overrides an earlier one.
                    if(r.Basis=="CIF"){
                        if(x.InCv&&stage<=Stage.MainCarriage&&smuggled)sign=1m;
                        if(stage>=Stage.DestPort&&bearBuyer)sign=-1m;
                    } else {
                        if(x.InCv&&stage==Stage.MainCarriage&&bearBuyer)sign=-1m;
                        if(stage>=Stage.DestPort&&bearBuyer)sign=-1m;
                        if(x.InCv&&stage<Stage.MainCarriage&&smuggled)sign=1m;
                    }
                    // An explicit customs adjustment from the review wins over the rules above,
                    // and not applicable always means no adjustment.
                    if(reviewed){
                        if(x.E.Treatment=="not_applicable")sign=0m;
                        else if(x.E.CustomsAdjustment=="add")sign=1m;
                        else if(x.E.CustomsAdjustment=="deduct")sign=-1m;
                        else if(x.E.CustomsAdjustment=="none")sign=0m;
                    }
                    // Whether the charge ends up in the declared value: a charge inside the price
                    // stays unless deducted, and one outside it only when added.
                    bool declaredAdd=bearBuyer?sign!=-1m:sign==1m;
                    // Charges kept out of the declared value may still belong in the VAT base
                    // under the customs rules.
                    if(reviewed&&!declaredAdd&&LandedCustomsRules.AdditionalVatBaseCharge(s,x.E))
                    lr.VatBaseExtraCustoms+=x.PerLine[i]*erate[x];
                    if(sign!=0){
                        cvRep+=sign*x.PerLine[i];
                        cvCust+=sign*x.PerLine[i]*erate[x];
                        if(reviewed)lr.ValuationAdjustments.Add(new ValuationAdjustment{ExpenseId=x.E.Id,Description=Label(x.E),Amount=f(sign*x.PerLine[i]*erate[x]),Source=x.E.DecisionSource});
                    }
                }
                // Adjustments are summed unrounded and each value is rounded once at the end of
                // the line.
                lr.CvRep=money(cvRep);
                lr.CvCustoms=f(cvCust);
                lr.VatBaseExtraCustoms=f(lr.VatBaseExtraCustoms);
                if(reviewed&&(cvCust<0m||cvRep<0m))r.Errors.Add(LandedReviewText.T("negativeCv")+": "+lr.L.Number);
            }

            // Checks of the valuation basis against the term, only when the taxes are yours.
            if(anyTaxYours){
                // A FOB basis under a freight-inclusive term needs a main freight amount to
                // deduct.
                if(includeFreight&&r.Basis=="FOB"&&!r.Expenses.Any(x=>x.E.Type=="MAIN_FREIGHT"&&x.AmountRep>0))
                r.Warnings.Add(L.F("lcW_fobfreight",s.Incoterm));
                // A CIF basis under a term without freight needs freight either as a charge or
                // inside the supplier invoice.
                if(r.Basis=="CIF"&&!includeFreight&&!r.Expenses.Any(x=>x.E.Type=="MAIN_FREIGHT"&&(x.AmountRep!=0||x.E.InSupplierInvoice)))
                r.Blockers.Add(L.F("lcB_freight",s.Incoterm));
                if(r.Basis=="CIF"&&new[]{"EXW","FCA","FAS","FOB","CFR","CPT"}.Contains(s.Incoterm)
                    &&!r.Expenses.Any(x=>x.E.Type=="CARGO_INSURANCE"&&x.AmountRep>0))
                    r.Warnings.Add(L.T("lcW_ins"));
                // Delivered terms, or CPT and CIP to the buyer's premises, under a CIF basis
                // should show some post-arrival seller charge or invoice charge to deduct.
                if((new[]{"DAP","DPU","DDP"}.Contains(s.Incoterm)||
                    ((s.Incoterm=="CPT"||s.Incoterm=="CIP")&&s.PlaceKind==PlaceKind.BuyerPremises))&&r.Basis=="CIF")
                {var post=r.Expenses.Where(x=>{var tt=LandedRules.TypeOf(x.E.Type);return tt!=null&&tt.Stage>=Stage.DestPort&&!tt.Computed&&(x.Payer==Party.Seller||x.E.InSupplierInvoice)&&x.AmountRep>0;});
                if(!post.Any())r.Warnings.Add(L.F("lcW_dterm",s.Incoterm));}
            }

            // Unconfirmed tax profile
            if(!p.Confirmed){
                if(anyTaxYours&&!s.ProfileConfirmed)
                    r.Blockers.Add(L.F("lcB_profile",s.DestCountry)+" "+L.T(p.Note));
            }
            // A preferential origin without proof is only a warning.
            bool coded=(s.PrefOrigin??"")!="";
            // The preference itself is decided per line by PreferenceAllowed, not by the presence
            // of proof.
            if(coded&&!s.OriginProofAvailable)r.Warnings.Add(L.T("lcW_proof"));
            // Without a customs rate no taxes are computed at all, and declared customs amounts
            // are not applied either.
            if(rateToC>0m){
                foreach(var lr in r.Lines){
                    var l=lr.L;
                    bool exemptImports=LandedCustomsRules.PreferenceAllowed(s,l);
                    lr.PrefUsed=exemptImports;
                    lr.DutyRateUsed=lr.PrefUsed?l.PrefRate:l.DutyRate;
                    // Built-in profiles are taken to have a duty step; user-defined ones block
                    // only if they contain one.
                    if(!l.DutyConfirmed&&anyTaxYours&&(!p.UserDefined||p.Steps.Any(step=>step.Kind=="duty")))r.Blockers.Add(L.F("lcB_duty",l.Number));
                    // Under DDP the invoiced value holds the taxes the seller pays. The value
                    // before those taxes is found by a linear estimate and a few corrections.
                    if(ddp){
                        // Solves net + sellerTaxes(net) = cv. Example: cv 1200 with seller taxes
                        // at 20 % of value and no fixed part gives a = 0, slope 0.2 and net 1000,
                        // and the corrections add nothing; with fixed amounts or per-step rounding
                        // the four corrections absorb the gap. These calls pass no list, so they
                        // add no taxes, errors or blockers.
                        decimal cv=lr.CvCustoms;
                        Func<decimal,decimal> sellerTaxes=c=>LineTaxes(s,p,l,lr,c,r,null,stepYours).Where(t=>stepPayer(p.Steps.First(step=>step.Code==t.Key))==Party.Seller).Sum(t=>t.Value);
                        decimal a=sellerTaxes(0m);
                        decimal slope=cv>0m?(sellerTaxes(cv)-a)/cv:0m;
                        decimal net=(cv-a)/(slope+1m);
                        for(int k=0;k<4;k++)net+=(cv-net-sellerTaxes(net))/(slope+1m);
                        // The result is clamped at zero, and the report value is derived back from
                        // it rather than from the goods value.
                        lr.CvCustoms=f(Math.Max(0m,net));
                        lr.CvRep=money(lr.CvCustoms/rateToC);
                    }
                    // The final call at the settled value records one LineTax per step on the
                    // line.
                    LineTaxes(s,p,l,lr,lr.CvCustoms,r,lr.Taxes,stepYours);
                    // Reporting amount matches what is charged in the customs currency
                    foreach(var t2 in lr.Taxes)t2.AmountRep=money(t2.AmountCustoms/rateToC);
                }
                // Per-file charges: a share of the invoice per file with a minimum per file,
                // spread over the lines by goods value.
                foreach(var st in p.Steps.Where(x=>x.Kind=="perfile")){
                    if(st.Condition=="resale"&&!s.ForResale)continue;
                    var b=Math.Max(0,s.DomiciliationFiles);
                    if(b==0)continue;
                    decimal invC=r.InvoiceRep*rateToC;
                    decimal total=f(b*Math.Max(f(invC/b*st.Rate/100m),st.PerFileMin));
                    decimal[] arr=AllocateMoney(s,total,goods,s.CustomsCurrency);
                    if(arr==null)continue;
                    bool yours=stepYours(st);
                    for(int i=0;i<r.Lines.Count;i++)r.Lines[i].Taxes.Add(new LineTax{Code=st.Code,Label=st.Label,AmountCustoms=arr[i],
                    AmountRep=money(arr[i]/rateToC),Recoverable=st.Recoverable,
                    RecoveryFraction=st.Recoverable?1m:0m,Confirmed=st.Confirmed,Yours=yours});
                }

                foreach(var st in p.Steps.Where(x=>!x.Confirmed&&x.Note!=""))r.Warnings.Add(st.Label+": "+L.T(st.Note));
                // Totals per tax code include the per-file charges, so declared amounts can
                // replace those too.
                foreach(var g in r.Lines.SelectMany(x=>x.Taxes).GroupBy(t=>t.Code))
                    r.ComputedTaxTotals[g.Key]=g.Sum(t=>t.AmountCustoms);
                // Declared amounts replace the computed ones, spread over the lines like the computed tax.
                foreach(var a in s.CustomsActuals.Where(a=>a.Amount<0))
                r.Errors.Add(L.F("lcE_neg",a.Code));
            // A declared amount is split like the computed tax of its code, or by positive customs
            // values when that tax came to zero. A line without an entry for the code gets one
            // copied from the first existing entry, unless its share is zero.
            foreach(var a in s.CustomsActuals.Where(a=>a.Amount>=0&&r.ComputedTaxTotals.ContainsKey(a.Code)))
            {var row=r.Lines.Select(x=>x.Taxes.FirstOrDefault(t=>t.Code==a.Code)).ToList();
            var weights=row.Select((t,i)=>t?.AmountCustoms??0m).ToArray();if(weights.Sum()==0m)weights=r.Lines.Select(x=>Math.Max(0m,x.CvCustoms)).ToArray();
            var alloc=AllocateMoney(s,a.Amount,weights,s.CustomsCurrency);
            if(alloc!=null)for(int i=0;i<r.Lines.Count;i++){var t=row[i];if(t==null){if(alloc[i]==0m)continue;var tmpl=r.Lines.SelectMany(x=>x.Taxes).First(z=>z.Code==a.Code);
            t=new LineTax{Code=a.Code,Label=tmpl.Label,Recoverable=tmpl.Recoverable,RecoveryFraction=tmpl.RecoveryFraction,IsVat=tmpl.IsVat,Yours=tmpl.Yours};r.Lines[i].Taxes.Add(t);}
            t.AmountCustoms=alloc[i];t.AmountRep=money(alloc[i]/rateToC);t.Declared=true;t.Confirmed=true;}}
	            // Unreviewed runs accept any declared amount; reviewed runs need exactly one
	            // non-negative amount for each computed code, and at least one code.
	            bool declared=!reviewed ? s.CustomsActuals.Count>0 :
	                r.ComputedTaxTotals.Keys.All(code=>s.CustomsActuals.Count(a=>a.Code==code&&a.Amount>=0)==1)&&r.ComputedTaxTotals.Count>0;
            if(anyTaxYours&&!s.CustomsConfirmed&&!declared)r.Blockers.Add(L.T("lcB_customs"));
            // Under review a declared code that was never computed, or that is declared twice,
            // blocks the result.
            if(reviewed&&s.CustomsActuals.Any(a=>!r.ComputedTaxTotals.ContainsKey(a.Code)||s.CustomsActuals.Count(x=>x.Code==a.Code)>1))
            r.Blockers.Add(LandedReviewText.T("declared"));
            }

            foreach(var lr in r.Lines){
                decimal tRec;
                // Unreviewed runs recover all of each recoverable own tax; reviewed runs recover
                // AmountRep × RecoveryFraction, rounded per tax, and the rest is non-recoverable.
                // Example: VAT 180.00 with a fraction of 0.5 gives 90.00 each way.
                if(!reviewed)tRec=lr.Taxes.Where(t=>t.Yours&&t.Recoverable).Sum(t=>t.AmountRep);
                else tRec=lr.Taxes.Where(t=>t.Yours).Sum(t=>money(t.AmountRep*t.RecoveryFraction));
                lr.TaxRecovRep=tRec;
                lr.TaxNonRecovRep=reviewed
                    ?lr.Taxes.Where(t=>t.Yours).Sum(t=>t.AmountRep)-lr.TaxRecovRep
                    :lr.Taxes.Where(t=>t.Yours&&!t.Recoverable).Sum(t=>t.AmountRep);

                // A buyer's cost is the goods value paid; a seller's is the unit cost times
                // quantity.
                decimal cost=s.UserIsBuyer?lr.GoodsRep:money(lr.L.UnitCost*lr.L.Qty);
                int lineIndex=r.Lines.IndexOf(lr);
	                // Only reviewed runs separate overheads: included charges, or a buyer's
	                // included charges moved into goods, whose purpose is overhead. They come out
	                // of landed cost and are charged against net profit instead.
	                lr.OverheadsRep=!reviewed?0m:r.Expenses.Where(x=>{if(!x.Included&&!(s.UserIsBuyer&&x.E.Treatment=="included"))return false;
	                return x.E.CostPurpose=="overhead"&&x.PerLine!=null;}).Sum(x=>x.PerLine[lineIndex]);
	                // Example: goods 1000, expenses 150 of which 30 are overhead, and 50
	                // non-recoverable tax give 1170; recoverable taxes never enter landed cost.
	                lr.LandedTotal=cost+lr.ExpensesRep-lr.OverheadsRep+lr.TaxNonRecovRep;
                lr.LandedUnit=lr.L.Qty>0?R4(lr.LandedTotal/lr.L.Qty):0;

                // A buyer sells at the line's sell price; a seller's selling figure is the goods
                // value the buyer pays.
                decimal sell=s.UserIsBuyer?money(lr.L.SellPrice*lr.L.Qty):lr.GoodsRep;
                lr.SellPrice=s.UserIsBuyer?lr.L.SellPrice:(lr.L.Qty>0?R4(lr.GoodsRep/lr.L.Qty):0);
                lr.HasSellPrice=sell>0;
                // Profit figures are set only with a positive selling amount; margin is over the
                // selling amount and markup over landed cost, 0 when landed cost is not positive.
                if(lr.HasSellPrice){
                    lr.ProfitTotal=sell-lr.LandedTotal;
                    lr.ProfitUnit=lr.L.Qty>0?R4(lr.ProfitTotal/lr.L.Qty):0;
	                    lr.NetProfitTotal=lr.ProfitTotal-money(lr.L.SellExpensePerUnit*lr.L.Qty)-lr.OverheadsRep;
	                    // Unreviewed runs have no overheads, so the unit figure is simply the unit
	                    // profit less the per-unit selling expense.
	                    lr.NetProfitUnit=reviewed?(lr.L.Qty>0?R4(lr.NetProfitTotal/lr.L.Qty):0):lr.ProfitUnit-lr.L.SellExpensePerUnit;
                    lr.MarginPct=R2(lr.ProfitTotal/sell*100m);
                    lr.MarkupPct=lr.LandedTotal>0?R2(lr.ProfitTotal/lr.LandedTotal*100m):0;
                }
            }
            r.TaxNonRecovRep=r.Lines.Sum(x=>x.TaxNonRecovRep);
            r.TaxRecovRep=r.Lines.Sum(x=>x.TaxRecovRep);
            r.LandedRep=r.Lines.Sum(x=>x.LandedTotal);
            // Cash out covers the invoice when the user is the buyer, included expenses and every
            // own tax, recoverable or not, since recovery comes later.
            r.CashRep=(s.UserIsBuyer?r.InvoiceRep:0)+r.ExpensesRep+r.TaxNonRecovRep+r.TaxRecovRep;
            r.ProfitTotal=r.Lines.Sum(x=>x.ProfitTotal);
            r.OverheadsRep=r.Lines.Sum(x=>x.OverheadsRep);
            if(reviewed)r.Blockers.AddRange(LandedCustomsRules.Problems(s,p));
            // Both lists are deduplicated, because several checks can raise the same message for
            // different lines or expenses.
            r.Blockers=r.Blockers.Distinct().ToList();r.Warnings=r.Warnings.Distinct().ToList();
            return r;
        }

        // Taxes of one line, step by step on the customs value. Returns the amount per code;
        // when into is given, one entry per step is added there as well.
        static Dictionary<string,decimal> LineTaxes(Shipment s,TaxProfile p,ShipLine l,LineResult lr,decimal cvCust,
                                LandedResult r,List<LineTax> into,Func<TaxStep,bool> yours){
            // Each step stores its rounded amount under its code, so later steps can build on
            // earlier ones. Example: duty at 10 % on CV 1000 gives 100, and VAT at 18 % on CV plus
            // duty gives 198. A base code not computed yet adds nothing, so the order of the steps
            // matters.
            var stock=new Dictionary<string,decimal>{{"CV",cvCust}};
            var paid=new Dictionary<string,decimal>();
            foreach(var st in p.Steps){
                // Per-file charges are handled by the caller, and resale-only steps are skipped
                // unless the goods are for resale.
                if(st.Kind=="perfile")continue;
                if(st.Condition=="resale"&&!s.ForResale)continue;
                decimal baseSum=0;
            foreach(var b in st.Base){if(stock.TryGetValue(b,out var v))
                baseSum+=v;}
            decimal amt=0;
                switch(st.Kind){
                    case "duty":
                    // Before revision 2 duty is a plain percentage of the base; later the customs
                    // rules compute it. Their InvalidOperationException leaves 0 and is reported
                    // only on the recording call.
                    if(s.CalculationRevision<2){amt=baseSum*lr.DutyRateUsed/100m;break;}
                    try{amt=LandedCustomsRules.DutyAmount(s,l,baseSum,lr.DutyRateUsed);}catch(InvalidOperationException ex){if(into!=null)r.Errors.Add(l.Number+": "+ex.Message);}
                    break;
                    case "safeguard":
	                        // A no-preference safeguard falls away on lines that use the
	                        // preferential rate.
	                        amt=st.Condition=="nopref"&&lr.PrefUsed?0m:baseSum*l.SafeguardRate/100m;break;

                    case "vat":
                        // A line without its own VAT rate takes the standard rate, else the step's rate.
                        decimal vrate=l.VatRate>=0?l.VatRate:(p.StdVat>0?p.StdVat:st.Rate);
                        // The blocker is raised only on the recording call and only for a VAT the
                        // user pays.
                        if(!p.UserDefined&&vrate==0m&&l.VatRate<0&&into!=null&&yours(st))r.Blockers.Add(L.F("lcB_vat",s.DestCountry));
                        // From revision 2, built-in profiles add the extra VAT base charges
                        // collected during valuation.
                        if(s.CalculationRevision>=2&&!p.UserDefined)baseSum+=lr.VatBaseExtraCustoms;
                        // Records the VAT base on the line; each VAT step overwrites it, and the
                        // DDP estimation calls write it too before the final call.
                        lr.VatBaseCustoms=baseSum;
                        amt=baseSum*vrate/100m;break;
                    // A specific tax is per unit and ignores the base.
                    case "specific":
                        amt=l.SpecificTaxPerUnit*l.Qty;break;
                    default:
                        amt=baseSum*st.Rate/100m;break;
                }
                // Rounding per tax matters when several taxes share the same base
                amt=RoundMoney(s,amt,s.CustomsCurrency);
                stock[st.Code]=amt;paid[st.Code]=amt;
                // Zero amounts are not listed, except duty, which is always shown.
                if(into!=null&&(amt!=0m||st.Kind=="duty")){
                    bool t=yours(st);
                    // A tax is recoverable when the step is recoverable, or recoverable when VAT
                    // registered and the user is registered. In either case the user must be the
                    // buyer or a seller registered in the destination.
                    bool rec=(st.Recoverable||(st.RecoverableIfVatRegistered&&s.VatRegistered))&&(s.UserIsBuyer||s.SellerRegisteredInDest);decimal frac=rec?1m:0m;
                    // From revision 2, user-defined steps marked recoverable when VAT registered,
                    // and the VAT steps of built-in profiles, take a partial fraction from the
                    // assessment instead of all or nothing.
                    if(s.CalculationRevision>=2&&(p.UserDefined? st.RecoverableIfVatRegistered:st.Kind=="vat")) frac=((st.Recoverable||st.RecoverableIfVatRegistered)&&(s.UserIsBuyer||s.SellerRegisteredInDest))?LandedAssessment.RecoveryFraction(s):0m;
                    into.Add(new LineTax{Code=st.Code,Label=st.Label,AmountCustoms=amt,
                    Recoverable=frac>0m,RecoveryFraction=frac,
                    IsVat=st.Kind=="vat",Confirmed=st.Confirmed,Yours=t});
                }
            }
            // Amounts per code, zeros included, for every step that ran.
            return paid;
        }

        /// <summary>
        /// The description when there is one, otherwise the expense type code.
        /// </summary>
        static string Label(Expense e){return(e.Description??"")!=""?e.Description:e.Type;}

        /// <summary>An amount read from an imported list: currency codes and symbols around the number are dropped.</summary>
        public static decimal ParseMoney(string text){
            // Keeps digits, separators, signs and ordinary or non-breaking spaces; a null text is
            // handled as empty.
            string t=System.Text.RegularExpressions.Regex.Replace(text??"",@"[^0-9.,'\-+\s\u00A0\u202F]","").Trim();
            return ImsStore.ParseNumber(t);
        }
        }
    }
