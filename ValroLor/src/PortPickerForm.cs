/*
 * Shows a modal dialog for picking a port within one destination country. Each edit of the search
 * box re-runs Ports.Search with the stored country and rebuilds the list. Selecting a single row
 * fills the detail box and enables the choose button. Choosing, by button, Enter or double-click,
 * stores the row's Port in SelectedPort and closes with OK only when that port's country code
 * equals the stored country.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace ValroLor
{
    public sealed class PortPickerForm : Form
    {
        private readonly TextBox query;
        private readonly ListView results;
        private readonly Label summary;
        private readonly TextBox detail;
        private readonly Button choose;
        /// <summary>
        /// Holds the trimmed, upper-cased destination country. It is used both to filter the search
        /// and for the final check in SelectPort.
        /// </summary>
        private readonly string country;

        /// <summary>
        /// SelectedPort can be set even when the dialog does not end with OK, because SelectPort
        /// assigns it before the country check.
        /// </summary>
        public Port SelectedPort { get; private set; }

        public PortPickerForm(string destinationCountry, string initialQuery)
        {
            // A null country becomes an empty string, and " de " becomes "DE".
            country = (destinationCountry ?? "").Trim().ToUpperInvariant();
            Text = L.T("tkPortPickerTitle");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            MinimumSize = new Size(660, 440);
            Size = new Size(840, 560);
            Font = new Font("Tahoma", 9f);
            Padding = new Padding(10);

            TableLayoutPanel layout = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 7
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Row 3 takes all leftover height for the results list, while row 5 below is fixed at
            // 100 pixels for the detail box.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // When no country was given, the heading shows the tkPortCountryFirst text in place of
            // a code.
            Label head = new Label {
                AutoSize = true,
                MaximumSize = new Size(1400, 0),
                Text = L.F("tkPortCountry", new object[] { (country == "" ? L.T("tkPortCountryFirst") : country) }) + "\r\n" + L.T("tkPortPickHint"),
                Margin = new Padding(0, 0, 0, 8)
            };
            layout.Controls.Add(head, 0, 0);

            Label searchLab = new Label { AutoSize = true, Text = L.T("tkPortSearch"), Margin = new Padding(0, 0, 0, 2) };
            layout.Controls.Add(searchLab, 0, 1);
            query = new TextBox {
                Dock = DockStyle.Fill,
                Text = initialQuery ?? "",
                Margin = new Padding(0, 0, 0, 8)
            };
            layout.Controls.Add(query, 0, 2);

            results = new ListView {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false,
                GridLines = true
            };
            results.Columns.Add(L.T("tkPortId"), 100);
            results.Columns.Add(L.T("tkPod"), 180);
            results.Columns.Add(L.T("tkPortSource"), 190);
            results.Columns.Add(L.T("tkPortEdition"), 135);
            results.Columns.Add(L.T("tkPortStatus"), 210);
            layout.Controls.Add(results, 0, 3);

            summary = TextAccessController.Content(new Label {
                AutoSize = true,
                MaximumSize = new Size(1400, 0),
                Margin = new Padding(0, 6, 0, 2)
            });
            layout.Controls.Add(summary, 0, 4);

            detail = new TextBox {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                Multiline = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                Margin = new Padding(0, 3, 0, 3)
            };
            layout.Controls.Add(detail, 0, 5);

            FlowLayoutPanel buttonRow = new FlowLayoutPanel {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft
            };
            Button cancel = new Button {
                AutoSize = true,
                Text = L.T("btnCancel"),
                DialogResult = DialogResult.Cancel,
                MinimumSize = new Size(82, 26)
            };
            // The choose button starts disabled, and ShowSelection enables it only while exactly
            // one row is selected.
            choose = new Button {
                AutoSize = true,
                Text = L.T("tkPortChoose"),
                Enabled = false,
                MinimumSize = new Size(110, 26)
            };
            buttonRow.Controls.Add(cancel);
            buttonRow.Controls.Add(choose);
            layout.Controls.Add(buttonRow, 0, 6);

            Controls.Add(layout);
            CancelButton = cancel;
            AcceptButton = choose;
            // Every keystroke clears and refills the whole list.
            query.TextChanged += delegate { RefreshResults(); };
            results.SelectedIndexChanged += delegate { ShowSelection(); };
            choose.Click += delegate { SelectPort(); };
            results.DoubleClick += delegate { SelectPort(); };
            // The initial query text is selected when the form is first shown, so typing replaces
            // it.
            Shown += delegate { query.Focus(); query.SelectAll(); };

            // Fills the list from the initial query before the form is shown.
            RefreshResults();
            layout.SizeChanged += delegate {
                // Keeps the two labels wrapping at the layout width minus 4, never below 200; a
                // width of 150 gives 200.
                head.MaximumSize = new Size(Math.Max(200, layout.ClientSize.Width - 4), 0);
                summary.MaximumSize = head.MaximumSize;
            };
        }

        /// <summary>
        /// A port that needs no review is labelled historical when its Status starts with
        /// "historical", ignoring case, and listed otherwise. A port that does need review shows
        /// its ReviewReason text.
        /// </summary>
        private static string StatusOf(Port p)
        {
            if (!p.NeedsReview) return L.T(p.Status.StartsWith("historical", StringComparison.OrdinalIgnoreCase) ? "tkPortHistorical" : "tkPortListed");
            return p.ReviewReason;
        }

        private void RefreshResults()
        {
            List<Port> rows = Ports.Search(country, query.Text, 30000);
            // The try/finally makes sure EndUpdate always runs, so list redrawing resumes even if
            // building an item throws.
            results.BeginUpdate();
            try {
                results.Items.Clear();
                foreach (Port p in rows) {
                    ListViewItem item = new ListViewItem(new string[] {
                        p.Key,
                        Ports.NameOf(p),
                        p.Source,
                        p.Edition,
                        StatusOf(p)
                    });
                    // The Port is kept in Tag so selection handlers can recover it without
                    // searching again.
                    item.Tag = p;
                    results.Items.Add(item);
                }
            } finally {
                results.EndUpdate();
            }
            summary.Text = L.F("tkPortResults", new object[] { rows.Count }) + "  " + L.T("tkPortManual");
            // Clearing the items drops any selection, so this call disables choose and empties the
            // detail box.
            ShowSelection();
        }

        private void ShowSelection()
        {
            choose.Enabled = results.SelectedItems.Count == 1;
            if (!choose.Enabled) { detail.Text = ""; return; }
            Port p = (Port)results.SelectedItems[0].Tag;
            // Coordinates show only when both values are present. They use invariant formatting
            // with up to six decimals and no trailing zeros, so 53.5500 prints as 53.55.
            string coordinate = p.Latitude.HasValue && p.Longitude.HasValue
                ? p.Latitude.Value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) + ", "
                    + p.Longitude.Value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)
                    + " (" + p.CoordinateSource + ")"
                : "";
            // The first line shows the LOCODE when there is one and the key otherwise. The WPI id
            // appears only next to a LOCODE.
            detail.Text =
                (p.Locode != "" ? "UN/LOCODE " + p.Locode : p.Key)
                + (p.WpiId != "" && p.Locode != "" ? "  |  WPI: " + p.WpiId : "") + "\r\n"
                + p.Source + " — " + p.Edition + "  |  " + StatusOf(p)
                + (coordinate != "" ? "\r\n" + coordinate : "");
        }

        private void SelectPort()
        {
            // Double-clicking with no single selected row does nothing.
            if (results.SelectedItems.Count != 1) return;
            SelectedPort = (Port)results.SelectedItems[0].Tag;
            // On a mismatch the dialog stays open. With an empty country, only a port whose
            // CountryCode is also empty passes.
            if (SelectedPort.CountryCode != country) return;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
