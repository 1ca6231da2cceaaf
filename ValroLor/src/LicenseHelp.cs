/*
 * Turns the licence server's refusal into something the program can show and log. ReasonCode
 * reduces the X-KK-Refusal header to a whitelisted code, and Text maps that code to a message key
 * through the parallel Codes and CodeKeys arrays. OffersPurchase picks out the trial codes that
 * get the purchase button, and LogLine records what was read and what is shown. The class also
 * masks licence keys for display and keeps the time of the last successful check, both in a static
 * field and in a licence-check.txt file beside the key file, writing at most once per folder every
 * ten minutes. Text and LastCheckText call Texts themselves, so the strings are added before any
 * lookup without a separate set-up call.
 */
namespace ValroLor
{
    using System;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// All members are static, so the last-check stamp, the write throttle and the texts flag are
    /// shared by every caller in the process; ResetLastCheck clears the first two.
    /// </summary>
    internal static class LicenseHelp
    {
        /// <summary>
        /// Header name read by callers for ReasonCode; LogLine spells the same name out in its own
        /// text, so a rename has to be made in both places.
        /// </summary>
        internal const string RefusalHeader = "X-KK-Refusal";

        /// <summary>
        /// Whitelist for ReasonCode: a header yields a code only when its trimmed, upper-cased
        /// value equals one of these entries exactly. It is longer than Codes: UNSUPPORTED_PROTOCOL
        /// and INVALID_DEVICE are rewritten by ReasonCode, while the three DEVICE_ entries pass
        /// through unchanged but have no place in Codes, so Text returns null for them.
        /// </summary>
        internal static readonly string[] Reasons = new string[]
        {
            // Subscription and key statuses that the server can give
            "KEY_UNKNOWN", "KEY_WRONG_PRODUCT", "SUBSCRIPTION_CANCELLED", "PAYMENT_PAST_DUE",
            "SUBSCRIPTION_PAUSED", "SUBSCRIPTION_EXPIRED", "NO_PAID_PERIOD", "PLAN_NOT_RECOGNISED",
            // Free-trial answers
            "TRIAL_UNKNOWN", "TRIAL_REVOKED", "TRIAL_PC_USED", "TRIAL_NOT_ACTIVATED", "TRIAL_ENDED",
            "SERVER_ERROR", "SERVER_BUSY", "UPGRADE_REQUIRED", "UNSUPPORTED_PROTOCOL",
            "INVALID_DEVICE", "DEVICE_LIMIT", "DEVICE_DEACTIVATED", "DEVICE_REVIEW_REQUIRED"
        };

        /// <summary>
        /// Codes that have a message, index for index with CodeKeys; for example Codes[3],
        /// PAYMENT_PAST_DUE, takes CodeKeys[3], lic.pastDue. NETWORK is not in Reasons, so no
        /// header can produce it; it reaches Text only when a caller passes it directly. Adding or
        /// moving an entry needs the same change in CodeKeys, or codes get the wrong message.
        /// </summary>
        internal static readonly string[] Codes = new string[]
        {
            "KEY_UNKNOWN", "KEY_WRONG_PRODUCT", "SUBSCRIPTION_CANCELLED", "PAYMENT_PAST_DUE",
            "SUBSCRIPTION_PAUSED", "SUBSCRIPTION_EXPIRED", "NO_PAID_PERIOD", "PLAN_NOT_RECOGNISED",
            "TRIAL_UNKNOWN", "TRIAL_REVOKED", "TRIAL_PC_USED", "TRIAL_NOT_ACTIVATED", "TRIAL_ENDED",
            "SERVER_ERROR", "SERVER_BUSY", "UPGRADE_REQUIRED", "NETWORK"
        };

        /// <summary>
        /// Message keys in the same order as Codes, 17 entries in each array; Text reads this array
        /// at the index it finds in Codes.
        /// </summary>
        private static readonly string[] CodeKeys = new string[]
        {
            "lic.keyUnknown", "lic.keyOther", "lic.cancelled", "lic.pastDue", "lic.paused",
            "lic.expired", "lic.noPaidPeriod", "lic.plan", "lic.trialUnknown", "lic.trialRevoked",
            "lic.trialPcUsed", "lic.trialNotActivated", "lic.trialEnded", "lic.serverError",
            "lic.serverBusy", "lic.upgrade", "lic.noConnection"
        };

        // The last success of a licence check on this PC, for diagnostics. The in-memory stamp
        // is kept even when the file cannot reach disk.
        private static DateTime? lastSuccess;
        /// <summary>
        /// UTC time of the last file write that succeeded. MinValue makes the first Succeeded call
        /// pass the ten-minute test, and ResetLastCheck puts this value back.
        /// </summary>
        private static DateTime lastWritten = DateTime.MinValue;
        /// <summary>
        /// Folder of that write. Together with lastWritten it forms the throttle in Succeeded, but
        /// it remembers only one folder, so alternating between two folders writes on every call.
        /// </summary>
        private static string lastFolder;
        /// <summary>
        /// Set by the first Texts call so the adds run only once per process.
        /// </summary>
        private static bool textsAdded;

        // One X-KK-Refusal header to the code that is shown and logged, under the whitelist
        // above; anything else (not one of ours, an unusual length, punctuation) is no code, so a
        // header cannot choose the message, its colour or the purchase button.
        internal static string ReasonCode(string header)
        {
            // Null becomes empty, and trimming plus invariant upper-casing turn a header value of
            // ' trial_ended ' into TRIAL_ENDED whatever the current culture is.
            string code = (header ?? "").Trim().ToUpperInvariant();
            // Empty, over-long or unlisted values all give null. The length test runs first, so an
            // oversized header is turned away before the array search.
            if (code.Length == 0 || code.Length > 64 || Array.IndexOf(Reasons, code) < 0)
            {
                return null;
            }

            // Protocol and device refusals show the upgrade message
            if (code == "UNSUPPORTED_PROTOCOL" || code == "INVALID_DEVICE")
            {
                // Example: a header of 'invalid_device' becomes INVALID_DEVICE above and leaves
                // here as UPGRADE_REQUIRED, which Text maps to lic.upgrade.
                return "UPGRADE_REQUIRED";
            }

            // Every other whitelisted value comes back unchanged, the three DEVICE_ codes
            // included.
            return code;
        }

        /// <summary>
        /// Texts runs first so the keys are in place before L.T is called. The code must match a
        /// Codes entry exactly, case included, so callers pass the result of ReasonCode or a
        /// literal such as NETWORK; null and anything else give null.
        /// </summary>
        internal static string Text(string code)
        {
            Texts();
            int at = Array.IndexOf(Codes, code ?? "");
            return at >= 0 ? L.T(CodeKeys[at]) : null;
        }

        /// <summary>
        /// True for the five TRIAL_ codes only. Subscription, server, upgrade and device codes, and
        /// null, all give false.
        /// </summary>
        internal static bool OffersPurchase(string code)
        {
            return code == "TRIAL_UNKNOWN" || code == "TRIAL_REVOKED" || code == "TRIAL_PC_USED"
                || code == "TRIAL_NOT_ACTIVATED" || code == "TRIAL_ENDED";
        }

        // What the refusal log keeps about the server's answer: the code we read, whether the
        // header was missing or unknown, and the code that is shown
        internal static string LogLine(int status, string header, string code)
        {
            // ReasonCode runs again on the raw header, so the log shows the code after mapping. An
            // INVALID_DEVICE header is logged as X-KK-Refusal UPGRADE_REQUIRED, and the raw header
            // text itself never appears in the line.
            string recognised = ReasonCode(header);
            // There are three outcomes: a whitelisted code; a non-blank header that is not on the
            // list; or a null or blank header, which is logged as missing.
            string what = recognised != null
                ? ", X-KK-Refusal " + recognised
                : header != null && header.Trim().Length > 0 ? ", unknown X-KK-Refusal" : ", no X-KK-Refusal";
            // Example: LogLine(402, "payment_past_due", "PAYMENT_PAST_DUE") gives 'licence check
            // refused: HTTP 402, X-KK-Refusal PAYMENT_PAST_DUE, shown as PAYMENT_PAST_DUE'. A null
            // or empty code ends the line with 'shown as the general text'.
            return "licence check refused: HTTP " + status + what
                + ", shown as " + (string.IsNullOrEmpty(code) ? "the general text" : code);
        }

        /// <summary>
        /// Hides all but the last four characters of a key; a null key is treated like an empty one
        /// and gives an empty string.
        /// </summary>
        internal static string Mask(string key)
        {
            key = key ?? "";
            if (key.Length == 0)
            {
                return "";
            }
            // Keys of one to four characters become all bullets, so a short key shows none of its
            // characters.
            if (key.Length <= 4)
            {
                return new string('•', key.Length);
            }
            // No more than 24 bullets are used, so the masked text is at most 28 characters long.
            // A 10-character key gives 6 bullets plus its last 4 characters; a 40-character key
            // gives 24 bullets plus its last 4.
            return new string('•', Math.Min(24, key.Length - 4)) + key.Substring(key.Length - 4);
        }

        /// <summary>
        /// The stamp file sits beside the key file. A null directory name becomes empty, which
        /// leaves a bare file name that resolves against the current directory.
        /// </summary>
        internal static string LastCheckFile(string keyFile)
        {
            return Path.Combine(Path.GetDirectoryName(keyFile) ?? "", "licence-check.txt");
        }

        // A check that reached the server with this PC's licence in hand
        internal static void Succeeded(string keyFile, bool ownFolder)
        {
            // lastSuccess is set before any early return, so LastCheck reports this check even
            // when quiet mode, a missing folder or the throttle skips the write.
            DateTime now = DateTime.UtcNow;
            lastSuccess = now;
            // A null or empty keyFile gives no folder, and the method then stops after setting the
            // in-memory stamp.
            string folder = string.IsNullOrEmpty(keyFile) ? null : Path.GetDirectoryName(keyFile);

            // In quiet mode write only into the program's own folder
            if (string.IsNullOrEmpty(folder) || (Quiet.On && !ownFolder))
            {
                return;
            }

            // One write per folder every ten minutes covers a night of use without touching disk on
            // every check; moving to another settings folder writes straight away.
            if (folder == lastFolder && (now - lastWritten).TotalMinutes < 10)
            {
                // Example: after a write at minute 0, calls for the same folder at minutes 5 and
                // 9.9 are skipped, and the call at minute 10 writes, because 10 is not below 10.
                return;
            }

            try
            {
                // Creating the folder first lets the stamp be written even when the key file's
                // folder does not exist yet.
                Directory.CreateDirectory(folder);
                // The round-trip 'o' format of a UTC time ends with a Z marker, which the
                // RoundtripKind parse in LastCheck reads back as UTC.
                File.WriteAllText(LastCheckFile(keyFile), now.ToString("o", CultureInfo.InvariantCulture));
                // The throttle fields change only after a successful write, so a failed write is
                // tried again on the next call instead of waiting ten minutes.
                lastWritten = now;
                lastFolder = folder;
            }
            catch (Exception)
            {
                // A full disk or a locked folder must not interrupt the work
            }
        }

        /// <summary>
        /// Prefers the stamp set in this process. Only when Succeeded has not run since start, or
        /// since ResetLastCheck, does it read the file, and only then is keyFile used.
        /// </summary>
        internal static DateTime? LastCheck(string keyFile)
        {
            if (lastSuccess != null)
            {
                return lastSuccess;
            }

            try
            {
                string file = LastCheckFile(keyFile);
                if (!File.Exists(file))
                {
                    return null;
                }

                // Whitespace around the stamp is trimmed. More than 64 characters, or text that
                // does not parse as a date, gives null.
                string text = File.ReadAllText(file).Trim();
                DateTime value;
                if (text.Length > 64 || !DateTime.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out value))
                {
                    return null;
                }

                // A stamp ending in Z stays in UTC. A stamp without an offset has kind
                // Unspecified, and ToUniversalTime treats it as local time.
                value = value.ToUniversalTime();
                // A stamp more than five minutes ahead of the current clock is refused, so a
                // future time in the file never shows as the last check. A stamp up to five
                // minutes ahead still passes.
                return value > DateTime.UtcNow.AddMinutes(5) ? (DateTime?)null : value;
            }
            catch (Exception)
            {
                // Any exception, from building the path or from reading the file, gives the same
                // null as a missing file, which LastCheckText turns into the none-yet text.
                return null;
            }
        }

        /// <summary>
        /// Clears the stamp and the throttle so the next Succeeded writes at once. The file stays
        /// on disk, so LastCheck falls back to reading it.
        /// </summary>
        internal static void ResetLastCheck()
        {
            lastSuccess = null;
            lastWritten = DateTime.MinValue;
            lastFolder = null;
        }

        /// <summary>
        /// Texts runs first because lic.lastCheck and lic.lastCheckNever are among the keys it
        /// adds.
        /// </summary>
        internal static string LastCheckText(DateTime? utc)
        {
            Texts();
            // A stamp is converted to local time, written as year-month-day hour:minute with
            // invariant digits, and passed to L.F with lic.lastCheck, whose texts each hold a {0}
            // slot for it.
            return utc == null
                ? L.T("lic.lastCheckNever")
                : L.F("lic.lastCheck", utc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        }

        // Adds the licence strings to the translation tables once
        internal static void Texts()
        {
            if (textsAdded)
            {
                return;
            }

            // The flag is set before the adds, so any later call, or one re-entered from inside
            // the adds, returns at once.
            textsAdded = true;
            // Each add passes a key and then five texts, in the order English, French, Spanish,
            // German and Chinese; every add below keeps that order.
            L.A("lic.keyUnknown",
                "This license key was not found. Copy the whole key again from your e-mail or from My license / billing, then verify. If it still fails, contact support.",
                "Cette clé de licence est introuvable. Copiez à nouveau la clé complète depuis votre e-mail ou depuis Ma licence / facturation, puis vérifiez. Si cela échoue encore, contactez l'assistance.",
                "No se encontró esta clave de licencia. Vuelva a copiar la clave completa desde su correo o desde Mi licencia / facturación y verifique. Si sigue fallando, contacte con soporte.",
                "Dieser Lizenzschlüssel wurde nicht gefunden. Kopieren Sie den vollständigen Schlüssel erneut aus Ihrer E-Mail oder unter Meine Lizenz / Abrechnung und prüfen Sie erneut. Wenn es weiter fehlschlägt, kontaktieren Sie den Support.",
                "未找到此许可证密钥。请从电子邮件或“我的许可证 / 账单”中重新复制完整密钥，然后再验证。如仍失败，请联系支持。");
            L.A("lic.keyOther",
                "This key belongs to a subscription that is not for Ledgerline Software. Use the key from your Ledgerline e-mail, or contact support.",
                "Cette clé appartient à un abonnement qui n'est pas pour Ledgerline Software. Utilisez la clé de votre e-mail Ledgerline, ou contactez l'assistance.",
                "Esta clave pertenece a una suscripción que no es de Ledgerline Software. Use la clave de su correo de Ledgerline o contacte con soporte.",
                "Dieser Schlüssel gehört zu einem Abonnement, das nicht für Ledgerline Software gilt. Verwenden Sie den Schlüssel aus Ihrer Ledgerline-E-Mail oder kontaktieren Sie den Support.",
                "此密钥属于其他产品的订阅，不适用于 Ledgerline Software。请使用 Ledgerline 邮件中的密钥，或联系支持。");
            L.A("lic.cancelled",
                "Your subscription was cancelled and its paid period is over. Click Renew / Buy to keep using Ledgerline Software. Your saved business data is preserved.",
                "Votre abonnement a été résilié et sa période payée est terminée. Cliquez sur Renouveler / Acheter pour continuer à utiliser Ledgerline Software. Vos données enregistrées sont conservées.",
                "Su suscripción se canceló y su periodo pagado ha terminado. Haga clic en Renovar / Comprar para seguir usando Ledgerline Software. Sus datos guardados se conservan.",
                "Ihr Abonnement wurde gekündigt und der bezahlte Zeitraum ist vorbei. Klicken Sie auf Verlängern / Kaufen, um Ledgerline Software weiter zu nutzen. Gespeicherte Daten bleiben erhalten.",
                "您的订阅已取消，付费期已结束。请点击“续订 / 购买”以继续使用 Ledgerline Software。已保存的业务数据会保留。");
            L.A("lic.pastDue",
                "Your subscription payment is due or did not go through. Update your payment in My license / billing, then verify again. Your saved business data is preserved.",
                "Le paiement de votre abonnement est en attente ou a échoué. Mettez à jour votre paiement dans Ma licence / facturation, puis vérifiez à nouveau. Vos données enregistrées sont conservées.",
                "El pago de su suscripción está pendiente o no se completó. Actualice el pago en Mi licencia / facturación y vuelva a verificar. Sus datos guardados se conservan.",
                "Die Zahlung Ihres Abonnements ist fällig oder fehlgeschlagen. Aktualisieren Sie die Zahlung unter Meine Lizenz / Abrechnung und prüfen Sie erneut. Gespeicherte Daten bleiben erhalten.",
                "您的订阅付款已到期或未成功。请在“我的许可证 / 账单”中更新付款，然后重新验证。已保存的业务数据会保留。");
            L.A("lic.paused",
                "Payments for your subscription are paused. Resume them in My license / billing, then verify again. Your saved business data is preserved.",
                "Les paiements de votre abonnement sont suspendus. Reprenez-les dans Ma licence / facturation, puis vérifiez à nouveau. Vos données enregistrées sont conservées.",
                "Los pagos de su suscripción están en pausa. Reactívelos en Mi licencia / facturación y vuelva a verificar. Sus datos guardados se conservan.",
                "Die Zahlungen Ihres Abonnements sind pausiert. Setzen Sie sie unter Meine Lizenz / Abrechnung fort und prüfen Sie erneut. Gespeicherte Daten bleiben erhalten.",
                "您的订阅付款已暂停。请在“我的许可证 / 账单”中恢复付款，然后重新验证。已保存的业务数据会保留。");
            L.A("lic.expired",
                "Your subscription has expired. Click Renew / Buy to keep using Ledgerline Software, then verify again. Your saved business data is preserved.",
                "Votre abonnement a expiré. Cliquez sur Renouveler / Acheter pour continuer à utiliser Ledgerline Software, puis vérifiez à nouveau. Vos données enregistrées sont conservées.",
                "Su suscripción ha caducado. Haga clic en Renovar / Comprar para seguir usando Ledgerline Software y vuelva a verificar. Sus datos guardados se conservan.",
                "Ihr Abonnement ist abgelaufen. Klicken Sie auf Verlängern / Kaufen, um Ledgerline Software weiter zu nutzen, und prüfen Sie dann erneut. Gespeicherte Daten bleiben erhalten.",
                "您的订阅已到期。请点击“续订 / 购买”以继续使用 Ledgerline Software，然后重新验证。已保存的业务数据会保留。");
            L.A("lic.noPaidPeriod",
                "No paid period of this subscription covers today. Check My license / billing or click Renew / Buy, then verify again. Your saved business data is preserved.",
                "Aucune période payée de cet abonnement ne couvre aujourd'hui. Vérifiez Ma licence / facturation ou cliquez sur Renouveler / Acheter, puis vérifiez à nouveau. Vos données enregistrées sont conservées.",
                "Ningún periodo pagado de esta suscripción cubre el día de hoy. Revise Mi licencia / facturación o haga clic en Renovar / Comprar y vuelva a verificar. Sus datos guardados se conservan.",
                "Kein bezahlter Zeitraum dieses Abonnements deckt den heutigen Tag ab. Prüfen Sie Meine Lizenz / Abrechnung oder klicken Sie auf Verlängern / Kaufen und prüfen Sie erneut. Gespeicherte Daten bleiben erhalten.",
                "此订阅没有覆盖今天的付费期。请查看“我的许可证 / 账单”或点击“续订 / 购买”，然后重新验证。已保存的业务数据会保留。");
            L.A("lic.plan",
                "Your plan is not recognized by this version of Ledgerline Software. Download the latest version from ledgerline.example, or contact support.",
                "Votre offre n'est pas reconnue par cette version de Ledgerline Software. Téléchargez la dernière version sur ledgerline.example ou contactez l'assistance.",
                "Esta versión de Ledgerline Software no reconoce su plan. Descargue la última versión en ledgerline.example o contacte con soporte.",
                "Ihr Tarif wird von dieser Version von Ledgerline Software nicht erkannt. Laden Sie die neueste Version von ledgerline.example herunter oder kontaktieren Sie den Support.",
                "此版本的 Ledgerline Software 无法识别您的套餐。请从 ledgerline.example 下载最新版本，或联系支持。");

            // Each trial message points the user to buying a licence, to match OffersPurchase,
            // which is true for exactly these five codes.
            L.A("lic.trialUnknown",
                "ledgerline.example does not know this free-trial key. Buy a license to keep using Ledgerline Software, or contact support. Your saved business data is preserved.",
                "ledgerline.example ne connaît pas cette clé d'essai gratuit. Achetez une licence pour continuer à utiliser Ledgerline Software, ou contactez l'assistance. Vos données enregistrées sont conservées.",
                "ledgerline.example no reconoce esta clave de prueba gratuita. Compre una licencia para seguir usando Ledgerline Software o contacte con soporte. Sus datos guardados se conservan.",
                "ledgerline.example kennt diesen Testschlüssel nicht. Kaufen Sie eine Lizenz, um Ledgerline Software weiter zu nutzen, oder kontaktieren Sie den Support. Gespeicherte Daten bleiben erhalten.",
                "ledgerline.example 无法识别此免费试用密钥。请购买许可证以继续使用 Ledgerline Software，或联系支持。已保存的业务数据会保留。");
            L.A("lic.trialRevoked",
                "This free trial was withdrawn. Buy a license to keep using Ledgerline Software, or contact support. Your saved business data is preserved.",
                "Cet essai gratuit a été retiré. Achetez une licence pour continuer à utiliser Ledgerline Software, ou contactez l'assistance. Vos données enregistrées sont conservées.",
                "Esta prueba gratuita fue retirada. Compre una licencia para seguir usando Ledgerline Software o contacte con soporte. Sus datos guardados se conservan.",
                "Dieser kostenlose Test wurde zurückgezogen. Kaufen Sie eine Lizenz, um Ledgerline Software weiter zu nutzen, oder kontaktieren Sie den Support. Gespeicherte Daten bleiben erhalten.",
                "此免费试用已被撤销。请购买许可证以继续使用 Ledgerline Software，或联系支持。已保存的业务数据会保留。");
            L.A("lic.trialPcUsed",
                "This PC already had another free trial (one free trial per PC). Buy a license to keep using Ledgerline Software. Your saved business data is preserved.",
                "Ce PC a déjà eu un autre essai gratuit (un essai gratuit par PC). Achetez une licence pour continuer à utiliser Ledgerline Software. Vos données enregistrées sont conservées.",
                "Este PC ya tuvo otra prueba gratuita (una prueba gratuita por PC). Compre una licencia para seguir usando Ledgerline Software. Sus datos guardados se conservan.",
                "Dieser PC hatte bereits einen anderen kostenlosen Test (ein Test pro PC). Kaufen Sie eine Lizenz, um Ledgerline Software weiter zu nutzen. Gespeicherte Daten bleiben erhalten.",
                "此电脑已使用过另一个免费试用（每台电脑仅限一次）。请购买许可证以继续使用 Ledgerline Software。已保存的业务数据会保留。");
            L.A("lic.trialNotActivated",
                "This free-trial key was not used within its activation period, so it can no longer start. Buy a license, or contact support.",
                "Cette clé d'essai gratuit n'a pas été utilisée pendant sa période d'activation : elle ne peut plus démarrer. Achetez une licence ou contactez l'assistance.",
                "Esta clave de prueba gratuita no se usó durante su periodo de activación y ya no puede iniciarse. Compre una licencia o contacte con soporte.",
                "Dieser Testschlüssel wurde nicht innerhalb seiner Aktivierungsfrist verwendet und kann nicht mehr starten. Kaufen Sie eine Lizenz oder kontaktieren Sie den Support.",
                "此免费试用密钥未在激活期限内使用，已无法启动。请购买许可证，或联系支持。");
            L.A("lic.trialEnded",
                "Your free trial has ended. Buy a license to keep using Ledgerline Software, then paste your license key in the box above. Your saved business data is preserved.",
                "Votre essai gratuit est terminé. Achetez une licence pour continuer à utiliser Ledgerline Software, puis collez votre clé dans la case ci-dessus. Vos données enregistrées sont conservées.",
                "Su prueba gratuita ha terminado. Compre una licencia para seguir usando Ledgerline Software y pegue su clave en el cuadro de arriba. Sus datos guardados se conservan.",
                "Ihr kostenloser Test ist beendet. Kaufen Sie eine Lizenz, um Ledgerline Software weiter zu nutzen, und fügen Sie den Schlüssel oben in das Feld ein. Gespeicherte Daten bleiben erhalten.",
                "您的免费试用已结束。请购买许可证以继续使用 Ledgerline Software，然后将许可证密钥粘贴到上方的输入框中。已保存的业务数据会保留。");
            // serverError, serverBusy and upgrade serve codes that ReasonCode can return, while
            // noConnection is reached only through the NETWORK code.
            L.A("lic.serverError",
                "ledgerline.example could not check your subscription right now: the payment service did not answer. Try again in a few minutes. Your saved business data is preserved.",
                "ledgerline.example n'a pas pu vérifier votre abonnement pour le moment : le service de paiement n'a pas répondu. Réessayez dans quelques minutes. Vos données enregistrées sont conservées.",
                "ledgerline.example no pudo comprobar su suscripción en este momento: el servicio de pago no respondió. Inténtelo de nuevo en unos minutos. Sus datos guardados se conservan.",
                "ledgerline.example konnte Ihr Abonnement gerade nicht prüfen: Der Zahlungsdienst hat nicht geantwortet. Versuchen Sie es in einigen Minuten erneut. Gespeicherte Daten bleiben erhalten.",
                "ledgerline.example 暂时无法验证您的订阅：支付服务没有响应。请几分钟后再试。已保存的业务数据会保留。");
            L.A("lic.serverBusy",
                "ledgerline.example is already checking this key. Wait a few seconds, then click Verify license again.",
                "ledgerline.example vérifie déjà cette clé. Attendez quelques secondes, puis cliquez à nouveau sur Vérifier la licence.",
                "ledgerline.example ya está comprobando esta clave. Espere unos segundos y vuelva a hacer clic en Verificar licencia.",
                "ledgerline.example prüft diesen Schlüssel bereits. Warten Sie einige Sekunden und klicken Sie dann erneut auf Lizenz prüfen.",
                "ledgerline.example 正在验证此密钥。请稍等几秒钟，然后再次点击“验证许可证”。");
            L.A("lic.upgrade",
                "This version of Ledgerline Software is too old for the license service. Download the latest version from ledgerline.example, or contact support. Your saved business data is preserved.",
                "Cette version de Ledgerline Software est trop ancienne pour le service de licences. Téléchargez la dernière version sur ledgerline.example ou contactez l'assistance. Vos données enregistrées sont conservées.",
                "Esta versión de Ledgerline Software es demasiado antigua para el servicio de licencias. Descargue la última versión en ledgerline.example o contacte con soporte. Sus datos guardados se conservan.",
                "Diese Version von Ledgerline Software ist für den Lizenzdienst zu alt. Laden Sie die neueste Version von ledgerline.example herunter oder kontaktieren Sie den Support. Gespeicherte Daten bleiben erhalten.",
                "此版本的 Ledgerline Software 对许可证服务而言过旧。请从 ledgerline.example 下载最新版本，或联系支持。已保存的业务数据会保留。");
            L.A("lic.noConnection",
                "No connection to ledgerline.example, or it did not answer in time. Check your internet connection, then try again. Your saved business data is preserved.",
                "Pas de connexion à ledgerline.example, ou pas de réponse à temps. Vérifiez votre connexion Internet puis réessayez. Vos données enregistrées sont conservées.",
                "No hay conexión con ledgerline.example o no respondió a tiempo. Compruebe su conexión a Internet y vuelva a intentarlo. Sus datos guardados se conservan.",
                "Keine Verbindung zu ledgerline.example, oder keine Antwort in der Zeit. Prüfen Sie Ihre Internetverbindung und versuchen Sie es erneut. Gespeicherte Daten bleiben erhalten.",
                "无法连接 ledgerline.example，或未及时响应。请检查网络连接后重试。已保存的业务数据会保留。");
            // Button and label texts have no place in CodeKeys, so Text never returns them.
            // lic.renew uses the same Renew / Buy wording that the messages above tell the user to
            // click.
            L.A("lic.renew", "Renew / Buy", "Renouveler / Acheter", "Renovar / Comprar", "Verlängern / Kaufen", "续订 / 购买");
            L.A("lic.support", "Contact support", "Contacter l'assistance", "Contactar con soporte", "Support kontaktieren", "联系支持");
            L.A("lic.demo", "Book a demo", "Réserver une démo", "Reservar una demo", "Demo buchen", "预约演示");
            // This is the only key with a {0} slot, filled by LastCheckText through L.F; it is
            // also the only key added here that is missing from TextKeys.
            L.A("lic.lastCheck", "Last successful check: {0}", "Dernière vérification réussie : {0}", "Última verificación correcta: {0}", "Letzte erfolgreiche Prüfung: {0}", "上次成功验证：{0}");
            L.A("lic.lastCheckNever", "Last successful check: none yet on this PC", "Dernière vérification réussie : aucune sur ce PC", "Última verificación correcta: ninguna en este PC", "Letzte erfolgreiche Prüfung: noch keine auf diesem PC", "上次成功验证：此电脑上暂无");
            L.A("lic.show", "Show", "Afficher", "Mostrar", "Anzeigen", "显示");
            L.A("lic.checkingButton", "Checking...", "Vérification...", "Comprobando...", "Wird geprüft...", "正在验证……");
        }

        /// <summary>
        /// Holds 23 keys: the 17 message keys in the same order as CodeKeys, then six button and
        /// label keys. lic.lastCheck, which Texts adds, is not among them.
        /// </summary>
        internal static readonly string[] TextKeys = new string[]
        {
            "lic.keyUnknown", "lic.keyOther", "lic.cancelled", "lic.pastDue", "lic.paused",
            "lic.expired", "lic.noPaidPeriod", "lic.plan", "lic.trialUnknown", "lic.trialRevoked",
            "lic.trialPcUsed", "lic.trialNotActivated", "lic.trialEnded", "lic.serverError",
            "lic.serverBusy", "lic.upgrade", "lic.noConnection",
            "lic.renew", "lic.support", "lic.demo", "lic.lastCheckNever", "lic.show",
            "lic.checkingButton"
        };
    }
}
