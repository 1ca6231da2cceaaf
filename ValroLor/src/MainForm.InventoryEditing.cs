/*
 * Runs the inventory side panel of the main form. One shared input form switches between add,
 * receive, edit and history modes, and its fields are filled, checked and written to the ims
 * store. In add mode, a typed number can fill in brand and name from catalogue searches. A number
 * that matches exactly one existing stock item is offered as a receive instead of a second add.
 * invModeKey and invItemId hold the open mode and item, while edit mode also keeps the loaded
 * quantity, its text and the target warehouse. A quantity change is written only if the store
 * still holds the figure that was shown, and each completed save hides the form and refreshes the
 * views through AfterStockChange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ValroLor {
    public partial class MainForm : Form {
        /// <summary>
        /// Collects candidate parts from the local data search and from each distinct prepared
        /// brand catalogue. It keeps only matches with a validated number and a brand that agree
        /// with the typed reference and brand. Brand and name are filled in only when every match
        /// points to the same part.
        /// </summary>
        void CompleteTypedStockNumber() {
            string reference = fNumber.Text.Trim();
            string brand = fBrand.Text.Trim();
            // Because && binds tighter than ||, the last clause stops only when a brand is typed
            // and the name is already filled. For example, brand "X" with an empty name still
            // continues, so the name can be completed.
            if (invModeKey != "add" || !FinderReadAllowed || reference.Length < 2 || reference.Length > 100
                || reference.Any(char.IsControl) || brand != "" && !string.IsNullOrWhiteSpace(fName.Text)) return;
            List<CatalogPart> found = new List<CatalogPart>();
            try {
                if (data != null)
                    foreach (int i in data.SearchNumber(reference, 0))
                        found.Add(new CatalogPart { Brand = data.Brand[i], DisplayNumber = data.Number[i], Name = data.Name[i] });
                // Several rows of PartsListCatalogues can lead to the same catalogue, so the set
                // makes sure each catalogue is searched once.
                HashSet<UnifiedPartCatalog> seen = new HashSet<UnifiedPartCatalog>();
                for (int i = 0; i < PartsListCatalogues.GetLength(0); i++) {
                    BrandFinderSession session;
                    if (!TryPreparedBrandSession(PartsListCatalogues[i, 1], out session)) continue;
                    UnifiedPartCatalog catalog = session.Catalog;
                    if (!seen.Add(catalog)) continue;
                    List<CatalogPart> hits = catalog.Search(reference, null, false, 100);
                    // A search that reaches its cap of 100 hits means the reference is too broad
                    // to be trusted. The whole completion is dropped rather than working from a
                    // cut-off list.
                    if (hits.Count >= 100) return;
                    found.AddRange(hits);
                }
            } catch (UnauthorizedAccessException) {
                return;
            } catch (OutOfMemoryException) {
                throw;
            } catch (Exception ex) {
                ErrorLog.Write(ex, "inventory catalogue lookup");
                return;
            }
            List<CatalogPart> matches = found.Where(p => p != null && !p.UnvalidatedNumber && !string.IsNullOrWhiteSpace(p.Brand)
                && (brand == "" || SameSelector(brand, p.Brand)) && MixedBrandResolver.SameReference(p, reference)).ToList();
            // Read access is checked again after the searches, before any field is written.
            if (!FinderReadAllowed || matches.Count == 0) return;
            CatalogPart first = matches[0];
            string key = BrandCatalogRules.NumberKey(first.Brand, first.DisplayNumber) ?? first.DisplayNumber;
            // Every match must share the first match's brand and its number key, compared
            // case-insensitively, with DisplayNumber used when NumberKey gives null. Two hits
            // under one brand with the same key agree, but a hit under another brand ends the
            // completion.
            if (matches.Any(p => !SameSelector(p.Brand, first.Brand)
                || !string.Equals(BrandCatalogRules.NumberKey(p.Brand, p.DisplayNumber) ?? p.DisplayNumber, key, StringComparison.OrdinalIgnoreCase))) return;
            // invInferredBrand marks the brand as filled in by this code rather than typed by the
            // operator.
            if (brand == "") { fBrand.Text = first.Brand; invInferredBrand = true; }
            // Taking two distinct non-empty names is enough to tell whether exactly one name
            // exists, and the name is filled in only in that case.
            List<string> names = matches.Select(p => (p.Name ?? "").Trim()).Where(n => n != "")
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(2).ToList();
            if (string.IsNullOrWhiteSpace(fName.Text) && names.Count == 1) { fName.Text = names[0]; invInferredName = true; }
        }

        /// <summary>
        /// A non-null Tag means an offer is showing. Clearing it hides the offer button and brings
        /// back the mode caption.
        /// </summary>
        void ClearDuplicateReceive() {
            if (invDuplicateReceive == null || invDuplicateReceive.Tag == null) return;
            invDuplicateReceive.Tag = null;
            invDuplicateReceive.Visible = false;
            invMode.Visible = true;
        }

        /// <summary>
        /// Compares the cleaned typed number with each stock item's cleaned number and returns the
        /// item only when exactly one matches. Take(2) stops the scan at a second match. An empty
        /// number, or a missing stock plan or read right, returns null.
        /// </summary>
        ImsItem UniqueStockDuplicate() {
            string number = Data.Clean(fNumber.Text);
            if (number == "" || !PlanAccess.Has("stock") || !EmployeeAccess.Has("stock.read")) return null;
            List<ImsItem> found = ims.Items.Values.Where(i => Data.Clean(i.Number) == number).Take(2).ToList();
            return found.Count == 1 ? found[0] : null;
        }

        /// <summary>
        /// Checks the offer again: it is withdrawn if the unique match now has another id, the
        /// write right is gone, the warehouse cannot be written or the item is archived. Otherwise
        /// the button names brand and number in place of the mode caption.
        /// </summary>
        void RefreshDuplicateReceive() {
            if (invDuplicateReceive == null || !(invDuplicateReceive.Tag is int)) return;
            ImsItem item = UniqueStockDuplicate();
            if (item == null || item.Id != (int)invDuplicateReceive.Tag || !EmployeeAccess.Has("stock.write")
                || !ims.WarehouseCanWrite(WarehouseInventoryWriteId()) || ims.IsItemArchived(item.Id)) {
                ClearDuplicateReceive();
                return;
            }
            invDuplicateReceive.Text = L.F("invOpenDuplicateReceive", (item.Brand + " " + item.Number).Trim());
            invMode.Visible = false;
            invDuplicateReceive.Visible = true;
        }

        /// <summary>
        /// Runs the read, write, warehouse and item checks that a receive needs. Both callers run
        /// it inside try blocks that report a failure.
        /// </summary>
        void CheckDuplicateReceive(ImsItem item) {
            EmployeeAccess.Require("stock.read");
            EmployeeAccess.Require("stock.write");
            ims.CheckWarehouseWrite(WarehouseInventoryWriteId());
            ims.RequireItemForNewTransaction(item.Id);
        }

        /// <summary>
        /// Called by InvSave in add mode. A true result stops the add, so no second item with the
        /// same number is created. Tag must hold the id before RefreshDuplicateReceive runs,
        /// because that method only acts on an int Tag.
        /// </summary>
        bool OfferDuplicateReceive() {
            ImsItem item = UniqueStockDuplicate();
            if (item == null) return false;
            CheckDuplicateReceive(item);
            invDuplicateReceive.Tag = item.Id;
            RefreshDuplicateReceive();
            invDuplicateReceive.Focus();
            return true;
        }

        /// <summary>
        /// Before switching to receive mode, it confirms the offered id is still the unique match
        /// and that selecting it makes PickedItem return that same instance. Any mismatch only
        /// drops the offer.
        /// </summary>
        void OpenDuplicateReceive() {
            if (invModeKey != "add" || !(invDuplicateReceive.Tag is int)) return;
            try {
                int id = (int)invDuplicateReceive.Tag;
                ImsItem item = UniqueStockDuplicate();
                if (item == null || item.Id != id) { ClearDuplicateReceive(); return; }
                CheckDuplicateReceive(item);
                invList.SelectedIndices.Clear();
                SelectInvItem(id);
                if (!ReferenceEquals(PickedItem(false), item)) { ClearDuplicateReceive(); return; }
                InvMode("receive");
            } catch (Exception ex) {
                ClearDuplicateReceive();
                Warn(ex.Message);
            }
        }

        /// <summary>
        /// Resets the whole form and then shows the fields of the requested mode. Every mode except
        /// add needs a picked item; without one the form is hidden and the mode cleared.
        /// </summary>
        void InvMode(string mode) {
            ClearDuplicateReceive();
            ClearNewStockErrors();
            invModeKey = mode;
            invForm.Visible = true;
            ImsItem item = mode == "add" ? null : PickedItem(false);
            if (mode != "add" && item == null) { invForm.Visible = false; invModeKey = ""; return; }
            invItemId = item == null ? 0 : item.Id;
            // Only the modes that write stock make sure an inventory target warehouse exists.
            if (mode == "add" || mode == "receive") WarehouseEnsureInventoryTarget();
            // Everything except the caption, save and cancel is hidden here, and that includes
            // fHist, which only history mode shows again. The SHOW calls below reveal each mode's
            // fields.
            foreach (Control c in invForm.Controls)
                if (c != invMode && c != fSave && c != fCancel) c.Visible = false;
            Action<Control[]> SHOW = cs => { foreach (Control c in cs) c.Visible = true; };
            // The edit-quantity state is reset so figures from an item opened earlier cannot carry
            // over.
            invEditWarehouse = null;
            invQtyShown = 0m;
            invQtyText = "";
            invQtyEditable = false;
            TextBox[] ALL = new TextBox[] { fCat, fNumber, fBrand, fName, fLocation, fSalePrice, fReorder, fQty, fCost, fSupplier, fDocRef, fNote, fReason };
            foreach (TextBox t in ALL) t.Text = "";
            // Edit mode locks number and brand, so the locks are lifted here for the other modes.
            fNumber.ReadOnly = fBrand.ReadOnly = fQty.ReadOnly = false; fReason.Enabled = true;
            lQtyWas.Text = "";
            fOpening.Checked = false;
            InvNoteLines(mode == "edit");
            fSave.Visible = mode != "history";
            if (mode == "add") {
                SHOW(new Control[] { lCat, fCat, lNumber, fNumber, lBrand, fBrand, lName, fName,
                                     lLocation, fLocation, lSalePrice, fSalePrice, lReorder, fReorder, });
                SHOW(new Control[] { lQty, fQty, lCost, fCost, fOpening, lNote, fNote });
                fCat.Focus();
            } else if (mode == "receive") {
                SHOW(new Control[] { lQty, fQty, lCost, fCost, lSupplier, fSupplier, lDocRef, fDocRef, lNote, fNote });
                // The cost is prefilled with the average cost only when it is positive, with up to
                // two decimals, so 12.5 shows as "12.5".
                if (item.AvgCost > 0) fCost.Text = item.AvgCost.ToString("0.##", UI);
                fQty.Focus();
            } else if (mode == "edit") {
                SHOW(new Control[] { lQty, fQty, lQtyWas, lReason, fReason, lQtyHint,
                                     lNumber, fNumber, lBrand, fBrand, lName, fName, lLocation, fLocation,
                                     lSalePrice, fSalePrice, lReorder, fReorder, lNote, fNote });
                fNumber.Text = item.Number; fBrand.Text = item.Brand;
                fNumber.ReadOnly = fBrand.ReadOnly = true;
                fName.Text = item.Name; fLocation.Text = item.Location;
                fSalePrice.Text = item.SalePrice.ToString("0.##", UI); fReorder.Text = item.Reorder.ToString("0.##", UI);
                fNote.Text = item.Notes;
                // This runs after invModeKey and invItemId are set, because both are needed to
                // load the quantity.
                InvEditQuantityLoad();
            } else if (mode == "history") {
                fHist.Visible = true;
            }
            InvModeTexts();
            RefreshInventoryDeleteAction();
            InvKeepPickedRowInView();
        }

        /// <summary>
        /// Scrolls the open item's row into view right away and again through BeginInvoke, once
        /// pending layout has run. The second call is skipped when the list has no usable handle.
        /// The row is found by id in invShown when an item is open, otherwise from the first
        /// selected row.
        /// </summary>
        void InvKeepPickedRowInView() {
            if (invList == null || !invList.IsHandleCreated) return;
            System.Action scroll = delegate {
                if (invList.IsDisposed || !invForm.Visible) return;
                int i = invItemId != 0 ? invShown.FindIndex(delegate (ImsItem x) { return x.Id == invItemId; })
                    : (invList.SelectedIndices.Count > 0 ? invList.SelectedIndices[0] : -1);
                if (i >= 0 && i < invList.Items.Count) invList.EnsureVisible(i);
            };
            scroll();
            try { invList.BeginInvoke(scroll); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Opens edit mode unless this item is already being edited. toQuantity moves to the
        /// quantity when it can be typed in. Otherwise focus goes to the first of name, quantity
        /// and note that is not scrolled sideways out of view, and to name if none is.
        /// </summary>
        void InvOpenEdit(bool toQuantity) {
            ImsItem item = PickedItem(false);
            if (item == null) return;
            if (invModeKey != "edit" || !invForm.Visible || invItemId != item.Id) InvMode("edit");
            if (invModeKey != "edit") return;
            if (toQuantity && !fQty.ReadOnly) { fQty.Focus(); fQty.SelectAll(); return; }
            Control next = new Control[] { fName, fQty.ReadOnly ? null : fQty, fNote }
                .FirstOrDefault(c => c != null && InvInViewSideways(c)) ?? fName;
            next.Focus();
            if (next == fQty) fQty.Select(fQty.TextLength, 0);
        }

        /// <summary>
        /// True when the point is over the fifth subitem of a row.
        /// </summary>
        bool InvQtyCellAt(System.Drawing.Point p) {
            ListViewHitTestInfo h = invList.HitTest(p);
            return h.Item != null && h.SubItem != null && h.Item.SubItems.IndexOf(h.SubItem) == 4;
        }

        /// <summary>
        /// Walks up every ancestor and, for each auto-scrolling one, maps the control's bounds into
        /// that container's client area. A control cut off on the left or right, for example one
        /// with Left -20, counts as out of view. Vertical clipping is not checked.
        /// </summary>
        static bool InvInViewSideways(Control c) {
            if (c.Parent == null || !c.Visible) return false;
            for (Control p = c.Parent; p != null; p = p.Parent) {
                ScrollableControl s = p as ScrollableControl;
                if (s != null && s.AutoScroll) {
                    System.Drawing.Rectangle r = s.RectangleToClient(c.Parent.RectangleToScreen(c.Bounds));
                    if (r.Left < 0 || r.Right > s.ClientSize.Width) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Shows the quantity held in the target warehouse, or the item's total when there is no
        /// single target. If loading fails, it falls back to the total with no warehouse, and
        /// InvEditQuantityAccess then keeps the field read-only and asks for a warehouse.
        /// </summary>
        void InvEditQuantityLoad() {
            if (invModeKey != "edit" || ims == null) return;
            ImsItem item;
            if (!ims.Items.TryGetValue(invItemId, out item)) return;
            string selected = null;
            try {
                selected = InvEditTargetWarehouse();
                invQtyShown = selected == null ? item.Qty : ims.WarehouseQuantity(item.Id, selected);
            } catch (Exception) { selected = null; invQtyShown = item.Qty; }
            invEditWarehouse = selected;
            InvShowQuantity();
            InvEditQuantityAccess();
        }

        /// <summary>
        /// A set warehouse filter wins. Without one, two or more active warehouses give null
        /// because the target is unclear, and otherwise "main" is used.
        /// </summary>
        string InvEditTargetWarehouse() {
            string id = WarehouseFilterId();
            if (id != "") return id;
            return ims.Warehouses().Count(w => w.Active) > 1 ? null : "main";
        }

        /// <summary>
        /// Reloads when the target warehouse changed or the field still shows the loaded text,
        /// since no typing would be lost. Otherwise the typed value is kept and only the access
        /// state is recomputed.
        /// </summary>
        void InvEditWarehousesChanged() {
            if (invModeKey != "edit" || ims == null) return;
            string selected;
            try { selected = InvEditTargetWarehouse(); } catch (Exception) { selected = null; }
            if (selected != invEditWarehouse || fQty.Text == invQtyText) InvEditQuantityLoad();
            else InvEditQuantityAccess();
        }

        void InvShowQuantity() {
            // Keeps up to twelve decimals without trailing zeros, so 2.50 shows as "2.5".
            // invQtyText is stored so that later edits can be detected by comparing the text.
            invQtyText = invQtyShown.ToString("0.############", UI);
            fQty.Text = invQtyText;
        }

        // One place decides whether the Menge field may be typed into. A
        // typed amount needs the loaded store, the rights, and a chosen
        // location - and says so.
        void InvEditQuantityAccess() {
            // The first reason that applies wins, and an empty reason means the field can be typed
            // into. The last step relies on CheckWarehouseWrite failing to report a warehouse that
            // cannot be written.
            if (invModeKey != "edit" || ims == null) return;
            string why = "";
            try {
                if (!ims.Loaded) why = L.T("imsNotLoaded");
                else if (ims.ReadOnly) why = L.T("invQtyReadOnly");
                else if (!EmployeeAccess.Has("stock.write") || !EmployeeAccess.Has("stock.adjust") || !EmployeeAccess.Has("data.write"))
                    why = L.T("invQtyNoRight");
                else if (ims.IsItemArchived(invItemId)) why = L.T("invQtyArchived");
                else if (invEditWarehouse == null) why = L.T("invQtyPickWarehouse");
                else ims.CheckWarehouseWrite(invEditWarehouse);
            } catch (UnauthorizedAccessException ex) {
                // The warehouse-limit message is shown unchanged. Otherwise a plan that has stock,
                // plus the warehouses feature or the main warehouse, gives the no-right text, and
                // any other plan gives the plan text.
                why = ex.Message == WarehouseText.T("whErrLimit") ? ex.Message : L.T(PlanAccess.Has("stock") && (invEditWarehouse == "main" || PlanAccess.Has("warehouses")) ? "invQtyNoRight" : "invQtyPlan");
            } catch (Exception ex) { why = ex.Message; }
            invQtyEditable = why == "";
            fQty.ReadOnly = !invQtyEditable;
            lQtyHint.Text = invQtyEditable ? L.T("invQtyHint") : why;
            InvQuantityTyped();
        }

        // The reason is required only for an actual change, and the wording
        // tells the operator what the stock was before - the forensic trail
        // for a typo caught during stocktaking.
        void InvQuantityTyped() {
            if (invModeKey != "edit" || ims == null) return;
            bool changed = InvQuantityChanged();
            fReason.Enabled = changed && invQtyEditable;
            string where = "";
            // The warehouse name is added only when two or more warehouses are active, and any
            // failure simply leaves it out.
            try { if (invEditWarehouse != null && ims.Warehouses().Count(w => w.Active) > 1) where = ims.WarehouseName(invEditWarehouse); } catch (Exception) { }
            string was = changed ? L.F("invQtyWas", QtyExact(invQtyShown)) : "";
            // The earlier figure and the warehouse name are joined by " - " when both are present;
            // otherwise whichever one exists is shown alone.
            lQtyWas.Text = was != "" && where != "" ? was + " - " + where : was + where;
        }

        /// <summary>
        /// Identical text means no change. A blank or unreadable entry counts as a change so that
        /// saving can refuse it. Numbers are compared by value, so "2.50" against a loaded 2.5 is
        /// unchanged.
        /// </summary>
        bool InvQuantityChanged() {
            string typed = fQty.Text.Trim();
            if (typed == invQtyText) return false;
            try { return typed == "" || ParseDec(typed) != invQtyShown; }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Sets the caption, buttons and labels for the open mode. In history mode it rebuilds the
        /// list of moves, and in add mode it also refreshes the duplicate offer and the catalogue
        /// search.
        /// </summary>
        void InvModeTexts() {
            if (invModeKey == "" || invForm == null) return;
            RefreshInventoryDeleteAction();

            string mode = invModeKey;
            ImsItem item = null;
            if (mode != "add" && ims != null) ims.Items.TryGetValue(invItemId, out item);
            string sub = item == null ? "" : item.Number + "  " + (data != null ? data.TrName(item.Name) : item.Name);
            fCancel.Text = L.T(mode == "history" ? "btnClose" : "btnCancel");
            if (mode == "add") { invMode.Text = L.T("mAdd"); RefreshDuplicateReceive(); }
            else if (mode == "receive") invMode.Text = L.F("mReceive", sub);
            else if (mode == "edit") invMode.Text = L.F("mEdit", sub);
            else if (mode == "history") {
                invMode.Text = L.F("mHistory", sub);
                fHist.BeginUpdate();
                fHist.Items.Clear();
                if (item != null) foreach (ImsMove m in ims.MovesOf(item.Id)) {
                        // Transfer moves of type XOUT and XIN take their names from the warehouse
                        // texts, while every other type is looked up as "mv" plus the type.
                        string moveKind = m.Type == "XOUT" || m.Type == "XIN"
                            ? WarehouseText.T(m.Type == "XOUT" ? "whMoveOut" : "whMoveIn")
                            : L.T("mv" + m.Type);
                        // The unit price column stays empty when the price is zero.
                        fHist.Items.Add(new ListViewItem(new string[] { m.Time,
                        moveKind, Qty(m.Qty), Money(m.UnitCost), m.UnitPrice != 0 ? Money(m.UnitPrice) : "", m.Doc, m.Party, m.User, m.Note,
                        ims.WarehouseName(m.WarehouseId) }));
                    }
                fHist.EndUpdate();
            }
            lQty.Text = L.T(mode == "receive" ? "fQtyReceived" : mode == "edit" ? "fQtyStock" : "fQty");
            lNote.Text = L.T(mode == "edit" || mode == "add" ? "fNotes" : "fNote");
            lReason.Text = L.T("fQtyReason");
            if (mode == "edit") InvEditQuantityAccess();
            if (mode == "add") CatalogSearch();
            LayoutInvQuantityRow();
        }

        void ClearNewStockErrors() {
            // Nothing is cleared when no summary is showing.
            if (inventoryFieldErrors == null || inventoryErrorSummary.Text.Length == 0) return;
            inventoryFieldErrors.Clear();
            inventoryErrorSummary.Text = "";
            inventoryErrorSummary.Visible = false;
        }
        /// <summary>
        /// Returns the message for a field and passes the parsed value out. Only a plain Exception,
        /// FormatException or OverflowException becomes a message; any other error is rethrown. On
        /// failure the value stays 0. Negative values are refused only when a key is given, which
        /// is why reorder, passed null, accepts them.
        /// </summary>
        static string InventoryNumberError(TextBox field, string negativeKey, out decimal value) {
            value = 0m;
            try { value = ParseDec(field.Text); }
            catch (Exception ex) { if (ex.GetType() != typeof(Exception) && !(ex is FormatException) && !(ex is OverflowException)) throw; return ex.Message; }
            return value < 0 && negativeKey != null ? L.T(negativeKey) : "";
        }
        /// <summary>
        /// Every field is marked, and an empty problem clears any earlier mark. The summary joins
        /// the problems in field order, and the first failing field gets the focus.
        /// </summary>
        bool CheckNewStockFields(bool focus) {
            List<string> messages = new List<string>(); TextBox first = null;
            Action<TextBox, Label, string> mark = delegate(TextBox field, Label label, string problem) {
                inventoryFieldErrors.SetError(field, problem);
                if (problem.Length == 0) return;
                if (first == null) first = field;
                messages.Add(label.Text + "  " + problem);
            };
            mark(fNumber, lNumber, fNumber.Text.Trim() == "" ? L.T("imsErrNumber") : "");
            decimal quantity, money;
            string qtyProblem = InventoryNumberError(fQty, "imsErrQtyNegative", out quantity);
            // A quantity above one billion replaces any other quantity problem.
            mark(fQty, lQty, quantity > 1000000000m ? ImsStore.QuantityTooLarge() : qtyProblem);
            string costProblem = InventoryNumberError(fCost, "imsErrCost", out money);
            // A blank cost is reported as missing only when the quantity is positive, and that
            // message takes the place of the parse message.
            mark(fCost, lCost, quantity > 0 && fCost.Text.Trim() == "" ? L.T("imsErrCostMissing") : costProblem);
            mark(fSalePrice, lSalePrice, InventoryNumberError(fSalePrice, "imsErrPrice", out money));
            mark(fReorder, lReorder, InventoryNumberError(fReorder, null, out money));
            inventoryErrorSummary.Text = string.Join("   •   ", messages.ToArray());
            inventoryErrorSummary.Visible = first != null;
            if (focus && first != null) { first.Focus(); first.SelectAll(); }
            return first == null;
        }

        /// <summary>
        /// In the non-add modes, the picked row must still be the open item; otherwise the form is
        /// dropped with a warning. Any failure is shown, and the views are refreshed so they show
        /// what the store now holds.
        /// </summary>
        void InvSave() {
            try {
                if (invModeKey != "add") {
                    ImsItem selectedItem = PickedItem(false);
                    if (selectedItem == null || selectedItem.Id != invItemId) {
                        invForm.Visible = false;
                        invModeKey = "";
                        invItemId = 0;
                        Warn(L.T("imsErrSelection"));
                        return;
                    }
                }
                if (invModeKey == "add" && !CheckNewStockFields(true)) return;
                if (invModeKey == "receive" && ParseDec(fQty.Text) > 1000000000m) {
                    Warn(ImsStore.QuantityTooLarge());
                    fQty.Focus();
                    fQty.SelectAll();
                    return;
                }
                if (invModeKey == "receive" && fCost.Text.Trim() == "") {
                    Warn(L.T("imsErrCostMissing")); fCost.Focus(); return;
                }
                if (invModeKey == "add") {
                    // The duplicate check runs after field validation and before anything is
                    // written.
                    if (OfferDuplicateReceive()) return;
                    decimal salePrice = ImsStore.R2(ParseDec(fSalePrice.Text));
                    decimal cost = ParseDec(fCost.Text), qty = ParseDec(fQty.Text);
                    // The below-cost warning applies only with a positive quantity and a typed
                    // sale price.
                    if (qty > 0 && fSalePrice.Text.Trim() != "") WarnBelowStockCost(salePrice, cost, CurrencyLedger.BaseCurrency(ims));
                    ImsItem it = ims.AddItem(fBrand.Text.Trim(), fNumber.Text.Trim(), fName.Text.Trim(), fLocation.Text.Trim(),
                        salePrice, ParseDec(fReorder.Text), qty, cost, "", fOpening.Checked, WarehouseInventoryWriteId(), fNote.Text);
                    invForm.Visible = false; invModeKey = "";
                    AfterStockChange();
                    SelectInvItem(it.Id);
                } else if (invModeKey == "receive") {
                    ims.Receive(invItemId, ParseDec(fQty.Text), ParseDec(fCost.Text), fSupplier.Text.Trim(), fDocRef.Text.Trim(), fNote.Text.Trim(), "IN", WarehouseInventoryWriteId());
                    invForm.Visible = false; invModeKey = "";
                    AfterStockChange();
                } else if (invModeKey == "edit" && !InvSaveEdit()) {
                    return;
                }
                if (!invForm.Visible && invList.CanFocus) invList.Focus();
            } catch (Exception ex) {
                Warn(ex.Message);
                try { AfterStockChange(); } catch (Exception refreshEx) { ErrorLog.Write(refreshEx, "inventory refresh after a save"); }
            }
        }

        /// <summary>
        /// Recomputes access just before saving and refuses a typed change that is not allowed,
        /// putting back the loaded figure. Before adjusting, it reads the warehouse quantity again.
        /// If the quantity was loaded as 5 and is now 4, a typed 7 is refused and the field shows
        /// 4.
        /// </summary>
        bool InvSaveEdit() {
            decimal price = ParseDec(fSalePrice.Text), reorder = ParseDec(fReorder.Text);
            // Defaults to the loaded figure, so an untouched quantity needs no adjustment.
            decimal stock = invQtyShown;
            bool change = false;
            string selected = invEditWarehouse;
            InvEditQuantityAccess();
            bool wanted = InvQuantityChanged();
            if (wanted && !invQtyEditable) {
                Warn(L.F("invQtyRefused", lQtyHint.Text, QtyExact(invQtyShown)));
                InvShowQuantity();
                InvQuantityTyped();
                return false;
            }
            if (wanted) {
                if (fQty.Text.Trim() == "") { Warn(L.T("imsErrQtyMissing")); fQty.Focus(); return false; }
                stock = ParseDec(fQty.Text);
                change = stock != invQtyShown;
            }
            if (change) {
                if (stock < 0) { Warn(L.T("imsErrQtyNegative")); fQty.Focus(); return false; }
                if (stock > 1000000000m) { Warn(ImsStore.QuantityTooLarge()); fQty.Focus(); fQty.SelectAll(); return false; }
                if (fReason.Text.Trim() == "") { Warn(L.T("imsErrQtyReason")); fReason.Focus(); return false; }
                decimal shown = ims.WarehouseQuantity(invItemId, selected);
                if (shown != invQtyShown) {
                    Warn(L.F("imsErrQtyMoved", QtyExact(invQtyShown), QtyExact(shown)));
                    invQtyShown = shown;
                    InvShowQuantity();
                    InvQuantityTyped();
                    fQty.Focus(); fQty.SelectAll();
                    return false;
                }
                EmployeeAccess.Require("stock.write");
                EmployeeAccess.Require("stock.adjust");
                ims.RequireItemForNewTransaction(invItemId);
                ims.CheckWarehouseWrite(selected);
                // Both store files must be free before the item edit and the adjustment are
                // written.
                ims.EnsureFree(new string[] { "items.tsv", "moves.tsv" });
            }
            ImsItem beforeEdit = ims.Items[invItemId];
            decimal newSalePrice = ImsStore.R2(price);
            string baseCurrency = CurrencyLedger.BaseCurrency(ims);
            // Warns only when a non-blank, non-negative price actually changes and the recorded
            // cost can be compared in the base currency.
            if (price >= 0 && fSalePrice.Text.Trim() != "" && newSalePrice != beforeEdit.SalePrice && CanCompareRecordedCost(baseCurrency)) WarnBelowStockCost(newSalePrice, beforeEdit.AvgCost, baseCurrency);
            ims.EditItem(invItemId, fName.Text.Trim(), fLocation.Text.Trim(), price, reorder, fNote.Text.Trim());
            // The adjustment passes the loaded figure along with the new stock.
            if (change) ims.Adjust(invItemId, stock, fReason.Text.Trim(), selected, invQtyShown);
            invForm.Visible = false; invModeKey = "";
            AfterStockChange();
            return true;
        }

        /// <summary>
        /// Refreshes the finder stock, the inventory list, the stock label, the status text and the
        /// part on display, in that order.
        /// </summary>
        void AfterStockChange() {
            RefreshFinderStock();
            RefreshInventory();
            UpdateFinderStockLabel();
            if (data != null) status.Text = StatusText();
            if (curPart >= 0) Show(curPart);
        }

        /// <summary>
        /// A quote switches quoting on; inside quotes, a doubled quote adds one literal quote and a
        /// single quote ends quoting, and separators are kept. Fields are trimmed, and the last
        /// field is always added, so an empty line gives one empty field. For example, a,"b,""c""",
        /// d splits into a, b,"c" and d.
        /// </summary>
        static List<string> SplitCsv(string line, char sep) {
            List<string> r = new List<string>();
            StringBuilder cur = new StringBuilder();
            bool q = false;
            for (int i = 0; i < line.Length; i++) {
                char ch = line[i];
                if (q) {
                    if (ch == '"') {
                        if (i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                        else q = false;
                    } else cur.Append(ch);
                } else if (ch == '"') q = true;
                else if (ch == sep) { r.Add(cur.ToString().Trim()); cur.Length = 0; }
                else cur.Append(ch);
            }
            r.Add(cur.ToString().Trim());
            return r;
        }

        /// <summary>
        /// Hands the import to the spreadsheet import in stock mode.
        /// </summary>
        void ImportCsv() { OpenSpreadsheetImport(SpreadsheetMode.Stock); }
    }
}
