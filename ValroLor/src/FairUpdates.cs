/*
 * Downloads a licensed trade-fair update feed, checks it and imports it into a FairStore. Every
 * URL is vetted by Https, and every download goes through Fetch, which paces requests, follows
 * same-host redirects and caps sizes. Check walks the feed manifest one permitted edition at a
 * time: it compares identity fields, refuses older or conflicting snapshots, and verifies the
 * SHA-256 digest and record count before calling store.Import. Discover adds unknown editions with
 * their permission reset. The same file also holds small trial-mode helpers: catalogue gating,
 * translated messages and a lookup rate limiter that persists its pause.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ValroLor
{
    public static class FairUpdates
    {
        /// <summary>
        /// Caps the size of every fetched manifest or data body at 10 MiB, counted in UTF-8 bytes
        /// for overrides and in raw bytes for network reads.
        /// </summary>
        private const int MaxBytes = 10 * 1024 * 1024;
        /// <summary>
        /// Caps how many editions one manifest may list.
        /// </summary>
        private const int MaxEditions = 200;
        /// <summary>
        /// When set, Fetch returns this delegate's text instead of going to the network, after the
        /// URL check but without pacing or redirects.
        /// </summary>
        internal static Func<string, string> FetchOverride;
        /// <summary>
        /// Serialises Check and Discover, so the shared lastRequest pacing and the settings writes
        /// of one run do not interleave with another.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Time of the last real network request, shared by all callers. Fetch uses it to keep at
        /// least 500 ms between requests.
        /// </summary>
        private static DateTime lastRequest = DateTime.MinValue;

        /// <summary>
        /// Stored with trailing slashes trimmed, so StandIn can append exactly one "/" when
        /// matching a prefix.
        /// </summary>
        static string endpointBase;
        // The update feed's stand-in (the ServiceStandIns setting): the one http address on this computer a feed or
        // discovery URL may start with; https, or http on this computer.
        internal static string EndpointBase { get { return endpointBase; } set { Uri parsed; if (value != null && (!Uri.TryCreate(value, UriKind.Absolute, out parsed) || !CatalogueDownload.Allowed(parsed) || parsed.Query.Length > 0 || parsed.Fragment.Length > 0)) throw new ArgumentException("The update endpoint must be https, or http on this computer (127.0.0.1 / localhost)."); endpointBase = value == null ? null : value.TrimEnd('/'); } }
        internal static bool StandIn(string value) { Uri parsed; return endpointBase != null && Uri.TryCreate(value, UriKind.Absolute, out parsed) && parsed.UserInfo.Length == 0 && parsed.AbsoluteUri.StartsWith(endpointBase + "/", StringComparison.OrdinalIgnoreCase); }

        private static Uri Https(string value)
        {
            Uri parsed;
            // && binds tighter than ||, so a non-https scheme fails only when StandIn also rejects
            // the URL.
            if (!Uri.TryCreate(value, UriKind.Absolute, out parsed) ||
                parsed.Scheme != Uri.UriSchemeHttps && !StandIn(value) || parsed.Host.Length == 0 ||
                parsed.UserInfo.Length > 0 || value.Length > 4096)
                throw new InvalidOperationException("Use an HTTPS update URL without embedded credentials.");
            return parsed;
        }

        /// <summary>
        /// Returns the body of one URL as strict UTF-8 text.
        /// </summary>
        private static string Fetch(string value)
        { Uri u = Https(value);
          if (FetchOverride != null) { string overridden = FetchOverride(value);
          if (overridden == null || Encoding.UTF8.GetByteCount(overridden) > MaxBytes) throw new InvalidOperationException("Update exceeds the 10 MB limit."); return overridden; }
          // Example: if the last request was 200 ms ago, the wait is 300 ms and the thread sleeps
          // that long. A negative wait means no sleep.
          TimeSpan wait = TimeSpan.FromMilliseconds(500) - (DateTime.UtcNow - lastRequest); if (wait.TotalMilliseconds > 0) Thread.Sleep((int)wait.TotalMilliseconds); lastRequest = DateTime.UtcNow;
          ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
          // Four requests at most: the original plus up to three redirects. A redirect without a
          // Location header resolves to the same URL, so it loops until this limit throws.
          for (int hop = 0; hop < 4; hop++) { HttpWebRequest request = (HttpWebRequest)WebRequest.Create(u);
          request.UserAgent = "TellelioNordara-TradeFairs/1.3 (licensed-directory-updates)";
          request.Accept = "application/json,text/csv,text/tab-separated-values,text/html;q=0.8"; request.Timeout = 12000; request.ReadWriteTimeout = 12000; request.AllowAutoRedirect = false;
          request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
          using (HttpWebResponse r = (HttpWebResponse)request.GetResponse()) { int code = (int)r.StatusCode;
          // Each redirect target must pass Https again and keep the current host, so a chain can
          // never leave the host it started on.
          if (code >= 300 && code < 400) { Uri next = Https(new Uri(u, r.Headers["Location"] ?? "").AbsoluteUri); if (!string.Equals(next.Host, u.Host, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Cross-host update redirects are not allowed."); u = next; continue; }
          // AllowAutoRedirect is off, so 3xx responses arrive here. For the rest, only a status
          // equal to MaxEditions (200) is read. A declared length over the cap fails early; an
          // absent length (-1) is caught by the loop below.
          if (code != MaxEditions || r.ContentLength > MaxBytes) throw new InvalidOperationException("Update response is unavailable or too large.");
          // Reads in 8 KB chunks and throws as soon as the running total would pass MaxBytes. The
          // UTF8Encoding with throwOnInvalid set rejects malformed bytes instead of replacing
          // them.
          using (Stream stream = r.GetResponseStream()) using (MemoryStream memory = new MemoryStream()) { byte[] data = new byte[8192]; int read; while ((read = stream.Read(data, 0, data.Length)) > 0) { if (memory.Length + read > MaxBytes) throw new InvalidOperationException("Update exceeds the 10 MB limit."); memory.Write(data, 0, read); } return new UTF8Encoding(false, true).GetString(memory.ToArray()); } } }
          throw new InvalidOperationException("Too many update redirects."); }
        /// <summary>
        /// Hashes the decoded text re-encoded as UTF-8 and returns lowercase hex without dashes,
        /// matching the normalised form Check takes from the manifest.
        /// </summary>
        private static string Sha(string text) { using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Validates a manifest before any edition is used. It needs schema_version "1" and a valid
        /// generated_utc (ManifestStamp is called here only for its throw). It also needs an
        /// editions JSON array of at most 200 objects.
        /// </summary>
        private static Dictionary<string, object> Manifest(string text) { Dictionary<string, object> root = FairSources.Object(FairSources.ParseJson(text)); if (FairSources.Value(root, "schema_version") != "1") throw new FormatException("Unsupported Trade Fairs update manifest version."); ManifestStamp(root); object editions; if (!root.TryGetValue("editions", out editions) || !(editions is List<object>)) throw new FormatException("The update manifest needs an editions array."); if (FairSources.Array(root, "editions").Count > MaxEditions) throw new FormatException("An update manifest may contain at most 200 editions."); if (FairSources.Array(root, "editions").Any(e => !(e is Dictionary<string, object>))) throw new FormatException("Each manifest edition must be an object."); return root; }
        /// <summary>
        /// The timestamp must be ISO-like: at least 20 characters and 'T' at index 10. It must end
        /// in Z or in an offset shaped ±hh:mm, such as "+02:00", where index length-6 is the sign
        /// and length-3 is the colon. It may not lie in the future. The form yyyy-MM-ddTHH:mm:ssZ
        /// is exactly 20 characters.
        /// </summary>
        private static DateTime ManifestStamp(Dictionary<string, object> root) { string raw = FairSources.Value(root, "generated_utc"); bool zulu = raw.EndsWith("Z", StringComparison.OrdinalIgnoreCase); bool offset = raw.Length >= 6 && (raw[raw.Length - 6] == '+' || raw[raw.Length - 6] == '-') && raw[raw.Length - 3] == ':'; DateTimeOffset timestamp; if (raw.Length < 20 || raw.IndexOf('T') != 10 || (!zulu && !offset) || !DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp) || timestamp.UtcDateTime > DateTime.UtcNow) throw new FormatException("The update manifest needs an explicit, non-future ISO generated_utc timestamp with a time zone."); return timestamp.UtcDateTime; }
        /// <summary>
        /// Compares every identity field, including the directory URL, so an update can only
        /// refresh records of the same edition and never relabel one.
        /// </summary>
        private static bool Agrees(FairEdition local, FairEdition remote)
        { return local.Id == remote.Id && local.Year == remote.Year && local.Fair == remote.Fair && local.StartDate == remote.StartDate && local.EndDate == remote.EndDate && local.DirectoryUrl == remote.DirectoryUrl; }
        /// <summary>
        /// Returns a user-facing message in every case, and stores it as updates.last_result once
        /// the feed is attempted. Failures of one edition are reported and skipped, while
        /// feed-level failures end the run, keeping existing data.
        /// </summary>
        public static string Check(FairStore store)
        { PlanAccess.Require("tradefairs"); if (store == null) throw new ArgumentNullException("store"); if (store.ReadOnly) return "Trade Fairs updates are unavailable while this data folder is read-only.";
          if (store.GetSetting("updates.enabled") != "true") return "Automatic updates are off. Imported data remains searchable offline."; string url = store.GetSetting("updates.url");
          if (string.IsNullOrWhiteSpace(url)) return "No licensed update feed is configured. Record the organizer/publisher permission and HTTPS feed in Sources.";
          // An edition is eligible only when FairSources reports its permission as current and its
          // own updates.allowed.<id> setting is "true".
          Dictionary<string, FairEdition> allowed = store.Editions().Where(e => FairSources.PermissionCurrent(store, e) && store.GetSetting("updates.allowed." + e.Id) == "true").ToDictionary(e => e.Id, StringComparer.Ordinal);
          if (allowed.Count == 0) return "No source has current permission for automatic updates. Nothing was downloaded; existing offline data is unchanged.";
          lock (Sync) {
          var outcome = new List<string>(); int imported = 0;
          // The feed host is parsed before fetching because each edition's data_url must share it.
          // last_attempt is written before the download, so it records failed attempts too.
          try { Uri feed = Https(url); store.SetSetting("updates.last_attempt", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            // The stamp comes from the validated manifest and applies to every edition in it.
            var manifest = Manifest(Fetch(url)); DateTime stamp = ManifestStamp(manifest);
            foreach (object item in FairSources.Array(manifest, "editions"))
            {
              var edition = FairSources.Object(item); string id = FairSources.Value(edition, "id");
              // Editions the store does not permit are skipped silently and never downloaded.
              if (!allowed.ContainsKey(id)) continue;
              try {
                FairEdition remote = FairSources.ReadEdition(edition);
                if (!Agrees(allowed[id], remote)) throw new FormatException("Edition metadata differs; historical attendance will not be relabelled.");
                Uri dataUri = Https(FairSources.Value(edition, "data_url"));
                if (!string.Equals(dataUri.Host, feed.Host, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Data must come from the approved feed host.");
                string expectedSha = FairSources.Value(edition, "sha256").ToLowerInvariant();
                if (expectedSha.Length != 64 || expectedSha.Any(c => !Uri.IsHexDigit(c))) throw new FormatException("Update data needs a SHA-256 integrity value.");
                DateTime accepted;
                // DateTime.TryParse leaves accepted at DateTime.MinValue when the setting is
                // missing or unreadable, so the replay checks below then let any stamp through.
                if (DateTime.TryParse(store.GetSetting("updates.accepted." + id), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out accepted))
                {
                  // Example: accepted time T with stored hash h. A manifest stamped before T is
                  // refused. One stamped at T with a different hash is refused as conflicting. One
                  // stamped at T with hash h falls through to the skip below.
                  if (stamp < accepted || (stamp == accepted && store.GetSetting("updates.sha256." + id) != expectedSha)) throw new InvalidOperationException("An older or conflicting update snapshot cannot replace newer offline records.");
                }
                // Same snapshot as last time: no download, and the existing records stay as they
                // are.
                if (accepted != DateTime.MinValue && stamp == accepted && store.GetSetting("updates.sha256." + id) == expectedSha) { outcome.Add(allowed[id].Fair + " " + allowed[id].Year + ": this snapshot is already current; offline records were kept."); continue; }
                // The body is hashed before parsing, so a mismatch stops the edition before any
                // import work.
                string data = Fetch(dataUri.AbsoluteUri); if (Sha(data) != expectedSha) throw new InvalidOperationException("Update checksum failed. Existing records were kept.");
                string format = FairSources.Value(edition, "format"); if (format.Length == 0) format = "json";
                var imports = FairImporters.ReadText(data, format, allowed[id], dataUri.AbsoluteUri);
                // NumberStyles.None allows digits only, with no sign, spaces or separators. A
                // missing or malformed count fails just like a wrong count.
                int expectedCount; if (!int.TryParse(FairSources.Value(edition, "record_count"), NumberStyles.None, CultureInfo.InvariantCulture, out expectedCount) || expectedCount != imports.Count) throw new FormatException("The update record count does not match its manifest.");
                bool complete = FairSources.Flag(edition, "complete") && FairSources.Value(edition, "coverage_evidence").Length > 0;
                // Coverage evidence, when claimed, must itself be an acceptable URL. Otherwise
                // Https throws and the edition is not imported at all.
                if (complete) Https(FairSources.Value(edition, "coverage_evidence")); var result = store.Import(allowed[id], imports, complete);
                // The stamp is stored with seven fractional digits so it parses back to the exact
                // same ticks, which keeps the equality checks above reliable. Both settings are
                // written only after Import returns.
                store.SetSetting("updates.accepted." + id, stamp.ToString(@"yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture)); store.SetSetting("updates.sha256." + id, expectedSha); outcome.Add(allowed[id].Fair + " " + allowed[id].Year + ": " + result.Summary); imported++;
              } catch (Exception ex) { outcome.Add(id + ": " + ex.Message + " Last good offline data kept."); }
            }
            // last_success moves only when at least one edition imported. Skipped or failed
            // editions leave it unchanged.
            if (imported > 0) store.SetSetting("updates.last_success", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            if (outcome.Count == 0) outcome.Add("No permitted matching edition was supplied by this update feed.");
          } catch (Exception ex) { outcome.Add("Updates unavailable: " + ex.Message + " Last good offline data kept.") ; }
          // The joined outcome is stored and returned whether the run succeeded or failed.
          string result2 = string.Join(Environment.NewLine, outcome.ToArray()); store.SetSetting("updates.last_result", result2); return result2; } }
        /// <summary>
        /// Adds editions the store does not know yet, listed by the discovery manifest. Unlike
        /// Check, fetch or format errors are not caught here; they propagate to the caller.
        /// </summary>
        public static string Discover(FairStore store)
        { if (store == null) throw new ArgumentNullException("store"); if (store.ReadOnly) return "Fair discovery is unavailable in a read-only data folder."; if (store.GetSetting("updates.enabled") != "true") return "Enable permitted updates before automatic fair discovery."; string url = store.GetSetting("updates.discovery.url"); if (url.Length == 0) return "No permitted edition-discovery feed is configured. Official source links remain available in Sources.";
            // Holding the same lock as Check shares the request pacing and keeps discovery from
            // running alongside an update.
            lock (Sync) { Https(url); store.SetSetting("updates.last_attempt", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)); var manifest = Manifest(Fetch(url)); var known = new HashSet<string>(store.Editions().Select(e => e.Id), StringComparer.Ordinal); int added = 0;
              // New editions are saved as unverified, with evidence cleared, redistribution off
              // and completeness not_imported, so Check cannot update them until permission is
              // recorded. Known ids are never overwritten, and a duplicate id within the manifest
              // is added once.
              foreach (object item in FairSources.Array(manifest, "editions")) { FairEdition edition = FairSources.ReadEdition(FairSources.Object(item)); if (!known.Contains(edition.Id)) { edition.PermissionStatus = "unverified"; edition.PermissionEvidence = ""; edition.RedistributionAllowed = false; edition.Completeness = "not_imported"; store.SaveEdition(edition); known.Add(edition.Id); added++; } }
              return added.ToString(CultureInfo.InvariantCulture) + " new exhibition editions discovered. Their exhibitor imports remain permission-gated."; } }
    }
    /// <summary>
    /// Result holder with empty defaults, so consumers can read lists and Summary without null
    /// checks.
    /// </summary>
    public sealed class FairEnrichmentResult { public bool IdentityVerified; public bool Skipped; public string Summary = ""; public List<FairProductEvidence> Products = new List<FairProductEvidence>(); public List<FairSupplierRoleEvidence> SupplierRoles = new List<FairSupplierRoleEvidence>(); public List<string> CheckedUrls = new List<string>(); }

    internal static class TranslatedActionButton
    {
        /// <summary>
        /// MinimumSize is taken from the default size before the caption is set. With AutoSize the
        /// button then grows for longer translated captions but never shrinks below that size.
        /// </summary>
        internal static Button Create(string name, string caption)
        {
            Button button = new Button(); button.MinimumSize = button.Size; button.Name = name; button.AutoSize = true; button.AutoSizeMode = AutoSizeMode.GrowAndShrink; button.Text = caption; return button;
        }
    }
    internal static class TrialCatalogue
    {
        private const string TrialOrganizationPrefix = "sub_kktrial";
        private static volatile bool trialSession;
        /// <summary>
        /// True if the session began as a trial or the current lease is a trial. A session latched
        /// by BeginSession stays gated even if the lease changes, until BeginSession runs again.
        /// </summary>
        internal static bool IsActive { get { return trialSession || IsTrial(PlanAccess.Current); } }
        internal static void BeginSession()
        {
            trialSession = IsTrial(PlanAccess.Current);
        }
        /// <summary>
        /// Accepts only the exact prefix followed by exactly 24 ASCII letters or digits, 35
        /// characters in all. A null lease or organisation, any other length or any other character
        /// returns false.
        /// </summary>
        internal static bool IsTrial(PlanLease lease)
        {
            string organization = lease == null ? null : lease.OrganizationId;
            if (organization == null || organization.Length != TrialOrganizationPrefix.Length + 24 || !organization.StartsWith(TrialOrganizationPrefix, StringComparison.Ordinal)) return false;
            for (int i = TrialOrganizationPrefix.Length; i < organization.Length; i++)
            { char character = organization[i]; if ((character < 'A' || character > 'Z') && (character < 'a' || character > 'z') && (character < '0' || character > '9')) return false; }
            return true;
        }
        /// <summary>
        /// While trial mode is active, only the pack named kk-hs.pack may be downloaded.
        /// </summary>
        internal static bool AllowsDownload(string name)
        {
            return !IsActive || name == "kk-hs.pack";
        }
        /// <summary>
        /// Built-in demo catalogue in tab-separated sections, each headed "#NAME count" and
        /// followed by that many rows. For example, the WORDS row for filter lists part indexes
        /// 0,1,2,5, which are the four filter parts among the six PARTS rows.
        /// </summary>
        internal const string Sample = "#SRC 1\n0\tTrial demonstration\tTellelio & Nordara\t0\n" +
            "#PARTS 6\nCummins\tKKDEMO1001\tKKDEMO1001\tFuel filter\t1\nCummins\tKKDEMO1002\tKKDEMO1002\tFuel filter\t1\nCummins\tKKDEMO1003\tKKDEMO1003\tOil filter\t2\nCummins\tKKDEMO1004\tKKDEMO1004\tM11 water pump\t3\nCummins\tKKDEMO1005\tKKDEMO1005\tGasket\t4\nCummins\tKKDEMO1006\tKKDEMO1006\tAir filter\t5\n" +
            "#LINKS 1\n0\t1\tS\t0\n#ENG 0\n#APPS 0\n" +
            "#WORDS 8\nair\t5\nfilter\t0,1,2,5\nfuel\t0,1\ngasket\t4\nm11\t3\noil\t2\npump\t3\nwater\t3\n" +
            "#I18W 1\nfilter\tfiltre\tfiltro\tfilter\t滤清器\n";
        internal static string Opening
        {
            get { return Words("Opening protected catalogue…", "Ouverture du catalogue protégé…", "Abriendo el catálogo protegido…", "Geschützter Katalog wird geöffnet…", "正在打开受保护的目录…", "Abrindo o catálogo protegido…", "جارٍ فتح الكتالوج المحمي…"); }
        }
        internal static string OpenFailed
        {
            get { return Words("The protected catalogue could not be opened. Check the download in Settings.", "Impossible d’ouvrir le catalogue protégé. Vérifiez le téléchargement dans les paramètres.", "No se pudo abrir el catálogo protegido. Revise la descarga en Configuración.", "Der geschützte Katalog konnte nicht geöffnet werden. Prüfen Sie den Download in den Einstellungen.", "无法打开受保护的目录。请在设置中检查下载。", "Não foi possível abrir o catálogo protegido. Verifique o download nas configurações.", "تعذر فتح الكتالوج المحمي. تحقق من التنزيل في الإعدادات."); }
        }
        internal static string DeviceLocked
        {
            get { return Words("Windows could not unlock the catalogue on this device.", "Windows n’a pas pu déverrouiller le catalogue sur cet appareil.", "Windows no pudo desbloquear el catálogo en este equipo.", "Windows konnte den Katalog auf diesem Gerät nicht entsperren.", "Windows 无法在此设备上解锁目录。", "O Windows não conseguiu desbloquear o catálogo neste dispositivo.", "تعذر على Windows فتح قفل الكتالوج على هذا الجهاز."); }
        }
        internal static string RetryDelay
        {
            get { return Words("Please try downloading again in {0} seconds.", "Réessayez le téléchargement dans {0} secondes.", "Vuelva a intentar la descarga en {0} segundos.", "Versuchen Sie den Download in {0} Sekunden erneut.", "请在 {0} 秒后重试下载。", "Tente baixar novamente em {0} segundos.", "أعد محاولة التنزيل بعد {0} ثانية."); }
        }
        internal static string MissingParts
        {
            get { return Words("To search parts, open Settings and choose Download included catalogues.", "Pour rechercher des pièces, ouvrez les paramètres et téléchargez les catalogues inclus.", "Para buscar piezas, abra Configuración y descargue los catálogos incluidos.", "Öffnen Sie die Einstellungen und laden Sie die enthaltenen Kataloge für die Teilesuche herunter.", "请打开设置并下载包含的目录，以搜索零件。", "Para procurar peças, abra as configurações e baixe os catálogos incluídos.", "للبحث عن القطع، افتح الإعدادات ونزّل الكتالوجات المشمولة."); }
        }
        /// <summary>
        /// Picks the string at index L.Cur in the order en, fr, es, de, zh, pt, ar. Out-of-range
        /// values are clamped, so -1 gives English and 9 gives Arabic.
        /// </summary>
        internal static string Words(string en, string fr, string es, string de, string zh, string pt, string ar)
        { return new[] { en, fr, es, de, zh, pt, ar }[Math.Max(0, Math.Min(6, L.Cur))]; }
        internal static string FullCatalogueRequired
        {
            get { return Words("This catalogue is outside your trial.", "Ce catalogue est hors de votre offre d’essai.", "Este catálogo queda fuera de su prueba.", "Dieser Katalog ist nicht Teil Ihres Testzugangs.", "此目录不包含在您的试用中。", "Este catálogo não está incluído no seu teste.", "هذا الكتالوج غير مشمول في تجربتك."); }
        }
    }
    /// <summary>
    /// Rate-limits trial lookups to 120 distinct references per minute. Exceeding that starts a
    /// five-minute pause, saved to a file so it survives restarts.
    /// </summary>
    internal sealed class TrialLookupPace
    {
        internal const int DistinctPerMinute = 120;
        private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan Pause = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Injected clock, so tests can control time.
        /// </summary>
        private readonly Func<DateTime> utc;
        private readonly string file;
        /// <summary>
        /// Maps each reference to the time it was first seen in the current window, ignoring case.
        /// </summary>
        private readonly Dictionary<string, DateTime> recent = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private DateTime resume;
        /// <summary>
        /// Restores a saved pause from the file only if it holds at most 32 bytes of plain digits
        /// forming a valid positive tick count. Unreadable files are ignored, leaving no pause.
        /// </summary>
        internal TrialLookupPace(string file, Func<DateTime> utc)
        {
            this.file = file; this.utc = utc;
            try
            {
                long ticks;
                if (System.IO.File.Exists(file) && new System.IO.FileInfo(file).Length <= 32 && long.TryParse(System.IO.File.ReadAllText(file), NumberStyles.None, CultureInfo.InvariantCulture, out ticks) && ticks > 0 && ticks <= DateTime.MaxValue.Ticks)
                    resume = new DateTime(ticks, DateTimeKind.Utc);
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Returns false during a pause. Blank references are always allowed and are not counted.
        /// </summary>
        internal bool Allow(string reference)
        {
            DateTime now = utc(); if (resume > now) return false;
            reference = (reference ?? "").Trim(); if (reference.Length == 0) return true;
            // Iterates over a copy of the keys, because removing from a Dictionary while
            // enumerating it throws. An entry expires one minute after it was first seen; repeats
            // do not refresh it.
            foreach (string known in new List<string>(recent.Keys))
            { if (now - recent[known] >= Window) recent.Remove(known); }
            // A reference already in the window costs nothing, so repeated lookups of the same
            // item never hit the limit.
            if (recent.ContainsKey(reference)) return true;
            if (recent.Count < DistinctPerMinute) { recent.Add(reference, now); return true; }
            // The 121st distinct reference within a minute starts a five-minute pause and empties
            // the window. The attempt that triggers it is refused.
            resume = now + Pause; recent.Clear();
            if (!string.IsNullOrEmpty(file))
            {
                // The resume time is written as UTC ticks, the form the constructor parses. Write
                // failures are swallowed, so the pause still holds in memory.
                try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)); System.IO.File.WriteAllText(file, resume.Ticks.ToString(CultureInfo.InvariantCulture)); }
                catch (System.IO.IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return false;
        }
    }
}
