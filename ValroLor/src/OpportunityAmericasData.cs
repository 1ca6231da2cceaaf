/*
 * Turns national procurement source data into OpportunityNotice records and national reports. Raw
 * JSON is parsed under a size limit and checked for shape, and malformed input raises
 * FormatException, which SourceFailure groups with network and I/O errors. Ocds takes every
 * release of one OCDS process, orders them by timestamp, and folds them into one compiled view
 * with Merge. It then derives lifecycle flags, lot conflicts, items and documents from that view.
 * Licence text and attribution for each notice and report come from the source id, and Finish
 * stamps the final coverage text onto every collected notice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor {
    internal static class OpportunityAmericasData {
        /// <summary>
        /// Rejects blank input or text over 33,554,432 characters before parsing, and strips every
        /// leading byte-order-mark character.
        /// </summary>
        internal static object Json(string s) { if (string.IsNullOrWhiteSpace(s) || s.Length>33554432) throw new FormatException("Source JSON is empty or exceeds its text budget."); return MiniJson.Parse(s.TrimStart('\uFEFF')); }
        /// <summary>
        /// Map and Array are shape checks that name the expected kind in the FormatException they
        /// throw on a mismatch.
        /// </summary>
        internal static Dictionary<string,object> Map(object v,string kind){ var m=v as Dictionary<string,object>; if(m==null) throw new FormatException("Expected "+kind+" object."); return m; }
        internal static List<object> Array(object v,string kind){ var a=v as List<object>; if(a==null) throw new FormatException("Expected "+kind+" array."); return a; }
        /// <summary>
        /// Lets callers treat network, I/O and malformed-data errors alike as a failed source.
        /// </summary>
        internal static bool SourceFailure(Exception e) { return e is WebException || e is IOException || e is FormatException; }
        /// <summary>
        /// Reads the value at path p: a missing value or zero gives null, a negative or unparseable
        /// value throws. Float style accepts exponents, so "1e3" gives 1000 and "0" gives null.
        /// </summary>
        internal static decimal? Positive(object o,params string[] p){ string s=MiniJson.Str(o,p); if(s=="") return null; decimal d; if(!decimal.TryParse(s,NumberStyles.Float,CultureInfo.InvariantCulture,out d)||d<0) throw new FormatException("Invalid source budget/quantity."); return d==0?(decimal?)null:d; }
        /// <summary>
        /// Copies only non-empty top-level values, with each locator equal to the field name and
        /// the notice's source language.
        /// </summary>
        internal static void Fields(OpportunityNotice n,object row,params string[] names){foreach(string item in names){string value=MiniJson.Str(row,item);if(value!="")n.SourceFields.Add(new OpportunitySourceField{Name=item,Value=value,Language=n.SourceLanguage,Locator=item});}}
        /// <summary>
        /// The three licence methods match the same three ids, and any other id falls through to
        /// the final entry in each.
        /// </summary>
        internal static string LicenceId(string id) { return id=="co-secop2" ? "CC BY-SA 4.0" : id=="uy-arce" ? "Licencia de Datos Abiertos – Uruguay 0.1" : id=="ca-canadabuys" ? "Open Government Licence – Canada 2.0" : "CC BY 3.0 Ecuador (publisher record licence)"; }
        internal static string LicenceUrl(string id) { return id=="co-secop2" ? "https://creativecommons.org/licenses/by-sa/4.0/" : id=="uy-arce" ? "https://www.gub.uy/agencia-reguladora-compras-estatales/datos-y-estadisticas/datos/licencia-datos-abiertos" : id=="ca-canadabuys" ? "https://open.canada.ca/en/open-government-licence-canada" : "https://creativecommons.org/licenses/by/3.0/ec/"; }
        internal static string Attribution(string id) { return id=="co-secop2" ? "Source: Agencia Nacional de Contratación Pública – Colombia Compra Eficiente, SECOP II Procesos de Contratación; CC BY-SA 4.0. Fields normalized; source data remains under its source-data licence." : id=="uy-arce" ? "Source: ARCE, SICE OCDS; Licencia de Datos Abiertos – Uruguay. Fields normalized and releases reconciled." : id=="ca-canadabuys" ? "Source: Public Services and Procurement Canada, CanadaBuys federal tender notices. Contains information licensed under the Open Government Licence – Canada. Fields normalized." : "Source: Servicio Nacional de Contratación Pública del Ecuador, Contrataciones Abiertas Ecuador OCDS. Fields normalized; verify the licence declared by each source record."; }
        internal static void License(OpportunityNotice n,string id){ n.SourceLicense=LicenceId(id); n.SourceLicenseUrl=LicenceUrl(id); n.SourceAttribution=Attribution(id); }
        /// <summary>
        /// Stamps the check time in UTC and copies licence data keyed by the same source id.
        /// </summary>
        internal static OpportunityNationalReport Report(string id,string url){return new OpportunityNationalReport{CheckedUtc=DateTime.UtcNow,SourceUrl=url,License=LicenceId(id),LicenseUrl=LicenceUrl(id),Attribution=Attribution(id)};}
        /// <summary>
        /// Call this after Notices is filled, because it overwrites each notice's coverage. With 3
        /// notices, 5 requests and Limited false, the summary starts "3 distinct source records; 5
        /// requests. Requested bounded window inspected. ".
        /// </summary>
        internal static void Finish(OpportunityNationalReport r,string coverage){r.Coverage=coverage;r.Summary=r.Notices.Count+" distinct source records; "+r.Requests+" requests. "+(r.Limited?"PARTIAL inspected coverage. ":"Requested bounded window inspected. ")+coverage; foreach(OpportunityNotice n in r.Notices){n.SourceCoverage=coverage;n.QueryCoverage=r.Summary;}}
        /// <summary>
        /// Only a trailing Z or ±hh:mm counts as an explicit zone. Null is treated as empty, and
        /// anything else gives "unknown".
        /// </summary>
        internal static string Zone(string raw){ var z=Regex.Match(raw??"","(Z|[+-][0-9]{2}:[0-9]{2})$");return z.Success?z.Value:"unknown"; }
        /// <summary>
        /// Dictionaries merge key by key, and a null in next removes the key. Non-empty lists whose
        /// items all carry an id merge by id, so old [{id:1}] plus next [{id:2}] gives both. Any
        /// other value, including an empty list, replaces the old one.
        /// </summary>
        internal static object Merge(object old,object next){var dict=next as Dictionary<string,object>;if(dict!=null){var o=new Dictionary<string,object>(StringComparer.Ordinal);var old_dict=old as Dictionary<string,object>;if(old_dict!=null)foreach(var p in old_dict)o[p.Key]=p.Value;foreach(var p in dict){object prior;o.TryGetValue(p.Key,out prior);if(p.Value==null)o.Remove(p.Key);else o[p.Key]=Merge(prior,p.Value);}return o;}var list=next as List<object>;var current=old as List<object>;if(list!=null&&current!=null&&list.Count>0&&list.All(x=>MiniJson.Str(x,"id")!="")){var result=new List<object>(current);foreach(object item in list){string id=MiniJson.Str(item,"id");int existing=result.FindIndex(x=>MiniJson.Str(x,"id")==id);if(existing<0)result.Add(item);else result[existing]=Merge(result[existing],item);}return result;}return next;}
        /// <summary>
        /// Accepts 1 to 150 releases, and the first release's ocid sets the identity that every
        /// other release must share.
        /// </summary>
        internal static OpportunityNotice Ocds(List<object> releases,string source,string country,bool complete){ if(releases.Count==0||releases.Count>150) throw new FormatException("OCDS record has no releases or exceeds 150 releases."); object first=releases[0]; string procedure=MiniJson.Str(first,"ocid"); if(procedure==""||!Regex.IsMatch(procedure,@"^[A-Za-z0-9_.\-/]+$")) throw new FormatException("Missing/invalid OCDS process identity.");
 // Each release needs a parseable date with an explicit zone so that releases can be ordered. The
 // sort keeps input order for equal timestamps, and any such tie is then marked ambiguous before
 // the releases are merged from oldest to newest.
 var dated=new List<KeyValuePair<DateTimeOffset,object>>(); foreach(object r in releases){if(MiniJson.Str(r,"ocid")!=procedure)throw new FormatException("Mixed OCDS process identities.");string raw=MiniJson.Str(r,"date");DateTimeOffset parsed;if(!DateTimeOffset.TryParse(raw,CultureInfo.InvariantCulture,DateTimeStyles.None,out parsed)||Zone(raw)=="unknown")throw new FormatException("OCDS release version has no comparable timestamp.");dated.Add(new KeyValuePair<DateTimeOffset,object>(parsed,r));}dated=dated.OrderBy(x=>x.Key).ToList();
 // OCDS releases are append-only scope/amendment facts. Later releases may add tenderers,
 // awards or contracts and therefore must not hide earlier lifecycle/scope evidence.
 bool ambiguous=dated.GroupBy(x=>x.Key).Any(x=>x.Count()>1);object latest=null;foreach(var r in dated)latest=Merge(latest,r.Value);
 // The compiled view must contain a tender. Status, title and deadline come from the merged
 // result, not from any single release.
 object tender=MiniJson.Node(latest,"tender");if(tender==null)throw new FormatException("OCDS record has no tender evidence.");string status=MiniJson.Str(tender,"status");string title=MiniJson.Str(tender,"title");string deadline=MiniJson.Str(tender,"tenderPeriod","endDate");
 // Awards that are cancelled or unsuccessful don't count, but any contract at all counts as award
 // evidence.
 bool award=((MiniJson.Node(latest,"awards") as List<object>)??new List<object>()).Any(x=>MiniJson.Str(x,"status")!="cancelled"&&MiniJson.Str(x,"status")!="unsuccessful")||(MiniJson.Node(latest,"contracts") as List<object>??new List<object>()).Count>0;
 // Checks every release separately, so a cancellation status or tenderCancellation tag stays in
 // effect even after a later release reactivates the tender.
 bool priorCancellation=dated.Any(x=>CancelledStatus(MiniJson.Str(x.Value,"tender","status"))||(MiniJson.Node(x.Value,"tag") as List<object>??new List<object>()).Any(tag=>Convert.ToString(tag,CultureInfo.InvariantCulture)=="tenderCancellation"));
 bool cancelled=CancelledStatus(status)||priorCancellation;
 // Open requires all six conditions. An active, complete, unambiguous, award-free record with an
 // empty title is still not open.
 bool open=status=="active"&&!award&&!cancelled&&complete&&!ambiguous&&title!="";
 // LifecycleState is chosen in priority order: cancelled, awarded, planned, review when incomplete
 // or ambiguous, open, closed, then review. For example, an active record with an empty title
 // falls through to the final review.
 var o=new OpportunityNotice{Id=source+":"+procedure,SourceId=source,Provider="NATIONAL",Country=country,ProcedureId=procedure,NoticeIdentifier=procedure,NoticeVersion=MiniJson.Str(latest,"id"),Title=title==""?procedure:title,Description=MiniJson.Str(tender,"description"),Buyer=MiniJson.Str(latest,"buyer","name"),BuyerId=MiniJson.Str(latest,"buyer","id"),PublicationRaw=MiniJson.Str(dated[0].Value,"date"),UpdatedRaw=MiniJson.Str(latest,"date"),DeadlineRaw=deadline,DeadlineZone=Zone(deadline),DeadlinePrecision=Zone(deadline)=="unknown"?(deadline.Length==10?"date":"local-time"):"instant",SourceStatus=status,FeedOpen=open,Cancelled=cancelled,Stage=cancelled?"cancelled":award?"award":(status=="planning"||status=="planned")?"planning":"tender",LifecycleState=cancelled?"cancelled":award?"awarded":(status=="planning"||status=="planned")?"planned":(!complete||ambiguous)?"review":open?"open":(status=="complete"||status=="unsuccessful")?"closed":"review",LifecycleNeedsReview=!complete||ambiguous||title=="",StatusReason="OCDS tender.status="+status+(award?"; award/contract evidence present":"")+(!complete?"; incomplete release chain":"")+(ambiguous?"; simultaneous incomparable releases":""),RetrievedUtc=DateTime.UtcNow,SourceLanguage="es",DetailsComplete=false,DetailNote="Source release history reconciled; attachments remain unread manual evidence."};
 // ValueKind is "estimated" only when Positive found a non-zero amount.
 o.Value=Positive(tender,"value","amount");o.Currency=MiniJson.Str(tender,"value","currency");o.ValueKind=o.Value==null?"":"estimated";o.NoticeType=MiniJson.Str(tender,"procurementMethodDetails");
 // Collects ids of lots that any release marked cancelled or withdrawn.
 var requested=new HashSet<string>(StringComparer.Ordinal);
 // Walks releases from oldest to newest, recording each version id and the per-release tender and
 // lot statuses, with locators naming the release so that history stays traceable.
 for(int i=0;i<dated.Count;i++){var r=dated[i].Value;string version=MiniJson.Str(r,"id");o.PreviousNoticeIds.Add(version);Fields(o,r,new[]{"id","date"});string releaseStatus=MiniJson.Str(r,"tender","status");if(releaseStatus!="")o.SourceFields.Add(new OpportunitySourceField{Name="tender.status",Value=releaseStatus,Locator="release "+version+" / tender.status"});foreach(object lot in Lots(MiniJson.Node(r,"tender"))){string lotId=MiniJson.Str(lot,"id"),lotStatus=MiniJson.Str(lot,"status"),lotDeadline=MiniJson.Str(lot,"tenderPeriod","endDate"),locator="release "+version+" / tender.lots[id="+lotId+"]";if(CancelledStatus(lotStatus)&&lotId!="")requested.Add(lotId);o.SourceFields.Add(new OpportunitySourceField{Name="lot.id",Value=lotId,Locator=locator});o.SourceFields.Add(new OpportunitySourceField{Name="lot.status",Value=lotStatus,Locator=locator+".status"});if(lotDeadline!="")o.SourceFields.Add(new OpportunitySourceField{Name="lot.tenderPeriod.endDate",Value=lotDeadline,Locator=locator+".tenderPeriod.endDate"});}}
 // Marks a conflict for a lot with an empty or duplicate id, for a lot that is inactive or was
 // once cancelled while the process is active, or for a lot deadline that differs from the tender
 // deadline. A lot deadline beside an empty tender deadline also conflicts.
 bool lotConflict=false;var lots=Lots(tender);var current=new HashSet<string>(StringComparer.Ordinal);foreach(object lot in lots){string lotId=MiniJson.Str(lot,"id"),lotStatus=MiniJson.Str(lot,"status"),lotDeadline=MiniJson.Str(lot,"tenderPeriod","endDate");if(lotId==""||!current.Add(lotId))lotConflict=true;else o.LotIdentifiers.Add(lotId);if(status=="active"&&(lotStatus!="active"||requested.Contains(lotId)))lotConflict=true;if(lotDeadline!=""&&!SameDeadline(deadline,lotDeadline)){o.LotDeadlineAmbiguous=true;lotConflict=true;}}if(requested.Count>0&&lots.Count==0)lotConflict=true;
 // A past cancellation sets ProcedureTerminated even if the current status is active, in which
 // case review is flagged.
 if(priorCancellation){o.ProcedureTerminated=true;o.StatusReason+="; prior source cancellation retained; reopening not verified";if(status=="active")o.LifecycleNeedsReview=true;}
 // A lot conflict always closes the feed. A planned state becomes review, but cancelled and
 // awarded states are kept.
 if(lotConflict){o.FeedOpen=false;o.LifecycleNeedsReview=true;if(!o.Cancelled&&o.LifecycleState!="awarded")o.LifecycleState="review";o.StatusReason+="; lot scope/status/deadline conflicts require review";o.DetailNote+=" Lot-specific statuses and deadlines are preserved in source fields; process-level open status is insufficient.";}Fields(o,tender,new[]{"id","status","submissionMethodDetails","procurementMethodDetails"});
 // Allows at most 1000 items. Each quantity goes through Positive, so a negative quantity aborts
 // the whole record.
 var items=MiniJson.Node(tender,"items") as List<object>??new List<object>();if(items.Count>1000)throw new FormatException("OCDS item budget exceeded.");foreach(object item in items)o.Items.Add(new OpportunityItem{Id=MiniJson.Str(item,"id"),Description=MiniJson.Str(item,"description"),Quantity=Positive(item,"quantity"),Unit=MiniJson.Str(item,"unit","name"),Category=MiniJson.Str(item,"classification","description"),Locator="tender.items[id="+MiniJson.Str(item,"id")+"]"});
 // Document links are listed but not fetched, and the licence is applied last.
 foreach(object d in MiniJson.Node(tender,"documents") as List<object>??new List<object>())o.Documents.Add(new OpportunityDocument{Id=MiniJson.Str(d,"id"),Url=MiniJson.Str(d,"url"),Title=MiniJson.Str(d,"description"),Type=MiniJson.Str(d,"documentType"),Locator="tender.documents",Note="Publisher document link; not downloaded or parsed."});License(o,source);return o;
 }
 /// <summary>
 /// Treats withdrawn the same as cancelled.
 /// </summary>
 static bool CancelledStatus(string status){ return status=="cancelled" || status=="withdrawn"; }
 /// <summary>
 /// A missing lots node gives an empty list. A non-list node, more than 1000 lots, or a lot that is
 /// not an object throws.
 /// </summary>
 static List<object> Lots(object tender){ object lots=MiniJson.Node(tender,"lots");if(lots==null)return new List<object>();List<object> result=Array(lots,"OCDS lots");if(result.Count>1000)throw new FormatException("OCDS lot budget exceeded.");foreach(object item in result)Map(item,"OCDS lot");return result; }
 /// <summary>
 /// Identical non-empty strings match at once. Otherwise both values need explicit zones and must
 /// parse to the same instant, so T10:00Z matches T05:00-05:00.
 /// </summary>
 static bool SameDeadline(string a,string b){ if(a==b&&a!="")return true;DateTimeOffset da,db;return Zone(a)!="unknown"&&Zone(b)!="unknown"&&DateTimeOffset.TryParse(a,CultureInfo.InvariantCulture,DateTimeStyles.None,out da)&&DateTimeOffset.TryParse(b,CultureInfo.InvariantCulture,DateTimeStyles.None,out db)&&da==db; }
 }
}
