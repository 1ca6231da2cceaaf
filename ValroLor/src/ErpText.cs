/*
 * Registers the display texts for customers, balances, payments, cancelled lines and
 * opening-balance imports, each in five languages, and records which keys were registered. Add
 * builds one local delegate. For each entry, the delegate hands L.A a key followed by its English,
 * French, Spanish, German and Chinese texts, then appends the key to the shared static list Keys.
 * Keys is therefore empty until Add has run, and afterwards it holds the keys in the order of the
 * calls below. Many texts are composite format templates whose numbered placeholders the caller
 * fills.
 */
namespace ValroLor
{
    /// <summary>
    /// Being static, this class keeps a single Keys list for the whole process rather than one per
    /// instance.
    /// </summary>
    public static class ErpText
    {
        /// <summary>
        /// Readonly only fixes the reference: the list itself is still filled by Add, one key per
        /// delegate call, in call order. One run of Add adds 103 keys.
        /// </summary>
        public static readonly System.Collections.Generic.List<string> Keys = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Nothing here clears Keys, so a second call appends all 103 keys again after the first
        /// set.
        /// </summary>
        public static void Add()
        {
            // The parameter order is key, then English, French, Spanish, German and Chinese. Every
            // call below follows it, so a new entry must too. Two swapped texts would still
            // compile but would file a text under the wrong language.
            System.Action<string, string, string, string, string, string> a = delegate(string k, string en, string fr, string es, string de, string zh){
                // L.A runs before the key is recorded. If it throws, that key never reaches Keys,
                // and Add stops there, leaving only the earlier keys in the list.
                L.A(k, en, fr, es, de, zh);
                Keys.Add(k);
            };
            // The English text of this tab name reappears inside erpBalUnknown as the Customers
            // tab, so renaming it means editing that sentence too.
            a("erpTab", "Customers", "Clients", "Clientes", "Kunden", "客户");
            a("erpSearch", "Find customer:", "Chercher un client :", "Buscar cliente:", "Kunden suchen:", "查找客户：");
            // This button label is quoted word for word in erpNoCardHint and erpRepHelp in every
            // language. Changing it here without changing them would point users to a label that
            // no longer exists.
            a("erpNewCust", "New customer...", "Nouveau client...", "Nuevo cliente...", "Neuer Kunde...", "新建客户...");
            a("erpPay", "Record payment...", "Encaisser...", "Registrar cobro...", "Zahlung erfassen...", "登记收款...");
            a("erpReprise", "Opening balances...", "Reprise...", "Saldos iniciales...", "Anfangssalden...", "期初欠款...");
            a("erpComplete", "Complete...", "Compléter...", "Completar...", "Ergänzen...", "补全资料...");
            a("erpVoidLine", "Cancel this line...", "Annuler cette ligne...", "Anular esta línea...", "Diese Zeile stornieren...", "作废此行...");
            a("erpColBalance", "Balance", "Solde", "Saldo", "Saldo", "余额");
            a("erpColOverdue", "Overdue", "Échu", "Vencido", "Überfällig", "逾期");
            // Each language abbreviates its own unit of days inside the brackets; the texts carry
            // no placeholder.
            a("erpColDays", "Max delay (d)", "Retard max (j)", "Retraso máx. (d)", "Max. Verzug (T)", "最长逾期（天）");
            a("erpColLastPay", "Last payment", "Dernier paiement", "Último cobro", "Letzte Zahlung", "最近收款");
            a("erpColPiece", "Document", "Pièce", "Documento", "Beleg", "单据");
            a("erpColLabel", "Description", "Libellé", "Concepto", "Text", "摘要");
            a("erpColDue", "Due date", "Échéance", "Vencimiento", "Fällig am", "到期日");
            a("erpColDebit", "Debit", "Débit", "Debe", "Soll", "借方");
            a("erpColCredit", "Credit", "Crédit", "Haber", "Haben", "贷方");
            // The Chinese text here is the same as the one for erpStOpen, so the two keys cannot
            // be told apart by their Chinese strings.
            a("erpColRest", "Still owed", "Reste", "Pendiente", "Offen", "未付");
            // Takes one value in {0}. The missing-card variant below puts a # before its {0}.
            a("erpNoCard", "(no customer card) {0}", "(sans fiche) {0}", "(sin ficha) {0}", "(ohne Kundenkarte) {0}", "（无客户档案）{0}");
            // The bracketed part of this text is quoted, without the #{0}, in erpOrphans in each
            // language. The two must stay the same for the message to match what the list shows.
            a("erpMissingCard", "(missing customer card) #{0}", "(fiche manquante) #{0}", "(falta la ficha) #{0}", "(Kundenkarte fehlt) #{0}", "（缺少客户档案）#{0}");
            // The English and Spanish texts escape their inner quotes as \" inside the C# literal,
            // while French and Chinese use their own quotation marks. Any added text must escape
            // plain double quotes the same way.
            a("erpNoCardHint", "Invoices under this name, with no customer card: create the customer with \"New customer...\" (same name) to record his payments.", "Factures à ce nom, sans fiche client : créez le client avec « Nouveau client... » (même nom) pour encaisser ses paiements.", "Facturas a este nombre, sin ficha de cliente: cree el cliente con \"Nuevo cliente...\" (mismo nombre) para registrar sus cobros.", "Rechnungen unter diesem Namen ohne Kundenkarte: den Kunden mit \"Neuer Kunde...\" (gleicher Name) anlegen, um seine Zahlungen zu erfassen.", "此名称的发票没有客户档案：请用“新建客户...”（同一名称）创建客户，才能登记其收款。");
            a("erpNoDetails", "No customer details yet.", "Aucune coordonnée client.", "Sin datos del cliente.", "Noch keine Kundendaten.", "暂无客户资料。");
            // Four slots: {0} and {1} are counts and {2} and {3} are amounts. For example, 40, 12,
            // 350000 and 90000 give "40 customers - 12 owe 350000, of which 90000 overdue".
            a("erpSummary", "{0} customers - {1} owe {2}, of which {3} overdue", "{0} clients - {1} doivent {2}, dont {3} échus", "{0} clientes - {1} deben {2}, de los cuales {3} vencidos", "{0} Kunden - {1} schulden {2}, davon {3} überfällig", "{0} 个客户 - {1} 个欠款 {2}，其中逾期 {3}");
            // One slot, placed inside the brackets in every language.
            a("erpReadOnlyAt", "Read only - the accounts as they were at start ({0})", "Lecture seule - état au démarrage ({0})", "Solo lectura - estado al inicio ({0})", "Nur lesen - Stand beim Start ({0})", "只读 - 启动时的状态（{0}）");
            // Like erpLblPayment below, it keeps its single {0} inside the brackets. These two and
            // erpLblOpening are line descriptions, while erpLblAdvance and erpLblUnapplied are
            // short lowercase fragments with one slot each.
            a("erpLblInvoice", "Invoice ({0})", "Facture ({0})", "Factura ({0})", "Rechnung ({0})", "发票（{0}）");
            a("erpLblOpening", "Old debt (opening balance)", "Dette antérieure (reprise)", "Deuda anterior (saldo inicial)", "Altforderung (Anfangssaldo)", "旧欠款（期初）");
            a("erpLblPayment", "Payment ({0})", "Encaissement ({0})", "Cobro ({0})", "Zahlung ({0})", "收款（{0}）");
            a("erpLblAdvance", "advance {0}", "avance {0}", "anticipo {0}", "Guthaben {0}", "预付款 {0}");
            a("erpLblUnapplied", "not applied {0}", "non affecté {0}", "sin aplicar {0}", "nicht zugeordnet {0}", "未核销 {0}");
            // These status words are lowercase. The late and cancelled variants each take one
            // value: a number of days for erpStLate, a reason for erpStVoid.
            a("erpStPaid", "paid", "payée", "pagada", "bezahlt", "已付清");
            a("erpStPaidAtIssue", "paid at issue", "payée à l'émission", "pagada al emitir", "bei Ausstellung bezahlt", "开票时已付");
            a("erpStPartial", "part paid", "partielle", "pago parcial", "teilbezahlt", "部分付款");
            a("erpStOpen", "open", "ouverte", "pendiente", "offen", "未付");
            // The German text puts {0} first, the others place it after the verb, so the slot
            // index, not its position, ties the number to the sentence.
            a("erpStLate", "overdue {0} d", "en retard {0} j", "vencida {0} d", "{0} T überfällig", "逾期 {0} 天");
            a("erpStVoid", "cancelled: {0}", "annulée : {0}", "anulada: {0}", "storniert: {0}", "已作废：{0}");
            // Capitalised twin of erpStVoid, with the same single slot.
            a("erpVoided", "Cancelled: {0}", "Annulé : {0}", "Anulado: {0}", "Storniert: {0}", "已作废：{0}");
            // {0} sits inside the language's own quotation marks; the English and Spanish quotes
            // are escaped in the literal.
            a("erpAskVoid", "Reason for cancelling the line \"{0}\":", "Motif de l'annulation de la ligne « {0} » :", "Motivo de la anulación de la línea \"{0}\":", "Grund für die Stornierung der Zeile \"{0}\":", "作废此行“{0}”的原因：");
            // The Chinese text uses {1} before {0}, so arguments bind by index, not by order in
            // the sentence. Filled with 5000 and a name, the English reads "5000 recorded for
            // <name>." while the Chinese names the customer first.
            a("erpPaid", "{0} recorded for {1}.", "{0} encaissés pour {1}.", "{0} registrados para {1}.", "{0} für {1} erfasst.", "已为 {1} 登记收款 {0}。");
            // The four payment-mode keys differ only by the upper-case words VERSEMENT, CARTE,
            // EFFET and AUTRE. Keys are plain case-sensitive strings, so any lookup must use
            // exactly these spellings.
            a("erpModeVERSEMENT", "Deposit to our account", "Versement sur compte", "Ingreso en cuenta", "Einzahlung aufs Konto", "存入账户");
            a("erpModeCARTE", "Card / POS", "Carte / TPE", "Tarjeta / TPV", "Karte / Terminal", "银行卡 / POS");
            a("erpModeEFFET", "Bill of exchange", "Effet de commerce", "Letra de cambio", "Wechsel", "汇票");
            a("erpModeAUTRE", "Other", "Autre", "Otro", "Sonstige", "其他");
            // Three slots: amount owed, overdue amount, days. With 1500, 400 and 12 the English
            // reads "Owes 1500 DZD, of which 400 DZD overdue for 12 days". The currency code is
            // written into every text rather than passed in.
            a("erpOwesOverdue", "Owes {0} DZD, of which {1} DZD overdue for {2} days", "Doit {0} DZD, dont {1} DZD échus depuis {2} j", "Debe {0} DZD, de los cuales {1} DZD vencidos hace {2} días", "Schuldet {0} DZD, davon {1} DZD seit {2} Tagen überfällig", "欠款 {0} DZD，其中 {1} DZD 已逾期 {2} 天");
            a("erpOwes", "Owes {0} DZD", "Doit {0} DZD", "Debe {0} DZD", "Schuldet {0} DZD", "欠款 {0} DZD");
            // No slots, unlike the owes and advance lines around it.
            a("erpUpToDate", "Up to date", "À jour", "Al día", "Ausgeglichen", "已结清");
            a("erpAdvance", "Advance {0} DZD", "Avance {0} DZD", "Anticipo {0} DZD", "Guthaben {0} DZD", "预付款 {0} DZD");
            // Four slots. Here {0} is the amount owed, and {3} is money received but not applied.
            a("erpOverdueUnalloc", "Owes {0} DZD, of which {1} DZD overdue for {2} days; {3} DZD received not applied", "Doit {0} DZD, dont {1} DZD échus depuis {2} j ; {3} DZD reçus non affectés", "Debe {0} DZD, de los cuales {1} DZD vencidos hace {2} días; {3} DZD recibidos sin aplicar", "Schuldet {0} DZD, davon {1} DZD seit {2} Tagen überfällig; {3} DZD erhalten, nicht zugeordnet", "欠款 {0} DZD，其中 {1} DZD 已逾期 {2} 天；已收 {3} DZD 未核销");
            // This variant also has four slots, but {0} is not an amount: it stands before a
            // semicolon and takes a whole leading phrase. {1}, {2} and {3} keep the meanings they
            // have in erpOverdueUnalloc.
            a("erpOverdueUnallocEven", "{0}; {1} DZD overdue for {2} days; {3} DZD received not applied", "{0} ; {1} DZD échus depuis {2} j ; {3} DZD reçus non affectés", "{0}; {1} DZD vencidos hace {2} días; {3} DZD recibidos sin aplicar", "{0}; {1} DZD seit {2} Tagen überfällig; {3} DZD erhalten, nicht zugeordnet", "{0}；{1} DZD 已逾期 {2} 天；已收 {3} DZD 未核销");
            // Four slots: {0} owed, {1} overdue, {2} days, {3} not applied.
            a("erpAskOverdueUnalloc", "This customer owes {0} DZD, of which {1} DZD is overdue (oldest due date: {2} days); {3} DZD received but not applied.", "Ce client doit {0} DZD, dont {1} DZD échus (plus ancienne échéance : {2} jours) ; {3} DZD reçus non affectés.", "Este cliente debe {0} DZD, de los cuales {1} DZD están vencidos (vencimiento más antiguo: {2} días); {3} DZD recibidos sin aplicar.", "Dieser Kunde schuldet {0} DZD, davon {1} DZD überfällig (älteste Fälligkeit: {2} Tage); {3} DZD erhalten, aber nicht zugeordnet.", "该客户欠款 {0} DZD，其中 {1} DZD 已逾期（最早到期：{2} 天）；已收 {3} DZD 未核销。");
            // Only three slots, shifted by one from erpAskOverdueUnalloc: the overdue amount is
            // {0}, days {1} and the unapplied amount {2}. A caller reusing the other key's
            // argument list would put the wrong values in place.
            a("erpAskOverdueUnallocEven", "This customer has {0} DZD overdue (oldest due date: {1} days) and {2} DZD received but not applied.", "Ce client a {0} DZD échus (plus ancienne échéance : {1} jours) et {2} DZD reçus non affectés.", "Este cliente tiene {0} DZD vencidos (vencimiento más antiguo: {1} días) y {2} DZD recibidos sin aplicar.", "Dieser Kunde hat {0} DZD überfällig (älteste Fälligkeit: {1} Tage) und {2} DZD erhalten, aber nicht zugeordnet.", "该客户有 {0} DZD 已逾期（最早到期：{1} 天），另有已收 {2} DZD 未核销。");
            // {0} stands for the thing that cannot be read, and the text points to the tab named
            // by erpTab.
            a("erpBalUnknown", "This customer's balance is unknown: {0} cannot be read (see the Customers tab).", "Solde de ce client inconnu : {0} ne peut pas être lu (voir l'onglet Clients).", "Saldo de este cliente desconocido: {0} no se puede leer (vea la pestaña Clientes).", "Saldo dieses Kunden unbekannt: {0} kann nicht gelesen werden (siehe Registerkarte Kunden).", "该客户余额未知：无法读取 {0}（见“客户”选项卡）。");
            // One slot, placed after the word since in each language; erpNoRepriseTag is the same
            // notice without a slot.
            a("erpNoReprise", "Balance tracked since {0} - opening balances not entered", "Solde suivi depuis le {0} - reprise non faite", "Saldo seguido desde el {0} - saldos iniciales no introducidos", "Saldo erfasst seit {0} - Anfangssalden nicht erfasst", "自 {0} 起记录余额 - 期初欠款未录入");
            a("erpNoRepriseTag", "(opening balances not entered)", "(reprise non faite)", "(saldos iniciales no introducidos)", "(Anfangssalden nicht erfasst)", "（期初欠款未录入）");
            // Three slots as in erpOwesOverdue. erpAskOwesNone and erpAskAdvance take a single
            // amount.
            a("erpAskOwes", "This customer owes {0} DZD, of which {1} DZD is overdue (oldest due date: {2} days).", "Ce client doit {0} DZD, dont {1} DZD échus (plus ancienne échéance : {2} jours).", "Este cliente debe {0} DZD, de los cuales {1} DZD están vencidos (vencimiento más antiguo: {2} días).", "Dieser Kunde schuldet {0} DZD, davon {1} DZD überfällig (älteste Fälligkeit: {2} Tage).", "该客户欠款 {0} DZD，其中 {1} DZD 已逾期（最早到期：{2} 天）。");
            a("erpAskOwesNone", "This customer owes {0} DZD (nothing overdue).", "Ce client doit {0} DZD (rien d'échu).", "Este cliente debe {0} DZD (nada vencido).", "Dieser Kunde schuldet {0} DZD (nichts überfällig).", "该客户欠款 {0} DZD（无逾期）。");
            a("erpAskAdvance", "This customer has an advance of {0} DZD.", "Ce client a une avance de {0} DZD.", "Este cliente tiene un anticipo de {0} DZD.", "Dieser Kunde hat ein Guthaben von {0} DZD.", "该客户有预付款 {0} DZD。");
            a("erpCustNew", "New customer", "Nouveau client", "Nuevo cliente", "Neuer Kunde", "新建客户");
            a("erpCustEdit", "Complete the customer card", "Compléter la fiche client", "Completar la ficha del cliente", "Kundenkarte ergänzen", "补全客户档案");
            a("erpCustName", "Name / company", "Nom / raison sociale", "Nombre / razón social", "Name / Firma", "名称 / 公司");
            // {0} comes first, followed by a colon in every language.
            a("erpCustSame", "{0}: nothing to change.", "{0} : rien à changer.", "{0}: nada que cambiar.", "{0}: nichts zu ändern.", "{0}：没有需要更改的内容。");
            a("erpCustKeep", "An empty box keeps what is on file.", "Une case vide garde la valeur enregistrée.", "Una casilla vacía conserva el valor guardado.", "Ein leeres Feld behält den gespeicherten Wert.", "留空的栏位保留已存的内容。");
            a("erpPayTitle", "Record a payment", "Encaisser un paiement", "Registrar un cobro", "Zahlung erfassen", "登记收款");
            a("erpPayMode", "Payment mode", "Mode de paiement", "Forma de pago", "Zahlungsart", "付款方式");
            a("erpAmount", "Amount (DZD)", "Montant (DZD)", "Importe (DZD)", "Betrag (DZD)", "金额（DZD）");
            a("erpAmountCol", "Amount", "Montant", "Importe", "Betrag", "金额");
            a("erpRef", "Reference", "Référence", "Referencia", "Referenz", "参考号");
            a("erpExpected", "Expected cashing date", "Date d'encaissement prévue", "Fecha prevista de cobro", "Einlösung voraussichtl.", "预计兑现日期");
            a("erpPayItems", "Open items, oldest due date first (tick, or type the amount applied)", "Pièces ouvertes, plus ancienne échéance d'abord (cochez, ou tapez le montant affecté)", "Partidas abiertas, el vencimiento más antiguo primero (marque, o escriba el importe aplicado)", "Offene Posten, älteste Fälligkeit zuerst (ankreuzen oder Betrag eintippen)", "未付款项，最早到期在前（勾选或输入核销金额）");
            a("erpColApply", "Applied", "Affecté", "Aplicado", "Zugeordnet", "核销");
            // These two texts describe unapplied money differently, one as an advance applied to
            // later debts, the other as a credit that stays. Each takes the amount in {0}.
            a("erpUnalloc", "Not applied: {0} DZD (kept as an advance, applied automatically to the next debts)", "Non affecté : {0} DZD (avance, appliquée automatiquement aux prochaines dettes)", "Sin aplicar: {0} DZD (anticipo, se aplica automáticamente a las próximas deudas)", "Nicht zugeordnet: {0} DZD (Guthaben, wird automatisch mit den nächsten Forderungen verrechnet)", "未核销：{0} DZD（作为预付款，自动冲抵之后的欠款）");
            a("erpUnallocOff", "Not applied: {0} DZD (stays to the customer's credit)", "Non affecté : {0} DZD (reste au crédit du client)", "Sin aplicar: {0} DZD (queda a favor del cliente)", "Nicht zugeordnet: {0} DZD (bleibt als Guthaben des Kunden)", "未核销：{0} DZD（留作客户的贷方余额）");
            // The 1,000,000 figure is written into every text, with digit grouping that differs by
            // language, while {0} is the only slot. Changing the figure means editing all five
            // strings.
            a("erpCashWarn", "Cash applied to an invoice above 1,000,000 DZD TTC ({0}): above this amount the law asks for a payment through a bank (CTCA art. 30). Check with your accountant.", "Espèces affectées à une facture de plus de 1 000 000 DZD TTC ({0}) : au-delà, la loi demande un paiement par banque (CTCA art. 30). Vérifiez avec votre comptable.", "Efectivo aplicado a una factura de más de 1 000 000 DZD TTC ({0}): por encima de este importe la ley exige un pago bancario (CTCA art. 30). Consulte a su contable.", "Barzahlung auf eine Rechnung über 1 000 000 DZD TTC ({0}): darüber verlangt das Gesetz eine Zahlung über die Bank (CTCA Art. 30). Mit dem Buchhalter klären.", "现金核销到含税超过 1 000 000 DZD 的发票（{0}）：超过此金额，法律要求通过银行付款（CTCA 第 30 条）。请向会计确认。");
            a("erpErrAmount", "Type the amount received (more than 0).", "Tapez le montant reçu (plus de 0).", "Escriba el importe recibido (mayor que 0).", "Erhaltenen Betrag eingeben (größer als 0).", "请输入收款金额（大于 0）。");
            // {0} names the item and {1} is the largest amount that can be applied to it.
            a("erpErrRest", "{0}: at most {1} can be applied.", "{0} : au plus {1} peut être affecté.", "{0}: como máximo se puede aplicar {1}.", "{0}: höchstens {1} zuordenbar.", "{0}：最多可核销 {1}。");
            // {0} is the applied total and {1} the amount received, in that order in every
            // language.
            a("erpErrApplied", "The amounts applied ({0}) are more than the amount received ({1}).", "Les montants affectés ({0}) dépassent le montant reçu ({1}).", "Los importes aplicados ({0}) superan el importe recibido ({1}).", "Die zugeordneten Beträge ({0}) übersteigen den erhaltenen Betrag ({1}).", "核销金额（{0}）超过收款金额（{1}）。");
            a("erpErrPayDate", "The payment date is not valid (it cannot be after today).", "La date du paiement n'est pas valide (elle ne peut pas être après aujourd'hui).", "La fecha del cobro no es válida (no puede ser posterior a hoy).", "Das Zahlungsdatum ist ungültig (es darf nicht nach heute liegen).", "收款日期无效（不能晚于今天）。");
            // File names such as payments.tsv and customers.tsv appear literally here and in
            // erpOrphans, erpNameDiff and erpErrCustId. Renaming a file means editing these texts
            // in all five languages.
            a("erpErrNoLine", "This line is not in payments.tsv any more.", "Cette ligne n'est plus dans payments.tsv.", "Esta línea ya no está en payments.tsv.", "Diese Zeile ist nicht mehr in payments.tsv.", "此行已不在 payments.tsv 中。");
            a("erpErrVoided", "This line is already cancelled.", "Cette ligne est déjà annulée.", "Esta línea ya está anulada.", "Diese Zeile ist schon storniert.", "此行已作废。");
            a("erpRepTitle", "Opening balances: old debts from before the program", "Reprise des dettes antérieures au programme", "Saldos iniciales: deudas anteriores al programa", "Anfangssalden: Altforderungen aus der Zeit vor dem Programm", "期初欠款：使用本程序之前的旧欠款");
            // This help lists the five columns in a fixed order: customer, reference, date, due
            // date, amount. erpRepTooMany repeats that order, so the two should change together.
            // It also quotes the erpNewCust label.
            a("erpRepHelp", "Paste the list from Excel or open its file. Columns in this order: Customer · Reference · Date · Due date · Amount (a header line is allowed; dates like 15/03/2025; no due date = the date). Customers not on file are created. Not the customer proposed? Create him first with \"New customer...\" (his exact name), then paste the list again: lines already imported are unticked.", "Collez la liste depuis Excel ou ouvrez son fichier. Colonnes dans cet ordre : Client · Référence · Date · Échéance · Montant (ligne d'en-tête permise ; dates comme 15/03/2025 ; sans échéance = la date). Les clients absents sont créés. Ce n'est pas le client proposé ? Créez-le d'abord avec « Nouveau client... » (son nom exact), puis recollez la liste : les lignes déjà importées sont décochées.", "Pegue la lista desde Excel o abra su archivo. Columnas en este orden: Cliente · Referencia · Fecha · Vencimiento · Importe (se admite una línea de encabezado; fechas como 15/03/2025; sin vencimiento = la fecha). Los clientes que no existen se crean. ¿No es el cliente propuesto? Créelo primero con \"Nuevo cliente...\" (su nombre exacto) y vuelva a pegar la lista: las líneas ya importadas quedan sin marcar.", "Liste aus Excel einfügen oder ihre Datei öffnen. Spalten in dieser Reihenfolge: Kunde · Referenz · Datum · Fällig am · Betrag (Kopfzeile erlaubt; Datum wie 15/03/2025; ohne Fälligkeit = das Datum). Fehlende Kunden werden angelegt. Nicht der vorgeschlagene Kunde? Ihn zuerst mit \"Neuer Kunde...\" (genauer Name) anlegen, dann die Liste erneut einfügen: schon importierte Zeilen sind nicht angekreuzt.", "从 Excel 粘贴清单或打开其文件。列的顺序：客户 · 参考号 · 日期 · 到期日 · 金额（可有标题行；日期如 15/03/2025；无到期日 = 该日期）。不存在的客户会被创建。不是建议的客户？请先用“新建客户...”（准确名称）创建该客户，再重新粘贴清单：已导入的行不会被勾选。");
            // {0} is the line limit and is stated in the text. The same five column names as
            // erpRepHelp follow in brackets.
            a("erpRepTooMany", "More than {0} lines: this is not a list of old debts (Customer, Reference, Date, Due date, Amount). Nothing was loaded.", "Plus de {0} lignes : ce n'est pas une liste de dettes anciennes (Client, Référence, Date, Échéance, Montant). Rien n'a été chargé.", "Más de {0} líneas: esto no es una lista de deudas antiguas (Cliente, Referencia, Fecha, Vencimiento, Importe). No se cargó nada.", "Mehr als {0} Zeilen: das ist keine Liste von Altforderungen (Kunde, Referenz, Datum, Fällig am, Betrag). Nichts wurde geladen.", "超过 {0} 行：这不是旧欠款清单（客户、参考号、日期、到期日、金额）。未载入任何内容。");
            a("erpRepExample", "Example:", "Exemple :", "Ejemplo:", "Beispiel:", "示例：");
            a("erpRepPaste", "Paste", "Coller", "Pegar", "Einfügen", "粘贴");
            a("erpRepOpen", "Open a file...", "Ouvrir un fichier...", "Abrir un archivo...", "Datei öffnen...", "打开文件...");
            a("erpRepImport", "Import", "Importer", "Importar", "Importieren", "导入");
            a("erpRepDone", "Opening balances complete (every old debt is entered)", "Reprise terminée (toutes les dettes anciennes sont saisies)", "Saldos iniciales completos (todas las deudas antiguas introducidas)", "Anfangssalden vollständig (alle Altforderungen erfasst)", "期初欠款已录完（所有旧欠款均已录入）");
            // Row status labels for the import list take no slots, except erpRepMatch, which takes
            // one name in {0}.
            a("erpRepFound", "customer found", "client trouvé", "cliente encontrado", "Kunde gefunden", "已有客户");
            a("erpRepMatch", "same as {0}?", "correspond à {0} ?", "¿corresponde a {0}?", "entspricht {0}?", "是否为 {0}？");
            a("erpRepNew", "new customer (will be created)", "nouveau client (sera créé)", "cliente nuevo (se crea)", "neuer Kunde (wird angelegt)", "新客户（将创建）");
            a("erpRepDup", "already imported", "déjà importée", "ya importada", "schon importiert", "已导入过");
            a("erpRepTwice", "twice in the list", "en double dans la liste", "repetida en la lista", "doppelt in der Liste", "清单中重复");
            a("erpRepErrClient", "error: customer", "erreur : client", "error: cliente", "Fehler: Kunde", "错误：客户");
            a("erpRepErrDate", "error: date", "erreur : date", "error: fecha", "Fehler: Datum", "错误：日期");
            a("erpRepErrAmount", "error: amount", "erreur : montant", "error: importe", "Fehler: Betrag", "错误：金额");
            // Four slots: lines to import, total amount, new customers, lines in error.
            a("erpRepTotals", "{0} line(s) to import, {1} DZD, {2} new customer(s); {3} line(s) with an error (not imported)", "{0} ligne(s) à importer, {1} DZD, {2} nouveau(x) client(s) ; {3} ligne(s) en erreur (non importées)", "{0} línea(s) a importar, {1} DZD, {2} cliente(s) nuevo(s); {3} línea(s) con error (no se importan)", "{0} Zeile(n) zu importieren, {1} DZD, {2} neue(r) Kunde(n); {3} fehlerhafte Zeile(n) (nicht importiert)", "待导入 {0} 行，{1} DZD，新客户 {2} 个；{3} 行有错误（不导入）");
            // Three slots: debts imported, amount, customers created.
            a("erpRepStatus", "{0} old debt(s) imported ({1} DZD), {2} customer(s) created.", "{0} dette(s) ancienne(s) importée(s) ({1} DZD), {2} client(s) créé(s).", "{0} deuda(s) antigua(s) importada(s) ({1} DZD), {2} cliente(s) creado(s).", "{0} Altforderung(en) importiert ({1} DZD), {2} Kunde(n) angelegt.", "已导入 {0} 笔旧欠款（{1} DZD），新建客户 {2} 个。");
            a("erpRepNothing", "Nothing to import: paste the list or open a file first (and tick its lines).", "Rien à importer : collez la liste ou ouvrez un fichier d'abord (et cochez ses lignes).", "Nada que importar: pegue la lista o abra un archivo primero (y marque sus líneas).", "Nichts zu importieren: zuerst die Liste einfügen oder eine Datei öffnen (und ihre Zeilen ankreuzen).", "没有可导入的内容：请先粘贴清单或打开文件（并勾选各行）。");
            // {0} is the unreadable file. This text tells the user to restore from the backup
            // folder, while erpBusyFile tells them not to, so the two must not be swapped.
            a("erpBadFile", "{0} cannot be read: the customer accounts are read only. Restore the file from the backup folder.", "{0} est illisible : les comptes clients sont en lecture seule. Restaurez le fichier depuis le dossier backup.", "{0} no se puede leer: las cuentas de clientes están en solo lectura. Restaure el archivo desde la carpeta backup.", "{0} ist nicht lesbar: die Kundenkonten sind nur lesbar. Datei aus dem Ordner backup wiederherstellen.", "{0} 无法读取：客户账户为只读。请从 backup 文件夹恢复该文件。");
            a("erpBusyFile", "{0} is in use by another program (backup, antivirus, synchronisation): the customer accounts are read only. Restart the program in a moment - the file is not damaged, do not restore it.", "{0} est utilisé par un autre programme (sauvegarde, antivirus, synchronisation) : les comptes clients sont en lecture seule. Redémarrez le programme dans un moment - le fichier n'est pas abîmé, ne le restaurez pas.", "{0} está en uso por otro programa (copia de seguridad, antivirus, sincronización): las cuentas de clientes están en solo lectura. Reinicie el programa en un momento - el archivo no está dañado, no lo restaure.", "{0} wird von einem anderen Programm benutzt (Sicherung, Virenschutz, Synchronisierung): die Kundenkonten sind nur lesbar. Programm gleich neu starten - die Datei ist nicht beschädigt, nicht wiederherstellen.", "{0} 正被其他程序占用（备份、杀毒、同步）：客户账户为只读。请稍后重新启动本程序 - 文件没有损坏，请勿恢复。");
            // {0} sits inside brackets with a question after it. The quoted label must match the
            // bracketed part of erpMissingCard in each language.
            a("erpOrphans", "payments.tsv names customers that are not in customers.tsv ({0}; restored from an older copy?): their lines are listed apart as \"(missing customer card)\".", "payments.tsv cite des clients absents de customers.tsv ({0} ; restauré depuis une copie plus ancienne ?) : leurs lignes sont listées à part comme « (fiche manquante) ».", "payments.tsv menciona clientes que no están en customers.tsv ({0}; ¿restaurado desde una copia más antigua?): sus líneas se listan aparte como \"(falta la ficha)\".", "payments.tsv nennt Kunden, die nicht in customers.tsv stehen ({0}; aus einer älteren Kopie wiederhergestellt?): ihre Zeilen stehen getrennt als \"(Kundenkarte fehlt)\".", "payments.tsv 中有 customers.tsv 里没有的客户（{0}；是否从较旧的副本恢复？）：其记录单独列为“（缺少客户档案）”。");
            // Four slots: {0} the item, {1} the name on it, {2} the card number, which follows #
            // in every language, and {3} the name on that card.
            a("erpNameDiff", "{0} in the name of {1}, customer card #{2} = {3}: check customers.tsv", "{0} au nom de {1}, fiche #{2} = {3} : vérifiez customers.tsv", "{0} a nombre de {1}, ficha #{2} = {3}: compruebe customers.tsv", "{0} auf den Namen {1}, Kundenkarte #{2} = {3}: customers.tsv prüfen", "{0} 的客户名为 {1}，客户档案 #{2} = {3}：请检查 customers.tsv");
            a("erpErrCustId", "Customer number {0} is already used in customers.tsv: check the file.", "Le numéro client {0} est déjà pris dans customers.tsv : vérifiez le fichier.", "El número de cliente {0} ya está usado en customers.tsv: compruebe el archivo.", "Kundennummer {0} ist in customers.tsv schon vergeben: Datei prüfen.", "客户编号 {0} 在 customers.tsv 中已被占用：请检查该文件。");
            // {0} is a count and {1} takes the list of places.
            a("erpTorn", "{0} damaged line(s) skipped: {1}", "{0} ligne(s) coupée(s) ignorée(s) : {1}", "{0} línea(s) dañada(s) ignorada(s): {1}", "{0} beschädigte Zeile(n) übersprungen: {1}", "已跳过 {0} 行损坏数据：{1}");
            // {0} comes first in every language except Chinese, where the line number {1} sits
            // inside the phrase for line after it.
            a("erpTornAt", "{0} line {1}", "{0} ligne {1}", "{0} línea {1}", "{0} Zeile {1}", "{0} 第 {1} 行");
        }
    }
}
