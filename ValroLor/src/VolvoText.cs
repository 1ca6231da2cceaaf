/*
 * Registers the English, French, Spanish, German and Chinese texts of the Volvo reference
 * catalogue screen and looks them up by their English wording. Each entry goes to L.A under its
 * English text with a "vv." prefix, so callers pass the English sentence itself as the key. T and
 * F call Init first, so lookups need no separate setup step. T falls back to the English text
 * whenever L.T hands the key back unchanged.
 */
namespace ValroLor
{
    internal static class VolvoText
    {
        /// <summary>
        /// Set by the first Init call, so later calls return without passing the entries to L.A
        /// again.
        /// </summary>
        private static bool initialized;

        /// <summary>
        /// Builds the key from the English text, so Add("Search",...) sends "vv.Search" and also
        /// passes "Search" as the first language text. Two entries with identical English wording
        /// would produce the same key.
        /// </summary>
        private static void Add(string en,string fr,string es,string de,string zh)
        { L.A("vv."+en,en,fr,es,de,zh); }

        internal static void Init()
        {
            // Every T call comes through here, so after the first call each lookup costs only this
            // flag check.
            if(initialized) { return; }
            initialized=true;
            // Each English text must match what callers pass to T or F character for character,
            // including punctuation, spacing and dashes, or the built key differs and the lookup
            // misses.
            Add("Volvo reference catalogue","Catalogue de références Volvo","Catálogo de referencias Volvo","Volvo-Referenzkatalog","沃尔沃零件参考目录");
            Add("Search original references or supplier codes. Divisions stay separate; check source, engine and serial details before choosing a replacement.","Recherchez une référence d’origine ou fournisseur. Les divisions restent séparées : vérifiez la source, le moteur et le numéro de série avant tout remplacement.","Busque referencias originales o de proveedor. Las divisiones permanecen separadas: compruebe fuente, motor y número de serie antes de elegir un recambio.","Original- oder Lieferantennummer suchen. Bereiche bleiben getrennt: Quelle, Motor und Seriennummer vor der Auswahl prüfen.","搜索原厂参考号或供应商编号。各业务领域单独保留；选择替代件前请核对来源、发动机及序列号。");
            Add("Reference or supplier code","Référence ou code fournisseur","Referencia o código de proveedor","Referenz- oder Lieferantennummer","参考号或供应商编号");
            Add("Volvo division","Division Volvo","División Volvo","Volvo-Bereich","沃尔沃业务领域");
            Add("All Volvo divisions","Toutes les divisions Volvo","Todas las divisiones Volvo","Alle Volvo-Bereiche","所有沃尔沃业务领域");
            Add("Search","Rechercher","Buscar","Suchen","搜索");
            Add("Include candidates","Inclure les références à vérifier","Incluir candidatos","Kandidaten anzeigen","显示待核实记录");
            Add("Original reference","Référence d’origine","Referencia original","Originalnummer","原厂参考号");
            Add("Division","Division","División","Bereich","业务领域");
            Add("Description","Description","Descripción","Beschreibung","描述");
            Add("State","État","Estado","Status","状态");
            Add("Candidate","À vérifier","Por verificar","Zu prüfen","待核实");
            Add("Open source","Ouvrir la source","Abrir fuente","Quelle öffnen","打开来源");
            Add("Refresh catalogue","Actualiser le catalogue","Actualizar catálogo","Katalog aktualisieren","刷新目录");
            Add("Import catalogue","Importer un catalogue","Importar catálogo","Katalog importieren","导入目录");
            Add("Allow private local-use import","Autoriser un import privé local","Permitir importación privada local","Privaten lokalen Import erlauben","允许私人本地使用导入");
            Add("Access is unavailable. Verify your plan and workspace access.","Accès indisponible. Vérifiez votre abonnement et les droits de l’espace de travail.","Acceso no disponible. Compruebe su plan y permisos.","Zugriff nicht verfügbar. Tarif und Arbeitsbereichsrechte prüfen.","访问不可用。请检查订阅及工作区权限。");
            // Used through F: {0:N0} and {1:N0} take two numbers shown with group separators and
            // no decimals, e.g. 12345 becomes "12,345" under an English culture. Every translation
            // keeps both placeholders, so the same arguments fit any language.
            Add("{0:N0} scoped reference candidates · {1:N0} source comparison records","{0:N0} références par division à vérifier · {1:N0} comparaisons sourcées","{0:N0} referencias por división · {1:N0} comparaciones con fuente","{0:N0} bereichsbezogene Referenzen · {1:N0} Quellenvergleiche","{0:N0} 条分领域参考记录 · {1:N0} 条来源对照记录");
            Add("Catalogue could not be loaded.","Impossible de charger le catalogue.","No se pudo cargar el catálogo.","Katalog konnte nicht geladen werden.","无法加载目录。");
            Add("No matching references. Try an exact original or supplier code, or another division.","Aucune référence trouvée. Essayez le code exact d’origine ou du fournisseur, ou une autre division.","Sin coincidencias. Pruebe la referencia original o de proveedor exacta, u otra división.","Keine Treffer. Exakte Original- oder Lieferantennummer oder anderen Bereich versuchen.","未找到参考号。请尝试准确的原厂号、供应商编号或其他业务领域。");
            // One-placeholder template for F. The 500 is fixed wording in every language and is
            // not filled from an argument.
            Add("{0:N0} references shown (maximum 500). Source comparisons require application verification; whole-Volvo coverage is unmeasured.","{0:N0} références affichées (maximum 500). Vérifiez l’application des comparaisons. La couverture totale Volvo n’est pas mesurée.","{0:N0} referencias mostradas (máximo 500). Compruebe la aplicación de las comparaciones. Cobertura total Volvo sin medir.","{0:N0} Referenzen angezeigt (maximal 500). Anwendung der Vergleiche prüfen; Volvo-Gesamtabdeckung nicht gemessen.","显示 {0:N0} 条参考记录（最多 500 条）。对照关系需核实具体应用；尚未测定沃尔沃全目录覆盖率。");
            Add("Candidate reference — verify current application and serial number.","Référence à vérifier — contrôlez l’application actuelle et le numéro de série.","Referencia candidata: compruebe aplicación y número de serie.","Referenzkandidat: aktuelle Anwendung und Seriennummer prüfen.","待核实参考号：请核对当前应用及序列号。");
            // Upper-case headings are keys of their own, because the key is the exact English
            // text, case included.
            Add("SOURCE EVIDENCE","SOURCES DOCUMENTÉES","FUENTES DOCUMENTADAS","QUELLENNACHWEISE","来源证据");
            Add("DIRECT SUPPLIER COMPARISONS","COMPARAISONS FOURNISSEUR DIRECTES","COMPARACIONES DIRECTAS DE PROVEEDOR","DIREKTE LIEFERANTENVERGLEICHE","供应商直接对照");
            Add("ENGINE / APPLICATION EVIDENCE","MOTEUR / APPLICATION DOCUMENTÉS","MOTOR / APLICACIÓN DOCUMENTADOS","MOTOR- / ANWENDUNGSNACHWEISE","发动机／应用证据");
            Add("No engine-specific fitment evidence imported for this reference.","Aucune application moteur spécifique importée pour cette référence.","No hay aplicación de motor específica importada para esta referencia.","Keine motorspezifischen Anwendungsnachweise für diese Referenz importiert.","此参考号尚无导入的特定发动机适配证据。");
            Add("Select a permitted Volvo catalogue bundle","Sélectionnez un catalogue Volvo dont l’utilisation est autorisée","Seleccione un catálogo Volvo cuyo uso esté permitido","Zulässiges Volvo-Katalogpaket auswählen","选择获准使用的沃尔沃目录包");
        }

        /// <summary>
        /// Trace: T("Search") builds "vv.Search". If L.T returns some other string, that string is
        /// used. If it returns "vv.Search" itself, the caller gets "Search". A value with no entry
        /// therefore comes back as its own English text rather than as a prefixed key.
        /// </summary>
        internal static string T(string value) { Init(); string key="vv."+value; string x=L.T(key); return x==key ? value : x; }
        /// <summary>
        /// Translates the template before formatting, so placeholders are filled in the chosen
        /// language's wording. string.Format with no provider applies the current culture to N0
        /// grouping. Extra arguments are ignored, and a placeholder index beyond the supplied
        /// arguments throws FormatException.
        /// </summary>
        internal static string F(string value,params object[] arguments) { return string.Format(T(value),arguments); }
    }
}
