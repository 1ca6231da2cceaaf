namespace ValroLor
{
    /// <summary>
    /// One row of parts.tsv: a printed reference of one Volvo division, backed by a source page.
    /// </summary>
    public sealed class VolvoPartEvidence
    {
        public string Brand;
        public string Number;
        public string Name;
        public string Category;
        public string SourceId;
        public string Page;
        public string Status;
        internal VolvoPartEvidence Copy() { return (VolvoPartEvidence)MemberwiseClone(); }
    }
}
