/*
 * Loads a list file as rows of text, lets the operator map its columns to the fields of a stock,
 * customer or price import, and shows a preview of the resulting changes. SpreadsheetSource hashes
 * the file with SHA-256 and reads it through InvoiceImport as a workbook, or parses it as
 * delimited text when no workbook is returned. It keeps the first non-blank row and the widest row
 * count, guesses header columns from a label table, and restores a per-layout mapping saved in the
 * store. SpreadsheetWizard rebuilds its column selectors when the mode or header choice changes,
 * and builds a new SpreadsheetPlan after every change. A virtual grid shows that plan, and Apply
 * returns OK only when the plan has ready rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Security.Cryptography;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Drawing.Printing;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Xml.Serialization;
using System.Runtime.Serialization.Json;

namespace ValroLor {
    // A decoded list sheet remains a candidate until the operator chooses its columns and agrees to
    // the exact normalized changes.
    internal sealed class SpreadsheetSource {
        /// <summary>
        /// Rows can differ in length, so callers read cells through Cell, which returns "" past a
        /// row's end.
        /// </summary>
        internal readonly List<List<string>> Rows;
        /// <summary>
        /// Parallel to Rows: the 1-based source line on which each record starts, shown in the
        /// preview's first column.
        /// </summary>
        internal readonly List<int> LineNumbers;
        /// <summary>
        /// Width is the largest cell count of any row. First is the index of the first row with a
        /// non-blank cell, used as the header or sample row.
        /// </summary>
        internal readonly int Width, First;
        /// <summary>
        /// Digest is the lowercase hex SHA-256 of the raw file bytes.
        /// </summary>
        internal readonly string Digest, Note;
        /// <summary>
        /// Null when InvoiceImport.ListRows returned nothing and the file was parsed as delimited
        /// text.
        /// </summary>
        private readonly InvoiceImport.ListRead workbook;
        private readonly string sourceName;

        /// <summary>
        /// Keys have the form "field|normalizedlabel". The field prefix lets one label, such as
        /// "name", belong to both the name and customer groups without one entry overwriting the
        /// other.
        /// </summary>
        private static readonly Dictionary<string, string> Headers = BuildHeaders();

        /// <summary>
        /// Adds the built-in labels and the extra labels from SpreadsheetWords.All for each field,
        /// all passed through LabelKey, so "Part No." and "part no" both become "partno".
        /// </summary>
        private static Dictionary<string, string> BuildHeaders() {
            var groups = new Dictionary<string, string[]> {
                {"number", new[]{"reference","ref","part no","part number","part #","sku","référence pièce","número de pieza","Artikelnummer","零件号"}},
                {"quantity", new[]{"qty","qte","stock","on hand","unidades","Anzahl","库存数量"}},
                {"cost", new[]{"cost","unit purchase","purchase price","prix d’achat","precio de compra","Einkaufspreis","进价"}},
                {"price", new[]{"price","sale price","unit price","prix","precio","Preis","销售价格"}},
                {"location", new[]{"location","bin","shelf","casier","estante","Fach","仓位"}},
                {"name", new[]{"name","item","part name","description","nom","descripción","Bezeichnung","名称"}},
                {"customer", new[]{"name","customer","client","company","company name","société","cliente","empresa","Firma","Kunde","公司","名称"}},
                {"email", new[]{"email address","courriel","mail","correo","邮箱"}},
                {"phone", new[]{"tel","telephone","mobile","Telefonnummer","电话号码"}},
                {"address", new[]{"street address","dirección","Anschrift","通讯地址"}},
                {"nif", new[]{"NIF","tax id","tax number","identifiant fiscal","Steuernummer","税号"}}};
            var result = new Dictionary<string, string>();
            foreach (var group in groups)
                foreach (var label in group.Value.Concat(SpreadsheetWords.All(group.Key)))
                    result[group.Key + "|" + LabelKey(label)] = group.Key;
            return result;
        }

        internal static readonly string[] StockFields = new[] { "number", "quantity", "cost", "price", "location", "name" };
        internal static readonly string[] CustomerFields = new[] { "customer", "email", "phone", "address", "nif" };
        internal static readonly string[] PriceFields = new[] { "number", "price" };
        /// <summary>
        /// Any mode other than Prices or Customers gets the stock fields.
        /// </summary>
        internal static string[] Fields(SpreadsheetMode mode) {
            return mode == SpreadsheetMode.Prices ? PriceFields : (mode == SpreadsheetMode.Customers ? CustomerFields : StockFields);
        }
        /// <summary>
        /// A column of -1 (unmapped) or one beyond a short row yields "". The row index is not
        /// range-checked here.
        /// </summary>
        internal string Cell(int row, int col) {
            return col < 0 || col >= Rows[row].Count ? "" : (Rows[row][col] ?? "").Trim();
        }
        /// <summary>
        /// Uses the workbook's exact numeric cell value when it reports one. Otherwise it falls
        /// back to parsing the trimmed text.
        /// </summary>
        internal decimal Number(int row, int col) {
            decimal exact;
            return workbook != null && workbook.Exact(row, col, out exact) ? exact : ImsStore.ParseNumber(Cell(row, col));
        }
        internal SpreadsheetSource(string file) {
            sourceName = Path.GetFileName(file).ToLowerInvariant();
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 hash = SHA256.Create()) {
                // The digest covers the whole file and is computed from this stream, separately
                // from the path-based read below.
                Digest = Hex(hash.ComputeHash(stream));
                // The read is capped at 1000000 rows, and a truncated result throws instead of
                // importing part of the sheet.
                workbook = InvoiceImport.ListRows(file, 1000000, true);
                LineNumbers = new List<int>();
                if (workbook != null) {
                    if (workbook.Truncated) throw new InvalidDataException(SpreadsheetWords.Get("truncated"));
                    Rows = workbook.Rows;
                    // Workbook rows are numbered consecutively from 1.
                    for (int i = 0; i < Rows.Count; i++) LineNumbers.Add(i + 1);
                    Note = (string.IsNullOrEmpty(workbook.Sheet) ? "" : SpreadsheetWords.Get("sheet") + " · " + workbook.Sheet) + workbook.Note();
                } else {
                    // The delimited parser fills LineNumbers itself, because quoted line breaks
                    // can make records span several lines.
                    Rows = ReadDelimited(InvoiceImport.TextLines(file), LineNumbers);
                    Note = "";
                }
            }
            // FindIndex gives -1 both for an empty row list and for all-blank rows, so the Max
            // below never runs on an empty list.
            First = Rows.FindIndex(row => row.Any(value => !string.IsNullOrWhiteSpace(value)));
            if (First < 0) throw new InvalidDataException(SpreadsheetWords.Get("empty"));
            Width = Rows.Max(row => row.Count);
        }
        private static string Hex(byte[] bytes) {
            // For example, bytes 0A FF become "0A-FF" and then "0aff".
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Used to build the mapping file names from header layouts.
        /// </summary>
        internal static string Hash(string text) {
            using (SHA256 hash = SHA256.Create()) return Hex(hash.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }
        private static List<List<string>> ReadDelimited(string[] lines, List<int> numbers) {
            // With no non-blank line the seed is "", all counts stay zero, and tab is chosen.
            string seed = lines.FirstOrDefault(line => !string.IsNullOrWhiteSpace(line)) ?? "";
            // Quoted values may legally contain the candidate delimiters, so they are not counted
            // when the delimiter is chosen from the first non-blank line.
            char[] candidates = new[] { '\t', ';', '|', ',' };
            int[] counts = new int[candidates.Length];
            bool quoted = false;
            foreach (char ch in seed) {
                // A doubled quote toggles twice, so it leaves the quoted state unchanged.
                if (ch == '"') quoted = !quoted;
                else if (!quoted) {
                    int found = Array.IndexOf(candidates, ch);
                    if (found >= 0) counts[found]++;
                }
            }
            // Ties go to the earlier candidate in the order tab, semicolon, pipe, comma. For
            // example, "a;b,c;d" counts two semicolons and one comma, so ';' is chosen.
            char delimiter = candidates[Array.IndexOf(counts, counts.Max())];
            var rows = new List<List<string>>();
            var row = new List<string>();
            // Records can contain embedded line breaks inside quoted fields; each record keeps the
            // number of the line on which it starts.
            var cell = new StringBuilder(); quoted = false; int record = 1;
            for (int i = 0; i < lines.Length; i++) {
                var line = lines[i];
                for (int j = 0; j < line.Length; j++) {
                    char ch = line[j];
                    if (ch == '"') {
                        // Inside quotes, a doubled quote becomes one literal quote character.
                        if (quoted && j + 1 < line.Length && line[j + 1] == '"') { cell.Append('"'); j++; }
                        else if (quoted || cell.Length == 0) quoted = !quoted;
                        else cell.Append(ch);
                    } else if (ch == delimiter && !quoted) { row.Add(cell.ToString().Trim()); cell.Length = 0; }
                    else cell.Append(ch);
                }
                // A line that ends inside quotes continues the same cell on the next line, joined
                // by a space rather than a line break.
                if (quoted) cell.Append(' ');
                else {
                    // i + 2 is the 1-based number of the next line, where the next record starts.
                    row.Add(cell.ToString().Trim()); cell.Length = 0; rows.Add(row); numbers.Add(record);
                    row = new List<string>(); record = i + 2;
                    // This keeps the same 1000000-record limit as the workbook reader.
                    if (rows.Count > 1000000) throw new InvalidDataException(SpreadsheetWords.Get("truncated"));
                }
            }
            // Reaching the end of the file with a quote still open rejects the file.
            if (quoted) throw new InvalidDataException(SpreadsheetWords.Get("badcsv"));
            return rows;
        }
        private static string LabelKey(string s) {
            string normal = (s ?? "").Normalize(NormalizationForm.FormD);
            // FormD splits accented letters into a base letter plus a combining mark, and the
            // marks are not letters, so "Référence pièce" becomes "referencepiece". CJK characters
            // count as letters and are kept.
            return new string(normal.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }
        /// <summary>
        /// A single header cell that matches any label of any field in the mode is enough.
        /// </summary>
        internal bool SeemsHeader(SpreadsheetMode mode) {
            string[] keys = Fields(mode);
            return keys.Any(key => Rows[First].Any(value => Headers.ContainsKey(key + "|" + LabelKey(value))));
        }
        /// <summary>
        /// Without a header, fields take columns 0, 1, 2 in order, and fields beyond Width stay -1.
        /// With a header, a field gets a column only when exactly one header cell matches and no
        /// earlier field already took it. For example, Customers with headers "Name" and "Company"
        /// finds two customer matches and leaves customer unmapped.
        /// </summary>
        internal int[] Defaults(SpreadsheetMode mode, bool header) {
            var keys = Fields(mode);
            var result = Enumerable.Repeat(-1, keys.Length).ToArray();
            for (int i = 0; i < keys.Length; i++) {
                if (!header) { if (i < Width) result[i] = i; continue; }
                int[] matches = Enumerable.Range(0, Rows[First].Count).Where(col => Headers.ContainsKey(keys[i] + "|" + LabelKey(Cell(First, col)))).ToArray();
                if (matches.Length == 1 && !result.Contains(matches[0])) result[i] = matches[0];
            }
            return result;
        }
        internal string MappingFile(SpreadsheetMode mode, bool header) {
            // A header row keys the mapping by its normalized labels joined with U+001F, so any
            // file with the same headers reuses it. Without a header, the lowercased file name
            // plus Width is used.
            string layout = header ? string.Join("\x1f", Rows[First].Select(LabelKey)) : sourceName + "|" + Width.ToString(CultureInfo.InvariantCulture);
            // The "H" and "C" prefixes keep the two kinds of layout apart. The name keeps the
            // first 24 hex digits of the hash.
            return "import-columns-" + mode + "-" + Hash((header ? "H" : "C") + layout).Substring(0, 24) + ".txt";
        }
        /// <summary>
        /// A saved mapping is used only if the file has exactly two lines and the second holds one
        /// tab-separated index per field. Each index must be in -1..Width-1 and pass MappingError.
        /// The first line is not read here.
        /// </summary>
        internal int[] Mapping(ImsStore store, SpreadsheetMode mode, bool header) {
            string file = store.P(MappingFile(mode, header));
            try {
                if (File.Exists(file)) {
                    string[] lines = File.ReadAllLines(file);
                    string[] raw = lines.Length == 2 ? lines[1].Split('\t') : new string[0];
                    var parsed = new int[raw.Length];
                    // parsed[i] is filled inside the Select. All stops at the first failing index,
                    // and MappingError then never runs.
                    if (raw.Length == Fields(mode).Length && raw.Select((v, i) => int.TryParse(v, out parsed[i]) && parsed[i] >= -1 && parsed[i] < Width).All(ok => ok) && MappingError(mode, parsed) == null) return parsed;
                }
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
            // Invalid content, a missing file, or an IO or access error all fall back to guessed
            // defaults.
            return Defaults(mode, header);
        }
        /// <summary>
        /// Returns a SpreadsheetWords key or null. An entry of -1 means unmapped, and the first
        /// field (number or customer) is always required.
        /// </summary>
        internal static string MappingError(SpreadsheetMode mode, int[] map) {
            // Unlisted price columns may keep their stored values, but the item match and replacement
            // amount must still be chosen deliberately.
            if (map.Length != Fields(mode).Length || map[0] < 0 || (mode == SpreadsheetMode.Prices && map[1] < 0)) return "maprequired";
            // Several -1 entries are allowed, but a real column may be chosen once. For example,
            // {2, 2, -1} has two mapped entries and one distinct value, giving "dupcol".
            if (map.Where(col => col >= 0).Distinct().Count() != map.Count(col => col >= 0)) return "dupcol";
            return null;
        }
    }

    // Shared import wizard.  Choose the columns, preview every normalized change, then apply once.
    internal sealed class SpreadsheetWizard : Form {
        private readonly ImsStore store;
        private readonly SpreadsheetSource source;
        private readonly string warehouse;
        /// <summary>
        /// Maps each offered mode to its label. Mode relies on the combo items having been added in
        /// this dictionary's key order.
        /// </summary>
        private readonly Dictionary<SpreadsheetMode, string> allowed;
        private readonly ComboBox modes = new ComboBox();
        private readonly CheckBox header = new CheckBox(), receive = new CheckBox(), remember = new CheckBox(), problems = new CheckBox();
        private readonly TableLayoutPanel fields = new TableLayoutPanel();
        private readonly DataGridView grid = new DataGridView();
        private readonly Label status = new Label();
        private readonly Button apply = new Button();
        private readonly List<ComboBox> selectors = new List<ComboBox>();
        /// <summary>
        /// The rows the virtual grid currently indexes: all plan rows, or only those not ready when
        /// the filter is on.
        /// </summary>
        private List<SpreadsheetRow> visible = new List<SpreadsheetRow>();
        /// <summary>
        /// Set while code changes controls, so their change handlers do not start overlapping
        /// rebuilds or previews.
        /// </summary>
        private bool rebuilding;

        /// <summary>
        /// Null while the mapping is invalid or the plan failed to build. The caller reads it after
        /// OK.
        /// </summary>
        internal SpreadsheetPlan Plan { get; private set; }
        internal bool Remember { get { return remember.Checked; } }
        private SpreadsheetMode Mode { get { return allowed.Keys.ElementAt(modes.SelectedIndex); } }

        internal SpreadsheetWizard(ImsStore store, SpreadsheetSource source, SpreadsheetMode start, string file, string warehouse, IEnumerable<SpreadsheetMode> choices) {
            this.store = store; this.source = source; this.warehouse = warehouse;
            allowed = choices.ToDictionary(mode => mode, mode => W(mode == SpreadsheetMode.Prices ? "prices" : (mode == SpreadsheetMode.Stock ? "stock" : "customers")));
            Text = W("title") + " — " + Path.GetFileName(file);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; ShowInTaskbar = false;
            Size = new Size(1020, 710);
            MinimumSize = new Size(680, 550);
            AutoScaleMode = AutoScaleMode.Dpi;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 7 };
            Controls.Add(layout);
            // Row 4 holds the grid and takes all remaining height.
            for (int i = 0; i < 7; i++) layout.RowStyles.Add(i == 4 ? new RowStyle(SizeType.Percent, 100f) : new RowStyle(SizeType.AutoSize));
            var top = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
            layout.Controls.Add(top, 0, 0);
            top.Controls.Add(TextLabel(W("mode")));
            modes.Name = "sheetMode"; modes.DropDownStyle = ComboBoxStyle.DropDownList; modes.Width = 205;
            foreach (var value in allowed.Values) modes.Items.Add(value);
            top.Controls.Add(modes);
            header.Name = "sheetHeader"; header.Text = W("header"); header.AutoSize = true; top.Controls.Add(header);
            receive.Name = "sheetReceive"; receive.Text = W("receive"); receive.AutoSize = true; top.Controls.Add(receive);
            fields.Dock = DockStyle.Top; fields.AutoSize = true; fields.ColumnCount = 4;
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            layout.Controls.Add(fields, 0, 1);
            var note = TextLabel(source.Note); note.Visible = source.Note.Length > 0; layout.Controls.Add(note, 0, 2);
            problems.Text = W("filter"); problems.AutoSize = true; problems.Name = "sheetProblems"; layout.Controls.Add(problems, 0, 3);
            // In virtual mode the grid stores no values and asks GridValue for each visible cell.
            grid.Name = "sheetPreview"; grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.VirtualMode = true;
            grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.AllowUserToOrderColumns = false;
            grid.RowHeadersVisible = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.BackgroundColor = SystemColors.Window; grid.CellValueNeeded += GridValue;
            grid.CellFormatting += (sender, e) => {
                if (e.RowIndex >= 0 && e.RowIndex < visible.Count && e.ColumnIndex == 1) {
                    var row = visible[e.RowIndex];
                    // Result column colors: green for ready, gray for skipped, dark red for
                    // anything else.
                    e.CellStyle.ForeColor = row.Ready ? Color.DarkGreen : (row.Skipped ? SystemColors.GrayText : Color.DarkRed);
                }
            };
            layout.Controls.Add(grid, 0, 4);
            status.AutoSize = true; status.Padding = new Padding(0, 5, 0, 2); status.Name = "sheetCounts"; layout.Controls.Add(status, 0, 5);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, FlowDirection = FlowDirection.RightToLeft };
            layout.Controls.Add(buttons, 0, 6);
            var cancel = new Button { Text = W("cancel"), AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(cancel); CancelButton = cancel;
            // This check and the Enabled state set in ShowPreview both prevent closing with an
            // empty plan.
            apply.Name = "sheetApply"; apply.Text = W("apply"); apply.AutoSize = true; apply.Click += (s, e) => { if (Plan != null && Plan.Ready > 0) DialogResult = DialogResult.OK; };
            buttons.Controls.Add(apply);
            remember.Text = W("remember"); remember.AutoSize = true; remember.Checked = true; buttons.Controls.Add(remember);
            modes.SelectedIndexChanged += (s, e) => { if (!rebuilding) SelectMode(); };
            header.CheckedChanged += (s, e) => { if (!rebuilding) SelectColumns(); };
            receive.CheckedChanged += (s, e) => { if (!rebuilding) Preview(); };
            // The filter only changes which plan rows are shown, so it never rebuilds the plan.
            problems.CheckedChanged += (s, e) => ShowPreview();
            // This comes after all handlers are attached, so selecting the start mode runs
            // SelectMode and builds the first preview. A start mode not in choices falls back to
            // the first entry.
            int initial = Array.IndexOf(allowed.Keys.ToArray(), start); modes.SelectedIndex = Math.Max(0, initial);
        }
        private static Label TextLabel(string text) {
            return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(4, 5, 5, 4), UseMnemonic = false };
        }
        /// <summary>
        /// Runs with rebuilding set so the header and receive handlers do not run a rebuild here.
        /// SelectColumns is then called once explicitly. The receive option is shown only in Stock
        /// mode.
        /// </summary>
        private void SelectMode() {
            rebuilding = true;
            header.Checked = source.SeemsHeader(Mode);
            receive.Checked = false; receive.Visible = Mode == SpreadsheetMode.Stock;
            rebuilding = false;
            SelectColumns();
        }
        private static string ColumnName(int col) {
            string result = "";
            // Bijective base 26, like spreadsheet letters. Index 27 gives value 28, giving 'B'
            // then value 1, giving 'A', so the result is "AB".
            for (int value = col + 1; value > 0; value = (value - 1) / 26) result = (char)('A' + (value - 1) % 26) + result;
            return result;
        }
        private void SelectColumns() {
            rebuilding = true;
            fields.SuspendLayout();
            try {
                // Old selectors and labels are disposed before new ones are built for the current
                // mode.
                foreach (Control control in fields.Controls.Cast<Control>().ToArray()) control.Dispose();
                selectors.Clear();
                string[] keys = SpreadsheetSource.Fields(Mode);
                int[] map = source.Mapping(store, Mode, header.Checked);
                for (int i = 0; i < keys.Length; i++) {
                    // The asterisk marks the same fields that MappingError requires.
                    string label = W(keys[i]) + (i == 0 || (Mode == SpreadsheetMode.Prices && i == 1) ? " *" : "");
                    var box = new ComboBox { Name = "sheetColumn_" + keys[i], DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
                    box.Items.Add(W("unmapped"));
                    for (int c = 0; c < source.Width; c++) {
                        string sample = source.Cell(source.First, c);
                        // Samples come from the first non-blank row, cut to 52 characters plus an
                        // ellipsis when longer than 55.
                        if (sample.Length > 55) sample = sample.Substring(0, 52) + "…";
                        box.Items.Add(ColumnName(c) + (sample == "" ? "" : " · " + sample));
                    }
                    // Item 0 is "unmapped", so column c sits at index c + 1 and -1 maps to 0.
                    box.SelectedIndex = map[i] + 1;
                    box.SelectedIndexChanged += (s, e) => { if (!rebuilding) Preview(); };
                    selectors.Add(box);
                    // Fields are laid out two per row: even indexes in panel columns 0–1, odd
                    // indexes in 2–3.
                    int left = 2 * (i % 2);
                    fields.Controls.Add(TextLabel(label), left, i / 2);
                    fields.Controls.Add(box, left + 1, i / 2);
                }
            } finally { fields.ResumeLayout(true); rebuilding = false; }
            grid.RowCount = 0; grid.Columns.Clear();
            AddColumn(W("row"), 58); AddColumn(W("result"), 260);
            // Grid columns are row, result, then one per field in Mapping order, which GridValue
            // depends on.
            foreach (string key in SpreadsheetSource.Fields(Mode)) AddColumn(W(key), key == "customer" || key == "name" ? 160 : 116);
            if (Mode == SpreadsheetMode.Prices) AddColumn(W("priorprice"), 120);
            Preview();
        }
        private void AddColumn(string text, int width) {
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = text, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable });
        }
        private void Preview() {
            int[] map = selectors.Select(box => box.SelectedIndex - 1).ToArray();
            string error = SpreadsheetSource.MappingError(Mode, map);
            // Cleared first so that a failed build leaves no earlier plan behind to apply.
            Plan = null;
            if (error != null) status.Text = W(error);
            else {
                try {
                    Plan = new SpreadsheetPlan(source, store, Mode, header.Checked, map, receive.Checked, warehouse);
                    status.Text = SpreadsheetWords.Format("counts", Plan.Ready, Plan.Skipped, Plan.Rejected);
                } catch (Exception ex) { status.Text = ex.Message; }
            }
            ShowPreview();
        }
        private void ShowPreview() {
            // Unfiltered, visible is the plan's own row list.
            visible = Plan == null ? new List<SpreadsheetRow>() : (problems.Checked ? Plan.Rows.Where(r => !r.Ready).ToList() : Plan.Rows);
            // Invalidate makes the virtual grid fetch its values again for the new row set.
            grid.RowCount = visible.Count; grid.Invalidate(); apply.Enabled = Plan != null && Plan.Ready > 0;
        }
        private void GridValue(object sender, DataGridViewCellValueEventArgs e) {
            if (e.RowIndex < 0 || e.RowIndex >= visible.Count || Plan == null) return;
            var row = visible[e.RowIndex];
            if (e.ColumnIndex == 0) e.Value = source.LineNumbers[row.Index];
            else if (e.ColumnIndex == 1) e.Value = W(row.Status);
            else if (e.ColumnIndex - 2 < Plan.Mapping.Length) e.Value = source.Cell(row.Index, Plan.Mapping[e.ColumnIndex - 2]);
            else if (row.ItemId > 0) e.Value = row.PreviousPrice;
        }
        /// <summary>
        /// Shorthand for the localized text lookup used throughout the dialog.
        /// </summary>
        private static string W(string key) { return SpreadsheetWords.Get(key); }
    }
}
