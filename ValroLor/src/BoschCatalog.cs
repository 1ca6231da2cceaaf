/*
 * Provides a read-only catalogue of Bosch parts backed by a SQLite pack on disk. Load picks a
 * generation directory named in current.txt and checks the manifest, file header, metadata, tables
 * and column shapes before keeping the open database. On expected failures it returns an instance
 * with no database and an UnavailableReason instead of throwing. Lookups build parts through Rows
 * and attach evidence to them. Search runs a cascade of match stages, and Manufacturers caches a
 * brand list under a lock that Dispose also takes. Guard is called on entry and again before most
 * results are returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor
{
    public sealed class BoschCatalog : UnifiedPartCatalog, IDisposable
    {
        /// <summary>
        /// Largest page EvidencePage accepts, and the number of evidence rows Get loads before
        /// adding a paging note.
        /// </summary>
        internal const int EvidenceLimit = 64;
        /// <summary>
        /// Original reads indexes 0 to 3 of these columns and Rows reads index 5, so the order must
        /// stay in step with both.
        /// </summary>
        private const string PartColumns = "p.id,p.number_key,p.display_number,p.description,p.status,p.preferred_evidence_id";
        /// <summary>
        /// When non-null, DefaultDirectory returns this instead of the data\bosch folder under the
        /// application base.
        /// </summary>
        internal static string OverrideDirectory;
        /// <summary>
        /// Null when Load failed or after Dispose; most queries then return empty results instead
        /// of touching SQLite.
        /// </summary>
        private FairSqliteDb database;
        /// <summary>
        /// Filled once by Open from the meta table; Open throws on duplicate keys.
        /// </summary>
        private readonly Dictionary<string, string> metadata = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Lazily built by Manufacturers under manufacturerGate; Dispose resets it to null.
        /// </summary>
        private List<string> manufacturerNames;
        private readonly object manufacturerGate = new object();
        /// <summary>
        /// Set by Load only when opening failed with one of the expected exception types.
        /// </summary>
        internal string UnavailableReason = "";
        internal string Generation = "";

        /// <summary>
        /// Instances are only created through Load.
        /// </summary>
        private BoschCatalog() : base(new CatalogProjection()) { }

        private static void Guard() { CatalogueCacheSources.Guard(); }

        /// <summary>
        /// Accepts 1 through maximum inclusive, so Limit(0, 64) and Limit(65, 64) both throw.
        /// </summary>
        private static void Limit(int limit, int maximum)
        {
            if (limit < 1 || limit > maximum) throw new ArgumentOutOfRangeException("limit");
        }

        /// <summary>
        /// Null and surrounding whitespace are tolerated; only a case-insensitive "BOSCH" returns
        /// true.
        /// </summary>
        internal static bool Selected(string brand) { return String.Equals((brand ?? "").Trim(), "BOSCH", StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Returns a ten-character uppercase key with an optional hyphen suffix, or null. Only the
        /// exact 1-3-3-3 spaced form has its spaces removed, so "0 986 424 123" becomes
        /// "0986424123", while "0986 424123" yields null. The main part must contain a digit and
        /// must not be all zeros.
        /// </summary>
        internal static string NumberKey(string value)
        {
            if (value == null || value.Length > 100 || value.Any(Char.IsControl)) return null;
            string key = value.ToUpperInvariant();
            if (Regex.IsMatch(key, @"^[A-Z0-9] [A-Z0-9]{3} [A-Z0-9]{3} [A-Z0-9]{3}(?:-[A-Z0-9]+)?$")) key = key.Replace(" ", "");
            if (Regex.IsMatch(key, @"^[A-Z0-9]{10}(?:-[A-Z0-9]+)?$") && key.Split('-')[0].Any(c => c >= '0' && c <= '9') && key.Split('-')[0] != "0000000000") return key;
            return null;
        }

        /// <summary>
        /// Returns the number key only when the part is a validated Bosch part whose display
        /// number, NumberKey and Id all agree. An ArgumentException from brand canonicalization
        /// counts as not Bosch.
        /// </summary>
        internal static string CanonicalStockKey(CatalogPart part)
        {
            if (part == null || part.UnvalidatedNumber) return null;
            try { if (BrandCatalogRules.CanonicalBrand(part.Brand) != "BOSCH") return null; } catch (ArgumentException) { return null; }
            string key = NumberKey(part.DisplayNumber);
            if (key == null || part.NumberKey != key || part.Id != BrandCatalogRules.IdFor("BOSCH", key)) return null;
            return key;
        }

        internal static bool MatchesStock(ImsItem item, string key)
        {
            // The item's number must canonicalize to exactly the given key before its brand is
            // checked.
            if (item == null || key == null || NumberKey(item.Number) != key) return false;
            try { return BrandCatalogRules.CanonicalBrand(item.Brand) == "BOSCH"; } catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Splits on anything that is not a letter or digit, uppercases first and keeps the first
        /// occurrence of each token, so "v-belt v 6pk" gives V, BELT, 6PK.
        /// </summary>
        internal static string[] Tokens(string value)
        {
            return Regex.Matches((value ?? "").ToUpperInvariant(), @"[\p{L}\p{N}]+").Cast<Match>().Select(m => m.Value).Distinct(StringComparer.Ordinal).ToArray();
        }

        internal static string DefaultDirectory
        {
            get { return OverrideDirectory ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "bosch"); }
        }

        internal bool Available { get { Guard(); return database != null; } }
        internal int PairCount { get { Guard(); return MetaInt("checked_pairs"); } }
        internal string Metadata(string key) { Guard(); string v; return metadata.TryGetValue(key, out v) ? v : ""; }
        /// <summary>
        /// Yields 0 when no database is open, the key is missing, or the value is not plain digits;
        /// NumberStyles.None rejects signs and whitespace.
        /// </summary>
        private int MetaInt(string key)
        {
            string value;
            int n;
            return database != null && metadata.TryGetValue(key, out value) && Int32.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        /// <summary>
        /// Walks from the full path up to the root and throws if any existing component is a
        /// reparse point. The loop ends when GetDirectoryName returns null at the root.
        /// </summary>
        private static void NoLinks(string path)
        {
            for (string full = Path.GetFullPath(path); !String.IsNullOrEmpty(full); full = Path.GetDirectoryName(full))
                if ((File.Exists(full) || Directory.Exists(full)) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Catalogue paths cannot use links.");
        }

        /// <summary>
        /// Listed exception types leave a disposed, unavailable instance with a translated reason.
        /// Any other exception disposes the instance and is rethrown.
        /// </summary>
        internal static BoschCatalog Load(string root)
        {
            Guard();
            BoschText.T("notice");
            BoschCatalog loaded = new BoschCatalog();
            try { loaded.Open(root); Guard(); }
            catch (Exception ex) { loaded.Dispose(); if (!(ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is FormatException || ex is InvalidOperationException || ex is SecurityException)) throw; loaded.UnavailableReason = BoschText.T("unavailable"); }
            Guard();
            return loaded;
        }

        /// <summary>
        /// Validates the pack in order: pointer file, generation name, directory containment,
        /// manifest, absence of journal files, SQLite header, schema version, metadata and table
        /// shapes. Generation is assigned only after every check passes.
        /// </summary>
        private void Open(string root)
        {
            root = Path.GetFullPath(root); NoLinks(root);
            string currentFile = Path.Combine(root, "current.txt");
            // The pointer file is capped at 256 bytes before it is read.
            if (!File.Exists(currentFile) || new FileInfo(currentFile).Length > 256) throw new InvalidDataException("No complete Bosch catalogue generation.");
            NoLinks(currentFile);
            string generation = File.ReadAllText(currentFile, Encoding.UTF8).Trim();
            // Generation must be eight digits, a hyphen and twelve lowercase hex characters.
            if (!Regex.IsMatch(generation, "^[0-9]{8}-[a-f0-9]{12}$")) throw new InvalidDataException("Invalid catalogue generation.");
            string directory = Path.GetFullPath(Path.Combine(root, generation));
            // Appending the separator keeps a sibling such as "root2" from passing as a child of
            // "root".
            if (!directory.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid catalogue directory.");
            NoLinks(directory);
            string manifestPath = Path.Combine(directory, "manifest.json"); string file = Path.Combine(directory, "bosch.sqlite"); NoLinks(manifestPath); NoLinks(file);
            // The manifest is capped at 1 MiB, and both files must exist.
            if (!File.Exists(manifestPath) || new FileInfo(manifestPath).Length > 1048576 || !File.Exists(file)) throw new InvalidDataException("Incomplete catalogue.");
            Dictionary<string, object> manifest = SupplierDeskJson.Decode(File.ReadAllText(manifestPath, Encoding.UTF8));
            long packBytes;
            // The manifest must name schema 1 and this generation, and its pack_bytes must equal
            // the database file size. Only the format of pack_sha256 is checked here.
            if (SupplierDeskJson.Text(manifest, "schema_version") != "1" || SupplierDeskJson.Text(manifest, "generation") != generation || !Int64.TryParse(SupplierDeskJson.Text(manifest, "pack_bytes"), NumberStyles.None, CultureInfo.InvariantCulture, out packBytes) || packBytes != new FileInfo(file).Length || !Regex.IsMatch(SupplierDeskJson.Text(manifest, "pack_sha256"), "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("Catalogue manifest mismatch.");
            // A -wal, -journal or -shm sidecar next to the pack causes the load to be rejected.
            if (new[] { "-wal", "-journal", "-shm" }.Any(s => File.Exists(file + s))) throw new InvalidDataException("Catalogue has incomplete writes.");
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The first 16 bytes must be the standard SQLite header text ending in a NUL.
                byte[] head = new byte[16]; if (stream.Read(head, 0, 16) != 16 || Encoding.ASCII.GetString(head) != "SQLite format 3\0") throw new InvalidDataException("Invalid catalogue header.");
            }
            database = new FairSqliteDb(file, true);
            // A negative cache_size is in KiB, so -32768 gives a 32 MiB page cache; mmap_size=0
            // turns off memory-mapped reads.
            database.Execute("PRAGMA cache_size=-32768"); database.Execute("PRAGMA mmap_size=0");
            if (database.Scalar("PRAGMA user_version") != "1") throw new InvalidDataException("Unsupported catalogue schema.");
            // At most 100 metadata rows are read, and a repeated key throws rather than
            // overwriting.
            database.Query("SELECT key,value FROM meta LIMIT 100").ForEach(r => { if (metadata.ContainsKey(r[0])) throw new InvalidDataException("Duplicate catalogue metadata."); metadata.Add(r[0], r[1]); });
            // Each of these nine keys must exist and equal the manifest's text for the same key.
            foreach (string key in new[] { "schema_version", "generation", "source_db_sha256", "checked_parts", "checked_pairs", "relation_rows", "evidence_rows", "nsn_rows", "brand" })
                if (!metadata.ContainsKey(key) || metadata[key] != SupplierDeskJson.Text(manifest, key)) throw new InvalidDataException("Catalogue metadata mismatch.");
            if (metadata["brand"] != "BOSCH" || metadata["nsn_rows"] != "0" || metadata["schema_version"] != "1" || metadata["generation"] != generation || !Regex.IsMatch(metadata["source_db_sha256"], "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("Invalid catalogue provenance.");
            // Every count must parse as a non-negative Int32 so MetaInt can rely on it later.
            foreach (string key in new[] { "checked_parts", "checked_pairs", "relation_rows", "evidence_rows", "nsn_rows" })
            {
                int count; if (!Int32.TryParse(metadata[key], NumberStyles.None, CultureInfo.InvariantCulture, out count) || count < 0) throw new InvalidDataException("Invalid catalogue counts.");
            }
            foreach (string table in new[] { "parts", "supplier_refs", "sources", "evidence", "relations", "relation_evidence", "nsn_metadata", "search_tokens", "lookup_aliases" })
                if (database.Scalar("SELECT name FROM sqlite_master WHERE type='table' AND name=?", table) != table) throw new InvalidDataException("Missing catalogue table.");
            // These LIMIT 0 queries read no rows, so any error the database layer raises for a
            // missing column surfaces during Load instead of on first use.
            database.Query("SELECT " + PartColumns + " FROM parts p LIMIT 0");
            database.Query("SELECT e.id,e.cat_id,e.source_id,e.location,e.native_number,e.description,e.assertion_kind,e.qualification,e.rights,e.manufacturer_verified,e.note,e.assertion_sha256,s.source_id,s.url,s.title,s.publisher,s.edition,s.rights,s.artifact_sha256 FROM evidence e JOIN sources s ON s.id=e.source_id LIMIT 0");
            database.Query("SELECT id,brand,number_key,display_number,description FROM supplier_refs LIMIT 0");
            database.Query("SELECT r.id,r.cat_id,r.supplier_id,r.kind,r.qualification,re.evidence_id FROM relations r JOIN relation_evidence re ON re.relation_id=r.id LIMIT 0");
            database.Query("SELECT token,cat_id FROM search_tokens LIMIT 0");
            database.Query("SELECT evidence_id,nsn,niin,rncc,rnvc,source_status FROM nsn_metadata LIMIT 0");
            database.Query("SELECT alias_key,part_id,evidence_id,kind FROM lookup_aliases LIMIT 0");
            Generation = generation;
        }

        /// <summary>
        /// Taken from the checked_parts metadata; it is 0 when unavailable.
        /// </summary>
        public override int Count { get { Guard(); return MetaInt("checked_parts"); } }
        public override List<string> Brands { get { Guard(); return new List<string>(new[] { "BOSCH" }); } }

        /// <summary>
        /// Throws unless number_key is already canonical, the id is the one IdFor derives from it
        /// and the display number canonicalizes to the same key. Status is always "listed".
        /// </summary>
        private CatalogPart Original(string[] row)
        {
            string key = NumberKey(row[1]);
            if (key != row[1] || BrandCatalogRules.IdFor("BOSCH", key) != row[0] || NumberKey(row[2]) != key) throw new InvalidDataException(BoschText.T("unavailable"));
            return new CatalogPart { Id = row[0], Brand = "BOSCH", NumberKey = key, DisplayNumber = row[2], Name = row[3], Status = "listed" };
        }

        /// <summary>
        /// Maps every row through Original, then fetches all distinct non-empty preferred evidence
        /// ids in one IN query. Each evidence row is attached to the part whose id equals its
        /// cat_id. When an id appears twice in the results, only the first instance receives
        /// evidence.
        /// </summary>
        private List<CatalogPart> Rows(string sql, params object[] args)
        {
            Guard();
            List<string[]> raw = database.Query(sql, args);
            List<CatalogPart> parts = raw.Select(Original).ToList();
            string[] ids = raw.Where(r => r[5] != "").Select(r => r[5]).Distinct(StringComparer.Ordinal).ToArray();
            if (ids.Length > 0)
            {
                Dictionary<string, CatalogPart> by = parts.GroupBy(p => p.Id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
                string custom = String.Join(",", ids.Select(_ => "?").ToArray());
                // The query returns cat_id plus 18 columns. Skip(1) drops cat_id so the rest line
                // up with EvidencePage's order, with the five NSN columns left blank.
                foreach (string[] e in database.Query("SELECT e.cat_id,s.source_id,s.title,s.publisher,s.url,e.location,s.edition,e.assertion_kind,e.qualification,e.rights,e.note,e.native_number,e.description,e.manufacturer_verified,'','','','','' FROM evidence e JOIN sources s ON s.id=e.source_id WHERE e.id IN(" + custom + ")", ids.Cast<object>().ToArray())) { CatalogPart part; if (by.TryGetValue(e[0], out part)) part.Evidence.Add(Evidence(e.Skip(1).ToArray())); }
            }
            Guard();
            return parts;
        }

        internal bool IsOriginal(string id) { Guard(); return database != null && !String.IsNullOrEmpty(id) && database.Scalar("SELECT id FROM parts WHERE id=?", id) == id; }
        internal bool IsSupplier(string id) { Guard(); return database != null && !String.IsNullOrEmpty(id) && database.Scalar("SELECT id FROM supplier_refs WHERE id=?", id) == id; }

        /// <summary>
        /// Original parts are tried first, then supplier references. For an original part, the
        /// evidence from Rows is replaced by the first page of up to 64 rows. If more exist, a note
        /// entry is added; with 70 rows the note receives 64 and 70. Supplier parts come back
        /// without evidence or key validation.
        /// </summary>
        public override CatalogPart Get(string id)
        {
            Guard();
            if (database == null || String.IsNullOrEmpty(id)) return null;
            List<CatalogPart> rows = Rows("SELECT " + PartColumns + " FROM parts p WHERE p.id=? LIMIT 1", id);
            CatalogPart part = rows.FirstOrDefault();
            if (part != null) { part.Evidence = EvidencePage(id, 0, EvidenceLimit); int count = EvidenceCount(id); if (count > part.Evidence.Count) part.Evidence.Add(new CatalogEvidence { SourceId = "bosch-evidence-page", Title = BoschText.T("sources"), Note = String.Format(CultureInfo.CurrentCulture, BoschText.T("paged"), part.Evidence.Count, count), Candidate = false }); Guard(); return part; }
            List<string[]> rows2 = database.Query("SELECT id,brand,number_key,display_number,description FROM supplier_refs WHERE id=? LIMIT 1", id);
            if (rows2.Count == 0) return null;
            string[] r = rows2[0]; part = new CatalogPart { Id = r[0], Brand = r[1], NumberKey = r[2], DisplayNumber = r[3], Name = r[4], Status = "listed" }; Guard(); return part;
        }

        internal int EvidenceCount(string id)
        {
            Guard();
            int count;
            // Returns 0 when there is no database or the count does not parse.
            return database == null ? 0 : Int32.TryParse(database.Scalar("SELECT count(*) FROM evidence WHERE cat_id=?", id), out count) ? count : 0;
        }

        internal List<CatalogEvidence> EvidencePage(string id, int offset, int limit)
        {
            // Offsets above 2,000,000 and limits outside 1 to 64 throw before any query runs.
            Guard(); Limit(limit, EvidenceLimit);
            if (offset < 0 || offset > 2000000) throw new ArgumentOutOfRangeException("offset");
            if (database == null) return new List<CatalogEvidence>();
            // Ordering by e.id keeps consecutive pages from overlapping, and the LEFT JOIN keeps
            // evidence rows that have no NSN metadata.
            List<string[]> rows = database.Query("SELECT s.source_id,s.title,s.publisher,s.url,e.location,s.edition,e.assertion_kind,e.qualification,e.rights,e.note,e.native_number,e.description,e.manufacturer_verified,n.nsn,n.niin,n.rncc,n.rnvc,n.source_status FROM evidence e JOIN sources s ON s.id=e.source_id LEFT JOIN nsn_metadata n ON n.evidence_id=e.id WHERE e.cat_id=? ORDER BY e.id LIMIT ? OFFSET ?", id, limit, offset);
            List<CatalogEvidence> result = rows.Select(Evidence).ToList();
            Guard(); return result;
        }

        /// <summary>
        /// Expects the 18-column layout from EvidencePage. Indexes 6 to 11 go into the note, and
        /// indexes 13 to 17 add an NSN line only when the NSN or NIIN is non-empty.
        /// </summary>
        private static CatalogEvidence Evidence(string[] r)
        {
            string note = BoschText.T("assertion") + ": " + r[6] + "\r\n" + BoschText.T("qualification") + ": " + r[7] + "\r\n" + BoschText.T("rights") + ": " + r[8] + "\r\n" + BoschText.T("nativeNumber") + ": " + r[10] + "\r\n" + r[11] + "\r\n" + r[9];
            if (r[13] != "" || r[14] != "") note += "\r\n" + BoschText.T("nsn") + ": " + r[13] + " · NIIN " + r[14] + " · RNCC " + r[15] + " · RNVC " + r[16] + " · " + r[17];
            return new CatalogEvidence { SourceId = r[0], Title = r[1], Publisher = r[2], Url = r[3], Page = r[4], Edition = r[5], Note = note, Candidate = false };
        }

        /// <summary>
        /// Returns the full key when the query is a valid number. Otherwise the uppercased query is
        /// used as a prefix if it has 1 to 10 letters or digits with an optional hyphen part, so
        /// "0986" stays "0986" and "0 986" gives null.
        /// </summary>
        private static string Prefix(string query)
        {
            string key = NumberKey(query);
            if (key != null) return key;
            key = query.ToUpperInvariant();
            if (!Regex.IsMatch(key, @"^[A-Z0-9]{1,10}(?:-[A-Z0-9]{0,20})?$")) return null;
            return key;
        }

        public override List<CatalogPart> Search(string query, string brand, bool includeCandidates, int limit)
        {
            return SearchWithManufacturers(query, brand, includeCandidates, limit, null);
        }

        /// <summary>
        /// Results come from stages in a fixed order: exact number, aliases, supplier
        /// cross-references, number prefix and then word tokens. Earlier stages fill the limit
        /// first.
        /// </summary>
        internal List<CatalogPart> SearchWithManufacturers(string query, string brand, bool includeCandidates, int limit, IEnumerable<string> manufacturers)
        {
            Guard(); Limit(limit, 500);
            query = query ?? "";
            // Length and control characters are checked before trimming; a longer query throws
            // even if it is only padding.
            if (query.Length > 512 || query.Any(Char.IsControl)) throw new ArgumentException(BoschText.T("invalidQuery"));
            if (database == null || (!String.IsNullOrWhiteSpace(brand) && !Selected(brand))) return new List<CatalogPart>();
            query = query.Trim();
            // Take(501) is enough to detect more than 500 distinct brands without enumerating the
            // rest. CanonicalBrand exceptions propagate to the caller.
            string[] requested = manufacturers == null ? null : manufacturers.Select(BrandCatalogRules.CanonicalBrand).Distinct(StringComparer.Ordinal).Take(501).ToArray();
            if (requested != null && requested.Length > 500) throw new ArgumentOutOfRangeException("manufacturers");
            // Every part here is Bosch, so asking for BOSCH removes the filter altogether.
            if (requested != null && Array.IndexOf(requested, "BOSCH") >= 0) requested = null;
            if (requested != null && requested.Length == 0) return new List<CatalogPart>();
            // Restricts parts to those cross-referenced from a supplier reference of a requested
            // brand.
            string supplierSet = requested == null ? "" : " AND p.id IN(SELECT fr.cat_id FROM relations fr JOIN supplier_refs fs ON fs.id=fr.supplier_id WHERE fr.kind='source_cross_reference' AND fs.brand IN(" + String.Join(",", requested.Select(_ => "?").ToArray()) + "))";
            object[] requestedArguments = requested == null ? new object[0] : requested.Cast<object>().ToArray();
            // Parameters are ordered as the stage's own values, then the brand values, then the
            // LIMIT cap, which matches placeholder order because supplierSet sits between the
            // stage predicate and LIMIT. For example, the exact stage gets the key, then each
            // brand, then 1.
            Func<IEnumerable<object>, int, object[]> arguments = (head, cap) => head.Concat(requestedArguments).Concat(new object[] { cap }).ToArray();
            if (query == "") return Rows("SELECT " + PartColumns + " FROM parts p WHERE 1=1" + supplierSet + " ORDER BY p.number_key LIMIT ?", arguments(new object[0], limit));
            List<CatalogPart> result = new List<CatalogPart>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // Skips ids already added and stops adding once limit is reached.
            Action<IEnumerable<CatalogPart>> add = rows => { foreach (CatalogPart p in rows) if (result.Count < limit && seen.Add(p.Id)) result.Add(p); };
            string exact = NumberKey(query);
            if (exact != null) add(Rows("SELECT " + PartColumns + " FROM parts p WHERE p.number_key=?" + supplierSet + " LIMIT ?", arguments(new object[] { exact }, 1)));
            // Alias and supplier stages match the whole trimmed query, uppercased.
            if (result.Count < limit) add(Rows("SELECT " + PartColumns + " FROM lookup_aliases a JOIN parts p ON p.id=a.part_id WHERE a.alias_key=?" + supplierSet + " ORDER BY p.number_key LIMIT ?", arguments(new object[] { query.ToUpperInvariant() }, limit)));
            if (result.Count < limit) add(Rows("SELECT DISTINCT " + PartColumns + " FROM supplier_refs s JOIN relations r ON r.supplier_id=s.id JOIN parts p ON p.id=r.cat_id WHERE (s.number_key=? OR s.display_number=?) AND r.kind='source_cross_reference'" + supplierSet + " ORDER BY p.number_key LIMIT ?", arguments(new object[] { query.ToUpperInvariant(), query.ToUpperInvariant() }, limit)));
            // The range from key up to key followed by U+FFFF covers every number_key starting
            // with key; "0986" matches "0986424123" but not "0987".
            string key = Prefix(query); if (key != null && result.Count < limit) add(Rows("SELECT " + PartColumns + " FROM parts p WHERE p.number_key>=? AND p.number_key<?" + supplierSet + " ORDER BY p.number_key LIMIT ?", arguments(new object[] { key, key + "\uffff" }, limit)));
            // Longest tokens come first, with ties ordered ordinally, so t0 uses the longest
            // token.
            string[] tokens = Tokens(query).OrderByDescending(t => t.Length).ThenBy(t => t, StringComparer.Ordinal).ToArray();
            // More than 16 tokens throws, even after earlier stages have already queried.
            if (tokens.Length > 16) throw new ArgumentException(BoschText.T("invalidQuery"));
            if (tokens.Length > 0 && result.Count < limit)
            {
                List<object> args = new List<object> { tokens[0] };
                StringBuilder sql = new StringBuilder("SELECT " + PartColumns + " FROM search_tokens t0 JOIN parts p ON p.id=t0.cat_id WHERE t0.token=?");
                // Each extra token adds an EXISTS clause on the same cat_id, so a part must carry
                // every token.
                for (int i = 1; i < tokens.Length; i++) { sql.Append(" AND EXISTS(SELECT 1 FROM search_tokens t").Append(i).Append(" WHERE t").Append(i).Append(".token=? AND t").Append(i).Append(".cat_id=t0.cat_id)"); args.Add(tokens[i]); }
                sql.Append(supplierSet).Append(" ORDER BY t0.cat_id LIMIT ?"); add(Rows(sql.ToString(), arguments(args, limit)));
            }
            Guard(); return result;
        }

        public override List<CatalogRelation> Relations(string id)
        {
            Guard(); List<CatalogRelation> result = new List<CatalogRelation>();
            if (database == null || String.IsNullOrEmpty(id)) return result;
            // Returns at most 500 cross-references on either side of the id, each carrying its
            // lowest-id evidence. Relations with no evidence are dropped.
            foreach (string[] relation in database.Query("SELECT id,cat_id,supplier_id,kind,qualification FROM relations WHERE (cat_id=? OR supplier_id=?) AND kind='source_cross_reference' ORDER BY id LIMIT 500", id, id))
            {
                List<string[]> ev = database.Query("SELECT s.source_id,s.title,s.publisher,s.url,e.location,s.edition,e.assertion_kind,e.qualification,e.rights,e.note,e.native_number,e.description,e.manufacturer_verified,'','','','','' FROM relation_evidence re JOIN evidence e ON e.id=re.evidence_id JOIN sources s ON s.id=e.source_id WHERE re.relation_id=? ORDER BY e.id LIMIT 1", Int64.Parse(relation[0], CultureInfo.InvariantCulture));
                if (ev.Count != 0) result.Add(new CatalogRelation { FromId = relation[1], ToId = relation[2], Kind = "source_cross_reference", Evidence = Evidence(ev[0]) });
            }
            Guard(); return result;
        }

        /// <summary>
        /// Puts BOSCH first, followed by up to 500 brands of cross-referenced supplier references
        /// in code-point order. When a 501st brand arrives, the largest is removed, so the smallest
        /// 500 remain. The list is cached until Dispose, and callers get a copy. Without a
        /// database, only BOSCH is returned and nothing is cached.
        /// </summary>
        internal List<string> Manufacturers()
        {
            Guard();
            lock (manufacturerGate)
            {
                if (database == null) return new List<string>(new[] { "BOSCH" });
                if (manufacturerNames == null)
                {
                    List<string> values = new List<string>(new[] { "BOSCH" });
                    HashSet<string> referenced = new HashSet<string>(StringComparer.Ordinal);
                    database.Visit("SELECT supplier_id FROM relations WHERE kind='source_cross_reference'", r => referenced.Add(r[0]));
                    SortedSet<string> brands = new SortedSet<string>(SqliteBrandOrder.Instance);
                    database.Visit("SELECT id,brand FROM supplier_refs NOT INDEXED", r => { if (referenced.Contains(r[0])) { brands.Add(r[1]); if (brands.Count > 500) brands.Remove(brands.Max); } });
                    values.AddRange(brands);
                    manufacturerNames = values.Distinct(StringComparer.Ordinal).ToList();
                }
                Guard();
                return new List<string>(manufacturerNames);
            }
        }

        /// <summary>
        /// Orders by Unicode code point, combining surrogate pairs, which matches the byte order of
        /// UTF-8 text. A plain ordinal UTF-16 comparison would place characters from U+E000 to
        /// U+FFFF after supplementary ones.
        /// </summary>
        private sealed class SqliteBrandOrder : IComparer<string>
        {
            internal static readonly SqliteBrandOrder Instance = new SqliteBrandOrder();
            /// <summary>
            /// Advances index by two for a valid surrogate pair and by one otherwise; a lone
            /// surrogate is returned as its own value.
            /// </summary>
            private static int Next(string value, ref int index)
            {
                char current = value[index++];
                if (Char.IsHighSurrogate(current) && index < value.Length && Char.IsLowSurrogate(value[index])) return Char.ConvertToUtf32(current, value[index++]);
                return current;
            }
            public int Compare(string left, string right)
            {
                int leftIndex = 0;
                int rightIndex = 0;
                while (leftIndex < left.Length && rightIndex < right.Length)
                {
                    int comparison = Next(left, ref leftIndex).CompareTo(Next(right, ref rightIndex));
                    if (comparison != 0) return comparison;
                }
                // Once one side runs out, the side with fewer characters left sorts first, so "AB"
                // comes before "ABC".
                return (left.Length - leftIndex).CompareTo(right.Length - rightIndex);
            }
        }

        /// <summary>
        /// An original id returns itself through Get, including its evidence page. Any other id
        /// returns up to 500 originals cross-referenced from that supplier reference.
        /// </summary>
        internal List<CatalogPart> Anchors(string id)
        {
            Guard();
            if (database == null) return new List<CatalogPart>();
            if (IsOriginal(id)) { CatalogPart self = Get(id); return self == null ? new List<CatalogPart>() : new List<CatalogPart>(new[] { self }); }
            return Rows("SELECT DISTINCT " + PartColumns + " FROM relations r JOIN parts p ON p.id=r.cat_id WHERE r.supplier_id=? AND r.kind='source_cross_reference' ORDER BY p.number_key LIMIT 500", id);
        }

        /// <summary>
        /// No application, replacement or compatibility data is read; these return empty results
        /// and an "unknown" status.
        /// </summary>
        public override List<CatalogApplication> Applications(string id) { Guard(); return new List<CatalogApplication>(); }
        public override CatalogReplacementResult ReplacementChains(string id, int maxDepth, int maxNodes) { Guard(); return new CatalogReplacementResult(); }
        public override CatalogCompatibility Assess(string id, EngineIdentity engine) { Guard(); return new CatalogCompatibility { Status = "unknown" }; }

        /// <summary>
        /// Combines the exact key match with alias matches on the raw uppercased number, keeping
        /// the first occurrence of each id.
        /// </summary>
        internal List<CatalogPart> ResolveOriginalNumber(string number)
        {
            Guard();
            if (database == null || number == null || number.Length > 100 || number.Any(Char.IsControl)) return new List<CatalogPart>();
            string key = NumberKey(number);
            List<CatalogPart> values = new List<CatalogPart>();
            if (key != null) values.AddRange(Rows("SELECT " + PartColumns + " FROM parts p WHERE p.number_key=? LIMIT 1", key));
            values.AddRange(Rows("SELECT " + PartColumns + " FROM lookup_aliases a JOIN parts p ON p.id=a.part_id WHERE a.alias_key=? ORDER BY p.number_key LIMIT 500", number.ToUpperInvariant()));
            Guard(); return values.GroupBy(p => p.Id, StringComparer.Ordinal).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Counts ids present in parts in batches of 250 to bound the number of parameters, so 600
        /// ids run as 250, 250 and 100. A duplicate within a batch counts once, but duplicates
        /// across batches count again.
        /// </summary>
        internal int CountShared(IEnumerable<string> ids)
        {
            Guard(); if (database == null) return 0;
            int total = 0; List<string> batch = new List<string>(250);
            foreach (string id in ids)
            {
                batch.Add(id);
                if (batch.Count == 250) { total += CountSharedBatch(batch); batch.Clear(); }
            }
            if (batch.Count > 0) total += CountSharedBatch(batch);
            Guard(); return total;
        }

        private int CountSharedBatch(List<string> ids)
        {
            return Int32.Parse(database.Scalar("SELECT count(*) FROM parts WHERE id IN(" + String.Join(",", ids.Select(_ => "?").ToArray()) + ")", ids.Cast<object>().ToArray()), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses batches of 100 pairs at four parameters each. A malformed pair throws after earlier
        /// batches have already been counted.
        /// </summary>
        internal int CountSharedPairs(IEnumerable<string[]> pairs)
        {
            Guard(); if (database == null) return 0;
            int total = 0; List<string[]> batch = new List<string[]>(100);
            foreach (string[] pair in pairs)
            {
                if (pair == null || pair.Length != 2) throw new ArgumentException("Invalid legacy comparison.");
                batch.Add(pair);
                if (batch.Count == 100) { total += CountSharedPairBatch(batch); batch.Clear(); }
            }
            if (batch.Count > 0) total += CountSharedPairBatch(batch);
            Guard(); return total;
        }

        /// <summary>
        /// Each pair matches in either direction, and the CASE expressions sort each row's ends, so
        /// rows A to B and B to A count as one pair.
        /// </summary>
        private int CountSharedPairBatch(List<string[]> pairs)
        {
            List<string> predicates = new List<string>();
            List<object> values = new List<object>();
            foreach (string[] pair in pairs)
            {
                predicates.Add("(cat_id=? AND supplier_id=?) OR (cat_id=? AND supplier_id=?)");
                values.Add(pair[0]); values.Add(pair[1]); values.Add(pair[1]); values.Add(pair[0]);
            }
            return Int32.Parse(database.Scalar("SELECT count(*) FROM(SELECT DISTINCT CASE WHEN cat_id<supplier_id THEN cat_id ELSE supplier_id END a,CASE WHEN cat_id<supplier_id THEN supplier_id ELSE cat_id END b FROM relations WHERE kind='source_cross_reference' AND(" + String.Join(" OR ", predicates.ToArray()) + "))", values.ToArray()), CultureInfo.InvariantCulture);
        }

        internal static UnifiedPartCatalog Combine(UnifiedPartCatalog legacy, CaterpillarCatalog cat, BoschCatalog bosch)
        {
            return new CompositePartCatalog(legacy, cat, bosch);
        }
        /// <summary>
        /// Taking the same lock as Manufacturers keeps disposal from racing a cache build. Calling
        /// it again is harmless, and afterward the catalogue reports as unavailable.
        /// </summary>
        public void Dispose() { lock (manufacturerGate) { if (database != null) { database.Dispose(); database = null; } manufacturerNames = null; } }
    }
}
