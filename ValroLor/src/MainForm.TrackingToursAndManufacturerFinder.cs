/*
 * Registers the guided-tour help for the shipment tracking tab and the transit overview, and wires
 * up the manufacturer finder and the stock choice for manufacturer offers. The two Describe
 * methods feed control-and-text pairs into a ModuleTourBuilder supplied by the caller. The finder
 * button gets a manufacturer candidate session, either one already prepared or one built while the
 * unified catalogue is prepared, and shows a picker over it. It then lists each chosen candidate's
 * source text in a read-only window. The button's caption and enabled state are refreshed by a
 * separate method that depends on the field the builder fills.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text;

namespace ValroLor
{
    public partial class MainForm : Form
    {
		/// <summary>
		/// Adds one tour entry for each tracking-tab control, starting with the tab itself and then
		/// following the form's layout: references, ports and vessel, action buttons, containers,
		/// milestones and free time. Each call passes the control followed by the same help text in
		/// English, French, Spanish, German and Chinese, so a new entry needs all five strings in
		/// that order. The texts tell the user that guessed carriers, check digits and public
		/// lookups are hints only, and that recorded data must be entered by hand.
		/// </summary>
		private void DescribeShipmentTrackingTour(ModuleTourBuilder t)
		{
			// The tab entry comes first and gives the context for the field-level entries that
			// follow, including the note that public tracking leaves the application for the
			// browser.
			t.Add(lcTabTrack, "Maintain the shipment's transport references, containers, milestones and arrival-notice free time. Public tracking opens in your browser.", "Gérez références, conteneurs, étapes et franchises de l'avis d'arrivée. Le suivi public s'ouvre dans le navigateur.", "Mantenga referencias, contenedores, hitos y franquicias del aviso. El seguimiento público abre el navegador.", "Transportreferenzen, Container, Meilensteine und Ankunftsfreizeiten pflegen. Öffentliches Tracking öffnet im Browser.", "维护货运的运输参考号、集装箱、里程碑及到货通知免费期；公开跟踪在浏览器中打开。");
			// The carrier entry warns that an italic proposal is unconfirmed; this is why the
			// confirm button gets its own entry right after it.
			t.Add(tkLine, "Select the shipping line. An italic proposal is only a guess from a reference or container prefix until confirmed.", "Choisissez la compagnie maritime. Une proposition en italique reste une déduction des références ou préfixes jusqu'à confirmation.", "Elija la naviera. Una propuesta en cursiva es una deducción de referencia o prefijo hasta confirmarla.", "Reederei wählen. Ein kursiver Vorschlag bleibt bis zur Bestätigung eine Vermutung aus Referenz oder Containerpräfix.", "选择船公司。斜体建议仅是依据参考号或集装箱前缀推测，需确认。");
			t.Add(tkConfirmB, "Confirm the proposed carrier as your explicit choice after checking the transport documents.", "Confirmez la compagnie proposée après vérification des documents de transport.", "Confirme la naviera propuesta tras comprobar documentos de transporte.", "Vorgeschlagene Reederei nach Prüfung der Transportdokumente ausdrücklich bestätigen.", "核对运输单据后，将建议承运人明确确认为所选承运人。");
			t.Add(tkMaster, "Enter the master bill of lading issued by the carrier; it can help identify the shipping line.", "Saisissez le connaissement principal émis par le transporteur ; il peut aider à identifier la compagnie.", "Introduzca el conocimiento de embarque principal del transportista; ayuda a identificar la naviera.", "Master-Konnossement des Frachtführers eingeben; es kann bei der Reedereierkennung helfen.", "输入承运人签发的主提单号，它可帮助识别船公司。");
			t.Add(tkHouse, "Record the forwarder's house bill of lading separately from the carrier's master bill.", "Enregistrez le connaissement maison du transitaire séparément du connaissement principal.", "Registre el conocimiento house del transitario separado del master.", "Hauskonnossement des Spediteurs getrennt vom Master-Konnossement erfassen.", "将货代的分提单号与承运人的主提单号分别记录。");
			t.Add(tkBooking, "Record the carrier's booking reference for this shipment.", "Enregistrez la référence de réservation transporteur de cet envoi.", "Registre la referencia de reserva del transportista para este envío.", "Buchungsreferenz des Frachtführers für diese Sendung erfassen.", "记录本货运的承运人订舱参考号。");
			t.Add(tkAwbBox, "Enter the air waybill reference for an air shipment.", "Saisissez la référence de lettre de transport aérien pour un envoi aérien.", "Introduzca la guía aérea para un envío aéreo.", "Luftfrachtbriefnummer für eine Luftfrachtsendung eingeben.", "为空运货物输入航空运单号。");
			t.Add(tkFwd, "Record the freight forwarder responsible for coordinating this shipment.", "Enregistrez le transitaire qui coordonne cet envoi.", "Registre el transitario que coordina este envío.", "Für die Koordination zuständigen Spediteur erfassen.", "记录负责协调本货运的货代。");
			t.Add(tkPolBox, "Record the loading port code used in the transport documents.", "Indiquez le code du port de chargement figurant sur les documents.", "Indique el código del puerto de carga de los documentos.", "Ladehafencode aus den Transportdokumenten erfassen.", "记录运输单据中使用的装货港代码。");
			// The discharge-port text ties suggestions to the discharge country, which has its own
			// entry two lines below along with the picker button that uses the same country.
			t.Add(tkPod, "Choose or type the discharge port. Suggestions are limited by the selected discharge country; manually typed locations need verification.", "Choisissez ou saisissez le port de déchargement. Les suggestions suivent son pays ; une saisie manuelle reste à vérifier.", "Elija o escriba el puerto de descarga. Las sugerencias siguen el país seleccionado; los lugares manuales requieren verificación.", "Löschhafen wählen oder eingeben. Vorschläge folgen dem gewählten Löschland; manuelle Orte prüfen.", "选择或输入卸货港。建议按所选卸货国家限定；手工输入的地点需要核实。");
			t.Add(tkPodPickB, "Open the discharge-port reference picker for the selected country.", "Ouvrez le sélecteur de référence des ports du pays de déchargement choisi.", "Abra el selector de puertos del país de descarga seleccionado.", "Löschhafen-Referenzauswahl für das gewählte Land öffnen.", "打开所选卸货国家的港口参考选择器。");
			t.Add(tkPodCountry, "Set the discharge country independently of customs clearance and final delivery.", "Indiquez le pays de déchargement indépendamment de la douane et de la livraison finale.", "Indique el país de descarga independiente de aduana y entrega final.", "Löschland unabhängig von Zollabfertigung und Endlieferung festlegen.", "独立于清关和最终交货地点，设置卸货国家。");
			t.Add(tkVesselBox, "Record the vessel name to help find the ship's public position information.", "Indiquez le nom du navire pour rechercher ses informations publiques de position.", "Indique el nombre del buque para buscar su posición pública.", "Schiffsnamen zur Suche öffentlicher Positionsangaben erfassen.", "记录船名，以便查找该船的公开位置信息。");
			t.Add(tkVoyage, "Record the carrier's voyage number separately from the vessel name.", "Indiquez le numéro de voyage de la compagnie séparément du nom du navire.", "Registre el número de viaje separado del nombre del buque.", "Reisenummer der Reederei getrennt vom Schiffsnamen erfassen.", "将船公司的航次编号与船名分别记录。");
			t.Add(tkImoBox, "Record the vessel's IMO identifier to distinguish ships with similar names.", "Indiquez le numéro IMO pour distinguer les navires aux noms similaires.", "Registre el número IMO para distinguir buques con nombres similares.", "IMO-Kennung zur Unterscheidung gleichnamiger Schiffe erfassen.", "记录船舶IMO识别号，以区分名称相似的船舶。");
			// The three lookup buttons, for tracking, vessel and port, each get a separate entry
			// because they use different references: the tracking number, the vessel name or IMO,
			// and the chosen discharge port.
			t.Add(tkTrackB, "Copy the appropriate tracking reference and open the carrier's public tracking page in your browser. Updates must be reviewed and entered here.", "Copiez la référence et ouvrez le suivi public du transporteur. Vérifiez puis saisissez ici les mises à jour.", "Copie la referencia y abra el seguimiento público del transportista. Revise e introduzca aquí las novedades.", "Passende Referenz kopieren und öffentliche Trackingseite im Browser öffnen. Aktualisierungen hier prüfen und eintragen.", "复制适用跟踪号并在浏览器中打开承运人公开跟踪页面，更新需核对后在此记录。");
			t.Add(tkVesselB, "Open a public vessel lookup using the available vessel name or IMO identifier.", "Ouvrez une recherche publique de navire avec son nom ou numéro IMO disponible.", "Abra una búsqueda pública de buque con el nombre o IMO disponible.", "Öffentliche Schiffssuche mit vorhandenem Namen oder IMO öffnen.", "使用现有船名或IMO识别号打开公开船舶查询。");
			t.Add(tkPortB, "Open the selected discharge port's public expected-vessels information when available.", "Ouvrez les navires attendus publiés par le port de déchargement choisi, si disponibles.", "Abra información pública de buques previstos del puerto elegido, cuando exista.", "Öffentliche Angaben erwarteter Schiffe im gewählten Löschhafen öffnen, sofern verfügbar.", "在可用时打开所选卸货港的公开预计到港船舶信息。");
			// The closed checkbox text states that ending tracking does not book stock, which
			// keeps the tracking state and the receipt state apart for the user.
			t.Add(tkClosedC, "Stop active following for this shipment when tracking is finished; this does not record a stock receipt.", "Terminez le suivi actif de cet envoi ; cela n'enregistre pas de réception en stock.", "Finalice el seguimiento activo; esto no registra recepción de existencias.", "Aktive Nachverfolgung der Sendung beenden; dies bucht keinen Wareneingang.", "跟踪结束后停止主动跟进本货运；此项不会记录入库收货。");
			// The add, paste, delete and owner-lookup buttons for containers precede the container
			// grid's own entry, so the grid's text can refer back to the check-digit results they
			// produce.
			t.Add(tkAddBoxB, "Add a container number; its ISO 6346 check digit is checked for typing mistakes.", "Ajoutez un numéro de conteneur ; sa clé ISO 6346 est vérifiée contre les erreurs de saisie.", "Añada un contenedor; se comprueba el dígito ISO 6346 para detectar errores.", "Containernummer hinzufügen; ISO-6346-Prüfziffer erkennt Eingabefehler.", "添加集装箱号，系统会检查ISO 6346校验位以识别输入错误。");
			t.Add(tkPasteB, "Paste container numbers from the clipboard for parsing and check-digit review.", "Collez des numéros de conteneurs du presse-papiers pour analyse et vérification de clé.", "Pegue contenedores del portapapeles para analizarlos y comprobar dígitos.", "Containernummern aus der Zwischenablage zur Analyse und Prüfzifferkontrolle einfügen.", "从剪贴板粘贴集装箱号，以进行解析和校验位检查。");
			t.Add(tkDelBoxB, "Remove the selected container from this shipment's tracking list.", "Retirez le conteneur sélectionné du suivi de cet envoi.", "Quite el contenedor seleccionado del seguimiento de este envío.", "Gewählten Container aus der Trackingliste dieser Sendung entfernen.", "从本货运的跟踪列表中移除所选集装箱。");
			t.Add(tkWhoB, "Look up the selected container prefix's registered owner; ownership does not by itself identify the carrying shipping line.", "Recherchez le propriétaire enregistré du préfixe ; il n'identifie pas à lui seul la compagnie transportante.", "Consulte el propietario registrado del prefijo; no identifica por sí solo la naviera transportista.", "Registrierten Präfixinhaber nachschlagen; Eigentümer allein bestimmt die befördernde Reederei nicht.", "查询所选集装箱前缀的注册所有者；所有权本身不能确定实际运输船公司。");
			t.Add(tkBoxes, "Review container numbers and check results; edit size, seal and notes. A valid check digit verifies the number's form, not a booking or live location.", "Vérifiez numéros et clés ; modifiez taille, scellé et notes. Une clé valide confirme la forme, pas la réservation ni la position.", "Revise números y comprobaciones; edite tamaño, precinto y notas. Un dígito válido no confirma reserva ni ubicación.", "Nummern und Prüfergebnis prüfen; Größe, Siegel und Notizen bearbeiten. Gültige Prüfziffer bestätigt Form, nicht Buchung oder Standort.", "检查集装箱号及校验结果，编辑尺寸、封条和备注。有效校验位只验证号码形式，不证明订舱或实时位置。");
			// The milestone grid entry is followed by the planned-date and actual-date pickers,
			// which act on whichever milestone row is selected.
			t.Add(tkSteps, "Select a milestone to edit its planned and actual dates below. Place and note cells are editable; keep the fixed milestone order.", "Choisissez une étape pour modifier dates prévues et réelles dessous. Lieu et note sont modifiables ; l'ordre reste fixe.", "Seleccione un hito para editar fechas previstas y reales abajo. Lugar y nota son editables; el orden es fijo.", "Meilenstein für Plan- und Istdaten unten wählen. Ort und Notiz sind bearbeitbar; Reihenfolge bleibt fest.", "选择里程碑以编辑下方计划和实际日期。地点与备注可编辑，里程碑顺序固定。");
			t.Add(tkPlanD, "Set the selected milestone's planned date and optional time. Untick for no date; 00:00 means no time was supplied.", "Fixez la date prévue et l'heure éventuelle. Décoché : aucune date ; 00:00 : heure non fournie.", "Fije fecha prevista y hora opcional. Sin marcar: sin fecha; 00:00: sin hora indicada.", "Plandatum und optionale Uhrzeit festlegen. Ohne Haken kein Datum; 00:00 bedeutet keine Zeitangabe.", "设置所选里程碑的计划日期和可选时间。取消勾选表示无日期，00:00表示未提供时间。");
			t.Add(tkActD, "Set the selected milestone's actual date and optional time from reliable shipment evidence.", "Saisissez la date et l'heure réelles de l'étape d'après des justificatifs fiables.", "Fije fecha y hora reales del hito según pruebas fiables del envío.", "Istdatum und optionale Uhrzeit des Meilensteins anhand verlässlicher Nachweise festlegen.", "依据可靠货运证据，设置所选里程碑的实际日期和可选时间。");
			// The ETA label is the only conditional entry. It is skipped when the label is null or
			// its text is empty or whitespace, so the tour never points at a blank or missing
			// label. For example, with Text equal to "   ", the label gets no entry and the tour
			// goes straight from the actual-date picker to the free-time panel.
			if (tkEtaLabel != null && !String.IsNullOrWhiteSpace(tkEtaLabel.Text)) t.Add(tkEtaLabel, "The ETA summary is derived from the recorded tracking milestones; check it against the carrier's current information.", "L'ETA provient des étapes enregistrées ; vérifiez-la avec les informations actuelles du transporteur.", "La ETA se deriva de hitos registrados; contrástela con datos actuales del transportista.", "ETA wird aus gespeicherten Meilensteinen abgeleitet; mit aktuellen Frachtführerangaben abgleichen.", "预计到达摘要依据已记录的跟踪里程碑推导，请与承运人当前信息核对。");
			// The free-time panel entry comes before its demurrage, detention and storage inputs.
			// Each pair of days and rate is listed together, followed by the shared rate currency,
			// the source reference and the two counting-rule checkboxes.
			t.Add(tkFree, "Record free time and daily rates from the arrival notice. Demurrage, detention and storage have separate inputs and counting rules.", "Relevez franchise et tarifs journaliers de l'avis d'arrivée. Surestaries, détention et stockage ont des champs et règles distincts.", "Registre franquicia y tarifas diarias del aviso de llegada. Demoras, detención y almacenaje tienen entradas y reglas separadas.", "Freizeit und Tagessätze aus der Ankunftsmitteilung erfassen. Demurrage, Detention und Lagerung haben eigene Angaben und Zählregeln.", "根据到货通知记录免费期和每日费率；滞期、滞箱及仓储使用独立输入和计日规则。");
			t.Add(tkDemDays, "Enter the demurrage free days granted for the container at the terminal.", "Indiquez les jours francs de surestaries accordés au terminal.", "Indique días libres de demoras del contenedor en terminal.", "Freie Demurrage-Tage des Containers am Terminal eingeben.", "输入集装箱在码头获准的免滞期费天数。");
			t.Add(tkDemRate, "Enter the demurrage charge per day after free time, using the stated rate currency.", "Saisissez la surestarie journalière après franchise dans la devise indiquée.", "Introduzca cargo diario por demoras tras franquicia en la moneda indicada.", "Demurrage-Tagessatz nach Ablauf der Freizeit in angegebener Währung eingeben.", "使用指定费率币种输入免费期后的每日滞期费。");
			t.Add(tkDetDays, "Enter the detention free days for returning carrier equipment after pickup.", "Indiquez les jours francs de détention pour restituer le matériel après enlèvement.", "Indique días libres de detención para devolver el equipo tras retirarlo.", "Freie Detention-Tage zur Rückgabe des Equipments nach Abholung eingeben.", "输入提箱后归还承运人设备的免滞箱费天数。");
			t.Add(tkDetRate, "Enter the daily detention rate charged after its free period.", "Saisissez le tarif journalier de détention après sa franchise.", "Introduzca la tarifa diaria de detención tras su franquicia.", "Detention-Tagessatz nach Ablauf der freien Zeit eingeben.", "输入免滞箱期结束后的每日滞箱费率。");
			t.Add(tkStoDays, "Enter storage free days separately from carrier demurrage and detention.", "Indiquez la franchise de stockage séparément des surestaries et de la détention.", "Indique días libres de almacenaje separados de demoras y detención.", "Freie Lagertage getrennt von Demurrage und Detention eingeben.", "将免费仓储天数与承运人滞期和滞箱期分别输入。");
			t.Add(tkStoRate, "Enter the daily storage charge after the storage free period.", "Saisissez le stockage journalier après la franchise de stockage.", "Introduzca cargo diario de almacenaje tras su período libre.", "Lager-Tagessatz nach Ablauf der freien Lagerzeit eingeben.", "输入免费仓储期结束后的每日仓储费。");
			t.Add(tkRateCur, "Choose the currency used for the daily demurrage, detention and storage rates.", "Choisissez la devise des tarifs journaliers de surestaries, détention et stockage.", "Elija la moneda de tarifas diarias de demoras, detención y almacenaje.", "Währung der Tagessätze für Demurrage, Detention und Lagerung wählen.", "选择每日滞期费、滞箱费和仓储费使用的币种。");
			t.Add(tkSource, "Record the arrival notice, tariff or other source supporting the free-time rules and rates.", "Indiquez l'avis d'arrivée, tarif ou autre source justifiant franchises et prix.", "Registre aviso de llegada, tarifa u otra fuente que respalde reglas y precios.", "Ankunftsmitteilung, Tarif oder andere Quelle für Freizeiten und Sätze erfassen.", "记录支持免费期规则和费率的到货通知、价目表或其他来源。");
			t.Add(tkCombinedC, "Use a combined demurrage/detention allowance only when the carrier's notice specifies a combined period.", "Utilisez une franchise combinée surestaries/détention seulement si l'avis du transporteur le prévoit.", "Use franquicia combinada de demoras/detención solo si lo indica el aviso del transportista.", "Gemeinsame Demurrage-/Detention-Frist nur verwenden, wenn die Frachtführermitteilung sie vorsieht.", "仅当承运人通知明确规定合并免费期时，使用合并的滞期/滞箱额度。");
			t.Add(tkFirstDayC, "Choose whether the first day counts in free time, following the arrival notice's rule.", "Choisissez si le premier jour compte dans la franchise selon l'avis d'arrivée.", "Elija si el primer día cuenta según la regla del aviso de llegada.", "Gemäß Ankunftsmitteilung wählen, ob der erste Tag zur Freizeit zählt.", "根据到货通知规则，选择第一天是否计入免费期。");
			// The status line is described last, after every input and action on the tab.
			t.Add(tkStatus, "Tracking actions and validation messages for the current shipment appear here.", "Les actions de suivi et messages de validation de l'envoi apparaissent ici.", "Aquí aparecen acciones de seguimiento y mensajes de validación del envío.", "Hier erscheinen Trackingaktionen und Prüfmeldungen zur aktuellen Sendung.", "此处显示当前货运的跟踪操作及验证消息。");
		}
		/// <summary>
		/// Adds the tour entries for the transit overview in the same five-language form: actions
		/// on the selected shipment, then filters and search, then the quick lookup, then the list
		/// and its messages. Unlike the tracking tour, every entry here is added unconditionally.
		/// </summary>
		private void DescribeTransitTour(ModuleTourBuilder t)
		{
			// Refresh is described as reloading from saved files, as distinct from the open and
			// track actions that follow, which act on one selected shipment.
			t.Add(trRefresh, "Reload tracked shipments from their saved files and update this overview.", "Rechargez les envois suivis depuis leurs fichiers et actualisez cette vue.", "Recargue envíos seguidos desde archivos guardados y actualice esta vista.", "Verfolgte Sendungen aus gespeicherten Dateien neu laden und Übersicht aktualisieren.", "从已保存文件重新载入跟踪货运并更新此概览。");
			t.Add(trOpen, "Open the selected shipment's Containers & tracking page to edit references, milestones and free time.", "Ouvrez Conteneurs et suivi pour modifier références, étapes et franchises de l'envoi choisi.", "Abra Contenedores y seguimiento del envío para editar referencias, hitos y franquicias.", "Container- und Trackingseite der gewählten Sendung zum Bearbeiten von Referenzen, Meilensteinen und Freizeiten öffnen.", "打开所选货运的集装箱与跟踪页，编辑参考号、里程碑和免费期。");
			t.Add(trTrack, "Copy an available tracking reference and open the selected shipment's carrier page in your browser.", "Copiez une référence disponible et ouvrez le suivi transporteur de l'envoi dans le navigateur.", "Copie una referencia disponible y abra la página de seguimiento del transportista.", "Verfügbare Trackingreferenz kopieren und Frachtführerseite der gewählten Sendung im Browser öffnen.", "复制可用跟踪号并在浏览器中打开所选货运的承运人页面。");
			t.Add(trCopy, "Copy the displayed tracking list for pasting into Excel or another spreadsheet.", "Copiez la liste affichée pour la coller dans Excel ou un autre tableur.", "Copie la lista mostrada para pegarla en Excel u otra hoja de cálculo.", "Angezeigte Trackingliste zum Einfügen in Excel oder eine andere Tabellenkalkulation kopieren.", "复制所显示的跟踪列表，以粘贴到Excel或其他电子表格。");
			// The close button's text covers both stopping and resuming, because its caption says
			// which of the two a click will do.
			t.Add(trClose, "Stop or resume following the selected shipment, as the caption indicates. This tracking state is separate from stock receipt.", "Terminez ou reprenez le suivi selon le libellé. Cet état de suivi est distinct de la réception en stock.", "Detenga o reanude el seguimiento según el texto. Este estado es independiente de la recepción de existencias.", "Nachverfolgung gemäß Beschriftung beenden oder fortsetzen. Dieser Status ist vom Wareneingang getrennt.", "按按钮文字停止或恢复跟进所选货运，此跟踪状态与入库收货独立。");
			t.Add(trShowDone, "Include shipments whose active tracking has already been closed.", "Incluez les envois dont le suivi actif est déjà terminé.", "Incluya envíos cuyo seguimiento activo ya terminó.", "Sendungen mit bereits beendeter aktiver Nachverfolgung einschließen.", "包含主动跟踪已经结束的货运。");
			// The carrier filter text makes clear that filtering does not rewrite a shipment's
			// recorded carrier, unlike the carrier choice on the tracking tab.
			t.Add(trLine, "Filter the overview to a shipping line without changing any shipment's recorded carrier.", "Filtrez la vue par compagnie sans modifier le transporteur enregistré des envois.", "Filtre por naviera sin cambiar el transportista registrado de los envíos.", "Übersicht nach Reederei filtern, ohne gespeicherte Frachtführer zu ändern.", "按船公司筛选概览，不会修改货运记录中的承运人。");
			t.Add(trSearch, "Search the loaded shipment overview by its recorded names, references or tracking information.", "Recherchez dans les envois chargés par noms, références ou informations de suivi.", "Busque en los envíos cargados por nombres, referencias o información de seguimiento.", "Geladene Sendungsübersicht nach gespeicherten Namen, Referenzen oder Trackingangaben durchsuchen.", "按已记录的名称、参考号或跟踪信息搜索已载入的货运概览。");
			// The quick-lookup box, its button and its hint label are grouped together; the
			// button's text repeats that nothing is saved, so the lookup is not mistaken for
			// creating a shipment.
			t.Add(trQuick, "Enter a container, bill of lading or air waybill number to look it up without creating a shipment.", "Saisissez un conteneur, connaissement ou lettre de transport aérien sans créer d'envoi.", "Introduzca contenedor, conocimiento de embarque o guía aérea sin crear un envío.", "Container-, Konnossement- oder Luftfrachtbriefnummer ohne neue Sendung eingeben.", "输入集装箱、提单或航空运单号，无需创建货运即可查询。");
			t.Add(trQuickB, "Identify the entered number and open the available public tracking page. This quick lookup does not save a shipment.", "Identifiez le numéro et ouvrez le suivi public disponible. Cette recherche rapide n'enregistre pas d'envoi.", "Identifique el número y abra el seguimiento público disponible. La consulta no guarda un envío.", "Eingegebene Nummer erkennen und verfügbare öffentliche Trackingseite öffnen. Die Kurzsuche speichert keine Sendung.", "识别输入号码并打开可用的公开跟踪页面，此快速查询不会保存货运。");
			t.Add(trQuickHint, "Read how the quick lookup interpreted your number and any guidance about the next step.", "Lisez l'interprétation du numéro et les indications pour la prochaine étape.", "Lea cómo se interpretó el número y las indicaciones del siguiente paso.", "Interpretation der eingegebenen Nummer und Hinweise zum nächsten Schritt lesen.", "查看快速查询如何识别该号码，以及下一步操作提示。");
			t.Add(trList, "Select a shipment to open or track it. Columns summarize carrier, references, containers, vessel, ETA and status; click a header to sort.", "Sélectionnez un envoi. Colonnes : compagnie, références, conteneurs, navire, ETA et statut ; cliquez un en-tête pour trier.", "Seleccione un envío. Columnas: naviera, referencias, contenedores, buque, ETA y estado; pulse encabezado para ordenar.", "Sendung zum Öffnen oder Verfolgen wählen. Spalten zeigen Reederei, Referenzen, Container, Schiff, ETA und Status; Kopf zum Sortieren anklicken.", "选择货运以打开或跟踪。列中汇总承运人、参考号、集装箱、船舶、预计到达和状态；点击列标题可排序。");
			// The empty-state message gets its own entry so the tour can explain the difference
			// between having no tracked shipments and having all of them hidden by filters.
			t.Add(trEmpty, "This message explains whether there are no tracked shipments or the current filters hide them.", "Ce message distingue l'absence d'envois suivis des résultats masqués par les filtres.", "El mensaje indica si no hay envíos seguidos o si los filtros los ocultan.", "Dieser Hinweis unterscheidet fehlende Sendungen von durch Filter ausgeblendeten Ergebnissen.", "此消息说明是没有跟踪货运，还是当前筛选隐藏了它们。");
			t.Add(trStatus, "Overview refresh results and tracking-action messages appear here.", "Les résultats d'actualisation et messages d'actions de suivi apparaissent ici.", "Aquí aparecen resultados de actualización y mensajes de seguimiento.", "Hier erscheinen Aktualisierungsergebnisse und Meldungen zu Trackingaktionen.", "此处显示概览刷新结果及跟踪操作消息。");
		}
		/// <summary>
		/// Convenience overload that uses this form as the owner of any catalogue preparation that
		/// has to run.
		/// </summary>
		ManufacturerCandidateSession PrepareManufacturerSession() { return PrepareManufacturerSession(this); }
		/// <summary>
		/// Returns an already prepared session when TryPreparedManufacturerSession yields one.
		/// Otherwise it runs PrepareUnifiedCatalogue under the given owner, or under this form when
		/// owner is null. The delegate passed in builds the session, stores it in the captured
		/// local and hands back the session's Catalog. The returned session is therefore whatever
		/// that delegate last assigned, and it stays null if PrepareUnifiedCatalogue never calls
		/// the delegate. Exceptions from preparation, such as CataloguePreparingException, are not
		/// caught here and reach the caller.
		/// </summary>
		ManufacturerCandidateSession PrepareManufacturerSession(Form owner) { ManufacturerCandidateSession session; if (TryPreparedManufacturerSession(out session)) return session; session = null; PrepareUnifiedCatalogue(owner ?? this, delegate { session = BuildPreparedManufacturerSession(); return session.Catalog; }); return session; }
		/// <summary>
		/// Creates the finder button, stores it in manufacturerFinderButton and attaches its click
		/// handler. RefreshManufacturerFinderButton can only update the button after this has run.
		/// </summary>
		Button BuildManufacturerFinderButton()
		{
			// The caption comes from ManufacturerText.T("title"), the same lookup used for the
			// result window's title and by the refresh method, so all three show the same text.
			manufacturerFinderButton = new Button { Name = "manufacturerFinderButton", Text = ManufacturerText.T("title"), AutoSize = true, Height = 27, FlatStyle = FlatStyle.System, Margin = new Padding(2, 1, 8, 1) };
			manufacturerFinderButton.Click += delegate
			{
				// Any exception raised from the permission check through the result window ends
				// the click here. A catalogue that is still being prepared is reported quietly on
				// the status line, and every other failure is raised as a warning.
				try
				{
					// The read check runs before the session is prepared and the picker is built.
					// The same check is passed to the picker as a callback and runs again after
					// OK, so no results are assembled or shown unless the check still passes at
					// that point.
					RequireFinderRead();
					// The picker gets the manufacturer session, which may have been built just
					// now, the current part text as its starting input and the form's font. The
					// using block disposes the picker even when the result window or a check
					// throws.
					using (var picker = new ManufacturerPickerForm(PrepareManufacturerSession(), false, partBox.Text, Font, RequireFinderRead))
					{
						// Preselects the brand chosen in the brand box. Convert.ToString turns a
						// null SelectedItem into an empty string, so the picker receives "" rather
						// than null when no brand is selected.
						picker.SelectEquipmentBrand(Convert.ToString(brandBox.SelectedItem));
						picker.Icon = Icon;
						// Any result other than OK, including closing the window, ends the click
						// without a result window and without the second permission check.
						if (picker.ShowDialog(this) != DialogResult.OK) return;
						RequireFinderRead();
						var output = new StringBuilder();
						// Each selected candidate contributes its source text followed by a dashed
						// separator line. For example, two candidates produce text, separator,
						// text, separator. With no selected candidates the window still opens,
						// with an empty text box.
						foreach (var candidate in picker.SelectedCandidates) { output.AppendLine(ManufacturerPickerForm.SourceText(candidate)); output.AppendLine("--------------------------------"); }
						// The result window uses the main form's font, opens at 1000 by 680
						// centred on this form, and its minimum width comes from InvSaveLeft. The
						// using block disposes it once its modal ShowDialog returns.
						using (var result = new Form { Text = ManufacturerText.T("title"), Font = Font, Size = new Size(1000, 680), MinimumSize = new Size(InvSaveLeft, 450), StartPosition = FormStartPosition.CenterParent })
						{ result.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Text = output.ToString() }); result.ShowDialog(this); }
					}
				}
				catch (CataloguePreparingException x) { if (status != null) status.Text = x.Message; }
				catch (Exception x) { Warn(x.Message); }
			};
			// Returns the same instance held in the field, so the caller places the button that
			// the refresh method later updates.
			return manufacturerFinderButton;
		}
		/// <summary>
		/// Brings the finder button into line with the current caption text and read permission. It
		/// can be called at any time, including before the button has been built.
		/// </summary>
		void RefreshManufacturerFinderButton()
		{
			// Returns early when the button has not been created yet, so calling this before
			// BuildManufacturerFinderButton does nothing.
			if (manufacturerFinderButton == null) return;
			manufacturerFinderButton.Text = ManufacturerText.T("title");
            // The enabled state simply mirrors FinderReadAllowed. The click handler still calls
            // RequireFinderRead itself, so a click is checked even if this refresh has not run
            // since permissions changed.
            manufacturerFinderButton.Enabled = FinderReadAllowed;
		}
		/// <summary>
		/// Lets the user pick a stock record for an offered catalogue part, and has three outcomes.
		/// It returns null when stock access is missing, throws OperationCanceledException when the
		/// user cancels, and otherwise returns the review form's SelectedStock. Callers therefore
		/// need to handle null and cancellation separately. The guard callback is passed to the
		/// review form unchanged.
		/// </summary>
		InventoryOfferStock ChooseManufacturerStock(CatalogPart offered, Action guard)
		{
			// Both the plan feature "stock" and the employee right "stock.read" are required. If
			// either is missing, the method returns null without showing any dialog, so a missing
			// right never looks like a cancelled selection.
			if (!PlanAccess.Has("stock") || !EmployeeAccess.Has("stock.read")) return null;
			// The review form works on ims and is limited to the warehouse returned by
			// WarehouseFilterId(), so the stock offered follows the current warehouse filter.
			using (var review = new InventoryOfferReviewForm(ims, offered, WarehouseFilterId(), Font, guard))
			{
				review.Icon = Icon;
				// Cancelling is reported by throwing rather than by returning null, so a caller
				// that does not catch OperationCanceledException will have the whole surrounding
				// action stopped.
				if (review.ShowDialog(this) != DialogResult.OK) throw new OperationCanceledException("Manufacturer offer selection cancelled.");
				return review.SelectedStock;
			}
		}
    }
}
