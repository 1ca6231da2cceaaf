/*
 * Installs a Hyundai catalogue from a downloaded pack file and provides the dialog that fetches
 * it. InstallChecked checks the pack's size and SHA-256 and decompresses it as gzip. It reads a
 * fixed text header through Header, then extracts the two listed files into a private staging
 * folder while hashing them. It test-loads the staged catalogue, moves the generation folder under
 * the root and finally swaps root's current.txt to name it. NoLinks runs on each path before it is
 * touched, and Guard runs between steps so HyundaiCatalog.Guard or the caller's callback can stop
 * the work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ValroLor
{
    internal static class HyundaiDelivery
    {
        /// <summary>
        /// File name the offer is requested under and the pack is stored as inside the downloader's
        /// data folder.
        /// </summary>
        internal const string PackName = "kk-hyundai.pack";
        /// <summary>
        /// A 4 GiB (2^32 bytes) cap, applied to each listed file and to their sum.
        /// </summary>
        private const long MaxUnpackedBytes = 4294967296;
        /// <summary>
        /// Header requires the two file lines in exactly this order, and CleanStage deletes only
        /// these names.
        /// </summary>
        private static readonly string[] Names = new string[] {
            "manifest.json", "hyundai.sqlite"
        };

        /// <summary>
        /// One file line of the header: the target name, the exact uncompressed length and the
        /// 64-character hex SHA-256 the extracted bytes must match.
        /// </summary>
        private sealed class Entry
        {
            internal string Name;
            internal long Bytes;
            internal string Hash;
        }

        /// <summary>
        /// HyundaiCatalog.Guard runs first; a null callback means no cancellation, and a callback
        /// returning true aborts with CatalogueFailure code CANCELLED.
        /// </summary>
        private static void Guard(Func<bool> cancelled)
        {
            HyundaiCatalog.Guard();
            if (cancelled != null && cancelled()) throw new CatalogueFailure("CANCELLED");
        }

        /// <summary>
        /// Walks from the full path up through every parent to the volume root and rejects any
        /// existing file or folder that is a reparse point, such as a symbolic link or junction.
        /// Parts that do not exist yet are skipped, so it can be called on paths about to be
        /// created. The loop ends when GetDirectoryName returns null at the root.
        /// </summary>
        private static void NoLinks(string path)
        {
            string full = Path.GetFullPath(path);
            while (!String.IsNullOrEmpty(full))
            {
                if ((File.Exists(full) || Directory.Exists(full)) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Catalogue links are not allowed.");
                full = Path.GetDirectoryName(full);
            }
        }

        /// <summary>
        /// Hashes the file in 64 KiB blocks with a cancellation check before each block, so hashing
        /// a large pack can be interrupted; callers compare the result with expected hashes as
        /// plain strings.
        /// </summary>
        private static string Hash(string file, Func<bool> cancelled)
        {
            Guard(cancelled);
            NoLinks(file);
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
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return CatalogueDownload.Hex(sha.Hash);
            }
        }

        /// <summary>
        /// Parses the decompressed header one byte at a time. Lines end with '\n' and may hold only
        /// tabs and printable ASCII; reading stops at the line "end", and more than 4096 bytes or
        /// end of stream before it fails. Exactly six lines are accepted: magic, brand, generation,
        /// the manifest and sqlite file lines, and end. The stream is left at the first byte of the
        /// manifest data.
        /// </summary>
        private static List<Entry> Header(Stream input, out string generation)
        {
            List<string> lines = new List<string>();
            StringBuilder current = new StringBuilder();
            int bytes = 0;
            while (true)
            {
                int b = input.ReadByte();
                if (b < 0 || ++bytes > 4096) throw new InvalidDataException("Invalid catalogue header.");
                if (b == '\n')
                {
                    string line = current.ToString();
                    current.Length = 0;
                    lines.Add(line);
                    if (line == "end") break;
                    continue;
                }
                if (b != '\t' && (b < 32 || b > 126)) throw new InvalidDataException("Invalid catalogue header.");
                current.Append((char)b);
            }
            if (lines.Count != 6 || lines[0] != "KKBRANDPACK 1" || lines[1] != "brand\tHYUNDAI"
                || !lines[2].StartsWith("generation\t", StringComparison.Ordinal))
                throw new InvalidDataException("Invalid Hyundai container.");
            // 11 is the length of "generation\t".
            string generationValue = lines[2].Substring(11);
            // Eight digits, a dash and twelve lowercase hex characters; the value becomes a folder
            // name under both the stage and the root.
            if (!Regex.IsMatch(generationValue, "\\A[0-9]{8}-[a-f0-9]{12}\\z")) throw new InvalidDataException("Invalid catalogue generation.");
            generation = generationValue;
            List<Entry> entries = new List<Entry>();
            long total = 0;
            for (int i = 3; i < 5; i++)
            {
                string[] fields = lines[i].Split('\t');
                long length;
                // Four tab-separated fields: "file", the expected name, a decimal length with no
                // sign or spaces (NumberStyles.None) and a 64-character hash.
                if (fields.Length != 4 || fields[0] != "file" || fields[1] != Names[i - 3]
                    || !Int64.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out length)
                    || length < 1 || length > MaxUnpackedBytes || !CatalogueDownload.LowerHex(fields[3], 64))
                    throw new InvalidDataException("Invalid catalogue file.");
                if (fields[1] == "manifest.json" && length > 1048576)
                    throw new InvalidDataException("Oversized catalogue manifest.");
                // A running sum: a 1,000-byte manifest plus a 4,294,967,296-byte database totals
                // 4,294,968,296, over the cap, so files that each pass alone can still be rejected
                // together.
                total += length;
                if (total > MaxUnpackedBytes) throw new InvalidDataException("Oversized catalogue.");
                entries.Add(new Entry { Name = Names[i - 3], Bytes = length, Hash = fields[3] });
            }
            return entries;
        }

        /// <summary>
        /// Removes the staging folder as far as it can. Only the known files in its generation
        /// subfolder and its current.txt are deleted, and each folder is removed non-recursively,
        /// so anything else left inside makes the delete fail. That IOException is swallowed along
        /// with access errors and the folder stays. A null or malformed generation skips the
        /// subfolder.
        /// </summary>
        private static void CleanStage(string path, string generation)
        {
            if (path == null) return;
            try
            {
                NoLinks(path);
                string gen = generation != null && Regex.IsMatch(generation, "\\A[0-9]{8}-[a-f0-9]{12}\\z")
                    ? Path.Combine(path, generation) : null;
                if (gen != null && Directory.Exists(gen))
                {
                    NoLinks(gen);
                    foreach (string name in Names)
                    {
                        string item = Path.Combine(gen, name);
                        NoLinks(item);
                        if (File.Exists(item)) File.Delete(item);
                    }
                    // After a successful Directory.Move the build folder is gone, so this runs
                    // only when the install stopped early or the target generation already
                    // existed.
                    Directory.Delete(gen, false);
                }
                string current = Path.Combine(path, "current.txt");
                NoLinks(current);
                if (File.Exists(current)) File.Delete(current);
                if (Directory.Exists(path)) Directory.Delete(path, false);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Installs a checked pack into root and returns its generation. The pack must be 1 byte to
        /// 512 MiB and match the expected SHA-256 before any extraction. Root's current.txt is not
        /// touched until the new generation has been extracted, hashed, test-loaded and placed, so
        /// a failure at any earlier step leaves the previous pointer in place.
        /// </summary>
        internal static string InstallChecked(string root, string pack, long bytes, string sha256, Func<bool> cancelled)
        {
            Guard(cancelled);
            if (bytes < 1 || bytes > 536870912L || !CatalogueDownload.LowerHex(sha256, 64))
                throw new InvalidDataException("Invalid download descriptor.");
            root = Path.GetFullPath(root);
            NoLinks(root);
            NoLinks(pack);
            if (!File.Exists(pack) || new FileInfo(pack).Length != bytes || Hash(pack, cancelled) != sha256)
                throw new InvalidDataException("Download checksum mismatch.");
            Directory.CreateDirectory(root);
            // The stage sits inside root under a fresh GUID name, so the later Directory.Move to
            // root's generation folder stays on the same volume.
            string stage = Path.Combine(root, ".install-" + Guid.NewGuid().ToString("N"));
            string generation = null;
            string temporary = null;
            try
            {
                Directory.CreateDirectory(stage);
                using (FileStream file = File.OpenRead(pack))
                using (GZipStream gzip = new GZipStream(file, CompressionMode.Decompress))
                {
                    // Header consumes only the header from the decompressed stream; the entries'
                    // data follows directly in the same stream.
                    List<Entry> entries = Header(gzip, out generation);
                    long unpacked = 0;
                    foreach (Entry entry in entries) unpacked += entry.Bytes;
                    Guard(cancelled);
                    // Needs the unpacked total plus 64 MiB free on root's drive; for example 1,000
                    // + 2,000,000,000 bytes needs at least 2,067,109,864 bytes free, otherwise
                    // code DISK.
                    if (new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < unpacked + 67108864)
                        throw new CatalogueFailure("DISK");
                    string build = Path.Combine(stage, generation);
                    Directory.CreateDirectory(build);
                    byte[] buffer = new byte[65536];
                    foreach (Entry entry in entries)
                    {
                        Guard(cancelled);
                        // CreateNew fails if the name already exists in the build folder.
                        using (FileStream output = new FileStream(Path.Combine(build, entry.Name), FileMode.CreateNew, FileAccess.Write, FileShare.None, buffer.Length))
                        using (SHA256 sha = SHA256.Create())
                        {
                            long remaining = entry.Bytes;
                            while (remaining > 0)
                            {
                                Guard(cancelled);
                                // Reads at most what this entry still needs, so the next entry's
                                // bytes never land in this file; a read of 0 before remaining
                                // reaches zero means the stream ended early.
                                int read = gzip.Read(buffer, 0, (int)Math.Min(remaining, buffer.Length));
                                if (read == 0) throw new InvalidDataException("Truncated catalogue.");
                                output.Write(buffer, 0, read);
                                sha.TransformBlock(buffer, 0, read, null, 0);
                                remaining -= read;
                            }
                            sha.TransformFinalBlock(new byte[0], 0, 0);
                            if (CatalogueDownload.Hex(sha.Hash) != entry.Hash) throw new InvalidDataException("Catalogue file checksum mismatch.");
                            // Flush(true) writes the data through to disk before the folder can be
                            // published.
                            output.Flush(true);
                        }
                    }
                    // Any byte after the last entry rejects the pack.
                    if (gzip.ReadByte() != -1) throw new InvalidDataException("Unexpected catalogue content.");
                    // Gives the stage the same layout root gets at the end, a generation folder
                    // plus a current.txt naming it, so the catalogue can be loaded from the stage.
                    File.WriteAllText(Path.Combine(stage, "current.txt"), generation + "\n", new UTF8Encoding(false));
                    Guard(cancelled);
                    using (HyundaiCatalog loaded = HyundaiCatalog.Load(stage))
                        if (!loaded.Available || loaded.Generation != generation) throw new InvalidDataException("The Hyundai catalogue failed validation.");
                    Guard(cancelled);
                    string target = Path.Combine(root, generation);
                    NoLinks(target);
                    // Generation folders are treated as immutable. If one with this name exists,
                    // every file in it must already match size and hash, and the fresh build is
                    // left for CleanStage; otherwise the whole build folder is moved in.
                    if (Directory.Exists(target))
                    {
                        foreach (Entry entry in entries)
                        {
                            string candidate = Path.Combine(target, entry.Name);
                            NoLinks(candidate);
                            if (!File.Exists(candidate) || new FileInfo(candidate).Length != entry.Bytes || Hash(candidate, cancelled) != entry.Hash)
                                throw new InvalidDataException("Conflicting immutable catalogue generation.");
                        }
                    }
                    else Directory.Move(build, target);
                }
                Guard(cancelled);
                string currentFile = Path.Combine(root, "current.txt");
                NoLinks(currentFile);
                temporary = Path.Combine(root, ".current-" + Guid.NewGuid().ToString("N"));
                // An empty marker named after the pack's SHA-256, created once in the generation
                // folder and kept on later runs.
                string marker = Path.Combine(root, generation, "delivery-" + sha256 + ".ok");
                NoLinks(marker);
                if (!File.Exists(marker))
                    using (FileStream ok = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                        ok.Flush(true);
                // The new pointer is written to a uniquely named file and flushed first, so
                // current.txt is swapped whole rather than rewritten in place.
                byte[] payload = Encoding.UTF8.GetBytes(generation + "\n");
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(payload, 0, payload.Length);
                    output.Flush(true);
                }
                Guard(cancelled); // Last cancellation point before committing to the pointer.
                // File.Replace needs an existing destination, so the first install uses Move
                // instead.
                if (File.Exists(currentFile)) File.Replace(temporary, currentFile, null);
                else File.Move(temporary, currentFile);
                // Cleared once committed so the finally block has nothing to delete.
                temporary = null;
                return generation;
            }
            finally
            {
                // On failure a leftover temporary pointer is removed; CleanStage also runs on
                // success, clearing the staged current.txt and any build that was not moved.
                if (temporary != null && File.Exists(temporary)) File.Delete(temporary);
                CleanStage(stage, generation);
            }
        }

        /// <summary>
        /// Forwards the English, French, Spanish, German and Chinese texts to ReadabilityText.P.
        /// </summary>
        private static string T(string en, string fr, string es, string de, string zh)
        {
            return ReadabilityText.P(en, fr, es, de, zh);
        }

        /// <summary>
        /// With an empty catalogue credential only a notice is shown; otherwise the download form
        /// opens modally after being passed to LicenseGate.Watch. Access errors are shown as a
        /// message, and other exceptions reach the caller.
        /// </summary>
        internal static void ShowDownload(IWin32Window owner)
        {
            try
            {
                Guard(null);
                string key = LicenseGate.CatalogueCredential;
                if (key.Length == 0)
                {
                    MessageBox.Show(owner, T("Use the prepared Hyundai catalogue pack for this owner installation.", "Utilisez le paquet Hyundai préparé pour cette installation propriétaire.", "Use el paquete Hyundai preparado para esta instalación del propietario.", "Verwenden Sie das vorbereitete Hyundai-Paket für diese Eigentümerinstallation.", "请为此所有者安装使用已准备的现代目录数据包。"), "Hyundai", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                using (HyundaiDeliveryForm form = new HyundaiDeliveryForm(key))
                {
                    LicenseGate.Watch(form);
                    form.ShowDialog(owner);
                }
            }
            catch (UnauthorizedAccessException error)
            {
                MessageBox.Show(owner, error.Message, "Hyundai", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// The worker runs first on Shown with argument false to get an offer, then after Download
        /// with true to fetch and install. installing tells Done which kind of result arrived, and
        /// pack carries the offer from the first run to the second.
        /// </summary>
        private sealed class HyundaiDeliveryForm : Form
        {
            private readonly Label status;
            private readonly Button download;
            private readonly Button cancel;
            private readonly ProgressBar progress;
            private readonly BackgroundWorker worker;
            private readonly CatalogueDownloader client;
            private CataloguePack pack;
            private bool installing;
            /// <summary>
            /// Set on the UI thread and read by the worker's cancellation callbacks, hence
            /// volatile.
            /// </summary>
            private volatile bool closePending;

            internal HyundaiDeliveryForm(string key)
            {
                HyundaiDelivery.Guard(null);
                // The downloader's root is a data folder next to the executable.
                string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
                client = new CatalogueDownloader(root, key, LicenseDeviceIdentity.Id, LicenseDeviceIdentity.Name);
                Text = "Hyundai";
                StartPosition = FormStartPosition.CenterParent;
                ClientSize = new Size(500, 190);
                MinimizeBox = false;
                MaximizeBox = false;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                status = new Label();
                status.SetBounds(18, 16, 465, 85);
                status.Text = T("Checking catalogue availability…", "Vérification de la disponibilité…", "Comprobando disponibilidad…", "Verfügbarkeit wird geprüft…", "正在检查目录可用性…");
                progress = new ProgressBar();
                progress.SetBounds(18, 107, 465, 18);
                progress.Style = ProgressBarStyle.Marquee;
                download = new Button();
                download.Text = T("Download", "Télécharger", "Descargar", "Herunterladen", "下载");
                download.SetBounds(260, 143, 110, 30);
                download.Enabled = false;
                cancel = new Button();
                cancel.Text = T("Close", "Fermer", "Cerrar", "Schließen", "关闭");
                cancel.SetBounds(380, 143, 103, 30);
                Controls.AddRange(new Control[] { status, progress, download, cancel });
                worker = new BackgroundWorker();
                worker.WorkerReportsProgress = true;
                worker.DoWork += Work;
                worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
                {
                    if (IsDisposed) return;
                    progress.Style = ProgressBarStyle.Continuous;
                    // Clamped to 0..100 because ProgressBar.Value throws outside its range.
                    progress.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
                };
                worker.RunWorkerCompleted += Done;
                Shown += delegate { worker.RunWorkerAsync(false); };
                download.Click += delegate
                {
                    download.Enabled = false; installing = true;
                    status.Text = T("Downloading and checking Hyundai catalogue…", "Téléchargement et vérification du catalogue Hyundai…", "Descargando y verificando el catálogo Hyundai…", "Hyundai-Katalog wird heruntergeladen und geprüft…", "正在下载并验证现代目录…");
                    worker.RunWorkerAsync(true);
                };
                cancel.Click += delegate { Close(); };
                // Closing while the worker runs is put off: the close is cancelled, the downloader
                // is told to cancel, and Done closes the form once the worker ends.
                FormClosing += delegate(object sender, FormClosingEventArgs e)
                {
                    if (worker.IsBusy)
                    {
                        closePending = true; client.Cancel(); e.Cancel = true;
                    }
                };
            }

            private void Work(object sender, DoWorkEventArgs e)
            {
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                HyundaiDelivery.Guard(delegate { return closePending; });
                // A named mutex in the session's Local namespace. WaitOne(0) does not wait, so if
                // the mutex is already held, this worker fails at once with RETRY. An abandoned
                // mutex is still acquired and counts as owned.
                using (Mutex install = new Mutex(false, "Local\\TellelioNordara-HyundaiDelivery"))
                {
                    bool owns = false;
                    try { owns = install.WaitOne(0); } catch (AbandonedMutexException) { owns = true; }
                    if (!owns) throw new CatalogueFailure("RETRY");
                    try
                    {
                        // With argument false the worker only asks for the offer and returns it as
                        // the result.
                        if (!(bool)e.Argument)
                        {
                            e.Result = client.OfferPack(PackName);
                            return;
                        }
                        client.Reset();
                        string file = Path.Combine(client.DataDir, PackName);
                        // A pack left from an earlier attempt is kept only if it has the offered
                        // size and hash; otherwise it is deleted before fetching.
                        if (File.Exists(file) && (new FileInfo(file).Length != pack.Bytes || HyundaiDelivery.Hash(file, delegate { return closePending; }) != pack.Sha256))
                            File.Delete(file);
                        // Reports done*100/Bytes capped at 99, so 100 appears only after install;
                        // for example 50,000,000 of 200,000,000 bytes reports 25. The callback
                        // also checks for a pending close.
                        client.Fetch(pack, delegate(long done) { HyundaiDelivery.Guard(delegate { return closePending; }); worker.ReportProgress((int)Math.Min(99, 100 * done / pack.Bytes)); });
                        // Installs into data\hyundai with the offered size and hash; afterwards
                        // the downloaded file is removed and failures to delete it are ignored.
                        HyundaiDelivery.InstallChecked(Path.Combine(client.DataDir, "hyundai"), file, pack.Bytes, pack.Sha256, delegate { return closePending; });
                        try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                        e.Result = true;
                    }
                    finally { if (owns) install.ReleaseMutex(); }
                }
            }

            private void Done(object sender, RunWorkerCompletedEventArgs e)
            {
                if (IsDisposed) return;
                // A close that was put off is completed now, whatever the outcome.
                if (closePending) { Close(); return; }
                progress.Style = ProgressBarStyle.Continuous;
                if (e.Error != null)
                {
                    CatalogueFailure failure = e.Error as CatalogueFailure;
                    // A CatalogueFailure uses its own code, access errors show their message,
                    // other I/O errors map to DISK and anything else to DAMAGED.
                    status.Text = failure != null ? CatalogueDownload.FailureText(failure.Code, client.DataDir)
                        : e.Error is UnauthorizedAccessException ? e.Error.Message
                        : CatalogueDownload.FailureText(e.Error is IOException ? "DISK" : "DAMAGED", client.DataDir);
                    // Download is offered again only if an offer was obtained.
                    download.Enabled = pack != null;
                    return;
                }
                if (!installing)
                {
                    // First run: keep the offer for the download run and show its size.
                    pack = (CataloguePack)e.Result;
                    status.Text = String.Format(CultureInfo.CurrentCulture, T("Hyundai catalogue: {0} MB. Download now? Your current catalogue is kept until the new data passes its checks.", "Catalogue Hyundai : {0} Mo. Télécharger ? Vos données actuelles sont conservées jusqu’à validation.", "Catálogo Hyundai: {0} MB. ¿Descargar? Sus datos actuales se conservan hasta validar los nuevos.", "Hyundai-Katalog: {0} MB. Herunterladen? Die vorhandenen Daten bleiben bis zur Prüfung erhalten.", "现代目录：{0} MB。现在下载？新数据通过验证前，将保留现有目录。"), CatalogueDownload.Megabytes(pack.Bytes));
                    download.Enabled = true;
                    return;
                }
                progress.Value = 100;
                status.Text = T("Hyundai is installed. Close and reopen Tellelio & Nordara to use the new catalogue.", "Hyundai est installé. Fermez puis relancez Tellelio & Nordara pour utiliser le nouveau catalogue.", "Hyundai está instalado. Cierre y vuelva a abrir Tellelio & Nordara para usarlo.", "Hyundai ist installiert. Schließen und öffnen Sie Tellelio & Nordara erneut, um den Katalog zu nutzen.", "现代目录已安装。请关闭并重新打开 Tellelio & Nordara 以使用新目录。");
            }

            protected override void Dispose(bool disposing)
            {
                // Cancels any transfer and disposes the worker together with the form.
                if (disposing) { client.Cancel(); worker.Dispose(); }
                base.Dispose(disposing);
            }
        }
    }
}
