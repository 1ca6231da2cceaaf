/*
 * Drives two parts-finder views: parts that fit a chosen machine, and a pasted or dropped parts
 * list looked up line by line. For a machine, EngineSelected stores the machine and its header
 * text, then RecomputeFit builds fitRows from the engine family and the current plate.
 * FillCategories and RunMachinePartSearch then show category buttons and the filtered, sorted
 * rows. Clicking a category sets curCat and reruns both. RunListLookup fills the parallel lists
 * listHits, listLines, listAsked, listNos, listDescs and listOther so that index r in each matches
 * row r of listView, with negative listHits values marking rows that have no catalogue hit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Windows.Forms;
using System.Runtime.Serialization.Json;

namespace ValroLor {
public partial class MainForm : Form {
    /// <summary>
    /// With a null machine, the prompt is shown and both views are refreshed from the now empty
    /// fitRows, so the category panel clears. Otherwise the fixed header is built once into
    /// machText, so RecomputeFit can re-append the plate lines without rebuilding it.
    /// </summary>
    void EngineSelected(Machine m) {
        curMachine = m;
        fitRows = new List<Data.FitRow>();
        if (m == null) {
            machInfo.Text = L.T("pickModel");
            FillCategories();
            RunMachinePartSearch();
            return;
        }
        int g = m.Generation;
        // The header has three lines: make, model and years; the engine, plus emissions when not
        // blank; and the family with generation (only when g >= 0) and a joint-venture note, or a
        // maker-unknown or non-Cummins note when the family is blank.
        machText = m.Make + " " + m.Model + "   |   " + L.T("colYears") + ": " + m.Years + " (" + m.YearCheck + ")\r\n"
                 + L.T("colEngine") + ": " + m.EngineLabel + (m.Emissions == "" ? "" : "   |   " + m.Emissions) + "\r\n"
                 + (m.Family == ""
                   ? (m.MakerUnknown ? L.T("makerUnknown") : L.T("notCumminsEngine")) : L.T("colFamily") + ": " + m.Family + (g >= 0 ? "   |   " + Machine.GenName(g) : "")
                     + (m.Jv ? "   |   " + L.T("jvNote") : ""));
        RecomputeFit();
    }
    /// <summary>
    /// Parts come from the family's part list when the family is known to data.Family. Otherwise
    /// they come from the plate alone, and only if the plate is not empty. In every other case
    /// fitRows stays empty.
    /// </summary>
    void RecomputeFit() {
        Machine m = curMachine;
        fitRows = new List<Data.FitRow>();
        if (m == null) return;
        Data.Plate p = CurPlate();
        int[] fam;
        if (m.Family != "" && data.Family.TryGetValue(m.Family, out fam))
            fitRows = data.MachineParts(m, fam, p);
        else if (!p.Empty)
            fitRows = data.MachineParts(m, new int[0], p);
        // CPL and ESN info lines are appended to the header only when they are not blank.
        string cn = data.CplInfo(p.CplKey, m.Family);
        string en = data.EsnInfo(p, m);
        machInfo.Text = machText + (cn != "" ? "\r\n" + cn : "") + (en != "" ? "\r\n" + en : "");
        // The label height clamps the line count to 3..7. With a 15 px font, 5 lines give 5*15+8 =
        // 83 and 10 lines give 7*15+8 = 113.
        int lines = machInfo.Text.Split('\n').Length;
        int lineH = (int)Math.Ceiling((double)Font.GetHeight());
        machInfo.Height = Math.Max(3, Math.Min(7, lines)) * lineH + 8;
        FillCategories();
        RunMachinePartSearch();
    }
    /// <summary>
    /// Controls.Clear alone does not dispose the removed buttons, so each is disposed first. With
    /// no fit rows the panel is left empty.
    /// </summary>
    void FillCategories() {
        catPanel.SuspendLayout();
        foreach (Control c in catPanel.Controls) c.Dispose();
        catPanel.Controls.Clear();
        if (fitRows.Count == 0) { catPanel.ResumeLayout(); return; }
        Dictionary<int, int> counts = fitRows.GroupBy(r => r.Cat)
                                             .ToDictionary(g => g.Key, g => g.Count());
        // The lambda is declared before it is assigned. Each button's Tag holds its category, and
        // the selected category is drawn highlighted.
        Action<int, string, int> add = null;
        add = (int cat, string text, int n) => {
            Button b = new Button();
            b.Text = text + " (" + n + ")"; b.UseMnemonic = false;
            b.AutoSize = true; b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            b.Height = 23; b.Margin = new Padding(2);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Color.FromArgb(ReadableFairResults, 160, 190);
            b.Font = new Font(Font.FontFamily, 8);
            b.Tag = cat;
            b.BackColor = (cat == curCat) ? Color.FromArgb(40, 70, ReadableFairResults) : Color.White;
            b.ForeColor = (cat == curCat) ? Color.White : Color.Black;
            // A click stores the category and rebuilds the panel, so the highlight moves to the
            // clicked button before the list is searched again.
            b.Click += (s, e) => { curCat = (int)b.Tag; FillCategories(); RunMachinePartSearch(); };
            catPanel.Controls.Add(b);
        };
        // The "All" button (-1) always comes first, counting every fit row.
        add(-1, L.T("allCats"), fitRows.Count);
        // Each category index with rows gets its own button, except "other", which is merged below
        // with uncategorised rows.
        for (int cat = 0; cat < data.CatCode.Length; cat++) {
            int n;
            if (!counts.TryGetValue(cat, out n) || n == 0) continue;
            if (data.CatCode[cat] == "other") continue;
            add(cat, AdditionalUiLanguages.Select(data.CatName[cat], L.Cur), n);
        }
        // Uncategorised rows (Cat -1) and "other" rows share one button. For example, 3 other plus
        // 2 uncategorised rows show a count of 5. Without an "other" code, that button is tagged
        // -1 and labelled "?", so it acts as the All filter.
        int nOther, nBlank;
        counts.TryGetValue(-1, out nOther);
        int oi = Array.IndexOf(data.CatCode, "other");
        if (oi >= 0) counts.TryGetValue(oi, out nBlank); else nBlank = 0;
        if (nBlank + nOther > 0)
            add(oi >= 0 ? oi : -1, oi >= 0 ? AdditionalUiLanguages.Select(data.CatName[oi], L.Cur) : "?", nBlank + nOther);
        catPanel.ResumeLayout();
    }
    /// <summary>
    /// A blocked trial lookup clears the results and shows the pause text instead of searching.
    /// </summary>
    void RunMachinePartSearch() {
        if (!FinderReadAllowed) return;
        if (!TrialLookupAllowed(machPartBox.Text.Trim())) {
            machPartHits.Clear();
            machParts.Items.Clear();
            fitInfo.Text = TrialLookupPauseText();
            return;
        }
        // machPartHits is rebuilt in step with machParts, so hit i holds the part shown in list
        // row i.
        machPartHits = new List<int>();
        machParts.BeginUpdate();
        machParts.Items.Clear();
        string q = machPartBox.Text.Trim();
        string altName = null;
        fitInfo.Text = "";
        // Rows are listed only when a category has been chosen (curCat is not -2) or the query has
        // at least two characters. Shorter queries get no translated alternatives, and an empty
        // query yields no words.
        if (fitRows.Count > 0 && (curCat != -2 || q.Length >= 2)) {
            string[] words = q.ToLowerInvariant().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            List<List<string[]>> alts = q.Length >= 2 ? data.TranslateQuery(q, out altName) : null;
            int oi = Array.IndexOf(data.CatCode, "other");
            // "All" (-1) and no choice (-2) keep every category; "other" also keeps uncategorised
            // rows. Sort is best fit first, then category, translated name and number.
            var rows = fitRows.Where(r => (curCat < 0 || r.Cat == curCat || curCat == oi && r.Cat < 0) && Data.Match(data.Name[r.Part], words, alts))
                              .OrderByDescending(r => r.Fit).ThenBy(r => r.Cat).ThenBy(r => data.TrName(data.Name[r.Part])).ThenBy(r => data.Number[r.Part])
                              .ToList();
            // The plate counts lead the text only when some matched row reaches FitCpl. The four
            // fit-level counts always follow, taken over all matched rows.
            fitInfo.Text = (rows.Any(r => r.Fit >= Data.FitCpl) ? L.F("fitCountsPlate",
                rows.Count(r => r.Fit == Data.FitEsn), rows.Count(r => r.Fit == Data.FitCpl)) : "") +
                           L.F("fitCounts", rows.Count(r => r.Fit == Data.FitVerified), rows.Count(r => r.Fit == Data.FitPossible),
                               rows.Count(r => r.Fit == Data.FitVerify), rows.Count(r => r.Fit == Data.FitUnknown));
            // Only the first 400 sorted rows are listed, although the counts above cover every
            // matched row.
            foreach (Data.FitRow row in rows.Take(400)) {
                machPartHits.Add(row.Part);
                // The evidence column gets the source count appended, in brackets, when more than
                // one source backs the row.
                string ev = row.Evidence + (row.Sources > 1 ? "  [" + row.Sources + "]" : "");
                ListViewItem it = new ListViewItem(new string[] {
                    "", data.Number[row.Part], data.TrName(data.Name[row.Part]), ev,
                    data.EquivCount(row.Part).ToString(),
                    data.Stock.Count > 0 ? data.FinderStockText(row.Part, null) : ""
                });
                // The row's fit level is kept in Tag for later use by the list.
                it.Tag = row.Fit;
                machParts.Items.Add(it);
            }
        } else if (curMachine != null && fitRows.Count > 0) {
            fitInfo.Text = L.T("pickCat");
        }
        // The hint names the alternative search term when the query was translated.
        hint3.Text = altName != null ? L.F("searchAs", altName) : L.T("orPart");
        machParts.EndUpdate();
    }
    /// <summary>
    /// Builds the parts-list tab: the input box, the button bar, the result list and the hint. It
    /// wires each button and drag-drop onto the tab.
    /// </summary>
    void BuildListTab() {
        tl = new TabPage();
        hintList = new Label { Dock = DockStyle.Top, Height = 32, Padding = new Padding(2, 4, 2, 0) };
        listBox = new TextBox { Dock = DockStyle.Top, Height = ReadableFairDetails, Multiline = true, AcceptsReturn = true,
                                ScrollBars = ScrollBars.Vertical, Font = new Font("Courier New", 10) };
        // Line breaks are normalised on every edit, so the lookup can split the box into rows.
        listBox.TextChanged += delegate { NormalizeListBreaks(listBox); };
        FlowLayoutPanel p = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
                                                  Padding = new Padding(0, 3, 0, 3) };
        lookupBtn = new Button { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                 MinimumSize = new Size(90, 24), Height = 24, Margin = new Padding(2, 0, 3, 0) };
        copyBtn = new Button { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                               MinimumSize = new Size(90, 24), Height = 24, Margin = new Padding(3, 0, 3, 0) };
        openInvBtn = new Button { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                  MinimumSize = new Size(90, 24), Height = 24, Margin = new Padding(12, 0, 3, 0) };
        saveXlsBtn = new Button { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                  MinimumSize = new Size(90, 24), Height = 24, Margin = new Padding(3, 0, 3, 0) };
        rfqBtn = new Button { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                              MinimumSize = new Size(90, 24), Height = 24, Margin = new Padding(3, 0, 3, 0),
                              Font = new Font(Font, FontStyle.Bold) };
        sellerBtn = new Button { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                 MinimumSize = new Size(90, 24), Height = 24,
                                 Margin = new Padding(3, 0, 3, 0), Enabled = false };
        docsBtn = new Button { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                               MinimumSize = new Size(90, 24), Height = 24, Margin = new Padding(3, 0, 3, 0) };
        listSummary = new Label { AutoSize = true, Margin = new Padding(10, 5, 2, 0) };
        p.Controls.Add(lookupBtn);
        p.Controls.Add(copyBtn);
        p.Controls.Add(openInvBtn);
        p.Controls.Add(BuildPartListImageButton());
        p.Controls.Add(saveXlsBtn);
        p.Controls.Add(rfqBtn);
        p.Controls.Add(BuildListRfqButton());
        p.Controls.Add(sellerBtn);
        p.Controls.Add(docsBtn);
        p.Controls.Add(listSummary);
        lookupBtn.Click += delegate { RunListLookup(); };
        copyBtn.Click += delegate { CopyList(); };
        openInvBtn.Click += delegate { OpenInvoice(null); };
        saveXlsBtn.Click += delegate { SaveListXlsx(); };
        rfqBtn.Click += delegate { SavePriceRequest(); };
        sellerBtn.Click += delegate { ShowSeller(); };
        docsBtn.Click += delegate { ShowDossiers(SellerName(), lastInvoicePath); };
        // Nine columns are created. Column 8 receives the quantity sub-item that RunListLookup
        // appends last, and it is displayed third.
        listView = MakeList(9, new int[] { 40, 90, 80, 90, ReadableFairResults, 100, 220, 110, 65 });
        listView.Columns[8].DisplayIndex = 2;
        // The text box, list and tab page all accept file drops, and only the first dropped path
        // is used. BeginInvoke opens the file after the drop event has returned. Supported image
        // files go to the image reader, and any other file is opened as an invoice.
        foreach (Control c in new Control[] { listBox, listView, tl }) {
            c.AllowDrop = true;
            c.DragEnter += delegate(object s, System.Windows.Forms.DragEventArgs e) {
                e.Effect = e.Data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop)
                    ? System.Windows.Forms.DragDropEffects.Copy : System.Windows.Forms.DragDropEffects.None;
            };
            c.DragDrop += delegate(object s, System.Windows.Forms.DragEventArgs e) {
                string[] dropped = e.Data.GetData(System.Windows.Forms.DataFormats.FileDrop) as string[];
                if (dropped == null || dropped.Length == 0 || String.IsNullOrEmpty(dropped[0])) return;
                string path = dropped[0];
                BeginInvoke(new Action(delegate {
                    if (PartListImageInput.IsSupportedFile(path)) OpenPartListImage(path);
                    else OpenInvoice(path);
                }));
            };
        }
        tl.Resize += delegate { FitHintList(); };
        // A reviewed imported part takes precedence. Otherwise the selection goes to the catalogue
        // batch or to the parts-list row, and a double click passes true where a plain selection
        // passes false.
        listView.SelectedIndexChanged += delegate {
            if (SelectReviewedImportedPart(false)) return;
            if (CatalogueFinderSelected) SelectCatalogueBatchPart(); else SelectPartsListRow(false);
        };
        listView.DoubleClick += delegate {
            if (SelectReviewedImportedPart(true)) return;
            if (CatalogueFinderSelected) SelectCatalogueBatchPart(); else SelectPartsListRow(true);
        };
        // Docked controls are laid out from the last added, so the hint, text box and button bar
        // stack downward from the top in that order.
        tl.Controls.Add(listView);
        tl.Controls.Add(p);
        tl.Controls.Add(listBox);
        tl.Controls.Add(hintList);
    }
    /// <summary>
    /// Under a trial, any single disallowed line blocks the whole lookup and clears earlier
    /// results.
    /// </summary>
    void RunListLookup() {
        if (!FinderReadAllowed) return;
        ClearReviewedImportResults();
        if (TrialCatalogue.IsActive) {
            foreach (string raw in listBox.Lines)
                if (!TrialLookupAllowed(raw)) {
                    listView.Items.Clear();
                    listHits.Clear();
                    listOther.Clear();
                    ClearCatalogueBatch();
                    listSummary.Text = TrialLookupPauseText();
                    return;
                }
        }
        if (CatalogueFinderSelected) {
            RunCatalogueListLookup();
            return;
        }
        if (data == null) return;
        List<string> otherErrors = new List<string>();
        List<OtherBrandSource> others;
        // If access is revoked while the other-brand sessions are fetched, the exception is
        // swallowed and the lookup ends. Any other failure propagates.
        try {
            others = PartsListNeedsOtherBrands(listBox.Lines)
                ? OtherBrandSessions("Cummins", otherErrors)
                : new List<OtherBrandSource>();
        } catch (Exception) {
            if (!FinderReadAllowed) return;
            throw;
        }
        // Access, finder mode and data are checked again, since they may have changed during the
        // fetch.
        if (!FinderReadAllowed || CatalogueFinderSelected || data == null) return;
        // Candidates are included by default when the checkbox does not exist.
        bool candidates = finderIncludeCandidates == null || finderIncludeCandidates.Checked;
        List<KeyValuePair<string, OtherBrandHit>> sheetOther = new List<KeyValuePair<string, OtherBrandHit>>();
        listHits = new List<int>();
        listLines = new List<string>();
        listAsked = new List<string>();
        listNos = new List<string>();
        listDescs = new List<string>();
        listOther = new List<OtherBrandHit>();
        listOtherSelected = null;
        int row = 0, found = 0, miss = 0, withNums = 0, noNum = 0, dup = 0;
        listView.BeginUpdate();
        listView.Items.Clear();
        // Duplicate detection ignores case, so "abc1" and "ABC1" count as the same item.
        var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string raw in listBox.Lines) {
            string truth = raw, lineNo = "";
            // An optional "#n<tab>" prefix (1-5 digits) supplies the line number and is stripped.
            // For example, "#12<tab>AB 123" gives lineNo "12" and truth "AB 123". Unnumbered lines
            // take the next value of the row counter instead.
            var mNo = Regex.Match(raw, @"^#(\d{1,5})\t");
            if (mNo.Success) { lineNo = mNo.Groups[1].Value; truth = raw.Substring(mNo.Length); }
            // A leading em dash and tab marks a line with no reference. It is listed in orange
            // with hit -2 and counted as a miss.
            if (truth.StartsWith("—" + "\t")) {
                string description = truth.Substring("—".Length + 1).Replace('\t', ' ').Trim();
                if (lineNo == "") lineNo = (++row).ToString();
                listLines.Add(description);
                listAsked.Add("");
                listHits.Add(-2);
                listOther.Add(null);
                listNos.Add(lineNo);
                listDescs.Add(description);
                miss++;
                ListViewItem inactive = new ListViewItem(new string[] {
                    lineNo, "", "", "", L.T("noRef") + ": " + description, "", "", ""
                });
                inactive.ForeColor = Color.DarkOrange;
                listView.Items.Add(inactive);
                continue;
            }
            string q;
            // LookupLine returns the catalogue row, or a negative value, and the text actually
            // asked. An empty asked text means no part number was found.
            int hitRow = PartsListXref.LookupLine(data, truth, mNo.Success, out q);
            if (q == "") {
                // Header/blank rows continue to disappear, while a genuine
                // named/no-number request remains visible instead of becoming a
                // false clean pass (for example, a Battery row with no number).
                string description = truth.Replace('\t', ' ').Trim();
                // Header and blank lines are dropped. An unnumbered line with letters or digits is
                // kept with hit -3 and counted both as a miss and as a line without a number.
                if (!mNo.Success && description.Any(char.IsLetterOrDigit)) {
                    if (lineNo == "") lineNo = (++row).ToString();
                    listLines.Add(description);
                    listAsked.Add("");
                    listHits.Add(-3);
                    listOther.Add(null);
                    listNos.Add(lineNo);
                    listDescs.Add(description);
                    miss++;
                    noNum++;
                    ListViewItem noNumber = new ListViewItem(new string[] {
                        lineNo, "", "", "", L.T("noPartNo") + ": " + description, "", "", ""
                    });
                    noNumber.ForeColor = Color.DarkOrange;
                    listView.Items.Add(noNumber);
                }
                continue;
            }
            if (lineNo == "") lineNo = (++row).ToString();
            listLines.Add(truth.Replace('\t', ' ').Trim());
            listAsked.Add(q);
            listNos.Add(lineNo);
            // The description drops the first column when it contains the asked number and joins
            // the remaining non-blank columns. For example, "AB123<tab>Filter<tab>2" with q
            // "AB123" gives "Filter 2".
            listDescs.Add(string.Join(" ", truth.Split('\t').Where((c, j) =>
                j != 0 || c.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0)
                .Select(c => c.Trim()).Where(c => c != "").ToArray()));
            // Without a catalogue hit, the comparison brands are searched, which may rewrite q to
            // the matched form.
            if (hitRow < 0) {
                List<OtherBrandHit> otherHits = others.Count > 0
                    ? FindListLineInOtherBrands(truth, ref q, others, candidates)
                    : new List<OtherBrandHit>();
                if (otherHits.Count > 0) {
                    listAsked[listAsked.Count - 1] = q;
                    found++;
                    bool sawStock = false;
                    // The sheet label is the index in listHits of the first row added for this
                    // input line.
                    string sheetText = listHits.Count.ToString(CultureInfo.InvariantCulture);
                    // One list row is added per brand hit. For each extra hit, every parallel list
                    // is extended, so the index alignment with listView still holds.
                    for (int oi = 0; oi < otherHits.Count; oi++) {
                        if (oi > 0) {
                            // Preserve the input/description columns when one
                            // product row becomes several brand rows.
                            listLines.Add(listLines[listLines.Count - 1]);
                            listAsked.Add(q);
                            listNos.Add(lineNo);
                            listDescs.Add(listDescs[listDescs.Count - 1]);
                        }
                        otherHits[oi].MatchesOnInputLine = otherHits.Count;
                        listHits.Add(-1); // -1 = external reference, keeps rows aligned
                        listOther.Add(otherHits[oi]);
                        sheetOther.Add(new KeyValuePair<string, OtherBrandHit>(sheetText, otherHits[oi]));
                        ListViewItem orow = OtherBrandListItem(lineNo, q, otherHits[oi], otherHits.Count > 1, otherHits[oi]);
                        sawStock |= orow.SubItems[7].Text != "";
                        listView.Items.Add(orow);
                        // Duplicates are checked only when the line produced a single brand hit.
                        if (otherHits.Count == 1 && MarkListDuplicate(seen, orow, otherHits[oi].Brand,
                                otherHits[oi].Number)) dup++;
                    }
                    // A line counts once toward the stock total if any of its brand rows shows
                    // stock text in column 7.
                    if (sawStock) withNums++;
                } else {
                    // Nothing found anywhere: the row is shown in red with hit -1, and duplicates
                    // are detected by the asked text.
                    miss++;
                    listHits.Add(-1);   // -1 = comparison-brand search found nothing
                    listOther.Add(null);
                    ListViewItem nf = listView.Items.Add(new ListViewItem(new string[] {
                        lineNo, q, "", "", L.T("notFound"), "", "", "" }));
                    nf.ForeColor = Color.Firebrick;
                    if (MarkListDuplicate(seen, nf, "", q)) dup++;
                }
                continue;
            }
            found++;
            // The number, brand and name shown come from the analysed main part, which may differ
            // from the looked-up row.
            var a = data.Analyze(hitRow);
            int mainLatest = data.Latest(a.Main);
            List<string> same = SameBrandXrefs(hitRow, a);
            int otherCount = OtherBrandXrefs(hitRow, a).Count;
            // Up to six same-brand numbers are joined, then "; ..." when there are more, then the
            // other-brand count. For example, 8 same-brand numbers and 2 others give six numbers,
            // "; ..." and the plural note with 2.
            string xr = string.Join("; ", same.Take(6)) +
                        (same.Count > 6 ? "; ..." : "") +
                        (otherCount > 0 ? (same.Count > 0 ? "  " : "") + L.F(otherCount == 1 ? "moreBrand1" : "moreBrands", otherCount) : "");
            string st = data.StockText(hitRow, a);
            if (st != "") withNums++;
            listHits.Add(hitRow);
            listOther.Add(null);
            ListViewItem it = new ListViewItem(new string[] {
                lineNo, q, data.Brand[a.Main], data.Number[a.Main], data.TrName(data.Name[a.Main] ?? ""),
                PartsListXref.LatestCumminsNumber(data, a.Main, mainLatest), xr, st });
            // The row is green when stock text exists and black otherwise.
            it.ForeColor = st != "" ? Color.DarkGreen : Color.Black;
            if (MarkListDuplicate(seen, it, data.Brand[a.Main], data.Number[a.Main])) dup++;
            listView.Items.Add(it);
        }
        // The quantity is appended after the loop. This relies on listLines and listAsked holding
        // exactly one entry per listView row.
        for (int r = 0; r < listView.Items.Count; r++)
            listView.Items[r].SubItems.Add(ListQuantityText(listLines[r], listAsked[r]));
        listView.EndUpdate();
        // The total is found plus miss. The other-brand summary, no-number count and duplicate
        // count are appended when present.
        listSummary.Text = L.F("listSummary", found + miss, found, miss, withNums) +
            OtherBrandSummary(sheetOther, otherErrors) +
            (noNum > 0 ? "  " + L.F("listNoNumber", noNum) : "") +
            (dup > 0 ? "  " + L.F("listDuplicates", dup) : "");
        UpdateListRfqButton();
    }
}
}
