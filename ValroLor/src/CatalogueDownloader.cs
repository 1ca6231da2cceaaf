/*
 * Downloads catalogue packs with HTTPS POST requests, checks each against its advertised byte
 * count and SHA-256, and only then moves it into the data directory. Offer builds the list to
 * show, taking one of three paths: trial vault packs, paid packs, or plain packs missing from this
 * install. Install walks that list and sends each pack to InstallVault, InstallPaid or Fetch. The
 * paid and vault paths only accept packs that an earlier Offer call on the same instance recorded
 * in entitled or vaultOffers, so Offer must run first. A cancelled flag and the in-flight request
 * are shared with Cancel, which may run on another thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ValroLor
{
    /// <summary>
    /// One instance holds the state for one run. Offer fills the entitlement and vault tables,
    /// Install reads them, and Cancel and Reset touch the request state under the sync lock.
    /// </summary>
    internal sealed class CatalogueDownloader
    {
        private readonly string dataDir;
        private readonly string key;
        private readonly string deviceId;
        private readonly string deviceName;
        /// <summary>
        /// Optional filter on pack names; null means no filtering, so every pack passes.
        /// </summary>
        private readonly Predicate<string> wanted;
        /// <summary>
        /// The request now in flight, published under sync so that Cancel can abort it from another
        /// thread. Only Reset sets it back to null.
        /// </summary>
        private HttpWebRequest active;
        /// <summary>
        /// Volatile because the download loops read it without taking the lock.
        /// </summary>
        private volatile bool cancelled;
        /// <summary>
        /// When set and no trial is active, Offer and Install take the paid path.
        /// </summary>
        internal bool SyncEntitled;
        internal bool AutomaticTransfer;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first guard with AutomaticTransfer set checks the
        /// connection cost at once.
        /// </summary>
        private DateTime nextCostCheck;
        /// <summary>
        /// Set by VaultOffers and read by InstallVault, so Offer must have run on the vault path
        /// before Install.
        /// </summary>
        private string vaultScope;
        // Network reads are bounded by the connection's ReadWriteTimeoutMs (60s). A stalled download
        // therefore surfaces as a retryable NETWORK failure instead of blocking the worker forever.
        internal int TimeoutMs = 15000;
        /// <summary>
        /// TimeoutMs bounds waiting for the request stream and the response, while this value
        /// bounds each read or write on an open connection.
        /// </summary>
        internal int ReadWriteTimeoutMs = 60000;
        private readonly object sync = new object();
        /// <summary>
        /// Replaceable cost probe. It is only called when AutomaticTransfer is set.
        /// </summary>
        internal Func<bool> Unmetered = CatalogueTransfers.Unmetered;
        /// <summary>
        /// Filled by PaidOffer with every entitled pack, installed or not. InstallPaid refuses any
        /// pack whose name, size or hash differs from what is recorded here.
        /// </summary>
        private readonly Dictionary<string, CataloguePack> entitled =
            new Dictionary<string, CataloguePack>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by pack name and rebuilt by each ReadVaultManifest call.
        /// </summary>
        private readonly Dictionary<string, VaultOffer> vaultOffers =
            new Dictionary<string, VaultOffer>(StringComparer.Ordinal);

        internal CatalogueDownloader(string dataDir, string key, string deviceId, string deviceName)
            : this(dataDir, key, deviceId, deviceName, null)
        {
        }

        /// <summary>
        /// A null key or deviceId becomes an empty string, so the request payload never receives
        /// null for them. deviceName is passed on unchanged.
        /// </summary>
        internal CatalogueDownloader(string dataDir, string key, string deviceId, string deviceName,
            Predicate<string> wanted)
        {
            this.dataDir = dataDir;
            this.key = key ?? "";
            this.deviceId = deviceId ?? "";
            this.deviceName = deviceName;
            this.wanted = wanted;
        }

        internal string DataDir { get { return dataDir; } }

        // Packs this install is missing that may be downloaded and, when a filter is set, are wanted.
        internal List<string> Missing()
        {
            // The predicate combines the trial's download permission with the optional filter. A
            // pack must pass both before CatalogueDownload.Missing counts it.
            return CatalogueDownload.Missing(dataDir, delegate(string pack)
            {
                return TrialCatalogue.AllowsDownload(pack)
                    && (wanted == null || wanted(pack));
            });
        }

        // Clear the cancellation for a fresh run. A retry or a repeat run now starts from nothing.
        internal void Reset()
        {
            // Both fields change under the same lock that Cancel and Post use, so a concurrent
            // Cancel never sees a half-reset state.
            lock (sync) { cancelled = false; active = null; }
        }

        // Called from the UI. Aborting raises on the worker's read, which the failure mapping
        // turns into CANCELLED.
        internal void Cancel()
        {
            HttpWebRequest req;
            // The request is read under the lock but aborted outside it, so Abort never runs while
            // Post is waiting on the lock.
            lock (sync)
            {
                cancelled = true;
                req = active;
            }
            if (req != null)
            {
                // Abort on a request that has already finished may throw, and that is of no
                // interest once cancellation is recorded.
                try { req.Abort(); }
                catch (Exception) { }
            }
        }

        // The offered packs: present on the manifest and missing from this install.
        internal List<CataloguePack> Offer()
        {
            // Trial path: the vault packs missing locally, plus the trial's own kk-hs.pack when it
            // is missing and on the manifest. No UNAVAILABLE check is made here.
            if (TrialCatalogue.IsActive && SyncEntitled)
            {
                var offer = VaultOffers();
                if (Missing().Contains("kk-hs.pack"))
                    foreach (CataloguePack pack in ReadManifest())
                        if (pack.Name == "kk-hs.pack") offer.Add(pack);
                return offer;
            }
            // The paid path fetches the manifest even when nothing is missing, because it must
            // refill the entitlement table that InstallPaid checks.
            if (SyncEntitled) return PaidOffer();
            List<string> missing = Missing();
            var offerPacks = new List<CataloguePack>();
            // Returns before any network request when nothing is missing.
            if (missing.Count == 0) return offerPacks;
            foreach (CataloguePack pack in ReadManifest())
                if (missing.Contains(pack.Name)) offerPacks.Add(pack);
            if (offerPacks.Count == 0)
                // Everything which was missing is no longer on the manifest, which means the install
                // points at the wrong generation or at nothing.
                throw new CatalogueFailure("UNAVAILABLE");
            return offerPacks;
        }

        // The offered pack with this name, exactly as the manifest advertised it.
        internal CataloguePack OfferPack(string name)
        {
            // PackGuard runs before and after the manifest request, so a change of state during
            // the network round trip still stops the lookup.
            if (!CatalogueDownload.AllowedPack(name))
                throw new CatalogueFailure("BAD_ANSWER");
            CatalogueDownload.PackGuard(name);
            List<CataloguePack> manifest = ReadManifest();
            CatalogueDownload.PackGuard(name);
            foreach (CataloguePack pack in manifest)
                if (pack.Name == name) return pack;
            throw new CatalogueFailure("UNAVAILABLE");
        }

        private List<CataloguePack> ReadManifest()
        {
            // The payload carries no pack name. A non-OK status is mapped by Refusal, a body over
            // 4096 bytes or an invalid encoding is BAD_ANSWER, and so is a body the parser
            // rejects.
            string posted = CatalogueDownload.Payload(key, deviceId, deviceName, null);
            using (HttpWebResponse response = Post(CatalogueDownload.ManifestUrl, posted))
            {
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new CatalogueFailure(Refusal(response, false));
                byte[] bytes;
                using (Stream stream = response.GetResponseStream())
                    bytes = ReadAtMost(stream, 4096);
                if (bytes == null)
                    throw new CatalogueFailure("BAD_ANSWER");
                string json;
                // With throwOnInvalid set, bad UTF-8 raises DecoderFallbackException. That type
                // derives from ArgumentException, which is why that is the exception caught here.
                try { json = new UTF8Encoding(false, true).GetString(bytes); }
                catch (ArgumentException) { throw new CatalogueFailure("BAD_ANSWER"); }
                List<CataloguePack> manifest = CatalogueDownload.ParseManifest(json);
                if (manifest == null)
                    throw new CatalogueFailure("BAD_ANSWER");
                return manifest;
            }
        }

        /// <summary>
        /// Reports progress over the whole batch against the sum of the advertised sizes. With
        /// packs of 100 and 300 bytes, total is 400, and 50 bytes into the second pack it reports
        /// 150 of 400.
        /// </summary>
        internal void Install(IList<CataloguePack> packs, Action<long, long> progress)
        {
            long total = 0;
            foreach (CataloguePack pack in packs) total += pack.Bytes;
            long done = 0;
            foreach (CataloguePack pack in packs)
            {
                // A copy made for each pack, so the delegate adds this pack's starting point and
                // not the running total as it stands later.
                long offset = done;
                Action<long> packProgress = delegate(long packDone)
                {
                    if (progress != null) progress(offset + packDone, total);
                };
                // Vault-branded packs during a trial go to the vault, entitled packs outside a
                // trial go to the paid path, and everything else goes to the plain fetch.
                if (TrialCatalogue.IsActive && TrialVault.Brand(pack.Name) != null) InstallVault(pack, packProgress);
                else if (SyncEntitled && !TrialCatalogue.IsActive) InstallPaid(pack, packProgress);
                else Fetch(pack, packProgress);
                // Advances by the advertised size, not by the bytes reported, so the next pack's
                // progress starts at the right offset.
                done += pack.Bytes;
            }
        }

        // One pack, downloaded to its .download staging file, hashed, and only then -- atomically,
        // with no destructive overwrite -- put in place. Every failure leaves no file with the pack's
        // own name. A file already there is left as it is.
        internal void Fetch(CataloguePack pack, Action<long> progress)
        {
            FetchInto(dataDir, pack, progress);
        }

        private void FetchInto(string folder, CataloguePack pack, Action<long> progress)
        {
            // Accepts only an allowed name, a size from 1 byte up to 512 MiB, and a hash of 64
            // lowercase hex characters. Anything else is BAD_ANSWER before any disk or network
            // work.
            if (pack == null || !CatalogueDownload.AllowedPack(pack.Name) ||
                pack.Bytes < 1 || pack.Bytes > 512L * 1024 * 1024 ||
                !CatalogueDownload.LowerHex(pack.Sha256, 64))
                throw new CatalogueFailure("BAD_ANSWER");
            CatalogueDownload.PackGuard(pack.Name);
            // This pack has a tighter cap of 25 MiB. PaidOffer applies the same cap.
            if (pack.Name == "kk-verified-replacements.pack" && pack.Bytes > 25L * 1024 * 1024)
                throw new CatalogueFailure("BAD_ANSWER");
            string dest = Path.Combine(folder, pack.Name);
            string temp = dest + ".download";
            // An existing destination ends the call with no request, no staging file and no check
            // of its contents.
            if (File.Exists(dest)) return;
            try { Directory.CreateDirectory(folder); }
            catch (IOException) { throw new CatalogueFailure("DISK"); }
            catch (UnauthorizedAccessException) { throw new CatalogueFailure("DISK"); }
            catch (NotSupportedException) { throw new CatalogueFailure("DISK"); }
            catch (ArgumentException) { throw new CatalogueFailure("DISK"); }
            string posted = CatalogueDownload.Payload(key, deviceId, deviceName, pack.Name);
            // Together these let the finally block delete the staging file only when this call
            // created it and did not place it. A leftover from someone else is left alone.
            bool made = false;
            bool placed = false;
            try
            {
                using (HttpWebResponse response = Post(CatalogueDownload.DownloadUrl, posted))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new CatalogueFailure(Refusal(response, true));
                    // ContentLength is -1 when the server sends no length, so the early size check
                    // only applies when a length is known.
                    if (response.ContentLength >= 0 && response.ContentLength != pack.Bytes)
                        throw new CatalogueFailure("DAMAGED");
                    FileStream output;
                    try
                    {
                        // FileMode.Create truncates a .download left over from an earlier,
                        // interrupted run.
                        output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
                        made = true;
                    }
                    catch (IOException) { throw new CatalogueFailure("DISK"); }
                    catch (UnauthorizedAccessException) { throw new CatalogueFailure("DISK"); }
                    catch (NotSupportedException) { throw new CatalogueFailure("DISK"); }
                    using (FileStream file = output)
                    using (SHA256 hash = SHA256.Create())
                    using (Stream stream = response.GetResponseStream())
                    {
                        byte[] buffer = new byte[64 * 1024];
                        long written = 0;
                        while (true)
                        {
                            // Every block first re-checks the pack guard and, on the paid path,
                            // access rights and cost, so a revocation stops the download
                            // mid-stream.
                            CatalogueDownload.PackGuard(pack.Name);
                            // The trial's own download (kk-hs.pack) is no paid delivery.
                            if (SyncEntitled && !TrialCatalogue.IsActive) GuardPaid(pack.Name);
                            if (cancelled) throw new CatalogueFailure("CANCELLED");
                            // Asks for at most one byte more than is still expected, so an
                            // overlong body is caught on the first extra byte. With Bytes 100 and
                            // written 90 it asks for 11; if all 11 arrive, written becomes 101 and
                            // the result is DAMAGED.
                            int count = ReadNetwork(stream, buffer, 0, (int)Math.Min(buffer.Length,
                                pack.Bytes + 1 - written));
                            if (count <= 0) break;
                            written += count;
                            if (written > pack.Bytes)
                                throw new CatalogueFailure("DAMAGED");
                            // Every accepted block is hashed before it is written, so the hash
                            // covers exactly the bytes in the staging file.
                            hash.TransformBlock(buffer, 0, count, null, 0);
                            try { file.Write(buffer, 0, count); }
                            catch (IOException) { throw new CatalogueFailure("DISK"); }
                            if (progress != null) progress(written);
                        }
                        // A cancellation that lands after the last read still rejects the result
                        // before it is placed.
                        if (cancelled) throw new CatalogueFailure("CANCELLED");
                        CatalogueDownload.PackGuard(pack.Name);
                        // A body that ends early is DAMAGED, even though the loop itself ended
                        // normally.
                        if (written != pack.Bytes) throw new CatalogueFailure("DAMAGED");
                        // Finalising with an empty block completes the SHA-256 over everything
                        // passed to TransformBlock.
                        hash.TransformFinalBlock(new byte[0], 0, 0);
                        if (CatalogueDownload.Hex(hash.Hash) != pack.Sha256)
                            throw new CatalogueFailure("DAMAGED");
                        // Flush(true) pushes the data to the disk before the move, so the
                        // published name never points at content still held in buffers.
                        try { file.Flush(true); }
                        catch (IOException) { throw new CatalogueFailure("DISK"); }
                    }
                }
                // The guards run once more after the stream has closed, because the hash check and
                // flush can take time during which rights may change.
                CatalogueDownload.PackGuard(pack.Name);
                if (SyncEntitled && !TrialCatalogue.IsActive) GuardPaid(pack.Name);
                Place(temp, dest);
                placed = true;
            }
            finally
            {
                if (!placed && made) TryDelete(temp);
            }
        }

        // Put the verified download in place. File.Move never overwrites. A file with the name which
        // turned up in the meantime -- another installer running at the same time -- is used and
        // the download is thrown away.
        private static void Place(string temp, string target)
        {
            // At most eleven tries, attempts 0 to 10, 200 ms apart, which is about two seconds
            // before giving up with DISK.
            const int attempts = 10;
            for (int attempt = 0; ; attempt++)
            {
                // A target that already exists wins. The download is discarded instead of
                // overwriting the target.
                if (File.Exists(target)) { TryDelete(temp); return; }
                try { File.Move(temp, target); return; }
                catch (IOException)
                {
                    if (File.Exists(target)) { TryDelete(temp); return; }
                    // IOException is also how another process says "I am using this file right now".
                    // Disk-full never clears, so it stops at the bound rather than hanging.
                    if (attempt >= attempts) throw new CatalogueFailure("DISK");
                }
                catch (UnauthorizedAccessException)
                {
                    // Access denials, for example from a scanner holding the file, are retried
                    // within the same bound.
                    if (attempt >= attempts) throw new CatalogueFailure("DISK");
                }
                System.Threading.Thread.Sleep(200);
            }
        }

        private static void TryDelete(string file)
        {
            // Best effort only. A file that cannot be deleted now is left in place rather than
            // turning a result into a failure.
            try { if (File.Exists(file)) File.Delete(file); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Refuses any URL that is not absolute or that CatalogueDownload.Allowed rejects.
        /// Redirects are off, so a 3xx status reaches Refusal and becomes BAD_ANSWER.
        /// </summary>
        private HttpWebResponse Post(string url, string body)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !CatalogueDownload.Allowed(uri))
                throw new CatalogueFailure("BAD_ANSWER");
            HttpWebRequest request;
            try
            {
                // SecurityProtocol is a process-wide setting, so this assignment affects every
                // other ServicePointManager connection in the process as well.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                request = (HttpWebRequest)WebRequest.Create(uri);
            }
            catch (NotSupportedException) { throw new CatalogueFailure("NETWORK"); }
            catch (ArgumentException) { throw new CatalogueFailure("NETWORK"); }
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.Timeout = TimeoutMs;
            request.ReadWriteTimeout = ReadWriteTimeoutMs;
            request.AllowAutoRedirect = false;
            // Loopback addresses skip any configured proxy.
            if (uri.IsLoopback) request.Proxy = null;
            byte[] encoded = Encoding.UTF8.GetBytes(body);
            request.ContentLength = encoded.Length;
            // The cancelled check and the publication of the request happen under one lock. Either
            // Cancel sees this request and aborts it, or this method sees the flag and never
            // sends.
            lock (sync)
            {
                if (cancelled) throw new CatalogueFailure("CANCELLED");
                active = request;
            }
            try
            {
                using (Stream stream = request.GetRequestStream())
                    stream.Write(encoded, 0, encoded.Length);
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                // For 4xx and 5xx statuses, GetResponse throws a WebException that carries the
                // response. That response is returned so the caller can map it with Refusal,
                // unless the run was cancelled.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null && !cancelled) return response;
                if (response != null) response.Close();
                throw Lost();
            }
            catch (IOException) { throw Lost(); }
            catch (InvalidOperationException) { throw Lost(); }
            catch (NotSupportedException) { throw Lost(); }
            catch (System.Security.SecurityException) { throw Lost(); }
        }

        /// <summary>
        /// Builds the failure without throwing it. Callers throw it, and an abort caused by Cancel
        /// is reported as CANCELLED and not as NETWORK.
        /// </summary>
        private CatalogueFailure Lost()
        {
            return new CatalogueFailure(cancelled ? "CANCELLED" : "NETWORK");
        }

        /// <summary>
        /// Read timeouts and aborts surface as one of these exceptions and become a retryable
        /// NETWORK or CANCELLED failure.
        /// </summary>
        private int ReadNetwork(Stream stream, byte[] buffer, int offset, int count)
        {
            try { return stream.Read(buffer, offset, count); }
            catch (IOException) { throw Lost(); }
            catch (WebException) { throw Lost(); }
            catch (ObjectDisposedException) { throw Lost(); }
        }

        /// <summary>
        /// The buffer holds one byte more than the limit, so filling it proves the body is too
        /// long. With limit 4096, a 4097-byte body returns null and a 4096-byte body returns an
        /// exact copy.
        /// </summary>
        private byte[] ReadAtMost(Stream stream, int limit)
        {
            byte[] bytes = new byte[limit + 1];
            int length = 0;
            while (length < bytes.Length)
            {
                int count = ReadNetwork(stream, bytes, length, bytes.Length - length);
                if (count <= 0) break;
                length += count;
            }
            if (length > limit) return null;
            byte[] exact = new byte[length];
            Array.Copy(bytes, exact, length);
            return exact;
        }

        /// <summary>
        /// Turns a refused response into a failure code. It reads at most 64 bytes of the body as
        /// trimmed ASCII, and any read error leaves it empty. Cancellation is checked after the
        /// read, so an aborted run reports CANCELLED whatever the status.
        /// </summary>
        private string Refusal(HttpWebResponse response, bool download)
        {
            int status = (int)response.StatusCode;
            string bodyText = "";
            try
            {
                using (Stream stream = response.GetResponseStream())
                {
                    byte[] bytes = new byte[64];
                    int got = 0;
                    while (got < bytes.Length)
                    {
                        int count = stream.Read(bytes, got, bytes.Length - got);
                        if (count <= 0) break;
                        got += count;
                    }
                    bodyText = Encoding.ASCII.GetString(bytes, 0, got).Trim();
                }
            }
            catch (Exception) { bodyText = ""; }
            if (cancelled) return "CANCELLED";
            // The two device-limit codes are passed on for 409 and 403. Any other 409 body is
            // BAD_ANSWER.
            bool limit = bodyText == "DEVICE_LIMIT"
                || bodyText == "DEVICE_HISTORY_LIMIT";
            if (status == 409)
                return limit ? bodyText : "BAD_ANSWER";
            if (status == 403)
                return (limit
                    || bodyText == "DEVICE_DEACTIVATED"
                    || bodyText == "DEVICE_REVIEW_REQUIRED"
                    || bodyText == "UPGRADE_REQUIRED")
                    ? bodyText : "DENIED";
            if (status == 400)
                return bodyText == "INVALID_DEVICE"
                    ? bodyText : "BAD_ANSWER";
            if (status == 429 && bodyText == "TRIAL_DOWNLOAD_COOLDOWN")
            {
                int wait;
                // NumberStyles.None accepts digits only, so "120" gives
                // TRIAL_DOWNLOAD_COOLDOWN:120, while "-5", "+5", " 5" or a missing header give
                // LIMIT. So does any value above 86400 seconds.
                if (!int.TryParse(response.Headers["Retry-After"], NumberStyles.None,
                    CultureInfo.InvariantCulture, out wait) || wait < 1 || wait > 86400)
                    return "LIMIT";
                return "TRIAL_DOWNLOAD_COOLDOWN:" + wait.ToString(CultureInfo.InvariantCulture);
            }
            if (status == 429) return "LIMIT";
            // A 404 on a download names an unknown pack, while a 404 on the manifest means the
            // service is unavailable.
            if (status == 404)
                return download ? "UNKNOWN_PACK" : "UNAVAILABLE";
            if (status == 503)
                return bodyText == "RETRY"
                    ? "RETRY" : "UNAVAILABLE";
            // Every other 5xx is UNAVAILABLE. Anything left over, including 3xx and other 4xx, is
            // BAD_ANSWER.
            if (status >= 500 && status <= 599) return "UNAVAILABLE";
            return "BAD_ANSWER";
        }

        /// <summary>
        /// Counted by InstallPaid and InstallVault only. A plain Fetch does not change it.
        /// </summary>
        internal int InstalledCount { get; private set; }

        // Checks the cancellation, the access and plan rights and, for automatic transfers, the
        // connection cost again before each step.
        private void GuardPaid(string name)
        {
            // Cancellation is checked first, so a cancelled run reports CANCELLED even when its
            // rights have also changed.
            if (cancelled) throw new CatalogueFailure("CANCELLED");
            if (TrialCatalogue.IsActive || !EmployeeAccess.Has("data.read")
                || !PlanAccess.Has(CatalogueDownload.FeatureOf(name))
                || (wanted != null && !wanted(name)))
                throw new CatalogueFailure("DENIED");
            CatalogueDownload.PackGuard(name);
            // The cost probe runs at most once every three seconds, so a busy read loop does not
            // query the connection for every block.
            if (AutomaticTransfer && DateTime.UtcNow >= nextCostCheck)
            {
                if (!Unmetered()) throw new CatalogueFailure("METERED");
                nextCostCheck = DateTime.UtcNow.AddSeconds(3);
            }
        }

        /// <summary>
        /// The table is cleared before any check, so a refusal or failure leaves nothing that
        /// InstallPaid would accept. Installed packs are still recorded but not offered, and a
        /// manifest that names a pack twice makes Dictionary.Add throw ArgumentException.
        /// </summary>
        private List<CataloguePack> PaidOffer()
        {
            entitled.Clear();
            if (TrialCatalogue.IsActive || !EmployeeAccess.Has("data.read"))
                throw new CatalogueFailure("DENIED");
            var offer = new List<CataloguePack>();
            foreach (CataloguePack pack in ReadManifest())
                if (PlanAccess.Has(CatalogueDownload.FeatureOf(pack.Name)) &&
                    (wanted == null || wanted(pack.Name)))
                {
                    GuardPaid(pack.Name);
                    if (pack.Name == "kk-verified-replacements.pack" && pack.Bytes > 25L * 1024 * 1024)
                        throw new CatalogueFailure("BAD_ANSWER");
                    entitled.Add(pack.Name, pack);
                    if (!Installed(pack)) offer.Add(pack);
                }
            return offer;
        }

        /// <summary>
        /// Decides whether a paid pack is already in place. Two named packs have their own delivery
        /// layout, and any other pack must be a file of the exact size and hash in the data
        /// directory.
        /// </summary>
        private bool Installed(CataloguePack pack)
        {
            if (pack.Name == "kk-verified-replacements.pack")
                return VerifiedReplacementDelivery.Current(Path.Combine(dataDir,"verified-replacements"), pack, delegate {
                    GuardPaid(pack.Name); return false; });
            if (pack.Name == "kk-hyundai.pack") {
                // current.txt must be at most 256 bytes and hold a generation of eight digits, a
                // dash and twelve lowercase hex characters, such as 12345678-0123456789ab. A
                // marker named after the pack's hash must exist in that generation's folder, and
                // the loaded catalogue must be available and of the same generation.
                string root=Path.Combine(dataDir,"hyundai"), cur=Path.Combine(root, "current.txt");
                CatalogueCacheSources.OrdinaryPath(cur);
                if (!File.Exists(cur) || new FileInfo(cur).Length > 256) return false;
                string gen=File.ReadAllText(cur, Encoding.UTF8).Trim();
                if (!Regex.IsMatch(gen, "\\A[0-9]{8}-[a-f0-9]{12}\\z")) return false;
                string ok=Path.Combine(root,gen,"delivery-"+pack.Sha256+".ok");
                CatalogueCacheSources.OrdinaryPath(ok);
                if (!File.Exists(ok)) return false;
                using (HyundaiCatalog c=HyundaiCatalog.Load(root)) return c.Available && c.Generation==gen; }
            string destination = Path.Combine(dataDir, pack.Name);
            CatalogueCacheSources.OrdinaryPath(destination);
            // A size mismatch is decided without reading the file. Otherwise the whole file is
            // hashed, with the guard checked once per 64 KiB block.
            if (!File.Exists(destination) || new FileInfo(destination).Length != pack.Bytes) return false;
            using (FileStream file = new FileStream(destination, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete))
            using (SHA256 hash = SHA256.Create())
            {
                byte[] buffer = new byte[64 * 1024];
                int count;
                while ((count = file.Read(buffer, 0, buffer.Length)) > 0)
                {
                    GuardPaid(pack.Name);
                    hash.TransformBlock(buffer, 0, count, null, 0);
                }
                hash.TransformFinalBlock(buffer, 0, 0);
                return CatalogueDownload.Hex(hash.Hash) == pack.Sha256;
            }
        }

        /// <summary>
        /// Only a pack identical to one recorded by PaidOffer is accepted. A named mutex for each
        /// delivery is tried without waiting, so a second installer gets RETRY instead of queuing.
        /// Installed is checked again under the lock, since another process may have just finished.
        /// </summary>
        private void InstallPaid(CataloguePack pack, Action<long> progress)
        {
            CataloguePack expected;
            if (pack == null || !entitled.TryGetValue(pack.Name, out expected) ||
                expected.Bytes != pack.Bytes || expected.Sha256 != pack.Sha256)
                throw new CatalogueFailure("DENIED");
            GuardPaid(pack.Name);
            string deliveryId = pack.Name == "kk-hyundai.pack" ? "HyundaiDelivery"
                : pack.Name == "kk-verified-replacements.pack" ? "VerifiedReplacementDelivery"
                : "PaidPack-" + pack.Name;
            using (Mutex deliveryLock = new Mutex(false, "Local\\BrivaDor-" + deliveryId))
            {
                bool lockTaken = false;
                // An AbandonedMutexException means the previous owner exited without releasing.
                // The wait still grants ownership, so it counts as taken.
                try { try { lockTaken = deliveryLock.WaitOne(0); } catch (AbandonedMutexException) { lockTaken = true; }
                    if (!lockTaken) throw new CatalogueFailure("RETRY");
                    if (Installed(pack)) return;
                // Each pack is staged in its own hidden folder inside the data directory, so
                // FetchInto's move stays within one volume and never touches the real destination.
                string folder = Path.Combine(dataDir, ".update-" + pack.Name),
                    temp = Path.Combine(folder, pack.Name), download = temp + ".download";
                CatalogueCacheSources.OrdinaryPath(folder);
                CatalogueCacheSources.OrdinaryPath(temp);
                CatalogueCacheSources.OrdinaryPath(download);
                Directory.CreateDirectory(folder);
                try
                {
                    // A leftover staged pack would make FetchInto return early without
                    // downloading, so it is removed first.
                    if (File.Exists(temp)) File.Delete(temp);
                    // Fetch also verifies the byte count and SHA-256 before publication.
                    FetchInto(folder, pack, progress);
                    GuardPaid(pack.Name);
                    Func<bool> revoked = delegate { GuardPaid(pack.Name); return false; };
                    // The two named packs go through their own checked installers with the
                    // revocation callback. Any other pack is tested as gzip and then swapped into
                    // place.
                    if (pack.Name == "kk-verified-replacements.pack")
                        VerifiedReplacementDelivery.InstallChecked(
                            Path.Combine(dataDir, "verified-replacements"), temp,
                            pack.Bytes, pack.Sha256, revoked);
                    else if (pack.Name == "kk-hyundai.pack")
                        HyundaiDelivery.InstallChecked(Path.Combine(dataDir, "hyundai"),
                            temp, pack.Bytes, pack.Sha256, revoked);
                    else
                    {
                        using (FileStream input = File.OpenRead(temp))
                        using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
                        {
                            // The whole compressed stream is read once; an empty one is damage.
                            byte[] buffer = new byte[64 * 1024];
                            // An empty decompressed stream is DAMAGED. Reading to the end makes
                            // GZipStream throw on a corrupt stream before anything is replaced.
                            if (gzip.Read(buffer, 0, buffer.Length) == 0)
                                throw new CatalogueFailure("DAMAGED");
                            while (gzip.Read(buffer, 0, buffer.Length) > 0)
                                GuardPaid(pack.Name);
                        }
                        string destination = Path.Combine(dataDir, pack.Name);
                        CatalogueCacheSources.OrdinaryPath(destination);
                        GuardPaid(pack.Name);
                        // File.Replace with no backup swaps in the new file when one exists.
                        // File.Move is used when none does.
                        if (File.Exists(destination)) File.Replace(temp, destination, null);
                        else File.Move(temp, destination);
                    }
                    InstalledCount++;
                }
                finally
                {
                    // Cleanup runs on success and on failure. After a successful move the temp
                    // file is gone, so deleting it does nothing, and Directory.Delete only removes
                    // the folder when it is empty.
                    TryDelete(temp);
                    TryDelete(download);
                    // Success moves the only temporary file away. A timeout, cancellation or a
                    // concurrent installer which found content already present leaves no hidden folder.
                    try { Directory.Delete(folder); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                } finally { if (lockTaken) deliveryLock.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// With no name this is the bare manifest payload. With a name, both name and generation
        /// are URL-escaped and appended, so generation must not be null then, because
        /// Uri.EscapeDataString rejects null.
        /// </summary>
        private string VaultBody(string name, string generation)
        {
            string body = CatalogueDownload.Payload(key, deviceId, deviceName, null);
            if (name != null)
                body += "&name=" + Uri.EscapeDataString(name) +
                    "&generation=" + Uri.EscapeDataString(generation);
            return body;
        }

        /// <summary>
        /// The scope is required and cancellation checked before sending. A non-OK response is read
        /// by Refusal and then disposed. The download route maps a 404 to UNKNOWN_PACK.
        /// </summary>
        private HttpWebResponse VaultPost(string route, string body, string scope)
        {
            TrialVault.RequireScope(scope);
            if (cancelled) throw new CatalogueFailure("CANCELLED");
            HttpWebResponse response = Post((CatalogueDownload.EndpointBase
                ?? "https://brivador.com") + "/api/catalogue/vault/" + route, body);
            if (response.StatusCode != HttpStatusCode.OK)
                using (response)
                    throw new CatalogueFailure(Refusal(response, route == "download"));
            return response;
        }

        /// <summary>
        /// Vault JSON replies are capped at 8192 bytes, and a longer body is BAD_ANSWER.
        /// </summary>
        private Dictionary<string, object> VaultJson(string route, string body, string scope)
        {
            using (HttpWebResponse response = VaultPost(route, body, scope))
            using (Stream stream = response.GetResponseStream())
            {
                byte[] bytes = ReadAtMost(stream, 8192);
                if (bytes == null) throw new CatalogueFailure("BAD_ANSWER");
                return TrialVault.ParseObject(bytes);
            }
        }

        /// <summary>
        /// The reply must be exactly {"packs":[...]} with at most eight items. Each item must have
        /// exactly four fields, and its name must be its own brand, with a valid generation, a
        /// 64-character lowercase hex hash, a size up to 1 GiB and no repeated name. The scope is
        /// required again once parsing is done.
        /// </summary>
        private void ReadVaultManifest(string scope)
        {
            Dictionary<string, object> root = VaultJson("manifest", VaultBody(null, null), scope);
            object rawPacks;
            List<object> packs;
            if (root.Count != 1 || !root.TryGetValue("packs", out rawPacks) ||
                (packs = rawPacks as List<object>) == null || packs.Count > 8)
                throw new CatalogueFailure("BAD_ANSWER");
            vaultOffers.Clear();
            foreach (object raw in packs)
            {
                Dictionary<string, object> item = raw as Dictionary<string, object>;
                if (item == null || item.Count != 4)
                    throw new CatalogueFailure("BAD_ANSWER");
                string name = TrialVault.Field(item, "name"),
                    generation = TrialVault.Field(item, "generation"),
                    sha = TrialVault.Field(item, "sha256");
                long bytes = TrialVault.Positive(item, "bytes");
                if (TrialVault.Brand(name) != name || !TrialVault.ValidGeneration(generation) ||
                    !CatalogueDownload.LowerHex(sha, 64) || bytes > 1024L * 1024 * 1024 ||
                    vaultOffers.ContainsKey(name))
                    throw new CatalogueFailure("BAD_ANSWER");
                vaultOffers.Add(name, new VaultOffer {
                    Generation = generation, Pack = new CataloguePack(name, bytes, sha) });
            }
            TrialVault.RequireScope(scope);
        }

        /// <summary>
        /// Each pack and generation has its own file, named pack-generation.kkv in the scope's
        /// vault folder.
        /// </summary>
        private static string VaultPath(string scope, VaultOffer v)
        {
            string path = Path.Combine(TrialVault.VaultFolder(scope),
                v.Pack.Name + "-" + v.Generation + ".kkv");
            CatalogueCacheSources.OrdinaryPath(path);
            return path;
        }

        /// <summary>
        /// A length mismatch is decided without reading. Otherwise the file is hashed from its
        /// current position, with the guard called for every block read.
        /// </summary>
        private static bool SameVault(Stream file, CataloguePack p, Action guard)
        {
            if (file.Length != p.Bytes) return false;
            byte[] buffer = new byte[64 * 1024];
            using (SHA256 hash = SHA256.Create())
            {
                int n;
                while ((n = file.Read(buffer, 0, buffer.Length)) != 0)
                {
                    guard();
                    hash.TransformBlock(buffer, 0, n, null, 0);
                }
                hash.TransformFinalBlock(buffer, 0, 0);
                return CatalogueDownload.Hex(hash.Hash) == p.Sha256;
            }
        }

        /// <summary>
        /// Records the scope for the InstallVault calls that follow and offers only the packs whose
        /// local vault file is missing or does not match.
        /// </summary>
        private List<CataloguePack> VaultOffers()
        {
            vaultScope = TrialVault.Scope();
            ReadVaultManifest(vaultScope);
            var offer = new List<CataloguePack>();
            foreach (VaultOffer v in vaultOffers.Values)
            {
                string path = VaultPath(vaultScope, v);
                if (File.Exists(path))
                    using (var file = File.OpenRead(path))
                        if (SameVault(file, v.Pack, delegate { VaultGuard(vaultScope); })) continue;
                offer.Add(v.Pack);
            }
            return offer;
        }

        /// <summary>
        /// Works like GuardPaid's cancellation and cost checks, but checks the vault scope instead
        /// of access and plan rights.
        /// </summary>
        private void VaultGuard(string scope)
        {
            if (cancelled) throw new CatalogueFailure("CANCELLED");
            TrialVault.RequireScope(scope);
            if (AutomaticTransfer && DateTime.UtcNow >= nextCostCheck)
            {
                if (!Unmetered()) throw new CatalogueFailure("METERED");
                nextCostCheck = DateTime.UtcNow.AddSeconds(3);
            }
        }

        /// <summary>
        /// Accepts only a pack matching the last vault manifest, and downloads it under the scope
        /// captured by VaultOffers.
        /// </summary>
        private void InstallVault(CataloguePack p, Action<long> progress)
        {
            VaultOffer expected;
            if (!vaultOffers.TryGetValue(p.Name, out expected) || expected.Pack.Sha256 != p.Sha256 ||
                expected.Pack.Bytes != p.Bytes)
                throw new CatalogueFailure("DENIED");
            string scope = vaultScope;
            VaultGuard(scope);
            string path = VaultPath(scope, expected);
            // A random temp name in the destination folder keeps concurrent runs apart and keeps
            // the final move on the same volume. FileMode.CreateNew refuses an existing file.
            string temp = Path.Combine(Path.GetDirectoryName(path), Guid.NewGuid().ToString("N") + ".tmp");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            try
            {
                using (HttpWebResponse response = VaultPost("download",
                    VaultBody(p.Name, expected.Generation), scope))
                using (Stream stream = response.GetResponseStream())
                using (FileStream file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (SHA256 hash = SHA256.Create())
                {
                    if (response.ContentLength >= 0 && response.ContentLength != p.Bytes)
                        throw new CatalogueFailure("DAMAGED");
                    long written = 0;
                    byte[] buffer = new byte[64 * 1024];
                    int n;
                    // Reads are not capped to the remaining size here. The check after each
                    // addition still rejects the first block that goes past the advertised size.
                    while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        VaultGuard(scope);
                        written += n;
                        if (written > p.Bytes) throw new CatalogueFailure("DAMAGED");
                        file.Write(buffer, 0, n);
                        hash.TransformBlock(buffer, 0, n, null, 0);
                        if (progress != null) progress(written);
                    }
                    hash.TransformFinalBlock(buffer, 0, 0);
                    if (written != p.Bytes || CatalogueDownload.Hex(hash.Hash) != p.Sha256)
                        throw new CatalogueFailure("DAMAGED");
                    file.Flush(true);
                }
                // The scope and cost are checked once more before the verified file replaces or
                // takes the vault path.
                VaultGuard(scope);
                CatalogueCacheSources.OrdinaryPath(path);
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                InstalledCount++;
            }
            finally { TryDelete(temp); }
        }

        /// <summary>
        /// The name must be a non-empty brand name. The manifest is re-read for this scope, the
        /// local file must match it, and then the server unwraps the content key for this device.
        /// The file is decrypted, gunzipped and read as strict UTF-8.
        /// </summary>
        internal Data OpenVault(string name, string scope)
        {
            if (TrialVault.Brand(name) != name || String.IsNullOrEmpty(name))
                throw new InvalidDataException();
            ReadVaultManifest(scope);
            VaultOffer v;
            if (!vaultOffers.TryGetValue(name, out v)) throw new CatalogueFailure("UNAVAILABLE");
            string path = VaultPath(scope, v);
            if (!File.Exists(path)) throw new FileNotFoundException();
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            {
                Action validate = delegate { VaultGuard(scope); };
                if (!SameVault(file, v.Pack, validate)) throw new CatalogueFailure("DAMAGED");
                // Hashing left the stream at its end, so it is rewound before decryption reads it
                // from the start.
                file.Position = 0;
                using (var device = new TrialVaultDevice(scope))
                {
                    string body = VaultBody(name, v.Generation) + "&device_public=" + device.PublicSpki();
                    Dictionary<string, object> u = VaultJson("unlock", body, scope);
                    // The unlock reply must have exactly three fields and echo the requested name
                    // and generation.
                    if (u.Count != 3 || TrialVault.Field(u, "name") != name ||
                        TrialVault.Field(u, "generation") != v.Generation)
                        throw new InvalidDataException();
                    byte[] key = device.Unwrap(TrialVault.Decode(TrialVault.Field(u, "wrappedKey"), -1));
                    try
                    {
                        using (TrialVaultStream encrypted = new TrialVaultStream(file, name, v.Generation, key, validate))
                        using (GZipStream gzip = new GZipStream(encrypted, CompressionMode.Decompress))
                        using (StreamReader reader = new StreamReader(gzip, new UTF8Encoding(false, true), false, 64 * 1024))
                        {
                            // The local key array is zeroed as soon as the streams are built. The
                            // finally block zeros it again in case construction failed.
                            Array.Clear(key, 0, key.Length);
                            Data data = Data.ReadCatalogue(reader);
                            // The guard runs again after the whole catalogue is read, so a
                            // cancellation or change of scope during parsing discards the result.
                            validate();
                            data.VaultBrand = name;
                            data.VaultScope = scope;
                            return data;
                        }
                    }
                    finally { Array.Clear(key, 0, key.Length); }
                }
            }
        }

        /// <summary>
        /// Pairs an advertised vault pack with the generation it belongs to. The generation is used
        /// for the file path and the download and unlock requests.
        /// </summary>
        private sealed class VaultOffer
        {
            internal CataloguePack Pack;
            internal string Generation;
        }
    }
}
