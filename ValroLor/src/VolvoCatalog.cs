/*
 * Keeps a versioned, file-based catalogue of Volvo part references, each backed by a named source.
 * Bundles of tab-separated tables (sources, parts, relations, applications, aliases) are parsed
 * within size and row limits. Each cell is cleaned, each row is checked against its source's
 * rights, and the result is folded into a Snapshot by Validate. ImportBundle merges a new bundle
 * with the live generation and writes a new generations folder. It then switches current.txt to
 * that folder. Readers use the in-memory Snapshot held in state, which Reload or an import
 * replaces as a whole.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor
{
    public sealed class VolvoCatalog
    {
        /// <summary>
        /// MaxRows caps the non-blank rows read across all tables of one bundle, and also the
        /// merged total. MaxLine caps the characters in one line. MaxField caps one cell before it
        /// is trimmed.
        /// </summary>
        private const int MaxRows = 200000, MaxLine = 16384, MaxField = 4096;
        /// <summary>
        /// MaxFileBytes is checked against the size on disk, which for a .gz table is the
        /// compressed size. MaxExpandedChars caps the decoded characters read across all tables of
        /// one bundle, so a small archive cannot expand without limit.
        /// </summary>
        private const long MaxFileBytes = 64L * 1024 * 1024, MaxExpandedChars = 128L * 1024 * 1024;
        /// <summary>
        /// No byte order mark is written, and throwOnInvalidBytes makes reading fail on malformed
        /// UTF-8 instead of substituting characters.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private readonly string directory;
        private readonly bool readOnly;
        /// <summary>
        /// Replaced as a whole, never changed in place. Readers such as ReadSnapshot and
        /// GetCoverage copy the reference into a local first, so each call works on one snapshot
        /// even if an import swaps it meanwhile.
        /// </summary>
        private Snapshot state = new Snapshot();
        /// <summary>
        /// Compared after Trim and ToUpperInvariant, so only these exact upper-case division names
        /// count as Volvo.
        /// </summary>
        private static readonly string[] VolvoBrands = {
            "VOLVO", "VOLVO TRUCKS", "VOLVO BUS", "VOLVO CE", "VOLVO PENTA", "VOLVO CARS", "VOLVO BM"
        };
        /// <summary>
        /// Parsed catalogue data. ByNumber groups part evidence by Identity (brand, tab,
        /// upper-cased number), so several source rows for one printed number form one reference.
        /// </summary>
        private sealed class Snapshot
        {
            internal readonly Dictionary<string, VolvoSource> Sources = new Dictionary<string, VolvoSource>(StringComparer.Ordinal);
            internal List<VolvoPartEvidence> Parts = new List<VolvoPartEvidence>();
            internal List<VolvoRelation> Relations = new List<VolvoRelation>();
            internal List<VolvoApplication> Applications = new List<VolvoApplication>();
            internal List<VolvoAlias> Aliases = new List<VolvoAlias>();
            internal Dictionary<string, List<VolvoPartEvidence>> ByNumber = new Dictionary<string, List<VolvoPartEvidence>>(StringComparer.Ordinal);
        }
        private sealed class Table
        {
            internal Dictionary<string, int> Columns;
            internal readonly List<string[]> Rows = new List<string[]>();
            /// <summary>
            /// A column missing from the header yields an empty string. That is how optional
            /// columns such as note, category or published read as absent, and why an optional
            /// table that is missing entirely reads as empty.
            /// </summary>
            internal string Get(string[] row, string name)
            {
                int index;
                return Columns.TryGetValue(name, out index) ? row[index] : "";
            }
        }
        /// <summary>
        /// Shared across every table read for one bundle, so the character and row limits apply to
        /// the bundle as a whole, not to each file.
        /// </summary>
        private sealed class ReadBudget { internal long Chars; internal int Rows; }
        public static string DefaultDirectory
        {
            get { return Path.Combine(ImsStore.DefaultFolder(), "volvo-catalog"); }
        }
        public string DirectoryPath { get { ReadGuard(); return directory; } }
        /// <summary>
        /// Counts distinct brand-and-number references, not evidence rows; two sources listing the
        /// same number count once.
        /// </summary>
        public int PartsCount { get { ReadGuard(); return state.ByNumber.Count; } }
        public List<VolvoSource> Sources
        {
            get
            {
                ReadGuard();
                // Ordered by id and returned as copies made through Copy.
                return state.Sources.Values.OrderBy(s => s.Id).Select(s => s.Copy()).ToList();
            }
        }
        public bool CanRedistribute
        {
            get
            {
                ReadGuard();
                // True unless some source is local-use; with no sources at all, All returns true.
                return state.Sources.Values.All(s => s.Rights == "distributable" || s.Rights == "reference-only");
            }
        }
        public VolvoCatalog(string storeDirectory) : this(storeDirectory, false)
        {
        }
        /// <summary>
        /// Only fixes the absolute path and the read-only flag; nothing is read from disk, so the
        /// instance holds an empty snapshot until Reload is called, which Load does.
        /// </summary>
        public VolvoCatalog(string storeDirectory, bool readOnly)
        {
            ReadGuard();
            this.readOnly = readOnly;
            if (string.IsNullOrWhiteSpace(storeDirectory)) throw new ArgumentException("A catalogue directory is required.");
            directory = Path.GetFullPath(storeDirectory);
        }
        private static void ReadGuard() { CatalogueCacheSources.Guard(); }
        private void WriteGuard()
        {
            // Runs the read guard first, then demands the data.write permission, and finally
            // refuses when this instance was opened read-only.
            ReadGuard(); EmployeeAccess.Require("data.write");
            if (readOnly) throw new UnauthorizedAccessException("The catalogue is read-only in this workspace.");
        }
        public static VolvoCatalog Load(string storeDirectory)
        {
            var catalog = new VolvoCatalog(storeDirectory);
            catalog.Reload();
            return catalog;
        }

        public static VolvoCatalog Load(string storeDirectory, bool readOnly)
        {
            var catalog = new VolvoCatalog(storeDirectory, readOnly);
            catalog.Reload();
            return catalog;
        }
        /// <summary>
        /// A failed read throws before the assignment, so the previous snapshot stays in place.
        /// </summary>
        public void Reload() { ReadGuard(); state = ReadCurrent(); }

        public VolvoCatalogSnapshot ReadSnapshot()
        {
            ReadGuard();
            var data = state;
            return new VolvoCatalogSnapshot
            {
                Sources = data.Sources.Values.Select(s => s.Copy()).ToList(),
                Parts = data.Parts.Select(p => p.Copy()).ToList(),
                Relations = data.Relations.Select(r => r.Copy()).ToList(),
                Applications = data.Applications.Select(a => a.Copy()).ToList(),
                Aliases = data.Aliases.Select(a => a.Copy()).ToList()
            };
        }

        public static bool IsVolvoBrand(string brand)
        {
            // Null returns false. Example: "  volvo penta " trims and upper-cases to "VOLVO
            // PENTA", which is in the list.
            return brand != null && VolvoBrands.Contains(brand.Trim().ToUpperInvariant());
        }

        public static string NormalizeBrand(string brand)
        {
            // Brand throws on empty or over-long values and on unlisted VOLVO-prefixed names. The
            // extra check here also rejects other brands such as "ACME", which Brand would accept.
            var norm = Brand(brand);
            if (!IsVolvoBrand(norm)) throw Bad("An explicit supported Volvo division is required.");
            return norm;
        }
        public static string NormalizeNumber(string value)
        {
            // Turns the exceptions from Text into null, so callers get null for empty, over-long,
            // control-bearing or formula-like input. Example: "-123" starts with '-', so Text
            // throws and the result is null.
            try { value = Text(value); return value.Length > 0 && value.Length <= 100 ? value : null; } catch (InvalidDataException) { return null; }
        }
        /// <summary>
        /// The case-insensitive form used in every identity and dedup key: "ab12" and "AB12" give
        /// the same key.
        /// </summary>
        public static string NumberKey(string value) { value = NormalizeNumber(value); return value == null ? null : value.ToUpperInvariant(); }
        /// <summary>
        /// Joins the normalised brand and number key with a tab, for example "VOLVO\tAB12". Tabs
        /// cannot appear inside a field, because Text rejects control characters.
        /// </summary>
        private static string Identity(string brand, string number) { return Brand(brand) + "\t" + NumberKey(number); }
        private static string Brand(string value)
        {
            value = Text(value).ToUpperInvariant();
            // Non-Volvo brands pass as long as they do not begin with VOLVO, so relations can name
            // other makers. A value like "VOLVO XYZ" is refused, so a misspelt division cannot
            // pass as a third-party brand.
            if (value.Length == 0 || value.Length > 100 || (value.StartsWith("VOLVO", StringComparison.Ordinal) && !IsVolvoBrand(value))) throw Bad("A relation needs an explicit supported brand.");
            return value;
        }
        private static string PartNumber(string brand, string number)
        {
            string value = NormalizeNumber(number);
            // Any number that NormalizeNumber maps to null ends here, including empty ones and
            // ones longer than 100 characters after trimming.
            if (value == null) throw Bad("A full printed part number of 1-100 characters is required.");
            return value;
        }
        private static InvalidDataException Bad(string message) { return new InvalidDataException("VOLVO catalogue: " + message); }
        private static string Text(string value)
        {
            // The length and character checks run before trimming. Control, format (invisible) and
            // surrogate characters are refused, so text outside the Basic Multilingual Plane is
            // rejected too.
            value = value ?? "";
            if (value.Length > MaxField || value.Any(c => char.IsControl(c) || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Surrogate)) throw Bad("Invalid, invisible or excessively long field.");
            value = value.Trim();
            // After trimming, a leading '=', '+', '-' or '@' is refused, because spreadsheet
            // software would read the cell as a formula.
            if (value.Length > 0 && "=+-@".IndexOf(value[0]) >= 0) throw Bad("Formula-like field prefixes are not allowed.");
            return value;
        }
        /// <summary>
        /// Empty is allowed and means unknown. Because the format is fixed, later ordinal string
        /// comparisons of two dates match their calendar order.
        /// </summary>
        private static string DateText(string value) { value = Text(value); DateTime date; if (value != "" && !DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) throw Bad("Dates must use YYYY-MM-DD."); return value; }
        private static bool ReversedNumericRange(string lower, string upper)
        {
            // Only all-digit values are compared; anything else, including an empty boundary, is
            // never called reversed.
            if (!Regex.IsMatch(lower, "^[0-9]+$") || !Regex.IsMatch(upper, "^[0-9]+$")) return false;
            // Leading zeros are dropped so that length decides first. Example: "00120" against
            // "99" becomes "120" against "99", three digits against two, so the range is reversed.
            // "120" against "130" has equal length and compares ordinally as not reversed.
            string a = lower.TrimStart('0'), b = upper.TrimStart('0');
            return a.Length > b.Length || (a.Length == b.Length && string.CompareOrdinal(a, b) > 0);
        }
        private static string Url(string value)
        {
            value = Text(value); Uri uri;
            // Needs an absolute http or https address with no user name or password part.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.UserInfo != "" || (uri.Scheme != "https" && uri.Scheme != "http")) throw Bad("A source requires a public HTTP(S) provenance URL.");
            return value;
        }
        private static string SourceId(string value)
        {
            value = Text(value);
            // One to 96 characters, starting with a letter or digit, then letters, digits, '_',
            // '.' or '-'.
            if (!Regex.IsMatch(value, @"^[A-Za-z0-9][A-Za-z0-9_.-]{0,95}$")) throw Bad("Invalid source identifier.");
            return value;
        }
        private static void OrdinaryPath(string path)
        {
            // Walks from the full path up to the root and refuses any existing component marked as
            // a reparse point. Components that do not exist yet are skipped, so a path to a file
            // still to be created can be checked.
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current))
            {
                if (File.Exists(current) || Directory.Exists(current))
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                        throw Bad("Catalogue paths cannot contain symbolic links or junctions.");
                string parent = Path.GetDirectoryName(current);
                // Path.GetDirectoryName returns null at a root, which ends the loop. The equality
                // test is a second stop in case a parent ever equals its child.
                if (parent == current) return;
                current = parent;
            }
        }
        private static string BoundedLine(TextReader reader, ReadBudget budget)
        {
            var text = new StringBuilder();
            int ch;
            while ((ch = reader.Read()) != -1)
            {
                // Every character read counts against the shared budget, including the newline
                // itself.
                if (++budget.Chars > MaxExpandedChars) throw Bad("The catalogue exceeds the total expanded size limit.");
                if (ch == '\n') break;
                // Checked before appending, so a line holds at most MaxLine characters, counting a
                // trailing '\r' that is removed afterwards.
                if (text.Length >= MaxLine) throw Bad("A table row exceeds the length limit.");
                text.Append((char)ch);
            }
            // Null only at end of stream with nothing read. A last line without a newline is still
            // returned, and an empty line gives "".
            if (ch == -1 && text.Length == 0) return null;
            if (text.Length > 0 && text[text.Length - 1] == '\r') text.Length--;
            return text.ToString();
        }
        private static Table ReadTable(string folder, string name, bool required, string[] requiredColumns, ReadBudget budget)
        {
            string file = Path.Combine(folder, name + ".tsv"), gz = file + ".gz";
            // Supplying both a plain and a .gz copy would leave it unclear which one counts, so
            // the pair is refused; otherwise the plain file is used when present, then the
            // compressed one.
            if (File.Exists(file) && File.Exists(gz)) throw Bad("Both plain and compressed versions of a table were supplied.");
            if (!File.Exists(file)) file = gz;
            if (!File.Exists(file))
            {
                if (required) throw Bad("Missing " + name + ".tsv.");
                // A missing optional table gives no columns and no rows. Get then returns "" for
                // any column name, and the row loops in ReadBundle simply do nothing.
                return new Table { Columns = new Dictionary<string, int>(StringComparer.Ordinal) };
            }
            OrdinaryPath(file);
            if (new FileInfo(file).Length > MaxFileBytes) throw Bad("A table exceeds the file size limit.");
            var table = new Table { Columns = new Dictionary<string, int>(StringComparer.Ordinal) };
            using (FileStream raw = File.OpenRead(file))
            using (Stream stream = file.EndsWith(".gz", StringComparison.Ordinal) ? (Stream)new GZipStream(raw, CompressionMode.Decompress) : raw)
            using (var reader = new StreamReader(stream, Utf8, true))
            {
                string header = BoundedLine(reader, budget);
                if (header == null) throw Bad("A table has no header.");
                string[] heads = header.Split('\t');
                // At most 32 columns. Header names pass through Text and must be unique and
                // non-empty; the position of each name becomes its index for Get.
                if (heads.Length > 32) throw Bad("Too many columns.");
                for (int i = 0; i < heads.Length; i++) { string c = Text(heads[i]); if (c == "" || table.Columns.ContainsKey(c)) throw Bad("Empty or duplicate column."); table.Columns.Add(c, i); }
                foreach (string column in requiredColumns) if (!table.Columns.ContainsKey(column)) throw Bad("Missing column " + column + " in " + name + ".");
                string line;
                while ((line = BoundedLine(reader, budget)) != null)
                {
                    // Blank lines are skipped and do not count toward the row limit.
                    if (line.Trim().Length == 0) continue;
                    if (++budget.Rows > MaxRows) throw Bad("The catalogue exceeds the total row limit.");
                    string[] cells = line.Split('\t');
                    // Every row must have exactly as many cells as the header, so Get never
                    // indexes past the end of a row.
                    if (cells.Length != heads.Length) throw Bad("A table row has an incorrect number of columns.");
                    for (int i = 0; i < cells.Length; i++) cells[i] = Text(cells[i]);
                    table.Rows.Add(cells);
                }
            }
            return table;
        }
        /// <summary>
        /// Resolves a row's source id, which must name a source in this same bundle. Every call in
        /// ReadBundle passes true, so a reference-only source can never back a stored row.
        /// </summary>
        private static VolvoSource CheckedSource(Snapshot data, string id, bool hasContent)
        {
            VolvoSource source;
            if (!data.Sources.TryGetValue(SourceId(id), out source)) throw Bad("An evidence row refers to an unknown source.");
            if (hasContent && source.Rights == "reference-only") throw Bad("A reference-only source cannot supply stored catalogue rows.");
            return source;
        }
        /// <summary>
        /// Sources are read first because each later table checks its source column against them.
        /// Relations, applications and aliases are optional tables. Cross-table checks and
        /// deduplication are left to Validate.
        /// </summary>
        private static Snapshot ReadBundle(string folder, bool allowLocalUse)
        {
            OrdinaryPath(folder);
            var data = new Snapshot();
            var budget = new ReadBudget();
            var sources = ReadTable(folder, "sources", true, new[] { "id", "title", "publisher", "url", "rights", "evidence" }, budget);
            foreach (string[] r in sources.Rows)
            {
                var source = new VolvoSource { Id = SourceId(sources.Get(r,"id")), Title = sources.Get(r,"title"), Publisher = sources.Get(r,"publisher"), Url = Url(sources.Get(r,"url")), Published = DateText(sources.Get(r,"published")), Verified = DateText(sources.Get(r,"verified")), Rights = sources.Get(r,"rights"), Evidence = sources.Get(r,"evidence"), Scope = sources.Get(r, "scope"), Edition = sources.Get(r, "edition"), DenominatorEvidence = sources.Get(r, "denominator_evidence") };
                if (source.Title == "" || source.Publisher == "") throw Bad("A source needs a title and publisher.");
                // An ordinal comparison is valid here because DateText only lets through
                // YYYY-MM-DD.
                if (source.Published != "" && source.Verified != "" && string.CompareOrdinal(source.Verified, source.Published) < 0) throw Bad("A source cannot be verified before its known publication date.");
                if (source.Rights != "reference-only" && source.Rights != "local-use" && source.Rights != "distributable") throw Bad("Source rights must be explicitly established; unknown rights cannot be imported.");
                // Any source that can back stored rows needs an evidence text of at least 8
                // characters.
                if (source.Rights != "reference-only" && source.Evidence.Length < 8) throw Bad("Stored catalogue data needs recorded use evidence.");
                // A local-use source is accepted only when the caller allows it. Generations
                // already stored are re-read with permission, so this only affects imports and
                // round-trip checks.
                if (source.Rights == "local-use" && !allowLocalUse) throw Bad("This bundle is restricted to local licensed use.");
                string denominator = sources.Get(r, "denominator");
                // NumberStyles.None admits only plain digits, so signs, spaces and separators
                // fail. Zero or an empty cell means no denominator is declared.
                if (denominator != "" && (!int.TryParse(denominator, NumberStyles.None, CultureInfo.InvariantCulture, out source.Denominator) || source.Denominator < 0 || source.Denominator > MaxRows)) throw Bad("Invalid source-scope denominator.");
                // A positive denominator is used for coverage, so it must come with a scope, an
                // edition and evidence for the count.
                if (source.Denominator > 0 && (source.Scope == "" || source.Edition == "" || source.DenominatorEvidence == "")) throw Bad("Coverage needs an explicit scope, edition and denominator evidence.");
                if (data.Sources.ContainsKey(source.Id)) throw Bad("Duplicate source identifier.");
                data.Sources.Add(source.Id, source);
            }
            var parts = ReadTable(folder, "parts", true, new[] { "brand", "number", "name", "source", "page", "status" }, budget);
            foreach (string[] r in parts.Rows)
            {
                // The brand must be a listed Volvo division, and the number must normalise to
                // between 1 and 100 characters.
                var part = new VolvoPartEvidence { Brand = NormalizeBrand(parts.Get(r,"brand")), Number = PartNumber(parts.Get(r, "brand"), parts.Get(r,"number")), Name = parts.Get(r,"name"), Category = parts.Get(r, "category"), SourceId = parts.Get(r,"source"), Page = parts.Get(r,"page"), Status = parts.Get(r,"status") };
                CheckedSource(data, part.SourceId, true);
                if (part.Page == "") throw Bad("Stored part evidence needs a source location.");
                // Status must be one of the five listed words exactly; the check is
                // case-sensitive.
                if (!new[]{"listed","current","candidate","superseded","remanufactured"}.Contains(part.Status)) throw Bad("Invalid reference status.");
                data.Parts.Add(part);
            }
            var relations = ReadTable(folder, "relations", false, new[] { "from_brand", "from_number", "relation", "to_brand", "to_number", "source", "page" }, budget);
            foreach (string[] r in relations.Rows)
            {
                var rel = new VolvoRelation { FromBrand = Brand(relations.Get(r,"from_brand")), ToBrand = Brand(relations.Get(r,"to_brand")), Relation = relations.Get(r,"relation"), SourceId = relations.Get(r,"source"), Page = relations.Get(r,"page"), Note = relations.Get(r,"note") };
                rel.FromNumber = PartNumber(rel.FromBrand, relations.Get(r, "from_number"));
                rel.ToNumber = PartNumber(rel.ToBrand, relations.Get(r, "to_number"));
                CheckedSource(data, rel.SourceId, true);
                if (rel.Page == "") throw Bad("Stored comparison evidence needs a source location.");
                if (!new[]{"replaced_by","recon_of","supplier_equivalent","candidate","contains"}.Contains(rel.Relation)) throw Bad("An explicit supported relation type is required.");
                // Either endpoint may name another maker, but at least one must be a Volvo
                // division. Validate later requires each Volvo endpoint to exist in parts.
                if (!IsVolvoBrand(rel.FromBrand) && !IsVolvoBrand(rel.ToBrand)) throw Bad("A relation must identify its VOLVO endpoint.");
                // Compares by normalised brand and upper-cased number key, so "ab12" pointing to
                // "AB12" under the same brand also counts as pointing to itself.
                if (rel.FromBrand == rel.ToBrand && NumberKey(rel.FromNumber) == NumberKey(rel.ToNumber)) throw Bad("A reference cannot point to itself.");
                if ((rel.Relation == "replaced_by" || rel.Relation == "recon_of") && (!IsVolvoBrand(rel.FromBrand) || !IsVolvoBrand(rel.ToBrand))) throw Bad("VOLVO supersession and remanufacturing records require two VOLVO endpoints.");
                data.Relations.Add(rel);
            }
            var apps = ReadTable(folder, "applications", false, new[] { "brand", "number", "family", "model", "serial_from", "serial_to", "source", "page" }, budget);
            foreach (string[] r in apps.Rows)
            {
                var app = new VolvoApplication { Brand = NormalizeBrand(apps.Get(r,"brand")), Number = PartNumber(apps.Get(r, "brand"), apps.Get(r,"number")), Family = apps.Get(r,"family"), Model = apps.Get(r,"model"), SerialFrom = apps.Get(r,"serial_from"), SerialTo = apps.Get(r,"serial_to"), SourceId = apps.Get(r,"source"), Page = apps.Get(r,"page"), Note = apps.Get(r,"note") };
                CheckedSource(data, app.SourceId, true);
                if (app.Page == "") throw Bad("Stored application evidence needs a source location.");
                if (app.Family == "" && app.Model == "") throw Bad("An application needs a published family or model.");
                // Serial boundaries are optional; when present they are 1 to 64 letters, digits or
                // hyphens.
                if ((app.SerialFrom != "" && !Regex.IsMatch(app.SerialFrom, @"^[A-Za-z0-9-]{1,64}$")) || (app.SerialTo != "" && !Regex.IsMatch(app.SerialTo, @"^[A-Za-z0-9-]{1,64}$"))) throw Bad("Invalid published engine serial boundary.");
                if (ReversedNumericRange(app.SerialFrom, app.SerialTo)) throw Bad("Engine serial boundaries are reversed.");
                data.Applications.Add(app);
            }
            var aliases = ReadTable(folder, "aliases", false, new[] { "brand", "number", "alias", "source", "page", "note" }, budget);
            foreach (string[] r in aliases.Rows)
            {
                var alias = new VolvoAlias { Brand = NormalizeBrand(aliases.Get(r, "brand")), Number = PartNumber(aliases.Get(r, "brand"), aliases.Get(r, "number")), Alias = PartNumber(aliases.Get(r, "brand"), aliases.Get(r, "alias")), SourceId = aliases.Get(r, "source"), Page = aliases.Get(r, "page"), Note = aliases.Get(r, "note") };
                CheckedSource(data, alias.SourceId, true);
                // The alias must differ from the original after upper-casing, and the note must
                // have at least 8 characters.
                if (alias.Page == "" || alias.Note.Length < 8 || NumberKey(alias.Number) == NumberKey(alias.Alias)) throw Bad("An alias needs an explicit distinct printed pair, source location and evidence note.");
                data.Aliases.Add(alias);
            }
            return Validate(data);
        }
        private static string Key(params string[] values) { return string.Join("\t", values); }
        /// <summary>
        /// Dedup key for part evidence: the same number cited at the same source location is one
        /// row, whatever its case.
        /// </summary>
        private static string PartKey(VolvoPartEvidence p) { return Key(p.Brand,NumberKey(p.Number),p.SourceId,p.Page); }
        private static string LinkKey(VolvoRelation r)
        {
            return Key(r.FromBrand,NumberKey(r.FromNumber),r.Relation,r.ToBrand,NumberKey(r.ToNumber),r.SourceId,r.Page);
        }
        private static string FitKey(VolvoApplication a) { return Key(a.Brand,NumberKey(a.Number),a.Family,a.Model,a.SerialFrom,a.SerialTo,a.SourceId,a.Page); }
        private static string AliasKey(VolvoAlias a) { return Key(a.Brand,NumberKey(a.Number),NumberKey(a.Alias),a.SourceId,a.Page); }
        /// <summary>
        /// Serialises every source field in the column order of the sources header, and serves as
        /// both the written row and the equality test in Merge. A missing denominator is written as
        /// "0", which reads back as no denominator.
        /// </summary>
        private static string SourceValue(VolvoSource s) { return Key(s.Id,s.Title,s.Publisher,s.Url,s.Published,s.Verified,s.Rights,s.Evidence,s.Scope,s.Edition,s.Denominator.ToString(CultureInfo.InvariantCulture),s.DenominatorEvidence); }
        /// <summary>
        /// Shared by ReadBundle and Merge. Parts are deduplicated first, so the set of known
        /// references is built from unique evidence; relations, applications and aliases are then
        /// checked against it and deduplicated.
        /// </summary>
        private static Snapshot Validate(Snapshot data)
        {
            var parts = new Dictionary<string, VolvoPartEvidence>(StringComparer.Ordinal);
            foreach (VolvoPartEvidence p in data.Parts)
            {
                string key = PartKey(p); VolvoPartEvidence old;
                if (parts.TryGetValue(key, out old))
                {
                    // Repeated part evidence is kept once only when name, category and status
                    // agree; any difference is a conflict, not an update.
                    if (old.Name != p.Name || old.Category != p.Category || old.Status != p.Status) throw Bad("Conflicting duplicate reference evidence.");
                }
                else parts.Add(key, p);
            }
            data.Parts = parts.Values.ToList();
            var exact = new HashSet<string>(data.Parts.Select(p=>Identity(p.Brand,p.Number)), StringComparer.Ordinal);
            // ByNumber and exact use the same Identity key, so PartsCount and the cross-table
            // checks agree on what one reference is.
            data.ByNumber = data.Parts.GroupBy(p=>Identity(p.Brand,p.Number), StringComparer.Ordinal).ToDictionary(g=>g.Key, g=>g.ToList(), StringComparer.Ordinal);
            // Only Volvo endpoints must exist in parts; a third-party endpoint needs no matching
            // part row.
            foreach (VolvoRelation r in data.Relations) if ((IsVolvoBrand(r.FromBrand) && !exact.Contains(Identity(r.FromBrand,r.FromNumber))) || (IsVolvoBrand(r.ToBrand) && !exact.Contains(Identity(r.ToBrand,r.ToNumber)))) throw Bad("A relation refers to a VOLVO number missing from parts.tsv.");
            foreach (VolvoApplication a in data.Applications) if (!exact.Contains(Identity(a.Brand,a.Number))) throw Bad("An application refers to a missing VOLVO reference.");
            foreach (VolvoAlias alias in data.Aliases) if (!exact.Contains(Identity(alias.Brand,alias.Number))) throw Bad("An alias refers to a missing scoped Volvo original.");
            data.Aliases = Unique(data.Aliases, AliasKey, a=>a.Note, "alias");
            data.Relations = Unique(data.Relations, LinkKey, r=>r.Note, "relation");
            data.Applications = Unique(data.Applications, FitKey, a=>a.Note, "application");
            // Counted after deduplication, in long so that the sum cannot overflow.
            if ((long)data.Parts.Count + data.Relations.Count + data.Applications.Count + data.Aliases.Count + data.Sources.Count > MaxRows) throw Bad("The catalogue exceeds the total row limit.");
            // For each source, the number of distinct references it backs. Example: a source with
            // denominator 2 that lists AB1, AB2 and AB3 has 3 references, so the check below
            // throws.
            var distinct = data.Parts.GroupBy(p => p.SourceId, StringComparer.Ordinal).ToDictionary(g=>g.Key, g=>g.Select(p=>Identity(p.Brand,p.Number)).Distinct(StringComparer.Ordinal).Count(), StringComparer.Ordinal);
            // A source backing no parts keeps the default of 0 from TryGetValue.
            foreach (VolvoSource source in data.Sources.Values) { int ignored; distinct.TryGetValue(source.Id, out ignored); if (source.Denominator > 0 && ignored > source.Denominator) throw Bad("Reference count exceeds its documented source-scope denominator."); }
            return data;
        }
        /// <summary>
        /// Keeps the first row seen for each key. A later row with the same key must carry the same
        /// content, here the note, or the whole read fails.
        /// </summary>
        private static List<T> Unique<T>(IEnumerable<T> rows, Func<T,string> key, Func<T,string> content, string label)
        {
            var map = new Dictionary<string,T>(StringComparer.Ordinal);
            foreach (T row in rows)
            {
                string k = key(row); T old;
                if (map.TryGetValue(k, out old)) { if (content(old) != content(row)) throw Bad("Conflicting duplicate " + label + " evidence."); }
                else map.Add(k,row);
            }
            return map.Values.ToList();
        }
        private Snapshot ReadCurrent()
        {
            // Both the store folder and the pointer file are checked for links before anything is
            // read.
            OrdinaryPath(directory);
            string pointer = Path.Combine(directory, "current.txt");
            OrdinaryPath(pointer);
            // No pointer means no import has been made yet, so the catalogue is empty rather than
            // failing.
            if (!File.Exists(pointer)) return new Snapshot();
            if (new FileInfo(pointer).Length > 128) throw Bad("Invalid generation pointer.");
            string generation = File.ReadAllText(pointer, Utf8).Trim();
            // The strict pattern, a timestamp then a dash and 32 lowercase hex digits, leaves no
            // room for path separators or "..", so the pointer can only name a folder directly
            // under generations.
            if (!Regex.IsMatch(generation, @"^[0-9]{8}T[0-9]{6}Z-[a-f0-9]{32}$")) throw Bad("Invalid generation identifier.");
            // Stored generations may contain local-use sources, so they are always read with that
            // permission.
            return ReadBundle(Path.Combine(Path.Combine(directory, "generations"), generation), true);
        }
        private static Snapshot Merge(Snapshot old, Snapshot added)
        {
            var result = new Snapshot();
            // Old sources go in first. A source id that appears again must match field for field,
            // so the rights or edition of a stored source cannot change.
            foreach (VolvoSource source in old.Sources.Values) result.Sources.Add(source.Id, source);
            foreach (VolvoSource source in added.Sources.Values)
            {
                VolvoSource previous;
                if (result.Sources.TryGetValue(source.Id, out previous)) { if (SourceValue(previous) != SourceValue(source)) throw Bad("Source metadata is immutable; use a new source identifier for a revised edition or licence."); }
                else result.Sources.Add(source.Id, source);
            }
            // Old rows come before added ones, so when Validate or Unique meets a duplicate, the
            // stored row is the one kept.
            result.Parts.AddRange(old.Parts); result.Parts.AddRange(added.Parts);
            result.Relations.AddRange(old.Relations); result.Relations.AddRange(added.Relations);
            result.Applications.AddRange(old.Applications); result.Applications.AddRange(added.Applications);
            result.Aliases.AddRange(old.Aliases); result.Aliases.AddRange(added.Aliases);
            return Validate(result);
        }
        public VolvoImportReport ImportBundle(string bundleDirectory, bool allowLocalUse)
        {
            WriteGuard();
            // The bundle is fully parsed and checked before the lock is taken, so a bad bundle
            // never touches the store.
            Snapshot added = ReadBundle(Path.GetFullPath(bundleDirectory), allowLocalUse);
            OrdinaryPath(directory); Directory.CreateDirectory(directory); OrdinaryPath(Path.Combine(directory,"write.lock"));
            // FileShare.None keeps any other process from opening the lock file while an import is
            // in progress; a second importer fails at this point with an I/O error.
            using (new FileStream(Path.Combine(directory,"write.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                // The current generation is re-read under the lock, so the merge starts from the
                // latest data and not from an older in-memory state.
                Snapshot old = ReadCurrent(), merged = Merge(old, added);
                // AddedReferences counts new distinct brand-and-number identities. The other
                // fields are row-count differences after deduplication, so rows already stored add
                // nothing.
                var report = new VolvoImportReport {
                    AddedReferences = merged.Parts.Select(p=>Identity(p.Brand,p.Number)).Distinct().Count() - old.Parts.Select(p=>Identity(p.Brand,p.Number)).Distinct().Count(),
                    AddedEvidence = merged.Parts.Count - old.Parts.Count,
                    AddedRelations = merged.Relations.Count - old.Relations.Count,
                    AddedApplications = merged.Applications.Count - old.Applications.Count,
                    AddedAliases = merged.Aliases.Count - old.Aliases.Count,
                    AddedSources = merged.Sources.Count - old.Sources.Count
                };
                // When nothing new arrives, no generation is written, and the state is brought up
                // to date with what is on disk.
                if (report.AddedEvidence == 0 && report.AddedRelations == 0 && report.AddedApplications == 0 && report.AddedAliases == 0 && report.AddedSources == 0) { state = old; return report; }
                // The Guid in "N" format gives 32 lowercase hex digits, which keeps generation
                // names unique even within the same second.
                string generation = DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N");
                string generations = Path.Combine(directory,"generations"); OrdinaryPath(generations); Directory.CreateDirectory(generations);
                string folder = Path.Combine(generations, generation); Directory.CreateDirectory(folder);
                WriteTables(folder, merged);
                // Reads the written folder back through the same checks, so a generation that
                // could not be loaded later is caught before the pointer moves to it.
                ReadBundle(folder, true);
                // Permission is checked again just before the commit, so a permission that was
                // lost during the import stops the pointer switch.
                WriteGuard();
                // Writes an audit record of who imported and how much. The actor name passes
                // through Text, so a name with control characters or a formula prefix aborts the
                // import.
                File.WriteAllText(Path.Combine(folder,"import.tsv"), "time_utc\tactor\tadded_references\tadded_evidence\tadded_relations\tadded_applications\n" + Key(DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture), Text(EmployeeAccess.CurrentActor), report.AddedReferences.ToString(CultureInfo.InvariantCulture), report.AddedEvidence.ToString(CultureInfo.InvariantCulture), report.AddedRelations.ToString(CultureInfo.InvariantCulture), report.AddedApplications.ToString(CultureInfo.InvariantCulture)) + "\n", Utf8);
                string current = Path.Combine(directory,"current.txt"), temp = Path.Combine(directory, "current-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(temp, generation + "\n", Utf8);
                // The new pointer is fully written to a temporary file first and then swapped in.
                // File.Replace keeps the old pointer as a previous-*.txt backup, so readers see
                // either the old generation or the new one, never a partial file.
                if (File.Exists(current)) File.Replace(temp, current, Path.Combine(directory, "previous-" + Guid.NewGuid().ToString("N") + ".txt")); else File.Move(temp, current);
                // The in-memory state changes only after the pointer has switched, so an earlier
                // failure leaves the instance on its old snapshot.
                state = merged;
                report.Generation = generation;
                return report;
            }
        }
        private static void TableWrite(string folder, string name, string header, IEnumerable<string> rows)
        {
            // CreateNew fails if the file already exists, so a table is never overwritten.
            // Flush(true) pushes the data to disk before the generation is verified and committed.
            using (var raw = new FileStream(Path.Combine(folder,name+".tsv"), FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(raw, Utf8)) { writer.WriteLine(header); foreach (string row in rows) writer.WriteLine(row); writer.Flush(); raw.Flush(true); }
        }
        private static void WriteTables(string folder, Snapshot data)
        {
            TableWrite(folder, "sources", "id\ttitle\tpublisher\turl\tpublished\tverified\trights\tevidence\tscope\tedition\tdenominator\tdenominator_evidence", data.Sources.Values.OrderBy(s=>s.Id).Select(SourceValue));
            // Parts are written in a stable order by number, source and page; the other tables
            // keep their merged order.
            TableWrite(folder, "parts", "brand\tnumber\tname\tcategory\tsource\tpage\tstatus", data.Parts.OrderBy(p=>p.Number).ThenBy(p=>p.SourceId).ThenBy(p=>p.Page).Select(p=>Key(p.Brand,p.Number,p.Name,p.Category,p.SourceId,p.Page,p.Status)));
            TableWrite(folder, "relations", "from_brand\tfrom_number\trelation\tto_brand\tto_number\tsource\tpage\tnote", data.Relations.Select(r=>Key(r.FromBrand,r.FromNumber,r.Relation,r.ToBrand,r.ToNumber,r.SourceId,r.Page,r.Note)));
            TableWrite(folder, "applications", "brand\tnumber\tfamily\tmodel\tserial_from\tserial_to\tsource\tpage\tnote", data.Applications.Select(a=>Key(a.Brand,a.Number,a.Family,a.Model,a.SerialFrom,a.SerialTo,a.SourceId,a.Page,a.Note)));
            TableWrite(folder, "aliases", "brand\tnumber\talias\tsource\tpage\tnote", data.Aliases.Select(a=>Key(a.Brand,a.Number,a.Alias,a.SourceId,a.Page,a.Note)));
        }
        public void ExportBundle(string destination, bool redistributable)
        {
            ReadGuard();
            EmployeeAccess.Require("data.export");
            // A redistributable export is refused when any source is local-use. A plain export is
            // allowed to include local-use data.
            if (redistributable && !CanRedistribute) throw Bad("This catalogue contains local-use sources and cannot be redistributed.");
            destination = Path.GetFullPath(destination);
            OrdinaryPath(destination);
            // The destination must not exist yet. Together with CreateNew in TableWrite, this
            // means no file is ever overwritten.
            if (Directory.Exists(destination) || File.Exists(destination)) throw Bad("Export needs a new destination directory; existing files are never overwritten.");
            Directory.CreateDirectory(destination);
            // Writes the snapshot held in memory, so it reflects the last Reload or import, not
            // whatever is on disk now.
            WriteTables(destination, state);
        }
        public VolvoCoverage GetCoverage()
        {
            ReadGuard();
            Snapshot data = state;
            var coverage = new VolvoCoverage { TotalReferences = data.ByNumber.Count, TotalRelations = data.Relations.Count, TotalApplications = data.Applications.Count, TotalAliases = data.Aliases.Count, TotalSources = data.Sources.Count };
            // References are counted as distinct identities per source, matching the denominator
            // check in Validate. A reference-only source always shows 0, since it cannot back
            // stored rows.
            foreach (VolvoSource source in data.Sources.Values.OrderBy(s => s.Id)) coverage.Rows.Add(new VolvoSourceCoverage { SourceId = source.Id, Scope = source.Scope, Edition = source.Edition, DenominatorEvidence = source.DenominatorEvidence, Denominator = source.Denominator, References = data.Parts.Where(p => p.SourceId == source.Id).Select(p => Identity(p.Brand,p.Number)).Distinct(StringComparer.Ordinal).Count() });
            return coverage;
        }
    }
}
