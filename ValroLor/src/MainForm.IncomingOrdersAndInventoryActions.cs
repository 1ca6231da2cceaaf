/*
 * Accepts an imported incoming request as a Future Orders record and opens a sales draft for it,
 * deletes one inventory item, hands selected inventory rows to a manufacturer-quote dialog and
 * then into a new Sales quotation, and lays out the top bar. An incoming request passes through a
 * company-and-warehouse dialog and a preview. It is then stored through FutureOrderStore, and
 * either an already generated FAC document for the same request and allocation is reopened, or a
 * new draft is loaded into the Sales tab. Inventory deletion re-checks access and selection before
 * and after its confirmation dialog, because access change events can arrive while the dialog is
 * open. The top bar drops captions in a fixed order when the window is too narrow.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
namespace ValroLor {
	public partial class MainForm : Form {
		/// <summary>
		/// Each cancel point returns silently and before anything is stored: a cancelled context
		/// dialog (null context), a preview not closed with OK, or a declined duplicate warning.
		/// </summary>
		void IncomingOrderReview(ImportedPartDocument reviewed) {
			var context = IncomingOrderReviewContext(reviewed);
			if (context == null) return;
			var draft = IncomingOrderDraft.Prepare(ims, reviewed, context);
			using (var preview = new IncomingOrderPreviewForm(draft, context.Company, context.SourceDocumentNo, ims))
				if (preview.ShowDialog(this) != DialogResult.OK) return;
			var store = new FutureOrderStore(ims);
			// A blank source document number never counts as a duplicate, so requests without a
			// number get no warning.
			bool duplicate = store.List().Any(r => r.Company == context.Company && r.SourceDocumentNo == context.SourceDocumentNo && context.SourceDocumentNo != "");
			if (duplicate && MessageBox.Show(this, "This company and source document number already exist in Future Orders. Accept this as a separate request?", "Review duplicate source", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
				return;
			// The import id is reused when present, so reviewing the same import again passes the
			// same value to CreateOrGet. Otherwise a fresh GUID in "N" format (32 hex digits, no
			// hyphens) is used.
			string receivedAt = string.IsNullOrEmpty(reviewed.ImportId) ? Guid.NewGuid().ToString("N") : reviewed.ImportId;
			var record = store.CreateOrGet(reviewed, context, draft, receivedAt);
			// Any status other than "open" stops the flow with an exception, which reaches the
			// caller.
			if (record.Status != "open") throw new InvalidOperationException("This accepted incoming request was explicitly cancelled. Review it in Future Orders.");
			// Works with the record's last plan; Last() throws if the plan list is empty.
			var plan = record.Plans.Last();
			// Looks for a FAC document whose import provenance carries this record's request id
			// and this plan's allocation id. If one exists it is opened instead of drafting a
			// second one.
			ImsDoc existing = ims.Docs.FirstOrDefault(d => d.Type == "FAC" && !string.IsNullOrEmpty(d.ImportProvenance)
				&& FutureOrderCodec.Text(FutureOrderCodec.Provenance(d.ImportProvenance), "requestId") == record.RequestId
				&& FutureOrderCodec.Text(FutureOrderCodec.Provenance(d.ImportProvenance), "allocationId") == plan.AllocationId);
			if (existing != null) { mainTabs.SelectedTab = pgSales; LoadDoc(existing); return; }
			ImsDoc generated = store.Draft(record, plan);
			// At this point the record is already stored by CreateOrGet, so an empty draft only
			// ends with a message.
			if (generated.Lines.Count == 0) { MessageBox.Show(this, "Not Available. The incoming request was saved in Future Orders with its originating company and added date/time.", "Future Orders"); return; }
			IncomingOrderLoadDraft(generated);
		}
		/// <summary>
		/// Shared by incoming review and the Future Orders dialog. After LoadDoc it forces the
		/// document editable and refreshes the title, lines and account line.
		/// </summary>
		void IncomingOrderLoadDraft(ImsDoc generated) {
			mainTabs.SelectedTab = pgSales;
			LoadDoc(generated);
			sReadOnly = false;
			SetEditable(true);
			sDocTitle.Text = DocTitle();
			ShowLines();
			UpdateAccLine();
		}
		void OpenFutureOrders() {
			try {
				// Asks before an unsaved current Sales document would be replaced; every error
				// here is shown through Warn.
				if (!ConfirmDiscardDraft()) return;
				using (var form = new FutureOrderForm(ims)) {
					if (form.ShowDialog(this) != DialogResult.OK) return;
					// A selected quote takes precedence over a selected draft. It is previewed as
					// a split dated today before conversion review.
					if (form.SelectedQuote != null) ReviewQuoteConversion(ims.PreviewQuoteSplit(form.SelectedQuote, ImsStore.Today()), true);
					else if (form.SelectedDraft != null) IncomingOrderLoadDraft(form.SelectedDraft);
				}
			} catch (Exception ex) { Warn(ex.Message); }
		}
		/// <summary>
		/// Returns the context only after Review allocation has validated it; a cancelled or closed
		/// dialog returns null.
		/// </summary>
		IncomingOrderContext IncomingOrderReviewContext(ImportedPartDocument document) {
			IncomingOrderDraft.RequireRead(ims, true);
			using (var form = new Form { Text = "Review originating company and warehouse", StartPosition = FormStartPosition.CenterParent, Size = new Size(650, 440), MinimumSize = new Size(600, 440), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false }) {
				var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 7, Padding = new Padding(12) };
				root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
				var customer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
				// The first entry carries no customer and stays selected by default, meaning the
				// company is typed in freely.
				customer.Items.Add(new IncomingCustomerChoice());
				// Lists non-archived customers by name, and only while both the customer plan and
				// customer read access are held.
				foreach (var item in ims.Customers.Values.Where(x => PlanAccess.Has("customers") && EmployeeAccess.Has("customers.read") && !ims.IsCustomerArchived(x.Id)).OrderBy(x => x.Name)) customer.Items.Add(new IncomingCustomerChoice { Customer = item });
				customer.SelectedIndex = 0;
				var company = new TextBox { Dock = DockStyle.Fill, MaxLength = 500 };
				var address = new TextBox { Dock = DockStyle.Fill, Multiline = true, Height = 65, MaxLength = 4000 };
				var sourceNo = new TextBox { Dock = DockStyle.Fill, Text = document.SourceDocumentNo };
				var date = new TextBox { Dock = DockStyle.Fill, Text = document.SourceDocumentDate };
				var warehouse = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
				foreach (var site in ims.Warehouses().Where(x => x.Active)) warehouse.Items.Add(new IncomingWarehouseChoice { Site = site });
				warehouse.SelectedIndex = 0;
				// Picking a saved customer copies its name and address and locks the company box.
				// Going back to the blank entry unlocks it but keeps the copied text.
				customer.SelectedIndexChanged += delegate { var c = customer.SelectedItem as IncomingCustomerChoice; if (c == null) return; if (c.Customer != null) { company.Text = c.Customer.Name; address.Text = c.Customer.Address; company.ReadOnly = true; } else { company.ReadOnly = false; } };
				string[] labels = { "Existing customer", "Originating company", "Address", "Source PO / quote no.", "Source document date", "Stock warehouse" };
				Control[] inputs = { customer, company, address, sourceNo, date, warehouse };
				// Row 2 holds the multiline address, so it gets 75 px; the other rows get 38.
				for (int i = 0; i < labels.Length; i++) { root.Controls.Add(new Label { Text = labels[i], Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, i); root.Controls.Add(inputs[i], 1, i); root.RowStyles.Add(new RowStyle(SizeType.Absolute, i == 2 ? 75 : 38)); }
				var note = new Label { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(12, 0, 12, 0), Text = "Confirm the company that sent this request. Extracted seller text is evidence; it does not select the customer." };
				var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft };
				var review = new Button { Text = "Review allocation", AutoSize = true }; var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
				IncomingOrderContext result = null;
				// Fields are trimmed, and CustomerId 0 stands for no saved customer. If
				// IncomingOrderDraft.Context throws, the message is shown and DialogResult stays
				// unset, so the dialog remains open for correction.
				review.Click += delegate { try { var selectedCustomer = (IncomingCustomerChoice)customer.SelectedItem; var selectedWarehouse = (IncomingWarehouseChoice)warehouse.SelectedItem; var ctx = new IncomingOrderContext { CustomerId = selectedCustomer.Customer == null ? 0 : selectedCustomer.Customer.Id, Company = company.Text.Trim(), Address = address.Text.Trim(), SourceDocumentNo = sourceNo.Text.Trim(), SourceDocumentDate = date.Text.Trim(), WarehouseId = selectedWarehouse.Site.Id }; IncomingOrderDraft.Context(ims, ctx); result = ctx; form.DialogResult = DialogResult.OK; } catch (Exception ex) { MessageBox.Show(form, ex.Message, form.Text); } };
				buttons.Controls.Add(review); buttons.Controls.Add(cancel); form.Controls.Add(root); form.Controls.Add(note); form.Controls.Add(buttons); form.AcceptButton = review; form.CancelButton = cancel;
				// Computed after the list is filled, so it reflects whether any saved customer
				// data is on screen.
				bool containsSavedCustomerData = customer.Items.Cast<IncomingCustomerChoice>().Any(x => x.Customer != null);
				// Because && binds tighter than ||, the check passes outright when no saved
				// customer was listed. Otherwise it passes only while customer plan and read
				// access still hold.
				IncomingOrderAccessWatch.Attach(form, ims, true, () => { }, () => !containsSavedCustomerData || PlanAccess.Has("customers") && EmployeeAccess.Has("customers.read"));
				return form.ShowDialog(this) == DialogResult.OK ? result : null;
			}
		}
		/// <summary>
		/// The button starts hidden; selection changes and access changes both refresh it.
		/// </summary>
		void BuildInventoryDeletion() {
			InventoryDeletionText.Add();
			inventoryDeleteItem = new Button { Name = "inventoryDeleteItem", Left = 10, Top = 176, Width = 180, Height = 26, Text = InventoryDeletionText.T("deleteItem"), Visible = false, FlatStyle = FlatStyle.System };
			invForm.Controls.Add(inventoryDeleteItem);
			inventoryDeleteItem.BringToFront();
			inventoryDeleteItem.Click += delegate { DeleteInventoryItem(); };
			invList.SelectedIndexChanged += delegate { RefreshInventoryDeleteAction(); };
			// Access events may fire while the form is closing or before its handle exists. The
			// refresh is queued through BeginInvoke, and an InvalidOperationException from a
			// handle destroyed between the check and the call is ignored.
			EventHandler changed = delegate { if (IsDisposed || Disposing || !IsHandleCreated) return; try { BeginInvoke(new Action(RefreshInventoryPanelAccess)); } catch (InvalidOperationException) { } };
			EmployeeAccess.Changed += changed;
			PlanAccess.Changed += changed;
			// Unsubscribes on close so the access events stop calling into this form.
			FormClosed += delegate { EmployeeAccess.Changed -= changed; PlanAccess.Changed -= changed; };
		}
		/// <summary>
		/// Requires a loaded, writable store, edit mode, the stock plan and three employee rights.
		/// It also requires exactly one selected row whose item is the one open in the form and
		/// still present in the store.
		/// </summary>
		bool InventoryDeleteAllowed() { return ims != null && ims.Loaded && !ims.ReadOnly && invModeKey == "edit" && PlanAccess.Has("stock") && EmployeeAccess.Has("stock.read") && EmployeeAccess.Has("stock.write") && EmployeeAccess.Has("data.write") && invList != null && invList.SelectedIndices.Count == 1 && PickedItem(false) != null && PickedItem(false).Id == invItemId && ims.Items.ContainsKey(invItemId); }
		void RefreshInventoryDeleteAction() {
			if (inventoryDeleteItem == null) return;
			inventoryDeleteItem.Text = InventoryDeletionText.T("deleteItem");
			// Visible throughout edit mode but enabled only when allowed, so the user sees a
			// disabled button rather than none.
			inventoryDeleteItem.Visible = invModeKey == "edit";
			inventoryDeleteItem.Enabled = InventoryDeleteAllowed();
		}
		void RefreshInventoryPanelAccess() { RefreshInventoryDeleteAction(); InvEditQuantityAccess(); InvCatalogueChanged(); }
		void DeleteInventoryItem() {
			try {
				if (!InventoryDeleteAllowed()) throw new InvalidOperationException(InventoryDeletionText.T("deleteChanged"));
				int id = invItemId; var item = ims.Items[id];
				// An unsaved Sales document (empty No) that uses this item blocks deletion.
				if (sCur != null && sCur.No == "" && sCur.Lines.Any(l => l.ItemId == id)) throw new InvalidOperationException(InventoryDeletionText.T("deleteHistory"));
				ims.RequireItemCanBeDeleted(id);
				// The confirmation gets a predicate that re-checks access and that the same item
				// id is still open.
				using (var confirm = new InventoryDeleteConfirmation(item.Number + "  " + item.Name, Font, () => InventoryDeleteAllowed() && invItemId == id)) { Quiet.Place(confirm, this); if (confirm.ShowDialog(this) != DialogResult.OK) return; }
				// Both checks are repeated after the modal dialog closes, because access,
				// selection or the Sales document could have changed while it was open.
				if (!InventoryDeleteAllowed() || invItemId != id) throw new InvalidOperationException(InventoryDeletionText.T("deleteChanged"));
				if (sCur != null && sCur.No == "" && sCur.Lines.Any(l => l.ItemId == id)) throw new InvalidOperationException(InventoryDeletionText.T("deleteHistory"));
				ims.DeleteItem(id);
				// Clears the form state so no stale item id stays behind for later actions.
				invForm.Visible = false; invModeKey = ""; invItemId = 0;
				AfterStockChange(); LifecycleRefreshSalesPickers();
				if (invList.CanFocus) invList.Focus();
			} catch (Exception ex) { Warn(ex.Message); RefreshInventoryDeleteAction(); }
		}
		void BuildInventoryManufacturerActions() {
			var actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(6, 3, 6, 3) };
			inventoryQuoteButton = new Button { Name = "inventory-manufacturer-quote", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(75, 23), UseMnemonic = false, Padding = new Padding(5, 0, 5, 0), Text = ManufacturerText.T("bulk") };
			inventoryQuoteHint = new Label { Name = "inventory-manufacturer-quote-hint", Text = ManufacturerText.T("bulkHint"), AutoSize = true, UseMnemonic = false, Padding = new Padding(5, 7, 5, 3) };
			actions.Controls.Add(inventoryQuoteButton); actions.Controls.Add(inventoryQuoteHint);
			pgInv.Controls.Add(actions);
			// Texts are re-read from ManufacturerText whenever the page text or the language
			// selection changes.
			EventHandler languageChanged = delegate { inventoryQuoteButton.Text = ManufacturerText.T("bulk"); inventoryQuoteHint.Text = ManufacturerText.T("bulkHint"); };
			pgInv.TextChanged += languageChanged; if (langBox != null) langBox.SelectedIndexChanged += languageChanged;
			inventoryQuoteButton.Click += delegate {
				try { using (var quote = BuildInventoryQuoteForm()) { Quiet.Place(quote, this); quote.ShowDialog(this); } }
				catch (Exception ex) { Warn(ex.Message); }
			};
		}
		// Only selected current inventory rows are exposed.
		InventoryManufacturerQuoteForm BuildInventoryQuoteForm() {
			InventoryManufacturerQuoteExport.Guard(ims);
			// Indices past the end of invShown are dropped, and ids come from the currently shown
			// rows.
			var selected = invList.SelectedIndices.Cast<int>().Where(i => i < invShown.Count).Select(i => invShown[i].Id).ToList();
			if (selected.Count == 0) throw new InvalidOperationException(ManufacturerText.T("bulkNone"));
			// The dialog receives the Sales handoff callback and the export guard again, so it can
			// re-check the guard later.
			var form = new InventoryManufacturerQuoteForm(owner => PrepareManufacturerSession(owner), new Func<string,List<InventoryQuoteLine>,bool>(InventoryQuoteToSales), ims, selected, WarehouseFilterId(), Font, () => InventoryManufacturerQuoteExport.Guard(ims));
			form.Icon = Icon; if (readability != null) readability.ExcludeDialog(form);
			return form;
		}
		// Manufacturer rows become ordinary quotation lines only when the user chooses later Sales handoff.
		bool InventoryQuoteToSales(string customer, List<InventoryQuoteLine> lines) {
			// Sales plan, read and write access are all required before any line is examined.
			PlanAccess.Require("sales"); EmployeeAccess.Require("sales.read"); EmployeeAccess.Require("sales.write");
			if (lines == null || lines.Count == 0) throw new InvalidOperationException(ManufacturerText.T("sNoItems"));
			var safeLines = new List<ImsLine>();
			foreach (var line in lines) {
				// Each line must name an item allowed in new transactions, with positive quantity
				// and non-negative price. Number and name come from the stored item, not from the
				// incoming line.
				ims.RequireItemForNewTransaction(line.ItemId);
				if (line.Quantity <= 0) throw new Exception(L.T("imsErrQty")); if (line.UnitPrice < 0) throw new Exception(L.T("imsErrPrice"));
				var item = ims.Items[line.ItemId];
				safeLines.Add(new ImsLine { ItemId = item.Id, Number = item.Number, Name = item.Name, Qty = line.Quantity, Price = ImsStore.R2(line.UnitPrice) });
			}
			// Validation finishes before ConfirmDiscardDraft, so bad lines fail without touching
			// the current document. Declining the discard returns false.
			if (!ConfirmDiscardDraft()) return false;
			mainTabs.SelectedTab = pgSales; NewDoc(); SalesDocumentsSelectType("QUO");
			customer = (customer ?? "").Trim(); if (customer != "") { sCustomer.Text = customer; FillCustomer(customer, true); }
			// Selects the Sales warehouse matching the inventory filter; an empty filter leaves
			// the default selection.
			string warehouse = WarehouseFilterId(); if (warehouse != "" && whSales != null) for (int i = 0; i < whSales.Items.Count; i++) { if (whSales.Items[i] is WarehouseChoice w && w.Id == warehouse) { whSales.SelectedIndex = i; break; } }
			if (sCur == null) NewDoc(); sCur.Lines.AddRange(safeLines); ShowLines(); if (status != null) status.Text = ManufacturerText.T("handed"); return true;
		}
		Data.Plate CurPlate() { return new Data.Plate { Esn = esnBox.Text, Cpl = cplBox.Text, So = soBox.Text }; }
		void LayoutTopBar() {
			if (topLeft == null || brandBox == null || langBox == null) return;
			var barSize = topLeft.ClientSize; int barH = barSize.Height, bh = brandBox.Height, top = Math.Max(0, (barH - bh) / 2);
			int bw = TextRenderer.MeasureText(brandLabel.Text ?? "", brandLabel.Font).Width + 4, lw = TextRenderer.MeasureText(langLabel.Text ?? "", langLabel.Font).Width + 4;
			int windowW = topLeft.Parent == null ? int.MaxValue : topLeft.Parent.ClientSize.Width;
			// statusMin is the larger of 100 px scaled for readability and the status label's
			// compact minimum width.
			int statusMin = Math.Max((int)Math.Ceiling(100 * ReadabilityScale), (status is FinderStatusLabel actualStatus) ? actualStatus.CompactMinimumWidth : 0);
			// Example: window width 800, scale 1 and statusMin 100 give brandLimit 800 - 160 = 640
			// and languageLimit 700.
			int brandLimit = windowW - Math.Max((int)Math.Ceiling(160 * ReadabilityScale), statusMin), languageLimit = windowW - statusMin;
			int brand = brandName == null ? 0 : BrandNameWidth(false);
			bool brandCaption = true, languageCaption = true;
			// Recomputes the whole bar width for the current caption choices and brand width, so
			// each step below sees the effect of the one before.
			Func<int> centreWidth = () => (brandName == null ? 10 : brandName.Left + brand + 12) + (brandCaption ? bw + 4 : 0) + brandBox.Width + 8 + (planButton == null ? 12 : 6 + planButton.Width + 10) + (languageCaption ? lw + 4 : 0) + langBox.Width + 10;
			if (brandName != null && centreWidth() > brandLimit) brand = Math.Min(brand, BrandNameWidth(true));
			// The language caption is dropped first. The width is then re-measured, and the brand
			// caption is dropped only if the bar is still too wide.
			if (centreWidth() > languageLimit) languageCaption = false; if (centreWidth() > languageLimit) brandCaption = false;
			if (brandName != null && brandName.Width != brand) brandName.Width = brand;
			if (brandLabel.Visible != brandCaption) brandLabel.Visible = brandCaption;
			if (langLabel.Visible != languageCaption) langLabel.Visible = languageCaption;
			// A hidden caption's text becomes help on its box, so its meaning stays available;
			// otherwise the help is cleared.
			TextAccessController.SetHelp(brandBox, brandCaption ? "" : brandLabel.Text);
			TextAccessController.SetHelp(langBox, languageCaption ? "" : langLabel.Text);
			brandLabel.SetBounds(brandName == null ? 10 : brandName.Right + 12, top, bw, bh);
			brandBox.Location = new Point(brandCaption ? brandLabel.Right + 4 : brandLabel.Left, top);
			stockBtn.Location = new Point(brandBox.Right + 8, Math.Max(0, (barH - stockBtn.Height) / 2));
			if (planButton != null) planButton.Location = new Point(6, Math.Max(0, (barH - planButton.Height) / 2));
			langLabel.SetBounds(planButton == null ? 12 : planButton.Right + 10, Math.Max(0, (barH - langBox.Height) / 2), lw, langBox.Height);
			langBox.Location = new Point(languageCaption ? langLabel.Right + 4 : langLabel.Left, Math.Max(0, (barH - langBox.Height) / 2));
			// The left panel ends 8 px past the brand box and the right panel 10 px past the
			// language box.
			int leftW = brandBox.Right + 8, rightW = langBox.Right + 10;
			if (topLeft.Width != leftW) topLeft.Width = leftW;
			if (topRight.Width != rightW) topRight.Width = rightW;
		}
		/// <summary>
		/// Counts appear only when local data is loaded, the catalogue finder is not selected, and
		/// the header shows the default status text; otherwise both are empty. Counts use "N0"
		/// grouping in the display culture, and the bar is laid out again because the label width
		/// changes.
		/// </summary>
		void RefreshHeaderCounts() {
			var header = (FinderStatusLabel)status;
			bool localSearch = data != null && !CatalogueFinderSelected && header.Text == StatusText();
			header.SetCounts(localSearch ? L.F("headerParts", data.Number.Length.ToString("N0", L.DisplayCulture)) : "", localSearch ? L.F("headerMachines", data.Machines.Count.ToString("N0", L.DisplayCulture)) : "");
			LayoutTopBar();
		}
	}
}
