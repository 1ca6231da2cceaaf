namespace ValroLor
{
    /// <summary>
    /// What one ImportBundle added; Generation stays null when nothing new was written.
    /// </summary>
    public sealed class VolvoImportReport
    {
        public int AddedReferences;
        public int AddedEvidence;
        public int AddedRelations;
        public int AddedApplications;
        public int AddedAliases;
        public int AddedSources;
        public string Generation;
    }
}
