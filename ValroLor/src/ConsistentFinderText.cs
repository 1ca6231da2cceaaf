/*
 * Supplies the parts-finder interface strings, each key followed by an English, French, Spanish,
 * German and Chinese text in that argument order. Init passes all of them to L.A once; T runs Init
 * before every lookup, so no caller has to, and F formats a looked-up text with arguments. Keys
 * carry the "cf." prefix here, while callers of T and F pass them without it.
 */
using System.Windows.Forms;
namespace ValroLor {
internal static class ConsistentFinderText {
 /// <summary>
 /// Set at the start of Init rather than the end, so a call to Init made while the keys are being
 /// passed returns at once instead of starting over.
 /// </summary>
 private static bool initialized;
 internal static void Init() {
  if (initialized) return; initialized=true;
  // All five texts of a key must keep the same placeholders, since F passes the same arguments
  // whichever text T returns.
  L.A("cf.hint","Search an original reference, supplier reference or part description.","Recherchez une référence d'origine, fournisseur ou une description de pièce.","Busque una referencia original, de proveedor o una descripción de pieza.","Originalnummer, Lieferantennummer oder Teilebeschreibung suchen.","搜索原厂参考号、供应商参考号或零件描述。");
  // Texts used only through T, like these labels, carry no braces; a lone brace in one would make
  // string.Format throw if it were ever passed through F.
  L.A("cf.scope","Division","Division","División","Bereich","业务领域");
  L.A("cf.family","Engine family","Famille moteur","Familia de motor","Motorbaureihe","发动机系列");
  L.A("cf.all","All","Toutes","Todas","Alle","全部");
  L.A("cf.candidates","Include candidates","Inclure les références à vérifier","Incluir referencias por verificar","Kandidaten anzeigen","包括待核实项");
  L.A("cf.refresh","Refresh","Actualiser","Actualizar","Aktualisieren","刷新");
  L.A("cf.catalogues","Catalogue & sources","Catalogue et sources","Catálogo y fuentes","Katalog und Quellen","目录与来源");
  L.A("cf.noData","No catalogue records are available for this brand.","Aucune donnée de catalogue disponible pour cette marque.","No hay registros de catálogo para esta marca.","Für diese Marke sind keine Katalogdaten verfügbar.","此品牌暂无目录记录。");
  // Needs three arguments through F: any value for {0} and two numbers for {1} and {2}, which N0
  // prints with group separators and no decimals, e.g. 12345 as 12,345 under an English culture.
  L.A("cf.summary","{0} · {1:N0} references · {2:N0} source comparisons","{0} · {1:N0} références · {2:N0} comparaisons sourcées","{0} · {1:N0} referencias · {2:N0} comparaciones con fuente","{0} · {1:N0} Referenzen · {2:N0} Quellenvergleiche","{0} · {1:N0} 条参考记录 · {2:N0} 条来源对照");
  // Split over several lines only for length; {0:N0} is the number placed before the word for
  // matches, e.g. 1500 shown as 1,500 in English formatting.
  L.A("cf.matches",
      "{0:N0} matches. Select a reference for details.",
      "{0:N0} résultats. Sélectionnez une référence pour les détails.",
      "{0:N0} resultados. Seleccione una referencia para ver los detalles.",
      "{0:N0} Treffer. Referenz für Details auswählen.","{0:N0} 条匹配记录。选择参考号查看详情。");
  L.A("cf.empty","No matching references. Try an exact original or supplier reference.","Aucune référence trouvée. Essayez une référence exacte d'origine ou fournisseur.","Sin coincidencias. Pruebe una referencia original o de proveedor exacta.","Keine Treffer. Exakte Original- oder Lieferantennummer versuchen.","未找到匹配记录。请尝试准确的原厂或供应商参考号。");
  // Upper-case headings; the Chinese text has no letter case, so only the other four show it.
  L.A("cf.comparisons","DIRECT CROSS-REFERENCES","CORRESPONDANCES DIRECTES","REFERENCIAS CRUZADAS DIRECTAS","DIREKTE QUERVERWEISE","直接交叉参考");
  L.A("cf.candidateNote","Source comparisons require application verification.","Vérifiez l'application des correspondances sourcées.","Las comparaciones de fuentes requieren verificar la aplicación.","Die Anwendung der Quellenvergleiche muss geprüft werden.","来源对照关系需要核实具体应用。");
  L.A("cf.sources","SOURCE EVIDENCE","SOURCES DOCUMENTÉES","FUENTES DOCUMENTADAS","QUELLENNACHWEISE","来源证据");
  L.A("cf.replacements","REPLACEMENT CHAINS","CHAÎNES DE REMPLACEMENT","CADENAS DE SUSTITUCIÓN","ERSETZUNGSKETTEN","替换链");
  L.A("cf.noReplacements","No directional replacement is documented.","Aucun remplacement orienté n'est documenté.","No hay sustituciones documentadas con dirección definida.","Keine gerichtete Ersetzung dokumentiert.","未记录有明确方向的替换关系。");
  L.A("cf.applications","ENGINE / MACHINE APPLICATIONS","APPLICATIONS MOTEUR / MACHINE","APLICACIONES DE MOTOR / MÁQUINA","MOTOR- / MASCHINENANWENDUNGEN","发动机／机械应用");
  L.A("cf.noApplications","No engine or machine application evidence is recorded for this reference.","Aucune application moteur ou machine documentée pour cette référence.","No hay aplicaciones de motor o máquina documentadas para esta referencia.","Für diese Referenz sind keine Motor- oder Maschinenanwendungen belegt.","此参考号未记录发动机或机械应用依据。");
  L.A("cf.model","Engine model","Modèle moteur","Modelo de motor","Motormodell","发动机型号");
  L.A("cf.serial","Engine serial number","Numéro de série moteur","Número de serie del motor","Motorseriennummer","发动机序列号");
  L.A("cf.findApplications","Search applications","Rechercher des applications","Buscar aplicaciones","Anwendungen suchen","搜索应用");
  L.A("cf.applicationHint","These are documented associations. Check the model, serial limits and source before choosing a part.","Ces associations sont documentées. Vérifiez le modèle, les limites de série et la source avant de choisir une pièce.","Estas asociaciones están documentadas. Compruebe modelo, límites de serie y fuente antes de elegir una pieza.","Diese Zuordnungen sind dokumentiert. Vor der Teileauswahl Modell, Seriengrenzen und Quelle prüfen.","这些关联有记录依据。选择零件前请核对型号、序列号范围及来源。");
  L.A("cf.noBrandApplications","No engine or machine applications are recorded for this brand.","Aucune application moteur ou machine enregistrée pour cette marque.","No hay aplicaciones de motor o máquina registradas para esta marca.","Für diese Marke sind keine Motor- oder Maschinenanwendungen erfasst.","此品牌未记录发动机或机械应用。");
  L.A("cf.check","Compatibility check","Vérification de compatibilité","Comprobar compatibilidad","Kompatibilität prüfen","适配检查");
  L.A("cf.denied","Parts Finder access is unavailable. Verify your licence and employee permissions.","Accès au chercheur de pièces indisponible. Vérifiez votre licence et les droits employés.","Acceso al buscador de piezas no disponible. Compruebe su licencia y permisos de empleado.","Zugriff auf die Teilesuche nicht verfügbar. Lizenz und Mitarbeiterrechte prüfen.","无法访问零件查找。请核实许可证及员工权限。");
  // Names the paste shortcut in every language, Strg+V in German and Ctrl+V elsewhere, so changing
  // the shortcut means editing all five texts.
  L.A("cf.batchHint","Paste references of any brand, or press Ctrl+V for a copied screenshot. PNG/JPEG files also open with Read image or drag-and-drop. Lines this brand does not know are looked up in your other catalogues.","Collez des références de toutes marques ou une capture avec Ctrl+V. Les fichiers PNG/JPEG s'ouvrent aussi avec Lire une image ou par glisser-déposer. Les lignes inconnues de cette marque sont recherchées dans vos autres catalogues.","Pegue referencias de cualquier marca o una captura con Ctrl+V. Abra PNG/JPEG con Leer imagen o arrastrando el archivo. Las líneas que esta marca no conoce se buscan en sus otros catálogos.","Referenzen beliebiger Marken oder einen kopierten Screenshot mit Strg+V einfügen. PNG/JPEG auch über Bild lesen oder Ziehen und Ablegen öffnen. Zeilen, die diese Marke nicht kennt, werden in Ihren anderen Katalogen gesucht.","可粘贴任意品牌的参考号，或按 Ctrl+V 粘贴已复制截图。PNG/JPEG 文件也可通过读取图片或拖入打开。此品牌未找到的行会在您的其他目录中查询。");
  // Three placeholders in the same order in every language: total lines, found, not found, so the
  // caller must pass the values in that order.
  L.A("cf.batchSummary","{0} lines: {1} found, {2} not found","{0} lignes : {1} trouvées, {2} introuvables","{0} líneas: {1} encontradas, {2} no encontradas","{0} Zeilen: {1} gefunden, {2} nicht gefunden","{0} 行：找到 {1}，未找到 {2}");
  // Starts with a space and a middle dot, so it reads as a suffix appended after another text
  // rather than standing alone.
  L.A("cf.fromOthers"," · From other catalogues: {0}"," · Trouvées dans d'autres catalogues : {0}"," · Encontradas en otros catálogos: {0}"," · Aus anderen Katalogen: {0}"," · 来自其他目录：{0}");
  // Also a suffix; {0} is the single argument named in front of the preparing notice.
  L.A("cf.othersPreparing"," · {0}: catalogue still being prepared - press Look up again when it is ready."," · {0} : catalogue encore en préparation - cliquez de nouveau sur Rechercher quand il est prêt."," · {0}: el catálogo aún se está preparando; pulse Buscar de nuevo cuando esté listo."," · {0}: Katalog wird noch vorbereitet - Suchen erneut drücken, wenn er bereit ist."," · {0}：目录仍在准备中——准备好后请再次点击查询。");
  // {0} appears twice and both take the first argument, so one value fills both places.
  L.A("cf.otherFound","Found in the {0} catalogue. Choose Brand: {0} at the top to open its full details, sources and stock buttons.","Trouvée dans le catalogue {0}. Choisissez Marque : {0} en haut pour ouvrir tous ses détails, ses sources et les boutons de stock.","Encontrada en el catálogo {0}. Elija Marca: {0} arriba para ver todos sus detalles, fuentes y botones de stock.","Im Katalog {0} gefunden. Oben Marke: {0} wählen, um alle Details, Quellen und Lagerknöpfe zu öffnen.","在 {0} 目录中找到。请在顶部选择品牌：{0}，查看完整详情、来源和库存按钮。");
  L.A("cf.otherRow","Found in the {0} catalogue","Trouvée dans le catalogue {0}","Encontrada en el catálogo {0}","Im Katalog {0} gefunden","在 {0} 目录中找到");
  L.A("cf.batchUnknown","Reference not found","Référence introuvable","Referencia no encontrada","Referenz nicht gefunden","未找到参考号");
  L.A("cf.batchAmbiguous","Multiple matches — review each result","Plusieurs résultats — vérifiez chacun","Varias coincidencias — revise cada resultado","Mehrere Treffer — jeden prüfen","多个匹配项 — 请逐一核对");
  L.A("cf.privateImport","Allow private local-use import","Autoriser un import privé local","Permitir importación privada local","Privaten lokalen Import erlauben","允许私人本地使用导入");
  L.A("cf.chooseImport","Select a permitted catalogue folder","Sélectionnez un dossier de catalogue autorisé","Seleccione una carpeta de catálogo autorizada","Zulässigen Katalogordner auswählen","选择获准使用的目录文件夹");
  L.A("cf.sourceUnknown","No public source link recorded","Aucun lien public de source enregistré","No hay enlace público de fuente registrado","Kein öffentlicher Quellenlink erfasst","未记录公开来源链接");
  L.A("cf.noSelection","Select a reference first.","Sélectionnez d'abord une référence.","Seleccione primero una referencia.","Zuerst eine Referenz auswählen.","请先选择参考号。");
  L.A("cf.stockUnavailable","No exact branded stock record","Aucun stock pour cette marque et référence","Sin registro de esta marca y referencia","Kein Bestand für diese Marke und Referenz","无此确切品牌及参考号的库存记录");
  L.A("cf.mainDetails","Part details","Détails de la pièce","Detalles de la pieza","Teiledetails","零件详情");
  L.A("cf.managing","Catalogue management","Gestion du catalogue","Gestión del catálogo","Katalogverwaltung","目录管理");
  // Last key passed; a new key belongs before the closing brace of Init and must begin with "cf."
  // so T can reach it.
  L.A("cf.close","Close","Fermer","Cerrar","Schließen","关闭");
 }
 /// <summary>
 /// Prepends the prefix, so T("summary") looks up "cf.summary"; a key given with the prefix already
 /// would become "cf.cf.summary".
 /// </summary>
 internal static string T(string key) { Init(); return L.T("cf."+key); }
 /// <summary>
 /// Passes L.DisplayCulture as the format provider, so N0 separators follow it rather than the
 /// thread culture; too few arguments for a text's highest placeholder make string.Format throw
 /// FormatException, e.g. F("batchSummary", 10, 7).
 /// </summary>
 internal static string F(string key,params object[] arguments) { return string.Format(L.DisplayCulture,T(key),arguments); }
}
}
