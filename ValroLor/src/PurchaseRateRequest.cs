using System;

namespace ValroLor
{
    /// <summary>
    /// What the purchase form held when an online rate lookup started. The answer is applied only
    /// if the same order, revision, generation and captured field values are still current.
    /// </summary>
    internal sealed class PurchaseRateRequest
    {
        public PurchaseOrder Order;
        public int Revision, Generation;
        public string Currency = "", StockCurrency = "", RateText = "", SourceText = "";
        public DateTime OrderDate, RateDate;
    }
}
