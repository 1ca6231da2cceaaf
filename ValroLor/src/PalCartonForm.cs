/*
 * Shows a modal dialogue that lets the user edit pallet settings and the per-part carton data
 * (size, weight, handling marks) for one packing list. The constructor builds the pallet fields
 * and fills one grid row per part, sorted by part number. Cells whose value came from the list are
 * locked and tinted grey. When OK is pressed, Collect reads the fields and the grid back, checks
 * every value and stores only the changes in Result. Shot builds the same dialogue off-screen and
 * saves it as a PNG image.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace ValroLor
{
    public sealed class PalCartonForm : Form
    {
        /// <summary>
        /// Parts in display order; grid row r always belongs to rows[r], and Collect depends on
        /// that to pair each row with its source part.
        /// </summary>
        private readonly List<PalPartRow> rows;
        private readonly ComboBox typeBox;
        private readonly ComboBox hBox;
        private readonly TextBox kgBox;
        private readonly CheckBox stackBox;
        private readonly DataGridView grid;
        private readonly Label err;

        /// <summary>
        /// Pallet type codes in the same order as typeBox items, so SelectedIndex indexes this list
        /// directly.
        /// </summary>
        private readonly List<string> codes = new List<string>();
        /// <summary>
        /// Starting values as invariant strings; Collect compares against them so that only values
        /// the user changed reach the plan.
        /// </summary>
        private readonly string type0, h0, kg0;
        private readonly bool stack0;

        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        public PalCartonEdit Result;

        public PalCartonForm(string listName, List<PalPartRow> parts, PalSettings st,
                             PalPalletSet cur, string curType, bool readOnly, Font font)
        {
            // Sorts case-insensitively by part number, or by name when the part number is empty;
            // the grid rows are added in this same order.
            rows = parts.OrderBy(p => p.Part != "" ? p.Part : p.Name, StringComparer.OrdinalIgnoreCase).ToList();
            string ui = L.Codes[L.Cur];

            Text = L.F("palCtnWin", listName);
            AutoScaleMode = AutoScaleMode.None;
            Font = font ?? new Font("Tahoma", 9f);
            Size = new Size(940, 560);
            MinimumSize = new Size(760, 420);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(6, 6, 6, 2) };
            Func<string, Label> lb = t => new Label { Text = t, AutoSize = true, Margin = new Padding(8, 7, 3, 0) };

            typeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210 };
            // The custom type is offered only when both custom pallet dimensions are positive; its
            // caption gets the larger dimension first, then the smaller.
            foreach (string c in PalPalletTypes.Codes)
                if (c != "custom" || (st.PalletL > 0 && st.PalletW > 0))
                {
                    codes.Add(c);
                    typeBox.Items.Add(c == "custom" ? PalText.F(ui, "palType_custom", Math.Max(st.PalletL, st.PalletW), Math.Min(st.PalletL, st.PalletW)) : PalText.In(ui, "palType_" + c));
                }
            // An unknown or absent current type falls back to eur.
            type0 = codes.Contains(curType) ? curType : "eur";
            typeBox.SelectedIndex = codes.IndexOf(type0);

            // Integer half of the 40HC box height less the top clearance; for example, a height of
            // 2690 with a clearance of 80 gives 1305.
            int two = (PalBoxes.Get("40HC").H - st.ClearTop) / 2;
            hBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 70 };
            // Distinct drops the second suggestion when it equals the default pallet height, so
            // the list may hold one item or two.
            foreach (int v in new[] { st.PalletH, two }.Distinct()) hBox.Items.Add(v.ToString(IC));
            h0 = (cur != null ? cur.MaxH : st.PalletH).ToString(IC); hBox.Text = h0;

            kgBox = new TextBox { Width = 60 };
            // kg0 is kept in invariant form for comparison, while the box shows the same number
            // formatted for the UI language.
            kg0 = (cur != null ? cur.MaxKg : st.PalletKg).ToString("0.###", IC);
            kgBox.Text = PalText.N(ui, cur != null ? cur.MaxKg : st.PalletKg, "0.###");

            stackBox = new CheckBox { Text = L.T("palCtnStack"), AutoSize = true, Margin = new Padding(12, 6, 3, 0) };
            stack0 = cur != null ? cur.Stack : st.PalletStack; stackBox.Checked = stack0;

            Func<Control[], FlowLayoutPanel> row = cs =>
            {
                var r = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
                r.Controls.AddRange(cs);
                return r;
            };
            top.Controls.Add(row(new Control[] { lb(L.T("palCtnType")), typeBox }));
            top.Controls.Add(row(new Control[] { lb(L.T("")), hBox, new Label { Text = "(" + PalText.F(ui, "palCtnTwo", two) + ")", AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(2, 7, 3, 0) } }));
            top.Controls.Add(row(new Control[] { lb(L.T("")), kgBox }));
            top.Controls.Add(stackBox);

            var hint = new Label
            {
                Text = L.T("palCtnHint") + (readOnly ? "  " + L.T("palCtnRo") : ""),
                AutoSize = true, MaximumSize = new Size(900, 0), Dock = DockStyle.Top,
                Padding = new Padding(8, 2, 6, 4), ForeColor = Color.DarkSlateGray
            };

            grid = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect, EditMode = DataGridViewEditMode.EditOnEnter,
                MultiSelect = false, BackgroundColor = SystemColors.Window, ShowCellToolTips = true
            };
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;

            // Adds an unsortable text column; the add order fixes the column indices (0 part, 1
            // name, 2 cartons, 3–5 L/W/H, 6 kg, 7–9 check marks, 10 high, 11 top kg) that the rest
            // of the class uses by number.
            Action<string, int, bool> col = (k, w, ro) =>
            {
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = L.T(k), Width = w, ReadOnly = ro, SortMode = DataGridViewColumnSortMode.NotSortable });
            };
            // Size a checkbox column from its caption, never narrower than its widest word,
            // so the header is not cut off.
            Func<string, int> wordW = t =>
            {
                int w = 0;
                foreach (string s in (t ?? "").Split(' '))
                {
                    // A word containing characters from U+2E80 up, such as CJK text, can wrap
                    // between characters, so it is measured in four-character pieces; any other
                    // word is measured whole. For "No stack" the width is that of "stack".
                    int step = s.Any(ch => ch >= 0x2E80) ? 4 : Math.Max(1, s.Length);
                    for (int i = 0; i < s.Length; i += step)
                        w = Math.Max(w, TextRenderer.MeasureText(s.Substring(i, Math.Min(step, s.Length - i)), Font, Size.Empty,
                                     TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width);
                }
                return w;
            };
            Action<string, int> chk = (k, w) =>
            {
                // The checkbox column gets at least its given width, or the widest caption word
                // plus 12 pixels if that is larger.
                grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = L.T(k), Width = Math.Max(w, wordW(L.T(k)) + 12) });
            };
            col("palCtnColPart", 110, true); col("palCtnColName", 170, true); col("palCtnColCtns", 56, true);
            col("palColLen", 52, false); col("palColWid", 52, false); col("palColHei", 52, false);
            col("palCtnColKg", 62, false); chk("palCtnColFragile", 62); chk("palCtnColNoStack", 70);
            chk("palCtnColUp", 70); col("palCtnColHigh", 64, false); col("palCtnColTopKg", 70, false);
            grid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; grid.Columns[1].MinimumWidth = 90;
            for (int i = 2; i <= 6; i++) grid.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            for (int i = 10; i <= 11; i++) grid.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // Suppresses grid exceptions raised for cell values that do not fit a column's type,
            // so bad input does not bring up an error dialogue.
            grid.DataError += (s, e) => { e.ThrowException = false; };

            Color grey = Color.FromArgb(235, 235, 235);
            // Stored sizes are shown divided by ten with one decimal, so 455 displays as 45.5;
            // zero or negative stays blank.
            Func<int, string> fc = v => v > 0 ? PalText.N(ui, v / 10.0, "0.#") : "";
            foreach (var q in rows)
            {
                // A NaN weight, a High of zero or less and a negative top weight all show as blank
                // cells; Collect reads blank cells as not set.
                int i = grid.Rows.Add(q.Part, q.Name, q.Cartons,
                    fc(q.L), fc(q.W), fc(q.H), double.IsNaN(q.Kg) ? "" : PalText.N(ui, q.Kg, "0.###"),
                    q.Marks.Fragile, q.Marks.NoStack, q.Marks.Up, q.Marks.High > 0 ? q.Marks.High.ToString(IC) : "", q.Marks.TopKg >= 0 ? PalText.N(ui, q.Marks.TopKg, "0.###") : "");
                var gr = grid.Rows[i];
                // Part, name and carton count are read-only columns and always grey.
                for (int c = 0; c <= 2; c++) gr.Cells[c].Style.BackColor = grey;
                // A cell from the packing list is read-only; the others get a hint on their source.
                Action<int, string, PalJournalRow> tip = (c, f, t) =>
                {
                    if (f == "list")
                    {
                        gr.Cells[c].ReadOnly = true;
                        gr.Cells[c].Style.BackColor = grey;
                        gr.Cells[c].ToolTipText = L.T("palCtnFromList");
                    }
                    else if (f == "stock") gr.Cells[c].ToolTipText = L.T("palCtnFromStock");
                    else if (f == "typed" && t != null) gr.Cells[c].ToolTipText = PalReport.By(ui, "palTyped", t);
                };
                // Size cells share one source, so all three get the same lock or tooltip.
                for (int c = 3; c <= 5; c++) tip(c, q.SizeFrom, q.TypedSize);
                tip(6, q.KgFrom, q.TypedKg);
                // A mark the list already gave is read-only.
                var lm = q.ListMarks;
                foreach (int c in new[] { 7, 8, 9, 10, 11 })
                {
                    // Maps columns 7–11 to the marks Fragile, NoStack, Up, High and TopKg; a
                    // positive High or a non-negative TopKg counts as given by the list.
                    bool set = c == 7 ? lm.Fragile : c == 8 ? lm.NoStack : c == 9 ? lm.Up : c == 10 ? lm.High > 0 : lm.TopKg >= 0;
                    if (set) tip(c, "list", null); else tip(c, q.MarksFrom, q.TypedMarks);
                }
            }

            grid.CurrentCellDirtyStateChanged += (s, e) =>
            {
                // Commits a checkbox click at once; otherwise the new value stays pending until
                // the cell loses focus.
                if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewCheckBoxCell) grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };

            var bot = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(6, 4, 6, 6)
            };
            var cancel = new Button { Text = L.T("btnCancel"), AutoSize = true, MinimumSize = new Size(90, 28), DialogResult = DialogResult.Cancel };
            var ok = new Button { Text = "OK", AutoSize = true, MinimumSize = new Size(90, 28) };
            err = TextAccessController.Content(new Label { AutoSize = true, ForeColor = Color.Firebrick, Margin = new Padding(3, 8, 12, 0), MaximumSize = new Size(700, 0) });
            bot.Controls.Add(cancel); bot.Controls.Add(ok); bot.Controls.Add(err);
            CancelButton = cancel;
            // EndEdit pushes the cell being edited into the grid before Collect reads it; on a
            // validation error Collect returns null and the dialogue stays open with the message
            // shown.
            ok.Click += (s, e) =>
            {
                grid.EndEdit();
                var ed = Collect();
                if (ed == null) return;
                Result = ed; DialogResult = DialogResult.OK; Close();
            };

            // The grid is added first so it fills the space the docked panels leave; top goes in
            // after hint so it sits above it.
            Controls.Add(grid); Controls.Add(hint); Controls.Add(top); Controls.Add(bot);
            top.TabIndex = 0; grid.TabIndex = 1; bot.TabIndex = 2; ok.TabIndex = 0; cancel.TabIndex = 1; err.TabIndex = 2;
        }

        internal DataGridView Grid { get { return grid; } }
        internal ComboBox TypeBox { get { return typeBox; } }
        internal ComboBox HeightBox { get { return hBox; } }
        internal TextBox KgBox { get { return kgBox; } }
        internal string Error { get { return err.Text; } }
        // The top row holding the pallet fields.
        internal Control PalletRow { get { return Controls.Cast<Control>().First(c => c is FlowLayoutPanel && c.Dock == DockStyle.Top); } }

        /// <summary>
        /// Removes no-break and ordinary spaces, such as digit grouping, before parsing; empty text
        /// or a failed parse gives NaN, which every caller treats as invalid or unset.
        /// </summary>
        private static double Read(object cell)
        {
            string t = Convert.ToString(cell, IC).Replace("\u00A0", "").Replace(" ", "").Trim();
            if (t == "") return double.NaN;
            var v = PalNum.Read(t);
            // The value is read with the first character of the UI number format's decimal
            // separator.
            return v.Ok ? v.Get(PalText.Nfi(L.Codes[L.Cur]).NumberDecimalSeparator[0]) : double.NaN;
        }
        private static bool Empty(object cell) { return Convert.ToString(cell, IC).Trim() == ""; }

        /// <summary>
        /// Returns null on the first invalid value, after putting a message in err and moving the
        /// current cell to the bad cell where there is one; otherwise returns the pallet plan
        /// entries and part entries that differ from the starting values.
        /// </summary>
        internal PalCartonEdit Collect()
        {
            var e = new PalCartonEdit();
            err.Text = "";

            double pH = Read(hBox.Text), pKg = Read(kgBox.Text);
            // Pallet height must be 500–3000 and pallet weight 50–3000; NaN fails the test as
            // well.
            if (double.IsNaN(pH) || pH < 500 || pH > 3000 || double.IsNaN(pKg) || pKg < 50 || pKg > 3000)
            { err.Text = L.T("palCtnBadPallet"); return null; }
            string pType = typeBox.SelectedIndex >= 0 ? codes[typeBox.SelectedIndex] : "eur";
            // The height is rounded to a whole number before comparing, so typing 1800.4 over a
            // start value of 1800 records no change.
            string ph = ((int)Math.Round(pH)).ToString(IC), pk = pKg.ToString("0.###", IC);
            if (pType != type0) e.Plan["pallet.type"] = pType;
            if (ph != h0) e.Plan["pallet.h"] = ph;
            if (pk != kg0) e.Plan["pallet.kg"] = pk;
            if (stackBox.Checked != stack0) e.Plan["pallet.stack"] = stackBox.Checked ? "yes" : "no";

            for (int r = 0; r < rows.Count; r++)
            {
                var q = rows[r]; var cs = grid.Rows[r].Cells;
                string label = q.Part != "" ? q.Part : q.Name;

                // List-sourced sizes are locked in the grid and never read back here.
                if (q.SizeFrom != "list")
                {
                    // If any of the three size cells is filled, all three must be valid; leaving
                    // all three empty records nothing.
                    if (!Empty(cs[3].Value) || !Empty(cs[4].Value) || !Empty(cs[5].Value))
                    {
                        int[] mm = new int[3];
                        for (int k = 0; k < 3; k++)
                        {
                            double t = Read(cs[3 + k].Value);
                            // Each value must lie in (0, 300] and still be positive after scaling;
                            // 0.04 scales to 0.4, rounds to 0 and is rejected. A valid 45.5 is
                            // stored as 455.
                            if (double.IsNaN(t) || t <= 0 || t > 300 || Math.Round(t * 10) <= 0)
                            { err.Text = L.F("palCtnBadSize", label); grid.CurrentCell = cs[3 + k]; return null; }
                            mm[k] = (int)Math.Round(t * 10);
                        }
                        // All three dimensions are written when the part had no size source or
                        // when any one of them differs.
                        if (q.SizeFrom == "" || mm[0] != q.L || mm[1] != q.W || mm[2] != q.H)
                            for (int k = 0; k < 3; k++) e.Parts.Add(new[] { q.Key, k == 0 ? "L" : k == 1 ? "W" : "H", mm[k].ToString(IC) });
                    }
                }
                if (q.KgFrom != "list" && !Empty(cs[6].Value))
                {
                    double t = Read(cs[6].Value);
                    if (double.IsNaN(t) || t <= 0 || t > 3000 || Math.Round(t, 3) <= 0)
                    { err.Text = L.F("palCtnBadKg", label); grid.CurrentCell = cs[6]; return null; }
                    // The 0.0005 tolerance is half the 0.001 step of the "0.###" format, so
                    // reformatting alone does not count as a change.
                    if (q.KgFrom == "" || Math.Abs(t - q.Kg) > 0.0005) e.Parts.Add(new[] { q.Key, "kg", t.ToString("0.###", IC) });
                }

                var m = new PalMarks { Fragile = Convert.ToBoolean(cs[7].Value), NoStack = Convert.ToBoolean(cs[8].Value), Up = Convert.ToBoolean(cs[9].Value) };
                if (!Empty(cs[10].Value))
                {
                    double t = Read(cs[10].Value);
                    // High must be a whole number from 1 to 99.
                    if (double.IsNaN(t) || t < 1 || t > 99 || t != Math.Floor(t)) { err.Text = L.F("palBadValue", Convert.ToString(cs[10].Value, IC)); grid.CurrentCell = cs[10]; return null; }
                    m.High = (int)t;
                }
                if (!Empty(cs[11].Value))
                {
                    double t = Read(cs[11].Value);
                    // Top weight may be 0–10000; zero is a valid value, unlike a blank cell.
                    if (double.IsNaN(t) || t < 0 || t > 10000) { err.Text = L.F("palBadValue", Convert.ToString(cs[11].Value, IC)); grid.CurrentCell = cs[11]; return null; }
                    m.TopKg = t;
                }
                // Marks are compared through their Code strings, and the whole marks code is
                // written as one entry when it differs.
                if (m.Code() != q.Marks.Code()) e.Parts.Add(new[] { q.Key, "marks", m.Code() });
            }
            return e;
        }

        // Demonstration picture of the dialogue drawn at its real size.
        internal static void Shot(Form owner, string file, List<PalPartRow> parts, PalSettings st, PalPalletSet cur)
        {
            // A current type of "none" falls back to eur in the constructor unless "none" is one
            // of the type codes.
            using (var f = new PalCartonForm("PL_CARTONS_DEMO.xlsx", parts, st, cur, cur != null ? cur.Type : "none", false, owner.Font))
            {
                f.StartPosition = FormStartPosition.Manual;
                // The form is placed far off-screen so it can be shown and painted without
                // appearing to the user.
                f.Location = new Point(-4000, -4000);
                // DoEvents lets layout and painting finish before the window is captured.
                f.Show(owner); Application.DoEvents();
                using (var b = new Bitmap(f.Width, f.Height))
                {
                    f.DrawToBitmap(b, new Rectangle(0, 0, f.Width, f.Height));
                    b.Save(file, ImageFormat.Png);
                }
                f.Close();
            }
        }
    }
}
