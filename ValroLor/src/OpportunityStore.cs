/*
 * Keeps seller profiles, notice snapshots with their notes, and COMEX statistics in one SQLite
 * file beneath a business folder. Each change is stored as an immutable, hash-identified revision,
 * and a separate head row is moved to point at the current one. Every public operation takes the
 * instance lock and opens a fresh connection through Open, which creates or checks the schema and
 * migrates a version-1 store when writing. Writes then run inside one BEGIN IMMEDIATE transaction
 * that is rolled back on any exception. Payloads travel as XML made by Pack and read back by
 * Unpack, both capping size and structure, and SQL reads wrap large columns in Bounded so
 * oversized stored text comes back empty and is rejected. Saves refuse to replace newer evidence
 * with older snapshots, judged by retrieval ticks and source timestamps, and market saves also
 * track which identities each query scope currently contains.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace ValroLor
{
    // Local store for opportunity notices, manual notes and COMEX observations.
    public sealed class OpportunityStore : IDisposable
    {
        const int Schema = 2, ApplicationId = 0x4B4F5058;
        /// <summary>
        /// Byte limits for packed XML: NoticeLimit is 2 MiB, ProfileLimit 64 KiB (also used for
        /// market report metadata) and MarketLimit 16 KiB per observation; NotesLimit counts
        /// characters, while stored notes are additionally read with a 32000-byte bound.
        /// </summary>
        const int NoticeLimit = 2097152, ProfileLimit = 65536, MarketLimit = 16384, NotesLimit = 8000;
        /// <summary>
        /// Row caps applied by ReadBudget, with MaximumMarkets also capping observations per
        /// report, plus a 64 MiB ceiling on the total payload bytes one load may read.
        /// </summary>
        const int MaximumNotices = 10000, MaximumMarkets = 100000, MaximumReadBytes = 67108864;
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// One XmlSerializer per payload type, built on first use by Serializer and shared by all
        /// instances; the dictionary is guarded by locking on itself.
        /// </summary>
        static readonly Dictionary<Type, XmlSerializer> serializers = new Dictionary<Type, XmlSerializer>();
        /// <summary>
        /// Every public method holds this lock for its whole run, so calls on one instance never
        /// overlap and Dispose waits for an operation in progress.
        /// </summary>
        readonly object sync = new object();
        public readonly string Folder, DatabasePath;
        /// <summary>
        /// Set once by Dispose; Guard checks it at the start of each operation and again before
        /// commits and returns.
        /// </summary>
        bool disposed;

        public OpportunityStore(string businessFolder)
        {
            if (string.IsNullOrWhiteSpace(businessFolder)) throw new ArgumentException("Choose an active business folder.", "businessFolder");
            // The folder is resolved to an absolute path once, at construction; nothing is created
            // on disk here, as Open(true) creates the folder on the first write.
            Folder = Path.Combine(Path.GetFullPath(businessFolder), "Opportunities");
            DatabasePath = Path.Combine(Folder, "opportunities.sqlite3");
        }
        /// <summary>
        /// Called repeatedly inside each operation, so disposal is re-checked and
        /// OpportunityAccess.RequireWrite or RequireRead is called again at each of those points,
        /// not just on entry.
        /// </summary>
        void Guard(bool write)
        {
            if (disposed) throw new ObjectDisposedException("OpportunityStore");
            if (write) OpportunityAccess.RequireWrite(); else OpportunityAccess.RequireRead();
        }
        static string S(string value) { return value == null ? "" : value; }
        /// <summary>
        /// Lowercase hex of SHA-256 over the UTF-8 bytes, always 64 characters; used as revision
        /// hashes for payloads and as the key derived from a market source URL.
        /// </summary>
        static string Hash(string value)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Ticks are stored as invariant decimal TEXT, so SQL that orders or compares them casts to
        /// INTEGER, and C# compares them after long.Parse.
        /// </summary>
        static string Ticks(DateTime value) { return value.Ticks.ToString(IC); }
        /// <summary>
        /// Rejects DateTime.MinValue and any Local or Unspecified kind, so every stored retrieval
        /// tick count is a UTC instant and comparable with the others.
        /// </summary>
        static void Utc(DateTime time)
        {
            if (time == DateTime.MinValue || time.Kind != DateTimeKind.Utc)
                throw new ArgumentException("Source retrieval time must be an explicit UTC instant.");
        }
        /// <summary>
        /// Requires an absolute URI with the https scheme and an empty user-info part; anything
        /// else throws ArgumentException.
        /// </summary>
        static void Url(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0)
                throw new ArgumentException("Evidence must retain a valid HTTPS source URL without credentials.");
        }
        /// <summary>
        /// Size check run on an object graph before packing and after unpacking: size accumulates
        /// the UTF-8 bytes of all strings reached against one shared budget of max, and nodes
        /// counts every non-null value visited.
        /// </summary>
        static void Bounds(object value, int max) { int size = 0, nodes = 0; Walk(value, 0, max, ref size, ref nodes); }
        /// <summary>
        /// Recursion follows strings, IList items and public instance fields only; properties are
        /// not followed, and value types such as numbers and DateTime are skipped without adding to
        /// size. Depth above 12 or more than 30000 visited nodes throws.
        /// </summary>
        static void Walk(object value, int depth, int max, ref int size, ref int nodes)
        {
            if (value == null) return;
            if (depth > 12 || ++nodes > 30000) throw new ArgumentException("The evidence payload contains too much structure.");
            string text = value as string;
            if (text != null)
            {
                // The character-length test runs first so a huge string is refused before its
                // bytes are counted. With max 8000, strings of 5000 then 4000 bytes: the first
                // passes, the second fails because 4000 exceeds the remaining 8000 - 5000 = 3000.
                if (text.Length > max || Encoding.UTF8.GetByteCount(text) > max - size)
                    throw new ArgumentException("The evidence payload exceeds its storage limit.");
                size += Encoding.UTF8.GetByteCount(text); return;
            }
            IList list = value as IList;
            if (list != null)
            {
                // A list longer than 2000 entries is refused before any of its elements is walked.
                if (list.Count > 2000) throw new ArgumentException("The evidence payload contains too many entries.");
                foreach (object item in list) Walk(item, depth + 1, max, ref size, ref nodes);
                return;
            }
            Type type = value.GetType();
            if (type.IsValueType) return;
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
                Walk(field.GetValue(value), depth + 1, max, ref size, ref nodes);
        }
        /// <summary>
        /// Returns the cached serializer for a type, creating it under the dictionary lock on first
        /// request; callers also lock the serializer instance itself while using it.
        /// </summary>
        static XmlSerializer Serializer(Type type)
        {
            XmlSerializer serializer;
            lock (serializers)
            {
                if (!serializers.TryGetValue(type, out serializer))
                {
                    serializer = new XmlSerializer(type); serializers.Add(type, serializer);
                }
                return serializer;
            }
        }
        /// <summary>
        /// Serializes to XML within max: Bounds first rejects oversized graphs, LimitedWriter stops
        /// serialization as soon as the character count would pass max, and the final test applies
        /// max to UTF-8 bytes. Every failure surfaces as ArgumentException.
        /// </summary>
        static string Pack<T>(T value, int max)
        {
            Bounds(value, max);
            LimitedWriter text = new LimitedWriter(max);
            XmlSerializer serializer = Serializer(typeof(T));
            // XmlSerializer reports failures during writing, including the limit exception thrown
            // by LimitedWriter and characters not allowed in XML, as InvalidOperationException,
            // which is rethrown as ArgumentException.
            try
            {
                // No XML declaration is written; NewLineHandling.Entitize writes carriage returns
                // in text as character references so a reader's line-break normalization does not
                // alter them.
                using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true, NewLineHandling = NewLineHandling.Entitize }))
                    lock (serializer) serializer.Serialize(writer, value);
            }
            catch (InvalidOperationException ex) { throw new ArgumentException("The evidence contains invalid or oversized XML text.", ex); }
            string xml = text.ToString();
            // LimitedWriter counted characters, so bytes are checked here: at max 65536, 40000
            // characters of two-byte text pass the writer but are 80000 bytes and are refused.
            if (Encoding.UTF8.GetByteCount(xml) > max) throw new ArgumentException("The XML evidence exceeds its storage limit.");
            return xml;
        }
        /// <summary>
        /// Reverses Pack for text read from the database, reporting every failure as
        /// InvalidDataException; an empty string is refused too, which is how a column blanked by
        /// Bounded is rejected.
        /// </summary>
        static T Unpack<T>(string xml, int max)
        {
            if (xml == null || xml.Length == 0 || xml.Length > max || Encoding.UTF8.GetByteCount(xml) > max)
                throw new InvalidDataException("Saved evidence is missing or exceeds its storage limit.");
            // DTDs are prohibited and no resolver is set, so no external entities are fetched;
            // both reading passes share these settings and their max character cap.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = max, MaxCharactersFromEntities = 1024 };
            try
            {
                // A first pass only checks shape: nesting deeper than 16 or more than 30000
                // elements throws before the serializer runs.
                using (XmlReader structure = XmlReader.Create(new StringReader(xml), settings))
                {
                    int elements = 0;
                    while (structure.Read())
                        if (structure.Depth > 16 || (structure.NodeType == XmlNodeType.Element && ++elements > 30000))
                            throw new InvalidDataException("Saved XML contains too much structure.");
                }
                XmlSerializer serializer = Serializer(typeof(T));
                T value;
                using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
                    lock (serializer) value = (T)serializer.Deserialize(reader);
                // The deserialized graph is measured again with Bounds, and its ArgumentException
                // becomes InvalidDataException in the handlers below.
                Bounds(value, max);
                return value;
            }
            catch (XmlException ex) { throw new InvalidDataException("Saved evidence XML is invalid. The original data has not been changed.", ex); }
            catch (InvalidOperationException ex) { throw new InvalidDataException("Saved evidence XML is invalid. The original data has not been changed.", ex); }
            catch (ArgumentException ex) { throw new InvalidDataException("Saved evidence is oversized or invalid. The original data has not been changed.", ex); }
        }
        /// <summary>
        /// Builds a SQL expression yielding the column when its byte length (CAST AS BLOB) is at
        /// most max and an empty string otherwise. With max 16384, a 20000-byte payload reads back
        /// as an empty string and Unpack then rejects it. Callers pass only fixed column names.
        /// </summary>
        static string Bounded(string column, int max) { return "CASE WHEN length(CAST(" + column + " AS BLOB))<=" + max.ToString(IC) + " THEN " + column + " ELSE '' END"; }

        /// <summary>
        /// TextWriter buffering in memory that throws ArgumentException once buffered characters
        /// would exceed the limit; it counts UTF-16 characters, not bytes, which is why Pack checks
        /// bytes afterwards.
        /// </summary>
        sealed class LimitedWriter : TextWriter
        {
            readonly int max;
            readonly StringBuilder buffer = new StringBuilder();
            public LimitedWriter(int limit) { max = limit; }
            public override Encoding Encoding { get { return Encoding.UTF8; } }
            void Check(int n)
            {
                // Written as n > max - buffer.Length rather than buffer.Length + n > max, so a
                // very large n cannot overflow the sum.
                if (n > max - buffer.Length)
                    throw new ArgumentException("The XML evidence exceeds its storage limit.");
            }
            public override void Write(char value) { Check(1); buffer.Append(value); }
            public override void Write(string value)
            {
                // A null string writes nothing, matching TextWriter's own behavior for null.
                if (value == null) return;
                Check(value.Length); buffer.Append(value);
            }
            public override void Write(char[] value, int index, int count)
            {
                Check(count); buffer.Append(value, index, count);
            }
            public override string ToString() { return buffer.ToString(); }
        }
        /// <summary>
        /// Used in catch blocks before rethrowing; an error from ROLLBACK itself is swallowed so
        /// the original exception reaches the caller.
        /// </summary>
        static void Rollback(FairSqliteDb db) { try { db.Execute("ROLLBACK"); } catch { } }

        /// <summary>
        /// Returns an open connection that the caller disposes, or null for a read when the file
        /// does not exist yet, which read methods treat as an empty store. A write on a missing
        /// file creates the folder and schema; a version-1 file opened for writing is migrated
        /// before return.
        /// </summary>
        FairSqliteDb Open(bool write)
        {
            Guard(write);
            bool exists = File.Exists(DatabasePath);
            if (!exists && !write) return null;
            // Here write is necessarily true; access is checked again right before the directory
            // is created.
            if (!exists) { Guard(true); Directory.CreateDirectory(Folder); }
            Guard(write); FairSqliteDb db = new FairSqliteDb(DatabasePath, !write);
            try
            {
                string version = db.Scalar("PRAGMA user_version"), appId = db.Scalar("PRAGMA application_id");
                if (version == "0" && !exists)
                {
                    if (write)
                    {
                        db.Execute("PRAGMA synchronous=FULL"); db.Execute("BEGIN IMMEDIATE");
                        try
                        {
                            Guard(true);
                            version = db.Scalar("PRAGMA user_version"); appId = db.Scalar("PRAGMA application_id");
                            // Tables are created only while the file is still blank with no
                            // tables; a file another writer already initialized passes if it
                            // carries this schema and application id, and anything else throws
                            // without changes.
                            if (version == "0" && appId == "0" && db.Scalar("SELECT count(*) FROM sqlite_master WHERE type='table'") == "0")
                            {
                                // Notices and markets share one layout: a revisions table of
                                // immutable payload XML keyed by identity plus hash or revision,
                                // and a heads table whose foreign key names the current revision;
                                // note_revisions keeps every saved notes text under a per-notice
                                // sequence.
                                db.Execute("CREATE TABLE profile_revisions(version INTEGER PRIMARY KEY,payload_hash TEXT NOT NULL,payload_xml TEXT NOT NULL,saved_utc TEXT NOT NULL)");
                                db.Execute("CREATE TABLE notice_revisions(notice_id TEXT NOT NULL,revision_hash TEXT NOT NULL,payload_xml TEXT NOT NULL,retrieved_ticks TEXT NOT NULL,PRIMARY KEY(notice_id,revision_hash))");
                                db.Execute("CREATE TABLE notice_heads(notice_id TEXT PRIMARY KEY,source_id TEXT NOT NULL,revision_hash TEXT NOT NULL,updated_raw TEXT NOT NULL,retrieved_ticks TEXT NOT NULL,notes TEXT NOT NULL,FOREIGN KEY(notice_id,revision_hash) REFERENCES notice_revisions(notice_id,revision_hash))");
                                db.Execute("CREATE TABLE note_revisions(notice_id TEXT NOT NULL,sequence INTEGER NOT NULL,notes TEXT NOT NULL,saved_utc TEXT NOT NULL,PRIMARY KEY(notice_id,sequence))");
                                db.Execute("CREATE TABLE market_revisions(identity TEXT NOT NULL,revision TEXT NOT NULL,payload_hash TEXT NOT NULL,payload_xml TEXT NOT NULL,retrieved_ticks TEXT NOT NULL,PRIMARY KEY(identity,revision))");
                                db.Execute("CREATE TABLE market_heads(identity TEXT PRIMARY KEY,revision TEXT NOT NULL,retrieved_ticks TEXT NOT NULL,FOREIGN KEY(identity,revision) REFERENCES market_revisions(identity,revision))");
                                CreateMarketScopes(db);
                                // The application id and schema version are written last in the
                                // same transaction, so a store marked with them always has all its
                                // tables.
                                db.Execute("PRAGMA application_id=" + ApplicationId.ToString(IC));
                                db.Execute("PRAGMA user_version=" + Schema.ToString(IC));
                            }
                            else if (version != Schema.ToString(IC) || appId != ApplicationId.ToString(IC))
                                throw new InvalidDataException("Unrecognized opportunities database; no existing data has been replaced.");
                            Guard(true);
                            db.Execute("COMMIT");
                        }
                        catch { Rollback(db); throw; }
                    }
                }
                else if ((version != Schema.ToString(IC) && version != "1") || appId != ApplicationId.ToString(IC))
                    throw new InvalidDataException("This opportunities database requires a compatible application version. Its data has not been changed.");
                // A version-1 store stays as it is when opened for reading; only write opens
                // migrate it, in its own transaction before the caller begins.
                if (version == "1" && write) MigrateMarketScopes(db);
                Guard(write);
                return db;
            }
            catch { db.Dispose(); throw; }
        }
        /// <summary>
        /// Checks identity lengths, the UTC retrieval time, the HTTPS source URL, the 2 MiB graph
        /// size and the 1,000 item and document caps; used both before saving and on every notice
        /// loaded back.
        /// </summary>
        static void NoticeValid(OpportunityNotice notice)
        {
            if (notice == null || string.IsNullOrWhiteSpace(notice.Id) || notice.Id.Length > 256 || string.IsNullOrWhiteSpace(notice.SourceId) || notice.SourceId.Length > 128)
                throw new ArgumentException("A saved notice needs its authoritative source identity.");
            Utc(notice.RetrievedUtc); Url(notice.SourceUrl); Bounds(notice, NoticeLimit);
            if ((notice.Items != null && notice.Items.Count > 1000) || (notice.Documents != null && notice.Documents.Count > 1000)) throw new ArgumentException("Save a notice with at most 1,000 items/documents.");
        }
        /// <summary>
        /// The table name is concatenated into the SQL; the callers here pass only the fixed names
        /// notice_heads and market_heads.
        /// </summary>
        static long Count(FairSqliteDb db, string table) { return long.Parse(db.Scalar("SELECT count(*) FROM " + table), IC); }
        /// <summary>
        /// A value counts as zoned when it ends with Z or an offset such as +03:00 or -0300; zoned
        /// values parse as DateTimeOffset and give UTC ticks, others parse as DateTime and give
        /// their clock ticks unchanged. Null, empty or unparsable input returns false.
        /// </summary>
        static bool Stamp(string raw, out long ticks, out bool zoned)
        {
            ticks = 0; zoned = Regex.IsMatch(S(raw), @"(?:Z|[+-]\d{2}:?\d{2})$", RegexOptions.IgnoreCase);
            DateTimeOffset offset;
            if (zoned && DateTimeOffset.TryParse(raw, IC, DateTimeStyles.AllowWhiteSpaces, out offset)) { ticks = offset.UtcTicks; return true; }
            DateTime noOffset;
            if (!zoned && DateTime.TryParse(raw, IC, DateTimeStyles.AllowWhiteSpaces, out noOffset)) { ticks = noOffset.Ticks; return true; }
            return false;
        }
        /// <summary>
        /// True only when both stamps parse, both are zoned or both unzoned, and incoming is
        /// strictly earlier; mixing forms or unparsable text never makes a snapshot older.
        /// </summary>
        static bool Older(string incoming, string current)
        {
            long incomingTicks, currentTicks; bool incomingZoned, currentZoned;
            return Stamp(incoming, out incomingTicks, out incomingZoned) && Stamp(current, out currentTicks, out currentZoned)
                && incomingZoned == currentZoned && incomingTicks < currentTicks;
        }
        /// <summary>
        /// Returns the highest-numbered profile revision, or null when the store or any profile is
        /// absent; a payload above 64 KiB reads back empty through Bounded and throws
        /// InvalidDataException.
        /// </summary>
        public OpportunityProfile LoadProfile()
        {
            lock (sync)
            {
                using (FairSqliteDb db = Open(false))
                {
                    if (db == null) return null;
                    List<string[]> rows = db.Query("SELECT " + Bounded("payload_xml", ProfileLimit) + " FROM profile_revisions ORDER BY version DESC LIMIT 1");
                    OpportunityProfile value = rows.Count == 0 ? null : Unpack<OpportunityProfile>(rows[0][0], ProfileLimit);
                    Guard(false);
                    return value;
                }
            }
        }
        /// <summary>
        /// Appends a new numbered revision under optimistic concurrency: the caller's Version must
        /// equal the latest stored version, and on success the caller's Version and SavedUtc are
        /// updated in place.
        /// </summary>
        public void SaveProfile(OpportunityProfile profile)
        {
            lock (sync)
            {
                Guard(true);
                if (profile == null || string.IsNullOrWhiteSpace(profile.Name)) throw new ArgumentException("Name the seller profile before saving.");
                if (S(profile.SearchSettings).Length > 4000) throw new ArgumentException("Saved search settings may contain at most 4,000 characters.");
                // The profile is round-tripped through XML so the hash covers exactly what would
                // be stored, and Version and SavedUtc are zeroed before hashing so the hash
                // depends only on content.
                OpportunityProfile canonical = Unpack<OpportunityProfile>(Pack(profile, ProfileLimit), ProfileLimit);
                canonical.Version = 0; canonical.SavedUtc = DateTime.MinValue;
                string hash = Hash(Pack(canonical, ProfileLimit));
                using (FairSqliteDb db = Open(true))
                {
                    db.Execute("BEGIN IMMEDIATE");
                    try
                    {
                        Guard(true);
                        List<string[]> latest = db.Query("SELECT version,payload_hash,saved_utc FROM profile_revisions ORDER BY version DESC LIMIT 1");
                        int current = latest.Count == 0 ? 0 : int.Parse(latest[0][0], IC);
                        // Content equal to the latest revision adds nothing: the caller's object
                        // adopts the stored version and time even if its own Version was stale.
                        // saved_utc was written with the "o" format, so RoundtripKind parses it
                        // back as UTC.
                        if (latest.Count > 0 && latest[0][1] == hash) { Guard(true); db.Execute("COMMIT"); profile.Version = current; profile.SavedUtc = DateTime.Parse(latest[0][2], IC, DateTimeStyles.RoundtripKind); return; }
                        // With revisions 1 to 3 stored, a profile loaded at version 3 saves as
                        // version 4, while one still holding version 2 throws here and revision 3
                        // stays latest; an empty store has current 0, so a first save needs
                        // Version 0.
                        if (profile.Version != current) throw new InvalidOperationException("The seller profile changed since it was opened. Reload it before saving; older versions are preserved.");
                        // checked makes a version counter at int.MaxValue throw OverflowException
                        // instead of wrapping to a negative number.
                        canonical.Version = checked(current + 1); canonical.SavedUtc = DateTime.UtcNow; string xml = Pack(canonical, ProfileLimit);
                        db.Execute("INSERT INTO profile_revisions(version,payload_hash,payload_xml,saved_utc) VALUES(?,?,?,?)", canonical.Version, hash, xml, canonical.SavedUtc.ToString("o", IC));
                        Guard(true);
                        db.Execute("COMMIT"); profile.Version = canonical.Version; profile.SavedUtc = canonical.SavedUtc;
                    }
                    catch { Rollback(db); throw; }
                }
            }
        }
        /// <summary>
        /// Saves a notice snapshot and optionally its notes in one transaction. Changed content
        /// becomes a new immutable revision and the head moves to it; null notes keep the existing
        /// notes, and every notes change is appended to note_revisions.
        /// </summary>
        public void Save(OpportunityNotice notice, string notes)
        {
            lock (sync)
            {
                Guard(true);
                NoticeValid(notice);
                if (notes != null && notes.Length > NotesLimit) throw new ArgumentException("Notes may contain at most 8,000 characters.");
                string xml = Pack(notice, NoticeLimit);
                // The hash is taken over the round-tripped copy with RetrievedUtc cleared, so
                // fetching the same content again later gives the same hash and no new revision;
                // the stored XML is still the packed input, retrieval time included.
                OpportunityNotice canonical = Unpack<OpportunityNotice>(xml, NoticeLimit);
                canonical.RetrievedUtc = DateTime.MinValue;
                string hash = Hash(Pack(canonical, NoticeLimit));
                using (FairSqliteDb db = Open(true))
                {
                    db.Execute("BEGIN IMMEDIATE");
                    try
                    {
                        Guard(true);
                        // Notes are read bounded to 32000 bytes together with their true byte
                        // length, so oversized stored notes are detected without being returned.
                        List<string[]> current = db.Query("SELECT source_id,revision_hash,updated_raw,retrieved_ticks," + Bounded("notes", 32000) + ",length(CAST(notes AS BLOB)) FROM notice_heads WHERE notice_id=?", notice.Id);
                        if (current.Count > 0 && (current[0][4].Length > NotesLimit || long.Parse(current[0][5], IC) > 32000)) throw new InvalidDataException("Stored notes exceed their evidence limit. They have not been overwritten.");
                        // The 10,000 cap is checked only when this id has no head yet; updating an
                        // existing notice does not count against it.
                        if (current.Count == 0 && Count(db, "notice_heads") >= 10000) throw new InvalidOperationException("The saved notice limit is 10,000 records.");
                        if (current.Count > 0 && current[0][0] != notice.SourceId) throw new InvalidOperationException("This notice identity is already associated with another source. Review the source IDs before saving.");
                        // promote is true for a new notice or different content; identical content
                        // leaves the head, its retrieval ticks and its stored XML unchanged, and
                        // only the notes may change.
                        bool promote = current.Count == 0 || current[0][1] != hash;
                        if (promote && current.Count > 0)
                        {
                            // A hash already in this notice's history but not at its head was
                            // superseded earlier, so returning to it is refused.
                            if (db.Scalar("SELECT count(*) FROM notice_revisions WHERE notice_id=? AND revision_hash=?", notice.Id, hash) != "0")
                                throw new InvalidOperationException("This snapshot was already superseded by newer saved notice evidence. It cannot restore an old notice head.");
                        }
                        // A retrieval time earlier than the head's ticks, or an UpdatedRaw that
                        // Older judges earlier than the stored one, is refused; an equal retrieval
                        // time is allowed.
                        if (promote && current.Count > 0 && (notice.RetrievedUtc.Ticks < long.Parse(current[0][3], IC) || Older(notice.UpdatedRaw, current[0][2])))
                            throw new InvalidOperationException("Newer notice evidence is already saved. An older snapshot cannot replace it.");
                        // For notices OpportunityNationalSources.IsNational accepts, the current
                        // head's payload is loaded; if any of these signals marked it cancelled,
                        // the new snapshot must show cancellation too.
                        if (promote && current.Count > 0 && OpportunityNationalSources.IsNational(notice))
                        {
                            string priorXml = db.Scalar("SELECT " + Bounded("payload_xml", NoticeLimit) + " FROM notice_revisions WHERE notice_id=? AND revision_hash=?", notice.Id, current[0][1]);
                            // A null or empty result means the head's revision row is missing or
                            // over 2 MiB after Bounded; either way nothing is written.
                            if (string.IsNullOrEmpty(priorXml)) throw new InvalidDataException("Saved official-source history is incomplete; its current head was preserved.");
                            OpportunityNotice prior = Unpack<OpportunityNotice>(priorXml, NoticeLimit);
                            bool priorClosed = prior.Cancelled || prior.ProcedureTerminated || prior.LifecycleState == "cancelled" || OpportunityRules.ExplicitClosure(prior) == "cancelled";
                            bool nextClosed = notice.Cancelled || notice.ProcedureTerminated || notice.LifecycleState == "cancelled" || OpportunityRules.ExplicitClosure(notice) == "cancelled";
                            if (priorClosed && !nextClosed)
                                throw new InvalidOperationException("Saved cancellation evidence cannot be replaced by an unproven reopened snapshot. Review the official process history; the cancelled head and notes were preserved.");
                        }
                        // previousNotes is empty for a new notice; null notes carry the previous
                        // text forward, while an empty string clears it and counts as a change.
                        string previousNotes = current.Count == 0 ? "" : current[0][4], nextNotes = notes == null ? previousNotes : notes;
                        if (promote)
                        {
                            // The revision keeps the full packed payload, while notice_heads
                            // mirrors the fields the ordering checks above read.
                            db.Execute("INSERT OR IGNORE INTO notice_revisions(notice_id,revision_hash,payload_xml,retrieved_ticks) VALUES(?,?,?,?)", notice.Id, hash, xml, Ticks(notice.RetrievedUtc));
                            if (current.Count == 0) db.Execute("INSERT INTO notice_heads(notice_id,source_id,revision_hash,updated_raw,retrieved_ticks,notes) VALUES(?,?,?,?,?,?)", notice.Id, notice.SourceId, hash, S(notice.UpdatedRaw), Ticks(notice.RetrievedUtc), nextNotes);
                            else db.Execute("UPDATE notice_heads SET revision_hash=?,updated_raw=?,retrieved_ticks=?,notes=? WHERE notice_id=?", hash, S(notice.UpdatedRaw), Ticks(notice.RetrievedUtc), nextNotes, notice.Id);
                        }
                        else if (nextNotes != previousNotes) db.Execute("UPDATE notice_heads SET notes=? WHERE notice_id=?", nextNotes, notice.Id);
                        // The next sequence is computed inside the INSERT as this notice's highest
                        // sequence plus one, starting at 1; the IMMEDIATE transaction keeps other
                        // writers out while it is chosen.
                        if (nextNotes != previousNotes) db.Execute("INSERT INTO note_revisions(notice_id,sequence,notes,saved_utc) VALUES(?,(SELECT COALESCE(MAX(sequence),0)+1 FROM note_revisions WHERE notice_id=?),?,?)", notice.Id, notice.Id, nextNotes, DateTime.UtcNow.ToString("o", IC));
                        Guard(true);
                        db.Execute("COMMIT");
                    }
                    catch { Rollback(db); throw; }
                }
            }
        }
        /// <summary>
        /// Counts the rows of table r under the given join and sums their payload_xml byte lengths,
        /// throwing when either exceeds the row cap or 64 MiB before any payload is read; table and
        /// join are fixed SQL fragments from this class.
        /// </summary>
        static void ReadBudget(FairSqliteDb db, string table, string join, int rows)
        {
            List<string[]> row = db.Query("SELECT count(*),COALESCE(sum(length(CAST(r.payload_xml AS BLOB))),0) FROM " + table + " r " + join);
            if (long.Parse(row[0][0], IC) > rows || long.Parse(row[0][1], IC) > MaximumReadBytes)
                throw new InvalidDataException("Saved evidence exceeds the safe read limit; use a compatible application to inspect this store.");
        }
        /// <summary>
        /// Static reader that opens the store under a workspace path directly and yields one string
        /// row per current notice. As an iterator it opens the database only once enumeration
        /// begins and disposes it when enumeration ends; it uses neither the instance lock nor
        /// Guard.
        /// </summary>
        internal static IEnumerable<string[]> ReadSavedRecordRows(string workspace)
        {
            string path = Path.Combine(workspace, "Opportunities", "opportunities.sqlite3");
            if (!LocalSavedRecords.Exists(path)) yield break;
            foreach (string suffix in new[] { "-journal", "-wal", "-shm" }) LocalSavedRecords.Exists(path + suffix);
            using (FairSqliteDb db = new FairSqliteDb(path, true))
            {
                // query_only rejects writes on this connection, trusted_schema=OFF restricts
                // functions used from schema objects, and BEGIN keeps every following query on one
                // consistent snapshot.
                db.Execute("PRAGMA query_only=ON"); db.Execute("PRAGMA trusted_schema=OFF"); db.Execute("BEGIN");
                string version = db.Scalar("PRAGMA user_version");
                // && binds tighter than ||, so this throws when the version is neither 1 nor 2, or
                // when the application id differs.
                if (version != "1" && version != Schema.ToString(IC) ||
                    db.Scalar("PRAGMA application_id") != ApplicationId.ToString(IC)) throw new InvalidDataException("Unrecognized saved opportunities database.");
                ReadBudget(db, "notice_revisions", "JOIN notice_heads h ON h.notice_id=r.notice_id AND h.revision_hash=r.revision_hash", MaximumNotices);
                // Notes have their own budget: at most 10,000 heads and 64 MiB of notes in total.
                string[] totals = db.Query("SELECT count(*),COALESCE(sum(length(CAST(notes AS BLOB))),0) FROM notice_heads")[0];
                if (long.Parse(totals[0], IC) > MaximumNotices || long.Parse(totals[1], IC) > MaximumReadBytes) throw new InvalidDataException("Saved notes exceed the safe read limit.");
                List<string[]> rows = db.Query("SELECT " + Bounded("h.notice_id", 1024) + "," + Bounded("r.payload_xml", NoticeLimit) + "," + Bounded("h.notes", 32000) + ",length(CAST(h.notes AS BLOB)) FROM notice_revisions r JOIN notice_heads h ON h.notice_id=r.notice_id AND h.revision_hash=r.revision_hash ORDER BY h.notice_id");
                // Every head must join to its revision; a head whose revision row is missing makes
                // the counts differ and fails the whole read.
                if (rows.Count != long.Parse(totals[0], IC)) throw new InvalidDataException("A saved opportunity revision is unavailable.");
                foreach (string[] item in rows)
                {
                    OpportunityNotice n = Unpack<OpportunityNotice>(item[1], NoticeLimit); NoticeValid(n);
                    // The payload's own Id must match the head key it was stored under, and its
                    // notes must fit both notes limits.
                    if (n.Id != item[0] || item[2].Length > NotesLimit || long.Parse(item[3], IC) > 32000) throw new InvalidDataException("Inconsistent saved opportunity or notes.");
                    // Column order: id, source id, title, buyer, country, stage, deadline text,
                    // deadline zone, currency, value in invariant format or empty, then notes;
                    // null fields become empty strings.
                    yield return new[] { n.Id, n.SourceId, S(n.Title), S(n.Buyer), S(n.Country), S(n.Stage), S(n.DeadlineRaw), S(n.DeadlineZone), S(n.Currency), n.Value.HasValue ? n.Value.Value.ToString(IC) : "", item[2] };
                }
            }
        }
        /// <summary>
        /// Loads the current revision of every saved notice, newest retrieval first with ties
        /// ordered by notice id, validates each, then hands the full list to
        /// OpportunityNationalSources.LinkRelatedEvidence before returning it; a missing store
        /// gives an empty list.
        /// </summary>
        public List<OpportunityNotice> LoadSaved()
        {
            lock (sync)
            {
                List<OpportunityNotice> result = new List<OpportunityNotice>();
                using (FairSqliteDb db = Open(false))
                {
                    if (db == null) return result;
                    string join = "JOIN notice_heads h ON h.notice_id=r.notice_id AND h.revision_hash=r.revision_hash";
                    ReadBudget(db, "notice_revisions", join, MaximumNotices);
                    foreach (string[] row in db.Query("SELECT " + Bounded("r.payload_xml", NoticeLimit) + " FROM notice_revisions r " + join + " ORDER BY CAST(h.retrieved_ticks AS INTEGER) DESC,h.notice_id"))
                    { OpportunityNotice notice = Unpack<OpportunityNotice>(row[0], NoticeLimit); NoticeValid(notice); result.Add(notice); }
                    OpportunityNationalSources.LinkRelatedEvidence(result); Guard(false); return result;
                }
            }
        }
        /// <summary>
        /// Returns the current notes for a notice id, or an empty string when the store or the
        /// notice is absent; ids over 256 characters are refused before the store is opened.
        /// </summary>
        public string Notes(string id)
        {
            lock (sync)
            {
                Guard(false);
                if (id == null || id.Length > 256) throw new ArgumentException("Select a valid notice identity.");
                using (FairSqliteDb db = Open(false))
                {
                    if (db == null) return "";
                    List<string[]> rows = db.Query("SELECT " + Bounded("notes", 32000) + ",length(CAST(notes AS BLOB)) FROM notice_heads WHERE notice_id=?", id);
                    if (rows.Count > 0 && (long.Parse(rows[0][1], IC) > 32000 || rows[0][0].Length > NotesLimit)) throw new InvalidDataException("Saved notes exceed their storage limit.");
                    Guard(false); return rows.Count == 0 ? "" : rows[0][0];
                }
            }
        }
        /// <summary>
        /// Validates an observation and builds its period, product, unit and partner key,
        /// normalizing codes with Code: month 3, NCM 12345678, unit "010" and partner "0105" give
        /// year|3|12345678|10|105. SaveMarket prefixes this with the annual source key.
        /// </summary>
        static string MarketIdentity(ComexObservation observation)
        {
            if (observation.Year < 1997 || observation.Year > 9999 || observation.Month < 1 || observation.Month > 12 || !Regex.IsMatch(S(observation.Ncm), @"^[0-9]{8}$") || !Regex.IsMatch(S(observation.UnitCode), @"^[0-9]{1,8}$") || !Regex.IsMatch(S(observation.PartnerCode), @"^[0-9]{1,8}$") || observation.Quantity < 0 || observation.NetKg < 0 || observation.FobUsd < 0 || observation.FreightUsd < 0 || observation.InsuranceUsd < 0)
                throw new ArgumentException("A market observation needs its exact period, NCM, unit, partner and nonnegative source measures.");
            return observation.Year.ToString(IC) + "|" + observation.Month.ToString(IC) + "|" + observation.Ncm + "|" + Code(observation.UnitCode) + "|" + Code(observation.PartnerCode);
        }
        /// <summary>
        /// Accepts digits only, since NumberStyles.None allows no sign, spaces or separators, and
        /// reprints them without leading zeros: "007" becomes "7".
        /// </summary>
        static string Code(string value) { return long.Parse(value, NumberStyles.None, IC).ToString(IC); }
        /// <summary>
        /// The fixed local-CSV label maps to its own key; any other source must be a
        /// credential-free HTTPS URL whose fragment is dropped before hashing, so two URLs
        /// differing only after # share one source key.
        /// </summary>
        static string MarketSource(string source)
        {
            if (source == "local CSV; origin unverified") return "local-unverified";
            Url(source); UriBuilder builder = new UriBuilder(source) { Fragment = "" }; return Hash(builder.Uri.AbsoluteUri);
        }
        /// <summary>
        /// True only for the fixed official annual import file URL named with the same year,
        /// compared ignoring case; only such a source can make a report complete.
        /// </summary>
        static bool OfficialAnnual(string source, int year)
        {
            return string.Equals(source, "https://balanca.mdic.gov.br/balanca/bd/comexstat-bd/ncm/IMP_" + year.ToString(IC) + ".csv", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns "unknown" when the report declares no scope at all, otherwise
        /// year|from|to|prefix|partner: months 1 to 6, prefix "12" and no partner give
        /// year|1|6|12|all, and partner "05" ends in |5 instead.
        /// </summary>
        static string MarketScope(ComexReport report)
        {
            bool unscoped = report.Year == 0 && report.FromMonth == 0 && report.ToMonth == 0 && S(report.NcmPrefix).Length == 0 && S(report.PartnerCode).Length == 0;
            if (unscoped) { if (report.ScopeComplete) throw new ArgumentException("A complete statistical snapshot needs its exact query scope."); return "unknown"; }
            // A FromMonth above 12 is caught by FromMonth > ToMonth since ToMonth is capped at 12;
            // the prefix must have 2 to 8 digits and a partner 1 to 3.
            if (report.Year < 1997 || report.Year > 9999 || report.FromMonth < 1 || report.ToMonth > 12 || report.FromMonth > report.ToMonth || !Regex.IsMatch(S(report.NcmPrefix), @"^[0-9]{2,8}$") || (S(report.PartnerCode).Length > 0 && !Regex.IsMatch(report.PartnerCode, @"^[0-9]{1,3}$")))
                throw new ArgumentException("A market report needs a valid year, month interval, NCM prefix and partner scope.");
            return report.Year.ToString(IC) + "|" + report.FromMonth.ToString(IC) + "|" + report.ToMonth.ToString(IC) + "|" + report.NcmPrefix + "|" + (S(report.PartnerCode).Length == 0 ? "all" : Code(report.PartnerCode));
        }
        /// <summary>
        /// Same scope test as InsideScopeIdentity, applied to an observation; partners are compared
        /// after Code, so "05" and "5" match.
        /// </summary>
        static bool InsideScope(ComexObservation row, ComexReport report)
        {
            return row.Year == report.Year && row.Month >= report.FromMonth && row.Month <= report.ToMonth && row.Ncm.StartsWith(report.NcmPrefix, StringComparison.Ordinal) && (S(report.PartnerCode).Length == 0 || Code(row.PartnerCode) == Code(report.PartnerCode));
        }
        /// <summary>
        /// Uses report.Year when set, otherwise the first observation's year, and every observation
        /// must share it; with Year 0 and no observations it returns 0.
        /// </summary>
        static int DatasetYear(ComexReport report)
        {
            int year = report.Year;
            foreach (ComexObservation row in report.Observations)
            {
                if (row == null) throw new ArgumentException("Market observations cannot be empty.");
                if (year == 0) year = row.Year; else if (row.Year != year) throw new ArgumentException("A statistical annual source report cannot mix dataset years.");
            }
            return year;
        }
        /// <summary>
        /// Appends the dataset year to a source key, so one URL used for several years gives
        /// separate annual sources such as key|year:Y.
        /// </summary>
        static string AnnualSource(string provenance, int year) { return provenance + "|year:" + year.ToString(IC); }
        /// <summary>
        /// Reads the last five pipe-separated fields of a stored identity as year, month, NCM, unit
        /// and partner, counting from the end because the annual source prefix holds a pipe itself:
        /// "key|year:Y|Y|3|12345678|10|105" splits into 7 parts, so offset is 2.
        /// </summary>
        static bool InsideScopeIdentity(string identity, ComexReport report)
        {
            string[] parts = identity.Split('|'); int offset = parts.Length - 5;
            int year, month;
            if (offset < 0 || !int.TryParse(parts[offset], NumberStyles.None, IC, out year) || !int.TryParse(parts[offset + 1], NumberStyles.None, IC, out month) || !Regex.IsMatch(parts[offset + 2], @"^[0-9]{8}$") || !Regex.IsMatch(parts[offset + 4], @"^[0-9]+$"))
                throw new InvalidDataException("A current market membership has an invalid statistical identity.");
            return year == report.Year && month >= report.FromMonth && month <= report.ToMonth && parts[offset + 2].StartsWith(report.NcmPrefix, StringComparison.Ordinal) && (S(report.PartnerCode).Length == 0 || Code(parts[offset + 4]) == Code(report.PartnerCode));
        }
        /// <summary>
        /// Pages through every membership of this annual source, across all its scopes, 1000 rows
        /// at a time. A member absent from the incoming set, inside the complete report's scope and
        /// retrieved no later than the report is deleted and added to affected so its head gets
        /// rebuilt.
        /// </summary>
        void RetireMissingMembers(FairSqliteDb db, string source, ComexReport report, HashSet<string> incoming, HashSet<string> affected)
        {
            string afterScope = "", afterIdentity = "";
            for (; ; )
            {
                Guard(true);
                // Keyset paging on (scope_key, identity) resumes after the last row of the
                // previous page, so deleting rows from a page does not shift the ones that follow.
                List<string[]> rows = db.Query("SELECT scope_key,identity,revision,retrieved_ticks FROM market_scope_members WHERE source_key=? AND (scope_key>? OR (scope_key=? AND identity>?)) ORDER BY scope_key,identity LIMIT 1000", source, afterScope, afterScope, afterIdentity);
                if (rows.Count == 0) return;
                foreach (string[] row in rows)
                {
                    if (!incoming.Contains(row[1]) && InsideScopeIdentity(row[1], report) && long.Parse(row[3], IC) <= report.RetrievedUtc.Ticks)
                    {
                        // The same revision found present in one complete run and absent in
                        // another is a contradiction and aborts the save.
                        if (row[2] == report.Revision) throw new InvalidOperationException("Complete overlapping queries for the same annual revision contain contradictory presence/absence evidence.");
                        db.Execute("DELETE FROM market_scope_members WHERE source_key=? AND scope_key=? AND identity=?", source, row[0], row[1]);
                        affected.Add(row[1]);
                    }
                }
                afterScope = rows[rows.Count - 1][0]; afterIdentity = rows[rows.Count - 1][1];
                // A page shorter than 1000 rows is the last one.
                if (rows.Count < 1000) return;
            }
        }
        /// <summary>
        /// market_runs keeps one metadata payload per source, scope and revision;
        /// market_scope_heads records each scope's current revision; market_scope_members lists the
        /// identities each scope currently contains. Called both at creation and during migration.
        /// </summary>
        static void CreateMarketScopes(FairSqliteDb db)
        {
            db.Execute("CREATE TABLE market_runs(source_key TEXT NOT NULL,scope_key TEXT NOT NULL,revision TEXT NOT NULL,payload_hash TEXT NOT NULL,payload_xml TEXT NOT NULL,retrieved_ticks TEXT NOT NULL,is_complete INTEGER NOT NULL,PRIMARY KEY(source_key,scope_key,revision))");
            db.Execute("CREATE INDEX market_runs_source_revision ON market_runs(source_key,revision)");
            db.Execute("CREATE TABLE market_scope_heads(source_key TEXT NOT NULL,scope_key TEXT NOT NULL,revision TEXT NOT NULL,retrieved_ticks TEXT NOT NULL,PRIMARY KEY(source_key,scope_key))");
            db.Execute("CREATE TABLE market_scope_members(source_key TEXT NOT NULL,scope_key TEXT NOT NULL,identity TEXT NOT NULL,revision TEXT NOT NULL,retrieved_ticks TEXT NOT NULL,PRIMARY KEY(source_key,scope_key,identity),FOREIGN KEY(identity,revision) REFERENCES market_revisions(identity,revision))");
            db.Execute("CREATE INDEX market_scope_members_identity ON market_scope_members(identity)");
        }
        /// <summary>
        /// Converts a version-1 store in one transaction: legacy market rows are re-keyed with
        /// their annual source prefix, legacy heads become members of an "unknown" scope, old rows
        /// are removed and market_heads is rebuilt from the memberships before user_version becomes
        /// 2.
        /// </summary>
        void MigrateMarketScopes(FairSqliteDb db)
        {
            db.Execute("BEGIN IMMEDIATE");
            try
            {
                Guard(true);
                // The version is read again under the write lock; a store another process already
                // migrated just commits, and any version other than 1 aborts.
                if (db.Scalar("PRAGMA user_version") == Schema.ToString(IC)) { db.Execute("COMMIT"); return; }
                if (db.Scalar("PRAGMA user_version") != "1") throw new InvalidDataException("The opportunities database format changed while it was opened.");
                ReadBudget(db, "market_revisions", "", MaximumMarkets);
                CreateMarketScopes(db);
                List<string[]> revisions = db.Query("SELECT identity,revision,payload_hash," + Bounded("payload_xml", MarketLimit) + ",retrieved_ticks FROM market_revisions");
                List<string[]> heads = db.Query("SELECT identity,revision,retrieved_ticks FROM market_heads");
                // Lets each legacy head find its revision row by identity and revision joined with
                // a newline.
                Dictionary<string, string[]> revisionsByHead = revisions.ToDictionary(r => r[0] + "\n" + r[1], StringComparer.Ordinal);
                foreach (string[] row in revisions)
                {
                    ComexObservation observation = Unpack<ComexObservation>(row[3], MarketLimit);
                    // Each legacy row is copied under its new key; an existing row at that key
                    // with another hash aborts the migration, while an equal one is left as it is.
                    string annual = AnnualSource(MarketSource(observation.SourceUrl), observation.Year), identity = annual + "|" + MarketIdentity(observation);
                    List<string[]> same = db.Query("SELECT payload_hash FROM market_revisions WHERE identity=? AND revision=?", identity, row[1]);
                    if (same.Count > 0 && same[0][0] != row[2]) throw new InvalidDataException("Legacy market aliases have conflicting evidence. The original database has not been changed.");
                    db.Execute("INSERT OR IGNORE INTO market_revisions(identity,revision,payload_hash,payload_xml,retrieved_ticks) VALUES(?,?,?,?,?)", identity, row[1], row[2], row[3], row[4]);
                }
                foreach (string[] head in heads)
                {
                    string[] revision;
                    if (!revisionsByHead.TryGetValue(head[0] + "\n" + head[1], out revision)) throw new InvalidDataException("A legacy market head has no immutable source revision.");
                    ComexObservation observation = Unpack<ComexObservation>(revision[3], MarketLimit);
                    string source = AnnualSource(MarketSource(observation.SourceUrl), observation.Year), identity = source + "|" + MarketIdentity(observation);
                    // When several legacy heads map to one membership or scope head, the one with
                    // the larger retrieval ticks wins.
                    List<string[]> member = db.Query("SELECT retrieved_ticks FROM market_scope_members WHERE source_key=? AND scope_key='unknown' AND identity=?", source, identity);
                    if (member.Count == 0) db.Execute("INSERT INTO market_scope_members(source_key,scope_key,identity,revision,retrieved_ticks) VALUES(?,'unknown',?,?,?)", source, identity, head[1], head[2]);
                    else if (long.Parse(head[2], IC) > long.Parse(member[0][0], IC)) db.Execute("UPDATE market_scope_members SET revision=?,retrieved_ticks=? WHERE source_key=? AND scope_key='unknown' AND identity=?", head[1], head[2], source, identity);
                    List<string[]> scope = db.Query("SELECT retrieved_ticks FROM market_scope_heads WHERE source_key=? AND scope_key='unknown'", source);
                    if (scope.Count == 0) db.Execute("INSERT INTO market_scope_heads(source_key,scope_key,revision,retrieved_ticks) VALUES(?,'unknown',?,?)", source, head[1], head[2]);
                    else if (long.Parse(head[2], IC) > long.Parse(scope[0][0], IC)) db.Execute("UPDATE market_scope_heads SET revision=?,retrieved_ticks=? WHERE source_key=? AND scope_key='unknown'", head[1], head[2], source);
                }
                // Old-key rows are deleted only after every copy exists, and everything commits
                // together or not at all.
                foreach (string[] head in heads) db.Execute("DELETE FROM market_heads WHERE identity=?", head[0]);
                foreach (string[] row in revisions) db.Execute("DELETE FROM market_revisions WHERE identity=? AND revision=?", row[0], row[1]);
                // market_heads, emptied just above, is refilled from each identity's newest
                // membership.
                foreach (string[] identity in db.Query("SELECT DISTINCT identity FROM market_scope_members")) RebuildMarketHead(db, identity[0]);
                Guard(true); db.Execute("PRAGMA user_version=" + Schema.ToString(IC)); db.Execute("COMMIT");
            }
            catch { Rollback(db); throw; }
        }
        /// <summary>
        /// Points an identity's head at its most recently retrieved membership across scopes,
        /// breaking ties by the lowest scope_key; with no membership left the head is removed, and
        /// the identity drops out of LoadMarkets.
        /// </summary>
        static void RebuildMarketHead(FairSqliteDb db, string identity)
        {
            List<string[]> winner = db.Query("SELECT revision,retrieved_ticks FROM market_scope_members WHERE identity=? ORDER BY CAST(retrieved_ticks AS INTEGER) DESC,scope_key LIMIT 1", identity);
            db.Execute("DELETE FROM market_heads WHERE identity=?", identity);
            if (winner.Count > 0) db.Execute("INSERT INTO market_heads(identity,revision,retrieved_ticks) VALUES(?,?,?)", identity, winner[0][0], winner[0][1]);
        }
        /// <summary>
        /// Copies the report's descriptive fields without its observations, recording the verified
        /// completeness rather than the claimed one; this copy is what market_runs stores and
        /// LoadMarketReports returns.
        /// </summary>
        static ComexReport MarketMetadata(ComexReport report, bool verifiedComplete)
        {
            return new ComexReport { Year = report.Year, FromMonth = report.FromMonth, ToMonth = report.ToMonth, NcmPrefix = report.NcmPrefix, PartnerCode = report.PartnerCode, ScopeComplete = verifiedComplete, RowsRead = report.RowsRead, RowsMatched = report.RowsMatched, Summary = report.Summary, SourceUrl = report.SourceUrl, Revision = report.Revision, RetrievedUtc = report.RetrievedUtc };
        }
        /// <summary>
        /// Saves a statistical report as a run for its annual source and scope. Observations are
        /// validated and packed first; one transaction then checks ordering and immutability,
        /// writes new revisions, retires members missing from a complete run, replaces this scope's
        /// memberships, rebuilds affected heads and moves the scope head.
        /// </summary>
        public void SaveMarket(ComexReport report)
        {
            lock (sync)
            {
                Guard(true);
                if (report == null || report.Observations == null || report.Observations.Count > MaximumMarkets || string.IsNullOrWhiteSpace(report.Revision) || report.Revision.Length > 256) throw new ArgumentException("Select a bounded market report with its source revision.");
                Utc(report.RetrievedUtc);
                string source = MarketSource(report.SourceUrl), annualSource = AnnualSource(source, DatasetYear(report));
                string scope = MarketScope(report);
                // complete needs a declared scope, the report's own completeness claim, at least
                // one row read, and the official annual URL for the report's year; otherwise the
                // run adds evidence and retires nothing.
                bool complete = scope != "unknown" && report.ScopeComplete && report.RowsRead > 0 && OfficialAnnual(report.SourceUrl, report.Year);
                // An empty snapshot is accepted only when complete, where it can retire every
                // existing member of the scope.
                if (report.Observations.Count == 0 && !complete) throw new ArgumentException("Only a fully read, verified official query scope can save an empty market snapshot.");
                string reportXml = Pack(MarketMetadata(report, complete), ProfileLimit);
                List<string[]> rows = new List<string[]>();
                HashSet<string> incomingIdentities = new HashSet<string>(StringComparer.Ordinal);
                foreach (ComexObservation candidate in report.Observations)
                {
                    if (candidate == null) throw new ArgumentException("Market observations cannot be empty.");
                    string identity = annualSource + "|" + MarketIdentity(candidate);
                    if (!incomingIdentities.Add(identity)) throw new ArgumentException("Duplicate market identities must be aggregated before saving.");
                    if (scope != "unknown" && !InsideScope(candidate, report)) throw new ArgumentException("An observation lies outside its declared statistical query scope.");
                    // Each observation is round-tripped so its stored XML and hash come from the
                    // same form; a missing revision or source URL is filled from the report, and a
                    // differing one throws.
                    ComexObservation observation = Unpack<ComexObservation>(Pack(candidate, MarketLimit), MarketLimit);
                    if (S(observation.Revision).Length == 0) observation.Revision = report.Revision; else if (observation.Revision != report.Revision) throw new ArgumentException("Observation revision differs from its report revision.");
                    if (S(observation.SourceUrl).Length == 0) observation.SourceUrl = report.SourceUrl; else if (MarketSource(observation.SourceUrl) != source) throw new ArgumentException("Observation source differs from its report provenance.");
                    string xml = Pack(observation, MarketLimit); rows.Add(new[] { identity, xml, Hash(xml) });
                }
                // The run hash covers the scope, the completeness flag and every identity with its
                // payload hash, sorted ordinally, so the same observations in any order give the
                // same hash.
                string scopeHash = Hash(scope + "\n" + complete + "\n" + string.Join("\n", rows.OrderBy(r => r[0], StringComparer.Ordinal).Select(r => r[0] + " " + r[2]).ToArray()));
                Guard(true);
                using (FairSqliteDb db = Open(true))
                {
                    db.Execute("BEGIN IMMEDIATE");
                    try
                    {
                        Guard(true);
                        List<string[]> scopeHead = db.Query("SELECT revision,retrieved_ticks FROM market_scope_heads WHERE source_key=? AND scope_key=?", annualSource, scope);
                        List<string[]> existingRun = db.Query("SELECT payload_hash FROM market_runs WHERE source_key=? AND scope_key=? AND revision=?", annualSource, scope, report.Revision);
                        // latestRun is the newest retrieval of this revision in any scope; latest
                        // is the newest scope head holding a different revision.
                        string latestRun = db.Scalar("SELECT MAX(CAST(retrieved_ticks AS INTEGER)) FROM market_runs WHERE source_key=? AND revision=?", annualSource, report.Revision);
                        List<string[]> latest = db.Query("SELECT retrieved_ticks FROM market_scope_heads WHERE source_key=? AND revision<>? ORDER BY CAST(retrieved_ticks AS INTEGER) DESC LIMIT 1", annualSource, report.Revision);
                        // Revisions of one annual source must advance in retrieval order across
                        // all scopes: another revision's head newer than every run of this one, or
                        // a report not retrieved strictly after it, is refused.
                        if (latest.Count > 0 && ((latestRun.Length > 0 && long.Parse(latest[0][0], IC) > long.Parse(latestRun, IC)) || report.RetrievedUtc.Ticks <= long.Parse(latest[0][0], IC))) throw new InvalidOperationException("A newer annual source revision is already saved. An older revision cannot be restored through another query scope.");
                        if (existingRun.Count > 0 && existingRun[0][0] != scopeHash) throw new InvalidOperationException("This declared source/query revision already contains different evidence or completeness. Its immutable snapshot cannot be changed.");
                        if (existingRun.Count > 0 && scopeHead.Count > 0 && scopeHead[0][0] != report.Revision) throw new InvalidOperationException("This query snapshot was already superseded. A later fetch cannot restore its old scope.");
                        if (scopeHead.Count > 0 && scopeHead[0][0] != report.Revision && report.RetrievedUtc.Ticks <= long.Parse(scopeHead[0][1], IC)) throw new InvalidOperationException("Newer or ambiguously ordered evidence already exists for this exact source/query scope.");
                        // Re-saving the run that is already this scope's head, with the same hash,
                        // changes nothing and commits at once.
                        if (existingRun.Count > 0 && scopeHead.Count > 0 && scopeHead[0][0] == report.Revision) { Guard(true); db.Execute("COMMIT"); return; }
                        HashSet<string> affected = new HashSet<string>(incomingIdentities, StringComparer.Ordinal);
                        // identities starts from the current head count and grows only for
                        // identities without a head, enforcing the 100,000 cap.
                        long identities = Count(db, "market_heads");
                        foreach (string[] row in rows)
                        {
                            List<string[]> same = db.Query("SELECT payload_hash FROM market_revisions WHERE identity=? AND revision=?", row[0], report.Revision);
                            if (same.Count > 0 && same[0][0] != row[2]) throw new InvalidOperationException("A declared market revision already contains different evidence. Its immutable values cannot be changed.");
                            List<string[]> head = db.Query("SELECT revision,retrieved_ticks FROM market_heads WHERE identity=?", row[0]);
                            // An existing revision row is accepted only while it is still the
                            // identity's head, so a retired or replaced revision cannot return
                            // through another scope.
                            if (same.Count > 0 && (head.Count == 0 || head[0][0] != report.Revision)) throw new InvalidOperationException("This market revision was already superseded or retired. Re-fetching it cannot restore old totals.");
                            if (head.Count > 0 && head[0][0] != report.Revision && report.RetrievedUtc.Ticks <= long.Parse(head[0][1], IC)) throw new InvalidOperationException("Newer market evidence is already saved. An older or ambiguously ordered revision cannot replace it.");
                            if (head.Count == 0 && ++identities > 100000) throw new InvalidOperationException("The market observation limit is 100,000 identities.");
                            // An existing row with this identity and revision is left untouched by
                            // INSERT OR IGNORE.
                            db.Execute("INSERT OR IGNORE INTO market_revisions(identity,revision,payload_hash,payload_xml,retrieved_ticks) VALUES(?,?,?,?,?)", row[0], report.Revision, row[2], row[1], Ticks(report.RetrievedUtc));
                        }
                        // Retirement covers every scope of this source, and identities in this
                        // report are skipped through the incoming set.
                        if (complete) RetireMissingMembers(db, annualSource, report, incomingIdentities, affected);
                        foreach (string[] row in rows)
                        {
                            // Each membership is replaced so it carries this report's revision and
                            // retrieval ticks.
                            db.Execute("DELETE FROM market_scope_members WHERE source_key=? AND scope_key=? AND identity=?", annualSource, scope, row[0]);
                            db.Execute("INSERT INTO market_scope_members(source_key,scope_key,identity,revision,retrieved_ticks) VALUES(?,?,?,?,?)", annualSource, scope, row[0], report.Revision, Ticks(report.RetrievedUtc));
                        }
                        // affected holds the incoming identities plus any retired ones, so every
                        // head whose memberships changed is recomputed.
                        foreach (string identity in affected) RebuildMarketHead(db, identity);
                        db.Execute("INSERT INTO market_runs(source_key,scope_key,revision,payload_hash,payload_xml,retrieved_ticks,is_complete) VALUES(?,?,?,?,?,?,?)", annualSource, scope, report.Revision, scopeHash, reportXml, Ticks(report.RetrievedUtc), complete);
                        // The scope head is deleted and inserted again to point at this revision.
                        db.Execute("DELETE FROM market_scope_heads WHERE source_key=? AND scope_key=?", annualSource, scope);
                        db.Execute("INSERT INTO market_scope_heads(source_key,scope_key,revision,retrieved_ticks) VALUES(?,?,?,?)", annualSource, scope, report.Revision, Ticks(report.RetrievedUtc));
                        Guard(true); db.Execute("COMMIT");
                    }
                    catch { Rollback(db); throw; }
                }
            }
        }
        /// <summary>
        /// Returns the head revision of each market identity ordered by identity; each payload is
        /// checked again with MarketIdentity and MarketSource, which throw on bad stored data.
        /// </summary>
        public List<ComexObservation> LoadMarkets()
        {
            lock (sync)
            {
                List<ComexObservation> result = new List<ComexObservation>();
                using (FairSqliteDb db = Open(false))
                {
                    if (db == null) return result;
                    string join = "JOIN market_heads h ON h.identity=r.identity AND h.revision=r.revision";
                    ReadBudget(db, "market_revisions", join, MaximumMarkets);
                    foreach (string[] row in db.Query("SELECT " + Bounded("r.payload_xml", MarketLimit) + " FROM market_revisions r " + join + " ORDER BY h.identity"))
                    { ComexObservation observation = Unpack<ComexObservation>(row[0], MarketLimit); MarketIdentity(observation); MarketSource(observation.SourceUrl); result.Add(observation); }
                    Guard(false); return result;
                }
            }
        }
        /// <summary>
        /// Returns the current run of each source and scope, newest retrieval first; a version-1
        /// store, which has no run tables, yields an empty list.
        /// </summary>
        public List<ComexReport> LoadMarketReports()
        {
            lock (sync)
            {
                List<ComexReport> result = new List<ComexReport>();
                using (FairSqliteDb db = Open(false))
                {
                    if (db == null || db.Scalar("PRAGMA user_version") == "1") return result;
                    string join = "JOIN market_scope_heads h ON h.source_key=r.source_key AND h.scope_key=r.scope_key AND h.revision=r.revision";
                    ReadBudget(db, "market_runs", join, MaximumMarkets);
                    foreach (string[] row in db.Query("SELECT " + Bounded("r.payload_xml", ProfileLimit) + " FROM market_runs r " + join + " ORDER BY CAST(r.retrieved_ticks AS INTEGER) DESC"))
                    { ComexReport report = Unpack<ComexReport>(row[0], ProfileLimit); MarketSource(report.SourceUrl); MarketScope(report); result.Add(report); }
                    Guard(false); return result;
                }
            }
        }
        /// <summary>
        /// Marks the instance disposed under the lock, so it waits for a running operation;
        /// connections are opened and disposed per call, and later calls throw
        /// ObjectDisposedException from Guard.
        /// </summary>
        public void Dispose() { lock (sync) disposed = true; }
    }
}
