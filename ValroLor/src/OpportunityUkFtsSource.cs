/*
 * Fetches UK Find a Tender procurement data through an injected transport and turns it into
 * notices. Search builds a date-bounded release-package URL and hands fetching and parsing to the
 * shared OCDS helper. Refresh fetches one process record by the notice's procedure id and checks
 * that the record and every release carry that id. It then picks the latest release by date and
 * builds the notice from the compiled release only when its date matches that release.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
namespace ValroLor {
    public sealed class OpportunityUkFtsSource : IOpportunityNationalSource {
        internal const string Endpoint = "https://www.find-tender.service.gov.uk/api/1.0/ocdsReleasePackages";
        /// <summary>
        /// Takes a URL and a cancellation callback and returns the response text; set once and
        /// never null.
        /// </summary>
        private readonly Func<string,Func<bool>,string> get;
        public string Id { get { return "uk-fts"; } }
        public string Name { get { return "United Kingdom — Find a Tender"; } }
        public string Country { get { return "GB"; } }
        public OpportunityUkFtsSource() : this(OpportunityNationalHttp.GetText) { }
        /// <summary>
        /// Lets callers substitute the transport; a null transport is rejected so later calls never
        /// need a null check.
        /// </summary>
        internal OpportunityUkFtsSource(Func<string,Func<bool>,string> transport) {
            if (transport == null) throw new ArgumentNullException("transport");
            get = transport;
        }
        public OpportunityNationalReport Search(OpportunityNationalQuery query, Func<bool> cancelled, Action<string> progress) {
            OpportunityNationalQuery.Validate(query, Id);
            // Invariant culture keeps digits and date format independent of the machine locale,
            // and the time suffixes widen From and To to whole days.
            var url = Endpoint + "?limit=" + query.PageSize.ToString(CultureInfo.InvariantCulture)
                + "&updatedFrom=" + query.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T00:00:00"
                + "&updatedTo=" + query.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T23:59:59";
            return OpportunityNationalOcdsData.Search(query, Id, url, get, cancelled, progress);
        }
        public OpportunityNotice Refresh(OpportunityNotice notice, Func<bool> cancelled) {
            OpportunityNationalOcdsData.RequireNotice(notice, Id); OpportunityNationalQuery.Check(cancelled);
            var url = "https://www.find-tender.service.gov.uk/api/1.0/ocdsRecordPackages/" + Uri.EscapeDataString(notice.ProcedureId);
            var text = get(url, cancelled); OpportunityNationalQuery.Check(cancelled); var root=OpportunityNationalOcdsData.Json(text);
            // The package must hold exactly one record whose ocid equals the requested procedure
            // id, otherwise the response is rejected.
            var packages=OpportunityNationalOcdsData.List(root,"records"); if(packages.Count!=1 || OpportunityNationalOcdsData.Text(packages[0],"ocid")!=notice.ProcedureId) throw new FormatException("Find a Tender record package process identity did not match.");
            var package=packages[0]; var releases = OpportunityNationalOcdsData.List(package, "releases");
            if(releases.Count == 0 || releases.Count > 100) throw new FormatException("Find a Tender process history is empty or exceeds100 releases.");
            var ids=new HashSet<string>(StringComparer.Ordinal); DateTime latest=DateTime.MinValue; string latestId=""; object latestObject=null; bool tie=false, sawCancellation=false;
            foreach(var release in releases){
                if(OpportunityNationalOcdsData.Text(release,"ocid")!=notice.ProcedureId) throw new FormatException("Find a Tender history belongs to another process.");
                // An id must be 1–8 digits, a hyphen, then four digits; a malformed id, a repeated
                // id or an unparseable date rejects the whole history.
                string id=OpportunityNationalOcdsData.Text(release,"id"); DateTime at; if(!System.Text.RegularExpressions.Regex.IsMatch(id,@"^\d{1,8}-\d{4}$") || !ids.Add(id) || !OpportunityNationalOcdsData.Instant(OpportunityNationalOcdsData.Text(release,"date"),out at)) throw new FormatException("Find a Tender history identity/date is missing or repeated.");
                var tags = OpportunityNationalOcdsData.List(release, "tag").Select(x=>OpportunityNationalOcdsData.Text(x)).ToList(); if(tags.Contains("tenderCancellation")) sawCancellation=true;
                // A strictly later release becomes the head and clears the tie flag, while an
                // equal date with a different id sets it. Releases A at t1, B at t2, C at t2 leave
                // head B with tie true.
                if(at>latest){ latest=at; latestId=id; latestObject=release; tie=false; } else if(at==latest && latestId!=id) tie=true;
            }
            var compiled=OpportunityNationalOcdsData.Node(package,"compiledRelease"); if(OpportunityNationalOcdsData.Text(compiled,"ocid")!=notice.ProcedureId) throw new FormatException("Find a Tender compiled process identity did not match.");
            // Alignment requires the compiled date to parse and to equal the latest release date
            // exactly.
            DateTime compiledAt; bool compiledAligned=OpportunityNationalOcdsData.Instant(OpportunityNationalOcdsData.Text(compiled,"date"),out compiledAt) && compiledAt==latest;
            // When dates disagree, the latest history release stands in for the compiled one.
            var notice2=OpportunityNationalOcdsData.Notice(compiledAligned?compiled:latestObject,root,Id,url,compiledAligned);
            if(!compiledAligned) OpportunityNationalOcdsData.Fields(notice2,compiled,"record.compiledRelease",notice2.SourceLanguage,0);
            OpportunityNationalOcdsData.Fields(notice2,releases,"record.releases",notice2.SourceLanguage,0);
            // The identifier and public link always use the latest release id, whichever object
            // built the notice.
            notice2.NoticeIdentifier=latestId; notice2.SourceUrl="https://www.find-tender.service.gov.uk/Notice/"+Uri.EscapeDataString(latestId);
            notice2.QueryCoverage="Exact publisher OCDS process record including its compiled head and "+releases.Count+" releases; history bounded to100 releases. Full tender documents remain unreviewed.";
            // Any misalignment, tie or unmatched cancellation tag closes the feed and marks the
            // notice for manual review.
            if(!compiledAligned || tie || (sawCancellation && !notice2.Cancelled)) { notice2.FeedOpen=false; notice2.LifecycleState=notice2.Cancelled?"cancelled":"review"; notice2.Stage=notice2.Cancelled?"cancelled":"review"; notice2.LifecycleNeedsReview=true; notice2.StatusReason=!compiledAligned ? "Compiled source timestamp does not align with the latest inspected history release. The latest source release is retained as review evidence; old compiled dates do not establish current bid acceptance." : "Process history has incomparable publication heads or a cancellation conflicting with the compiled tender status; manual review required."; }
            // A final cancellation check runs before the notice is returned.
            OpportunityNationalQuery.Check(cancelled); return notice2; }
    }
}
