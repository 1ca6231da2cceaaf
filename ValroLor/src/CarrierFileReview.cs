/*
 * Builds a modal dialog for a carrier event file preview. It shows a summary of added, already
 * present and rejected counts, a four-column list of the preview rows, and Close and Apply buttons
 * whose DialogResult reports the choice. In link mode the Apply button carries the link wording
 * from CarrierFileLink.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValroLor {
// Final preview before a local Carrier Events JSON file contributes rows to
// the shipment.
sealed class CarrierFileReview : Form {
    internal CarrierFileReview(Shipment shipment, CarrierFilePreview preview, bool link = false) {
        Name = "carrierFileReview";
        Text = L.T("tkFileTitle");
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(790, 470);
        MinimumSize = new Size(575, 325);
        ShowInTaskbar = false;
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), RowCount = 3, ColumnCount = 1 };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(table);
        var summary = new Label {
            Name = "carrierFileSummary", Dock = DockStyle.Fill, AutoSize = true,
            Text = L.F("tkFileSummary", shipment.Id, shipment.Name, preview.Added,
                     preview.Already, preview.Rejected),
            Padding = new Padding(0, 0, 0, 6)
        };
        table.Controls.Add(summary, 0, 0);
        var grid = new ListView {
            Name = "carrierFileEvents", Dock = DockStyle.Fill, View = View.Details,
            FullRowSelect = true, HideSelection = false
        };
        foreach (string column in new[] { "tkFileEvent", "tkFileDate", "tkFileIdentifiers", "tkFileResult" })
            grid.Columns.Add(L.T(column), 145);
        foreach (var row in preview.Rows) grid.Items.Add(new ListViewItem(row));
        // Columns take 18, 25 and 33 percent of the client width minus 24, never less than 540,
        // and the last column gets the remainder so integer rounding leaves no gap. With a client
        // width of 624 the base is 600, giving widths of 108, 150, 198 and 144.
        grid.SizeChanged += delegate {
            int width = Math.Max(540, grid.ClientSize.Width - 24);
            grid.Columns[0].Width = width * 18 / 100;
            grid.Columns[1].Width = width * 25 / 100;
            grid.Columns[2].Width = width * 33 / 100;
            grid.Columns[3].Width = width - grid.Columns[0].Width - grid.Columns[1].Width - grid.Columns[2].Width;
        };
        table.Controls.Add(grid, 0, 1);
        var buttons = new FlowLayoutPanel {
            Dock = DockStyle.Fill, AutoSize = true, WrapContents = true,
            FlowDirection = FlowDirection.RightToLeft
        };
        var cancel = new Button { Name = "carrierFileCancel", AutoSize = true, Text = L.T("btnClose"),
                                  DialogResult = DialogResult.Cancel };
        // && binds tighter than ||, so Apply is enabled when rows would be added, or in link mode
        // when some rows are already present; Added 0 with Already 3 enables it only when linking.
        var apply = new Button { Name = "carrierFileApply", AutoSize = true,
                                 Text = link ? CarrierFileLink.Link : L.T("tkFileApply"),
                                 Enabled = preview.Added > 0 || link && preview.Already > 0,
                                 DialogResult = DialogResult.OK };
        // With right-to-left flow, the first button added, Close, sits at the far right.
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(apply);
        table.Controls.Add(buttons, 0, 2);
        // Pressing Escape triggers the Close button, which returns Cancel.
        CancelButton = cancel;
    }
}
}
