using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace ValroLor
{
 public static class OpportunityNationalHttp
 {
  /// <summary>
  /// Per-family throttle record: Next is the earliest UTC time a request may start, and Sync lets
  /// only one GetText call per family talk to the source at a time.
  /// </summary>
  sealed class Gate{internal DateTime Next;internal readonly object Sync=new object();}
  /// <summary>
  /// Guards only lookups and inserts in Gates; the per-gate lock is taken separately, so a slow
  /// fetch for one family does not block gate creation for the others.
  /// </summary>
  static readonly object Sync=new object();
  /// <summary>
  /// Keyed by the family number as invariant text, so two host names mapped to the same family
  /// share one gate and one cooldown.
  /// </summary>
  static readonly Dictionary<string,Gate> Gates=new Dictionary<string,Gate>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Body size cap of 32 MiB (33,554,432 bytes), checked against Content-Length and again while
  /// streaming.
  /// </summary>
  const int Maximum=32*1024*1024;
  /// <summary>
  /// Matches whole path segments only: prefix "/a/b" accepts "/a/b" and "/a/b/c" but not "/a/bc";
  /// the comparison is ordinal, so case matters.
  /// </summary>
  static bool Prefix(string path,string prefix)
  {
   return path==prefix || path.StartsWith(prefix+"/",StringComparison.Ordinal);
  }
  /// <summary>
  /// Maps an exact host name to a family number; 0 means unknown, and IsAllowed rejects it.
  /// </summary>
  static int Family(string host)
  {
   switch(host)
   {
    case "www.find-tender.service.gov.uk":
    case "find-tender.service.gov.uk": return 1;
    case "www.boamp.fr": return 2;
    case "ocds-api.etenders.gov.za": return 3;
    case "www.datos.gov.co": return 4;
    case "www.comprasestatales.gub.uy": return 5;
    case "public.api.openprocurement.org":
    case "public-api.prozorro.gov.ua": return 6;
    case "canadabuys.canada.ca": return 7;
    case "search.worldbank.org": return 8;
    case "datosabiertos.compraspublicas.gob.ec": return 9;
    case "contrataciondelestado.es":
    case "contrataciondelsectorpublico.gob.es": return 10;
    default: return 0;
   }
  }
  public static bool IsAllowed(string url)
  {
   // Rejects null, empty or over-long input, surrounding whitespace, control characters, relative
   // URLs, schemes other than https, ports other than 443, user info and fragments; the query
   // string is not inspected.
   Uri u; if(string.IsNullOrEmpty(url)||url.Length>16384||url!=url.Trim()||url.Any(char.IsControl)||!Uri.TryCreate(url,UriKind.Absolute,out u)||u.Scheme!="https"||u.Port!=443||u.UserInfo!=""||u.Fragment!="")return false;
   // AbsolutePath excludes the query, so routing depends on the path alone; families 4, 8 and 9
   // need an exact path match.
   string p=u.AbsolutePath;
   switch(Family(u.DnsSafeHost))
   {
    case 1: return Prefix(p,"/api/1.0/ocdsReleasePackages") || Prefix(p,"/api/1.0/ocdsRecordPackages");
    case 2: return Prefix(p,"/api/explore/v2.1/catalog/datasets/boamp/records") || Prefix(p,"/api/explore/v2.1/catalog/datasets/boamp/exports");
    case 3: return Prefix(p,"/api/OCDSReleases");
    case 4: return p=="/resource/p6dx-8zbt.json";
    // Record and release paths need something after the trailing slash, while "/ocds/rss" is
    // matched as a whole segment.
    case 5: return Prefix(p,"/ocds/rss") || p.StartsWith("/ocds/record/",StringComparison.Ordinal) || p.StartsWith("/ocds/release/",StringComparison.Ordinal);
    case 6: return Prefix(p,"/api/2.5/tenders");
    // Families 7 and 10 need both a path prefix and a file extension; only the extension test
    // ignores case.
    case 7: return p.StartsWith("/opendata/pub/",StringComparison.Ordinal) && p.EndsWith(".csv",StringComparison.OrdinalIgnoreCase);
    case 8: return p=="/api/v2/procnotices";
    case 9: return p=="/PLATAFORMA/api/search_ocds" || p=="/PLATAFORMA/api/record";
    case 10: return p.StartsWith("/sindicacion/sindicacion_643/",StringComparison.Ordinal) && p.EndsWith(".atom",StringComparison.OrdinalIgnoreCase);
    default: return false;
   }
  }
  /// <summary>
  /// Total budget for one GetText call, covering the gate wait, every redirect and body reading:
  /// 180 seconds for family 10 and 50 for the rest.
  /// </summary>
  public static int RequestSeconds(string url)
  {
   if(!IsAllowed(url))throw new ArgumentException("Unverified official source route.");
   return Family(new Uri(url).DnsSafeHost)==10?180:50;
  }
  /// <summary>
  /// Runs the query's access and cancellation check, then fails once the deadline passes; it is
  /// called at every wait and read step so long operations stop promptly.
  /// </summary>
  static void Check(Func<bool> cancelled,DateTime deadline)
  {
   OpportunityNationalQuery.Check(cancelled);
   if(DateTime.UtcNow>=deadline)throw new IOException("Official source exceeded its request time budget.");
  }
  /// <summary>
  /// Parses Retry-After: "0" gives 1 second and "100000" is clamped to 86400; an HTTP date is
  /// capped at one day ahead; null or unparseable text gives 10 seconds. NumberStyles.None refuses
  /// signs and whitespace for the seconds form.
  /// </summary>
  static DateTime Cooldown(string raw)
  {
   int seconds;DateTimeOffset until;
   if(int.TryParse(raw,NumberStyles.None,CultureInfo.InvariantCulture,out seconds))return DateTime.UtcNow.AddSeconds(Math.Max(1,Math.Min(86400,seconds)));
   if(DateTimeOffset.TryParse(raw,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out until))return until.UtcDateTime<=DateTime.UtcNow.AddDays(1)?until.UtcDateTime:DateTime.UtcNow.AddDays(1);
   return DateTime.UtcNow.AddSeconds(10);
  }
  public static string GetText(string url,Func<bool> cancelled)
  {
   if(!IsAllowed(url))throw new ArgumentException("Source URL is outside verified public procurement read routes.");
   int requestSeconds=RequestSeconds(url);
   DateTime start=DateTime.UtcNow,deadline=start.AddSeconds(requestSeconds);
   Check(cancelled,deadline);
   Uri current=new Uri(url);Gate gate;
   // The gate is created under the global lock; the gate's own lock is then polled every 100 ms,
   // so a caller queued behind another fetch still honours cancellation and the deadline.
   lock(Sync){string key=Family(current.DnsSafeHost).ToString(CultureInfo.InvariantCulture);if(!Gates.TryGetValue(key,out gate)){gate=new Gate();Gates.Add(key,gate);}}
   while(!Monitor.TryEnter(gate.Sync,100))Check(cancelled,deadline);
   try
   {
    // A cooldown ending within 5 seconds is slept out in 100 ms steps; a longer one fails at once
    // and reports the time it ends.
    if(gate.Next>DateTime.UtcNow.AddSeconds(5))throw new IOException("Official source is cooling down until "+gate.Next.ToString("u",CultureInfo.InvariantCulture)+". Retry after that time.");
    while(gate.Next>DateTime.UtcNow){Check(cancelled,deadline);Thread.Sleep(100);}
    string next=url;
    // Allows at most three responses, so a third consecutive redirect ends the loop and reaches
    // the error below.
    for(int redirect=0;redirect<3;redirect++)
    {
     Check(cancelled,deadline);
     // Adds TLS 1.2 to the process-wide protocol set without removing protocols already enabled.
     ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
     HttpWebRequest request=(HttpWebRequest)WebRequest.Create(OpportunityHttp.Target(new Uri(next)));
     // Redirects are followed by hand so each Location is checked again by IsAllowed. The
     // 35-second socket timeouts bound single operations, while the watcher below enforces the
     // overall deadline.
     request.Method="GET";request.AllowAutoRedirect=false;request.Timeout=35000;request.ReadWriteTimeout=35000;
     request.UserAgent="BrivaDor-Opportunities/1.0 (bounded official-source research)";
     request.Accept="application/json, application/atom+xml, application/rss+xml, text/csv, application/xml, text/xml";
     request.AutomaticDecompression=DecompressionMethods.GZip|DecompressionMethods.Deflate;
     // No credentials, default Windows identity or cookies are sent.
     request.Credentials=null;request.UseDefaultCredentials=false;request.PreAuthenticate=false;request.CookieContainer=null;
     // Every 100 ms, aborts the request if the deadline has passed, cancellation was requested or
     // either access check fails; an exception inside the check also aborts. The abort surfaces as
     // a WebException from GetResponse or Read.
     TimerCallback abort=delegate{try{if(DateTime.UtcNow>=deadline||(cancelled!=null&&cancelled())||!PlanAccess.Has("opportunities")||!EmployeeAccess.Has("data.read")){request.Abort();}}catch{try{request.Abort();}catch{}}};
     using(Timer watcher=new Timer(abort,null,100,100))
     try
     {
      using(HttpWebResponse response=(HttpWebResponse)request.GetResponse())
      {
       int status=(int)response.StatusCode;
       if(status>=300&&status<400)
       {
        // The Location is resolved against the current URL and must pass IsAllowed and stay in the
        // original URL's family; moving between the two host names of one family is accepted.
        Uri redirected;if(!Uri.TryCreate(new Uri(next),response.Headers[HttpResponseHeader.Location],out redirected)||!IsAllowed(redirected.AbsoluteUri)||Family(redirected.DnsSafeHost)!=Family(current.DnsSafeHost))throw new IOException("Official source redirected outside its verified read routes.");
        next=redirected.AbsoluteUri;continue;
       }
       // Success codes other than 200, such as 204, are treated as failures.
       if(status!=200)throw new IOException("Official source returned HTTP "+status.ToString(CultureInfo.InvariantCulture)+".");
       string type=(response.ContentType??"").ToLowerInvariant();
       if(type.Contains("text/html"))throw new InvalidDataException("Official source returned HTML instead of its published machine-readable data.");
       // ContentLength is -1 when unknown and passes here; the loop below still enforces the cap.
       if(response.ContentLength>Maximum)throw new InvalidDataException("Official source response exceeds 32 MiB.");
       using(MemoryStream output=new MemoryStream())
       using(Stream input=response.GetResponseStream())
       {
        byte[] buffer=new byte[16384];int n;
        // Size is checked before writing, so the buffer never exceeds Maximum. For example, with
        // 33,550,000 bytes stored, a further 16,384-byte read throws.
        while((n=input.Read(buffer,0,buffer.Length))>0){Check(cancelled,deadline);if(output.Length+n>Maximum)throw new InvalidDataException("Official source response exceeds 32 MiB.");output.Write(buffer,0,n);}
        Check(cancelled,deadline);output.Position=0;
        // Defaults to strict UTF-8, which throws on invalid bytes; a declared ISO-8859-1 is
        // ignored and UTF-8 kept. Because BOM detection is on, a byte order mark overrides either
        // choice.
        System.Text.Encoding encoding=new System.Text.UTF8Encoding(false,true);
        string declared=(response.CharacterSet??"").Trim();
        if(declared.Length>0 && declared!="ISO-8859-1")
        {
         try{encoding=System.Text.Encoding.GetEncoding(declared,System.Text.EncoderFallback.ExceptionFallback,System.Text.DecoderFallback.ExceptionFallback);}
         catch(ArgumentException){throw new InvalidDataException("Unsupported official source character encoding.");}
        }
        using(StreamReader reader=new StreamReader(output,encoding,true))
        {string text=reader.ReadToEnd();Check(cancelled,deadline);return text;}
       }
      }
     }
     catch(WebException ex)
     {
      // Cancellation and deadline are checked first, so a request aborted by the watcher reports
      // cancellation or timeout rather than a network failure.
      Check(cancelled,deadline);
      using(HttpWebResponse bad=ex.Response as HttpWebResponse)
      {
       int status=bad==null?0:(int)bad.StatusCode;
       if(status==429||status==503)
       {
        // Stored on the shared gate, so every later call for this family waits, or fails fast,
        // until this time.
        gate.Next=Cooldown(bad.Headers[HttpResponseHeader.RetryAfter]);
        throw new IOException("Official source requested a cooldown until "+gate.Next.ToString("u",CultureInfo.InvariantCulture)+".");
       }
       // Status 0 means no HTTP response was received, for example DNS or TLS failure, or an abort
       // not already reported by Check.
       throw new IOException(status==0?"Official source network request failed.":"Official source returned HTTP "+status.ToString(CultureInfo.InvariantCulture)+".",ex);
      }
     }
    }
    throw new IOException("Official source redirected too many times.");
   }
   finally
   {
    // Keeps at least one second between calls to the same family, after success or failure,
    // without shortening a longer cooldown already set.
    if(gate.Next<DateTime.UtcNow.AddSeconds(1))gate.Next=DateTime.UtcNow.AddSeconds(1);
    Monitor.Exit(gate.Sync);
   }
  }
 }

 public sealed class OpportunityNationalQuery
 {
  public string Source="";
  public DateTime From,To;
  public bool Historical;
  public string Keywords="";
  public string Country="";
  public int MaxPages=3;
  public int PageSize=25;
  /// <summary>
  /// Null keywords and country count as empty. A date span of 366 days passes and 367 fails; both
  /// dates must be set and in order.
  /// </summary>
  public static void Validate(OpportunityNationalQuery query,string sourceId)
  {
   if(query==null)throw new ArgumentNullException("query");
   if(string.IsNullOrEmpty(sourceId)||query.Source!=sourceId)throw new ArgumentException("Select the requested official source.");
   if(query.From==DateTime.MinValue||query.To==DateTime.MinValue||query.To.Date<query.From.Date||(query.To.Date-query.From.Date).TotalDays>366)throw new ArgumentException("Choose an ordered source date range of at most 366 days.");
   if((query.Keywords??"").Length>160||(query.Keywords??"").Any(char.IsControl)||(query.Country??"").Length>80||(query.Country??"").Any(char.IsControl))throw new ArgumentException("Use at most 160 keyword characters and 80 country characters without controls.");
   if(query.MaxPages<1||query.MaxPages>5||query.PageSize<1||query.PageSize>100)throw new ArgumentException("Use one to five pages with one to 100 records per page.");
  }
  /// <summary>
  /// The access check runs before the cancellation check, so losing read access throws even when
  /// cancellation was not requested.
  /// </summary>
  public static void Check(Func<bool> cancelled){OpportunityAccess.RequireRead();if(cancelled!=null&&cancelled())throw new OperationCanceledException("Official source search cancelled.");}
 }

 public sealed class OpportunityNationalReport
 {
  /// <summary>
  /// Collections start empty so callers can add notices and warnings without null checks.
  /// </summary>
  public List<OpportunityNotice> Notices=new List<OpportunityNotice>();
  public List<string> Warnings=new List<string>();
  public int PagesRead,Requests;
  public bool Limited;
  public string Summary="",Coverage="";
  public string License="";public string LicenseUrl="";public string Attribution="";public string SourceUrl="";
  public DateTime CheckedUtc;
 }
}
