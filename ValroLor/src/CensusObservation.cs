namespace ValroLor
{
    // One source cell of one month and one measure. Public string fields only (plus Value):
    // CensusIdentity.Revision hashes every public field by name.
    public sealed class CensusObservation
    {
        public string Product = "", ProductLabel = "", CommodityLevel = "", Partner = "", PartnerName = "";
        public string Period = "", Flow = "", Measure = "", Unit = "", Currency = "", Valuation = "", Status = "";
        // Whole USD for value measures; source units for HTS10 quantity slots. Null when the
        // source published no usable value; never zero in its place.
        public decimal? Value;
        public string RawValue = "", SourceUrl = "", SourceUpdatedRaw = "", SummaryLevel = "", SummaryLevel2 = "", ClassificationContext = "", Revision = "";
    }
}
