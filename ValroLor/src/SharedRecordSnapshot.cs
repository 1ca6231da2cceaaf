/*
 * Writes and reads encrypted .kkshare files that carry a read-only copy of one module's records
 * (stock, sales, purchases or shipments) to other devices of the same organization. Publish checks
 * plan and employee permissions, captures rows from the store, encodes them, then seals them under
 * a key derived from a share code. It writes the result through a temporary file while holding a
 * lock file. Open reverses this: it unseals with the same code, checks that the organization hash
 * matches, and rejects a file that is older than, or differs at the same generation from, the
 * previously opened snapshot. The scope number indexes both Fields and Modules, so their order
 * must stay aligned with SharedRecordScope.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ValroLor
{
    internal sealed class SharedRecordSnapshot
    {
        /// <summary>
        /// Company is free text. Workspace and ShareId must parse as GUIDs. Subscription and
        /// Publisher are 64-character SHA-256 hex digests from Organization and Device. Decode
        /// enforces all of these.
        /// </summary>
        internal string Company;
        internal string Workspace;
        internal string Subscription;
        internal string Publisher;
        internal string ShareId;
        internal string Fingerprint;
        internal SharedRecordScope Scope;
        internal long Generation;
        internal DateTime PublishedUtc;
        internal bool Managed;
        /// <summary>
        /// Each row holds exactly one string per column in Fields[(int)Scope]; Encode throws on any
        /// other length.
        /// </summary>
        internal readonly List<string[]> Rows = new List<string[]>();
        /// <summary>
        /// Column names per scope number. For purchases and shipments, Capture looks each name up
        /// in the source section header to pick columns.
        /// </summary>
        internal static readonly string[][] Fields = new[] {
            new[] { "number", "brand", "name", "on_hand" },
            new[] { "no", "type", "date", "status", "currency" },
            new[] { "workspace_record", "Date", "Status", "Supplier", "Currency" },
            new[] { "workspace_record", "Name", "Status", "OriginPlace", "DestPlace" }
        };
        /// <summary>
        /// MaxRows caps the row count. MaxBytes is 16 MiB and caps both the encoded payload and the
        /// sealed file.
        /// </summary>
        const int MaxRows = 50000;
        const int MaxBytes = 16777216;
        /// <summary>
        /// Indexed by scope number to build permission names; for example, scope 1 needs "sales" in
        /// the plan and "sales.read" for the employee.
        /// </summary>
        static readonly string[] Modules = new[] { "stock", "sales", "purchasing", "shipments" };
        /// <summary>
        /// Written as the first bytes of every sealed file and checked again in Unseal after the
        /// MAC.
        /// </summary>
        static readonly byte[] Header = Encoding.ASCII.GetBytes("KK-SHARED-RECORDS-1\n");
        /// <summary>
        /// No byte-order mark is written, and decoding throws on invalid UTF-8 instead of
        /// substituting characters.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Sharing requires an active lease on protocol 3 or later, more than one device, a
        /// professional or business plan, an organization id and a valid device id.
        /// </summary>
        internal static bool PlanAllowed()
        {
            var lease = PlanAccess.Current;
            return PlanAccess.IsActive && lease != null && lease.Protocol >= 3 && lease.MaxDevices > 1
                && (lease.Plan == "professional" || lease.Plan == "business")
                && !String.IsNullOrWhiteSpace(lease.OrganizationId)
                && PlanAccess.ValidDeviceId(lease.DeviceId);
        }
        /// <summary>
        /// Publishing also needs settings.manage and data.export on top of the read permissions. A
        /// scope number outside Modules returns false instead of throwing.
        /// </summary>
        internal static bool Allowed(SharedRecordScope scope, bool publish)
        {
            int module = (int)scope;
            return module >= 0 && module < Modules.Length && PlanAllowed()
                && PlanAccess.Has(Modules[module])
                && EmployeeAccess.Has("data.read") && EmployeeAccess.Has(Modules[module] + ".read")
                && (!publish || EmployeeAccess.Has("settings.manage") && EmployeeAccess.Has("data.export"));
        }
        static void Require(SharedRecordScope scope, bool publish)
        {
            if (!Allowed(scope, publish)) throw new UnauthorizedAccessException(SharedRecordText.Access);
        }
        /// <summary>
        /// The digest is returned as uppercase hex without dashes, always 64 characters for
        /// SHA-256, which is the length Decode demands for Subscription and Publisher.
        /// </summary>
        static string Digest(byte[] bytes)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }
        /// <summary>
        /// Hashes the organization id behind a fixed label, so the file carries no raw id. With no
        /// lease it returns "", which can never equal a 64-character Subscription.
        /// </summary>
        static string Organization()
        {
            var lease = PlanAccess.Current;
            return lease == null ? "" : Digest(Utf8.GetBytes(
                "KK shared records organization 1/" + lease.OrganizationId));
        }
        static string Device()
        {
            var lease = PlanAccess.Current;
            if (lease == null) return "";
            string deviceId = lease.DeviceId;
            return Digest(Utf8.GetBytes("KK shared records publisher 1/" + deviceId));
        }
        static byte[] Random(int size)
        {
            var bytes = new byte[size];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return bytes;
        }
        /// <summary>
        /// Thirty-two random bytes encode to 44 Base64 characters ending in one "=". Trimming that
        /// gives 43 characters, and Key requires exactly that length. "+" and "/" become "-" and
        /// "_".
        /// </summary>
        internal static string NewCode()
        {
            return Convert.ToBase64String(Random(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        /// <summary>
        /// Undoes NewCode's alphabet change and adds back the "=" to recover the 32 code bytes. It
        /// then derives a separate key per usage label, so "encryption" and "authentication" never
        /// share a key. The decoded code bytes are cleared afterward.
        /// </summary>
        static byte[] Key(string code, string usage)
        {
            string trimmed = (code ?? "").Trim();
            if (trimmed.Length != 43 || trimmed.Any(c =>
                !((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_')))
                throw new InvalidDataException(SharedRecordText.Invalid);
            byte[] source = Convert.FromBase64String(trimmed.Replace('-', '+').Replace('_', '/') + "=");
            try
            {
                using (var kdf = new HMACSHA256(source))
                    return kdf.ComputeHash(Utf8.GetBytes("KK Shared Records v1/" + usage));
            }
            finally { Array.Clear(source, 0, source.Length); }
        }
        /// <summary>
        /// Strings use a two-byte length prefix. The 16384-byte cap keeps them well within a
        /// ushort, and ReadText applies the same cap.
        /// </summary>
        static void WriteText(BinaryWriter writer, string value)
        {
            var bytes = Utf8.GetBytes(value ?? "");
            if (bytes.Length > 16384) throw new InvalidDataException(SharedRecordText.TooLarge);
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }
        static string ReadText(BinaryReader reader)
        {
            int length = reader.ReadUInt16();
            if (length > 16384) throw new InvalidDataException(SharedRecordText.Invalid);
            var bytes = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes at end of stream instead of throwing, so a truncated
            // payload is caught here.
            if (bytes.Length != length) throw new EndOfStreamException();
            return Utf8.GetString(bytes);
        }
        /// <summary>
        /// The field order written here is the exact order Decode reads back: five strings, scope
        /// byte, managed flag, generation, publish ticks, row count, then rows.
        /// </summary>
        byte[] Encode()
        {
            if (Rows.Count > MaxRows) throw new InvalidDataException(SharedRecordText.TooLarge);
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Utf8))
            {
                foreach (var value in new[] { Company, Workspace, Subscription, Publisher, ShareId }) WriteText(writer, value);
                writer.Write((byte)Scope);
                writer.Write(Managed);
                writer.Write(Generation);
                writer.Write(PublishedUtc.Ticks);
                writer.Write(Rows.Count);
                foreach (var row in Rows)
                {
                    if (row.Length != Fields[(int)Scope].Length) throw new InvalidDataException();
                    foreach (string value in row) WriteText(writer, value);
                    // Checked after each row, below MaxBytes, to leave room for the header, IV,
                    // padding and 32-byte tag. The sealed file then stays under the limit that
                    // Unseal enforces.
                    if (stream.Length > MaxBytes - 128) throw new InvalidDataException(SharedRecordText.TooLarge);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }
        /// <summary>
        /// Only runs on plaintext whose MAC has already been verified. It still validates every
        /// field so that out-of-range scopes or counts cannot drive the row loop.
        /// </summary>
        static SharedRecordSnapshot Decode(byte[] content)
        {
            using (var stream = new MemoryStream(content, false))
            using (var reader = new BinaryReader(stream, Utf8))
            {
                var snapshot = new SharedRecordSnapshot {
                    Company = ReadText(reader),
                    Workspace = ReadText(reader),
                    Subscription = ReadText(reader),
                    Publisher = ReadText(reader),
                    ShareId = ReadText(reader),
                    Scope = (SharedRecordScope)reader.ReadByte(),
                    Managed = reader.ReadBoolean(),
                    Generation = reader.ReadInt64(),
                    PublishedUtc = new DateTime(reader.ReadInt64(), DateTimeKind.Utc)
                };
                int count = reader.ReadInt32();
                Guid guid;
                // Workspace must be a hyphenated GUID ("D") and ShareId a 32-digit GUID without
                // hyphens ("N"), matching how Publish creates them.
                if ((int)snapshot.Scope >= Fields.Length || snapshot.Generation < 1 || count < 0 || count > MaxRows
                    || !Guid.TryParseExact(snapshot.Workspace, "D", out guid)
                    || !Guid.TryParseExact(snapshot.ShareId, "N", out guid)
                    || snapshot.Company.Trim().Length == 0 || snapshot.Subscription.Length != 64 || snapshot.Publisher.Length != 64)
                    throw new InvalidDataException(SharedRecordText.Invalid);
                for (int r = 0; r < count; r++)
                {
                    var values = new string[Fields[(int)snapshot.Scope].Length];
                    for (int field = 0; field < values.Length; field++) values[field] = ReadText(reader);
                    snapshot.Rows.Add(values);
                }
                // Trailing bytes after the last row make the payload invalid, even though every
                // row read succeeded.
                if (stream.Position != stream.Length) throw new InvalidDataException(SharedRecordText.Invalid);
                return snapshot;
            }
        }
        /// <summary>
        /// The sealed layout is header, random 16-byte IV, AES ciphertext, then an HMAC-SHA256 tag
        /// over everything before it. A fresh IV is generated on every seal. The plaintext buffer
        /// is cleared whether or not sealing succeeds.
        /// </summary>
        byte[] Seal(string code)
        {
            var plain = Encode();
            try
            {
                using (var aes = Aes.Create())
                using (var output = new MemoryStream())
                {
                    aes.Key = Key(code, "encryption");
                    aes.GenerateIV();
                    output.Write(Header, 0, Header.Length);
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var enc = aes.CreateEncryptor())
                    {
                        byte[] encrypted = enc.TransformFinalBlock(plain, 0, plain.Length);
                        output.Write(encrypted, 0, encrypted.Length);
                    }
                    using (var mac = new HMACSHA256(Key(code, "authentication")))
                    {
                        // GetBuffer avoids a copy, but its array can be longer than the data, so
                        // only the first Length bytes are hashed.
                        byte[] tag = mac.ComputeHash(output.GetBuffer(), 0, (int)output.Length);
                        output.Write(tag, 0, tag.Length);
                    }
                    return output.ToArray();
                }
            }
            finally { Array.Clear(plain, 0, plain.Length); }
        }
        /// <summary>
        /// A file shorter than the header plus 64 bytes cannot hold a 16-byte IV, one 16-byte
        /// cipher block and a 32-byte tag, so it is rejected before reading.
        /// </summary>
        static SharedRecordSnapshot Unseal(string path, string code)
        {
            byte[] all;
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            {
                if (file.Length < Header.Length + 64 || file.Length > MaxBytes)
                    throw new InvalidDataException(SharedRecordText.Invalid);
                using (var reader = new BinaryReader(file))
                {
                    int read = checked((int)file.Length);
                    all = reader.ReadBytes(read);
                    if (all.Length != read) throw new EndOfStreamException();
                }
            }
            // The last 32 bytes are the tag. The MAC is recomputed over the rest, and the bytes
            // are compared by OR-ing their XOR differences so every byte is examined. Decryption
            // happens only after the tag and header match.
            int bodyLength = all.Length - 32;
            using (var mac = new HMACSHA256(Key(code, "authentication")))
            {
                byte[] expected = mac.ComputeHash(all, 0, bodyLength);
                int difference = 0;
                for (int i = 0; i < 32; i++) difference |= expected[i] ^ all[bodyLength + i];
                if (difference != 0 || !all.Take(Header.Length).SequenceEqual(Header))
                    throw new InvalidDataException(SharedRecordText.Invalid);
            }
            using (var aes = Aes.Create())
            {
                aes.Key = Key(code, "encryption");
                aes.IV = all.Skip(Header.Length).Take(16).ToArray();
                byte[] plain;
                using (var dec = aes.CreateDecryptor())
                    plain = dec.TransformFinalBlock(all, Header.Length + 16, bodyLength - Header.Length - 16);
                try
                {
                    var snapshot = Decode(plain);
                    // The fingerprint is the SHA-256 of the whole file, the same value Publish
                    // computes from the bytes it writes.
                    snapshot.Fingerprint = Digest(all);
                    return snapshot;
                }
                finally { Array.Clear(plain, 0, plain.Length); }
            }
        }
        internal bool CanRead()
        {
            // The file's Subscription must equal this device's organization hash. Snapshots
            // published with employee access on also require it on here, with a signed-in
            // employee.
            return Allowed(Scope, false) && Organization() == Subscription
                && (!Managed || EmployeeAccess.Enabled && EmployeeAccess.Current != null);
        }
        /// <summary>
        /// When a previous snapshot is given, the new file must keep its share, workspace,
        /// publisher and scope. For example, with previous generation 5, generation 4 is rejected,
        /// generation 5 is rejected unless the fingerprint matches, and generation 6 is accepted.
        /// </summary>
        internal static SharedRecordSnapshot Open(string path, string code, SharedRecordSnapshot previous)
        {
            if (!PlanAllowed()) throw new UnauthorizedAccessException(SharedRecordText.Access);
            string full = FilePath(path);
            if (!Present(full)) throw new FileNotFoundException(SharedRecordText.Invalid, full);
            var snapshot = Unseal(full, code);
            if (!snapshot.CanRead()) throw new UnauthorizedAccessException(SharedRecordText.Access);
            if (previous != null && (snapshot.ShareId != previous.ShareId || snapshot.Workspace != previous.Workspace
                || snapshot.Publisher != previous.Publisher || snapshot.Scope != previous.Scope
                || snapshot.Generation < previous.Generation
                || (snapshot.Generation == previous.Generation && snapshot.Fingerprint != previous.Fingerprint)))
                throw new InvalidDataException(SharedRecordText.Changed);
            return snapshot;
        }
        /// <summary>
        /// Only the .kkshare extension is allowed. Every ancestor directory up to the root is
        /// checked, and the path is refused if any of them is a reparse point.
        /// </summary>
        static string FilePath(string path)
        {
            string full = Path.GetFullPath(path);
            if (!String.Equals(Path.GetExtension(full), ".kkshare", StringComparison.OrdinalIgnoreCase))
                throw new IOException(SharedRecordText.Invalid);
            var directory = new DirectoryInfo(Path.GetDirectoryName(full));
            while (directory != null)
            {
                if ((File.GetAttributes(directory.FullName) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException(SharedRecordText.Invalid);
                directory = directory.Parent;
            }
            return full;
        }
        /// <summary>
        /// Only FileNotFoundException counts as absent. A directory or reparse point at the path
        /// throws, and other errors propagate.
        /// </summary>
        static bool Present(string path)
        {
            try
            {
                var attributes = File.GetAttributes(path);
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                    throw new IOException(SharedRecordText.Invalid);
                return true;
            }
            catch (FileNotFoundException) { return false; }
        }
        internal static SharedRecordSnapshot Publish(ImsStore ims, SharedRecordScope scope,
            string path, string code, DateTime utc, bool update)
        {
            Require(scope, true);
            if (ims == null || !ims.Loaded || ims.ReadOnly) throw new UnauthorizedAccessException(SharedRecordText.Access);
            LocalRecordsReader.CheckPath(ims.Folder);
            string company;
            if (!ims.Settings.TryGetValue("company", out company) || String.IsNullOrWhiteSpace(company))
                throw new InvalidOperationException(SharedRecordText.CompanyNeeded);
            string normal = FilePath(path), folder = Path.GetFullPath(ims.Folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The target must lie outside the store folder; the trailing separator keeps a sibling
            // folder with a longer name from matching.
            if (normal.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) throw new IOException(SharedRecordText.Outside);
            string lockPath = normal + ".publish-lock";
            // Called only for its check, so a lock path that is a directory or reparse point
            // throws before it is opened.
            Present(lockPath);
            // FileShare.None makes a second publisher on the same target fail to open the lock
            // until this one finishes.
            using (var gate = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                bool existed = Present(normal);
                // update must match reality: creating over an existing file, or updating a missing
                // one, is refused.
                if (existed != update) throw new InvalidDataException(SharedRecordText.Changed);
                // Updating needs the same code that sealed the existing file; otherwise Unseal
                // fails the MAC check.
                SharedRecordSnapshot previous = existed ? Unseal(normal, code) : null;
                string workspace = InventoryBarcode.WorkspaceId(ims), organization = Organization(), device = Device();
                if (previous != null && (previous.Workspace != workspace || previous.Subscription != organization
                    || previous.Publisher != device || previous.Scope != scope))
                    throw new InvalidDataException(SharedRecordText.Changed);
                // An update keeps the ShareId and raises the generation by one, with overflow
                // checked. A new file starts at generation 1 with a fresh id.
                var snapshot = new SharedRecordSnapshot {
                    Company = company.Trim(), Workspace = workspace, Subscription = organization, Publisher = device,
                    ShareId = existed ? previous.ShareId : Guid.NewGuid().ToString("N"), Scope = scope,
                    Managed = EmployeeAccess.Enabled, Generation = existed ? checked(previous.Generation + 1) : 1,
                    PublishedUtc = utc.ToUniversalTime()
                };
                snapshot.Capture(ims);
                byte[] bytes = snapshot.Seal(code);
                // The temporary name sits beside the target and is unique. CreateNew refuses to
                // reuse an existing file, and Flush(true) pushes the bytes to disk before the
                // swap.
                string temporary = normal + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        output.Write(bytes, 0, bytes.Length);
                        output.Flush(true);
                    }
                    // Permissions, lease identity and store state are checked again after the slow
                    // capture and write, just before the target is replaced.
                    Require(scope, true);
                    if (Organization() != organization || Device() != device || ims.ReadOnly || !ims.Loaded)
                        throw new UnauthorizedAccessException(SharedRecordText.Access);
                    if (existed) File.Replace(temporary, normal, null);
                    else File.Move(temporary, normal);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
                snapshot.Fingerprint = Digest(bytes);
                return snapshot;
            }
        }
        /// <summary>
        /// Row order is fixed for each scope. Stock rows are unarchived items sorted by number,
        /// then id. Sales rows are documents by date string, newest first, then by number. Other
        /// scopes read a section and keep only the named columns.
        /// </summary>
        void Capture(ImsStore ims)
        {
            if ((int)Scope == 0)
            {
                foreach (var item in ims.Items.Values.Where(x => !ims.IsItemArchived(x.Id)).OrderBy(x => x.Number, StringComparer.Ordinal).ThenBy(x => x.Id))
                    AddRow(new[] { item.Number, item.Brand, item.Name, item.Qty.ToString("0.############################", CultureInfo.InvariantCulture) });
            }
            else if (Scope == SharedRecordScope.Sales)
                foreach (var doc in ims.Docs.OrderByDescending(x => x.Date, StringComparer.Ordinal).ThenBy(x => x.No, StringComparer.Ordinal))
                    AddRow(new[] { doc.No, doc.Type, doc.Date, doc.Status, doc.Currency });
            else
            {
                var reader = LocalRecordsReader.ForCurrentEmployee(ims);
                var section = reader.Sections.Single(x => x.FileName == (Scope == SharedRecordScope.Purchases ? "purchase-orders" : "shipments"));
                string[] header = section.Header.Split('\t');
                int[] columns = Fields[(int)Scope].Select(x => Array.IndexOf(header, x)).ToArray();
                var files = section.Xml.CurrentFiles(ims.Folder);
                foreach (string[] row in reader.Rows(section, "", false))
                    AddRow(columns.Select(i => row[i]).ToArray());
                // The file list is taken before and after reading. Any difference means the source
                // changed mid-read and the capture is abandoned.
                if (!files.SequenceEqual(section.Xml.CurrentFiles(ims.Folder)))
                    throw new IOException(SharedRecordText.SourceChanged);
            }
        }
        /// <summary>
        /// Enforces MaxRows while capturing, so an oversized source fails before Encode runs.
        /// </summary>
        void AddRow(string[] row)
        {
            if (Rows.Count >= MaxRows) throw new InvalidDataException(SharedRecordText.TooLarge);
            Rows.Add(row);
        }
    }
}
