/*
 * Collects the related part references shown in one part's detail view. A reference points either
 * to a row of a loaded Data pack (by index) or to a unified-catalogue part (by id). FromPack fills
 * References from a pack's cross-reference sets in a fixed order of groups, each with its own cap.
 * SetOtherNumbers separately rebuilds OtherNumbers from a RelatedNumbers result, resolving each
 * number against the catalogue if one is set and otherwise against the pack. FinderDetailsText
 * registers localized labels and recognises section heading lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValroLor {
sealed class FinderDetailReference {
    internal string Brand, Number, Relationship, Id;
    internal int Index = -1;
    /// <summary>
    /// A reference counts as resolved once it has either a pack row index or a catalogue id.
    /// Otherwise it carries only brand, number and relationship text.
    /// </summary>
    internal bool Resolved { get { return Index >= 0 || !string.IsNullOrEmpty(Id); } }
}
sealed class FinderDetailRecord {
    internal Data Pack;
    internal UnifiedPartCatalog Catalogue;
    internal string Brand, Number, Name;
    internal bool IncludeCandidates;
    internal readonly List<FinderDetailReference> References = new List<FinderDetailReference>();
    internal readonly List<FinderDetailReference> OtherNumbers = new List<FinderDetailReference>();
    /// <summary>
    /// Removes duplicate References using the target (pack index or catalogue id) plus the
    /// relationship text. The same target can therefore appear once under each different
    /// relationship.
    /// </summary>
    readonly HashSet<string> references = new HashSet<string>(StringComparer.Ordinal);
    internal void AddCatalogue(CatalogPart part, string relationship) {
        if (part == null || !references.Add(part.Id + "\t" + relationship)) return;
        // Parts with status "candidate" keep their brand and number but get no Id unless
        // IncludeCandidates is set, so they stay unresolved.
        References.Add(new FinderDetailReference { Brand = part.Brand, Number = part.DisplayNumber, Id = IncludeCandidates || part.Status != "candidate" ? part.Id : null, Relationship = relationship });
    }
    void AddPack(int index, string relationship) {
        // Indexes outside the pack's rows are ignored. This method requires Pack to be set.
        if (index < 0 || index >= Pack.Number.Length || !references.Add(index + "\t" + relationship)) return;
        References.Add(new FinderDetailReference { Brand = Pack.Brand[index], Number = Pack.Number[index], Index = index, Relationship = relationship });
    }
    /// <summary>
    /// The order of the loops below fixes the order of References, and each group has its own cap.
    /// Because duplicates are only removed per relationship, one row can appear in several groups.
    /// </summary>
    internal static FinderDetailRecord FromPack(Data data, int selected, Data.Xref x) {
        var result = new FinderDetailRecord { Pack = data, Brand = data.Brand[selected], Number = data.Number[selected], Name = data.TrName(data.Name[selected] ?? "") };
        // Rows of the "NSN" brand are left out of the same-number group here and added to the NSN
        // group below instead.
        foreach (int index in x.Same.Where(i => i != selected && data.Brand[i] != "NSN")) result.AddPack(index, L.T("dSame"));
        foreach (int index in x.CatalogueOne.Take(150)) result.AddPack(index, L.T("dOneForOne"));
        // The relationship text names the first six entries of each item's value.
        foreach (var item in x.CatalogueSeveral.Take(80)) result.AddPack(item.Key, L.T("dSeveral") + " · " + L.T("dAlso") + " " + string.Join(", ", item.Value.Take(6)));
        foreach (int index in x.Recorded.Take(150)) result.AddPack(index, L.T("dNsnRefs"));
        // Government rows and same-number NSN rows share a single cap of 80.
        foreach (int index in x.Gov.Concat(x.Same.Where(i => i != selected && data.Brand[i] == "NSN")).Take(80)) result.AddPack(index, L.T("dNsn"));
        foreach (int index in x.GovPeers.Take(80)) result.AddPack(index, L.T("dNsnPeers"));
        // The row added is the item's Value, and the Key row is only named in the relationship
        // text.
        foreach (var item in x.ContainsBy.Take(40)) result.AddPack(item.Value, L.T("dContains") + " · " + data.Brand[item.Key] + " " + data.Number[item.Key]);
        foreach (int index in x.Kits.Keys.Take(15)) result.AddPack(index, L.T("dPartOf"));
        // Each link indexes the parallel LA, LB and LRel arrays, and Distinct stops a repeated
        // link from being processed twice. Both ends get the same text, but the selected part
        // itself is skipped. For example, a link between rows 5 and 9 with row 5 selected adds
        // only row 9.
        foreach (int relationship in x.DetailLinks.Distinct()) {
            int primary = data.LA[relationship], related = data.LB[relationship];
            string relation = data.Brand[primary] + " " + data.Number[primary] + (data.LRel[relationship] == 'R' ? " → " : " (ReCon) = ") + data.Brand[related] + " " + data.Number[related];
            if (primary != selected) result.AddPack(primary, relation);
            if (related != selected) result.AddPack(related, relation);
        }
        return result;
    }
    /// <summary>
    /// Clears and rebuilds the list, so a null result leaves it empty. Each family contributes at
    /// most nine numbers, and these are not checked for duplicates against References.
    /// </summary>
    internal void SetOtherNumbers(RelatedNumbers.Result result) {
        OtherNumbers.Clear();
        if (result == null) return;
        foreach (RelatedNumbers.Family family in result.Families) foreach (string number in family.Numbers.Take(9)) {
            FinderDetailReference reference = new FinderDetailReference { Brand = result.Brand, Number = number, Relationship = RelatedNumbersText.Title(result.Brand) + " · " + RelatedNumbersText.F("via", string.Join(", ", family.Via.Take(3))) + (family.Unverified ? " · " + RelatedNumbersText.T("unverified") : "") };
            if (Catalogue != null) {
                // An id is only formed when the brand rules produce a number key. Even then, the
                // match is accepted only if the part's display number equals the number, ignoring
                // case.
                string key = BrandCatalogRules.NumberKey(result.Brand, number), id = key == null ? null : BrandCatalogRules.IdFor(result.Brand, number);
                CatalogPart part = id == null ? null : Catalogue.Get(id);
                if (part != null && string.Equals(part.DisplayNumber, number, StringComparison.OrdinalIgnoreCase)) reference.Id = part.Id;
            } else if (Pack != null) {
                // Take(2) is enough to detect ambiguity. The number is linked only when exactly
                // one pack row has the same brand and number, so two identical rows leave it
                // unresolved.
                List<int> matches = Pack.SearchNumber(number, 150).Where(i => string.Equals(Pack.Brand[i], result.Brand, StringComparison.OrdinalIgnoreCase) && string.Equals(Pack.Number[i], number, StringComparison.OrdinalIgnoreCase)).Take(2).ToList();
                if (matches.Count == 1) reference.Index = matches[0];
            }
            OtherNumbers.Add(reference);
        }
    }
}
static class FinderDetailsText {
    static bool registered;
    static readonly Dictionary<int, Regex> machineHeadings = new Dictionary<int, Regex>();
    internal static void Register() {
        // The flag makes repeated calls add nothing. Each L.A call takes a key followed by one
        // text per language.
        if (registered) return; registered = true;
        L.A("cf.detailSection", "Detail section", "Rubrique du détail", "Sección de detalles", "Detailabschnitt", "详情栏目");
        L.A("cf.detailReferences", "Related references", "Références associées", "Referencias relacionadas", "Zugehörige Referenzen", "相关编号");
        L.A("cf.detailOverview", "Overview", "Vue d’ensemble", "Resumen", "Übersicht", "概览");
        L.A("cf.detailBrand", "Brand", "Marque", "Marca", "Marke", "品牌");
        L.A("cf.detailNumber", "Part number", "Référence", "Número de pieza", "Teilenummer", "零件号");
        L.A("cf.detailRelation", "Relationship", "Lien", "Relación", "Beziehung", "关系");
        L.A("cf.detailCopyNumber", "Copy number", "Copier la référence", "Copiar número", "Nummer kopieren", "复制编号");
        L.A("cf.detailCopyAll", "Copy full record", "Copier la fiche complète", "Copiar ficha completa", "Ganzen Eintrag kopieren", "复制完整记录");
        L.A("cf.detailHelp", "Help", "Aide", "Ayuda", "Hilfe", "帮助");
        L.A("cf.detailHelpText", "Choose a section to read the record. Click a linked number or press Enter on its row to open that part. Select a row to copy its number. Check the stated relationship and application before substituting a part.", "Choisissez une rubrique. Cliquez sur une référence liée ou appuyez sur Entrée sur sa ligne pour ouvrir la pièce. Sélectionnez une ligne pour copier la référence. Vérifiez le lien indiqué et l’application avant tout remplacement.", "Elija una sección. Pulse un número enlazado o Intro en su fila para abrir la pieza. Seleccione una fila para copiar el número. Compruebe la relación y la aplicación antes de sustituir una pieza.", "Wählen Sie einen Abschnitt. Klicken Sie auf eine verknüpfte Nummer oder drücken Sie in der Zeile die Eingabetaste, um das Teil zu öffnen. Wählen Sie eine Zeile, um die Nummer zu kopieren. Prüfen Sie vor einem Austausch die angegebene Beziehung und Anwendung.", "选择栏目查看记录。点击带链接的编号或选中行后按回车可打开零件。选中行可复制其编号。替换零件前请核对所列关系和适用范围。");
    }
    internal static bool IsCalculatedHeading(string line) {
        // Lines that start with the localized check label followed by ": " count as calculated
        // headings.
        if (line.StartsWith(L.T("cf.check") + ": ", StringComparison.Ordinal)) return true;
        Regex pattern;
        // Each language's pattern is built once and cached under the current language index.
        if (!machineHeadings.TryGetValue(L.Cur, out pattern)) {
            // Regex.Escape turns "{" into "\{", which is why the placeholders are searched for in
            // that form. Each placeholder then accepts digits, spaces, dots and commas, so a
            // template such as "{0} of {1}" matches "1 200 of 3,450".
            string permutations = Regex.Escape(L.T("dMachines")).Replace("\\{0}", @"[\d .,]+").Replace("\\{1}", @"[\d .,]+");
            pattern = new Regex("^" + permutations + "$");
            machineHeadings[L.Cur] = pattern;
        }
        return pattern.IsMatch(line);
    }

    internal static IEnumerable<string> Headings(string brand) {
        // The list is produced lazily, so the texts follow the language that is current when it is
        // enumerated rather than when it was created.
        foreach (string key in new[] { "dSame", "dReplaced", "dOneForOne", "dNsnRefs", "dSeveral", "dNsn", "dNsnPeers", "dContains", "dPartOf", "dTogether", "dEngines", "dSources", "cf.comparisons", "cf.replacements", "cf.applications", "cf.sources", "doosan.whereUsed" }) yield return L.T(key);
        yield return "RECON";
        yield return VerifiedReplacementUi.Heading;
        // The related-numbers title is only added when a brand is given.
        if (!string.IsNullOrEmpty(brand)) yield return RelatedNumbersText.Title(brand);
    }
}
}
