namespace ValroLor
{
    /// <summary>
    /// One entry of the customs reference lists offered in the origin-proof review: a code, its
    /// readable name and where it was taken from.
    /// </summary>
    public class EconomicReference
    {
        public string Code = "", Name = "", Source = "";
    }
}
