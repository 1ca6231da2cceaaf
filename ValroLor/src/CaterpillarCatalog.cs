/*
 * Opens a versioned, read-only Caterpillar parts pack and answers catalogue lookups from it. Load
 * resolves the current generation directory from current.txt, checks its manifest, the SQLite file
 * and its meta table against each other, and keeps the open database and metadata for the
 * catalogue's lifetime. Get, Search, Relations, Anchors and the evidence pages then query that
 * database and turn rows into CatalogPart and CatalogEvidence objects through Rows, Original and
 * Evidence. If loading fails for an expected reason, the instance stays usable with a null
 * database, so queries return empty results and UnavailableReason holds a message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
namespace ValroLor {
public sealed class CaterpillarCatalog : UnifiedPartCatalog, IDisposable {
 /// <summary>
 /// Largest evidence page a caller may request; Get shows this many rows and then appends a paging
 /// marker.
 /// </summary>
 internal const int EvidenceLimit=64;
 /// <summary>
 /// Column order matters: Original reads indexes 0 to 3 and Rows reads index 5 as the preferred
 /// evidence id.
 /// </summary>
 private const string PartColumns="p.id,p.number_key,p.display_number,p.description,p.status,p.preferred_evidence_id";
 static void Guard(){CatalogueCacheSources.Guard();}
 /// <summary>
 /// Accepts only 1 through maximum; for example, 0 or 501 against 500 throws.
 /// </summary>
 static void Limit(int limit,int maximum){if(limit<1||limit>maximum)throw new ArgumentOutOfRangeException("limit");}
 internal static string OverrideDirectory;
 /// <summary>
 /// Trims the input and ignores case, so " cat " and "Caterpillar" match; null is treated as empty
 /// and does not match.
 /// </summary>
 internal static bool Selected(string brand){bool a=string.Equals((brand??"").Trim(),"CAT",StringComparison.OrdinalIgnoreCase)||string.Equals((brand??"").Trim(),"CATERPILLAR",StringComparison.OrdinalIgnoreCase);return a;}
 /// <summary>
 /// Returns the dashless upper-case key or null. For example, "123-4567" gives "1234567" and
 /// "9r-1234" gives "9R1234". Input that is too long, contains control characters or has any other
 /// shape gives null, and so does the all-zero key.
 /// </summary>
 internal static string NumberKey(string value){if(value==null||value.Length>100||value.Any(char.IsControl))return null;string s=value.ToUpperInvariant();if(!Regex.IsMatch(s,"^(?:[0-9]{3}-?[0-9]{4}|[0-9]{1,2}[A-Z]-?[0-9]{4})$"))return null;s=s.Replace("-","");return s=="0000000"?null:s;}
 /// <summary>
 /// Splits on anything that is not a letter or digit and removes duplicates after upper-casing, so
 /// "Oil filter, oil" gives ["OIL","FILTER"].
 /// </summary>
 internal static string[] Tokens(string value){string[] result=Regex.Matches((value??"").ToUpperInvariant(),@"[\p{L}\p{N}]+").Cast<Match>().Select(m=>m.Value).Distinct(StringComparer.Ordinal).ToArray();return result;}
 /// <summary>
 /// Optional hook used by CountShared. It receives a copy of the sorted ids and the raw-count
 /// fallback, and its result must lie between zero and the id count.
 /// </summary>
 internal Func<List<string>,Func<int>,int> PreparedOverlapCount;
 /// <summary>
 /// metadata is filled only during Open. database stays null when loading fails, and every query
 /// checks for that before running.
 /// </summary>
 readonly Dictionary<string,string> metadata=new Dictionary<string,string>(StringComparer.Ordinal); FairSqliteDb database; internal string UnavailableReason=""; internal string Generation="";
 CaterpillarCatalog():base(new CatalogProjection()){}
 internal static string DefaultDirectory{get{return OverrideDirectory??Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"data","caterpillar");}}
 internal bool Available{get{Guard();return database!=null;}}
 internal int PairCount{get{Guard();return MetaInt("checked_pairs");}}
 internal string Metadata(string key){Guard();string result;return metadata.TryGetValue(key,out result)?result:"";}
 /// <summary>
 /// Returns 0 when there is no database, the key is missing or the value is not plain digits
 /// (NumberStyles.None rejects signs and spaces).
 /// </summary>
 int MetaInt(string key){string value;int result;return database==null||!metadata.TryGetValue(key,out value)||!int.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out result)?0:result;}
 /// <summary>
 /// Walks from the full path up to the volume root and rejects any existing component that is a
 /// reparse point. For example, C:\a\b checks b, then a, then C:\, and stops when GetDirectoryName
 /// returns null.
 /// </summary>
 static void NoLinks(string path){for(string cursor=Path.GetFullPath(path);!string.IsNullOrEmpty(cursor);cursor=Path.GetDirectoryName(cursor))if((File.Exists(cursor)||Directory.Exists(cursor))&&(File.GetAttributes(cursor)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Catalogue paths cannot use links.");}
 /// <summary>
 /// Only the listed I/O, format and argument-style exceptions are turned into an unavailable
 /// catalogue; any other exception is rethrown. Dispose runs first in both cases, so a half-opened
 /// database is released and the returned instance reports Available as false.
 /// </summary>
 internal static CaterpillarCatalog Load(string root){Guard();CaterpillarText.T("notice");var a=new CaterpillarCatalog();try{a.Open(root);Guard();}catch(Exception e){a.Dispose();if(!(e is IOException||e is InvalidDataException||e is UnauthorizedAccessException||e is ArgumentException||e is FormatException||e is InvalidOperationException||e is System.Security.SecurityException))throw;a.UnavailableReason=CaterpillarText.T("unavailable");}Guard();return a;}
 /// <summary>
 /// Reads the generation name from current.txt (at most 256 bytes) and requires the generation
 /// directory to sit strictly inside root. It then requires the manifest's schema, generation and
 /// byte count to agree with the pack file and pack_sha256 to be 64 hex digits. WAL, journal or shm
 /// sidecars reject the pack. The first 16 bytes must be the standard SQLite file header.
 /// </summary>
 void Open(string root){root=Path.GetFullPath(root);NoLinks(root);string currentPath=Path.Combine(root,"current.txt");if(!File.Exists(currentPath)||new FileInfo(currentPath).Length>256)throw new InvalidDataException("No complete Cat catalogue generation.");NoLinks(currentPath);string generation=File.ReadAllText(currentPath,System.Text.Encoding.UTF8).Trim();if(!Regex.IsMatch(generation,"^[A-Za-z0-9][A-Za-z0-9._-]{0,80}$"))throw new InvalidDataException("Invalid catalogue generation.");string directory=Path.GetFullPath(Path.Combine(root,generation));if(!directory.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Invalid catalogue directory.");NoLinks(directory);string manifestPath=Path.Combine(directory,"manifest.json"),file=Path.Combine(directory,"cat.sqlite");NoLinks(manifestPath);NoLinks(file);if(!File.Exists(manifestPath)||new FileInfo(manifestPath).Length>1048576||!File.Exists(file))throw new InvalidDataException("Incomplete catalogue.");var manifest=SupplierDeskJson.Decode(File.ReadAllText(manifestPath,System.Text.Encoding.UTF8));long length;if(SupplierDeskJson.Text(manifest,"schema_version")!="1"||SupplierDeskJson.Text(manifest,"generation")!=generation||!long.TryParse(SupplierDeskJson.Text(manifest,"pack_bytes"),NumberStyles.None,CultureInfo.InvariantCulture,out length)||length!=new FileInfo(file).Length||!Regex.IsMatch(SupplierDeskJson.Text(manifest,"pack_sha256"),"^[a-fA-F0-9]{64}$"))throw new InvalidDataException("Catalogue manifest mismatch.");if(new[]{"-wal","-journal","-shm"}.Any(s=>File.Exists(file+s)))throw new InvalidDataException("Catalogue has incomplete writes.");using(var stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read)){var header=new byte[16];if(stream.Read(header,0,16)!=16||System.Text.Encoding.ASCII.GetString(header)!="SQLite format 3\0")throw new InvalidDataException("Invalid catalogue header.");}
 // The schema version must be 1. At most 100 meta rows are read, and a repeated key aborts the
 // load instead of overwriting the earlier value.
 database=new FairSqliteDb(file,true);database.Execute("PRAGMA cache_size=-32768");database.Execute("PRAGMA mmap_size=0");if(database.Scalar("PRAGMA user_version")!="1")throw new InvalidDataException("Unsupported catalogue schema.");foreach(var row in database.Query("SELECT key,value FROM meta LIMIT 100")){if(metadata.ContainsKey(row[0]))throw new InvalidDataException("Duplicate catalogue metadata.");metadata.Add(row[0],row[1]);}
 // Each listed meta value must equal the manifest text exactly. The provenance hash must have hash
 // form, and each count must parse as a non-negative integer, which MetaInt later relies on.
 foreach(var key in new[]{"schema_version","generation","source_db_sha256","checked_parts","checked_pairs","relation_rows","evidence_rows","nsn_rows"})if(!metadata.ContainsKey(key)||metadata[key]!=SupplierDeskJson.Text(manifest,key))throw new InvalidDataException("Catalogue metadata mismatch.");if(metadata["schema_version"]!="1"||metadata["generation"]!=generation||!Regex.IsMatch(metadata["source_db_sha256"],"^[a-fA-F0-9]{64}$"))throw new InvalidDataException("Invalid catalogue provenance.");foreach(var key in new[]{"checked_parts","checked_pairs","relation_rows","evidence_rows","nsn_rows"}){int value;if(!int.TryParse(metadata[key],NumberStyles.None,CultureInfo.InvariantCulture,out value)||value<0)throw new InvalidDataException("Invalid catalogue counts.");}
 // The LIMIT 0 queries return no rows, but they force SQLite to resolve every column the later
 // queries use, so a missing column fails here during load instead of in a later search.
 foreach(string name in new[]{"parts","supplier_refs","sources","evidence","relations","relation_evidence","nsn_metadata","search_tokens"})if(database.Scalar("SELECT name FROM sqlite_master WHERE type='table' AND name=?",name)!=name)throw new InvalidDataException("Missing catalogue table.");database.Query("SELECT "+PartColumns+" FROM parts p LIMIT 0");database.Query("SELECT e.id,e.cat_id,e.source_id,e.location,e.native_number,e.description,e.assertion_kind,e.qualification,e.rights,e.manufacturer_verified,e.note,e.assertion_sha256,s.source_id,s.url,s.title,s.publisher,s.edition,s.rights,s.artifact_sha256 FROM evidence e JOIN sources s ON s.id=e.source_id LIMIT 0");database.Query("SELECT id,brand,number_key,display_number,description FROM supplier_refs LIMIT 0");database.Query("SELECT r.id,r.cat_id,r.supplier_id,r.kind,r.qualification,re.evidence_id FROM relations r JOIN relation_evidence re ON re.relation_id=r.id LIMIT 0");database.Query("SELECT token,cat_id FROM search_tokens LIMIT 0");database.Query("SELECT evidence_id,nsn,niin,rncc,rnvc,source_status FROM nsn_metadata LIMIT 0");
 // Set last, so Generation is non-empty only after every check has passed.
 Generation=generation;}
 public override int Count{get{Guard();return MetaInt("checked_parts");}}
 public override List<string> Brands{get{Guard();return new List<string>{"CATERPILLAR"};}}
 /// <summary>
 /// Rejects a row unless its stored key is already normalised, its id is the one BrandCatalogRules
 /// derives from that key, and its display number normalises to the same key. For example, display
 /// "123-4567" needs key "1234567".
 /// </summary>
 CatalogPart Original(string[] row){string number=NumberKey(row[1]);if(number!=row[1]||BrandCatalogRules.IdFor("CATERPILLAR",number)!=row[0]||NumberKey(row[2])!=number)throw new InvalidDataException(CaterpillarText.T("unavailable"));return new CatalogPart{Id=row[0],Brand="CATERPILLAR",NumberKey=number,DisplayNumber=row[2],Name=row[3],Status="listed"};}
 List<CatalogPart> Rows(string sql,params object[] args){Guard();var rowsData=database.Query(sql,args);var rows=rowsData.Select(Original).ToList();
 // Collects the distinct preferred evidence ids and fetches them in one IN query. The five empty
 // literals pad each row so that, after the first cat_id column is skipped, it matches the
 // 18-column layout Evidence expects with no NSN line.
 var preferred=rowsData.Where(r=>r[5]!="").Select(r=>r[5]).Distinct(StringComparer.Ordinal).ToArray();if(preferred.Length>0){var parts=rows.ToDictionary(p=>p.Id,StringComparer.Ordinal);var placeholders=string.Join(",",preferred.Select(_=>"?"));foreach(var r in database.Query("SELECT e.cat_id,s.source_id,s.title,s.publisher,s.url,e.location,s.edition,e.assertion_kind,e.qualification,e.rights,e.note,e.native_number,e.description,e.manufacturer_verified,'','','','','' FROM evidence e JOIN sources s ON s.id=e.source_id WHERE e.id IN("+placeholders+")",preferred.Cast<object>().ToArray())){CatalogPart part;if(parts.TryGetValue(r[0],out part))part.Evidence.Add(Evidence(r.Skip(1).ToArray()));}}
 Guard();return rows;}
 internal bool IsOriginal(string id){Guard();return database!=null&&!string.IsNullOrEmpty(id)&&database.Scalar("SELECT id FROM parts WHERE id=?",id)==id;}
 /// <summary>
 /// Blank ids are dropped, duplicates are removed and the rest are sorted, so ["b","a","a",""]
 /// counts two ids. The range check on the result applies to the hook and to the fallback alike.
 /// </summary>
 internal int CountShared(IEnumerable<string> ids){Guard();if(ids==null)throw new ArgumentNullException("ids");if(database==null)return 0;var snapshot=ids.Where(id=>!string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal).OrderBy(id=>id,StringComparer.Ordinal).ToList();Func<List<string>,Func<int>,int> prepared=PreparedOverlapCount;Func<int> fallback=()=>CountSharedRaw(snapshot);Guard();int result=prepared==null?fallback():prepared(new List<string>(snapshot),fallback);Guard();if(result<0||result>snapshot.Count)throw new InvalidDataException("Invalid prepared catalogue overlap count.");return result;}
 /// <summary>
 /// The cast throws InvalidCastException when cat is not a CaterpillarCatalog.
 /// </summary>
 internal static UnifiedPartCatalog Combine(UnifiedPartCatalog legacy,UnifiedPartCatalog cat){return new CompositePartCatalog(legacy,(CaterpillarCatalog)cat);}
 /// <summary>
 /// Splits the ids into batches of 250 to bound the number of bound parameters, so 600 ids run
 /// three queries of 250, 250 and 100.
 /// </summary>
 int CountSharedRaw(List<string> ids){Guard();int total=0;var batch=new List<string>(250);foreach(string id in ids){batch.Add(id);if(batch.Count==250){total+=CountSharedBatch(batch);batch.Clear();}}if(batch.Count>0)total+=CountSharedBatch(batch);Guard();return total;}
 int CountSharedBatch(List<string> ids){return int.Parse(database.Scalar("SELECT count(*) FROM parts WHERE id IN("+string.Join(",",ids.Select(_=>"?"))+")",ids.Cast<object>().ToArray()),CultureInfo.InvariantCulture);}
 internal bool IsSupplier(string id){Guard();return database!=null&&!string.IsNullOrEmpty(id)&&database.Scalar("SELECT id FROM supplier_refs WHERE id=?",id)==id;}
 /// <summary>
 /// For a Cat part, the preferred evidence loaded by Rows is replaced by the first page from
 /// EvidencePage. When more evidence exists than fits, a non-candidate marker entry is appended
 /// whose note gives the shown and total counts.
 /// </summary>
 public override CatalogPart Get(string id){Guard();if(database==null||string.IsNullOrEmpty(id))return null;var rows=Rows("SELECT "+PartColumns+" FROM parts p WHERE p.id=? LIMIT 1",id);var part=rows.FirstOrDefault();if(part!=null){part.Evidence=EvidencePage(id,0,EvidenceLimit);var total=EvidenceCount(id);if(total>part.Evidence.Count)part.Evidence.Add(new CatalogEvidence{SourceId="cat-evidence-page",Title=CaterpillarText.T("sources"),Note=string.Format(CultureInfo.CurrentCulture,CaterpillarText.T("paged"),part.Evidence.Count,total),Candidate=false});Guard();return part;}
 // An id that is not a Cat part is looked up among supplier references. Those parts come back
 // without evidence.
 var r=database.Query("SELECT id,brand,number_key,display_number,description FROM supplier_refs WHERE id=? LIMIT 1",id); if(r.Count==0)return null;part=new CatalogPart{Id=r[0][0],Brand=r[0][1],NumberKey=r[0][2],DisplayNumber=r[0][3],Name=r[0][4],Status="listed"};Guard();return part;}
 /// <summary>
 /// A count that does not parse gives 0 instead of throwing.
 /// </summary>
 internal int EvidenceCount(string id){Guard();if(database==null)return 0;int count;bool result=int.TryParse(database.Scalar("SELECT count(*) FROM evidence WHERE cat_id=?",id),out count);return result?count:0;}
 /// <summary>
 /// The offset is bounded to 0 through 2,000,000. The LEFT JOIN keeps evidence that has no NSN row,
 /// and ORDER BY e.id keeps pages stable across offsets.
 /// </summary>
 internal List<CatalogEvidence> EvidencePage(string id,int offset,int limit){Guard();Limit(limit,EvidenceLimit);if(offset<0||offset>2000000)throw new ArgumentOutOfRangeException("offset");if(database==null)return new List<CatalogEvidence>();var rows=database.Query("SELECT s.source_id,s.title,s.publisher,s.url,e.location,s.edition,e.assertion_kind,e.qualification,e.rights,e.note,e.native_number,e.description,e.manufacturer_verified,n.nsn,n.niin,n.rncc,n.rnvc,n.source_status FROM evidence e JOIN sources s ON s.id=e.source_id LEFT JOIN nsn_metadata n ON n.evidence_id=e.id WHERE e.cat_id=? ORDER BY e.id LIMIT ? OFFSET ?",id,limit,offset);var result=rows.Select(Evidence).ToList();Guard();return result;}
 /// <summary>
 /// The note is built from CRLF-separated lines: assertion, qualification, rights, native number,
 /// description and then the free note. An NSN line is added only when the NSN or NIIN column is
 /// non-empty.
 /// </summary>
 static CatalogEvidence Evidence(string[] r){string note=CaterpillarText.T("assertion")+": "+r[6]+"\r\n"+CaterpillarText.T("qualification")+": "+r[7]+"\r\n"+CaterpillarText.T("rights")+": "+r[8]+"\r\n"+CaterpillarText.T("nativeNumber")+": "+r[10]+"\r\n"+r[11]+"\r\n"+r[9];if(r[13]!=""||r[14]!="")note+="\r\n"+CaterpillarText.T("nsn")+": "+r[13]+" · NIIN "+r[14]+" · RNCC "+r[15]+" · RNVC "+r[16]+" · "+r[17];return new CatalogEvidence{SourceId=r[0],Title=r[1],Publisher=r[2],Url=r[3],Page=r[4],Edition=r[5],Note=note,Candidate=false};}
 /// <summary>
 /// Accepts partial part numbers and returns them without dashes, for example "12" gives "12",
 /// "123-45" gives "12345" and "9R-" gives "9R". Any other text gives null, so no prefix search
 /// runs.
 /// </summary>
 static string Prefix(string query){string upper=query.ToUpperInvariant();return Regex.IsMatch(upper,"^[0-9]{1,7}$")||Regex.IsMatch(upper,"^[0-9]{3}-[0-9]{0,4}$")||Regex.IsMatch(upper,"^[0-9]{1,2}[A-Z](?:-?[0-9]{0,4})?$")?upper.Replace("-",""):null;}
 public override List<CatalogPart> Search(string query,string brand,bool includeCandidates,int limit){return SearchWithManufacturers(query,brand,includeCandidates,limit,null);}
 /// <summary>
 /// Too-long queries and queries with control characters throw, while a brand other than Cat or
 /// blank returns an empty list.
 /// </summary>
 internal List<CatalogPart> SearchWithManufacturers(string query,string brand,bool includeCandidates,int limit,IEnumerable<string> manufacturers){Guard();Limit(limit,500);query=query??"";if(query.Length>512||query.Any(char.IsControl))throw new ArgumentException(CaterpillarText.T("invalidQuery"));if(database==null||(!string.IsNullOrWhiteSpace(brand)&&!Selected(brand)))return new List<CatalogPart>();query=query.Trim();
 // Manufacturer names are canonicalised and duplicates removed, and taking 501 is enough to detect
 // more than 500. A filter that includes CATERPILLAR is dropped, and an empty filter returns
 // nothing. withBrand orders the arguments as the SQL placeholders appear: stage parameters, then
 // brand names, then the LIMIT.
 var manufacturerFilter=manufacturers==null?null:manufacturers.Select(BrandCatalogRules.CanonicalBrand).Distinct(StringComparer.Ordinal).Take(501).ToArray();if(manufacturerFilter!=null&&manufacturerFilter.Length>500)throw new ArgumentOutOfRangeException("manufacturers");if(manufacturerFilter!=null&&manufacturerFilter.Contains("CATERPILLAR"))manufacturerFilter=null;if(manufacturerFilter!=null&&manufacturerFilter.Length==0)return new List<CatalogPart>();string brandClause=manufacturerFilter==null?"":" AND p.id IN(SELECT fr.cat_id FROM relations fr JOIN supplier_refs fs ON fs.id=fr.supplier_id WHERE fr.kind='source_cross_reference' AND fs.brand IN("+string.Join(",",manufacturerFilter.Select(_=>"?"))+"))";object[] brandArguments=manufacturerFilter==null?new object[0]:manufacturerFilter.Cast<object>().ToArray();Func<IEnumerable<object>,int,object[]> withBrand=(head,cap)=>head.Concat(brandArguments).Concat(new object[]{cap}).ToArray();
 // An empty query lists parts in number-key order. For later stages, add skips ids already seen
 // and stops at limit, so earlier stages take priority.
 if(query==""){return Rows("SELECT "+PartColumns+" FROM parts p WHERE 1=1"+brandClause+" ORDER BY p.number_key LIMIT ?",withBrand(new object[0],limit));}var results=new List<CatalogPart>();var seen=new HashSet<string>(StringComparer.Ordinal);Action<IEnumerable<CatalogPart>> add=rows=>{foreach(var part in rows)if(results.Count<limit&&seen.Add(part.Id))results.Add(part);};
 // An exact part-number match comes first and can return at most one row.
 string key=NumberKey(query);if(key!=null)add(Rows("SELECT "+PartColumns+" FROM parts p WHERE p.number_key=?"+brandClause+" LIMIT ?",withBrand(new object[]{key},1)));
 // Supplier numbers are matched on the upper-cased query with dashes kept, unlike the normalised
 // Cat key.
 if(results.Count<limit)add(Rows("SELECT DISTINCT "+PartColumns+" FROM supplier_refs s JOIN relations r ON r.supplier_id=s.id JOIN parts p ON p.id=r.cat_id WHERE s.number_key=? AND r.kind='source_cross_reference'"+brandClause+" ORDER BY p.number_key LIMIT ?",withBrand(new object[]{query.ToUpperInvariant()},limit)));
 // Appending U+FFFF gives an upper bound above every ASCII key that starts with the prefix, so the
 // range covers exactly those keys.
 string prefix=Prefix(query);if(prefix!=null&&results.Count<limit)add(Rows("SELECT "+PartColumns+" FROM parts p WHERE p.number_key>=? AND p.number_key<?"+brandClause+" ORDER BY p.number_key LIMIT ?",withBrand(new object[]{prefix,prefix+"\uFFFF"},limit)));
 // The 16-token cap is checked even when earlier stages have already filled the results.
 var tokens=Tokens(query).OrderByDescending(t=>t.Length).ThenBy(t=>t,StringComparer.Ordinal).ToArray();if(tokens.Length>16)throw new ArgumentException(CaterpillarText.T("invalidQuery"));
 // The longest token drives the join and each further token adds an EXISTS test. For example, "oil
 // filter" matches only parts indexed under both FILTER and OIL.
 if(tokens.Length>0&&results.Count<limit){var args=new List<object>{tokens[0]};var sb=new System.Text.StringBuilder("SELECT "+PartColumns+" FROM search_tokens t0 JOIN parts p ON p.id=t0.cat_id WHERE t0.token=?");for(int i=1;i<tokens.Length;i++){sb.Append(" AND EXISTS(SELECT 1 FROM search_tokens t").Append(i).Append(" WHERE t").Append(i).Append(".token=? AND t").Append(i).Append(".cat_id=t0.cat_id)");args.Add(tokens[i]);}sb.Append(brandClause).Append(" ORDER BY t0.cat_id LIMIT ?");add(Rows(sb.ToString(),withBrand(args,limit)));}
 Guard();return results;}

 /// <summary>
 /// Matches the id on either side of a cross reference, up to 500 relations, and attaches only the
 /// lowest-id evidence to each. Relations with no evidence are left out.
 /// </summary>
 public override List<CatalogRelation> Relations(string id){Guard();var result=new List<CatalogRelation>();if(database==null||string.IsNullOrEmpty(id))return result;foreach(var r in database.Query("SELECT id,cat_id,supplier_id,kind,qualification FROM relations WHERE (cat_id=? OR supplier_id=?) AND kind='source_cross_reference' ORDER BY id LIMIT 500",id,id)){var e=database.Query("SELECT s.source_id,s.title,s.publisher,s.url,e.location,s.edition,e.assertion_kind,e.qualification,e.rights,e.note,e.native_number,e.description,e.manufacturer_verified,'','','','','' FROM relation_evidence re JOIN evidence e ON e.id=re.evidence_id JOIN sources s ON s.id=e.source_id WHERE re.relation_id=? ORDER BY e.id LIMIT 1",long.Parse(r[0],CultureInfo.InvariantCulture));if(e.Count!=0)result.Add(new CatalogRelation{FromId=r[1],ToId=r[2],Kind="source_cross_reference",Evidence=Evidence(e[0])});}Guard();return result;}
 /// <summary>
 /// CATERPILLAR is always first, and Distinct drops any later copy of it that comes from the
 /// supplier brands.
 /// </summary>
 internal List<string> Manufacturers(){Guard();var result=new List<string>{"CATERPILLAR"};if(database!=null)result.AddRange(database.Query("SELECT DISTINCT s.brand FROM supplier_refs s JOIN relations r ON r.supplier_id=s.id WHERE r.kind='source_cross_reference' ORDER BY s.brand LIMIT 500").Select(r=>r[0]));var final=result.Distinct(StringComparer.Ordinal).ToList();Guard();return final;}
 /// <summary>
 /// A Cat part anchors to itself, loaded with its evidence page. A supplier id anchors to up to 500
 /// Cat parts that cross-reference it.
 /// </summary>
 internal List<CatalogPart> Anchors(string id){Guard();if(database==null)return new List<CatalogPart>();if(IsOriginal(id)){var part=Get(id);return part==null?new List<CatalogPart>():new List<CatalogPart>{part};}var rows=Rows("SELECT DISTINCT "+PartColumns+" FROM relations r JOIN parts p ON p.id=r.cat_id WHERE r.supplier_id=? AND r.kind='source_cross_reference' ORDER BY p.number_key LIMIT 500",id);return rows;}
 /// <summary>
 /// Applications, replacement chains and compatibility give fixed empty or unknown results for this
 /// catalogue.
 /// </summary>
 public override List<CatalogApplication> Applications(string id){Guard();return new List<CatalogApplication>();}
 public override CatalogReplacementResult ReplacementChains(string id,int maxDepth,int maxNodes){Guard();return new CatalogReplacementResult();}
 public override CatalogCompatibility Assess(string id,EngineIdentity engine){Guard();return new CatalogCompatibility{Status="unknown"};}
 /// <summary>
 /// Repeated calls do nothing after the first, because database is set to null.
 /// </summary>
 public void Dispose(){if(database!=null){database.Dispose();database=null;}}
}
}
