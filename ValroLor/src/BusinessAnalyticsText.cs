/*
 * Supplies the translated interface text for a business analytics report, and a small type that
 * pairs a code with a display label. A static table maps short keys to one phrase per language. T
 * looks a key up and passes that phrase array, together with L.Cur, to
 * AdditionalUiLanguages.Select, whose result is the text returned. F builds on T by using the
 * returned phrase as a composite format string and filling its numbered placeholders with the
 * caller's values. A key with no entry falls back to the key string itself, so a lookup does not
 * throw for a key that is merely absent. BusinessAnalyticsChoice keeps a code next to its label
 * and returns the label from ToString, so anything that renders it through ToString shows the
 * label while the code stays available.
 */
using System;
using System.Collections.Generic;

namespace ValroLor {
    /// <summary>
    /// All members are static and share only the Words table. The runtime fills that table once,
    /// when the type is first used, and the shown code only reads it after that, so T and F can be
    /// called from anywhere without setup or call order.
    /// </summary>
    public static class BusinessAnalyticsText {
        /// <summary>
        /// Each row maps a case-sensitive key, matched with the default ordinal string comparer, to
        /// its phrases in a fixed column order: English, French, Spanish, German, Chinese. The
        /// column position is what ties a phrase to its language, so a new row must keep that order
        /// and fill every slot, even when two languages share the same word, as "audit" does. A
        /// duplicate key makes the collection initializer throw ArgumentException during type
        /// initialization, which surfaces as TypeInitializationException on the first use of T or
        /// F. Phrases containing {0}, {1} or {2} are format templates meant for F, and their
        /// placeholder numbers must match across all languages. The "csv" texts keep the
        /// "label|*.csv" shape, with the pipe and pattern unchanged in every column.
        /// </summary>
        static readonly Dictionary<string, string[]> Words = new Dictionary<string, string[]> {
            { "from", new[] { "From", "Du", "Desde", "Von", "开始" } },
            { "to", new[] { "To", "Au", "Hasta", "Bis", "结束" } },
            { "warehouse", new[] { "Warehouse", "Entrepôt", "Almacén", "Lager", "仓库" } },
            { "currency", new[] { "Currency / basis", "Devise / base", "Moneda / base", "Währung / Basis", "币种／基础" } },
            { "rank", new[] { "Rank products by", "Classer les produits par", "Clasificar productos por", "Produkte sortieren nach", "产品排序依据" } },
            { "all", new[] { "All warehouses", "Tous les entrepôts", "Todos los almacenes", "Alle Lager", "所有仓库" } },
            { "base", new[] { "Recorded base: {0}", "Base enregistrée : {0}", "Base registrada: {0}", "Erfasste Basis: {0}", "已记录本位币：{0}" } },
            { "month", new[] { "This month", "Ce mois", "Este mes", "Dieser Monat", "本月" } },
            { "refresh", new[] { "Refresh", "Actualiser", "Actualizar", "Aktualisieren", "刷新" } },
            { "copy", new[] { "Copy table", "Copier le tableau", "Copiar tabla", "Tabelle kopieren", "复制表格" } },
            { "export", new[] { "Export CSV…", "Exporter CSV…", "Exportar CSV…", "CSV exportieren…", "导出 CSV…" } },
            { "open", new[] { "Open details", "Ouvrir le détail", "Abrir detalles", "Details öffnen", "打开详情" } },
            { "overview", new[] { "Overview", "Vue d'ensemble", "Resumen", "Übersicht", "概览" } },
            { "trendTable", new[] { "Trend table", "Tableau des tendances", "Tabla de tendencias", "Trendtabelle", "趋势明细表" } },
            { "products", new[] { "Products", "Produits", "Productos", "Produkte", "产品" } },
            { "stock", new[] { "Stock now", "Stock actuel", "Existencias actuales", "Aktueller Bestand", "当前库存" } },
            { "customers", new[] { "Customer balances now", "Soldes clients actuels", "Saldos actuales", "Aktuelle Kundensalden", "当前客户余额" } },
            { "events", new[] { "Sales events", "Événements de vente", "Eventos de venta", "Verkaufsereignisse", "销售事件" } },
            { "journal", new[] { "Stock journal", "Journal de stock", "Diario de existencias", "Lagerjournal", "库存流水" } },
            { "audit", new[] { "Audit", "Audit", "Auditoría", "Prüfprotokoll", "审计" } },
            { "revenue", new[] { "Sales", "Ventes", "Ventas", "Umsatz", "销售额" } },
            { "quantity", new[] { "Net quantity", "Quantité nette", "Cantidad neta", "Nettomenge", "净数量" } },
            { "profit", new[] { "Profit", "Marge brute", "Beneficio bruto", "Rohertrag", "毛利" } },
            { "margin", new[] { "Margin", "Marge (%)", "Margen (%)", "Marge (%)", "毛利率" } },
            { "coverage", new[] { "Lines with cost", "Lignes avec coût", "Líneas con coste", "Positionen mit Kosten", "有成本的明细行" } },
            { "trend", new[] { "Net sales trend · see Trend table", "Ventes nettes · voir tableau des tendances", "Ventas netas · ver tabla de tendencias", "Nettoumsatz · siehe Trendtabelle", "净销售趋势 · 参见趋势明细表" } },
            { "top", new[] { "Top products", "Meilleurs produits", "Productos principales", "Top-Produkte", "畅销产品" } },
            { "empty", new[] { "No recorded data for this scope", "Aucune donnée enregistrée pour ce périmètre", "Sin datos registrados para este ámbito", "Keine erfassten Daten für diesen Bereich", "此范围内没有已记录数据" } },
            { "unavailable", new[] { "Unavailable", "Indisponible", "No disponible", "Nicht verfügbar", "不可用" } },
            { "scope", new[] { "{0} – {1} · {2}", "{0} – {1} · {2}", "{0} – {1} · {2}", "{0} – {1} · {2}", "{0} 至 {1} · {2}" } },
            { "definitions", new[] { "Report guide", "Guide des indicateurs", "Guía del informe", "Kennzahlen erklärt", "报表说明" } },
            { "guideHelp", new[] { "Read how the figures in your report are calculated.", "Consulter le calcul des indicateurs de votre rapport.", "Consultar cómo se calculan las cifras del informe.", "Lesen, wie die Kennzahlen in diesem Bericht berechnet werden.", "查看报表中各项指标的计算方法。" } },
            { "noCost", new[] { "No comparable cost", "Coût non comparable", "Sin coste comparable", "Keine vergleichbaren Kosten", "缺少可比成本" } },
            { "partialCost", new[] { "Some costs missing", "Certains coûts manquent", "Faltan algunos costes", "Kosten teilweise unbekannt", "部分成本缺失" } },
            { "revenueHelp", new[] { "Invoice quantities multiplied by their recorded selling prices, excluding tax. Cancellations reduce sales on their cancellation date.", "Quantités facturées multipliées par les prix de vente enregistrés, hors taxes. Une annulation réduit les ventes à sa date.", "Cantidades facturadas por sus precios de venta registrados, sin impuestos. Las anulaciones se restan en su fecha.", "Rechnungsmengen mal erfasste Verkaufspreise, ohne Steuern. Stornierungen mindern den Umsatz am Stornotag.", "发票数量乘以记录的售价，不含税。作废发票在作废日期冲减销售额。" } },
            { "quantityHelp", new[] { "Invoiced units less quantities cancelled in the selected period.", "Quantités facturées moins les quantités annulées sur la période.", "Unidades facturadas menos las anuladas en el período.", "Fakturierte Mengen abzüglich der im Zeitraum stornierten Mengen.", "所选期间内的开票数量减去作废数量。" } },
            { "profitHelp", new[] { "Gross profit before operating expenses. It is sales less the purchase costs recorded on those invoice lines. Only lines with a positive, comparable cost are included.", "Marge brute avant les frais d’exploitation. Elle correspond aux ventes moins les coûts d’achat enregistrés sur les lignes de facture. Seules les lignes ayant un coût positif et comparable sont incluses.", "Beneficio bruto antes de gastos de explotación. Son las ventas menos los costes de compra registrados en las líneas de factura. Solo incluye líneas con un coste positivo y comparable.", "Rohertrag vor Betriebskosten. Vom Umsatz werden die auf den Rechnungspositionen erfassten Einkaufskosten abgezogen. Nur Positionen mit positiven, vergleichbaren Kosten zählen.", "毛利为销售额减去发票明细中记录的采购成本，尚未扣除经营费用。仅计入成本为正数且可比的明细行。" } },
            { "marginHelp", new[] { "Gross profit divided by sales for the same lines with comparable costs. A percentage is available only when those net sales are positive.", "Marge brute divisée par les ventes des mêmes lignes à coût comparable. Le pourcentage s’affiche si ces ventes nettes sont positives.", "Beneficio bruto dividido por las ventas de las mismas líneas con costes comparables. Solo hay porcentaje si esas ventas netas son positivas.", "Rohertrag geteilt durch den Umsatz derselben Positionen mit vergleichbaren Kosten. Nur bei positivem Nettoumsatz wird ein Prozentsatz angezeigt.", "毛利除以同一批成本可比明细行的销售额。仅当这些明细行的净销售额为正数时才显示百分比。" } },
            { "coverageHelp", new[] { "The first count is the number of sales and cancellation lines used for profit and margin. The second is all included lines. A dash means there are no lines in this selection.", "Le premier nombre indique les lignes de vente et d’annulation servant au calcul de la marge. Le second compte toutes les lignes retenues. Un tiret indique qu’il n’y a aucune ligne dans la sélection.", "La primera cifra cuenta las líneas de ventas y anulaciones usadas para calcular beneficio y margen. La segunda cuenta todas las líneas incluidas. Un guion indica que no hay líneas en la selección.", "Die erste Zahl zählt Verkaufs- und Stornopositionen für Rohertrag und Marge, die zweite alle einbezogenen Positionen. Ein Strich steht für eine leere Auswahl.", "前一个数字是用于计算毛利和毛利率的销售及作废明细行数，后一个数字是纳入报表的全部明细行数。横线表示所选范围内没有明细行。" } },
            { "scopeHelp", new[] { "The dates apply to sales and stock movements. Stock quantities are current. Customer balances are company-wide and aged as of today.", "Les dates concernent les ventes et les mouvements de stock. Les quantités en stock sont actuelles. L’ancienneté des soldes clients est calculée à ce jour pour toute l’entreprise.", "Las fechas se aplican a las ventas y a los movimientos de existencias. Las existencias son actuales. La antigüedad de los saldos de clientes se calcula a día de hoy para toda la empresa.", "Die Datumswahl gilt für Verkäufe und Lagerbewegungen. Bestände sind aktuell. Die Fälligkeit der Kundensalden wird firmenweit zum heutigen Tag ermittelt.", "日期范围适用于销售和库存流水。库存数量为当前数量。客户余额按全公司汇总，账龄截至今天。" } },
            { "missingCosts", new[] { "Lines without comparable cost: {0}", "Lignes sans coût comparable : {0}", "Líneas sin coste comparable: {0}", "Positionen ohne vergleichbare Kosten: {0}", "缺少可比成本的明细行：{0}" } },
            { "excludedDocuments", new[] { "Documents excluded for currency or exchange rate: {0}", "Documents exclus pour devise ou taux de change : {0}", "Documentos excluidos por moneda o tipo de cambio: {0}", "Wegen Währung oder Wechselkurs ausgeschlossene Belege: {0}", "因币种或汇率被排除的单据：{0}" } },
            { "stockMissing", new[] { "Stock items without a positive cost: {0}", "Articles en stock sans coût positif : {0}", "Artículos en existencias sin coste positivo: {0}", "Bestandsartikel ohne positive Kosten: {0}", "缺少正数成本的库存物料：{0}" } },
            { "baseline", new[] { "Historical currency baseline is unconfirmed; consolidated totals and cost margins are unavailable.", "Base historique non confirmée ; totaux consolidés et marges indisponibles.", "Base histórica sin confirmar; totales consolidados y márgenes no disponibles.", "Historische Währungsbasis unbestätigt; konsolidierte Summen und Kostenmargen fehlen.", "历史币种基础尚未确认；无法提供合并总额和成本毛利率。" } },
            { "range", new[] { "The end date must be on or after the start date.", "La date de fin doit suivre la date de début.", "La fecha final debe ser igual o posterior a la inicial.", "Das Enddatum muss am oder nach dem Anfang liegen.", "结束日期必须不早于开始日期。" } },
            { "period", new[] { "Period start", "Début de période", "Inicio de período", "Periodenbeginn", "期间开始" } },
            { "brand", new[] { "Brand", "Marque", "Marca", "Marke", "品牌" } },
            { "reference", new[] { "Reference", "Référence", "Referencia", "Referenz", "件号" } },
            { "name", new[] { "Description", "Description", "Descripción", "Beschreibung", "说明" } },
            { "onhand", new[] { "On hand now", "Disponible actuel", "Disponible actual", "Jetzt verfügbar", "当前在库" } },
            { "value", new[] { "Stock value", "Valeur du stock", "Valor del inventario", "Lagerwert", "库存价值" } },
            { "target", new[] { "Company target gap", "Écart cible société", "Déficit objetivo global", "Lücke zum Firmenziel", "公司目标缺口" } },
            { "last", new[] { "Last recorded sale", "Dernière vente enregistrée", "Última venta registrada", "Letzter erfasster Verkauf", "最近已记录销售" } },
            { "reason", new[] { "Attention / evidence", "Attention / preuve", "Atención / evidencia", "Hinweis / Beleg", "关注／依据" } },
            { "negative", new[] { "Negative stock; review journal", "Stock négatif ; vérifier le journal", "Stock negativo; revisar diario", "Negativer Bestand; Journal prüfen", "库存为负；请检查流水" } },
            { "out", new[] { "Out of stock", "Rupture de stock", "Sin existencias", "Kein Bestand", "缺货" } },
            { "low", new[] { "Below company target", "Sous la cible société", "Bajo objetivo global", "Unter Firmenziel", "低于公司目标" } },
            { "new", new[] { "New / insufficient recorded history", "Nouveau / historique insuffisant", "Nuevo / historial insuficiente", "Neu / unzureichende Historie", "新产品／历史记录不足" } },
            { "never", new[] { "No sale recorded", "Aucune vente enregistrée", "Ninguna venta registrada", "Kein Verkauf erfasst", "没有已记录销售" } },
            { "inactive", new[] { "No sale in {0} days", "Aucune vente depuis {0} jours", "Sin ventas en {0} días", "Kein Verkauf seit {0} Tagen", "{0} 天内没有销售" } },
            { "stocknote", new[] { "Stock value uses current quantities in the selected warehouse and the company’s average purchase cost. Items without a positive recorded cost are excluded from the value. Stock targets apply to the whole company. The last sale comes from recorded invoices. Purchase receipts exclude opening stock.", "La valeur du stock utilise les quantités actuelles de l’entrepôt choisi et le coût d’achat moyen de l’entreprise. Les articles sans coût positif enregistré sont exclus de cette valeur. Les objectifs de stock concernent toute l’entreprise. La dernière vente provient des factures. Les réceptions d’achats excluent le stock initial.", "El valor utiliza las existencias actuales del almacén seleccionado y el coste medio de compra de la empresa. Excluye artículos sin coste positivo registrado. Los objetivos de existencias son de toda la empresa. La última venta procede de las facturas. Las compras recibidas excluyen las existencias iniciales.", "Der Lagerwert beruht auf dem aktuellen Bestand im gewählten Lager und dem durchschnittlichen Einkaufspreis der Firma. Artikel ohne erfasste positive Kosten zählen beim Wert nicht mit. Zielbestände gelten firmenweit. Der letzte Verkauf stammt aus erfassten Rechnungen. Einkaufseingänge enthalten keine Anfangsbestände.", "库存价值按所选仓库的当前数量和全公司的平均进价计算。没有正数成本记录的物料不计入价值。目标库存适用于全公司。最近销售日期来自已记录的发票。采购入库金额不含期初库存。" } },
            { "stockTotals", new[] { "On hand {0} · Stock value {1}", "En stock {0} · Valeur du stock {1}", "En existencias {0} · Valor del inventario {1}", "Bestand {0} · Lagerwert {1}", "现有数量 {0} · 库存价值 {1}" } },
            { "receipts", new[] { "Purchase receipts in this period {0}", "Réceptions d’achats sur la période {0}", "Compras recibidas en el período {0}", "Wareneingänge aus Einkäufen im Zeitraum {0}", "本期采购入库金额 {0}" } },
            { "excludedRow", new[] { "Excluded: currency / FX", "Exclu : devise / taux", "Excluido: moneda / cambio", "Ausgeschlossen: Währung / Kurs", "已排除：币种／汇率" } },
            { "customer", new[] { "Customer", "Client", "Cliente", "Kunde", "客户" } },
            { "balance", new[] { "Balance", "Solde", "Saldo", "Saldo", "余额" } },
            { "notdue", new[] { "Not due / below tolerance", "Non échu / sous tolérance", "No vencido / bajo tolerancia", "Nicht fällig / unter Toleranz", "未到期／低于容差" } },
            { "aged", new[] { "Current balances, aged today ({0}). Sales period and warehouse do not filter customer debts. Credits and unapplied payments stay separate.", "Soldes actuels, âge à ce jour ({0}). Période et entrepôt ne filtrent pas les dettes. Avoirs et paiements non affectés séparés.", "Saldos actuales a hoy ({0}). Período/almacén no filtran deudas. Créditos y pagos sin aplicar separados.", "Aktuelle Salden, heute gealtert ({0}). Zeitraum/Lager filtern Forderungen nicht. Guthaben und offene Zahlungen separat.", "当前余额，按今日（{0}）计算账龄。销售期间和仓库不筛选欠款。预收款与未分配收款单独显示。" } },
            { "credit", new[] { "Credit", "Crédit", "Crédito", "Guthaben", "预收款" } },
            { "unapplied", new[] { "Unapplied", "Non affecté", "Sin aplicar", "Nicht zugeordnet", "未分配" } },
            { "unknown", new[] { "Unknown / review account", "Inconnu / vérifier le compte", "Desconocido / revisar cuenta", "Unbekannt / Konto prüfen", "未知／请检查账户" } },
            { "opening", new[] { "Opening debt not confirmed complete", "Reprise de dettes non confirmée complète", "Deuda inicial no confirmada completa", "Anfangsforderungen nicht vollständig bestätigt", "期初欠款尚未确认完整" } },
            { "date", new[] { "Event date", "Date de l'événement", "Fecha del evento", "Ereignisdatum", "事件日期" } },
            { "doc", new[] { "Document", "Document", "Documento", "Beleg", "单据" } },
            { "event", new[] { "Event", "Événement", "Evento", "Ereignis", "事件" } },
            { "sale", new[] { "Invoice", "Facture", "Factura", "Rechnung", "发票" } },
            { "cancel", new[] { "Cancellation", "Annulation", "Anulación", "Storno", "取消" } },
            { "coststate", new[] { "Cost basis", "Base de coût", "Base de coste", "Kostenbasis", "成本依据" } },
            { "recorded", new[] { "Positive recorded cost", "Coût enregistré positif", "Coste positivo registrado", "Positive erfasste Kosten", "已记录正成本" } },
            { "units", new[] { "Quantity", "Quantité", "Cantidad", "Menge", "数量" } },
            { "time", new[] { "Time", "Date/heure", "Fecha/hora", "Zeit", "时间" } },
            { "type", new[] { "Type", "Type", "Tipo", "Typ", "类型" } },
            { "party", new[] { "Party", "Tiers", "Tercero", "Geschäftspartner", "往来方" } },
            { "note", new[] { "Note", "Note", "Nota", "Notiz", "备注" } },
            { "user", new[] { "User", "Utilisateur", "Usuario", "Benutzer", "用户" } },
            { "action", new[] { "Action", "Action", "Acción", "Aktion", "操作" } },
            { "details", new[] { "Details", "Détails", "Detalles", "Details", "详情" } },
            { "denied", new[] { "Access to this report is unavailable.", "Accès à ce rapport indisponible.", "Acceso a este informe no disponible.", "Zugriff auf diesen Bericht nicht verfügbar.", "无法访问此报表。" } },
            { "csv", new[] { "CSV table (*.csv)|*.csv", "Tableau CSV (*.csv)|*.csv", "Tabla CSV (*.csv)|*.csv", "CSV-Tabelle (*.csv)|*.csv", "CSV 表格 (*.csv)|*.csv" } },
            { "saved", new[] { "Table exported.", "Tableau exporté.", "Tabla exportada.", "Tabelle exportiert.", "表格已导出。" } },
            { "excluded", new[] { "Excluded currency/FX documents: {0}", "Documents exclus devise/taux : {0}", "Documentos excluidos moneda/cambio: {0}", "Wegen Währung/Kurs ausgeschlossene Belege: {0}", "因币种／汇率排除的单据：{0}" } },
            { "incoming", new[] { "On order (company)", "En commande (société)", "Pedido pendiente (global)", "Bestellt (Firma)", "在订购（全公司）" } },
            { "suggested", new[] { "Target gap after orders", "Écart cible après commandes", "Déficit tras pedidos", "Ziellücke nach Bestellungen", "扣除在订后的目标缺口" } },
            { "poerror", new[] { "Some purchase orders are unreadable or pending recovery; incoming quantities are incomplete.", "Certaines commandes sont illisibles ou en attente de reprise ; quantités entrantes incomplètes.", "Hay pedidos ilegibles o pendientes de recuperación; entradas incompletas.", "Einige Bestellungen unlesbar oder nicht wiederhergestellt; Zugänge unvollständig.", "部分采购单无法读取或待恢复；在订数量不完整。" } }
        };

        /// <summary>
        /// Looks the key up with TryGetValue. On a hit, the whole phrase array and L.Cur go to
        /// AdditionalUiLanguages.Select, and its result is returned unchanged. On a miss, the key
        /// itself is returned, so a mistyped key such as "refreh" shows up as "refreh" in the
        /// interface instead of throwing. A null key still throws ArgumentNullException from the
        /// dictionary. Template rows come back with their placeholders unfilled; for example,
        /// T("base") yields "Recorded base: {0}" when the English column is selected, so callers
        /// that need the value filled in should use F.
        /// </summary>
        public static string T(string key) {
            string[] text;
            return Words.TryGetValue(key, out text) ? AdditionalUiLanguages.Select(text, L.Cur) : key;
        }

        /// <summary>
        /// Fills the phrase from T through string.Format, so its rules apply. The values are
        /// matched to the placeholders by index, extra values are ignored, and a placeholder whose
        /// index has no matching value throws FormatException. For example, F("inactive", 30) gives
        /// "No sale in 30 days" in English and "30 天内没有销售" in Chinese. F("scope", a, b, c) gives "a
        /// – b · c" in English but "a 至 b · c" in Chinese, so the same three values work in every
        /// language. For a missing key, the key string itself becomes the format string, so the
        /// values usually vanish from the output. A key with no placeholders returns its text
        /// unchanged.
        /// </summary>
        public static string F(string key, params object[] values) { return string.Format(T(key), values); }
    }

    /// <summary>
    /// An immutable-by-convention value pair: the shown code sets both fields only in the
    /// constructor. Because ToString returns the label, a list of these can be displayed directly
    /// while the selected item still carries its code. Two instances with equal fields are not
    /// equal, because the class does not override Equals, so matching a selection against a new
    /// instance compares references.
    /// </summary>
    public sealed class BusinessAnalyticsChoice {
        /// <summary>
        /// The identifier the caller works with. It is stored exactly as passed, with no trimming
        /// or null check, and it does not change when the interface language changes.
        /// </summary>
        public string Code;
        /// <summary>
        /// The text the user sees, and what ToString returns. It is a public field, so reassigning
        /// it changes what is displayed the next time ToString is called, but it does not change
        /// Code.
        /// </summary>
        public string Label;
        /// <summary>
        /// Stores both arguments as given and performs no validation. Null or empty values are
        /// accepted and simply carried through to Code, Label and ToString.
        /// </summary>
        public BusinessAnalyticsChoice(string code, string label) { Code=code; Label=label; }
        /// <summary>
        /// Returns Label as is, so a choice built with a null label returns null here and an empty
        /// label returns an empty string. Code never appears in this text, so two choices with the
        /// same label but different codes print identically.
        /// </summary>
        public override string ToString() { return Label; }
    }
}
