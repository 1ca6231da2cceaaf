/*
 * Persists validated US Census import query results in a SQLite file under the business folder,
 * keeping one current retrieval per query scope. Save checks a report against its own query and
 * source URLs, splits it into retrieval metadata (time, summary, coverage) and time-independent
 * content, and stores the content once per scope and revision under a SHA-256 fingerprint.
 * ListSaved and Load read the current head of each scope back, re-checking sizes, hashes and the
 * same scope rules before returning anything. Save, ListSaved and Load each hold the instance
 * lock, open their own connection and re-check access through Guard at several points, while
 * reflection and XML bounds cap every payload on the way in and out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace ValroLor
{
    /// <summary>Bounded presentation-free Census store. Observations remain source-exact.</summary>
    public sealed class CensusMarketStore : IDisposable
    {
        private const int ApplicationId = 1263227986;
        /// <summary>
        /// 8 MiB cap, in UTF-8 bytes, for the strings of a whole report and for its stored content
        /// XML.
        /// </summary>
        private const int PayloadLimit = 8388608;
        /// <summary>
        /// 64 KiB cap for a snapshot header XML and for the summary text.
        /// </summary>
        private const int HeaderLimit = 65536;
        /// <summary>
        /// Number of distinct scopes (rows of census_heads) Save accepts; ListSaved fails if it
        /// finds more.
        /// </summary>
        private const int MaximumScopes = 1000;
        /// <summary>
        /// Cap on rows in census_retrievals; each accepted new retrieval adds one, and this class
        /// never deletes any.
        /// </summary>
        private const int MaximumRetrievals = 10000;
        /// <summary>
        /// Cap on observations per report and on the length of any list met by Walk.
        /// </summary>
        private const int MaximumRows = 2000;
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// Shared by all instances; one XmlSerializer per type is kept, guarded by locking the
        /// dictionary itself.
        /// </summary>
        private static readonly Dictionary<Type, XmlSerializer> Serializers = new Dictionary<Type, XmlSerializer>();
        /// <summary>
        /// Serializes Save, ListSaved, Load and Dispose on one instance.
        /// </summary>
        private readonly object sync = new object();
        public readonly string Folder;
        public readonly string DatabasePath;
        private bool disposed;

        public CensusMarketStore(string businessFolder)
        {
            // The database always lives in an Opportunities subfolder of the full business path;
            // nothing is created until the first Save.
            if (String.IsNullOrWhiteSpace(businessFolder)) throw new ArgumentException("Choose an active business folder.");
            Folder = Path.Combine(Path.GetFullPath(businessFolder), "Opportunities");
            DatabasePath = Path.Combine(Folder, "us-market.sqlite3");
        }

        /// <summary>
        /// Called before and between steps, so a disposed store or lost access stops an operation
        /// midway; writes ask OpportunityAccess for write access, reads for read access.
        /// </summary>
        private void Guard(bool write)
        {
            if (disposed) throw new ObjectDisposedException("CensusMarketStore");
            if (write) OpportunityAccess.RequireWrite();
            else OpportunityAccess.RequireRead();
        }

        private static string S(string value) { return value ?? ""; }

        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 bytes, always 64 characters; used as the content
        /// fingerprint.
        /// </summary>
        private static string Hash(string value)
        {
            using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Reflection bounds every string and node before manual or system serialization.</summary>
        private static void Bounds(object value, int limit)
        {
            // Byte and node counters are shared across the whole walk, so the budget applies to
            // the sum of all strings, not to each one.
            int bytes = 0, nodes = 0;
            Walk(value, 0, limit, ref bytes, ref nodes);
        }

        /// <summary>
        /// Visits strings, IList items and public instance fields, recursing up to depth 12 and
        /// 65000 nodes in total; nulls are ignored, value types end the branch, and properties are
        /// not visited.
        /// </summary>
        private static void Walk(object value, int depth, int limit, ref int bytes, ref int nodes)
        {
            if (value == null) return;
            if (depth > 12 || ++nodes > 65000) throw new ArgumentException("Census evidence contains too much structure.");
            string text = value as string;
            if (text != null)
            {
                // Checks against what is left: with a 65536 limit and 60000 bytes already counted,
                // a 6000-byte string fails because 6000 > 5536. The Length test rejects huge
                // strings before counting their bytes.
                if (text.Length > limit || Encoding.UTF8.GetByteCount(text) > limit - bytes) throw new ArgumentException("Census evidence exceeds its payload budget.");
                bytes += Encoding.UTF8.GetByteCount(text); return;
            }
            IList list = value as IList;
            if (list != null)
            {
                if (list.Count > MaximumRows) throw new ArgumentException("Census evidence contains too many observations.");
                foreach (object child in list) Walk(child, depth + 1, limit, ref bytes, ref nodes);
                return;
            }
            // Numbers, dates, enums and other structs carry no strings to count.
            if (value.GetType().IsValueType) return;
            foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)) Walk(field.GetValue(value), depth + 1, limit, ref bytes, ref nodes);
        }

        private static XmlSerializer Serializer(Type type)
        {
            lock (Serializers)
            {
                XmlSerializer value;
                if (!Serializers.TryGetValue(type, out value)) { value = new XmlSerializer(type); Serializers.Add(type, value); }
                return value;
            }
        }

        /// <summary>
        /// Bounds the object graph, then serializes into a writer capped at limit characters;
        /// XmlSerializer wraps exceptions raised while writing, including LimitedWriter's, in
        /// InvalidOperationException, which becomes an ArgumentException here.
        /// </summary>
        private static string Pack<T>(T value, int limit)
        {
            Bounds(value, limit);
            LimitedWriter writer = new LimitedWriter(limit);
            XmlSerializer serializer = Serializer(typeof(T));
            // The serializer instance is locked while in use; newlines are written as character
            // entities so they survive a round trip unchanged.
            try { using (XmlWriter x = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = true, NewLineHandling = NewLineHandling.Entitize })) lock (serializer) serializer.Serialize(x, value); }
            catch (InvalidOperationException) { throw new ArgumentException("Census evidence has invalid XML or exceeds its payload budget."); }
            string result = writer.ToString();
            // The writer counts UTF-16 characters but the budget is in UTF-8 bytes, so non-ASCII
            // text can pass the writer and still fail here.
            if (Encoding.UTF8.GetByteCount(result) > limit) throw new ArgumentException("Census XML exceeds its payload budget.");
            return result;
        }

        /// <summary>
        /// Reads in two passes with DTDs prohibited and no resolver: the first only counts depth
        /// (over 16) and elements (over 65000), so a deep or huge document is refused before the
        /// serializer builds objects, and the result is walked by Bounds again.
        /// </summary>
        private static T Unpack<T>(string xml, int limit)
        {
            // Empty text is refused too, which is how a column blanked by Bounded for being
            // oversized surfaces as an error.
            if (String.IsNullOrEmpty(xml) || xml.Length > limit || Encoding.UTF8.GetByteCount(xml) > limit) throw new InvalidDataException("Saved Census evidence exceeds its bounded payload budget.");
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = limit, MaxCharactersFromEntities = 1024 };
            try
            {
                using (XmlReader pre = XmlReader.Create(new StringReader(xml), settings))
                {
                    int nodes = 0;
                    while (pre.Read()) { if (pre.Depth > 16 || pre.NodeType == XmlNodeType.Element && ++nodes > 65000) throw new InvalidDataException("Saved Census evidence contains too much structure."); }
                }
                XmlSerializer serializer = Serializer(typeof(T));
                using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings)) {
                    // ArgumentException from Bounds maps to InvalidDataException below, so callers
                    // see one exception type for bad stored data; the pre-pass's own
                    // InvalidDataException passes through unchanged.
                    lock (serializer) { T value = (T)serializer.Deserialize(reader); Bounds(value, limit); return value; } 
                }
            }
            catch (XmlException) { throw new InvalidDataException("Saved Census XML is invalid. Original evidence has not been changed."); }
            catch (InvalidOperationException) { throw new InvalidDataException("Saved Census XML is invalid. Original evidence has not been changed."); }
            catch (ArgumentException) { throw new InvalidDataException("Saved Census evidence is oversized or invalid."); }
        }

        /// <summary>
        /// Builds a SQL expression returning the column only when its byte length is at most limit,
        /// else an empty string, so an oversized value is never loaded whole. Example:
        /// Bounded("r.summary", 65536) gives CASE WHEN length(CAST(r.summary AS BLOB))&lt;=65536
        /// THEN r.summary ELSE '' END. Callers pass only fixed column names, which are pasted in as
        /// SQL text.
        /// </summary>
        private static string Bounded(string column, int limit)
        {
            return "CASE WHEN length(CAST(" + column + " AS BLOB))<=" + limit.ToString(IC) + " THEN " + column + " ELSE '' END";
        }

        /// <summary>
        /// Errors from ROLLBACK are swallowed so the caller's catch block rethrows the original
        /// failure.
        /// </summary>
        private static void Rollback(FairSqliteDb db) { try { db.Execute("ROLLBACK"); } catch {} }

        /// <summary>
        /// Returns null for a read when no file exists, so readers never create one; a write
        /// creates the folder and, for a new file, the schema, and every open then checks the
        /// application id and user_version 1.
        /// </summary>
        private FairSqliteDb Open(bool write)
        {
            Guard(write);
            bool existed = File.Exists(DatabasePath);
            if (!existed && !write) return null;
            if (!existed) { Guard(true); Directory.CreateDirectory(Folder); }
            Guard(write);
            FairSqliteDb db = new FairSqliteDb(DatabasePath, !write);
            try
            {
                if (!existed && write)
                {
                    // FULL synchronous mode and an immediate write lock are taken first, so the
                    // emptiness check and the schema build happen in one transaction.
                    db.Execute("PRAGMA synchronous=FULL"); db.Execute("BEGIN IMMEDIATE");
                    try
                    {
                        Guard(true);
                        // The file did not exist a moment earlier, so it must be a blank SQLite
                        // database; anything else, such as a file made by another writer in
                        // between, is refused untouched.
                        if (db.Scalar("PRAGMA application_id") != "0" || db.Scalar("PRAGMA user_version") != "0" || db.Scalar("SELECT count(*) FROM sqlite_master WHERE type='table'") != "0") throw new InvalidDataException("Unrecognized Census database; existing schema has not been changed.");
                        // Content is stored once per scope and revision; census_retrievals records
                        // each retrieval time against a content row; census_heads points each
                        // scope at its current retrieval.
                        db.Execute("CREATE TABLE census_content(scope_key TEXT NOT NULL,revision TEXT NOT NULL,payload_hash TEXT NOT NULL,payload_xml TEXT NOT NULL,PRIMARY KEY(scope_key,revision))");
                        db.Execute("CREATE TABLE census_retrievals(scope_key TEXT NOT NULL,retrieved_ticks INTEGER NOT NULL,revision TEXT NOT NULL,header_xml TEXT NOT NULL,summary TEXT NOT NULL,PRIMARY KEY(scope_key,retrieved_ticks),FOREIGN KEY(scope_key,revision) REFERENCES census_content(scope_key,revision))");
                        db.Execute("CREATE TABLE census_heads(scope_key TEXT PRIMARY KEY,revision TEXT NOT NULL,retrieved_ticks INTEGER NOT NULL,FOREIGN KEY(scope_key,retrieved_ticks) REFERENCES census_retrievals(scope_key,retrieved_ticks))");
                        // The application id and version are set inside the same transaction as
                        // the tables, so they are committed together or not at all.
                        db.Execute("PRAGMA application_id=" + ApplicationId.ToString(IC)); db.Execute("PRAGMA user_version=1"); Guard(true); db.Execute("COMMIT");
                    }
                    catch { Rollback(db); throw; }
                }
                // Applies to new and existing files alike; only version 1 is accepted.
                if (db.Scalar("PRAGMA application_id") != ApplicationId.ToString(IC) || db.Scalar("PRAGMA user_version") != "1") throw new InvalidDataException("This Census database needs a compatible version. Its schema has not been changed.");
                Guard(write); return db;
            }
            catch { db.Dispose(); throw; }
        }

        /// <summary>
        /// Checks a Census API URL's query parameters against the query: commodity, country and
        /// commodity level, exactly one month inside the query's year and month range, a measure of
        /// the query's flow, national totals and detail summary levels. An empty parameter set is
        /// tolerated only for the report URL (row false); a row URL without parameters fails at the
        /// first lookup.
        /// </summary>
        private static void Source(string url, CensusQuery query, string period, bool row)
        {
            Dictionary<string, string> source = OpportunityUsHttp.PublicQuery(url, true);
            if (source.Count == 0 && !row) return;
            string value, year, month;
            if (!source.TryGetValue("I_COMMODITY", out value) || value != query.Product.Trim() || !source.TryGetValue("CTY_CODE", out value) || value != query.Partner.Trim() || !source.TryGetValue("COMM_LVL", out value) || value != (query.Product.Trim().Length == 6 ? "HS6" : "HS10")) throw new ArgumentException("Census source URL does not match its exact product and origin scope.");
            // The month comes from time, or else from YEAR plus MONTH; when time is present any
            // YEAR or MONTH must agree. Example: time=2023-04 with MONTH=04 passes, with MONTH=05
            // it fails.
            if (source.TryGetValue("time", out value)) { if (source.TryGetValue("YEAR", out year) && !value.StartsWith(year + "-", StringComparison.Ordinal) || source.TryGetValue("MONTH", out month) && !value.EndsWith("-" + month, StringComparison.Ordinal)) throw new ArgumentException("Census month predicates conflict."); }
            else if (source.TryGetValue("YEAR", out year) && source.TryGetValue("MONTH", out month)) value = year + "-" + month;
            else throw new ArgumentException("Census source URL needs one explicit month.");
            int y, m;
            // Example: for query Year 2023, FromMonth 1, ToMonth 6, a URL for 2023-04 passes as
            // the report URL, but fails as the URL of a row whose Period is 2023-05.
            if (!Regex.IsMatch(value, "^[0-9]{4}-[0-9]{2}$") || !Int32.TryParse(value.Substring(0, 4), out y) || !Int32.TryParse(value.Substring(5, 2), out m) || y != query.Year || m < query.FromMonth || m > query.ToMonth || period != null && period != value) throw new ArgumentException("Census source URL lies outside its exact month scope.");
            // For flow "gen" the get list needs at least one field starting with GEN_, such as
            // GEN_VAL_MO.
            if (!source.TryGetValue("get", out value) || !value.Split(',').Any(v => v.StartsWith(query.Flow.Trim().ToUpperInvariant() + "_", StringComparison.Ordinal))) throw new ArgumentException("Census source URL does not retain its GEN/CON measure scope.");
            foreach (string key in new[] { "DISTRICT", "RP", "CTY_SUBCODE" }) if (!source.TryGetValue(key, out value) || value != "-") throw new ArgumentException("Census source URL must explicitly select national totals.");
            // CTY_CODE "-" requires SUMMARY_LVL2=HS; any other code requires HSCY.
            if (!source.TryGetValue("SUMMARY_LVL", out value) || value != "DET" || !source.TryGetValue("SUMMARY_LVL2", out value) || value != (source["CTY_CODE"] == "-" ? "HS" : "HSCY")) throw new ArgumentException("Census summary level conflicts with its origin partner.");
        }

        /// <summary>
        /// Used both before saving and after loading, so stored data must pass the same rules as
        /// fresh input; the revision is checked last against CensusIdentity.Revision computed from
        /// the report.
        /// </summary>
        private static void Validate(CensusReport report)
        {
            if (report == null || report.Dataset != "intltrade/imports/hs" || report.Observations == null || report.Observations.Count > MaximumRows || !report.ScopeComplete) throw new ArgumentException("Save one complete bounded official Census query scope.");
            // The report URL is checked without a period because it may span the whole month
            // range.
            CensusIdentity.Scope(report.Query); Source(report.SourceUrl, report.Query, null, false);
            if (report.RetrievedUtc.Kind != DateTimeKind.Utc || report.RetrievedUtc == DateTime.MinValue) throw new ArgumentException("Census retrieval time must be an explicit UTC instant.");
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (CensusObservation row in report.Observations)
            {
                if (row == null) throw new ArgumentException("Census observations cannot be null.");
                int y, m;
                // Rows are compared with the trimmed query fields and an upper-cased flow, while
                // the row fields themselves must already be exact.
                if (!Regex.IsMatch(S(row.Period), "^[0-9]{4}-[0-9]{2}$") || !Int32.TryParse(row.Period.Substring(0, 4), out y) || !Int32.TryParse(row.Period.Substring(5, 2), out m) || y != report.Query.Year || m < report.Query.FromMonth || m > report.Query.ToMonth || row.Product != report.Query.Product.Trim() || row.Partner != report.Query.Partner.Trim() || row.Flow != report.Query.Flow.Trim().ToUpperInvariant() || row.CommodityLevel != (row.Product.Length == 6 ? "HS6" : "HS10")) throw new ArgumentException("A Census observation lies outside its exact product/origin/month/flow scope.");
                // Allowed measures are GEN_ or CON_ followed by VAL_MO, CIF_MO, CHA_MO, QY1_MO or
                // QY2_MO, prefixed by the row's own flow; six-character products may not carry QY
                // measures.
                if (!Regex.IsMatch(S(row.Measure), "^(?:GEN|CON)_(?:VAL_MO|CIF_MO|CHA_MO|QY[12]_MO)$") || !row.Measure.StartsWith(row.Flow + "_", StringComparison.Ordinal) || row.Product.Length == 6 && row.Measure.IndexOf("_QY", StringComparison.Ordinal) >= 0) throw new ArgumentException("Unverified Census measure or unavailable HS6 quantity.");
                // The key covers every scope field, so two rows for the same month and measure are
                // rejected rather than combined.
                if (!seen.Add(row.Product + "|" + row.Partner + "|" + row.Period + "|" + row.Flow + "|" + row.Measure)) throw new ArgumentException("Duplicate Census observation identities cannot be silently combined.");
                // An empty row revision is allowed because Save clears it before storing and Load
                // refills it.
                if (S(row.Revision).Length != 0 && row.Revision != report.Revision) throw new ArgumentException("Census observation revision differs from its report.");
                Source(row.SourceUrl, report.Query, row.Period, true);
                // Besides matching the scope, the row's own URL must request exactly this measure.
                if (!OpportunityUsHttp.PublicQuery(row.SourceUrl, true)["get"].Split(',').Contains(row.Measure)) throw new ArgumentException("Census observation measure is absent from its exact source query.");
                if (S(row.SummaryLevel).Length > 0 && row.SummaryLevel != "DET" || S(row.SummaryLevel2).Length > 0 && row.SummaryLevel2 != (row.Partner == "-" ? "HS" : "HSCY")) throw new ArgumentException("Census observation summary levels conflict with its exact scope.");
            }
            // Size is bounded over the whole report, URLs and summary included, after the per-row
            // checks.
            Bounds(report, PayloadLimit);
            if (!Regex.IsMatch(S(report.Revision), "^[0-9a-f]{64}$") || report.Revision != CensusIdentity.Revision(report)) throw new ArgumentException("Census revision does not match its canonical source content.");
        }

        /// <summary>
        /// Validates, copies through a Pack/Unpack round trip so the edits below touch a private
        /// copy, then writes content, retrieval and head in one transaction. Re-saving the same
        /// scope, revision and time changes nothing.
        /// </summary>
        public void Save(CensusReport report)
        {
            lock (sync)
            {
                Guard(true); Validate(report);
                CensusReport bounded = Unpack<CensusReport>(Pack(report, PayloadLimit), PayloadLimit);
                bounded.Query.Product = bounded.Query.Product.Trim(); bounded.Query.Partner = bounded.Query.Partner.Trim(); bounded.Query.Flow = bounded.Query.Flow.Trim().ToUpperInvariant();
                string scope = CensusIdentity.Scope(bounded.Query);
                // The header keeps the retrieval-specific fields plus observation and value counts
                // that Load cross-checks.
                CensusSnapshot snapshot = new CensusSnapshot { Query = bounded.Query, ScopeKey = scope, SourceUrl = bounded.SourceUrl, SourceUpdatedRaw = bounded.SourceUpdatedRaw, Revision = bounded.Revision, Coverage = bounded.Coverage, RetrievedUtc = bounded.RetrievedUtc, ObservationCount = bounded.Observations.Count, ValueCount = bounded.Observations.Count(r => r.Value.HasValue) };
                string headerXml = Pack(snapshot, HeaderLimit), summary = S(bounded.Summary);
                if (Encoding.UTF8.GetByteCount(summary) > HeaderLimit) throw new ArgumentException("Census summary exceeds its metadata budget.");
                // Retrieval-specific fields are blanked and URLs canonicalized so the content XML,
                // and its hash, depend only on source content; retrievals of the same revision
                // then share one census_content row.
                bounded.RetrievedUtc = DateTime.MinValue; bounded.Summary = ""; bounded.Coverage = ""; bounded.SourceUrl = OpportunityUsHttp.CanonicalCensusUrl(bounded.SourceUrl);
                // Flow is left out of the sort because Validate makes every row's flow equal the
                // query's; with duplicates rejected, the order is fully determined.
                bounded.Observations = bounded.Observations.OrderBy(r => r.Product, StringComparer.Ordinal).ThenBy(r => r.Partner, StringComparer.Ordinal).ThenBy(r => r.Period, StringComparer.Ordinal).ThenBy(r => r.Measure, StringComparer.Ordinal).ToList();
                foreach (CensusObservation row in bounded.Observations) { row.SourceUrl = OpportunityUsHttp.CanonicalCensusUrl(row.SourceUrl); row.Revision = ""; }
                string contentXml = Pack(bounded, PayloadLimit), hash = Hash(contentXml);
                using (FairSqliteDb db = Open(true))
                {
                    db.Execute("BEGIN IMMEDIATE"); try
                    {
                        Guard(true);
                        List<string[]> head = db.Query("SELECT revision,retrieved_ticks FROM census_heads WHERE scope_key=?", scope);
                        long ticks = snapshot.RetrievedUtc.Ticks;
                        // Example: with a head at ticks 100 for revision A, ticks 90 is refused,
                        // ticks 100 with revision A commits without changes, ticks 100 with
                        // revision B is refused, and ticks 110 proceeds.
                        if (head.Count > 0) { long priorTicks = Int64.Parse(head[0][1], IC); if (ticks < priorTicks || ticks == priorTicks && head[0][0] != snapshot.Revision) throw new InvalidOperationException("Newer or ambiguously ordered Census retrieval is already current for this scope."); if (ticks == priorTicks) { Guard(true); db.Execute("COMMIT"); return; } }
                        List<string[]> existing = db.Query("SELECT payload_hash FROM census_content WHERE scope_key=? AND revision=?", scope, snapshot.Revision);
                        // A revision already stored must produce byte-identical content XML;
                        // otherwise nothing is written.
                        if (existing.Count > 0 && existing[0][0] != hash) throw new InvalidOperationException("Immutable Census source content differs from its saved fingerprint.");
                        // The scope limit counts only new scopes, since an existing scope just
                        // moves its head.
                        if (Int64.Parse(db.Scalar("SELECT count(*) FROM census_retrievals"), IC) >= MaximumRetrievals || head.Count == 0 && Int64.Parse(db.Scalar("SELECT count(*) FROM census_heads"), IC) >= MaximumScopes) throw new InvalidOperationException("Saved Census scope/retrieval limit reached.");
                        if (existing.Count == 0) db.Execute("INSERT INTO census_content(scope_key,revision,payload_hash,payload_xml) VALUES(?,?,?,?)", scope, snapshot.Revision, hash, contentXml);
                        db.Execute("INSERT INTO census_retrievals(scope_key,retrieved_ticks,revision,header_xml,summary) VALUES(?,?,?,?,?)", scope, ticks, snapshot.Revision, headerXml, summary);
                        // The head is replaced by delete and insert inside the transaction, so no
                        // reader sees the scope without a head.
                        db.Execute("DELETE FROM census_heads WHERE scope_key=?", scope); db.Execute("INSERT INTO census_heads(scope_key,revision,retrieved_ticks) VALUES(?,?,?)", scope, snapshot.Revision, ticks);
                        Guard(true); db.Execute("COMMIT");
                    }
                    catch { Rollback(db); throw; }
                }
            }
        }

        /// <summary>
        /// Parses a stored snapshot and requires it to agree with the columns it came from: scope,
        /// revision and exact retrieval ticks, with 0 ≤ ValueCount ≤ ObservationCount ≤ 2000 and a
        /// source URL that still matches its query.
        /// </summary>
        private static CensusSnapshot Header(string xml, string scope, string revision, string ticks)
        {
            CensusSnapshot value = Unpack<CensusSnapshot>(xml, HeaderLimit);
            if (value.ScopeKey != scope || CensusIdentity.Scope(value.Query) != scope || value.Revision != revision || value.RetrievedUtc.Kind != DateTimeKind.Utc || value.RetrievedUtc.Ticks.ToString(IC) != ticks || value.ObservationCount < 0 || value.ObservationCount > MaximumRows || value.ValueCount < 0 || value.ValueCount > value.ObservationCount) throw new InvalidDataException("Saved Census metadata is inconsistent.");
            Source(value.SourceUrl, value.Query, null, false);
            return value;
        }

        /// <summary>
        /// Returns the current snapshot of each scope, newest retrieval first and by scope key on
        /// ties; an empty list when no database exists.
        /// </summary>
        public List<CensusSnapshot> ListSaved()
        {
            lock (sync)
            {
                FairSqliteDb db = Open(false); try
                {
                    List<CensusSnapshot> output = new List<CensusSnapshot>(); if (db == null) return output;
                    // Fetching one row past MaximumScopes detects overflow without reading an
                    // unbounded result; header XML over HeaderLimit comes back empty and Unpack
                    // rejects it.
                    List<string[]> rows = db.Query("SELECT h.scope_key,h.revision,h.retrieved_ticks," + Bounded("r.header_xml", HeaderLimit) + " FROM census_heads h JOIN census_retrievals r ON r.scope_key=h.scope_key AND r.retrieved_ticks=h.retrieved_ticks AND r.revision=h.revision ORDER BY h.retrieved_ticks DESC,h.scope_key LIMIT " + (MaximumScopes + 1).ToString(IC));
                    if (rows.Count > MaximumScopes) throw new InvalidDataException("Saved Census scope count exceeds its limit.");
                    foreach (string[] row in rows) output.Add(Header(row[3], row[0], row[1], row[2]));
                    // Access is checked again after reading, so losing access during the read
                    // still fails the call.
                    Guard(false); return output;
                }
                finally { if (db != null) db.Dispose(); }
            }
        }

        /// <summary>
        /// Returns null when there is no database or no head for the key; otherwise rebuilds the
        /// full report from content plus retrieval metadata and re-validates it.
        /// </summary>
        public CensusReport Load(string scopeKey)
        {
            lock (sync)
            {
                Guard(false);
                if (String.IsNullOrEmpty(scopeKey) || scopeKey.Length > 256) throw new ArgumentException("Select one exact saved Census scope.");
                FairSqliteDb db = Open(false); try
                {
                    if (db == null) return null;
                    List<string[]> rows = db.Query("SELECT h.revision,h.retrieved_ticks,c.payload_hash," + Bounded("c.payload_xml", PayloadLimit) + "," + Bounded("r.header_xml", HeaderLimit) + "," + Bounded("r.summary", HeaderLimit) + " FROM census_heads h JOIN census_content c ON c.scope_key=h.scope_key AND c.revision=h.revision JOIN census_retrievals r ON r.scope_key=h.scope_key AND r.retrieved_ticks=h.retrieved_ticks AND r.revision=h.revision WHERE h.scope_key=? LIMIT 1", scopeKey);
                    if (rows.Count == 0) return null; string[] row = rows[0]; CensusSnapshot metadata = Header(row[4], scopeKey, row[0], row[1]);
                    // The fingerprint is taken over the stored XML text exactly as Save hashed it,
                    // before any parsing.
                    if (Hash(row[3]) != row[2]) throw new InvalidDataException("Saved Census payload differs from its immutable signature.");
                    // Fields blanked before storing are restored from the retrieval row; a summary
                    // over HeaderLimit comes back empty through Bounded.
                    CensusReport report = Unpack<CensusReport>(row[3], PayloadLimit); report.RetrievedUtc = metadata.RetrievedUtc; report.Summary = row[5]; report.Coverage = metadata.Coverage;
                    // Content and header are stored separately, so they must agree on scope,
                    // revision, source update and both counts.
                    if (CensusIdentity.Scope(report.Query) != scopeKey || report.Revision != metadata.Revision || report.SourceUpdatedRaw != metadata.SourceUpdatedRaw || report.Observations.Count != metadata.ObservationCount || report.Observations.Count(r => r.Value.HasValue) != metadata.ValueCount) throw new InvalidDataException("Saved Census content and retrieval metadata conflict.");
                    // Row revisions, cleared by Save, are set back to the report's revision after
                    // validation.
                    Validate(report); foreach (CensusObservation row2 in report.Observations) row2.Revision = report.Revision;
                    Guard(false); return report;
                }
                finally { if (db != null) db.Dispose(); }
            }
        }

        /// <summary>
        /// Only marks the store closed; each operation opens and disposes its own connection, so
        /// nothing else is held.
        /// </summary>
        public void Dispose() { lock (sync) disposed = true; }

        /// <summary>
        /// Throws once the buffered text would exceed limit characters, checking before each write
        /// so the buffer never grows past it.
        /// </summary>
        private sealed class LimitedWriter : StringWriter
        {
            private readonly int limit;
            internal LimitedWriter(int max) : base(CensusMarketStore.IC) { limit = max; }
            private void Check(int size) { if (GetStringBuilder().Length + size > limit) throw new ArgumentException("Census XML exceeds its payload budget."); }
            public override void Write(char value) { Check(1); base.Write(value); }
            /// <summary>
            /// A null string writes nothing and is not counted.
            /// </summary>
            public override void Write(string value) { if (value != null) Check(value.Length); base.Write(value); }
            public override void Write(char[] value, int index, int count) { Check(count); base.Write(value, index, count); }
        }
    }
}
