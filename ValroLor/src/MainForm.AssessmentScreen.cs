using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Looks up localized text for a key through AssessmentUiText.T; every header, label and
        /// error message in these helpers goes through it.
        /// </summary>
        private static string AT(string key)
        {
            return AssessmentUiText.T(key);
        }
        private static string AN(decimal n)
        {
            // Formats with invariant culture, keeping up to 28 fractional digits and dropping
            // trailing zeros. For example, 1.50m gives "1.5" and 3.000m gives "3".
            return n.ToString("0.############################", CultureInfo.InvariantCulture);
        }
        private static string AC(DataGridViewRow row, string column)
        {
            // A null result from the conversion becomes "", so callers can compare or parse the
            // text without a null check.
            return Convert.ToString(row.Cells[column].Value, CultureInfo.InvariantCulture) ?? "";
        }
        private static bool AB(DataGridViewRow row, string column)
        {
            // A null cell reads as false. Any other value goes through Convert.ToBoolean.
            return row.Cells[column].Value != null
                && Convert.ToBoolean(row.Cells[column].Value, CultureInfo.InvariantCulture);
        }
        private static decimal AD(string text)
        {
            decimal n;
            // Commas become dots, so "1,5" parses as 1.5. Only a leading sign and a decimal point
            // are allowed, so "1,000" parses as 1 rather than 1000. A second separator, spaces
            // inside the number or an exponent fail with the localized amountError.
            if (!decimal.TryParse((text ?? "").Trim().Replace(',', '.'),
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out n))
                throw new FormatException(AT("amountError"));
            return n;
        }
        private static decimal AZ(string text)
        {
            // Blank or null text counts as zero instead of an error; any other text must pass AD.
            return string.IsNullOrWhiteSpace(text) ? 0m : AD(text);
        }
        private static void APositive(decimal number)
        {
            // Rejects only negative numbers; zero passes.
            if (number < 0m) throw new FormatException(AT("amountError"));
        }
        private static void ADate(string date)
        {
            DateTime parsed;
            // Only the exact empty string means no date and is accepted. Null or any other text
            // must match yyyy-MM-dd exactly, so a month or day without its leading zero is
            // rejected.
            if (date != ""
                && !DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out parsed))
                throw new FormatException(AT("dateError"));
        }
        private static string ChoiceLabel(string code)
        {
            // The code "paid" uses the text key "paidStatus"; every other code is its own key.
            return AT(code == "paid" ? "paidStatus" : code);
        }
        private void AssessmentScreenInit()
        {
            // Runs once, because it returns when the buttons already exist, and it does nothing
            // until lcSave exists. Each button goes into the parent panel of an existing control,
            // which must be a FlowLayoutPanel or the cast throws. Each review button sets
            // lcAssessmentTab ("", "expenses" or "products") before calling
            // ReviewAssessmentDialog.
            if (lcAssessmentB != null) return; if (lcSave == null) return;
            lcAssessmentB = LcBtn((FlowLayoutPanel)lcSave.Parent);
            lcAssessmentB.Click += delegate { lcAssessmentTab = ""; ReviewAssessmentDialog(); };
            lcReviewedCustomsB = LcBtn((FlowLayoutPanel)lcSave.Parent);
            lcReviewedCustomsB.Click += delegate { EditReviewedCustoms(); };
            lcExpenseReviewB = LcBtn((FlowLayoutPanel)lcAddStd.Parent);
            lcExpenseReviewB.Click += delegate { lcAssessmentTab = "expenses"; ReviewAssessmentDialog(); };
            lcProductReviewB = LcBtn((FlowLayoutPanel)lcAddLines.Parent);
            lcProductReviewB.Click += delegate { lcAssessmentTab = "products"; ReviewAssessmentDialog(); };
            RefreshAssessmentUi();
        }
        private void RefreshAssessmentUi()
        {
            // Does nothing before init. The main buttons need a current record, plan access
            // "landed" and employee permission "landed.read". Because u is checked first, lcCur is
            // only dereferenced when it is known to be non-null.
            if (lcAssessmentB == null) return; bool u = lcCur != null && PlanAccess.Has("landed") && EmployeeAccess.Has("landed.read");
            lcAssessmentB.Text = lcExpenseReviewB.Text = lcProductReviewB.Text = AT("review");
            lcReviewedCustomsB.Text = AT("customsReview");
            lcAssessmentB.Enabled = lcReviewedCustomsB.Enabled = u;
            lcExpenseReviewB.Enabled = u && lcCur.Expenses.Count > 0;
            lcProductReviewB.Enabled = u && lcCur.Lines.Count > 0;
        }
        private static DataGridView AssessmentGrid(string name)
        {
            DataGridView g = new DataGridView { Name = name, Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, BackgroundColor = System.Drawing.Color.White, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize };
            g.DefaultCellStyle.WrapMode = DataGridViewTriState.True; g.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            // Commits checkbox and combo edits at once, so the new value reaches the cell
            // immediately instead of staying pending until the current cell changes.
            g.CurrentCellDirtyStateChanged += delegate { if (g.IsCurrentCellDirty && (g.CurrentCell is DataGridViewCheckBoxCell || g.CurrentCell is DataGridViewComboBoxCell)) g.CommitEdit(DataGridViewDataErrorContexts.Commit); }; return g;
        }
        private static void AColumn(DataGridView g, string name, string text, int width, bool readOnly) { g.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = AT(text), Width = width, ReadOnly = readOnly }); }
        private static void ACheck(DataGridView g, string name, string text) { g.Columns.Add(new DataGridViewCheckBoxColumn { Name = name, HeaderText = AT(text), Width = 72 }); }
        private static void AChoices(DataGridView g, string name, string text, string[] codes, IEnumerable<string> existing, int width)
        {
            // Fixed codes come first, then existing values, with null turned into "" and
            // duplicates removed by ordinal comparison. This way a stored value outside the fixed
            // codes still has a matching item in the column's list.
            List<AssessmentOption> options = codes.Concat(existing ?? new string[0]).Select(delegate (string x) { return x ?? ""; }).Distinct(StringComparer.Ordinal).Select(delegate (string x) { return new AssessmentOption { Code = x, Text = ChoiceLabel(x) }; }).ToList();
            g.Columns.Add(new DataGridViewComboBoxColumn { Name = name, HeaderText = AT(text), Width = width, DataSource = options, DisplayMember = "Text", ValueMember = "Code", ValueType = typeof(string), FlatStyle = FlatStyle.Flat, DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton });
        }
        private static ComboBox ACombo(string name, string[] codes, string value)
        {
            // Adds the current value to the codes, with null treated as "", so SelectedValue can
            // select it even when it is not one of the standard codes.
            ComboBox combo = new ComboBox { Name = name, Width = 340, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Text", ValueMember = "Code" }; combo.DataSource = codes.Concat(new[] { value ?? "" }).Distinct(StringComparer.Ordinal).Select(delegate (string x) { return new AssessmentOption { Code = x, Text = ChoiceLabel(x) }; }).ToList(); combo.SelectedValue = value ?? ""; return combo;
        }
        private static string AValue(ComboBox combo)
        {
            // Falls back to the displayed text when the selected value is not a string.
            return combo.SelectedValue as string ?? combo.Text;
        }
        private static Control AField(TableLayoutPanel table, string label, Control control, string suffix)
        {
            // Appends an auto-sized row with the label in column 0 and the control in column 1. An
            // empty label gives no text, and a non-empty suffix is added in parentheses. Returns
            // the control so the caller can keep a reference.
            int row = table.RowCount++; table.RowStyles.Add(new RowStyle(SizeType.AutoSize)); table.Controls.Add(new Label { AutoSize = true, Text = (label == "" ? "" : AT(label)) + (suffix == "" ? "" : " (" + suffix + ")"), Margin = new Padding(2, 7, 8, 6) }, 0, row); control.Margin = new Padding(2, 4, 2, 4); table.Controls.Add(control, 1, row); return control;
        }
    }
}
