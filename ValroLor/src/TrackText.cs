/*
 * Supplies the container-tracking wording as a flat run of calls, one per text key, each handing a
 * key and five renderings to L.A through the local delegate A. The calls follow the screens: port
 * picker and event import, the desk, vessel lookup, air waybills, milestones, ETA, free time, the
 * containers list, quick lookup, the tab header and the free-time columns. That grouping carries
 * no meaning for the code. Many texts hold composite-format items such as {0} or {0:+0;-0}. Each
 * translation of a key must use the same item numbers, though a language may place them in a
 * different order. Nothing is returned or kept in fields here.
 */
using System;

namespace ValroLor
{
    // Text for the container tracking features: port picker, carrier event import,
    // B/L and container numbers, the desk itself, and the line's milestone names.
    // Five languages.
    public static class TrackText
    {
        /// <summary>
        /// Runs straight through with no branch or loop, so each key below is handed to L.A exactly
        /// once per call of this method. What a second call of Add does depends on L.A.
        /// </summary>
        public static void Add()
        {
            // Binds L.A once to a short local name of type Action with six string parameters, so
            // each line below reads as a key followed by its texts. The argument order is fixed by
            // that delegate type. As the strings themselves show, it is the key, then English,
            // French, Spanish, German and Chinese. A call with five or seven strings would not
            // compile.
            Action<string, string, string, string, string, string> A = L.A;

            // === Port picker and carrier event import ===
            A("tkChoosePort", "Find port...", "Chercher un port...", "Buscar puerto...", "Hafen suchen...", "查找港口…");
            // Uses the same term for the discharge port as tkPod, tkPodFirst and tkPortManual in
            // each language (port de déchargement, puerto de descarga, Löschhafen, 卸货港). This
            // keeps the picker and the field it serves reading alike.
            A("tkPortPickerTitle", "Choose discharge port", "Choisir le port de déchargement", "Elegir puerto de descarga", "Löschhafen wählen", "选择卸货港");
            // {0} receives a country. French keeps a space before the colon and Chinese uses the
            // full-width colon; these per-language punctuation habits recur throughout and should
            // survive edits.
            A("tkPortCountry", "Destination country: {0}", "Pays de destination : {0}", "País de destino: {0}", "Zielland: {0}", "目的地国家：{0}");
            A("tkPortCountryFirst", "Choose a destination country first", "Choisissez d'abord le pays de destination", "Elija primero el país de destino", "Zuerst ein Zielland wählen", "请先选择目的地国家");
            A("tkPortSearch", "Search:", "Recherche :", "Buscar:", "Suche:", "搜索：");
            // The hint names five things a user may type: first letters, a name, a UN/LOCODE, a
            // WPI identifier or an alias. A UN/LOCODE is five characters, two for the country and
            // three for the place.
            A("tkPortPickHint", "Type first letters, a name, UN/LOCODE, WPI ID or an alias.", "Saisissez les premières lettres, un nom, un code UN/LOCODE, un identifiant WPI ou un autre nom.", "Escriba las primeras letras, un nombre, UN/LOCODE, ID WPI u otro nombre.", "Anfangsbuchstaben, Namen, UN/LOCODE, WPI-Kennung oder Alternativnamen eingeben.", "输入首字母、名称、UN/LOCODE、WPI 编号或别名。");
            // One text serves every count because the plural is written into the string rather
            // than picked by number. Given 1 the English reads "1 port(s).", and given 12 it reads
            // "12 port(s).".
            A("tkPortResults", "{0} port(s).", "{0} port(s).", "{0} puerto(s).", "{0} Häfen.", "{0} 个港口。");
            // Points the user back to free typing in the discharge field, so the picker is worded
            // as optional help rather than the only way to set a port.
            A("tkPortManual", "If no entry matches, close and type a custom port in the discharge field.", "Si aucun résultat ne convient, fermez puis saisissez votre port dans le champ de déchargement.", "Si no hay coincidencias, cierre y escriba su puerto en el campo de descarga.", "Ohne passenden Eintrag schließen und den Hafen im Löschhafenfeld eingeben.", "如无匹配项，请关闭窗口并在卸货港栏手动输入。");
            A("tkPortId", "Identifier", "Identifiant", "Identificador", "Kennung", "标识符");
            A("tkPortSource", "Source", "Source", "Fuente", "Quelle", "来源");
            A("tkPortEdition", "Edition", "Édition", "Edición", "Ausgabe", "版本");
            A("tkPortStatus", "Reference status", "État de la référence", "Estado de referencia", "Referenzstatus", "参考状态");
            A("tkPortChoose", "Use selected port", "Utiliser ce port", "Usar puerto elegido", "Hafen übernehmen", "使用所选港口");
            A("tkPortHistorical", "Historical 2017; confirm current service", "Historique 2017 ; confirmer le service actuel", "Histórico 2017; confirme el servicio actual", "Historisch 2017; aktuellen Betrieb prüfen", "2017 年历史数据；请确认当前服务");
            A("tkPortListed", "Listed maritime location; confirm service", "Lieu maritime répertorié ; confirmer le service", "Lugar marítimo registrado; confirme el servicio", "Verzeichneter Seehafen; Betrieb prüfen", "已列入海运地点；请确认服务");
            // The file name carriers.tsv and the folder name data appear verbatim and untranslated
            // in all five texts. A change to either name has to be repeated in each string, since
            // no placeholder carries them.
            A("tkCarrierDirectoryProblem", "The carrier directory could not be read. Check carriers.tsv in the program’s data folder.",
                "Impossible de lire la liste des transporteurs. Vérifiez carriers.tsv dans le dossier data du logiciel.",
                "No se pudo leer la lista de navieras. Revise carriers.tsv en la carpeta data del programa.",
                "Die Reedereiliste konnte nicht gelesen werden. Prüfen Sie carriers.tsv im Ordner data des Programms.",
                "无法读取承运人目录。请检查程序 data 文件夹中的 carriers.tsv。");
            A("tkFileTitle", "Import carrier events…", "Importer des événements du transporteur…", "Importar eventos de la naviera…", "Reedereiereignisse importieren…", "导入承运人事件…");
            // The limits are written out literally, with each language's own digit grouping:
            // 10,000, 10 000 and 10.000. 4 MiB is 4 × 1,048,576 = 4,194,304 bytes. If the limits
            // change, all five texts need the new figures by hand.
            A("tkFileInvalid", "Choose a UTF-8 DCSA 2.2 JSON event array of up to 4 MiB and 10,000 events.",
                "Choisissez un tableau JSON DCSA 2.2 en UTF-8 de 4 Mio et 10 000 événements maximum.",
                "Elija una lista JSON DCSA 2.2 en UTF-8 de hasta 4 MiB y 10.000 eventos.",
                "Wählen Sie ein DCSA-2.2-JSON-Ereignisarray in UTF-8 mit bis zu 4 MiB und 10.000 Ereignissen.",
                "请选择 UTF-8 编码的 DCSA 2.2 JSON 事件数组，最多 4 MiB、10,000 个事件。");
            // Takes five items: {0} and {1} on the first line, then three counts after the \n line
            // break. With 5, 2 and 1 as {2}, {3} and {4}, the second English line reads "New
            // events: 5 · Already imported: 2 · Skipped: 1".
            A("tkFileSummary", "Shipment {0} · {1}\nNew events: {2} · Already imported: {3} · Skipped: {4}",
                "Expédition {0} · {1}\nNouveaux : {2} · Déjà importés : {3} · Ignorés : {4}",
                "Envío {0} · {1}\nNuevos: {2} · Ya importados: {3} · Omitidos: {4}",
                "Sendung {0} · {1}\nNeu: {2} · Bereits importiert: {3} · Übersprungen: {4}",
                "货运 {0} · {1}\n新增：{2} · 已导入：{3} · 跳过：{4}");
            A("tkFileEvent", "Carrier event", "Événement", "Evento de la naviera", "Reedereiereignis", "承运人事件");
            A("tkFileDate", "Carrier date and time", "Date et heure du transporteur", "Fecha y hora de la naviera", "Datum und Uhrzeit der Reederei", "承运人日期与时间");
            A("tkFileIdentifiers", "Matching references", "Références comparées", "Referencias comparadas", "Abgeglichene Referenzen", "匹配参考号");
            A("tkFileResult", "Import result", "Résultat", "Resultado", "Ergebnis", "导入结果");
            A("tkFileHistory", "Include in event history", "Inclure dans l’historique", "Incluir en el historial", "In den Ereignisverlauf übernehmen", "添加至事件历史");
            A("tkFileAdd", "Include", "Inclure", "Incluir", "Übernehmen", "导入");
            // With tkFileUnmatched, tkFileConflict and tkFileDuplicate, gives a short reason for
            // each event that is not simply included. None of the four takes a placeholder.
            A("tkFileInvalidEvent", "Invalid event", "Événement non valide", "Evento no válido", "Ungültiges Ereignis", "无效事件");
            A("tkFileUnmatched", "No unique match to this shipment", "Aucune correspondance unique avec cette expédition", "Sin coincidencia única con este envío", "Dieser Sendung nicht eindeutig zugeordnet", "不能唯一匹配此货运");
            A("tkFileConflict", "Conflicting event ID", "ID d’événement en conflit", "Identificador de evento en conflicto", "Widersprüchliche Ereignis-ID", "事件编号冲突");
            A("tkFileDuplicate", "Already included", "Déjà inclus", "Ya incluido", "Bereits enthalten", "已包含");
            A("tkFileApply", "Add to this shipment", "Ajouter à cette expédition", "Añadir a este envío", "Dieser Sendung hinzufügen", "添加到此货运");
            // The wording asks the user to reopen the file instead of offering a new match, so the
            // text should stay in step with whatever the import screen allows after such a change.
            A("tkFileChanged", "The shipment or its matching references changed. Open the file again to review the new match.",
                "L’expédition ou ses références ont changé. Rouvrez le fichier pour vérifier la correspondance.",
                "El envío o sus referencias han cambiado. Vuelva a abrir el archivo para revisar la coincidencia.",
                "Die Sendung oder ihre Referenzen wurden geändert. Öffnen Sie die Datei erneut, um die Zuordnung zu prüfen.",
                "货运或匹配参考号已变化，请重新打开文件核对。");
            // Tells the user that added events last only once the shipment is saved. Any change to
            // that behaviour would make this promise wrong in all five languages.
            A("tkFileSave", "Events added. Save the shipment to keep these changes.",
                "Événements ajoutés. Enregistrez l’expédition pour conserver les modifications.",
                "Eventos añadidos. Guarde el envío para conservar los cambios.",
                "Ereignisse hinzugefügt. Speichern Sie die Sendung, um die Änderungen zu behalten.",
                "事件已添加，请保存货运以保留更改。");

            // === The desk ===
            A("tkTab", "Container tracking", "Suivi des conteneurs", "Seguimiento de contenedores", "Containerverfolgung", "集装箱追踪");
            // Kept as a separate key from tkTab although the wording is close, so each can be
            // translated on its own.
            A("tkSub", "Containers & tracking", "Conteneurs et suivi", "Contenedores y seguimiento", "Container & Verfolgung", "集装箱与追踪");
            A("tkCarrier", "Shipping line:", "Compagnie maritime :", "Naviera:", "Reederei:", "船公司：");
            // The parentheses set this apart from a real line name in a list or field.
            A("tkLineNone", "(not chosen)", "(non choisie)", "(sin elegir)", "(nicht gewählt)", "（未选择）");
            A("tkConfirm", "Confirm", "Confirmer", "Confirmar", "Bestätigen", "确认");
            // Takes two items: {0}, a basis phrase, and {1}, a line. The tkBasis_ texts are
            // written to fit the {0} slot. German "Vorschlag nach" takes the dative, so they begin
            // "dem". French "d'après" is followed by "le", and in Chinese the phrase sits before
            // 推断. For example, English reads "Proposed from the B/L prefix: … - please confirm".
            A("tkCarrierGuess", "Proposed from {0}: {1} - please confirm", "Proposé d'après {0} : {1} - à confirmer", "Propuesta según {0}: {1} - confírmela", "Vorschlag nach {0}: {1} - bitte bestätigen", "根据{0}推断：{1} - 请确认");
            // The part after tkBasis_ is a lowercase code with hyphens rather than a word. Editing
            // it changes the key itself, not the wording.
            A("tkBasis_bl-prefix", "the B/L prefix", "le préfixe du connaissement", "el prefijo del B/L", "dem B/L-Präfix", "提单前缀");
            // Holds its own {0}. Composite formatting does not expand format items inside an
            // argument, so if this text fills {0} of tkCarrierGuess, its own {0} has to be filled
            // first.
            A("tkBasis_bl-shape", "the B/L format (also possible: {0})", "le format du connaissement (possible aussi : {0})", "el formato del B/L (también posible: {0})", "dem B/L-Format (auch möglich: {0})", "提单格式（也可能是：{0}）");
            A("tkBasis_bl-format", "the B/L format", "le format du connaissement", "el formato del B/L", "dem B/L-Format", "提单格式");
            A("tkBasis_box-verified", "the container prefix (owner of the box)", "le préfixe du conteneur (propriétaire de la boîte)", "el prefijo del contenedor (propietario de la caja)", "dem Containerpräfix (Eigentümer des Containers)", "集装箱前缀（箱主）");
            // {0} here receives an earlier shipment. Placed in tkCarrierGuess, it reads "Proposed
            // from your earlier shipment …".
            A("tkBasis_box-learned", "your earlier shipment {0}", "votre envoi précédent {0}", "su envío anterior {0}", "Ihrer früheren Sendung {0}", "您之前的货运 {0}");
            A("tkBasis_box-mixed", "the container prefix, seen with several lines ({0})", "le préfixe du conteneur, vu avec plusieurs compagnies ({0})", "el prefijo del contenedor, visto con varias navieras ({0})", "dem Containerpräfix, bei mehreren Reedereien gesehen ({0})", "集装箱前缀（曾见于多家船公司：{0}）");
            A("tkMasterBl", "Master B/L (shipping line):", "Connaissement maître (compagnie) :", "B/L máster (naviera):", "Master-B/L (Reederei):", "主提单（船公司）：");
            A("tkHouseBl", "Forwarder's B/L (house B/L):", "Connaissement du transitaire (house B/L) :", "B/L del transitario (house B/L):", "Spediteur-B/L (House-B/L):", "货代提单（分提单）：");
            // Explains why the house B/L entered at tkHouseBl does not lead to a line's page, and
            // names the master B/L at tkMasterBl as the number to ask for.
            A("tkHouseNote", "A forwarder's house B/L cannot be tracked on the shipping line's site: ask the forwarder for the master B/L.",
                "Le connaissement du transitaire ne se suit pas sur le site de la compagnie : demandez-lui le connaissement maître.",
                "El B/L del transitario (house B/L) no se puede rastrear en el sitio de la naviera: pida al transitario el B/L máster.",
                "Ein House-B/L des Spediteurs lässt sich auf der Website der Reederei nicht verfolgen: den Spediteur nach dem Master-B/L fragen.",
                "货代分提单无法在船公司网站上追踪：请向货代索取主提单号。");
            A("tkBooking", "Booking no.:", "N° de réservation :", "N.º de reserva:", "Buchungsnr.:", "订舱号：");
            A("tkAwb", "Air waybill (AWB):", "LTA (lettre de transport aérien) :", "Guía aérea (AWB):", "Luftfrachtbrief (AWB):", "空运单（AWB）：");
            A("tkForwarder", "Forwarder:", "Transitaire :", "Transitario:", "Spediteur:", "货代：");
            A("tkPol", "Port of loading:", "Port de chargement :", "Puerto de carga:", "Ladehafen:", "装货港：");
            A("tkPod", "Port of discharge:", "Port de déchargement :", "Puerto de descarga:", "Löschhafen:", "卸货港：");
            // The key ends in a five-letter code in UN/LOCODE form, country DZ and place ALG. It
            // is the only tkPortName_ entry in this method.
            A("tkPortName_DZALG", "Algiers", "Alger", "Argel", "Algier", "阿尔及尔");
            // CEE-ONU and CEPE are the French and Spanish forms of the UNECE name, so the acronym
            // differs by language while the code name UN/LOCODE stays the same.
            A("tkLocodeVerify", "UN/LOCODE to be checked on the official UNECE list.", "UN/LOCODE à vérifier sur la liste officielle de la CEE-ONU.", "UN/LOCODE por verificar en la lista oficial de la CEPE.", "UN/LOCODE in der offiziellen UNECE-Liste prüfen.", "该联合国地点代码（UN/LOCODE）须在 UNECE 官方列表中核对。");
            A("tkVessel", "Vessel / voyage:", "Navire / voyage :", "Buque / viaje:", "Schiff / Reise:", "船名/航次：");
            // OMI is the French and Spanish acronym for IMO, the same body named in tkImoTip and
            // tkVesselImo.
            A("tkImo", "IMO no.:", "N° OMI :", "N.º OMI:", "IMO-Nr.:", "IMO 编号：");
            A("tkVesselImo", "Vessel / voyage / IMO:", "Navire / voyage / OMI :", "Buque / viaje / OMI:", "Schiff / Reise / IMO:", "船名/航次/IMO：");
            A("tkVoyageTip", "Voyage", "Voyage", "Viaje", "Reise", "航次");
            // Gives the seven-digit length of an IMO ship number, the only format rule for that
            // field stated in these texts.
            A("tkImoTip", "IMO number of the vessel (7 digits)", "Numéro OMI du navire (7 chiffres)", "Número OMI del buque (7 cifras)", "IMO-Nummer des Schiffs (7 Ziffern)", "船舶 IMO 编号（7 位数字）");
            A("tkAddBox", "Add container", "Ajouter un conteneur", "Añadir contenedor", "Container hinzufügen", "添加集装箱");
            A("tkPasteBoxes", "Paste several", "Coller plusieurs", "Pegar varios", "Mehrere einfügen", "批量粘贴");
            // The example follows ISO 6346. The letters weigh M=24, S=30, K=21, U=32, and the ten
            // characters are weighted 1, 2, 4 and so on up to 512. The weighted sum is 5560, and
            // 5560 mod 11 = 5, which is the final digit shown. The same example is repeated in
            // every language and in tkBoxBadShape.
            A("tkAskBox", "Container number (e.g. MSKU 123456 5):", "Numéro de conteneur (ex. MSKU 123456 5) :", "Número de contenedor (ej.: MSKU 123456 5):", "Containernummer (z. B. MSKU 123456 5):", "集装箱号（例如 MSKU 123456 5）：");
            A("tkPasteTitle", "Paste the container numbers (from an e-mail or Excel), one or several per line:", "Collez les numéros de conteneurs (d'un e-mail ou d'Excel), un ou plusieurs par ligne :", "Pegue los números de contenedor (de un correo o de Excel), uno o varios por línea:", "Containernummern einfügen (aus einer E-Mail oder aus Excel), eine oder mehrere pro Zeile:", "粘贴集装箱号（来自邮件或 Excel），每行一个或多个：");
            A("tkPasteDone", "{0} containers added.", "{0} conteneurs ajoutés.", "{0} contenedores añadidos.", "{0} Container hinzugefügt.", "已添加 {0} 个集装箱。");
            // States the ISO 6346 shape: a three-letter owner code, a category letter (U for
            // freight containers, J for detachable equipment, Z for trailers and chassis), six
            // serial digits and one check digit. {0} receives the text that failed.
            A("tkBoxBadShape", "{0} is not a container number: 4 letters (the 4th is U, J or Z) and 7 digits, e.g. MSKU 123456 5.",
                "{0} n'est pas un numéro de conteneur : 4 lettres (la 4e est U, J ou Z) et 7 chiffres, ex. MSKU 123456 5.",
                "{0} no es un número de contenedor: 4 letras (la 4.ª es U, J o Z) y 7 cifras, ej.: MSKU 123456 5.",
                "{0} ist keine Containernummer: 4 Buchstaben (der 4. ist U, J oder Z) und 7 Ziffern, z. B. MSKU 123456 5.",
                "{0} 不是集装箱号：应为 4 个字母（第 4 个为 U、J 或 Z）加 7 位数字，例如 MSKU 123456 5。");
            // {1} receives the expected check digit. For MSKU 123456 0 it would be 5, because the
            // digit is computed from the first ten characters only (see the sum above). The
            // closing question makes this a keep-or-discard prompt.
            A("tkBoxBadCheck", "The check digit of {0} should be {1}. Check the number on the B/L or on the container door. Keep it anyway?",
                "Le chiffre de contrôle de {0} devrait être {1}. Vérifiez le numéro sur le connaissement ou sur la porte du conteneur. Le garder quand même ?",
                "El dígito de control de {0} debería ser {1}. Compruebe el número en el B/L o en la puerta del contenedor. ¿Conservarlo de todos modos?",
                "Die Prüfziffer von {0} müsste {1} sein. Nummer auf dem B/L oder an der Containertür prüfen. Trotzdem behalten?",
                "{0} 的校验位应为 {1}。请核对提单或箱门上的箱号。仍然保留吗？");
            // Short form, with no number, of the note in tkBoxKeptIssue, which adds the container
            // as {0}.
            A("tkBoxKeptBad", "check digit not confirmed", "chiffre de contrôle non confirmé", "dígito de control no confirmado", "Prüfziffer nicht bestätigt", "校验位未确认");
            A("tkBoxKeptIssue", "{0}: check digit not confirmed", "{0} : chiffre de contrôle non confirmé", "{0}: dígito de control no confirmado", "{0}: Prüfziffer nicht bestätigt", "{0}：校验位未确认");
            A("tkBoxOk", "valid", "valide", "válido", "gültig", "有效");
            // Covers a container already found on another shipment ({1}). tkBoxTwice covers a
            // repeat within the list being edited and takes only {0}.
            A("tkBoxDup", "{0} is already on shipment {1}.", "{0} figure déjà sur l'envoi {1}.", "{0} ya figura en el envío {1}.", "{0} steht schon auf der Sendung {1}.", "{0} 已在货运 {1} 中。");
            A("tkBoxTwice", "{0} is already in the list.", "{0} est déjà dans la liste.", "{0} ya está en la lista.", "{0} ist schon in der Liste.", "{0} 已在列表中。");
            A("tkPickBox", "Select a container first.", "Sélectionnez d'abord un conteneur.", "Seleccione primero un contenedor.", "Zuerst einen Container auswählen.", "请先选择一个集装箱。");
            A("tkColBoxNo", "Container no.", "N° de conteneur", "N.º contenedor", "Containernr.", "箱号");
            A("tkColCheck", "Check digit", "Contrôle", "Control", "Prüfziffer", "校验位");
            // The standard's name appears only in this tooltip; the column heading in tkColCheck
            // stays short.
            A("tkColCheckTip", "Check digit (ISO 6346)", "Chiffre de contrôle (ISO 6346)", "Dígito de control (ISO 6346)", "Prüfziffer (ISO 6346)", "校验位（ISO 6346）");
            A("tkSizeType", "Size / type", "Taille / type", "Tamaño/tipo", "Größe / Typ", "尺寸/箱型");
            A("tkSeal", "Seal", "Scellé", "Precinto", "Plombe", "封条号");
            A("tkColNote", "Note", "Note", "Nota", "Notiz", "备注");
            A("tkWhoOwns", "Who owns this prefix?", "À qui appartient ce préfixe ?", "¿De quién es este prefijo?", "Wem gehört dieses Präfix?", "此前缀属于谁？");
            A("tkTrack", "Track", "Suivre", "Rastrear", "Verfolgen", "追踪");
            A("tkTrackBox", "Track container {0}", "Suivre le conteneur {0}", "Rastrear el contenedor {0}", "Container {0} verfolgen", "追踪集装箱 {0}");
            A("tkTrackBl", "Track B/L {0}", "Suivre le connaissement {0}", "Rastrear el B/L {0}", "B/L {0} verfolgen", "追踪提单 {0}");
            // Says "copy", not "track", for air waybills, matching tkAirNoLink, which states that
            // no tracking page is set for them.
            A("tkTrackAwb", "Copy air waybill {0}", "Copier la LTA {0}", "Copiar la guía aérea {0}", "Luftfrachtbrief {0} kopieren", "复制空运单 {0}");
            A("tkNoNumber", "Type a container, B/L or air waybill number first.", "Saisissez d'abord un numéro de conteneur, de connaissement ou de LTA.", "Introduzca primero un número de contenedor, de B/L o de guía aérea.", "Zuerst eine Container-, B/L- oder Luftfrachtbriefnummer eingeben.", "请先输入集装箱号、提单号或空运单号。");
            // The shortcut is localised: German writes Strg+V, and the other languages keep
            // Ctrl+V.
            A("tkCopied", "{0} copied. If the page does not show it, paste it (Ctrl+V) and search.",
                "{0} copié. Si la page ne l'affiche pas, collez-le (Ctrl+V) et lancez la recherche.",
                "{0} copiado. Si la página no lo muestra, péguelo (Ctrl+V) y busque.",
                "{0} kopiert. Wenn die Seite die Nummer nicht zeigt, einfügen (Strg+V) und suchen.",
                "已复制 {0}。如果页面未显示该号码，请粘贴（Ctrl+V）后搜索。");
            // Names a public lookup site, unchanged in all five languages, as the fallback when no
            // line is chosen. The text tells the user that the site passes the number on.
            A("tkNoLine", "Shipping line not chosen: opening track-trace.com, which sends the number to the right line.",
                "Compagnie non choisie : ouverture de track-trace.com, qui transmet le numéro à la bonne compagnie.",
                "Naviera no elegida: se abre track-trace.com, que envía el número a la naviera correcta.",
                "Reederei nicht gewählt: track-trace.com wird geöffnet und leitet die Nummer an die richtige Reederei weiter.",
                "未选择船公司：将打开 track-trace.com，由其将号码转给相应的船公司。");
            // {0} receives a line name. The text sends the user to the shipping agent instead of
            // offering an address.
            A("tkNoPage", "No public tracking page is known for {0}: ask the shipping agent.",
                "Aucune page de suivi publique connue pour {0} : demandez à l'agent maritime.",
                "No se conoce ninguna página pública de seguimiento para {0}: pregunte al agente marítimo.",
                "Für {0} ist keine öffentliche Verfolgungsseite bekannt: beim Schiffsagenten nachfragen.",
                "暂无 {0} 的公开追踪页面：请咨询船代。");
            // The message tells the user the number is already on the clipboard. The wording
            // relies on the copy happening before it is shown.
            A("tkXpBrowser", "This PC runs Windows XP: shipping-line pages need a recent browser. If the page does not open, use a Windows 7 or later PC or a phone. The number is on the clipboard.",
                "Ce PC est sous Windows XP : les sites des compagnies demandent un navigateur récent. Si la page ne s'ouvre pas, utilisez un PC Windows 7 ou plus récent, ou un téléphone. Le numéro est dans le presse-papiers.",
                "Este PC funciona con Windows XP: las páginas de las navieras necesitan un navegador reciente. Si la página no se abre, use un PC con Windows 7 o posterior, o un teléfono. El número está en el portapapeles.",
                "Dieser PC läuft unter Windows XP: Die Seiten der Reedereien brauchen einen aktuellen Browser. Öffnet sich die Seite nicht, einen PC mit Windows 7 oder neuer oder ein Telefon verwenden. Die Nummer ist in der Zwischenablage.",
                "本电脑运行 Windows XP：船公司网页需要较新的浏览器。如果页面无法打开，请使用 Windows 7 或更高版本的电脑或手机。号码已复制到剪贴板。");
            // {0} receives the address that could not be opened, so the user can copy it by hand.
            A("tkOpenFailed", "The page could not be opened. Address: {0}",
                "Impossible d'ouvrir la page. Adresse : {0}",
                "No se pudo abrir la página. Dirección: {0}",
                "Die Seite konnte nicht geöffnet werden. Adresse: {0}",
                "无法打开页面。地址：{0}");

            // === Finding the vessel ===
            A("tkFindVessel", "Find the vessel", "Trouver le navire", "Buscar el buque", "Schiff finden", "查找船舶");
            A("tkPortPage", "Expected vessels at the port", "Navires attendus au port", "Buques esperados en el puerto", "Erwartete Schiffe im Hafen", "港口预抵船舶");
            A("tkPodFirst", "Choose the port of discharge first.", "Choisissez d'abord le port de déchargement.", "Elija primero el puerto de descarga.", "Zuerst den Löschhafen wählen.", "请先选择卸货港。");
            // Same pattern as tkNoPage but for the port's list of expected vessels, with {0}
            // receiving the port.
            A("tkNoPortPage", "No page listing the expected vessels is known for {0}.", "Aucune page des navires attendus n'est connue pour {0}.", "No se conoce ninguna página de buques esperados para {0}.", "Für {0} ist keine Seite mit den erwarteten Schiffen bekannt.", "暂无 {0} 的预抵船舶页面。");

            // === Air waybills and shipping-line data ===
            A("tkAirNoLink", "No free tracking page is set for air waybills: the number is copied, check with the airline or the forwarder.",
                "Aucune page de suivi gratuite n'est prévue pour les LTA : le numéro est copié, voyez avec la compagnie aérienne ou le transitaire.",
                "No hay ninguna página gratuita de seguimiento para guías aéreas: el número se ha copiado, consulte con la aerolínea o el transitario.",
                "Für Luftfrachtbriefe ist keine kostenlose Verfolgungsseite hinterlegt: Die Nummer wurde kopiert, bei der Fluggesellschaft oder dem Spediteur nachfragen.",
                "未设置免费的空运单追踪页面：号码已复制，请向航空公司或货代查询。");
            // Names an organisation, untranslated, in all five texts. A rename has to be made in
            // each string, and tkCopyList repeats the internal-use wording.
            A("tkInternal", "Shipping-line data is for Northwind Trading's internal use only (the lines' terms): do not send it to customers.",
                "Les données des compagnies sont réservées à l'usage interne de Northwind Trading (conditions des compagnies) : ne pas les transmettre aux clients.",
                "Los datos de las navieras son solo para uso interno de Northwind Trading (condiciones de las navieras): no los envíe a los clientes.",
                "Daten der Reedereien sind nur für den internen Gebrauch bei Northwind Trading bestimmt (Bedingungen der Reedereien): nicht an Kunden weitergeben.",
                "船公司数据仅供 Northwind Trading 内部使用（依船公司条款）：请勿发送给客户。");

            // === The line's milestones ===
            A("tkM_BOOKED", "Booked", "Réservé", "Reservado", "Gebucht", "已订舱");
            // Milestone keys are tkM_ followed by an uppercase code with underscores. The entries
            // run in the order a box usually moves: booked, loaded, departed, transhipped,
            // arrived, discharged, released by customs, delivered, out of the port full, empty
            // returned.
            A("tkM_LOADED", "Loaded on board", "Chargé à bord", "Cargado a bordo", "An Bord verladen", "已装船");
            A("tkM_DEPARTED", "Departed", "Parti", "Zarpado", "Abgefahren", "已离港");
            A("tkM_TRANSHIP", "Transhipment", "Transbordement", "Transbordo", "Umladung", "中转");
            A("tkM_ARRIVED", "Arrived", "Arrivé", "Llegado", "Angekommen", "已到港");
            A("tkM_DISCHARGED", "Discharged", "Déchargé", "Descargado", "Entladen", "已卸船");
            // French "Mainlevée douane" and Spanish "Levante aduanero" are the customs terms for
            // release, not literal translations of the English.
            A("tkM_CUSTOMS_RELEASED", "Released by customs", "Mainlevée douane", "Levante aduanero", "Zollfreigabe", "海关放行");
            A("tkM_DELIVERED", "Delivered", "Livré", "Entregado", "Zugestellt", "已交付");
            A("tkM_GATE_OUT_FULL", "Left the port (full)", "Sorti du port (plein)", "Salida del puerto (lleno)", "Hafen verlassen (voll)", "重箱出港");
            A("tkM_EMPTY_RETURNED", "Empty returned", "Vide restitué", "Vacío devuelto", "Leer zurückgegeben", "空箱已还");
            A("tkColStep", "Step", "Étape", "Etapa", "Schritt", "节点");
            // Planned and Actual come twice: bare here and in tkActual, and with a colon in
            // tkPlannedC and tkActualC, where French adds a space before the colon.
            A("tkPlanned", "Planned", "Prévu", "Previsto", "Geplant", "计划");
            A("tkActual", "Actual", "Réel", "Real", "Ist", "实际");
            A("tkPlannedC", "Planned:", "Prévu :", "Previsto:", "Geplant:", "计划：");
            A("tkActualC", "Actual:", "Réel :", "Real:", "Ist:", "实际：");
            A("tkPlace", "Place", "Lieu", "Lugar", "Ort", "地点");

            // === The announced ETA ===
            A("tkEtaLine", "ETA: {0}", "ETA (arrivée prévue) : {0}", "ETA (llegada prevista): {0}", "ETA (voraussichtliche Ankunft): {0}", "预计到港：{0}");
            // Short form of tkEtaLine. The English keeps the abbreviation ETA without the
            // explanation that tkEtaLine adds in the other languages.
            A("tkEtaShort", "ETA {0}", "ETA {0}", "ETA {0}", "ETA {0}", "预计到港 {0}");
            // {0:+0;-0} has two sections, so positive values and zero use "+0" and negative values
            // use "-0". 3 gives "+3", -2 gives "-2" and 0 gives "+0". {1} receives the earlier
            // date; the Chinese text places {1} before {0}.
            A("tkEtaMoved", "ETA moved {0:+0;-0} days since {1}", "ETA décalée de {0:+0;-0} jours depuis le {1}", "ETA desplazada {0:+0;-0} días desde el {1}", "ETA um {0:+0;-0} Tage verschoben seit {1}", "预计到港时间自 {1} 起变动 {0:+0;-0} 天");
            A("tkEtaLogTip", "ETA history:", "Historique de l'ETA :", "Historial de la ETA:", "ETA-Verlauf:", "预计到港时间记录：");
            A("tkTyped", "typed", "saisi", "introducido", "eingegeben", "手动输入");
            // The Chinese text reverses the items. Given 2 and 5, English reads "2 of 5
            // containers", while the Chinese names the 5 first.
            A("tkPartial", "{0} of {1} containers", "{0} conteneurs sur {1}", "{0} de {1} contenedores", "{0} von {1} Containern", "{1} 个集装箱中的 {0} 个");
            // Both items receive dated steps, with {0} being the one that comes out earlier than
            // {1}.
            A("tkOrderWarn", "{0} is dated before {1}: check the dates.", "{0} est daté avant {1} : vérifiez les dates.", "{0} tiene fecha anterior a {1}: revise las fechas.", "{0} liegt vor {1}: Daten prüfen.", "{0} 的日期早于 {1}：请检查日期。");

            // === Free time / demurrage clock ===
            A("tkFreeTime", "Free time (from the arrival notice)", "Franchise (d'après l'avis d'arrivée)", "Días libres (según el aviso de llegada)", "Freizeit (laut Ankunftsmeldung)", "免费期（依到货通知）");
            // Demurrage, detention and storage are three separate counts, each with its own days
            // field. tkCombined offers a single count instead.
            A("tkDemurrage", "Demurrage (at the terminal), days:", "Surestaries (au terminal), jours :", "Demora (en la terminal), días:", "Demurrage (am Terminal), Tage:", "滞期费（码头内），天数：");
            A("tkDetention", "Detention (until the empty is returned), days:", "Détention (jusqu'au retour du vide), jours :", "Detención (hasta devolver el vacío), días:", "Detention (bis zur Leerrückgabe), Tage:", "滞箱费（至还空箱），天数：");
            A("tkStorage", "Port storage, days:", "Magasinage portuaire, jours :", "Almacenaje portuario, días:", "Hafenlagergeld, Tage:", "港口堆存费，天数：");
            A("tkCombined", "One count from discharge to empty return", "Un seul décompte du déchargement au retour du vide", "Un solo cómputo de la descarga a la devolución del vacío", "Eine Zählung von der Entladung bis zur Leerrückgabe", "从卸船到还空箱统一计算");
            // This text changes which day is last free. With discharge on day D and 5 free days,
            // counting D as day 1 makes D+4 the last free day; otherwise it is D+5.
            A("tkFirstDay", "The day of discharge counts as day 1", "Le jour du déchargement compte comme jour 1", "El día de descarga cuenta como día 1", "Der Entladetag zählt als Tag 1", "卸船当天计为第 1 天");
            // Short versions of tkCombined and tkFirstDay follow; they must keep the same meaning
            // as the long ones.
            A("tkCombinedShort", "One count to empty return", "Décompte unique", "Cómputo único", "Eine Zählung bis Leerrückgabe", "统一计算至还空箱");
            A("tkFirstDayShort", "Discharge day = day 1", "Jour du déchargement = jour 1", "Día de descarga = día 1", "Entladetag = Tag 1", "卸船当天计为第 1 天");
            A("tkRatePerDay", "Rate per container per day:", "Tarif par conteneur et par jour :", "Tarifa por contenedor y día:", "Satz pro Container und Tag:", "每箱每天费率：");
            A("tkFreeSource", "Taken from:", "Source :", "Fuente:", "Quelle:", "来源：");
            A("tkFreeDaysCol", "Free days", "Jours francs", "Días", "Freie Tage", "免费天数");
            A("tkRateCol", "Rate / day", "Tarif / jour", "Tarifa / día", "Satz / Tag", "日费率");
            // The text sets the rule for free days. It must be a whole number of 0 or more, and an
            // empty field means "not given", which is different from 0 free days. {0} receives the
            // rejected input.
            A("tkErrDays", "Free days: a whole number, 0 or more (leave it empty when not given): {0}",
                "Jours de franchise : un nombre entier, 0 ou plus (laisser vide si non indiqué) : {0}",
                "Días libres: un número entero, 0 o más (déjelo vacío si no se indica): {0}",
                "Freie Tage: ganze Zahl ab 0 (leer lassen, wenn nicht angegeben): {0}",
                "免费天数须为 0 或正整数（未提供时留空）：{0}");
            // Only negative rates are ruled out by this wording, so a rate of 0 reads as allowed.
            A("tkErrRate", "The rate per day cannot be negative: {0}",
                "Le tarif par jour ne peut pas être négatif : {0}",
                "La tarifa por día no puede ser negativa: {0}",
                "Der Tagessatz darf nicht negativ sein: {0}",
                "每日费率不能为负数：{0}");
            // The codes after tkClock_ are DEM, DET, DND and STO. DND's text names both charges
            // together, matching the single count described by tkCombined.
            A("tkClock_DEM", "Demurrage", "Surestaries", "Demora", "Demurrage", "滞期费");
            A("tkClock_DET", "Detention", "Détention", "Detención", "Detention", "滞箱费");
            A("tkClock_DND", "Demurrage and detention", "Surestaries et détention", "Demora y detención", "Demurrage und Detention", "滞期费和滞箱费");
            A("tkClock_STO", "Port storage", "Magasinage portuaire", "Almacenaje portuario", "Hafenlagergeld", "港口堆存费");
            // {0} receives a clock name, matching the tkClock_ texts in form. {1} receives the
            // days left and {2} the last free day.
            A("tkFreeLeft", "{0}: {1} free days left (last free day {2})", "{0} : encore {1} jours de franchise (dernier jour franc {2})", "{0}: quedan {1} días libres (último día libre {2})", "{0}: noch {1} freie Tage (letzter freier Tag {2})", "{0}：剩余 {1} 天免费期（最后免费日 {2}）");
            A("tkFreeOver", "{0}: {1} days over the free time since {2}", "{0} : {1} jours au-delà de la franchise depuis le {2}", "{0}: {1} días por encima de los días libres desde el {2}", "{0}: {1} Tage über der Freizeit seit {2}", "{0}：自 {2} 起超出免费期 {1} 天");
            // The multiplication is spelled out in the text itself. With 4, 75 and 3, {3} should
            // read 300 for the line to add up: "4 days × 75 × 3 containers = 300".
            A("tkFreeCost", "Estimated extra cost: {0} days × {1} × {2} containers = {3}", "Surcoût estimé : {0} jours × {1} × {2} conteneurs = {3}", "Sobrecoste estimado: {0} días × {1} × {2} contenedores = {3}", "Geschätzte Mehrkosten: {0} Tage × {1} × {2} Container = {3}", "预计额外费用：{0} 天 × {1} × {2} 个集装箱 = {3}");
            // Warns about a shipment marked final. tkReceivedUnder covers one already in stock and
            // adds that the extra cost is not included.
            A("tkFinalUnder", "This shipment is final, but the free time is exceeded: its landed cost may be too low.", "Cet envoi est définitif mais la franchise est dépassée : son coût de revient peut être sous-estimé.", "Este envío es definitivo, pero se han superado los días libres: su coste de importación puede ser demasiado bajo.", "Diese Sendung ist endgültig, aber die Freizeit ist überschritten: Ihre Einstandskosten können zu niedrig sein.", "此货运已定稿，但已超出免费期：其到岸成本可能偏低。");
            A("tkReceivedUnder", "This shipment is already in stock, but the free time is exceeded: its landed cost may be too low (the extra cost is not in it).", "Cet envoi est déjà entré en stock, mais la franchise est dépassée : son coût de revient peut être sous-estimé (le surcoût n'y figure pas).", "Este envío ya está en el inventario, pero se han superado los días libres: su coste de importación puede ser demasiado bajo (el sobrecoste no está incluido).", "Diese Sendung ist bereits eingelagert, aber die Freizeit ist überschritten: Ihre Einstandskosten können zu niedrig sein (die Mehrkosten sind nicht enthalten).", "此货运已入库，但已超出免费期：其到岸成本可能偏低（未包含额外费用）。");

            // === Containers tab of the Container desk ===
            A("tkColShipment", "Shipment", "Envoi", "Envío", "Sendung", "货运");
            A("tkColLine", "Line", "Compagnie", "Naviera", "Reederei", "船公司");
            A("tkColBl", "B/L", "Connaissement", "B/L", "B/L", "提单");
            A("tkColBoxes", "Containers", "Conteneurs", "Contenedores", "Container", "集装箱");
            A("tkColVessel", "Vessel / port", "Navire / port", "Buque / puerto", "Schiff / Hafen", "船舶/港口");
            A("tkColStatus", "Last status", "Dernier statut", "Último estado", "Letzter Status", "最新状态");
            A("tkColEta", "ETA", "ETA", "ETA", "ETA", "预计到港");
            A("tkColFree", "Free time", "Franchise", "Días libres", "Freizeit", "免费期");
            A("tkColUpdated", "Updated", "Mis à jour", "Actualizado", "Aktualisiert", "更新时间");
            // The phrase "delivered and closed" matches tkEmptyDone and tkCountDone, so a change
            // here should be repeated there.
            A("tkShowDone", "Show delivered and closed", "Afficher livrés et clos", "Mostrar entregados y cerrados", "Zugestellte und geschlossene zeigen", "显示已交付和已关闭");
            A("tkLineFilter", "Line:", "Compagnie :", "Naviera:", "Reederei:", "船公司：");
            A("tkAllLines", "All lines", "Toutes les compagnies", "Todas las navieras", "Alle Reedereien", "全部船公司");
            A("tkSearch", "Search:", "Rechercher :", "Buscar:", "Suchen:", "搜索：");
            A("tkOpen", "Open shipment", "Ouvrir l'envoi", "Abrir el envío", "Sendung öffnen", "打开货运");
            A("tkCloseTracking", "Stop following", "Ne plus suivre", "Dejar de seguir", "Nicht mehr verfolgen", "停止跟踪");
            // {0} receives the shipment and {1} the list name. Quote marks are localised: French «
            // » with inner spaces, Spanish «», German „“ and Chinese “”. The text promises that
            // tracking data stays on the shipment.
            A("tkAskClose", "Stop following {0}? It leaves the '{1}' list; its tracking data stays on the shipment.",
                "Ne plus suivre {0} ? Il quitte la liste « {1} » ; ses données de suivi restent sur l'envoi.",
                "¿Dejar de seguir {0}? Sale de la lista «{1}»; sus datos de seguimiento se quedan en el envío.",
                "{0} nicht mehr verfolgen? Die Sendung verlässt die Liste „{1}“; ihre Verfolgungsdaten bleiben erhalten.",
                "停止跟踪 {0}？它将从“{1}”列表中移除，追踪数据仍保留在货运中。");
            A("tkCopyList", "Copy for Excel (internal use)", "Copier pour Excel (usage interne)", "Copiar para Excel (uso interno)", "Für Excel kopieren (intern)", "复制到 Excel（内部使用）");
            // Takes four items. \r\n splits the text into three lines. Every language uses all
            // four, and in English {3} appears before {2}, so items are matched by number, not by
            // position.
            A("tkEmpty", "No container followed yet.\r\nTo follow one: {0} > open or create a shipment > '{1}': add the B/L or the containers, then click '{3}'.\r\nTo just look up a number, type it in '{2}' above.",
                "Aucun conteneur suivi pour l'instant.\r\nPour en suivre un : {0} > ouvrez ou créez un envoi > « {1} » : ajoutez le connaissement ou les conteneurs, puis cliquez sur « {3} ».\r\nPour un simple numéro, tapez-le dans « {2} » ci-dessus.",
                "Todavía no se sigue ningún contenedor.\r\nPara seguir uno: {0} > abra o cree un envío > «{1}»: añada el B/L o los contenedores y pulse «{3}».\r\nPara consultar solo un número, escríbalo arriba en «{2}».",
                "Noch kein Container in Verfolgung.\r\nZum Verfolgen: {0} > Sendung öffnen oder anlegen > „{1}“: B/L oder Container eintragen, dann auf „{3}“ klicken.\r\nFür eine einzelne Nummer: oben bei „{2}“ eingeben.",
                "尚未跟踪任何集装箱。\r\n要跟踪集装箱：{0} > 打开或新建一票货运 > “{1}”：填写提单号或集装箱号，然后点击“{3}”。\r\n只想查询一个号码：在上方“{2}”中输入即可。");
            A("tkEmptyFiltered", "Nothing matches the filters.", "Aucun envoi ne correspond aux filtres.", "Ningún envío coincide con los filtros.", "Keine Sendung entspricht den Filtern.", "没有符合筛选条件的货运。");
            // {0} receives a count and {1} a label to tick. \r\n separates the two lines.
            A("tkEmptyDone", "No shipment in transit.\r\n{0} delivered or closed: tick '{1}' to see them.",
                "Aucun envoi en transit.\r\n{0} livrés ou clos : cochez « {1} » pour les voir.",
                "Ningún envío en tránsito.\r\n{0} entregados o cerrados: marque «{1}» para verlos.",
                "Keine Sendung unterwegs.\r\n{0} zugestellt oder geschlossen: „{1}“ ankreuzen, um sie zu sehen.",
                "没有在途货运。\r\n已交付或已关闭 {0} 票：勾选“{1}”即可查看。");

            // === The quick-lookup desk (a number not attached to any shipment) ===
            A("tkQuickLabel", "Track a number:", "Consulter un numéro :", "Rastrear un número:", "Nummer nachsehen:", "追踪号码：");
            A("tkQuickBtn", "Open tracking page", "Ouvrir la page de suivi", "Abrir la página de seguimiento", "Verfolgungsseite öffnen", "打开追踪页面");
            // Promises that nothing is saved from a quick lookup, so that screen must not store
            // the number for this text to hold.
            A("tkQuickHint", "container, B/L or air waybill number - nothing is saved", "conteneur, connaissement ou LTA - rien n'est enregistré", "contenedor, B/L o guía aérea - no se guarda nada", "Container-, B/L- oder Luftfrachtbriefnummer - es wird nichts gespeichert", "集装箱号、提单号或空运单号 - 不保存任何内容");
            // {2} follows "page" with no space, so whatever fills it brings its own leading space.
            // tkQuickGuess does, which gives "… opening the X page (line guessed from the
            // container prefix, please check).".
            A("tkQuickOpen", "{0} copied - opening the {1} page{2}. Paste it there (Ctrl+V) if the page does not show it.",
                "{0} copié - ouverture de la page {1}{2}. Collez-le (Ctrl+V) si la page ne l'affiche pas.",
                "{0} copiado - se abre la página de {1}{2}. Péguelo (Ctrl+V) si la página no lo muestra.",
                "{0} kopiert - die Seite von {1} wird geöffnet{2}. Mit Strg+V einfügen, wenn die Seite die Nummer nicht zeigt.",
                "已复制 {0} - 正在打开 {1} 页面{2}。如果页面未显示该号码，请粘贴（Ctrl+V）。");
            // Used when no line can be inferred. It names the same public site as tkNoLink and
            // asks the user to paste the number there.
            A("tkQuickOpenTT", "{0} copied - the line is not known from this number yet: opening track-trace.com, which finds it. Paste it there (Ctrl+V).",
                "{0} copié - la compagnie n'est pas encore connue d'après ce numéro : ouverture de track-trace.com, qui la trouve. Collez-le (Ctrl+V).",
                "{0} copiado - la naviera aún no se conoce por este número: se abre track-trace.com, que la encuentra. Péguelo (Ctrl+V).",
                "{0} kopiert - die Reederei ist aus dieser Nummer noch nicht bekannt: track-trace.com wird geöffnet und findet sie. Mit Strg+V einfügen.",
                "已复制 {0} - 暂无法从该号码判断船公司：将打开 track-trace.com，由其查找。请粘贴（Ctrl+V）。");
            // Same check-digit wording as tkBoxBadCheck; only the closing question changes, here
            // to whether the page should open anyway.
            A("tkQuickBadCheck", "The check digit of {0} should be {1}. Check the number on the B/L or on the container door. Open the tracking page with this number anyway?",
                "Le chiffre de contrôle de {0} devrait être {1}. Vérifiez le numéro sur le connaissement ou sur la porte du conteneur. Ouvrir quand même la page de suivi avec ce numéro ?",
                "El dígito de control de {0} debería ser {1}. Compruebe el número en el B/L o en la puerta del contenedor. ¿Abrir de todos modos la página de seguimiento con este número?",
                "Die Prüfziffer von {0} müsste {1} sein. Nummer auf dem B/L oder an der Containertür prüfen. Die Verfolgungsseite trotzdem mit dieser Nummer öffnen?",
                "{0} 的校验位应为 {1}。请核对提单或箱门上的箱号。仍要用此号码打开追踪页面吗？");
            // Ends in ": " with a trailing space so the looked-up number can follow directly.
            // Given 3, it reads "Only the first of the 3 numbers pasted is looked up: ".
            A("tkQuickFirst", "Only the first of the {0} numbers pasted is looked up: ", "Seul le premier des {0} numéros collés est consulté : ", "Solo se consulta el primero de los {0} números pegados: ", "Nur die erste der {0} eingefügten Nummern wird nachgesehen: ", "只查询粘贴的 {0} 个号码中的第一个：");
            // Starts with a space and an opening parenthesis so it can attach to tkQuickOpen's
            // {2}. {0} fits the tkQuickBy texts, and {1} fits tkQuickAlso.
            A("tkQuickGuess", " (line guessed from {0}, please check{1})", " (compagnie déduite {0}, à vérifier{1})", " (naviera deducida {0}, compruébela{1})", " (Reederei nach {0} vermutet, bitte prüfen{1})", "（船公司根据{0}推断，请核对{1}）");
            // The French and German forms start with "du" and "dem" so they read on after
            // "déduite" and "nach" in tkQuickGuess.
            A("tkQuickByBox", "the container prefix", "du préfixe du conteneur", "del prefijo del contenedor", "dem Containerpräfix", "集装箱前缀");
            A("tkQuickByBl", "the B/L number", "du numéro de connaissement", "del número de B/L", "der B/L-Nummer", "提单号");
            // English starts with "; " and French with " ; ", with no further lead-in. The text
            // therefore attaches straight after "please check", as in "please check; also
            // possible: …".
            A("tkQuickAlso", "; also possible: {0}", " ; possible aussi : {0}", "; también posible: {0}", "; auch möglich: {0}", "；也可能是：{0}");
            // {0} receives the text that matched none of the three number shapes. This is the last
            // outcome the quick lookup describes.
            A("tkQuickWhat", "{0}: not recognised as a container, B/L or air waybill number.",
                "{0} : ni un numéro de conteneur, ni un connaissement, ni une LTA.",
                "{0}: no se reconoce como número de contenedor, de B/L ni de guía aérea.",
                "{0}: weder als Container-, B/L- noch als Luftfrachtbriefnummer erkannt.",
                "{0}：无法识别为集装箱号、提单号或空运单号。");

            // === The tab header ===
            A("tkCount", "{0} shipments in transit", "{0} envois en transit", "{0} envíos en tránsito", "{0} Sendungen unterwegs", "{0} 票在途货运");
            // Lowercase start and a trailing count so it can follow tkCount in a header, as in "7
            // shipments in transit" next to "delivered or closed: 2".
            A("tkCountDone", "delivered or closed: {0}", "livrés ou clos : {0}", "entregados o cerrados: {0}", "zugestellt oder geschlossen: {0}", "已交付或已关闭：{0}");

            // === The free-time columns ===
            A("tkDaysShort", "{0:+0;-0} d", "{0:+0;-0} j", "{0:+0;-0} d", "{0:+0;-0} T", "{0:+0;-0} 天");
            // Unlike tkDaysShort, which shows a sign through {0:+0;-0}, the left and over forms
            // take an unsigned count. The day abbreviation is localised: d, j, T and 天.
            A("tkFreeLeftShort", "{0} d left", "{0} j restants", "quedan {0} d", "noch {0} T", "剩余 {0} 天");
            A("tkFreeOverShort", "over {0} d", "dépassée de {0} j", "excedido {0} d", "{0} T überschritten", "超期 {0} 天");
        }
    }
}
