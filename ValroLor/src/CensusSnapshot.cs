/*
 * Summarises one retrieval by its query, observation and value counts, scope key and source
 * details.
 */
using System;

namespace ValroLor
{
    public sealed class CensusSnapshot
    {
        public DateTime RetrievedUtc;
        public CensusQuery Query = new CensusQuery();
        public int ObservationCount, ValueCount;
        public string ScopeKey = "", SourceUrl = "", SourceUpdatedRaw = "", Revision = "", Coverage = "";
    }
}
