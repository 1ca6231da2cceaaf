/*
 * Stores a UnifiedPartCatalog in a read-only SQLite file and serves catalogue lookups from it.
 * Create streams a source snapshot into a new file inside one transaction. It writes parts first,
 * then relations and applications that refer to parts by row number, then builds indexes and
 * metadata. It reopens the result through the same checks a published file gets. Opening checks
 * the header, an optional SHA-256 digest, the schema version, the source key and a completion
 * flag, while a read-shared FileStream stays open on the file. Each record is stored as a base64
 * binary payload, deflated when that saves space, and every query runs under one lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
namespace ValroLor
{
  internal sealed class PersistentPartCatalog : UnifiedPartCatalog, IDisposable
  {
    const string ApplicationId="1263227987";
    const string Version="3";
    /// <summary>
    /// Largest payload, in bytes, that Pack will try to deflate and that Unpack will inflate;
    /// inflating past it throws.
    /// </summary>
    const int MaxPayload=201326592;
    FairSqliteDb database;
    /// <summary>
    /// Opened with FileShare.Read and held until Dispose, so other handles may read the file but
    /// cannot open it for writing while this catalogue uses it; it is also the stream that gets
    /// hashed.
    /// </summary>
    FileStream fileLock;
    /// <summary>
    /// Read from the parts_count metadata at open and served by Count without a query.
    /// </summary>
    readonly int count;
    readonly List<string> brands;
    internal readonly string SourceKey;
    /// <summary>
    /// Lowercase hex SHA-256 of the whole file, either computed at open or, when a remembered stamp
    /// matches, taken from the caller.
    /// </summary>
    internal string ArtifactDigest{get;private set;}
    /// <summary>
    /// Stamp of the file stream seen at open; passing it back with the digest to OpenRemembered
    /// lets a later open skip hashing while the stamp is unchanged.
    /// </summary>
    internal string VerifiedStamp{get;private set;}
    /// <summary>
    /// Static and volatile so another thread can poll the progress of Create; buildParts counts the
    /// parts written so far.
    /// </summary>
    static volatile string buildPhase;
    static volatile int buildParts;
    internal static string BuildPhase{get{return buildPhase;}}
    internal static int BuildParts{get{return buildParts;}}
    /// <summary>
    /// Optional hooks: BuildTrace receives each phase name of Create, and QueryTrace receives each
    /// cache statement with its parameters.
    /// </summary>
    internal static Action<string> BuildTrace;
    internal static Action<string,object[]> QueryTrace;
    /// <summary>
    /// A null name marks the end of a build; it is stored as null but reported to BuildTrace as
    /// done.
    /// </summary>
    static void Phase(string name)
    {
      buildPhase=name;
      Action<string> trace=BuildTrace;
      if(trace!=null)trace(name??"done");
    }
    internal bool IsDisposed{get{lock(sync)return database==null;}}
    static void Guard(){CatalogueCacheSources.Guard();}
    static string Token(string value)
    {return Regex.Replace((value??"").Trim(),@"\s+"," ").ToUpperInvariant();}
    static string[] Words(string value)
    {return Regex.Matches(Token(value),@"[\p{L}\p{N}]+").Cast<Match>().Select(m=>m.Value).Distinct(StringComparer.Ordinal).ToArray();}
    /// <summary>
    /// A part counts as candidate when its number is unvalidated, its status is candidate, it has
    /// no evidence, or every evidence entry is null or itself candidate; Search leaves these out
    /// unless includeCandidates is set.
    /// </summary>
    static bool Candidate(CatalogPart p){return p.UnvalidatedNumber||string.Equals(p.Status,"candidate",StringComparison.OrdinalIgnoreCase)||p.Evidence.Count==0||p.Evidence.All(e=>e==null||e.Candidate);}
    static bool RelationCandidate(CatalogRelation r){return r.Kind=="candidate"||r.Evidence==null||r.Evidence.Candidate;}
    /// <summary>
    /// These kinds are treated as symmetric, and Create records manufacturer links in both
    /// directions only for them.
    /// </summary>
    static bool Comparison(string kind){return kind=="candidate"||kind=="supplier_equivalent"||kind=="same_as"||kind=="source_cross_reference";}
    /// <summary>
    /// Source keys are stored in metadata and compared exactly on open; an empty key, one over 8192
    /// characters or one with control characters is refused.
    /// </summary>
    static void Key(string key){if(string.IsNullOrEmpty(key)||key.Length>8192||key.Any(char.IsControl))throw new ArgumentException("A valid catalogue source key is required.","sourceKey");}
    /// <summary>
    /// Encodes each UTF-16 code unit as four lowercase hex digits, so every character takes equal
    /// width and ordinal comparison follows code unit order; "AB" becomes 00410042.
    /// </summary>
    static string Sort(string value){value=value??"";var chars=new char[value.Length*4];for(int i=0;i<value.Length;i++){int c=value[i];int j=i*4;chars[j]="0123456789abcdef"[c>>12];chars[j+1]="0123456789abcdef"[(c>>8)&15];chars[j+2]="0123456789abcdef"[(c>>4)&15];chars[j+3]="0123456789abcdef"[c&15];}return new string(chars);}
    /// <summary>
    /// Joins brand and number key with '/', which sorts below every hex digit, so a brand sorts
    /// before any longer brand it prefixes and each brand's parts form one contiguous run ordered
    /// by number key.
    /// </summary>
    static string Sort(CatalogPart part){return Sort(part.Brand)+"/"+Sort(part.NumberKey);}
    /// <summary>
    /// SortBrandStart and SortBrandEnd bound that run: '0' follows '/' in ASCII, so for brand AB
    /// every key from 00410042/ up to, but not including, 004100420 belongs to that brand.
    /// </summary>
    internal static string SortBrandStart(string brand){return Sort(BrandCatalogRules.CanonicalBrand(brand))+"/";}
    internal static string SortBrandEnd(string brand){return Sort(BrandCatalogRules.CanonicalBrand(brand))+"0";}
    /// <summary>
    /// Serializes all access to database, including Dispose.
    /// </summary>
    readonly object sync=new object();
    PersistentPartCatalog(string path,string expectedKey,bool checkIntegrity,string expectedDigest,string rememberedStamp):base(new CatalogProjection())
    {
      Guard();
      Key(expectedKey);
      SourceKey=expectedKey;
      // Any failure disposes whatever was opened so far, releasing the file and database handles,
      // and rethrows the original exception.
      try
      {
        if(!File.Exists(path))throw new InvalidDataException("Catalogue cache is missing.");
        fileLock=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,1048576,FileOptions.SequentialScan);
        // The first 16 bytes must be the SQLite header string; the read also advances the stream,
        // which is why it is rewound before hashing.
        byte[] head=new byte[16];if(fileLock.Read(head,0,16)!=16||Encoding.ASCII.GetString(head)!="SQLite format 3\0")throw new InvalidDataException("Invalid catalogue cache header.");
        // A digest must be 64 lowercase hex characters, the same form ArtifactDigest is computed
        // in, so an uppercase digest could never compare equal and is refused at once.
        if(expectedDigest!=null&&!Regex.IsMatch(expectedDigest,"^[a-f0-9]{64}$"))throw new InvalidDataException("Invalid catalogue artifact digest.");
        string activeStamp=CatalogueCacheSources.StreamStamp(fileLock);
        // Hashing is skipped only when a remembered stamp and a digest are both given and the
        // stamp equals the current one; the caller's digest is then adopted without recomputation.
        if(rememberedStamp!=null&&expectedDigest!=null&&activeStamp==rememberedStamp)
          ArtifactDigest=expectedDigest;
        else
        {
          fileLock.Position=0;
          using(SHA256 sha=SHA256.Create())ArtifactDigest=BitConverter.ToString(sha.ComputeHash(fileLock)).Replace("-","").ToLowerInvariant();
        }
        VerifiedStamp=activeStamp;
        Guard();
        // When a digest was supplied, a mismatch aborts the open and the catch releases the file
        // handle.
        if(expectedDigest!=null&&ArtifactDigest!=expectedDigest)throw new InvalidDataException("Catalogue cache checksum mismatch.");
        database=new FairSqliteDb(path,true);
        // query_only makes this connection refuse writes, so lookups cannot alter the cached file.
        database.Execute("PRAGMA mmap_size=0");
        database.Execute("PRAGMA cache_size=-16384");
        database.Execute("PRAGMA query_only=ON");
        if(database.Scalar("PRAGMA application_id")!=ApplicationId||database.Scalar("PRAGMA user_version")!=Version)throw new InvalidDataException("Unsupported catalogue cache schema.");
        // complete is the last metadata row Create writes before its commit, so a file lacking it
        // did not come from a finished build.
        if(database.Scalar("SELECT value FROM metadata WHERE key='source_key'")!=expectedKey||database.Scalar("SELECT value FROM metadata WHERE key='complete'")!="1")throw new InvalidDataException("Catalogue cache source identity mismatch.");
        // NumberStyles.None rejects signs, spaces and separators, so only plain digit strings
        // parse.
        if(!int.TryParse(database.Scalar("SELECT value FROM metadata WHERE key='parts_count'"),NumberStyles.None,CultureInfo.InvariantCulture,out count)||count<0)throw new InvalidDataException("Invalid catalogue cache counts.");
        // Each probe returns no rows, but SQLite cannot prepare it unless every named table, view
        // and column exists, so a file with a missing or renamed column is caught at open rather
        // than on a later lookup.
        foreach(string sql in new[]{"SELECT part_row,id,brand,number_key,candidate,payload,sort_key FROM parts LIMIT 0","SELECT part_id,ordinal,family,model,family_key,model_key,candidate,payload FROM applications LIMIT 0","SELECT ordinal,from_id,to_id,kind,candidate,payload FROM relations LIMIT 0","SELECT from_id,to_id,candidate FROM manufacturer_edges LIMIT 0","SELECT from_id,to_id,candidate FROM comparison_edges LIMIT 0","SELECT alias_key,part_id FROM search_aliases LIMIT 0","SELECT token,part_id FROM search_tokens LIMIT 0","SELECT ordinal,from_row,to_row,from_unknown,to_unknown,kind,candidate,payload FROM relation_records LIMIT 0","SELECT part_row,ordinal,family,model,family_key,model_key,candidate,payload FROM application_records LIMIT 0","SELECT from_row,to_row,candidate FROM manufacturer_records LIMIT 0","SELECT from_row,to_row,candidate FROM comparison_records LIMIT 0","SELECT alias_key,part_row FROM alias_records LIMIT 0","SELECT token,part_row FROM token_records LIMIT 0"})database.Query(sql);
        // quick_check reads the whole database, and only Open, which has no digest to compare,
        // asks for it.
        if(checkIntegrity&&database.Scalar("PRAGMA quick_check")!="ok")throw new InvalidDataException("Catalogue cache integrity validation failed.");
        // The brand list is a packed count followed by strings, read back by ReadStrings; an empty
        // or duplicate name makes the file invalid.
        brands=Unpack(database.Scalar("SELECT value FROM metadata WHERE key='brands'"),ReadStrings);
        if(brands.Any(string.IsNullOrEmpty)||brands.Distinct(StringComparer.Ordinal).Count()!=brands.Count)throw new InvalidDataException("Invalid catalogue cache brands.");
        Guard();
      }
      catch{Dispose();throw;}
    }
    /// <summary>
    /// Opens a cache whose digest is not known: no digest comparison, but a full quick_check.
    /// </summary>
    internal static PersistentPartCatalog Open(string path,string expectedKey)
    {Guard();return new PersistentPartCatalog(Path.GetFullPath(path),expectedKey,true,null,null);}
    /// <summary>
    /// Always hashes the file; a null digest only records the computed value instead of comparing
    /// it.
    /// </summary>
    internal static PersistentPartCatalog OpenPublished(string path,string expectedKey,string expectedDigest)
    {Guard();return new PersistentPartCatalog(Path.GetFullPath(path),expectedKey,false,expectedDigest,null);}
    /// <summary>
    /// Requires a digest; stamp is the VerifiedStamp of an earlier open, and while it still
    /// matches, the file is not hashed again.
    /// </summary>
    internal static PersistentPartCatalog OpenRemembered(string path,string expectedKey,string expectedDigest,string stamp)
    {Guard();if(expectedDigest==null)throw new ArgumentNullException("expectedDigest");return new PersistentPartCatalog(Path.GetFullPath(path),expectedKey,false,expectedDigest,stamp);}
    /// <summary>
    /// Builds a new cache from source and returns it opened; the target must not exist, and on any
    /// failure the partly built file is deleted.
    /// </summary>
    internal static PersistentPartCatalog Create(string path,string sourceKey,UnifiedPartCatalog source)
    {
      Guard();Key(sourceKey);if(source==null)throw new ArgumentNullException("source");path=Path.GetFullPath(path);
      bool created=false;
      // Progress is reset before the first phase so pollers never see a count left over from an
      // earlier build.
      buildParts=0;
      Phase("parts");
      try
      {
        // CreateNew throws if the path already exists, so an existing cache is never overwritten
        // and created stays false, which keeps the catch from deleting a file this call did not
        // make.
        using(new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){}
        created=true;
        using(FairSqliteDb db=new FairSqliteDb(path,false))
        {
          // With no journal and no syncing the file is not crash-safe during the build; it is only
          // accepted after the complete flag is committed, quick_check passes and the reopen
          // succeeds.
          db.Execute("PRAGMA page_size=65536");
          db.Execute("PRAGMA mmap_size=0");
          db.Execute("PRAGMA cache_size=-65536");
          db.Execute("PRAGMA journal_mode=OFF");
          db.Execute("PRAGMA synchronous=OFF");
          db.Execute("PRAGMA application_id="+ApplicationId);
          db.Execute("PRAGMA user_version="+Version);
          // One transaction covers the schema, every row and the metadata, so COMMIT publishes
          // them together.
          db.Execute("BEGIN IMMEDIATE");
          // On failure the transaction is rolled back and the original error rethrown; a failing
          // ROLLBACK is ignored so it cannot replace that error.
          try
          {
            // Record tables refer to parts by integer row; the views translate rows back to text
            // ids and give lookups and the open-time probe their id-based shape.
            foreach(string sql in new[]{"CREATE TABLE metadata(key TEXT PRIMARY KEY,value TEXT NOT NULL)","CREATE TABLE parts(part_row INTEGER PRIMARY KEY,id TEXT NOT NULL,brand TEXT NOT NULL,number_key TEXT NOT NULL,candidate INTEGER NOT NULL CHECK(candidate IN(0,1)),payload TEXT NOT NULL,sort_key TEXT NOT NULL)","CREATE TABLE relation_records(ordinal INTEGER PRIMARY KEY,from_row INTEGER,to_row INTEGER,from_unknown TEXT,to_unknown TEXT,kind TEXT NOT NULL,candidate INTEGER NOT NULL,payload TEXT NOT NULL)","CREATE TABLE application_records(part_row INTEGER NOT NULL,ordinal INTEGER PRIMARY KEY,family TEXT,model TEXT,family_key TEXT NOT NULL,model_key TEXT NOT NULL,candidate INTEGER NOT NULL,payload TEXT NOT NULL)","CREATE TABLE manufacturer_records(from_row INTEGER NOT NULL,to_row INTEGER NOT NULL,candidate INTEGER NOT NULL)","CREATE TABLE comparison_records(from_row INTEGER NOT NULL,to_row INTEGER NOT NULL,candidate INTEGER NOT NULL)","CREATE TABLE alias_records(alias_key TEXT NOT NULL,part_row INTEGER NOT NULL)","CREATE TABLE token_records(token TEXT NOT NULL,part_row INTEGER NOT NULL)","CREATE VIEW relations AS SELECT r.ordinal,COALESCE(f.id,r.from_unknown) AS from_id,COALESCE(t.id,r.to_unknown) AS to_id,r.kind,r.candidate,r.payload FROM relation_records r LEFT JOIN parts f ON f.part_row=r.from_row LEFT JOIN parts t ON t.part_row=r.to_row","CREATE VIEW applications AS SELECT p.id AS part_id,a.ordinal,a.family,a.model,a.family_key,a.model_key,a.candidate,a.payload FROM application_records a JOIN parts p ON p.part_row=a.part_row","CREATE VIEW manufacturer_edges AS SELECT f.id AS from_id,t.id AS to_id,e.candidate FROM manufacturer_records e JOIN parts f ON f.part_row=e.from_row JOIN parts t INDEXED BY parts_row_identity ON t.part_row=e.to_row","CREATE VIEW comparison_edges AS SELECT f.id AS from_id,t.id AS to_id,e.candidate FROM comparison_records e JOIN parts f ON f.part_row=e.from_row JOIN parts t INDEXED BY parts_row_identity ON t.part_row=e.to_row","CREATE VIEW search_aliases AS SELECT a.alias_key,p.id AS part_id FROM alias_records a JOIN parts p ON p.part_row=a.part_row","CREATE VIEW search_tokens AS SELECT t.token,p.id AS part_id FROM token_records t JOIN parts p ON p.part_row=t.part_row"})db.Execute(sql);
            int partCount=0;
            long relationCount=0,applicationCount=0;
            HashSet<string> brandSet=new HashSet<string>(StringComparer.Ordinal);
            // Maps each part id to its row; the n-th inserted part gets part_row n because SQLite
            // assigns rowids from 1 upward in an empty table. A repeated id makes Add throw and
            // rolls the whole build back.
            Dictionary<string,long> partIds=new Dictionary<string,long>(StringComparer.Ordinal);
            bool partsIndexed=false;
            // Runs on the first relation or application, or after the visit if there was none. It
            // builds the part id indexes once, after all parts are in, and sets partsIndexed,
            // which turns any later part into an error.
            Action ensurePartsIndex=delegate
            {
              if(partsIndexed)return;
              Phase("links");
              db.Execute("CREATE UNIQUE INDEX parts_id ON parts(id)");
              db.Execute("CREATE INDEX parts_row_identity ON parts(part_row,id)");
              partsIndexed=true;
            };
            using(var insert=db.PrepareCommand("INSERT INTO parts(id,brand,number_key,candidate,payload,sort_key) VALUES(?,?,?,?,?,?)"))
            using(var aliasInsert=db.PrepareCommand("INSERT INTO alias_records VALUES(?,?)"))
            using(var tokenInsert=db.PrepareCommand("INSERT INTO token_records VALUES(?,?)"))
            using(var relationInsert=db.PrepareCommand("INSERT INTO relation_records VALUES(?,?,?,?,?,?,?,?)"))
            using(var applicationInsert=db.PrepareCommand("INSERT INTO application_records VALUES(?,?,?,?,?,?,?,?)"))
            using(var manufacturerInsert=db.PrepareCommand("INSERT INTO manufacturer_records VALUES(?,?,?)"))
            using(var comparisonInsert=db.PrepareCommand("INSERT INTO comparison_records VALUES(?,?,?)"))
              source.VisitRawSnapshot(part=>
              {
                // The source must deliver every part before any relation or application.
                if(partsIndexed)throw new InvalidDataException("Cache source parts must precede its assertions.");
                // The whole part is packed into payload; brand, number_key, candidate and sort_key
                // are copied into columns for filtering and ordering.
                insert.Execute(part.Id,part.Brand,part.NumberKey,Candidate(part),Pack(w=>Write(w,part)),Sort(part));
                partCount++;
                buildParts=partCount;
                brandSet.Add(part.Brand);
                partIds.Add(part.Id,partCount);
                // Aliases are normalized with Token and deduplicated, because alias_records later
                // gets a unique index on (alias_key, part_row).
                foreach(string alias in part.SearchAliases.Where(a=>!string.IsNullOrWhiteSpace(a)).Select(Token).Distinct(StringComparer.Ordinal))
                  aliasInsert.Execute(alias,partCount);
                // Name, category and brand words feed the token index; Words already returns
                // distinct tokens, which keeps the unique (token, part_row) index valid.
                foreach(string token in Words(part.Name+" "+part.Category+" "+part.Brand))tokenInsert.Execute(token,partCount);
              },relation=>
              {
                ensurePartsIndex();
                long from,to;
                // An endpoint that is not among the parts is kept as its text id in from_unknown
                // or to_unknown, so relations to parts outside this catalogue are kept.
                bool fromKnown=partIds.TryGetValue(relation.FromId,out from);
                bool toKnown=partIds.TryGetValue(relation.ToId,out to);
                bool cand=RelationCandidate(relation);
                // relationCount supplies the ordinal, which preserves the source order that
                // Relations and VisitRelationIdentities later sort by.
                relationInsert.Execute(relationCount++,fromKnown?from:(long?)null,toKnown?to:(long?)null,fromKnown?null:relation.FromId,toKnown?null:relation.ToId,relation.Kind,cand,Pack(w=>Write(w,relation)));
                // Only links with both ends known get edge rows. Comparison edges go both ways, a
                // self link once. Manufacturer edges go both ways for comparison kinds, but only
                // from the from part for replaced_by, so A replaced_by B yields comparison A→B and
                // B→A but manufacturer A→B only.
                if(fromKnown&&toKnown)
                {
                  comparisonInsert.Execute(from,to,cand);
                  if(from!=to)comparisonInsert.Execute(to,from,cand);
                  if(Comparison(relation.Kind)||relation.Kind=="replaced_by")manufacturerInsert.Execute(from,to,cand);
                  if(from!=to&&Comparison(relation.Kind))manufacturerInsert.Execute(to,from,cand);
                }
              },application=>
              {
                ensurePartsIndex();
                long part;
                // Unlike a relation, an application must point at a part in this cache.
                if(!partIds.TryGetValue(application.PartId,out part))throw new InvalidDataException("An application must identify a cached part.");
                // family_key and model_key are trimmed, uppercased copies used by the family
                // index; the values as given stay in family and model.
                applicationInsert.Execute(part,applicationCount++,application.Family,application.Model,(application.Family??"").Trim().ToUpperInvariant(),(application.Model??"").Trim().ToUpperInvariant(),application.Evidence==null||application.Evidence.Candidate,Pack(w=>Write(w,application)));
              });
            // Makes sure the part indexes exist even when the source had no relations or
            // applications.
            ensurePartsIndex();
            Phase("index");
            // The remaining indexes are created only after all rows are loaded.
            foreach(string sql in new[]{"CREATE UNIQUE INDEX aliases_key ON alias_records(alias_key,part_row)","CREATE UNIQUE INDEX tokens_key ON token_records(token,part_row)","CREATE INDEX parts_brand_key ON parts(brand,number_key)","CREATE INDEX parts_number ON parts(number_key,brand)","CREATE INDEX parts_sort ON parts(sort_key)","CREATE INDEX parts_candidate_sort ON parts(candidate,sort_key)","CREATE INDEX relations_from ON relation_records(from_row,ordinal)","CREATE INDEX relations_to ON relation_records(to_row,ordinal)","CREATE INDEX relations_unknown_from ON relation_records(from_unknown,ordinal) WHERE from_unknown IS NOT NULL","CREATE INDEX relations_unknown_to ON relation_records(to_unknown,ordinal) WHERE to_unknown IS NOT NULL","CREATE INDEX applications_part ON application_records(part_row,ordinal)","CREATE INDEX applications_family ON application_records(family_key,model_key,part_row)","CREATE INDEX manufacturer_from ON manufacturer_records(from_row,to_row,candidate)","CREATE INDEX manufacturer_to ON manufacturer_records(to_row,from_row,candidate)","CREATE INDEX comparison_from ON comparison_records(from_row,to_row,candidate)"})db.Execute(sql);
            // parts_count is read back on open as Count.
            db.Execute("INSERT INTO metadata VALUES('source_key',?)",sourceKey);db.Execute("INSERT INTO metadata VALUES('parts_count',?)",partCount);db.Execute("INSERT INTO metadata VALUES('relations_count',?)",relationCount);db.Execute("INSERT INTO metadata VALUES('applications_count',?)",applicationCount);
            // Brands are sorted ordinally before packing, so Brands returns them in a stable
            // order.
            db.Execute("INSERT INTO metadata VALUES('brands',?)",Pack(w=>{var list=brandSet.OrderBy(b=>b,StringComparer.Ordinal).ToList();w.Write(list.Count);foreach(string b in list)Text(w,b);}));
            // complete is written last, just before COMMIT, and every open requires it.
            db.Execute("INSERT INTO metadata VALUES('complete','1')");Guard();
            db.Execute("COMMIT");
          }
          catch{try{db.Execute("ROLLBACK");}catch(Exception){}throw;}
          Phase("check");
          // Integrity is checked on the committed file while the writing connection is still open.
          if(db.Scalar("PRAGMA quick_check")!="ok")throw new InvalidDataException("Catalogue cache integrity validation failed.");
        }
        try
        {
          // Flush(true) pushes the written file to the storage device before it is reopened; an IO
          // or access error here is ignored.
          using(FileStream sync=new FileStream(path,FileMode.Open,FileAccess.Write,FileShare.ReadWrite|FileShare.Delete))sync.Flush(true);
        }
        catch(IOException){}catch(UnauthorizedAccessException){}
        Phase("verify");
        // Reopening runs every open-time check on the new file and computes its digest, so the
        // returned catalogue reports the ArtifactDigest that a later OpenPublished would compare
        // against.
        return OpenPublished(path,sourceKey,null);
      }
      catch
      {
        // Only a file this call created is deleted, along with any journal file; delete failures
        // are swallowed so the original exception still propagates.
        if(created){try{File.Delete(path);}catch(IOException){}try{File.Delete(path+"-journal");}catch(IOException){}}
        throw;
      }
      finally{Phase(null);}
    }
    /// <summary>
    /// Throws once Dispose has cleared database; CacheQuery and Visit call it while holding sync.
    /// </summary>
    void Ready(){Guard();if(database==null)throw new ObjectDisposedException("PersistentPartCatalog");}
    internal List<string[]> CacheQuery(string sql,params object[] values)
    {
      // QueryTrace sees each statement and its parameters before the lock is taken; the rows are
      // materialized while the lock is held.
      Action<string,object[]> trace=QueryTrace;
      if(trace!=null)trace(sql,values);
      lock(sync)
      {
        Ready();
        var rows=database.Query(sql,values);
        Guard();
        return rows;
      }
    }
    void Visit(string sql,Action<string[]> visitor,params object[] values)
    {lock(sync){Ready();database.Visit(sql,visitor,values);Guard();}}
    public override int Count{get{lock(sync){Ready();return count;}}}
    /// <summary>
    /// Returns a copy so callers cannot change the list loaded at open.
    /// </summary>
    public override List<string> Brands{get{lock(sync){Ready();return new List<string>(brands);}}}
    public override CatalogPart Get(string id)
    {lock(sync){Ready();if(id==null)return null;string data=database.Scalar("SELECT payload FROM parts WHERE id=?",id);return data==""?null:Unpack(data,ReadPart);}}
    /// <summary>
    /// Builds a query that returns matching part ids and appends its parameters in placeholder
    /// order, so callers must add their own parameters after it.
    /// </summary>
    internal string MatchingSql(string query,List<object> parameters)
    {
      Ready();
      if(parameters==null)throw new ArgumentNullException("parameters");
      string raw=query??"";
      // Length and control characters are checked on the untrimmed text.
      if(raw.Length>512||raw.Any(char.IsControl))throw new ArgumentException("Search text is invalid.","query");
      string item=raw.Trim();
      if(item=="")return "SELECT id FROM parts";
      var clauses=new List<string>();
      // For each named brand, the trimmed text gives a normalized number key and the raw text an
      // unvalidated one; either may be null, and each non-null key adds a brand-specific clause.
      foreach(string brand in new[]{"CUMMINS","DEUTZ","CATERPILLAR"})
      {
        string key=BrandCatalogRules.NumberKey(brand,item);
        string unvalidated=BrandCatalogRules.UnvalidatedNumberKey(brand,raw);
        if(key!=null){clauses.Add("(brand=? AND number_key=?)");parameters.Add(brand);parameters.Add(key);}
        if(unvalidated!=null){clauses.Add("(brand=? AND number_key=?)");parameters.Add(brand);parameters.Add(unvalidated);}
      }
      // The generic rules cover every other brand. When no key can be derived at all, the clause
      // list stays empty and WHERE 0 matches nothing, leaving aliases and words to find results.
      string generic=BrandCatalogRules.NumberKey("CACHE GENERIC",item);
      string genericUnvalidated=BrandCatalogRules.UnvalidatedNumberKey("CACHE GENERIC",raw);
      foreach(string key in new[]{generic,genericUnvalidated}.Where(k=>k!=null))
      {
        clauses.Add("(brand NOT IN('CUMMINS','DEUTZ','CATERPILLAR') AND number_key=?)");
        parameters.Add(key);
      }
      var sql=new StringBuilder("SELECT id FROM parts WHERE ");
      sql.Append(clauses.Count==0?"0":string.Join(" OR ",clauses));
      // Exact alias match on the Token form of the whole query.
      sql.Append(" UNION SELECT p.id FROM alias_records a JOIN parts p INDEXED BY parts_row_identity ON p.part_row=a.part_row WHERE a.alias_key=?");
      parameters.Add(Token(item));
      string[] tokens=Words(item);
      if(tokens.Length>0)
      {
        // A part matches on words only if it has every query word. token_records holds each
        // (token, part_row) once and the tokens are distinct, so a count equal to the word count
        // means all were found; "oil filter" binds OIL, FILTER and 2.
        sql.Append(" UNION SELECT p.id FROM parts p INDEXED BY parts_row_identity WHERE p.part_row IN(SELECT part_row FROM token_records WHERE token IN(")
          .Append(string.Join(",",tokens.Select(_=>"?"))).Append(") GROUP BY part_row HAVING count(*)=?)");
        parameters.AddRange(tokens.Cast<object>());
        parameters.Add(tokens.Length);
      }
      return sql.ToString();
    }
    public override List<CatalogPart> Search(string query,string brand,bool includeCandidates,int limit)
    {
      Guard();
      // limit must be between 1 and 2000; results are ordered by sort key, which is brand and then
      // number key.
      if(limit<1||limit>2000)throw new ArgumentOutOfRangeException("limit");
      string normalized=string.IsNullOrWhiteSpace(brand)?null:BrandCatalogRules.CanonicalBrand(brand);
      List<object> parameters=new List<object>();
      string matching=MatchingSql(query,parameters);
      // A unary + before a column stops SQLite from using an index for that term, so with search
      // text the planner starts from the matching id set rather than the sort_key or candidate
      // indexes; a blank query leaves those indexes usable.
      string prefix=string.IsNullOrWhiteSpace(query)?"":"+";
      string range=normalized==null?"":" AND "+prefix+"p.sort_key>=? AND "+prefix+"p.sort_key<?";
      // Brand filtering is a range over sort_key between SortBrandStart and SortBrandEnd.
      if(normalized!=null)
      {
        parameters.Add(SortBrandStart(normalized));
        parameters.Add(SortBrandEnd(normalized));
      }
      if(!includeCandidates)range+=" AND "+prefix+"p.candidate=0";
      // Parameters follow the text order of the SQL: matching terms, brand bounds, then the limit.
      parameters.Add(limit);
      // A blank query matches everything; MatchingSql still ran, so its length and character
      // checks applied, and for blank text it added no parameters.
      string condition=string.IsNullOrWhiteSpace(query)?"1":"p.id IN("+matching+")";
      return CacheQuery("SELECT p.payload FROM parts p WHERE "+condition+range+" ORDER BY p.sort_key LIMIT ?",parameters.ToArray()).Select(r=>Unpack(r[0],ReadPart)).ToList();
    }
    public override List<CatalogRelation> Relations(string id)
    {
      Guard();
      if(id==null)return new List<CatalogRelation>();
      // Collects relations that start or end at the part, whether linked by row or kept as a text
      // id; the IN subquery yields a self link only once, and ordinal restores source order.
      var rows=CacheQuery("SELECT payload FROM relation_records WHERE ordinal IN(SELECT ordinal FROM relation_records WHERE from_row=(SELECT part_row FROM parts WHERE id=?) UNION SELECT ordinal FROM relation_records WHERE to_row=(SELECT part_row FROM parts WHERE id=?) UNION SELECT ordinal FROM relation_records WHERE from_unknown=? UNION SELECT ordinal FROM relation_records WHERE to_unknown=?) ORDER BY ordinal",id,id,id,id);
      return rows.Select(r=>Unpack(r[0],ReadRelation)).ToList();
    }
    public override List<CatalogApplication> Applications(string id)
    {
      Guard();
      if(id==null)return new List<CatalogApplication>();
      // Applications of the part in source order; an unknown id gives an empty list.
      var rows=CacheQuery("SELECT payload FROM application_records WHERE part_row=(SELECT part_row FROM parts WHERE id=?) ORDER BY ordinal",id);
      return rows.Select(r=>Unpack(r[0],ReadApplication)).ToList();
    }
    internal List<string[]> ComparisonPairsForBrand(string brand)
    {
      Guard();
      brand=BrandCatalogRules.CanonicalBrand(brand);
      // Returns from id, to id, kind and candidate flag as text for each comparison or replaced_by
      // relation with at least one end of the brand; ends outside the cache come back as their
      // stored text ids.
      return CacheQuery("SELECT COALESCE(f.id,r.from_unknown),COALESCE(t.id,r.to_unknown),r.kind,r.candidate FROM relation_records r LEFT JOIN parts f INDEXED BY parts_row_identity ON f.part_row=r.from_row LEFT JOIN parts t INDEXED BY parts_row_identity ON t.part_row=r.to_row WHERE r.ordinal IN(SELECT ordinal FROM relation_records WHERE from_row IN(SELECT part_row FROM parts WHERE brand=?) AND kind IN('candidate','same_as','supplier_equivalent','source_cross_reference','replaced_by') UNION SELECT ordinal FROM relation_records WHERE to_row IN(SELECT part_row FROM parts WHERE brand=?) AND kind IN('candidate','same_as','supplier_equivalent','source_cross_reference','replaced_by')) ORDER BY r.ordinal",brand,brand);
    }
    internal override void VisitPartIdentities(Action<string,string,string,bool> visitor)
    {
      if(visitor==null)throw new ArgumentNullException("visitor");
      // Flags arrive as text, so "1" maps to true and anything else to false.
      Visit("SELECT id,brand,number_key,candidate FROM parts",r=>visitor(r[0],r[1],r[2],r[3]=="1"));
    }
    internal override void VisitRelationIdentities(Action<string,string,string,bool> visitor)
    {
      if(visitor==null)throw new ArgumentNullException("visitor");
      // Reads through the relations view, so ends outside the cache appear as their text ids, in
      // source order.
      Visit("SELECT from_id,to_id,kind,candidate FROM relations ORDER BY ordinal",r=>visitor(r[0],r[1],r[2],r[3]=="1"));
    }
    /// <summary>
    /// Uses the same matching rules as Search, without brand, candidate or limit filters.
    /// </summary>
    internal override void VisitMatchingPartIds(string query,Action<string> visitor)
    {
      if(visitor==null)throw new ArgumentNullException("visitor");
      List<object> parameters=new List<object>();
      string sql=MatchingSql(query,parameters);
      Visit(sql,r=>visitor(r[0]),parameters.ToArray());
    }
    /// <summary>
    /// Replays parts, then relations, then applications, the order Create requires, so a persistent
    /// catalogue can itself be the source of another build.
    /// </summary>
    internal override void VisitRawSnapshot(Action<CatalogPart> part,Action<CatalogRelation> relation,Action<CatalogApplication> application)
    {
      Guard();
      if(part==null||relation==null||application==null)throw new ArgumentNullException("visitor");
      Visit("SELECT payload FROM parts",r=>part(Unpack(r[0],ReadPart)));
      Visit("SELECT payload FROM relation_records ORDER BY ordinal",r=>relation(Unpack(r[0],ReadRelation)));
      Visit("SELECT payload FROM application_records ORDER BY ordinal",r=>application(Unpack(r[0],ReadApplication)));
    }
    /// <summary>
    /// After the first call both fields are null, so repeated calls do nothing, and IsDisposed then
    /// reports true.
    /// </summary>
    public void Dispose(){lock(sync){if(database!=null){database.Dispose();database=null;}if(fileLock!=null){fileLock.Dispose();fileLock=null;}}}
    /// <summary>
    /// Deflates payloads from 512 bytes up to MaxPayload and keeps the z1: form only if it is more
    /// than 12 bytes smaller: 1000 raw bytes deflated to 900 are stored compressed since 912 &lt;
    /// 1000, but 990 stay raw.
    /// </summary>
    static string Pack(Action<BinaryWriter> write)
    {
      using(MemoryStream raw=new MemoryStream())
      {
        // The deflate stream leaves zip open, so its length and bytes can be read after disposal
        // flushes the final block.
        using(BinaryWriter w=new BinaryWriter(raw,Encoding.UTF8)){write(w);w.Flush();byte[] bytes=raw.ToArray();if(bytes.Length>=512&&bytes.Length<=MaxPayload)using(MemoryStream zip=new MemoryStream()){using(DeflateStream d=new DeflateStream(zip,CompressionMode.Compress,true))d.Write(bytes,0,bytes.Length);if(zip.Length+12<bytes.Length)return "z1:"+Convert.ToBase64String(zip.ToArray());}return Convert.ToBase64String(bytes);}
      }
    }
    /// <summary>
    /// Reverses Pack; format, truncation and argument errors are rethrown as InvalidDataException,
    /// and the reader must consume the record exactly.
    /// </summary>
    static T Unpack<T>(string value,Func<BinaryReader,T> read)
    {
      // Caps the stored text before decoding so base64 decoding cannot allocate without bound.
      if(value.Length>268435456)throw new InvalidDataException("Invalid catalogue record size.");
      try
      {
        bool compressed=value.StartsWith("z1:",StringComparison.Ordinal);
        byte[] bytes=Convert.FromBase64String(compressed?value.Substring(3):value);
        if(compressed)
          using(MemoryStream input=new MemoryStream(bytes,false))
          using(DeflateStream decompress=new DeflateStream(input,CompressionMode.Decompress))
          using(MemoryStream output=new MemoryStream())
          {
            byte[] buffer=new byte[8192];
            int count;
            while((count=decompress.Read(buffer,0,buffer.Length))>0)
            {
              // Inflation fails as soon as the output would pass MaxPayload, so a small compressed
              // record cannot expand without limit.
              if(output.Length+count>MaxPayload)throw new InvalidDataException("Invalid inflated catalogue record size.");
              output.Write(buffer,0,count);
            }
            bytes=output.ToArray();
          }
        using(MemoryStream raw=new MemoryStream(bytes,false))
        using(BinaryReader reader=new BinaryReader(raw,Encoding.UTF8))
        {
          T result=read(reader);
          // Leftover bytes mean the record did not match the layout the reader expects.
          if(raw.Position!=raw.Length)throw new InvalidDataException("Unexpected catalogue record data.");
          return result;
        }
      }
      catch(Exception ex)when(ex is FormatException||ex is EndOfStreamException||ex is ArgumentException){throw new InvalidDataException("Invalid catalogue record.",ex);}
    }
    /// <summary>
    /// A presence flag comes before each string, so null and empty strings are kept apart.
    /// </summary>
    static void Text(BinaryWriter writer,string value){writer.Write(value!=null);if(value!=null)writer.Write(value);}
    static string Text(BinaryReader reader){return reader.ReadBoolean()?reader.ReadString():null;}
    /// <summary>
    /// Each element of any collection takes at least one byte, so a negative count, or one above
    /// the bytes left, is refused before any list grows.
    /// </summary>
    static int Length(BinaryReader reader){int n=reader.ReadInt32();if(n<0||n>reader.BaseStream.Length-reader.BaseStream.Position)throw new InvalidDataException("Invalid catalogue collection size.");return n;}
    static List<string> ReadStrings(BinaryReader r){int n=Length(r);var list=new List<string>();for(int i=0;i<n;i++)list.Add(Text(r));return list;}
    /// <summary>
    /// Evidence carries a presence flag like strings do, so null entries are kept.
    /// </summary>
    static void Write(BinaryWriter w,CatalogEvidence e){w.Write(e!=null);if(e==null)return;Text(w,e.SourceId);Text(w,e.Title);Text(w,e.Publisher);Text(w,e.Url);Text(w,e.Page);Text(w,e.Note);Text(w,e.Edition);w.Write(e.Candidate);}
    static CatalogEvidence ReadEvidence(BinaryReader r){return r.ReadBoolean()?new CatalogEvidence{SourceId=Text(r),Title=Text(r),Publisher=Text(r),Url=Text(r),Page=Text(r),Note=Text(r),Edition=Text(r),Candidate=r.ReadBoolean()}:null;}
    /// <summary>
    /// The field order is the stored layout: ReadPart reads the same fields in the same order, and
    /// adding or moving one changes how existing payloads decode.
    /// </summary>
    static void Write(BinaryWriter w,CatalogPart p){Text(w,p.Id);Text(w,p.Brand);Text(w,p.DisplayNumber);Text(w,p.NumberKey);Text(w,p.Name);Text(w,p.Category);Text(w,p.Status);w.Write(p.UnvalidatedNumber);w.Write(p.SearchAliases.Count);foreach(string a in p.SearchAliases)Text(w,a);w.Write(p.Evidence.Count);foreach(var e in p.Evidence)Write(w,e);}
    static CatalogPart ReadPart(BinaryReader r){CatalogPart p=new CatalogPart{Id=Text(r),Brand=Text(r),DisplayNumber=Text(r),NumberKey=Text(r),Name=Text(r),Category=Text(r),Status=Text(r),UnvalidatedNumber=r.ReadBoolean()};int n=Length(r);for(int i=0;i<n;i++)p.SearchAliases.Add(Text(r));n=Length(r);for(int i=0;i<n;i++)p.Evidence.Add(ReadEvidence(r));return p;}
    static void Write(BinaryWriter w,CatalogRelation p){Text(w,p.FromId);Text(w,p.ToId);Text(w,p.Kind);Write(w,p.Evidence);}
    static CatalogRelation ReadRelation(BinaryReader r){return new CatalogRelation{FromId=Text(r),ToId=Text(r),Kind=Text(r),Evidence=ReadEvidence(r)};}
    /// <summary>
    /// Application layout is the text fields, then the three flags, then the evidence, mirrored by
    /// ReadApplication.
    /// </summary>
    static void Write(BinaryWriter w,CatalogApplication p){Text(w,p.PartId);Text(w,p.EngineBrand);Text(w,p.Family);Text(w,p.Model);Text(w,p.SerialFrom);Text(w,p.SerialTo);Text(w,p.Cpl);Text(w,p.ExactSerial);Text(w,p.Configuration);Text(w,p.Emissions);Text(w,p.Plant);Text(w,p.StockOrder);w.Write(p.OpenStart);w.Write(p.OpenEnd);w.Write(p.Excludes);Write(w,p.Evidence);}
    static CatalogApplication ReadApplication(BinaryReader r){return new CatalogApplication{PartId=Text(r),EngineBrand=Text(r),Family=Text(r),Model=Text(r),SerialFrom=Text(r),SerialTo=Text(r),Cpl=Text(r),ExactSerial=Text(r),Configuration=Text(r),Emissions=Text(r),Plant=Text(r),StockOrder=Text(r),OpenStart=r.ReadBoolean(),OpenEnd=r.ReadBoolean(),Excludes=r.ReadBoolean(),Evidence=ReadEvidence(r)};}
  }
}
