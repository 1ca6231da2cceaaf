namespace ValroLor
{
    /// <summary>A free-trade arrangement, the kind of trade agreement most preferential claims rest on.</summary>
    public class FreeTradeArrangementReference : InternationalTradeTermReference { }
}
