/*
 * Supplies the localized text for the manufacturer-reference, other-brand and quotation screens.
 * Every key is prefixed with "mf." and registered in five languages through L.A on the first T
 * call, guarded by the static ready flag, then read back through L.T. F fills a looked-up template
 * with values, and Column maps data field names to column headers, sending currency and unknown
 * names to SupplierDeskText. SourceName builds a short display name for a source, and NoteLines
 * splits a note into display lines with technical tokens filtered out. Only the ready flag is
 * shared state.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ValroLor {
    /// <summary>
    /// Holds no state apart from the ready flag. Every lookup goes through T, which registers the
    /// table on demand, so no caller has to set anything up first.
    /// </summary>
    internal static class ManufacturerText {
        /// <summary>
        /// Becomes true on the first T call and is never reset, so the registration in Init runs at
        /// most once per process. It is a plain static bool, with no lock around the check and the
        /// set.
        /// </summary>
        private static bool ready;

        /// <summary>
        /// Runs Init first because the entries are only registered lazily, then looks the key up
        /// under the "mf." prefix: passing "title" reads "mf.title". What comes back for a key that
        /// was never registered is decided by L, not here.
        /// </summary>
        internal static string T(string key) {
            Init();
            return L.T("mf." + key);
        }
        /// <summary>
        /// Looks the template up through T, then fills {0}, {1} and so on with values using
        /// string.Format and the current culture, so numbers in values follow that culture. The
        /// caller must pass at least one more value than the highest placeholder index:
        /// "pickerSeveral" uses {0} to {2} and needs three values, or string.Format throws
        /// FormatException. A placeholder used twice, such as {0} in "pickRoom", takes a single
        /// value.
        /// </summary>
        internal static string F(string key, params object[] values) {
            return string.Format(T(key), values);
        }

        /// <summary>
        /// Maps a data field name to its localized column header. The switch compares ordinally and
        /// is case-sensitive, so "Brand" misses the "brand" case and falls to the default branch.
        /// Several field names share one label: "brand" and "manufacturer" both give the "cBrand"
        /// text, and "reference" and "offeredReference" both give "cReference".
        /// </summary>
        internal static string Column(string key) {
            switch (key) {
            case "brand":
            case "manufacturer":
                return T("cBrand");
            case "reference":
            case "offeredReference":
                return T("cReference");
            case "description":
                return T("cDescription");
            case "stock":
                return T("cStock");
            case "quantity":
                return T("cQuantity");
            case "unit":
                return T("cUnit");
            case "unitPrice":
                return T("cUnitPrice");
            case "lineTotal":
                return T("cLineTotal");
            case "optionCount":
                return T("cOptionCount");
            case "availability":
                return T("cAvailability");
            case "leadTime":
                return T("cLeadTime");
            case "remarks":
                return T("cRemarks");
            // The field named qualification has no label of its own and is shown under the
            // "cMatch" text.
            case "qualification":
                return T("cMatch");
            case "issue":
                return T("cIssue");
            // Currency is read from SupplierDeskText's table rather than from an "mf." key, so
            // both tables show the same wording for it.
            case "currency":
                return SupplierDeskText.T("currency");
            default:
                // Any name not listed above, null included, is handed unchanged to
                // SupplierDeskText.T with no "mf." prefix. Adding a column that needs its own text
                // here means adding both a case above and an A entry in Init.
                return SupplierDeskText.T(key);
            }
        }

        /// <summary>
        /// Builds a display name of the form "id · title" and drops whichever side is missing. Null
        /// arguments count as empty. An id made only of ASCII digits is treated as having nothing
        /// worth showing.
        /// </summary>
        internal static string SourceName(string sourceId, string title) {
            string id = (sourceId ?? "").Trim();
            // The id is trimmed before this test, so " 123 " is blanked too. An id such as "A12"
            // or "12b" passes the test and is kept.
            if (Regex.IsMatch(id, "^[0-9]+$")) {
                id = "";
            }
            // Trimming spaces and '·' from both ends removes the separator when one side is empty.
            // ("A12", "Guide") gives "A12 · Guide". ("123", " Guide ") gives " · Guide" and then
            // "Guide". ("A12", null) gives "A12", and two empty sides give "". Any spaces or '·'
            // at the outer edges of the id or the title are also stripped.
            return (id + " · " + (title ?? "").Trim()).Trim(' ', '·');
        }

        /// <summary>
        /// Turns a note into display lines. A '|' separates groups and a ';' separates parts within
        /// a group. Each group that keeps at least one part becomes one line, with its parts joined
        /// by "; ". A null or empty note yields an empty list, never null.
        /// </summary>
        internal static List<string> NoteLines(string note) {
            // A part starting with exactly this text carries an engine value. That value gets its
            // own labelled line instead of being joined into its group.
            const string enginePrefix = "legacy_engine_text=";
            var lines = new List<string>();
            // Groups are processed in order, and lines are appended as they are produced, so an
            // engine line comes before the joined line of its own group. Example:
            // "legacy_engine_text=D4; Page 3; src_id=9 | Rev B" gives the "srcEngine" label plus
            // ": D4", then "Page 3", then "Rev B".
            foreach (string group in (note ?? "").Split('|')) {
                var parts = new List<string>();
                foreach (string raw in group.Split(';')) {
                    string part = raw.Trim();
                    // Empty parts, such as those left by doubled or trailing separators as in
                    // "a;;b;", are skipped.
                    if (part == "") {
                        continue;
                    }
                    // This check has to come before the technical filter below. The prefix is
                    // itself lower-case snake_case followed by '=', so the regex would otherwise
                    // drop the part and the engine would never be shown. The comparison is
                    // ordinal, so the prefix must match case exactly.
                    if (part.StartsWith(enginePrefix, StringComparison.Ordinal)) {
                        string engine = part.Substring(enginePrefix.Length).Trim();
                        // A prefix with nothing but spaces after it adds no line at all, and the
                        // part is still consumed rather than kept as text.
                        if (engine != "") {
                            lines.Add(T("srcEngine") + ": " + engine);
                        }
                        continue;
                    }
                    // A part counts as technical when it is a lower-case snake_case token with at
                    // least one underscore, optionally followed by '=' and any value, or when it
                    // is one of three fixed phrases. "src_id=9" and "no_ref" are dropped. "abc",
                    // "Src_id" and "Page 3" are kept, because they have no underscore or contain
                    // capitals or spaces. The phrases are compared after the trim above and must
                    // match exactly.
                    bool technical = Regex.IsMatch(part, "^[a-z0-9]+(?:_[a-z0-9]+)+(?:=.*)?$")
                        || part.StartsWith("legacy source index=", StringComparison.Ordinal)
                        || part == "original source ID not exported"
                        || part == "no canonical reference inferred";
                    if (!technical) {
                        parts.Add(part);
                    }
                }
                // A group whose parts were all empty or technical contributes no line. A note made
                // only of technical tokens therefore returns an empty list, apart from any engine
                // lines.
                if (parts.Count > 0) {
                    lines.Add(string.Join("; ", parts.ToArray()));
                }
            }
            return lines;
        }

        /// <summary>
        /// Registers one key with its English, French, Spanish, German and Chinese text, in that
        /// parameter order. It uses the same "mf." prefix that T reads, so the two prefixes have to
        /// stay identical.
        /// </summary>
        private static void A(string key, string en, string fr, string es, string de, string zh) {
            L.A("mf." + key, en, fr, es, de, zh);
        }

        /// <summary>
        /// Fills the table once per process. The flag is set before any entry is added, so later T
        /// calls return straight to the lookup.
        /// </summary>
        private static void Init() {
            if (ready) {
                return;
            }
            ready = true;
            // Keys below are given without the "mf." prefix, just as callers pass them to T, F and
            // Column. Each key appears once in this list. What L.A does with a repeated key is up
            // to L.
            A("title", "Manufacturer references", "Références fabricants", "Referencias de fabricantes", "Herstellerreferenzen", "制造商零件号");
            A("root", "Original brand", "Marque d'origine", "Marca original", "Originalmarke", "原厂品牌");
            A("scope", "Division", "Division", "División", "Bereich", "品牌部门");
            A("manufacturers", "Brands to show", "Marques à afficher", "Marcas a mostrar", "Angezeigte Marken", "显示的品牌");
            // The "1." and "2." step numbers are part of the text in every language, so reordering
            // the steps on screen means editing all five translations.
            A("original", "1. Original part number – pick one", "1. Référence d'origine – choisissez-en une", "1. Referencia original: elija una", "1. Originalnummer – eine wählen", "1. 原厂零件号 – 选择一个");
            A("offers", "2. Tick the parts to offer", "2. Cochez les pièces à proposer", "2. Marque las piezas que quiere ofrecer", "2. Teile zum Anbieten ankreuzen", "2. 勾选要报价的零件");
            // Pairs and triples such as "offers"/"offersBuyer", "use"/"useAdd"/"useBuyer" and
            // "review"/"reviewBuyer" are alternative wordings of one message. Nothing in this file
            // chooses between them.
            A("offersBuyer", "2. Parts that other brands list for it (for information)", "2. Pièces d'autres marques indiquées pour elle (pour information)", "2. Piezas de otras marcas indicadas para ella (informativo)", "2. Teile anderer Marken dazu (zur Information)", "2. 其他品牌对应的零件（仅供参考）");
            A("use", "Use the ticked parts", "Utiliser les pièces cochées", "Usar las piezas marcadas", "Angekreuzte Teile verwenden", "使用勾选的零件");
            A("useAdd", "Add the ticked parts", "Ajouter les pièces cochées", "Añadir las piezas marcadas", "Angekreuzte Teile hinzufügen", "添加勾选的零件");
            A("useBuyer", "Use this original part number", "Utiliser cette référence d'origine", "Usar esta referencia original", "Diese Originalnummer verwenden", "使用此原厂零件号");
            A("search", "Search", "Rechercher", "Buscar", "Suchen", "搜索");
            A("all", "All divisions", "Toutes les divisions", "Todas las divisiones", "Alle Bereiche", "所有部门");
            A("candidates", "Also show unverified matches", "Afficher aussi les correspondances non vérifiées", "Mostrar también coincidencias no verificadas", "Auch ungeprüfte Treffer anzeigen", "同时显示未核实的匹配");
            // The 16 in this text, like the 1000 in "sLimit", the 500 in "sTooMany" and the 12 and
            // 6 digits in "sDigits", is literal wording only. Nothing in this file checks those
            // numbers, so if the enforced limits change, all five translations of each text have
            // to be edited as well.
            A("preferences", "Keep the ticked brands as the brands I prefer for this part (16 at most)", "Mémoriser les marques cochées comme marques préférées pour cette pièce (16 maximum)", "Guardar las marcas marcadas como preferidas para esta pieza (máx. 16)", "Angekreuzte Marken als bevorzugte Marken für dieses Teil merken (max. 16)", "将勾选的品牌保存为此零件的首选品牌（最多 16 个）");
            A("review", "Pick the original part number, then tick the parts you want to offer. A listed equivalent is not a guarantee that it fits every engine: check before you sell.", "Choisissez la référence d'origine, puis cochez les pièces à proposer. Une équivalence indiquée ne garantit pas le montage sur tous les moteurs : vérifiez avant de vendre.", "Elija la referencia original y marque las piezas que quiere ofrecer. Una equivalencia indicada no garantiza que sirva para todos los motores: compruébelo antes de vender.", "Originalnummer wählen, dann die Teile ankreuzen, die Sie anbieten möchten. Ein aufgeführtes Vergleichsteil passt nicht garantiert in jeden Motor: vor dem Verkauf prüfen.", "先选择原厂零件号，再勾选要报价的零件。列出的等效件不保证适用于所有发动机：销售前请核对。");
            // "caution" repeats the last sentence of "review" under its own key, so a change to
            // that warning has to be made in both entries, in every language.
            A("caution", "A listed equivalent is not a guarantee that it fits every engine: check before you sell.", "Une équivalence indiquée ne garantit pas le montage sur tous les moteurs : vérifiez avant de vendre.", "Una equivalencia indicada no garantiza que sirva para todos los motores: compruébelo antes de vender.", "Ein aufgeführtes Vergleichsteil passt nicht garantiert in jeden Motor: vor dem Verkauf prüfen.", "列出的等效件不保证适用于所有发动机：销售前请核对。");
            A("reviewBuyer", "Pick the original part number you want to ask for. A listed equivalent is not a guarantee that it fits every engine.", "Choisissez la référence d'origine à demander. Une équivalence indiquée ne garantit pas le montage sur tous les moteurs.", "Elija la referencia original que quiere pedir. Una equivalencia indicada no garantiza que sirva para todos los motores.", "Die Originalnummer wählen, die Sie anfragen möchten. Ein aufgeführtes Vergleichsteil passt nicht garantiert in jeden Motor.", "选择要询价的原厂零件号。列出的等效件不保证适用于所有发动机。");
            // Needs two values through F. The Chinese text puts {0} {1} at the start, which works
            // because placeholders are matched by index, not by position in the sentence.
            A("pickerInv", "Other brands for {0} {1}", "Autres marques pour {0} {1}", "Otras marcas para {0} {1}", "Andere Marken für {0} {1}", "{0} {1} 的其他品牌");
            // Takes three values. {2} is a count inserted as text, and the English plural
            // "numbers" is fixed, so the wording assumes more than one.
            A("pickerSeveral", "{0} {1} matches {2} original part numbers. Pick the one your customer asked for: the parts listed below change with it.", "{0} {1} correspond à {2} références d'origine. Choisissez celle que votre client a demandée : les pièces listées en dessous changent avec elle.", "{0} {1} corresponde a {2} referencias originales. Elija la que pidió su cliente: las piezas de abajo cambian con ella.", "{0} {1} passt zu {2} Originalnummern. Wählen Sie die vom Kunden angefragte: Die unten aufgeführten Teile ändern sich damit.", "{0} {1} 对应 {2} 个原厂零件号。请选择客户询问的那个：下方列出的零件会随之变化。");
            // "mOriginal" and "srcOriginal" currently have identical text in all five languages
            // but are separate keys, so either can change without affecting the other.
            A("mOriginal", "Original part number", "Référence d'origine", "Referencia original", "Originalnummer", "原厂零件号");
            A("mEquivalent", "Listed equivalent – check it fits", "Équivalence indiquée – vérifiez le montage", "Equivalencia indicada: compruebe que sirve", "Aufgeführtes Vergleichsteil – Passung prüfen", "列出的等效件 – 请核对是否适用");
            A("mUnverified", "Unverified match – check the source", "Correspondance non vérifiée – vérifiez la source", "Coincidencia no verificada: compruebe la fuente", "Ungeprüfter Treffer – Quelle prüfen", "未核实的匹配 – 请核对来源");
            A("mSame", "Same part as your stock item", "Même pièce que votre article en stock", "La misma pieza que su artículo en stock", "Dasselbe Teil wie Ihr Lagerartikel", "与您的库存产品相同");
            // "pickNone" has no placeholder and is read with T. "pickRoom" below needs one value
            // through F.
            A("pickNone", "Tick at least one part (16 at most).", "Cochez au moins une pièce (16 au maximum).", "Marque al menos una pieza (16 como máximo).", "Mindestens ein Teil ankreuzen (höchstens 16).", "请至少勾选一个零件（最多 16 个）。");
            // {0} appears twice in every language, and a single F value fills both places.
            A("pickRoom", "Tick {0} parts at most: this item has room for {0} more choices in the list (16 at most, your stock item included).", "Cochez {0} pièces au maximum : cet article a encore de la place pour {0} choix dans la liste (16 au maximum, votre article en stock compris).", "Marque {0} piezas como máximo: este artículo admite {0} opciones más en la lista (16 como máximo, incluido su artículo en stock).", "Höchstens {0} Teile ankreuzen: Dieser Artikel hat noch Platz für {0} Alternativen in der Liste (höchstens 16, Ihr Lagerartikel eingeschlossen).", "最多勾选 {0} 个零件：此产品在清单中还可以添加 {0} 个选项（最多 16 个，包括您的库存产品）。");
            A("pickOriginal", "Pick one original part number first.", "Choisissez d'abord une référence d'origine.", "Elija primero una referencia original.", "Zuerst eine Originalnummer wählen.", "请先选择一个原厂零件号。");
            A("pickPreferences", "Tick between 1 and 16 brands to keep as preferences, or clear the box that keeps them.", "Cochez entre 1 et 16 marques à mémoriser, ou décochez la case qui les mémorise.", "Marque entre 1 y 16 marcas para guardarlas, o desmarque la casilla que las guarda.", "1 bis 16 Marken zum Merken ankreuzen oder das Kästchen zum Merken leeren.", "请勾选 1 到 16 个要保存的品牌，或取消保存偏好的选项。");
            // The "notInCatalogue"/"noEquivalent" keys and their "Inv" variants all take two
            // values. Within each pair only the closing advice differs, and the "Inv" form quotes
            // the "qAddOption" button text. If that button label changes, these quotes have to
            // change with it.
            A("notInCatalogue", "{0} {1} is not in the parts catalogue. Add the offer by hand instead.", "{0} {1} n'est pas dans le catalogue de pièces. Ajoutez plutôt l'offre à la main.", "{0} {1} no está en el catálogo de piezas. Añada la oferta a mano.", "{0} {1} steht nicht im Teilekatalog. Das Angebot stattdessen von Hand hinzufügen.", "{0} {1} 不在零件目录中。请改为手动添加报价。");
            A("notInCatalogueInv", "{0} {1} is not in the parts catalogue. Use “Add option by hand” to offer another brand.", "{0} {1} n'est pas dans le catalogue de pièces. Utilisez « Ajouter une option à la main » pour proposer une autre marque.", "{0} {1} no está en el catálogo de piezas. Use «Añadir opción a mano» para ofrecer otra marca.", "{0} {1} steht nicht im Teilekatalog. Mit „Option von Hand hinzufügen“ eine andere Marke anbieten.", "{0} {1} 不在零件目录中。请用“手动添加选项”提供其他品牌。");
            A("noEquivalent", "The catalogue lists no equivalent for {0} {1}. Add the offer by hand instead.", "Le catalogue n'indique aucune équivalence pour {0} {1}. Ajoutez plutôt l'offre à la main.", "El catálogo no indica ninguna equivalencia para {0} {1}. Añada la oferta a mano.", "Der Katalog nennt kein Vergleichsteil für {0} {1}. Das Angebot stattdessen von Hand hinzufügen.", "目录中没有 {0} {1} 的等效件。请改为手动添加报价。");
            A("noEquivalentInv", "The catalogue lists no equivalent for {0} {1}. Use “Add option by hand” to offer another brand.", "Le catalogue n'indique aucune équivalence pour {0} {1}. Utilisez « Ajouter une option à la main » pour proposer une autre marque.", "El catálogo no indica ninguna equivalencia para {0} {1}. Use «Añadir opción a mano» para ofrecer otra marca.", "Der Katalog nennt kein Vergleichsteil für {0} {1}. Mit „Option von Hand hinzufügen“ eine andere Marke anbieten.", "目录中没有 {0} {1} 的等效件。请用“手动添加选项”提供其他品牌。");
            // "notListed" and "notSameOriginal" have no placeholders and are plain T lookups.
            A("notListed", "The original part number you picked is not listed for this item. Pick another one, or add the offer by hand.", "La référence d'origine choisie n'est pas indiquée pour cet article. Choisissez-en une autre ou ajoutez l'offre à la main.", "La referencia original elegida no figura para este artículo. Elija otra o añada la oferta a mano.", "Die gewählte Originalnummer ist für diesen Artikel nicht aufgeführt. Eine andere wählen oder das Angebot von Hand hinzufügen.", "所选原厂零件号未列入此产品。请另选一个，或手动添加报价。");
            A("notSameOriginal", "The ticked parts do not belong to the original part number you picked. Tick them again.", "Les pièces cochées ne correspondent pas à la référence d'origine choisie. Cochez-les de nouveau.", "Las piezas marcadas no corresponden a la referencia original elegida. Márquelas de nuevo.", "Die angekreuzten Teile gehören nicht zur gewählten Originalnummer. Bitte erneut ankreuzen.", "勾选的零件不属于所选的原厂零件号，请重新勾选。");
            A("srcOriginal", "Original part number", "Référence d'origine", "Referencia original", "Originalnummer", "原厂零件号");
            A("srcOffered", "Part offered", "Pièce proposée", "Pieza ofrecida", "Angebotenes Teil", "报价零件");
            A("srcRelation", "Link", "Lien", "Relación", "Beziehung", "关系");
            A("srcSource", "Source", "Source", "Fuente", "Quelle", "来源");
            A("srcPublisher", "Publisher / edition", "Éditeur / édition", "Editor / edición", "Herausgeber / Ausgabe", "出版方 / 版本");
            A("srcPage", "Page", "Page", "Página", "Seite", "页码");
            // This is the label NoteLines puts before each engine value. The ": " after it is
            // added by code, in every language.
            A("srcEngine", "Engine", "Moteur", "Motor", "Motor", "发动机");
            // "srcNone", "srcSelect" and "srcManual" are whole sentences shown without values.
            A("srcNone", "No source is recorded for this match.", "Aucune source n'est enregistrée pour cette correspondance.", "No hay ninguna fuente registrada para esta coincidencia.", "Für diesen Treffer ist keine Quelle erfasst.", "此匹配没有记录来源。");
            A("srcSelect", "Select an other-brand option to see where the match comes from.", "Sélectionnez une option d'autre marque pour voir d'où vient la correspondance.", "Seleccione una opción de otra marca para ver de dónde viene la coincidencia.", "Eine Option einer anderen Marke wählen, um die Herkunft des Treffers zu sehen.", "选择一个其他品牌选项，查看匹配的来源。");
            A("srcManual", "This option was typed by hand: it has no catalogue source. Check yourself that it fits.", "Cette option a été saisie à la main : elle n'a pas de source catalogue. Vérifiez vous-même qu'elle convient.", "Esta opción se escribió a mano: no tiene fuente de catálogo. Compruebe usted mismo que sirve.", "Diese Option wurde von Hand eingegeben: keine Katalogquelle. Bitte selbst prüfen, ob sie passt.", "此选项为手动输入，没有目录来源。请自行核对是否适用。");
            // The k entries are labels for the kind of link between two references: equivalent,
            // replacement and cross-reference.
            A("kEquivalent", "Listed equivalent", "Équivalence indiquée", "Equivalencia indicada", "Aufgeführtes Vergleichsteil", "列出的等效件");
            A("kReplaced", "Replaced by", "Remplacée par", "Sustituida por", "Ersetzt durch", "被替代为");
            A("kCross", "Cross-reference given by the source", "Correspondance donnée par la source", "Cruce indicado por la fuente", "Querverweis laut Quelle", "来源给出的对照");
            A("bulk", "Quote selected items…", "Devis pour les articles sélectionnés…", "Presupuesto para los artículos seleccionados…", "Angebot für ausgewählte Artikel…", "为所选产品报价…");
            // "bulkHint" and "bulkNone" name the Ctrl and Shift keys in every language, and the
            // French and Spanish use their local names for Shift.
            A("bulkHint", "Select one or more items in the list (Ctrl or Shift for several), then press this button.", "Sélectionnez un ou plusieurs articles dans la liste (Ctrl ou Maj pour plusieurs), puis cliquez sur ce bouton.", "Seleccione uno o varios artículos en la lista (Ctrl o Mayús para varios) y pulse este botón.", "Einen oder mehrere Artikel in der Liste auswählen (Strg oder Umschalt für mehrere), dann diese Schaltfläche drücken.", "在列表中选择一个或多个产品（按住 Ctrl 或 Shift 可多选），然后点击此按钮。");
            A("bulkNone", "Select the items to quote in the list first (Ctrl or Shift for several).", "Sélectionnez d'abord dans la liste les articles du devis (Ctrl ou Maj pour plusieurs).", "Seleccione primero en la lista los artículos del presupuesto (Ctrl o Mayús para varios).", "Zuerst in der Liste die Artikel für das Angebot auswählen (Strg oder Umschalt für mehrere).", "请先在列表中选择要报价的产品（按住 Ctrl 或 Shift 可多选）。");
            // This text quotes a button as "Validate & save". The French, Spanish, German and
            // Chinese wordings quote their own localized labels, so renaming that button means
            // editing this entry and "qCreateHint".
            A("handed", "Quotation draft ready: check it, then press Validate & save.", "Brouillon de devis prêt : vérifiez-le, puis cliquez sur Valider et enregistrer.", "Borrador de presupuesto listo: revíselo y pulse Validar y guardar.", "Angebotsentwurf bereit: prüfen, dann Buchen & speichern drücken.", "报价单草稿已就绪：请核对，然后点击“确认并保存”。");
            A("quote", "Quotation for selected items", "Devis pour les articles sélectionnés", "Presupuesto para los artículos seleccionados", "Angebot für ausgewählte Artikel", "所选产品的报价单");
            A("qIntro", "Check the quantity and unit price of each item, choose the customer, then press Create quotation. Nothing changes in your stock.", "Vérifiez la quantité et le prix unitaire de chaque article, choisissez le client, puis cliquez sur Créer le devis. Rien ne change dans votre stock.", "Compruebe la cantidad y el precio unitario de cada artículo, elija el cliente y pulse Crear presupuesto. Su stock no cambia.", "Menge und Stückpreis jedes Artikels prüfen, Kunden wählen, dann Angebot erstellen drücken. Ihr Bestand ändert sich nicht.", "核对每个产品的数量和单价，选择客户，然后点击“创建报价单”。库存不会有任何变化。");
            A("qItems", "Items to quote", "Articles du devis", "Artículos del presupuesto", "Artikel im Angebot", "报价产品");
            // The c entries are what Column returns for its field names. Every c key referenced in
            // Column is registered here, and a c key added here is only reachable through Column
            // once a case maps to it.
            A("cReference", "Part number", "Référence", "Referencia", "Teile-Nr.", "零件号");
            A("cBrand", "Brand", "Marque", "Marca", "Marke", "品牌");
            A("cDescription", "Description", "Désignation", "Descripción", "Bezeichnung", "名称");
            A("cStock", "In stock", "En stock", "En stock", "Bestand", "库存");
            A("cQuantity", "Quantity", "Quantité", "Cantidad", "Menge", "数量");
            A("cUnit", "Unit", "Unité", "Unidad", "Einheit", "单位");
            A("cUnitPrice", "Unit price", "Prix unitaire", "Precio unitario", "Stückpreis", "单价");
            A("cLineTotal", "Line total", "Total ligne", "Total línea", "Summe", "行合计");
            A("cOptionCount", "Other brands", "Autres marques", "Otras marcas", "Andere Marken", "其他品牌");
            A("cAvailability", "Availability", "Disponibilité", "Disponibilidad", "Verfügbarkeit", "供货情况");
            A("cLeadTime", "Lead time", "Délai", "Plazo", "Lieferzeit", "交货期");
            A("cRemarks", "Remarks", "Remarques", "Notas", "Notizen", "备注");
            A("cMatch", "Match", "Correspondance", "Coincidencia", "Treffer", "匹配");
            A("cIssue", "To check", "À vérifier", "Por revisar", "Zu prüfen", "待核对");
            // "qOtherBrands" and "qAddOption" are button labels that other texts quote:
            // "qNoOptions" quotes the first, and the "Inv" messages above quote the second.
            A("qOtherBrands", "Offer other brands…", "Proposer d'autres marques…", "Ofrecer otras marcas…", "Andere Marken anbieten…", "提供其他品牌…");
            A("qAddOption", "Add option by hand", "Ajouter une option à la main", "Añadir opción a mano", "Option von Hand hinzufügen", "手动添加选项");
            A("qRemoveItem", "Remove item", "Retirer l'article", "Quitar artículo", "Artikel entfernen", "移除产品");
            // Needs one value through F. "qOptions" below is the same heading without a
            // placeholder, for use with T.
            A("qOptionsFor", "Other brands offered for {0} (optional – the customer chooses one)", "Autres marques proposées pour {0} (facultatif – le client en choisit une)", "Otras marcas ofrecidas para {0} (opcional: el cliente elige una)", "Andere Marken für {0} (optional – der Kunde wählt eine)", "为 {0} 提供的其他品牌（可选 – 由客户选择其一）");
            A("qOptions", "Other brands (optional)", "Autres marques (facultatif)", "Otras marcas (opcional)", "Andere Marken (optional)", "其他品牌（可选）");
            // Each language contains a CRLF line break between its two sentences, so the second
            // sentence starts on a new line wherever the text is shown with line breaks honoured.
            A("qNoOptions", "No other brand is offered for this item.\r\nPress “Offer other brands…” to pick equivalent parts from the catalogue.", "Aucune autre marque n'est proposée pour cet article.\r\nCliquez sur « Proposer d'autres marques… » pour choisir des pièces équivalentes dans le catalogue.", "No se ofrece ninguna otra marca para este artículo.\r\nPulse «Ofrecer otras marcas…» para elegir piezas equivalentes del catálogo.", "Für diesen Artikel wird keine andere Marke angeboten.\r\nMit „Andere Marken anbieten…“ gleichwertige Teile aus dem Katalog wählen.", "此产品未提供其他品牌。\r\n点击“提供其他品牌…”可从目录中选择等效零件。");
            A("qRemoveOption", "Remove option", "Retirer l'option", "Quitar opción", "Option entfernen", "移除选项");
            A("qShowSource", "Show where this match comes from", "Afficher l'origine de cette correspondance", "Mostrar de dónde viene esta coincidencia", "Herkunft dieses Treffers anzeigen", "显示此匹配的来源");
            A("qHideSource", "Hide the source", "Masquer la source", "Ocultar la fuente", "Quelle ausblenden", "隐藏来源");
            A("qFor", "Quotation for", "Devis pour", "Presupuesto para", "Angebot für", "报价对象");
            A("qCustomer", "Customer", "Client", "Cliente", "Kunde", "客户");
            A("qCustomerHint", "Pick a customer or type a new name. You can also complete it later on the quotation.", "Choisissez un client ou tapez un nouveau nom. Vous pourrez aussi le compléter plus tard sur le devis.", "Elija un cliente o escriba un nombre nuevo. También puede completarlo después en el presupuesto.", "Kunden wählen oder neuen Namen eingeben. Sie können ihn auch später im Angebot ergänzen.", "选择客户或输入新名称，也可以稍后在报价单上补充。");
            // Takes two values. The '·' separator is part of the text here, unlike in SourceName,
            // where it is added by code.
            A("qScope", "Prices in {0} · Stock: {1}", "Prix en {0} · Stock : {1}", "Precios en {0} · Stock: {1}", "Preise in {0} · Bestand: {1}", "价格币种 {0} · 库存：{1}");
            A("qTotals", "Totals", "Totaux", "Totales", "Summen", "合计");
            // Takes the count in {0}. "qSubtotalOne" below has no placeholder and is worded for
            // exactly one item, so a count of one needs that key rather than F on this one.
            A("qSubtotal", "{0} items – subtotal", "{0} articles – total HT", "{0} artículos – subtotal", "{0} Artikel – Netto", "{0} 个产品 – 不含税");
            A("qSubtotalOne", "1 item – subtotal", "1 article – total HT", "1 artículo – subtotal", "1 Artikel – Netto", "1 个产品 – 不含税");
            // Takes the rate in {0}. The percent sign is part of each translation: French and
            // German put a space before it, and Chinese does not.
            A("qTax", "Tax {0} %", "Taxe {0} %", "Impuesto {0} %", "Steuer {0} %", "税 {0}%");
            // The totals labels are not literal translations of each other. French and German mark
            // this line as gross, and "qSubtotal" as net, where the English says only "Total" and
            // "subtotal".
            A("qTotal", "Total", "Total TTC", "Total", "Brutto", "含税合计");
            A("qStamp", "Stamp duty (cash)", "Droit de timbre (espèces)", "Timbre fiscal (efectivo)", "Stempelgebühr (bar)", "印花税（现金）");
            A("qNet", "Net to pay", "Net à payer", "Neto a pagar", "Zu zahlen", "应付净额");
            A("qNotAdded", "Other brands are choices: they are not added to the total.", "Les autres marques sont des choix : elles ne sont pas ajoutées au total.", "Las otras marcas son opciones: no se suman al total.", "Andere Marken sind Alternativen: Sie werden nicht zur Summe addiert.", "其他品牌是备选项，不计入合计。");
            A("qCreate", "Create quotation", "Créer le devis", "Crear presupuesto", "Angebot erstellen", "创建报价单");
            A("qCreateHint", "Opens a new Quotation in Sales & Documents. Check it there, then press “Validate & save”.", "Ouvre un nouveau devis dans Ventes & documents. Vérifiez-le là, puis cliquez sur « Valider et enregistrer ».", "Abre un presupuesto nuevo en Ventas y documentos. Revíselo allí y pulse «Validar y guardar».", "Öffnet ein neues Angebot in Verkauf & Belege. Dort prüfen, dann „Buchen & speichern“ drücken.", "在“销售与单据”中打开一张新报价单。请在那里核对，然后点击“确认并保存”。");
            A("qList", "Brand options as a list:", "Options de marques en liste :", "Opciones de marcas en lista:", "Markenoptionen als Liste:", "品牌选项清单：");
            A("qExcel", "Export Excel", "Exporter Excel", "Exportar Excel", "Excel exportieren", "导出 Excel");
            A("qPdf", "Export PDF", "Exporter PDF", "Exportar PDF", "PDF exportieren", "导出 PDF");
            A("qLater", "Finish later:", "Finir plus tard :", "Terminar más tarde:", "Später fertigstellen:", "稍后完成：");
            A("qSaveDraft", "Save draft", "Enregistrer le brouillon", "Guardar borrador", "Entwurf speichern", "保存草稿");
            A("qOpenDraft", "Open draft…", "Ouvrir un brouillon…", "Abrir borrador…", "Entwurf öffnen…", "打开草稿…");
            A("qDraftFiles", "Quotation drafts", "Brouillons de devis", "Borradores de presupuesto", "Angebotsentwürfe", "报价草稿");
            A("qExportFolder", "Choose the folder where the list will be saved.", "Choisissez le dossier où la liste sera enregistrée.", "Elija la carpeta donde se guardará la lista.", "Den Ordner wählen, in dem die Liste gespeichert wird.", "选择保存清单的文件夹。");
            // "qAskClose" and "qAskReplace" are phrased as questions, and their wording assumes a
            // yes/no answer.
            A("qAskClose", "Close this window? The quotation has not been created and your changes here will be lost.", "Fermer cette fenêtre ? Le devis n'a pas été créé et vos modifications ici seront perdues.", "¿Cerrar esta ventana? El presupuesto no se ha creado y sus cambios aquí se perderán.", "Dieses Fenster schließen? Das Angebot wurde nicht erstellt und Ihre Änderungen hier gehen verloren.", "要关闭此窗口吗？报价单尚未创建，您在此处的更改将丢失。");
            A("qAskReplace", "Open another draft? Your changes here have not been saved and will be lost.", "Ouvrir un autre brouillon ? Vos modifications ici ne sont pas enregistrées et seront perdues.", "¿Abrir otro borrador? Sus cambios aquí no están guardados y se perderán.", "Einen anderen Entwurf öffnen? Ihre Änderungen hier sind nicht gespeichert und gehen verloren.", "要打开另一份草稿吗？您在此处的更改尚未保存，将会丢失。");
            A("unitPiece", "piece", "pièce", "pieza", "Stück", "件");
            // Takes the quantity in {0}. "avToOrder" below is the fixed text for the case without
            // stock.
            A("avInStock", "In stock: {0}", "En stock : {0}", "En stock: {0}", "Auf Lager: {0}", "有库存：{0}");
            A("avToOrder", "Not in stock – to order", "Pas en stock – sur commande", "Sin stock – bajo pedido", "Nicht auf Lager – auf Bestellung", "无库存 – 需订货");
            // Takes a count in {0}. "sOpenedOne" below is the fixed one-item form, as with
            // "qSubtotal" and "qSubtotalOne".
            A("sOpened", "{0} items from your stock. Prices come from the Sale price column; change them here if needed.", "{0} articles de votre stock. Les prix viennent de la colonne Prix de vente ; modifiez-les ici si nécessaire.", "{0} artículos de su stock. Los precios vienen de la columna Precio de venta; cámbielos aquí si hace falta.", "{0} Artikel aus Ihrem Lager. Die Preise stammen aus der Spalte Verkaufspreis; bei Bedarf hier ändern.", "来自库存的 {0} 个产品。价格取自“售价”列，如有需要可在此修改。");
            A("sOpenedOne", "1 item from your stock. Its price comes from the Sale price column; change it here if needed.", "1 article de votre stock. Son prix vient de la colonne Prix de vente ; modifiez-le ici si nécessaire.", "1 artículo de su stock. Su precio viene de la columna Precio de venta; cámbielo aquí si hace falta.", "1 Artikel aus Ihrem Lager. Der Preis stammt aus der Spalte Verkaufspreis; bei Bedarf hier ändern.", "来自库存的 1 个产品。价格取自“售价”列，如有需要可在此修改。");
            // The s entries from here on are status and error messages. Those with {0} need one
            // value through F, and "sOverStock" and "sAdded" need two.
            A("sQuantity", "Enter a quantity above 0 for {0}.", "Saisissez une quantité supérieure à 0 pour {0}.", "Escriba una cantidad mayor que 0 para {0}.", "Für {0} eine Menge über 0 eingeben.", "请为 {0} 输入大于 0 的数量。");
            A("sPrice", "Enter a unit price for {0} (0 is allowed).", "Saisissez un prix unitaire pour {0} (0 est accepté).", "Escriba un precio unitario para {0} (se admite 0).", "Für {0} einen Stückpreis eingeben (0 ist erlaubt).", "请为 {0} 输入单价（可以为 0）。");
            A("sUnit", "Enter a unit for {0}, for example piece.", "Saisissez une unité pour {0}, par exemple pièce.", "Escriba una unidad para {0}, por ejemplo pieza.", "Für {0} eine Einheit eingeben, zum Beispiel Stück.", "请为 {0} 输入单位，例如“件”。");
            // The digit limits in this text are wording only. See the note on the literal limits
            // above.
            A("sDigits", "A quantity or price of {0} has too many digits. Use at most 12 digits before the decimal point and 6 after it.", "Une quantité ou un prix de {0} comporte trop de chiffres. Utilisez au plus 12 chiffres avant la virgule et 6 après.", "Una cantidad o un precio de {0} tiene demasiadas cifras. Use como máximo 12 cifras antes de la coma decimal y 6 después.", "Eine Menge oder ein Preis bei {0} hat zu viele Ziffern. Höchstens 12 Ziffern vor dem Komma und 6 danach verwenden.", "{0} 的某个数量或价格位数太多。小数点前最多 12 位，小数点后最多 6 位。");
            A("sTotalTooLarge", "The total of this quotation is too large to add up. Check the quantities and prices.", "Le total de ce devis est trop grand pour être calculé. Vérifiez les quantités et les prix.", "El total de este presupuesto es demasiado grande para calcularlo. Compruebe las cantidades y los precios.", "Die Summe dieses Angebots ist zu groß zum Berechnen. Mengen und Preise prüfen.", "此报价单的合计太大，无法计算。请检查数量和价格。");
            // Its examples write the decimal as "2.5" in English and Chinese and as "2,5" in
            // French, Spanish and German. These are fixed strings, not formatted with the current
            // culture.
            A("sNumber", "Enter a number, for example 4 or 2.5.", "Saisissez un nombre, par exemple 4 ou 2,5.", "Escriba un número, por ejemplo 4 o 2,5.", "Eine Zahl eingeben, zum Beispiel 4 oder 2,5.", "请输入数字，例如 4 或 2.5。");
            A("sOverStock", "More than in stock for {0}: {1} on hand.", "Plus que le stock pour {0} : {1} en stock.", "Más que el stock para {0}: hay {1}.", "Mehr als auf Lager für {0}: {1} vorhanden.", "{0} 的数量超过库存：现有 {1}。");
            A("sGone", "{0} is no longer in your stock list. Remove it from the quotation.", "{0} n'est plus dans votre liste de stock. Retirez-le du devis.", "{0} ya no está en su lista de stock. Quítelo del presupuesto.", "{0} ist nicht mehr in Ihrer Lagerliste. Aus dem Angebot entfernen.", "{0} 已不在库存列表中，请将其从报价中移除。");
            // English puts {0} before {1}, while the Chinese puts {1} first. Callers must pass the
            // values in index order, not sentence order.
            A("sAdded", "{0} other brand(s) added for {1}. Check their price and availability.", "{0} autre(s) marque(s) ajoutée(s) pour {1}. Vérifiez leur prix et leur disponibilité.", "{0} otra(s) marca(s) añadida(s) para {1}. Compruebe su precio y disponibilidad.", "{0} andere Marke(n) für {1} hinzugefügt. Preis und Verfügbarkeit prüfen.", "已为 {1} 添加 {0} 个其他品牌。请核对价格和供货情况。");
            A("sNothing", "Nothing was added.", "Rien n'a été ajouté.", "No se añadió nada.", "Nichts wurde hinzugefügt.", "未添加任何内容。");
            A("sManual", "Type the brand and the part number of the option, then its price.", "Tapez la marque et la référence de l'option, puis son prix.", "Escriba la marca y la referencia de la opción y después su precio.", "Marke und Teilenummer der Option eingeben, dann den Preis.", "请输入此选项的品牌和零件号，然后输入价格。");
            A("sSelectItem", "Select an item in the list first.", "Sélectionnez d'abord un article dans la liste.", "Seleccione primero un artículo en la lista.", "Zuerst einen Artikel in der Liste wählen.", "请先在列表中选择一个产品。");
            A("sSelectOption", "Select an other-brand option first.", "Sélectionnez d'abord une option d'autre marque.", "Seleccione primero una opción de otra marca.", "Zuerst eine Option einer anderen Marke wählen.", "请先选择一个其他品牌选项。");
            A("sChanged", "The selected item changed while you were choosing. Nothing was added.", "L'article sélectionné a changé pendant votre choix. Rien n'a été ajouté.", "El artículo seleccionado cambió mientras elegía. No se añadió nada.", "Der gewählte Artikel hat sich während der Auswahl geändert. Nichts wurde hinzugefügt.", "在您选择期间，所选产品发生了变化。未添加任何内容。");
            A("sLimit", "An item can have 16 choices at most in the list (your stock item included), and a quotation 1000.", "Un article peut avoir 16 choix au maximum dans la liste (votre article en stock compris), et un devis 1000.", "Un artículo puede tener 16 opciones como máximo en la lista (incluido su artículo en stock), y un presupuesto 1000.", "Ein Artikel kann höchstens 16 Alternativen in der Liste haben (Ihr Lagerartikel eingeschlossen), ein Angebot 1000.", "清单中每个产品最多 16 个选项（包括您的库存产品），每张报价单最多 1000 个。");
            A("sNoItems", "There is no item to quote. Close this window and select items in Inventory.", "Il n'y a aucun article pour le devis. Fermez cette fenêtre et sélectionnez des articles dans Stock.", "No hay ningún artículo para el presupuesto. Cierre esta ventana y seleccione artículos en Inventario.", "Kein Artikel für das Angebot. Dieses Fenster schließen und Artikel im Lager auswählen.", "没有可报价的产品。请关闭此窗口并在“库存”中选择产品。");
            A("sTooMany", "The list of brand options can hold 500 items at most. Remove some items first.", "La liste des options de marques accepte 500 articles au maximum. Retirez d'abord des articles.", "La lista de opciones de marcas admite 500 artículos como máximo. Quite antes algunos artículos.", "Die Liste der Markenoptionen fasst höchstens 500 Artikel. Zuerst einige Artikel entfernen.", "品牌选项清单最多容纳 500 个产品。请先移除一些产品。");
            // "DZD" is quoted as a sample currency code in every language and is not filled from
            // any value.
            A("sCurrency", "Your stock currency is not a 3-letter code such as DZD. Set it in your company settings, then export again.", "La devise de votre stock n'est pas un code de 3 lettres comme DZD. Indiquez-la dans les paramètres de votre société, puis exportez de nouveau.", "La moneda de su stock no es un código de 3 letras como DZD. Indíquela en los ajustes de su empresa y exporte de nuevo.", "Ihre Lagerwährung ist kein dreistelliger Code wie DZD. In den Firmeneinstellungen festlegen, dann erneut exportieren.", "库存币种不是像 DZD 这样的 3 位字母代码。请在公司设置中填写后再导出。");
            A("sIncomplete", "Fill the brand, part number, unit and quantity of every other-brand option of {0}.", "Renseignez la marque, la référence, l'unité et la quantité de chaque option d'autre marque de {0}.", "Complete la marca, la referencia, la unidad y la cantidad de cada opción de otra marca de {0}.", "Marke, Teilenummer, Einheit und Menge jeder Option einer anderen Marke von {0} ausfüllen.", "请填写 {0} 每个其他品牌选项的品牌、零件号、单位和数量。");
            A("sNoChoice", "There is nothing to list for {0}.", "Il n'y a rien à lister pour {0}.", "No hay nada que listar para {0}.", "Für {0} gibt es nichts aufzulisten.", "{0} 没有可列出的内容。");
            A("sOptionPrice", "The price of an other-brand option of {0} is not a number. Correct it or leave it empty.", "Le prix d'une option d'autre marque de {0} n'est pas un nombre. Corrigez-le ou laissez-le vide.", "El precio de una opción de otra marca de {0} no es un número. Corríjalo o déjelo vacío.", "Der Preis einer Option einer anderen Marke von {0} ist keine Zahl. Korrigieren oder leer lassen.", "{0} 的某个其他品牌选项的价格不是数字。请更正或留空。");
            // Takes one value in {0}. "sDraftSaved" and "sDraftOpened" below are fixed texts and
            // quote the "qOpenDraft" label.
            A("sSaved", "Saved: {0}", "Enregistré : {0}", "Guardado: {0}", "Gespeichert: {0}", "已保存：{0}");
            A("sDraftSaved", "Draft saved. Open it again later with “Open draft…”.", "Brouillon enregistré. Rouvrez-le plus tard avec « Ouvrir un brouillon… ».", "Borrador guardado. Ábralo más tarde con «Abrir borrador…».", "Entwurf gespeichert. Später mit „Entwurf öffnen…“ wieder öffnen.", "草稿已保存。以后可用“打开草稿…”重新打开。");
            A("sDraftOpened", "Draft opened. Check quantities and prices before you create the quotation.", "Brouillon ouvert. Vérifiez les quantités et les prix avant de créer le devis.", "Borrador abierto. Compruebe cantidades y precios antes de crear el presupuesto.", "Entwurf geöffnet. Mengen und Preise prüfen, bevor Sie das Angebot erstellen.", "草稿已打开。创建报价单前请核对数量和价格。");
            A("sNotDraft", "This file is not a quotation draft.", "Ce fichier n'est pas un brouillon de devis.", "Este archivo no es un borrador de presupuesto.", "Diese Datei ist kein Angebotsentwurf.", "此文件不是报价草稿。");
            A("sKept", "The quotation was not created: the document being written in Sales & Documents was kept.", "Le devis n'a pas été créé : le document en cours dans Ventes & documents a été conservé.", "El presupuesto no se creó: se conservó el documento en curso en Ventas y documentos.", "Das Angebot wurde nicht erstellt: Der begonnene Beleg in Verkauf & Belege blieb erhalten.", "未创建报价单：“销售与单据”中正在编辑的单据已保留。");
            A("sArchived", "{0} is archived. Restore it in your stock list, or remove it from the quotation.", "{0} est archivé. Restaurez-le dans votre liste de stock, ou retirez-le du devis.", "{0} está archivado. Restáurelo en su lista de stock o quítelo del presupuesto.", "{0} ist archiviert. In der Lagerliste wiederherstellen oder aus dem Angebot entfernen.", "{0} 已归档。请在库存列表中恢复，或将其从报价中移除。");
            A("sUnitList", "The unit is shown in the list of brand options (Excel / PDF) only. The quotation in Sales & Documents counts the item in its stock unit.", "L'unité n'apparaît que dans la liste des options de marques (Excel / PDF). Le devis dans Ventes & documents compte l'article dans son unité de stock.", "La unidad solo aparece en la lista de opciones de marcas (Excel / PDF). El presupuesto en Ventas y documentos cuenta el artículo en su unidad de stock.", "Die Einheit erscheint nur in der Liste der Markenoptionen (Excel / PDF). Das Angebot in Verkauf & Belege zählt den Artikel in seiner Lagereinheit.", "单位只显示在品牌选项清单（Excel / PDF）中。“销售与单据”中的报价单按产品的库存单位计算。");
            // The x entries are headings and labels for the exported brand-options list. "xItem",
            // "xPage" and "xSourceNote"-style labels with placeholders go through F.
            A("xTitle", "Quotation – brand options", "Devis – options de marques", "Presupuesto – opciones de marcas", "Angebot – Markenoptionen", "报价 – 品牌选项");
            A("xSheet", "Brand options", "Options de marques", "Opciones de marcas", "Markenoptionen", "品牌选项");
            A("xDate", "Date", "Date", "Fecha", "Datum", "日期");
            A("xHow", "How to read this list", "Comment lire cette liste", "Cómo leer esta lista", "So lesen Sie diese Liste", "如何阅读此清单");
            A("xHowText", "Each item is followed by its options. The customer picks one option per item; the options are not added up.", "Chaque article est suivi de ses options. Le client choisit une option par article ; les options ne s'additionnent pas.", "Cada artículo va seguido de sus opciones. El cliente elige una opción por artículo; las opciones no se suman.", "Auf jeden Artikel folgen seine Optionen. Der Kunde wählt eine Option je Artikel; die Optionen werden nicht addiert.", "每个项目后面列出其选项。客户每个项目只选一个选项；各选项不相加。");
            A("xNoTotal", "The options of an item are separate choices. No additive quotation total.", "Les options d'un article sont des choix séparés. Pas de total additionné.", "Las opciones de un artículo son alternativas separadas. Sin total sumado.", "Die Optionen eines Artikels sind getrennte Möglichkeiten. Keine addierte Gesamtsumme.", "同一项目的各选项为不同选择。不计算合计金额。");
            A("xNote", "Note", "Remarque", "Nota", "Hinweis", "说明");
            A("xItem", "Item {0}", "Article {0}", "Artículo {0}", "Artikel {0}", "项目 {0}");
            // Takes two values printed with a dot between them. The dot is part of the text, so
            // the same "{0}.{1}" form is kept in every language.
            A("xOption", "Option {0}.{1}", "Option {0}.{1}", "Opción {0}.{1}", "Option {0}.{1}", "选项 {0}.{1}");
            A("xOnRequest", "On request", "Sur demande", "A consultar", "Auf Anfrage", "询价");
            A("xSource", "Source", "Source", "Fuente", "Quelle", "来源");
            A("xPage", "page {0}", "page {0}", "página {0}", "Seite {0}", "第 {0} 页");
            A("xWeb", "Web page", "Page web", "Página web", "Webseite", "网页");
            A("xSourceNote", "Source note", "Note de la source", "Nota de la fuente", "Hinweis der Quelle", "来源说明");
            // Takes the current page in {0} and the page count in {1}.
            A("xPageOf", "Page {0} of {1}", "Page {0} sur {1}", "Página {0} de {1}", "Seite {0} von {1}", "第 {0} 页，共 {1} 页");
            // "stock" is a different key from "cStock": this one is a heading about a single part,
            // while "cStock" is the column label returned by Column.
            A("stock", "Stock and sale price of this part", "Stock et prix de vente de cette pièce", "Stock y precio de venta de esta pieza", "Bestand und Verkaufspreis dieses Teils", "此零件的库存与售价");
            A("rvUnit", "Unit of this item", "Unité de cet article", "Unidad de este artículo", "Einheit dieses Artikels", "此产品的单位");
            A("rvCurrency", "Currency of its price", "Devise de son prix", "Moneda de su precio", "Währung des Preises", "价格币种");
            A("rvZero", "Its sale price really is 0", "Son prix de vente est bien 0", "Su precio de venta es realmente 0", "Der Verkaufspreis ist wirklich 0", "售价确实为 0");
            A("rvSave", "Save unit and currency", "Enregistrer unité et devise", "Guardar unidad y moneda", "Einheit und Währung speichern", "保存单位和币种");
            A("rvUse", "Use selected exact stock item", "Utiliser l'article de stock sélectionné", "Usar el artículo de stock seleccionado", "Gewählten Lagerartikel verwenden", "使用所选库存产品");
            A("rvBlank", "Offer it without a stock price", "Proposer sans prix de stock", "Ofrecer sin precio de stock", "Ohne Lagerpreis anbieten", "不带库存价格报价");
            A("rvNone", "This part is not in your stock. Its price will stay empty.", "Cette pièce n'est pas dans votre stock. Son prix restera vide.", "Esta pieza no está en su stock. Su precio quedará vacío.", "Dieses Teil ist nicht in Ihrem Lager. Der Preis bleibt leer.", "此零件不在您的库存中，价格将留空。");
            A("rvSeveral", "Several stock items have this brand and part number. Select the one you mean.", "Plusieurs articles en stock ont cette marque et cette référence. Sélectionnez le bon.", "Varios artículos en stock tienen esta marca y referencia. Seleccione el correcto.", "Mehrere Lagerartikel haben diese Marke und Teilenummer. Den gemeinten auswählen.", "有多个库存产品使用此品牌和零件号，请选择您要用的那个。");
            A("rvOne", "Check the sale price and the unit before you use it.", "Vérifiez le prix de vente et l'unité avant de l'utiliser.", "Compruebe el precio de venta y la unidad antes de usarlo.", "Verkaufspreis und Einheit vor der Verwendung prüfen.", "使用前请核对售价和单位。");
            A("rvSelect", "Select a stock item in the list, or offer the part without a stock price.", "Sélectionnez un article en stock dans la liste, ou proposez la pièce sans prix de stock.", "Seleccione un artículo en stock en la lista u ofrezca la pieza sin precio de stock.", "Einen Lagerartikel in der Liste wählen oder das Teil ohne Lagerpreis anbieten.", "请在列表中选择一个库存产品，或不带库存价格报价。");
            A("rvPrice", "Sale price now: {0}", "Prix de vente actuel : {0}", "Precio de venta actual: {0}", "Verkaufspreis jetzt: {0}", "当前售价：{0}");
            // Takes two values that are quoted as a tab name and a button name, inside localized
            // quotation marks in each language.
            A("rvNeedCurrency", "First confirm your stock currency: open the “{0}” tab and press “{1}”. Then save the unit here.", "Confirmez d'abord la devise de votre stock : ouvrez l'onglet « {0} » et cliquez sur « {1} ». Enregistrez ensuite l'unité ici.", "Confirme primero la moneda de su stock: abra la pestaña «{0}» y pulse «{1}». Después guarde aquí la unidad.", "Zuerst die Lagerwährung bestätigen: Reiter „{0}“ öffnen und „{1}“ drücken. Danach hier die Einheit speichern.", "请先确认库存币种：打开“{0}”选项卡并点击“{1}”，然后在此保存单位。");
            A("rvNeedUnit", "Type the unit of this item, for example piece or box.", "Tapez l'unité de cet article, par exemple pièce ou boîte.", "Escriba la unidad de este artículo, por ejemplo pieza o caja.", "Die Einheit dieses Artikels eingeben, zum Beispiel Stück oder Karton.", "请输入此产品的单位，例如“件”或“箱”。");
            // Takes the expected currency in {0}.
            A("rvWrongCurrency", "The currency must be your stock currency: {0}.", "La devise doit être celle de votre stock : {0}.", "La moneda debe ser la de su stock: {0}.", "Die Währung muss Ihre Lagerwährung sein: {0}.", "币种必须是您的库存币种：{0}。");
            // The i entries are short status texts with no placeholders, read with T. The last one
            // registered ends the table: any key not added by this point is not in the "mf." part
            // of L's table.
            A("iProfile", "Unit and currency not saved yet.", "Unité et devise pas encore enregistrées.", "Unidad y moneda aún sin guardar.", "Einheit und Währung noch nicht gespeichert.", "尚未保存单位和币种。");
            A("iCurrency", "Stock currency not confirmed.", "Devise du stock non confirmée.", "Moneda del stock sin confirmar.", "Lagerwährung nicht bestätigt.", "库存币种未确认。");
            A("iChanged", "The sale price changed: save again.", "Le prix de vente a changé : enregistrez de nouveau.", "El precio de venta cambió: guarde de nuevo.", "Verkaufspreis geändert: erneut speichern.", "售价已变更：请重新保存。");
            A("iNegative", "The sale price is below 0.", "Le prix de vente est inférieur à 0.", "El precio de venta es menor que 0.", "Der Verkaufspreis liegt unter 0.", "售价小于 0。");
            A("iZero", "Sale price 0: confirm it or the price stays empty.", "Prix de vente 0 : confirmez-le, sinon le prix reste vide.", "Precio de venta 0: confírmelo o el precio queda vacío.", "Verkaufspreis 0: bestätigen, sonst bleibt der Preis leer.", "售价为 0：请确认，否则价格留空。");
            A("iNoStock", "None in stock here.", "Aucun en stock ici.", "Sin stock aquí.", "Hier nicht auf Lager.", "此处无库存。");
            A("iSeveral", "Several stock items match: select one.", "Plusieurs articles correspondent : choisissez-en un.", "Varios artículos coinciden: elija uno.", "Mehrere Lagerartikel passen: einen auswählen.", "有多个库存产品匹配：请选择一个。");
        }
    }
}
