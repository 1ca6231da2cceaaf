/*
 * Keeps one InventoryScanBatch as the queue and mirrors it in the grid, where each grid row's Tag
 * holds its InventoryScanRow. Fill rebuilds the grid from the queue, and SyncRows copies checkbox
 * and quantity edits back into the queue before any step that reads or changes it. Enter in the
 * barcode box either adds one to an existing row or captures a new row. Apply hands the queue,
 * action and reason to ImsStore.ApplyScanBatch. Errors from scanning or applying are shown in the
 * status label instead of escaping the form.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    /// <summary>
    /// Inventory ▸ Batch scan: internal stock barcodes are scanned into a queue for one warehouse;
    /// a repeated scan adds one unit to its row. The selected rows are then added to stock, checked
    /// against a count (verify) or removed, with a review reason, through ImsStore.ApplyScanBatch.
    /// </summary>
    internal sealed class InventoryScanBatchForm : Form
    {
        readonly ImsStore ims;
        readonly string warehouseId;
        /// <summary>
        /// Not readonly, because Apply replaces the queue after a successful booking.
        /// </summary>
        InventoryScanBatch batch;
        readonly TextBox scan = new TextBox { Name = "scanBatchCode", Width = 260 };
        readonly ComboBox action = new ComboBox { Name = "scanBatchAction", DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        readonly TextBox reason = new TextBox { Name = "scanBatchReason", Dock = DockStyle.Fill, MaxLength = 500 };
        readonly DataGridView grid = new DataGridView { Name = "scanBatchRows", Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = true, RowHeadersVisible = false, BackgroundColor = Color.White, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        readonly Label status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };

        internal InventoryScanBatchForm(ImsStore store, string warehouse)
        {
            ims = store; warehouseId = warehouse;
            // The batch constructor runs the plan, rights and loaded checks, so a failing check
            // throws out of this constructor before any control is built. It also turns a blank
            // warehouse into "main", which is why the title uses batch.WarehouseId.
            batch = new InventoryScanBatch(ims, warehouseId);
            Text = L.T("invBatchScan").TrimEnd('…', '.', ' ') + " · " + ims.WarehouseName(batch.WarehouseId);
            Width = 860; Height = 520; MinimumSize = new Size(640, 380);
            StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; ShowInTaskbar = false;
            foreach (InventoryScanAction a in Enum.GetValues(typeof(InventoryScanAction))) action.Items.Add(a);
            // Choosing by index works because the items are added in enum value order. It lands on
            // Add only while the enum's values run 0, 1, 2… without gaps.
            action.SelectedIndex = (int)InventoryScanAction.Add;

            var top = new TableLayoutPanel { Dock = DockStyle.Top, Height = 70, Padding = new Padding(8, 6, 8, 0), ColumnCount = 4, RowCount = 2 };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            top.Controls.Add(new Label { Text = "Barcode", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0); top.Controls.Add(scan, 1, 0);
            top.Controls.Add(new Label { Text = "Action", AutoSize = true, Anchor = AnchorStyles.Left }, 2, 0); top.Controls.Add(action, 3, 0);
            top.Controls.Add(new Label { Text = "Reason", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1); top.Controls.Add(reason, 1, 1); top.SetColumnSpan(reason, 3);

            // Only this checkbox column and the quantity column are editable; the other columns
            // are read-only copies of the captured row.
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "selected", HeaderText = "", FillWeight = 25 });
            foreach (string[] c in new[] { new[] { "code", "Barcode", "150" }, new[] { "reference", "Reference", "110" }, new[] { "brand", "Brand", "80" }, new[] { "name", "Name", "180" }, new[] { "expected", "In stock", "70" } })
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = c[0], HeaderText = c[1], ReadOnly = true, FillWeight = int.Parse(c[2], CultureInfo.InvariantCulture), SortMode = DataGridViewColumnSortMode.NotSortable });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "quantity", HeaderText = "Quantity", FillWeight = 70, SortMode = DataGridViewColumnSortMode.NotSortable });
            // Removing the tagged row from the queue keeps the next Fill from bringing a deleted
            // line back.
            grid.UserDeletingRow += (s, e) => batch.Rows.Remove((InventoryScanRow)e.Row.Tag);

            var footer = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(8, 5, 8, 5), ColumnCount = 3 };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var apply = new Button { Name = "scanBatchApply", Text = "Apply", AutoSize = true, Height = 25 };
            var close = new Button { Text = "Close", Width = 85, Height = 25, DialogResult = DialogResult.Cancel };
            footer.Controls.Add(status, 0, 0); footer.Controls.Add(apply, 1, 0); footer.Controls.Add(close, 2, 0);

            // SuppressKeyPress keeps Enter from reaching the box. SelectAll lets the next scan
            // overwrite the previous code instead of appending to it.
            scan.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; AddScan(scan.Text.Trim()); scan.SelectAll(); } };
            apply.Click += delegate { Apply(); };
            Controls.Add(grid); Controls.Add(top); Controls.Add(footer);
            // Escape closes the form through the Close button, whose DialogResult is Cancel.
            CancelButton = close;
            Shown += delegate { scan.Focus(); };
        }

        /// <summary>Adds one scanned unit: a new row for a new item, or one more on its existing row.</summary>
        void AddScan(string code)
        {
            try
            {
                // A blank or whitespace-only scan is ignored without a message.
                if (code == "") return;
                int id = InventoryBarcode.Lookup(ims, code);
                // A zero id means no internal label of this workspace matched. The catch below
                // puts this message in the status label.
                if (id == 0) throw new ArgumentException("This barcode is not an internal stock label of this workspace.");
                // Edits must reach the queue before Fill rebuilds the grid, or they are lost. For
                // example, a quantity typed as 5 followed by a scan of the same code gives 6, not
                // 2.
                SyncRows();
                InventoryScanRow row = batch.Rows.FirstOrDefault(r => r.ItemId == id);
                if (row != null) row.Quantity += 1m;
                else { row = ims.CaptureScanRow(id, code, batch.WarehouseId); batch.Rows.Add(row); }
                // The whole grid is rebuilt, not just the changed row.
                Fill();
                status.Text = row.Reference + " " + row.Brand + ": " + StocktakeSessions.Decimal(row.Quantity);
            }
            catch (Exception ex) { status.Text = ex.Message; }
        }

        /// <summary>Copies the edited quantities and selection from the grid back to the queue.</summary>
        void SyncRows()
        {
            grid.EndEdit();
            foreach (DataGridViewRow r in grid.Rows)
            {
                var row = (InventoryScanRow)r.Tag;
                // An unset checkbox cell holds null, which Convert.ToBoolean turns into false, so
                // the row counts as unselected.
                row.Selected = Convert.ToBoolean(r.Cells["selected"].Value);
                row.Quantity = ImsStore.ParseNumber(Convert.ToString(r.Cells["quantity"].Value));
            }
        }

        void Fill()
        {
            // Clearing drops the old grid rows; the queue rows are kept and re-added in queue
            // order, each tagged again.
            grid.Rows.Clear();
            foreach (InventoryScanRow row in batch.Rows)
            {
                int i = grid.Rows.Add(row.Selected, row.Code, row.Reference, row.Brand, row.Name, StocktakeSessions.Decimal(row.Expected), StocktakeSessions.Decimal(row.Quantity));
                grid.Rows[i].Tag = row;
            }
        }

        void Apply()
        {
            try
            {
                // The grid may hold uncommitted edits, so they are pulled into the queue before
                // booking.
                SyncRows();
                int booked = ims.ApplyScanBatch(batch, (InventoryScanAction)action.SelectedItem, reason.Text);
                // A fresh queue (and operation id) follows a successful batch; after a failure the
                // same queue is kept, so a retry cannot book twice.
                batch = new InventoryScanBatch(ims, warehouseId);
                // The reason is cleared only here, on success; after a failure the user's reason
                // stays for the retry.
                Fill(); reason.Text = "";
                status.Text = booked.ToString(CultureInfo.CurrentCulture) + " stock movement(s) saved.";
                scan.Focus();
            }
            catch (Exception ex) { status.Text = ex.Message; }
        }
    }
}
