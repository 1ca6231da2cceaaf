/*
 * Shows the stock rows returned by a caller-supplied reader in a read-only grid, and shows the
 * relation evidence for the selected row in a text box below it. Every load and every evidence
 * render calls Guard before and after it touches data. Access-change events and a 500 ms timer
 * both call CheckAccess, which turns any failed check into Revoke. Revoke clears what is on screen
 * and closes the form. Each grid row keeps its FinderInventoryRow in Tag so that ShowEvidence can
 * read it back.
 */
namespace ValroLor
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Forms;

    internal sealed class FinderInventoryForm : Form
    {
        private readonly ImsStore ims;
        /// <summary>
        /// Called on every load, including each Refresh click; the form keeps nothing between loads
        /// except what is in the grid.
        /// </summary>
        private readonly Func<List<FinderInventoryRow>> read;
        /// <summary>
        /// An optional extra access check that runs after FinderInventoryLookup.RequireRead; null
        /// skips it.
        /// </summary>
        private readonly Action require;
        private readonly DataGridView stock;
        private readonly TextBox evidence;
        private readonly Label reference;
        private readonly Label status;
        private readonly Button refresh;
        private readonly Timer timer;
        /// <summary>
        /// The handler is kept in a field so that Dispose can detach this same delegate from both
        /// access events.
        /// </summary>
        private EventHandler changed;
        /// <summary>
        /// Set only by Revoke and never cleared; once it is true, loading and evidence rendering
        /// stop early.
        /// </summary>
        private bool revoked;

        internal FinderInventoryForm(ImsStore store, string selected, Func<List<FinderInventoryRow>> reader, Font font, Action guard)
        {
            UnifiedPartsText.Init();
            ims = store;
            read = reader;
            require = guard;
            Font = font;
            Text = FinderInventoryText.T("title");
            Size = new System.Drawing.Size(1220, 640);
            MinimumSize = new System.Drawing.Size(800, 440);
            AutoScaleMode = AutoScaleMode.Font;
            StartPosition = FormStartPosition.CenterParent;
            stock = new DataGridView
            {
                Name = "finderInventoryResults",
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToOrderColumns = false,
                RowHeadersVisible = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoGenerateColumns = false,
                BackgroundColor = SystemColors.Window,
                BorderStyle = BorderStyle.FixedSingle
            };
            evidence = new TextBox { Name = "finderInventoryEvidence", Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, WordWrap = true, ScrollBars = ScrollBars.Vertical };
            reference = TextAccessController.Content(new Label { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(5) });
            // The caller's selection is shown only as the heading text; nothing here filters on
            // it.
            reference.Text = selected;
            status = TextAccessController.Content(new Label { AutoSize = true, Margin = new Padding(10, 8, 3, 3) });
            refresh = new Button { AutoSize = true, Name = "finderInventoryRefresh" };
            timer = new Timer { Interval = 500 };
            // headers and widths are parallel arrays, and each header serves as both the column
            // Name and the text key. Index 5 is the quantity column, which is right-aligned below.
            string[] headers = { "status", "match", "brand", "number", "name", "quantity", "warehouse", "bin", "item" };
            int[] widths = { 130, 190, 125, 135, 210, 80, 160, 110, 85 };
            for (int index = 0; index < headers.Length; index++)
                stock.Columns.Add(new DataGridViewTextBoxColumn { Name = headers[index], HeaderText = FinderInventoryText.T(headers[index]), Width = widths[index], SortMode = DataGridViewColumnSortMode.NotSortable });
            stock.Columns[5].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            Label notice = new Label { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(5), Text = FinderInventoryText.T("notice") };
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Padding = new Padding(3) };
            refresh.Text = ConsistentFinderText.T("refresh");
            Button close = new Button { Text = ConsistentFinderText.T("close"), AutoSize = true, DialogResult = DialogResult.Cancel };
            actions.Controls.AddRange(new Control[] { refresh, close, status });
            CancelButton = close;
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(7) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The evidence box keeps a fixed 100-pixel row, so the grid in the 100% row takes all
            // the height that is left.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(reference, 0, 0); layout.Controls.Add(notice, 0, 1); layout.Controls.Add(stock, 0, 2); layout.Controls.Add(evidence, 0, 3); layout.Controls.Add(actions, 0, 4);
            Controls.Add(layout);
            refresh.Click += delegate { LoadRows(); };
            stock.SelectionChanged += delegate { ShowEvidence(); };
            stock.CurrentCellChanged += delegate { ShowEvidence(); };
            changed = delegate
            {
                // The events may be raised before the handle exists, or after disposal, or from
                // another thread. Those early cases are ignored. Otherwise the check is posted to
                // the UI thread, and an InvalidOperationException from BeginInvoke is swallowed.
                if (IsDisposed || Disposing || !IsHandleCreated) return;
                // Disposal is checked again inside the action, because the form can close between
                // posting the check and running it.
                Action check = () => { if (!IsDisposed && !Disposing) CheckAccess(); };
                if (InvokeRequired) { try { BeginInvoke(check); } catch (InvalidOperationException) { } }
                else check();
            };
            PlanAccess.Changed += changed;
            EmployeeAccess.Changed += changed;
            Shown += delegate
            {
                // The first load waits until Shown. The timer starts only if that load did not
                // revoke access.
                LoadRows();
                if (!revoked && !IsDisposed) timer.Start();
            };
            // The timer polls access every 500 ms, on top of the access events.
            timer.Tick += delegate { CheckAccess(); };
            FormClosed += delegate { timer.Stop(); };
            Load += delegate { Quiet.Place(this, Owner); };
        }

        /// <summary>
        /// Returns nothing; it signals a denial only by throwing from either check.
        /// </summary>
        private void Guard()
        {
            FinderInventoryLookup.RequireRead(ims);
            if (require != null) require();
        }

        private void CheckAccess()
        {
            // Every exception counts as lost access here, not only UnauthorizedAccessException.
            try { Guard(); }
            catch { Revoke(); }
        }

        private void Revoke()
        {
            // The timer, the events and the loads can all fail repeatedly, so this check makes the
            // clearing and Close run once.
            if (revoked) return;
            revoked = true;
            timer.Stop();
            stock.Rows.Clear();
            evidence.Clear();
            reference.Text = "";
            status.Text = "";
            refresh.Enabled = false;
            Close();
        }

        /// <summary>
        /// The checks run in priority order. For example, an archived row with quantity 3 shows the
        /// archived text, and an active validated row with a null quantity shows absent. A quantity
        /// of 0 or less shows zero.
        /// </summary>
        private string Availability(FinderInventoryRow row)
        {
            if (row.Archived) return BusinessRecordLifecycleText.T("lifeArchived");
            if (row.UnvalidatedNumber) return FinderInventoryText.T("unvalidated");
            if (!row.Quantity.HasValue) return FinderInventoryText.T("absent");
            return row.Quantity.Value > 0 ? FinderInventoryText.T("available") : FinderInventoryText.T("zero");
        }

        private void LoadRows()
        {
            try
            {
                // Checking both before and after read keeps rows fetched after access was lost off
                // the screen.
                Guard();
                List<FinderInventoryRow> rows = read();
                Guard();
                stock.Rows.Clear(); evidence.Clear();
                foreach (FinderInventoryRow row in rows)
                {
                    if (revoked) return;
                    // Requested rows show the requested label. Other rows show their localized
                    // relation kinds, with duplicates removed and joined by commas, so two
                    // assertions of the same kind give one label.
                    string source = row.Requested ? FinderInventoryText.T("requested") : string.Join(", ", row.Assertions.Select(a => L.T("up.relation." + a.Kind)).Distinct().ToArray());
                    if (row.Candidate) source += " · " + FinderInventoryText.T("candidate");
                    // The quantity drops trailing zeros: 2.500 shows as 2.5 in the current
                    // culture's notation. A null quantity shows a dash, and an ItemId of 0 leaves
                    // the item cell blank.
                    int index = stock.Rows.Add(Availability(row), source, row.Brand, row.Number, row.Name,
                        row.Quantity.HasValue ? row.Quantity.Value.ToString("0.############################", CultureInfo.CurrentCulture) : "—",
                        row.WarehouseName, row.Location, row.ItemId == 0 ? "" : row.ItemId.ToString(CultureInfo.InvariantCulture));
                    // ShowEvidence reads the row back from this Tag.
                    stock.Rows[index].Tag = row;
                    // Archived rows are greyed out whatever their stock. Only active rows with a
                    // positive quantity turn green.
                    if (row.Archived) stock.Rows[index].DefaultCellStyle.ForeColor = SystemColors.GrayText;
                    else if (row.Quantity.HasValue && row.Quantity.Value > 0) stock.Rows[index].DefaultCellStyle.ForeColor = System.Drawing.Color.DarkGreen;
                }
                if (revoked) return;
                Guard();
                status.Text = string.Format(CultureInfo.CurrentCulture, FinderInventoryText.T("checked"), DateTime.Now.ToString("T", CultureInfo.CurrentCulture));
                // Selecting the first cell lets the selection handlers fire. The explicit call
                // after it also refreshes the evidence box when the grid is empty.
                if (stock.Rows.Count > 0) stock.CurrentCell = stock.Rows[0].Cells[0];
                ShowEvidence();
            }
            catch (UnauthorizedAccessException) { Revoke(); }
            catch (Exception exception)
            {
                // A denial revokes and closes the form. Any other failure keeps the form open with
                // an empty grid and the error message in the status label.
                stock.Rows.Clear(); evidence.Clear(); status.Text = exception.Message;
            }
        }

        private void ShowEvidence()
        {
            // Clearing the grid during Revoke raises selection events, and this return keeps those
            // from running Guard again.
            if (revoked) return;
            try
            {
                Guard();
                // With no current row, or a Tag that is not a FinderInventoryRow, the box is left
                // empty.
                FinderInventoryRow row = stock.CurrentRow == null ? null : stock.CurrentRow.Tag as FinderInventoryRow;
                evidence.Clear();
                if (row == null) return;
                System.Text.StringBuilder text = new System.Text.StringBuilder();
                text.AppendLine(row.Brand + " · " + row.Number);
                if (row.Duplicate) text.AppendLine(FinderInventoryText.T("duplicate"));
                if (row.UnvalidatedNumber) text.AppendLine(FinderInventoryText.T("unvalidated"));
                if (row.Archived) text.AppendLine(BusinessRecordLifecycleText.T("lifeItemArchived"));
                if (!string.IsNullOrWhiteSpace(row.Notes)) text.AppendLine(string.Format(CultureInfo.CurrentCulture, FinderInventoryText.T("notes"), row.Notes.Trim()));
                // Each assertion adds its localized kind, and then, if it has evidence, four
                // lines: publisher and title, edition and page, URL, and note.
                foreach (CatalogRelation relation in row.Assertions)
                {
                    text.AppendLine(L.T("up.relation." + relation.Kind));
                    CatalogEvidence evidenceItem = relation.Evidence;
                    if (evidenceItem != null)
                    {
                        text.AppendLine(evidenceItem.Publisher + " · " + evidenceItem.Title);
                        text.AppendLine(evidenceItem.Edition + " · " + evidenceItem.Page);
                        text.AppendLine(evidenceItem.Url);
                        text.AppendLine(evidenceItem.Note);
                    }
                }
                // Checked once more so that text built after access was lost is not shown.
                Guard();
                evidence.Text = text.ToString();
            }
            catch (UnauthorizedAccessException) { Revoke(); }
            catch (Exception exception)
            {
                // Unlike LoadRows, this keeps the grid and shows the error only in the status
                // label.
                evidence.Clear(); status.Text = exception.Message;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Detaching the handler stops later access changes from reaching the disposed form
                // through the handler kept in changed.
                timer.Dispose();
                PlanAccess.Changed -= changed;
                EmployeeAccess.Changed -= changed;
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A plain data row passed from the reader into the grid's Tag. A null Quantity means no stock
    /// record, which is different from zero. Its strings default to empty and Assertions defaults
    /// to an empty list.
    /// </summary>
    public sealed class FinderInventoryRow
    {
        public int ItemId;
        public string PartId = "", Brand = "", Number = "", Name = "";
        public string RelationKind = "", Location = "", WarehouseId = "", WarehouseName = "", Notes = "";
        public decimal? Quantity;
        public bool Requested, Candidate, Duplicate, UnvalidatedNumber, Archived;
        public List<CatalogRelation> Assertions = new List<CatalogRelation>();
    }
}
