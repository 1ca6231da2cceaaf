/*
 * Supplies the Bosch finder's interface texts. On the first lookup it hands every Bosch key to
 * L.A, each key with an English, French, Spanish, German and Chinese text. Every lookup then
 * prefixes the key with "bosch." and returns what L.T gives for it.
 */
namespace ValroLor {
	internal static class BoschText {
		/// <summary>
		/// This static flag is shared by all callers; once it is set, calls go straight to the
		/// lookup.
		/// </summary>
		private static bool ready;
		internal static string T(string key) {
			// The flag is set before the texts are passed on, so this block runs only on the first
			// call to T.
			if (!ready) { ready = true;
				L.A("bosch.notice", "Bosch references and direct source-listed comparisons. Historical catalogues do not establish universal compatibility, current stock or manufacturer approval.", "Références Bosch et comparaisons directes citées. Les catalogues historiques ne garantissent ni compatibilité universelle, ni stock actuel, ni approbation du fabricant.", "Referencias Bosch y comparaciones directas documentadas. Los catálogos históricos no garantizan compatibilidad universal, existencias ni aprobación del fabricante.", "Bosch-Referenzen und direkt belegte Vergleiche. Historische Kataloge belegen keine universelle Kompatibilität, aktuellen Bestände oder Herstellerfreigabe.", "Bosch 零件号和来源直接列出的对照。历史目录不代表普遍兼容、当前库存或制造商认可。");
				L.A("bosch.unavailable", "The new Bosch catalogue is unavailable. Existing Bosch references remain searchable; install or verify the separate catalogue pack.", "Le nouveau catalogue Bosch est indisponible. Les anciennes références restent consultables ; installez ou vérifiez le pack séparé.", "El nuevo catálogo Bosch no está disponible. Las referencias existentes siguen disponibles; revise el paquete separado.", "Der neue Bosch-Katalog ist nicht verfügbar. Vorhandene Bosch-Referenzen bleiben durchsuchbar; separates Katalogpaket prüfen.", "新 Bosch 目录不可用。现有 Bosch 零件号仍可搜索，请安装或检查独立目录包。");
				L.A("bosch.sources", "Bosch source evidence", "Sources Bosch", "Fuentes Bosch", "Bosch-Quellen", "Bosch 来源证据");
				// Each inner array holds the key suffix followed by five texts, in the same
				// language order as the calls above. The "paged" texts carry {0} and {1} for the
				// shown and total source counts.
				string[][] keys = new[] { new[] { "previous", "Previous page", "Page précédente", "Página anterior", "Vorherige Seite", "上一页" }, new[] { "next", "Next page", "Page suivante", "Página siguiente", "Nächste Seite", "下一页" }, new[] { "paged", "Showing {0} of {1} source records. Open source evidence for the remaining pages.", "Affichage de {0} sources sur {1}. Ouvrez les sources pour les pages suivantes.", "Se muestran {0} de {1} fuentes. Abra las fuentes para ver el resto.", "{0} von {1} Quellen sichtbar. Weitere Seiten unter Quellen öffnen.", "显示 {0}/{1} 条来源记录。打开来源证据查看其余页面。" }, new[] { "assertion", "Source assertion", "Assertion de source", "Afirmación de la fuente", "Quellenaussage", "来源陈述" }, new[] { "qualification", "Qualification", "Qualification", "Calificación", "Einordnung", "限定说明" }, new[] { "rights", "Rights", "Droits", "Derechos", "Rechte", "使用权" }, new[] { "nativeNumber", "Native reference", "Référence originale", "Referencia original", "Originalreferenz", "原始参考号" }, new[] { "invalidQuery", "Search text is invalid.", "Recherche non valide.", "Búsqueda no válida.", "Ungültige Suchanfrage.", "搜索内容无效。" }, new[] { "nsn", "NSN association only", "Association NSN uniquement", "Solo asociación NSN", "Nur NSN-Zuordnung", "仅 NSN 关联" } };
				// The prefix here produces the same keys that T looks up, so "next" becomes
				// "bosch.next".
				foreach (var item in keys) L.A("bosch." + item[0], item[1], item[2], item[3], item[4], item[5]);
			}
			// Any key is passed through with the prefix, so T("rights") asks L.T for
			// "bosch.rights".
			return L.T("bosch." + key);
		}
	}
}
