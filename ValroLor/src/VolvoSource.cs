namespace ValroLor
{
    /// <summary>
    /// One row of a Volvo bundle's sources.tsv; the Volvo twin of DeutzSource.
    /// </summary>
    public sealed class VolvoSource
    {
        public string Id;
        public string Title;
        public string Publisher;
        public string Url;
        public string Published;
        public string Verified;
        public string Rights;
        public string Evidence;
        public string Scope;
        public string Edition;
        public string DenominatorEvidence;
        public int Denominator;
        /// <summary>
        /// MemberwiseClone copies fields only; with string and int fields the copy shares no mutable state.
        /// </summary>
        internal VolvoSource Copy() { return (VolvoSource)MemberwiseClone(); }
    }
}
