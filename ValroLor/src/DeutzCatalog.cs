/*
 * Loads, validates, merges and queries a file-based parts catalogue kept as four tab-separated
 * tables (sources, parts, relations, applications), each optionally gzip-compressed. ReadBundle
 * parses the tables under one shared size and row budget, checks each row against the rights of
 * the source it cites, and hands the result to Validate. Validate deduplicates rows, cross-checks
 * part numbers and builds the lookup indexes of a Snapshot. The live Snapshot comes from the
 * generation folder named in current.txt. ImportBundle merges a new bundle onto that generation
 * under a lock file, writes and re-reads a new generation, then swaps the pointer. Queries capture
 * the current snapshot reference once and return Copy() results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor {
    // A small local DEUTZ catalogue layer. It deliberately stores facts rather
    // than a manufacturer database, and every record needs source provenance.
    public sealed class DeutzCatalog {
        /// <summary>
        /// Holds one validated catalogue: flat lists of rows plus indexes that Validate builds from
        /// them. The number indexes use ordinal keys. ByVendorNumber ignores case, so "ab-12" and
        /// "AB-12" share one entry. Merge builds a fresh Snapshot rather than editing the one
        /// published in state.
        /// </summary>
        private sealed class Snapshot {
            internal Dictionary<string, DeutzSource> Sources = new Dictionary<string, DeutzSource>(StringComparer.Ordinal);
            internal List<DeutzPartEvidence> Parts = new List<DeutzPartEvidence>();
            internal List<DeutzRelation> Relations = new List<DeutzRelation>();
            internal List<DeutzApplication> Applications = new List<DeutzApplication>();
            /// <summary>
            /// Groups evidence rows by eight-digit number, so its Count is the number of distinct
            /// references rather than the number of evidence rows.
            /// </summary>
            internal Dictionary<string, List<DeutzPartEvidence>> ByNumber = new Dictionary<string, List<DeutzPartEvidence>>(StringComparer.Ordinal);
            internal Dictionary<string, List<DeutzRelation>> RelationsByNumber = new Dictionary<string, List<DeutzRelation>>(StringComparer.Ordinal);
            internal Dictionary<string, List<DeutzApplication>> ApplicationsByNumber = new Dictionary<string, List<DeutzApplication>>(StringComparer.Ordinal);
            /// <summary>
            /// Maps a non-home supplier reference to the set of home-brand numbers it is related
            /// to; filled only by IndexVendor.
            /// </summary>
            internal Dictionary<string, HashSet<string>> ByVendorNumber = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// A parsed table whose Columns maps header names to cell positions. Get returns "" for a
        /// column the file lacks, so optional columns such as "published" or "note" read as empty
        /// instead of failing.
        /// </summary>
        private sealed class Table {
            internal Dictionary<string, int> Columns;
            internal List<string[]> Rows = new List<string[]>();
            internal string Get(string[] row, string name) {
                int i;
                return Columns.TryGetValue(name, out i) ? row[i] : "";
            }
        }
        /// <summary>
        /// One instance is shared by all four tables of a bundle, so the character and row limits
        /// apply to the bundle total rather than to each file.
        /// </summary>
        private sealed class ReadBudget {
            internal long Chars;
            internal int Rows;
        }
        /// <summary>
        /// Writes no byte-order mark and throws on invalid byte sequences, so malformed UTF-8 fails
        /// the read instead of being silently replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Caps the non-blank rows read across a bundle, the deduplicated total in Validate, and
        /// any source denominator.
        /// </summary>
        private const int MaxRows = 200000;
        private const int MaxLine = 16 * 1024;
        private const int MaxField = 4 * 1024;
        private const long MaxFileBytes = 64L * 1024 * 1024;
        /// <summary>
        /// Counts decompressed characters, which bounds how far a gzip table can expand;
        /// MaxFileBytes only limits the size on disk.
        /// </summary>
        private const long MaxExpandedChars = 128L * 1024 * 1024;
        private readonly string directory;
        private readonly bool readOnly;
        // One immutable snapshot is published after all validation has passed,
        // keeping readers consistent even during a read-only UI session.
        private Snapshot state = new Snapshot();

        public static string DefaultDirectory { get { return Path.Combine(ImsStore.DefaultFolder(), "deutz-catalog"); } }
        public string DirectoryPath { get { ReadGuard(); return directory; } }
        /// <summary>
        /// Two evidence rows for the same number from different sources count once here.
        /// </summary>
        public int PartsCount { get { ReadGuard(); return state.ByNumber.Count; } }
        public List<DeutzSource> Sources {
            get {
                ReadGuard();
                return state.Sources.Values.OrderBy(s => s.Id).Select(s => s.Copy()).ToList();
            }
        }
        // Local-licensed records may be readable here while export still refuses.
        public bool CanRedistribute {
            get {
                ReadGuard();
                return state.Sources.Values.All(s => s.Rights == "distributable" || s.Rights == "reference-only");
            }
        }

        public DeutzCatalog(string storeDirectory) : this(storeDirectory, false) { }
        /// <summary>
        /// Only resolves the full path; nothing is read, so state stays an empty Snapshot until
        /// Reload runs.
        /// </summary>
        public DeutzCatalog(string storeDirectory, bool readOnly) {
            ReadGuard();
            if (string.IsNullOrWhiteSpace(storeDirectory))
                throw new ArgumentException("A catalogue directory is required.");
            directory = Path.GetFullPath(storeDirectory);
            this.readOnly = readOnly;
        }
        private static void ReadGuard() { CatalogueCacheSources.Guard(); }
        /// <summary>
        /// Runs the read guard, requires the "data.write" permission, then refuses when the
        /// instance was opened read-only; ImportBundle calls it both before parsing and again
        /// before publishing.
        /// </summary>
        private void WriteGuard() {
            ReadGuard(); EmployeeAccess.Require("data.write");
            if (readOnly) throw new UnauthorizedAccessException("The catalogue is read-only in this workspace.");
        }

        /// <summary>
        /// If current.txt does not exist yet, the catalogue loads as empty rather than failing.
        /// </summary>
        public static DeutzCatalog Load(string storeDirectory) {
            var c = new DeutzCatalog(storeDirectory);
            c.Reload();
            return c;
        }
        public static DeutzCatalog Load(string storeDirectory, bool readOnly) {
            var c = new DeutzCatalog(storeDirectory, readOnly);
            c.Reload();
            return c;
        }
        /// <summary>
        /// state is assigned only after ReadCurrent returns, so a failed read leaves the previous
        /// snapshot in place.
        /// </summary>
        public void Reload() {
            ReadGuard();
            state = ReadCurrent();
        }
        /// <summary>
        /// state is read once into s so all four lists come from the same snapshot even if Reload
        /// or ImportBundle replaces state meanwhile.
        /// </summary>
        public DeutzCatalogSnapshot ReadSnapshot() {
            ReadGuard();
            var s = state;
            return new DeutzCatalogSnapshot {
                Sources = s.Sources.Values.Select(x => x.Copy()).ToList(),
                Parts = s.Parts.Select(x => x.Copy()).ToList(),
                Relations = s.Relations.Select(x => x.Copy()).ToList(),
                Applications = s.Applications.Select(x => x.Copy()).ToList()
            };
        }

        /// <summary>
        /// Removes spaces and non-breaking spaces anywhere in the value, then accepts exactly eight
        /// ASCII digits other than all zeros. For example, " 0117 8561 " becomes "01178561", while
        /// the seven-digit "1178561" or a value containing a tab gives null. The leading zero
        /// survives because the value stays a string.
        /// </summary>
        public static string NormalizeNumber(string value) {
            if (value == null) return null;
            string s = value.Trim().Replace(" ", "").Replace("\u00A0", "");
            return Regex.IsMatch(s, "^[0-9]{8}$") && s != "00000000" ? s : null;
        }
        /// <summary>
        /// The home brand is matched without regard to case and canonicalised to uppercase. Any
        /// other brand is kept as trimmed, must be 1 to 100 characters, and is compared
        /// case-sensitively later on.
        /// </summary>
        private static string Brand(string value) {
            value = Text(value);
            if (string.Equals(value, "DEUTZ", StringComparison.OrdinalIgnoreCase)) return "DEUTZ";
            if (value.Length == 0 || value.Length > 100)
                throw Bad("A relation needs an explicit brand.");
            return value;
        }
        /// <summary>
        /// A home-brand number must normalise to eight digits and is stored in normalised form; a
        /// supplier reference is any text of 1 to 100 characters, kept as written.
        /// </summary>
        private static string PartNumber(string brand, string number) {
            number = Text(number);
            if (brand == "DEUTZ") {
                string d = NormalizeNumber(number);
                if (d == null) throw Bad("DEUTZ references must contain exactly eight digits; leading zeroes must be retained.");
                return d;
            }
            if (number.Length < 1 || number.Length > 100) throw Bad("Invalid supplier reference.");
            return number;
        }
        /// <summary>
        /// Every validation failure surfaces as an InvalidDataException carrying the same prefix,
        /// so callers can catch one exception type.
        /// </summary>
        private static InvalidDataException Bad(string message) {
            return new InvalidDataException("DEUTZ catalogue: " + message);
        }
        /// <summary>
        /// Null becomes "", and the value is trimmed. Values over MaxField characters, or
        /// containing any control character (tab, CR and LF included), throw. This keeps stored
        /// fields from breaking the tab and line structure when tables are rewritten. Search also
        /// passes user input through here, so a query containing a tab throws.
        /// </summary>
        private static string Text(string value) {
            value = value == null ? "" : value.Trim();
            if (value.Length > MaxField || value.Any(c => char.IsControl(c)))
                throw Bad("Invalid or excessively long field.");
            return value;
        }
        /// <summary>
        /// An empty value is allowed; otherwise the format must be exactly yyyy-MM-dd, which also
        /// makes the ordinal date comparison in ReadBundle order dates correctly.
        /// </summary>
        private static string DateText(string value) {
            value = Text(value);
            DateTime d;
            if (value != "" && !DateTime.TryParseExact(value, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                throw Bad("Dates must use YYYY-MM-DD.");
            return value;
        }
        /// <summary>
        /// The value must be an absolute http or https URI with no user-info part such as
        /// "name:secret@".
        /// </summary>
        private static string Url(string value) {
            value = Text(value);
            Uri u;
            if (!Uri.TryCreate(value, UriKind.Absolute, out u) || u.UserInfo != "" ||
                (u.Scheme != "https" && u.Scheme != "http"))
                throw Bad("A source requires a public HTTP(S) provenance URL.");
            return value;
        }
        /// <summary>
        /// Identifiers are 1 to 96 characters: a leading letter or digit, then letters, digits,
        /// underscores, dots or hyphens.
        /// </summary>
        private static string SourceId(string value) {
            value = Text(value);
            if (!Regex.IsMatch(value, "^[A-Za-z0-9][A-Za-z0-9_.-]{0,95}$"))
                throw Bad("Invalid source identifier.");
            return value;
        }
        /// <summary>
        /// Walks from the full path up to the root, rejecting any existing component marked as a
        /// reparse point. Components that do not exist yet are skipped, so this can run before
        /// CreateDirectory. The loop ends at the root, where GetDirectoryName returns null.
        /// </summary>
        private static void OrdinaryPath(string path) {
            string p = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(p)) {
                if ((File.Exists(p) || Directory.Exists(p)) &&
                    (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                    throw Bad("Catalogue paths cannot contain symbolic links or junctions.");
                string parent = Path.GetDirectoryName(p);
                if (parent == p) return;
                p = parent;
            }
        }
        /// <summary>
        /// Reads one character at a time, charging every character, including the newline, to the
        /// bundle budget before anything else. The line ends at LF and one trailing CR is dropped,
        /// so LF and CRLF files read alike. A final line without a newline is still returned. Null
        /// means end of file with nothing buffered, while a blank line in the middle gives "".
        /// Because MaxLine is checked before appending, a line of exactly 16384 characters is
        /// accepted.
        /// </summary>
        private static string BoundedLine(TextReader reader, ReadBudget budget) {
            var b = new StringBuilder();
            int ch;
            while ((ch = reader.Read()) != -1) {
                if (++budget.Chars > MaxExpandedChars)
                    throw Bad("The catalogue exceeds the total expanded size limit.");
                if (ch == '\n') break;
                if (b.Length >= MaxLine) throw Bad("A table row exceeds the length limit.");
                b.Append((char)ch);
            }
            if (ch == -1 && b.Length == 0) return null;
            if (b.Length > 0 && b[b.Length - 1] == '\r') b.Length--;
            return b.ToString();
        }
        /// <summary>
        /// Accepts either name.tsv or name.tsv.gz, but not both. A missing optional table becomes
        /// an empty Table with no rows. Otherwise the method checks reparse points and the on-disk
        /// size. It then requires a header of at most 32 unique, non-empty names containing every
        /// required column. Every non-blank row must have exactly the header's cell count, and each
        /// cell passes through Text.
        /// </summary>
        private static Table ReadTable(string folder, string name, bool required,
                string[] requiredColumns, ReadBudget budget) {
            string path = Path.Combine(folder, name + ".tsv");
            string gz = path + ".gz";
            if (File.Exists(path) && File.Exists(gz)) throw Bad("Both plain and compressed versions of a table were supplied.");
            if (!File.Exists(path)) path = gz;
            if (!File.Exists(path)) {
                if (required) throw Bad("Missing " + name + ".tsv.");
                return new Table { Columns = new Dictionary<string, int>(StringComparer.Ordinal) };
            }
            OrdinaryPath(path);
            if (new FileInfo(path).Length > MaxFileBytes)
                throw Bad("A table exceeds the file size limit.");
            var t = new Table { Columns = new Dictionary<string, int>(StringComparer.Ordinal) };
            using (var fs = File.OpenRead(path))
            using (var gzip = path.EndsWith(".gz", StringComparison.Ordinal)
                    ? new GZipStream(fs, CompressionMode.Decompress) : (Stream)fs)
            using (var reader = new StreamReader(gzip, Utf8, true)) {
                string header = BoundedLine(reader, budget);
                if (header == null) throw Bad("A table has no header.");
                // A header with a trailing tab produces an empty final name and is rejected by the
                // duplicate or empty check below.
                string[] cols = header.Split('\t');
                if (cols.Length > 32) throw Bad("Too many columns.");
                for (int i = 0; i < cols.Length; i++) {
                    string c = Text(cols[i]);
                    if (c == "" || t.Columns.ContainsKey(c)) throw Bad("Empty or duplicate column.");
                    t.Columns.Add(c, i);
                }
                foreach (string need in requiredColumns)
                    if (!t.Columns.ContainsKey(need)) throw Bad("Missing column " + need + " in " + name + ".");
                string line;
                while ((line = BoundedLine(reader, budget)) != null) {
                    // Whitespace-only lines are skipped before the row budget is charged, although
                    // their characters were already counted against the character budget.
                    if (line.Trim().Length == 0) continue;
                    if (++budget.Rows > MaxRows)
                        throw Bad("The catalogue exceeds the total row limit.");
                    string[] row = line.Split('\t');
                    // Split keeps trailing empty fields, so "a\tb\t" yields three cells and
                    // matches a three-column header.
                    if (row.Length != cols.Length) throw Bad("A table row has an incorrect number of columns.");
                    for (int i = 0; i < row.Length; i++) row[i] = Text(row[i]);
                    t.Rows.Add(row);
                }
            }
            return t;
        }
        /// <summary>
        /// Looks the identifier up among sources already loaded, so the sources table must be read
        /// first. All three callers pass hasContent as true, so any parts, relations or
        /// applications row citing a reference-only source is rejected.
        /// </summary>
        private static DeutzSource CheckedSource(Snapshot data, string id, bool hasContent) {
            DeutzSource source;
            if (!data.Sources.TryGetValue(SourceId(id), out source))
                throw Bad("An evidence row refers to an unknown source.");
            if (hasContent && source.Rights == "reference-only")
                throw Bad("A reference-only source cannot supply stored catalogue rows.");
            return source;
        }
        /// <summary>
        /// Tables are read in a fixed order: sources, parts, relations, applications. Only sources
        /// and parts are required. Each row is checked on its own here; checks that span tables,
        /// such as numbers existing in parts, happen in Validate. When allowLocalUse is false, any
        /// local-use source rejects the whole bundle.
        /// </summary>
        private static Snapshot ReadBundle(string folder, bool allowLocalUse) {
            OrdinaryPath(folder);
            var data = new Snapshot();
            var budget = new ReadBudget();
            Table t = ReadTable(folder, "sources", true,
                new[] { "id", "title", "publisher", "url", "rights", "evidence" }, budget);
            foreach (string[] row in t.Rows) {
                var s = new DeutzSource {
                    Id = SourceId(t.Get(row, "id")),
                    Title = t.Get(row, "title"),
                    Publisher = t.Get(row, "publisher"),
                    Url = Url(t.Get(row, "url")),
                    Published = DateText(t.Get(row, "published")),
                    Verified = DateText(t.Get(row, "verified")),
                    Rights = t.Get(row, "rights"),
                    Evidence = t.Get(row, "evidence"),
                    Scope = t.Get(row, "scope"),
                    Edition = t.Get(row, "edition"),
                    DenominatorEvidence = t.Get(row, "denominator_evidence")
                };
                if (s.Title == "" || s.Publisher == "") throw Bad("A source needs a title and publisher.");
                // Both dates are already strict yyyy-MM-dd text, so ordinal string order equals
                // date order.
                if (s.Published != "" && s.Verified != "" && string.CompareOrdinal(s.Verified, s.Published) < 0)
                    throw Bad("A source cannot be verified before its known publication date.");
                // The comparison is case-sensitive, so "Local-use" is rejected just like an
                // unknown value.
                if (s.Rights != "reference-only" && s.Rights != "local-use" && s.Rights != "distributable")
                    throw Bad("Source rights must be explicitly established; unknown rights cannot be imported.");
                // Only reference-only sources may omit the evidence text.
                if (s.Rights != "reference-only" && s.Evidence == "")
                    throw Bad("Stored catalogue data needs recorded permission or licence evidence.");
                if (s.Rights == "local-use" && !allowLocalUse)
                    throw Bad("This bundle is restricted to local licensed use.");
                // The denominator column is optional. NumberStyles.None accepts digits only, so
                // "-1", "+5" or "1,000" fail, and the result must not exceed MaxRows.
                string den = t.Get(row, "denominator");
                if (den != "") {
                    if (!int.TryParse(den, NumberStyles.None, CultureInfo.InvariantCulture, out s.Denominator)
                        || s.Denominator < 0 || s.Denominator > MaxRows)
                        throw Bad("Invalid source-scope denominator.");
                }
                // A zero or absent denominator means the source makes no coverage claim, so the
                // scope fields are required only when it is positive.
                if (s.Denominator > 0 && (s.Scope == "" || s.Edition == "" || s.DenominatorEvidence == ""))
                    throw Bad("Coverage needs an explicit scope, edition and denominator evidence.");
                // This rejects repeated identifiers within one bundle; identifiers that repeat
                // across bundles are handled by Merge.
                if (data.Sources.ContainsKey(s.Id)) throw Bad("Duplicate source identifier.");
                data.Sources.Add(s.Id, s);
            }

            t = ReadTable(folder, "parts", true,
                new[] { "number", "name", "source", "page", "status" }, budget);
            // Each parts row needs a normalisable number, a known source and one of the five
            // status words; the category column is optional.
            foreach (string[] row in t.Rows) {
                var p = new DeutzPartEvidence {
                    Number = PartNumber("DEUTZ", t.Get(row, "number")),
                    Name = t.Get(row, "name"),
                    Category = t.Get(row, "category"),
                    SourceId = t.Get(row, "source"),
                    Page = t.Get(row, "page"),
                    Status = t.Get(row, "status")
                };
                CheckedSource(data, p.SourceId, true);
                if (new[] { "listed", "current", "candidate", "superseded", "remanufactured" }
                        .Contains(p.Status) == false)
                    throw Bad("Invalid reference status.");
                data.Parts.Add(p);
            }

            t = ReadTable(folder, "relations", false,
                new[] { "from_brand", "from_number", "relation", "to_brand", "to_number", "source", "page" },
                budget);
            foreach (string[] row in t.Rows) {
                var r = new DeutzRelation {
                    FromBrand = Brand(t.Get(row, "from_brand")),
                    ToBrand = Brand(t.Get(row, "to_brand")),
                    Relation = t.Get(row, "relation"),
                    SourceId = t.Get(row, "source"),
                    Page = t.Get(row, "page"),
                    Note = t.Get(row, "note")
                };
                // Numbers are checked against the canonical brand, so a row giving the brand as
                // "deutz" still needs an eight-digit number.
                r.FromNumber = PartNumber(r.FromBrand, t.Get(row, "from_number"));
                r.ToNumber = PartNumber(r.ToBrand, t.Get(row, "to_number"));
                CheckedSource(data, r.SourceId, true);
                if (!new[] { "replaced_by", "recon_of", "supplier_equivalent", "candidate", "contains" }.Contains(r.Relation))
                    throw Bad("An explicit supported relation type is required.");
                // Supplier-to-supplier rows are rejected, so every relation has at least one
                // home-brand endpoint to be indexed under.
                if (r.FromBrand != "DEUTZ" && r.ToBrand != "DEUTZ")
                    throw Bad("A relation must identify its DEUTZ endpoint.");
                // Both numbers are already normalised, so "0117 8561" and "01178561" under the
                // same brand count as the same reference.
                if (r.FromBrand == r.ToBrand && r.FromNumber == r.ToNumber)
                    throw Bad("A reference cannot point to itself.");
                // Only supplier_equivalent, candidate and contains may link a supplier reference.
                if (r.Relation == "replaced_by" || r.Relation == "recon_of")
                    if (r.FromBrand != "DEUTZ" || r.ToBrand != "DEUTZ")
                        throw Bad("DEUTZ supersession and remanufacturing records require two DEUTZ endpoints.");
                data.Relations.Add(r);
            }

            t = ReadTable(folder, "applications", false,
                new[] { "number", "family", "model", "serial_from", "serial_to", "source", "page" }, budget);
            foreach (string[] row in t.Rows) {
                var a = new DeutzApplication {
                    Number = PartNumber("DEUTZ", t.Get(row, "number")),
                    Family = t.Get(row, "family"), Model = t.Get(row, "model"),
                    SerialFrom = t.Get(row, "serial_from"), SerialTo = t.Get(row, "serial_to"),
                    SourceId = t.Get(row, "source"), Page = t.Get(row, "page"), Note = t.Get(row, "note")
                };
                CheckedSource(data, a.SourceId, true);
                if (a.Family == "" && a.Model == "") throw Bad("An application needs a published family or model.");
                // Either serial boundary may be empty to leave that end of the range open; a value
                // that is present must be letters, digits and hyphens, at most 64 characters.
                if ((a.SerialFrom != "" && !Regex.IsMatch(a.SerialFrom, "^[A-Za-z0-9-]{1,64}$")) ||
                    (a.SerialTo != "" && !Regex.IsMatch(a.SerialTo, "^[A-Za-z0-9-]{1,64}$")))
                    throw Bad("Invalid published engine serial boundary.");
                long lower, upper;
                // The order is checked only when both bounds parse as long. For example, "2000" to
                // "1000" is rejected, but "A2000" to "1000" is not compared.
                if (long.TryParse(a.SerialFrom, out lower) && long.TryParse(a.SerialTo, out upper)
                        && lower > upper) throw Bad("Engine serial boundaries are reversed.");
                data.Applications.Add(a);
            }
            return Validate(data);
        }
        /// <summary>
        /// Text forbids control characters in every stored field, so no value can contain a tab.
        /// The joined string is therefore an unambiguous key and also a ready table line.
        /// </summary>
        private static string Key(params string[] values) {
            return string.Join("\t", values);
        }
        /// <summary>
        /// An evidence row is identified by number, source and page; duplicates under that key must
        /// agree on name, category and status.
        /// </summary>
        private static string PartKey(DeutzPartEvidence p) {
            return Key(p.Number, p.SourceId, p.Page);
        }
        /// <summary>
        /// Note is left out of the key so that Unique can treat two rows differing only in Note as
        /// a conflict rather than as two relations.
        /// </summary>
        private static string LinkKey(DeutzRelation r) {
            return Key(r.FromBrand, r.FromNumber, r.Relation, r.ToBrand, r.ToNumber, r.SourceId, r.Page);
        }
        private static string FitKey(DeutzApplication a) {
            return Key(a.Number, a.Family, a.Model, a.SerialFrom, a.SerialTo, a.SourceId, a.Page);
        }
        /// <summary>
        /// The full serialised source row. It serves both as the sources.tsv line, in the header
        /// order used at 513, and as the immutability check in Merge. A missing denominator is
        /// written as "0", which reads back as zero.
        /// </summary>
        private static string SourceValue(DeutzSource s) {
            return Key(s.Id, s.Title, s.Publisher, s.Url, s.Published, s.Verified, s.Rights, s.Evidence,
                s.Scope, s.Edition, s.Denominator.ToString(CultureInfo.InvariantCulture), s.DenominatorEvidence);
        }
        /// <summary>
        /// Shared by ReadBundle and Merge, so a merged catalogue passes the same checks as a single
        /// bundle. Parts are deduplicated first, because the number set built from them is what
        /// relations and applications must refer to. Then come the relation and application
        /// deduplication, the total row cap, the index builds and the per-source denominator check.
        /// </summary>
        private static Snapshot Validate(Snapshot data) {
            var parts = new Dictionary<string, DeutzPartEvidence>(StringComparer.Ordinal);
            foreach (DeutzPartEvidence p in data.Parts) {
                string k = PartKey(p);
                DeutzPartEvidence old;
                if (parts.TryGetValue(k, out old)) {
                    if (old.Name != p.Name || old.Category != p.Category || old.Status != p.Status)
                        throw Bad("Conflicting duplicate reference evidence.");
                } else parts.Add(k, p);
            }
            data.Parts = parts.Values.ToList();
            var numbers = new HashSet<string>(data.Parts.Select(p => p.Number), StringComparer.Ordinal);
            data.ByNumber = data.Parts.GroupBy(p => p.Number, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
            foreach (DeutzRelation r in data.Relations) {
                if ((r.FromBrand == "DEUTZ" && !numbers.Contains(r.FromNumber)) ||
                    (r.ToBrand == "DEUTZ" && !numbers.Contains(r.ToNumber)))
                    throw Bad("A relation refers to a DEUTZ number missing from parts.tsv.");
            }
            foreach (DeutzApplication a in data.Applications)
                if (!numbers.Contains(a.Number)) throw Bad("An application refers to a missing DEUTZ reference.");
            data.Relations = Unique(data.Relations, LinkKey, r => r.Note, "relation");
            data.Applications = Unique(data.Applications, FitKey, a => a.Note, "application");
            // Deduplicate before indexing so repeated source rows do not
            // multiply the catalogue's total-size defence against expansion.
            if ((long)data.Parts.Count + data.Relations.Count + data.Applications.Count + data.Sources.Count > MaxRows)
                throw Bad("The catalogue exceeds the total row limit.");
            // Home-brand endpoints are indexed under their number; a supplier endpoint maps to the
            // home number on the other side. For example, supplier "AB-12" supplier_equivalent
            // 01178561 files the row under "01178561" and adds "01178561" to
            // ByVendorNumber["AB-12"]. A replaced_by row between two home numbers is filed under
            // both.
            data.RelationsByNumber = new Dictionary<string, List<DeutzRelation>>(StringComparer.Ordinal);
            data.ByVendorNumber = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (DeutzRelation r in data.Relations) {
                if (r.FromBrand == "DEUTZ") IndexRelation(data, r.FromNumber, r);
                if (r.ToBrand == "DEUTZ") IndexRelation(data, r.ToNumber, r);
                if (r.FromBrand != "DEUTZ") IndexVendor(data, r.FromNumber, r.ToNumber);
                if (r.ToBrand != "DEUTZ") IndexVendor(data, r.ToNumber, r.FromNumber);
            }
            data.ApplicationsByNumber = data.Applications.GroupBy(a => a.Number, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
            // Counts distinct numbers per source, so one number cited on several pages counts
            // once. A source with no parts gets 0 from TryGetValue, and a denominator of 0
            // disables the check.
            var refCounts = data.Parts.GroupBy(p => p.SourceId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Select(p => p.Number).Distinct(StringComparer.Ordinal).Count(), StringComparer.Ordinal);
            foreach (DeutzSource s in data.Sources.Values) {
                int c; refCounts.TryGetValue(s.Id, out c);
                if (s.Denominator > 0 && c > s.Denominator)
                    throw Bad("Reference count exceeds its documented source-scope denominator.");
            }
            return data;
        }
        /// <summary>
        /// Get-or-create of the relation list for one home-brand number.
        /// </summary>
        private static void IndexRelation(Snapshot data, string number, DeutzRelation link) {
            List<DeutzRelation> rows;
            if (!data.RelationsByNumber.TryGetValue(number, out rows)) {
                rows = new List<DeutzRelation>();
                data.RelationsByNumber.Add(number, rows);
            }
            rows.Add(link);
        }
        /// <summary>
        /// Get-or-create of the home-number set for one supplier reference; the set ignores
        /// repeats.
        /// </summary>
        private static void IndexVendor(Snapshot data, string vendor, string number) {
            HashSet<string> numbers;
            if (!data.ByVendorNumber.TryGetValue(vendor, out numbers)) {
                numbers = new HashSet<string>(StringComparer.Ordinal);
                data.ByVendorNumber.Add(vendor, numbers);
            }
            numbers.Add(number);
        }
        /// <summary>
        /// The first row for each key is kept. A later row with the same key must have identical
        /// content, here its Note, or the import fails with the given label.
        /// </summary>
        private static List<T> Unique<T>(IEnumerable<T> rows, Func<T, string> key,
                Func<T, string> content, string label) {
            var seen = new Dictionary<string, T>(StringComparer.Ordinal);
            foreach (T r in rows) {
                string k = key(r);
                T old;
                if (seen.TryGetValue(k, out old)) {
                    if (content(old) != content(r)) throw Bad("Conflicting duplicate " + label + " evidence.");
                } else seen.Add(k, r);
            }
            return seen.Values.ToList();
        }
        /// <summary>
        /// A store with no pointer file reads as empty. The trimmed pointer must match the name
        /// pattern ImportBundle generates: eight digits, T, six digits, Z, a hyphen and 32
        /// lowercase hex characters. This leaves no room for path separators or "..", so the read
        /// stays under generations. Local use is allowed because stored generations may hold
        /// local-use sources admitted at import.
        /// </summary>
        private Snapshot ReadCurrent() {
            OrdinaryPath(directory);
            string pointer = Path.Combine(directory, "current.txt");
            if (!File.Exists(pointer)) return new Snapshot();
            // The pointer is only a tiny generation name; never let a damaged
            // or replaced file turn into an unbounded read/allocation.
            if (new FileInfo(pointer).Length > 128) throw Bad("Invalid generation pointer.");
            string id = File.ReadAllText(pointer, Utf8).Trim();
            if (!Regex.IsMatch(id, "^[0-9]{8}T[0-9]{6}Z-[a-f0-9]{32}$")) throw Bad("Invalid generation identifier.");
            return ReadBundle(Path.Combine(Path.Combine(directory, "generations"), id), true);
        }
        /// <summary>
        /// Old sources go in first; an incoming source with an existing identifier must serialise
        /// identically. Rows are simply concatenated, and Validate removes duplicates, so
        /// re-importing the same bundle adds nothing.
        /// </summary>
        private static Snapshot Merge(Snapshot old, Snapshot added) {
            var combined = new Snapshot();
            foreach (DeutzSource s in old.Sources.Values) combined.Sources.Add(s.Id, s);
            foreach (DeutzSource s in added.Sources.Values) {
                DeutzSource previous;
                if (combined.Sources.TryGetValue(s.Id, out previous)) {
                    if (SourceValue(previous) != SourceValue(s))
                        throw Bad("Source metadata is immutable; use a new source identifier for a revised edition or licence.");
                } else combined.Sources.Add(s.Id, s);
            }
            combined.Parts.AddRange(old.Parts); combined.Parts.AddRange(added.Parts);
            combined.Relations.AddRange(old.Relations); combined.Relations.AddRange(added.Relations);
            combined.Applications.AddRange(old.Applications); combined.Applications.AddRange(added.Applications);
            return Validate(combined);
        }

        /// <summary>
        /// The bundle is parsed and validated before the lock is taken, so a bad bundle fails
        /// without blocking other writers. Under the exclusive write.lock handle, the current
        /// generation is re-read from disk rather than taken from state, so the merge builds on the
        /// latest published generation. The new generation is written, re-read to verify it,
        /// recorded in import.tsv, and only then published through current.txt.
        /// </summary>
        public DeutzImportReport ImportBundle(string bundleDirectory, bool allowLocalUse) {
            WriteGuard();
            Snapshot added = ReadBundle(Path.GetFullPath(bundleDirectory), allowLocalUse);
            OrdinaryPath(directory);
            Directory.CreateDirectory(directory);
            using (var lockHandle = new FileStream(Path.Combine(directory, "write.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                Snapshot old = ReadCurrent();
                Snapshot merged = Merge(old, added);
                var report = new DeutzImportReport {
                    AddedReferences = merged.Parts.Select(p => p.Number).Distinct().Count() -
                        old.Parts.Select(p => p.Number).Distinct().Count(),
                    AddedEvidence = merged.Parts.Count - old.Parts.Count,
                    AddedRelations = merged.Relations.Count - old.Relations.Count,
                    AddedApplications = merged.Applications.Count - old.Applications.Count,
                    AddedSources = merged.Sources.Count - old.Sources.Count
                };
                // When nothing new arrived, no generation is written; state is refreshed to the
                // generation just read.
                if (report.AddedEvidence == 0 && report.AddedRelations == 0 && report.AddedApplications == 0 && report.AddedSources == 0) {
                    state = old;
                    return report;
                }
                // Matches the pattern ReadCurrent requires. The UTC timestamp sorts folder names
                // by creation time, and the GUID in "N" form keeps names from the same second
                // apart.
                string gen = DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N");
                string generations = Path.Combine(directory, "generations");
                OrdinaryPath(generations);
                Directory.CreateDirectory(generations);
                string target = Path.Combine(generations, gen);
                Directory.CreateDirectory(target);
                WriteTables(target, merged);
                // The result is discarded. A failure here throws before current.txt is touched, so
                // readers keep the previous generation.
                ReadBundle(target, true); // verify before publication
                // The write permission is checked again immediately before the audit record and
                // pointer switch; if it fails here, current.txt is unchanged.
                WriteGuard();
                // The audit row sits inside the generation folder, which ReadBundle never reads.
                // The actor passes through Text, so an actor name containing control characters
                // aborts publication.
                File.WriteAllText(Path.Combine(target, "import.tsv"),
                    "time_utc\tactor\tadded_references\tadded_evidence\tadded_relations\tadded_applications\n" +
                    Key(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), Text(EmployeeAccess.CurrentActor),
                        report.AddedReferences.ToString(CultureInfo.InvariantCulture),
                        report.AddedEvidence.ToString(CultureInfo.InvariantCulture), report.AddedRelations.ToString(CultureInfo.InvariantCulture),
                        report.AddedApplications.ToString(CultureInfo.InvariantCulture)) + "\n", Utf8);
                string current = Path.Combine(directory, "current.txt");
                // The pointer is written to a uniquely named temporary file and then swapped in.
                // File.Replace keeps the old pointer as previous-<guid>.txt, and Move handles the
                // first import, where no pointer exists to replace.
                string tmp = Path.Combine(directory, "current-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(tmp, gen + "\n", Utf8);
                if (File.Exists(current))
                    File.Replace(tmp, current, Path.Combine(directory, "previous-" + Guid.NewGuid().ToString("N") + ".txt"));
                else File.Move(tmp, current);
                // The in-memory state changes only after the pointer on disk names the new
                // generation.
                state = merged;
                report.Generation = gen;
                return report;
            }
        }
        /// <summary>
        /// CreateNew throws if the file already exists, so a table is never overwritten.
        /// Flush(true) also flushes operating-system buffers before the generation is published.
        /// WriteLine ends lines with Environment.NewLine, which may be CRLF; BoundedLine strips the
        /// CR on reading.
        /// </summary>
        private static void TableWrite(string folder, string name, string header, IEnumerable<string> rows) {
            using (var fs = new FileStream(Path.Combine(folder, name + ".tsv"), FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var w = new StreamWriter(fs, Utf8)) {
                w.WriteLine(header);
                foreach (string r in rows) w.WriteLine(r);
                w.Flush(); fs.Flush(true);
            }
        }
        /// <summary>
        /// Column order matches the headers ReadBundle expects, so any written folder can be
        /// re-read or imported. Sources are sorted by Id, and parts by number, source and page;
        /// relations and applications keep their list order. Only plain .tsv files are written.
        /// </summary>
        private static void WriteTables(string folder, Snapshot data) {
            TableWrite(folder, "sources", "id\ttitle\tpublisher\turl\tpublished\tverified\trights\tevidence\tscope\tedition\tdenominator\tdenominator_evidence",
                data.Sources.Values.OrderBy(s => s.Id).Select(SourceValue));
            TableWrite(folder, "parts", "number\tname\tcategory\tsource\tpage\tstatus",
                data.Parts.OrderBy(p => p.Number).ThenBy(p => p.SourceId).ThenBy(p => p.Page)
                .Select(p => Key(p.Number, p.Name, p.Category, p.SourceId, p.Page, p.Status)));
            TableWrite(folder, "relations", "from_brand\tfrom_number\trelation\tto_brand\tto_number\tsource\tpage\tnote",
                data.Relations.Select(r => Key(r.FromBrand, r.FromNumber, r.Relation, r.ToBrand, r.ToNumber, r.SourceId, r.Page, r.Note)));
            TableWrite(folder, "applications", "number\tfamily\tmodel\tserial_from\tserial_to\tsource\tpage\tnote",
                data.Applications.Select(a => Key(a.Number, a.Family, a.Model, a.SerialFrom, a.SerialTo, a.SourceId, a.Page, a.Note)));
        }

        /// <summary>
        /// Requires the "data.export" permission. When redistributable is set, the export is
        /// refused if any local-use source is present; otherwise everything in the current state is
        /// written, local-use data included. The destination must not exist yet.
        /// </summary>
        public void ExportBundle(string destination, bool redistributable) {
            ReadGuard(); EmployeeAccess.Require("data.export");
            if (redistributable && !CanRedistribute)
                throw Bad("This catalogue contains local-use sources and cannot be redistributed.");
            destination = Path.GetFullPath(destination);
            OrdinaryPath(destination);
            if (Directory.Exists(destination) || File.Exists(destination))
                throw Bad("Export needs a new destination directory; existing files are never overwritten.");
            Directory.CreateDirectory(destination);
            WriteTables(destination, state);
        }

        /// <summary>
        /// Convenience overload with no family filter and candidates included.
        /// </summary>
        public List<DeutzPart> Search(string query, int limit) {
            return Search(query, "", true, limit);
        }
        /// <summary>
        /// Query and family pass through Text, and limit must be 1 to 2000. A one-character query
        /// returns nothing, while an empty query with no family matches every part up to the limit.
        /// A query that normalises to a number matches that number's evidence; otherwise each
        /// space-separated word must appear, ignoring case, in the number, name or category. For
        /// example, "filter oil" finds a part named "Oil filter". In both cases, numbers related to
        /// the whole query as a supplier reference are added.
        /// </summary>
        public List<DeutzPart> Search(string query, string family, bool includeCandidates, int limit) {
            ReadGuard();
            query = Text(query); family = Text(family);
            if (limit < 1 || limit > 2000) throw new ArgumentOutOfRangeException("limit");
            if (query.Length == 1) return new List<DeutzPart>();
            var snapshot = state;
            string number = NormalizeNumber(query);
            string[] words = query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            HashSet<string> vendorMatches = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> vendorNumbers;
            // ByVendorNumber ignores case, so "ab-12" finds entries stored as "AB-12".
            if (query != "" && snapshot.ByVendorNumber.TryGetValue(query, out vendorNumbers)) {
                foreach (string n in vendorNumbers) {
                    // With candidates excluded, a vendor hit is kept only if some non-candidate
                    // relation links this home number to the query on its supplier side.
                    // RelationsByNumber has an entry for n because the same relation that fed
                    // IndexVendor also fed IndexRelation.
                    if (!includeCandidates) {
                        List<DeutzRelation> links = snapshot.RelationsByNumber[n];
                        if (!links.Any(r => r.Relation != "candidate" &&
                            ((r.FromBrand != "DEUTZ" && string.Equals(r.FromNumber, query, StringComparison.OrdinalIgnoreCase)) ||
                             (r.ToBrand != "DEUTZ" && string.Equals(r.ToNumber, query, StringComparison.OrdinalIgnoreCase)))))
                            continue;
                    }
                    vendorMatches.Add(n);
                }
            }
            // Null means no family filter; otherwise the set holds the numbers having an
            // application whose family or model contains the filter text, ignoring case.
            HashSet<string> familyMatches = family == "" ? null :
                new HashSet<string>(snapshot.Applications.Where(a =>
                        a.Family.IndexOf(family, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        a.Model.IndexOf(family, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(a => a.Number), StringComparer.Ordinal);
            IEnumerable<DeutzPartEvidence> source = snapshot.Parts;
            // For a number query, only that number's evidence and the vendor matches are scanned
            // instead of every part.
            if (number != null) {
                var candidateNumbers = new HashSet<string>(vendorMatches, StringComparer.Ordinal) { number };
                source = candidateNumbers.Where(n => snapshot.ByNumber.ContainsKey(n))
                    .SelectMany(n => snapshot.ByNumber[n]);
            }
            // The candidate filter works per evidence row. A number with one candidate row and one
            // current row still matches through the current row.
            var matches = source.Where(p =>
                    (includeCandidates || p.Status != "candidate") && (familyMatches == null || familyMatches.Contains(p.Number)) &&
                    (vendorMatches.Contains(p.Number) || (number == null
                        ? words.All(w => (p.Number + " " + p.Name + " " + p.Category).IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)
                        : p.Number == number)));
            // Take runs before MakePart, so only the returned parts are assembled; numbers are all
            // eight digits, so the ordering is numeric order.
            return matches.Select(p => p.Number).Distinct(StringComparer.Ordinal).OrderBy(n => n)
                .Take(limit).Select(n => MakePart(snapshot, n)).ToList();
        }
        /// <summary>
        /// Name and category come from the first evidence row with a non-empty name, or from the
        /// first row if none has one. Status is that row's value when all rows agree, otherwise
        /// "mixed". Row order follows the deduplicated parts list.
        /// </summary>
        private static DeutzPart MakePart(Snapshot snapshot, string number) {
            var evidence = snapshot.ByNumber[number].Select(p => p.Copy()).ToList();
            var best = evidence.FirstOrDefault(p => p.Name != "") ?? evidence.First();
            return new DeutzPart {
                Number = number, Name = best.Name, Category = best.Category,
                Status = evidence.Select(p => p.Status).Distinct().Count() == 1 ? best.Status : "mixed",
                Evidence = evidence
            };
        }
        /// <summary>
        /// An input that does not normalise, or an unknown number, gives an empty list; otherwise
        /// the list holds every relation with this number as a home-brand endpoint.
        /// </summary>
        public List<DeutzRelation> Relations(string number) {
            ReadGuard();
            number = NormalizeNumber(number); if (number == null) return new List<DeutzRelation>();
            List<DeutzRelation> rows; return state.RelationsByNumber.TryGetValue(number, out rows)
                ? rows.Select(r => r.Copy()).ToList() : new List<DeutzRelation>();
        }
        /// <summary>
        /// Returns Copy() results for this number's applications, or an empty list when the input
        /// does not normalise or has none.
        /// </summary>
        public List<DeutzApplication> Applications(string number) {
            ReadGuard();
            number = NormalizeNumber(number); List<DeutzApplication> rows;
            return number != null && state.ApplicationsByNumber.TryGetValue(number, out rows)
                ? rows.Select(a => a.Copy()).ToList() : new List<DeutzApplication>();
        }
        /// <summary>
        /// All totals come from one captured snapshot. Per-source rows are ordered by Id, with the
        /// same distinct-number count Validate uses, and 0 for sources without parts. So whenever
        /// Denominator is positive, References cannot exceed it.
        /// </summary>
        public DeutzCoverage GetCoverage() {
            ReadGuard();
            var snapshot = state;
            var result = new DeutzCoverage {
                TotalReferences = snapshot.ByNumber.Count,
                TotalRelations = snapshot.Relations.Count,
                TotalApplications = snapshot.Applications.Count,
                TotalSources = snapshot.Sources.Count
            };
            var counts = snapshot.Parts.GroupBy(p => p.SourceId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Select(p => p.Number).Distinct(StringComparer.Ordinal).Count(), StringComparer.Ordinal);
            foreach (DeutzSource source in snapshot.Sources.Values.OrderBy(s => s.Id)) {
                int c; counts.TryGetValue(source.Id, out c);
                result.Rows.Add(new DeutzSourceCoverage {
                    SourceId = source.Id, Scope = source.Scope, Edition = source.Edition,
                    DenominatorEvidence = source.DenominatorEvidence, Denominator = source.Denominator, References = c
                });
            }
            return result;
        }
    }
}
