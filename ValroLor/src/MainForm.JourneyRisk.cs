/*
 * Builds the landed-cost tab. It first loads reference tables from a "data" folder next to the
 * executable, then lays out a three-row header of shipment fields, a clickable journey strip, a
 * side panel with a summary box and an issue list, and a tab control with expense, product-line,
 * tax and tracking pages. All controls are created before any handlers are wired. The grid and
 * list-selection handlers return early while lcBusy is set, so filling them from code does not
 * count as a user edit.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor {
 partial class MainForm {
  void BuildLanded() {
   pgLanded = new TabPage();
   lcStore = new LandedStore(ims);
   lcTip = new ToolTip();
   // The folder is resolved from the executable's location, not the current working directory, so
   // the tables load the same way whatever directory the program is started from.
   string dir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "data");
   LandedRules.Load(Path.Combine(dir, "incoterms2020.tsv"));
   TaxProfiles.LoadCountries(Path.Combine(dir, "countries.tsv"));
   Currencies.Load(Path.Combine(dir, "currencies.tsv"));
   ReferenceCatalog.Load(Path.Combine(dir, "references"));
   ReferenceCatalog.MergeBundled();
   Carriers.Load(Path.Combine(dir, "carriers.tsv"));
   Ports.Load(Path.Combine(dir, "ports.tsv"));
   // The private ports file is merged after ports.tsv has loaded, and the bundled merge runs last.
   Ports.MergeFile(Path.Combine(dir, "ports-private.tsv"));
   Ports.MergeBundled();
   LoadLearnedPrefixes();

   var head = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1 };
   head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
   // Each call appends a new filled FlowLayoutPanel to the single-column head table, so rows stack
   // top to bottom in the order they are created.
   Func<FlowLayoutPanel> row = () => {
    FlowLayoutPanel bar = LcBar();
    bar.Dock = DockStyle.Fill;
    bar.Padding = new Padding(2, 2, 2, 0);
    head.Controls.Add(bar);
    return bar;
   };
   // Labels get a 7-pixel top margin and inputs a 3-pixel one, which lines the label text up with
   // the input boxes in the same row.
   Func<FlowLayoutPanel, Label> label = f => {
    var l = new Label { AutoSize = true, Margin = new Padding(6, 7, 2, 0) };
    f.Controls.Add(l);
    return l;
   };
   Func<FlowLayoutPanel, int, TextBox> text = (f, w) => {
    var t = new TextBox { Width = w, Margin = new Padding(0, 3, 2, 0) };
    f.Controls.Add(t);
    return t;
   };
   // When list is true the box only allows picking from its items (DropDownList); when false it
   // also accepts typed text, which the currency boxes rely on.
   Func<FlowLayoutPanel, int, bool, ComboBox> combo = (f, w, list) => {
    var cb = new ComboBox { Width = w, DropDownStyle = list ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown, Margin = new Padding(0, 3, 2, 0) };
    f.Controls.Add(cb);
    return cb;
   };
   FlowLayoutPanel row1 = row();
   FlowLayoutPanel row2 = row();
   FlowLayoutPanel row3 = row();
   // A group is a non-wrapping sub-panel, so a label and its inputs stay on one line together when
   // the outer row wraps.
   Func<FlowLayoutPanel, FlowLayoutPanel> group = f => {
    var g = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0), Padding = new Padding(0) };
    f.Controls.Add(g);
    return g;
   };

   // The order of the LcBtn calls sets the left-to-right order of the buttons in the first row.
   lcList = combo(row1, 300, true);
   lcNew = LcBtn(row1);
   lcSave = LcBtn(row1);
   lcScenario = LcBtn(row1);
   lcCompare = LcBtn(row1);
   lcHistory = LcBtn(row1);
   lcFinal = LcBtn(row1);
   lcReceive = LcBtn(row1);
   lcRates = LcBtn(row1);

   lcName = text(row2, 150);
   FlowLayoutPanel termGroup = group(row2);
   lcLTerm = label(termGroup);
   lcTerm = combo(termGroup, 64, true);
   lcTerm.Items.AddRange(LandedRules.Incoterms);
   FlowLayoutPanel placeGroup = group(row2);
   lcLPlace = label(placeGroup);
   lcPlace = text(placeGroup, 130);
   lcPlaceKind = combo(placeGroup, 170, true);
   FlowLayoutPanel modeGroup = group(row2);
   lcLMode = label(modeGroup);
   lcMode = combo(modeGroup, 95, true);
   FlowLayoutPanel roleGroup = group(row2);
   lcLRole = label(roleGroup);
   lcRole = combo(roleGroup, 170, true);

   FlowLayoutPanel originGroup = group(row3);
   lcLOrigin = label(originGroup);
   lcOriginC = combo(originGroup, 125, true);
   lcOrigin = text(originGroup, 90);
   FlowLayoutPanel destGroup = group(row3);
   lcLDest = label(destGroup);
   lcDestC = combo(destGroup, 125, true);
   lcDest = text(destGroup, 90);
   foreach (ComboBox country in new[] { lcOriginC, lcDestC }) {
    country.DropDownWidth = 280;
    country.MaxDropDownItems = 20;
   }
   // Called only after both country combos exist, since it fills them.
   ApplyLandedCountries();
   FlowLayoutPanel supplierGroup = group(row3);
   lcLSupplier = label(supplierGroup);
   lcSupplier = text(supplierGroup, 130);
   FlowLayoutPanel curGroup = group(row3);
   lcLCur = label(curGroup);
   lcInvCur = combo(curGroup, 60, false);
   lcRepCur = combo(curGroup, 60, false);
   // Items are plain currency code strings, so the selected value stays the code; DrawItem only
   // adds the name, drawing "USD" as "USD   " followed by Currencies.Name for the L.Cur setting.
   foreach (ComboBox cur in new[] { lcInvCur, lcRepCur }) {
    cur.Items.AddRange(Currencies.All.Select(x => (object)x.Code).ToArray());
    cur.DrawMode = DrawMode.OwnerDrawFixed;
    cur.DropDownWidth = 300;
    cur.MaxDropDownItems = 25;
    cur.DrawItem += (s, e) => {
     e.DrawBackground();
     // An index of -1 draws no item (for example, when nothing is selected), so only the
     // background and focus rectangle are painted.
     if (e.Index >= 0) {
      string code = (string)((ComboBox)s).Items[e.Index];
      // NoPrefix keeps an '&' in a currency name from being drawn as a mnemonic underline.
      TextRenderer.DrawText(e.Graphics, code + "   " + Currencies.Name(code, L.Cur), e.Font, e.Bounds, e.ForeColor,
       TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
     }
     e.DrawFocusRectangle();
    };
   }
   FlowLayoutPanel rateGroup = group(row3);
   lcLInvRate = label(rateGroup);
   lcInvRate = text(rateGroup, 90);

   lcJourney = new DoubleBufferedPanel { Dock = DockStyle.Top, Height = 118, BackColor = Color.White };
   lcJourney.Paint += JourneyPaint;
   // StageAt maps the click's X position to a stage index, and a negative result means no stage
   // was hit. EndEdit runs first so a pending cell edit is closed before ShowStage reloads the
   // grid for the new stage.
   lcJourney.MouseClick += (s, e) => {
    int stage = StageAt(e.X);
    if (stage >= 0) {
     lcExp.EndEdit();
     lcStage = (Stage)stage;
     lcTabs.SelectedTab = lcTabExp;
     ShowStage();
     lcJourney.Invalidate();
    }
   };
   // Stage positions depend on the panel width, so the strip is fully repainted on every resize.
   lcJourney.Resize += (s, e) => lcJourney.Invalidate();
   lcJourney.MouseMove += (s, e) => RiskHover(e.Location);
   // Leaving the panel passes a point outside its bounds, so RiskHover runs as though nothing is
   // under the pointer.
   lcJourney.MouseLeave += (s, e) => RiskHover(new Point(-100, -100));

   var side = new Panel { Dock = DockStyle.Right, Width = 330, Padding = new Padding(6) };
   lcSum = new TextBox { Dock = DockStyle.Top, Height = 290, Font = new Font("Tahoma", 9f), BackColor = Color.FromArgb(246, 248, 252), ReadOnly = true, Multiline = true, WordWrap = true, ScrollBars = ScrollBars.Vertical };
   // OwnerDrawVariable makes MeasureLandedIssue supply each item's height; because that depends on
   // the width, a resize triggers a reflow.
   lcIssues = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = false, ForeColor = Color.DarkRed, DrawMode = DrawMode.OwnerDrawVariable };
   lcIssues.DrawItem += IssueDraw;
   lcIssues.MeasureItem += MeasureLandedIssue;
   lcIssues.Resize += (s, e) => ReflowLandedIssues();
   lcIssues.DoubleClick += (s, e) => NavigateLandedIssue();
   lcIssues.KeyDown += (s, e) => {
    if (e.KeyCode == Keys.Return) NavigateLandedIssue();
    // Ctrl+C copies the selected issue's text. Clipboard exceptions are swallowed, and the key is
    // marked handled even when the copy fails.
    if (e.Control && e.KeyCode == Keys.C && lcIssues.SelectedItem != null) {
     try { Clipboard.SetText(lcIssues.SelectedItem.ToString()); } catch (Exception) { }
     e.Handled = true;
    }
   };
   // Docking is laid out from the last-added control back, so lcSum takes its top strip first and
   // lcIssues fills what remains.
   side.Controls.Add(lcIssues);
   side.Controls.Add(lcSum);
   side.Resize += (s, e) => SizeReadinessSummary();

   lcTabs = new HoldTabs { Dock = DockStyle.Fill };
   TabHold.Attach(lcTabs);
   lcTabExp = new TabPage();
   lcTabLines = new TabPage();
   lcTabTax = new TabPage();
   lcTabs.TabPages.Add(lcTabExp);
   lcTabs.TabPages.Add(lcTabLines);
   lcTabs.TabPages.Add(lcTabTax);
   // These builders put their controls into the tab pages created above, so the pages must exist
   // before they run.
   BuildExpenseGrid();
   BuildLineGrid();
   BuildTaxTab();
   BuildTrackTab();
   // lcTabTrack is added only after BuildTrackTab has run.
   lcTabs.TabPages.Add(lcTabTrack);
   RouteScreenInit();
   AssessmentScreenInit();
   InitializeReadinessDetails();

   // The Fill control is added first and head last, so head docks at the very top, the journey
   // strip goes below it, the side panel docks right and the tabs fill the rest.
   pgLanded.Controls.Add(lcTabs);
   pgLanded.Controls.Add(side);
   pgLanded.Controls.Add(lcJourney);
   pgLanded.Controls.Add(head);

   // lcShown is matched to the list items by index; out-of-range indexes and selections made
   // during tour navigation or while lcBusy is set are ignored.
   lcList.SelectedIndexChanged += (s, e) => {
    if (finderTourNavigating || lcBusy || lcList.SelectedIndex < 0 || lcList.SelectedIndex >= lcShown.Count) return;
    string id = lcShown[lcList.SelectedIndex].Id;
    if (lcCur != null && id == lcCur.Id) return;
    if (!ConfirmLeave()) {
     // Declining to leave re-selects the current shipment. That fires this handler again, which
     // stops at the same-id check when a shipment is open.
     SelectInList(lcCur != null ? lcCur.Id : "");
     return;
    }
    OpenShipment(id);
   };
   lcNew.Click += (s, e) => { if (ConfirmLeave()) NewShipment(); };
   lcSave.Click += (s, e) => SaveShipment("");
   lcScenario.Click += (s, e) => MakeScenario();
   lcCompare.Click += (s, e) => CompareScenarios();
   lcHistory.Click += (s, e) => ShowHistory();
   lcFinal.Click += (s, e) => MarkFinal();
   lcReceive.Click += (s, e) => ReceiveShipment();
   lcRates.Click += (s, e) => FetchRates();

   // Text fields report a change when focus leaves them, not on every keystroke. The editable
   // currency boxes report on both a selection change and focus loss, since they can be typed
   // into.
   foreach (Control c in new Control[] { lcName, lcPlace, lcOrigin, lcDest, lcSupplier, lcInvRate })
    c.Leave += (s, e) => HeaderChanged();
   foreach (ComboBox cb in new[] { lcTerm, lcMode, lcRole, lcPlaceKind, lcOriginC, lcDestC })
    cb.SelectedIndexChanged += (s, e) => HeaderChanged();
   foreach (ComboBox cur in new[] { lcInvCur, lcRepCur }) {
    cur.SelectedIndexChanged += (s, e) => HeaderChanged();
    cur.Leave += (s, e) => HeaderChanged();
   }
   FormClosing += (s, e) => {
    // A close that another handler has already cancelled is left alone; otherwise declining
    // ConfirmLeave cancels it.
    if (!e.Cancel && !ConfirmLeave()) e.Cancel = true;
   };
  }

  void BuildExpenseGrid() {
   FlowLayoutPanel bar = LcBar();
   lcStageTitle = new Label { AutoSize = true, Margin = new Padding(4, 7, 10, 0), Font = new Font("Tahoma", 9.5f, FontStyle.Bold), ForeColor = Color.Navy };
   bar.Controls.Add(lcStageTitle);
   lcAddType = new ComboBox { Width = 230, DropDownWidth = 330, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 3, 2, 0) };
   bar.Controls.Add(lcAddType);
   lcAddStd = LcBtn(bar);
   lcAddCustom = LcBtn(bar);
   lcDelExp = LcBtn(bar);
   lcAttach = LcBtn(bar);
   lcZero = LcBtn(bar);
   // Handlers look up columns by name, for example "doc", so renaming a column here breaks those
   // lookups.
   lcExp = new SmoothGrid { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.CellSelect, BackgroundColor = Color.White, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None };
   lcExp.Columns.Add(new DataGridViewTextBoxColumn { Name = "desc", Width = 190 });
   lcExp.Columns.Add(new DataGridViewComboBoxColumn { Name = "payer", Width = 90, FlatStyle = FlatStyle.Flat });
   lcExp.Columns.Add(new DataGridViewTextBoxColumn { Name = "est", Width = 85 });
   lcExp.Columns.Add(new DataGridViewTextBoxColumn { Name = "act", Width = 85 });
   lcExp.Columns.Add(new DataGridViewTextBoxColumn { Name = "cur", Width = 45 });
   lcExp.Columns.Add(new DataGridViewTextBoxColumn { Name = "rate", Width = 80 });
   lcExp.Columns.Add(new DataGridViewCheckBoxColumn { Name = "inv", Width = 60 });
   lcExp.Columns.Add(new DataGridViewComboBoxColumn { Name = "alloc", Width = 90, FlatStyle = FlatStyle.Flat });
   lcExp.Columns.Add(new DataGridViewTextBoxColumn { Name = "state", Width = 230, ReadOnly = true });
   lcExp.Columns.Add(new DataGridViewTextBoxColumn { Name = "notes", Width = 160 });
   lcExp.Columns.Add(new DataGridViewButtonColumn { Name = "doc", Width = 40, Text = "...", UseColumnTextForButtonValue = true });
   // Checkbox and combo cells are committed as soon as they change, so CellValueChanged fires on
   // the click itself instead of only when the cell loses focus.
   lcExp.CurrentCellDirtyStateChanged += (s, e) => {
    if (lcExp.IsCurrentCellDirty && (lcExp.CurrentCell is DataGridViewCheckBoxCell || lcExp.CurrentCell is DataGridViewComboBoxCell))
     lcExp.CommitEdit(DataGridViewDataErrorContexts.Commit);
   };
   lcExp.CellValueChanged += (s, e) => {
    if (!lcBusy && e.RowIndex >= 0) ExpenseEdited(e.RowIndex, e.ColumnIndex);
   };
   lcExp.CellContentClick += (s, e) => {
    // Row -1 is the header, so header clicks never open an attachment.
    if (e.RowIndex >= 0 && lcExp.Columns[e.ColumnIndex].Name == "doc") OpenAttachment(e.RowIndex);
   };
   // Suppressing DataError stops, for example, a combo cell holding a value missing from its items
   // from raising the grid's default error dialog.
   lcExp.DataError += (s, e) => e.ThrowException = false;
   lcTabExp.Controls.Add(lcExp);
   lcTabExp.Controls.Add(bar);
   lcAddStd.Click += (s, e) => AddStandardExpense();
   lcAddCustom.Click += (s, e) => AddCustomExpense();
   lcDelExp.Click += (s, e) => DeleteExpense();
   lcAttach.Click += (s, e) => AttachDocument();
   lcZero.Click += (s, e) => ZeroUnused();
  }

  void BuildLineGrid() {
   FlowLayoutPanel bar = LcBar();
   lcAddLines = LcBtn(bar);
   lcImportLines = LcBtn(bar);
   lcDelLine = LcBtn(bar);
   lcMarkupB = LcBtn(bar);
   lcMarginB = LcBtn(bar);
   lcCopyLines = LcBtn(bar);
   lcPickLine = LcBtn(bar);
   lcLines = new SmoothGrid { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, BackgroundColor = Color.White };
   // Each LineCols entry supplies a name at [0], a width at [2] parsed with LIC, and a kind flag
   // at [3]: "c" makes a checkbox column, "r" a read-only text column shaded CReadOnly, and
   // anything else an editable text column. An entry with "80" and "r" yields an 80-pixel shaded
   // read-only column.
   foreach (string[] col in LineCols) {
    DataGridViewColumn c = col[3] == "c" ? (DataGridViewColumn)new DataGridViewCheckBoxColumn() : new DataGridViewTextBoxColumn();
    c.Name = col[0];
    c.Width = int.Parse(col[2], LIC);
    c.ReadOnly = col[3] == "r";
    if (col[3] == "r") c.DefaultCellStyle.BackColor = CReadOnly;
    lcLines.Columns.Add(c);
   }
   // Only checkbox cells need an immediate commit here, because this grid has no combo columns.
   lcLines.CurrentCellDirtyStateChanged += (s, e) => {
    if (lcLines.IsCurrentCellDirty && lcLines.CurrentCell is DataGridViewCheckBoxCell)
     lcLines.CommitEdit(DataGridViewDataErrorContexts.Commit);
   };
   lcLines.CellValueChanged += (s, e) => {
    if (!lcBusy && e.RowIndex >= 0) LineEdited(e.RowIndex, e.ColumnIndex);
   };
   lcLines.DataError += (s, e) => e.ThrowException = false;
   lcTabLines.Controls.Add(lcLines);
   lcTabLines.Controls.Add(bar);
   lcAddLines.Click += (s, e) => AddProducts();
   lcImportLines.Click += (s, e) => ImportProducts();
   lcDelLine.Click += (s, e) => DeleteProduct();
   // The same pricing routine serves both buttons: true for markup, false for margin.
   lcMarkupB.Click += (s, e) => PriceSelected(true);
   lcMarginB.Click += (s, e) => PriceSelected(false);
   lcCopyLines.Click += (s, e) => CopyGrid(lcLines);
   lcPickLine.Click += (s, e) => PickNationalLine();
  }
 }
}
