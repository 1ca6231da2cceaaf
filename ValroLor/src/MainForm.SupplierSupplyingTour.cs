/*
 * Builds the supplier side of the guided tour for the supplying page. One method passes a
 * ModuleTourBuilder a run of steps, and each step pairs something on the page with help text in
 * five languages. A control held in a field goes through tour.Add. An item identified by an "sd-"
 * string key goes through BuyingTourNamed, with sdSupplyingPage passed as its page. Some steps put
 * a PlanText heading, built from the same five languages, before the body text. The run ends in
 * DescribeSupplierClocksTour with buyer set to false, which adds the two local-time steps and
 * picks the supplier's header and time-zone controls.
 */
using System.IO.Compression;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ValroLor {
  public partial class MainForm : Form {
    /// <summary>
    /// Hands the builder every supplying-page step, one call per step. The builder receives them in
    /// the order these calls run, so moving a call changes where its step is handed over relative
    /// to the others. In every call the text arguments follow the same language order: English,
    /// French, Spanish, German, then Chinese. A new step must supply all five strings in that
    /// order, or the languages will no longer line up with each other.
    /// </summary>
    void DescribeSupplierSupplyingTour(ModuleTourBuilder tour) {
      // The opening step is attached to the whole page control and has no PlanText heading, so it
      // passes the control and then only the five body strings. Its text names the two conditions
      // for submitting, revision acknowledgement and supplier write access, which the sdSubmit and
      // sdAcknowledge steps later repeat.
      tour.Add(sdSupplyingPage,
        "Join a private buyer invitation, inspect its requested revision, then prepare manufacturer offers. Submitting requires acknowledging the enquiry revision and supplier write access.",
        "Rejoignez une invitation privée, examinez sa révision puis préparez les offres fabricant. Soumettre exige reconnaissance de la révision et droit fournisseur d'écriture.",
        "Únase a una invitación privada, revise su versión y prepare ofertas. Enviar requiere reconocer la revisión y permiso de escritura de proveedor.",
        "Treten Sie einer privaten Einladung bei, prüfen Sie die Anfragerevision und erstellen Sie Herstellerangebote. Abgabe erfordert Revisionsbestätigung und Lieferanten-Schreibrecht.",
        "加入买方私密邀请、查看需求修订，再准备制造商报价。提交须确认询价修订并具备供应商写入权限。");
      // Unlike the opening step, this one puts a PlanText heading before the five body strings, so
      // it passes six text arguments after the control. The heading's own five strings follow the
      // same language order as the body.
      tour.Add(sdConnections,
        PlanText("Buyer connections", "Connexions acheteur", "Conexiones de compradores", "Käuferverbindungen", "买方连接"),
        "Select a locally cached buyer connection. The app can restore its protected session and refresh the enquiry online, saving permitted draft edits first.",
        "Sélectionnez une connexion acheteur locale. L'application peut restaurer sa session protégée et actualiser en ligne après sauvegarde autorisée du brouillon.",
        "Seleccione una conexión de comprador guardada. Puede restaurar su sesión protegida y actualizar en línea, guardando antes los cambios permitidos.",
        "Wählen Sie eine lokal gespeicherte Käuferverbindung. Die geschützte Sitzung kann wiederhergestellt und online aktualisiert werden; Entwurfsänderungen werden zuvor bei Berechtigung gesichert.",
        "选择本地缓存的买方连接。应用可恢复受保护会话并在线刷新询价，在有权限时先保存草稿修改。");
      // Follows the sdConnections control step with a step named by the string key
      // "sd-connections". Such steps pass sdSupplyingPage where tour.Add would pass a control
      // field.
      BuyingTourNamed(tour, sdSupplyingPage, "sd-connections",
        "Lists saved local connection snapshots without joining a new invitation. Select a connection to work with its enquiry.",
        "Liste les connexions locales enregistrées sans rejoindre de nouvelle invitation. Sélectionnez une connexion pour sa demande.",
        "Lista conexiones locales guardadas sin unirse a otra invitación. Seleccione una para trabajar con su consulta.",
        "Listet lokale Verbindungsschnappschüsse ohne neue Einladung. Wählen Sie eine Verbindung für deren Anfrage.",
        "列出本地保存的连接快照，不会加入新邀请。选择连接后可处理其询价。");
      // The body says refreshing keeps the quote being edited. This file only carries that
      // wording, so if the refresh behaviour changes, all five strings must be updated together.
      BuyingTourNamed(tour, sdSupplyingPage, "sd-refresh",
        "Fetches the current invitation from the service using its saved session. It preserves the current quote editor while refreshing source information.",
        "Actualise l'invitation via sa session enregistrée en préservant le devis en cours de rédaction.",
        "Actualiza la invitación con su sesión guardada, conservando el editor del presupuesto mientras renueva la información.",
        "Aktualisiert die Einladung mit der gespeicherten Sitzung und erhält dabei den aktuellen Angebotsentwurf.",
        "使用已保存会话从服务刷新当前邀请，同时保留当前报价编辑内容。");
      // The invitation-code field is placed just before the "sd-join" step, so the tour shows
      // where the code is entered before showing the action that redeems it.
      tour.Add(sdJoinCode,
        "Paste the private invitation code or link supplied by the buyer. It is masked because it grants invitation access.",
        "Collez le code ou lien privé remis par l'acheteur. Il est masqué car il donne accès à l'invitation.",
        "Pegue el código o enlace privado del comprador. Se oculta porque da acceso a la invitación.",
        "Fügen Sie den privaten Code oder Link des Käufers ein. Er wird maskiert, da er Einladungszugriff gewährt.",
        "粘贴买方提供的私密邀请码或链接。内容被遮蔽，因为其可授予邀请访问权限。");
      // Repeats the supplier write-access requirement from the opening step. Keep the two texts
      // consistent if that requirement is ever reworded.
      BuyingTourNamed(tour, sdSupplyingPage, "sd-join",
        "Redeems the entered invitation online, stores its session protected for local reuse, and loads the enquiry. This requires supplier write access.",
        "Utilise l'invitation en ligne, conserve sa session protégée pour réutilisation et charge la demande. Droit fournisseur d'écriture requis.",
        "Canjea la invitación en línea, guarda su sesión protegida y carga la consulta. Requiere escritura de proveedor.",
        "Löst die Einladung online ein, speichert die Sitzung geschützt und lädt die Anfrage. Lieferanten-Schreibzugriff erforderlich.",
        "在线兑换邀请，受保护地保存会话供本地复用，并加载询价。需要供应商写入权限。");
      // Starts the read-only source view with a PlanText heading. The steps that follow move from
      // the buyer's request to the supplier's own quote fields.
      tour.Add(sdRequested,
        PlanText("Published request", "Demande publiée", "Solicitud publicada", "Veröffentlichte Anfrage", "已发布需求"),
        "Read the buyer's published enquiry, quantities and revision. This source view is read-only; use it to review the exact request before quoting.",
        "Lisez la demande publiée, quantités et révision. Cette source en lecture seule sert à vérifier le besoin exact avant devis.",
        "Lea la consulta publicada, cantidades y revisión. Esta fuente es de solo lectura; revise la solicitud exacta antes de cotizar.",
        "Lesen Sie veröffentlichte Anfrage, Mengen und Revision. Diese Quelle ist schreibgeschützt und dient der Prüfung vor dem Angebot.",
        "阅读买方已发布询价、数量及修订。此来源视图只读，报价前请据此核对准确需求。");
      // Begins the quote header fields: company, contact, currency, reference, validity, delivery
      // and notes, in that order. The company text explains that the quote keeps its own snapshot
      // of company data, separate from later profile edits.
      tour.Add(sdQuoteCompany,
        "Review the supplier company name included in this quote. Its saved transaction snapshot is separate from later company-profile edits.",
        "Vérifiez la société fournisseur du devis. Son instantané enregistré est distinct des modifications ultérieures du profil société.",
        "Revise la empresa proveedora incluida. La copia de esta operación es independiente de cambios posteriores al perfil.",
        "Prüfen Sie den Lieferantennamen im Angebot. Der Vorgangsschnappschuss ist unabhängig von späteren Profiländerungen.",
        "核对报价中的供应商公司名称。本交易保存的快照独立于后续公司资料修改。");
      // The contact step has no heading and only a single sentence of body text in each language.
      tour.Add(sdQuoteContact,
        "Enter the supplier contact details the buyer should use for this quote.",
        "Saisissez les coordonnées fournisseur à utiliser pour ce devis.",
        "Introduzca el contacto del proveedor para este presupuesto.",
        "Erfassen Sie den Lieferantenkontakt für dieses Angebot.",
        "填写买方就本报价应使用的供应商联系方式。");
      // The body describes the currency as three letters and says no conversion is done between
      // currencies. This matches the "valid currency" condition listed in the sdSubmit step.
      tour.Add(sdQuoteCurrency,
        "Set the three-letter quote currency. Review every unit price in that currency; comparing totals across currencies requires your own conversion.",
        "Définissez la devise à trois lettres. Vérifiez tous les prix dans cette devise ; comparer des devises exige votre conversion.",
        "Fije la moneda de tres letras. Revise los precios en ella; comparar monedas requiere su propia conversión.",
        "Setzen Sie die dreistellige Angebotswährung. Prüfen Sie alle Preise darin; währungsübergreifende Summen benötigen eigene Umrechnung.",
        "设置三位报价币种。核对所有单价均以此计；跨币种金额比较需要您自行换算。");
      // The quotation reference step explains that the reference lets the buyer identify this
      // offer and its revisions.
      tour.Add(sdQuoteReference,
        "Record your supplier quotation reference so the buyer can identify this offer and its revisions.",
        "Indiquez votre référence de devis pour identifier l'offre et ses révisions.",
        "Anote su referencia de presupuesto para identificar la oferta y sus revisiones.",
        "Erfassen Sie Ihre Angebotsreferenz zur Zuordnung des Angebots und seiner Revisionen.",
        "填写供应商报价参考号，便于买方识别本报价及修订。");
      // The validity step describes a checkbox-controlled date: checking it sets a date, and
      // clearing it leaves no date.
      tour.Add(sdQuoteValidity,
        "Check the box to set quote validity; clear it for no date. Review the date before submitting a binding commercial offer.",
        "Cochez pour définir la validité du devis, décochez pour aucune date. Vérifiez avant soumission de l'offre commerciale.",
        "Marque para fijar la validez o desmarque para no indicar fecha. Revísela antes de presentar la oferta comercial.",
        "Aktivieren Sie ein Gültigkeitsdatum oder lassen Sie es leer. Prüfen Sie es vor Abgabe des kaufmännischen Angebots.",
        "勾选以设置报价有效日期，取消则不设日期。提交商业报价前请核对。");
      // The delivery text says the wording is stored as entered and is not calculated or
      // validated.
      tour.Add(sdQuoteDelivery,
        "Describe delivery terms for the quote. The app stores your wording and does not calculate or validate transport commitments.",
        "Décrivez les conditions de livraison. L'application conserve le texte sans calculer ni valider les engagements de transport.",
        "Describa las condiciones de entrega. La aplicación guarda el texto sin calcular ni validar compromisos de transporte.",
        "Beschreiben Sie die Lieferbedingungen. Die App speichert den Wortlaut, berechnet oder bestätigt aber keine Transportzusagen.",
        "说明报价交货条款。应用保存您的文字，不会计算或验证运输承诺。");
      // The notes step separates local saving from transmission, the same distinction made later
      // by "sd-local" and the message step.
      tour.Add(sdQuoteNotes,
        "Add quote conditions and clarifications for the buyer. Saving a local draft does not transmit these notes.",
        "Ajoutez conditions et précisions pour l'acheteur. Enregistrer localement ne transmet pas ces notes.",
        "Añada condiciones y aclaraciones para el comprador. Guardar localmente no transmite estas notas.",
        "Ergänzen Sie Bedingungen und Klarstellungen für den Käufer. Lokales Speichern überträgt diese Notizen nicht.",
        "填写给买方的报价条件和说明。本地保存草稿不会传送这些备注。");
      // Lists the requested items with a PlanText heading. The body says selecting an item drives
      // the offer lines shown below it, so this step comes directly before sdQuoteLines.
      tour.Add(sdQuoteRequests,
        PlanText("Requested items", "Articles demandés", "Artículos solicitados", "Angefragte Artikel", "需求项目"),
        "Select a requested item to edit its manufacturer alternatives below. Requested brand, reference, description, unit and quantity remain source evidence.",
        "Sélectionnez un article demandé pour ses alternatives fabricant ci-dessous. Marque, référence, description, unité et quantité restent des données source.",
        "Seleccione un artículo solicitado para editar sus alternativas abajo. Marca, referencia, descripción, unidad y cantidad son datos de origen.",
        "Wählen Sie eine Anforderungsposition für die Herstelleralternativen darunter. Marke, Referenz, Beschreibung, Einheit und Menge bleiben Quelldaten.",
        "选择需求项目以编辑下方制造商备选报价。需求品牌、参考号、描述、单位和数量均为来源证据。");
      // Carries a heading and lists every editable column of an offer line. The text states that a
      // blank price means the item is unquoted.
      tour.Add(sdQuoteLines,
        PlanText("Manufacturer offer lines", "Offres du fabricant", "Líneas de oferta del fabricante", "Hersteller-Angebotspositionen", "制造商报价行"),
        "Edit alternatives for the selected requested item: manufacturer, offered reference, description, unit, quantity, price, availability, lead time and remarks. Blank prices mean unquoted.",
        "Modifiez les alternatives : fabricant, référence offerte, description, unité, quantité, prix, disponibilité, délai et remarques. Prix vide signifie non chiffré.",
        "Edite alternativas: fabricante, referencia ofrecida, descripción, unidad, cantidad, precio, disponibilidad, plazo y notas. Precio vacío significa sin cotizar.",
        "Bearbeiten Sie Alternativen mit Hersteller, Angebotsreferenz, Beschreibung, Einheit, Menge, Preis, Verfügbarkeit, Lieferzeit und Hinweisen. Leerer Preis bedeutet unbepreist.",
        "编辑所选需求的备选项：制造商、报价参考号、描述、单位、数量、价格、库存、交期及备注。价格留空表示未报价。");
      // The limit of 16 offers per item is written into all five strings, and nothing here ties it
      // to a constant. Changing it means editing each language by hand, including the Chinese
      // text, which writes it as the digits 16.
      BuyingTourNamed(tour, sdSupplyingPage, "sd-add-manufacturer-offer",
        "Adds a manufacturer alternative to the selected requested item, up to 16 offers per item. Review quantity, unit and compatibility yourself.",
        "Ajoute une alternative fabricant, au plus 16 par article. Vérifiez quantité, unité et compatibilité.",
        "Añade una alternativa de fabricante, hasta 16 por artículo. Revise cantidad, unidad y compatibilidad.",
        "Fügt eine Herstelleralternative hinzu, höchstens 16 je Position. Prüfen Sie Menge, Einheit und Kompatibilität.",
        "为所选需求添加制造商备选报价，每项最多16个。请自行核对数量、单位和适配性。");
      // The remove step comes right after the add step, so the two actions on offer lines are
      // presented together.
      BuyingTourNamed(tour, sdSupplyingPage, "sd-remove-manufacturer-offer",
        "Removes the selected manufacturer alternative from the current quote editor. Other requested items and alternatives remain.",
        "Retire l'alternative sélectionnée du devis courant. Les autres articles et alternatives sont conservés.",
        "Quita la alternativa seleccionada del editor. Los demás artículos y alternativas permanecen.",
        "Entfernt die ausgewählte Herstelleralternative aus dem Editor. Andere Anforderungen und Angebote bleiben erhalten.",
        "从当前报价编辑器移除所选制造商备选项，保留其他需求及备选报价。");
      // The body separates missing or candidate catalogue evidence from confirmed compatibility.
      // The "sd-findPart" step makes the same point.
      BuyingTourNamed(tour, sdSupplyingPage, "sd-review-offer-sources",
        "Opens catalogue evidence attached to the selected offer. Missing or candidate evidence requires independent compatibility review.",
        "Ouvre les preuves catalogue de l'offre sélectionnée. Preuves absentes ou candidates exigent une vérification indépendante.",
        "Abre las evidencias de catálogo de la oferta. Evidencias ausentes o candidatas requieren verificar compatibilidad por separado.",
        "Öffnet die Katalogbelege des Angebots. Fehlende oder Kandidatenbelege verlangen eine unabhängige Kompatibilitätsprüfung.",
        "打开所选报价附带的目录证据。缺少证据或仅属候选证据时，须独立核实适配性。");
      // The first of three saving steps. "sd-local" saves to this machine, "sd-restore" reloads
      // that local copy, and "sd-draft" saves online. Each body spells out that saving is not
      // submitting.
      BuyingTourNamed(tour, sdSupplyingPage, "sd-local",
        "Saves the quote draft and unsent message locally for this connection. It does not submit the quote to the buyer.",
        "Enregistre localement le devis et le message non envoyé pour cette connexion sans soumettre le devis à l'acheteur.",
        "Guarda localmente el presupuesto y mensaje sin enviar de esta conexión sin presentarlos al comprador.",
        "Speichert Angebotsentwurf und ungesendete Nachricht lokal für diese Verbindung, ohne das Angebot abzugeben.",
        "在本地保存此连接的报价草稿及未发送消息，不会向买方提交报价。");
      // The restore text says the revision acknowledgement is reset, which ties this step to the
      // sdAcknowledge checkbox described further down.
      BuyingTourNamed(tour, sdSupplyingPage, "sd-restore",
        "Restores this connection's saved local quote and unsent message. The revision acknowledgement is reset for review.",
        "Restaure le devis local et le message de cette connexion. La reconnaissance de révision est réinitialisée pour vérification.",
        "Restaura el presupuesto local y mensaje de esta conexión. Se reinicia el reconocimiento de revisión para revisarlo.",
        "Stellt lokalen Entwurf und Nachricht dieser Verbindung wieder her. Die Revisionsbestätigung wird zur Prüfung zurückgesetzt.",
        "恢复此连接保存的本地报价及未发送消息，并重置修订确认以便重新检查。");
      // Online draft saving is described as separate from submitting a revision, which the next
      // step, sdSubmit, does.
      BuyingTourNamed(tour, sdSupplyingPage, "sd-draft",
        "Saves the quote as an online draft using the current connection. This is separate from submitting a quote revision.",
        "Enregistre le devis en brouillon en ligne pour cette connexion, distinct de la soumission d'une révision.",
        "Guarda el presupuesto como borrador en línea de esta conexión, aparte de presentar una revisión.",
        "Speichert das Angebot als Onlineentwurf für diese Verbindung, getrennt von der Abgabe einer Revision.",
        "使用当前连接将报价在线保存为草稿，与正式提交报价修订不同。");
      // A step on a control field with no heading. It gathers every submission condition named in
      // the tour: acknowledgement first, then valid currency and offer data, then current supplier
      // write access.
      tour.Add(sdSubmit,
        "Validates and submits the quote online. Acknowledge the requested revision first; valid currency and offer data plus current supplier write access are required.",
        "Valide et soumet le devis en ligne. Reconnaissez d'abord la révision ; devise, offres valides et droits fournisseur d'écriture sont requis.",
        "Valida y presenta la oferta en línea. Reconozca antes la revisión; requiere moneda y datos válidos y escritura de proveedor vigente.",
        "Prüft und übermittelt das Angebot online. Bestätigen Sie vorher die Revision; gültige Währung, Angebotsdaten und Lieferanten-Schreibrecht sind nötig.",
        "校验并在线提交报价。须先确认需求修订，并提供有效币种、报价数据及当前供应商写入权限。");
      // The catalogue search step repeats that catalogue evidence helps review but does not
      // guarantee fitment.
      BuyingTourNamed(tour, sdSupplyingPage, "sd-findPart",
        "Opens the catalogue to add manufacturer candidates for a requested item. Catalogue evidence supports review but does not guarantee fitment.",
        "Ouvre le catalogue pour des candidats fabricant. Les preuves aident la vérification sans garantir le montage.",
        "Abre el catálogo para añadir candidatos de fabricante. Las evidencias ayudan a revisar sin garantizar compatibilidad.",
        "Öffnet den Katalog für Herstellerkandidaten. Belege unterstützen die Prüfung, garantieren jedoch keine Passgenauigkeit.",
        "打开目录，为需求项目添加制造商候选。目录证据辅助审查，但不保证适配。");
      // Goes with the earlier sdQuoteCompany step. Both describe the company data as a snapshot
      // kept for this one transaction.
      BuyingTourNamed(tour, sdSupplyingPage, "sd-reviewCompany",
        "Opens the company snapshot shared with this quote. Allowed edits can clear shared company-profile data for this transaction.",
        "Ouvre l'instantané société partagé avec ce devis. Si autorisé, les données partagées peuvent être effacées de cette transaction.",
        "Abre la copia de empresa compartida en la oferta. Si está permitido, puede borrar los datos compartidos de esta operación.",
        "Öffnet die mit dem Angebot geteilten Firmendaten. Mit Berechtigung können geteilte Profildaten dieses Vorgangs entfernt werden.",
        "打开随本报价共享的公司快照。有权限时可清除本交易共享的公司资料。");
      // The acknowledgement text says checking the box adopts the displayed revision and reloads
      // its requested items. For that reason it asks the user to recheck alternatives before
      // submitting.
      tour.Add(sdAcknowledge,
        "Confirm you reviewed the displayed buyer revision. Checking adopts that revision and reloads its requested items for your quote; recheck alternatives before submitting.",
        "Confirmez la lecture de la révision affichée. Cocher adopte cette révision et recharge ses articles ; revérifiez les alternatives avant soumission.",
        "Confirme que revisó la versión mostrada. Marcar adopta esa versión y recarga sus artículos; revise alternativas antes de presentar.",
        "Bestätigen Sie die angezeigte Käuferrevision. Aktivieren übernimmt diese Revision und lädt deren Positionen; prüfen Sie Alternativen vor der Abgabe erneut.",
        "确认已审阅显示的买方修订。勾选会采用该修订并重新加载其需求项目；提交前请复核备选报价。");
      // Begins the history part of the tour. Selecting a row here leads to the "sd-quoteDetails"
      // step that follows.
      tour.Add(sdQuoteHistory,
        "Inspect previously submitted quote revisions with enquiry revision, currency, total and submission time. Select one to open its details.",
        "Examinez les devis soumis : révision de demande, devise, total et date. Sélectionnez-en un pour ses détails.",
        "Revise versiones presentadas con revisión de consulta, moneda, total y fecha. Seleccione una para abrir detalles.",
        "Prüfen Sie abgegebene Revisionen mit Anfragerevision, Währung, Summe und Zeitpunkt. Wählen Sie eine für Details.",
        "查看已提交报价修订、对应询价修订、币种、金额及提交时间。选择一条可打开详情。");
      // Shows the historical quote together with the revision it answered, in a read-only view.
      BuyingTourNamed(tour, sdSupplyingPage, "sd-quoteDetails",
        "Opens the selected historical quote and original requested revision for a read-only review of its manufacturer offers.",
        "Ouvre le devis historique choisi et sa révision demandée d'origine pour consulter les offres fabricant en lecture seule.",
        "Abre la oferta histórica y la revisión original solicitada para revisar sus alternativas en solo lectura.",
        "Öffnet das historische Angebot und seine ursprüngliche Anfragerevision zur schreibgeschützten Prüfung der Herstellerangebote.",
        "只读打开所选历史报价及原始需求修订，查看制造商报价详情。");
      // Begins the messaging steps: read the conversation, write a message, then send it. The text
      // keeps messages apart from quote notes and submitted revisions.
      tour.Add(sdSupplierConversation,
        "Read messages exchanged with the buyer for this invitation. These are separate from quote notes and submitted revisions.",
        "Lisez les messages de cette invitation, distincts des notes de devis et révisions soumises.",
        "Lea los mensajes de esta invitación, separados de las notas y revisiones de oferta.",
        "Lesen Sie Nachrichten dieser Einladung, getrennt von Angebotsnotizen und abgegebenen Revisionen.",
        "阅读本邀请中与买方交换的消息，与报价备注及已提交修订分开保存。");
      // The message text says local saving keeps an unsent message, matching the "sd-local" and
      // "sd-restore" steps, which include the unsent message.
      tour.Add(sdSupplierMessage,
        "Draft a message to the connected buyer. Use Send to transmit it; local saving preserves it without sending.",
        "Rédigez un message à l'acheteur connecté. Envoyer le transmet ; enregistrer localement le conserve sans envoi.",
        "Redacte un mensaje al comprador conectado. Enviar lo transmite; guardar localmente lo conserva sin enviarlo.",
        "Entwerfen Sie eine Nachricht an den verbundenen Käufer. Senden überträgt sie; lokales Speichern bewahrt sie ungesendet.",
        "给当前连接的买方起草消息。发送才会传送；本地保存可保留而不发送。");
      // The send text says only a non-empty message is sent.
      BuyingTourNamed(tour, sdSupplyingPage, "sd-send",
        "Sends the non-empty message to this buyer invitation online. Check the connection and message before sending.",
        "Envoie le message non vide à cette invitation en ligne. Vérifiez connexion et texte avant envoi.",
        "Envía el mensaje no vacío a esta invitación en línea. Compruebe conexión y texto antes.",
        "Sendet die ausgefüllte Nachricht online an diese Käufereinladung. Prüfen Sie Verbindung und Text.",
        "将非空消息在线发送给此买方邀请。发送前请检查连接及消息内容。");
      // Passing false makes the shared clock method use the supplier header and time-zone
      // controls. Because this is the last call, the clock steps follow the messaging steps.
      DescribeSupplierClocksTour(tour, false);
    }

    /// <summary>
    /// Adds the two local-time steps for either side of a connection. The buyer flag only chooses
    /// which control each step is attached to. The text is identical for buyer and supplier, so one
    /// wording has to fit both pages.
    /// </summary>
    void DescribeSupplierClocksTour(ModuleTourBuilder tour, bool buyer) {
      // The conditional expression chooses the buyer or supplier header control. A PlanText
      // heading comes before the body, which notes that offsets can change with daylight saving
      // and that unknown zones are shown as unknown.
      tour.Add(buyer ? sdBuyerClockHeader : sdSupplierClockHeader,
        PlanText("Local times", "Heures locales", "Horas locales", "Ortszeiten", "本地时间"),
        "Compare buyer and supplier local times and the current offset. Unknown time zones stay unknown; displayed differences can change with daylight saving.",
        "Comparez heures locales et décalage actuel. Les fuseaux inconnus restent inconnus ; l'heure d'été peut modifier l'écart.",
        "Compare horas locales y diferencia actual. Los husos desconocidos siguen desconocidos; el horario estacional puede cambiar la diferencia.",
        "Vergleichen Sie Ortszeiten und aktuellen Unterschied. Unbekannte Zeitzonen bleiben unbekannt; Sommerzeit kann den Abstand ändern.",
        "比较买卖双方本地时间及当前时差。未知时区不会推测；夏令时可能改变时差。");
      // Chooses the time-zone button for the same side as the header above. The text says saving
      // may share the zone with the other party, while message timestamps stay as stored instants.
      tour.Add(buyer ? sdBuyerTimeZoneButton : sdSupplierTimeZoneButton,
        "Opens the time-zone preference picker. Saving can share your zone with the connected party when the service supports it; message timestamps remain stored instants.",
        "Ouvre le choix du fuseau. Enregistrer peut partager votre fuseau si le service le permet ; les messages gardent leurs instants enregistrés.",
        "Abre la elección de huso. Guardar puede compartirlo si el servicio lo permite; las marcas de mensaje conservan sus instantes.",
        "Öffnet die Zeitzonenauswahl. Speichern kann Ihre Zone bei Dienstunterstützung teilen; Nachrichten behalten ihre gespeicherten Zeitpunkte.",
        "打开时区偏好选择器。服务支持时，保存可向连接方共享您的时区；消息时间戳仍保留为原始时刻。");
    }
  }
}
