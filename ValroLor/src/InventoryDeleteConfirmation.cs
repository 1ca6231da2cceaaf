/*
 * Holds a confirmation dialog for permanently deleting an inventory item, along with a lazily
 * registered set of localized deletion messages. Each message key has English, French, Spanish,
 * German and Chinese text. The dialog asks the supplied delegate whether deletion is still allowed
 * at four points: when it is shown, on each access change event, on a half-second timer, and again
 * when confirm is clicked. It cancels and closes itself as soon as the delegate returns false or
 * throws. A DialogResult of OK is set only by a confirm click that passes this check.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace ValroLor {
internal static class InventoryDeletionText{
static bool added;
/// <summary>
/// Every lookup registers the strings first, so keys resolve no matter which caller comes first.
/// </summary>
internal static string T(string key){Add();return L.T(key);}
internal static void Add(){
// The flag is set before the strings are added, so registration happens only once per process.
if(added)return;added=true;
L.A("deleteItem","Delete item...","Supprimer l'article...","Eliminar artículo...","Artikel löschen...","删除物料...");
L.A("deleteTitle","Delete inventory item","Supprimer l'article du stock","Eliminar artículo de inventario","Lagerartikel löschen","删除库存物料");
L.A("deleteConfirm","Delete permanently","Supprimer définitivement","Eliminar permanentemente","Endgültig löschen","永久删除");
L.A("deleteCancel","Cancel","Annuler","Cancelar","Abbrechen","取消");
// {0} is filled with the item text through L.F in the dialog constructor.
L.A("deleteAsk","Permanently delete {0}?\r\n\r\nThis removes its inventory card and cannot be undone here. Only unused items with zero stock can be deleted. Printed stock labels for this item will stop working.","Supprimer définitivement {0} ?\r\n\r\nSa fiche sera supprimée, sans annulation possible ici. Seuls les articles inutilisés et sans stock peuvent être supprimés. Les étiquettes de stock imprimées ne fonctionneront plus.","¿Eliminar permanentemente {0}?\r\n\r\nSe eliminará su ficha y no se puede deshacer aquí. Solo se pueden eliminar artículos sin uso ni existencias. Sus etiquetas de inventario impresas dejarán de funcionar.","{0} endgültig löschen?\r\n\r\nDie Lagerkarte wird entfernt. Dies kann hier nicht rückgängig gemacht werden. Nur ungenutzte Artikel ohne Bestand sind löschbar. Gedruckte Lageretiketten funktionieren danach nicht mehr.","永久删除 {0}？\r\n\r\n这会移除库存档案，且无法在此撤销。仅未使用且库存为零的物料可以删除。此物料已打印的库存标签将失效。");
L.A("deleteHistory","This item has retained stock, document, order, counting or packing records. It cannot be deleted. Use Archive to hide a zero-stock item while keeping its history.","Cet article possède des mouvements, documents, commandes, comptages ou données d'emballage conservés. Il ne peut pas être supprimé. Utilisez Archiver pour masquer un article sans stock en conservant son historique.","Este artículo tiene registros de existencias, documentos, pedidos, recuentos o embalaje. No puede eliminarse. Use Archivar para ocultarlo sin existencias conservando su historial.","Dieser Artikel besitzt Bestands-, Dokument-, Auftrags-, Zähl- oder Verpackungsdaten und kann nicht gelöscht werden. Mit Archivieren kann ein Artikel ohne Bestand samt Verlauf ausgeblendet werden.","此物料有关联的库存、单据、订单、盘点或包装记录，无法删除。可使用归档隐藏零库存物料并保留历史。");
L.A("deleteStock","This item still has stock. Correct stock through the normal audited workflow before considering Archive. Items with stock history cannot be deleted.","Cet article a encore du stock. Corrigez-le par la procédure journalisée avant d'envisager l'archivage. Les articles ayant un historique ne peuvent pas être supprimés.","Este artículo aún tiene existencias. Corríjalas mediante el proceso registrado antes de archivarlo. Los artículos con historial no se pueden eliminar.","Dieser Artikel hat noch Bestand. Vor dem Archivieren den Bestand regulär protokolliert berichtigen. Artikel mit Bestandsverlauf können nicht gelöscht werden.","此物料仍有库存。请通过正常留痕流程更正库存后再考虑归档。有库存历史的物料无法删除。");
L.A("deleteUncertain","Related inventory records could not be verified. Deletion was cancelled; preserve the files and review the affected data first.","Les données liées n'ont pas pu être vérifiées. Suppression annulée ; conservez les fichiers et vérifiez les données concernées.","No se pudieron verificar los registros relacionados. Se canceló la eliminación; conserve los archivos y revise los datos.","Verknüpfte Lagerdaten konnten nicht geprüft werden. Löschen wurde abgebrochen. Dateien aufbewahren und betroffene Daten prüfen.","无法核实关联库存记录。已取消删除；请保留文件并先检查相关数据。");
L.A("deleteChanged","The item or inventory changed. Select exactly one item and reopen Edit before deleting.","L'article ou le stock a changé. Sélectionnez un seul article et rouvrez Modifier avant de supprimer.","El artículo o inventario ha cambiado. Seleccione un único artículo y vuelva a abrir Editar antes de eliminar.","Artikel oder Bestand wurde geändert. Genau einen Artikel auswählen und Bearbeiten vor dem Löschen erneut öffnen.","物料或库存已变化。请选择一个物料并重新打开编辑后再删除。");
}}
internal sealed class InventoryDeleteConfirmation:Form{
readonly Func<bool> allowed;readonly EventHandler accessChanged;readonly Timer accessTimer;readonly Label itemDescription;
/// <summary>
/// canDelete is stored and called again on each check, not just evaluated once here.
/// </summary>
internal InventoryDeleteConfirmation(string item,Font font,Func<bool> canDelete){allowed=canDelete;
Name="inventoryDeleteConfirmation";Text=InventoryDeletionText.T("deleteTitle");Font=font;ClientSize=new Size(500,240);FormBorderStyle=FormBorderStyle.FixedDialog;StartPosition=FormStartPosition.CenterParent;MaximizeBox=MinimizeBox=ShowInTaskbar=false;
// This uses L.F directly, which relies on the earlier T call for the title having already
// registered the strings.
itemDescription=new Label{Name="inventoryDeleteDescription",Left=18,Top=18,Width=464,Height=156,Text=L.F("deleteAsk",item),AutoEllipsis=false};Controls.Add(itemDescription);
Button cancel=new Button{Name="inventoryDeleteCancel",Text=InventoryDeletionText.T("deleteCancel"),Left=342,Top=192,Width=140,Height=30,DialogResult=DialogResult.Cancel};
Button confirm=new Button{Name="inventoryDeleteConfirm",Text=InventoryDeletionText.T("deleteConfirm"),Left=162,Top=192,Width=174,Height=30};
// Cancel is both the Enter and the Esc button, so a keyboard press never confirms. Deletion needs
// an explicit click on confirm.
Controls.AddRange(new Control[]{confirm,cancel});CancelButton=AcceptButton=cancel;
// Access is checked again at the moment of confirming, so an earlier successful check is not
// enough.
confirm.Click+=delegate{if(CheckAccess()){DialogResult=DialogResult.OK;Close();}};
// Events raised from other threads are marshalled to the UI thread. If the handle is missing or
// being destroyed, BeginInvoke throws InvalidOperationException, and that event is skipped.
accessChanged=delegate{if(IsDisposed||Disposing)return;Action check=delegate{CheckAccess();};if(InvokeRequired)try{BeginInvoke(check);}catch(InvalidOperationException){}else check();};
// This WinForms timer runs its Tick on the UI thread, so CheckAccess can close the form from there
// directly.
accessTimer=new Timer{Interval=500};accessTimer.Tick+=delegate{CheckAccess();};
EmployeeAccess.Changed+=accessChanged;PlanAccess.Changed+=accessChanged;
// Polling starts only if the first check passes. Otherwise that check has already closed the
// dialog.
Shown+=delegate{cancel.Focus();if(CheckAccess())accessTimer.Start();};
}
/// <summary>
/// An exception from the delegate counts as a denial. The description is cleared so the item text
/// no longer shows, the timer is stopped, and the dialog closes with Cancel.
/// </summary>
bool CheckAccess(){bool authorized;try{authorized=allowed();}catch{authorized=false;}if(authorized)return true;itemDescription.Text="";accessTimer.Stop();DialogResult=DialogResult.Cancel;Close();return false;}
/// <summary>
/// The static event subscriptions are removed and the timer is stopped, so neither keeps calling
/// into a disposed form.
/// </summary>
protected override void Dispose(bool disposing){if(disposing){EmployeeAccess.Changed-=accessChanged;PlanAccess.Changed-=accessChanged;accessTimer.Stop();accessTimer.Dispose();}base.Dispose(disposing);}
}}
