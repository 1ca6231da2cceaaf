/*
 * Passes the interface text for the unified parts explorer to L.A, one call per key. Each call
 * gives the key, then the same text in English, French, Spanish, German and Chinese, in that fixed
 * order. Init makes its calls at most once, guarded by the ready flag. Keys are grouped by prefix
 * into field labels, path end reasons, status values, reason codes and relation kinds, and several
 * of these suffixes mirror the string values documented on the result classes in
 * CatalogCompatibility.cs.
 */
using System;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor
{
    // Interface strings for the unified parts explorer.
    internal static class UnifiedPartsText
    {
        /// <summary>
        /// Static and never reset, so only the first Init call while the class is loaded makes any
        /// of the calls below.
        /// </summary>
        private static bool ready;

        internal static void Init()
        {
            if (ready) return;
            // Set before any call is made, so a repeated Init returns at once without passing the
            // keys again.
            ready = true;
            // Every call uses the same positional order: English, French, Spanish, German, then
            // Chinese. A new key needs all five phrasings in that order, because nothing here
            // checks which language each argument is in.
            L.A("up.title", "Unified parts explorer", "Explorateur de pièces unifié", "Explorador unificado de piezas", "Gemeinsame Teilesuche", "统一零件检索");
            L.A("up.intro", "Search both catalogues with each brand's numbering rules. Compatibility describes a source record, not guaranteed fit. Assess each replacement separately.", "Recherchez dans les deux catalogues selon les règles de chaque marque. La compatibilité décrit une source, sans garantir le montage. Vérifiez chaque remplacement séparément.", "Busque en ambos catálogos con las reglas de cada marca. La compatibilidad describe una fuente; no garantiza el montaje. Evalúe cada sustitución por separado.", "Beide Kataloge mit den Nummernregeln jeder Marke durchsuchen. Die Prüfung gilt für einen Quellenbeleg, ohne Einbaugarantie. Jeden Ersatz einzeln prüfen.", "按各品牌编号规则搜索两个目录。适配结果仅说明来源记录，不保证实际适配。请单独核对每个替换件。");
            L.A("up.all", "All brands", "Toutes les marques", "Todas las marcas", "Alle Marken", "全部品牌");
            L.A("up.query", "Part number or description", "Référence ou description", "Referencia o descripción", "Teilenummer oder Beschreibung", "零件号或描述");
            // Candidate here refers to the same unverified evidence that the candidate status,
            // reason and relation keys further down describe.
            L.A("up.candidates", "Include candidates", "Inclure les candidats", "Incluir candidatos", "Kandidaten einbeziehen", "包括待核实项");
            L.A("up.search", "Search", "Rechercher", "Buscar", "Suchen", "搜索");
            L.A("up.reload", "Reload", "Actualiser", "Actualizar", "Neu laden", "重新加载");
            // up.assess and up.context concern checking one selected part against engine details
            // that are entered separately.
            L.A("up.assess", "Check selected part", "Vérifier la pièce", "Comprobar pieza", "Auswahl prüfen", "核对所选零件");
            // The up.field keys name the engine context inputs. Their suffixes are camelCase, as
            // in stockOrder, unlike the snake_case suffixes of the status, reason and end keys.
            L.A("up.context", "Engine context for the selected part", "Contexte moteur de la pièce sélectionnée", "Contexto del motor para la pieza elegida", "Motordaten zum ausgewählten Teil", "所选零件的发动机信息");
            L.A("up.field.brand", "Engine brand", "Marque moteur", "Marca del motor", "Motormarke", "发动机品牌");
            L.A("up.field.family", "Engine family", "Famille moteur", "Familia de motor", "Motorbaureihe", "发动机系列");
            L.A("up.field.model", "Engine model", "Modèle moteur", "Modelo de motor", "Motormodell", "发动机型号");
            L.A("up.field.serial", "Serial number / ESN", "N° de série / ESN", "Número de serie / ESN", "Seriennummer / ESN", "序列号 / ESN");
            // CPL is the same text in all five languages.
            L.A("up.field.cpl", "CPL", "CPL", "CPL", "CPL", "CPL");
            L.A("up.field.configuration", "Configuration", "Configuration", "Configuración", "Konfiguration", "配置");
            L.A("up.field.emissions", "Emissions specification", "Norme d'émissions", "Norma de emisiones", "Abgasspezifikation", "排放规格");
            L.A("up.field.plant", "Plant", "Usine", "Planta", "Werk", "工厂");
            L.A("up.field.stockOrder", "Shop order / build specification", "Ordre de fabrication / spécification", "Orden de fabricación / especificación", "Fertigungsauftrag / Bauspezifikation", "生产订单 / 制造规格");
            // Text for an engine field left empty, kept apart from up.unknownBound, which marks an
            // unknown serial boundary.
            L.A("up.unspecified", "Not specified", "Non précisé", "Sin especificar", "Nicht angegeben", "未填写");
            // Describes numbers in the form that BrandCatalogRules.UnvalidatedNumberKey keeps: the
            // source value as given, with no brand normalization applied.
            L.A("up.unvalidated", "Preserved source number — format unvalidated. No original-number normalization or fitment is inferred.", "Numéro de source conservé — format non validé. Aucune normalisation de référence ni compatibilité n'est déduite.", "Número de origen conservado — formato sin validar. No se deduce normalización original ni compatibilidad.", "Quellennummer erhalten — Format ungeprüft. Keine OEM-Normalisierung oder Passung wird abgeleitet.", "保留的来源编号 — 格式尚未验证。不推断为标准原厂编号或适配依据。");
            L.A("up.brand", "Brand", "Marque", "Marca", "Marke", "品牌");
            // Column labels for a part: brand, number, description, evidence status, sources,
            // compatibility and replacements.
            L.A("up.number", "Part number", "Référence", "Referencia", "Teilenummer", "零件号");
            L.A("up.name", "Description", "Description", "Descripción", "Beschreibung", "描述");
            L.A("up.state", "Evidence status", "État de la preuve", "Estado de la evidencia", "Belegstatus", "依据状态");
            L.A("up.sources", "Sources", "Sources", "Fuentes", "Quellen", "来源");
            L.A("up.fitment", "Compatibility", "Compatibilité", "Compatibilidad", "Kompatibilität", "适配核对");
            L.A("up.replacements", "Replacements", "Remplacements", "Sustituciones", "Ersatzketten", "替换链");
            // chooseReplacement and goReplacement pair a choice among recorded replacements with
            // inspecting the chosen target, which up.chainNotice says needs its own compatibility
            // check.
            L.A("up.chooseReplacement", "Choose a recorded replacement", "Choisir un remplacement enregistré", "Elegir sustitución registrada", "Erfassten Ersatz auswählen", "选择已记录的替换件");
            L.A("up.goReplacement", "Inspect target", "Examiner la cible", "Examinar destino", "Ziel prüfen", "查看目标件");
            L.A("up.openSource", "Open source", "Ouvrir la source", "Abrir fuente", "Quelle öffnen", "打开来源");
            // When opening the source link fails, the text tells the user to copy the address from
            // the evidence by hand.
            L.A("up.openFailed", "The source link could not be opened. Copy its address from the evidence.", "Le lien de source n'a pas pu être ouvert. Copiez son adresse depuis les preuves.", "No se pudo abrir el enlace de origen. Copie la dirección desde la evidencia.", "Der Quellenlink konnte nicht geöffnet werden. Adresse aus dem Beleg kopieren.", "无法打开来源链接，请从来源依据中复制地址。");
            // A composite format with two arguments: a result count, then an indexed-record count.
            // N0 adds group separators and no decimals, so 1234 shows as "1,234" under an English
            // culture. The 500 maximum is fixed in the text of every language, so changing the
            // result cap also means editing all five phrasings.
            L.A("up.summary", "{0:N0} results (maximum 500) · {1:N0} indexed records · Read-only", "{0:N0} résultats (maximum 500) · {1:N0} références indexées · Lecture seule", "{0:N0} resultados (máximo 500) · {1:N0} referencias indexadas · Solo lectura", "{0:N0} Ergebnisse (höchstens 500) · {1:N0} indexierte Teile · Schreibgeschützt", "{0:N0} 个结果（最多 500 个）· {1:N0} 条索引记录 · 只读");
            L.A("up.empty", "No matching imported records. Adjust the brand, number or candidate filter.", "Aucune référence importée ne correspond. Modifiez la marque, le numéro ou le filtre des candidats.", "No hay registros importados coincidentes. Ajuste la marca, referencia o filtro de candidatos.", "Keine passenden importierten Belege. Marke, Nummer oder Kandidatenfilter ändern.", "没有匹配的已导入记录。请调整品牌、编号或待核实项筛选条件。");
            // Prompts for the empty states before a search and before a part is selected.
            L.A("up.typeFirst", "Type a part number or words, then press Search.", "Tapez une référence ou des mots, puis cliquez sur Rechercher.", "Escriba una referencia o palabras y pulse Buscar.", "Teilenummer oder Begriffe eingeben, dann auf Suchen klicken.", "请输入零件号或关键词，然后点击搜索。");
            L.A("up.select", "Select a part to inspect its evidence.", "Sélectionnez une pièce pour examiner ses preuves.", "Seleccione una pieza para consultar sus fuentes.", "Ein Teil auswählen, um seine Belege zu prüfen.", "请选择零件以查看来源依据。");
            // up.denied, up.unavailable and up.reloadNeeded cover access and read failures. The
            // unavailable text states that existing data is unchanged, and reloadNeeded asks for a
            // reload once access returns.
            L.A("up.denied", "Parts access is unavailable. Verify your subscription or sign in with an authorized employee profile.", "L'accès aux pièces est indisponible. Vérifiez l'abonnement ou connectez un profil employé autorisé.", "Acceso a piezas no disponible. Verifique la suscripción o acceda con un perfil autorizado.", "Teilezugriff nicht verfügbar. Abonnement prüfen oder mit berechtigtem Mitarbeiterprofil anmelden.", "零件访问不可用。请核对订阅或使用有权限的员工账户登录。");
            L.A("up.unavailable", "The catalogue could not be read. Existing data has not been changed. Reload after checking the source catalogue.", "Le catalogue n'a pas pu être lu. Les données existantes restent intactes. Vérifiez le catalogue source puis actualisez.", "No se pudo leer el catálogo. Los datos existentes siguen intactos. Revise el catálogo de origen y actualice.", "Der Katalog konnte nicht gelesen werden. Bestehende Daten bleiben erhalten. Quellkatalog prüfen und neu laden.", "无法读取目录，原有数据未更改。请检查来源目录后重新加载。");
            L.A("up.reloadNeeded", "Access restored. Reload the catalogue to display records again.", "Accès rétabli. Actualisez le catalogue pour réafficher les références.", "Acceso restablecido. Actualice el catálogo para volver a mostrar los registros.", "Zugriff wiederhergestellt. Katalog neu laden, um Teile erneut anzuzeigen.", "访问已恢复。请重新加载目录以显示记录。");
            L.A("up.source", "Source", "Source", "Fuente", "Quelle", "来源");
            // Labels for the parts of a source citation: identifier, publisher, page or section,
            // edition and note.
            L.A("up.sourceId", "Source identifier", "Identifiant de source", "Identificador de fuente", "Quellenkennung", "来源标识");
            L.A("up.publisher", "Publisher", "Éditeur", "Editor", "Herausgeber", "发布者");
            L.A("up.page", "Page / section", "Page / section", "Página / sección", "Seite / Abschnitt", "页码 / 章节");
            L.A("up.edition", "Edition", "Édition", "Edición", "Ausgabe", "版本");
            L.A("up.note", "Source note", "Note de source", "Nota de la fuente", "Quellenhinweis", "来源备注");
            // Separate texts for a missing URL and for missing evidence as a whole, so one can be
            // reported without the other.
            L.A("up.urlMissing", "No source URL was supplied.", "Aucune URL de source fournie.", "No se proporcionó URL de origen.", "Keine Quellen-URL angegeben.", "未提供来源链接。");
            L.A("up.noEvidence", "No source evidence was supplied.", "Aucune preuve de source fournie.", "No se proporcionó evidencia de origen.", "Kein Quellenbeleg angegeben.", "未提供来源依据。");
            // Heading and empty-state text for the engine conditions a source records.
            L.A("up.applications", "Recorded engine conditions", "Conditions moteur enregistrées", "Condiciones de motor registradas", "Erfasste Motorbedingungen", "来源中的发动机条件");
            L.A("up.noApplications", "No engine application evidence was supplied.", "Aucune preuve d'application moteur fournie.", "No se proporcionó evidencia de aplicación de motor.", "Keine Motorzuordnungsbelege angegeben.", "未提供发动机应用依据。");
            // The serial range wording separates an explicitly open boundary from an unknown one.
            // The matching reason serial_range_unknown states that an unknown boundary is not read
            // as open.
            L.A("up.serialRange", "Recorded serial range", "Plage de série enregistrée", "Rango de serie registrado", "Erfasster Serienbereich", "记录的序列号范围");
            L.A("up.openBound", "Explicitly open", "Explicitement ouvert", "Explícitamente abierto", "Ausdrücklich offen", "明确无边界");
            L.A("up.unknownBound", "Unknown boundary", "Limite inconnue", "Límite desconocido", "Unbekannte Grenze", "边界未知");
            L.A("up.exclusion", "Explicit exclusion", "Exclusion explicite", "Exclusión explícita", "Ausdrücklicher Ausschluss", "明确排除");
            L.A("up.directRelations", "Direct source assertions", "Assertions directes des sources", "Afirmaciones directas de fuentes", "Direkte Quellenbeziehungen", "来源直接声明的关联");
            // Takes one {0} argument, the missing engine fields.
            // CatalogCompatibility.MissingFields holds such names as strings, and they are not
            // joined here.
            L.A("up.missingFields", "Missing engine context: {0}", "Contexte moteur manquant : {0}", "Falta contexto del motor: {0}", "Fehlende Motordaten: {0}", "缺少发动机信息：{0}");
            L.A("up.fitNotice", "A documented match means the entered context matches the cited record. It is not an OEM fitment guarantee.", "Une correspondance documentée signifie que le contexte saisi correspond au document cité. Elle ne garantit pas le montage constructeur.", "Una coincidencia documentada significa que los datos coinciden con la fuente citada. No garantiza el montaje del fabricante.", "Ein belegter Treffer bedeutet Übereinstimmung mit dem zitierten Datensatz. Er ist keine Einbaugarantie des Herstellers.", "有依据的匹配仅表示输入信息符合引用记录，并非原厂适配保证。");
            // Echoes the rules on CatalogReplacementResult: links are followed forward only,
            // branches stay as separate paths, and a terminal part is not assumed to be the
            // latest.
            L.A("up.chainNotice", "Forward replacement assertions only. Branches stay separate; a terminal number is not necessarily the latest OEM part. Each target needs its own compatibility check.", "Uniquement les remplacements dans le sens déclaré. Les branches restent distinctes ; une fin de chaîne n'est pas forcément la dernière référence constructeur. Vérifiez chaque cible séparément.", "Solo sustituciones en la dirección declarada. Las ramas son independientes; el final no implica la última referencia original. Compruebe cada destino por separado.", "Nur vorwärts gerichtete Ersatzbelege. Zweige bleiben getrennt; ein Kettenende ist nicht zwingend die neueste OEM-Nummer. Jedes Ziel separat prüfen.", "仅沿来源声明的替换方向显示。各分支独立；链尾编号不一定是最新原厂零件。请单独核对每个目标件的适配性。");
            L.A("up.noChains", "No forward replacement is recorded for this part.", "Aucun remplacement dans ce sens n'est enregistré.", "No se registra sustitución en esta dirección.", "Kein vorwärts gerichteter Ersatz erfasst.", "未记录该零件的后继替换件。");
            // {0} takes a path number. Every phrasing keeps the placeholder, so the same argument
            // formats with any of the five.
            L.A("up.path", "Path {0}", "Chaîne {0}", "Ruta {0}", "Pfad {0}", "路径 {0}");
            // up.cycle, up.missingTarget, up.truncated and up.ambiguous line up with the
            // CycleDetected, HasMissingTarget, Truncated and Ambiguous flags of
            // CatalogReplacementResult.
            L.A("up.cycle", "Cycle detected", "Cycle détecté", "Ciclo detectado", "Zyklus erkannt", "检测到循环");
            L.A("up.missingTarget", "Replacement target has no imported part record", "La cible du remplacement n'a pas de référence importée", "El destino no tiene registro de pieza importado", "Für das Ersatzziel fehlt ein importierter Teilebeleg", "替换目标没有已导入的零件记录");
            L.A("up.truncated", "Traversal limit reached; the displayed graph is incomplete", "Limite de parcours atteinte ; graphe affiché incomplet", "Límite de recorrido alcanzado; el grafo está incompleto", "Suchgrenze erreicht; dargestellter Graph ist unvollständig", "已达到遍历上限，显示的关联图不完整");
            L.A("up.ambiguous", "Multiple replacement branches require source review", "Plusieurs branches de remplacement nécessitent de vérifier les sources", "Varias ramas de sustitución requieren revisar las fuentes", "Mehrere Ersatzwege erfordern Quellenprüfung", "存在多个替换分支，请核对来源");
            // The up.end keys carry as suffixes each EndReason value documented on
            // CatalogReplacementPath: terminal, cycle, missing_target, depth_limit and node_limit.
            // A key can therefore be formed as "up.end." plus the reason. up.end.cycle repeats the
            // text of up.cycle.
            L.A("up.end.terminal", "End of imported evidence", "Fin des preuves importées", "Fin de la evidencia importada", "Ende der importierten Belege", "已到达导入依据的末端");
            L.A("up.end.cycle", "Cycle detected", "Cycle détecté", "Ciclo detectado", "Zyklus erkannt", "检测到循环");
            L.A("up.end.missing_target", "Target record missing", "Référence cible manquante", "Falta el registro de destino", "Zielbeleg fehlt", "缺少目标记录");
            L.A("up.end.depth_limit", "Depth limit reached", "Limite de profondeur atteinte", "Límite de profundidad alcanzado", "Tiefengrenze erreicht", "已达到深度上限");
            L.A("up.end.node_limit", "Node limit reached", "Limite de nœuds atteinte", "Límite de nodos alcanzado", "Knotengrenze erreicht", "已达到节点上限");
            // These seven status keys cover the Status values documented on CatalogCompatibility:
            // listed, mixed, current, candidate, superseded, remanufactured and unknown.
            L.A("up.status.listed", "Listed", "Répertorié", "Listado", "Aufgeführt", "已列出");
            L.A("up.status.mixed", "Different source assertions — review each", "Assertions différentes — vérifier chaque source", "Afirmaciones diferentes — revisar cada fuente", "Abweichende Quellenangaben — einzeln prüfen", "来源声明不同 — 请逐项核对");
            L.A("up.status.current", "Marked current by source", "Donné actuel par la source", "Marcado vigente por la fuente", "Von Quelle als aktuell bezeichnet", "来源标记为当前件");
            L.A("up.status.candidate", "Candidate — unverified", "Candidat — non vérifié", "Candidato — sin verificar", "Kandidat — ungeprüft", "待核实项 — 尚未验证");
            L.A("up.status.superseded", "Marked superseded by source", "Donné remplacé par la source", "Marcado sustituido por la fuente", "Von Quelle als ersetzt bezeichnet", "来源标记为已替代");
            L.A("up.status.remanufactured", "Remanufactured", "Remanufacturé", "Remanufacturado", "Wiederaufbereitet", "再制造件");
            L.A("up.status.unknown", "Unknown — insufficient evidence", "Inconnu — preuves insuffisantes", "Desconocido — evidencia insuficiente", "Unbekannt — unzureichende Belege", "未知 — 依据不足");
            // These five keys, plus up.status.unknown above, cover the six
            // CatalogFitmentRow.Status values: possible, documented_match, outside_recorded_scope,
            // conflicting, invalid and unknown.
            L.A("up.status.possible", "Possible — more verification needed", "Possible — vérification supplémentaire nécessaire", "Posible — requiere más verificación", "Möglich — weitere Prüfung nötig", "可能匹配 — 需要进一步核实");
            // documented_match is worded as matching the cited record rather than as a fit, in
            // line with up.fitNotice.
            L.A("up.status.documented_match", "Matches cited engine record", "Correspond au document moteur cité", "Coincide con el registro de motor citado", "Entspricht dem zitierten Motorbeleg", "符合引用的发动机记录");
            L.A("up.status.outside_recorded_scope", "Outside the recorded scope", "Hors du périmètre enregistré", "Fuera del alcance registrado", "Außerhalb des erfassten Bereichs", "超出记录范围");
            L.A("up.status.conflicting", "Conflicting source evidence", "Preuves de source contradictoires", "Evidencia de fuentes contradictoria", "Widersprüchliche Quellenbelege", "来源依据存在冲突");
            L.A("up.status.invalid", "Invalid source conditions", "Conditions de source invalides", "Condiciones de origen no válidas", "Ungültige Quellenbedingungen", "来源条件无效");
            // The up.reason keys explain a fitment outcome. no_engine_context and
            // missing_conditions cover absent input, while candidate_evidence, missing_evidence
            // and unvalidated_number cover evidence too weak for a documented match.
            L.A("up.reason.no_engine_context", "Enter the engine identity to assess this record.", "Saisissez l'identité du moteur pour évaluer ce document.", "Introduzca la identidad del motor para evaluar el registro.", "Motordaten eingeben, um diesen Beleg zu prüfen.", "请输入发动机身份信息以核对该记录。");
            L.A("up.reason.missing_conditions", "Required source conditions are missing from the entered context.", "Des conditions exigées par la source manquent dans le contexte saisi.", "Faltan condiciones exigidas por la fuente en los datos introducidos.", "Erforderliche Quellenbedingungen fehlen in den eingegebenen Daten.", "输入信息缺少来源要求的条件。");
            L.A("up.reason.candidate_evidence", "The part or assertion remains an unverified candidate.", "La pièce ou l'assertion reste un candidat non vérifié.", "La pieza o afirmación sigue siendo un candidato sin verificar.", "Teil oder Zuordnung bleibt ein ungeprüfter Kandidat.", "该零件或关联声明仍是待核实项。");
            L.A("up.reason.missing_evidence", "The assertion has no source evidence to establish a documented match.", "L'assertion n'a aucune preuve de source permettant une correspondance documentée.", "La afirmación carece de evidencia de origen para establecer una coincidencia documentada.", "Der Zuordnung fehlt ein Quellenbeleg für einen dokumentierten Treffer.", "该关联缺少来源依据，无法确定为有依据的匹配。");
            L.A("up.reason.unvalidated_number", "This source number has not been validated against the brand's numbering rules; its engine fitment remains unknown.", "Ce numéro de source n'a pas été validé selon les règles de la marque ; sa compatibilité moteur reste inconnue.", "Este número de origen no se ha validado según las reglas de la marca; se desconoce su compatibilidad con el motor.", "Diese Quellennummer wurde nicht nach den Markenregeln bestätigt; ihre Motorpassung bleibt unbekannt.", "该来源编号尚未通过品牌编号规则验证，其发动机适配性仍未知。");
            // family_association_only and the three serial reasons name separate gaps. The serial
            // reasons cover an unknown boundary, a format that cannot be ordered, and bounds given
            // in reverse.
            L.A("up.reason.family_association_only", "A family/model association alone does not establish serial-specific fitment.", "Une association de famille/modèle ne suffit pas à confirmer le montage pour un numéro de série.", "La asociación de familia/modelo no confirma el montaje para una serie concreta.", "Eine Baureihen-/Modellzuordnung allein belegt keine seriengenaue Passung.", "仅有系列或型号关联，无法确认具体序列号的适配性。");
            L.A("up.reason.serial_range_unknown", "A serial boundary is unknown; no open range is inferred.", "Une limite de série est inconnue ; aucune plage ouverte n'est déduite.", "Se desconoce un límite de serie; no se deduce un rango abierto.", "Eine Seriengrenze ist unbekannt; ein offener Bereich wird nicht angenommen.", "序列号边界未知，不推断为无边界范围。");
            L.A("up.reason.serial_format_unknown", "The recorded serial format cannot be safely ordered.", "Le format de série enregistré ne peut pas être ordonné de façon fiable.", "El formato de serie registrado no puede ordenarse con seguridad.", "Das erfasste Serienformat lässt sich nicht sicher ordnen.", "无法可靠比较记录中的序列号格式。");
            L.A("up.reason.serial_range_reversed", "The source serial boundaries are reversed.", "Les limites de série de la source sont inversées.", "Los límites de serie de la fuente están invertidos.", "Die Seriengrenzen der Quelle sind vertauscht.", "来源中的序列号上下界颠倒。");
            // condition_mismatch and explicit_exclusion separate a context that differs from one
            // the source rules out. recorded_conditions_match is the only reason worded as a full
            // match.
            L.A("up.reason.condition_mismatch", "Entered engine context differs from this record's conditions.", "Le contexte moteur saisi diffère des conditions de ce document.", "Los datos del motor difieren de las condiciones de este registro.", "Eingegebene Motordaten weichen von den Bedingungen dieses Belegs ab.", "输入的发动机信息与该记录的条件不同。");
            L.A("up.reason.explicit_exclusion", "The source explicitly excludes this engine context.", "La source exclut explicitement ce contexte moteur.", "La fuente excluye explícitamente este contexto de motor.", "Die Quelle schließt diese Motorkonfiguration ausdrücklich aus.", "来源明确排除此发动机配置。");
            L.A("up.reason.recorded_conditions_match", "All required conditions match the cited serial/CPL record.", "Toutes les conditions requises correspondent au document série/CPL cité.", "Todas las condiciones requeridas coinciden con el registro de serie/CPL citado.", "Alle erforderlichen Bedingungen entsprechen dem zitierten Serien-/CPL-Beleg.", "全部必要条件符合引用的序列号或 CPL 记录。");
            L.A("up.reason.engine_brand_unknown", "The engine brand is missing or not established by this record.", "La marque moteur manque ou n'est pas établie par ce document.", "Falta la marca del motor o el registro no la establece.", "Die Motormarke fehlt oder ist in diesem Beleg nicht belegt.", "发动机品牌未填写或该记录未能确认该品牌。");
            // The up.relation keys label kinds of link between parts. candidate marks an
            // unverified link, and other labels a relationship that fits none of the named kinds.
            L.A("up.relation.replaced_by", "Replaced by", "Remplacé par", "Sustituido por", "Ersetzt durch", "替换为");
            L.A("up.relation.recon_of", "Remanufactured version of", "Version remanufacturée de", "Versión remanufacturada de", "Wiederaufbereitete Version von", "再制造版本对应");
            // supplier_equivalent and same_as are worded as assertions by a source, and
            // government_identification says in every language that it identifies a part without
            // claiming fitment.
            L.A("up.relation.supplier_equivalent", "Supplier equivalent assertion", "Équivalence déclarée par le fournisseur", "Equivalencia declarada por el proveedor", "Lieferantenäquivalenz laut Quelle", "供应商声明的对应关系");
            L.A("up.relation.government_identification", "Government catalogue identification (NSN) - identification only, not a fitment claim", "Identification au catalogue gouvernemental (NSN) - identification seulement, aucune compatibilité affirmée", "Identificación en catálogo gubernamental (NSN) - solo identificación, no afirma compatibilidad", "Identifizierung im staatlichen Katalog (NSN) - nur zur Identifizierung, keine Passungsaussage", "政府目录识别 (NSN) - 仅用于识别，不表示适配");
            L.A("up.relation.same_as", "Cross-reference assertion", "Correspondance déclarée", "Referencia cruzada declarada", "Querverweis laut Quelle", "来源声明的交叉参考");
            L.A("up.relation.contains", "Contains", "Contient", "Contiene", "Enthält", "包含");
            L.A("up.relation.candidate", "Unverified relationship", "Relation non vérifiée", "Relación sin verificar", "Ungeprüfte Beziehung", "尚未验证的关联");
            L.A("up.relation.other", "Other source relationship", "Autre relation de source", "Otra relación de origen", "Andere Quellenbeziehung", "来源中的其他关联");
        }
    }
}
