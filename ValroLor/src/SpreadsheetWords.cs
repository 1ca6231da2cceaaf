/*
 * Holds the user-interface text for a spreadsheet import dialog, keyed by short lowercase names,
 * with one translation per supported language. Get picks the translation for the current language
 * through AdditionalUiLanguages.Select. Format fills {0}-style placeholders in that chosen text,
 * and All hands back every translation of a key. All three read the same static table, which is
 * built once when the class is first used, so the order in which callers touch these members does
 * not matter.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace ValroLor {

/// <summary>
/// Every lookup goes through Words with the default, case-sensitive string comparer. Keys must
/// therefore be passed exactly as written in the table: a misspelt or capitalised key such as
/// "Title" throws KeyNotFoundException from the indexer rather than falling back to any text.
/// Nothing in this class adds to or changes the table after it is built.
/// </summary>
internal static class SpreadsheetWords {
    /// <summary>
    /// Indexes Words first, so an unknown key fails before any language choice is made. It then
    /// passes the whole translation array, together with L.Cur, to AdditionalUiLanguages.Select,
    /// which returns the single string shown. The array order is the same for every key, which is
    /// what lets one selection rule serve the whole table.
    /// </summary>
    internal static string Get(string key) { return AdditionalUiLanguages.Select(Words[key], L.Cur); }
    /// <summary>
    /// Formats with CultureInfo.CurrentCulture, so decimal values passed in take the current
    /// regional separators rather than those of the chosen UI language. With English selected,
    /// Format("counts", 12, 3, 1) yields "Ready 12 · Skipped 3 · Rejected 1", keeping the
    /// template's wider spacing, and Format("updated", 7) yields "Import complete. Rows applied:
    /// 7.". Passing fewer values than a template's placeholders need makes string.Format throw
    /// FormatException. Keys without placeholders come back unchanged.
    /// </summary>
    internal static string Format(string key, params object[] values) { return string.Format(CultureInfo.CurrentCulture, Get(key), values); }
    /// <summary>
    /// Returns the stored array itself rather than a copy, with its five entries in the table's
    /// fixed language order. An unknown key throws KeyNotFoundException just as in Get.
    /// </summary>
    internal static string[] All(string key) { return Words[key]; }
    /// <summary>
    /// Each entry maps a key to exactly five translations in the order English, French, Spanish,
    /// German, Chinese. Keys fall into groups: dialog labels and modes (title, mode, stock,
    /// customers, prices), and column-mapping field names (number through nif). Further groups are
    /// per-row preview outcomes whose text starts with "Skip ·" or "Reject ·", the action labels
    /// addstock, addcust, receiveaction and update, and whole-import messages. Only counts and
    /// updated contain placeholders, so only they need Format. A new key must supply all five
    /// strings in the same order, since Get and All take the array as given.
    /// </summary>
    private static readonly Dictionary<string, string[]> Words = new Dictionary<string, string[]>() {
        { "headerrow", new string[] { "Skip · repeated header", "Ignorer · en-tête répété", "Omitir · encabezado repetido", "Überspringen · wiederholte Kopfzeile", "跳过 · 重复表头" } },
        { "title", new string[] { "Import spreadsheet", "Importer un tableau", "Importar hoja de cálculo", "Tabelle importieren", "导入表格" } },
        { "stock", new string[] { "Opening stock", "Stock initial", "Existencias iniciales", "Anfangsbestand", "期初库存" } },
        { "customers", new string[] { "New customers", "Nouveaux clients", "Clientes nuevos", "Neue Kunden", "新客户" } },
        { "prices", new string[] { "Selling prices only", "Prix de vente uniquement", "Solo precios de venta", "Nur Verkaufspreise", "仅更新售价" } },
        { "mode", new string[] { "Import as", "Importer comme", "Importar como", "Importmodus", "导入模式" } },
        { "header", new string[] { "First nonempty row contains column titles", "La première ligne non vide contient les en-têtes", "La primera fila no vacía contiene encabezados", "Erste nicht leere Zeile enthält Spaltentitel", "首个非空行包含列标题" } },
        { "receive", new string[] { "Receive quantities for existing items", "Réceptionner les quantités des articles existants", "Recibir cantidades de artículos existentes", "Mengen für vorhandene Artikel einbuchen", "为已有品项登记收货数量" } },
        { "remember", new string[] { "Remember these column assignments", "Mémoriser ces colonnes", "Recordar esta asignación de columnas", "Diese Zuordnung speichern", "记住列映射" } },
        { "unmapped", new string[] { "Leave unmapped", "Ne pas associer", "Sin asignar", "Nicht zuordnen", "不映射" } },
        { "number", new string[] { "Part number", "Référence", "Referencia", "Teilenummer", "件号" } },
        { "quantity", new string[] { "Quantity", "Quantité", "Cantidad", "Menge", "数量" } },
        { "cost", new string[] { "Unit cost", "Coût unitaire", "Coste unitario", "Stückkosten", "单位成本" } },
        { "price", new string[] { "Selling price", "Prix de vente", "Precio de venta", "Verkaufspreis", "售价" } },
        { "location", new string[] { "Bin / location", "Emplacement", "Ubicación", "Lagerplatz", "库位" } },
        { "name", new string[] { "Description", "Désignation", "Descripción", "Beschreibung", "品名" } },
        { "customer", new string[] { "Customer name", "Nom du client", "Nombre del cliente", "Kundenname", "客户名称" } },
        { "email", new string[] { "Email", "E-mail", "Correo electrónico", "E-Mail", "电子邮箱" } },
        { "phone", new string[] { "Phone", "Téléphone", "Teléfono", "Telefon", "电话" } },
        { "address", new string[] { "Address", "Adresse", "Dirección", "Adresse", "地址" } },
        { "nif", new string[] { "Tax number (NIF)", "Numéro fiscal (NIF)", "Número fiscal (NIF)", "Steuernummer (NIF)", "税号（NIF）" } },
        { "row", new string[] { "Row", "Ligne", "Fila", "Zeile", "行" } },
        { "result", new string[] { "Preview result", "Résultat prévu", "Resultado previsto", "Vorschau", "预览结果" } },
        { "filter", new string[] { "Show skipped and rejected rows only", "Afficher uniquement les lignes ignorées ou rejetées", "Mostrar solo filas omitidas o rechazadas", "Nur übersprungene und fehlerhafte Zeilen anzeigen", "仅显示跳过及拒绝的行" } },
        { "counts", new string[] { "Ready {0}   ·   Skipped {1}   ·   Rejected {2}", "Prêtes {0}   ·   Ignorées {1}   ·   Rejetées {2}", "Listas {0}   ·   Omitidas {1}   ·   Rechazadas {2}", "Bereit {0}   ·   Übersprungen {1}   ·   Abgelehnt {2}", "可导入 {0}   ·   跳过 {1}   ·   拒绝 {2}" } },
        { "apply", new string[] { "Import ready rows", "Importer les lignes prêtes", "Importar filas listas", "Bereite Zeilen importieren", "导入可用行" } },
        { "cancel", new string[] { "Cancel", "Annuler", "Cancelar", "Abbrechen", "取消" } },
        { "maprequired", new string[] { "Map each required field (*) to a different column.", "Associez chaque champ obligatoire (*) à une colonne différente.", "Asigne cada campo obligatorio (*) a una columna distinta.", "Jedes Pflichtfeld (*) einer eigenen Spalte zuordnen.", "请为每个必填字段（*）选择不同的列。" } },
        { "dupcol", new string[] { "Each source column can be used only once.", "Chaque colonne source ne peut être associée qu’une fois.", "Cada columna de origen solo puede asignarse una vez.", "Jede Quellspalte darf nur einmal zugeordnet werden.", "每个源列只能映射一次。" } },
        { "addstock", new string[] { "Create stock item", "Créer l’article", "Crear artículo", "Artikel anlegen", "创建库存品项" } },
        { "addcust", new string[] { "Create customer", "Créer le client", "Crear cliente", "Kunden anlegen", "创建客户" } },
        { "receiveaction", new string[] { "Receive stock", "Réceptionner", "Recibir existencias", "Bestand zubuchen", "登记收货" } },
        { "update", new string[] { "Update selling price", "Modifier le prix de vente", "Actualizar precio de venta", "Verkaufspreis ändern", "更新售价" } },
        { "exists", new string[] { "Skip · already on file", "Ignorer · déjà enregistré", "Omitir · ya registrado", "Überspringen · bereits vorhanden", "跳过 · 已存在" } },
        { "same", new string[] { "Skip · price unchanged", "Ignorer · prix inchangé", "Omitir · mismo precio", "Überspringen · Preis unverändert", "跳过 · 价格未变" } },
        { "done", new string[] { "Skip · already received from this file", "Ignorer · déjà réceptionné depuis ce fichier", "Omitir · ya recibido desde este archivo", "Überspringen · bereits aus dieser Datei gebucht", "跳过 · 已从此文件收货" } },
        { "zero", new string[] { "Skip · no stock to receive", "Ignorer · aucune quantité à réceptionner", "Omitir · sin cantidad que recibir", "Überspringen · keine Menge zu buchen", "跳过 · 无待收数量" } },
        { "missing", new string[] { "Reject · missing or invalid identifier", "Rejeter · identifiant absent ou incorrect", "Rechazar · identificador ausente o inválido", "Ablehnen · Kennung fehlt oder ist ungültig", "拒绝 · 标识缺失或无效" } },
        { "duplicate", new string[] { "Reject · duplicate identifier in file", "Rejeter · identifiant en double dans le fichier", "Rechazar · identificador duplicado en el archivo", "Ablehnen · Kennung in Datei mehrfach vorhanden", "拒绝 · 文件内标识重复" } },
        { "ambiguous", new string[] { "Reject · matches multiple existing records", "Rejeter · plusieurs fiches correspondent", "Rechazar · coincide con varios registros", "Ablehnen · mehrere passende Datensätze", "拒绝 · 匹配到多个现有记录" } },
        { "archived", new string[] { "Reject · archived record", "Rejeter · fiche archivée", "Rechazar · registro archivado", "Ablehnen · archivierter Datensatz", "拒绝 · 已归档记录" } },
        { "unknown", new string[] { "Reject · no matching stock item", "Rejeter · article introuvable en stock", "Rechazar · artículo inexistente", "Ablehnen · kein passender Lagerartikel", "拒绝 · 无匹配库存品项" } },
        { "numeric", new string[] { "Reject · invalid or negative quantity or price", "Rejeter · quantité ou prix négatif ou incorrect", "Rechazar · cantidad o precio negativo o inválido", "Ablehnen · Menge oder Preis ungültig oder negativ", "拒绝 · 数量或金额无效或为负数" } },
        { "needcost", new string[] { "Reject · positive stock needs a unit cost", "Rejeter · le stock positif nécessite un coût unitaire", "Rechazar · indique el coste para una cantidad positiva", "Ablehnen · positive Menge benötigt Stückkosten", "拒绝 · 正库存数量需填写单位成本" } },
        { "needprice", new string[] { "Reject · a selling price is required", "Rejeter · prix de vente manquant", "Rechazar · falta el precio de venta", "Ablehnen · Verkaufspreis fehlt", "拒绝 · 缺少售价" } },
        { "noaccess", new string[] { "Your current permissions do not allow this import.", "Vos droits actuels ne permettent pas cet import.", "Sus permisos actuales no permiten esta importación.", "Ihre Berechtigungen erlauben diesen Import nicht.", "当前权限不允许执行该导入。" } },
        { "updated", new string[] { "Import complete. Rows applied: {0}.", "Import terminé. Lignes traitées : {0}.", "Importación completada. Filas aplicadas: {0}.", "Import abgeschlossen. Verarbeitete Zeilen: {0}.", "导入完成。已处理 {0} 行。" } },
        { "filechanged", new string[] { "The preview changed. Review it before importing.", "L’aperçu a changé. Vérifiez-le avant l’import.", "La vista previa ha cambiado. Revísela antes de importar.", "Die Vorschau hat sich geändert. Vor dem Import erneut prüfen.", "预览已更改，请核对后再导入。" } },
        { "truncated", new string[] { "The sheet exceeds the reader’s limit. Split it into smaller files before importing.", "La feuille dépasse la limite de lecture. Divisez-la avant l’import.", "La hoja excede el límite de lectura. Divídala antes de importar.", "Die Tabelle überschreitet die Lesegrenze. Teilen Sie die Datei vor dem Import auf.", "工作表超过读取上限，请拆分后再导入。" } },
        { "badcsv", new string[] { "The file contains an unfinished quoted field.", "Le fichier contient un champ entre guillemets non terminé.", "El archivo contiene un campo con comillas sin cerrar.", "Die Datei enthält ein nicht abgeschlossenes Anführungszeichen.", "文件中有一个未闭合的引号字段。" } },
        { "empty", new string[] { "No nonempty rows were found.", "Aucune ligne non vide trouvée.", "No se encontraron filas con datos.", "Keine ausgefüllten Zeilen gefunden.", "未找到非空行。" } },
        { "sheet", new string[] { "Sheet", "Feuille", "Hoja", "Blatt", "工作表" } },
        { "priorprice", new string[] { "Previous price", "Ancien prix", "Precio anterior", "Bisheriger Preis", "原售价" } },
        { "mapnote", new string[] { "The import was saved, but these column assignments could not be remembered.", "L’import a été enregistré mais la mémorisation des colonnes a échoué.", "La importación se guardó, pero la asignación de columnas no pudo guardarse.", "Der Import wurde gespeichert, die Spaltenzuordnung jedoch nicht.", "导入已保存，但未能记住列映射。" } },
        { "importbutton", new string[] { "Import file", "Importer", "Importar", "Importieren", "导入文件" } }
    };
}

}
