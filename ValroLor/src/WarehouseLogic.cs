/*
 * Defines the data shapes for warehouse sites and stock transfers, and the localized texts used by
 * warehouse screens and their error messages. A new WarehouseSite starts as an active site with Id
 * "main", and WarehouseTransfer carries one item movement with its quantity and cost as decimals.
 * WarehouseText hands its entries to L.A in a static constructor, which the runtime runs before
 * the first call to T or F, so lookups need no explicit setup. Unlike VolvoText, the keys here are
 * short codes such as whTitle with no prefix, and T returns L.T's result with no fallback.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;

namespace ValroLor
{
    // A warehouse is a stock scope only. Item location remains a shelf/bin
    // label, and transfers deliberately never alter average purchase cost.
    public sealed class WarehouseSite
    {
        /// <summary>
        /// Every new instance starts with Id "main" and Active true. Other sites get their own
        /// values only when a caller assigns them after construction.
        /// </summary>
        public string Id = "main";
        /// <summary>
        /// The default name is a fixed English literal, not a lookup of the whMain entry, so it
        /// stays English in every language unless replaced.
        /// </summary>
        public string Name = "Main warehouse";
        public string Created = "";
        public bool Active = true;
    }

    /// <summary>
    /// One stock movement record. None of its internal fields has an initializer, so the strings
    /// start null and the numbers start at zero until callers in the same assembly set them.
    /// </summary>
    sealed class WarehouseTransfer
    {
        internal string Id,From,To,Note,Time,Actor;
        internal int ItemId;
        /// <summary>
        /// decimal keeps quantities and costs exact in base ten, so values such as 0.1 add up
        /// without binary rounding drift.
        /// </summary>
        internal decimal Quantity,Cost;
    }

    public static class WarehouseText
    {
        /// <summary>
        /// A static constructor runs once, before the first use of any static member, so the first
        /// T or F call registers every entry below before anything is looked up.
        /// </summary>
        static WarehouseText() {
            // Binding L.A to a six-string delegate once keeps each line short. Argument order is
            // key, then English, French, Spanish, German and Chinese, and each new entry must
            // follow it.
            Action<string,string,string,string,string,string> A=L.A;
            A("whTitle","Warehouses","Dépôts","Almacenes","Lager","仓库");
            A("whMain","Main warehouse","Dépôt principal","Almacén principal","Hauptlager","主仓库");
            A("whAll","All warehouses","Tous les dépôts","Todos los almacenes","Alle Lager","所有仓库");
            A("whSite","Warehouse","Dépôt","Almacén","Lager","仓库");
            A("whManage","Warehouses / transfer","Dépôts / transfert","Almacenes / traslado","Lager / Umlagern","仓库／调拨");
            A("whName","Name","Nom","Nombre","Name","名称");
            A("whCreate","Add warehouse","Ajouter un dépôt","Añadir almacén","Lager hinzufügen","添加仓库");
            A("whRename","Rename","Renommer","Renombrar","Umbenennen","重命名");
            A("whArchive","Archive empty site","Archiver le dépôt vide","Archivar almacén vacío","Leeres Lager archivieren","归档空仓库");
            A("whRestore","Reactivate","Réactiver","Reactivar","Reaktivieren","重新启用");
            A("whActive","Active","Actif","Activo","Aktiv","启用");
            A("whArchived","Archived","Archivé","Archivado","Archiviert","已归档");
            A("whReadOnly","Read-only on current plan","Consultation selon l'offre","Solo lectura en el plan actual","Im aktuellen Tarif nur lesbar","当前套餐仅可查看");
            A("whStatus","Status","Statut","Estado","Status","状态");
            A("whQuantity","Quantity","Quantité","Cantidad","Menge","数量");
            // One-placeholder template, filled through F. The argument is inserted with
            // current-culture formatting and no format specifier.
            A("whAvailable","Available in source warehouse: {0}","Disponible dans le dépôt source : {0}","Disponible en el almacén de origen: {0}","Im Quelllager verfügbar: {0}","来源仓库可用库存：{0}");
            A("whItem","Stock item","Article en stock","Artículo","Lagerartikel","库存商品");
            A("whFrom","From","Depuis","Desde","Von","来源");
            A("whTo","To","Vers","Hasta","Nach","目标");
            A("whNote","Reference / note","Référence / note","Referencia / nota","Referenz / Notiz","参考／备注");
            A("whTransfer","Transfer stock","Transférer le stock","Trasladar existencias","Bestand umlagern","调拨库存");
            A("whMoveOut","Transfer out","Transfert sortant","Traslado saliente","Umlagerung aus","调出");
            A("whMoveIn","Transfer in","Transfert entrant","Traslado entrante","Umlagerung ein","调入");
            A("whTransferred","Transfer saved. Both warehouse balances were updated together.","Transfert enregistré. Les deux soldes ont été mis à jour ensemble.","Traslado guardado. Se actualizaron ambos saldos juntos.","Umlagerung gespeichert. Beide Bestände wurden gemeinsam aktualisiert.","调拨已保存，两个仓库的库存已同时更新。");
            A("whIntro","Stock is tracked per warehouse. Item location remains a shelf/bin label. Transfers do not change the average purchase price.","Le stock est suivi par dépôt. L'emplacement reste une référence de rayon. Les transferts ne changent pas le prix d'achat moyen.","El stock se controla por almacén. La ubicación sigue siendo estante/casillero. Los traslados no cambian el precio de compra medio.","Bestände werden je Lager geführt. Artikelplatz bleibt Regal/Fach. Umlagerungen ändern den Ø Einkaufspreis nicht.","按仓库跟踪库存。商品位置仍表示货架／货位。调拨不改变平均进价。");
            // Filled through F with a single argument. Unlike the Volvo counts, {0} carries no N0
            // specifier, so numbers are shown without group separators.
            A("whLimit","Active warehouse limit: {0}. Saved history is always retained.","Limite de dépôts actifs : {0}. L'historique est toujours conservé.","Límite de almacenes activos: {0}. Se conserva el historial.","Limit aktiver Lager: {0}. Historie bleibt erhalten.","启用仓库上限：{0}。始终保留历史记录。");
            A("whUnlimited","Unlimited","Illimité","Sin límite","Unbegrenzt","不限");
            // Error texts from here on share the whErr prefix. They are looked up by exact key
            // like any other entry, so the prefix is only a naming pattern.
            A("whErrId","Invalid warehouse identifier.","Identifiant de dépôt invalide.","Identificador de almacén inválido.","Ungültige Lagerkennung.","仓库标识无效。");
            A("whErrRegistry","Warehouse registry is invalid. Restore its backup before making changes.","Registre des dépôts invalide. Restaurez sa sauvegarde avant modification.","Registro de almacenes inválido. Restaure la copia antes de cambiarlo.","Lagerverzeichnis ungültig. Vor Änderungen Sicherung wiederherstellen.","仓库登记数据无效。请在修改前恢复备份。");
            A("whErrInactive","Choose an existing active warehouse for new stock operations.","Choisissez un dépôt actif existant pour les nouvelles opérations.","Elija un almacén activo para nuevas operaciones.","Für neue Buchungen ein vorhandenes aktives Lager wählen.","新库存操作请选择现有启用仓库。");
            A("whErrLimit","Your plan's warehouse limit has been reached. Saved sites remain readable; empty sites can be archived.","La limite de dépôts de votre offre est atteinte. Ils restent consultables ; archivez les dépôts vides.","Se alcanzó el límite del plan. Los almacenes guardados siguen visibles; archive los vacíos.","Lagerlimit des Tarifs erreicht. Bestehende Lager bleiben lesbar; leere Lager können archiviert werden.","已达到套餐仓库上限。仍可查看已保存仓库，并可归档空仓库。");
            A("whErrDuplicate","A warehouse already has that name.","Un dépôt porte déjà ce nom.","Ya existe un almacén con ese nombre.","Ein Lager mit diesem Namen existiert bereits.","已存在同名仓库。");
            // The 1–100 range is fixed wording in each language. Nothing in this text checks a
            // name's length.
            A("whErrName","Enter a warehouse name of 1–100 characters.","Saisissez un nom de dépôt de 1 à 100 caractères.","Introduzca un nombre de 1 a 100 caracteres.","Lagernamen mit 1–100 Zeichen eingeben.","请输入 1 至 100 个字符的仓库名称。");
            A("whErrMain","The main warehouse cannot be archived.","Le dépôt principal ne peut pas être archivé.","El almacén principal no se puede archivar.","Das Hauptlager kann nicht archiviert werden.","不能归档主仓库。");
            A("whErrNotEmpty","Transfer or count all remaining stock before archiving this warehouse.","Transférez ou comptez le stock restant avant d'archiver ce dépôt.","Traslade o ajuste el stock restante antes de archivar.","Vor dem Archivieren alle Restbestände umlagern oder zählen.","归档前请先调拨或盘点全部剩余库存。");
            A("whErrJournal","The stock journal is damaged. No transfer was written.","Le journal de stock est endommagé. Aucun transfert écrit.","El diario de stock está dañado. No se registró el traslado.","Das Bestandsjournal ist beschädigt. Keine Umlagerung geschrieben.","库存流水损坏，未写入调拨。");
            A("whErrTransfer","Choose an item, two different warehouses and a positive quantity.","Choisissez un article, deux dépôts différents et une quantité positive.","Elija artículo, dos almacenes distintos y cantidad positiva.","Artikel, zwei unterschiedliche Lager und positive Menge wählen.","请选择商品、两个不同仓库及正数数量。");
            A("whErrConflict","This transfer has incomplete or conflicting journal entries. No duplicate was added; review the saved record.","Ce transfert comporte des écritures incomplètes ou contradictoires. Aucun doublon ajouté ; vérifiez le dossier.","El traslado tiene asientos incompletos o contradictorios. No se añadió duplicado; revise el registro.","Umlagerung enthält unvollständige oder widersprüchliche Buchungen. Kein Duplikat ergänzt; Datensatz prüfen.","此调拨的流水不完整或冲突。未添加重复记录，请检查原记录。");
            A("whErrStock","The source warehouse has insufficient stock, even if other warehouses have stock.","Le dépôt source n'a pas assez de stock, même si d'autres en ont.","El almacén de origen no tiene suficiente stock, aunque otros sí.","Im Quelllager reicht der Bestand nicht aus, auch wenn andere Lager Bestand haben.","来源仓库库存不足，即使其他仓库仍有库存。");
        }
        /// <summary>
        /// Returns L.T's result for the key unchanged. The static constructor has already run by
        /// this point, so every key above is registered before the first lookup.
        /// </summary>
        public static string T(string key) { return L.T(key); }
        /// <summary>
        /// Looks the template up first, then formats it with the current culture stated explicitly.
        /// For example, F("whAvailable",5) fills {0} in whichever language's wording L.T returned.
        /// A placeholder index beyond the supplied arguments makes string.Format throw
        /// FormatException.
        /// </summary>
        public static string F(string key,params object[] args) { return string.Format(CultureInfo.CurrentCulture,T(key),args); }
    }
}
