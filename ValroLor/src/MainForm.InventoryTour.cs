/*
 * Registers the inventory screen's guided-tour steps with a ModuleTourBuilder and gives each step
 * help text in five languages. DescribeInventoryTour receives the builder and makes one call per
 * step. Named registers a step under a string key. Add registers a step against a form member,
 * sometimes with a title argument before the texts. Every call passes its five texts positionally
 * in one fixed order: English, French, Spanish, German, Chinese. Two titles depend on invModeKey,
 * which is read once when the method runs.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns nothing and checks nothing; its only effect is the sequence of calls on tour.
        /// Every statement dereferences tour, so a null builder throws on the first call. Steps are
        /// handed over in the order written: list-level commands first, then the fields of the open
        /// stock task, ending with Save and Cancel.
        /// </summary>
        private void DescribeInventoryTour(ModuleTourBuilder tour)
        {
            // A Named step takes a string key instead of a form member. Its text says deletion
            // applies only to unused cards and sends zero-stock historical items to Archive. That
            // matches the lifeArchiveItem step further down, which states the same zero-stock
            // condition, so a change to either rule needs all five texts of both steps updated
            // together.
            tour.Named("inventoryDeleteItem",
                "Permanently delete this unused stock card after confirmation. Stock, movement or saved-record links prevent deletion; use Archive for a zero-stock historical item. Its old barcode will never identify another item.",
                "Supprimez définitivement cette fiche inutilisée après confirmation. Stock, mouvements ou données liées empêchent la suppression ; utilisez Archiver pour une fiche historique sans stock. Son ancien code ne désignera jamais un autre article.",
                "Elimina permanentemente esta ficha sin uso tras confirmar. Existencias, movimientos o registros vinculados impiden eliminarla; use Archivar para artículos históricos sin existencias. Su código anterior nunca identificará otro artículo.",
                "Diese ungenutzte Lagerkarte nach Bestätigung endgültig löschen. Bestand, Bewegungen oder verknüpfte Daten verhindern das Löschen; historische Artikel ohne Bestand archivieren. Der alte Barcode wird keinem anderen Artikel zugewiesen.",
                "确认后永久删除未使用的库存卡。有库存、移动或已保存关联记录时不能删除；零库存历史物料可归档。旧条码永远不会指向其他物料。");
            // Each of the five texts repeats that printing leaves stock unchanged. Because the
            // languages are separate literals, a change in wording must be made in all five or the
            // translations will disagree.
            tour.Named("inventoryShippingLabels",
                "Prepare shipping labels for the selected stock items. Fill in sender, recipient, phones, quantity, cartons, weight and a note: the picture shows the label as you type. Choose the label language and QR code or barcode, then print. Printing changes no stock.",
                "Préparez les étiquettes des articles sélectionnés. Saisissez expéditeur, destinataire, téléphones, quantité, colis, poids et note : l'image montre l'étiquette pendant la saisie. Choisissez la langue et le code QR ou le code-barres, puis imprimez. L'impression ne modifie pas le stock.",
                "Prepare etiquetas de artículos elegidos. Indique remitente, destinatario, teléfonos, cantidad, cajas, peso y nota: la imagen muestra la etiqueta mientras escribe. Elija idioma y código QR o de barras, e imprima. Imprimir no cambia existencias.",
                "Versandetiketten für gewählte Artikel vorbereiten. Absender, Empfänger, Telefon, Menge, Kartons, Gewicht und Hinweis eintragen: Das Bild zeigt das Etikett beim Tippen. Sprache und QR-Code oder Strichcode wählen, dann drucken. Drucken ändert keinen Bestand.",
                "为所选产品制作发货标签。填写发货人、收货人、电话、数量、箱号、重量和备注，图片会随输入即时显示标签。选择标签语言以及二维码或条形码后打印。打印不会改变库存。");
            // Worked example in the text's own terms: scanning one code three times gives a single
            // row with quantity 3. Add would add 3, Verify would state the counted total is 3
            // rather than add to it, and Remove would take 3 away while keeping the stock card.
            // All three need a reason and a confirmation before the batch is applied.
            tour.Named("inventoryScanBatch",
                "Scan internal barcodes or QR codes into a review queue. Repeat scans increase one item's quantity. Choose selected rows and Add, Verify an absolute count, or Remove quantities; enter a reason and confirm before applying one audited batch. Remove retains the stock card.",
                "Scannez les codes internes dans une liste de contrôle. Les scans répétés augmentent la quantité. Sélectionnez les lignes et Ajouter, Compter ou Retirer ; motif et validation précèdent l'écriture groupée. La fiche reste conservée.",
                "Escanee códigos internos en una cola. Repeticiones suman unidades. Seleccione filas y Añadir, Verificar recuento absoluto o Retirar; indique motivo y confirme el lote. La ficha se conserva.",
                "Interne Codes in eine Prüfliste scannen. Wiederholungen erhöhen die Menge. Zeilen wählen und Zugang, absoluten Zählstand oder Abgang mit Begründung bestätigen. Der Stapel wird gemeinsam protokolliert; die Artikelkarte bleibt erhalten.",
                "把内部条码或 QR 扫入审核队列；重复扫描会累计该产品数量。勾选行后选择增加、核对实际总数或扣减数量，填写原因并确认后整批记账。扣减会保留库存卡。");
            // This is the first Add call with a title. The title comes from PlanText with five
            // literals in the same language order as the body texts, so these title translations
            // live in this file rather than behind a key.
            tour.Add(invSearch, PlanText(
                "Inventory search", "Recherche de stock", "Buscar existencias", "Bestandssuche", "库存搜索"),
                "Filter stock by reference, brand, description, location or notes. You can also scan an internal inventory barcode here.",
                "Filtrez le stock par référence, marque, description, emplacement ou remarques. Vous pouvez aussi scanner ici un code-barres interne.",
                "Filtre existencias por referencia, marca, descripción, ubicación o notas. También puede escanear aquí un código interno.",
                "Bestand nach Referenz, Marke, Beschreibung, Lagerplatz oder Notizen filtern. Hier können Sie auch einen internen Bestandsbarcode scannen.",
                "按件号、品牌、说明、库位或备注筛选库存，也可在此扫描内部库存条码。");
            // Untitled Add overload: only the five body texts follow the member. invAll,
            // invReorder and invOut are described as alternative list filters, and this one is the
            // widest, since it also includes active items with no stock.
            tour.Add(invAll,
                "Show all matching active items, including items with no stock.",
                "Affiche tous les articles actifs correspondants, même sans stock.",
                "Muestra todos los artículos activos coincidentes, incluso sin existencias.",
                "Zeigt alle passenden aktiven Artikel, auch ohne Bestand.",
                "显示所有匹配的在用产品，包括无库存产品。");
            // The text makes the threshold inclusive. For an item with minimum stock 5, quantities
            // 5 and 4 are listed and 6 is not. It also says nothing is ordered and that these rows
            // appear orange.
            tour.Add(invReorder,
                "Show the items at or below their minimum stock, so you can review what to buy again. Nothing is ordered. These lines are orange in the list.",
                "Affiche les articles au stock minimum ou en dessous, pour voir ce qu'il faut racheter. Rien n'est commandé. Ces lignes sont orange dans la liste.",
                "Muestra los artículos en su stock mínimo o por debajo, para revisar qué volver a comprar. No se pide nada. Estas líneas son naranjas en la lista.",
                "Zeigt die Artikel am oder unter ihrem Mindestbestand, damit Sie prüfen, was nachgekauft werden muss. Es wird nichts bestellt. Diese Zeilen sind in der Liste orange.",
                "显示达到或低于最低库存的物料，便于查看需要再次采购的物料。不会下订单。这些行在列表中为橙色。");
            // Unlike the reorder filter, which is tied to a company-wide minimum, this filter is
            // described as using the warehouse scope chosen in whInventory. For example, a
            // quantity of -2 in that scope is listed and a quantity of 1 is not.
            tour.Add(invOut,
                "Limit the list to items whose quantity is zero or negative in the selected warehouse scope.",
                "Limite la liste aux quantités nulles ou négatives dans le périmètre d'entrepôt choisi.",
                "Limita la lista a cantidades cero o negativas en el ámbito de almacén elegido.",
                "Beschränkt die Liste auf Mengen von null oder darunter im gewählten Lagerbereich.",
                "仅显示所选仓库范围内数量为零或负数的产品。");
            // The title is again built with PlanText literals. The text says value is computed at
            // the average purchase price and counts positive quantities, all within the current
            // warehouse scope.
            tour.Add(invSummary, PlanText(
                "Stock summary", "Résumé du stock", "Resumen de existencias", "Bestandsübersicht", "库存汇总"),
                "Shows the item count, positive quantities and recorded stock value for the warehouse scope. Value uses the average purchase price.",
                "Indique le nombre d'articles, les quantités positives et la valeur du périmètre d'entrepôt, au prix d'achat moyen.",
                "Indica artículos, cantidades positivas y valor del ámbito de almacén al precio de compra medio.",
                "Zeigt Artikelzahl, positive Mengen und Bestandswert des Lagerbereichs zum Ø Einkaufspreis.",
                "显示该仓库范围的产品数、正库存数量和库存价值；价值按平均进价计算。");
            // The title comes from WarehouseText.T with key "whSite". The text carries two rules
            // that the later field steps depend on. In the all-warehouse view, new items and
            // receipts go to Main. In Edit, correcting a quantity with several warehouses requires
            // choosing the warehouse here first, which is the warehouse the fQty step refers to.
            tour.Add(whInventory, WarehouseText.T("whSite"),
                "Choose all warehouses or one site. A new item or a receipt goes to one warehouse: the all-warehouse view uses Main. To correct a quantity in Edit when there are several warehouses, choose its warehouse here first.",
                "Choisissez tous les entrepôts ou un site. Une création ou une réception va dans un seul entrepôt : la vue globale utilise Principal. Pour corriger une quantité dans Modifier quand il y a plusieurs entrepôts, choisissez d'abord l'entrepôt ici.",
                "Elija todos los almacenes o uno. Un alta o una recepción va a un solo almacén: la vista global usa Principal. Para corregir una cantidad en Editar cuando hay varios almacenes, elija primero aquí el almacén.",
                "Alle Lager oder einen Standort wählen. Eine Anlage oder ein Eingang geht in ein Lager: die Gesamtansicht verwendet das Hauptlager. Um bei mehreren Lagern eine Menge in Bearbeiten zu korrigieren, hier zuerst das Lager wählen.",
                "选择所有仓库或单个仓库。新建或入库只进入一个仓库：在所有仓库视图中会使用主仓库。有多个仓库时，要在“编辑”中更正数量，请先在此选择仓库。");
            // Untitled step. The text covers creating, renaming and archiving sites, and reviewing
            // transfers between them.
            tour.Add(whManageButton,
                "Open warehouse management to create, rename or archive sites and review stock transfers between them.",
                "Ouvre la gestion des entrepôts pour créer, renommer ou archiver des sites et examiner les transferts.",
                "Abre la gestión para crear, renombrar o archivar almacenes y revisar transferencias.",
                "Öffnet die Lagerverwaltung zum Anlegen, Umbenennen, Archivieren und für Umlagerungen.",
                "打开仓库管理，可新建、重命名或归档仓库，并处理仓库间调拨。");
            // The title comes from L.T with key "tabInv". The text sets the selection rule the
            // command steps assume: several rows may be selected with Ctrl or Shift, but
            // receiving, editing and history need exactly one. Clicking a heading a second time
            // reverses the sort.
            tour.Add(invList, L.T("tabInv"),
                "Each row is a stock item: reference, brand, description, bin, quantity, average purchase price, selling price, value, minimum stock and notes. Ctrl/Shift selects several rows; receiving, editing and history require one. Click a column heading to sort; click it again to reverse. Double-click a row to edit it.",
                "Chaque ligne indique référence, marque, description, emplacement, quantité, prix d'achat moyen, prix de vente, valeur, stock minimum et remarques. Ctrl/Maj sélectionne plusieurs lignes ; réception, édition et historique exigent une seule ligne. Cliquez sur un titre de colonne pour trier ; un second clic inverse l'ordre. Double-cliquez sur une ligne pour la modifier.",
                "Cada fila muestra referencia, marca, descripción, ubicación, cantidad, precio de compra medio, precio de venta, valor, stock mínimo y notas. Ctrl/Mayús selecciona varias; recibir, editar e historial requieren una. Haga clic en un encabezado para ordenar; otro clic invierte el orden. Haga doble clic en una fila para editarla.",
                "Jede Zeile zeigt Referenz, Marke, Beschreibung, Fach, Menge, Ø Einkaufspreis, Verkaufspreis, Wert, Mindestbestand und Notizen. Strg/Umschalt wählt mehrere; Eingang, Bearbeitung und Historie benötigen einen Artikel. Ein Klick auf eine Spaltenüberschrift sortiert, ein zweiter kehrt die Reihenfolge um. Ein Doppelklick auf eine Zeile öffnet die Bearbeitung.",
                "每行显示件号、品牌、说明、货位、数量、平均进价、售价、价值、最低库存和备注。Ctrl/Shift 可多选；入库、编辑和历史需单选。单击列标题可排序，再次单击则反向排序。双击某行即可编辑。");
            // The text names an optional initial quantity and cost. These correspond to the fQty,
            // fCost and fOpening steps that follow in the open task panel.
            tour.Add(invAddB,
                "Open a new stock card. Enter its identity, bin and selling details, with optional initial quantity and cost.",
                "Ouvre une nouvelle fiche de stock : identité, emplacement, prix et, si nécessaire, quantité et coût initiaux.",
                "Abre una ficha nueva con identidad, ubicación, venta y cantidad/coste iniciales opcionales.",
                "Öffnet eine neue Bestandskarte mit Identität, Fach, Verkaufsdaten und optionaler Anfangsmenge samt Kosten.",
                "打开新库存卡，填写产品身份、货位和售价，可选填期初数量及成本。");
            // The text states that saving a receipt changes both stock and the average purchase
            // price. The per-unit cost entered at fCost is what feeds that average, and fSupplier
            // and fDocRef supply the evidence.
            tour.Add(invReceiveB,
                "Record an incoming quantity for the selected item and warehouse, with purchase price and supplier evidence. Saving changes stock and the average purchase price.",
                "Enregistre une réception pour l'article et l'entrepôt choisis, avec prix d'achat et justificatifs. L'enregistrement modifie le stock et le prix d'achat moyen.",
                "Registra una entrada del artículo y almacén elegidos, con precio de compra y justificantes. Guardar cambia existencias y precio de compra medio.",
                "Erfasst einen Eingang für Artikel und Lager mit Einkaufspreis und Lieferbeleg. Speichern verändert Bestand und Ø Einkaufspreis.",
                "为选中产品和仓库登记入库数量、进价及供应商凭据；保存会改变库存和平均进价。");
            // The text says reference and brand cannot be edited. That is consistent with the
            // fNumber and fBrand steps, which call them the card's identity. A quantity change is
            // recorded as a correction whose reason is entered at fReason.
            tour.Add(invEditB,
                "Edit the selected stock card: description, bin, selling price, minimum stock, notes, and the quantity in stock when a count shows a difference. A quantity change is saved as a correction with your reason. Reference and brand remain its fixed identity.",
                "Modifiez la fiche : description, emplacement, prix, stock minimum, notes, et la quantité en stock quand un comptage montre un écart. Un changement de quantité est enregistré comme correction avec votre motif. Référence et marque restent son identité fixe.",
                "Edita la ficha: descripción, ubicación, precio, stock mínimo, notas y la cantidad en stock cuando un recuento muestra una diferencia. Un cambio de cantidad se guarda como corrección con su motivo. Referencia y marca mantienen la identidad fija.",
                "Karte bearbeiten: Beschreibung, Fach, Verkaufspreis, Mindestbestand, Notizen und die Menge auf Lager, wenn eine Zählung abweicht. Eine Mengenänderung wird als Korrektur mit Ihrem Grund gespeichert. Referenz und Marke bleiben die feste Identität.",
                "编辑所选库存卡：说明、货位、售价、最低库存、备注，以及盘点有差异时的库存数量。数量更改会连同原因登记为更正；件号及品牌保留为固定身份。");
            // The movement types listed here, receipts, sales, counts and transfers, are what the
            // fHist step's columns describe row by row.
            tour.Add(invHistoryB,
                "Review the selected item's recorded movements, including receipts, sales, counts and transfers, with dates and document references.",
                "Consultez les mouvements de l'article : réceptions, ventes, comptages et transferts, datés et référencés.",
                "Revisa movimientos del artículo: entradas, ventas, recuentos y transferencias con fechas y documentos.",
                "Prüft erfasste Bewegungen wie Eingänge, Verkäufe, Zählungen und Umlagerungen mit Datum und Beleg.",
                "查看该产品已记录的入库、销售、盘点及调拨流水，包括日期和单据号。");
            // One import command covers three kinds of file: stock, customer and selling price.
            // Per the text, columns are mapped and the rows to be imported are reviewed before
            // anything is saved.
            tour.Add(invImportB,
                "Choose a stock, customer or selling-price file. Match its columns to the fields and review which rows will be imported before saving.",
                "Choisissez un fichier de stock, de clients ou de prix de vente. Associez les colonnes aux champs et vérifiez les lignes à importer avant de valider.",
                "Elija un archivo de existencias, clientes o precios de venta. Asigne las columnas y revise qué filas se importarán antes de guardar.",
                "Wählen Sie eine Datei mit Bestand, Kunden oder Verkaufspreisen. Ordnen Sie die Spalten zu und prüfen Sie vor dem Speichern, welche Zeilen importiert werden.",
                "选择库存、客户或售价文件，映射各列，并在保存前检查哪些行将被导入。");
            // The text says the copy takes the table as currently displayed, with headings. What
            // gets copied therefore depends on the active search text, filter and warehouse scope.
            tour.Add(invCopyB,
                "Copy the currently displayed stock table, including column headings, for pasting into a spreadsheet.",
                "Copie le tableau affiché avec ses en-têtes pour le coller dans un tableur.",
                "Copia la tabla visible con encabezados para pegarla en una hoja de cálculo.",
                "Kopiert die angezeigte Bestandstabelle mit Überschriften für eine Tabellenkalkulation.",
                "复制当前显示的库存表及列标题，以便粘贴到电子表格。");
            // The text requires zero in the company total and in every warehouse. For example, +2
            // in one warehouse and -2 in another give a zero total, yet by this rule the card
            // cannot be archived. History is kept either way.
            tour.Add(lifeArchiveItem,
                "Archive or restore the selected stock card while preserving its history. Archiving requires zero stock in the company total and every warehouse.",
                "Archive ou restaure la fiche en conservant son historique. Le stock doit être nul au total et dans chaque entrepôt pour l'archiver.",
                "Archiva o restaura la ficha conservando su historial. Archivar exige stock cero en el total y en cada almacén.",
                "Archiviert oder reaktiviert die Karte samt Historie. Archivierung erfordert null Bestand insgesamt und in jedem Lager.",
                "归档或恢复库存卡并保留历史记录；归档要求全公司总库存及各仓库库存均为零。");
            // Archived cards are otherwise left out of the list. This option is the way back to
            // them for restoring with the archive step above.
            tour.Add(lifeShowArchivedItems,
                "Include archived stock cards in the list so they can be inspected or restored.",
                "Inclut les fiches archivées pour les consulter ou les restaurer.",
                "Incluye fichas archivadas para consultarlas o restaurarlas.",
                "Nimmt archivierte Karten zur Prüfung oder Reaktivierung in die Liste auf.",
                "在列表中包含已归档库存卡，便于查看或恢复。");
            // The key is hyphenated, unlike the camel-case keys of the other Named steps, and is
            // passed exactly as written. The text says the quotation opens in Sales & Documents
            // and that stock is not changed.
            tour.Named("inventory-manufacturer-quote",
                "Select items in the list and press this button: one window shows them with quantity and price. Choose the customer and press Create quotation; the quotation opens in Sales & Documents. You can also offer other brands for an item. Stock is not changed.",
                "Sélectionnez des articles dans la liste et cliquez sur ce bouton : une fenêtre les affiche avec quantité et prix. Choisissez le client puis Créer le devis ; le devis s'ouvre dans Ventes & documents. Vous pouvez aussi proposer d'autres marques pour un article. Le stock ne change pas.",
                "Seleccione artículos en la lista y pulse este botón: una ventana los muestra con cantidad y precio. Elija el cliente y pulse Crear presupuesto; el presupuesto se abre en Ventas y documentos. También puede ofrecer otras marcas para un artículo. El stock no cambia.",
                "Artikel in der Liste auswählen und diese Schaltfläche drücken: Ein Fenster zeigt sie mit Menge und Preis. Kunden wählen und Angebot erstellen drücken; das Angebot öffnet sich in Verkauf & Belege. Für einen Artikel können Sie auch andere Marken anbieten. Der Bestand ändert sich nicht.",
                "在列表中选择产品并点击此按钮：一个窗口会显示它们的数量和价格。选择客户后点击“创建报价单”，报价单将在“销售与单据”中打开。还可以为某个产品提供其他品牌。库存不会改变。");
            // The text separates internal codes from manufacturer packaging codes. These are the
            // same internal codes the scan-batch and search steps accept, and the delete step
            // promises they are never reused for another item.
            tour.Named("inventoryBarcodeLabels",
                "Preview and print internal barcode labels for the selected stock items. These identify your inventory cards rather than manufacturer packaging codes.",
                "Prévisualise et imprime les étiquettes internes des articles sélectionnés ; elles identifient vos fiches de stock.",
                "Previsualiza e imprime etiquetas internas para artículos elegidos; identifican sus fichas de inventario.",
                "Zeigt und druckt interne Barcodes für ausgewählte Artikel; sie kennzeichnen Ihre Bestandskarten.",
                "预览并打印选中产品的内部条码标签，用于识别本系统库存卡。");
            // The text makes phone counts provisional. They correct inventory only after review
            // and explicit application, not when the count is taken.
            tour.Named("inventoryPhoneStocktake",
                "Open phone stocktake sessions for the selected warehouse and items. Phone counts require review and explicit application before they correct inventory.",
                "Ouvre les sessions de comptage sur téléphone. Les quantités doivent être vérifiées puis appliquées explicitement pour corriger le stock.",
                "Abre sesiones de recuento por teléfono. Los recuentos requieren revisión y aplicación explícita para corregir existencias.",
                "Öffnet Telefoninventuren für Lager und Artikel. Zählungen müssen geprüft und ausdrücklich angewendet werden, bevor sie Bestand korrigieren.",
                "打开所选仓库及产品的手机盘点会话。手机计数须经审核并明确应用后才会更正库存。");
            // Titled with PlanText literals. The panel's fields change with the task: new card,
            // receipt, card edit or movement history. Many of the field steps that follow
            // therefore apply only in some of those modes.
            tour.Add(invForm, PlanText(
                "Current stock task", "Opération de stock", "Operación de existencias", "Aktueller Bestandsvorgang", "当前库存操作"),
                "This panel contains the stock task already open. Its fields change for a new card, receipt, card edit or movement history.",
                "Ce panneau contient l'opération ouverte. Ses champs varient : création, réception, édition ou historique.",
                "Este panel contiene la operación abierta: nueva ficha, entrada, edición o historial.",
                "Dieses Feld enthält den geöffneten Vorgang: neue Karte, Eingang, Bearbeitung oder Historie.",
                "此面板显示已打开的库存操作；字段随新建、入库、编辑或流水查看而变化。");
            // The title comes from L.T with key "fCatSearch". Catalogue search is described as
            // filling reference, brand and description for a new card only.
            tour.Add(fCat, L.T("fCatSearch"),
                "Search the parts catalogue to fill a new card's reference, brand and description. Review the selected catalogue match before saving.",
                "Cherchez au catalogue pour remplir référence, marque et description. Vérifiez la correspondance avant d'enregistrer.",
                "Busque en el catálogo para rellenar referencia, marca y descripción. Revise la coincidencia antes de guardar.",
                "Im Teilekatalog suchen, um Referenz, Marke und Beschreibung zu übernehmen. Treffer vor dem Speichern prüfen.",
                "搜索零件目录以填入新卡的件号、品牌和说明；保存前检查所选匹配项。");
            // The text is explicit that choosing a match only fills identity fields. It neither
            // receives nor saves stock, so nothing is posted until fSave.
            tour.Add(fCatList, PlanText(
                "Catalogue matches", "Résultats catalogue", "Coincidencias de catálogo", "Katalogtreffer", "目录匹配项"),
                "Selecting a catalogue match fills the new stock card's identity; it does not receive or save stock.",
                "Choisir un résultat remplit l'identité de la nouvelle fiche, sans réception ni enregistrement.",
                "Elegir una coincidencia rellena la identidad de la ficha; no recibe ni guarda existencias.",
                "Ein Treffer übernimmt die Identität der neuen Karte; er bucht oder speichert keinen Bestand.",
                "选择目录匹配项会填入新卡身份信息，不会入库或保存库存。");
            // The title comes from L.T with key "colNumber". The reference alone does not identify
            // a card; the text says it does so together with the brand.
            tour.Add(fNumber, L.T("colNumber"),
                "The part reference identifies this stock card together with its brand. Check punctuation and the exact requested reference.",
                "La référence identifie la fiche avec sa marque. Vérifiez ponctuation et référence exacte.",
                "La referencia identifica la ficha junto con la marca. Compruebe puntuación y referencia exacta.",
                "Die Teilenummer identifiziert die Karte zusammen mit der Marke. Schreibweise und genaue Referenz prüfen.",
                "件号与品牌共同标识库存卡；请核对格式及准确件号。");
            // Worked example from the text: one part number under two brands can be two separate
            // stock cards. That is why both fields form the card's fixed identity in Edit.
            tour.Add(fBrand, L.T("colBrand"),
                "The manufacturer or brand forms part of stock identity; the same number from another brand can be a different item.",
                "Le fabricant ou la marque fait partie de l'identité ; le même numéro d'une autre marque peut être un autre article.",
                "Fabricante o marca es parte de la identidad; el mismo número de otra marca puede ser otro artículo.",
                "Hersteller oder Marke gehören zur Identität; dieselbe Nummer einer anderen Marke kann ein anderer Artikel sein.",
                "制造商或品牌属于库存身份的一部分；另一品牌的相同件号可能是不同产品。");
            // The text says the description is also proposed on new sales lines, so editing it
            // affects the default text of later lines.
            tour.Add(fName, L.T("colName"),
                "Enter the stock-card description used in inventory and proposed on new sales lines.",
                "Saisissez la description utilisée au stock et proposée sur les nouvelles lignes de vente.",
                "Introduzca la descripción usada en inventario y propuesta en nuevas líneas de venta.",
                "Beschreibung für die Bestandskarte und als Vorschlag für neue Verkaufszeilen eingeben.",
                "输入库存卡说明；新建销售行时会建议使用此说明。");
            // Two levels of place are kept apart here. This field holds a shelf or bin, while the
            // warehouse itself comes from the whInventory selector.
            tour.Add(fLocation, L.T("colLocation"),
                "Record a shelf, bin or local location to help staff find the item. The warehouse selector separately controls the stock site.",
                "Indiquez rayon ou emplacement pour retrouver l'article. Le sélecteur d'entrepôt définit séparément le site de stock.",
                "Indique estante o ubicación para encontrar el artículo. El selector de almacén define el centro por separado.",
                "Regal oder Fach zum Auffinden des Artikels angeben. Der Lagerstandort wird separat gewählt.",
                "记录货架或货位，便于查找产品；库存所属仓库由仓库选择器另行控制。");
            // The text says the price applies only to future sales. Documents already saved keep
            // the price they recorded.
            tour.Add(fSalePrice, L.T("colSalePrice"),
                "Set the selling-price suggestion for future sales. Existing saved documents keep their recorded prices.",
                "Définissez le prix proposé pour les ventes futures. Les documents déjà enregistrés conservent leur prix.",
                "Defina el precio sugerido para ventas futuras. Los documentos guardados conservan sus precios.",
                "Preisvorschlag für künftige Verkäufe festlegen. Gespeicherte Belege behalten ihre erfassten Preise.",
                "设置后续销售建议价；已保存单据保留其记录价格。");
            // The minimum is described as company-wide, and it is the threshold the invReorder
            // filter compares against. The text says it only flags low stock and creates no
            // purchase order.
            tour.Add(fReorder, L.T("colReorder"),
                "Set the quantity at which this item should be bought again (for the whole company). It only flags low stock; it is not a purchase order.",
                "Indiquez la quantité à partir de laquelle cet article doit être racheté (pour toute la société). Elle signale seulement le stock bas ; ce n'est pas une commande d'achat.",
                "Indique la cantidad a partir de la cual se debe volver a comprar este artículo (para toda la empresa). Solo señala el stock bajo; no es un pedido de compra.",
                "Menge festlegen, ab der dieser Artikel nachgekauft werden soll (für die ganze Firma). Sie meldet nur niedrigen Bestand; es ist keine Bestellung.",
                "设置此物料需要再次采购时的数量（全公司适用）。它只提示库存不足，不是采购单。");
            // Title key chosen from invModeKey at the moment this method runs. "receive" gives
            // "fQtyReceived", "edit" gives "fQtyStock", and any other value, including "add" or
            // null, gives "fQty". The title therefore matches the mode active when the tour is
            // described. The text gives two meanings: a quantity added for a new card or receipt,
            // and the stock of the chosen warehouse in Edit.
            tour.Add(fQty, L.T(invModeKey == "receive" ? "fQtyReceived" : invModeKey == "edit" ? "fQtyStock" : "fQty"),
                "For a new card or a receipt enter the quantity being added. In Edit this is the quantity in stock of the chosen warehouse: change it only to correct a count.",
                "Pour une création ou une réception, saisissez la quantité ajoutée. Dans Modifier, c'est la quantité en stock du dépôt choisi : changez-la seulement pour corriger un comptage.",
                "En un alta o una recepción, indique la cantidad añadida. En Editar es la cantidad en stock del almacén elegido: cámbiela solo para corregir un recuento.",
                "Bei Anlage oder Eingang die hinzukommende Menge eingeben. In Bearbeiten ist es die Menge auf Lager im gewählten Lager: nur ändern, um eine Zählung zu korrigieren.",
                "新卡或入库时填新增数量。在“编辑”中这是所选仓库的库存数量：仅在更正盘点结果时更改。");
            // The title comes from L.T with key "fQtyReason". The reason belongs to the Edit
            // quantity correction and, per the text, stays in the item's history.
            tour.Add(fReason, L.T("fQtyReason"),
                "Explain why the quantity is corrected (counted, damaged, found). The reason stays in the item's history.",
                "Expliquez pourquoi la quantité est corrigée (comptage, casse, article retrouvé). Le motif reste dans l'historique de l'article.",
                "Explique por qué se corrige la cantidad (recuento, daño, hallazgo). El motivo queda en el historial del artículo.",
                "Erklären Sie, warum die Menge korrigiert wird (gezählt, beschädigt, gefunden). Der Grund bleibt im Verlauf des Artikels.",
                "说明更正数量的原因（盘点、损坏、找回）。原因会保留在该物料的历史中。");
            // The cost is per unit of the quantity received or opened, not a line total. For
            // example, 10 units bought for 50 in total means entering 5.
            tour.Add(fCost, L.T("fCost"),
                "Enter what you pay the supplier for one unit of the quantity being received or opened. It goes into the item's average purchase price.",
                "Saisissez ce que vous payez au fournisseur pour une unité de la quantité reçue ou initiale. Il entre dans le prix d'achat moyen de l'article.",
                "Introduzca lo que paga al proveedor por una unidad de la entrada o apertura. Entra en el precio de compra medio del artículo.",
                "Eingeben, was Sie dem Lieferanten für ein Stück der eingehenden oder anfänglichen Menge bezahlen. Er fließt in den Ø Einkaufspreis des Artikels ein.",
                "输入入库或期初数量中每件支付给供应商的价格；它计入该物料的平均进价。");
            // The text ties the supplier to this receipt so the movement can be traced to where it
            // came from.
            tour.Add(fSupplier, L.T("fSupplier"),
                "Identify the supplier for this receipt so the stock movement can be traced to its source.",
                "Identifiez le fournisseur de la réception pour en assurer la traçabilité.",
                "Identifique al proveedor de esta entrada para rastrear su origen.",
                "Lieferanten dieses Eingangs zur Rückverfolgung der Bewegung angeben.",
                "填写本次入库供应商，以便追溯库存移动来源。");
            // Pairs with fSupplier. The supplier invoice or delivery reference is the document
            // behind the incoming movement.
            tour.Add(fDocRef, L.T("fDocRef"),
                "Record the supplier invoice or delivery reference that supports this incoming movement.",
                "Indiquez la facture fournisseur ou le bon de livraison justifiant cette entrée.",
                "Registre factura o albarán del proveedor que justifica la entrada.",
                "Lieferantenrechnung oder Lieferschein als Beleg für den Eingang angeben.",
                "记录支持本次入库的供应商发票或送货单号。");
            // Title key chosen from invModeKey at call time. "edit" or "add" gives "fNotes", and
            // "receive" or any other value gives "fNote". One text covers both uses: a remark on a
            // movement, or notes kept on the card.
            tour.Add(fNote, L.T(invModeKey == "edit" || invModeKey == "add" ? "fNotes" : "fNote"),
                "Add a remark to the stock movement, or keep notes on the stock card when you edit it.",
                "Ajoutez une remarque au mouvement de stock, ou gardez des notes sur la fiche quand vous la modifiez.",
                "Añada una nota al movimiento de stock, o guarde notas en la ficha al editarla.",
                "Bemerkung zur Lagerbewegung eingeben oder beim Bearbeiten Notizen zur Karte festhalten.",
                "为库存移动添加备注；编辑时可在卡片上保留备注。");
            // The text separates opening stock from a purchase receipt. The same initial quantity
            // is therefore classified differently in history and in receipt reporting depending on
            // this choice.
            tour.Add(fOpening,
                "Mark the initial quantity as opening stock rather than a new purchase receipt. This distinction affects movement history and receipt reporting.",
                "Classe la quantité initiale comme stock d'ouverture plutôt que réception d'achat, pour l'historique et les rapports.",
                "Marca la cantidad como stock inicial en vez de recepción de compra, para historial e informes.",
                "Kennzeichnet die Anfangsmenge als Anfangsbestand statt Einkaufseingang; das beeinflusst Historie und Eingangsberichte.",
                "将初始数量标记为期初库存而非采购入库；这会影响流水分类和采购入库报表。");
            // The title comes from L.T with key "invHistory". The listed columns include
            // warehouse, so the rows can explain per-site balances as well as the total.
            tour.Add(fHist, L.T("invHistory"),
                "Review movement time, type, quantity, cost, selling price, document, party, user, note and warehouse. These rows explain how the item's balance was built.",
                "Consultez date, type, quantité, coût, prix, document, tiers, utilisateur, note et entrepôt pour comprendre le solde.",
                "Revise fecha, tipo, cantidad, coste, precio, documento, tercero, usuario, nota y almacén para explicar el saldo.",
                "Zeit, Typ, Menge, Kosten, Preis, Beleg, Partner, Benutzer, Notiz und Lager erklären den Artikelbestand.",
                "查看时间、类型、数量、成本、售价、单据、往来方、用户、备注和仓库，了解库存余额形成过程。");
            // The text says only a receipt or a count correction posts a stock movement. It asks
            // the user to check both item and warehouse first, because both decide where that
            // movement lands.
            tour.Add(fSave,
                "Save the open stock task after reviewing its item and warehouse. A receipt or count correction posts a stock movement.",
                "Enregistre l'opération après vérification de l'article et de l'entrepôt. Réception et correction créent un mouvement.",
                "Guarda la operación tras revisar artículo y almacén. Recepción y corrección registran un movimiento.",
                "Geöffneten Vorgang nach Prüfung von Artikel und Lager speichern. Eingang oder Korrektur bucht eine Bewegung.",
                "核对产品和仓库后保存当前操作；入库或盘点更正会登记库存移动。");
            // Last step registered. In history mode Cancel only closes the panel, since that mode
            // has no values to discard.
            tour.Add(fCancel,
                "Close this stock task without saving the values currently entered; history mode simply closes the history panel.",
                "Ferme l'opération sans enregistrer les valeurs saisies ; en mode historique, ferme simplement le panneau.",
                "Cierra sin guardar los valores introducidos; en modo historial solo cierra el panel.",
                "Schließt den Vorgang ohne die eingegebenen Werte zu speichern; bei Historie wird nur das Feld geschlossen.",
                "关闭操作且不保存当前输入；流水模式下仅关闭流水面板。");
        }
    }
}
