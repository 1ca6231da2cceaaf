/*
 * Runs a live exhibitor search across fair editions and builds the directory link shown for each
 * one. Search checks the query, then takes up to 50 distinct editions in turn. Each edition must
 * match a built-in official edition, pass the date filters, and is then handed to a per-fair
 * connector chosen by its id. Every connector row goes through CheckedResult, which blanks contact
 * fields, re-matches the row and gives it a hashed id. The shared seen set removes duplicates
 * across editions. One FairLiveContext carries the request, profile and time budgets, cancellation
 * and notices for every source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
namespace ValroLor{public static class FairLive{
 /// <summary>
 /// Budgets handed to context.Extend for the whole search; SearchSeconds is turned into
 /// milliseconds there. MaxResults caps the requested limit, so a Limit of 10000 still yields at
 /// most 500 results.
 /// </summary>
 public const int SearchRequests=170;public const int SearchProfiles=120;public const int SearchSeconds=170;public const int MaxResults=500;
 internal static Func<string,string> FetchOverride;internal static Func<string,string,string> PostJsonOverride;static readonly CultureInfo IC=CultureInfo.InvariantCulture;
 // The official directories' stand-in (the ServiceStandIns setting): each checked https address is requested as <base>/<host><path>; https, or http on this computer.
 static string endpointBase;internal static string EndpointBase{get{return endpointBase;}set{Uri parsed;if(value!=null&&(!Uri.TryCreate(value,UriKind.Absolute,out parsed)||!CatalogueDownload.Allowed(parsed)||parsed.Query.Length>0||parsed.Fragment.Length>0))throw new ArgumentException("The directory endpoint must be https, or http on this computer (127.0.0.1 / localhost).");endpointBase=value==null?null:value.TrimEnd('/');}}
 /// <summary>
 /// A null text or part counts as empty, so an empty part matches any text.
 /// </summary>
 static bool Contains(string text,string part){return (text??"").IndexOf(part??"",StringComparison.OrdinalIgnoreCase)>=0;}
 /// <summary>
 /// Returns a 64-character lowercase hex SHA-256 of the UTF-8 bytes. The same input always gives
 /// the same id.
 /// </summary>
 static string Id(string text){using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// The format is strict: "2025-1-5" fails and throws an error that names the field.
 /// </summary>
 static DateTime Day(string value,string name){DateTime d;if(!DateTime.TryParseExact(value,"yyyy-MM-dd",IC,DateTimeStyles.None,out d))throw new ArgumentException(name+" must use yyyy-MM-dd.");return d.Date;}
 /// <summary>
 /// Identity and dates come from the canonical entry and permission fields from the caller's
 /// edition. Completeness is always "partial" and the query stamp becomes the verified time.
 /// </summary>
 static FairEdition LiveEdition(FairEdition canonical,FairEdition permission,string checkedUtc){return new FairEdition{Id=canonical.Id,Fair=canonical.Fair,Year=canonical.Year,Country=canonical.Country,City=canonical.City,StartDate=canonical.StartDate,EndDate=canonical.EndDate,DirectoryUrl=canonical.DirectoryUrl,Completeness="partial",PermissionStatus=permission.PermissionStatus,PermissionEvidence=permission.PermissionEvidence,RedistributionAllowed=permission.RedistributionAllowed,VerifiedUtc=checkedUtc};}
 /// <summary>
 /// Returns "" unless the edition matches a default edition exactly. The search term is the first
 /// non-blank brand, otherwise the query text.
 /// </summary>
 public static string DirectoryLink(FairSearchQuery query,FairEdition edition){
  if(edition==null)return "";
  FairEdition canonical=FairSources.DefaultEditions().FirstOrDefault(e=>SameLiveEdition(e,edition));
  if(canonical==null)return "";
  if(FairLiveGlobal.Supports(canonical))return FairLiveGlobal.DirectoryLink(query,canonical);
  string raw=query==null?"":(query.Brands??new List<string>()).FirstOrDefault(b=>!string.IsNullOrWhiteSpace(b))??"";
  if(raw.Length==0&&query!=null)raw=query.Text??"";raw=raw.Trim();
  // A term longer than 128 characters or containing control characters is dropped, so the plain
  // directory URL is returned.
  if(raw.Length>128||raw.Any(char.IsControl))raw="";
  // This edition always gets a fixed page, whatever the term.
  if(canonical.Id=="automechanika-2028")return "https://automechanika.messefrankfurt.com/frankfurt/en.html";
  if(raw.Length==0)return canonical.DirectoryUrl;
  // The term is escaped, so "john deere" becomes "john%20deere" in q.
  if(canonical.Id=="agritechnica-2025")return "https://digital.agritechnica.com/marketplace/exhibitors?q="+Uri.EscapeDataString(raw)+"&limit=12&pageNumber=1";
  if(canonical.Id=="automechanika-2026")return FairLiveAutomechanika.OfficialSearchUrl(new FairSearchQuery{Text=raw},canonical);
  return canonical.DirectoryUrl;
 }
 /// <summary>
 /// Id, fair, year and both date strings must be equal; the city is compared ignoring case.
 /// FairSeries must also recognise the edition.
 /// </summary>
 static bool SameLiveEdition(FairEdition canonical,FairEdition edition){return canonical!=null&&edition!=null&&canonical.Id==edition.Id&&canonical.Fair==edition.Fair&&canonical.Year==edition.Year&&canonical.StartDate==edition.StartDate&&canonical.EndDate==edition.EndDate&&FairSeries.ForEdition(edition)!=null&&string.Equals(canonical.City,edition.City,StringComparison.OrdinalIgnoreCase);}
 static bool Match(FairExhibitor row,FairSearchQuery query,List<string> brands){
  // A shortlist-only query never matches live rows.
  if(query.OnlyShortlist)return false;
  return FairProducts.Matches(row,query);
 }
 public static FairLiveReport Search(FairSearchQuery query,IEnumerable<FairEdition> editions,Func<bool> cancelled){return Search(query,editions,cancelled,null);}
 public static FairLiveReport Search(FairSearchQuery query,IEnumerable<FairEdition> editions,Func<bool> cancelled,Action<string> progress){return Search(query,editions,cancelled,progress,null);}
 /// <summary>
 /// Returns null for rows from another edition or with attendance other than "listed". Both URLs go
 /// through FairLiveContext.AllowedUrl before the row is used.
 /// </summary>
 static FairResult CheckedResult(FairExhibitor source,FairEdition edition,FairSearchQuery query,List<string> brands,string stamp){
  if(source==null||source.EditionId!=edition.Id||source.Attendance!="listed")return null;
  FairLiveContext.AllowedUrl(source.ProfileUrl);FairLiveContext.AllowedUrl(source.SourceUrl);
  // Works on the LiveSnapshot copy, so blanking email, phone and address leaves the connector's
  // row as it is.
  FairExhibitor row=source.LiveSnapshot();row.Email=row.Phone=row.Address="";row.VerifiedUtc=stamp;
  if(!Match(row,query,brands))return null;
  // The id combines edition, profile URL, hall, stand and section. The same exhibitor at two
  // stands keeps two results, while repeats of one stand collapse into one.
  row.Id="live-"+Id(edition.Id+"\n"+row.ProfileUrl+"\n"+row.Hall+"\n"+row.Stand+"\n"+row.Section);
  // Keeps brand relations whose key was requested, or all of them when no brands were given.
  // "possible" relations are dropped unless IncludePossible is set.
  return new FairResult{Edition=edition,Exhibitor=row,Matches=row.Brands.Where(c=>(brands.Count==0||brands.Contains(FairStore.BrandKey(c.Brand)))&&(query.IncludePossible||c.Relation!="possible")).ToList()};
 }
 public static FairLiveReport Search(FairSearchQuery query,IEnumerable<FairEdition> editions,Func<bool> cancelled,Action<string> progress,Action<int,int,List<FairResult>> partial){
  PlanAccess.Require("tradefairs");
  if(query==null)throw new ArgumentNullException("query");
  // Brands are normalised with BrandKey, and empty keys and duplicates are removed before the
  // count checks.
  var brands=(query.Brands??new List<string>()).Select(FairStore.BrandKey).Where(b=>b.Length>0).Distinct().ToList();
  if(brands.Count==0&&string.IsNullOrWhiteSpace(query.Text)&&string.IsNullOrWhiteSpace(query.Category))throw new ArgumentException("Choose a machinery brand or enter a company, product or category keyword before making a live query.");
  if(brands.Count>20||brands.Any(b=>b.Length>128||b.Any(char.IsControl))||(query.Text??"").Length>128||(query.Category??"").Length>128||(query.Text??"").Any(char.IsControl)||(query.Category??"").Any(char.IsControl))throw new ArgumentException("Limit live searches to 20 brands and short company/product keywords.");
  if(query.Limit<1||query.Limit>10000)throw new ArgumentException("The live result limit must be between 1 and 10000.");
  var from=string.IsNullOrWhiteSpace(query.FromDate)?(DateTime?)null:Day(query.FromDate,"From date");
  var to=string.IsNullOrWhiteSpace(query.ToDate)?(DateTime?)null:Day(query.ToDate,"To date");
  // For example, From 2025-06-01 with To 2025-05-01 throws.
  if(from.HasValue&&to.HasValue&&from.Value>to.Value)throw new ArgumentException("The live search date range is reversed.");
  var report=new FairLiveReport{QueriedUtc=DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ",IC)};
  // The cancellation predicate also turns true if "tradefairs" access is lost during the search.
  var context=new FairLiveContext(()=>!PlanAccess.Has("tradefairs")||cancelled!=null&&cancelled());context.Extend(SearchRequests,SearchProfiles,SearchSeconds*1000L);context.Progress=progress;
  var seen=new HashSet<string>(StringComparer.Ordinal);
  // Keyed by id; a duplicate id among the default editions would make ToDictionary throw.
  var official=FairSources.DefaultEditions().ToDictionary(e=>e.Id,StringComparer.Ordinal);
  // Only the first edition of each id is kept, at most 50 in all.
  var sources=(editions??FairSources.DefaultEditions()).Where(e=>e!=null).GroupBy(e=>e.Id,StringComparer.Ordinal).Select(g=>g.First()).Take(50).ToList();
  int completed=0;int limit=Math.Min(MaxResults,query.Limit);
  // Sends an empty snapshot before any source is contacted.
  if(partial!=null)partial(0,sources.Count,new List<FairResult>());
  foreach(var edition in sources){
   context.BeginSource();context.Report(edition.Fair+" "+edition.Year.ToString(IC)+"…");
   var status=new FairLiveSourceStatus{EditionId=edition.Id,Fair=edition.Fair,DirectoryUrl=edition.DirectoryUrl};report.Sources.Add(status);
   // Cancellation is checked before each source. After the break, later sources get no status
   // entry.
   if(context.Cancelled()){report.Cancelled=true;status.Status="cancelled";status.Message="Live query cancelled; no further sources were contacted.";break;}
   try{
    FairEdition liveEdition=null;
    if(!official.TryGetValue(edition.Id,out liveEdition)||!SameLiveEdition(liveEdition,edition))throw new FairLiveUnavailableException("unsupported","This exhibition edition or location has no verified official live connector. Its attendance cannot be substituted from another edition or country.");
    status.DirectoryUrl=DirectoryLink(query,liveEdition);
    // Only when both dates are missing is the edition reported as unannounced; a single missing
    // date makes Day throw, which ends as "error".
    if(string.IsNullOrEmpty(edition.StartDate)&&string.IsNullOrEmpty(edition.EndDate)){status.Status="dates_unannounced";status.Message="The organizer has not announced exact dates for this edition. Open its official site; no dates or attendance were guessed.";continue;}
    var start=Day(edition.StartDate,"Exhibition start");var end=Day(edition.EndDate,"Exhibition end");
    // The start year must equal the edition year, so an edition with Year 2025 starting 2026-01-03
    // is rejected.
    if(start>end||start.Year!=edition.Year)throw new InvalidOperationException("Exhibition edition year and dates do not agree.");
    // Compares against the local DateTime.Today.
    if(query.UpcomingOnly&&end<DateTime.Today){status.Status="historical";status.Message="Historical edition. Its past attendance cannot confirm an upcoming fair; open the official directory for reference.";continue;}
    // An overlap test: the edition is excluded only if it ends before From or starts after To.
    if(from.HasValue&&end<from.Value||to.HasValue&&start>to.Value){status.Status="filtered";status.Message="This exhibition is outside the chosen date range.";continue;}
    liveEdition=LiveEdition(liveEdition,edition,report.QueriedUtc);
    int noticeStart=context.Notices.Count;
    // The preview starts from the results already accepted. indices maps each id to its preview
    // slot so later versions of a row replace it.
    var preview=new List<FairResult>(report.Results);var indices=new Dictionary<string,int>(StringComparer.Ordinal);var sinceUpdate=System.Diagnostics.Stopwatch.StartNew();
    if(partial!=null)context.ResultReady=row=>{
     var checkedRow=CheckedResult(row,liveEdition,query,brands,report.QueriedUtc);if(checkedRow==null)return;
     string id=checkedRow.Exhibitor.Id;int index;
     // A repeated id replaces its slot. A new id is skipped once the preview is full or when an
     // earlier edition already accepted it.
     if(indices.TryGetValue(id,out index))preview[index]=checkedRow;
     else{if(preview.Count>=limit||seen.Contains(id))return;indices.Add(id,preview.Count);preview.Add(checkedRow);}
     // Snapshots go out on the first row, then at least 120 ms apart, to keep callback traffic
     // down.
     if(indices.Count==1||sinceUpdate.ElapsedMilliseconds>=120){partial(completed,sources.Count,new List<FairResult>(preview));sinceUpdate.Restart();}
    };
    var effective=query;
    // A category-only query sends the category as the connector's text. CheckedResult still
    // matches against the original query.
    if(brands.Count==0&&string.IsNullOrWhiteSpace(query.Text)&&!string.IsNullOrWhiteSpace(query.Category))effective=new FairSearchQuery{Brands=new List<string>(),Text=query.Category,Category=query.Category,Country=query.Country,UpcomingOnly=query.UpcomingOnly,FromDate=query.FromDate,ToDate=query.ToDate,IncludePossible=query.IncludePossible,AllBrands=query.AllBrands,Limit=query.Limit};
    // FairLiveGlobal is tried first, then the id prefixes in order; any other id goes to
    // FairLiveIntermat.
    var rows=FairLiveGlobal.Supports(liveEdition)?FairLiveGlobal.Search(context,effective,liveEdition):edition.Id.StartsWith("eima-",StringComparison.Ordinal)?FairLiveEima.Search(context,effective,liveEdition):edition.Id.StartsWith("bauma-",StringComparison.Ordinal)?FairLiveBauma.Search(context,effective,liveEdition):edition.Id.StartsWith("agritechnica-",StringComparison.Ordinal)?FairLiveAgritechnica.Search(context,effective,liveEdition):edition.Id.StartsWith("automechanika-",StringComparison.Ordinal)?FairLiveAutomechanika.Search(context,effective,liveEdition):FairLiveIntermat.Search(context,effective,liveEdition);
    foreach(var candidate in rows){
     var row=CheckedResult(candidate,liveEdition,query,brands,report.QueriedUtc);if(row==null)continue;
     // Ids already seen are skipped quietly. Reaching the limit sets Limited and stops reading
     // this source's rows.
     if(seen.Add(row.Exhibitor.Id)){
      if(report.Results.Count>=limit){report.Limited=true;break;}
      report.Results.Add(row);status.Matches++;
     }
    }
    // Precedence is blocked, then error, then cancelled, otherwise partial.
    status.Status=context.Blocked?"blocked":context.Failed?"error":context.Cancelled()?"cancelled":"partial";
    status.Message=(edition.Id.StartsWith("eima-",StringComparison.Ordinal)?"Limited official company-name and product-category lookup. This does not search every supplier's product descriptions or prove a brand relationship. ":"Limited official directory lookup. This is not a complete directory or proof of a brand relationship. ")+string.Join(" ",context.Notices.Skip(noticeStart).ToArray());
   }catch(OperationCanceledException){report.Cancelled=true;status.Status="cancelled";status.Message="Live query cancelled; no further pages were requested.";}
    catch(FairLiveUnavailableException exception){status.Status=exception.Status;status.Message=exception.Message;}
    catch(FairLiveLimitException exception){report.Limited=true;status.Status="partial";status.Message=exception.Message;}
    catch(FairLiveAccessException exception){status.Status="blocked";status.Message=exception.Message;}
    catch(Exception exception){status.Status="error";status.Message="This official source was not fully searched: "+exception.Message;}
   finally{context.ResultReady=null;if(!context.Cancelled()&&status.Status!="cancelled")completed++;if(partial!=null)partial(completed,sources.Count,new List<FairResult>(report.Results));}
  }
  // Final flags also reflect cancellation or budget exhaustion recorded by the context after the
  // last source.
  report.RequestCount=context.RequestCount;report.Cancelled=report.Cancelled||context.Cancelled();report.Limited=report.Limited||context.Exhausted;
  return report;
 }
}}
