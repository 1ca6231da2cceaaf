namespace ValroLor
{
    /// <summary>
    /// One row of relations.tsv: a documented link from one brand and number to another.
    /// </summary>
    public sealed class VolvoRelation
    {
        public string FromBrand;
        public string FromNumber;
        public string Relation;
        public string ToBrand;
        public string ToNumber;
        public string SourceId;
        public string Page;
        public string Note;
        internal VolvoRelation Copy() { return (VolvoRelation)MemberwiseClone(); }
    }
}
