/*
 * Searches the SAM.gov opportunities API for notices in a posted-date window and a set of notice
 * types, and turns each JSON page into OpportunityNotice records with source-field evidence.
 * Search validates and copies the query, then reads pages round-robin across types under a request
 * budget. Each page is built by BuildRequest, fetched by Read through the injected transport, and
 * parsed by Parse, while Search tracks per-type totals, repeated pages and overlaps to decide
 * whether coverage is partial. Details refreshes one saved notice by rebuilding its query from the
 * fields Parse stored on it. Response strings pass through OpportunityUsHttp.SafeEvidence together
 * with the API key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValroLor
{
    public sealed class SamClient
    {
        /// <summary>
        /// Base route only; BuildRequest appends the query string and passes the whole URL through
        /// CanonicalSamUrl.
        /// </summary>
        private const string Endpoint = "https://api.sam.gov/opportunities/v2/search";
        /// <summary>
        /// Dates and numbers are formatted with the invariant culture so request URLs and stored
        /// query fields do not change with the machine locale.
        /// </summary>
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// Appended to every notice's ProviderReviewNote and to the search Summary.
        /// </summary>
        private const string Review = "SAM public search does not establish latest amendment, cancellation, or complete current competition status. Verify related notices and complete official documents manually.";
        /// <summary>
        /// Set as DetailNote on every parsed notice and again after each Details refresh.
        /// </summary>
        private const string Incomplete = "SAM metadata refreshed only; automatic description retrieval is unverified. Items, quantities, documents, substitutions and bidder eligibility remain incomplete; manually review the official notice.";
        /// <summary>
        /// A null key becomes empty. The key goes to the transport and is used as the secret when
        /// response text is processed.
        /// </summary>
        private readonly string key;
        /// <summary>
        /// The transport receives the URL, the key and the cancellation predicate, and returns the
        /// raw response.
        /// </summary>
        private readonly Func<string, string, Func<bool>, UsSourceResponse> get;

        /// <summary>
        /// The public constructor always uses OpportunityUsHttp.GetSam as its transport.
        /// </summary>
        public SamClient(string apiKey) : this(apiKey, OpportunityUsHttp.GetSam) { }

        /// <summary>
        /// Lets another transport be injected; a null transport is rejected at construction rather
        /// than failing on the first request.
        /// </summary>
        internal SamClient(string apiKey, Func<string, string, Func<bool>, UsSourceResponse> transport)
        {
            if (transport == null) throw new ArgumentNullException("transport");
            key = apiKey ?? ""; get = transport;
        }

        static string S(string value) { return value == null ? "" : value; }
        /// <summary>
        /// Runs OpportunityAccess.RequireRead first, then throws if the predicate reports
        /// cancellation. Callers invoke it before and after each network step so a cancel raised
        /// mid-request is still noticed.
        /// </summary>
        static void Cancel(Func<bool> cancelled)
        {
            OpportunityAccess.RequireRead();
            if (cancelled != null && cancelled()) throw new OperationCanceledException("SAM search cancelled.");
        }

        /// <summary>
        /// Splits on spaces and commas, for example "o, k" gives ["o","k"]. It requires 1–9
        /// distinct, case-sensitive codes from the nine listed. Without Historical, only o and k
        /// are allowed, so "o,o" or a lone "a" throws.
        /// </summary>
        static string[] Types(SamQuery q)
        {
            var values = S(q.Types).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (values.Length == 0 || values.Length > 9 || values.Distinct(StringComparer.Ordinal).Count() != values.Length ||
                values.Any(t => new[] { "o", "k", "p", "r", "a", "s", "u", "g", "i" }.Contains(t) == false) ||
                (!q.Historical && values.Any(t => t != "o" && t != "k")))
                throw new ArgumentException("Select explicit supported SAM notice types for the current or historical scope.");
            return values;
        }
        /// <summary>
        /// Shared by BuildRequest, Search and Parse. The page bound 0–2 matches the maximum of
        /// three pages per type.
        /// </summary>
        static void Validate(SamQuery q, int page)
        {
            if (q == null) throw new ArgumentNullException("query");
            Types(q);
            // Only calendar dates are compared. A To exactly one year after From passes; one day
            // later fails, as does any From before year 2000.
            if (q.From.Year < 2000 || q.To.Date < q.From.Date || q.To.Date > q.From.Date.AddYears(1) ||
                q.MaxRequests < 1 || q.MaxRequests > 6 || q.MaxPages < 1 || q.MaxPages > 3 || q.PageSize < 1 || q.PageSize > 25 || page < 0 || page > 2)
                throw new ArgumentException("SAM requires a posted window of at most one year, 1–6 total requests, 1–3 pages per type (page indexes 0–2), and 1–25 notices per page.");
            // State must be two uppercase letters, PSC 1–4 alphanumerics and NAICS 1–6 digits.
            // Empty values skip these checks.
            if (S(q.State).Length > 0 && !Regex.IsMatch(q.State, "^[A-Z]{2}$")) throw new ArgumentException("Use a two-letter SAM state code.");
            if (S(q.Psc).Length > 0 && !Regex.IsMatch(q.Psc, "^[A-Za-z0-9]{1,4}$")) throw new ArgumentException("Use one exact SAM classification code; prefix, wildcard and group semantics are unverified.");
            if (S(q.Naics).Length > 0 && !Regex.IsMatch(q.Naics, "^[0-9]{1,6}$")) throw new ArgumentException("Use one exact NAICS code of at most six digits.");
            // Title and solicitation number are limited to 160 characters with no control
            // characters.
            foreach (var value in new[] { q.Title, q.Solnum })
                if (S(value).Length > 160 || S(value).Any(char.IsControl)) throw new ArgumentException("SAM title and solicitation filters must be bounded plain text.");
        }
        /// <summary>
        /// Search and Parse store this copy, with time of day removed, so later changes to the
        /// caller's object do not alter a report.
        /// </summary>
        static SamQuery Copy(SamQuery q)
        {
            return new SamQuery { Historical = q.Historical, From = q.From.Date, To = q.To.Date, Types = q.Types, Title = q.Title, State = q.State, Psc = q.Psc, Naics = q.Naics, Solnum = q.Solnum, MaxRequests = q.MaxRequests, MaxPages = q.MaxPages, PageSize = q.PageSize };
        }
        /// <summary>
        /// Null or empty values are left out, so unset optional filters never appear in the URL;
        /// other values are percent-escaped.
        /// </summary>
        static void Param(List<string> parts, string name, string value)
        {
            if (!string.IsNullOrEmpty(value)) parts.Add(name + "=" + Uri.EscapeDataString(value));
        }
        /// <summary>
        /// Validates the query and page index, then requires the type to be one of the selected
        /// types. The offset parameter carries the page index itself (0–2), not page times
        /// PageSize. Parse later compares the returned offset with this same value.
        /// </summary>
        public static string BuildRequest(SamQuery query, string type, int pageIndex)
        {
            Validate(query, pageIndex);
            if (!Types(query).Contains(type)) throw new ArgumentException("The requested SAM type is outside the selected scope.");
            var p = new List<string>();
            Param(p, "postedFrom", query.From.ToString("MM/dd/yyyy", IC));
            Param(p, "postedTo", query.To.ToString("MM/dd/yyyy", IC));
            Param(p, "ptype", type);
            Param(p, "limit", query.PageSize.ToString(IC));
            Param(p, "offset", pageIndex.ToString(IC));
            Param(p, "title", query.Title);
            Param(p, "state", query.State);
            Param(p, "ccode", query.Psc);
            Param(p, "ncode", query.Naics);
            Param(p, "solnum", query.Solnum);
            return OpportunityUsHttp.CanonicalSamUrl(Endpoint + "?" + string.Join("&", p.ToArray()));
        }

        /// <summary>
        /// Transport exceptions are replaced. Cancellations are rethrown with a fixed message, and
        /// any other error is first checked for cancellation, then wrapped as
        /// InvalidOperationException without the original detail.
        /// </summary>
        string Read(string url, Func<bool> cancelled)
        {
            Cancel(cancelled);
            UsSourceResponse response;
            try { response = get(url, key, cancelled); }
            catch (OperationCanceledException) { throw new OperationCanceledException("SAM request cancelled."); }
            catch (Exception) { Cancel(cancelled); throw new InvalidOperationException("SAM request failed; no verified result was returned."); }
            Cancel(cancelled);
            // Needs status 200 and a JSON media type. Parameters after ';' (such as a charset) are
            // ignored, and the comparison is case-insensitive.
            if (response == null || response.StatusCode != 200 || !S(response.ContentType).Split(';')[0].Trim().Equals("application/json", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("SAM returned an unavailable or unsupported response; verify the local key, quota and source manually.");
            // The body is returned only after SafeJsonEvidence has processed it with the key.
            return OpportunityUsHttp.SafeJsonEvidence(response.Body, key);
        }

        public SamReport Search(SamQuery query, Func<bool> cancelled, Action<string> progress)
        {
            // The caller's query is validated, then copied; everything below uses the copy.
            // QueryText records the URL for the first type's first page.
            Validate(query, 0); var q = Copy(query); Cancel(cancelled);
            string[] types = Types(q);
            var report = new SamReport
            {
                Query = q,
                CheckedUtc = DateTime.UtcNow,
                QueryText = BuildRequest(q, types[0], 0)
            };
            // seen holds notice Ids across all types and pages. totals keeps each type's last
            // reported record count, exhausted marks types with no further paging, and observed
            // keeps per-type page fingerprints.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var totals = new Dictionary<string, long>();
            var exhausted = new HashSet<string>(StringComparer.Ordinal);
            var observed = new Dictionary<string, HashSet<string>>();
            bool incomplete = false; string failure = "";
            foreach (string t in types) report.TypeCoverage.Add(new SamTypeCoverage { Type = t });
            // The outer loop is pages and the inner loop is types, so types advance together. With
            // o,k, three pages and a budget of four, the order is o0, k0, o1, k1, then the budget
            // stops the loop.
            for (int page = 0; page < q.MaxPages && report.Requests < q.MaxRequests; page++)
            {
                foreach (string type in types)
                {
                    if (report.Requests >= q.MaxRequests) break;
                    if (exhausted.Contains(type)) continue;
                    Cancel(cancelled);
                    if (progress != null) progress("SAM: reading selected notice type, page " + page.ToString(IC) + "; at most " + q.MaxRequests + " requests.");
                    Cancel(cancelled);
                    // Types are distinct, so exactly one coverage entry matches.
                    var coverage = report.TypeCoverage.First(c => c.Type == type);
                    try
                    {
                        // Request counters increase before the read, so a failed request still
                        // uses up budget.
                        string url = BuildRequest(q, type, page); report.Requests++; coverage.Requests++;
                        var result = Parse(Read(url, cancelled), q, type, url, key);
                        Cancel(cancelled); report.PagesRead++; coverage.PagesRead++;
                        coverage.TotalRecords = result.TotalRecords; coverage.TotalPages = result.TotalPages;
                        long prior;
                        // A different total for the same type on a later page marks the run
                        // incomplete.
                        if (totals.TryGetValue(type, out prior) && prior != result.TotalRecords) { incomplete = true; failure = " Source counts changed during paging; the feed is not a stable snapshot."; }
                        totals[type] = result.TotalRecords;
                        HashSet<string> pageIds;
                        if (!observed.TryGetValue(type, out pageIds)) { pageIds = new HashSet<string>(StringComparer.Ordinal); observed[type] = pageIds; }
                        // The fingerprint is the page's SourceIds, sorted and joined by '|'.
                        // Seeing the same set twice for a type means the page repeated, which
                        // stops that type. An empty page never counts as a repeat.
                        var fingerprint = string.Join("|", result.Notices.Select(n => n.SourceId).OrderBy(x => x, StringComparer.Ordinal).ToArray());
                        if (!pageIds.Add(fingerprint) && result.Notices.Count > 0) { incomplete = true; exhausted.Add(type); failure = " A repeated page prevented complete coverage."; }
                        foreach (var n in result.Notices)
                        {
                            // A notice already taken from another type on page 0 is silently
                            // skipped. From page 1 onward, any repeat flags an overlap.
                            if (seen.Add(n.Id)) report.Notices.Add(n);
                            else if (page > 0) { incomplete = true; failure = " Overlapping publications during paging require review."; }
                        }
                        // Expected rows are PageSize capped by what remains. With 25 per page and
                        // 60 records, pages 0, 1 and 2 expect 25, 25 and 10.
                        long expected = Math.Min(q.PageSize, Math.Max(0L, result.TotalRecords - (long)page * q.PageSize));
                        if (result.Notices.Count != expected)
                        {
                            incomplete = true; exhausted.Add(type); failure = " A page count disagreed with the source total; coverage remains incomplete.";
                        }
                        else if (result.Notices.Count == 0 || (page + 1L) * q.PageSize >= result.TotalRecords) exhausted.Add(type);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (UnauthorizedAccessException) { throw; }
                    catch (Exception error)
                    {
                        // Only InvalidOperation, Format and IO errors are treated as partial
                        // failures; anything else propagates. If no page has been read yet for any
                        // type, the whole search fails. Otherwise only this type stops and the
                        // others continue.
                        if (!(error is InvalidOperationException || error is FormatException || error is System.IO.IOException)) throw;
                        if (report.PagesRead == 0) throw new InvalidOperationException("SAM search failed before a verified page was available; verify the local key, quota and source manually.");
                        coverage.RequestFailed = true; incomplete = true; failure = " A later SAM request failed; inspected results are partial."; exhausted.Add(type);
                    }
                }
            }
            Cancel(cancelled);
            // TotalPages rounds each type up, with at least one page per type: 60 records at 25
            // per page give 3, and 0 records give 1.
            report.TotalRecords = totals.Values.Sum();
            report.TotalPages = totals.Values.Sum(v => (int)Math.Max(1, (v + q.PageSize - 1) / q.PageSize));
            // Coverage is limited when any problem was flagged, or when a type still had pages
            // left after the budget or page cap ran out.
            report.Limited = incomplete || types.Any(t => !exhausted.Contains(t));
            var descriptions = new List<string>();
            foreach (var c in report.TypeCoverage)
            {
                // Reasons are checked in this order: failure, then stopped, then page cap, then
                // budget. Because exhausted also covers normal completion, the reason is printed
                // only when pages remain or the request failed.
                string reason = c.RequestFailed ? "request failed" : exhausted.Contains(c.Type) ? "paging stopped before complete coverage" : c.PagesRead >= q.MaxPages ? "per-type page cap reached" : "request budget exhausted";
                if (!c.TotalPages.HasValue) descriptions.Add("Type " + c.Type + ": never inspected; total pages/records and remaining pages unknown (" + reason + ").");
                else descriptions.Add("Type " + c.Type + ": " + c.PagesRead + " pages inspected; " + c.RemainingPages.Value + " known remaining pages" + (c.RemainingPages.Value > 0 || c.RequestFailed ? " (" + reason + ")" : "") + ".");
            }
            // If any type was never read, the totals cover only the inspected types, and the
            // summary says so.
            bool unknown = report.TypeCoverage.Any(c => !c.TotalPages.HasValue);
            report.CoverageSummary = (report.Limited ? "PARTIAL coverage. " : "Requested type/page window inspected. ") + "known-type totals" + (unknown ? " (inspected types only)" : "") +
                ": " + report.TotalPages + " pages / " + report.TotalRecords + " records. " +
                (unknown ? "Requested-scope totals unknown. " : "") + string.Join(" ", descriptions.ToArray());
            // failure holds only the last problem message, because each assignment overwrites the
            // one before.
            report.Summary = "Publisher: SAM.gov, U.S. General Services Administration. " + report.PagesRead + " pages / " + report.Requests +
                " requests inspected; " + report.Notices.Count + " distinct publications. " + report.CoverageSummary + " Personal accounts may allow only 10 calls per day; no automatic retries. Counts across notice types are publications, not purchases. " + Review + failure;
            return report;
        }

        /// <summary>
        /// Returns the first source field with this exact name, or "" when there is none.
        /// </summary>
        static string Field(OpportunityNotice notice, string name)
        {
            return (notice.SourceFields ?? new List<OpportunitySourceField>()).Where(f => f != null && f.Name == name).Select(f => f.Value).FirstOrDefault() ?? "";
        }
        public OpportunityNotice Details(OpportunityNotice notice, Func<bool> cancelled, Action<string> progress)
        {
            if (notice == null) throw new ArgumentNullException("notice"); Cancel(cancelled);
            var sourceId = notice.SourceId;
            // The identity must have exactly the shape Parse creates: provider SAM, a lowercase
            // 32-hex SourceId, and Id equal to "SAM:" plus that SourceId.
            if (notice.Provider != "SAM" || !ValidId(sourceId) || notice.Id != "SAM:" + sourceId || sourceId != sourceId.ToLowerInvariant())
                throw new ArgumentException("Select an authoritative SAM notice identity.");
            DateTime from, to;
            // The posted window comes from the query fields Parse saved on the notice; without
            // them no refresh is possible.
            if (!DateTime.TryParseExact(Field(notice, "query-postedFrom"), "MM/dd/yyyy", IC, DateTimeStyles.None, out from) ||
                !DateTime.TryParseExact(Field(notice, "query-postedTo"), "MM/dd/yyyy", IC, DateTimeStyles.None, out to))
                throw new ArgumentException("The saved SAM posted-date interval is required for exact refresh.");
            var type = Field(notice, "query-ptype");
            // A one-row, one-page, one-request query passes Validate. A saved type other than o or
            // k still needs the saved historical flag to be true.
            var query = new SamQuery { Historical = Field(notice, "query-historical") == "true", From = from, To = to, Types = type, PageSize = 1, MaxPages = 1, MaxRequests = 1 };
            if (progress != null) progress("SAM: refreshing exact notice through the official public search API.");
            Cancel(cancelled);
            // noticeid is appended after canonicalization. SourceId has already been checked as
            // hex, so it needs no escaping.
            string request = BuildRequest(query, type, 0) + "&noticeid=" + sourceId;
            SamReport result;
            // Only format failures get this message; transport and cancellation errors from Read
            // pass through unchanged.
            try { result = Parse(Read(request, cancelled), query, type, request, key); }
            catch (FormatException) { throw new FormatException("SAM exact refresh did not return valid public notice evidence; prior evidence requires manual review."); }
            Cancel(cancelled);
            // The refresh must return exactly this notice. An empty result is reported as a
            // failure, not treated as a cancellation.
            if (result.Notices.Count != 1 || result.Notices[0].SourceId != sourceId) throw new FormatException("The exact SAM notice could not be reverified; absence does not establish cancellation or deletion.");
            var updated = result.Notices[0];
            // Saved profile and rules versions carry over to the fresh copy.
            updated.SavedProfileVersion = notice.SavedProfileVersion; updated.SavedRulesVersion = notice.SavedRulesVersion;
            var reviewedClosure = OpportunityRules.ExplicitClosure(notice);
            if (reviewedClosure.Length > 0)
            {
                // When the earlier closure was a cancellation, Cancelled is set if the old notice
                // was cancelled or its procedure was not terminated. Other closure kinds keep the
                // old Stage. Either way the feed stays closed.
                if (reviewedClosure == "cancelled") { updated.Cancelled = notice.Cancelled || !notice.ProcedureTerminated; updated.ProcedureTerminated = notice.ProcedureTerminated; }
                else updated.Stage = OpportunityUsHttp.SafeEvidence(notice.Stage, key);
                updated.FeedOpen = false;
                updated.ProviderReviewNote += " Prior explicit closure evidence retained; exact old-notice refresh cannot establish reopening.";
                // Three prior-closure fields are written. When the old notice already holds one,
                // its stored value is used, so repeated refreshes keep the first snapshot.
                foreach (var evidence in new[] {
                    new KeyValuePair<string, string>("prior-closure-stage", S(notice.Stage)),
                    new KeyValuePair<string, string>("prior-closure-source-status", S(notice.SourceStatus)),
                    new KeyValuePair<string, string>("prior-closure-retrieved-utc", notice.RetrievedUtc.ToString("o", IC))
                })
                {
                    var original = (notice.SourceFields ?? new List<OpportunitySourceField>()).FirstOrDefault(f => f != null && f.Name == evidence.Key);
                    Add(updated, evidence.Key, OpportunityUsHttp.SafeEvidence(original == null ? evidence.Value : original.Value, key), "Prior supplied SAM snapshot; original closure evidence");
                }
            }
            updated.DetailNote = Incomplete;
            return updated;
        }

        /// <summary>
        /// Exactly 32 hex digits, in either case; Parse lowercases the ID afterwards.
        /// </summary>
        static bool ValidId(string id) { return id != null && Regex.IsMatch(id, "^[0-9A-Fa-f]{32}$", RegexOptions.CultureInvariant); }
        /// <summary>
        /// Returns null for a non-object root or a missing key.
        /// </summary>
        static object Node(object root, string name)
        {
            var o = root as Dictionary<string, object>; object value;
            return o == null || !o.TryGetValue(name, out value) ? null : value;
        }
        /// <summary>
        /// Only these primitive types are accepted and formatted with the invariant culture. A
        /// nested object or array fails the whole page.
        /// </summary>
        static string Scalar(object value)
        {
            if (value == null) return "";
            if (value is string || value is bool || value is decimal || value is double || value is long || value is int)
                return Convert.ToString(value, IC);
            throw new FormatException("SAM returned an unsupported field shape.");
        }
        /// <summary>
        /// The literal text "null" is treated as empty.
        /// </summary>
        static string Text(object root, string name)
        {
            string raw = Scalar(Node(root, name));
            return raw == "null" ? "" : raw;
        }
        /// <summary>
        /// NumberStyles.None accepts digits only, with no sign, spaces or separators. The value
        /// must also lie between 0 and 100,000,000.
        /// </summary>
        static long Number(object root, string name)
        {
            long value;
            if (!long.TryParse(Text(root, name), NumberStyles.None, IC, out value) || value < 0 || value > 100000000L) throw new FormatException("SAM returned invalid page metadata.");
            return value;
        }
        /// <summary>
        /// Uses an empty secret, so only the key-independent processing of SafeEvidence applies.
        /// </summary>
        static string Safe(string text) { return OpportunityUsHttp.SafeEvidence(S(text), ""); }
        /// <summary>
        /// Non-absolute input gives "". Query pairs named key, api_key, api-key, apikey,
        /// authorization or access_token (any case) are dropped, and the fragment is cleared.
        /// </summary>
        static string PublicUrl(string value)
        {
            value = Safe(value); Uri u;
            if (!Uri.TryCreate(value, UriKind.Absolute, out u)) return "";
            var keep = new List<string>();
            foreach (string pair in u.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = Uri.UnescapeDataString(pair.Split('=')[0]);
                if (!Regex.IsMatch(name, "^(?:api[_-]?key|key|authorization|access_token)$", RegexOptions.IgnoreCase)) keep.Add(pair);
            }
            var builder = new UriBuilder(u) { Query = string.Join("&", keep.ToArray()), Fragment = "" };
            return builder.Uri.AbsoluteUri;
        }
        /// <summary>
        /// Accepts only https on the default port with no user info and a dotted host name.
        /// Dotted-numeric hosts and hosts ending in .local, .localhost or .internal give "".
        /// </summary>
        static string Link(string value)
        {
            value = Safe(value); Uri u;
            if (string.IsNullOrWhiteSpace(value) || value == "null" || !Uri.TryCreate(value, UriKind.Absolute, out u) ||
                u.Scheme != "https" || u.UserInfo.Length > 0 || !u.IsDefaultPort || u.IsLoopback || u.Host.IndexOf('.') < 0 ||
                Regex.IsMatch(u.Host, "^(?:[0-9.]+|.*\\.(?:local|localhost|internal))$", RegexOptions.IgnoreCase)) return "";
            return PublicUrl(value);
        }
        static void Add(OpportunityNotice n, string name, string value, string locator)
        {
            // Length is checked before SafeEvidence runs; one oversized field fails the whole
            // page.
            if (value.Length > 16000) throw new FormatException("SAM field exceeds the evidence bound.");
            n.SourceFields.Add(new OpportunitySourceField { Name = name, Value = Safe(value), Locator = locator });
        }
        static string NoticeUrl(object row, string id)
        {
            var link = Link(Text(row, "uiLink"));
            Uri uri;
            if (Uri.TryCreate(link, UriKind.Absolute, out uri) && (uri.Host == "sam.gov" || uri.Host == "www.sam.gov") &&
                uri.Query.Length == 0 && uri.AbsolutePath.Equals("/opp/" + id + "/view", StringComparison.OrdinalIgnoreCase)) return link;
            return "https://sam.gov/";
        }
        /// <summary>
        /// Maps both single-letter codes and full type names. Both o and k become "solicitation";
        /// s, u, i and unknown values become "notice".
        /// </summary>
        static string Stage(string type)
        {
            switch (type.Trim().ToLowerInvariant())
            {
                case "a": case "award notice": return "award";
                case "o": case "solicitation": return "solicitation";
                case "k": case "combined synopsis/solicitation": return "solicitation";
                case "p": case "presolicitation": return "presolicitation";
                case "r": case "sources sought": return "sources sought";
                case "g": case "sale of surplus property": return "surplus sale";
                default: return "notice";
            }
        }
        /// <summary>
        /// Walks nested dictionaries and lists and replaces every string with its SafeEvidence
        /// form; numbers and booleans are left alone. The key list is copied first so values can be
        /// replaced while iterating.
        /// </summary>
        static void Scrub(object root, string secret)
        {
            var values = root as Dictionary<string, object>;
            if (values != null) { foreach (string key in values.Keys.ToArray()) if (values[key] is string) values[key] = OpportunityUsHttp.SafeEvidence((string)values[key], secret); else Scrub(values[key], secret); return; }
            var list = root as List<object>;
            if (list != null) for (int i = 0; i < list.Count; i++) if (list[i] is string) list[i] = OpportunityUsHttp.SafeEvidence((string)list[i], secret); else Scrub(list[i], secret);
        }
        /// <summary>
        /// Public entry for parsing supplied JSON without an API key as secret.
        /// </summary>
        public static SamReport ParseSearch(string json, SamQuery query, string type, string publicUrl) { return Parse(json, query, type, publicUrl, ""); }
        static SamReport Parse(string json, SamQuery query, string type, string publicUrl, string secret)
        {
            // The query is validated as page 0 and the type must be among those selected, the same
            // rules BuildRequest enforces.
            Validate(query, 0); if (!Types(query).Contains(type)) throw new ArgumentException("SAM response type is outside the selected query.");
            // The size bound counts characters. A leading byte-order mark is removed before
            // parsing.
            if (string.IsNullOrWhiteSpace(json) || json.Length > 4 * 1024 * 1024) throw new FormatException("SAM response is empty or exceeds four MiB.");
            object root; try { root = MiniJson.Parse(json.TrimStart('\uFEFF')); } catch (FormatException) { throw new FormatException("SAM returned invalid JSON; no source evidence was accepted."); }
            // Scrubbing runs before any field is read, so every value taken below has already been
            // processed.
            Scrub(root, secret);
            var data = Node(root, "opportunitiesData") as List<object>;
            long totalRecords = Number(root, "totalRecords"), limitValue = Number(root, "limit"), offsetValue = Number(root, "offset");
            // Envelope checks: the list must exist, limit must be 1–1000, offset at most 2, and
            // row count no more than PageSize, limit or total. The page may be empty only when the
            // total is zero. For example, total 60 with 25 rows at offset 1 passes.
            if (data == null || limitValue < 1 || limitValue > 1000 || data.Count > query.PageSize || data.Count > limitValue || offsetValue > 2 || data.Count > totalRecords || (data.Count == 0 && totalRecords > 0))
                throw new FormatException("SAM returned an inconsistent search envelope.");
            // Credentials are removed from the provenance URL before it is canonicalized; a route
            // rejection becomes a FormatException.
            string requestUrl = PublicUrl(publicUrl);
            try { requestUrl = OpportunityUsHttp.CanonicalSamUrl(requestUrl); }
            catch (ArgumentException) { throw new FormatException("SAM source provenance is outside the official public search route."); }
            string returnedOffset;
            var supplied = OpportunityUsHttp.PublicQuery(requestUrl, false);
            // When the request URL carries an offset, the response must report the same one. A URL
            // without an offset skips this check.
            if (supplied.TryGetValue("offset", out returnedOffset) && returnedOffset != offsetValue.ToString(IC)) throw new FormatException("SAM returned a different page index from the requested page.");
            var report = new SamReport
            {
                Query = Copy(query),
                CheckedUtc = DateTime.UtcNow,
                PagesRead = 1,
                TotalRecords = totalRecords,
                TotalPages = (int)Math.Max(1, (totalRecords + query.PageSize - 1) / query.PageSize),
                QueryText = requestUrl
            };
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (object raw in data)
            {
                if (!(raw is Dictionary<string, object>)) throw new FormatException("SAM notice must be an object.");
                // noticeId is preferred and lowercase noticeid is the fallback. If both are
                // present they must match, ignoring case.
                string id = Text(raw, "noticeId"), compatibility = Text(raw, "noticeid"); if (id.Length == 0) id = compatibility;
                if (!ValidId(id) || (compatibility.Length > 0 && !id.Equals(compatibility, StringComparison.OrdinalIgnoreCase))) throw new FormatException("SAM notice identity is not authoritative.");
                string sourceId = id.ToLowerInvariant();
                // Duplicate IDs within one page reject the page.
                if (!seen.Add(sourceId)) throw new FormatException("SAM page contains duplicate notice identities.");
                // Each notice starts with a closed feed, incomplete details and its lifecycle
                // flagged for review, whatever the source's active field says.
                var notice = new OpportunityNotice { Provider = "SAM", SourceId = sourceId, Id = "SAM:" + sourceId, NoticeIdentifier = id, Country = "United States", Title = Safe(Text(raw, "title")), Buyer = Safe(Text(raw, "fullParentPathName")), BuyerId = Safe(Text(raw, "fullParentPathCode")), PublicationRaw = Safe(Text(raw, "postedDate")), NoticeType = Safe(Text(raw, "type")), SourceStatus = Safe(Text(raw, "active")), RetrievedUtc = report.CheckedUtc, LifecycleNeedsReview = true, FeedOpen = false, DetailsComplete = false, ProviderReviewNote = Review, DetailNote = Incomplete };
                notice.Stage = Stage(notice.NoticeType); notice.SourceUrl = NoticeUrl(raw, sourceId);
                if (notice.SourceUrl == "https://sam.gov/") notice.ProviderReviewNote += " A matching current official notice URL was not supplied; use the official SAM homepage to search this notice ID manually.";
                // Listed properties are copied raw when present, including both deadline
                // spellings. A nested object or array in any of them fails the page.
                foreach (string property in new[] { "noticeId", "noticeid", "title", "solicitationNumber", "fullParentPathName", "fullParentPathCode", "postedDate", "type", "baseType", "active", "archiveType", "archiveDate", "responseDeadLine", "reponseDeadLine", "typeOfSetAside", "typeOfSetAsideDescription", "setAside", "setAsideCode", "naicsCode", "classificationCode", "organizationType" })
                {
                    object value = Node(raw, property); if (value != null) Add(notice, property, Scalar(value), "SAM opportunitiesData." + property);
                }
                // These query fields are what Details reads to rebuild an exact refresh request.
                Add(notice, "query-postedFrom", query.From.ToString("MM/dd/yyyy", IC), "SAM required posted query");
                Add(notice, "query-postedTo", query.To.ToString("MM/dd/yyyy", IC), "SAM required posted query");
                Add(notice, "query-ptype", type, "SAM search type");
                Add(notice, "query-historical", query.Historical ? "true" : "false", "SAM search scope");
                Add(notice, "query-public-url", requestUrl, "SAM credential-free public search request");
                // These three are kept only as URLs that pass Link, so a description that is not
                // an https link is dropped.
                foreach (string property in new[] { "description", "uiLink", "additionalInfoLink" })
                {
                    string value = Link(Text(raw, property));
                    if (value.Length > 0) Add(notice, property, value, "SAM opportunitiesData." + property);
                }
                var links = Node(raw, "links") as List<object>;
                // Only the first 20 links are examined, and each href is checked by Link.
                if (links != null) foreach (object linkNode in links.Take(20)) { string value = Link(Text(linkNode, "href")); if (value.Length > 0) Add(notice, "self-link", value, "SAM opportunitiesData.links.href"); }
                var assets = Node(raw, "resourceLinks") as List<object>;
                if (assets != null)
                {
                    // More than 50 attachments rejects the page. Numeric items become strings that
                    // Link rejects, and object items make Scalar throw.
                    if (assets.Count > 50) throw new FormatException("SAM attachment count exceeds the bounded metadata budget.");
                    foreach (object item in assets)
                        { string value = Link(Scalar(item)); if (value.Length > 0) notice.Documents.Add(new OpportunityDocument { Id = (notice.Documents.Count + 1).ToString(IC), Title = "SAM attachment (unread)", Url = value, Locator = "SAM resourceLinks", Note = "unparsed: purpose, current scope and contents require manual review" }); }
                }
                string currentDeadline = Safe(Text(raw, "responseDeadLine")), compatibilityDeadline = Safe(Text(raw, "reponseDeadLine"));
                // When the two deadline spellings disagree, only the note is set and neither value
                // is copied to DeadlineRaw. Otherwise whichever value is present is used.
                if (currentDeadline.Length > 0 && compatibilityDeadline.Length > 0 && currentDeadline != compatibilityDeadline) notice.DeadlineNote = "Structured receipt date fields conflict; manual verification required."; else notice.DeadlineRaw = currentDeadline.Length > 0 ? currentDeadline : compatibilityDeadline;
                // Picks up a trailing Z or ±hh:mm / ±hhmm offset; for example, a value ending
                // "-05:00" gives "-05:00".
                var zone = Regex.Match(notice.DeadlineRaw, "(?:Z|[+-]\\d{2}:?\\d{2})$", RegexOptions.IgnoreCase); notice.DeadlineZone = zone.Success ? zone.Value : "";
                // The standard note applies only when no conflict note was set.
                if (notice.DeadlineNote.Length == 0) notice.DeadlineNote = "Receipt precision/offset preserved as supplied; archive dates are not bidding deadlines. Current amendment and cancellation scope remains unverified.";
                var award = Node(raw, "award");
                if (award != null)
                {
                    // Award fields are copied when present. The amount becomes Value only for
                    // award-stage notices and only when it is non-negative. NumberStyles.Number
                    // accepts thousands separators and a decimal point.
                    foreach (string property in new[] { "date", "number", "amount" }) { string value = Text(award, property); if (value.Length > 0) Add(notice, "award." + property, value, "SAM award." + property); }
                    decimal amount;
                    if (notice.Stage == "award" && decimal.TryParse(Text(award, "amount"), NumberStyles.Number, IC, out amount) && amount >= 0)
                    {
                        notice.Value = amount; notice.ValueKind = "award amount; currency not established; not unit price or quantity";
                    }
                }
                report.Notices.Add(notice);
            }
            return report;
        }
    }
}
