/*
 * Keeps one SQLite-backed part catalogue per cache root, reusing it from memory, reopening the
 * file named by the root's current.txt pointer, or building and publishing a new one. Get works
 * under the instance lock and a per-root named mutex, captures the source key again before each
 * step, and retries up to three times when it changes. New artifacts are written to a building
 * temp file, renamed to an immutable catalogue-<guid>.sqlite name, and only then made current by
 * atomically replacing the pointer. Retained catalogues and the artifact paths seen are tracked so
 * Dispose can close them and delete superseded files.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Schema;
using System.Xml.Xsl;
using System.Windows.Forms;
namespace ValroLor
{
/// <summary>
/// Instance state is guarded by sync; disposal is final, and later calls that check Alive throw
/// ObjectDisposedException.
/// </summary>
internal sealed class CatalogueCacheManager : IDisposable
{
    /// <summary>
    /// What Hit needs to reuse a catalogue: the open catalogue, its artifact file, and the file
    /// stamp taken when it was retained.
    /// </summary>
    private sealed class Entry { internal PersistentPartCatalog Catalog; internal string Path; internal string Stamp; }
    /// <summary>
    /// A known artifact file with its root and its stamp when seen; used only to decide what
    /// retirement cleanup may delete.
    /// </summary>
    private sealed class OwnedArtifact { internal string Root; internal string Path; internal string Stamp; }
    private readonly object sync = new object();
    private bool disposed;
    /// <summary>
    /// Most recent retained catalogue per root, compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string, Entry> current = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every catalogue handed out, including ones later replaced in current, so Dispose closes all
    /// of them.
    /// </summary>
    private readonly List<PersistentPartCatalog> owned = new List<PersistentPartCatalog>();
    /// <summary>
    /// Keyed by artifact path; holds artifacts this instance opened or built plus pointer targets
    /// it superseded, the candidate set for CleanupRetiredArtifacts.
    /// </summary>
    private readonly Dictionary<string, OwnedArtifact> artifacts = new Dictionary<string, OwnedArtifact>(StringComparer.OrdinalIgnoreCase);
    private string defaultCacheDirectory;
    /// <summary>
    /// When set, takes precedence over both the pack-local and the default cache directory in
    /// RootDirectory.
    /// </summary>
    internal static string OverrideDirectory;
    /// <summary>
    /// Diagnostic counters: builder invocations, catalogues opened from disk, and in-memory reuses;
    /// read and reset under sync.
    /// </summary>
    private int builds, opens, hits;
    internal int BuildCount { get { lock(sync) return builds; } }
    internal int OpenCount { get { lock(sync) return opens; } }
    internal int HitCount { get { lock(sync) return hits; } }
    internal void DiagnosticsReset() { lock (sync) builds = opens = hits = 0; }
    private void Alive() { if (disposed) throw new ObjectDisposedException("CatalogueCacheManager"); }
    /// <summary>
    /// Resolves the default directory once and keeps it for the instance's lifetime; the lock is
    /// reentrant, so Get can reach this while already holding sync.
    /// </summary>
    internal string ResolveDefaultCacheDirectory()
    {
        CatalogueCacheSources.Guard(); lock (sync) { Alive(); if (defaultCacheDirectory == null) defaultCacheDirectory = CatalogueCacheLocation.CurrentDirectory(); return defaultCacheDirectory; }
    }
    internal string RootDirectory(string kind, string packPath)
    {
        CatalogueCacheSources.Guard(); Alive();
        // kind becomes the last path segment, so only these three fixed scopes are accepted.
        if (kind != "shared" && kind != "deutz" && kind != "volvo") throw new ArgumentException("Unknown catalogue cache scope.", "kind");
        string pack = CatalogueCacheSources.Canonical(ImsStore.DefaultFolder());
        string baseDir;
        baseDir = OverrideDirectory;
        // With ImsStore.Override set and no explicit override, the cache lives beside the pack in
        // a .catalogue-cache folder.
        if (baseDir == null && ImsStore.Override != null) baseDir = Path.Combine(pack, ".catalogue-cache");
        if (baseDir == null) baseDir = ResolveDefaultCacheDirectory();
        // Each pack folder gets its own subtree named by the first 32 characters of a digest of
        // its upper-cased canonical path, so differently cased spellings share one root, e.g.
        // <base>\licensed\<32 chars>\deutz.
        string root = Path.Combine(CatalogueCacheSources.Canonical(baseDir), "licensed", CatalogueCacheSources.Digest(pack.ToUpperInvariant()).Substring(0, 32), kind);
        // The proof file sits one level above the kind folder, so all three scopes of one pack
        // share it.
        CatalogueCacheSources.UseProofFile(Path.Combine(Path.GetDirectoryName(root), "source-proofs.txt"));
        return root;
    }
    /// <summary>
    /// Caller holds sync. Reuse needs a live catalogue built for the same source key whose file
    /// still has the stamp recorded at retain time; any change on disk forces the slower path.
    /// </summary>
    private PersistentPartCatalog Hit(string root, CatalogueSourceCapture source)
    {
        Entry entry;
        if (!current.TryGetValue(root, out entry) || entry.Catalog.IsDisposed || entry.Catalog.SourceKey != source.Key) return null;
        if (CatalogueCacheSources.FileStamp(entry.Path) != entry.Stamp) return null;
        CatalogueCacheSources.Guard(); hits++; return entry.Catalog;
    }
    private PersistentPartCatalog Retain(string root, string path, PersistentPartCatalog catalog)
    {
        string stamp = CatalogueCacheSources.FileStamp(path);
        owned.Add(catalog); current[root] = new Entry { Catalog = catalog, Path = path, Stamp = stamp };
        artifacts[path] = new OwnedArtifact { Root = root, Path = path, Stamp = stamp }; return catalog;
    }
    /// <summary>
    /// The name comes from the upper-cased root, so case variants of one root share a mutex; the
    /// Local prefix scopes it to the current session, where other processes can still contend for
    /// it.
    /// </summary>
    private static string ProducerMutex(string root) { return "Local\\SampleVendor-Catalogue-" + CatalogueCacheSources.Digest(root.ToUpperInvariant()); }
    /// <summary>
    /// Returns null when there is no pointer, otherwise its validated lines: source key, artifact
    /// file name and, in the three-line form, the artifact digest.
    /// </summary>
    private static string[] PointerLines(string root)
    {
        string pointer = Path.Combine(root, "current.txt"); CatalogueCacheSources.OrdinaryPath(pointer);
        if (!File.Exists(pointer)) return null;
        // A well-formed pointer is 64 + 49 + 64 characters plus newlines, far below 512 bytes, so
        // larger files are rejected before reading.
        if (new FileInfo(pointer).Length > 512L) throw new InvalidDataException("Invalid catalogue cache pointer.");
        string[] pair = File.ReadAllLines(pointer, Encoding.UTF8);
        // Both two- and three-line forms pass; any other shape, or a line failing its pattern,
        // throws rather than returning null.
        if ((pair.Length != 2 && pair.Length != 3) || !Regex.IsMatch(pair[0], "^[a-f0-9]{64}$") ||
            !Regex.IsMatch(pair[1], "^catalogue-[a-f0-9]{32}\\.sqlite$") || (pair.Length == 3 && !Regex.IsMatch(pair[2], "^[a-f0-9]{64}$"))) throw new InvalidDataException("Invalid catalogue cache pointer.");
        return pair;
    }
    /// <summary>
    /// Keeps pointer-supplied names inside the root: the name must match the artifact pattern and
    /// its canonical path must sit directly in the canonical root.
    /// </summary>
    private static string ArtifactPath(string root, string filename)
    {
        root = CatalogueCacheSources.Canonical(root);
        if (!Regex.IsMatch(filename ?? "", "^catalogue-[a-f0-9]{32}\\.sqlite$")) throw new InvalidDataException("Invalid catalogue artifact name.");
        string path = CatalogueCacheSources.Canonical(Path.Combine(root, filename));
        if (!(string.Equals(Path.GetDirectoryName(path), root, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Invalid catalogue artifact directory.");
        CatalogueCacheSources.OrdinaryPath(root); CatalogueCacheSources.OrdinaryPath(path); return path;
    }
    /// <summary>
    /// Describes the artifact the pointer publishes, or null when the pointer is absent, two-line,
    /// or names a file that is not a complete catalogue for its key; an invalid pointer or
    /// unreadable file throws, which callers catch.
    /// </summary>
    private static OwnedArtifact InspectPublishedArtifact(string root)
    {
        CatalogueCacheSources.Guard(); root = CatalogueCacheSources.Canonical(root);
        string[] pair = PointerLines(root);
        if (pair == null || pair.Length != 3) return null;
        string path = ArtifactPath(root, pair[1]);
        using (FileStream prefix = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            byte[] header = new byte[16];
            // A short read or wrong magic header means the file is not a SQLite database, so it
            // counts as unpublished instead of being handed to the reader.
            if (prefix.Read(header, 0, header.Length) != header.Length || Encoding.ASCII.GetString(header) != "SQLite format 3\0") return null;
            FairSqliteDb reader = new FairSqliteDb(path, true);
            try
            {
                string version = reader.Scalar("PRAGMA user_version");
                // Only user_version 1 to 3, the expected application_id, a source_key equal to the
                // pointer's, and complete=1 count as a finished artifact.
                if (reader.Scalar("PRAGMA application_id") != "1263227987" || (version != "1" && version != "2" && version != "3") ||
                    reader.Scalar("SELECT value FROM metadata WHERE key='source_key'") != pair[0] ||
                    reader.Scalar("SELECT value FROM metadata WHERE key='complete'") != "1") return null;
                // The stamp is taken after validation so retirement cleanup can later tell whether
                // the file changed since.
                string physical = CatalogueCacheSources.FileStamp(path); CatalogueCacheSources.Guard();
                return new CatalogueCacheManager.OwnedArtifact { Root = root, Path = path, Stamp = physical };
            }
            finally { reader.Dispose(); }
        }
    }
    /// <summary>
    /// Failures meaning the cache on disk is missing, malformed or inaccessible; TryOpen and
    /// RemoveLeftovers swallow these, anything else propagates.
    /// </summary>
    private static bool Recoverable(Exception error) { return error is IOException || error is InvalidDataException || error is InvalidOperationException || error is UnauthorizedAccessException || error is ArgumentException || error is FormatException || error is System.Security.SecurityException; }
    /// <summary>
    /// Returns null on no pointer, a key mismatch or a recoverable failure, which sends Get on to
    /// the build path.
    /// </summary>
    private PersistentPartCatalog TryOpen(string root, CatalogueSourceCapture source)
    {
        string pointer = Path.Combine(root, "current.txt"); CatalogueCacheSources.OrdinaryPath(pointer);
        if (!File.Exists(pointer)) return null;
        try
        {
            string[] pair = PointerLines(root);
            if (pair == null) return null;
            if (pair[0] != source.Key) return null;
            string artifact = ArtifactPath(root, pair[1]);
            // A three-line pointer supplies the expected digest to OpenPublished; the two-line
            // form opens without one.
            PersistentPartCatalog catalog = pair.Length == 3 ? PersistentPartCatalog.OpenPublished(artifact, source.Key, pair[2]) : PersistentPartCatalog.Open(artifact, source.Key);
            try
            {
                CatalogueCacheSources.Guard();
                // Two-line pointers are rewritten in the three-line form with the digest the
                // opened catalogue reports, so later opens can verify it.
                if (pair.Length == 2) PublishPointer(root, source.Key, pair[1], catalog.ArtifactDigest);
                opens++; return Retain(root, artifact, catalog);
            }
            catch { catalog.Dispose(); throw; }
        }
        catch (Exception error) { if (!Recoverable(error)) throw; CatalogueCacheSources.Guard(); return null; }
    }
    // Cleanup is deliberately conservative: only names matching this implementation's
    // temporary/immutable-artifact patterns are removed, and unexpected failures propagate.
    private static void RemoveLeftovers(string root)
    {
        try
        {
            // Temp files from interrupted builds or pointer writes; this runs only on the first
            // attempt while the producer mutex is held, so no live producer on this root owns
            // them.
            foreach (string pattern in new string[] { "building-*.tmp", "building-*.tmp-journal", "pointer-*.tmp" })
                foreach (string path in Directory.GetFiles(root, pattern)) RemoveOwnTemporary(path);
            string[] pair;
            // An invalid pointer leaves pair null, so no artifacts are deleted when it is unclear
            // which one is current.
            try { pair = PointerLines(root); }
            catch (InvalidDataException) { pair = null; }
            if (pair != null)
                foreach (string path in Directory.GetFiles(root, "catalogue-*.sqlite"))
                {
                    string name = Path.GetFileName(path);
                    // Every well-formed artifact except the one the pointer names is deleted; a
                    // missing pointer skips this loop too.
                    if (Regex.IsMatch(name, "^catalogue-[a-f0-9]{32}\\.sqlite$") && !string.Equals(name, pair[1], StringComparison.OrdinalIgnoreCase)) RemoveOwnTemporary(path);
                }
        }
        catch (Exception error) { if (!Recoverable(error)) throw; }
    }
    /// <summary>
    /// Best-effort delete: a file in use or denied stays behind for a later cleanup.
    /// </summary>
    private static void RemoveOwnTemporary(string path) { try { if (path != null && File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    /// <summary>
    /// Writes the pointer to a uniquely named temp file, flushes it to disk, then swaps it into
    /// place, so readers see the old or new pointer but never a partial one.
    /// </summary>
    private void PublishPointer(string root, string key, string filename, string digest)
    {
        if (!Regex.IsMatch(digest ?? "", "^[a-f0-9]{64}$")) throw new InvalidDataException("Invalid catalogue artifact digest.");
        string pointer = Path.Combine(root, "current.txt"), temporary = Path.Combine(root, "pointer-" + Guid.NewGuid().ToString("N") + ".tmp");
        CatalogueCacheSources.OrdinaryPath(pointer);
        // The artifact about to be superseded is looked up first; if inspection fails it is simply
        // not tracked.
        OwnedArtifact previous = null; try { previous = InspectPublishedArtifact(root); } catch (Exception) { CatalogueCacheSources.Guard(); }
        try
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(key + "\n" + filename + "\n" + digest + "\n");
            using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            CatalogueCacheSources.Guard();
            // File.Replace is needed when a pointer exists because File.Move does not overwrite
            // the target.
            if (File.Exists(pointer)) File.Replace(temporary, pointer, null); else File.Move(temporary, pointer);
            // Tracking the superseded artifact lets CleanupRetiredArtifacts delete it on Dispose
            // once it is no longer published.
            if (previous != null) artifacts[previous.Path] = previous;
        }
        finally { RemoveOwnTemporary(temporary); }
    }
    internal PersistentPartCatalog Get(string kind, Data published, string packPath, Func<Data, UnifiedPartCatalog> builder) { return Get(kind, published, packPath, builder, true); }
    /// <summary>
    /// Order: in-memory hit, published artifact, then a build when allowBuild is true, or null
    /// otherwise. All of it holds sync, so concurrent callers on this instance wait for one
    /// another, builds included.
    /// </summary>
    internal PersistentPartCatalog Get(string kind, Data published, string packPath, Func<Data, UnifiedPartCatalog> builder, bool allowBuild)
    {
        CatalogueCacheSources.Guard();
        if (builder == null) throw new ArgumentNullException("builder");
        lock (sync)
        {
            Alive();
            string root = RootDirectory(kind, packPath);
            CatalogueSourceCapture source = CatalogueCacheSources.Capture(kind, packPath);
            // Fast path before the mutex; the check repeats inside the loop because another
            // producer may publish meanwhile.
            PersistentPartCatalog catalog = Hit(root, source); if (catalog != null) return catalog;
            // The front thread waits on a background cache producer instead of racing it.
            string producerId = ProducerMutex(root); Mutex producer = new Mutex(false, producerId); bool locked = false;
            try
            {
                // An abandoned mutex is still acquired by this thread, so it counts as locked.
                try { locked = producer.WaitOne(); } catch (AbandonedMutexException) { locked = true; }
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    CatalogueCacheSources.Guard();
                    source = CatalogueCacheSources.Capture(kind, packPath);
                    catalog = Hit(root, source); if (catalog != null) return catalog;
                    CatalogueCacheSources.OrdinaryPath(root); Directory.CreateDirectory(root); if (attempt == 0) RemoveLeftovers(root);
                    PersistentPartCatalog opened = TryOpen(root, source);
                    if (opened != null)
                    {
                        // If the sources changed while opening, the catalogue stays retained but
                        // the loop tries again against the new key.
                        if (CatalogueCacheSources.Capture(kind, packPath).Key != source.Key) continue;
                        return opened;
                    }
                    if (!allowBuild) return null;
                    string building = Path.Combine(root, "building-" + Guid.NewGuid().ToString("N") + ".tmp");
                    string immutable = null;
                    PersistentPartCatalog unpublished = null;
                    bool committed = false;
                    try
                    {
                        Data authority = published;
                        // For the shared scope an absent legacy proof gives the builder null; data
                        // not matching the proof is reloaded from the pack, and a
                        // still-mismatching load retries the attempt.
                        if (kind == "shared" && source.LegacyProof == "absent") authority = null;
                        else if (kind == "shared" && !CatalogueCacheSources.PublishedMatches(published, source.PackPath, source.LegacyProof))
                        {
                            authority = Data.Load(source.PackPath);
                            if (!CatalogueCacheSources.PublishedMatches(authority, source.PackPath, source.LegacyProof)) continue;
                        }
                        // builds counts every builder call, including results discarded because
                        // the sources changed.
                        CatalogueCacheSources.Guard(); builds++;
                        UnifiedPartCatalog cache = builder(authority);
                        if (cache == null) throw new InvalidOperationException("The catalogue builder returned no catalogue.");
                        // The catalogue is written to the building file, and its digest and
                        // verified stamp are read before that handle closes so the file can be
                        // renamed.
                        PersistentPartCatalog validated = PersistentPartCatalog.Create(building, source.Key, cache);
                        string observedDigest;
                        string observedStamp;
                        try { observedDigest = validated.ArtifactDigest; observedStamp = validated.VerifiedStamp; }
                        finally { validated.Dispose(); }
                        CatalogueCacheSources.Guard();
                        // A source change during the build discards the result; finally removes
                        // the temp file.
                        if (CatalogueCacheSources.Capture(kind, packPath).Key != source.Key) continue;
                        string immutableName = "catalogue-" + Guid.NewGuid().ToString("N") + ".sqlite";
                        immutable = Path.Combine(root, immutableName);
                        // The rename gives the artifact its immutable name in the same root before
                        // any pointer refers to it.
                        File.Move(building, immutable);
                        // OpenRemembered is given the digest and stamp observed at creation.
                        unpublished = PersistentPartCatalog.OpenRemembered(immutable, source.Key, observedDigest, observedStamp); opens++;
                        CatalogueCacheSources.Guard();
                        // Last check before publishing; continuing here lets finally dispose
                        // unpublished and delete the immutable file.
                        if (CatalogueCacheSources.Capture(kind, packPath).Key != source.Key) continue;
                        // committed turns true only once the pointer names the file, so from here
                        // the file is kept even if retaining fails.
                        PublishPointer(root, source.Key, immutableName, unpublished.ArtifactDigest); committed = true;
                        PersistentPartCatalog result = Retain(root, immutable, unpublished);
                        unpublished = null; // Now owned and disposed by the manager.
                        return result;
                    }
                    finally { if (unpublished != null) unpublished.Dispose(); RemoveOwnTemporary(building); if (!committed) RemoveOwnTemporary(immutable); }
                }
                // Reached after three attempts in which the source key changed or the shared data
                // never matched.
                throw new IOException("Catalogue sources kept changing while the catalogue was prepared. Try again after the import finishes.");
            }
            finally { if (locked) producer.ReleaseMutex(); producer.Dispose(); }
        }
    }
    /// <summary>
    /// Idempotent; closes every catalogue handed out, so catalogues returned by Get must not be
    /// used afterwards.
    /// </summary>
    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return; disposed = true;
            foreach (PersistentPartCatalog catalog in owned) catalog.Dispose();
            // Cleanup runs before artifacts is cleared because it reads that collection.
            owned.Clear(); CleanupRetiredArtifacts(); artifacts.Clear(); current.Clear();
        }
    }
    /// <summary>
    /// For each root with tracked artifacts, deletes tracked files the pointer no longer names; any
    /// failure for a root or file is ignored so Dispose completes.
    /// </summary>
    private void CleanupRetiredArtifacts()
    {
        HashSet<string> roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (OwnedArtifact artifact in artifacts.Values) roots.Add(artifact.Root);
        foreach (string root in roots)
        {
            try
            {
                CatalogueCacheSources.Guard();
                Mutex producer = new Mutex(false, ProducerMutex(root));
                try
                {
                    bool locked = false;
                    try
                    {
                        // Zero timeout: a root whose mutex an active producer holds is skipped
                        // rather than waited on.
                        try { locked = producer.WaitOne(0); } catch (AbandonedMutexException) { locked = true; }
                        if (!locked) continue;
                        OwnedArtifact published = InspectPublishedArtifact(root);
                        // Without a verifiable published artifact it is unknown which files are
                        // retired, so nothing is deleted.
                        if (published == null) continue;
                        foreach (OwnedArtifact old in artifacts.Values)
                            if (string.Equals(old.Root, root, StringComparison.OrdinalIgnoreCase) && !string.Equals(old.Path, published.Path, StringComparison.OrdinalIgnoreCase))
                                try
                                {
                                    CatalogueCacheSources.Guard();
                                    // Recomputing the path revalidates the stored name; a path
                                    // that no longer matches, or a file whose stamp changed since
                                    // it was recorded, is left alone.
                                    string current = ArtifactPath(root, Path.GetFileName(old.Path));
                                    if (!string.Equals(current, old.Path, StringComparison.OrdinalIgnoreCase) || CatalogueCacheSources.FileStamp(current) != old.Stamp) continue;
                                    CatalogueCacheSources.Guard(); File.Delete(current);
                                }
                                catch (Exception) { }
                    }
                    finally { if (locked) producer.ReleaseMutex(); }
                }
                finally { producer.Dispose(); }
            }
            catch (Exception) { }
        }
    }
}
}
