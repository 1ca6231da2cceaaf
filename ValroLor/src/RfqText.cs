/*
 * Supplies the text of the request-for-quotation screens in several languages. A table of
 * pipe-separated lines, each holding a key and five renderings, is split, and each entry is passed
 * to L.A with "rfq." put in front of its key; three more entries are then passed whole. The table
 * is handed over on demand: T calls Add before every lookup through L.T, and the static added flag
 * makes every call after the first return at once. F builds on T and uses the text it returns as a
 * string.Format pattern. Callers therefore use bare keys and never need to call Add themselves.
 */
using System;

namespace ValroLor {

    // The wording of the buying workflow in the six languages, added to L at
    // first use.
    internal static class RfqText {

        /// <summary>
        /// Shared by every caller for the life of the process. It starts false, Add sets it to true
        /// on its first run, and nothing in this class ever sets it back. So the body of Add that
        /// registers the wording is entered at most once.
        /// </summary>
        private static bool added;

        // The wording for a key in the user's language (English if untranslated).
        internal static string T(string key) {
            // Runs on every lookup, not only the first; after the first pass it costs a single
            // flag test. Without this call, a lookup made before anything else had called Add
            // would reach L.T with a key that had not yet been passed to L.A.
            Add();
            // The prefix added here must match the one Add puts on each key, so callers pass the
            // bare key: T("empty") looks up "rfq.empty". A key that already carries the prefix
            // would become "rfq.rfq.empty", and Add never registers that. What comes back for a
            // key that was never registered is decided by L.T, not here.
            return L.T("rfq." + key);
        }

        // The wording for a key, with its {0}, {1}... filled in.
        internal static string F(string key, params object[] values) {
            // The text from T is the format pattern, and values fill its numbered slots by index.
            // Example: if T("requestCount") returns "Request ({0})", then F("requestCount", 3)
            // gives "Request (3)". string.Format ignores extra values. It throws FormatException
            // when the pattern names an index with no value, for example F("sendTitle") with no
            // arguments. Translations may put the slots in a different order: the Chinese
            // "confirmSend" uses {2} before {1} and {0}. So callers must pass values by slot
            // number, not by word order, and every translation of a key must use the same slots.
            return string.Format(T(key), values);
        }

        // Registers the wording once: key | English | French | Spanish |
        // German | Chinese.
        internal static void Add() {
            // After the first call this returns at once. As a result, the many calls that T makes
            // re-register nothing and add nothing twice.
            if (added) return;
            // The flag is set before any wording is passed on, not after the loop. If an exception
            // is thrown during registration, for example by a malformed line, later calls return
            // here and do not try again.
            added = true;
            // Each string must hold exactly six fields split by '|': the bare key, then the five
            // renderings in the order the comment on Add gives. The text itself cannot contain
            // '|', because an extra bar would shift every later field. Most singular cases are
            // separate keys without a count slot, chosen by the caller. For example,
            // "listAddedOne" is used for one line and "listAdded" takes {0} lines and {1} for the
            // request size. "listTypedOne"/"listTypedMany", "listLeftOutOne"/"listLeftOut" and
            // "listMergedOne"/"listMerged" follow the same pattern. Escapes such as \r\n in
            // "confirmSend" and "listSaved" are real line breaks in the text. Keys with identical
            // English text, such as "brand" and "filterBrand", are still separate entries.
            string[] wording = new string[] {
                // Reaching a linked supplier Desk enquiry
                "openDesk|Open Supplier Desk buying|Ouvrir les achats de l’espace fournisseurs|Abrir compras en el portal de proveedores|Lieferantenbereich Einkauf öffnen|打开供应商工作台采购页",
                "openLinkedDesk|Open linked Supplier Desk enquiry|Ouvrir la demande liée dans l’espace fournisseurs|Abrir la consulta vinculada en el portal de proveedores|Verknüpfte Anfrage im Lieferantenbereich öffnen|打开供应商工作台中关联的询价",
                "linkedMissing|The linked Supplier Desk enquiry could not be opened.|La demande liée dans l’espace fournisseurs n’a pas pu être ouverte.|No se pudo abrir la consulta vinculada en el portal de proveedores.|Die verknüpfte Anfrage konnte nicht geöffnet werden.|无法打开关联的供应商工作台询价。",
                "linkedHistory|Archived Parts Finder request. This saved copy is read-only.|Demande archivée de la recherche de pièces. Copie en lecture seule.|Solicitud archivada del buscador de piezas. Copia de solo lectura.|Archivierte Anfrage aus der Teilesuche. Diese Kopie ist schreibgeschützt.|零件查找器的归档询价。此已保存副本仅供查看。",
                "unlinkedCurrent|This enquiry has no linked Parts Finder request. Your current Finder request is shown below.|Aucune demande de la recherche de pièces n’est liée à cette demande fournisseur. Votre demande en cours est affichée ci-dessous.|Esta consulta no tiene una solicitud vinculada del buscador de piezas. A continuación se muestra la solicitud actual.|Für diese Lieferantenanfrage gibt es keine verknüpfte Teilesuche-Anfrage. Unten sehen Sie Ihre aktuelle Anfrage.|本询价未关联零件查找器中的询价。下方显示您当前的查找器询价。",
                "pickLinked|Choose a linked Parts Finder request|Choisir une demande liée dans la recherche de pièces|Elegir una solicitud vinculada del buscador de piezas|Verknüpfte Anfrage aus der Teilesuche wählen|选择关联的零件查找器询价",
                "openLinked|Open request|Ouvrir la demande|Abrir solicitud|Anfrage öffnen|打开询价",
                // The Parts Finder button and its menu of ways to add to the request.
                "addToRequest|Add to request|Ajouter à la demande|Añadir a la solicitud|Zur Anfrage|加入询价",
                "requestCount|Request ({0})|Demande ({0})|Solicitud ({0})|Anfrage ({0})|询价单（{0}）",
                "addListToRequest|Add list to request|Ajouter la liste à la demande|Añadir la lista a la solicitud|Liste zur Anfrage|整个清单加入询价",
                "listAdded|{0} lines added to the request. Check the quantities in Request ({1}).|{0} lignes ajoutées à la demande. Vérifiez les quantités dans Demande ({1}).|{0} líneas añadidas a la solicitud. Revise las cantidades en Solicitud ({1}).|{0} Zeilen zur Anfrage hinzugefügt. Mengen in Anfrage ({1}) prüfen.|已将 {0} 行加入询价。请在询价单（{1}）中核对数量。",
                "listTyped|{0} lines added to the request; {1} of them are not in your catalogues and were added as typed - check their brand in the request.|{0} lignes ajoutées à la demande ; {1} ne sont pas dans vos catalogues et ont été ajoutées telles quelles - vérifiez leur marque dans la demande.|{0} líneas añadidas a la solicitud; {1} no están en sus catálogos y se añadieron tal como están escritas: revise su marca en la solicitud.|{0} Zeilen zur Anfrage hinzugefügt; {1} davon sind nicht in Ihren Katalogen und wurden wie eingegeben übernommen - Marke in der Anfrage prüfen.|已将 {0} 行加入询价；其中 {1} 行不在您的目录中，已按原样加入——请在询价单中核对其品牌。",
                "listLeftOut|{0} lines with several matches were left out: click the right result, then press Add to request.|{0} lignes avec plusieurs résultats n'ont pas été ajoutées : cliquez sur le bon résultat, puis sur Ajouter à la demande.|{0} líneas con varias coincidencias no se añadieron: haga clic en el resultado correcto y pulse Añadir a la solicitud.|{0} Zeilen mit mehreren Treffern wurden ausgelassen: den richtigen Treffer anklicken, dann Zur Anfrage drücken.|{0} 行有多个匹配项，未加入：请点击正确的结果，再点击“加入询价”。",
                "listNothing|The Parts list has no line to add. Look up a list first.|La liste de pièces n'a aucune ligne à ajouter. Recherchez d'abord une liste.|La lista de piezas no tiene líneas que añadir. Busque primero una lista.|Die Teileliste hat keine Zeile zum Hinzufügen. Zuerst eine Liste suchen.|零件清单中没有可加入的行。请先查询清单。",
                "listAddedOne|1 line added to the request. Check the quantity in Request ({0}).|1 ligne ajoutée à la demande. Vérifiez la quantité dans Demande ({0}).|1 línea añadida a la solicitud. Revise la cantidad en Solicitud ({0}).|1 Zeile zur Anfrage hinzugefügt. Menge in Anfrage ({0}) prüfen.|已将 1 行加入询价。请在询价单（{0}）中核对数量。",
                "listMergedOne|1 line was already in the request: its quantity was added.|1 ligne était déjà dans la demande : sa quantité a été ajoutée.|1 línea ya estaba en la solicitud: se sumó su cantidad.|1 Zeile war schon in der Anfrage: ihre Menge wurde hinzugezählt.|有 1 行已在询价中：已累加其数量。",
                "listMerged|{0} lines were already in the request: their quantities were added.|{0} lignes étaient déjà dans la demande : leurs quantités ont été ajoutées.|{0} líneas ya estaban en la solicitud: se sumaron sus cantidades.|{0} Zeilen waren schon in der Anfrage: ihre Mengen wurden hinzugezählt.|有 {0} 行已在询价中：已累加其数量。",
                "listTypedOne|1 of them is not in your catalogues and was added as typed (orange in Request) - check its brand there.|1 d'entre elles n'est pas dans vos catalogues et a été ajoutée telle quelle (en orange dans Demande) - vérifiez sa marque.|1 de ellas no está en sus catálogos y se añadió tal como está escrita (en naranja en Solicitud): revise su marca.|1 davon ist nicht in Ihren Katalogen und wurde wie eingegeben übernommen (orange in Anfrage) - Marke dort prüfen.|其中 1 行不在您的目录中，已按原样加入（询价单中为橙色）——请核对其品牌。",
                "listTypedMany|{0} of them are not in your catalogues and were added as typed (orange in Request) - check their brand there.|{0} d'entre elles ne sont pas dans vos catalogues et ont été ajoutées telles quelles (en orange dans Demande) - vérifiez leur marque.|{0} de ellas no están en sus catálogos y se añadieron tal como están escritas (en naranja en Solicitud): revise su marca.|{0} davon sind nicht in Ihren Katalogen und wurden wie eingegeben übernommen (orange in Anfrage) - Marke dort prüfen.|其中 {0} 行不在您的目录中，已按原样加入（询价单中为橙色）——请核对其品牌。",
                "listLeftOutOne|1 line with several matches was left out: click the right result, then press Add to request.|1 ligne avec plusieurs résultats n'a pas été ajoutée : cliquez sur le bon résultat, puis sur Ajouter à la demande.|1 línea con varias coincidencias no se añadió: haga clic en el resultado correcto y pulse Añadir a la solicitud.|1 Zeile mit mehreren Treffern wurde ausgelassen: den richtigen Treffer anklicken, dann Zur Anfrage drücken.|有 1 行有多个匹配项，未加入：请点击正确的结果，再点击“加入询价”。",
                // What an orange line in the request means.
                "typedTip|Not found in your catalogues: added as typed. Check the brand and the reference.|Introuvable dans vos catalogues : ajoutée telle quelle. Vérifiez la marque et la référence.|No está en sus catálogos: añadida tal como está escrita. Revise la marca y la referencia.|Nicht in Ihren Katalogen: wie eingegeben übernommen. Marke und Referenz prüfen.|不在您的目录中：已按原样加入。请核对品牌和零件号。",
                "typedNote|Orange lines were not found in your catalogues and were added as typed: check their brand and reference before sending.|Les lignes en orange sont introuvables dans vos catalogues et ont été ajoutées telles quelles : vérifiez leur marque et leur référence avant l'envoi.|Las líneas en naranja no están en sus catálogos y se añadieron tal como están escritas: revise su marca y referencia antes de enviar.|Orange Zeilen sind nicht in Ihren Katalogen und wurden wie eingegeben übernommen: Marke und Referenz vor dem Senden prüfen.|橙色行不在您的目录中，已按原样加入：发送前请核对其品牌和零件号。",
                // The Request window and sending it.
                "askQty|Quantity of {0} to request:|Quantité de {0} à demander :|Cantidad de {0} a solicitar:|Anzufragende Menge für {0}:|{0} 的询价数量：",
                "badQty|Type a quantity above zero, for example 10.|Saisissez une quantité supérieure à zéro, par exemple 10.|Escriba una cantidad mayor que cero, por ejemplo 10.|Geben Sie eine Menge über null ein, z. B. 10.|请输入大于零的数量，例如 10。",
                "noAccess|Requests for quotation need the Purchasing plan and permission to write purchases.|Les demandes de prix nécessitent l'offre Achats et le droit de modifier les achats.|Las solicitudes de cotización requieren el plan Compras y permiso para modificar compras.|Preisanfragen erfordern den Einkaufsplan und Schreibrechte für den Einkauf.|询价需要采购套餐和采购写入权限。",
                "requestTitle|Request for quotation|Demande de prix|Solicitud de cotización|Preisanfrage|询价单",
                "notSentYet|not sent yet|pas encore envoyée|aún no enviada|noch nicht gesendet|尚未发送",
                "empty|The request is empty. In the Parts Finder, pick a part and press \"Add to request\".|La demande est vide. Dans la recherche de pièces, choisissez une pièce puis « Ajouter à la demande ».|La solicitud está vacía. En el buscador de piezas, elija una pieza y pulse «Añadir a la solicitud».|Die Anfrage ist leer. Wählen Sie im Teilefinder ein Teil und klicken Sie auf „Zur Anfrage“.|询价单为空。请在配件查询中选择配件后点击“加入询价”。",
                "brand|Brand|Marque|Marca|Marke|品牌",
                "reference|Reference|Référence|Referencia|Teilenummer|零件号",
                "partName|Part name|Désignation|Descripción|Bezeichnung|名称",
                "qty|Qty|Qté|Cant.|Menge|数量",
                "unit|Unit|Unité|Unidad|Einheit|单位",
                "deliverTo|Deliver to|Livrer à|Entregar en|Lieferung nach|交货地点",
                "replyBy|Reply by|Réponse avant le|Responder antes del|Antwort bis|回复截止",
                "notes|Notes for suppliers|Remarques pour les fournisseurs|Notas para los proveedores|Hinweise für Lieferanten|给供应商的备注",
                "removeLine|Remove line|Retirer la ligne|Quitar línea|Position entfernen|删除行",
                "clear|Clear request|Vider la demande|Vaciar solicitud|Anfrage leeren|清空询价单",
                "clearAsk|Remove all lines from this request?|Retirer toutes les lignes de cette demande ?|¿Quitar todas las líneas de esta solicitud?|Alle Positionen dieser Anfrage entfernen?|删除此询价单的所有行？",
                "excel|Save as Excel…|Enregistrer en Excel…|Guardar en Excel…|Als Excel speichern…|另存为 Excel…",
                "chooseSend|Choose suppliers and send…|Choisir les fournisseurs et envoyer…|Elegir proveedores y enviar…|Lieferanten wählen und senden…|选择供应商并发送…",
                "close|Close|Fermer|Cerrar|Schließen|关闭",
                "sendTitle|Send request {0}|Envoyer la demande {0}|Enviar solicitud {0}|Anfrage {0} senden|发送询价单 {0}",
                "from|From|De|De|Von|发件人",
                "noAccount|No e-mail account yet: set up the mailbox the requests go out from.|Aucun compte e-mail : configurez la boîte d'envoi des demandes.|Aún no hay cuenta de correo: configure el buzón desde el que salen las solicitudes.|Noch kein E-Mail-Konto: Richten Sie das Postfach ein, von dem die Anfragen gesendet werden.|尚未设置邮箱：请设置用于发送询价的邮箱。",
                "account|E-mail account…|Compte e-mail…|Cuenta de correo…|E-Mail-Konto…|邮箱账户…",
                "filterBrand|Brand|Marque|Marca|Marke|品牌",
                "filterType|Supplier type|Type de fournisseur|Tipo de proveedor|Lieferantentyp|供应商类型",
                "typeAll|All|Tous|Todos|Alle|全部",
                "typeMakers|Makers and OE suppliers|Fabricants et première monte|Fabricantes y equipo original|Hersteller und Erstausrüster|制造商和原装配套",
                "typeAuthorized|Authorized distributors|Distributeurs agréés|Distribuidores autorizados|Autorisierte Händler|授权经销商",
                "typeResellers|Resellers|Revendeurs|Revendedores|Wiederverkäufer|转售商",
                "onlyEmail|Only with an e-mail|Seulement avec e-mail|Solo con correo|Nur mit E-Mail|仅显示有邮箱的",
                "company|Company|Société|Empresa|Firma|公司",
                "country|Country|Pays|País|Land|国家",
                "type|Type|Type|Tipo|Typ|类型",
                "brands|Brands|Marques|Marcas|Marken|品牌",
                "email|E-mail|E-mail|Correo|E-Mail|邮箱",
                "whatsapp|WhatsApp|WhatsApp|WhatsApp|WhatsApp|WhatsApp",
                "wechat|WeChat|WeChat|WeChat|WeChat|微信",
                "phone|Phone|Téléphone|Teléfono|Telefon|电话",
                "lastRequest|Last request|Dernière demande|Última solicitud|Letzte Anfrage|上次询价",
                "result|Result|Résultat|Resultado|Ergebnis|结果",
                "selectAll|Tick all|Tout cocher|Marcar todos|Alle wählen|全选",
                "selectNone|Tick none|Tout décocher|Desmarcar todos|Keine wählen|全不选",
                "contacts|Contacts…|Contacts…|Contactos…|Kontakte…|联系方式…",
                "addSupplier|Add supplier…|Ajouter un fournisseur…|Añadir proveedor…|Lieferant hinzufügen…|添加供应商…",
                "findContacts|Find contacts|Trouver les contacts|Buscar contactos|Kontakte finden|查找联系方式",
                "doNotContact|Do not contact|Ne pas contacter|No contactar|Nicht kontaktieren|不再联系",
                "language|Language|Langue|Idioma|Sprache|语言",
                "languageAuto|By supplier's country|Selon le pays du fournisseur|Según el país del proveedor|Nach Land des Lieferanten|按供应商国家",
                "attachExcel|Attach the list as Excel|Joindre la liste en Excel|Adjuntar la lista en Excel|Liste als Excel anhängen|附上 Excel 清单",
                "quoteLink|Add an online quote link (Supplier Desk)|Ajouter un lien de réponse en ligne (Espace fournisseurs)|Añadir un enlace de cotización en línea (Proveedores)|Online-Angebotslink hinzufügen (Lieferanten)|添加在线报价链接（供应商工作台）",
                "quoteLinkOff|Online quote links need the Supplier Desk (Purchasing plan, signed in).|Les liens en ligne nécessitent l'Espace fournisseurs (offre Achats, connecté).|Los enlaces en línea requieren Proveedores (plan Compras, con sesión).|Online-Links erfordern den Lieferantenbereich (Einkaufsplan, angemeldet).|在线链接需要供应商工作台（采购套餐并已登录）。",
                "preview|Preview for {0}|Aperçu pour {0}|Vista previa para {0}|Vorschau für {0}|{0} 的预览",
                "previewNone|Tick or select a supplier to see the message.|Cochez ou choisissez un fournisseur pour voir le message.|Marque o elija un proveedor para ver el mensaje.|Wählen Sie einen Lieferanten, um die Nachricht zu sehen.|勾选或选择供应商以查看邮件。",
                "summary|Ticked: {0} suppliers — {1} by e-mail, {2} by WhatsApp / WeChat only|Cochés : {0} fournisseurs — {1} par e-mail, {2} par WhatsApp / WeChat seulement|Marcados: {0} proveedores — {1} por correo, {2} solo por WhatsApp / WeChat|Gewählt: {0} Lieferanten — {1} per E-Mail, {2} nur per WhatsApp / WeChat|已勾选：{0} 家供应商 — {1} 家通过邮件，{2} 家仅通过 WhatsApp / 微信",
                "sendEmails|Send e-mails|Envoyer les e-mails|Enviar correos|E-Mails senden|发送邮件",
                "chat|WhatsApp / WeChat…|WhatsApp / WeChat…|WhatsApp / WeChat…|WhatsApp / WeChat…|WhatsApp / 微信…",
                "cancel|Cancel|Annuler|Cancelar|Abbrechen|取消",
                "sending|Sending {0} of {1}…|Envoi {0} sur {1}…|Enviando {0} de {1}…|Sende {0} von {1}…|正在发送 {0} / {1}…",
                "confirmSend|Send request {0} by e-mail to {1} suppliers from {2}?\r\n\r\nEach supplier gets its own e-mail; none sees the others.|Envoyer la demande {0} par e-mail à {1} fournisseurs depuis {2} ?\r\n\r\nChaque fournisseur reçoit son propre e-mail ; aucun ne voit les autres.|¿Enviar la solicitud {0} por correo a {1} proveedores desde {2}?\r\n\r\nCada proveedor recibe su propio correo; ninguno ve a los demás.|Anfrage {0} per E-Mail an {1} Lieferanten von {2} senden?\r\n\r\nJeder Lieferant erhält eine eigene E-Mail; keiner sieht die anderen.|从 {2} 向 {1} 家供应商发送询价单 {0}？\r\n\r\n每家供应商收到单独的邮件，互相看不到。",
                "tooMany|At most {0} suppliers per sending: untick some and send the rest afterwards.|Au plus {0} fournisseurs par envoi : décochez-en et envoyez le reste ensuite.|Como máximo {0} proveedores por envío: desmarque algunos y envíe el resto después.|Höchstens {0} Lieferanten pro Versand: Wählen Sie einige ab und senden Sie den Rest danach.|每次最多发送 {0} 家：请取消部分勾选，之后再发送其余的。",
                "noneTicked|Tick at least one supplier with an e-mail address.|Cochez au moins un fournisseur avec une adresse e-mail.|Marque al menos un proveedor con correo.|Wählen Sie mindestens einen Lieferanten mit E-Mail-Adresse.|请至少勾选一家有邮箱的供应商。",
                "sentOk|Sent ✓|Envoyé ✓|Enviado ✓|Gesendet ✓|已发送 ✓",
                "notSent|Not sent: {0}|Non envoyé : {0}|No enviado: {0}|Nicht gesendet: {0}|未发送：{0}",
                "doneSummary|Sent to {0} of {1} suppliers.|Envoyé à {0} fournisseurs sur {1}.|Enviado a {0} de {1} proveedores.|An {0} von {1} Lieferanten gesendet.|已发送给 {1} 家中的 {0} 家供应商。",
                "doneCopies|A copy of each e-mail is in your Sent folder ({0}).|Une copie de chaque e-mail est dans votre dossier Envoyés ({0}).|Hay una copia de cada correo en su carpeta Enviados ({0}).|Eine Kopie jeder E-Mail liegt in Ihrem Ordner „Gesendet“ ({0}).|每封邮件的副本已存入“已发送”文件夹（{0}）。",
                "doneReplies|Replies will arrive in your mailbox.|Les réponses arriveront dans votre boîte mail.|Las respuestas llegarán a su buzón.|Antworten kommen in Ihr Postfach.|回复将发送到您的邮箱。",
                "failLogin|The mailbox refused the address or password. Use the password of this mailbox (IONOS: the e-mail password, not your IONOS customer login; Gmail: an app password).|La boîte mail a refusé l'adresse ou le mot de passe. Utilisez le mot de passe de cette boîte (IONOS : le mot de passe e-mail, pas celui du compte client ; Gmail : un mot de passe d'application).|El buzón rechazó la dirección o la contraseña. Use la contraseña de este buzón (IONOS: la del correo, no la de cliente; Gmail: una contraseña de aplicación).|Das Postfach hat Adresse oder Passwort abgelehnt. Verwenden Sie das Passwort dieses Postfachs (IONOS: das E-Mail-Passwort, nicht das Kundenkonto; Gmail: ein App-Passwort).|邮箱拒绝了地址或密码。请使用该邮箱的密码（IONOS：邮箱密码，而不是客户账户密码；Gmail：应用专用密码）。",
                "failNetwork|The mail server could not be reached ({0}). Check the internet connection; if port 465 is blocked on your network, use port 587 with STARTTLS.|Le serveur mail est injoignable ({0}). Vérifiez la connexion ; si le port 465 est bloqué sur votre réseau, utilisez le port 587 avec STARTTLS.|No se pudo contactar con el servidor ({0}). Revise la conexión; si el puerto 465 está bloqueado, use el 587 con STARTTLS.|Der Mailserver ist nicht erreichbar ({0}). Prüfen Sie die Verbindung; ist Port 465 gesperrt, nutzen Sie Port 587 mit STARTTLS.|无法连接邮件服务器（{0}）。请检查网络；如果 465 端口被封锁，请使用 587 端口和 STARTTLS。",
                "failRefused|The mail server did not accept the e-mail: {0}|Le serveur mail n'a pas accepté l'e-mail : {0}|El servidor no aceptó el correo: {0}|Der Mailserver hat die E-Mail nicht angenommen: {0}|邮件服务器未接受该邮件：{0}",
                "failRecipient|address refused by the server|adresse refusée par le serveur|dirección rechazada por el servidor|Adresse vom Server abgelehnt|地址被服务器拒绝",
                "accountTitle|E-mail account for requests|Compte e-mail des demandes|Cuenta de correo para solicitudes|E-Mail-Konto für Anfragen|询价邮箱账户",
                "accountIntro|Requests go out directly from your business mailbox (IONOS, Namecheap Private Email, Gmail…). Replies come back to it. The password stays on this computer, encrypted for your Windows user.|Les demandes partent directement de votre boîte professionnelle (IONOS, Namecheap Private Email, Gmail…). Les réponses y reviennent. Le mot de passe reste sur cet ordinateur, chiffré pour votre utilisateur Windows.|Las solicitudes salen directamente de su buzón profesional (IONOS, Namecheap Private Email, Gmail…). Las respuestas vuelven a él. La contraseña se queda en este equipo, cifrada para su usuario de Windows.|Anfragen werden direkt von Ihrem geschäftlichen Postfach gesendet (IONOS, Namecheap Private Email, Gmail …). Antworten kommen dorthin zurück. Das Passwort bleibt verschlüsselt auf diesem Computer für Ihren Windows-Benutzer.|询价直接从您的企业邮箱（IONOS、Namecheap Private Email、Gmail 等）发出，回复也会回到该邮箱。密码仅加密保存在本电脑上您的 Windows 用户下。",
                "yourEmail|Your e-mail address|Votre adresse e-mail|Su dirección de correo|Ihre E-Mail-Adresse|您的邮箱地址",
                "yourName|Name shown to suppliers|Nom affiché aux fournisseurs|Nombre que ven los proveedores|Name für Lieferanten|向供应商显示的名称",
                "password|Mailbox password|Mot de passe de la boîte|Contraseña del buzón|Postfach-Passwort|邮箱密码",
                "detect|Detect settings|Détecter les réglages|Detectar ajustes|Einstellungen erkennen|自动检测设置",
                "detected|Detected: {0}|Détecté : {0}|Detectado: {0}|Erkannt: {0}|已检测：{0}",
                "detectUnknown|Provider not recognised: fill in the server settings from your mail provider.|Fournisseur non reconnu : saisissez les réglages serveur de votre fournisseur mail.|Proveedor no reconocido: escriba los ajustes del servidor de su proveedor.|Anbieter nicht erkannt: Tragen Sie die Servereinstellungen Ihres Anbieters ein.|未识别的邮件服务商：请填写服务商提供的服务器设置。",
                "forwardingOnly|This domain only forwards e-mail (Namecheap forwarding): it has no mailbox to send from. Use a real mailbox, for example on Namecheap Private Email or IONOS.|Ce domaine ne fait que transférer les e-mails (redirection Namecheap) : il n'a pas de boîte d'envoi. Utilisez une vraie boîte, par exemple Namecheap Private Email ou IONOS.|Este dominio solo reenvía correo (reenvío de Namecheap): no tiene buzón para enviar. Use un buzón real, por ejemplo Namecheap Private Email o IONOS.|Diese Domain leitet E-Mails nur weiter (Namecheap-Weiterleitung) und hat kein Postfach zum Senden. Nutzen Sie ein echtes Postfach, z. B. Namecheap Private Email oder IONOS.|该域名只做邮件转发（Namecheap 转发），没有可发信的邮箱。请使用真实邮箱，例如 Namecheap Private Email 或 IONOS。",
                "gmailAppPassword|Gmail needs an app password (Google account > Security > App passwords), not your normal password.|Gmail demande un mot de passe d'application (compte Google > Sécurité > Mots de passe des applications).|Gmail necesita una contraseña de aplicación (cuenta de Google > Seguridad > Contraseñas de aplicaciones).|Gmail benötigt ein App-Passwort (Google-Konto > Sicherheit > App-Passwörter).|Gmail 需要应用专用密码（Google 账户 > 安全性 > 应用专用密码）。",
                "microsoftOAuth|Microsoft 365 and Outlook.com mailboxes need a Microsoft sign-in this program does not support: use another mailbox (IONOS, Namecheap Private Email, Gmail…).|Les boîtes Microsoft 365 et Outlook.com demandent une connexion Microsoft que ce programme ne gère pas : utilisez une autre boîte (IONOS, Namecheap Private Email, Gmail…).|Los buzones de Microsoft 365 y Outlook.com requieren un inicio de sesión de Microsoft que este programa no admite: use otro buzón (IONOS, Namecheap Private Email, Gmail…).|Postfächer von Microsoft 365 und Outlook.com verlangen eine Microsoft-Anmeldung, die dieses Programm nicht unterstützt: Verwenden Sie ein anderes Postfach (IONOS, Namecheap Private Email, Gmail …).|Microsoft 365 和 Outlook.com 邮箱需要本程序不支持的 Microsoft 登录方式：请使用其他邮箱（IONOS、Namecheap Private Email、Gmail 等）。",
                "servers|Server settings|Réglages serveur|Ajustes del servidor|Servereinstellungen|服务器设置",
                "smtpServer|Sending server (SMTP)|Serveur d'envoi (SMTP)|Servidor de salida (SMTP)|Postausgang (SMTP)|发信服务器（SMTP）",
                "imapServer|Incoming server (IMAP)|Serveur de réception (IMAP)|Servidor de entrada (IMAP)|Posteingang (IMAP)|收信服务器（IMAP）",
                "port|Port|Port|Puerto|Port|端口",
                "security|Security|Sécurité|Seguridad|Sicherheit|加密",
                "loginName|Login name (if not the address)|Identifiant (si différent de l'adresse)|Usuario (si no es la dirección)|Anmeldename (falls nicht die Adresse)|登录名（如与地址不同）",
                "saveSent|Keep a copy in my Sent folder|Garder une copie dans Envoyés|Guardar una copia en Enviados|Kopie in „Gesendet“ ablegen|在“已发送”中保留副本",
                "testSend|Send a test e-mail to myself|M'envoyer un e-mail de test|Enviarme un correo de prueba|Test-E-Mail an mich senden|给自己发送测试邮件",
                "testing|Sending the test e-mail…|Envoi de l'e-mail de test…|Enviando el correo de prueba…|Test-E-Mail wird gesendet…|正在发送测试邮件…",
                "testOk|Test e-mail sent to {0}. Check your inbox.|E-mail de test envoyé à {0}. Vérifiez votre boîte de réception.|Correo de prueba enviado a {0}. Revise su bandeja de entrada.|Test-E-Mail an {0} gesendet. Prüfen Sie Ihren Posteingang.|测试邮件已发送至 {0}，请查看收件箱。",
                "testSubject|Example Parts Tools: test e-mail|Example Parts Tools : e-mail de test|Example Parts Tools: correo de prueba|Example Parts Tools: Test-E-Mail|Example Parts Tools：测试邮件",
                "testBody|This test e-mail shows that parts requests can be sent from this mailbox.|Cet e-mail de test montre que les demandes de pièces peuvent partir de cette boîte.|Este correo de prueba muestra que las solicitudes de piezas pueden salir de este buzón.|Diese Test-E-Mail zeigt, dass Teileanfragen von diesem Postfach gesendet werden können.|此测试邮件表明可以从该邮箱发送配件询价。",
                "save|Save|Enregistrer|Guardar|Speichern|保存",
                "removeAccount|Remove account|Supprimer le compte|Quitar cuenta|Konto entfernen|删除账户",
                "removeAccountAsk|Remove this e-mail account and its password from this computer?|Supprimer ce compte e-mail et son mot de passe de cet ordinateur ?|¿Quitar esta cuenta y su contraseña de este equipo?|Dieses E-Mail-Konto und sein Passwort von diesem Computer entfernen?|从本电脑删除此邮箱账户及其密码？",
                "needEmail|Type a valid e-mail address.|Saisissez une adresse e-mail valide.|Escriba una dirección de correo válida.|Geben Sie eine gültige E-Mail-Adresse ein.|请输入有效的邮箱地址。",
                "needServer|Type the sending server (SMTP), or press \"Detect settings\".|Saisissez le serveur d'envoi (SMTP) ou cliquez sur « Détecter les réglages ».|Escriba el servidor de salida (SMTP) o pulse «Detectar ajustes».|Geben Sie den Postausgangsserver (SMTP) ein oder klicken Sie auf „Einstellungen erkennen“.|请填写发信服务器（SMTP），或点击“自动检测设置”。",
                "contactsTitle|Contacts of {0}|Contacts de {0}|Contactos de {0}|Kontakte von {0}|{0} 的联系方式",
                "newSupplier|New supplier|Nouveau fournisseur|Nuevo proveedor|Neuer Lieferant|新供应商",
                "name|Name|Nom|Nombre|Name|名称",
                "website|Website|Site web|Sitio web|Website|网站",
                "kind|Kind|Type|Tipo|Art|类型",
                "value|Contact|Contact|Contacto|Kontakt|联系方式",
                "foundOn|Found on|Trouvé sur|Encontrado en|Gefunden auf|来源",
                "use|Use|Utiliser|Usar|Verwenden|使用",
                "addContact|Add|Ajouter|Añadir|Hinzufügen|添加",
                "removeContact|Remove|Retirer|Quitar|Entfernen|删除",
                "typedByUser|typed by you|saisi par vous|escrito por usted|von Ihnen eingegeben|手动输入",
                "needName|Type the supplier's name.|Saisissez le nom du fournisseur.|Escriba el nombre del proveedor.|Geben Sie den Namen des Lieferanten ein.|请输入供应商名称。",
                "finding|Reading {0}'s website…|Lecture du site de {0}…|Leyendo el sitio de {0}…|Website von {0} wird gelesen…|正在读取 {0} 的网站…",
                "reviewTitle|Contacts found on the companies' own websites|Contacts trouvés sur les sites des sociétés|Contactos encontrados en los sitios de las empresas|Auf den Firmenwebsites gefundene Kontakte|在公司官网上找到的联系方式",
                "reviewNote|Tick the contacts to keep for requests or to save in the list. Each contact comes from the page shown; nothing is guessed. \"fair directory\": listed in the official fair directory. \"name not confirmed\": the website does not show the company's name, so check before using it.|Cochez les contacts à garder pour les demandes ou à enregistrer dans la liste. Chaque contact vient de la page indiquée ; rien n'est deviné. « annuaire du salon » : publié dans l'annuaire officiel du salon. « nom non confirmé » : le site n'affiche pas le nom de la société, vérifiez avant de l'utiliser.|Marque los contactos que desea guardar para solicitudes o en la lista. Cada contacto viene de la página indicada; nada se adivina. «directorio de la feria»: publicado en el directorio oficial de la feria. «nombre no confirmado»: el sitio no muestra el nombre de la empresa, compruébelo antes de usarlo.|Wählen Sie die Kontakte, die Sie für Anfragen behalten oder in die Liste speichern möchten. Jeder Kontakt stammt von der angegebenen Seite; nichts wird geraten. „Messeverzeichnis“: im offiziellen Messeverzeichnis veröffentlicht. „Name nicht bestätigt“: Die Website zeigt den Firmennamen nicht – bitte vor der Verwendung prüfen.|请勾选要保留用于询价或保存到列表中的联系方式。每条联系方式都来自所示页面，没有任何猜测。“展会名录”表示来自展会官方名录；“名称未确认”表示该网站未显示公司名称，使用前请核实。",
                "notConfirmed|name not confirmed|nom non confirmé|nombre no confirmado|Name nicht bestätigt|名称未确认",
                "keep|Keep ticked contacts|Garder les contacts cochés|Guardar los marcados|Gewählte behalten|保留勾选项",
                "nothingFound|No contacts found:|Aucun contact trouvé :|No se encontraron contactos:|Keine Kontakte gefunden:|未找到联系方式：",
                "noWebsite|no website listed|aucun site indiqué|sin sitio web|keine Website angegeben|未列出网站",
                "foundSummary|{0} contacts kept for {1} suppliers. They are ready in Parts Finder > Request > Choose suppliers and send.|{0} contacts gardés pour {1} fournisseurs. Ils sont prêts dans Recherche de pièces > Demande > Choisir les fournisseurs.|{0} contactos guardados para {1} proveedores. Están listos en Buscador > Solicitud > Elegir proveedores.|{0} Kontakte für {1} Lieferanten gespeichert. Sie stehen unter Teilefinder > Anfrage > Lieferanten wählen bereit.|已为 {1} 家供应商保存 {0} 条联系方式，可在 配件查询 > 询价单 > 选择供应商并发送 中使用。",
                "searchFirst|Search first: Find contacts reads the exhibitors listed in the results.|Lancez d'abord une recherche : « Trouver les contacts » lit les exposants affichés dans les résultats.|Busque primero: «Buscar contactos» lee los expositores que aparecen en los resultados.|Suchen Sie zuerst: „Kontakte finden“ liest die Aussteller in den Ergebnissen.|请先搜索：“查找联系方式”会读取结果中列出的参展商。",
                "scopeAsk|Find the contacts of:|Trouver les contacts de :|Buscar los contactos de:|Kontakte finden für:|查找以下参展商的联系方式：",
                "scopeAll|All {0} exhibitors in these results|Les {0} exposants de ces résultats|Los {0} expositores de estos resultados|Alle {0} Aussteller in diesen Ergebnissen|这些结果中的全部 {0} 家参展商",
                "scopeAllFirst|The first {0} of the {1} exhibitors in these results|Les {0} premiers des {1} exposants de ces résultats|Los primeros {0} de los {1} expositores de estos resultados|Die ersten {0} der {1} Aussteller in diesen Ergebnissen|这些结果中 {1} 家参展商的前 {0} 家",
                "scopeOne|Only {0}|Seulement {0}|Solo {0}|Nur {0}|仅 {0}",
                "readingMany|Reading the websites: {0} of {1} done…|Lecture des sites : {0} sur {1}…|Leyendo los sitios: {0} de {1}…|Websites werden gelesen: {0} von {1}…|正在读取网站：已完成 {0} / {1}…",
                "stopping|Stopping after the websites being read…|Arrêt après les sites en cours de lecture…|Deteniendo tras los sitios en lectura…|Wird nach den gerade gelesenen Websites beendet…|正在读取的网站完成后停止…",
                "reviewTitleFair|Exhibitor contacts: {0} companies|Contacts des exposants : {0} sociétés|Contactos de expositores: {0} empresas|Ausstellerkontakte: {0} Firmen|参展商联系方式：{0} 家公司",
                "fromDirectory|fair directory|annuaire du salon|directorio de la feria|Messeverzeichnis|展会名录",
                "reviewCount|{0} companies · {1} with contacts · {2} of {3} contacts ticked|{0} sociétés · {1} avec contacts · {2} contacts cochés sur {3}|{0} empresas · {1} con contactos · {2} de {3} contactos marcados|{0} Firmen · {1} mit Kontakten · {2} von {3} Kontakten gewählt|{0} 家公司 · {1} 家有联系方式 · 已勾选 {2} / {3} 条",
                "shownCount|{0} contacts shown · {1} ticked|{0} contacts affichés · {1} cochés|{0} contactos mostrados · {1} marcados|{0} Kontakte angezeigt · {1} gewählt|显示 {0} 条联系方式 · 已勾选 {1} 条",
                "listLimited|Only the first {0} of the {1} exhibitors were read: narrow the search (brand, fair, country) to read the others.|Seuls les {0} premiers des {1} exposants ont été lus : affinez la recherche (marque, salon, pays) pour lire les autres.|Solo se leyeron los primeros {0} de {1} expositores: acote la búsqueda (marca, feria, país) para leer los demás.|Nur die ersten {0} von {1} Ausstellern wurden gelesen: Grenzen Sie die Suche ein (Marke, Messe, Land), um die anderen zu lesen.|仅读取了 {1} 家参展商中的前 {0} 家：请缩小搜索范围（品牌、展会、国家）以读取其余参展商。",
                "saveList|Save list (CSV / Excel)…|Enregistrer la liste (CSV / Excel)…|Guardar lista (CSV / Excel)…|Liste speichern (CSV / Excel)…|保存列表（CSV / Excel）…",
                "csvType|CSV, UTF-8|CSV, UTF-8|CSV, UTF-8|CSV, UTF-8|CSV，UTF-8",
                "xlsxType|Excel workbook|Classeur Excel|Libro de Excel|Excel-Arbeitsmappe|Excel 工作簿",
                "listName|Exhibitor contacts|Contacts exposants|Contactos expositores|Ausstellerkontakte|参展商联系方式",
                "listSaved|List saved: {0}\r\n{1} companies, {2} contacts.|Liste enregistrée : {0}\r\n{1} sociétés, {2} contacts.|Lista guardada: {0}\r\n{1} empresas, {2} contactos.|Liste gespeichert: {0}\r\n{1} Firmen, {2} Kontakte.|列表已保存：{0}\r\n{1} 家公司，{2} 条联系方式。",
                "note|Note|Remarque|Nota|Hinweis|备注",
                "siteUnread|website could not be read|site impossible à lire|no se pudo leer el sitio|Website nicht lesbar|无法读取网站",
                "listReplace|{0} already exists. Replace it?|{0} existe déjà. Le remplacer ?|{0} ya existe. ¿Reemplazarlo?|{0} ist schon vorhanden. Ersetzen?|{0} 已存在。是否替换？",
                "keepAsk|Keep the ticked contacts of {0} companies? Each company is added to your suppliers for requests and to Saved suppliers in Trade Fairs.|Garder les contacts cochés de {0} sociétés ? Chaque société est ajoutée à vos fournisseurs pour les demandes et aux fournisseurs enregistrés des salons.|¿Guardar los contactos marcados de {0} empresas? Cada empresa se añade a sus proveedores para solicitudes y a los proveedores guardados de Ferias.|Die gewählten Kontakte von {0} Firmen behalten? Jede Firma wird zu Ihren Lieferanten für Anfragen und zu den gespeicherten Lieferanten der Messen hinzugefügt.|保留 {0} 家公司的勾选联系方式？每家公司都会加入询价供应商以及展会中的已保存供应商。",
                "fair|Fair|Salon|Feria|Messe|展会",
                "hall|Hall|Hall|Pabellón|Halle|展馆",
                "stand|Stand|Stand|Stand|Stand|展位",
                "notRead|not read (stopped)|non lu (arrêté)|no leído (detenido)|nicht gelesen (abgebrochen)|未读取（已停止）",
                "noneOnSite|no contact found on the website|aucun contact trouvé sur le site|no se encontró contacto en el sitio|keine Kontakte auf der Website gefunden|网站上未找到联系方式",
                "pickExhibitors|Select one or more exhibitors with a website first.|Choisissez d'abord un ou plusieurs exposants avec un site web.|Elija primero uno o varios expositores con sitio web.|Wählen Sie zuerst einen oder mehrere Aussteller mit Website.|请先选择一个或多个有网站的参展商。",
                // WhatsApp and WeChat
                "chatTitle|WhatsApp and WeChat|WhatsApp et WeChat|WhatsApp y WeChat|WhatsApp und WeChat|WhatsApp 和微信",
                "chatNote|WhatsApp opens with the message ready: you press send. WeChat cannot be sent automatically: copy the message, add the WeChat ID and paste it.|WhatsApp s'ouvre avec le message prêt : vous appuyez sur envoyer. WeChat ne peut pas envoyer automatiquement : copiez le message, ajoutez l'ID WeChat et collez-le.|WhatsApp se abre con el mensaje listo: usted pulsa enviar. WeChat no permite envío automático: copie el mensaje, añada el ID y péguelo.|WhatsApp öffnet sich mit fertiger Nachricht – Sie tippen auf Senden. WeChat erlaubt kein automatisches Senden: Nachricht kopieren, WeChat-ID hinzufügen, einfügen.|WhatsApp 会打开并填好消息，您只需点击发送。微信无法自动发送：请复制消息，添加微信号后粘贴发送。",
                "openWhatsApp|Open WhatsApp chat|Ouvrir la conversation WhatsApp|Abrir chat de WhatsApp|WhatsApp-Chat öffnen|打开 WhatsApp 对话",
                "copyMessage|Copy message|Copier le message|Copiar mensaje|Nachricht kopieren|复制消息",
                "copyWeChat|Copy WeChat ID|Copier l'ID WeChat|Copiar ID de WeChat|WeChat-ID kopieren|复制微信号",
                "markSent|Mark as sent|Marquer comme envoyé|Marcar como enviado|Als gesendet markieren|标记为已发送",
                "chatNone|None of the ticked suppliers has WhatsApp or WeChat.|Aucun fournisseur coché n'a WhatsApp ou WeChat.|Ningún proveedor marcado tiene WhatsApp o WeChat.|Keiner der gewählten Lieferanten hat WhatsApp oder WeChat.|勾选的供应商都没有 WhatsApp 或微信。",
                "copied|Copied.|Copié.|Copiado.|Kopiert.|已复制。",
                "statusSent|sent|envoyée|enviada|gesendet|已发送",
                "statusFailed|not sent|non envoyée|no enviada|nicht gesendet|未发送",
                "statusOpened|chat opened|discussion ouverte|chat abierto|Chat geöffnet|已打开对话",
                "statusQuoted|quoted|devis reçu|cotizado|Angebot erhalten|已报价",
                "markQuoted|Mark as quoted|Marquer « devis reçu »|Marcar como cotizado|Als „Angebot erhalten“ markieren|标记为已报价",
                "linksMaking|Creating online quote links…|Création des liens de réponse en ligne…|Creando enlaces de cotización…|Online-Angebotslinks werden erstellt…|正在创建在线报价链接…",
                "linksFailed|The online quote links could not be created ({0}). Nothing was sent. Untick \"online quote link\" to send without them.|Les liens en ligne n'ont pas pu être créés ({0}). Rien n'a été envoyé. Décochez « lien de réponse en ligne » pour envoyer sans.|No se pudieron crear los enlaces ({0}). No se envió nada. Desmarque «enlace en línea» para enviar sin ellos.|Die Online-Links konnten nicht erstellt werden ({0}). Nichts wurde gesendet. Deaktivieren Sie „Online-Angebotslink“, um ohne zu senden.|无法创建在线报价链接（{0}），未发送任何邮件。取消勾选“在线报价链接”即可不带链接发送。",
                // The request history
                "lines|{0} line(s)|{0} ligne(s)|{0} línea(s)|{0} Position(en)|{0} 行",
                "sentTo|sent to {0} supplier(s)|envoyée à {0} fournisseur(s)|enviada a {0} proveedor(es)|an {0} Lieferant(en) gesendet|已发送给 {0} 家供应商",
                // Starting a request again
                "newRequest|New request|Nouvelle demande|Nueva solicitud|Neue Anfrage|新建询价单",
                "newRequestAsk|Start a new, empty request? The sent request stays in the log.|Commencer une nouvelle demande vide ? La demande envoyée reste dans l'historique.|¿Empezar una solicitud nueva y vacía? La solicitud enviada queda en el historial.|Eine neue, leere Anfrage beginnen? Die gesendete Anfrage bleibt im Verlauf.|开始一个新的空白询价单？已发送的询价单会保留在记录中。",
                // Not sending the same request to someone twice
                "alreadySent|already has this request|a déjà cette demande|ya tiene esta solicitud|hat diese Anfrage schon|已收到此询价",
                "sameAddress|same e-mail as {0}|même e-mail que {0}|mismo correo que {0}|gleiche E-Mail wie {0}|与 {0} 邮箱相同",
                "skipped|{0} ticked supplier(s) are left out: they already have this request, or share an e-mail address with another one.|{0} fournisseur(s) coché(s) sont écartés : ils ont déjà cette demande ou partagent une adresse avec un autre.|Se omiten {0} proveedor(es) marcado(s): ya tienen esta solicitud o comparten dirección con otro.|{0} gewählte(r) Lieferant(en) werden ausgelassen: Sie haben diese Anfrage schon oder teilen eine Adresse mit einem anderen.|已跳过 {0} 家勾选的供应商：他们已收到此询价，或与其他供应商使用同一邮箱。",
                "linksNote|An online enquiry will also be published in the Supplier Desk, with one private quote link per supplier.|Une demande en ligne sera aussi publiée dans l'Espace fournisseurs, avec un lien de réponse privé par fournisseur.|También se publicará una consulta en línea en Proveedores, con un enlace privado por proveedor.|Zusätzlich wird im Lieferantenbereich eine Online-Anfrage mit einem privaten Angebotslink je Lieferant veröffentlicht.|同时会在供应商工作台发布在线询价，每家供应商一个专属报价链接。",
                "linksPartial|Nothing was e-mailed, but an online enquiry was already published in the Supplier Desk before the error ({0}). Close it there if you do not send this request.|Aucun e-mail n'est parti, mais une demande en ligne était déjà publiée dans l'Espace fournisseurs avant l'erreur ({0}). Fermez-la si vous n'envoyez pas cette demande.|No se envió ningún correo, pero ya se había publicado una consulta en línea en Proveedores antes del error ({0}). Ciérrela allí si no envía esta solicitud.|Es wurde keine E-Mail gesendet, aber vor dem Fehler ({0}) wurde bereits eine Online-Anfrage im Lieferantenbereich veröffentlicht. Schließen Sie sie dort, falls Sie diese Anfrage nicht senden.|没有发送任何邮件，但出错前（{0}）已在供应商工作台发布了在线询价。如不发送此询价，请在那里关闭它。",
                "needCompanyName|Type your company name in Company settings (or a sender name in the e-mail account) before sending.|Saisissez le nom de votre société dans les réglages société (ou un nom d'expéditeur dans le compte e-mail) avant d'envoyer.|Escriba el nombre de su empresa en los ajustes de empresa (o un nombre de remitente en la cuenta de correo) antes de enviar.|Tragen Sie vor dem Senden Ihren Firmennamen in den Firmeneinstellungen (oder einen Absendernamen im E-Mail-Konto) ein.|发送前请在公司设置中填写公司名称（或在邮箱账户中填写发件人名称）。",
                // Why sending stopped, and telling a sent mail from a refused one.
                "failUncertain|not confirmed by the server: it may have been delivered, so it is not sent again|non confirmé par le serveur : il a peut-être été remis, il n'est donc pas renvoyé|no confirmado por el servidor: puede haberse entregado, así que no se reenvía|vom Server nicht bestätigt: möglicherweise zugestellt, daher nicht erneut gesendet|服务器未确认：可能已送达，因此不会重复发送",
                "failShortLogin|password refused|mot de passe refusé|contraseña rechazada|Passwort abgelehnt|密码被拒绝",
                "failShortNetwork|connection failed|connexion impossible|sin conexión|Verbindung fehlgeschlagen|连接失败",
                "failShortRefused|refused by the mail server|refusé par le serveur mail|rechazado por el servidor|vom Mailserver abgelehnt|被邮件服务器拒绝",
                "failShortSize|message too large|message trop volumineux|mensaje demasiado grande|Nachricht zu groß|邮件过大",
                "statusCancelled|cancelled|annulé|cancelado|abgebrochen|已取消",
                "statusUncertain|maybe sent|peut-être envoyé|quizá enviado|evtl. gesendet|可能已发送",
                "copyFailed|The copy for your Sent folder could not be saved ({0}).|La copie pour votre dossier Envoyés n'a pas pu être enregistrée ({0}).|No se pudo guardar la copia en su carpeta Enviados ({0}).|Die Kopie für Ihren Ordner „Gesendet“ konnte nicht gespeichert werden ({0}).|无法将副本存入“已发送”文件夹（{0}）。",
                "logFailed|The list of who received this request could not be saved: check that the data folder can be written to.|La liste des destinataires n'a pas pu être enregistrée : vérifiez que le dossier de données est accessible en écriture.|No se pudo guardar la lista de destinatarios: compruebe que se puede escribir en la carpeta de datos.|Die Liste der Empfänger konnte nicht gespeichert werden: Prüfen Sie, ob der Datenordner beschreibbar ist.|无法保存收件人列表：请检查数据文件夹是否可写入。",
                // Editing the request.
                "tooManyLines|A request holds at most {0} lines.|Une demande contient au plus {0} lignes.|Una solicitud admite como máximo {0} líneas.|Eine Anfrage hat höchstens {0} Positionen.|一份询价单最多 {0} 行。",
                "needReference|A part reference is required.|Une référence de pièce est nécessaire.|Se necesita una referencia de pieza.|Eine Teilenummer ist erforderlich.|需要零件号。",
                // Editing a supplier's contacts.
                "badContact|This contact is not valid (a phone or WhatsApp number needs at least 7 digits).|Ce contact n'est pas valide (un numéro de téléphone ou WhatsApp compte au moins 7 chiffres).|Este contacto no es válido (un teléfono o WhatsApp necesita al menos 7 dígitos).|Dieser Kontakt ist ungültig (Telefon- oder WhatsApp-Nummern haben mindestens 7 Ziffern).|联系方式无效（电话或 WhatsApp 号码至少需要 7 位数字）。",
                "existingSupplier|This website is already in your list as {0}: the contacts were added there.|Ce site est déjà dans votre liste sous le nom {0} : les contacts y ont été ajoutés.|Este sitio ya está en su lista como {0}: los contactos se añadieron allí.|Diese Website ist bereits als {0} in Ihrer Liste: Die Kontakte wurden dort ergänzt.|该网站已在您的列表中（{0}），联系方式已添加到该供应商。",
                // Checking a new e-mail account.
                "detecting|Looking up the mail servers…|Recherche des serveurs mail…|Buscando los servidores de correo…|Mailserver werden gesucht…|正在查找邮件服务器…",
                // The supplier list could not be read.
                "suppliersUnreadable|The supplier list could not be read completely (a file is damaged or in use by another program), so nothing was changed in it. Close and reopen the program; if this repeats, ask for help before sending.|La liste des fournisseurs n'a pas pu être lue entièrement (un fichier est abîmé ou utilisé par un autre programme) : rien n'y a été modifié. Fermez et rouvrez le programme ; si cela se reproduit, demandez de l'aide avant d'envoyer.|No se pudo leer toda la lista de proveedores (un archivo está dañado o lo usa otro programa), así que no se cambió nada. Cierre y vuelva a abrir el programa; si se repite, pida ayuda antes de enviar.|Die Lieferantenliste konnte nicht vollständig gelesen werden (eine Datei ist beschädigt oder wird von einem anderen Programm benutzt); es wurde nichts geändert. Schließen und öffnen Sie das Programm erneut; tritt es wieder auf, holen Sie vor dem Senden Hilfe.|无法完整读取供应商列表（某个文件已损坏或被其他程序占用），因此未做任何更改。请关闭并重新打开程序；如再次出现，请在发送前寻求帮助。",
                "suppliersRestored|The newest supplier list file was damaged, so the previous save was loaded: supplier changes made just before it (contacts kept, \"do not contact\" marks) may be missing. Please check them before sending.|Le fichier le plus récent de la liste des fournisseurs était abîmé : l'enregistrement précédent a été chargé. Les changements faits juste avant (contacts gardés, « ne pas contacter ») peuvent manquer. Vérifiez-les avant d'envoyer.|El archivo más reciente de la lista de proveedores estaba dañado y se cargó el guardado anterior: pueden faltar los cambios hechos justo antes (contactos guardados, marcas «no contactar»). Revíselos antes de enviar.|Die neueste Datei der Lieferantenliste war beschädigt, daher wurde die vorige Speicherung geladen: Kurz davor gemachte Änderungen (gespeicherte Kontakte, „Nicht kontaktieren“) können fehlen. Bitte prüfen Sie sie vor dem Senden.|最新的供应商列表文件已损坏，已载入上一次保存的版本：之前不久的更改（保留的联系方式、“不再联系”标记）可能缺失。发送前请检查。"
            };
            // Declared once and reassigned on each pass; each Split call returns a new array, so
            // no fields carry over from one line to the next.
            string[] fields;
            // Entries are passed to L.A in table order, one call per line, so the table's grouping
            // and order carry straight through to registration.
            foreach (string line in wording) {
                // Split with no options keeps empty fields, so an empty rendering between two bars
                // still holds its position and does not shift the languages after it. Example:
                // "openLinked|Open request|Ouvrir la demande|Abrir solicitud|Anfrage öffnen|打开询价"
                // yields fields[0] "openLinked" through fields[5] "打开询价". A line with fewer than
                // six fields makes the indexing below throw IndexOutOfRangeException. Fields after
                // the sixth are never read.
                fields = line.Split('|');
                // Fields one to five are passed by position, so their order in the table must
                // match the order of L.A's parameters. The "rfq." prefix here must stay identical
                // to the one T adds, or no lookup through T will find these entries.
                L.A("rfq." + fields[0], fields[1], fields[2], fields[3], fields[4], fields[5]);
            }
            // Reviewing the references of a list that the catalogues did not match.
            L.A("rfq.reviewUnmatched", "The catalogues did not match these references ({0}).\n{1}\n\nYes adds them as typed along with the matched parts. No adds only matched parts. Cancel leaves the request unchanged.", "Ces références sont introuvables dans les catalogues ({0}).\n{1}\n\nChoisissez « Oui » pour les ajouter telles que saisies avec les pièces trouvées, « Non » pour ajouter uniquement les pièces trouvées ou « Annuler » pour conserver la demande sans modification.", "Los catálogos no reconocen estas referencias ({0}).\n{1}\n\nElija «Sí» para añadirlas tal como se escribieron junto con las piezas encontradas, «No» para añadir solo las piezas encontradas o «Cancelar» para dejar la solicitud sin cambios.", "Für diese Referenzen wurde kein Katalogtreffer gefunden ({0}).\n{1}\n\nJa übernimmt sie wie eingegeben zusammen mit den gefundenen Teilen. Nein übernimmt nur die gefundenen Teile. Abbrechen lässt die Anfrage unverändert.", "目录中没有找到以下编号（{0} 个）。\n{1}\n\n选择“是”可将这些编号按原样与已匹配的零件一并添加。选择“否”仅添加已匹配的零件。选择“取消”将保留原询价单。");
            // Passed directly rather than through the table, so the key is written with its "rfq."
            // prefix already in place to match what T builds. Because these calls do not go
            // through Split, their text is not bound by the six-field rule. They run after the
            // loop and, like the loop, only on the first call to Add. With the English text,
            // F("unmatchedSkipped", 3) gives "Unmatched references skipped (3).".
            L.A("rfq.unmatchedSkipped", "Unmatched references skipped ({0}).", "Références introuvables ignorées ({0}).", "Referencias sin coincidencia omitidas ({0}).", "Übersprungene Referenzen ohne Treffer ({0}).", "已跳过未匹配的编号（{0} 个）。");
            // Has no numbered slots, so T alone gives the finished sentence. F with no values
            // returns the same text, since string.Format leaves a pattern without placeholders
            // unchanged. It is the last entry passed on, so every other rfq key has already
            // reached L.A when this one does.
            L.A("rfq.reviewWorkspaceChanged", "The stock folder changed while you were reviewing the list. Look up the list again.", "Le dossier de stock a changé pendant la vérification. Relancez la recherche de la liste.", "La carpeta de existencias cambió durante la revisión. Vuelva a buscar las piezas de la lista.", "Der Bestandsordner hat sich während der Prüfung geändert. Suchen Sie die Liste erneut.", "核对清单时库存文件夹已更改。请重新查询清单。");
        }
    }
}
