/*
 * Opens a versioned, checksummed SQLite parts pack for a single brand and answers catalog queries
 * from it. Load calls Open, which reads a generation name from current.txt, refuses reparse points
 * on every path, checks the manifest's byte length and SHA-256 against the pack, and then
 * cross-checks meta rows, table row counts, catalogues and coverage before caching catalogues and
 * coverage in memory. If opening throws one of the listed exception types, the result is an
 * instance with no database and a localized UnavailableReason, so callers test Available. Query
 * methods build parameterized SQL, map rows through Part or Row, and return empty results when no
 * database is open. Most entry points call Guard before and after their work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor {
    /// <summary>
    /// One instance owns one opened pack: the SQLite handle, a read-shared file lock and the
    /// validated metadata, catalogue and coverage caches, all released together by Dispose.
    /// </summary>
    public sealed class HyundaiCatalog : UnifiedPartCatalog, IDisposable {
        /// <summary>
        /// Upper bounds enforced by Limit and Page for each kind of query, inclusive, so
        /// SearchLimit 500 accepts a limit of 500 and rejects 501.
        /// </summary>
        internal const int SearchLimit = 500;
        internal const int GroupRowsLimit = 600;
        internal const int WhereUsedPage = 200;
        internal const int ApplicationsLimit = 200;
        /// <summary>
        /// Caps both the normalized-key fallback in ResolveNumber and the exact lookup in Exact.
        /// </summary>
        internal const int NormMatches = 8;
        /// <summary>
        /// Column order that Part reads by index: 1 id, 2 number_key, 4 display_number, 5
        /// description, 8 status.
        /// </summary>
        private const string PartColumns = "p.pid,p.id,p.number_key,p.norm_key,p.display_number,p.description,p.context_title,p.flags,p.status,p.row_count,p.catalogue_count,p.model_count";
        private const string CatalogueColumns = "id,catalogue_code,machine_type,series,model,variant,model_display,serial_range,label,priority,assembly_count,row_count,revision_raw,category_path";
        private const string AssemblyColumns = "id,catalogue_id,system,group_number,title,first_row,row_count,assembly_key,state,reason,source_system_code";
        /// <summary>
        /// Column order that Row reads by index 0 to 32; indexes 22 to 24 come from the left-joined
        /// part, and index 32 is the catalogue id.
        /// </summary>
        private const string RowColumns = "r.id,r.assembly_id,r.pid,r.position,r.position_kind,r.quantity,r.name,r.comment,r.raw_number,r.flags,r.observation_id,r.row_type,r.source_file,r.source_table_index,r.source_row_index,r.position_raw,r.qty_raw,r.description_raw,r.annotation_raw,r.part_number_flag,r.serial_applicability_raw,r.note_text,p.id,p.display_number,p.description,a.assembly_key,a.group_number,a.title,c.machine_type,c.model_display,c.catalogue_code,c.label,c.id";
        /// <summary>
        /// When set, replaces the default data directory under the application base directory.
        /// </summary>
        internal static string OverrideDirectory;
        /// <summary>
        /// Set by Load only when opening fails and stays empty otherwise.
        /// </summary>
        internal string UnavailableReason = "";
        /// <summary>
        /// Assigned as the last step of Open, so it is non-empty only after every validation has
        /// passed.
        /// </summary>
        internal string Generation = "";
        private FairSqliteDb database;
        /// <summary>
        /// Held open with FileShare.Read for the life of the instance, so other handles cannot open
        /// the checksummed pack for writing while it is in use.
        /// </summary>
        private FileStream packLock;
        /// <summary>
        /// Filled from the meta table with ordinal keys; Open rejects duplicate keys and more than
        /// 100 entries.
        /// </summary>
        private readonly Dictionary<string, string> metadata = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<HyundaiCatalogueInfo> catalogues = new List<HyundaiCatalogueInfo>();
        private readonly List<HyundaiCoverage> coverage = new List<HyundaiCoverage>();
        /// <summary>
        /// Each key must exist in meta and equal the manifest's text value for the same key, which
        /// ties the database contents to the manifest.
        /// </summary>
        private static readonly string[] MetaKeys = new string[] { "schema_version", "generation", "brand", "source_delivery_sha256", "part_count", "catalogue_count", "assembly_count", "book_row_count", "part_catalogue_rows", "token_rows", "comment_number_rows", "folded_continuations", "number_rule", "norm_rule", "system_labels_generic", "collected", "builder", "coverage_status", "raw_row_count", "coverage_count", "evidence_count" };
        internal HyundaiCatalog() : base(new CatalogProjection()) { }
        /// <summary>
        /// Runs three checks in order (trial mode, plan, employee permission) and throws on the
        /// first failure instead of returning a flag.
        /// </summary>
        internal static void Guard() {
            if (TrialCatalogue.IsActive) throw new UnauthorizedAccessException(TrialCatalogue.FullCatalogueRequired);
            PlanAccess.Require("parts");
            EmployeeAccess.Require("data.read");
        }
        /// <summary>
        /// Uses the invariant culture; bad text throws FormatException or OverflowException, which
        /// Load treats as an unavailable pack while opening.
        /// </summary>
        private static int Int(string s) { return int.Parse(s, CultureInfo.InvariantCulture); }
        private static long Long(string s) { return long.Parse(s, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Accepts n from 1 to max inclusive, so a zero limit is rejected.
        /// </summary>
        private static void Limit(int n, int max) { if (n<1 || n>max) throw new ArgumentOutOfRangeException("limit"); }
        /// <summary>
        /// Pages the same way as Limit and also rejects a negative offset.
        /// </summary>
        private static void Page(int offset, int limit, int max) { Limit(limit,max); if (offset<0) throw new ArgumentOutOfRangeException("offset"); }
        /// <summary>
        /// Treats null as empty and rejects text over 512 characters or containing any control
        /// character, such as a tab or newline.
        /// </summary>
        private static void Query(string value) { if ((value ?? "").Length>512 || (value ?? "").Any(char.IsControl)) throw new ArgumentException(HyundaiText.T("invalidQuery")); }
        /// <summary>
        /// Trims and compares case-insensitively, so " hyundai " matches; null becomes "" and does
        /// not.
        /// </summary>
        internal static bool Selected(string brand) { return string.Equals((brand ?? "").Trim(), "HYUNDAI", StringComparison.OrdinalIgnoreCase); }
        internal static bool IsHyundaiBrand(string brand) { return Selected(brand); }
        internal static string NumberKey(string number) { return BrandCatalogRules.NumberKey("HYUNDAI", number); }
        /// <summary>
        /// Uppercases and then strips everything outside ASCII A-Z and 0-9, so "ab-12 c" becomes
        /// "AB12C" and accented letters are dropped.
        /// </summary>
        internal static string Norm(string value) { return Regex.Replace((value ?? "").ToUpperInvariant(), "[^A-Z0-9]", ""); }
        /// <summary>
        /// Runs Guard even when only a path is wanted.
        /// </summary>
        internal static string DefaultDirectory { get { Guard(); return OverrideDirectory ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "hyundai"); } }
        /// <summary>
        /// False both after a failed Load and after Dispose, because both leave database null.
        /// </summary>
        internal bool Available { get { Guard(); return database != null; } }
        /// <summary>
        /// Returns "" for a missing key rather than throwing.
        /// </summary>
        internal string Metadata(string key) { Guard(); string v; return metadata.TryGetValue(key, out v) ? v : ""; }
        /// <summary>
        /// Never returns null: either a fully opened catalog or one marked unavailable; exception
        /// types outside the filter are rethrown.
        /// </summary>
        internal static HyundaiCatalog Load(string root) {
            Guard();
            HyundaiCatalog c = new HyundaiCatalog();
            // Dispose runs before the exception filter, so a partly opened lock or database is
            // released whether the error is swallowed or rethrown.
            try { c.Open(root); Guard(); } catch (Exception error) { c.Dispose(); if (!(error is IOException || error is InvalidDataException || error is UnauthorizedAccessException || error is ArgumentException || error is FormatException || error is InvalidOperationException || error is OverflowException || error is System.Security.SecurityException)) throw; c.UnavailableReason = HyundaiText.T("unavailable"); }
            Guard(); return c;
        }
        /// <summary>
        /// Walks from the full path up to the root through GetDirectoryName, which returns null at
        /// the root and ends the loop; parts that do not exist are skipped, and any existing
        /// ancestor with the ReparsePoint attribute throws.
        /// </summary>
        private static void NoLinks(string path) {
            for (string p = Path.GetFullPath(path); !String.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
                if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Catalogue links are not allowed.");
        }
        /// <summary>
        /// The order matters: paths and manifest are checked first, then the lock is taken, then
        /// the locked bytes are hashed, and only then is SQLite opened on the same file while the
        /// lock is still held.
        /// </summary>
        private void Open(string root) {
            Guard(); root=Path.GetFullPath(root); NoLinks(root);
            string marker=Path.Combine(root,"current.txt"); NoLinks(marker);
            // A missing marker or one longer than 256 bytes means no usable generation.
            if (!File.Exists(marker) || new FileInfo(marker).Length>256) throw new InvalidDataException("No Hyundai generation.");
            string gen=File.ReadAllText(marker, Encoding.UTF8).Trim();
            // Exactly 8 digits, a hyphen and 12 lowercase hex characters; a name of that shape has
            // no separators or dots, so it cannot leave the root when combined.
            if (!Regex.IsMatch(gen,"\\A[0-9]{8}-[a-f0-9]{12}\\z")) throw new InvalidDataException("Invalid generation.");
            string dir=Path.Combine(root,gen); string file=Path.Combine(dir,"hyundai.sqlite"); string manifestPath=Path.Combine(dir,"manifest.json"); NoLinks(dir); NoLinks(file); NoLinks(manifestPath);
            // A -wal, -shm or -journal file next to the pack is refused, since SQLite would read
            // it together with the main file and the hash would not cover it.
            if (!File.Exists(manifestPath) || new FileInfo(manifestPath).Length>1048576 || !File.Exists(file) || new[]{"-wal","-shm","-journal"}.Any(s=>File.Exists(file+s))) throw new InvalidDataException("Incomplete pack.");
            Dictionary<string,object> manifest=SupplierDeskJson.Decode(File.ReadAllText(manifestPath, Encoding.UTF8));
            string expected=SupplierDeskJson.Text(manifest,"pack_sha256"); long expectedBytes;
            // NumberStyles.None allows digits only, with no sign or spaces. The size comparison
            // rejects a mismatched pack before the costlier hash.
            if (!long.TryParse(SupplierDeskJson.Text(manifest,"pack_bytes"), NumberStyles.None, CultureInfo.InvariantCulture, out expectedBytes) || expectedBytes!=new FileInfo(file).Length || !Regex.IsMatch(expected,"\\A[a-fA-F0-9]{64}\\z")) throw new InvalidDataException("Invalid manifest.");
            Guard(); packLock=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read);
            // The first 16 bytes must be the SQLite 3 header string including its trailing NUL.
            byte[] head=new byte[16]; if (packLock.Read(head,0,16)!=16 || Encoding.ASCII.GetString(head)!="SQLite format 3\0") throw new InvalidDataException("Invalid SQLite header.");
            // Rewinds after the header read so the hash covers the whole file; the hex digest is
            // compared to the manifest value case-insensitively.
            packLock.Position=0; using (SHA256 sha=SHA256.Create()) { if (!String.Equals(BitConverter.ToString(sha.ComputeHash(packLock)).Replace("-",""),expected,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Checksum mismatch."); }
            Guard(); database=new FairSqliteDb(file,true);
            // A negative cache_size is in KiB, so -16384 is a 16 MiB page cache; mmap_size=0 turns
            // off memory-mapped I/O.
            database.Execute("PRAGMA cache_size=-16384"); database.Execute("PRAGMA mmap_size=0");
            // user_version is compared as text, so only "1" is accepted.
            if (database.Scalar("PRAGMA user_version")!="1") throw new InvalidDataException("Unsupported schema.");
            // Reading at most 101 rows is enough to tell when there are more than 100 without
            // loading an unbounded table.
            foreach (string[] r in database.Query("SELECT key,value FROM meta LIMIT 101")) { if(metadata.ContainsKey(r[0])) throw new InvalidDataException("Duplicate metadata."); metadata.Add(r[0],r[1]);}
            if (metadata.Count>100) throw new InvalidDataException("Oversized metadata.");
            foreach (string key in MetaKeys) if (!metadata.ContainsKey(key) || metadata[key]!=SupplierDeskJson.Text(manifest,key)) throw new InvalidDataException("Metadata mismatch.");
            // Fixes the provenance values this code understands; coverage_status alone is compared
            // case-insensitively.
            if (metadata["schema_version"]!="1" || metadata["brand"]!="HYUNDAI" || metadata["generation"]!=gen || metadata["number_rule"]!="trim-upper" || metadata["norm_rule"]!="A-Z0-9" || metadata["folded_continuations"]!="0" || metadata["system_labels_generic"]!="no" || !Regex.IsMatch(metadata["source_delivery_sha256"],"\\A[a-fA-F0-9]{64}\\z") || (!String.Equals(metadata["coverage_status"],"partial",StringComparison.OrdinalIgnoreCase) && !String.Equals(metadata["coverage_status"],"complete",StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Invalid provenance.");
            // Each count must be a plain digit string before it is compared with table sizes.
            foreach(string m in new[]{"part_count","catalogue_count","assembly_count","book_row_count","part_catalogue_rows","token_rows","comment_number_rows","raw_row_count","coverage_count","evidence_count"}) { long vv; if (!long.TryParse(metadata[m],NumberStyles.None,CultureInfo.InvariantCulture,out vv) || vv<0) throw new InvalidDataException("Invalid count."); }
            // Compares count(*) text with the metadata text, so a stored "010" fails even though
            // it equals 10.
            foreach(string[] c in new[]{new[]{"parts","part_count"},new[]{"catalogues","catalogue_count"},new[]{"assemblies","assembly_count"},new[]{"book_rows","book_row_count"},new[]{"part_catalogues","part_catalogue_rows"},new[]{"search_tokens","token_rows"},new[]{"comment_numbers","comment_number_rows"},new[]{"catalogue_coverage","coverage_count"},new[]{"coverage_evidence","evidence_count"}}) if (database.Scalar("SELECT count(*) FROM "+c[0])!=metadata[c[1]]) throw new InvalidDataException("Row counts disagree.");
            // Every source row must be kept, and each catalogue must have one coverage row.
            if (metadata["raw_row_count"]!=metadata["book_row_count"] || metadata["coverage_count"]!=metadata["catalogue_count"]) throw new InvalidDataException("Source observations or coverage lost.");
            // These LIMIT 0 queries prepare the part, assembly and book-row SQL against the
            // schema, so a missing table or column fails here instead of at the first user query.
            database.Query("SELECT p.pid,p.id,p.number_key,p.norm_key,p.display_number,p.description,p.context_title,p.flags,p.status,p.row_count,p.catalogue_count,p.model_count FROM parts p LIMIT 0");
            database.Query("SELECT id,catalogue_id,system,group_number,title,first_row,row_count,assembly_key,state,reason,source_system_code FROM assemblies LIMIT 0");
            database.Query("SELECT r.id,r.assembly_id,r.pid,r.position,r.position_kind,r.quantity,r.name,r.comment,r.raw_number,r.flags,r.observation_id,r.row_type,r.source_file,r.source_table_index,r.source_row_index,r.position_raw,r.qty_raw,r.description_raw,r.annotation_raw,r.part_number_flag,r.serial_applicability_raw,r.note_text,p.id,p.display_number,p.description,a.assembly_key,a.group_number,a.title,c.machine_type,c.model_display,c.catalogue_code,c.label,c.id FROM book_rows r JOIN assemblies a ON a.id=r.assembly_id JOIN catalogues c ON c.id=a.catalogue_id LEFT JOIN parts p ON p.pid=r.pid LIMIT 0");
            // Ordered by priority and then id; this order is what Catalogues, MachineTypes and
            // CatalogueLabels return. Reading 10001 rows detects more than 10000.
            foreach (string[] r in database.Query("SELECT id,catalogue_code,machine_type,series,model,variant,model_display,serial_range,label,priority,assembly_count,row_count,revision_raw,category_path FROM catalogues ORDER BY priority,id LIMIT 10001")) {
                HyundaiCatalogueInfo c=new HyundaiCatalogueInfo{Id=Int(r[0]),Code=r[1],MachineType=r[2],Series=r[3],Model=r[4],Variant=r[5],ModelDisplay=r[6],SerialRange=r[7],Label=r[8],Priority=Int(r[9]),AssemblyCount=Int(r[10]),RowCount=Int(r[11]),RevisionRaw=r[12],CategoryPath=r[13]};
                // Ids must be positive and labels non-empty and unique, because label lookups take
                // the first match.
                if (c.Id<1 || c.Label=="" || catalogues.Any(x=>x.Id==c.Id || x.Label==c.Label)) throw new InvalidDataException("Invalid catalogue identity."); catalogues.Add(c);
            }
            if (catalogues.Count>10000 || catalogues.Count.ToString(CultureInfo.InvariantCulture)!=metadata["catalogue_count"]) throw new InvalidDataException("Too many catalogues.");
            foreach (string[] r in database.Query("SELECT catalogue_id,status,reason,observed_group_count,failed_group_count,scope_unknown FROM catalogue_coverage ORDER BY catalogue_id LIMIT 10001")) {
                HyundaiCoverage c=new HyundaiCoverage{CatalogueId=Int(r[0]),Status=r[1],Reason=r[2],ObservedGroupCount=Int(r[3]),FailedGroupCount=Int(r[4]),ScopeUnknown=r[5]=="1"};
                // The status must be in the fixed set, the catalogue must exist, scope_unknown
                // must be "0" or "1", and source_unavailable requires scope_unknown.
                if (!new[]{"complete","partial","no_groups_observed","source_unavailable"}.Contains(c.Status) || !catalogues.Any(x=>x.Id==c.CatalogueId) || (r[5] != "0" && r[5] != "1") || (c.Status=="source_unavailable" && !c.ScopeUnknown)) throw new InvalidDataException("Invalid coverage."); coverage.Add(c);
            }
            // Together with the count check, this forces exactly one coverage row per catalogue.
            if (coverage.Count != catalogues.Count || coverage.Select(c=>c.CatalogueId).Distinct().Count()!=catalogues.Count) throw new InvalidDataException("Incomplete coverage.");
            // A pack that claims complete coverage may not hold any partial or scope-unknown
            // catalogue.
            if (String.Equals(metadata["coverage_status"],"complete",StringComparison.OrdinalIgnoreCase) && coverage.Any(c=>c.Status!="complete" || c.ScopeUnknown)) throw new InvalidDataException("False full coverage.");
            // Every book row must reach an existing assembly and catalogue, any referenced part
            // must exist, and its assembly must be in the fetched state.
            if (database.Scalar("SELECT count(*) FROM book_rows r LEFT JOIN assemblies a ON a.id=r.assembly_id LEFT JOIN catalogues c ON c.id=a.catalogue_id LEFT JOIN parts p ON p.pid=r.pid WHERE a.id IS NULL OR c.id IS NULL OR (r.pid IS NOT NULL AND p.pid IS NULL) OR a.state<>'fetched'")!="0") throw new InvalidDataException("Orphan or unavailable source rows.");
            // Assemblies are either fetched or failed, and failed ones must have row_count 0,
            // which keeps GroupRowCount consistent.
            if (database.Scalar("SELECT count(*) FROM assemblies WHERE state NOT IN ('fetched','failed') OR (state='failed' AND row_count<>0)")!="0") throw new InvalidDataException("Unfinished or inconsistent assemblies.");
            // source_key starts with a letter or digit, has at most 512 characters from the
            // allowed set, and no "." or ".." segment, so "a/../b" is rejected; proof_sha256 must
            // be 64 hex characters.
            foreach (string[] r in database.Query("SELECT source_key,proof_sha256 FROM coverage_evidence LIMIT 10001")) if (!Regex.IsMatch(r[0],"\\A[A-Za-z0-9][A-Za-z0-9_./-]{0,511}\\z") || r[0].Split('/').Any(x=>x=="." || x=="..") || !Regex.IsMatch(r[1],"\\A[a-fA-F0-9]{64}\\z")) throw new InvalidDataException("Invalid public coverage proof.");
            if (Long(metadata["evidence_count"])>10000) throw new InvalidDataException("Coverage evidence exceeds supported bound.");
            // This key is optional; when present it must equal the manifest value and be either
            // empty or 64 lowercase hex characters.
            string proof; if (metadata.TryGetValue("catalogue_metadata_sha256",out proof) && (proof!=SupplierDeskJson.Text(manifest,"catalogue_metadata_sha256") || (proof!="" && !Regex.IsMatch(proof,"\\A[a-f0-9]{64}\\z")))) throw new InvalidDataException("Catalogue metadata proof mismatch.");
            Generation=gen; Guard();
        }
        /// <summary>
        /// Read from validated metadata rather than counted, and 0 when no database is open.
        /// </summary>
        public override int Count { get { Guard(); return database == null ? 0 : Int(metadata["part_count"]); } }
        public override List<string> Brands { get { Guard(); return new List<string> { "HYUNDAI" }; } }
        /// <summary>
        /// Re-derives the number key from the display number and the id from that key, and rejects
        /// the row if either differs from what is stored; only listed and candidate statuses are
        /// allowed, and candidate also sets UnvalidatedNumber and the evidence Candidate flag.
        /// </summary>
        private CatalogPart Part(string[] r) {
            if (NumberKey(r[4])!=r[2] || BrandCatalogRules.IdFor("HYUNDAI",r[2])!=r[1] || (r[8]!="listed" && r[8]!="candidate")) throw new InvalidDataException(HyundaiText.T("unavailable"));
            return new CatalogPart { Id=r[1],Brand="HYUNDAI",NumberKey=r[2],DisplayNumber=r[4],Name=r[5],Status=r[8],UnvalidatedNumber=r[8]=="candidate",Evidence=new List<CatalogEvidence>{new CatalogEvidence{SourceId="hyundai-books",Title=HyundaiText.T("source"),Note=HyundaiText.T("qualification"),Candidate=r[8]=="candidate"}}};
        }
        /// <summary>
        /// Any row failing Part's checks aborts the whole result with InvalidDataException instead
        /// of being skipped.
        /// </summary>
        private List<CatalogPart> Parts(string sql, params object[] args) { Guard(); List<CatalogPart> result=database.Query(sql,args).Select(Part).ToList(); Guard(); return result; }
        /// <summary>
        /// Returns null when no database is open, the id is empty, or no part has that id.
        /// </summary>
        public override CatalogPart Get(string id) { Guard(); return database==null || String.IsNullOrEmpty(id) ? null : Parts("SELECT p.pid,p.id,p.number_key,p.norm_key,p.display_number,p.description,p.context_title,p.flags,p.status,p.row_count,p.catalogue_count,p.model_count FROM parts p WHERE p.id=? LIMIT 1", id).FirstOrDefault(); }
        internal bool IsOriginal(string id) { Guard(); return Get(id) != null; }
        internal bool IsSupplier(string id) { Guard(); return false; }
        internal List<string> Manufacturers() { Guard(); return new List<string> { "HYUNDAI" }; }
        internal List<CatalogPart> Anchors(string id) { Guard(); CatalogPart part = Get(id); return part == null ? new List<CatalogPart>() : new List<CatalogPart> { part }; }
        /// <summary>
        /// Passes null manufacturers, which means no manufacturer filter.
        /// </summary>
        public override List<CatalogPart> Search(string query, string brand, bool candidates, int limit) { return SearchWithManufacturers(query, brand, candidates, limit, null); }
        /// <summary>
        /// Takes at most 501 manufacturers so an oversized sequence is found without enumerating
        /// all of it; at least one entry must name the brand, or the result is empty.
        /// </summary>
        internal List<CatalogPart> SearchWithManufacturers(string query, string brand, bool candidates, int limit, IEnumerable<string> manufacturers) {
            Guard(); Limit(limit,SearchLimit); Query(query);
            if (!String.IsNullOrWhiteSpace(brand) && !Selected(brand)) return new List<CatalogPart>();
            if (manufacturers != null) { string[] requested = manufacturers.Take(SearchLimit + 1).ToArray(); if (requested.Length > SearchLimit) throw new ArgumentOutOfRangeException("manufacturers"); if (!requested.Any(Selected)) return new List<CatalogPart>(); }
            return SearchFiltered(query, null, 0, candidates, limit);
        }
        /// <summary>
        /// Returns AND clauses to append to a WHERE and adds their parameters to args in
        /// placeholder order. For candidates false, catalogue 3 and type "X" the order is status
        /// clause, catalogue clause (3), machine-type clause ("X"). A type equal to the brand name
        /// adds no type filter.
        /// </summary>
        private string Filter(string type,int catalogue,bool candidates,List<object> args){
            StringBuilder s=new StringBuilder(candidates?"":" AND p.status='listed'");
            if (catalogue<0) throw new ArgumentOutOfRangeException("catalogue");
            if (catalogue>0){s.Append(" AND EXISTS(SELECT 1 FROM part_catalogues pc WHERE pc.pid=p.pid AND pc.catalogue_id=?)");args.Add(catalogue);}
            if (!String.IsNullOrWhiteSpace(type) && !Selected(type)) {s.Append(" AND EXISTS(SELECT 1 FROM part_catalogues pc JOIN catalogues c ON c.id=pc.catalogue_id WHERE pc.pid=p.pid AND c.machine_type=?)");args.Add(type.Trim());}
            return s.ToString();
        }
        internal List<CatalogPart> SearchFiltered(string query,string type,int catalogue,bool candidates,int limit) {
            Guard(); Limit(limit,SearchLimit); Query(query); if (database==null) return new List<CatalogPart>();
            var args=new List<object>(); string filter=Filter(type,catalogue,candidates,args);
            // NumberKey may return null, in which case the exact-number step is skipped.
            string q=(query??"").Trim(); string exact=NumberKey(q);
            // Parameter order follows the placeholders: exact key, then filter values, then limit.
            // Any exact hit is returned alone, without the token search.
            if (exact!=null) { var exactRows=Parts("SELECT p.pid,p.id,p.number_key,p.norm_key,p.display_number,p.description,p.context_title,p.flags,p.status,p.row_count,p.catalogue_count,p.model_count FROM parts p WHERE p.number_key=?"+filter+" LIMIT ?",new object[]{exact}.Concat(args).Concat(new object[]{limit}).ToArray()); if (exactRows.Count>0) return exactRows; }
            // Splits on runs of letters and digits after uppercasing and removes duplicates, so
            // "oil filter oil 12" gives OIL, FILTER, 12; taking 17 is enough to detect more than
            // 16.
            string[] tokens=Regex.Matches(q.ToUpperInvariant(),"[\\p{L}\\p{N}]+").Cast<Match>().Select(m=>m.Value).Distinct().Take(17).ToArray();
            // A query made only of punctuation returns nothing, while an empty query keeps zero
            // tokens and lists every part that passes the filter, which CatalogueParts relies on.
            if (q!="" && tokens.Length==0) return new List<CatalogPart>();
            if (tokens.Length>16) throw new ArgumentException(HyundaiText.T("invalidQuery"));
            // Each token must appear for the part in search_tokens, so tokens are combined with
            // AND.
            var wordFilter=""; foreach(string t in tokens){wordFilter+=" AND EXISTS(SELECT 1 FROM search_tokens st WHERE st.pid=p.pid AND st.token=?)";args.Add(t);}
            args.Add(limit); return Parts("SELECT p.pid,p.id,p.number_key,p.norm_key,p.display_number,p.description,p.context_title,p.flags,p.status,p.row_count,p.catalogue_count,p.model_count FROM parts p WHERE 1=1"+filter+wordFilter+" ORDER BY p.pid LIMIT ?",args.ToArray());
        }
        /// <summary>
        /// Applies no status filter, so candidate parts are included: first one exact number-key
        /// match, otherwise up to NormMatches parts sharing the normalized key.
        /// </summary>
        internal List<CatalogPart> ResolveNumber(string raw) {
            Guard(); Query(raw); if (database==null) return new List<CatalogPart>(); string key=NumberKey(raw); if (key==null) return new List<CatalogPart>();
            var exact=Parts("SELECT p.pid,p.id,p.number_key,p.norm_key,p.display_number,p.description,p.context_title,p.flags,p.status,p.row_count,p.catalogue_count,p.model_count FROM parts p WHERE p.number_key=? LIMIT 1",key);
            if (exact.Count>0) return exact;
            // When the input normalizes to "", the empty exact list is returned.
            string norm=Norm(raw); return norm=="" ? exact : Parts("SELECT p.pid,p.id,p.number_key,p.norm_key,p.display_number,p.description,p.context_title,p.flags,p.status,p.row_count,p.catalogue_count,p.model_count FROM parts p WHERE p.norm_key=? ORDER BY p.pid LIMIT "+NormMatches,norm);
        }
        internal List<CatalogPart> Exact(string raw,string type,int catalogue,bool candidates) {
            Guard(); Query(raw); if (database==null) return new List<CatalogPart>(); string key=NumberKey(raw); if (key==null) return new List<CatalogPart>();
            // The key is inserted first because its placeholder comes before the filter's
            // placeholders in the SQL.
            var args=new List<object>(); string filter=Filter(type,catalogue,candidates,args); args.Insert(0,key);
            return Parts("SELECT p.pid,p.id,p.number_key,p.norm_key,p.display_number,p.description,p.context_title,p.flags,p.status,p.row_count,p.catalogue_count,p.model_count FROM parts p WHERE p.number_key=?"+filter+" LIMIT "+NormMatches,args.ToArray());
        }
        /// <summary>
        /// This pack holds no relation, replacement or compatibility data, so these return empty
        /// results or the "unknown" status.
        /// </summary>
        public override List<CatalogRelation> Relations(string id) { Guard(); return new List<CatalogRelation>(); }
        public override CatalogReplacementResult ReplacementChains(string id, int maxDepth, int maxNodes) { Guard(); return new CatalogReplacementResult(); }
        public override CatalogCompatibility Assess(string id, EngineIdentity engine) { Guard(); return new CatalogCompatibility { Status="unknown" }; }
        /// <summary>
        /// Lists up to ApplicationsLimit catalogues containing the part in priority order, with the
        /// catalogue's revision as the evidence edition.
        /// </summary>
        public override List<CatalogApplication> Applications(string id) { Guard(); return database==null || String.IsNullOrEmpty(id) ? new List<CatalogApplication>() : database.Query("SELECT c.label,c.model_display,c.revision_raw FROM parts p JOIN part_catalogues pc ON pc.pid=p.pid JOIN catalogues c ON c.id=pc.catalogue_id WHERE p.id=? ORDER BY c.priority LIMIT "+ApplicationsLimit,id).Select(r=>new CatalogApplication{PartId=id,EngineBrand="HYUNDAI",Family=r[0],Model=r[1],Evidence=new CatalogEvidence{SourceId="hyundai-books",Edition=r[2],Note=HyundaiText.T("qualification")}}).ToList(); }
        /// <summary>
        /// Counts how many distinct ids exist as parts, in batches of at most 250 placeholders; 600
        /// distinct ids run as batches of 250, 250 and 100.
        /// </summary>
        internal int CountShared(IEnumerable<string> ids){Guard();if(database==null)return 0;int n=0;List<object> batch=new List<object>();foreach(string id in ids.Distinct(StringComparer.Ordinal)){Guard();batch.Add(id);if(batch.Count==250){n+=Shared(batch);batch.Clear();}}if(batch.Count>0)n+=Shared(batch);Guard();return n;}
        private int Shared(List<object> ids){return Int(database.Scalar("SELECT count(*) FROM parts WHERE id IN("+String.Join(",",ids.Select(_=>"?").ToArray())+")",ids.ToArray()));}
        /// <summary>
        /// Null for a missing part or another brand, so MatchesStock then returns false.
        /// </summary>
        internal static string StockKey(CatalogPart p){return p==null || !Selected(p.Brand)?null:NumberKey(p.DisplayNumber);}
        /// <summary>
        /// Matches a stock item only when it is of this brand and its number yields the same number
        /// key.
        /// </summary>
        internal static bool MatchesStock(ImsItem item,string key){Guard();return item!=null && key!=null && Selected(item.Brand) && NumberKey(item.Number)==key;}
        /// <summary>
        /// Returns Copy() results instead of the cached objects.
        /// </summary>
        internal List<HyundaiCatalogueInfo> Catalogues(){Guard();return catalogues.Select(c=>c.Copy()).ToList();}
        internal List<HyundaiCoverage> Coverage(){Guard();return coverage.Select(c=>c.Copy()).ToList();}
        /// <summary>
        /// Matches the label by ordinal equality; Open ensures labels are unique.
        /// </summary>
        internal HyundaiCatalogueInfo Catalogue(string label){Guard();HyundaiCatalogueInfo c=catalogues.FirstOrDefault(x=>x.Label==label);return c==null?null:c.Copy();}
        /// <summary>
        /// Returns 0 when no label matches, which Assemblies, GroupParts and CatalogueParts treat
        /// as no catalogue.
        /// </summary>
        internal int CatalogueId(string label){Guard();HyundaiCatalogueInfo c=catalogues.FirstOrDefault(x=>x.Label==label);return c==null?0:c.Id;}
        internal List<string> MachineTypes(){Guard();return catalogues.Select(c=>c.MachineType).Distinct(StringComparer.Ordinal).ToList();}
        /// <summary>
        /// An empty type or the brand name itself returns every label.
        /// </summary>
        internal List<string> CatalogueLabels(string type){Guard();return catalogues.Where(c=>String.IsNullOrWhiteSpace(type)||Selected(type)||c.MachineType==type).Select(c=>c.Label).ToList();}
        /// <summary>
        /// Ordered by id; reading 10001 rows detects more than 10000 groups, which throws instead
        /// of truncating.
        /// </summary>
        internal List<HyundaiAssemblyInfo> Assemblies(int catalogueId){Guard();if(database==null||catalogueId<=0)return new List<HyundaiAssemblyInfo>();var rows=database.Query("SELECT id,catalogue_id,system,group_number,title,first_row,row_count,assembly_key,state,reason,source_system_code FROM assemblies WHERE catalogue_id=? ORDER BY id LIMIT 10001",catalogueId);if(rows.Count>10000)throw new InvalidDataException(HyundaiText.T("tooManyGroups"));Guard();return rows.Select(r=>new HyundaiAssemblyInfo{Id=Int(r[0]),CatalogueId=Int(r[1]),System=r[2],GroupNumber=r[3],Title=r[4],FirstRow=Long(r[5]),RowCount=Int(r[6]),AssemblyKey=r[7],State=r[8],Reason=r[9],SourceSystemCode=r[10]}).ToList();}
        internal List<string> Groups(string label){Guard();return Assemblies(CatalogueId(label)).Select(a=>a.Label).ToList();}
        /// <summary>
        /// Takes the first assembly, by id, whose key or label equals the argument, and returns its
        /// assembly key; null when none matches.
        /// </summary>
        internal string GroupKey(int catalogueId,string label){Guard();var a=Assemblies(catalogueId).FirstOrDefault(x=>x.AssemblyKey==label || x.Label==label);return a==null?null:a.AssemblyKey;}
        /// <summary>
        /// Number falls back to the raw printed number when no linked part supplies a display
        /// number; an empty part id becomes null.
        /// </summary>
        private static HyundaiBookRow Row(string[] r){return new HyundaiBookRow{RowId=Long(r[0]),AssemblyId=Int(r[1]),Position=r[3],PositionKind=Int(r[4]),Quantity=r[5],RowName=r[6],Comment=r[7],RawNumber=r[8],Flags=Int(r[9]),ObservationId=r[10],RowType=r[11],SourceFile=r[12],SourceTableIndex=Int(r[13]),SourceRowIndex=Int(r[14]),PositionRaw=r[15],QtyRaw=r[16],DescriptionRaw=r[17],AnnotationRaw=r[18],PartNumberFlag=r[19],SerialApplicabilityRaw=r[20],NoteText=r[21],PartId=r[22]==""?null:r[22],Number=r[23]==""?r[8]:r[23],Description=r[24],AssemblyKey=r[25],GroupNumber=r[26],GroupTitle=r[27],MachineType=r[28],Model=r[29],CatalogueCode=r[30],CatalogueLabel=r[31],CatalogueId=Int(r[32])};}
        internal List<HyundaiBookRow> GroupRows(int catalogueId,string key,int offset,int limit){
            Guard();Page(offset,limit,GroupRowsLimit);if(database==null||key==null)return new List<HyundaiBookRow>();
            // Only fetched assemblies are read, ordered by row id, so offset and limit give stable
            // pages.
            List<HyundaiBookRow> rows=database.Query("SELECT r.id,r.assembly_id,r.pid,r.position,r.position_kind,r.quantity,r.name,r.comment,r.raw_number,r.flags,r.observation_id,r.row_type,r.source_file,r.source_table_index,r.source_row_index,r.position_raw,r.qty_raw,r.description_raw,r.annotation_raw,r.part_number_flag,r.serial_applicability_raw,r.note_text,p.id,p.display_number,p.description,a.assembly_key,a.group_number,a.title,c.machine_type,c.model_display,c.catalogue_code,c.label,c.id FROM book_rows r JOIN assemblies a ON a.id=r.assembly_id JOIN catalogues c ON c.id=a.catalogue_id LEFT JOIN parts p ON p.pid=r.pid WHERE a.catalogue_id=? AND a.assembly_key=? AND a.state='fetched' ORDER BY r.id LIMIT ? OFFSET ?",catalogueId,key,limit,offset).Select(Row).ToList();
            Guard();return rows;
        }
        /// <summary>
        /// Sums row_count across matching assemblies; failed ones add 0 because Open rejects failed
        /// assemblies with rows.
        /// </summary>
        internal int GroupRowCount(int catalogueId,string key){Guard();return database==null?0:Int(database.Scalar("SELECT coalesce(sum(row_count),0) FROM assemblies WHERE catalogue_id=? AND assembly_key=?",catalogueId,key));}
        internal List<HyundaiBookRow> WhereUsed(string id,int offset,int limit){
            Guard();Page(offset,limit,WhereUsedPage);if(database==null||String.IsNullOrEmpty(id))return new List<HyundaiBookRow>();
            // The inner join on parts limits this to rows linked to the part with this id.
            List<HyundaiBookRow> rows=database.Query("SELECT r.id,r.assembly_id,r.pid,r.position,r.position_kind,r.quantity,r.name,r.comment,r.raw_number,r.flags,r.observation_id,r.row_type,r.source_file,r.source_table_index,r.source_row_index,r.position_raw,r.qty_raw,r.description_raw,r.annotation_raw,r.part_number_flag,r.serial_applicability_raw,r.note_text,p.id,p.display_number,p.description,a.assembly_key,a.group_number,a.title,c.machine_type,c.model_display,c.catalogue_code,c.label,c.id FROM book_rows r JOIN assemblies a ON a.id=r.assembly_id JOIN catalogues c ON c.id=a.catalogue_id JOIN parts p ON p.pid=r.pid WHERE p.id=? ORDER BY r.id LIMIT ? OFFSET ?",id,limit,offset).Select(Row).ToList();
            Guard();return rows;
        }
        /// <summary>
        /// Finds rows whose comments cite the part's normalized number; an unknown id makes the
        /// subquery NULL, and an equality with NULL matches no rows. The limit is at most 50.
        /// </summary>
        internal List<HyundaiBookRow> CommentMentions(string id,int limit){Guard();Limit(limit,50);if(database==null)return new List<HyundaiBookRow>();return database.Query("SELECT r.id,r.assembly_id,r.pid,r.position,r.position_kind,r.quantity,r.name,r.comment,r.raw_number,r.flags,r.observation_id,r.row_type,r.source_file,r.source_table_index,r.source_row_index,r.position_raw,r.qty_raw,r.description_raw,r.annotation_raw,r.part_number_flag,r.serial_applicability_raw,r.note_text,p.id,p.display_number,p.description,a.assembly_key,a.group_number,a.title,c.machine_type,c.model_display,c.catalogue_code,c.label,c.id FROM comment_numbers n JOIN book_rows r ON r.id=n.row_id JOIN assemblies a ON a.id=r.assembly_id JOIN catalogues c ON c.id=a.catalogue_id LEFT JOIN parts p ON p.pid=r.pid WHERE n.norm_key=(SELECT norm_key FROM parts WHERE id=?) ORDER BY r.id LIMIT ?",id,limit).Select(Row).ToList();}
        /// <summary>
        /// Resolves the label to a catalogue id and the group to an assembly key, then lists parts
        /// appearing in that group's book rows, listed only unless candidates is true.
        /// </summary>
        internal List<CatalogPart> GroupParts(string label,string group,bool candidates,int limit){Guard();Limit(limit,SearchLimit);int c=CatalogueId(label);string key=GroupKey(c,group);if(database==null||key==null)return new List<CatalogPart>();return Parts("SELECT p.pid,p.id,p.number_key,p.norm_key,p.display_number,p.description,p.context_title,p.flags,p.status,p.row_count,p.catalogue_count,p.model_count FROM parts p WHERE "+(candidates?"1=1":"p.status='listed'")+" AND EXISTS(SELECT 1 FROM book_rows r JOIN assemblies a ON a.id=r.assembly_id WHERE r.pid=p.pid AND a.catalogue_id=? AND a.assembly_key=?) ORDER BY p.pid LIMIT ?",c,key,limit);}
        /// <summary>
        /// Runs an empty search restricted to the catalogue, which returns all its qualifying parts
        /// ordered by pid.
        /// </summary>
        internal List<CatalogPart> CatalogueParts(string label,bool candidates,int limit){Guard();Limit(limit,SearchLimit);int c=CatalogueId(label);return c!=0?SearchFiltered("",null,c,candidates,limit):new List<CatalogPart>();}
        /// <summary>
        /// Safe to call twice, since each handle is nulled after disposal; afterwards Available is
        /// false and Count is 0.
        /// </summary>
        public void Dispose(){if(database!=null){database.Dispose();database=null;}if(packLock!=null){packLock.Dispose();packLock=null;}metadata.Clear();catalogues.Clear();coverage.Clear();}
    }
}
