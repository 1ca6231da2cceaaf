/*
 * Supplies localized labels, help text and error messages for shipment receipt, cost-adjustment
 * and review screens, and models a shipment's route as serializable location snapshots. Both text
 * classes switch on a string key and hand five translations (English, French, Spanish, German,
 * Chinese, in that order) to LandedCustomsText.P, which picks the one shown. They differ only in
 * what an unknown key yields. LandedRoute builds LocationSnapshot values from location references,
 * ports or manual entry, and strips the "PORT:" prefix so snapshots can be compared with stored
 * port keys. It also derives the discharge and customs countries from tracking, route and
 * destination fields in a fixed order of precedence, and lists route inconsistencies as RouteText
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace ValroLor
{
    /// <summary>
    /// Receipt and cost-adjustment wording; keys cover screen labels, two help paragraphs and
    /// validation or posting error messages.
    /// </summary>
    public static class LandedReceiptText
    {
        /// <summary>
        /// Returns the translation for key; the match is exact and case-sensitive, so "Post" would
        /// fall through to the default message.
        /// </summary>
        public static string T(string key)
        {
            switch (key)
            {
                // Each case passes the same five languages in the same positional order; adding a
                // case means supplying all five, or P receives fewer arguments and will not
                // compile.
                case "title": return P("Shipment receipts and cost review", "Réceptions et révision des coûts", "Recepciones y revisión de costes", "Sendungseingang und Kostenprüfung", "货物收货和成本审核");
                case "physical": return P("Physical receipt", "Réception physique", "Recepción física", "Warenannahme", "实物收货");
                case "costs": return P("Later cost adjustments", "Ajustements de coûts ultérieurs", "Ajustes de costes posteriores", "Nachträgliche Kostenanpassungen", "后续成本调整");
                case "product": return P("Product", "Produit", "Producto", "Produkt", "产品");
                case "ordered": return P("Planned", "Prévu", "Previsto", "Geplant", "计划数量");
                case "remaining": return P("Remaining", "Restant", "Pendiente", "Offen", "剩余数量");
                case "accepted": return P("Accepted", "Accepté", "Aceptado", "Angenommen", "合格数量");
                case "damaged": return P("Damaged", "Endommagé", "Dañado", "Beschädigt", "损坏数量");
                case "missing": return P("Missing — close quantity", "Manquant — clôturer", "Faltante — cerrar cantidad", "Fehlend — Menge abschließen", "缺失－关闭数量");
                case "disposition": return P("Damage disposition", "Traitement des dommages", "Tratamiento de daños", "Schadensbehandlung", "损坏处理");
                case "reference": return P("Document/source reference", "Référence du document/source", "Referencia del documento/fuente", "Beleg-/Quellenreferenz", "单据/来源参考");
                case "reason": return P("Reason", "Motif", "Motivo", "Grund", "原因");
                case "basis": return P("Allocation basis", "Base de répartition", "Base de reparto", "Verteilungsgrundlage", "分配依据");
                case "amount": return P("Total adjustment", "Ajustement total", "Ajuste total", "Gesamtanpassung", "总调整额");
                case "inventory": return P("Inventory portion", "Part en stock", "Parte de inventario", "Lageranteil", "库存部分");
                case "expense": return P("Expense/COGS portion", "Part charge/coût vendu", "Parte de gasto/coste vendido", "Aufwands-/Wareneinsatzanteil", "费用/销售成本部分");
                case "post": return P("Post receipt", "Enregistrer la réception", "Registrar recepción", "Eingang buchen", "入账收货");
                case "postCost": return P("Post cost adjustment", "Enregistrer l’ajustement", "Registrar ajuste de coste", "Kostenanpassung buchen", "入账成本调整");
                case "splitConfirmed": return P("I reviewed the stock/expense split", "J’ai vérifié la répartition stock/charge", "He revisado el reparto inventario/gasto", "Lager-/Aufwandssplit geprüft", "我已审核库存/费用分配");
                // Help text shown beside damage disposition; it states the receipt rules in words
                // only, and nothing in this class enforces them.
                case "dispositionHelp": return P("Only accepted quantities enter available stock. Rejected/quarantined damage stays in the receipt record. Missing quantities close the plan and cannot be received again.", "Seules les quantités acceptées entrent en stock disponible. Les dommages refusés/en quarantaine restent dans la réception. Les manquants clôturent le prévu.", "Solo lo aceptado entra en existencias disponibles. Los daños rechazados/en cuarentena quedan en la recepción. Lo faltante cierra la cantidad prevista.", "Nur angenommene Mengen erhöhen verfügbaren Bestand. Abgelehnte/gesperrte Schäden bleiben im Eingangsbeleg. Fehlmengen schließen die Planung ab.", "仅合格数量计入可用库存。拒收/隔离损坏保留在收货记录中。缺失数量会关闭计划，不能再次收货。");
                // Help text for the cost split; the four-decimal precision it mentions matches the
                // "precision" error message further down.
                case "costHelp": return P("Inventory + expense must equal the source charge. Choose the split explicitly; historical sales costs stay unchanged. Negative credits are allowed. Stock precision is four decimals.", "Stock + charge doit égaler le montant source. Vérifiez la répartition ; les coûts historiques des ventes restent inchangés. Avoirs négatifs acceptés. Précision : quatre décimales.", "Inventario + gasto debe igualar el cargo fuente. Revise el reparto; el coste histórico de ventas se conserva. Se permiten abonos negativos. Precisión: cuatro decimales.", "Lager + Aufwand muss dem Quellbetrag entsprechen. Verteilung ausdrücklich prüfen; historische Verkaufskosten bleiben erhalten. Gutschriften zulässig. Vier Dezimalstellen.", "库存部分＋费用部分须等于来源金额。请明确审核分配；历史销售成本保持不变。允许负数贷项。库存精度为四位小数。");
                case "complete": return P("receipt complete", "réception terminée", "recepción completa", "Eingang vollständig", "收货完成");
                case "partial": return P("partial receipt", "réception partielle", "recepción parcial", "Teileingang", "部分收货");
                case "rejected": return P("Rejected", "Refusé", "Rechazado", "Abgelehnt", "拒收");
                case "quarantine": return P("Quarantined", "En quarantaine", "En cuarentena", "Gesperrt", "隔离");
                case "resume": return P("Resume pending operation", "Reprendre l’opération en attente", "Reanudar operación pendiente", "Ausstehenden Vorgang fortsetzen", "恢复待处理操作");
                case "reconcile": return P("Confirm final costs", "Confirmer les coûts finaux", "Confirmar costes finales", "Endkosten bestätigen", "确认最终成本");
                // Cases from here to the default are error messages rather than labels.
                case "identity": return P("The receipt or product identity is invalid.", "L’identité de la réception ou du produit est invalide.", "La identidad de la recepción o producto no es válida.", "Eingangs- oder Produktkennung ungültig.", "收货或产品标识无效。");
                case "quantity": return P("Enter valid accepted, damaged and missing quantities with a damage disposition.", "Indiquez des quantités acceptées, endommagées et manquantes valides et le traitement des dommages.", "Indique cantidades válidas aceptadas, dañadas y faltantes y su tratamiento.", "Gültige angenommene, beschädigte und fehlende Mengen mit Schadensbehandlung eingeben.", "请输入有效的合格、损坏和缺失数量，并选择损坏处理方式。");
                case "over": return P("Cumulative receipt quantities exceed the planned quantity.", "Le cumul des réceptions dépasse la quantité prévue.", "Las cantidades acumuladas superan lo previsto.", "Kumulierte Eingangsmenge überschreitet die Planung.", "累计收货数量超过计划数量。");
                case "split": return P("Confirm a documented allocation: inventory plus expense must equal the adjustment.", "Confirmez une répartition documentée : stock plus charge doit égaler l’ajustement.", "Confirme un reparto documentado: inventario más gasto debe igualar el ajuste.", "Dokumentierte Verteilung bestätigen: Lager plus Aufwand muss der Anpassung entsprechen.", "请确认有依据的分配：库存加费用须等于调整额。");
                case "pending": return P("Resume the pending receipt or cost operation before creating another.", "Reprenez l’opération de réception ou de coût en attente avant d’en créer une autre.", "Reanude la operación pendiente antes de crear otra.", "Ausstehenden Eingang oder Kostenoperation zuerst fortsetzen.", "请先恢复待处理的收货或成本操作，再创建新操作。");
                case "conflict": return P("This operation ID already has different contents; no stock was posted.", "Cet identifiant contient déjà d’autres données ; aucun stock ajouté.", "Este identificador ya tiene otro contenido; no se registró inventario.", "Diese Vorgangskennung hat abweichenden Inhalt; keine Bestandsbuchung.", "此操作标识已有不同内容；未入账库存。");
                case "changed": return P("The saved shipment differs from the receipt snapshot. Review its history before continuing.", "L’expédition enregistrée diffère de la réception. Vérifiez l’historique.", "El envío guardado difiere de la recepción. Revise el historial.", "Gespeicherte Sendung weicht vom Eingangsstand ab. Verlauf prüfen.", "保存的货运与收货快照不同。请先审核历史。");
                case "noReceipt": return P("A posted accepted receipt is required before adjusting its cost.", "Une réception acceptée enregistrée est requise avant son ajustement.", "Se requiere una recepción aceptada registrada antes de ajustar su coste.", "Gebuchter angenommener Eingang vor Kostenanpassung erforderlich.", "调整成本前需要已入账的合格收货。");
                case "legacy": return P("This purchase already has a legacy stock receipt; review its existing journal.", "Cet achat a déjà une réception antérieure ; vérifiez son journal.", "Esta compra ya tiene una recepción anterior; revise su diario.", "Für diesen Einkauf besteht bereits ein alter Wareneingang; Journal prüfen.", "该采购已有旧版入库记录；请审核现有库存日志。");
                case "cost": return P("The inventory portion needs positive stock and must not make inventory value negative.", "La part en stock exige un stock positif et une valeur finale non négative.", "La parte de inventario requiere existencias positivas y valor final no negativo.", "Lageranteil benötigt positiven Bestand und darf den Wert nicht negativ machen.", "库存部分需要正库存，且不得导致库存价值为负。");
                case "precision": return P("This allocation cannot reconcile at four-decimal stock cost precision; review the split.", "Cette répartition ne se rapproche pas à quatre décimales ; vérifiez-la.", "El reparto no concilia a cuatro decimales de coste; revíselo.", "Verteilung lässt sich bei vier Kosten-Dezimalstellen nicht abstimmen; prüfen.", "此分配无法在四位小数库存成本精度下核对一致；请审核分配。");
                case "journal": return P("The landed cost journal entry is invalid; no changes were posted.", "L’écriture de coût rendu est invalide ; aucune modification enregistrée.", "El asiento de coste puesto no es válido; no se registraron cambios.", "Landed-Cost-Journalzeile ungültig; keine Änderungen gebucht.", "到岸成本日志记录无效；未入账更改。");
                // Any unrecognized key, including null or a misspelled key, falls back to the
                // generic invalid-record message, so an error path never shows an empty string.
                default: return P("The receipt record is invalid or exceeds its safe size limit.", "La réception est invalide ou dépasse la taille autorisée.", "El registro no es válido o supera el tamaño permitido.", "Eingangsdatensatz ungültig oder Größenlimit überschritten.", "收货记录无效或超过安全大小限制。");
            }
        }
        /// <summary>
        /// Private forwarder so the cases above read as P(...); the language choice itself happens
        /// in LandedCustomsText.P.
        /// </summary>
        private static string P(string en, string fr, string es, string de, string zh) { return LandedCustomsText.P(en, fr, es, de, zh); }
    }
    /// <summary>
    /// Review and validation prompts for the landed-cost calculation.
    /// </summary>
    public static class LandedReviewText
    {
        /// <summary>
        /// Public, unlike the receipt forwarder, so callers can localize ad hoc strings through
        /// this class as well.
        /// </summary>
        public static string P(string en, string fr, string es, string de, string zh) { return LandedCustomsText.P(en, fr, es, de, zh); }
        /// <summary>
        /// Unlike LandedReceiptText.T, an unknown key is returned unchanged, so a missing entry
        /// shows up as the raw key on screen instead of a generic message.
        /// </summary>
        public static string T(string key)
        {
            switch (key)
            {
                case "purpose": return P("Review the acquisition or overhead treatment", "Vérifiez le traitement en acquisition ou frais généraux", "Revise el tratamiento como adquisición o gastos generales", "Zuordnung zu Anschaffung oder Gemeinkosten prüfen", "请审核采购成本或间接费用分类");
                case "negativeCv": return P("Customs value cannot be negative", "La valeur en douane ne peut pas être négative", "El valor en aduana no puede ser negativo", "Zollwert darf nicht negativ sein", "海关价值不能为负数");
                case "declared": return P("Review unknown or duplicated declared tax codes", "Vérifiez les codes de taxes déclarées inconnus ou dupliqués", "Revise códigos de impuestos declarados desconocidos o duplicados", "Unbekannte oder doppelte angemeldete Steuerkennzeichen prüfen", "请审核未知或重复的申报税种代码");
                case "products": return P("Add products to calculate the shipment.", "Ajoutez des produits pour calculer l’expédition.", "Añada productos para calcular el envío.", "Waren hinzufügen, um die Sendung zu berechnen.", "请添加产品以计算货运成本。");
                case "price": return P("Review the product value", "Vérifiez la valeur du produit", "Revise el valor del producto", "Warenwert prüfen", "请审核产品价值");
                case "expenseState": return P("Review whether this expense applies", "Vérifiez si cette dépense s’applique", "Revise si este gasto corresponde", "Anwendbarkeit dieser Ausgabe prüfen", "请审核此费用是否适用");
                case "amount": return P("Enter an amount or an explicit zero", "Saisissez un montant ou un zéro explicite", "Indique un importe o un cero explícito", "Betrag oder ausdrückliche Null eingeben", "请输入金额或明确的零值");
                case "recovery": return P("Review VAT recovery: percentage, confirmed basis and business use.", "Vérifiez la récupération de TVA : pourcentage, justification confirmée et usage professionnel.", "Revise la recuperación del IVA: porcentaje, fundamento confirmado y uso empresarial.", "Vorsteuerabzug prüfen: Prozentsatz, bestätigte Grundlage und betriebliche Nutzung.", "请审核增值税抵扣比例、确认依据和业务用途。");
                case "reconcile": return P("The supplier invoice total does not reconcile with its goods and included charges.", "Le total de la facture fournisseur ne correspond pas aux marchandises et frais inclus.", "El total de la factura no concuerda con las mercancías y cargos incluidos.", "Lieferantenrechnung stimmt nicht mit Waren und enthaltenen Kosten überein.", "供应商发票总额与货物及所含费用不一致。");
                case "decision": return P("Record the source for the expense or customs-valuation decision", "Indiquez la source de la décision de dépense ou de valeur en douane", "Indique la fuente de la decisión del gasto o valoración aduanera", "Quelle der Kosten- oder Zollwertentscheidung erfassen", "请记录费用或海关估价决定的依据");
                case "currency": return P("Select supported monetary currencies and review their precision.", "Choisissez des devises monétaires prises en charge et vérifiez leur précision.", "Seleccione monedas admitidas y revise su precisión.", "Unterstützte Währungen wählen und Genauigkeit prüfen.", "请选择支持的货币并审核精度。");
                case "invoiceMode": return P("Review how the supplier invoice includes its charges.", "Vérifiez comment la facture fournisseur inclut ses frais.", "Revise cómo la factura incluye sus cargos.", "Zusammensetzung der Lieferantenrechnung prüfen.", "请审核供应商发票包含费用的方式。");
                case "rate": return P("Review exchange-rate direction, date and source", "Vérifiez le sens, la date et la source du taux de change", "Revise dirección, fecha y fuente del tipo de cambio", "Richtung, Datum und Quelle des Wechselkurses prüfen", "请审核汇率方向、日期和来源");
                case "payment": return P("Payment status is not assessed; funding total is not the amount still due.", "Le paiement n’est pas évalué ; le financement total n’est pas le solde dû.", "No se ha evaluado el pago; la financiación total no es el saldo pendiente.", "Zahlungsstatus nicht bewertet; Finanzierungsbedarf ist nicht der offene Betrag.", "付款状态尚未评估；资金总额并非尚欠金额。");
                case "paymentInvalid": return P("Review the paid amount, deferral date and payment source.", "Vérifiez le montant réglé, la date de report et la source du paiement.", "Revise importe pagado, fecha de aplazamiento y fuente del pago.", "Gezahlten Betrag, Aufschubdatum und Zahlungsquelle prüfen.", "请审核已付金额、延期日期和付款依据。");
                case "final": return P("Review the required inputs before finalizing.", "Vérifiez les données requises avant de finaliser.", "Revise los datos necesarios antes de finalizar.", "Erforderliche Angaben vor Abschluss prüfen.", "完成前请审核所需输入。");
                case "snapshot": return P("The finalized calculation snapshot needs review", "Le calcul final enregistré doit être vérifié", "El cálculo final guardado requiere revisión", "Gespeicherte Endberechnung muss geprüft werden", "已保存的最终计算需要审核");
                default: return key;
            }
        }
    }
    /// <summary>
    /// Copy of a location's descriptive fields stored with the shipment, so the shipment keeps its
    /// own values for the place.
    /// </summary>
    public class LocationSnapshot
    {
        /// <summary>
        /// All string fields start as "" so a freshly created snapshot compares and joins without
        /// null checks; deserialized or copied values can still be null.
        /// </summary>
        public string Id = "", Kind = "", Name = "", Country = "", Admin1 = "", Aliases = "", Source = "", Edition = "";
        /// <summary>
        /// IsNullable makes XmlSerializer write a nil element for a missing coordinate instead of
        /// omitting it, so an unknown latitude stays distinguishable from 0.
        /// </summary>
        [XmlElement(IsNullable = true)] public double? Latitude, Longitude;
        /// <summary>
        /// XmlAnyElement collects XML elements the class does not declare when deserializing and
        /// writes them back on serialization, so unknown content survives a load and save round
        /// trip.
        /// </summary>
        [XmlAnyElement] public XmlElement[] Extra;
    }
    /// <summary>
    /// One snapshot per route stage, from dispatch through loading, discharge and customs clearance
    /// to final delivery.
    /// </summary>
    public class ShipmentRoute
    {
        /// <summary>
        /// Every stage starts as an empty snapshot, which HasLocation treats as "no location"
        /// because both Id and Name are "".
        /// </summary>
        public LocationSnapshot Dispatch = new LocationSnapshot(), Loading = new LocationSnapshot(), Discharge = new LocationSnapshot(), CustomsClearance = new LocationSnapshot(), FinalDelivery = new LocationSnapshot();
        /// <summary>
        /// Keeps undeclared XML elements of the route across a load and save, like
        /// LocationSnapshot.Extra.
        /// </summary>
        [XmlAnyElement] public XmlElement[] Extra;
    }
    public static class LandedRoute
    {
        /// <summary>
        /// A snapshot counts as set when it has either an Id or a Name; coordinates and country
        /// alone do not count.
        /// </summary>
        public static bool HasLocation(LocationSnapshot p) { return p != null && ((p.Id ?? "") != "" || (p.Name ?? "") != ""); }
        /// <summary>
        /// Field-by-field copy of a location reference; a null reference yields an empty snapshot
        /// rather than null, so callers can assign the result directly to a route stage.
        /// </summary>
        public static LocationSnapshot Snapshot(LocationReference p) { return p == null ? new LocationSnapshot() : new LocationSnapshot { Id = p.Id, Kind = p.Kind, Name = p.Name, Country = p.Country, Admin1 = p.Admin1, Aliases = p.Aliases, Source = p.Source, Edition = p.Edition, Latitude = p.Latitude, Longitude = p.Longitude }; }
        /// <summary>
        /// Port snapshots get the Id "PORT:" plus the port key, which StoredKey strips again;
        /// Admin1 is left "" because no port field is copied into it.
        /// </summary>
        public static LocationSnapshot SnapshotPort(Port p) { return p == null ? new LocationSnapshot() : new LocationSnapshot { Id = "PORT:" + p.Key, Kind = "port", Name = Ports.NameOf(p), Country = p.CountryCode, Aliases = p.Aliases, Source = p.Source, Edition = p.Edition, Latitude = p.Latitude, Longitude = p.Longitude }; }
        /// <summary>
        /// Hand-entered place: the country is trimmed and upper-cased, and Source is set to
        /// "manual", which Problems reports as unverified for dispatch and final delivery.
        /// </summary>
        public static LocationSnapshot Manual(string name, string country, string kind) { return new LocationSnapshot { Name = name ?? "", Country = (country ?? "").Trim().ToUpperInvariant(), Kind = kind ?? "", Source = "manual" }; }
        /// <summary>
        /// Removes the "PORT:" prefix (ordinal match), so "PORT:XYZ" gives "XYZ"; any other Id is
        /// returned as is, and a null snapshot or Id gives "".
        /// </summary>
        public static string StoredKey(LocationSnapshot p) { string v = p == null ? "" : p.Id ?? ""; return v.StartsWith("PORT:", StringComparison.Ordinal) ? v.Substring(5) : v; }
        /// <summary>
        /// True when the stored key equals the snapshot's key ignoring case, or, for a snapshot
        /// without Id, when its Name equals the stored text exactly (case-sensitive); a null stored
        /// value is compared as "".
        /// </summary>
        public static bool Matches(LocationSnapshot p, string stored) { return HasLocation(p) && (string.Equals(StoredKey(p), stored ?? "", StringComparison.OrdinalIgnoreCase) || (string.IsNullOrEmpty(p.Id) && p.Name == (stored ?? ""))); }
        /// <summary>
        /// Shows the key and name separated by two spaces, or only the name when there is no key;
        /// without a location the legacy text is returned, or "" if that is null.
        /// </summary>
        public static string Display(LocationSnapshot p, string legacy) { return HasLocation(p) ? ((StoredKey(p) != "" ? StoredKey(p) + "  " : "") + p.Name) : (legacy ?? ""); }
        /// <summary>
        /// Resolves the discharge country by precedence: explicit tracking country, then the
        /// tracking discharge location when it matches the port of discharge, then that port's own
        /// country, then the route's discharge stage, and finally DestCountry.
        /// </summary>
        public static string DischargeCountry(Shipment s)
        {
            if (s == null) return "";
            var t = s.Tracking;
            if (t != null)
            {
                // An explicitly entered discharge country wins over everything else and is trimmed
                // and upper-cased.
                if (!string.IsNullOrWhiteSpace(t.DischargeCountry)) return t.DischargeCountry.Trim().ToUpperInvariant();
                // The tracked location is used only if it refers to the same place as Pod, so a
                // location left over from another port is ignored; Matches also returns false for
                // a null DischargeLocation.
                if (Matches(t.DischargeLocation, t.Pod) && !string.IsNullOrWhiteSpace(t.DischargeLocation.Country)) return t.DischargeLocation.Country.Trim().ToUpperInvariant();
                // Port country codes are returned as stored, without trimming or upper-casing.
                var p = Ports.Find(t.Pod); if (p != null) return p.CountryCode;
            }
            // Reached when there is no tracking data or none of the tracking steps produced a
            // country.
            if (s.Route != null && HasLocation(s.Route.Discharge) && !string.IsNullOrWhiteSpace(s.Route.Discharge.Country)) return s.Route.Discharge.Country.Trim().ToUpperInvariant();
            // Last resort; DestCountry is returned unnormalized and null becomes "".
            return s.DestCountry ?? "";
        }
        /// <summary>
        /// Customs country is the route's clearance-stage country (normalized) when one is filled
        /// in; otherwise DestCountry, with "" for a null shipment or null DestCountry.
        /// </summary>
        public static string CustomsCountry(Shipment s)
        {
            return s != null && s.Route != null && s.Route.CustomsClearance != null && !string.IsNullOrWhiteSpace(s.Route.CustomsClearance.Country) ? s.Route.CustomsClearance.Country.Trim().ToUpperInvariant() : (s == null ? "" : s.DestCountry ?? "");
        }
        public static string Signature(LocationSnapshot p)
        {
            // Joins the descriptive fields with "~" for comparing two snapshots as one string;
            // null fields become empty segments, and coordinates and Extra do not affect the
            // result.
            return p == null ? "" : string.Join("~", new string[] { p.Id, p.Kind, p.Name, p.Country, p.Admin1, p.Aliases, p.Source, p.Edition });
        }
        /// <summary>
        /// Lazy iterator: nothing, including the null check, runs until the caller enumerates, and
        /// each condition is re-evaluated on every enumeration.
        /// </summary>
        public static IEnumerable<string> Problems(Shipment s)
        {
            if (s == null) yield break;
            // Country comparison is exact and case-sensitive, so "de" against "DE" counts as a
            // mismatch; a null route country also mismatches any non-empty origin.
            if (s.Route != null && HasLocation(s.Route.Dispatch) && s.Route.Dispatch.Country != (s.OriginCountry ?? "")) yield return RouteText.T("dispatchMismatch");
            if (s.Route != null && HasLocation(s.Route.FinalDelivery) && s.Route.FinalDelivery.Country != (s.DestCountry ?? "")) yield return RouteText.T("deliveryMismatch");
            // Set but manually entered dispatch locations are flagged as unverified.
            if (s.Route != null && HasLocation(s.Route.Dispatch) && s.Route.Dispatch.Source == "manual") yield return RouteText.T("dispatchUnverified");
            if (s.Route != null && HasLocation(s.Route.FinalDelivery) && s.Route.FinalDelivery.Source == "manual") yield return RouteText.T("deliveryUnverified");
            // A free-text origin place without a dispatch location yields the same message; this
            // check and the manual-source check cannot both fire, because one needs HasLocation
            // and the other its absence.
            if ((s.OriginPlace ?? "") != "" && (s.Route == null || !HasLocation(s.Route.Dispatch))) yield return RouteText.T("dispatchUnverified");
            if ((s.DestPlace ?? "") != "" && (s.Route == null || !HasLocation(s.Route.FinalDelivery))) yield return RouteText.T("deliveryUnverified");
            // Any edition other than exactly "2020", including null or empty, is reported as
            // unsupported.
            if ((s.IncotermsEdition ?? "") != "2020") yield return RouteText.T("editionUnsupported");
            // Compares the port's country with the resolved discharge country; when
            // DischargeCountry fell back to this same port they agree, so this only fires when an
            // explicit or tracked discharge country points elsewhere.
            if (s.Tracking != null) { var pod = Ports.Find(s.Tracking.Pod); if (pod != null && pod.CountryCode != DischargeCountry(s)) yield return RouteText.T("dischargeMismatch"); }
        }
    }
}
