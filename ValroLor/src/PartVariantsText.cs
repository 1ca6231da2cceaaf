/*
 * Supplies the wording for a related-variants view. A guarded Init passes a fixed set of distinct
 * "pv." keys to L.A. Each key is followed by English, French, Spanish, German and Chinese text.
 * UnifiedPartsText.Init is called before any pv key is passed. The static ready flag is the only
 * shared state, and it turns every call after the first into a no-op, so callers can invoke Init
 * wherever this text is needed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ValroLor
{
    /// <summary>
    /// Static holder with no instances. All of its work happens inside Init.
    /// </summary>
    internal static class PartVariantsText
    {
        /// <summary>
        /// Starts false and is set only by Init. It is never cleared, so the entries below are
        /// passed at most once per process.
        /// </summary>
        private static bool ready;

        /// <summary>
        /// Takes no input and returns nothing. The order is: check the flag, set it, call
        /// UnifiedPartsText.Init, then make one L.A call per key in the order written.
        /// </summary>
        internal static void Init()
        {
            // A second call returns here before UnifiedPartsText.Init or any L.A call runs.
            if (ready) return;
            // The flag is set before any other work. If UnifiedPartsText.Init ever calls back into
            // this method, that inner call stops at the check above instead of recursing.
            ready = true;
            // Runs before the pv entries below, so the entries it passes are already in place when
            // the first pv key is passed.
            UnifiedPartsText.Init();

            // Every call here has the same shape: key, then English, French, Spanish, German,
            // Chinese. A new key needs all five texts in that order.
            L.A("pv.title", "Related variants", "Variantes associées", "Variantes relacionadas",
                "Verwandte Varianten", "相关变型");
            // The English cautions that only source configurations and engine links are shown, and
            // that serial/CPL fit must be checked separately. The other four languages give the
            // same caution in shorter words.
            L.A("pv.notice", "Source configurations and engine associations only. Check serial/CPL compatibility separately.",
                "Configurations et associations moteur des sources. Vérifiez séparément la série et le CPL.",
                "Configuraciones y motores de las fuentes. Compruebe serie y CPL por separado.",
                "Quellenkonfigurationen und Motorzuordnungen. Seriennummer/CPL separat prüfen.",
                "仅展示来源配置及发动机关联。请另行核对序列号和 CPL 的适配性。");
            // Empty-result wording. It says only that no variant is known in the indexed sources,
            // not that none exists.
            L.A("pv.empty", "No known variants in the indexed sources. Other variants may exist.",
                "Aucune variante connue dans les sources indexées. D'autres variantes peuvent exister.",
                "No hay variantes conocidas en las fuentes indexadas. Pueden existir otras.",
                "Keine Varianten in den indexierten Quellen bekannt. Weitere können existieren.",
                "索引来源中没有已知变型，仍可能存在其他变型。");
            // Tells the user that some source records were left out or could not be read, and asks
            // them to review the source data.
            L.A("pv.sourceIssues", "Some source records were omitted or unavailable. Review the source data.",
                "Certaines sources sont omises ou indisponibles. Vérifiez les données source.",
                "Algunas fuentes se omitieron o no están disponibles. Revise los datos.",
                "Einige Quellen fehlen oder wurden ausgelassen. Quelldaten prüfen.",
                "部分来源记录已省略或不可用，请核对来源数据。");
            // Prompt shown before a reference is chosen.
            L.A("pv.select", "Select a reference to inspect its configuration and evidence.",
                "Sélectionnez une référence pour sa configuration et ses preuves.",
                "Seleccione una referencia para ver configuración y evidencia.",
                "Referenz für Konfiguration und Belege auswählen.",
                "选择零件号以查看配置和来源依据。");
            // Headings for the main sections: configuration, relationship/scope, evidence and
            // research gaps.
            L.A("pv.configuration", "Known configuration", "Configuration connue", "Configuración conocida", "Bekannte Konfiguration", "已知配置");
            L.A("pv.relationship", "Relationship / scope", "Relation / portée", "Relación / alcance", "Beziehung / Zuordnung", "关系 / 范围");
            L.A("pv.evidence", "Configuration & evidence", "Configuration et preuves", "Configuración y evidencia", "Konfiguration und Belege", "配置及依据");
            L.A("pv.research", "Research gaps", "Points à vérifier", "Pendientes de verificar", "Offene Recherche", "待查证事项");
            // States plainly that no online search happens here. The wording has to change if that
            // behaviour ever does.
            L.A("pv.noResearch", "No research items recorded. No online search is performed here.",
                "Aucun point de recherche enregistré. Aucune recherche en ligne ici.",
                "No hay investigaciones registradas. Aquí no se busca en línea.",
                "Keine Recherchepunkte erfasst. Hier erfolgt keine Online-Suche.",
                "未记录待查事项，此处不执行在线搜索。");
            // Label for the action that opens the selected part.
            L.A("pv.open", "Inspect part", "Examiner la pièce", "Examinar pieza", "Teil prüfen", "查看零件");
            // Explains that an exact brand/reference can be missing from the base catalogue while
            // its variant evidence is still listed.
            L.A("pv.missingBase", "This exact brand/reference is absent from the base catalogue. Its variant evidence remains available here.",
                "Cette marque/référence exacte est absente du catalogue de base. Ses preuves restent visibles ici.",
                "Esta marca/referencia exacta no está en el catálogo base. Su evidencia sigue disponible aquí.",
                "Diese genaue Marke/Referenz fehlt im Basiskatalog. Variantenbelege bleiben hier verfügbar.",
                "基础目录中没有此确切品牌及编号，仍可在此查看变型依据。");
            // Shown in place of a value that was not recorded.
            L.A("pv.unknown", "Not recorded", "Non renseigné", "Sin registrar", "Nicht erfasst", "未记录");
            // Heading for the comparison. The two keys after it label its sides: the searched
            // reference and the related one.
            L.A("pv.differences", "Differences from searched reference", "Différences avec la référence cherchée", "Diferencias con la referencia buscada", "Unterschiede zur gesuchten Referenz", "与所查零件的差异");
            L.A("pv.selectedValue", "Searched", "Recherché", "Buscado", "Gesucht", "所查件");
            L.A("pv.relatedValue", "This reference", "Cette référence", "Esta referencia", "Diese Referenz", "此零件");
            // A pair of labels: exact-reference stock, and the text shown when stock access is
            // unavailable.
            L.A("pv.stock", "Exact-reference stock", "Stock de la référence exacte", "Existencias de referencia exacta", "Bestand der genauen Referenz", "确切零件库存");
            L.A("pv.stockDenied", "Stock access unavailable", "Accès au stock indisponible", "Acceso a existencias no disponible", "Bestandszugriff nicht verfügbar", "库存访问不可用");
            // Labels for one research item: the gap or question, and its recorded outcome.
            L.A("pv.question", "Gap / question", "Point / question", "Pendiente / pregunta", "Lücke / Frage", "缺口 / 问题");
            L.A("pv.outcome", "Recorded outcome", "Résultat enregistré", "Resultado registrado", "Erfasstes Ergebnis", "已记录结果");
            // Provenance labels: verification date, source rights and source file.
            L.A("pv.verified", "Verified on", "Vérifié le", "Verificado el", "Geprüft am", "核实日期");
            L.A("pv.rights", "Source rights", "Droits de source", "Derechos de fuente", "Quellenrechte", "来源权利");
            L.A("pv.file", "Source file", "Fichier source", "Archivo de origen", "Quelldatei", "来源文件");
            // Four evidence states, from a documented statement, through an unverified candidate,
            // to conflicting values or conflicting component descriptions.
            L.A("pv.documented", "Documented source statement", "Déclaration documentée", "Afirmación documentada", "Belegte Quellenaussage", "有来源依据的声明");
            L.A("pv.candidate", "Candidate — unverified", "Candidat — non vérifié", "Candidato — sin verificar", "Kandidat — ungeprüft", "待核实项 — 尚未验证");
            L.A("pv.conflicting", "Conflicting source values", "Valeurs de source contradictoires", "Valores de fuentes en conflicto", "Widersprüchliche Quellenwerte", "来源值存在冲突");
            L.A("pv.mixed", "Conflicting component descriptions", "Descriptions de composants contradictoires", "Descripciones de componentes contradictorias", "Widersprüchliche Bauteilbeschreibungen", "组件描述存在冲突");
            // Label for a component. The next two keys say whether a recorded value matches the
            // searched reference or differs from it.
            L.A("pv.component", "Component", "Composant", "Componente", "Bauteil", "组件");
            L.A("pv.same", "Same recorded value", "Même valeur enregistrée", "Mismo valor registrado", "Gleicher erfasster Wert", "记录值相同");
            L.A("pv.different", "Different recorded value", "Valeur enregistrée différente", "Valor registrado diferente", "Abweichender erfasster Wert", "记录值不同");
            // Three rights labels whose keys use hyphens. The scope and relationship keys that
            // follow use underscores, so anything that refers to them must keep each spelling
            // exactly as written.
            L.A("pv.reference-only", "Reference only", "Consultation uniquement", "Solo referencia", "Nur als Referenz", "仅供参考");
            L.A("pv.local-use", "Local use", "Usage local", "Uso local", "Lokale Nutzung", "本地使用");
            L.A("pv.distributable", "Distributable", "Redistribuable", "Redistribuible", "Weitergabe erlaubt", "可分发");
            // Three engine-scope labels: matches the recorded association, unknown, or outside it.
            L.A("pv.scope_match", "Matches recorded engine association", "Correspond à l'association moteur", "Coincide con motor registrado", "Entspricht erfasster Motorzuordnung", "符合记录的发动机关联");
            L.A("pv.scope_unknown", "Engine association unknown", "Association moteur inconnue", "Asociación de motor desconocida", "Motorzuordnung unbekannt", "发动机关联未知");
            L.A("pv.outside_scope", "Outside recorded engine association", "Hors association moteur enregistrée", "Fuera del motor registrado", "Außerhalb erfasster Motorzuordnung", "超出记录的发动机关联");
            // Relationship labels, ranging from the searched reference itself, through recorded
            // equivalence, replacement, remanufacture and assembly links, down to "possible
            // variant — requires verification".
            L.A("pv.searched_part", "Searched reference", "Référence cherchée", "Referencia buscada", "Gesuchte Referenz", "所查零件");
            L.A("pv.supplier_equivalent", "Supplier equivalence assertion", "Équivalence déclarée du fournisseur", "Equivalencia declarada del proveedor", "Lieferanten-Austauschbehauptung", "供应商等同声明");
            L.A("pv.replaced_by", "Recorded replacement", "Remplacement enregistré", "Sustitución registrada", "Erfasster Ersatz", "已记录的替换件");
            L.A("pv.recon_of", "Recorded remanufactured reference", "Référence remanufacturée enregistrée", "Referencia remanufacturada registrada", "Erfasste überholte Referenz", "已记录的再制造件");
            L.A("pv.contains", "Recorded assembly/component link", "Lien ensemble/composant enregistré", "Vínculo conjunto/componente registrado", "Erfasste Baugruppenbeziehung", "已记录的总成/组件关系");
            L.A("pv.different_configuration", "Different recorded configuration", "Configuration enregistrée différente", "Configuración registrada diferente", "Abweichende erfasste Konfiguration", "不同的已记录配置");
            L.A("pv.same_family", "Same engine family — review configuration", "Même famille moteur — vérifier configuration", "Misma familia de motor — revisar configuración", "Gleiche Motorfamilie — Konfiguration prüfen", "同一发动机系列 — 请核对配置");
            L.A("pv.possible_variant", "Possible variant — requires verification", "Variante possible — à vérifier", "Posible variante — requiere verificación", "Mögliche Variante — Prüfung erforderlich", "可能的变型 — 需要核实");
            // Labels for configuration attributes: shaft, mounting holes, housing, ports,
            // diameter, length, pressure, capacity, gear teeth, start year and impeller material.
            L.A("pv.shaft_configuration", "Shaft", "Arbre", "Eje", "Welle", "轴");
            L.A("pv.mounting_holes", "Mounting holes", "Trous de fixation", "Orificios de montaje", "Befestigungsbohrungen", "安装孔");
            L.A("pv.housing", "Housing", "Carter", "Carcasa", "Gehäuse", "壳体");
            L.A("pv.ports", "Ports", "Orifices", "Puertos", "Anschlüsse", "接口");
            L.A("pv.diameter", "Diameter", "Diamètre", "Diámetro", "Durchmesser", "直径");
            L.A("pv.length", "Length", "Longueur", "Longitud", "Länge", "长度");
            L.A("pv.pressure", "Pressure", "Pression", "Presión", "Druck", "压力");
            L.A("pv.capacity", "Capacity", "Capacité", "Capacidad", "Kapazität", "容量");
            L.A("pv.gear_teeth", "Gear teeth", "Dents d'engrenage", "Dientes del engranaje", "Zahnzahl", "齿数");
            L.A("pv.year_from", "From year", "À partir de l'année", "Desde el año", "Ab Baujahr", "起始年份");
            L.A("pv.impeller_material", "Impeller material", "Matériau de la turbine", "Material del impulsor", "Laufradmaterial", "叶轮材料");
            // The Chinese texts here read as short shaft and long shaft, so these two keys suit
            // shaft values only.
            L.A("pv.short", "Short", "Court", "Corto", "Kurz", "短轴");
            L.A("pv.long", "Long", "Long", "Largo", "Lang", "长轴");
            // Component-kind labels. They cover the complete pump, a kit, and the shaft, seal and
            // housing.
            L.A("pv.water-pump", "Complete water pump", "Pompe à eau complète", "Bomba de agua completa", "Komplette Wasserpumpe", "完整水泵");
            L.A("pv.water-pump-kit", "Water pump kit", "Kit de pompe à eau", "Kit de bomba de agua", "Wasserpumpensatz", "水泵套件");
            L.A("pv.water-pump-shaft", "Water pump shaft", "Arbre de pompe à eau", "Eje de bomba de agua", "Wasserpumpenwelle", "水泵轴");
            L.A("pv.water-pump-seal", "Water pump seal", "Joint de pompe à eau", "Sello de bomba de agua", "Wasserpumpendichtung", "水泵密封件");
            L.A("pv.water-pump-housing", "Water pump housing", "Carter de pompe à eau", "Carcasa de bomba de agua", "Wasserpumpengehäuse", "水泵壳体");
            // Research status labels: open, complete and blocked. They sit under "pv.research."
            // and are separate keys from the "pv.research" section heading.
            L.A("pv.research.open", "Open", "À vérifier", "Pendiente", "Offen", "待查证");
            L.A("pv.research.complete", "Complete", "Terminé", "Completado", "Abgeschlossen", "已完成");
            L.A("pv.research.blocked", "Blocked", "Bloqué", "Bloqueado", "Blockiert", "受阻");
        }
    }
}
