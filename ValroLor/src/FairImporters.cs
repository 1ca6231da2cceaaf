/*
 * Imports exhibitor lists for one selected fair edition from normalized JSON, CSV/TSV tables or a
 * saved exhibitor-profile HTML page, and produces one FairExhibitor row per hall/stand location.
 * ReadFile reads a size-capped UTF-8 file, and for HTML also an optional sidecar URL, then passes
 * the text to ReadText. ReadText routes by format name to the JSON reader, the table reader, the
 * HTML reader, or a fair adapter; an adapter checks the edition's fair name and calls ReadText
 * again with a plain format. All readers share helpers: Field bounds text, Https, Website and
 * Verified check URLs and times, AddClaim and AddHints build brand claims, and Add applies the
 * final row limits. Any rejected input throws, so a caller gets either a complete list or an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace ValroLor {
 /// <summary>
 /// Holds no mutable state: all members are static and the only fields are read-only limits and a
 /// brand list.
 /// </summary>
 public static class FairImporters {
  /// <summary>
  /// Invariant culture makes number formatting and timestamp parsing independent of the machine's
  /// regional settings.
  /// </summary>
  private static readonly CultureInfo IC=CultureInfo.InvariantCulture;
  /// <summary>
  /// Used as a character limit on decoded text, as a byte limit on the file and on the UTF-8 size
  /// of the text, so one value caps input in three ways.
  /// </summary>
  private const int MaxBytes=10*1024*1024;
  /// <summary>
  /// Shared limit for table data rows, JSON arrays, produced location rows and the number of HTML
  /// parse steps.
  /// </summary>
  private const int MaxRows=100000;
  /// <summary>
  /// Maximum length of one trimmed field, table cell or HTML attribute value.
  /// </summary>
  private const int MaxField=65536;
  /// <summary>
  /// Names that AddHints looks for in names, categories and descriptions; a hit only yields an
  /// unverified "possible" brand claim.
  /// </summary>
  private static readonly string[] KnownBrands=new string[]{"Cummins","DEUTZ","Caterpillar","Atlas Copco","Perkins","Volvo","Kubota","Bosch","John Deere","Yanmar","FPT","Liebherr"};
  /// <summary>
  /// Checks the path, existence and on-disk size before reading, so an oversized file is rejected
  /// without being loaded.
  /// </summary>
  public static List<FairExhibitor> ReadFile(string file,FairEdition edition){
   if(string.IsNullOrWhiteSpace(file))throw new ArgumentException("Choose an exhibitor import file.");
   FileInfo fi=new FileInfo(file);
   if(!fi.Exists)throw new FileNotFoundException("The exhibitor import file was not found.",file);
   if(fi.Length>MaxBytes)throw new FormatException("Exhibitor import files must be at most 10 MB.");
   // The extension becomes the format name, so "list.CSV" is read as "csv"; other extensions fail
   // later in ReadText.
   string ext=fi.Extension.TrimStart('.').ToLowerInvariant();
   string text;
   // The file is opened with FileShare.ReadWrite, so it can change after the size check; the read
   // loop below enforces the limit again on what is actually read.
   using(FileStream sfs=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.ReadWrite))
   using(StreamReader rd=new StreamReader(sfs,new UTF8Encoding(false,true),true)){
    StringBuilder sb=new StringBuilder();char[]buf=new char[8192];int n;
    // Counts decoded characters, not bytes; the loop stops with an exception as soon as the
    // running total would pass the limit.
    while((n=rd.Read(buf,0,buf.Length))>0){if(sb.Length+n>MaxBytes)throw new FormatException("Exhibitor import files must be at most 10 MB.");sb.Append(buf,0,n);}
    text=sb.ToString();
   }
   // An empty value lets the row readers fall back to each row's own source or profile URL.
   string sourceUrl="";
   if(ext=="html"||ext=="htm"){
    // The sidecar sits next to the page with a suffix, e.g. "page.html" pairs with
    // "page.html.source-url.txt".
    string sidecar=file+".source-url.txt";
    if(File.Exists(sidecar)){
     // Capped at 4096 bytes, matching the URL length limit that Https applies afterwards.
     if(new FileInfo(sidecar).Length>4096)throw new FormatException("The profile source URL sidecar is too long.");
     sourceUrl=File.ReadAllText(sidecar,Encoding.UTF8).Trim();
    }
   }
   return ReadText(text,ext,edition,sourceUrl);
  }
  /// <summary>
  /// Public entry for text already in memory; format names are normalized first, then matched
  /// against fixed names, then split into adapter and format.
  /// </summary>
  public static List<FairExhibitor> ReadText(string text,string format,FairEdition edition,string sourceUrl){
   // Runs before dispatch, so edition, null text, size and blank input are rejected for every
   // format; adapter paths pass through it twice.
   CheckInput(text,edition);
   // Normalizes values such as " .JSON" to "json".
   string a=(format??"").Trim().TrimStart('.').ToLowerInvariant();
   // The hyphenated html name is matched here, before the hyphen split below, so it goes straight
   // to the HTML reader.
   if(a=="html"||a=="htm"||a=="eima-html")return ReadEimaHtml(text,edition,sourceUrl);
   if(a=="json")return ReadNormalizedJson(text,edition,sourceUrl);
   if(a=="csv"||a=="tsv")return ReadDelimited(text,a=="tsv"?'\t':',',edition,sourceUrl);
   // Splits at the last hyphen, e.g. "x-csv" gives adapter "x" and format "csv"; i>0 requires a
   // non-empty adapter name, so "-csv" falls through to the exception.
   int i=a.LastIndexOf('-');
   if(i>0){string adapter=a.Substring(0,i),fmt=a.Substring(i+1);
    if(adapter=="eima")return ReadEima(text,fmt,edition,sourceUrl);
    if(adapter=="expoplatform"||adapter=="agritechnica")return ReadExpoPlatform(text,fmt,edition,sourceUrl);
    if(adapter=="bauma")return ReadBauma(text,fmt,edition,sourceUrl);
    if(adapter=="automechanika")return ReadAutomechanika(text,fmt,edition,sourceUrl);
    if(adapter=="intermat")return ReadIntermat(text,fmt,edition,sourceUrl);
   }
   // Also reached for an unknown adapter name.
   throw new FormatException("Unsupported exhibitor file format. Use versioned JSON, CSV, TSV, or a saved official EIMA profile HTML file. PDF and Excel files are not imported here.");
  }
  /// <summary>
  /// Each adapter checks that the selected edition's fair name contains its expected word, then
  /// narrows the format; only this one accepts HTML.
  /// </summary>
  public static List<FairExhibitor> ReadEima(string text,string format,FairEdition edition,string sourceUrl){CheckFair(edition,"EIMA");return ReadAdapter(text,format,edition,sourceUrl,true);}
  public static List<FairExhibitor> ReadExpoPlatform(string text,string format,FairEdition edition,string sourceUrl){CheckFair(edition,"AGRITECHNICA");return ReadAdapter(text,format,edition,sourceUrl,false);}
  public static List<FairExhibitor> ReadBauma(string text,string format,FairEdition edition,string sourceUrl){CheckFair(edition,"BAUMA");return ReadAdapter(text,format,edition,sourceUrl,false);}
  public static List<FairExhibitor> ReadAutomechanika(string text,string format,FairEdition edition,string sourceUrl){CheckFair(edition,"AUTOMECHANIKA");return ReadAdapter(text,format,edition,sourceUrl,false);}
  public static List<FairExhibitor> ReadIntermat(string text,string format,FairEdition edition,string sourceUrl){CheckFair(edition,"INTERMAT");return ReadAdapter(text,format,edition,sourceUrl,false);}
  /// <summary>
  /// The narrowed format contains no hyphen, so the call back into ReadText always lands on a
  /// direct reader and cannot loop.
  /// </summary>
  private static List<FairExhibitor> ReadAdapter(string text,string format,FairEdition edition,string sourceUrl,bool html){
   string f=(format??"").Trim().TrimStart('.').ToLowerInvariant();
   if(f!="json"&&f!="csv"&&f!="tsv"&&!(html&&(f=="html"||f=="htm")))throw new FormatException("This directory adapter accepts permission-cleared normalized JSON, CSV or TSV exports. Live directory extraction is not enabled.");
   return ReadText(text,f,edition,sourceUrl);
  }
  /// <summary>
  /// Year must lie in 1900–2200; size is checked in characters and in UTF-8 bytes, since multi-byte
  /// text can pass the first check and fail the second.
  /// </summary>
  private static void CheckInput(string text,FairEdition edition){
   if(edition==null)throw new ArgumentNullException("edition");
   if(string.IsNullOrWhiteSpace(edition.Id)||edition.Year<1900||edition.Year>2200)throw new ArgumentException("Choose a valid exhibition edition before importing.");
   if(text==null)throw new ArgumentNullException("text");
   if(text.Length>MaxBytes||Encoding.UTF8.GetByteCount(text)>MaxBytes)throw new FormatException("Exhibitor import files must be at most 10 MB.");
   if(string.IsNullOrWhiteSpace(text))throw new FormatException("The exhibitor import file is empty.");
  }
  /// <summary>
  /// Words pads and separates words with single spaces, so " "+expected+" " matches whole words
  /// only: a fair named "Expo-North 2030" becomes " EXPO NORTH 2030 " and matches "NORTH" but not
  /// "NOR".
  /// </summary>
  private static void CheckFair(FairEdition edition,string expected){if(edition==null)throw new ArgumentNullException("edition");if(Words(edition.Fair).IndexOf(" "+expected+" ",StringComparison.Ordinal)<0)throw new FormatException("This adapter does not match the selected exhibition: "+expected+".");}
  /// <summary>
  /// Null becomes empty; the length and null-character checks apply to the trimmed value.
  /// </summary>
  private static string Field(string s){s=(s??"").Trim();if(s.Length>MaxField)throw new FormatException("An exhibitor field exceeds 65,536 characters.");if(s.IndexOf('\0')>=0)throw new FormatException("Exhibitor fields must not contain null characters.");return s;}
  /// <summary>
  /// Accepts only strings and decimal, int or long numbers, formatted invariantly; booleans,
  /// objects and arrays in a text field throw.
  /// </summary>
  private static string Str(object value){if(value==null)return "";if(value is string)return Field((string)value);if(value is decimal||value is int||value is long)return Convert.ToString(value,IC);throw new FormatException("An exhibitor text field has an unexpected value type.");}
  /// <summary>
  /// A missing key or a missing object both read as an empty string, so optional fields need no
  /// null checks.
  /// </summary>
  private static string Get(Dictionary<string,object> o,string k){object v;return o==null||!o.TryGetValue(k,out v)?"":Str(v);}
  private static object Node(Dictionary<string,object> o,string k){object v;return o==null||!o.TryGetValue(k,out v)?null:v;}
  private static Dictionary<string,object> Object(object v,string what){Dictionary<string,object> r=v as Dictionary<string,object>;if(r==null)throw new FormatException(what+" must be a JSON object.");return r;}
  /// <summary>
  /// Every array, including categories and evidence lists, is bounded by the row limit before its
  /// items are visited.
  /// </summary>
  private static List<object> Array(object v,string what){List<object> r=v as List<object>;if(r==null)throw new FormatException(what+" must be a JSON array.");if(r.Count>MaxRows)throw new FormatException("An exhibitor import must contain at most 100,000 locations.");return r;}
  /// <summary>
  /// Empty is allowed only when not required; otherwise the value must be an absolute https URL
  /// with a host and no user info. The trimmed input string is returned, not a reformatted Uri.
  /// </summary>
  private static string Https(string value,string field,bool required){value=Field(value);if(value.Length==0&&!required)return "";Uri u;if(value.Length>4096||!Uri.TryCreate(value,UriKind.Absolute,out u)||u.Scheme!="https"||u.UserInfo.Length!=0||u.Host.Length==0)throw new FormatException(field+" must contain the original HTTPS URL, not a local file or script URL.");return value;}
  /// <summary>
  /// Same shape as Https but also allows http, and an empty website is always accepted.
  /// </summary>
  private static string Website(string value){value=Field(value);if(value.Length==0)return "";Uri u;if(value.Length>4096||!Uri.TryCreate(value,UriKind.Absolute,out u)||((u.Scheme!="http"&&u.Scheme!="https")||u.Host.Length==0||u.UserInfo.Length!=0))throw new FormatException("Exhibitor website must be an explicitly supplied HTTP or HTTPS URL.");return value;}
  /// <summary>
  /// Requires a 'T' at index 10, at least 20 characters and a trailing Z or ±hh:mm offset, and
  /// rejects future times. Valid values are converted to UTC, e.g. 10:00 at +02:00 becomes 08:00
  /// with a Z suffix. Invalid optional values become empty instead of throwing.
  /// </summary>
  private static string Verified(string value,string field,bool required){value=Field(value);bool hasTime=value.EndsWith("Z",StringComparison.OrdinalIgnoreCase)||(value.Length>=6&&(value[value.Length-6]=='+'||value[value.Length-6]=='-')&&value[value.Length-3]==':');DateTimeOffset dt;bool ok=value.Length>=20&&value.IndexOf('T')==10&&hasTime&&DateTimeOffset.TryParse(value,IC,DateTimeStyles.None,out dt)&&dt.UtcDateTime<=DateTime.UtcNow;if(!ok){if(required)throw new FormatException(field+" must be an explicit ISO verification time with a time zone, and must not be in the future.");return "";}return DateTimeOffset.Parse(value,IC,DateTimeStyles.None).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ",IC);}
  /// <summary>
  /// The id must match exactly; NumberStyles.None rejects signs and spaces, so "+2030" or " 2030"
  /// fail even when the number is right.
  /// </summary>
  private static void MatchEdition(string id,string year,FairEdition edition){int y;if(id!=edition.Id||!int.TryParse(year,NumberStyles.None,IC,out y)||y!=edition.Year)throw new FormatException("The import's edition_id and year must match the selected edition. Historical exhibitors cannot be relabelled as upcoming attendance.");}
  private static List<FairExhibitor> ReadNormalizedJson(string text,FairEdition edition,string sourceUrl){
   // Strips a leading byte-order mark that may survive into the text.
   var root=Object(FairSources.ParseJson(text.TrimStart('\uFEFF')),"The import envelope");
   // schema_version may be a string or a number; Str turns a numeric 1 into "1".
   if(Get(root,"schema_version")!="1"&&Get(root,"schema_version")!="2")throw new FormatException("Unsupported exhibitor JSON schema. Expected schema_version 1 or 2.");
   // The envelope's edition must match; fair, dates and directory URL are compared only when
   // present.
   Dictionary<string,object> ed=Object(Node(root,"edition"),"The edition");MatchEdition(Get(ed,"id"),Get(ed,"year"),edition);CheckOptional(ed,"fair",edition.Fair);CheckOptional(ed,"start_date",edition.StartDate);CheckOptional(ed,"end_date",edition.EndDate);CheckOptional(ed,"directory_url",edition.DirectoryUrl);
   // Validated only; the value is not stored on any row.
   string completeness=Get(root,"completeness");if(completeness.Length>0&&completeness!="partial"&&completeness!="complete"&&completeness!="outdated")throw new FormatException("Unknown directory completeness value.");
   List<object> rows=Array(Node(root,"exhibitors"),"Exhibitors");List<FairExhibitor> result=new List<FairExhibitor>();
   foreach(object rv in rows){
    var x=Object(rv,"An exhibitor");
    // A row with edition_id but no year is checked with the selected year, so only its id is
    // compared; a row without edition_id is only checked for a mismatching year.
    if(Get(x,"edition_id").Length>0)MatchEdition(Get(x,"edition_id"),Get(x,"year").Length>0?Get(x,"year"):edition.Year.ToString(IC),edition);
    else if(Get(x,"year").Length>0&&Get(x,"year")!=edition.Year.ToString(IC))throw new FormatException("An exhibitor row belongs to a different exhibition year.");
    // profile_url is mandatory per row; website may be empty but must be HTTP(S) when given.
    FairExhibitor e=new FairExhibitor{EditionId=edition.Id,SourceId=Get(x,"source_id"),CompanyId=Get(x,"company_id"),Name=Get(x,"name"),Country=Get(x,"country"),Website=Website(Get(x,"website")),Email=Get(x,"email"),Phone=Get(x,"phone"),Address=Get(x,"address"),Categories=Strings(Node(x,"categories"),"Categories"),Description=Get(x,"description"),ProfileUrl=Https(Get(x,"profile_url"),"Exhibitor profile",true)};
    // Source URL falls back from the row's own value to the caller's URL to the profile URL.
    // AddHints runs after ReadClaims, so brands claimed explicitly are not overridden by name
    // hints.
    e.SourceUrl=Get(x,"source_url");if(e.SourceUrl.Length==0)e.SourceUrl=string.IsNullOrWhiteSpace(sourceUrl)?e.ProfileUrl:sourceUrl;e.SourceUrl=Https(e.SourceUrl,"Original source",true);e.VerifiedUtc=Verified(Get(x,"verified_utc"),"Exhibitor verified_utc",true);e.Attendance=Attendance(Get(x,"attendance"));ReadProducts(e,Node(x,"products"));ReadRoles(e,Node(x,"supplier_roles"));ReadClaims(e,Node(x,"brands"));AddHints(e,e.Name+" "+e.Categories);
    // Without "locations" the row uses its flat hall/stand/section; an empty array yields one row
    // with no location; each listed location yields a separate copy.
    object loc=Node(x,"locations");
    if(loc==null){e.Hall=Get(x,"hall");e.Stand=Get(x,"stand");e.Section=Get(x,"section");Add(result,e);}
    else{List<object> locs=Array(loc,"Exhibitor locations");if(locs.Count==0)Add(result,e);foreach(object lv in locs){Dictionary<string,object> l=Object(lv,"An exhibitor location");FairExhibitor c=Copy(e);c.Hall=Get(l,"hall");c.Stand=Get(l,"stand");c.Section=Get(l,"section");Add(result,c);}}
   }
   return result;
  }
  /// <summary>
  /// An absent field passes; a present one must equal the edition's value exactly and
  /// case-sensitively.
  /// </summary>
  private static void CheckOptional(Dictionary<string,object> context,string field,string expected){string v=Get(context,field);if(v.Length>0&&!string.Equals(v,expected,StringComparison.Ordinal))throw new FormatException("The import's "+field+" does not match the selected edition.");}
  /// <summary>
  /// Accepts a plain string, or an array of scalars or objects with "name", e.g.
  /// ["Pumps","pumps",{"name":"Valves"}] gives "Pumps; Valves" — duplicates are dropped
  /// case-insensitively and the first spelling is kept.
  /// </summary>
  private static string Strings(object value,string field){
   if(value==null)return "";if(value is string)return Field((string)value);
   List<string> r=new List<string>();
   foreach(object v in Array(value,field)){
    Dictionary<string,object> o=v as Dictionary<string,object>;string s=o==null?Str(v):Get(o,"name");
    if(s.Length>0)r.Add(s);
   }
   return Field(string.Join("; ",r.Distinct(StringComparer.OrdinalIgnoreCase).ToArray()));
  }
  /// <summary>
  /// Empty means "listed"; only three exact lowercase values are accepted.
  /// </summary>
  private static string Attendance(string value){if(value.Length==0)return "listed";if(value!="listed"&&value!="unconfirmed"&&value!="withdrawn")throw new FormatException("Unknown exhibitor attendance value.");return value;}
  /// <summary>
  /// Checks the evidence URL, the scope value, that evidence text exists and the verification time,
  /// throwing on any failure; only the scope is returned.
  /// </summary>
  private static string EvidenceScope(Dictionary<string,object> o,FairExhibitor e){string scope=Get(o,"scope");Https(Get(o,"evidence_url"),"Product or supplier-role evidence",true);if(scope!="fair_directory"&&scope!="company_website")throw new FormatException("Evidence scope must be fair_directory or company_website.");if(Get(o,"evidence_text").Length==0)throw new FormatException("Each product or supplier role needs its original evidence text.");Verified(Get(o,"verified_utc"),"Product or supplier-role verified_utc",true);return scope;}
  private static void ReadProducts(FairExhibitor row,object products){
   if(products==null)return;
   // The row-limit check in Array runs first, then the stricter 100-assertion cap.
   List<object> values=Array(products,"Product evidence");if(values.Count>100)throw new FormatException("An exhibitor may contain at most 100 product assertions.");
   foreach(object productValue in values){Dictionary<string,object> o=Object(productValue,"Product evidence");string scope=EvidenceScope(o,row);
    // verified_utc is checked again here so the stored value is in normalized UTC form.
    FairProductEvidence p=new FairProductEvidence{CategoryId=Get(o,"category_id"),Product=Get(o,"product"),PartReference=Get(o,"part_reference"),Scope=scope,EvidenceUrl=Get(o,"evidence_url"),EvidenceText=Get(o,"evidence_text"),VerifiedUtc=Verified(Get(o,"verified_utc"),"Product verified_utc",true)};
    if(p.Product.Length==0 && p.PartReference.Length==0)throw new FormatException("A product assertion needs a product label or an explicitly supplied part reference.");
    if(p.PartReference.Length>256||p.CategoryId.Length>128||p.Product.Length>1024)throw new FormatException("A product category, label or reference is too long.");
    // A part reference is accepted only when FairProducts.ReferenceMentioned finds it in the
    // evidence text.
    if(p.PartReference.Length>0&&!FairProducts.ReferenceMentioned(p.PartReference,p.EvidenceText))throw new FormatException("A part-reference assertion must occur in its original evidence text.");
    row.Products.Add(p);
   }
  }
  private static void ReadRoles(FairExhibitor row,object roles){
   if(roles==null)return;
   List<object> values=Array(roles,"Supplier-role evidence");if(values.Count>100)throw new FormatException("An exhibitor may contain at most 100 supplier-role assertions.");
   // The role must be one of five fixed names; evidence is checked before the role name.
   foreach(object roleValue in values){Dictionary<string,object> o=Object(roleValue,"Supplier-role evidence");string scope=EvidenceScope(o,row);string role=Get(o,"role");if(!new[]{"component_manufacturer","oe_supplier","authorized_distributor","aftermarket_manufacturer","reseller"}.Contains(role))throw new FormatException("Unknown supplier role.");row.SupplierRoles.Add(new FairSupplierRoleEvidence{Role=role,Scope=scope,EvidenceUrl=Get(o,"evidence_url"),EvidenceText=Get(o,"evidence_text"),VerifiedUtc=Verified(Get(o,"verified_utc"),"Supplier role verified_utc",true)});}
  }
  /// <summary>
  /// A string is split into bare brand names, which carry no evidence and so become "possible" in
  /// AddClaim; object entries may carry relation and evidence, with an optional verification time.
  /// </summary>
  private static void ReadClaims(FairExhibitor row,object claims){
   if(claims==null)return;
   if(claims is string){foreach(string b in SplitBrands((string)claims))AddClaim(row,new FairBrandClaim{Brand=b});return;}
   List<object> values=Array(claims,"Brand relationships");
   if(values.Count>100)throw new FormatException("An exhibitor has more than 100 brand claims.");
   foreach(object v in values){
    if(v is string){AddClaim(row,new FairBrandClaim{Brand=Field((string)v)});continue;}
    Dictionary<string,object> o=Object(v,"A brand relationship");AddClaim(row,new FairBrandClaim{Brand=Get(o,"brand"),Relation=Get(o,"relation"),EvidenceText=Get(o,"evidence_text"),EvidenceUrl=Get(o,"evidence_url"),VerifiedUtc=Verified(Get(o,"verified_utc"),"Brand verified_utc",false)});
   }
  }
  /// <summary>
  /// Splits on ';' or '|' and drops blanks, e.g. "A; B|| C" gives A, B, C.
  /// </summary>
  private static IEnumerable<string> SplitBrands(string text){var parts=Field(text).Split(new[]{';','|'},StringSplitOptions.RemoveEmptyEntries);return parts.Select(b=>b.Trim()).Where(b=>b.Length>0);}    
  /// <summary>
  /// Empty brands are ignored. A relation outside the three known values, or missing https evidence
  /// URL, evidence text or verification time, leaves the claim as "possible". Brands are merged by
  /// FairStore.BrandKey.
  /// </summary>
  private static void AddClaim(FairExhibitor row,FairBrandClaim c){
   // The count check runs before merging, so once 100 claims exist even a repeat of a known brand
   // throws.
   c.Brand=Field(c.Brand);if(c.Brand.Length==0)return;if(c.Brand.Length>256||row.Brands.Count>=100)throw new FormatException("An exhibitor brand field is too long or contains too many relationships.");
   if(c.Relation!="manufacturer" && c.Relation!="authorized" && c.Relation!="independent")c.Relation="possible";
   Uri u;bool validEvidence=c.EvidenceUrl.Length>0&&c.EvidenceUrl.Length<=4096&&Uri.TryCreate(c.EvidenceUrl,UriKind.Absolute,out u)&&u.Scheme=="https"&&u.UserInfo.Length==0;if(!validEvidence)c.EvidenceUrl="";if(!validEvidence||c.EvidenceText.Length==0||c.VerifiedUtc.Length==0)c.Relation="possible";
   string key=FairStore.BrandKey(c.Brand);
   var old=row.Brands.FirstOrDefault(x=>FairStore.BrandKey(x.Brand)==key);
   if(old==null){row.Brands.Add(c);return;}
   // On a conflicting repeat the first claim keeps its spelling and URL but is downgraded to
   // "possible" with a warning text; an identical repeat changes nothing.
   if(old.Relation!=c.Relation||old.EvidenceUrl!=c.EvidenceUrl||old.EvidenceText!=c.EvidenceText){old.Relation="possible";old.EvidenceText="Conflicting imported relationship claims; check the original sources.";}
  }
  /// <summary>
  /// Upper-cases after NFKC normalization, keeps letters and digits, turns every run of other
  /// characters into one space and pads both ends, e.g. "Foo-Bar s.r.l." becomes " FOO BAR S R L ".
  /// </summary>
  private static string Words(string text){StringBuilder sb=new StringBuilder(" ");bool gap=true;foreach(char c in (text??"").Normalize(NormalizationForm.FormKC).ToUpperInvariant()){if(char.IsLetterOrDigit(c)){sb.Append(c);gap=false;}else if(!gap){sb.Append(' ');gap=true;}}if(!gap)sb.Append(' ');return sb.ToString();}
  /// <summary>
  /// Adds an unverified "possible" claim for each known brand found as whole words in the text,
  /// unless the row already has a claim for it.
  /// </summary>
  private static void AddHints(FairExhibitor row,string text){
   string hay=Words(text);
   foreach(string b in KnownBrands){
    string word=Words(b);int from,i=hay.IndexOf(word,StringComparison.Ordinal);bool found=false;
    // For one listed brand, a match followed by a particular next word is skipped and the search
    // resumes at the match's trailing space, which can begin the next padded match.
    while(i>=0){int end=i+word.Length;if(b!="DEUTZ"||end+5>hay.Length||string.CompareOrdinal(hay,end,"FAHR ",0,5)!=0){found=true;break;}from=i+word.Length-1;i=hay.IndexOf(word,from,StringComparison.Ordinal);}
    // The profile URL is used as evidence but no verification time is set, so AddClaim keeps the
    // relation at "possible".
    if(found&&!row.Brands.Any(c2=>FairStore.BrandKey(c2.Brand)==FairStore.BrandKey(b)))AddClaim(row,new FairBrandClaim{Brand=b,Relation="possible",EvidenceUrl=row.ProfileUrl,EvidenceText="Brand name occurs in the imported company name, categories or profile. Relationship has not been verified."});
   }
  }
  /// <summary>
  /// Builds new product, role and brand objects, so location rows of one exhibitor never share
  /// mutable evidence.
  /// </summary>
  private static FairExhibitor Copy(FairExhibitor source){
   return new FairExhibitor{EditionId=source.EditionId,CompanyId=source.CompanyId,SourceId=source.SourceId,Name=source.Name,Country=source.Country,Website=source.Website,Email=source.Email,Phone=source.Phone,Address=source.Address,Categories=source.Categories,Description=source.Description,Products=source.Products.Select(p=>new FairProductEvidence{CategoryId=p.CategoryId,Product=p.Product,PartReference=p.PartReference,Scope=p.Scope,EvidenceUrl=p.EvidenceUrl,EvidenceText=p.EvidenceText,VerifiedUtc=p.VerifiedUtc}).ToList(),SupplierRoles=source.SupplierRoles.Select(p=>new FairSupplierRoleEvidence{Role=p.Role,Scope=p.Scope,EvidenceUrl=p.EvidenceUrl,EvidenceText=p.EvidenceText,VerifiedUtc=p.VerifiedUtc}).ToList(),Hall=source.Hall,Stand=source.Stand,Section=source.Section,ProfileUrl=source.ProfileUrl,SourceUrl=source.SourceUrl,VerifiedUtc=source.VerifiedUtc,Attendance=source.Attendance,Brands=new List<FairBrandClaim>(source.Brands.Select(c=>new FairBrandClaim{Brand=c.Brand,Relation=c.Relation,EvidenceUrl=c.EvidenceUrl,EvidenceText=c.EvidenceText,VerifiedUtc=c.VerifiedUtc}))};
  }
  /// <summary>
  /// Final gate for every row: name required, length caps, and the total row cap; products and
  /// roles are then replaced by what FairProducts.ValidProducts and ValidRoles return.
  /// </summary>
  private static void Add(List<FairExhibitor> result,FairExhibitor row){
   if(string.IsNullOrWhiteSpace(row.Name))throw new FormatException("Every exhibitor needs its company name.");
   if(row.Name.Length>1024||row.SourceId.Length>4096||row.Hall.Length>1024||row.Stand.Length>1024||row.Section.Length>2048)throw new FormatException("An exhibitor name or location is too long.");
   if(result.Count>=MaxRows)throw new FormatException("An exhibitor import must contain at most 100,000 locations.");
   row.Products=FairProducts.ValidProducts(row);row.SupplierRoles=FairProducts.ValidRoles(row);result.Add(row);
  }
  /// <summary>
  /// Parses the whole table first, maps header names to column indexes, then builds one exhibitor
  /// row per non-blank data row.
  /// </summary>
  private static List<FairExhibitor> ReadDelimited(string text,char delimiter,FairEdition edition,string sourceUrl){
   var rows=Delimited(text.TrimStart('\uFEFF'),delimiter);if(rows.Count==0)throw new FormatException("The exhibitor table is empty.");
   // Headers are lower-cased and spaces or hyphens become underscores, e.g. "Profile URL" becomes
   // "profile_url"; names equal after this step, such as "Year" and "year", are rejected as
   // duplicates.
   Dictionary<string,int> col=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);for(int i=0;i<rows[0].Length;i++){string k=rows[0][i].Trim().ToLowerInvariant().Replace(' ','_').Replace('-','_');if(k.Length==0||col.ContainsKey(k))throw new FormatException("CSV/TSV column names must be non-empty and unique.");col.Add(k,i);}
   // Other columns are optional and read as empty when absent.
   foreach(string required in new[]{"edition_id","year","name","profile_url","verified_utc"})if(!col.ContainsKey(required))throw new FormatException("Missing exhibitor column: "+required+". Use the normalized import template.");
   List<FairExhibitor> result=new List<FairExhibitor>();
   for(int r=1;r<rows.Count;r++){
    // Blank lines are skipped before the column-count check, so they never cause a mismatch error.
    string[] v=rows[r];if(v.All(x=>string.IsNullOrWhiteSpace(x)))continue;
    // Row numbers count the header as row 1, so the first data row is reported as row 2.
    if(v.Length!=rows[0].Length)throw new FormatException("CSV/TSV row "+(r+1).ToString(IC)+" has a different number of columns from the header.");
    MatchEdition(Cell(v,col,"edition_id"),Cell(v,col,"year"),edition);
    FairExhibitor e=new FairExhibitor{EditionId=edition.Id,SourceId=Cell(v,col,"source_id"),CompanyId=Cell(v,col,"company_id"),Name=Cell(v,col,"name"),Country=Cell(v,col,"country"),Website=Website(Cell(v,col,"website")),Email=Cell(v,col,"email"),Phone=Cell(v,col,"phone"),Address=Cell(v,col,"address"),Categories=Cell(v,col,"categories"),Hall=Cell(v,col,"hall"),Stand=Cell(v,col,"stand"),Section=Cell(v,col,"section"),ProfileUrl=Https(Cell(v,col,"profile_url"),"Exhibitor profile",true),VerifiedUtc=Verified(Cell(v,col,"verified_utc"),"Exhibitor verified_utc",true),Attendance=Attendance(Cell(v,col,"attendance"))};
    // Same source URL fallback as the JSON reader: row value, then caller value, then profile URL.
    e.SourceUrl=Cell(v,col,"source_url");if(e.SourceUrl.Length==0)e.SourceUrl=string.IsNullOrWhiteSpace(sourceUrl)?e.ProfileUrl:sourceUrl;e.SourceUrl=Https(e.SourceUrl,"Original source",true);
    e.Description=Cell(v,col,"description");
    string productsJson=Cell(v,col,"products_json"),rolesJson=Cell(v,col,"supplier_roles_json");
    // These cells hold JSON arrays in the same shape as the JSON envelope's products and
    // supplier_roles.
    if(productsJson.Length>0)ReadProducts(e,FairSources.ParseJson(productsJson));
    if(rolesJson.Length>0)ReadRoles(e,FairSources.ParseJson(rolesJson));
    string brandText=Cell(v,col,"brands");
    // Relation and evidence columns apply to every brand split from the brands cell; an invalid
    // optional brand time becomes empty, leaving those claims "possible".
    foreach(string b in SplitBrands(brandText)){AddClaim(e,new FairBrandClaim{Brand=b,Relation=Cell(v,col,"relation"),EvidenceUrl=Cell(v,col,"evidence_url"),EvidenceText=Cell(v,col,"evidence_text"),VerifiedUtc=Verified(Cell(v,col,"brand_verified_utc"),"Brand verification time",false)});}
    AddHints(e,e.Name+" "+e.Categories);Add(result,e);
   }
   return result;
  }
  /// <summary>
  /// An absent column reads as empty; present cells pass through Field.
  /// </summary>
  private static string Cell(string[] values,Dictionary<string,int> columns,string key){int i;return columns.TryGetValue(key,out i)?Field(values[i]):"";}
  /// <summary>
  /// A character state machine: q is inside quotes, closed means a quoted field just ended, began
  /// means the current field has started.
  /// </summary>
  private static List<string[]> Delimited(string text,char delimiter){
   List<string[]> rows=new List<string[]>();List<string> cells=new List<string>();StringBuilder sb=new StringBuilder();bool q=false,closed=false,began=false;
   for(int i=0;i<text.Length;i++){
    char c=text[i];
    // Inside quotes a doubled quote is a literal quote; a single quote ends quoting and only a
    // delimiter or line break may follow.
    if(q){if(c=='"'){if(i+1<text.Length&&text[i+1]=='"'){sb.Append('"');i++;}else{q=false;closed=true;}}else sb.Append(c);}
    else if(c==delimiter||c=='\r'||c=='\n'){cells.Add(Field(sb.ToString()));sb.Length=0;closed=false;began=false;if(cells.Count>128)throw new FormatException("An exhibitor table may have at most 128 columns.");
     // A line break also ends the row, and CRLF counts as one break. The row cap allows one extra
     // row for the header.
     if(c!=delimiter){if(c=='\r'&&i+1<text.Length&&text[i+1]=='\n')i++;rows.Add(cells.ToArray());cells.Clear();if(rows.Count>MaxRows+1)throw new FormatException("An exhibitor table may have at most 100,000 data rows.");}
    }else if(c=='"'){if(began||sb.Length!=0||closed)throw new FormatException("A quote occurs inside an unquoted CSV/TSV field.");q=true;began=true;}
    else{if(closed)throw new FormatException("Unexpected text after a quoted CSV/TSV field.");sb.Append(c);began=true;}
    // Checked after every character, so an overlong field fails before being fully buffered.
    if(sb.Length>MaxField)throw new FormatException("An exhibitor field exceeds 65,536 characters.");
   }
   // An unterminated quote throws rather than returning a partial row.
   if(q)throw new FormatException("The CSV/TSV file ends inside a quoted field.");
   // Flushes a last row that has no trailing line break; a file ending with a line break adds no
   // extra empty row.
   if(began||closed||sb.Length>0||cells.Count>0){cells.Add(Field(sb.ToString()));if(cells.Count>128)throw new FormatException("An exhibitor table may have at most 128 columns.");rows.Add(cells.ToArray());if(rows.Count>MaxRows+1)throw new FormatException("An exhibitor table may have at most 100,000 data rows.");}
   return rows;
  }
  /// <summary>
  /// The saved page must name the selected year in its title and in its header, carry an h1 company
  /// name and identify its original profile URL. Contact, category and description data are shared
  /// by every location row.
  /// </summary>
  public static List<FairExhibitor> ReadEimaHtml(string text,FairEdition edition,string sourceUrl){
   CheckInput(text,edition);CheckFair(edition,"EIMA");HtmlNode doc=ParseHtml(text);
   HtmlNode titleNode=Find(doc,n=>n.Tag=="title").FirstOrDefault();
   string title=Words(Text(titleNode,false));
   // Whole-word match on the normalized title, so the fair words and year must appear in that
   // order and separated only by punctuation or spaces.
   if(title.IndexOf(" EIMA INTERNATIONAL "+edition.Year.ToString(IC)+" ",StringComparison.Ordinal)<0)throw new FormatException("The saved EIMA profile does not explicitly identify the selected edition in its page title.");
   HtmlNode payoff=Find(doc,n=>HasClass(n,"payoff")).FirstOrDefault(),heading=Find(doc,n=>n.Tag=="h1").FirstOrDefault();
   if(heading==null||Text(heading,false).Length==0)throw new FormatException("No exhibitor heading was found in the saved EIMA profile.");
   string meta=payoff==null?"":Text(payoff,false);
   // Without a "payoff" element, the year is looked for in every h1 or h2 whose text contains the
   // fair word.
   if(meta.Length==0)meta=string.Join(" ",Find(doc,n=>(n.Tag=="h1"||n.Tag=="h2")&&Words(Text(n,false)).IndexOf(" EIMA ",StringComparison.Ordinal)>=0).Select(n=>Text(n,false)).ToArray());
   // Exactly one distinct four-digit year is allowed, and it must equal the edition year, so a
   // header naming two years is rejected.
   int[] dates=FourDigitYears(meta);if(dates.Length!=1||dates[0]!=edition.Year)throw new FormatException("The EIMA header date must explicitly match the selected exhibition year. A number in the profile URL is an exhibitor ID, not a year.");
   string url=OriginalEimaUrl(doc,text,sourceUrl);
   // The page carries no verification time, so the import time is used.
   FairExhibitor row=new FairExhibitor{EditionId=edition.Id,Name=Field(Text(heading,false)),ProfileUrl=url,SourceUrl=url,Attendance="listed",VerifiedUtc=DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ",IC)};
   // SourceId is the numeric segment of the profile URL, e.g. "/en/12345/name" gives "12345".
   row.SourceId=EimaProfileId(url);
   List<HtmlNode> seinfo=Find(doc,n=>HasClass(n,"SEinfo")).ToList();
   HtmlNode address=seinfo.FirstOrDefault();
   if(address!=null){
    string[] lines=Text(address,true).Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).Select(v=>v.Trim()).Where(v=>v.Length>0).ToArray();
    List<string> keep=new List<string>();
    foreach(string line in lines){if(line.IndexOf("www.",StringComparison.OrdinalIgnoreCase)>=0||line.IndexOf("://",StringComparison.Ordinal)>=0||line.IndexOf('@')>=0)continue;keep.Add(line);string c=Country(line);if(c.Length>0)row.Country=c;}
    row.Address=Field(string.Join(", ",keep.ToArray()));
   }
   // All SEinfo blocks are scanned for contact links: later mailto or tel links overwrite earlier
   // ones, while the first external http(s) link that is not on the fair's own hosts becomes the
   // website.
   foreach(HtmlNode info in seinfo){
    foreach(HtmlNode a in Find(info,n=>n.Tag=="a")){
     string href=Attr(a,"href");
     // Drops the "mailto:" prefix and any query part after '?'.
     if(href.StartsWith("mailto:",StringComparison.OrdinalIgnoreCase))row.Email=Field(href.Substring(7).Split('?')[0]);
     else if(href.StartsWith("tel:",StringComparison.OrdinalIgnoreCase))row.Phone=Field(href.Substring(4));
     else if(row.Website.Length==0 && Uri.TryCreate(href,UriKind.Absolute,out Uri link) && (link.Scheme=="https" || link.Scheme=="http") && link.UserInfo.Length==0 && !IsEimaHost(link.Host))row.Website=Website(href);
    }
    string t=Text(info,true);
    // Text fallbacks run only when no link supplied the value.
    if(row.Email.Length==0)row.Email=EmailIn(t);
    // A line starting with "tel" or "phone" keeps its text from the first '+' or digit, e.g.
    // "Tel.: +00 123 456" gives "+00 123 456"; a later matching line overwrites an earlier one.
    if(row.Phone.Length==0)foreach(string raw in t.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries)){string p=raw.Trim();if(p.StartsWith("tel",StringComparison.OrdinalIgnoreCase)||p.StartsWith("phone",StringComparison.OrdinalIgnoreCase)){int j=0;while(j<p.Length&&p[j]!='+'&&!char.IsDigit(p[j]))j++;if(j<p.Length)row.Phone=Field(p.Substring(j));}}
   }
   List<string> cat=new List<string>();
   // Category labels come from the link texts inside SEtipologia elements.
   foreach(HtmlNode t in Find(doc,n=>HasClass(n,"SEtipologia")))foreach(HtmlNode a in Find(t,n=>n.Tag=="a")){string label=Text(a,false);if(label.Length>0)cat.Add(label);}
   row.Categories=Field(string.Join("; ",cat.Distinct(StringComparer.OrdinalIgnoreCase).ToArray()));
   HtmlNode description=Find(doc,n=>Attr(n,"id")=="SEazienda").FirstOrDefault();row.Description=Field(Text(description,false));
   // Each distinct category becomes fair-directory product evidence, one entry per category id
   // from FairProducts.CategoryIds, or a single entry with an empty id when none match.
   foreach(string label in cat.Distinct(StringComparer.OrdinalIgnoreCase)){List<string> ids=FairProducts.CategoryIds(label);foreach(string id in ids.Count==0?new List<string>{""}:ids)row.Products.Add(new FairProductEvidence{CategoryId=id,Product=label,Scope="fair_directory",EvidenceUrl=row.ProfileUrl,EvidenceText=label,VerifiedUtc=row.VerifiedUtc});}
   AddHints(row,row.Name+" "+row.Categories+" "+row.Description);
   List<FairExhibitor> result=new List<FairExhibitor>();
   // Each link in a position block yields a copy of the exhibitor with its own hall and stand; a
   // block with text but no links is rejected rather than guessed.
   foreach(HtmlNode pos in Find(doc,n=>HasClass(n,"SEposizione"))){
    var links=Find(pos,n=>n.Tag=="a").ToList();
    if(links.Count==0&&Text(pos,false).Length>0)throw new FormatException("An EIMA location has an unrecognized structure; the hall and stand were not guessed.");
    foreach(HtmlNode link in links){FairExhibitor c=Copy(row);ReadEimaPosition(link,c);Add(result,c);}
   }
   // A page with no position blocks still yields one row without a location.
   if(result.Count==0)Add(result,row);
   return result;
  }
  /// <summary>
  /// Splits at the first "STAND", case-insensitively: "Hall 25 Stand: B12" gives hall "25" and
  /// stand "B12". The part before it must start with a known hall marker.
  /// </summary>
  private static void ReadEimaPosition(HtmlNode anchor,FairExhibitor row){
   string text=Text(anchor,false),upper=text.ToUpperInvariant();
   int stand=upper.IndexOf("STAND",StringComparison.Ordinal);
   if(stand<0)throw new FormatException("An EIMA location does not explicitly label its stand; the location was not guessed.");
   string hall=text.Substring(0,stand).Trim();
   bool hasHall=false;
   foreach(string marker in new[]{"HALL ","PADIGLIONE ","PAD ","PAD. ","PAVILION "})if(hall.StartsWith(marker,StringComparison.OrdinalIgnoreCase)){hall=hall.Substring(marker.Length).Trim();hasHall=true;break;}
   string stool=text.Substring(stand+5).Trim().TrimStart(':').Trim();
   // Throws when the hall marker or either value is missing, or when the stand part contains
   // another stand label.
   if(!hasHall||hall.Length==0||stool.Length==0||stool.IndexOf(" STAND ",StringComparison.OrdinalIgnoreCase)>=0||stool.IndexOf(" STAND:",StringComparison.OrdinalIgnoreCase)>=0)throw new FormatException("An EIMA location is incomplete or contains multiple unpaired positions; the hall and stand were not guessed.");
   row.Hall=Field(hall);row.Stand=Field(stool);
  }
  /// <summary>
  /// Collects candidates from the supplied URL, canonical link, og:url and the browser's "saved
  /// from url=" comment. Every candidate must be an https fair-host profile URL and all must share
  /// one profile id; the first, preferring the supplied one, is returned.
  /// </summary>
  private static string OriginalEimaUrl(HtmlNode document,string html,string supplied){
   List<string> candidates=new List<string>();if(!string.IsNullOrWhiteSpace(supplied))candidates.Add(supplied.Trim());
   foreach(var n in Find(document,n=>(n.Tag=="link" && Attr(n,"rel").Equals("canonical",StringComparison.OrdinalIgnoreCase))||(n.Tag=="meta" && Attr(n,"property").Equals("og:url",StringComparison.OrdinalIgnoreCase))))
    {string value=n.Tag=="link"?Attr(n,"href"):Attr(n,"content");if(value.Length>0)candidates.Add(value);}
   int m=html.IndexOf("saved from url=",StringComparison.OrdinalIgnoreCase);
   // Only a comment within the first 4096 characters is read; the URL is the entity-decoded text
   // between its ')' and the closing "-->".
   if(m>=0&&m<4096){int close=html.IndexOf(')',m),comment=close<0?-1:html.IndexOf("-->",close,StringComparison.Ordinal);if(close>=0&&comment>close&&comment-close<4096)candidates.Add(WebUtility.HtmlDecode(html.Substring(close+1,comment-close-1).Trim()));}
   string profile="";string id="";
   foreach(string c in candidates){
    string u=Https(c,"EIMA original profile",true);Uri uri=new Uri(u);string currentId=EimaProfileId(u);
    if(!IsEimaHost(uri.Host)||currentId.Length==0)throw new FormatException("The saved HTML source must identify its original official EIMA exhibitor profile URL.");
    if(id.Length>0&&id!=currentId)throw new FormatException("The saved page contains conflicting EIMA profile source URLs.");
    id=currentId;if(profile.Length==0)profile=u;
   }
   if(profile.Length==0)throw new FormatException("The saved EIMA page has no original profile URL. Keep its browser Save As source comment, add canonical/og:url metadata, or place the HTTPS profile URL in a .html.source-url.txt sidecar.");
   return profile;
  }
  /// <summary>
  /// Exact match on two host forms; other subdomains do not count as the fair's own host.
  /// </summary>
  private static bool IsEimaHost(string host){return host.Equals("www.eima.it",StringComparison.OrdinalIgnoreCase)||host.Equals("eima.it",StringComparison.OrdinalIgnoreCase);}
  /// <summary>
  /// The path must have exactly three segments: a language code from the list, an all-digit id and
  /// a non-empty name; anything else yields an empty id.
  /// </summary>
  private static string EimaProfileId(string url){
   Uri u;if(!Uri.TryCreate(url,UriKind.Absolute,out u))return "";
   string[] path=u.AbsolutePath.Split(new[]{'/'},StringSplitOptions.RemoveEmptyEntries);
   if(path.Length!=3||!new[]{"en","it","fr","es","de","ar"}.Contains(path[0].ToLowerInvariant())||path[1].Length==0||path[1].Any(c=>!char.IsDigit(c))||path[2].Length==0)return "";
   return path[1];
  }
  /// <summary>
  /// Returns distinct standalone four-digit years in 1900–2200; longer digit runs are skipped
  /// whole, e.g. "Edition 2100, code 123456" gives only 2100.
  /// </summary>
  private static int[] FourDigitYears(string text){List<int> years=new List<int>();for(int i=0;i+3<text.Length;i++){if(i>0&&char.IsDigit(text[i-1]))continue;if(!char.IsDigit(text[i])||!char.IsDigit(text[i+1])||!char.IsDigit(text[i+2])||!char.IsDigit(text[i+3]))continue;if(i+4<text.Length&&char.IsDigit(text[i+4])){i+=3;continue;}int y;if(int.TryParse(text.Substring(i,4),NumberStyles.None,IC,out y)&&y>=1900&&y<=2200)years.Add(y);i+=3;}return years.Distinct().ToArray();}
  /// <summary>
  /// Matches the whole normalized line, so "Italia." matches but "Via Roma, Italia" does not;
  /// unknown names give "".
  /// </summary>
  private static string Country(string value){switch(Words(value).Trim()){case "ITALIA": case "ITALY": case "ITALIE": case "ITALIEN": return "Italy"; case "DEUTSCHLAND": case "GERMANY": case "GERMANIA": case "ALLEMAGNE": return "Germany"; case "FRANCE": case "FRANCIA": return "France"; case "UNITED KINGDOM": case "REGNO UNITO": case "UK": return "United Kingdom"; case "SPAIN": case "SPAGNA": case "ESPANA": case "ESPAÑA": return "Spain"; case "CHINA": case "CINA": return "China"; case "UNITED STATES": case "UNITED STATES OF AMERICA": case "USA": case "STATI UNITI": return "United States"; case "TURKEY": case "TÜRKIYE": case "TURCHIA": return "Turkey"; case "INDIA": return "India"; case "JAPAN": case "GIAPPONE": return "Japan"; case "SWEDEN": case "SVEZIA": return "Sweden"; case "AUSTRIA": return "Austria"; case "NETHERLANDS": case "PAESI BASSI": case "OLANDA": return "Netherlands"; case "BELGIUM": case "BELGIO": return "Belgium"; case "SWITZERLAND": case "SVIZZERA": return "Switzerland"; case "DENMARK": case "DANIMARCA": return "Denmark"; case "POLAND": case "POLONIA": return "Poland"; case "CZECH REPUBLIC": case "CZECHIA": case "REPUBBLICA CECA": return "Czechia"; case "BRAZIL": case "BRASILE": return "Brazil"; case "CANADA": return "Canada"; case "ROMANIA": return "Romania"; case "FINLAND": case "FINLANDIA": return "Finland"; case "PORTUGAL": case "PORTOGALLO": return "Portugal"; case "GREECE": case "GRECIA": return "Greece";}return "";}
  /// <summary>
  /// Grows each '@' outward over allowed characters, trims dots, and returns the first candidate
  /// with a non-empty local part and a dot in the domain that is neither right after '@' nor last.
  /// </summary>
  private static string EmailIn(string text){for(int i=text.IndexOf('@');i>=0;i=text.IndexOf('@',i+1)){int start=i,end=i+1;while(start>0&&EmailChar(text[start-1],true))start--;while(end<text.Length&&EmailChar(text[end],false))end++;string candidate=text.Substring(start,end-start).Trim('.');int a=candidate.IndexOf('@'),dot=a<0?-1:candidate.IndexOf('.',a+1);if(a>0&&candidate.Length<=320&&dot>a+1&&dot<candidate.Length-1)return candidate;}return "";}
  /// <summary>
  /// The local part may also contain '_', '+' and '%'; the domain side allows only letters, digits,
  /// dots and hyphens.
  /// </summary>
  private static bool EmailChar(char c,bool local){return char.IsLetterOrDigit(c)||c=='.'||c=='-'||(local&&(c=='_'||c=='+'||c=='%'));}
  private static string Attr(HtmlNode node,string key){string v;return node!=null&&node.Attributes.TryGetValue(key,out v)?v:"";}
  /// <summary>
  /// Class lists split on any whitespace and compare case-insensitively.
  /// </summary>
  private static bool HasClass(HtmlNode node,string value){return Attr(node,"class").Split((char[])null,StringSplitOptions.RemoveEmptyEntries).Contains(value,StringComparer.OrdinalIgnoreCase);}
  /// <summary>
  /// Lazy depth-first, parent-before-child search; the root itself is never tested.
  /// </summary>
  private static IEnumerable<HtmlNode> Find(HtmlNode root,Func<HtmlNode,bool> predicate){if(root==null)yield break;foreach(HtmlNode child in root.Children){if(predicate(child))yield return child;foreach(HtmlNode x in Find(child,predicate))yield return x;}}
  /// <summary>
  /// Decodes entities, turns non-breaking spaces into spaces and collapses whitespace to single
  /// spaces; in lines mode line breaks are kept, with at most one in a row.
  /// </summary>
  private static string Text(HtmlNode node,bool lines){if(node==null)return "";StringBuilder sb=new StringBuilder();AppendText(node,sb,lines);string decoded=WebUtility.HtmlDecode(sb.ToString()).Replace('\u00A0',' ');StringBuilder clean=new StringBuilder();bool gap=true;foreach(char c in decoded){if(lines&&(c=='\r'||c=='\n')){if(clean.Length>0&&clean[clean.Length-1]!='\n')clean.Append('\n');gap=true;continue;}if(char.IsWhiteSpace(c)){if(!gap){clean.Append(' ');gap=true;}}else{clean.Append(c);gap=false;}}return Field(clean.ToString().Trim());}
  /// <summary>
  /// br and the end of div, p, h1, h2 and li add a separator, so adjacent block texts do not run
  /// together.
  /// </summary>
  private static void AppendText(HtmlNode node,StringBuilder text,bool lines){if(node.Tag=="#text"){text.Append(node.Value);return;}if(node.Tag=="br")text.Append(lines?'\n':' ');foreach(HtmlNode child in node.Children)AppendText(child,text,lines);if(node.Tag=="div"||node.Tag=="p"||node.Tag=="h1"||node.Tag=="h2"||node.Tag=="li")text.Append(lines?'\n':' ');}
  private static bool NameChar(char c){return char.IsLetterOrDigit(c)||c=='-'||c=='_'||c==':';}
  /// <summary>
  /// Lenient single-pass parser: text runs become "#text" nodes, comments and declarations are
  /// skipped, and a stack holds the open elements. The items counter bounds the work on very long
  /// input.
  /// </summary>
  private static HtmlNode ParseHtml(string html){
   HtmlNode doc=new HtmlNode{Tag="#document"};List<HtmlNode> stack=new List<HtmlNode>{doc};int items=0;
   for(int i=0;i<html.Length;){
    if(++items>MaxRows)throw new FormatException("The saved HTML has too many elements.");
    // Text is stored raw here; entities are decoded later by Text.
    if(html[i]!='<'){int next=html.IndexOf('<',i);if(next<0)next=html.Length;stack[stack.Count-1].Children.Add(new HtmlNode{Tag="#text",Value=html.Substring(i,next-i)});i=next;continue;}
    if(i+4<=html.Length&&string.CompareOrdinal(html,i,"<!--",0,4)==0){int end=html.IndexOf("-->",i+4,StringComparison.Ordinal);if(end<0)throw new FormatException("The saved HTML ends inside a comment.");i=end+3;continue;}
    int j=i+1;bool closeTag=j<html.Length&&html[j]=='/';if(closeTag)j++;if(j<html.Length&&(html[j]=='!'||html[j]=='?')){int end=html.IndexOf('>',j);if(end<0)throw new FormatException("The saved HTML ends inside a declaration.");i=end+1;continue;}
    // A '<' not followed by a tag name is kept as literal text.
    int nameStart=j;while(j<html.Length&&NameChar(html[j]))j++;if(j==nameStart){stack[stack.Count-1].Children.Add(new HtmlNode{Tag="#text",Value="<"});i++;continue;}
    string tag=html.Substring(nameStart,j-nameStart).ToLowerInvariant();HtmlNode node=new HtmlNode{Tag=tag};bool selfClosed=false,done=false;
    // Attributes may be quoted, unquoted or valueless (empty value); characters that cannot start
    // a name are skipped, and a repeated key overwrites the earlier one.
    while(j<html.Length){while(j<html.Length&&char.IsWhiteSpace(html[j]))j++;if(j>=html.Length)break;if(html[j]=='>'){j++;done=true;break;}if(html[j]=='/'&&j+1<html.Length&&html[j+1]=='>'){j+=2;selfClosed=true;done=true;break;}int keyStart=j;while(j<html.Length&&NameChar(html[j]))j++;if(j==keyStart){j++;continue;}string key=html.Substring(keyStart,j-keyStart);while(j<html.Length&&char.IsWhiteSpace(html[j]))j++;string value="";if(j<html.Length&&html[j]=='='){j++;while(j<html.Length&&char.IsWhiteSpace(html[j]))j++;char q=j<html.Length&&(html[j]=='\''||html[j]=='"')?html[j++]:'\0';int start=j;if(q!='\0'){while(j<html.Length&&html[j]!=q)j++;value=html.Substring(start,j-start);if(j<html.Length)j++;}else{while(j<html.Length&&!char.IsWhiteSpace(html[j])&&html[j]!='>')j++;value=html.Substring(start,j-start);}}
     if(key.Length>256||value.Length>MaxField||node.Attributes.Count>=256)throw new FormatException("The saved HTML contains an oversized attribute.");node.Attributes[key]=WebUtility.HtmlDecode(value);
    }
    if(!done)throw new FormatException("The saved HTML ends inside a tag.");i=j;
    // A closing tag pops everything above the nearest open element with that name; an unmatched
    // closing tag is ignored, and the document root is never popped.
    if(closeTag){for(int k2=stack.Count-1;k2>0;k2--)if(stack[k2].Tag==tag){stack.RemoveRange(k2,stack.Count-k2);break;}continue;}
    // Script, style, noscript and template elements are dropped together with their content up to
    // the matching closing tag.
    if(tag=="script"||tag=="style"||tag=="noscript"||tag=="template"){string closing="</"+tag;int end=html.IndexOf(closing,i,StringComparison.OrdinalIgnoreCase);if(end<0)throw new FormatException("The saved HTML ends inside a script or style block.");int close=html.IndexOf('>',end);if(close<0)throw new FormatException("The saved HTML ends inside a script or style block.");i=close+1;continue;}
    // Void and self-closed elements are added without being pushed, so they never become parents;
    // depth is capped at 128.
    stack[stack.Count-1].Children.Add(node);if(!selfClosed&&!new[]{"area","base","br","col","embed","hr","img","input","link","meta","param","source","track","wbr"}.Contains(tag)){if(stack.Count>=128)throw new FormatException("The saved HTML is nested too deeply.");stack.Add(node);}
   }
   return doc;
  }
  /// <summary>
  /// Text nodes use Tag "#text" with Value; attribute names compare case-insensitively.
  /// </summary>
  private sealed class HtmlNode {public string Tag="";public string Value="";public Dictionary<string,string> Attributes=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);public List<HtmlNode> Children=new List<HtmlNode>();}
 }
}
