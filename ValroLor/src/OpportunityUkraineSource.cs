/*
 * Pulls recent tender records from Ukraine's Prozorro public procurement API and turns them into
 * OpportunityNotice objects under a fixed request budget. Search walks the newest-first
 * modification feed, validates every page cursor, fetches the full JSON for each listed tender,
 * and filters the results locally by modification date, country and keyword. Refresh fetches one
 * tender again by the identifier Search stored in the notice. Both paths go through Parse, which
 * maps publisher status, cancellations and lots onto the notice's stage and lifecycle fields.
 * EasternTenderData holds the shared JSON access, date, deadline, link and filter helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValroLor {
    /// <summary>
    /// National source whose Search and Refresh share one injected transport and the same Parse
    /// logic; it keeps no state between calls except that transport.
    /// </summary>
    public sealed class OpportunityUkraineSource : IOpportunityNationalSource {
        private const string Base = "https://public.api.openprocurement.org/api/2.5/tenders";
        private const string Coverage = "Public procurement records published through Ukraine's Prozorro public API; recent modification feed, including closed procedures and reports. Supplemental national coverage to TED; never all purchasing in Ukraine.";
        /// <summary>
        /// Transport that takes a URL and a cancellation predicate and returns the response text;
        /// all network access in this class goes through it.
        /// </summary>
        private readonly Func<string, Func<bool>, string> get;
        public string Id { get { return "ua-prozorro"; } }
        public string Name { get { return "Ukraine — Prozorro"; } }
        public string Country { get { return "UA"; } }
        public OpportunityUkraineSource() : this(OpportunityNationalHttp.GetText) { }
        /// <summary>
        /// The internal constructor lets another transport be supplied; the public one uses
        /// OpportunityNationalHttp.GetText.
        /// </summary>
        internal OpportunityUkraineSource(Func<string, Func<bool>, string> transport) {
            if (transport == null) throw new ArgumentNullException("transport");
            get = transport;
        }
        private OpportunityNationalReport Report() { return EasternTenderData.Report(Base, Coverage, "Prozorro public open data — attribution to source required", "https://prozorro.gov.ua/openprocurement", "Source: Prozorro public procurement open data, Ukraine. Original public information may be reused with attribution to its source."); }
        /// <summary>
        /// Accepts exactly 32 lowercase hex characters; null is checked as an empty string, so it
        /// throws rather than passing null on.
        /// </summary>
        private static string GuidId(string value) { if (!System.Text.RegularExpressions.Regex.IsMatch(value ?? "", @"^[a-f0-9]{32}$")) throw new FormatException("Prozorro tender identity is missing or invalid."); return value; }
        /// <summary>
        /// Throws unless a feed cursor stays on the approved host, port and path, and keeps the
        /// same page size and newest-first order that Search asked for.
        /// </summary>
        private static void Cursor(string url, int expectedLimit){
            Uri cursor; if(!Uri.TryCreate(url, UriKind.Absolute, out cursor) || cursor.Scheme!="https" || cursor.Host!="public.api.openprocurement.org" || cursor.Port!=443 || cursor.UserInfo!="" || cursor.Fragment!="" || cursor.AbsolutePath!="/api/2.5/tenders" || url.Length>2048 || url.Any(char.IsControl)) throw new FormatException("Prozorro returned an unapproved feed cursor.");
            HashSet<string> names=new HashSet<string>();
            // A URL with no query yields one empty pair, which fails the check below, so every
            // cursor must carry a query.
            foreach(string pair in cursor.Query.TrimStart('?').Split('&')){
                // at < 1 rejects both a pair with no '=' and a pair with an empty name.
                int at=pair.IndexOf('='); if(at<1) throw new FormatException("Malformed Prozorro cursor.");
                string name=Uri.UnescapeDataString(pair.Substring(0,at)), raw=Uri.UnescapeDataString(pair.Substring(at+1));
                // Each name may appear only once and must be limit, descending or offset; any
                // other parameter could widen the request.
                if(!names.Add(name) || new[]{"limit","descending","offset"}.Contains(name) == false || raw.Any(char.IsControl)) throw new FormatException("Unapproved Prozorro cursor parameter.");
                // NumberStyles.None allows digits only, with no sign or spaces; the limit must
                // also equal expectedLimit, so a server cursor cannot change the page size between
                // pages.
                int limit; if(name=="limit" && (!int.TryParse(raw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out limit) || limit<1 || limit>6 || limit!=expectedLimit)) throw new FormatException("Prozorro cursor expands or changes the bounded feed scope.");
                if(name=="descending" && raw!="1") throw new FormatException("Prozorro cursor expands or changes the bounded feed scope.");
                // The offset is opaque: a leading digit followed by up to 180 digits, lowercase
                // hex letters or dots.
                if(name=="offset" && !System.Text.RegularExpressions.Regex.IsMatch(raw, @"^[0-9][0-9a-f.]{0,180}$")) throw new FormatException("Prozorro cursor expands or changes the bounded feed scope.");
            }
            // Offset is optional, but limit and descending=1 are always required.
            if(!names.Contains("limit") || !names.Contains("descending")) throw new FormatException("Prozorro cursor omits the bounded descending query.");
        }
        /// <summary>
        /// Reads at most two feed pages and six full tender records, whatever the query asks;
        /// Limited is set whenever unread data may remain.
        /// </summary>
        public OpportunityNationalReport Search(OpportunityNationalQuery query, Func<bool> cancelled, Action<string> progress) {
            OpportunityNationalQuery.Validate(query, Id); OpportunityNationalQuery.Check(cancelled);
            var report=Report(); HashSet<string> seenCursor=new HashSet<string>(StringComparer.Ordinal), seenIds=new HashSet<string>(StringComparer.Ordinal);
            // Example: PageSize 20 and MaxPages 5 give size 6 and at most two pages. A first page
            // of six ids uses all six detail fetches, so the second page is never requested. A
            // PageSize below 1 gives a limit the cursor check rejects.
            int size=Math.Min(query.PageSize,6), details=0;
            string next=Base+"?limit="+size+"&descending=1";
            for(int page=0; page<Math.Min(query.MaxPages,2) && next!=""; page++){
                Cursor(next,size);
                // Guards against a feed that loops back to a page already read; the next_page
                // check below catches the same case before moving on.
                if(!seenCursor.Add(next)) throw new FormatException("Prozorro repeated a feed cursor.");
                OpportunityNationalQuery.Check(cancelled); if(progress!=null) progress("Prozorro: recent modification page "+(page+1)+"; at most six full tender records.");
                report.Requests++; var feed=EasternTenderData.Json(get(next,cancelled));
                OpportunityNationalQuery.Check(cancelled);
                // The data array is required, so a missing field throws instead of reading as an
                // empty page.
                var data=EasternTenderData.Array(feed,"data",true); if(data.Count>size) throw new FormatException("Prozorro exceeded its requested feed size."); report.PagesRead++;
                string nextRaw=EasternTenderData.Str(feed,"next_page","uri"); if(nextRaw!="") Cursor(nextRaw,size); if(nextRaw!="" && seenCursor.Contains(nextRaw)) throw new FormatException("Prozorro repeated a feed cursor.");
                foreach(var value in data){
                    // Every listed id is validated and checked for duplicates before the detail
                    // budget is tested.
                    string id=GuidId(EasternTenderData.Str(value,"id")); if(!seenIds.Add(id)) throw new FormatException("Prozorro repeated a tender identity inside the inspected feed.");
                    // The seventh id on a page ends the page without a fetch and marks the report
                    // partial.
                    if(details>=6){ report.Limited=true; break; }
                    // Requests counts detail fetches as well as feed pages; cancellation is
                    // checked on both sides of each fetch.
                    OpportunityNationalQuery.Check(cancelled); report.Requests++; var n=Parse(get(Base+"/"+id,cancelled),id); details++; OpportunityNationalQuery.Check(cancelled);
                    // The date and keyword filters run only after the full record has been
                    // fetched, so records that fail them still use the detail budget.
                    if(EasternTenderData.Within(n.UpdatedRaw,query) && EasternTenderData.Matches(n,query,"Ukraine","UA")) report.Notices.Add(n);
                }
                // An empty page ends the walk even when next_page is present, and leaves Limited
                // as it was.
                if(data.Count==0){ next=""; break; }
                next=nextRaw;
                // Stops early when the detail budget is spent but the feed still offers a cursor.
                if(details>=6 && next!=""){ report.Limited=true; break; }
            }
            // A cursor left over after the page cap also counts as partial.
            report.Limited = report.Limited || next!="";
            report.Summary="Prozorro: "+report.PagesRead+" modification-feed pages; "+details+" full records inspected. Dates filter source modification time locally; country/keyword filters apply only to inspected records. No server keyword, publication-range or nationwide completeness claim. "+(report.Limited?"PARTIAL: cursor or six-detail/two-page budget remains.":"Inspected bounded feed window ended.");
            return report;
        }
        /// <summary>
        /// Refetches one tender whose notice id has the form "ua-prozorro:" followed by the 32-hex
        /// tender id that Parse builds.
        /// </summary>
        public OpportunityNotice Refresh(OpportunityNotice notice, Func<bool> cancelled) {
            if(notice==null || notice.SourceId!=Id || !notice.Id.StartsWith(Id+":",StringComparison.Ordinal)) throw new ArgumentException("Select a Prozorro source record.");
            string tenderId=GuidId(notice.Id.Substring(Id.Length+1));
            // RetainClosure keeps an earlier cancellation on the new notice, even if the fresh
            // data no longer shows it.
            OpportunityNationalQuery.Check(cancelled); var fresh=Parse(get(Base+"/"+tenderId,cancelled),tenderId); OpportunityNationalQuery.Check(cancelled); EasternTenderData.RetainClosure(notice,fresh); return fresh;
        }
        /// <summary>
        /// Builds a notice from one detail response and throws when the returned id differs from
        /// the requested one, or when the title is empty.
        /// </summary>
        private OpportunityNotice Parse(string json, string expected) {
            object root=MiniJson.Node(EasternTenderData.Json(json),"data"); if(!(root is Dictionary<string,object>)) throw new FormatException("Prozorro detail must contain one data object.");
            string id=GuidId(EasternTenderData.Str(root,"id")); if(id!=expected) throw new FormatException("Prozorro detail identity differs from the requested tender.");
            string title=EasternTenderData.Str(root,"title"); if(title=="") throw new FormatException("Prozorro tender title is missing.");
            var report=Report(); string status=EasternTenderData.Str(root,"status"), deadline=EasternTenderData.Str(root,"tenderPeriod","endDate"), method=EasternTenderData.Str(root,"procurementMethodType");
            var n=new OpportunityNotice{Id=Id+":"+id,SourceId=Id,Provider="NATIONAL",SourceUrl="https://prozorro.gov.ua/tender/"+EasternTenderData.Str(root,"tenderID"),Title=title,Description=EasternTenderData.Str(root,"description"),Buyer=EasternTenderData.Str(root,"procuringEntity","name"),BuyerId=EasternTenderData.Str(root,"procuringEntity","identifier","id"),Country="UA",ProcedureId=id,NoticeIdentifier=EasternTenderData.Str(root,"tenderID"),NoticeVersion=EasternTenderData.Str(root,"dateModified"),PublicationRaw=EasternTenderData.Str(root,"dateCreated"),UpdatedRaw=EasternTenderData.Str(root,"dateModified"),DeadlineRaw=deadline,SourceStatus=status,NoticeType=method,Stage="review",LifecycleState="review",RetrievedUtc=DateTime.UtcNow,DetailsComplete=false,DetailNote="Public full tender JSON inspected; linked documents and complete eligibility requirements remain unreviewed.",SourceLanguage="uk"};
            // When tenderID does not match the expected public identifier pattern, the source link
            // falls back to the API detail URL and the notice is flagged for review.
            if(!System.Text.RegularExpressions.Regex.IsMatch(n.NoticeIdentifier,"^UA-[0-9]{4}-[0-9]{2}-[0-9]{2}-[0-9]{6}-[a-z]$")){ n.SourceUrl=Base+"/"+id; n.LifecycleNeedsReview=true; }
            EasternTenderData.Metadata(n,report); EasternTenderData.Deadline(n,deadline);
            // Status is mapped first; the cancellations and lots below can then override it. Only
            // active.tendering takes its lifecycle from the deadline, through OpenDeadline.
            if(status=="cancelled"){ n.Stage="cancelled"; n.LifecycleState="cancelled"; n.Cancelled=true; }
            else if(status=="complete" || status=="active.awarded"){ n.Stage="award"; n.LifecycleState="awarded"; }
            else if(status=="unsuccessful" || status=="active.qualification" || status=="active.auction" || status=="active.pre-qualification" || status=="active.pre-qualification.stand-still"){ n.Stage="closed"; n.LifecycleState="closed"; }
            else if(status=="active.tendering"){ n.Stage="tender"; n.FeedOpen=true; EasternTenderData.OpenDeadline(n); }
            else if(status=="active.enquiries"){ n.Stage="planning"; n.LifecycleState="planned"; }
            // Only active cancellations count. A cancellation of a lot marks the notice as
            // ambiguous, while any other active cancellation cancels the whole notice, whatever
            // its status.
            foreach(var qualification in EasternTenderData.Array(root,"cancellations",false)) {
                if(EasternTenderData.Str(qualification,"status")!="active") continue;
                if(EasternTenderData.Str(qualification,"cancellationOf")=="lot"){ n.LotDeadlineAmbiguous=true; n.LifecycleNeedsReview=true; }
                else { n.Cancelled=true; n.FeedOpen=false; n.Stage="cancelled"; n.LifecycleState="cancelled"; }
            }
            // Any lot whose status is not active makes the deadline ambiguous.
            foreach(var lot in EasternTenderData.Array(root,"lots",false)){ string lid=EasternTenderData.Str(lot,"id"); if(lid!="") n.LotIdentifiers.Add(lid); if(EasternTenderData.Str(lot,"status")!="active") n.LotDeadlineAmbiguous=true; }
            // Only an "open" lifecycle is demoted to review, so a tender that is otherwise open is
            // not reported as open while its lots disagree.
            if(n.LotDeadlineAmbiguous && n.LifecycleState=="open"){ n.LifecycleState="review"; n.StatusReason="Lot status differs; bid acceptance for the complete process requires review."; }
            // The amount goes through Number, so zero, negative or unparseable amounts become
            // null.
            n.Currency=EasternTenderData.Str(root,"value","currency"); n.Value=EasternTenderData.Number(MiniJson.Node(root,"value","amount")); n.ValueKind="estimated";
            foreach(var raw in EasternTenderData.Array(root,"items",false)){ var item=new OpportunityItem{Id=EasternTenderData.Str(raw,"id"),Description=EasternTenderData.Str(raw,"description"),Quantity=EasternTenderData.Number(MiniJson.Node(raw,"quantity")),Unit=EasternTenderData.Str(raw,"unit","name"),SourceUrl=Base+"/"+id,Locator="items/"+EasternTenderData.Str(raw,"id")}; n.Items.Add(item); string cpv=EasternTenderData.Str(raw,"classification","id"); if(cpv!="") n.CpvCodes.Add(cpv); }
            // Documents whose links fail SafeLink are dropped rather than stored.
            foreach(var doc in EasternTenderData.Array(root,"documents",false)){ string link=EasternTenderData.Str(doc,"url"); if(EasternTenderData.SafeLink(link)) n.Documents.Add(new OpportunityDocument{Id=EasternTenderData.Str(doc,"id"),Title=EasternTenderData.Str(doc,"title"),Url=link,Type=EasternTenderData.Str(doc,"documentType"),Locator="documents",Note="Publisher link; contents not fetched."}); }
            EasternTenderData.Evidence(n,"title",n.Title,"data/title"); EasternTenderData.Evidence(n,"description",n.Description,"data/description"); EasternTenderData.Evidence(n,"source-status",status,"data/status");
            return n;
        }
    }
    internal static class EasternTenderData {
        /// <summary>
        /// Rejects null or text longer than 8388608 characters, strips a leading BOM, and requires
        /// an object at the root.
        /// </summary>
        internal static object Json(string json){ if(json==null || json.Length>8388608) throw new FormatException("Source JSON exceeds its bound."); object o=MiniJson.Parse(json.TrimStart('\uFEFF')); if(!(o is Dictionary<string,object>)) throw new FormatException("Expected a source JSON object."); return o; }
        /// <summary>
        /// Missing or null fields read as "", nested objects or arrays throw, and scalars are
        /// trimmed and formatted with the invariant culture.
        /// </summary>
        internal static string Str(object obj,params string[] path){ object v=MiniJson.Node(obj,path); if(v==null) return ""; if(v is Dictionary<string,object> || v is List<object>) throw new FormatException("Expected source scalar field."); return Convert.ToString(v,System.Globalization.CultureInfo.InvariantCulture).Trim(); }
        /// <summary>
        /// A missing optional array reads as empty. A required missing array, or a field that is
        /// present but not an array, throws.
        /// </summary>
        internal static List<object> Array(object obj,string field,bool required){ object v=MiniJson.Node(obj,field); var a=v as List<object>; if(a==null){ if(v!=null || required) throw new FormatException("Expected source array: "+field); return new List<object>(); } return a; }
        /// <summary>
        /// Returns null for null, unparseable, zero or negative values, so only positive amounts
        /// and quantities are kept.
        /// </summary>
        internal static decimal? Number(object raw){ if(raw==null) return null; decimal value; return decimal.TryParse(Convert.ToString(raw,System.Globalization.CultureInfo.InvariantCulture),System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out value)&&value>0m?value:(decimal?)null; }
        internal static OpportunityNationalReport Report(string url,string coverage,string license,string licenseUrl,string attribution){ return new OpportunityNationalReport{CheckedUtc=DateTime.UtcNow,SourceUrl=url,Coverage=coverage,License=license,LicenseUrl=licenseUrl,Attribution=attribution}; }
        internal static void Metadata(OpportunityNotice n,OpportunityNationalReport r){ n.SourceCoverage=r.Coverage;n.SourceLicense=r.License;n.SourceLicenseUrl=r.LicenseUrl;n.SourceAttribution=r.Attribution;n.QueryCoverage="Bounded source records only; no complete national or product-demand coverage."; }
        internal static void Evidence(OpportunityNotice n,string key,string value,string locator){ if(value!="") n.SourceFields.Add(new OpportunitySourceField{Name=key,Value=value,Locator=locator}); }
        /// <summary>
        /// Accepts only absolute http or https links with no user info and no control characters.
        /// </summary>
        internal static bool SafeLink(string value){ Uri u; return !string.IsNullOrEmpty(value) && !value.Any(char.IsControl) && Uri.TryCreate(value,UriKind.Absolute,out u) && (u.Scheme=="https"||u.Scheme=="http") && u.UserInfo==""; }
        /// <summary>
        /// A value counts as an exact instant only if it ends in Z or a ±hh:mm offset and then
        /// parses; text with no offset is never treated as an instant.
        /// </summary>
        internal static bool Instant(string raw,out DateTimeOffset date){ date=DateTimeOffset.MinValue; return System.Text.RegularExpressions.Regex.IsMatch(raw??"","(?:Z|[+-][0-9]{2}:[0-9]{2})$") && DateTimeOffset.TryParse(raw,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out date); }
        /// <summary>
        /// A value ending in "+02:00" gets precision instant and zone "+02:00". A value with "T"
        /// but no offset gets local-time, and one without "T" gets date; both get zone unknown and
        /// a note.
        /// </summary>
        internal static void Deadline(OpportunityNotice n,string raw){ n.DeadlineRaw=raw; if(raw=="") return; DateTimeOffset v; if(Instant(raw,out v)){ n.DeadlinePrecision="instant"; n.DeadlineZone=System.Text.RegularExpressions.Regex.Match(raw,"(?:Z|[+-][0-9]{2}:[0-9]{2})$").Value; } else { n.DeadlinePrecision=raw.Contains("T")?"local-time":"date"; n.DeadlineZone="unknown"; n.DeadlineNote="Source deadline has no verified offset/time zone; confirm the original notice."; } }
        /// <summary>
        /// An exact deadline later than the current UTC time gives open; otherwise it gives closed
        /// and clears FeedOpen. Without an exact deadline the notice goes to review.
        /// </summary>
        internal static void OpenDeadline(OpportunityNotice n){ DateTimeOffset end; if(Instant(n.DeadlineRaw,out end)){ n.LifecycleState=end.UtcDateTime>DateTime.UtcNow?"open":"closed"; if(n.LifecycleState=="closed") n.FeedOpen=false; } else { n.LifecycleState="review"; n.StatusReason="Publisher bid-invitation state is present, but the deadline lacks a verified exact instant."; } }
        /// <summary>
        /// Compares calendar dates inclusively, using UTC for instants and the parsed date for
        /// values without an offset. Values that do not parse, including empty ones, are kept
        /// rather than dropped.
        /// </summary>
        internal static bool Within(string raw,OpportunityNationalQuery q){ DateTimeOffset when; if(Instant(raw,out when)) return when.UtcDateTime.Date>=q.From.Date && when.UtcDateTime.Date<=q.To.Date; DateTime local; return !DateTime.TryParse(raw,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out local) || (local.Date>=q.From.Date && local.Date<=q.To.Date); }
        /// <summary>
        /// The country filter passes on an empty query country or a match with the code, the name
        /// or the notice's country. Keywords are matched as one substring, ignoring case, against
        /// the title, the description and the item descriptions.
        /// </summary>
        internal static bool Matches(OpportunityNotice n,OpportunityNationalQuery q,string countryName,string countryCode){ if(!string.IsNullOrEmpty(q.Country) && !string.Equals(q.Country,countryCode,StringComparison.OrdinalIgnoreCase) && !string.Equals(q.Country,countryName,StringComparison.OrdinalIgnoreCase) && !string.Equals(q.Country,n.Country,StringComparison.OrdinalIgnoreCase)) return false; if(string.IsNullOrWhiteSpace(q.Keywords)) return true; string text=n.Title+"\n"+n.Description+"\n"+string.Join("\n",n.Items.Select(x=>x.Description).ToArray()); return text.IndexOf(q.Keywords,StringComparison.OrdinalIgnoreCase)>=0; }
        /// <summary>
        /// Records the prior status and link as evidence so the carried-over cancellation can be
        /// traced.
        /// </summary>
        internal static void RetainClosure(OpportunityNotice prior,OpportunityNotice next){ if(prior.Cancelled || prior.LifecycleState=="cancelled"){ next.Cancelled=true;next.FeedOpen=false;next.Stage="cancelled";next.LifecycleState="cancelled";Evidence(next,"prior-cancellation",prior.SourceStatus,prior.SourceUrl);} }
    }
}
