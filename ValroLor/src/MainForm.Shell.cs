using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace ValroLor
{
    /// <summary>
    /// The main window's shell: the support entries of the Help menu with the optional
    /// diagnostics, the review of a crash recorded by an earlier run, and the catalogue download
    /// offer made once the window is shown.
    /// </summary>
    public partial class MainForm
    {
        private void BuildSupportHelp()
        {
            SupportHelpText.Register();
            supportContact = new ToolStripMenuItem { Name = "supportContact" };
            supportBug = new ToolStripMenuItem { Name = "supportBug" };
            supportTour = new ToolStripMenuItem { Name = "supportTour" };
            supportIllustrated = new ToolStripMenuItem { Name = "supportIllustrated" };
            supportContact.Click += delegate { OpenSupportPage("/contact"); };
            supportTour.Click += delegate { OpenSupportPage("/tour"); };
            supportIllustrated.Click += delegate { OpenSupportPage("/guide/windows"); };
            supportBug.Click += delegate
            {
                using (BugReportDialog dialog = new BugReportDialog(supportActions)) dialog.ShowDialog(this);
            };
            // The diagnostics supply the direct crash send that the report dialog offers, so they
            // are built before any crash is reviewed.
            BuildDiagnostics();
            InteractionBusy.Watch();
            readabilityHelp.DropDownItems.AddRange(new ToolStripItem[] { new ToolStripSeparator(), supportContact, supportBug, supportTour, supportIllustrated, new ToolStripSeparator(), diagnosticMenu });
            // A crash that ended an earlier run is offered for review once the window is up.
            Shown += delegate { CrashReports.Schedule(this, ReviewPendingCrash); };
        }

        private void OpenSupportPage(string suffix)
        {
            try { supportActions.Open(SupportHelpActions.Website(suffix)); }
            catch (Win32Exception) { Warn(L.T("support.openFailed")); }
            catch (InvalidOperationException) { Warn(L.T("support.openFailed")); }
        }

        private void ApplySupportHelpLanguage()
        {
            if (supportContact == null) return;
            supportContact.Text = L.T("support.contact");
            supportBug.Text = L.T("support.report");
            supportTour.Text = L.T("support.tour");
            supportIllustrated.Text = L.T("support.illustrated");
            if (diagnosticMenu != null) diagnosticMenu.Text = DiagnosticText.Title;
        }

        /// <summary>
        /// The catalogue download offer over the shown window. Main asks for it when the parts pack
        /// is missing; --deutz asks for it even when the pack is there, as a manual request. An
        /// offer that waits for the employee sign-in is left to the sign-in.
        /// </summary>
        internal void ShowCatalogueOffer(string[] args)
        {
            bool requested = args != null && Array.IndexOf(args, "--deutz") >= 0;
            if (IsDisposed || CatalogueDownload.DeferredForEmployee || (!requested && File.Exists(dataFile))) return;
            CatalogueDownload.OfferMissingOnce(Path.GetDirectoryName(Application.ExecutablePath), requested, this);
        }
    }
}
