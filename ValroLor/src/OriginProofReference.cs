namespace ValroLor
{
    /// <summary>A kind of proof of origin (or of exemption from it).</summary>
    public class OriginProofReference : EconomicReference { }
}
