/*
 * Supplies the on-screen labels, hints, option names and error texts of the shipment review
 * workflow from one fixed table, with five translations per key. Callers pass a key to T. T finds
 * that key's row of translations, hands the row together with L.Cur to
 * AdditionalUiLanguages.Select, and returns whatever Select gives back. A key that is not in the
 * table comes back as given, and an empty key falls back to the 'unresolved' label, so a missing
 * translation shows the raw key instead of failing. The table is built once, on first use of the
 * class, and is only read after that.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor
{
    /// <summary>
    /// Static and internal, so one table is shared by every caller in the assembly. Texts is
    /// private and never written after initialization, so no text can be added or changed at run
    /// time.
    /// </summary>
    internal static class AssessmentUiText
    {
        /// <summary>
        /// Some keys are field labels, such as 'paid' for the amount field. Others match stored
        /// option codes, such as 'lines_include_charges', 'auto', 'deduct', 'acquisition' or
        /// 'unknown', so passing a field's stored value yields its display name. For example,
        /// T("overhead") finds the row that starts with "Pricing overhead only", while T("abc") is
        /// not in the table and returns "abc".
        /// </summary>
        internal static string T(string key)
        {
            // Filled by TryGetValue only when the key exists; the miss path never reads it.
            string[] texts;
            // Miss path. A non-empty unknown key is returned as its own text, untranslated in
            // every language. An empty key recurses into T with 'unresolved', which is in the
            // table, so T("") yields the Unresolved label. The recursion is one level deep and
            // would still end if that row were removed, because 'unresolved' is not empty and
            // would then come back as itself. A null key is not handled here:
            // Dictionary.TryGetValue throws ArgumentNullException for null.
            if (!Texts.TryGetValue(key, out texts)) return key == "" ? T("unresolved") : key;
            // Hit path: the whole five-string row goes to AdditionalUiLanguages.Select with L.Cur,
            // and its result is returned with no further check.
            return AdditionalUiLanguages.Select(texts, L.Cur);
        }
        /// <summary>
        /// Each row holds five strings in the order English, French, Spanish, German, Chinese, and
        /// that row is what Select receives, so a new row needs all five in the same order. Keys
        /// are case-sensitive and must be unique: a repeated key in this collection initializer
        /// makes Dictionary.Add throw ArgumentException during static initialization, so the first
        /// use of the class fails with TypeInitializationException. 'paid' is the Amount paid field
        /// label, while 'paidStatus' is the Paid status word. 'invalid' ends with a colon and a
        /// space, ready for text to be appended.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]> {
            {"review", new[] {"Review inputs", "Vérifier les données", "Revisar datos", "Eingaben prüfen", "复核输入"}},
            {"customsReview", new[] {"Customs evidence", "Justificatifs douaniers", "Pruebas aduaneras", "Zollnachweise", "海关证据"}},
            {"enable", new[] {"Use the reviewed calculation workflow for this shipment", "Utiliser le calcul vérifié pour cet envoi", "Usar el cálculo revisado para este envío", "Geprüften Berechnungsablauf für diese Sendung verwenden", "为此货运使用经复核的计算流程"}},
            {"hint", new[] {"Unknown is not zero. Review each charge, its invoice inclusion, valuation and payment separately. Country rules and tariff evidence are reviewed in Customs evidence.", "Inconnu ne signifie pas zéro. Vérifiez séparément montant, inclusion dans la facture, valeur en douane et paiement. Les règles et justificatifs tarifaires se vérifient dans Justificatifs douaniers.", "Desconocido no significa cero. Revise cada cargo, su inclusión en factura, valoración y pago por separado. Revise normas y pruebas arancelarias en Pruebas aduaneras.", "Unbekannt bedeutet nicht null. Betrag, Rechnungseinbeziehung, Zollwert und Zahlung getrennt prüfen. Länderregeln und Tarifnachweise unter Zollnachweise prüfen.", "未知不等于零。请分别复核每项费用的金额、发票包含情况、估价及付款。国家规则及税则证据请在海关证据中复核。"}},
            {"overview", new[] {"Invoice & tax recovery", "Facture et récupération", "Factura y recuperación", "Rechnung und Steuererstattung", "发票及税款回收"}},
            {"expenses", new[] {"Expense decisions", "Décisions sur les frais", "Decisiones de gastos", "Kostenentscheidungen", "费用决定"}},
            {"payments", new[] {"Payments", "Paiements", "Pagos", "Zahlungen", "付款"}},
            {"products", new[] {"Units & packaging", "Unités et emballages", "Unidades y embalajes", "Einheiten und Verpackung", "单位及包装"}},
            {"rates", new[] {"Frozen exchange rates", "Taux de change enregistrés", "Tipos de cambio guardados", "Gespeicherte Wechselkurse", "已保存汇率"}},
            {"supplier", new[] {"Saved supplier / shipment override", "Fournisseur enregistré / choix de l'envoi", "Proveedor guardado / elección del envío", "Gespeicherter Lieferant / Sendungswahl", "已保存供应商／本次货运选择"}},
            {"supplierCountry", new[] {"Supplier registered country", "Pays d'immatriculation du fournisseur", "País de registro del proveedor", "Registrierungsland des Lieferanten", "供应商注册国家"}},
            {"invoiceMode", new[] {"Supplier invoice composition", "Composition de la facture fournisseur", "Composición de factura del proveedor", "Zusammensetzung der Lieferantenrechnung", "供应商发票构成"}},
            {"invoiceTotal", new[] {"Confirmed invoice total", "Total confirmé de la facture", "Total confirmado de factura", "Bestätigter Rechnungsbetrag", "已确认发票总额"}},
            {"recovery", new[] {"Recoverable tax percentage", "Pourcentage de taxe récupérable", "Porcentaje de impuesto recuperable", "Erstattungsfähiger Steueranteil", "可回收税款百分比"}},
            {"basis", new[] {"Recovery basis / evidence", "Base / justificatif de récupération", "Base / prueba de recuperación", "Grundlage / Nachweis der Erstattung", "回收依据／证据"}},
            {"confirmed", new[] {"Tax recovery reviewed and confirmed", "Récupération vérifiée et confirmée", "Recuperación revisada y confirmada", "Steuererstattung geprüft und bestätigt", "税款回收已复核并确认"}},
            {"supplierPay", new[] {"Supplier payment", "Paiement fournisseur", "Pago al proveedor", "Lieferantenzahlung", "供应商付款"}},
            {"customsPay", new[] {"Customs payment", "Paiement douanier", "Pago de aduana", "Zollzahlung", "海关付款"}},
            {"paid", new[] {"Amount paid", "Montant payé", "Importe pagado", "Bezahlter Betrag", "已付金额"}},
            {"source", new[] {"Evidence / source", "Justificatif / source", "Prueba / fuente", "Nachweis / Quelle", "证据／来源"}},
            {"due", new[] {"Due date (YYYY-MM-DD)", "Échéance (AAAA-MM-JJ)", "Vencimiento (AAAA-MM-DD)", "Fälligkeit (JJJJ-MM-TT)", "到期日（年-月-日）"}},
            {"id", new[] {"ID", "ID", "ID", "ID", "编号"}},
            {"description", new[] {"Expense", "Frais", "Gasto", "Kosten", "费用"}},
            {"treatment", new[] {"Cost treatment", "Traitement du coût", "Tratamiento del coste", "Kostenbehandlung", "费用处理"}},
            {"known", new[] {"Estimate known", "Estimation connue", "Estimación conocida", "Schätzung bekannt", "估算金额已知"}},
            {"estimate", new[] {"Estimate", "Estimation", "Estimación", "Schätzung", "估算"}},
            {"actual", new[] {"Actual (blank = unknown)", "Réel (vide = inconnu)", "Real (vacío = desconocido)", "Istbetrag (leer = unbekannt)", "实际金额（空白为未知）"}},
            {"currency", new[] {"Currency", "Devise", "Moneda", "Währung", "币种"}},
            {"purpose", new[] {"Cost purpose", "Nature du coût", "Finalidad del coste", "Kostenzweck", "费用用途"}},
            {"customs", new[] {"Customs-value adjustment", "Ajustement de valeur en douane", "Ajuste del valor aduanero", "Zollwertanpassung", "完税价格调整"}},
            {"vatbase", new[] {"Import VAT base", "Assiette TVA import", "Base del IVA de importación", "Einfuhrumsatzsteuerbasis", "进口增值税税基"}},
            {"freight", new[] {"Freight-charge reference", "Référence du frais de transport", "Referencia de cargo de transporte", "Frachtkostenreferenz", "运费项目参考"}},
            {"choose", new[] {"Choose…", "Choisir…", "Elegir…", "Wählen…", "选择…"}},
            {"number", new[] {"Product", "Article", "Producto", "Artikel", "产品"}},
            {"priceKnown", new[] {"Price known", "Prix connu", "Precio conocido", "Preis bekannt", "价格已知"}},
            {"unit", new[] {"Quantity unit", "Unité de quantité", "Unidad de cantidad", "Mengeneinheit", "数量单位"}},
            {"package", new[] {"Package type", "Type d'emballage", "Tipo de embalaje", "Verpackungsart", "包装类型"}},
            {"packages", new[] {"Package count", "Nombre de colis", "Bultos", "Packstückzahl", "包装数量"}},
            {"status", new[] {"Payment status", "État du paiement", "Estado de pago", "Zahlungsstatus", "付款状态"}},
            {"pair", new[] {"Conversion direction", "Sens de conversion", "Dirección de conversión", "Umrechnungsrichtung", "兑换方向"}},
            {"rate", new[] {"Rate", "Taux", "Tipo", "Kurs", "汇率"}},
            {"date", new[] {"Date (YYYY-MM-DD)", "Date (AAAA-MM-JJ)", "Fecha (AAAA-MM-DD)", "Datum (JJJJ-MM-TT)", "日期（年-月-日）"}},
            {"assessmentDate", new[] {"Assessment date", "Date d'évaluation", "Fecha de evaluación", "Bewertungsdatum", "评估日期"}},
            {"declarationDate", new[] {"Customs declaration date", "Date de déclaration en douane", "Fecha de declaración aduanera", "Zollanmeldungsdatum", "海关申报日期"}},
            {"ordinary_import", new[] {"Ordinary import", "Importation ordinaire", "Importación ordinaria", "Gewöhnliche Einfuhr", "一般进口"}},
            {"search", new[] {"Search shared reference records", "Rechercher dans les références partagées", "Buscar referencias compartidas", "Gemeinsame Referenzen durchsuchen", "搜索共享参考记录"}},
            {"refHint", new[] {"Reference definitions do not supply freight prices or product-specific package conversions.", "Les références ne fournissent ni prix du fret ni conversions propres à chaque produit.", "Las referencias no proporcionan precios de flete ni conversiones de embalaje por producto.", "Referenzen liefern weder Frachtpreise noch produktspezifische Verpackungsumrechnungen.", "参考定义不提供运费价格或产品专属包装换算。"}},
            {"invalid", new[] {"Correct the highlighted review input: ", "Corrigez la donnée à vérifier : ", "Corrija el dato de revisión: ", "Prüfeingabe korrigieren: ", "请更正复核输入："}},
            {"percentError", new[] {"Tax recovery must be from 0 to 100, with a basis when confirmed.", "La récupération doit être de 0 à 100, avec un justificatif si elle est confirmée.", "La recuperación debe estar entre 0 y 100, con base si se confirma.", "Steuererstattung muss 0 bis 100 betragen; bei Bestätigung ist eine Grundlage erforderlich.", "税款回收比例须在0到100之间；确认时必须有依据。"}},
            {"amountError", new[] {"Amounts and package counts must be zero or positive.", "Les montants et nombres de colis doivent être positifs ou nuls.", "Importes y bultos deben ser cero o positivos.", "Beträge und Packstückzahlen müssen null oder positiv sein.", "金额及包装数量必须为零或正数。"}},
            {"decisionError", new[] {"An explicit valuation or VAT-base decision needs its evidence/source.", "Une décision explicite de valeur ou d'assiette TVA nécessite un justificatif.", "Una decisión explícita de valoración o base IVA requiere prueba/fuente.", "Eine ausdrückliche Zollwert- oder Steuerbasisentscheidung benötigt einen Nachweis.", "明确的估价或增值税税基决定必须有证据／来源。"}},
            {"dateError", new[] {"Use a valid date in YYYY-MM-DD format.", "Utilisez une date valide au format AAAA-MM-JJ.", "Use una fecha válida en formato AAAA-MM-DD.", "Gültiges Datum im Format JJJJ-MM-TT verwenden.", "请使用有效的年-月-日格式日期。"}},
            {"receiptLocked", new[] {"Financial inputs are locked after a stock receipt. Use the receipt cost adjustments.", "Les données financières sont verrouillées après une réception en stock. Utilisez les ajustements de coût de réception.", "Los datos financieros se bloquean tras una recepción en existencias. Use los ajustes de coste de recepción.", "Finanzangaben sind nach Wareneingang gesperrt. Kostenanpassungen des Wareneingangs verwenden.", "入库收货后财务输入已锁定。请使用收货成本调整。"}},
            {"lines_include_charges", new[] {"Product amounts already include supplier charges", "Les montants articles incluent déjà les frais fournisseur", "Los importes de productos incluyen cargos del proveedor", "Artikelbeträge enthalten Lieferantenkosten bereits", "产品金额已包含供应商费用"}},
            {"separate_invoice_charges", new[] {"Product amounts plus separate supplier charges", "Montants articles plus frais fournisseur séparés", "Importes de productos más cargos separados del proveedor", "Artikelbeträge zuzüglich gesonderter Lieferantenkosten", "产品金额加单独列出的供应商费用"}},
            {"unresolved", new[] {"Unresolved", "À vérifier", "Sin resolver", "Ungeklärt", "未解决"}},
            {"additional", new[] {"Additional expense paid by us", "Frais supplémentaires à notre charge", "Gasto adicional a nuestro cargo", "Zusätzliche eigene Kosten", "由我方承担的额外费用"}},
            {"included", new[] {"Included in supplier invoice", "Inclus dans la facture fournisseur", "Incluido en factura del proveedor", "In Lieferantenrechnung enthalten", "已包含在供应商发票中"}},
            {"another_party", new[] {"Paid by another party", "Payé par une autre partie", "Pagado por otra parte", "Von anderer Partei bezahlt", "由其他方支付"}},
            {"not_applicable", new[] {"Not applicable", "Sans objet", "No aplicable", "Nicht zutreffend", "不适用"}},
            {"auto", new[] {"From the applicable rules", "Selon les règles applicables", "Según reglas aplicables", "Nach geltenden Regeln", "依据适用规则"}},
            {"add", new[] {"Add to customs value", "Ajouter à la valeur en douane", "Añadir al valor aduanero", "Zum Zollwert addieren", "加入完税价格"}},
            {"deduct", new[] {"Deduct from customs value", "Déduire de la valeur en douane", "Deducir del valor aduanero", "Vom Zollwert abziehen", "从完税价格扣除"}},
            {"none", new[] {"No customs-value adjustment", "Aucun ajustement douanier", "Sin ajuste del valor aduanero", "Keine Zollwertanpassung", "不调整完税价格"}},
            {"acquisition", new[] {"Inventory acquisition", "Acquisition du stock", "Adquisición de existencias", "Bestandsbeschaffung", "存货采购"}},
            {"overhead", new[] {"Pricing overhead only", "Frais généraux de tarification", "Gasto general de precios", "Gemeinkosten nur für Preisbildung", "仅用于定价的间接费用"}},
            {"first_destination", new[] {"To first destination", "Jusqu'à la première destination", "Hasta primer destino", "Bis zum ersten Bestimmungsort", "至第一目的地"}},
            {"known_onward", new[] {"Known onward destination", "Destination ultérieure connue", "Destino posterior conocido", "Bekannter weiterer Bestimmungsort", "已知后续目的地"}},
            {"excluded", new[] {"Excluded from VAT base", "Exclu de l'assiette TVA", "Excluido de base IVA", "Von Steuerbasis ausgeschlossen", "不计入增值税税基"}},
            {"unknown", new[] {"Unknown", "Inconnu", "Desconocido", "Unbekannt", "未知"}},
            {"unpaid", new[] {"Unpaid", "Non payé", "Pendiente", "Unbezahlt", "未付"}},
            {"partial", new[] {"Partly paid", "Partiellement payé", "Pagado en parte", "Teilbezahlt", "部分已付"}},
            {"paidStatus", new[] {"Paid", "Payé", "Pagado", "Bezahlt", "已付"}},
            {"deferred", new[] {"Deferred", "Différé", "Diferido", "Aufgeschoben", "延期付款"}},
        };
    }
}
