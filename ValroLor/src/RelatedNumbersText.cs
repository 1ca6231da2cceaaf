/*
 * Holds the interface text for related part numbers, five translations per key, and formats it
 * with a brand or another value. Init registers every "rel." key once through L.A. Each entry
 * point reaches Init, directly or through T, before reading any text, so callers need no setup
 * step. Brand adjusts a brand name before it goes into the title or the note.
 */
using System;

namespace ValroLor
{
    internal static class RelatedNumbersText
    {
        /// <summary>
        /// The flag is set before the first L.A call, so a second Init returns at once and no key
        /// is registered twice.
        /// </summary>
        private static bool initialized;

        internal static void Init()
        {
            if (initialized)
            {
                return;
            }
            initialized = true;
            // Each key is followed by five texts in one fixed language order. A {0} marks where F
            // places its argument, which here is the brand from Title.
            L.A("rel.title",
                "ALSO FITS - OTHER {0} NUMBERS",
                "CONVIENT AUSSI - AUTRES RÉFÉRENCES {0}",
                "TAMBIÉN SIRVE - OTROS NÚMEROS {0}",
                "PASST AUCH - ANDERE {0}-NUMMERN",
                "同样适用 - 其他{0}零件号");
            // Note fills {0} with the brand as written, not upper-cased.
            L.A("rel.note",
                "One part number of another brand (see 'via') is listed for both numbers, but {0} lists them as different parts. Check the engine before swapping.",
                "Une même référence d'une autre marque (voir « via ») est indiquée pour les deux références, mais {0} les classe comme des pièces différentes. Vérifiez le moteur avant de remplacer l'une par l'autre.",
                "Un mismo número de otra marca (vea «vía») figura para ambos números, pero {0} los clasifica como piezas distintas. Compruebe el motor antes de cambiar una por otra.",
                "Dieselbe Nummer einer anderen Marke (siehe „über“) ist für beide Nummern gelistet, aber {0} führt sie als verschiedene Teile. Vor dem Austausch den Motor prüfen.",
                "另一品牌的同一个零件号（见“通过”）同时对应这两个零件号，但{0}将它们列为不同零件。互换前请核对发动机。");
            L.A("rel.advice",
                "The newer number usually fits an older engine; the older number may not suit a newer, more powerful engine. Sell the part shown after 'via', or confirm the engine model.",
                "La référence la plus récente convient en général à un moteur plus ancien ; l'ancienne référence peut ne pas convenir à un moteur plus récent et plus puissant. Vendez la pièce indiquée après « via », ou confirmez le modèle du moteur.",
                "El número más nuevo suele servir para un motor más antiguo; el número antiguo puede no servir para un motor más nuevo y potente. Venda la pieza indicada después de «vía» o confirme el modelo del motor.",
                "Die neuere Nummer passt meist auch für einen älteren Motor; die ältere Nummer passt unter Umständen nicht für einen neueren, stärkeren Motor. Verkaufen Sie das nach „über“ genannte Teil oder bestätigen Sie das Motormodell.",
                "较新的零件号通常适用于较旧的发动机；较旧的零件号可能不适用于更新、功率更大的发动机。请销售“通过”后所列的零件，或确认发动机型号。");
            // The via, older and more texts take their value from callers through F.
            L.A("rel.via", "via {0}", "via {0}", "vía {0}", "über {0}", "通过 {0}");
            L.A("rel.older", "older numbers: {0}",
                "anciennes références : {0}",
                "números anteriores: {0}",
                "ältere Nummern: {0}",
                "旧零件号：{0}");
            L.A("rel.more", "and {0} more", "et {0} de plus", "y {0} más", "und {0} weitere", "另有 {0} 个");
            L.A("rel.unverified", "(to verify)", "(à vérifier)", "(por verificar)", "(zu prüfen)", "（待核实）");
            // The searching and stopped texts take no argument and are read with T.
            L.A("rel.searching",
                "Still searching for other numbers…",
                "Recherche d'autres références en cours…",
                "Buscando otros números…",
                "Suche nach weiteren Nummern läuft…",
                "正在查找其他零件号…");
            L.A("rel.stopped",
                "The search stopped before the end: other numbers may exist. Select the part again to search further.",
                "La recherche s'est arrêtée avant la fin : il peut exister d'autres références. Sélectionnez de nouveau la pièce pour poursuivre la recherche.",
                "La búsqueda se detuvo antes de terminar: puede haber otros números. Vuelva a seleccionar la pieza para seguir buscando.",
                "Die Suche wurde vorzeitig beendet: Es kann weitere Nummern geben. Wählen Sie das Teil erneut aus, um weiterzusuchen.",
                "搜索提前结束：可能还有其他零件号。请重新选择该零件以继续搜索。");
            // Gives Brand a spelling of Cummins for each language; it is the only brand
            // translated.
            L.A("rel.cummins", "Cummins", "Cummins", "Cummins", "Cummins", "康明斯");
        }

        /// <summary>
        /// Keys are passed without the "rel." prefix, so T("via") reads rel.via.
        /// </summary>
        internal static string T(string key)
        {
            Init();
            return L.T("rel." + key);
        }

        /// <summary>
        /// A text without {0} comes back unchanged, because string.Format ignores extra arguments.
        /// </summary>
        internal static string F(string key, params object[] arguments)
        {
            return string.Format(T(key), arguments);
        }

        internal static string Brand(string brand, bool heading)
        {
            Init();
            // Only Cummins is replaced, matched without regard to case or surrounding spaces. Any
            // other brand is kept as trimmed, and null becomes empty.
            string b = string.Equals((brand ?? "").Trim(), "Cummins",
                StringComparison.OrdinalIgnoreCase) ? T("cummins") : (brand ?? "").Trim();
            if (heading)
            {
                // Headings upper-case the brand to match the upper-case title text.
                b = b.ToUpperInvariant();
            }
            // When L.Codes[L.Cur] is "zh" and Data.IsCjk rejects the first character, spaces set a
            // non-CJK brand apart from the Chinese text around it.
            if (L.Codes[L.Cur] == "zh" && b.Length > 0 && !Data.IsCjk(b[0]))
            {
                b = " " + b + " ";
            }
            return b;
        }

        /// <summary>
        /// For example, the brand cummins with English texts gives ALSO FITS - OTHER CUMMINS
        /// NUMBERS.
        /// </summary>
        internal static string Title(string brand)
        {
            return F("title", Brand(brand, true));
        }

        internal static string Note(string brand)
        {
            return F("note", Brand(brand, false));
        }
    }
}
