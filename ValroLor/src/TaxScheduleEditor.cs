/*
 * A modal WinForms dialog lets the user pick, edit and store named duty/VAT schedules for one
 * country and currency, then return a schedule as Chosen or return none. The constructor builds a
 * picker, name box, step grid, review checkbox and buttons, then calls Reload, which lists stored
 * schedules and hands off to LoadSelected to fill the controls. Edits set a shared dirty flag and
 * clear the review tick, while the loading flag suppresses that during programmatic fills. Save
 * turns the grid into a fresh schedule through ReadEditor, stores it, and then either sets
 * DialogResult with it or reloads it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    // Review-first maintenance surface for arbitrary user-named duty/VAT schedules.
    internal sealed class TaxScheduleEditor : Form
    {
        private readonly LandedStore store;
        /// <summary>
        /// Country and currency decide which schedules Reload lists and are written into every
        /// schedule ReadEditor builds.
        /// </summary>
        private readonly string country, currency;
        /// <summary>
        /// Item 0 is the translated "new" placeholder text, and stored schedules follow, so a
        /// schedule's combo index is its list index plus one.
        /// </summary>
        private readonly ComboBox profiles = new ComboBox { Name = "tax-schedules", Width = 320,
            DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox title = new TextBox { Name = "tax-name", Width = 250, MaxLength = 96 };
        private readonly DataGridView grid = new DataGridView { Name = "tax-steps", Dock = DockStyle.Fill,
            AllowUserToAddRows = true, AllowUserToDeleteRows = true, AutoGenerateColumns = false,
            RowHeadersWidth = 35, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCells };
        private readonly CheckBox confirmed = new CheckBox { Name = "tax-reviewed", AutoSize = true };
        private readonly Label status = new Label { AutoSize = true, ForeColor = System.Drawing.Color.DarkSlateGray,
            Margin = new Padding(6) };
        private Button apply;
        /// <summary>
        /// Schedule shown in the editor; ReadEditor copies only its Id and Revision, rebuilding
        /// everything else from the controls.
        /// </summary>
        private UserTaxSchedule edit;
        /// <summary>
        /// loading is true while code fills controls, so change handlers neither mark dirty nor
        /// untick the review box; dirty is what CanDiscard checks.
        /// </summary>
        private bool loading, dirty;
        /// <summary>
        /// Last accepted picker position, restored when the user refuses to discard edits.
        /// </summary>
        private int index;
        /// <summary>
        /// Null after the built-in choice; after apply, the schedule returned by the store.
        /// </summary>
        internal UserTaxSchedule Chosen { get; private set; }
        internal TaxScheduleEditor(LandedStore store, string country, string currency, UserTaxSchedule active)
        {
            this.store = store; this.country = country; this.currency = currency;
            Name = "landed-tax-profile-editor"; Text = T("title") + " — " + country + " / " + currency;
            StartPosition = FormStartPosition.CenterParent; Size = new System.Drawing.Size(1050, 600);
            MinimumSize = new System.Drawing.Size(780, 460);
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10),
                ColumnCount = 1, RowCount = 6 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Only row 2, the grid, stretches; the other five rows size to their contents.
            for (int i = 0; i < 6; i++) layout.RowStyles.Add(i == 2 ? new RowStyle(SizeType.Percent, 100) :
                new RowStyle(SizeType.AutoSize)); Controls.Add(layout);
            var top = Row(); top.Controls.Add(profiles);
            top.Controls.Add(new Label { Text = T("name"), AutoSize = true, Margin = new Padding(8, 7, 2, 0) });
            top.Controls.Add(title); layout.Controls.Add(top, 0, 0);
            layout.Controls.Add(new Label { Text = T("help"), AutoSize = true, Dock = DockStyle.Fill,
                Padding = new Padding(2, 6, 2, 8) }, 0, 1);
            // Combo cells hold translated option text, so ReadEditor compares their values against
            // T results rather than raw keys.
            AddText("code", 78); AddText("label", 170); AddChoice("kind", 145, new[] { "fixed", "line", "vat" });
            AddText("rate", 85); AddText("base", 150); AddChoice("recovery", 190,
                new[] { "none", "full", "conditional" });
            // Row order becomes step order in ReadEditor, so sorting, which would silently reorder
            // steps, is turned off.
            foreach (DataGridViewColumn c in grid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            layout.Controls.Add(grid, 0, 2);
            var tools = Row();
            ButtonOn(tools, "add", () => { int i = grid.Rows.Add(); grid.CurrentCell = grid.Rows[i].Cells["code"];
                // The uncommitted new row is skipped because it cannot be removed.
                grid.BeginEdit(true); Changed(); }); ButtonOn(tools, "remove", () => { if (grid.CurrentRow != null &&
                    !grid.CurrentRow.IsNewRow) { grid.Rows.Remove(grid.CurrentRow); Changed(); } });
            tools.Controls.Add(status); layout.Controls.Add(tools, 0, 3);
            confirmed.Text = T("confirm"); layout.Controls.Add(confirmed, 0, 4);
            var buttons = Row(); ButtonOn(buttons, "save", () => Save(false));
            apply = ButtonOn(buttons, "apply", () => Save(true));
            // Discards edits only after the prompt, then closes with Chosen left null.
            ButtonOn(buttons, "builtin", () => { if (!CanDiscard()) return; Chosen = null;
                DialogResult = DialogResult.OK; });
            var cancel = new Button { Text = L.T("cancel"), AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(cancel); CancelButton = cancel; layout.Controls.Add(buttons, 0, 5);
            profiles.SelectedIndexChanged += delegate { if (loading) return;
                // Reverts the picker under loading so this same handler ignores the reverting
                // change.
                if (!CanDiscard()) { loading = true; profiles.SelectedIndex = index; loading = false; return; }
                LoadSelected(); };
            grid.CellValueChanged += delegate { Changed(); }; grid.UserDeletedRow += delegate { Changed(); };
            // Combo edits stay pending until the cell is left; committing at once raises
            // CellValueChanged, so picking an option counts as a change immediately.
            grid.CurrentCellDirtyStateChanged += delegate { if (grid.IsCurrentCellDirty &&
                grid.CurrentCell is DataGridViewComboBoxCell) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            title.TextChanged += delegate { Changed(); };
            // Ticking the box marks the schedule dirty without going through Changed, which would
            // untick it again.
            confirmed.CheckedChanged += delegate { apply.Enabled = confirmed.Checked; if (!loading) dirty = true; };
            Reload(active == null ? null : active.Id);
        }
        private static string T(string key) { return TaxScheduleText.T(key); }
        private static FlowLayoutPanel Row() { return new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true,
            AutoSize = true, Margin = Padding.Empty }; }
        private static Button ButtonOn(FlowLayoutPanel row, string key, Action action)
        { var button = new Button { Name = "tax-" + key, Text = T(key), AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(5, 1, 5, 1) }; row.Controls.Add(button);
            button.Click += delegate { action(); }; return button; }
        private void AddText(string key, int width)
        { grid.Columns.Add(new DataGridViewTextBoxColumn { Name = key, HeaderText = T(key), Width = width }); }
        private void AddChoice(string key, int width, string[] options)
        { var column = new DataGridViewComboBoxColumn { Name = key, HeaderText = T(key), Width = width,
            DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton }; column.Items.AddRange((options).Select( x => (object)T(x)).ToArray());
            grid.Columns.Add(column); }
        /// <summary>
        /// Returns true without asking when nothing is unsaved.
        /// </summary>
        private bool CanDiscard() { return !dirty || MessageBox.Show(this, T("discard"), Text,
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes; }
        /// <summary>
        /// Any real edit voids the review tick and clears the last status message.
        /// </summary>
        private void Changed() { if (loading) return; dirty = true; confirmed.Checked = false; status.Text = ""; }
        /// <summary>
        /// LoadSelected is called explicitly because the selection change made while loading is
        /// ignored by the picker handler.
        /// </summary>
        private void Reload(string selectedId)
        { var schedules = store.ListTaxSchedules(country, currency); loading = true;
            try { profiles.Items.Clear(); profiles.Items.Add(T("new"));
                foreach (UserTaxSchedule s in schedules) profiles.Items.Add(s);
                // FindIndex gives -1 for an unknown id, which lands on 0, the placeholder; an id
                // found at list position 2 selects combo index 3.
                profiles.SelectedIndex = selectedId == null ? 0 : schedules.FindIndex(
                s => s.Id == selectedId) + 1;
            } finally { loading = false; } LoadSelected(); }
        private void LoadSelected()
        { loading = true; try { edit = profiles.SelectedItem as UserTaxSchedule ??
                    new UserTaxSchedule { Rules = new TaxProfile { Country = country, Currency = currency } };
                index = profiles.SelectedIndex; title.Text = edit.Name;
                grid.Rows.Clear(); foreach (TaxStep s in edit.Rules.Steps)
                {
                    // Stored kind "duty" shows as line with an empty rate, "vat" as vat, and any
                    // other kind as fixed; Recoverable takes precedence over the conditional flag.
                    grid.Rows.Add(s.Code, s.Label, T(s.Kind == "duty" ? "line" : s.Kind == "vat" ? "vat" : "fixed"), s.Kind == "duty" ? "" : s.Rate.ToString(L.DisplayCulture),
                        string.Join(" + ", s.Base), T(s.Recoverable ? "full" : s.RecoverableIfVatRegistered ? "conditional" : "none"));
                } status.Text = ""; confirmed.Checked = edit.Rules.Confirmed;
                apply.Enabled = confirmed.Checked; dirty = false;
            } finally { loading = false; } }
        private static string Cell(DataGridViewRow row, string key)
        {
            // A null cell value becomes an empty string, so blank cells compare equal to "".
            return Convert.ToString(row.Cells[key].Value, L.DisplayCulture).Trim();
        }

        /// <summary>
        /// Builds a new schedule from the name box, grid and tick, throwing
        /// InvalidOperationException on bad rows, and runs the schedule's own Validate before
        /// returning.
        /// </summary>
        private UserTaxSchedule ReadEditor()
        {
            // EndEdit commits a cell still being typed in, so its text is included.
            grid.EndEdit(); UserTaxSchedule editor = new UserTaxSchedule
            { Id = edit.Id, Revision = edit.Revision, Name = title.Text.Trim(),
                Rules = new TaxProfile { Country = country, Currency = currency,
                    Confirmed = confirmed.Checked } };
            foreach (DataGridViewRow row in grid.Rows) if (!row.IsNewRow)
            {   string kindText = Cell(row, "kind");
                string recoveryText = Cell(row, "recovery");
                string rateText = Cell(row, "rate");
                decimal parsedRate = 0;
                // Only a line step with a blank rate skips parsing and keeps 0; other text is
                // tried with the display culture, then the invariant one, accepting only a sign
                // and decimal point.
                if (kindText != T("line") || rateText != "")
                    if (!decimal.TryParse(rateText, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                            L.DisplayCulture, out parsedRate) && !decimal.TryParse(rateText, NumberStyles.AllowLeadingSign |
                                NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out parsedRate))
                    {
                        throw new InvalidOperationException(T("invalidTerms"));
                    }
                // A blank or unrecognised kind or recovery cell rejects the whole schedule.
                if (!new[] { T("fixed"), T("line"), T("vat") }.Contains(kindText) ||
                    !new[] { T("none"), T("full"), T("conditional") }.Contains(recoveryText))
                {
                    throw new InvalidOperationException(T("invalidTerms"));
                }
                // Fixed is saved as kind "rate"; a base of "a + b" becomes ["A","B"], and an empty
                // base becomes one empty entry.
                editor.Rules.Steps.Add(new TaxStep { Code = Cell(row, "code").ToUpperInvariant(),
                    Label = Cell(row, "label"),
                    Kind = kindText == T("line") ? "duty" : kindText == T("vat") ? "vat" : "rate",
                    Rate = parsedRate,
                    Base = Cell(row, "base").Split('+').Select(x => x.Trim().ToUpperInvariant()).ToArray(),
                    Recoverable = recoveryText == T("full"),
                    RecoverableIfVatRegistered = recoveryText == T("conditional"), Confirmed = confirmed.Checked });
            } editor.Validate(); return editor; }
        /// <summary>
        /// use is true for apply, which also needs the review tick and returns the saved schedule.
        /// </summary>
        private void Save(bool use)
        {
            // Any exception, from reading, validation or the store, is shown in the status label
            // and leaves the dialog open.
            try
            {
                UserTaxSchedule entered = ReadEditor();
                if (use && !entered.Rules.Confirmed)
                {
                    throw new InvalidOperationException(T("confirm"));
                }
                // The store's returned copy supplies the id used to reselect it.
                UserTaxSchedule saved = store.SaveTaxSchedule(entered);
                if (use)
                {
                    Chosen = saved;
                    DialogResult = DialogResult.OK;
                    return;
                }
                // Reloading refreshes the list and clears dirty; the status label is set
                // afterwards because LoadSelected empties it.
                Reload(saved.Id);
                status.Text = T("saved");
            }
            catch (Exception e) { status.Text = e.Message; }
        }
    }
}
