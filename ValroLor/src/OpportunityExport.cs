/*
 * Builds an Excel workbook that exports procurement notices, their assessed matches and
 * requirements, import-market observations, and the query and coverage context behind them. Build
 * checks read access and replaces null inputs with empty defaults. It then consolidates the
 * notices, creates a fixed set of sheets and fills them in one pass over the notices and one pass
 * over the market rows, keeping a separate next-row counter for each sheet. Sheets for Eurostat,
 * TED, SAM, Census and national official sources are added after the fixed ones, and only when the
 * context or the notices carry that provider's data. Every cell passes through Row, which strips
 * key-like query parameters before writing text; Measure may then add a numeric cell for a decimal
 * at the same position. Read access is checked again just before the workbook is saved to bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValroLor
{
    internal static class OpportunityExport
    {
        /// <summary>
        /// Invariant culture keeps the decimal separator and the formatting of numbers and dates
        /// the same whatever the machine's regional settings are.
        /// </summary>
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// Adds a sheet whose row 1 holds the headers, frozen and filterable, so every caller
        /// starts writing data at row 2. The first column is set to width 28 and every other column
        /// to 40.
        /// </summary>
        static XSheet Sheet(XlsxBook book, string name, params string[] headers)
        {
            var sh = book.Add(name); sh.FreezeRows = 1; sh.AutoFilter = true;
            for (int i = 0; i < headers.Length; i++) { sh.Text(1, i + 1, headers[i], XStyle.Head); sh.Width(i + 1, i == 0 ? 28 : 40); }
            return sh;
        }
        static string PublicText(string value)
        {
            // Removes api_key, api-key, apikey, key, authorization and access_token parameters,
            // case-insensitively, along with their values. If a trailing & was consumed (group 2),
            // the leading separator is kept, so "x?key=abc&y=1" becomes "x?y=1". If the parameter
            // was last, its leading separator goes too, so "x?a=1&key=abc" becomes "x?a=1". The
            // lookbehind branch handles a parameter whose separator an earlier match already
            // consumed. For "?key=a&key=b", the first match takes "?key=a&", and the second match
            // then finds "key=b" through the lookbehind.
            value = Regex.Replace(value ?? "", @"(?i)(?:([?&])|(?<=[?&]))(?:api[_-]?key|key|authorization|access_token)=[^&\s""<>]*(&?)",
                match => match.Groups[2].Value.Length == 0 ? "" : match.Groups[1].Value);
            // A null value has already become an empty string here, so SafeEvidence always
            // receives a non-null string.
            return OpportunityUsHttp.SafeEvidence(value, "");
        }
        /// <summary>
        /// Writes each value as wrapped text starting at column 1. Every string in the export
        /// passes through PublicText on the way into a cell.
        /// </summary>
        static void Row(XSheet sheet, int row, params string[] values)
        {
            for (int i = 0; i < values.Length; i++) sheet.Text(row, i + 1, PublicText(values[i]), XStyle.Wrap);
        }
        /// <summary>
        /// A missing decimal becomes the literal word "unknown" instead of a blank or a zero. A
        /// present one is written with the invariant culture, so 1234.5 stays "1234.5".
        /// </summary>
        static string N(decimal? value) { return value.HasValue ? value.Value.ToString(IC) : "unknown"; }
        /// <summary>
        /// Called after Row has written the same value as text. A missing value leaves that text
        /// ("unknown" or blank) untouched.
        /// </summary>
        static void Measure(XSheet sheet, int row, int column, decimal? value)
        {
            if (!value.HasValue) return;
            double number = (double)value.Value; decimal roundTrip;
            // Writes a numeric cell only when the double printed with 15 significant digits parses
            // back to exactly the original decimal. For example, 12.5 passes and gets a number
            // cell. 1234567890.1234567 prints as 1234567890.12346, fails the comparison and stays
            // exact text.
            if (decimal.TryParse(number.ToString("G15", IC), NumberStyles.Float, IC, out roundTrip) && roundTrip == value.Value) sheet.Num(row, column, number, XStyle.Plain);
        }
        /// <summary>
        /// Zero and negative versions are both treated as absent.
        /// </summary>
        static string V(int version) { return version <= 0 ? "not recorded" : version.ToString(IC); }
        /// <summary>
        /// DateTime.MinValue means "no date". Any other value is written in round-trip "o" format
        /// so that its full precision and kind survive.
        /// </summary>
        static string Date(DateTime value) { return value == DateTime.MinValue ? "not recorded" : value.ToString("o", IC); }
        /// <summary>
        /// Decides whether an exported market row belongs to a saved Comex report's scope. Revision
        /// must match exactly. Source URLs are compared case-insensitively with any fragment after
        /// '#' dropped. A report Year of 0 means the scope was not recorded, so revision and source
        /// alone decide.
        /// </summary>
        static bool InScope(ComexObservation row, ComexReport report)
        {
            if (row.Revision != report.Revision || !string.Equals((row.SourceUrl ?? "").Split('#')[0], (report.SourceUrl ?? "").Split('#')[0], StringComparison.OrdinalIgnoreCase)) return false;
            if (report.Year == 0) return true;
            // Month bounds are inclusive. NCM uses an ordinal prefix test, so a null or empty
            // prefix accepts every code.
            if (row.Year != report.Year || row.Month < report.FromMonth || row.Month > report.ToMonth || !(row.Ncm ?? "").StartsWith(report.NcmPrefix ?? "", StringComparison.Ordinal)) return false;
            // Partner codes are compared without leading zeros, so "063" matches "63". A blank
            // report partner code accepts every origin.
            if (!string.IsNullOrWhiteSpace(report.PartnerCode)) return (row.PartnerCode ?? "").TrimStart('0') == report.PartnerCode.TrimStart('0');
            return true;
        }
        /// <summary>
        /// Describes a report's query scope as text for the sources sheet. Year 0 gets a fixed "not
        /// recorded" wording instead of meaningless zero bounds.
        /// </summary>
        static string MarketScope(ComexReport report)
        {
            if (report.Year == 0) return "Original query scope not recorded; scope complete no / unknown";
            return "Year " + report.Year + "; months " + report.FromMonth + "–" + report.ToMonth + "; NCM prefix " + report.NcmPrefix + "; origin country " + (string.IsNullOrWhiteSpace(report.PartnerCode) ? "all" : report.PartnerCode) + "; scope complete " + (report.ScopeComplete ? "yes" : "no / unknown");
        }
        /// <summary>
        /// Uses an empty context, so no notes, query, coverage or provider reports are exported.
        /// </summary>
        internal static byte[] Build(List<OpportunityNotice> notices, OpportunityProfile profile, List<ComexObservation> market, UnifiedPartCatalog catalog)
        {
            return Build(notices, profile, market, catalog, new OpportunityExportContext());
        }

        internal static byte[] Build(List<OpportunityNotice> notices, OpportunityProfile profile, List<ComexObservation> market, UnifiedPartCatalog catalog, OpportunityExportContext context)
        {
            // A null context or profile becomes a default instance and a null market list becomes
            // empty. Notices are consolidated with the national query's source name, or with null
            // when there is no national query, before any sheet is filled.
            OpportunityAccess.RequireRead(); context = context ?? new OpportunityExportContext(); profile = profile ?? new OpportunityProfile(); notices = OpportunityNationalSources.Consolidate(notices, context.NationalQuery == null ? null : context.NationalQuery.Source); market = market ?? new List<ComexObservation>();
            // The nine sheets below are created in this order before any conditional sheet, so
            // they always come first in the workbook.
            var book = new XlsxBook();
            var tenders = Sheet(book, "Tenders", "Source identity", "Buyer", "Country", "Title", "Stage", "Source status", "Deadline raw", "Deadline timezone", "Activity", "Bid requirements status", "Amount", "Currency", "Amount kind", "Source URL", "Retrieved UTC", "Details status", "Saved profile version", "Saved rules version", "Current profile version", "Current rules version");
            var items = Sheet(book, "Items and matches", "Notice ID", "Item / part ID", "Description / evidence", "Quantity", "Unit", "Brand", "Reference (literal text)", "Match level", "Locator", "Technical qualification", "Source");
            var requirements = Sheet(book, "Requirements", "Notice ID", "Current requirements status", "Evidence / review requirement", "Current profile version", "Current rules version", "Saved profile version", "Saved rules version");
            var evidence = Sheet(book, "Buyer evidence", "Organization", "Role", "Notice ID", "Description", "Date / stage", "Qualification", "Source");
            var trade = Sheet(book, "Import market", "Year", "Month", "NCM", "Statistical unit code", "Origin country code", "Statistical quantity", "Net kg", "USD FOB", "Freight USD", "Insurance USD", "Revision", "Source");
            var notes = Sheet(book, "Notes", "Notice ID", "User notes (literal text)");
            var profileSheet = Sheet(book, "Profile and query", "Field", "Value");
            var sources = Sheet(book, "Sources and coverage", "Source", "Original URL", "Retrieved / revision", "Query scope / coverage");
            var bidding = Sheet(book, "Qualifications", "Subject", "Qualification");
            // Each counter tracks the next free data row of one sheet. The single "now" makes
            // every assessment in this loop and the "Assessed UTC" row share one timestamp.
            int tr = 2, ir = 2, rr = 2, er = 2, nr = 2, sr = 2; DateTime now = DateTime.UtcNow;
            foreach (var n in notices)
            {
                // Reassesses each notice against the current profile and catalog. The "current"
                // version columns come from this assessment, while the "saved" columns come from
                // the notice itself.
                var a = OpportunityRules.Assess(n, profile, catalog, now);
                string savedRules = string.IsNullOrWhiteSpace(n.SavedRulesVersion) ? "not recorded" : n.SavedRulesVersion;
                // Column 11 (Amount) is written first as text, and Measure below may then add a
                // numeric cell for it. The details column shows a fixed review notice when details
                // are complete, otherwise the notice's own DetailNote.
                Row(tenders, tr++, n.Id, n.Buyer, n.Country, n.Title, n.Stage, n.SourceStatus, n.DeadlineRaw, n.DeadlineZone, a.Activity, a.Eligibility, N(n.Value), n.Currency, n.ValueKind, n.SourceUrl, Date(n.RetrievedUtc), n.DetailsComplete ? "Item/document lists retrieved; full documents require review" : n.DetailNote, V(n.SavedProfileVersion), savedRules, V(a.ProfileVersion), a.RulesVersion);
                Measure(tenders, tr - 1, 11, n.Value);
                // Source items and rule matches share one sheet. Item rows come first, with
                // quantity in column 4. Match rows follow with blank quantity and unit and the
                // notice's URL as source.
                foreach (var it in n.Items)
                {
                    Row(items, ir++, n.Id, it.Id, it.Description, N(it.Quantity), it.Unit, it.Brand, it.Reference, "Source item", it.Locator, "Not a fitment or eligibility assertion", it.SourceUrl);
                    Measure(items, ir - 1, 4, it.Quantity);
                }
                foreach (var m in a.Matches)
                    Row(items, ir++, n.Id, m.PartId, m.Evidence, "", "", m.Brand, m.Reference, m.Level, m.Locator, m.Fitment, n.SourceUrl);
                // Each requirement gets its own row, and the notice-level eligibility status is
                // repeated on every one.
                foreach (var r in a.Requirements)
                    Row(requirements, rr++, n.Id, a.Eligibility, r, V(a.ProfileVersion), a.RulesVersion, V(n.SavedProfileVersion), savedRules);
                // Every notice adds a buyer row. A supplier row is added only when Supplier is not
                // blank.
                Row(evidence, er++, n.Buyer, "Public buyer (not assumed equipment owner)", n.Id, n.Description, n.PublicationRaw + " / " + n.Stage, "Historical record does not establish current buying intent", n.SourceUrl);
                if (!string.IsNullOrWhiteSpace(n.Supplier)) Row(evidence, er++, n.Supplier, "Supplier/contractor (not assumed owner)", n.Id, n.Description, n.PublicationRaw + " / " + n.Stage, "Do not infer ownership from an award", n.SourceUrl);
                // Every notice gets a notes row, with an empty note when the context holds none
                // for its Id.
                string note; Row(notes, nr++, n.Id, context.Notes.TryGetValue(n.Id, out note) ? note : "");
                // The provider prefix and its separator are omitted when Provider is blank. Each
                // notice row is followed by one row per document, and the document hash goes into
                // the Retrieved / revision column.
                Row(sources, sr++, (string.IsNullOrWhiteSpace(n.Provider) ? "" : n.Provider + " · ") + n.SourceId, n.SourceUrl, Date(n.RetrievedUtc), NoticeScopeLabel(n, context));
                foreach (var d in n.Documents) Row(sources, sr++, d.Title, d.Url, d.Hash, d.Locator + " · " + d.Note);
            }
            // Market rows are numbered independently of the notices. Columns 6–10 hold the five
            // measures, and each may get a numeric cell.
            int mr = 2; foreach (var x in market)
            {
                Row(trade, mr++, x.Year.ToString(IC), x.Month.ToString(IC), x.Ncm, x.UnitCode, x.PartnerCode, N(x.Quantity), N(x.NetKg), N(x.FobUsd), N(x.FreightUsd), N(x.InsuranceUsd), x.Revision, x.SourceUrl);
                Measure(trade, mr - 1, 6, x.Quantity); Measure(trade, mr - 1, 7, x.NetKg); Measure(trade, mr - 1, 8, x.FobUsd); Measure(trade, mr - 1, 9, x.FreightUsd); Measure(trade, mr - 1, 10, x.InsuranceUsd);
            }
            // The profile sheet lists the export context first, then the profile's own fields in a
            // fixed order, one field per row.
            int qr = 2;
            Row(profileSheet, qr++, "Export view", context.View);
            Row(profileSheet, qr++, "Display filters", context.DisplayFilters);
            Row(profileSheet, qr++, "Exported notices", notices.Count.ToString(IC));
            Row(profileSheet, qr++, "Exported market observations", market.Count.ToString(IC));
            Row(profileSheet, qr++, "Assessed UTC", Date(now));
            Row(profileSheet, qr++, "Current profile version", V(profile.Version));
            Row(profileSheet, qr++, "Profile saved UTC", Date(profile.SavedUtc));
            foreach (var kv in new[] {
                new[]{"Profile name", profile.Name}, new[]{"Company country", profile.Country}, new[]{"Brands", profile.Brands}, new[]{"Categories", profile.Categories},
                new[]{"Delivery / service markets", profile.Markets}, new[]{"Self-reported genuine capability", profile.GenuineCapability}, new[]{"Self-reported OEM authorization", profile.OemAuthorization}, new[]{"Self-reported certificates", profile.Certificates}, new[]{"Seller references (literal text)", profile.References}, new[]{"Saved search settings", profile.SearchSettings}})
                Row(profileSheet, qr++, kv[0], kv[1]);
            // Query and coverage rows are appended to the sources sheet after all notice and
            // document rows, continuing the same counter.
            if (context.Query != null) { var q = context.Query; Row(sources, sr++, "PNCP query", "https://pncp.gov.br/api/consulta/", "", (q.Historical ? "Historical contracts" : "Open proposals") + "; from " + q.From.ToString("yyyy-MM-dd", IC) + "; to " + q.To.ToString("yyyy-MM-dd", IC) + "; state " + (string.IsNullOrWhiteSpace(q.State) ? "all" : q.State) + "; maximum pages " + q.MaxPages + "; page size " + q.PageSize); }
            // Without PNCP coverage, a saved view gets an explicit "not recorded" row instead of
            // implying that the current query describes the records.
            if (context.Coverage != null) { var c = context.Coverage; Row(sources, sr++, "PNCP query coverage", "https://pncp.gov.br/api/consulta/", Date(c.CheckedUtc), "Pages read " + c.PagesRead + " of " + c.TotalPages + "; requests " + c.Requests + "; limited " + (c.Limited ? "yes" : "no") + "; " + c.Summary); }
            else if (context.SavedView) Row(sources, sr++, "Saved query coverage", "", "not recorded", "Original provider query scope and page coverage are unavailable for saved notice snapshots. Current query controls do not describe these records.");
            if (context.TedQuery != null) { var q = context.TedQuery; Row(sources, sr++, "TED query", "https://api.ted.europa.eu/v3/notices/search", "", (q.Historical ? "Historical result notices" : "Competition notices") + "; from " + q.From.ToString("yyyy-MM-dd", IC) + "; to " + q.To.ToString("yyyy-MM-dd", IC) + "; country " + (string.IsNullOrWhiteSpace(q.Country) ? "all" : q.Country) + "; keywords " + q.Keywords + "; CPV category " + q.Category + "; maximum pages " + q.MaxPages + "; page size " + q.PageSize + "; onlyLatestVersions=true"); }
            if (context.TedReport != null) { var c = context.TedReport; Row(sources, sr++, "TED query coverage", "https://api.ted.europa.eu/v3/notices/search", Date(c.CheckedUtc), "Pages read " + c.PagesRead + " of " + c.TotalPages + "; requests " + c.Requests + "; limited " + (c.Limited ? "yes" : "no") + "; expert query " + c.QueryText + "; " + c.Summary); }
            if (context.MarketReport != null) { var c = context.MarketReport; Row(sources, sr++, "Comex Stat / MDIC", c.SourceUrl, Date(c.RetrievedUtc) + " · " + c.Revision, MarketScope(c) + "; rows read " + c.RowsRead + "; rows matched " + c.RowsMatched + "; observations shown/exported " + market.Count + " of " + c.Observations.Count + "; " + c.Summary); }
            // Saved scopes are numbered from 1. Each scope counts the exported market rows that
            // InScope accepts for it. A row can satisfy several scopes, so these counts are not
            // meant to add up to the market total.
            int scopeNumber = 0; foreach (var report in context.MarketReports ?? new List<ComexReport>()) Row(sources, sr++, "Saved market scope " + (++scopeNumber), report.SourceUrl, Date(report.RetrievedUtc) + " · " + report.Revision, MarketScope(report) + "; original source rows read " + report.RowsRead + "; original source rows matched " + report.RowsMatched + "; exported observations matching this scope/source/revision " + market.Count(row => InScope(row, report)) + "; " + report.Summary);
            // The legacy note appears only in a saved market view with no saved scope rows and no
            // Eurostat or Census report.
            if (context.SavedMarketView && scopeNumber == 0 && context.EurostatReport == null && context.CensusReport == null) Row(sources, sr++, "Saved market scope metadata", "", "not recorded", "Legacy saved observations have per-row source/revision/period but no retained query-scope metadata. Completeness is unknown.");
            // Qualification rows use fixed row numbers instead of a counter, so each conditional
            // row lands in the same place whether or not the rows before it were written.
            Row(bidding, 2, "Bidding", "No guarantee of eligibility. Complete current official requirements and supporting documents require manual review. Unknown requirements are never a pass.");
            Row(bidding, 3, "Assessment versions", "Saved profile/rules versions record the save-time assessment context. Current columns are reassessed at export with the current profile and rules; they do not rewrite the saved assessment context.");
            Row(bidding, 4, "Technical matching", "Engine/category candidates and part references do not establish fitment, substitution permission or machine-to-engine mapping.");
            Row(bidding, 5, "PNCP coverage", "Queries are bounded and may be partial. No national coverage percentage, current buying intention or unique-machine count is inferred.");
            Row(bidding, 6, "Import market", "Import flows are separate from procurement, total demand, brand share and SKU counts. Statistical quantities, net kg, USD FOB, freight and insurance remain separate; compare matching units and periods only. Display/export is capped at the 5,000 shown observations.");
            Row(bidding, 7, "Excel precision", "Measures safely representable within Excel's 15 significant digits use numeric cells. Higher-precision measures remain exact text. References and source codes always remain literal text.");
            // This row shares its condition with the legacy scope note above, except that it does
            // not require an absence of saved scopes.
            if (context.SavedMarketView && context.EurostatReport == null && context.CensusReport == null) Row(bidding, 8, "Saved market", "Saved observations may span several source revisions and query scopes. Each retained scope is described separately; no single combined complete query is inferred. Current observation heads may supersede rows from an older scope. Local CSV origin and completeness remain unverified. Original matched source-row counts differ from exported aggregate observation counts.");
            // Eurostat context
            if (context.EurostatReport != null)
            {
                var report = context.EurostatReport;
                var query = report.Query;
                // Only created when a Eurostat report exists. It uses that report's Query for the
                // classification year and the scope description.
                var eurostat = Sheet(book, "Eurostat import context", "Reporter code", "Reporter name", "Partner code", "Partner name", "HS6 / CN8 (literal text)", "Annual product label", "Classification year", "Period", "Source indicator", "Indicator label", "Source unit", "Currency", "Value", "Availability", "Valuation", "Source status flag", "Source updated raw", "Revision", "Retrieved UTC", "Original source URL", "Dataset");
                int xr = 2;
                // The exported observations come from the context list, which may be shorter than
                // report.Observations. The scope row reports both counts as "displayed/exported of
                // total".
                foreach (var observation in context.EurostatObservations ?? new List<EurostatObservation>())
                {
                    // Per-observation revision and URL fall back to the report's values when
                    // blank. A missing value leaves the Value cell empty and marks availability as
                    // missing instead of writing zero.
                    Row(eurostat, xr++, observation.Reporter, observation.ReporterName, observation.Partner, observation.PartnerName, observation.Product, observation.ProductLabel, query.Year.ToString(IC), observation.Period, observation.Indicator, observation.IndicatorLabel, observation.Unit, observation.Currency, observation.Value.HasValue ? N(observation.Value) : "", observation.Value.HasValue ? "published value" : "missing / unavailable", observation.Valuation, observation.Status, report.SourceUpdatedRaw, string.IsNullOrWhiteSpace(observation.Revision) ? report.Revision : observation.Revision, Date(report.RetrievedUtc), string.IsNullOrWhiteSpace(observation.SourceUrl) ? report.SourceUrl : observation.SourceUrl, report.Dataset);
                    Measure(eurostat, xr - 1, 13, observation.Value);
                }
                // "xr - 2" is the number of Eurostat rows written, because data started at row 2.
                // For example, three observations leave xr at 5 and report 3 cells.
                Row(sources, sr++, context.SavedMarketView ? "Saved Eurostat exact scope · offline" : "Current Eurostat exact scope", report.SourceUrl, Date(report.RetrievedUtc) + " · source updated " + report.SourceUpdatedRaw + " · " + report.Revision, "Dataset " + report.Dataset + "; monthly imports flow 1; reporter " + query.Reporter + "; partner " + query.Partner + "; exact product " + query.Product + "; Classification year " + query.Year + "; months " + query.FromMonth + "–" + query.ToMonth + "; scope complete " + (report.ScopeComplete ? "yes" : "no / unknown") + "; displayed/exported cells " + (xr - 2) + " of " + report.Observations.Count + "; published values " + report.Observations.Count(x => x.Value.HasValue) + "; " + report.Coverage + "; " + report.Summary);
                Row(bidding, 10, "Eurostat import context", "EUR / CIF, 100 kg and supplementary quantity are separate source measures. Missing values are unavailable, never zero. Blank source status means not supplied. Annual HS/CN nomenclature and exact reporter/partner/period coverage apply. WORLD includes intra-EU trade; 27 member series are not the EU external-import market, total domestic demand or brand share. Compare matching units and equal available periods. Saved scopes are loaded separately, never unioned with live data or overlapping scopes.");
            }
            // A notice counts as TED when either SourceId is "ted" or Provider is "TED", compared
            // case-insensitively. The same test selects the rows below.
            if (notices.Any(n => string.Equals(n.SourceId, "ted", StringComparison.OrdinalIgnoreCase) || string.Equals(n.Provider, "TED", StringComparison.OrdinalIgnoreCase)))
            {
                var ted = Sheet(book, "TED publication evidence", "Notice ID", "Provider", "Procedure ID", "Notice identifier", "Version", "Predecessor", "Notice type", "Source language", "CPV codes", "Lot identifiers", "Receipt dates raw", "Receipt times raw", "Ambiguous lot/deadline associations", "Deadline review note", "Change notice reference", "Change reason", "Previous notice IDs", "Changed sections", "Procedure terminated", "Lifecycle needs review", "Provider review note");
                var fields = Sheet(book, "TED source fields", "Notice ID", "Original field", "Language", "Value (literal text)", "Source locator");
                int tedRow = 2, fieldRow = 2;
                foreach (var n in notices.Where(n => string.Equals(n.SourceId, "ted", StringComparison.OrdinalIgnoreCase) || string.Equals(n.Provider, "TED", StringComparison.OrdinalIgnoreCase)))
                {
                    // List fields are joined with "; " into single literal-text cells, so one
                    // notice stays on one row of this sheet.
                    Row(ted, tedRow++, n.Id, n.Provider, n.ProcedureId, n.NoticeIdentifier, n.NoticeVersion, n.PreviousNoticeId, n.NoticeType, n.SourceLanguage, string.Join("; ", n.CpvCodes.ToArray()), string.Join("; ", n.LotIdentifiers.ToArray()), string.Join("; ", n.ReceiptDates.ToArray()), string.Join("; ", n.ReceiptTimes.ToArray()), n.LotDeadlineAmbiguous ? "yes" : "no", n.DeadlineNote, n.ChangeNoticeReference, n.ChangeReason, string.Join("; ", n.PreviousNoticeIds.ToArray()), string.Join("; ", n.ChangedSections.ToArray()), n.ProcedureTerminated ? "yes" : "no", n.LifecycleNeedsReview ? "yes" : "no", n.ProviderReviewNote);
                    // Source fields go to a second sheet, with one row per field and its own row
                    // counter.
                    foreach (var field in n.SourceFields) Row(fields, fieldRow++, n.Id, field.Name, field.Language, field.Value, field.Locator);
                }
                Row(bidding, 11, "TED API evidence", "Publication, procedure, version and predecessor IDs do not establish separate purchases or unique machines. Raw receipt/lot arrays do not establish associations. Current/superseding lifecycle and complete official documents require manual review; API refresh is distinct from full tender-document verification. XML human-verification pages are not source XML evidence.");
            }
            // SAM/Census context
            if (context.SamQuery != null) { var q = context.SamQuery; Row(sources, sr++, "SAM query", "https://api.sam.gov/opportunities/v2/search", "", (q.Historical ? "Historical awards/results" : "Competition notices; current status requires review") + "; from " + q.From.ToString("yyyy-MM-dd", IC) + "; to " + q.To.ToString("yyyy-MM-dd", IC) + "; explicit types " + q.Types + "; title only " + q.Title + "; state " + q.State + "; exact PSC " + q.Psc + "; exact NAICS " + q.Naics + "; solicitation " + q.Solnum + "; maximum requests " + q.MaxRequests + "; maximum pages per type " + q.MaxPages + "; page size " + q.PageSize); }
            // Unlike the PNCP and TED coverage rows, this one also reports the total record count
            // of the known types and gives no "of" total for pages read.
            if (context.SamReport != null) { var c = context.SamReport; Row(sources, sr++, "SAM query coverage", "https://api.sam.gov/opportunities/v2/search", Date(c.CheckedUtc), "Pages read " + c.PagesRead + "; known-type pages " + c.TotalPages + "; requests " + c.Requests + "; known-type records " + c.TotalRecords + "; limited " + (c.Limited ? "yes" : "no") + "; " + c.Summary); }
            if (notices.Any(n => string.Equals(n.Provider, "SAM", StringComparison.OrdinalIgnoreCase)))
            {
                // Selected by Provider only, case-insensitively, unlike the TED test, which also
                // checks SourceId.
                var sam = Sheet(book, "SAM source evidence", "Notice ID", "Provider", "Notice type", "Active/source status", "Publication raw", "Updated raw", "Receipt deadline raw", "Deadline zone", "Provider review", "Original field", "Original value (literal text)", "Source locator");
                int row = 2;
                foreach (var n in notices.Where(n => string.Equals(n.Provider, "SAM", StringComparison.OrdinalIgnoreCase)))
                {
                    // A SAM notice with no source fields still gets one row carrying its
                    // notice-level columns, with the three field columns left empty. Otherwise
                    // each field repeats those columns.
                    if (n.SourceFields.Count == 0) Row(sam, row++, n.Id, n.Provider, n.NoticeType, n.SourceStatus, n.PublicationRaw, n.UpdatedRaw, n.DeadlineRaw, n.DeadlineZone, n.ProviderReviewNote);
                    foreach (var f in n.SourceFields) Row(sam, row++, n.Id, n.Provider, n.NoticeType, n.SourceStatus, n.PublicationRaw, n.UpdatedRaw, n.DeadlineRaw, n.DeadlineZone, n.ProviderReviewNote, f.Name, f.Value, f.Locator);
                }
                Row(bidding, 12, "SAM evidence", "Public search metadata is partial. Current competition, active/receipt/archive/amendment evidence remain distinct; latest related notice, complete current status and documents require manual official-source review. Automatic description/document reading is unavailable. Awards are historical evidence. No machine count, fitment or bidder eligibility is inferred.");
            }
            if (context.CensusReport != null)
            {
                // Only created when a Census report exists. Exported rows come from the context's
                // observation list, with blank source-updated, revision and URL values falling
                // back to the report's.
                var report = context.CensusReport; var query = report.Query;
                var census = Sheet(book, "Census import context", "Period", "Exact product (literal text)", "Product label", "Commodity level", "Origin partner code", "Origin partner name", "Flow", "Source measure", "Value", "Availability", "Source unit", "Currency", "Valuation", "Source flag", "Raw source value", "Source updated raw", "Revision", "Retrieved UTC", "Original key-free URL", "Dataset", "Summary level", "Summary level 2", "Classification context");
                int row = 2;
                // Value goes in column 9 and may receive a numeric cell. A missing value stays
                // blank and is marked unavailable, never zero.
                foreach (var observation in context.CensusObservations ?? new List<CensusObservation>()) { Row(census, row++, observation.Period, observation.Product, observation.ProductLabel, observation.CommodityLevel, observation.Partner, observation.PartnerName, observation.Flow, observation.Measure, observation.Value.HasValue ? N(observation.Value) : "", observation.Value.HasValue ? "published value" : "missing / unavailable", observation.Unit, observation.Currency, observation.Valuation, observation.Status, observation.RawValue, string.IsNullOrEmpty(observation.SourceUpdatedRaw) ? report.SourceUpdatedRaw : observation.SourceUpdatedRaw, string.IsNullOrEmpty(observation.Revision) ? report.Revision : observation.Revision, Date(report.RetrievedUtc), string.IsNullOrEmpty(observation.SourceUrl) ? report.SourceUrl : observation.SourceUrl, report.Dataset, observation.SummaryLevel, observation.SummaryLevel2, observation.ClassificationContext); Measure(census, row - 1, 9, observation.Value); }
                // "row - 2" counts the Census rows written, compared against the report's full
                // observation count.
                Row(sources, sr++, context.SavedMarketView ? "Saved Census exact scope · offline" : "Current Census exact scope", report.SourceUrl, Date(report.RetrievedUtc) + " · source updated " + report.SourceUpdatedRaw + " · " + report.Revision, "Dataset " + report.Dataset + "; exact product " + query.Product + "; origin partner " + query.Partner + "; flow " + query.Flow + "; statistical year " + query.Year + "; months " + query.FromMonth + "–" + query.ToMonth + "; scope complete " + (report.ScopeComplete ? "yes" : "no / unknown") + "; displayed/exported cells " + (row - 2) + " of " + report.Observations.Count + "; " + report.ClassificationContext + "; " + report.Coverage + "; " + report.Summary);
                Row(bidding, 13, "Census import context", "Whole USD customs value, CIF and import charges remain separate; charges include freight, insurance and other charges. HS6 quantities are unavailable. HTS10 quantity slots retain original units and flags; no inferred net weight. Missing values never become zero. Compare matching codes, origins, GEN/CON flow, units and equal periods. No brand share, demand estimate or sums across overlapping scopes. Current result and one exact saved scope remain separate; source classifications and incomplete coverage apply.");
                Row(bidding, 14, "Census attribution", "This product uses the Census Bureau Data API but is not endorsed or certified by the Census Bureau.");
            }
            // This row appears when there is any SAM or Census context, or any notice whose
            // provider is SAM.
            if (context.SamReport != null || context.CensusReport != null || notices.Any(n => string.Equals(n.Provider, "SAM", StringComparison.OrdinalIgnoreCase))) Row(bidding, 15, "US setup / DIBBS", "US keys are local protected setup and are excluded from exports and source URLs. DIBBS https://www.dibbs.bsm.dla.mil/ is a manual official homepage handoff only. No automated consent, result availability, NSN association or deadline claim. Request budgets and partial coverage remain explicit; no automatic save.");
            // National evidence sheets are added last, so they follow every other sheet in the
            // workbook.
            AddNationalEvidence(book, notices, profile, catalog, context);
            // Access is checked a second time, just before serialization, once all sheets have
            // been filled.
            OpportunityAccess.RequireRead();
            return book.Save();
        }
        /// <summary>
        /// National notices carry their own query and source coverage text. Other notices get a
        /// generic label that differs between saved snapshots and live query results.
        /// </summary>
        static string NoticeScopeLabel(OpportunityNotice n, OpportunityExportContext context)
        {
            if (OpportunityNationalSources.IsNational(n)) return (context.SavedView ? "Saved official-source snapshot; " : "Inspected official-source result; ") + n.QueryCoverage + " · " + n.SourceCoverage;
            return context.SavedView ? "Saved snapshot; original search scope/coverage was not retained with this notice" : "Notice returned within the query scope below";
        }
        /// <summary>
        /// Adds licence, lifecycle and coverage sheets for notices that OpportunityNationalSources
        /// classifies as national. These notices also appear in the general tenders sheets. Nothing
        /// is added when there are no national notices and no national report or query. The
        /// lifecycle sheet has one row per original source field, with the notice's identity and
        /// assessment columns repeated on each row. The assessment uses its own "now", taken
        /// separately from the one Build records as "Assessed UTC". The coverage sheet lists the
        /// context, then the national query and report when present, then three fixed qualification
        /// rows.
        /// </summary>
        static void AddNationalEvidence(XlsxBook book, List<OpportunityNotice> notices, OpportunityProfile profile, UnifiedPartCatalog catalog, OpportunityExportContext context)
        {
            var national = notices.Where(OpportunityNationalSources.IsNational).ToList();
            if (national.Count == 0 && context.NationalReport == null && context.NationalQuery == null) return;
            var licences = Sheet(book, "Official source licences", "Notice identity", "Source", "Source licence", "Licence / publisher terms URL", "Source attribution", "Changes / source-data terms", "Source coverage", "Original query coverage", "Last checked UTC", "Official notice URL");
            var lifecycle = Sheet(book, "Official lifecycle evidence", "Notice identity", "Source", "Process identifier", "Notice / release identifier", "Version", "Lot identifiers", "Publication raw", "Updated raw", "Retrieved UTC", "Deadline raw", "Deadline timezone", "Deadline precision", "Publisher state", "Classified state", "Current assessment", "Status explanation", "Unresolved update/lot scope", "Source field", "Original field value", "Field locator", "Original field language");
            var coverage = Sheet(book, "National query coverage", "Field", "Value");
            int lr = 2, fr = 2, cr = 2; DateTime now = DateTime.UtcNow;
            foreach (var n in national)
            {
                const string terms = "Literal source data retains the publisher's stated licence and attribution. Application terms do not replace source-data conditions. Changes: fields normalized for display and lifecycle review; original values and missing-data qualifications retained.";
                // A blank licence is written as an explicit request to review the publisher's
                // terms instead of an empty cell.
                Row(licences, lr++, n.Id, n.SourceId, string.IsNullOrWhiteSpace(n.SourceLicense) ? "Not supplied; review publisher terms" : n.SourceLicense, n.SourceLicenseUrl, n.SourceAttribution, terms, n.SourceCoverage, n.QueryCoverage, Date(n.RetrievedUtc), n.SourceUrl);
                var a = OpportunityRules.Assess(n, profile, catalog, now);
                // These 17 identity columns are followed by 4 field columns, making 21 to match
                // the lifecycle headers. The explanation is appended with " · " only when it is
                // not empty. The review column is "yes" when the lifecycle needs review or the
                // lot/deadline association is ambiguous.
                var identity = new[] { n.Id, n.SourceId, n.ProcedureId, n.NoticeIdentifier, n.NoticeVersion, string.Join("; ", n.LotIdentifiers ?? new List<string>()), n.PublicationRaw, n.UpdatedRaw, Date(n.RetrievedUtc), n.DeadlineRaw, n.DeadlineZone, n.DeadlinePrecision, n.SourceStatus, n.LifecycleState, a.Activity, n.StatusReason + (string.IsNullOrEmpty(a.Explanation) ? "" : " · " + a.Explanation), n.LifecycleNeedsReview || n.LotDeadlineAmbiguous ? "yes" : "no" };
                // Null field lists and null entries are dropped, so a notice whose fields are all
                // null takes the "not supplied" path.
                var fields = (n.SourceFields ?? new List<OpportunitySourceField>()).Where(f => f != null).ToList();
                // A notice without fields still gets one lifecycle row, with a placeholder in the
                // field name and the other three field columns blank.
                if (fields.Count == 0) Row(lifecycle, fr++, identity.Concat(new[] { "Original fields not supplied", "", "", "" }).ToArray());
                else foreach (var f in fields) Row(lifecycle, fr++, identity.Concat(new[] { f.Name, f.Value, f.Locator, f.Language }).ToArray());
            }
            Row(coverage, cr++, "View", context.View); Row(coverage, cr++, "Display filters", context.DisplayFilters);
            Row(coverage, cr++, "Source records exported", national.Count.ToString(IC)); Row(coverage, cr++, "Assessment UTC", Date(now));
            if (context.NationalQuery != null) {
                var q = context.NationalQuery;
                Row(coverage, cr++, "Source", q.Source); Row(coverage, cr++, "Keywords (literal text)", q.Keywords); Row(coverage, cr++, "Buyer / project country filter", q.Country);
                Row(coverage, cr++, "Requested source date interval", q.From.ToString("yyyy-MM-dd", IC) + " to " + q.To.ToString("yyyy-MM-dd", IC));
                Row(coverage, cr++, "Requested view", q.Historical ? "Historical buying evidence" : "Open bids plus selected reviewable/planned/update evidence");
                Row(coverage, cr++, "Request budget", q.MaxPages.ToString(IC) + " pages; requested page size " + q.PageSize.ToString(IC));
            }
            if (context.NationalReport != null) {
                var report = context.NationalReport;
                Row(coverage, cr++, "Source last successfully checked UTC", Date(report.CheckedUtc));
                Row(coverage, cr++, "Inspected source pages / requests", report.PagesRead.ToString(IC) + " / " + report.Requests.ToString(IC));
                // When no page cap was reported, the cell says so while noting that source
                // coverage and completeness still vary, instead of a plain "no".
                Row(coverage, cr++, "Partial / limited", report.Limited ? "yes" : "No reported page cap; source coverage and completeness still vary");
                Row(coverage, cr++, "Coverage", report.Coverage); Row(coverage, cr++, "Query summary", report.Summary); Row(coverage, cr++, "Source endpoint", report.SourceUrl);
                // Each report warning becomes its own row. A null warning list is treated as
                // empty.
                foreach (var w in report.Warnings ?? new List<string>()) Row(coverage, cr++, "Source qualification", w);
            }
            // These closing qualification rows are always written, after any query and report
            // rows.
            Row(coverage, cr++, "Eligibility", "Eligibility not automatically established. Required registration, location, language, restrictions, certificates, security and complete bid documents need official review. Unknowns are not passed requirements.");
            Row(coverage, cr++, "Lifecycle", "Open bids, plans, updates, awards, cancellations, closed bids and unconfirmed status remain distinct. An active contract or future deadline alone never establishes open bidding.");
            Row(coverage, cr++, "Coverage limits", "Supported official sources only. Canada is federal notices; World Bank covers financed projects. Dates/filters have source-specific meaning. No claim of every national tender or uninspected attachment coverage.");
        }
    }
}
