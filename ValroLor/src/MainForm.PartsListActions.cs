/*
 * Handles the parts-list actions of the main form: marking duplicate lines, normalising typed line
 * breaks, showing a compact part detail, fitting the hint box, showing the seller block, copying
 * the list, choosing a stock file and reading or writing settings. It also writes the
 * price-request sheet (PDF or Excel) and the per-invoice lookup workbook. Both writers walk
 * listHits by index and read the parallel lists listLines, listDescs, listAsked, listNos and
 * listOther at the same index, falling back to "" or null when a list is shorter. The save actions
 * first let the reviewed-import and catalogue savers take over, then call RequireFinderRead again
 * after the file dialog and before writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace ValroLor {

    public partial class MainForm : Form {

        // a duplicate marks its reference cell and tints the row; only the earliest line stays clean.
        private static bool MarkListDuplicate(Dictionary<string, string> firstLine, ListViewItem item, string brand, string reference) {
            // The key joins brand and reference, and firstLine maps it to the Text of the first
            // item passed in with that key, so which line counts as earliest depends on the order
            // of calls.
            string key = RfqStore.LineKey(brand, reference);
            string first;
            // The first sighting registers the key and reports no duplicate; only later sightings
            // reach the marking below.
            if (!firstLine.TryGetValue(key, out first)) { firstLine.Add(key, item.Text); return false; }
            // Sub-item 4 gets a suffix naming the first line, so the item needs at least five
            // sub-items.
            ListViewItem.ListViewSubItem marked = item.SubItems[4];
            marked.Text += "  · " + L.F("dupLine", first);
            item.BackColor = ListDuplicateBack;
            return true;
        }
        /// <summary>
        /// The regex tries "\r\n" before the single characters, so an existing CRLF is kept as one
        /// break; for example "a\nb\r\nc\rd" becomes "a\r\nb\r\nc\r\nd".
        /// </summary>
        internal static string ListBreaks(string text) { return Regex.Replace(text ?? "", @"\r\n|\r|\n", "\r\n"); }  // every break, LF or CR, typed or pasted

        // line breaks are shown and saved as CRLF (ListBreaks); the caret keeps its place.
        private static void NormalizeListBreaks(TextBox box) {
            string text = box.Text;
            // Text with no break characters needs no rewrite and returns without touching the
            // caret.
            if (text.IndexOf('\n') < 0 && text.IndexOf('\r') < 0) return;
            string fixedText = ListBreaks(text);
            // Text already in CRLF form returns here too, so setting Text does not reset the
            // selection.
            if (fixedText == text) return;
            int kept = Math.Min(box.SelectionStart, text.Length);
            // The caret is recomputed by normalising only the text before it; for "a\nb" with the
            // caret at 2, the prefix "a\n" becomes "a\r\n", so the caret moves to 3, just after
            // the break.
            int breaksBeforeCaret = ListBreaks(text.Substring(0, kept)).Length;  // a break being typed now has no partner yet
            box.Text = fixedText;
            // Clamped so the caret never points past the end of the rewritten text.
            box.SelectionStart = Math.Min(breaksBeforeCaret, fixedText.Length);
            box.SelectionLength = 0;
            box.ScrollToCaret();
        }
        private List<string> SameBrandXrefs(int p, Data.Xref x) {
            return PartsListXref.SameBrand(data, p, x);
        }
        private List<string> OtherBrandXrefs(int p, Data.Xref x) {
            // Each other-brand hit index is formatted as "brand number" for display.
            return PartsListXref.OtherBrands(data, p, x).Select(o => data.Brand[o] + " " + data.Number[o]).ToList();
        }
        /// <summary>
        /// Returns without changes when reading is not allowed, the catalogue finder is active,
        /// there is no data or the part number fails the trial check; otherwise it makes p the
        /// current part and sets compactShown.
        /// </summary>
        private void ShowCompact(int p) {
            if (!FinderReadAllowed) return;
            if (CatalogueFinderSelected || data == null) return;
            if (!TrialLookupAllowed(data.Number[p])) return;
            curPart = p;
            // One Analyze result feeds both the structured record and the compact text, so the two
            // views describe the same cross references.
            Data.Xref x = data.Analyze(p);
            SetStructuredFinderDetail(FinderDetailRecord.FromPack(data, p, x), PartsListXref.Compact(data, p, x, data.StockText(p, x)));
            UpdateLegacyFinderSources(p);
            UpdateFinderStockLabel();
            compactShown = true;
            RefreshFinderVariants();
        }

        // fit the hint answer to its actual wrapped text.
        private void FitHintList() {
            if (hintList == null) return;
            // Before the box has a width, the parent's client width is used; with neither, w is 0
            // and the next check returns.
            int w = hintList.Width > 0 ? hintList.Width : (hintList.Parent != null ? hintList.Parent.ClientSize.Width : 0);
            if (w <= 40) return;                                 // design size, not realised yet: resizing then would freeze it at a guess
            Size sz = hintList.GetPreferredSize(new Size(w, 0));
            // the preferred size alone can fall short once the answer wraps, so the wrapped text is measured too
            int measured = TextRenderer.MeasureText(hintList.Text ?? "", hintList.Font,
                new Size(w - hintList.Padding.Horizontal, 0),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl).Height + hintList.Padding.Vertical;
            // The taller of the preferred and measured heights plus 2 is used, never below 32; for
            // example, preferred 40 and measured 55 give 57.
            int fit = Math.Max(32, Math.Max(sz.Height, measured) + 2);
            // Height is set only when it changes, which avoids an extra layout pass.
            if (hintList.Height != fit) hintList.Height = fit;
        }
        private string SellerName() {
            return InvoiceImport.SellerName(lastSeller);
        }
        // put the quoting company on the clipboard as CRLF and show it in a small window.
        private void ShowSeller() {
            // With no seller text there is no window, just a note in the summary.
            if (lastSeller == "") { listSummary.Text = L.T("sellerNone"); return; }
            string block = InvoiceImport.Crlf(lastSeller);
            // The clipboard is skipped when ShotFile is set or Quiet is on, and a clipboard
            // failure is ignored so the window still opens.
            if (ShotFile == null && !Quiet.On) try { Clipboard.SetText(block); } catch (Exception) { }
            Form win = new Form { Text = L.T("sellerTitle"), Width = 620, Height = 380,
                StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
                Font = Font };
            // ShowDialog does not dispose the form it shows, so the finally block disposes it.
            try {
            TextBox txt = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                Dock = DockStyle.Fill, Text = block, Font = new Font(Font.FontFamily, 10) };
            FlowLayoutPanel row = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36,
                FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
            Button close = new Button { Text = L.T("btnCloseSeller"), AutoSize = true, DialogResult = DialogResult.Cancel };
            Button copy = new Button { Text = L.T("btnCopySeller"), AutoSize = true };
            // The note reads the "copied" text from the start because the block was already copied
            // on open.
            Label note = new Label { Text = L.T("sellerCopied"), AutoSize = true, ForeColor = Color.DarkGreen, Margin = new Padding(8, 8, 8, 0) };
            // The copy button copies the text box contents again and shows any clipboard error in
            // the note instead of throwing.
            copy.Click += (s, x) => { try { Clipboard.SetText(txt.Text); note.Text = L.T("sellerCopied"); } catch (Exception ex) { note.Text = ex.Message; } };
            // With right-to-left flow, the close button sits rightmost, then copy, then the note.
            row.Controls.Add(close); row.Controls.Add(copy); row.Controls.Add(note);
            win.Controls.Add(txt); win.Controls.Add(row);
            win.CancelButton = close;
            // The widest line of the block sets the width: longest plus scroll bar, window frame
            // and 24, kept between 620 and the smaller of 1000 and the screen width minus 40; for
            // example, 800 + 17 + 16 + 24 gives 857.
            int longest = block.Split(new[] { "\r\n" }, StringSplitOptions.None)
                .Select(x => TextRenderer.MeasureText(x, txt.Font, Size.Empty, TextFormatFlags.NoPrefix).Width).DefaultIfEmpty(0).Max();
            int cap = Math.Min(1000, Screen.FromControl(this).WorkingArea.Width - 40);
            win.Width = Math.Max(620, Math.Min(cap,
                longest + SystemInformation.VerticalScrollBarWidth + (win.Width - win.ClientSize.Width) + 24));
            Quiet.Place(win, this);
            win.ShowDialog(this);
            } finally { win.Dispose(); }
        }
        // a price-request sheet: the reference on the document plus its alternatives per line, quantity kept.
        // a PDF sheet when the file is ".pdf" or the dialog was set to PDF, otherwise an Excel workbook
        private void SavePriceRequest() {
            // When the reviewed-import saver handles the save it returns true and nothing more is
            // done here.
            if (SaveReviewedImportResults(true)) return;
            RequireFinderRead();
            if (CatalogueFinderSelected) { SaveCatalogueList(true); return; }
            if (data == null || listHits.Count == 0) { listSummary.Text = L.T("invNothingToSave"); return; }
            string path; bool pdf;
            // The default name uses the list source, or today's date when there is none.
            using (SaveFileDialog dlg = new SaveFileDialog { RestoreDirectory = true, Filter = "Excel (*.xlsx)|*.xlsx|PDF (*.pdf)|*.pdf",
                AddExtension = true, FileName = "Price request - " + (listSource != "" ? listSource : DateTime.Today.ToString("yyyy-MM-dd")) }) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                RequireFinderRead();
                // The typed extension or the chosen filter decides between PDF and Excel.
                path = PriceRequestPath(dlg.FileName, dlg.FilterIndex, out pdf);
            }
            try {
                string[] headers = { "No.", "Your reference", "Description / quantity (as on your document)", "Brand", "Reference to quote", "Unit price", "Availability / delivery", "Remarks" };
                List<PdfTableRow> rows = new List<PdfTableRow>();   // plain values; Shade and Bold mark the lead-in rows
                // done counts every list line; alternatives counts each added alternative row.
                int done = 0, alternatives = 0;
                for (int i = 0; i < listHits.Count; i++) {
                    int h = listHits[i];
                    // The description falls back to the raw line and then to "".
                    string desc = i < listDescs.Count ? listDescs[i] : (i < listLines.Count ? listLines[i] : ""), qty = i < listAsked.Count ? listAsked[i] : "";
                    string requestLineNumber = i < listNos.Count ? listNos[i] : "";
                    done++;
                    OtherBrandHit other = i < listOther.Count ? listOther[i] : null;
                    // A negative hit with an other-brand match gets its rows from
                    // AddOtherHitPriceRows; otherwise -2 and -3 get a label in the reference
                    // column, and any other negative value puts the quantity there.
                    if (h < 0 && other != null) alternatives += AddOtherHitPriceRows(rows, requestLineNumber, qty, desc, other);
                    else if (h < 0) rows.Add(new PdfTableRow { Cells = new[] { requestLineNumber, qty, desc, "", h == -2 ? "(no reference)" : h == -3 ? "(no part number)" : qty, "", "", "" }, Shade = true, Bold = true });
                    else {
                        // one row per cross reference (same stated number once), so the supplier can fill a price against each.
                        Data.Xref x = data.Analyze(h); string brand = data.Brand[h];
                        // seen starts with the cleaned numbers of the same-brand group so they are
                        // not listed again; same-brand entries use the cleaned number as key while
                        // other brands use "BRAND|number", so an equal number in another brand
                        // still gets its own row.
                        HashSet<string> seen = new HashSet<string>(x.Same.Select(o => Data.Clean(data.Number[o])));
                        List<KeyValuePair<string, string>> alts = new List<KeyValuePair<string, string>>();
                        foreach (string s in PartsListXref.SameBrand(data, h, x))
                            if (seen.Add(Data.Clean(s))) alts.Add(new KeyValuePair<string, string>(brand.ToUpperInvariant(), s));
                        foreach (int f in PartsListXref.OtherBrands(data, h, x))
                            if (seen.Add(data.Brand[f].ToUpperInvariant() + "|" + Data.Clean(data.Number[f]))) alts.Add(new KeyValuePair<string, string>(data.Brand[f].ToUpperInvariant(), data.Number[f]));
                        // The lead sentence names each distinct alternative brand once; with no
                        // alternatives it only asks to check the offered reference.
                        string lead = alts.Count == 0 ? ("Please check " + brand.ToUpperInvariant() + " " + data.Number[h] + ".")
                            : ("Please check " + brand.ToUpperInvariant() + " " + data.Number[h] + " and the alternatives below (" + string.Join(", ", alts.Select(a => a.Key).Distinct().ToArray()) + "): can you supply them?");
                        // The shaded bold lead row carries the description, the request and the
                        // reference marked "(as offered)".
                        rows.Add(new PdfTableRow { Cells = new[] { requestLineNumber, qty, (desc != "" ? desc + "\n" : "") + lead, brand.ToUpperInvariant(), data.Number[h] + "  (as offered)", "", "", "" }, Shade = true, Bold = true });
                        // Alternative rows repeat only the line number, so they read as one group
                        // under the shaded row.
                        foreach (var a in alts) { rows.Add(new PdfTableRow { Cells = new[] { requestLineNumber, "", "", a.Key, a.Value, "", "", "" } }); alternatives++; }
                    }
                }
                // A setting reads as "" when ims is null or the key is missing; otherwise its
                // trimmed value.
                string contactInformation = ""; Func<string, string> setting = k => { string v; return ims != null && ims.Settings.TryGetValue(k, out v) ? (v ?? "").Trim() : ""; };
                // Empty parts are dropped before joining with " - ", and the phone gets a "Tel "
                // prefix.
                contactInformation = string.Join(" - ", new[] { setting("company"), setting("address"), setting("phone") != "" ? "Tel " + setting("phone") : "", setting("email") }.Where(v => v != ""));
                string supplier = SellerName() ?? "";
                List<string> intro = new List<string> { "REQUEST FOR QUOTATION - ALTERNATIVE REFERENCES" };
                if (contactInformation != "") intro.Add("From: " + contactInformation);
                if (supplier != "") intro.Add("To: " + supplier);
                // The line and alternative counts come from the loop above.
                intro.Add("Your document: " + (listSource != "" ? listSource : "-") + "     Date: " + DateTime.Today.ToString("yyyy-MM-dd") + "     Lines: " + done + "     Alternative references: " + alternatives);
                intro.Add("Please quote your best unit price and delivery time for each reference below. The first (shaded) line of each group is the reference on your document; the lines under it are its cross references in the same brand and in other brands (genuine or equivalent). Leave the price blank when a reference is not available.");
                RequireFinderRead();
                // The eight widths match the eight headers; the last argument is the contact text
                // before its first " - ", or "" when there is no contact information.
                if (pdf) PdfTable.Write(path, intro.ToArray(), headers, new float[] { 4, 9, 27, 10, 13, 9, 13, 15 }, rows, contactInformation != "" ? contactInformation.Split(new[] { " - " }, StringSplitOptions.None)[0] : "");
                else {
                    // Each intro line becomes a one-cell row, followed by a blank row; with four
                    // intro lines the blank row is index 4 and tableStarts is 5, the header row
                    // passed to WriteXlsx.
                    var sheet = intro.Select(t => new[] { t }).ToList(); sheet.Add(new string[0]); int tableStarts = sheet.Count;
                    sheet.Add(headers); sheet.AddRange(rows.Select(r => r.Cells));
                    string name = path;
                    InvoiceImport.WriteXlsx(name, new List<KeyValuePair<string, List<string[]>>> { new KeyValuePair<string, List<string[]>>("Price request", sheet) }, new[] { tableStarts });
                }
                listSummary.Text = L.F("rfqSaved", Path.GetFileName(path), done, alternatives);
                // The saved file is opened only when ShotFile is unset and Quiet is off, and a
                // failure to open it is ignored.
                if (ShotFile == null && !Quiet.On) try { System.Diagnostics.Process.Start(path); } catch (Exception) { }
            } catch (Exception ex) { Quiet.Box(this, L.F("invSaveError", InvoiceImport.Reason(ex)), "Tellelio & Nordara Software", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        // a typed extension wins; otherwise the dialog's filter picks PDF or Excel.
        internal static string PriceRequestPath(string name, int filterIndex, out bool pdf) {
            name = name ?? "";
            if (name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) { pdf = true; return name; }
            if (name.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) { pdf = false; return name; }
            pdf = filterIndex == 2;
            return name + (pdf ? ".pdf" : ".xlsx");
        }
        private void OpenInvoice(string path) {
            OpenReviewedInvoice(path);
        }
        // one workbook per invoice: result sheet and the reference relations found
        private void SaveListXlsx() {
            // Like the price request, this hands over first to the reviewed-import saver and then
            // to the catalogue saver.
            if (SaveReviewedImportResults(false)) return;
            RequireFinderRead();
            if (CatalogueFinderSelected) { SaveCatalogueList(false); return; }
            if (data == null || listHits.Count == 0) { listSummary.Text = L.T("invNothingToSave"); return; }
            string path;
            using (SaveFileDialog dlg = new SaveFileDialog { RestoreDirectory = true, Filter = "Excel (*.xlsx)|*.xlsx", DefaultExt = "xlsx", AddExtension = true,
                FileName = (listSource != "" ? listSource + " - " : "") + L.T("colXrefs") + " " + DateTime.Today.ToString("yyyy-MM-dd") + ".xlsx" }) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                RequireFinderRead();
                path = dlg.FileName;
            }
            try {
                // Any write error is caught below and shown in a warning box instead of the saved
                // note.
                WriteListLookupXlsx(path);
                listSummary.Text = L.F("invSaved", Path.GetFileName(path));
                if (ShotFile == null && !Quiet.On) try { System.Diagnostics.Process.Start(path); } catch (Exception) { }
            } catch (Exception ex) { Quiet.Box(this, L.F("invSaveError", InvoiceImport.Reason(ex)), "Tellelio & Nordara Software", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        // the per-invoice list: the quoted number fully looked up (description, latest, cross refs), one row per related number
        private void WriteListLookupXlsx(string path) {
            RequireFinderRead();
            List<string[]> sheetResult = new List<string[]>();
            sheetResult.Add(new[] { L.T("colLineNo"), L.T("colInvoiceLine"), L.T("colInput"), L.T("colBrand"), L.T("colNumber"), L.T("colName"), L.T("colLatest"), L.T("colXrefsSame"), L.T("colAllXrefs"), L.T("colXrefCount"), L.T("colStock"), L.T("colQty") });
            List<string[]> sheetRelations = new List<string[]>();
            sheetRelations.Add(new[] { L.T("colLineNo"), L.T("colInput"), L.T("colNumber"), L.T("colName"), L.T("colRelation"), L.T("colBrand"), L.T("colNumber"), L.T("colName") });
            for (int i = 0; i < listHits.Count; i++) {
                int h = listHits[i];
                string line = i < listLines.Count ? listLines[i] : "", qty = i < listAsked.Count ? listAsked[i] : "";
                string requestLineNumber = i < listNos.Count ? listNos[i] : "";
                // Lines without a reference or part number get only their label in the name
                // column, with no quantity and no relations.
                if (h == -2 || h == -3) {
                    sheetResult.Add(new[] { requestLineNumber, line, "", "", "", L.T(h == -2 ? "noRef" : "noPartNo"), "", "", "", "", "", "" });
                    continue;
                }
                OtherBrandHit other = i < listOther.Count ? listOther[i] : null;
                // For an other-brand match, the same-brand column keeps alternatives whose brand
                // equals other.Brand, ignoring case, while the all column lists every alternative.
                if (h < 0 && other != null) {
                    List<string[]> alt = OtherHitAlternatives(other, false);
                    string oName = OtherHitName(other);
                    sheetResult.Add(new[] { requestLineNumber, line, qty, other.Brand, other.Number, oName, "",
                        string.Join("; ", alt.Where(a => string.Equals(a[0], other.Brand, StringComparison.OrdinalIgnoreCase)).Select(a => a[1]).ToArray()),
                        string.Join("; ", alt.Select(a => a[0] + " " + a[1]).ToArray()), alt.Count.ToString(), OtherHitStock(other), ListQuantityText(line, qty) });
                    foreach (string[] a in alt) sheetRelations.Add(new[] { requestLineNumber, qty, other.Number, oName, L.T("relEq"), a[0], a[1], "" });
                    continue;
                }
                // An unmatched line shows "not found" with a cross-reference count of "0".
                if (h < 0) { sheetResult.Add(new[] { requestLineNumber, line, qty, "", "", L.T("notFound"), "", "", "", "0", "", ListQuantityText(line, qty) }); continue; }
                Data.Xref x = data.Analyze(h);
                // lat is the latest number for the main part; when it differs from the main part,
                // a "newer" relation is written below.
                int lat = data.Latest(x.Main); string name = data.TrName(data.Name[x.Main] ?? "");
                // Equivalents are the one-to-one references minus the main part, so the count
                // excludes the part itself.
                List<int> eq = x.OneToOne.Where(o => o != x.Main).ToList();
                string same = string.Join("; ", SameBrandXrefs(h, x).ToArray()), all = string.Join("; ", eq.Select(o => data.Brand[o] + " " + data.Number[o]).ToArray());
                sheetResult.Add(new[] { requestLineNumber, line, qty, data.Brand[x.Main], data.Number[x.Main], name,
                    PartsListXref.LatestCumminsNumber(data, x.Main, lat),
                    same, all, eq.Count.ToString(), data.StockText(h, x), ListQuantityText(line, qty) });
                foreach (int o in x.Same.Where(o => o != x.Main)) sheetRelations.Add(new[] { requestLineNumber, qty, data.Number[x.Main], name, L.T("relSame"), data.Brand[o], data.Number[o], data.TrName(data.Name[o] ?? "") });
                if (lat != x.Main) sheetRelations.Add(new[] { requestLineNumber, qty, data.Number[x.Main], name, L.T("relNewer"), data.Brand[lat], data.Number[lat], data.TrName(data.Name[lat] ?? "") });
                foreach (int o in eq) sheetRelations.Add(new[] { requestLineNumber, qty, data.Number[x.Main], name, L.T("relEq"), data.Brand[o], data.Number[o], data.TrName(data.Name[o] ?? "") });
            }
            RequireFinderRead();
            InvoiceImport.WriteXlsx(path, new List<KeyValuePair<string, List<string[]>>> {
                new KeyValuePair<string, List<string[]>>(L.T("invSheetResult"), sheetResult),
                new KeyValuePair<string, List<string[]>>(L.T("invSheetXrefs"), sheetRelations),
                new KeyValuePair<string, List<string[]>>(L.T("invSheetSeller"), InvoiceImport.Crlf(lastSeller != "" ? lastSeller : L.T("sellerNone")).Replace("\r\n", "\n").Split('\n').Select(l => new[] { l }).ToList())
            }, null);
        }
        private void CopyList() {
            RequireFinderRead();
            if (listView.Items.Count == 0) return;
            try { Clipboard.SetText(PartsListCopyText()); listSummary.Text = L.T("copied"); }
            catch (Exception ex) { listSummary.Text = ex.Message; }
        }
        private string PartsListCopyText() {
            // Columns follow their display order, while cells are read by column.Index, so a
            // reordered view is copied as it is shown.
            List<ColumnHeader> columns = listView.Columns.Cast<ColumnHeader>().OrderBy(column => column.DisplayIndex).ToList();
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.AppendLine(string.Join("\t", columns.Select(column => column.Text).ToArray()));
            foreach (ListViewItem row in listView.Items) text.AppendLine(string.Join("\t", columns.Select(column => row.SubItems[column.Index].Text).ToArray()));
            return text.ToString();
        }
        private void ChooseStock() {
            if (data == null) return;
            using (OpenFileDialog dlg = new OpenFileDialog { RestoreDirectory = true, Title = L.T("stockTitle"), Filter = "CSV / Text|*.csv;*.txt|*.*|*.*" }) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The stock path is saved only after the file loads; a load error shows a message
                // and skips the refresh below.
                try { data.LoadStock(dlg.FileName); WriteSetting("stock", dlg.FileName); }
                catch (Exception ex) { Quiet.Box(ex.Message, "Tellelio & Nordara Software"); return; }
            }
            status.Text = StatusText();
            // The current part is shown again and the machine-part search reruns so both pick up
            // the new stock.
            if (curPart >= 0) Show(curPart);
            RunMachinePartSearch();
        }

        private static string SettingPath(string name) {
            // Each setting is its own text file, for example "ValroLor-stock.txt" under a BrivaDor
            // folder in the roaming application data.
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrivaDor"), "ValroLor-" + name + ".txt");
        }
        private static string ReadSetting(string name) {
            // A missing file or any read error gives "".
            try { string p = SettingPath(name); return File.Exists(p) ? File.ReadAllText(p).Trim() : ""; } catch (Exception) { return ""; }
        }
        private static void WriteSetting(string name, string value) {
            // The folder is created first; any write error is ignored.
            try { string p = SettingPath(name); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, value); } catch (Exception) { }
        }
    }
}
