/*
 * Lets the user pick one location record of a given country and kind from the reference catalogue.
 * The constructor trims country and kind, upper-cases the country and lower-cases the kind, then
 * builds a heading, a search box seeded with the given text, a five-column list and Cancel/Choose
 * buttons. Each change to the search text calls Fill again, and Fill asks
 * ReferenceCatalog.SearchLocations for at most 500 matches. Pick accepts only a single selected
 * row. It stores that row's record in SelectedLocation and closes the form with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValroLor
{
    /// <summary>
    /// Picks one official location record (city, port or airport) of a country from the
    /// reference catalogue. The typed text is the first query; SelectedLocation is the pick.
    /// </summary>
    public sealed class ReferencePickerForm : Form
    {
        private readonly TextBox query;
        private readonly ListView results;
        private readonly Button choose;
        /// <summary>
        /// Held already normalised: trimmed, never null, with the country upper-case and the kind
        /// lower-case.
        /// </summary>
        private readonly string country, kind;

        /// <summary>
        /// Stays null until Pick runs, so read it only after the dialog has returned OK.
        /// </summary>
        public LocationReference SelectedLocation { get; private set; }

        public ReferencePickerForm(string country, string kind, string text)
        {
            // A null country becomes empty, and " dz" becomes "DZ".
            this.country = (country ?? "").Trim().ToUpperInvariant();
            this.kind = (kind ?? "").Trim().ToLowerInvariant();
            // TrimEnd removes every trailing ellipsis or dot, so the window title shows the bare
            // word of the button text.
            Text = RouteText.T("choose").TrimEnd('…', '.');
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            MinimumSize = new Size(600, 400);
            Size = new Size(780, 520);
            Font = new Font("Tahoma", 9f);
            Padding = new Padding(10);

            Label head = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 0, 0, 6),
                Text = RouteText.T("country") + ": " + (this.country == "" ? "—" : this.country) + "   " + L.T("tkPortPickHint") };
            query = new TextBox { Dock = DockStyle.Top, Text = text ?? "" };
            results = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, GridLines = true };
            results.Columns.Add(L.T("tkPortId"), 110);
            // The name column is headed "discharge" only when the kind is exactly "port"; any
            // other kind, including empty, gets "dispatch".
            results.Columns.Add(RouteText.T(this.kind == "port" ? "discharge" : "dispatch"), 240);
            results.Columns.Add(RouteText.T("country"), 110);
            results.Columns.Add(L.T("tkPortSource"), 170);
            results.Columns.Add(L.T("tkPortEdition"), 100);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            Button cancel = new Button { AutoSize = true, Text = RouteText.T("cancel"), DialogResult = DialogResult.Cancel, MinimumSize = new Size(82, 26) };
            // This button has no DialogResult, so choosing always goes through Pick and its
            // single-row check.
            choose = new Button { AutoSize = true, Text = RouteText.T("choose"), Enabled = false, MinimumSize = new Size(100, 26) };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(choose);
            // The filled list goes in first so the top and bottom bands keep their room.
            Controls.Add(results);
            Controls.Add(buttons);
            Controls.Add(query);
            Controls.Add(head);
            CancelButton = cancel;

            // The list is refilled on every keystroke.
            query.TextChanged += delegate { Fill(); };
            results.SelectedIndexChanged += delegate { choose.Enabled = results.SelectedItems.Count == 1; };
            results.DoubleClick += delegate { Pick(); };
            choose.Click += delegate { Pick(); };
            // Putting the caret after the seeded text means the next keystroke extends the query
            // rather than replacing it.
            Shown += delegate { query.Focus(); query.SelectionStart = query.Text.Length; };
            // The first fill runs with the seeded text, so the list is already populated when the
            // form opens.
            Fill();
        }

        private void Fill()
        {
            results.BeginUpdate();
            results.Items.Clear();
            foreach (LocationReference p in ReferenceCatalog.SearchLocations(country, kind, query.Text, 500))
            {
                // Tag carries the record itself for Pick to read. The region is appended after " ·
                // " only when Admin1 is non-empty.
                var it = new ListViewItem(new[] { p.Id, p.Name, p.Country + (p.Admin1 != "" ? " · " + p.Admin1 : ""), p.Source, p.Edition }) { Tag = p };
                results.Items.Add(it);
            }
            results.EndUpdate();
            // A single hit is preselected, so Enter on the button takes it.
            if (results.Items.Count == 1) results.Items[0].Selected = true;
            // Clearing the list drops any earlier selection, so the button state is set again here
            // from the fresh list.
            choose.Enabled = results.SelectedItems.Count == 1;
        }

        private void Pick()
        {
            // A double-click with no row selected does nothing.
            if (results.SelectedItems.Count != 1) return;
            SelectedLocation = (LocationReference)results.SelectedItems[0].Tag;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
