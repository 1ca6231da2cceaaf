/*
 * Supplies the wording for customer editing, archiving and restoring customers and items, voiding
 * payments or opening balances, and the errors those workflows report. Each entry pairs a key with
 * an English, French, Spanish, German and Chinese text. T runs Add before handing the key to L.T,
 * so callers can look up these keys without calling Add themselves. Add is guarded by a static
 * flag, so after its first call every later call returns at once and the entries go to L.A only
 * that one time.
 */
using System;

namespace ValroLor
{
    /// <summary>Side-loaded language pack for the archive, revision and void workflows.</summary>
    internal static class BusinessRecordLifecycleText
    {
        /// <summary>
        /// False until Add first runs; once set it is never cleared, so the entries cannot be
        /// passed to L.A a second time in the same process.
        /// </summary>
        private static bool added;

        /// <summary>
        /// Calls Add before every lookup so that a key from this pack can be requested first,
        /// without any setup step; the returned string is whatever L.T gives for the key.
        /// </summary>
        internal static string T(string key)
        {
            Add();
            return L.T(key);
        }

        internal static void Add()
        {
            // Repeat calls from T end here, so the entries below are added only once.
            if (added) return;
            // The flag is set before any entry is added, so a call that reaches Add while the
            // entries are still being added returns at once. If an L.A call throws, later calls
            // also skip the remaining entries.
            added = true;
            // Every call has the same shape: the key, then the English, French, Spanish, German
            // and Chinese text in that order. A new key needs all five so the argument positions
            // stay aligned.
            L.A("lifeEdit", "Edit customer...", "Modifier le client...", "Editar cliente...", "Kunde bearbeiten...", "编辑客户...");
            L.A("lifeEditTitle", "Edit customer", "Modifier le client", "Editar cliente", "Kunde bearbeiten", "编辑客户");
            // Names three possible reasons together (profile, plan, read-only data folder), so one
            // message serves whichever of them blocked the edit.
            L.A("lifeEditDenied", "Customer editing is unavailable for the current profile, plan or read-only data folder.",
                "La modification des clients est indisponible pour ce profil, cette offre ou ce dossier en lecture seule.",
                "La edición de clientes no está disponible para este perfil, plan o carpeta de solo lectura.",
                "Kundenbearbeitung ist für dieses Profil, diesen Tarif oder den schreibgeschützten Datenordner nicht verfügbar.",
                "当前员工配置、套餐或只读数据文件夹不允许编辑客户。");
            // Warns in every language that blank fields clear stored values, while documents
            // already issued keep the details they were issued with.
            L.A("lifeEditHelp", "Changes replace this customer card. Empty fields are cleared. Issued documents keep their original details.",
                "Les modifications remplacent cette fiche. Les champs vides sont effacés. Les documents émis conservent leurs informations d'origine.",
                "Los cambios sustituyen esta ficha. Los campos vacíos se borran. Los documentos emitidos conservan sus datos originales.",
                "Änderungen ersetzen die Kundenkarte. Leere Felder werden gelöscht. Ausgestellte Dokumente behalten ihre ursprünglichen Angaben.",
                "修改将替换此客户档案，空白字段将被清除。已开具的单据保留原始信息。");
            L.A("lifeArchive", "Archive", "Archiver", "Archivar", "Archivieren", "归档");
            L.A("lifeRestore", "Restore", "Restaurer", "Restaurar", "Wiederherstellen", "恢复");
            L.A("lifeArchived", "Archived", "Archivé", "Archivado", "Archiviert", "已归档");
            L.A("lifeShowArchived", "Show archived", "Afficher les archives", "Mostrar archivados", "Archivierte anzeigen", "显示已归档");
            // Every wording contains a {0} placeholder, so the caller must format in one argument
            // before showing it.
            L.A("lifeArchiveCustomerAsk", "Archive {0}? Existing documents, payments and debt stay available. Restore this customer before new transactions.",
                "Archiver {0} ? Les documents, paiements et dettes restent accessibles. Restaurez le client avant une nouvelle transaction.",
                "¿Archivar {0}? Los documentos, pagos y deudas siguen disponibles. Restaure el cliente antes de nuevas operaciones.",
                "{0} archivieren? Dokumente, Zahlungen und Forderungen bleiben verfügbar. Vor neuen Vorgängen den Kunden wiederherstellen.",
                "归档 {0}？现有单据、付款和欠款仍可查看。新交易前请先恢复客户。");
            // Like the customer prompt, this needs one value formatted into {0}, and it promises
            // only that stock history stays available.
            L.A("lifeArchiveItemAsk", "Archive {0}? Stock history stays available. Restore this item before new transactions.",
                "Archiver {0} ? L'historique du stock reste accessible. Restaurez l'article avant une nouvelle transaction.",
                "¿Archivar {0}? Se conserva el historial. Restaure el artículo antes de nuevas operaciones.",
                "{0} archivieren? Der Bestandsverlauf bleibt verfügbar. Vor neuen Vorgängen den Artikel wiederherstellen.",
                "归档 {0}？库存历史仍可查看。新交易前请先恢复该物料。");
            // One menu entry covers both payments and opening balances.
            L.A("lifeVoid", "Void selected payment / opening balance...", "Annuler le paiement / solde sélectionné...", "Anular pago / saldo seleccionado...", "Gewählte Zahlung / Eröffnung stornieren...", "作废所选付款或期初余额...");
            L.A("lifeCustomerArchived", "This customer is archived or unavailable. Restore the customer card before a new transaction. Existing debts can still be settled.",
                "Ce client est archivé ou indisponible. Restaurez sa fiche avant une nouvelle transaction. Les dettes existantes peuvent être réglées.",
                "Este cliente está archivado o no disponible. Restáurelo antes de una nueva operación. Las deudas existentes pueden cobrarse.",
                "Dieser Kunde ist archiviert oder nicht verfügbar. Vor einem neuen Vorgang wiederherstellen. Bestehende Forderungen können beglichen werden.",
                "此客户已归档或不可用。新交易前请先恢复客户档案。现有欠款仍可结算。");
            L.A("lifeItemArchived", "This item is archived or unavailable. Restore it before a new transaction.",
                "Cet article est archivé ou indisponible. Restaurez-le avant une nouvelle transaction.",
                "Este artículo está archivado o no disponible. Restáurelo antes de una nueva operación.",
                "Dieser Artikel ist archiviert oder nicht verfügbar. Vor einem neuen Vorgang wiederherstellen.",
                "此物料已归档或不可用。新交易前请先恢复。");
            // States the archiving rule as zero stock in every warehouse and points to an audited
            // adjustment. The text only states the rule; nothing here enforces it.
            L.A("lifeStockNotZero", "Only items with zero stock in every warehouse can be archived. Use an audited stock adjustment to correct stock.",
                "Seuls les articles sans stock dans chaque entrepôt peuvent être archivés. Corrigez le stock par un ajustement journalisé.",
                "Solo se pueden archivar artículos sin existencias en todos los almacenes. Corrija el stock mediante un ajuste registrado.",
                "Nur Artikel ohne Bestand in allen Lagern können archiviert werden. Bestände mit einer protokollierten Korrektur berichtigen.",
                "仅所有仓库库存均为零的物料可以归档。请使用留有记录的库存调整更正库存。");
            // Covers clashes with another customer's current name and with its earlier names.
            L.A("lifeDuplicateCustomer", "That name belongs to another customer or its historical name. Choose a distinct customer name.",
                "Ce nom appartient à un autre client ou à son historique. Choisissez un nom distinct.",
                "Ese nombre pertenece a otro cliente o a su historial. Elija un nombre diferente.",
                "Dieser Name gehört zu einem anderen Kunden oder dessen Verlauf. Einen eindeutigen Namen wählen.",
                "该名称属于其他客户或其历史名称。请选择不同的客户名称。");
            L.A("lifeMissingCustomer", "The customer card is missing. Restore the original card before changing this record.",
                "La fiche client est absente. Restaurez la fiche d'origine avant de modifier cet enregistrement.",
                "Falta la ficha del cliente. Restaure la ficha original antes de modificar el registro.",
                "Die Kundenkarte fehlt. Vor der Änderung die ursprüngliche Karte wiederherstellen.",
                "客户档案缺失。修改前请先恢复原始客户档案。");
            // The 500-character limit is written into all five wordings, so a change to the limit
            // means editing each of them.
            L.A("lifeBadName", "Enter a customer name without control characters (up to 500 characters).",
                "Saisissez un nom client sans caractères de contrôle (500 caractères maximum).",
                "Introduzca un nombre sin caracteres de control (máximo 500 caracteres).",
                "Kundennamen ohne Steuerzeichen eingeben (höchstens 500 Zeichen).",
                "请输入不含控制字符的客户名称（最多 500 字符）。");
            // Asks the user to keep the files and restore a verified backup before editing, in all
            // five languages.
            L.A("lifeBadMetadata", "The record archive / customer-name history file is invalid. Preserve the files and restore a verified backup before editing.",
                "Le fichier d'archives / historique des noms clients est invalide. Conservez les fichiers et restaurez une sauvegarde vérifiée avant modification.",
                "El archivo de registros / historial de nombres no es válido. Conserve los archivos y restaure una copia verificada antes de editar.",
                "Die Archivdatei / Kundennamenhistorie ist ungültig. Dateien aufbewahren und vor Änderungen eine geprüfte Sicherung wiederherstellen.",
                "归档或客户历史名称文件无效。请保留文件，并在编辑前恢复已验证的备份。");
        }
    }
}
