/*
 * Plain holder for catalogue-wide counts and one coverage row per source; it computes nothing
 * itself.
 */
using System.Collections.Generic;

namespace ValroLor
{
    public sealed class VolvoCoverage
    {
        public int TotalReferences;
        public int TotalRelations;
        public int TotalApplications;
        public int TotalAliases;
        public int TotalSources;
        public List<VolvoSourceCoverage> Rows = new List<VolvoSourceCoverage>();
    }
}
