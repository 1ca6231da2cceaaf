/*
 * Shows a business analytics screen made of a filter bar, five summary tiles, tabbed tables, two
 * charts and an action bar. It loads no data itself: filter changes and button clicks raise
 * events, and the host pushes results back through SetChoices, SetAccess, Bind, BindAccounts and
 * CompleteBinding. A BusinessAnalyticsAccess value decides which tabs exist, which controls are
 * enabled and which parts of a report get rendered. The choosing flag is shared by every change
 * handler, so programmatic changes to the filters do not trigger refreshes. SerializeTable turns
 * the visible table into tab- or comma-separated text for the copy and export handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor {
 public sealed class BusinessAnalyticsDashboard : UserControl {
  /// <summary>
  /// The order must match the Tiles array, the totals array built in Bind and the "Help" text keys
  /// that ApplyLanguage and ShowDefinitions derive from each name.
  /// </summary>
  static readonly string[] MetricNames=new[]{"revenue","quantity","profit","margin","coverage"};
  public readonly DateTimePicker From=new DateTimePicker(),To=new DateTimePicker();
  public readonly ComboBox Warehouse=new ComboBox(),Currency=new ComboBox(),Ranking=new ComboBox();
  public readonly Button RefreshButton=new Button(),CopyButton=new Button(),ExportButton=new Button(),OpenButton=new Button();
  /// <summary>
  /// Starts hidden and Clear hides it again, so every rebind resets it.
  /// </summary>
  public readonly LinkLabel ConfirmCurrencyLink=new LinkLabel{Name="stockConfirmCurrency",Dock=DockStyle.Bottom,AutoSize=true,Padding=new Padding(8,0,8,6),Visible=false};
  internal readonly Button Definitions=new Button{Name="definitions"};
  /// <summary>
  /// Delays are in milliseconds, so a definition tooltip stays up for 25 seconds.
  /// </summary>
  readonly ToolTip reportTips=new ToolTip{AutoPopDelay=25000,InitialDelay=500,ReshowDelay=100};
  public readonly Label[] Tiles=new Label[5];
  public readonly FlowLayoutPanel TileRow=new FlowLayoutPanel();
  public readonly TabControl Tabs=new TabControl();
  public readonly ListView Products,Stock,Customers,SaleEvents;
  public readonly ListView Journal,Audit,Trend;
  public readonly Label Status=TextAccessController.Content(new Label()),StockNote=TextAccessController.Content(new Label()),AgingNote=TextAccessController.Content(new Label());
  public readonly BusinessAnalyticsChart TrendChart=new BusinessAnalyticsChart(),TopChart=new BusinessAnalyticsChart();
  readonly FlowLayoutPanel filters=new FlowLayoutPanel(),actions=new FlowLayoutPanel();
  readonly Dictionary<string,Label> filterLabels=new Dictionary<string,Label>();
  /// <summary>
  /// pages keeps every page ever created, even while SetAccess has removed it from Tabs, so it can
  /// be added back later; pageFacets tells Allows which permission a page needs.
  /// </summary>
  readonly Dictionary<TabPage,string> pageFacets=new Dictionary<TabPage,string>();
  readonly Dictionary<string,TabPage> pages=new Dictionary<string,TabPage>();
  /// <summary>
  /// While choosing is true, the filter change handlers skip RequestRefresh, so a batch of
  /// programmatic changes does not raise a request for each control.
  /// </summary>
  BusinessAnalyticsAccess access=new BusinessAnalyticsAccess();bool choosing;
  public event EventHandler RefreshRequested,CopyRequested,ExportRequested,OpenRequested;
  static string T(string key){return BusinessAnalyticsText.T(key);}
  public BusinessAnalyticsDashboard(){
   Dock=DockStyle.Fill;AutoScaleMode=AutoScaleMode.None;AutoScroll=true;
   // The default range runs from the first day of the current month to today.
   From.Format=To.Format=DateTimePickerFormat.Short;From.Value=new DateTime(DateTime.Today.Year,DateTime.Today.Month,1);To.Value=DateTime.Today;
   Warehouse.DropDownStyle=Currency.DropDownStyle=Ranking.DropDownStyle=ComboBoxStyle.DropDownList;
   Warehouse.Width=180;Currency.Width=230;Ranking.Width=190;From.Width=To.Width=125;
   filters.Dock=DockStyle.Top;filters.AutoSize=true;filters.AutoSizeMode=AutoSizeMode.GrowAndShrink;filters.WrapContents=true;filters.Padding=new Padding(6);filters.Margin=Padding.Empty;
   AddFilter("from",From);AddFilter("to",To);AddFilter("warehouse",Warehouse);AddFilter("currency",Currency);AddFilter("rank",Ranking);
   // Both dates change under choosing, which would otherwise raise two requests, and then exactly
   // one refresh is requested.
   var month=MakeButton("month");month.Click+=delegate{choosing=true;From.Value=new DateTime(DateTime.Today.Year,DateTime.Today.Month,1);To.Value=DateTime.Today;choosing=false;RequestRefresh();};
   filters.Controls.Add(month);RefreshButton.Name="refresh";PrepareButton(RefreshButton);filters.Controls.Add(RefreshButton);RefreshButton.Click+=delegate{RequestRefresh();};
   actions.Dock=DockStyle.Bottom;actions.AutoSize=true;actions.WrapContents=true;actions.Padding=new Padding(5);foreach(var b in new[]{CopyButton,ExportButton,OpenButton,Definitions}){PrepareButton(b);actions.Controls.Add(b);}
   CopyButton.Name="copy";ExportButton.Name="export";OpenButton.Name="open";Definitions.Click+=delegate{ShowDefinitions();};Disposed+=delegate{reportTips.Dispose();};
   // Copy and export require export permission on the current tab as well as read access, and are
   // checked again here even though UpdateActions already disables the buttons.
   CopyButton.Click+=delegate{if(CanExportCurrent&&CopyRequested!=null)CopyRequested(this,EventArgs.Empty);};
   ExportButton.Click+=delegate{if(CanExportCurrent&&ExportRequested!=null)ExportRequested(this,EventArgs.Empty);};OpenButton.Click+=delegate{if(CanReadCurrent&&OpenRequested!=null)OpenRequested(this,EventArgs.Empty);};
   TileRow.Dock=DockStyle.Top;TileRow.AutoSize=true;TileRow.AutoSizeMode=AutoSizeMode.GrowAndShrink;TileRow.WrapContents=true;TileRow.Padding=new Padding(4);
   for(int i=0;i<Tiles.Length;i++){Tiles[i]=TextAccessController.Content(new Label{Width=190,Height=72,Margin=new Padding(4),BorderStyle=BorderStyle.FixedSingle,TextAlign=ContentAlignment.MiddleCenter,UseMnemonic=false});TileRow.Controls.Add(Tiles[i]);}
   Tabs.Dock=DockStyle.Fill;Tabs.SelectedIndexChanged+=delegate{UpdateActions();};
   // Each argument list sets the column count of its table; Headers later names only as many
   // columns as both it and this list provide.
   Products=Table(110,120,200,90,125,125,90,90);Stock=Table(110,120,190,85,130,100,115,200,100,120);Customers=Table(190,110,115,100,100,100,100,100,110,220);SaleEvents=Table(100,120,130,200,110,110,110,110,180);Journal=Table(150,120,120,100,95,120,160,220);Audit=Table(155,130,140,150,450);Trend=Table(150,160,120);
   // The overview page holds only charts, and SelectedTable maps it to the Trend table so copy and
   // export still have rows to work with.
   var overview=Page("overview","sales");var split=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1};
   split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));TrendChart.Dock=TopChart.Dock=DockStyle.Fill;TopChart.Bars=true;split.Controls.Add(TrendChart,0,0);split.Controls.Add(TopChart,1,0);overview.Controls.Add(split);Page("trendTable","sales").Controls.Add(Trend);split.RowStyles.Add(new RowStyle(SizeType.Percent,100));
   Page("products","sales").Controls.Add(Products);var stock=Page("stock","stock");stock.Controls.Add(Stock);stock.Controls.Add(StockNote);
   var customers=Page("customers","customers");customers.Controls.Add(Customers);customers.Controls.Add(AgingNote);Page("events","sales").Controls.Add(SaleEvents);Page("journal","stock").Controls.Add(Journal);Page("audit","audit").Controls.Add(Audit);
   foreach(var l in new[]{StockNote,AgingNote,Status}){l.Dock=DockStyle.Bottom;l.AutoSize=true;l.MaximumSize=new Size(1400,0);l.Padding=new Padding(8);l.UseMnemonic=false;}
   // WinForms docks the most recently added control first, so actions sits at the very bottom with
   // the link and Status above it, filters and TileRow stack at the top, and Tabs, added first,
   // fills what is left.
   Status.Dock=DockStyle.Bottom;Controls.Add(Tabs);Controls.Add(TileRow);Controls.Add(filters);Controls.Add(Status);Controls.Add(ConfirmCurrencyLink);Controls.Add(actions);
   // Double-clicking a row acts like the Open button, under the same read check.
   foreach(var table in new[]{Products,Stock,Customers,SaleEvents,Journal,Audit,Trend}){table.SelectedIndexChanged+=delegate{UpdateActions();};table.DoubleClick+=delegate{if(CanReadCurrent&&OpenRequested!=null)OpenRequested(this,EventArgs.Empty);};}
   From.ValueChanged+=delegate{if(!choosing)RequestRefresh();};To.ValueChanged+=delegate{if(!choosing)RequestRefresh();};Warehouse.SelectedIndexChanged+=delegate{if(!choosing)RequestRefresh();};
   Currency.SelectedIndexChanged+=delegate{if(!choosing)RequestRefresh();};Ranking.SelectedIndexChanged+=delegate{if(!choosing)RequestRefresh();};Resize+=delegate{Fit();};FontChanged+=delegate{Fit();};
   // Runs with a default access value, so the tabs the default access does not allow are removed
   // before the host supplies real permissions.
   ApplyLanguage();SetAccess(access);
  }
  static void PrepareButton(Button button){button.AutoSize=true;button.AutoSizeMode=AutoSizeMode.GrowAndShrink;button.MinimumSize=new Size(70,28);button.Padding=new Padding(6,3,6,3);button.Margin=new Padding(4,18,4,2);button.UseMnemonic=false;button.FlatStyle=FlatStyle.System;}
  static Button MakeButton(string name){var b=new Button{Name=name};PrepareButton(b);return b;}
  /// <summary>
  /// Puts the label above its control; the label stays empty until ApplyLanguage fills it from the
  /// key stored in filterLabels.
  /// </summary>
  void AddFilter(string key,Control control){
   var row=new TableLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=1,RowCount=2,Margin=new Padding(4,0,8,0)};
   var label=new Label{AutoSize=true,UseMnemonic=false};filterLabels[key]=label;row.Controls.Add(label,0,0);row.Controls.Add(control,0,1);filters.Controls.Add(row);
  }
  /// <summary>
  /// Columns are created with blank headers; Headers supplies the translated text and may widen
  /// them.
  /// </summary>
  static ListView Table(params int[] widths){var table=new ListView{Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,HideSelection=false,MultiSelect=false,GridLines=true,ShowItemToolTips=true};foreach(var width in widths)table.Columns.Add("",width);return table;}
  TabPage Page(string key,string facet){var page=new TabPage{Name=key};pages[key]=page;pageFacets[page]=facet;Tabs.TabPages.Add(page);return page;}
  void AttachDefinition(Control control,string key){var text=T(key);control.AccessibleDescription=text;TextAccessController.NoHoverTip(control);reportTips.SetToolTip(control,text);}
  /// <summary>
  /// Only sections the current access allows are listed, the scope text is always appended, and the
  /// parts are separated by blank lines.
  /// </summary>
  void ShowDefinitions(){if(!CanReadCurrent)return;var values=new List<string>();if(access.Sales)foreach(var name in MetricNames)values.Add(T(name)+Environment.NewLine+T(name+"Help"));if(access.Stock)values.Add(T("value")+Environment.NewLine+T("stocknote"));values.Add(T("scopeHelp"));Quiet.Box(this,string.Join(Environment.NewLine+Environment.NewLine,values.ToArray()),T("definitions"),MessageBoxButtons.OK,MessageBoxIcon.None);}
  /// <summary>
  /// An unknown facet yields false, so a page with such a facet is never shown.
  /// </summary>
  bool Allows(string facet){switch(facet){case "sales":return access.Sales;case "stock":return access.Stock;case "customers":return access.Customers;case "audit":return access.Audit;default:return false;}}
  /// <summary>
  /// Reading pageFacets with the selected tab assumes the tab was created through Page.
  /// </summary>
  public bool CanReadCurrent{get{return Tabs.SelectedTab!=null&&Allows(pageFacets[Tabs.SelectedTab]);}}
  public bool CanExportCurrent{get{return CanReadCurrent&&access.Export;}}
  public string CurrentFacet{get{return Tabs.SelectedTab==null?"":pageFacets[Tabs.SelectedTab];}}
  public ListView SelectedTable{get{if(Tabs.SelectedTab==null)return null;switch(Tabs.SelectedTab.Name){case "overview":case "trendTable":return Trend;case "products":return Products;case "stock":return Stock;case "customers":return Customers;case "events":return SaleEvents;case "journal":return Journal;case "audit":return Audit;default:return null;}}}
  public BusinessAnalyticsFilter Filter{get{
   var warehouse=Warehouse.SelectedItem as BusinessAnalyticsChoice;var currency=Currency.SelectedItem as BusinessAnalyticsChoice;var rank=Ranking.SelectedItem as BusinessAnalyticsChoice;
   // Times are dropped from both dates; a missing warehouse or currency choice becomes an empty
   // code, the currency code "@base" sets BaseView, and ranking falls back to revenue.
   return new BusinessAnalyticsFilter{From=From.Value.Date,To=To.Value.Date,WarehouseId=warehouse==null?"":warehouse.Code,Currency=currency==null?"":currency.Code,BaseView=currency!=null&&currency.Code=="@base",Ranking=rank==null?"revenue":rank.Code};
  }}
  public void SetChoices(IEnumerable<BusinessAnalyticsChoice> warehouses,IEnumerable<BusinessAnalyticsChoice> currencies){
   // The finally block resets choosing even if filling a box throws, so later user changes still
   // raise refreshes.
   choosing=true;try{Choices(Warehouse,warehouses);Choices(Currency,currencies);}finally{choosing=false;}
  }
  static void Choices(ComboBox box,IEnumerable<BusinessAnalyticsChoice> values){
   // Keeps the previous selection by Code, not by object. For example, with "W2" selected and a
   // new list of W1 and W3, no code matches and index 0 is chosen; an empty list leaves -1. The
   // loop does not break, so with duplicate codes the last match wins. The drop-down widens to the
   // longest label plus 28 pixels, but never below the box width.
   var selected=box.SelectedItem as BusinessAnalyticsChoice;var code=selected==null?null:selected.Code;box.Items.Clear();
   foreach(var value in values)box.Items.Add(value);int index=-1;for(int i=0;i<box.Items.Count;i++)if(((BusinessAnalyticsChoice)box.Items[i]).Code==code)index=i;
   box.SelectedIndex=index>=0?index:(box.Items.Count>0?0:-1);box.DropDownWidth=Math.Max(box.Width,box.Items.Cast<BusinessAnalyticsChoice>().Select(v=>TextRenderer.MeasureText(v.Label,box.Font).Width+28).DefaultIfEmpty(0).Max());
  }
  public void SetAccess(BusinessAnalyticsAccess value){
   // A null value falls back to a default access. Data is cleared first, then Tabs is rebuilt from
   // the allowed pages, and the previously selected page is restored only if it is still allowed.
   access=value??new BusinessAnalyticsAccess();Clear();var selected=Tabs.SelectedTab;Tabs.SuspendLayout();try{Tabs.TabPages.Clear();foreach(var entry in pages)if(Allows(pageFacets[entry.Value]))Tabs.TabPages.Add(entry.Value);if(selected!=null&&Tabs.TabPages.Contains(selected))Tabs.SelectedTab=selected;}finally{Tabs.ResumeLayout();}
   // Refresh stays enabled if any of sales, stock or customers is allowed, so audit permission
   // alone does not enable it.
   Warehouse.Enabled=access.Stock&&access.Warehouses;Currency.Enabled=access.Sales&&access.Currencies;RefreshButton.Enabled=access.Sales||access.Stock||access.Customers;TileRow.Visible=access.Sales;UpdateActions();
  }
  public void Clear(){
   foreach(var table in new[]{Products,Stock,Customers,SaleEvents,Journal,Audit,Trend})table.Items.Clear();
   // AgingNote is not cleared here because ApplyLanguage sets it as fixed text rather than report
   // data.
   foreach(var tile in Tiles)tile.Text=T("unavailable");TrendChart.ClearSeries();TopChart.ClearSeries();Status.Text="";StockNote.Text="";ConfirmCurrencyLink.Visible=false;UpdateActions();
  }
  /// <summary>
  /// Copy and export need at least one row in the current table, while Open needs a selected row.
  /// </summary>
  void UpdateActions(){Definitions.Enabled=CanReadCurrent;CopyButton.Enabled=ExportButton.Enabled=CanExportCurrent&&SelectedTable!=null&&SelectedTable.Items.Count>0;OpenButton.Enabled=CanReadCurrent&&SelectedTable!=null&&SelectedTable.SelectedItems.Count>0;}
  public void ApplyLanguage(){
   ConfirmCurrencyLink.Text=CurrencyText.T("moneyConfirmNow");
   for(int i=0;i<MetricNames.Length;i++)AttachDefinition(Tiles[i],MetricNames[i]+"Help");
   AttachDefinition(Status,"scopeHelp");AttachDefinition(StockNote,"stocknote");AttachDefinition(Definitions,"guideHelp");
   // Button captions come from each button's Name used as a text key. Filter rows are layout
   // panels, so only the month and refresh buttons are affected among the filters.
   foreach(var pair in filterLabels)pair.Value.Text=T(pair.Key);foreach(var control in filters.Controls.OfType<Button>())control.Text=T(control.Name);foreach(var control in actions.Controls.OfType<Button>())control.Text=T(control.Name);
   // The ranking list is rebuilt with translated labels; because Choices matches by code, the
   // current ranking survives a language change without raising a refresh.
   choosing=true;try{Choices(Ranking,new[]{new BusinessAnalyticsChoice("revenue",T("revenue")),new BusinessAnalyticsChoice("quantity",T("quantity")),new BusinessAnalyticsChoice("profit",T("profit"))});}finally{choosing=false;}
   foreach(var pair in pages)pair.Value.Text=T(pair.Key);Headers(Products,"brand","reference","name","quantity","revenue","profit","margin","coststate");
   // The four aging columns correspond, in order, to the overdue buckets that BindAccounts
   // computes.
   Headers(Stock,"brand","reference","name","onhand","value","target","last","reason","incoming","suggested");Headers(Customers,"customer","balance","notdue","1–30","31–60","61–90","91+","credit","unapplied","note");
   Headers(SaleEvents,"date","doc","event","customer","units","revenue","profit","warehouse","coststate");Headers(Journal,"time","reference","type","warehouse","units","doc","party","note");
   Headers(Audit,"time","user","action","reference","details");Headers(Trend,"period","revenue","quantity");
   // The aging note embeds today's date at the time the language is applied, not the time of
   // binding.
   TrendChart.Heading=T("trend");TopChart.Heading=T("top");AgingNote.Text=BusinessAnalyticsText.F("aged",DateTime.Today.ToShortDateString());Fit();
  }
  /// <summary>
  /// Headers only widens a column, to the header text plus 28 pixels. Fit spreads the tiles evenly
  /// over the rows: at a client width of 1000, available is 968, 968/220 gives 4 columns, 5 tiles
  /// need 2 rows, columns are rebalanced to 3, and each tile is 968/3-8 = 314 pixels wide, giving
  /// rows of 3 and 2 instead of 4 and 1.
  /// </summary>
  static void Headers(ListView table,params string[] keys){for(int i=0;i<keys.Length&&i<table.Columns.Count;i++){table.Columns[i].Text=T(keys[i]);table.Columns[i].Width=Math.Max(table.Columns[i].Width,TextRenderer.MeasureText(table.Columns[i].Text,table.Font).Width+28);}}void Fit(){if(Tiles[0]==null)return;int available=Math.Max(120,ClientSize.Width-32);int columns=Math.Max(1,Math.Min(Tiles.Length,available/220));int rows=(Tiles.Length+columns-1)/columns;columns=(Tiles.Length+rows-1)/rows;int width=Math.Max(120,available/columns-8);int height=Math.Max(72,Font.Height*4);foreach(var tile in Tiles){tile.Width=width;tile.Height=height;}From.Width=To.Width=Math.Max(125,TextRenderer.MeasureText(DateTime.Today.ToShortDateString(),Font).Width+32);Warehouse.Width=Math.Max(180,Font.Height*9);Currency.Width=Math.Max(230,Font.Height*12);Ranking.Width=Math.Max(190,Font.Height*12);StockNote.MaximumSize=AgingNote.MaximumSize=Status.MaximumSize=new Size(Math.Max(180,ClientSize.Width-32),0);PerformLayout();}
  /// <summary>
  /// The scroll minimum is the sum of the fixed bands plus 220 pixels for the tabs, and it applies
  /// only when that sum exceeds the client height. For example, bands of 120, 80, 40 and 40 give
  /// 500, which enables scrolling at a height of 400; at a height of 600 the minimum is 0 and
  /// scrolling is off.
  /// </summary>
  protected override void OnLayout(LayoutEventArgs e){base.OnLayout(e);if(filters==null||TileRow==null||Status==null||actions==null)return;int height=filters.Height+(TileRow.Visible?TileRow.Height:0)+Status.Height+actions.Height+220;int minimum=height>ClientSize.Height?height:0;if(AutoScrollMinSize.Height!=minimum)AutoScrollMinSize=new Size(0,minimum);}
  /// <summary>
  /// Money always shows two decimals, Qty drops trailing zeros (2.50 shows as 2.5), and a null
  /// margin shows as a dash.
  /// </summary>
  static string Money(decimal value){return value.ToString("N2",CultureInfo.CurrentCulture);}static string Qty(decimal value){return value.ToString("0.##",CultureInfo.CurrentCulture);}static string MarginText(decimal? value){return value==null?"—":value.Value.ToString("N1",CultureInfo.CurrentCulture)+" %";}
  public void Bind(BusinessAnalyticsReport report,BusinessAnalyticsFilter filter){
   Clear();if(report==null)return;
   if(access.Sales){
    // Coverage counts lines with a known cost against all lines, for example "18 / 20"; when there
    // are no lines it shows a dash.
    string suffix=" "+report.Currency;int lines=report.KnownLines+report.UnknownLines;string coverage=lines==0?"—":report.KnownLines+" / "+lines;
    // Profit shows as unavailable when no line has a known cost, rather than showing a misleading
    // zero.
    var totals=new[]{Money(report.Revenue)+suffix,Qty(report.Quantity),report.KnownLines>0?Money(report.KnownProfit)+suffix:T("unavailable"),MarginText(report.Margin),coverage};
    for(int i=0;i<Tiles.Length;i++)Tiles[i].Text=T(MetricNames[i])+Environment.NewLine+totals[i];
    // Cost state is "recorded" when no line lacks a cost, "partialCost" when some lines have costs
    // and others do not, and "noCost" otherwise.
    foreach(var product in report.Products){var row=new ListViewItem(new[]{product.Brand,product.Number,product.Name,Qty(product.Quantity),Money(product.Revenue),product.KnownLines>0?Money(product.KnownProfit):"—",MarginText(product.Margin),product.UnknownLines==0?T("recorded"):(product.KnownLines>0?T("partialCost"):T("noCost"))}){Tag=product};row.ToolTipText=product.Number+" · "+product.Name;Products.Items.Add(row);}
    foreach(var trend in report.Trend){string label=trend.Date.ToString("yyyy-MM-dd");var row=new ListViewItem(new[]{label,Money(trend.Revenue),Qty(trend.Quantity)}){Tag=trend};Trend.Items.Add(row);TrendChart.Labels.Add(label);TrendChart.Values.Add(trend.Revenue);}
    // When ranking by profit, products with no known cost are skipped; the chart takes the first
    // eight products in the order report.Products yields them.
    foreach(var product in report.Products.Where(p=>filter.Ranking!="profit"||p.KnownLines>0).Take(8)){TopChart.Labels.Add(product.Brand+" "+product.Number);TopChart.Values.Add(BusinessAnalytics.Rank(product,filter.Ranking));}
    TopChart.Heading=T("top")+" · "+T(filter.Ranking);
    // Sales are listed newest first, with same-day ties ordered by document number using ordinal
    // comparison. The tooltip shows the document currency, FX rate, date and source.
    foreach(var sale in report.Sales.OrderByDescending(s=>s.Date).ThenBy(s=>s.Document.No,StringComparer.Ordinal)){var row=new ListViewItem(new[]{sale.Date.ToString("yyyy-MM-dd"),sale.Document.No,T(sale.Cancellation?"cancel":"sale"),sale.Document.CustName,Qty(sale.Quantity),Money(sale.Revenue),sale.Profit==null?"—":Money(sale.Profit.Value),sale.Document.WarehouseId,sale.Profit==null?T("noCost"):T("recorded")}){Tag=sale};row.ToolTipText=CurrencyLedger.DocumentCurrency(null,sale.Document)+" · "+sale.Document.FxRate.ToString(CultureInfo.InvariantCulture)+" · "+sale.Document.FxDate+" · "+sale.Document.FxSource;SaleEvents.Items.Add(row);}
    // Excluded documents follow the sales with dashed figures; the "baseline" reason is translated
    // and any other reason is shown as is.
    foreach(var excluded in report.Excluded){var row=new ListViewItem(new[]{excluded.Key.Date,excluded.Key.No,T("excludedRow"),excluded.Key.CustName,"—","—","—",excluded.Key.WarehouseId,T("unavailable")}){Tag=excluded.Key};row.ToolTipText=excluded.Value=="baseline"?T("baseline"):excluded.Value;SaleEvents.Items.Add(row);}
   }
   if(access.Stock)foreach(var row in report.Stock){
    // The first match wins: negative, out, low, then, only with sales access, never or new for
    // items without a sale (depending on EnoughHistory), or inactive when Days is at least
    // InactiveDays. For example, quantity 5, no target gap and Days 90 with InactiveDays 60 gives
    // inactive.
    string reason=row.Quantity<0?T("negative"):(row.Quantity==0?T("out"):(row.TargetGap>0?T("low"):(!access.Sales?"":(row.LastSale==null?(row.EnoughHistory?T("never"):T("new")):(row.Days>=filter.InactiveDays?BusinessAnalyticsText.F("inactive",row.Days):"")))));
    // Value is unavailable when the report has no stock value or the average cost is not positive.
    // The target gap appears only when all warehouses are selected, and the last two columns
    // always show dashes.
    Stock.Items.Add(new ListViewItem(new[]{row.Item.Brand,row.Item.Number,row.Item.Name,Qty(row.Quantity),report.StockValue==null||row.Item.AvgCost<=0?T("unavailable"):(Money(row.Value)+" "+report.StockCurrency),filter.WarehouseId==""?Qty(row.TargetGap):"—",access.Sales?(row.LastSale==null?"—":row.LastSale.Value.ToString("yyyy-MM-dd")):"—",reason,"—","—"}){Tag=row,ToolTipText=T("stocknote")});
   }
   if(access.Stock){var lines=new List<string>{BusinessAnalyticsText.F("stockTotals",Qty(report.StockQuantity),report.StockValue==null?T("unavailable"):(Money(report.StockValue.Value)+" "+report.StockCurrency))};if(report.UnverifiedStockItems>0)lines.Add(BusinessAnalyticsText.F("stockMissing",report.UnverifiedStockItems));if(report.PurchaseValue!=null)lines.Add(BusinessAnalyticsText.F("receipts",Money(report.PurchaseValue.Value)+" "+report.StockCurrency));StockNote.Text=string.Join(Environment.NewLine,lines.ToArray());}
   // The scope note always comes first; the other notes appear only when their counts are nonzero
   // or the baseline warning is present.
   var notes=new List<string>{BusinessAnalyticsText.F("scope",filter.From.ToShortDateString(),filter.To.ToShortDateString(),report.Currency)};
   if(report.UnknownLines>0)notes.Add(BusinessAnalyticsText.F("missingCosts",report.UnknownLines));
   if(report.ExcludedDocuments>0)notes.Add(BusinessAnalyticsText.F("excludedDocuments",report.ExcludedDocuments));
   if(report.Warnings.Contains("baseline"))notes.Add(T("baseline"));
   // The charts are invalidated so they repaint with the labels and values just added.
   Status.Text=string.Join(" · ",notes.ToArray());TrendChart.Invalidate();TopChart.Invalidate();Fit();UpdateActions();
  }
  public void CompleteBinding(){UpdateActions();Fit();}
  public void BindAccounts(IEnumerable<AccountState> accounts){
   // Bind calls Clear, which also empties Customers, so BindAccounts must run after Bind. Accounts
   // are listed by balance, highest first, and without customer access the table stays empty.
   Customers.Items.Clear();if(!access.Customers)return;foreach(var account in accounts.OrderByDescending(a=>a.Balance)){
    var overdue=new decimal[4];
    // Only unpaid amounts past due are bucketed: 45 days late goes to index 1 (31–60) and 95 days
    // goes to index 3 (91+). Accounts whose state is unknown skip this step.
    if(!account.Unknown)foreach(var item in account.Items.Where(i=>i.Rest>0&&i.DaysLate>0))overdue[item.DaysLate<=30?0:(item.DaysLate<=60?1:(item.DaysLate<=90?2:3))]+=item.Rest;
    // The credit column shows a negative balance as a positive amount, so -150 shows as 150.00 and
    // any positive balance shows as 0.00.
    var row=new[]{account.Name,account.Unknown?"—":Money(account.Balance),account.Unknown?"—":Money(account.NotDue),account.Unknown?"—":Money(overdue[0]),account.Unknown?"—":Money(overdue[1]),account.Unknown?"—":Money(overdue[2]),account.Unknown?"—":Money(overdue[3]),account.Unknown?"—":Money(Math.Max(0,-account.Balance)),account.Unknown?"—":Money(account.Unapplied),account.CurrencyLabel+" · "+(account.Unknown?T("unknown"):(!account.RepriseDone?T("opening"):account.Currency))};
    Customers.Items.Add(new ListViewItem(row){Tag=account});
   }
   UpdateActions();
  }
  /// <summary>
  /// Produces a header row of column texts followed by one row per item's subitems; a null table
  /// gives an empty string.
  /// </summary>
  public static string SerializeTable(ListView table,bool csv){
   if(table==null)return "";
   var rows=new List<string[]>{table.Columns.Cast<ColumnHeader>().Select(c=>c.Text).ToArray()};
   rows.AddRange(table.Items.Cast<ListViewItem>().Select(r=>r.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s=>s.Text).ToArray()));
   return string.Join(Environment.NewLine,rows.Select(r=>string.Join(csv?",":"\t",r.Select(v=>Cell(v,csv)).ToArray())).ToArray());
  }
  /// <summary>
  /// Line breaks and tabs become spaces so each row stays on one line. A value whose first
  /// non-blank character is =, +, - or @ is prefixed with an apostrophe so spreadsheets read it as
  /// text, which also turns "-150.00" into "'-150.00". In CSV mode each cell is quoted and inner
  /// quotes are doubled, so a"b becomes "a""b".
  /// </summary>
  static string Cell(string value,bool csv){string s=(value??"").Replace("\r"," ").Replace("\n"," ").Replace("\t"," ");string trimmed=s.TrimStart();if(trimmed.Length>0&&"=+-@".IndexOf(trimmed[0])>=0)s="'"+s;return csv?"\""+s.Replace("\"","\"\"")+"\"":s;}
  /// <summary>
  /// Nothing happens when no handler is subscribed.
  /// </summary>
  void RequestRefresh(){if(RefreshRequested!=null)RefreshRequested(this,EventArgs.Empty);}
 }
}
