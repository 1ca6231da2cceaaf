/*
 * Declares the result shapes of a landed-cost calculation. Each LineResult holds one ShipLine with
 * its LineTax entries and ValuationAdjustments. LandedResult gathers those lines with expense
 * results, totals and message lists. LandedReadiness summarizes completeness and collects
 * LandedReadinessIssue entries. The classes hold data only, apart from the two status properties
 * of LandedResult.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Windows.Forms;

namespace ValroLor
{
    public class LineTax
    {
        public string Code = "", Label = "";
        public bool Yours = true;                 // suggested on your account (vs supplier-billed)
        public bool IsVat;                        // state VAT category
        public bool Confirmed = true;             // legal/rate basis reviewed
        /// <summary>
        /// This 0..1 scale differs from Shipment.VatRecoveryPercent, which is stored as 0..100 with
        /// -1 for unknown.
        /// </summary>
        public decimal RecoveryFraction;          // 0..1
        public decimal AmountCustoms, AmountRep;
        public bool Recoverable;
        public bool Declared;
    }

    public sealed class ValuationAdjustment
    {
        public string ExpenseId = "";
        public string Description = "";
        public decimal Amount;
        public string Source = "";
    }

    public class LineResult
    {
        public ShipLine L;
        public decimal InvoiceCustoms, OverheadsRep, VatBaseExtraCustoms, VatBaseCustoms;
        public decimal GoodsRep, ExpensesRep, FreightRep, OtherRep, CvRep, CvCustoms, TaxNonRecovRep, TaxRecovRep;
        public decimal LandedTotal, LandedUnit;
        public decimal DutyRateUsed;
        public bool PrefUsed;
        public decimal SellPrice, ProfitUnit, NetProfitUnit, MarginPct, MarkupPct, ProfitTotal, NetProfitTotal;
        public bool HasSellPrice;
        public List<LineTax> Taxes = new List<LineTax>();
        public List<ValuationAdjustment> ValuationAdjustments = new List<ValuationAdjustment>();
    }

    public class LandedResult
    {
        public List<LineResult> Lines = new List<LineResult>();
        public List<ExpenseResult> Expenses = new List<ExpenseResult>();
        public decimal OverheadsRep, InvoiceRep, ExpensesRep, TaxNonRecovRep, TaxRecovRep, LandedRep, CashRep, EstimateRep, CurrentRep, ProfitTotal;
        public string Basis = "CIF";
        public bool BasisConfirmed;
        public Dictionary<string, decimal> ComputedTaxTotals = new Dictionary<string, decimal>();
        public List<string> Errors = new List<string>(), Warnings = new List<string>(), Blockers = new List<string>();
        /// <summary>
        /// Ok counts only Errors, while CanBeFinal also needs Blockers empty; Warnings affect
        /// neither. For example, no errors and one blocker gives Ok true but CanBeFinal false.
        /// </summary>
        public bool Ok { get { return Errors.Count == 0; } }
        public bool CanBeFinal { get { return Errors.Count == 0 && Blockers.Count == 0; } }
    }

    public sealed class LandedReadiness
    {
        public string Status = "not_calculated";
        public bool HasProducts, CanShowTotals, Complete, ProfitComplete;
        public bool PaymentsKnown;
        public int UnknownExpenses;
        public decimal KnownSubtotal, PaymentsRemaining, DeferredPayments, SelectedOverheads;
        public List<LandedReadinessIssue> Issues = new List<LandedReadinessIssue>();
    }
}
