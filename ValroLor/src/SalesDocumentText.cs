/*
 * Maps a text key to one string per supported language and returns the string for a requested
 * language or for the current one. All wording lives in one static dictionary whose arrays are
 * ordered to match the Languages list, so a language code becomes an array index by its position
 * in that list. Keys cover document-type codes (FAC, PRO, QUO, COM, TAX) with matching
 * title-prefixed headings and, for FAC, PRO and QUO, help-prefixed explanations; payment-method
 * codes (CASH, CHEQUE, VIREMENT, TERME); and labels, messages and column headings. The
 * two-argument Get does the lookup and both fallbacks, while the one-argument Get only picks the
 * language from L.Codes and L.Cur and passes it on. Nothing changes these tables after type
 * initialization, so every call reads the same data.
 */
using System;
using System.Collections.Generic;

namespace ValroLor
{
    /// <summary>
    /// Commercial document text for invoice, proforma and quotation.
    /// </summary>
    public static class SalesDocumentText
    {
        /// <summary>
        /// Each key maps to an array whose positions follow Languages: English, French, Spanish,
        /// German, Chinese, Portuguese, Arabic. A new language has to be appended at the same
        /// position in every array as well as in Languages and LanguageNames. An array shorter than
        /// Languages throws IndexOutOfRangeException when a missing language is requested, and
        /// entries past the end of Languages are never read. Keys use the default ordinal,
        /// case-sensitive comparer, so "FAC" and "fac" are different keys. A repeated key in this
        /// initializer throws while the class initializes, which surfaces as
        /// TypeInitializationException on the first call to Get.
        /// </summary>
        private static readonly Dictionary<string, string[]> Text = new Dictionary<string, string[]>
        {
            { "FAC",
              new[] { "Invoice", "Facture", "Factura", "Rechnung", "发票", "Fatura", "فاتورة" } },
            { "COM",
              new[] { "Commercial invoice", "Facture commerciale",
                      "Factura comercial", "Handelsrechnung", "商业发票",
                      "Fatura comercial", "فاتورة تجارية" } },
            { "TAX",
              new[] { "Tax invoice", "Facture fiscale", "Factura fiscal",
                      "Steuerrechnung", "税务发票", "Fatura fiscal",
                      "فاتورة ضريبية" } },
            { "titleCOM",
              new[] { "COMMERCIAL INVOICE", "FACTURE COMMERCIALE",
                      "FACTURA COMERCIAL", "HANDELSRECHNUNG", "商业发票",
                      "FATURA COMERCIAL", "فاتورة تجارية" } },
            { "titleTAX",
              new[] { "TAX INVOICE", "FACTURE FISCALE", "FACTURA FISCAL",
                      "STEUERRECHNUNG", "税务发票", "FATURA FISCAL", "فاتورة ضريبية" } },
            { "customerApprovalLink",
              new[] { "Customer approval link", "Lien d’approbation du client",
                      "Enlace de aprobación del cliente", "Link zur Kundenfreigabe",
                      "客户确认链接", "Ligação para aprovação do cliente",
                      "رابط موافقة العميل" } },
            { "details",
              new[] { "Document details…", "Détails du document…",
                      "Detalles del documento…", "Belegdetails…", "单据详情…",
                      "Detalhes do documento…", "تفاصيل المستند…" } },
            { "detailsTitle",
              new[] { "Document details", "Détails du document",
                      "Detalles del documento", "Belegdetails", "单据详情",
                      "Detalhes do documento", "تفاصيل المستند" } },
            { "documentLanguage",
              new[] { "Document language", "Langue du document",
                      "Idioma del documento", "Belegsprache", "单据语言",
                      "Idioma do documento", "لغة المستند" } },
            { "presentation",
              new[] { "Invoice presentation", "Présentation de facture",
                      "Presentación de factura", "Rechnungsdarstellung",
                      "发票形式", "Tipo de apresentação da fatura", "نوع الفاتورة" } },
            { "transaction",
              new[] { "Transaction", "Opération", "Operación", "Geschäftsvorgang",
                      "交易类型", "Operação", "المعاملة" } },
            { "domestic",
              new[] { "Domestic", "Nationale", "Nacional", "Inland", "国内", "Nacional", "محلية" } },
            { "export",
              new[] { "Export", "Exportation", "Exportación", "Ausfuhr", "出口", "Exportação", "تصدير" } },
            { "placeOfSupplyCountry",
              new[] { "Place of supply country", "Pays du lieu d’imposition",
                      "País del lugar de suministro", "Land des Leistungsorts",
                      "供货地国家", "País do local de fornecimento", "بلد مكان التوريد" } },
            { "destinationCountry",
              new[] { "Destination country", "Pays de destination", "País de destino",
                      "Bestimmungsland", "目的地国家", "País de destino", "بلد الوجهة" } },
            { "nationalReview",
              new[] { "National tax and e-invoice rules are unverified for issuer {0}. Review the transaction and destination before issuing.",
                      "Règles fiscales et de facturation électronique non vérifiées pour l’émetteur {0}. Vérifiez l’opération et la destination avant émission.",
                      "Reglas fiscales y de factura electrónica sin verificar para el emisor {0}. Revise la operación y el destino antes de emitir.",
                      "Steuer- und E-Rechnungsregeln für Aussteller {0} sind ungeprüft. Vorgang und Bestimmungsland vor Ausstellung prüfen.",
                      "尚未核实开票方 {0} 的税务和电子发票规定。签发前请核实交易及目的地。",
                      "As regras nacionais de tributação e faturação eletrónica não foram verificadas para o emitente {0}. Confira a operação e o destino antes da emissão.",
                      "لم يتم التحقق من القواعد المحلية للضرائب والفوترة الإلكترونية الخاصة بالجهة المصدرة {0}. راجع المعاملة والوجهة قبل الإصدار." } },
            { "countryUnspecified",
              new[] { "(country not set)", "(pays non défini)", "(país sin definir)",
                      "(Land nicht gewählt)", "（未设置国家）", "(país não indicado)",
                      "(لم يُحدَّد البلد)" } },
            { "validUntil",
              new[] { "Valid until", "Valable jusqu’au", "Válido hasta",
                      "Gültig bis", "有效期至", "Válido até", "صالح حتى" } },
            { "validityError",
              new[] { "The quotation validity date must be on or after its issue date.",
                      "La validité du devis ne peut pas précéder sa date d’émission.",
                      "La validez debe ser igual o posterior a la fecha del presupuesto.",
                      "Das Angebot muss mindestens bis zum Ausstellungsdatum gültig sein.",
                      "报价有效期不能早于签发日期。",
                      "A data de validade do orçamento deve ser igual ou posterior à data de emissão.",
                      "يجب أن يقع تاريخ انتهاء صلاحية عرض السعر في تاريخ إصداره أو بعده." } },
            { "paymentTerms",
              new[] { "Payment terms", "Conditions de paiement", "Condiciones de pago",
                      "Zahlungsbedingungen", "付款条款", "Condições de pagamento",
                      "شروط الدفع" } },
            { "deliveryTerms",
              new[] { "Delivery terms", "Conditions de livraison", "Condiciones de entrega",
                      "Lieferbedingungen", "交货条款", "Condições de entrega",
                      "شروط التسليم" } },
            { "incoterm", new[] { "Incoterm", "Incoterm", "Incoterm", "Incoterm",
                      "国际贸易术语", "Incoterm", "قاعدة إنكوترمز" } },
            { "deliveryPlace",
              new[] { "Named delivery place", "Lieu de livraison convenu",
                      "Lugar de entrega acordado", "Benannter Lieferort",
                      "指定交货地点", "Local de entrega designado",
                      "مكان التسليم المتفق عليه" } },
            { "originCountry",
              new[] { "Country of origin", "Pays d’origine", "País de origen",
                      "Ursprungsland", "原产国", "País de origem", "بلد المنشأ" } },
            { "packing",
              new[] { "Packing details", "Emballage", "Embalaje", "Verpackung",
                      "包装详情", "Detalhes da embalagem", "تفاصيل التعبئة والتغليف" } },
            { "shipmentDate",
              new[] { "Estimated shipment date", "Expédition estimée",
                      "Fecha estimada de envío", "Voraussichtlicher Versand",
                      "预计发货日期", "Data prevista de expedição",
                      "تاريخ الشحن المتوقع" } },
            { "hsCode",
              new[] { "HS code / goods classification", "Code SH / classement des marchandises",
                      "Código SA / clasificación", "HS-Code / Warenklassifikation",
                      "HS编码／货物分类", "Código SH / classificação da mercadoria",
                      "رمز النظام المنسق / تصنيف البضائع" } },
            { "grossWeight",
              new[] { "Gross weight (include unit)", "Poids brut (avec unité)",
                      "Peso bruto (con unidad)", "Bruttogewicht (mit Einheit)",
                      "毛重（含单位）", "Peso bruto (com unidade)",
                      "الوزن الإجمالي (مع الوحدة)" } },
            { "netWeight",
              new[] { "Net weight (include unit)", "Poids net (avec unité)",
                      "Peso neto (con unidad)", "Nettogewicht (mit Einheit)",
                      "净重（含单位）", "Peso líquido (com unidade)",
                      "الوزن الصافي (مع الوحدة)" } },
            { "PRO",
              new[] { "Proforma invoice", "Facture proforma", "Factura proforma",
                      "Proformarechnung", "形式发票", "Fatura pró-forma", "فاتورة أولية" } },
            { "QUO",
              new[] { "Quotation", "Devis", "Presupuesto", "Angebot", "报价单", "Orçamento",
                      "عرض سعر" } },
            { "titleFAC", new[] { "INVOICE", "FACTURE", "FACTURA", "RECHNUNG", "发票", "FATURA", "فاتورة" } },
            { "titlePRO", new[] { "PROFORMA INVOICE", "FACTURE PROFORMA", "FACTURA PROFORMA", "PROFORMARECHNUNG", "形式发票", "FATURA PRÓ-FORMA", "فاتورة أولية" } },
            { "titleQUO", new[] { "QUOTATION", "DEVIS", "PRESUPUESTO", "ANGEBOT", "报价单", "ORÇAMENTO", "عرض سعر" } },
            { "helpFAC",
              new[] { "Invoice records the sale and stock movement.",
                      "La facture enregistre la vente et la sortie de stock.",
                      "La factura registra la venta y la salida de existencias.",
                      "Die Rechnung bucht Verkauf und Lagerabgang.",
                      "发票记录销售及库存变动。",
                      "A fatura regista a venda e a movimentação de stock.",
                      "تسجّل الفاتورة عملية البيع وحركة المخزون." } },
            { "helpPRO",
              new[] { "Proforma for review or payment. No stock movement.",
                      "Proforma pour accord ou paiement. Aucun mouvement de stock.",
                      "Proforma para revisión o pago. Sin movimiento de existencias.",
                      "Proforma zur Prüfung oder Zahlung. Keine Lagerbewegung.",
                      "形式发票用于审核或付款，不影响库存。",
                      "A fatura pró-forma destina-se a revisão ou pagamento e não altera o stock.",
                      "تُستخدم الفاتورة الأولية للمراجعة أو الدفع ولا تغيّر المخزون." } },
            { "helpQUO",
              new[] { "Quotation with prices and terms. No stock movement.",
                      "Devis avec prix et conditions. Aucun mouvement de stock.",
                      "Presupuesto con precios y condiciones. Sin movimiento de existencias.",
                      "Angebot mit Preisen und Bedingungen. Keine Lagerbewegung.",
                      "报价单列明价格和条款，不影响库存。",
                      "O orçamento apresenta preços e condições e não altera o stock.",
                      "يعرض عرض السعر الأسعار والشروط ولا يغيّر المخزون." } },
            { "country",
              new[] { "Customer country", "Pays du client", "País del cliente",
                      "Kundenland", "客户国家", "País do cliente", "بلد العميل" } },
            { "registration",
              new[] { "Customer registration…", "Identifiants du client…",
                      "Registro del cliente…", "Kundenregistrierung…",
                      "客户登记信息…", "Dados de registo do cliente…",
                      "بيانات تسجيل العميل…" } },
            { "registrationTitle",
              new[] { "Customer Registration", "Immatriculation du client",
                      "Registro del cliente", "Kundenregistrierung",
                      "客户登记", "Dados de registo do cliente",
                      "بيانات تسجيل العميل" } },
            { "countryHelp",
              new[] { "Enter the customer's registration and tax details.",
                      "Saisissez les identifiants et informations fiscales du client.",
                      "Introduzca los datos de registro y fiscales del cliente.",
                      "Registrierungs- und Steuerdaten des Kunden eingeben.",
                      "输入客户的登记和税务信息。",
                      "Introduza os dados de registo e os dados fiscais do cliente.",
                      "أدخل بيانات تسجيل العميل وبياناته الضريبية." } },
            { "key", new[] { "Key", "Clé", "Clave", "Schlüssel", "键", "Chave", "المفتاح" } },
            { "label", new[] { "Label", "Libellé", "Etiqueta", "Bezeichnung", "标签", "Rótulo", "التسمية" } },
            { "value", new[] { "Value", "Valeur", "Valor", "Wert", "值", "Valor", "القيمة" } },
            { "legacy", new[] { "", "", "", "", "", "", "" } },
            { "tax", new[] { "Tax %", "Taxe %", "Impuesto %", "Steuer %", "税率 %", "Imposto %", "الضريبة ٪" } },
            { "vat", new[] { "VAT %", "TVA %", "IVA %", "MwSt. %", "税率 %", "IVA %", "ضريبة القيمة المضافة ٪" } },
            { "totals",
              new[] { "Subtotal {0}   Tax {1}   Total {2}",
                      "Sous-total {0}   Taxe {1}   Total {2}",
                      "Subtotal {0}   Impuesto {1}   Total {2}",
                      "Zwischensumme {0}   Steuer {1}   Gesamt {2}",
                      "小计 {0}   税额 {1}   合计 {2}",
                      "Subtotal {0}   Imposto {1}   Total {2}",
                      "المجموع الفرعي {0}   الضريبة {1}   الإجمالي {2}" } },
            { "stampAmount",
              new[] { "Stamp {0}", "Timbre {0}", "Timbre {0}", "Stempelsteuer {0}",
                      "印花税 {0}", "Imposto do selo {0}", "رسم الطابع {0}" } },
            { "cancel", new[] { "Cancel document", "Annuler le document",
                      "Anular documento", "Beleg stornieren", "作废单据", "Anular documento",
                      "إلغاء المستند" } },
            { "convert", new[] { "Convert to invoice", "Convertir en facture",
                      "Convertir en factura", "In Rechnung umwandeln", "转换为发票",
                      "Converter em fatura", "تحويل إلى فاتورة" } },
            { "copy", new[] { "Copy to new draft", "Copier en brouillon",
                      "Copiar a borrador", "Als neuen Entwurf kopieren", "复制为新草稿",
                      "Copiar para um novo rascunho", "نسخ إلى مسودة جديدة" } },
            { "draftReview",
              new[] { "New draft copied. Review date, customer, prices, tax and any exchange rate before issuing.",
                      "Nouveau brouillon copié. Vérifiez date, client, prix, taxes et taux de change avant émission.",
                      "Nuevo borrador copiado. Revise fecha, cliente, precios, impuestos y tipo de cambio antes de emitir.",
                      "Neuer Entwurf kopiert. Datum, Kunde, Preise, Steuern und Wechselkurs vor Ausstellung prüfen.",
                      "已复制新草稿。签发前请核实日期、客户、价格、税项和汇率。",
                      "O novo rascunho foi criado. Confira a data, o cliente, os preços, o imposto e a taxa de câmbio antes da emissão.",
                      "تم إنشاء المسودة الجديدة. راجع التاريخ والعميل والأسعار والضريبة وسعر الصرف قبل الإصدار." } },
            { "source", new[] { "Source", "Origine", "Origen", "Quelle", "来源", "Documento de origem", "المستند الأصلي" } },
            { "baseAmount",
              new[] { "Ledger amount", "Montant comptable", "Importe contable",
                      "Buchungsbetrag", "记账金额", "Valor contabilístico", "المبلغ المحاسبي" } },
            { "deliveryFor",
              new[] { "Delivery for invoice", "Livraison pour facture",
                      "Entrega de factura", "Lieferung zur Rechnung",
                      "发票对应送货单", "Entrega referente à fatura", "تسليم بموجب الفاتورة" } },
            { "cancelled", new[] { "CANCELLED", "ANNULÉ", "ANULADO", "STORNIERT", "已作废", "ANULADO", "ملغى" } },
            { "print", new[] { "Print / Save as PDF", "Imprimer / Enregistrer en PDF",
                      "Imprimir / Guardar PDF", "Drucken / Als PDF speichern",
                      "打印／保存为 PDF", "Imprimir / Guardar como PDF", "طباعة / حفظ بصيغة PDF" } },
            { "CASH", new[] { "Cash", "Espèces", "Efectivo", "Bar", "现金", "Numerário", "نقدًا" } },
            { "CHEQUE", new[] { "Cheque", "Chèque", "Cheque", "Scheck", "支票", "Cheque", "شيك" } },
            { "VIREMENT",
              new[] { "Bank transfer", "Virement", "Transferencia",
                      "Überweisung", "银行转账", "Transferência bancária", "تحويل مصرفي" } },
            { "TERME", new[] { "On account", "À terme", "A crédito", "Auf Ziel", "赊账", "A crédito", "بالآجل" } },
            { "delivery", new[] { "DELIVERY NOTE", "BON DE LIVRAISON", "ALBARÁN", "LIEFERSCHEIN", "送货单", "GUIA DE ENTREGA", "إشعار تسليم" } },
            { "subtotal", new[] { "Subtotal", "Total HT", "Subtotal", "Zwischensumme", "小计", "Subtotal", "المجموع الفرعي" } },
            { "taxTitle", new[] { "Tax", "TVA", "IVA", "MwSt.", "税额", "Imposto", "الضريبة" } },
            { "stamp", new[] { "Stamp", "Timbre", "Timbre", "Stempelsteuer", "印花税", "Imposto do selo", "رسم الطابع" } },
            { "total", new[] { "Total", "Total", "Total", "Gesamt", "合计", "Total", "الإجمالي" } },
            { "payment", new[] { "Payment", "Paiement", "Pago", "Zahlung", "付款", "Pagamento", "الدفع" } },
            { "due", new[] { "Due", "Échéance", "Vencimiento", "Fällig", "到期日", "Vencimento", "تاريخ الاستحقاق" } },
            { "page", new[] { "Page", "Page", "Página", "Seite", "页", "Página", "الصفحة" } },
            { "capital", new[] { "Capital", "Capital", "Capital", "Kapital", "注册资本", "Capital", "رأس المال" } },
            { "reference", new[] { "Reference", "Référence", "Referencia", "Referenz", "参考号", "Referência", "المرجع" } },
            { "description", new[] { "Description", "Désignation", "Descripción", "Beschreibung", "说明", "Descrição", "الوصف" } },
            { "quantity", new[] { "Qty", "Qté", "Cant.", "Menge", "数量", "Qtd.", "الكمية" } },
            { "price", new[] { "Unit price", "Prix unitaire", "Precio unitario", "Einzelpreis", "单价", "Preço unitário", "سعر الوحدة" } },
            { "amount", new[] { "Amount", "Montant", "Importe", "Betrag", "金额", "Montante", "المبلغ" } }
        };

        /// <summary>
        /// Language codes in array order. A code's position here is the index Get reads from every
        /// text array: for example "de" sits at index 3, so Get("FAC", "de") returns "Rechnung".
        /// Because Get falls back to index 0 for any unmatched code, whichever code sits first,
        /// here "en", is the default language.
        /// </summary>
        internal static readonly string[] Languages = { "en", "fr", "es", "de", "zh", "pt", "ar" };
        /// <summary>
        /// Display names that line up index for index with Languages, so entry 4, "中文", belongs to
        /// the "zh" code. Inserting, removing or reordering a name here without the same change in
        /// Languages pairs names with the wrong codes.
        /// </summary>
        internal static readonly string[] LanguageNames =
        {
            "English", "Français", "Español", "Deutsch", "中文", "Português", "العربية"
        };

        /// <summary>
        /// Looks up key in the language given by L.Codes[L.Cur]. That expression is evaluated on
        /// every call, so the result follows whatever those members hold when the call is made, not
        /// what they held when the class loaded. Null and unknown keys behave exactly as in the
        /// two-argument overload.
        /// </summary>
        public static string Get(string key)
        {
            // The code taken from L.Codes goes through the same matching as an explicitly passed
            // language, so a code not listed in Languages also yields the English text.
            return Get(key, L.Codes[L.Cur]);
        }

        /// <summary>
        /// Returns the text for key in language, with two fallbacks: an unknown key returns the key
        /// itself, and an unknown language returns the English entry. For example, Get("QUO", "pt")
        /// finds "pt" at index 5 and returns "Orçamento"; Get("QUO", "it") gets index -1 and
        /// returns "Quotation"; Get("Foo", "fr") returns "Foo" unchanged. A missing key comes back
        /// as visible text and raises no error, so a misspelled key shows the raw key wherever the
        /// result is displayed.
        /// </summary>
        public static string Get(string key, string language)
        {
            // Declared ahead of TryGetValue to receive its out argument. It is only read after a
            // successful lookup.
            string[] values;
            // A null key is looked up as the empty string, because Dictionary throws
            // ArgumentNullException for a null key. No key in Text is empty, so a null key always
            // misses and the method returns "".
            if (!Text.TryGetValue(key ?? "", out values))
                return key ?? "";
            // Array.IndexOf compares with ordinal string equality, so matching is exact and
            // case-sensitive: "FR" and "fr-FR" both give -1. A null language also gives -1 because
            // Languages holds no null.
            int index = Array.IndexOf(Languages, language);
            // A negative index becomes 0, selecting English. Some entries, such as nationalReview,
            // totals and stampAmount, contain composite-format placeholders. Get returns them
            // unformatted, so the caller must pass the result to string.Format with enough
            // arguments. For example, totals needs three arguments: formatting its English text
            // with 100, 20 and 120 gives "Subtotal 100   Tax 20   Total 120". Too few arguments
            // makes string.Format throw FormatException.
            return values[index < 0 ? 0 : index];
        }
    }
}
