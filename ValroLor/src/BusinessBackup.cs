/*
 * Packs a business workspace into a checksummed ZIP, checks and stages a restore from such a ZIP,
 * repoints the saved workspace setting, and exports the records as CSV. Files walks the workspace
 * under the Safe and Included rules. Save streams each chosen file into "workspace/<path>" and
 * builds a tab-separated manifest of SHA-256, length and path; databases are snapshotted first.
 * Before AtomicOutput renames the finished temp archive into place, Save runs Read over it.
 * Restore extracts with Read into a hidden stage folder, checks it as a workspace, writes a safety
 * backup of the current workspace, then renames the stage. Export reuses AtomicOutput to write
 * table CSVs plus flattened database and structured-file rows.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Globalization;
using System.Xml;
using System.Xml.XPath;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Data;

namespace ValroLor {
    // Business-record backup, restore and CSV export.
    internal static class BusinessBackup {
        /// <summary>
        /// File-count cap used by Budget; Read allows two more archive entries for the manifest and
        /// its checksum.
        /// </summary>
        private const int MaxFiles = 30000;
        /// <summary>
        /// 8 MiB cap on the manifest, checked both when it is written and when it is read.
        /// </summary>
        private const int MaxManifest = 8<<20;
        /// <summary>
        /// 16 GiB cap on the summed length of all records in one backup.
        /// </summary>
        private const long MaxTotal = 16L<<30;
        /// <summary>
        /// 2 GiB cap on a single record; Transfer and the XML reader's document size both use it.
        /// </summary>
        private const long MaxFile = 2L<<30;
        /// <summary>
        /// Must match the manifest's first line exactly, or Read rejects the archive.
        /// </summary>
        private const string Header = "Tellelio & Nordara business backup v1";
        private const string Manifest = "manifest.tsv";
        /// <summary>
        /// Saved and exported through SnapshotShortlist rather than copied whole.
        /// </summary>
        private const string LegacyFair = "TradeFairs/exhibitors.sqlite3";
        /// <summary>
        /// Root tab-separated tables; Export turns each one that exists into a same-named .csv.
        /// </summary>
        internal static readonly string[] Tables = new string[] { "items.tsv", "moves.tsv", "customers.tsv", "docs.tsv", "lines.tsv", "payments.tsv", "audit.tsv", "warehouses.tsv", "items-x.tsv", "inventory-offer-profiles.tsv", "business-record-lifecycle.tsv" };
        /// <summary>
        /// Only these names are accepted at the workspace root; any other root file is silently
        /// skipped.
        /// </summary>
        private static readonly HashSet<string> rootFiles = Set(Tables.Concat(new string[] { "inventory-workspace.id", "settings.txt", "new-workspace.txt", "getting-started.txt" }));
        /// <summary>
        /// The top-level folders Files descends into; other root directories are ignored.
        /// </summary>
        private static readonly HashSet<string> folders = Set(new string[] { "shipments", "tracking", "purchasing", "EmployeeAccess", "Business", "TradeFairs", "Currency", "currency-payments", "warehouse-transfers", "Opportunities", "SupplierDesk", "CompanyProfile", "stocktake", "future-orders", "Requests", "documents" });
        /// <summary>
        /// SQLite files are included even where their folder's switch arm returns false; Save
        /// copies them by snapshot, not by raw read.
        /// </summary>
        private static readonly HashSet<string> databases = Set(new string[] { "EmployeeAccess/employees.sqlite3", "Business/approvals.sqlite3", "TradeFairs/saved-suppliers.sqlite3", "TradeFairs/exhibitors.sqlite3", "Opportunities/opportunities.sqlite3" });
        /// <summary>
        /// Extensions counted as openable attachments by Included.
        /// </summary>
        private static readonly HashSet<string> attachments = Set(new string[] { ".pdf", ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".gif", ".webp", ".csv", ".tsv", ".txt", ".xlsx", ".xls", ".xlsm", ".doc", ".docx", ".docm", ".dotx", ".dotm", ".ods", ".odt" });
        /// <summary>
        /// The encoding emits no BOM and throws on invalid bytes, so a corrupt manifest or table
        /// fails instead of decoding loosely.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true); private static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;
        private static HashSet<string> Set(IEnumerable<string> names) { return new HashSet<string>(names, StringComparer.OrdinalIgnoreCase); }
        /// <summary>
        /// Trailing separators are trimmed so "C:\a\" and "C:\a" compare equal.
        /// </summary>
        private static string Full(string path) { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        /// <summary>
        /// The appended separator keeps a sibling such as "C:\work2" from counting as inside
        /// "C:\work"; the comparison ignores case.
        /// </summary>
        private static bool Inside(string path, string root) { return Names.Equals(Full(path), Full(root)) || Full(path).StartsWith(Full(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Checks the path and each ancestor up to the root and throws on any reparse point;
        /// File.GetAttributes throws if a level does not exist.
        /// </summary>
        private static void Ordinary(string path) { for (DirectoryInfo d = new DirectoryInfo(path); d != null; d = d.Parent) if ((File.GetAttributes(d.FullName) & FileAttributes.ReparsePoint) != 0) throw new IOException("Choose an ordinary file or directory without linked parents."); }
        /// <summary>
        /// Checks a '/'-separated relative path: at most 225 characters, no backslash, each segment
        /// non-empty and at most 150 characters, not "." or "..", no trailing dot or space, no
        /// invalid filename characters, no 8.3 short-name shape and no reserved Windows device
        /// name. For example, "docs/CON.txt" and "a//b" both fail.
        /// </summary>
        private static bool Safe(string rel) { if (string.IsNullOrEmpty(rel) || rel.Length > 225 || rel.Contains("\\")) return false; string[] p = rel.Split('/'); return p.All(x => x.Length > 0 && x != "." && x != ".." && x.Length <= 150 && !x.EndsWith(".") && !x.EndsWith(" ") && x.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !Regex.IsMatch(x, "^[^.]{1,6}~[0-9]+(?:\\.|$)") && !Regex.IsMatch(x, "^(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])(?:\\.|$)", RegexOptions.IgnoreCase)); }
        /// <summary>
        /// Decides membership by the lower-cased first segment. For example, "shipments/docs/x.pdf"
        /// takes the docs branch and passes as an attachment, while "shipments/x.xml" passes on its
        /// extension. Listed databases pass before the switch runs. Anything else in
        /// EmployeeAccess, Business, TradeFairs or Opportunities fails.
        /// </summary>
        private static bool Included(string rel) { string[] p = rel.Split('/'); if (p.Length == 1) return rootFiles.Contains(rel); string f = p[0].ToLowerInvariant(); string x = Path.GetExtension(rel).ToLowerInvariant(); bool opens = attachments.Contains(x) || Dossiers.Opens(rel); if (databases.Contains(rel)) return true; switch (f) { case "employeeaccess": return Names.Equals(rel, "EmployeeAccess/enabled.txt"); case "business": return Names.Equals(rel, "Business/approvals-configured.txt"); case "tradefairs": case "opportunities": return false; case "tracking": return Names.Equals(rel, "tracking/prefixes.tsv"); case "companyprofile": return p.Length > 2 && Names.Equals(p[1], "templates") && (x == ".xml" || attachments.Contains(x)) || p.Length > 2 && Names.Equals(p[1], "references") && attachments.Contains(x); case "shipments": return p.Length > 2 && Names.Equals(p[1], "docs") ? opens : (x == ".xml" || x == ".tsv"); case "requests": return x == ".json" || p.Length > 2 && opens; case "documents": return opens || x == ".html" || x == ".htm"; case "future-orders": case "supplierdesk": return x == ".json"; case "currency": case "currency-payments": case "warehouse-transfers": case "purchasing": case "stocktake": return x == ".xml" || x == ".json" || x == ".tsv"; default: return false; } }
        /// <summary>
        /// A lazy recursive walk, so its exceptions surface while the caller enumerates. An
        /// included file with an unsafe name throws rather than being skipped. Subfolders of the
        /// four database folders are never entered, and nested names starting with "." or "stage-"
        /// are skipped.
        /// </summary>
        private static IEnumerable<string> Files(string root, string prefix) { string d = prefix == "" ? root : Path.Combine(root, prefix.Replace('/', Path.DirectorySeparatorChar)); Ordinary(d); foreach (string f in Directory.EnumerateFiles(d)) { string rel = prefix + Path.GetFileName(f); if (!Included(rel)) continue; if (!Safe(rel)) throw new IOException("Unsupported business-record path: " + rel); Ordinary(f); yield return rel; } foreach (string child in Directory.EnumerateDirectories(d)) { string name = Path.GetFileName(child); if ((prefix == "" && !folders.Contains(name)) || prefix == "TradeFairs/" || prefix == "Business/" || prefix == "EmployeeAccess/" || prefix == "Opportunities/" || (prefix != "" && (name.StartsWith(".") || name.StartsWith("stage-", StringComparison.OrdinalIgnoreCase)))) continue; if (!Safe(prefix + name)) throw new IOException("Unsupported business directory: " + name); foreach (string r in Files(root, prefix + name + "/")) yield return r; } }
        /// <summary>
        /// Needs a writable store, the "stock" plan feature and all four administrator permissions.
        /// </summary>
        internal static bool CanUse(ImsStore store) { return store != null && !store.ReadOnly && PlanAccess.Has("stock") && EmployeeAccess.Has("settings.manage") && EmployeeAccess.Has("data.write") && EmployeeAccess.Has("employees.manage") && EmployeeAccess.Has("data.export"); }
        /// <summary>
        /// Called again just before each final rename, so losing access mid-operation stops the
        /// commit.
        /// </summary>
        private static void Require(ImsStore store) { if (!CanUse(store)) throw new UnauthorizedAccessException("A writable business workspace and administrator export access are required."); }
        private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Copies exactly length bytes in 64 KiB chunks while hashing them, and returns the
        /// lowercase hex SHA-256. A source that ends early or still has a byte left throws. The
        /// length is also bounded to 0..MaxFile.
        /// </summary>
        private static string Transfer(Stream source, Stream destination, long length) { if (length < 0 || length > MaxFile) throw new InvalidDataException("Business record exceeds its size limit."); using (SHA256 sha = SHA256.Create()) { byte[] buffer = new byte[1<<16]; long left = length; int read; while (left > 0 && (read = source.Read(buffer, 0, (int)Math.Min(left, buffer.Length))) > 0) { destination.Write(buffer, 0, read); sha.TransformBlock(buffer, 0, read, buffer, 0); left -= read; } if (left != 0 || source.ReadByte() != -1) throw new InvalidDataException("Business record length changed."); sha.TransformFinalBlock(buffer, 0, 0); return Hex(sha.Hash); } }
        /// <summary>
        /// count and total are the running values after adding the current file.
        /// </summary>
        private static void Budget(int count, long total) { if (count > MaxFiles || total > MaxTotal) throw new InvalidDataException("Business archive exceeds its file-count or size limit."); }
        /// <summary>
        /// Throws unless SQLite's quick_check reports exactly "ok".
        /// </summary>
        private static void CheckDatabase(string path) { using (FairSqliteDb db = new FairSqliteDb(path, true)) if (db.Scalar("PRAGMA quick_check") != "ok") throw new InvalidDataException("Damaged business database: " + Path.GetFileName(path)); }
        /// <summary>
        /// Writes to a unique ".tmp" sibling of the target and disposes the ZIP before Flush(true),
        /// so the central directory reaches disk. It then runs verify and rechecks access before
        /// File.Move, which fails if the target appeared meanwhile. The finally block removes the
        /// temp file on any failure.
        /// </summary>
        private static void AtomicOutput(ImsStore store, string target, Action<BusinessZip> write, Action<string> verify) { Require(store); target = Path.GetFullPath(target); if (Inside(target, store.Folder) || File.Exists(target)) throw new IOException("Choose a new filename outside the active workspace."); Ordinary(Path.GetDirectoryName(target)); string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) { using (BusinessZip zip = new BusinessZip(output, true)) write(zip); output.Flush(true); } if (verify != null) verify(temp); Require(store); File.Move(temp, target); } finally { if (File.Exists(temp)) File.Delete(temp); } }
        /// <summary>
        /// Maps each included path to "length/ticks-of-last-write". Save compares two such
        /// snapshots to detect changes; only the count goes to Budget here.
        /// </summary>
        private static Dictionary<string, string> Inventory(string folder) { Dictionary<string, string> found = new Dictionary<string, string>(Names); foreach (string rel in Files(folder, "")) { FileInfo info = new FileInfo(Path.Combine(folder, rel)); Budget(found.Count + 1, 0); found.Add(rel, info.Length + "/" + info.LastWriteTimeUtc.Ticks); } return found; }
        internal static void Save(ImsStore store, string target) { AtomicOutput(store, target, zip => { StringBuilder manifest = new StringBuilder(Header + "\n"); int count = 0; long total = 0; Dictionary<string, string> inventory = Inventory(store.Folder); Dictionary<FairSqliteDb, string> opened = new Dictionary<FairSqliteDb, string>(); try { foreach (string rel in inventory.Keys.Where(databases.Contains)) { FairSqliteDb db = new FairSqliteDb(Path.Combine(store.Folder, rel), true); opened.Add(db, ""); opened[db] = db.Scalar("PRAGMA data_version"); } foreach (string rel in inventory.Keys.OrderBy(x => x, Names)) { string source = Path.Combine(store.Folder, rel.Replace('/', Path.DirectorySeparatorChar)); string temp = null, read = source; try { if (databases.Contains(rel)) { temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(target)), "." + Guid.NewGuid().ToString("N") + ".tmp"); if (Names.Equals(rel, LegacyFair)) SnapshotShortlist(source, temp); else using (FairSqliteDb db = new FairSqliteDb(source, true)) db.Execute("VACUUM INTO ?", temp); CheckDatabase(temp); read = temp; } using (FileStream input = new FileStream(read, FileMode.Open, FileAccess.Read, FileShare.Read)) using (Stream output = zip.Create("workspace/" + rel)) { long length = input.Length; Budget(++count, total += length); manifest.Append(Transfer(input, output, length)).Append('\t').Append(length.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(rel).Append('\n'); } } finally { if (temp != null && File.Exists(temp)) File.Delete(temp); } } Dictionary<string, string> final = Inventory(store.Folder); if (inventory.Count != final.Count || inventory.Any(pair => !final.ContainsKey(pair.Key) || (!databases.Contains(pair.Key) && final[pair.Key] != pair.Value)) || opened.Any(pair => pair.Key.Scalar("PRAGMA data_version") != pair.Value)) throw new IOException("The business workspace changed during backup. Save open work and retry."); } finally { foreach (FairSqliteDb db in opened.Keys) db.Dispose(); } byte[] data = Utf8.GetBytes(manifest.ToString()); if (data.Length > MaxManifest) throw new InvalidDataException("Business manifest exceeds its size limit."); using (Stream m = zip.Create(Manifest)) m.Write(data, 0, data.Length); using (SHA256 s = SHA256.Create()) using (Stream ms = zip.Create("manifest.sha256")) { byte[] hex = Utf8.GetBytes(Hex(s.ComputeHash(data))); ms.Write(hex, 0, hex.Length); } }, path => Read(path, null)); }

        // Locate the terminal EOCD and bound the central directory before
        // handing the archive to the ZIP reader.
        private static BusinessZip OpenCheckedZip(Stream stream) {
            // Rejects anything shorter than an empty end-of-central-directory record, or larger
            // than 4 GiB plus 64 MiB.
            if (stream.Length < 22 || stream.Length > (4L<<32) + (64L<<20)) throw new InvalidDataException("Invalid backup size.");
            // The EOCD record is 22 bytes, and its comment can be at most 65535 bytes, so the
            // record lies in that tail.
            const int eocd = 22; const int comment = 65535;
            long tail = Math.Max(0, stream.Length - eocd - comment); stream.Position = tail; BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true);
            // Scans backward for the EOCD signature. The candidate is accepted only if its comment
            // length reaches exactly the end of the file, so a signature inside comment bytes is
            // not taken.
            byte[] data = reader.ReadBytes((int)(stream.Length - tail)); int position = -1; for (int i = data.Length - eocd; i >= 0; i--) if (BitConverter.ToUInt32(data, i) == 0x06054b50 && i + eocd + BitConverter.ToUInt16(data, i + 20) == data.Length) { position = i; break; }
            // The four bytes at +4 are the two disk-number fields; any nonzero value means a
            // multi-volume archive.
            if (position < 0 || BitConverter.ToUInt32(data, position + 4) != 0) throw new InvalidDataException("A complete single-volume ZIP is required.");
            // EOCD fields: total entries at +10, directory size at +12 and directory offset at
            // +16.
            long count = BitConverter.ToUInt16(data, position + 10), size = BitConverter.ToUInt32(data, position + 12), offset = BitConverter.ToUInt32(data, position + 16);
            // Saturated fields mean ZIP64. The 20-byte locator just before the EOCD must name disk
            // 0 and a single disk, and point to a ZIP64 record that fits before it. That record is
            // 56 bytes fixed. Its entry count is read at +32 and its directory size at +40.
            if (count == ushort.MaxValue || size == uint.MaxValue || offset == uint.MaxValue) { long end = tail + position - 20; if (end < 0) throw new InvalidDataException("Missing ZIP64 directory."); stream.Position = end; if (reader.ReadUInt32() != 0x07064b50 || reader.ReadUInt32() != 0) throw new InvalidDataException("Missing ZIP64 directory."); long off = reader.ReadInt64(); if (off < 0 || off > end - 56 || reader.ReadUInt32() != 1) throw new InvalidDataException("Invalid ZIP64 directory."); stream.Position = off; if (reader.ReadUInt32() != 0x06064b50) throw new InvalidDataException("Invalid ZIP64 directory."); stream.Position = off + 32; count = reader.ReadInt64(); size = reader.ReadInt64(); }
            // Two entries is the minimum: the manifest and its checksum. 30002 is MaxFiles plus
            // those two. 46 bytes is the smallest central-directory header. The directory is
            // capped at 24 MiB.
            if (count < 2 || count > 30002 || size < count * 46L || size > (24 << 20)) throw new InvalidDataException("Unsupported business archive directory size."); stream.Position = 0; return new BusinessZip(stream, false);
        }

        /// <summary>
        /// With stage null, each record is hashed into Stream.Null, which only verifies. Otherwise
        /// each record is written with CreateNew into the stage. Entry names are deduplicated
        /// case-insensitively. The manifest's hash must equal the 64-byte checksum entry. Each row
        /// needs a lowercase 64-hex hash, an unsigned decimal length, and a path that passes Safe
        /// and Included. That path must not repeat and must name an entry of exactly that size.
        /// Matched entries are removed, so any entry left at the end is unlisted and rejected.
        /// Extracted databases also get quick_check.
        /// </summary>
        private static void Read(string file, string stage) { using (FileStream raw = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) using (BusinessZip zip = OpenCheckedZip(raw)) { Dictionary<string, object> entries = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase); foreach (object entry in zip.Entries) { string name = BusinessZip.Name(entry); if (entries.ContainsKey(name) || entries.Count >= 30002) throw new InvalidDataException("Repeated archive member or too many files."); entries.Add(name, entry); } object manifest; if (!entries.TryGetValue(Manifest, out manifest) || BusinessZip.Size(manifest) > MaxManifest) throw new InvalidDataException("Missing or oversized business manifest."); object digest; if (!entries.TryGetValue("manifest.sha256", out digest) || BusinessZip.Size(digest) != 64) throw new InvalidDataException("Missing manifest checksum."); entries.Remove("manifest.sha256"); entries.Remove(Manifest); HashSet<string> seen = Set(new string[0]); long total = 0; using (Stream input = BusinessZip.Open(manifest)) { string manifestText; using (MemoryStream got = new MemoryStream()) { manifestText = Transfer(input, got, BusinessZip.Size(manifest)); got.Position = 0; using (Stream checkStream = BusinessZip.Open(digest)) using (MemoryStream expected = new MemoryStream()) { Transfer(checkStream, expected, 64); if (Utf8.GetString(expected.ToArray()) != manifestText) throw new InvalidDataException("Business manifest checksum mismatch."); } using (StreamReader reader = new StreamReader(got, Utf8, false)) { if (reader.ReadLine() != Header) throw new InvalidDataException("Unsupported business backup format."); string row; while ((row = reader.ReadLine()) != null) { string[] f = row.Split('\t'); long expected; if (f.Length != 3 || !Regex.IsMatch(f[0], "^[0-9a-f]{64}$") || !long.TryParse(f[1], NumberStyles.None, CultureInfo.InvariantCulture, out expected)) throw new InvalidDataException("Invalid business manifest row."); string rel = f[2]; object item; if (!Safe(rel) || !Included(rel) || !seen.Add(rel) || !entries.TryGetValue("workspace/" + rel, out item) || BusinessZip.Size(item) != expected || expected > MaxFile) throw new InvalidDataException("Incomplete or unsupported business record: " + rel); Budget(seen.Count, total += expected); entries.Remove("workspace/" + rel); string target = stage == null ? null : Path.Combine(stage, rel.Replace('/', Path.DirectorySeparatorChar)); if (target != null) { Directory.CreateDirectory(Path.GetDirectoryName(target)); Ordinary(Path.GetDirectoryName(target)); } using (Stream part = BusinessZip.Open(item)) using (Stream output = target == null ? Stream.Null : new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { if (Transfer(part, output, expected) != f[0]) throw new InvalidDataException("Business record checksum mismatch: " + rel); } if (target != null && databases.Contains(rel)) CheckDatabase(target); } } } } if (entries.Count != 0) throw new InvalidDataException("The ZIP contains unlisted files."); } }
        /// <summary>
        /// True when a root-level file is a known root file or "ims.lock", a listed database
        /// exists, or Requests/requests.json exists.
        /// </summary>
        internal static bool HasWorkspaceEntry(string folder) { foreach (FileSystemInfo entry in new DirectoryInfo(folder).EnumerateFileSystemInfos()) if ((entry.Attributes & FileAttributes.Directory) == 0 && (rootFiles.Contains(entry.Name) || Names.Equals(entry.Name, "ims.lock"))) return true; return databases.Any(rel => File.Exists(Path.Combine(folder, rel))) || File.Exists(Path.Combine(folder, "Requests", "requests.json")); }
        /// <summary>
        /// Loads the staged folder read-only and requires no load warnings, no bad or torn payment
        /// journal, and a GUID identity file of at most 128 bytes. lines.tsv must be present
        /// whenever documents exist. The profile's current template and each document's snapshot
        /// template are loaded. The legacy fair file may hold only shortlisted exhibitors. Each
        /// template.xml must sit in a "v&lt;number&gt;" folder under a template folder, and its
        /// reference file, if named, must exist.
        /// </summary>
        private static void CheckWorkspace(string folder) { ImsStore loaded = new ImsStore(folder) { ReadOnly = true }; loaded.Load(); ErpStore carried = new ErpStore(loaded); carried.Load(); if (!loaded.Loaded || loaded.LoadWarnings.Count != 0 || !carried.Loaded || carried.Bad != "" || carried.Torn.Count != 0) throw new InvalidDataException("The restored inventory or payment journal could not be read completely."); string identity = Path.Combine(folder, "inventory-workspace.id"); if (File.Exists(identity) && (new FileInfo(identity).Length > 128 || !Guid.TryParseExact(File.ReadAllText(identity).Trim(), "D", out _))) throw new InvalidDataException("The inventory workspace identity is damaged."); if (loaded.Docs.Count > 0 && !File.Exists(Path.Combine(folder, "lines.tsv"))) throw new InvalidDataException("The document-line table is missing."); CompanyProfile profile = CompanyProfileStore.Load(loaded); if (!string.IsNullOrEmpty(profile.TemplateId)) CompanyTemplateStore.Load(loaded, profile.TemplateId, profile.TemplateVersion); foreach (ImsDoc doc in loaded.Docs) { CompanyProfile snapshot = CompanyProfileStore.FromDocument(doc); if (snapshot != null && !string.IsNullOrEmpty(snapshot.TemplateId)) CompanyTemplateStore.Load(loaded, snapshot.TemplateId, snapshot.TemplateVersion); } string fairPath = Path.Combine(folder, LegacyFair); if (File.Exists(fairPath)) using (FairSqliteDb db = new FairSqliteDb(fairPath, true)) if (db.Scalar("SELECT COUNT(*) FROM exhibitors WHERE id NOT IN (SELECT record_id FROM shortlist)") != "0") throw new InvalidDataException("The backup contains an offline fair directory outside its saved shortlist."); new EmployeeStore(folder, () => 1, false); BusinessApprovalStore approvals = new BusinessApprovalStore(loaded); bool configured = approvals.Enabled; string templates = Path.Combine(folder, "CompanyProfile", "templates"); if (!Directory.Exists(templates)) return; foreach (string file in Directory.GetFiles(templates, "template.xml", SearchOption.AllDirectories)) { DirectoryInfo version = new FileInfo(file).Directory; if (version.Parent == null || !version.Name.StartsWith("v") || !int.TryParse(version.Name.Substring(1), out int number)) throw new InvalidDataException("Invalid invoice layout version."); CompanyInvoiceTemplate template = CompanyTemplateStore.Load(loaded, version.Parent.Name, number); string reference = CompanyTemplateStore.ReferencePath(loaded, template); if (reference != "" && !File.Exists(reference)) throw new InvalidDataException("An invoice layout reference file is missing."); } }
        /// <summary>
        /// The stamp is local time as yyyyMMdd-HHmmss plus eight GUID hex characters, shared by the
        /// stage, workspace and safety-backup names. The safety backup of the current workspace is
        /// written only after the stage passes all checks, and before the rename. If the stage
        /// holds no recognised root entry, an empty ims.lock is created so HasWorkspaceEntry
        /// accepts the result. The caller gets the paths; the active workspace is not switched
        /// here.
        /// </summary>
        internal static BusinessRestore Restore(ImsStore current, string file, string parent) { Require(current); parent = Path.GetFullPath(parent); Ordinary(parent); if (Inside(parent, current.Folder)) throw new IOException("Choose a parent directory outside the active workspace."); string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8); string stage = Path.Combine(parent, ".restore-" + stamp); BusinessRestore restore = new BusinessRestore { Workspace = Path.Combine(parent, "IMS-restored-" + stamp), SafetyBackup = Path.Combine(parent, "Tellelio-Nordara-before-restore-" + stamp + ".zip") }; if (Directory.Exists(stage) || Directory.Exists(restore.Workspace)) throw new IOException("Restore directory already exists."); Directory.CreateDirectory(stage); try { Read(file, stage); CheckWorkspace(stage); Save(current, restore.SafetyBackup); if (!HasWorkspaceEntry(stage)) using (File.Create(Path.Combine(stage, "ims.lock"))) { } Require(current); Directory.Move(stage, restore.Workspace); return restore; } finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); } }
        /// <summary>
        /// Refuses if the current selection no longer equals expected. The new full path is written
        /// as BOM-less UTF-8 to a temp file beside the setting. File.Replace or File.Move then
        /// swaps it in, so readers see the old or new value whole.
        /// </summary>
        internal static void SelectWorkspace(string setting, string expected, string replacement, Func<string> current) { if (!Names.Equals(Full(expected), Full(current()))) throw new IOException("The workspace selection changed; reopen the application before restoring."); if (!Directory.Exists(replacement)) throw new DirectoryNotFoundException(replacement); string directory = Path.GetDirectoryName(setting); Directory.CreateDirectory(directory); Ordinary(directory); string temp = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp"); try { byte[] data = Utf8.GetBytes(Path.GetFullPath(replacement)); using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(data, 0, data.Length); output.Flush(true); } if (File.Exists(setting)) File.Replace(temp, setting, null); else File.Move(temp, setting); } finally { if (File.Exists(temp)) File.Delete(temp); } }
        /// <summary>
        /// Values whose first non-space character is =, +, - or @ get a leading apostrophe unless
        /// the untrimmed value is a plain number. For example, "=SUM(A1)" becomes "'=SUM(A1)" and
        /// "-12.5" is left alone, while " -5" gains the apostrophe because the number check sees
        /// its leading space. Every cell is quoted, with inner quotes doubled.
        /// </summary>
        internal static string CsvCell(string input) { string value = input; string trim = value.TrimStart(); if (trim.Length > 0 && "=+-@".IndexOf(trim[0]) >= 0 && !Regex.IsMatch(value, @"^-?[0-9]+(?:\.[0-9]+)?$")) value = "'" + value; return "\"" + value.Replace("\"", "\"\"") + "\""; }
        /// <summary>
        /// Each existing root table is converted line by line from tabs to CSV with a UTF-8 BOM,
        /// and missing tables are skipped. ExportWorkflow uses the target's folder for temp
        /// snapshots. No verify step runs.
        /// </summary>
        internal static void Export(ImsStore store, string target) { if (store == null || !store.Loaded) throw new InvalidOperationException("Load the business records successfully before exporting."); AtomicOutput(store, target, zip => { foreach (string table in Tables) { string source = Path.Combine(store.Folder, table); if (!File.Exists(source)) continue; Ordinary(source); using (StreamReader reader = new StreamReader(source, Utf8, true)) using (StreamWriter output = new StreamWriter(zip.Create(Path.ChangeExtension(table, ".csv")), new UTF8Encoding(true))) { string line; while ((line = reader.ReadLine()) != null) output.WriteLine(string.Join(",", line.Split('\t').Select(CsvCell).ToArray())); } } ExportWorkflow(zip, store.Folder, Path.GetDirectoryName(Path.GetFullPath(target))); }, null); }

        /// <summary>
        /// SQLite double-quoted identifier, with embedded quotes doubled.
        /// </summary>
        private static string Identifier(string name) { return "\"" + name.Replace("\"", "\"\"") + "\""; }
        /// <summary>
        /// Builds a reduced copy in a sibling "&lt;output&gt;.fair" folder. The FairStore
        /// constructed there supplies the exhibitors.sqlite3 the copy goes into. The source is
        /// attached as "old" and must be user_version 1 or 2. Within one transaction, each table
        /// copies only the columns both schemas share. Editions are limited to those of shortlisted
        /// exhibitors, exhibitors to the shortlist, and other tables by record_id. Tables absent
        /// from the source are skipped. VACUUM INTO writes the result to output, and the folder is
        /// always deleted.
        /// </summary>
        private static void SnapshotShortlist(string source, string output) { string directory = output + ".fair"; Directory.CreateDirectory(directory); try { using (new FairStore(directory, false)) { } using (FairSqliteDb target = new FairSqliteDb(Path.Combine(directory, "exhibitors.sqlite3"), false)) { target.Execute("ATTACH DATABASE ? AS old", source); string version = target.Scalar("PRAGMA old.user_version"); if (version != "1" && version != "2") throw new InvalidDataException("Unsupported offline fair directory version."); string ids = "SELECT record_id FROM old.shortlist"; string editions = "SELECT edition_id FROM old.exhibitors WHERE id IN (" + ids + ")"; string[] tablesToCopy = new string[] { "editions", "exhibitors", "claims", "shortlist", "changes", "fair_products", "fair_supplier_roles", "fair_search_terms" }; target.Execute("BEGIN"); foreach (string table in tablesToCopy) { List<string> oldColumns = target.Query("PRAGMA old.table_info(" + Identifier(table) + ")").Select(row => row[1]).ToList(); if (oldColumns.Count == 0) continue; IEnumerable<string> newColumns = target.Query("PRAGMA main.table_info(" + Identifier(table) + ")").Select(row => row[1]); string columns = string.Join(",", oldColumns.Intersect(newColumns).Select(Identifier)); string marker = table == "editions" ? "id IN (" + editions + ")" : table == "exhibitors" ? "id IN (" + ids + ")" : "record_id IN (" + ids + ")"; target.Execute("INSERT INTO main." + Identifier(table) + "(" + columns + ") SELECT " + columns + " FROM old." + Identifier(table) + " WHERE " + marker); } target.Execute("COMMIT"); target.Execute("DETACH DATABASE old"); target.Execute("VACUUM INTO ?", output); } } finally { if (Directory.Exists(directory)) Directory.Delete(directory, true); } }
        /// <summary>
        /// One CSV row, with every field passed through CsvCell.
        /// </summary>
        private static void Record(StreamWriter csv, params string[] fields) { csv.WriteLine(string.Join(",", fields.Select(CsvCell).ToArray())); }
        /// <summary>
        /// Each call opens a new ZIP entry, so a name must not be reused within one archive.
        /// </summary>
        private static StreamWriter Csv(BusinessZip zip, string name) { return new StreamWriter(zip.Create(name), new UTF8Encoding(true)); }
        /// <summary>
        /// A BEGIN/COMMIT pair keeps all tables read from one snapshot. For example,
        /// "Business/approvals.sqlite3" yields "Business/approvals/&lt;table&gt;.csv". Table names
        /// outside [A-Za-z0-9_] throw. For EmployeeAccess databases only three tables are exported,
        /// and employee_profiles uses a fixed column list.
        /// </summary>
        private static void DatabaseCsv(BusinessZip zip, string path, string relative) { using (FairSqliteDb db = new FairSqliteDb(path, true)) { db.Execute("BEGIN"); string folder = relative.Substring(0, relative.LastIndexOf('.')); foreach (string table in db.Query("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name").Select(row => row[0])) { if (!Regex.IsMatch(table, "^[A-Za-z0-9_]+$")) throw new InvalidDataException("Unsupported database table name."); List<string> columns = db.Query("PRAGMA table_info(" + Identifier(table) + ")").Select(row => row[1]).ToList(); if (relative.StartsWith("EmployeeAccess/", StringComparison.OrdinalIgnoreCase)) { if (table == "employee_profiles") columns = new List<string>(new string[] { "id", "login", "display_name", "role", "active", "created_utc" }); else if (table != "employee_audit" && table != "employee_permissions") continue; } using (StreamWriter csv = Csv(zip, folder + "/" + table + ".csv")) { Record(csv, columns.ToArray()); db.Visit("SELECT " + string.Join(",", columns.Select(Identifier)) + " FROM " + Identifier(table), row => Record(csv, row)); } } db.Execute("COMMIT"); } }
        /// <summary>
        /// Flattens XML, or JSON through the framework's JSON-to-XML reader, into (file, path,
        /// value) rows. A path looks like "order[1]/line[2]": counts[depth] numbers same-named
        /// siblings under the current parent. Both lists are truncated back to the element's depth
        /// first. For a JSON element named "item", a non-null item attribute replaces the name.
        /// Attributes are recorded only for XML. Empty elements and JSON nulls produce an empty
        /// value. Text at depth d uses the first d path steps, which is its parent element's path.
        /// Depth over 100 throws.
        /// </summary>
        private static void StructuredCsv(StreamWriter csv, string file, string relative, bool json) { using (FileStream input = File.OpenRead(file)) using (XmlReader reader = json ? JsonReaderWriterFactory.CreateJsonReader(input, new XmlDictionaryReaderQuotas { MaxDepth = 100, MaxStringContentLength = 16000000, MaxNameTableCharCount = 200000, MaxBytesPerRead = 65536 }) : XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxFile })) { List<string> path = new List<string>(); List<Dictionary<string, int>> counts = new List<Dictionary<string, int>>(); counts.Add(new Dictionary<string, int>()); while (reader.Read()) { if (reader.NodeType == XmlNodeType.Element) { int depth = reader.Depth; if (depth > 100) throw new InvalidDataException("Nested business record exceeds the supported depth."); if (path.Count > depth) path.RemoveRange(depth, path.Count - depth); if (counts.Count > depth + 1) counts.RemoveRange(depth + 1, counts.Count - depth - 1); string name = json && reader.LocalName == "item" && reader.GetAttribute("item") != null ? reader.GetAttribute("item") : reader.Name; Dictionary<string, int> levelCounts = counts[depth]; int occurrence; levelCounts.TryGetValue(name, out occurrence); levelCounts[name] = ++occurrence; path.Add(name + "[" + occurrence.ToString(CultureInfo.InvariantCulture) + "]"); counts.Add(new Dictionary<string, int>()); if (!json && reader.HasAttributes) { while (reader.MoveToNextAttribute()) Record(csv, relative, string.Join("/", path) + "/@" + reader.Name, reader.Value); reader.MoveToElement(); } if (reader.IsEmptyElement || (json && reader.GetAttribute("type") == "null")) Record(csv, relative, string.Join("/", path), ""); } else if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA) Record(csv, relative, string.Join("/", path.Take(reader.Depth)), reader.Value); } } }
        /// <summary>
        /// files.csv lists every included path with its byte size. Each database becomes per-table
        /// CSVs, with the legacy fair first reduced by SnapshotShortlist. Per top-level folder,
        /// .json, .xml and .tsv files become "&lt;folder&gt;/records.csv", excluding shipment docs,
        /// company references and documents. TSV cells get paths like "row[3]/sku". Cells beyond
        /// the header are named by column index.
        /// </summary>
        private static void ExportWorkflow(BusinessZip zip, string root, string tempFolder) { Dictionary<string, string> inventory = Inventory(root); using (StreamWriter filesCsv = Csv(zip, "files.csv")) { Record(filesCsv, "workspace_file", "bytes"); foreach (string rel in inventory.Keys.OrderBy(x => x, Names)) Record(filesCsv, rel, new FileInfo(Path.Combine(root, rel)).Length.ToString(CultureInfo.InvariantCulture)); } foreach (string rel in inventory.Keys.Where(databases.Contains).OrderBy(x => x, Names)) { string source = Path.Combine(root, rel), temporary = null; try { if (Names.Equals(rel, LegacyFair)) { temporary = Path.Combine(tempFolder, Guid.NewGuid().ToString("N") + ".tmp"); SnapshotShortlist(source, temporary); source = temporary; } DatabaseCsv(zip, source, rel); } finally { if (temporary != null && File.Exists(temporary)) File.Delete(temporary); } } foreach (IGrouping<string, string> group in inventory.Keys.Where(x => x.Contains("/") && !databases.Contains(x)).GroupBy(x => x.Split('/')[0], Names)) { List<string> records = group.Where(x => new[] { ".json", ".xml", ".tsv" }.Contains(Path.GetExtension(x).ToLowerInvariant()) && !x.StartsWith("shipments/docs/", StringComparison.OrdinalIgnoreCase) && !x.StartsWith("CompanyProfile/references/", StringComparison.OrdinalIgnoreCase) && !x.StartsWith("documents/", StringComparison.OrdinalIgnoreCase)).ToList(); if (records.Count == 0) continue; using (StreamWriter csv = Csv(zip, group.Key + "/records.csv")) { Record(csv, "workspace_file", "field", "value"); foreach (string rel in records) { string file = Path.Combine(root, rel), extension = Path.GetExtension(rel).ToLowerInvariant(); if (extension == ".json" || extension == ".xml") StructuredCsv(csv, file, rel, extension == ".json"); else using (StreamReader reader = new StreamReader(file, Utf8, true)) { string[] header = (reader.ReadLine() ?? "").Split('\t'); long number = 0; string line; while ((line = reader.ReadLine()) != null) { number++; string[] values = line.Split('\t'); for (int c = 0; c < values.Length; c++) Record(csv, rel, "row[" + number + "]/" + (c < header.Length ? header[c] : c.ToString(CultureInfo.InvariantCulture)), values[c]); } } } } }
            // Only "key=value" lines are exported. Lines starting with "#", lacking "=", or
            // starting with "=" are skipped, and the value keeps everything after the first "=".
            string settings = Path.Combine(root, "settings.txt"); if (File.Exists(settings)) using (StreamWriter csv = Csv(zip, "company-settings.csv")) { Record(csv, "setting", "value"); foreach (string row in File.ReadLines(settings)) { int equals = row.IndexOf('='); if (equals > 0 && !row.StartsWith("#")) Record(csv, row.Substring(0, equals), row.Substring(equals + 1)); } }
        }
    }
}
