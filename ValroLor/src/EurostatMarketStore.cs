/*
 * Keeps hash-checked snapshots of Eurostat Comext trade reports in a SQLite file under the
 * business folder, with one current head revision for each exact query scope. Save validates a
 * report, round-trips it through XML to get a private copy, normalizes its codes and hashes the
 * payload with the retrieval time blanked. It then inserts a revision row and moves the head
 * pointer inside one immediate transaction. ListSaved reads only the small header XML of each
 * head, while Load reads the full payload and re-checks its scope, revision and hash. Every public
 * call takes the instance lock and repeats Guard around database steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace ValroLor
{
    public sealed class EurostatMarketStore : IDisposable
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        const int ApplicationId = 1263227985;
        /// <summary>
        /// Payload and header limits are checked both in characters and in UTF-8 bytes. Save checks
        /// the scope and revision caps before it inserts. MaximumRows caps the observation list and
        /// any list that Walk meets.
        /// </summary>
        const int PayloadLimit = 8 * 1024 * 1024, HeaderLimit = 64 * 1024,
            MaximumScopes = 1000, MaximumRevisions = 10000, MaximumRows = 2000;
        /// <summary>
        /// Space-separated reporter codes accepted for observations when the query reporter is
        /// EU27. The lookup pads both sides with spaces so only whole codes match: " DE " is found
        /// but " D " is not.
        /// </summary>
        const string Members = "AT BE BG HR CY CZ DK EE FI FR DE GR HU IE IT LV LT LU MT NL PL PT RO SK SI ES SE";
        /// <summary>
        /// One serializer per type, built lazily and shared by every instance; the dictionary is
        /// locked on access and each serializer is locked while it is used.
        /// </summary>
        static readonly Dictionary<Type, XmlSerializer> serializers = new Dictionary<Type, XmlSerializer>();
        /// <summary>
        /// Folder is the Opportunities subfolder of the full business path; the database file
        /// inside it is created only by the first write.
        /// </summary>
        public readonly string Folder, DatabasePath;
        readonly object sync = new object();
        /// <summary>
        /// Set by Dispose under the lock, after which Guard rejects every later call; no connection
        /// is kept between calls.
        /// </summary>
        bool disposed;
        /// <summary>
        /// Only computes paths; no file or folder is touched until Open.
        /// </summary>
        public EurostatMarketStore(string businessFolder)
        {
            if (string.IsNullOrWhiteSpace(businessFolder)) throw new ArgumentException("Choose an active business folder.", "businessFolder");
            Folder = Path.Combine(Path.GetFullPath(businessFolder), "Opportunities");
            DatabasePath = Path.Combine(Folder, "europe-market.sqlite3");
        }
        /// <summary>
        /// Throws once the store is disposed, then runs the read or write check from
        /// OpportunityAccess. Callers repeat it between steps and just before COMMIT, so the check
        /// is run again at each of those points.
        /// </summary>
        void Guard(bool write)
        {
            if (disposed) throw new ObjectDisposedException("EurostatMarketStore");
            if (write) OpportunityAccess.RequireWrite(); else OpportunityAccess.RequireRead();
        }
        /// <summary>
        /// S maps null to empty; Code also trims and upper-cases invariantly, so " de " becomes
        /// "DE".
        /// </summary>
        static string S(string value) { return value ?? ""; }
        static string Code(string value) { return S(value).Trim().ToUpperInvariant(); }
        /// <summary>
        /// Lower-case hex SHA-256 of the UTF-8 text, 64 characters, compared as a string with
        /// payload_hash.
        /// </summary>
        static string Hash(string value)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Validates a query and builds its canonical key. Year must be 1988–2100 and months 1–12
        /// with From ≤ To. Reporter must be two letters or EU27 but not EL, partner a letter and
        /// then 1–19 letters, digits or underscores, product exactly 6 or 8 digits. Example:
        /// reporter " de ", partner "us", product "870323", 2023, months 1–3 give
        /// "DS-045409|DE|US|870323|2023|01|03".
        /// </summary>
        static string Scope(EurostatQuery q)
        {
            if (q == null || q.Year < 1988 || q.Year > 2100 || q.FromMonth < 1 || q.ToMonth > 12 ||
                q.FromMonth > q.ToMonth || !Regex.IsMatch(Code(q.Reporter), @"^(?:[A-Z]{2}|EU27)$") || Code(q.Reporter) == "EL" ||
                !Regex.IsMatch(Code(q.Partner), @"^[A-Z][A-Z0-9_]{1,19}$") ||
                !Regex.IsMatch(S(q.Product).Trim(), @"^(?:[0-9]{6}|[0-9]{8})$"))
                throw new ArgumentException("Choose one reporting country/EU27, partner, exact HS6/CN8 product and at most twelve months in one year.");
            // Codes are normalized here, so queries that differ only in case or padding share one
            // key; months are zero-padded to two digits.
            return "DS-045409|" + Code(q.Reporter) + "|" + Code(q.Partner) + "|" + q.Product.Trim() + "|" + q.Year.ToString(IC) +
                "|" + q.FromMonth.ToString("00", IC) + "|" + q.ToMonth.ToString("00", IC);
        }
        /// <summary>
        /// Requires an absolute URI that OpportunityEuropeHttp.OfficialEurostat accepts; used for
        /// report, observation and header URLs.
        /// </summary>
        static void Source(string url)
        {
            Uri u; if (!Uri.TryCreate(url, UriKind.Absolute, out u) || !OpportunityEuropeHttp.OfficialEurostat(u))
                throw new ArgumentException("A Europe snapshot needs its exact official Comext dataset URL.");
        }
        /// <summary>
        /// Runs before serialization and after deserialization, charging every string's UTF-8 bytes
        /// against one shared budget for the whole graph.
        /// </summary>
        static void Bounds(object value, int limit) { int bytes = 0, nodes = 0; Walk(value, 0, limit, ref bytes, ref nodes); }
        /// <summary>
        /// Depth over 12 or more than 60000 visited non-null values throws. Strings are charged by
        /// byte count, lists are capped at MaximumRows and walked item by item, and other reference
        /// types are walked through public instance fields only, so properties are not counted.
        /// </summary>
        static void Walk(object value, int depth, int limit, ref int bytes, ref int nodes)
        {
            if (value == null) return;
            if (depth > 12 || ++nodes > 60000) throw new ArgumentException("Europe evidence contains too much structure.");
            string text = value as string;
            if (text != null)
            {
                // The character length is tested first, then the byte count against what is left
                // of the budget. With limit 100 and 90 bytes already spent, a 20-byte string
                // throws.
                if (text.Length > limit || Encoding.UTF8.GetByteCount(text) > limit - bytes)
                    throw new ArgumentException("Europe evidence exceeds its storage budget.");
                bytes += Encoding.UTF8.GetByteCount(text);
                return;
            }
            System.Collections.IList many = value as System.Collections.IList;
            if (many != null)
            {
                if (many.Count > MaximumRows) throw new ArgumentException("Europe evidence contains too many observations.");
                foreach (object item in many) Walk(item, depth + 1, limit, ref bytes, ref nodes);
                return;
            }
            Type t = value.GetType();
            // Value types are not descended into.
            if (t.IsValueType) return;
            foreach (System.Reflection.FieldInfo f in t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                Walk(f.GetValue(value), depth + 1, limit, ref bytes, ref nodes);
        }
        /// <summary>
        /// The lock covers both lookup and add because Dictionary is not thread-safe.
        /// </summary>
        static XmlSerializer Serializer(Type type)
        {
            lock (serializers)
            {
                XmlSerializer result;
                if (!serializers.TryGetValue(type, out result)) { result = new XmlSerializer(type); serializers.Add(type, result); }
                return result;
            }
        }
        /// <summary>
        /// Serializes without an XML declaration. Bounds checks the graph first, and LimitedWriter
        /// throws once the character count would pass the limit. The final check is on UTF-8 bytes,
        /// since text under the character limit can still be over it in bytes.
        /// </summary>
        static string Pack<T>(T value, int limit)
        {
            Bounds(value, limit);
            LimitedWriter text = new LimitedWriter(limit);
            XmlSerializer serializer = Serializer(typeof(T));
            // Entitize writes line breaks as character references so they read back unchanged.
            // XmlSerializer reports failures as InvalidOperationException, including a budget
            // ArgumentException from LimitedWriter, and the catch maps them back to
            // ArgumentException.
            try { using (XmlWriter xml = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true, NewLineHandling = NewLineHandling.Entitize })) lock (serializer) serializer.Serialize(xml, value); }
            catch (InvalidOperationException ex) { throw new ArgumentException("Europe evidence has invalid XML or exceeds its storage budget.", ex); }
            string result = text.ToString();
            if (Encoding.UTF8.GetByteCount(result) > limit) throw new ArgumentException("Europe XML exceeds its storage budget.");
            return result;
        }
        /// <summary>
        /// Reads stored XML in two passes: a streaming pre-scan that rejects depth over 16 or more
        /// than 60000 elements, then deserialization with the same settings, then Bounds on the
        /// result. XML, format and budget failures all surface as InvalidDataException.
        /// </summary>
        static T Unpack<T>(string xml, int limit)
        {
            if (string.IsNullOrEmpty(xml) || xml.Length > limit || Encoding.UTF8.GetByteCount(xml) > limit)
                throw new InvalidDataException("Saved Europe evidence exceeds its bounded payload budget.");
            // Prohibiting DTDs and clearing the resolver stops entity declarations and external
            // fetches; the character cap equals the limit passed in.
            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = limit,
                MaxCharactersFromEntities = 1024
            };
            try
            {
                using (XmlReader pre = XmlReader.Create(new StringReader(xml), settings))
                {
                    int nodes = 0;
                    while (pre.Read())
                    {
                        if (pre.Depth > 16) throw new InvalidDataException("Saved Europe evidence contains too much structure.");
                        if (pre.NodeType == XmlNodeType.Element && ++nodes > 60000) throw new InvalidDataException("Saved Europe evidence contains too much structure.");
                    }
                }
                XmlSerializer serializer = Serializer(typeof(T));
                T loaded;
                using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
                    lock (serializer) loaded = (T)serializer.Deserialize(reader);
                // The reader checked elements and characters; Bounds adds the object-level rules
                // of list size and field depth.
                Bounds(loaded, limit);
                return loaded;
            }
            catch (XmlException ex) { throw new InvalidDataException("Saved Europe XML is invalid. Original evidence has not been changed.", ex); }
            catch (InvalidOperationException ex) { throw new InvalidDataException("Saved Europe XML is invalid. Original evidence has not been changed.", ex); }
            catch (ArgumentException ex) { throw new InvalidDataException("Saved Europe evidence is oversized or invalid.", ex); }
        }
        /// <summary>
        /// Builds a SQL expression that yields the column only when its byte length is within max,
        /// else an empty string. An oversized stored value therefore reaches Unpack as empty and is
        /// rejected there without being read in full.
        /// </summary>
        static string Bounded(string column, int max) { return "CASE WHEN length(CAST(" + column + " AS BLOB))<=" + max.ToString(IC) + " THEN " + column + " ELSE '' END"; }
        /// <summary>
        /// Rollback errors are swallowed so the original exception is the one rethrown.
        /// </summary>
        static void Rollback(FairSqliteDb db) { try { db.Execute("ROLLBACK"); } catch { } }
        /// <summary>
        /// Returns null for a read when the file does not exist. The first write creates the folder
        /// and then the schema inside an immediate transaction. Every open then requires
        /// user_version 1 and the expected application id, and the connection is disposed on any
        /// failure.
        /// </summary>
        FairSqliteDb Open(bool write)
        {
            Guard(write);
            bool exists = File.Exists(DatabasePath);
            if (!exists && !write) return null;
            if (!exists) { Guard(true); Directory.CreateDirectory(Folder); }
            Guard(write);
            FairSqliteDb db = new FairSqliteDb(DatabasePath, !write);
            try
            {
                if (!exists && write)
                {
                    db.Execute("PRAGMA synchronous=FULL");
                    db.Execute("BEGIN IMMEDIATE");
                    try
                    {
                        Guard(true);
                        // An empty file has version 0, id 0 and no tables; any other file is
                        // refused and left as it is.
                        if (db.Scalar("PRAGMA user_version") != "0" || db.Scalar("PRAGMA application_id") != "0" ||
                            db.Scalar("SELECT count(*) FROM sqlite_master WHERE type='table'") != "0")
                            throw new InvalidDataException("Unrecognized Europe database; no existing schema has been changed.");
                        // Revision rows are keyed by scope and revision and never updated. Heads
                        // hold one row per scope naming the current revision, tied to it by a
                        // composite foreign key.
                        db.Execute("CREATE TABLE eurostat_revisions(scope_key TEXT NOT NULL,revision TEXT NOT NULL,payload_hash TEXT NOT NULL,payload_xml TEXT NOT NULL,header_xml TEXT NOT NULL,source_updated_raw TEXT NOT NULL,retrieved_ticks INTEGER NOT NULL,PRIMARY KEY(scope_key,revision))");
                        db.Execute("CREATE TABLE eurostat_heads(scope_key TEXT PRIMARY KEY,revision TEXT NOT NULL,FOREIGN KEY(scope_key,revision) REFERENCES eurostat_revisions(scope_key,revision))");
                        db.Execute("PRAGMA application_id=" + ApplicationId.ToString(IC)); db.Execute("PRAGMA user_version=1");
                        Guard(true);
                        db.Execute("COMMIT");
                    }
                    catch { Rollback(db); throw; }
                }
                // Scalar results are compared as text, so the id is compared in its invariant
                // decimal form.
                if (db.Scalar("PRAGMA user_version") != "1" || db.Scalar("PRAGMA application_id") != ApplicationId.ToString(IC))
                    throw new InvalidDataException("This Europe snapshot database needs a compatible version. Its schema has not been changed.");
                Guard(write);
                return db;
            }
            catch { db.Dispose(); throw; }
        }
        /// <summary>
        /// Accepts a time only if it ends with Z or an explicit offset such as +01:00 or -0500, so
        /// text without a zone counts as unparseable rather than being read in local time. Returns
        /// UTC ticks.
        /// </summary>
        static bool Stamp(string raw, out long ticks)
        {
            ticks = 0; DateTimeOffset parsed;
            if (!Regex.IsMatch(S(raw), @"(?:Z|[+-]\d{2}:?\d{2})$", RegexOptions.IgnoreCase) ||
                !DateTimeOffset.TryParse(raw, IC, DateTimeStyles.AllowWhiteSpaces, out parsed)) return false;
            ticks = parsed.UtcTicks; return true;
        }
        /// <summary>
        /// Requires the one dataset, 0 to MaximumRows observations, a revision of 1–256 characters,
        /// a valid query scope, an accepted source URL and a UTC retrieval time. Load also calls
        /// it, so stored data must meet the same rules.
        /// </summary>
        static void Validate(EurostatReport report)
        {
            if (report == null || report.Dataset != "DS-045409" || report.Observations == null ||
                report.Observations.Count > MaximumRows || string.IsNullOrWhiteSpace(report.Revision) || report.Revision.Length > 256)
                throw new ArgumentException("Choose a bounded official Eurostat report with a declared revision.");
            Scope(report.Query); Source(report.SourceUrl);
            if (report.RetrievedUtc.Kind != DateTimeKind.Utc || report.RetrievedUtc == DateTime.MinValue) throw new ArgumentException("Retrieval time must be an explicit UTC instant.");
            // An empty list is accepted only when the report declares that the query covered its
            // whole scope.
            if (report.Observations.Count == 0 && !report.ScopeComplete) throw new ArgumentException("An incomplete query cannot establish that no observations exist.");
            HashSet<string> identities = new HashSet<string>(StringComparer.Ordinal);
            foreach (EurostatObservation observation in report.Observations)
            {
                if (observation == null) throw new ArgumentException("Europe observations cannot be null.");
                string period = S(observation.Period); int year, month;
                // For a query on 2023 months 4–6, "2023-05" passes while "2023-07" and "2022-05"
                // fail. The product is compared with the trimmed query product, without trimming
                // the observation's own value.
                if (!Regex.IsMatch(period, @"^[0-9]{4}-[0-9]{2}$") || !int.TryParse(period.Substring(0, 4), out year) || !int.TryParse(period.Substring(5, 2), out month) ||
                    year != report.Query.Year || month < report.Query.FromMonth || month > report.Query.ToMonth || observation.Product != report.Query.Product.Trim() ||
                    Code(observation.Partner) != Code(report.Query.Partner) || (Code(report.Query.Reporter) == "EU27" ? !(" " + Members + " ").Contains(" " + Code(observation.Reporter) + " ") : Code(observation.Reporter) != Code(report.Query.Reporter)))
                    throw new ArgumentException("An observation lies outside its exact reporter/partner/product/month scope.");
                if (observation.Indicator != "VALUE_IN_EUROS" && observation.Indicator != "QUANTITY_IN_100KG" && observation.Indicator != "SUPPLEMENTARY_QUANTITY")
                    throw new ArgumentException("Unverified Comext indicator.");
                // The identity uses normalized codes, so rows that differ only in case or padding
                // count as duplicates.
                string identity = Code(observation.Reporter) + "|" + Code(observation.Partner) + "|" + observation.Product + "|" + period + "|" + observation.Indicator;
                if (!identities.Add(identity)) throw new ArgumentException("Duplicate Comext statistical identities cannot be silently combined.");
                // A blank observation revision or URL is allowed; Save fills both from the report.
                if (S(observation.Revision).Length > 0 && observation.Revision != report.Revision) throw new ArgumentException("Observation revision differs from the report revision.");
                if (S(observation.SourceUrl).Length > 0) Source(observation.SourceUrl);
            }
            // A final byte-budget check over the whole report graph.
            Bounds(report, PayloadLimit);
        }
        /// <summary>
        /// Does nothing when an identical revision is still head. Otherwise it appends a new
        /// revision and moves the head, but only when the report is newer than the current head.
        /// </summary>
        public void Save(EurostatReport report)
        {
            lock (sync)
            {
                Guard(true); Validate(report);
                // Stored evidence is a value-equivalent private snapshot that cannot be aliased.
                EurostatReport content = Unpack<EurostatReport>(Pack(report, PayloadLimit), PayloadLimit); string scopeKey = Scope(content.Query);
                // The stored query fields are normalized to match the key already built from them.
                content.Query.Reporter = Code(content.Query.Reporter); content.Query.Partner = Code(content.Query.Partner); content.Query.Product = content.Query.Product.Trim();
                foreach (EurostatObservation observation in content.Observations)
                {
                    observation.Reporter = Code(observation.Reporter);
                    observation.Partner = Code(observation.Partner);
                    if (S(observation.SourceUrl).Length == 0) observation.SourceUrl = content.SourceUrl;
                    if (S(observation.Revision).Length == 0) observation.Revision = content.Revision;
                }
                // The digest leaves out retrieval time, so the same data fetched again hashes the
                // same and re-saving the unchanged head commits without writing.
                DateTime retrieved = content.RetrievedUtc; content.RetrievedUtc = DateTime.MinValue;
                string digest = Hash(Pack(content, PayloadLimit));
                content.RetrievedUtc = retrieved;
                string payload = Pack(content, PayloadLimit);
                // The header holds metadata and counts only; ValueCount counts observations whose
                // Value is not null.
                EurostatSnapshot header = new EurostatSnapshot { ScopeKey = scopeKey, Query = content.Query, SourceUrl = content.SourceUrl,
                    SourceUpdatedRaw = content.SourceUpdatedRaw, Revision = content.Revision, Coverage = content.Coverage, RetrievedUtc = retrieved,
                    ObservationCount = content.Observations.Count, ValueCount = content.Observations.Count(row => row.Value != null) };
                string metadata = Pack(header, HeaderLimit);
                using (FairSqliteDb db = Open(true)) {
                db.Execute("BEGIN IMMEDIATE");
                try
                {
                    Guard(true);
                    // Both lookups run inside the immediate transaction, so the checks and writes
                    // below see one consistent state.
                    var sameRevision = db.Query("SELECT payload_hash FROM eurostat_revisions WHERE scope_key=? AND revision=?", scopeKey, content.Revision);
                    var head = db.Query("SELECT r.revision,r.source_updated_raw,r.retrieved_ticks FROM eurostat_revisions r JOIN eurostat_heads h ON h.scope_key=r.scope_key AND h.revision=r.revision WHERE h.scope_key=?", scopeKey);
                    // A scope and revision pair is written once. The same hash while still head
                    // commits unchanged; a different hash, or a revision that is no longer head,
                    // is refused.
                    if (sameRevision.Count > 0 && sameRevision[0][0] != digest) throw new InvalidOperationException("This scope/revision already contains different immutable evidence.");
                    if (sameRevision.Count > 0 && (head.Count == 0 || head[0][0] != content.Revision)) throw new InvalidOperationException("This scope revision was superseded and cannot restore an older snapshot.");
                    if (sameRevision.Count > 0) { Guard(true); db.Execute("COMMIT"); return; }
                    if (head.Count > 0)
                    {
                        // When both source stamps parse, the incoming one must be strictly later;
                        // otherwise the retrieval ticks must be. Current 10:00+00:00 against
                        // incoming 10:00Z is equal and refused. A parseable current stamp cannot
                        // be replaced by an unparseable one.
                        long incomingTicks, currentTicks; bool parsedIncoming = Stamp(content.SourceUpdatedRaw, out incomingTicks), parsedCurrent = Stamp(head[0][1], out currentTicks);
                        if ((parsedIncoming && parsedCurrent ? incomingTicks <= currentTicks : retrieved.Ticks <= long.Parse(head[0][2], IC)))
                            throw new InvalidOperationException("Newer or ambiguously ordered source evidence is already current for this exact query.");
                        if (parsedCurrent && !parsedIncoming) throw new InvalidOperationException("An unparseable source update cannot replace timestamped evidence.");
                    }
                    // Revisions are capped across all scopes; the scope cap applies only when this
                    // save would add a new head.
                    if (long.Parse(db.Scalar("SELECT count(*) FROM eurostat_revisions"), IC) >= MaximumRevisions || (head.Count == 0 && long.Parse(db.Scalar("SELECT count(*) FROM eurostat_heads"), IC) >= MaximumScopes))
                        throw new InvalidOperationException("Saved Europe snapshot limit reached.");
                    db.Execute("INSERT INTO eurostat_revisions(scope_key,revision,payload_hash,payload_xml,header_xml,source_updated_raw,retrieved_ticks) VALUES(?,?,?,?,?,?,?)",
                        scopeKey, content.Revision, digest, payload, metadata, content.SourceUpdatedRaw, retrieved.Ticks);
                    // Delete then insert keeps exactly one head per scope, and the earlier
                    // revision row stays stored.
                    db.Execute("DELETE FROM eurostat_heads WHERE scope_key=?", scopeKey); db.Execute("INSERT INTO eurostat_heads(scope_key,revision) VALUES(?,?)", scopeKey, content.Revision);
                    Guard(true);
                    db.Execute("COMMIT");
                }
                catch { Rollback(db); throw; }
                }
            }
        }
        /// <summary>
        /// Returns each scope's head header, newest retrieval first with ties ordered by scope key,
        /// or an empty list when no database exists. It reads one row past MaximumScopes to detect
        /// overflow, and it rejects headers whose rebuilt key, stored key, revision or counts
        /// disagree with the row.
        /// </summary>
        public List<EurostatSnapshot> ListSaved()
        {
            lock (sync) {
            List<EurostatSnapshot> result = new List<EurostatSnapshot>();
            using (FairSqliteDb db = Open(false)) { if (db == null) return result;
                var rows = db.Query("SELECT h.scope_key,h.revision," + Bounded("r.header_xml", HeaderLimit) + " FROM eurostat_heads h JOIN eurostat_revisions r ON r.scope_key=h.scope_key AND r.revision=h.revision ORDER BY r.retrieved_ticks DESC,h.scope_key LIMIT " + (MaximumScopes + 1).ToString(IC));
                if (rows.Count > MaximumScopes) throw new InvalidDataException("Saved Europe scope count exceeds its limit.");
                foreach (var row in rows) { EurostatSnapshot header = Unpack<EurostatSnapshot>(row[2], HeaderLimit); if (Scope(header.Query) != row[0] || header.ScopeKey != row[0] || header.Revision != row[1] ||
                    header.ObservationCount < 0 || header.ObservationCount > MaximumRows || header.ValueCount < 0 || header.ValueCount > header.ObservationCount) throw new InvalidDataException("Saved Europe snapshot metadata is inconsistent."); Source(header.SourceUrl); result.Add(header); }
                Guard(false); }
            return result;
            }
        }
        /// <summary>
        /// Returns the head report for an exact scope key, or null when the database or scope is
        /// absent. The payload is validated again and must rebuild the same key. Its hash, with
        /// retrieval time blanked as in Save, must equal the stored one.
        /// </summary>
        public EurostatReport Load(string scopeKey)
        {
            lock (sync) {
            Guard(false); if (string.IsNullOrEmpty(scopeKey) || scopeKey.Length > 256) throw new ArgumentException("Select one exact saved Europe scope.");
            using (FairSqliteDb db = Open(false)) { if (db == null) return null;
                var row = db.Query("SELECT h.revision,r.payload_hash," + Bounded("r.payload_xml", PayloadLimit) + " FROM eurostat_heads h JOIN eurostat_revisions r ON r.scope_key=h.scope_key AND r.revision=h.revision WHERE h.scope_key=? LIMIT 1", scopeKey);
                if (row.Count == 0) return null;
                EurostatReport report = Unpack<EurostatReport>(row[0][2], PayloadLimit); Validate(report);
                if (Scope(report.Query) != scopeKey || report.Revision != row[0][0]) throw new InvalidDataException("Saved Europe scope does not match its immutable payload.");
                DateTime retrieved = report.RetrievedUtc; report.RetrievedUtc = DateTime.MinValue;
                string digest = Hash(Pack(report, PayloadLimit)); report.RetrievedUtc = retrieved;
                if (digest != row[0][1]) throw new InvalidDataException("Saved Europe payload differs from its immutable signature.");
                Guard(false); return report; }
            }
        }
        /// <summary>
        /// Only marks the store disposed; taking the lock waits for any running call to finish
        /// first.
        /// </summary>
        public void Dispose() { lock (sync) { disposed = true; } }

        /// <summary>
        /// A StringWriter that throws before its buffer would pass the limit in UTF-16 characters;
        /// Pack checks bytes afterwards.
        /// </summary>
        sealed class LimitedWriter : StringWriter
        {
            readonly int limit;
            internal LimitedWriter(int maximum) : base(IC) { limit = maximum; }
            void Check(int size) { if (GetStringBuilder().Length + size > limit) throw new ArgumentException("Europe XML exceeds its storage budget."); }
            public override void Write(char value) { Check(1); base.Write(value); }
            public override void Write(string value) { if (value != null) Check(value.Length); base.Write(value); }
            public override void Write(char[] value, int index, int count) { Check(count); base.Write(value, index, count); }
        }
    }
}
