namespace ValroLor
{
    /// <summary>One entry of a purchase order's history: when, who, what and why.</summary>
    public sealed class PurchaseEvent
    {
        public string WhenUtc = "", Actor = "", Action = "", Detail = "";
    }
}
