/*
 * Exports the Deutz catalogue bundle to a folder the user picks, re-applies translated text to the
 * catalogue panel, and sets up optional desktop diagnostics. BuildDiagnostics creates the
 * diagnostics object and hooks up the menu and crash reporting straight away. Tab tracking and the
 * periodic timer are attached only once the form is first shown. Disposing the form releases both
 * the timer and the diagnostics object.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        private void ExportDeutzBundle(bool distributable)
        {
            try
            {
                // Any exception from these access checks or from the export below lands in the
                // catch, which shows the message in the panel note and through Warn.
                PlanAccess.Require("parts"); EmployeeAccess.Require("data.export");
                if (deutzCatalog == null) return;
                using (var dialog = new FolderBrowserDialog
                {
                    Description = L.T("dz.choose"),
                    ShowNewFolderButton = true
                })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    // The folder name joins the UTC time in yyyyMMdd-HHmmss form with the first
                    // six hex characters of a new GUID. Two exports started in the same second are
                    // therefore unlikely to collide.
                    var path=System.IO.Path.Combine(dialog.SelectedPath,"DEUTZ-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,6));
                    deutzCatalog.ExportBundle(path,distributable);
                    deutzActionNote.Text=L.F("dz.exported", path);
                }
            }
            catch(Exception ex)
            {
                deutzActionNote.Text=ex.Message;
                Warn(ex.Message);
            }
        }

        // Apply the translated strings to the catalogue panel.
        private void ApplyDeutzLanguage()
        {
            // Without the panel none of the labels below exist yet, so nothing is touched.
            if (deutzPanel == null) return;
            deutzTitle.Text=L.T("dz.title");
            deutzIntro.Text=L.T("dz.intro");
            deutzUnknown.Text=L.T("dz.unknown");
            deutzSearchPage.Text=L.T("dz.search");
            deutzSourcesPage.Text=L.T("dz.sources");
            deutzManagePage.Text=L.T("dz.manage");
            deutzQueryLabel.Text=L.T("dz.query");
            deutzFamilyLabel.Text=L.T("dz.family");
            deutzCandidates.Text=L.T("dz.candidates");
            deutzFind.Text=L.T("dz.find");
            deutzReload.Text=L.T("dz.refresh");
            deutzOpenSource.Text=L.T("dz.open");
            deutzOfficial.Text=L.T("dz.official");
            deutzImport.Text=L.T("dz.import");
            deutzExport.Text=L.T("dz.export");
            deutzPublish.Text=L.T("dz.publish");
            deutzAllowLocal.Text=L.T("dz.local");
            deutzManageNote.Text=L.T("dz.explain");
            deutzStock.Text=L.T("btnAddStock");
            deutzInvoice.Text=L.T("btnAddInv");
            SetColumns(deutzResults,"colNumber","colName","dz.state","dz.source");
            SetColumns(deutzSourceList,"dz.source","dz.access","dz.count","dz.scope");
            // Uses Has rather than Require, so missing rights only skip the refresh and show the
            // no-query note instead of raising.
            if(deutzLoaded && PlanAccess.Has("parts")&&EmployeeAccess.Has("data.read")){RefreshDeutzCoverage();RunDeutzSearch();}
            else deutzResultNote.Text=L.T("dz.noquery");
        }

        // ---------------- diagnostics
        // The menu opens its own dialog.
        private void BuildDiagnostics()
        {
            desktopDiagnostics = DesktopDiagnostics.ForApplication();
            diagnosticMenu = new ToolStripMenuItem { Name = "optionalDiagnostics",
                Text = DiagnosticText.Title };
            diagnosticMenu.Click += delegate
            {
                using (var dialog = new DiagnosticSettings(desktopDiagnostics)) dialog.ShowDialog(this);
            };
            // The crash callback needs desktopDiagnostics, so it is assigned only after that
            // object exists above.
            supportActions.DirectCrash = (summary) =>
                desktopDiagnostics.SendCrash(summary, true);
            Shown += delegate
            {
                // Quiet or non-interactive sessions return here, so neither tab tracking nor the
                // timer is ever attached.
                if (Quiet.On || !Environment.UserInteractive) return;
                mainTabs.SelectedIndexChanged += delegate
                {
                    // Tab switches while the form is hidden or during finder tour navigation are
                    // not recorded. Transit and Landed both count as Shipping, and unlisted tabs
                    // report nothing.
                    if (!Visible || finderTourNavigating) return;
                    var page = mainTabs.SelectedTab;
                    if (page == pgFinder) desktopDiagnostics.Opened(
                        DesktopDiagnostics.Area.Parts);
                    else if (page == pgInv) desktopDiagnostics.Opened(
                        DesktopDiagnostics.Area.Stock);
                    else if (page == pgSales) desktopDiagnostics.Opened(
                        DesktopDiagnostics.Area.Sales);
                    else if (page == pgClients) desktopDiagnostics.Opened(
                        DesktopDiagnostics.Area.Customers);
                    else if (page == pgPurchasing) desktopDiagnostics.Opened(
                        DesktopDiagnostics.Area.Purchasing);
                    else if (page == pgTransit || page == pgLanded)
                        desktopDiagnostics.Opened(
                        DesktopDiagnostics.Area.Shipping);
                    else if (page == pgRep) desktopDiagnostics.Opened(
                        DesktopDiagnostics.Area.Reports);
                };
                // 120000 ms, so the tick runs every two minutes.
                diagnosticTimer = new Timer { Interval = 120000 };
                diagnosticTimer.Tick += async delegate
                {
                    try
                    {
                        // Queued items are drained when any exist or when the user is not idle.
                        // The remote status check runs only when idle, on a worker thread via
                        // Task.Run.
                        if (desktopDiagnostics.HasQueued ||
                            !InteractionBusy.Idle) await desktopDiagnostics.Drain();
                        if (InteractionBusy.Idle) await Task.Run(
                            () => desktopDiagnostics.ApplyRemoteStatus(desktopDiagnostics.Check()));
                    }
                    catch { }
                };
                diagnosticTimer.Start();
            };
            Disposed += delegate
            {
                // The timer stays null when Shown never created it, as in quiet mode, hence the
                // check.
                if (diagnosticTimer != null) diagnosticTimer.Dispose();
                desktopDiagnostics.Dispose();
            };
        }
    }
}
