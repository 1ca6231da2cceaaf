namespace ValroLor
{
    // One exact US Census monthly import scope: one HS6 or HTS10 product, one Schedule C partner
    // or the world total "-", GEN or CON flow, and a month window inside one statistical year.
    public sealed class CensusQuery
    {
        public int Year, FromMonth, ToMonth;
        public string Product = "840999", Partner = "-", Flow = "GEN";
    }
}
