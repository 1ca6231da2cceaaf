/*
 * Checks a downloaded verified-replacement pack against its expected size and SHA-256, then
 * unpacks its gzip container into a randomly named staging folder under the root. It loads that
 * staged copy through VerifiedReplacementClaims before publishing anything. Publishing moves the
 * generation folder into the root, or hash-checks an existing one, then writes a delivery marker
 * named after the pack hash and swaps current.txt in through a temporary file. Current later
 * relies on that marker plus a successful load to report an up-to-date install. ShowUpdate opens
 * the download window restricted to this one pack name, and Guard is called between steps so
 * cancellation can stop work at each stage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ValroLor
{
    /// <summary>
    /// Installs kk-verified-replacements.pack into data\verified-replacements, the layout that
    /// VerifiedReplacementClaims.Load reads (current.txt naming a generation folder that holds
    /// manifest.json and claims.json). The pack is a gzip stream that starts with the header lines
    ///   KKVERIFIED 1 / generation\tNAME / file\tmanifest.json\tLEN\tSHA256 / file\tclaims.json\tLEN\tSHA256 / end
    /// and is followed by the two files' bytes in that order, as in the Hyundai container.
    /// </summary>
    internal static class VerifiedReplacementDelivery
    {
        internal const string PackName = "kk-verified-replacements.pack";
        /// <summary>
        /// A generation name is 1 to 81 characters: it starts with a letter or digit and continues
        /// with letters, digits, underscores or hyphens, and \z also rejects a trailing newline. So
        /// "g-7" passes while "../x" fails, which keeps any combined path one level below its
        /// folder.
        /// </summary>
        private const string GenerationPattern = @"\A[A-Za-z0-9][A-Za-z0-9_-]{0,80}\z";
        private static readonly string[] Names = { "manifest.json", "claims.json" };
        private static readonly long[] Limits = { VerifiedReplacementClaims.MaximumManifestBytes, VerifiedReplacementClaims.MaximumClaimsBytes };

        /// <summary>
        /// One parsed "file" header line, holding the fixed name, the declared byte count and the
        /// expected SHA-256 hex text.
        /// </summary>
        private sealed class Entry
        {
            internal string Name;
            internal long Bytes;
            internal string Hash;
        }

        internal static string Title
        {
            get { return ReadabilityText.P("Update verified replacements…", "Mettre à jour les remplacements vérifiés…", "Actualizar los repuestos verificados…", "Geprüfte Ersatzteile aktualisieren…", "更新已核实替换件…"); }
        }

        /// <summary>
        /// Runs VerifiedReplacementClaims.Guard first and then the optional callback; a null
        /// callback never cancels, and a true result throws CatalogueFailure "CANCELLED".
        /// </summary>
        private static void Guard(Func<bool> cancelled)
        {
            VerifiedReplacementClaims.Guard();
            if (cancelled != null && cancelled()) throw new CatalogueFailure("CANCELLED");
        }

        /// <summary>
        /// Streams the file in 64 KiB blocks and checks cancellation before each block, so hashing
        /// a large file can be abandoned partway.
        /// </summary>
        private static string Hash(string file, Func<bool> cancelled)
        {
            Guard(cancelled);
            CatalogueCacheSources.OrdinaryPath(file);
            using (FileStream input = File.OpenRead(file))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] buffer = new byte[65536];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    Guard(cancelled);
                    sha.TransformBlock(buffer, 0, read, null, 0);
                }
                // Finishing with an empty final block is what makes sha.Hash available, even
                // though every byte already went through TransformBlock.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return CatalogueDownload.Hex(sha.Hash);
            }
        }

        /// <summary>
        /// True when current.txt names a generation that was delivered from exactly this pack (by
        /// its SHA-256) and that still loads as a valid claims pack.
        /// </summary>
        internal static bool Current(string dir, CataloguePack pack, Func<bool> paid)
        {
            // The paid callback is passed to Guard, so it acts as the cancellation test here.
            Guard(paid);
            string current = Path.Combine(dir, "current.txt");
            CatalogueCacheSources.OrdinaryPath(current);
            // A current.txt larger than 256 bytes is treated as not installed and is never read.
            if (!File.Exists(current) || new FileInfo(current).Length > 256) return false;
            string generation = File.ReadAllText(current, Encoding.UTF8).Trim();
            // The name is checked again before it is used in a path, because current.txt is read
            // from disk.
            if (!Regex.IsMatch(generation, GenerationPattern)) return false;
            // A marker exists for each pack hash delivered into the generation, so a different
            // pack that carries the same generation name does not count as current.
            string ok = Path.Combine(dir, generation, "delivery-" + pack.Sha256 + ".ok");
            CatalogueCacheSources.OrdinaryPath(ok);
            if (!File.Exists(ok)) return false;
            // Even with the marker, the claims must load with no unavailable reason and report the
            // same generation.
            using (VerifiedReplacementClaims claims = VerifiedReplacementClaims.LoadOptional(dir))
                return claims.UnavailableReason == "" && claims.Generation == generation;
        }

        /// <summary>
        /// Reads the header straight from the decompressed stream and returns the two entries in
        /// file order; the generation comes back through the out parameter.
        /// </summary>
        private static List<Entry> Header(Stream input, out string generation)
        {
            var lines = new List<string>();
            var current = new StringBuilder();
            int bytes = 0;
            while (true)
            {
                // Read byte by byte so the first file starts at the very next byte after "end".
                int b = input.ReadByte();
                // The count includes newlines, so reaching end-of-stream before "end", or a header
                // longer than 4096 bytes, both fail.
                if (b < 0 || ++bytes > 4096) throw new InvalidDataException("Invalid verified replacement header.");
                if (b == '\n')
                {
                    string line = current.ToString();
                    current.Length = 0;
                    lines.Add(line);
                    if (line == "end") break;
                    continue;
                }
                // Only tab and printable ASCII are allowed, so a carriage return makes a CRLF
                // header fail.
                if (b != '\t' && (b < 32 || b > 126)) throw new InvalidDataException("Invalid verified replacement header.");
                current.Append((char)b);
            }
            // The loop stops at the first "end" line, so a count of 5 means "end" is exactly the
            // fifth line.
            if (lines.Count != 5 || lines[0] != "KKVERIFIED 1" || !lines[1].StartsWith("generation\t", StringComparison.Ordinal))
                throw new InvalidDataException("Invalid verified replacement container.");
            // "generation\t" is 11 characters long, so "generation\tg7" yields "g7".
            generation = lines[1].Substring(11);
            if (!Regex.IsMatch(generation, GenerationPattern)) throw new InvalidDataException("Invalid verified replacement generation.");
            var entries = new List<Entry>();
            for (int i = 2; i < 4; i++)
            {
                string[] fields = lines[i].Split('\t');
                long length;
                // NumberStyles.None accepts digits only, with no sign, spaces or separators; the
                // length must run from 1 up to the file's limit, and the hash must pass LowerHex
                // at 64 characters.
                if (fields.Length != 4 || fields[0] != "file" || fields[1] != Names[i - 2]
                    || !long.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out length)
                    || length < 1 || length > Limits[i - 2] || !CatalogueDownload.LowerHex(fields[3], 64))
                    throw new InvalidDataException("Invalid verified replacement file.");
                entries.Add(new Entry { Name = Names[i - 2], Bytes = length, Hash = fields[3] });
            }
            return entries;
        }

        /// <summary>
        /// Removes only the known file names and then the empty folders; anything unexpected makes
        /// the delete fail, and that failure is ignored.
        /// </summary>
        private static void CleanStage(string stage, string generation)
        {
            // Directory.Delete is non-recursive, so a leftover unknown file throws an IOException,
            // which is swallowed and leaves the stage in place.
            try
            {
                CatalogueCacheSources.OrdinaryPath(stage);
                // The generation is null when the header failed before it was parsed; in that case
                // only current.txt and the stage folder itself are handled.
                string build = generation != null && Regex.IsMatch(generation, GenerationPattern) ? Path.Combine(stage, generation) : null;
                if (build != null && Directory.Exists(build))
                {
                    foreach (string name in Names) { string item = Path.Combine(build, name); if (File.Exists(item)) File.Delete(item); }
                    Directory.Delete(build, false);
                }
                string current = Path.Combine(stage, "current.txt");
                if (File.Exists(current)) File.Delete(current);
                if (Directory.Exists(stage)) Directory.Delete(stage, false);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Verifies the downloaded pack, unpacks it into a private staging folder, proves that
        /// VerifiedReplacementClaims loads it, and only then moves it into root and points
        /// current.txt at it. The previous generation stays current until that last step.
        /// </summary>
        internal static string InstallChecked(string root, string pack, long bytes, string sha256, Func<bool> cancelled)
        {
            Guard(cancelled);
            // The descriptor allows 1 byte up to 25 MiB (26,214,400 bytes) and requires a
            // 64-character hex hash.
            if (bytes < 1 || bytes > 25L * 1024 * 1024 || !CatalogueDownload.LowerHex(sha256, 64))
                throw new InvalidDataException("Invalid download descriptor.");
            root = Path.GetFullPath(root);
            CatalogueCacheSources.OrdinaryPath(root);
            CatalogueCacheSources.OrdinaryPath(pack);
            // Checking the length first avoids hashing a file whose size is already wrong.
            if (!File.Exists(pack) || new FileInfo(pack).Length != bytes || Hash(pack, cancelled) != sha256)
                throw new InvalidDataException("Download checksum mismatch.");
            Directory.CreateDirectory(root);
            // The stage sits under the root so the later Directory.Move stays on one volume; its
            // dot prefix can never match GenerationPattern.
            string stage = Path.Combine(root, ".install-" + Guid.NewGuid().ToString("N"));
            string generation = null, temporary = null;
            try
            {
                Directory.CreateDirectory(stage);
                List<Entry> entries;
                using (FileStream file = File.OpenRead(pack))
                using (GZipStream gzip = new GZipStream(file, CompressionMode.Decompress))
                {
                    entries = Header(gzip, out generation);
                    string build = Path.Combine(stage, generation);
                    Directory.CreateDirectory(build);
                    byte[] buffer = new byte[65536];
                    foreach (Entry entry in entries)
                    {
                        Guard(cancelled);
                        // CreateNew throws if the file already exists instead of overwriting it.
                        using (FileStream output = new FileStream(Path.Combine(build, entry.Name), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        using (SHA256 sha = SHA256.Create())
                        {
                            long remaining = entry.Bytes;
                            while (remaining > 0)
                            {
                                Guard(cancelled);
                                // A read never asks for more than remains, so each file ends
                                // exactly at its declared length. For 100,000 bytes, the first
                                // read asks for 65,536 and the next for 34,464.
                                int read = gzip.Read(buffer, 0, (int)Math.Min(remaining, buffer.Length));
                                if (read == 0) throw new InvalidDataException("Truncated verified replacement pack.");
                                output.Write(buffer, 0, read);
                                sha.TransformBlock(buffer, 0, read, null, 0);
                                remaining -= read;
                            }
                            sha.TransformFinalBlock(new byte[0], 0, 0);
                            if (CatalogueDownload.Hex(sha.Hash) != entry.Hash) throw new InvalidDataException("Verified replacement file checksum mismatch.");
                            // Flushing to disk before validation and the move keeps unwritten data
                            // from being published.
                            output.Flush(true);
                        }
                    }
                    // Any byte after the second file makes the whole pack invalid.
                    if (gzip.ReadByte() != -1) throw new InvalidDataException("Unexpected verified replacement content.");
                }
                // The staged copy is opened exactly as an installed root would be; Load throws on
                // any manifest, hash or claim problem.
                File.WriteAllText(Path.Combine(stage, "current.txt"), generation + "\n", new UTF8Encoding(false));
                Guard(cancelled);
                // Load reads the staged current.txt just written, and the generation it reports
                // must equal the header's.
                using (VerifiedReplacementClaims loaded = VerifiedReplacementClaims.Load(stage))
                    if (loaded.Generation != generation) throw new InvalidDataException("The verified replacement pack failed validation.");
                Guard(cancelled);
                string target = Path.Combine(root, generation);
                CatalogueCacheSources.OrdinaryPath(target);
                // A generation folder never changes: an existing one must hold the same files.
                if (Directory.Exists(target))
                {
                    // Each existing file is compared by length first and only then by a full hash.
                    foreach (Entry entry in entries)
                    {
                        string candidate = Path.Combine(target, entry.Name);
                        if (!File.Exists(candidate) || new FileInfo(candidate).Length != entry.Bytes || Hash(candidate, cancelled) != entry.Hash)
                            throw new InvalidDataException("Conflicting verified replacement generation.");
                    }
                }
                else Directory.Move(Path.Combine(stage, generation), target);
                // The empty marker records that this exact pack was delivered into the generation;
                // an existing marker is kept.
                string marker = Path.Combine(target, "delivery-" + sha256 + ".ok");
                CatalogueCacheSources.OrdinaryPath(marker);
                if (!File.Exists(marker))
                    using (FileStream ok = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                        ok.Flush(true);
                string currentFile = Path.Combine(root, "current.txt");
                CatalogueCacheSources.OrdinaryPath(currentFile);
                // current.txt is written to a temporary file in the same folder and then replaced
                // or moved into place, so it is swapped whole rather than rewritten in place.
                temporary = Path.Combine(root, ".current-" + Guid.NewGuid().ToString("N"));
                byte[] payload = Encoding.UTF8.GetBytes(generation + "\n");
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(payload, 0, payload.Length);
                    output.Flush(true);
                }
                Guard(cancelled);
                // File.Replace is called with no backup file.
                if (File.Exists(currentFile)) File.Replace(temporary, currentFile, null);
                else File.Move(temporary, currentFile);
                // Clearing the temporary path marks success, so the finally block skips the
                // temporary-file cleanup.
                temporary = null;
                return generation;
            }
            finally
            {
                // Runs on success and failure alike. After a move the stage keeps only its
                // current.txt; after an existing target matched, the staged copies are also
                // removed.
                if (temporary != null && File.Exists(temporary)) File.Delete(temporary);
                CleanStage(stage, generation);
            }
        }

        /// <summary>
        /// Options menu: checks the licence's catalogue offer for this one pack and installs it
        /// through the usual download window. Trial and access checks run in the downloader.
        /// </summary>
        internal static void ShowUpdate(MainForm owner)
        {
            try
            {
                // No cancellation callback is passed here, so only the claims guard can stop this
                // step.
                Guard(null);
                string key = LicenseGate.CatalogueCredential;
                // With an empty credential, the denied text is shown and no download window opens.
                if (key.Length == 0)
                {
                    Quiet.Box(owner, CatalogueDownload.FailureText("DENIED", null), Title.TrimEnd('…'), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // When the device id cannot be read, an empty id is passed on.
                string device; try { device = LicenseDeviceIdentity.Id; } catch (InvalidOperationException) { device = ""; }
                // The filter accepts only PackName, and only while the plan grants that pack's
                // feature.
                var downloader = new CatalogueDownloader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"), key, device, LicenseDeviceIdentity.Name,
                    delegate(string name) { return name == PackName && PlanAccess.Has(CatalogueDownload.FeatureOf(name)); }) { SyncEntitled = true };
                using (var window = new CatalogueDownloadForm(downloader, true))
                {
                    LicenseGate.Watch(window);
                    window.ShowDialog(owner);
                }
                // The reopen notice is shown only when the downloader reports at least one
                // installed item.
                if (downloader.InstalledCount > 0)
                    Quiet.Box(owner, CatalogueTransfers.Reopen, Title.TrimEnd('…'), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (UnauthorizedAccessException error)
            {
                // Access errors raised anywhere above are shown as a message, with the ellipsis
                // trimmed from the caption.
                Quiet.Box(owner, error.Message, Title.TrimEnd('…'), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
