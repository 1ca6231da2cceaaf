/*
 * Starts a trial over HTTP. Request checks the optional e-mail, reads the PC's device identity,
 * builds a JSON body with Payload and Json, and sends it with Post. Post reads at most
 * MaxAnswerBytes of the answer and passes the status and text to Parse. Parse turns every outcome
 * into a Result whose Code comes from a fixed set of strings, with a key and a day count only on
 * success. Failures are never thrown to callers of Request; they become codes such as NETWORK or
 * BAD_ANSWER, which FailureText turns into display text after adding the translations once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ValroLor
{
    /// <summary>
    /// Starts the software's free 14-day trial from the activation window on THIS PC only: sends the
    /// PC's FIXED HARDWARE IDENTITY to the trial service together with the version, the language and
    /// an optional e-mail address. The answer is a signed trial key and the trial's length in days.
    ///
    /// Hardware identity is required before starting a trial. If Windows cannot provide the fixed
    /// hardware identity, the trial cannot be started.
    /// </summary>
    internal static class TrialStart
    {
        /// <summary>
        /// This is only a prefix test, used by IsTrialKey; a complete trial key must also match
        /// KeyShape.
        /// </summary>
        internal const string KeyPrefix = "KK1.sub_kktrial";
        /// <summary>
        /// A complete key is the prefix, one or more ASCII letters or digits, a dot, and exactly 64
        /// lowercase hex characters, so uppercase hex is rejected.
        /// </summary>
        private static readonly Regex KeyShape = new Regex(
            @"^KK1\.sub_kktrial[A-Za-z0-9]+\.[a-f0-9]{64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Cap on the answer size: Read reads one byte past it to detect oversize, and Document
        /// refuses longer text.
        /// </summary>
        internal const int MaxAnswerBytes = 4096;
        private static readonly Regex EmailShape = new Regex(
            @"^[A-Za-z0-9_+-]+(?:\.[A-Za-z0-9_+-]+)*@(?:[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?\.)+[A-Za-z]{2,63}$",
            RegexOptions.CultureInvariant);

        internal static string Url { get { return LicenseGate.TrialStartUrl; } }

        internal static string Version
        {
            get { return typeof(TrialStart).Assembly.GetName().Version.ToString(); }
        }

        internal static string Language
        {
            // L.Cur is clamped into the index range of L.Codes: -1 picks the first entry and a
            // value past the end picks the last.
            get { return L.Codes[Math.Max(0, Math.Min(L.Codes.Length - 1, L.Cur))]; }
        }

        /// <summary>
        /// Used when a successful answer has no usable days member.
        /// </summary>
        internal const int DefaultDays = 14;

        internal static bool IsTrialKey(string key)
        {
            // Prefix check only, compared ordinally so culture rules cannot affect it; a key that
            // passes here can still fail ValidKey.
            return key != null && key.StartsWith(KeyPrefix, StringComparison.Ordinal);
        }

        internal static bool ValidKey(string key)
        {
            // Both checks must accept the key: LicenseGate.KeyProblem must return an empty string
            // and the KeyShape pattern must match. Null is refused before either runs.
            return key != null && LicenseGate.KeyProblem(key).Length == 0 && KeyShape.IsMatch(key);
        }

        internal static Result Request(string email, bool tips = false)
        {
            // Any exception that is not turned into a code below ends as BAD_ANSWER, so callers
            // always receive a Result.
            try
            {
                // Whatever the person typed must fit an e-mail shape, or it is rejected before
                // any PC identity is gathered or anything is sent.
                string emailProblem = EmailProblem(email);
                if (emailProblem.Length > 0)
                    return new Result(emailProblem);
                // Gathered HERE, at the moment the person asks for the trial.
                string deviceId;
                // Two cases give DEVICE_ID_UNAVAILABLE: an InvalidOperationException from the
                // identity source, or an identity that PlanAccess.ValidDeviceId refuses. In both,
                // nothing is sent.
                try { deviceId = LicenseDeviceIdentity.Id; }
                catch (InvalidOperationException) { return new Result("DEVICE_ID_UNAVAILABLE"); }
                if (!PlanAccess.ValidDeviceId(deviceId))
                    return new Result("DEVICE_ID_UNAVAILABLE");
                // The identity has already been checked, so Payload's own device check does not
                // throw on this path.
                return Post(Url, Payload(deviceId, Version, Language, email, tips));
            }
            catch (Exception)
            {
                return new Result("BAD_ANSWER");
            }
        }

        /// <summary>The start-trial request body: the keys {device_id, version, lang, email}, where
        /// email is the trimmed address (empty when left blank) and device_id is the FIXED HARDWARE
        /// IDENTITY. The e-mail opt-in fields are added only when asked for with a valid address.</summary>
        internal static string Payload(string deviceId, string version, string lang, string email, bool tips = false)
        {
            // Throws rather than build a body without a valid identity; Request checks first, so
            // only direct calls reach this throw.
            if (!PlanAccess.ValidDeviceId(deviceId))
                throw new ArgumentException("Invalid PC identity.");
            // The opt-in is sent only when the person ticked it and gave a well-formed address.
            string partner = tips && !string.IsNullOrWhiteSpace(email) && EmailProblem(email).Length == 0
                ? ",\"trial_email_opt_in\":true,\"trial_email_consent_version\":\"trial-series-v1\""
                : "";
            // The body is built by concatenation in a fixed key order, with every value passed
            // through Json. A null version becomes an empty string and a null lang becomes "en".
            // The email is trimmed but not checked here.
            return "{"
                + "\"device_id\":" + Json(deviceId) + ","
                + "\"version\":" + Json(version ?? "") + ","
                + "\"lang\":" + Json(lang ?? "en") + ","
                + "\"email\":" + Json((email ?? "").Trim())
                + partner
                + "}";
        }

        /// <summary>A thank-you e-mail address must FIT an e-mail shape; empty is allowed (the field
        /// is optional). Anything else longer than 254 characters or not matching the shape is
        /// refused with EMAIL_FORMAT.</summary>
        internal static string EmailProblem(string email)
        {
            // Null and whitespace-only input both become empty after trimming and are accepted,
            // since the field is optional.
            string value = (email ?? "").Trim();
            if (value.Length == 0) return "";
            // The 254-character limit applies to the trimmed value and is tested before the
            // pattern, so a 255-character address fails even if it fits the shape.
            return value.Length <= 254 && EmailShape.IsMatch(value) ? "" : "EMAIL_FORMAT";
        }

        /// <summary>Deterministic JSON string encoding: quote and backslash are escaped, and control
        /// characters, DEL, U+2028 and U+2029 are written as \uXXXX.</summary>
        internal static string Json(string value)
        {
            // The starting capacity is the input length plus the two quotes; escapes can grow the
            // builder further.
            StringBuilder builder = new StringBuilder(value.Length + 2);
            builder.Append('"');
            foreach (char c in value)
            {
                if (c == '"') builder.Append("\\\"");
                else if (c == '\\') builder.Append("\\\\");
                else if (c < 0x20 || c == 0x7f || c == 0x2028 || c == 0x2029) builder.Append('\\').Append('u').Append(((int)c).ToString("x4"));
                else builder.Append(c);
            }
            return builder.Append('"').ToString();
        }

        /// <summary>Maps a status + body pair to exactly one of the documented outcomes, or a bad
        /// answer. Bodies over the byte limit are not parsed.</summary>
        internal static Result Parse(int status, string body)
        {
            // Parsed once because both branches read it; it is null when the body is missing, too
            // long or not a JSON object.
            var document = Document(body);
            if (status == 200)
            {
                object ok;
                // A 200 counts only if the object's ok member is the boolean true. A string
                // "true", or ok set to false, gives BAD_ANSWER, and no code member is read on this
                // path.
                if (document == null || !document.TryGetValue("ok", out ok) || !(ok is bool) || !(bool)ok)
                    return new Result("BAD_ANSWER");
                object key;
                object days;
                // The key must be a string that passes ValidKey; any other type becomes null
                // through the as cast and fails.
                if (!document.TryGetValue("key", out key) || !ValidKey(key as string))
                    return new Result("BAD_ANSWER");
                int value = DefaultDays;
                CatalogueDownload.ManifestJson.Number number = document.TryGetValue("days", out days) ? days as CatalogueDownload.ManifestJson.Number : null;
                long parsed;
                // days must be a JSON number written as plain digits from 1 to 366;
                // NumberStyles.None refuses signs, decimals and exponents. Example: days 30 gives
                // 30, while days 0, 400, 7.5 or the string "30" all leave 14.
                if (number != null
                    && long.TryParse(number.Text, NumberStyles.None, CultureInfo.InvariantCulture, out parsed)
                    && parsed >= 1 && parsed <= 366)
                    value = (int)parsed;
                return new Result("OK", (string)key, value);
            }
            object raw;
            // For any status other than 200, a recognised code in the body wins over the status,
            // so a 500 whose body says LIMIT gives LIMIT. Any other code string, TRIAL_ENDED
            // included, is ignored and the status decides.
            string code = document != null && document.TryGetValue("code", out raw) ? raw as string : null;
            if (code == "TRIAL_USED" || code == "LIMIT" || code == "BAD_REQUEST" || code == "UNAVAILABLE")
                return new Result(code);
            // Status fallbacks apply when the body gives no recognised code: 409, 429 and 400 map
            // to their own codes.
            if (status == 409) return new Result("TRIAL_USED");
            if (status == 429) return new Result("LIMIT");
            if (status == 400) return new Result("BAD_REQUEST");
            // Server errors and 403, 404 and 405 all read as UNAVAILABLE. Anything else, such as
            // an unfollowed 3xx or a 401, ends as BAD_ANSWER.
            if ((status >= 500 && status <= 599) || status == 403 || status == 404 || status == 405)
                return new Result("UNAVAILABLE"); // missing or withdrawn endpoint / refused proxy / service fault
            return new Result("BAD_ANSWER");
        }

        private static Dictionary<string, object> Document(string body)
        {
            // A null or empty body, or one longer than MaxAnswerBytes characters, gives null, so
            // Parse falls back on the status.
            if (string.IsNullOrEmpty(body) || body.Length > MaxAnswerBytes) return null;
            // Malformed JSON raises FormatException and becomes null. Valid JSON that is not an
            // object, such as an array, also becomes null through the as cast.
            try { return new CatalogueDownload.ManifestJson(body).Document() as Dictionary<string, object>; }
            catch (FormatException) { return null; }
        }

        /// <summary>
        /// In milliseconds, used as both Timeout and ReadWriteTimeout in Post. It is a writable
        /// static field, so a change affects every later request.
        /// </summary>
        internal static int TimeoutMs = 15000;

        /// <summary>Where a blocked person goes when the trial cannot be used (used up /
        /// ended / limit reached): the pricing page for the current language.</summary>
        internal static string BuyUrl { get { return CustomerServiceEndpoints.PricingFor(Language); } }

        internal static bool OffersPurchase(string code)
        {
            // Only these three codes return true; every other code, null included, returns false.
            return code == "TRIAL_USED" || code == "TRIAL_ENDED" || code == "LIMIT";
        }

        private static Result Post(string url, string body)
        {
            Uri uri;
            // The URL must parse as absolute and pass CatalogueDownload.Allowed; otherwise no
            // request is made and the result is BAD_ANSWER.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !CatalogueDownload.Allowed(uri)) return new Result("BAD_ANSWER");
            // While Quiet.On is set, only loopback addresses are contacted; any other host gives
            // UNAVAILABLE without any network traffic.
            if (Quiet.On && !uri.IsLoopback) return new Result("UNAVAILABLE");
            try
            {
                // ServicePointManager.SecurityProtocol is process-wide, so this assignment also
                // limits later HttpWebRequest connections in the process to TLS 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.Accept = "application/json";
                request.Timeout = TimeoutMs;
                request.ReadWriteTimeout = TimeoutMs;
                // Redirects are not followed, so a 3xx status goes to Parse, which never treats it
                // as success.
                request.AllowAutoRedirect = false;
                // Loopback requests bypass any configured proxy.
                if (uri.IsLoopback) request.Proxy = null;
                byte[] bytes = new UTF8Encoding(false).GetBytes(body);
                // ContentLength is the UTF-8 byte count, not the string length, and must be set
                // before the request stream is opened.
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    return Parse((int)response.StatusCode, Read(response));
            }
            catch (WebException problem)
            {
                // HttpWebRequest throws WebException for error statuses such as 409 or 429. When
                // the exception carries an HTTP response, its status and body are still parsed, so
                // the service's code is honoured.
                HttpWebResponse response = problem.Response as HttpWebResponse;
                // No HTTP response means no answer arrived at all, for example a failed name
                // lookup, a refused connection or a timeout. That case, like the I/O and other
                // transport exceptions below, is reported as NETWORK; any other exception is
                // BAD_ANSWER.
                if (response == null) return new Result("NETWORK");
                using (response)
                {
                    string invalidBody;
                    // A body that cannot be read counts as absent, so Parse decides from the
                    // status alone.
                    try { invalidBody = Read(response); }
                    catch (Exception) { invalidBody = null; }
                    return Parse((int)response.StatusCode, invalidBody);
                }
            }
            catch (IOException) { return new Result("NETWORK"); }
            catch (InvalidOperationException) { return new Result("NETWORK"); }
            catch (NotSupportedException) { return new Result("NETWORK"); }
            catch (System.Security.SecurityException) { return new Result("NETWORK"); }
            catch (Exception) { return new Result("BAD_ANSWER"); }
        }

        private static string Read(HttpWebResponse response)
        {
            using (Stream stream = response.GetResponseStream())
            {
                // The buffer holds one byte more than the limit so oversize can be detected: an
                // answer of 4096 bytes returns text, while one of 4097 or more returns null
                // without reading further.
                byte[] buffer = new byte[MaxAnswerBytes + 1];
                int count = 0;
                int read;
                // Loops because a single Read can return fewer bytes than asked. It stops at the
                // end of the stream or when the buffer is full.
                while (count < buffer.Length && (read = stream.Read(buffer, count, buffer.Length - count)) > 0)
                    count += read;
                if (count > MaxAnswerBytes) return null;
                // The decoder throws on invalid UTF-8 instead of substituting characters, and that
                // exception becomes null.
                try { return new UTF8Encoding(false, true).GetString(buffer, 0, count); }
                catch (ArgumentException) { return null; }
            }
        }

        /// <summary>
        /// Immutable outcome of a trial request. Key and a nonzero Days are set only by the success
        /// path in Parse; every other Result has a null key and 0 days.
        /// </summary>
        internal sealed class Result
        {
            internal readonly string Code;
            internal readonly string Key;
            internal readonly int Days;

            internal Result(string code) : this(code, null, 0) { }

            internal Result(string code, string key, int days)
            {
                // A null code is stored as BAD_ANSWER, so Code is never null.
                Code = code ?? "BAD_ANSWER";
                Key = key;
                Days = days;
            }

            /// <summary>
            /// True only for the OK code with a key; a Result built with OK but no key does not
            /// count as started.
            /// </summary>
            internal bool Started { get { return Code == "OK" && Key != null; } }
        }

        #region Translations

        /// <summary>
        /// Lists the 17 keys for which Texts passes translations to L.A.
        /// </summary>
        internal static readonly string[] TextKeys = new string[]
        {
            "trial.heading",
            "trial.intro",
            "trial.email",
            "trial.tips",
            "trial.start",
            "trial.starting",
            "trial.haveKey",
            "trial.buy",
            "trial.used",
            "trial.ended",
            "trial.limit",
            "trial.unavailable",
            "trial.badRequest",
            "trial.badAnswer",
            "trial.emailFormat",
            "trial.notConfirmed",
            "lic.network"
        };

        /// <summary>
        /// The nine failure codes that FailureText has a case for; OK is not one of them.
        /// </summary>
        internal static readonly string[] Codes = new string[]
        {
            "TRIAL_USED", "TRIAL_ENDED", "LIMIT", "UNAVAILABLE", "BAD_REQUEST", "BAD_ANSWER", "EMAIL_FORMAT",
            "TRIAL_UNCONFIRMED", "NETWORK"
        };

        /// <summary>
        /// Set before the L.A calls, so every later call to Texts returns at once and each key's
        /// texts are passed only once.
        /// </summary>
        private static bool textsAdded;

        internal static void Texts()
        {
            if (textsAdded) return;
            textsAdded = true;

            // Each call passes a key followed by five texts, in the order English, French,
            // Spanish, German, Chinese.
            L.A("trial.heading",
                "Try Tellelio & Nordara Software free for 14 days",
                "Essayez Tellelio & Nordara Software gratuitement 14 jours",
                "Pruebe Tellelio & Nordara Software gratis durante 14 días",
                "Tellelio & Nordara Software 14 Tage kostenlos testen",
                "免费试用 Tellelio & Nordara Software 14 天");

            L.A("trial.intro",
                "No card and no key to type: the trial starts on this PC when you click the button. Internet access is needed.",
                "Sans carte bancaire ni clé à saisir : l'essai démarre sur ce PC dès que vous cliquez sur le bouton. Une connexion Internet est nécessaire.",
                "Sin tarjeta y sin clave que escribir: la prueba empieza en este PC al hacer clic en el botón. Se necesita conexión a Internet.",
                "Ohne Karte und ohne Schlüssel: Der Test startet auf diesem PC, sobald Sie auf die Schaltfläche klicken. Eine Internetverbindung ist nötig.",
                "无需银行卡，也无需输入密钥：点击按钮即在本电脑上开始试用。需要联网。");

            L.A("trial.email",
                "Your e-mail (optional, so we can help you):",
                "Votre e-mail (facultatif, pour que nous puissions vous aider) :",
                "Su correo electrónico (opcional, para poder ayudarle):",
                "Ihre E-Mail (optional, damit wir Ihnen helfen können):",
                "您的电子邮箱（选填，便于我们为您提供帮助）：");

            L.A("trial.tips",
                "Email me four trial tips: a welcome video, help with my parts list, a check-in and an expiry reminder. I can unsubscribe anytime.",
                "Recevoir quatre e-mails pendant l’essai : vidéo de bienvenue, aide pour ma liste de pièces, point d’étape et rappel de fin. Désinscription à tout moment.",
                "Quiero cuatro correos de prueba: vídeo de bienvenida, ayuda con mi lista de piezas, seguimiento y aviso de fin. Puedo darme de baja cuando quiera.",
                "Vier E-Mails zum Test erhalten: Begrüßungsvideo, Hilfe zur Teileliste, Rückfrage und Erinnerung vor Testende. Abmeldung jederzeit möglich.",
                "给我发送四封试用邮件：欢迎视频、零件清单帮助、使用情况询问和到期提醒。可随时退订。");

            L.A("trial.start",
                "Start 14-day free trial",
                "Démarrer l'essai gratuit de 14 jours",
                "Iniciar prueba gratuita de 14 días",
                "Kostenlosen 14-Tage-Test starten",
                "开始 14 天免费试用");

            L.A("trial.starting",
                "Starting your free trial...",
                "Démarrage de votre essai gratuit...",
                "Iniciando su prueba gratuita...",
                "Ihr kostenloser Test wird gestartet...",
                "正在开始免费试用……");

            L.A("trial.haveKey",
                "I have a license key",
                "J'ai une clé de licence",
                "Tengo una clave de licencia",
                "Ich habe einen Lizenzschlüssel",
                "我已有许可证密钥");

            L.A("trial.buy",
                "Buy a license",
                "Acheter une licence",
                "Comprar una licencia",
                "Lizenz kaufen",
                "购买许可证");

            // From here on the texts belong to failure codes, and FailureText chooses among them.
            L.A("trial.used",
                "This PC has already had its free trial (one free trial per PC). To keep using Tellelio & Nordara Software, buy a license, then paste your license key in the box above.",
                "Ce PC a déjà eu son essai gratuit (un essai gratuit par PC). Pour continuer à utiliser Tellelio & Nordara Software, achetez une licence puis collez votre clé dans la case ci-dessus.",
                "Este PC ya tuvo su prueba gratuita (una prueba gratuita por PC). Para seguir usando Tellelio & Nordara Software, compre una licencia y pegue su clave en el cuadro de arriba.",
                "Dieser PC hatte bereits seinen kostenlosen Test (ein Test pro PC). Um Tellelio & Nordara Software weiter zu nutzen, kaufen Sie eine Lizenz und fügen Sie den Schlüssel oben in das Feld ein.",
                "此电脑已使用过免费试用（每台电脑仅限一次）。如需继续使用 Tellelio & Nordara Software，请购买许可证，然后将许可证密钥粘贴到上方的输入框中。");

            L.A("trial.ended",
                "Your free trial has ended. To keep using Tellelio & Nordara Software, buy a license, then paste your license key in the box above. Your saved business data is preserved.",
                "Votre essai gratuit est terminé. Pour continuer à utiliser Tellelio & Nordara Software, achetez une licence puis collez votre clé dans la case ci-dessus. Vos données enregistrées sont conservées.",
                "Su prueba gratuita ha terminado. Para seguir usando Tellelio & Nordara Software, compre una licencia y pegue su clave en el cuadro de arriba. Sus datos guardados se conservan.",
                "Ihr kostenloser Test ist beendet. Um Tellelio & Nordara Software weiter zu nutzen, kaufen Sie eine Lizenz und fügen Sie den Schlüssel oben in das Feld ein. Gespeicherte Daten bleiben erhalten.",
                "您的免费试用已结束。如需继续使用 Tellelio & Nordara Software，请购买许可证，然后将许可证密钥粘贴到上方的输入框中。已保存的业务数据会保留。");

            L.A("trial.limit",
                "The free trial cannot start right now: today's limit of new trials has been reached. Try again tomorrow, or buy a license.",
                "L'essai gratuit ne peut pas démarrer pour le moment : la limite d'essais du jour est atteinte. Réessayez demain ou achetez une licence.",
                "La prueba gratuita no puede iniciarse ahora: se alcanzó el límite de pruebas de hoy. Inténtelo mañana o compre una licencia.",
                "Der kostenlose Test kann gerade nicht starten: Das heutige Limit für neue Tests ist erreicht. Versuchen Sie es morgen erneut oder kaufen Sie eine Lizenz.",
                "暂时无法开始免费试用：今日新试用名额已满。请明天再试，或购买许可证。");

            L.A("trial.unavailable",
                "The free trial service is busy or unavailable right now. Try again in a few minutes.",
                "Le service d'essai gratuit est occupé ou indisponible pour le moment. Réessayez dans quelques minutes.",
                "El servicio de prueba gratuita está ocupado o no disponible en este momento. Inténtelo de nuevo en unos minutos.",
                "Der Dienst für kostenlose Tests ist gerade ausgelastet oder nicht verfügbar. Versuchen Sie es in einigen Minuten erneut.",
                "免费试用服务繁忙或暂时不可用。请几分钟后再试。");

            L.A("trial.badRequest",
                "The trial request was not accepted. Try again. If it happens again, download the latest version from brivador.com, or contact us.",
                "La demande d'essai n'a pas été acceptée. Réessayez. Si cela se reproduit, téléchargez la dernière version sur brivador.com ou contactez-nous.",
                "La solicitud de prueba no fue aceptada. Vuelva a intentarlo. Si vuelve a ocurrir, descargue la última versión en brivador.com o contáctenos.",
                "Die Testanfrage wurde nicht angenommen. Versuchen Sie es erneut. Falls es wieder passiert, laden Sie die neueste Version von brivador.com herunter oder kontaktieren Sie uns.",
                "试用请求未被接受。请重试。如果仍出现此问题，请从 brivador.com 下载最新版本，或联系我们。");

            L.A("trial.badAnswer",
                "The trial service sent an unexpected answer. Try again later, or contact us.",
                "Le service d'essai a envoyé une réponse inattendue. Réessayez plus tard ou contactez-nous.",
                "El servicio de prueba envió una respuesta inesperada. Inténtelo más tarde o contáctenos.",
                "Der Testdienst hat eine unerwartete Antwort gesendet. Versuchen Sie es später erneut oder kontaktieren Sie uns.",
                "试用服务返回了意外的响应。请稍后再试或联系我们。");

            L.A("trial.emailFormat",
                "This e-mail address does not look complete. Correct it, or leave the box empty: the e-mail is optional.",
                "Cette adresse e-mail semble incomplète. Corrigez-la ou laissez la case vide : l'e-mail est facultatif.",
                "Este correo electrónico parece incompleto. Corríjalo o deje el cuadro vacío: el correo es opcional.",
                "Diese E-Mail-Adresse scheint unvollständig. Korrigieren Sie sie oder lassen Sie das Feld leer: Die E-Mail ist optional.",
                "此电子邮箱地址似乎不完整。请更正，或将此栏留空：邮箱为选填项。");

            // Chosen by FailureText for TRIAL_UNCONFIRMED, a code that Parse in this class does
            // not return.
            L.A("trial.notConfirmed",
                "Your free trial key is saved on this PC, but brivador.com did not confirm it yet. Check your internet connection, then click Verify license.",
                "Votre clé d'essai gratuit est enregistrée sur ce PC, mais brivador.com ne l'a pas encore confirmée. Vérifiez votre connexion Internet puis cliquez sur Vérifier la licence.",
                "Su clave de prueba gratuita está guardada en este PC, pero brivador.com aún no la ha confirmado. Compruebe su conexión a Internet y haga clic en Verificar licencia.",
                "Ihr Testschlüssel ist auf diesem PC gespeichert, aber brivador.com hat ihn noch nicht bestätigt. Prüfen Sie Ihre Internetverbindung und klicken Sie auf Lizenz prüfen.",
                "免费试用密钥已保存在此电脑上，但 brivador.com 尚未确认。请检查网络连接，然后点击“验证许可证”。");

            // Chosen for the NETWORK code from Post; its key has the lic prefix rather than trial.
            L.A("lic.network",
                "No connection to brivador.com, or it did not answer in time. Check your internet connection, then try again. Your saved business data is preserved.",
                "Pas de connexion à brivador.com, ou pas de réponse à temps. Vérifiez votre connexion Internet puis réessayez. Vos données enregistrées sont conservées.",
                "No hay conexión con brivador.com o no respondió a tiempo. Compruebe su conexión a Internet y vuelva a intentarlo. Sus datos guardados se conservan.",
                "Keine Verbindung zu brivador.com, oder keine Antwort in der Zeit. Prüfen Sie Ihre Internetverbindung und versuchen Sie es erneut. Gespeicherte Daten bleiben erhalten.",
                "无法连接 brivador.com，或未及时响应。请检查网络连接后重试。已保存的业务数据会保留。");
        }

        internal static string FailureText(string code)
        {
            // Makes sure the texts have been passed to L.A before L.T is called, whatever the
            // order in which callers arrive.
            Texts();
            // Null is treated as an empty string. Like OK or any unknown code, it falls to the
            // default and returns null, so callers must handle a missing text.
            switch (code ?? "")
            {
                case "TRIAL_USED": return L.T("trial.used");
                case "TRIAL_ENDED": return L.T("trial.ended");
                case "LIMIT": return L.T("trial.limit");
                case "UNAVAILABLE": return L.T("trial.unavailable");
                case "BAD_REQUEST": return L.T("trial.badRequest");
                case "BAD_ANSWER": return L.T("trial.badAnswer");
                case "EMAIL_FORMAT": return L.T("trial.emailFormat");
                case "TRIAL_UNCONFIRMED": return L.T("trial.notConfirmed");
                case "NETWORK": return L.T("lic.network");
                default: return null;
            }
        }

        #endregion
    }
}
