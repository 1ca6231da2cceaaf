/*
 * Takes tender notices gathered from the official national sources and produces one checked head
 * per procurement. Reconcile validates a source's rows, fills licence and coverage evidence from
 * the report, and collapses repeated rows per source-qualified identity, letting any cancellation
 * win. LinkRelatedEvidence and Consolidate then match notices across sources by published GUID,
 * version and lot set, and attach cross-references. PreserveClosure keeps earlier cancellation or
 * closure when a refresh would reopen a notice. Filter applies keyword and country matching to the
 * reconciled rows, and OpportunityNationalRules.Activity turns a notice's flags, deadline and
 * retrieval age into one activity label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor {
public static class OpportunityNationalSources {
/// <summary>
/// Each read builds ten new source instances, so callers never share state through this list.
/// </summary>
public static List<IOpportunityNationalSource> All { get { return new List<IOpportunityNationalSource>{new OpportunityUkFtsSource(),new OpportunityFranceSource(),new OpportunitySouthAfricaSource(),new OpportunityColombiaSource(),new OpportunityUruguaySource(),new OpportunityUkraineSource(),new OpportunityCanadaSource(),new OpportunityWorldBankSource(),new OpportunityEcuadorSource(),new OpportunitySpainSource()}; } }
/// <summary>
/// Returns the first source whose Id matches exactly, and throws ArgumentException for an unknown
/// or null id.
/// </summary>
public static IOpportunityNationalSource Create(string id){var x=All.FirstOrDefault(q=>q.Id==id);if(x==null)throw new ArgumentException("Select a supported official tender source.");return x;}
/// <summary>
/// A notice counts only when Provider is exactly "NATIONAL" and its SourceId appears in Ids,
/// compared case-sensitively.
/// </summary>
public static bool IsNational(OpportunityNotice n){return n!=null&&n.Provider=="NATIONAL"&&Ids.Contains(n.SourceId,StringComparer.Ordinal);}
static string S(string value){return value??"";}
/// <summary>
/// A value ending in Z or in an offset such as +02:00 or +0200 is parsed with its offset and
/// converted to UTC ticks. A value without one is parsed as it stands, with no conversion. The
/// zoned flag lets Compare refuse to order a zoned stamp against an unzoned one. A zoned value that
/// fails to parse returns false.
/// </summary>
static bool Stamp(string raw,out long ticks,out bool zoned){ticks=0;zoned=Regex.IsMatch(S(raw),"(?:Z|[+-]\\d{2}:?\\d{2})$",RegexOptions.IgnoreCase);DateTimeOffset z;if(zoned&&DateTimeOffset.TryParse(raw,CultureInfo.InvariantCulture,DateTimeStyles.AllowWhiteSpaces,out z)){ticks=z.UtcDateTime.Ticks;return true;}DateTime d;if(!zoned&&DateTime.TryParse(raw,CultureInfo.InvariantCulture,DateTimeStyles.AllowWhiteSpaces,out d)){ticks=d.Ticks;return true;}return false;}
/// <summary>
/// Orders two revisions of one notice, using UpdatedRaw or else PublicationRaw. Timestamps decide
/// only when both parse, both have the same zoning and the ticks differ. Otherwise both
/// NoticeVersion values must be plain digit strings of up to 12 digits, so "10" beats "9". Anything
/// else returns 0, which callers treat as incomparable.
/// </summary>
static int Compare(OpportunityNotice a,OpportunityNotice b){long x,y;bool az,bz;var ar=string.IsNullOrWhiteSpace(a.UpdatedRaw)?a.PublicationRaw:a.UpdatedRaw;var br=string.IsNullOrWhiteSpace(b.UpdatedRaw)?b.PublicationRaw:b.UpdatedRaw;if(Stamp(ar,out x,out az)&&Stamp(br,out y,out bz)&&az==bz&&x!=y)return x.CompareTo(y);long va,vb;if(Regex.IsMatch(S(a.NoticeVersion),"^[0-9]{1,12}$")&&Regex.IsMatch(S(b.NoticeVersion),"^[0-9]{1,12}$")&&long.TryParse(a.NoticeVersion,out va)&&long.TryParse(b.NoticeVersion,out vb))return va.CompareTo(vb);return 0;}
static bool Cancelled(OpportunityNotice n){return n.Cancelled||n.ProcedureTerminated||n.LifecycleState=="cancelled"||OpportunityRules.ExplicitClosure(n)=="cancelled";}
/// <summary>
/// These seven fields are the ones whose disagreement between two revisions or two sources sends a
/// notice to review.
/// </summary>
static bool SameCritical(OpportunityNotice a,OpportunityNotice b){return a.Stage==b.Stage&&a.SourceStatus==b.SourceStatus&&a.LifecycleState==b.LifecycleState&&a.DeadlineRaw==b.DeadlineRaw&&a.DeadlineZone==b.DeadlineZone&&a.Cancelled==b.Cancelled&&a.ProcedureTerminated==b.ProcedureTerminated;}
/// <summary>
/// Skips empty values and exact duplicates of name, value and locator. At 1000 fields nothing more
/// is stored; the notice is closed to the feed and marked for review instead. SourceFields must
/// already be non-null.
/// </summary>
static void Field(OpportunityNotice n,string name,string value,string locator){if(string.IsNullOrEmpty(value))return;if(!n.SourceFields.Any(x=>x!=null&&x.Name==name&&x.Value==value&&x.Locator==locator)){if(n.SourceFields.Count>=1000){n.LifecycleNeedsReview=true;n.FeedOpen=false;return;}n.SourceFields.Add(new OpportunitySourceField{Name=name,Value=value,Locator=locator});}}
/// <summary>
/// Rejects the whole notice unless it is national, its Id is at most 256 characters and starts with
/// "SourceId:", and its evidence URL is absolute https on port 443 without user info. Null lists
/// become empty lists, so later steps can append without checks. Report-level licence, attribution
/// and coverage fill only the empty values and are recorded as source fields. An unknown lifecycle
/// state becomes "review". An amount of exactly zero is dropped to null and its ValueKind is
/// annotated.
/// </summary>
static void Normalize(OpportunityNotice n,OpportunityNationalReport report){Uri u;if(!IsNational(n)||string.IsNullOrWhiteSpace(n.Id)||n.Id.Length>256||!n.Id.StartsWith(n.SourceId+":",StringComparison.Ordinal)||!Uri.TryCreate(n.SourceUrl,UriKind.Absolute,out u)||u.Scheme!="https"||u.UserInfo.Length>0||u.Port!=443)throw new InvalidDataException("Official source returned an invalid source-qualified notice identity or evidence URL.");n.SourceFields=n.SourceFields??new List<OpportunitySourceField>();n.Items=n.Items??new List<OpportunityItem>();n.Documents=n.Documents??new List<OpportunityDocument>();n.LotIdentifiers=n.LotIdentifiers??new List<string>();if(string.IsNullOrEmpty(n.SourceLicense))n.SourceLicense=S(report.License);if(string.IsNullOrEmpty(n.SourceLicenseUrl))n.SourceLicenseUrl=S(report.LicenseUrl);if(string.IsNullOrEmpty(n.SourceAttribution))n.SourceAttribution=string.IsNullOrEmpty(report.Attribution)?Create(n.SourceId).Name+" · "+n.SourceUrl:report.Attribution;if(string.IsNullOrEmpty(n.SourceCoverage))n.SourceCoverage=S(report.Coverage);if(string.IsNullOrEmpty(n.QueryCoverage))n.QueryCoverage=S(report.Summary);Field(n,"source-licence",n.SourceLicense,n.SourceLicenseUrl);Field(n,"source-attribution",n.SourceAttribution,n.SourceUrl);Field(n,"source-coverage",n.SourceCoverage,n.SourceUrl);Field(n,"query-coverage",n.QueryCoverage,n.SourceUrl);if(!new[]{"open","planned","update","awarded","cancelled","closed","review"}.Contains(n.LifecycleState,StringComparer.Ordinal)){n.LifecycleState="review";n.FeedOpen=false;n.LifecycleNeedsReview=true;n.StatusReason="Unrecognized source lifecycle state. "+n.StatusReason;}if(n.Value.GetValueOrDefault()==0&&n.Value!=null){n.Value=null;n.ValueKind=string.IsNullOrEmpty(n.ValueKind)?"missing or zero-placeholder; verify source":n.ValueKind+"; zero amount not verified";}}
/// <summary>
/// Rows are grouped by SourceId and Id, and each group keeps its first-seen position. The head is
/// the newest row by Compare, and on a tie a row with complete details beats one without. If any
/// row is cancelled, the newest cancelled row replaces the head. Every other row is kept as an
/// "observed-release" field and counted. For example, three rows with one Id give one head and a
/// count of 2. A row that cannot be ordered against the head but differs in critical fields flags
/// review, unless the head is cancelled.
/// </summary>
public static OpportunityNationalReport Reconcile(OpportunityNationalReport report){OpportunityAccess.RequireRead();if(report==null||report.Notices==null)throw new InvalidDataException("The official source did not return a complete result envelope.");if(report.Notices.Count>2500)throw new InvalidDataException("Official source exceeded its reconciliation record budget.");report.Warnings=report.Warnings??new List<string>();foreach(var n in report.Notices)Normalize(n,report);var list=new List<OpportunityNotice>();int conflicts=0;foreach(var g in report.Notices.GroupBy(n=>n.SourceId+"\n"+n.Id,StringComparer.Ordinal)){var c=g.ToList();var best=c[0];foreach(var x in c.Skip(1)){int r=Compare(x,best);if(r>0||(r==0&&(x.DetailsComplete&&!best.DetailsComplete)))best=x;}var cancels=c.Where(Cancelled).ToList();if(cancels.Count>0){var can=cancels[0];foreach(var x in cancels.Skip(1))if(Compare(x,can)>0)can=x;if(!Cancelled(best)){can.LifecycleNeedsReview=true;can.StatusReason="Cancellation/reopening requires explicit official confirmation. "+can.StatusReason;}best=can;best.Cancelled=true;best.LifecycleState="cancelled";best.FeedOpen=false;}foreach(var x in c)if(!ReferenceEquals(x,best)){conflicts++;Field(best,"observed-release",x.NoticeIdentifier+" · "+x.NoticeVersion+" · "+x.UpdatedRaw+" · "+x.SourceStatus+" · "+x.DeadlineRaw,x.SourceUrl);if(Compare(x,best)==0&&!SameCritical(x,best)&&!Cancelled(best)){best.LifecycleNeedsReview=true;best.FeedOpen=false;best.StatusReason="Conflicting or incomparable source revisions require review. "+best.StatusReason;}}list.Add(best);}report.Notices=list;if(conflicts>0){var note=conflicts.ToString(CultureInfo.InvariantCulture)+" repeated process/release rows reconciled using explicit identities; titles were not used for identity.";report.Warnings.Add(note);report.Summary=(S(report.Summary)+" "+note).Trim();}OpportunityAccess.RequireRead();return report;}
/// <summary>
/// Decomposes to FormD, drops combining marks and lowercases, so "Électricité" becomes
/// "electricite" for accent-insensitive matching.
/// </summary>
static string Plain(string text){var sb=new StringBuilder();var s=S(text).Normalize(NormalizationForm.FormD);for(int i=0;i<s.Length;i++){char c=s[i];if(CharUnicodeInfo.GetUnicodeCategory(c)!=UnicodeCategory.NonSpacingMark)sb.Append(char.ToLowerInvariant(c));}return sb.ToString();}
/// <summary>
/// Builds a cross-source key only for BOAMP and TED notices with a hyphenated GUID NoticeIdentifier
/// and a non-blank version. The GUID is re-rendered in lowercase, a numeric version is re-rendered
/// without leading zeros, and lots are deduplicated and sorted. As a result "02" and "2" give the
/// same key, and so do lot lists in different orders. Any other notice gets "" and is never matched
/// across sources.
/// </summary>
static string PublishedIdentity(OpportunityNotice n){Guid g;if(n==null||((n.SourceId!="fr-boamp"&&n.Provider!="TED"&&n.SourceId!="ted")||!Guid.TryParseExact(S(n.NoticeIdentifier),"D",out g)||string.IsNullOrWhiteSpace(n.NoticeVersion)))return "";long v;string version=Regex.IsMatch(n.NoticeVersion,"^[0-9]{1,12}$")&&long.TryParse(n.NoticeVersion,out v)?v.ToString(CultureInfo.InvariantCulture):n.NoticeVersion;return g.ToString("D")+"|version:"+version+"|lots:"+string.Join(";",(n.LotIdentifiers??new List<string>()).Distinct(StringComparer.Ordinal).OrderBy(x=>x,StringComparer.Ordinal).ToArray());}
/// <summary>
/// Adds evidence of other to target only; callers pair both directions themselves. The document Id
/// includes the other identity, so repeat calls add no second link. A difference in critical fields
/// takes target out of the feed for review.
/// </summary>
static void Related(OpportunityNotice target,OpportunityNotice other){if(target.SourceId==other.SourceId&&target.Id==other.Id)return;target.Documents=target.Documents??new List<OpportunityDocument>();target.SourceFields=target.SourceFields??new List<OpportunitySourceField>();string linkId="published-notice:"+other.SourceId+":"+other.Id;if(!target.Documents.Any(d=>d!=null&&d.Id==linkId))target.Documents.Add(new OpportunityDocument{Id=linkId,Title="Same published notice · "+other.SourceId,Url=other.SourceUrl,Type="same-published-notice-evidence",Locator="Published UUID/version and explicit lot scope: "+PublishedIdentity(other),Note="Related official source evidence; original identity "+other.Id+". Source licence: "+other.SourceLicense+" "+other.SourceLicenseUrl+". Attribution: "+other.SourceAttribution});Field(target,"related-official-source",other.SourceId+" · "+other.Id+" · "+other.SourceLicense+" · "+other.SourceLicenseUrl,other.SourceUrl);if(!SameCritical(target,other)){target.LifecycleNeedsReview=true;target.FeedOpen=false;Field(target,"cross-source-conflict",other.SourceStatus+" · "+other.DeadlineRaw+" · "+other.LifecycleState,other.SourceUrl);}}
/// <summary>
/// Only keys shared by at least two different sources are linked, and notices from a single source
/// are left alone. Each notice is related to at most the first 64 in its group, which bounds the
/// work at 64 calls per notice. Any larger group also flags every member with a limit field.
/// </summary>
public static void LinkRelatedEvidence(List<OpportunityNotice> notices){if(notices==null)return;foreach(var group in notices.Where(n=>PublishedIdentity(n)!="").GroupBy(PublishedIdentity,StringComparer.Ordinal)){var g=group.ToList();if(g.Select(n=>n.SourceId).Distinct(StringComparer.Ordinal).Count()>=2)foreach(var x in g){if(g.Count>64){x.LifecycleNeedsReview=true;x.FeedOpen=false;x.SourceFields=x.SourceFields??new List<OpportunitySourceField>();Field(x,"related-evidence-limit","More than64 matching published-source rows; additional associations need review.",x.SourceUrl);}foreach(var y in g.Take(64))if(!ReferenceEquals(x,y))Related(x,y);}}}
/// <summary>
/// Copies only public instance fields by reflection, then gives the copy its own Documents,
/// SourceFields and LotIdentifiers lists. Appending evidence to the copy therefore leaves the
/// original's lists unchanged. Other reference fields such as Items, and all list elements, stay
/// shared.
/// </summary>
static OpportunityNotice Copy(OpportunityNotice notice){var result=new OpportunityNotice();foreach(var f in typeof(OpportunityNotice).GetFields(BindingFlags.Instance|BindingFlags.Public))f.SetValue(result,f.GetValue(notice));result.Documents=new List<OpportunityDocument>(notice.Documents??new List<OpportunityDocument>());result.SourceFields=new List<OpportunitySourceField>(notice.SourceFields??new List<OpportunitySourceField>());result.LotIdentifiers=new List<string>(notice.LotIdentifiers??new List<string>());return result;}
/// <summary>
/// Both notices must have the same national identity. A refresh that drops a prior cancellation is
/// forced back to cancelled. A refresh that loses a prior closed, awarded or historical state is
/// set to "closed" if the prior was closed and to "awarded" otherwise. Both cases flag review and
/// record the prior release. Earlier carry-over evidence fields are copied forward first, so they
/// survive successive refreshes.
/// </summary>
public static OpportunityNotice PreserveClosure(OpportunityNotice prior,OpportunityNotice refreshed){if(!IsNational(prior)||!IsNational(refreshed)||prior.SourceId!=refreshed.SourceId||prior.Id!=refreshed.Id)throw new InvalidDataException("The refreshed source did not return the selected procurement identity.");var n=Copy(refreshed);foreach(var f in(prior.SourceFields??new List<OpportunitySourceField>()).Where(f=>f!=null&&(f.Name=="prior-cancellation-evidence"||f.Name=="prior-closure-evidence")))Field(n,f.Name,f.Value,f.Locator);if(Cancelled(prior)&&!Cancelled(n)){n.Cancelled=true;n.LifecycleState="cancelled";n.FeedOpen=false;n.LifecycleNeedsReview=true;n.StatusReason="Earlier official cancellation is retained; this refresh does not establish an authorized reopening. "+n.StatusReason;Field(n,"prior-cancellation-evidence",prior.NoticeIdentifier+" · "+prior.NoticeVersion+" · "+prior.UpdatedRaw+" · "+prior.SourceStatus,prior.SourceUrl);}else if((prior.LifecycleState=="closed"||prior.LifecycleState=="awarded"||OpportunityRules.ExplicitClosure(prior)=="historical")&&!Cancelled(n)&&n.LifecycleState!="closed"&&n.LifecycleState!="awarded"&&OpportunityRules.ExplicitClosure(n)!="historical"){n.LifecycleState=prior.LifecycleState=="closed"?"closed":"awarded";n.FeedOpen=false;n.LifecycleNeedsReview=true;n.StatusReason="Earlier closure/award/contract evidence requires reconciliation before treating a refresh as new open bids. "+n.StatusReason;Field(n,"prior-closure-evidence",prior.NoticeIdentifier+" · "+prior.NoticeVersion+" · "+prior.UpdatedRaw+" · "+prior.SourceStatus,prior.SourceUrl);}return n;}
/// <summary>
/// Works on copies, so the caller's notices and their lists are not modified. Groups with one
/// source, including same-source duplicates, pass through unchanged. A group spanning several
/// sources keeps one notice: the first from preferredSource, or else the one with the latest
/// RetrievedUtc, with earlier position winning ties. The remaining notices survive only as evidence
/// linked to it.
/// </summary>
public static List<OpportunityNotice> Consolidate(List<OpportunityNotice> notices,string preferredSource){notices=(notices??new List<OpportunityNotice>()).Select(Copy).ToList();LinkRelatedEvidence(notices);var consolidated=new List<OpportunityNotice>();foreach(var group in notices.GroupBy(n=>{string identity=PublishedIdentity(n);return identity.Length>0?"published:"+identity:"source:"+n.SourceId+":"+n.Id;},StringComparer.Ordinal)){var c=group.ToList();if(c.Count==1||c.Select(n=>n.SourceId).Distinct(StringComparer.Ordinal).Count()==1){consolidated.AddRange(c);continue;}var cluster=c;var best=cluster.FirstOrDefault(n=>n.SourceId==preferredSource)??cluster.OrderByDescending(n=>n.RetrievedUtc).First();foreach(var other in c.Take(64))if(!ReferenceEquals(other,best))Related(best,other);consolidated.Add(best);}return consolidated;}
/// <summary>
/// Maps two- and three-letter codes to the English names, so "GB", "uk" and "United Kingdom" all
/// compare as "united kingdom". Any other text is returned accent-stripped and lowercased.
/// </summary>
static string Country(string text){string x=Plain(text).Trim();switch(x){case "gb":case "gbr":case "uk":return "united kingdom";case "fr":case "fra":return "france";case "za":case "zaf":return "south africa";case "co":case "col":return "colombia";case "uy":case "ury":return "uruguay";case "ua":case "ukr":return "ukraine";case "ca":case "can":return "canada";case "ec":case "ecu":return "ecuador";case "es":case "esp":return "spain";default:return x;}}
/// <summary>
/// Keywords split on whitespace, and each term must occur as an ordinal substring of the plain
/// title, description or item text. So "rail" also matches "railway". Country matches by substring
/// after code mapping. A notice from another source throws during filtering instead of being
/// dropped. The coverage note is added only when a filter is present, and Warnings must already be
/// non-null, as Reconcile leaves it.
/// </summary>
public static OpportunityNationalReport Filter(OpportunityNationalReport report,OpportunityNationalQuery query){OpportunityNationalQuery.Validate(query,query==null?null:query.Source);OpportunityNationalQuery.Check(null);if(report==null||report.Notices==null)throw new InvalidDataException("Missing official source result.");string[] terms=Plain(query.Keywords).Split(new char[0],StringSplitOptions.RemoveEmptyEntries);string country=Country(query.Country);int before=report.Notices.Count;report.Notices=report.Notices.Where(n=>{if(n.SourceId!=query.Source)throw new InvalidDataException("Official source result crossed query source boundaries.");var text=Plain(n.Title+"\n"+n.Description+"\n"+string.Join("\n",(n.Items??new List<OpportunityItem>()).Where(i=>i!=null).Select(i=>i.Description+" "+i.Reference).ToArray()));return terms.All(t=>text.IndexOf(t,StringComparison.Ordinal)>=0)&&(country.Length==0||Country(n.Country).IndexOf(country,StringComparison.Ordinal)>=0);}).ToList();if(terms.Length>0||country.Length>0){var note="Local keyword/country filtering applies only to the inspected bounded source evidence; "+report.Notices.Count.ToString(CultureInfo.InvariantCulture)+" of "+before.ToString(CultureInfo.InvariantCulture)+" inspected process heads match. Unread pages/documents are not searched.";report.Warnings.Add(note);report.Summary=(S(report.Summary)+" "+note).Trim();foreach(var n in report.Notices)n.QueryCoverage=(S(n.QueryCoverage)+" "+note).Trim();}return report;}
/// <summary>
/// These ten ids are the whole allow-list used by IsNational.
/// </summary>
static readonly string[] Ids={"uk-fts","fr-boamp","za-etender","co-secop2","uy-arce","ua-prozorro","ca-canadabuys","wb-procurement","ec-sercop","es-pcsp"};
}
public static class OpportunityNationalRules {
/// <summary>
/// Checks run in a fixed precedence: cancelled, then awarded, closed, review flags, planned and
/// update, an exact deadline that has passed, stale retrieval, unconfirmed open, and finally
/// active. A notice retrieved seven hours earlier is "stale", but an expired exact deadline is
/// reported as "closed" before staleness. Retrieval must be UTC and no more than five minutes ahead
/// of now. A deadline with "date" precision is never exact, so it can never reach "active". The
/// reason is prefixed to the existing StatusReason.
/// </summary>
public static string Activity(OpportunityNotice n,DateTime now,out string reason){string s=n.LifecycleState??"",explicitClosure=OpportunityRules.ExplicitClosure(n);reason=n.StatusReason??"";if(n.Cancelled||n.ProcedureTerminated||s=="cancelled"||explicitClosure=="cancelled"){reason="Official cancellation or unresolved cancellation history overrides open evidence. "+reason;return"cancelled";}if(s=="awarded"||explicitClosure=="historical"){reason="Award/contract evidence is historical demand, not an invitation for bids. "+reason;return"awarded";}if(s=="closed"){reason="The publisher reports bidding closed. "+reason;return"closed";}if(n.LifecycleNeedsReview||n.LotDeadlineAmbiguous){reason="Source revisions, status or lot/deadline scope require official review. "+reason;return"review";}if(s=="planned"){reason="Planning/early information is separate from open bids. "+reason;return"planned";}if(s=="update"){reason="A clarification/amendment is not a complete current bid invitation. "+reason;return"update";}DateTime end=DateTime.MinValue;bool exact=n.DeadlinePrecision!="date"&&OpportunityRules.ExactDeadline(n,out end);if(exact&&end<=now){reason="The exact source bid deadline has passed. "+reason;return"closed";}if(n.RetrievedUtc==DateTime.MinValue||n.RetrievedUtc.Kind!=DateTimeKind.Utc||n.RetrievedUtc>now.AddMinutes(5)||now-n.RetrievedUtc>TimeSpan.FromHours(6)){reason="Source evidence needs a fresh official check; the current-open window is six hours. "+reason;return"stale";}if(s!="open"||!n.FeedOpen||n.Stage!="tender"||string.IsNullOrWhiteSpace(n.SourceStatus)||!exact){reason="Open bidding is unconfirmed or its exact deadline/timezone is unresolved. "+reason;return"review";}reason="Fresh publisher bid-invitation status and exact future deadline; eligibility and full requirements still need review. "+reason;return"active";}
}
}
