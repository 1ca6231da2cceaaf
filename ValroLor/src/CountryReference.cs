namespace ValroLor
{
    /// <summary>A country of origin (ISO 3166-1 alpha-2 code).</summary>
    public class CountryReference : EconomicReference { }
}
