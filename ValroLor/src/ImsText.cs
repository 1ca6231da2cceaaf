/*
 * Hands the inventory, sales, stocktake, CSV-import and report texts to L.A, one call per key,
 * each followed by five versions in a fixed argument order: English, French, Spanish, German,
 * Chinese. The method keeps no state and reads nothing. Its rows run top to bottom, and
 * LandedText.Add and TrackText.Add run last. Many rows quote the labels of other keys, so renaming
 * a button or column usually means editing every sentence that names it as well, in all five
 * languages. Placeholders such as {0} stand for values that the text itself does not hold.
 */
using System;

namespace ValroLor
{
    /// <summary>
    /// Declared static and without fields, so it cannot be instantiated and carries nothing from
    /// one call to the next; Add is all it contains.
    /// </summary>
    public static class ImsText
    {
        /// <summary>
        /// Works as a flat script with no branch, loop or return value, so each call below runs in
        /// the order written every time Add runs. Adding a key means adding one more call with a
        /// key and five texts. The delegate type below makes a row with four or six texts a compile
        /// error, so one language cannot be left out without notice.
        /// </summary>
        public static void Add()
        {
            // The local is named Add, like the enclosing method, and C# name lookup finds the
            // local first, so each Add(...) below goes through this delegate instead of recursing
            // into ImsText.Add. Renaming the local without renaming the calls would bind them to
            // the parameterless method, and they would no longer compile. The six string
            // parameters pin each row to one key and exactly five texts. The position of an
            // argument, not any label, decides which language a text is in.
            Action<string, string, string, string, string, string> Add = L.A;

            // All five versions end with \r\n followed by {0}, so the value lands on its own line
            // under the instruction. Keep that break in front of {0} in every language when
            // editing. Otherwise the value runs into the last sentence in some languages only.
            // This row covers the stored setting being unreadable, and the next row covers the
            // folder that setting points to being unreachable.
            Add("imsWorkspacePreference", "The saved business-folder setting could not be read. Restore access to this file, then reopen the program.\r\n{0}", "Impossible de lire le réglage du dossier de l’entreprise. Rétablissez l’accès à ce fichier, puis rouvrez le logiciel.\r\n{0}", "No se pudo leer la configuración de la carpeta de la empresa. Restablezca el acceso a este archivo y vuelva a abrir el programa.\r\n{0}", "Der gespeicherte Geschäftsdatenpfad konnte nicht gelesen werden. Stellen Sie den Zugriff auf diese Datei wieder her und öffnen Sie das Programm erneut.\r\n{0}", "无法读取已保存的业务文件夹设置。请恢复对此文件的访问，然后重新打开程序。\r\n{0}");
            // Same layout as the row above: the sentences, then \r\n and {0} on a separate line.
            // The advice has three steps (reconnect, check the path and access, reopen), and every
            // language keeps all three. Shortening one version alone would give users of different
            // languages different advice for the same failure.
            Add("imsWorkspaceReconnect", "The saved business folder is unavailable or unrecognized. Reconnect the drive or network folder, check the path and your access, then reopen the program.\r\n{0}", "Le dossier de l’entreprise est inaccessible ou non reconnu. Reconnectez le lecteur ou le dossier réseau, vérifiez le chemin et vos droits, puis rouvrez le logiciel.\r\n{0}", "La carpeta de la empresa no está disponible o no se reconoce. Vuelva a conectar la unidad o carpeta de red, compruebe la ruta y sus permisos y abra el programa de nuevo.\r\n{0}", "Der gespeicherte Datenordner ist nicht erreichbar oder wird nicht erkannt. Verbinden Sie das Laufwerk oder den Netzwerkordner erneut, prüfen Sie Pfad und Zugriffsrechte und öffnen Sie das Programm wieder.\r\n{0}", "已保存的业务文件夹不可用或无法识别。请重新连接驱动器或网络文件夹，检查路径和访问权限，然后重新打开程序。\r\n{0}");

            // Tab names
            Add("tabFinder", "Parts Finder", "Recherche pièces", "Buscador de piezas", "Teilesuche", "零件查询");
            // French names this tab Stock rather than using a closer word for Inventory. French
            // texts further down use the same word (Stock bas, le stock est ouvert, Ouvrez le
            // stock), so keep them in step if this label changes.
            Add("tabInv", "Inventory", "Stock", "Inventario", "Lager", "库存");
            // English, French and German join the two words with an ampersand, while Spanish and
            // Chinese spell out the conjunction. The rows under the Sales & Documents heading
            // further down hold the texts for this tab.
            Add("tabSales", "Sales & Documents", "Ventes & documents", "Ventas y documentos", "Verkauf & Belege", "销售与单据");
            // Only the name of the tab; the rows under the Reports tab heading carry its date
            // range, totals and table titles.
            Add("tabRep", "Reports", "Rapports", "Informes", "Berichte", "报表");

            // The Add to stock / Add to invoice buttons
            Add("btnAddStock", "Add to stock", "Ajouter au stock", "Añadir al stock", "Ins Lager", "加入库存");
            // notInStock, two rows down, quotes only the stock button's text, so renaming this
            // invoice button does not require editing any other row here.
            Add("btnAddInv", "Add to invoice", "Ajouter à la facture", "Añadir a la factura", "Zur Rechnung", "加入发票");
            // Three placeholders in a fixed order: {0} after "In stock", {1} after "at", then two
            // spaces and {2}. The Chinese version drops "at" and labels {1} as 售价, the sale price,
            // so whatever fills {1} must fit that reading in all languages. The double space
            // before {2} appears in all five versions and is part of the text.
            Add("finderInStock", "In stock: {0} at {1}  {2}", "En stock : {0} à {1}  {2}", "En stock: {0} a {1}  {2}", "Auf Lager: {0} zu {1}  {2}", "库存：{0}，售价 {1}  {2}");
            // Each language quotes its own btnAddStock text, with its own quotation marks: «
            // Ajouter au stock », "Añadir al stock", "Ins Lager", “加入库存”. Renaming that button
            // means editing this row in all five languages, or the message will point to a button
            // that no longer exists under that name.
            Add("notInStock", "{0} is not in stock yet. Add it with \"Add to stock\" first.", "{0} n'est pas encore en stock. Ajoutez-le d'abord avec « Ajouter au stock ».", "{0} aún no está en stock. Añádalo primero con \"Añadir al stock\".", "{0} ist noch nicht auf Lager. Zuerst mit \"Ins Lager\" anlegen.", "{0} 尚无库存，请先用“加入库存”添加。");

            // Inventory (Stock) tab
            Add("fltAllItems", "All", "Tous", "Todos", "Alle", "全部");
            // The key says Reorder, but every language shows a low-stock label. Its help text is
            // hlpFltLow, and its counted form is fltLowCount two rows down, which is this text
            // followed by the count in brackets.
            Add("fltReorder", "Low stock", "Stock bas", "Stock bajo", "Niedriger Bestand", "库存不足");
            Add("fltOut", "Out of stock", "En rupture", "Sin stock", "Nicht vorrätig", "缺货");
            // These are the counted forms of fltReorder and fltOut: each one is the plain label
            // plus {0} in brackets. With {0}=4 the English reads "Low stock (4)". Chinese uses
            // full-width brackets （）. Keep each plain label and its counted form identical apart
            // from the bracket so they read as one filter.
            Add("fltLowCount", "Low stock ({0})", "Stock bas ({0})", "Stock bajo ({0})", "Niedriger Bestand ({0})", "库存不足（{0}）");
            Add("fltOutCount", "Out of stock ({0})", "En rupture ({0})", "Sin stock ({0})", "Nicht vorrätig ({0})", "缺货（{0}）");
            // The three hlpFlt rows explain the three filter labels above, one row each and in the
            // same order: all items, low stock, then out of stock.
            Add("hlpFltAll", "Shows every item.", "Affiche tous les articles.", "Muestra todos los artículos.", "Zeigt alle Artikel.", "显示所有物料。");
            // The text names three other labels, and each language uses its own version of them:
            // colReorder (Minimum stock, Stock minimum, Stock mínimo, Mindestbestand, 最低库存),
            // invAdd (New item) and invEdit (Edit). Renaming any of those keys' texts means
            // editing this row too. The sentence also states that no order is placed, and all five
            // versions keep that statement.
            Add("hlpFltLow", "Shows only the items whose quantity is at or below their Minimum stock, so you can see what to buy again. It does not place an order. Set an item's Minimum stock in New item or Edit.", "Affiche seulement les articles dont la quantité est égale ou inférieure à leur Stock minimum, pour voir ce qu'il faut racheter. Aucune commande n'est passée. Le Stock minimum d'un article se règle dans Nouvel article ou Modifier.", "Muestra solo los artículos cuya cantidad es igual o inferior a su Stock mínimo, para ver qué hay que volver a comprar. No hace ningún pedido. El Stock mínimo de un artículo se fija en Nuevo artículo o Editar.", "Zeigt nur die Artikel, deren Menge den Mindestbestand erreicht oder unterschreitet, damit Sie sehen, was nachgekauft werden muss. Es wird nichts bestellt. Den Mindestbestand eines Artikels legen Sie unter Neuer Artikel oder Bearbeiten fest.", "只显示数量等于或低于其最低库存的物料，方便您查看需要再次采购的物料。不会下任何订单。物料的最低库存在“新增物料”或“编辑”中设置。");
            Add("hlpFltOut", "Shows only the items with no quantity left.", "Affiche seulement les articles dont il ne reste plus rien.", "Muestra solo los artículos sin cantidad restante.", "Zeigt nur die Artikel, von denen nichts mehr da ist.", "只显示已没有库存的物料。");
            // The help text states an "at or below" rule. With a minimum of 5, a Qty of 5 counts
            // as low stock and a Qty of 6 does not. It also states that 0 means no warning until
            // the item runs out. The text quotes colQty (Qty, Qté, Cant., Menge, 数量) and
            // fltReorder (Low stock), so those labels and this row change together.
            Add("hlpReorder", "The quantity at which you want to buy this item again. When Qty is at or below it, the line turns orange and the item is listed under Low stock. 0 = no warning until the item runs out.", "La quantité à partir de laquelle vous voulez racheter cet article. Quand la Qté est égale ou inférieure, la ligne devient orange et l'article apparaît sous Stock bas. 0 = aucun avertissement avant la rupture.", "La cantidad a partir de la cual quiere volver a comprar este artículo. Cuando la Cant. es igual o inferior, la línea se vuelve naranja y el artículo aparece en Stock bajo. 0 = ningún aviso hasta que se agote.", "Die Menge, ab der Sie diesen Artikel nachkaufen möchten. Ist die Menge gleich oder kleiner, wird die Zeile orange und der Artikel erscheint unter Niedriger Bestand. 0 = keine Warnung, bis der Artikel ausgeht.", "您希望再次采购此物料时的数量。当数量等于或低于该值时，该行变为橙色，物料列在“库存不足”下。0 = 用完之前不提醒。");
            Add("hlpAvgCost", "What you paid for one unit of this item, on average, in {0}. It is your cost, not your selling price. Example: you bought 20 at 3,000, then 10 at 3,600: the average is 3,200. Selling does not change it. Costs added through Landed cost are included.", "Ce que vous avez payé en moyenne pour une unité de cet article, en {0}. C'est votre coût, pas votre prix de vente. Exemple\u00A0: vous en avez acheté 20 à 3\u00A0000, puis 10 à 3\u00A0600\u00A0: la moyenne est 3\u00A0200. Une vente ne la change pas. Les frais ajoutés par Coût de revient sont compris.", "Lo que pagó en promedio por una unidad de este artículo, en {0}. Es su costo, no su precio de venta. Ejemplo: compró 20 a 3.000 y luego 10 a 3.600: el promedio es 3.200. Vender no lo cambia. Incluye los costos añadidos con Coste de importación.", "Was Sie im Durchschnitt für ein Stück dieses Artikels bezahlt haben, in {0}. Das sind Ihre Kosten, nicht Ihr Verkaufspreis. Beispiel: Sie kauften 20 zu 3.000, dann 10 zu 3.600: der Durchschnitt ist 3.200. Ein Verkauf ändert ihn nicht. Über Einstandskosten hinzugefügte Kosten sind enthalten.", "您为此物料每一件平均支付的价格，单位 {0}。这是您的成本，不是售价。例如：先以 3,000 买入 20 件，再以 3,600 买入 10 件，平均为 3,200。销售不会改变它。通过“到岸成本”添加的费用已包含在内。");
            // The text says "one unit", as hlpCost does. Both help rows describe per-unit prices,
            // not line totals.
            Add("hlpSalePrice", "The price you sell one unit for.", "Le prix auquel vous vendez une unité.", "El precio al que vende una unidad.", "Der Preis, zu dem Sie ein Stück verkaufen.", "您出售一件的价格。");
            // The text quotes colQty and colAvgCost joined by the × sign (U+00D7), and each
            // language uses its own column labels (Qté × Prix d'achat moyen, Menge × Ø
            // Einkaufspreis). With the figures from hlpAvgCost, 30 units × 3,200 gives a value of
            // 96,000.
            Add("hlpValue", "Qty × Purchase price (avg): what the stock of this item cost you.", "Qté × Prix d'achat moyen\u00A0: ce que le stock de cet article vous a coûté.", "Cant. × Precio de compra medio: lo que le costó el stock de este artículo.", "Menge × Ø Einkaufspreis: was Sie der Bestand dieses Artikels gekostet hat.", "数量 × 平均进价：此物料库存花费您的金额。");
            // This row covers a single supplier price for one unit. hlpAvgCost covers the running
            // average of those prices, and hlpMoveCost covers the cost recorded on one movement.
            Add("hlpCost", "What you pay the supplier for one unit.", "Ce que vous payez au fournisseur pour une unité.", "Lo que paga al proveedor por una unidad.", "Was Sie dem Lieferanten für ein Stück bezahlen.", "您为一件向供应商支付的价格。");
            // The text splits by movement kind: a delivery carries its own purchase price, while a
            // sale or a correction carries the average purchase price. Those kinds match mvIN,
            // mvOUT and mvADJ further down, and the column it explains is colMoveCost.
            Add("hlpMoveCost", "The cost of one unit in this movement: the purchase price of a delivery, or the average purchase price for a sale or a correction.", "Le coût d'une unité dans ce mouvement\u00A0: le prix d'achat d'une livraison, ou le prix d'achat moyen pour une vente ou une correction.", "El costo de una unidad en este movimiento: el precio de compra de una entrega, o el precio de compra medio para una venta o una corrección.", "Die Kosten eines Stücks in dieser Bewegung: der Einkaufspreis einer Lieferung oder der Ø Einkaufspreis bei einem Verkauf oder einer Korrektur.", "此次变动中一件的成本：进货时为进价，销售或调整时为平均进价。");
            Add("tipLowStock", "Low stock: {0} in stock, minimum {1}.", "Stock bas\u00A0: {0} en stock, minimum {1}.", "Stock bajo: {0} en stock, mínimo {1}.", "Niedriger Bestand: {0} auf Lager, Minimum {1}.", "库存不足：库存 {0}，最低 {1}。");
            Add("tipOutOfStock", "Out of stock.", "En rupture de stock.", "Sin stock.", "Nicht vorrätig.", "缺货。");
            // invAdd is the short button label, and mAdd further down is the long title with
            // instructions. invAdd's text is also quoted inside hlpFltLow.
            Add("invAdd", "New item", "Nouvel article", "Nuevo artículo", "Neuer Artikel", "新增物料");
            Add("invReceive", "Receive", "Réception", "Recepción", "Wareneingang", "入库");
            // The sentence ends with the Receive label of invReceive in each language (la
            // réception, Recepción, Wareneingang, 入库), so the two rows change together. {0} opens
            // the sentence in every version.
            Add("invOpenDuplicateReceive", "{0} is already in stock. Open Receive", "{0} est déjà en stock. Ouvrir la réception", "{0} ya está en stock. Abrir Recepción", "{0} ist bereits auf Lager. Wareneingang öffnen", "{0} 已在库存中。打开入库");
            Add("invEdit", "Edit", "Modifier", "Editar", "Bearbeiten", "编辑");
            Add("invHistory", "History", "Historique", "Historial", "Verlauf", "历史");
            // This is the short button label. importTitle and importTitleShort under the CSV
            // import heading carry the window's own texts.
            Add("invImport", "Import file", "Importer", "Importar", "Importieren", "导入文件");

            // Column headers of the inventory table
            Add("colLocation", "Location", "Emplacement", "Ubicación", "Lagerplatz", "库位");
            // The abbreviations here (Qté, Cant.) are the forms quoted inside hlpReorder, hlpValue
            // and stkColFrozen, so keep them identical across those rows.
            Add("colQty", "Qty", "Qté", "Cant.", "Menge", "数量");
            // German uses the sign Ø for "average", and hlpValue and hlpMoveCost repeat the same
            // "Ø Einkaufspreis". English spells it "(avg)".
            Add("colAvgCost", "Purchase price (avg)", "Prix d'achat moyen", "Precio de compra medio", "Ø Einkaufspreis", "平均进价");
            // This is a different column from colAvgCost: hlpMoveCost explains that it holds a
            // per-movement cost, which is the average only for sales and corrections.
            Add("colMoveCost", "Cost per unit", "Coût par unité", "Costo por unidad", "Kosten pro Stück", "单位成本");
            Add("colSalePrice", "Sale price", "Prix de vente", "Precio de venta", "Verkaufspreis", "售价");
            Add("colValue", "Value", "Valeur", "Valor", "Wert", "金额");
            // This is the label that hlpFltLow and hlpReorder quote as Minimum stock. fltReorder
            // and colReorder share the Reorder suffix but have different texts.
            Add("colReorder", "Minimum stock", "Stock minimum", "Stock mínimo", "Mindestbestand", "最低库存");

            // The New stock item / Edit / Receive / Import CSV window
            Add("fCatSearch", "Find in catalogue", "Chercher au catalogue", "Buscar en catálogo", "Im Katalog suchen", "在目录中查找");
            // fCatStart, fCatLoading, fCatNone and fCatUnavailable are four alternative hints for
            // the same catalogue search. Each one tells the user they can still fill in the boxes
            // on the right by hand, and all five languages keep that fallback.
            Add("fCatStart", "Type a part number or a name. Click a match to fill the boxes on the right. Not in the catalogue? Fill them in yourself.", "Tapez une référence ou un nom. Cliquez sur un résultat pour remplir les cases à droite. Absent du catalogue\u00A0? Remplissez-les vous-même.", "Escriba una referencia o un nombre. Haga clic en un resultado para rellenar las casillas de la derecha. ¿No está en el catálogo? Rellénelas a mano.", "Teilenummer oder Namen eingeben. Einen Treffer anklicken, um die Felder rechts auszufüllen. Nicht im Katalog? Felder selbst ausfüllen.", "输入零件号或名称。点击匹配项即可填好右侧各栏。目录里没有？请自行填写。");
            Add("fCatLoading", "The catalogue is still loading. Matches will appear here in a few seconds. You can already fill in the boxes on the right.", "Le catalogue se charge encore. Les résultats apparaîtront ici dans quelques secondes. Vous pouvez déjà remplir les cases à droite.", "El catálogo aún se está cargando. Los resultados aparecerán aquí en unos segundos. Ya puede rellenar las casillas de la derecha.", "Der Katalog wird noch geladen. Treffer erscheinen hier in wenigen Sekunden. Die Felder rechts können Sie schon ausfüllen.", "目录仍在加载，几秒后匹配项会显示在这里。您现在就可以填写右侧各栏。");
            // {0} sits inside quotation marks that follow each language's convention: “ ” in
            // English, « » with no-break spaces in French, « » in Spanish, „ “ in German and “ ”
            // in Chinese. An edit should keep the marks that fit the language.
            Add("fCatNone", "No match for “{0}”. Not in the catalogue? Type the part number, brand and name on the right.", "Aucun résultat pour «\u00A0{0}\u00A0». Absent du catalogue\u00A0? Saisissez la référence, la marque et la désignation à droite.", "Sin resultados para «{0}». ¿No está en el catálogo? Escriba la referencia, la marca y la descripción a la derecha.", "Kein Treffer für „{0}“. Nicht im Katalog? Teilenummer, Marke und Bezeichnung rechts eingeben.", "未找到“{0}”。目录中没有？请在右侧填写零件号、品牌和名称。");
            Add("fCatUnavailable", "The catalogue is not available. Type the part number, brand and name on the right.", "Le catalogue n'est pas disponible. Saisissez la référence, la marque et la désignation à droite.", "El catálogo no está disponible. Escriba la referencia, la marca y la descripción a la derecha.", "Der Katalog ist nicht verfügbar. Teilenummer, Marke und Bezeichnung rechts eingeben.", "目录不可用。请在右侧输入零件号、品牌和名称。");
            Add("fQty", "Quantity", "Quantité", "Cantidad", "Menge", "数量");
            // fQty, fQtyReceived and fQtyStock are three labels for the same number in different
            // contexts. They share one Chinese word, 数量, as a base, and German uses Menge in all
            // three.
            Add("fQtyReceived", "Quantity received", "Quantité reçue", "Cantidad recibida", "Erhaltene Menge", "入库数量");
            Add("fQtyStock", "Quantity in stock", "Quantité en stock", "Cantidad en stock", "Menge auf Lager", "库存数量");
            Add("fCost", "Purchase price", "Prix d'achat", "Precio de compra", "Einkaufspreis", "进价");
            Add("fSupplier", "Supplier", "Fournisseur", "Proveedor", "Lieferant", "供应商");
            // The labels are abbreviated in four languages (fourn., prov., Lief., LS), so keep
            // them to a similar length if they change. English spells the words out.
            Add("fDocRef", "Supplier invoice / BL", "Facture fourn. / BL", "Factura prov. / albarán", "Lief.-Rechnung / LS", "供应商发票/送货单");
            Add("fNote", "Note", "Remarque", "Nota", "Bemerkung", "备注");
            Add("fNotes", "Notes", "Remarques", "Notas", "Notizen", "备注");
            // fQtyReason labels the reason box for a quantity change. stkReason covers the
            // stocktake correction, and imsErrQtyReason is the error shown when this box is left
            // empty.
            Add("fQtyReason", "Reason for the change", "Motif du changement", "Motivo del cambio", "Grund der Änderung", "更改原因");
            Add("btnSave", "Save", "Enregistrer", "Guardar", "Speichern", "保存");
            // btnCancel is a generic dialog button, while btnCancelDoc further down is the action
            // that cancels a saved document. Their French and Spanish texts differ (Annuler /
            // Annuler le document, Cancelar / Anular documento).
            Add("btnCancel", "Cancel", "Annuler", "Cancelar", "Abbrechen", "取消");
            Add("btnClose", "Close", "Fermer", "Cerrar", "Schließen", "关闭");
            // The title lists the order of the form (catalogue reference, then location, price and
            // initial quantity). Chinese names 售价, the sale price, where the others name just a
            // price.
            Add("mAdd", "New stock item: find the reference in the catalogue, then location, price and initial quantity", "Nouvel article : cherchez la référence au catalogue, puis emplacement, prix et quantité initiale", "Nuevo artículo: busque la referencia en el catálogo, luego ubicación, precio y cantidad inicial", "Neuer Artikel: Nummer im Katalog suchen, dann Lagerplatz, Preis und Anfangsbestand", "新增物料：先在目录中查找零件号，再填写库位、售价和初始数量");
            Add("mReceive", "Receive goods: {0}", "Réception de marchandise : {0}", "Recepción de mercancía: {0}", "Wareneingang: {0}", "入库：{0}");
            Add("mEdit", "Edit: {0}", "Modifier : {0}", "Editar: {0}", "Bearbeiten: {0}", "编辑：{0}");
            Add("mHistory", "History: {0}", "Historique : {0}", "Historial: {0}", "Verlauf: {0}", "历史：{0}");
            // Three values in a fixed order: item count, unit count, stock value. For example 12,
            // 340 and 96,000 give "12 items, 340 units in stock, stock value 96,000". Chinese
            // keeps the same order.
            Add("invSummary", "{0} items, {1} units in stock, stock value {2}", "{0} articles, {1} unités en stock, valeur du stock {2}", "{0} artículos, {1} unidades en stock, valor del stock {2}", "{0} Artikel, {1} Einheiten auf Lager, Lagerwert {2}", "{0} 种物料，库存 {1} 件，库存金额 {2}");
            Add("invBarcodeLabels", "Barcode labels…", "Étiquettes code-barres…", "Etiquetas de código de barras…", "Barcode-Etiketten…", "条码标签…");
            // The phoneStock rows belong to one feature: an action that saves selected stock lines
            // as an HTML file to open on a phone. phoneStockSelect, phoneStockUnavailable and
            // phoneStockExtension are its three messages for bad input.
            Add("phoneStockAction", "Save selected stock for phone…", "Enregistrer le stock sélectionné pour téléphone…", "Guardar stock seleccionado para el móvil…", "Ausgewählten Bestand fürs Handy speichern…", "保存所选库存供手机查看…");
            Add("phoneStockTitle", "Stock snapshot", "État du stock", "Existencias guardadas", "Bestandsübersicht", "库存快照");
            // The text tells the user that the saved file is a copy taken at one moment and has to
            // be saved again after stock changes. phoneStockAsOf puts the moment into the page as
            // {0}.
            Add("phoneStockSaved", "Copy the saved HTML file to your phone and open it in a browser. Save a new copy when stock changes.", "Copiez le fichier HTML sur votre téléphone et ouvrez-le dans un navigateur. Enregistrez une nouvelle copie si le stock change.", "Copie el archivo HTML al móvil y ábralo en un navegador. Guarde otra copia cuando cambie el stock.", "Kopieren Sie die HTML-Datei auf Ihr Handy und öffnen Sie sie im Browser. Speichern Sie nach Bestandsänderungen eine neue Kopie.", "将保存的 HTML 文件复制到手机并用浏览器打开。库存变化后请重新保存。");
            Add("phoneStockAsOf", "Stock as of {0}", "Stock au {0}", "Existencias a fecha de {0}", "Bestand vom {0}", "库存时间：{0}");
            Add("phoneStockOnHand", "On hand", "En stock", "Disponible", "Bestand", "现有数量");
            Add("phoneStockSearch", "Find a part number or brand", "Rechercher une référence ou une marque", "Buscar referencia o marca", "Teilenummer oder Marke suchen", "搜索零件号或品牌");
            Add("phoneStockNoResults", "No matching stock lines.", "Aucune ligne correspondante.", "No hay existencias que coincidan.", "Keine passenden Bestandspositionen.", "没有匹配的库存记录。");
            Add("phoneStockSelect", "Select stock lines to save.", "Sélectionnez les lignes de stock à enregistrer.", "Seleccione las líneas de stock que desea guardar.", "Wählen Sie die zu speichernden Bestandspositionen.", "请选择要保存的库存行。");
            Add("phoneStockUnavailable", "Open the inventory before saving.", "Ouvrez le stock avant d’enregistrer.", "Abra el inventario antes de guardar.", "Öffnen Sie vor dem Speichern den Bestand.", "请先打开库存再保存。");
            // The extension .html is written the same way in all five languages.
            Add("phoneStockExtension", "Choose an HTML (.html) file.", "Choisissez un fichier HTML (.html).", "Seleccione un archivo HTML (.html).", "Wählen Sie eine HTML-Datei (.html).", "请选择 HTML (.html) 文件。");
            // The ellipsis is the single character … (U+2026), used in all five versions, as in
            // the other menu-style rows with an ellipsis here.
            Add("invPhoneStocktake", "Phone stocktake…", "Inventaire par téléphone…", "Inventario por teléfono…", "Inventur per Telefon…", "手机盘点…");
            Add("invScanHint", "Scan a stock barcode into the search box to find its item", "Scannez un code-barres de stock dans la recherche pour trouver l'article", "Escanee un código de barras de stock en la búsqueda para encontrar el artículo", "Lager-Barcode ins Suchfeld scannen, um den Artikel zu finden", "在搜索框中扫描库存条码即可找到物料");
            Add("invBatchScan", "Batch scan: add / verify / remove…", "Scan par lot : ajouter / vérifier / retirer…", "Escaneo por lotes: añadir / verificar / quitar…", "Stapel-Scan: hinzufügen / prüfen / entfernen…", "批量扫描：添加 / 核对 / 移除…");
            // The em dash (—) separates the window name from the instruction in every language.
            // The part before it matches stkSessionTitle and invPhoneStocktake.
            Add("stocktakeTitle", "Phone stocktake — check the counts before correcting the stock", "Inventaire par téléphone — vérifiez les comptages avant de corriger le stock", "Inventario por teléfono — revise los recuentos antes de corregir el stock", "Inventur per Telefon — Zählungen prüfen, bevor der Bestand korrigiert wird", "手机盘点 — 更正库存前请核对盘点数量");
            // The text states three rules: phone counts never change stock on their own, uncounted
            // items keep their quantity, and a link lasts 24 hours. Each version repeats all three
            // and the number 24. If any rule or the hour count changes, all five must change
            // together.
            Add("stkIntro", "Choose a saved count below, or freeze the quantities of the selected items in this warehouse to start a new one. The counts typed on the phone never change the stock by themselves: you check them here, then apply them. An item that is not counted keeps its quantity. A phone link works for 24 hours.", "Choisissez un comptage enregistré ci-dessous, ou figez les quantités des articles sélectionnés dans ce dépôt pour en commencer un nouveau. Les quantités saisies sur le téléphone ne changent jamais le stock toutes seules : vous les vérifiez ici, puis vous les appliquez. Un article non compté garde sa quantité. Un lien pour le téléphone est valable 24 heures.", "Elija un recuento guardado abajo, o congele las cantidades de los artículos seleccionados en este almacén para empezar uno nuevo. Las cantidades escritas en el teléfono nunca cambian el stock por sí solas: usted las revisa aquí y luego las aplica. Un artículo no contado conserva su cantidad. Un enlace para el teléfono es válido 24 horas.", "Wählen Sie unten eine gespeicherte Zählung, oder halten Sie die Mengen der ausgewählten Artikel in diesem Lager fest, um eine neue zu beginnen. Die auf dem Telefon eingegebenen Mengen ändern den Bestand nie von selbst: Sie prüfen sie hier und wenden sie dann an. Ein nicht gezählter Artikel behält seine Menge. Ein Telefon-Link gilt 24 Stunden.", "请在下方选择已保存的盘点，或冻结此仓库中所选物料的数量以开始新的盘点。手机上录入的数量绝不会自动改变库存：您先在这里核对，再进行应用。未盘点的物料保持原数量。手机链接的有效期为 24 小时。");
            // Freeze is the key word of this feature. stkColFrozen, stkFrozen and stkIntro use the
            // same verb in each language (figer, congelar, festhalten, 冻结), so a new word here
            // needs the same word in those rows.
            Add("stkCreate", "Freeze selected items", "Figer les articles sélectionnés", "Congelar los artículos seleccionados", "Ausgewählte Artikel festhalten", "冻结所选物料");
            // The label joins two actions with a slash. stkFrozen and stkNetworkFailed tell the
            // user that a retry keeps the same count.
            Add("stkPublish", "Publish / retry link", "Publier / réessayer le lien", "Publicar / reintentar el enlace", "Link veröffentlichen / erneut versuchen", "发布 / 重试链接");
            Add("stkRefresh", "Refresh phone counts", "Actualiser les comptages du téléphone", "Actualizar los recuentos del teléfono", "Zählungen vom Telefon aktualisieren", "刷新手机盘点数量");
            Add("stkRevoke", "Disable link", "Désactiver le lien", "Desactivar el enlace", "Link deaktivieren", "停用链接");
            Add("stkColReference", "Reference", "Référence", "Referencia", "Referenz", "件号");
            Add("stkColDescription", "Description / bin", "Désignation / emplacement", "Descripción / ubicación", "Beschreibung / Fach", "说明 / 货位");
            // Together with stkColCounted and stkColDifference this makes three number columns.
            // stkApply and stkConfirm refer to the differences between them.
            Add("stkColFrozen", "Qty when frozen", "Qté figée", "Cant. congelada", "Menge beim Festhalten", "冻结时数量");
            Add("stkColCounted", "Counted", "Compté", "Contado", "Gezählt", "盘点数");
            // French uses Écart, and stkConfirm and stkLatest repeat that word, so change them
            // together.
            Add("stkColDifference", "Difference", "Écart", "Diferencia", "Differenz", "差额");
            Add("stkLink", "Phone link (copy it once published)", "Lien pour le téléphone (à copier après publication)", "Enlace para el teléfono (cópielo después de publicarlo)", "Link für das Telefon (nach dem Veröffentlichen kopieren)", "手机链接（发布后复制）");
            Add("stkCopyLink", "Copy link", "Copier le lien", "Copiar el enlace", "Link kopieren", "复制链接");
            Add("stkReason", "Reason for the correction", "Motif de la correction", "Motivo de la corrección", "Grund der Korrektur", "更正原因");
            // The checkbox text. stkChanged asks the user to tick it again after the phone counts
            // change, and each language names the same box in both rows.
            Add("stkConfirm", "I checked every counted difference of this finished count", "J'ai vérifié chaque écart de ce comptage terminé", "He revisado cada diferencia de este recuento terminado", "Ich habe jede Differenz dieser abgeschlossenen Zählung geprüft", "我已核对本次已完成盘点的每一项差额");
            Add("stkApply", "Apply the checked corrections", "Appliquer les corrections vérifiées", "Aplicar las correcciones revisadas", "Geprüfte Korrekturen anwenden", "应用已核对的更正");
            // {0} is the only variable part, and it appears in all five versions.
            Add("stkSessionTitle", "Stocktake {0}", "Inventaire {0}", "Inventario {0}", "Inventur {0}", "盘点 {0}");
            Add("stkNotCounted", "Not counted", "Non compté", "No contado", "Nicht gezählt", "未盘点");
            // The retry statement here ("the same count is used") matches the one in
            // stkNetworkFailed, so keep the two consistent.
            Add("stkFrozen", "The quantities of the selected items are saved on this PC. Publish the link when you are ready; if it fails, try again: the same count is used.", "Les quantités des articles sélectionnés sont enregistrées sur ce PC. Publiez le lien quand vous êtes prêt ; en cas d'échec, réessayez : le même comptage est repris.", "Las cantidades de los artículos seleccionados se guardaron en este PC. Publique el enlace cuando esté listo; si falla, vuelva a intentarlo: se usa el mismo recuento.", "Die Mengen der ausgewählten Artikel sind auf diesem PC gespeichert. Veröffentlichen Sie den Link, wenn Sie bereit sind; schlägt es fehl, versuchen Sie es erneut: Es bleibt dieselbe Zählung.", "所选物料的数量已保存在本电脑上。准备好后发布链接；如果失败，请重试：仍使用同一次盘点。");
            Add("stkBadLink", "The phone service did not send back a valid link. Nothing was changed. Try again.", "Le service du téléphone n'a pas renvoyé de lien valide. Rien n'a été modifié. Réessayez.", "El servicio del teléfono no devolvió un enlace válido. No se cambió nada. Vuelva a intentarlo.", "Der Telefondienst hat keinen gültigen Link zurückgegeben. Nichts wurde geändert. Bitte erneut versuchen.", "手机服务未返回有效链接。未作任何更改。请重试。");
            // The text limits what the holder of the link can do to the selected lines, and it
            // tells the user to keep the link private. All five versions say both.
            Add("stkLinkReady", "Link ready. Anyone who has it can count only the selected lines. Keep it private.", "Lien prêt. Toute personne qui l'a peut compter uniquement les lignes sélectionnées. Gardez-le pour vous.", "Enlace listo. Quien lo tenga solo puede contar las líneas seleccionadas. Manténgalo privado.", "Link bereit. Wer ihn hat, kann nur die ausgewählten Zeilen zählen. Geben Sie ihn nicht weiter.", "链接已就绪。拿到链接的人只能盘点所选的行。请勿外传。");
            // {0} follows "Count:" and the sentence then asks the user to check every difference.
            // The state words in the next five rows are written in lower case.
            Add("stkLatest", "Count: {0}. Check every counted difference before you apply.", "Comptage : {0}. Vérifiez chaque écart avant d'appliquer.", "Recuento: {0}. Revise cada diferencia antes de aplicar.", "Zählung: {0}. Prüfen Sie jede Differenz, bevor Sie anwenden.", "盘点：{0}。应用前请核对每一项差额。");
            // The five state rows (active, completed, revoked, expired, cancelled) are parallel
            // lower-case fragments. Adding a state means adding one row with all five languages.
            Add("stkStateActive", "in progress on the phone", "en cours sur le téléphone", "en curso en el teléfono", "läuft auf dem Telefon", "手机上正在盘点");
            Add("stkStateCompleted", "finished", "terminé", "terminado", "abgeschlossen", "已完成");
            Add("stkStateRevoked", "link disabled", "lien désactivé", "enlace desactivado", "Link deaktiviert", "链接已停用");
            Add("stkStateExpired", "expired", "expiré", "caducado", "abgelaufen", "已过期");
            Add("stkStateCancelled", "cancelled", "annulé", "cancelado", "abgebrochen", "已取消");
            Add("stkRevoked", "Link disabled. The stock was not changed.", "Lien désactivé. Le stock n'a pas été modifié.", "Enlace desactivado. El stock no se cambió.", "Link deaktiviert. Der Bestand wurde nicht geändert.", "链接已停用。库存未作更改。");
            Add("stkChanged", "The counts changed on the phone. Check the new counts, tick the box again, then apply.", "Les comptages ont changé sur le téléphone. Vérifiez les nouveaux comptages, recochez la case, puis appliquez.", "Los recuentos cambiaron en el teléfono. Revise los nuevos recuentos, marque de nuevo la casilla y aplique.", "Die Zählungen haben sich auf dem Telefon geändert. Prüfen Sie die neuen Zählungen, setzen Sie das Häkchen erneut und wenden Sie dann an.", "手机上的盘点数量已变化。请核对新的数量，重新勾选后再应用。");
            // The plural is handled inside the text with "(s)" in the Latin-script languages and
            // by "(en)" in German, not by a separate singular row. With {0}=1 the English reads "1
            // correction(s)". Chinese needs no plural mark.
            Add("stkApplied", "{0} correction(s) saved in the stock history. This count is finished and cannot be applied again.", "{0} correction(s) enregistrée(s) dans l'historique du stock. Ce comptage est terminé et ne peut plus être appliqué.", "{0} corrección(es) guardada(s) en el historial del stock. Este recuento está terminado y no puede aplicarse otra vez.", "{0} Korrektur(en) im Lagerverlauf gespeichert. Diese Zählung ist abgeschlossen und kann nicht erneut angewendet werden.", "已在库存历史中保存 {0} 项更正。本次盘点已结束，不能再次应用。");
            // A count-level warning with no placeholder. The advice is to refresh and check again.
            Add("stkDuplicate", "The phone sent the same line twice. Refresh the counts and check them again.", "Le téléphone a envoyé deux fois la même ligne. Actualisez les comptages et vérifiez-les de nouveau.", "El teléfono envió dos veces la misma línea. Actualice los recuentos y revíselos de nuevo.", "Das Telefon hat dieselbe Zeile zweimal gesendet. Aktualisieren Sie die Zählungen und prüfen Sie sie erneut.", "手机重复发送了同一行。请刷新盘点数量并重新核对。");
            Add("stkContacting", "Contacting the phone service…", "Connexion au service du téléphone…", "Conectando con el servicio del teléfono…", "Verbindung mit dem Telefondienst…", "正在连接手机服务…");
            // {0} opens the text, followed by a space, in all five versions. The rest reassures
            // the user that the frozen quantities are kept.
            Add("stkNetworkFailed", "{0} The saved quantities are kept: you can try again.", "{0} Les quantités enregistrées sont conservées : vous pouvez réessayer.", "{0} Las cantidades guardadas se conservan: puede volver a intentarlo.", "{0} Die gespeicherten Mengen bleiben erhalten: Sie können es erneut versuchen.", "{0} 已保存的数量会保留：您可以重试。");
            Add("pickItem", "Select a line in the list first.", "Sélectionnez d'abord une ligne dans la liste.", "Seleccione primero una línea de la lista.", "Zuerst eine Zeile in der Liste wählen.", "请先在列表中选择一行。");
            Add("invQtyWas", "was {0}", "avant\u00A0: {0}", "antes: {0}", "vorher: {0}", "原为 {0}");
            // The text separates two paths: correcting a count here, and recording a delivery
            // through Receive. It quotes invReceive in each language (Réception, Recepción,
            // Wareneingang, 入库).
            Add("invQtyHint", "Change the quantity only to correct a count (lost, damaged, found). The difference is saved in the item's history with your reason. For a delivery from a supplier, use Receive.", "Ne changez la quantité que pour corriger un comptage (perte, casse, article retrouvé). L'écart est noté dans l'historique de l'article avec votre motif. Pour une livraison fournisseur, utilisez Réception.", "Cambie la cantidad solo para corregir un recuento (pérdida, daño, hallazgo). La diferencia se guarda en el historial del artículo con su motivo. Para una entrega de un proveedor, use Recepción.", "Menge nur ändern, um eine Zählung zu korrigieren (Verlust, Schaden, Fund). Die Differenz wird mit Ihrem Grund im Verlauf des Artikels gespeichert. Für eine Lieferung bitte Wareneingang verwenden.", "只有在更正盘点结果（丢失、损坏、找回）时才更改数量。差额会连同您填写的原因记入该物料的历史。供应商到货请使用“入库”。");
            // invQtyNoRight, invQtyPickWarehouse, invQtyArchived, invQtyReadOnly and invQtyPlan
            // give five separate reasons for not correcting a quantity, each with its own remedy.
            Add("invQtyNoRight", "Your profile cannot correct stock quantities. Ask a manager or the administrator.", "Votre profil ne permet pas de corriger les quantités en stock. Adressez-vous à un responsable ou à l'administrateur.", "Su perfil no permite corregir las cantidades en stock. Consulte a un responsable o al administrador.", "Ihr Profil darf Lagermengen nicht korrigieren. Wenden Sie sich an einen Manager oder den Administrator.", "您的账号无权更正库存数量。请联系主管或管理员。");
            Add("invQtyPickWarehouse", "Choose one warehouse at the top to correct its quantity. The number shown is the total of all warehouses.", "Choisissez un dépôt en haut pour corriger sa quantité. Le nombre affiché est le total de tous les dépôts.", "Elija un almacén arriba para corregir su cantidad. El número mostrado es el total de todos los almacenes.", "Oben ein Lager wählen, um dessen Menge zu korrigieren. Die angezeigte Zahl ist die Summe aller Lager.", "请先在上方选择一个仓库，再更正其数量。这里显示的是所有仓库的合计。");
            Add("invQtyArchived", "This item is archived. Restore it to correct its quantity.", "Cet article est archivé. Restaurez-le pour corriger sa quantité.", "Este artículo está archivado. Restáurelo para corregir su cantidad.", "Dieser Artikel ist archiviert. Stellen Sie ihn wieder her, um seine Menge zu korrigieren.", "此物料已归档。请先恢复，再更正数量。");
            Add("invQtyReadOnly", "Read only here: the inventory is open in another window or on another PC.", "Lecture seule ici\u00A0: le stock est ouvert dans une autre fenêtre ou sur un autre PC.", "Solo lectura aquí: el inventario está abierto en otra ventana o en otro PC.", "Hier nur lesen: Das Lager ist in einem anderen Fenster oder auf einem anderen PC geöffnet.", "此处只读：库存已在另一个窗口或另一台电脑上打开。");
            Add("invQtyPlan", "Your subscription does not allow correcting this quantity. Open My license / billing to check your plan.", "Votre abonnement ne permet pas de corriger cette quantité. Vérifiez votre offre dans Ma licence / facturation.", "Su suscripción no permite corregir esta cantidad. Revise su plan en Mi licencia / facturación.", "Ihr Abonnement erlaubt keine Korrektur dieser Menge. Prüfen Sie Ihren Tarif unter Meine Lizenz / Abrechnung.", "您的订阅不允许更正此数量。请在“我的许可证 / 账单”中查看您的套餐。");
            // {0} holds a lead-in and {1} the stock quantity shown again in the box. With {1}=12
            // the English reads "...shows the stock again (12)". The text then tells the user to
            // press Save again, which quotes btnSave.
            Add("invQtyRefused", "{0} The quantity you typed was not saved and the box shows the stock again ({1}). Press Save again to save your other changes.", "{0} La quantité saisie n'a pas été enregistrée et la case affiche de nouveau le stock ({1}). Cliquez encore sur Enregistrer pour enregistrer vos autres modifications.", "{0} La cantidad escrita no se guardó y la casilla vuelve a mostrar el stock ({1}). Pulse Guardar otra vez para guardar sus otros cambios.", "{0} Die eingegebene Menge wurde nicht gespeichert, das Feld zeigt wieder den Bestand ({1}). Klicken Sie erneut auf Speichern, um Ihre anderen Änderungen zu speichern.", "{0} 您输入的数量未保存，此框已重新显示库存（{1}）。请再次点击“保存”以保存其他更改。");
            // A plain hyphen surrounded by spaces separates the two parts in the Latin-script
            // versions, and Chinese uses ——. The closing "nothing was saved" matches
            // imsErrFileBusy.
            Add("imsErrSelection", "The selected line no longer matches this panel. Select the item again and reopen the panel - nothing was saved.", "La ligne sélectionnée ne correspond plus à ce panneau. Sélectionnez de nouveau l'article et rouvrez le panneau - rien n'a été enregistré.", "La línea seleccionada ya no corresponde a este panel. Seleccione de nuevo el artículo y vuelva a abrir el panel - no se guardó nada.", "Die gewählte Zeile passt nicht mehr zu diesem Feld. Artikel erneut wählen und das Feld wieder öffnen - nichts wurde gespeichert.", "所选行与此面板不再对应。请重新选择该物料并再次打开面板——未保存任何内容。");

            // CSV import window
            Add("importTitle", "Stock CSV: reference ; quantity ; unit cost ; sale price ; location ; name", "CSV de stock : référence ; quantité ; coût unitaire ; prix de vente ; emplacement ; désignation", "CSV de stock: referencia ; cantidad ; costo ; precio de venta ; ubicación ; nombre", "Lager-CSV: Nummer ; Menge ; Einstandspreis ; Verkaufspreis ; Lagerplatz ; Bezeichnung", "库存CSV：零件号；数量；单位成本；售价；库位；名称");
            Add("importTitleShort", "CSV import", "Import CSV", "Importación CSV", "CSV-Import", "CSV导入");
            // Five counts: lines read, new items, stock entries, lines not imported, references
            // not in the catalogue. For example {0}=10, {1}=6, {2}=3, {3}=1, {4}=2 reads "10 lines
            // read: 6 new items, 3 stock entries, 1 lines not imported. 2 references...". Chinese
            // keeps the same order.
            Add("importDone", "{0} lines read: {1} new items, {2} stock entries, {3} lines not imported. {4} references are not in the catalogue (imported without brand).", "{0} lignes lues : {1} nouveaux articles, {2} entrées en stock, {3} lignes non importées. {4} références absentes du catalogue (importées sans marque).", "{0} líneas leídas: {1} artículos nuevos, {2} entradas de stock, {3} líneas no importadas. {4} referencias no están en el catálogo (importadas sin marca).", "{0} Zeilen gelesen: {1} neue Artikel, {2} Lagerzugänge, {3} Zeilen nicht importiert. {4} Nummern nicht im Katalog (ohne Marke importiert).", "读取 {0} 行：新增 {1} 种物料，入库 {2} 笔，{3} 行未导入。{4} 个零件号不在目录中（已导入，无品牌）。");
            // {0} receives the list of line numbers. The reasons given (quantity, cost or price
            // unreadable, or cost not given) repeat the CSV field names from importTitle.
            Add("importBad", "Line numbers not imported (quantity, cost or price not readable, or cost missing): {0}", "Numéros des lignes non importées (quantité, coût ou prix illisible, ou coût manquant) : {0}", "Líneas no importadas (cantidad, costo o precio ilegible, o falta el costo): {0}", "Nicht importierte Zeilen (Menge, Einstand oder Preis unlesbar oder Einstand fehlt): {0}", "未导入的行号（数量、成本或价格无法识别，或缺少成本）：{0}");
            // Yes and No are spelled in each language's own words (Oui/Non, Sí/No, Ja/Nein, 是/否).
            // \r\n\r\n leaves an empty line before the choice line. Three spaces separate the two
            // choices in each version.
            Add("importExisting", "{0} references of the file are already in stock.\r\nAdd their quantities to the stock again?\r\n\r\nYes = add them   No = skip them (import only the new references)", "{0} références du fichier sont déjà en stock.\r\nAjouter encore leurs quantités au stock ?\r\n\r\nOui = les ajouter   Non = les ignorer (importer seulement les nouvelles références)", "{0} referencias del archivo ya están en stock.\r\n¿Añadir otra vez sus cantidades al stock?\r\n\r\nSí = añadirlas   No = omitirlas (importar solo las referencias nuevas)", "{0} Nummern der Datei sind schon im Lager.\r\nIhre Mengen noch einmal zubuchen?\r\n\r\nJa = zubuchen   Nein = überspringen (nur neue Nummern importieren)", "文件中有 {0} 个零件号已在库存中。\r\n是否再次把它们的数量加入库存？\r\n\r\n是 = 加入   否 = 跳过（只导入新零件号）");

            // The movement types seen in the History window
            Add("mvIN", "Purchase", "Achat", "Compra", "Einkauf", "采购入库");
            Add("mvOUT", "Sale", "Vente", "Venta", "Verkauf", "销售出库");
            Add("mvADJ", "Adjustment", "Correction", "Ajuste", "Korrektur", "调整");
            Add("mvRET", "Return / cancelled sale", "Retour / vente annulée", "Devolución / venta anulada", "Rückgabe / Storno", "退货/作废");

            // Column headers of the History window's movements table
            Add("colTime", "Date", "Date", "Fecha", "Datum", "日期");
            Add("colType", "Type", "Type", "Tipo", "Art", "类型");
            // This key carries the Mv suffix because colPrice does not appear here. Its text is
            // just "Price".
            Add("colPriceMv", "Price", "Prix", "Precio", "Preis", "价格");
            Add("colDoc", "Document", "Document", "Documento", "Beleg", "单据");
            Add("colParty", "Supplier / customer", "Fournisseur / client", "Proveedor / cliente", "Lieferant / Kunde", "供应商/客户");
            Add("colUser", "User", "Utilisateur", "Usuario", "Benutzer", "用户");
            Add("colNote", "Note", "Remarque", "Nota", "Bemerkung", "备注");

            // Sales & Documents
            Add("sDocType", "Document", "Document", "Documento", "Beleg", "单据");
            // The three document types, dtFAC, dtPRO and dtQUO, have plural filter counterparts
            // fltFAC, fltPRO and fltQUO further down. Keep each singular row and its plural row
            // matching.
            Add("dtFAC", "Invoice", "Facture", "Factura", "Rechnung", "发票");
            Add("dtPRO", "Proforma invoice", "Facture proforma", "Factura proforma", "Proformarechnung", "形式发票");
            Add("dtQUO", "Quotation", "Devis", "Presupuesto", "Angebot", "报价单");
            Add("colDate", "Date", "Date", "Fecha", "Datum", "日期");
            Add("sPayment", "Payment", "Paiement", "Pago", "Zahlung", "付款方式");
            // payTerm (On account) is the mode that sDue and imsErrDue pair with a settlement
            // date.
            Add("payCash", "Cash", "Espèces", "Efectivo", "Bar", "现金");
            Add("payCheque", "Cheque", "Chèque", "Cheque", "Scheck", "支票");
            Add("payTransfer", "Bank transfer", "Virement", "Transferencia", "Überweisung", "转账");
            Add("payTerm", "On account", "À terme", "A crédito", "Auf Rechnung", "赊账");
            // The stamp duty label that totals, quoteSplitStamp and quoteSplitRounding also name.
            // Chinese uses 印花税 in each of them.
            Add("sTimbre", "Stamp duty", "Droit de timbre", "Timbre fiscal", "Stempelgebühr", "印花税");
            Add("colCustomer", "Customer", "Client", "Cliente", "Kunde", "客户");
            Add("sAddress", "Address", "Adresse", "Dirección", "Adresse", "地址");
            Add("sPhone", "Phone", "Tél.", "Tel.", "Tel.", "电话");
            Add("sFind", "Find in stock", "Chercher en stock", "Buscar en stock", "Im Lager suchen", "在库存中查找");
            Add("sPrice", "Unit price", "Prix unitaire", "Precio unitario", "Einzelpreis", "单价");
            Add("btnAddLine", "Add line", "Ajouter la ligne", "Añadir línea", "Zeile hinzufügen", "添加行");
            Add("btnRemoveLine", "Remove line", "Retirer la ligne", "Quitar línea", "Zeile entfernen", "删除行");
            Add("colTotal", "Total", "Montant", "Importe", "Betrag", "金额");
            // Four amounts in a fixed order: subtotal, tax, total, stamp duty, separated by three
            // spaces. French names them HT and TTC. With 1,000, 190, 1,190 and 12 the English
            // reads "Subtotal 1,000   Tax 190   Total 1,190   Stamp duty 12".
            Add("totals", "Subtotal {0}   Tax {1}   Total {2}   Stamp duty {3}", "Total HT {0}   Taxe {1}   Total TTC {2}   Timbre {3}", "Subtotal {0}   Impuesto {1}   Total {2}   Timbre {3}", "Netto {0}   Steuer {1}   Brutto {2}   Stempel {3}", "不含税 {0}   税额 {1}   含税合计 {2}   印花税 {3}");
            // netToPay is the sentence form with {0}, and colNet is the column header. Both share
            // the same words in every language.
            Add("netToPay", "Net to pay: {0}", "Net à payer : {0}", "Neto a pagar: {0}", "Zu zahlen: {0}", "应付净额：{0}");
            Add("colNet", "Net to pay", "Net à payer", "Neto a pagar", "Zu zahlen", "应付净额");
            Add("btnNew", "New", "Nouveau", "Nuevo", "Neu", "新建");
            Add("btnValidate", "Validate & save", "Valider et enregistrer", "Validar y guardar", "Buchen & speichern", "确认并保存");
            Add("btnPrintInv", "Print document", "Imprimer le document", "Imprimir documento", "Beleg drucken", "打印单据");
            Add("btnPrintBl", "Print delivery note", "Imprimer le bon de livraison", "Imprimir albarán", "Lieferschein drucken", "打印送货单");
            Add("btnOpen", "Open", "Ouvrir", "Abrir", "Öffnen", "打开");
            Add("btnCancelDoc", "Cancel document", "Annuler le document", "Anular documento", "Beleg stornieren", "作废单据");
            Add("btnConvert", "Convert to invoice", "Convertir en facture", "Convertir en factura", "In Rechnung umwandeln", "转换为发票");
            Add("btnSettings", "Company settings", "Paramètres société", "Datos de la empresa", "Firmendaten", "公司信息");
            Add("fltAll", "All documents", "Tous les documents", "Todos los documentos", "Alle Belege", "全部单据");
            Add("fltFAC", "Invoices", "Factures", "Facturas", "Rechnungen", "发票");
            Add("fltPRO", "Proformas", "Proformas", "Proformas", "Proformas", "形式发票");
            Add("fltQUO", "Quotations", "Devis", "Presupuestos", "Angebote", "报价单");
            Add("fltCancelled", "Cancelled", "Annulées", "Anuladas", "Storniert", "已作废");
            Add("colDocNo", "No.", "N°", "N.º", "Nr.", "编号");
            // colTtc and colTotal share the English text "Total" but differ in French (Total TTC /
            // Montant) and German (Brutto / Betrag). Keep them as separate keys.
            Add("colTtc", "Total", "Total TTC", "Total", "Brutto", "含税合计");
            Add("colHt", "Subtotal", "Total HT", "Subtotal", "Netto", "不含税");
            Add("colTva", "Tax", "Taxe", "Impuesto", "Steuer", "税额");
            Add("colStatus", "Status", "État", "Estado", "Status", "状态");
            // The status words are lower case, and French and Spanish use the feminine forms
            // (validée, annulée), agreeing with facture and factura.
            Add("st_valid", "valid", "validée", "válida", "gebucht", "有效");
            Add("st_open", "open", "en cours", "abierta", "offen", "未结");
            Add("st_cancelled", "cancelled", "annulée", "anulada", "storniert", "已作废");
            Add("st_converted", "converted to invoice", "transformée en facture", "convertida en factura", "in Rechnung umgewandelt", "已转发票");
            // The key is the st_ prefix alone, with no suffix. Its texts read "new" and its French
            // and Spanish forms are masculine, unlike the feminine forms of the four rows above.
            Add("st_", "new", "nouveau", "nuevo", "neu", "新建");
            Add("newDoc", "New document", "Nouveau document", "Nuevo documento", "Neuer Beleg", "新单据");
            // askValidate and askValidateNoStock differ only in their last sentence. Chinese
            // reorders the placeholders to {1}, {0}, {2}, so indexes must stay as they are even
            // where the word order differs.
            Add("askValidate", "Save {0} for {1}, total {2}? An invoice takes the goods out of stock.", "Enregistrer {0} pour {1}, total {2} ? Une facture sort la marchandise du stock.", "¿Guardar {0} para {1}, total {2}? Una factura descuenta la mercancía del stock.", "{0} für {1}, Summe {2} speichern? Eine Rechnung bucht die Ware aus dem Lager.", "为 {1} 保存{0}，合计 {2}？发票会扣减库存。");
            Add("askValidateNoStock", "Save {0} for {1}, total {2}? This document does not change the stock.", "Enregistrer {0} pour {1}, total {2} ? Ce document ne modifie pas le stock.", "¿Guardar {0} para {1}, total {2}? Este documento no modifica el stock.", "{0} für {1}, Summe {2} speichern? Dieser Beleg verändert den Lagerbestand nicht.", "为 {1} 保存{0}，合计 {2}？此单据不会改变库存。");
            Add("validated", "{0} saved.", "{0} enregistré.", "{0} guardado.", "{0} gespeichert.", "{0} 已保存。");
            // The text gives two remedies, copying to a new draft and cancelling the issued
            // document. Its second remedy names the action labelled by btnCancelDoc.
            Add("readOnly", "Issued documents stay unchanged. Copy to a new draft for corrections; cancel the issued document if needed.", "Les documents émis restent inchangés. Copiez en brouillon pour corriger ; annulez le document émis si nécessaire.", "Los documentos emitidos no cambian. Copie a un borrador para corregir; anule el documento emitido si hace falta.", "Ausgestellte Belege bleiben unverändert. Für Korrekturen als neuen Entwurf kopieren; bei Bedarf den ausgestellten Beleg stornieren.", "已签发单据保持不变。请复制为新草稿进行修改；必要时作废原单据。");
            Add("saveFirst", "Save the document first.", "Enregistrez d'abord le document.", "Guarde primero el documento.", "Beleg zuerst speichern.", "请先保存单据。");
            Add("askCancel", "Reason for cancelling {0}:", "Motif de l'annulation de {0} :", "Motivo de la anulación de {0}:", "Grund für die Stornierung von {0}:", "作废 {0} 的原因：");
            // The quoteSplit rows are alternative reasons a partial invoice from a quote is
            // refused. Each ends by telling the user what to check.
            Add("quoteSplitInvalid", "The saved link between this quote and its invoices is inconsistent. Review the original documents.", "Le lien enregistré entre le devis et ses factures est incohérent. Vérifiez les documents d’origine.", "El vínculo entre la oferta y sus facturas es incoherente. Revise los documentos originales.", "Die Zuordnung des Angebots zu seinen Rechnungen ist inkonsistent. Prüfen Sie die Originalbelege.", "报价与发票之间的关联不一致。请核对原始单据。");
            Add("quoteSplitChanged", "The quote, outstanding demand or warehouse stock changed. Review the quantities again.", "Le devis, le reliquat ou le stock de l’entrepôt a changé. Vérifiez à nouveau les quantités.", "La oferta, el pedido pendiente o el stock del almacén ha cambiado. Revise las cantidades.", "Angebot, Restbedarf oder Lagerbestand haben sich geändert. Mengen erneut prüfen.", "报价、未交付数量或仓库库存已变更。请重新核对数量。");
            Add("quoteSplitImported", "This document already belongs to a reviewed incoming order. Review its allocation in Future Orders.", "Ce document appartient déjà à une commande reçue. Vérifiez sa répartition dans les commandes futures.", "Este documento ya pertenece a un pedido recibido. Revise su asignación en pedidos futuros.", "Dieser Beleg gehört bereits zu einem Kundenauftrag. Prüfen Sie dessen Zuteilung in den künftigen Aufträgen.", "此单据已关联已审核的客户订单。请在未来订单中查看分配情况。");
            // quoteSplitStamp and quoteSplitShipment share the same second sentence, which says
            // full conversion is available when everything is in stock. Edit the two together.
            Add("quoteSplitStamp", "This cash document requires a manually confirmed stamp amount. Full conversion is available when all quantities are in stock.", "Ce document au comptant exige un montant de timbre validé manuellement. La conversion complète sera disponible lorsque tout sera en stock.", "Este documento de contado requiere un importe de timbre confirmado manualmente. Podrá convertirlo completo cuando haya existencias suficientes.", "Der Stempelbetrag für diesen Barbeleg muss manuell bestätigt werden. Die vollständige Umwandlung ist bei ausreichendem Bestand möglich.", "此现金单据需要手动确认印花税金额。库存充足时可转换整份单据。");
            Add("quoteSplitShipment", "This document specifies packing or weight for the whole shipment. Full conversion is available when all quantities are in stock.", "L’emballage ou le poids indiqué concerne tout l’envoi. La conversion complète sera disponible lorsque tout sera en stock.", "El embalaje o peso indicado corresponde al envío completo. Podrá convertir el documento cuando haya existencias suficientes.", "Die Verpackungs- oder Gewichtsangaben gelten für die gesamte Sendung. Eine vollständige Umwandlung ist bei ausreichendem Bestand möglich.", "包装或重量适用于整批货物。库存充足时可转换整份单据。");
            Add("quoteSplitOverdue", "The agreed payment date has passed. Review the payment terms before issuing a partial invoice.", "L’échéance convenue est passée. Vérifiez les conditions de paiement avant une facturation partielle.", "El plazo de pago acordado ha vencido. Revise las condiciones antes de facturar parcialmente.", "Das vereinbarte Zahlungsziel ist verstrichen. Prüfen Sie die Zahlungsbedingungen vor einer Teilrechnung.", "约定付款日期已过。请在部分开票前核对付款条件。");
            // The text gives two causes, rounding and cash stamp duty. Either one could shift the
            // agreed totals if the quote were split.
            Add("quoteSplitRounding", "These quantities would change the agreed totals through rounding or cash stamp duty. Review different quantities when more stock arrives.", "Ces quantités modifieraient les totaux convenus par l’arrondi ou le droit de timbre. Vérifiez de nouvelles quantités après réception de stock.", "Estas cantidades modificarían los totales acordados por redondeo o timbre. Revise las cantidades cuando llegue más stock.", "Rundung oder Stempelsteuer würde bei diesen Mengen die vereinbarten Summen ändern. Prüfen Sie die Mengen nach dem nächsten Wareneingang erneut.", "按这些数量分开发票会因舍入或印花税改变约定总额。请在补货后重新核对数量。");
            Add("quoteSplitCurrency", "The currency of the original quote cannot be verified. Review it before invoicing a partial quantity.", "La devise du devis d’origine ne peut pas être vérifiée. Contrôlez-la avant de facturer une partie de la quantité.", "No se puede verificar la moneda de la oferta original. Revísela antes de facturar una parte.", "Die ursprüngliche Angebotswährung ist nicht eindeutig. Vor einer Teilrechnung prüfen.", "无法核实原报价币种。部分开票前请核对。");
            // {0} names the document whose quantities are reviewed. quoteOutstanding, quoteShipNow
            // and quoteForLater below look like the three columns of that review.
            Add("quoteSplitReview", "Review quantities for {0}", "Vérifier les quantités de {0}", "Revisar las cantidades de {0}", "Mengen für {0} prüfen", "核对 {0} 的数量");
            Add("quoteOutstanding", "Outstanding", "Restant", "Pendiente", "Offen", "待交付");
            Add("quoteShipNow", "Invoice now", "À facturer", "Facturar ahora", "Jetzt fakturieren", "本次开票");
            Add("quoteForLater", "Backorder", "Reliquat", "Pedido pendiente", "Rückstand", "待补货");
            // The text says that stock and invoice numbers are used only when an invoice is
            // issued. quoteSplitTerms states that prices, currency and terms carry over.
            Add("quoteSplitHeld", "The outstanding units will be kept in Future Orders. Stock and invoice numbers are used only when an invoice is issued.", "Le reliquat sera conservé dans les commandes futures. Le stock et les numéros de facture ne sont utilisés qu’à la facturation.", "El saldo se conservará en pedidos futuros. Solo se usa stock y un número de factura al facturar.", "Der Restbedarf bleibt unter Künftige Aufträge. Bestand und Rechnungsnummer werden erst bei Rechnungsstellung verwendet.", "待交付数量将保存在未来订单中。仅在开票时扣减库存并使用发票编号。");
            Add("quoteSplitTerms", "The invoice uses the original line prices, currency and payment terms. Future Orders keeps the remaining quantities.", "La facture reprend les prix, la devise et les conditions de paiement d’origine. Les quantités restantes seront conservées dans les commandes futures.", "La factura conserva los precios, la moneda y las condiciones de pago originales. El saldo quedará en pedidos futuros.", "Die Rechnung übernimmt die ursprünglichen Preise, Währung und Zahlungsbedingungen. Der Restbedarf bleibt in den künftigen Aufträgen.", "发票沿用原单行价格、币种和付款条件。剩余数量保存在未来订单中。");
            Add("quoteNoStockYet", "Receive stock in this warehouse, then reopen the outstanding order.", "Réceptionnez les articles dans cet entrepôt, puis rouvrez la commande en attente.", "Reciba existencias en este almacén y vuelva a abrir el pedido pendiente.", "Buchen Sie den Wareneingang in diesem Lager und öffnen Sie dann den Rückstand erneut.", "请先在该仓库入库，再重新打开待交付订单。");
            Add("quoteHoldAll", "Save in Future Orders", "Enregistrer dans les commandes futures", "Guardar en pedidos futuros", "Als Rückstand vormerken", "保存至未来订单");
            // The longer action splits the quantity, quoteHoldAll keeps everything in Future
            // Orders, and quoteIssueRest invoices what remains afterwards.
            Add("quoteIssuePart", "Invoice available units and backorder the rest", "Facturer le disponible et conserver le reliquat", "Facturar lo disponible y dejar el resto pendiente", "Verfügbares fakturieren und Rest vormerken", "为可用数量开票，剩余转入未来订单");
            Add("quoteIssueRest", "Invoice remaining units", "Facturer le reliquat", "Facturar el saldo", "Restmenge fakturieren", "为剩余数量开票");
            // The text says the invoice is dated today and that goods leave stock, which matches
            // the stock clause of askValidate.
            Add("askConvert", "Turn {0} into an invoice dated today? The goods will leave the stock.", "Transformer {0} en facture datée d'aujourd'hui ? La marchandise sortira du stock.", "¿Convertir {0} en factura con fecha de hoy? La mercancía saldrá del stock.", "{0} in eine Rechnung mit heutigem Datum umwandeln? Die Ware wird ausgebucht.", "将 {0} 转为今天日期的发票？货物将出库。");
            // The title says these fields are printed on invoices. setRequired marks the ones
            // invoices need, and imsErrSetting names a field in {0}.
            Add("setTitle", "Company settings (printed on invoices)", "Paramètres société (imprimés sur les factures)", "Datos de la empresa (impresos en las facturas)", "Firmendaten (auf Rechnungen gedruckt)", "公司信息（打印在发票上）");
            Add("dataFolder", "Data folder:", "Dossier des données :", "Carpeta de datos:", "Datenordner:", "数据文件夹：");
            Add("set_company", "Company name", "Raison sociale", "Razón social", "Firmenname", "公司名称");
            Add("set_activity", "Activity", "Activité", "Actividad", "Tätigkeit", "经营范围");
            Add("set_address", "Address", "Adresse", "Dirección", "Adresse", "地址");
            Add("set_phone", "Phone", "Téléphone", "Teléfono", "Telefon", "电话");
            Add("set_email", "E-mail", "E-mail", "Correo", "E-Mail", "邮箱");
            // set_nif and set_nis are identical in all five languages and are not translated.
            // imsErrPro quotes them as written.
            Add("set_nif", "NIF", "NIF", "NIF", "NIF", "NIF");
            Add("set_nis", "NIS", "NIS", "NIS", "NIS", "NIS");
            // RC and AI keep their letters in every language, followed by a bracketed explanation
            // in that language.
            Add("set_rc", "RC (trade register)", "RC (registre du commerce)", "RC (registro mercantil)", "RC (Handelsregister)", "RC（商业登记）");
            Add("set_ai", "AI (tax article)", "AI (article d'imposition)", "AI (artículo fiscal)", "AI (Steuerartikel)", "AI（税务编号）");
            Add("set_capital", "Share capital", "Capital social", "Capital social", "Stammkapital", "注册资本");
            Add("set_rib", "Bank account", "Compte bancaire", "Cuenta bancaria", "Bankverbindung", "银行账户");
            Add("set_bank", "Bank", "Banque", "Banco", "Bank", "银行");
            // The default tax rate label. imsErrTva gives its allowed range as 0 to 100, with zero
            // allowed.
            Add("set_tva", "Default tax %", "Taxe par défaut %", "Impuesto por defecto %", "Standardsteuer %", "默认税率 %");
            Add("set_currency", "Currency", "Monnaie", "Moneda", "Währung", "货币");

            // Reports tab
            Add("rFrom", "From", "Du", "Desde", "Von", "从");
            Add("rTo", "To", "Au", "Hasta", "Bis", "至");
            Add("btnRefresh", "Refresh", "Actualiser", "Actualizar", "Aktualisieren", "刷新");
            Add("tPurch", "Purchases", "Achats", "Compras", "Einkäufe", "采购");
            // The text says these sales are before tax (HT in French, netto in German), as
            // colRevenue also says.
            Add("tSales", "Sales (before tax)", "Ventes (HT)", "Ventas (sin impuestos)", "Umsatz (netto)", "销售额（不含税）");
            Add("tProfit", "Profit", "Marge", "Beneficio", "Gewinn", "利润");
            Add("tStockQty", "Units in stock", "Unités en stock", "Unidades en stock", "Einheiten auf Lager", "库存数量");
            Add("tStockVal", "Stock value", "Valeur du stock", "Valor del stock", "Lagerwert", "库存金额");
            Add("rSalesByProduct", "Sales by product", "Ventes par article", "Ventas por artículo", "Umsatz je Artikel", "按物料销售");
            Add("rLow", "Low stock", "Stock bas", "Stock bajo", "Niedriger Bestand", "库存不足");
            Add("rJournal", "Stock journal", "Journal du stock", "Diario de stock", "Lagerjournal", "库存流水");
            Add("rAudit", "Changes log", "Journal des modifications", "Registro de cambios", "Änderungsprotokoll", "修改记录");
            Add("rInvoices", "Documents", "Documents", "Documentos", "Belege", "单据");
            Add("colRevenue", "Sales HT", "Ventes HT", "Ventas sin IVA", "Umsatz netto", "销售额");
            Add("colProfit", "Profit", "Marge", "Beneficio", "Gewinn", "利润");
            Add("colAction", "Action", "Action", "Acción", "Aktion", "操作");
            Add("colRef", "Ref.", "Réf.", "Ref.", "Ref.", "编号");
            Add("colDetails", "Details", "Détails", "Detalles", "Details", "详情");

            // Validation and messages in Inventory / Sales tabs
            Add("imsErrNumber", "The part number is missing.", "La référence manque.", "Falta la referencia.", "Die Teilenummer fehlt.", "缺少零件号。");
            Add("imsErrExists", "{0} is already in stock: use Receive to add quantity.", "{0} est déjà en stock : utilisez Réception pour ajouter une quantité.", "{0} ya está en stock: use Recepción para añadir cantidad.", "{0} ist schon im Lager: Menge mit Wareneingang erhöhen.", "{0} 已在库存中，请用“入库”增加数量。");
            Add("imsInitialStock", "initial stock", "stock initial", "stock inicial", "Anfangsbestand", "期初库存");
            // imsErrQty requires a quantity above 0, while imsErrQtyMissing allows 0. The first
            // applies to a received quantity and the second to the stock on hand, as their texts
            // say.
            Add("imsErrQty", "The quantity must be more than 0.", "La quantité doit être supérieure à 0.", "La cantidad debe ser mayor que 0.", "Die Menge muss größer als 0 sein.", "数量必须大于0。");
            Add("imsErrQtyMissing", "Enter the quantity in stock (0 if none is left).", "Saisissez la quantité en stock (0 s'il n'en reste plus).", "Introduzca la cantidad en stock (0 si no queda ninguna).", "Menge auf Lager eingeben (0, wenn nichts mehr da ist).", "请输入库存数量（没有库存则填 0）。");
            Add("imsErrQtyNegative", "The quantity cannot be negative.", "La quantité ne peut pas être négative.", "La cantidad no puede ser negativa.", "Die Menge darf nicht negativ sein.", "数量不能为负数。");
            Add("imsErrQtyTooLarge", "The quantity is too large: at most {0}. Check the number.", "La quantité est trop grande\u00A0: {0} au plus. Vérifiez le nombre.", "La cantidad es demasiado grande: {0} como máximo. Revise el número.", "Die Menge ist zu groß: höchstens {0}. Bitte die Zahl prüfen.", "数量过大：最多 {0}。请检查数字。");
            // {0} is the unit sale price and {1} the purchase cost. With 2,800 and 3,200 the
            // English reads "The sale price per unit (2,800) is below its purchase cost (3,200)."
            Add("saleBelowStockCost", "The sale price per unit ({0}) is below its purchase cost ({1}).", "Le prix de vente unitaire ({0}) est inférieur au coût d'achat ({1}).", "El precio de venta por unidad ({0}) es inferior a su coste de compra ({1}).", "Der Verkaufspreis pro Stück ({0}) liegt unter dem Einkaufspreis ({1}).", "单位售价（{0}）低于采购成本（{1}）。");
            Add("imsErrCost", "The purchase price cannot be negative.", "Le prix d'achat ne peut pas être négatif.", "El precio de compra no puede ser negativo.", "Der Einkaufspreis darf nicht negativ sein.", "进价不能为负数。");
            Add("imsErrReason", "A reason is required.", "Un motif est obligatoire.", "El motivo es obligatorio.", "Ein Grund ist Pflicht.", "必须填写原因。");
            // The examples (counted on the shelf, damaged, found) match the causes listed in
            // invQtyHint.
            Add("imsErrQtyReason", "Give the reason for the quantity change (for example: counted on the shelf, damaged, found).", "Indiquez le motif du changement de quantité (par exemple\u00A0: compté en rayon, abîmé, retrouvé).", "Indique el motivo del cambio de cantidad (por ejemplo: contado en el estante, dañado, encontrado).", "Grund für die Mengenänderung angeben (zum Beispiel: im Regal gezählt, beschädigt, gefunden).", "请填写更改数量的原因（例如：货架清点、损坏、找回）。");
            // {0} is the old quantity and {1} the current one. With 10 and 8 the English reads "it
            // was 10, it is now 8".
            Add("imsErrQtyMoved", "The stock of this item changed while this panel was open (it was {0}, it is now {1}). Check the quantity and save again.", "Le stock de cet article a changé pendant que ce panneau était ouvert (il était de {0}, il est maintenant de {1}). Vérifiez la quantité et enregistrez de nouveau.", "El stock de este artículo cambió mientras este panel estaba abierto (era {0}, ahora es {1}). Revise la cantidad y guarde de nuevo.", "Der Bestand dieses Artikels hat sich geändert, während dieses Feld geöffnet war (vorher {0}, jetzt {1}). Menge prüfen und erneut speichern.", "此面板打开期间，该物料的库存发生了变化（原为 {0}，现为 {1}）。请核对数量后重新保存。");
            Add("imsErrCustomer", "The customer name is missing.", "Le nom du client manque.", "Falta el nombre del cliente.", "Der Kundenname fehlt.", "缺少客户名称。");
            Add("imsErrNoLines", "The document has no lines.", "Le document n'a aucune ligne.", "El documento no tiene líneas.", "Der Beleg hat keine Zeilen.", "单据没有明细行。");
            Add("imsErrPrice", "The price cannot be negative.", "Le prix ne peut pas être négatif.", "El precio no puede ser negativo.", "Der Preis darf nicht negativ sein.", "价格不能为负数。");
            Add("imsErrItem", "Item not found in stock.", "Article introuvable dans le stock.", "Artículo no encontrado en el stock.", "Artikel nicht im Lager gefunden.", "库存中找不到该物料。");
            // Three values: the item, the quantity in stock, and the quantity needed. For example
            // X, 2 and 5 reads "Not enough stock for X: 2 in stock, 5 needed."
            Add("imsErrStock", "Not enough stock for {0}: {1} in stock, {2} needed.", "Stock insuffisant pour {0} : {1} en stock, {2} demandés.", "Stock insuficiente para {0}: {1} en stock, {2} necesarios.", "Zu wenig Bestand für {0}: {1} auf Lager, {2} benötigt.", "{0} 库存不足：现有 {1}，需要 {2}。");
            // {0} sits inside quotation marks that follow each language's convention, as in
            // fCatNone.
            Add("imsErrNumberFormat", "\"{0}\" is not a number.", "« {0} » n'est pas un nombre.", "\"{0}\" no es un número.", "\"{0}\" ist keine Zahl.", "“{0}”不是数字。");
            Add("imsCancelled", "cancelled", "annulée", "anulada", "storniert", "已作废");
            // mvINI is the movement name, imsInitialStock is a lower-case note, and fOpening is
            // the form label. The three share the same words in each language.
            Add("mvINI", "Opening stock", "Stock initial", "Stock inicial", "Anfangsbestand", "期初库存");
            Add("mvLCOST", "Landed cost adjustment", "Ajustement du coût de revient", "Ajuste del coste de importación", "Korrektur der Einstandskosten", "到岸成本调整");
            Add("fOpening", "Opening stock (not a purchase)", "Stock initial (pas un achat)", "Stock inicial (no es una compra)", "Anfangsbestand (kein Einkauf)", "期初库存（不是采购）");
            Add("sDue", "Settlement date", "Date de règlement", "Fecha de pago", "Zahlungsdatum", "结算日期");
            Add("sPro", "Business customer", "Client professionnel", "Cliente profesional", "Geschäftskunde", "企业客户");
            Add("sActivity", "Legal form / activity", "Forme juridique / activité", "Forma jurídica / actividad", "Rechtsform / Tätigkeit", "法律形式/经营范围");
            Add("askDiscardDraft", "The document being written is not saved. Discard it?", "Le document en cours n'est pas enregistré. L'abandonner ?", "El documento en curso no está guardado. ¿Descartarlo?", "Der begonnene Beleg ist nicht gespeichert. Verwerfen?", "正在编辑的单据尚未保存，要放弃吗？");
            Add("setRequired", "* required on invoices", "* obligatoire sur les factures", "* obligatorio en las facturas", "* Pflicht auf Rechnungen", "* 发票必填");
            // imsNotLoaded, imsReadOnly, imsLocked and imsLoadFailed cover different startup
            // states. imsLocked breaks into two lines with \r\n.
            Add("imsNotLoaded", "The inventory files could not be read, so nothing can be saved. Close the program that holds them (Excel?) and restart.", "Les fichiers du stock n'ont pas pu être lus : rien ne peut être enregistré. Fermez le programme qui les utilise (Excel ?) et redémarrez.", "No se pudieron leer los archivos del inventario: no se puede guardar nada. Cierre el programa que los usa (¿Excel?) y reinicie.", "Die Lagerdateien konnten nicht gelesen werden, daher wird nichts gespeichert. Programm schließen, das sie benutzt (Excel?), und neu starten.", "无法读取库存文件，因此不能保存。请关闭占用它们的程序（Excel？）后重新启动。");
            Add("imsReadOnly", "The inventory is open in another window or on another PC: here it is read only.", "Le stock est ouvert dans une autre fenêtre ou sur un autre PC : ici il est en lecture seule.", "El inventario está abierto en otra ventana u otro PC: aquí es solo lectura.", "Das Lager ist in einem anderen Fenster oder PC geöffnet: hier nur lesen.", "库存已在另一个窗口或另一台电脑上打开：此处只读。");
            Add("imsLocked", "The inventory is already open in another window or on another PC.\r\nThis window can search and look, but it cannot save stock or invoices.", "Le stock est déjà ouvert dans une autre fenêtre ou sur un autre PC.\r\nCette fenêtre peut chercher et consulter, mais pas enregistrer de stock ni de factures.", "El inventario ya está abierto en otra ventana u otro PC.\r\nEsta ventana puede buscar y consultar, pero no guardar stock ni facturas.", "Das Lager ist schon in einem anderen Fenster oder PC geöffnet.\r\nDieses Fenster kann suchen und ansehen, aber nichts speichern.", "库存已在另一个窗口或另一台电脑上打开。\r\n此窗口可以查询，但不能保存库存或发票。");
            // {0} holds the reason and {1} the data folder, placed after a \r\n line break.
            Add("imsLoadFailed", "The inventory could not be opened: {0}\r\nNothing will be saved until this is fixed. Data folder: {1}", "Le stock n'a pas pu être ouvert : {0}\r\nRien ne sera enregistré tant que ce n'est pas réglé. Dossier : {1}", "No se pudo abrir el inventario: {0}\r\nNo se guardará nada hasta resolverlo. Carpeta: {1}", "Das Lager konnte nicht geöffnet werden: {0}\r\nBis dahin wird nichts gespeichert. Ordner: {1}", "无法打开库存：{0}\r\n问题解决前不会保存任何内容。数据文件夹：{1}");
            Add("imsLoadWarnings", "The inventory was opened with these remarks:", "Le stock a été ouvert avec ces remarques :", "El inventario se abrió con estas observaciones:", "Das Lager wurde mit diesen Hinweisen geöffnet:", "库存已打开，提示如下：");
            // {0} appears twice. The second time it is followed by ".bak", so the text shows the
            // backup name built from the same file name.
            Add("imsBadFile", "The inventory file {0} is damaged or is not an inventory file. Restore it from the backup folder (or from {0}.bak) and restart.", "Le fichier du stock {0} est abîmé ou n'est pas un fichier du stock. Restaurez-le depuis le dossier backup (ou depuis {0}.bak) et redémarrez.", "El archivo {0} del inventario está dañado o no es del inventario. Restáurelo desde la carpeta backup (o desde {0}.bak) y reinicie.", "Die Lagerdatei {0} ist beschädigt oder keine Lagerdatei. Aus dem Ordner backup (oder {0}.bak) wiederherstellen und neu starten.", "库存文件 {0} 已损坏或不是库存文件。请从 backup 文件夹（或 {0}.bak）恢复后重新启动。");
            // {0} is where the problem was found and {1} is the unreadable text, which the message
            // says is read as 0.
            Add("imsWarnNumber", "{0}: \"{1}\" is not a number (read as 0)", "{0} : « {1} » n'est pas un nombre (lu comme 0)", "{0}: \"{1}\" no es un número (leído como 0)", "{0}: \"{1}\" ist keine Zahl (als 0 gelesen)", "{0}：“{1}”不是数字（按 0 读取）");
            // The file name items.tsv is written the same way in all five versions, and {0}
            // appears twice in every one. The sentence begins in lower case.
            Add("imsWarnMissingItem", "item #{0} is used by the stock journal or an invoice but is missing from items.tsv (shown as #{0})", "l'article #{0} est utilisé par le journal ou une facture mais manque dans items.tsv (affiché comme #{0})", "el artículo #{0} se usa en el diario o una factura pero falta en items.tsv (se muestra como #{0})", "Artikel #{0} wird im Journal oder einer Rechnung benutzt, fehlt aber in items.tsv (als #{0} gezeigt)", "物料 #{0} 被流水或发票使用，但 items.tsv 中缺失（显示为 #{0}）");
            // {0} is the number of movements written. Chinese places it right after 缺少的.
            Add("imsWarnRepair", "{0} stock movements of saved invoices were missing and have been written now.", "{0} mouvements de stock de factures enregistrées manquaient et ont été écrits maintenant.", "Faltaban {0} movimientos de stock de facturas guardadas y se han escrito ahora.", "{0} Lagerbewegungen gespeicherter Rechnungen fehlten und wurden jetzt geschrieben.", "已保存发票缺少的 {0} 条库存流水现已补写。");
            // {0} is the file name. The closing phrase matches imsErrSelection.
            Add("imsErrFileBusy", "The file {0} is open in another program (Excel?). Close it and try again - nothing was saved.", "Le fichier {0} est ouvert dans un autre programme (Excel ?). Fermez-le et réessayez - rien n'a été enregistré.", "El archivo {0} está abierto en otro programa (¿Excel?). Ciérrelo y vuelva a intentarlo - no se guardó nada.", "Die Datei {0} ist in einem anderen Programm geöffnet (Excel?). Schließen und erneut versuchen - nichts wurde gespeichert.", "文件 {0} 正被其他程序（Excel？）打开。请关闭后重试——未保存任何内容。");
            Add("imsErrAlreadySaved", "This document is already saved.", "Ce document est déjà enregistré.", "Este documento ya está guardado.", "Dieser Beleg ist schon gespeichert.", "此单据已保存。");
            Add("imsErrDate", "The document date is not valid.", "La date du document n'est pas valide.", "La fecha del documento no es válida.", "Das Belegdatum ist ungültig.", "单据日期无效。");
            // imsErrFutureDate and imsErrDateOrder together limit an invoice date to a range: no
            // later than today and no earlier than the last invoice, whose date fills {0}.
            Add("imsErrFutureDate", "An invoice cannot be dated in the future.", "Une facture ne peut pas être datée dans le futur.", "Una factura no puede tener fecha futura.", "Eine Rechnung darf nicht in der Zukunft datiert sein.", "发票日期不能晚于今天。");
            Add("imsErrDateOrder", "The invoice date cannot be before the last invoice ({0}): invoices must follow each other in date order. Check the date (and the Windows clock).", "La date de la facture ne peut pas être antérieure à la dernière facture ({0}) : les factures doivent se suivre dans l'ordre des dates. Vérifiez la date (et l'horloge de Windows).", "La fecha de la factura no puede ser anterior a la última factura ({0}): las facturas deben seguir el orden de las fechas. Revise la fecha (y el reloj de Windows).", "Das Rechnungsdatum darf nicht vor der letzten Rechnung ({0}) liegen: Rechnungen folgen in Datumsreihenfolge. Datum (und Windows-Uhr) prüfen.", "发票日期不能早于上一张发票（{0}）：发票必须按日期顺序开具。请检查日期（及 Windows 时钟）。");
            Add("imsErrSetting", "Fill in \"{0}\" in Company settings first: it is required on invoices.", "Renseignez d'abord « {0} » dans Paramètres société : c'est obligatoire sur les factures.", "Rellene primero \"{0}\" en Datos de la empresa: es obligatorio en las facturas.", "Zuerst \"{0}\" in den Firmendaten eintragen: auf Rechnungen Pflicht.", "请先在公司信息中填写“{0}”：发票必填。");
            Add("imsErrAddress", "The customer's address is required on an invoice.", "L'adresse du client est obligatoire sur une facture.", "La dirección del cliente es obligatoria en una factura.", "Die Kundenadresse ist auf einer Rechnung Pflicht.", "发票必须填写客户地址。");
            // The four required items (RC, NIF, NIS, legal form or activity) match set_rc,
            // set_nif, set_nis and sActivity.
            Add("imsErrPro", "For a business customer the invoice needs RC, NIF, NIS and the legal form / activity.", "Pour un client professionnel, la facture doit porter RC, NIF, NIS et la forme juridique / activité.", "Para un cliente profesional la factura necesita RC, NIF, NIS y la forma jurídica / actividad.", "Für einen Geschäftskunden braucht die Rechnung RC, NIF, NIS und Rechtsform / Tätigkeit.", "企业客户的发票需要 RC、NIF、NIS 及法律形式/经营范围。");
            // "On or after" means the invoice date itself is accepted as the settlement date. For
            // example, an invoice dated the 10th may be settled on the 10th but not on the 9th.
            Add("imsErrDue", "Payment on account needs a settlement date on or after the invoice date.", "Un paiement à terme demande une date de règlement égale ou postérieure à la date de la facture.", "El pago a crédito necesita una fecha de pago igual o posterior a la fecha de la factura.", "Zahlung auf Rechnung braucht ein Zahlungsdatum am oder nach dem Rechnungsdatum.", "赊账需要不早于发票日期的结算日期。");
            Add("imsErrPayment", "Choose the payment mode.", "Choisissez le mode de paiement.", "Elija la forma de pago.", "Zahlungsart wählen.", "请选择付款方式。");
            // The range is inclusive at both ends: 0 and 100 are allowed, and 100.5 is not.
            Add("imsErrTva", "The tax rate must be a number from 0 to 100. Zero is allowed.", "Le taux de taxe doit être un nombre de 0 à 100. Zéro est autorisé.", "El impuesto debe ser un número de 0 a 100. Se permite cero.", "Der Steuersatz muss eine Zahl von 0 bis 100 sein. Null ist zulässig.", "税率必须是 0 到 100 之间的数字，允许为零。");
            Add("imsErrConverted", "This quotation or proforma cannot be converted again.", "Ce devis ou cette proforma ne peut plus être converti.", "Este presupuesto o proforma ya no puede convertirse.", "Dieses Angebot oder diese Proforma kann nicht erneut umgewandelt werden.", "此报价单或形式发票无法再次转换。");
            Add("imsErrCancelConverted", "This document was converted to an invoice: cancel the invoice instead.", "Ce document a été converti en facture : annulez la facture.", "Este documento se convirtió en factura: anule la factura.", "Dieser Beleg wurde in eine Rechnung umgewandelt: die Rechnung stornieren.", "此单据已转换为发票，请作废关联发票。");
            // {0} names the document and {1} the cause. The text promises an update at the next
            // save or start, as imsWarnRepair reports.
            Add("imsErrStockLater", "{0} is saved, but the stock could not be updated yet ({1}). It will be updated automatically at the next save or the next start.", "{0} est enregistré, mais le stock n'a pas encore pu être mis à jour ({1}). Il le sera automatiquement au prochain enregistrement ou au prochain démarrage.", "{0} está guardado, pero el stock aún no se pudo actualizar ({1}). Se actualizará automáticamente en el próximo guardado o inicio.", "{0} ist gespeichert, aber das Lager konnte noch nicht aktualisiert werden ({1}). Das geschieht automatisch beim nächsten Speichern oder Start.", "{0} 已保存，但库存暂未更新（{1}）。下次保存或启动时会自动更新。");
            // The examples 3600 and 3,6 appear in all five versions. The second uses a comma as
            // the decimal mark even in English.
            Add("imsErrAmbiguous", "\"{0}\" is ambiguous: type it without a thousands separator (for example 3600 or 3,6).", "« {0} » est ambigu : tapez-le sans séparateur de milliers (par exemple 3600 ou 3,6).", "\"{0}\" es ambiguo: escríbalo sin separador de miles (por ejemplo 3600 o 3,6).", "\"{0}\" ist mehrdeutig: ohne Tausendertrennzeichen eingeben (z. B. 3600 oder 3,6).", "“{0}”有歧义：请不要使用千位分隔符（例如 3600 或 3,6）。");
            // The text says 0 is allowed only for free goods. imsErrCost separately rejects a
            // negative price.
            Add("imsErrCostMissing", "Enter the purchase price (type 0 only for free goods).", "Saisissez le prix d'achat (tapez 0 seulement pour une marchandise gratuite).", "Introduzca el precio de compra (0 solo para mercancía gratuita).", "Einkaufspreis eingeben (0 nur für kostenlose Ware).", "请输入进价（仅免费货物填 0）。");
            // A single message with no placeholder, like the other plain rows here.
            Add("alreadyOpen", "The program is already open (look in the taskbar).", "Le programme est déjà ouvert (regardez dans la barre des tâches).", "El programa ya está abierto (mire en la barra de tareas).", "Das Programm ist schon geöffnet (siehe Taskleiste).", "程序已经打开（请查看任务栏）。");

            // Runs after every row above has been passed to L.A. The order of these two calls is
            // as written.
            LandedText.Add();
            // The last step of Add. Nothing follows it, so every row of the method has run before
            // it.
            TrackText.Add();
        }
    }
}
