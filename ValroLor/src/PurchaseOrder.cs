using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace ValroLor
{
    /// <summary>
    /// A purchase order as stored in ws\purchasing\PO-yyyy-nnnn.xml by PurchaseStore. Received,
    /// outstanding and total figures are not stored: Recalculate derives each line's received
    /// quantity from the posted receipts.
    /// </summary>
    public sealed class PurchaseOrder
    {
        public int Version = PurchaseStore.FormatVersion;
        public int Revision;
        public string Id = "", Status = "draft", Date = "";
        public string Supplier = "", SupplierReference = "", SupplierCountry = "", SupplierRegistration = "";
        public string Company = "", CompanyAddress = "";
        public string WarehouseId = "main", WarehouseName = "";
        public string Currency = "", StockCurrency = "", FxDate = "", FxSource = "";
        public decimal ExchangeRate = 1;
        public string Notes = "", CancelReason = "";
        public bool Archived;
        public string CreatedUtc = "", UpdatedUtc = "";
        public List<PurchaseLine> Lines = new List<PurchaseLine>();
        public List<PurchaseReceipt> Receipts = new List<PurchaseReceipt>();
        public List<PurchaseEvent> Events = new List<PurchaseEvent>();
        /// <summary>Set instead of the order fields when the file could not be read.</summary>
        [XmlIgnore] public string LoadError = "";

        /// <summary>A prepared receipt whose stock has not been posted yet.</summary>
        [XmlIgnore] public bool HasPendingReceipts { get { return Receipts != null && Receipts.Any(x => x.State == "pending"); } }
        [XmlIgnore] public decimal ReceivedQuantity { get { return Lines == null ? 0 : Lines.Sum(x => x.Received); } }
        [XmlIgnore] public decimal OutstandingQuantity { get { return Lines == null ? 0 : Lines.Sum(x => x.Outstanding); } }
        /// <summary>Sum of the rounded line totals, in the order currency.</summary>
        [XmlIgnore] public decimal Total { get { return Lines == null ? 0 : Lines.Sum(x => x.Total); } }

        /// <summary>
        /// Sets each line's received quantity from the posted receipts; pending receipts count
        /// only once their stock is posted.
        /// </summary>
        public void Recalculate()
        {
            if (Lines == null) return;
            foreach (PurchaseLine line in Lines)
                line.Received = (Receipts ?? new List<PurchaseReceipt>()).Where(r => r != null && r.State == "posted" && r.Lines != null)
                    .SelectMany(r => r.Lines).Where(x => x.OrderLineId == line.Id).Sum(x => x.Quantity);
        }
    }
}
