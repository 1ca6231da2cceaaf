/*
 * Wires three optional surfaces into the main window: an update-status footer whose monitor posts
 * callbacks back to the UI thread, a catalogue evidence dialog that pages entries sixty-four at a
 * time, and a business analytics dashboard. The analytics path runs from a permission snapshot,
 * through site and currency choice lists and a projection of the loaded store, to binding each
 * permitted table and finally to copy or CSV export. Permission and role change events start
 * refreshes, and a flag stops a refresh from starting while one is already running. Handlers
 * attached here are detached when the form closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ValroLor
{
public partial class MainForm : Form
{
/// <summary>
/// The early return on an existing footer makes repeated calls do nothing, so the footer and its
/// handlers are created at most once.
/// </summary>
void BuildApplicationUpdateStatus()
{
    if(applicationUpdateFooter!=null){return;}
    // Posts monitor callbacks onto the UI thread with BeginInvoke and drops them when there is no
    // handle yet or the form is going away; the inner delegate checks disposal again because the
    // form can close between posting and running.
    Action<Action> dispatch=delegate(Action action)
    {
        if(IsDisposed||Disposing||!IsHandleCreated)
        {
            return;
        }
        try
        {
            MethodInvoker invoker=null;
            invoker=delegate()
            {
                if(!IsDisposed&&!Disposing){action();}
            };
            // BeginInvoke can still throw InvalidOperationException if the handle is destroyed
            // after the check above; that race is swallowed.
            BeginInvoke(invoker);
        }
        catch(InvalidOperationException){}
    };
    Version currentVersion=Assembly.GetExecutingAssembly().GetName().Version;
    // With Quiet.Forced set, the transport throws instead of calling
    // ApplicationUpdateMonitor.Fetch, so an unattended run hands the monitor a failing fetch
    // rather than a network request.
    Func<Func<bool>,string> transport=Quiet.Forced
        ? new Func<Func<bool>,string>(delegate(Func<bool> ignoredCancelled)
          { throw new InvalidOperationException("Unattended update transport is disabled."); })
        : new Func<Func<bool>,string>(ApplicationUpdateMonitor.Fetch);
    // A factory override receives only the current version and the dispatcher and supplies the
    // whole monitor; otherwise the monitor gets UTC now as its clock and opens URLs with
    // Process.Start.
    ApplicationUpdateMonitor monitor=ApplicationUpdateMonitorFactoryOverride==null
        ? new ApplicationUpdateMonitor(currentVersion,transport,
            delegate{return DateTime.UtcNow;},
            delegate(string url){Process.Start(url);},
            dispatch)
        : ApplicationUpdateMonitorFactoryOverride(currentVersion,dispatch);
    ApplicationUpdateFooter footer=new ApplicationUpdateFooter(monitor);
    applicationUpdateFooter=footer;
    footer.Font=Font;
    // Registering with readability lets the footer be treated like the other readable surfaces;
    // its Changed event is hooked below to re-measure the text.
    if(readability!=null){readability.AddSurface(footer);}
    Controls.Add(footer);
    // A language switch copies the form font again before refreshing, while a readability change
    // only refreshes the text.
    EventHandler language=delegate
    {
        if(!footer.IsDisposed)
        {
            footer.Font=Font;
            footer.RefreshText();
        }
    };
    EventHandler resized=delegate
    {
        if(!footer.IsDisposed){footer.RefreshText();}
    };
    // Starting is deferred to Shown, so monitoring begins only once the form has been displayed.
    EventHandler shown=delegate{footer.Start();};
    langBox.SelectedIndexChanged+=language;
    if(readability!=null){readability.Changed+=resized;}
    Shown+=shown;
    bool detached=false;
    FormClosedEventHandler closed=null;
    EventHandler disposed=null;
    // Detaches every handler attached above and disposes the footer; the handler variables are
    // declared as null first so this delegate can reference them before they are assigned.
    Action cleanup=delegate
    {
        if(detached){return;}
        detached=true;
        langBox.SelectedIndexChanged-=language;
        if(readability!=null){readability.Changed-=resized;}
        Shown-=shown;
        FormClosed-=closed;
        Disposed-=disposed;
        footer.Dispose();
    };
    closed=delegate{cleanup();};
    disposed=delegate{cleanup();};
    // The guard makes cleanup idempotent for both closing and disposal.
    FormClosed+=closed;
    Disposed+=disposed;
    // Fills the footer text right away, before Shown starts the monitor.
    footer.RefreshText();
}
/// <summary>
/// True only when the brand box exists and the catalogue's selection test accepts the current paid
/// finder brand.
/// </summary>
bool BoschSelected{get{return brandBox!=null&&BoschCatalog.Selected(PaidFinderBrand);}}
void BuildBoschCatalogue()
{
    BoschText.T("notice");
    // The brand is offered in the box only when no trial catalogue is active.
    if(!TrialCatalogue.IsActive){brandBox.Items.Add("Bosch");}
    FormClosed+=delegate(object s,FormClosedEventArgs ea){CloseBoschCatalogue();};
}
/// <summary>
/// Loads the catalogue lazily and reloads it when it is missing or no longer Available, disposing
/// the stale instance first; read access is checked before any load.
/// </summary>
BoschCatalog GetBoschCatalogue()
{
    RequireFinderRead();
    if(boschCatalogue==null||!boschCatalogue.Available)
    { if(boschCatalogue!=null){boschCatalogue.Dispose();} boschCatalogue=BoschCatalog.Load(BoschCatalog.DefaultDirectory); }
    return boschCatalogue;
}
void CloseBoschCatalogue(){if(boschCatalogue!=null){boschCatalogue.Dispose();boschCatalogue=null;}}
void ShowBoschCatalogueTools()
{
    RequireFinderRead();
    BoschCatalog catalog=GetBoschCatalogue();
    // With no selected part, total stays 0 and no evidence page is requested.
    string partId=finderSelectedPart==null?null:finderSelectedPart.Id;
    int page=0;
    int total=partId==null?0:catalog.EvidenceCount(partId);
    CompositePartCatalog composite=finderCatalogSession==null?null:finderCatalogSession.Catalog as CompositePartCatalog;
    // Legacy evidence comes from the composite catalogue's older source and is shown only on the
    // first page, ahead of the paged entries.
    CatalogPart oldPart=partId==null||composite==null?null:composite.Legacy.Get(partId);
    using(Form dialog=new Form{Text=BoschText.T("sources"),Font=Font,Icon=Icon,Size=new Size(980,650),MinimumSize=new Size(InvSaveLeft,430),StartPosition=FormStartPosition.CenterParent})
    {
        TextBox body=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,WordWrap=false,ScrollBars=ScrollBars.Both};
        FlowLayoutPanel footer=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,WrapContents=true};
        Button previous=new Button{Text=BoschText.T("previous"),AutoSize=true}; Button next=new Button{Text=BoschText.T("next"),AutoSize=true};
        Label count=TextAccessController.Content(new Label{AutoSize=true,Margin=new Padding(6)});
        footer.Controls.AddRange(new Control[]{previous,next,count});
        dialog.Controls.Add(body); dialog.Controls.Add(footer);
        // Rebuilds the body from scratch for the current page with a page size of 64; for 150
        // entries on page 1 the counter reads 65–128 / 150 with next enabled because 128 < 150,
        // and page 2 reads 129–150 / 150 with next disabled.
        Action refresh=delegate
        {
            // Read access is checked again on every page change, not only when the dialog opens.
            RequireFinderRead();
            StringBuilder text=new StringBuilder();
            text.AppendLine(BoschText.T("notice"));
            text.AppendLine(); text.AppendLine("BOSCH · "+catalog.Generation);
            text.AppendLine(catalog.Count.ToString(CultureInfo.CurrentCulture)+" · "
                + catalog.PairCount.ToString(CultureInfo.CurrentCulture));
            if(!catalog.Available){text.AppendLine(BoschText.T("unavailable"));}
            if(oldPart!=null && page==0)
            {
                foreach(CatalogEvidence evidence in oldPart.Evidence)
                {
                    text.AppendLine(); text.AppendLine(evidence.Title+" · "+evidence.Publisher);
                    text.AppendLine(evidence.Edition+" · "+evidence.Page); text.AppendLine(evidence.Url);
                    text.AppendLine(evidence.Note);
                }
            }
            if(partId!=null)
            {
                foreach(CatalogEvidence evidence in catalog.EvidencePage(partId,page*64,64))
                {
                    text.AppendLine(); text.AppendLine(evidence.Title+" · "+evidence.Publisher);
                    text.AppendLine(evidence.Edition+" · "+evidence.Page); text.AppendLine(evidence.Url);
                    text.AppendLine(evidence.Note);
                }
            }
            body.Text=text.ToString();
            count.Text=total==0?"0":(page*64+1)+"–"+Math.Min(total,(page+1)*64)+" / "+total;
            previous.Enabled=page>0; next.Enabled=(page+1)*64<total;
        };
        // Each click handler repeats the bounds test, so a stale enabled button cannot move past
        // either end.
        previous.Click+=delegate{ if(page>0){page--;refresh();} };
        next.Click+=delegate{ if((page+1)*64<total){page++;refresh();} };
        // While the dialog is open, losing finder read access clears the body and disables both
        // navigation buttons.
        ObservePlanDialog(dialog,delegate
        {
            if(!FinderReadAllowed)
            {
                body.Clear();
                previous.Enabled=next.Enabled=false;
            }
        });
        // The first page is rendered before the modal dialog shows; the using block disposes the
        // dialog and its controls afterwards.
        refresh(); dialog.ShowDialog(this);
    }
}
static string BAT(string key){return BusinessAnalyticsText.T(key);}
/// <summary>
/// Most facets need both the plan feature and the employee read right; warehouses and currencies
/// depend on the plan alone, and export on the employee right alone.
/// </summary>
BusinessAnalyticsAccess BusinessAnalyticsPermissions()
{
    return new BusinessAnalyticsAccess
    {
        Sales=PlanAccess.Has("sales") && EmployeeAccess.Has("sales.read"),
        Stock=PlanAccess.Has("stock") && EmployeeAccess.Has("stock.read"),
        Customers=PlanAccess.Has("customers") && EmployeeAccess.Has("customers.read"),
        Audit=PlanAccess.Has("audit") && EmployeeAccess.Has("audit.read"),
        Purchasing=PlanAccess.Has("purchasing") && EmployeeAccess.Has("purchasing.read"),
        Warehouses=PlanAccess.Has("warehouses"),
        Currencies=PlanAccess.Has("multicurrency"),
        Export=EmployeeAccess.Has("data.export")
    };
}
void BuildBusinessAnalyticsPage()
{
    businessAnalytics=new BusinessAnalyticsDashboard();
    pgRep.Controls.Add(businessAnalytics);
    // These fields point at the dashboard's own controls, so code that uses the r-prefixed fields
    // operates on the dashboard.
    rFrom=businessAnalytics.From; rTo=businessAnalytics.To; rRefresh=businessAnalytics.RefreshButton;
    rCopy=businessAnalytics.CopyButton; rTabs=businessAnalytics.Tabs; rSales=businessAnalytics.Products;
    rLow=businessAnalytics.Stock; rInvoices=businessAnalytics.SaleEvents; rJournal=businessAnalytics.Journal;
    rAudit=businessAnalytics.Audit; rTileRow=businessAnalytics.TileRow; rTiles=businessAnalytics.Tiles;

    lrFrom=new Label(); lrTo=new Label();

    businessAnalytics.RefreshRequested+=delegate{RefreshBusinessAnalytics();};
    businessAnalytics.CopyRequested+=delegate{BusinessAnalyticsCopy(false);};
    businessAnalytics.ExportRequested+=delegate{BusinessAnalyticsCopy(true);};
    businessAnalytics.OpenRequested+=delegate{BusinessAnalyticsOpen();};
    businessAnalytics.ConfirmCurrencyLink.LinkClicked+=delegate{ReviewWorkspaceCurrency();};
    EventHandler changed=delegate
    {
        // Role changes raised from a pool thread must refresh the UI thread.
        // The disposed view is rejected before any query or binding work.
        if(IsDisposed||Disposing||businessAnalytics==null)
            return;
        if(InvokeRequired)
        {
            if(IsHandleCreated)
            {
                try{BeginInvoke((Action)RefreshBusinessAnalytics);}
                catch(InvalidOperationException){}
            }
        }
        else
            RefreshBusinessAnalytics();
    };
    // Both access sources share one handler, and it is removed on FormClosed so no refresh is
    // routed to a closed form.
    EmployeeAccess.Changed+=changed;
    PlanAccess.Changed+=changed;
    FormClosed+=delegate{EmployeeAccess.Changed-=changed;PlanAccess.Changed-=changed;};
    ApplyBusinessAnalyticsLanguage(); RefreshBusinessAnalytics();
}
void ApplyBusinessAnalyticsLanguage()
{
    if(businessAnalytics!=null)businessAnalytics.ApplyLanguage();
}
void RefreshBusinessAnalytics()
{
    // The refreshing flag makes a call made during a refresh return at once instead of nesting.
    if(businessAnalytics==null||businessAnalyticsRefreshing||IsDisposed||Disposing)return;
    businessAnalyticsRefreshing=true;
    try
    {
        // The old report is dropped first, so any early return or failure leaves no report bound
        // from the previous pass.
        businessAnalyticsReport=null;
        businessAnalyticsAccess=BusinessAnalyticsPermissions();
        businessAnalytics.SetAccess(businessAnalyticsAccess);
        // Access is still applied when the store is not loaded, but no choices, projection or
        // tables follow.
        if(ims==null||!ims.Loaded)
        { businessAnalytics.Status.Text=L.T("imsNotLoaded"); return; }
        // Sites always start with an empty-id "all" choice; real warehouses are added only with
        // both stock and warehouse access.
        List<BusinessAnalyticsChoice> sites=new List<BusinessAnalyticsChoice>{new BusinessAnalyticsChoice("",BAT("all"))};
        if(businessAnalyticsAccess.Stock&&businessAnalyticsAccess.Warehouses)
            foreach(WarehouseSite site in ims.Warehouses()) sites.Add(new BusinessAnalyticsChoice(site.Id,ims.WarehouseName(site.Id)));

        List<BusinessAnalyticsChoice> currencies=new List<BusinessAnalyticsChoice>();
        string baseCurrency=CurrencyLedger.BaseCurrency(ims);
        // The "@base" choice needs sales access, the multicurrency feature and a confirmed ledger.
        if(businessAnalyticsAccess.Sales&&businessAnalyticsAccess.Currencies&&CurrencyLedger.Confirmed(ims))
            currencies.Add(new BusinessAnalyticsChoice("@base",BusinessAnalyticsText.F("base",new object[]{baseCurrency})));
        // Codes come from numbered FAC documents plus the base currency, with empties removed,
        // duplicates merged and an ordinal sort; documents in EUR, USD and EUR with base EUR give
        // EUR, USD.
        if(businessAnalyticsAccess.Sales)
        foreach(string value in ims.Docs.Where(d=>d.Type=="FAC" && d.No!="")
                    .Select(d=>CurrencyLedger.DocumentCurrency(ims,d)).Concat(new[]{baseCurrency})
                    .Where(c=>c!="").Distinct().OrderBy(c=>c,StringComparer.Ordinal))
            currencies.Add(new BusinessAnalyticsChoice(value,value));
        businessAnalytics.SetChoices(sites,currencies);
        BusinessAnalyticsFilter filter=businessAnalytics.Filter;
        businessAnalyticsReport=BusinessAnalytics.Project
            (ims,filter,businessAnalyticsAccess,DateTime.Today);
        // Permissions are read again after projection; if any facet changed, the report built
        // under the old rights is discarded and only the new access is applied, without binding.
        var permissionsAfterProjection=BusinessAnalyticsPermissions();
        if(permissionsAfterProjection.Sales!=businessAnalyticsAccess.Sales
            || permissionsAfterProjection.Stock!=businessAnalyticsAccess.Stock
            || permissionsAfterProjection.Customers!=businessAnalyticsAccess.Customers
            || permissionsAfterProjection.Audit!=businessAnalyticsAccess.Audit
            || permissionsAfterProjection.Purchasing!=businessAnalyticsAccess.Purchasing
            || permissionsAfterProjection.Currencies!=businessAnalyticsAccess.Currencies
            || permissionsAfterProjection.Warehouses!=businessAnalyticsAccess.Warehouses
            || permissionsAfterProjection.Export!=businessAnalyticsAccess.Export)
        {
            businessAnalyticsReport=null;
            businessAnalytics.SetAccess(permissionsAfterProjection);
            return;
        }
        businessAnalytics.Bind(businessAnalyticsReport,filter);
        // The confirm link appears only when the report warns about the baseline and the current
        // user may manage currency confirmation.
        businessAnalytics.ConfirmCurrencyLink.Visible
            =businessAnalyticsReport.Warnings.Contains("baseline")
              && CurrencyConfirmation.CanManage(ims);
        if(businessAnalyticsAccess.Customers)
        {
            try
            {
                // Account aging is bound only once the currency ledger is confirmed; otherwise a
                // baseline note is appended, and a failure clears the customer list without
                // aborting the refresh.
                if(CurrencyLedger.Confirmed(ims))
                    businessAnalytics.BindAccounts(
                        Accounts.All(ims,erp,DateTime.Today));
                else
                    businessAnalytics.AgingNote.Text+=" "+BAT("baseline");
            }
            catch(Exception ex){businessAnalytics.Customers.Items.Clear();businessAnalytics.Status.Text+=" "+BAT("customers")+": "+ex.Message;}
        }
        if(businessAnalyticsAccess.Stock)
        {
            // Journal rows are moves in the date range, newest id first; for warehouse filtering a
            // move with an empty warehouse id counts as "main".
            foreach(ImsMove move in ims.Moves.Where(m=>ImsStore.InRange(m.Time,filter.From,filter.To)&&(filter.WarehouseId==""||(m.WarehouseId==""?"main":m.WarehouseId)==filter.WarehouseId)).OrderByDescending(m=>m.Id))
            {
                // A move whose item is missing from the store is shown as # followed by its item
                // id.
                ImsItem item; ims.Items.TryGetValue(move.ItemId,out item);
                ListViewItem row=new ListViewItem(new string[]{move.Time,item==null?"#"+move.ItemId:item.Number,L.T("mv"+move.Type),ims.WarehouseName(move.WarehouseId),Qty(move.Qty),move.Doc,move.Party,move.Note});
                row.Tag=move; businessAnalytics.Journal.Items.Add(row);
            }
        }
        if(businessAnalyticsAccess.Audit)
        {
            // Audit rows are read in reverse order, need at least one column whose first value is
            // tested against the range, and are padded or cut to exactly five columns.
            try{foreach(string[] source in ims.AuditRows().Reverse()
                        .Where(r=>r.Length>0&&ImsStore.InRange(r[0],filter.From,filter.To)))
                    businessAnalytics.Audit.Items.Add(new ListViewItem(Enumerable.Range(0,5).Select(i=>source.Length>i?source[i]:"").ToArray()));}
            catch(Exception ex){businessAnalytics.Audit.Items.Clear();businessAnalytics.Status.Text+=" "+BAT("audit")+": "+ex.Message;}
        }
        // Incoming quantities need both purchasing and stock access; on failure columns 8 and 9 of
        // every stock row read unknown.
        if(businessAnalyticsAccess.Purchasing&&businessAnalyticsAccess.Stock)
        {
            try{BusinessAnalyticsIncoming(filter);}catch(Exception ex)
            {foreach(ListViewItem row in businessAnalytics.Stock.Items)row.SubItems[8].Text=row.SubItems[9].Text=BAT("unknown");
             businessAnalytics.Status.Text+=" "+BAT("poerror")+" "+ex.Message;}
        }
        businessAnalytics.CompleteBinding();
        // The currency status shows the display currency and how many documents the report
        // excluded.
        if(currencyReportStatus!=null)
            currencyReportStatus.Text=CurrencyLedger.DisplayCurrency(ims)
                                      +" · "+BusinessAnalyticsText.F
                                          ("excluded",new object[]
                                          {businessAnalyticsReport
                                              .ExcludedDocuments});
    }
    catch(ArgumentException){businessAnalytics.Clear();businessAnalytics.Status.Text=BAT("range");}
    catch(Exception ex){businessAnalytics.Clear();businessAnalytics.Status.Text=ex.Message;
                       // An ArgumentException shows the range message; any other failure clears
                       // the dashboard and also copies the message into the currency status.
                       if(currencyReportStatus!=null)
                           currencyReportStatus.Text=ex.Message;}
    finally{businessAnalyticsRefreshing=false;}
}
/// <summary>
/// If any purchase order failed to load or has pending receipts, every incoming figure is shown as
/// unknown; otherwise outstanding quantities are summed per item over ordered or partial orders in
/// the selected warehouse.
/// </summary>
void BusinessAnalyticsIncoming(BusinessAnalyticsFilter filter)
{
    List<PurchaseOrder> orders=new PurchaseStore(ims).List();
    bool unknown=orders.Any(p=>p.LoadError!=""||p.HasPendingReceipts);
    Dictionary<int,decimal> incoming=orders.Where(p=>p.LoadError==""&&(p.Status=="ordered"||p.Status=="partial")
            &&(filter.WarehouseId==""||p.WarehouseId==filter.WarehouseId))
        .SelectMany(p=>p.Lines).Where(l=>l.ItemId>0)
        .GroupBy(l=>l.ItemId).ToDictionary(g=>g.Key,g=>g.Sum(l=>l.Outstanding));
    foreach(ListViewItem row in businessAnalytics.Stock.Items)
    {
        BusinessAnalyticsStock stock=row.Tag as BusinessAnalyticsStock;
        if(stock==null) continue;
        // Items with nothing on order get 0 from TryGetValue.
        decimal quantity; incoming.TryGetValue(stock.Item.Id,out quantity);
        row.SubItems[8].Text=unknown?BAT("unknown"):Qty(quantity);
        // The shortfall is shown only for the all-warehouse view with known figures: TargetGap 10
        // and incoming 4 give 6, while incoming 12 gives 0.
        row.SubItems[9].Text=filter.WarehouseId==""&&!unknown?Qty(Math.Max(0,stock.TargetGap-quantity)):"—";
    }
    if(unknown)businessAnalytics.Status.Text+=" "+BAT("poerror");
}

/// <summary>
/// Calls for any store other than the current one are ignored; the workspace is reapplied only
/// after a save, and currency, reports and clients are then refreshed in that order.
/// </summary>
internal void RefreshConfirmedWorkspaceCurrency(ImsStore store,bool workspaceSaved)
{
    if(!ReferenceEquals(store,ims))
        return;
    if(workspaceSaved)
        ApplyCompanyWorkspace();
    if(currencyBaseCode!=null)
        currencyBaseCode.Text=CurrencyLedger.BaseCurrency(ims);
    CurrencyRefresh();
    RefreshReports();
    RefreshClients();
}
void ReviewWorkspaceCurrency()
{
    CurrencyConfirmation.Review(this,ims);
}
/// <summary>
/// Facets other than sales, stock, customers and audit always return false.
/// </summary>
bool BusinessAnalyticsReadFacet(string facet)
{
    BusinessAnalyticsAccess a=BusinessAnalyticsPermissions();
    if(facet=="sales") return a.Sales; if(facet=="stock") return a.Stock;
    if(facet=="customers") return a.Customers; return facet=="audit"&&a.Audit;
}
void BusinessAnalyticsCopy(bool export)
{
    // Recheck right before disclosure; a role may have changed after binding.
    if(businessAnalytics==null || !BusinessAnalyticsReadFacet(businessAnalytics.CurrentFacet)
        || !EmployeeAccess.Has("data.export"))
    {RefreshBusinessAnalytics();return;}
    // An empty or missing table returns without copying or reporting anything.
    ListView source=businessAnalytics.SelectedTable;
    if(source==null || source.Items.Count==0) return;
    string facet=businessAnalytics.CurrentFacet;
    if(!export)
    {
        try{Clipboard.SetText(BusinessAnalyticsDashboard.SerializeTable(source,false));}
        catch(Exception ex){businessAnalytics.Status.Text=ex.Message;}
        return;
    }
    // The table is serialized before the save dialog opens, so the file holds the rows as they
    // were when export began.
    string text=BusinessAnalyticsDashboard.SerializeTable(source,true);
    using(SaveFileDialog dialog=new SaveFileDialog{Filter=BAT("csv"),FileName="Fabrikam Tools-report.csv",AddExtension=true,DefaultExt="csv",OverwritePrompt=true})
    {
        if(dialog.ShowDialog(this)!=DialogResult.OK)return;
        // Rights are checked again after the modal dialog closes, against the facet captured
        // before it opened, because roles can change while the dialog is up.
        if(!BusinessAnalyticsReadFacet(facet) || !EmployeeAccess.Has("data.export"))
        {RefreshBusinessAnalytics();return;}
        try
        {
            // The UTF8Encoding(true) argument writes a byte-order mark at the start of the CSV
            // file.
            File.WriteAllText(dialog.FileName,text,new UTF8Encoding(true));
            businessAnalytics.Status.Text=BAT("saved");
        }
        catch(Exception ex){businessAnalytics.Status.Text=ex.Message;}
    }
}
}
}
