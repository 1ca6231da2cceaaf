/*
 * Searches the TED notice service for European procurement publications and turns each returned
 * row into an OpportunityNotice with flattened source fields. Search validates a TedQuery, builds
 * an expert-query string and a JSON body, and posts up to MaxPages pages through the injected
 * transport. It then de-duplicates notices by Id and links predecessors to the newer publications
 * that reference them. ParseSearch checks the response envelope and converts rows through Notice,
 * which flattens every requested field, derives identity, stage and lifecycle flags, and calls
 * SetDeadline. Details re-fetches one known publication by exact number and carries saved versions
 * and prior closure evidence onto the fresh copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace ValroLor
{
    /// <summary>
    /// The only instance state is the post delegate; every helper below is static and works only
    /// from its arguments.
    /// </summary>
    public sealed class TedClient
    {
        private const string Endpoint = "https://api.ted.europa.eu/v3/notices/search";
        /// <summary>
        /// Space-separated notice-type codes for open competition publications. The same string
        /// feeds the query's IN list and, through In, classifies a returned notice as a tender.
        /// </summary>
        private const string Competition = "cn-standard cn-social pin-cfc-standard pin-cfc-social qu-sy subco cn-desg";
        /// <summary>
        /// Award and result notice types, selected when TedQuery.Historical is set. Notice also
        /// uses it to mark a row as the award stage.
        /// </summary>
        private const string Results = "can-standard can-social can-desg can-tran";

        /// <summary>
        /// Takes the endpoint, the JSON body and the cancellation callback, and returns the raw
        /// response text that ParseSearch reads.
        /// </summary>
        private readonly Func<string, string, Func<bool>, string> post;
        /// <summary>
        /// Requested in every search body and flattened from every row. With these 39 names, the
        /// largest page of 25 gives 975 cells, well under the 10,000 cap that Validate checks.
        /// </summary>
        private static readonly string[] Fields = new string[] {
            "publication-number","publication-date","notice-identifier","notice-version","procedure-identifier","identifier-lot",
            "internal-identifier-proc","notice-type","notice-subtype","form-type","title-proc","description-proc","title-lot",
            "description-lot","buyer-name","buyer-country","classification-cpv","place-of-performance-country-proc",
            "place-of-performance-country-lot","deadline-receipt-tender-date-lot","deadline-receipt-tender-time-lot",
            "deadline-receipt-request-date-lot","deadline-receipt-request-time-lot","deadline-receipt-expressions-date-lot",
            "deadline-receipt-expressions-time-lot","deadline-date-lot","deadline-time-lot","winner-selection-status",
            "competition-termination-proc","previous-notice-id-proc","change-notice-version-identifier","change-reason-code",
            "change-previous-notice-section-identifier","change-description","document-url-lot","document-restricted-lot",
            "document-restricted-url-lot","estimated-value-proc","estimated-value-cur-proc"
        };
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        public TedClient() : this(OpportunityEuropeHttp.PostJson) { }

        /// <summary>
        /// Lets a different transport replace OpportunityEuropeHttp.PostJson; a null transport is
        /// rejected here so post is never null later.
        /// </summary>
        internal TedClient(Func<string, string, Func<bool>, string> transport)
        {
            if (transport == null) { throw new ArgumentNullException("transport"); }
            post = transport;
        }

        /// <summary>
        /// Every checkpoint first calls OpportunityAccess.RequireRead and only then asks the
        /// callback. The OperationCanceledException thrown here is the one exception type Search
        /// rethrows without any page-failure handling.
        /// </summary>
        private static void Cancel(Func<bool> c)
        {
            OpportunityAccess.RequireRead();
            if (c != null && c()) { throw new OperationCanceledException("TED search cancelled."); }
        }

        /// <summary>
        /// Matches whole space-separated tokens, ordinal and case-sensitive. For example,
        /// In(Results, "can-social") is true, but "CAN-social" and the fragment "can" are both
        /// false.
        /// </summary>
        private static bool In(string list, string value)
        {
            return list.Split(' ').Contains(value, StringComparer.Ordinal);
        }

        /// <summary>
        /// Wraps a value as a JSON string literal. Backslashes are doubled first so the backslashes
        /// added for quotes and line breaks are not doubled again; for example, a"b becomes "a\"b".
        /// </summary>
        private static string Escape(string value)
        {
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
        }

        /// <summary>
        /// Shared guard for Query, BuildRequest, ParseSearch and Search. The page argument must lie
        /// within 1 to MaxPages, so BuildRequest rejects page 4 even when the service reports more
        /// pages.
        /// </summary>
        private static void Validate(TedQuery q, int page)
        {
            if (q == null) { throw new ArgumentNullException("query"); }
            if (q.MaxPages < 1 || q.MaxPages > 3 || q.PageSize < 1 || q.PageSize > 25 ||
                page < 1 || page > q.MaxPages || q.PageSize * Fields.Length > 10000)
            {
                throw new ArgumentException("TED is bounded to 1–3 pages and 1–25 notices per page (10,000 field cells maximum).");
            }
            // Dates are checked on calendar days. For example, 2024-01-01 to 2025-01-01 spans 366
            // days and passes, while one more day fails; To may reach one year past today's UTC
            // date.
            if (q.From.Year < 2016 || q.To < q.From || q.To.Date > DateTime.UtcNow.Date.AddYears(1) ||
                (q.To.Date - q.From.Date).TotalDays > 366)
            {
                throw new ArgumentException("Select a TED publication interval of at most 366 days, from 2016 onwards.");
            }
            // An empty country means no filter. Otherwise the code must be one of the listed
            // uppercase alpha-3 codes, matched exactly.
            string c = (q.Country ?? "").Trim();
            if (c != "" && !In("AUT BEL BGR HRV CYP CZE DNK EST FIN FRA DEU GRC HUN IRL ITA LVA LTU LUX MLT NLD POL PRT ROU SVK SVN ESP SWE ISL LIE NOR CHE GBR ALB BIH MNE MKD SRB TUR UKR MDA GEO", c))
            {
                throw new ArgumentException("Select a supported ISO alpha-3 European buyer country.");
            }
            // Called only for its effect; the result is discarded here and fetched again when
            // Query builds the CPV clause.
            OpportunityEuropeClassification.GetCpvForCategory(q.Category);
            string k = (q.Keywords ?? "").Trim();
            // Accepts words of letters and digits joined by single spaces or hyphens. "solar-panel
            // pumps" passes, while a doubled space, a leading hyphen or punctuation fails.
            if (k.Length > 160 || (k.Length > 0 && !Regex.IsMatch(k, @"^[\p{L}\p{N}]+(?:[ -][\p{L}\p{N}]+)*$", RegexOptions.CultureInvariant)))
            {
                throw new ArgumentException("TED keywords accept letters, numbers, spaces and internal hyphens only.");
            }
            string[] words = k.Split(new [] {' '}, StringSplitOptions.RemoveEmptyEntries);
            // A hyphenated term counts as one word. Reserved words are caught in any case, so
            // "pumps and valves" is rejected because "and" upper-cases to AND.
            if (words.Length > 12 || words.Any(delegate(string x) { return In("AND OR NOT IN SORT BY FT", x.ToUpperInvariant()); }))
            {
                throw new ArgumentException("Use plain product keywords, without query operators.");
            }
        }

        /// <summary>
        /// Builds the expert query. For example, a competition search for March 2024 in DEU with
        /// keywords "pump valve" and no CPV gives notice-type IN (...) AND publication-date &gt;=
        /// 20240301 AND publication-date &lt;= 20240331 AND buyer-country = DEU AND FT = ("pump"
        /// AND "valve") SORT BY publication-date DESC.
        /// </summary>
        private static string Query(TedQuery q)
        {
            // Page 1 is enough here because the query text does not depend on the page number.
            Validate(q, 1);
            List<string> parts = new List<string>();
            parts.Add("notice-type IN (" + (q.Historical ? Results : Competition) + ")");
            parts.Add("publication-date >= " + q.From.ToString("yyyyMMdd", IC));
            parts.Add("publication-date <= " + q.To.ToString("yyyyMMdd", IC));
            string source = OpportunityEuropeClassification.GetCpvForCategory(q.Category);
            // A space in the category's CPV string means several codes, which need an IN list; a
            // single code uses equality.
            if (source != "") { parts.Add(source.Contains(" ") ? "classification-cpv IN (" + source + ")" : "classification-cpv = " + source); }
            if (!string.IsNullOrWhiteSpace(q.Country)) { parts.Add("buyer-country = " + q.Country.Trim()); }
            if (!string.IsNullOrWhiteSpace(q.Keywords)) { parts.Add("FT = (" + string.Join(" AND ", q.Keywords.Trim().Split(new [] {' '}, StringSplitOptions.RemoveEmptyEntries).Select(Escape).ToArray()) + ")"); }
            return string.Join(" AND ", parts.ToArray()) + " SORT BY publication-date DESC";
        }

        /// <summary>
        /// The JSON body is built by concatenation. The query text and every field name pass
        /// through Escape, and numbers use the invariant culture so no group separators appear.
        /// </summary>
        private static string Body(string query, int page, int size)
        {
            return "{\"query\":" + Escape(query) + ",\"fields\":[" + string.Join(",", Fields.Select(Escape).ToArray()) + "],\"page\":" + page.ToString(IC) +
                ",\"limit\":" + size.ToString(IC) + ",\"scope\":\"ALL\",\"onlyLatestVersions\":true}";
        }

        /// <summary>
        /// Validates with the real page number before building, so callers cannot produce a body
        /// for a page outside the query's window.
        /// </summary>
        public static string BuildRequest(TedQuery query, int page) { Validate(query, page); return Body(Query(query), page, query.PageSize); }

        public TedReport Search(TedQuery query, Func<bool> cancelled, Action<string> progress)
        {
            Validate(query, 1); Cancel(cancelled);
            TedReport report = new TedReport { CheckedUtc = DateTime.UtcNow, QueryText = Query(query) };
            // Notice Ids are "TED:" plus the publication number, so a publication repeated on a
            // later page is kept only once.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            string pageFailure = "";
            for (int page = 1; page <= query.MaxPages; page++)
            {
                Cancel(cancelled);
                if (progress != null) { progress("TED: reading page " + page + " of at most " + query.MaxPages + "."); }
                try
                {
                    report.Requests++;
                    // Each page is parsed on its own. ParseSearch derives TotalPages from
                    // totalNoticeCount and PageSize, and reconciles links only within that page.
                    TedReport one = ParseSearch(post(Endpoint, BuildRequest(query, page), cancelled), query);
                    Cancel(cancelled);
                    // ParseSearch accepts up to 25 rows, so this check holds each page to the
                    // smaller requested PageSize.
                    if (one.Notices.Count > query.PageSize) { throw new FormatException("TED exceeded the requested page size."); }
                    report.PagesRead++;
                    report.TotalPages = Math.Max(report.TotalPages, one.TotalPages);
                    foreach (OpportunityNotice notice in one.Notices)
                    {
                        if (seen.Add(notice.Id)) { report.Notices.Add(notice); }
                    }
                    // Stops early once the service has no further pages. For example, 30 notices
                    // at PageSize 25 give two pages, so the loop ends after page 2 even when
                    // MaxPages is 3.
                    if (page >= report.TotalPages) { break; }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Only transport, IO and format failures are treated as a page failure; any
                    // other exception propagates unchanged.
                    if (!(ex is WebException || ex is System.IO.IOException || ex is FormatException)) { throw; }
                    // A failure on the first page propagates, so a report never comes back with
                    // zero pages read because of an error.
                    if (report.PagesRead == 0) { throw; }
                    // A later failure keeps the notices already gathered, marks the report Limited
                    // and records the message for the summary.
                    pageFailure = " Later page failed: " + ex.Message; report.Limited = true; break;
                }
            }
            Cancel(cancelled);
            // Coverage is also partial when MaxPages ends the loop first. For example, five source
            // pages with MaxPages 3 leaves 3 < 5.
            report.Limited = report.Limited || report.PagesRead < report.TotalPages;
            // Runs again over the merged list so references that cross page boundaries are linked
            // as well.
            ReconcileLinks(report.Notices);
            // The summary states the stage searched, pages read against pages reported, the
            // distinct count, the coverage, the query text, the check time and any later-page
            // failure.
            report.Summary = "Publisher: TED, Publications Office of the European Union. " +
                (query.Historical ? "Award publications; historical buyer evidence, never delivery or installed equipment. " :
                "Competition publications for review; candidate receipt dates do not establish current/superseding procedure status. ") +
                report.PagesRead + " of " + report.TotalPages + " source pages inspected; " + report.Notices.Count + " distinct publications. " +
                (report.Limited ? "PARTIAL coverage. " : "Requested page window inspected. ") +
                "Publications and related changes are not purchases or machine counts. Buyer country is not performance location. " +
                "API details do not verify complete tender documents or superseding publications. Query: " + report.QueryText + ". Checked " + report.CheckedUtc.ToString("u", IC) + "." + pageFailure;
            return report;
        }

        public OpportunityNotice Details(OpportunityNotice notice, Func<bool> cancelled, Action<string> progress)
        {
            if (notice == null) { throw new ArgumentNullException("notice"); }
            Cancel(cancelled);
            string n = notice.SourceId;
            // The identity must be consistent: provider TED, a well-formed publication number, and
            // an Id built from that number.
            if (notice.Provider != "TED" || !ValidPublication(n) || notice.Id != "TED:" + n) { throw new ArgumentException("Select an authoritative TED publication identity."); }
            bool award = In(Results, notice.NoticeType);
            // exactOnly only satisfies the Validate call inside ParseSearch and sets Historical.
            // Its one-day 2016 window and page size 1 never reach the body sent below.
            TedQuery exactOnly = new TedQuery { Historical = award, From = new DateTime(2016, 1, 1), To = new DateTime(2016, 1, 1), PageSize = 1, MaxPages = 1 };
            if (progress != null) { progress("TED: refreshing exact publication " + n + " through the official Search API."); }
            string type = award ? Results : Competition;
            // Body is called directly rather than BuildRequest, so the query is the exact
            // publication number restricted to the notice's stage, with limit 1.
            TedReport report = ParseSearch(post(Endpoint, Body("publication-number = " + n + " AND notice-type IN (" + type + ")", 1, 1), cancelled), exactOnly);
            Cancel(cancelled);
            // Zero rows, several rows or a different number all count as failure, because
            // ParseSearch itself allows more than one row.
            if (report.Notices.Count != 1 || report.Notices[0].SourceId != n)
            {
                throw new FormatException("Exact TED publication is absent from the verified lifecycle scope; its current/superseding status needs manual review.");
            }
            OpportunityNotice fresh = report.Notices[0];
            fresh.SavedProfileVersion = notice.SavedProfileVersion;
            fresh.SavedRulesVersion = notice.SavedRulesVersion;
            // Closure is one-way: if the supplied snapshot was cancelled or terminated, the
            // refreshed copy stays cancelled and closed even when the new row no longer says so.
            if (notice.Cancelled || notice.ProcedureTerminated)
            {
                fresh.Cancelled = true;
                fresh.FeedOpen = false;
                fresh.LifecycleNeedsReview = true;
                fresh.ProviderReviewNote += " Prior explicit closure evidence retained from the supplied snapshot; refreshing an old publication does not establish reopening. " + notice.ProviderReviewNote;
            }
            fresh.DetailNote = "Exact publication refreshed through TED Search API. Full XML/document detail remains unavailable/unverified; XML access returned human verification during source research. Review complete official tender documents and related/superseding publications manually.";
            return fresh;
        }

        /// <summary>
        /// Digits, a hyphen and a four-digit year; for example, "123456-2024" passes and
        /// "123456-24" fails.
        /// </summary>
        private static bool ValidPublication(string value)
        {
            return value != null && Regex.IsMatch(value, @"^[0-9]{1,8}-[0-9]{4}$", RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Returns null both for a missing key and for a row that is not a JSON object, so callers
        /// treat both like a JSON null.
        /// </summary>
        private static object Node(object row, string name)
        {
            Dictionary<string, object> d = row as Dictionary<string, object>; object r;
            return d != null && d.TryGetValue(name, out r) ? r : null;
        }

        /// <summary>
        /// The length limit counts characters, 4,194,304 of them. A leading byte-order mark and
        /// whitespace are removed before the first character must open an object.
        /// </summary>
        private static object Json(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Length > 4 * 1024 * 1024) { throw new FormatException("TED JSON is empty or exceeds four MiB."); }
            text = text.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
            if (!text.StartsWith("{", StringComparison.Ordinal)) { throw new FormatException("TED returned non-JSON content; HTML/human verification is not procurement evidence."); }
            return MiniJson.Parse(text);
        }

        /// <summary>
        /// Converts with the invariant culture; for example, true becomes "True" and 1.5 becomes
        /// "1.5". Objects and arrays never reach this method because Flatten handles them first.
        /// </summary>
        private static string Scalar(object value)
        {
            if (value == null) { return ""; }
            if (value is string || value is bool || value is decimal || value is double || value is long || value is int) { return Convert.ToString(value, IC); }
            throw new FormatException("TED field contains an unsupported scalar type.");
        }

        /// <summary>
        /// Walks objects and arrays depth-first and keeps the top-level field name on every leaf.
        /// The first three-letter key on the path becomes the language; for example,
        /// {"eng":"X","deu":"Y"} under title-proc yields two entries with locators title-proc.eng
        /// and title-proc.deu, and array items add [0], [1] and so on.
        /// </summary>
        private static void Flatten(OpportunityNotice n, string name, object value, string language, string at, int depth)
        {
            if (depth > 8) { throw new FormatException("TED field nesting is excessive."); }
            if (value == null) { return; }
            Dictionary<string, object> d = value as Dictionary<string, object>;
            if (d != null)
            {
                foreach (KeyValuePair<string, object> item in d)
                {
                    Flatten(n, name, item.Value, language.Length == 0 && Regex.IsMatch(item.Key, "^[A-Za-z]{3}$") ? item.Key : language, at + "." + item.Key, depth + 1);
                }
                return;
            }
            List<object> a = value as List<object>;
            if (a != null)
            {
                for (int i = 0; i < a.Count; i++) { Flatten(n, name, a[i], language, at + "[" + i.ToString(IC) + "]", depth + 1); }
                return;
            }
            // The 10,000-cell budget applies to each notice's SourceFields and is checked before
            // each add.
            if (n.SourceFields.Count >= 10000) { throw new FormatException("TED source values exceed the bounded field-cell budget."); }
            n.SourceFields.Add(new OpportunitySourceField { Name = name, Language = language, Value = Scalar(value), Locator = at });
        }

        /// <summary>
        /// Returns every leaf value for the name in flattening order, duplicates included; an
        /// absent field gives an empty list.
        /// </summary>
        private static List<string> Values(OpportunityNotice n, string key)
        {
            return n.SourceFields.Where(delegate(OpportunitySourceField x) { return x.Name == key; }).Select(delegate(OpportunitySourceField x) { return x.Value; }).ToList();
        }

        /// <summary>
        /// Joins distinct values with "; ". For example, a title in two languages becomes "A; B",
        /// and an absent field becomes "".
        /// </summary>
        private static string One(OpportunityNotice n, string key)
        {
            return string.Join("; ", Values(n, key).Distinct(StringComparer.Ordinal).ToArray());
        }

        /// <summary>
        /// The envelope must hold a notices array and a boolean timedOut that is false.
        /// totalNoticeCount must be an integer from 0 to int.MaxValue, the row count must not
        /// exceed 25 or the total, and rows must be present when the total is nonzero.
        /// </summary>
        public static TedReport ParseSearch(string json, TedQuery query)
        {
            Validate(query, 1);
            object root = Json(json);
            List<object> rows = Node(root, "notices") as List<object>;
            object timed = Node(root, "timedOut"); long total;
            if (rows == null || !(timed is bool) || ((bool)timed) ||
                !long.TryParse(Scalar(Node(root, "totalNoticeCount")), NumberStyles.Integer, IC, out total) || total < 0 || total > int.MaxValue ||
                rows.Count > 25 || rows.Count > total || (rows.Count == 0 && total != 0))
            { throw new FormatException("TED returned a malformed, inconsistent or timed-out search envelope."); }
            // For example, a total of 51 at PageSize 25 gives ceiling(2.04) = 3 pages, and a total
            // of 0 still gives 1.
            TedReport report = new TedReport { CheckedUtc = DateTime.UtcNow, PagesRead = 1, TotalPages = Math.Max(1, (int)Math.Ceiling(total / (double)query.PageSize)), QueryText = Query(query) };
            foreach (object row in rows) { report.Notices.Add(Notice(row, query.Historical)); }
            ReconcileLinks(report.Notices);
            return report;
        }

        /// <summary>
        /// Builds the older notice's known identities: its publication number, its notice
        /// identifier, and identifier-version both as given and zero-padded. For example, version
        /// "1" adds both "-1" and "-01"; a notice never references itself.
        /// </summary>
        private static bool References(OpportunityNotice newer, OpportunityNotice older)
        {
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal) { older.SourceId };
            if (!string.IsNullOrWhiteSpace(older.NoticeIdentifier))
            {
                ids.Add(older.NoticeIdentifier);
                if (!string.IsNullOrWhiteSpace(older.NoticeVersion))
                {
                    ids.Add(older.NoticeIdentifier + "-" + older.NoticeVersion);
                    ids.Add(older.NoticeIdentifier + "-" + older.NoticeVersion.PadLeft(2, '0'));
                }
            }
            return newer.SourceId != older.SourceId && (ids.Contains(newer.ChangeNoticeReference) || (newer.PreviousNoticeIds ?? new List<string>()).Any(ids.Contains));
        }

        /// <summary>
        /// Every referenced predecessor is closed to the feed and flagged for review. Cancellation
        /// spreads only inside one explicit procedure. Passes repeat while new cancellations
        /// appear, because a newly cancelled predecessor can close its own predecessor only on a
        /// later pass, and the pass count is bounded by the list size.
        /// </summary>
        private static void ReconcileLinks(List<OpportunityNotice> notices)
        {
            for (int pass = 0; pass < notices.Count; pass++)
            {
                bool changed = false;
                foreach (OpportunityNotice newer in notices)
                {
                    foreach (OpportunityNotice older in notices)
                    {
                        if (!References(newer, older)) { continue; }
                        older.FeedOpen = false; older.LifecycleNeedsReview = true;
                        string why = " Supplied linked publication " + newer.SourceId + " supersedes/relates to this predecessor; review the complete official chain.";
                        bool sameProcedure = !string.IsNullOrWhiteSpace(older.ProcedureId) && older.ProcedureId == newer.ProcedureId;
                        if (sameProcedure && (newer.ProcedureTerminated || newer.Cancelled))
                        {
                            if (!older.Cancelled) { older.Cancelled = true; changed = true; }
                            why = " Supplied linked publication " + newer.SourceId + " establishes closure of the same explicit procedure " + older.ProcedureId + "; predecessor cannot be treated as open.";
                        }
                        // The containment check stops a repeated pass from appending the same
                        // sentence twice.
                        if (!older.ProviderReviewNote.Contains(why)) { older.ProviderReviewNote += why; }
                    }
                }
                if (!changed) { break; }
            }
        }

        private static OpportunityNotice Notice(object row, bool historical)
        {
            Dictionary<string, object> d = row as Dictionary<string, object>;
            if (d == null) { throw new FormatException("TED notice must be a JSON object."); }
            OpportunityNotice n = new OpportunityNotice { Provider = "TED", RetrievedUtc = DateTime.UtcNow, DetailsComplete = false };
            // Every requested field is flattened, present or not, plus links; absent fields add
            // nothing.
            foreach (string name in Fields) { Flatten(n, name, Node(row, name), "", name, 0); }
            Flatten(n, "links", Node(row, "links"), "", "links", 0);
            // Two different publication numbers in one row would join into "a; b", which then
            // fails ValidPublication.
            n.SourceId = One(n, "publication-number");
            if (!ValidPublication(n.SourceId)) { throw new FormatException("TED publication number is missing or malformed."); }
            n.Id = "TED:" + n.SourceId;
            n.SourceUrl = "https://ted.europa.eu/en/notice/-/detail/" + n.SourceId;
            n.Title = One(n, "title-proc");
            n.Description = One(n, "description-proc");
            // Falls back to the lot title only when no procedure title was flattened.
            if (n.Title.Length == 0) { n.Title = One(n, "title-lot"); }
            n.Buyer = One(n, "buyer-name"); n.Country = One(n, "buyer-country"); n.PublicationRaw = One(n, "publication-date");
            n.ProcedureId = One(n, "procedure-identifier"); n.NoticeIdentifier = One(n, "notice-identifier"); n.NoticeVersion = One(n, "notice-version"); n.NoticeType = One(n, "notice-type");
            // Lists every distinct language key seen in the row, ignoring links, in order of first
            // appearance.
            n.SourceLanguage = string.Join(", ", n.SourceFields.Where(delegate(OpportunitySourceField f) { return f.Language.Length > 0 && f.Name != "links"; }).Select(delegate(OpportunitySourceField f) { return f.Language; }).Distinct(StringComparer.Ordinal).ToArray());
            n.CpvCodes = Values(n, "classification-cpv"); n.LotIdentifiers = Values(n, "identifier-lot"); n.PreviousNoticeIds = Values(n, "previous-notice-id-proc");
            n.PreviousNoticeId = One(n, "previous-notice-id-proc");
            n.ChangeNoticeReference = One(n, "change-notice-version-identifier");
            n.ChangeReason = One(n, "change-reason-code");
            n.ChangedSections = Values(n, "change-previous-notice-section-identifier");
            // Termination must be absent, null or boolean; any other JSON type rejects the whole
            // row.
            object termination = Node(row, "competition-termination-proc"); if (termination != null && !(termination is bool)) { throw new FormatException("TED procedure termination must be boolean."); }
            n.ProcedureTerminated = termination is bool && (bool)termination;
            n.Cancelled = n.ProcedureTerminated;
            bool tender = In(Competition, n.NoticeType);
            bool award = In(Results, n.NoticeType);
            // Unknown types other than can-modif fall to "review"; for example, a type in neither
            // list becomes "review".
            n.Stage = tender ? "tender" : award ? "award" : n.NoticeType == "can-modif" ? "contract modification" : "review";
            n.SourceStatus = n.NoticeType + (n.ChangeReason.Length > 0 ? "; " + n.ChangeReason : "");
            // Review is required for every tender, every non-award, and any award whose change
            // reason includes cancel or cancel-intent. The split on ';' undoes the "; " joining
            // done by One.
            n.LifecycleNeedsReview = tender || !award || n.ChangeReason.Split(';').Any(delegate(string x) { return x.Trim() == "cancel" || x.Trim() == "cancel-intent"; });
            SetDeadline(n);
            // Parsing never opens a notice for the feed.
            n.FeedOpen = false;
            n.DetailNote = "TED Search API fields only; complete official tender documents and XML lot hierarchy remain unverified.";
            n.ProviderReviewNote = "Current/superseding procedure status is not established by bounded TED search or exact publication refresh; receipt values are candidate evidence for review. Flat lot arrays have no verified association; CPV and text never establish brand, fitment, delivery or eligibility.";
            // Both document entries are links only; neither is downloaded here.
            n.Documents.Add(new OpportunityDocument { Id = "TED:" + n.SourceId + ":XML", Title = "Official notice XML (access unverified)", Url = "https://ted.europa.eu/en/notice/" + n.SourceId + "/xml", Type = "source link", Locator = "TED publication " + n.SourceId, Note = "Not fetched: source research encountered human verification." });
            n.Documents.Add(new OpportunityDocument { Id = "TED:" + n.SourceId + ":PDF", Title = "Official notice PDF (access unverified)", Url = "https://ted.europa.eu/en/notice/" + n.SourceId + "/pdf", Type = "source link", Locator = "TED publication " + n.SourceId, Note = "Not fetched; full document review required." });
            return n;
        }

        /// <summary>
        /// Collects receipt dates and times from every deadline kind that has any values, then
        /// derives a deadline only in the one unambiguous case.
        /// </summary>
        private static void SetDeadline(OpportunityNotice n)
        {
            string[] keys = new[] { "tender", "request", "expressions" };
            string[] populated = keys.Where(delegate(string k) { return Values(n, "deadline-receipt-" + k + "-date-lot").Count > 0 || Values(n, "deadline-receipt-" + k + "-time-lot").Count > 0; }).ToArray();
            foreach (string kind in populated)
            {
                n.ReceiptDates.AddRange(Values(n, "deadline-receipt-" + kind + "-date-lot"));
                n.ReceiptTimes.AddRange(Values(n, "deadline-receipt-" + kind + "-time-lot"));
            }
            n.DeadlineNote = "Receipt values require one explicit lot and one matching date/time offset. Additional-information deadlines are separate evidence.";
            // A deadline needs exactly one kind, one lot, one date and one time. Ambiguity is
            // flagged only when receipt values exist or there are several lots, so a single-lot
            // notice with no receipt values is not ambiguous.
            if (populated.Length != 1 || n.LotIdentifiers.Count != 1 || n.ReceiptDates.Count != 1 || n.ReceiptTimes.Count != 1)
            {
                n.LotDeadlineAmbiguous = populated.Length > 0 || n.LotIdentifiers.Count > 1;
                return;
            }
            // Both parts carry their own offset. For example, date "2024-05-10+02:00" with time
            // "12:00:00+02:00" gives DeadlineRaw 2024-05-10T12:00:00+02:00 and 10:00 UTC in the
            // note.
            Match md = Regex.Match(n.ReceiptDates[0], @"^(\d{4}-\d{2}-\d{2})(Z|[+-]\d{2}:\d{2})$");
            Match mt = Regex.Match(n.ReceiptTimes[0], @"^(\d{2}:\d{2}:\d{2})(Z|[+-]\d{2}:\d{2})$");
            DateTimeOffset parsed;
            // Differing offsets on the date and time, or an unparsable combination, mark the lot
            // deadline ambiguous instead of choosing one.
            if (!md.Success || !mt.Success || md.Groups[2].Value != mt.Groups[2].Value || !DateTimeOffset.TryParse(md.Groups[1].Value + "T" + mt.Value, IC, DateTimeStyles.None, out parsed))
            {
                n.LotDeadlineAmbiguous = true;
                return;
            }
            n.DeadlineRaw = md.Groups[1].Value + "T" + mt.Value;
            n.DeadlineZone = mt.Groups[2].Value;
            n.DeadlineNote = populated[0] + " receipt; original source offset " + n.DeadlineZone + "; UTC " + parsed.UtcDateTime.ToString("o", IC) + ". Single explicit lot only; complete source requirements still need review.";
        }
    }
}
