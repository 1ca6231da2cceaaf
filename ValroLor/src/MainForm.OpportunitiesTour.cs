/*
 * Registers the guided-tour steps for the opportunities page of MainForm. Each step ties one form
 * control or tab page to a help text given in English, French, Spanish, German and Chinese, always
 * in that order. DescribeOpportunitiesTour first covers the page itself and then its shared
 * search, filter, result and action controls. It attaches an access callback to the view tabs and
 * then passes the same builder to four region describers, the last of which is
 * DescribeNationalOpportunityTour. The methods read only the form's control fields and the
 * OpportunityAllowed property, and they keep no state of their own.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ValroLor {
    public partial class MainForm : Form {
        /// <summary>
        /// Each tour.Add call below passes a control followed by five texts in the order English,
        /// French, Spanish, German, Chinese. A call that swapped or dropped a language would show
        /// the wrong text for that step, so new steps must keep the same argument order. The texts
        /// make promises about how the controls behave. A change to a control's behavior therefore
        /// needs its text edited in all five languages.
        /// </summary>
        private void DescribeOpportunitiesTour(ModuleTourBuilder tour) {
            // The first step targets the whole tab page, pgOpportunities, rather than a control.
            // Its text sets the frame that results are research leads to be checked at the source,
            // and most of the later step texts repeat that point.
            tour.Add(pgOpportunities,
                "Research official tender evidence, past buyers and import-market context. Results are research leads; current eligibility, documents and compatibility require review at the source.",
                "Recherchez appels d'offres officiels, acheteurs passés et contexte d'importation. Ces pistes exigent vérification de l'éligibilité, des documents et de la compatibilité à la source.",
                "Investigue licitaciones oficiales, compradores históricos y contexto de importación. Son pistas; revise elegibilidad, documentos y compatibilidad en origen.",
                "Recherchieren Sie offizielle Ausschreibungen, frühere Käufer und Importmärkte. Ergebnisse sind Hinweise; Eignung, Unterlagen und Kompatibilität sind an der Quelle zu prüfen.",
                "研究官方招标证据、历史买方及进口市场背景。结果只是研究线索，当前资格、文件及适配性须到来源核实。");
            // opportunityFirstStep is a separate control from oppRegion. Its text says it moves
            // the cursor to the region list, so the wording must change if that control's action
            // changes.
            tour.Add(opportunityFirstStep,
                "Moves to the region list. Choose where to look, then start the search for tender notices.",
                "Place le curseur dans la liste des régions. Choisissez une région, puis lancez la recherche d’avis de marché.",
                "Lleva el cursor a la lista de regiones. Elija una región e inicie la búsqueda de anuncios de licitación.",
                "Springt zur Regionsliste. Wählen Sie eine Region und starten Sie die Suche nach Ausschreibungen.",
                "跳转到地区列表。选择地区后，开始搜索招标公告。");
            // The region text makes three promises. Each region keeps its own queries and results,
            // switching regions does not start a search, and the user should pick a region before
            // starting Tips because the tour covers that region's visible controls. All three must
            // stay true in every language.
            tour.Add(oppRegion,
                "Choose Brazil, Europe, United States or National / project tenders before starting Tips to tour that region's visible controls. Each region keeps its own queries and results; switching does not search automatically.",
                "Choisissez Brésil, Europe, États-Unis ou marchés nationaux / projets avant Conseils pour visiter les champs de cette région. Chaque région garde requêtes et résultats ; changer ne recherche pas automatiquement.",
                "Elija Brasil, Europa, Estados Unidos o licitaciones nacionales / proyectos antes de Consejos para recorrer sus controles. Cada región conserva consultas y resultados; cambiar no busca automáticamente.",
                "Wählen Sie Brasilien, Europa, USA oder nationale / Projektausschreibungen vor Tipps, um die sichtbaren Felder dieser Region zu sehen. Jede Region behält Abfragen und Ergebnisse; ein Wechsel sucht nicht automatisch.",
                "开始提示前先选择巴西、欧洲、美国或国家 / 项目招标，以讲解该地区的可见控件。各地区保留自己的查询和结果；切换不会自动搜索。");
            // The profile text lists the profile fields by name, so adding or removing a field
            // means editing this list in five places. It separates rule-based matches from
            // official bid approval, which is the same distinction that oppProfileOnly's text
            // relies on.
            tour.Add(oppProfileButton,
                "Opens your business search profile: company, country, brands, categories, markets, capabilities, authorisations, certificates and references. Saving updates rule-based matches, not official bid approval.",
                "Ouvre le profil de recherche : société, pays, marques, catégories, marchés, capacités, autorisations, certificats et références. Enregistrer actualise les rapprochements sans approbation officielle.",
                "Abre su perfil de búsqueda: empresa, país, marcas, categorías, mercados, capacidades, autorizaciones, certificados y referencias. Guardar actualiza coincidencias sin aprobar la licitación.",
                "Öffnet das Suchprofil mit Firma, Land, Marken, Kategorien, Märkten, Fähigkeiten, Zulassungen, Zertifikaten und Referenzen. Speichern aktualisiert Regelbewertungen, keine offizielle Zulassung.",
                "打开业务搜索资料：公司、国家、品牌、类别、市场、能力、授权、证书及参考号。保存更新规则匹配，不代表官方投标批准。");
            // The sources reference is presented as the place to tell automatic evidence apart
            // from evidence that needs manual official review. Later steps for oppVerify and
            // oppReadDocument state which sources fall on each side.
            tour.Add(oppSources,
                "Opens the source coverage and limitations reference. Read it to understand which evidence is automatic and which needs manual official review.",
                "Ouvre les sources, couverture et limites pour distinguer les preuves automatiques de la vérification officielle manuelle.",
                "Abre cobertura y límites de las fuentes para saber qué evidencia es automática y cuál requiere revisión oficial manual.",
                "Öffnet Quellenabdeckung und Grenzen zur Unterscheidung automatischer Belege und manueller Quellenprüfung.",
                "打开来源覆盖与限制说明，了解哪些证据可自动获取、哪些须人工到官方来源检查。");
            // oppReload's text says it switches to saved evidence, which is the view described by
            // TabPages[3] below. Both texts call saved snapshots offline history that needs a
            // fresh official check.
            tour.Add(oppReload,
                "Switches to saved evidence and reloads local snapshots. Saved evidence is offline history and needs a fresh official check before bidding.",
                "Affiche et recharge les preuves locales. Ces instantanés hors ligne exigent une vérification officielle récente avant candidature.",
                "Muestra y recarga evidencias locales. Son historial sin conexión y requieren verificación oficial reciente antes de licitar.",
                "Wechselt zu gespeicherten Belegen und lädt lokale Schnappschüsse. Offlinehistorie muss vor einem Gebot aktuell offiziell geprüft werden.",
                "切换至已保存证据并重载本地快照。离线历史在投标前须重新到官方来源核实。");
            // The four tab steps index TabPages[0] to [3] directly, so fewer than four pages would
            // throw ArgumentOutOfRangeException. If oppViews is null or has, for example, three
            // pages, the whole block is skipped. No tab step and no access callback is registered
            // in that case, even for the pages that do exist.
            if (oppViews != null && oppViews.TabPages.Count >= 4) {
                // Every tab page gets an access callback, including any page beyond the fourth.
                // The lambda reads OpportunityAllowed each time it runs, not once at this point,
                // so a later change to that property takes effect without rebuilding the tour.
                foreach (TabPage page in oppViews.TabPages) tour.PageAccess(page, () => OpportunityAllowed);
                // Index 0 is described as the competition-notices view. The texts are bound by
                // position, so reordering oppViews' tabs would attach each text to the wrong page.
                tour.Add(oppViews.TabPages[0],
                    "Find competition notices in the selected region. Publication activity is assessed from available source evidence; always confirm deadlines and amendments officially.",
                    "Recherchez les avis de concurrence de la région. L'activité est évaluée avec les preuves disponibles ; confirmez échéances et modifications officiellement.",
                    "Busque concursos de la región. La actividad se evalúa con evidencia disponible; confirme plazos y modificaciones oficialmente.",
                    "Suchen Sie Wettbewerbsbekanntmachungen der Region. Aktivität beruht auf verfügbaren Belegen; Fristen und Änderungen offiziell bestätigen.",
                    "查找所选地区的竞争性招标。活跃状态依据可用来源证据评估；截止时间及修订仍须官方核实。");
                // Index 1 is the historical buyer view. oppState's text below says this search
                // ignores the state filter, so the two texts have to agree.
                tour.Add(oppViews.TabPages[1],
                    "Explore historical notices as potential buyer leads. Past purchasing activity is not an open tender or a confirmed current requirement.",
                    "Explorez les avis historiques comme pistes acheteur. Un achat passé ne confirme ni appel d'offres ouvert ni besoin actuel.",
                    "Explore avisos históricos como posibles compradores. Una compra pasada no confirma licitación abierta ni necesidad actual.",
                    "Erkunden Sie historische Bekanntmachungen als Käuferhinweise. Frühere Käufe bestätigen weder offene Ausschreibung noch aktuellen Bedarf.",
                    "将历史公告作为潜在买方线索。过去的采购活动不代表当前仍有招标或需求。");
                // Index 2 is the import-statistics view. Its warning that these figures do not
                // show brand share or total demand is echoed by the national panel text, which
                // says import context is unavailable for those sources.
                tour.Add(oppViews.TabPages[2],
                    "Inspect official imports for an explicit product, origin and period. Units, valuation, missing values and revisions matter; these figures do not establish brand share or total domestic demand.",
                    "Examinez les importations par produit, origine et période. Unités, valorisation, données manquantes et révisions comptent ; ce n'est ni part de marque ni demande totale.",
                    "Revise importaciones por producto, origen y periodo. Importan unidades, valoración, faltantes y revisiones; no son cuota de marca ni demanda nacional total.",
                    "Prüfen Sie Importe für Produkt, Herkunft und Zeitraum. Einheiten, Bewertung, fehlende Werte und Revisionen beachten; keine Markenanteile oder gesamte Inlandsnachfrage.",
                    "按明确产品、原产地和期间查看官方进口数据。请核对单位、估值、缺失值及修订；数据不代表品牌份额或国内总需求。");
                // Index 3 is the saved-evidence view, the one that oppReload switches to and that
                // oppSave's text says it writes into. The text repeats that saved snapshots do not
                // establish current bidding status.
                tour.Add(oppViews.TabPages[3],
                    "Review locally saved notice evidence across providers. Notes and source history are retained, but saved snapshots do not establish current bidding status.",
                    "Consultez les preuves locales de tous fournisseurs de données. Notes et historique sont conservés sans garantir l'état actuel des candidatures.",
                    "Revise evidencias locales de todos los proveedores. Se conservan notas e historial sin garantizar el estado actual para licitar.",
                    "Prüfen Sie lokal gespeicherte Bekanntmachungen aller Anbieter. Notizen und Historie bleiben erhalten, bestätigen aber keinen aktuellen Vergabestatus.",
                    "查看各来源的本地公告证据。备注及来源历史会保留，但已保存快照不代表当前投标状态。");
            }
            // oppFrom and oppTo bound a publication-date filter. The text keeps this range
            // distinct from each notice's bid deadline so that users do not treat it as a deadline
            // filter.
            tour.Add(oppFrom,
                "Choose the start of the source publication/posting date range. The range is a search filter, separate from each notice's bid deadline.",
                "Choisissez le début de la période de publication source, distincte de l'échéance de candidature de chaque avis.",
                "Elija el inicio del rango de publicación, separado del plazo de oferta de cada aviso.",
                "Wählen Sie den Beginn des Veröffentlichungszeitraums, getrennt von der Angebotsfrist jeder Bekanntmachung.",
                "选择来源发布日期范围的起点，此筛选与各公告的投标截止时间不同。");
            // The end-date text asks the user to check each regional source's date coverage before
            // searching. A range that reaches outside that coverage would return nothing for the
            // missing dates.
            tour.Add(oppTo,
                "Choose the end of the source publication/posting range. Review the regional source's date coverage before searching.",
                "Choisissez la fin de la période de publication. Vérifiez la couverture de dates de la source régionale avant recherche.",
                "Elija el fin del rango de publicación. Revise la cobertura de fechas de la fuente regional antes de buscar.",
                "Wählen Sie das Ende des Veröffentlichungszeitraums. Prüfen Sie vor der Suche die Datumsabdeckung der regionalen Quelle.",
                "选择来源发布日期范围的终点。搜索前请核对该地区来源的日期覆盖范围。");
            // The text limits oppState to PNCP competition searches with a two-letter code. It
            // says the historical buyer view (TabPages[1]) does not use this filter.
            tour.Add(oppState,
                "Optionally restrict Brazil PNCP competition to a two-letter state code. Historical buyer searches do not use this filter.",
                "Limitez éventuellement la concurrence PNCP au code d'État brésilien de deux lettres. Ce filtre n'est pas utilisé pour l'historique acheteur.",
                "Limite opcionalmente PNCP a un estado brasileño de dos letras. La búsqueda histórica de compradores no usa este filtro.",
                "Beschränken Sie PNCP-Wettbewerbe optional auf einen zweistelligen Bundesstaatcode. Historische Käufersuchen nutzen diesen Filter nicht.",
                "可用两位巴西州代码限制 PNCP 竞争性公告。历史买方搜索不使用此筛选。");
            // The page limits appear as literal numbers in all five strings: PNCP 1–10 pages, and
            // national or project sources 1–5 pages at 25 records each. A national search
            // therefore returns at most 5 × 25 = 125 records. If the limits change, every string
            // must change, including the digits inside the Chinese text.
            tour.Add(oppPages,
                "Limits pages per search: Brazil PNCP 1–10; national / project sources 1–5, with 25 records per page. A bounded search can be partial; check the reported coverage.",
                "Limite les pages : PNCP de 1 à 10 ; sources nationales / projets de 1 à 5, 25 avis par page. Une recherche bornée peut être partielle ; vérifiez la couverture annoncée.",
                "Limita páginas: PNCP de 1 a 10; fuentes nacionales / proyectos de 1 a 5, 25 avisos por página. Una búsqueda limitada puede ser parcial; revise la cobertura informada.",
                "Begrenzt Seiten: PNCP 1 bis 10; nationale / Projektquellen 1 bis 5 mit 25 Datensätzen je Seite. Begrenzte Suchen können unvollständig sein; prüfen Sie die Abdeckungsmeldung.",
                "巴西 PNCP 搜索限制为1至10页；国家 / 项目来源限制为1至5页，每页25条记录。有限搜索可能不完整，请检查覆盖提示。");
            // oppProfileOnly filters against the profile saved through oppProfileButton. Its text
            // says a match is a research filter only and does not confirm fitment or bidder
            // eligibility.
            tour.Add(oppProfileOnly,
                "Shows only notices matched to the saved business profile. Matching is a research filter and does not confirm fitment or bidder eligibility.",
                "N'affiche que les avis rapprochés du profil enregistré. Ce filtre ne confirme ni compatibilité ni éligibilité.",
                "Muestra solo avisos coincidentes con el perfil guardado. No confirma compatibilidad ni elegibilidad.",
                "Zeigt nur zum gespeicherten Profil passende Hinweise. Der Filter bestätigt weder Passgenauigkeit noch Bietereignung.",
                "仅显示与已保存业务资料匹配的公告。匹配只是研究筛选，不确认适配或投标资格。");
            // The text tells the user that unchecking oppIncludeReview hides uncertain notices but
            // does not settle whether they are active. Hidden notices still need review.
            tour.Add(oppIncludeReview,
                "Includes notices needing manual activity review. Turning this off hides uncertain evidence rather than resolving it.",
                "Inclut les avis nécessitant contrôle manuel d'activité. Décocher masque l'incertitude sans la résoudre.",
                "Incluye avisos que requieren revisión manual de actividad. Desmarcar oculta la incertidumbre sin resolverla.",
                "Bezieht Hinweise mit manuellem Prüfbedarf ein. Deaktivieren blendet Unsicherheit aus, löst sie aber nicht.",
                "包含需人工检查活跃状态的公告。关闭只会隐藏不确定证据，并不会解决不确定性。");
            // The eligibility text names four filter choices: all, hide failed checks, needs
            // review, and no restriction detected. If the control's item list changes, this list
            // must change in every language. The last choice is explicitly not official permission
            // to bid.
            tour.Add(oppEligibility,
                "Filters assessed bid requirements: all, hide failed checks, needs review, or no restriction detected. No detected restriction is not official permission to bid.",
                "Filtre les exigences : toutes, masquer échecs, à vérifier ou aucune restriction détectée. Aucune restriction détectée n'est pas une autorisation officielle.",
                "Filtra requisitos: todos, ocultar fallidos, por revisar o sin restricción detectada. Esto último no es permiso oficial para licitar.",
                "Filtert geprüfte Anforderungen: alle, fehlgeschlagene ausblenden, Prüfbedarf oder keine Einschränkung erkannt. Letzteres ist keine offizielle Bieterzulassung.",
                "筛选投标要求评估：全部、隐藏失败项、需审查或未发现限制。未发现限制不等于获得官方投标许可。");
            // The search text says a search uses both the selected region and the selected view.
            // It also says searching from the Saved view returns to active research, and that SAM
            // needs source setup first.
            tour.Add(oppSearch,
                "Runs a bounded official-source search using the selected region and view. Searching from Saved returns to active research; source setup is required for SAM.",
                "Lance une recherche officielle bornée selon région et vue. Depuis les preuves sauvegardées, revient à la recherche active ; SAM exige sa configuration.",
                "Ejecuta una búsqueda oficial limitada por región y vista. Desde Guardados vuelve a investigación activa; SAM requiere configuración.",
                "Startet eine begrenzte offizielle Suche nach Region und Ansicht. Aus Gespeichert geht es zur aktiven Recherche; SAM benötigt Einrichtung.",
                "按所选地区和视图执行有界官方搜索。从已保存页搜索会返回活跃研究；SAM 需要来源配置。");
            // The cancel text promises that existing evidence stays available and that a result
            // already in flight may be dropped. Both statements describe the cancellation behavior
            // the user should expect.
            tour.Add(oppCancel,
                "Requests cancellation of the current background source operation. Existing evidence stays available; completion already in flight may be discarded.",
                "Demande l'annulation du traitement source en cours. Les preuves existantes restent disponibles ; un résultat en cours peut être écarté.",
                "Solicita cancelar la operación de origen en curso. Las evidencias existentes permanecen; un resultado en curso puede descartarse.",
                "Fordert den Abbruch des laufenden Quellenabrufs an. Vorhandene Belege bleiben verfügbar; laufende Ergebnisse können verworfen werden.",
                "请求取消当前后台来源操作。现有证据保留；已在处理中的返回结果可能被丢弃。");
            // The results text lists the evidence shown for a selected notice. It ties
            // double-click to refreshing the official record, which is the same action that
            // oppVerify describes below.
            tour.Add(oppResults,
                "Select a notice to inspect buyer, requirement, deadline, activity, profile match, bid requirements and source-check evidence. Double-click refreshes the selected official record.",
                "Sélectionnez un avis : acheteur, besoin, échéance, activité, rapprochement, exigences et contrôle source. Un double-clic actualise l'enregistrement officiel.",
                "Seleccione un aviso para comprador, requisito, plazo, actividad, coincidencia y evidencia. Doble clic actualiza el registro oficial.",
                "Wählen Sie eine Bekanntmachung für Käufer, Bedarf, Frist, Aktivität, Profil, Anforderungen und Quellenprüfung. Doppelklick aktualisiert den offiziellen Datensatz.",
                "选择公告以查看买方、需求、期限、活跃状态、资料匹配、投标要求和来源检查证据。双击会刷新所选官方记录。");
            // Unlike the other steps, this call passes a leading PlanText value ahead of the five
            // texts. That value is built from five label strings in the same language order, and
            // oppDetails is the only control here that gets it.
            tour.Add(oppDetails,
                PlanText("Opportunity details", "Détails de cette opportunité", "Detalles de la oportunidad",
                         "Chancendetails", "商机详情"),
                "Read the selected notice's evidence, limitations, assessment and source fields. Missing data remains unknown and must be checked against current official documents.",
                "Lisez preuves, limites, évaluation et champs source. Les données absentes restent inconnues et exigent contrôle des documents officiels actuels.",
                "Lea evidencias, límites, evaluación y campos de origen. Los datos ausentes son desconocidos y requieren revisar documentos oficiales actuales.",
                "Lesen Sie Belege, Grenzen, Bewertung und Quellenfelder. Fehlende Angaben bleiben unbekannt und sind an aktuellen offiziellen Unterlagen zu prüfen.",
                "阅读所选公告的证据、限制、评估及来源字段。缺失数据仍属未知，须对照当前官方文件核查。");
            // The verify text splits behavior by source: PNCP can read item lists, while TED and
            // SAM refresh metadata only. oppReadDocument draws the same PNCP-only line, so a
            // change in either source's support needs both texts updated.
            tour.Add(oppVerify,
                "Refreshes the selected official notice. PNCP can read item lists; TED and SAM refresh metadata only, with complete documents and eligibility still needing manual review.",
                "Actualise l'avis officiel. PNCP peut lire les articles ; TED et SAM n'actualisent que les métadonnées. Documents complets et éligibilité restent à vérifier manuellement.",
                "Actualiza el aviso oficial. PNCP puede leer artículos; TED y SAM solo metadatos. Documentos completos y elegibilidad necesitan revisión manual.",
                "Aktualisiert die offizielle Bekanntmachung. PNCP kann Positionen lesen; TED und SAM nur Metadaten. Vollständige Unterlagen und Eignung bleiben manuell zu prüfen.",
                "刷新选中的官方公告。PNCP 可读取项目列表；TED 和 SAM 仅刷新元数据，完整文件及投标资格仍须人工核查。");
            // The open text points the user to the live official page for amendments, deadlines,
            // documents and submission instructions. That page is presented as the authority that
            // the app's snapshot can only point to.
            tour.Add(oppOpen,
                "Opens the selected notice at its source in the browser. Use the current official page to review amendments, deadlines, documents and bid submission instructions.",
                "Ouvre la source dans le navigateur pour contrôler modifications, échéances, documents et modalités de soumission actuels.",
                "Abre el aviso en el navegador para revisar modificaciones, plazos, documentos e instrucciones oficiales actuales.",
                "Öffnet die Quelle im Browser zur Prüfung aktueller Änderungen, Fristen, Unterlagen und Abgabehinweise.",
                "在浏览器打开所选公告来源，核查当前修订、截止时间、文件及投标提交指引。");
            // oppMatch compares catalogue candidates against notice evidence. Its text warns that
            // a category or engine candidate is not confirmed application compatibility.
            tour.Add(oppMatch,
                "Opens the unified parts catalogue and assesses candidates against notice evidence. Category or engine candidates do not confirm application compatibility.",
                "Ouvre le catalogue unifié et évalue les candidats. Les catégories ou moteurs candidats ne confirment pas la compatibilité d'application.",
                "Abre el catálogo unificado y evalúa candidatos. Una categoría o motor candidato no confirma compatibilidad de aplicación.",
                "Öffnet den gemeinsamen Teilekatalog und bewertet Kandidaten. Kategorie- oder Motorkandidaten bestätigen keine Anwendungskompatibilität.",
                "打开统一零件目录并根据公告证据评估候选。类别或发动机候选不代表实际适配确认。");
            // oppNotes and oppSave go together. The notes text says notes persist only through
            // Save evidence, and oppSave's text lists notes among the things it stores.
            tour.Add(oppNotes,
                "Write private notes for the selected notice. Use Save evidence to persist them with the source snapshot and assessment versions.",
                "Rédigez des notes privées. Enregistrer les preuves les conserve avec l'instantané source et les versions d'évaluation.",
                "Escriba notas privadas. Guardar evidencia las conserva con la copia de origen y las versiones de evaluación.",
                "Schreiben Sie private Notizen. Belege speichern bewahrt sie mit Quellenschnappschuss und Bewertungsversionen.",
                "为所选公告填写私人备注。使用保存证据，才能与来源快照及评估版本一同持久保存。");
            // The save text states two conditions: saving needs data write permission, and it only
            // stores evidence locally without submitting a bid.
            tour.Add(oppSave,
                "Saves the selected evidence, current notes, source history and assessment versions locally. Requires data write permission and does not submit a bid.",
                "Enregistre localement preuve, notes, historique source et versions d'évaluation. Droit d'écriture requis ; ne soumet aucune offre.",
                "Guarda localmente evidencia, notas, historial y versiones de evaluación. Requiere escritura de datos y no presenta una oferta.",
                "Speichert Beleg, Notizen, Quellenhistorie und Bewertungsversionen lokal. Benötigt Datenschreibrecht und gibt kein Gebot ab.",
                "在本地保存所选证据、备注、来源历史及评估版本。需要数据写入权限，不会提交投标。");
            // The export text says it covers either the displayed evidence or the regional market
            // scope, together with filters and limitations. It needs both write access and an
            // output location chosen by the user.
            tour.Add(oppExport,
                "Exports the currently displayed evidence or regional market scope with filters and limitations. Requires data write access and a chosen output location.",
                "Exporte les preuves affichées ou le périmètre marché régional avec filtres et limites. Exige écriture et destination choisie.",
                "Exporta evidencia visible o alcance regional de mercado con filtros y límites. Requiere escritura y destino elegido.",
                "Exportiert angezeigte Belege oder den regionalen Marktbereich mit Filtern und Grenzen. Erfordert Schreibrecht und gewählten Ausgabeort.",
                "导出当前显示的证据或地区市场范围，并包含筛选及限制。需要数据写入权限并选择输出位置。");
            // The documents text depends on order: a PNCP notice's details must be loaded before
            // its attached documents can be chosen here.
            tour.Add(oppDocuments,
                "Choose a document attached to the selected PNCP notice after its details are loaded. Availability and complete source coverage still need checking.",
                "Choisissez un document joint à l'avis PNCP après chargement des détails. Disponibilité et exhaustivité restent à vérifier.",
                "Elija un documento del aviso PNCP tras cargar detalles. Debe verificar disponibilidad y cobertura completa.",
                "Wählen Sie nach dem Detailladen ein PNCP-Dokument. Verfügbarkeit und vollständige Quellenabdeckung bleiben zu prüfen.",
                "详情加载后选择所选 PNCP 公告的附件。仍须核查文件可用性及来源是否完整。");
            // oppReadDocument follows oppDocuments and reads only bounded text from the chosen
            // PNCP document. The text says TED and SAM documents have no automatic reading and
            // need manual review.
            tour.Add(oppReadDocument,
                "Reads bounded text from the chosen official PNCP document. TED and SAM documents require manual official-source review; automatic reading is unavailable there.",
                "Lit un texte limité du document PNCP choisi. TED et SAM exigent lecture manuelle à la source officielle, sans lecture automatique.",
                "Lee texto limitado del documento PNCP elegido. TED y SAM requieren revisión manual oficial; no disponen de lectura automática.",
                "Liest begrenzten Text des PNCP-Dokuments. TED- und SAM-Unterlagen müssen manuell offiziell geprüft werden; automatisches Lesen ist dort nicht verfügbar.",
                "读取所选官方 PNCP 文件的有限文本。TED 和 SAM 文件须人工到官方来源查看，不支持自动读取。");
            // The status area is where coverage and partial-result messages appear. Its text warns
            // that a successful request alone does not mean the evidence is complete, which
            // matches the partial-search warning in oppPages' text.
            tour.Add(oppStatus,
                "Read progress, coverage, partial-result and source-access messages here. A successful request does not by itself establish complete evidence.",
                "Lisez ici progression, couverture, résultats partiels et accès source. Une requête réussie ne prouve pas l'exhaustivité.",
                "Lea progreso, cobertura, resultados parciales y acceso a fuentes. Una solicitud exitosa no prueba evidencia completa.",
                "Lesen Sie Fortschritt, Abdeckung, Teilergebnisse und Quellenzugriff. Ein erfolgreicher Abruf bestätigt keine vollständigen Belege.",
                "在此查看进度、覆盖、部分结果及来源访问提示。请求成功本身不证明证据完整。");
            // After the shared controls, the same builder goes to the region describers in the
            // order Brazil, Europe, United States, national. This matches the order in which
            // oppRegion's text lists the regions.
            DescribeBrazilMarketTour(tour);
            DescribeEuropeOpportunityTour(tour);
            DescribeUsOpportunityTour(tour);
            DescribeNationalOpportunityTour(tour);
        }

        /// <summary>
        /// Adds steps for the controls of the national / project tenders region, the fourth region
        /// named in oppRegion's text. DescribeOpportunitiesTour calls it last, after the Brazil,
        /// Europe and United States describers, on the same builder.
        /// </summary>
        private void DescribeNationalOpportunityTour(ModuleTourBuilder tour) {
            // The source text states four rules. Each national source keeps its own date range,
            // filters and results. CanadaBuys is federal only, and World Bank covers financed
            // projects. Switching source cancels work in progress without starting a search.
            // Adding a source may require updating these notes in all five languages.
            tour.Add(oppNationalSource,
                "Choose one official national or project tender source. Each source retains its own date range, filters and bounded results. CanadaBuys is federal-only; World Bank covers financed projects. Switching source cancels work and does not search automatically.",
                "Choisissez une source officielle nationale ou de projets. Chaque source conserve dates, filtres et résultats limités. CanadaBuys est fédéral ; Banque mondiale couvre les projets financés. Changer annule le traitement sans rechercher.",
                "Elija una fuente oficial nacional o de proyectos. Cada fuente conserva fechas, filtros y resultados limitados. CanadaBuys es federal; Banco Mundial cubre proyectos financiados. Cambiar cancela sin buscar automáticamente.",
                "Wählen Sie eine offizielle nationale oder Projektquelle. Jede Quelle behält Zeitraum, Filter und begrenzte Ergebnisse. CanadaBuys umfasst Bundesdaten; Weltbank finanzierte Projekte. Wechsel bricht ab, sucht aber nicht automatisch.",
                "选择一个官方国家或项目招标来源。各来源保留独立日期、筛选及有界结果。CanadaBuys 仅覆盖联邦公告；世界银行覆盖融资项目。切换会取消当前操作，不会自动搜索。");
            // Keywords are optional. The text says original-language text is kept, so a keyword in
            // another language may miss notices. It also says a text match proves neither fitment,
            // complete coverage nor eligibility.
            tour.Add(oppNationalKeywords,
                "Optionally search or filter the source by keywords. Original-language text is preserved; a text match does not establish part fitment, complete coverage or bidder eligibility.",
                "Recherchez ou filtrez avec des mots-clés facultatifs. La langue source est conservée ; une correspondance ne confirme ni compatibilité, couverture complète ni éligibilité.",
                "Busque o filtre con palabras opcionales. Se conserva el idioma original; una coincidencia no confirma compatibilidad, cobertura completa ni elegibilidad.",
                "Optional nach Suchwörtern suchen oder filtern. Originalsprache bleibt erhalten; Texttreffer bestätigen weder Passgenauigkeit noch Vollständigkeit oder Bietereignung.",
                "可选用关键词搜索或筛选来源。保留原始语言；文字匹配不代表零件适配、完整覆盖或投标资格。");
            // oppNationalCountry applies only to World Bank. Its text warns that filtering by
            // project country does not give complete coverage of that country's tenders.
            tour.Add(oppNationalCountry,
                "Optionally restrict World Bank project procurement by project country. This field applies only to World Bank and does not turn project notices into complete country coverage.",
                "Limitez éventuellement les marchés Banque mondiale au pays du projet. Ce champ ne concerne que cette source et n'établit pas une couverture nationale complète.",
                "Limite opcionalmente la contratación del Banco Mundial por país del proyecto. Solo se aplica a esa fuente y no establece cobertura nacional completa.",
                "Weltbank-Projektvergaben optional auf ein Projektland begrenzen. Das Feld gilt nur für die Weltbank und bestätigt keine vollständige Landesabdeckung.",
                "可按项目国家限制世界银行项目采购。此字段仅用于世界银行，不代表完整的国家招标覆盖。");
            // This panel stands in the place where other regions show import-market context. Its
            // text says the context is unavailable for national sources, which matches the
            // TabPages[2] text's limits on what import figures show.
            tour.Add(oppNationalMarketPanel,
                "Import-market context is unavailable for these sources. Use national tender records as procurement evidence and review each source's coverage and licence; these notices do not measure imports or total demand.",
                "Le contexte d'importation est indisponible. Utilisez les avis comme preuves de marchés et vérifiez couverture et licence ; ils ne mesurent ni importations ni demande totale.",
                "El contexto de importaciones no está disponible. Use los avisos como evidencia de contratación y revise cobertura y licencia; no miden importaciones ni demanda total.",
                "Importmarktdaten sind nicht verfügbar. Vergabedaten als Belege verwenden und Abdeckung sowie Lizenz prüfen; sie messen weder Importe noch Gesamtnachfrage.",
                "这些来源不提供进口市场背景。请将公告用作采购证据，并核查各来源的覆盖及许可；这些公告不能衡量进口或总需求。");
        }
    }
}
