/*
 * Keeps a list of trade-fair exhibition editions current by downloading a JSON feed, checking
 * every field against the known fair series, and merging the result with the bundled default
 * editions and the editions already saved in the store. ReadState loads the saved state file,
 * falling back to its .bak copy. It re-validates the feed text kept in that file and rebuilds the
 * merged list without writing anything. Check is the only caller of Download: it saves state
 * before and after the download, refuses feeds older than the accepted one, and schedules the next
 * check. The feed cannot set permission or import fields, because Parse fixes them and only saved
 * editions replace them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Security;

namespace ValroLor
{
    public static class FairDirectoryCatalog
    {
        public const string FeedUrl="https://brivador.example/downloads/trade-fairs-catalog-v2.json";
        /// <summary>
        /// Days between successful checks; twice this value (28 days) is the age at which ReadState
        /// and Check mark the state stale.
        /// </summary>
        public const int RefreshDays=14;
        /// <summary>
        /// Upper bound on the UTF-8 size of a feed, enforced on download, on parse and on the copy
        /// kept in saved state.
        /// </summary>
        const int MaxFeedBytes=128*1024;
        /// <summary>
        /// Upper bound on the saved state file, checked before reading and before writing; it must
        /// hold the escaped raw feed plus the other fields.
        /// </summary>
        const int MaxStateBytes=784*1024;
        static readonly CultureInfo IC=CultureInfo.InvariantCulture;
        /// <summary>
        /// Guards Busy; both the add in Check and the removal in its finally block take this lock.
        /// </summary>
        static readonly object Gate=new object();
        /// <summary>
        /// Full paths of state files whose Check is in progress, compared case-insensitively so two
        /// spellings of one folder count as the same check.
        /// </summary>
        static readonly HashSet<string> Busy=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When set, Download calls this with FeedUrl and uses its result instead of making an HTTP
        /// request; the cancel and size checks still apply.
        /// </summary>
        internal static Func<string,string> FetchOverride;
        /// <summary>
        /// When set, Now uses this clock, converted to UTC, in place of DateTime.UtcNow.
        /// </summary>
        internal static Func<DateTime> UtcNowOverride;
        static string endpointBase;
        // Another base for the feed's path (the ServiceStandIns setting): https, or http on this computer; null keeps FeedUrl.
        internal static string EndpointBase{ get{return endpointBase;} set{Uri parsed;if(value!=null&&(!Uri.TryCreate(value,UriKind.Absolute,out parsed)||!CatalogueDownload.Allowed(parsed)||parsed.Query.Length>0||parsed.Fragment.Length>0)) throw new ArgumentException("The directory catalog endpoint must be https, or http on this computer (127.0.0.1 / localhost).");endpointBase=value==null?null:value.TrimEnd('/');} }
        /// <summary>
        /// Result of a successful Parse: the feed's version text, its generation timestamp exactly
        /// as written, and the validated entries.
        /// </summary>
        sealed class Parsed { public string Version;public string Generated;public List<FairCatalogEntry> Entries; }
        static DateTime Now(){ return UtcNowOverride==null?DateTime.UtcNow:UtcNowOverride().ToUniversalTime(); }
        /// <summary>
        /// Produces text such as yyyy-MM-ddTHH:mm:ssZ, which is 20 characters with 'T' at index 10
        /// and a trailing Z, so Time accepts every stamp written here.
        /// </summary>
        static string Stamp(DateTime value){ return value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ",IC); }
        /// <summary>
        /// A disposed cancellation source counts as cancelled, so a closed window stops the check
        /// instead of throwing from the callback.
        /// </summary>
        static bool Cancelled(Func<bool> cancelled){ try{return cancelled!=null&&cancelled();}catch(ObjectDisposedException){return true;} }
        static string StatePath(FairStore store){ return Path.Combine(store.Folder,"directory-catalog-state.json"); }
        /// <summary>
        /// Lower-case hex SHA-256 of the UTF-8 text, 64 characters; Check compares these to tell
        /// two feeds with the same generation time apart.
        /// </summary>
        static string Hash(string text){ using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-","").ToLowerInvariant(); }
        static Dictionary<string,object> Object(object value,string name)
        { var result=value as Dictionary<string,object>; if(result==null) throw new FormatException("The directory catalog needs a valid "+name+" object."); return result; }
        static object Node(Dictionary<string,object> value,string key){ object result; return value.TryGetValue(key,out result)?result:null; }
        /// <summary>
        /// Returns "" for a missing or null key, accepts only strings and the numeric types the
        /// JSON reader yields, and trims before checking the limit. It rejects control characters
        /// except newline, carriage return and tab, so a 12-character limit admits 12 characters
        /// after trimming.
        /// </summary>
        static string Text(Dictionary<string,object> value,string key,int limit)
        {
            var raw=Node(value,key); if(raw==null) return "";
            if(!(raw is string)&&!(raw is decimal)&&!(raw is int)&&!(raw is long)) throw new FormatException("Unexpected directory catalog field type: "+key+".");
            var text=(Convert.ToString(raw,IC)??"").Trim();
            if(text.Length>limit||text.Any(c=>c<32&&c!='\n'&&c!='\r'&&c!='\t')) throw new FormatException("Invalid directory catalog field: "+key+".");
            return text;
        }
        /// <summary>
        /// Only explicit UTC text passes: at least 20 characters, 'T' at index 10 and a final Z, so
        /// a local time or offset form throws even when DateTimeOffset could parse it.
        /// </summary>
        static DateTime Time(string text,string name)
        { DateTimeOffset parsed; if(text.Length<20||text.IndexOf('T')!=10||!text.EndsWith("Z",StringComparison.Ordinal)||!DateTimeOffset.TryParse(text,IC,DateTimeStyles.None,out parsed)) throw new FormatException(name+" needs an explicit UTC timestamp."); return parsed.UtcDateTime; }
        static DateTime Date(string text,string name){ DateTime value; if(!DateTime.TryParseExact(text,"yyyy-MM-dd",IC,DateTimeStyles.None,out value)) throw new FormatException(name+" must use yyyy-MM-dd."); return value.Date; }
        /// <summary>
        /// Only rejects unknown keys; a listed key may be absent, and Text then reads it as "".
        /// </summary>
        static void Keys(Dictionary<string,object> value,string[] allowed)
        { if(value.Keys.Any(k=>!allowed.Contains(k))) throw new FormatException("The directory catalog contains an unsupported field. Exhibitor data and permission grants are not accepted."); }
        /// <summary>
        /// Turns an empty optional link into "". Any other link must be absolute https on port 443,
        /// with no user info or fragment, and its host must appear in the OfficialHosts of the
        /// series named by family.
        /// </summary>
        static string OfficialUrl(string text,string family,bool optional)
        {
            if(optional&&text.Length==0) return "";
            Uri uri; var series=FairSeries.Find(family);
            if(series==null||text.Length>2048||!Uri.TryCreate(text,UriKind.Absolute,out uri)||uri.Scheme!="https"||uri.Port!=443||uri.UserInfo.Length!=0||uri.Fragment.Length!=0||!series.OfficialHosts.Contains(uri.DnsSafeHost,StringComparer.OrdinalIgnoreCase)) throw new FormatException("A directory catalog link is outside the approved organizer domains.");
            return uri.AbsoluteUri;
        }
        /// <summary>
        /// Validates the whole feed and throws FormatException at the first bad field, so no part
        /// of a faulty feed is returned. requireFresh adds the 90-day age limit and is set only for
        /// a fresh download, so a stored feed can be re-read however old it is.
        /// </summary>
        static Parsed Parse(string text,DateTime now,bool requireFresh)
        {
            if(text==null||Encoding.UTF8.GetByteCount(text)>MaxFeedBytes) throw new FormatException("The directory catalog exceeds its 128 KB limit.");
            // A leading byte-order mark is stripped before parsing, and the top level may hold
            // only the four listed keys.
            var data=Object(FairSources.ParseJson(text.TrimStart('\uFEFF')),"feed"); Keys(data,new[]{"schema_version","catalog_version","generated_utc","editions"});
            var schema=Text(data,"schema_version",12); if(schema!="1"&&schema!="2") throw new FormatException("This directory catalog needs a newer supported schema.");
            var version=Text(data,"catalog_version",64); var generated=Text(data,"generated_utc",40);
            if(!Regex.IsMatch(version,"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$",RegexOptions.CultureInvariant)) throw new FormatException("The directory catalog needs a valid version identifier.");
            // The generation time may never be after now. Entries cannot be verified after it
            // (checked below), which ties every edition to this catalog's review time.
            var at=Time(generated,"Catalog generation time"); if(at>now||(requireFresh&&now-at>TimeSpan.FromDays(90))) throw new FormatException("The directory catalog is future-dated or its source review is more than 90 days old. Saved metadata was retained.");
            var raw=Node(data,"editions") as List<object>; if(raw==null||raw.Count==0||raw.Count>64) throw new FormatException("A directory catalog must contain between one and 64 exhibition editions.");
            var ids=new HashSet<string>(StringComparer.Ordinal); var list=new List<FairCatalogEntry>();
            foreach(var item in raw)
            {
                // date_status is allowed only in schema 2; a schema 1 edition carrying it fails
                // the key check.
                var e=Object(item,"edition"); var editionKeys=new List<string>{"id","fair","year","country","city","start_date","end_date","directory_url","official_search_url","terms_url","availability","note","verified_utc"}; if(schema=="2") editionKeys.Add("date_status"); Keys(e,editionKeys.ToArray());
                // NumberStyles.None rejects signs and whitespace. The year must lie from 2000 up
                // to ten years past the current UTC year.
                var id=Text(e,"id",80); var fair=Text(e,"fair",80); int year; if(!int.TryParse(Text(e,"year",8),NumberStyles.None,IC,out year)||year<2000||year>now.Year+10) throw new FormatException("The directory catalog contains an invalid exhibition year.");
                // The family is the id up to its last hyphen; for id "a-b-2031" it is "a-b", and
                // the id must then equal that family, a hyphen and the year. The fair text must
                // equal the series name, and each id may appear once.
                var family=id.LastIndexOf('-')<0?"":id.Substring(0,id.LastIndexOf('-')); var series=FairSeries.Find(family); if(series==null||fair!=series.Name||id!=family+"-"+year.ToString(IC)||!ids.Add(id)) throw new FormatException("Directory catalog fair names, edition IDs and years must be distinct and agree.");
                // Schema 1 editions, and schema 2 editions with an empty status, are treated as
                // having exact dates.
                var start=Text(e,"start_date",10); var end=Text(e,"end_date",10); var dateStatus=schema=="2"?Text(e,"date_status",12):"exact"; if(dateStatus.Length==0) dateStatus="exact";
                // TBA editions carry no dates, while exact editions need both dates inside the
                // edition year, in order, at most 31 days apart.
                if(dateStatus=="tba"){ if(start.Length!=0||end.Length!=0) throw new FormatException("TBA exhibition dates must both be empty."); }
                else if(dateStatus=="exact")
                { var startDate=Date(start,"Exhibition start");var endDate=Date(end,"Exhibition end");if(startDate.Year!=year||endDate.Year!=year||endDate<startDate||endDate-startDate>TimeSpan.FromDays(31)) throw new FormatException("The directory catalog contains an invalid exhibition date range."); }
                else throw new FormatException("The directory catalog contains an unknown date status.");
                // After the country text is matched against the series, it is replaced by the
                // series' own Country value, so every entry stores one spelling per series.
                var country=Text(e,"country",100);var city=Text(e,"city",100);if(!series.MatchesCountry(country)||city.Length==0) throw new FormatException("The directory catalog country must match its event series and the edition needs an explicit city.");country=series.Country;var verified=Text(e,"verified_utc",40);var verification=Time(verified,"Edition verification time");if(verification>at||verification>now) throw new FormatException("An edition cannot be verified after its catalog was generated.");
                var status=Text(e,"availability",30); if(!(new[]{"published","not_yet_published","historical","official_browser","unverified"}).Contains(status)) throw new FormatException("The directory catalog contains an unknown availability status.");
                // The feed cannot grant rights: permission, completeness and redistribution are
                // fixed to unverified, not imported and false here. An edition that FairSeries
                // judges historical is marked historical whatever availability the feed gave.
                var edition=new FairEdition{Id=id,Fair=fair,Year=year,Country=country,City=city,StartDate=start,EndDate=end,DirectoryUrl=OfficialUrl(Text(e,"directory_url",2048),family,false),VerifiedUtc=verified,PermissionStatus="unverified",Completeness="not_imported",RedistributionAllowed=false}; if(FairSeries.IsHistorical(edition,now)) status="historical";var search=OfficialUrl(Text(e,"official_search_url",2048),family,true);
                // An empty official search link falls back to the directory link.
                list.Add(new FairCatalogEntry{Edition=edition,Availability=status,OfficialSearchUrl=search.Length==0?edition.DirectoryUrl:search,TermsUrl=OfficialUrl(Text(e,"terms_url",2048),family,true),Note=Text(e,"note",2000),VerifiedUtc=verified});
            }
            return new Parsed{Version=version,Generated=generated,Entries=list};
        }
        /// <summary>
        /// Field-by-field copy, so merged entries can be changed without touching the bundled or
        /// saved edition objects they came from.
        /// </summary>
        static FairEdition Copy(FairEdition e){ return new FairEdition{Id=e.Id,Fair=e.Fair,Year=e.Year,Country=e.Country,City=e.City,StartDate=e.StartDate,EndDate=e.EndDate,DirectoryUrl=e.DirectoryUrl,VerifiedUtc=e.VerifiedUtc,Completeness=e.Completeness,PermissionStatus=e.PermissionStatus,PermissionEvidence=e.PermissionEvidence,RedistributionAllowed=e.RedistributionAllowed}; }
        /// <summary>
        /// Compares identity and dates only; links and permission fields are left out, and Merge
        /// handles them separately.
        /// </summary>
        static bool SameEdition(FairEdition a,FairEdition b){ return a.Id==b.Id&&a.Fair==b.Fair&&a.Year==b.Year&&a.Country==b.Country&&a.City==b.City&&a.StartDate==b.StartDate&&a.EndDate==b.EndDate; }
        /// <summary>
        /// The search link comes from FairLive.DirectoryLink with a null first argument and falls
        /// back to the edition's directory link when that returns "".
        /// </summary>
        static FairCatalogEntry Bundled(FairEdition edition){ var search=FairLive.DirectoryLink(null,edition); return new FairCatalogEntry{Edition=Copy(edition),Availability=FairSources.DirectoryStatus(edition),OfficialSearchUrl=search.Length==0?edition.DirectoryUrl:search,Note=FairSources.DirectoryNote(edition.Id),VerifiedUtc=edition.VerifiedUtc}; }
        /// <summary>
        /// Builds the merged list in layers: bundled defaults, then feed entries replacing any
        /// default with the same id, then saved editions. retained counts saved editions whose
        /// identity or dates differ from the merged entry and were kept as saved.
        /// </summary>
        static List<FairCatalogEntry> Merge(FairStore store,List<FairCatalogEntry> feed,bool save,out int retained)
        {
            retained=0;
            var merged=FairSources.DefaultEditions().Select(Bundled).ToDictionary(e=>e.Edition.Id,StringComparer.Ordinal);
            foreach(var entry in feed) merged[entry.Edition.Id]=entry;
            // Without the trade-fairs plan and read permission, saved editions are never read, and
            // the result is defaults plus feed only.
            if(!PlanAccess.Has("tradefairs")||!EmployeeAccess.Has("tradefairs.read")) return merged.Values.OrderByDescending(e=>e.Edition.Year).ThenBy(e=>e.Edition.Fair,StringComparer.Ordinal).ToList();
            var saved=store.Editions().ToDictionary(e=>e.Id,StringComparer.Ordinal);
            // Saved editions absent from both defaults and feed are kept as their own entries.
            // Historical is judged against the local date here, and everything else is shown as
            // unverified.
            foreach(var edition in saved.Values)if(!merged.ContainsKey(edition.Id)){var entry=Bundled(edition);entry.Availability=FairSeries.IsHistorical(edition,DateTime.Today)?"historical":"unverified";entry.Note="Saved local edition. Its directory was not reviewed by the automatic metadata feed; the original local verification date is shown.";merged.Add(edition.Id,entry);}
            var result=new List<FairEdition>();
            foreach(var entry in merged.Values)
            {
                FairEdition local;
                if(saved.TryGetValue(entry.Edition.Id,out local))
                {
                    // A saved edition with different identity or dates wins entirely. continue
                    // skips result.Add, so SaveEditionsMetadata receives only the entries not
                    // retained this way.
                    if(!SameEdition(local,entry.Edition)){entry.Edition=Copy(local);entry.Availability=FairSources.DirectoryStatus(local);entry.OfficialSearchUrl=local.DirectoryUrl;entry.Note="The saved edition has different fair dates or identity. Its historical metadata was retained; open the official source to review the difference. "+entry.Note;retained++;continue;}
                    else
                    {
                        // Permission and import fields always come from the saved edition when
                        // identities agree, never from the feed.
                        entry.Edition.Completeness=local.Completeness;entry.Edition.PermissionStatus=local.PermissionStatus;entry.Edition.PermissionEvidence=local.PermissionEvidence;entry.Edition.RedistributionAllowed=local.RedistributionAllowed;
                        // The feed's new directory link is only replaced by the saved one when the
                        // saved edition carries any import or permission state. Otherwise the feed
                        // link is taken, since nothing depends on the old one.
                        if(local.DirectoryUrl!=entry.Edition.DirectoryUrl&&(local.Completeness!="not_imported"||local.PermissionStatus!="unverified"||!string.IsNullOrWhiteSpace(local.PermissionEvidence)||local.RedistributionAllowed))
                        {
                            entry.Edition.DirectoryUrl=local.DirectoryUrl;
                            entry.Note="The saved import source and its source-specific permission were retained. The official browser link was refreshed separately. "+entry.Note;
                        }
                    }
                }
                result.Add(entry.Edition);
            }
            // Writing back needs the save flag and the write permission; ReadState passes save
            // false, so only Check updates the store.
            if(save&&PlanAccess.Has("tradefairs")&&EmployeeAccess.Has("tradefairs.write")) store.SaveEditionsMetadata(result);
            return merged.Values.OrderByDescending(e=>e.Edition.Year).ThenBy(e=>e.Edition.Fair,StringComparer.Ordinal).ToList();
        }
        /// <summary>
        /// The length check runs before any read, so an oversized file is refused without loading
        /// it.
        /// </summary>
        static string ReadBounded(string path)
        {
            using(var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))
            {
                if(input.Length>MaxStateBytes) throw new FormatException("Saved directory catalog state is too large.");
                // The decoder throws on invalid UTF-8 rather than replacing bytes, and a
                // byte-order mark is detected and skipped.
                using(var reader=new StreamReader(input,new UTF8Encoding(false,true),true)) return reader.ReadToEnd();
            }
        }
        /// <summary>
        /// A missing raw_feed means no feed was ever accepted and yields "". A value that is not a
        /// string, or one over the feed limit, makes the whole saved state unreadable.
        /// </summary>
        static string RawFeed(Dictionary<string,object> data)
        {
            var raw=Node(data,"raw_feed"); if(raw==null) return "";var text=raw as string;if(text==null||Encoding.UTF8.GetByteCount(text)>MaxFeedBytes) throw new FormatException("Saved directory feed is invalid or too large.");
            return text;
        }
        /// <summary>
        /// Builds the current state without network access or writes. Any failure while reading a
        /// file moves on to the next file, and when neither file can be used the result is a fresh
        /// state built from defaults and saved editions.
        /// </summary>
        public static FairCatalogState ReadState(FairStore store)
        {
            if(store==null) throw new ArgumentNullException("store");var now=Now();var target=StatePath(store);FairCatalogState state=null;var problem="";
            // The main file is tried first and the .bak copy only when the main file is missing or
            // fails; the first file that passes every check ends the loop.
            foreach(var path in new[]{target,target+".bak"}) if(File.Exists(path))
            {
                try
                {
                    var data=Object(FairSources.ParseJson(ReadBounded(path)),"saved state");if(Text(data,"state_schema",4)!="1") throw new FormatException("Unsupported saved catalog state.");
                    // The main path is the same string object as target and the backup path is a
                    // new string, so the reference comparison tells which file was used.
                    state=new FairCatalogState{LastAttemptUtc=Text(data,"last_attempt_utc",40),LastCheckedUtc=Text(data,"last_checked_utc",40),LastSuccessUtc=Text(data,"last_success_utc",40),NextCheckUtc=Text(data,"next_check_utc",40),LastError=Text(data,"last_error",1024),Status=Text(data,"status",30),RawFeed=RawFeed(data),Summary=Text(data,"summary",2048),RecoveredFromBackup=!ReferenceEquals(path,target)};
                    // A saved time later than now, or a next check more than 30 days ahead,
                    // rejects the file. A clock set back therefore falls through to the backup or
                    // to defaults.
                    foreach(var time in new[]{state.LastAttemptUtc,state.LastCheckedUtc,state.LastSuccessUtc}) if(time.Length>0&&Time(time,"Saved check time")>now) throw new FormatException("Saved catalog check time is in the future.");
                    if(state.NextCheckUtc.Length>0&&Time(state.NextCheckUtc,"Next catalog check")>now.AddDays(30)) throw new FormatException("Saved catalog schedule is outside the supported interval.");
                    var saved=new List<FairCatalogEntry>();
                    // The stored feed is re-validated without the freshness limit, and its hash is
                    // recomputed from the text rather than read from the file.
                    if(state.RawFeed.Length>0){var feed=Parse(state.RawFeed,now,false);state.FeedVersion=feed.Version;state.FeedGeneratedUtc=feed.Generated;state.FeedHash=Hash(state.RawFeed);saved=feed.Entries;}
                    state.Entries=Merge(store,saved,false,out var ignored);
                    // An empty NextCheckUtc makes IsDue true, so a recovery from backup leads to a
                    // new check at the next opportunity.
                    if(state.RecoveredFromBackup){state.LastError="Recovered the last saved directory catalog from its backup.";state.NextCheckUtc="";}
                    break;
                }
                catch(Exception error){state=null;problem="Saved directory catalog could not be read: "+error.Message;}
            }
            if(state==null){state=new FairCatalogState{LastError=problem};state.Entries=Merge(store,new List<FairCatalogEntry>(),false,out var ignored);}
            // Stale when there has never been a success, or when the last success or the feed's
            // generation time is more than 28 days old. Both times were validated above, so Time
            // cannot throw here.
            state.IsStale=state.LastSuccessUtc.Length==0||now-Time(state.LastSuccessUtc,"Last catalog success")>TimeSpan.FromDays(RefreshDays*2)||(state.FeedGeneratedUtc.Length>0&&now-Time(state.FeedGeneratedUtc,"Feed generation")>TimeSpan.FromDays(RefreshDays*2));
            return state;
        }
        /// <summary>
        /// With no store there is no saved state or saved editions, and only the bundled defaults
        /// are returned in the usual order.
        /// </summary>
        public static List<FairCatalogEntry> Entries(FairStore store)
        {
            if(store==null) return FairSources.DefaultEditions().Select(Bundled).OrderByDescending(e=>e.Edition.Year).ThenBy(e=>e.Edition.Fair,StringComparer.Ordinal).ToList();
            return ReadState(store).Entries;
        }
        /// <summary>
        /// A missing state, an empty schedule or an unreadable next-check time all count as due.
        /// </summary>
        public static bool IsDue(FairCatalogState state,DateTime utcNow){ if(state==null||state.NextCheckUtc.Length==0)return true;try{return utcNow.ToUniversalTime()>=Time(state.NextCheckUtc,"Next catalog check");}catch(FormatException){return true;} }
        static string Q(string value){var b=new StringBuilder("\"");foreach(var c in value??""){if(c=='"'||c=='\\')b.Append('\\').Append(c);else if(c<32)b.Append("\\u").Append(((int)c).ToString("x4",IC));else b.Append(c);}return b.Append('"').ToString();}
        /// <summary>
        /// Writes to a uniquely named temporary file, flushes it to disk, then swaps it in with
        /// File.Replace (keeping the old file as backup when one is named) or moves it into place.
        /// The finally block removes the temporary file if the swap did not happen.
        /// </summary>
        static void Atomic(string path,byte[] bytes,string backup){string temporary=path+".tmp-"+Guid.NewGuid().ToString("N");try{using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(bytes,0,bytes.Length);output.Flush(true);}if(File.Exists(path))File.Replace(temporary,path,backup,true);else File.Move(temporary,path);}finally{if(File.Exists(temporary))File.Delete(temporary);}}
        /// <summary>
        /// Serializes the state fields by hand in the layout ReadState expects; Entries and the
        /// derived feed fields are not written because ReadState rebuilds them from raw_feed.
        /// </summary>
        static void Save(FairStore store,FairCatalogState state)
        {
            var path=StatePath(store);var json="{\"state_schema\":1,\"last_attempt_utc\":"+Q(state.LastAttemptUtc)+",\"last_checked_utc\":"+Q(state.LastCheckedUtc)+",\"last_success_utc\":"+Q(state.LastSuccessUtc)+",\"next_check_utc\":"+Q(state.NextCheckUtc)+",\"last_error\":"+Q(state.LastError)+",\"status\":"+Q(state.Status)+",\"summary\":"+Q(state.Summary)+",\"raw_feed\":"+Q(state.RawFeed)+"}";
            var bytes=new UTF8Encoding(false,true).GetBytes(json);if(bytes.Length>MaxStateBytes) throw new InvalidOperationException("Saved directory catalog state is too large.");
            // After a recovery from backup, no backup is made, so the good .bak is not overwritten
            // by the file that failed to read. When a current feed is saved, the same bytes are
            // also written to .bak.
            Atomic(path,bytes,state.RecoveredFromBackup?null:path+".bak");if(state.Status=="current"&&state.RawFeed.Length>0)Atomic(path+".bak",bytes,null);state.RecoveredFromBackup=false;
        }
        /// <summary>
        /// Returns the feed text or throws: OperationCanceledException on cancel, TimeoutException
        /// after 12 seconds, FormatException on size or content type, and the original WebException
        /// otherwise.
        /// </summary>
        static string Download(Func<bool> cancelled)
        {
            if(Cancelled(cancelled)) throw new OperationCanceledException();if(FetchOverride!=null){var local=FetchOverride(FeedUrl);if(Cancelled(cancelled))throw new OperationCanceledException();if(local==null||Encoding.UTF8.GetByteCount(local)>MaxFeedBytes) throw new FormatException("The directory catalog exceeds its 128 KB limit.");return local;}
            // Redirects are refused and credentials and caches are not used. The URL is
            // EndpointBase plus the path of FeedUrl when EndpointBase is set; each of the request
            // timeouts is also 12 seconds.
            ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;var request=(HttpWebRequest)WebRequest.Create(endpointBase==null?FeedUrl:endpointBase+new Uri(FeedUrl).AbsolutePath);request.Method="GET";request.Accept="application/json";request.UserAgent="BrivaDor-DirectoryCatalog/1.0";request.AllowAutoRedirect=false;request.UseDefaultCredentials=false;request.Timeout=request.ReadWriteTimeout=12000;request.CachePolicy=new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);request.AutomaticDecompression=DecompressionMethods.GZip|DecompressionMethods.Deflate;
            // Polls every 100 ms and aborts the request on cancellation or after 12 seconds in
            // total. Any exception while polling also aborts it, so a blocked GetResponse or Read
            // returns.
            var clock=Stopwatch.StartNew();using(var timer=new System.Threading.Timer(delegate{try{if(Cancelled(cancelled)||clock.ElapsedMilliseconds>=12000) request.Abort();}catch(Exception){try{request.Abort();}catch(Exception){}}},null,100,100))
            try
            {
                using(var response=(HttpWebResponse)request.GetResponse())
                {
                    // Only a 200 answer is accepted. ContentLength is -1 when the length is
                    // unknown, so that case passes here and the size is enforced while reading.
                    if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>MaxFeedBytes) throw new InvalidOperationException("The directory catalog feed is unavailable, redirected or too large.");var type=response.ContentType??"";if(type.IndexOf("application/json",StringComparison.OrdinalIgnoreCase)<0&&type.IndexOf("text/json",StringComparison.OrdinalIgnoreCase)<0) throw new FormatException("The directory catalog did not return JSON.");
                    // The size, cancel and time limits are checked for each 4 KB chunk, so at most
                    // one chunk past 128 KB is ever read. The body is decoded as strict UTF-8.
                    using(var input=response.GetResponseStream())using(var body=new MemoryStream()){var buffer=new byte[4096];int count;while((count=input.Read(buffer,0,buffer.Length))>0){if(Cancelled(cancelled))throw new OperationCanceledException();if(clock.ElapsedMilliseconds>=12000) throw new TimeoutException("The directory catalog check exceeded its 12-second limit.");if(body.Length+count>MaxFeedBytes) throw new FormatException("The directory catalog exceeds its 128 KB limit.");body.Write(buffer,0,count);}return new UTF8Encoding(false,true).GetString(body.ToArray());}
                }
            }catch(WebException){if(Cancelled(cancelled))throw new OperationCanceledException();if(clock.ElapsedMilliseconds>=12000)throw new TimeoutException("The directory catalog check exceeded its 12-second limit.");throw;}
        }
        /// <summary>
        /// Runs one refresh for the store's state file and returns the resulting state in every
        /// case. With force false, it does nothing until IsDue says a check is due.
        /// </summary>
        public static FairCatalogState Check(FairStore store,bool force,Func<bool> cancelled)
        {
            if(store==null) throw new ArgumentNullException("store");var target=StatePath(store);var state=ReadState(store);var now=Now();
            // A read-only store is never written to, so no check is attempted.
            if(store.ReadOnly){state.Status="read_only";state.LastError="The data folder is read-only. Saved official directory links remain available.";return state;}
            if(!force&&!IsDue(state,now)) return state;
            if(Cancelled(cancelled)){state.Status="cancelled";return state;}
            // If another Check already holds this state file, the current saved state is returned
            // with status checking instead of starting a second download.
            lock(Gate)if(!Busy.Add(target)){state.Status="checking";return state;}
            var applied=false;
            try
            {
                // Records the attempt and moves NextCheckUtc one day ahead before downloading, so
                // the saved file shows the attempt even if the process stops during the check.
                state.LastAttemptUtc=Stamp(now);state.NextCheckUtc=Stamp(now.AddDays(1));state.Status="checking";state.LastError="";Save(store,state);
                var raw=Download(cancelled);var feed=Parse(raw,Now(),true);
                if(state.FeedGeneratedUtc.Length>0)
                {
                    // Refuses a feed generated earlier than the accepted one, or generated at the
                    // same moment but with different content. An identical feed is accepted again.
                    var old=Time(state.FeedGeneratedUtc,"Accepted catalog time");var incoming=Time(feed.Generated,"Catalog time");if(incoming<old||(incoming==old&&Hash(raw)!=state.FeedHash)) throw new FormatException("An older or conflicting catalog cannot replace the last reviewed metadata.");
                }
                // applied is set right after Merge, because Merge may already have written
                // editions to the store. A later failure is then reported as partly applied.
                if(Cancelled(cancelled))throw new OperationCanceledException();var entries=Merge(store,feed.Entries,true,out var skipped);applied=true;state.RawFeed=raw;state.FeedHash=Hash(raw);state.FeedVersion=feed.Version;state.FeedGeneratedUtc=feed.Generated;state.Entries=entries;
                // Schedules the next check RefreshDays ahead, which is inside the 30-day bound
                // ReadState enforces.
                now=Now();state.LastCheckedUtc=state.LastSuccessUtc=Stamp(now);state.NextCheckUtc=Stamp(now.AddDays(RefreshDays));state.LastError="";state.Status="current";state.Summary=feed.Entries.Count.ToString(IC)+" reviewed exhibition editions available."+(skipped==0?"":" "+skipped.ToString(IC)+" saved edition identities were retained to protect historical records.");state.IsStale=now-Time(feed.Generated,"Feed generation")>TimeSpan.FromDays(RefreshDays*2);
                Save(store,state);return state;
            }
            catch(Exception error)
            {
                // Cancellation retries after one hour and other failures after 24 hours. The
                // message is cut to 1024 characters because ReadState rejects a longer last_error.
                state.Status=error is OperationCanceledException?"cancelled":"failed";state.LastError=error is OperationCanceledException?"Directory catalog check cancelled. Saved metadata was kept.":(applied?"Reviewed directory metadata was applied, but its local refresh status could not be fully saved. The last available local catalog remains usable. ":"Directory catalog check failed. Saved metadata was kept. ")+error.Message;if(state.LastError.Length>1024)state.LastError=state.LastError.Substring(0,1024);state.NextCheckUtc=Stamp(Now().AddHours(error is OperationCanceledException?1:24));
                // The save is attempted once and its failure is ignored, so the caller always gets
                // a state back.
                try{Save(store,state);}catch(Exception){}return state;
            }
            finally{lock(Gate)Busy.Remove(target);}
        }
    }
}
