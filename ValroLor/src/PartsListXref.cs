/*
 * Matches a raw parts-list or invoice line to a catalog part and formats a plain-text
 * cross-reference summary for it. LookupLine splits the line into cells, gets candidate strings
 * from InvoiceImport, drops or demotes bare four-digit tokens, and rejects footer rows such as
 * totals, bank details or signatures unless a candidate resolves. It then tries up to eight
 * candidates with Part, which accepts a ranked search hit only on an exact or long-suffix number
 * match. Compact uses SameBrand and OtherBrands over a Data.Xref to list alternatives, and
 * LatestCumminsNumber resolves a Cummins number for a superseding part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor {
    public static class PartsListXref {
        /// <summary>
        /// Brands listed here are left out of OtherBrands; the match ignores case.
        /// </summary>
        public static readonly HashSet<string> NotSellable = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "NSN" };
        /// <summary>
        /// Matches a whole first cell as a footer label: an English or French keyword, optional
        /// qualifier words, and an optional colon with any text after it; for example "Total H.T. :
        /// 1200" matches.
        /// </summary>
        static readonly Regex FooterLabel = new Regex(@"^(?:total|sub-?total|grand\s+total|say|amount\s+in\s+words|montant|bank|banque|swift|iban|account|compte|beneficiary|b[ée]n[ée]ficiaire|tel|t[ée]l[ée]phone|fax|e-?mail|signature|stamp|cachet|remarks?|remarque)(?:[\s/&,.\-()]+(?:h\.?\s?t\.?|t\.?\s?t\.?\s?c\.?|net(?:te)?|à|a|payer|apr[èe]s|remise|en|lettres|g[ée]n[ée]ral|general|due|payable|amount|in|words|et|and|cachet|signature|du|client|stamp|usd|eur|dzd|da|cny|rmb|no\.?|n°|number|bank|banque|name|nom))*[\s.)]*(?:[:：].*)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Prefix test used before FooterLabel; the keyword must not run on into a letter or
        /// hyphen, so "Totalizer" does not match.
        /// </summary>
        static readonly Regex FooterStart = new Regex(@"^(?:total|sub-?total|grand\s+total|say|amount\s+in\s+words|montant|bank|banque|swift|iban|account|compte|beneficiary|b[ée]n[ée]ficiaire|tel|t[ée]l[ée]phone|fax|e-?mail|signature|stamp|cachet|remarks?|remarque)(?![\p{L}\-])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Returns "" when the latest part normalizes to the same number as the original. Otherwise
        /// it returns the latest part's own number if that part is Cummins, or the Cummins number
        /// among parts sharing its number, but only when every such Cummins entry agrees (ignoring
        /// case); a conflict or no entry gives "".
        /// </summary>
        internal static string LatestCumminsNumber(Data data, int original, int latest) {
            if (data.Norm[latest] == data.Norm[original]) return "";
            if (string.Equals(data.Brand[latest], "Cummins", StringComparison.OrdinalIgnoreCase)) return data.Number[latest];
            string digits = null;
            foreach (int i in data.SameNumber(latest)) {
                if (!string.Equals(data.Brand[i], "Cummins", StringComparison.OrdinalIgnoreCase)) continue;
                if (digits != null && !string.Equals(digits, data.Number[i], StringComparison.OrdinalIgnoreCase)) return "";
                digits = data.Number[i];
            }
            return digits ?? "";
        }
        /// <summary>
        /// Searches up to 20 number hits, ranks them, and accepts the first whose normalized or
        /// cleaned number equals the cleaned query, or whose normalized number of 5 or more
        /// characters ends the query; for example a cleaned query "XY3925403" accepts Norm
        /// "3925403". Returns -1 when nothing qualifies.
        /// </summary>
        public static int Part(Data d, string q) {
            var hits = d.Rank(d.SearchNumber(q, 20), q);
            if (hits.Count == 0) return -1;
            string cq = Data.Clean(q);
            int p = hits.FirstOrDefault(h => d.Norm[h] == cq || Data.Clean(d.Number[h]) == cq || (cq.EndsWith(d.Norm[h]) && d.Norm[h].Length >= 5));
            // Re-tests the chosen index, because FirstOrDefault yields 0 when no hit passed.
            return d.Norm[p] != cq && Data.Clean(d.Number[p]) != cq && !(cq.EndsWith(d.Norm[p]) && d.Norm[p].Length >= 5) ? -1 : p;
        }
        /// <summary>
        /// Sets q to the string worth showing even when no part is found, so callers can display it
        /// after a -1.
        /// </summary>
        public static int LookupLine(Data d, string raw, bool fromTable, out string q) {
            q = "";
            string[] t = (raw ?? "").Split('\t');
            var cells = t.Select(c => c.Trim()).ToList();
            // A line with no tab, semicolon or pipe counts as one cell.
            bool oneCell = (raw ?? "").IndexOfAny(new[] { '\t', ';', '|' }) < 0;
            string first;
            // Table rows take the first tab cell even if it is empty; free text takes the first
            // non-empty piece split on tab, semicolon or pipe.
            if (fromTable) first = cells.Count > 0 ? cells[0] : "";
            else {
                var pieces = (raw ?? "").Split('\t', ';', '|').Select(c => c.Trim()).Where(c => c != "");
                first = pieces.FirstOrDefault() ?? "";
            }
            var cand = InvoiceImport.Candidates(raw, true);
            // A footer needs all of: table mode, a keyword prefix, at most two other non-empty
            // cells, and a full label match.
            bool footer = fromTable && FooterStart.IsMatch(first) && cells.Skip(1).Count(c => c != "") <= 2 && FooterLabel.IsMatch(first);
            if (cand.Count == 0) {
                var weak = InvoiceImport.Candidates(raw, false);
                // With only weak candidates, footers and "Label:" lines of up to 25 characters
                // before the colon give no query; any other line reports one but still returns -1.
                if (weak.Count == 0 || footer || Regex.IsMatch(first, @"^[^:：]{1,25}[:：]")) return -1;
                q = first != "" ? first : weak[0];
                return -1;
            }
            var own = new List<string>();
            // Candidates found in the first cell itself, used to keep four-digit tokens that came
            // from there.
            foreach (string part in first.Split(';', '|')) own.AddRange(InvoiceImport.CellCandidates(part));
            // A single cell of at most two space-separated words keeps every candidate.
            bool oneToken = oneCell && (raw ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length <= 2;
            // Usually drops bare four-digit candidates unless they came from the first cell or are
            // the first candidate of a one-cell line. The else branch covers table rows whose
            // first cell is one to four digits and yields no candidate; it moves later four-digit
            // candidates to the end, keeping order otherwise.
            if (!oneToken && (!fromTable || own.Count > 0 || (first != "" && !Regex.IsMatch(first, @"^\d{1,4}$"))))
                cand = cand.Where((c, i) => !Regex.IsMatch(c.Trim(), @"^\d{4}$") || own.Contains(c) || (oneCell && i == 0)).ToList();
            else if (fromTable && !oneToken && Regex.IsMatch(first, @"^\d{1,4}$"))
                cand = cand.Select((c, i) => new { c, i }).OrderBy(x => x.i > 0 && Regex.IsMatch(x.c.Trim(), @"^\d{4}$") ? 1 : 0).ThenBy(x => x.i).Select(x => x.c).ToList();
            // A footer row survives only if one of its first eight candidates resolves to a part.
            if (footer && !cand.Take(8).Any(c => Part(d, c) >= 0)) return -1;
            if (cand.Count == 0) { q = first; return -1; }
            q = cand[0];
            // At most eight candidates are tried, in order; the first that resolves wins.
            foreach (string c in cand.Take(8)) {
                int p = Part(d, c);
                if (p >= 0) { q = c; return p; }
            }
            return -1;
        }
        /// <summary>
        /// Same-brand numbers: Core entries first, with the latest part ahead of the rest in
        /// ordinal number order, then OneToOne entries; numbers whose cleaned form appears in
        /// x.Same, and exact repeats, are skipped.
        /// </summary>
        public static List<string> SameBrand(Data d, int p, Data.Xref x) {
            string brand = d.Brand[p];
            var seenNum = new HashSet<string>(x.Same.Select(o => Data.Clean(d.Number[o])));
            int latest = d.Latest(x.Main);
            var fromCore = x.Core.Where(o => d.Brand[o] == brand).OrderBy(o => o == latest ? 0 : 1).ThenBy(o => d.Number[o], StringComparer.Ordinal);
            var fromOneToOne = x.OneToOne.Where(o => d.Brand[o] == brand);
            var rows = new List<string>();
            foreach (int o in fromCore.Concat(fromOneToOne)) {
                string n = d.Number[o];
                if (!seenNum.Contains(Data.Clean(n)) && !rows.Contains(n)) rows.Add(n);
            }
            return rows;
        }
        /// <summary>
        /// OneToOne entries of other brands, sorted by brand then number; seen.Add runs after
        /// sorting, so the first entry for each upper-cased brand plus cleaned number is kept.
        /// </summary>
        public static List<int> OtherBrands(Data d, int p, Data.Xref x) {
            string brand = d.Brand[p];
            var seen = new HashSet<string>();
            return x.OneToOne.Where(o => d.Brand[o] != brand && !NotSellable.Contains(d.Brand[o]))
                .OrderBy(o => d.Brand[o], StringComparer.OrdinalIgnoreCase).ThenBy(o => d.Number[o], StringComparer.Ordinal)
                .Where(o => seen.Add(d.Brand[o].ToUpperInvariant() + "|" + Data.Clean(d.Number[o]))).ToList();
        }
        public static string Compact(Data d, int p, Data.Xref x, string stock) {
            var sb = new StringBuilder();
            string brand = d.Brand[p];
            sb.AppendLine(brand.ToUpperInvariant() + "  " + d.Number[p]);
            // Falls back to the main part's name when this part has none.
            string name = d.TrName(d.Name[p] ?? d.Name[x.Main] ?? "");
            if (name != "") sb.AppendLine(name);
            int latest = d.Latest(x.Main);
            // A newest line appears only when the latest part differs from both the main part and
            // the shown part.
            if (latest != x.Main && latest != p) sb.AppendLine(L.F("cmpNewest", d.Brand[latest].ToUpperInvariant() + "  " + d.Number[latest]));
            if (!string.IsNullOrEmpty(stock)) sb.AppendLine(L.F("cmpStock", stock));
            var group = SameBrand(d, p, x).Select(n => new KeyValuePair<string, string>(brand.ToUpperInvariant(), n))
                .Concat(OtherBrands(d, p, x).Select(o => new KeyValuePair<string, string>(d.Brand[o].ToUpperInvariant(), d.Number[o]))).ToList();
            sb.AppendLine();
            if (group.Count == 0) {
                sb.AppendLine(L.T("cmpNone"));
            } else {
                sb.AppendLine(L.F("cmpXrefs", group.Count));
                // The brand column is as wide as the longest key, capped at 24, plus two spaces;
                // with keys "CAT" and "CUMMINS" width is 9. Longer keys get just two spaces.
                int width = Math.Min(24, group.Max(r => r.Key.Length)) + 2;
                foreach (var row in group)
                    sb.AppendLine((row.Key.Length <= width - 2 ? row.Key.PadRight(width) : row.Key + "  ") + row.Value);
            }
            sb.AppendLine();
            sb.Append(L.T("cmpFull"));
            return sb.ToString();
        }
    }
}
