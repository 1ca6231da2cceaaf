/*
 * Holds the text for the opportunity screens as a table from a short key to five translations, in
 * the same order in each entry: English, French, Spanish, German and Chinese. Get passes the whole
 * array to AdditionalUiLanguages.Select together with L.Cur to pick the text to show, and falls
 * back to the key itself when the key is missing. IsReadyMessage works the other way: it tests a
 * shown string against every translation of one entry, so callers can recognise that message
 * whatever language produced it. The Census attribution sits beside the table as one untranslated
 * constant.
 */
using System;
using System.Collections.Generic;

namespace ValroLor
{
    /// <summary>
    /// Static, so the table is built once per process, on first use of a member that reads it, and
    /// is shared by all callers; no member here changes it afterwards.
    /// </summary>
    internal static class OpportunityText
    {
        /// <summary>
        /// Kept outside the translation table, so Get never returns it and it reads the same in
        /// every language; as a const, its text is copied into each calling assembly at build time.
        /// </summary>
        internal const string CensusAttribution = "This product uses the Census Bureau Data API but is not endorsed or certified by the Census Bureau.";
        /// <summary>
        /// Compares by plain string equality against each of the five ready strings, so a match is
        /// exact and case-sensitive: the French ready text returns true even while another language
        /// is selected, a trimmed or edited copy returns false, and null returns false because no
        /// entry is null. Only the "ready" entry is checked, so the europeReady text gives false.
        /// The indexer throws KeyNotFoundException if the ready entry is ever removed.
        /// </summary>
        internal static bool IsReadyMessage(string text) { return Array.IndexOf(words["ready"], text) >= 0; }
        /// <summary>
        /// An unknown key comes back unchanged, so Get("missing") yields "missing" and the screen
        /// shows the raw key instead of failing; a null key throws ArgumentNullException from
        /// TryGetValue. For a known key such as "export", all five strings, starting with "Export
        /// Excel", go to Select with L.Cur, so a new entry should keep the same five-language order
        /// as the others.
        /// </summary>
        internal static string Get(string key) { string[] values; if (!words.TryGetValue(key, out values)) return key; return AdditionalUiLanguages.Select(values, L.Cur); }
        /// <summary>
        /// Uses the default ordinal, case-sensitive key comparison, so "Ready" does not find
        /// "ready". A repeated key in this initializer throws while the type is initialized, which
        /// shows up as TypeInitializationException on the first call to any member that reads the
        /// table, so each key must appear once.
        /// </summary>
        private static readonly Dictionary<string, string[]> words = new Dictionary<string, string[]>
        {
            {"region",new[]{"Sources / region","Sources / région","Fuentes / región","Quellen / Region","来源 / 地区"}},{"tedRefresh",new[]{"Refresh TED notice","Actualiser l’avis TED","Actualizar aviso TED","TED-Bekanntmachung aktualisieren","刷新 TED 公告"}},
            {"tedSearch",new[]{"Search TED","Rechercher TED","Buscar TED","TED durchsuchen","搜索 TED"}},{"europeReady",new[]{"Europe · TED procurement and separate Eurostat imports. Nothing is saved automatically.","Europe · TED et importations Eurostat séparées. Aucun enregistrement automatique.","Europa · TED e importaciones Eurostat separadas. Sin guardado automático.","Europa · TED und separate Eurostat-Importdaten. Keine automatische Speicherung.","欧洲 · TED 招标和独立 Eurostat 进口数据。不会自动保存。"}},
            {"tedManual",new[]{"TED documents: manual review","Documents TED : examen manuel","Documentos TED: revisión manual","TED-Dokumente manuell prüfen","TED 文件：人工核查"}},{"euroDownload",new[]{"Query Eurostat imports","Rechercher les importations Eurostat","Consultar importaciones Eurostat","Eurostat-Importe abfragen","查询 Eurostat 进口"}},
            {"euroList",new[]{"List saved Eurostat scopes","Lister les relevés Eurostat","Listar ámbitos Eurostat guardados","Gespeicherte Eurostat-Abfragen","列出已保存 Eurostat 范围"}},{"euroLoad",new[]{"Load selected scope","Charger le relevé sélectionné","Cargar ámbito seleccionado","Ausgewählte Abfrage laden","读取选定范围"}},
            {"title",new[]{"Smart Opportunities","Opportunités commerciales","Oportunidades comerciales","Vertriebschancen","商机发现"}},{"active",new[]{"Active tenders","Appels d'offres actuels","Licitaciones actuales","Aktuelle Ausschreibungen","当前招标"}},
            {"buyers",new[]{"Potential buyers · historical evidence","Acheteurs potentiels · historique","Compradores potenciales · historial","Potenzielle Käufer · historische Belege","潜在买家·历史证据"}},{"market",new[]{"Market intelligence","Données de marché","Información de mercado","Marktdaten","市场情报"}},
            {"saved",new[]{"Saved opportunities","Opportunités enregistrées","Oportunidades guardadas","Gespeicherte Chancen","已保存商机"}},{"profile",new[]{"My business profile","Profil de mon entreprise","Perfil de mi empresa","Mein Firmenprofil","我的业务资料"}},
            {"search",new[]{"Search PNCP","Rechercher PNCP","Buscar en PNCP","PNCP durchsuchen","搜索PNCP"}},{"cancel",new[]{"Cancel search","Arrêter la recherche","Cancelar búsqueda","Suche abbrechen","取消搜索"}},{"details",new[]{"Verify notice & items","Vérifier l'avis et les articles","Verificar aviso y artículos","Bekanntmachung und Positionen prüfen","核查公告和项目"}},
            {"open",new[]{"Open official source","Ouvrir la source officielle","Abrir fuente oficial","Offizielle Quelle öffnen","打开官方来源"}},{"parts",new[]{"Match with Parts Finder","Comparer au catalogue","Comparar con catálogo","Mit Teilekatalog abgleichen","匹配零件目录"}},
            {"save",new[]{"Save selected evidence","Enregistrer les preuves","Guardar evidencia","Ausgewählten Beleg speichern","保存选中证据"}},{"export",new[]{"Export Excel","Exporter Excel","Exportar Excel","Excel exportieren","导出Excel"}},
            {"sources",new[]{"Sources & coverage","Sources et couverture","Fuentes y cobertura","Quellen und Abdeckung","来源和覆盖范围"}},{"reload",new[]{"Load saved evidence","Charger les preuves enregistrées","Cargar evidencia guardada","Gespeicherte Belege laden","读取已保存证据"}},
            {"ready",new[]{"Brazil · official public data. Set your business profile, then search. Nothing is saved automatically.","Brésil · données publiques officielles. Définissez votre profil puis recherchez. Aucun enregistrement automatique.","Brasil · datos públicos oficiales. Configure su perfil y busque. Sin guardado automático.","Brasilien · offizielle öffentliche Daten. Firmenprofil festlegen und suchen. Keine automatische Speicherung.","巴西·官方公开数据。请设置业务资料后搜索。结果不会自动保存。"}},
            {"profileHint",new[]{"No saved profile. Choose the brands and product categories you sell.","Aucun profil enregistré. Choisissez vos marques et catégories.","Sin perfil guardado. Elija sus marcas y categorías.","Kein gespeichertes Profil. Marken und Produktgruppen wählen.","尚未保存业务资料。请选择经营的品牌和产品类别。"}},{"from",new[]{"Published from (history)","Publication depuis (historique)","Publicado desde (historial)","Veröffentlicht ab (Historie)","发布日期起（历史）"}},
            {"to",new[]{"Window end","Fin de période","Fin del período","Zeitraum bis","查询截止日期"}},{"state",new[]{"Brazilian state (optional UF)","État brésilien (UF facultatif)","Estado (UF opcional)","Brasilianischer Staat (UF optional)","巴西州（UF，可选）"}},
            {"pages",new[]{"Maximum pages","Pages maximum","Máx. páginas","Maximale Seitenzahl","最多页数"}},{"profileOnly",new[]{"Only profile matches","Correspondances du profil","Solo coincidencias del perfil","Nur Profiltreffer","仅显示业务匹配"}},
            {"resultBuyer",new[]{"Buyer","Acheteur","Comprador","Käufer","买方"}},{"resultNotice",new[]{"Requirement / notice","Besoin / avis","Requisito / anuncio","Bedarf / Bekanntmachung","需求 / 公告"}},
            {"resultDeadline",new[]{"Deadline (source time)","Échéance (heure de la source)","Plazo (hora de la fuente)","Frist (Ortszeit der Quelle)","截止时间（来源时区）"}},{"resultActivity",new[]{"Activity","Activité","Actividad","Aktivität","活动"}},
            {"resultProfileMatch",new[]{"Profile match","Correspondance avec le profil","Coincidencia con el perfil","Passung zum Profil","资料匹配"}},{"resultRequirements",new[]{"Bid requirements","Conditions de soumission","Requisitos de licitación","Angebotsanforderungen","投标要求"}},
            {"resultSource",new[]{"Source / checked","Source / vérification","Fuente / comprobación","Quelle / Prüfung","来源 / 核查"}},{"eligibilityFilter",new[]{"Bid requirements filter","Filtre des exigences","Filtro de requisitos","Anforderungen filtern","投标要求筛选"}},
            {"eligibilityAll",new[]{"All","Toutes","Todos","Alle","全部"}},{"eligibilityHideFailed",new[]{"Hide known failures","Masquer les échecs connus","Ocultar incumplimientos conocidos","Bekannte Ausschlüsse ausblenden","隐藏已知不满足项"}},
            {"eligibilityReview",new[]{"Needs review","À vérifier","Requiere revisión","Prüfung erforderlich","需要核查"}},{"eligibilityNoRestriction",new[]{"No known restriction found","Aucune restriction connue trouvée","Sin restricción conocida encontrada","Keine bekannte Einschränkung gefunden","未发现已知限制"}},
            {"review",new[]{"Include deadline/status needing review","Inclure les dates/états à vérifier","Incluir fechas/estados por revisar","Ungeklärte Fristen/Status einschließen","包括日期或状态待核查的记录"}},{"notes",new[]{"Your notes (saved with selected evidence)","Vos notes (avec la preuve sélectionnée)","Sus notas (con la evidencia seleccionada)","Eigene Notizen zum ausgewählten Beleg","备注（随证据保存）"}},
            {"download",new[]{"Download & filter Comex Stat","Télécharger et filtrer Comex Stat","Descargar y filtrar Comex Stat","Comex Stat laden und filtern","下载并筛选Comex Stat"}},{"csv",new[]{"Read official CSV file…","Lire un fichier CSV officiel…","Leer archivo CSV oficial…","Offizielle CSV-Datei lesen…","读取官方CSV文件…"}},
            {"saveMarket",new[]{"Save this market snapshot","Enregistrer ce relevé de marché","Guardar datos de mercado","Marktdaten-Snapshot speichern","保存本次市场数据"}},{"loadSavedMarket",new[]{"Load saved market","Charger le marché enregistré","Cargar mercado guardado","Gespeicherte Marktdaten laden","读取已保存市场数据"}},
            {"currentMarket",new[]{"Current market result","Résultat de marché actuel","Resultado de mercado actual","Aktuelles Marktergebnis","当前市场查询结果"}},{"currentMarketMode",new[]{"Showing current market result","Résultat de marché actuel affiché","Mostrando resultado de mercado actual","Aktuelles Marktergebnis wird angezeigt","显示当前市场查询结果"}},
            {"savedMarketMode",new[]{"Showing saved market snapshots · offline","Relevés de marché enregistrés · hors ligne","Mostrando datos de mercado guardados · sin conexión","Gespeicherte Marktdaten · offline","显示已保存市场快照·离线"}},{"currentMarketEmpty",new[]{"No current market result. Download or read a CSV to start a query.","Aucun résultat actuel. Téléchargez ou lisez un CSV.","Sin resultado actual. Descargue o lea un CSV.","Kein aktuelles Ergebnis. CSV laden oder lesen.","尚无当前市场结果。请下载或读取CSV开始查询。"}},
            {"document",new[]{"Read selected official document","Lire le document officiel sélectionné","Leer documento oficial seleccionado","Ausgewähltes Dokument lesen","读取选中的官方文件"}}
        };
    }
}
