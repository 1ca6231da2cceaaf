/*
 * Turns OCDS release packages from two national procurement sources, "uk-fts" and "za-etender",
 * into OpportunityNotice records gathered in an OpportunityNationalReport. Search pages through a
 * source: it fetches each page with the caller's get delegate, checks the continuation link with
 * ValidNext, and hands the body to Parse. Parse validates the JSON with Json and builds one notice
 * per release through Notice. Notice copies every scalar of the release into SourceFields, fills
 * the typed fields, and derives a lifecycle state. That state becomes "open" only for a compiled,
 * unambiguous, active record with an exact future deadline. Text, List and Json throw
 * FormatException on unexpected shapes, and Search treats that exception as a page failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor {
    internal static class OpportunityNationalOcdsData {
        /// <summary>
        /// Invariant culture keeps number and timestamp text independent of the machine's locale.
        /// </summary>
        internal static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        internal static object Node(object value, params string[] path) {
            return MiniJson.Node(value, path);
        }
        /// <summary>
        /// With no path the value itself is converted. A missing field gives "", and a scalar
        /// converts invariantly, so true becomes "True" and 1.5m becomes "1.5". An object or array
        /// throws instead of being flattened to text.
        /// </summary>
        internal static string Text(object value, params string[] path) {
            object v = path.Length == 0 ? value : Node(value, path);
            if (v == null) return "";
            if (v is string || v is decimal || v is bool || v is int || v is long || v is double) return Convert.ToString(v, IC);
            throw new FormatException("Expected a scalar source field.");
        }
        /// <summary>
        /// A missing array yields a new empty list so loops over optional arrays simply do nothing.
        /// A present array is returned as the parsed list itself, not a copy.
        /// </summary>
        internal static List<object> List(object value, params string[] path) {
            object v = path.Length == 0 ? value : Node(value, path);
            if (v == null) return new List<object>();
            List<object> list = v as List<object>;
            if (list == null) throw new FormatException("Expected a source array.");
            return list;
        }
        /// <summary>
        /// The size limit counts UTF-8 bytes; 8388608 is 8 × 1024 × 1024. A leading BOM and
        /// whitespace are stripped so the '{' test sees the first real character. An HTML error
        /// page or a top-level array then fails here instead of reading as an empty result.
        /// </summary>
        internal static object Json(string json) {
            if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > 8388608) throw new FormatException("Source JSON is empty or exceeds 8 MiB.");
            string trimmed = json.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            if (!trimmed.StartsWith("{", StringComparison.Ordinal)) throw new FormatException("Expected a source JSON object; HTML/error documents are not empty results.");
            object root = MiniJson.Parse(trimmed);
            if (!(root is Dictionary<string, object>)) throw new FormatException("Expected a source object.");
            return root;
        }
        /// <summary>
        /// Depth rises at both object and array levels, so 32 bounds the combined nesting. Each
        /// scalar's Name is the text after the last dot of its locator. For example
        /// "release.tender.title" gives "title" and "release.tag[0]" gives "tag[0]".
        /// </summary>
        internal static void Fields(OpportunityNotice notice, object value, string path, string language, int depth) {
            if (value == null) return;
            if (depth > 32 || path.Length > 4000) throw new FormatException("Source field nesting exceeds the bounded evidence budget.");
            Dictionary<string, object> obj = value as Dictionary<string, object>;
            if (obj != null) {
                // The nearest enclosing @languageID overrides the inherited language for this
                // object and everything below it. The @languageID entry is also recorded as a
                // field itself.
                string l = Text(obj, "@languageID");
                if (l != "") language = l;
                foreach (KeyValuePair<string, object> entry in obj) Fields(notice, entry.Value, path + "." + entry.Key, language, depth + 1);
                return;
            }
            List<object> list = value as List<object>;
            if (list != null) {
                if (list.Count > 10000) throw new FormatException("Source array exceeds its evidence budget.");
                for (int i = 0; i < list.Count; i++) Fields(notice, list[i], path + "[" + i.ToString(IC) + "]", language, depth + 1);
                return;
            }
            // The count includes fields already on the notice, so the cap applies to the whole
            // record, not to one call.
            if (notice.SourceFields.Count >= 10000) throw new FormatException("Source record exceeds 10000 evidence fields.");
            notice.SourceFields.Add(new OpportunitySourceField { Name = path.Split('.').Last(), Value = Text(value), Language = language, Locator = path });
        }
        /// <summary>
        /// Adds one named field outside the recursive walk, with the name as its locator and no
        /// language.
        /// </summary>
        internal static void Field(OpportunityNotice notice, string name, string value) {
            notice.SourceFields.Add(new OpportunitySourceField { Name = name, Value = value ?? "", Locator = name });
        }
        /// <summary>
        /// NumberStyles.Number accepts signs and thousands separators but not exponents, so
        /// "1,250.50" gives 1250.50. Zero, negative or unparsable values give null, which is why
        /// ValueKind treats zero as unknown.
        /// </summary>
        internal static decimal? Amount(object value) {
            string raw = Text(value);
            decimal d;
            return !decimal.TryParse(raw, NumberStyles.Number, IC, out d) || d <= 0 ? (decimal?)null : d;
        }
        /// <summary>
        /// The pattern demands date, hours and minutes plus an explicit "Z" or ±hh:mm suffix. A
        /// wall-clock value with no zone is therefore never converted to UTC.
        /// </summary>
        internal static bool Instant(string raw, out DateTime utc) {
            utc = DateTime.MinValue;
            if (!Regex.IsMatch(raw ?? "", @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}(?::\d{2}(?:\.\d+)?)?(?:Z|[+-]\d{2}:\d{2})$", RegexOptions.IgnoreCase)) return false;
            DateTimeOffset offset;
            if (!DateTimeOffset.TryParse(raw, IC, DateTimeStyles.None, out offset)) return false;
            utc = offset.UtcDateTime;
            return true;
        }
        /// <summary>
        /// Precision is "instant" for a zoned timestamp, "local-time" for a date and time with no
        /// valid zone, "date" for a bare date, and "" otherwise. Zone keeps the suffix, such as "Z"
        /// or "+02:00", only for instants and is "unknown" in every other case, including an empty
        /// deadline.
        /// </summary>
        internal static void Deadline(OpportunityNotice notice, string raw) {
            notice.DeadlineRaw = raw ?? "";
            DateTime unused;
            bool instant = Instant(notice.DeadlineRaw, out unused);
            notice.DeadlinePrecision = instant ? "instant" : Regex.IsMatch(notice.DeadlineRaw, @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}") ? "local-time" : Regex.IsMatch(notice.DeadlineRaw, @"^\d{4}-\d{2}-\d{2}$") ? "date" : "";
            notice.DeadlineZone = instant ? Regex.Match(notice.DeadlineRaw, @"(?:Z|[+-]\d{2}:\d{2})$", RegexOptions.IgnoreCase).Value : "unknown";
        }
        /// <summary>
        /// Any source other than "uk-fts" receives the South African coverage text.
        /// </summary>
        internal static string Coverage(string source) {
            return source == "uk-fts"
                ? "Find a Tender published notices; new UK-regime notices since 24 February 2025 plus earlier-regime notices; jurisdiction and publication exceptions apply. Not all UK purchasing."
                : "Procurement records shared with South Africa National Treasury; not all entities share data and this is incomplete national coverage.";
        }
        /// <summary>
        /// Notice also calls this to copy the per-source licence, licence link, attribution and
        /// coverage onto each notice.
        /// </summary>
        internal static OpportunityNationalReport Report(string source, string url) {
            bool uk = source == "uk-fts";
            return new OpportunityNationalReport {
                CheckedUtc = DateTime.UtcNow, Coverage = Coverage(source), SourceUrl = url,
                License = uk ? "Open Government Licence v3.0" : "Published PDDL reference; publisher reuse policy requires original source link",
                LicenseUrl = uk ? "https://www.nationalarchives.gov.uk/doc/open-government-licence/version/3/" : "https://data.etenders.gov.za/Home/LearnMore",
                Attribution = uk ? "Cabinet Office / Find a Tender, United Kingdom; original source and retrieval date retained." : "National Treasury, South Africa eTender; original source link retained under its publication policy."
            };
        }
        /// <summary>
        /// A package may hold at most 100 releases. Identity is Id plus NoticeVersion, that is
        /// source:ocid plus release id. Two releases of one process with different release ids are
        /// therefore both kept, and only an exact repeat throws.
        /// </summary>
        internal static OpportunityNationalReport Parse(string json, string source, string url, bool compiledHead) {
            object root = Json(json);
            List<object> releases = Node(root, "releases") as List<object>;
            if (releases == null || releases.Count > 100) throw new FormatException("OCDS package must have a bounded releases array.");
            OpportunityNationalReport report = Report(source, url);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (object release in releases) {
                OpportunityNotice n = Notice(release, root, source, url, compiledHead);
                if (!seen.Add(n.Id + "|" + n.NoticeVersion)) throw new FormatException("Repeated OCDS release identity.");
                report.Notices.Add(n);
            }
            return report;
        }
        /// <summary>
        /// The ocid must be "ocds-" followed by 1 to 200 letters, digits or hyphens. The release id
        /// must be non-blank, at most 500 characters and free of control characters.
        /// </summary>
        internal static OpportunityNotice Notice(object row, object root, string source, string url, bool compiledHead) {
            if (!(row is Dictionary<string, object>)) throw new FormatException("OCDS release is not an object.");
            string ocid = Text(row, "ocid");
            string releaseId = Text(row, "id");
            if (!Regex.IsMatch(ocid, @"^ocds-[A-Za-z0-9-]{1,200}$") || string.IsNullOrWhiteSpace(releaseId) || releaseId.Length > 500 || releaseId.Any(char.IsControl)) throw new FormatException("OCDS release has no valid process/release identity.");
            object tender = Node(row, "tender");
            string title = Text(tender, "title"), desc = Text(tender, "description");
            List<string> tags = List(row, "tag").Select(x => Text(x)).ToList();
            string rawStatus = Text(tender, "status").Trim();
            // Amendment, update and cancellation tags mark a lifecycle-only release. Such a
            // release may lack a title and description and then gets a placeholder title built
            // from its release id.
            bool updateOnly = tags.Any(x => x == "tenderAmendment" || x == "tenderUpdate" || x.EndsWith("Cancellation", StringComparison.Ordinal) || x == "awardUpdate" || x == "contractUpdate");
            if (title == "" && desc == "" && !updateOnly) throw new FormatException("OCDS release has no tender title or description.");
            if (title == "" && desc == "") title = "Source lifecycle update " + releaseId;
            // This report is used only as a source of licence and attribution values.
            OpportunityNationalReport head = Report(source, url);
            // For uk-fts, a release id shaped like digits-dash-four-digits links to the notice
            // page, and any other id falls back to the package endpoint for the ocid.
            // PublicationRaw and UpdatedRaw both take the release date.
            OpportunityNotice n = new OpportunityNotice {
                Id = source + ":" + ocid, SourceId = source, Provider = "NATIONAL", ProcedureId = ocid,
                NoticeIdentifier = source == "uk-fts" ? releaseId : ocid, NoticeVersion = releaseId, NoticeType = string.Join(",", tags.ToArray()),
                Country = source == "uk-fts" ? "GB" : "ZA", Title = title, Description = desc,
                Buyer = Text(row, "buyer", "name"), BuyerId = Text(row, "buyer", "id"), PublicationRaw = Text(row, "date"), UpdatedRaw = Text(row, "date"),
                SourceStatus = rawStatus, SourceLanguage = Text(row, "language"),
                SourceUrl = source == "uk-fts"
                    ? (Regex.IsMatch(releaseId, @"^\d{1,8}-\d{4}$") ? "https://www.find-tender.service.gov.uk/Notice/" + Uri.EscapeDataString(releaseId) : "https://www.find-tender.service.gov.uk/api/1.0/ocdsReleasePackages/" + Uri.EscapeDataString(ocid))
                    : "https://ocds-api.etenders.gov.za/api/OCDSReleases/release/" + Uri.EscapeDataString(ocid),
                RetrievedUtc = DateTime.UtcNow, DetailsComplete = false, SourceLicense = head.License, SourceLicenseUrl = head.LicenseUrl,
                SourceAttribution = head.Attribution, SourceCoverage = head.Coverage,
                QueryCoverage = source == "uk-fts" ? "Exact published release; current process/supersession status not established." : "Publisher compiled record; status field remains authoritative, never inferred from date alone."
            };
            // The whole release is recorded as evidence under the "release" root before typed
            // extraction, and the package-level licence and policy are appended afterwards.
            Fields(n, row, "release", n.SourceLanguage, 0); Field(n, "package.license", Text(root, "license")); Field(n, "package.publicationPolicy", Text(root, "publicationPolicy"));
            n.Value = Amount(Node(tender, "value", "amount")); n.Currency = Text(tender, "value", "currency"); n.ValueKind = "source tender estimate; unknown if zero/missing";
            Deadline(n, Text(tender, "tenderPeriod", "endDate"));
            List<object> lots = List(tender, "lots");
            // The process deadline seeds the list, so a lot deadline that differs from it counts
            // as a conflict just like two differing lot deadlines.
            List<string> lotDeadlines = new List<string>(); if (n.DeadlineRaw != "") lotDeadlines.Add(n.DeadlineRaw);
            foreach (object l in lots) {
                string id = Text(l, "id"); if (id != "" && !n.LotIdentifiers.Contains(id)) n.LotIdentifiers.Add(id);
                string lotRaw = Text(l, "tenderPeriod", "endDate"); if (lotRaw != "") lotDeadlines.Add(lotRaw);
                string lotStatus = Text(l, "status");
                // Any lot status other than empty, "active" or "planned" marks the deadline
                // ambiguous. The conflict check below can then overwrite this note.
                if (lotStatus != "" && lotStatus != "active" && lotStatus != "planned") { n.LotDeadlineAmbiguous = true; n.DeadlineNote = "Individual lot states require review before projecting a process-wide bid opportunity."; }
            }
            // "…T12:00Z" and "…T12:00+00:00" are the same instant and pass. Two different
            // instants, or a mix of a zoned and an unzoned value, make the deadline ambiguous.
            if (lotDeadlines.Count > 1 && !EquivalentDeadlines(lotDeadlines)) { n.LotDeadlineAmbiguous = true; n.DeadlineNote = "Source contains multiple conflicting process/lot deadlines; inspect individual lots."; }
            // Items without an id are skipped. A quantity goes through Amount, so zero or negative
            // quantities become null.
            foreach (object i in List(tender, "items")) { string id = Text(i, "id"); if (id == "") continue; n.Items.Add(new OpportunityItem { Id = id, Description = Text(i, "description"), Quantity = Amount(Node(i, "quantity")), Unit = Text(i, "unit", "name"), SourceUrl = n.SourceUrl, Locator = "release.tender.items[id=" + id + "]" }); }
            AddDocuments(n, List(tender, "documents"));
            // Ids from amendsReleaseID are added without de-duplication, and amendment
            // descriptions are joined with "; ".
            foreach (object a in List(tender, "amendments")) { string ar = Text(a, "amendsReleaseID"); if (ar != "") n.PreviousNoticeIds.Add(ar); string d = Text(a, "description"); if (d != "") n.ChangeReason += (n.ChangeReason == "" ? "" : "; ") + d; }
            // Related-process identifiers are added only if not already present, including ids
            // that came from amendments.
            foreach (object rp in List(row, "relatedProcesses")) { string identifier = Text(rp, "identifier"); if (identifier != "" && !n.PreviousNoticeIds.Contains(identifier)) n.PreviousNoticeIds.Add(identifier); }
            // At most one CPV code is taken: the tender's main classification, and only when its
            // scheme is exactly "CPV".
            string[] cpvs = Text(tender, "classification", "scheme") == "CPV" ? new[] { Text(tender, "classification", "id") } : new string[0];
            foreach (string raw in cpvs) if (raw != "") n.CpvCodes.Add(raw);
            // The checks run in priority order: cancelled, awarded, update, planned, closed, then
            // the active branch, with "review" as the fallback. For example, a cancelled status on
            // a release tagged tenderAmendment still yields "cancelled".
            string g = "review";
            bool cancelled = rawStatus == "cancelled" || rawStatus == "withdrawn" || tags.Any(x => x == "tenderCancellation" || x == "awardCancellation" || x == "contractCancellation");
            // Award evidence can come from the tags or simply from non-empty awards or contracts
            // arrays, even when the tender status says active.
            bool awarded = tags.Any(x => x.StartsWith("award", StringComparison.Ordinal) || x.StartsWith("contract", StringComparison.Ordinal) || x == "implementation" || x == "implementationUpdate") || List(row, "contracts").Count > 0 || List(row, "awards").Count > 0;
            bool amended = tags.Any(x => x == "tenderAmendment" || x == "tenderUpdate" || x == "awardUpdate" || x == "contractUpdate");
            if (cancelled) g = "cancelled";
            else if (awarded) g = "awarded";
            else if (amended) g = "update";
            else if (rawStatus == "planned" || tags.Any(x => x == "planning" || x == "planningUpdate")) g = "planned";
            else if (rawStatus == "complete" || rawStatus == "unsuccessful") g = "closed";
            else if (rawStatus == "active") {
                // An active status alone stays "review". A deadline without a zone, or any failed
                // condition below, never produces "open" or "closed".
                DateTime deadlineUtc;
                // Exact process identity plus complete publisher snapshot and future deadline is required
                // when an immutable OCDS release omits its process/lot state. A release-scoped date-bounded
                // source cannot prove that a deadline is the current process head.
                if (compiledHead && tags.Contains("compiled") && !n.LotDeadlineAmbiguous) {
                    // For za-etender, an active tender whose method is not an explicit bid
                    // invitation keeps the "review" state.
                    if (source == "za-etender" && !SouthAfricaBidInvitation(Text(tender, "procurementMethodDetails"))) {
                        // A tender/request for information or unknown source method is not silently a bid feed.
                    } else if (Instant(n.DeadlineRaw, out deadlineUtc)) {
                        // The deadline is compared with the current clock, so the same release can
                        // parse as "open" now and as "closed" later.
                        g = deadlineUtc > DateTime.UtcNow ? "open" : "closed";
                    }
                }
            }
            n.LifecycleState = g;
            // Stage maps open to "tender", planned to "planning" and awarded to "award", and
            // otherwise repeats the state.
            n.Stage = g == "open" ? "tender" : g == "planned" ? "planning" : g == "awarded" ? "award" : g;
            // Ambiguous lot deadlines flag review even when the state is cancelled, awarded or
            // closed.
            n.Cancelled = cancelled; n.ProcedureTerminated = cancelled; n.FeedOpen = g == "open"; n.LifecycleNeedsReview = g == "review" || g == "update" || n.LotDeadlineAmbiguous;
            n.StatusReason = n.FeedOpen
                ? "Publisher compiled record explicitly has active tender status and an exact future receipt deadline."
                : "Source state: " + (rawStatus == "" ? "missing" : rawStatus) + "; tags: " + n.NoticeType + ". Current bid acceptance is not established by contract status, dates or an immutable release alone.";
            // This sentence is appended for every active za-etender release whose method is not a
            // recognised invitation, whatever state was derived.
            if (source == "za-etender" && rawStatus == "active" && !SouthAfricaBidInvitation(Text(tender, "procurementMethodDetails"))) n.StatusReason += " Source procurement method is not an explicit verified bid invitation; requests for information and unknown methods require review.";
            n.DetailNote = "Official JSON evidence and original document links only; full tender documents and eligibility remain unreviewed.";
            return n;
        }
        /// <summary>
        /// Runs of whitespace collapse to one space and the whole string must match. "Request for
        /// Quotation (RFQ)" and "Tender" qualify, while "Request for Information", an empty string
        /// or null do not.
        /// </summary>
        static bool SouthAfricaBidInvitation(string method) {
            string m = Regex.Replace((method ?? "").Trim(), @"\s+", " ");
            return Regex.IsMatch(m, @"^(?:Request for (?:Quotations?|Proposals?|Bids?|Tenders?)|Invitation to (?:Bid|Tender)|RFQ|RFP|RFB|RFT|Tender)(?:\s*\((?:RFQ|RFP|RFB|RFT)\))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        /// <summary>
        /// Identical strings count as equivalent even when they are not instants, such as repeated
        /// bare dates, and an empty list is also equivalent. Otherwise every entry must be a zoned
        /// instant equal to the first entry.
        /// </summary>
        internal static bool EquivalentDeadlines(List<string> raw) {
            if (raw.Distinct(StringComparer.Ordinal).Count() <= 1) return true;
            DateTime first;
            if (!Instant(raw[0], out first)) return false;
            foreach (string value in raw.Skip(1)) { DateTime other; if (!Instant(value, out other) || other != first) return false; }
            return true;
        }
        /// <summary>
        /// Entries without a url are skipped. A url that is not absolute, is not http or https, or
        /// carries user info is kept only as an "untrusted-document-url" evidence field and never
        /// becomes a document link.
        /// </summary>
        internal static void AddDocuments(OpportunityNotice n, List<object> documents) {
            foreach (object d in documents) {
                string url = Text(d, "url"); if (url == "") continue;
                Uri u;
                if (!Uri.TryCreate(url, UriKind.Absolute, out u) || (u.Scheme != "https" && u.Scheme != "http") || u.UserInfo != "") { Field(n, "untrusted-document-url", url); continue; }
                n.Documents.Add(new OpportunityDocument { Id = Text(d, "id"), Url = url, Title = Text(d, "title"), Type = Text(d, "documentType"), Locator = "release.tender.documents", Note = "Publisher link; document content not fetched or verified." });
            }
        }
        /// <summary>
        /// Throws ArgumentException unless the notice came from Notice for this same source:
        /// provider NATIONAL, a matching source id, an ocid-shaped ProcedureId and an Id equal to
        /// source:ProcedureId.
        /// </summary>
        internal static void RequireNotice(OpportunityNotice n, string source) {
            if (n == null || n.Provider != "NATIONAL" || n.SourceId != source || !Regex.IsMatch(n.ProcedureId ?? "", @"^ocds-[A-Za-z0-9-]{1,200}$") || n.Id != source + ":" + n.ProcedureId) throw new ArgumentException("Notice does not match this official source/process identity.");
        }
        /// <summary>
        /// The next link must be https on port 443, with the same host and path as the current one
        /// and no user info or fragment. Its query must equal the current one except for the
        /// cursor. A uk-fts cursor is an opaque token of up to 400 characters. A za-etender
        /// PageNumber must be exactly one more than the current one, so 3 to 4 passes and 3 to 5
        /// fails. The current URL must also carry a PageNumber.
        /// </summary>
        internal static bool ValidNext(string initial, string next, string source) {
            Uri a, b;
            if (!Uri.TryCreate(initial, UriKind.Absolute, out a) || !Uri.TryCreate(next, UriKind.Absolute, out b) || b.Scheme != "https" || b.DnsSafeHost != a.DnsSafeHost || b.Port != 443 || b.UserInfo != "" || b.Fragment != "" || b.AbsolutePath != a.AbsolutePath) return false;
            Dictionary<string, string> q0 = Query(a.Query), q1 = Query(b.Query);
            string cursor = source == "uk-fts" ? "cursor" : "PageNumber";
            if (!q1.ContainsKey(cursor) || q1[cursor] == "" || q1.Count > q0.Count + 1) return false;
            foreach (KeyValuePair<string, string> pair in q0) if (pair.Key != cursor && (!q1.ContainsKey(pair.Key) || q1[pair.Key] != pair.Value)) return false;
            foreach (KeyValuePair<string, string> pair in q1) if (pair.Key != cursor && !q0.ContainsKey(pair.Key)) return false;
            if (source == "uk-fts") return Regex.IsMatch(q1[cursor], @"^[A-Za-z0-9+/=_-]{1,400}$");
            int n0, n1;
            return q0.ContainsKey(cursor) && int.TryParse(q0[cursor], NumberStyles.None, IC, out n0) && int.TryParse(q1[cursor], NumberStyles.None, IC, out n1) && n1 == n0 + 1;
        }
        /// <summary>
        /// Keys and values are percent-decoded, but "+" is left as is. A repeated key throws
        /// FormatException, which Search treats like any other page failure.
        /// </summary>
        static Dictionary<string, string> Query(string query) {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string part in query.TrimStart('?').Split('&')) {
                if (part == "") continue;
                int i = part.IndexOf('=');
                string k = Uri.UnescapeDataString(i < 0 ? part : part.Substring(0, i));
                string v = Uri.UnescapeDataString(i < 0 ? "" : part.Substring(i + 1));
                if (result.ContainsKey(k)) throw new FormatException("Repeated source cursor query parameter.");
                result.Add(k, v);
            }
            return result;
        }
        /// <summary>
        /// The get delegate receives the URL and the cancel check, and cancellation is checked
        /// before each page, after each fetch and at the end. Visited URLs and release identities
        /// are tracked across pages to detect loops and repeats. Only za-etender pages are parsed
        /// with compiledHead enabled.
        /// </summary>
        internal static OpportunityNationalReport Search(OpportunityNationalQuery q, string source, string initial, Func<string, Func<bool>, string> get, Func<bool> cancel, Action<string> progress) {
            OpportunityNationalReport r = Report(source, initial);
            string url = initial;
            HashSet<string> cursors = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> releases = new HashSet<string>(StringComparer.Ordinal);
            // This window description replaces the QueryCoverage of every notice returned by the
            // search.
            string coverage = (source == "uk-fts" ? "Bounded last-updated window; immutable releases do not resolve current process heads." : "Bounded release-date window; publisher compiled records can omit tender status.") + " Requested " + q.From.ToString("yyyy-MM-dd", IC) + " through " + q.To.ToString("yyyy-MM-dd", IC) + "; at most " + q.MaxPages + " pages x " + q.PageSize + ".";
            if (!string.IsNullOrWhiteSpace(q.Keywords)) r.Warnings.Add("This source has no verified server keyword parameter. Matching applies only to inspected evidence.");
            for (int page = 1; page <= q.MaxPages; page++) {
                OpportunityNationalQuery.Check(cancel);
                // Revisiting a URL ends paging with a partial result instead of looping.
                if (!cursors.Add(url)) { r.Limited = true; r.Warnings.Add("Repeated source cursor; remaining coverage unknown."); break; }
                try {
                    if (progress != null) progress(source + ": reading page " + page + " of at most " + q.MaxPages + ".");
                    r.Requests++;
                    string body = get(url, cancel);
                    OpportunityNationalQuery.Check(cancel);
                    // The body is parsed here to read links.next, and Parse parses it again to
                    // build the notices.
                    object root = Json(body);
                    OpportunityNationalReport got = Parse(body, source, url, source == "za-etender");
                    if (got.Notices.Count > q.PageSize) throw new FormatException("Source exceeded requested page size.");
                    // A release seen on an earlier page throws. After the first page, the catch
                    // below turns that into a partial result.
                    foreach (OpportunityNotice n in got.Notices) if (!releases.Add(n.Id + "|" + n.NoticeVersion)) throw new FormatException("Source repeated an inspected release page.");
                    r.PagesRead++;
                    foreach (OpportunityNotice n in got.Notices) { n.QueryCoverage = coverage; r.Notices.Add(n); }
                    string next = Text(root, "links", "next");
                    if (next == "") break;
                    // A page with no releases but a next link is treated as a malformed response.
                    if (got.Notices.Count == 0) throw new FormatException("Empty source page unexpectedly advertises more records.");
                    if (!ValidNext(url, next, source)) { r.Limited = true; r.Warnings.Add("Unverified source continuation URL rejected; remaining coverage unknown."); break; }
                    // Stopping at MaxPages while a next link exists marks the coverage as partial.
                    if (page == q.MaxPages) { r.Limited = true; break; }
                    url = next;
                } catch (OperationCanceledException) { throw; }
                  catch (Exception ex) when (ex is IOException || ex is System.Net.WebException || ex is FormatException) { if (r.PagesRead == 0) throw; r.Limited = true; r.Warnings.Add("Later source page failed: " + ex.Message); break; }
            }
            OpportunityNationalQuery.Check(cancel);
            // The summary reports the notice and page counts, flags partial coverage, and appends
            // both the query window and the source coverage text.
            r.Summary = source + ": " + r.Notices.Count + " source releases in " + r.PagesRead + " inspected pages. " + (r.Limited ? "PARTIAL coverage. " : "Requested window inspected. ") + coverage + " " + r.Coverage + " Status and document requirements need independent review.";
            return r;
        }
    }
}
