/*
 * Builds and drives the stock tab: a top strip with search, three filters, a summary and action
 * buttons; the item list; one bottom form group shared by the add, receive, edit and history
 * modes; and a field-error summary. Every search or filter change goes through RefreshInventory,
 * which rebuilds invShown, the list rows and the low/out counts, and keeps the selection by item
 * id. In the add form, CatalogSearch fills catHits with catalogue indices, and choosing a hit
 * copies that entry's number, brand and name into the fields. invModeKey, invItemId and
 * refreshingInv link the list's selection events to whichever form mode is open.
 */
namespace ValroLor
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Printing;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    public partial class MainForm : Form
    {
        /// <summary>
        /// Creates every control of the tab and wires its events; the fields assigned here are used
        /// by all the other methods, so this must run first, and the four extra builders at the end
        /// run after the controls are on pgInv.
        /// </summary>
        void BuildInventoryPage()
        {
            var top = new Panel { Dock = DockStyle.Top, Height = 64 };
            invSearch = new TextBox { Left = 6, Top = 6, Width = 260, Font = new Font("Tahoma", 11) };
            invAll = new RadioButton { Left = 280, Top = 8, Width = 90, Checked = true };
            invReorder = new RadioButton { Left = 372, Top = 8, Width = 110 };
            invOut = new RadioButton { Left = 484, Top = 8, Width = ReadableFairDetails };
            invSummary = new Label { Left = 610, Top = 10, Width = 520, ForeColor = Color.DarkBlue,
                                     Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            top.Controls.AddRange(new Control[] { invSearch, invAll, invReorder, invOut, invSummary });
            // bx is a running x: each button's width plus a 4-pixel gap, so the buttons start at
            // 6, 120, 234, 328, 422 and 536.
            int bx = 6;
            invAddB = Btn(top, bx, 34, 110); bx += 114;
            invReceiveB = Btn(top, bx, 34, 110); bx += 114;
            invEditB = Btn(top, bx, 34, 90); bx += 94;
            invHistoryB = Btn(top, bx, 34, 90); bx += 94;
            invImportB = Btn(top, bx, 34, 110); bx += 114;
            invCopyB = Btn(top, bx, 34, 130);
            top.ClientSizeChanged += (s, e) =>
            {
                // An empty summary means no refresh has run yet, and invTopFitting stops
                // LayoutInvTop's own resizing from queueing another layout.
                if (invTopFitting || invSummary.Text.Length == 0 || !top.IsHandleCreated)
                    return;
                Size clientSize = top.ClientSize;
                if (clientSize.Width == invTopWidth)
                    return;
                // invTopWidth keeps the last width laid out, so a size event with an unchanged
                // width costs nothing; the layout itself is deferred through BeginInvoke.
                invTopWidth = top.ClientSize.Width;
                try { top.BeginInvoke(new Action(LayoutInvTop)); } catch (InvalidOperationException) { }
            };
            // Each filter change rebuilds the whole list; switching radio buttons raises
            // CheckedChanged on both the one unchecked and the one checked.
            invSearch.TextChanged += (s, e) => RefreshInventory();
            invAll.CheckedChanged += (s, e) => RefreshInventory();
            invReorder.CheckedChanged += (s, e) => RefreshInventory();
            invOut.CheckedChanged += (s, e) => RefreshInventory();
            invAddB.Click += (s, e) => InvMode("add");
            // Receive, edit and history need exactly one selected row; otherwise PickedItem warns
            // and nothing opens.
            invReceiveB.Click += (s, e) => { if (PickedItem() != null) InvMode("receive"); };
            invEditB.Click += (s, e) => { if (PickedItem() != null) InvOpenEdit(false); };
            invHistoryB.Click += (s, e) => { if (PickedItem() != null) InvMode("history"); };
            invImportB.Click += (s, e) => ImportCsv();
            invCopyB.Click += (s, e) => CopyListView(invList);

            invList = List(new[] { 110, 90, 230, 80, 70, 90, 90, 100, 70, 200 }, true);
            invList.MultiSelect = true;
            // Columns 4 to 8 hold quantity, average cost, sale price, stock value and reorder
            // level, as RefreshInventory builds the rows, so they align right.
            for (int i = 4; i <= 8; i++)
                invList.Columns[i].TextAlign = HorizontalAlignment.Right;
            invList.ClientSizeChanged += (s, e) => QueueInvColumns();
            invList.FontChanged += (s, e) => QueueInvColumns();
            invList.HandleCreated += (s, e) =>
            {
                // The queued flag is reset with the handle, so a column fit left pending on a
                // destroyed handle cannot block one for the new handle.
                invColumnsQueued = false;
                QueueInvColumns();
            };
            invList.HandleDestroyed += (s, e) =>
            {
                invColumnsQueued = false;
            };
            // Width changes made while invColumnsFitting is set are ignored; only one made with a
            // mouse button held over the list sets invColumnsUser.
            invList.ColumnWidthChanged += (s, e) =>
            {
                // Measure the pointer ownership at this event, not
                // the deferred repaint, so a quick drag is still a
                // deliberate manual resize.
                if (!invColumnsFitting &&
                    Control.MouseButtons != MouseButtons.None &&
                    invList.IsHandleCreated &&
                    invList.RectangleToScreen(
                        invList.ClientRectangle).Contains(
                        Control.MousePosition))
                    invColumnsUser = true;
            };
            invList.ColumnClick += (s, e) => InvSortBy(e.Column);
            invList.SelectedIndexChanged += (s, e) =>
            {
                // RefreshInventory clears and reselects rows, which would otherwise fire this
                // handler once per row.
                if (refreshingInv) return;
                // Several rows close any open form except add, which does not depend on a single
                // item.
                if (invList.SelectedIndices.Count > 1 && invModeKey != "add")
                {
                    invForm.Visible = false;
                    invModeKey = "";
                    invItemId = 0;
                    return;
                }
                ImsItem picked = PickedItem(false);
                // The open form follows the selection: with history open for item 5, clicking item
                // 9 gives 9 != 5, so InvMode("history") reloads it for item 9.
                if (picked != null && picked.Id != invItemId &&
                    (invModeKey == "receive" || invModeKey == "edit" ||
                     invModeKey == "history"))
                    InvMode(invModeKey);
            };
            invList.MouseDown += (s, e) =>
            {
                // DoubleClick carries no location, so the press that starts it records whether it
                // landed on the quantity cell.
                if (e.Button == MouseButtons.Left && e.Clicks == 1)
                    invDownOnQty = InvQtyCellAt(e.Location);
            };
            invList.DoubleClick += (s, e) =>
            {
                // The flag is read and cleared together, so a later double-click elsewhere does
                // not inherit it.
                bool qty = invDownOnQty;
                invDownOnQty = false;
                InvOpenEdit(qty);
            };
            // Double-clicking the quantity opens the correction
            // form at the quantity, not the item card.
            invList.MouseDoubleClick += (s, e) => { if (InvQtyCellAt(e.Location)) InvOpenEdit(true); };
            invList.KeyDown += (s, e) =>
            {
                // Only a plain Enter opens the item; suppressing the key press stops the list from
                // handling it too.
                if (e.KeyCode != Keys.Return || e.Modifiers != Keys.None) return;
                e.Handled = e.SuppressKeyPress = true;
                InvOpenEdit(false);         // ENTER on the highlighted row = open it
            };

            // All modes share this hidden group, and several label/box pairs share coordinates
            // (lCat and lQty at 10,42; lReason and lCost one row lower), so only one of each pair
            // can be visible without overlap.
            invForm = new GroupBox { Dock = DockStyle.Bottom, Height = 206, Visible = false };
            invMode = new Label { Left = 10, Top = 18, Width = InvSaveLeft, Height = 20, Font = new Font("Tahoma", 9.5f, FontStyle.Bold), ForeColor = Color.Navy };
            invForm.Controls.Add(invMode);
            // Sits over the title label's place (same left and width), hidden until needed.
            invDuplicateReceive = new Button {
                Name = "openDuplicateReceive",
                Left = invMode.Left, Top = 15, Width = invMode.Width, Height = 25,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true, UseMnemonic = false, Visible = false
            };
            invDuplicateReceive.Click += (s, e) =>
                OpenDuplicateReceive();
            invForm.Controls.Add(invDuplicateReceive);
            // Rows fall every 27 pixels from 42: 42, 69, 96, 123, 150.
            int c1 = 10, c2 = ReadableFairResults, c3 = ReadableFairDetails + 300, c4 = ReadableFairDetails + 420, y0 = 42, dy = 27;
            lCat = Lbl(invForm, c1, y0, 138); fCat = Box(invForm, c2, y0, 256);
            fCatList = new ListBox { Left = c2, Top = y0 + 24, Width = 256, Height = 76, IntegralHeight = false };
            invForm.Controls.Add(fCatList);
            // Same place, same size: shown instead of the list
            // while nothing matches.
            fCatHint = new Label {
                Name = "fCatHint", Left = c2, Top = y0 + 24, Width = 256, Height = 76,
                AutoSize = false, BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(3),
                ForeColor = Color.DimGray, UseMnemonic = false, Visible = false
            };
            invForm.Controls.Add(fCatHint);
            lNumber = Lbl(invForm, c3, y0, 118); fNumber = Box(invForm, c4, y0, 160);
            lBrand = Lbl(invForm, c3, y0 + dy, 118); fBrand = Box(invForm, c4, y0 + dy, 160);
            lName = Lbl(invForm, c3, y0 + 2 * dy, 118); fName = Box(invForm, c4, y0 + 2 * dy, 300);
            lLocation = Lbl(invForm, c3, y0 + 3 * dy, 118); fLocation = Box(invForm, c4, y0 + 3 * dy, ReadableFairDetails);
            lSalePrice = Lbl(invForm, c3, y0 + 4 * dy, 118); fSalePrice = Box(invForm, c4, y0 + 4 * dy, ReadableFairDetails);
            // The reorder field shares row 123 with location, to its right.
            lReorder = Lbl(invForm, c3 + 252, y0 + 3 * dy, 110); fReorder = Box(invForm, c4 + 245, y0 + 3 * dy, 70);

            lQty = Lbl(invForm, c1, y0, 138); fQty = Box(invForm, c2, y0, 100);
            lQtyWas = TextAccessController.Content<Label>(new Label { Name = "lQtyWas", Left = c2 + 106, Top = y0 + 3, Width = 158, Height = 18, AutoSize = false, AutoEllipsis = true, ForeColor = Color.DimGray, UseMnemonic = false });
            invForm.Controls.Add(lQtyWas);
            lReason = Lbl(invForm, c1, y0 + dy, 138); fReason = Box(invForm, c2, y0 + dy, 256);
            fReason.MaxLength = 500;
            // Spans two rows: 2 * 27 - 2 = 52 pixels high.
            lQtyHint = new Label { Name = "lQtyHint", Left = c1, Top = y0 + 2 * dy, Width = 396, Height = 2 * dy - 2, AutoSize = false, ForeColor = Color.DimGray, UseMnemonic = false };
            invForm.Controls.Add(lQtyHint);
            lCost = Lbl(invForm, c1, y0 + dy, 138); fCost = Box(invForm, c2, y0 + dy, 100);
            lSupplier = Lbl(invForm, c1, y0 + 2 * dy, 138); fSupplier = Box(invForm, c2, y0 + 2 * dy, 256);
            lDocRef = Lbl(invForm, c1, y0 + 3 * dy, 138); fDocRef = Box(invForm, c2, y0 + 3 * dy, 256);
            lNote = Lbl(invForm, c1, y0 + 4 * dy, 138); fNote = Box(invForm, c2, y0 + 4 * dy, 256);
            // Sits below the fifth row at 42 + 5 * 27 + 2 = 179.
            fOpening = new CheckBox { Left = c2, Top = y0 + 5 * dy + 2, Width = 256 };
            invForm.Controls.Add(fOpening);

            // The history list runs from 40 to 152, clear of the buttons at 160.
            fHist = new SmoothList { Left = 10, Top = 40, Width = 1000, Height = 112, View = View.Details, FullRowSelect = true, GridLines = true };
            foreach (int w in new[] { 130, 110, 70, 80, 80, ReadableFairDetails,
                                      ReadableFairResults, 80, 220 })
                fHist.Columns.Add("", w);
            invForm.Controls.Add(fHist);

            // One strip spans the form, so the buttons come from its
            // width: a pinned x would leave a wide form's right half dead.
            invForm.Resize += (s, e) =>
            {
                // Keeps 10 pixels of margin on each side and never narrows below 200.
                fHist.Width = Math.Max(200, invForm.ClientSize.Width - 20);
                // The quantity row is re-laid only in add mode, and only when PlaceInvButtons
                // returns true.
                if (invModeKey != "" && PlaceInvButtons() && invModeKey == "add")
                    LayoutInvQuantityRow();
            };
            fSave = new Button { Left = InvSaveLeft, Top = 160, Width = 100, Height = 27 };
            fCancel = new Button { Left = InvCancelLeft, Top = 160, Width = 80, Height = 27 };
            invForm.Controls.Add(fSave);
            invForm.Controls.Add(fCancel);
            // The buttons share space with fields and the history list, so they are brought to the
            // top to stay clickable.
            fSave.BringToFront(); fCancel.BringToFront();
            fSave.Click += (s, e) => InvSave();
            fCancel.Click += (s, e) =>
            {
                // Clearing the mode and id stops the selection handler from reopening a form for
                // the next pick.
                ClearNewStockErrors();
                invForm.Visible = false;
                invModeKey = ""; invItemId = 0;
                if (invList.CanFocus) invList.Focus();
            };

            fCat.TextChanged += (s, e) => CatalogSearch();
            fNumber.Leave += (s, e) => CompleteTypedStockNumber();
            fNumber.TextChanged += (s, e) =>
            {
                // Brand and name filled in by inference belong to the old number, so a new number
                // clears them, along with the duplicate-receive offer.
                if (invInferredBrand) fBrand.Clear();
                if (invInferredName) fName.Clear();
                ClearDuplicateReceive();
            };
            // Typing in brand or name clears its inferred flag so the user's text survives number
            // changes; a brand change also drops an inferred name.
            fBrand.TextChanged += (s, e) => { invInferredBrand = false; if (invInferredName) fName.Clear(); };
            fName.TextChanged += (s, e) => { invInferredName = false; };
            fCat.KeyDown += (s, e) =>
            {
                // Down from the search box moves into the hits, selecting the first one if none is
                // selected; Up from the first hit (or none) returns.
                if (e.KeyCode == Keys.Down && e.Modifiers == Keys.None &&
                    fCatList.Visible && fCatList.Items.Count > 0)
                {
                    e.Handled = true;
                    if (fCatList.SelectedIndex < 0)
                        fCatList.SelectedIndex = 0;
                    fCatList.Focus();
                }
            };
            fCatList.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Up && e.Modifiers == Keys.None &&
                    fCatList.SelectedIndex <= 0)
                {
                    e.Handled = true;
                    fCat.Focus();
                }
            };
            fCatHint.Click += (s, e) => { if (fCat.CanFocus) fCat.Focus(); };
            fCatHint.SizeChanged += (s, e) => FitCatNoneHint();
            fCatHint.FontChanged += (s, e) => FitCatNoneHint();
            fQty.TextChanged += (s, e) => InvQuantityTyped();
            fCatList.SelectedIndexChanged += (s, e) =>
            {
                // The guard skips a cleared selection and any index past catHits if the list and
                // catHits ever differ.
                if (fCatList.SelectedIndex < 0 || fCatList.SelectedIndex >= catHits.Count) return;
                int di = catHits[fCatList.SelectedIndex];
                // Order matters: setting the number first runs its handler, which clears inferred
                // brand and name before the new ones are set; a null name becomes empty.
                fNumber.Text = data.Number[di]; fBrand.Text = data.Brand[di]; fName.Text = data.Name[di] ?? "";
            };
            // The error provider is disposed with the form.
            inventoryFieldErrors = new ErrorProvider(this) {
                BlinkStyle = ErrorBlinkStyle.NeverBlink
            };
            Disposed += (s, e) => {
                inventoryFieldErrors.Dispose();
            };
            inventoryErrorSummary = new Label {
                Name = "inventoryErrorSummary", Dock = DockStyle.Bottom,
                AutoSize = true, UseMnemonic = false,
                Padding = new Padding(6, 3, 6, 3),
                ForeColor = Color.Firebrick, Visible = false
            };
            // The label auto-sizes but wraps at the page width; a maximum width of 0 would mean no
            // limit, hence at least 1.
            pgInv.ClientSizeChanged += (sender, e) =>
                inventoryErrorSummary.MaximumSize = new Size(
                    Math.Max(1, pgInv.ClientSize.Width), 0);
            // Once an error summary is showing in add mode, each edit re-checks the fields so
            // errors clear as they are fixed.
            foreach (var txt in new[] { fNumber, fQty, fCost, fSalePrice, fReorder })
                txt.TextChanged += (s, e) => { if (inventoryErrorSummary.Text.Length > 0 && invModeKey == "add") CheckNewStockFields(false); };
            // Add order sets z-order, which docking follows in reverse: top is laid out first,
            // then invForm at the bottom and the error summary above it, and invList, added first,
            // last.
            pgInv.Controls.Add(invList);
            pgInv.Controls.Add(inventoryErrorSummary);
            pgInv.Controls.Add(invForm);
            pgInv.Controls.Add(top);
            BuildInventoryDeletion();
            BuildInventoryManufacturerActions();
            BuildInventoryStocktakeActions();
            BuildInventoryShippingScanActions();
        }


        ImsItem PickedItem(bool warn = true)
        {
            // Returns an item only for exactly one selected row whose index is still inside
            // invShown; zero or several rows give null.
            if (invList.SelectedIndices.Count == 1 && invList.SelectedIndices[0] < invShown.Count)
                return invShown[invList.SelectedIndices[0]];
            if (warn) Quiet.Box(L.T("pickItem"), "Contoso Parts");
            return null;
        }

        /// <summary>
        /// Clears the filters and highlights the named stock line.
        /// </summary>
        void SelectInvItem(int id)
        {
            // Clearing the search and filters each triggers a refresh as well; rows hidden by
            // lifecycle state can still leave FindIndex at -1, and then nothing is selected.
            invSearch.Text = "";
            invAll.Checked = true;
            RefreshInventory();
            int at = invShown.FindIndex(x => x.Id == id);
            // Rows kept selected by the refresh stay selected, so the target row is added to them.
            if (at >= 0) { invList.Items[at].Selected = true; invList.EnsureVisible(at); }
        }

        void RefreshInventory()
        {
            // Returns quietly before the page is built or the stock data is loaded.
            if (ims == null || invList == null) return;
            // The flag silences the selection handler while rows are rebuilt; finally resets it
            // even when the rebuild throws.
            refreshingInv = true;
            try
            {
                // q matches words; qc is the number with punctuation removed.
                string q = Data.NormKey(invSearch.Text);
                // Also "c100" against a displayed "C-100": punctuation is
                // not a reason a typed number misses its line.
                string qc = Data.Clean(invSearch.Text);
                // A scanned barcode can match an item directly, but only with both the plan
                // feature and the read permission; otherwise the id is 0.
                int scannedId = PlanAccess.Has("stock") &&
                    EmployeeAccess.Has("stock.read")
                        ? InventoryBarcode.Lookup(ims, invSearch.Text.Trim())
                        : 0;
                // Selection is kept by item id because row indexes change when the filter changes.
                var keep = new HashSet<int>(invList.SelectedIndices.Cast<int>()
                    .Where(i => i < invShown.Count).Select(i => invShown[i].Id));
                // && binds tighter than ||, so qc != "" belongs only to the number test, keeping
                // an empty cleaned query from matching every number. A quantity of 3 with reorder
                // 5 appears under reorder but not under out.
                invShown = ims.Items.Values.Where(i =>
                    LifecycleInventoryVisible(i) &&
                    (q == "" || i.Id == scannedId ||
                     Data.Clean(i.Number).Contains(qc) && qc != "" ||
                     Data.NormKey(i.Name + " " + i.Brand + " " + i.Location + " " + i.Notes).Contains(q)) &&
                    (!invReorder.Checked || WarehouseShownQuantity(i) <= i.Reorder) &&
                    (!invOut.Checked || WarehouseShownQuantity(i) <= 0)).OrderBy(i => i.Number).ToList();
                // Items are first ordered by number, then re-sorted only when the user has picked
                // a column.
                if (invSortChosen) invShown = InvSorted(invShown);
                invList.BeginUpdate(); invList.Items.Clear();
                var texts = new List<string[]>(invShown.Count);
                foreach (var it in invShown)
                {
                    decimal shownQty = WarehouseShownQuantity(it);
                    // The name is translated only when catalogue data has loaded.
                    var row = new[] { it.Number, it.Brand,
                                data != null ? data.TrName(it.Name) : it.Name, it.Location, Qty(shownQty),
                                Money(it.AvgCost), Money(it.SalePrice), Money(shownQty * it.AvgCost), Qty(it.Reorder),
                                it.Notes ?? "" };
                    texts.Add(row);
                    var li = new ListViewItem(row);
                    // Out of stock in red, at or below its reorder level in amber;
                    // the tooltip states the same in words, not colour alone.
                    Color tone = shownQty <= 0 ? Color.Firebrick : shownQty <= it.Reorder ? InvLowColor : Color.Empty;
                    if (tone != Color.Empty)
                    {
                        li.UseItemStyleForSubItems = false;
                        li.ForeColor = tone;
                        foreach (ListViewItem.ListViewSubItem sub in li.SubItems) sub.ForeColor = tone;
                        li.ToolTipText = shownQty <= 0 ? L.T("tipOutOfStock") : L.F("tipLowStock", Qty(shownQty), Qty(it.Reorder));
                    }
                    invList.Items.Add(li);
                }
                invList.EndUpdate();
                // invRowTexts holds the row texts in the same order as invShown.
                invRowTexts = texts;
                for (int i = 0; i < invShown.Count; i++)
                    if (keep.Contains(invShown[i].Id)) invList.Items[i].Selected = true;
                // The counts cover every visible item regardless of search or filter, so the
                // captions show totals; a quantity of 0 with reorder 5 counts as both low and out.
                int low = 0, outn = 0;
                foreach (var x in ims.Items.Values)
                {
                    if (!LifecycleInventoryVisible(x)) continue;
                    decimal n = WarehouseShownQuantity(x);
                    if (n <= x.Reorder) low++;
                    if (n <= 0) outn++;
                }
                invLowCount = low; invOutCount = outn;
                invCountsKnown = true;
                InvFilterCaptions();
                InvSortArrows();
                LayoutInvColumns();
                InvHelp();
                // The item count includes items hidden by lifecycle state, and negatives add
                // nothing: a quantity of -2 contributes 0 to both sums.
                invSummary.Text = L.F("invSummary", ims.Items.Count,
                    Qty(ims.Items.Values.Sum(i => Math.Max(0m, WarehouseShownQuantity(i)))),
                    Money(ims.Items.Values.Sum(i => Math.Max(0m, WarehouseShownQuantity(i) * i.AvgCost))) + " " + Cur());
                // Runs after the summary text is set, since the top strip's resize handler waits
                // for a non-empty summary.
                LayoutInvTop();
            }
            finally
            {
                refreshingInv = false;
                // Runs in finally, so lifecycle listeners hear of the change even after a failed
                // rebuild.
                LifecycleInventoryChanged();
            }
        }

        void CatalogSearch()
        {
            // Old hits and the remembered no-match term are cleared first, so a failed search
            // leaves no stale rows.
            catHits = new List<int>();
            catNoneTyped = null;
            string t = fCat.Text.Trim();
            string catNote;
            // "Loading" shows only while data is missing, loading has not failed and reading is
            // allowed; every other missing or forbidden case shows "unavailable".
            if (data == null || !FinderReadAllowed)
                catNote = L.T(data == null && !catalogueLoadFailed
                    && FinderReadAllowed ? "fCatLoading" : "fCatUnavailable");
            else if (t.Length < 2) catNote = L.T("fCatStart");
            else
            {
                string decoded;
                // A query with a digit after cleaning is searched as a number, anything else as
                // words; both keep at most 60 ranked hits.
                catHits = Data.Clean(t).Any(char.IsDigit)
                    ? data.Rank(data.SearchNumber(t, 60), t).Take(60).ToList()
                    : data.RankWords(data.WordSearch(
                        t, ContactListLimit, out decoded), t).Take(60).ToList();
                if (catHits.Count == 0)
                    catNoneTyped = t;
                catNote = catHits.Count > 0 ? "" : CatNoneText();
            }
            fCatList.BeginUpdate();
            try
            {
                fCatList.Items.Clear();
                foreach (var hi in catHits)
                    fCatList.Items.Add(data.Brand[hi] + "  " + data.Number[hi] + "  -  " + data.TrName(data.Name[hi] ?? ""));
            }
            finally { fCatList.EndUpdate(); }
            // The note is empty whenever there are hits.
            fCatHint.Text = catNote;
            // In the add form the list shows the matches; when there are
            // none, the hint takes its place.
            if (invModeKey == "add")
            {
                // Outside add mode the search still runs but visibility is left alone.
                fCatList.Visible = catHits.Count > 0;
                fCatHint.Visible = catHits.Count == 0;
            }
        }

        /// <summary>The no-match sentence naming the typed term: the term is
        /// cut to 30 characters, then shortened down to 20 until the sentence
        /// fits the hint.</summary>
        string CatNoneText()
        {
            // Example: a 45-character term starts as its first 30 characters plus "...", and the
            // loop then tries 29, 28 … down to 20 until it fits. A term of 25 starts whole and the
            // loop tries 24 first; a term under 21 characters never enters the loop, and a null
            // term counts as empty.
            string typed = catNoneTyped ?? "";
            string full = L.F("fCatNone", typed.Length > 30 ? typed.Substring(0, 30) + "..." : typed);
            for (int c = Math.Min(29, typed.Length - 1); c >= 20 && !CatHintFits(full); c--)
                full = L.F("fCatNone", typed.Substring(0, c) + "...");
            return full;
        }

        /// <summary>Whether the word-wrapped text fits inside the hint's
        /// border and padding.</summary>
        bool CatHintFits(string text)
        {
            // The 2 pixels are the single-line border, one on each side, and padding is removed
            // too.
            int w = fCatHint.Width - 2 - fCatHint.Padding.Horizontal;
            int h = fCatHint.Height - 2 - fCatHint.Padding.Vertical;
            // A hint with no room reports a fit, which ends the shortening loop at once.
            if (w <= 0 || h <= 0)
                return true;
            const TextFormatFlags fl = TextFormatFlags.NoPrefix |
                TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;
            // Height is measured without a bound; the width check still fails for a word too long
            // to break.
            Size sz = TextRenderer.MeasureText(
                text, fCatHint.Font, new Size(w, int.MaxValue), fl);
            return sz.Width <= w && sz.Height <= h;
        }

        /// <summary>Re-fits the no-match sentence after the hint changes
        /// size or font.</summary>
        void FitCatNoneHint()
        {
            // Only a no-match sentence depends on the hint's size; the null check lets this run
            // before the hint exists.
            if (catNoneTyped != null && fCatHint != null)
                fCatHint.Text = CatNoneText();
        }

        void CatalogueLoadFailed()
        {
            // Marking the failure makes CatalogSearch say "unavailable" instead of "loading".
            catalogueLoadFailed = true;
            InvCatalogueChanged();
        }

        /// <summary>
        /// The catalogue arrives after the shop data, so an add form that
        /// opened too early has to search again rather than staying silent.
        /// </summary>
        void InvCatalogueChanged()
        {
            // Only an open, visible add form shows catalogue results, so nothing else needs
            // refreshing.
            if (invModeKey != "add" || invForm == null || !invForm.Visible) return;
            CatalogSearch();
            RefreshDuplicateReceive();
        }
    }
}
