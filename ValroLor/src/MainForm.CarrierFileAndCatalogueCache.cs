/*
 * Builds three parts of the main window: guided-tour text for the US opportunity controls, import
 * of carrier tracking files (DCSA 2.2 JSON) into the open shipment, and the catalogue cache menu
 * with background catalogue preparation. A carrier import starts at one of two toolbar buttons and
 * passes through RequireCarrierFileImport, then ReviewCarrierFile. ReviewCarrierFile snapshots the
 * shipment's tracking, previews the file's events, shows a review dialog, checks again that
 * nothing changed, and then stages the new events in memory. RefreshLinkedCarrierFile repeats the
 * same checks for a remembered file without a dialog and only reports a status if anything fails.
 * The catalogue menu items are created once and kept current by a shared refresh handler, which is
 * detached when the form closes or is disposed. StartCataloguePrebuild lets only one preparation
 * worker start at a time by using an interlocked flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Windows.Forms;

namespace ValroLor
{
    // The application's main window.
    public partial class MainForm : Form
    {
        /// <summary>
        /// Registers the opportunity controls with the tour in the order written. Each entry
        /// carries English, French, Spanish, German and Chinese text, always in that order, so a
        /// new entry must supply all five strings in the same sequence.
        /// </summary>
        private void DescribeUsOpportunityTour(ModuleTourBuilder tour)
        {
            tour.Add(oppUsKeysButton,
                "Opens protected SAM and Census source setup for this Windows user. Existing keys are not shown; blank replacement preserves a key and Clear explicitly removes it.",
                "Ouvre la configuration SAM/Census protégée pour cet utilisateur Windows. Les clés ne sont pas affichées ; remplacement vide conserve, Effacer supprime.",
                "Abre configuración SAM/Census protegida para este usuario Windows. No muestra claves existentes; reemplazo vacío conserva y Borrar elimina.",
                "Öffnet geschützte SAM-/Census-Einrichtung dieses Windows-Benutzers. Vorhandene Schlüssel werden nicht angezeigt; leer erhält, Löschen entfernt ausdrücklich.",
                "打开此 Windows 用户受保护的 SAM/Census 来源设置。现有密钥不会显示；替换留空会保留密钥，明确清除才会删除。");
            tour.Add(oppUsSetup,
                "Read US source setup status. Having a saved key does not establish access; a successful source request is needed to verify it.",
                "Lisez l'état des sources US. Une clé enregistrée ne prouve pas l'accès ; une requête réussie est nécessaire.",
                "Lea el estado de fuentes de EE. UU. Una clave guardada no prueba acceso; debe verificarse con una solicitud exitosa.",
                "Lesen Sie den US-Einrichtungsstatus. Ein gespeicherter Schlüssel bestätigt keinen Zugriff; ein erfolgreicher Abruf ist nötig.",
                "查看美国来源设置状态。保存密钥不证明访问有效，须通过成功的来源请求验证。");
            tour.Add(oppSamTypes,
                "Use competition types o and/or k for Active tenders, or award type a for Potential buyers. Incompatible types stop the search before any request.",
                "Utilisez o et/ou k pour concurrence active, ou a pour acheteurs historiques. Les types incompatibles bloquent avant requête.",
                "Use o y/o k para concursos activos o a para compradores históricos. Tipos incompatibles detienen la búsqueda antes de solicitar datos.",
                "Verwenden Sie o und/oder k für aktive Wettbewerbe oder a für historische Käufer. Unpassende Typen stoppen vor jedem Abruf.",
                "活跃招标使用竞争类型 o 和/或 k；潜在买方使用授标类型 a。类型不兼容会在发出请求前停止搜索。");
            tour.Add(oppSamTitle,
                "Optionally filter SAM by notice-title text. A title hit is not a verified item, NSN association or current requirement.",
                "Filtrez éventuellement SAM par titre. Un titre trouvé ne vérifie ni article, ni association NSN, ni besoin actuel.",
                "Filtre opcionalmente SAM por título. Una coincidencia no verifica artículo, asociación NSN ni necesidad actual.",
                "Filtern Sie SAM optional nach Titeltext. Ein Titel bestätigt keinen Artikel, NSN-Bezug oder aktuellen Bedarf.",
                "可按 SAM 公告标题文字筛选。标题命中不证明具体项目、NSN 关联或当前需求。");
            tour.Add(oppSamRequests,
                "Set the total SAM request budget. It is shared across selected types and pages; the coverage message distinguishes uninspected types from known remaining pages.",
                "Définissez le budget total de requêtes SAM partagé entre types et pages. La couverture distingue types non examinés et pages restantes connues.",
                "Fije el presupuesto total de solicitudes SAM compartido entre tipos y páginas. La cobertura distingue tipos sin revisar de páginas pendientes conocidas.",
                "Setzen Sie das gesamte SAM-Abrufbudget für alle Typen und Seiten. Die Abdeckung unterscheidet ungeprüfte Typen von bekannten Restseiten.",
                "设置 SAM 总请求预算，在所选类型及页数间共享。覆盖提示会区分未检查类型与已知剩余页数。");
            // The More filters control is passed by its name on the opportunities page, not by a
            // field, so its tour text depends on that name staying "opportunitySamMoreFilters".
            BuyingTourNamed(tour, pgOpportunities, "opportunitySamMoreFilters",
                "Opens extra SAM source filters: state, PSC, NAICS, solicitation and pages per type, plus display assessment filters. Review and close to apply; opening does not search.",
                "Ouvre filtres SAM supplémentaires : État, PSC, NAICS, sollicitation, pages par type et évaluations. Fermez pour appliquer ; ouvrir ne recherche pas.",
                "Abre filtros SAM adicionales: estado, PSC, NAICS, solicitud, páginas por tipo y evaluaciones. Cierre para aplicar; abrir no busca.",
                "Öffnet weitere SAM-Filter: Staat, PSC, NAICS, Ausschreibungsnummer, Seiten je Typ und Bewertungen. Schließen übernimmt; Öffnen sucht nicht.",
                "打开更多 SAM 筛选：州、PSC、NAICS、招标编号、每类页数及显示评估筛选。检查后关闭以应用；打开不会搜索。");
            tour.Add(oppDibbsButton,
                "Opens manual DIBBS research fields and the official-site link. This tool does not fetch DIBBS results or verify NSNs, availability or deadlines.",
                "Ouvre la recherche DIBBS manuelle et son lien officiel sans charger de résultats ni vérifier NSN, disponibilité ou échéances.",
                "Abre campos de investigación manual DIBBS y enlace oficial sin obtener resultados ni verificar NSN, disponibilidad o plazos.",
                "Öffnet manuelle DIBBS-Recherchefelder und den offiziellen Link. Ruft keine Ergebnisse ab und bestätigt weder NSN, Verfügbarkeit noch Fristen.",
                "打开 DIBBS 人工研究字段及官方链接。此工具不获取 DIBBS 结果，也不验证 NSN、供货情况或截止日期。");
            tour.Add(oppCensusYear,
                "Choose the Census import year. The initial candidate period is two months before UTC now; actual availability is checked by the source.",
                "Choisissez l'année Census. La période candidate initiale est deux mois avant maintenant UTC ; la disponibilité réelle est vérifiée à la source.",
                "Elija el año Census. El periodo inicial es dos meses antes de ahora UTC; la fuente verifica disponibilidad real.",
                "Wählen Sie das Census-Importjahr. Der Startvorschlag liegt zwei Monate vor aktueller UTC-Zeit; tatsächliche Verfügbarkeit wird an der Quelle geprüft.",
                "选择 Census 进口年份。初始候选期间为当前 UTC 时间前两个月；实际可用性由来源请求核查。");
            // The From and To month controls are described together by a shared helper instead of
            // separate Add calls.
            DescribeOpportunityMonthRange(tour, oppCensusFrom, oppCensusTo);
            tour.Add(oppCensusProduct,
                "Enter one exact HS6 or HTS10 product code. HS6 quantity measures are unavailable; HTS10 quantity flags remain uninterpreted source evidence.",
                "Saisissez un HS6 ou HTS10 exact. Les quantités HS6 sont indisponibles ; les indicateurs HTS10 restent des preuves brutes non interprétées.",
                "Introduzca un HS6 o HTS10 exacto. No hay cantidades HS6; las banderas de cantidad HTS10 quedan como evidencia sin interpretar.",
                "Geben Sie einen exakten HS6- oder HTS10-Code ein. HS6-Mengen sind nicht verfügbar; HTS10-Mengenkennzeichen bleiben uninterpretiert.",
                "输入准确的 HS6 或 HTS10 产品代码。HS6 数量指标不可用；HTS10 数量标记保留为未解释的来源证据。");
            tour.Add(oppCensusPartner,
                "Choose an origin Schedule C code or country name. The default '-' is the world scope; compare equal origin scopes.",
                "Choisissez un code d'origine Schedule C ou pays. '-' par défaut couvre le monde ; comparez des périmètres identiques.",
                "Elija código Schedule C de origen o país. '-' es el alcance mundial; compare alcances de origen iguales.",
                "Wählen Sie einen Herkunftscode nach Schedule C oder Ländernamen. Standard '-' steht für Welt; gleiche Herkunftsbereiche vergleichen.",
                "选择原产地 Schedule C 代码或国家名称。默认“-”代表全球；请比较相同原产地范围。");
            tour.Add(oppCensusFlow,
                "Choose GEN (general imports) or CON (imports for consumption). Flows and USD valuations remain separate and should not be combined as one measure.",
                "Choisissez GEN (importations générales) ou CON (consommation). Flux et valorisations USD restent distincts, sans les fusionner.",
                "Elija GEN (importaciones generales) o CON (para consumo). Flujos y valoraciones USD siguen separados; no los combine como una medida.",
                "Wählen Sie GEN (allgemeine Importe) oder CON (Verbrauchsimporte). Ströme und USD-Bewertungen bleiben getrennt und dürfen nicht vermischt werden.",
                "选择 GEN（一般进口）或 CON（消费进口）。流向及美元估值分开保存，不应合并为同一指标。");
            tour.Add(oppCensusDownload,
                "Downloads the bounded monthly Census scope using the protected Census key. Source access and each selected month's availability are checked per request.",
                "Télécharge le périmètre mensuel via la clé Census protégée. Accès et disponibilité des mois sont contrôlés à chaque requête.",
                "Descarga el alcance mensual con la clave Census protegida. Cada solicitud comprueba acceso y disponibilidad mensual.",
                "Lädt den begrenzten monatlichen Bereich mit geschütztem Census-Schlüssel. Zugriff und Monatsverfügbarkeit werden je Abruf geprüft.",
                "使用受保护 Census 密钥下载有界月度范围。每次请求会核查来源访问及所选月份可用性。");
            tour.Add(oppCensusSave,
                "Saves the exact current Census scope and revision locally. Overlapping scopes stay separate and write permission is required.",
                "Enregistre localement périmètre exact et révision Census. Les périmètres superposés restent séparés ; écriture requise.",
                "Guarda el alcance exacto y revisión Census localmente. Los alcances superpuestos siguen separados; requiere escritura.",
                "Speichert den exakten aktuellen Census-Bereich samt Revision lokal. Überlappungen bleiben getrennt; Schreibrecht erforderlich.",
                "在本地保存当前准确 Census 范围及修订。重叠范围保持独立，需要写入权限。");
            tour.Add(oppCensusList,
                "Lists metadata for locally saved Census scopes while preserving current results. Select one exact scope before loading it.",
                "Liste les métadonnées Census locales sans remplacer les résultats courants. Choisissez un périmètre exact avant chargement.",
                "Lista metadatos Census locales conservando resultados actuales. Elija un alcance exacto antes de cargarlo.",
                "Listet lokale Census-Bereichsmetadaten und erhält aktuelle Ergebnisse. Vor dem Laden einen exakten Bereich wählen.",
                "列出本地已保存 Census 范围元数据，同时保留当前结果。加载前请先选择准确范围。");
            tour.Add(oppCensusSavedScopes,
                "Choose one saved product, origin, flow, year/month range and revision. Selection alone does not replace the current report.",
                "Choisissez produit, origine, flux, période et révision sauvegardés. La sélection seule ne remplace pas le rapport courant.",
                "Elija producto, origen, flujo, periodo y revisión guardados. Seleccionar no reemplaza por sí solo el informe actual.",
                "Wählen Sie gespeichertes Produkt, Herkunft, Strom, Zeitraum und Revision. Die Auswahl allein ersetzt den aktuellen Bericht nicht.",
                "选择已保存的产品、原产地、流向、年月范围及修订。仅选择不会替换当前报告。");
            tour.Add(oppCensusLoad,
                "Loads the chosen exact saved Census scope offline. It preserves the separate current report and does not refresh official data.",
                "Charge hors ligne le périmètre Census choisi en préservant le rapport courant séparé, sans actualisation officielle.",
                "Carga sin conexión el alcance Census elegido conservando el informe actual separado, sin actualizar datos oficiales.",
                "Lädt den gewählten gespeicherten Census-Bereich offline. Der aktuelle Bericht bleibt getrennt erhalten; keine offizielle Aktualisierung.",
                "离线加载所选准确 Census 范围。独立保留当前报告，不会刷新官方数据。");
            tour.Add(oppCensusCurrent,
                "Returns to the current in-memory Census report without downloading or combining saved scopes.",
                "Revient au rapport Census courant en mémoire sans télécharger ni combiner les périmètres sauvegardés.",
                "Vuelve al informe Census en memoria sin descargar ni combinar alcances guardados.",
                "Kehrt zum aktuellen Census-Bericht im Speicher zurück, ohne Download oder Vermischen gespeicherter Bereiche.",
                "返回内存中的当前 Census 报告，不下载数据或合并已保存范围。");
            tour.Add(oppCensusMode,
                "Shows current or saved exact-scope mode with product, origin, flow, period and completeness. Review coverage before using totals.",
                "Affiche mode courant ou sauvegardé avec produit, origine, flux, période et exhaustivité. Vérifiez la couverture avant totaux.",
                "Muestra modo actual o guardado con producto, origen, flujo, periodo y completitud. Revise cobertura antes de usar totales.",
                "Zeigt aktuellen oder gespeicherten Bereich mit Produkt, Herkunft, Strom, Zeitraum und Vollständigkeit. Vor Summennutzung Abdeckung prüfen.",
                "显示当前或已保存准确范围模式，以及产品、原产地、流向、期间和完整性。使用总额前请检查覆盖。");
            tour.Add(oppCensusResults,
                "Review period, product, origin, flow/measure, value, unit/currency/valuation, raw source flag and revision. Missing is not zero; retain flags without inferring their meaning.",
                "Examinez période, produit, origine, flux, valeur, unité/devise/valorisation, indicateur brut et révision. Manquant n'est pas zéro ; n'inférez pas les indicateurs.",
                "Revise periodo, producto, origen, flujo, valor, unidad/moneda/valoración, bandera y revisión. Faltante no es cero; no infiera el significado de banderas.",
                "Prüfen Sie Zeitraum, Produkt, Herkunft, Strom, Wert, Einheit/Währung/Bewertung, Rohkennzeichen und Revision. Fehlend ist nicht null; Kennzeichen nicht deuten.",
                "核查期间、产品、原产地、流向/指标、数值、单位/币种/估值、原始来源标记及修订。缺失不等于零；保留标记而不推断其含义。");
        }
        /// <summary>
        /// Creates the two carrier-file buttons on the given bar. One imports a single chosen file.
        /// The other opens a menu that links a file to the shipment or forgets the link.
        /// </summary>
        private void InitializeCarrierFileButton(FlowLayoutPanel bar)
        {
            tkFileButton = LcBtn(bar);
            tkFileButton.Name = "trackingLocalFile";
            tkFileButton.Margin = new Padding(2, 1, 2, 0);
            // RequireCarrierFileImport runs before the file dialog opens, so a user without
            // rights, or with an unsaved or too-new shipment, gets a warning instead of choosing a
            // file for nothing. Any exception is shown through Warn so it never escapes the click
            // event.
            tkFileButton.Click += (s, e) =>
            {
                try
                {
                    RequireCarrierFileImport();
                    using (var open = new OpenFileDialog
                    {
                        Title = L.T("tkFileTitle"),
                        Filter = "DCSA 2.2 JSON (*.json)|*.json",
                        RestoreDirectory = true,
                        CheckFileExists = true
                    })
                    {
                        // Cancelling the dialog does nothing. Only an OK result moves on to the
                        // review with link left false.
                        if (open.ShowDialog(this) == DialogResult.OK)
                            ReviewCarrierFile(open.FileName);
                    }
                }
                catch (Exception ex) { Warn(ex.Message); }
            };

            tkLinkButton = LcBtn(bar);
            tkLinkButton.Name = "trackingLinkedFile";
            tkLinkButton.Margin = new Padding(2, 1, 2, 0);
            tkLinkButton.Click += (s, e) =>
            {
                try
                {
                    RequireCarrierFileImport();
                    // The preference path is computed once, when the menu opens, and captured by
                    // both item handlers. ForgetCarrierFile compares it again with the current
                    // value, so a change of shipment or actor while the menu is open is rejected.
                    string preference = CurrentCarrierPreference();
                    // A new menu is built on every click, and its Closed handler below disposes
                    // it.
                    var menu = new ContextMenuStrip();
                    ToolStripItem choose = menu.Items.Add(CarrierFileLink.Choose);
                    choose.Name = "carrierChooseLinkedFile";
                    choose.Click += (sender, args) =>
                    {
                        try
                        {
                            using (var open = new OpenFileDialog
                            {
                                Title = CarrierFileLink.Choose,
                                Filter = "DCSA 2.2 JSON (*.json)|*.json",
                                RestoreDirectory = true,
                                CheckFileExists = true
                            })
                            {
                                // Passing true makes the review save the link as well as importing
                                // any new events.
                                if (open.ShowDialog(this) == DialogResult.OK)
                                    ReviewCarrierFile(open.FileName, true);
                            }
                        }
                        catch (Exception ex) { Warn(ex.Message); }
                    };
                    ToolStripItem forget = menu.Items.Add(CarrierFileLink.Forget);
                    forget.Name = "carrierForgetLinkedFile";
                    // Forget is enabled only if the preference file exists when the menu opens.
                    // The file is not checked again at click time, apart from the preference
                    // comparison in ForgetCarrierFile.
                    forget.Enabled = File.Exists(preference);
                    forget.Click += (sender, args) =>
                    {
                        try { ForgetCarrierFile(preference); }
                        catch (Exception ex) { Warn(ex.Message); }
                    };
                    // The menu disposes itself through the form's BeginInvoke, so disposal waits
                    // for queued messages and does not happen inside its own Closed event.
                    // BeginInvoke needs a live window handle, so without one the menu is disposed
                    // at once.
                    menu.Closed += (sender, args) =>
                    {
                        if (IsHandleCreated && !IsDisposed)
                            BeginInvoke(new Action(() => menu.Dispose()));
                        else
                            menu.Dispose();
                    };
                    // Opens the menu just below the button: the y offset equals the button's
                    // height.
                    menu.Show(tkLinkButton, new Point(0, tkLinkButton.Height));
                }
                catch (Exception ex) { Warn(ex.Message); }
            };
        }

        /// <summary>
        /// Guard used at every stage of a carrier import, because rights and the current shipment
        /// can change while dialogs are open. The plan and employee checks come first. Next, a
        /// store and a current shipment with a non-empty Id are required ("saveFirst"). A shipment
        /// whose Version is above 4 is refused ("lcErrNewer"). Finally, any non-null text from
        /// TrackingWriteProblem becomes the exception message.
        /// </summary>
        private void RequireCarrierFileImport()
        {
            PlanAccess.Require("shipments");
            EmployeeAccess.Require("shipments.read");
            EmployeeAccess.Require("shipments.write");
            if (lcStore == null || lcCur == null || string.IsNullOrEmpty(lcCur.Id))
                throw new InvalidOperationException(L.T("saveFirst"));
            if (lcCur.Version > 4)
                throw new InvalidOperationException(L.T("lcErrNewer"));
            string blocked = lcStore.TrackingWriteProblem();
            if (blocked != null) throw new InvalidOperationException(blocked);
        }
        /// <summary>
        /// The link preference path is built from the store folder, the shipment Id and the current
        /// actor. Two actors, or two shipments, therefore get different preference paths.
        /// </summary>
        private string CurrentCarrierPreference()
        {
            return CarrierFileLink.Preference(lcStore.Folder, lcCur.Id,
                EmployeeAccess.CurrentActor);
        }
        /// <summary>
        /// Forgets a linked file only if the preference captured when the menu opened still matches
        /// the current one. Otherwise it throws "tkFileChanged" rather than deleting a link that
        /// belongs to another shipment or actor.
        /// </summary>
        private void ForgetCarrierFile(string preference)
        {
            RequireCarrierFileImport();
            if (preference != CurrentCarrierPreference())
                throw new InvalidOperationException(L.T("tkFileChanged"));
            // File.Delete does not throw when the file is already gone, so a second Forget
            // succeeds quietly and still sets the unlinked status.
            File.Delete(preference);
            SetTkStatus(CarrierFileLink.Unlinked);
        }
        /// <summary>
        /// Imports or links one DCSA file for the current shipment after the user reviews a
        /// preview. Nothing is applied unless the shipment, its in-memory tracking and its saved
        /// tracking are all byte-identical to what they were before the dialog. The preview is also
        /// recomputed after the dialog and must match the one the user saw.
        /// </summary>
        private void ReviewCarrierFile(string path, bool link = false)
        {
            RequireCarrierFileImport();
            // Runs before the snapshots below, so whatever it changes in the current shipment is
            // part of the reviewed baseline.
            TrackFromScreen();
            // The preference is captured here, and with link true the path is replaced by the
            // value CarrierFileLink.LocalFile returns. That replaced path is the one read,
            // previewed and later saved as the link.
            string preference = link ? CurrentCarrierPreference() : null;
            if (link)
                path = CarrierFileLink.LocalFile(path);
            Shipment target = lcCur;
            // Two baselines are serialized to XML bytes: the shipment's in-memory tracking and the
            // tracking loaded from the store for the same Id. Both are compared byte by byte after
            // the dialog closes.
            byte[] reviewedLocal = LandedStore.TrackingXml(target.Tracking);
            byte[] reviewedSaved = LandedStore.TrackingXml(
                lcStore.LoadTracking(target.Id).Tracking);
            int foreignEvents;
            // The file is read once. The events and the foreignEvents count are reused for the
            // second preview, so that preview sees the same file content even if the file changes
            // on disk during review.
            List<TrackEvent> fileEvents = DcsaFileImport.ReadFile(path, out foreignEvents);
            // The preview is computed against the target and against every tracking set the store
            // loads with true. Its Added, Already and Tracking values drive the dialog and the
            // decisions below.
            CarrierFilePreview preview = DcsaFileImport.Preview(
                target, lcStore.LoadAllTracking(true), fileEvents, foreignEvents);
            using (var review = new CarrierFileReview(target, preview, link))
            {
                // Closes the open review if the shipments plan, read right or write right is lost
                // while it is showing. The close goes through the dialog's BeginInvoke and checks
                // IsDisposed again when it runs, because the dialog may already have closed.
                EventHandler reviewAccess = (sender, args) =>
                {
                    if (PlanAccess.Has("shipments")
                        && EmployeeAccess.Has("shipments.read")
                        && EmployeeAccess.Has("shipments.write"))
                        return;
                    if (review.IsHandleCreated && !review.IsDisposed)
                        review.BeginInvoke(new Action(() =>
                        {
                            if (!review.IsDisposed) review.Close();
                        }));
                };
                // The handlers are attached only while the dialog is open and are always removed
                // in finally, so they never outlive the dialog.
                PlanAccess.Changed += reviewAccess;
                EmployeeAccess.Changed += reviewAccess;
                try
                {
                    // Stops without changes unless the user pressed OK and there is work to do.
                    // For example, Added 0 with link false returns, while Added 0, Already 3 with
                    // link true continues so that only the link is saved.
                    if (review.ShowDialog(this) != DialogResult.OK
                        || (preview.Added == 0 && (!link || preview.Already == 0)))
                        return;
                }
                finally
                {
                    PlanAccess.Changed -= reviewAccess;
                    EmployeeAccess.Changed -= reviewAccess;
                }
            }
            // Rights and store state are checked again, because they may have changed while the
            // modal dialog was open.
            RequireCarrierFileImport();
            // Throws "tkFileChanged" if another shipment became current, or if the in-memory or
            // saved tracking differs from the pre-dialog bytes. Applying the preview then would
            // overwrite changes the user never reviewed.
            if (!ReferenceEquals(target, lcCur)
                || !reviewedLocal.SequenceEqual(
                    LandedStore.TrackingXml(target.Tracking))
                || !reviewedSaved.SequenceEqual(
                    LandedStore.TrackingXml(
                        lcStore.LoadTracking(target.Id).Tracking)))
                throw new InvalidOperationException(L.T("tkFileChanged"));
            // The preview is rebuilt from the unchanged file events. If its Added count or
            // resulting tracking XML differs from what was shown, for instance because other
            // stored tracking changed, the import is refused.
            CarrierFilePreview current = DcsaFileImport.Preview(
                target, lcStore.LoadAllTracking(true), fileEvents, foreignEvents);
            if (current.Added != preview.Added
                || !LandedStore.TrackingXml(current.Tracking).SequenceEqual(
                    LandedStore.TrackingXml(preview.Tracking)))
                throw new InvalidOperationException(L.T("tkFileChanged"));
            // The link is saved before any events are staged. Save receives a callback that
            // repeats the rights check and the preference comparison.
            if (link)
                CarrierFileLink.Save(preference, path, () =>
                {
                    RequireCarrierFileImport();
                    if (preference != CurrentCarrierPreference())
                        throw new InvalidOperationException(L.T("tkFileChanged"));
                });
            // New events are staged only when the recomputed preview adds at least one. A
            // link-only review leaves the tracking as it is.
            if (current.Added > 0) StageCarrierEvents(target, current);
            // The status is built from two optional parts. For example, link with 2 added gives
            // the Linked text, a space, then the "tkFileSave" text; a link with 0 added shows only
            // the Linked text and a trailing space.
            SetTkStatus((link ? CarrierFileLink.Linked + " " : "")
                + (current.Added > 0 ? L.T("tkFileSave") : ""));
        }
        /// <summary>
        /// Applies a preview to the shipment in memory. It replaces the tracking, reports the
        /// change, redraws the tracking view and recomputes landed figures. It does not call the
        /// store itself.
        /// </summary>
        private void StageCarrierEvents(Shipment target, CarrierFilePreview preview)
        {
            target.Tracking = preview.Tracking;
            TrackChanged(target.Tracking);
            ShowTracking();
            UpdateLanded();
        }
        /// <summary>
        /// Re-imports the linked file, if there is one, during a normal refresh, with no dialog and
        /// no user prompt. Silent returns cover missing rights, no store, blocked writes and no
        /// link. Any other failure ends in the Unavailable status.
        /// </summary>
        private void RefreshLinkedCarrierFile()
        {
            if (!PlanAccess.Has("shipments")
                || !EmployeeAccess.Has("shipments.read")
                || !EmployeeAccess.Has("shipments.write")) return;
            try
            {
                // A missing store or a write problem is a silent return here. ReviewCarrierFile,
                // by contrast, reports the same conditions as an error.
                if (lcStore == null || lcStore.TrackingWriteProblem() != null) return;
                string preference = CurrentCarrierPreference();
                // A null result means no file is linked for this shipment and actor, so nothing is
                // read.
                string path = CarrierFileLink.Read(preference);
                if (path == null) return;
                // The full guard runs only after a link is found. The rights checks above have
                // already passed, so a throw here comes from the shipment, version or write state,
                // and it is caught below.
                RequireCarrierFileImport();
                Shipment target = lcCur;
                byte[] reviewedLocal = LandedStore.TrackingXml(target.Tracking);
                int foreignEvents;
                List<TrackEvent> fileEvents = DcsaFileImport.ReadFile(path, out foreignEvents);
                CarrierFilePreview preview = DcsaFileImport.Preview(
                    target, lcStore.LoadAllTracking(true), fileEvents, foreignEvents);
                RequireCarrierFileImport();
                // One baseline is compared with both the in-memory and the saved tracking. The
                // refresh therefore applies only when the screen's tracking equals the saved
                // tracking and the shipment, preference and tracking are unchanged since the file
                // was read. Unsaved tracking edits block it and lead to the Unavailable status.
                if (!ReferenceEquals(target, lcCur) || preference != CurrentCarrierPreference()
                    || !reviewedLocal.SequenceEqual(
                        LandedStore.TrackingXml(target.Tracking))
                    || !reviewedLocal.SequenceEqual(
                        LandedStore.TrackingXml(
                            lcStore.LoadTracking(target.Id).Tracking)))
                    throw new InvalidOperationException(L.T("tkFileChanged"));
                // Events are staged only when something new was found. The status still reports
                // all three counts.
                if (preview.Added > 0) StageCarrierEvents(target, preview);
                // CarrierFileLink.Result is formatted with Added, Already and Rejected as
                // arguments 0, 1 and 2. The "tkFileSave" text is appended only after a non-zero
                // Added.
                SetTkStatus(string.Format(CarrierFileLink.Result,
                    preview.Added, preview.Already, preview.Rejected)
                    + (preview.Added > 0 ? " " + L.T("tkFileSave") : ""));
            }
            catch (Exception)
            {
                // A normal screen refresh must not turn a private local read,
                // consent or posting issue into a crash. Explicit local import
                // and later save paths report the reason.
                SetTkStatus(CarrierFileLink.Unavailable);
            }
        }
        /// <summary>
        /// The catalogue menu items are added to the readability options only once; a non-null
        /// settings item means this has already run. A single refresh handler keeps their text,
        /// visibility and check state in line with language and access.
        /// </summary>
        private void BuildCatalogueCacheSettings()
        {
            if (catalogueCacheSettingsMenu != null) return;
            catalogueCacheSettingsMenu = new ToolStripMenuItem
            {
                Name = "catalogueCacheSettingsMenu"
            };
            // A separator, the cache folder item, the two download items and the verified update
            // item are appended in that order to the end of the readability drop-down.
            readabilityOptions.DropDownItems.Add(new ToolStripSeparator());
            readabilityOptions.DropDownItems.Add(catalogueCacheSettingsMenu);
            var includedDownloads = new ToolStripMenuItem
            {
                Name = "includedCatalogueDownloads"
            };
            var automaticDownloads = new ToolStripMenuItem
            {
                Name = "automaticCatalogueDownloads",
                CheckOnClick = true
            };
            readabilityOptions.DropDownItems.Add(includedDownloads);
            readabilityOptions.DropDownItems.Add(automaticDownloads);
            includedDownloads.Click += (s, e) =>
            {
                // Offers any missing catalogue files from the folder of the running executable,
                // with true passed as the second argument and this form as the owner.
                CatalogueDownload.OfferMissingOnce(Path.GetDirectoryName(
                    Application.ExecutablePath), true, this);
            };
            automaticDownloads.Click += (s, e) =>
            {
                // CheckOnClick has already flipped Checked when Click runs, so the new state is
                // what gets stored.
                CatalogueTransfers.Automatic = automaticDownloads.Checked;
            };
            var verifiedUpdate = new ToolStripMenuItem
            {
                Name = "verifiedReplacementUpdateMenu"
            };
            readabilityOptions.DropDownItems.Add(verifiedUpdate);
            verifiedUpdate.Click += (s, e) =>
            {
                VerifiedReplacementDelivery.ShowUpdate(this);
            };
            catalogueCacheSettingsMenu.Click += (s, e) => ShowCatalogueCacheSettings();
            // Recomputes menu texts, enabled state and visibility. It does nothing once the form
            // is disposing or disposed, and it checks again inside apply, because a marshalled
            // call may run later.
            EventHandler refresh = (s, e) =>
            {
                if (IsDisposed || Disposing) return;
                Action apply = () =>
                {
                    if (IsDisposed || Disposing) return;
                    catalogueCacheSettingsMenu.Text = ReadabilityText.P(
                        "Catalogue cache folder…", "Dossier du cache catalogue…",
                        "Carpeta de caché del catálogo…",
                        "Ordner für Katalogcache…", "目录缓存文件夹…");
                    catalogueCacheSettingsMenu.Enabled =
                        CatalogueCacheSettingsForm.Allowed;
                    includedDownloads.Text = CatalogueTransfers.Menu;
                    automaticDownloads.Text = CatalogueTransfers.AutoLabel;
                    // Both download items are shown only to a user with data.read whose plan
                    // includes parts or hs. Without either plan they are hidden, even with
                    // data.read.
                    includedDownloads.Visible = automaticDownloads.Visible =
                        EmployeeAccess.Has("data.read") && (PlanAccess.Has("parts")
                        || PlanAccess.Has("hs"));
                    // The check mark is read back from CatalogueTransfers.Automatic, so a change
                    // made elsewhere shows the next time the drop-down opens.
                    automaticDownloads.Checked =
                        CatalogueTransfers.Automatic;
                    verifiedUpdate.Text = VerifiedReplacementDelivery.Title;
                    verifiedUpdate.Visible = CatalogueCacheSettingsForm.Allowed;
                    // An open settings form is updated in place when language or access changes.
                    if (catalogueCacheSettingsForm != null
                        && !catalogueCacheSettingsForm.IsDisposed)
                    {
                        catalogueCacheSettingsForm.RefreshLanguage();
                        catalogueCacheSettingsForm.RefreshAccess();
                    }
                };
                // Calls from the UI thread apply at once. Calls from other threads are queued only
                // if a window handle exists. An InvalidOperationException from BeginInvoke, raised
                // when the handle is gone, is ignored.
                if (!InvokeRequired) { apply(); return; }
                if (IsHandleCreated)
                {
                    try { BeginInvoke(apply); }
                    catch (InvalidOperationException) { }
                }
            };
            // Refresh runs on plan or employee access changes, on a language selection change, and
            // each time the drop-down opens.
            PlanAccess.Changed += refresh;
            EmployeeAccess.Changed += refresh;
            langBox.SelectedIndexChanged += refresh;
            readabilityOptions.DropDownOpening += refresh;
            // One initial call sets texts and visibility before the menu is first shown.
            refresh(this, EventArgs.Empty);
            // Both FormClosed and Disposed can fire for the same form. The detached flag makes the
            // cleanup below run only once.
            bool detached = false;
            FormClosedEventHandler closed = null;
            EventHandler disposed = null;
            Action cleanup = () =>
            {
                if (detached) return;
                detached = true;
                PlanAccess.Changed -= refresh;
                EmployeeAccess.Changed -= refresh;
                langBox.SelectedIndexChanged -= refresh;
                readabilityOptions.DropDownOpening -= refresh;
                FormClosed -= closed;
                Disposed -= disposed;
                // Any settings form still open is disposed along with the main form.
                if (catalogueCacheSettingsForm != null)
                    catalogueCacheSettingsForm.Dispose();
            };
            closed = (s, e) => cleanup();
            disposed = (s, e) => cleanup();
            FormClosed += closed;
            Disposed += disposed;
        }

        /// <summary>
        /// Shows the cache settings dialog modally, with at most one open at a time; the field
        /// being non-null is the busy signal. The finally block clears the field even if Guard or
        /// the dialog throws, so later requests can open it again.
        /// </summary>
        private void ShowCatalogueCacheSettings()
        {
            if (!CatalogueCacheSettingsForm.Allowed
                || catalogueCacheSettingsForm != null
                || IsDisposed || Disposing)
                return;
            try
            {
                try
                {
                    // Guard runs before the form is created. An UnauthorizedAccessException from
                    // Guard or from the dialog is swallowed, so the call simply returns. Other
                    // exceptions pass to the caller after the field is reset.
                    CatalogueCacheSources.Guard();
                    using (catalogueCacheSettingsForm =
                        new CatalogueCacheSettingsForm { Font = Font, Icon = Icon })
                    {
                        // The readability surface is added only when a readability object exists.
                        // Otherwise the dialog opens without it.
                        if (readability != null) readability.AddSurface(catalogueCacheSettingsForm);
                        catalogueCacheSettingsForm.ShowDialog(this);
                    }
                }
                catch (UnauthorizedAccessException) { }
            }
            finally { catalogueCacheSettingsForm = null; }
        }
        private void StartCataloguePrebuild()
        {
            // Command-line jobs do not prepare the GUI catalogue. A visible
            // Part finder prepares itself lazily for that user.
            if (Quiet.On || CatalogueCacheManager.OverrideDirectory != null
                || ShotFile != null) return;
            // Nothing starts without data or when PrebuildActive is false, for example after
            // disposal, without finder read rights, or while the trial catalogue is active.
            if (data == null || !PrebuildActive) return;
            // Only the call that changes the flag from 0 to 1 goes on. A concurrent or repeated
            // call sees 1 and returns without starting a second worker.
            if (Interlocked.CompareExchange(ref cataloguePrebuildRunning, 1, 0) != 0)
                return;
            // Create the currently available matching catalogue before entering
            // the Part finder. Missing source files are never downloaded here.
            if (Monitor.TryEnter(preparedCatalogueGate))
            {
                // Done only if the gate is free at that moment. If another thread holds it, this
                // call skips the synchronous step instead of waiting on the UI thread.
                try { CatalogueManager(); }
                finally { Monitor.Exit(preparedCatalogueGate); }
            }
            // Prepare the initial selected workflows first. The remaining
            // catalogues complete one workflow at a time below. The refreshed
            // book index follows a successful writable preparation.
            string first = HyundaiSelected ? "HYUNDAI"
                : DeutzSelected ? "DEUTZ"
                : VolvoSelected ? "VOLVO"
                : CaterpillarSelected ? "CATERPILLAR"
                : PerkinsSelected ? "PERKINS" : null;
            // The first workflow is the first selected one in the order Hyundai, Deutz, Volvo,
            // Caterpillar, Perkins, or null when none is selected. The worker is a background
            // thread at below-normal priority, so it does not keep the process alive at exit.
            var worker = new Thread(() => RunCataloguePrebuild(first))
            {
                IsBackground = true,
                Name = "Catalogue preparation",
                Priority = ThreadPriority.BelowNormal
            };
            // If the thread cannot start, the flag is reset to 0 so a later call can try again.
            try { worker.Start(); }
            catch (Exception)
            {
                Interlocked.Exchange(ref cataloguePrebuildRunning, 0);
                // Currently available catalogues remain usable; only creation
                // and refresh of missing caches require a worker.
            }
        }
        /// <summary>
        /// True only while the form is not disposing or disposed, finder reads are allowed and the
        /// trial catalogue is not active.
        /// </summary>
        private bool PrebuildActive
        {
            get
            {
                return !IsDisposed && !Disposing && FinderReadAllowed
                    && !TrialCatalogue.IsActive;
            }
        }
    }
}
