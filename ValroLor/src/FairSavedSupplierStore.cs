/*
 * Keeps shortlisted trade-fair exhibitor results in a SQLite file inside a chosen folder. Each
 * result is stored as a size-bounded XML snapshot, keyed by hashes of its exhibition edition and
 * its stand location. Saving validates and size-checks a result, serializes it and parses it back,
 * then opens the database and runs an immediate transaction. That transaction looks for an
 * existing entry through a profile/source key table before it inserts anything. Removal copies
 * rows into archive tables that Restore can move back. Listing pages through rows newest first and
 * filters them in memory. Store operations check a disposed flag and permission guards, and do
 * their database work under one lock per instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace ValroLor
{
    public sealed class FairSavedSupplierStore : IDisposable
    {
        /// <summary>
        /// BoundedColumn wraps a column in a SQL CASE that returns '' when the column's UTF-8 byte
        /// length exceeds the limit. For example, BoundedColumn("id",256) gives "CASE WHEN
        /// length(CAST(id AS BLOB))&lt;=256 THEN id ELSE '' END". An oversized value therefore
        /// reads back empty, and Read rejects it. SavedColumns yields six columns: id, snapshot,
        /// created time and notes, then the raw byte lengths of snapshot and notes. Notes are
        /// bounded at MaxNotesCharacters*4 = 32000 bytes because one character can take up to four
        /// UTF-8 bytes.
        /// </summary>
        const int SchemaVersion = 1; static readonly CultureInfo IC = CultureInfo.InvariantCulture; static readonly XmlSerializer SnapshotSerializer = new XmlSerializer(typeof(FairResult)); const int MaxSnapshotBytes = 128 * 1024; const int MaxNotesCharacters = 8000; const int MaxClaims = 100; const int MaxRows = 10000; const int PageSize = 32; static string BoundedColumn(string column, int bytes) { return "CASE WHEN length(CAST(" + column + " AS BLOB))<=" + bytes.ToString(IC) + " THEN " + column + " ELSE '' END"; } static readonly string SavedColumns = BoundedColumn("id",256)+","+BoundedColumn("snapshot_xml",MaxSnapshotBytes)+","+BoundedColumn("created_utc",128)+","+BoundedColumn("notes",MaxNotesCharacters*4)+",length(CAST(snapshot_xml AS BLOB)),length(CAST(notes AS BLOB))";
        /// <summary>
        /// Buffers serializer output and throws ArgumentException as soon as the buffered character
        /// count would pass MaxSnapshotBytes. This stops a huge snapshot early instead of building
        /// it fully in memory.
        /// </summary>
        private sealed class SnapshotTextWriter : TextWriter
        {
            readonly StringBuilder text = new StringBuilder();
            public override Encoding Encoding { get { return Encoding.UTF8; } }
            /// <summary>
            /// Compares against the remaining room rather than adding, so a large count cannot
            /// overflow. With 131,000 characters buffered, a 200-character write fails because 200
            /// &gt; 131072-131000 = 72.
            /// </summary>
            void Check(int count) { if (count > MaxSnapshotBytes-text.Length) throw new ArgumentException("The selected supplier snapshot exceeds 128 KiB after XML encoding."); }
            public override void Write(char value) { Check(1); text.Append(value); }
            public override void Write(string value) { if (value==null) return; Check(value.Length); text.Append(value); }
            public override void Write(char[] value,int index,int count) { Check(count); text.Append(value,index,count); }
            public override string ToString() { return text.ToString(); }
        }
        public readonly string Folder;
        public readonly string DatabasePath;
        /// <summary>
        /// When true, Guard rejects every write, while reads still work.
        /// </summary>
        public readonly bool ReadOnly;
        /// <summary>
        /// Serializes all database work of this instance, so a save's find-then-insert sequence is
        /// not interleaved with another call on the same object.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Set by Dispose and checked by CheckOpen at the start of every operation and again inside
        /// the locked sections.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Only resolves paths and touches no file. Each operation opens and closes its own
        /// connection.
        /// </summary>
        public FairSavedSupplierStore(string folder, bool readOnly = false)
        {
            if (string.IsNullOrWhiteSpace(folder)) throw new ArgumentException("Choose a Trade Fairs data folder.");
            Folder = Path.GetFullPath(folder); ReadOnly = readOnly;
            DatabasePath = Path.Combine(Folder, "saved-suppliers.sqlite3");
        }

        void CheckOpen() { if (disposed) throw new ObjectDisposedException("FairSavedSupplierStore"); }
        /// <summary>
        /// Read guard: plan access plus the read permission, with no check of ReadOnly.
        /// </summary>
        void GuardRead() { CheckOpen(); PlanAccess.Require("tradefairs"); EmployeeAccess.Require("tradefairs.read"); }
        /// <summary>
        /// Write guard. It is called again inside each transaction just before COMMIT, so a
        /// permission or disposal change made while the call waited or ran still aborts the write.
        /// </summary>
        void Guard()
        {
            CheckOpen(); PlanAccess.Require("tradefairs"); EmployeeAccess.Require("tradefairs.write"); EmployeeAccess.Require("data.write");
            if (ReadOnly) throw new InvalidOperationException("This Trade Fairs database is read-only. Close the other application before changing it.");
        }

        /// <summary>
        /// Turns null into "" and trims, so every emptiness check below treats null, empty and
        /// blank alike.
        /// </summary>
        static string S(string value) { return (value ?? "").Trim(); }
        /// <summary>
        /// Trims, applies NFKC normalization, upper-cases invariantly and collapses whitespace runs
        /// into single spaces. For example, "  hall   3a " becomes "HALL 3A", so keys ignore case
        /// and spacing differences.
        /// </summary>
        static string Token(string value) { return string.Join(" ", S(value).Normalize(NormalizationForm.FormKC).ToUpperInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries)); }
        /// <summary>
        /// Length-prefixes each field so that boundaries cannot be confused: Pack("ab","c") is
        /// "2:ab1:c" while Pack("a","bc") is "1:a2:bc". A null field packs the same as an empty
        /// one.
        /// </summary>
        static string Pack(params string[] fields) { return string.Join("", fields.Select(v => (v ?? "").Length.ToString(IC) + ":" + (v ?? ""))); }
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters.
        /// </summary>
        static string Hash(string value) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Accepts only absolute https URLs with a non-empty host and no user-info part. Anything
        /// else throws ArgumentException.
        /// </summary>
        static Uri SourceUri(string value)
        {
            Uri uri; if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Host.Length == 0 || uri.UserInfo.Length != 0)
                throw new ArgumentException("Every saved exhibitor needs valid HTTPS profile, directory and source URLs.");
            return uri;
        }
        static string ProfileKey(string value) { return new UriBuilder(SourceUri(value)) { Fragment = "" }.Uri.AbsoluteUri; }
        /// <summary>
        /// Fair, country and city pass through Token, so they ignore case and spacing. Id and both
        /// dates are only trimmed, so those must match exactly.
        /// </summary>
        static string EditionKey(FairEdition edition) { return Hash(Pack(S(edition.Id), Token(edition.Fair), edition.Year.ToString(IC), Token(edition.Country), Token(edition.City), S(edition.StartDate), S(edition.EndDate))); }
        static string LocationKey(FairExhibitor exhibitor) { return Hash(Pack(Token(exhibitor.Hall), Token(exhibitor.Stand), Token(exhibitor.Section))); }
        /// <summary>
        /// Returns "" when the exhibitor has no source ID. Otherwise it pairs the lower-cased
        /// scheme and authority of the directory URL with the ID, so the same ID under two
        /// directory hosts gives two different keys. It throws if the directory URL is not valid
        /// HTTPS.
        /// </summary>
        static string SourceKey(FairResult result)
        {
            string source = S(result.Exhibitor.SourceId); if (source.Length == 0) return "";
            return Pack(SourceUri(result.Edition.DirectoryUrl).GetLeftPart(UriPartial.Authority).ToLowerInvariant(), source);
        }
        /// <summary>
        /// In-memory counterpart of Find. Two results match when their edition and location hashes
        /// are equal and either their profile keys are equal or both carry the same non-empty
        /// source key. Null parts return false, but a non-HTTPS profile URL throws from ProfileKey.
        /// </summary>
        public static bool SameOccurrence(FairResult left, FairResult right)
        {
            if (left == null || right == null || left.Edition == null || right.Edition == null || left.Exhibitor == null || right.Exhibitor == null) return false;
            if (EditionKey(left.Edition) != EditionKey(right.Edition) || LocationKey(left.Exhibitor) != LocationKey(right.Exhibitor)) return false;
            string source = SourceKey(left);
            return ProfileKey(left.Exhibitor.ProfileUrl) == ProfileKey(right.Exhibitor.ProfileUrl) || (source.Length > 0 && source == SourceKey(right));
        }
        /// <summary>
        /// Runs the size bounds first, so oversized input is refused before any parsing. It then
        /// checks edition identity, the date range, the company name, the URLs, the verification
        /// time and the product and role assertions.
        /// </summary>
        static void Validate(FairResult result)
        {
            if (result == null || result.Edition == null || result.Exhibitor == null) throw new ArgumentException("Select one exhibitor result to save.");
            ValidateBounds(result);
            FairEdition e = result.Edition; FairExhibitor x = result.Exhibitor;
            if (S(e.Id).Length == 0 || S(e.Fair).Length == 0 || S(e.Country).Length == 0 || S(e.City).Length == 0 || e.Year < 1900 || e.Year > 9999)
                throw new ArgumentException("A saved supplier needs its exact exhibition edition, year, host country and city.");
            DateTime start, end;
            bool noDates = S(e.StartDate).Length==0 && S(e.EndDate).Length==0;
            // Both dates may be empty together. Otherwise both must be yyyy-MM-dd, the start must
            // fall in the edition year, and the end must not precede the start by any amount nor
            // lie more than 366 days after it. For example, 2025-12-30 to 2026-01-02 passes for
            // Year 2025, while 2026-01-02 to 2026-01-05 fails for it.
            if (!noDates && (!DateTime.TryParseExact(S(e.StartDate),"yyyy-MM-dd",IC,DateTimeStyles.None,out start) ||
                !DateTime.TryParseExact(S(e.EndDate),"yyyy-MM-dd",IC,DateTimeStyles.None,out end) || start.Year != e.Year || end < start || (end-start).TotalDays > 366))
                throw new ArgumentException("Exhibition year and date range do not agree.");
            if (S(x.Name).Length == 0) throw new ArgumentException("Every saved supplier needs its company name.");
            // An empty EditionId is allowed. A non-empty one must equal the untrimmed edition Id
            // exactly.
            if (S(x.EditionId).Length > 0 && x.EditionId != e.Id) throw new ArgumentException("An exhibitor belongs to a different exhibition edition.");
            SourceUri(x.ProfileUrl); SourceUri(x.SourceUrl); SourceUri(e.DirectoryUrl);
            DateTime verified;
            // A time without an offset is read as UTC. Unparsable times and times later than now
            // are rejected.
            if (!DateTime.TryParse(x.VerifiedUtc, IC, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out verified) || verified > DateTime.UtcNow)
                throw new ArgumentException("Every saved exhibitor needs its valid source verification time, never a future date.");
            FairProducts.ValidProducts(x); FairProducts.ValidRoles(x);
        }
        /// <summary>
        /// Adds one string's UTF-8 byte count to the running total, with a null string adding
        /// nothing. The character-length test runs first and rejects very long strings without
        /// counting their bytes, because a character is at least one byte.
        /// </summary>
        static void AddSize(ref int size,string value)
        {
            if (value == null) return;
            if (value.Length > MaxSnapshotBytes) throw new ArgumentException("The selected supplier snapshot exceeds 128 KiB. Save a smaller source record.");
            int bytes = Encoding.UTF8.GetByteCount(value);
            if (bytes > MaxSnapshotBytes-size) throw new ArgumentException("The selected supplier snapshot exceeds 128 KiB. Save a smaller source record.");
            size += bytes;
        }
        /// <summary>
        /// A null list is skipped, more than MaxClaims entries throws, and null claims inside the
        /// list are skipped rather than rejected.
        /// </summary>
        static void ClaimSizes(ref int size, List<FairBrandClaim> claims)
        {
            if (claims == null) return; if (claims.Count > MaxClaims)
                throw new ArgumentException("A saved supplier can contain at most 100 brand claims and 100 matched brands.");
            foreach (FairBrandClaim claim in claims) { if (claim == null) continue; AddSize(ref size,claim.Brand); AddSize(ref size,claim.Relation); AddSize(ref size,claim.EvidenceUrl); AddSize(ref size,claim.EvidenceText); AddSize(ref size,claim.VerifiedUtc); }
        }
        /// <summary>
        /// Enforces the count limits of 100 per list and a combined budget of 128 KiB of UTF-8 text
        /// across the listed fields, before any XML is produced. Null product or role entries throw
        /// here, while null brand claims are tolerated by ClaimSizes.
        /// </summary>
        static void ValidateBounds(FairResult result)
        {
            FairEdition e=result.Edition; FairExhibitor x=result.Exhibitor; int size=0;
            if ((x.Brands!=null && x.Brands.Count>MaxClaims) || (result.Matches!=null && result.Matches.Count>MaxClaims))
                throw new ArgumentException("A saved supplier can contain at most 100 brand claims and 100 matched brands.");
            foreach (string s in new[]{e.Id,e.Fair,e.Country,e.City,e.StartDate,e.EndDate,e.DirectoryUrl,e.Completeness,e.PermissionStatus,e.PermissionEvidence,e.VerifiedUtc,x.Id,x.EditionId,x.CompanyId,x.SourceId,x.Name,x.Country,x.Website,x.Email,x.Phone,x.Address,x.Categories,x.Description,x.Hall,x.Stand,x.Section,x.ProfileUrl,x.SourceUrl,x.VerifiedUtc,x.Attendance}) AddSize(ref size,s);
            if (x.Products!=null) { if (x.Products.Count>MaxClaims) throw new ArgumentException("A saved supplier can contain at most 100 product assertions."); foreach(var p in x.Products){ if(p==null)throw new ArgumentException("A product assertion is empty.");foreach(var v in new[]{p.CategoryId,p.Product,p.PartReference,p.Scope,p.EvidenceUrl,p.EvidenceText,p.VerifiedUtc}) AddSize(ref size,v); } }
            if (x.SupplierRoles!=null) { if (x.SupplierRoles.Count>MaxClaims) throw new ArgumentException("A saved supplier can contain at most 100 supplier-role assertions."); foreach(var role in x.SupplierRoles){ if(role==null)throw new ArgumentException("A supplier-role assertion is empty.");foreach(var v in new[]{role.Role,role.Scope,role.EvidenceUrl,role.EvidenceText,role.VerifiedUtc}) AddSize(ref size,v); } }
            ClaimSizes(ref size,x.Brands); ClaimSizes(ref size,result.Matches);
        }
        /// <summary>
        /// Oversize errors may come straight from SnapshotTextWriter as ArgumentException, or
        /// through the serializer as InvalidOperationException. Either way the caller ends up with
        /// an ArgumentException.
        /// </summary>
        static string Serialize(FairResult result)
        {
            SnapshotTextWriter writer = new SnapshotTextWriter();
            try
            {
                // Omits the XML declaration and entitizes newlines, so line breaks in text survive
                // the round trip as character references.
                using (XmlWriter xml = XmlWriter.Create(writer,new XmlWriterSettings{OmitXmlDeclaration=true,NewLineHandling=NewLineHandling.Entitize}))
                    lock(SnapshotSerializer) SnapshotSerializer.Serialize(xml,result);
            }
            catch(InvalidOperationException ex){ throw new ArgumentException("The selected supplier snapshot is too large or contains invalid text. The original data has not been changed.",ex); }
            string value=writer.ToString();
            // The writer counts characters, so the final limit is rechecked in UTF-8 bytes.
            // Non-ASCII text can pass the writer's check and still fail here.
            if (Encoding.UTF8.GetByteCount(value) > MaxSnapshotBytes)
                throw new ArgumentException("The selected supplier snapshot exceeds 128 KiB after XML encoding.");
            return value;
        }
        /// <summary>
        /// Any error, whether size, XML syntax, serializer or validation, is surfaced as
        /// InvalidDataException.
        /// </summary>
        static FairResult Deserialize(string xml)
        {
            // Both a character-length limit and a byte limit are applied before parsing.
            if (xml == null || xml.Length>MaxSnapshotBytes || Encoding.UTF8.GetByteCount(xml)>MaxSnapshotBytes) throw new InvalidDataException("A saved supplier snapshot exceeds 128 KiB. The original data has not been changed.");
            // DTDs are prohibited and there is no resolver, so no external content is fetched.
            // Entity expansion is capped at 1024 characters.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
                MaxCharactersInDocument = MaxSnapshotBytes, MaxCharactersFromEntities = 1024 };
            try
            {
                // A first pass reads the document without the serializer and rejects depth beyond
                // 16 or more than 4096 elements. Only a document that passes reaches the
                // serializer in the second pass.
                using (StringReader preflight = new StringReader(xml))
                using (XmlReader reader = XmlReader.Create(preflight, settings))
                {
                    int elements=0; while(reader.Read()){ if(reader.Depth>16 || (reader.NodeType==XmlNodeType.Element && ++elements>4096)) throw new InvalidDataException("The saved supplier snapshot contains too much XML structure."); }
                }
                using (StringReader actual = new StringReader(xml))
                using (XmlReader reader = XmlReader.Create(actual, settings))
                {
                    // The parsed result is validated again, so a stored snapshot that no longer
                    // meets today's rules is rejected when read.
                    FairResult result; lock(SnapshotSerializer) result = (FairResult)SnapshotSerializer.Deserialize(reader); Validate(result); return result;
                }
            }
            catch(InvalidOperationException ex){ throw new InvalidDataException("The saved supplier snapshot is invalid. The original data has not been changed.",ex); }
            catch(XmlException ex){ throw new InvalidDataException("The saved supplier snapshot is invalid. The original data has not been changed.",ex); }
            catch(ArgumentException ex){ throw new InvalidDataException("The saved supplier snapshot is too large or invalid. The original data has not been changed.",ex); }
        }
        FairSqliteDb Open(bool write,bool create)
        {
            CheckOpen(); if (write) Guard();
            if (!File.Exists(DatabasePath) && !create) return null;
            if (create) Directory.CreateDirectory(Folder);
            FairSqliteDb db=new FairSqliteDb(DatabasePath,!write);
            try
            {
                int version; if(!int.TryParse(db.Scalar("PRAGMA user_version"),NumberStyles.Integer,IC,out version) || version>SchemaVersion)
                    throw new InvalidOperationException("This saved supplier database needs a newer Brightfield Apps version. The data has not been changed.");
                // A user_version of 0 means no schema has been recorded yet. Without create, the
                // file is refused as unrecognized.
                if (version==0)
                {
                    if(!create) throw new InvalidOperationException("The saved supplier database format is not recognized. The data has not been changed.");
                    db.Execute("PRAGMA synchronous=FULL"); db.Execute("BEGIN IMMEDIATE");
                    try
                    {
                        // The version is read again after BEGIN IMMEDIATE takes the write lock,
                        // because another process may have created the schema between the first
                        // read and the lock.
                        Guard(); version=int.Parse(db.Scalar("PRAGMA user_version"),IC);
                        if(version==0)
                        {
                            // A version of 0 alongside existing tables means a foreign file, which
                            // is refused rather than extended.
                            if(db.Scalar("SELECT count(*) FROM sqlite_master WHERE type='table'")!="0") throw new InvalidOperationException("The saved supplier database format is not recognized. The data has not been changed.");
                            db.Execute("CREATE TABLE saved_suppliers(id TEXT PRIMARY KEY,edition_key TEXT NOT NULL,location_key TEXT NOT NULL,snapshot_xml TEXT NOT NULL,created_utc TEXT NOT NULL,notes TEXT NOT NULL)");
                            // The primary key gives each edition, location, kind and value
                            // combination exactly one owning supplier, and Find relies on this.
                            db.Execute("CREATE TABLE saved_supplier_keys(edition_key TEXT NOT NULL,location_key TEXT NOT NULL,kind TEXT NOT NULL,value TEXT NOT NULL,supplier_id TEXT NOT NULL REFERENCES saved_suppliers(id) ON DELETE CASCADE,PRIMARY KEY(edition_key,location_key,kind,value))");
                            db.Execute("CREATE INDEX saved_supplier_keys_supplier ON saved_supplier_keys(supplier_id)"); db.Execute("PRAGMA user_version="+SchemaVersion);
                        }
                        else if(version!=SchemaVersion) throw new InvalidOperationException("This saved supplier database needs a newer Brightfield Apps version. The data has not been changed.");
                        Guard(); db.Execute("COMMIT");
                    }
                    catch { db.Execute("ROLLBACK"); throw; }
                }
                else if(write) db.Execute("PRAGMA synchronous=FULL");
                // Runs on every open, read or write, before any row is used.
                if(db.Scalar("PRAGMA quick_check") !="ok") throw new InvalidOperationException("The saved supplier database failed its integrity check. The data has not been changed.");
                return db;
            }
            catch { db.Dispose(); throw; }
        }
        /// <summary>
        /// Expects the six columns of SavedColumns. An empty id or created time means the value
        /// exceeded its bound (or was empty). The raw lengths in columns 4 and 5 must be plain
        /// unsigned integers within the limits, and notes may hold at most 8000 characters.
        /// </summary>
        static FairSavedSupplier Read(string[] row)
        {
            int snapshotBytes,notesCharacters;
            if(row[0].Length==0 || row[2].Length==0 || row[2].Length>40 ||
                !int.TryParse(row[4],NumberStyles.None,IC,out snapshotBytes) || snapshotBytes>MaxSnapshotBytes ||
                !int.TryParse(row[5],NumberStyles.None,IC,out notesCharacters) || notesCharacters>MaxNotesCharacters*4 || row[3].Length>MaxNotesCharacters)
                throw new InvalidDataException("A saved supplier record exceeds its storage limits. The original data has not been changed.");
            FairResult result=Deserialize(row[1]); result.Shortlisted=true;
            // SnapshotUtc reuses the created time, and every loaded result is marked Shortlisted.
            return new FairSavedSupplier { Id=row[0],Result=result,CreatedUtc=row[2],SnapshotUtc=row[2],Notes=row[3] };
        }
        /// <summary>
        /// Returns null when no row has this id.
        /// </summary>
        static FairSavedSupplier ReadById(FairSqliteDb db,string id) { var rows=db.Query("SELECT "+SavedColumns+" FROM saved_suppliers WHERE id=? LIMIT 1",id); return rows.Count==0?null:Read(rows[0]); }
        /// <summary>
        /// Finds the saved supplier whose key rows share the edition and location and match either
        /// the profile key or the source key. When there is no source ID, "" is passed, and that
        /// matches no source rows because AddKeys never writes empty ones. Returns "" when nothing
        /// matches and throws when two different suppliers match.
        /// </summary>
        static string Find(FairSqliteDb db,FairResult result)
        {
            string source=SourceKey(result);
            var rows=db.Query("SELECT DISTINCT supplier_id FROM saved_supplier_keys WHERE edition_key=? AND location_key=? AND ((kind='profile' AND value=?) OR (kind='source' AND value=?))",
                EditionKey(result.Edition),LocationKey(result.Exhibitor),ProfileKey(result.Exhibitor.ProfileUrl),source);
            if(rows.Count>1) throw new InvalidOperationException("The profile and source ID identify different saved suppliers. Review the original sources before saving.");
            return rows.Count==0?"":rows[0][0];
        }
        /// <summary>
        /// INSERT OR IGNORE leaves a key alone if it is already recorded. An existing supplier seen
        /// under a new profile URL therefore gains an extra profile row that points at it.
        /// </summary>
        static void AddKeys(FairSqliteDb db,FairResult result,string id)
        {
            string edition=EditionKey(result.Edition), location=LocationKey(result.Exhibitor), source=SourceKey(result);
            db.Execute("INSERT OR IGNORE INTO saved_supplier_keys(edition_key,location_key,kind,value,supplier_id) VALUES(?,?,'profile',?,?)",edition,location,ProfileKey(result.Exhibitor.ProfileUrl),id);
            if(source.Length>0) db.Execute("INSERT OR IGNORE INTO saved_supplier_keys(edition_key,location_key,kind,value,supplier_id) VALUES(?,?,'source',?,?)",edition,location,source,id);
        }

        /// <summary>
        /// Only edition, exhibitor and matches are serialized, with Shortlisted set. The snapshot
        /// is then parsed back, so the keys and the returned data come from exactly what will be
        /// stored. When Find locates an existing entry, its snapshot, notes and created time stay
        /// untouched, and only missing keys are added.
        /// </summary>
        public FairSavedSupplier Save(FairResult result)
        {
            lock(sync)
            {
                Guard(); Validate(result);
                string bounded=Serialize(new FairResult{Edition=result.Edition,Exhibitor=result.Exhibitor,Matches=result.Matches,Shortlisted=true});
                FairResult normalized=Deserialize(bounded);
                using(FairSqliteDb db=Open(true,true))
                {
                    db.Execute("BEGIN IMMEDIATE");
                    try
                    {
                        Guard(); string id=Find(db,normalized);
                        if(id.Length==0)
                        {
                            // The 10,000-row limit is counted inside the write transaction, so it
                            // holds against concurrent writers.
                            if(long.Parse(db.Scalar("SELECT count(*) FROM saved_suppliers"),IC)>=MaxRows) throw new InvalidOperationException("At most 10,000 supplier occurrences can be saved. Remove an unwanted saved occurrence before adding another.");
                            id="saved-"+Guid.NewGuid().ToString("N");
                            db.Execute("INSERT INTO saved_suppliers(id,edition_key,location_key,snapshot_xml,created_utc,notes) VALUES(?,?,?,?,?,?)",
                                id,EditionKey(normalized.Edition),LocationKey(normalized.Exhibitor),bounded,DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ",IC),"");
                        }
                        AddKeys(db,normalized,id);
                        // The row is read back before COMMIT, so the returned object reflects the
                        // committed state and has gone through Read's own checks.
                        FairSavedSupplier saved=ReadById(db,id); Guard();
                        db.Execute("COMMIT"); return saved;
                    }
                    catch{ db.Execute("ROLLBACK"); throw; }
                }
            }
        }

        /// <summary>
        /// Inserts a new entry just as Save does. For an existing entry, it merges only the
        /// incoming products and supplier roles scoped "company_website" into the stored snapshot.
        /// Notes, created time, edition, location and key rows of the existing entry are kept.
        /// </summary>
        public FairSavedSupplier SaveWebsiteEvidence(FairResult result)
        {
            lock(sync)
            {
                Guard(); Validate(result);
                string bounded=Serialize(new FairResult{Edition=result.Edition,Exhibitor=result.Exhibitor,Matches=result.Matches,Shortlisted=true});
                FairResult normalized=Deserialize(bounded);
                using(FairSqliteDb db=Open(true,true))
                {
                    db.Execute("BEGIN IMMEDIATE");
                    try
                    {
                        Guard(); string id=Find(db,normalized);
                        if(id.Length==0)
                        {
                            if(long.Parse(db.Scalar("SELECT count(*) FROM saved_suppliers"),IC)>=MaxRows) throw new InvalidOperationException("At most 10,000 supplier occurrences can be saved. Remove an unwanted saved occurrence before adding another.");
                            id="saved-"+Guid.NewGuid().ToString("N");
                            db.Execute("INSERT INTO saved_suppliers(id,edition_key,location_key,snapshot_xml,created_utc,notes) VALUES(?,?,?,?,?,?)",
                                id,EditionKey(normalized.Edition),LocationKey(normalized.Exhibitor),bounded,
                                DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ",IC),"");
                            AddKeys(db,normalized,id);
                        }
                        else
                        {
                            FairSavedSupplier existing=ReadById(db,id);
                            FairExhibitor current=existing.Result.Exhibitor;
                            // Stored entries come first and incoming ones last, and grouping keeps
                            // each group's last item. An incoming assertion with the same
                            // ProductKey therefore replaces the stored one, while stored
                            // assertions with other keys remain.
                            current.Products=(current.Products??new List<FairProductEvidence>())
                                .Concat(normalized.Exhibitor.Products.Where(p=>p.Scope=="company_website"))
                                .GroupBy(FairProducts.ProductKey,StringComparer.Ordinal).Select(g=>g.Last()).ToList();
                            current.SupplierRoles=(current.SupplierRoles??new List<FairSupplierRoleEvidence>())
                                .Concat(normalized.Exhibitor.SupplierRoles.Where(r=>r.Scope=="company_website"))
                                .GroupBy(FairProducts.RoleKey,StringComparer.Ordinal).Select(g=>g.Last()).ToList();
                            // Revalidated after the merge because the combined lists can break the
                            // count or size limits. A failure rolls back the transaction.
                            Validate(existing.Result);
                            db.Execute("UPDATE saved_suppliers SET snapshot_xml=? WHERE id=?",Serialize(existing.Result),id);
                        }
                        FairSavedSupplier saved=ReadById(db,id); Guard(); db.Execute("COMMIT"); return saved;
                    }
                    catch{ db.Execute("ROLLBACK"); throw; }
                }
            }
        }

        /// <summary>
        /// Returns null when the database file does not exist yet or the id is not found. A null id
        /// is looked up as "".
        /// </summary>
        public FairSavedSupplier Get(string id)
        {
            GuardRead(); lock(sync) using(FairSqliteDb db=Open(false,false)) return db==null?null:ReadById(db,id??"");
        }
        /// <summary>
        /// Returns "" for an incomplete result or a missing database. It can still throw when the
        /// keys point at two different suppliers.
        /// </summary>
        public string FindId(FairResult result)
        {
            GuardRead(); lock(sync){CheckOpen(); if(result==null || result.Exhibitor==null || result.Edition==null) return ""; using(FairSqliteDb db=Open(false,false)) return db==null?"":Find(db,result);}
        }
        public bool IsSaved(FairResult result) { return FindId(result).Length>0; }
        /// <summary>
        /// Case-insensitive ordinal search with the needle trimmed. An empty needle matches any
        /// text.
        /// </summary>
        static bool Contains(string text,string value) { return (text??"").IndexOf(S(value),StringComparison.OrdinalIgnoreCase)>=0; }
        static DateTime SearchDate(string value) { DateTime date; if(!DateTime.TryParseExact(value,"yyyy-MM-dd",IC,DateTimeStyles.None,out date)) throw new ArgumentException("Search dates must use yyyy-MM-dd."); return date; }
        /// <summary>
        /// An edition without dates is compared by year only. An edition with dates is kept when
        /// its range overlaps the query range. The yyyy-MM-dd strings have a fixed width, so
        /// ordinal comparison orders them like dates. For example, an edition from 2025-03-10 to
        /// 2025-03-14 with FromDate 2025-03-12 is kept, because "2025-03-14" is not below
        /// "2025-03-12".
        /// </summary>
        static bool Matches(FairResult result,FairSearchQuery query)
        {
            if(query==null) return true; FairEdition e=result.Edition; FairExhibitor x=result.Exhibitor;
            if(S(query.EditionId).Length>0 && e.Id!=S(query.EditionId)) return false;
            bool noDates=S(e.StartDate).Length==0 && S(e.EndDate).Length==0;
            if(noDates){ if(query.UpcomingOnly && e.Year<DateTime.Today.Year) return false; if(S(query.FromDate).Length>0 && e.Year<SearchDate(query.FromDate).Year) return false; if(S(query.ToDate).Length>0 && e.Year>SearchDate(query.ToDate).Year) return false; }
            else
            {
                if(query.UpcomingOnly && string.CompareOrdinal(e.EndDate,DateTime.Today.ToString("yyyy-MM-dd",IC))<0) return false;
                if(S(query.FromDate).Length>0 && string.CompareOrdinal(e.EndDate,query.FromDate)<0) return false;
                if(S(query.ToDate).Length>0 && string.CompareOrdinal(e.StartDate,query.ToDate)>0) return false;
            }
            // When the text matches the fair name and no evidence scope is set, the text filter is
            // cleared, so every exhibitor at that fair passes it while the other copied filters
            // still apply.
            if(S(query.EvidenceScope).Length==0 && S(query.Text).Length>0 && Contains(e.Fair,query.Text))
                query=new FairSearchQuery{Text="",Category=query.Category,Country=query.Country,Brands=query.Brands,IncludePossible=query.IncludePossible,AllBrands=query.AllBrands,SupplierRole=query.SupplierRole,EvidenceScope=query.EvidenceScope};
            return FairProducts.Matches(x,query);
        }
        /// <summary>
        /// Query fields are checked before the database is touched. Rows are then read under one
        /// BEGIN, so every page comes from the same snapshot of the database.
        /// </summary>
        public List<FairSavedSupplier> List(FairSearchQuery query=null)
        {
            GuardRead(); lock(sync)
            {
                CheckOpen(); if(query!=null){FairProducts.ValidateQuery(query); if(query.Limit<1 || query.Limit>MaxRows) throw new ArgumentException("Search limit must be between 1 and 10000."); if(query.Brands!=null && query.Brands.Count>MaxClaims) throw new ArgumentException("Choose at most 100 brands per search."); if(S(query.FromDate).Length>0) SearchDate(query.FromDate); if(S(query.ToDate).Length>0) SearchDate(query.ToDate); if(S(query.FromDate).Length>0 && S(query.ToDate).Length>0 && string.CompareOrdinal(query.FromDate,query.ToDate)>0) throw new ArgumentException("Search date range is reversed.");}
                using(FairSqliteDb db=Open(false,false))
                {
                    if(db==null) return new List<FairSavedSupplier>(); var result=new List<FairSavedSupplier>();
                    int limit=query==null?MaxRows:query.Limit;
                    db.Execute("BEGIN");
                    try
                    {
                        // Walks ids newest first in pages of 32, loading and filtering each row.
                        // It stops once the limit is reached, after MaxRows ids, or when a page
                        // comes back short. With Limit 5, it can stop partway through the first
                        // page.
                        for(int offset=0; offset<MaxRows && result.Count<limit; offset+=PageSize)
                        {
                            var rows=db.Query("SELECT "+BoundedColumn("id",256)+" FROM saved_suppliers ORDER BY created_utc DESC,id LIMIT ? OFFSET ?",Math.Min(PageSize,MaxRows-offset),offset);
                            foreach(var row in rows)
                            {
                                // An empty id here means the stored id exceeded 256 bytes.
                                if(row[0].Length==0) throw new InvalidDataException("A saved supplier ID exceeds its storage limit. The original data has not been changed.");
                                FairSavedSupplier saved=ReadById(db,row[0]); if(saved!=null && Matches(saved.Result,query)) result.Add(saved);
                                if(result.Count>=limit) break;
                            }
                            if(rows.Count<PageSize) break;
                        }
                        db.Execute("COMMIT"); return result;
                    }
                    catch{ db.Execute("ROLLBACK"); throw; }
                }
            }
        }
        /// <summary>
        /// Removing an unknown id, or removing when there is no database file, does nothing and
        /// raises no error.
        /// </summary>
        public void Remove(string id) { Mutate(id,null,false); }
        /// <summary>
        /// Null notes are stored as "". The 8,000 limit counts characters, matching the check in
        /// Read.
        /// </summary>
        public void UpdateNotes(string id,string notes) { if(notes!=null && notes.Length>MaxNotesCharacters) throw new ArgumentException("Supplier notes can contain at most 8,000 characters. The original note has not been changed."); Mutate(id,notes??"",true); }
        /// <summary>
        /// A notes update that changes no row throws. Removal copies the live row into the archive,
        /// where INSERT OR REPLACE overwrites an earlier archived copy with the same id. It then
        /// replaces the archived keys for that id and deletes the live row, all in one transaction.
        /// </summary>
        void Mutate(string id,string notes,bool updateNotes)
        {
            lock(sync) { Guard(); using(FairSqliteDb db=Open(true,false)) { if(db==null){ if(updateNotes) throw new ArgumentException("This saved supplier no longer exists."); return; } db.Execute("BEGIN IMMEDIATE"); try { Guard(); if(updateNotes){ if(db.Execute("UPDATE saved_suppliers SET notes=? WHERE id=?",notes,id??"")==0) throw new ArgumentException("This saved supplier no longer exists."); } else { EnsureRemovedTables(db); db.Execute("INSERT OR REPLACE INTO removed_saved_suppliers SELECT * FROM saved_suppliers WHERE id=?",id??""); db.Execute("DELETE FROM removed_saved_supplier_keys WHERE supplier_id=?",id??""); db.Execute("INSERT INTO removed_saved_supplier_keys SELECT * FROM saved_supplier_keys WHERE supplier_id=?",id??""); db.Execute("DELETE FROM saved_suppliers WHERE id=?",id??"");} Guard(); db.Execute("COMMIT"); } catch{ db.Execute("ROLLBACK");throw;} } }
        }
        /// <summary>
        /// Only marks the store disposed, under the lock, since no connection is held between
        /// calls.
        /// </summary>
        public void Dispose() { lock(sync) disposed=true; }

        /// <summary>
        /// The archive tables list the same columns in the same order as the live tables, so INSERT
        /// ... SELECT * copies row for row in both directions. The archived key table has no
        /// foreign key.
        /// </summary>
        static void EnsureRemovedTables(FairSqliteDb db)
        {
            db.Execute("CREATE TABLE IF NOT EXISTS removed_saved_suppliers(id TEXT PRIMARY KEY,edition_key TEXT NOT NULL,location_key TEXT NOT NULL,snapshot_xml TEXT NOT NULL,created_utc TEXT NOT NULL,notes TEXT NOT NULL)");
            db.Execute("CREATE TABLE IF NOT EXISTS removed_saved_supplier_keys(edition_key TEXT NOT NULL,location_key TEXT NOT NULL,kind TEXT NOT NULL,value TEXT NOT NULL,supplier_id TEXT NOT NULL,PRIMARY KEY(edition_key,location_key,kind,value,supplier_id))");
        }
        /// <summary>
        /// Only the two named tables are accepted, because the name is joined into the SQL. The row
        /// count is read once at the start, and the iterator yields oldest first while it is
        /// enumerated, so the connection must stay open until enumeration ends.
        /// </summary>
        internal static IEnumerable<FairSavedSupplier> ArchivedSelection(FairSqliteDb db,string table)
        {
            if(table!="saved_suppliers" && table!="removed_saved_suppliers") throw new InvalidOperationException();
            long count=long.Parse(db.Scalar("SELECT count(*) FROM "+table),IC); if(count>MaxRows) throw new InvalidDataException("Too many saved suppliers.");
            for(int offset=0; offset<count; offset+=PageSize)
            {
                var rows=db.Query("SELECT " + SavedColumns + " FROM "+table+" ORDER BY created_utc,id LIMIT ? OFFSET ?",PageSize,offset);
                foreach(var row in rows)
                yield return Read(row);
            }
        }
        /// <summary>
        /// Returns summaries only: id, times, fair, year and exhibitor name, with notes and other
        /// details left out. It returns an empty list when there is no database or no archive table
        /// yet.
        /// </summary>
        public List<FairSavedSupplier> ListRemoved()
        {
            GuardRead(); lock(sync)
            {
                using(FairSqliteDb db=Open(false,false))
                {
                    var result=new List<FairSavedSupplier>();
                    if(db==null || db.Scalar("SELECT count(*) FROM sqlite_master WHERE type='table' AND name='removed_saved_suppliers'")=="0") return result;
                    for(int offset=0;offset<MaxRows;offset+=PageSize)
                    {
                        // An archived id over 256 bytes comes back as '', matches no row in the
                        // lookup below, and is skipped.
                        var refs=db.Query("SELECT "+BoundedColumn("id",256)+" FROM removed_saved_suppliers ORDER BY created_utc DESC,id LIMIT ? OFFSET ?",PageSize,offset);
                        foreach(var r in refs)
                        {
                            var rows=db.Query("SELECT "+SavedColumns+" FROM removed_saved_suppliers WHERE id=?",r[0]);
                            if(rows.Count==1)
                            {
                                var item=Read(rows[0]);
                                result.Add(new FairSavedSupplier{Id=item.Id,CreatedUtc=item.CreatedUtc,SnapshotUtc=item.SnapshotUtc,Result=new FairResult{Edition=new FairEdition{Fair=item.Result.Edition.Fair,Year=item.Result.Edition.Year},Exhibitor=new FairExhibitor{Name=item.Result.Exhibitor.Name}}});
                            }
                        }
                        if(refs.Count<PageSize) break;
                    }
                    return result;
                }
            }
        }
        /// <summary>
        /// Re-reads and revalidates the archived snapshot. It refuses the restore when a live entry
        /// already matches by key or the shortlist is full, so live notes and snapshots are never
        /// replaced. Row and keys move back and the archive copies are deleted in one transaction.
        /// </summary>
        public FairSavedSupplier Restore(string id)
        {
            Guard(); lock(sync)
            {
                using(FairSqliteDb db=Open(true,false))
                {
                    if(db==null) throw new ArgumentException("The saved supplier archive is empty.");
                    db.Execute("BEGIN IMMEDIATE");
                    try
                    {
                        EnsureRemovedTables(db); var rows=db.Query("SELECT "+SavedColumns+" FROM removed_saved_suppliers WHERE id=?",id??""); if(rows.Count!=1) throw new ArgumentException("The saved supplier archive no longer contains this entry.");
                        FairSavedSupplier result=Read(rows[0]); Validate(result.Result); if(Find(db,result.Result).Length!=0 || long.Parse(db.Scalar("SELECT count(*) FROM saved_suppliers"),IC)>=MaxRows) throw new InvalidOperationException("This supplier is already saved, or the shortlist is full. Existing notes and snapshots have not been replaced.");
                        Guard(); db.Execute("INSERT INTO saved_suppliers SELECT * FROM removed_saved_suppliers WHERE id=?",id); db.Execute("INSERT INTO saved_supplier_keys SELECT * FROM removed_saved_supplier_keys WHERE supplier_id=?",id); db.Execute("DELETE FROM removed_saved_supplier_keys WHERE supplier_id=?",id); db.Execute("DELETE FROM removed_saved_suppliers WHERE id=?",id); Guard(); db.Execute("COMMIT"); return result;
                    }
                    catch{db.Execute("ROLLBACK");throw;}
                }
            }
        }
    }
}
