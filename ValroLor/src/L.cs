/*
 * Keeps the program's interface texts in one table keyed by a short string, with five stored
 * versions per key in the order English, French, Spanish, German, Chinese, and returns the version
 * for the selected language index Cur. The static constructor fills the table once, before any
 * member of L is first used, and then lets four other text classes run their Add methods. After
 * that, T, F, All and TypeName only read the table. Every stored entry has only five columns, so
 * lookups go through AdditionalUiLanguages: T and TypeName pass it the five versions together with
 * Cur, and All passes it the English version with index 5 or 6. Cur also indexes the parallel
 * seven-entry arrays Codes, Names and numberCultures. The chosen code is saved in a one-line text
 * file and read back at the next start, and when no such file exists FollowWindowsLanguage takes
 * the index from the Windows display language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ValroLor
{
    /// <summary>
    /// All state is static and shared by the whole process. Cur is a plain field with no locking,
    /// and each lookup reads it at call time, so a text fetched before a language change keeps the
    /// old language until it is fetched again.
    /// </summary>
    public static class L
    {
        /// <summary>
        /// The language index: 0 is English and the highest valid value is 6, the last position of
        /// Codes. Nothing checks writes to this public field. DisplayCulture indexes numberCultures
        /// with it directly, and SaveSetting indexes Codes with it, so it must stay within 0..6.
        /// LoadSetting and WindowsLanguage only ever assign values found in Codes or 0.
        /// </summary>
        public static int Cur = 0; 
        /// <summary>
        /// These are two-letter codes in language-index order, and they are what the settings file
        /// stores. LoadSetting and WindowsLanguage find the index by exact, case-sensitive
        /// comparison, so "fr" gives 1 and "FR" matches nothing. Positions 0..4 must stay aligned
        /// with the five arguments of A. Inserting a code anywhere but the end would shift the
        /// meaning of every stored column.
        /// </summary>
        public static readonly string[] Codes = new string[] {
            "en", "fr", "es", "de", "zh", "pt", "ar" };
        /// <summary>
        /// Culture names parallel to Codes, so the position Cur selects the culture that
        /// DisplayCulture returns; for example, Cur 3 gives de-DE. Each name must be one that
        /// CultureInfo.GetCultureInfo accepts, or DisplayCulture throws CultureNotFoundException
        /// when that index is selected.
        /// </summary>
        private static readonly string[] numberCultures = new string[] {
            "en-US", "fr-FR", "es-ES", "de-DE", "zh-CN", "pt-BR", "ar-DZ" };
        /// <summary>
        /// This value is fetched on every read rather than stored, so it follows a change of Cur at
        /// once. GetCultureInfo hands back a cached read-only instance, so repeated reads do not
        /// build new cultures and callers cannot alter its formats. For example, with Cur 1 it is
        /// fr-FR, whose decimal separator is a comma, so 2.5 formats as "2,5".
        /// </summary>
        internal static System.Globalization.CultureInfo DisplayCulture
        { get { return System.Globalization.CultureInfo.GetCultureInfo(numberCultures[Cur]); } }
        public static readonly string[] Names = new string[] {
            "English", "Fran\u00e7ais", "Espa\u00f1ol", "Deutsch", "\u4e2d\u6587", "Portugu\u00eas (pr\u00e9via)", "العربية (تجريبية)" };                  //   0       1          2          3        4        5        6

        //  key -> English, French, Spanish, German, Chinese
        private static readonly Dictionary<string, string[]> ui =
            new Dictionary<string, string[]>();

        // build an entry
        internal static void A(string k, string en, string fr, string es, string de, string zh)
        { ui[k] = new string[] { en, fr, es, de, zh }; }

        /// <summary>
        /// Returns the current-language text for key k. A missing key returns the key itself, so a
        /// misspelt key shows up on screen as its raw name instead of throwing. A null key is not
        /// caught here, and Dictionary.TryGetValue throws ArgumentNullException for it.
        /// </summary>
        public static string T(string k)
        {
            string[] a;
            // The lookup is ordinal and case-sensitive. For example, T("colBrand") finds its
            // entry, while T("ColBrand") and T("nosuch") come back unchanged as "ColBrand" and
            // "nosuch".
            if (!ui.TryGetValue(k, out a)) return k;
            // The whole five-version array is handed over with Cur, not a single string, because
            // indices 5 and 6 have no stored column; indexing a[5] directly would throw. How the
            // version for the index is chosen or produced is decided by
            // AdditionalUiLanguages.Select.
            return AdditionalUiLanguages.Select(a, Cur);
        }

        /// <summary>
        /// Formats the current-language text with positional arguments. string.Format without a
        /// provider formats numbers and dates with the thread's current culture, not with
        /// DisplayCulture. Each language version of a key may only use placeholder indices the
        /// caller supplies. If one column named {4} while callers pass four values, F would throw
        /// FormatException in that language only. Example: if the selected text is "{0} parts",
        /// F("headerParts", 12) gives "12 parts". A missing key becomes the format string itself.
        /// </summary>
        public static string F(string k, params object[] a) { return string.Format(T(k), a); }

        // the versions of one text in every language
        public static string[] All(string k)
        {
            string[] a;
            // A missing key yields an empty array here, whereas T returns the key, so callers of
            // All must expect length 0.
            if (!ui.TryGetValue(k, out a)) return new string[0];
            // When the key exists the result has seven entries in Codes order. The first five are
            // the stored versions, unchanged. Entries 5 and 6 come from
            // AdditionalUiLanguages.Translate applied to the English text a[0], not to any other
            // stored column. Unlike T, this method does not read Cur, so the result is the same
            // whatever language is selected.
            return new string[] { a[0], a[1], a[2], a[3], a[4],
                AdditionalUiLanguages.Translate(a[0], 5),
                AdditionalUiLanguages.Translate(a[0], 6) };
        }

        /// <summary>
        /// The runtime runs this once, before the first access to any member of L, so every lookup
        /// sees the complete table. Each A call assigns through the dictionary indexer, so a key
        /// written twice keeps the text of the last call rather than throwing. An exception thrown
        /// in this body would surface as TypeInitializationException on every later use of L for
        /// the life of the process.
        /// </summary>
        static L()
        {
            // Every A call takes its texts in the fixed order English, French, Spanish, German,
            // Chinese. Nothing checks the content, so swapping two arguments would silently show
            // one language's text under another language.
            A("title", "Tellelio & Nordara Software - Parts & business management", "Tellelio & Nordara Software - Pi\u00e8ces et gestion commerciale", "Tellelio & Nordara Software - Piezas y gesti\u00f3n comercial", "Tellelio & Nordara Software - Teile und Gesch\u00e4ftsverwaltung", "Tellelio & Nordara Software - 零件与业务管理");
            // English and French hold the same word here, but they are still stored as separate
            // columns, so either can change without touching the other.
            A("version", "version", "version", "versi\u00f3n", "Version", "版本");
            // Label texts carry their own colon, including the space French puts before it, so
            // callers append nothing. The Chinese versions use a full-width colon instead.
            A("brand", "Brand:", "Marque :", "Marca:", "Marke:", "品牌：");
            A("language", "Language:", "Langue :", "Idioma:", "Sprache:", "语言：");
            A("loading", "Loading data...", "Chargement des donn\u00e9es...", "Cargando datos...", "Daten werden geladen...", "正在加载数据...");
            // In the four Latin-script columns this ends with a colon and a space, and in Chinese
            // with a full-width colon, so an error message can be appended right after it.
            A("loaderr", "Loading error: ", "Erreur de chargement : ", "Error de carga: ", "Ladefehler: ", "加载错误：");
            // Every column uses all four placeholders. {0} to {2} are counts and {3} is the number
            // placed before the seconds unit, so one argument list from F fits each language. In
            // the Chinese column {3} sits before its own unit word.
            A("loaded", "{0} part numbers, {1} links, {2} machines - loaded in {3} s", "{0} r\u00e9f\u00e9rences, {1} liens, {2} machines - charg\u00e9 en {3} s", "{0} referencias, {1} enlaces, {2} m\u00e1quinas - cargado en {3} s", "{0} Teilenummern, {1} Verkn\u00fcpfungen, {2} Maschinen - geladen in {3} s", "{0} 个零件号，{1} 条关联，{2} 台机器 - 加载用时 {3} 秒");
            // {0} is the count, and it comes first in every column, including Chinese, where a
            // measure word follows the number.
            A("headerParts", "{0} parts", "{0} pi\u00e8ces", "{0} piezas", "{0} Teile", "{0} 个零件");
            A("headerMachines", "{0} machines", "{0} machines", "{0} m\u00e1quinas", "{0} Maschinen", "{0} 台机器");
            A("nodata", "Data file not found:", "Fichier de donn\u00e9es introuvable :", "Archivo de datos no encontrado:", "Datendatei nicht gefunden:", "找不到数据文件：");
            A("tabPart", "Part", "Pi\u00e8ce", "Pieza", "Teil", "零件");
            A("tabMachine", "Machine", "Machine", "M\u00e1quina", "Maschine", "机器");
            A("finderMissing", "No match for \u201c{0}\u201d. Try removing a prefix or choosing another brand.", "Aucun r\u00e9sultat pour \u00ab\u202f{0}\u202f\u00bb. Essayez sans pr\u00e9fixe ou choisissez une autre marque.", "No hay resultados para \u00ab{0}\u00bb. Pruebe sin el prefijo o seleccione otra marca.", "Kein Treffer f\u00fcr \u201e{0}\u201c. Versuchen Sie es ohne Pr\u00e4fix oder w\u00e4hlen Sie eine andere Marke.", "未找到\u201c{0}\u201d。请尝试去掉前缀或选择其他品牌。");
            // The minimum of two characters is written out in words in all five columns, so
            // changing that number means editing each column here too.
            A("finderTooShort", "Enter at least two characters to search for \u201c{0}\u201d.", "Saisissez au moins deux caract\u00e8res pour rechercher \u00ab\u202f{0}\u202f\u00bb.", "Escriba al menos dos caracteres para buscar \u00ab{0}\u00bb.", "Geben Sie f\u00fcr die Suche nach \u201e{0}\u201c mindestens zwei Zeichen ein.", "搜索\u201c{0}\u201d时请至少输入两个字符。");
            A("finderRequestMissing", "Request from suppliers", "Demander aux fournisseurs", "Solicitar a proveedores", "Bei Lieferanten anfragen", "向供应商询价");
            A("finderReviewMissing", "Add \u201c{0}\u201d as typed to your local supplier request and open it for review?", "Ajouter \u00ab\u202f{0}\u202f\u00bb tel que saisi \u00e0 votre demande de prix locale et l\u2019ouvrir pour v\u00e9rification\u202f?", "\u00bfA\u00f1adir \u00ab{0}\u00bb tal como se escribi\u00f3 a la solicitud local y abrirla para revisarla?", "\u201e{0}\u201c wie eingegeben zur lokalen Lieferantenanfrage hinzuf\u00fcgen und sie zur Pr\u00fcfung \u00f6ffnen?", "将输入的“{0}”添加到本地询价草稿并打开核对吗？");
            // The sample part numbers are identical in every column, since part numbers are not
            // translated; only the sample part name changes language.
            A("hintPart", "Type a part number or a name (e.g. 3939859, M-3969562, water pump)", "Tapez une r\u00e9f\u00e9rence ou un nom (ex : 3939859, M-3969562, pompe \u00e0 eau)", "Escriba una referencia o un nombre (ej.: 3939859, M-3969562, bomba de agua)", "Teilenummer oder Bezeichnung eingeben (z. B. 3939859, M-3969562, Wasserpumpe)", "输入零件号或名称（例如：3939859、M-3969562、水泵）");
            // Only the English column says "also searched as". The other four say the search was
            // also made in English, and each shows the searched text through {0}.
            A("searchAs", "Also searched as: {0}", "Recherch\u00e9 aussi en anglais : {0}", "Buscado tambi\u00e9n en ingl\u00e9s: {0}", "Auch auf Englisch gesucht: {0}", "同时按英文搜索：{0}");
            A("colBrand", "Brand", "Marque", "Marca", "Marke", "品牌");
            A("colNumber", "Part number", "R\u00e9f\u00e9rence", "Referencia", "Teilenummer", "零件号");
            A("colName", "Name", "D\u00e9signation", "Descripci\u00f3n", "Bezeichnung", "名称");
            // The model examples are the same strings in every column, because model codes are not
            // translated; only the surrounding words change.
            A("hintMachine", "Machine model (e.g. R300LC-9S, PC200-7, SD22, CLG856)", "Mod\u00e8le de machine (ex : R300LC-9S, PC200-7, SD22, CLG856)", "Modelo de m\u00e1quina (ej.: R300LC-9S, PC200-7, SD22, CLG856)", "Maschinenmodell (z. B. R300LC-9S, PC200-7, SD22, CLG856)", "机器型号（例如：R300LC-9S、PC200-7、SD22、CLG856）");
            // French, Spanish and Chinese use the same word here as in colBrand, while English and
            // German differ. The two keys stay separate so each header can be changed on its own.
            A("colMake", "Make", "Marque", "Marca", "Hersteller", "品牌");
            A("colModel", "Model", "Mod\u00e8le", "Modelo", "Modell", "型号");
            A("colYears", "Years", "Ann\u00e9es", "A\u00f1os", "Baujahre", "年份");
            A("colEngine", "Engine", "Moteur", "Motor", "Motor", "发动机");
            A("colEmissions", "Emissions", "\u00c9missions", "Emisiones", "Abgasnorm", "排放");
            A("colFamily", "Cummins family", "Famille Cummins", "Familia Cummins", "Cummins-Baureihe", "康明斯系列");
            // The parentheses are part of the text, full-width in Chinese, so this can follow a
            // value directly with no added punctuation.
            A("notCummins", "(not Cummins)", "(pas Cummins)", "(no Cummins)", "(kein Cummins)", "（非康明斯）");
            A("genCheck", "Only this machine's engine generation (+ parts with no generation info)", "Seulement la g\u00e9n\u00e9ration moteur de cette machine (+ pi\u00e8ces sans indication)", "Solo la generaci\u00f3n de motor de esta m\u00e1quina (+ piezas sin indicaci\u00f3n)", "Nur die Motorgeneration dieser Maschine (+ Teile ohne Angabe)", "仅显示本机发动机代次（+ 无代次信息的零件）");
            A("hintMachPart", "Part you are looking for (e.g. water pump, gasket, piston, injector)", "Pi\u00e8ce cherch\u00e9e (ex : pompe \u00e0 eau, joint, piston, injecteur)", "Pieza buscada (ej.: bomba de agua, junta, pist\u00f3n, inyector)", "Gesuchtes Teil (z. B. Wasserpumpe, Dichtung, Kolben, Einspritzd\u00fcse)", "要查找的零件（例如：水泵、垫片、活塞、喷油器）");
            A("colGeneration", "Generation", "G\u00e9n\u00e9ration", "Generaci\u00f3n", "Generation", "代次");
            A("colApplication", "Application", "Application", "Aplicaci\u00f3n", "Anwendung", "适用");
            A("market", "market", "march\u00e9", "mercado", "Markt", "市场");
            A("notCumminsEngine", "Not a Cummins engine", "Moteur non Cummins", "Motor no Cummins", "Kein Cummins-Motor", "非康明斯发动机");
            A("genUnknown", "Generation unknown", "G\u00e9n\u00e9ration inconnue", "Generaci\u00f3n desconocida", "Generation unbekannt", "代次未知");
            // genSame, genNone and genOther are pieces of one sentence. genSame ends with a comma
            // and a space, and genOther begins with them, so joined in that order with counts 5, 2
            // and 3 they read "5 of this generation (green), 2 with no generation info, 3 of other
            // generations" with nothing added between them.
            A("genSame", "{0} of this generation (green), ", "{0} de cette g\u00e9n\u00e9ration (vert), ", "{0} de esta generaci\u00f3n (verde), ", "{0} dieser Generation (gr\u00fcn), ", "{0} 个属于本代次（绿色），");
            A("genNone", "{0} with no generation info", "{0} sans indication de g\u00e9n\u00e9ration", "{0} sin indicaci\u00f3n de generaci\u00f3n", "{0} ohne Generationsangabe", "{0} 个无代次信息");
            A("genOther", ", {0} of other generations", ", {0} d'autres g\u00e9n\u00e9rations", ", {0} de otras generaciones", ", {0} anderer Generationen", "，{0} 个属于其他代次");
            // Begins with a space in the four Latin-script columns so it can be appended straight
            // after a count. The Chinese column has no space and uses full-width parentheses.
            A("hidden", " (hidden)", " (masqu\u00e9es)", " (ocultas)", " (ausgeblendet)", "（已隐藏）");
            // Built the same way as hidden: a leading space in the Latin-script columns, none in
            // Chinese.
            A("grey", " (grey)", " (en gris)", " (en gris)", " (grau)", "（灰色）");
            // date helpers
            A("yUnknown", "unknown", "non connues", "desconocidos", "unbekannt", "未知");
            // The year-range texts start with yUnknown just above. yToday, yFrom and yUntil each
            // take one year in {0}, while yUnknown, today and now take none. The Chinese yFrom
            // puts the year before its words, which works because placeholders are positional.
            A("yToday", "{0} -> today", "{0} -> aujourd'hui", "{0} -> hoy", "{0} -> heute", "{0} -> 至今");
            A("yFrom", "from {0} (end not stated)", "\u00e0 partir de {0} (fin non indiqu\u00e9e)", "desde {0} (fin no indicado)", "ab {0} (Ende nicht angegeben)", "{0} 年起（未注明停产年份）");
            A("yUntil", "until {0}", "jusqu'\u00e0 {0}", "hasta {0}", "bis {0}", "至 {0}");
            A("today", "today", "aujourd'hui", "hoy", "heute", "至今");
            // A shorter form of the word in today. French abbreviates it to "auj.", while Spanish,
            // German and Chinese repeat exactly the same word as today.
            A("now", "now", "auj.", "hoy", "heute", "至今");
            // validation
            A("verified", "verified", "v\u00e9rifi\u00e9es", "verificados", "gepr\u00fcft", "已核实");
            // The count is written as the digit 1 inside the text, so this entry takes no
            // placeholder, unlike srcN, which formats a count.
            A("oneSource", "1 source only, to be confirmed", "1 seule source, \u00e0 confirmer", "1 sola fuente, por confirmar", "nur 1 Quelle, zu best\u00e4tigen", "仅 1 个来源，待确认");
            A("notVerified", "not verified", "non v\u00e9rifi\u00e9es", "no verificados", "nicht gepr\u00fcft", "未核实");
            A("noncert", "Non-certified", "Non certifi\u00e9", "No certificado", "Nicht zertifiziert", "未认证");
            // details
            A("dSame", "SAME DIGITS UNDER OTHER BRANDS - CHECK EACH BRAND", "M\u00caMES CHIFFRES CHEZ D'AUTRES MARQUES - V\u00c9RIFIER CHAQUE MARQUE", "MISMOS D\u00cdGITOS EN OTRAS MARCAS - VERIFICAR CADA MARCA", "GLEICHE ZIFFERN BEI ANDEREN MARKEN - JEDE MARKE PR\u00dcFEN", "其他品牌的相同数字编号 - 请逐个品牌核对");
            // Headings in this group are upper case in the Latin-script columns. Here, in
            // dTogether and in dMachines, two spaces stand before the opening parenthesis. The
            // spacing is part of the stored text and appears exactly as written.
            A("dReplaced", "REPLACED BY  (old -> new)", "REMPLACEMENT  (ancien -> nouveau)", "REEMPLAZADO POR  (antiguo -> nuevo)", "ERSETZT DURCH  (alt -> neu)", "替代关系（旧 -> 新）");
            A("dOneForOne", "CATALOGUE CROSS-REFERENCES (as listed by the sources)", "CORRESPONDANCES DE CATALOGUE (telles que cit\u00e9es par les sources)", "REFERENCIAS CRUZADAS DE CAT\u00c1LOGO (seg\u00fan las fuentes)", "KATALOG-QUERVERWEISE (laut den Quellen)", "目录交叉参考（按来源所列）");
            A("dSeveral", "ALSO LINKED TO OTHER CUMMINS NUMBERS - CHECK CONTENTS", "AUSSI LI\u00c9ES \u00c0 D'AUTRES R\u00c9F\u00c9RENCES CUMMINS - V\u00c9RIFIER LE CONTENU", "TAMBI\u00c9N VINCULADAS A OTROS N\u00daMEROS CUMMINS - VERIFICAR CONTENIDO", "AUCH MIT ANDEREN CUMMINS-NUMMERN VERKN\u00dcPFT - INHALT PR\u00dcFEN", "同时关联其他康明斯零件号 - 请核对内容");
            // Lower case, with no colon and no placeholder: a fragment meant to run into whatever
            // text follows it.
            A("dAlso", "also linked to", "aussi li\u00e9e \u00e0", "tambi\u00e9n vinculada a", "auch verkn\u00fcpft mit", "另关联");
            A("dContains", "KIT CONTENTS (as listed by the source)", "CONTENU DU KIT (selon la source)", "CONTENIDO DEL KIT (seg\u00fan la fuente)", "SATZINHALT (laut Quelle)", "套件内容（按来源所列）");
            A("dPartOf", "LISTED IN THESE KITS", "FIGURE DANS CES KITS", "FIGURA EN ESTOS KITS", "IN DIESEN S\u00c4TZEN GELISTET", "列入以下套件");
            A("dTogether", "LISTED IN THE SAME KITS  (not interchangeable)", "DANS LES M\u00caMES KITS  (pas interchangeables)", "EN LOS MISMOS KITS  (no intercambiables)", "IN DENSELBEN S\u00c4TZEN  (nicht austauschbar)", "同一套件中的其他零件（不可互换）");
            A("dEngines", "ENGINES LISTED IN CATALOGUES - CONFIRM WITH THE ESN", "MOTEURS CIT\u00c9S DANS LES CATALOGUES - \u00c0 CONFIRMER AVEC L'ESN", "MOTORES CITADOS EN CAT\u00c1LOGOS - CONFIRMAR CON EL ESN", "IN KATALOGEN GENANNTE MOTOREN - MIT ESN PR\u00dcFEN", "目录所列发动机 - 请用发动机序列号 (ESN) 确认");
            A("dSources", "SOURCES", "SOURCES", "FUENTES", "QUELLEN", "来源");
            // The singular has its own key with the digit typed in, because the noun's form
            // changes with the count in most columns. srcN carries the plural form and takes the
            // count in {0}.
            A("src1", "[1 source]", "[1 source]", "[1 fuente]", "[1 Quelle]", "[1 个来源]");
            A("srcN", "[{0} sources]", "[{0} sources]", "[{0} fuentes]", "[{0} Quellen]", "[{0} 个来源]");
            A("dEnglish", "English name:", "Nom anglais (catalogue) :", "Nombre en ingl\u00e9s (cat\u00e1logo):", "Englische Bezeichnung (Katalog):", "英文名称（目录）：");
            A("dApprox", "\u2248 = word-by-word translation, check the English name", "\u2248 = traduction mot \u00e0 mot, v\u00e9rifier le nom anglais", "\u2248 = traducci\u00f3n palabra por palabra, verificar el nombre en ingl\u00e9s", "\u2248 = Wort-f\u00fcr-Wort-\u00dcbersetzung, englische Bezeichnung pr\u00fcfen", "\u2248 = 逐词翻译，请核对英文名称");
            // {0} counts machine versions and {1} counts brands, and this order is kept in all
            // five columns. Swapping the arguments at a call would swap the numbers in every
            // language at once.
            A("dMachines", "POSSIBLE MACHINES - THROUGH THE ENGINE  ({0} machine versions, {1} brands)", "MACHINES POSSIBLES - PAR LE MOTEUR  ({0} versions de machines, {1} marques)", "M\u00c1QUINAS POSIBLES - SEG\u00daN EL MOTOR  ({0} versiones de m\u00e1quinas, {1} marcas)", "M\u00d6GLICHE MASCHINEN - \u00dcBER DEN MOTOR  ({0} Maschinenausf\u00fchrungen, {1} Marken)", "可能适用的机器 - 按发动机推断（{0} 个机型版本，{1} 个品牌）");
            // In the Chinese column the words come before {0}, while the Latin-script columns
            // start with "+{0}". The positional placeholder lets each language choose where the
            // number goes.
            A("dMore", "+{0} more", "+{0} autres", "+{0} m\u00e1s", "+{0} weitere", "另有 {0} 个");
            A("dMoreBrands", "+{0} more brands", "+{0} autres marques", "+{0} marcas m\u00e1s", "+{0} weitere Marken", "另有 {0} 个品牌");
            // The asterisk described here is plain text. Nothing in this class adds the mark to a
            // line, so the legend and the marking have to be kept in agreement wherever the mark
            // is produced.
            A("dMachinesNote", "* = exact engine model in the catalogue; others = same engine family. Confirm with the engine plate (ESN / CPL).", "* = mod\u00e8le de moteur exact au catalogue ; autres = m\u00eame famille de moteur. \u00c0 confirmer avec la plaque moteur (ESN / CPL).", "* = modelo de motor exacto en el cat\u00e1logo; otros = misma familia de motor. Confirmar con la placa del motor (ESN / CPL).", "* = genaues Motormodell im Katalog; andere = gleiche Motorfamilie. Mit dem Typenschild pr\u00fcfen (ESN / CPL).", "* = 目录中为确切发动机型号；其他 = 同一发动机系列。请用发动机铭牌（ESN / CPL）确认。");
            A("dLatest", "Newest number in the replacement chain: {0}", "R\u00e9f\u00e9rence la plus r\u00e9cente de la cha\u00eene de remplacement : {0}", "N\u00famero m\u00e1s reciente de la cadena de reemplazos: {0}", "Neueste Nummer der Ersetzungskette: {0}", "替代链中的最新零件号：{0}");
            // {0} holds the brand prefixes shown in parentheses, and the sentence after it is kept
            // in every column.
            A("dSameNote", "Often with a brand prefix ({0}). The same digits help the search; they do not prove it is the same part.", "Souvent avec un pr\u00e9fixe de marque ({0}). Des chiffres identiques aident la recherche ; ils ne prouvent pas que c'est la m\u00eame pi\u00e8ce.", "A menudo con un prefijo de marca ({0}). Los mismos d\u00edgitos ayudan a buscar; no prueban que sea la misma pieza.", "Oft mit Markenpr\u00e4fix ({0}). Gleiche Ziffern helfen bei der Suche; sie beweisen nicht, dass es dasselbe Teil ist.", "通常带品牌前缀（{0}）。数字相同便于查找，但不能证明是同一零件。");
            A("dListedFor", "(in the kit list of {0})", "(dans la liste du kit {0})", "(en la lista del kit {0})", "(in der Liste des Satzes {0})", "（{0} 的套件清单所列）");
            A("dKitLists", "(lists {0})", "(contient {0})", "(incluye {0})", "(enth\u00e4lt {0})", "（含 {0}）");
            // dListedFor, dKitLists and this entry are parenthesized fragments that each take one
            // value in {0}. In Chinese they use full-width parentheses.
            A("dKitRef", "(kit {0})", "(kit {0})", "(kit {0})", "(Satz {0})", "（套件 {0}）");
            A("dNsn", "GOVERNMENT CATALOGUE NUMBERS (NSN)", "NUM\u00c9ROS DE CATALOGUE GOUVERNEMENTAUX (NSN)", "N\u00daMEROS DE CAT\u00c1LOGO GUBERNAMENTAL (NSN)", "STAATLICHE KATALOGNUMMERN (NSN)", "政府目录编号 (NSN)");
            A("dNsnRefs", "PART NUMBERS RECORDED FOR THIS NSN", "R\u00c9F\u00c9RENCES ENREGISTR\u00c9ES POUR CE NSN", "REFERENCIAS REGISTRADAS PARA ESTE NSN", "F\u00dcR DIESE NSN ERFASSTE TEILENUMMERN", "此 NSN 下登记的零件号");
            // A sentence appended under the headings above; unlike them it is in sentence case,
            // not capitals.
            A("dNsnNote", "Identification only, not a fitment claim.", "Identification seulement, aucune compatibilit\u00e9 affirm\u00e9e.", "Solo identificaci\u00f3n, no afirma compatibilidad.", "Nur zur Identifizierung, keine Passungsaussage.", "仅用于识别，不表示适配。");
            A("dNsnAlso", "also recorded for {0}", "aussi enregistr\u00e9 pour {0}", "tambi\u00e9n registrado para {0}", "auch erfasst f\u00fcr {0}", "另登记于 {0}");
            A("dNsnPeers", "OTHER NUMBERS UNDER THE SAME NSN (DLA FLIS)", "AUTRES R\u00c9F\u00c9RENCES SOUS LE M\u00caME NSN (FLIS DE LA DLA)", "OTRAS REFERENCIAS CON EL MISMO NSN (FLIS DE LA DLA)", "WEITERE NUMMERN UNTER DERSELBEN NSN (DLA FLIS)", "同一 NSN 下的其他编号 (DLA FLIS)");
            // Takes two values. {0} sits after the cross-reference word and {1} after "in stock",
            // and both keep that order in every column.
            A("dInStockXref", "Not in stock. Cross-reference {0} in stock: {1} - check before use", "Pas en stock. Correspondance {0} en stock : {1} - \u00e0 v\u00e9rifier avant usage", "Sin stock. Referencia cruzada {0} en stock: {1} - verificar antes de usar", "Nicht auf Lager. Querverweis {0} auf Lager: {1} - vor Verwendung pr\u00fcfen", "无库存。交叉参考 {0} 有库存：{1} - 使用前请核对");
            // A shorter form of finderNotice on the next line. Both say the same thing, and the
            // long one adds what to confirm before ordering.
            A("finderNoticeShort", "Independent research tool - no brand affiliation; cross-references are not a fitment guarantee.", "Outil ind\u00e9pendant, sans lien avec les marques\u202f; une correspondance ne garantit pas le montage.", "Herramienta independiente, sin v\u00ednculo con las marcas; una referencia cruzada no garantiza el montaje.", "Unabh\u00e4ngiges Recherchewerkzeug ohne Markenbindung; Querverweise sind keine Passgarantie.", "独立的零件查询工具，与各品牌无关联；交叉参考不保证适配。");
            A("finderNotice", "Independent parts-research tool: brand names and numbers only identify parts; no affiliation or endorsement. Cross-references are not a fitment guarantee - confirm the engine serial number, dimensions and kit contents before ordering.", "Outil ind\u00e9pendant de recherche de pi\u00e8ces : les marques et les r\u00e9f\u00e9rences servent uniquement \u00e0 identifier les pi\u00e8ces ; aucune affiliation ni approbation. Une correspondance ne garantit pas le montage - v\u00e9rifiez le num\u00e9ro de s\u00e9rie du moteur, les dimensions et le contenu du kit avant de commander.", "Herramienta independiente de b\u00fasqueda de piezas: las marcas y las referencias solo sirven para identificar piezas; sin afiliaci\u00f3n ni aval. Una referencia cruzada no garantiza el montaje - confirme el n\u00famero de serie del motor, las medidas y el contenido del kit antes de pedir.", "Unabh\u00e4ngiges Werkzeug zur Teilerecherche: Markennamen und Nummern dienen nur zur Identifizierung der Teile; keine Verbindung zu den Marken und keine Billigung durch sie. Querverweise sind keine Passgarantie - vor der Bestellung Motorseriennummer, Ma\u00dfe und Satzinhalt pr\u00fcfen.", "独立的零件查询工具：品牌名称和零件号仅用于识别零件，与各品牌无关联，也未获其认可。交叉参考不保证适配 - 订货前请核对发动机序列号 (ESN)、尺寸和套件内容。");
            // Machine tab
            A("step1", "1. Brand", "1. Marque", "1. Marca", "1. Marke", "1. 品牌");
            // The step number is typed into each label, with step1 just above and step6 further
            // down. Adding or removing a step means renumbering every later label in all five
            // columns by hand.
            A("step2", "2. Machine type", "2. Type de machine", "2. Tipo de m\u00e1quina", "2. Maschinentyp", "2. 机器类型");
            A("step3", "3. Model", "3. Mod\u00e8le", "3. Modelo", "3. Modell", "3. 型号");
            A("orType", "or type the model:", "ou tapez le mod\u00e8le :", "o escriba el modelo:", "oder Modell eingeben:", "或直接输入型号：");
            A("step4", "4. Engine - pick the version of the machine", "4. Moteur - choisissez la version de la machine", "4. Motor - elija la versi\u00f3n de la m\u00e1quina", "4. Motor - Ausf\u00fchrung der Maschine w\u00e4hlen", "4. 发动机 - 选择机器版本");
            A("colVersion", "Version", "Version", "Versi\u00f3n", "Ausf\u00fchrung", "版本");
            A("step5", "5. Part", "5. Pi\u00e8ce", "5. Pieza", "5. Teil", "5. 零件");
            A("allCats", "All", "Toutes", "Todas", "Alle", "全部");
            A("orPart", "or type the part (e.g. water pump):", "ou tapez la pi\u00e8ce (ex : pompe \u00e0 eau) :", "o escriba la pieza (ej.: bomba de agua):", "oder Teil eingeben (z. B. Wasserpumpe):", "或输入零件（例如：水泵）：");
            A("step6", "6. References for this machine", "6. R\u00e9f\u00e9rences pour cette machine", "6. Referencias para esta m\u00e1quina", "6. Teilenummern f\u00fcr diese Maschine", "6. 本机适用零件号");
            // Describes the same brand, type and model choice that step1 to step3 number, so its
            // wording should follow any change to those labels.
            A("pickModel", "Pick a brand, a type and a model, or type the model.", "Choisissez une marque, un type et un mod\u00e8le, ou tapez le mod\u00e8le.", "Elija marca, tipo y modelo, o escriba el modelo.", "Marke, Typ und Modell w\u00e4hlen oder Modell eingeben.", "请选择品牌、类型和型号，或直接输入型号。");
            A("pickCat", "Pick a part category above or type the part.", "Choisissez une cat\u00e9gorie ci-dessus ou tapez la pi\u00e8ce.", "Elija una categor\u00eda arriba o escriba la pieza.", "Oben eine Kategorie w\u00e4hlen oder das Teil eingeben.", "请在上方选择零件类别或输入零件名称。");
            // The fit labels are added in the order 3, 2, 1, 0, 4, 5. Insertion order makes no
            // difference to a dictionary lookup, and each label stays reachable by its digit
            // suffix.
            A("fit3", "Verified", "V\u00e9rifi\u00e9", "Verificado", "Best\u00e4tigt", "已验证");
            A("fit2", "Possible", "Possible", "Posible", "M\u00f6glich", "可能适用");
            A("fit1", "Check ESN", "V\u00e9rifier ESN", "Verificar ESN", "ESN pr\u00fcfen", "核对ESN");
            A("fit0", "Unknown", "Inconnu", "Desconocido", "Unbekannt", "未知");
            A("fit4", "Exact CPL", "CPL exact", "CPL exacto", "CPL genau", "CPL精确");
            A("fit5", "Exact ESN", "ESN exact", "ESN exacto", "ESN genau", "ESN精确");
            A("plateLabel", "Dataplate (ask for a photo):", "Plaque moteur (demandez une photo) :", "Placa del motor (pida una foto):", "Typenschild (Foto anfordern):", "发动机铭牌（请客户拍照）：");
            A("plateLabelShort", "Dataplate:", "Plaque moteur :", "Placa del motor:", "Typenschild:", "发动机铭牌：");
            A("shopBtn", "Check ESN on shop.cummins.com", "V\u00e9rifier l'ESN sur shop.cummins.com", "Verificar ESN en shop.cummins.com", "ESN auf shop.cummins.com pr\u00fcfen", "在shop.cummins.com核对ESN");
            // This holds the same text in all five columns because it is an address, not a phrase;
            // it still goes through A so every key has five entries.
            A("shopBtnShort", "shop.cummins.com", "shop.cummins.com", "shop.cummins.com", "shop.cummins.com", "shop.cummins.com");
            A("cplUnknown", "CPL {0} is not in our data - check it with a Cummins dealer.", "CPL {0} absent de nos donn\u00e9es - \u00e0 v\u00e9rifier chez un concessionnaire Cummins.", "CPL {0} no est\u00e1 en nuestros datos - verificar con un distribuidor Cummins.", "CPL {0} nicht in unseren Daten - beim Cummins-H\u00e4ndler pr\u00fcfen.", "我们的数据中没有 CPL {0}，请向康明斯经销商核实。");
            // Takes two values: {0} is the plate code and {1} is the family it was found to belong
            // to. Both stay in that order in every language.
            A("cplFamilyWarn", "Warning: CPL {0} belongs to {1}, not to this machine's engine family - check the plate.", "Attention : la CPL {0} correspond \u00e0 {1}, pas \u00e0 la famille moteur de cette machine - v\u00e9rifiez la plaque.", "Atenci\u00f3n: la CPL {0} corresponde a {1}, no a la familia de motor de esta m\u00e1quina - revise la placa.", "Achtung: CPL {0} geh\u00f6rt zu {1}, nicht zur Motorfamilie dieser Maschine - Typenschild pr\u00fcfen.", "注意：CPL {0} 属于 {1}，不是本机的发动机系列，请核对铭牌。");
            A("esnCatalog", "Own parts catalogue for this engine: {0}", "Catalogue propre \u00e0 ce moteur : {0}", "Cat\u00e1logo propio de este motor: {0}", "Eigener Teilekatalog dieses Motors: {0}", "本发动机专用零件目录：{0}");
            // Uses the "(s)" form in one text instead of separate singular and plural keys as with
            // src1 and srcN. French marks both the noun and the participle that way.
            A("esnRules", "{0} published ESN change(s) apply to this serial number", "{0} changement(s) par ESN publi\u00e9(s) s'appliquent \u00e0 ce num\u00e9ro de s\u00e9rie", "{0} cambio(s) por ESN publicado(s) se aplican a este n\u00famero de serie", "{0} ver\u00f6ffentlichte ESN-\u00c4nderung(en) gelten f\u00fcr diese Seriennummer", "{0} 条已公布的ESN变更适用于此序列号");
            A("evEsnCat", "in the catalogue of ESN {0}", "dans le catalogue de l'ESN {0}", "en el cat\u00e1logo del ESN {0}", "im Katalog von ESN {0}", "见ESN {0} 专用目录");
            A("evNotEsn", "not for this ESN:", "pas pour cet ESN :", "no para este ESN:", "nicht f\u00fcr diese ESN:", "不适用于此ESN：");
            A("evOtherCpl", "listed for other CPLs", "indiqu\u00e9 pour d'autres CPL", "indicado para otras CPL", "f\u00fcr andere CPLs gelistet", "列于其他CPL");
            // Ends with a comma and a space (a full-width comma in Chinese), like genSame, so a
            // further count text can follow it directly.
            A("fitCountsPlate", "{0} exact for the ESN, {1} exact for the CPL, ", "{0} exactes pour l'ESN, {1} exactes pour la CPL, ", "{0} exactas para el ESN, {1} exactas para la CPL, ", "{0} genau f\u00fcr die ESN, {1} genau f\u00fcr die CPL, ", "{0} 个ESN精确，{1} 个CPL精确，");
            // Ends with two spaces in the Latin-script columns so the next legend text can follow
            // on the same line; the Chinese column ends at its full stop.
            A("legendPlate", "Exact ESN = in this engine's own catalogue or a published ESN change.  Exact CPL = listed for the CPL on the dataplate.  ", "ESN exact = dans le catalogue propre \u00e0 ce moteur ou un changement publi\u00e9 par ESN.  CPL exact = indiqu\u00e9 pour la CPL de la plaque.  ", "ESN exacto = en el cat\u00e1logo propio de este motor o un cambio publicado por ESN.  CPL exacto = indicado para la CPL de la placa.  ", "ESN genau = im eigenen Katalog dieses Motors oder eine ver\u00f6ffentlichte ESN-\u00c4nderung.  CPL genau = f\u00fcr die CPL vom Typenschild gelistet.  ", "ESN精确 = 见本发动机专用目录或已公布的ESN变更。CPL精确 = 列于铭牌上的CPL。");
            A("makerUnknown", "Engine maker not stated by the source - check the engine plate", "Fabricant du moteur non indiqu\u00e9 par la source - v\u00e9rifiez la plaque moteur", "Fabricante del motor no indicado por la fuente - revise la placa", "Motorhersteller in der Quelle nicht angegeben - Typenschild pr\u00fcfen", "来源未注明发动机制造商，请核对发动机铭牌");
            A("jvNote", "Cummins design built by a joint venture / under licence: check the plate", "Conception Cummins fabriqu\u00e9e en coentreprise / sous licence : v\u00e9rifiez la plaque", "Dise\u00f1o Cummins fabricado por empresa conjunta / bajo licencia: revise la placa", "Cummins-Konstruktion aus Joint Venture / Lizenzbau: Typenschild pr\u00fcfen", "合资或授权生产的康明斯机型：请核对铭牌");
            A("cplSearch", "Parts listed for CPL {0}", "Pi\u00e8ces indiqu\u00e9es pour la CPL {0}", "Piezas indicadas para la CPL {0}", "F\u00fcr CPL {0} gelistete Teile", "CPL {0} 所列零件");
            // Defines the four fit levels, Verified, Possible, Check ESN and Unknown, with
            // sentences separated by two spaces. The same order is used in fitCounts, whose four
            // placeholders match the levels one for one.
            A("legend", "Verified = a Cummins catalogue or 2+ sources list it for this exact engine model.  Possible = same engine family (model not stated, or a sister model).  Check ESN = listed only for other models of the family or another emission generation.  Unknown = the machine's engine model is not known.", "V\u00e9rifi\u00e9 = un catalogue Cummins ou 2 sources ou plus l'indiquent pour ce mod\u00e8le de moteur exact.  Possible = m\u00eame famille de moteur (mod\u00e8le non pr\u00e9cis\u00e9 ou mod\u00e8le voisin).  V\u00e9rifier ESN = indiqu\u00e9 seulement pour d'autres mod\u00e8les de la famille ou une autre g\u00e9n\u00e9ration d'\u00e9missions.  Inconnu = mod\u00e8le de moteur de la machine inconnu.", "Verificado = un cat\u00e1logo Cummins o 2+ fuentes lo indican para este modelo exacto de motor.  Posible = misma familia de motor (modelo no indicado o modelo hermano).  Verificar ESN = indicado solo para otros modelos de la familia u otra generaci\u00f3n de emisiones.  Desconocido = no se conoce el modelo de motor de la m\u00e1quina.", "Best\u00e4tigt = ein Cummins-Katalog oder 2+ Quellen nennen genau dieses Motormodell.  M\u00f6glich = gleiche Motorfamilie (Modell nicht angegeben oder Schwestermodell).  ESN pr\u00fcfen = nur f\u00fcr andere Modelle der Familie oder eine andere Abgasstufe gelistet.  Unbekannt = Motormodell der Maschine unbekannt.", "已验证 = 康明斯目录或 2 个以上来源列出此确切发动机型号。可能适用 = 同一发动机系列（未注明型号或姊妹型号）。核对ESN = 仅列于该系列其他型号或其他排放代次。未知 = 机器的发动机型号不详。");
            // {0} to {3} are the counts in the legend's order: verified, possible, check, unknown.
            // Passing them in another order would mislabel the numbers in every language.
            A("fitCounts", "{0} verified, {1} possible, {2} check ESN, {3} unknown", "{0} v\u00e9rifi\u00e9es, {1} possibles, {2} \u00e0 v\u00e9rifier (ESN), {3} inconnues", "{0} verificadas, {1} posibles, {2} por verificar (ESN), {3} desconocidas", "{0} best\u00e4tigt, {1} m\u00f6glich, {2} ESN pr\u00fcfen, {3} unbekannt", "{0} 个已验证，{1} 个可能适用，{2} 个需核对ESN，{3} 个未知");
            A("colFit", "Fit", "Compatibilit\u00e9", "Compatibilidad", "Passung", "适配");
            A("colEvidence", "Listed for", "Indiqu\u00e9 pour", "Indicado para", "Gelistet f\u00fcr", "所列机型");
            A("colEquiv", "Cross refs", "Corresp.", "Ref. cruzadas", "Querverweise", "交叉参考");
            A("colStock", "Stock", "Stock", "Stock", "Lager", "库存");
            // Part list tab
            A("tabList", "Parts list", "Liste de pi\u00e8ces", "Lista de piezas", "Teileliste", "零件清单");
            // The button named in each column matches btnLookup word for word: "Look up",
            // "Rechercher", "Buscar", "Suchen" and the Chinese label. Renaming the button means
            // editing both keys in every language.
            A("hintList", "Paste a list of part numbers of any brand (one per line, or copied from Excel), then press Look up. Every line is looked up in all your catalogues.", "Collez une liste de r\u00e9f\u00e9rences de toutes marques (une par ligne, ou copi\u00e9e d'Excel), puis cliquez sur Rechercher. Chaque ligne est recherch\u00e9e dans tous vos catalogues.", "Pegue una lista de referencias de cualquier marca (una por l\u00ednea, o copiada de Excel) y pulse Buscar. Cada l\u00ednea se busca en todos sus cat\u00e1logos.", "Liste von Teilenummern beliebiger Marken einf\u00fcgen (eine pro Zeile oder aus Excel kopiert), dann Suchen dr\u00fccken. Jede Zeile wird in allen Ihren Katalogen gesucht.", "粘贴任意品牌的零件号清单（每行一个，或从Excel复制），然后点击查询。每一行都会在您的所有目录中查询。");
            A("btnLookup", "Look up", "Rechercher", "Buscar", "Suchen", "查询");
            A("btnCopy", "Copy for Excel", "Copier pour Excel", "Copiar para Excel", "F\u00fcr Excel kopieren", "复制到Excel");
            A("colInput", "Asked", "Demand\u00e9", "Pedido", "Angefragt", "询价号");
            A("colLatest", "Latest Cummins no.", "Derni\u00e8re r\u00e9f. Cummins", "\u00daltima ref. Cummins", "Neueste Cummins-Nr.", "最新康明斯号");
            A("colXrefs", "Cross references", "Correspondances", "Referencias cruzadas", "Querverweise", "互换参考");
            A("notFound", "not found", "introuvable", "no encontrada", "nicht gefunden", "未找到");
            // Four counts in the order lines, found, not found, in stock, kept the same in every
            // column.
            A("listSummary", "{0} lines: {1} found, {2} not found, {3} in stock", "{0} lignes : {1} trouv\u00e9es, {2} introuvables, {3} en stock", "{0} l\u00edneas: {1} encontradas, {2} no encontradas, {3} en stock", "{0} Zeilen: {1} gefunden, {2} nicht gefunden, {3} auf Lager", "{0} 行：找到 {1}，未找到 {2}，有库存 {3}");
            A("noPartNo", "no part number - add it in the list above, or remove the line", "pas de r\u00e9f\u00e9rence - ajoutez-la dans la liste ci-dessus ou supprimez la ligne", "sin n\u00famero de pieza: a\u00f1\u00e1dalo en la lista de arriba o borre la l\u00ednea", "keine Teilenummer - oben in der Liste erg\u00e4nzen oder die Zeile l\u00f6schen", "无零件号——请在上方清单中补充，或删除该行");
            // The colour is only a word here, orange in this text and yellow in listDuplicates;
            // nothing in this class links these words to the colour a row is drawn in.
            A("listNoNumber", "{0} line(s) without a part number (orange): add the number in the box above, or remove them.", "{0} ligne(s) sans r\u00e9f\u00e9rence (en orange) : ajoutez la r\u00e9f\u00e9rence dans la case ci-dessus ou supprimez-les.", "{0} l\u00ednea(s) sin n\u00famero de pieza (en naranja): a\u00f1ada el n\u00famero en el cuadro de arriba o b\u00f3rrelas.", "{0} Zeile(n) ohne Teilenummer (orange): Nummer oben im Feld erg\u00e4nzen oder die Zeile(n) l\u00f6schen.", "{0} 行没有零件号（橙色）：请在上方输入框中补充零件号，或删除这些行。");
            // {0} is the number of the earlier line, and the text says duplicate quantities are
            // added up.
            A("dupLine", "same as line {0} (added up in the request)", "comme la ligne {0} (additionn\u00e9es dans la demande)", "igual que la l\u00ednea {0} (se suman en la solicitud)", "wie Zeile {0} (in der Anfrage zusammengez\u00e4hlt)", "与第 {0} 行相同（在询价中合并数量）");
            A("listDuplicates", "{0} duplicate line(s) (yellow): the request adds their quantities up.", "{0} ligne(s) en double (en jaune) : la demande additionne leurs quantit\u00e9s.", "{0} l\u00ednea(s) repetida(s) (en amarillo): la solicitud suma sus cantidades.", "{0} doppelte Zeile(n) (gelb): Die Anfrage z\u00e4hlt ihre Mengen zusammen.", "{0} 行重复（黄色）：询价会合并其数量。");
            A("copied", "Copied - paste it into Excel.", "Copi\u00e9 - collez dans Excel.", "Copiado - p\u00e9guelo en Excel.", "Kopiert - in Excel einf\u00fcgen.", "已复制，可粘贴到Excel。");
            // supplier invoices
            A("btnOpenInvoice", "Open invoice (Excel / PDF)...", "Ouvrir une facture (Excel / PDF)...", "Abrir factura (Excel / PDF)...", "Rechnung öffnen (Excel / PDF)...", "打开发票（Excel / PDF）...");
            A("btnSaveXlsx", "Save as Excel...", "Enregistrer en Excel...", "Guardar en Excel...", "Als Excel speichern...", "保存为Excel...");
            // {0} comes before the colon and {1} is the line count, and the Chinese column keeps
            // the same order.
            A("invRead", "{0}: {1} lines read", "{0} : {1} lignes lues", "{0}: {1} l\u00edneas le\u00eddas", "{0}: {1} Zeilen gelesen", "{0}：已读取 {1} 行");
            // French wraps the column name in guillemets with ordinary spaces here, unlike the
            // narrow no-break spaces in finderMissing; the two entries are independent.
            A("invRefCol", "reference column: \"{0}\"", "colonne des r\u00e9f\u00e9rences : \u00ab {0} \u00bb", "columna de referencias: \"{0}\"", "Spalte der Nummern: \"{0}\"", "参考号列：“{0}”");
            A("invScanned", "This PDF holds no text the program can read (a scanned picture, or a protected file). Ask the supplier for the Excel file or the original PDF, or type the references.", "Ce PDF ne contient aucun texte lisible par le programme (image scann\u00e9e ou fichier prot\u00e9g\u00e9). Demandez au fournisseur le fichier Excel ou le PDF d'origine, ou tapez les r\u00e9f\u00e9rences.", "Este PDF no contiene texto legible por el programa (imagen escaneada o archivo protegido). Pida al proveedor el archivo Excel o el PDF original, o escriba las referencias.", "Dieses PDF enth\u00e4lt keinen Text, den das Programm lesen kann (eingescanntes Bild oder gesch\u00fctzte Datei). Bitten Sie den Lieferanten um die Excel-Datei oder das Original-PDF oder tippen Sie die Nummern ein.", "此PDF没有程序可读取的文字（扫描图片或受保护的文件）。请向供应商索取Excel文件或原始PDF，或手动输入零件号。");
            A("invNothing", "No line with a part reference was found in this file.", "Aucune ligne avec une r\u00e9f\u00e9rence n'a \u00e9t\u00e9 trouv\u00e9e dans ce fichier.", "No se encontr\u00f3 ninguna l\u00ednea con una referencia en este archivo.", "In dieser Datei wurde keine Zeile mit einer Teilenummer gefunden.", "此文件中没有找到含零件号的行。");
            A("invReadError", "The file could not be read: {0}", "Le fichier n'a pas pu \u00eatre lu : {0}", "No se pudo leer el archivo: {0}", "Die Datei konnte nicht gelesen werden: {0}", "无法读取文件：{0}");
            A("invXlsNoReader", "This old Excel format (.xls) could not be opened on this PC. Open it in Excel and save it as .xlsx, then open the .xlsx here.", "Cet ancien format Excel (.xls) n'a pas pu \u00eatre ouvert sur ce PC. Ouvrez-le dans Excel, enregistrez-le en .xlsx, puis ouvrez le .xlsx ici.", "Este formato antiguo de Excel (.xls) no se pudo abrir en este PC. \u00c1bralo en Excel, gu\u00e1rdelo como .xlsx y abra el .xlsx aqu\u00ed.", "Dieses alte Excel-Format (.xls) lie\u00df sich auf diesem PC nicht \u00f6ffnen. In Excel \u00f6ffnen, als .xlsx speichern und die .xlsx hier \u00f6ffnen.", "此电脑无法打开旧版Excel格式（.xls）。请在Excel中打开并另存为.xlsx，再在此打开.xlsx。");
            A("invSaved", "Saved: {0}", "Enregistr\u00e9 : {0}", "Guardado: {0}", "Gespeichert: {0}", "已保存：{0}");
            A("invNothingToSave", "Look up a list first.", "Faites d'abord une recherche.", "Primero haga una b\u00fasqueda.", "Zuerst eine Liste suchen.", "请先查询清单。");
            A("invSheetResult", "Result", "R\u00e9sultat", "Resultado", "Ergebnis", "结果");
            A("invSheetXrefs", "Cross references", "Correspondances", "Referencias cruzadas", "Querverweise", "互换参考");
            A("colInvoiceLine", "Invoice line", "Ligne de la facture", "L\u00ednea de la factura", "Rechnungszeile", "发票行");
            // colFoundAs, colAllXrefs and colXrefCount are column headers and take no values.
            A("colFoundAs", "Found as", "Trouv\u00e9e comme", "Encontrada como", "Gefunden als", "匹配为");
            A("colAllXrefs", "All cross references", "Toutes les correspondances", "Todas las referencias cruzadas", "Alle Querverweise", "全部互换参考");
            A("colXrefCount", "Number of cross references", "Nombre de correspondances", "N\u00famero de referencias cruzadas", "Anzahl Querverweise", "互换数量");
            A("colRelation", "Relation", "Lien", "Relaci\u00f3n", "Beziehung", "关系");
            // relSame, relEq and relNewer are three fixed relation words. They are short phrases
            // without a capital and take no placeholder.
            A("relSame", "same number", "m\u00eame num\u00e9ro", "mismo n\u00famero", "gleiche Nummer", "同号");
            A("relEq", "equivalent (one for one)", "\u00e9quivalent (un pour un)", "equivalente (uno por uno)", "gleichwertig (eins zu eins)", "一对一互换");
            A("relNewer", "replaced by", "remplac\u00e9e par", "reemplazada por", "ersetzt durch", "被替换为");
            A("colXrefsSame", "Cross references (same brand)", "Correspondances (m\u00eame marque)", "Referencias cruzadas (misma marca)", "Querverweise (gleiche Marke)", "互换参考（同品牌）");
            // The singular and plural forms are separate keys. The Chinese column holds identical
            // text in both, since it has no plural form.
            A("moreBrand1", "(+{0} other brand)", "(+{0} autre marque)", "(+{0} otra marca)", "(+{0} andere Marke)", "（另有{0}个其他品牌）");
            A("moreBrands", "(+{0} other brands)", "(+{0} autres marques)", "(+{0} otras marcas)", "(+{0} andere Marken)", "（另有{0}个其他品牌）");
            A("clickForAll", "Click a line to see the cross references of every brand on the right.", "Cliquez sur une ligne pour voir \u00e0 droite les correspondances de toutes les marques.", "Haga clic en una l\u00ednea para ver a la derecha las referencias de todas las marcas.", "Eine Zeile anklicken: rechts erscheinen die Querverweise aller Marken.", "点击一行，右侧显示所有品牌的互换参考。");
            A("colLineNo", "No.", "N\u00b0", "N.\u00ba", "Nr.", "序号");
            A("btnRfq", "Price request (Excel / PDF)...", "Demande de prix (Excel / PDF)...", "Solicitud de precios (Excel / PDF)...", "Preisanfrage (Excel / PDF)...", "询价单（Excel / PDF）...");
            // Three values: {0} is what was saved, then the line count and the count of cross
            // references, in the same order in every column.
            A("rfqSaved", "Price request saved: {0} ({1} lines, {2} cross references to price)", "Demande de prix enregistr\u00e9e : {0} ({1} lignes, {2} correspondances \u00e0 chiffrer)", "Solicitud de precios guardada: {0} ({1} l\u00edneas, {2} referencias cruzadas a cotizar)", "Preisanfrage gespeichert: {0} ({1} Zeilen, {2} Querverweise zum Anbieten)", "询价单已保存：{0}（{1} 行，{2} 个互换号待报价）");
            A("btnSeller", "Supplier details", "Coordonn\u00e9es du fournisseur", "Datos del proveedor", "Lieferantendaten", "供应商信息");
            A("btnCloseSeller", "Close", "Fermer", "Cerrar", "Schlie\u00dfen", "关闭");
            A("btnCopySeller", "Copy", "Copier", "Copiar", "Kopieren", "复制");
            A("sellerTitle", "Supplier / exporter details (from the invoice)", "Coordonn\u00e9es du fournisseur / exportateur (lues sur la facture)", "Datos del proveedor / exportador (de la factura)", "Daten des Lieferanten / Exporteurs (aus der Rechnung)", "供应商/出口商信息（来自发票）");
            A("sellerCopied", "Copied - paste them where you need them.", "Copi\u00e9es - collez-les o\u00f9 vous voulez.", "Copiados - p\u00e9guelos donde los necesite.", "Kopiert - an beliebiger Stelle einf\u00fcgen.", "已复制，可粘贴到需要的地方。");
            A("sellerNone", "No supplier details were found in this file.", "Aucune coordonn\u00e9e de fournisseur trouv\u00e9e dans ce fichier.", "No se encontraron datos del proveedor en este archivo.", "In dieser Datei wurden keine Lieferantendaten gefunden.", "此文件中没有找到供应商信息。");
            A("invSheetSeller", "Supplier", "Fournisseur", "Proveedor", "Lieferant", "供应商");
            // {0} is followed by advice in the same sentence, so whatever fills it should be a
            // clause without its own full stop.
            A("invSaveError", "The file could not be saved: {0}. If it is open in Excel or in the PDF reader, close it there and save again, or choose another name.", "Le fichier n'a pas pu \u00eatre enregistr\u00e9 : {0}. S'il est ouvert dans Excel ou dans le lecteur PDF, fermez-le puis enregistrez \u00e0 nouveau, ou choisissez un autre nom.", "No se pudo guardar el archivo: {0}. Si est\u00e1 abierto en Excel o en el lector de PDF, ci\u00e9rrelo y vuelva a guardar, o elija otro nombre.", "Die Datei konnte nicht gespeichert werden: {0}. Ist sie in Excel oder im PDF-Leser ge\u00f6ffnet, dort schlie\u00dfen und erneut speichern oder einen anderen Namen w\u00e4hlen.", "无法保存文件：{0}。如果该文件已在Excel或PDF阅读器中打开，请先关闭再保存，或换一个文件名。");
            // invLocked and invDenied are clauses with no closing full stop and start lower case
            // in most columns, unlike the full sentences around them.
            A("invLocked", "it is open in another program", "il est ouvert dans un autre programme", "est\u00e1 abierto en otro programa", "sie ist in einem anderen Programm ge\u00f6ffnet", "该文件正被其他程序打开");
            A("invDenied", "Windows refused access (a read-only file or a protected folder)", "Windows a refus\u00e9 l'acc\u00e8s (fichier en lecture seule ou dossier prot\u00e9g\u00e9)", "Windows deneg\u00f3 el acceso (archivo de solo lectura o carpeta protegida)", "Windows hat den Zugriff verweigert (schreibgesch\u00fctzte Datei oder gesch\u00fctzter Ordner)", "Windows拒绝访问（只读文件或受保护的文件夹）");
            A("invBusy", "The file is open in another program (Excel?) that keeps it locked: close it there and try again.", "Le fichier est ouvert dans un autre programme (Excel ?) qui le verrouille : fermez-le puis r\u00e9essayez.", "El archivo est\u00e1 abierto en otro programa (\u00bfExcel?) que lo bloquea: ci\u00e9rrelo y vuelva a intentarlo.", "Die Datei ist in einem anderen Programm ge\u00f6ffnet (Excel?), das sie sperrt: dort schlie\u00dfen und erneut versuchen.", "该文件正被其他程序（Excel？）打开并锁定：请先关闭后再试。");
            A("invDamaged", "The file is damaged or incomplete (a download or an e-mail attachment cut short?): ask the supplier to send it again.", "Le fichier est endommag\u00e9 ou incomplet (t\u00e9l\u00e9chargement ou pi\u00e8ce jointe interrompu ?) : demandez au fournisseur de le renvoyer.", "El archivo est\u00e1 da\u00f1ado o incompleto (\u00bfdescarga o adjunto interrumpido?): pida al proveedor que lo env\u00ede de nuevo.", "Die Datei ist besch\u00e4digt oder unvollst\u00e4ndig (abgebrochener Download oder Anhang?): den Lieferanten bitten, sie erneut zu senden.", "文件已损坏或不完整（下载或邮件附件中断？）：请让供应商重新发送。");
            // The size limit appears as fixed text in all five columns ("64 MB", "64 Mo"), so a
            // different limit means editing each version here.
            A("invTooLarge", "The file is too large to read here (over 64 MB of content): save the invoice sheet alone as a new file and open that one.", "Le fichier est trop volumineux pour \u00eatre lu ici (plus de 64 Mo de contenu) : enregistrez la feuille de la facture seule dans un nouveau fichier et ouvrez celui-ci.", "El archivo es demasiado grande para leerlo aqu\u00ed (m\u00e1s de 64 MB de contenido): guarde solo la hoja de la factura en un archivo nuevo y \u00e1bralo.", "Die Datei ist zu gro\u00df, um hier gelesen zu werden (\u00fcber 64 MB Inhalt): nur das Rechnungsblatt als neue Datei speichern und diese \u00f6ffnen.", "文件太大，无法在此读取（内容超过64 MB）：请将发票工作表单独另存为新文件后再打开。");
            A("invPdfHeavy", "This PDF takes too much work to read here: ask the supplier for the Excel file, or print the PDF again to a new PDF and open that one.", "Ce PDF demande trop de travail pour \u00eatre lu ici : demandez le fichier Excel au fournisseur, ou r\u00e9imprimez le PDF dans un nouveau PDF et ouvrez celui-ci.", "Este PDF requiere demasiado trabajo para leerlo aqu\u00ed: pida el archivo Excel al proveedor, o vuelva a imprimir el PDF en un PDF nuevo y abra ese.", "Dieses PDF ist hier zu aufwendig zu lesen: Bitten Sie den Lieferanten um die Excel-Datei, oder drucken Sie das PDF erneut in ein neues PDF und \u00f6ffnen Sie dieses.", "此PDF在此读取的工作量过大：请向供应商索取Excel文件，或将该PDF重新打印为新的PDF后再打开。");
            A("invPicture", "This file is a picture (a photo or a scan), not a table: the program cannot read the references in it. Ask the supplier for the Excel file or the original PDF, or type the references.", "Ce fichier est une image (photo ou scan), pas un tableau : le programme ne peut pas y lire les r\u00e9f\u00e9rences. Demandez au fournisseur le fichier Excel ou le PDF d'origine, ou tapez les r\u00e9f\u00e9rences.", "Este archivo es una imagen (foto o escaneo), no una tabla: el programa no puede leer sus referencias. Pida al proveedor el archivo Excel o el PDF original, o escriba las referencias.", "Diese Datei ist ein Bild (Foto oder Scan), keine Tabelle: Das Programm kann die Nummern darin nicht lesen. Bitten Sie den Lieferanten um die Excel-Datei oder das Original-PDF oder tippen Sie die Nummern ein.", "此文件是图片（照片或扫描件），不是表格：程序无法读取其中的零件号。请向供应商索取Excel文件或原始PDF，或手动输入零件号。");
            A("invOldWord", "This is an old Word file (.doc), which the program cannot read. Open it in Word, save a copy as Word Document (.docx) and open that copy.", "C'est un ancien fichier Word (.doc), que le programme ne sait pas lire. Ouvrez-le dans Word, enregistrez une copie au format Document Word (.docx) et ouvrez cette copie.", "Es un archivo antiguo de Word (.doc), que el programa no puede leer. \u00c1bralo en Word, guarde una copia como Documento de Word (.docx) y abra esa copia.", "Dies ist eine alte Word-Datei (.doc), die das Programm nicht lesen kann. \u00d6ffnen Sie sie in Word, speichern Sie eine Kopie als Word-Dokument (.docx) und \u00f6ffnen Sie diese Kopie.", "这是旧版 Word 文件（.doc），程序无法读取。请在 Word 中打开，另存为 Word 文档（.docx），然后打开该副本。");
            A("invRtf", "This is a rich-text document (.rtf). Open it in Word, save a copy as Word Document (.docx) and open that copy.", "C'est un document texte enrichi (.rtf). Ouvrez-le dans Word, enregistrez une copie au format Document Word (.docx) et ouvrez cette copie.", "Es un documento de texto enriquecido (.rtf). \u00c1bralo en Word, guarde una copia como Documento de Word (.docx) y abra esa copia.", "Dies ist ein Rich-Text-Dokument (.rtf). \u00d6ffnen Sie es in Word, speichern Sie eine Kopie als Word-Dokument (.docx) und \u00f6ffnen Sie diese Kopie.", "这是 RTF 文档（.rtf）。请在 Word 中打开，另存为 Word 文档（.docx），然后打开该副本。");
            A("invOpenDocument", "This is a LibreOffice / OpenOffice file (.ods or .odt). Save a copy as Excel (.xlsx) or Word (.docx) and open that copy.", "C'est un fichier LibreOffice / OpenOffice (.ods ou .odt). Enregistrez une copie au format Excel (.xlsx) ou Word (.docx) et ouvrez cette copie.", "Es un archivo de LibreOffice / OpenOffice (.ods u .odt). Guarde una copia como Excel (.xlsx) o Word (.docx) y abra esa copia.", "Dies ist eine LibreOffice-/OpenOffice-Datei (.ods oder .odt). Speichern Sie eine Kopie als Excel (.xlsx) oder Word (.docx) und \u00f6ffnen Sie diese Kopie.", "这是 LibreOffice / OpenOffice 文件（.ods 或 .odt）。请另存为 Excel（.xlsx）或 Word（.docx）副本后再打开。");
            A("invWordProtected", "This Word file is protected by a password or saved in an old format, so the program cannot read it. Open it in Word, save a copy as Word Document (.docx) without a password and open that copy.", "Ce fichier Word est prot\u00e9g\u00e9 par un mot de passe ou enregistr\u00e9 dans un ancien format : le programme ne peut pas le lire. Ouvrez-le dans Word, enregistrez une copie au format Document Word (.docx) sans mot de passe et ouvrez cette copie.", "Este archivo de Word est\u00e1 protegido con contrase\u00f1a o guardado en un formato antiguo, y el programa no puede leerlo. \u00c1bralo en Word, guarde una copia como Documento de Word (.docx) sin contrase\u00f1a y abra esa copia.", "Diese Word-Datei ist mit einem Kennwort gesch\u00fctzt oder in einem alten Format gespeichert; das Programm kann sie nicht lesen. \u00d6ffnen Sie sie in Word, speichern Sie eine Kopie als Word-Dokument (.docx) ohne Kennwort und \u00f6ffnen Sie diese Kopie.", "此 Word 文件受密码保护或以旧格式保存，程序无法读取。请在 Word 中打开，另存为不带密码的 Word 文档（.docx），然后打开该副本。");
            // {0} is the number of rows read. invTruncated further down has a similar opening but
            // ends with a different suggestion.
            A("invListCut", "Only the first {0} rows of this file were read: it is too long. Split the file and import the rest separately.", "Seules les {0} premi\u00e8res lignes de ce fichier ont \u00e9t\u00e9 lues : il est trop long. Coupez le fichier en plusieurs parties et importez le reste s\u00e9par\u00e9ment.", "Solo se leyeron las primeras {0} filas de este archivo: es demasiado largo. Divida el archivo e importe el resto por separado.", "Nur die ersten {0} Zeilen dieser Datei wurden gelesen, weil sie zu lang ist. Teilen Sie die Datei und importieren Sie den Rest getrennt.", "只读取了此文件的前 {0} 行：文件太长。请拆分文件，其余部分另行导入。");
            // {0} is the sheet that was read and {1} the list of sheets left out. French and
            // Spanish put guillemets around {0}, German puts low-high quotes around it.
            A("invOtherSheets", "Only the sheet \"{0}\" was read. Sheets with rows that were not read: {1}.", "Seule la feuille \u00ab {0} \u00bb a \u00e9t\u00e9 lue. Feuilles contenant des lignes qui n'ont pas \u00e9t\u00e9 lues : {1}.", "Solo se ley\u00f3 la hoja \u00ab{0}\u00bb. Hojas con filas que no se leyeron: {1}.", "Nur das Blatt \u201e{0}\u201c wurde gelesen. Nicht gelesene Bl\u00e4tter mit Zeilen: {1}.", "只读取了工作表\u201c{0}\u201d。未读取的含数据工作表：{1}。");
            A("invListSkipped", "Rows left out because they are not rows of the list (a title, a date, a note, a total or a signature line): {0}.", "Lignes ignor\u00e9es car elles ne font pas partie de la liste (titre, date, note, total ou ligne de signature) : {0}.", "Filas omitidas porque no forman parte de la lista (t\u00edtulo, fecha, nota, total o l\u00ednea de firma): {0}.", "Ausgelassene Zeilen, die nicht zur Liste geh\u00f6ren (Titel, Datum, Hinweis, Summe oder Unterschriftszeile): {0}.", "因不属于清单而跳过的行（标题、日期、备注、合计或签名行）：{0}。");
            // A fragment for the end of a shortened list, with the number of remaining items in
            // {0}.
            A("invAndMore", "and {0} more", "et {0} de plus", "y {0} m\u00e1s", "und noch {0}", "以及另外 {0} 个");
            A("invXlsSheets", "This old Excel file (.xls) has rows on several sheets ({0}), and the program cannot tell which sheet is the list and which is hidden or old. Open it in Excel, save it as an Excel workbook (.xlsx) and import that file.", "Cet ancien fichier Excel (.xls) contient des lignes sur plusieurs feuilles ({0}) et le programme ne peut pas savoir laquelle est la liste et laquelle est masqu\u00e9e ou ancienne. Ouvrez-le dans Excel, enregistrez-le comme classeur Excel (.xlsx) et importez ce fichier.", "Este archivo antiguo de Excel (.xls) tiene filas en varias hojas ({0}) y el programa no puede saber cu\u00e1l es la lista y cu\u00e1l est\u00e1 oculta o es antigua. \u00c1bralo en Excel, gu\u00e1rdelo como libro de Excel (.xlsx) e importe ese archivo.", "Diese alte Excel-Datei (.xls) hat Zeilen auf mehreren Bl\u00e4ttern ({0}); das Programm kann nicht erkennen, welches Blatt die Liste ist und welches ausgeblendet oder alt ist. In Excel \u00f6ffnen, als Excel-Arbeitsmappe (.xlsx) speichern und diese Datei importieren.", "此旧版 Excel 文件（.xls）有多个工作表含有数据（{0}），程序无法判断哪个是清单、哪个是隐藏的或旧的。请在 Excel 中打开，另存为 Excel 工作簿（.xlsx），然后导入该文件。");
            A("invListNotText", "This file is not a list the program can read here. Use an Excel workbook (.xlsx), a Word table (.docx) or a CSV / text file.", "Ce fichier n'est pas une liste que le programme peut lire ici. Utilisez un classeur Excel (.xlsx), un tableau Word (.docx) ou un fichier CSV / texte.", "Este archivo no es una lista que el programa pueda leer aqu\u00ed. Use un libro de Excel (.xlsx), una tabla de Word (.docx) o un archivo CSV / de texto.", "Diese Datei ist keine Liste, die das Programm hier lesen kann. Verwenden Sie eine Excel-Arbeitsmappe (.xlsx), eine Word-Tabelle (.docx) oder eine CSV-/Textdatei.", "此文件不是程序可在此读取的清单。请使用 Excel 工作簿（.xlsx）、Word 表格（.docx）或 CSV / 文本文件。");
            A("invTruncated", "Only the first {0} lines of this file were read (an invoice is far shorter: was it a stock list?).", "Seules les {0} premi\u00e8res lignes de ce fichier ont \u00e9t\u00e9 lues (une facture est bien plus courte : \u00e9tait-ce une liste de stock ?).", "Solo se leyeron las primeras {0} l\u00edneas de este archivo (una factura es mucho m\u00e1s corta: \u00bfera una lista de existencias?).", "Nur die ersten {0} Zeilen dieser Datei wurden gelesen (eine Rechnung ist viel k\u00fcrzer: war es eine Lagerliste?).", "只读取了此文件的前 {0} 行（发票通常短得多：这是库存清单吗？）。");
            A("invWebPage", "This file is a web page or an XML file with an Excel name, and it holds no table the program can read: open it in Excel, save it as an Excel workbook (.xlsx) and open that one.", "Ce fichier est une page web ou un fichier XML portant un nom Excel, sans tableau lisible par le programme : ouvrez-le dans Excel, enregistrez-le comme classeur Excel (.xlsx) et ouvrez celui-ci.", "Este archivo es una p\u00e1gina web o un archivo XML con nombre de Excel, sin ninguna tabla que el programa pueda leer: \u00e1bralo en Excel, gu\u00e1rdelo como libro de Excel (.xlsx) y abra ese.", "Diese Datei ist eine Webseite oder eine XML-Datei mit Excel-Namen ohne Tabelle, die das Programm lesen kann: In Excel \u00f6ffnen, als Excel-Arbeitsmappe (.xlsx) speichern und diese \u00f6ffnen.", "此文件是网页或带有Excel文件名的XML文件，其中没有程序可读取的表格：请在Excel中打开，另存为Excel工作簿（.xlsx）后再打开。");
            A("invNotTable", "This file is not a table or a text the program can read (Excel, CSV, PDF): open the invoice itself.", "Ce fichier n'est ni un tableau ni un texte lisible par le programme (Excel, CSV, PDF) : ouvrez la facture elle-m\u00eame.", "Este archivo no es una tabla ni un texto legible por el programa (Excel, CSV, PDF): abra la factura misma.", "Diese Datei ist keine Tabelle und kein Text, den das Programm lesen kann (Excel, CSV, PDF): \u00d6ffnen Sie die Rechnung selbst.", "此文件不是程序可读取的表格或文本（Excel、CSV、PDF）：请打开发票文件本身。");
            A("invProtected", "This PDF is protected (encrypted): the program cannot read its text. Ask the supplier for the Excel file or a PDF without protection, or type the references.", "Ce PDF est prot\u00e9g\u00e9 (chiffr\u00e9) : le programme ne peut pas lire son texte. Demandez au fournisseur le fichier Excel ou un PDF sans protection, ou tapez les r\u00e9f\u00e9rences.", "Este PDF est\u00e1 protegido (cifrado): el programa no puede leer su texto. Pida al proveedor el archivo Excel o un PDF sin protecci\u00f3n, o escriba las referencias.", "Dieses PDF ist gesch\u00fctzt (verschl\u00fcsselt): Das Programm kann seinen Text nicht lesen. Bitten Sie den Lieferanten um die Excel-Datei oder ein PDF ohne Schutz oder tippen Sie die Nummern ein.", "此PDF受保护（已加密）：程序无法读取其文字。请向供应商索取Excel文件或未加保护的PDF，或手动输入零件号。");
            // supplier documents and the containers list
            A("btnDocs", "Documents...", "Documents...", "Documentos...", "Dokumente...", "单据...");
            // This heading and the entries after it up to docBooking belong to the document list.
            A("docTitle", "Supplier documents (invoices, B/L, bank, customs)", "Documents fournisseurs (factures, B/L, banque, douane)", "Documentos del proveedor (facturas, B/L, banco, aduana)", "Lieferantendokumente (Rechnungen, B/L, Bank, Zoll)", "供应商单据（发票、提单、银行、海关）");
            A("docSuppliers", "Suppliers / exporters", "Fournisseurs / exportateurs", "Proveedores / exportadores", "Lieferanten / Exporteure", "供应商/出口商");
            A("docNewSupplier", "New supplier...", "Nouveau fournisseur...", "Nuevo proveedor...", "Neuer Lieferant...", "新建供应商...");
            A("docNewSupplierAsk", "Name of the supplier / exporter:", "Nom du fournisseur / exportateur :", "Nombre del proveedor / exportador:", "Name des Lieferanten / Exporteurs:", "供应商/出口商名称：");
            A("docAdd", "Add files...", "Ajouter des fichiers...", "A\u00f1adir archivos...", "Dateien hinzuf\u00fcgen...", "添加文件...");
            A("docOpen", "Open", "Ouvrir", "Abrir", "\u00d6ffnen", "打开");
            A("docType", "Type...", "Type...", "Tipo...", "Art...", "类型...");
            A("docNote", "Note...", "Note...", "Nota...", "Notiz...", "备注...");
            A("docRemove", "Remove", "Retirer", "Quitar", "Entfernen", "移除");
            A("docFolder", "Show the folder", "Afficher le dossier", "Mostrar la carpeta", "Ordner zeigen", "打开文件夹");
            A("docTrack", "Track from the B/L", "Suivre depuis le B/L", "Seguir desde el B/L", "\u00dcber B/L verfolgen", "按提单追踪");
            A("docColType", "Document", "Document", "Documento", "Dokument", "单据");
            A("docColFile", "File", "Fichier", "Archivo", "Datei", "文件");
            A("docColAdded", "Added", "Ajout\u00e9 le", "A\u00f1adido", "Hinzugef\u00fcgt", "添加时间");
            A("docColNote", "Note", "Note", "Nota", "Notiz", "备注");
            A("docChecklist", "Import file:", "Dossier d'importation :", "Expediente de importaci\u00f3n:", "Importakte:", "进口单据：");
            // {0} is the number of files. The "(s)" form covers one and many in one text.
            A("docAdded", "{0} file(s) added (copied; the originals stay where they are).", "{0} fichier(s) ajout\u00e9(s) (copi\u00e9s ; les originaux restent \u00e0 leur place).", "{0} archivo(s) a\u00f1adido(s) (copiados; los originales siguen en su sitio).", "{0} Datei(en) hinzugef\u00fcgt (kopiert; die Originale bleiben, wo sie sind).", "已添加 {0} 个文件（复制；原文件保留在原处）。");
            A("docPick", "Select a file first.", "S\u00e9lectionnez d'abord un fichier.", "Seleccione primero un archivo.", "Zuerst eine Datei ausw\u00e4hlen.", "请先选择一个文件。");
            // The folder name _removed appears literally in every column, here and in docRemoved,
            // so renaming the folder means editing both keys.
            A("docRemoveAsk", "Remove {0} from this supplier's documents? It is moved to the _removed folder, not deleted.", "Retirer {0} des documents de ce fournisseur\u202f? Il est d\u00e9plac\u00e9 dans le dossier _removed, pas supprim\u00e9.", "\u00bfQuitar {0} de los documentos de este proveedor? Se mueve a la carpeta _removed, no se borra.", "{0} aus den Dokumenten dieses Lieferanten entfernen? Die Datei kommt in den Ordner _removed und wird nicht gel\u00f6scht.", "从此供应商单据中移除 {0}？文件将移到 _removed 文件夹，不会删除。");
            A("docRemoved", "Moved to the _removed folder.", "D\u00e9plac\u00e9 dans le dossier _removed.", "Movido a la carpeta _removed.", "In den Ordner _removed verschoben.", "已移到 _removed 文件夹。");
            A("docNoBl", "No B/L in this supplier's documents: add the B/L file (or set the type of a file to B/L).", "Aucun B/L dans les documents de ce fournisseur\u202f: ajoutez le fichier du B/L (ou donnez le type B/L \u00e0 un fichier).", "No hay B/L en los documentos de este proveedor: a\u00f1ada el archivo del B/L (o asigne el tipo B/L a un archivo).", "Kein B/L in den Dokumenten dieses Lieferanten: B/L-Datei hinzuf\u00fcgen (oder einer Datei die Art B/L geben).", "此供应商单据中没有提单：请添加提单文件（或把某文件类型设为提单）。");
            A("docNoNumber", "No B/L or container number was found in this file. Open it and copy the number by hand.", "Aucun num\u00e9ro de B/L ni de conteneur trouv\u00e9 dans ce fichier. Ouvrez-le et copiez le num\u00e9ro \u00e0 la main.", "No se encontr\u00f3 ning\u00fan n\u00famero de B/L ni de contenedor en este archivo. \u00c1bralo y copie el n\u00famero a mano.", "In dieser Datei wurde keine B/L- oder Containernummer gefunden. Datei \u00f6ffnen und Nummer von Hand kopieren.", "此文件中没有找到提单号或集装箱号。请打开文件手动复制号码。");
            A("docNoText", "This file holds no text the program can read (a scan, a picture or a protected file): open it and copy the number by hand.", "Ce fichier ne contient pas de texte lisible par le programme (scan, image ou fichier prot\u00e9g\u00e9) : ouvrez-le et copiez le num\u00e9ro \u00e0 la main.", "Este archivo no contiene texto legible (escaneo, imagen o archivo protegido): \u00e1bralo y copie el n\u00famero a mano.", "Diese Datei enth\u00e4lt keinen lesbaren Text (Scan, Bild oder gesch\u00fctzte Datei): Datei \u00f6ffnen und Nummer von Hand kopieren.", "此文件没有可读取的文字（扫描件、图片或受保护的文件）：请打开文件手动复制号码。");
            // {0} is the copied number and {1} the name of the tracking page. The key combination
            // is named in each column, "Strg+V" in German.
            A("docTracked", "{0} copied - the {1} tracking page is opening: click in its search box and paste (Ctrl+V).", "{0} copi\u00e9 - la page de suivi {1} s'ouvre : cliquez dans sa case de recherche et collez (Ctrl+V).", "{0} copiado - se abre la p\u00e1gina de seguimiento de {1}: haga clic en su casilla de b\u00fasqueda y pegue (Ctrl+V).", "{0} kopiert - die Verfolgungsseite von {1} \u00f6ffnet sich: ins Suchfeld klicken und einf\u00fcgen (Strg+V).", "已复制 {0} —— 正在打开 {1} 的追踪页面：点击搜索框并粘贴（Ctrl+V）。");
            A("docAnyLine", "track-trace.com (all lines)", "track-trace.com (toutes compagnies)", "track-trace.com (todas las navieras)", "track-trace.com (alle Reedereien)", "track-trace.com（所有船公司）");
            A("docContainer", "Container", "Conteneur", "Contenedor", "Container", "集装箱");
            A("docFromList", "added from the Parts list", "ajout\u00e9 depuis la liste de pi\u00e8ces", "a\u00f1adido desde la lista de piezas", "aus der Teileliste hinzugef\u00fcgt", "从零件清单添加");
            A("docNoIms", "The documents need the inventory folder, which could not be opened.", "Les documents ont besoin du dossier de l'inventaire, qui n'a pas pu \u00eatre ouvert.", "Los documentos necesitan la carpeta del inventario, que no se pudo abrir.", "Die Dokumente brauchen den Inventarordner, der nicht ge\u00f6ffnet werden konnte.", "单据需要库存文件夹，但无法打开。");
            // The file name documents.tsv is written into all five columns. It has to match the
            // file that is really written.
            A("docWriteError", "The change could not be saved: {0}. If documents.tsv is open in Excel, close it and try again.", "La modification n'a pas pu \u00eatre enregistr\u00e9e : {0}. Si documents.tsv est ouvert dans Excel, fermez-le puis r\u00e9essayez.", "No se pudo guardar el cambio: {0}. Si documents.tsv est\u00e1 abierto en Excel, ci\u00e9rrelo y vuelva a intentarlo.", "Die \u00c4nderung konnte nicht gespeichert werden: {0}. Ist documents.tsv in Excel ge\u00f6ffnet, dort schlie\u00dfen und erneut versuchen.", "无法保存更改：{0}。如果documents.tsv已在Excel中打开，请先关闭再试。");
            A("docExeRefused", "{0} is a program, not a document: it was not added (a supplier never needs to send one).", "{0} est un programme, pas un document : il n'a pas \u00e9t\u00e9 ajout\u00e9 (un fournisseur n'a jamais besoin d'en envoyer).", "{0} es un programa, no un documento: no se a\u00f1adi\u00f3 (un proveedor nunca necesita enviar uno).", "{0} ist ein Programm, kein Dokument: Es wurde nicht hinzugef\u00fcgt (ein Lieferant muss nie eines schicken).", "{0} 是程序而不是单据：未添加（供应商从不需要发送程序）。");
            A("docExeOpen", "{0} is a program, not a document: it is not started. Its folder is shown instead.", "{0} est un programme, pas un document : il n'est pas lanc\u00e9. Son dossier est affich\u00e9 \u00e0 la place.", "{0} es un programa, no un documento: no se ejecuta. Se muestra su carpeta.", "{0} ist ein Programm, kein Dokument: Es wird nicht gestartet. Stattdessen wird sein Ordner gezeigt.", "{0} 是程序而不是单据：不会运行，改为显示其所在文件夹。");
            A("docNotOpened", "{0} is not a type the program opens (only documents, pictures, archives and mail): it is not started. Its folder is shown instead.", "{0} n'est pas un type que le programme ouvre (seulement documents, images, archives et courrier) : il n'est pas lanc\u00e9. Son dossier est affich\u00e9 \u00e0 la place.", "{0} no es un tipo que el programa abra (solo documentos, im\u00e1genes, archivos comprimidos y correo): no se ejecuta. Se muestra su carpeta.", "{0} ist kein Typ, den das Programm \u00f6ffnet (nur Dokumente, Bilder, Archive und E-Mail): Es wird nicht gestartet. Stattdessen wird sein Ordner gezeigt.", "{0} 不是程序会打开的文件类型（仅限文档、图片、压缩包和邮件）：不会运行，改为显示其所在文件夹。");
            A("docHelper", "{0} is a file Windows or Office makes by itself (not a document): it was not added.", "{0} est un fichier cr\u00e9\u00e9 automatiquement par Windows ou Office (pas un document) : il n'a pas \u00e9t\u00e9 ajout\u00e9.", "{0} es un archivo que Windows u Office crean solos (no es un documento): no se a\u00f1adi\u00f3.", "{0} ist eine Datei, die Windows oder Office selbst anlegt (kein Dokument): Sie wurde nicht hinzugef\u00fcgt.", "{0} 是Windows或Office自动生成的文件（不是单据）：未添加。");
            A("docTrackFromBl", "The selected file is not a B/L: the supplier's B/L is read instead.", "Le fichier s\u00e9lectionn\u00e9 n'est pas un B/L : le B/L du fournisseur est lu \u00e0 la place.", "El archivo seleccionado no es un B/L: se lee en su lugar el B/L del proveedor.", "Die ausgew\u00e4hlte Datei ist kein B/L: Stattdessen wird das B/L des Lieferanten gelesen.", "所选文件不是提单：改为读取该供应商的提单。");
            // {0} is the file name, placed at the start of the sentence in every column.
            A("docOutside", "{0} is outside the program's data folder: it is not opened.", "{0} est en dehors du dossier de donn\u00e9es du programme : il n'est pas ouvert.", "{0} est\u00e1 fuera de la carpeta de datos del programa: no se abre.", "{0} liegt au\u00dferhalb des Datenordners des Programms: Die Datei wird nicht ge\u00f6ffnet.", "{0} 不在程序的数据文件夹内：不予打开。");
            A("docBlShort", "B/L", "B/L", "B/L", "B/L", "提单");
            A("docBooking", "Booking", "R\u00e9servation (booking)", "Reserva (booking)", "Buchung (Booking)", "订舱号");
            // The document-type entries share the docT_ prefix. Nothing in this class builds a
            // docT_ key, unlike the t_ keys that TypeName reads.
            A("docT_proforma", "Proforma invoice", "Facture proforma", "Factura proforma", "Proformarechnung", "形式发票");
            A("docT_invoice", "Commercial invoice", "Facture commerciale", "Factura comercial", "Handelsrechnung", "商业发票");
            A("docT_bl", "B/L (bill of lading)", "B/L (connaissement)", "B/L (conocimiento de embarque)", "B/L (Konnossement)", "提单");
            A("docT_packing", "Packing list", "Liste de colisage", "Lista de empaque", "Packliste", "装箱单");
            A("docT_delivery", "Delivery note", "Bon de livraison", "Albar\u00e1n de entrega", "Lieferschein", "送货单");
            A("docT_origin", "Certificate of origin", "Certificat d'origine", "Certificado de origen", "Ursprungszeugnis", "原产地证");
            A("docT_bank", "Bank (SWIFT, transfer, statement)", "Banque (SWIFT, virement, relev\u00e9)", "Banco (SWIFT, transferencia, extracto)", "Bank (SWIFT, \u00dcberweisung, Auszug)", "银行（SWIFT、汇款、对账单）");
            A("docT_domiciliation", "Bank domiciliation", "Domiciliation bancaire", "Domiciliaci\u00f3n bancaria", "Bankdomizilierung", "银行备案");
            A("docT_insurance", "Insurance", "Assurance", "Seguro", "Versicherung", "保险");
            // The codes in parentheses are not translated and appear the same in all five columns.
            A("docT_customs", "Customs (D10, DAU)", "Douane (D10, DAU)", "Aduana (D10, DAU)", "Zoll (D10, DAU)", "海关（D10、DAU）");
            A("docT_other", "Other", "Autre", "Otro", "Sonstiges", "其他");
            A("cmpNewest", "Newest number: {0}", "Num\u00e9ro le plus r\u00e9cent : {0}", "N\u00famero m\u00e1s reciente: {0}", "Neueste Nummer: {0}", "最新号码：{0}");
            // Same texts as inStock below in four columns; only the Chinese versions differ, one
            // with a leading character the other lacks. The two keys are independent, so each can
            // change alone.
            A("cmpStock", "In stock: {0}", "En stock : {0}", "En stock: {0}", "Auf Lager: {0}", "库存：{0}");
            A("cmpXrefs", "Cross references ({0}):", "Correspondances ({0}) :", "Referencias cruzadas ({0}):", "Querverweise ({0}):", "互换参考（{0}）：");
            A("cmpNone", "No cross reference known.", "Aucune correspondance connue.", "Ninguna referencia cruzada conocida.", "Kein Querverweis bekannt.", "没有已知的互换参考。");
            A("cmpFull", "Double-click the line for the full details.", "Double-cliquez la ligne pour le d\u00e9tail complet.", "Doble clic en la l\u00ednea para el detalle completo.", "Doppelklick auf die Zeile f\u00fcr alle Details.", "双击该行查看完整详情。");
            A("noRef", "no reference on the invoice", "pas de r\u00e9f\u00e9rence sur la facture", "sin referencia en la factura", "keine Nummer auf der Rechnung", "发票上无零件号");
            A("dropHint", "Drop an Excel, Word, PDF or picture file here, or paste a copied screenshot with Ctrl+V.", "D\u00e9posez ici un fichier Excel, Word, PDF ou une image, ou collez une capture d'\u00e9cran avec Ctrl+V.", "Suelte aqu\u00ed un archivo Excel, Word, PDF o una imagen, o pegue una captura de pantalla con Ctrl+V.", "Excel-, Word-, PDF- oder Bilddatei hierher ziehen oder einen Screenshot mit Strg+V einf\u00fcgen.", "可将 Excel、Word、PDF 或图片文件拖到此处，或按 Ctrl+V 粘贴已复制的截图。");
            A("btnStock", "Stock...", "Stock...", "Stock...", "Lager...", "库存...");
            // The expected line layout, reference then a semicolon then a quantity, is described
            // in every column with the same separator.
            A("stockTitle", "Stock file (CSV or text: reference ; quantity on each line)", "Fichier de stock (CSV ou texte : r\u00e9f\u00e9rence ; quantit\u00e9 par ligne)", "Archivo de stock (CSV o texto: referencia ; cantidad por l\u00ednea)", "Lagerdatei (CSV oder Text: Nummer ; Menge pro Zeile)", "库存文件（CSV或文本：每行 零件号 ; 数量）");
            A("stockLoaded", "stock: {0} refs", "stock : {0} r\u00e9f.", "stock: {0} ref.", "Lager: {0} Nr.", "库存：{0} 个");
            A("inStock", "In stock: {0}", "En stock : {0}", "En stock: {0}", "Auf Lager: {0}", "有库存：{0}");
            // {0} is the other number the stock is held under and {1} the quantity; the Chinese
            // column keeps that order.
            A("inStockAlt", "In stock as {0}: {1}", "En stock sous {0} : {1}", "En stock como {0}: {1}", "Auf Lager als {0}: {1}", "以 {0} 有库存：{1}");
            // equipment types
            A("t_excavator", "Excavator", "Pelle hydraulique", "Excavadora", "Bagger", "挖掘机");
            A("t_wheel_loader", "Wheel loader", "Chargeuse sur pneus", "Cargadora de ruedas", "Radlader", "轮式装载机");
            A("t_dozer", "Bulldozer", "Bulldozer", "Bulldozer", "Planierraupe", "推土机");
            A("t_grader", "Motor grader", "Niveleuse", "Motoniveladora", "Grader", "平地机");
            A("t_roller", "Roller", "Compacteur", "Compactador", "Walze", "压路机");
            A("t_backhoe_loader", "Backhoe loader", "Tractopelle", "Retroexcavadora", "Baggerlader", "挖掘装载机");
            A("t_genset", "Generator set", "Groupe électrogène", "Grupo electrógeno", "Stromaggregat", "发电机组");
            A("t_dump_truck", "Dump truck", "Tombereau", "Volquete", "Muldenkipper", "自卸车");
            A("t_compressor", "Compressor", "Compresseur", "Compresor", "Kompressor", "空压机");
            A("t_wheel_excavator", "Wheel excavator", "Pelle sur pneus", "Excavadora de ruedas", "Mobilbagger", "轮式挖掘机");
            A("t_crane", "Crane", "Grue", "Grúa", "Kran", "起重机");
            A("t_bus", "Bus", "Autobus", "Autobús", "Bus", "客车");
            A("t_mini_excavator", "Mini excavator", "Mini-pelle", "Miniexcavadora", "Minibagger", "小型挖掘机");
            A("t_truck", "Truck", "Camion", "Camión", "Lkw", "卡车");
            // TypeName uses this entry for a null or empty code, so removing it would make such
            // codes come back unchanged.
            A("t_other", "Other", "Autre", "Otro", "Sonstige", "其他");
            A("t_telehandler", "Telehandler", "Chariot télescopique", "Manipulador telescópico", "Teleskoplader", "伸缩臂叉装机");
            A("t_drill", "Drill rig", "Foreuse", "Perforadora", "Bohrgerät", "钻机");
            A("t_skid_steer", "Skid steer", "Chargeuse compacte", "Minicargadora", "Kompaktlader", "滑移装载机");
            A("t_forklift", "Forklift", "Chariot élévateur", "Montacargas", "Gabelstapler", "叉车");
            A("t_pump", "Pump unit", "Groupe motopompe", "Motobomba", "Pumpenaggregat", "泵组");
            // These four calls run after every entry above. If they write a key already used here
            // through A, the indexer assignment means their text replaces the one above.
            ImsText.Add();
            PalText.Add();
            ErpText.Add();
            TradeFairsText.Add();
        }

        // the displayed name of an equipment type, by its code
        public static string TypeName(string code)
        {
            // A null or empty code becomes "t_other". For example, "dozer" becomes "t_dozer" and
            // "" becomes "t_other".
            string key = "t_" + (string.IsNullOrEmpty(code) ? "other" : code);
            string[] a;
            // If the key is not in the table, the code comes back unchanged, not with its prefix:
            // "tractor" returns "tractor". Because the lookup is case-sensitive, "Dozer" also
            // comes back as "Dozer".
            return ui.TryGetValue(key, out a)
                ? AdditionalUiLanguages.Select(a, Cur) : code;
        }

        // the language choice is remembered on THIS PC, so it does not reset to
        // English every time the program is reopened
        internal static string SettingsFile()
        {
            // When BesideTestFolder gives a path, the setting lives beside the ImsStore override
            // folder and the per-user folder is not used at all.
            string beside = BesideTestFolder("ValroLor-language.txt");
            if (beside != null) return beside;
            // The default place is a BrivaDor folder under the roaming application-data folder of
            // the signed-in Windows user, so each user on a PC keeps a separate choice.
            string folder = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "BrivaDor");
            return Path.Combine(folder, "ValroLor-language.txt");
        }

        /// <summary>
        /// Builds a file path in the parent folder of ImsStore.Override. It returns null when there
        /// is no override, which makes SettingsFile fall back to the per-user folder.
        /// </summary>
        internal static string BesideTestFolder(string name)
        {
            string ov = ImsStore.Override;
            if (ov == null) return null;
            // GetFullPath resolves a relative override against the process's current directory and
            // throws on an invalid path. That exception reaches SettingsFile's callers, and
            // LoadSetting, SaveSetting and FollowWindowsLanguage each catch it.
            string fullPath = Path.GetFullPath(ov);
            // Trailing separators are trimmed first; otherwise GetDirectoryName would return the
            // folder itself rather than its parent. For example, "C:\data\ims\" becomes
            // "C:\data\ims", its parent is "C:\data", and the result is
            // "C:\data\ValroLor-language.txt".
            string parent = Path.GetDirectoryName(
                fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // When GetDirectoryName gives null or an empty string, the name is combined with the
            // full path itself.
            return Path.Combine(string.IsNullOrEmpty(parent) ? fullPath : parent, name);
        }

        /// <summary>
        /// Sets Cur from the saved code and otherwise leaves it alone. A missing, unreadable or
        /// unrecognised file keeps whatever Cur already holds.
        /// </summary>
        public static void LoadSetting()
        {
            try
            {
                string file = SettingsFile();
                if (File.Exists(file))
                {
                    // ReadAllText takes the whole file, and Trim strips the surrounding whitespace
                    // and line breaks. So a file holding "de" followed by a newline gives index 3,
                    // while "DE" or "german" gives -1.
                    int i = Array.IndexOf(Codes, File.ReadAllText(file).Trim());
                    // A -1 from IndexOf is skipped, so an unknown code never puts Cur out of
                    // range.
                    if (i >= 0) Cur = i;
                }
            }
            catch (Exception) { }   // no settings file yet, or not readable
        }

        /// <summary>
        /// Writes the current code. A failure of any kind is swallowed, so the program keeps
        /// running and simply has no saved choice.
        /// </summary>
        public static void SaveSetting()
        {
            try
            {
                string file = SettingsFile();
                // CreateDirectory does nothing when the folder already exists and creates any
                // missing parent folders, so the first save on a PC succeeds without a separate
                // check.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Writes the bare code with no newline, replacing any earlier content. If Cur were
                // outside 0..6, indexing Codes would throw here and the catch would hide it.
                File.WriteAllText(file, Codes[Cur]);
            }
            catch (Exception) { }   // keeping the choice is a convenience only
        }

        // Default the language to the SALESPERSON's Windows display language on
        // the first start on a PC (no settings file yet); once they have chosen a
        // language it is kept, and moving through the Windows languages later
        // does not overwrite that choice.
        public static void FollowWindowsLanguage()
        {
            // Uses CurrentUICulture, the display language, not CurrentCulture, which holds the
            // regional number and date formats. A French interface with German regional settings
            // therefore picks French.
            FollowWindowsLanguage(CultureInfo.CurrentUICulture);
        }

        /// <summary>
        /// Takes the culture as a parameter, so any culture can be passed in place of the Windows
        /// one. The decision itself is made only from whether the settings file exists.
        /// </summary>
        internal static void FollowWindowsLanguage(CultureInfo culture)
        {
            // An existing settings file means a choice was already saved, so the Windows language
            // is ignored. If checking for the file fails, Cur is also left untouched. A file
            // holding an unknown code still counts as existing.
            try { if (File.Exists(SettingsFile())) return; }
            catch (Exception) { return; }
            // The result is not saved. Until SaveSetting writes a file, each start follows the
            // Windows language again.
            Cur = WindowsLanguage(culture);
        }

        internal static int WindowsLanguage(CultureInfo culture)
        {
            // A null culture becomes an empty name, which matches no code.
            string name = culture == null ? "" : culture.TwoLetterISOLanguageName;
            // Only the language part of the culture is compared. For example, fr-CA gives "fr" and
            // index 1, de-AT gives index 3, zh-TW gives index 4, and pt-PT gives index 5.
            int i = Array.IndexOf(Codes, name);
            // Turns a miss into English: ja-JP gives "ja", which is not in Codes, so -1 becomes 0.
            // A null culture also ends at 0.
            return Math.Max(0, i);
        }
    }
}
