/*
 * Searches Ecuador's public procurement OCDS API by keyword within one year, then fetches each
 * listed process's full record before filtering and reporting it. Search walks result pages,
 * checks each page envelope, rejects repeated OCIDs and stops within a budget of 20 requests
 * shared by page and record fetches. ParseRecord merges the compiled release into a matching full
 * release when their zoned dates and contents agree, then hands the release list to the shared
 * OCDS adapter. Refresh reuses the same record fetch for a single notice, and every HTTP call goes
 * through the injected fetch delegate with the cancellation callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor
{
    // ECUADOR SOURCE: complete live OCDS search → exact-record hydration → shared adapter
    public sealed class OpportunityEcuadorSource : IOpportunityNationalSource
    {
        const string Base = "https://datosabiertos.compraspublicas.gob.ec/PLATAFORMA/api/";
        /// <summary>
        /// Takes a URL and the cancellation callback and returns the response text; every network
        /// call in this class goes through it.
        /// </summary>
        readonly Func<string, Func<bool>, string> get;
        public string Id { get { return "ec-sercop"; } }
        public string Name { get { return "Ecuador SERCOP OCDS"; } }
        public string Country { get { return "EC"; } }
        public OpportunityEcuadorSource()
            : this(OpportunityNationalHttp.GetText) { }
        /// <summary>
        /// Rejecting null here lets every later fetch call the delegate without a check.
        /// </summary>
        internal OpportunityEcuadorSource(Func<string, Func<bool>, string> fetch)
        {
            if (fetch == null) throw new ArgumentNullException("fetch");
            get = fetch;
        }
        public OpportunityNationalReport Search(OpportunityNationalQuery q, Func<bool> cancel, Action<string> progress)
        {
            OpportunityNationalQuery.Validate(q, Id);
            // The null coalesce makes a missing keyword fail with this message, and trimming makes
            // whitespace-only or two-letter keywords fail too.
            if ((q.Keywords ?? "").Trim().Length < 3)
                throw new ArgumentException("SERCOP requires a keyword of at least three characters.");
            // The source year and the publication-date interval must name the same year.
            if (q.From.Year != q.To.Year || q.From.Year < 2015 || q.To.Year > DateTime.UtcNow.Year)
                throw new ArgumentException("SERCOP queries must stay within one source year from 2015 through the current year.");
            var r = OpportunityAmericasData.Report(Id, Base + "search_ocds");
            // Collects OCIDs across all pages; a second sighting throws instead of being skipped.
            var ids = new HashSet<string>();
            // Set only when the last page is reached or the result is empty; otherwise the report
            // is marked limited at the end.
            bool complete = false;
            for (int page = 1; page <= q.MaxPages; page++)
            {
                OpportunityNationalQuery.Check(cancel);
                // Page and record fetches both increment Requests, so this shared check keeps a
                // run at 20 calls or fewer.
                if (r.Requests >= 20) { r.Limited = true; break; }
                string u = Base + "search_ocds?year=" + q.From.Year
                    + "&search=" + Uri.EscapeDataString(q.Keywords.Trim())
                    + "&page=" + page;
                if (progress != null) progress(Name + ": page " + page);
                try
                {
                    r.Requests++;
                    object root = OpportunityAmericasData.Json(get(u, cancel));
                    OpportunityNationalQuery.Check(cancel);
                    int current = Number(root, "page"), pages = Number(root, "pages"), total = Number(root, "total");
                    var data = OpportunityAmericasData.Array(MiniJson.Node(root, "data"), "SERCOP search data");
                    // Rejects envelopes that disagree with the request, e.g. asking for page 3 and
                    // receiving page 3 with pages = 2 and rows present, or rows missing while
                    // total is positive.
                    if (current != page || pages < 0 || total < 0 || data.Count > 1000
                        || (data.Count == 0 && total > 0) || (data.Count > 0 && pages < page))
                        throw new FormatException("Inconsistent SERCOP pagination envelope.");
                    r.PagesRead++;
                    foreach (var row in data)
                    {
                        OpportunityNationalQuery.Check(cancel);
                        string ocid = MiniJson.Str(row, "ocid");
                        ValidateOcid(ocid);
                        if (!ids.Add(ocid))
                            throw new FormatException("Repeated SERCOP process/page identity.");
                        // The notice cap counts only notices that passed the filter, so
                        // non-matching records still use up requests; e.g. MaxPages 2 and PageSize
                        // 50 allow 100 kept notices.
                        if (r.Notices.Count >= q.MaxPages * q.PageSize || r.Requests >= 20)
                        { r.Limited = true; break; }
                        r.Requests++;
                        var n = ReadRecord(ocid, cancel);
                        // Filtering happens after hydration because the search row alone carries
                        // no current status or deadline.
                        if (OpportunityAmericasFilter.Match(n, q)) r.Notices.Add(n);
                    }
                    // A page number at or beyond the reported page count, or a zero total, means
                    // every page was read.
                    if (page >= pages || total == 0) { complete = true; break; }
                    if (r.Limited) break;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Cancellation is rethrown by the catch above. A source failure on page 2 or
                    // later becomes a warning and a limited report, while a failure on page 1 or
                    // any other error propagates.
                    if (!OpportunityAmericasData.SourceFailure(ex) || page == 1) throw;
                    r.Limited = true;
                    r.Warnings.Add("SERCOP record/page could not be verified: " + ex.Message);
                    break;
                }
            }
            // A loop that ended by MaxPages, the budget or a break without reaching the last page
            // leaves the report limited.
            r.Limited |= !complete;
            OpportunityAmericasData.Finish(r, "Keyword search of one source year, with exact OCDS records hydrated before "
                + "lifecycle classification. Search results alone contain no current bid status/deadline. At most 20 requests "
                + "and the selected row/page window; publication dates filtered locally. API availability is independently checked "
                + "on each run; no cached success is substituted for a failed live response.");
            return r;
        }
        static int Number(object root, string key)
        {
            int n;
            // NumberStyles.None accepts digits only, so a sign, surrounding spaces or separators
            // make the value invalid and throw.
            if (!int.TryParse(MiniJson.Str(root, key), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out n))
                throw new FormatException("Missing/invalid SERCOP " + key + ".");
            return n;
        }
        static void ValidateOcid(string id)
        {
            // An OCID must be non-empty, at most 240 characters, start with the fixed prefix and
            // use only letters, digits, underscore, dot or hyphen; it is checked again before use
            // in a URL.
            if (string.IsNullOrEmpty(id) || id.Length > 240
                || !Regex.IsMatch(id, "^ocds-5wno2w-[A-Za-z0-9_.\\-]+$"))
                throw new FormatException("Invalid SERCOP OCID.");
        }
        OpportunityNotice ReadRecord(string ocid, Func<bool> cancel)
        {
            ValidateOcid(ocid);
            OpportunityNationalQuery.Check(cancel);
            var n = ParseRecord(get(Base + "record?ocid=" + Uri.EscapeDataString(ocid), cancel));
            OpportunityNationalQuery.Check(cancel);
            // Guards against the endpoint answering with a different process than the one
            // requested.
            if (n.ProcedureId != ocid) throw new FormatException("SERCOP exact-record identity changed.");
            return n;
        }
        public OpportunityNotice Refresh(OpportunityNotice n, Func<bool> cancel)
        {
            // Only notices produced by this source can be refreshed; its ProcedureId is the OCID
            // that gets re-fetched.
            if (n == null || n.SourceId != Id) throw new ArgumentException("Wrong SERCOP source.");
            return ReadRecord(n.ProcedureId, cancel);
        }
        public static OpportunityNotice ParseRecord(string json)
        {
            object root = OpportunityAmericasData.Json(json);
            var records = OpportunityAmericasData.Array(MiniJson.Node(root, "records"), "SERCOP records");
            // An exact-record lookup must yield exactly one record; zero or several are treated as
            // malformed.
            if (records.Count != 1) throw new FormatException("SERCOP exact-record envelope must contain one record.");
            string ocid = MiniJson.Str(records[0], "ocid"); ValidateOcid(ocid);
            object compiled = MiniJson.Node(records[0], "compiledRelease");
            object releasesRaw = MiniJson.Node(records[0], "releases");
            // A record without a releases array starts from an empty list, so the compiled release
            // alone may carry the notice.
            List<object> releases = releasesRaw == null
                ? new List<object>() : new List<object>(OpportunityAmericasData.Array(releasesRaw, "SERCOP full releases"));
            if (compiled != null)
            {
                // The compiled release replaces, merged, the first full release with the same
                // zoned instant, no tenderCancellation tag on either and no conflicting values;
                // without such a match it is added at the front as its own release.
                int i = releases.FindIndex(x => SameTime(compiled, x) && !CancellationTag(compiled) && !CancellationTag(x) && Compatible(compiled, x, true));
                if (i >= 0) releases[i] = OpportunityAmericasData.Merge(compiled, releases[i]);
                else releases.Insert(0, compiled);
            }
            // Every release must carry the record's OCID, an id and a date; an entry lacking these
            // cannot be resolved and fails the whole record.
            if (releases.Count == 0 || releases.Any(x => MiniJson.Str(x, "ocid") != ocid
                || MiniJson.Str(x, "id") == "" || MiniJson.Str(x, "date") == ""))
                throw new FormatException("SERCOP record includes unresolved external release references.");
            var n = OpportunityAmericasData.Ocds(releases, "ec-sercop", "EC", true);
            if (n.ProcedureId != ocid) throw new FormatException("SERCOP record/release identity mismatch.");
            n.SourceUrl = "https://datosabiertos.compraspublicas.gob.ec/PLATAFORMA/api/record?ocid=" + Uri.EscapeDataString(ocid);
            string license = MiniJson.Str(root, "license");
            // The licence is recorded even when empty, so the notice shows what the package
            // declared.
            n.SourceFields.Add(new OpportunitySourceField { Name = "license", Value = license, Locator = "record package licence" });
            if (compiled != null)
            {
                foreach (var key in new[] { "id", "date" })
                    n.SourceFields.Add(new OpportunitySourceField { Name = "compiled." + key, Value = MiniJson.Str(compiled, key), Locator = "record.compiledRelease." + key });
                n.SourceFields.Add(new OpportunitySourceField { Name = "compiled.tender.status", Value = MiniJson.Str(compiled, "tender", "status"), Locator = "record.compiledRelease.tender.status" });
                n.SourceFields.Add(new OpportunitySourceField { Name = "compiled.tenderPeriod.endDate", Value = MiniJson.Str(compiled, "tender", "tenderPeriod", "endDate"), Locator = "record.compiledRelease.tender.tenderPeriod.endDate" });
            }
            // An empty licence gets a placeholder text and no URL; otherwise the licence string
            // itself is used as the licence URL.
            if (license == "") { n.SourceLicense = "Publisher record licence unverified"; n.SourceLicenseUrl = ""; }
            else n.SourceLicenseUrl = license;
            return n;
        }
        static bool SameTime(object a, object b)
        {
            // E.g. 2024-05-01T10:00:00-05:00 and 2024-05-01T15:00:00Z are the same instant and
            // match, while 2024-05-01T10:00:00 without an offset never matches anything.
            string ta = MiniJson.Str(a, "date"), tb = MiniJson.Str(b, "date");
            DateTimeOffset da, db;
            // Only ZONED/UTC instants identify the same release.
            return OpportunityAmericasData.Zone(ta) != "unknown"
                && OpportunityAmericasData.Zone(tb) != "unknown"
                && DateTimeOffset.TryParse(ta, CultureInfo.InvariantCulture, DateTimeStyles.None, out da)
                && DateTimeOffset.TryParse(tb, CultureInfo.InvariantCulture, DateTimeStyles.None, out db)
                && da == db;
        }
        static bool CancellationTag(object release)
        {
            // A missing or non-list tag counts as having no tags.
            return (MiniJson.Node(release, "tag") as List<object> ?? new List<object>()).Any(
                x => Convert.ToString(x, System.Globalization.CultureInfo.InvariantCulture) == "tenderCancellation");
        }
        // Identity/time are only ambiguity guards. Each non-root value must agree in
        // both directions; unique provenance is unioned by OpportunityAmericasData.Merge.
        static bool Compatible(object left, object right, bool root)
        {
            // For objects only keys present on both sides are compared, so a key on one side alone
            // never conflicts; at the root, id, date and tag are skipped because SameTime and
            // CancellationTag already decide on them.
            var a = left as Dictionary<string, object>;
            var b = right as Dictionary<string, object>;
            if (a != null && b != null)
            {
                foreach (var pair in b)
                {
                    if (root && (pair.Key == "id" || pair.Key == "date" || pair.Key == "tag")) continue;
                    object other; if (a.TryGetValue(pair.Key, out other) && !Compatible(other, pair.Value, false)) return false;
                }
                return true;
            }
            var la = left as List<object>; var lb = right as List<object>;
            if (la != null && lb != null)
            {
                // An empty list against a non-empty one is a conflict.
                if (la.Count == 0 != (lb.Count == 0)) return false;
                // When every item on both sides has an id, items are paired by id and items
                // without a partner are ignored.
                if (la.All(x => MiniJson.Str(x, "id") != "") && lb.All(x => MiniJson.Str(x, "id") != ""))
                {
                    foreach (var item in lb)
                    {
                        // Explicit identities may safely be a subset/divergent summary.
                        string id = MiniJson.Str(item, "id");
                        var other = la.FirstOrDefault(x => MiniJson.Str(x, "id") == id);
                        if (other != null && !Compatible(other, item, false)) return false;
                    }
                    return true;
                }
                // Without full ids, lists must have the same length and agree position by
                // position.
                if (la.Count != lb.Count) return false;
                return !la.Where((x, i) => !Compatible(x, lb[i], false)).Any();
            }
            // Scalars compare by value and type through Equals, so a string and a number with the
            // same digits differ.
            return Equals(left, right);
        }
    }
}
