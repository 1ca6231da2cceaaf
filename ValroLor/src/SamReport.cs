/*
 * Holds the outcome of one SAM.gov notice search: the query, paging and request counts, per-type
 * coverage, the notices found, and summary texts for display.
 */
using System;
using System.Collections.Generic;

namespace ValroLor
{
    public sealed class SamReport
    {
        public SamQuery Query = new SamQuery();
        public int PagesRead, TotalPages, Requests;
        public long TotalRecords;
        public bool Limited;
        public DateTime CheckedUtc;
        public List<SamTypeCoverage> TypeCoverage = new List<SamTypeCoverage>();
        public List<OpportunityNotice> Notices = new List<OpportunityNotice>();
        public string Summary = "", CoverageSummary = "", QueryText = "";
    }
}
