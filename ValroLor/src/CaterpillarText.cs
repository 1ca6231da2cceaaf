/*
 * Supplies the Caterpillar interface texts. On the first lookup it passes each text to L.A under a
 * key starting with cat., along with its French, Spanish, German and Chinese versions. Every
 * lookup then prefixes the requested key with cat. and returns the result of L.T for that key.
 */
namespace ValroLor
{
    internal static class CaterpillarText
    {
        /// <summary>
        /// Set as soon as the block starts, so the block runs at most once per process, even if a
        /// call inside it throws.
        /// </summary>
        private static bool added;
        internal static string T(string key)
        {
            if (!added) { added = true;
                // Each call passes a key followed by the text in English, French, Spanish, German
                // and Chinese, in that order. The table below keeps the same order.
                L.A("cat.unavailable","Caterpillar catalogue unavailable. Install or verify its separate catalogue pack; other brands remain available.","Catalogue Caterpillar indisponible. Installez ou vérifiez son pack séparé ; les autres marques restent disponibles.","Catálogo Caterpillar no disponible. Instale o verifique su paquete independiente; las otras marcas siguen disponibles.","Caterpillar-Katalog nicht verfügbar. Separates Katalogpaket installieren oder prüfen; andere Marken bleiben verfügbar.","Caterpillar 目录不可用。请安装或检查独立目录包；其他品牌仍可使用。");
                L.A("cat.invalidQuery","Use up to 512 characters and 16 search words without control characters.","Utilisez au plus 512 caractères et 16 mots sans caractères de contrôle.","Use hasta 512 caracteres y 16 palabras sin caracteres de control.","Bis 512 Zeichen und 16 Suchwörter ohne Steuerzeichen verwenden.","最多使用512个字符和16个搜索词，不含控制字符。");
                L.A("cat.sources","Caterpillar source evidence","Sources Caterpillar","Fuentes Caterpillar","Caterpillar-Quellen","Caterpillar 来源证据");
                // {0} is the number shown and {1} the total. The Chinese text places {1} before
                // {0}, so the values must be supplied by index and not by position in the
                // sentence.
                L.A("cat.paged","Showing {0} of {1} source records. Open Catalogue tools to browse all evidence pages.","Affichage de {0} sources sur {1}. Ouvrez les outils du catalogue pour parcourir les pages.","Se muestran {0} de {1} fuentes. Abra las herramientas del catálogo para recorrer las páginas.","{0} von {1} Quellen angezeigt. Weitere Seiten in den Katalogwerkzeugen öffnen.","显示 {1} 条来源中的 {0} 条。打开目录工具浏览全部证据页。");
                L.A("cat.notice","Source-listed references and direct cross-references. Check specifications; no engine fitment, approved interchangeability, current stock or price is established.","Références et correspondances citées par les sources. Vérifiez les caractéristiques ; aucune compatibilité moteur, interchangeabilité agréée, disponibilité ou prix actuel n’est établi.","Referencias y cruces citados por fuentes. Verifique especificaciones; no se establece compatibilidad de motor, intercambiabilidad aprobada, stock ni precio actual.","Quellenbelegte Referenzen und direkte Querverweise. Spezifikationen prüfen; Motorpassung, genehmigte Austauschbarkeit, aktueller Bestand und Preis sind nicht belegt.","来源所列参考号与直接对照。请核查规格；未证明发动机适配、获批互换、当前库存或价格。");
                L.A("cat.previous","Previous page","Page précédente","Página anterior","Vorherige Seite","上一页");
                L.A("cat.next","Next page","Page suivante","Página siguiente","Nächste Seite","下一页");
                L.A("cat.sourceCrossReference","Direct source-listed cross-reference — check specifications","Correspondance directe citée — vérifier les caractéristiques","Cruce directo citado — comprobar especificaciones","Direkter Quellen-Querverweis — Spezifikationen prüfen","来源所列直接对照——请核查规格");
                // Added without the cat. prefix, so T, which always prepends cat., cannot return
                // this entry. It carries the same texts as cat.sourceCrossReference under a
                // separate key.
                L.A("up.relation.source_cross_reference","Direct source-listed cross-reference — check specifications","Correspondance directe citée — vérifier les caractéristiques","Cruce directo citado — comprobar especificaciones","Direkter Quellen-Querverweis — Spezifikationen prüfen","来源所列直接对照——请核查规格");
                // Each row holds a key suffix followed by five texts. The loop below prefixes the
                // suffix with cat., so nsn becomes cat.nsn.
                string[][] keys=new[]{
                 new[]{"assertion","Source assertion","Assertion source","Afirmación de fuente","Quellenaussage","来源声明"},
                 new[]{"qualification","Qualification","Qualification","Calificación","Einordnung","证据级别"},
                 new[]{"rights","Rights","Droits","Derechos","Rechte","使用权"},
                 new[]{"nativeNumber","Native reference","Référence originale","Referencia original","Originalreferenz","原始参考号"},
                 new[]{"nsn","NSN association only","Association NSN uniquement","Solo asociación NSN","Nur NSN-Zuordnung","仅 NSN 关联"}};
                foreach(string[] k in keys)L.A("cat."+k[0],k[1],k[2],k[3],k[4],k[5]);
            }
            // The key is not checked here: T("notice") looks up cat.notice, and an unknown key is
            // passed on as it is.
            return L.T("cat."+key);
        }
    }
}
