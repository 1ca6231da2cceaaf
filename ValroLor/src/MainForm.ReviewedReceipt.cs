/*
 * Landed-cost screen handlers on the main form. Readiness issues jump to the control or tab that
 * resolves them, and a read-only dialog lists each product line's valuation, tax and landed steps
 * with their evidence. The partial receipt dialog posts physical receipts and cost adjustments
 * through LandedReceiptStore and rebuilds both of its grids from the reloaded ledger after every
 * post. Route header controls are built once and kept in step with the Incoterm. The shipment
 * (lcCur), the result (lcRes), the profile (lcProfile) and the ims store are shared across all of
 * it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
namespace ValroLor
{
public partial class MainForm:Form{
void NavigateLandedIssue(){
  // Heading rows are captions in the issue list, so selecting one does nothing. Any target not
  // matched below falls through to the assessment review dialog.
  var issue = lcIssues.SelectedItem as LandedReadinessIssue; if(issue == null || issue.Group == "heading") return;
  if(issue.Target == "products"){ lcTabs.SelectedTab = lcTabLines; lcLines.Focus(); return; }
  // The prefix "expense:" is eight characters, so "expense:abc" looks up id "abc". The stage is
  // switched and shown first so the expense grid holds that stage's rows before a row is matched
  // by its Tag. An unknown id or a missing row leaves the selection unchanged.
  if(issue.Target.StartsWith("expense:", StringComparison.Ordinal)){ var expense = lcCur.Expenses.FirstOrDefault(x => x.Id == issue.Target.Substring(8)); if(expense != null){ lcStage = expense.Stage; ShowStage(); lcTabs.SelectedTab = lcTabExp; foreach(DataGridViewRow row in lcExp.Rows) if(row.Tag == expense){ row.Selected = true; lcExp.CurrentCell = row.Cells[0]; break; } } return; }
  if(issue.Target == "route"){ lcDest.Focus(); return; }
  if(issue.Target == "customs"){ EditReviewedCustoms(); return; }
  ReviewAssessmentDialog();
}
void ShowLandedCalculationDetails(){
  // There is nothing to show without both a loaded shipment and a computed result, and this
  // returns before any access check.
  if(lcCur == null || lcRes == null) return;
  PlanAccess.Require("landed"); EmployeeAccess.Require("landed.read");
  using(var form = new Form{Text = ReviewP("Calculation details", "Détail du calcul", "Detalle del cálculo", "Berechnungsdetails", "计算详情"), Size = new Size(1080, 650), MinimumSize = new Size(760, 470), StartPosition = FormStartPosition.CenterParent}){
    var grid = new DataGridView{Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells, BackgroundColor = Color.White, ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText};
    grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
    // Column names come from the running count, giving "c0" to "c4". Column 4 is the evidence text
    // and is weighted wider below.
    foreach(var header in new[]{L.T("colNumber"), ReviewP("Step", "Étape", "Paso", "Schritt", "步骤"), ReviewP("Amount", "Montant", "Importe", "Betrag", "金额"), L.T("lcColCur"), ReviewP("Evidence / rule", "Justificatif / règle", "Prueba / regla", "Nachweis / Regel", "证据／规则")}) grid.Columns.Add("c" + grid.Columns.Count, header);
    grid.Columns[4].FillWeight = 250;
    // Amounts use the currency's minor units as the N precision, with 2 when the catalog returns
    // null. A currency with 0 minor units is shown with no decimals.
    Action<string,string,decimal,string,string> add = (number, step, value, currency, evidence) =>
      grid.Rows.Add(number, step, value.ToString("N" + (ReferenceCatalog.CurrencyMinorUnits(currency) ?? 2), L.DisplayCulture), currency, evidence);
    // Rows for each line follow the calculation order: invoice value, valuation adjustments,
    // customs value, VAT base, each tax, recoverable tax, landed total and any overheads. Rows up
    // to the taxes are in the customs currency, and the rest are in the report currency.
    foreach(LineResult x in lcRes.Lines){
      add(x.L.Number, L.T("lcSumInvoice"), x.InvoiceCustoms, lcCur.CustomsCurrency, lcCur.InvoiceCurrency + " → " + lcCur.CustomsCurrency + "; " + lcCur.DeclarationDate);
      foreach(ValuationAdjustment adjustment in x.ValuationAdjustments) add(x.L.Number, adjustment.Description, adjustment.Amount, lcCur.CustomsCurrency, adjustment.Source);
      add(x.L.Number, L.T("lcCv"), x.CvCustoms, lcCur.CustomsCurrency, "HS " + x.L.Hs6 + " / " + x.L.NationalCode + "; " + x.L.OriginCountry + "; " + x.L.DutySource);
      // For customs country EE the evidence is a fixed tax-authority page on the taxable value of
      // imported goods. Every other country uses the shipment's own rule source.
      add(x.L.Number, ReviewP("Import VAT base", "Assiette TVA import", "Base IVA de importación", "Einfuhr-MwSt.-Basis", "进口增值税税基"), x.VatBaseCustoms, lcCur.CustomsCurrency, LandedRoute.CustomsCountry(lcCur) == "EE" ? "https://www.emta.ee/en/business-client/taxes-and-payment/value-added-tax/taxation-goods/taxable-value-imported-goods" : lcCur.CustomsRuleSource);
      // Legal evidence comes from the profile step with the same tax code, and is blank when no
      // step matches. Declared taxes get an extra marker.
      foreach(LineTax t in x.Taxes){ var profileStep = lcProfile.Steps.FirstOrDefault(s => s.Code == t.Code); add(x.L.Number, t.Label, t.AmountCustoms, lcCur.CustomsCurrency, (profileStep == null ? "" : profileStep.Legal) + (t.Declared ? "; " + L.T("lcDeclared") : "")); }
      add(x.L.Number, L.T("lcSumRecov"), x.TaxRecovRep, lcCur.ReportCurrency, lcCur.VatRecoveryBasis);
      add(x.L.Number, L.T("lcSumLanded"), x.LandedTotal, lcCur.ReportCurrency, lcCur.FrozenEngineVersion);
      // Overheads get a row only when non-zero, so shipments without them show no empty step.
      if(x.OverheadsRep != 0) add(x.L.Number, ReviewP("Selected overheads", "Frais généraux sélectionnés", "Gastos generales seleccionados", "Gewählte Gemeinkosten", "所选间接费用"), x.OverheadsRep, lcCur.ReportCurrency, "");
    }
    var coverage=new TextBox{Dock=DockStyle.Bottom,Height=110,ReadOnly=true,Multiline=true,WordWrap=true,ScrollBars=ScrollBars.Vertical,Text=CompactCustomsCoverage()+"\r\n"+lcCur.CustomsRuleSource+"\r\n"+(lcProfile.Others ?? "")};
    var close=new Button{Dock=DockStyle.Bottom,Height=34,Text=ReviewP("Close", "Fermer", "Cerrar", "Schließen", "关闭"),DialogResult=DialogResult.Cancel};
    // The fill grid is added first, so the later bottom-docked box and button take their space
    // before the grid fills the rest. Escape closes through CancelButton.
    form.Controls.Add(grid); form.Controls.Add(coverage); form.Controls.Add(close); form.CancelButton=close;
    form.ShowDialog(this);
  }
}
// ---- Partial receipts ----
bool ReviewedReceiptExists(){
  // Revision 1 shipments and unsaved ones (blank id) never have reviewed receipts. A failure while
  // reading the store counts as receipts existing.
  if(lcCur == null || lcCur.CalculationRevision < 2 || string.IsNullOrWhiteSpace(lcCur.Id)) return false;
  try { return new LandedReceiptStore(ims).HasOperations(lcCur.Id); } catch(Exception) { return true; }
}
/// <summary>
/// Only revision 2 or later shipments that are final, with a result that allows final status, can
/// be received. Unsaved edits are saved first, and a failed save aborts. The ledger is loaded
/// before any UI, so a load error only warns.
/// </summary>
void ReceiveShipmentReviewed(){
  RequireLandedWrite(); PlanAccess.Require("stock"); EmployeeAccess.Require("stock.write");
    if (lcCur == null || lcCur.CalculationRevision < 2) return;
    if(lcCur.Status != "final" || lcRes == null || !lcRes.CanBeFinal) { Warn(L.T("lcErrFinalFirst")); return; }
    if(Dirty() && !SaveShipment("reviewed receipt")) return;
    var store=new LandedReceiptStore(ims); LandedReceiptLedger ledger;
    try{ ledger=store.Load(lcCur.Id); }catch(Exception ex){ Warn(ex.Message); return; }
    using(var form=new Form{Name="landed-receipts",Text=LandedReceiptText.T("title"),StartPosition=FormStartPosition.CenterParent,Size=new Size(SalesMaxRight,660),MinimumSize=new Size(850,530)}){
      var tabs=new TabControl{Dock=DockStyle.Fill};
      var receiveTab=new TabPage(LandedReceiptText.T("physical")); var costTab=new TabPage(LandedReceiptText.T("costs"));
      tabs.TabPages.Add(receiveTab); tabs.TabPages.Add(costTab); form.Controls.Add(tabs);

      var receiptGrid=ReviewedReceiptGrid(); receiveTab.Controls.Add(receiptGrid);
      // Product, ordered and remaining are read-only. Accepted, damaged and missing start at "0"
      // in refresh. The disposition combo stores the choice Code, "rejected" or "quarantine", and
      // applies to damaged quantity.
      foreach(var header in new[]{"product","ordered","remaining","accepted","damaged","missing"}) receiptGrid.Columns.Add(header, LandedReceiptText.T(header));
      var disposition=new DataGridViewComboBoxColumn{Name="disposition",HeaderText=LandedReceiptText.T("disposition"),DataSource=new[]{new ReviewedDispositionChoice("rejected",LandedReceiptText.T("rejected")),new ReviewedDispositionChoice("quarantine",LandedReceiptText.T("quarantine"))},ValueMember="Code",DisplayMember="Caption"};
      receiptGrid.Columns.Add(disposition);
      foreach(var header in new[]{"product","ordered","remaining"}) receiptGrid.Columns[header].ReadOnly=true;
      var receiveOptions=new FlowLayoutPanel{Dock=DockStyle.Top,Height=82,AutoScroll=true,Padding=new Padding(6)};
      var receiptDate=new TextBox{Text=ImsStore.Today(),Width=105}; var receiptReference=new TextBox{Width=ContactListLimit};
      var warehouse=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=200};
      // Only active warehouses the user may write to are offered, and the first is preselected.
      // When none qualify, posting fails with the identity message.
      foreach(WarehouseSite w in ims.Warehouses().Where(w => w.Active && ims.WarehouseCanWrite(w.Id))) warehouse.Items.Add(new ReviewedWarehouseChoice(w.Id, ims.WarehouseName(w.Id)));
      if(warehouse.Items.Count > 0) warehouse.SelectedIndex=0;
      receiveOptions.Controls.Add(new Label{Text=L.T("lcColDate"),AutoSize=true}); receiveOptions.Controls.Add(receiptDate);
      receiveOptions.Controls.Add(new Label{Text=LandedReceiptText.T("reference"),AutoSize=true}); receiveOptions.Controls.Add(receiptReference);
      receiveOptions.Controls.Add(warehouse); receiveOptions.Controls.Add(new Label{Text=LandedReceiptText.T("dispositionHelp"),AutoSize=true,MaximumSize=new Size(980,0)});
      receiveTab.Controls.Add(receiveOptions);
      var receiveCommands=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=44,FlowDirection=FlowDirection.RightToLeft};
      var post=new Button{Text=LandedReceiptText.T("post"),AutoSize=true}; var resume=new Button{Text=LandedReceiptText.T("resume"),AutoSize=true};
      receiveCommands.Controls.Add(post); receiveCommands.Controls.Add(resume); receiveTab.Controls.Add(receiveCommands);

      var costGrid=ReviewedReceiptGrid(); costTab.Controls.Add(costGrid);
      foreach(var header in new[]{"product","accepted","amount","inventory","expense"}) costGrid.Columns.Add(header, LandedReceiptText.T(header));
      // In the cost grid only the amount, inventory and expense columns are editable.
      costGrid.Columns["product"].ReadOnly=costGrid.Columns["accepted"].ReadOnly=true;
      var costOptions=new FlowLayoutPanel{Dock=DockStyle.Top,Height=128,AutoScroll=true,Padding=new Padding(6)};
      var costDate=new TextBox{Text=ImsStore.Today(),Width=105}; var costReference=new TextBox{Width=270};
      var reason=new TextBox{Width=260}; var basis=new TextBox{Width=420}; var confirmed=new CheckBox{Text=LandedReceiptText.T("splitConfirmed"),AutoSize=true};
      costOptions.Controls.Add(new Label{Text=L.T("lcColDate"),AutoSize=true}); costOptions.Controls.Add(costDate);
      costOptions.Controls.Add(new Label{Text=LandedReceiptText.T("reference"),AutoSize=true}); costOptions.Controls.Add(costReference);
      costOptions.Controls.Add(new Label{Text=LandedReceiptText.T("reason"),AutoSize=true}); costOptions.Controls.Add(reason);
      costOptions.Controls.Add(new Label{Text=LandedReceiptText.T("basis"),AutoSize=true}); costOptions.Controls.Add(basis);
      costOptions.Controls.Add(confirmed); costOptions.Controls.Add(new Label{Text=LandedReceiptText.T("costHelp"),AutoSize=true,MaximumSize=new Size(980,0)});
      costTab.Controls.Add(costOptions);
      var costCommands=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=44,FlowDirection=FlowDirection.RightToLeft};
      var postCost=new Button{Text=LandedReceiptText.T("postCost"),AutoSize=true}; var reconcile=new Button{Text=LandedReceiptText.T("reconcile"),AutoSize=true};
      costCommands.Controls.Add(postCost); costCommands.Controls.Add(reconcile); costTab.Controls.Add(costCommands);

      // Reloads the ledger and rebuilds both grids from the shipment lines, discarding any
      // unposted edits. A null ledger means no history. Remaining is the quantity minus every
      // earlier accepted, damaged and missing amount, floored at 0. For example, quantity 10 with
      // 6 accepted, 1 damaged and 1 missing gives 2. The cost grid lists only lines with accepted
      // quantity.
      Action refresh=() => {
        receiptGrid.Rows.Clear(); costGrid.Rows.Clear(); ledger=store.Load(lcCur.Id);
        foreach(ShipLine line in lcCur.Lines){
          var history=ledger==null ? new List<LandedReceiveLine>() : ledger.Receipts.SelectMany(r=>r.Lines).Where(x=>x.ShipmentLineId==line.Id).ToList();
          var done=history.Sum(x=>x.Accepted+x.Damaged+x.Missing); var accepted=history.Sum(x=>x.Accepted);
          int rowIndex=receiptGrid.Rows.Add(line.Number,line.Qty.ToString(CultureInfo.InvariantCulture),Math.Max(0,line.Qty-done).ToString(CultureInfo.InvariantCulture),"0","0","0","rejected"); receiptGrid.Rows[rowIndex].Tag=line.Id;
          if(accepted>0){int i=costGrid.Rows.Add(line.Number,accepted.ToString(CultureInfo.InvariantCulture),"0","0","0"); costGrid.Rows[i].Tag=line.Id;}
        }
        // A ledger with status "received" is labelled complete, and any other status partial.
        form.Text=LandedReceiptText.T("title")+" — "+lcCur.Id+(ledger==null?"":" — "+(ledger.Status=="received"?LandedReceiptText.T("complete"):LandedReceiptText.T("partial")));
        // Resume is offered only while a receipt or adjustment is still pending. Reconcile is
        // offered only once everything is received and costs are not yet reconciled.
        resume.Enabled=ledger!=null && (ledger.Receipts.Any(x=>x.State=="pending") || ledger.Adjustments.Any(x=>x.State=="pending"));
        reconcile.Enabled=ledger!=null && ledger.Status=="received" && ledger.CostStatus!="reconciled";
      };
      resume.Click += delegate { try{ store.ResumePending(lcCur.Id); AfterStockChange(); refresh(); UpdateLanded(); } catch(Exception ex){ Warn(ex.Message); } };
      // Reconciling requires the split-confirmed box. Without it, an exception carries the split
      // message to Warn.
      reconcile.Click += delegate { try{ if(!confirmed.Checked) throw new InvalidOperationException(LandedReceiptText.T("split")); store.ConfirmCosts(lcCur.Id,costReference.Text.Trim(),costDate.Text.Trim()); refresh(); }catch(Exception ex){ Warn(ex.Message); } };
      // Each operation id is created once per dialog and replaced only after a successful post, so
      // retrying a failed post sends the same id again.
      string receiptOperationId=LandedReceiptStore.NewReceiptId(), costOperationId=LandedReceiptStore.NewAdjustmentId();
      post.Click += delegate {
        try{
          // EndEdit commits the cell being edited so its typed value is read below.
          receiptGrid.EndEdit(); var chosenWarehouse=warehouse.SelectedItem as ReviewedWarehouseChoice; if(chosenWarehouse==null) throw new InvalidOperationException(LandedReceiptText.T("identity"));
          var r=new LandedReceipt{Id=receiptOperationId,Date=receiptDate.Text.Trim(),Reference=receiptReference.Text.Trim(),WarehouseId=chosenWarehouse.Id};
          // Each row's Tag holds the shipment line id set by refresh. Rows whose accepted, damaged
          // and missing are all zero are left out of the receipt.
          foreach(DataGridViewRow row in receiptGrid.Rows){decimal ok=ReviewedReceiptNumber(row,"accepted"),damaged=ReviewedReceiptNumber(row,"damaged"),missing=ReviewedReceiptNumber(row,"missing");
            if(ok+damaged+missing==0)continue;
            r.Lines.Add(new LandedReceiveLine{ShipmentLineId=(string)row.Tag,Accepted=ok,Damaged=damaged,Missing=missing,DamageDisposition=Convert.ToString(row.Cells["disposition"].Value)});}
          // After posting, stock views are updated, the grids are rebuilt from the new ledger, and
          // the landed screen is recalculated. Only then is a fresh id taken for the next receipt.
          store.Receive(lcCur.Id,r); AfterStockChange(); refresh(); UpdateLanded(); receiptOperationId=LandedReceiptStore.NewReceiptId();
        }catch(Exception ex){Warn(ex.Message);}};
      postCost.Click += delegate {
        try{
          // Date, reference, reason, split basis and the confirmation flag are captured from the
          // cost tab for the whole adjustment.
          costGrid.EndEdit(); var a=new LandedCostAdjustment{Id=costOperationId,Date=costDate.Text.Trim(),Reference=costReference.Text.Trim(),Reason=reason.Text.Trim(),SplitBasis=basis.Text.Trim(),SplitConfirmed=confirmed.Checked};
          foreach(DataGridViewRow row in costGrid.Rows){decimal amount=ReviewedReceiptNumber(row,"amount"),inventory=ReviewedReceiptNumber(row,"inventory"),expense=ReviewedReceiptNumber(row,"expense");
            // Rows with amount, inventory and expense all zero are left out of the adjustment.
            if(amount==0 && inventory==0 && expense==0)continue;
            a.Lines.Add(new LandedCostAdjustmentLine{ShipmentLineId=(string)row.Tag,Amount=amount,InventoryAmount=inventory,ExpenseAmount=expense});}
          store.AdjustCost(lcCur.Id,a); AfterStockChange(); refresh(); UpdateLanded(); costOperationId=LandedReceiptStore.NewAdjustmentId();
        }catch(Exception ex){Warn(ex.Message);}};
      // The first refresh is inside the try, so a ledger failure warns and the dialog is not
      // shown.
      try{refresh(); form.ShowDialog(this);}catch(Exception ex){Warn(ex.Message);}
    }
}
static DataGridView ReviewedReceiptGrid(){return new DataGridView{Dock=DockStyle.Fill,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,RowHeadersVisible=false,BackgroundColor=Color.White};}
/// <summary>
/// Reads the cell as text and parses it with the store's number parser. A null cell value becomes
/// an empty string first.
/// </summary>
static decimal ReviewedReceiptNumber(DataGridViewRow row,string column){return ImsStore.ParseNumber(Convert.ToString(row.Cells[column].Value));}
void RouteScreenInit() {
  // Runs once: a built route button means setup is done, and a missing origin box means the header
  // does not exist yet.
  if (lcRouteB != null || lcOrigin == null) return;
  // Keyed search controls sit directly after the machine keys they populate.
  Func<Control, Button> fieldPicker = parent => { var b = new Button { AutoSize = true, MinimumSize = new Size(60, 24), Margin = new Padding(1, 2, 2, 0) }; parent.Controls.Add(b); return b; };
  // Picker buttons go into the same parent as the origin, destination and named-place fields so
  // they sit beside them.
  lcOriginPick = fieldPicker(lcOrigin.Parent); lcDestPick = fieldPicker(lcDest.Parent); lcNamedPick = fieldPicker(lcPlace.Parent);
  lcOriginPick.Click += delegate { PickHeaderLocation(false); };
  lcDestPick.Click += delegate { PickHeaderLocation(true); };
  lcNamedPick.Click += delegate { PickNamedLocation(); };
  // Route actions belong with the shipment basis, before product lines and cost tabs.
  lcEdition = new ComboBox { Width = 66, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(2, 3, 2, 0) };
  lcEdition.Items.Add("2020"); lcEdition.Items.Add("2010");
  lcTerm.Parent.Controls.Add(lcEdition);
  // Changes made while loading (lcBusy or lcRouteBusy) or with no shipment are not treated as
  // header edits.
  lcEdition.SelectedIndexChanged += delegate { if (!lcBusy && !lcRouteBusy && lcCur != null) HeaderChanged(); };
  // The route bar is added only when the control three levels above the term box is a
  // TableLayoutPanel.
  var table = lcTerm.Parent.Parent.Parent as TableLayoutPanel;
  var routeBar = LcBar(); routeBar.Dock = DockStyle.Fill; routeBar.Padding = new Padding(4, 0, 4, 2);
  lcRouteB = LcBtn(routeBar);
  lcRouteB.Click += delegate { ShowRouteDialog(); };
  lcRouteLegend = new Label { AutoSize = true, Margin = new Padding(7, 6, 4, 0), ForeColor = Color.DimGray, MaximumSize = new Size(ReadableLegacyWidth, 0) };
  routeBar.Controls.Add(lcRouteLegend);
  lcRouteWarning = new LinkLabel { AutoSize = true, Margin = new Padding(7, 5, 4, 0), MaximumSize = new Size(ReadableLegacyWidth, 0), LinkColor = Color.SaddleBrown };
  routeBar.Controls.Add(lcRouteWarning);
  lcRouteWarning.LinkClicked += delegate { ShowRouteDialog(); };
  if (table != null) table.Controls.Add(routeBar);
  // The index is remembered when the list opens so an unfitting choice can be reverted.
  lcPlaceKind.DropDown += delegate { lcRouteKindBefore = lcPlaceKind.SelectedIndex; };
  lcPlaceKind.SelectionChangeCommitted += delegate {
    if (lcRouteBusy || lcBusy || lcCur == null || lcPlaceKind.SelectedIndex < 0) return;
    // The index is cast straight to PlaceKind, so the item order must match the enum. A kind that
    // fits the Incoterm is kept. Otherwise the earlier kind is restored, the header is
    // re-evaluated and a warning is shown.
    if (LandedRules.PlaceFits(lcCur.Incoterm, (PlaceKind)lcPlaceKind.SelectedIndex)) return;
    lcPlaceKind.SelectedIndex = lcRouteKindBefore; HeaderChanged(); Warn(RouteText.T("kindInvalid"));
  };
  UpdateRouteUi();
}
void RouteScreenLayout() {
  // The legend wraps at the page width minus 390 pixels, never below 250. A 1000-pixel page gives
  // 610, and a 500-pixel page gives 250.
  if (lcRouteLegend != null) lcRouteLegend.MaximumSize = new Size(Math.Max(250, pgLanded.ClientSize.Width - 390), 0);
}

  }
}
