/*
 * Holds the tip texts for a guided tour, each in English, French, Spanish, German and Chinese, and
 * hands them out by key. Lookups go through T, which runs a one-time registration in Init before
 * asking L for the text. Init passes every entry to L through A. T and A both add the same "ft."
 * prefix, so callers use short keys such as "menu" or "brand.title". No setup call is needed: the
 * first T call does the registration, and the ready flag makes later calls skip it.
 */
using System;

namespace ValroLor {
 /// <summary>
 /// Static and never instantiated; the ready flag is its only mutable state, and all callers share
 /// it.
 /// </summary>
 internal static class FinderTourText {
  /// <summary>
  /// False until Init first runs, then true for good. Nothing here resets it, so Init registers the
  /// entries at most once.
  /// </summary>
  static bool ready;
  /// <summary>
  /// Calls Init on every lookup, so the table is filled before the first L.T call, whichever caller
  /// comes first. The key gets the "ft." prefix: T("back") asks L for "ft.back". A caller who
  /// passes an already prefixed "ft.back" asks for "ft.ft.back". The result is whatever L.T returns
  /// for the full key.
  /// </summary>
  internal static string T(string key){ Init(); return L.T("ft."+key); }
  /// <summary>
  /// Private by default, so only Init registers entries. It prefixes the key exactly as T does, so
  /// registrations and lookups use the same full keys. The argument order is fixed: English,
  /// French, Spanish, German, Chinese. Nothing here checks the languages, so swapping two arguments
  /// silently files a translation under the wrong language.
  /// </summary>
  static void A(string key,string en,string fr,string es,string de,string zh){ L.A("ft."+key,en,fr,es,de,zh); }
  /// <summary>
  /// Registers every tip text in one straight pass of A calls. Each call after the first returns at
  /// once because of the guard.
  /// </summary>
  static void Init(){
   // The flag is set before any registration. A call that reaches Init again during the pass
   // therefore returns without registering twice. Because of the same order, if an A call throws
   // part-way, later calls find ready already true, and the entries after the failing one stay
   // unregistered for the rest of the process.
   if(ready)return; ready=true;
   // menu starts a run of flat keys, up to emptyTarget, with no ".title" or ".body" suffix. These
   // general texts come before the dotted title-and-body pairs that describe each screen area.
   A("menu","Tips","Conseils","Consejos","Tipps","操作提示");
   // denied covers the case where no workspace is reachable at all. unavailable below covers a
   // single workspace the user cannot open.
   A("denied","Tips require access to an available workspace.","Les conseils nécessitent l'accès à un espace disponible.","Los consejos requieren acceso a un espacio disponible.","Tipps erfordern Zugriff auf einen verfügbaren Arbeitsbereich.","操作提示需要拥有可用工作区的访问权限。");
   // chooseTitle and chooseBody are two flat keys, not a "choose.title"/"choose.body" pair. Code
   // that builds keys by appending ".title" and ".body" to a base name would not find them.
   A("chooseTitle","Choose a module","Choisir un module","Elegir un módulo","Modul auswählen","选择模块");
   // The French and Chinese bodies say the tips follow both the workspace and the available views.
   // The Spanish and German bodies mention only the views.
   A("chooseBody","Select a glowing tab above to explore its areas, fields and buttons. Tips follow the current workspace and available views.","Sélectionnez un onglet éclairé pour découvrir ses zones, champs et boutons. Les conseils suivent l'espace et les vues disponibles.","Seleccione una pestaña iluminada para explorar sus áreas, campos y botones. Los consejos siguen las vistas disponibles.","Einen leuchtenden Reiter wählen, um Bereiche, Felder und Schaltflächen kennenzulernen. Die Tipps folgen den verfügbaren Ansichten.","选择发光的页签，了解各区域、字段和按钮。提示会根据当前工作区和可用视图调整。");
   // Sends the user to another tab or to their permissions; unlike denied, it refers to one
   // workspace, not to tips as a whole.
   A("unavailable","This workspace is unavailable with your current access. Choose another tab or review your permissions.","Cet espace n'est pas accessible avec vos droits actuels. Choisissez un autre onglet ou vérifiez vos autorisations.","Sus permisos actuales no dan acceso a este espacio. Elija otra pestaña o revise sus permisos.","Dieser Arbeitsbereich ist mit Ihren aktuellen Rechten nicht verfügbar. Einen anderen Reiter wählen oder Berechtigungen prüfen.","当前权限无法访问此工作区。请选择其他页签或检查访问权限。");
   // back, next and done are short button-style labels. The French and Chinese back labels read as
   // "previous" or "previous step", not as a return to an earlier screen.
   A("back","Back","Précédent","Anterior","Zurück","上一步");
   A("next","Next","Suivant","Siguiente","Weiter","下一步");
   A("done","Done","Terminer","Terminar","Fertig","完成");
   // Longer than the other labels because it names what gets closed. Each language includes the
   // word for tips.
   A("close","Close tips","Fermer les conseils","Cerrar guía","Tipps schließen","关闭提示");
   // A composite format string with two placeholders. With the English text,
   // string.Format(T("step"), 2, 5) gives "TIP 2 OF 5". A call with only one argument throws
   // FormatException, because {1} has no value. Every translation keeps both placeholders (the
   // Chinese in the compact "{0}/{1}" form) in the same order, so one argument order works for
   // every language.
   A("step","TIP {0} OF {1}","CONSEIL {0} SUR {1}","CONSEJO {0} DE {1}","TIPP {0} VON {1}","提示 {0}/{1}");
   // Names two possible reasons a tip's area is missing, brand or access, and tells the user to
   // move on rather than treating the tour as stopped.
   A("emptyTarget","This area is not visible for the current brand or your access. Continue to the next tip.","Cette zone n'est pas visible pour la marque ou vos droits actuels. Passez au conseil suivant.","Esta zona no está visible para la marca o sus permisos actuales. Pase al siguiente consejo.","Dieser Bereich ist für die aktuelle Marke oder Ihre Zugriffsrechte nicht sichtbar. Zum nächsten Tipp weitergehen.","当前品牌或访问权限下未显示此区域。请继续查看下一条提示。");
   // The brand pair is split: brand.title is registered here, but brand.body comes after the
   // inventoryCheck and readImage pairs. Anyone looking for the brand text must search for both
   // keys.
   A("brand.title","Catalogue brand","Marque du catalogue","Marca del catálogo","Katalogmarke","目录品牌");
   // The English body separates the reference itself from its "directly documented" cross
   // references, and adds that a cross reference still needs a suitability check.
   A("inventoryCheck.title","Check inventory","Vérifier le stock","Consultar inventario","Bestand prüfen","查询库存");
   A("inventoryCheck.body","Check this reference and its directly documented cross references in your inventory. Review each exact brand, quantity and warehouse; a cross reference still needs a suitability check.","Vérifiez cette référence et ses correspondances directes documentées dans votre stock. Contrôlez marque, quantité et entrepôt ; une correspondance reste à vérifier avant usage.","Consulte esta referencia y sus cruces directos documentados en su inventario. Revise marca, cantidad y almacén; cada cruce requiere comprobar su idoneidad.","Diese Referenz und direkt belegte Querverweise im eigenen Bestand prüfen. Marke, Menge und Lager beachten; die Eignung eines Querverweises gesondert prüfen.","在库存中查询此参考号及有直接来源依据的交叉参考号。核对准确品牌、数量和仓库；交叉参考仍需确认适用性。");
   // Image-reading entry. The keyboard shortcut in its body has a German counterpart below.
   A("readImage.title","Read a parts image","Lire une image de pièces","Leer imagen de piezas","Teilebild einlesen","读取零件图片");
   // The longest entry. The body names three control labels (Parts list, Use ticked lines,
   // Cancel), lists five image formats and says that pasting text still works as before. The
   // German spells the shortcut Strg+V, and the Chinese puts the button name in quotation marks.
   // openInvoice.body repeats the same five formats, so changing the supported list means editing
   // both entries in all five languages.
   A("readImage.body","Copy a screenshot and press Ctrl+V in Parts list, or open or drop a picture (PNG, JPEG, TIFF, BMP, GIF). The numbers found in the catalogue are ticked: compare them with the picture, then press Use ticked lines. Cancel keeps the previous results. Ctrl+V with text still pastes your list as usual.",
    "Copiez une capture et appuyez sur Ctrl+V dans Liste de pièces, ou ouvrez/déposez une image (PNG, JPEG, TIFF, BMP, GIF). Les numéros trouvés dans le catalogue sont cochés : comparez-les avec l'image, puis cliquez sur Utiliser les lignes cochées. Annuler conserve les résultats. Ctrl+V avec du texte colle la liste normalement.",
    "Copie una captura y pulse Ctrl+V en Lista de piezas, o abra/arrastre una imagen (PNG, JPEG, TIFF, BMP, GIF). Los números encontrados en el catálogo quedan marcados: compárelos con la imagen y pulse Usar las líneas marcadas. Cancelar conserva los resultados. Ctrl+V con texto pega la lista normalmente.",
    "Screenshot kopieren und in Teileliste Strg+V drücken oder ein Bild (PNG, JPEG, TIFF, BMP, GIF) öffnen/ablegen. Im Katalog gefundene Nummern sind angehakt: mit dem Bild vergleichen, dann Markierte Zeilen verwenden klicken. Abbrechen behält bisherige Ergebnisse. Reiner Text wird mit Strg+V wie gewohnt eingefügt.",
    "复制截图后，在零件清单按 Ctrl+V，或打开/拖入图片（PNG、JPEG、TIFF、BMP、GIF）。目录中找到的号码会自动勾选：请对照图片核对，然后点击“使用已勾选的行”。取消会保留原结果；纯文本仍按正常方式粘贴为参考号清单。");
   // The body separates two scopes. Machine tools and catalogue filters follow the chosen brand,
   // while the Parts list, as the text puts it, looks up every line in all catalogues. make.body
   // later repeats that this top selector picks the catalogue, not the machine's brand.
   A("brand.body","Choose the brand whose references you want to search. Machine tools and catalogue filters adapt to this choice. The Parts list looks every line up in all your catalogues.",
    "Choisissez la marque des références à rechercher. Les outils Machine et les filtres du catalogue s'adaptent à ce choix. La liste de pièces recherche chaque ligne dans tous vos catalogues.",
    "Elija la marca de las referencias que desea buscar. Las herramientas de Máquina y los filtros se adaptan a esta elección. La lista de piezas busca cada línea en todos sus catálogos.",
    "Die Marke der gesuchten Referenzen auswählen. Maschinenwerkzeuge und Katalogfilter passen sich dieser Auswahl an. Die Teileliste sucht jede Zeile in allen Ihren Katalogen.",
    "选择要查询的零件品牌。机械查询工具和目录筛选项会随品牌调整。零件清单会在您的所有目录中查询每一行。");
   // The body names the three search areas by their tab labels: Part, Machine and Parts list. The
   // same wording appears in brand.body and readImage.body, so renaming a tab means updating those
   // texts too.
   A("modes.title","Three ways to search","Trois modes de recherche","Tres formas de buscar","Drei Suchwege","三种查询方式");
   A("modes.body","Use Part for a reference or description, Machine for engine or equipment applications, and Parts list for many references together.",
    "Utilisez Pièce pour une référence ou description, Machine pour les applications moteur ou machine, et Liste de pièces pour plusieurs références.",
    "Use Pieza para una referencia o descripción, Máquina para aplicaciones de motor o equipo y Lista de piezas para varias referencias.",
    "Teil sucht Nummern oder Beschreibungen, Maschine zeigt Motor- oder Maschinenanwendungen und Teileliste sucht mehrere Referenzen gemeinsam.",
    "零件页按参考号或描述查询；机械页查看发动机或设备应用；零件清单页批量查询参考号。");
   // The body makes two promises: results update while typing, and Enter searches at once. The
   // German and French mention the Enter key by its local name.
   A("reference.title","Reference or description","Référence ou description","Referencia o descripción","Nummer oder Beschreibung","参考号或描述");
   A("reference.body","Enter an original reference, supplier reference or part description. Results update as you type; Enter searches immediately.",
    "Saisissez une référence d'origine, fournisseur ou une description de pièce. Les résultats suivent la saisie ; Entrée lance la recherche immédiatement.",
    "Escriba una referencia original, de proveedor o una descripción. Los resultados se actualizan al escribir; Intro busca inmediatamente.",
    "Originalnummer, Lieferantennummer oder Teilebeschreibung eingeben. Treffer erscheinen beim Tippen; Eingabe sucht sofort.",
    "输入原厂参考号、供应商参考号或零件描述。输入时自动更新结果，按回车立即查询。");
   // family.title has exactly the same five strings as engineFamily.title further down. The keys
   // differ, so the two are registered separately, and editing one leaves the other unchanged.
   A("family.title","Engine family","Famille moteur","Familia de motor","Motorbaureihe","发动机系列");
   A("family.body","Narrow this brand's references by engine family. Choose All to remove this filter.",
    "Limitez les références de cette marque à une famille moteur. Choisissez Toutes pour retirer ce filtre.",
    "Limite las referencias de esta marca por familia de motor. Elija Todas para quitar este filtro.",
    "Die Referenzen dieser Marke nach Motorbaureihe eingrenzen. Alle hebt diesen Filter auf.",
    "按发动机系列缩小此品牌的查询范围。选择全部可取消此筛选。");
   // The title and body name one specific catalogue brand in every language. "All" in the body is
   // the option that removes the filter, as in family.body, machineType.body and
   // engineFamily.body. Its gendered form (Toutes, Todas) differs per language.
   A("division.title","Volvo division","Division Volvo","División Volvo","Volvo-Bereich","沃尔沃业务领域");
   A("division.body","Choose a Volvo division to narrow the catalogue. All searches the available divisions together.",
    "Choisissez une division Volvo pour limiter le catalogue. Toutes recherche dans l'ensemble des divisions disponibles.",
    "Elija una división Volvo para limitar el catálogo. Todas busca en las divisiones disponibles a la vez.",
    "Einen Volvo-Bereich zur Eingrenzung wählen. Alle durchsucht die verfügbaren Bereiche gemeinsam.",
    "选择沃尔沃业务领域以缩小目录范围。全部会同时查询现有各领域。");
   // The English and German titles speak of candidates, while the French and Spanish say
   // "references to verify". The body warns that showing them is not proof of compatibility.
   A("candidates.title","Include candidates","Inclure les références à vérifier","Incluir referencias por verificar","Kandidaten anzeigen","包括待核实项");
   A("candidates.body","Show source candidates that still need verification. Their presence is not proof of compatibility.",
    "Affichez les références candidates des sources qui restent à vérifier. Leur présence ne prouve pas la compatibilité.",
    "Muestre los candidatos de las fuentes que aún requieren verificación. Su presencia no prueba compatibilidad.",
    "Noch zu prüfende Kandidaten aus den Quellen anzeigen. Ein Treffer belegt keine Kompatibilität.",
    "显示来源中仍需核实的候选参考号。出现在结果中并不表示已确认适配。");
   // The body limits the reload to the current brand's data and ties its use to changes in local
   // catalogue data.
   A("refresh.title","Refresh catalogue","Actualiser le catalogue","Actualizar catálogo","Katalog aktualisieren","刷新目录");
   A("refresh.body","Reload the current brand's available catalogue data and update the search. Use this after local catalogue data changes.",
    "Rechargez les données disponibles de la marque et actualisez la recherche. Utilisez ce bouton après une modification des données locales.",
    "Recargue los datos disponibles de la marca y actualice la búsqueda. Úselo tras cambiar los datos locales del catálogo.",
    "Verfügbare Katalogdaten der aktuellen Marke neu laden und die Suche aktualisieren. Nach Änderungen an lokalen Katalogdaten verwenden.",
    "重新加载当前品牌的现有目录数据并更新查询。本地目录数据变更后可使用此按钮。");
   // The body points to details "on the right", as machineResults.body does. Moving that panel
   // would make both texts wrong in all five languages.
   A("results.title","Matching references","Références trouvées","Referencias encontradas","Gefundene Referenzen","匹配参考号");
   A("results.body","Select a result to inspect its details on the right. Check the exact brand and reference before using a comparison.",
    "Sélectionnez un résultat pour voir ses détails à droite. Vérifiez la marque et la référence exactes avant d'utiliser une correspondance.",
    "Seleccione un resultado para ver sus detalles a la derecha. Compruebe la marca y referencia exactas antes de usar una comparación.",
    "Einen Treffer für die Details rechts auswählen. Vor Verwendung eines Querverweises die genaue Marke und Nummer prüfen.",
    "选择一条结果，在右侧查看详情。使用对照关系前，请核实确切的品牌和参考号。");
   // Lists what to review (comparisons, replacement direction, applications, sources), then asks
   // for engine identity and serial limits to be confirmed before a part is chosen.
   A("details.title","Part details and evidence","Détails et preuves","Detalles y evidencia","Teiledetails und Belege","零件详情与依据");
   A("details.body","Review recorded comparisons, replacement directions, applications and sources. Confirm engine identity and serial limits before choosing a part.",
    "Examinez les correspondances, le sens des remplacements, les applications et les sources. Confirmez l'identité moteur et les limites de série avant de choisir.",
    "Revise comparaciones, dirección de sustitución, aplicaciones y fuentes. Confirme la identidad del motor y los límites de serie antes de elegir.",
    "Vergleiche, Ersetzungsrichtung, Anwendungen und Quellen prüfen. Vor der Teileauswahl Motoridentität und Seriengrenzen bestätigen.",
    "核对已记录的对照关系、替换方向、适用信息及来源。选择零件前，请确认发动机身份与序列号范围。");
   // The abbreviation CPL stays untranslated in every language here, as it does in cpl.title and
   // cpl.body.
   A("variants.title","Related variants","Variantes associées","Variantes relacionadas","Verwandte Varianten","相关变型");
   A("variants.body","Compare known configurations and source evidence for related references. A related variant alone does not confirm serial or CPL compatibility.",
    "Comparez les configurations connues et les preuves des références associées. Une variante seule ne confirme pas la compatibilité de série ou de CPL.",
    "Compare configuraciones conocidas y evidencia de referencias relacionadas. Una variante por sí sola no confirma compatibilidad de serie o CPL.",
    "Bekannte Konfigurationen und Quellen verwandter Referenzen vergleichen. Eine Variante allein bestätigt keine Serien- oder CPL-Kompatibilität.",
    "对比相关参考号的已知配置和来源依据。仅凭相关变型不能确认序列号或 CPL 适配性。");
   // The body makes the Open source action depend on a public link being available, and asks the
   // user to check each source's scope and limits.
   A("sources.title","Check the source","Vérifier la source","Comprobar la fuente","Quelle prüfen","核对来源");
   A("sources.body","Sources appear for the selected reference. Choose one and use Open source when a public link is available; check its scope and limits.",
    "Les sources s'affichent pour la référence sélectionnée. Choisissez-en une, puis Ouvrir la source si un lien public existe ; vérifiez sa portée et ses limites.",
    "Las fuentes aparecen para la referencia seleccionada. Elija una y use Abrir fuente cuando haya enlace público; revise su alcance y límites.",
    "Quellen erscheinen zur ausgewählten Referenz. Eine wählen und bei verfügbarem öffentlichen Link Quelle öffnen verwenden; Geltungsbereich und Grenzen prüfen.",
    "来源随所选参考号显示。有公开链接时，可选择来源并点击打开来源；请核对其适用范围和限制。");
   // Describes a separate catalogue that searches brands, replacement chains and engine
   // applications together, and asks for each relationship's source and direction to be reviewed.
   A("shared.title","Shared catalogue","Catalogue commun","Catálogo común","Gemeinsamer Katalog","共享目录");
   A("shared.body","Open a separate catalogue to search brands, replacement chains and engine applications together. Review each relationship's source and direction.",
    "Ouvrez un catalogue distinct pour rechercher ensemble marques, chaînes de remplacement et applications moteur. Vérifiez la source et le sens de chaque relation.",
    "Abra un catálogo aparte para buscar marcas, cadenas de sustitución y aplicaciones de motor juntas. Revise la fuente y dirección de cada relación.",
    "Einen separaten Katalog für Marken, Ersetzungsketten und Motoranwendungen öffnen. Quelle und Richtung jeder Beziehung prüfen.",
    "打开独立目录，同时查询品牌、替换链及发动机应用。请核对每条关系的来源和方向。");
   // The body separates direct manufacturer choices from unverified candidates, and states that a
   // comparison is not universal fitment.
   A("manufacturer.title","Manufacturer references","Références fabricants","Referencias de fabricantes","Herstellerreferenzen","制造商零件号");
   A("manufacturer.body","Compare direct manufacturer choices for an original reference and review their source evidence. Unverified candidates need checking; a comparison is not universal fitment.",
    "Comparez les choix fabricants directs d'une référence d'origine et leurs preuves. Les candidats restent à vérifier ; une correspondance ne garantit pas toute application.",
    "Compare opciones directas de fabricantes para una referencia original y revise sus fuentes. Los candidatos requieren verificación; una comparación no garantiza todas las aplicaciones.",
    "Direkte Herstelleroptionen einer Originalreferenz und deren Quellen vergleichen. Kandidaten müssen geprüft werden; ein Vergleich gilt nicht für jede Anwendung.",
    "查看原厂参考号对应的直接制造商选项及来源依据。候选关系仍需核实，对照关系不表示普遍适用。");
   // According to the body, opening Inventory alone changes nothing; stock changes only once the
   // form there is reviewed and saved.
   A("addStock.title","Add to stock","Ajouter au stock","Añadir al stock","Ins Lager","加入库存");
   A("addStock.body","Open Inventory to prepare a new stock item or receive an existing item for this reference. Review the form and save there to change stock.",
    "Ouvrez Stock pour préparer un nouvel article ou réceptionner un article existant pour cette référence. Vérifiez le formulaire et enregistrez dans Stock pour modifier les quantités.",
    "Abra Inventario para preparar un artículo nuevo o recibir uno existente para esta referencia. Revise y guarde allí el formulario para modificar existencias.",
    "Lager öffnen, um einen neuen Artikel vorzubereiten oder einen vorhandenen zu empfangen. Das Formular dort prüfen und speichern, um den Bestand zu ändern.",
    "打开库存，为此参考号准备新建商品或现有商品的入库表单。在库存页核对并保存后才会更改库存。");
   // The body says a new draft is created when no editable sales document exists, and asks for
   // quantity, price and customer to be checked before validation.
   A("addInvoice.title","Add to invoice","Ajouter à la facture","Añadir a la factura","Zur Rechnung","加入发票");
   A("addInvoice.body","Add the matching stock item to the editable sales document, creating a new draft when needed. Review quantity, price and customer before validating it.",
    "Ajoutez l'article en stock correspondant au document de vente modifiable, avec un nouveau brouillon si nécessaire. Vérifiez quantité, prix et client avant validation.",
    "Añada el artículo de inventario coincidente al documento de venta editable; se crea un borrador si hace falta. Revise cantidad, precio y cliente antes de validarlo.",
    "Den passenden Lagerartikel dem bearbeitbaren Verkaufsbeleg hinzufügen; bei Bedarf entsteht ein neuer Entwurf. Menge, Preis und Kunden vor der Bestätigung prüfen.",
    "将匹配的库存商品加入可编辑的销售单据，必要时新建草稿。正式确认前，请核对数量、价格和客户。");
   // The body splits machine search in two. One named brand starts from machine make, type, model
   // and engine version, which have their own entries (make, machineType, model, engine). Other
   // catalogue brands use engine family, model and serial, covered by engineFamily, engineModel
   // and engineSerial.
   A("machine.title","Find by machine or engine","Chercher par machine ou moteur","Buscar por máquina o motor","Nach Maschine oder Motor suchen","按机械或发动机查询");
   A("machine.body","Cummins starts with machine make, type, model and engine version. Other catalogue brands use engine family, model and serial details.",
    "Pour Cummins, commencez par marque, type, modèle et version moteur de la machine. Les autres catalogues utilisent famille, modèle et numéro de série moteur.",
    "Para Cummins, comience por marca, tipo, modelo y versión de motor de la máquina. Otros catálogos usan familia, modelo y número de serie del motor.",
    "Bei Cummins mit Maschinenmarke, Typ, Modell und Motorversion beginnen. Andere Katalogmarken verwenden Motorbaureihe, Modell und Seriennummer.",
    "康明斯查询从设备品牌、类型、型号和发动机版本开始。其他目录品牌使用发动机系列、型号及序列号信息。");
   // The title "Machine brand" is set apart from brand.title, "Catalogue brand". The body spells
   // out that this field is the machine's maker and the top selector is the catalogue.
   A("make.title","Machine brand","Marque de machine","Marca de máquina","Maschinenmarke","设备品牌");
   A("make.body","Choose the equipment maker to list its recorded machine types and models. This is the machine's brand, while the top selector chooses the catalogue.",
    "Choisissez le constructeur pour afficher ses types et modèles enregistrés. Ce champ désigne la marque de la machine ; le sélecteur supérieur choisit le catalogue.",
    "Elija el fabricante del equipo para ver sus tipos y modelos registrados. Este campo es la marca de la máquina; el selector superior elige el catálogo.",
    "Den Maschinenhersteller für seine erfassten Typen und Modelle auswählen. Hier steht die Maschinenmarke; die obere Auswahl bestimmt den Katalog.",
    "选择设备制造商，查看已记录的机械类型和型号。此处为设备品牌，顶部选择器用于切换零件目录。");
   // Narrows only within the maker chosen in make. The body's "All" keeps every recorded type for
   // that maker.
   A("machineType.title","Machine type","Type de machine","Tipo de máquina","Maschinentyp","机械类型");
   A("machineType.body","Narrow the selected maker's models by machine type. All keeps every recorded type for that maker.",
    "Limitez les modèles du constructeur au type de machine choisi. Toutes conserve tous ses types enregistrés.",
    "Limite los modelos del fabricante por tipo de máquina. Todas mantiene todos sus tipos registrados.",
    "Die Modelle des gewählten Herstellers nach Maschinentyp eingrenzen. Alle behält sämtliche erfassten Typen dieses Herstellers bei.",
    "按机械类型缩小所选制造商的型号范围。全部保留该制造商已记录的各类设备。");
   // The two-character minimum for searching models across makes is written into all five
   // translations, so changing that threshold means editing all five strings.
   A("model.title","Machine model","Modèle de machine","Modelo de máquina","Maschinenmodell","机械型号");
   A("model.body","Select a model, or type at least two characters to search recorded models across makes. Then inspect the engine versions below.",
    "Sélectionnez un modèle ou saisissez au moins deux caractères pour chercher parmi les modèles de toutes les marques. Examinez ensuite les versions moteur en dessous.",
    "Seleccione un modelo o escriba al menos dos caracteres para buscar modelos registrados de todas las marcas. Después revise las versiones de motor de abajo.",
    "Ein Modell wählen oder mindestens zwei Zeichen für eine markenübergreifende Modellsuche eingeben. Anschließend die Motorversionen darunter prüfen.",
    "选择型号，或输入至少两个字符，查询各设备品牌已记录的型号。随后核对下方的发动机版本。");
   // The body lists three things the version must match (engine, years, emissions) and names the
   // engine plate as the check.
   A("engine.title","Engine version","Version moteur","Versión de motor","Motorversion","发动机版本");
   A("engine.body","Choose the version that matches the machine's engine, years and emissions. The engine plate helps confirm this choice.",
    "Choisissez la version correspondant au moteur, aux années et aux émissions de la machine. Confirmez ce choix avec la plaque moteur.",
    "Elija la versión que coincida con el motor, años y emisiones de la máquina. La placa del motor ayuda a confirmar la elección.",
    "Die zu Motor, Baujahren und Abgasstufe der Maschine passende Version wählen. Die Auswahl anhand des Motortypenschilds bestätigen.",
    "选择与设备发动机、年份及排放标准相符的版本，并通过发动机铭牌确认。");
   // Refers to fit badges and their legend, the same badges machineResults.body mentions; both
   // texts assume a legend is on screen.
   A("machinePart.title","Choose the part","Choisir la pièce","Elegir la pieza","Teil auswählen","选择零件");
   A("machinePart.body","Choose a part category or enter a part description to narrow this engine's references. Read the fit badges with their legend.",
    "Choisissez une catégorie ou saisissez une description pour limiter les références du moteur. Lisez les indices de compatibilité avec leur légende.",
    "Elija una categoría o escriba una descripción para limitar las referencias de este motor. Lea los indicadores de compatibilidad junto con su leyenda.",
    "Eine Teilekategorie wählen oder eine Beschreibung zur Eingrenzung der Motorreferenzen eingeben. Passungsanzeigen zusammen mit ihrer Legende lesen.",
    "选择零件类别或输入描述，缩小此发动机的零件范围。请结合图例理解适配标识。");
   // The title spells out ESN in each language, while engineSerial.title, on the other machine
   // path, has no abbreviation. The body says the ESN only refines the assessment where
   // serial-specific records or change rules exist.
   A("esn.title","Engine serial number (ESN)","Numéro de série moteur (ESN)","Número de serie del motor (ESN)","Motorseriennummer (ESN)","发动机序列号（ESN）");
   A("esn.body","Copy the ESN from the engine plate when available. It refines the fit assessment where serial-specific catalogue records or change rules exist.",
    "Recopiez l'ESN de la plaque moteur si disponible. Il précise l'évaluation lorsque des catalogues ou règles de modification par série sont enregistrés.",
    "Copie el ESN de la placa del motor si está disponible. Permite precisar la evaluación cuando hay catálogos o reglas de cambio por serie registrados.",
    "Die ESN nach Möglichkeit vom Motortypenschild übernehmen. Sie verfeinert die Bewertung bei vorhandenen serienbezogenen Katalogdaten oder Änderungsregeln.",
    "如有发动机铭牌，请填写其中的 ESN。现有记录包含专用目录或序列号变更规则时，可据此细化适配评估。");
   // The body asks users to read any unknown-CPL or engine-family message before relying on the
   // result, so it assumes such messages appear.
   A("cpl.title","CPL from the engine plate","CPL de la plaque moteur","CPL de la placa del motor","CPL vom Motortypenschild","铭牌上的 CPL");
   A("cpl.body","Enter the plate's CPL to use recorded CPL-specific evidence. Check any unknown-CPL or engine-family message before relying on the result.",
    "Saisissez la CPL de la plaque pour utiliser les preuves propres à cette CPL. Vérifiez tout message de CPL inconnue ou de famille moteur avant de retenir le résultat.",
    "Introduzca el CPL de la placa para usar la evidencia específica registrada. Revise los mensajes de CPL desconocido o familia de motor antes de aceptar el resultado.",
    "Die CPL vom Typenschild für vorhandene CPL-spezifische Belege eingeben. Hinweise zu unbekannter CPL oder Motorbaureihe vor Verwendung des Ergebnisses prüfen.",
    "填写铭牌 CPL，以使用已记录的 CPL 专属依据。采用结果前，请查看 CPL 未知或发动机系列相关提示。");
   // The body singles out engines built in one country, and says the number only adds identity for
   // the fit rules already available.
   A("so.title","SO number","Numéro SO","Número SO","SO-Nummer","SO 号");
   A("so.body","Add the SO number from the plate when present, especially on Chinese-built engines. It supplies extra identity for the available fit rules.",
    "Ajoutez le numéro SO de la plaque s'il figure dessus, notamment sur les moteurs fabriqués en Chine. Il complète l'identification pour les règles disponibles.",
    "Añada el número SO de la placa cuando exista, especialmente en motores fabricados en China. Aporta identificación adicional para las reglas disponibles.",
    "Eine vorhandene SO-Nummer vom Typenschild ergänzen, besonders bei in China gebauten Motoren. Sie ergänzt die Identität für die verfügbaren Passungsregeln.",
    "铭牌上如有 SO 号，请一并填写，中国制造的发动机尤为常见。它可为现有适配规则补充身份信息。");
   // The body describes fit badges as the recorded support, not a guarantee, and lists three
   // checks: legend, plate and source limits.
   A("machineResults.title","Machine references and fit","Références et compatibilité","Referencias y compatibilidad","Maschinenreferenzen und Passung","设备参考号与适配情况");
   A("machineResults.body","Select a reference to read its evidence on the right. Fit badges describe the recorded support; check the legend, plate and source limits.",
    "Sélectionnez une référence pour lire ses preuves à droite. Les indices reflètent les données enregistrées ; vérifiez la légende, la plaque et les limites des sources.",
    "Seleccione una referencia para leer su evidencia a la derecha. Los indicadores reflejan el respaldo registrado; revise leyenda, placa y límites de las fuentes.",
    "Eine Referenz für ihre Belege rechts auswählen. Die Passungsanzeigen beschreiben die erfassten Nachweise; Legende, Typenschild und Quellengrenzen prüfen.",
    "选择参考号，在右侧查看依据。适配标识反映现有记录的支持程度，请核对图例、铭牌及来源限制。");
   // Same five strings as family.title; see there. The body says "All" keeps the families
   // available within the current scope.
   A("engineFamily.title","Engine family","Famille moteur","Familia de motor","Motorbaureihe","发动机系列");
   A("engineFamily.body","Choose an engine family to narrow documented applications for this catalogue. All keeps the available families in scope.",
    "Choisissez une famille moteur pour limiter les applications documentées du catalogue. Toutes conserve les familles disponibles dans le périmètre choisi.",
    "Elija una familia de motor para limitar las aplicaciones documentadas del catálogo. Todas mantiene las familias disponibles en el ámbito elegido.",
    "Eine Motorbaureihe zur Eingrenzung der belegten Kataloganwendungen wählen. Alle behält die verfügbaren Baureihen im gewählten Bereich bei.",
    "选择发动机系列，缩小本目录已记录的应用范围。全部保留当前范围内的现有系列。");
   // Model choices depend on both the chosen family and the available records, so the text ties
   // this field to engineFamily above it.
   A("engineModel.title","Engine model","Modèle moteur","Modelo de motor","Motormodell","发动机型号");
   A("engineModel.body","Choose the engine model shown on the plate or its documentation. Model choices depend on the family and catalogue records available.",
    "Choisissez le modèle indiqué sur la plaque ou la documentation moteur. Les choix dépendent de la famille et des données disponibles.",
    "Elija el modelo indicado en la placa o documentación del motor. Las opciones dependen de la familia y de los registros disponibles.",
    "Das Motormodell laut Typenschild oder Dokumentation wählen. Die Auswahl hängt von Baureihe und vorhandenen Katalogdaten ab.",
    "选择发动机铭牌或资料中注明的型号。可选型号取决于发动机系列及现有目录记录。");
   // The body sets an order (serial number first, then Search applications) and a limit: the
   // serial assesses the selected part against recorded serial limits but does not filter the
   // application list.
   A("engineSerial.title","Engine serial number","Numéro de série moteur","Número de serie del motor","Motorseriennummer","发动机序列号");
   A("engineSerial.body","Enter the engine serial number before Search applications. It assesses the selected part against recorded serial limits; it does not filter the application list.",
    "Saisissez le numéro de série avant Rechercher des applications. Il évalue la pièce choisie selon les limites de série enregistrées ; il ne filtre pas la liste.",
    "Introduzca el número de serie antes de Buscar aplicaciones. Evalúa la pieza elegida frente a los límites de serie registrados; no filtra la lista de aplicaciones.",
    "Die Motorseriennummer vor Anwendungen suchen eingeben. Sie bewertet das gewählte Teil anhand erfasster Seriengrenzen und filtert die Anwendungsliste nicht.",
    "先输入发动机序列号，再点击搜索应用。序列号用于根据已记录的序列号范围评估所选零件，不会筛选应用列表。");
   // The title matches the "Search applications" label used in engineSerial.body. The body adds
   // family and model before the serial, giving the full order of the three fields.
   A("applications.title","Search applications","Rechercher des applications","Buscar aplicaciones","Anwendungen suchen","搜索应用");
   A("applications.body","After setting engine family, model and serial number, search the recorded applications. Coverage depends on this brand's available records.",
    "Après la famille, le modèle et le numéro de série, recherchez les applications documentées. La couverture dépend des données disponibles pour la marque.",
    "Tras indicar familia, modelo y número de serie, busque las aplicaciones registradas. La cobertura depende de los datos disponibles de esta marca.",
    "Nach Eingabe von Baureihe, Modell und Seriennummer die erfassten Anwendungen suchen. Die Abdeckung hängt von den vorhandenen Daten dieser Marke ab.",
    "设置发动机系列、型号和序列号后，查询已记录的应用。覆盖范围取决于此品牌的现有记录。");
   // States that an empty result list proves neither fit nor incompatibility, and sends the user
   // to the Compatibility check in the details.
   A("applicationResults.title","Application results","Résultats d'applications","Resultados de aplicaciones","Anwendungstreffer","应用查询结果");
   A("applicationResults.body","Select a result and read its Compatibility check in the details. An empty list proves neither fit nor incompatibility; verify the model, serial limits and source.",
    "Sélectionnez un résultat et lisez sa vérification de compatibilité dans les détails. Une liste vide ne prouve ni compatibilité ni incompatibilité ; vérifiez modèle, limites de série et source.",
    "Seleccione un resultado y lea su comprobación de compatibilidad en los detalles. Una lista vacía no prueba compatibilidad ni incompatibilidad; verifique modelo, límites de serie y fuente.",
    "Einen Treffer wählen und dessen Kompatibilitätsprüfung in den Details lesen. Eine leere Liste belegt weder Eignung noch Unverträglichkeit; Modell, Seriengrenzen und Quelle prüfen.",
    "选择一条结果，在详情中查看兼容性评估。列表为空既不能证明适配，也不能证明不适配；请核实型号、序列号范围及来源。");
   // The batch body mentions a single price request, covered by the rfq entry, and a supplier
   // request that puts the whole list into one. It also accepts pasted rows or an opened invoice.
   A("batch.title","Parts list","Liste de pièces","Lista de piezas","Teileliste","零件清单");
   A("batch.body","Match several references of any brand together, then review each result. You can paste rows or open an invoice, then make one price request or put the whole list into one supplier request.",
    "Recherchez ensemble plusieurs références de toutes marques, puis vérifiez chaque résultat. Collez des lignes ou ouvrez une facture, puis faites une seule demande de prix ou mettez toute la liste dans une seule demande aux fournisseurs.",
    "Busque juntas varias referencias de cualquier marca y revise cada resultado. Pegue filas o abra una factura y luego haga una sola solicitud de precios o ponga toda la lista en una sola solicitud a proveedores.",
    "Mehrere Referenzen beliebiger Marken gemeinsam suchen und jeden Treffer prüfen. Zeilen einfügen oder eine Rechnung öffnen, dann eine Preisanfrage erstellen oder die ganze Liste in eine Lieferantenanfrage übernehmen.",
    "批量匹配任意品牌的多个参考号，并逐项核对结果。可粘贴数据行或打开发票，然后生成一份报价请求，或将整个清单放入一份供应商询价。");
   // Accepts either one reference per line or tab-separated spreadsheet rows. The body refers to a
   // "Look up" action, while the lookup entry's own title reads "Look up the list".
   A("paste.title","Paste the references","Coller les références","Pegar referencias","Referenzen einfügen","粘贴参考号");
   A("paste.body","Paste one reference per line or tab-separated rows copied from Excel. Keep original reference formatting, then use Look up.",
    "Collez une référence par ligne ou des lignes Excel séparées par tabulations. Conservez la forme d'origine des références, puis cliquez sur Rechercher.",
    "Pegue una referencia por línea o filas de Excel separadas por tabulaciones. Conserve el formato original de las referencias y pulse Buscar.",
    "Eine Referenz pro Zeile oder Excel-Zeilen mit Tabulatoren einfügen. Das ursprüngliche Nummernformat beibehalten und Suchen verwenden.",
    "每行粘贴一个参考号，或粘贴从 Excel 复制的制表符分隔行。保留参考号原始格式，然后点击查询。");
   // Matches against the selected catalogue and asks for unmatched rows and every multiple match
   // to be reviewed before the results are used.
   A("lookup.title","Look up the list","Rechercher la liste","Buscar la lista","Liste suchen","查询清单");
   A("lookup.body","Match the pasted references against the selected catalogue. Review unmatched rows and every multiple match before using the results.",
    "Comparez les références collées au catalogue sélectionné. Vérifiez les lignes sans résultat et chaque correspondance multiple avant utilisation.",
    "Busque las referencias pegadas en el catálogo elegido. Revise las filas sin coincidencia y cada coincidencia múltiple antes de usar los resultados.",
    "Die eingefügten Referenzen im gewählten Katalog suchen. Fehlende und mehrdeutige Treffer vor Verwendung der Ergebnisse prüfen.",
    "在所选目录中匹配粘贴的参考号。使用结果前，请核对未匹配行及每一项多重匹配。");
   // Lists spreadsheet, text-document, CSV and PDF files plus the same five image formats as
   // readImage.body. The lines must then be checked, corrected and ticked.
   A("openInvoice.title","Open invoice or photo","Ouvrir une facture ou photo","Abrir factura o foto","Rechnung oder Foto öffnen","打开发票或照片");
   A("openInvoice.body","Read an Excel, Word, CSV or PDF file, or a picture (PNG, JPEG, TIFF, BMP, GIF), into the list. Check the lines against the original, correct numbers and quantities, and tick the lines to use.",
    "Lisez un fichier Excel, Word, CSV ou PDF, ou une image (PNG, JPEG, TIFF, BMP, GIF), dans la liste. Comparez les lignes avec l'original, corrigez numéros et quantités, puis cochez les lignes à utiliser.",
    "Lea un archivo Excel, Word, CSV o PDF, o una imagen (PNG, JPEG, TIFF, BMP, GIF), en la lista. Compare las líneas con el original, corrija números y cantidades y marque las líneas que quiere usar.",
    "Excel-, Word-, CSV- oder PDF-Datei oder ein Bild (PNG, JPEG, TIFF, BMP, GIF) in die Liste einlesen. Zeilen mit dem Original vergleichen, Nummern und Mengen korrigieren und die zu verwendenden Zeilen anhaken.",
    "将 Excel、Word、CSV、PDF 文件或图片（PNG、JPEG、TIFF、BMP、GIF）读入清单。请对照原稿核对各行，修正号码和数量，并勾选要使用的行。");
   // The body says the copied table includes its column headings, and that pasting should wait
   // until the matches are reviewed.
   A("copy.title","Copy for Excel","Copier pour Excel","Copiar para Excel","Für Excel kopieren","复制到 Excel");
   A("copy.body","Copy the displayed result table, including its column headings, to the clipboard. Paste it into Excel after reviewing the matches.",
    "Copiez le tableau de résultats affiché avec ses en-têtes dans le presse-papiers. Collez-le dans Excel après vérification des correspondances.",
    "Copie al portapapeles la tabla mostrada con sus encabezados. Péguela en Excel después de revisar las coincidencias.",
    "Die angezeigte Ergebnistabelle samt Spaltenüberschriften in die Zwischenablage kopieren. Nach Prüfung der Treffer in Excel einfügen.",
    "将当前结果表及列标题复制到剪贴板。核对匹配结果后，可粘贴到 Excel。");
   // Saves the reviewed results together with recorded comparisons. The body asks for ambiguous or
   // unverified entries to be checked before the file is shared.
   A("export.title","Save as Excel","Enregistrer en Excel","Guardar como Excel","Als Excel speichern","保存为 Excel");
   A("export.body","Save the reviewed lookup results and recorded comparisons to an Excel file. Check ambiguous or unverified entries before sharing it.",
    "Enregistrez les résultats vérifiés et les correspondances enregistrées dans un fichier Excel. Contrôlez les entrées ambiguës ou non vérifiées avant de le partager.",
    "Guarde los resultados revisados y las comparaciones registradas en Excel. Compruebe las entradas ambiguas o sin verificar antes de compartirlo.",
    "Die geprüften Suchergebnisse und erfassten Vergleiche als Excel-Datei speichern. Mehrdeutige oder ungeprüfte Einträge vor dem Teilen prüfen.",
    "将核对后的查询结果及已记录的对照关系保存为 Excel 文件。分享前，请检查存在歧义或尚未核实的项目。");
   // According to the body, the request is only saved as a spreadsheet or PDF; the user sends it,
   // after reviewing the listed alternatives and their evidence.
   A("rfq.title","Price request","Demande de prix","Solicitud de precios","Preisanfrage","询价单");
   A("rfq.body","Save an Excel or PDF request with references for a supplier to price. Review the listed alternatives and their evidence before sending the file yourself.",
    "Enregistrez une demande Excel ou PDF avec les références à chiffrer par le fournisseur. Vérifiez les alternatives et leurs preuves avant d'envoyer vous-même le fichier.",
    "Guarde una solicitud Excel o PDF con las referencias que debe cotizar el proveedor. Revise las alternativas y su evidencia antes de enviar el archivo usted mismo.",
    "Eine Excel- oder PDF-Anfrage mit Referenzen zur Preisangabe durch den Lieferanten speichern. Alternativen und Belege prüfen, bevor Sie die Datei selbst versenden.",
    "保存包含待报价参考号的 Excel 或 PDF 询价单。自行发送文件前，请核对列出的替代选项及其依据。");
   // The body states two behaviours: opening the details also copies them to the clipboard, and
   // the entry is available only when supplier information was found.
   A("supplier.title","Supplier details","Coordonnées du fournisseur","Datos del proveedor","Lieferantendaten","供应商信息");
   A("supplier.body","View the supplier details extracted from the opened document; opening also copies them to the clipboard. Available when supplier information was found.",
    "Consultez les coordonnées extraites du document ouvert ; l'ouverture les copie aussi dans le presse-papiers. Disponible si des informations fournisseur ont été trouvées.",
    "Vea los datos del proveedor extraídos del documento abierto; al abrirlos también se copian al portapapeles. Disponible cuando se encontró información del proveedor.",
    "Die aus dem geöffneten Dokument gelesenen Lieferantendaten anzeigen; beim Öffnen werden sie auch in die Zwischenablage kopiert. Bei gefundenen Lieferantendaten verfügbar.",
    "查看从已打开单据中提取的供应商信息；打开时也会将其复制到剪贴板。找到供应商信息后才可用。");
   // The last entry Init registers. Its body makes filing depend on write access and on the
   // invoice not already being stored under that supplier.
   A("documents.title","Documents","Documents","Documentos","Dokumente","单据");
   A("documents.body","Open supplier dossiers to review and organize files. With write access, the opened invoice is filed under its identified supplier if not already stored.",
    "Ouvrez les dossiers fournisseurs pour consulter et organiser les fichiers. Avec les droits d'écriture, la facture ouverte est classée sous le fournisseur identifié si elle n'y figure pas déjà.",
    "Abra los expedientes de proveedores para revisar y organizar archivos. Con permiso de escritura, la factura abierta se guarda bajo el proveedor identificado si aún no está archivada.",
    "Lieferantenakten zum Prüfen und Ordnen von Dateien öffnen. Mit Schreibzugriff wird die geöffnete Rechnung beim erkannten Lieferanten abgelegt, sofern sie dort noch nicht gespeichert ist.",
    "打开供应商档案，查看和整理文件。拥有写入权限时，已打开的发票会归入已识别的供应商档案，已存档的文件不会重复添加。");
  }
 }
}
