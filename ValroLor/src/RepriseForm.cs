/*
 * Reads opening-balance lines from the clipboard or a file, has Reprise parse and match them
 * against both stores, shows them in a grid with a tick per line, and posts the ticked ones
 * through Reprise.Import. Data runs Paste or OpenFile, then LoadLines, then Fill, then ShowTotals,
 * and Import empties the list again after a successful post. The rows list and the grid stay
 * index-aligned: grid row i is rows[i], and a tick flows back into RepriseRow.Tick through
 * CellValueChanged. The busy flag makes the event handlers ignore changes that Fill and ShowDone
 * make in code. When erp cannot write, every input is disabled and the reason is shown instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    /// Import dialog for a customer's opening balances.
    /// One grid of lines, each ticked only when it can be imported; the totals show how much is imported and lean on the book's currency whatever
    /// the lines say. The reprise date and where things stand sit at the bottom - the book's record, the same for every user.
    internal class RepriseForm : Form
    {
        /// <summary>
        /// Captured once, when the class is first used; every money figure and short date on this
        /// form is written in this culture.
        /// </summary>
        static readonly CultureInfo UI = CultureInfo.CurrentCulture;

        /// Past this many lines a paste would lock the window for a long time.
        public const int MaxLines = 5000;

        readonly ImsStore ims;
        readonly ErpStore erp;
        readonly DataGridView grid;
        readonly Label totals, lErr, lOk;
        readonly CheckBox done;
        readonly Button import;
        /// <summary>
        /// True while Fill or ShowDone change the grid or checkbox from code, so CellValueChanged
        /// and CheckedChanged do not take those changes for user actions.
        /// </summary>
        bool busy;
        /// <summary>
        /// Index i here is grid row i; the list is only ever replaced whole, by LoadLines or
        /// Import, never edited in place.
        /// </summary>
        List<RepriseRow> rows = new List<RepriseRow>();

        /// Set only when an import ran and posted something.
        public string Status = "";

        /// <summary>
        /// For example 120000.5 becomes "120,000.50" under an English culture, with other
        /// separators elsewhere.
        /// </summary>
        static string Money(decimal v) => v.ToString("#,##0.00", UI);

        /// <summary>
        /// Pixel width of the text in that font; null is measured as an empty string.
        /// </summary>
        static int W(string s, Font f) => TextRenderer.MeasureText(s ?? "", f).Width;

        public RepriseForm(ImsStore ims, ErpStore erp, Font font)
        {
            this.ims = ims;
            this.erp = erp;
            Font = font;
            Text = L.T("erpRepTitle");
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // Width is the screen's working width minus 60, held between 744 and 900; a 1366-wide
            // screen gives min(900, 1306) = 900.
            ClientSize = new Size(Math.Max(744, Math.Min(900, Screen.PrimaryScreen.WorkingArea.Width - 60)), 482);
            MinimumSize = new Size(640, 400);

            var help = L.T("erpRepHelp") + "\r\n" + L.T("erpRepExample") + "   ATLAS DISTRIBUTION    F-2025-118    15/03/2025    15/04/2025    120 000,00";
            // The help is measured with word wrap at the label's width, plus 4 pixels; the buttons
            // and the grid are stacked below its bottom edge.
            int helpH = TextRenderer.MeasureText(help, font, new Size(ClientSize.Width - 24, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + 4;
            var lHelp = new Label { Left = 12, Top = 10, Width = ClientSize.Width - 24, Height = helpH, Text = help,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, UseMnemonic = false, UseCompatibleTextRendering = false };
            Controls.Add(lHelp);
            int top = lHelp.Bottom + 4;
            var bPaste = new Button { Left = 12, Top = top, Height = 27, Text = L.T("erpRepPaste") };
            bPaste.Width = Math.Max(100, W(bPaste.Text, font) + 24);
            var bOpen = new Button { Left = bPaste.Right + 6, Top = top, Height = 27, Text = L.T("erpRepOpen") };
            bOpen.Width = Math.Max(120, W(bOpen.Text, font) + 24);
            Controls.Add(bPaste); Controls.Add(bOpen);

            // The grid runs from below the buttons to 96 pixels above the bottom, which leaves
            // room for the totals, the message line and the bottom buttons.
            grid = new SmoothGrid { Left = 12, Top = top + 34, Width = ClientSize.Width - 24, Height = ClientSize.Height - (top + 34) - 96,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, EditMode = DataGridViewEditMode.EditOnEnter,
                BackgroundColor = SystemColors.Window };
            // Column 0 is the tick; columns 1 to 6 follow in the order below, and Fill and the
            // handlers address them by these indexes.
            grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "", Width = 28 });
            foreach (var c in new[] {
                new[] { "colCustomer", "170" }, new[] { "erpRef", "100" }, new[] { "colDate", "82" }, new[] { "erpColDue", "82" },
                new[] { "erpAmountCol", "100" }, new[] { "colStatus", "160" } })
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = L.T(c[0]), Width = int.Parse(c[1], CultureInfo.InvariantCulture), ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
            // Index 5 is the amount column.
            grid.Columns[5].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // A client's name is what most of this list is about; the rest sit to their natural width.
            grid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            Controls.Add(grid);

            // The totals sit apart from the buttons and show '&' as it is.
            int strip = ClientSize.Height - 92;
            totals = TextAccessController.Content(new Label { Left = 12, Top = strip, Width = ClientSize.Width - 24, Height = 18, Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Font = new Font(font, FontStyle.Bold), UseMnemonic = false });
            // lOk and lErr sit in the same place; LoadLines and Import clear both before either is
            // filled.
            lOk = TextAccessController.Content(new Label { Left = 12, Top = strip + 20, Width = ClientSize.Width - 24, Height = 18, Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, ForeColor = Color.DarkGreen, UseMnemonic = false });
            lErr = TextAccessController.Content(new Label { Left = 12, Top = strip + 20, Width = ClientSize.Width - 24, Height = 18, Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, ForeColor = Color.Firebrick, UseMnemonic = false });
            done = new CheckBox { Left = 12, Top = ClientSize.Height - 34, Width = 420, Height = 24, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            import = new Button { Top = ClientSize.Height - 36, Height = 27, Text = L.T("erpRepImport"), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            var bClose = new Button { Top = ClientSize.Height - 36, Height = 27, Text = L.T("btnClose"), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
            bClose.Width = Math.Max(90, W(bClose.Text, font) + 24);
            // Laid out from the right edge inward: Close, then Import 6 pixels to its left, then
            // the checkbox takes whatever width is left, at least 120.
            bClose.Left = ClientSize.Width - 12 - bClose.Width;
            import.Width = Math.Max(100, W(import.Text, font) + 24);
            import.Left = bClose.Left - 6 - import.Width;
            done.Width = Math.Max(120, import.Left - 24);
            Controls.AddRange(new Control[] { totals, lOk, lErr, done, import, bClose });
            CancelButton = bClose;

            bPaste.Click += (s, e) => Paste();
            bOpen.Click += (s, e) => OpenFile();
            import.Click += (s, e) => Import();
            // A checkbox cell only changes its value on commit, so committing as soon as it turns
            // dirty makes CellValueChanged fire on the click rather than when the cell loses
            // focus.
            grid.CurrentCellDirtyStateChanged += (s, e) => { if (grid.CurrentCell is DataGridViewCheckBoxCell && grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            grid.CellValueChanged += (s, e) =>
            {
                // Ignores changes made during Fill, row indexes outside rows, and every column but
                // the tick.
                if (busy || e.RowIndex < 0 || e.RowIndex >= rows.Count || e.ColumnIndex != 0) return;
                object v = grid.Rows[e.RowIndex].Cells[0].Value;
                // A tick is kept only on an importable row whose cell holds true; any non-bool
                // value counts as unticked.
                rows[e.RowIndex].Tick = rows[e.RowIndex].Importable && v is bool && (bool)v;
                ShowTotals();
            };
            done.CheckedChanged += (s, e) => { if (!busy) SetDone(); };
            ShowDone();
            Fill();
            if (!erp.CanWrite)
            {
                bPaste.Enabled = bOpen.Enabled = import.Enabled = done.Enabled = false;
                // The reason is chosen in this order: the book is read-only, then a bad file named
                // by erp.Bad, otherwise nothing is loaded.
                lErr.Text = ims.ReadOnly ? L.T("imsReadOnly") : erp.Bad != "" ? L.F("erpBadFile", erp.Bad) : L.T("imsNotLoaded");
            }
        }

        // The reprise date is the book's record, not the user's machine.
        void ShowDone()
        {
            busy = true;
            try
            {
                // A missing or blank setting counts as not done; the date is added to the label
                // only when it parses as yyyy-MM-dd, so "2025-03-15" shows as the user's short
                // date and anything else leaves the box checked with no date.
                ims.Settings.TryGetValue("acc.reprise.done", out string d);
                d = (d ?? "").Trim();
                done.Checked = d != "";
                done.Text = L.T("erpRepDone") + (d != "" && DateTime.TryParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dd) ? "  (" + dd.ToString("d", UI) + ")" : "");
            }
            finally { busy = false; }
        }

        void SetDone()
        {
            lErr.Text = "";
            // Whether or not the call throws, ShowDone then sets the checkbox and its date from
            // what the settings hold after it.
            try { erp.SetRepriseDone(done.Checked); }
            catch (Exception ex) { lErr.Text = ex.Message; }
            ShowDone();
        }

        /// Lines from a paste or a document.
        public void LoadLines(IList<string> lines)
        {
            lErr.Text = "";
            lOk.Text = "";
            // Past the cap a paste locks the window for minutes.
            if (lines.Count(l => (l ?? "").Trim() != "") > MaxLines + 1)
            {
                // Refused input empties the grid instead of keeping the earlier list.
                rows = new List<RepriseRow>();
                Fill();
                lErr.Text = L.F("erpRepTooMany", MaxLines.ToString("#,##0", UI));
                return;
            }
            // Parsing gets today's date; Match then works on the same list with both stores before
            // anything is shown.
            rows = Reprise.Parse(lines, DateTime.Today);
            Reprise.Match(ims, erp, rows);
            if (rows.Count == 0) lErr.Text = L.T("erpRepNothing");
            Fill();
        }

        void Paste()
        {
            string text = "";
            // Any clipboard failure is treated as an empty clipboard.
            try { if (Clipboard.ContainsText()) text = Clipboard.GetText(); }
            catch (Exception) { }
            // Whitespace-only text leaves the current rows as they are and only shows the message.
            if (text.Trim() == "") { lErr.Text = L.T("erpRepNothing"); return; }
            var wait = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;            // A long list can take time to read.
            try { LoadLines(Reprise.PasteLines(text)); }
            finally { Cursor.Current = wait; }
        }

        void OpenFile()
        {
            using (var d = new OpenFileDialog { Title = L.T("erpRepTitle"), Filter = "Excel, CSV, Word|*.xlsx;*.xlsm;*.xls;*.csv;*.tsv;*.txt;*.docx|*.*|*.*" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                string error;
                var wait = Cursor.Current;
                Cursor.Current = Cursors.WaitCursor;
                List<string> lines;
                // The wait cursor is restored even if reading the file throws; a non-empty error
                // stops before LoadLines, so the current rows stay.
                try { lines = Reprise.FileLines(d.FileName, out error); }
                finally { Cursor.Current = wait; }
                if (error != "") { lErr.Text = error; return; }
                LoadLines(lines);
            }
        }

        string StateText(RepriseRow r)
        {
            // Any state not listed here, including an unknown one, is shown as an amount error.
            switch (r.State)
            {
                case "found": return L.T("erpRepFound");
                case "match": return L.F("erpRepMatch", r.Target);
                case "new": return L.T("erpRepNew");
                case "dup": return L.T("erpRepDup");
                case "twice": return L.T("erpRepTwice");
                case "errclient": return L.T("erpRepErrClient");
                case "errdate": return L.T("erpRepErrDate");
                default: return L.T("erpRepErrAmount");
            }
        }

        /// <summary>
        /// Turns an ISO date into the user's short date; text that does not parse comes back
        /// unchanged, and null stays null.
        /// </summary>
        static string Day(string iso) => DateTime.TryParseExact(iso ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d.ToString("d", UI) : iso;

        void Fill()
        {
            busy = true;
            try
            {
                grid.Rows.Clear();
                var error = new DataGridViewCellStyle { ForeColor = Color.Firebrick };
                var warn = new DataGridViewCellStyle { ForeColor = Color.DarkOrange };      // A match to confirm, or one already done.
                var ready = new DataGridViewCellStyle { ForeColor = Color.RoyalBlue };      // Ready to write.
                // The rows go in at once, and every column is sized from the values first.
                var texts = new List<string[]>();
                var built = new DataGridViewRow[rows.Count];
                for (int i = 0; i < rows.Count; i++)
                {
                    var r = rows[i];
                    bool ok = r.Importable;
                    // Importable rows show formatted values; the others show the text exactly as
                    // read, so the user sees what could not be understood.
                    var t = new[] { r.Client, r.Ref, ok ? Day(r.Date) : r.DateText, ok ? Day(r.Due) : r.DueText,
                        ok ? Money(r.Amount) : r.AmountText, StateText(r) };
                    texts.Add(t);
                    var row = new DataGridViewRow();
                    row.CreateCells(grid, r.Tick, t[0], t[1], t[2], t[3], t[4], t[5]);
                    // The tick cannot be changed on a row that cannot be imported, nor on any row
                    // while the store cannot write.
                    row.Cells[0].ReadOnly = !ok || !erp.CanWrite;
                    if (!ok) row.DefaultCellStyle = error;
                    else if (r.State == "match" || r.State == "dup" || r.State == "twice") row.DefaultCellStyle = warn;
                    else if (r.State == "new") row.DefaultCellStyle = ready;
                    built[i] = row;
                }
                // Indexed by grid column; index 0, the tick, is never measured.
                var w = new int[7];
                for (int col = 1; col <= 6; col++)
                {
                    int c = col;
                    w[col] = W(grid.Columns[col].HeaderText, grid.ColumnHeadersDefaultCellStyle.Font ?? Font) + 14;
                    Func<string[], string> sel = x => x[c - 1];
                    // Per column, besides the header, only the three longest distinct non-empty
                    // values, by character count, are measured, which keeps a long list quick to
                    // size.
                    foreach (string s in texts.Select(sel).Where(t => !string.IsNullOrEmpty(t)).Distinct().OrderByDescending(t => t.Length).Take(3))
                        w[col] = Math.Max(w[col], W(s, Font) + 12);
                }
                // Both date columns are as wide as the widest day can be written in.
                w[3] = w[4] = Math.Max(Math.Max(w[3], w[4]), W(Day("2026-12-31"), Font) + 12);
                // Columns 2 to 5 are capped at 160 pixels, the status column below at 400.
                for (int col = 2; col <= 5; col++) grid.Columns[col].Width = Math.Min(w[col], 160);
                grid.Columns[6].Width = Math.Min(w[6], 400);
                int taken = 0;
                for (int col = 0; col < grid.Columns.Count; col++) if (col != 1) taken += grid.Columns[col].Width;
                // The customer column fills the rest; its minimum is its measured width bounded by
                // what the other columns and a scroll bar leave, but never under 110.
                grid.Columns[1].MinimumWidth = Math.Max(110, Math.Min(w[1], grid.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4 - taken));
                // All rows go in with one call, after the widths are set.
                grid.Rows.AddRange(built);
            }
            finally { busy = false; }
            grid.ClearSelection();
            ShowTotals();
        }

        /// How the lines stand: what will be imported, who is not recognised as a client, how much that is in the book's own currency.
        void ShowTotals()
        {
            // Only lines that are both ticked and importable count toward the totals.
            var sel = rows.Where(r => r.Tick && r.Importable).ToList();
            // Unrecognised clients are counted by name, ignoring case: "Atlas" and "ATLAS" on two
            // lines count once.
            int unknown = sel.Where(r => r.CustomerId <= 0).Select(r => r.Target.ToUpperInvariant()).Distinct().Count();
            string amount = Money(sel.Sum(r => r.Amount));
            // With no lines at all the totals line is left blank.
            totals.Text = rows.Count == 0 ? "" : InBaseCurrency(L.F("erpRepTotals", sel.Count, amount, unknown, rows.Count(r => !r.Importable)), amount);
            import.Enabled = erp.CanWrite && sel.Count > 0;
        }

        internal DataGridView Grid => grid;

        internal string ErrorText => lErr.Text;

        internal string TotalsText => totals.Text;

        /// Totals and amounts are the ledger's figures, so they lean on its currency, not the user's culture; the rest of the line is reused verbatim.
        string InBaseCurrency(string text, string amount)
        {
            string currency = CurrencyLedger.BaseCurrency(ims);
            // Nothing changes when the base currency is DZD or empty; otherwise every "amount DZD"
            // in the text becomes, say, "1,200.00 EUR", which only happens where the localized
            // text puts " DZD" right after the amount.
            return currency == "DZD" || currency == "" ? text : text.Replace(amount + " DZD", amount + " " + currency);
        }

        /// Post what is ticked.
        internal void Import()
        {
            lErr.Text = "";
            lOk.Text = "";
            var wait = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                // The amount is summed from the ticks before posting; the status shows this sum,
                // alongside the two counts Reprise.Import returns.
                decimal amount = rows.Where(r => r.Tick && r.Importable).Sum(r => r.Amount);
                int[] n = Reprise.Import(erp, rows);
                Status = InBaseCurrency(L.F("erpRepStatus", n[0], Money(amount), n[1]), Money(amount));
                lOk.Text = Status;
                // After a post the list and grid are emptied; when Import throws, the rows and
                // grid stay as they were and only the message shows.
                rows = new List<RepriseRow>();
                Fill();
            }
            catch (Exception ex) { lErr.Text = ex.Message; }
            finally { Cursor.Current = wait; }
        }
    }
}
