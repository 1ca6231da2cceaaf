/*
 * Resolves pasted parts-list references against the installed additional catalogue sessions and
 * the legacy data pack. It turns the matches into grid rows, detail-pane text, price-request PDF
 * rows, export rows and request lines. FindInOtherBrands is the core lookup, and
 * FindListLineInOtherBrands retries it over the cells of a tab-separated row. The alternatives,
 * name and stock helpers feed every presentation path. PartsListRequestLines picks its source in
 * order: the reviewed import grid, then the catalogue-finder batch rows, then the parallel
 * listHits/listOther/listLines/listAsked lists, which are matched by index. The variant tabs load
 * their catalogue lazily and reload it when the data pack or the bundle files change.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Security.Principal;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Data.Odbc;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor {
public partial class MainForm : Form {
        // Finds the same reference in the non-Cummins catalogues while a parts list is being resolved.
        internal static List<OtherBrandHit> FindInOtherBrands(string reference, List<OtherBrandSource> sources, Data pack, bool candidates) {
            // The list is always returned and never null; rejected input simply yields it empty.
            List<OtherBrandHit> hits = new List<OtherBrandHit>();
            reference = (reference ?? "").Trim();
            // Input guard: the trimmed reference must be 1–512 characters, contain a digit and
            // contain no control character, so "ABC" or a blank cell returns no hits, while " 1234
            // " proceeds as "1234".
            if (reference.Length == 0 || reference.Length > 512 || !reference.Any(char.IsDigit) || reference.Any(char.IsControl)) return hits;
            // Union every installed non-Cummins OEM catalogue (Deutz, Volvo, ... and any added
            // later): each resolves by its own identifier surface.
            if (sources != null) foreach (OtherBrandSource source in sources) {
                // Null sources and sources without a session are skipped rather than failing the
                // whole lookup.
                if (source == null || source.Session == null) continue;
                // Each session search is capped at 25 results and receives the caller's candidates
                // flag unchanged.
                foreach (CatalogPart part in source.Session.Search(reference, null, null, candidates, 25)) {
                    // Loose search results are discarded: only parts with a validated number that
                    // SameReference accepts for this reference become hits.
                    if (part == null || part.UnvalidatedNumber || !MixedBrandResolver.SameReference(part, reference)) continue;
                    // the same subsidiary catalogue can be installed under more than one
                    // selection; never report or price the same article twice
                    if (hits.Any(h => ReferenceEquals(h.Session, source.Session) && h.Part.Id == part.Id)) continue;
                    // Null brand, number and name become "", so later code can concatenate and
                    // upper-case them without null checks.
                    hits.Add(new OtherBrandHit { Selector = source.Selector, Session = source.Session, Part = part,
                        Brand = part.Brand ?? "", Number = part.DisplayNumber ?? "", Name = part.Name ?? "" });
                }
            }
            if (pack != null) {
                // Legacy pack lookup; a negative index means the pack has no candidate for this
                // reference.
                int p = PartsListXref.Part(pack, reference);
                string key = Data.Clean(reference);
                // The pack candidate is kept only when its normalized or printed number cleans to
                // exactly the same key, so an approximate match from Part is not reported.
                if (p >= 0 && (pack.Norm[p] == key || Data.Clean(pack.Number[p]) == key)) {
                    string brand = pack.Brand[p] ?? "";
                    // A pack hit is dropped when any catalogue hit shares its brand family, e.g.
                    // catalogue brand "XYZ PRO" and pack brand "xyz" both reduce to "XYZ".
                    bool sameFamily = hits.Any(h => BrandFamily(h.Brand) == BrandFamily(brand));
                    // Legacy hits carry the pack index in LegacyPart and leave Session and Part
                    // null; the helpers below use that to tell the two kinds of hit apart.
                    if (!sameFamily) hits.Add(new OtherBrandHit { Selector = "Cummins", LegacyPart = p,
                        Brand = brand, Number = pack.Number[p] ?? "", Name = pack.Name[p] ?? "" });
                }
            }
            return hits;
        }
        // A whole tab-separated row may be resolvable even when its first column has
        // no catalogue match. OEM lists often start with item/code/pack columns.
        private static List<OtherBrandHit> FindListLineInOtherBrands(string raw, ref string q, List<OtherBrandSource> sources, bool candidates) {
            // The query itself is tried first against the catalogue sessions only, because the
            // pack argument is null.
            List<OtherBrandHit> hits = FindInOtherBrands(q, sources, null, candidates);
            if (hits.Count > 0) return hits;
            string[] sourceCells = (raw ?? "").Split('\t');
            // Cells are trimmed and empty cells removed, so the index below counts non-empty cells
            // only.
            string[] cells = sourceCells.Select(c => c.Trim()).Where(c => c != "").ToArray();
            for (int i = 0; i < cells.Length; i++) {
                // The first non-empty cell is always tried; later cells need a digit and at least
                // five characters, so "12" or "PACK" is skipped while "A1234" is searched.
                if (i > 0 && (!cells[i].Any(char.IsDigit) || cells[i].Length < 5)) continue;
                // A cell equal to the query, ignoring case, was already searched above.
                if (string.Equals(cells[i], q, StringComparison.OrdinalIgnoreCase)) continue;
                hits = FindInOtherBrands(cells[i], sources, null, candidates);
                // On success the matching cell replaces q through the ref parameter, so the caller
                // records the reference that actually resolved.
                if (hits.Count > 0) { q = cells[i]; return hits; }
            }
            // Reached only when every attempt failed, so the list is empty and q keeps its
            // original value.
            return hits;
        }
        // "VOLVO PENTA" is the same supplier family; do not treat its subbrand as another OEM row.
        private static string BrandFamily(string brand) {
            string upper = (brand ?? "").Trim().ToUpperInvariant();
            // The family is the text before the first space or hyphen, e.g. "ABC-PARTS" gives
            // "ABC"; a leading hyphen gives cut 0 and keeps the whole string.
            int cut = upper.IndexOfAny(new char[] { ' ', '-' });
            return cut > 0 ? upper.Substring(0, cut) : upper;
        }
        // A list written in one OEM system can still contain pure Cummins references or
        // other OEM references. Cummins rows and unrecognised names/codes stay silent;
        // only a digit-containing non-Cummins Deutz/Volvo reference triggers the scan.
        private bool PartsListNeedsOtherBrands(string[] lines) {
            // No scan is needed without a data pack or when InstalledOtherCatalogues reports no
            // catalogue for the legacy selector.
            if (data == null || InstalledOtherCatalogues("Cummins").Count == 0) return false;
            foreach (string rawLine in lines) {
                // Lines may start with a "#n" tab prefix of one to five digits; the prefix is
                // stripped and its presence is passed to LookupLine.
                Match prefixed = Regex.Match(rawLine ?? "", @"^#(\d{1,5})\t");
                string raw = prefixed.Success ? rawLine.Substring(prefixed.Length) : (rawLine ?? "");
                if (raw.StartsWith("—\t")) continue; // an invalid/empty cell is not a catalogue search
                string q; int p = PartsListXref.LookupLine(data, raw, prefixed.Success, out q);
                // One line suffices: the first line the pack cannot resolve whose query has a
                // digit returns true.
                if (p < 0 && q.Any(char.IsDigit)) return true;
            }
            return false;
        }
        // Cached and linked alternatives of an Other-Brand match; request mode keeps only
        // the equivalence-style links. Each entry: {brand, number, relation text}.
        private List<string[]> OtherHitAlternatives(OtherBrandHit hit, bool request) {
            List<string[]> alts = new List<string[]>();
            if (hit == null) return alts;
            if (hit.Session != null && hit.Part != null) {
                UnifiedPartCatalog catalog = hit.Session.Catalog;
                // While the checkbox does not exist yet, candidate relations are included by
                // default.
                bool includeCandidates = finderIncludeCandidates == null || finderIncludeCandidates.Checked;
                foreach (CatalogRelation relation in catalog.Relations(hit.Part.Id)) {
                    // With candidates excluded, a relation is skipped if its kind is candidate or
                    // its evidence is marked as a candidate.
                    if (!includeCandidates && (relation.Kind == "candidate" || relation.Evidence.Candidate)) continue;
                    // Relations are stored in either direction; the other endpoint is whichever id
                    // is not the hit's.
                    CatalogPart other = catalog.Get(relation.FromId == hit.Part.Id ? relation.ToId : relation.FromId);
                    if (other == null) continue;
                    // Request mode keeps candidate, supplier_equivalent and same_as, and keeps
                    // replaced_by only when the hit is the replaced side. Candidates still pass
                    // only if the checkbox allowed them.
                    if (request && relation.Kind != "candidate" && relation.Kind != "supplier_equivalent"
                        && relation.Kind != "same_as" && !(relation.Kind == "replaced_by" && relation.FromId == hit.Part.Id)) continue;
                    // The third element joins the relation text and the evidence URL with a space,
                    // so it can end in a space; consumers call Trim before showing it.
                    alts.Add(new[] { other.Brand ?? "", other.DisplayNumber ?? "", FinderRelationText(relation, catalog) + " " + relation.Evidence.Url });
                }
            } else if (hit.LegacyPart >= 0 && data != null && hit.LegacyPart < data.Number.Length) {
                int p = hit.LegacyPart;
                Data.Xref equivalents = data.Analyze(p);
                // The key is brand plus cleaned number across both loops, so a number found by
                // both is listed once, with the same-brand label.
                HashSet<string> sameNumber = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string number in PartsListXref.SameBrand(data, p, equivalents)) if (sameNumber.Add(hit.Brand + "|" + Data.Clean(number))) alts.Add(new[] { hit.Brand, number, L.T("relSame") });
                foreach (int q in PartsListXref.OtherBrands(data, p, equivalents)) if (sameNumber.Add(data.Brand[q] + "|" + Data.Clean(data.Number[q]))) alts.Add(new[] { data.Brand[q], data.Number[q], L.T("relEq") });
            }
            return alts;
        }
        private string OtherHitName(OtherBrandHit hit) {
            // Only legacy names go through TrName translation; catalogue names are shown as
            // stored.
            return hit.LegacyPart >= 0 && data != null ? data.TrName(hit.Name) : hit.Name;
        }
        private string OtherHitStock(OtherBrandHit hit) {
            // Legacy stock comes from the pack's own stock text; an index outside the current pack
            // gives "".
            if (hit.LegacyPart >= 0) return data == null || hit.LegacyPart >= data.Number.Length ? "" : data.StockText(hit.LegacyPart, data.Analyze(hit.LegacyPart));
            // Catalogue hits take stock from the matched stock item's quantity, or "" when there
            // is none.
            ImsItem item = CatalogueFinderStockItem(hit.Part);
            return item == null ? "" : Qty(item.Qty);
        }
        // Results-grid row for a list line resolved in another catalogue: brand + number, the
        // name, and a comparison the request PDF shows as the "as offered" row's alternatives.
        private ListViewItem OtherBrandListItem(string no, string asked, OtherBrandHit hit, bool several, object tag) {
            List<string[]> alts = OtherHitAlternatives(hit, false);
            // At most the first six alternatives appear as "brand number"; Distinct runs after
            // Take, so fewer may show, and "; ..." marks that more than six existed.
            string ref2 = string.Join("; ", alts.Take(6).Select(a => a[0] + " " + a[1]).Distinct().ToArray()) + (alts.Count > 6 ? "; ..." : "");
            string stock = OtherHitStock(hit);
            // The ambiguity marker is appended to the name column, and the sixth column is left
            // empty.
            ListViewItem lvi = new ListViewItem(new string[] { no, asked, hit.Brand, hit.Number, OtherHitName(hit) + (several ? " · " + Cf("batchAmbiguous") : ""), "", ref2, stock });
            lvi.Tag = tag;
            // Rows with any stock text are coloured dark green.
            lvi.ForeColor = stock != "" ? Color.DarkGreen : Color.Black;
            return lvi;
        }
        void ShowOtherBrandListRow(OtherBrandHit hit) {
            // The previous selection is cleared before the permission check, so a user without
            // read access is left with an empty selection.
            ClearConsistentFinderSelection();
            if (!FinderReadAllowed || hit == null) return;
            // Resetting curPart makes the variant refresh and the legacy pane treat no pack part
            // as selected.
            curPart = -1; compactShown = false;
            StringBuilder s = new StringBuilder();
            s.AppendLine(hit.Brand + "  " + hit.Number); s.AppendLine(OtherHitName(hit)); s.AppendLine();
            s.AppendLine(Cf("comparisons"));
            List<string[]> alts = OtherHitAlternatives(hit, false);
            // Legacy entries need the relation label prefixed; catalogue entries already hold
            // relation text and URL, trimmed of any trailing space.
            foreach (string[] a in alts) s.AppendLine(hit.LegacyPart >= 0 ? a[2] + ": " + a[0] + " " + a[1] : a[2].Trim());
            if (alts.Count == 0) s.AppendLine("—");
            s.AppendLine(); s.AppendLine(ConsistentFinderText.F("otherFound", hit.Selector));
            details.Text = s.ToString();
            // Remembering the hit lets later stock-label and command code act on this row.
            listOtherSelected = hit;
            UpdateFinderStockLabel();
        }
        // Shows the selected results row in the “Selected article” pane. Real parts use
        // their full Cummins/cross-reference pane; compact selections remain compact.
        void SelectPartsListRow(bool full) {
            if (listView.SelectedIndices.Count == 0) return;
            int j = listView.SelectedIndices[0];
            // A non-negative listHits entry is a pack part and takes precedence; the remembered
            // other-brand hit is cleared first.
            if (j < listHits.Count && listHits[j] >= 0) { listOtherSelected = null; if (full) Show(listHits[j]); else ShowCompact(listHits[j]); return; }
            // The lists are parallel by row index; a shorter list means no other-brand hit for
            // this row.
            OtherBrandHit other = j < listOther.Count ? listOther[j] : null;
            if (other != null) { ShowOtherBrandListRow(other); return; }
            if (!FinderReadAllowed) return;
            // A row with neither kind of hit leaves the pane with nothing selected.
            curPart = -1; compactShown = false;
            ClearConsistentFinderSelection();
            UpdateFinderStockLabel();
        }
        // "Also found in" summary for a list line resolved in other catalogues, plus the
        // catalogues whose full search is still being prepared.
        private static string OtherBrandSummary(IEnumerable<KeyValuePair<string, OtherBrandHit>> lineHits, List<string> preparing) {
            string s = "";
            // Hits are grouped by selector and the distinct line keys are counted, e.g. two hits
            // on line "A" and one on "B" in selector X give "X 2".
            string[] brands = lineHits.GroupBy(h => h.Value.Selector)
                .Select(g => g.Key + " " + g.Select(h => h.Key).Distinct().Count()).ToArray();
            if (brands.Length > 0) s += ConsistentFinderText.F("fromOthers", string.Join(", ", brands));
            // Catalogues still being prepared are appended after the found summary, so either part
            // can appear alone.
            if (preparing != null && preparing.Count > 0) s += ConsistentFinderText.F("othersPreparing", string.Join(", ", preparing.ToArray()));
            return s;
        }
        private int AddOtherHitPriceRows(List<PdfTableRow> rows, string no, string asked, string line, OtherBrandHit hit) {
            List<string[]> alts = OtherHitAlternatives(hit, true);
            string brandU = hit.Brand.ToUpperInvariant();
            // The prompt names each distinct upper-cased brand among the alternatives; with none,
            // it asks only about the offered number.
            string prompt = alts.Count == 0 ? "Please check " + brandU + " " + hit.Number + "." :
                "Please check " + brandU + " " + hit.Number + " and the alternatives below (" + string.Join(", ", alts.Select(a => a[0].ToUpperInvariant()).Distinct().ToArray()) + "): can you supply them?";
            // The header row is shaded and bold and puts the original line above the prompt when
            // the line is non-empty; alternative rows repeat only the item number.
            rows.Add(new PdfTableRow { Cells = new[] { no, asked, (line != "" ? line + "\n" : "") + prompt, brandU, hit.Number + "  (as offered)", "", "", "" }, Shade = true, Bold = true });
            foreach (string[] a in alts)
                rows.Add(new PdfTableRow { Cells = new[] { no, "", "", a[0].ToUpperInvariant(), a[1], "", "", "" } });
            // The returned count covers only the alternative rows, not the header row.
            return alts.Count;
        }
        private void AddOtherHitExportRows(List<string[]> rows, string no, string asked, OtherBrandHit hit, bool request, string quantity) {
            // Evidence URLs are filtered by PublicFinderUrl and de-duplicated; legacy hits have no
            // Part and so no URLs.
            string urls = hit.Part == null ? "" : string.Join("; ", hit.Part.Evidence.Where(e => e != null).Select(e => e.Url).Where(PublicFinderUrl).Distinct().ToArray());
            string status = ConsistentFinderText.F("otherRow", hit.Selector) + (urls != "" ? " " + urls : "");
            string name = OtherHitName(hit);
            // The two layouts differ: request rows put the status in the last column, reference
            // rows put it seventh and the quantity eighth.
            rows.Add(request ? new[] { no, asked, hit.Brand, hit.Number, name, "", "", status } : new[] { no, asked, hit.Brand, hit.Number, name, "", status, quantity });
            foreach (string[] a in OtherHitAlternatives(hit, request))
                rows.Add(request ? new[] { no, asked, a[0], a[1], name, "", "", a[2].Trim() } : new[] { no, asked, hit.Brand, hit.Number, name, a[0] + " " + a[1], a[2].Trim(), "" });
        }
        // Delivery files follow the chosen catalogues and request date.
        private string CatalogueListFileName(bool request) {
            HashSet<string> selectors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Rows with neither an other-brand hit nor a catalogue part add no selector.
            foreach (CatalogueBatchRow row in catalogueBatchRows)
                if (row.Other != null) selectors.Add(row.Other.Selector);
                else if (row.Part != null) selectors.Add(finderCurrentBrand);
            string date = DateTime.Today.ToString("yyyy-MM-dd");
            // With more than one selector the name carries only the date; with one or none, the
            // current finder brand precedes the date.
            return (request ? "Price request" : "References") + " - " + (selectors.Count > 1 ? date : finderCurrentBrand + " " + date);
        }
        internal static decimal ListLineQty(string line, string reference) {
            // The "#n" prefix and the first occurrence of the reference are removed, so digits
            // inside either are never read as a quantity.
            string s = Regex.Replace(line ?? "", @"^#\d{1,5}\t", "");
            if (!String.IsNullOrEmpty(reference)) { int k = s.IndexOf(reference, StringComparison.OrdinalIgnoreCase); if (k >= 0) s = s.Remove(k, reference.Length); }
            // Tokens are split on whitespace, ';' and '|', and only tokens of one to six digits
            // are kept.
            List<string> t = Regex.Split(s, @"[\s;|]+").Where(x => Regex.IsMatch(x, @"^\d{1,6}$")).ToList();
            // Exactly one numeric token is required. For example, "#3", tab, "AB12345", tab, "4"
            // yields 4, while "X 2 3" yields the default 1.
            if (t.Count != 1) return 1;
            decimal q = decimal.Parse(t[0], NumberStyles.None, CultureInfo.InvariantCulture);
            // NumberStyles.None accepts digits only, and a token of 0 falls back to 1.
            return q > 0 ? q : 1;
        }
        private static string ListQuantityText(string line, string reference) {
            // A blank reference gives an empty quantity text instead of the default 1.
            if (String.IsNullOrWhiteSpace(reference)) return "";
            return ListLineQty(line, reference).ToString(CultureInfo.InvariantCulture);
        }
        // A multiple result is shown as unresolved so the caller can ask for one exact row,
        // rather than hiding equally plausible variants under one guessed reference.
        private static ListRequestLine CatalogueRequestLine(CatalogueBatchRow row) {
            // Ambiguity is checked first, so an ambiguous row becomes a Several line even if
            // nothing was asked.
            if (row.Ambiguous) return new ListRequestLine { Several = true };
            if (String.IsNullOrWhiteSpace(row.Asked)) return null;
            decimal quantity = ListLineQty(row.Raw, row.Asked);
            if (row.Other != null) return new ListRequestLine { Brand = row.Other.Brand, Reference = row.Other.Number, Name = row.Other.Name, Qty = quantity };
            if (row.Part != null) return new ListRequestLine { Brand = row.Part.Brand ?? "", Reference = row.Part.DisplayNumber ?? "", Name = row.Part.Name ?? "", Qty = quantity };
            // Typed lines use the raw row as the name, with tabs turned into spaces and every
            // case-sensitive occurrence of the asked text removed.
            return new ListRequestLine { Reference = row.Asked.Trim(), Name = row.Raw.Replace('\t', ' ').Replace(row.Asked, "").Trim(), Qty = quantity, Typed = true };
        }
        // All request and CSV commands use these exact resolved records. Shared-variant warnings
        // remain because the customer may intentionally choose another compatible equivalent.
        private List<ListRequestLine> PartsListRequestLines() {
            var lines = new List<ListRequestLine>();
            // A reviewed import takes precedence over both other sources.
            if (reviewedImportResults != null && reviewedImportCatalog != null) {
                foreach (ListViewItem item in listView.Items) {
                    // The reviewed imported results grid is rebuilt sortable; use its underlying parser line.
                    ImportedPartLine line = item.Tag as ImportedPartLine;
                    if (line == null) continue;
                    // The requested quantity is accepted only above 0 and up to one billion;
                    // anything else becomes 1.
                    ImportedPartResolution resolution = line.Resolution; decimal requested = line.RequestedQuantity.HasValue && line.RequestedQuantity.Value > 0 && line.RequestedQuantity.Value <= 1000000000 ? line.RequestedQuantity.Value : 1;
                    // If the exact part id is not in the reviewed catalogue, the line falls
                    // through to the ambiguous and typed checks.
                    CatalogPart exact = resolution != null && resolution.State == "exact" ? reviewedImportCatalog.Get(resolution.SelectedPartId) : null;
                    if (exact != null) lines.Add(new ListRequestLine { Brand = exact.Brand ?? "", Reference = exact.DisplayNumber ?? "", Name = exact.Name ?? "", Qty = requested });
                    else if (resolution != null && resolution.State == "ambiguous") lines.Add(new ListRequestLine { Several = true });
                    else if (!String.IsNullOrWhiteSpace(line.Reference)) lines.Add(new ListRequestLine { Brand = (line.ReviewedBrand ?? "") != "" ? line.ReviewedBrand : line.ExplicitBrand ?? "", Reference = line.Reference.Trim(), Name = line.Description ?? "", Qty = requested, Typed = true });
                }
                return lines;
            }
            if (CatalogueFinderSelected) {
                // Batch rows from another session or brand produce no lines, so results that no
                // longer match the finder are not exported.
                if (!ReferenceEquals(catalogueBatchSession, finderCatalogSession) || catalogueBatchBrand != finderCurrentBrand) return lines;
                // Several rows can come from one source line; only the first row of each group
                // becomes a request line.
                foreach (IGrouping<int, CatalogueBatchRow> group in catalogueBatchRows.GroupBy(row => row.SourceLine)) {
                    ListRequestLine line = CatalogueRequestLine(group.First());
                    if (line != null) lines.Add(line);
                }
                return lines;
            }
            // The step size changes per row: a line whose hit matched three rows spans indices i
            // to i+2 and yields one Several line.
            int duplicates = 1;
            for (int i = 0; i < listHits.Count; i += duplicates) {
                string raw = i < listLines.Count ? listLines[i] : "";
                int p = listHits[i];
                OtherBrandHit other = i < listOther.Count ? listOther[i] : null;
                string asked = i < listAsked.Count ? listAsked[i] : "";
                // The step is set before the phantom-row skip, so skipped rows still advance the
                // loop correctly.
                duplicates = other == null ? 1 : other.MatchesOnInputLine;
                decimal requested = ListLineQty(raw, asked);
                if (p == -2) continue; // phantom continuation row of a multi-row reference
                if (duplicates > 1) lines.Add(new ListRequestLine { Several = true });
                else if (p >= 0 && data != null) { int m = data.Analyze(p).Main; lines.Add(new ListRequestLine { Brand = data.Brand[m] ?? "", Reference = data.Number[m] ?? "", Name = data.Name[m] ?? "", Qty = requested }); }
                else if (other != null) lines.Add(new ListRequestLine { Brand = other.Brand, Reference = other.Number, Name = other.Name, Qty = requested });
                else if (!String.IsNullOrWhiteSpace(asked)) lines.Add(new ListRequestLine { Reference = asked.Trim(), Name = (i < listDescs.Count ? listDescs[i] : ""), Qty = requested, Typed = true });
            }
            return lines;
        }
        private void UpdateListRfqButton() {
            if (listRfqBtn == null) return;
            bool visible = RfqReadAllowed;
            listRfqBtn.Visible = visible; listRfqBtn.Text = RfqText.T("addListToRequest");
            // The button is visible with read permission alone but is enabled only with write and
            // finder-read access and a non-empty grid.
            listRfqBtn.Enabled = visible && RfqWriteAllowed && FinderReadAllowed
                && listView != null && listView.Items.Count > 0;
        }
        private Button BuildListRfqButton() {
            listRfqBtn = new Button { Name = "listRfqBtn", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(90, 24), Height = 24, Margin = new Padding(3, 0, 3, 0), UseMnemonic = false };
            // Clicks go through RfqGuarded rather than calling RfqAddList directly.
            listRfqBtn.Click += delegate { RfqGuarded(RfqAddList); };
            // Building sets the initial visibility, text and enabled state immediately.
            UpdateListRfqButton();
            return listRfqBtn;
        }

        // Presentation only: replace the customer-facing cross-reference pane by two
        // panes of the same bounded right column, leaving the grid and all commands in place.
        private void BuildRelatedVariantDetails() {
            PartVariantsText.Init(); L.A("pv.baseDetails", "Part details", "Détails de la pièce", "Detalles de la pieza", "Teiledetails", "零件详情"); L.A("pv.noExactStock", "No exact branded stock record", "Aucun stock pour cette marque et référence", "Sin registro de esta marca y referencia", "Kein Bestand für diese Marke/Referenz", "无此确切品牌及编号的库存记录");
            finderVariantTabs = new TabControl { Name = "finderVariantTabs", Dock = DockStyle.Fill };
            TabPage baseTab = new TabPage { Text = L.T("pv.baseDetails"), Padding = new Padding(0) }, variantsTab = new TabPage { Text = L.T("pv.title"), Padding = new Padding(0) };
            // The existing details box is moved into the first tab, so code that writes
            // details.Text keeps working.
            split.Panel2.Controls.Remove(details);
            baseTab.Controls.Add(details);
            BuildStructuredFinderDetails(baseTab);
            // The view receives the catalogue loader, the part opener and the stock formatter as
            // callbacks, so the catalogue loads only when the view requests it.
            finderVariants = new RelatedVariantsView(LoadPartVariantCatalogue,
                OpenVariantPart, VariantStockText);
            variantsTab.Controls.Add(finderVariants);
            finderVariantTabs.TabPages.Add(baseTab); finderVariantTabs.TabPages.Add(variantsTab);
            split.Panel2.Controls.Add(finderVariantTabs);
            // A tab switch or a brand change both re-evaluate what the variants view should show.
            finderVariantTabs.SelectedIndexChanged += delegate { RefreshFinderVariants(); };
            brandBox.SelectedIndexChanged += delegate { RefreshFinderVariants(); };
        }
        private void ApplyRelatedVariantLanguage() {
            if (finderVariantTabs == null) return;
            // Indexes 0 and 1 are the two tabs created in BuildRelatedVariantDetails; the null
            // check covers the case where it has not run.
            finderVariantTabs.TabPages[0].Text = L.T("pv.baseDetails"); finderVariantTabs.TabPages[1].Text = L.T("pv.title");
            finderVariants.ApplyLanguage();
            ApplyStructuredFinderLanguage();
        }
        private void RefreshFinderVariants() {
            if (finderVariants == null) return;
            // In catalogue-finder mode the selected catalogue part drives the view; otherwise the
            // pack's curPart does.
            if (consistentFinderReady && CatalogueFinderSelected) {
                // Load the large cross-reference library only when its tab is actually opened.
                if (finderVariantTabs.SelectedIndex == 1 && FinderReadAllowed && !TrialCatalogue.IsActive && finderSelectedPart != null)
                    finderVariants.ShowPart(finderSelectedPart.Brand, finderSelectedPart.DisplayNumber, null);
                else finderVariants.ClearViews();
                return;
            }
            // The view is cleared when its tab is not active, no pack part is validly selected,
            // either other-brand selection flag is set, or the tp tab shows no part hits.
            if (finderVariantTabs.SelectedIndex != 1 || data == null || curPart < 0 || curPart >= data.Number.Length || DeutzSelected
                || VolvoSelected || (Object.ReferenceEquals(tabs.SelectedTab, tp) && partHits.Count == 0))
                finderVariants.ClearViews();
            else finderVariants.ShowPart(data.Brand[curPart], data.Number[curPart], null);
        }
        private void ResetPartVariantCatalogue() {
            // Clearing all three fields forces the next LoadPartVariantCatalogue call to rebuild.
            variantCatalogue = null; variantData = null; variantBundleStamp = null;
        }

        private static string VariantBundleStamp(string directory) {
            // The stamp is the directory plus each of the five file names, with length and UTC
            // write ticks when the file exists, so creating, deleting or rewriting one changes it.
            StringBuilder result = new StringBuilder(directory);
            foreach (string name in new[] { "sources.tsv", "mentions.tsv", "attributes.tsv", "relations.tsv", "research.tsv" }) {
                FileInfo file = new FileInfo(Path.Combine(directory, name));
                result.Append('|').Append(name); if (file.Exists) result.Append(':').Append(file.Length).Append(':').Append(file.LastWriteTimeUtc.Ticks);
            }
            return result.ToString();
        }

        // Loads the variant catalogue once and reloads it when the data or its bundle files change.
        private PartVariantCatalog LoadPartVariantCatalogue() {
            // Both access checks run on every call, including calls served from the cache.
            PlanAccess.Require("parts"); EmployeeAccess.Require("data.read");
            // Trial mode passes a null directory, so the stamp is null and the bundle files are
            // ignored.
            string directory = TrialCatalogue.IsActive ? null : PartVariantCatalog.DefaultDirectory;
            string stamp = directory == null ? null : VariantBundleStamp(directory);
            // The catalogue is rebuilt when none is cached, the data pack object was replaced, or
            // the bundle stamp changed.
            if (variantCatalogue == null || !Object.ReferenceEquals(variantData, data) || variantBundleStamp != stamp) {
                PartVariantCatalog loaded = PartVariantCatalog.Create(data, directory); variantCatalogue = loaded; variantData = data; variantBundleStamp = stamp;
            }
            return variantCatalogue;
        }
 }
}
