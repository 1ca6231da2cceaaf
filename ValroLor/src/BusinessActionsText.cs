/*
 * Returns localized labels for the business action menus by key. Each case passes five
 * translations in one fixed order (English, French, Spanish, German, Chinese) to
 * AdditionalUiLanguages.Select, which picks one using L.Cur.
 */
using System.Data;
using System.Data.Common;
using System.Windows.Forms;

namespace ValroLor
{
	// Labels for the business action menus in the supported UI languages.
	public static class BusinessActionsText
	{
		/// <summary>
		/// Every case rebuilds its array on each call; keys match case-sensitively, as the switch
		/// compares exact strings.
		/// </summary>
		public static string T(string key)
		{
			switch (key)
			{
				case "restoreSupplier": return AdditionalUiLanguages.Select(new[] { "Restore removed supplier…", "Restaurer un fournisseur…", "Restaurar proveedor…", "Lieferanten wiederherstellen…", "恢复已移除供应商…" }, L.Cur);
				case "noRemovedSuppliers": return AdditionalUiLanguages.Select(new[] { "No removed suppliers.", "Aucun fournisseur retiré.", "No hay proveedores retirados.", "Keine entfernten Lieferanten.", "没有已移除的供应商。" }, L.Cur);
				case "restoreDocuments": return AdditionalUiLanguages.Select(new[] { "Restore removed…", "Restaurer les documents…", "Restaurar documentos…", "Entfernte wiederherstellen…", "恢复移除的文件…" }, L.Cur);
				case "restored": return AdditionalUiLanguages.Select(new[] { "Document restored.", "Document restauré.", "Documento restaurado.", "Dokument wiederhergestellt.", "文件已恢复。" }, L.Cur);
				case "noRemoved": return AdditionalUiLanguages.Select(new[] { "No removed documents.", "Aucun document retiré.", "No hay documentos retirados.", "Keine entfernten Dokumente.", "没有已移除的文件。" }, L.Cur);
				case "resumeTracking": return AdditionalUiLanguages.Select(new[] { "Resume following", "Reprendre le suivi", "Reanudar seguimiento", "Verfolgung fortsetzen", "恢复跟踪" }, L.Cur);
				case "editLine": return AdditionalUiLanguages.Select(new[] { "Edit line…", "Modifier la ligne…", "Editar línea…", "Position bearbeiten…", "编辑行…" }, L.Cur);
				case "removeLine": return AdditionalUiLanguages.Select(new[] { "Remove selected line", "Retirer la ligne choisie", "Quitar línea seleccionada", "Gewählte Position entfernen", "移除所选行" }, L.Cur);
				case "removeSupplierAsk": return AdditionalUiLanguages.Select(new[] { "Remove this saved supplier? The saved notes and source snapshot will be removed from this shortlist.", "Retirer ce fournisseur enregistré ? Les notes et la fiche source seront retirées de cette liste.", "¿Quitar este proveedor guardado? Se quitarán las notas y la ficha de esta lista.", "Diesen gespeicherten Lieferanten entfernen? Notizen und Quellenbeleg werden aus dieser Liste entfernt.", "移除此供应商？保存的备注和来源快照将从清单移除。" }, L.Cur);
				// An unknown key comes back unchanged, so a missing label shows its key rather
				// than throwing.
				default: return key;
			}
		}
	}
}
