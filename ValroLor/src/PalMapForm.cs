/*
 * Shows the first rows of one sheet of a packing list in a grid so the user can say which column
 * holds which value. Above the data sit two frozen rows: row 0 holds a role combo for each column
 * and row 1 a unit combo, so sheet row r sits at grid row r + 2. Clicking a data row makes it the
 * header row and fills roles and units from PalImport.Guess or from a saved PalMap. Every edit
 * rebuilds a PalMap through Map() and lets PalImport.Preview show a short summary. The `filling`
 * flag keeps change handlers quiet while code writes to the grid, and Shot drives the form
 * off-screen to save screenshots.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using static ValroLor.Xlsx;

namespace ValroLor
{
    // Shows what PalImport understood and lets the user correct it: which invoice
    // column is the mark number, which is the net weight and in which unit it is written.
    public sealed class PalMapForm : Form
    {
        /// <summary>
        /// Only the first 30 sheet rows and at most 60 columns go into the grid, so roles can only
        /// be given to columns within that range.
        /// </summary>
        public const int RowsShown = 30, ColsShown = 60;
        /// <summary>
        /// Role keys in combo order, with index 0, the empty key, meaning the column is ignored.
        /// The combos store display text, so RoleOf maps text back to a key through this list, and
        /// SetHeader drops saved roles whose index is not above 0.
        /// </summary>
        static readonly string[] RoleList = { "", "part", "name", "qty", "qtyctn", "ctns", "unit",
                                              "case", "caseto", "plt", "item", "net", "netunit", "nettotal",
                                              "netctn", "gross", "grossunit", "grosstotal", "grossctn",
                                              "dims", "len", "wid", "hgt", "cbm" };

        /// <summary>
        /// Weight roles are named from their kind and suffix: "unit" reads per unit, "total" per
        /// line, "ctn" per carton and anything else by totals, so "grossctn" gives palMapPerCtn
        /// with the gross kind. Each role must get distinct text, because RoleOf matches on it.
        /// </summary>
        public static string RoleText(string role)
        {
            if (role == "") return L.T("palMapIgnore");
            if (PalImport.IsWeight(role))
            {
                var kind = role.StartsWith("net") ? L.T("palRole_net") : L.T("palRole_gross");
                return role.EndsWith("unit") ? L.F("palMapPerUnit", kind)
                     : role.EndsWith("total") ? L.F("palMapPerLine", kind)
                     : role.EndsWith("ctn") ? L.F("palMapPerCtn", kind) : L.F("palMapByTotals", kind);
            }
            return L.T("palRole_" + role);
        }
        static readonly string[] WeightUnits = { "kg", "lb", "g" };
        /// <summary>
        /// Kilograms per unit, parallel to WeightUnits: a pound is 0.45359237 kg and a gram 0.001
        /// kg.
        /// </summary>
        static readonly double[] WeightF = { 1.0, 0.45359237, 0.001 };
        static readonly string[] SizeUnits = { "", "mm", "cm", "m", "in" };
        /// <summary>
        /// Millimetres per unit, parallel to SizeUnits. The empty unit means auto and has factor 0,
        /// which Map never stores.
        /// </summary>
        static readonly double[] SizeF = { 0, 1, 10, 1000, 25.4 };
        static string Unit(string u) { return u == "" ? L.T("palMapAuto") : u; }

        readonly string path;
        readonly List<SheetRows> sheets;
        readonly ComboBox sheetBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        readonly DataGridView grid;
        readonly TextBox preview;
        readonly CheckBox remember;
        readonly Button readB;

        /// <summary>
        /// `sheet` indexes `sheets`, `header` is a sheet row index (grid row header + 2), and
        /// `cols` is the number of grid columns built by Fill.
        /// </summary>
        int sheet, header = -1, cols; // -1 = header row not chosen yet
        /// <summary>
        /// True while code writes cells or the sheet choice, so CellValueChanged and
        /// SelectedIndexChanged do not treat those writes as user edits.
        /// </summary>
        bool filling;
        /// <summary>
        /// Created once, the first time a header row is highlighted, and reused for every later
        /// header row.
        /// </summary>
        Font bold;

        public PalMapForm(string path, List<SheetRows> sheets, PalMap start, Font font)
        {
            this.path = path;
            this.sheets = sheets;
            Text = L.T("palMapWin") + " - " + System.IO.Path.GetFileName(path);
            Width = 1000; Height = 640; MinimumSize = new Size(640, 420);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false; MinimizeBox = false;
            if (font != null) Font = font;

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6, 6, 6, 2), WrapContents = true };
            var said = new Label { AutoSize = true, Text = L.T("palMapHeader"),
                                   Margin = new Padding(3, 6, 18, 3), Font = new Font(Font, FontStyle.Bold) };
            var at = new Label { AutoSize = true, Text = L.T("palMapSheet"), Margin = new Padding(3, 6, 3, 3) };
            top.Controls.Add(said); top.Controls.Add(at); top.Controls.Add(sheetBox);
            foreach (var s in sheets) sheetBox.Items.Add(s.Name == "" ? System.IO.Path.GetFileName(path) : s.Name);

            grid = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, RowHeadersWidth = 90,
                SelectionMode = DataGridViewSelectionMode.CellSelect, MultiSelect = false,
                EditMode = DataGridViewEditMode.EditOnEnter,
                BackgroundColor = SystemColors.Window, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
            };
            // Suppresses the grid's error dialog, for example when a combo cell holds a value
            // missing from its items after they were replaced.
            grid.DataError += (s, e) => e.ThrowException = false;
            // Commits a combo choice at once, so CellValueChanged fires on selection rather than
            // when the cell loses focus.
            grid.CurrentCellDirtyStateChanged += (s, e) =>
            { if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewComboBoxCell)
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // Only the role row (0) and the unit row (1) are editable, and edits there go to
            // Changed.
            grid.CellValueChanged += (s, e) => { if (!filling && e.RowIndex >= 0 && e.RowIndex < 2 && e.ColumnIndex >= 0) Changed(e.RowIndex, e.ColumnIndex); };
            // Grid rows 0 and 1 are the control rows, so grid row 2 is sheet row 0. Column header
            // clicks have index -1 and are ignored.
            grid.CellClick += (s, e) => { if (e.RowIndex >= 2) SetHeader(e.RowIndex - 2, null); };
            grid.RowHeaderMouseClick += (s, e) => { if (e.RowIndex >= 2) SetHeader(e.RowIndex - 2, null); };
            // A new sheet discards the header choice and any saved map, and is refilled with no
            // roles.
            sheetBox.SelectedIndexChanged += (s, e) => { if (!filling) { sheet = sheetBox.SelectedIndex; header = -1; Fill(null); } };

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 172, Padding = new Padding(6, 4, 6, 6) };
            var previewTitle = new Label { Dock = DockStyle.Top, Height = 18, Text = L.T("palMapPreview"),
                                           Font = new Font(Font, FontStyle.Bold) };
            preview = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                                    ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.Window, WordWrap = false };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true,
                                                FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 4, 0, 0) };
            var cancel = new Button { Text = L.T("btnCancel"), AutoSize = true, MinimumSize = new Size(90, 28),
                                      DialogResult = DialogResult.Cancel };
            readB = new Button { Text = L.T("palMapRead"), AutoSize = true, MinimumSize = new Size(110, 28),
                                 Font = new Font(Font, FontStyle.Bold) };
            readB.Click += (s, e) =>
            {
                // Uses the same Map() as the preview. When it is null, the same hint is shown and
                // the dialog stays open.
                var map2 = Map();
                if (map2 == null) { preview.Text = L.T(header < 0 ? "palMapHeader" : "palMapNeed"); return; }
                Result = map2;
                DialogResult = DialogResult.OK; Close();
            };
            remember = new CheckBox { Text = L.T("palMapRemember"), AutoSize = true, Checked = true,
                                      Margin = new Padding(3, 8, 24, 3) };
            buttons.Controls.Add(cancel); buttons.Controls.Add(readB); buttons.Controls.Add(remember);
            bottom.Controls.Add(preview); bottom.Controls.Add(previewTitle); bottom.Controls.Add(buttons);
            Controls.Add(grid); Controls.Add(bottom); Controls.Add(top);
            CancelButton = cancel;

            // Falls back to the first sheet when there is no saved map or its sheet index is out
            // of range.
            sheet = start != null && start.Sheet >= 0 && start.Sheet < sheets.Count ? start.Sheet : 0;
            // Without `filling`, setting the index would run the sheet handler, reset the header
            // and refill with no map, so the saved map would be lost.
            filling = true; if (sheets.Count > 0) sheetBox.SelectedIndex = sheet; filling = false;
            Fill(start);
        }

        /// <summary>
        /// Read by the caller after the dialog closes. It starts checked.
        /// </summary>
        public bool Remember { get { return remember.Checked; } }
        /// <summary>
        /// Set only when Read succeeds; it stays null on Cancel.
        /// </summary>
        public PalMap Result;

        /// <summary>
        /// Rebuilds the grid for the current sheet. When the saved header row lies within the shown
        /// rows, the saved map is applied; otherwise the preview asks for a header.
        /// </summary>
        void Fill(PalMap start)
        {
            Settle();
            filling = true;
            grid.Rows.Clear(); grid.Columns.Clear();
            var rows = sheets.Count > 0 ? sheets[sheet] : new SheetRows();
            int shown = Math.Min(RowsShown, rows.Rows.Count);
            cols = 1;
            // Width is the widest shown row, at least 1 and at most 60: rows of 5, 8 and 3 cells
            // give 8 columns.
            for (int i = 0; i < shown; i++) cols = Math.Max(cols, rows.Rows[i].Count);
            cols = Math.Min(cols, ColsShown);
            for (int c = 0; c < cols; c++)
                grid.Columns.Add(new DataGridViewTextBoxColumn
                { HeaderText = InvoiceImport.Col(c), Width = 150, SortMode = DataGridViewColumnSortMode.NotSortable });
            // The two control rows are added before the data rows, which gives the +2 offset used
            // throughout.
            grid.Rows.Add(); grid.Rows.Add();
            var roleNames = RoleList.Select(RoleText).ToArray();
            for (int c = 0; c < cols; c++)
            {
                grid.Rows[0].Cells[c] = new DataGridViewComboBoxCell { FlatStyle = FlatStyle.Flat, DropDownWidth = 300 };
                ((DataGridViewComboBoxCell)grid.Rows[0].Cells[c]).Items.AddRange(roleNames);
                grid.Rows[0].Cells[c].Value = roleNames[0];
                grid.Rows[1].Cells[c] = new DataGridViewComboBoxCell { FlatStyle = FlatStyle.Flat };
                // Unit cells start as a single empty, read-only choice until a role needs a unit.
                SetUnits(c, "", 1);
            }
            grid.Rows[0].HeaderCell.Value = L.T("palMapRole");
            grid.Rows[1].HeaderCell.Value = L.T("palColUnit");
            grid.Rows[0].Frozen = true; grid.Rows[1].Frozen = true;
            grid.Rows[0].DefaultCellStyle.BackColor = Color.FromArgb(255, 248, 220);
            grid.Rows[1].DefaultCellStyle.BackColor = Color.FromArgb(255, 248, 220);
            for (int r = 0; r < shown; r++)
            {
                int i = grid.Rows.Add();
                var row = grid.Rows[i];
                row.ReadOnly = true;
                row.HeaderCell.Value = (r + 1).ToString(CultureInfo.InvariantCulture);
                // Short rows leave their trailing cells blank.
                for (int c = 0; c < cols && c < rows.Rows[r].Count; c++)
                    row.Cells[c].Value = PalImport.CellText(rows, r, c);
            }
            filling = false;
            if (start != null && start.HeaderRow >= 0 && start.HeaderRow < shown) SetHeader(start.HeaderRow, start);
            else ShowPreview();
        }

        /// <summary>
        /// Puts the unit choices that fit the role into column c and selects the one whose factor
        /// equals f. Weight roles offer kg/lb/g, and a factor with no match selects kg, so f = 2
        /// shows kg and f = 0.45359237 shows lb. Size roles offer auto/mm/cm/m/in, and f = 0
        /// selects auto. Every other role gets one empty, read-only choice.
        /// </summary>
        void SetUnits(int c, string role, double f)
        {
            var cell = (DataGridViewComboBoxCell)grid.Rows[1].Cells[c];
            cell.Items.Clear();
            if (PalImport.IsWeight(role))
            {
                cell.Items.AddRange(WeightUnits.Cast<object>().ToArray());
                int i = Array.FindIndex(WeightF, x => Math.Abs(x - f) < 1e-9);
                cell.Value = WeightUnits[Math.Max(0, i)]; cell.ReadOnly = false;
            }
            else if (role == "dims" || role == "len" || role == "wid" || role == "hgt")
            {
                var names = SizeUnits.Select(Unit).ToArray();
                cell.Items.AddRange(names);
                int i = Array.FindIndex(SizeF, x => Math.Abs(x - f) < 1e-9);
                cell.Value = names[Math.Max(0, i)]; cell.ReadOnly = false;
            }
            else { cell.Items.Add(""); cell.Value = ""; cell.ReadOnly = true; }
        }
        // Pending edit must be committed – while it waits the grid blocks row selection (to a header row).
        void Settle()
        {
            try { grid.EndEdit(); grid.CurrentCell = null; } catch (Exception) { }
        }

        internal void SetHeader(int r, PalMap start)
        {
            // Commits any pending edit first, because it blocks selecting a header row.
            Settle();
            header = r; filling = true;
            // Highlights and bolds only the chosen header row and resets every other data row.
            for (int i = 2; i < grid.Rows.Count; i++)
            {
                bool mine = i - 2 == r;
                grid.Rows[i].DefaultCellStyle.BackColor = mine ? Color.FromArgb(198, 217, 241) : SystemColors.Window;
                if (mine && bold == null) bold = new Font(grid.Font, FontStyle.Bold);
                grid.Rows[i].DefaultCellStyle.Font = mine ? bold : null;
            }
            var guess = new Dictionary<int, KeyValuePair<string, double>>();
            // With no saved map, roles come from PalImport.Guess on the header row. A saved map is
            // keyed by role, so it is turned into a column lookup. Its entries are kept only for
            // shown columns and known non-empty roles, and the first role for a column wins. A
            // missing saved factor reads as 0.
            if (start == null) guess = PalImport.Guess(sheets[sheet], r);
            else foreach (var kv in start.Roles)
                if (kv.Value >= 0 && kv.Value < cols && Array.IndexOf(RoleList, kv.Key) > 0 && !guess.ContainsKey(kv.Value))
                { double f; start.Factors.TryGetValue(kv.Value, out f); guess[kv.Value] = new KeyValuePair<string, double>(kv.Key, f); }
            for (int c = 0; c < cols; c++)
            {
                KeyValuePair<string, double> g; string role = guess.TryGetValue(c, out g) ? g.Key : "";
                double factor = guess.ContainsKey(c) ? g.Value : 0;
                // A weight column without a factor defaults to kilograms.
                if (PalImport.IsWeight(role) && factor <= 0) factor = 1;
                grid.Rows[0].Cells[c].Value = RoleText(role);
                SetUnits(c, role, factor);
            }
            filling = false; ShowPreview();
        }

        /// <summary>
        /// A role may belong to one column only, so choosing it clears the same role from every
        /// other column. The column's unit is then reset to kg for weights and auto for sizes. A
        /// unit change only refreshes the preview.
        /// </summary>
        void Changed(int row, int c)
        {
            if (row == 0)
            {
                string role = RoleOf(c);
                filling = true;
                if (role != "") for (int o = 0; o < cols; o++)
                        if (o != c && RoleOf(o) == role) { grid.Rows[0].Cells[o].Value = RoleText(""); SetUnits(o, "", 1); }
                SetUnits(c, role, PalImport.IsWeight(role) ? 1 : 0);
                filling = false;
            }
            ShowPreview();
        }

        /// <summary>
        /// Text that matches no role name counts as ignored.
        /// </summary>
        string RoleOf(int c)
        {
            var cell = grid.Rows[0].Cells[c];
            string t = Convert.ToString(cell.Value);
            int i = Array.FindIndex(RoleList, r => RoleText(r) == t);
            return i < 0 ? "" : RoleList[i];
        }
        /// <summary>
        /// An unknown weight unit gives 1 (kg). For other roles, text that matches no size unit
        /// name gives 0, and auto also gives 0, so Map stores no factor for them.
        /// </summary>
        double FactorOf(int c, string role)
        {
            string t = Convert.ToString(grid.Rows[1].Cells[c].Value);
            if (PalImport.IsWeight(role))
            { int i = Array.IndexOf(WeightUnits, t); return i < 0 ? 1 : WeightF[i]; }
            int j = Array.FindIndex(SizeUnits, u => Unit(u) == t);
            return j < 0 ? 0 : SizeF[j];
        }

        /// <summary>
        /// Returns null until a header is chosen. It also returns null unless some column is part
        /// or name and some column is qty or qtyctn. This null both disables Read and selects the
        /// hint text.
        /// </summary>
        public PalMap Map()
        {
            if (header < 0 || sheets.Count == 0) return null;
            var map = new PalMap { Sheet = sheet, HeaderRow = header };
            for (int c = 0; c < cols; c++)
            {
                string role = RoleOf(c);
                // Columns are scanned left to right, and the first column holding a role wins.
                if (role == "" || map.Roles.ContainsKey(role)) continue;
                map.Roles[role] = c;
                double f = FactorOf(c, role);
                // Factors are keyed by column, not by role, and only positive ones are stored.
                if (f > 0) map.Factors[c] = f;
            }
            bool enough = (map.Roles.ContainsKey("part") || map.Roles.ContainsKey("name"))
                       && (map.Roles.ContainsKey("qty") || map.Roles.ContainsKey("qtyctn"));
            return enough ? map : null;
        }

        /// <summary>
        /// Runs PalImport.Preview with the current map. A problem text replaces the whole preview.
        /// Otherwise it shows a summary of line count, found count and total quantity, numbers
        /// formatted for the current language, followed by the first five lines.
        /// </summary>
        void ShowPreview()
        {
            var map = Map();
            if (map == null) { preview.Text = L.T(header < 0 ? "palMapHeader" : "palMapNeed"); readB.Enabled = false; return; }
            readB.Enabled = true;
            var list = PalImport.Preview(path, sheets, map);
            if (list.Problem != "") { preview.Text = list.Problem; return; }
            string code = L.Codes[L.Cur];
            var sb = new StringBuilder(L.F("palMapLines", PalText.Num(code, list.Lines.Count), PalText.Num(code, list.Found),
                                           PalText.Num(code, list.Lines.Sum(x => x.Qty))));
            foreach (var l in list.Lines.Take(5))
            {
                var part = new List<string> { L.F("palMapLine", l.Row) };
                if (l.Part != "") part.Add(l.Part);
                // Names longer than 32 characters are cut to 31 plus an ellipsis.
                if (l.Name != "") part.Add(l.Name.Length > 32 ? l.Name.Substring(0, 31) + "…" : l.Name);
                part.Add(L.T("palColQty") + " " + PalText.Num(code, l.Qty) + (l.Unit == "" ? "" : " " + l.Unit));
                if (!double.IsNaN(l.GrossU)) part.Add(L.T("palColGrossU") + " " + PalText.N(code, l.GrossU, "#,##0.###"));
                // Lists the package keys other than "0", up to six of them, with an ellipsis when
                // there are more than six shares. It shows "-" when no share exists or every key
                // is "0".
                part.Add(L.T("palColPkg") + " " + (l.Shares.Count == 0 || l.Shares.All(x => x.Key == "0") ? "-"
                         : string.Join(", ", l.Shares.Where(x => x.Key != "0").Take(6).Select(x => x.Key).ToArray()) + (l.Shares.Count > 6 ? "…" : "")));
                sb.Append("\r\n").Append(string.Join(" · ", part.ToArray()));
            }
            preview.Text = sb.ToString();
        }

        // Headless screenshots: writes a demo packing list with a title block, shows this
        // window off-screen and saves it as PNG, before and after choosing the header row.
        public static void Shot(string prefix, Form owner)
        {
            // The demo file goes under ImsStore.Override when that is set, otherwise under the
            // temp folder.
            string dir = System.IO.Path.Combine(ImsStore.Override ?? System.IO.Path.GetTempPath(), "pal-demo");
            System.IO.Directory.CreateDirectory(dir);
            string file = System.IO.Path.Combine(dir, "PL demo.csv");
            var sb = new StringBuilder("DEMO TRADING CO.;;;;");
            // Four title lines, then a blank line, then the column headings as the fifth line,
            // with semicolons as separators.
            sb.Append("\r\nPACKING LIST;;;;\r\nInvoice: DEMO-2026-01;;;;\r\n;;;;\r\nBox;Item code;Description;Pcs;Kgs\r\n");
            string[] names = { "Main bearing", "Con rod bearing", "Water pump", "Oil filter", "Piston kit", "Gasket set", "Injector", "Turbocharger" };
            for (int i = 0; i < 24; i++)
                sb.Append(1 + i / 4).Append(';').Append(3900000 + i * 173).Append(';').Append(names[i % names.Length]).Append(';')
                  .Append(10 + i % 5 * 4).Append(';').Append((12.5 + i % 7 * 3.25).ToString("0.##", new CultureInfo("fr-FR"))).Append("\r\n");
            // The encoding writes a UTF-8 byte order mark.
            System.IO.File.WriteAllText(file, sb.ToString(), new UTF8Encoding(true));
            string cleaned;
            var sheets = PalImport.Sheets(file, out cleaned);
            var form = new PalMapForm(file, sheets, null, owner != null ? owner.Font : null)
            { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, -4000), ShowInTaskbar = false };
            try
            {
                Action<string> snap = f =>
                {
                    // Lets pending layout and paint run before the form is drawn to the bitmap.
                    Application.DoEvents();
                    using (var pic = new Bitmap(form.Width, form.Height))
                    { form.DrawToBitmap(pic, new Rectangle(0, 0, form.Width, form.Height)); pic.Save(f, System.Drawing.Imaging.ImageFormat.Png); }
                };
                form.Show(owner);
                snap(prefix + "-pal-map.png");
                // Index 4 is the headings line. Roles are set through cell values while `filling`
                // is false, so Changed runs exactly as it would for a user edit.
                form.SetHeader(4, null);
                form.Settle();
                form.grid.Rows[0].Cells[0].Value = RoleText("case");
                form.grid.Rows[0].Cells[4].Value = RoleText("gross");
                snap(prefix + "-pal-map-chosen.png");
                form.Close();
            }
            finally { form.Dispose(); }
        }
    }
}
