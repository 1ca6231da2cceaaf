using System.Collections.Generic;

namespace ValroLor
{
    /// <summary>
    /// One delivery against a purchase order. It is saved as "pending" before its stock is
    /// posted and becomes "posted" afterwards, so an interrupted receipt can be finished later.
    /// </summary>
    public sealed class PurchaseReceipt
    {
        public string Id = "", Date = "", Reference = "", WarehouseId = "main", WarehouseName = "", State = "pending";
        public string CreatedUtc = "", PostedUtc = "";
        public List<PurchaseReceiptLine> Lines = new List<PurchaseReceiptLine>();
    }
}
