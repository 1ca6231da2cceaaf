/*
 * Opens a Perkins parts catalogue from a generation directory named by a pointer file, checks the
 * manifest, SQLite header, SHA-256, schema, metadata and row counts, and then serves part lookups,
 * paged source evidence and number or word searches from that database. Load turns expected I/O
 * and validation failures into a catalogue whose database is null and whose UnavailableReason is
 * set, and members then return empty results instead of querying. Part rows pass through Rows and
 * Original, which reject rows whose key, id or status disagree with the brand rules. Relations,
 * applications, replacement chains and compatibility give fixed empty or unknown answers.
 * PerkinsFinderSession wraps a loaded catalogue and runs access checks before each call.
 */
namespace ValroLor {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>Exact-number Perkins catalogue bound to a published generation directory.</summary>
    public sealed class PerkinsCatalog : UnifiedPartCatalog, IDisposable {
        /// <summary>
        /// Page size for evidence. Get loads the first page of this size, and EvidencePage rejects
        /// any larger limit.
        /// </summary>
        internal const int EvidenceLimit = 64;
        /// <summary>
        /// Column order is fixed. Original reads indexes 0 to 4, and Rows reads index 5 as the
        /// preferred evidence id.
        /// </summary>
        const string PartColumns = "p.id,p.number_key,p.display_number,p.description,p.status,p.preferred_evidence_id";
        /// <summary>
        /// Positions map to Evidence's row[0] to row[11]. Rows puts e.cat_id in front of these
        /// columns and skips it before calling Evidence.
        /// </summary>
        const string EvidenceColumns = "s.source_id,s.title,s.publisher,s.url,e.location,s.edition,e.assertion_kind,e.qualification,"
            + "e.rights,e.native_number,e.description,e.note";
        /// <summary>
        /// Used only in Open with LIMIT 0, so a missing evidence or source column fails at load
        /// time.
        /// </summary>
        const string EvidenceSchemaColumns = "e.id,e.cat_id,e.source_id,e.location,e.native_number,e.description,e.assertion_kind,"
            + "e.qualification,e.rights,e.manufacturer_verified,e.note,e.assertion_sha256,s.source_id,s.url,s.title,s.publisher,"
            + "s.edition,s.rights,s.artifact_sha256";
        /// <summary>
        /// When non-null, this replaces the directory under the application base as the catalogue
        /// root.
        /// </summary>
        internal static string OverrideDirectory;
        FairSqliteDb database;
        /// <summary>
        /// Held open for the catalogue's lifetime with FileShare.Read, so no other handle can open
        /// the pack for writing while it is loaded. Released in Dispose.
        /// </summary>
        FileStream packLock;
        readonly Dictionary<string, string> metadata = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Set only when Load catches an expected failure; otherwise it stays empty.
        /// </summary>
        internal string UnavailableReason = "";
        internal string Generation = "";
        PerkinsCatalog() : base(new CatalogProjection()) { }

        static void Guard() { CatalogueCacheSources.Guard(); }
        /// <summary>
        /// Accepts 1 to maximum inclusive. With maximum 64, both 0 and 65 throw.
        /// </summary>
        static void Limit(int value, int maximum) {
            if (value < 1 || value > maximum) throw new ArgumentOutOfRangeException("limit");
        }
        /// <summary>
        /// Trims and ignores case, so " perkins " matches. Null becomes "" and does not match.
        /// </summary>
        internal static bool Selected(string brand) {
            return string.Equals((brand ?? "").Trim(), "PERKINS", StringComparison.OrdinalIgnoreCase);
        }
        internal static string NumberKey(string number) { return BrandCatalogRules.NumberKey("PERKINS", number); }
        /// <summary>
        /// Upper-cases the text and splits it on anything that is not a letter or digit.
        /// "Oil-filter oil 2654" gives OIL, FILTER, 2654, because repeats are dropped and the first
        /// occurrence keeps its place.
        /// </summary>
        internal static string[] Tokens(string text) {
            return Regex.Matches((text ?? "").ToUpperInvariant(), @"[\p{L}\p{N}]+")
                .Cast<Match>().Select(m => m.Value).Distinct(StringComparer.Ordinal).ToArray();
        }
        internal static string DefaultDirectory {
            get { return OverrideDirectory ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "perkins"); }
        }
        /// <summary>
        /// False after a failed Load or after Dispose, because both leave database null.
        /// </summary>
        internal bool Available { get { Guard(); return database != null; } }
        /// <summary>
        /// Fixed at zero, which agrees with Open requiring checked_pairs to be 0.
        /// </summary>
        internal int PairCount { get { Guard(); return 0; } }
        internal string Metadata(string key) {
            Guard(); string value; return metadata.TryGetValue(key, out value) ? value : "";
        }
        /// <summary>
        /// Returns 0 when there is no database, when the key is missing, or when the value is not
        /// plain digits. NumberStyles.None rejects signs and whitespace.
        /// </summary>
        int MetaInt(string key) {
            string value; int result;
            return database != null && metadata.TryGetValue(key, out value)
                && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        /// <summary>
        /// Walks from the full path up through each parent until GetDirectoryName returns null at
        /// the root. Any existing element that is a reparse point throws; components that do not
        /// exist are skipped.
        /// </summary>
        static void NoLinks(string path) {
            for (string value = Path.GetFullPath(path); !string.IsNullOrEmpty(value); value = Path.GetDirectoryName(value)) {
                if ((File.Exists(value) || Directory.Exists(value))
                    && (File.GetAttributes(value) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Catalogue paths cannot use links.");
            }
        }

        /// <summary>
        /// Failures of the listed exception types return a catalogue with no database and a reason
        /// set. Any other exception is rethrown after disposal.
        /// </summary>
        internal static PerkinsCatalog Load(string root) {
            Guard();
            PerkinsText.T("notice");
            var catalog = new PerkinsCatalog();
            try { catalog.Open(root); Guard(); }
            catch (Exception ex) {
                // Disposal comes first so the pack handle and any database handle are released
                // whether the exception is absorbed or rethrown.
                catalog.Dispose();
                if (!(ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException
                    || ex is ArgumentException || ex is FormatException || ex is InvalidOperationException
                    || ex is System.Security.SecurityException)) throw;
                catalog.UnavailableReason = PerkinsText.T("unavailable");
            }
            Guard();
            return catalog;
        }

        /// <summary>
        /// Steps run in order: pointer file, generation directory, manifest, pack size, sidecar
        /// files, header, hash, and only then the database and schema checks. database is assigned
        /// only after the hash matches.
        /// </summary>
        void Open(string root) {
            root = Path.GetFullPath(root); NoLinks(root);
            string currentPath = Path.Combine(root, "current.txt");
            NoLinks(currentPath);
            // The pointer file is capped at 256 bytes before it is read.
            if (!File.Exists(currentPath) || new FileInfo(currentPath).Length > 256)
                throw new InvalidDataException("No complete Perkins catalogue generation.");
            string generation = File.ReadAllText(currentPath, Encoding.UTF8).Trim();
            // The generation must be eight digits, a hyphen and twelve lowercase hex digits. This
            // also keeps separators and ".." out of the combined path.
            if (!Regex.IsMatch(generation, "^[0-9]{8}-[a-f0-9]{12}$")) throw new InvalidDataException("Invalid catalogue generation.");
            string dir = Path.GetFullPath(Path.Combine(root, generation));
            // The resolved directory must sit strictly under root plus a separator. The comparison
            // ignores case.
            if (!dir.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid catalogue directory.");
            NoLinks(dir);
            string manifestPath = Path.Combine(dir, "manifest.json"), file = Path.Combine(dir, "perkins.sqlite");
            NoLinks(manifestPath); NoLinks(file);
            // The manifest is capped at 1 MiB (1048576 bytes) before decoding.
            if (!File.Exists(manifestPath) || new FileInfo(manifestPath).Length > 1048576 || !File.Exists(file))
                throw new InvalidDataException("Incomplete catalogue.");
            var manifest = SupplierDeskJson.Decode(File.ReadAllText(manifestPath, Encoding.UTF8));
            long manifestBytes;
            string packHash = SupplierDeskJson.Text(manifest, "pack_sha256");
            // The manifest must name schema 1, brand PERKINS and the same generation. Its
            // pack_bytes must equal the file's actual length, and pack_sha256 must be 64 hex
            // characters.
            if (SupplierDeskJson.Text(manifest, "schema_version") != "1" || SupplierDeskJson.Text(manifest, "brand") != "PERKINS"
                || SupplierDeskJson.Text(manifest, "generation") != generation
                || !long.TryParse(SupplierDeskJson.Text(manifest, "pack_bytes"), NumberStyles.None, CultureInfo.InvariantCulture, out manifestBytes)
                || manifestBytes != new FileInfo(file).Length || !Regex.IsMatch(packHash, "^[a-fA-F0-9]{64}$"))
                throw new InvalidDataException("Catalogue manifest mismatch.");
            // A -wal, -journal or -shm file next to the pack causes rejection.
            if (new[] { "-wal", "-journal", "-shm" }.Any(s => File.Exists(file + s))) throw new InvalidDataException("Catalogue has incomplete writes.");
            packLock = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            var signature = new byte[16];
            // The first 16 bytes must be the SQLite header text including its trailing NUL.
            if (packLock.Read(signature, 0, 16) != 16 || Encoding.ASCII.GetString(signature) != "SQLite format 3\0")
                throw new InvalidDataException("Invalid catalogue header.");
            // Rewinds after the header read so the hash covers the whole file.
            packLock.Position = 0;
            using (var hash = SHA256.Create()) {
                // BitConverter gives "AB-CD-..."; removing the dashes leaves 64 uppercase hex
                // characters. The comparison ignores case, so the manifest may use either case.
                if (!string.Equals(BitConverter.ToString(hash.ComputeHash(packLock)).Replace("-", ""), packHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Catalogue checksum mismatch.");
            }
            database = new FairSqliteDb(file, true);
            // In SQLite a negative cache_size is in KiB, so -32768 asks for a 32 MiB page cache.
            // mmap_size=0 turns off memory-mapped I/O.
            database.Execute("PRAGMA cache_size=-32768");
            database.Execute("PRAGMA mmap_size=0");
            if (database.Scalar("PRAGMA user_version") != "1") throw new InvalidDataException("Unsupported catalogue schema.");
            // Reads at most 100 meta rows. A repeated key throws instead of overwriting the
            // earlier value.
            foreach (var row in database.Query("SELECT key,value FROM meta LIMIT 100")) {
                if (metadata.ContainsKey(row[0])) throw new InvalidDataException("Duplicate catalogue metadata.");
                metadata.Add(row[0], row[1]);
            }
            // Each listed key must be present in meta and equal the manifest's value, which ties
            // the database contents to the manifest.
            foreach (var key in new[] { "schema_version", "generation", "brand", "source_db_sha256", "checked_parts",
                "checked_pairs", "relation_rows", "evidence_rows", "nsn_rows" })
                if (!metadata.ContainsKey(key) || metadata[key] != SupplierDeskJson.Text(manifest, key))
                    throw new InvalidDataException("Catalogue metadata mismatch.");
            if (metadata["brand"] != "PERKINS" || metadata["schema_version"] != "1" || metadata["generation"] != generation
                || !Regex.IsMatch(metadata["source_db_sha256"], "^[a-fA-F0-9]{64}$"))
                throw new InvalidDataException("Invalid catalogue provenance.");
            // Each count must be plain digits that fit in an int.
            foreach (var key in new[] { "checked_parts", "checked_pairs", "relation_rows", "evidence_rows", "nsn_rows" }) {
                int parsed;
                if (!int.TryParse(metadata[key], NumberStyles.None, CultureInfo.InvariantCulture, out parsed) || parsed < 0)
                    throw new InvalidDataException("Invalid catalogue counts.");
            }
            // Every listed table must be present by exact name in sqlite_master.
            foreach (var table in new[] { "parts", "supplier_refs", "sources", "evidence", "relations", "relation_evidence",
                "nsn_metadata", "search_tokens", "lookup_aliases" })
                if (database.Scalar("SELECT name FROM sqlite_master WHERE type='table' AND name=?", table) != table)
                    throw new InvalidDataException("Missing catalogue table.");
            // These LIMIT 0 queries return no rows but fail if a named table or column is missing.
            database.Query("SELECT " + PartColumns + " FROM parts p LIMIT 0");
            database.Query("SELECT " + EvidenceSchemaColumns + " FROM evidence e JOIN sources s ON s.id=e.source_id LIMIT 0");
            database.Query("SELECT token,cat_id FROM search_tokens LIMIT 0");
            database.Query("SELECT alias_key,part_id,evidence_id,kind FROM lookup_aliases LIMIT 0");
            // Compared as text: a meta value of "0042" fails against a count of "42" even though
            // it parsed as a number above.
            if (database.Scalar("SELECT count(*) FROM parts") != metadata["checked_parts"]
                || database.Scalar("SELECT count(*) FROM evidence") != metadata["evidence_rows"])
                throw new InvalidDataException("Catalogue row count mismatch.");
            // Pairs, relations and NSN rows must all be zero, and the next check requires the
            // assertion tables to be empty. The fixed empty results of Relations and related
            // members rely on this.
            if (metadata["checked_pairs"] != "0" || metadata["relation_rows"] != "0" || metadata["nsn_rows"] != "0")
                throw new InvalidDataException("Unsupported catalogue assertions.");
            foreach (var table in new[] { "supplier_refs", "relations", "relation_evidence", "nsn_metadata", "lookup_aliases" })
                if (database.Scalar("SELECT count(*) FROM " + table) != "0") throw new InvalidDataException("Unexpected catalogue assertions.");
            // Each part's preferred_evidence_id must name an evidence row of that same part. Each
            // evidence row must have an existing part and source. A NULL preference also fails,
            // because the join finds nothing.
            if (database.Scalar("SELECT count(*) FROM parts p LEFT JOIN evidence e ON e.id=p.preferred_evidence_id AND e.cat_id=p.id WHERE e.id IS NULL") != "0"
                || database.Scalar("SELECT count(*) FROM evidence e LEFT JOIN parts p ON p.id=e.cat_id LEFT JOIN sources s ON s.id=e.source_id WHERE p.id IS NULL OR s.id IS NULL") != "0")
                throw new InvalidDataException("Catalogue source evidence is incomplete.");
            // Set only after every check has passed.
            Generation = generation;
        }

        /// <summary>
        /// checked_parts was matched against the parts row count in Open. The value is 0 when the
        /// catalogue is unavailable.
        /// </summary>
        public override int Count { get { Guard(); return MetaInt("checked_parts"); } }
        public override List<string> Brands { get { Guard(); return new List<string>{"PERKINS"}; } }

        /// <summary>
        /// Recomputes the key from the display number. It must equal the stored key, the id must
        /// equal BrandCatalogRules.IdFor, and the status must be "listed". A null key or any
        /// mismatch throws for the whole query.
        /// </summary>
        CatalogPart Original(string[] row) {
            string key = NumberKey(row[2]);
            if (key == null || key != row[1] || BrandCatalogRules.IdFor("PERKINS", key) != row[0] || row[4] != "listed")
                throw new InvalidDataException(PerkinsText.T("unavailable"));
            return new CatalogPart { Id = row[0], Brand = "PERKINS", NumberKey = key, DisplayNumber = row[2], Name = row[3], Status = "listed" };
        }

        /// <summary>
        /// Candidate is always false. Note joins assertion kind, qualification, rights and native
        /// number, each after a PerkinsText.T text and ": ", followed by description and note, with
        /// CRLF between them.
        /// </summary>
        static CatalogEvidence Evidence(string[] row) {
            return new CatalogEvidence { SourceId = row[0], Title = row[1], Publisher = row[2], Url = row[3], Page = row[4],
                Edition = row[5], Candidate = false, Note = PerkinsText.T("assertion") + ": " + row[6] + "\r\n"
                    + PerkinsText.T("qualification") + ": " + row[7] + "\r\n" + PerkinsText.T("rights") + ": " + row[8] + "\r\n"
                    + PerkinsText.T("nativeNumber") + ": " + row[9] + "\r\n" + row[10] + "\r\n" + row[11] };
        }

        /// <summary>
        /// Runs the query and maps each row, then makes one extra query for the distinct non-empty
        /// preferred evidence ids and attaches each found row to its part by cat_id. Get later
        /// replaces that evidence list.
        /// </summary>
        List<CatalogPart> Rows(string sql, params object[] args) {
            Guard();
            var values = database.Query(sql, args);
            var result = values.Select(Original).ToList();
            var preferred = values.Where(r => r[5] != "").Select(r => r[5]).Distinct(StringComparer.Ordinal).ToArray();
            if (preferred.Length > 0) {
                var byId = result.ToDictionary(p => p.Id, StringComparer.Ordinal);
                foreach (var row in database.Query("SELECT e.cat_id," + EvidenceColumns
                    + " FROM evidence e JOIN sources s ON s.id=e.source_id WHERE e.id IN(" + string.Join(",", preferred.Select(_ => "?")) + ")", preferred.Cast<object>().ToArray())) {
                    CatalogPart part;
                    if (byId.TryGetValue(row[0], out part)) part.Evidence.Add(Evidence(row.Skip(1).ToArray()));
                }
            }
            Guard(); return result;
        }

        /// <summary>
        /// True only when a part with exactly this id exists. Returns false when the catalogue is
        /// unavailable or the id is empty.
        /// </summary>
        internal bool IsOriginal(string id) {
            Guard(); return database != null && !string.IsNullOrEmpty(id) && database.Scalar("SELECT id FROM parts WHERE id=?", id) == id;
        }
        internal bool IsSupplier(string id) { Guard(); return false; }
        /// <summary>
        /// Returns null when the catalogue is unavailable, the id is empty or no part matches.
        /// </summary>
        public override CatalogPart Get(string id) {
            Guard();
            if (database == null || string.IsNullOrEmpty(id)) return null;
            var part = Rows("SELECT " + PartColumns + " FROM parts p WHERE p.id=? LIMIT 1", id).FirstOrDefault();
            if (part != null) {
                // With 70 evidence rows, the first 64 are shown and one more entry reports 64 of
                // 70, so the list holds 65 items.
                part.Evidence = EvidencePage(id, 0, EvidenceLimit);
                int total = EvidenceCount(id);
                if (total > part.Evidence.Count) {
                    part.Evidence.Add(new CatalogEvidence { SourceId = "perkins-evidence-page", Title = PerkinsText.T("sources"),
                        Note = string.Format(CultureInfo.CurrentCulture, PerkinsText.T("paged"), part.Evidence.Count, total), Candidate = false });
                }
            }
            Guard(); return part;
        }
        /// <summary>
        /// Returns 0 when the catalogue is unavailable or the count does not parse.
        /// </summary>
        internal int EvidenceCount(string id) {
            Guard(); if (database == null) return 0;
            int count; return int.TryParse(database.Scalar("SELECT count(*) FROM evidence WHERE cat_id=?", id), out count) ? count : 0;
        }
        /// <summary>
        /// Limit must be 1 to 64 and offset 0 to 2,000,000. Ordering by e.id keeps pages stable
        /// between calls.
        /// </summary>
        internal List<CatalogEvidence> EvidencePage(string id, int offset, int limit) {
            Guard(); Limit(limit, EvidenceLimit);
            if (offset < 0 || offset > 2000000) throw new ArgumentOutOfRangeException("offset");
            if (database == null) return new List<CatalogEvidence>();
            var result = database.Query("SELECT " + EvidenceColumns + " FROM evidence e JOIN sources s ON s.id=e.source_id WHERE e.cat_id=? ORDER BY e.id LIMIT ? OFFSET ?", id, limit, offset)
                .Select(Evidence).ToList();
            Guard(); return result;
        }

        public override List<CatalogPart> Search(string query, string brand, bool includeCandidates, int limit) {
            return SearchWithManufacturers(query, brand, includeCandidates, limit, null);
        }
        /// <summary>
        /// Validates the input, applies the brand and manufacturer filters, then returns the first
        /// parts by key for an empty query. Otherwise it gathers an exact key match, then
        /// key-prefix matches, then parts having every word token, keeping each id once and
        /// stopping at the limit.
        /// </summary>
        internal List<CatalogPart> SearchWithManufacturers(string query, string brand, bool includeCandidates, int limit, IEnumerable<string> manufacturers) {
            Guard();
            Limit(limit, 500);
            query = query ?? "";
            // Queries are limited to 512 characters and may not contain control characters.
            if (query.Length > 512 || query.Any(char.IsControl)) throw new ArgumentException(PerkinsText.T("invalidQuery"));
            // A blank brand means no filter. Any brand other than Perkins yields nothing.
            if (database == null || (!string.IsNullOrWhiteSpace(brand) && !Selected(brand))) return new List<CatalogPart>();
            if (manufacturers != null) {
                // Canonical names are deduplicated. Take(501) is enough to detect more than 500
                // without reading the whole sequence.
                string[] values = manufacturers.Select(BrandCatalogRules.CanonicalBrand).Distinct(StringComparer.Ordinal).Take(501).ToArray();
                if (values.Length > 500) throw new ArgumentOutOfRangeException("manufacturers");
                if (!values.Contains("PERKINS")) return new List<CatalogPart>();
            }
            query = query.Trim();
            if (query == "")
                return Rows("SELECT " + PartColumns + " FROM parts p ORDER BY p.number_key LIMIT ?", limit);
            var result = new List<CatalogPart>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Keeps the first occurrence of each id and ignores rows once the limit is reached, so
            // earlier stages win.
            Action<IEnumerable<CatalogPart>> add = rows => {
                foreach (var part in rows) if (result.Count < limit && seen.Add(part.Id)) result.Add(part);
            };
            string key = NumberKey(query);
            if (key != null) {
                add(Rows("SELECT " + PartColumns + " FROM parts p WHERE p.number_key=? LIMIT 1", key));
                // Bounds number_key between key and key followed by char.MaxValue, which selects
                // keys starting with key. The exact match found above is skipped through seen.
                if (result.Count < limit) add(Rows("SELECT " + PartColumns + " FROM parts p WHERE p.number_key>=? AND p.number_key<? ORDER BY p.number_key LIMIT ?",
                    key, key + char.MaxValue, limit));
            }
            // Longest token first, ties in ordinal order. At most 16 tokens are allowed.
            string[] tokens = Tokens(query).OrderByDescending(t => t.Length).ThenBy(t => t, StringComparer.Ordinal).ToArray();
            if (tokens.Length > 16) throw new ArgumentException(PerkinsText.T("invalidQuery"));
            if (tokens.Length > 0 && result.Count < limit) {
                var args = new List<object> { tokens[0] };
                var sql = new StringBuilder("SELECT " + PartColumns + " FROM search_tokens t0 JOIN parts p ON p.id=t0.cat_id WHERE t0.token=?");
                // Each further token adds an EXISTS on the same cat_id, so a part must carry every
                // token. "OIL FILTER" joins on FILTER and requires OIL.
                for (int i = 1; i < tokens.Length; i++) { sql.Append(" AND EXISTS(SELECT 1 FROM search_tokens t").Append(i).Append(" WHERE t").Append(i).Append(".token=? AND t").Append(i).Append(".cat_id=t0.cat_id)"); args.Add(tokens[i]); }
                sql.Append(" ORDER BY p.number_key LIMIT ?"); args.Add(limit);
                add(Rows(sql.ToString(), args.ToArray()));
            }
            Guard(); return result;
        }

        // Inclusion of Perkins has no compatibility or engine meaning.
        internal List<string> Manufacturers() { Guard(); return new List<string> { "PERKINS" }; }
        /// <summary>
        /// Returns a list holding the part from Get, or an empty list when Get finds nothing.
        /// </summary>
        internal List<CatalogPart> Anchors(string id) { Guard(); var part = Get(id); return part == null ? new List<CatalogPart>() : new List<CatalogPart> { part }; }
        /// <summary>
        /// Open rejects any relation, application or NSN data, so these members answer with empty
        /// results and "unknown" compatibility.
        /// </summary>
        public override List<CatalogRelation> Relations(string id) { Guard(); return new List<CatalogRelation>(); }
        public override List<CatalogApplication> Applications(string id) { Guard(); return new List<CatalogApplication>(); }
        public override CatalogReplacementResult ReplacementChains(string id, int maxDepth, int maxNodes) { Guard(); return new CatalogReplacementResult(); }
        public override CatalogCompatibility Assess(string id, EngineIdentity engine) {
            Guard(); return new CatalogCompatibility { Status = "unknown" };
        }
        /// <summary>
        /// Sends ids in batches of 250 per IN query to bound the parameter count. Each batch adds
        /// the number of parts rows whose id appears in it.
        /// </summary>
        internal int CountShared(IEnumerable<string> ids) {
            Guard(); if (database == null) return 0;
            int result = 0; var batch = new List<string>(250);
            foreach (var id in ids) { batch.Add(id); if (batch.Count == 250) { result += CountSharedBatch(batch); batch.Clear(); } }
            if (batch.Count > 0) result += CountSharedBatch(batch);
            Guard(); return result;
        }
        int CountSharedBatch(List<string> ids) {
            return int.Parse(database.Scalar("SELECT count(*) FROM parts WHERE id IN(" + string.Join(",", ids.Select(_ => "?")) + ")", ids.Cast<object>().ToArray()), CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Can be called more than once. Nulling both fields makes Available false afterwards.
        /// </summary>
        public void Dispose() { if (database != null) { database.Dispose(); database = null; } if (packLock != null) { packLock.Dispose(); packLock = null; } }
    }

    /// <summary>
    /// Exposes the catalogue to finder callers as a single Perkins scope with no families or
    /// models.
    /// </summary>
    internal sealed class PerkinsFinderSession : BrandFinderSession {
        readonly PerkinsCatalog catalogue;
        internal PerkinsFinderSession(PerkinsCatalog source) {
            if (source == null) throw new ArgumentNullException("source"); catalogue = source;
        }
        /// <summary>
        /// Both checks run at the start of every member of the session.
        /// </summary>
        static void Guard() { PlanAccess.Require("parts"); EmployeeAccess.Require("data.read"); }
        public override UnifiedPartCatalog Catalog { get { Guard(); return catalogue; } }
        public override int ReferenceCount { get { Guard(); return catalogue.Count; } }
        public override int ComparisonCount { get { Guard(); return 0; } }
        public override List<string> Scopes() { Guard(); return new List<string> { "PERKINS" }; }
        public override List<string> Families(string scope) { Guard(); return new List<string>(); }
        public override List<string> Models(string scope, string family) { Guard(); return new List<string>(); }
        /// <summary>
        /// Checks the limit here too. A non-blank family or a non-Perkins scope yields nothing;
        /// otherwise the search is forwarded with the brand fixed to Perkins.
        /// </summary>
        public override List<CatalogPart> Search(string query, string scope, string family, bool candidates, int limit) {
            Guard(); if (limit < 1 || limit > 500) throw new ArgumentOutOfRangeException("limit");
            if (!string.IsNullOrWhiteSpace(family) || (!string.IsNullOrWhiteSpace(scope) && !PerkinsCatalog.Selected(scope)))
                return new List<CatalogPart>();
            return catalogue.Search(query, "PERKINS", candidates, limit);
        }
        /// <summary>
        /// Validates the limit, then always returns an empty list, since the catalogue holds no
        /// applications.
        /// </summary>
        public override List<CatalogPart> ApplicationParts(string scope, string family, string model, bool candidates, int limit) {
            Guard(); if (limit < 1 || limit > 500) throw new ArgumentOutOfRangeException("limit");
            return new List<CatalogPart>();
        }
    }
}
