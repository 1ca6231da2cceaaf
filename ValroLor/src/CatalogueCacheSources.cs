/*
 * Computes content fingerprints for catalogue source files and folds them into cache keys, so
 * cached catalogue data can be tied to the exact files it was built from. Each file's SHA-256 hash
 * is remembered per canonical path alongside a Windows file-identity stamp. A matching stamp
 * returns the remembered hash without rereading the file, and the stamp and hash pairs persist in
 * a tab-separated proof file that is merged, written to a temporary file and swapped in. Describe
 * and DescribeExternal write length-prefixed label records for pointers, generations and tables,
 * then digest them into one key; quick mode records stamps instead of hashes. A second class
 * caches an overlap count in small self-checking fact files, with a named mutex serialising
 * builders of the same fact.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor {
    internal static class CatalogueCacheSources {
        internal const string RulesRevision = "catalogue-index-v3-rules-20261105";
        internal const string ExternalRulesRevision = "external-catalogues-hyundai-20261118";
        internal const string Flavor = "licensed";
        /// <summary>
        /// Sync guards Files, the proof-file fields, the hash counters and Loaded.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Attaches to each loaded Data object the path and hash it came from; the weak table does
        /// not keep the Data object alive, and its entry goes with it.
        /// </summary>
        private static readonly ConditionalWeakTable<Data, LoadedProof> Loaded = new ConditionalWeakTable<Data, LoadedProof>();
        /// <summary>
        /// Remembered hashes keyed by canonical path, compared case-insensitively; entries from
        /// memory win over entries merged from the proof file.
        /// </summary>
        private static readonly Dictionary<string, FileProof> Files = new Dictionary<string, FileProof>(StringComparer.OrdinalIgnoreCase);
        private static long strongHashCount;
        private static long strongHashBytes;
        private static long strongHashTicks;
        private static string proofFile;
        private static bool proofsLoaded;
        private static bool proofsDirty;
        /// <summary>
        /// Counts failed proof-file reads; after the third, LoadProofs stops retrying and treats
        /// proofs as loaded.
        /// </summary>
        private static int proofReadFailures;

        private sealed class LoadedProof { internal string Path; internal string Hash; }
        private sealed class FileProof { internal string Stamp; internal string Hash; }
        /// <summary>
        /// Field order follows the Win32 BY_HANDLE_FILE_INFORMATION structure that
        /// GetFileInformationByHandle fills, with each FILETIME split into low and high halves.
        /// </summary>
        private struct FileIdentity {
            internal uint Attributes;
            internal uint CreationLow;
            internal uint CreationHigh;
            internal uint AccessLow;
            internal uint AccessHigh;
            internal uint WriteLow;
            internal uint WriteHigh;
            internal uint Volume;
            internal uint SizeHigh;
            internal uint SizeLow;
            internal uint Links;
            internal uint IndexHigh;
            internal uint IndexLow;

            /// <summary>
            /// Nine decimal parts joined by colons (volume, file index, creation time, write time,
            /// size), which the proof-file pattern of digits and colons accepts; attributes, access
            /// time and link count are left out, so reading a file does not change its stamp.
            /// </summary>
            internal string Stamp {
                get { return string.Join(":", new string[] { Volume.ToString(CultureInfo.InvariantCulture), IndexHigh.ToString(CultureInfo.InvariantCulture), IndexLow.ToString(CultureInfo.InvariantCulture),
                    CreationHigh.ToString(CultureInfo.InvariantCulture), CreationLow.ToString(CultureInfo.InvariantCulture), WriteHigh.ToString(CultureInfo.InvariantCulture), WriteLow.ToString(CultureInfo.InvariantCulture),
                    SizeHigh.ToString(CultureInfo.InvariantCulture), SizeLow.ToString(CultureInfo.InvariantCulture) }); }
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, out FileIdentity info);

        internal static long StrongHashCount { get { lock (Sync) return strongHashCount; } }
        internal static long StrongHashBytes { get { lock (Sync) return strongHashBytes; } }
        /// <summary>
        /// Converts the accumulated Stopwatch ticks to seconds using the Stopwatch frequency.
        /// </summary>
        internal static double StrongHashSeconds { get { lock (Sync) return strongHashTicks / (double)Stopwatch.Frequency; } }

        /// <summary>
        /// Throws unless both access checks pass and trial mode is off. Callers run it again after
        /// long steps, so access lost during the work still fails the call.
        /// </summary>
        internal static void Guard() {
            PlanAccess.Require("parts");
            EmployeeAccess.Require("data.read");
            if (TrialCatalogue.IsActive) throw new UnauthorizedAccessException(TrialCatalogue.FullCatalogueRequired);
        }
        /// <summary>
        /// Throws ArgumentException on null or blank input and strips trailing separators except
        /// from a bare root: "C:\data\" becomes "C:\data", but "C:\" stays as is because it equals
        /// its own root.
        /// </summary>
        internal static string Canonical(string path) {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A catalogue source path is required.");
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full);
            return full.Length == root.Length ? full : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        /// <summary>
        /// Upper-cased so paths differing only in letter case give the same identity text.
        /// </summary>
        private static string IdentityPath(string path) { return Canonical(path).ToUpperInvariant(); }
        /// <summary>
        /// Returns 64 lowercase hex characters: the SHA-256 of the text's UTF-8 bytes.
        /// </summary>
        internal static string Digest(string text) { using (var hash = SHA256.Create()) return Hex(hash.ComputeHash(Encoding.UTF8.GetBytes(text))); }
        private static string Hex(byte[] hash) { return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Walks from the path up through each parent until GetDirectoryName returns null at the
        /// root, throwing if any existing component carries the reparse-point attribute; components
        /// that do not exist are skipped.
        /// </summary>
        internal static void OrdinaryPath(string path) {
            for (var current = Canonical(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Catalogue cache paths cannot use links.");
        }
        internal static string StreamStamp(FileStream stream) { return Info(stream).Stamp; }
        /// <summary>
        /// True when the open file has exactly one hard link.
        /// </summary>
        internal static bool SingleFileLink(FileStream stream) { return Info(stream).Links == 1; }
        private static FileIdentity Info(FileStream stream) {
            FileIdentity info;
            if (!GetFileInformationByHandle(stream.SafeFileHandle, out info))
                throw new IOException("Cannot identify a catalogue source file.", new Win32Exception(Marshal.GetLastWin32Error()));
            return info;
        }
        /// <summary>
        /// A missing file yields the text "absent". The share flags let other processes keep
        /// writing, renaming or deleting while the stamp is read.
        /// </summary>
        internal static string FileStamp(string path) {
            OrdinaryPath(path);
            if (!File.Exists(path)) return "absent";
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) return Info(stream).Stamp;
        }
        /// <summary>
        /// Switching to another proof file forces a reload. If hashes are already held in memory,
        /// they are marked dirty so the next FileHash writes them to the new file.
        /// </summary>
        internal static void UseProofFile(string path) {
            if (string.IsNullOrEmpty(path)) return;
            lock (Sync) {
                if (string.Equals(proofFile, path, StringComparison.OrdinalIgnoreCase)) return;
                proofFile = path; proofsLoaded = false; proofReadFailures = 0; proofsDirty = Files.Count > 0;
            }
        }
        /// <summary>
        /// A missing file, or one over 4 MiB, counts as success with nothing merged. Lines with the
        /// wrong field count, a malformed stamp or hash, or a path that is not already canonical
        /// are skipped. Returns false only when reading throws.
        /// </summary>
        private static bool MergeProofFile() {
            try {
                if (!File.Exists(proofFile) || new FileInfo(proofFile).Length > 4 * 1024 * 1024) return true;
                foreach (string line in File.ReadAllLines(proofFile, Encoding.UTF8)) {
                    string[] parts = line.Split('\t');
                    if (parts.Length != 3 || !Regex.IsMatch(parts[1], "^[0-9:]{1,200}$") || !Regex.IsMatch(parts[2], "^[a-f0-9]{64}$")) continue;
                    string full;
                    try { full = Canonical(parts[0]); } catch (Exception) { continue; }
                    if (string.Equals(full, parts[0], StringComparison.Ordinal) && !Files.ContainsKey(full)) Files[full] = new FileProof { Stamp = parts[1], Hash = parts[2] };
                }
                return true;
            } catch (Exception) { return false; }
        }
        private static void LoadProofs() {
            if (proofsLoaded || proofFile == null) return;
            // After a successful merge, or on the third failure, proofs count as loaded; before
            // that, each FileHash call retries the read.
            if (MergeProofFile() || ++proofReadFailures >= 3) proofsLoaded = true; if (!proofsLoaded) return;
            // Deletes leftover temporary proof files in the same folder that are more than an hour
            // old, ignoring any errors.
            try { foreach (string stale in Directory.GetFiles(Path.GetDirectoryName(proofFile), "source-proofs-*.tmp")) if (File.GetLastWriteTimeUtc(stale) < DateTime.UtcNow.AddHours(-1)) try { File.Delete(stale); } catch (Exception) {} }
            catch (Exception) {}
        }
        /// <summary>
        /// Returns quietly if the proof folder is missing. The file is merged first so entries
        /// another process wrote are kept. Paths containing tabs or line breaks, and files no
        /// longer on disk, are dropped because they would break the line format. All errors are
        /// swallowed.
        /// </summary>
        private static void SaveProofs() {
            if (proofFile == null) return; string temporary = null;
            try {
                // The dirty flag is cleared before writing, so a failed write is not retried until
                // another new hash or proof-file switch marks it dirty again.
                string folder = Path.GetDirectoryName(proofFile); if (!Directory.Exists(folder)) return; proofsDirty = false;
                OrdinaryPath(folder);
                MergeProofFile();
                var value = new StringBuilder();
                foreach (var item in Files)
                    if (item.Key.IndexOfAny(new char[] { '\t', '\r', '\n' }) < 0 && File.Exists(item.Key)) value.Append(item.Key).Append('\t').Append(item.Value.Stamp).Append('\t').Append(item.Value.Hash).Append('\n');
                temporary = Path.Combine(folder, "source-proofs-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(temporary, value.ToString(), new UTF8Encoding(false));
                // Writing to a temporary file and then replacing means readers see either the old
                // file or the complete new one.
                if (File.Exists(proofFile)) File.Replace(temporary, proofFile, null); else File.Move(temporary, proofFile);
                // Clearing the name marks success so the finally block does not delete the
                // published file.
                temporary = null;
            } catch (Exception) {} finally { if (temporary != null) try { File.Delete(temporary); } catch (Exception) {} }
        }
        /// <summary>
        /// A missing file throws when required and otherwise yields "absent". Under the lock, up to
        /// three attempts are made. Each opens the file and reads its stamp, then returns the
        /// remembered hash if the stamps match. Otherwise it hashes the content, rereads the stamp
        /// from the handle and from a fresh open of the path, and retries on any difference. Three
        /// unstable attempts throw IOException.
        /// </summary>
        private static string FileHash(string path, bool required) {
            path = Canonical(path); OrdinaryPath(path);
            if (!File.Exists(path)) { if (required) throw new FileNotFoundException("Catalogue source file is missing.", path); return "absent"; }
            lock (Sync) {
                LoadProofs(); if (proofsDirty) SaveProofs();
                for (int attempt = 0; attempt < 3; attempt++) {
                    // 1 MiB buffer with a sequential-scan hint, since the whole file is read once.
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1048576, FileOptions.SequentialScan)) {
                        string before = Info(stream).Stamp; FileProof cached;
                        if (Files.TryGetValue(path, out cached) && cached.Stamp == before) return cached.Hash;
                        var watch = Stopwatch.StartNew();
                        string hash; using (SHA256 sha = SHA256.Create()) hash = Hex(sha.ComputeHash(stream));
                        watch.Stop();
                        // After ComputeHash the stream position equals the number of bytes hashed.
                        strongHashCount++; strongHashBytes += stream.Position; strongHashTicks += watch.ElapsedTicks;
                        string after = Info(stream).Stamp;
                        // The fresh FileStamp catches the path being replaced by another file
                        // while this handle still points at the old one.
                        if (before != after || FileStamp(path) != after) continue;
                        Files[path] = new FileProof { Stamp = after, Hash = hash };
                        proofsDirty = true; SaveProofs();
                        return hash;
                    }
                }
            }
            throw new IOException("Catalogue sources changed while their content was being checked. Try again.");
        }
        /// <summary>
        /// Call before reading a pack and pass the returned hash to EndDataLoad afterwards.
        /// </summary>
        internal static string BeginDataLoad(string file) { return FileHash(file, true); }
        internal static void EndDataLoad(Data data, string file, string proof) {
            if (data == null) throw new ArgumentNullException("data");
            // Rehashes the file; a different hash means the pack changed during the load.
            if (string.IsNullOrEmpty(proof) || FileHash(file, true) != proof) throw new IOException("The catalogue pack changed while it was being loaded. Try again.");
            // Remove before Add, because the weak table's Add throws when the key already has an
            // entry.
            lock (Sync) { Loaded.Remove(data); Loaded.Add(data, new LoadedProof { Path = IdentityPath(file), Hash = proof }); }
        }
        /// <summary>
        /// True only if EndDataLoad recorded this Data object with the same path (compared as
        /// identity text) and hash. Null or empty arguments give false after the access check.
        /// </summary>
        internal static bool PublishedMatches(Data data, string path, string proof) {
            Guard(); if (data == null || string.IsNullOrEmpty(path) || string.IsNullOrEmpty(proof)) return false;
            LoadedProof loaded;
            lock (Sync) return Loaded.TryGetValue(data, out loaded) && loaded.Path == IdentityPath(path) && loaded.Hash == proof;
        }
        /// <summary>
        /// Writes "label:length:text" plus a newline, so ("kind", "shared") becomes
        /// "kind:6:shared\n". The length prefix keeps text containing colons or newlines from
        /// running into the next record.
        /// </summary>
        private static void Append(StringBuilder value, string label, string text) {
            text = text ?? ""; value.Append(label).Append(':').Append(text.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(text).Append('\n');
        }
        /// <summary>
        /// Full mode returns the content hash and quick mode the stamp; in both modes a required
        /// missing file throws.
        /// </summary>
        private static string Proof(string path, bool required, bool quick) {
            if (!quick) return FileHash(path, required);
            var stamp = FileStamp(path); if (required && stamp == "absent") throw new FileNotFoundException("Catalogue source file is missing.", path); return stamp;
        }
        private static void AppendFile(StringBuilder value, string path, bool required, bool quick) {
            Append(value, "file", IdentityPath(path));
            Append(value, quick ? "metadata" : "sha256", Proof(path, required, quick));
        }
        /// <summary>
        /// Reads at most maximum + 1 bytes, so reading more than maximum proves the file too long.
        /// The text is decoded as UTF-8, honouring a byte-order mark.
        /// </summary>
        private static string ReadPointer(string path, int maximum) {
            var bytes = new byte[maximum + 1]; int count = 0;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                while (count < bytes.Length) { int read = stream.Read(bytes, count, bytes.Length - count); if (read == 0) break; count += read; }
            if (count > maximum) throw new InvalidDataException("Invalid catalogue generation pointer.");
            using (var memory = new MemoryStream(bytes, 0, count))
            using (var reader = new StreamReader(memory, Encoding.UTF8, true)) return reader.ReadToEnd();
        }
        /// <summary>
        /// Records the root and the current.txt pointer file. If the pointer exists, its trimmed
        /// text must be eight digits, "T", six digits, "Z", a hyphen and 32 lowercase hex
        /// characters. Each table of that generation is then recorded as plain, gzip or absent.
        /// </summary>
        private static void AppendGeneration(StringBuilder value, string root, bool volvo, bool quick) {
            root = Canonical(root); OrdinaryPath(root);
            Append(value, "source-root", IdentityPath(root));
            var pointer = Path.Combine(root, "current.txt"); AppendFile(value, pointer, false, quick);
            if (!File.Exists(pointer)) return;
            // Quick mode also records the pointer text itself, so the key follows the generation
            // it names even though only file metadata is recorded.
            var rawId = ReadPointer(pointer, 128); if (quick) Append(value, "pointer-content", rawId);
            var id = rawId.Trim(); if (!Regex.IsMatch(id, "^[0-9]{8}T[0-9]{6}Z-[a-f0-9]{32}$")) throw new InvalidDataException("Invalid catalogue generation identifier.");
            var snapshot = Path.Combine(root, "generations", id); OrdinaryPath(snapshot); Append(value, "generation", id);
            // The flag adds the aliases table to the four tables every generation root lists.
            var names = new List<string> { "sources", "parts", "relations", "applications" }; if (volvo) names.Add("aliases");
            foreach (string name in names) {
                var plain = Path.Combine(snapshot, name + ".tsv"); var gzip = plain + ".gz";
                OrdinaryPath(plain); OrdinaryPath(gzip);
                bool hasPlain = File.Exists(plain), hasGzip = File.Exists(gzip);
                // Supplying both forms of a table is rejected rather than letting either win.
                if (hasPlain && hasGzip) throw new InvalidDataException("Both plain and compressed versions of a catalogue table were supplied.");
                Append(value, "table", name); Append(value, "selected", hasPlain ? "plain" : hasGzip ? "gzip" : "absent");
                // A selected table file is required, so it disappearing between the check and the
                // proof throws.
                if (hasPlain || hasGzip) AppendFile(value, hasPlain ? plain : gzip, true, quick);
            }
        }
        internal static CatalogueSourceCapture Capture(string kind, string packPath) { return Describe(kind, packPath, false); }
        /// <summary>
        /// Same records as Capture, but built from stamps, and only the key is returned.
        /// </summary>
        internal static string QuickStamp(string kind, string packPath) { return Describe(kind, packPath, true).Key; }
        /// <summary>
        /// Accepts only the three scope names. Records always start with the rules revision,
        /// flavor, workspace and kind, so any of these changing gives a new key. The shared scope
        /// adds the legacy pack (optional, "absent" when missing) and both generation roots. The
        /// labels differ between modes, so a quick key never stands in for a full one.
        /// </summary>
        private static CatalogueSourceCapture Describe(string kind, string packPath, bool quick) {
            Guard();
            if (kind != "shared" && kind != "deutz" && kind != "volvo") throw new ArgumentException("Unknown catalogue cache scope.", "kind");
            string folder = Canonical(ImsStore.DefaultFolder()); string proof = ""; string legacy = "";
            var value = new StringBuilder();
            Append(value, "rules", RulesRevision); Append(value, "flavor", Flavor); Append(value, "workspace", IdentityPath(folder)); Append(value, "kind", kind);
            if (kind == "shared") { legacy = Canonical(packPath); proof = Proof(legacy, false, quick); Append(value, "legacy-path", IdentityPath(legacy)); Append(value, quick ? "legacy-metadata" : "legacy-sha256", proof); }
            if (kind == "shared" || kind == "deutz") AppendGeneration(value, DeutzCatalog.DefaultDirectory, false, quick);
            if (kind == "shared" || kind == "volvo") AppendGeneration(value, VolvoCatalog.DefaultDirectory, true, quick);
            Guard(); return new CatalogueSourceCapture(Digest(value.ToString()), legacy, proof, folder);
        }
        /// <summary>
        /// The pointer is optional. A pointer over 256 bytes records "invalid", and an identifier
        /// failing the pattern is recorded and then ends the walk. An oversize manifest or database
        /// records only its stamp, so no large file is hashed. Otherwise the manifest, database and
        /// its side files are recorded, each optional.
        /// </summary>
        private static void AppendExternal(StringBuilder value, string root, string database, bool quick, long maximumBytes = long.MaxValue, long maximumManifest = long.MaxValue) {
            root = Canonical(root); OrdinaryPath(root); Append(value, "external-root", IdentityPath(root));
            var pointer = Path.Combine(root, "current.txt"); AppendFile(value, pointer, false, quick); if (!File.Exists(pointer)) return;
            if (new FileInfo(pointer).Length > 256) { Append(value, "generation", "invalid"); return; }
            var rawId = ReadPointer(pointer, 256); if (quick) Append(value, "pointer-content", rawId);
            var id = rawId.Trim(); Append(value, "generation", id);
            if (!Regex.IsMatch(id, "^[A-Za-z0-9][A-Za-z0-9._-]{0,80}$")) return;
            var snapshot = Path.Combine(root, id); OrdinaryPath(snapshot); var manifest = Path.Combine(snapshot, "manifest.json"); OrdinaryPath(manifest);
            if (File.Exists(manifest) && new FileInfo(manifest).Length > maximumManifest) { Append(value, "oversize-manifest", FileStamp(manifest)); return; }
            AppendFile(value, manifest, false, quick); var db = Path.Combine(snapshot, database); OrdinaryPath(db);
            if (File.Exists(db) && new FileInfo(db).Length > maximumBytes) { Append(value, "oversize-source", FileStamp(db)); return; }
            AppendFile(value, db, false, quick);
            // Covers the SQLite journal and write-ahead side files, so pending writes held in them
            // also change the key.
            foreach (string suffix in new string[] { "-wal", "-shm", "-journal" }) AppendFile(value, db + suffix, false, quick);
        }
        private static void AppendVerifiedClaims(StringBuilder value, bool quick) {
            Guard();
            // Limits the claims file to 32 MiB and its manifest to 64 KiB.
            try { AppendExternal(value, VerifiedReplacementClaims.DefaultDirectory, "claims.json", quick, 32L * 1024 * 1024, 64L * 1024); }
            catch (Exception failure) {
                // Only the listed read and format failures turn into an "unavailable" record;
                // records appended before the failure stay in the key, and anything else is
                // rethrown.
                if (!(failure is InvalidDataException || failure is IOException || failure is FormatException || failure is ArgumentException || failure is OverflowException)) throw;
                // Guard throws UnauthorizedAccessException, which is not in the caught list, so
                // access loss still propagates.
                Guard();
                Append(value, "verified-claims-state", "unavailable");
            }
        }
        internal static string CaptureExternalKey() { return DescribeExternal(false); }
        internal static string QuickExternalStamp() { return DescribeExternal(true); }
        /// <summary>
        /// Digests the four external roots in a fixed order, then the claims records. Changing the
        /// order or the external rules revision changes every key.
        /// </summary>
        private static string DescribeExternal(bool quick) {
            Guard(); var value = new StringBuilder();
            Append(value, "rules", RulesRevision); Append(value, "external-rules", ExternalRulesRevision); Append(value, "flavor", Flavor); Append(value, "workspace", IdentityPath(ImsStore.DefaultFolder()));
            AppendExternal(value, CaterpillarCatalog.DefaultDirectory, "cat.sqlite", quick); AppendExternal(value, BoschCatalog.DefaultDirectory, "bosch.sqlite", quick);
            AppendExternal(value, PerkinsCatalog.DefaultDirectory, "perkins.sqlite", quick); AppendExternal(value, HyundaiCatalog.DefaultDirectory, "hyundai.sqlite", quick);
            AppendVerifiedClaims(value, quick);
            Guard(); return Digest(value.ToString());
        }
    }
    /// <summary>
    /// A fact file holds four lines: a magic tag, the full fact key, the count, and the SHA-256 of
    /// the first three lines. A trailing newline makes splitting yield five parts, the last empty.
    /// </summary>
    internal static class CatalogueDerivedFacts {
        private const string Magic = "cat-overlap-v1";
        /// <summary>
        /// The encoding throws on invalid bytes, which TryRead turns into a miss.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private const int MaximumBytes = 1024;
        private static void Guard() { CatalogueCacheSources.Guard(); }
        /// <summary>
        /// The ids arrive distinct and ordinally sorted and are length-prefixed, so the same set in
        /// any order gives the same key.
        /// </summary>
        private static string FactKey(string sourceKey, List<string> ids) {
            var raw = new StringBuilder(Magic + "\n" + sourceKey + "\n");
            foreach (string id in ids) raw.Append(id.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(id).Append('\n');
            return CatalogueCacheSources.Digest(raw.ToString());
        }
        /// <summary>
        /// Returns false, so the caller rebuilds, for a missing file, one over 1024 bytes, invalid
        /// UTF-8, the wrong shape, a different key, a count above maximum, or a checksum mismatch.
        /// </summary>
        private static bool TryRead(string path, string key, int maximum, out int count) {
            count = 0; Guard(); CatalogueCacheSources.OrdinaryPath(path); if (!File.Exists(path)) return false;
            var bytes = new byte[MaximumBytes + 1]; int length = 0;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                while (length < bytes.Length) { int read = stream.Read(bytes, length, bytes.Length - length); if (read == 0) break; length += read; }
            Guard(); if (length > MaximumBytes) return false; string text;
            try { text = Utf8.GetString(bytes, 0, length); } catch (DecoderFallbackException) { return false; }
            var lines = text.Split(new char[] { '\n' });
            if (lines.Length != 5 || lines[0] != Magic || lines[1] != key || lines[4] != "" || !Regex.IsMatch(lines[2], "^(0|[1-9][0-9]{0,9})$") || !Regex.IsMatch(lines[3], "^[a-f0-9]{64}$")) return false;
            // The pattern allows up to ten digits; TryParse then rejects values past int range,
            // such as 9999999999.
            if (!int.TryParse(lines[2], NumberStyles.None, CultureInfo.InvariantCulture, out count) || count > maximum) return false;
            string canonical = lines[0] + "\n" + lines[1] + "\n" + lines[2] + "\n";
            return CatalogueCacheSources.Digest(canonical) == lines[3];
        }
        /// <summary>
        /// Drops null or empty ids, removes duplicates and sorts ordinally. An empty set returns 0
        /// before the root is checked or the builder called. Otherwise a cached fact is read, and
        /// on a miss it is read again under the mutex before building.
        /// </summary>
        internal static int Count(string root, string sourceKey, IEnumerable<string> ids, Func<int> builder) {
            Guard(); if (ids == null) throw new ArgumentNullException("ids"); if (builder == null) throw new ArgumentNullException("builder");
            if (sourceKey == null || !Regex.IsMatch(sourceKey, "^[a-f0-9]{64}$")) throw new ArgumentException("A complete catalogue source key is required.", "sourceKey");
            var values = ids.Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToList();
            Guard(); if (values.Count == 0) return 0;
            if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root)) throw new ArgumentException("An absolute derived facts folder is required.", "root");
            root = CatalogueCacheSources.Canonical(root);
            var key = FactKey(sourceKey, values);
            // The name uses the first 32 hex characters of the key; TryRead compares the full key
            // stored inside the file.
            var file = Path.Combine(root, "cat-" + key.Substring(0, 32) + ".fact");
            // Paths over 248 characters are rejected before any file work.
            if (file.Length > 248) throw new ArgumentException("The derived facts folder path is too long.", "root");
            CatalogueCacheSources.OrdinaryPath(root);
            int count;
            if (TryRead(file, key, values.Count, out count)) { Guard(); return count; }
            // Built from the upper-cased root and the key, so callers naming the same folder in
            // different letter case share one mutex; the Local prefix scopes it to the session.
            string mutexName = "Local\\BrivaDor-CatalogueFact-" + CatalogueCacheSources.Digest(root.ToUpperInvariant() + "\n" + key);
            using (var mutex = new System.Threading.Mutex(false, mutexName)) {
                bool locked = false; string temporary = null;
                try {
                    // An abandoned mutex is still owned after the wait, so it counts as acquired;
                    // after 30 seconds without it the call fails.
                    try { locked = mutex.WaitOne(30 * 1000); } catch (System.Threading.AbandonedMutexException) { locked = true; }
                    if (!locked) throw new IOException("Timed out waiting for catalogue fact preparation.");
                    Guard(); CatalogueCacheSources.OrdinaryPath(root);
                    // Another holder may have written the fact while this caller waited.
                    if (TryRead(file, key, values.Count, out count)) { Guard(); return count; }
                    Guard(); Directory.CreateDirectory(root); CatalogueCacheSources.OrdinaryPath(root); CatalogueCacheSources.OrdinaryPath(file);
                    // An existing read-only fact is left in place, and the call fails instead of
                    // overwriting it.
                    if (File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReadOnly) != 0) throw new UnauthorizedAccessException("The catalogue fact cannot be replaced.");
                    temporary = Path.Combine(root, "fact-" + Guid.NewGuid().ToString("N") + ".tmp");
                    using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        // The builder runs with the mutex held, and its result must lie between 0
                        // and the number of distinct ids.
                        Guard(); count = builder(); Guard();
                        if (count < 0 || count > values.Count) throw new InvalidDataException("A catalogue overlap count is outside its identity set.");
                        string canonical = Magic + "\n" + key + "\n" + count.ToString(CultureInfo.InvariantCulture) + "\n";
                        byte[] output = Utf8.GetBytes(canonical + CatalogueCacheSources.Digest(canonical) + "\n");
                        // Flush(true) forces the bytes to disk before the file is published.
                        stream.Write(output, 0, output.Length); stream.Flush(true);
                    }
                    Guard(); CatalogueCacheSources.OrdinaryPath(root); CatalogueCacheSources.OrdinaryPath(file);
                    // Replace or Move publishes only a complete file, so TryRead never sees a
                    // partial one.
                    if (File.Exists(file)) File.Replace(temporary, file, null); else File.Move(temporary, file);
                    temporary = null; Guard(); return count;
                } finally {
                    // A leftover temporary file is deleted with its errors ignored, and the mutex
                    // is released only if it was acquired.
                    if (temporary != null) try { Guard(); File.Delete(temporary); } catch (IOException) {} catch (UnauthorizedAccessException) {}
                    if (locked) mutex.ReleaseMutex();
                }
            }
        }
    }
    /// <summary>
    /// Holds a pack's name, size in bytes and hash text; the constructor stores them unchecked.
    /// </summary>
    internal sealed class CataloguePack {
        internal readonly string Name;
        internal readonly long Bytes;
        internal readonly string Sha256;
        internal CataloguePack(string name, long bytes, string sha256) { Name = name; Bytes = bytes; Sha256 = sha256; }
    }
    /// <summary>
    /// Keeps the failure code separately and prefixes the message with "Catalogue download: ".
    /// </summary>
    internal sealed class CatalogueFailure : Exception {
        internal readonly string Code;
        internal CatalogueFailure(string code) : base("Catalogue download: " + code) { Code = code; }
    }
}
