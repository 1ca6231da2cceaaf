/*
 * Bundles one Census query with the observations it returned and the dataset, source, revision,
 * completeness and coverage details that describe them.
 */
using System;
using System.Collections.Generic;

namespace ValroLor
{
    public sealed class CensusReport
    {
        public CensusQuery Query = new CensusQuery();
        public List<CensusObservation> Observations = new List<CensusObservation>();
        public string Dataset = "intltrade/imports/hs", SourceUrl = "", SourceUpdatedRaw = "", Revision = "", ClassificationContext = "";
        public bool ScopeComplete;
        public string Summary = "", Coverage = "";
        public DateTime RetrievedUtc;
    }
}
