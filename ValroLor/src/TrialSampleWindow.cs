/*
 * Shows a trial sample company's parts, stock, customers, quotes and invoices in tabs. A tab is
 * created only when the sample can read its module at construction. RefreshData rebuilds every
 * list from sample.Inventory when the window is shown, on each search keystroke and after an edit
 * dialog returns OK. AccessChanged is fired by the plan and employee access events and by a
 * 1.5-second timer. It closes the window, and any open dialog, once the sample is no longer
 * current or a tab's module becomes unreadable; otherwise it re-enables the action buttons through
 * CanAct. Edit hosts one two-column dialog shared by stock adjustment, new customer and new sale.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    internal sealed class TrialSampleWindow : Form
    {
        private readonly TrialSampleCompany sample;
        private readonly Data catalogue;
        private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill, Name = "trialSampleTabs" };
        /// <summary>
        /// Keyed by tab kind; only tabs created at construction have entries, so later access
        /// grants add no tab.
        /// </summary>
        private readonly Dictionary<string, ListView> views = new Dictionary<string, ListView>();
        /// <summary>
        /// Keyed by action key and re-evaluated through CanAct; Dictionary.Add throws on a
        /// duplicate key, so each action key may be added once.
        /// </summary>
        private readonly Dictionary<string, Button> actions = new Dictionary<string, Button>();
        /// <summary>
        /// A single search box sits only on the parts tab and filters only the parts list.
        /// </summary>
        private readonly TextBox search = new TextBox { Width = 270, Name = "trialSampleQuery" };
        /// <summary>
        /// Polls access every 1500 ms, alongside the PlanAccess and EmployeeAccess events.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 1500 };
        /// <summary>
        /// Holds the dialog currently shown by Edit or ShowDocument, and null otherwise, so
        /// AccessChanged can close it.
        /// </summary>
        private Form editor;

        internal TrialSampleWindow(TrialSampleCompany value)
        {
            sample = value;
            // Used only for TrName, which gives the displayed names of parts and lines.
            catalogue = Data.TrialSampleData();
            Name = "trialSampleCompany";
            Text = TrialSampleText.Title;
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(640, 440);
            Size = new Size(820, 570);

            TableLayoutPanel bar = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10), ColumnCount = 2 };
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bar.Controls.Add(new Label { Text = TrialSampleText.Title, AutoSize = true, Font = new Font(Font, FontStyle.Bold) }, 0, 0);
            bar.Controls.Add(new Label { Text = TrialSampleText.T("hint"), AutoSize = true }, 0, 1);
            Button back = ButtonFor("back", delegate { Close(); });
            bar.Controls.Add(back, 1, 0);
            Button remove = ButtonFor("clear", delegate
            {
                // Removal needs CanRemove and an explicit Yes; Button2 (No) is the default, so
                // pressing Enter does not delete.
                if (!sample.CanRemove || MessageBox.Show(this, T("clearConfirm"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
                // The window closes only when Remove succeeds; on failure the innermost exception
                // message is shown and the window stays open.
                try { sample.Remove(); Close(); }
                catch (Exception ex) { MessageBox.Show(this, ex.GetBaseException().Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            });
            // Set once here; AccessChanged and RefreshData never re-evaluate this button.
            remove.Enabled = sample.CanRemove;
            bar.Controls.Add(remove, 1, 1);
            // Docked controls are laid out from the last added, so the Top bar takes its height
            // first and the Fill tabs get the rest.
            Controls.Add(tabs);
            Controls.Add(bar);
            CancelButton = back;

            // QUO and FAC both need "sales" read access, through Module.
            foreach (string kind in new[] { "parts", "stock", "customers", "QUO", "FAC" })
                if (sample.CanRead(Module(kind)))
                    AddPage(kind);

            // Each keystroke rebuilds every tab's list, not just parts.
            search.TextChanged += delegate { RefreshData(); };
            PlanAccess.Changed += AccessChanged;
            EmployeeAccess.Changed += AccessChanged;
            timer.Tick += AccessChanged;
            // Starting the timer and the first fill wait until Shown, because AccessChanged
            // ignores calls until the handle exists.
            Shown += delegate { timer.Start(); RefreshData(); };
        }

        protected override void Dispose(bool disposing)
        {
            // Unhooking the static events matters: they would otherwise keep the closed window
            // reachable and keep calling into it.
            if (disposing)
            {
                timer.Stop();
                timer.Dispose();
                PlanAccess.Changed -= AccessChanged;
                EmployeeAccess.Changed -= AccessChanged;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Maps a tab kind to its access module, for example "FAC" to "sales" and "stock" to
        /// "stock".
        /// </summary>
        private static string Module(string kind) { return kind == "QUO" || kind == "FAC" ? "sales" : kind; }
        private static string T(string key) { return TrialSampleText.T(key); }

        private static Button ButtonFor(string key, Action click)
        {
            Button b = new Button { Name = "trialSample-" + key, Text = T(key), AutoSize = true, MinimumSize = new Size(86, 30) };
            b.Click += delegate { click(); };
            return b;
        }

        /// <summary>
        /// Columns keyed name, customer or address are 215 px wide; all others are 140 px.
        /// </summary>
        private static ListView ListFor(params string[] columns)
        {
            ListView view = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Dock = DockStyle.Fill };
            foreach (string column in columns)
                view.Columns.Add(T(column), column == "name" || column == "customer" || column == "address" ? 215 : 140);
            return view;
        }

        /// <summary>
        /// Any kind other than parts, stock or customers is treated as a sales document type, and
        /// its value also filters the documents in RefreshData.
        /// </summary>
        private void AddPage(string kind)
        {
            TabPage page = new TabPage(T(kind)) { Name = "trial-" + kind, Padding = new Padding(6) };
            tabs.TabPages.Add(page);
            FlowLayoutPanel actionBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
            ListView view;
            if (kind == "parts")
            {
                view = ListFor("reference", "name");
                actionBar.Controls.Add(new Label { Text = T("find"), AutoSize = true, Margin = new Padding(3, 8, 6, 3) });
                actionBar.Controls.Add(search);
            }
            else if (kind == "stock")
            {
                view = ListFor("reference", "name", "quantity", "price");
                AddAction(actionBar, "adjust", delegate { EditStock(); });
            }
            else if (kind == "customers")
            {
                view = ListFor("name", "address");
                AddAction(actionBar, "newCustomer", delegate { EditCustomer(); });
            }
            else
            {
                view = ListFor("reference", "date", "customer", "total");
                AddAction(actionBar, kind == "QUO" ? "newQuote" : "newInvoice", delegate { EditSale(kind); });
                Button details = ButtonFor("details", delegate { ShowDocument(kind); });
                actionBar.Controls.Add(details);
                view.DoubleClick += delegate { ShowDocument(kind); };
            }
            view.Name = "trialSampleRows-" + kind;
            // Added before actionBar for the same docking order as the main window, so the Top bar
            // is laid out above the list.
            views.Add(kind, view);
            page.Controls.Add(view);
            page.Controls.Add(actionBar);
        }

        private void AddAction(Control parent, string key, Action click)
        {
            // Wraps the click so an exception becomes a warning box instead of escaping the event
            // handler.
            Button b = ButtonFor(key, delegate
            {
                try { click(); }
                catch (Exception ex) { MessageBox.Show(this, ex.GetBaseException().Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            });
            actions.Add(key, b);
            parent.Controls.Add(b);
        }

        private void AccessChanged(object sender, EventArgs args)
        {
            // Events and timer ticks can arrive after disposal or before the handle exists, and
            // BeginInvoke needs a handle.
            if (IsDisposed || Disposing || !IsHandleCreated)
                return;
            if (InvokeRequired)
            {
                // When raised off the UI thread, the check is re-queued onto the UI thread with no
                // sender.
                BeginInvoke(new Action(delegate { AccessChanged(null, EventArgs.Empty); }));
                return;
            }
            // Any lost read access on an existing tab closes the whole window; the lists are
            // cleared first so no rows stay visible while it closes.
            if (!sample.Current || views.Keys.Any(delegate(string k) { return !sample.CanRead(Module(k)); }))
            {
                foreach (ListView v in views.Values) v.Items.Clear();
                // Closing the dialog makes its ShowDialog return, and the finally block in Edit or
                // ShowDocument resets editor.
                if (editor != null) editor.Close();
                Close();
                return;
            }
            foreach (KeyValuePair<string, Button> pair in actions)
                pair.Value.Enabled = CanAct(pair.Key);
        }

        /// <summary>
        /// newQuote, newInvoice and any unknown key fall to the last line, which needs sales write
        /// plus read access to customers and stock, because the sale dialog lists both.
        /// </summary>
        private bool CanAct(string key)
        {
            if (key == "adjust") return sample.CanWrite("stock", "stock.adjust");
            if (key == "newCustomer") return sample.CanWrite("customers", "customers.write");
            return sample.CanWrite("sales", "sales.write") && sample.CanRead("customers") && sample.CanRead("stock");
        }

        private static void Row(ListView view, object tag, params string[] fields) { view.Items.Add(new ListViewItem(fields) { Tag = tag }); }

        private void RefreshData()
        {
            // A sample that is no longer current is handed to AccessChanged, which closes the
            // window.
            if (!sample.Current) { AccessChanged(null, EventArgs.Empty); return; }
            foreach (KeyValuePair<string, ListView> pair in views)
            {
                ListView view = pair.Value;
                // A module can become unreadable between access checks; that tab is just emptied
                // here.
                if (!sample.CanRead(Module(pair.Key))) { view.Items.Clear(); continue; }
                view.BeginUpdate();
                try
                {
                    view.Items.Clear();
                    if (pair.Key == "stock" || pair.Key == "parts")
                    {
                        // Only the parts tab uses the query; stock always lists every item.
                        string q = pair.Key == "parts" ? search.Text.Trim() : "";
                        foreach (ImsItem item in sample.Inventory.Items.Values.OrderBy(delegate(ImsItem x) { return x.Number; }))
                        {
                            string name = catalogue.TrName(item.Name);
                            // Matches the query, ignoring case in the current culture, against
                            // number, translated name and raw name together. For example, "bolt"
                            // finds an item whose raw Name contains "Bolt" even when its
                            // translation does not.
                            if (q != "" && (item.Number + " " + name + " " + item.Name).IndexOf(q, StringComparison.CurrentCultureIgnoreCase) < 0)
                                continue;
                            if (pair.Key == "parts") Row(view, item, item.Number, name);
                            else Row(view, item, item.Number, name, item.Qty.ToString("0.###"), item.SalePrice.ToString("N2"));
                        }
                    }
                    else if (pair.Key == "customers")
                        foreach (ImsCustomer c in sample.Inventory.Customers.Values.OrderBy(delegate(ImsCustomer x) { return x.Name; }))
                            Row(view, c, c.Name, c.Address);
                    else
                        foreach (ImsDoc doc in sample.Inventory.Docs.Where(delegate(ImsDoc x) { return x.Type == pair.Key; }).OrderByDescending(delegate(ImsDoc x) { return x.No; }))
                            Row(view, doc, doc.No, doc.Date, doc.CustName, doc.Net.ToString("N2"));
                    // Preselecting the first row gives Adjust and Details a target without a
                    // click.
                    if (view.Items.Count > 0) view.Items[0].Selected = true;
                }
                finally { view.EndUpdate(); }
            }
            foreach (KeyValuePair<string, Button> pair in actions) pair.Value.Enabled = CanAct(pair.Key);
        }

        /// <summary>
        /// Returns the Tag of the selected row, or null; views[key] throws if that tab was never
        /// created.
        /// </summary>
        private object Selected(string key)
        {
            ListView.SelectedListViewItemCollection rows = views[key].SelectedItems;
            return rows.Count == 0 ? null : rows[0].Tag;
        }

        private void EditStock()
        {
            ImsItem item = Selected("stock") as ImsItem;
            // Permission is checked again here, since the button state can lag behind an access
            // change.
            if (item == null || !CanAct("adjust")) return;
            // The box starts at the item's current quantity, clamped into range by QuantityBox.
            NumericUpDown qty = QuantityBox(0, item.Qty);
            Edit("adjust", new[] { T("part"), T("quantity") }, new Control[] { new Label { Text = item.Number + "  " + catalogue.TrName(item.Name), AutoSize = true }, qty }, delegate { sample.Adjust(item.Id, qty.Value); });
        }

        private void EditCustomer()
        {
            if (!CanAct("newCustomer")) return;
            // MaxLength caps the input, and the values are trimmed when saved.
            TextBox name = new TextBox { MaxLength = 200 }, address = new TextBox { MaxLength = 500 };
            Edit("newCustomer", new[] { T("name"), T("address") }, new Control[] { name, address }, delegate { sample.AddCustomer(name.Text.Trim(), address.Text.Trim()); });
        }

        private static NumericUpDown QuantityBox(decimal min, decimal val)
        {
            // Setting Value outside Minimum..Maximum throws, so val is clamped first; for example,
            // min 0 with val -5 gives 0, and 2e9 gives 1e9.
            return new NumericUpDown { Name = "trialSampleQuantity", Minimum = min, Maximum = 1000000000M, DecimalPlaces = 3, Value = Math.Max(min, Math.Min(1000000000M, val)) };
        }

        private static ComboBox Choices<T>(IEnumerable<T> entries, Func<T, string> label) where T : class
        {
            // Each entry is a label/object pair shown through its Key; callers unbox SelectedItem
            // to read Value, and the first entry is preselected.
            ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Key" };
            foreach (T entry in entries)
                combo.Items.Add(new KeyValuePair<string, T>(label(entry), entry));
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
            return combo;
        }

        private void EditSale(string kind)
        {
            string action = kind == "QUO" ? "newQuote" : "newInvoice";
            if (!CanAct(action)) return;
            ComboBox buyer = Choices(sample.Inventory.Customers.Values.OrderBy(delegate(ImsCustomer c) { return c.Id; }), delegate(ImsCustomer c) { return c.Name; });
            ComboBox part = Choices(sample.Inventory.Items.Values.OrderBy(delegate(ImsItem i) { return i.Id; }), delegate(ImsItem i) { return i.Number + "  " + catalogue.TrName(i.Name); });
            // A minimum of 0.001 keeps every line's quantity positive.
            NumericUpDown qty = QuantityBox(0.001M, 1);
            // Holds (item Id, quantity) pairs in the same order as preview; adding a part twice
            // makes two separate lines.
            BindingList<KeyValuePair<int, decimal>> lines = new BindingList<KeyValuePair<int, decimal>>();
            ListBox preview = new ListBox { Name = "trialSampleLines", Height = 64 };
            FlowLayoutPanel linesBar = new FlowLayoutPanel { AutoSize = true };
            linesBar.Controls.Add(ButtonFor("add", delegate
            {
                if (part.SelectedItem == null) return;
                ImsItem it = ((KeyValuePair<string, ImsItem>)part.SelectedItem).Value;
                lines.Add(new KeyValuePair<int, decimal>(it.Id, qty.Value));
                // Keeping preview and lines index-aligned lets Remove delete the same position
                // from both.
                preview.Items.Add(it.Number + " × " + qty.Value.ToString("0.###"));
            }));
            linesBar.Controls.Add(ButtonFor("remove", delegate
            {
                int at = preview.SelectedIndex;
                if (at >= 0) { preview.Items.RemoveAt(at); lines.RemoveAt(at); }
            }));
            // The empty label leaves the add/remove button row untitled.
            Edit(action, new[] { T("customer"), T("part"), T("quantity"), "", T("lines") }, new Control[] { buyer, part, qty, linesBar, preview }, delegate
            {
                // With no customers, SelectedItem is null and the unboxing throws; the save
                // handler in Edit reports that as a warning.
                int customerId = ((KeyValuePair<string, ImsCustomer>)buyer.SelectedItem).Value.Id;
                sample.SaveSale(kind, customerId, lines);
            }, lines);
        }

        /// <summary>
        /// labels and fields are parallel arrays, and labels must have at least as many entries as
        /// fields.
        /// </summary>
        private void Edit(string action, string[] labels, Control[] fields, Action save, BindingList<KeyValuePair<int, decimal>> documentLines = null)
        {
            using (Form dialog = new Form { Name = "trialSampleEditor", Text = TrialSampleText.Title + " · " + T(action), Font = Font, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ShowInTaskbar = false })
            using (TableLayoutPanel grid = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 2 })
            {
                for (int i = 0; i < fields.Length; i++)
                {
                    grid.Controls.Add(new Label { Text = labels[i], AutoSize = true, Anchor = AnchorStyles.Left }, 0, i);
                    fields[i].Width = 330;
                    fields[i].Anchor = AnchorStyles.Left | AnchorStyles.Right;
                    grid.Controls.Add(fields[i], 1, i);
                }
                FlowLayoutPanel bar = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
                Button cancel = ButtonFor("cancel", delegate { dialog.DialogResult = DialogResult.Cancel; });
                Button ok = ButtonFor("save", delegate
                {
                    // Permission is checked again at save; if it has been lost, the dialog closes
                    // as cancelled without saving.
                    if (!CanAct(action)) { dialog.DialogResult = DialogResult.Cancel; return; }
                    // On an exception the dialog stays open with the entered values, and the
                    // message is shown over it.
                    try { save(); dialog.DialogResult = DialogResult.OK; }
                    catch (Exception ex) { MessageBox.Show(dialog, ex.GetBaseException().Message, dialog.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                });
                // For sales, Save is enabled only while at least one line exists, tracked through
                // ListChanged.
                if (documentLines != null)
                {
                    ok.Enabled = documentLines.Count > 0;
                    documentLines.ListChanged += delegate { ok.Enabled = documentLines.Count > 0; };
                }
                bar.Controls.Add(cancel);
                bar.Controls.Add(ok);
                grid.Controls.Add(bar, 0, fields.Length);
                grid.SetColumnSpan(bar, 2);
                dialog.Controls.Add(grid);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                editor = dialog;
                // Lists refresh only after a successful save; editor is cleared even if ShowDialog
                // throws.
                try { if (dialog.ShowDialog(this) == DialogResult.OK) RefreshData(); }
                finally { editor = null; }
            }
        }

        private void ShowDocument(string kind)
        {
            ImsDoc doc = Selected(kind) as ImsDoc;
            // Reading needs only sales access; the document must be the selected row of this
            // kind's tab.
            if (doc == null || !sample.CanRead("sales")) return;
            using (Form details = new Form { Text = TrialSampleText.Title + " · " + doc.No, Name = "trialSampleDocument", StartPosition = FormStartPosition.CenterParent, Size = new Size(670, 350), Font = Font })
            {
                ListView lines = ListFor("reference", "name", "quantity", "total");
                foreach (ImsLine line in doc.Lines)
                    Row(lines, line, line.Number, catalogue.TrName(line.Name), line.Qty.ToString("0.###"), line.Total.ToString("N2"));
                details.Controls.Add(lines);
                // Added after the list, so this Top label docks first and the list fills the
                // remaining space.
                details.Controls.Add(new Label { Text = doc.Date + "   " + doc.CustName + "   " + T("total") + " " + doc.Net.ToString("N2"), Dock = DockStyle.Top, Height = 32, Padding = new Padding(6) });
                editor = details;
                try { details.ShowDialog(this); }
                finally { editor = null; }
            }
        }
    }
}
