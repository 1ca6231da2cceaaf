/*
 * Builds and runs the purchasing tab of the main form. The tab has a list of purchase orders on
 * the left, an editor for one order on the right, and a row of action buttons above both. Orders
 * come from a PurchaseStore built over the shared ims store. PurchaseShow copies one order into
 * the editor and PurchaseFillOrders rebuilds the list; both raise poFilling, so change handlers
 * neither mark the order dirty nor react to values set by code. User edits set poDirty, and each
 * action that replaces the shown order first asks PurchaseDiscard. PurchaseEnable works out which
 * buttons and fields are usable from write access, order status, archive state and pending
 * receipts, and runs again whenever access rights change.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm
    {
        #region Purchasing

        /// <summary>
        /// Creates every purchasing control once, wires the handlers, adds the tab to mainTabs and
        /// ends with an empty editor. PurchaseText.Add and the store are set up before any control
        /// is built, because the buttons and labels below call PurchaseText.T and the handlers use
        /// poStore.
        /// </summary>
        private void BuildPurchasing()
        {
            PurchaseText.Add();
            poStore = new PurchaseStore(ims);
            pgPurchasing = new TabPage
            {
                Text = PurchaseText.T("poTab"),
                Padding = new Padding(8),
                Font = new Font("Tahoma", 9F)
            };
            poActions = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                WrapContents = true,
                Padding = new Padding(0, 0, 0, 5)
            };
            // Replaces the shown order only when there are no unsaved edits or the user agrees to
            // drop them. An order with an empty Id counts as unsaved: its title shows the poNew
            // text, and print, history, cancel and archive stay disabled.
            poNew = PurchaseButton("poNew", delegate
            {
                if (PurchaseDiscard())
                    PurchaseShow(poStore.NewOrder());
            });
            poSave = PurchaseButton("poSave", delegate { PurchaseSave(false); });
            poPlace = PurchaseButton("poOrder", delegate { PurchaseSave(true); });
            poReceive = PurchaseButton("poReceive", PurchaseReceive);
            // PurchaseEnable shows this button only while the current order has pending receipts.
            // It shows the order that RecoverPending returns, reselects that order in the list and
            // then calls AfterStockChange. It does not ask PurchaseDiscard first.
            poResume = PurchaseButton("poResume", delegate
            {
                if (poCurrent != null)
                {
                    PurchaseShow(poStore.RecoverPending(poCurrent.Id));
                    PurchaseFillOrders(poCurrent.Id);
                    AfterStockChange();
                }
            });
            poCancel = PurchaseButton("poCancel", PurchaseCancel);
            poHistory = PurchaseButton("poHistory", PurchaseHistory);
            poPrint = PurchaseButton("poPrint", delegate
            {
                // Printing needs an order that has been saved. Process.Start opens whatever path
                // PurchasePrint.Write returns.
                if (poCurrent != null && poCurrent.Id != "")
                    Process.Start(PurchasePrint.Write(poStore.Folder, poCurrent));
            });
            poRefresh = PurchaseButton("poRefresh", delegate
            {
                if (PurchaseDiscard())
                {
                    // The id is read before the list is rebuilt. An unsaved new order (Id "") or
                    // no order at all leaves the editor empty rather than reloading.
                    string id = poCurrent == null ? "" : poCurrent.Id;
                    PurchaseFillOrders(id);
                    PurchaseShow(id == "" ? null : poStore.Load(id));
                }
            });
            poActions.Controls.AddRange(new Control[]
            {
                poNew, poSave, poPlace, poReceive, poResume, poCancel, poHistory, poPrint, poRefresh
            });
            poArchive = PurchaseButton("poArchive", delegate
            {
                // The shown Revision is passed along with the inverted Archived flag. The list is
                // refilled after PurchaseShow, so poCurrent there is already the order the store
                // returned.
                if (poCurrent != null && poCurrent.Id != "" && PurchaseDiscard())
                {
                    PurchaseShow(poStore.SetArchived(poCurrent.Id, poCurrent.Revision, !poCurrent.Archived));
                    PurchaseFillOrders(poCurrent.Id);
                }
            });
            poShowArchived = new CheckBox
            {
                Text = PurchaseText.T("poShowArchived"),
                Tag = "poShowArchived",
                AutoSize = true
            };
            poShowArchived.CheckedChanged += delegate
            {
                if (poFilling)
                    return;
                // If the user keeps the unsaved edits, the checkbox is flipped back. poFilling is
                // raised during that flip, so the nested CheckedChanged returns early instead of
                // asking again or refilling.
                if (!PurchaseDiscard())
                {
                    poFilling = true;
                    try { poShowArchived.Checked = !poShowArchived.Checked; }
                    finally { poFilling = false; }
                    return;
                }
                PurchaseFillOrders(poCurrent == null ? "" : poCurrent.Id);
            };
            poActions.Controls.Add(poArchive);
            poActions.Controls.Add(poShowArchived);

            // The list width is shared with ContactListLimit. FixedPanel keeps it steady, so
            // resizing the window only grows or shrinks the editor.
            var split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Size = new Size(1100, 620),
                SplitterDistance = ContactListLimit,
                Panel1MinSize = 190,
                Panel2MinSize = 380,
                FixedPanel = FixedPanel.Panel1
            };
            poOrders = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false
            };
            // The headers start empty; ApplyPurchasingLanguage fills them with the number, status
            // and supplier texts.
            poOrders.Columns.Add("", 125);
            poOrders.Columns.Add("", 100);
            poOrders.Columns.Add("", 165);
            poOrders.SelectedIndexChanged += delegate
            {
                // This handler ignores selections made by PurchaseFillOrders (poFilling) and
                // selections made during finder navigation. Selecting the order already shown does
                // nothing. If loading fails, Warn reports it and the editor keeps the previous
                // order.
                if (finderTourNavigating || poFilling || poOrders.SelectedItems.Count == 0)
                    return;
                // PurchaseFillOrders stores each order id in the item Tag.
                string id = (string)poOrders.SelectedItems[0].Tag;
                if (poCurrent != null && poCurrent.Id == id)
                    return;
                if (!PurchaseDiscard())
                    return;
                try { PurchaseShow(poStore.Load(id)); }
                catch (Exception ex) { Warn(ex.Message); }
            };
            split.Panel1.Controls.Add(poOrders);
            var editor = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(8, 0, 0, 0)
            };
            poTitle = new Label
            {
                Dock = DockStyle.Top,
                Height = 27,
                Font = new Font("Tahoma", 10F, FontStyle.Bold),
                ForeColor = Color.Navy,
                AutoEllipsis = true
            };
            // Four columns hold label/field pairs. The two Percent columns split the spare width
            // equally between the left and right fields.
            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 4,
                RowCount = 6,
                Padding = new Padding(0, 0, 0, 6)
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            // Puts a translated label at (column, row) and the control at (column + 1, row), then
            // returns the control so the caller can cast it. The label's Tag keeps the text key,
            // so ApplyPurchasingLanguage can translate it again later. Example: grid("poCurrency",
            // box, 1, 2) places the label in column 2 and the box in column 3 of row 1.
            Func<string, Control, int, int, Control> grid =
                delegate(string key, Control control, int row, int column)
                {
                    var label = new Label
                    {
                        Text = PurchaseText.T(key),
                        Tag = key,
                        AutoSize = true,
                        Anchor = AnchorStyles.Left,
                        Margin = new Padding(column == 0 ? 0 : 9, 5, 6, 5)
                    };
                    control.Dock = DockStyle.Fill;
                    control.Margin = new Padding(0, 2, 0, 2);
                    header.Controls.Add(label, column, row);
                    header.Controls.Add(control, column + 1, row);
                    return control;
                };
            poSupplier = (TextBox)grid("poSupplier", new TextBox { MaxLength = 500 }, 0, 0);
            poReference = (TextBox)grid("poReference", new TextBox { MaxLength = 500 }, 0, 2);
            poDate = (DateTimePicker)grid("poDate", new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "yyyy-MM-dd"
            }, 1, 0);
            poCurrency = (TextBox)grid("poCurrency", new TextBox
            {
                MaxLength = 3,
                CharacterCasing = CharacterCasing.Upper
            }, 1, 2);
            poFx = (TextBox)grid("poFx", new TextBox { MaxLength = 32 }, 2, 0);
            // This is the label grid just created for poFx. PurchaseRateLabel rewrites its text
            // and hides it.
            poFxLabel = (Label)header.GetControlFromPosition(0, 2);
            poFxDate = (DateTimePicker)grid("poFxDate", new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "yyyy-MM-dd"
            }, 2, 2);
            poFxSource = (TextBox)grid("poFxSource", new TextBox { MaxLength = 500 }, 3, 0);
            // poFxSource is taken back out of the header so it can share a nested cell with the
            // online-rate button. The label grid placed at (0, 3) stays. The nested cell then
            // fills column 1 and spans three columns.
            header.Controls.Remove(poFxSource);
            var fxCell = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 2, 0, 2)
            };
            fxCell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            fxCell.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            poFxSource.Margin = Padding.Empty;
            // The "po" Tag lets ApplyPurchasingLanguage translate the button text again.
            poOnlineRate = new Button
            {
                Name = "purchaseOnlineRateButton",
                Tag = "poOnlineRate",
                Text = PurchaseText.T("poOnlineRate"),
                AccessibleName = PurchaseText.T("poOnlineRate"),
                AutoSize = true,
                MinimumSize = new Size(85, 25),
                Margin = new Padding(6, 0, 0, 0)
            };
            poOnlineRate.Click += delegate { PurchaseFetchOnlineRate(); };
            fxCell.Controls.Add(poFxSource, 0, 0);
            fxCell.Controls.Add(poOnlineRate, 1, 0);
            header.Controls.Add(fxCell, 1, 3);
            header.SetColumnSpan(fxCell, 3);
            poNotes = (TextBox)grid("poNotes", new TextBox { MaxLength = 12000 }, 4, 0);
            header.SetColumnSpan(poNotes, 3);
            // The items are filled per order in PurchaseShow.
            poWarehouse = (ComboBox)grid("poWarehouse", new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList
            }, 5, 0);
            header.SetColumnSpan(poWarehouse, 3);
            poSupplierCountry = new ComboBox
            {
                Name = "purchaseSupplierCountry",
                DropDownStyle = ComboBoxStyle.DropDownList,
                Dock = DockStyle.Fill
            };
            // A default-constructed CompanyCountry is listed ahead of the known countries.
            // PurchaseShow selects an entry by matching Code.
            poSupplierCountry.Items.Add(new CompanyCountry());
            foreach (var item in CompanyCountries.All())
                poSupplierCountry.Items.Add(item);
            header.Controls.Add(new Label
            {
                Name = "purchaseSupplierCountryLabel",
                Text = PartyRegistrationUi.CountryLabel,
                AutoSize = true,
                Anchor = AnchorStyles.Left
            }, 0, 6);
            header.Controls.Add(poSupplierCountry, 1, 6);
            poSupplierRegistration = new Button
            {
                Name = "purchaseSupplierRegistration",
                Text = PartyRegistrationUi.SupplierTitle,
                Dock = DockStyle.Fill,
                AutoSize = true
            };
            header.Controls.Add(poSupplierRegistration, 2, 6);
            header.SetColumnSpan(poSupplierRegistration, 2);
            poSupplierCountry.SelectedIndexChanged += delegate
            {
                var selected = poSupplierCountry.SelectedItem as CompanyCountry;
                // A country change is applied only to a draft the store can write, and never while
                // the editor is being filled.
                if (poFilling || selected == null || poCurrent == null || !poStore.CanWrite || poCurrent.Status != "draft")
                    return;
                // Migrate receives the old country with the existing registration. The new country
                // is assigned only afterwards, because Migrate needs the old value.
                poCurrent.SupplierRegistration = PartyRegistration.Migrate(
                    poCurrent.SupplierCountry, poCurrent.SupplierRegistration,
                    "", "", "", "");
                poCurrent.SupplierCountry = selected.Code;
                poDirty = true;
            };
            // The dialog opens for anyone with read rights. The order, supplier text and country
            // are captured when it opens. writable also requires store write access, that the same
            // order is still shown, that it is a draft and that it is not archived. The save
            // callback throws poReadOnly if any of this, the supplier text or the country changed
            // while the dialog was open. The result is stored only when Edit returns true.
            poSupplierRegistration.Click += delegate
            {
                if (poCurrent == null)
                    return;
                try
                {
                    PurchaseOrder draftOrder = poCurrent;
                    string supplier = poSupplier.Text;
                    string supplierCountry = draftOrder.SupplierCountry;
                    Func<bool> readable = delegate
                    {
                        return PlanAccess.Has("purchasing") && EmployeeAccess.Has("purchasing.read");
                    };
                    Func<bool> writable = delegate
                    {
                        return readable() && poStore.CanWrite
                            && object.ReferenceEquals(poCurrent, draftOrder)
                            && draftOrder.Status == "draft"
                            && !draftOrder.Archived;
                    };
                    string registration;
                    if (PartyRegistrationUi.Edit(this, supplierCountry, draftOrder.SupplierRegistration,
                        "", "", "", "", readable, writable,
                        delegate
                        {
                            if (!writable() || poSupplier.Text != supplier
                                || draftOrder.SupplierCountry != supplierCountry)
                                throw new InvalidOperationException(PurchaseText.T("poReadOnly"));
                        }, PartyRegistrationUi.SupplierTitle, out registration))
                    {
                        draftOrder.SupplierRegistration = registration;
                        poDirty = true;
                    }
                }
                catch (Exception ex)
                {
                    Warn(ex.Message);
                }
            };
            // Any edit typed into these boxes marks the order dirty, except while the editor is
            // being filled.
            foreach (var box in new[]
                     {
                         poSupplier, poReference, poCurrency, poFx, poFxSource, poNotes
                     })
                box.TextChanged += delegate { if (!poFilling) poDirty = true; };
            // This handler is added after the dirty handler above, so both run. If the currency no
            // longer matches the stock currency, a "same currency" source no longer fits and is
            // cleared.
            poCurrency.TextChanged += delegate
            {
                PurchaseRateLabel();
                if (!poFilling && poCurrent != null
                    && PurchaseStore.CanonicalCurrency(poCurrency.Text) != poCurrent.StockCurrency
                    && poFxSource.Text == "same currency")
                    poFxSource.Text = "";
            };
            poDate.ValueChanged += delegate { if (!poFilling) poDirty = true; };
            poFxDate.ValueChanged += delegate { if (!poFilling) poDirty = true; };
            poWarehouse.SelectedIndexChanged += delegate { if (!poFilling) poDirty = true; };
            var lineButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(0, 2, 0, 5)
            };
            poAdd = PurchaseButton("poAdd", PurchaseAddItem);
            poRemove = PurchaseButton("poRemove", delegate
            {
                // Each row's Tag holds its PurchaseLine, so removing the row drops the line. The
                // total is recomputed at once.
                if (poLines.CurrentRow != null)
                {
                    poLines.Rows.Remove(poLines.CurrentRow);
                    poDirty = true;
                    PurchaseUpdateTotals();
                }
            });
            lineButtons.Controls.AddRange(new Control[] { poAdd, poRemove });
            poLines = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            // Each spec is "column name|text key|fill weight". For example, "quantity|poQty|75"
            // gives a column named quantity with the poQty header and weight 75. Only the quantity
            // and price columns can be edited. Tag keeps the key for translating the header again.
            foreach (string spec in new[]
                     {
                         "number|poItem|95", "description|poDescription|170",
                         "quantity|poQty|75", "price|poPrice|85",
                         "received|poReceived|75", "remaining|poOutstanding|75"
                     })
            {
                string[] fields = spec.Split('|');
                poLines.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = fields[0],
                    HeaderText = PurchaseText.T(fields[1]),
                    Tag = fields[1],
                    FillWeight = int.Parse(fields[2]),
                    MinimumWidth = 60,
                    ReadOnly = fields[0] != "quantity" && fields[0] != "price",
                    SortMode = DataGridViewColumnSortMode.NotSortable
                });
            }
            poLines.CellEndEdit += delegate
            {
                if (!poFilling)
                {
                    poDirty = true;
                    PurchaseUpdateTotals();
                }
            };
            // Stops the grid from throwing its data-error exception. Bad numbers show up through
            // PurchaseUpdateTotals instead.
            poLines.DataError += delegate(object sender, DataGridViewDataErrorEventArgs args)
            {
                args.ThrowException = false;
            };
            poTotals = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 27,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Tahoma", 9F, FontStyle.Bold),
                AutoEllipsis = true
            };
            poNotice = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 66,
                Padding = new Padding(0, 5, 0, 0),
                ForeColor = Color.FromArgb(75, 75, 75)
            };
            // WinForms docks controls in reverse order of adding. So poNotice docks at the very
            // bottom with poTotals above it, poTitle docks at the top with header and lineButtons
            // below it, and poLines, added first, fills what remains.
            editor.Controls.Add(poLines);
            editor.Controls.Add(lineButtons);
            editor.Controls.Add(header);
            editor.Controls.Add(poTitle);
            editor.Controls.Add(poTotals);
            editor.Controls.Add(poNotice);
            split.Panel2.Controls.Add(editor);
            // The split is added before poActions, so the action bar claims the top strip and the
            // split fills the rest.
            pgPurchasing.Controls.Add(split);
            pgPurchasing.Controls.Add(poActions);
            mainTabs.TabPages.Add(pgPurchasing);
            mainTabs.SelectedIndexChanged += delegate
            {
                // Opening the tab refreshes the list and the button states, unless there are
                // unsaved edits that a reload could disturb.
                if (!finderTourNavigating && mainTabs.SelectedTab == pgPurchasing && !poDirty)
                {
                    PurchaseFillOrders(poCurrent == null ? "" : poCurrent.Id);
                    PurchaseEnable();
                }
            };
            // Access changes may be raised off the UI thread, so PurchaseEnable is queued with
            // BeginInvoke. The InvalidOperationException catch covers the handle going away
            // between the check and the call. The handlers are removed on FormClosed so the access
            // events stop calling into the closed form.
            EventHandler changed = delegate
            {
                if (!IsDisposed && IsHandleCreated)
                {
                    try { BeginInvoke(new Action(PurchaseEnable)); }
                    catch (InvalidOperationException) { }
                }
            };
            PlanAccess.Changed += changed;
            EmployeeAccess.Changed += changed;
            FormClosed += delegate
            {
                PlanAccess.Changed -= changed;
                EmployeeAccess.Changed -= changed;
            };
            InitializePurchaseOnlineRate();
            ApplyPurchasingLanguage();
            PurchaseFillOrders("");
            PurchaseShow(null);
        }


        /// <summary>
        /// Translates the tab again after a language change. A recursive walk sets Text from any
        /// string Tag that starts with "po". List columns and grid headers carry no such Tag, so
        /// they are set explicitly. PurchaseEnable and PurchaseUpdateTotals then rebuild the texts
        /// that depend on state. Nothing happens before the tab is built.
        /// </summary>
        private void ApplyPurchasingLanguage()
        {
            if (pgPurchasing == null)
                return;
            pgPurchasing.Text = PurchaseText.T("poTab");
            // apply is declared as null first so the delegate can call itself for child controls.
            Action<Control> apply = null;
            apply = delegate(Control parent)
            {
                foreach (Control child in parent.Controls)
                {
                    if (child.Tag is string && ((string)child.Tag).StartsWith("po"))
                        child.Text = PurchaseText.T((string)child.Tag);
                    apply(child);
                }
            };
            apply(pgPurchasing);
            poOrders.Columns[0].Text = PurchaseText.T("poNumber");
            poOrders.Columns[1].Text = PurchaseText.T("poStatus");
            poOrders.Columns[2].Text = PurchaseText.T("poSupplier");
            foreach (DataGridViewColumn column in poLines.Columns)
                column.HeaderText = PurchaseText.T((string)column.Tag);
            PurchaseEnable();
            PurchaseUpdateTotals();
        }

        /// <summary>
        /// The stock currency comes from the shown order, or from the inventory when no order is
        /// shown. A rate is needed only when the cost currency is three capital letters and differs
        /// from the stock currency. Example: stock "EUR" and cost "USD" show the poFxUnit caption
        /// with both codes and reveal the rate box. A cost of "EUR", "" or "US" hides both the
        /// label and the box.
        /// </summary>
        private void PurchaseRateLabel()
        {
            if (poFxLabel == null || poStore == null)
                return;
            string stock = poCurrent == null ? poStore.InventoryCurrency : poCurrent.StockCurrency;
            string cost = PurchaseStore.CanonicalCurrency(poCurrency.Text);
            bool foreign = System.Text.RegularExpressions.Regex.IsMatch(cost, "^[A-Z]{3}$") && cost != stock;
            poFxLabel.Text = foreign
                ? string.Format(PurchaseText.T("poFxUnit"), stock, cost)
                : PurchaseFxPlainCaption(stock);
            poFxLabel.Visible = poFx.Visible = foreign;
        }

        /// <summary>
        /// When the cost currency equals the stock currency, this returns "1" whatever the rate box
        /// holds; otherwise it returns the box text. It reads poCurrent, so an order must be shown.
        /// </summary>
        private string PurchaseRateText()
        {
            return PurchaseStore.CanonicalCurrency(poCurrency.Text) == poCurrent.StockCurrency
                ? "1"
                : poFx.Text;
        }

        /// <summary>
        /// Returns the poFx caption, with the stock currency in parentheses when one is known.
        /// </summary>
        internal static string PurchaseFxPlainCaption(string stockCurrency)
        {
            string label = PurchaseText.T("poFx");
            return string.IsNullOrEmpty(stockCurrency) ? label : label + " (" + stockCurrency + ")";
        }


        /// <summary>
        /// Returns true without asking when nothing has changed; otherwise true only if the user
        /// answers Yes.
        /// </summary>
        private bool PurchaseDiscard()
        {
            return !poDirty || Quiet.Box(PurchaseText.T("poDiscard"), "Fabrikam Apps",
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        private void PurchaseFillOrders(string selected)
        {
            // Without the plan and employee read rights, the list is left exactly as it was.
            if (!PlanAccess.Has("purchasing") || !EmployeeAccess.Has("purchasing.read"))
                return;
            // poFilling stays raised while items are added and selected, so the list's
            // SelectedIndexChanged handler does not load an order. The finally block always clears
            // it.
            poFilling = true;
            try
            {
                poOrders.BeginUpdate();
                poOrders.Items.Clear();
                foreach (PurchaseOrder order in poStore.List())
                {
                    // Archived orders appear only when the checkbox exists and is checked.
                    if (order.Archived && (poShowArchived == null || !poShowArchived.Checked))
                        continue;
                    var item = new ListViewItem(new[]
                    {
                        order.Id, PurchaseText.T("po_" + order.Status), order.Supplier
                    });
                    item.Tag = order.Id;
                    item.ToolTipText = order.LoadError;
                    // An order that failed to load is shown in red, with the error as its tooltip.
                    if (order.LoadError != "")
                        item.ForeColor = Color.Firebrick;
                    poOrders.Items.Add(item);
                    // If the requested id is missing, for example because it is archived and
                    // hidden or empty, nothing is selected.
                    if (order.Id == selected)
                        item.Selected = true;
                }
            }
            finally
            {
                poOrders.EndUpdate();
                poFilling = false;
            }
        }

        /// <summary>
        /// Fills the editor from the order, or clears it when the order is null. The shown rate is
        /// invalidated first. poFilling keeps the control changes from marking the order dirty, and
        /// poDirty is reset once all controls hold the order's values. Buttons and totals are
        /// updated after the flag is cleared.
        /// </summary>
        private void PurchaseShow(PurchaseOrder order)
        {
            InvalidatePurchaseRate();
            poFilling = true;
            try
            {
                poCurrent = order;
                poLines.Rows.Clear();
                poSupplier.Text = order == null ? "" : order.Supplier;
                poReference.Text = order == null ? "" : order.SupplierReference;
                poSupplierCountry.SelectedItem = poSupplierCountry.Items.Cast<CompanyCountry>()
                    .FirstOrDefault(c => c.Code == (order == null ? "" : order.SupplierCountry));
                poCurrency.Text = order == null ? "" : order.Currency;
                // A rate with exactly three decimals is shown with four. Any other rate is shown
                // with as many decimals as it needs. Example: 1.235 shows as "1.2350", 1.2 as
                // "1.2" and 1.23456 as "1.23456". When no order is shown, the box reads "1".
                poFx.Text = order == null ? "1"
                    : order.ExchangeRate.ToString(decimal.Round(order.ExchangeRate, 3) == order.ExchangeRate && decimal.Round(order.ExchangeRate, 2) != order.ExchangeRate
                        ? "0.0000" : "0.############################", CultureInfo.CurrentCulture);
                poFxSource.Text = order == null ? "" : order.FxSource;
                poNotes.Text = order == null ? "" : order.Notes;
                poWarehouse.Items.Clear();
                // The list holds active warehouses this user can write to, plus the order's own
                // warehouse even if it is inactive or read-only, so a saved choice stays visible.
                // A new editor with no order selects "main"; if nothing matches, the first entry
                // is selected.
                foreach (WarehouseSite site in ims.Warehouses().Where(delegate(WarehouseSite x)
                {
                    return (x.Active && ims.WarehouseCanWrite(x.Id))
                        || (order != null && x.Id == order.WarehouseId);
                }))
                {
                    int index = poWarehouse.Items.Add(new PurchaseWarehouseChoice
                    {
                        Id = site.Id,
                        Name = ims.WarehouseName(site.Id)
                    });
                    if (site.Id == (order == null ? "main" : order.WarehouseId))
                        poWarehouse.SelectedIndex = index;
                }
                if (poWarehouse.SelectedIndex < 0 && poWarehouse.Items.Count > 0)
                    poWarehouse.SelectedIndex = 0;
                DateTime date;
                // A date that will not parse, or that falls outside the picker's range, is
                // replaced by today. Setting an out-of-range Value on a DateTimePicker would
                // throw.
                poDate.Value = order != null && DateTime.TryParse(order.Date, out date)
                               && date >= poDate.MinDate && date <= poDate.MaxDate
                    ? date : DateTime.Today;
                poFxDate.Value = order != null && DateTime.TryParse(order.FxDate, out date)
                                 && date >= poFxDate.MinDate && date <= poFxDate.MaxDate
                    ? date : DateTime.Today;
                if (order != null)
                {
                    foreach (PurchaseLine line in order.Lines)
                    {
                        // Quantities and prices are shown with at most four decimals. The row Tag
                        // keeps the original PurchaseLine.
                        int row = poLines.Rows.Add(line.Number, line.Description,
                                                   line.Quantity.ToString("0.####"),
                                                   line.UnitPrice.ToString("0.####"),
                                                   line.Received.ToString("0.####"),
                                                   line.Outstanding.ToString("0.####"));
                        poLines.Rows[row].Tag = line;
                    }
                }
                poDirty = false;
            }
            finally
            {
                poFilling = false;
            }
            PurchaseEnable();
            PurchaseUpdateTotals();
        }

        /// <summary>
        /// Returns early until the controls exist. Editing needs write access and a draft that is
        /// not archived. Receiving needs an ordered or partial order. Pending receipts block
        /// receiving, cancelling and archiving, and show Resume instead. Example: an ordered order
        /// with write access and nothing pending can be received, but its fields are read-only, and
        /// Cancel also needs the purchasing.cancel right.
        /// </summary>
        private void PurchaseEnable()
        {
            if (poStore == null || poNew == null)
                return;
            bool write = poStore.CanWrite;
            bool editable = poCurrent != null && !poCurrent.Archived && poCurrent.Status == "draft";
            bool pending = poCurrent != null && poCurrent.HasPendingReceipts;
            poNew.Enabled = write;
            poSave.Enabled = write && editable;
            poPlace.Enabled = write && editable;
            poReceive.Enabled = write && poCurrent != null
                && (poCurrent.Status == "ordered" || poCurrent.Status == "partial") && !pending;
            poResume.Enabled = write && pending;
            poResume.Visible = pending;
            poCancel.Enabled = write && EmployeeAccess.Has("purchasing.cancel")
                && poCurrent != null && !poCurrent.Archived && poCurrent.Id != ""
                && poCurrent.Status != "received" && poCurrent.Status != "cancelled" && !pending;
            // The same button archives or restores, depending on the shown order's state.
            poArchive.Text = PurchaseText.T(poCurrent != null && poCurrent.Archived ? "poRestore" : "poArchive");
            // Only draft, cancelled or received orders can be archived. Ordered and partial orders
            // cannot.
            poArchive.Enabled = write && poCurrent != null && poCurrent.Id != ""
                && !pending
                && (poCurrent.Status == "draft" || poCurrent.Status == "cancelled"
                    || poCurrent.Status == "received");
            poPrint.Enabled = PlanAccess.Has("purchasing") && EmployeeAccess.Has("purchasing.read")
                              && poCurrent != null && poCurrent.Id != "";
            poHistory.Enabled = poPrint.Enabled;
            foreach (Control control in new Control[]
                     {
                         poSupplier, poReference, poCurrency, poFx, poFxSource, poNotes,
                         poDate, poFxDate, poWarehouse
                     })
                control.Enabled = write && editable;
            poSupplierCountry.Enabled = write && editable;
            // This button follows read rights rather than write rights. Whether the dialog allows
            // saving is decided inside it.
            poSupplierRegistration.Enabled = poCurrent != null
                && PlanAccess.Has("purchasing") && EmployeeAccess.Has("purchasing.read");
            poSupplierRegistration.Text = PartyRegistrationUi.SupplierTitle;
            // The country label has no "po" Tag, so the translation walk skips it. It is found by
            // Name here instead.
            Control[] countryLabels = poSupplierCountry.Parent.Controls.Find(
                "purchaseSupplierCountryLabel", false);
            if (countryLabels.Length > 0)
                countryLabels[0].Text = PartyRegistrationUi.CountryLabel;
            poAdd.Enabled = poRemove.Enabled = write && editable;
            poLines.ReadOnly = !write || !editable;
            // The title shows the order id, or the poNew text for an unsaved order, followed by
            // the translated status.
            poTitle.Text = poCurrent == null
                ? PurchaseText.T("poTab")
                : (poCurrent.Id == "" ? PurchaseText.T("poNew") : poCurrent.Id)
                  + " · " + PurchaseText.T("po_" + poCurrent.Status);
            // A read-only notice outranks the pending-receipt note, which outranks the
            // empty-editor and cost notes.
            poNotice.Text = !write ? PurchaseText.T("poReadOnly")
                : pending ? PurchaseText.T("poPendingNote")
                : PurchaseText.T(poCurrent == null ? "poEmpty" : "poCostNote");
            PurchaseRateLabel();
            PurchaseEnableOnlineRate();
        }

        /// <summary>
        /// Adds quantity × price for each grid row, rounding each product with ImsStore.R2 before
        /// adding it. Example: rows of 2 × 1.50 and 3 × 0.25 give 3.00 + 0.75 = 3.75. If any cell
        /// fails to parse, the whole text becomes poErrQty.
        /// </summary>
        private void PurchaseUpdateTotals()
        {
            if (poTotals == null)
                return;
            decimal total = 0M;
            try
            {
                foreach (DataGridViewRow row in poLines.Rows)
                    total += ImsStore.R2(
                        ImsStore.ParseNumber(Convert.ToString(row.Cells["quantity"].Value))
                        * ImsStore.ParseNumber(Convert.ToString(row.Cells["price"].Value)));
            }
            catch (Exception) { poTotals.Text = PurchaseText.T("poErrQty"); return; }
            // The total uses two decimals in the current culture, followed by the currency exactly
            // as typed. Received and outstanding quantities come from the stored order, not from
            // unsaved grid edits.
            poTotals.Text = total.ToString("N2", CultureInfo.CurrentCulture) + " " + poCurrency.Text
                            + (poCurrent == null ? "" : "   |   " + PurchaseText.T("poReceived")
                                + ": " + poCurrent.ReceivedQuantity.ToString("0.####")
                                + "   |   " + PurchaseText.T("poOutstanding")
                                + ": " + poCurrent.OutstandingQuantity.ToString("0.####"));
        }

        #endregion
    }
}
