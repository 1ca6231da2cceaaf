/*
 * Searches World Bank procurement notices through its JSON search endpoint, reading at most two
 * pages, converting each row with Parse and filtering them locally. Parse checks the notice
 * identity, strips HTML from the notice text, builds a deadline from separate date and time
 * fields, and maps status and notice type to a stage and lifecycle. Refresh re-queries one notice
 * by id and passes the saved and fresh notices to RetainClosure. Report supplies the attribution
 * metadata shared by search reports and parsed notices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace ValroLor
{
 public sealed class OpportunityWorldBankSource:IOpportunityNationalSource
 {
  const string Base="https://search.worldbank.org/api/v2/procnotices",Coverage="Procurement notices for World Bank financed projects, including invitations, expressions of interest, prequalification, general procurement notices and awards. Project country/economy is not comprehensive government procurement coverage or supplier eligibility.";
  readonly Func<string,Func<bool>,string>get;
  public string Id{get{return"wb-procurement";}}public string Name{get{return"World Bank — financed projects";}}public string Country{get{return"";}}
  public OpportunityWorldBankSource():this(OpportunityNationalHttp.GetText){}internal OpportunityWorldBankSource(Func<string,Func<bool>,string>transport){if(transport==null)throw new ArgumentNullException("transport");get=transport;}
  /// <summary>
  /// Builds a fresh report on each call; Parse also uses one to stamp notice metadata.
  /// </summary>
  OpportunityNationalReport Report(){return EasternTenderData.Report(Base,Coverage,"Creative Commons Attribution 4.0 International (CC BY 4.0)","https://financesone.worldbank.org/procurement-notice/DS00979","Source: World Bank, Procurement Notices, CC BY 4.0; dates and status normalized by Harbor Lane Software; original notices remain authoritative.");}
  /// <summary>
  /// Identifiers must be OP followed by 8 to 12 digits; null is rejected like empty.
  /// </summary>
  static string Identity(string id){if(!Regex.IsMatch(id??"","^OP[0-9]{8,12}$"))throw new FormatException("World Bank notice identity is missing or invalid.");return id;}
  /// <summary>
  /// NumberStyles.None accepts only plain digits, so signs, spaces, decimals and values beyond int
  /// range all fail.
  /// </summary>
  static int Integer(object row,string field){int value;if(!int.TryParse(EasternTenderData.Str(row,field),NumberStyles.None,CultureInfo.InvariantCulture,out value)||value<0)throw new FormatException("World Bank response has invalid "+field+".");return value;}
  public OpportunityNationalReport Search(OpportunityNationalQuery query,Func<bool>cancelled,Action<string>progress)
  {OpportunityNationalQuery.Validate(query,Id);OpportunityNationalReport r=Report();HashSet<string>seen=new HashSet<string>(StringComparer.Ordinal);int total=0,inspected=0;
   // At most two pages are read, whatever MaxPages asks for.
   for(int page=0;page<Math.Min(query.MaxPages,2);page++)
   {OpportunityNationalQuery.Check(cancelled);int offset=page*query.PageSize;string url=Base+"?format=json&rows="+query.PageSize+"&os="+offset;if(progress!=null)progress("World Bank: procurement notice page "+(page+1)+" of at most two.");r.Requests++;
    // The response must echo the requested os and rows, return no more than PageSize rows, and not
    // be empty while total still lies beyond the offset; total is taken from each page.
    object root=EasternTenderData.Json(get(url,cancelled));OpportunityNationalQuery.Check(cancelled);var notices=EasternTenderData.Array(root,"procnotices",true);total=Integer(root,"total");if(Integer(root,"os")!=offset||Integer(root,"rows")!=query.PageSize||notices.Count>query.PageSize||(notices.Count==0&&total>offset))throw new FormatException("World Bank pagination envelope differs from its request.");r.PagesRead++;inspected+=notices.Count;
    // A duplicate within one page rejects the response. A duplicate across pages, from the index
    // shifting between requests, is kept once and marks the report partial. Surviving notices pass
    // through Within on the publication value, then Matches with the project country.
    var pageIds=new HashSet<string>(StringComparer.Ordinal);foreach(object row in notices){OpportunityNotice n=Parse(row);if(!pageIds.Add(n.NoticeIdentifier))throw new FormatException("World Bank duplicated a notice within a source page.");if(!seen.Add(n.NoticeIdentifier)){r.Limited=true;r.Warnings.Add("The changing source index overlapped pages; the duplicate was retained only once.");continue;}if(EasternTenderData.Within(n.PublicationRaw,query)&&EasternTenderData.Matches(n,query,n.Country,""))r.Notices.Add(n);}
    // Stops once the source total is reached; otherwise the last allowed page marks the report
    // partial. With MaxPages 5, total 120 and PageSize 50, offsets 0 and 50 reach 100, so Limited
    // is set.
    if(offset+notices.Count>=total)break;if(page+1>=Math.Min(query.MaxPages,2))r.Limited=true;
   }
   r.Summary="World Bank financed-project procurement: "+r.PagesRead+" pages and "+inspected+" records inspected; source reported "+total+" notices. Publication dates, project-country/economy names and keywords are filtered locally within this bounded current index, not a complete historical or national search. "+(r.Limited?"PARTIAL: additional source records or index overlap remain.":"Requested bounded source window ended.")+" Deadline date containers ending midnight-Z do not establish a UTC bid deadline when a separate local time is supplied.";return r;
  }
  public OpportunityNotice Refresh(OpportunityNotice notice,Func<bool>cancelled)
  {if(notice==null||notice.SourceId!=Id)throw new ArgumentException("Select a World Bank source record.");string id=Identity(notice.NoticeIdentifier);if(notice.Id!=Id+":"+id)throw new ArgumentException("World Bank saved identity is inconsistent.");OpportunityNationalQuery.Check(cancelled);
    // The id query must return exactly one row, a total of 1 and the same id, or the refresh
    // fails.
    object root=EasternTenderData.Json(get(Base+"?format=json&rows=1&os=0&id="+id,cancelled));OpportunityNationalQuery.Check(cancelled);var rows=EasternTenderData.Array(root,"procnotices",true);if(rows.Count!=1||Integer(root,"total")!=1||EasternTenderData.Str(rows[0],"id")!=id)throw new FormatException("World Bank exact notice response is absent or has another identity.");var current=Parse(rows[0]);EasternTenderData.RetainClosure(notice,current);return current;
  }
  OpportunityNotice Parse(object row)
  {if(!(row is Dictionary<string,object>))throw new FormatException("World Bank notice must be an object.");string id=Identity(EasternTenderData.Str(row,"id"));string type=EasternTenderData.Str(row,"notice_type"),status=EasternTenderData.Str(row,"notice_status");string title=EasternTenderData.Str(row,"bid_description"),rawHtml=EasternTenderData.Str(row,"notice_text");if(title==""&&rawHtml=="")throw new FormatException("World Bank notice has no procurement description.");string description=Plain(rawHtml);bool truncated=description.Length>262144;if(truncated)description=description.Substring(0,262144);
   // Title falls back to the notice type plus id, and ProcedureId is project_id with
   // /bid_reference_no appended when present. Every notice starts in review and is marked
   // incomplete.
   OpportunityNationalReport r=Report();string project=EasternTenderData.Str(row,"project_id"),bidRef=EasternTenderData.Str(row,"bid_reference_no");OpportunityNotice n=new OpportunityNotice{Id=Id+":"+id,SourceId=Id,Provider="NATIONAL",NoticeIdentifier=id,ProcedureId=project+(bidRef==""?"":"/"+bidRef),Title=title==""?type+" "+id:title,Description=description,Buyer=EasternTenderData.Str(row,"contact_organization"),Country=EasternTenderData.Str(row,"project_ctry_name"),PublicationRaw=EasternTenderData.Str(row,"noticedate"),UpdatedRaw=EasternTenderData.Str(row,"updatedate"),SourceUrl="https://projects.worldbank.org/en/projects-operations/procurement-detail/"+id,NoticeType=type,NoticeVersion=EasternTenderData.Str(row,"notice_version"),SourceStatus=status,Stage="review",LifecycleState="review",SourceLanguage=EasternTenderData.Str(row,"notice_lang_name"),RetrievedUtc=DateTime.UtcNow,DetailsComplete=false,DetailNote="Official notice fields and source-provided text inspected; attachments and complete eligibility requirements remain unreviewed."};EasternTenderData.Metadata(n,r);if(truncated){n.LifecycleNeedsReview=true;n.DetailNote+=" Long source text was truncated at the local text budget.";}
   // Only a leading yyyy-MM-dd that is a real calendar date is kept, so a date followed by
   // T00:00:00Z keeps just its date part.
   string sourceDate=EasternTenderData.Str(row,"submission_deadline_date"),sourceTime=EasternTenderData.Str(row,"submission_deadline_time");string exactDate="";DateTime probe;var datePart=Regex.Match(sourceDate,"^[0-9]{4}-[0-9]{2}-[0-9]{2}");if(datePart.Success&&DateTime.TryParseExact(datePart.Value,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out probe))exactDate=datePart.Value;
   string candidate=exactDate;
   // A time such as 14:30, optionally with seconds and a Z or offset, is joined to the date after
   // a T.
   if(exactDate!=""&&Regex.IsMatch(sourceTime,"^(?:[01][0-9]|2[0-3]):[0-5][0-9](?::[0-5][0-9])?(?:Z|[+-][0-9]{2}:[0-9]{2})?$"))candidate=exactDate+"T"+sourceTime;
   // A non-empty time that was not joined, including one with no usable date, is kept for manual
   // review and flags the lifecycle.
   EasternTenderData.Deadline(n,candidate);if(sourceTime!=""&&candidate==exactDate){n.LifecycleNeedsReview=true;n.DeadlineNote="Unrecognized source time retained for manual review.";}
   // When Deadline did not yield an instant, this note overwrites any note set above.
   if(candidate!=""&&n.DeadlinePrecision!="instant")n.DeadlineNote="The source date's midnight-Z container is not a bid-time offset. Separate submission time is local/unspecified; confirm the notice's place and time zone.";
   bool published=string.Equals(status,"Published",StringComparison.OrdinalIgnoreCase);
   // Cancellation-like statuses apply whether or not the notice is published. The other stages
   // apply only to published notices of the listed types, and anything else stays in review.
   if(Regex.IsMatch(status,"^(cancelled|canceled|withdrawn|revoked)$",RegexOptions.IgnoreCase)){n.Cancelled=true;n.Stage="cancelled";n.LifecycleState="cancelled";}
   else if(published&&(type=="Contract Award"||type=="Goods and Works Award"||type=="Small Contracts Award")){n.Stage="award";n.LifecycleState="awarded";}
   else if(published&&type=="General Procurement Notice"){n.Stage="planning";n.LifecycleState="planned";}
   else if(published&&(type=="Invitation for Bids"||type=="Request for Expression of Interest"||type=="Invitation for Prequalification")){n.Stage="tender";n.FeedOpen=true;EasternTenderData.OpenDeadline(n);}
   // A truncated notice left open is pushed back to review.
   if(truncated&&n.LifecycleState=="open")n.LifecycleState="review";
   EasternTenderData.Evidence(n,"title",n.Title,"bid_description");EasternTenderData.Evidence(n,"description",n.Description,"notice_text (HTML decoded to plain text)");EasternTenderData.Evidence(n,"project-id",project,"project_id");EasternTenderData.Evidence(n,"bid-reference",bidRef,"bid_reference_no");EasternTenderData.Evidence(n,"project-country",n.Country,"project_ctry_name");EasternTenderData.Evidence(n,"deadline-source-date",sourceDate,"submission_deadline_date");EasternTenderData.Evidence(n,"deadline-source-time",sourceTime,"submission_deadline_time");EasternTenderData.Evidence(n,"notice-type",type,"notice_type");EasternTenderData.Evidence(n,"source-status",status,"notice_status");return n;
  }
  /// <summary>
  /// Drops script and style blocks with their contents, turns block tags into newlines and other
  /// tags into spaces, then decodes entities last, so encoded angle brackets survive as text
  /// instead of being stripped as tags.
  /// </summary>
  static string Plain(string html){string s=Regex.Replace(html??"","<(script|style)\\b[^>]*>.*?</\\1\\s*>"," ",RegexOptions.IgnoreCase|RegexOptions.Singleline);s=Regex.Replace(s,"</?(?:p|div|br|tr|li|h[1-6])\\b[^>]*>","\n",RegexOptions.IgnoreCase);s=Regex.Replace(s,"<[^>]*>"," ");return WebUtility.HtmlDecode(s).Trim();}
 }
}
