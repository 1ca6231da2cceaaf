/*
 * Holds the editable data of one shipment as plain public fields: the Shipment header with its
 * currencies, rates, payment and customs-review fields, its ShipLine products and its Expense
 * charges. Field initializers set the values a new instance starts with, and NewDraft overrides
 * several of them for a fresh entry. Unknown values are marked in two ways: some fields use -1
 * sentinels, while Expense.Actual and SupplierInvoiceTotal use null. Two computed members read the
 * stored fields: CalculationLocked checks Status, and CustomsRate scans CustomsRates.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Xml;
using System.Collections.Concurrent;

namespace ValroLor
{
    /// <summary>
    /// Dates are stored as text, and statuses and modes as code strings. Comparisons such as the
    /// one in CalculationLocked are therefore exact and case-sensitive.
    /// </summary>
    public class Shipment
    {
        /// <summary>
        /// Builds a blank shipment for new entry. The field initializers start at DestCountry DZ,
        /// invoice currency USD, report and customs currency DZD, CalculationRevision 1 and
        /// VatRegistered true. A draft instead has those four text fields empty, revision 2 and
        /// VatRegistered false. All other fields keep their initializer values, such as Incoterm
        /// FOB and Status draft.
        /// </summary>
        public static Shipment NewDraft() { return new Shipment { DestCountry = "", InvoiceCurrency = "", ReportCurrency = "", CustomsCurrency = "", CalculationRevision = 2, VatRegistered = false }; }
        public int Version = 1;
        /// <summary>
        /// An instance built with new Shipment() keeps revision 1 unless a value is assigned later;
        /// only NewDraft starts at 2.
        /// </summary>
        public int CalculationRevision = 1;
        public string Id = ""; public string Name = ""; public string Created = ""; public string Modified = "";
        public string Status = "draft"; // draft|final
        public string ScenarioOf = "";
        public string Supplier = ""; public string Incoterm = "FOB"; public string NamedPlace = ""; public bool UserIsBuyer = true;
        public string OriginCountry = ""; public string OriginPlace = "";
        public string DestCountry = "DZ"; public string DestPlace = "";
        public string AssessmentDate = ""; public string DeclarationDate = "";
        public string InvoiceCurrency = "USD"; public string ReportCurrency = "DZD";
        public FxRate InvoiceFx = new FxRate();
        public string CustomsCurrency = "DZD"; public FxRate CustomsFx = new FxRate();
        public string PrefOrigin = "";
        public bool ForResale = true; public bool VatRegistered = true;
        public int DomiciliationFiles = 1;
        public string InvoiceChargeMode = "lines_include_charges";
        public decimal VatRecoveryPercent = -1m;              // -1 = unknown
        public string VatRecoveryBasis = "";
        public string SupplierPaymentStatus = "unknown", CustomsPaymentStatus = "unknown";
        public string SupplierPaymentSource = "", CustomsPaymentSource = "", PaymentDueDate = "";
        public string FrozenProfileXml = "", FrozenResultJson = "", FrozenCalculationUtc = "", FrozenEngineVersion = "", FrozenInputHash = "";
        public string CustomsProcedure = "";
        public decimal? SupplierInvoiceTotal;
        public bool VatRecoveryConfirmed;
        public decimal SupplierPaidAmount, CustomsPaidAmount;
        public string CustomsRuleId = "", CustomsRuleEdition = "", CustomsRuleSource = "";
        /// <summary>
        /// CustomsRate reads this list in order. A currency pair may appear more than once, in
        /// which case the first entry with a positive rate wins.
        /// </summary>
        public List<FxRate> CustomsRates = new List<FxRate>();
        public List<TaxActual> CustomsActuals = new List<TaxActual>();
        public List<LandedOriginClaim> OriginClaims = new List<LandedOriginClaim>();
        public PlaceKind PlaceKind;
        public TransportMode Mode;
        public bool OriginProofAvailable;
        public bool CustomsConfirmed;
        public bool ProfileConfirmed;
        public bool SellerRegisteredInDest;
        public bool DdpVatUnpaid;
        public string AppliedTaxScheduleXml;
        public ShipTracking Tracking = new ShipTracking();
        public List<ShipLine> Lines = new List<ShipLine>();
        public List<Expense> Expenses = new List<Expense>();
        public string Notes = "";

        public ShipmentRoute Route = new ShipmentRoute();
        public string IncotermsEdition = "2020";
        public LocationSnapshot NamedLocation = new LocationSnapshot();
        public string SupplierCountry = "";

        /// <summary>Final and received shipments keep their calculation (frozen, dated by the declaration).</summary>
        public bool CalculationLocked { get { return Status == "final" || Status == "received"; } }
        /// <summary>Review warnings of the open shipment; worked out on screen, never saved.</summary>
        [XmlIgnore] public List<string> Warnings = new List<string>();
        /// <summary>The customs rate recorded for one currency pair, 0 when none.</summary>
        public decimal CustomsRate(string from, string to)
        {
            // Returns the first entry in list order whose From and To match exactly (ordinal,
            // case-sensitive) and whose Rate is above zero; entries with zero or negative rates
            // are skipped. No inverse pair is tried: with only a USD to DZD entry of 4,
            // CustomsRate("USD","DZD") gives 4, but CustomsRate("DZD","USD") gives 0, as does an
            // empty list.
            foreach (FxRate r in CustomsRates) if (r.From == from && r.To == to && r.Rate > 0) return r.Rate;
            return 0m;
        }
    }

    public class Expense
    {
        public string Id = ""; public string Type = "CUSTOM"; public string Description = "";
        public decimal Estimate;
        public bool EstimateKnown;
        /// <summary>
        /// With IsNullable set, XmlSerializer writes a null Actual as a nil element instead of
        /// leaving it out, and an absent or nil element reads back as null.
        /// </summary>
        [XmlElement(IsNullable = true)] public decimal? Actual; // null/absent = not yet paid
        /// <summary>
        /// Actual wins whenever it has a value, even 0. For example, Estimate 500 with Actual null
        /// gives 500, and with Actual 0 gives 0. EstimateKnown is not checked, so an estimate not
        /// marked as known is still returned here.
        /// </summary>
        public decimal Current { get { return Actual.HasValue ? Actual.Value : Estimate; } } // what we currently expect to pay
        public bool IsActual { get { return Actual.HasValue; } }
        public string Currency = "";
        public decimal PaidAmount;
        public FxRate Fx = new FxRate();
        public Party Payer = Party.Buyer; public string OverrideReason = "";
        public string OverrideTerm = ""; public string OverrideRole = "";
        public string DirectLineId = ""; public string Attachment = ""; public string Notes = "";
        public Stage Stage;
        public string DecisionSource = "";
        public string Treatment = "";
        public string CustomsAdjustment = "auto";   // auto/add/deduct/none
        public string CostPurpose = "acquisition";  // acquisition/overhead
        public string PaymentStatus = "unknown";
        public string PaymentSource = "";
        public string PaymentDueDate = "";
        public string FreightReferenceKey = "", FreightReferenceCode = "", FreightMode = "";
        public string FreightReferenceSource = "", FreightReferenceEdition = "";
        public string VatBaseTreatment = "";
        public string VatBaseSource = "";
        public bool InCustomsValue;
        public bool InSupplierInvoice;
        public bool Recoverable;
        public AllocBasis Alloc;
        public bool PayerOverridden;
    }

    /// <summary>
    /// One product row. The -1 defaults below mark values not yet known, which is distinct from a
    /// real 0.
    /// </summary>
    public class ShipLine
    {
        public string Id = ""; public string Brand = ""; public string Number = ""; public string Name = ""; public string Category = "";
        public string Hs6Flag = ""; public string Hs6 = ""; public string NationalCode = "";
        public int ItemId;
        public decimal Qty, UnitPrice;
        public bool UnitPriceKnown;
        public decimal UnitCost;
        public decimal WeightKg, Cbm;
        public decimal ManualShare;      // for ByManual items
        public string QuantityUnit = "";
        public string PackageCode = "";
        public decimal PackageCount;
        public string UnitSource = "", UnitEdition = "", PackageSource = "", PackageEdition = "";
        public string OriginCountry = "";
        public string DutyKind = "advalorem";
        public decimal DutySpecificRate;
        public string DutySpecificUnit = "";
        /// <summary>
        /// Starts at 1, unlike the other duty quantities, which start at 0.
        /// </summary>
        public decimal DutySpecificBasisQuantity = 1m;
        public string DutySupplementaryUnit = "";
        public decimal DutySupplementaryQuantity;
        public decimal DutyRate;         // applied customs duty rate (editable per product)
        public bool DutyConfirmed;
        public bool DutyReviewed;
        public string DutySource = "";   // how this product's duty rate was chosen
        public decimal PrefRate = -1m;   // preferential rate; -1 = unknown
        public bool PrefEligible;
        public decimal SafeguardRate;
        public decimal SpecificTaxPerUnit;
        public decimal VatRate = -1m;    // -1 = unknown
        public decimal SellPrice;        // optional own sales price (per unit)
        public decimal SellExpensePerUnit; // that item's own sell-side expense (per unit)
        public string Notes = "";

    }
}
