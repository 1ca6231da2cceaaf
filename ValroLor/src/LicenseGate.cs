/*
 * Decides whether the app may run by posting the stored key and this PC's identity to a
 * verification endpoint, then granting the returned lease through PlanAccess or turning the
 * refusal into a code the user is shown. Activate runs once at startup on the calling thread: it
 * reads the key file, revokes any lease, verifies, and falls back to the modal ActivationForm.
 * Watch then polls from a UI timer, renews on a BackgroundWorker when PlanAccess says renewal is
 * due, and locks the main window with the same form when the lease lapses or a renewal fails. The
 * static key, the checking and prompting flags and a generation counter are shared by these paths.
 * Every grant, revoke and lock bumps the counter, so a background answer that arrives late can see
 * it is stale and drop itself.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace ValroLor
{
    /// Licence gate for the subscription edition. The key is verified with the licence server,
    /// bound to this device, on every launch and again while the app is open. Anything but an
    /// active lease locks the window until the key is verified again.
    internal static class LicenseGate
    {
        /// <summary>
        /// Built-in verification address, used by VerifyUrl whenever EndpointBase has not been set.
        /// </summary>
        const string Endpoint = "https://brivador.example/api/license/verify";
        /// Bumped by every verification start, answer, and clear. A relay round-trip can take
        /// several seconds, so the relay can end up running with a window that is about to
        /// be locked out -- or with the operator editing the key or starting a trial.
        /// Without this, the slow answer applied itself to a window it no longer owns.
        static int verificationGeneration;
        /// <summary>
        /// True while a renewal worker started by Watch is in flight. The timer tick checks it so
        /// that only one renewal runs at a time, and the worker's completion handler clears it.
        /// </summary>
        static bool checking;
        /// <summary>
        /// True while Lock is showing the key window over the main form. While it is set, timer
        /// ticks and renewal completions return early, and Lock itself refuses to open a second
        /// window.
        /// </summary>
        static bool prompting;
        /// <summary>
        /// Key last read from the key file or accepted by the key window. It starts empty, so the
        /// length checks in Activate and ActivationForm treat "no key yet" the same as an empty
        /// file.
        /// </summary>
        static string currentKey = "";
        /// <summary>
        /// Default key location under the roaming application-data folder. KeyFile uses it only
        /// when neither an override nor a test folder applies.
        /// </summary>
        static readonly string DefaultKeyFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrivaDor\\subscription.key");

        /// <summary>
        /// Hands out the key only when the granted plan includes stock or sales. Otherwise the
        /// caller gets an empty string and has nothing to authenticate with.
        /// </summary>
        internal static string CompanionCredential
        {
            get
            {
                if (!PlanAccess.Has("stock") && !PlanAccess.Has("sales")) return "";
                return currentKey;
            }
        }

        /// <summary>
        /// Same gating as CompanionCredential, but the plan must include purchasing.
        /// </summary>
        internal static string SupplierDeskCredential
        {
            get
            {
                if (!PlanAccess.Has("purchasing")) return "";
                return currentKey;
            }
        }

        /// <summary>
        /// Unlike the two getters above, this one checks no plan feature and returns the current
        /// key, which may be empty.
        /// </summary>
        internal static string CatalogueCredential
        {
            get { return currentKey; }
        }

        /// Replaces the key file's location when set.
        internal static string KeyFileOverride { get; set; }

        /// <summary>
        /// Resolution order: an explicit override wins, then a subscription.key inside the folder
        /// returned by L.BesideTestFolder("licence") when that folder is non-null, then the default
        /// path.
        /// </summary>
        static string KeyFile
        {
            get
            {
                if (KeyFileOverride != null) return KeyFileOverride;
                string folder = L.BesideTestFolder("licence");
                return folder == null ? DefaultKeyFile : Path.Combine(folder, "subscription.key");
            }
        }

        /// <summary>
        /// Null means the built-in addresses are used. When set, it holds a validated base address
        /// with no trailing slash.
        /// </summary>
        static string endpointBase;

        /// Redirects the relay at another base address; only https, or http on this computer,
        /// is accepted.
        internal static string EndpointBase
        {
            get { return endpointBase; }
            set
            {
                // Assigning null restores the built-in addresses without any validation.
                if (value == null)
                {
                    endpointBase = null;
                    return;
                }
                Uri target;
                // The base must be absolute, pass CatalogueDownload.Allowed, and carry no query or
                // fragment, because fixed paths are appended to it. A query or fragment would
                // otherwise swallow or corrupt the appended path.
                if (!Uri.TryCreate(value, UriKind.Absolute, out target) || !CatalogueDownload.Allowed(target)
                    || target.Query.Length > 0 || target.Fragment.Length > 0)
                    throw new ArgumentException("The licence endpoint must be https, or http on this computer (127.0.0.1 / localhost).");
                // Trailing slashes are trimmed so that appending "/api/license/verify" or
                // "/api/trial/start" does not produce a double slash.
                endpointBase = value.TrimEnd('/');
            }
        }

        internal static string VerifyUrl
        {
            // Uses the built-in address when no base is set; otherwise the verification path is
            // appended to the validated base.
            get { return endpointBase == null ? Endpoint : endpointBase + "/api/license/verify"; }
        }

        internal static string TrialStartUrl
        {
            // Same pattern as VerifyUrl, for the trial-start endpoint.
            get { return endpointBase == null ? "https://brivador.example/api/trial/start" : endpointBase + "/api/trial/start"; }
        }

        /// <summary>
        /// Registers this gate's localized strings through L.A, each with five versions in the
        /// order English, French, Spanish, German, Chinese. It first asks TrialStart and
        /// LicenseHelp to register theirs. It is called from Activate and from every ActivationForm
        /// constructor, so those strings exist before the key window reads them.
        /// </summary>
        internal static void Texts()
        {
            TrialStart.Texts();
            LicenseHelp.Texts();
            L.A("licTitle",
                "Tellelio & Nordara Software subscription",
                "Abonnement Tellelio & Nordara Software",
                "Suscripción Tellelio & Nordara Software",
                "Tellelio & Nordara Software-Abonnement",
                "Tellelio & Nordara Software 订阅");
            L.A("licPrompt",
                "Enter your license key. Internet access is required to verify your paid subscription.",
                "Saisissez votre clé de licence. Internet est nécessaire pour vérifier votre abonnement payé.",
                "Introduzca su clave de licencia. Se necesita Internet para verificar su suscripción pagada.",
                "Lizenzschlüssel eingeben. Eine Internetverbindung ist zur Prüfung Ihres bezahlten Abonnements erforderlich.",
                "请输入许可证密钥。需要联网验证已付款的订阅。");
            L.A("licActivate", "Verify license", "Vérifier la licence", "Verificar licencia", "Lizenz prüfen", "验证许可证");
            L.A("licChecking", "Verifying subscription...", "Vérification de l'abonnement...",
                "Verificando suscripción...", "Abonnement wird geprüft...", "正在验证订阅……");
            L.A("licCatalogueRestart",
                "Your catalogue access changed. Tellelio & Nordara Software will close. Open it again to continue.",
                "Votre accès au catalogue a changé. Tellelio & Nordara Software va se fermer. Rouvrez le logiciel pour continuer.",
                "Su acceso al catálogo ha cambiado. Tellelio & Nordara Software se cerrará. Vuelva a abrirlo para continuar.",
                "Ihr Katalogzugriff hat sich geändert. Tellelio & Nordara Software wird geschlossen. Öffnen Sie das Programm erneut, um fortzufahren.",
                "您的目录访问权限已更改。Tellelio & Nordara Software 将关闭。请重新打开软件以继续。");
            L.A("licCatalogueUpgrade",
                "Your paid license is active. You can keep working here. When you are ready, reopen Tellelio & Nordara Software to use the full parts catalogue.",
                "Votre licence payante est active. Vous pouvez continuer à travailler ici. Quand vous le souhaitez, rouvrez Tellelio & Nordara Software pour accéder au catalogue complet de pièces.",
                "Su licencia de pago está activa. Puede seguir trabajando aquí. Cuando esté listo, vuelva a abrir Tellelio & Nordara Software para usar el catálogo completo de piezas.",
                "Ihre bezahlte Lizenz ist aktiv. Sie können hier weiterarbeiten. Öffnen Sie Tellelio & Nordara Software erneut, sobald Sie den vollständigen Teilekatalog nutzen möchten.",
                "您的付费许可证已生效。您可以在此继续工作。准备好后，请重新打开 Tellelio & Nordara Software 以使用完整零件目录。");
            L.A("licCatalogueSaveFailed",
                "The new license could not be saved. Check that the settings folder is writable, then try again.",
                "Impossible d’enregistrer la nouvelle licence. Vérifiez que vous pouvez écrire dans le dossier des paramètres, puis réessayez.",
                "No se pudo guardar la nueva licencia. Compruebe que se puede escribir en la carpeta de configuración y vuelva a intentarlo.",
                "Die neue Lizenz konnte nicht gespeichert werden. Prüfen Sie die Schreibrechte für den Einstellungsordner und versuchen Sie es erneut.",
                "无法保存新许可证。请检查设置文件夹是否可写，然后重试。");
            L.A("licDenied",
                "License unavailable or payment expired. Check your internet connection and subscription, then retry. Your saved business data is preserved.",
                "Licence indisponible ou paiement expiré. Vérifiez Internet et votre abonnement, puis réessayez. Vos données enregistrées sont conservées.",
                "Licencia no disponible o pago vencido. Compruebe Internet y su suscripción. Sus datos guardados se conservan.",
                "Lizenz nicht verfügbar oder Zahlung abgelaufen. Internet und Abonnement prüfen. Gespeicherte Geschäftsdaten bleiben erhalten.",
                "许可证不可用或付款已到期。请检查网络和订阅后重试。已保存的业务数据不会被删除。");
            L.A("licAccount", "My license / billing", "Ma licence / facturation", "Mi licencia / facturación",
                "Meine Lizenz / Abrechnung", "我的许可证 / 账单");
            L.A("licHint",
                "Your license key is emailed to you after payment. You can also copy it from My license / billing.",
                "Votre clé de licence vous est envoyée par e-mail après le paiement. Vous pouvez aussi la copier depuis Ma licence / facturation.",
                "Su clave de licencia se le envía por correo electrónico tras el pago. También puede copiarla desde Mi licencia / facturación.",
                "Ihr Lizenzschlüssel wird Ihnen nach der Zahlung per E-Mail gesendet. Sie können ihn auch unter Meine Lizenz / Abrechnung kopieren.",
                "付款后，许可证密钥会通过电子邮件发送给您。您也可以在“我的许可证 / 账单”中复制。");
            L.A("licEmpty",
                "Paste your license key in the box above, then click Verify license.",
                "Collez votre clé de licence dans la case ci-dessus, puis cliquez sur Vérifier la licence.",
                "Pegue su clave de licencia en el cuadro de arriba y haga clic en Verificar licencia.",
                "Fügen Sie Ihren Lizenzschlüssel oben ein und klicken Sie auf Lizenz prüfen.",
                "请将许可证密钥粘贴到上方输入框，然后点击“验证许可证”。");
            L.A("licFormat",
                "This is not a license key. Copy the whole key (it begins with KK1.sub_) from your email or from My license / billing.",
                "Ce n'est pas une clé de licence. Copiez la clé complète (elle commence par KK1.sub_) depuis votre e-mail ou depuis Ma licence / facturation.",
                "Esto no es una clave de licencia. Copie la clave completa (empieza por KK1.sub_) desde su correo o desde Mi licencia / facturación.",
                "Dies ist kein Lizenzschlüssel. Kopieren Sie den vollständigen Schlüssel (er beginnt mit KK1.sub_) aus Ihrer E-Mail oder unter Meine Lizenz / Abrechnung.",
                "这不是许可证密钥。请从电子邮件或“我的许可证 / 账单”中复制完整密钥（以 KK1.sub_ 开头）。");
        }

        /// Exactly two lines, "OK" and a lease length from 1 to 60 seconds: a truncated or
        /// garbled reply grants nothing. Zero when the reply is not a clean "OK".
        internal static int ParseLease(string body)
        {
            // The whole body is trimmed before splitting, so a trailing newline does not add a
            // third line. Trimming each line removes the "\r" of CRLF endings. Example:
            // "OK\r\n30\r\n" becomes ["OK\r", "30"] and yields 30. "OK\n0", "OK\n61" and a lone
            // "OK" all yield 0.
            string[] lines = (body ?? "").Trim().Split('\n');
            int seconds;
            if (lines.Length != 2 || lines[0].Trim() != "OK"
                || !int.TryParse(lines[1].Trim(), out seconds) || seconds <= 0 || seconds > 60)
                return 0;
            // Only reached for a clean "OK" with a whole number of seconds from 1 to 60.
            return seconds;
        }

        /// <summary>
        /// Checked before any network use. A null or empty key gives KEY_EMPTY. A key longer than
        /// 256 characters, or one without the exact case-sensitive prefix, gives KEY_FORMAT. An
        /// empty string means the format is acceptable. The 256 limit matches the key box's
        /// MaxLength in ActivationForm.
        /// </summary>
        internal static string KeyProblem(string key)
        {
            if (string.IsNullOrEmpty(key)) return "KEY_EMPTY";
            if (key.Length > 256 || !key.StartsWith("KK1.sub_", StringComparison.Ordinal)) return "KEY_FORMAT";
            return "";
        }

        /// The lease a verification granted, or the code for why it did not.
        internal sealed class Outcome
        {
            /// <summary>
            /// Null when verification granted nothing; Failure then says why, or is empty for an
            /// unclassified failure.
            /// </summary>
            internal readonly PlanLease Lease;
            internal readonly string Failure;
            /// <summary>
            /// A null failure is stored as "", so callers can compare the code and take its Length
            /// without null checks.
            /// </summary>
            internal Outcome(PlanLease lease, string failure) { Lease = lease; Failure = failure ?? ""; }
            /// <summary>
            /// A lease can be present but inactive, so both conditions are needed before a caller
            /// grants it.
            /// </summary>
            internal bool Active { get { return Lease != null && Lease.IsActive; } }
        }

        /// <summary>
        /// Despite the local's name, the failure code set through the ref parameter is kept and
        /// returned in the Outcome together with the lease.
        /// </summary>
        static LicenseGate.Outcome Verify(string key)
        {
            string ignored = "";
            return new LicenseGate.Outcome(Lease(key, ref ignored), ignored);
        }

        /// <summary>
        /// Blocking round-trip to the verification endpoint. Activate calls it on the calling
        /// thread, while Watch and ActivationForm call it from BackgroundWorkers. It returns null
        /// on every failure path, leaving a code in verificationFailure or an empty string when no
        /// specific code applies.
        /// </summary>
        static PlanLease Lease(string key, ref string verificationFailure)
        {
            // Started before any other work, so the full round-trip time is later charged against
            // the granted lease.
            var timer = Stopwatch.StartNew();
            try
            {
                // A malformed key fails here without touching the network. On success this also
                // resets the failure to "".
                verificationFailure = KeyProblem(key);
                if (verificationFailure.Length > 0) return null;
                string deviceId;
                // A PC whose identity cannot be read gets its own code, so the user is told to
                // contact support instead of retrying.
                try { deviceId = LicenseDeviceIdentity.Id; }
                catch (InvalidOperationException) { verificationFailure = "DEVICE_ID_UNAVAILABLE"; return null; }
                // ServicePointManager is process-wide, so this TLS 1.2 setting also affects every
                // other request this process makes.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(VerifyUrl);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // Both the response wait and each read or write on the stream are capped at ten
                // seconds. A stalled server then surfaces as a WebException with no response,
                // which maps to NETWORK.
                request.Timeout = 10000;
                request.ReadWriteTimeout = 10000;
                // Redirects are not followed. A redirect reply therefore never reaches another
                // host, and because it is not a 200 it is rejected by the status check below.
                request.AllowAutoRedirect = false;
                // A local server is reached directly even when the machine is
                // behind a proxy; relayed requests are unchanged.
                if (request.RequestUri.IsLoopback) request.Proxy = null;
                // VerificationPayload throws ArgumentException for an invalid device id. That
                // exception is caught by the final catch-all, giving null with an empty failure
                // code.
                byte[] body = Encoding.UTF8.GetBytes(VerificationPayload(key, deviceId,
                    LicenseDeviceIdentity.Name));
                request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    // Any successful status other than 200 grants nothing.
                    if (response.StatusCode != HttpStatusCode.OK) return null;
                    // The body is read through PlanAccess.ReadBounded before parsing, so the
                    // amount of text taken from the server is limited.
                    PlanLease plan = PlanAccess.Parse(PlanAccess.ReadBounded(reader));
                    // A lease issued for another device, or under another protocol, is discarded
                    // exactly as if nothing had been granted.
                    if (!MatchesDevice(plan, deviceId)) return null;
                    // The request's time already gone is spent.
                    int remaining = plan.LeaseSeconds - (int)Math.Ceiling(timer.Elapsed.TotalSeconds);
                    return remaining > 0 ? plan.WithSeconds(remaining) : null;
                }
            }
            catch (WebException error)
            {
                // The relay answers a refusal with an error status and a short code in the
                // body. WebException would otherwise hide both the real status and that body, and
                // a refusal for a named device (deactivated, over a release's limit) is something
                // the operator must be able to act on. Anything else -- no response at all --
                // stays the one generic NETWORK result.
                var refused = error.Response as HttpWebResponse;
                // No response at all, such as a timeout, a refused connection or a DNS failure,
                // collapses to the single NETWORK code.
                if (refused == null) { verificationFailure = "NETWORK"; return null; }
                // Stays 0 if the refused response cannot be read, and is still logged that way
                // below.
                int status = 0;
                string reason = null;
                try
                {
                    using (refused)
                    {
                        status = (int)refused.StatusCode;
                        // A failure to read the refusal header must not cost the body code, so it
                        // is guarded on its own.
                        try { reason = refused.Headers["X-KK-Refusal"]; }
                        catch (Exception) { reason = null; }
                        // The short body code, the status, the key and the header reason together
                        // pick the user-facing code in RefusalCode.
                        using (var reader = new StreamReader(refused.GetResponseStream()))
                            verificationFailure = RefusalCode(status, (PlanAccess.ReadBounded(reader) ?? "").Trim(),
                                key, reason);
                    }
                }
                catch (Exception) { /* Unreadable body: the generic failure below applies. */ }
                // Logged even when the body could not be read. In that case the failure is still
                // the "" left by KeyProblem and the status may be 0.
                NoteRefusal(status, reason, verificationFailure);
                return null;
            }
            catch { return null; }
        }

        /// Clear internal line only: status, refusal reason, and client code. Business records are not logged.
        /// The same line is written at most once a minute, so idling cannot grow the log.
        static string lastNote = "";
        /// <summary>
        /// Starts at DateTime.MinValue, so the first refusal is always written whatever its text.
        /// </summary>
        static DateTime lastNoteAt = DateTime.MinValue;

        /// <summary>
        /// Throttles the log: an identical line within one minute of the last write is dropped,
        /// while a different line is written at once and restarts the clock. Example: the same
        /// refusal every 30 s is written at 0:00, skipped at 0:30, and written again at 1:00.
        /// </summary>
        static void NoteRefusal(int status, string reason, string code)
        {
            string line = LicenseHelp.LogLine(status, reason, code);
            if (line == lastNote && (DateTime.UtcNow - lastNoteAt).TotalMinutes < 1) return;
            lastNote = line;
            lastNoteAt = DateTime.UtcNow;
            ErrorLog.Note("licence", line);
        }

        /// <summary>
        /// Overload for callers that have no refusal header; it behaves as if the header were
        /// absent.
        /// </summary>
        internal static string RefusalCode(int status, string code, string key)
        {
            return RefusalCode(status, code, key, null);
        }

        /// Maps a relay refusal to the code the user is shown; "" when it is not one this build knows.
        internal static string RefusalCode(int status, string code, string key, string reason)
        {
            // Device codes are passed through as they are.
            if (code == "DEVICE_LIMIT" || code == "DEVICE_DEACTIVATED" || code == "DEVICE_REVIEW_REQUIRED")
                return code;
            // A named refusal reason wins over the body's code.
            string named = LicenseHelp.ReasonCode(reason);
            // A header reason meaning the trial was already used on this PC is shown with the
            // generic trial-used text.
            if (named == "TRIAL_PC_USED") return "TRIAL_USED";
            // Any other reason that LicenseHelp recognizes is returned as it is, ahead of the body
            // code.
            if (named != null) return named;
            // Because && binds tighter than ||, this reads: the body says TRIAL_ENDED, or the
            // status is 403 with body DENIED for a trial key. Example: 403 with "DENIED" gives
            // TRIAL_ENDED for a trial key and "" for a paid key.
            return code == "TRIAL_ENDED"
                || status == (int)HttpStatusCode.Forbidden && code == "DENIED" && TrialStart.IsTrialKey(key)
                    ? "TRIAL_ENDED" : "";
        }

        /// <summary>
        /// Builds the form-urlencoded body posted by Lease. The protocol number here is the same
        /// one MatchesDevice demands of the reply, and "%2C" is an encoded comma in the
        /// capabilities list. Each value is escaped with Uri.EscapeDataString, a null device name
        /// is sent as "Windows PC", and an invalid device id throws before any text is built.
        /// </summary>
        internal static string VerificationPayload(string key, string deviceId, string deviceName)
        {
            if (!PlanAccess.ValidDeviceId(deviceId))
                throw new ArgumentException("Invalid PC identity.");
            return "protocol=3&capabilities=opportunities%2Chotels"
                + "&device_id=" + Uri.EscapeDataString(deviceId)
                + "&device_name=" + Uri.EscapeDataString(deviceName ?? "Windows PC")
                + "&key=" + Uri.EscapeDataString(key);
        }

        /// <summary>
        /// A lease counts only if it uses protocol 3 and names exactly this device id, compared
        /// ordinally, so case differences reject it. A null lease or an invalid local id also
        /// yields false.
        /// </summary>
        internal static bool MatchesDevice(PlanLease lease, string deviceId)
        {
            return lease != null && lease.Protocol == 3
                && PlanAccess.ValidDeviceId(deviceId)
                && string.Equals(lease.DeviceId, deviceId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Turns a failure code into localized text. The gate's own key and device codes are
        /// checked first, then TrialStart.FailureText, then LicenseHelp.Text. The generic denied
        /// message is the last fallback. DEVICE_REVIEW_REQUIRED deliberately shares the
        /// device-limit wording.
        /// </summary>
        internal static string FailureText(string verificationFailure)
        {
            if (verificationFailure == "KEY_EMPTY") return L.T("licEmpty");
            if (verificationFailure == "KEY_FORMAT") return L.T("licFormat");
            if (verificationFailure == "DEVICE_LIMIT" || verificationFailure == "DEVICE_REVIEW_REQUIRED") return ReadabilityText.P(
                "Your activated-PC allowance is full. Open Manage activated PCs, deactivate a replaced PC, then verify again. Saved records stay on their original computers.",
                "Le nombre de PC activés est atteint. Ouvrez Gérer les PC activés, désactivez le PC remplacé puis vérifiez à nouveau. Les données restent sur leurs ordinateurs.",
                "Se alcanzó el límite de PC activados. Abra Gestionar PC activados, desactive el PC sustituido y vuelva a verificar. Los datos permanecen en sus equipos.",
                "Die Anzahl aktivierter PCs ist erreicht. Aktivierte PCs verwalten öffnen, ersetzten PC deaktivieren und erneut prüfen. Daten bleiben auf ihren Computern.",
                "已达到激活电脑数量上限。请打开管理已激活电脑，停用已更换的电脑，然后重新验证。数据仍保存在原电脑上。");
            if (verificationFailure == "DEVICE_DEACTIVATED") return ReadabilityText.P(
                "This PC was deactivated in your account. Open Manage activated PCs to reactivate it, then verify again. Your saved data is preserved.",
                "Ce PC a été désactivé dans votre compte. Réactivez-le dans Gérer les PC activés puis vérifiez à nouveau. Vos données sont conservées.",
                "Este PC fue desactivado en su cuenta. Reactívelo en Gestionar PC activados y vuelva a verificar. Sus datos se conservan.",
                "Dieser PC wurde in Ihrem Konto deaktiviert. Unter Aktivierte PCs verwalten erneut aktivieren und prüfen. Daten bleiben erhalten.",
                "此电脑已在账户中停用。请在管理已激活电脑中重新激活，然后再次验证。已保存的数据会保留。");
            if (verificationFailure == "DEVICE_ID_UNAVAILABLE") return ReadabilityText.P(
                "Windows could not provide this PC's activation identity. Contact support before retrying; no activation was created. Saved records are preserved.",
                "Windows n’a pas fourni l’identifiant de ce PC. Contactez l’assistance ; aucune activation créée. Données conservées.",
                "Windows no proporcionó la identidad de este PC. Contacte con soporte; no se creó ninguna activación. Datos conservados.",
                "Windows konnte die PC-Identität nicht liefern. Support kontaktieren; keine Aktivierung erstellt. Daten bleiben erhalten.",
                "Windows 无法提供此电脑的激活标识。请联系支持；未创建激活记录。已保存的数据会保留。");
            // TrialStart returns null for codes it does not handle, which passes the code on to
            // LicenseHelp.
            string trialText = TrialStart.FailureText(verificationFailure);
            if (trialText != null) return trialText;
            string licenseText = LicenseHelp.Text(verificationFailure);
            return licenseText ?? L.T("licDenied");
        }

        /// <summary>
        /// Creates the key's folder if needed and overwrites the file. Every exception becomes
        /// false. Check uses that result to stop before granting a changed catalogue, while the
        /// other callers ignore it.
        /// </summary>
        static bool SaveKey(string key)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(KeyFile));
                File.WriteAllText(KeyFile, key);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Bumping the generation first means a renewal started before this grant is discarded when
        /// it completes, instead of overwriting the lease just granted here. The second argument
        /// tells LicenseHelp whether an override path is in use.
        /// </summary>
        static void SetLease(PlanLease lease)
        {
            verificationGeneration++;
            PlanAccess.Grant(lease);
            LicenseHelp.Succeeded(KeyFile, KeyFileOverride != null || ImsStore.Override != null);
        }

        static bool Valid { get { return PlanAccess.IsActive; } }

        /// <summary>
        /// Set by the restart action in Watch and cleared at the start of every Activate, so it
        /// reflects only the current session.
        /// </summary>
        internal static bool CatalogueRestartPending { get; private set; }

        /// <summary>
        /// Startup gate: returns true once a lease is granted, either directly or through the key
        /// window closing with OK, and false otherwise.
        /// </summary>
        internal static bool Activate()
        {
            CatalogueRestartPending = false;
            Texts();
            // A missing or unreadable file leaves an empty key, which Verify then rejects as
            // KEY_EMPTY without any network call.
            try { currentKey = File.ReadAllText(KeyFile).Trim(); }
            catch { currentKey = ""; }

            // A first launch with no key yet starts in Windows' language; that choice is
            // saved only once the key window succeeds.
            bool firstLaunch = currentKey.Length == 0;
            if (firstLaunch) L.FollowWindowsLanguage();

            // Bumped and revoked before verifying, so no lease from an earlier session survives a
            // failed check.
            verificationGeneration++;
            PlanAccess.Revoke();
            LicenseGate.Outcome verified = Verify(currentKey);
            if (verified.Active)
            {
                SetLease(verified.Lease);
                return true;
            }

            // With no key the window opens on the hint or trial offer. A failed key opens showing
            // the reason it was refused.
            Opening opening = currentKey.Length == 0 ? Opening.NotChecked : Opening.Failed;
            using (var form = new ActivationForm(opening, verified.Failure))
                if (form.ShowDialog() == DialogResult.OK)
                {
                    // On a first launch, the language taken from Windows (or picked in the trial
                    // form) is persisted only after activation succeeds.
                    if (firstLaunch) L.SaveSetting();
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Attaches the lease watchdog to the main window. The timer starts on Shown and is stopped
        /// and disposed on FormClosed. All flag handling runs on the UI thread, because a Windows
        /// Forms timer ticks there and a BackgroundWorker started there raises RunWorkerCompleted
        /// there.
        /// </summary>
        internal static void Watch(Form main)
        {
            var timer = new Timer { Interval = 500 };
            // Whether this session opened the trial catalogue.
            bool trialDataSession = TrialCatalogue.IsActive;
            // Ends a session whose catalogue changed: it flags the restart, stops polling, revokes
            // the lease, tells the user and closes the main window. If the window is still not
            // disposed after Close, it is left disabled so no work continues under a revoked
            // lease.
            Action restart = delegate
            {
                CatalogueRestartPending = true;
                timer.Stop();
                verificationGeneration++;
                PlanAccess.Revoke();
                Quiet.Box(main, L.T("licCatalogueRestart"), "Tellelio & Nordara Software",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                main.Close();
                if (!main.IsDisposed) main.Enabled = false;
            };
            timer.Tick += delegate
            {
                // Does nothing while the key window is up or after the main window has been
                // disposed.
                if (prompting || main.IsDisposed) return;
                // The lease ran out, for example by time, between renewals. The window is locked
                // as Lapsed, and the form checks the saved key by itself when it is shown.
                if (!Valid)
                {
                    Lock(main, Opening.Lapsed, "", trialDataSession, restart);
                    return;
                }
                // Re-verify while the window is open. The lease keeps the timer silent until
                // renewal is due. A failed re-verification locks the window (see Lock).
                if (checking || !PlanAccess.RenewalDue) return;
                checking = true;
                // Both the generation and the key are snapshots. Edits or grants made while the
                // worker runs are detected by comparing the generation, not by re-reading the key.
                int generation = verificationGeneration;
                string key = currentKey;
                var worker = new BackgroundWorker();
                worker.DoWork += delegate(object sender, DoWorkEventArgs args)
                {
                    args.Result = Verify(key);
                };
                worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs args)
                {
                    // Cleared before the staleness test, so a discarded answer does not block the
                    // next renewal.
                    checking = false;
                    worker.Dispose();
                    // A grant, revoke or lock since the snapshot changed the generation, and this
                    // answer no longer belongs to the current window state.
                    if (main.IsDisposed || prompting || generation != verificationGeneration) return;
                    // An exception inside the worker is treated like a refusal with no code and
                    // locks the window.
                    LicenseGate.Outcome result = args.Error == null ? args.Result as LicenseGate.Outcome : null;
                    if (result == null || !result.Active)
                    {
                        Lock(main, Opening.Failed, result == null ? "" : result.Failure,
                            trialDataSession, restart);
                        return;
                    }
                    bool freeTrial = TrialCatalogue.IsTrial(result.Lease);
                    // Only a trial lease appearing in a paid session leaves a stale window;
                    // a paid-to-paid lease change is already the right data.
                    if (!trialDataSession && freeTrial)
                    {
                        // A trial lease in a paid session means the loaded data is wrong for the
                        // new lease, so the session is ended instead.
                        restart();
                        return;
                    }
                    // A trial session that turns paid keeps working; read before the lease is replaced.
                    bool becamePaid = trialDataSession && !freeTrial && TrialCatalogue.IsTrial(PlanAccess.Current);
                    // Granting bumps the generation again, which invalidates any renewal answer
                    // still in flight.
                    SetLease(result.Lease);
                    if (becamePaid) ShowCatalogueUpgrade(main);
                };
                worker.RunWorkerAsync();
            };
            main.FormClosed += delegate { timer.Stop(); timer.Dispose(); };
            main.Shown += delegate
            {
                timer.Start();
                if (!Valid) Lock(main, Opening.Lapsed, "", trialDataSession, restart);
            };
        }

        /// <summary>
        /// Informs the user that a paid lease is active and the full catalogue needs a reopen. Work
        /// continues meanwhile.
        /// </summary>
        static void ShowCatalogueUpgrade(Form owner)
        {
            Quiet.Box(owner, L.T("licCatalogueUpgrade"), "Tellelio & Nordara Software",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// NotChecked: no key has been tried yet. Failed: opens showing the refusal reason. Lapsed:
        /// the lease ran out while the app was open.
        /// </summary>
        internal enum Opening { NotChecked, Failed, Lapsed }

        /// Shows the key window without a close box, over the main window, until it is dismissed.
        static void Lock(Form main, LicenseGate.Opening opening, string failure,
            bool trialDataSession, Action restart)
        {
            // Reentrancy guard: a tick or a renewal completion arriving while the window is
            // already showing is ignored.
            if (prompting) return;
            prompting = true;
            // Any renewal still in flight becomes stale the moment the lock starts.
            verificationGeneration++;
            // Fail closed while the window blocks.
            PlanAccess.Revoke();
            bool restartRequired;
            using (var form = new ActivationForm(opening, failure, trialDataSession))
            {
                // Without a close box the only usual way out is a successful verification. If the
                // window closes without a grant anyway, the next timer tick finds no lease and
                // locks again.
                form.ControlBox = false;
                form.ShowDialog(main);
                restartRequired = form.RestartRequired;
            }
            prompting = false;
            // Restart runs only after the modal window has closed and prompting is cleared, and
            // only while the main window still exists.
            if (restartRequired && !main.IsDisposed) restart();
        }

        /// <summary>
        /// Key and trial window used at startup and by Lock. It closes with OK only after a lease
        /// was granted through SetLease. It closes with Cancel and RestartRequired when a trial
        /// lease arrives in a paid session.
        /// </summary>
        internal sealed class ActivationForm : Form
        {
            readonly TextBox key;
            readonly TextBox email;
            readonly TextBox keyMask;
            readonly CheckBox tips;
            readonly CheckBox keyShow;
            readonly Label status;
            readonly Label lastCheck;
            readonly ProgressBar progress;
            readonly Button verify;
            readonly Button trial;
            readonly Button renew;
            readonly Button support;
            readonly Button demo;
            readonly LinkLabel buy;
            readonly Font body;
            readonly Font bold;
            readonly Font heading;
            readonly Font large;
            /// <summary>
            /// True only at startup with no saved key. It decides whether the trial section, the
            /// trial's Enter key and the trial language picker exist.
            /// </summary>
            readonly bool offerTrial;
            /// <summary>
            /// Fixed at construction: masking is offered only when a saved key existed when the
            /// window opened.
            /// </summary>
            readonly bool maskable;
            /// <summary>
            /// Null unless the trial section was built, so each use is null-checked or sits inside
            /// an offerTrial branch.
            /// </summary>
            ComboBox trialLanguage;
            /// <summary>
            /// Last code shown, kept so a language change can render the same message in the new
            /// language.
            /// </summary>
            string lastStatusCode;
            /// <summary>
            /// Null when opened by Activate. From Lock it is true if the running session uses trial
            /// data and false if paid data, and Check uses it to detect a catalogue change.
            /// </summary>
            readonly bool? watchedTrialData;
            /// <summary>
            /// True while a check or trial request runs. Input handlers and the language picker
            /// ignore input while it is set.
            /// </summary>
            bool busy;
            /// <summary>
            /// Set when a close was refused during a running job; the job's completion handler then
            /// closes the window.
            /// </summary>
            bool closeWhenIdle;
            /// <summary>
            /// Set once a trial was started or the server reported it used, which permanently
            /// disables the trial inputs in this window.
            /// </summary>
            bool trialTaken;
            bool masked;

            /// <summary>
            /// Set only when a trial lease arrives in a paid session and its key was saved. Lock
            /// reads it after the window closes.
            /// </summary>
            internal bool RestartRequired { get; private set; }
            internal string StatusText { get { return status.Text; } }
            internal bool Checking { get { return busy; } }
            internal bool OffersTrial { get { return offerTrial; } }
            internal Button TrialButton { get { return trial; } }
            internal Button VerifyButton { get { return verify; } }
            internal TextBox KeyBox { get { return key; } }
            internal TextBox EmailBox { get { return email; } }
            internal LinkLabel BuyLink { get { return buy; } }
            internal bool BuyOffered { get; private set; }
            internal Label StatusLabel { get { return status; } }
            /// <summary>
            /// Recorded even when Quiet.On suppresses launching, so the last requested address can
            /// still be read.
            /// </summary>
            internal string LastOpened { get; private set; }
            internal TextBox MaskedKeyBox { get { return keyMask; } }
            internal CheckBox ShowKeyBox { get { return keyShow; } }
            internal bool KeyMaskable { get { return maskable; } }
            internal bool KeyMasked { get { return masked; } }
            internal Button RenewButton { get { return renew; } }
            internal Button SupportButton { get { return support; } }
            internal Button DemoButton { get { return demo; } }
            internal ProgressBar CheckProgress { get { return progress; } }
            internal Label LastCheckLabel { get { return lastCheck; } }
            internal bool ShowsLastCheck { get { return !offerTrial; } }
            /// <summary>
            /// Latches true the first time the progress bar is made visible and is never reset.
            /// </summary>
            internal bool ProgressShown { get; private set; }

            /// <summary>
            /// Nothing is launched while Quiet.On is set, and a failure to start the browser is
            /// swallowed.
            /// </summary>
            void Open(string url)
            {
                LastOpened = url;
                if (Quiet.On) return;
                try { Process.Start(url); } catch (Exception) { }
            }

            /// <summary>
            /// Builds every control up front, even ones a given mode does not show. Layout runs top
            /// to bottom with a running y, and Dispose releases whichever controls were never added
            /// to the form.
            /// </summary>
            internal ActivationForm(Opening opening, string failure, bool? watchedTrialData = null)
            {
                key = new TextBox { Name = "licenseKey" };
                email = new TextBox { Name = "trialEmail" };
                keyMask = new TextBox { Name = "licenseKeyMasked", ReadOnly = true, BackColor = SystemColors.Window,
                    ShortcutsEnabled = false };
                tips = new CheckBox { Name = "trialEmailTips", Checked = false, Enabled = false, UseMnemonic = false };
                keyShow = new CheckBox { Name = "licenseKeyShow" };
                status = TextAccessController.Content<Label>(new Label { Name = "licenseStatus" });
                lastCheck = new Label { Name = "licenseLastCheck", ForeColor = Color.DimGray };
                progress = new ProgressBar { Name = "licenseProgress", Style = ProgressBarStyle.Marquee,
                    MarqueeAnimationSpeed = 30, Visible = false };
                verify = new Button { Name = "licenseVerify" };
                trial = new Button { Name = "trialStart" };
                renew = new Button { Name = "licenseRenew" };
                support = new Button { Name = "licenseSupport" };
                demo = new Button { Name = "licenseDemo" };
                buy = new LinkLabel { Name = "buyLicence" };
                // The four fonts belong to this window and are released in Dispose.
                body = new Font("Tahoma", 9f);
                bold = new Font("Tahoma", 9f, FontStyle.Bold);
                heading = new Font("Tahoma", 12f, FontStyle.Bold);
                large = new Font("Tahoma", 10f, FontStyle.Bold);

            LicenseGate.Texts();
            this.watchedTrialData = watchedTrialData;
            Text = L.T("licTitle");
            Font = body;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // If no icon can be extracted, the window keeps the default icon instead of failing.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (Exception) { }
            // Under Quiet.On the window opens far off screen and stays out of the taskbar, so it
            // can run without being seen.
            if (Quiet.On)
            {
                StartPosition = FormStartPosition.Manual;
                Location = new Point(-4000, -4000);
                ShowInTaskbar = false;
            }

            // A tester who has never activated this computer takes the trial first. Asking
            // for a licence key before anything has been entered is the wrong order for the
            // shop and for the tester.
            offerTrial = watchedTrialData == null && LicenseGate.currentKey.Length == 0;
            // Controls are collected in tab order, and their index later becomes their TabIndex.
            var items = new System.Collections.Generic.List<Control>();
            int y = 16;
            if (offerTrial)
            {
                var trialHeading = new Label { Name = "trialHeading", Text = L.T("trial.heading"), Font = heading,
                    Left = 20, Top = y, Width = 504, Height = 26 };
                y += 30;
                var intro = new Label { Name = "trialIntro", Text = L.T("trial.intro"),
                    Left = 20, Top = y, Width = 504, Height = 36 };
                y += 42;
                var emailLabel = new Label { Name = "trialEmailLabel", Text = L.T("trial.email"), Left = 20, Top = y, Width = 504, Height = 20 };
                y += 22;
                email.SetBounds(20, y, 504, 24);
                email.MaxLength = 254;
                y += 29;
                tips.Text = L.T("trial.tips");
                // Right-to-left layout applies only when TrialStart reports its language as "ar".
                tips.RightToLeft = TrialStart.Language == "ar" ? RightToLeft.Yes : RightToLeft.No;
                // The tips text is measured wrapped at 476 px, and the box gets at least 36 px or
                // the measured height plus 8. Example: a 45 px measurement gives a 53 px box.
                int tipsHeight = System.Windows.Forms.TextRenderer.MeasureText(
                    tips.Text, body, new Size(476, 0), System.Windows.Forms.TextFormatFlags.WordBreak).Height;
                tips.SetBounds(20, y, 504, Math.Max(36, tipsHeight + 8));
                y += tips.Height + 6;
                // Editing the address unticks tips, so consent always applies to the address now
                // in the box.
                email.TextChanged += delegate { tips.Checked = false; UpdateInputs(); };
                trial.SetBounds(20, y, 320, 40);
                trial.Text = L.T("trial.start");
                trial.Font = large;
                trialLanguage = new ComboBox { Name = "trialLanguage", DropDownStyle = ComboBoxStyle.DropDownList,
                    AccessibleName = L.T("language") };
                trialLanguage.SetBounds(352, y + 8, 172, 26);
                trialLanguage.Items.AddRange(L.Names);
                // The picker starts on the current interface language.
                trialLanguage.SelectedIndex = L.Cur;
                y += 54;
                var haveKey = new Label { Name = "licenseHaveKey", Text = L.T("trial.haveKey"), Font = bold,
                    Left = 20, Top = y, Width = 504, Height = 20 };
                y += 24;
                items.AddRange(new Control[] { trialHeading, intro, emailLabel, email, tips, trial, trialLanguage, haveKey });
            }
            else
            {
                items.Add(new Label { Name = "licensePrompt", Text = L.T("licPrompt"), Left = 20, Top = y + 2, Width = 504, Height = 45 });
                y += 54;
            }

            // Masking is decided from the saved key, not from the text box. A window opened with
            // no key never masks.
            maskable = LicenseGate.currentKey.Length > 0;
            // 404 leaves room for the show-key checkbox: it starts at 20 + 404 + 12 = 436 and is
            // 504 - 404 - 12 = 88 px wide, ending at 524.
            int keyWidth = maskable ? 404 : 504;
            key.SetBounds(20, y, keyWidth, 24);
            key.Text = LicenseGate.currentKey;
            key.MaxLength = 256;
            // The read-only masked box sits exactly over the real key box. UpdateKeyView shows one
            // of the two at a time.
            keyMask.SetBounds(20, y, keyWidth, 24);
            keyMask.TabStop = true;
            keyShow.SetBounds(20 + keyWidth + 12, y + 2, 504 - keyWidth - 12, 22);
            keyShow.Text = L.T("lic.show");
            y += 34;
            verify.SetBounds(20, y, 185, 32);
            verify.Text = L.T("licActivate");
            var account = new LinkLabel { Name = "licenseAccount", Text = L.T("licAccount"), Left = 225, Top = y + 8, Width = 299, Height = 20 };
            y += 42;
            progress.SetBounds(20, y, 504, 10);
            y += 16;
            // A lapse with no saved key has nothing to re-check, so it opens on the hint instead.
            bool lapsed = opening == Opening.Lapsed && LicenseGate.currentKey.Length > 0;
            status.SetBounds(20, y, 504, 76);
            y += 80;
            if (!offerTrial)
            {
                lastCheck.SetBounds(20, y, 504, 20);
                lastCheck.Text = LicenseHelp.LastCheckText(LicenseHelp.LastCheck(LicenseGate.KeyFile));
                y += 24;
            }
            buy.SetBounds(20, y, 504, 20);
            buy.Text = L.T("trial.buy");
            // Stays hidden until ShowCode decides a purchase is relevant to the code being shown.
            buy.Visible = false;
            y += 24;
            // Three buttons, same width and height, filling the 504-pixel column.
            const int actW = 160;
            // Three 160 px buttons with two 12 px gaps: 3 × 160 + 2 × 12 = 504.
            renew.SetBounds(20, y, actW, 30);
            renew.Text = L.T("lic.renew");
            support.SetBounds(20 + actW + 12, y, actW, 30);
            support.Text = L.T("lic.support");
            demo.SetBounds(20 + 2 * (actW + 12), y, actW, 30);
            demo.Text = L.T("lic.demo");
            y += 40;
            // Narrowed to 246 px, which leaves a 10 px gap before the records link at 276. That
            // link then ends at 276 + 248 = 524.
            var devices = new LinkLabel { Name = "licenseDevices", Text = ReadabilityText.P(
                "Manage activated PCs", "Gérer les PC activés", "Gestionar PC activados", "Aktivierte PCs verwalten", "管理已激活电脑"), Left = 20, Top = y, Width = 504, Height = 20 }; devices.Width = 246;
            var records = new LinkLabel { Name = "licenseLocalRecords", Text = LocalRecordsReader.Title,
                Left = 276, Top = y, Width = 248, Height = 24 };
            records.LinkClicked += delegate { LocalRecordsForm.Open(this); };
            y += 30;
            // A 20-pixel inset on both sides of the 504-pixel column.
            ClientSize = new Size(544, y);

            // A failed check opens on its reason; otherwise the hint, or the checking notice for a lapsed key.
            if (opening == Opening.Failed) ShowCode(failure);
            else status.Text = lapsed ? L.T("licChecking") : L.T("licHint");

            // Each link and button only opens a page through Open; none of them changes the
            // licence state.
            account.LinkClicked += delegate { Open("https://brivador.example/account"); };
            devices.LinkClicked += delegate { Open("https://brivador.example/account/devices"); };
            buy.LinkClicked += delegate { Open(TrialStart.BuyUrl); };
            renew.Click += delegate { Open(TrialStart.BuyUrl); };
            support.Click += delegate { Open("https://brivador.example/contact"); };
            demo.Click += delegate { Open("https://brivador.example/contact?topic=demo"); };
            verify.Click += delegate { Check(); };
            trial.Click += delegate { StartTrial(); };
            // Enter follows focus: it starts the trial from the email box and verifies from either
            // key box.
            email.Enter += delegate { AcceptButton = trial; };
            key.Enter += delegate { AcceptButton = verify; };
            keyMask.Enter += delegate { AcceptButton = verify; };
            keyShow.CheckedChanged += delegate { UpdateKeyView(); };
            // Keeps the masked text in step with key edits made while masking is on.
            key.TextChanged += delegate { if (masked) keyMask.Text = LicenseHelp.Mask(key.Text); };
            // Typing over the masked key replaces it and shows the new text.
            keyMask.KeyPress += delegate(object sender, KeyPressEventArgs e)
            {
                // Control characters such as backspace are left to the KeyDown handler.
                if (char.IsControl(e.KeyChar)) return;
                e.Handled = true;
                // Any printable character replaces the entire saved key and reveals the new text.
                ReplaceKey(e.KeyChar.ToString());
            };
            keyMask.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Ctrl+V and Shift+Insert count as paste, while Delete and Backspace clear the
                // key. Every other key leaves the masked box untouched.
                bool paste = e.Control && e.KeyCode == Keys.V || e.Shift && e.KeyCode == Keys.Insert;
                if (!paste && e.KeyCode != Keys.Delete && e.KeyCode != Keys.Back) return;
                // SuppressKeyPress stops a matching KeyPress from also running, so a single
                // keystroke cannot replace the key twice.
                e.Handled = e.SuppressKeyPress = true;
                // The clipboard is read only when pasting: the other replacement
                // paths must not depend on or report whether it has text.
                string text = "";
                if (paste)
                {
                    try { text = (Clipboard.GetText() ?? "").Trim(); }
                    catch (Exception) { text = ""; }
                }
                // Delete and Backspace pass an empty string, which clears the key.
                ReplaceKey(text);
            };
            // A lapsed session re-verifies the saved key as soon as the window appears.
            if (lapsed) Shown += delegate { Check(); };
            FormClosing += delegate(Object sender, FormClosingEventArgs e)
            {
                // Closes by the user or with no stated reason are deferred while busy. Other
                // reasons, such as a Windows shutdown, are not blocked.
                if (busy && (e.CloseReason == CloseReason.UserClosing || e.CloseReason == CloseReason.None))
                {
                    // Never race a running check or trial: let it finish, then close once.
                    e.Cancel = true;
                    closeWhenIdle = true;
                }
            };

            // The masked box and checkbox join the tab order only when masking is possible.
            items.AddRange(new Control[] { key });
            if (maskable) items.AddRange(new Control[] { keyMask, keyShow });
            items.AddRange(new Control[] { verify, account, progress, status });
            if (!offerTrial) items.Add(lastCheck);
            items.AddRange(new Control[] { buy, renew, support, demo, devices, records });
            // TabIndex follows the order of the list built above.
            for (int i = 0; i < items.Count; i++)
            {
                items[i].TabIndex = i;
                var l = items[i] as Label; if (l != null) l.UseMnemonic = false; // stop stray & shortcuts
                var b = items[i] as ButtonBase;
                // Mnemonics are turned off for labels and most buttons, so an "&" in translated
                // text shows literally. Only the trial and verify buttons keep them.
                if (b != null && b != trial && b != verify) b.UseMnemonic = false;
            }
            // Controls that never reach this list are not owned by the form; Dispose releases them
            // explicitly.
            Controls.AddRange(items.ToArray());
            if (offerTrial)
            {
                // Only wired when the trial section exists. A change is ignored while busy or when
                // unchanged. Otherwise the choice is saved at once and every visible text is
                // rebuilt, including the current status from lastStatusCode.
                trialLanguage.SelectedIndexChanged += delegate
                {
                    if (busy || trialLanguage.SelectedIndex < 0 || L.Cur == trialLanguage.SelectedIndex) return;
                    L.Cur = trialLanguage.SelectedIndex;
                    L.SaveSetting();
                    Text = L.T("licTitle");
                    trialLanguage.AccessibleName = L.T("language");
                    Controls["trialHeading"].Text = L.T("trial.heading");
                    Controls["trialIntro"].Text = L.T("trial.intro");
                    Controls["trialEmailLabel"].Text = L.T("trial.email");
                    Controls["licenseHaveKey"].Text = L.T("trial.haveKey");
                    tips.Text = L.T("trial.tips");
                    // Unlike the constructor, which asks TrialStart for the language, this uses
                    // the picker's index to choose right-to-left.
                    tips.RightToLeft = L.Cur == 6 ? RightToLeft.Yes : RightToLeft.No;
                    trial.Text = L.T("trial.start");
                    account.Text = L.T("licAccount");
                    buy.Text = L.T("trial.buy");
                    renew.Text = L.T("lic.renew");
                    support.Text = L.T("lic.support");
                    demo.Text = L.T("lic.demo");
                    devices.Text = ReadabilityText.P("Manage activated PCs", "Gérer les PC activés", "Gestionar PC activados", "Aktivierte PCs verwalten", "管理已激活电脑");
                    records.Text = LocalRecordsReader.Title;
                    status.Text = string.IsNullOrEmpty(lastStatusCode) ? L.T("licHint") : LicenseGate.FailureText(lastStatusCode);
                    AdditionalUiLanguages.ApplyWindow(this);
                    UpdateInputs();
                };
            }
            AdditionalUiLanguages.ApplyWindow(this);

            // The primary button follows what the window opens on.
            AcceptButton = offerTrial ? (IButtonControl)trial : verify;
            // Called before choosing focus, so ActiveControl can target whichever key box is
            // actually visible.
            UpdateKeyView();
            ActiveControl = offerTrial ? trial : (masked ? (Control)keyMask : key);
            UpdateInputs();
            DesktopAppearanceController.FollowPreference(this, new Button[] { offerTrial ? trial : null });
            }

            /// <summary>
            /// Disposing the base form first releases the controls it owns. The remaining branches
            /// each match a control left out of the form by the constructor's mode checks.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                // Controls added to a form are disposed with that form, so these own
                // nothing; only the ones never reparented have to be released here.
                if (disposing && !offerTrial) { trial.Dispose(); email.Dispose(); }
                if (disposing && !maskable) { keyMask.Dispose(); keyShow.Dispose(); }
                if (disposing && offerTrial) { lastCheck.Dispose(); }
                if (disposing) { body.Dispose(); bold.Dispose(); heading.Dispose(); large.Dispose(); }
            }

            /// <summary>
            /// Recomputes enabled states from busy, offerTrial and trialTaken. The tips box is
            /// usable only for a syntactically valid address, and it is unticked otherwise. The
            /// last-check line is refreshed only when idle and only when it is shown.
            /// </summary>
            void UpdateInputs()
            {
                bool canStart = offerTrial && !trialTaken && !busy;
                if (trialLanguage != null) trialLanguage.Enabled = !busy;
                trial.Enabled = canStart;
                email.Enabled = canStart;
                bool valid = email.Text.Trim().Length > 0 && TrialStart.EmailProblem(email.Text).Length == 0;
                tips.Enabled = canStart && valid;
                if (!valid) tips.Checked = false;
                verify.Enabled = !busy;
                key.Enabled = !busy;
                keyMask.Enabled = !busy;
                keyShow.Enabled = !busy;
                progress.Visible = busy;
                if (busy) ProgressShown = true;
                verify.Text = busy ? L.T("lic.checkingButton") : L.T("licActivate");
                if (!offerTrial && !busy)
                    lastCheck.Text = LicenseHelp.LastCheckText(LicenseHelp.LastCheck(LicenseGate.KeyFile));
            }

            /// <summary>
            /// Masking applies only when it is allowed, the show box is unticked and there is text.
            /// Focus is read before either box is hidden, because hiding the focused control would
            /// move focus. It is then handed to the box that stays visible.
            /// </summary>
            void UpdateKeyView()
            {
                masked = maskable && !keyShow.Checked && key.Text.Length > 0;
                keyMask.Text = masked ? LicenseHelp.Mask(key.Text) : "";
                bool typedWasFocused = masked && key.Focused;
                bool maskedWasFocused = !masked && keyMask.Focused;
                keyMask.Visible = masked;
                key.Visible = !masked;
                if (typedWasFocused) keyMask.Focus();
                else if (maskedWasFocused) key.Focus();
            }

            /// <summary>
            /// Ticking the show box makes the new key visible. Focus and the caret then go to the
            /// end of the real key box.
            /// </summary>
            void ReplaceKey(string text)
            {
                if (busy) return;
                key.Text = text ?? "";
                keyShow.Checked = true;
                UpdateKeyView();
                key.Focus();
                // The caret goes after the replaced text.
                key.SelectionStart = key.TextLength;
                key.SelectionLength = 0;
            }

            /// <summary>
            /// Remembers the code for re-localizing, shows its text and offers the purchase link
            /// when either helper says the code warrants it. TRIAL_USED also disables the trial
            /// inputs for the rest of this window.
            /// </summary>
            void ShowCode(string code)
            {
                lastStatusCode = code;
                status.Text = LicenseGate.FailureText(code);
                BuyOffered = buy.Visible = TrialStart.OffersPurchase(code) || LicenseHelp.OffersPurchase(code);
                if (code == "TRIAL_USED") trialTaken = true;
            }

            /// <summary>
            /// Verifies the trimmed key text on a worker. On success there are three outcomes: a
            /// catalogue change forces a restart, an upgrade from trial continues with a notice,
            /// and any other success simply grants. Failures stay in the window with their reason
            /// shown.
            /// </summary>
            void Check()
            {
                if (busy) return;
                busy = true;
                UpdateInputs();
                status.Text = L.T("licChecking");
                BuyOffered = buy.Visible = false;
                // Captured on the UI thread before the worker starts, so later typing does not
                // change what is verified.
                string candidate = key.Text.Trim();
                var worker = new BackgroundWorker();
                worker.DoWork += delegate(object sender, DoWorkEventArgs args)
                {
                    args.Result = LicenseGate.Verify(candidate);
                };
                worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs args)
                {
                    worker.Dispose();
                    // Cleared before the disposal test, so the FormClosing guard no longer defers
                    // the Close calls below.
                    busy = false;
                    if (IsDisposed) return;
                    // An exception inside the worker is handled like a failure with no code.
                    LicenseGate.Outcome result = args.Error == null ? args.Result as LicenseGate.Outcome : null;
                    if (result != null && result.Active)
                    {
                        bool freeTrial = TrialCatalogue.IsTrial(result.Lease);
                        // A trial lease arriving in a paid session needs the window reopened.
                        bool selectedTrialChanged = watchedTrialData == false && freeTrial;
                        // A paid key in a trial session keeps working; the operator is told to reopen later.
                        bool upgradedFromTrial = watchedTrialData == true && !freeTrial
                            && (TrialStart.IsTrialKey(LicenseGate.currentKey) || LicenseGate.currentKey != candidate);
                        // For either catalogue change the key must reach disk first. If saving
                        // fails, nothing is granted and the window stays open with the save error.
                        if ((selectedTrialChanged || upgradedFromTrial) && !LicenseGate.SaveKey(candidate))
                        {
                            status.Text = L.T("licCatalogueSaveFailed");
                            UpdateInputs();
                            return;
                        }
                        if (selectedTrialChanged)
                        {
                            // The new key is already on disk, so Lock's restart reopens the app on
                            // it. This window grants nothing.
                            RestartRequired = true;
                            DialogResult = DialogResult.Cancel;
                            Close();
                            return;
                        }
                        // The key is accepted and the lease granted before the window closes with
                        // OK.
                        LicenseGate.currentKey = candidate;
                        LicenseGate.SetLease(result.Lease);
                        if (upgradedFromTrial)
                            LicenseGate.ShowCatalogueUpgrade(this);
                        else
                            LicenseGate.SaveKey(candidate);
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                    else
                    {
                        ShowCode(result == null ? "" : result.Failure);
                        UpdateInputs();
                        // The window stays open on a failure unless a close was requested while
                        // the check ran.
                        if (closeWhenIdle) Close();    // Check finished while the operator asked to close.
                    }
                };
                worker.RunWorkerAsync();
            }

            /// <summary>
            /// Validates the email, then on a worker requests a trial, saves the returned key and
            /// verifies it. The window closes with OK only if that verification grants an active
            /// lease.
            /// </summary>
            void StartTrial()
            {
                if (busy || !offerTrial || trialTaken) return;
                string address = email.Text.Trim();
                // Tips are sent only when the box is both ticked and enabled, that is, for a valid
                // address.
                bool requestedTips = tips.Checked && tips.Enabled;
                string problem = TrialStart.EmailProblem(address);
                // An invalid address fails without a network call and leaves the email box
                // selected for correction.
                if (problem.Length > 0)
                {
                    ShowCode(problem);
                    email.Focus();
                    email.SelectAll();
                    return;
                }
                busy = true;
                UpdateInputs();
                status.Text = L.T("trial.starting");
                BuyOffered = buy.Visible = false;
                var worker = new BackgroundWorker();
                worker.DoWork += delegate(object sender, DoWorkEventArgs args)
                {
                    TrialStart.Result request = TrialStart.Request(address, requestedTips);
                    LicenseGate.Outcome verified = null;
                    if (request.Started)
                    {
                        // The trial key is written from the worker before verification, so it
                        // stays on disk even if this window closes first. The save result is not
                        // checked.
                        LicenseGate.SaveKey(request.Key);
                        verified = LicenseGate.Verify(request.Key);
                    }
                    args.Result = new object[] { request, verified };
                };
                worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs args)
                {
                    worker.Dispose();
                    busy = false;
                    object[] payload = args.Error == null ? args.Result as object[] : null;
                    // A worker exception or unexpected result is reported as BAD_ANSWER.
                    TrialStart.Result request = payload == null ? new TrialStart.Result("BAD_ANSWER") : (TrialStart.Result)payload[0];
                    LicenseGate.Outcome verified = payload == null ? null : payload[1] as LicenseGate.Outcome;
                    if (request.Started)
                    {
                        // The key was already saved above (LicenseGate.SaveKey inside the worker),
                        // so even if this window has closed in the meantime the trial is not lost.
                        LicenseGate.currentKey = request.Key;
                        // Applied even if the window has since closed, because the server already
                        // issued this key.
                        trialTaken = true;
                    }
                    if (IsDisposed) return;
                    if (request.Started)
                    {
                        key.Text = request.Key;
                        if (verified != null && verified.Active)
                        {
                            LicenseGate.SetLease(verified.Lease);
                            DialogResult = DialogResult.OK;
                            Close();
                            return;
                        }
                        else
                        {
                            // A missing verification result or a plain network failure after a
                            // started trial is reported as TRIAL_UNCONFIRMED. Any more specific
                            // code is shown as it is.
                            string code = verified == null ? "" : verified.Failure;
                            ShowCode(code.Length == 0 || code == "NETWORK" ? "TRIAL_UNCONFIRMED" : code);
                        }
                    }
                    else ShowCode(request.Code);
                    UpdateInputs();
                    // The window stays open after a failed trial unless a close was requested
                    // while the request ran.
                    if (closeWhenIdle) Close();        // Trial finished while the operator cancelled.
                };
                worker.RunWorkerAsync();
            }
        }
    }
}
