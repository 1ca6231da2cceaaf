/*
 * Fetches public tender notices for Canada and Colombia and turns each record into an
 * OpportunityNotice that states its source, lifecycle, deadline precision and licence. The
 * Canadian source downloads one whole CSV snapshot (the open file, or a fiscal-year history file),
 * parses it with a bounded reader, and then filters it locally. The Colombian source pushes the
 * date, status and keyword filters into the query sent to the dataset endpoint and reads it page
 * by page. Both sources take their fetch function through the constructor, so a test can supply
 * canned text. Both treat a malformed record as a hard FormatException rather than skipping it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace ValroLor {
 public sealed class OpportunityCanadaSource:IOpportunityNationalSource{const string Open="https://canadabuys.canada.ca/opendata/pub/openTenderNotice-ouvertAvisAppelOffres.csv";readonly Func<string,Func<bool>,string> get;public string Id{get{return "ca-canadabuys";}}public string Name{get{return "CanadaBuys federal notices";}}public string Country{get{return "CA";}} public OpportunityCanadaSource():this(OpportunityNationalHttp.GetText){}internal OpportunityCanadaSource(Func<string,Func<bool>,string> fetch){if(fetch==null)throw new ArgumentNullException("fetch");get=fetch;}
  /// <summary>
  /// The historical file is chosen from the fiscal year of From. The check on the next line ensures
  /// that To falls in the same file.
  /// </summary>
  public OpportunityNationalReport Search(OpportunityNationalQuery q,Func<bool> cancel,Action<string> progress){OpportunityNationalQuery.Validate(q,Id);OpportunityNationalQuery.Check(cancel);string url=q.Historical?"https://canadabuys.canada.ca/opendata/pub/"+Fiscal(q.From)+"-TenderNotice-AvisAppelOffres.csv":Open;
   if(q.Historical&&Fiscal(q.From)!=Fiscal(q.To))throw new ArgumentException("Canada historical search must stay within one April–March fiscal year.");OpportunityNationalReport r=OpportunityAmericasData.Report(Id,url);if(progress!=null)progress(Name+": reading bounded UTF-8 CSV.");r.Requests=1;
   string text=get(url,cancel);OpportunityNationalQuery.Check(cancel);
   // A null body is rejected here together with an oversized one. Rows caps the total again at 32
   // Mi characters while parsing.
   if(text==null||text.Length>32*1024*1024)throw new FormatException("Canada CSV exceeds its 32 MB text budget.");
   bool limited;int inspected;
   List<OpportunityNotice> rows;using(StringReader sr=new StringReader(text))rows=ReadCsv(sr,20000,cancel,out limited,out inspected);
   // Limited is set when the reader stopped at its 20000-row budget with more input left. It is
   // also set when more rows matched than the PageSize×MaxPages cap, for example 3 pages × 50 =
   // 150 kept out of 180 matches.
   int max=q.PageSize*q.MaxPages;r.Notices=rows.Where(n=>OpportunityAmericasFilter.Match(n,q)).Take(max).ToList();r.Limited=limited||rows.Count(n=>OpportunityAmericasFilter.Match(n,q))>max;r.PagesRead=1;
   OpportunityAmericasData.Finish(r,"Federal government organisations only, not all Canadian public procurement. Official CSV snapshot, locally filtered by publication date and keywords; "+inspected+" rows inspected. Open file refreshes daily 07:00–08:30 UTC-05:00; SAP Ariba publications may lag until next day. Historical files are per fiscal year; award notices are separate. "+(r.Limited?"Record/window cap reached.":"CSV reached end of file."));return r;}
  /// <summary>
  /// Fiscal years run from April to March and are labelled by their starting year. 2024-03-15 gives
  /// "2023-2024", and 2024-04-01 gives "2024-2025".
  /// </summary>
  static string Fiscal(DateTime date){int fy=date.Month<4?date.Year-1:date.Year;return fy+"-"+(fy+1);}
  public OpportunityNotice Refresh(OpportunityNotice n,Func<bool> cancel){
   if(n==null||n.SourceId!=Id||string.IsNullOrEmpty(n.NoticeIdentifier))throw new ArgumentException("Wrong Canada notice identity.");
   OpportunityNationalQuery.Check(cancel);
   // Refresh always reads the open snapshot, even for a notice found through a historical file.
   // Such a notice therefore fails the lookup below.
   string text=get(Open,cancel);OpportunityNationalQuery.Check(cancel);bool limited;int inspected;List<OpportunityNotice> rows;using(StringReader sr=new StringReader(text))rows=ReadCsv(sr,20000,cancel,out limited,out inspected);
   var matches=rows.Where(x=>x.NoticeIdentifier==n.NoticeIdentifier).ToList();
   // ReadCsv already throws on a repeated reference number, so the count here is 0 or 1. Zero
   // means the notice is no longer in the open file.
   if(matches.Count!=1)throw new FormatException("Canada notice is absent from the inspected open snapshot; its current status is unverified. Search the relevant fiscal-year history for source evidence.");
   return matches[0];}
  public static List<OpportunityNotice> ParseCsv(TextReader input,int maxRows,Func<bool> cancel){bool limited;int inspected;return ReadCsv(input,maxRows,cancel,out limited,out inspected);}
  /// <summary>
  /// Returns the parsed notices. Through the out parameters it also reports how many data rows were
  /// consumed and whether rows remained unread.
  /// </summary>
  static List<OpportunityNotice> ReadCsv(TextReader input,int maxRows,Func<bool> cancel,out bool limited,out int rows){if(input==null||maxRows<1||maxRows>20000)throw new ArgumentException("Invalid Canada CSV reader or row budget.");
   // The byte order mark may survive decoding as U+FEFF. It is trimmed so that the first column
   // name still matches by ordinal lookup.
   int chars=0;var header=Row(input,cancel,ref chars);if(header==null)throw new FormatException("Canada CSV is empty.");if(header.Count>0)header[0]=header[0].TrimStart('\uFEFF');
   var columns=new Dictionary<string,int>(StringComparer.Ordinal);for(int i=0;i<header.Count;i++){if(columns.ContainsKey(header[i]))throw new FormatException("Duplicate Canada CSV column.");columns.Add(header[i],i);}
   foreach(string required in new[]{"title-titre-eng","referenceNumber-numeroReference","tenderClosingDate-appelOffresDateCloture","tenderStatus-appelOffresStatut-eng"})if(!columns.ContainsKey(required))throw new FormatException("Missing Canada CSV column: "+required);
   var result=new List<OpportunityNotice>();var ids=new HashSet<string>();limited=false;rows=0;
   // Limited is true only if the row budget is hit while input remains. A file with exactly
   // maxRows rows is not marked as limited. A line that parses to one empty field is a blank line;
   // it is skipped and does not count toward the budget.
   for(;;){OpportunityNationalQuery.Check(cancel);if(rows>=maxRows){limited=input.Peek()!=-1;break;}var values=Row(input,cancel,ref chars);if(values==null)break;if(values.Count==1&&values[0]=="")continue;
     if(values.Count!=header.Count)throw new FormatException("Truncated or inconsistent Canada CSV row.");rows++;
     // Optional columns that are absent from the header read as "". Only the four columns checked
     // above are guaranteed.
     Func<string,string> v=k=>{int i;return columns.TryGetValue(k,out i)?values[i]:"";};
     string id=v("referenceNumber-numeroReference"),title=v("title-titre-eng");if(string.IsNullOrWhiteSpace(id)||id.Length>200||id.Any(char.IsControl)||title=="")throw new FormatException("Canada CSV notice lacks a stable identifier/title.");
     if(!ids.Add(id))throw new FormatException("Repeated Canada notice identity; multiple versions require source review.");
     string status=v("tenderStatus-appelOffresStatut-eng"),stage=v("noticeType-avisType-eng"),raw=v("tenderClosingDate-appelOffresDateCloture");
     // Planning stages are recognised from the notice type, not the status. They keep a notice out
     // of the open feed even when its status is Open.
     bool planning=Regex.IsMatch(stage,"request for information|expression of interest|planned|prior information",RegexOptions.IgnoreCase);
     // The cancelled test ignores case, but the feed test needs status to equal "Open" exactly.
     bool cancelled=string.Equals(status,"Cancelled",StringComparison.OrdinalIgnoreCase);bool feed=status=="Open"&&!planning;
     // A closing date with no zone that matches the plain ISO local form (for example
     // "2024-05-01T14:00:00") is read as fixed UTC-05:00 local time. Any other unknown form keeps
     // zone "unknown".
     string zone=OpportunityAmericasData.Zone(raw);bool fixedMinus5=zone=="unknown"&&Regex.IsMatch(raw,@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d+)?$");
     // Precision is "local-time" for that fixed-offset case, "instant" when Zone found an offset,
     // and "date" for a 10-character value such as "2024-05-01". Otherwise it is empty. Lifecycle
     // precedence is cancelled, then planned, then open, then Expired as closed, then review.
     var notice=new OpportunityNotice{Id="ca-canadabuys:"+id,SourceId="ca-canadabuys",Provider="NATIONAL",Country="CA",NoticeIdentifier=id,ProcedureId=v("solicitationNumber-numeroSollicitation"),NoticeVersion=v("amendmentNumber-numeroModification"),Title=title,Description=v("tenderDescription-descriptionAppelOffres-eng"),Buyer=v("contractingEntityName-nomEntitContractante-eng"),PublicationRaw=v("publicationDate-datePublication"),UpdatedRaw=v("amendmentDate-dateModification"),DeadlineRaw=raw,DeadlineZone=fixedMinus5?"UTC-05:00":zone,DeadlinePrecision=fixedMinus5?"local-time":zone!="unknown"?"instant":raw.Length==10?"date":"",FeedOpen=feed,Cancelled=cancelled,SourceStatus=status,Stage=cancelled?"cancelled":planning?"planning":"tender",LifecycleState=cancelled?"cancelled":planning?"planned":feed?"open":status=="Expired"?"closed":"review",StatusReason="CanadaBuys tenderStatus="+status+"; noticeType="+stage,SourceLanguage="en/fr",RetrievedUtc=DateTime.UtcNow,DetailsComplete=false,DetailNote="Federal CSV metadata and source descriptions; documents remain manual evidence.",DeadlineNote=fixedMinus5?"Publisher documents tender closing timestamps in fixed UTC-05:00; raw CSV contains no numeric offset.":""};
     // The notice link is kept only if it is absolute https on canadabuys.canada.ca at port 443
     // with no user info. Otherwise the open CSV URL stands in as the source.
     Uri u;string the=v("noticeURL-URLavis-eng");notice.SourceUrl=Uri.TryCreate(the,UriKind.Absolute,out u)&&u.Scheme=="https"&&u.DnsSafeHost=="canadabuys.canada.ca"&&u.UserInfo==""&&u.Port==443?the:Open;
     OpportunityAmericasData.License(notice,"ca-canadabuys");
     // The locator counts the header as record 1, so the first data row is "CSV row 2". Empty
     // values are not recorded.
     foreach(string sf in new[]{"title-titre-fra","tenderDescription-descriptionAppelOffres-fra","amendmentNumber-numeroModification","tenderStatus-appelOffresStatut-eng","noticeType-avisType-eng","unspsc","tenderClosingDate-appelOffresDateCloture"})if(v(sf)!="")notice.SourceFields.Add(new OpportunitySourceField{Name=sf,Value=v(sf),Language=sf.EndsWith("-fra")?"fr":"en",Locator="CSV row "+(rows+1)+" / "+sf});result.Add(notice);}return result;}
  /// <summary>
  /// Reads one CSV record character by character. The total counter is shared across calls through
  /// ref to enforce the whole-file budget, while rec limits one record to 1 Mi characters.
  /// </summary>
  static List<string> Row(TextReader input,Func<bool> cancel,ref int total){var f=new List<string>();var b=new StringBuilder();bool q=false,afterQuote=false,any=false;int rec=0;
   // At end of input a line feed is substituted for the missing character, but the eof branch
   // below handles that case before the delimiter branch sees it.
   for(;;){int r=input.Read();bool eof=r<0;char c=eof?'\n':(char)r;if(!eof)any=true;
    if(!eof&&(++total>32*1024*1024||++rec>1024*1024))throw new FormatException("Canada CSV text/record budget exceeded.");
    // Cancellation is polled every 1024 characters, whenever the low ten bits of total are zero.
    if(!eof&&(total&1023)==0)OpportunityNationalQuery.Check(cancel);
    // Null signals that no characters were left at all. Input that ends without a newline still
    // yields its last field.
    if(eof){if(q)throw new FormatException("Unterminated Canada quoted CSV field.");if(!any&&f.Count==0&&b.Length==0)return null;f.Add(b.ToString());return f;}
    // Inside quotes, a doubled quote adds one literal quote, and a single quote closes the field.
    // Commas and line breaks stay as data.
    if(q){if(c=='"'){if(input.Peek()=='"'){input.Read();total++;rec++;b.Append('"');}else{q=false;afterQuote=true;}}else b.Append(c);}
    else if(c==','||c=='\r'||c=='\n'){f.Add(b.ToString());if(f.Count>200)throw new FormatException("Canada CSV column budget exceeded.");b.Length=0;afterQuote=false;
      // Either CR or LF ends a record. A CR followed by LF is consumed as a single terminator.
      if(c!=','){if(c=='\r'&&input.Peek()=='\n'){input.Read();total++;}return f;}}
    else if(c=='"'){if(b.Length>0||afterQuote)throw new FormatException("Unexpected quote in Canada CSV field.");q=true;}
    else{if(afterQuote)throw new FormatException("Unexpected characters after Canada quoted field.");b.Append(c);}
    // Limits a single field to 512 Ki characters; quoted content counts too.
    if(b.Length>512*1024)throw new FormatException("Canada CSV field budget exceeded.");
   }}
 }
 public sealed class OpportunityColombiaSource:IOpportunityNationalSource{const string Endpoint="https://www.datos.gov.co/resource/p6dx-8zbt.json";readonly Func<string,Func<bool>,string> get;public string Id{get{return "co-secop2";}}public string Name{get{return "Colombia SECOP II";}}public string Country{get{return "CO";}} public OpportunityColombiaSource():this(OpportunityNationalHttp.GetText){}internal OpportunityColombiaSource(Func<string,Func<bool>,string> fetch){if(fetch==null)throw new ArgumentNullException("fetch");get=fetch;}
  /// <summary>
  /// The publication window is half-open, from From at midnight up to but not including the day
  /// after To. Single quotes are doubled, and % and _ become spaces, so keywords cannot act as LIKE
  /// wildcards. Both sides are upper-cased so matching ignores case.
  /// </summary>
  string Where(OpportunityNationalQuery q){string w="fecha_de_publicacion_del >= '"+q.From.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)+"T00:00:00' AND fecha_de_publicacion_del < '"+q.To.Date.AddDays(1).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)+"T00:00:00'";if(!q.Historical)w+=" AND estado_del_procedimiento = 'Publicado'";if(!string.IsNullOrWhiteSpace(q.Keywords)){string k=q.Keywords.Trim().Replace("'","''").Replace("%"," ").Replace("_"," ");w+=" AND (upper(nombre_del_procedimiento) like '%"+k.ToUpperInvariant()+"%' OR upper(descripci_n_del_procedimiento) like '%"+k.ToUpperInvariant()+"%')";}return w;}
  /// <summary>
  /// Ordering by id_del_proceso keeps offsets stable between pages. The ids set spans all pages and
  /// catches rows repeated across page boundaries.
  /// </summary>
  public OpportunityNationalReport Search(OpportunityNationalQuery q,Func<bool> cancel,Action<string> progress){OpportunityNationalQuery.Validate(q,Id);OpportunityNationalReport r=OpportunityAmericasData.Report(Id,Endpoint);var ids=new HashSet<string>();string where=Where(q);for(int p=0;p<q.MaxPages;p++){OpportunityNationalQuery.Check(cancel);string url=Endpoint+"?$limit="+q.PageSize+"&$offset="+(p*q.PageSize)+"&$order=id_del_proceso&$where="+Uri.EscapeDataString(where);
   // A page shorter than PageSize ends the search. A full final page sets Limited because more
   // rows may exist. Cancellation always propagates. A source failure after at least one page is
   // downgraded to a warning with Limited set, and a first-page failure or any other error
   // rethrows.
   if(progress!=null)progress(Name+": page "+(p+1));try{r.Requests++;var a=OpportunityAmericasData.Array(OpportunityAmericasData.Json(get(url,cancel)),"SECOP process list");OpportunityNationalQuery.Check(cancel);if(a.Count>q.PageSize)throw new FormatException("SECOP exceeded requested page size.");r.PagesRead++;foreach(var row in a){var n=FromRow(row);if(!ids.Add(n.Id))throw new FormatException("Repeated SECOP process/page identity.");r.Notices.Add(n);}if(a.Count<q.PageSize)break;if(p==q.MaxPages-1)r.Limited=true;}catch(OperationCanceledException){throw;}catch(Exception ex){if(!OpportunityAmericasData.SourceFailure(ex)||r.PagesRead==0)throw;r.Limited=true;r.Warnings.Add("Later SECOP page failed: "+ex.Message);break;}}
   OpportunityAmericasData.Finish(r,"Daily SECOP II process dataset; publication-date window, filtered within inspected pages. Includes drafts, market consultations and historical process states; source calendar dates do not establish exact bid closing times.");return r;}
  /// <summary>
  /// When NoticeIdentifier is empty, the identifier is recovered from the "co-secop2:" prefix of
  /// Id. Asking for $limit=2 lets a duplicate show up as ambiguity instead of going unnoticed.
  /// </summary>
  public OpportunityNotice Refresh(OpportunityNotice n,Func<bool> cancel){if(n==null||n.SourceId!=Id)throw new ArgumentException("Wrong SECOP source.");string id=n.NoticeIdentifier;if(id=="")id=n.Id.StartsWith(Id+":",StringComparison.Ordinal)?n.Id.Substring(Id.Length+1):"";if(!Regex.IsMatch(id,"^CO1\\.REQ\\.[0-9]+$"))throw new FormatException("Invalid SECOP process identifier.");OpportunityNationalQuery.Check(cancel);var rows=OpportunityAmericasData.Array(OpportunityAmericasData.Json(get(Endpoint+"?$limit=2&$where="+Uri.EscapeDataString("id_del_proceso = '"+id+"'"),cancel)),"SECOP exact process");OpportunityNationalQuery.Check(cancel);if(rows.Count!=1)throw new FormatException("SECOP exact process was missing or ambiguous.");var n2=FromRow(rows[0]);if(n2.NoticeIdentifier!=id)throw new FormatException("SECOP identity changed.");return n2;}
  public static OpportunityNotice ParseNotice(string json){return FromRow(OpportunityAmericasData.Json(json));}
  static OpportunityNotice FromRow(object row){OpportunityAmericasData.Map(row,"SECOP process");string id=MiniJson.Str(row,"id_del_proceso");if(!Regex.IsMatch(id,"^CO1\\.REQ\\.[0-9]+$"))throw new FormatException("SECOP process identity is missing/invalid.");string title=MiniJson.Str(row,"nombre_del_procedimiento");if(title=="")throw new FormatException("SECOP process title is missing.");
   // The open feed needs the exact status "Publicado", the offer-submission phase, and no award,
   // planning modality or cancellation. In the modality pattern, "." matches any single character.
   string status=MiniJson.Str(row,"estado_del_procedimiento"),phase=MiniJson.Str(row,"fase"),modality=MiniJson.Str(row,"modalidad_de_contratacion"),awarded=MiniJson.Str(row,"adjudicado");bool award=Regex.IsMatch(awarded,"^(si|sí|yes)$",RegexOptions.IgnoreCase)||Regex.IsMatch(status,"adjudic|seleccionado",RegexOptions.IgnoreCase);bool planning=Regex.IsMatch(modality,"solicitud de informaci|consulta|manifestaci.n de inter",RegexOptions.IgnoreCase);bool cancelled=Regex.IsMatch(status,"cancel|revoc|anula",RegexOptions.IgnoreCase);bool feed=status=="Publicado"&&phase=="Presentación de oferta"&&!award&&!planning&&!cancelled;
   // An open-feed row is given lifecycle "review" with LifecycleNeedsReview set, not "open",
   // because the deadline is only a calendar date. An empty status also raises the review flag.
   var no=new OpportunityNotice{Id="co-secop2:"+id,SourceId="co-secop2",Provider="NATIONAL",Country="CO",NoticeIdentifier=id,ProcedureId=id,Title=title,Description=MiniJson.Str(row,"descripci_n_del_procedimiento"),Buyer=MiniJson.Str(row,"entidad"),BuyerId=MiniJson.Str(row,"nit_entidad"),PublicationRaw=MiniJson.Str(row,"fecha_de_publicacion_del"),UpdatedRaw=MiniJson.Str(row,"fecha_de_ultima_publicaci"),DeadlineRaw=MiniJson.Str(row,"fecha_de_recepcion_de"),DeadlineZone="unknown",DeadlinePrecision="date",SourceStatus=status,FeedOpen=feed,Cancelled=cancelled,Stage=cancelled?"cancelled":award?"award":planning?"planning":"tender",LifecycleState=cancelled?"cancelled":award?"awarded":planning?"planned":feed?"review":status=="Cerrado"||phase=="Evaluación"?"closed":"review",LifecycleNeedsReview=feed||status=="",DeadlineNote="SECOP publishes this field as calendar_date, commonly midnight; exact closing time and timezone require the official notice.",StatusReason="Procedure="+status+"; phase="+phase+"; modality="+modality+"; awarded="+awarded,RetrievedUtc=DateTime.UtcNow,SourceLanguage="es",Currency="COP",DetailsComplete=false,DetailNote="Public process dataset only; official bidding documents and exact closing time require review."};
   // A link that fails the https, host, port and user-info checks is replaced by an API query for
   // this exact process.
   string urlValue=MiniJson.Str(row,"urlproceso","url");Uri u;if(Uri.TryCreate(urlValue,UriKind.Absolute,out u)&&u.Scheme=="https"&&u.DnsSafeHost=="community.secop.gov.co"&&u.Port==443&&u.UserInfo=="")no.SourceUrl=urlValue;else no.SourceUrl=Endpoint+"?$where="+Uri.EscapeDataString("id_del_proceso='"+id+"'");
   // ValueKind is marked "estimated" only when a positive base price was found.
   no.Value=OpportunityAmericasData.Positive(row,"precio_base");no.ValueKind=no.Value.HasValue?"estimated":"";no.NoticeType=modality;OpportunityAmericasData.License(no,"co-secop2");OpportunityAmericasData.Fields(no,row,"id_del_proceso","referencia_del_proceso","fase","estado_del_procedimiento","id_estado_del_procedimiento","estado_de_apertura_del_proceso","estado_resumen","modalidad_de_contratacion","adjudicado","fecha_de_recepcion_de","fecha_de_apertura_de_respuesta","codigo_principal_de_categoria");return no;}
 }
}
