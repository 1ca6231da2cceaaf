/*
 * Holds the user-interface texts for the company setup and invoice layout screens in a single
 * table, keyed by short string names, with one row of translations per key. T gives the text for
 * the interface language by handing a row and L.Cur to AdditionalUiLanguages.Select, English
 * returns the row's first entry directly, and Keys exposes every key name. The table is built
 * once, when the class is first used, and the code shown here only reads it afterwards. A key that
 * is not in the table comes back unchanged from both lookups, so a missing entry shows its key
 * name rather than failing.
 */
using System;
using System.Collections.Generic;

namespace ValroLor
{
    /// <summary>
    /// Static lookup class with no instance state; all three members read the one shared dictionary
    /// below. Callers pass a key such as "next" or "layPBox.Width" and get back display text. Some
    /// values hold composite-format placeholders such as {0} or {1} (for example "layPage",
    /// "layWTiff" and "layWUnread"). The class returns those strings as they are, so the caller
    /// must fill them with string.Format. Neither lookup method does any formatting or escaping of
    /// its own.
    /// </summary>
    public static class CompanySetupText
    {
        /// <summary>
        /// Maps a key to its translations. The rows list them in the order English, French,
        /// Spanish, German, Chinese, so an index picks the same language in every row, and English
        /// relies on index 0 being the English text. The collection initializer calls Add for each
        /// entry, so a repeated key would throw while the type is being initialized, and the class
        /// would then fail on every later use. Keys use the default case-sensitive ordinal
        /// comparison: "layVAlign.left" and "layVAlign.Left" are different keys. Dots and prefixes
        /// inside keys such as "layB.company.name" are only naming; nothing here splits or parses
        /// them.
        /// </summary>
        private static readonly Dictionary<string, string[]> text = new Dictionary<string, string[]>
        {
            { "title", new[]{"Company & workspace","Entreprise et espace de travail","Empresa y espacio de trabajo","Unternehmen und Arbeitsbereich","公司与工作区"} },
            { "country", new[]{"Country and language","Pays et langue","País e idioma","Land und Sprache","国家与语言"} },
            { "info", new[]{"Company information","Informations de l’entreprise","Información de la empresa","Unternehmensdaten","公司信息"} },
            { "layout", new[]{"Sample invoice and layout","Facture exemple et mise en page","Factura de ejemplo y diseño","Beispielrechnung und Layout","示例发票与版式"} },
            { "role", new[]{"Business role","Rôle de l’entreprise","Función de la empresa","Geschäftsrolle","业务角色"} },
            { "review", new[]{"Review and save","Vérifier et enregistrer","Revisar y guardar","Prüfen und speichern","检查并保存"} },
            { "next", new[]{"Next →","Suivant →","Siguiente →","Weiter →","下一步 →"} },
            { "back", new[]{"← Back","← Retour","← Atrás","← Zurück","← 上一步"} },
            { "presets", new[]{"Add country suggestions","Ajouter les suggestions du pays","Añadir sugerencias del país","Ländervorschläge hinzufügen","添加国家建议"} },
            { "presetNote", new[]{"Identifiers are editable suggestions. Review the labels and requirements for your business; presets do not certify legal compliance.","Les identifiants sont des suggestions modifiables. Vérifiez les libellés et obligations de votre entreprise ; ces suggestions ne certifient pas la conformité légale.","Los identificadores son sugerencias editables. Revise los campos de su empresa; no certifican el cumplimiento legal.","Kennungen sind bearbeitbare Vorschläge. Prüfen Sie die Anforderungen Ihres Unternehmens; Vorschläge bestätigen keine Rechtskonformität.","标识符为可编辑建议。请核实企业的字段和要求；预设不代表法律合规认证。"} },
            { "countryLabel", new[]{"Country","Pays","País","Land","国家"} },
            { "language", new[]{"Interface language","Langue de l’interface","Idioma de la interfaz","Oberflächensprache","界面语言"} },
            { "languageOverride", new[]{"Keep my language choice when country changes","Conserver ma langue si le pays change","Mantener mi idioma al cambiar de país","Sprachauswahl bei Länderwechsel behalten","更改国家时保留语言选择"} },
            { "languageNote", new[]{"Choose an interface language. Portuguese and Arabic are previews; some specialist screens still use English.","Choisissez la langue de l’interface. Le portugais et l’arabe sont en aperçu ; certains écrans spécialisés restent en anglais.","Elija el idioma de la interfaz. El portugués y el árabe están en vista previa. Algunas pantallas especializadas siguen en inglés.","Wählen Sie die Oberflächensprache. Portugiesisch und Arabisch sind Vorschauversionen. Einige Fachansichten sind weiterhin auf Englisch verfügbar.","请选择界面语言。葡萄牙语和阿拉伯语为预览版，部分专业界面仍显示为英语。"} },
            { "currency", new[]{"Currency (ISO code)","Devise (code ISO)","Moneda (código ISO)","Währung (ISO-Code)","货币（ISO代码）"} },
            { "locked", new[]{"Confirmed ledger currency is locked. Country changes do not recalculate saved balances, taxes or documents.","La devise comptable confirmée est verrouillée. Un changement de pays ne recalcule ni soldes, ni taxes, ni documents enregistrés.","La moneda contable confirmada está bloqueada. Cambiar de país no recalcula saldos, impuestos ni documentos.","Die bestätigte Buchwährung ist gesperrt. Länderwechsel berechnen gespeicherte Salden, Steuern oder Belege nicht neu.","已确认的账本货币已锁定。更改国家不会重算余额、税额或历史单据。"} },
            { "identifier", new[]{"Identifiers (values are text)","Identifiants (valeurs en texte)","Identificadores (valores de texto)","Kennungen (Textwerte)","标识符（文本值）"} },
            { "label", new[]{"Label","Libellé","Etiqueta","Bezeichnung","标签"} },
            { "value", new[]{"Value","Valeur","Valor","Wert","值"} },
            { "visible", new[]{"Print / share","Imprimer / partager","Imprimir / compartir","Drucken / teilen","打印／分享"} },
            { "required", new[]{"Required","Obligatoire","Obligatorio","Erforderlich","必填"} },
            { "add", new[]{"Add field","Ajouter un champ","Añadir campo","Feld hinzufügen","添加字段"} },
            { "remove", new[]{"Remove","Supprimer","Eliminar","Entfernen","删除"} },
            { "import", new[]{"Import a local sample…","Importer un exemple local…","Importar ejemplo local…","Lokales Beispiel importieren…","导入本地示例…"} },
            { "editLayout", new[]{"Edit invoice layout…","Modifier la mise en page…","Editar diseño de factura…","Rechnungslayout bearbeiten…","编辑发票版式…"} },
            { "sampleNote", new[]{"Import is optional and stays local. Choose which company is yours and accept each suggested value in the editor. Correct the layout with a synthetic preview before saving; sample transaction data must be excluded.","L’import est facultatif et reste local. Choisissez votre entreprise et acceptez chaque valeur dans l’éditeur. Corrigez la mise en page avec un aperçu fictif ; les anciennes données de transaction doivent être exclues.","Importación opcional y local. Elija su empresa y acepte cada valor en el editor. Corrija el diseño con una vista ficticia y excluya datos de la transacción de ejemplo.","Import ist optional und lokal. Wählen Sie Ihr Unternehmen und bestätigen Sie jeden Wert im Editor. Prüfen Sie das Layout mit einer Beispielvorschau; alte Transaktionsdaten müssen ausgeschlossen sein.","导入为可选且仅在本地处理。请在编辑器中选择自己的公司并逐项接受建议。使用模拟预览校正版式，排除示例交易数据。"} },
            { "buyer", new[]{"Buyer","Acheteur","Comprador","Käufer","买方"} },
            { "supplier", new[]{"Supplier","Fournisseur","Proveedor","Lieferant","供应商"} },
            { "both", new[]{"Both","Les deux","Ambos","Beides","两者"} },
            { "roleNote", new[]{"This preference selects your starting trading workspace. Existing history and purchased modules remain available; employee permissions and paid access still apply.","Cette préférence choisit l’espace commercial initial. L’historique et les modules achetés restent accessibles ; les permissions et l’abonnement s’appliquent toujours.","Esta preferencia elige el espacio comercial inicial. Historial y módulos siguen disponibles; se aplican permisos y acceso contratado.","Diese Einstellung wählt den Startbereich. Historie und gekaufte Module bleiben verfügbar; Mitarbeiterrechte und bezahlter Zugriff gelten weiterhin.","此偏好决定初始交易工作区。历史和已购模块仍可访问；员工权限和付费访问限制继续生效。"} },
            { "save", new[]{"Save company setup","Enregistrer la configuration","Guardar configuración","Einrichtung speichern","保存公司设置"} },
            { "tax", new[]{"VAT / sales tax rate (%)","Taux de TVA / taxe (%)","IVA / impuesto (%)","MwSt. / Umsatzsteuer (%)","增值税／销售税率（%）"} },
            { "noTemplate", new[]{"Standard document layout (no custom template selected)","Mise en page standard (aucun modèle personnalisé)","Diseño estándar (sin plantilla personalizada)","Standardlayout (keine eigene Vorlage)","标准单据版式（未选择自定义模板）"} },
            { "reviewNote", new[]{"Review these details before saving. Visible identifiers may be included in new documents and reviewed trading snapshots. Bank details remain local. Existing issued documents keep their original identity.","Vérifiez ces données avant d’enregistrer. Les identifiants visibles peuvent figurer dans les nouveaux documents et échanges validés. Les coordonnées bancaires restent locales. Les documents émis conservent leur identité d’origine.","Revise antes de guardar. Los identificadores visibles pueden incluirse en nuevos documentos e intercambios revisados. Los datos bancarios permanecen locales; los documentos emitidos conservan su identidad.","Prüfen Sie vor dem Speichern. Sichtbare Kennungen können in neue Belege und geprüfte Handelssnapshots einfließen. Bankdaten bleiben lokal; ausgestellte Belege behalten ihre Identität.","保存前请核实信息。可见标识符可用于新单据和经过审核的交易快照。银行信息保留在本地，已开具单据保留原始身份。"} },
            { "layTitle", new[]{"Company invoice layout — local review","Mise en page de la facture — vérification locale","Diseño de la factura de la empresa — revisión local","Rechnungslayout des Unternehmens — lokale Prüfung","公司发票版式 — 本地检查"} },
            { "layTabFields", new[]{"1  Company fields","1  Champs de l’entreprise","1  Campos de la empresa","1  Firmenangaben","1  公司字段"} },
            { "layTabDesigner", new[]{"2  Layout designer","2  Éditeur de mise en page","2  Editor de diseño","2  Layout-Editor","2  版式设计"} },
            { "layTabPreview", new[]{"3  Synthetic preview / print","3  Aperçu fictif / impression","3  Vista previa de ejemplo / imprimir","3  Vorschau mit Beispieldaten / Druck","3  示例预览／打印"} },
            { "layTabNotes", new[]{"Import notes","Notes d’import","Notas de importación","Importhinweise","导入说明"} },
            { "laySave", new[]{"Save reviewed layout","Enregistrer la mise en page vérifiée","Guardar el diseño revisado","Geprüftes Layout speichern","保存已检查的版式"} },
            { "layPreview", new[]{"Synthetic preview","Aperçu fictif","Vista previa de ejemplo","Vorschau mit Beispieldaten","示例预览"} },
            { "layStatusStart", new[]{"Imported text stays excluded until you bind it or explicitly approve it as static. Drag elements to move; drag their lower-right corner to resize.","Le texte importé reste exclu tant que vous ne l’avez pas lié à un champ ou approuvé comme texte fixe. Faites glisser un élément pour le déplacer, et son coin inférieur droit pour changer sa taille.","El texto importado queda excluido hasta que lo vincule a un campo o lo apruebe como texto fijo. Arrastre un elemento para moverlo y su esquina inferior derecha para cambiar su tamaño.","Importierter Text bleibt ausgeschlossen, bis Sie ihn einem Feld zuordnen oder ausdrücklich als festen Text freigeben. Ziehen Sie ein Element, um es zu verschieben, und seine rechte untere Ecke, um die Größe zu ändern.","导入的文字在绑定到字段或明确批准为固定文字之前不会使用。拖动元素可移动它；拖动其右下角可调整大小。"} },
            { "layStatusSample", new[]{"Review the original sample alongside editable suggestions. Read Import notes for extraction limits; no sample transaction values are included automatically.","Comparez l’exemple original avec les suggestions modifiables. Les notes d’import indiquent les limites de la lecture ; aucune valeur de transaction de l’exemple n’est reprise automatiquement.","Compare el ejemplo original con las sugerencias editables. Las notas de importación indican los límites de la lectura; ningún valor de transacción del ejemplo se incluye automáticamente.","Vergleichen Sie das Originalbeispiel mit den änderbaren Vorschlägen. Die Importhinweise nennen die Grenzen der Auswertung; keine Buchungswerte aus dem Beispiel werden automatisch übernommen.","请对照原始示例检查可编辑的建议。导入说明列出了读取的限制；示例中的交易数值不会被自动使用。"} },
            { "layStatusPreview", new[]{"Synthetic data only. Review all pages. Print opens the local printer / Save as PDF dialog.","Données fictives uniquement. Vérifiez toutes les pages. Imprimer ouvre la fenêtre de l’imprimante / d’enregistrement en PDF.","Solo datos de ejemplo. Revise todas las páginas. Imprimir abre la ventana de la impresora / de guardar como PDF.","Nur Beispieldaten. Prüfen Sie alle Seiten. Drucken öffnet das Fenster für Drucker / Als PDF speichern.","仅为示例数据。请检查所有页面。打印会打开本机打印机／另存为 PDF 窗口。"} },
            { "layPreviewFailed", new[]{"If the preview cannot be shown here, open it in your web browser.","Si l’aperçu ne peut pas s’afficher ici, ouvrez-le dans votre navigateur.","Si la vista previa no se puede mostrar aquí, ábrala en su navegador.","Wenn die Vorschau hier nicht angezeigt werden kann, öffnen Sie sie in Ihrem Browser.","如果此处无法显示预览，请在浏览器中打开。"} },
            { "layOpenPreview", new[]{"Open local preview","Ouvrir l’aperçu local","Abrir la vista previa local","Lokale Vorschau öffnen","打开本地预览"} },
            { "layPreviewCaption", new[]{"Preview","Aperçu","Vista previa","Vorschau","预览"} },
            { "layNoSample", new[]{"No imported sample.","Aucun exemple importé.","No hay ningún ejemplo importado.","Kein importiertes Beispiel.","没有导入的示例。"} },
            { "layFieldsIntro", new[]{"Which company is yours? Select a block, tick each value you accept, and edit it if needed. Existing values change only for checked fields.","Quelle entreprise est la vôtre ? Choisissez un bloc, cochez chaque valeur que vous acceptez et modifiez-la si besoin. Seuls les champs cochés modifient les valeurs existantes.","¿Cuál es su empresa? Elija un bloque, marque cada valor que acepte y modifíquelo si hace falta. Solo los campos marcados cambian los valores existentes.","Welches Unternehmen ist Ihres? Wählen Sie einen Block, haken Sie jeden Wert an, den Sie übernehmen, und ändern Sie ihn bei Bedarf. Nur angehakte Felder ändern die bisherigen Werte.","哪家公司是您的？请选择一个信息块，勾选您接受的每个值，必要时进行修改。只有勾选的字段会更改现有值。"} },
            { "layNoParties", new[]{"No company candidates. Your company fields remain editable in Company setup.","Aucune entreprise trouvée. Vos informations restent modifiables dans la configuration de l’entreprise.","No se encontró ninguna empresa. Sus datos siguen siendo editables en la configuración de la empresa.","Kein Unternehmen gefunden. Ihre Firmenangaben bleiben in der Unternehmenseinrichtung änderbar.","未找到公司。您的公司信息仍可在公司设置中编辑。"} },
            { "layColAccept", new[]{"Accept","Accepter","Aceptar","Übernehmen","接受"} },
            { "layColField", new[]{"Field","Champ","Campo","Feld","字段"} },
            { "layColValue", new[]{"Proposed value (editable)","Valeur proposée (modifiable)","Valor propuesto (editable)","Vorgeschlagener Wert (änderbar)","建议值（可编辑）"} },
            { "layColExisting", new[]{"Current value","Valeur actuelle","Valor actual","Aktueller Wert","当前值"} },
            { "layColSource", new[]{"Source / page","Source / page","Origen / página","Quelle / Seite","来源／页"} },
            { "layPage", new[]{"Page {0}","Page {0}","Página {0}","Seite {0}","第 {0} 页"} },
            { "layPageTable", new[]{"Page & table","Page et tableau","Página y tabla","Seite und Tabelle","页面与表格"} },
            { "layAddText", new[]{"Add text","Ajouter un texte","Añadir texto","Text hinzufügen","添加文字"} },
            { "layAddLine", new[]{"Add line","Ajouter une ligne","Añadir línea","Linie hinzufügen","添加线条"} },
            { "layAddBox", new[]{"Add box","Ajouter un cadre","Añadir recuadro","Rahmen hinzufügen","添加方框"} },
            { "layDelete", new[]{"Delete","Supprimer","Eliminar","Löschen","删除"} },
            { "layLogo", new[]{"Choose logo…","Choisir un logo…","Elegir logotipo…","Logo auswählen…","选择徽标…"} },
            { "layCrop", new[]{"Crop selected source region","Recadrer la zone choisie de l’exemple","Recortar la zona elegida del ejemplo","Gewählten Bereich des Beispiels zuschneiden","裁剪示例中选定的区域"} },
            { "laySourceText", new[]{"Use selected source text","Utiliser le texte choisi de l’exemple","Usar el texto elegido del ejemplo","Gewählten Text des Beispiels verwenden","使用示例中选定的文字"} },
            { "layStandard", new[]{"Standard layout","Mise en page standard","Diseño estándar","Standardlayout","标准版式"} },
            { "layStandardAsk", new[]{"Replace this draft layout with the standard layout?","Remplacer cette mise en page par la mise en page standard ?","¿Reemplazar este diseño por el diseño estándar?","Dieses Layout durch das Standardlayout ersetzen?","用标准版式替换此版式吗？"} },
            { "layCaption", new[]{"Invoice layout","Mise en page de la facture","Diseño de la factura","Rechnungslayout","发票版式"} },
            { "laySourceMessage", new[]{"Import a local sample from Company setup to compare/crop the original page. You can also add a logo with the “Choose logo…” button.","Importez un exemple local depuis la configuration de l’entreprise pour comparer ou recadrer la page originale. Vous pouvez aussi ajouter un logo avec le bouton « Choisir un logo… ».","Importe un ejemplo local desde la configuración de la empresa para comparar o recortar la página original. También puede añadir un logotipo con el botón «Elegir logotipo…».","Importieren Sie in der Unternehmenseinrichtung ein lokales Beispiel, um die Originalseite zu vergleichen oder zuzuschneiden. Ein Logo fügen Sie mit der Schaltfläche „Logo auswählen…“ hinzu.","请在公司设置中导入本地示例，以便比较或裁剪原始页面。也可以用“选择徽标…”按钮添加徽标。"} },
            { "layTableHint", new[]{"Line table — repeats on each page","Tableau des lignes — répété sur chaque page","Tabla de líneas — se repite en cada página","Positionstabelle — auf jeder Seite wiederholt","明细表 — 每页重复"} },
            { "layLogoMissing", new[]{"Logo","Logo","Logotipo","Logo","徽标"} },
            { "layRefresh", new[]{"Refresh preview","Actualiser l’aperçu","Actualizar la vista previa","Vorschau aktualisieren","刷新预览"} },
            { "layPrint", new[]{"Print / PDF","Imprimer / PDF","Imprimir / PDF","Drucken / PDF","打印／PDF"} },
            { "layBinding", new[]{"Field shown in the selected box","Champ affiché dans le cadre choisi","Campo mostrado en el recuadro elegido","Feld im gewählten Rahmen","所选框中显示的字段"} },
            { "layWritable", new[]{"Open a writable workspace to edit company layouts.","Ouvrez un espace de travail modifiable pour changer la mise en page.","Abra un espacio de trabajo editable para cambiar el diseño.","Öffnen Sie einen beschreibbaren Arbeitsbereich, um das Layout zu ändern.","请打开可写的工作区以编辑公司版式。"} },
            { "layNeedTextRegion", new[]{"Drag a rectangle around text on the original page first.","Tracez d’abord un rectangle autour d’un texte sur la page originale.","Primero trace un rectángulo alrededor de un texto en la página original.","Ziehen Sie zuerst ein Rechteck um einen Text auf der Originalseite.","请先在原始页面上拖出一个框住文字的矩形。"} },
            { "layNoTextInRegion", new[]{"No extracted text in that region. Add an editable text element and enter it manually.","Aucun texte lu dans cette zone. Ajoutez un élément texte et saisissez-le vous-même.","No se leyó ningún texto en esa zona. Añada un elemento de texto y escríbalo usted mismo.","In diesem Bereich wurde kein Text erkannt. Fügen Sie ein Textelement hinzu und geben Sie den Text selbst ein.","该区域没有读取到文字。请添加文字元素并手动输入。"} },
            { "layNeedCropRegion", new[]{"Drag a rectangle around a logo/static region on the original page first. A rendered page is required.","Tracez d’abord un rectangle autour d’un logo ou d’une zone fixe sur la page originale. Une image de la page est nécessaire.","Primero trace un rectángulo alrededor de un logotipo o una zona fija de la página original. Se necesita una imagen de la página.","Ziehen Sie zuerst ein Rechteck um ein Logo oder einen festen Bereich der Originalseite. Dafür wird ein Bild der Seite benötigt.","请先在原始页面上框选徽标或固定区域。需要该页面的图像。"} },
            { "layCropTooBig", new[]{"Choose a smaller static branding region. A whole sample invoice cannot become an output background.","Choisissez une zone plus petite. Une facture exemple entière ne peut pas servir de fond.","Elija una zona más pequeña. Una factura de ejemplo completa no puede servir de fondo.","Wählen Sie einen kleineren Bereich. Eine ganze Beispielrechnung kann nicht als Hintergrund dienen.","请选择较小的区域。整张示例发票不能用作背景。"} },
            { "layLogoTooLarge", new[]{"The logo file is larger than 8 MB. Choose a smaller picture.","Le fichier du logo dépasse 8 Mo. Choisissez une image plus petite.","El archivo del logotipo supera 8 MB. Elija una imagen más pequeña.","Die Logodatei ist größer als 8 MB. Wählen Sie ein kleineres Bild.","徽标文件大于 8 MB。请选择较小的图片。"} },
            { "layLogoTooMany", new[]{"The logo has more than 12 megapixels. Choose a smaller picture.","Le logo dépasse 12 mégapixels. Choisissez une image plus petite.","El logotipo supera 12 megapíxeles. Elija una imagen más pequeña.","Das Logo hat mehr als 12 Megapixel. Wählen Sie ein kleineres Bild.","徽标超过 1200 万像素。请选择较小的图片。"} },
            { "layLogoFilter", new[]{"Logo images","Images de logo","Imágenes de logotipo","Logobilder","徽标图片"} },
            { "layApproveTitle", new[]{"Approve static branding crop","Valider le recadrage de la marque","Aprobar el recorte de la marca","Zuschnitt des Firmenlogos freigeben","批准品牌裁剪"} },
            { "layApproveText", new[]{"Include only reusable branding. Check that this crop contains no sample customer, invoice number, date, transaction amount or private details.","N’incluez que des éléments de marque réutilisables. Vérifiez que ce recadrage ne contient ni client, ni numéro de facture, ni date, ni montant, ni donnée privée de l’exemple.","Incluya solo elementos de marca reutilizables. Compruebe que este recorte no contiene cliente, número de factura, fecha, importe ni datos privados del ejemplo.","Nehmen Sie nur wiederverwendbare Firmenmerkmale auf. Prüfen Sie, dass dieser Zuschnitt keinen Kunden, keine Rechnungsnummer, kein Datum, keinen Betrag und keine privaten Angaben aus dem Beispiel enthält.","只包含可重复使用的品牌内容。请确认此裁剪不含示例中的客户、发票号、日期、金额或私人信息。"} },
            { "layApproveUse", new[]{"Use this crop as static branding","Utiliser ce recadrage comme marque fixe","Usar este recorte como marca fija","Diesen Zuschnitt als festes Firmenmerkmal verwenden","将此裁剪用作固定品牌内容"} },
            { "layNewText", new[]{"New text","Nouveau texte","Texto nuevo","Neuer Text","新文字"} },
            { "layNewLine", new[]{"Separator","Séparateur","Separador","Trennlinie","分隔线"} },
            { "layNewBox", new[]{"Box","Cadre","Recuadro","Rahmen","方框"} },
            { "laySelectedText", new[]{"Selected sample text (review)","Texte choisi de l’exemple (à vérifier)","Texto elegido del ejemplo (revisar)","Gewählter Beispieltext (prüfen)","选定的示例文字（待检查）"} },
            { "layBranding", new[]{"Reviewed branding","Marque vérifiée","Marca revisada","Geprüftes Firmenmerkmal","已检查的品牌内容"} },
            { "layNoSampleFields", new[]{"No sample imported, so there are no company fields to take over. Your company fields are edited in Company setup.","Aucun exemple importé : il n’y a donc pas de champs d’entreprise à reprendre. Vos informations se modifient dans la configuration de l’entreprise.","No se importó ningún ejemplo, así que no hay campos de empresa que tomar. Sus datos se editan en la configuración de la empresa.","Es wurde kein Beispiel importiert, daher gibt es keine Firmenangaben zu übernehmen. Ihre Firmenangaben ändern Sie in der Unternehmenseinrichtung.","尚未导入示例，因此没有可采用的公司字段。公司信息请在公司设置中编辑。"} },
            { "layUnassigned", new[]{"Fields without a company heading — choose the owner yourself","Champs sans en-tête d’entreprise — choisissez vous-même le propriétaire","Campos sin encabezado de empresa — elija usted mismo el titular","Felder ohne Firmenüberschrift — wählen Sie den Inhaber selbst","没有公司标题的字段 — 请自行选择所属公司"} },
            { "layNCompany", new[]{"Company","Entreprise","Empresa","Unternehmen","公司"} },
            { "layNCompanyDetails", new[]{"Company details","Coordonnées de l’entreprise","Datos de la empresa","Firmenangaben","公司详细信息"} },
            { "layNDocument", new[]{"Document","Document","Documento","Dokument","单据"} },
            { "layNNumber", new[]{"Number","Numéro","Número","Nummer","编号"} },
            { "layNDate", new[]{"Date","Date","Fecha","Datum","日期"} },
            { "layNSource", new[]{"Source document","Document d’origine","Documento de origen","Ursprungsdokument","来源单据"} },
            { "layNCustomer", new[]{"Customer","Client","Cliente","Kunde","客户"} },
            { "layNBank", new[]{"Bank account","Compte bancaire","Cuenta bancaria","Bankverbindung","银行账户"} },
            { "layNPayment", new[]{"Payment","Paiement","Pago","Zahlung","付款"} },
            { "layNDue", new[]{"Due date","Échéance","Vencimiento","Fälligkeit","到期日"} },
            { "layNTotals", new[]{"Totals","Totaux","Totales","Summen","合计"} },
            { "layNPage", new[]{"Page","Page","Página","Seite","页码"} },
            { "layNNotes", new[]{"Notes / payment terms","Notes / conditions de paiement","Notas / condiciones de pago","Notizen / Zahlungsbedingungen","备注／付款条件"} },
            { "layNElement", new[]{"Element","Élément","Elemento","Element","元素"} },
            { "layNReviewedText", new[]{"Reviewed text","Texte vérifié","Texto revisado","Geprüfter Text","已检查文字"} },
            { "layNSample", new[]{"Sample: {0}","Exemple : {0}","Ejemplo: {0}","Beispiel: {0}","示例：{0}"} },
            { "layB.none", new[]{"No field (fixed text)","Aucun champ (texte fixe)","Ningún campo (texto fijo)","Kein Feld (fester Text)","无字段（固定文字）"} },
            { "layB.company.name", new[]{"Company name","Raison sociale","Razón social","Firmenname","公司名称"} },
            { "layB.company.details", new[]{"Company details","Coordonnées de l’entreprise","Datos de la empresa","Firmenangaben","公司详细信息"} },
            { "layB.company.address", new[]{"Company address","Adresse de l’entreprise","Dirección de la empresa","Firmenadresse","公司地址"} },
            { "layB.company.phone", new[]{"Company phone","Téléphone de l’entreprise","Teléfono de la empresa","Telefon des Unternehmens","公司电话"} },
            { "layB.company.email", new[]{"Company e-mail","E-mail de l’entreprise","Correo de la empresa","E-Mail des Unternehmens","公司邮箱"} },
            { "layB.company.identifiers", new[]{"Company identifiers","Identifiants de l’entreprise","Identificadores de la empresa","Kennungen des Unternehmens","公司标识符"} },
            { "layB.company.bank", new[]{"Company bank account","Compte bancaire de l’entreprise","Cuenta bancaria de la empresa","Bankverbindung des Unternehmens","公司银行账户"} },
            { "layB.document.type", new[]{"Document title","Titre du document","Título del documento","Dokumenttitel","单据标题"} },
            { "layB.document.number", new[]{"Document number","Numéro du document","Número del documento","Dokumentnummer","单据编号"} },
            { "layB.document.date", new[]{"Document date","Date du document","Fecha del documento","Dokumentdatum","单据日期"} },
            { "layB.document.notes", new[]{"Document notes","Notes du document","Notas del documento","Notizen zum Dokument","单据备注"} },
            { "layB.document.payment", new[]{"Payment method","Mode de paiement","Forma de pago","Zahlungsart","付款方式"} },
            { "layB.document.due", new[]{"Due date","Date d’échéance","Fecha de vencimiento","Fälligkeitsdatum","到期日"} },
            { "layB.document.source", new[]{"Source document","Document d’origine","Documento de origen","Ursprungsdokument","来源单据"} },
            { "layB.document.details", new[]{"Document details","Détails du document","Detalles del documento","Dokumentangaben","单据详情"} },
            { "layB.customer.name", new[]{"Customer name","Nom du client","Nombre del cliente","Kundenname","客户名称"} },
            { "layB.customer.address", new[]{"Customer address","Adresse du client","Dirección del cliente","Kundenadresse","客户地址"} },
            { "layB.customer.details", new[]{"Customer details","Coordonnées du client","Datos del cliente","Kundenangaben","客户详细信息"} },
            { "layB.totals", new[]{"Totals","Totaux","Totales","Summen","合计"} },
            { "layB.total.net", new[]{"Amount to pay","Net à payer","Importe a pagar","Zahlbetrag","应付金额"} },
            { "layB.total.tax", new[]{"Tax amount","Montant de la taxe","Importe del impuesto","Steuerbetrag","税额"} },
            { "layB.total.subtotal", new[]{"Total before tax","Total hors taxe","Total sin impuestos","Summe ohne Steuer","税前合计"} },
            { "layB.page", new[]{"Page number","Numéro de page","Número de página","Seitenzahl","页码"} },
            { "layBIdentifier", new[]{"Identifier: {0}","Identifiant : {0}","Identificador: {0}","Kennung: {0}","标识符：{0}"} },
            { "layBNoLabel", new[]{"(no name)","(sans nom)","(sin nombre)","(ohne Namen)","（无名称）"} },
            { "layCatPlace", new[]{"Place and size","Position et taille","Posición y tamaño","Position und Größe","位置与大小"} },
            { "layCatContent", new[]{"Content","Contenu","Contenido","Inhalt","内容"} },
            { "layCatStyle", new[]{"Text style","Style du texte","Estilo del texto","Textstil","文字样式"} },
            { "layCatPrint", new[]{"Printing","Impression","Impresión","Druck","打印设置"} },
            { "layCatPage", new[]{"Page","Page","Página","Seite","页面"} },
            { "layCatTable", new[]{"Line table","Tableau des lignes","Tabla de líneas","Positionstabelle","明细表"} },
            { "layCatColumn", new[]{"Column","Colonne","Columna","Spalte","列"} },
            { "layYes", new[]{"Yes","Oui","Sí","Ja","是"} },
            { "layNo", new[]{"No","Non","No","Nein","否"} },
            { "layPBox.Name", new[]{"Name","Nom","Nombre","Name","名称"} },
            { "layDBox.Name", new[]{"The name of this box in the list on the right. It is not printed.","Le nom de ce cadre dans la liste de droite. Il n’est pas imprimé.","El nombre de este recuadro en la lista de la derecha. No se imprime.","Der Name dieses Rahmens in der Liste rechts. Er wird nicht gedruckt.","此框在右侧列表中的名称，不会打印。"} },
            { "layPBox.Kind", new[]{"Type","Type","Tipo","Art","类型"} },
            { "layDBox.Kind", new[]{"What the box prints: text, a line, a frame or a picture.","Ce que le cadre imprime : du texte, une ligne, un cadre ou une image.","Lo que imprime el recuadro: texto, una línea, un marco o una imagen.","Was der Rahmen druckt: Text, eine Linie, einen Rahmen oder ein Bild.","此框打印的内容：文字、线条、方框或图片。"} },
            { "layPBox.Binding", new[]{"Field","Champ","Campo","Feld","字段"} },
            { "layDBox.Binding", new[]{"The company or document detail printed in this box, filled in on each document. No field: the fixed text is printed.","L’information de l’entreprise ou du document imprimée dans ce cadre, remplie sur chaque document. Aucun champ : le texte fixe est imprimé.","El dato de la empresa o del documento que se imprime en este recuadro, rellenado en cada documento. Ningún campo: se imprime el texto fijo.","Die Angabe des Unternehmens oder des Dokuments, die in diesem Rahmen gedruckt und auf jedem Dokument ausgefüllt wird. Kein Feld: Der feste Text wird gedruckt.","此框中打印的公司或单据信息，每张单据自动填写。无字段时打印固定文字。"} },
            { "layPBox.Text", new[]{"Fixed text","Texte fixe","Texto fijo","Fester Text","固定文字"} },
            { "layDBox.Text", new[]{"Printed as written when the box shows no field.","Imprimé tel quel quand le cadre n’affiche aucun champ.","Se imprime tal cual cuando el recuadro no muestra ningún campo.","Wird so gedruckt, wie er geschrieben ist, wenn der Rahmen kein Feld zeigt.","当此框不显示字段时，按原样打印。"} },
            { "layPBox.X", new[]{"Left","Gauche","Izquierda","Links","左边距"} },
            { "layDBox.X", new[]{"Distance from the left edge of the page, in points (72 points = 2.54 cm).","Distance depuis le bord gauche de la page, en points (72 points = 2,54 cm).","Distancia desde el borde izquierdo de la página, en puntos (72 puntos = 2,54 cm).","Abstand vom linken Seitenrand, in Punkt (72 Punkt = 2,54 cm).","距页面左边缘的距离，单位为点（72 点 = 2.54 厘米）。"} },
            { "layPBox.Y", new[]{"Top","Haut","Arriba","Oben","上边距"} },
            { "layDBox.Y", new[]{"Distance from the top edge of the page, in points (72 points = 2.54 cm).","Distance depuis le bord supérieur de la page, en points (72 points = 2,54 cm).","Distancia desde el borde superior de la página, en puntos (72 puntos = 2,54 cm).","Abstand vom oberen Seitenrand, in Punkt (72 Punkt = 2,54 cm).","距页面上边缘的距离，单位为点（72 点 = 2.54 厘米）。"} },
            { "layPBox.Width", new[]{"Width","Largeur","Ancho","Breite","宽度"} },
            { "layDBox.Width", new[]{"Width of the box, in points.","Largeur du cadre, en points.","Ancho del recuadro, en puntos.","Breite des Rahmens, in Punkt.","此框的宽度，单位为点。"} },
            { "layPBox.Height", new[]{"Height","Hauteur","Alto","Höhe","高度"} },
            { "layDBox.Height", new[]{"Height of the box, in points.","Hauteur du cadre, en points.","Alto del recuadro, en puntos.","Höhe des Rahmens, in Punkt.","此框的高度，单位为点。"} },
            { "layPBox.Font", new[]{"Font","Police","Fuente","Schrift","字体"} },
            { "layDBox.Font", new[]{"Name of a font installed on this computer, for example Arial.","Nom d’une police installée sur cet ordinateur, par exemple Arial.","Nombre de una fuente instalada en este equipo, por ejemplo Arial.","Name einer auf diesem Computer installierten Schrift, zum Beispiel Arial.","本机已安装的字体名称，例如 Arial。"} },
            { "layPBox.FontSize", new[]{"Text size","Taille du texte","Tamaño del texto","Textgröße","文字大小"} },
            { "layDBox.FontSize", new[]{"Size of the text in points, from 6 to 72.","Taille du texte en points, de 6 à 72.","Tamaño del texto en puntos, de 6 a 72.","Größe des Textes in Punkt, von 6 bis 72.","文字大小，单位为点，6 至 72。"} },
            { "layPBox.Bold", new[]{"Bold","Gras","Negrita","Fett","粗体"} },
            { "layDBox.Bold", new[]{"Yes: the text is printed in bold.","Oui : le texte est imprimé en gras.","Sí: el texto se imprime en negrita.","Ja: Der Text wird fett gedruckt.","是：文字以粗体打印。"} },
            { "layPBox.Color", new[]{"Text colour","Couleur du texte","Color del texto","Textfarbe","文字颜色"} },
            { "layDBox.Color", new[]{"# and six hexadecimal digits, for example #202020 (almost black).","# suivi de six chiffres hexadécimaux, par exemple #202020 (presque noir).","# seguido de seis dígitos hexadecimales, por ejemplo #202020 (casi negro).","# und sechs Hexadezimalziffern, zum Beispiel #202020 (fast schwarz).","# 加六位十六进制数字，例如 #202020（接近黑色）。"} },
            { "layPBox.Background", new[]{"Background colour","Couleur de fond","Color de fondo","Hintergrundfarbe","背景颜色"} },
            { "layDBox.Background", new[]{"# and six hexadecimal digits, for example #FFFFFF (white).","# suivi de six chiffres hexadécimaux, par exemple #FFFFFF (blanc).","# seguido de seis dígitos hexadecimales, por ejemplo #FFFFFF (blanco).","# und sechs Hexadezimalziffern, zum Beispiel #FFFFFF (weiß).","# 加六位十六进制数字，例如 #FFFFFF（白色）。"} },
            { "layPBox.Align", new[]{"Alignment","Alignement","Alineación","Ausrichtung","对齐"} },
            { "layDBox.Align", new[]{"Where the text sits in the box: left, centre or right.","Place du texte dans le cadre : à gauche, centré ou à droite.","Posición del texto en el recuadro: a la izquierda, centrado o a la derecha.","Lage des Textes im Rahmen: links, zentriert oder rechts.","文字在框中的位置：左对齐、居中或右对齐。"} },
            { "layPBox.Repeat", new[]{"Pages","Pages","Páginas","Seiten","页面"} },
            { "layDBox.Repeat", new[]{"On which pages of a document the box is printed.","Sur quelles pages d’un document le cadre est imprimé.","En qué páginas de un documento se imprime el recuadro.","Auf welchen Seiten eines Dokuments der Rahmen gedruckt wird.","此框打印在单据的哪些页面上。"} },
            { "layPBox.Included", new[]{"Printed","Imprimé","Se imprime","Wird gedruckt","是否打印"} },
            { "layDBox.Included", new[]{"Only boxes set to Yes are printed. Text taken from the sample stays at No until you have checked it.","Seuls les cadres réglés sur Oui sont imprimés. Un texte repris de l’exemple reste sur Non tant que vous ne l’avez pas vérifié.","Solo se imprimen los recuadros con Sí. El texto tomado del ejemplo queda en No hasta que usted lo revise.","Nur Rahmen mit Ja werden gedruckt. Aus dem Beispiel übernommener Text bleibt auf Nein, bis Sie ihn geprüft haben.","只有设为“是”的框才会打印。取自示例的文字在您检查之前保持为“否”。"} },
            { "layPBox.Reviewed", new[]{"Checked","Vérifié","Revisado","Geprüft","已检查"} },
            { "layDBox.Reviewed", new[]{"Set it to Yes once you have checked a fixed text or a cropped picture: only then is such a box printed.","Réglez-le sur Oui après avoir vérifié un texte fixe ou une image recadrée : un tel cadre n’est imprimé qu’à cette condition.","Póngalo en Sí cuando haya revisado un texto fijo o una imagen recortada: solo entonces se imprime ese recuadro.","Setzen Sie es auf Ja, wenn Sie einen festen Text oder ein zugeschnittenes Bild geprüft haben: Erst dann wird ein solcher Rahmen gedruckt.","检查过固定文字或裁剪的图片后设为“是”：只有这样此类框才会打印。"} },
            { "layPPage.Name", new[]{"Layout name","Nom de la mise en page","Nombre del diseño","Name des Layouts","版式名称"} },
            { "layDPage.Name", new[]{"The name of this layout. It is not printed.","Le nom de cette mise en page. Il n’est pas imprimé.","El nombre de este diseño. No se imprime.","Der Name dieses Layouts. Er wird nicht gedruckt.","此版式的名称，不会打印。"} },
            { "layPPage.PageWidth", new[]{"Page width","Largeur de la page","Ancho de la página","Seitenbreite","页面宽度"} },
            { "layDPage.PageWidth", new[]{"In points: 595 for A4 (21 cm), 612 for US Letter.","En points : 595 pour le A4 (21 cm), 612 pour le format Letter américain.","En puntos: 595 para A4 (21 cm), 612 para Carta de EE. UU.","In Punkt: 595 für A4 (21 cm), 612 für US-Letter.","单位为点：A4（21 厘米）为 595，美国 Letter 为 612。"} },
            { "layPPage.PageHeight", new[]{"Page height","Hauteur de la page","Alto de la página","Seitenhöhe","页面高度"} },
            { "layDPage.PageHeight", new[]{"In points: 842 for A4 (29.7 cm), 792 for US Letter.","En points : 842 pour le A4 (29,7 cm), 792 pour le format Letter américain.","En puntos: 842 para A4 (29,7 cm), 792 para Carta de EE. UU.","In Punkt: 842 für A4 (29,7 cm), 792 für US-Letter.","单位为点：A4（29.7 厘米）为 842，美国 Letter 为 792。"} },
            { "layPPage.TableLeft", new[]{"Table left","Tableau : gauche","Tabla: izquierda","Tabelle links","表格左边距"} },
            { "layDPage.TableLeft", new[]{"Distance of the line table from the left edge of the page, in points.","Distance du tableau des lignes depuis le bord gauche de la page, en points.","Distancia de la tabla de líneas desde el borde izquierdo de la página, en puntos.","Abstand der Positionstabelle vom linken Seitenrand, in Punkt.","明细表距页面左边缘的距离，单位为点。"} },
            { "layPPage.TableTop", new[]{"Table top","Tableau : haut","Tabla: arriba","Tabelle oben","表格上边距"} },
            { "layDPage.TableTop", new[]{"Distance of the line table from the top edge of the page, in points.","Distance du tableau des lignes depuis le bord supérieur de la page, en points.","Distancia de la tabla de líneas desde el borde superior de la página, en puntos.","Abstand der Positionstabelle vom oberen Seitenrand, in Punkt.","明细表距页面上边缘的距离，单位为点。"} },
            { "layPPage.TableWidth", new[]{"Table width","Largeur du tableau","Ancho de la tabla","Tabellenbreite","表格宽度"} },
            { "layDPage.TableWidth", new[]{"Width of the line table, in points.","Largeur du tableau des lignes, en points.","Ancho de la tabla de líneas, en puntos.","Breite der Positionstabelle, in Punkt.","明细表的宽度，单位为点。"} },
            { "layPPage.TableBottom", new[]{"Table bottom","Tableau : bas","Tabla: abajo","Tabelle unten","表格下边界"} },
            { "layDPage.TableBottom", new[]{"Where the line table ends on each page, measured from the top edge, in points. Further lines go on the next page.","Où le tableau des lignes s’arrête sur chaque page, mesuré depuis le bord supérieur, en points. Les lignes suivantes passent à la page suivante.","Dónde termina la tabla de líneas en cada página, medido desde el borde superior, en puntos. Las líneas siguientes pasan a la página siguiente.","Wo die Positionstabelle auf jeder Seite endet, gemessen vom oberen Rand, in Punkt. Weitere Positionen kommen auf die nächste Seite.","明细表在每页结束的位置，从页面上边缘量起，单位为点。其余行打印在下一页。"} },
            { "layPPage.TableFont", new[]{"Table font","Police du tableau","Fuente de la tabla","Tabellenschrift","表格字体"} },
            { "layDPage.TableFont", new[]{"Name of a font installed on this computer, for example Arial.","Nom d’une police installée sur cet ordinateur, par exemple Arial.","Nombre de una fuente instalada en este equipo, por ejemplo Arial.","Name einer auf diesem Computer installierten Schrift, zum Beispiel Arial.","本机已安装的字体名称，例如 Arial。"} },
            { "layPPage.TableFontSize", new[]{"Table text size","Taille du texte du tableau","Tamaño del texto de la tabla","Textgröße der Tabelle","表格文字大小"} },
            { "layDPage.TableFontSize", new[]{"Size of the table text in points, from 6 to 32.","Taille du texte du tableau en points, de 6 à 32.","Tamaño del texto de la tabla en puntos, de 6 a 32.","Größe des Tabellentextes in Punkt, von 6 bis 32.","表格文字大小，单位为点，6 至 32。"} },
            { "layPPage.TableColor", new[]{"Table text colour","Couleur du texte du tableau","Color del texto de la tabla","Textfarbe der Tabelle","表格文字颜色"} },
            { "layDPage.TableColor", new[]{"# and six hexadecimal digits, for example #202020 (almost black).","# suivi de six chiffres hexadécimaux, par exemple #202020 (presque noir).","# seguido de seis dígitos hexadecimales, por ejemplo #202020 (casi negro).","# und sechs Hexadezimalziffern, zum Beispiel #202020 (fast schwarz).","# 加六位十六进制数字，例如 #202020（接近黑色）。"} },
            { "layPPage.HeaderColor", new[]{"Heading row colour","Couleur de la ligne de titres","Color de la fila de títulos","Farbe der Kopfzeile","标题行颜色"} },
            { "layDPage.HeaderColor", new[]{"Background of the heading row of the table: # and six hexadecimal digits, for example #EDEAE4.","Fond de la ligne de titres du tableau : # suivi de six chiffres hexadécimaux, par exemple #EDEAE4.","Fondo de la fila de títulos de la tabla: # seguido de seis dígitos hexadecimales, por ejemplo #EDEAE4.","Hintergrund der Kopfzeile der Tabelle: # und sechs Hexadezimalziffern, zum Beispiel #EDEAE4.","表格标题行的背景：# 加六位十六进制数字，例如 #EDEAE4。"} },
            { "layPPage.Columns", new[]{"Table columns","Colonnes du tableau","Columnas de la tabla","Tabellenspalten","表格列"} },
            { "layDPage.Columns", new[]{"1 to 8 columns. Click the … button to change their field, heading and width.","1 à 8 colonnes. Cliquez sur le bouton … pour changer leur champ, leur titre et leur largeur.","De 1 a 8 columnas. Pulse el botón … para cambiar su campo, su título y su ancho.","1 bis 8 Spalten. Klicken Sie auf die Schaltfläche …, um Feld, Überschrift und Breite zu ändern.","1 至 8 列。点击 … 按钮可更改列的字段、标题和宽度。"} },
            { "layPColumn.Binding", new[]{"Field","Champ","Campo","Feld","字段"} },
            { "layDColumn.Binding", new[]{"What the column shows for each line.","Ce que la colonne affiche pour chaque ligne.","Lo que muestra la columna en cada línea.","Was die Spalte für jede Position zeigt.","此列为每一行显示的内容。"} },
            { "layPColumn.Label", new[]{"Heading","Titre","Título","Überschrift","标题"} },
            { "layDColumn.Label", new[]{"The heading printed above the column.","Le titre imprimé au-dessus de la colonne.","El título que se imprime encima de la columna.","Die Überschrift, die über der Spalte gedruckt wird.","打印在此列上方的标题。"} },
            { "layPColumn.Width", new[]{"Width (%)","Largeur (%)","Ancho (%)","Breite (%)","宽度（%）"} },
            { "layDColumn.Width", new[]{"Share of the table width, in per cent.","Part de la largeur du tableau, en pourcentage.","Parte del ancho de la tabla, en porcentaje.","Anteil an der Tabellenbreite, in Prozent.","占表格宽度的百分比。"} },
            { "layVKind.Text", new[]{"Text","Texte","Texto","Text","文字"} },
            { "layVKind.Line", new[]{"Line","Ligne","Línea","Linie","线条"} },
            { "layVKind.Box", new[]{"Box","Cadre","Recuadro","Rahmen","方框"} },
            { "layVKind.Image", new[]{"Picture","Image","Imagen","Bild","图片"} },
            { "layVAlign.left", new[]{"Left","À gauche","A la izquierda","Links","左对齐"} },
            { "layVAlign.center", new[]{"Centre","Centré","Centrado","Zentriert","居中"} },
            { "layVAlign.right", new[]{"Right","À droite","A la derecha","Rechts","右对齐"} },
            { "layVRepeat.All", new[]{"Every page","Toutes les pages","Todas las páginas","Jede Seite","每一页"} },
            { "layVRepeat.First", new[]{"First page only","Première page seulement","Solo la primera página","Nur erste Seite","仅第一页"} },
            { "layVRepeat.Last", new[]{"Last page only","Dernière page seulement","Solo la última página","Nur letzte Seite","仅最后一页"} },
            { "layVColumn.reference", new[]{"Reference","Référence","Referencia","Referenz","参考号"} },
            { "layVColumn.description", new[]{"Description","Désignation","Descripción","Beschreibung","描述"} },
            { "layVColumn.quantity", new[]{"Quantity","Quantité","Cantidad","Menge","数量"} },
            { "layVColumn.price", new[]{"Unit price","Prix unitaire","Precio unitario","Einzelpreis","单价"} },
            { "layVColumn.amount", new[]{"Amount","Montant","Importe","Betrag","金额"} },
            { "layVColumn.index", new[]{"Line number","N° de ligne","N.º de línea","Positionsnummer","行号"} },
            { "layWProtected", new[]{"Protected PDF: no password is requested or saved. Use an unlocked local copy or enter fields manually.","PDF protégé : aucun mot de passe n’est demandé ni enregistré. Utilisez une copie locale non protégée ou saisissez les champs vous-même.","PDF protegido: no se pide ni se guarda ninguna contraseña. Use una copia local sin protección o escriba los campos usted mismo.","Geschütztes PDF: Es wird kein Passwort abgefragt oder gespeichert. Verwenden Sie eine ungeschützte lokale Kopie oder geben Sie die Felder selbst ein.","受保护的 PDF：不会询问或保存密码。请使用未加密的本地副本，或手动填写字段。"} },
            { "layWPdfPartial", new[]{"PDF extraction is partial. Check every page and candidate; unsupported content may be missing.","Le PDF n’a été lu qu’en partie. Vérifiez chaque page et chaque entreprise proposée ; un contenu non pris en charge peut manquer.","El PDF solo se leyó en parte. Revise cada página y cada empresa propuesta; puede faltar contenido no compatible.","Das PDF wurde nur teilweise gelesen. Prüfen Sie jede Seite und jedes vorgeschlagene Unternehmen; nicht unterstützte Inhalte können fehlen.","PDF 只读取了一部分。请检查每一页和每个候选公司；不支持的内容可能缺失。"} },
            { "layWWord", new[]{"Word document: text, tables, page header and footer and text boxes were read. Word has no fixed page layout, so the positions are approximate (from its page size, margins, table columns and alignment). The page cannot be shown as a picture here: choose your logo with Choose logo….","Document Word : le texte, les tableaux, l’en-tête et le pied de page et les zones de texte ont été lus. Word n’a pas de mise en page fixe : les positions sont donc approchées (d’après la taille de page, les marges, les colonnes des tableaux et l’alignement). La page ne peut pas être affichée en image ici : choisissez votre logo avec « Choisir un logo… ».","Documento de Word: se leyeron el texto, las tablas, el encabezado y el pie de página y los cuadros de texto. Word no tiene un diseño de página fijo, así que las posiciones son aproximadas (según el tamaño de página, los márgenes, las columnas de las tablas y la alineación). La página no se puede mostrar aquí como imagen: elija su logotipo con «Elegir logotipo…».","Word-Dokument: Text, Tabellen, Kopf- und Fußzeile und Textfelder wurden gelesen. Word hat kein festes Seitenlayout, daher sind die Positionen ungefähr (aus Seitengröße, Rändern, Tabellenspalten und Ausrichtung). Die Seite kann hier nicht als Bild gezeigt werden: Wählen Sie Ihr Logo mit „Logo auswählen…“.","Word 文档：已读取文字、表格、页眉页脚和文本框。Word 没有固定的页面版式，因此位置是近似的（根据页面大小、页边距、表格列和对齐方式）。此处无法将页面显示为图片：请用“选择徽标…”选择您的徽标。"} },
            { "layWWordPartial", new[]{"Only part of the Word document was read; review every page and candidate.","Le document Word n’a été lu qu’en partie ; vérifiez chaque page et chaque entreprise proposée.","Solo se leyó una parte del documento de Word; revise cada página y cada empresa propuesta.","Das Word-Dokument wurde nur teilweise gelesen; prüfen Sie jede Seite und jedes vorgeschlagene Unternehmen.","Word 文档只读取了一部分；请检查每一页和每个候选公司。"} },
            { "layWOldWord", new[]{"Old Word documents (.doc) cannot be read. Open it in Word, save a copy as Word Document (.docx), then import that copy.","Les anciens documents Word (.doc) ne peuvent pas être lus. Ouvrez-le dans Word, enregistrez une copie au format Document Word (.docx), puis importez cette copie.","Los documentos antiguos de Word (.doc) no se pueden leer. Ábralo en Word, guarde una copia como Documento de Word (.docx) e importe esa copia.","Alte Word-Dokumente (.doc) können nicht gelesen werden. Öffnen Sie es in Word, speichern Sie eine Kopie als Word-Dokument (.docx) und importieren Sie diese Kopie.","无法读取旧版 Word 文档（.doc）。请在 Word 中打开，另存为 Word 文档（.docx），然后导入该副本。"} },
            { "layWLegacyXls", new[]{"Legacy XLS worksheet visibility cannot be verified safely. No XLS content was imported. Save a local copy as XLSX or CSV, or enter company fields manually.","Dans un ancien classeur XLS, les feuilles masquées ne peuvent pas être reconnues de façon sûre. Rien n’a été importé du fichier XLS. Enregistrez une copie locale au format XLSX ou CSV, ou saisissez les champs de l’entreprise vous-même.","En un libro XLS antiguo no se pueden reconocer con seguridad las hojas ocultas. No se importó nada del archivo XLS. Guarde una copia local como XLSX o CSV, o escriba usted mismo los datos de la empresa.","In einer alten XLS-Arbeitsmappe lassen sich ausgeblendete Blätter nicht sicher erkennen. Aus der XLS-Datei wurde nichts importiert. Speichern Sie eine lokale Kopie als XLSX oder CSV oder geben Sie die Firmenangaben selbst ein.","旧版 XLS 工作簿中的隐藏工作表无法可靠识别。未从 XLS 文件导入任何内容。请将本地副本另存为 XLSX 或 CSV，或手动填写公司信息。"} },
            { "layWTextPartial", new[]{"Only part of the workbook/text was read.","Le classeur ou le texte n’a été lu qu’en partie.","Solo se leyó una parte del libro o del texto.","Die Arbeitsmappe bzw. der Text wurde nur teilweise gelesen.","工作簿／文本只读取了一部分。"} },
            { "layWSpreadsheet", new[]{"Spreadsheet/text samples supply company candidates; page positions are approximate. Hidden worksheet cells are excluded.","Un exemple en tableur ou en texte propose des entreprises ; les positions sur la page sont approchées. Les cellules des feuilles masquées sont exclues.","Un ejemplo de hoja de cálculo o de texto propone empresas; las posiciones en la página son aproximadas. Las celdas de las hojas ocultas se excluyen.","Ein Tabellen- oder Textbeispiel liefert Unternehmensvorschläge; die Positionen auf der Seite sind ungefähr. Zellen ausgeblendeter Blätter werden ausgelassen.","电子表格／文本示例只提供候选公司；页面位置是近似的。隐藏工作表的单元格不会使用。"} },
            { "layWPageSize", new[]{"Source page size/aspect ratio is outside supported invoice dimensions. Original preview retained; use the editable standard page and manually place/crop elements.","La taille ou les proportions de la page de l’exemple sortent des formats de facture pris en charge. L’aperçu original est gardé ; utilisez la page standard modifiable et placez ou recadrez les éléments vous-même.","El tamaño o las proporciones de la página del ejemplo están fuera de los formatos de factura admitidos. Se conserva la vista original; use la página estándar editable y coloque o recorte los elementos usted mismo.","Größe oder Seitenverhältnis der Beispielseite liegen außerhalb der unterstützten Rechnungsformate. Die Originalansicht bleibt erhalten; verwenden Sie die änderbare Standardseite und platzieren oder schneiden Sie die Elemente selbst zu.","示例页面的尺寸或长宽比超出支持的发票格式。原始预览已保留；请使用可编辑的标准页面，并手动放置或裁剪元素。"} },
            { "layWUnread", new[]{"Sample could not be fully read: {0}","L’exemple n’a pas pu être lu entièrement : {0}","No se pudo leer el ejemplo por completo: {0}","Das Beispiel konnte nicht vollständig gelesen werden: {0}","示例未能完整读取：{0}"} },
            { "layWMissing", new[]{"Sample is missing or exceeds 64 MiB.","L’exemple est introuvable ou dépasse 64 Mo.","El ejemplo no existe o supera 64 MB.","Das Beispiel fehlt oder ist größer als 64 MB.","示例文件不存在或超过 64 MB。"} },
            { "layWChoose", new[]{"Choose which company is yours and accept each field explicitly. OCR and layout suggestions require review. Fonts use local substitutions; logos/colours/separators need manual review.","Choisissez votre entreprise et acceptez chaque champ un par un. Les textes reconnus et la mise en page proposée doivent être vérifiés. Les polices sont remplacées par des polices de cet ordinateur ; vérifiez vous-même les logos, couleurs et séparateurs.","Elija su empresa y acepte cada campo uno por uno. Hay que revisar el texto reconocido y el diseño propuesto. Las fuentes se sustituyen por fuentes de este equipo; revise usted mismo los logotipos, colores y separadores.","Wählen Sie Ihr Unternehmen und übernehmen Sie jedes Feld einzeln. Erkannter Text und vorgeschlagenes Layout müssen geprüft werden. Schriften werden durch Schriften dieses Computers ersetzt; prüfen Sie Logos, Farben und Trennlinien selbst.","请选择您的公司，并逐项接受每个字段。识别出的文字和建议的版式都需要检查。字体会用本机字体替代；徽标、颜色和分隔线需要您自己检查。"} },
            { "layWHiddenSheets", new[]{"Hidden worksheets excluded. Spreadsheet layout positions are approximate.","Les feuilles masquées sont exclues. Les positions de la mise en page du tableur sont approchées.","Las hojas ocultas se excluyen. Las posiciones del diseño de la hoja de cálculo son aproximadas.","Ausgeblendete Blätter werden ausgelassen. Die Positionen des Tabellenlayouts sind ungefähr.","隐藏的工作表已排除。电子表格版式的位置是近似的。"} },
            { "layWWorkbookPartial", new[]{"Workbook extraction is partial; review visible source sheets.","Le classeur n’a été lu qu’en partie ; vérifiez les feuilles visibles de l’original.","El libro solo se leyó en parte; revise las hojas visibles del original.","Die Arbeitsmappe wurde nur teilweise gelesen; prüfen Sie die sichtbaren Blätter des Originals.","工作簿只读取了一部分；请检查原文件中可见的工作表。"} },
            { "layWNoBlock", new[]{"No labelled company block was recognised. Use manual company fields; no owner was guessed.","Aucun bloc d’entreprise avec un titre n’a été reconnu. Saisissez les champs de l’entreprise vous-même ; aucun propriétaire n’a été deviné.","No se reconoció ningún bloque de empresa con título. Escriba usted mismo los datos de la empresa; no se supuso ningún titular.","Es wurde kein Unternehmensblock mit Überschrift erkannt. Geben Sie die Firmenangaben selbst ein; es wurde kein Inhaber geraten.","没有识别出带标题的公司信息块。请手动填写公司字段；系统没有猜测所属公司。"} },
            { "layWTable", new[]{"Table columns and dynamic field positions reconstructed from the first page; review fonts, spacing, header/footer and colour corrections.","Les colonnes du tableau et la place des champs variables ont été reprises de la première page ; vérifiez les polices, les espacements, l’en-tête et le pied de page et les couleurs.","Las columnas de la tabla y la posición de los campos variables se tomaron de la primera página; revise las fuentes, los espacios, el encabezado y el pie de página y los colores.","Tabellenspalten und Positionen der veränderlichen Felder wurden aus der ersten Seite übernommen; prüfen Sie Schriften, Abstände, Kopf- und Fußzeile und Farben.","表格列和可变字段的位置取自第一页；请检查字体、间距、页眉页脚和颜色。"} },
            { "layWTiff", new[]{"This TIFF has {0} pages; the first {1} were read.","Ce fichier TIFF a {0} pages ; les {1} premières ont été lues.","Este TIFF tiene {0} páginas; se leyeron las {1} primeras.","Diese TIFF-Datei hat {0} Seiten; die ersten {1} wurden gelesen.","此 TIFF 文件有 {0} 页；已读取前 {1} 页。"} },
            { "layWNoOcrLanguage", new[]{"No installed Windows OCR language matches your profile; enter text manually.","Aucune langue de reconnaissance de texte (OCR) de Windows installée ne correspond à votre profil ; saisissez le texte vous-même.","Ningún idioma de reconocimiento de texto (OCR) de Windows instalado coincide con su perfil; escriba el texto usted mismo.","Keine installierte Windows-Texterkennungssprache (OCR) passt zu Ihrem Profil; geben Sie den Text selbst ein.","没有已安装的 Windows 文字识别（OCR）语言与您的配置文件匹配；请手动输入文字。"} },
            { "layWOcrPages", new[]{"Preview/OCR limited to the first 12 pages; text extraction may include further pages.","L’aperçu et la reconnaissance de texte se limitent aux 12 premières pages ; la lecture du texte peut inclure les pages suivantes.","La vista previa y el reconocimiento de texto se limitan a las 12 primeras páginas; la lectura del texto puede incluir las páginas siguientes.","Vorschau und Texterkennung sind auf die ersten 12 Seiten begrenzt; das Auslesen des Textes kann weitere Seiten umfassen.","预览和文字识别仅限前 12 页；文本读取可能包含后续页面。"} },
            { "layWOcrSize", new[]{"Image dimensions exceed Windows OCR limits; crop or reduce it locally.","L’image dépasse la taille admise par la reconnaissance de texte de Windows ; recadrez-la ou réduisez-la sur cet ordinateur.","La imagen supera el tamaño admitido por el reconocimiento de texto de Windows; recórtela o redúzcala en este equipo.","Das Bild überschreitet die Größengrenze der Windows-Texterkennung; schneiden Sie es zu oder verkleinern Sie es auf diesem Computer.","图片尺寸超出 Windows 文字识别的限制；请在本机裁剪或缩小图片。"} },
            { "layWOcrUnavailable", new[]{"Local OCR unavailable: {0} Use the original file and manual fields/regions. No file was uploaded.","La reconnaissance de texte locale n’est pas disponible : {0} Utilisez le fichier original et saisissez les champs ou choisissez les zones vous-même. Aucun fichier n’a été envoyé.","El reconocimiento de texto local no está disponible: {0} Use el archivo original y escriba los campos o elija las zonas usted mismo. No se envió ningún archivo.","Die lokale Texterkennung ist nicht verfügbar: {0} Verwenden Sie die Originaldatei und geben Sie Felder und Bereiche selbst an. Es wurde keine Datei hochgeladen.","本地文字识别不可用：{0} 请使用原始文件，并手动填写字段或选择区域。没有上传任何文件。"} },
            { "layWPreviewUnavailable", new[]{"Local page preview unavailable: {0} Use the original file and manual fields/regions. No file was uploaded.","L’aperçu local de la page n’est pas disponible : {0} Utilisez le fichier original et saisissez les champs ou choisissez les zones vous-même. Aucun fichier n’a été envoyé.","La vista previa local de la página no está disponible: {0} Use el archivo original y escriba los campos o elija las zonas usted mismo. No se envió ningún archivo.","Die lokale Seitenvorschau ist nicht verfügbar: {0} Verwenden Sie die Originaldatei und geben Sie Felder und Bereiche selbst an. Es wurde keine Datei hochgeladen.","本地页面预览不可用：{0} 请使用原始文件，并手动填写字段或选择区域。没有上传任何文件。"} },
            { "layWOcrTime", new[]{"Local PDF/OCR processing reached its 90 second limit.","Le traitement local du PDF ou de la reconnaissance de texte a atteint sa limite de 90 secondes.","El procesamiento local del PDF o del reconocimiento de texto alcanzó su límite de 90 segundos.","Die lokale Verarbeitung von PDF bzw. Texterkennung hat ihr Limit von 90 Sekunden erreicht.","本地 PDF／文字识别处理已达到 90 秒的上限。"} },
            { "layWOcrUnreadable", new[]{"Local preview returned an unreadable result.","L’aperçu local a renvoyé un résultat illisible.","La vista previa local devolvió un resultado ilegible.","Die lokale Vorschau lieferte ein unlesbares Ergebnis.","本地预览返回了无法读取的结果。"} }
        };

        /// <summary>
        /// Returns the display text for a key in the current interface language. It looks the key
        /// up, and if the key is absent it returns the key itself. Otherwise it passes the whole
        /// translation row, together with L.Cur, to AdditionalUiLanguages.Select, which chooses the
        /// string to show. Example: T("noSuchKey") returns "noSuchKey" unchanged, while T("back")
        /// hands the five-entry row beginning "← Back" to Select. A null key is not handled here:
        /// Dictionary.TryGetValue throws ArgumentNullException for null.
        /// </summary>
        public static string T(string key)
        {
            // Declared separately so that TryGetValue can fill it through its out parameter. It
            // stays null whenever the lookup fails.
            string[] value;
            // The fallback returns the key itself rather than null or an empty string. A screen
            // asking for a key that is missing or misspelled therefore still shows a readable,
            // recognisable name, and callers need no null check. The comparison is case-sensitive,
            // so "Title" would not find "title" and would be shown as "Title".
            if (!text.TryGetValue(key, out value)) return key;
            // Hands over the full row rather than one element, so the choice of entry, and any
            // handling of L.Cur values beyond the five columns, is made entirely inside
            // AdditionalUiLanguages.Select. T adds no index arithmetic of its own. Any change to
            // the column order in the table must agree with what Select expects.
            return AdditionalUiLanguages.Select(value, L.Cur);
        }

        /// <summary>
        /// Returns the first entry of a row without looking at the current interface language.
        /// Because the rows put English first, English("layPage") gives "Page {0}", and a caller
        /// that formats it with 3 gets "Page 3". Like T, it returns the key unchanged when the key
        /// is not present, and it throws ArgumentNullException for a null key through TryGetValue.
        /// It is internal, so only code in the same assembly can use it.
        /// </summary>
        internal static string English(string key)
        {
            // Holds the translation row found by TryGetValue. It stays null when the key is not in
            // the table, which is why the next line returns before any indexing.
            string[] value;
            // Same fallback as in T. English("missing") returns "missing", so both lookups behave
            // the same way for unknown keys.
            if (!text.TryGetValue(key, out value)) return key;
            // Index 0 is read directly, so this assumes every row has at least one entry. With the
            // table as written, it yields the first, English, column.
            return value[0];
        }

        /// <summary>
        /// Exposes the dictionary's live key collection instead of a copy, so nothing is allocated
        /// per call. Dictionary does not guarantee any enumeration order, so callers should not
        /// depend on keys appearing in table order. Because the field is private and the code shown
        /// only reads it, the set of keys stays fixed after type initialization. Enumerating Keys
        /// and passing each key to English or T therefore finds an entry for every key, and the
        /// key-name fallback is never used in that case.
        /// </summary>
        internal static IEnumerable<string> Keys { get { return text.Keys; } }
    }
}
