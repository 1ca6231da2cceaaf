/*
 * Reads BOAMP notices from its open-data records API within a publication-date window, one page at
 * a time, and turns each JSON record into an OpportunityNotice. Search builds the date filter,
 * fetches each page through the injected transport, checks the total_count/results envelope and
 * paging arithmetic, and gathers notices into a report. A failed later page makes the report
 * partial, but a failure on the first page propagates. Refresh re-reads one notice by its idweb.
 * Notice maps the summary columns, overlays embedded eForms or FNSimple data, collects deadlines,
 * links and earlier-notice ids, then derives a lifecycle state from the notice type and state.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace ValroLor {
    public sealed class OpportunityFranceSource : IOpportunityNationalSource {
        private const string Endpoint="https://www.boamp.fr/api/explore/v2.1/catalog/datasets/boamp/records";
        private const string Licence="Licence Ouverte / Open Licence 2.0";
        private const string LicenceUrl="https://www.etalab.gouv.fr/licence-ouverte-open-licence/";
        private const string Coverage="BOAMP national and European notices, including some below-EU-threshold procurement. European records can overlap TED; this is not all French purchasing.";
        /// <summary>
        /// Transport that takes a request URL and a cancellation probe and returns the response
        /// body; every network read in Search and Refresh goes through it.
        /// </summary>
        private readonly Func<string,Func<bool>,string> get;
        public string Id { get { return "fr-boamp"; } }
        public string Name { get { return "France — BOAMP"; } }
        public string Country { get { return "FR"; } }
        public OpportunityFranceSource():this(OpportunityNationalHttp.GetText){}
        /// <summary>
        /// A null transport is rejected here, so later calls to get never need a null check.
        /// </summary>
        internal OpportunityFranceSource(Func<string,Func<bool>,string> transport){ if(transport==null) throw new ArgumentNullException("transport"); get=transport; }
        /// <summary>
        /// Wraps a value in single quotes for the where clause. Backslashes are doubled before
        /// quotes are escaped, so the backslash added for a quote is not doubled again: a'b becomes
        /// 'a\'b'.
        /// </summary>
        static string Literal(string value){ return "'"+value.Replace("\\","\\\\").Replace("'","\\'")+"'"; }
        /// <summary>
        /// The where text is escaped as one query value. Ordering by idweb after dateparution gives
        /// rows that share a publication date a fixed order, which offset paging depends on.
        /// </summary>
        static string Url(string where,int limit,int offset){ return Endpoint+"?limit="+limit.ToString(OpportunityNationalOcdsData.IC)+"&offset="+offset.ToString(OpportunityNationalOcdsData.IC)+"&where="+Uri.EscapeDataString(where)+"&order_by=dateparution%20desc%2Cidweb%20desc"; }
        /// <summary>
        /// Each report is stamped with the current UTC time and the licence constants; Notice
        /// reuses this attribution text so reports and notices carry identical wording.
        /// </summary>
        static OpportunityNationalReport Report(string url){ return new OpportunityNationalReport{CheckedUtc=DateTime.UtcNow,SourceUrl=url,Coverage=Coverage,License=Licence,LicenseUrl=LicenceUrl,Attribution="Direction de l'information légale et administrative (DILA), BOAMP, France; original notice URL and retrieval date retained."}; }
        /// <summary>
        /// Both date bounds are inclusive and formatted as yyyy-MM-dd. The report's SourceUrl is
        /// the first-page URL. Notices are keyed by id and version in seen. A network, IO or format
        /// failure after at least one page has been read ends the loop with a warning and a Limited
        /// report; any other exception, or a failure on the first page, is rethrown.
        /// </summary>
        public OpportunityNationalReport Search(OpportunityNationalQuery query,Func<bool> cancelled,Action<string> progress){ OpportunityNationalQuery.Validate(query,Id); string where="dateparution >= date'"+query.From.ToString("yyyy-MM-dd",OpportunityNationalOcdsData.IC)+"' AND dateparution <= date'"+query.To.ToString("yyyy-MM-dd",OpportunityNationalOcdsData.IC)+"'"; var report=Report(Url(where,query.PageSize,0)); var seen=new HashSet<string>(StringComparer.Ordinal); var coverage="Bounded BOAMP publication-date window "+query.From.ToString("yyyy-MM-dd",OpportunityNationalOcdsData.IC)+" through "+query.To.ToString("yyyy-MM-dd",OpportunityNationalOcdsData.IC)+"; at most "+query.MaxPages+" pages x "+query.PageSize+". Immutable notices do not establish absence of later changes.";
 // Keywords only add this warning; the request filter never includes them.
 if(!String.IsNullOrWhiteSpace(query.Keywords))report.Warnings.Add("Matching applies to inspected BOAMP evidence; this bounded publication query does not promise exhaustive keyword coverage.");
 // Paging must agree with the page's own rows. With PageSize 50 on page 2 (offset 100), 20 rows
 // need total ≥ 120, and 0 rows with total 130 is rejected. Duplicates are checked before any
 // notice is added, so a rejected page contributes nothing. With total 120, the loop stops after
 // page 2 because 150 ≥ 120. Limited is set only when MaxPages runs out before total is covered.
 // The offset product is computed before the try and checked, so an overflow propagates.
 for(int page=0;page<query.MaxPages;page++){ OpportunityNationalQuery.Check(cancelled); string url=Url(where,query.PageSize,checked(page*query.PageSize)); try{ if(progress!=null)progress("BOAMP: reading page "+(page+1)+" of at most "+query.MaxPages+"."); report.Requests++; string text=get(url,cancelled); OpportunityNationalQuery.Check(cancelled); long total; var notices=Parse(text,out total); if(notices.Count>query.PageSize || total<page*query.PageSize+notices.Count || (notices.Count==0&&total>page*query.PageSize))throw new FormatException("BOAMP returned inconsistent paging metadata."); foreach(var notice in notices){ if(!seen.Add(notice.Id+"|"+notice.NoticeVersion))throw new FormatException("BOAMP repeated an inspected record/page.");} report.PagesRead++; foreach(var notice in notices){ notice.QueryCoverage=coverage; report.Notices.Add(notice); } if((page+1)*query.PageSize>=total)break; if(page+1==query.MaxPages)report.Limited=true; }
 catch(OperationCanceledException){ throw; }
 catch(Exception error){ if(!(error is System.IO.IOException || error is WebException || error is FormatException))throw; if(report.PagesRead==0)throw; report.Limited=true; report.Warnings.Add("Later BOAMP page failed: "+error.Message); break; } }
 // A cancellation after the last page still aborts, so no report is returned.
 OpportunityNationalQuery.Check(cancelled); report.Summary="BOAMP: "+report.Notices.Count+" notices in "+report.PagesRead+" inspected pages. "+(report.Limited?"PARTIAL coverage. ":"Requested window inspected. ")+coverage+" "+Coverage; return report; }
        /// <summary>
        /// Only ids of the exact form fr-boamp:NN-N… are accepted, and the suffix after the colon
        /// is the idweb. The request asks for two rows so that a second match can surface and fail
        /// the total==1 check.
        /// </summary>
        public OpportunityNotice Refresh(OpportunityNotice notice,Func<bool> cancelled){ if(notice==null || notice.Provider!="NATIONAL" || notice.SourceId!=Id || !Regex.IsMatch(notice.Id??"","^fr-boamp:\\d{2}-\\d{1,8}$"))throw new ArgumentException("BOAMP refresh requires its exact publication identity."); var suffix=notice.Id.Substring(Id.Length+1); OpportunityNationalQuery.Check(cancelled); var text=get(Url("idweb="+Literal(suffix),2,0),cancelled); OpportunityNationalQuery.Check(cancelled); long total; var result=Parse(text,out total); if(total!=1 || result.Count!=1 || result[0].Id!=notice.Id)throw new FormatException("BOAMP exact notice identity did not match."); result[0].QueryCoverage="Exact BOAMP notice refresh; later linked notices and current process status require review."; return result[0]; }
        /// <summary>
        /// The envelope must contain a results list of at most 100 rows and a total_count of plain
        /// digits (NumberStyles.None allows no sign, spaces or separators) that is at least the row
        /// count. Any malformed row makes the whole page fail through Notice.
        /// </summary>
        static List<OpportunityNotice> Parse(string json,out long total){ object parsed=OpportunityNationalOcdsData.Json(json); var rows = OpportunityNationalOcdsData.Node(parsed,"results") as List<object>; if(rows==null || rows.Count>100 || !long.TryParse(OpportunityNationalOcdsData.Text(parsed,"total_count"),System.Globalization.NumberStyles.None,OpportunityNationalOcdsData.IC,out total) || total<0 || total<rows.Count)throw new FormatException("BOAMP response must contain a consistent total_count/results envelope."); return rows.Select(Notice).ToList(); }
        /// <summary>
        /// An element parsed as a dictionary keeps its text under "#text"; any other node is read
        /// as plain text.
        /// </summary>
        static string Value(object node){ return node is Dictionary<string,object>?OpportunityNationalOcdsData.Text(node,"#text"):OpportunityNationalOcdsData.Text(node); }
        /// <summary>
        /// A list of titulaire entries becomes one string: values are joined with "; ", empty ones
        /// are dropped and exact duplicates are removed. Any other shape is read as text.
        /// </summary>
        static string Suppliers(object row){ object node=OpportunityNationalOcdsData.Node(row,"titulaire"); var values=node as List<object>; if(values!=null)return String.Join("; ",values.Select(Value).Where(x=>x!="").Distinct(StringComparer.Ordinal).ToArray()); return OpportunityNationalOcdsData.Text(node); }
        /// <summary>
        /// Normalises an optional repeated element: missing gives an empty list and a single object
        /// gives a one-item list. Any other shape is a format error.
        /// </summary>
        static List<object> Many(object node){ if(node==null)return new List<object>(); var list=node as List<object>; if(list!=null)return list; if(node is Dictionary<string,object>)return new List<object>{node}; throw new FormatException("BOAMP structured record has an unsupported object/list shape."); }
        /// <summary>
        /// An embedded block may arrive as JSON text or as an already-parsed object. Missing and
        /// empty values both count as absent.
        /// </summary>
        static object Embedded(object row,string key){ object value=OpportunityNationalOcdsData.Node(row,key); if(value==null || (value is string && (string)value==""))return null; if(value is string)return OpportunityNationalOcdsData.Json((string)value); if(value is Dictionary<string,object>)return value; throw new FormatException("BOAMP embedded data must be JSON text or an object."); }
        /// <summary>
        /// Skips empty values and exact duplicates while keeping first-seen order. That order
        /// matters because deadlines[0] and PreviousNoticeIds[0] are used as fallbacks.
        /// </summary>
        static void Add(List<string> values,string value){ if(value!="" && !values.Contains(value))values.Add(value); }
        /// <summary>
        /// Joins a date and a time that each carry an optional offset. If both have offsets, they
        /// must be equal. The time's offset wins, otherwise the date's is used: date
        /// YYYY-MM-DD+02:00 with time 12:00:00 gives YYYY-MM-DDT12:00:00+02:00. Any unparsable part
        /// gives "", so callers can tell the two values could not be combined.
        /// </summary>
        static string Combine(string date,string time){ var d=Regex.Match(date??"","^(\\d{4}-\\d{2}-\\d{2})(Z|[+-]\\d{2}:\\d{2})?$"); var t=Regex.Match(time??"","^(\\d{2}:\\d{2}(?::\\d{2}(?:\\.\\d+)?)?)(Z|[+-]\\d{2}:\\d{2})?$"); if(!d.Success || !t.Success)return ""; if(d.Groups[2].Value!="" && t.Groups[2].Value!="" && d.Groups[2].Value!=t.Groups[2].Value)return ""; return d.Groups[1].Value+"T"+t.Groups[1].Value+(t.Groups[2].Value==""?d.Groups[2].Value:t.Groups[2].Value); }
        /// <summary>
        /// Walks the embedded data recursively, and depth beyond 32 is a format error. The at path
        /// grows as .key for objects and [i] for lists, which gives each document a locator such as
        /// record.donnees.EFORMS….cbc:URI.
        /// </summary>
        static void Links(OpportunityNotice n,object node,string at,int depth){
            if(node==null)return; if(depth>32)throw new FormatException("BOAMP link nesting exceeded its budget."); var dict=node as Dictionary<string,object>; if(dict!=null){
                foreach(var pair in dict){
                    // Only these two keys are link sources. A value is kept only if it is an
                    // absolute http or https URI with no user info and its exact text is not
                    // already listed.
                    if((pair.Key=="cbc:URI" || pair.Key=="urlDocConsul")){
                        var value=Value(pair.Value); Uri uri; if(Uri.TryCreate(value,UriKind.Absolute,out uri) && (uri.Scheme=="https"||uri.Scheme=="http") && uri.UserInfo=="" && !n.Documents.Any(x=>x.Url==value))n.Documents.Add(new OpportunityDocument{Id=at+"."+pair.Key,Url=value,Title="Publisher tender document link",Type="tender document link",Locator=at+"."+pair.Key,Note="Original publisher link; content not automatically downloaded or reviewed."});
                    }
                    // Recursion continues into matched keys as well, so nested links under a link
                    // element are still found.
                    Links(n,pair.Value,at+"."+pair.Key,depth+1);
                }
                return;
            }
            var items=node as List<object>; if(items!=null){ for(int i=0;i<items.Count;i++)Links(n,items[i],at+"["+i+"]",depth+1); }
        }
        /// <summary>
        /// Builds a notice from one result row. Summary columns give the defaults, and embedded
        /// data overrides them only with non-empty values.
        /// </summary>
        static OpportunityNotice Notice(object row){
            // idweb must be two digits, a dash and one to eight digits. The same pattern is what
            // Refresh later requires after the fr-boamp: prefix.
            if(!(row is Dictionary<string,object>))throw new FormatException("BOAMP notice must be an object."); string webId=OpportunityNationalOcdsData.Text(row,"idweb"); if(!Regex.IsMatch(webId,"^\\d{2}-\\d{1,8}$"))throw new FormatException("BOAMP notice lacks a valid published idweb."); string type=OpportunityNationalOcdsData.Text(row,"nature"),state=OpportunityNationalOcdsData.Text(row,"etat");
            // NoticeVersion starts empty, so the duplicate key in Search is id| unless eForms
            // supplies a version. DetailsComplete is always false here.
            var n=new OpportunityNotice{Id="fr-boamp:"+webId,SourceId="fr-boamp",Provider="NATIONAL",NoticeIdentifier=webId,NoticeVersion="",ProcedureId=OpportunityNationalOcdsData.Text(row,"contractfolderid"),Title=OpportunityNationalOcdsData.Text(row,"objet"),Description=OpportunityNationalOcdsData.Text(row,"objet"),SourceUrl="https://www.boamp.fr/pages/avis/?q=idweb:"+Uri.EscapeDataString(webId),Country="FR",Buyer=OpportunityNationalOcdsData.Text(row,"nomacheteur"),Supplier=Suppliers(row),PublicationRaw=OpportunityNationalOcdsData.Text(row,"dateparution"),SourceLanguage="fr",SourceStatus=type+"/"+state,NoticeType=type,RetrievedUtc=DateTime.UtcNow,DetailsComplete=false,SourceLicense=Licence,SourceLicenseUrl=LicenceUrl,SourceAttribution=Report("").Attribution,SourceCoverage=Coverage,QueryCoverage="Exact published BOAMP notice; current process/superseding notices not established.",LifecycleNeedsReview=true};
 OpportunityNationalOcdsData.Fields(n,row,"record","fr",0); object json=Embedded(row,"donnees"),manage=Embedded(row,"gestion"); if(json!=null)OpportunityNationalOcdsData.Fields(n,json,"record.donnees","fr",0); if(manage!=null)OpportunityNationalOcdsData.Fields(n,manage,"record.gestion","fr",0);
 // Deadline candidates start with the summary column and then the gestion index. selected stays
 // empty until a lot or FNSimple provides one.
 var deadlines=new List<string>(); Add(deadlines,OpportunityNationalOcdsData.Text(row,"datelimitereponse")); Add(deadlines,OpportunityNationalOcdsData.Text(manage,"INDEXATION","DATE_LIMITE_REPONSE")); string selected="";
 // The EFORMS node must hold exactly one notice document. Its version, type code and amount are
 // assigned even when empty, while identifier, title, description and CPV replace the summary
 // values only when present. If the summary and eForms procedure ids differ, the eForms one is
 // kept, and the notice is flagged ambiguous with a reason.
 var forms=OpportunityNationalOcdsData.Node(json,"EFORMS"); if(forms!=null){ var noticeParts=forms as Dictionary<string,object>; if(noticeParts==null || noticeParts.Count!=1)throw new FormatException("BOAMP eForms must identify one notice document."); var notice=noticeParts.Values.First(); string id=Value(OpportunityNationalOcdsData.Node(notice,"cbc:ID")); if(id!="")n.NoticeIdentifier=id; n.NoticeVersion=Value(OpportunityNationalOcdsData.Node(notice,"cbc:VersionID")); n.NoticeType=Value(OpportunityNationalOcdsData.Node(notice,"cbc:NoticeTypeCode")); string formProcedure=Value(OpportunityNationalOcdsData.Node(notice,"cbc:ContractFolderID")); if(formProcedure!=""){ if(n.ProcedureId!="" && n.ProcedureId!=formProcedure){n.StatusReason="Summary and eForms process identifiers disagree.";n.LotDeadlineAmbiguous=true;} n.ProcedureId=formProcedure; } string language=Value(OpportunityNationalOcdsData.Node(notice,"cbc:NoticeLanguageCode"));n.SourceLanguage=language==""?"fr":language; string title=Value(OpportunityNationalOcdsData.Node(notice,"cac:ProcurementProject","cbc:Name"));string description=Value(OpportunityNationalOcdsData.Node(notice,"cac:ProcurementProject","cbc:Description")); if(title!="")n.Title=title; if(description!="")n.Description=description; string cpv=Value(OpportunityNationalOcdsData.Node(notice,"cac:ProcurementProject","cac:MainCommodityClassification","cbc:ItemClassificationCode"));if(cpv!="")n.CpvCodes.Add(cpv); var amount=OpportunityNationalOcdsData.Node(notice,"cac:ProcurementProject","cac:RequestedTenderTotal","cbc:EstimatedOverallContractAmount");n.Value=OpportunityNationalOcdsData.Amount(Value(amount));n.Currency=OpportunityNationalOcdsData.Text(amount,"@currencyID");n.ValueKind="source estimated overall amount";
  // The first lot deadline that combines cleanly becomes selected. A lot with a date or time that
  // cannot be combined flags ambiguity instead of guessing an offset.
  foreach(var lot in Many(OpportunityNationalOcdsData.Node(notice,"cac:ProcurementProjectLot"))){ string identifier=Value(OpportunityNationalOcdsData.Node(lot,"cbc:ID")); if(identifier!="" && !n.LotIdentifiers.Contains(identifier))n.LotIdentifiers.Add(identifier); var period=OpportunityNationalOcdsData.Node(lot,"cac:TenderingProcess","cac:TenderSubmissionDeadlinePeriod"); string date=Value(OpportunityNationalOcdsData.Node(period,"cbc:EndDate")),time=Value(OpportunityNationalOcdsData.Node(period,"cbc:EndTime")); string lotDeadline=Combine(date,time); Add(deadlines,lotDeadline); if(selected==""&&lotDeadline!="")selected=lotDeadline; if((date!=""||time!="")&&lotDeadline==""){n.LotDeadlineAmbiguous=true;n.DeadlineNote="Lot date/time cannot be combined without guessing its timezone.";} }
  // Earlier-notice ids come from cbc:ID fields under document references or change sections of the
  // embedded eForms data.
  foreach(var field in n.SourceFields.Where(x=>x.Locator.StartsWith("record.donnees.",StringComparison.Ordinal) && (x.Locator.Contains("cac:NoticeDocumentReference")||x.Locator.Contains("efac:Changes")))) if(field.Name=="cbc:ID" || (field.Name=="#text" && field.Locator.Contains("cbc:ID")))Add(n.PreviousNoticeIds,field.Value); }
 // FNSimple builds a procedure id as buyer:local only when none exists yet and a buyer id is
 // present. A non-empty dateReceptionOffres overrides any lot-derived selected deadline.
 var fn=OpportunityNationalOcdsData.Node(json,"FNSimple"); if(fn!=null){ n.BuyerId=OpportunityNationalOcdsData.Text(fn,"organisme","codeIdentificationNational");string local=OpportunityNationalOcdsData.Text(fn,"initial","communication","identifiantInterne"); if(n.ProcedureId==""&&local!="")n.ProcedureId=n.BuyerId==""?"":n.BuyerId+":"+local; string desc=OpportunityNationalOcdsData.Text(fn,"initial","natureMarche","description"); if(desc!="")n.Description=desc; string title=OpportunityNationalOcdsData.Text(fn,"initial","natureMarche","intitule"); if(title!="")n.Title=title; string date=OpportunityNationalOcdsData.Text(fn,"initial","procedure","dateReceptionOffres");Add(deadlines,date); if(date!="")selected=date; string cpv=OpportunityNationalOcdsData.Text(fn,"initial","natureMarche","codeCPV","objetPrincipal","classPrincipale");if(cpv!="")n.CpvCodes.Add(cpv); }
 // Linked-notice columns are scanned for idweb-shaped tokens. Non-string values yield no matches.
 foreach(string key in new[]{"annonce_lie","annonces_anterieures"}){ object value=OpportunityNationalOcdsData.Node(row,key);foreach(Match match in Regex.Matches(value is string?(string)value:"","\\b\\d{2}-\\d{1,8}\\b"))Add(n.PreviousNoticeIds,match.Value); }
 // The first id wins, in the order eForms references, then annonce_lie, then annonces_anterieures.
 if(n.PreviousNoticeIds.Count>0)n.PreviousNoticeId=n.PreviousNoticeIds[0];
 if(n.Title=="" && n.Description=="")throw new FormatException("BOAMP notice has no source title/description.");
 // Without a preferred deadline, the first candidate (the summary column when present) is used.
 // Candidates that are not equivalent flag the notice, while the selected one is still applied.
 if(selected=="" && deadlines.Count>0)selected=deadlines[0]; OpportunityNationalOcdsData.Deadline(n,selected); if(deadlines.Count>1 && !OpportunityNationalOcdsData.EquivalentDeadlines(deadlines)){n.LotDeadlineAmbiguous=true;n.DeadlineNote="Summary/embedded/lot deadlines conflict or have different precision; all originals retained in source fields.";}
 // Only the embedded donnees block is searched for publisher links.
 Links(n,json,"record.donnees",0);
 // These flags are checked in a fixed precedence in the next line, so a notice that is both an
 // award and a correction is classed as awarded.
 bool cancelled=type=="ANNULATION"||state=="ANNULE"||n.NoticeType=="cancel"; bool completed=type=="ATTRIBUTION"||n.NoticeType.StartsWith("can-",StringComparison.Ordinal); bool update=type=="RECTIFICATIF"||state=="RECTIFICATIF"||state=="MODIFICATIF"||n.PreviousNoticeIds.Count>0;
 // The precedence is cancelled, then awarded, then update, then planned, and anything else is
 // review. For example, a RECTIFICATIF notice with earlier ids is classed as update.
 string lifecycle=cancelled?"cancelled":completed?"awarded":update?"update":type=="PREINFORMATION"||n.NoticeType.StartsWith("pin-",StringComparison.Ordinal)?"planned":"review";
 // FeedOpen is always false. Review is required for review and update states or for any deadline
 // ambiguity. StatusReason is appended to any earlier disagreement text rather than replacing it.
 n.LifecycleState=lifecycle;n.Stage=lifecycle=="awarded"?"award":lifecycle=="planned"?"planning":lifecycle;n.FeedOpen=false;n.Cancelled=cancelled;n.ProcedureTerminated=cancelled;n.LifecycleNeedsReview=lifecycle=="review"||lifecycle=="update"||n.LotDeadlineAmbiguous;n.StatusReason=(n.StatusReason==""?"":n.StatusReason+" ")+"Published BOAMP notice type/state "+type+"/"+state+"; latest process and superseding notices not established. "+(n.LotDeadlineAmbiguous?"Conflicting deadline evidence requires review.":"Receipt deadline alone does not prove present bid acceptance.");n.DetailNote="BOAMP public notice and embedded source fields only; publisher tender documents remain unread. European notices can duplicate TED.";
 return n; }
    }
}
