/*
 * Decides when to offer the catalogue pack download, and supplies the shared pieces the download
 * code relies on: the endpoint address rule, the request payload, a bounded manifest parser, hex
 * and size formatting, and localized failure texts. OfferMissing takes a session-wide named mutex
 * so only one running copy shows the offer. When employee sign-in is enabled it only records a
 * deferral, and AfterEmployeeSignIn runs the offer later. OfferMissingOnce clears leftover partial
 * files and checks plan, permission, recency and network gates. It then shows a
 * CatalogueDownloader inside a modal CatalogueDownloadForm, and that download work depends on
 * ParseManifest and its nested size-limited JSON reader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ValroLor {
    internal static class CatalogueDownload {
        /// <summary>
        /// Returns false when another process already owns the mutex or the mutex could not be
        /// created. Otherwise it returns true, even if no window was shown because the offer was
        /// deferred or skipped.
        /// </summary>
        internal static bool OfferMissing(string exeDir) {
            Mutex first = null; bool owned = false;
            // The out flag is true only when this call created the mutex. If another instance
            // already holds the name, owned stays false; if the constructor throws, first stays
            // null and the offer is skipped.
            try { first = new Mutex(true, "Local\\BrivaDor-CatalogueDownload", out owned); } catch (Exception) { owned = false; }
            if (!owned) { if (first != null) first.Dispose(); return false; }
            try {
                // The deferral is stored in DeferredForEmployee so that AfterEmployeeSignIn can
                // run the same offer once someone has signed in.
                bool deferred = NeedsEmployeeLogin(ImsStore.DefaultFolder());
                DeferredForEmployee = deferred;
                if (!deferred) OfferMissingOnce(exeDir);
            }
            finally { try { first.ReleaseMutex(); } catch (Exception) { } first.Dispose(); }
            return true;
        }

        /// <summary>
        /// Reads Enabled from an EmployeeStore built over the folder. Any exception counts as
        /// sign-in required, so a broken store defers the offer instead of skipping the sign-in
        /// check.
        /// </summary>
        internal static bool NeedsEmployeeLogin(string folder) {
            try { return new EmployeeStore(folder, delegate { return 0; }, false, null).Enabled; }
            catch (Exception) { return true; }
        }

        internal static bool DeferredForEmployee { get; private set; }

        internal static void AfterEmployeeSignIn(IWin32Window owner) {
            if (!DeferredForEmployee) return;
            // The flag is cleared before the offer runs, so a second sign-in in the same session
            // does not offer again. Without the data.read permission the deferred offer is dropped
            // for this session.
            DeferredForEmployee = false;
            if (EmployeeAccess.Has("data.read")) OfferMissingOnce(Path.GetDirectoryName(Application.ExecutablePath), false, owner);
        }

        /// <summary>
        /// With manual true, the recent-check and network-availability gates are bypassed. Passing
        /// an owner parents the dialog to it and enables the follow-up notice. Every exception is
        /// swallowed, so a failed offer never stops the caller.
        /// </summary>
        internal static void OfferMissingOnce(string exeDir, bool manual = false, IWin32Window owner = null) {
            try {
                string dataDir = Path.Combine(exeDir, "data");
                // Leftover partial files (pack name plus TempSuffix) from an interrupted run are
                // deleted, but only for packs the trial allows. A failed delete is ignored.
                foreach (string pack in Packs) {
                    if (TrialCatalogue.AllowsDownload(pack)) {
                        string part = Path.Combine(dataDir, pack + TempSuffix);
                        try { if (File.Exists(part)) File.Delete(part); } catch (Exception) { }
                    }
                }
                // A pack is wanted only if the plan has its feature (see FeatureOf) and the trial
                // allows it. The predicate filters both the Missing check and the downloader.
                Predicate<string> wanted = delegate(string pack) { return PlanAccess.Has(FeatureOf(pack)) && TrialCatalogue.AllowsDownload(pack); };
                // configured is false only while a trial is active without the parts feature.
                // Configured users need data.read plus the parts or hs feature. Unless manual,
                // they also need no recent check and an available network. Unconfigured trial
                // users go ahead only when a wanted pack file is missing.
                bool configured = !TrialCatalogue.IsActive || PlanAccess.Has("parts");
                if (configured && (!EmployeeAccess.Has("data.read") || (!PlanAccess.Has("parts") && !PlanAccess.Has("hs")))) return;
                if (configured && !manual && (CatalogueTransfers.CheckedRecently(dataDir) || !NetworkInterface.GetIsNetworkAvailable())) return;
                if (!configured && Missing(dataDir, wanted).Count == 0) return;
                string credential = LicenseGate.CatalogueCredential;
                // Without a catalogue credential nothing can be requested, so the offer ends
                // silently.
                if (credential.Length == 0) return;
                // Only InvalidOperationException is caught. The device id is then left empty
                // instead of aborting here, and Payload later decides whether it is usable.
                string device; try { device = LicenseDeviceIdentity.Id; } catch (InvalidOperationException) { device = ""; }
                // Registers the catdl strings before the form and FailureText look them up.
                Texts();
                // SyncEntitled carries the configured decision into the downloader.
                CatalogueDownloader downloader = new CatalogueDownloader(dataDir, credential, device, LicenseDeviceIdentity.Name, wanted) { SyncEntitled = configured };
                using (CatalogueDownloadForm window = new CatalogueDownloadForm(downloader, manual)) {
                    LicenseGate.Watch(window);
                    if (owner == null) window.ShowDialog(); else window.ShowDialog(owner);
                    // The installed-packs notice appears only for the signed-in path with an
                    // owner, and only if at least one pack was installed. The start-up path shows
                    // nothing extra.
                    if (owner != null && downloader.InstalledCount > 0)
                        Quiet.Box(owner, CatalogueTransfers.Reopen, L.T("catdl.title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The shift gives 536,870,912 bytes. ParseManifest rejects any manifest entry larger than
        /// this.
        /// </summary>
        internal const long MaxPackBytes = 512L << 20; // 512 MiB
        private const string ManifestPath = "/api/catalogue/manifest";
        private const string DownloadPath = "/api/catalogue/download";
        /// <summary>
        /// A null value means the built-in https host is used by ManifestUrl and DownloadUrl.
        /// </summary>
        private static string endpointBase;
        private static bool textsAdded;

        /// <summary>
        /// Accepts the Packs entries plus two extra names. The extras can pass the manifest, but
        /// Missing and the start-up offer iterate Packs only.
        /// </summary>
        internal static bool AllowedPack(string name) {
            return Array.IndexOf(Packs, name) >= 0 || name == "kk-hyundai.pack" || name == "kk-verified-replacements.pack";
        }

        /// <summary>
        /// Throws CatalogueFailure with a code that FailureText understands when the trial blocks
        /// the pack. The two extra names also run their own Guard checks.
        /// </summary>
        internal static void PackGuard(string name) {
            if (!TrialCatalogue.AllowsDownload(name)) throw new CatalogueFailure("TRIAL_CATALOGUE");
            if (name == "kk-hyundai.pack") HyundaiCatalog.Guard();
            if (name == "kk-verified-replacements.pack") VerifiedReplacementClaims.Guard();
        }

        internal static string EndpointBase {
            get { return endpointBase; }
            // Null restores the built-in host. Any other value must be absolute, pass Allowed, and
            // have no query or fragment, or ArgumentException is thrown. Trailing slashes are
            // trimmed so appending a path starting with a slash never doubles it.
            set {
                if (value == null) { endpointBase = null; return; }
                Uri parsed;
                if (!Uri.TryCreate(value, UriKind.Absolute, out parsed) || !Allowed(parsed) || parsed.Query.Length > 0 || parsed.Fragment.Length > 0)
                    throw new ArgumentException("The catalogue endpoint must be https, or http on this computer (127.0.0.1 / localhost).");
                endpointBase = value.TrimEnd('/');
            }
        }
        internal static string ManifestUrl { get { return endpointBase == null ? "https://brivador.com" + ManifestPath : endpointBase + ManifestPath; } }
        internal static string DownloadUrl { get { return endpointBase == null ? "https://brivador.com" + DownloadPath : endpointBase + DownloadPath; } }

        // Anything that is neither https nor a loopback address is refused so a
        // bad state value or hand-edited config cannot redirect a
        // licence-authenticated request to a third party.
        internal static bool Allowed(Uri uri) {
            // Embedded user information is refused outright, before the scheme is checked.
            if (uri == null || !uri.IsAbsoluteUri || uri.UserInfo.Length > 0) return false;
            if (uri.Scheme == Uri.UriSchemeHttps) return true;
            // Plain http is accepted only when the host is the IPv4 loopback literal or the
            // loopback name in any letter case.
            return uri.Scheme == Uri.UriSchemeHttp
                && (uri.Host == "127.0.0.1" || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The order here also sets the sort order of parsed manifest packs.
        /// </summary>
        internal static readonly string[] Packs = new string[] { "kk-cummins.pack", "kk-hs.pack" };
        /// <summary>
        /// Counted in UTF-8 bytes of the whole response body, not in characters.
        /// </summary>
        internal const int MaxManifestBytes = 4096;
        /// <summary>
        /// Partial downloads use this suffix next to the final pack name in the data folder.
        /// </summary>
        internal const string TempSuffix = ".download";

        internal static List<string> Missing(string dataDir) { return Missing(dataDir, null); }
        /// <summary>
        /// Lists packs whose file is absent from dataDir and that pass wanted; a null predicate
        /// accepts all. Returns an empty list when every wanted pack is present.
        /// </summary>
        internal static List<string> Missing(string dataDir, Predicate<string> wanted) {
            List<string> missing = new List<string>();
            foreach (string pack in Packs) if (!File.Exists(Path.Combine(dataDir, pack))) { if (wanted == null || wanted(pack)) missing.Add(pack); }
            return missing;
        }

        // kk-hs.pack is licensed as a feature of its own alongside "parts".
        internal static string FeatureOf(string pack) { return pack == "kk-hs.pack" ? "hs" : "parts"; }
        /// <summary>
        /// Builds a form-encoded body with every value escaped. A null deviceName falls back to a
        /// generic name. A null pack leaves out the name field for the manifest request; otherwise
        /// the field is appended, as in name=kk-hs.pack. The failure codes thrown here map to
        /// messages in FailureText.
        /// </summary>
        internal static string Payload(string key, string deviceId, string deviceName, string pack) {
            if (!PlanAccess.ValidDeviceId(deviceId)) throw new CatalogueFailure("DEVICE_ID_UNAVAILABLE");
            if (LicenseGate.KeyProblem(key).Length > 0) throw new CatalogueFailure("DENIED");
            string payload = "protocol=3&device_id=" + Uri.EscapeDataString(deviceId)
                + "&device_name=" + Uri.EscapeDataString(deviceName ?? "Windows PC")
                + "&key=" + Uri.EscapeDataString(key);
            return pack == null ? payload : payload + "&name=" + Uri.EscapeDataString(pack);
        }

        // A small schema-specific parser avoids a ScriptSerializer recursion or
        // multi-gigabyte DOM/element bomb. Numbers are tiny integers only.
        internal static List<CataloguePack> ParseManifest(string body) {
            // Null is the single answer for every rejected manifest, whether empty, oversized,
            // malformed or failing a field rule.
            if (string.IsNullOrEmpty(body) || Encoding.UTF8.GetByteCount(body) > MaxManifestBytes) return null;
            object parsed;
            // Only FormatException comes from the reader on bad syntax or limits; it becomes a
            // null result.
            try { parsed = new ManifestJson(body).Document(); } catch (FormatException) { return null; }
            Dictionary<string, object> fields = parsed as Dictionary<string, object>;
            object rawPacks;
            if (fields == null || !fields.TryGetValue("packs", out rawPacks)) return null;
            List<object> entries = rawPacks as List<object>;
            if (entries == null) return null;
            List<CataloguePack> packs = new List<CataloguePack>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (object raw in entries) {
                Dictionary<string, object> entry = raw as Dictionary<string, object>;
                object nb, no; string name;
                // A missing or non-string name rejects the whole manifest. An unknown but
                // well-formed name is skipped on the next line, and a repeated known name rejects
                // it all.
                if (entry == null || !entry.TryGetValue("name", out nb) || !(nb is string)) return null;
                name = (string)nb;
                if (!AllowedPack(name)) continue;
                if (!seen.Add(name)) return null;
                long bytes; string sha;
                // bytes must be plain digits in the range 1 to MaxPackBytes, so 0, a negative
                // number, a fraction or an exponent form such as 1e3 all reject the manifest.
                if (!entry.TryGetValue("bytes", out no) || !WholeNumber(no as ManifestJson.Number, out bytes) || bytes < 1 || bytes > MaxPackBytes) return null;
                // This pack has its own range: at least 18 bytes and at most 25 MiB (26,214,400
                // bytes).
                if (name == "kk-verified-replacements.pack" && (bytes < 18 || bytes > 25L << 20)) return null;
                // A missing or non-string sha256 becomes null and fails LowerHex, as does
                // uppercase hex.
                sha = entry.TryGetValue("sha256", out no) ? no as string : null;
                if (!LowerHex(sha, 64)) return null;
                packs.Add(new CataloguePack(name, bytes, sha));
            }
            // Sorts by position in Packs, with the extra names ranked after all of them. A
            // manifest listing kk-hs.pack first still comes back with Packs[0] first. List.Sort is
            // not stable, so the two extras keep no guaranteed order.
            packs.Sort(delegate(CataloguePack a, CataloguePack b) { int ia = Array.IndexOf(Packs, a.Name); int ib = Array.IndexOf(Packs, b.Name); return (ia < 0 ? Packs.Length : ia).CompareTo(ib < 0 ? Packs.Length : ib); });
            return packs;
        }

        /// <summary>
        /// Accepts only 1 to 18 ASCII digits, so every accepted value fits in a long. Signs,
        /// decimal points and exponents are refused before parsing.
        /// </summary>
        private static bool WholeNumber(ManifestJson.Number number, out long value) {
            value = 0; if (number == null || number.Text.Length == 0 || number.Text.Length > 18) return false;
            foreach (char c in number.Text) if (c < '0' || c > '9') return false;
            return long.TryParse(number.Text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        // SHA-256 text must be lowercase hex.
        internal static bool LowerHex(string value, int length) {
            // Requires exactly length characters, each 0-9 or a-f.
            if (value == null || value.Length != length) return false;
            foreach (char c in value) if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
        }

        /// <summary>
        /// Emits two lowercase hex digits per byte, the same form LowerHex accepts, so a computed
        /// digest can be compared with a manifest value as text.
        /// </summary>
        internal static string Hex(byte[] bytes) {
            StringBuilder text = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) text.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return text.ToString();
        }

        /// <summary>
        /// Divides by 1,048,576. Negative input shows as 0, and any positive size under 0.1 shows
        /// as 0.1. Below 10 one decimal is kept, otherwise whole numbers: 5,500,000 bytes gives 5.2
        /// and 20,000,000 gives 19. When L.Cur is 1, 2 or 3 the point becomes a comma.
        /// </summary>
        internal static string Megabytes(long bytes) {
            double megabytes = Math.Max(0, bytes) / 1048576.0;
            if (bytes > 0 && megabytes < 0.1) megabytes = 0.1;
            string number = megabytes < 10 ? Math.Round(megabytes, 1).ToString("0.0", CultureInfo.InvariantCulture) : Math.Round(megabytes).ToString("0", CultureInfo.InvariantCulture);
            return L.Cur == 1 || L.Cur == 2 || L.Cur == 3 ? number.Replace('.', ',') : number;
        }

        /// <summary>
        /// A code such as TRIAL_DOWNLOAD_COOLDOWN:15 puts 15 into the RetryDelay text. METERED
        /// returns the cost notice without the closing note. Every other code, including null or an
        /// unknown one, gets a message followed by catdl.note.
        /// </summary>
        internal static string FailureText(string code, string dataDir) {
            int minutes; const string cooldown = "TRIAL_DOWNLOAD_COOLDOWN:";
            if (code != null && code.StartsWith(cooldown, StringComparison.Ordinal) && int.TryParse(code.Substring(cooldown.Length), out minutes))
                return string.Format(L.DisplayCulture, TrialCatalogue.RetryDelay, minutes);
            if (code == "METERED") return CatalogueTransfers.CostNotice;
            // Both registrations run first so that the catdl keys and the LicenseGate failure
            // texts exist before lookup.
            Texts();
            LicenseGate.Texts();
            switch (code ?? "") {
                // All three device-limit codes share the licence text for DEVICE_LIMIT.
                case "DEVICE_LIMIT":
                case "DEVICE_HISTORY_LIMIT":
                case "DEVICE_REVIEW_REQUIRED":
                    return LicenseGate.FailureText("DEVICE_LIMIT") + " " + L.T("catdl.note");
                case "DEVICE_DEACTIVATED": return LicenseGate.FailureText(code) + " " + L.T("catdl.note");
                // Both device-id problems show the licence text for DEVICE_ID_UNAVAILABLE.
                case "DEVICE_ID_UNAVAILABLE":
                case "INVALID_DEVICE":
                    return LicenseGate.FailureText("DEVICE_ID_UNAVAILABLE") + " " + L.T("catdl.note");
                case "DENIED": return LicenseGate.FailureText("DENIED") + " " + L.T("catdl.note");
                case "TRIAL_CATALOGUE": return TrialCatalogue.FullCatalogueRequired + " " + L.T("catdl.note");
                case "UPGRADE_REQUIRED": return L.T("catdl.errUpgrade") + " " + L.T("catdl.note");
                case "LIMIT": return L.T("catdl.errLimit") + " " + L.T("catdl.note");
                case "UNAVAILABLE":
                case "RETRY":
                case "UNKNOWN_PACK": return L.T("catdl.errUnavailable") + " " + L.T("catdl.note");
                case "DAMAGED": return L.T("catdl.errDamaged") + " " + L.T("catdl.note");
                case "BAD_ANSWER": return L.T("catdl.errAnswer") + " " + L.T("catdl.note");
                // The data folder is inserted into the disk message; null becomes empty text.
                case "DISK": return L.F("catdl.errDisk", dataDir ?? "") + " " + L.T("catdl.note");
                case "CANCELLED": return L.T("catdl.cancelled") + " " + L.T("catdl.note");
                case "NETWORK": return L.T("catdl.errNetwork") + " " + L.T("catdl.note");
                default: return L.T("catdl.errOther") + " " + L.T("catdl.note");
            }
        }

        /// <summary>
        /// Registers the strings once per process. Each L.A call gives a key followed by five
        /// language variants.
        /// </summary>
        internal static void Texts() {
            if (textsAdded) return;
            textsAdded = true;
            L.A("catdl.title", "Parts catalogue", "Catalogue de pièces", "Catálogo de piezas", "Teilekatalog", "零件目录");
            L.A("catdl.intro", "The parts catalogue is not installed on this PC yet, so the Parts Finder is empty. Download it now from brivador.com; this is needed only once.", "Le catalogue de pièces n'est pas encore installé sur ce PC : la Recherche pièces est vide. Vous pouvez le télécharger maintenant depuis brivador.com ; une seule fois suffit.", "El catálogo de piezas aún no está instalado en este PC, por lo que el Buscador de piezas está vacío. Descárguelo ahora desde brivador.com; solo hace falta una vez.", "Der Teilekatalog ist auf diesem PC noch nicht installiert, daher ist die Teilesuche leer. Laden Sie ihn jetzt von brivador.com herunter; das ist nur einmal nötig.", "此电脑尚未安装零件目录，因此零件查询为空。请立即从 brivador.com 下载，只需下载一次。");
            L.A("catdl.introHs", "The HS customs code data is not installed on this PC yet, so Landed cost cannot suggest HS codes. Download it now from brivador.com; this is needed only once.", "Les données des codes douaniers SH ne sont pas encore installées sur ce PC : le Coût de revient ne peut pas proposer de codes SH. Vous pouvez les télécharger maintenant depuis brivador.com ; une seule fois suffit.", "Los datos de códigos aduaneros SA aún no están instalados en este PC, por lo que el Coste de importación no puede sugerir códigos SA. Descárguelos ahora desde brivador.com; solo hace falta una vez.", "Die HS-Zolltarifdaten sind auf diesem PC noch nicht installiert, daher können die Einstandskosten keine HS-Codes vorschlagen. Laden Sie sie jetzt von brivador.com herunter; das ist nur einmal nötig.", "此电脑尚未安装 HS 海关编码数据，因此到岸成本无法建议 HS 编码。请立即从 brivador.com 下载，只需下载一次。");
            L.A("catdl.checking", "Checking the download size on brivador.com...", "Vérification de la taille du téléchargement sur brivador.com...", "Comprobando el tamaño de la descarga en brivador.com...", "Downloadgröße wird bei brivador.com geprüft...", "正在向 brivador.com 查询下载大小……");
            L.A("catdl.size", "Download size: {0} MB.", "Taille du téléchargement : {0} Mo.", "Tamaño de la descarga: {0} MB.", "Downloadgröße: {0} MB.", "下载大小：{0} MB。");
            L.A("catdl.download", "Download now", "Télécharger maintenant", "Descargar ahora", "Jetzt herunterladen", "立即下载");
            L.A("catdl.later", "Later", "Plus tard", "Más tarde", "Später", "稍后");
            L.A("catdl.cancel", "Cancel", "Annuler", "Cancelar", "Abbrechen", "取消");
            L.A("catdl.retry", "Retry", "Réessayer", "Reintentar", "Erneut versuchen", "重试");
            L.A("catdl.continue", "Continue without catalogue", "Continuer sans catalogue", "Continuar sin catálogo", "Ohne Katalog fortfahren", "不安装目录，继续");
            L.A("catdl.progress", "Downloading: {0} of {1} MB", "Téléchargement : {0} sur {1} Mo", "Descargando: {0} de {1} MB", "Download: {0} von {1} MB", "正在下载：{0} / {1} MB");
            L.A("catdl.cancelling", "Cancelling the download...", "Annulation du téléchargement...", "Cancelando la descarga...", "Download wird abgebrochen...", "正在取消下载……");
            L.A("catdl.cancelled", "Download cancelled; the incomplete file was deleted.", "Téléchargement annulé ; le fichier incomplet a été supprimé.", "Descarga cancelada; se eliminó el archivo incompleto.", "Download abgebrochen; die unvollständige Datei wurde gelöscht.", "下载已取消，未完成的文件已删除。");
            L.A("catdl.note", "The program opens normally without this download, and this window appears again at the next start.", "Le programme s'ouvre normalement sans ce téléchargement, et cette fenêtre réapparaîtra au prochain démarrage.", "El programa se abre normalmente sin esta descarga, y esta ventana volverá a aparecer en el próximo inicio.", "Das Programm öffnet sich auch ohne diesen Download normal, und dieses Fenster erscheint beim nächsten Start erneut.", "没有此下载，程序也会正常打开；下次启动时会再次显示此窗口。");
            L.A("catdl.errNetwork", "No connection to brivador.com, or the connection was interrupted. Check your internet connection.", "Pas de connexion à brivador.com, ou la connexion a été interrompue. Vérifiez votre connexion Internet.", "No hay conexión con brivador.com o la conexión se interrumpió. Compruebe su conexión a Internet.", "Keine Verbindung zu brivador.com oder die Verbindung wurde unterbrochen. Prüfen Sie Ihre Internetverbindung.", "无法连接 brivador.com，或连接已中断。请检查网络连接。");
            L.A("catdl.errUnavailable", "The catalogue download service is busy or unavailable right now. Try again in a few minutes.", "Le service de téléchargement du catalogue est occupé ou indisponible pour le moment. Réessayez dans quelques minutes.", "El servicio de descarga del catálogo está ocupado o no disponible en este momento. Inténtelo de nuevo en unos minutos.", "Der Katalog-Downloaddienst ist gerade ausgelastet oder nicht verfügbar. Versuchen Sie es in einigen Minuten erneut.", "目录下载服务繁忙或暂时不可用。请几分钟后再试。");
            L.A("catdl.errLimit", "This licence has reached today's catalogue download limit. Try again tomorrow.", "Cette licence a atteint la limite de téléchargements du catalogue pour aujourd'hui. Réessayez demain.", "Esta licencia alcanzó el límite de descargas del catálogo de hoy. Inténtelo de nuevo mañana.", "Diese Lizenz hat das heutige Limit für Katalog-Downloads erreicht. Versuchen Sie es morgen erneut.", "此许可证今日的目录下载次数已达上限。请明天再试。");
            L.A("catdl.errUpgrade", "Your plan does not include this catalogue download. See My license / billing to change plan.", "Votre offre n'inclut pas ce téléchargement de catalogue. Changez d'offre dans Ma licence / facturation.", "Su plan no incluye esta descarga de catálogo. Cambie de plan en Mi licencia / facturación.", "Ihr Plan umfasst diesen Katalog-Download nicht. Plan ändern unter Meine Lizenz / Abrechnung.", "您的套餐不包含此目录下载。请在“我的许可证 / 账单”中更改套餐。");
            L.A("catdl.errDamaged", "The downloaded file was incomplete or damaged (wrong size or checksum) and was deleted.", "Le fichier téléchargé était incomplet ou endommagé (taille ou somme de contrôle incorrecte) et a été supprimé.", "El archivo descargado estaba incompleto o dañado (tamaño o suma de comprobación incorrectos) y se eliminó.", "Die heruntergeladene Datei war unvollständig oder beschädigt (falsche Größe oder Prüfsumme) und wurde gelöscht.", "下载的文件不完整或已损坏（大小或校验和不符），已删除。");
            L.A("catdl.errAnswer", "The download service sent an unexpected answer. Try again later or contact support.", "Le service de téléchargement a envoyé une réponse inattendue. Réessayez plus tard ou contactez l'assistance.", "El servicio de descarga envió una respuesta inesperada. Inténtelo más tarde o contacte con soporte.", "Der Downloaddienst hat eine unerwartete Antwort gesendet. Später erneut versuchen oder den Support kontaktieren.", "下载服务返回了意外的响应。请稍后再试或联系支持。");
            L.A("catdl.errDisk", "The download could not be saved in {0}. Check the free disk space and that this folder can be written.", "Le téléchargement n'a pas pu être enregistré dans {0}. Vérifiez l'espace disque libre et que ce dossier est accessible en écriture.", "No se pudo guardar la descarga en {0}. Compruebe el espacio libre en disco y que se puede escribir en esta carpeta.", "Der Download konnte nicht in {0} gespeichert werden. Prüfen Sie den freien Speicherplatz und die Schreibrechte für diesen Ordner.", "无法将下载内容保存到 {0}。请检查磁盘可用空间以及该文件夹是否可写。");
            L.A("catdl.errOther", "The download could not be completed.", "Le téléchargement n'a pas pu aboutir.", "No se pudo completar la descarga.", "Der Download konnte nicht abgeschlossen werden.", "下载未能完成。");
        }

        /// <summary>
        /// A recursive-descent reader that returns dictionaries, lists, strings, Number, bool, or
        /// DBNull.Value for null. Number keeps the raw text so ParseManifest can apply its own
        /// integer rules.
        /// </summary>
        internal sealed class ManifestJson {
            internal sealed class Number { internal readonly string Text; internal Number(string text) { Text = text; } }
            private readonly string text;
            private int at;
            private int depth;
            internal ManifestJson(string value) { text = value ?? ""; }
            /// <summary>
            /// After the top-level value only whitespace may follow, so any trailing text makes the
            /// document invalid.
            /// </summary>
            internal object Document() { object value = Value(); Space(); if (at != text.Length) throw new FormatException(); return value; }
            /// <summary>
            /// Only the four JSON whitespace characters are skipped.
            /// </summary>
            private void Space() { while (at < text.Length && (text[at] == ' ' || text[at] == '\t' || text[at] == '\r' || text[at] == '\n')) at++; }
            private bool Take(char c) { Space(); if (at < text.Length && text[at] == c) { at++; return true; } return false; }
            private void Expect(char c) { if (!Take(c)) throw new FormatException(); }
            /// <summary>
            /// Compares the literal ordinally without skipping space, since Value has already done
            /// that. Text after the literal, as in truex, is rejected later by the caller's next
            /// expectation.
            /// </summary>
            private bool Word(string word) { if (at + word.Length > text.Length || string.CompareOrdinal(text, at, word, 0, word.Length) != 0) return false; at += word.Length; return true; }
            private object Value() {
                Space(); if (at >= text.Length) throw new FormatException(); char c = text[at];
                if (c == '{') return ReadObject(); if (c == '[') return ReadList(); if (c == '"') return ReadString(); if (c == '-' || (c >= '0' && c <= '9')) return ReadNumber();
                // JSON null is returned as DBNull.Value, so it can be told apart from a missing
                // key.
                if (Word("true")) return true; if (Word("false")) return false; if (Word("null")) return DBNull.Value; throw new FormatException();
            }
            private Dictionary<string, object> ReadObject() {
                // Objects and lists share one depth counter capped at 8. Keys must be quoted
                // strings, and a repeated key throws instead of overwriting.
                if (++depth > 8) throw new FormatException(); Expect('{'); Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.Ordinal);
                if (!Take('}')) while (true) { Space(); if (at >= text.Length || text[at] != '"') throw new FormatException(); string name = ReadString(); Expect(':'); object item = Value(); if (result.ContainsKey(name)) throw new FormatException(); result.Add(name, item); if (Take('}')) break; Expect(','); }
                depth--; return result;
            }
            private List<object> ReadList() {
                if (++depth > 8) throw new FormatException(); Expect('['); List<object> result = new List<object>();
                // The check runs after each add, so a 65th element throws.
                if (!Take(']')) while (true) { result.Add(Value()); if (result.Count > 64) throw new FormatException(); if (Take(']')) break; Expect(','); }
                depth--; return result;
            }
            /// <summary>
            /// Follows the JSON number grammar. A leading 0 ends the integer part, so 01 leaves 1
            /// behind for the caller to reject. A fraction or exponent marker must be followed by
            /// at least one digit.
            /// </summary>
            private Number ReadNumber() {
                int start = at; if (text[at] == '-') at++;
                if (at >= text.Length || text[at] < '0' || text[at] > '9') throw new FormatException();
                if (text[at] == '0') at++; else while (at < text.Length && text[at] >= '0' && text[at] <= '9') at++;
                if (at < text.Length && text[at] == '.') { at++; int digits = at; while (at < text.Length && text[at] >= '0' && text[at] <= '9') at++; if (at == digits) throw new FormatException(); }
                if (at < text.Length && (text[at] == 'e' || text[at] == 'E')) { at++; if (at < text.Length && (text[at] == '+' || text[at] == '-')) at++; int digits = at; while (at < text.Length && text[at] >= '0' && text[at] <= '9') at++; if (at == digits) throw new FormatException(); }
                return new Number(text.Substring(start, at - start));
            }
            private string ReadString() {
                // The skipped first character is the opening quote; callers reach this only after
                // seeing it.
                at++; StringBuilder result = new StringBuilder();
                while (at < text.Length) {
                    char c = text[at++];
                    if (c == '"') return result.ToString();
                    // Raw control characters below space must be escaped to be accepted.
                    if (c < ' ') throw new FormatException();
                    if (c != '\\') { result.Append(c); continue; }
                    if (at >= text.Length) throw new FormatException();
                    c = text[at++];
                    if (c == '"' || c == '\\' || c == '/') result.Append(c);
                    else if (c == 'b') result.Append('\b');
                    else if (c == 'f') result.Append('\f');
                    else if (c == 'n') result.Append('\n');
                    else if (c == 'r') result.Append('\r');
                    else if (c == 't') result.Append('\t');
                    else if (c == 'u') { int code; if (at + 4 > text.Length || !int.TryParse(text.Substring(at, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)) throw new FormatException(); result.Append((char)code); at += 4; }
                    else throw new FormatException();
                }
                // Reaching the end of the text before a closing quote means the string is
                // unterminated.
                throw new FormatException();
            }
        }
    }
}
