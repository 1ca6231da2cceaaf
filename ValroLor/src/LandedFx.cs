/*
 * Fetches the latest exchange rates for a base currency and turns the JSON answer into an FxQuote.
 * It also defines a user-editable tax schedule that is stored as XML on a shipment.
 * LandedFx.Latest tries three rate URLs in turn, passing each answer to Parse and, when that
 * yields nothing, to ErrorType to tell a currency rejection from other service errors; Classify
 * sorts network failures. EndpointBase is static state shared by every call, so setting it
 * redirects all three requests. UserTaxSchedule round-trips through ToXml and Read, and Applied
 * reads a shipment's stored copy, runs Validate and accepts it only when it matches that shipment;
 * TaxScheduleText supplies the localized messages those checks throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace ValroLor
{
    public static class LandedFx
    {
        /// <summary>
        /// Hex text that BuiltInKey turns into the default key, one byte per pair of digits; an odd
        /// trailing digit would be ignored because the loop runs Length / 2 times.
        /// </summary>
        private const string Enc = "f0666200581284d0dba4d3ba9fb2a670c8a61ab37a0ec28083b76eb7018adc3bf29279f8d00fbb09c4c92e6771becbc874a591212745e32f";
        /// <summary>
        /// Each byte i is XORed with (90 + 7·i) &amp; 0xFF, so the mask runs 90, 97, 104, … and
        /// wraps modulo 256 (i = 24 gives 258 &amp; 0xFF = 2); each result becomes one character of
        /// the key.
        /// </summary>
        private static string BuiltInKey()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < Enc.Length / 2; i++)
                sb.Append((char)(Convert.ToByte(Enc.Substring(i * 2, 2), 16) ^ ((90 + i * 7) & 0xFF)));
            return sb.ToString();
        }
        /// <summary>
        /// A non-blank settings value wins and is trimmed; null, empty or whitespace falls back to
        /// the built-in key, so the first service is always sent some key.
        /// </summary>
        public static string Key(string settingsKey)
        {
            return String.IsNullOrWhiteSpace(settingsKey) ? BuiltInKey() : settingsKey.Trim();
        }

        /// <summary>
        /// Null by default; when set, it holds an absolute address with no trailing slash, query or
        /// fragment, so Latest can append paths to it directly.
        /// </summary>
        static string endpointBase;
        /// Redirects the three services at one base address (null: their own hosts); only https, or
        /// http on this computer, is accepted.
        internal static string EndpointBase
        {
            get { return endpointBase; }
            set
            {
                // Null resets to the services' own hosts and skips validation.
                if (value == null) { endpointBase = null; return; }
                Uri target;
                // Rejects unparseable addresses, anything CatalogueDownload.Allowed refuses, and
                // any query or fragment, because the paths Latest appends would land inside them.
                if (!Uri.TryCreate(value, UriKind.Absolute, out target) || !CatalogueDownload.Allowed(target)
                    || target.Query.Length > 0 || target.Fragment.Length > 0)
                    throw new ArgumentException("The exchange-rate endpoint must be https, or http on this computer (127.0.0.1 / localhost).");
                endpointBase = value.TrimEnd('/');
            }
        }

        /// <summary>
        /// Returns the first quote that any service answers with. Otherwise it throws FxException:
        /// Offline when there is no network or DNS fails on the first host, Currency as soon as a
        /// service reports unsupported-code, and otherwise the last failure it recorded.
        /// </summary>
        public static FxQuote Latest(string settingsKey, string baseCur)
        {
            // Checked before any request, so a machine without an active interface fails fast as
            // Offline.
            if (!NetworkInterface.GetIsNetworkAvailable()) throw new FxException(FxFail.Offline, "no network");
            // Adds TLS 1.2 to the process-wide protocol set; on a runtime that refuses the value,
            // the setting stays as it was.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch (NotSupportedException) { }
            // Escaped so that a code containing reserved URL characters cannot change the path.
            string b = Uri.EscapeDataString(baseCur);
            // Each entry pairs a URL with the Source label stored in the quote. Only the first URL
            // carries the key, and the third repeats the second over plain http. With EndpointBase
            // set, all three share that base and differ only in path, so the last two become
            // identical.
            var urls = new[]
            {
                new[] { (endpointBase ?? "https://v6.exchangerate-api.com") + "/v6/" + Uri.EscapeDataString(Key(settingsKey)) + "/latest/" + b, "exchangerate-api.com" },
                new[] { (endpointBase ?? "https://open.er-api.com") + "/v6/latest/" + b,                                "open.er-api.com" },
                new[] { (endpointBase ?? "http://open.er-api.com") + "/v6/latest/" + b,                                 "open.er-api.com (http)" },
            };
            // last holds the error to throw if no attempt succeeds; service records that some
            // service actually answered, which stops later connection failures from overwriting
            // that answer.
            FxException last = null;
            bool service = false;
            // Retries move to the next URL with continue; a successful parse returns at once.
            for (int i = 0; i < urls.Length; i++)
            {
                string body;
                // GetResponse throws WebException for non-success HTTP statuses as well as for
                // transport failures, so both kinds arrive in this catch.
                try { body = Download(urls[i][0]); }
                catch (WebException ex)
                {
                    // An empty string means no readable response was attached, which is treated as
                    // a transport-level failure.
                    string respBody = ReadBody(ex);
                    if (respBody != "") // WebException carrying an HTTP body
                    {
                        service = true;
                        // A service error is reported by its error-type text when present, and
                        // otherwise by the WebException status.
                        string et = ErrorType(respBody);
                        // Every service would reject an unsupported currency code, so the search
                        // stops here instead of trying the remaining URLs.
                        if (et == "unsupported-code") throw new FxException(FxFail.Currency, baseCur);
                        last = new FxException(FxFail.Service, et != "" ? et : ex.Status.ToString());
                        continue;
                    }
                    // Connection-type failures go on to the next URL. Example: the first URL
                    // returns a 403 with a body (service = true) and the second times out; last
                    // stays the Service error.
                    if (Classify(ex.Status) == FxFail.Offline)
                    {
                        // A DNS failure on the very first host is taken as no internet and ends
                        // the search at once; on later hosts it only moves to the next URL.
                        if (i == 0 && ex.Status == WebExceptionStatus.NameResolutionFailure)
                            throw new FxException(FxFail.Offline, ex.Status.ToString());
                        if (last == null || !service) last = new FxException(FxFail.Offline, ex.Status.ToString());
                        continue;
                    }
                    // TLS / прокси / SecureChannelFailure — сервис-сторона, не интернет.
                    last = new FxException(FxFail.Service, ex.Status.ToString());
                    // TLS, proxy and protocol failures count as Service errors but leave service
                    // false, so a later Offline failure replaces them.
                    continue;
                }
                // Parse returns null when the answer lacks result success, a rates object or any
                // positive rate.
                FxQuote q = Parse(body, urls[i][1]);
                if (q != null) return q;
                service = true;
                // With no error-type present, the failure is labelled "unexpected answer".
                string t = ErrorType(body);           // 200 с внутренней ошибкой (ключ/квота/код).
                // Same early stop as for error responses, but for an HTTP 200 answer that reports
                // unsupported-code inside its JSON.
                if (t == "unsupported-code") throw new FxException(FxFail.Currency, baseCur);
                last = new FxException(FxFail.Service, t != "" ? t : "unexpected answer");
            }
            // Reached only after all attempts have failed without an early throw.
            throw last ?? new FxException(FxFail.Service, "no answer");
        }
        /// <summary>
        /// Performs one GET with 20-second connect and read timeouts and returns the whole body
        /// decoded as UTF-8; the response and its stream are disposed before returning.
        /// </summary>
        private static string Download(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 20000; req.ReadWriteTimeout = 20000;
            req.UserAgent = "BrivaDor-LandedCost/1.0";
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var stream = resp.GetResponseStream())
            using (var rd = new StreamReader(stream, Encoding.UTF8))
                return rd.ReadToEnd();
        }
        /// <summary>
        /// Returns the body attached to an HTTP error response. It returns "" when there is none or
        /// when reading it fails, and Latest uses that "" as its signal for a transport failure.
        /// </summary>
        private static string ReadBody(WebException ex)
        {
            try
            {
                if (ex.Response == null) return "";
                using (var stream = ex.Response.GetResponseStream())
                using (var rd = new StreamReader(stream, Encoding.UTF8)) return rd.ReadToEnd();
            }
            catch (Exception) { return ""; }
        }
        /// <summary>
        /// Maps statuses where the request likely never reached a service (DNS, connect, send or
        /// receive, timeout, cancel, closed or pending connection) to Offline. Every other status,
        /// including TLS and protocol errors, maps to Service.
        /// </summary>
        public static FxFail Classify(WebExceptionStatus s)
        {
            switch (s)
            {
                case WebExceptionStatus.NameResolutionFailure: case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.ReceiveFailure: case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.RequestCanceled: case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure: case WebExceptionStatus.Pending:
                case WebExceptionStatus.Timeout: case WebExceptionStatus.ProxyNameResolutionFailure:
                    return FxFail.Offline;
                default: return FxFail.Service;   // TLS/прокси/протокольные — сервис не обработал запрос.
            }
        }

        /// <summary>
        /// Pulls out the string value of the first "error-type" key with a regex rather than a JSON
        /// parser; null input and a missing key both give "". Example:
        /// {"result":"error","error-type":"invalid-key"} yields invalid-key.
        /// </summary>
        public static string ErrorType(string json)
        {
            Match m = Regex.Match(json ?? "", "\"error-type\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// A regex-based reader for the services' success answers: it returns null unless "result"
        /// is "success" and at least one positive rate is found.
        /// </summary>
        public static FxQuote Parse(string json, string source)
        {
            if (json == null || !Regex.IsMatch(json, "\"result\"\\s*:\\s*\"success\"")) return null;
            var q = new FxQuote { Source = source };
            // The update time is parsed with the invariant culture and adjusted to UTC; when it is
            // missing or unparseable, today's local date is used instead.
            Match d = Regex.Match(json, "\"time_last_update_utc\"\\s*:\\s*\"([^\"]*)\"");
            DateTime dt;
            q.Date = d.Success && DateTime.TryParse(d.Groups[1].Value, CultureInfo.InvariantCulture,
                         DateTimeStyles.AdjustToUniversal, out dt)
                     ? dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                     : DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Prefers "conversion_rates" and falls back to "rates"; if neither is present, the
            // answer is unusable.
            int at = json.IndexOf("\"conversion_rates\"", StringComparison.Ordinal);
            if (at < 0) at = json.IndexOf("\"rates\"", StringComparison.Ordinal);
            if (at < 0) return null;
            // The rates object is cut at the first closing brace after its key, which relies on it
            // holding only flat code-number pairs; with no brace, the rest of the text is scanned.
            int end = json.IndexOf('}', at);
            string obj = end > at ? json.Substring(at, end - at) : json.Substring(at);
            // Only keys of three uppercase letters with numeric values count. Example: "EUR": 0.92
            // stores EUR = 0.92, while "XYZ": 0 fails the positive check and is skipped; a
            // repeated code keeps its last value.
            foreach (Match m in Regex.Matches(obj, "\"([A-Z]{3})\"\\s*:\\s*([0-9.eE+-]+)"))
            {
                decimal v; string code = m.Groups[1].Value;
                if (decimal.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0)
                    q.Rates[code] = v;
            }
            return q.Rates.Count > 0 ? q : null;
        }
    }

    /// <summary>
    /// A named, XML-serializable tax schedule. Rules holds the country, currency and calculation
    /// steps, and Revision must be above zero before Applied will use a stored copy.
    /// </summary>
    public class UserTaxSchedule
    {
        public int Revision;
        /// <summary>
        /// 32 lowercase hex digits, the exact form that Validate demands.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string Name = "";
        public TaxProfile Rules = new TaxProfile();
        /// <summary>
        /// List text: the name followed by a localized marker for confirmed or awaiting
        /// confirmation.
        /// </summary>
        public override string ToString() { return Name + "  ·  " + TaxScheduleText.T(Rules.Confirmed ? "checked" : "unchecked"); }
        /// <summary>
        /// A single serializer shared by ToXml and Read, so the XML mapping is built once per
        /// process.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(UserTaxSchedule));
        /// <summary>
        /// Writes indented XML without a declaration and with "\n" line breaks, so the stored text
        /// does not depend on the platform's newline.
        /// </summary>
        public string ToXml()
        {
            using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                using (XmlWriter xw = XmlWriter.Create(writer, new XmlWriterSettings
                    { OmitXmlDeclaration = true, Indent = true, NewLineChars = "\n" }))
                    Serializer.Serialize(xw, this);
                // Read only after the XmlWriter is disposed, because disposing it flushes the
                // remaining output into the StringWriter.
                return writer.ToString();
            }
        }
        /// <summary>
        /// Parses with DTDs prohibited, no resolver and input capped at 1,048,576 characters;
        /// malformed XML surfaces as InvalidOperationException from the serializer. No rule checks
        /// happen here, so callers run Validate themselves.
        /// </summary>
        public static UserTaxSchedule Read(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            using (XmlReader xr = XmlReader.Create(reader, new XmlReaderSettings
                { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1024 * 1024 }))
                return (UserTaxSchedule)Serializer.Deserialize(xr);
        }
        /// <summary>
        /// Returns the shipment's stored schedule only if it parses, passes Validate, has a
        /// Revision above zero, is confirmed, and matches both the customs country from LandedRoute
        /// and the shipment's customs currency; every other case gives null.
        /// </summary>
        public static UserTaxSchedule Applied(Shipment shipment)
        {
            if (shipment == null || String.IsNullOrEmpty(shipment.AppliedTaxScheduleXml)) return null;
            // Deserialization errors and Validate failures are both InvalidOperationException, so
            // the single catch turns either one into null.
            try {
                UserTaxSchedule s = Read(shipment.AppliedTaxScheduleXml); s.Validate();
                return s.Revision > 0 && s.Rules.Confirmed &&
                    s.Rules.Country == LandedRoute.CustomsCountry(shipment) &&
                    s.Rules.Currency == shipment.CustomsCurrency ? s : null;
            } catch (InvalidOperationException) { return null; }
        }
        /// <summary>
        /// Throws InvalidOperationException with a localized message for the first broken rule, and
        /// returns normally when the schedule is acceptable.
        /// </summary>
        internal void Validate()
        {
            // Identity rules: Id of 32 hex digits, non-negative Revision, Rules present, two
            // uppercase letters for country and three for currency, and a non-blank name of at
            // most 96 characters with no control characters.
            if (!Regex.IsMatch(Id ?? "", "^[a-f0-9]{32}$") || Revision < 0 || Rules == null ||
                !Regex.IsMatch(Rules.Country ?? "", "^[A-Z]{2}$") ||
                !Regex.IsMatch(Rules.Currency ?? "", "^[A-Z]{3}$") ||
                String.IsNullOrWhiteSpace(Name) || Name.Length > 96 ||
                Name.Any(Char.IsControl))
                throw new InvalidOperationException(TaxScheduleText.T("identity"));
            if (Rules.Steps == null || Rules.Steps.Count < 1 || Rules.Steps.Count > 100)
                throw new InvalidOperationException(TaxScheduleText.T("steps"));
            // Codes a base may use so far; CV is seeded as the customs value, which also reserves
            // it as a step code.
            HashSet<string> earlier = new HashSet<string>(StringComparer.Ordinal) { "CV" };
            // Records the duty and vat kinds already used, so each can appear at most once; rate
            // steps are not counted.
            HashSet<string> categories = new HashSet<string>();
            foreach (TaxStep s in Rules.Steps)
            {
                // A code starts with an uppercase letter, has at most 16 characters from A-Z, 0-9
                // or _, and must not repeat CV or an earlier code; the label must be non-blank,
                // free of control characters and at most 96 characters.
                if (s == null || !Regex.IsMatch(s.Code ?? "", "^[A-Z][A-Z0-9_]{0,15}$") ||
                    earlier.Contains(s.Code) || String.IsNullOrWhiteSpace(s.Label) ||
                    s.Label.Any(Char.IsControl) || s.Label.Length > 96)
                    throw new InvalidOperationException(TaxScheduleText.T("invalidCode"));
                // A base names CV or earlier codes, each once. Example: DUTY with base [CV], then
                // VAT with [CV, DUTY], passes; VAT with [VAT] fails because a code joins earlier
                // only after its own checks.
                if (s.Base == null || s.Base.Length == 0 || Array.Exists(s.Base, b => !earlier.Contains(b)) ||
                    new HashSet<string>(s.Base).Count != s.Base.Length)
                    throw new InvalidOperationException(s.Code + " — " + TaxScheduleText.T("invalidBase"));
                // Kind must be rate, duty or vat; the rate must not be negative and must be
                // exactly 0 for duty. A step cannot set both recovery flags, and Condition and
                // PerFileMin must stay unset.
                if (!new[] { "rate", "duty", "vat" }.Contains(s.Kind) ||
                    (s.Kind != "rate" && !categories.Add(s.Kind)) || s.Rate < 0 ||
                    (s.Kind == "duty" && s.Rate != 0) || (s.Recoverable && s.RecoverableIfVatRegistered) ||
                    !String.IsNullOrEmpty(s.Condition) || s.PerFileMin != 0)
                    throw new InvalidOperationException(s.Code + " — " + TaxScheduleText.T("invalidTerms"));
                // Added only after every check passes, so later steps, never this one or earlier
                // ones, can reference it.
                earlier.Add(s.Code);
            }
            // Checked after the loop, so step errors are reported before this one.
            if (Rules.StdVat != 0) throw new InvalidOperationException(TaxScheduleText.T("invalidTerms"));
        }
    }
    internal static class TaxScheduleText
    {
        /// <summary>
        /// Looks up the key's texts and lets AdditionalUiLanguages.Select choose one for L.Cur; an
        /// unknown key throws KeyNotFoundException from the dictionary indexer.
        /// </summary>
        public static string T(string key)
        {
            return AdditionalUiLanguages.Select(Text[key], L.Cur);
        }
        /// <summary>
        /// Each key maps to five texts in the same order: English, French, Spanish, German, then
        /// Chinese.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string[]> Text = new System.Collections.Generic.Dictionary<string, string[]> {
            { "range", new[] { "The profile calculation exceeds the supported amount. Check rates, bases and shipment amounts.", "Le calcul dépasse le montant pris en charge. Vérifiez taux, bases et montants de l’envoi.", "El cálculo supera el importe admitido. Revise tipos, bases e importes del envío.", "Der berechnete Betrag ist zu groß. Sätze, Grundlagen und Sendungsbeträge prüfen.", "计算结果超出金额范围。请核对税率、计税基础和货运金额。" } },
            { "title", new[] { "Tax profiles", "Profils de taxes", "Perfiles de impuestos", "Abgabenprofile", "税费方案" } },
            { "custom", new[] { "User-defined profile", "Profil personnalisé", "Perfil personalizado", "Benutzerdefiniertes Profil", "自定义方案" } },
            { "checked", new[] { "Confirmed by user", "Confirmé par l’utilisateur", "Confirmado por el usuario", "Vom Benutzer bestätigt", "由用户确认" } },
            { "unchecked", new[] { "Awaiting confirmation", "À confirmer", "Pendiente de confirmación", "Bestätigung ausstehend", "待确认" } },
            { "new", new[] { "New profile", "Nouveau profil", "Nuevo perfil", "Neues Profil", "新建方案" } },
            { "name", new[] { "Profile name", "Nom du profil", "Nombre del perfil", "Profilname", "方案名称" } },
            { "help", new[] { "Enter the steps in calculation order. CV is customs value. A base can include CV and earlier step codes, separated by +. A line-duty step uses the duty entered for each product. A VAT step uses its rate unless the product has a VAT override.", "Saisissez les étapes dans l’ordre du calcul. CV désigne la valeur en douane. Séparez CV et les codes des étapes précédentes par +. Le droit par ligne reprend celui de chaque produit. Le taux de TVA du produit, s’il est renseigné, remplace celui de l’étape.", "Introduzca los pasos en orden de cálculo. CV es el valor en aduana. La base admite CV y códigos anteriores separados por +. El arancel por línea utiliza el del producto. El IVA del producto, si se especifica, sustituye el del paso.", "Die Schritte in Berechnungsreihenfolge eingeben. CV steht für Zollwert. CV und frühere Schrittcodes mit + verbinden. Beim Warenzoll gilt der Zoll je Position. Ein positionsbezogener Umsatzsteuersatz hat Vorrang vor dem Satz des Schritts.", "按计算顺序输入步骤。CV 表示完税价格。计税基础可包含 CV 及先前步骤代码，用 + 分隔。逐项关税使用各商品的税率。商品设置了增值税率时优先使用该税率。" } },
            { "code", new[] { "Code", "Code", "Código", "Code", "代码" } },
            { "label", new[] { "Tax or duty name", "Nom de la taxe ou du droit", "Nombre del impuesto o arancel", "Steuer- oder Zollbezeichnung", "税费名称" } },
            { "kind", new[] { "Calculation", "Calcul", "Cálculo", "Berechnung", "计算方式" } },
            { "rate", new[] { "Rate %", "Taux %", "Tipo %", "Satz %", "税率 %" } },
            { "base", new[] { "Base", "Base", "Base", "Grundlage", "计税基础" } },
            { "recovery", new[] { "Recovery", "Récupération", "Recuperación", "Erstattung", "抵扣方式" } },
            { "fixed", new[] { "Fixed percentage", "Pourcentage fixe", "Porcentaje fijo", "Fester Prozentsatz", "固定百分比" } },
            { "line", new[] { "Duty per product", "Droit par produit", "Arancel por producto", "Zoll je Ware", "逐项关税" } },
            { "vat", new[] { "VAT", "TVA", "IVA", "Umsatzsteuer", "增值税" } },
            { "none", new[] { "None", "Aucune", "Ninguna", "Keine", "不可抵扣" } },
            { "full", new[] { "Fully recoverable", "Intégrale", "Total", "Voll erstattungsfähig", "全额抵扣" } },
            { "conditional", new[] { "Shipment recovery setting", "Selon la récupération de l’envoi", "Según recuperación del envío", "Erstattung laut Sendung", "按货运抵扣设置" } },
            { "add", new[] { "Add step", "Ajouter une étape", "Añadir paso", "Schritt hinzufügen", "添加步骤" } },
            { "remove", new[] { "Remove step", "Retirer l’étape", "Quitar paso", "Schritt entfernen", "删除步骤" } },
            { "confirm", new[] { "I have checked these rates, calculation bases and recovery rules.", "J’ai vérifié ces taux, les bases de calcul et les règles de récupération.", "He comprobado estos tipos, bases de cálculo y reglas de recuperación.", "Ich habe die Sätze, Bemessungsgrundlagen und Erstattungsregeln geprüft.", "我已核对税率、计税基础和抵扣规则。" } },
            { "save", new[] { "Save profile", "Enregistrer le profil", "Guardar perfil", "Profil speichern", "保存方案" } },
            { "apply", new[] { "Save and apply to shipment", "Enregistrer et appliquer à l’envoi", "Guardar y aplicar al envío", "Speichern und auf Sendung anwenden", "保存并应用于货运" } },
            { "builtin", new[] { "Use built-in profile", "Utiliser le profil intégré", "Usar perfil integrado", "Integriertes Profil verwenden", "使用内置方案" } },
            { "saved", new[] { "Profile saved", "Profil enregistré", "Perfil guardado", "Profil gespeichert", "方案已保存" } },
            { "discard", new[] { "Discard unsaved profile changes?", "Abandonner les modifications du profil ?", "¿Descartar los cambios sin guardar?", "Ungespeicherte Profiländerungen verwerfen?", "放弃未保存的方案更改？" } },
            { "identity", new[] { "Enter a profile name, country and customs currency.", "Saisissez un nom de profil, un pays et une devise douanière.", "Escriba un nombre de perfil, país y moneda de aduana.", "Profilname, Land und Zollwährung eingeben.", "请输入方案名称、国家和海关币种。" } },
            { "steps", new[] { "Enter between 1 and 100 tax steps.", "Saisissez de 1 à 100 étapes de taxes.", "Introduzca entre 1 y 100 pasos de impuestos.", "1 bis 100 Abgabenschritte eingeben.", "请输入 1 至 100 个税费步骤。" } },
            { "invalidCode", new[] { "Each step needs a name and a unique code of up to 16 uppercase letters, digits or underscores, starting with a letter. CV is reserved.", "Chaque étape exige un nom et un code unique de 16 caractères maximum, commençant par une lettre et composé de lettres majuscules, chiffres ou tirets bas. CV est réservé.", "Cada paso necesita un nombre y un código único de hasta 16 letras mayúsculas, dígitos o guiones bajos, con una letra inicial. CV está reservado.", "Jeder Schritt braucht einen Namen und einen eindeutigen Code mit höchstens 16 Großbuchstaben, Ziffern oder Unterstrichen, beginnend mit einem Buchstaben. CV ist reserviert.", "每个步骤须有名称和唯一代码。代码以字母开头，最长 16 位，可含大写字母、数字和下划线。CV 为保留代码。" } },
            { "invalidBase", new[] { "Use CV or earlier step codes once each in the base.", "Utilisez CV ou les codes précédents une seule fois dans la base.", "Use CV o códigos de pasos anteriores una sola vez en la base.", "CV oder frühere Schrittcodes jeweils nur einmal in der Grundlage verwenden.", "计税基础可包含 CV 或前面步骤的代码，不可重复。" } },
            { "invalidTerms", new[] { "Enter a nonnegative rate and a recovery choice. Use at most one VAT step and one duty-per-product step. Leave the rate blank for duty per product.", "Saisissez un taux positif ou nul et un mode de récupération. Une seule étape de TVA et de droit par produit est autorisée. Laissez le taux vide pour le droit par produit.", "Indique un tipo no negativo y una opción de recuperación. Solo se admite un paso de IVA y uno de arancel por producto. Deje el tipo en blanco para el arancel por producto.", "Einen nichtnegativen Satz und eine Erstattungsart eingeben. Maximal je einen Umsatzsteuer- und Warenzollschritt verwenden. Den Satz beim Warenzoll leer lassen.", "请输入非负税率并选择抵扣方式。最多只能设置一个增值税步骤和一个逐项关税步骤。逐项关税的税率请留空。" } },
            { "duplicate", new[] { "This country already has a profile with that name and currency.", "Un profil porte déjà ce nom pour ce pays et cette devise.", "Ya existe un perfil con ese nombre para este país y moneda.", "Ein Profil mit diesem Namen existiert für dieses Land und diese Währung bereits.", "该国家和币种下已有同名方案。" } },
            { "stale", new[] { "The saved profile changed. Reopen it before applying your edits.", "Le profil enregistré a changé. Rouvrez-le avant d’appliquer vos modifications.", "El perfil guardado ha cambiado. Vuelva a abrirlo antes de aplicar cambios.", "Das gespeicherte Profil hat sich geändert. Vor der Bearbeitung erneut öffnen.", "已保存的方案发生变动，请重新打开后再编辑。" } },
            { "draft", new[] { "Select a writable draft shipment.", "Sélectionnez un brouillon d’envoi modifiable.", "Seleccione un borrador de envío editable.", "Einen bearbeitbaren Sendungsentwurf wählen.", "请选择可编辑的货运草稿。" } },
            { "mismatch", new[] { "The selected tax profile cannot be applied to this customs country and currency. Select a valid profile or the built-in rules.", "Le profil choisi ne convient pas à ce pays de dédouanement et à cette devise. Choisissez un profil valable ou les règles intégrées.", "El perfil seleccionado no es válido para este país de despacho y moneda. Elija un perfil válido o las reglas integradas.", "Das ausgewählte Profil ist für dieses Verzollungsland und diese Währung ungültig. Ein gültiges Profil oder die integrierten Regeln wählen.", "所选方案不适用于当前清关国家及币种。请选择有效方案或内置规则。" } },
            { "actuals", new[] { "Review and remove the shipment’s declared tax amounts before switching profiles.", "Vérifiez et retirez les montants de taxes déclarés de l’envoi avant de changer de profil.", "Revise y quite los importes de impuestos declarados del envío antes de cambiar de perfil.", "Die angemeldeten Abgabenbeträge der Sendung vor dem Profilwechsel prüfen und entfernen.", "切换方案前请核对并移除该货运已申报的税额。" } }
        };
    }
}
