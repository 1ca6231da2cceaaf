/*
 * Carries what an opportunity export draws on: the query and report for each data source, two
 * saved-view flags, view and filter text, observation and market-report lists, and notes.
 */
using System.Collections.Generic;

namespace ValroLor
{
    internal sealed class OpportunityExportContext
    {
        internal bool SavedView, SavedMarketView;
        internal PncpQuery Query;
        internal PncpReport Coverage;
        internal ComexReport MarketReport;
        internal SamQuery SamQuery;
        internal SamReport SamReport;
        internal CensusReport CensusReport;
        internal TedQuery TedQuery;
        internal TedReport TedReport;
        internal OpportunityNationalQuery NationalQuery;
        internal OpportunityNationalReport NationalReport;
        internal EurostatReport EurostatReport;
        internal string View = "";
        internal string DisplayFilters = "";
        internal List<CensusObservation> CensusObservations = new List<CensusObservation>();
        internal List<EurostatObservation> EurostatObservations = new List<EurostatObservation>();
        internal List<ComexReport> MarketReports = new List<ComexReport>();
        /// <summary>
        /// Ordinal comparison makes note keys case-sensitive and independent of culture.
        /// </summary>
        internal Dictionary<string, string> Notes = new Dictionary<string, string>(System.StringComparer.Ordinal);
    }
}
