/*
 * Turns the ARCE feed of recent OCDS release events into notices. Each release link is reduced to
 * its process number, and each distinct process is hydrated from its record and a bounded set of
 * its releases, which are merged into one notice. Trusted vets every URL taken from the feed or
 * from a record. Search counts every fetch on its report, capping a search at 20 requests, while
 * Refresh rehydrates one saved notice with a budget of 32.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace ValroLor
{
 public sealed class OpportunityUruguaySource:IOpportunityNationalSource{const string Base="https://www.comprasestatales.gub.uy/ocds/";readonly Func<string,Func<bool>,string>@get;
 public string Id{get{return"uy-arce";}} public string Name{get{return"Uruguay ARCE";}} public string Country{get{return"UY";}}
 public OpportunityUruguaySource():this(OpportunityNationalHttp.GetText){} internal OpportunityUruguaySource(Func<string,Func<bool>,string>fetch){if(fetch==null)throw new ArgumentNullException("fetch");@get=fetch;}
 /// <summary>
 /// Accepts only an absolute http or https URL on the ARCE host with its default port, no user
 /// info, query or fragment, and a record or release path; the result is always rebuilt as https.
 /// </summary>
 static string Trusted(string value,string kind){Uri u;if(!Uri.TryCreate(value,UriKind.Absolute,out u)||u.UserInfo!=""||u.Port!=(u.Scheme=="http"?80:443)||u.DnsSafeHost!="www.comprasestatales.gub.uy"||u.Query!=""||u.Fragment!=""||u.Scheme!="http"&&u.Scheme!="https"||!Regex.IsMatch(u.AbsolutePath,kind=="record"?"^/ocds/record/[0-9]+$":"^/ocds/release/[A-Za-z0-9_-]+$"))throw new FormatException("Untrusted ARCE history URL.");return"https://www.comprasestatales.gub.uy"+u.AbsolutePath;}
 public static List<string> ParseFeed(string xml)
 {if(string.IsNullOrWhiteSpace(xml)||xml.Length>4194304)throw new FormatException("ARCE feed is empty or exceeds its 4 MB budget.");
  // DTDs are refused and no external resources are resolved while loading.
  var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=4194304};var doc=new XmlDocument{XmlResolver=null};
  try{using(XmlReader r=XmlReader.Create(new StringReader(xml.TrimStart('\uFEFF')),settings))doc.Load(r);}catch(XmlException ex){throw new FormatException("Invalid ARCE RSS feed.",ex);}
  if(doc.DocumentElement==null||doc.DocumentElement.LocalName!="rss")throw new FormatException("Expected ARCE RSS envelope.");
  // More than 500 items rejects the whole feed rather than truncating it.
  XmlNodeList items=doc.SelectNodes("/rss/channel/item");if(items==null||items.Count>500)throw new FormatException("ARCE feed exceeded 500-event contract.");var found=new List<string>();
  // Each item needs a release link, and a repeated link rejects the feed.
  foreach(XmlNode item in items){XmlNode link=item.SelectSingleNode("link");if(link==null)throw new FormatException("ARCE event has no release URL.");string u=Trusted(link.InnerText,"release");if(found.Contains(u))throw new FormatException("Repeated ARCE release URL.");found.Add(u);}return found;
 }
 /// <summary>
 /// Extracts the process number from a release path, so adjudicacion-4567-2 yields 4567; release
 /// kinds outside the listed ones throw.
 /// </summary>
 static string Process(string release){Match m=Regex.Match(new Uri(release).AbsolutePath,"^/ocds/release/(?:llamado|modif_llamado|aclar_llamado|adjudicacion|ajuste_adjudicacion|anulacion_llamado|cancelacion_llamado)-([0-9]+)(?:-[0-9]+)?$");if(!m.Success)throw new FormatException("Unrecognized ARCE release identity; cannot infer a process.");return m.Groups[1].Value;}
 public OpportunityNationalReport Search(OpportunityNationalQuery q,Func<bool>cancel,Action<string>progress)
 {OpportunityNationalQuery.Validate(q,Id);var rep=OpportunityAmericasData.Report(Id,Base+"rss");OpportunityNationalQuery.Check(cancel);rep.Requests++;var releases=ParseFeed(@get(Base+"rss",cancel));OpportunityNationalQuery.Check(cancel);rep.PagesRead=1;var seen=new HashSet<string>();int hydrated=0,hydrateLimit=Math.Min(q.MaxPages*q.PageSize,20);
  foreach(string release in releases)
  {OpportunityNationalQuery.Check(cancel);string process;try{process=Process(release);}catch(FormatException ex){rep.Limited=true;rep.Warnings.Add(ex.Message);continue;}if(!seen.Add(process))continue;
   if(hydrated>=hydrateLimit||rep.Requests>=20){rep.Limited=true;break;}hydrated++;if(progress!=null)progress(Name+": reconciling process "+process);
   // Hydrate gets the remaining budget, and its fetch wrapper increments rep.Requests, so record
   // and release fetches count toward the same 20.
   try{bool partial;OpportunityNotice n=Hydrate(process,cancel,20-rep.Requests,out partial,u=>{rep.Requests++;return @get(u,cancel);});rep.Limited|=partial;if(OpportunityAmericasFilter.Match(n,q))rep.Notices.Add(n);}
   catch(OperationCanceledException){throw;}catch(Exception ex){if(!OpportunityAmericasData.SourceFailure(ex))throw;rep.Limited=true;rep.Warnings.Add("ARCE process "+process+" incomplete: "+ex.Message);}
  }
  rep.Limited=true;OpportunityAmericasData.Finish(rep,"Real-time latest 500 OCDS release events, not 500 tenders or a full national inventory. At most 20 total requests; histories may be partial. SICE since December 2017; excludes centralised purchases, framework agreements and award renewals. Date and keyword matching applies locally to reconciled inspected records.");return rep;
 }
 public OpportunityNotice Refresh(OpportunityNotice n,Func<bool>cancel)
 {if(n==null||n.SourceId!=Id)throw new ArgumentException("Wrong ARCE source.");Match m=Regex.Match(n.ProcedureId??"","^ocds-yfs5dr-([0-9]+)$");if(!m.Success)throw new FormatException("Invalid ARCE process identifier.");bool partial;return Hydrate(m.Groups[1].Value,cancel,32,out partial,u=>@get(u,cancel));}
 OpportunityNotice Hydrate(string id,Func<bool>cancel,int budget,out bool partial,Func<string,string>fetch)
 {if(budget<2)throw new FormatException("ARCE request budget exhausted before full record retrieval.");OpportunityNationalQuery.Check(cancel);string recordUrl=Trusted("https://www.comprasestatales.gub.uy/ocds/record/"+id,"record");
 var record=OpportunityAmericasData.Json(fetch(recordUrl));OpportunityNationalQuery.Check(cancel);var recs=OpportunityAmericasData.Array(MiniJson.Node(record,"records"),"ARCE records");if(recs.Count!=1||MiniJson.Str(recs[0],"ocid")!="ocds-yfs5dr-"+id)throw new FormatException("ARCE record identity differs from requested process.");
 var refs=OpportunityAmericasData.Array(MiniJson.Node(recs[0],"releases"),"ARCE release references");if(refs.Count==0||refs.Count>5000)throw new FormatException("ARCE record history is empty or exceeds its reference budget.");
 // References are sorted by their date strings ordinally. When there are more than take, the first
 // one plus the last take-1 are kept: 50 references with budget 20 give take 19, so entry 0 and
 // entries 32 to 49 are read, 20 requests in all.
 var ordered=refs.OrderBy(x=>MiniJson.Str(x,"date"),StringComparer.Ordinal).ToList();var seen=new HashSet<string>();int take=Math.Min(30,budget-1);partial=ordered.Count>take;var selected=partial?ordered.Take(1).Concat(ordered.Skip(Math.Max(1,ordered.Count-take+1))).ToList():ordered;
 // Each reference must be a vetted release URL of this same process and must appear only once.
 var texts=new List<string>();foreach(object r in selected){OpportunityNationalQuery.Check(cancel);string u=Trusted(MiniJson.Str(r,"url"),"release");if(Process(u)!=id||!seen.Add(u))throw new FormatException("ARCE repeated/mismatched history reference.");texts.Add(fetch(u));OpportunityNationalQuery.Check(cancel);}
 // complete holds only when no reference was skipped, and a partial history gets a note with the
 // inspected and total counts.
 var n=ParseReleases(texts.ToArray(),!partial);if(n.ProcedureId!="ocds-yfs5dr-"+id)throw new FormatException("ARCE history returned a different process.");n.SourceUrl=recordUrl;if(partial)n.DetailNote="PARTIAL history: "+selected.Count+" of "+ordered.Count+" releases inspected; latest requirements and lifecycle need review.";return n;
 }
 /// <summary>
 /// Concatenates the releases arrays of all texts and builds one notice; SourceUrl is ProcedureId
 /// with its ocds-yfs5dr- prefix removed.
 /// </summary>
 public static OpportunityNotice ParseReleases(string[]texts,bool complete){if(texts==null)throw new ArgumentNullException("texts");var all=new List<object>();foreach(string text in texts)all.AddRange(OpportunityAmericasData.Array(MiniJson.Node(OpportunityAmericasData.Json(text),"releases"),"ARCE releases"));var n=OpportunityAmericasData.Ocds(all,"uy-arce","UY",complete);n.SourceUrl="https://www.comprasestatales.gub.uy/ocds/record/"+n.ProcedureId.Substring("ocds-yfs5dr-".Length);return n;}
}
}
