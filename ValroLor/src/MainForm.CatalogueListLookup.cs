/*
 * Matches engine applications and pasted part lists against the selected brand's catalogue and
 * shows the results in the finder list views. For list lines the catalogue does not know, it falls
 * back to other brands' cross-reference sources. A batch run stores its rows together with the
 * session and brand that produced them. Export uses those rows only while that session and brand
 * are still current. Read access is checked again around each long step, and a failed or revoked
 * run leaves the batch cleared.
 */
namespace ValroLor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;
    using System.IO;
    using System.Text.RegularExpressions;

    public partial class MainForm
    {
        // Brand-filtered applications for the selected engine family and model.
        void RefreshCatalogueApplications()
        {
            // Nothing happens until the finder is ready and selected, reading is allowed, and the
            // results list has been built.
            if (!consistentFinderReady || !CatalogueFinderSelected || !FinderReadAllowed || catalogueApplicationResults == null)
                return;
            // Hyundai has its own machine-control view, so the application list below is neither
            // cleared nor filled for it.
            if (HyundaiSelected) { EnsureFinderCatalogue(); RefreshHyundaiMachineControl(); return; }
            EnsureFinderCatalogue();
            catalogueApplicationResults.Items.Clear();
            // The list is already empty here, so a catalogue that could not be loaded simply shows
            // no applications.
            if (finderCatalogSession == null)
                return;
            // Losing access during the query raises UnauthorizedAccessException; the catch
            // refreshes the access state instead of letting the error escape.
            try
            {
                // The first selected brand flag wins; with none set, the finder scope is used, and
                // "VOLVO" only when the scope is null.
                string brand = DeutzSelected ? "DEUTZ" : CaterpillarSelected ? "CATERPILLAR"
                    : BoschSelected ? "BOSCH" : PerkinsSelected ? "PERKINS" : FinderScope ?? "VOLVO";
                EngineIdentity identity = CatalogueEngineContext(brand);
                // The session is copied to a local so that a reload during the query can be
                // spotted by reference comparison before results are shown.
                var session = finderCatalogSession;
                if (session == null) return;
                // At most 500 parts come back; whether candidate evidence counts follows the
                // checkbox.
                var results = session.ApplicationParts(
                    FinderScope, identity.Family, identity.Model,
                    finderIncludeCandidates.Checked, 500);
                // A typed serial drops the parts whose recorded applications all lie outside it.
                if (identity.Serial != "") results = results.Where(p => session.Catalog.Assess(p.Id, new EngineIdentity { Family = identity.Family, Model = identity.Model, Serial = identity.Serial }).Status != "outside_recorded_scope").ToList();
                // If access was withdrawn or the session was replaced meanwhile, the results are
                // stale and the list is left untouched.
                if (!FinderReadAllowed || !ReferenceEquals(session, finderCatalogSession))
                    return;
                // Updates are batched; the finally block always resumes painting even if adding an
                // item throws.
                catalogueApplicationResults.BeginUpdate();
                try
                {
                    foreach (var part in results)
                        catalogueApplicationResults.Items.Add(new ListViewItem(new[] { part.Brand, part.DisplayNumber, part.Name })
                        { Tag = part });
                }
                finally { catalogueApplicationResults.EndUpdate(); }
                catalogueApplicationHint.Text = results.Count == 0
                    ? Cf("noBrandApplications")
                    : Cf("applicationHint") + " " + ConsistentFinderText.F("matches", results.Count);
                // The first part is selected and shown with the engine identity, so its detail
                // reflects the typed family, model and serial. With no results, the selection is
                // cleared only while tab tm is open.
                if (results.Count > 0)
                {
                    catalogueApplicationResults.Items[0].Selected = true;
                    ShowCatalogueFinderPart(results[0], identity);
                }
                else if (ReferenceEquals(tabs.SelectedTab, tm))
                    ClearConsistentFinderSelection();
            }
            catch (UnauthorizedAccessException) { RefreshConsistentFinderAccess(); }
        }

        void ApplyCatalogueApplicationsLanguage()
        {
            if (catalogueMachinePanel == null) return;
            // The key order must match the indexes of catalogueEngineLabels: 0 family, 1 model, 2
            // serial.
            string[] engineKeys = { "family", "model", "serial" };
            for (int index = 0; index < engineKeys.Length; index++)
                catalogueEngineLabels[index].Text = Cf(engineKeys[index]);
            catalogueFindApplications.Text = Cf("findApplications");
            catalogueApplicationHint.Text = Cf("applicationHint");
            SetColumns(catalogueApplicationResults, new[] { "colBrand", "colNumber", "colName" });
            // Item 0 of each engine combo is the "all" entry, so only that entry is relabeled, and
            // only when the combo has items.
            foreach (ComboBox combo in new[] { catalogueEngineFamily, catalogueEngineModel })
                if (combo.Items.Count > 0) combo.Items[0] = Cf("all");
        }

        /// <summary>
        /// Shows the detail of the selected batch row; an other-brand hit takes precedence over a
        /// catalogue part.
        /// </summary>
        void SelectCatalogueBatchPart()
        {
            if (!CatalogueFinderSelected)
                return;
            if (!FinderReadAllowed || listView.SelectedItems.Count == 0)
            {
                ClearConsistentFinderSelection();
                return;
            }
            var batchRow = listView.SelectedItems[0].Tag as CatalogueBatchRow;
            if (batchRow != null && batchRow.Other != null)
            {
                ShowOtherBrandListRow(batchRow.Other);
                return;
            }
            if (batchRow != null && batchRow.Part != null)
            {
                ShowCatalogueFinderPart(batchRow.Part, null);
                return;
            }
            // Separator rows, unknown numbers and items whose tag is not a batch row all end with
            // an empty detail.
            ClearConsistentFinderSelection();
        }

        static List<CatalogueBatchRow> FindCatalogueBatch(BrandFinderSession session,
            string[] lines, string scope, string family, bool candidates)
        {
            // Passing null for both other sources and pack means only the in-brand catalogue is
            // searched.
            return FindCatalogueBatch(session, lines, scope, family, candidates, null, null);
        }

        // Catalogue first; a number the in-brand catalogue does not know is then matched across every
        // imported brand's X-Ref export, so one manufacturer's unit resolves to a known part-index number.
        static List<CatalogueBatchRow> FindCatalogueBatch(BrandFinderSession session,
            string[] lines, string scope, string family, bool candidates,
            List<OtherBrandSource> others, Data pack)
        {
            var rows = new List<CatalogueBatchRow>();
            // Counts only untagged lines, so after a "#5" line the next untagged line gets number
            // 1.
            int generated = 0;
            // Input beyond 20000 lines is ignored.
            for (int source = 0; source < lines.Length && source < 20000; source++)
            {
                // Access is checked on every line so that a revocation is noticed during long
                // lists.
                string raw = lines[source]; RequireFinderRead();
                if (String.IsNullOrWhiteSpace(raw)) continue;
                string text = raw, no = "";
                // A "#n<TAB>" prefix carries the line number, e.g. "#7\tAB12345 filter" gives No
                // "7" and text "AB12345 filter".
                var line = Regex.Match(text, @"^#(\d{1,5})\t");
                if (line.Success) { no = line.Groups[1].Value; text = text.Substring(line.Length); }
                if (no == "") no = (++generated).ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Lines beginning with an em dash and a tab are kept as rows with an empty request
                // and are never searched.
                if (text.StartsWith("—\t", StringComparison.Ordinal)) { rows.Add(new CatalogueBatchRow { SourceLine = source, No = no, Raw = text, Asked = "" }); continue; }
                // Tab-separated cells are trimmed and empty cells dropped; a line of only tabs and
                // spaces yields no row.
                string[] cells = text.Split('\t').Select(c => c.Trim()).Where(c => c != "").ToArray();
                if (cells.Length == 0) continue;
                string asked = cells[0]; List<CatalogPart> matches = null;
                // The first cell is always tried, and other cells only if they contain a digit and
                // are at least 5 long. For "Filter\tAB123\tx9" the alternatives are "Filter" then
                // "AB123". The first alternative with any hit wins, capped at 25 parts.
                foreach (string alternative in cells.Where((c, i) =>
                    i == 0 || c.Any(Char.IsDigit) && c.Length >= 5))
                {
                    // Over-long or control-character cells are skipped instead of being sent to
                    // the search.
                    if (alternative.Length > 512 || alternative.Any(Char.IsControl)) continue;
                    var found = session.Search(alternative, scope, family, candidates, 25);
                    if (found.Count == 0) continue;
                    asked = alternative; matches = found; break;
                }
                // The cross-brand fallback runs only when the catalogue found nothing and there is
                // at least one other source or a data pack.
                if (matches == null || matches.Count == 0)
                    if (others != null && others.Count > 0 || pack != null)
                    {
                        List<OtherBrandHit> hits = null;
                        foreach (string alternative in cells.Where((c, i) =>
                            i == 0 || c.Any(Char.IsDigit) && c.Length >= 5))
                        {
                            RequireFinderRead();
                            hits = FindInOtherBrands(alternative, others, pack, candidates);
                            if (hits.Count > 0) { asked = alternative; break; }
                        }
                        // Each hit becomes its own row, flagged ambiguous when there are several,
                        // and continue skips the unknown-row step below.
                        if (hits != null && hits.Count > 0)
                        {
                            foreach (var hit in hits)
                                rows.Add(new CatalogueBatchRow { SourceLine = source, No = no, Raw = text,
                                    Asked = asked, Other = hit, Ambiguous = hits.Count > 1 });
                            continue;
                        }
                    }
                // An unmatched line keeps its first cell as the request unless an alternative had
                // already matched.
                if (matches == null || matches.Count == 0) { rows.Add(new CatalogueBatchRow { SourceLine = source, No = no, Raw = text, Asked = asked }); continue; }
                // A line with several matches yields several rows sharing the same SourceLine.
                foreach (var part in matches)
                    rows.Add(new CatalogueBatchRow { SourceLine = source, No = no, Raw = text, Asked = asked, Part = part, Ambiguous = matches.Count > 1 });
            }
            return rows;
        }

        // Matches the whole list against the catalogue; a failure clears the batch.
        void RunCatalogueListLookup()
        {
            // The batch is cleared before running so an exception never leaves the previous list
            // looking current; the catch clears again to drop partial state.
            ClearCatalogueBatch();
            ClearConsistentFinderSelection();
            try { RunCatalogueListLookupCore(); }
            catch (Exception ex) { ClearCatalogueBatch(); ClearConsistentFinderSelection(); if (!FinderReadAllowed) RefreshConsistentFinderAccess(); else listSummary.Text = ex.Message; }
        }

        void RunCatalogueListLookupCore()
        {
            RequireFinderRead();
            EnsureFinderCatalogue();
            if (finderCatalogSession == null) return;
            var session = finderCatalogSession;
            // Inputs are captured up front so the batch works from a fixed snapshot of the list
            // and the filters.
            string[] lines = listBox.Lines;
            string scope = FinderScope, family = FinderFamily;
            bool candidates = finderIncludeCandidates.Checked;
            List<CatalogueBatchRow> rows = null;
            var otherBrandNotes = new List<string>();
            // Other brands' sessions are loaded only when some line contains a digit.
            List<OtherBrandSource> others = lines.Any(l => l.Any(Char.IsDigit))
                ? OtherBrandSessions(finderCurrentBrand, otherBrandNotes) : new List<OtherBrandSource>();
            Data pack = data;
            RequireFinderRead();
            // A session replaced while other brands were loading means the snapshot is stale, so
            // the run is abandoned.
            if (!ReferenceEquals(session, finderCatalogSession)) return;
            // rows is assigned inside the lambda handed to RunCatalogueBatch.
            RunCatalogueBatch(this, () => { rows = FindCatalogueBatch(session, lines, scope, family, candidates, others, pack); return session.Catalog; });
            RequireFinderRead();
            ClearConsistentFinderSelection();
            catalogueBatchRows.Clear(); catalogueBatchRows.AddRange(rows);
            // Export compares these two values with the current session and brand to decide
            // whether the stored rows are still valid.
            catalogueBatchSession = session; catalogueBatchBrand = finderCurrentBrand;
            // These parallel lists get exactly one entry per row, keeping their indexes aligned
            // with listView items; listHits is -1 for every batch row.
            listHits.Clear(); listOther.Clear(); listLines.Clear(); listAsked.Clear(); listNos.Clear(); listDescs.Clear();
            // Keys compare case-insensitively; duplicates are counted only for handoffs that
            // resolve to a single reference.
            var seen = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int duplicates = 0;
            listView.BeginUpdate();
            try
            {
                listView.Items.Clear();
                foreach (var row in rows)
                {
                    listHits.Add(-1); listLines.Add(row.Raw); listAsked.Add(row.Asked);
                    listNos.Add(row.No); listDescs.Add(row.Raw);
                    ListViewItem viewItem;
                    if (row.Other != null)
                    {
                        viewItem = OtherBrandListItem(row.No, row.Asked, row.Other, row.Ambiguous, row);
                    }
                    else
                    {
                        // Lists the part on the other end of each relation, skipping candidate
                        // evidence unless candidates are enabled, as distinct "Brand Number"
                        // texts.
                        string relations = row.Part == null ? "" : String.Join("; ", session.Catalog.Relations(row.Part.Id)
                            .Where(r => candidates || !r.Evidence.Candidate)
                            .Select(r => session.Catalog.Get(r.FromId == row.Part.Id ? r.ToId : r.FromId))
                            .Where(p => p != null).Select(p => p.Brand + " " + p.DisplayNumber).Distinct().ToArray());
                        var stock = row.Part == null ? null : CatalogueFinderStockItem(row.Part);
                        viewItem = new ListViewItem(new[] { row.No, row.Asked,
                            row.Part == null ? "" : row.Part.Brand,
                            row.Part == null ? "" : row.Part.DisplayNumber,
                            row.Part == null ? Cf("batchUnknown") : row.Part.Name + (row.Ambiguous ? " · " + Cf("batchAmbiguous") : ""),
                            "",
                            relations,
                            stock == null ? "" : Qty(stock.Qty) })
                        { Tag = row };
                    }
                    // The quantity column is appended last for both catalogue and other-brand
                    // rows.
                    viewItem.SubItems.Add(ListQuantityText(row.Raw, row.Asked));
                    listView.Items.Add(viewItem);
                    var handoff = CatalogueRequestLine(row);
                    if (handoff != null && !handoff.Several && MarkListDuplicate(seen, viewItem, handoff.Brand, handoff.Reference)) duplicates++;
                }
            }
            finally { listView.EndUpdate(); }
            var lineGroups = rows.GroupBy(r => r.SourceLine).ToList();
            int foundLines = lineGroups.Count(g => g.Any(r => r.Part != null || r.Other != null));
            listSummary.Text = ConsistentFinderText.F("batchSummary", lineGroups.Count, foundLines, lineGroups.Count - foundLines)
                + OtherBrandSummary(rows.Where(r => r.Other != null)
                    .Select(r => new KeyValuePair<string, OtherBrandHit>(r.SourceLine.ToString(System.Globalization.CultureInfo.InvariantCulture), r.Other)), otherBrandNotes)
                + (duplicates > 0 ? "  " + L.F("listDuplicates", duplicates) : "");
            if (rows.Count > 0)
            {
                listView.Items[0].Selected = true;
                SelectCatalogueBatchPart();
            }
            UpdateListRfqButton();
        }

        ImsItem CatalogueFinderStockItem(CatalogPart part)
        {
            // A stock item is offered only with read access, a loaded inventory, and both
            // plan-level and employee-level stock rights.
            if (!FinderReadAllowed || part == null || ims == null || !ims.Loaded
                || !PlanAccess.Has("stock") || !EmployeeAccess.Has("stock.read"))
                return null;
            string boschKey = BoschCatalog.CanonicalStockKey(part);
            if (boschKey != null)
            {
                // Take(2) is enough to test uniqueness: exactly one Bosch match is returned, while
                // none or several give null.
                var boschMatches = ims.Items.Values
                    .Where(item => BoschCatalog.MatchesStock(item, boschKey)).Take(2).ToList();
                return boschMatches.Count == 1 ? boschMatches[0] : null;
            }
            return UniqueManufacturerStockItem(part.Brand, part.DisplayNumber);
        }

        // The spare-part sheet: source numbers for identification, a quotation column for RFQ work,
        // and equivalence/supersession lines.
        List<string[]> CatalogueExportRows(bool request)
        {
            RequireFinderRead();
            EmployeeAccess.Require("data.export");
            var rows = new List<string[]>();
            rows.Add(request
                ? new[] { "Line", "Requested reference", "Brand", "Reference to quote", "Description", "Unit price", "Delivery", "Verification / source" }
                : new[] { "Line", "Requested reference", "Brand", "Reference", "Description", "Direct comparison", "Status / source", L.T("colQty") });
            // If the catalogue was reloaded or the brand switched since the batch ran, only the
            // header row is returned.
            if (!ReferenceEquals(catalogueBatchSession, finderCatalogSession) || catalogueBatchBrand != finderCurrentBrand)
                return rows;
            foreach (var result in catalogueBatchRows)
            {
                // The quotation sheet has no quantity column, so quantity is filled only for the
                // reference sheet.
                string quantity = request ? "" : ListQuantityText(result.Raw, result.Asked);
                if (result.Other != null)
                {
                    AddOtherHitExportRows(rows, result.No, result.Asked, result.Other, request, quantity);
                    continue;
                }
                if (result.Part == null)
                {
                    rows.Add(request
                        ? new[] { result.No, result.Asked, "", "", result.Raw, "", "", Cf("batchUnknown") }
                        : new[] { result.No, result.Asked, "", "", result.Raw, "", Cf("batchUnknown"), quantity });
                    continue;
                }
                var part = result.Part;
                // Only evidence URLs accepted by PublicFinderUrl are listed, each once.
                string sources = String.Join("; ", part.Evidence.Select(e => e.Url).Where(PublicFinderUrl).Distinct().ToArray());
                rows.Add(request
                    ? new[] { result.No, result.Asked, part.Brand, part.DisplayNumber, part.Name, "", "", Cf("candidateNote") + " " + sources }
                    : new[] { result.No, result.Asked, part.Brand, part.DisplayNumber, part.Name, "",
                        part.Status + " " + sources, quantity });
                foreach (var relation in finderCatalogSession.Catalog.Relations(part.Id))
                {
                    if (!finderIncludeCandidates.Checked && relation.Evidence.Candidate) continue;
                    var other = finderCatalogSession.Catalog.Get(relation.FromId == part.Id ? relation.ToId : relation.FromId);
                    if (other == null) continue;
                    // For a quotation, alternatives are offered for candidate, supplier-equivalent
                    // and same-as links, and for replaced_by only when this part is the one
                    // replaced. The reference sheet gets a comparison row for every relation kept
                    // by the candidate filter.
                    if (request && (relation.Kind == "candidate" || relation.Kind == "supplier_equivalent" || relation.Kind == "same_as" || (relation.Kind == "replaced_by" && relation.FromId == part.Id)))
                        rows.Add(new[] { result.No, result.Asked, other.Brand, other.DisplayNumber, part.Name, "", "", FinderRelationText(relation) + " — " + Cf("candidateNote") + " " + relation.Evidence.Url });
                    else if (!request)
                        rows.Add(new[] { result.No, result.Asked, part.Brand, part.DisplayNumber, part.Name,
                            other.Brand + " " + other.DisplayNumber,
                            FinderRelationText(relation) + " " + relation.Evidence.Url, "" });
                }
            }
            // Access is checked again after the rows are built, before they are handed back for
            // writing.
            RequireFinderRead();
            return rows;
        }
        void SaveCatalogueList(bool request)
        {
            RequireFinderRead();
            EmployeeAccess.Require("data.export");
            // An empty batch reports that there is nothing to save instead of opening the dialog.
            if (catalogueBatchRows.Count == 0) { listSummary.Text = L.T("invNothingToSave"); return; }
            using var dialog = new SaveFileDialog {
                RestoreDirectory = true,
                Filter = request ? "Excel (*.xlsx)|*.xlsx|PDF (*.pdf)|*.pdf" : "Excel (*.xlsx)|*.xlsx",
                DefaultExt = "xlsx", AddExtension = true, FileName = CatalogueListFileName(request)
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Rows are built only after the dialog is confirmed; a stale batch produces a file
            // holding only the header.
            var rows = CatalogueExportRows(request);
            bool pdf = false;
            // Only the quotation can be written as PDF; PriceRequestPath decides this from the
            // chosen filter index and the file name.
            string path = request ? PriceRequestPath(dialog.FileName, dialog.FilterIndex, out pdf) : dialog.FileName;
            RequireFinderRead();
            // Rights are checked again because they may have changed while the dialog was open.
            EmployeeAccess.Require("data.export");
            if (pdf)
            {
                // The eight column widths match the eight quotation headers; null cells become
                // empty and arrows are written as "->".
                PdfTable.Write(path, new[] { "REQUEST FOR QUOTATION", Cf("candidateNote") }, rows[0],
                    new float[] { 4, 10, 10, 13, 23, 9, 10, 21 },
                    rows.Skip(1).Select(r => new PdfTableRow {
                        Cells = r.Select(c => (c ?? "").Replace("→", "->")).ToArray() }).ToList(), "");
            }
            else InvoiceImport.WriteXlsx(path, new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string,
                System.Collections.Generic.List<string[]>>> { new System.Collections.Generic.KeyValuePair<string,
                System.Collections.Generic.List<string[]>>(request ? "Price request" : "References", rows) }, new int[1]);
            // Reports the file name, the number of batch rows and the number of exported rows
            // excluding the header.
            listSummary.Text = L.F("rfqSaved", Path.GetFileName(path), catalogueBatchRows.Count, rows.Count - 1);
        }
    }
}
