namespace ValroLor
{
    /// <summary>
    /// Distinct references one source backs, against the denominator it declares.
    /// </summary>
    public sealed class VolvoSourceCoverage
    {
        public string SourceId;
        public string Scope;
        public string Edition;
        public string DenominatorEvidence;
        public int References;
        public int Denominator;
    }
}
