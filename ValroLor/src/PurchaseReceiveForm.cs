/*
 * Builds a table of purchasing texts in five languages and a modal dialog for recording a delivery
 * against a purchase order. PurchaseText.T calls Add before every lookup, so the table is handed
 * to L.A once, however many times T is called. PurchaseReceiveForm shows the receipt date, a
 * delivery reference, a warehouse choice and a grid of the order lines that still have an
 * outstanding quantity. Its post button checks each entered quantity, fills Quantities and closes
 * with DialogResult.OK. After an OK result the caller reads OperationId, ReceiptDate, Reference,
 * WarehouseId and Quantities; on Cancel, Quantities stays an empty list.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Data;

namespace ValroLor
{
  /// <summary>
  /// Holds the purchasing entries and loads them on first use, so no caller has to call Add at
  /// startup.
  /// </summary>
  public static class PurchaseText
  {
    /// <summary>
    /// Set once Add has run. It is static, so one flag covers the whole process and the table is
    /// handed over at most once per run.
    /// </summary>
    static bool added;
    /// <summary>
    /// Calls Add first so a lookup made before any explicit setup still finds the purchasing keys.
    /// The result is whatever L.T returns for the key.
    /// </summary>
    public static string T(string key) { Add(); return L.T(key); }
    /// <summary>
    /// Safe to call repeatedly: only the first call passes anything to L.A, and later calls return
    /// at once.
    /// </summary>
    public static void Add()
    {
      // The early return keeps the entries from being handed to L.A a second time.
      if (added) return;
      // The flag is raised before the first entry is added, so every later call skips the whole
      // table.
      added = true;
      // Short alias for L.A. Every call passes a key and then five texts, in the order English,
      // French, Spanish, German and Chinese, as the entries below show.
      Action<string,string,string,string,string,string> A = L.A;
      // The archive entries come first. poErrArchive names the three states an order may be in
      // before it can be archived.
      A("poArchive","Archive","Archiver","Archivar","Archivieren","归档");
      A("poRestore","Restore","Restaurer","Restaurar","Wiederherstellen","恢复");
      A("poShowArchived","Show archived","Afficher les archives","Mostrar archivados","Archivierte anzeigen","显示归档");
      A("poErrArchive","Only drafts, cancelled or fully received orders can be archived. Close or finish an active order first.","Seuls les brouillons, commandes annulées ou reçues peuvent être archivés.","Solo se archivan borradores y pedidos cancelados o recibidos.","Nur Entwürfe, stornierte oder vollständig erhaltene Bestellungen können archiviert werden.","仅可归档草稿、已取消或已全部收货的订单。");
      // Several toolbar entries share this line. Each A call is still one key with its five texts.
      A("poTab","Purchasing","Achats","Compras","Einkauf","采购"); A("poNew","New order","Nouvelle","Nuevo pedido","Neu","新建订单"); A("poSave","Save draft","Enregistrer","Guardar","Speichern","保存草稿"); A("poOrder","Place order","Commander","Confirmar","Bestellen","确认订单"); A("poReceive","Receive","Réceptionner","Recibir","Wareneingang","收货"); A("poResume","Resume receipt","Reprendre réception","Reanudar recepción","Buchung fortsetzen","继续收货"); A("poCancel","Cancel order","Annuler","Cancelar","Stornieren","取消订单"); A("poPrint","Print / PDF","Imprimer / PDF","Imprimir / PDF","Drucken / PDF","打印 / PDF"); A("poRefresh","Refresh","Actualiser","Actualizar","Aktualisieren","刷新"); A("poHistory","History","Historique","Historial","Verlauf","历史");
      // poFxUnit is a format string: {0} and {1} are filled by whoever formats it, and each
      // language keeps both placeholders.
      A("poSupplier","Supplier","Fournisseur","Proveedor","Lieferant","供应商"); A("poWarehouse","Destination warehouse","Dépôt de destination","Almacén de destino","Ziellager","目标仓库"); A("poReference","Supplier reference","Réf. fournisseur","Referencia","Lieferantenreferenz","供应商参考号"); A("poDate","Order date","Date commande","Fecha","Bestelldatum","订单日期"); A("poCurrency","Order currency","Devise commande","Moneda","Bestellwährung","订单币种"); A("poFx","Rate to stock currency","Taux vers devise stock","Cambio a moneda de stock","Kurs zur Lagerwährung","转库存币种汇率"); A("poFxUnit","{0} per {1}","{0} par {1}","{0} por {1}","{0} je {1}","{0}/{1}"); A("poFxDate","Rate date","Date du taux","Fecha del cambio","Kursdatum","汇率日期"); A("poFxSource","Rate source","Source du taux","Fuente del cambio","Kursquelle","汇率来源");
      A("poOnlineRate","Online rate","Taux en ligne","Cambio en línea","Onlinekurs","在线汇率");
      A("poOnlineTitle","Review online rate","Vérifier le taux en ligne","Revisar cambio en línea","Onlinekurs prüfen","复核在线汇率");
      A("poOnlineLoading","Fetching the latest reference rate...","Recherche du dernier taux indicatif...","Obteniendo el último cambio de referencia...","Aktuellen Referenzkurs abrufen...","正在获取最新参考汇率……");
      A("poOnlineUse","Apply to draft","Appliquer au brouillon","Aplicar al borrador","Auf Entwurf anwenden","应用到草稿");
      A("poOnlineClose","Cancel","Annuler","Cancelar","Abbrechen","取消");
      // Long notes stay on one line per key so the five translations can be compared side by side.
      A("poOnlineNote","Latest market reference, not a bank or customs rate. Its provider date is retained, even if your order is older. Review before applying; entered prices stay unchanged.","Dernier taux indicatif du marché, distinct du taux bancaire ou douanier. La date du fournisseur est conservée, même pour une commande antérieure. Vérifiez avant application ; les prix saisis restent inchangés.","Última referencia de mercado, distinta del cambio bancario o aduanero. Se conserva la fecha del proveedor aunque el pedido sea anterior. Revise antes de aplicar; los precios introducidos se mantienen.","Aktueller Markt-Referenzkurs, kein Bank- oder Zollkurs. Das Anbieterdatum bleibt auch bei älteren Bestellungen erhalten. Vor Anwendung prüfen; eingegebene Preise bleiben bestehen.","此为最新市场参考汇率，并非银行或海关汇率。即使订单日期较早，也保留数据源的实际日期。应用前请复核；已输入的价格保持不变。");
      A("poOnlineAttribution","Rates by ExchangeRate-API","Taux par ExchangeRate-API","Cambios de ExchangeRate-API","Kurse von ExchangeRate-API","汇率由 ExchangeRate-API 提供");
      // Format string with five placeholders. {0}, {1} and {2} make up the "1 X = rate Y" line,
      // {3} is the rate date and {4} is the source. The CRLF breaks are part of every translation.
      A("poOnlineResult","1 {0} = {1} {2}\r\nRate date: {3}\r\nSource: {4}","1 {0} = {1} {2}\r\nDate du taux : {3}\r\nSource : {4}","1 {0} = {1} {2}\r\nFecha del cambio: {3}\r\nFuente: {4}","1 {0} = {1} {2}\r\nKursdatum: {3}\r\nQuelle: {4}","1 {0} = {1} {2}\r\n汇率日期：{3}\r\n来源：{4}");
      A("poOnlineInvalid","The online response did not contain a valid, current, dated rate for this pair.","La réponse ne contient pas de taux valide, actuel et daté pour ces devises.","La respuesta no contiene un cambio válido, actual y fechado para este par.","Die Antwort enthält keinen gültigen, aktuellen, datierten Kurs für dieses Paar.","在线响应未包含此币种对有效、近期且注明日期的汇率。");
      A("poOnlineUnavailable","Online rates are unavailable. Your manual rate has been kept; try again or enter a bank rate.","Taux en ligne indisponibles. Votre taux manuel est conservé ; réessayez ou saisissez un taux bancaire.","Cambios en línea no disponibles. Se conserva el cambio manual; reintente o introduzca un cambio bancario.","Onlinekurse sind nicht verfügbar. Ihr manueller Kurs bleibt erhalten; erneut versuchen oder Bankkurs eingeben.","在线汇率暂不可用。已保留手动汇率；请重试或输入银行汇率。");
      A("poOnlinePair","Enter valid order and stock currency codes before looking up a rate.","Saisissez des devises de commande et de stock valides avant la recherche.","Introduzca códigos válidos de moneda del pedido y del inventario antes de consultar.","Vor der Abfrage gültige Bestell- und Bestandswährungen eingeben.","查询前请输入有效的采购币种及库存币种代码。");
      // Editing labels. poAdd and poRemove are button captions, not status names.
      A("poNotes","Notes","Notes","Notas","Notizen","备注"); A("poAdd","Add stock item","Ajouter article","Añadir artículo","Artikel hinzufügen","添加库存物料"); A("poRemove","Remove line","Retirer ligne","Quitar línea","Zeile entfernen","删除行");
      // Grid column headers. The receipt dialog below uses poItem, poDescription, poOutstanding
      // and poReceiveNow as its four column headers.
      A("poNumber","Order","Commande","Pedido","Bestellung","订单"); A("poStatus","Status","État","Estado","Status","状态"); A("poItem","Reference","Référence","Referencia","Artikelnummer","零件号"); A("poDescription","Description","Désignation","Descripción","Bezeichnung","名称"); A("poQty","Ordered","Commandé","Pedido","Bestellt","已订购"); A("poPrice","Unit price","Prix unitaire","Precio unitario","Stückpreis","单价"); A("poReceived","Received","Reçu","Recibido","Erhalten","已收货"); A("poOutstanding","Remaining","Restant","Pendiente","Offen","剩余"); A("poReceiveNow","Receive now","Recevoir","Recibir ahora","Jetzt erhalten","本次收货");
      // Captions for the receipt dialog's date and reference labels and its footer buttons. All of
      // them are used in PurchaseReceiveForm below.
      A("poReceiptRef","Delivery reference","Réf. livraison","Referencia de entrega","Lieferreferenz","送货参考号"); A("poReceiptDate","Receipt date","Date réception","Fecha de recepción","Eingangsdatum","收货日期"); A("poPost","Post receipt","Valider réception","Registrar recepción","Wareneingang buchen","确认入库"); A("poAll","All remaining","Tout le restant","Todo lo pendiente","Alle offenen Mengen","全部剩余数量"); A("poClose","Close","Fermer","Cerrar","Schließen","关闭");
      A("poReason","Cancellation reason","Motif d'annulation","Motivo de cancelación","Stornogrund","取消原因");
      A("poDiscard","Discard unsaved changes?","Abandonner les modifications non enregistrées ?","¿Descartar los cambios sin guardar?","Ungespeicherte Änderungen verwerfen?","放弃未保存的更改？");
      A("poReadOnly","Existing orders are available to read and print. New purchasing operations require Professional or Business and a writable data folder.","Les commandes restent consultables et imprimables. Les nouvelles opérations exigent Professional ou Business et un dossier accessible en écriture.","Puede consultar e imprimir los pedidos. Las nuevas operaciones requieren Professional o Business y una carpeta con escritura.","Bestehende Bestellungen können gelesen und gedruckt werden. Neue Vorgänge benötigen Professional oder Business und einen beschreibbaren Datenordner.","现有订单可查看和打印。新采购操作需要专业版或商务版以及可写的数据文件夹。");
      A("poCostNote","Receipt cost = order unit price × frozen rate. Freight and customs are not included; receive a shipment through Landed Cost instead when using its full landed cost.","Coût reçu = prix commande × taux figé. Fret et douane exclus ; utilisez la réception du Coût rendu pour intégrer ces frais.","Coste recibido = precio × cambio fijado. No incluye flete ni aduana; use Coste de importación para esos costes.","Einstand = Bestellpreis × fester Kurs. Fracht und Zoll sind nicht enthalten; dafür den Wareneingang der Einstandskosten nutzen.","入库成本＝订单单价×固定汇率。不含运费和关税；需要完整到岸成本时请通过到岸成本模块收货。");
      A("poPendingNote","A saved receipt is awaiting completion. Resume receipt before recording another delivery or cancelling this order. Retrying does not duplicate stock.","Une réception enregistrée reste à terminer. Reprenez-la avant une autre livraison ou une annulation. La reprise ne double pas le stock.","Hay una recepción guardada pendiente. Reanúdela antes de otra entrega o cancelación. El reintento no duplica existencias.","Ein gespeicherter Wareneingang ist noch offen. Vor weiterer Lieferung oder Stornierung fortsetzen. Wiederholung verdoppelt den Bestand nicht.","有已保存的收货操作尚未完成。请先继续收货，再记录新送货或取消订单。重试不会重复入库。");
      A("poEmpty","Create an order, choose stock items, then save the draft. Placing the order freezes supplier, prices and currency.","Créez une commande, ajoutez les articles puis enregistrez le brouillon. Commander fige le fournisseur, les prix et la devise.","Cree un pedido, elija artículos y guarde el borrador. Confirmarlo fija el proveedor, precios y moneda.","Bestellung anlegen, Artikel auswählen und Entwurf speichern. Bestellen fixiert Lieferant, Preise und Währung.","新建订单、选择库存物料并保存草稿。确认订单后供应商、价格和币种将固定。");
      // Status names use the po_ prefix followed by the status word, which sets them apart from
      // the caption keys above.
      A("po_draft","Draft","Brouillon","Borrador","Entwurf","草稿"); A("po_ordered","Ordered","Commandée","Confirmado","Bestellt","已确认"); A("po_partial","Part received","Reçue en partie","Recibido parcialmente","Teilweise erhalten","部分收货"); A("po_received","Received","Reçue","Recibido","Erhalten","已收货"); A("po_cancelled","Cancelled","Annulée","Cancelado","Storniert","已取消"); A("po_unreadable","Unreadable file","Fichier illisible","Archivo ilegible","Datei nicht lesbar","文件无法读取");
      // The po Err keys hold error texts. The receipt dialog uses poErrOver and poErrLines
      // directly as exception messages.
      A("poErrText","A purchase order field is too long or contains invalid characters.","Un champ est trop long ou contient des caractères invalides.","Un campo es demasiado largo o no es válido.","Ein Feld ist zu lang oder enthält ungültige Zeichen.","采购订单字段过长或含无效字符。");
      A("poErrId","Invalid purchase order or receipt identifier.","Identifiant de commande ou réception invalide.","Identificador de pedido o recepción no válido.","Ungültige Bestell- oder Wareneingangsnummer.","采购订单或收货标识无效。");
      A("poErrMissing","The purchase order file was not found.","Le fichier de commande est introuvable.","No se encuentra el pedido.","Bestelldatei nicht gefunden.","找不到采购订单文件。");
      A("poErrFile","The purchase order is damaged, too large, or uses an unsupported format. The saved file has been preserved.","La commande est endommagée, trop grande ou d'un format non pris en charge. Le fichier est conservé.","El pedido está dañado, es demasiado grande o no es compatible. Se conserva el archivo.","Die Bestellung ist beschädigt, zu groß oder nicht unterstützt. Die Datei bleibt erhalten.","采购订单已损坏、过大或格式不受支持。原文件已保留。");
      // The text mentions a 1,000-line limit, but the dialog in this file checks only that at
      // least one line has a positive quantity.
      A("poErrLines","Choose at least one valid order or receipt line (maximum 1,000).","Choisissez au moins une ligne valide (1 000 au maximum).","Elija al menos una línea válida (máximo 1.000).","Mindestens eine gültige Zeile wählen (höchstens 1.000).","请选择至少一条有效订单或收货行（最多1000行）。");
      // Thrown by the post handler when a row holds a negative amount or more than that line's
      // outstanding quantity.
      A("poErrOver","Receipt quantity must be positive and cannot exceed the quantity still outstanding.","La quantité reçue doit être positive et ne pas dépasser le restant.","La cantidad recibida debe ser positiva y no superar la pendiente.","Die Eingangsmenge muss positiv sein und darf die offene Menge nicht übersteigen.","收货数量必须大于零且不能超过剩余数量。");
      A("poErrPending","Resume the pending receipt before continuing.","Terminez la réception en attente avant de continuer.","Reanude la recepción pendiente antes de continuar.","Zuerst den offenen Wareneingang fortsetzen.","请先完成待处理的收货操作。");
      A("poErrCurrency","Enter three-letter currencies and a positive exchange rate. The rate is 1 for the same currency.","Saisissez les devises sur trois lettres et un taux positif. Même devise : taux 1.","Introduzca monedas de tres letras y un cambio positivo. Misma moneda: 1.","Dreistellige Währungscodes und positiven Kurs eingeben. Gleiche Währung: 1.","请输入三字母币种代码和正汇率。同币种汇率为1。");
      A("poErrFx","A foreign-currency order requires a dated exchange-rate source. Future rate dates are not accepted.","Une commande en devise exige la date et la source du taux. Pas de date future.","La moneda extranjera requiere fecha y fuente del cambio. No se admiten fechas futuras.","Fremdwährung benötigt Kursdatum und Quelle. Keine zukünftigen Kursdaten.","外币订单需要汇率日期和来源，不接受未来日期。");
      A("poErrDate","Use a valid date no later than today. A receipt cannot precede its order.","Utilisez une date valide au plus tard aujourd'hui. La réception ne peut précéder la commande.","Use una fecha válida no posterior a hoy. La recepción no puede preceder al pedido.","Gültiges Datum bis heute verwenden. Eingang darf nicht vor der Bestellung liegen.","请使用不晚于今天的有效日期。收货日期不能早于订单日期。");
      A("poErrSupplier","Enter the supplier before placing the order.","Indiquez le fournisseur avant de commander.","Indique el proveedor antes de confirmar.","Vor dem Bestellen den Lieferanten angeben.","确认订单前请输入供应商。");
      A("poErrItem","Choose a stock item and valid, distinct order lines.","Choisissez un article en stock et des lignes distinctes valides.","Elija un artículo y líneas válidas sin duplicar identificadores.","Lagerartikel und gültige, eindeutige Zeilen wählen.","请选择库存物料及有效且唯一的订单行。");
      A("poErrQty","Enter positive quantities and non-negative prices within the supported limits.","Saisissez des quantités positives et des prix positifs ou nuls dans les limites permises.","Introduzca cantidades positivas y precios no negativos dentro de los límites.","Positive Mengen und nicht negative Preise innerhalb der Grenzen eingeben.","请输入支持范围内的正数量和非负价格。");
      A("poErrChanged","The order is no longer editable or has changed. Refresh and open its latest version.","La commande n'est plus modifiable ou a changé. Actualisez et rouvrez-la.","El pedido ha cambiado o ya no es editable. Actualice y ábralo de nuevo.","Die Bestellung wurde geändert oder ist nicht mehr bearbeitbar. Neu laden.","订单已更改或不可编辑。请刷新并打开最新版本。");
      A("poErrStockCurrency","The inventory currency differs from this order's frozen stock currency. No stock was posted.","La devise du stock diffère de celle figée sur la commande. Aucun mouvement n'est ajouté.","La moneda del stock difiere de la fijada en el pedido. No se registra stock.","Die Lagerwährung weicht von der fixierten Bestellwährung ab. Keine Buchung.","库存币种与订单固定的库存币种不同，未进行入库。");
      A("poErrReason","Enter a cancellation reason. Previously received stock is retained.","Indiquez un motif d'annulation. Le stock déjà reçu est conservé.","Indique un motivo. El stock ya recibido se conserva.","Stornogrund eingeben. Bereits erhaltener Bestand bleibt erhalten.","请输入取消原因。已入库库存将保留。");
      // Each key keeps its own message in all five languages, so a caller can show it in any of
      // them without further formatting.
      A("poErrReceiptConflict","The receipt identifier conflicts with its saved request or stock journal. No duplicate receipt was posted.","L'identifiant de réception contredit la demande enregistrée ou le journal. Aucun doublon n'est ajouté.","La recepción no coincide con la solicitud o el diario. No se duplica el stock.","Wareneingang stimmt nicht mit Antrag oder Journal überein. Keine Doppelbuchung.","收货标识与已保存请求或库存流水冲突，未重复入库。");
      A("poErrState","Only an ordered or partly received purchase order can receive stock.","Seule une commande confirmée ou partiellement reçue peut être réceptionnée.","Solo un pedido confirmado o parcial puede recibir stock.","Nur bestellte oder teilweise erhaltene Bestellungen können gebucht werden.","只有已确认或部分收货的订单可以入库。");
      A("poErrJournal","The stock journal contains an invalid or incomplete row. Restore or repair it before receiving this order.","Le journal de stock contient une ligne invalide ou incomplète. Restaurez-le avant la réception.","El diario de stock contiene una fila inválida o incompleta. Repárelo antes de recibir.","Das Lagerjournal enthält eine ungültige oder unvollständige Zeile. Vor dem Eingang reparieren.","库存流水含无效或不完整记录，请修复或恢复后再收货。");
    }
  }
  /// <summary>
  /// One warehouse entry in the receipt dialog's combo box. ToString returns Name, so the list
  /// shows the name, and WarehouseId reads Id back from the selected entry.
  /// </summary>
  internal sealed class PurchaseWarehouseChoice { public string Id; public string Name; public override string ToString(){return Name;} }
  /// <summary>
  /// Modal receipt entry for one purchase order. The form only gathers and checks input; it posts
  /// nothing itself, and the caller acts on the public values after an OK result.
  /// </summary>
  internal sealed class PurchaseReceiveForm : Form
  {
    /// <summary>
    /// Generated once when the form is created and never reassigned. It stays the same for the
    /// whole life of this dialog instance, however often the user presses post.
    /// </summary>
    public readonly string OperationId = PurchaseStore.NewReceiptId();
    /// <summary>
    /// The order being received. The form reads its Id, WarehouseId, WarehouseName and Lines but
    /// never changes them.
    /// </summary>
    readonly PurchaseOrder order;
    readonly DataGridView lines = new DataGridView();
    readonly DateTimePicker date = new DateTimePicker();
    readonly TextBox reference = new TextBox();
    readonly ComboBox warehouse = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Empty until a post succeeds. The handler then replaces it with the validated lines in one
    /// assignment, so a failed post leaves the previous value untouched.
    /// </summary>
    public List<PurchaseReceiveLine> Quantities = new List<PurchaseReceiveLine>();
    /// <summary>
    /// Formats the picker value with a four-digit year, two-digit month and two-digit day,
    /// separated by hyphens, matching the picker's own display format.
    /// </summary>
    public string ReceiptDate { get { return date.Value.ToString("yyyy-MM-dd"); } }
    /// <summary>
    /// Trimmed on every read. The text box caps input at 500 characters before trimming.
    /// </summary>
    public string Reference { get { return reference.Text.Trim(); } }
    /// <summary>
    /// Returns the selected entry's Id. With no selection it falls back to the order's own
    /// warehouse, which happens only when the list is empty, and then post is disabled.
    /// </summary>
    public string WarehouseId { get { return warehouse.SelectedItem is PurchaseWarehouseChoice ? ((PurchaseWarehouseChoice)warehouse.SelectedItem).Id : order.WarehouseId; } }
    /// <summary>
    /// Passing no inventory builds the warehouse list from the order alone, giving exactly one
    /// choice.
    /// </summary>
    internal PurchaseReceiveForm(PurchaseOrder purchase, Font font) : this(purchase, font, null) { }
    /// <summary>
    /// Builds the whole layout here. Warehouse selection is settled before the post button is
    /// created, because post is enabled only when the list has entries.
    /// </summary>
    internal PurchaseReceiveForm(PurchaseOrder purchase, Font font, ImsStore inventory)
    {
      order = purchase;
      // The title is the translated receive caption, a middle dot, and the order Id.
      Text = PurchaseText.T("poReceive") + " · " + order.Id;
      // The minimum size keeps the grid and footer usable when the form is shrunk.
      Font = font; Width = 800; Height = 490; MinimumSize = new Size(650, 360);
      StartPosition = FormStartPosition.CenterParent; MinimizeBox = false;
      // Three label and field rows: date, reference and warehouse. The first column sizes to its
      // labels and the second takes the remaining width.
      var meta = new TableLayoutPanel { Dock=DockStyle.Top, Height=96, Padding=new Padding(8), RowCount=3, ColumnCount=2 };
      meta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      meta.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      // Custom format so the picker shows the same year-month-day shape that ReceiptDate returns.
      // No minimum or maximum date is set here.
      date.Format = DateTimePickerFormat.Custom; date.CustomFormat = "yyyy-MM-dd"; date.Width = 120; date.Anchor=AnchorStyles.Left;
      reference.Dock=DockStyle.Fill; reference.MaxLength=500;
      meta.Controls.Add(new Label { Text=PurchaseText.T("poReceiptDate"), AutoSize=true, Anchor=AnchorStyles.Left },0,0); meta.Controls.Add(date,1,0);
      meta.Controls.Add(new Label { Text=PurchaseText.T("poReceiptRef"), AutoSize=true, Anchor=AnchorStyles.Left },0,1); meta.Controls.Add(reference,1,1);
      warehouse.Dock=DockStyle.Fill;
      // With an inventory store, only active warehouses that the store reports as writable are
      // offered, each named through inventory.WarehouseName.
      if(inventory!=null)
      {
        // The order's own warehouse appears only if it passes both filters. Otherwise the fallback
        // below picks a different one.
        foreach(WarehouseSite site in inventory.Warehouses().Where(x=>x.Active && inventory.WarehouseCanWrite(x.Id)))
          warehouse.Items.Add(new PurchaseWarehouseChoice { Id=site.Id, Name=inventory.WarehouseName(site.Id) });
      }else warehouse.Items.Add(new PurchaseWarehouseChoice { Id=order.WarehouseId, Name=order.WarehouseName==""?order.WarehouseId:order.WarehouseName });
      // Preselects the order's warehouse. There is no break, so if two entries share that Id the
      // last one is selected.
      for(int i=0;i<warehouse.Items.Count;i++) if(((PurchaseWarehouseChoice)warehouse.Items[i]).Id==order.WarehouseId) warehouse.SelectedIndex=i;
      // When the order's warehouse was filtered out, the first writable warehouse is chosen. For
      // example, if the order's warehouse is inactive, the receipt defaults to the first listed
      // site unless the user changes it.
      if(warehouse.SelectedIndex<0 && warehouse.Items.Count>0) warehouse.SelectedIndex=0;
      meta.Controls.Add(new Label { Text=PurchaseText.T("poWarehouse"), AutoSize=true, Anchor=AnchorStyles.Left },0,2); meta.Controls.Add(warehouse,1,2);
      // Users cannot add or delete rows, so the row set is always the order's outstanding lines,
      // and every row's Tag is a PurchaseLine.
      lines.Dock=DockStyle.Fill; lines.AllowUserToAddRows=false; lines.AllowUserToDeleteRows=false; lines.RowHeadersVisible=false; lines.BackgroundColor=Color.White; lines.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
      // Four columns in the fixed order item, description, outstanding, receive now. Only the last
      // is editable, and the handlers read it as Cells[3]. Description has weight 180 against 90,
      // so it gets about twice the width.
      foreach(string column in new[]{"poItem","poDescription","poOutstanding","poReceiveNow"}) lines.Columns.Add(new DataGridViewTextBoxColumn { HeaderText=PurchaseText.T(column), ReadOnly=(column!="poReceiveNow"), FillWeight=column=="poDescription"?180:90, SortMode=DataGridViewColumnSortMode.NotSortable });
      // Lines with nothing outstanding are left out. The Tag links each row to its PurchaseLine.
      // Outstanding shows at most four decimals, so 12.5 displays as "12.5" and 3 as "3", and
      // receive now starts at "0".
      foreach(PurchaseLine line in order.Lines.Where(x=>x.Outstanding>0)){int r=lines.Rows.Add(line.Number,line.Description,line.Outstanding.ToString("0.####"),"0");lines.Rows[r].Tag=line;}
      // Right-to-left flow puts the first added control at the right edge.
      var footer=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=40,Padding=new Padding(8,5,8,5),FlowDirection=FlowDirection.RightToLeft};
      // DialogResult.Cancel closes the modal without touching Quantities.
      var cancel=new Button{Text=PurchaseText.T("poClose"),Width=85,Height=25,DialogResult=DialogResult.Cancel};
      // Disabled when no warehouse could be offered, so a receipt cannot be confirmed without a
      // destination.
      var post=new Button{Text=PurchaseText.T("poPost"),AutoSize=true,Height=25,Enabled=warehouse.Items.Count>0};
      // Fills in every outstanding quantity in one click. The user can still edit the values
      // before posting.
      var all=new Button{Text=PurchaseText.T("poAll"),AutoSize=true,Height=25};
      // Writes each line's outstanding quantity into the receive now cell as text, in the same
      // four-decimal format the grid uses for display.
      all.Click+= delegate { foreach(DataGridViewRow row in lines.Rows) row.Cells[3].Value=((PurchaseLine)row.Tag).Outstanding.ToString("0.####"); };
      // EndEdit commits a cell still being edited so its typed value is read. Each cell is parsed
      // with ImsStore.ParseNumber. With 5 outstanding, entering 2 adds a line for 2, entering 6
      // stops with poErrOver, and 0 is skipped. If every row is zero, poErrLines is raised. Any
      // exception, including one from parsing, appears in a message box and the dialog stays open.
      // Only a full pass sets Quantities and DialogResult.OK, which closes the form.
      post.Click+= delegate { try { lines.EndEdit(); var receipt=new List<PurchaseReceiveLine>(); foreach(DataGridViewRow row in lines.Rows){var line=(PurchaseLine)row.Tag;decimal q=ImsStore.ParseNumber(Convert.ToString(row.Cells[3].Value));if(q<0 || q>line.Outstanding)throw new InvalidOperationException(PurchaseText.T("poErrOver"));if(q>0)receipt.Add(new PurchaseReceiveLine{OrderLineId=line.Id,Quantity=q});} if(receipt.Count==0)throw new InvalidOperationException(PurchaseText.T("poErrLines")); Quantities=receipt; DialogResult=DialogResult.OK; } catch(Exception ex){Quiet.Box(ex.Message,"Harbor Ledger Tools",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);} };
      // Added in this order so that, flowing right to left, the close button sits rightmost, then
      // post, then all.
      footer.Controls.AddRange(new Control[]{cancel,post,all});
      // The grid is added first so it fills the space the top and bottom panels leave. Setting
      // CancelButton lets Escape trigger the close button.
      Controls.Add(lines); Controls.Add(meta); Controls.Add(footer); CancelButton=cancel;
    }
  }
}
