/*
 * Lets a sales draft's single selected line be edited in a modal dialog, and wires the button that
 * shares a sales document. BuildSalesLineMaintenance adds the edit button and hooks list events,
 * and SalesLineMaintenanceState enables it only for an unnumbered, writable draft with one
 * selected line. EditSalesDraftLine checks permissions before opening the dialog, while it is open
 * through access-change events, and again after it closes. It writes the reviewed name, quantity
 * and price back only if the same draft and line object are still in place. The share button uses
 * the picked document, or the current one only in read-only mode.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm
    {
        /// <summary>
        /// Formats with the invariant culture so the text keeps the decimal's own scale, then pads
        /// exactly three fraction digits to four when the value is at least 1: 12.345 becomes
        /// "12.3450", while 0.125 and 12.5 are returned unchanged.
        /// </summary>
        static string SalesLineDecimalText(decimal value)
        {
            string exact = value.ToString(CultureInfo.InvariantCulture);
            int point = exact.IndexOf('.');
            if (point > 0 && exact.Length - point - 1 == 3 && value >= 1)
                exact += "0";
            return exact;
        }

        /// <summary>
        /// Places the edit button 29 pixels below the remove-line button and pushes the totals
        /// label to the right of both, keeping it at least 240 wide. The button click and a
        /// double-click on the list both open the same editor.
        /// </summary>
        void BuildSalesLineMaintenance()
        {
            salesEditLine = Btn(sEd, sRemoveLine.Left, sRemoveLine.Top + 29, ReadableFairResults);
            salesEditLine.Name = "sales-edit-draft-line";
            salesEditLine.Text = BusinessActionsText.T("editLine");
            sTotals.Left = Math.Max(sRemoveLine.Right, salesEditLine.Right) + 12;
            sTotals.Width = Math.Max(240, sLines.Right - sTotals.Left);
            salesEditLine.Click += (_, __) => EditSalesDraftLine();
            sLines.DoubleClick += (_, __) => EditSalesDraftLine();
            // Selection changes re-run the enable check, and the call at the end sets the initial
            // state.
            sLines.SelectedIndexChanged += (_, __) => SalesLineMaintenanceState();
            SalesLineMaintenanceState();
        }

        /// <summary>
        /// Returns early until BuildSalesLineMaintenance has created the button. The text is
        /// reassigned on every call so it follows the current UI language.
        /// </summary>
        void SalesLineMaintenanceState()
        {
            if (salesEditLine == null) return;
            salesEditLine.Text = BusinessActionsText.T("editLine");
            // Enabled only for an unnumbered draft (No is "") that is not read-only, with exactly
            // one list row selected, the sales plan, sales.write and data.write rights, and a
            // store that is loaded and not read-only.
            salesEditLine.Enabled = !sReadOnly && sCur != null && sCur.No == ""
                && sLines.SelectedIndices.Count == 1
                && PlanAccess.Has("sales") && EmployeeAccess.Has("sales.write")
                && EmployeeAccess.Has("data.write") && ims != null && ims.Loaded
                && !ims.ReadOnly;
        }

        void EditSalesDraftLine()
        {
            // Repeats the button's conditions, since a double-click on the list reaches here even
            // while the button is disabled.
            if (sReadOnly || sCur == null || sCur.No != ""
                || sLines.SelectedIndices.Count != 1)
                return;
            int index = sLines.SelectedIndices[0];
            // Guards against the list and the draft's Lines getting out of step.
            if (index < 0 || index >= sCur.Lines.Count)
                return;
            // Keeps references to the draft and the line so that, after the modal dialog, the code
            // can confirm neither was replaced while it was open.
            var draft = sCur;
            var line = draft.Lines[index];
            try
            {
                // Each Require or Guard call that fails throws, and the outer catch turns that
                // into a warning.
                PlanAccess.Require("sales");
                EmployeeAccess.Require("sales.read");
                EmployeeAccess.Require("sales.write");
                ims.Guard();
                using (var dialog = new Form())
                {
                    dialog.Name = "salesDraftLineEditor";
                    dialog.Text = BusinessActionsText.T("editLine");
                    dialog.Width = 520;
                    dialog.Height = ContactListLimit;
                    dialog.MinimumSize = new Size(420, 260);
                    dialog.Font = Font;
                    dialog.StartPosition = FormStartPosition.CenterParent;
                    dialog.ShowInTaskbar = false;
                    var panel = new TableLayoutPanel
                    {
                        Dock = DockStyle.Fill,
                        Padding = new Padding(14),
                        ColumnCount = 2,
                        RowCount = 3,
                        AutoScroll = true
                    };
                    panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                    panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                    var name = new TextBox { Name = "salesDraftLineName", Text = line.Name,
                        Dock = DockStyle.Fill, MaxLength = 500 };
                    var qty = new TextBox { Name = "salesDraftLineQuantity",
                        Text = SalesLineDecimalText(line.Qty), MaxLength = 80,
                        Dock = DockStyle.Fill };
                    var price = new TextBox { Name = "salesDraftLinePrice",
                        Text = SalesLineDecimalText(line.Price), MaxLength = 80,
                        Dock = DockStyle.Fill };
                    var controls = new Control[] { name, qty, price };
                    string[] labels = {
                        line.Number + " / " + L.T("colName"), L.T("colQty"),
                        L.T("sPrice") + " (" + CurrencyLedger.DocumentCurrency(ims, draft) + ")"
                    };
                    for (int i = 0; i < 3; i++)
                    {
                        panel.Controls.Add(new Label { Text = labels[i], AutoSize = true,
                            MaximumSize = new Size(220, 0), Margin = new Padding(3, 7, 8, 8),
                            UseMnemonic = false }, 0, i);
                        panel.Controls.Add(controls[i], 1, i);
                    }
                    var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom,
                        AutoSize = true, Padding = new Padding(8),
                        FlowDirection = FlowDirection.RightToLeft };
                    var save = new Button { Name = "salesDraftLineSave", Text = L.T("btnSave"), AutoSize = true };
                    var cancel = new Button { Text = L.T("btnCancel"), AutoSize = true, DialogResult = DialogResult.Cancel };
                    var error = TextAccessController.Content(new Label { AutoSize = true,
                        Dock = DockStyle.Bottom, ForeColor = Color.Firebrick, MaximumSize = new Size(470, 0), Padding = new Padding(8) });
                    // Closure variables that the Save handler fills. They are used only when the
                    // dialog returns OK.
                    decimal reviewedQty = line.Qty;
                    decimal reviewedPrice = line.Price;
                    save.Click += (_, __) => {
                        try {
                            reviewedQty = ParseDec(qty.Text);
                            reviewedPrice = ParseDec(price.Text);
                            // Quantity must be strictly positive and price may be zero. A parse
                            // error or a rule failure leaves the dialog open and shows the message
                            // in the red label.
                            if (reviewedQty <= 0) throw new ArgumentException(L.T("imsErrQty"));
                            if (reviewedPrice < 0) throw new ArgumentException(L.T("imsErrPrice"));
                            // The result is discarded. The multiplication itself raises an
                            // OverflowException for an oversized product, which is caught and
                            // shown like the other errors.
                            ImsStore.R2(reviewedQty * reviewedPrice);
                            dialog.DialogResult = DialogResult.OK;
                        } catch (Exception error2) { error.Text = error2.Message; }
                    };
                    bottom.Controls.Add(save);
                    bottom.Controls.Add(cancel);
                    dialog.Controls.Add(panel);
                    dialog.Controls.Add(error);
                    dialog.Controls.Add(bottom);
                    dialog.AcceptButton = save;
                    dialog.CancelButton = cancel;
                    // Runs on the UI thread when the dialog is first shown and after each access
                    // change. It disables Save without write rights or a writable store, and if
                    // sales access is lost it clears the fields and cancels the dialog.
                    Action refresh = () => {
                        if (dialog.IsDisposed || dialog.Disposing) return;
                        bool available = PlanAccess.Has("sales")
                            && EmployeeAccess.Has("sales.read");
                        save.Enabled = available && EmployeeAccess.Has("sales.write")
                            && EmployeeAccess.Has("data.write")
                            && ims.Loaded && !ims.ReadOnly;
                        if (!available) {
                            name.Text = qty.Text = price.Text = "";
                            dialog.DialogResult = DialogResult.Cancel;
                            dialog.Close();
                        }
                    };
                    EventHandler accessChanged = (_, __) => {
                        // Access events can arrive before the window handle exists or after
                        // disposal. BeginInvoke moves the refresh onto the dialog's thread, and an
                        // InvalidOperationException raised when the handle goes away in between is
                        // ignored.
                        if (dialog.IsHandleCreated && !dialog.IsDisposed)
                            try { dialog.BeginInvoke(new System.Action(refresh)); }
                            catch (InvalidOperationException) { }
                    };
                    EmployeeAccess.Changed += accessChanged;
                    PlanAccess.Changed += accessChanged;
                    dialog.Shown += (_, __) => refresh();
                    DialogResult result;
                    // The finally block detaches both handlers even if ShowDialog throws, so later
                    // access events never reach this closed dialog.
                    try { result = dialog.ShowDialog(this); }
                    finally { EmployeeAccess.Changed -= accessChanged; PlanAccess.Changed -= accessChanged; }
                    if (result != DialogResult.OK) return;
                    // Permissions and the store guard are checked again because they may have
                    // changed while the dialog was open.
                    PlanAccess.Require("sales");
                    EmployeeAccess.Require("sales.read");
                    EmployeeAccess.Require("sales.write");
                    ims.Guard();
                    // Drops the edit if another document was loaded, the draft became read-only or
                    // was numbered, or the line at that index is no longer the same object.
                    if (!ReferenceEquals(sCur, draft) || sReadOnly || draft.No != ""
                        || index >= draft.Lines.Count || !ReferenceEquals(draft.Lines[index], line))
                        return;
                    ims.RequireItemForNewTransaction(line.ItemId);
                    // Only a changed price goes to CheckSaleLineCost, with the price rounded by R2
                    // and the item's average cost. When it returns true, the permission, guard,
                    // draft-identity and item checks run again before anything is written.
                    if (reviewedPrice != line.Price && CheckSaleLineCost(
                        ImsStore.R2(reviewedPrice), ims.Items[line.ItemId].AvgCost))
                    {
                        PlanAccess.Require("sales");
                        EmployeeAccess.Require("sales.read");
                        EmployeeAccess.Require("sales.write");
                        ims.Guard();
                        if (!ReferenceEquals(sCur, draft) || sReadOnly || draft.No != ""
                            || index >= draft.Lines.Count || !ReferenceEquals(draft.Lines[index], line))
                            return;
                        ims.RequireItemForNewTransaction(line.ItemId);
                    }
                    // Name is trimmed. The reviewed quantity and price are stored as parsed, not
                    // rounded.
                    line.Name = name.Text.Trim();
                    line.Qty = reviewedQty;
                    line.Price = reviewedPrice;
                    ShowLines();
                    // ShowLines rebuilds the list, so the edited row is selected again if it still
                    // exists.
                    if (index < sLines.Items.Count) sLines.Items[index].Selected = true;
                }
            }
            catch (Exception e) { Warn(e.Message); }
        }

        void InitializeSalesShare()
        {
            SalesShareText.Register();
            salesShare = new Button { Name = "salesShare", AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(75, 28) };
            sRightTop.Controls.Add(salesShare);
            salesShare.Click += (_, __) => {
                // A picked document takes priority. Otherwise the open document is used only in
                // read-only mode, so an unsaved draft is never offered for sharing.
                var doc = PickedDoc() ?? (sReadOnly ? sCur : null);
                // When Allowed rejects the document, nothing happens and no message is shown.
                // Errors from the share form become warnings.
                if (!SalesShareForm.Allowed(ims, doc)) return;
                try {
                    using (var sender = new SalesShareForm(ims, doc)) sender.ShowDialog(this);
                } catch (Exception e) { Warn(e.Message); }
            };
        }

        void RefreshSalesShare()
        {
            // Does nothing until InitializeSalesShare has created the button. Otherwise it
            // relabels the button and applies the same document choice and Allowed check as the
            // click handler.
            if (salesShare == null) return;
            salesShare.Text = L.T("share.title");
            salesShare.Enabled = SalesShareForm.Allowed(ims, PickedDoc() ?? (sReadOnly ? sCur : null));
        }

    }
}
