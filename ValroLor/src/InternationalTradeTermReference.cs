namespace ValroLor
{
    /// <summary>An international trade agreement or arrangement under which preference is claimed.</summary>
    public class InternationalTradeTermReference : EconomicReference { }
}
