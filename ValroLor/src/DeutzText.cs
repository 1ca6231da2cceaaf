/*
 * Supplies localized interface text for a DEUTZ reference-catalogue screen and for an
 * optional-diagnostics dialog, and builds that dialog. DeutzText.Init passes each catalogue key
 * and its five translations to L.A once per process, guarded by a static flag. DiagnosticText
 * instead returns strings on demand. Each property picks one of seven translations from L.Cur and
 * falls back to the first when L.Cur is out of range. DiagnosticSettings reads both consent
 * settings from a DesktopDiagnostics instance through Enabled and writes changes through Set. It
 * rereads after each write, so the checkboxes show what was stored, and it rewraps its labels to
 * the panel width whenever the form is resized.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Drawing;
using System.Windows.Forms;

namespace ValroLor {
    /// <summary>
    /// Holds the catalogue-screen text only as calls to L.A made from Init; nothing in this class
    /// returns a string itself, so Init has to have run before those keys are used.
    /// </summary>
    internal static class DeutzText {
        /// <summary>
        /// Becomes true on the first Init call, so later calls return at once and each key is
        /// passed to L.A only once from this class.
        /// </summary>
        private static bool ready;
        /// <summary>
        /// Can be called any number of times; only the first call does any work.
        /// </summary>
        internal static void Init() {
            if (ready) return;
            // The flag is set before any L.A call, so if a call throws partway through, later Init
            // calls still return early and the remaining keys are not passed again.
            ready = true;
            // Every call passes a key followed by five strings in one fixed order: English,
            // French, Spanish, German, then Chinese. A new entry should keep that order and count
            // so its positions line up with every other entry.
            L.A(
                "dz.title",
                "DEUTZ · Reference catalogue",
                "DEUTZ · Catalogue de références",
                "DEUTZ · Catálogo de referencias",
                "DEUTZ · Referenzkatalog",
                "DEUTZ · 参考目录");
            L.A(
                "dz.intro",
                "Search documented references. Check the source, engine specification and serial number before selecting a replacement.",
                "Recherchez les références documentées. Vérifiez la source, la configuration moteur et le numéro de série avant de choisir une pièce.",
                "Busque referencias documentadas. Compruebe la fuente, la especificación y el número de serie antes de elegir un repuesto.",
                "Dokumentierte Referenzen suchen. Quelle, Motorspezifikation und Seriennummer vor der Teileauswahl prüfen.",
                "搜索有来源的参考号。选择替换件前请核对来源、发动机规格及序列号。");
            L.A(
                "dz.search",
                "References",
                "Références",
                "Referencias",
                "Referenzen",
                "参考号");
            L.A(
                "dz.sources",
                "Sources & coverage",
                "Sources et couverture",
                "Fuentes y cobertura",
                "Quellen und Abdeckung",
                "来源与覆盖范围");
            L.A(
                "dz.manage",
                "Import & export",
                "Importer et exporter",
                "Importar y exportar",
                "Import und Export",
                "导入与导出");
            L.A(
                "dz.query",
                "Part number or description",
                "Référence ou description",
                "Referencia o descripción",
                "Teilenummer oder Beschreibung",
                "零件号或描述");
            L.A(
                "dz.family",
                "Engine family / model",
                "Famille / modèle moteur",
                "Familia / modelo de motor",
                "Motorbaureihe / Modell",
                "发动机系列 / 型号");
            L.A(
                "dz.candidates",
                "Include candidates",
                "Inclure les candidats",
                "Incluir candidatos",
                "Kandidaten einbeziehen",
                "包括待核实项");
            // Short entries are written on one line, with the same key-then-five-strings order as
            // the multi-line calls.
            L.A("dz.find", "Search", "Rechercher", "Buscar", "Suchen", "搜索");
            L.A(
                "dz.refresh",
                "Reload",
                "Actualiser",
                "Actualizar",
                "Neu laden",
                "重新加载");
            L.A(
                "dz.open",
                "Open source",
                "Ouvrir la source",
                "Abrir fuente",
                "Quelle öffnen",
                "打开来源");
            L.A(
                "dz.official",
                "Official DEUTZ lookup",
                "Recherche officielle DEUTZ",
                "Consulta oficial DEUTZ",
                "Offizielle DEUTZ-Suche",
                "DEUTZ 官方查询");
            L.A(
                "dz.import",
                "Import catalogue folder",
                "Importer un dossier catalogue",
                "Importar carpeta de catálogo",
                "Katalogordner importieren",
                "导入目录文件夹");
            L.A(
                "dz.export",
                "Export private catalogue",
                "Exporter le catalogue privé",
                "Exportar catálogo privado",
                "Privaten Katalog exportieren",
                "导出私人目录");
            L.A(
                "dz.publish",
                "Export distributable pack",
                "Exporter un pack distribuable",
                "Exportar paquete distribuible",
                "Verteilbares Paket exportieren",
                "导出可分发数据包");
            L.A(
                "dz.local",
                "Allow sources documented for local use",
                "Accepter les sources documentées pour usage local",
                "Permitir fuentes documentadas para uso local",
                "Für lokale Nutzung dokumentierte Quellen zulassen",
                "允许有本地使用依据的来源");
            // This message names another entry by its visible label, Sources & coverage, so a
            // change to the dz.sources wording in one language means checking this sentence in
            // that language too.
            L.A(
                "dz.empty",
                "No imported references match. Open Sources & coverage for catalogue resources, or import a documented supplier export.",
                "Aucune référence importée ne correspond. Consultez Sources et couverture ou importez un export fournisseur documenté.",
                "No coinciden referencias importadas. Consulte Fuentes y cobertura o importe datos documentados de un proveedor.",
                "Keine importierten Referenzen gefunden. Quellen und Abdeckung öffnen oder dokumentierten Lieferantenexport importieren.",
                "没有匹配的已导入参考号。请查看来源与覆盖范围，或导入有使用依据的供应商数据。");
            // Three composite-format placeholders in a fixed order: reference numbers, sourced
            // links, fitment records. N0 adds group separators and drops decimals, so 12345
            // appears as 12,345 under an English culture. Every translation keeps all three
            // indexes, so each count stays in its own slot whatever the language.
            L.A(
                "dz.summary",
                "{0:N0} reference numbers · {1:N0} sourced links · {2:N0} fitment records",
                "{0:N0} références · {1:N0} liens sourcés · {2:N0} applications",
                "{0:N0} referencias · {1:N0} vínculos con fuente · {2:N0} aplicaciones",
                "{0:N0} Referenznummern · {1:N0} belegte Verknüpfungen · {2:N0} Zuordnungen",
                "{0:N0} 个参考号 · {1:N0} 条有来源关联 · {2:N0} 条适配记录");
            // The first sentence labels whole-brand coverage as unmeasured, and the second limits
            // any percentages to each source's declared scope and edition; dz.scope below is the
            // matching column label.
            L.A(
                "dz.unknown",
                "Whole-brand coverage: unmeasured. Percentages below apply only to the declared source scope and edition.",
                "Couverture totale de la marque : non mesurée. Les pourcentages concernent uniquement le périmètre et l'édition déclarés.",
                "Cobertura total de la marca: sin medir. Los porcentajes se limitan al alcance y edición declarados de cada fuente.",
                "Gesamte Markenabdeckung: nicht gemessen. Prozentwerte gelten nur für den angegebenen Quellenumfang und die Ausgabe.",
                "品牌整体覆盖率：尚未测量。下方百分比仅适用于来源声明的范围及版本。");
            L.A(
                "dz.scope",
                "Declared scope / edition",
                "Périmètre / édition déclarés",
                "Alcance / edición declarados",
                "Angegebener Umfang / Ausgabe",
                "声明范围 / 版本");
            L.A("dz.source", "Source", "Source", "Fuente", "Quelle", "来源");
            L.A(
                "dz.publisher",
                "Publisher",
                "Éditeur",
                "Editor",
                "Herausgeber",
                "发布者");
            L.A(
                "dz.state",
                "Catalogue state",
                "État catalogue",
                "Estado del catálogo",
                "Katalogstatus",
                "目录状态");
            L.A(
                "dz.access",
                "Data use",
                "Usage des données",
                "Uso de datos",
                "Datennutzung",
                "数据使用");
            L.A(
                "dz.count",
                "Imported / declared total",
                "Importé / total déclaré",
                "Importado / total declarado",
                "Importiert / angegebene Summe",
                "已导入 / 声明总数");
            L.A(
                "dz.evidence",
                "Source evidence",
                "Preuves de source",
                "Evidencia de la fuente",
                "Quellenbelege",
                "来源依据");
            L.A(
                "dz.relations",
                "Documented relationships",
                "Relations documentées",
                "Relaciones documentadas",
                "Dokumentierte Beziehungen",
                "有来源的关联");
            L.A(
                "dz.fitment",
                "Engine applications — verify specification and serial number",
                "Applications moteur — vérifier configuration et numéro de série",
                "Aplicaciones — verificar especificación y número de serie",
                "Motorzuordnung — Spezifikation und Seriennummer prüfen",
                "发动机适配 — 请核对规格及序列号");
            L.A(
                "dz.nofit",
                "No engine-specific fitment evidence is imported for this reference.",
                "Aucune preuve d'application moteur n'est importée pour cette référence.",
                "No se ha importado evidencia de aplicación de motor para esta referencia.",
                "Für diese Referenz sind keine motorspezifischen Zuordnungsbelege importiert.",
                "此参考号尚无已导入的发动机适配依据。");
            L.A(
                "dz.serialUnknown",
                "Serial range unknown",
                "Plage de série inconnue",
                "Rango de serie desconocido",
                "Seriennummernbereich unbekannt",
                "序列号范围未知");
            // The file names sources.tsv, parts.tsv, relations.tsv and applications.tsv are
            // identical in all five strings, so a change to the expected file set has to be made
            // in every language.
            L.A(
                "dz.explain",
                "Import a folder containing sources.tsv, parts.tsv and optional relations.tsv / applications.tsv. Source URLs, dates and documented use rights stay with each record. Candidate numbers are kept separate from documented replacement relationships. Private data is excluded from distributable exports. Existing business records and the Cummins catalogue are preserved.",
                "Importez un dossier contenant sources.tsv, parts.tsv et éventuellement relations.tsv / applications.tsv. Les URL, dates et droits documentés restent associés aux données. Les candidats sont séparés des relations de remplacement documentées. Les données privées sont exclues des exports distribuables. Les données commerciales et le catalogue Cummins sont conservés.",
                "Importe una carpeta con sources.tsv, parts.tsv y opcionalmente relations.tsv / applications.tsv. Las URL, fechas y derechos documentados acompañan los registros. Los candidatos se separan de las sustituciones documentadas. Los datos privados se excluyen de paquetes distribuibles. Se conservan los datos comerciales y el catálogo Cummins.",
                "Ordner mit sources.tsv, parts.tsv und optional relations.tsv / applications.tsv importieren. Quellen-URLs, Daten und Nutzungsnachweise bleiben erhalten. Kandidaten bleiben von dokumentierten Ersatzbeziehungen getrennt. Private Daten sind von verteilbaren Exporten ausgeschlossen. Geschäftsdaten und Cummins-Katalog bleiben erhalten.",
                "导入包含 sources.tsv、parts.tsv 及可选 relations.tsv / applications.tsv 的文件夹。来源网址、日期及使用依据随记录保存。候选号码与有依据的替换关系分开。私人数据不会进入可分发包。现有业务数据及 Cummins 目录保留。");
            // Indexes 0, 1 and 2 are new references, links and applications in that order, each
            // with N0 grouping. The Chinese and other translations move the words around but keep
            // the same indexes.
            L.A(
                "dz.imported",
                "Imported: {0:N0} new references, {1:N0} links, {2:N0} applications.",
                "Importé : {0:N0} nouvelles références, {1:N0} liens, {2:N0} applications.",
                "Importado: {0:N0} referencias nuevas, {1:N0} vínculos y {2:N0} aplicaciones.",
                "Importiert: {0:N0} neue Referenzen, {1:N0} Verknüpfungen, {2:N0} Zuordnungen.",
                "已导入：{0:N0} 个新参考号、{1:N0} 条关联、{2:N0} 条适配记录。");
            // {0} has no format specifier, so the argument is inserted in its default string form.
            L.A(
                "dz.exported",
                "Catalogue exported to {0}",
                "Catalogue exporté vers {0}",
                "Catálogo exportado a {0}",
                "Katalog exportiert nach {0}",
                "目录已导出至 {0}");
            L.A(
                "dz.private",
                "Private research catalogue loaded. Candidate references and source relationships require review before customer distribution.",
                "Catalogue de recherche privé chargé. Les références candidates et relations sourcées doivent être revues avant distribution aux clients.",
                "Catálogo de investigación privado cargado. Las referencias candidatas y relaciones requieren revisión antes de distribuirse a clientes.",
                "Privater Recherchekatalog geladen. Kandidaten und Quellenbeziehungen müssen vor der Kundenverteilung geprüft werden.",
                "私人研究目录已载入。候选参考号及来源关联需在向客户分发前审核。");
            L.A(
                "dz.choose",
                "Choose a catalogue folder",
                "Choisir un dossier catalogue",
                "Elegir carpeta de catálogo",
                "Katalogordner wählen",
                "选择目录文件夹");
            // The 500 is literal wording repeated in each language, not a format argument; only
            // {0} is filled in, so any change to that figure means editing all five strings.
            L.A(
                "dz.results",
                "{0:N0} matches shown (maximum 500).",
                "{0:N0} résultats affichés (maximum 500).",
                "{0:N0} resultados mostrados (máximo 500).",
                "{0:N0} Treffer angezeigt (maximal 500).",
                "显示 {0:N0} 条结果（最多 500 条）。");
            // The labels from dz.candidate to dz.mixed, dz.reference-only to dz.distributable, and
            // dz.replaced_by to dz.contains use hyphens or underscores in their keys exactly as
            // written. Any lookup has to match that spelling character for character.
            L.A(
                "dz.candidate",
                "Candidate",
                "Candidat",
                "Candidato",
                "Kandidat",
                "待核实");
            L.A(
                "dz.listed",
                "Listed",
                "Répertorié",
                "Catalogado",
                "Gelistet",
                "已列出");
            L.A(
                "dz.current",
                "Current",
                "Actuel",
                "Actual",
                "Aktuell",
                "当前");
            L.A(
                "dz.superseded",
                "Superseded",
                "Remplacé",
                "Sustituido",
                "Ersetzt",
                "已被替代");
            L.A(
                "dz.remanufactured",
                "Remanufactured",
                "Reconditionné",
                "Remanufacturado",
                "Wiederaufbereitet",
                "再制造");
            L.A(
                "dz.mixed",
                "Source states differ",
                "États différents selon source",
                "Estados distintos según fuente",
                "Abweichende Quellenstände",
                "来源状态不同");
            L.A(
                "dz.reference-only",
                "Lookup only",
                "Consultation seule",
                "Solo consulta",
                "Nur Nachschlagen",
                "仅供查询");
            // dz.local-use and dz.distributable sit beside dz.reference-only as the three data-use
            // labels; dz.local earlier is the checkbox text for allowing the local-use kind.
            L.A(
                "dz.local-use",
                "Private use",
                "Usage privé",
                "Uso privado",
                "Private Nutzung",
                "私人使用");
            L.A(
                "dz.distributable",
                "Distribution documented",
                "Distribution documentée",
                "Distribución documentada",
                "Verteilung dokumentiert",
                "有分发依据");
            // Each relation label ends with a → in every language, so the four relation entries
            // read alike whichever translation is chosen.
            L.A(
                "dz.replaced_by",
                "Replaced by →",
                "Remplacé par →",
                "Sustituido por →",
                "Ersetzt durch →",
                "被替代为 →");
            L.A(
                "dz.recon_of",
                "Remanufactured version of →",
                "Version reconditionnée de →",
                "Versión remanufacturada de →",
                "Wiederaufbereitete Version von →",
                "再制造版本对应 →");
            L.A(
                "dz.supplier_equivalent",
                "Supplier replacement →",
                "Équivalent fournisseur →",
                "Equivalente del proveedor →",
                "Lieferantenersatz →",
                "供应商替换件 →");
            L.A(
                "dz.contains",
                "Contains →",
                "Contient →",
                "Contiene →",
                "Enthält →",
                "包含 →");
            // The figure two is spelled out in each translation rather than passed as a
            // placeholder, so the wording is fixed per language.
            L.A(
                "dz.noquery",
                "Enter at least two characters. Spaces in DEUTZ numbers are ignored; leading zeroes are retained.",
                "Saisissez au moins deux caractères. Les espaces sont ignorés ; les zéros initiaux sont conservés.",
                "Introduzca al menos dos caracteres. Se ignoran espacios y se conservan ceros iniciales.",
                "Mindestens zwei Zeichen eingeben. Leerzeichen werden ignoriert, führende Nullen bleiben erhalten.",
                "请输入至少两个字符。忽略号码中的空格，保留前导零。");
        }
    }

    /// <summary>
    /// Unlike DeutzText, these strings are chosen on every property read from inline arrays of
    /// seven translations. A change to L.Cur therefore shows on the next read, with no
    /// initialization call.
    /// </summary>
    internal static class DiagnosticText {
        /// <summary>
        /// Returns the entry at index L.Cur. With L.Cur = 2 the third argument is returned. With
        /// L.Cur = 7 or -1, outside the seven entries, index 0 is used instead, so an out-of-range
        /// value shows the first entry rather than throwing IndexOutOfRangeException.
        /// </summary>
        static string At(params string[] text) {
            // Both bounds are checked before indexing; a shorter array passed here would still
            // fall back to index 0 rather than fail.
            return text[L.Cur >= 0 && L.Cur < text.Length ? L.Cur : 0];
        }

        /// <summary>
        /// Every property passes seven strings in the same order. The seventh is the right-to-left
        /// text that the dialog pairs with L.Cur == 6.
        /// </summary>
        internal static string Title { get { return At("Optional diagnostics", "Diagnostics facultatifs", "Diagnósticos opcionales", "Freiwillige Diagnose", "可选诊断", "Diagnóstico opcional", "التشخيص الاختياري"); } }
        internal static string Crash { get { return At("Automatically share future crash summaries", "Partager automatiquement les futurs rapports d’erreur", "Compartir automáticamente futuros resúmenes de fallos", "Künftige Fehlerberichte automatisch senden", "自动分享今后的崩溃摘要", "Enviar automaticamente resumos de falhas futuras", "إرسال ملخصات الأعطال المستقبلية تلقائيًا"); } }
        internal static string Trial { get { return At("Share counts of features opened during my trial", "Partager le nombre d’ouvertures des fonctions pendant mon essai", "Compartir cuántas veces abro cada función durante la prueba", "Anzahl der Funktionsaufrufe während meiner Testphase teilen", "分享试用期间各功能的打开次数", "Partilhar contagens de funcionalidades abertas durante o teste", "مشاركة عدد مرات فتح ميزات البرنامج أثناء التجربة"); } }
        /// <summary>
        /// Shown verbatim at the top of the dialog as a wrapping label, so its length drives how
        /// tall the scrolling column gets.
        /// </summary>
        internal static string Notice { get { return At("Both options start off for this Windows profile. Harbor & Pine receives only the app version and error categories for crashes, or counts of trial feature opens. The owner sees combined totals for 30 UTC days. Hosting security logs are separate and may contain connection information such as IP addresses.", "Les deux options sont désactivées au départ pour ce profil Windows. Harbor & Pine reçoit uniquement la version et les catégories d’erreurs, ou le nombre d’ouvertures des fonctions pendant l’essai. Le propriétaire voit les totaux sur 30 jours UTC. Les journaux de sécurité de l’hébergeur sont distincts et peuvent contenir des informations de connexion comme l’adresse IP.", "Ambas opciones están desactivadas inicialmente para este perfil de Windows. Harbor & Pine solo recibe la versión y las categorías de error, o las veces que se abren las funciones durante la prueba. El propietario ve totales de 30 días UTC. Los registros de seguridad del alojamiento son independientes y pueden incluir datos de conexión como la dirección IP.", "Beide Optionen sind für dieses Windows-Profil zunächst ausgeschaltet. Harbor & Pine erhält nur die Programmversion und Fehlerkategorien oder die Anzahl der Funktionsaufrufe in der Testphase. Der Betreiber sieht Summen für 30 UTC-Tage. Separate Sicherheitsprotokolle des Hostinganbieters können Verbindungsdaten wie IP-Adressen enthalten.", "此 Windows 用户配置中的两项设置默认关闭。Harbor & Pine 仅接收软件版本及错误类别，或试用期内打开各项功能的次数。运营者可查看最近 30 个 UTC 日的汇总。托管服务的独立安全日志可能包含 IP 地址等连接信息。", "As duas opções começam desativadas neste perfil do Windows. A Harbor & Pine recebe apenas a versão e as categorias de erro, ou o número de aberturas das funcionalidades no teste. O responsável vê totais de 30 dias UTC. Os registos de segurança do alojamento são separados e podem incluir dados de ligação, como o endereço IP.", "يكون الخياران معطّلين في البداية لملف مستخدم Windows هذا. تتلقى Harbor & Pine إصدار البرنامج وفئات الأخطاء فقط، أو عدد مرات فتح الميزات أثناء التجربة. يرى المالك مجاميع آخر 30 يومًا بالتوقيت العالمي. سجلات أمان الاستضافة منفصلة وقد تتضمن بيانات الاتصال مثل عنوان IP."); } }
        internal static string Control { get { return At("Clear a box to stop sharing. Reset discards unsent trial counts. Counts already combined cannot be linked back to you.", "Décochez une case pour arrêter le partage. Réinitialiser efface les comptes non envoyés. Les totaux déjà regroupés ne permettent pas de vous identifier.", "Desmarque una casilla para dejar de compartir. Restablecer borra los recuentos pendientes. Los totales ya agrupados no se pueden vincular a usted.", "Entfernen Sie das Häkchen, um die Freigabe zu beenden. Zurücksetzen verwirft ausstehende Zähler. Zusammengefasste Werte lassen sich Ihnen nicht mehr zuordnen.", "取消勾选即可停止分享。重置会丢弃尚未发送的计数。已汇总的数据无法再关联到您。", "Desmarque uma opção para parar a partilha. Repor descarta as contagens por enviar. Os totais já agregados não podem ser associados a si.", "أزل علامة الاختيار لإيقاف المشاركة. تعني إعادة الضبط حذف العدّادات التي لم تُرسل. لا يمكن ربط المجاميع المرسلة بهويتك."); } }
        /// <summary>
        /// Button caption for the reset action; ResetDone is the matching message written to the
        /// feedback line after a successful reset.
        /// </summary>
        internal static string Reset { get { return At("Reset unsent counts", "Réinitialiser les comptes en attente", "Restablecer recuentos pendientes", "Ausstehende Zähler zurücksetzen", "重置待发计数", "Repor contagens por enviar", "تصفير العدّادات غير المرسلة"); } }
        internal static string ResetDone { get { return At("Unsent counts cleared.", "Comptes en attente effacés.", "Recuentos pendientes borrados.", "Ausstehende Zähler gelöscht.", "已清除待发计数。", "Contagens por enviar eliminadas.", "مُسحت العدّادات غير المرسلة."); } }
        internal static string Close { get { return At("Close", "Fermer", "Cerrar", "Schließen", "关闭", "Fechar", "إغلاق"); } }
        internal static string Failed { get { return At("Could not complete this action. You can try again.", "L’opération a échoué. Vous pouvez réessayer.", "No se completó la acción. Puede volver a intentarlo.", "Vorgang fehlgeschlagen. Bitte erneut versuchen.", "操作未完成，可重试。", "Não foi possível concluir. Pode tentar novamente.", "تعذّر إكمال العملية. يمكنك المحاولة من جديد."); } }
        internal static string Direct { get { return At("Send summary directly", "Envoyer le résumé directement", "Enviar el resumen directamente", "Kurzbericht direkt senden", "直接发送摘要", "Enviar resumo diretamente", "إرسال الملخص مباشرة"); } }
        internal static string Preview { get { return At("Direct sending shares only the version and two technical categories shown below with Harbor & Pine. Reports are counted for 30 UTC days. Separate hosting security logs may include IP addresses. The email draft can include the reviewed method names.", "L’envoi direct partage uniquement la version et les deux catégories ci-dessous avec Harbor & Pine. Les totaux couvrent 30 jours UTC. Les journaux de sécurité de l’hébergeur peuvent contenir des adresses IP. Le brouillon peut inclure les noms de méthodes affichés.", "El envío directo comparte con Harbor & Pine solo la versión y las dos categorías indicadas. Los totales abarcan 30 días UTC. Los registros de seguridad del alojamiento pueden incluir direcciones IP. El borrador puede incluir los nombres de métodos mostrados.", "Direkt an Harbor & Pine gehen nur die Version und die beiden unten stehenden Kategorien. Die Summen umfassen 30 UTC-Tage. Separate Sicherheitsprotokolle des Hosters können IP-Adressen enthalten. Der E-Mail-Entwurf kann die angezeigten Methodennamen enthalten.", "直接发送时仅向 Harbor & Pine 提交以下版本号和两个技术类别。汇总保留 30 个 UTC 日。托管安全日志可能包含 IP 地址。邮件草稿可包含下方显示的方法名称。", "O envio direto partilha com a Harbor & Pine apenas a versão e as duas categorias abaixo. Os totais abrangem 30 dias UTC. Os registos de segurança do alojamento podem incluir endereços IP. O rascunho pode incluir os nomes dos métodos apresentados.", "يرسل الخيار المباشر إلى Harbor & Pine الإصدار والفئتين التقنيتين المبيّنتين فقط. تُجمع التقارير لمدة 30 يومًا بالتوقيت العالمي. قد تتضمن سجلات أمان الاستضافة عناوين IP. يمكن أن تتضمن مسودة البريد أسماء الدوال المعروضة."); } }
    }

    /// <summary>
    /// Settings window for the two diagnostics consents. It keeps no fields: all state lives in
    /// locals captured by the event handlers and in the DesktopDiagnostics object passed in.
    /// </summary>
    internal sealed class DiagnosticSettings : Form {
        /// <summary>
        /// diagnostics must be non-null, since it is read at once to set both checkboxes, and every
        /// handler keeps using it for the life of the form.
        /// </summary>
        internal DiagnosticSettings(DesktopDiagnostics diagnostics) {
            // Title comes from DiagnosticText, so it follows L.Cur at the moment the form is built
            // and does not change if L.Cur changes later.
            Text = DiagnosticText.Title;
            Name = "diagnosticSettings";
            StartPosition = FormStartPosition.CenterParent;
            // Scaling by font means the fixed pixel sizes below grow with the system font.
            AutoScaleMode = AutoScaleMode.Font;
            // MinimumSize limits the whole window while ClientSize sets only the inner area, so
            // the two are measured differently and are not directly comparable.
            MinimumSize = new Size(440, 390);
            ClientSize = new Size(540, 365);
            // L.Cur 6 matches the seventh DiagnosticText entry, the right-to-left one.
            // RightToLeftLayout also mirrors the form's own layout, which RightToLeft alone does
            // not do for a Form.
            if (L.Cur == 6) { RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; }
            // A single top-down column with wrapping off keeps every control on its own row.
            // AutoScroll adds a scrollbar when the wrapped text is taller than the window.
            var stack = new FlowLayoutPanel {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(14)
            };
            // intro and note get their width limit from fit below; without it an AutoSize label
            // would stretch to one long line.
            var intro = new Label { AutoSize = true, Text = DiagnosticText.Notice };
            var note = new Label { AutoSize = true, Text = DiagnosticText.Control };
            // Feedback line, empty at first; the handlers write the failure or reset-done message
            // here and clear it after a successful save.
            var state = new Label { AutoSize = true };
            // Enabled(false) reads the crash setting and Enabled(true) the trial setting; the same
            // boolean selects the setting passed to Set.
            var crash = new CheckBox { AutoSize = true, Name = "crashConsent", Text = DiagnosticText.Crash, Checked = diagnostics.Enabled(false) };
            var trial = new CheckBox { AutoSize = true, Name = "trialConsent", Text = DiagnosticText.Trial, Checked = diagnostics.Enabled(true) };
            // The trial box stays visible while it is checked even when TrialAvailable is false,
            // so an enabled trial setting can always be cleared from here.
            trial.Visible = diagnostics.TrialAvailable || trial.Checked;
            // Visibility is fixed here at construction. Only Enabled changes later, following the
            // trial box after each save.
            var reset = new Button { AutoSize = true, Name = "resetTrial", Text = DiagnosticText.Reset, Visible = trial.Visible, Enabled = trial.Checked };
            // Guards against re-entry. Writing box.Checked below raises CheckedChanged again, and
            // without this flag save would call Set a second time for the corrected value.
            bool refreshing = false;
            // Shared by both checkboxes; isTrial picks which setting is written and then reread.
            Action<CheckBox, bool> save = (box, isTrial) => {
                if (refreshing) return;
                try {
                    // The third argument is false here, while the reset button passes true.
                    diagnostics.Set(isTrial, box.Checked, false);
                    state.Text = "";
                } catch (Exception) {
                    // On failure the box is not left showing the requested value, because the
                    // reread below restores whatever Enabled reports.
                    state.Text = DiagnosticText.Failed;
                }
                refreshing = true;
                // Rereads the stored value so the box reflects what Set kept. For example, the
                // user checks trial, Set throws, Enabled(true) still returns false, and the box
                // goes back to unchecked with the failure text shown.
                box.Checked = diagnostics.Enabled(isTrial);
                // Reset can only be clicked while trial sharing is on, matching its starting state
                // at construction.
                reset.Enabled = trial.Checked;
                refreshing = false;
            };
            // The anonymous delegates ignore the event arguments and pass the box itself, so save
            // reads the new value from box.Checked.
            crash.CheckedChanged += delegate { save(crash, false); };
            trial.CheckedChanged += delegate { save(trial, true); };
            // Calls Set with all three arguments true. The checkboxes are not reread afterwards,
            // so their display stays as it was.
            reset.Click += delegate {
                try {
                    diagnostics.Set(true, true, true);
                    state.Text = DiagnosticText.ResetDone;
                } catch (Exception) {
                    state.Text = DiagnosticText.Failed;
                }
            };
            // DialogResult.Cancel makes a click close the form when it is shown modally, and
            // CancelButton below lets Escape do the same.
            var ok = new Button { AutoSize = true, Text = DiagnosticText.Close, DialogResult = DialogResult.Cancel };
            // The order of this array is the on-screen order: notice, both consents, the control
            // note, reset, the feedback line, then Close.
            stack.Controls.AddRange(new Control[] { intro, crash, trial, note, reset, state, ok });
            Controls.Add(stack);
            CancelButton = ok;
            // Sets MaximumSize to a width with height 0, which makes each AutoSize label and
            // checkbox wrap to that width with no height limit.
            Action fit = () => {
                const int residue = 50;
                const int floor = 180;
                // For example, a stack 512 pixels wide gives 462. A narrow 200-pixel stack would
                // give 150, so the 180 floor is used instead. The 50 covers the panel's 14-pixel
                // padding on both sides, 28 pixels, plus a margin.
                int width = Math.Max(floor, stack.ClientSize.Width - residue);
                // Buttons are left out and keep their natural width, so the reset and Close
                // captions never wrap.
                foreach (Control item in new Control[] { intro, note, crash, trial, state })
                    item.MaximumSize = new Size(width, 0);
            };
            // Rerunning on every resize lets the text rewrap as the window is widened or narrowed.
            Resize += delegate { fit(); };
            // Initial call so the labels are limited to the starting width before any resize
            // happens.
            fit();
        }
    }
}
