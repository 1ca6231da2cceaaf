/*
 * Reviews a pending crash report, sending it automatically when allowed and otherwise asking the
 * user through a modal bug-report dialog.
 */
using System;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        internal async void ReviewPendingCrash()
        {
            // Errors are swallowed because an async void method would otherwise rethrow them on
            // the UI context.
            try {
                string path = CrashReports.PendingPath;
                await CrashReports.ReviewAsync(path, async summary => {
                    if (desktopDiagnostics.CanAutoReport(path)) {
                        return await desktopDiagnostics.SendCrash(summary, false);
                    }
                    using (var dlg = new BugReportDialog(supportActions, summary)) {
                        dlg.ShowDialog(Form.ActiveForm ?? this);
                        // Reports false when the dialog leaves a retry pending.
                        return !dlg.RetryPending;
                    }
                });
            }
            catch (Exception) { }
        }

        enum GlobalSource { Part, Stock, Customer, Document }
    }
}
