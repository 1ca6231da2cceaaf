/*
 * Builds the inventory tab's shipping, scan and stocktake action rows, runs the spreadsheet import
 * flow, and builds and drives the supplier desk buying page with its enquiry list and local
 * drafts. The inventory builders add a FlowLayoutPanel to pgInv and wire buttons that open modal
 * dialogs. Dialogs that change stock are followed by AfterStockChange. Each row's visibility is
 * recomputed whenever PlanAccess or EmployeeAccess raises Changed, and both subscriptions are
 * removed on FormClosed. Spreadsheet import checks access before the file picker, again after the
 * wizard, and only then applies the plan. The buying page shares sdBuyer, sdBuyerLocal and the
 * sdLoading/sdBusy flags between its list, its editor and the draft store keyed by "buyer-draft-"
 * names.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Linq;

namespace ValroLor
{
  public partial class MainForm : Form
  {
    /// <summary>
    /// Turns the current inventory selection into item Ids and opens the shipping label dialog
    /// modally, reporting any exception through Warn instead of letting it escape the click
    /// handler.
    /// </summary>
    private void OpenShippingLabelsFromInventory()
    {
      try
      {
        // Selected indices are kept only when they are below invShown.Count, so an index past the
        // shown list is dropped instead of throwing on invShown[i].
        int[] rows = invList.SelectedIndices.Cast<int>().Where(i => i < invShown.Count).
          Select(i => invShown[i].Id).ToArray();
        if (rows.Length == 0)
        {
          Warn(ShippingLabelText.T("selectFirst"));
          return;
        }
        // The limit is inclusive: 1000 selected items open the dialog, while 1001 warn and open
        // nothing.
        if (rows.Length > 1000)
        {
          Warn(ShippingLabelText.T("tooManyItems"));
          return;
        }
        using (ShippingLabelForm form = new ShippingLabelForm(
          ims,
          ShippingModels(rows, null),
          null,
          ShippingSavedCustomers()))
        {
          // Window preparation runs before ShowDialog so that it applies before the modal loop
          // starts. The using block disposes the form once the dialog closes.
          PrepareShippingLabelWindow(form);
          form.ShowDialog(this);
        }
      }
      catch (Exception ex) { Warn(ex.Message); }
    }

    /// <summary>
    /// Checks the "sales" plan first, then the employee permissions "sales.read" and "data.read",
    /// in that order.
    /// </summary>
    private static void RequireSalesShippingSourceRead()
    {
      PlanAccess.Require("sales");
      EmployeeAccess.Require("sales.read");
      EmployeeAccess.Require("data.read");
    }

    /// <summary>
    /// Adds a row with the shipping labels button and the batch scan button. invScanBatchB is
    /// stored in a field so InvActionTexts can retranslate it. The labels button stays local and
    /// gets its own language handler.
    /// </summary>
    private void BuildInventoryShippingScanActions()
    {
      FlowLayoutPanel row = new FlowLayoutPanel { Name = "inventoryShippingScanActions",
        Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
        Padding = new Padding(6, 2, 6, 2) };
      Button labels = TranslatedActionButton.Create("inventoryShippingLabels", ShippingLabelText.T("open"));
      invScanBatchB = TranslatedActionButton.Create("inventoryScanBatch", L.T("invBatchScan"));
      row.Controls.AddRange(new Control[] { labels, invScanBatchB });
      pgInv.Controls.Add(row);
      labels.Click += delegate { OpenShippingLabelsFromInventory(); };
      // When langBox is null, the labels button keeps its initial text. The IsDisposed check stops
      // the handler from writing to a button that has already been torn down.
      if (langBox != null)
        langBox.SelectedIndexChanged += delegate
        {
          if (!labels.IsDisposed) labels.Text = ShippingLabelText.T("open");
        };
      // The inventory target is ensured before WarehouseInventoryWriteId is read for the scanner.
      // AfterStockChange runs once the dialog closes, whatever result it returned.
      invScanBatchB.Click += delegate
      {
        try
        {
          WarehouseEnsureInventoryTarget();
          using (InventoryScanBatchForm scanner = new InventoryScanBatchForm(
                   ims, WarehouseInventoryWriteId()))
            scanner.ShowDialog(this);
          AfterStockChange();
        }
        catch (Exception ex) { Warn(ex.Message); }
      };
      // Changed may be raised off the UI thread. In that case the update is posted with
      // BeginInvoke, but only if the handle exists; otherwise that update is skipped. The row
      // shows only with the "stock" plan plus "stock.read" and "data.read".
      EventHandler applyAccess = delegate
      {
        if (IsDisposed) return;
        Action update = delegate
        {
          row.Visible = PlanAccess.Has("stock") &&
            EmployeeAccess.Has("stock.read") &&
            EmployeeAccess.Has("data.read");
        };
        if (InvokeRequired)
        {
          if (IsHandleCreated) BeginInvoke(update);
        }
        else update();
      };
      PlanAccess.Changed += applyAccess;
      EmployeeAccess.Changed += applyAccess;
      // Unsubscribing when the form closes stops the access events from still calling handlers on
      // the closed form.
      FormClosed += delegate
      {
        PlanAccess.Changed -= applyAccess;
        EmployeeAccess.Changed -= applyAccess;
      };
      // The direct call sets the row's initial visibility without waiting for the first access
      // change.
      applyAccess(null, EventArgs.Empty);
    }

    /// <summary>
    /// Customers mode checks the "customers" area and every other mode checks "stock". For example,
    /// Customers needs plans "customers" and "stock" and permissions "data.read", "data.write",
    /// "customers.read" and "customers.write". Prices and Stock both resolve to "stock". A null or
    /// read-only ims always denies access.
    /// </summary>
    private bool SpreadsheetAccess(SpreadsheetMode mode)
    {
      string ownPlan = mode == SpreadsheetMode.Customers ? "customers" : "stock";
      return ims != null && !ims.ReadOnly && PlanAccess.Has(ownPlan) &&
        PlanAccess.Has("stock") && EmployeeAccess.Has("data.read") &&
        EmployeeAccess.Has("data.write") && EmployeeAccess.Has(ownPlan + ".read") &&
        EmployeeAccess.Has(ownPlan + ".write");
    }

    private void OpenSpreadsheetImport(SpreadsheetMode mode)
    {
      // Access is checked before the picker opens, so a user without access never sees the file
      // dialog.
      if (!SpreadsheetAccess(mode))
      {
        Warn(SpreadsheetWords.Get("noaccess"));
        return;
      }
      using (OpenFileDialog picker = new OpenFileDialog())
      {
        picker.RestoreDirectory = true;
        picker.Title = SpreadsheetWords.Get("title");
        // The filter has two entries: the listed spreadsheet, text and Word extensions, then all
        // files.
        picker.Filter = "Excel, CSV, Word|*.xlsx;*.xlsm;*.xls;*.csv;*.tsv;*.txt;*.docx|*.*|*.*";
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        RunSpreadsheetImport(picker.FileName, mode);
      }
    }

    /// <summary>
    /// Works out which modes the user may import and hands that list to the wizard, which may end
    /// on a different mode. After the wizard the chosen mode is checked again, and a stock import
    /// is refused with "filechanged" if the warehouse write target no longer matches the plan's
    /// warehouse.
    /// </summary>
    private void RunSpreadsheetImport(string file, SpreadsheetMode mode)
    {
      try
      {
        SpreadsheetMode[] allowed = new SpreadsheetMode[] {
          SpreadsheetMode.Stock,
          SpreadsheetMode.Customers,
          SpreadsheetMode.Prices
        }.Where(SpreadsheetAccess).ToArray();
        // This guards calls that bypass OpenSpreadsheetImport's own check.
        if (!allowed.Contains(mode)) throw new InvalidOperationException(SpreadsheetWords.Get("noaccess"));
        SpreadsheetSource source = new SpreadsheetSource(file);
        using (SpreadsheetWizard wizard = new SpreadsheetWizard(ims, source, mode, file,
          WarehouseInventoryWriteId(), allowed))
        {
          if (wizard.ShowDialog(this) != DialogResult.OK) return;
          SpreadsheetPlan plan = wizard.Plan;
          if (!SpreadsheetAccess(plan.Mode)) throw new InvalidOperationException(SpreadsheetWords.Get("noaccess"));
          if (plan.Mode == SpreadsheetMode.Stock) WarehouseEnsureInventoryTarget();
          if (plan.Mode == SpreadsheetMode.Stock && WarehouseInventoryWriteId() != plan.Warehouse)
            throw new InvalidOperationException(SpreadsheetWords.Get("filechanged"));
          // Apply returns the number of changed records. EnrichSpreadsheetStock is passed in as a
          // per-row callback, and only the file name, without its directory, is passed along.
          int changed = plan.Apply(ims, EnrichSpreadsheetStock, Path.GetFileName(file));
          if (plan.Mode == SpreadsheetMode.Stock && changed > 0)
            RecordChecklistAction("import");
          // Customer imports always refresh the client list. Other modes call AfterStockChange
          // only when something changed.
          if (plan.Mode == SpreadsheetMode.Customers) RefreshClients();
          else if (changed > 0) AfterStockChange();
          string text = SpreadsheetWords.Format("updated", changed);
          // The remembered mapping is written as one tab-separated line of column indices in
          // invariant culture. A write failure only adds a note to the message, because the import
          // has already been applied by then.
          if (wizard.Remember)
          {
            try
            {
              ims.WriteAll(source.MappingFile(plan.Mode, plan.Header),
                "# Source column indices",
                new string[] { string.Join("\t", plan.Mapping.Select(n =>
                  n.ToString(System.Globalization.CultureInfo.InvariantCulture))) });
            }
            catch (IOException) { text += "\r\n" + SpreadsheetWords.Get("mapnote"); }
            catch (UnauthorizedAccessException) { text += "\r\n" + SpreadsheetWords.Get("mapnote"); }
          }
          Quiet.Box(text, "Bramblewood Tools");
        }
      }
      catch (Exception ex) { Warn(ex.Message); }
    }

    /// <summary>
    /// Fills brand and name for an imported stock row from the loaded catalogue data. Ranked search
    /// hits are scanned for the first one whose Norm or cleaned Number equals the cleaned row
    /// number. Brand is always overwritten on a match, while Name is filled only when blank. With
    /// no data or no match, the row is left untouched.
    /// </summary>
    private void EnrichSpreadsheetStock(ImsImportRow row)
    {
      if (data == null) return;
      string exact = Data.Clean(row.Number);
      foreach (int index in data.Rank(data.SearchNumber(row.Number, 5), row.Number))
        if (data.Norm[index] == exact || Data.Clean(data.Number[index]) == exact)
        {
          row.Brand = data.Brand[index] ?? "";
          if (string.IsNullOrWhiteSpace(row.Name)) row.Name = data.Name[index] ?? "";
          return;
        }
    }

    /// <summary>
    /// Retranslates the inventory action controls. Each one is null-checked because it exists only
    /// after its builder has run.
    /// </summary>
    private void InvActionTexts()
    {
      if (invBarcodeLabelsB != null) invBarcodeLabelsB.Text = L.T("invBarcodeLabels");
      if (invPhoneStocktakeB != null) invPhoneStocktakeB.Text = L.T("invPhoneStocktake");
      if (invPhoneSnapshot != null) invPhoneSnapshot.Text = L.T("phoneStockAction");
      if (invScanHint != null) invScanHint.Text = L.T("invScanHint");
      if (invScanBatchB != null) invScanBatchB.Text = L.T("invBatchScan");
    }
    
    /// <summary>
    /// Adds the barcode labels and phone stocktake buttons, the phone stock action and a scan hint
    /// to pgInv. The selected delegate is evaluated at click time, so each dialog gets the
    /// selection as it is when clicked, filtered the same way as for shipping labels.
    /// </summary>
    private void BuildInventoryStocktakeActions()
    {
      FlowLayoutPanel row = new FlowLayoutPanel { Name = "inventoryStocktakeActions",
        Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
        Padding = new Padding(6, 2, 6, 2) };
      invBarcodeLabelsB = TranslatedActionButton.Create("inventoryBarcodeLabels", L.T("invBarcodeLabels"));
      invPhoneStocktakeB = TranslatedActionButton.Create("inventoryPhoneStocktake", L.T("invPhoneStocktake"));
      row.Controls.AddRange(new Control[] { invBarcodeLabelsB, invPhoneStocktakeB });
      pgInv.Controls.Add(row);
      BuildPhoneStockAction(row);
      Func<int[]> selected = delegate {
        return invList.SelectedIndices.Cast<int>().Where(i => i < invShown.Count)
          .Select(i => invShown[i].Id).ToArray(); };
      invBarcodeLabelsB.Click += delegate
      {
        try
        {
          // Unlike shipping labels, there is no empty-selection check here, so the barcode form
          // may receive an empty array.
          using (InventoryBarcodeForm sheet = new InventoryBarcodeForm(ims, selected()))
            sheet.ShowDialog(this);
        }
        catch (Exception ex) { Warn(ex.Message); }
      };
      invPhoneStocktakeB.Click += delegate
      {
        try
        {
          // Same order as batch scan: ensure the target, open the dialog with the write warehouse,
          // then refresh after it closes.
          WarehouseEnsureInventoryTarget();
          using (StocktakeForm take = new StocktakeForm(ims, selected(), WarehouseInventoryWriteId()))
            take.ShowDialog(this);
          AfterStockChange();
        }
        catch (Exception ex) { Warn(ex.Message); }
      };
      invScanHint = new Label { Name = "inventoryScanHint", AutoSize = true,
        Text = L.T("invScanHint"), Margin = new Padding(8, 7, 0, 0) };
      row.Controls.Add(invScanHint);
      // This row needs only the "stock" plan and "stock.read", with no "data.read". Each update
      // also refreshes the phone stock action.
      EventHandler applyAccess = delegate
      {
        if (IsDisposed) return;
        Action update = delegate
        {
          row.Visible = PlanAccess.Has("stock") && EmployeeAccess.Has("stock.read");
          RefreshPhoneStockAction();
        };
        if (InvokeRequired)
        {
          if (IsHandleCreated) BeginInvoke(update);
        }
        else update();
      };
      PlanAccess.Changed += applyAccess;
      EmployeeAccess.Changed += applyAccess;
      FormClosed += delegate
      {
        PlanAccess.Changed -= applyAccess;
        EmployeeAccess.Changed -= applyAccess;
      };
      applyAccess(null, EventArgs.Empty);
    }

    /// <summary>
    /// Lays out the buying page as a 230-pixel left column, holding the enquiry list and its
    /// buttons, beside a tab control with lines, invitations, messages and comparison pages. Tab
    /// pages are registered in sdLabels under a key rather than given their text here. The list's
    /// selection handler ties the two sides together.
    /// </summary>
    private void BuildSupplierDeskBuying()
    {
      TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
      layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
      layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      sdBuyingPage.Controls.Add(layout);
      layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      Panel left = new Panel { Dock = DockStyle.Fill };
      layout.Controls.Add(left, 0, 0);
      sdBuyerList = new ListBox { Name = "sd-enquiries", Dock = DockStyle.Fill, HorizontalScrollbar = true };
      left.Controls.Add(sdBuyerList);
      FlowLayoutPanel listActions = SdBar();
      SdButton("refresh", listActions, true, false, SdRefreshBuyerList);
      SdButton("new", listActions, true, true, SdNewBuyer);
      SdButton("restore", listActions, true, false, SdRestoreBuyerLocal);
      left.Controls.Add(listActions);
      sdFinderRequestShortcut = SdButton("finderRequest", listActions, true, false,
        ShowDeskFinderRequest);
      TabControl tabs = new TabControl { Dock = DockStyle.Fill };
      layout.Controls.Add(tabs, 1, 0);
      TabPage lines = new TabPage { AutoScroll = true };
      sdLabels[lines] = "lines";
      tabs.TabPages.Add(lines);
      FlowLayoutPanel lineActions = SdBar();
      sdSaveLocal = SdButton("local", lineActions, true, true, SdSaveBuyerLocal);
      SdButton("online", lineActions, true, true, delegate { SdBuyerMutation("save", null); });
      sdPublish = SdButton("publish", lineActions, true, true, SdPublishBuyer);
      SdButton("import", lineActions, true, true, SdImportParts);
      SdButton("findPart", lineActions, true, true, delegate { SupplierDeskChoosePart(true); });
      SdButton("reviewCompany", lineActions, true, false, delegate { SdReviewCompanyDetails(true); });
      SdButton("close", lineActions, true, true, delegate { SdBuyerMutation("close", null); });
      SdButton("archive", lineActions, true, true, delegate { SdBuyerMutation("archive", null); });
      sdBuyerPublic = SdLabel("publicNumber");
      lineActions.Controls.Add(sdBuyerPublic);
      TableLayoutPanel form = SdForm();
      sdBuyerTitle = SdField(form, "title", true, false);
      sdBuyerCompany = SdField(form, "company", true, false);
      sdBuyerContact = SdField(form, "contact", true, false);
      sdBuyerDestination = SdField(form, "destination", true, false);
      sdBuyerDeadline = SdDateField(form, "deadline", true, 30);
      sdBuyerNotes = SdField(form, "notes", true, true);
      // The line grid's columns come from SdLineFields, which SdCaptureBuyer also uses to read
      // cells back. The grid is added to sdBuyerGrids along with the other buyer grids.
      sdBuyerLines = SdGrid(true, SdLineFields);
      sdBuyerLines.Name = "sd-enquiry-lines";
      sdBuyerGrids.Add(sdBuyerLines);
      sdBuyerLines.MinimumSize = new Size(400, 180);
      // The placeholder new row is never removed. EndEdit commits any open cell edit before the
      // current row is deleted.
      SdButton("removeLine", lineActions, true, true, delegate
      {
        if (sdBuyerLines.CurrentRow != null && !sdBuyerLines.CurrentRow.IsNewRow)
        {
          sdBuyerLines.EndEdit();
          sdBuyerLines.Rows.Remove(sdBuyerLines.CurrentRow);
        }
      });
      lines.Controls.Add(sdBuyerLines); lines.Controls.Add(form); lines.Controls.Add(lineActions);
      TabPage invitations = new TabPage();
      sdLabels[invitations] = "invitations";
      tabs.TabPages.Add(invitations);
      FlowLayoutPanel inviteBar = SdBar();
      inviteBar.Controls.Add(SdLabel("supplierLabel"));
      sdInviteLabel = new TextBox { Width = 180, MaxLength = 160 };
      inviteBar.Controls.Add(sdInviteLabel);
      SdGuardControl(sdInviteLabel, true, true);
      SdButton("invite", inviteBar, true, true, delegate {
        // A blank or whitespace-only supplier label throws with the label text as the message, so
        // no invite request is sent.
        if (sdInviteLabel.Text.Trim() == "") throw new InvalidOperationException(SupplierDeskText.T("supplierLabel"));
        SdBuyerMutation("invite", SdMap("supplierLabel", sdInviteLabel.Text.Trim())); });
      SdButton("copyCode", inviteBar, true, false, delegate { SdCopyInvite(false); });
      SdButton("copyLink", inviteBar, true, false, delegate { SdCopyInvite(true); });
      SdButton("revoke", inviteBar, true, true, delegate { SdBuyerMutation("revoke", SdMap("invitationId", SdSelectedInvite())); });
      SdButton("reissue", inviteBar, true, true, delegate { SdBuyerMutation("reissue", SdMap("invitationId", SdSelectedInvite())); });
      sdInvitations = SdGrid(false, "supplierLabel", "state", "expiry");
      sdInvitations.Name = "sd-private-invitations";
      // Reloads messages when the selected invitation cell changes, but not during tour navigation
      // or while data is being loaded.
      sdInvitations.CurrentCellChanged += delegate { if (!finderTourNavigating && !sdLoading) SdBuyerMessages(); };
      invitations.Controls.Add(sdInvitations);
      Label privateNotice = SdLabel("privateNotice"); privateNotice.Dock = DockStyle.Bottom;
      invitations.Controls.Add(privateNotice);
      invitations.Controls.Add(inviteBar);
      TabPage messages = new TabPage();
      sdLabels[messages] = "messages";
      tabs.TabPages.Add(messages);
      sdBuyerConversation = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
      sdBuyerMessage = new TextBox { Dock = DockStyle.Bottom, Multiline = true, Height = 70, MaxLength = 4000 };
      SdGuardControl(sdBuyerMessage, true, true);
      FlowLayoutPanel messageBar = SdBar(); messageBar.Dock = DockStyle.Bottom;
      SdButton("send", messageBar, true, true, delegate {
        // An empty trimmed message is ignored silently, unlike invite, which throws.
        string text = sdBuyerMessage.Text.Trim(); if (text == "") return;
        SdBuyerMutation("message", SdMap("invitationId", SdSelectedInvite(), "text", text)); });
      messages.Controls.Add(sdBuyerConversation); messages.Controls.Add(sdBuyerMessage);
      messages.Controls.Add(messageBar); SdBuildChatClock(messages, true);
      TabPage comparison = new TabPage();
      sdLabels[comparison] = "comparison";
      tabs.TabPages.Add(comparison);
      sdComparison = SdGrid(false, "supplierLabel", "revision", "currency", "total",
        "selectedTotal", "selectionStatus", "availability", "leadTime");
      FlowLayoutPanel compare = SdBar();
      SdButton("quoteDetails", compare, true, false, delegate {
        SdQuoteDetails(SdSelectedQuote(), true); });
      SdButton("preferred", compare, true, true, SdChoosePreferredOffers);
      SdButton("excel", compare, true, false, delegate { SdExportBuyer(false); });
      SdButton("pdf", compare, true, false, delegate { SdExportBuyer(true); });
      comparison.Controls.Add(sdComparison);
      Label compareNotice = SdLabel("compareNotice"); compareNotice.Dock = DockStyle.Bottom;
      comparison.Controls.Add(compareNotice); comparison.Controls.Add(compare);
      // Switching enquiries is ignored while a tour, load or busy operation is running. The
      // current editor is saved as a local draft first, while sdBuyerLocal still names the old
      // draft, so it is written under its own key. Local records load from the store and fall back
      // to the record's own data when the store returns an empty map. Remote records are fetched
      // by id.
      sdBuyerList.SelectedIndexChanged += delegate
      {
        if (finderTourNavigating || sdLoading || sdBusy || sdBuyerList.SelectedItem == null) return;
        SdRecord record = (SdRecord)sdBuyerList.SelectedItem;
        try
        {
          SdRequire(true, false);
          if (SdAllowed(true, true)) SdSaveBuyerLocal();
          if (record.Local)
          {
            Dictionary<string, object> local = SdStore().Load(record.Name);
            SdShowBuyer(local.Count == 0 ? record.Data : local);
            sdBuyerLocal = record.Name;
          }
          else
          {
            Dictionary<string, object> req = SdMap("op", "get", "id", SdText(record.Data, "id"));
            SdRun(true, false, delegate { return SupplierDeskApi.Buyer(req); }, SdAcceptBuyer);
          }
        }
        catch (Exception ex) { SdShowError(ex); }
      };
    }

    /// <summary>
    /// Pages through the enquiry list in pages of 100, for at most 10 pages and 200 unique ids.
    /// Duplicate ids across pages are skipped. For example, two full pages of 100 new ids reach 200
    /// inside the second page, which ends the inner loop, and the outer condition then stops. A
    /// null or empty nextCursor also ends paging.
    /// </summary>
    private Dictionary<string, object> SdFetchBuyerList()
    {
      List<object> all = new List<object>();
      object cursor = null;
      HashSet<string> seenIds = new HashSet<string>();
      for (int page = 0; page < 10 && all.Count < 200; page++)
      {
        Dictionary<string, object> req = SdMap("op", "list", "limit", 100);
        if (cursor != null) req["cursor"] = cursor;
        Dictionary<string, object> result = SupplierDeskApi.Buyer(req);
        foreach (object item in SdArr(result, "enquiries"))
        {
          string id = SdText(SdObj(item), "id");
          if (seenIds.Add(id))
          {
            all.Add(item);
            if (all.Count == 200) break;
          }
        }
        cursor = SdValue(result, "nextCursor");
        if (cursor == null || Convert.ToString(cursor, System.Globalization.CultureInfo.InvariantCulture) == "") break;
      }
      return SdMap("enquiries", all);
    }

    /// <summary>
    /// sdLoading is set while the list is rebuilt so the SelectedIndexChanged handler ignores the
    /// churn. The finally block clears it even if loading fails. Remote enquiries come first, then
    /// every stored draft whose name starts with "buyer-draft-".
    /// </summary>
    private void SdRefreshBuyerList() {
      SdRequire(true, false);
      SdRun(true, false, SdFetchBuyerList, delegate(Dictionary<string, object> result) {
        sdLoading = true;
        try {
          sdBuyerList.Items.Clear();
          foreach (object item in SdArr(result, "enquiries"))
            sdBuyerList.Items.Add(new SdRecord { Data = SdObj(item) });
          foreach (string id in SdStore().List("buyer-draft-")) {
            Dictionary<string, object> local = SdStore().Load(id); if (local != null)
            sdBuyerList.Items.Add(new SdRecord { Local = true, Name = id, Data = local }); }
        } finally { sdLoading = false; } });
    }

    /// <summary>
    /// Saves the open editor first only when its title is non-empty, then starts a draft under a
    /// fresh key: the "buyer-draft-" prefix followed by the 32-hex-digit form of a new Guid. The
    /// draft has empty lines and version and published revision set to 0.
    /// </summary>
    private void SdNewBuyer() { SdRequire(true, true); if (sdBuyerTitle.Text != "") SdSaveBuyerLocal();
      sdBuyerLocal = "buyer-draft-" + Guid.NewGuid().ToString("N");
      Dictionary<string, object> item = SdNewCompanyTransaction(true);
      item["state"] = "draft"; item["title"] = ""; item["version"] = 0; item["publishedRevision"] = 0;
      item["lines"] = new List<object>(); SdShowBuyer(item); }
    /// <summary>
    /// Appends the current parts, stopping once the grid holds 500 rows. Each new row is tagged
    /// with a fresh id so SdCaptureBuyer keeps that id.
    /// </summary>
    private void SdImportParts() { SdRequire(true, true); sdBuyerLines.EndEdit();
      foreach (object item in SupplierDeskCurrentParts()) {
        if (sdBuyerLines.Rows.Count >= 500) break; var part = SdObj(item);
        int index = sdBuyerLines.Rows.Add(SdText(part,"brand"), SdText(part,"reference"),
          SdText(part,"description"), SdText(part,"unit"), SdText(part,"quantity"));
        sdBuyerLines.Rows[index].Tag = SdMap("id", Guid.NewGuid().ToString("N"));
      }
      SdStatus("quantityReview"); }

    /// <summary>
    /// Reads the editor into a request map. Each row's Tag is replaced by its rebuilt line, which
    /// keeps the existing id or makes a new one and copies any manufacturer preferences. Business
    /// profile is included only if sdBuyer already has one. More than 500 lines always throws; zero
    /// lines throw only when validate is true, which also requires a reference and parses quantity.
    /// </summary>
    private Dictionary<string, object> SdCaptureBuyer(bool validate)
    { sdBuyerLines.EndEdit(); Dictionary<string, object> request = new Dictionary<string, object>();
      request["title"] = sdBuyerTitle.Text.Trim(); request["company"] = sdBuyerCompany.Text;
      request["contact"] = sdBuyerContact.Text; request["destination"] = sdBuyerDestination.Text;
      request["deadline"] = SdDateText(sdBuyerDeadline);
      request["notes"] = sdBuyerNotes.Text;
      Dictionary<string, object> businessProfile = SdTransactionBusinessProfile(true);
      if (sdBuyer.ContainsKey("businessProfile")) request["businessProfile"] = businessProfile;
      List<object> lines = new List<object>();
      foreach (DataGridViewRow row in sdBuyerLines.Rows) { if (row.IsNewRow) continue;
        Dictionary<string, object> old = SdObj(row.Tag), line = SdMap("id", SdText(old, "id") ==
          "" ? Guid.NewGuid().ToString("N") : SdText(old, "id"));
        if (old.ContainsKey("manufacturerPreferences"))
          line["manufacturerPreferences"] = new List<object>(SdArr(old, "manufacturerPreferences"));
        row.Tag = line;
        foreach (string field in SdLineFields) line[field] = SdCell(row, field);
        if (validate) {
          if (SdText(line,"reference") == "") throw new InvalidOperationException(SupplierDeskText.T("reference"));
          line["quantity"] = SdDecimal(SdText(line,"quantity"), true, false); }
        lines.Add(line); }
      if (lines.Count > 500 || (validate && lines.Count == 0)) throw new InvalidOperationException(SupplierDeskText.T("quantityReview"));
      request["lines"] = lines; return request; }
    /// <summary>
    /// Overlays the captured editor fields on a copy of sdBuyer and adds underscore-prefixed keys
    /// for profile and unsent message state. The text typed for the current invitation is stored in
    /// sdBuyerUnsent first. Saving clears the dirty flag.
    /// </summary>
    private void SdSaveBuyerLocal() { SdRequire(true, true);
      Dictionary<string, object> local = new Dictionary<string, object>(sdBuyer);
      Dictionary<string, object> captured = SdCaptureBuyer(false);
      foreach (KeyValuePair<string, object> entry in captured) local[entry.Key] = entry.Value;
      if (sdMessageInvite != "") sdBuyerUnsent[sdMessageInvite] = sdBuyerMessage.Text;
      local["_businessProfileChanged"] = sdBuyerProfileChanged;
      local["_unsentMessages"] = new Dictionary<string, object>(sdBuyerUnsent);
      local["_unsentMessage"] = sdBuyerMessage.Text;
      local["_unsentInvitationId"] = sdInvitations.CurrentRow == null ? "" :
        SdText(SdObj(sdInvitations.CurrentRow.Tag), "id");
      SdStore().Save(sdBuyerLocal, local); sdBuyerEditorDirty = false; SdStatus("saved"); }
    /// <summary>
    /// Falls back to the "buyer-draft-new" entry when the current draft key has nothing stored, and
    /// throws with the "select" text when both are empty.
    /// </summary>
    private void SdRestoreBuyerLocal() { SdRequire(true, false);
      Dictionary<string, object> local = SdStore().Load(sdBuyerLocal);
      if (local == null || local.Count == 0) local = SdStore().Load("buyer-draft-new");
      if (local == null || local.Count == 0) throw new InvalidOperationException(SupplierDeskText.T("select"));
      SdShowBuyer(local); }
  }
}
