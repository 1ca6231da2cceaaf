/*
 * Runs the trade-fair contact search in the main form. It turns the filter controls into a query,
 * runs a live search against the chosen fair editions on a BackgroundWorker, and shows the rows in
 * a ListView with a details pane and action buttons. The fair archive store is created on first
 * use from the loaded IMS project folder, and default editions whose ids are not yet stored are
 * added to it. The fields fairBusy, fairLiveMode, fairSavedMode and fairShown are shared by every
 * method, and fairLiveWorker marks the current run so that late progress from a replaced run is
 * dropped. After a state change, FairRenderResults rebuilds the list and keeps the selection by
 * exhibitor id, and FairUpdateActions works out again which buttons are enabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        // ---- International trade fair contacts --------------------------------
        FairEdition fairHotelEdition;
        /// <summary>
        /// Its RefreshAccess is called whenever plan access is re-evaluated, so the hotel view
        /// follows licence changes.
        /// </summary>
        FairHotelsView fairHotelsView;
        /// <summary>
        /// True while saved suppliers are listed. It picks the empty-list hint and sends shortlist
        /// toggles to the saved-supplier path. A live search sets it back to false.
        /// </summary>
        bool fairSavedMode;

        Panel fairEmptyPanel;
        ComboBox fairSupplierRole, fairEvidenceScope;
        Button fairEnrichButton;
        FairStore fairStore;
        /// <summary>
        /// fairBusy is true for the whole live run. fairRenderingResults makes FairPicked return
        /// null while the list is rebuilt, so selection events raised by Items.Clear never read
        /// half-built rows.
        /// </summary>
        bool fairBusy, fairLiveMode, fairRenderingResults;
        /// <summary>
        /// Volatile because the worker thread reads fairLiveCancelled through the cancel callback
        /// while the UI thread sets it.
        /// </summary>
        volatile bool fairClosing, fairLiveCancelled;
        /// <summary>
        /// The worker of the current live run, or null when idle. Progress handlers compare against
        /// it to ignore a run that was replaced, and a non-null value shows the cancel button.
        /// </summary>
        BackgroundWorker fairLiveWorker;
        /// <summary>
        /// The last finished live report. The sources button and the live status button only work
        /// while it is set.
        /// </summary>
        FairLiveReport fairLiveReport;
        ProgressBar fairLiveProgress;
        /// <summary>
        /// While a catalog refresh is running, these cached entries are listed in place of a fresh
        /// catalog read.
        /// </summary>
        List<FairCatalogEntry> fairCatalogEntries;
        bool fairCatalogBusy;
        CheckedListBox fairBrands;
        TextBox fairCustomBrands, fairCountry, fairCategory, fairWords, fairDetails;
        DateTimePicker fairFrom, fairTo;
        CheckBox fairUpcoming, fairPossible, fairAllBrands, fairShortlistOnly;
        ComboBox fairEditionPicker;
        Label fairEmptyHint;
        Button fairCatalogRefreshButton;
        Button fairHotelButton;
        Label fairIntro, fairWordsLabel;
        Label fairStatus;
        Button fairLiveButton, fairDirectoryButton, fairCancelButton, fairLiveStatusButton;
        Button fairSearchButton, fairSourcesButton, fairUpdateButton, fairProfileButton, fairShortlistButton, fairExportButton, fairSupplierButton, fairChangesButton;
        ListView fairResults;

        // The fair archive shares the loaded project's local IMS data boundary.
        bool FairEnsureStore()
        {
            // The store is created once. Later calls return at once without checking the IMS state
            // again.
            if (fairStore != null) return true;
            try
            {
                // These throws sit inside the try, so a missing or unloaded project shows up in
                // the status label through FairFail and the method returns false.
                if (ims == null) throw new InvalidOperationException(L.T("docNoIms"));
                if (!ims.Loaded) throw new InvalidOperationException(L.T("imsNotLoaded"));
                fairStore = new FairStore(System.IO.Path.Combine(ims.Folder, "TradeFairs"), ims.ReadOnly);
                // New default editions are written only when the project is writable and both the
                // plan and the employee allow trade-fair writes. Otherwise the store opens without
                // seeding.
                if (!ims.ReadOnly && ims.Loaded && PlanAccess.Has("tradefairs") && EmployeeAccess.Has("tradefairs.write"))
                {
                    // Ids are compared ordinally, so ids that differ only in case count as
                    // different editions.
                    var existingIds = new HashSet<string>(fairStore.Editions().Select(e => e.Id), StringComparer.Ordinal);
                    // Add future official editions without resetting locally updated shows.
                    fairStore.SaveEditionsMetadata(FairSources.DefaultEditions().Where(edition => !existingIds.Contains(edition.Id)).ToList());
                }
                return true;
            }
            catch (Exception ex)
            {
                FairFail(ex);
                return false;
            }
        }
        void FairFail(Exception ex)
        {
            // Completion and catch paths may run after the form has started to close, so the
            // method returns rather than touch a disposed label.
            if (fairClosing || fairStatus == null || fairStatus.IsDisposed) return;
            fairStatus.ForeColor = Color.Firebrick;
            fairStatus.Text = L.F("fairError", ex.Message);
        }
        void FairMessage(string text)
        {
            fairStatus.ForeColor = SystemColors.ControlText;
            fairStatus.Text = text;
        }
        bool FairRequirePremium()
        {
            // Both the plan feature and the employee read right are needed. On failure the user
            // sees the reason in the status line.
            if (PlanAccess.Has("tradefairs") && EmployeeAccess.Has("tradefairs.read")) return true;
            FairMessage(L.T("fairPremiumRequired"));
            return false;
        }
        void FairRefreshPlanAccess()
        {
            // A plan change can arrive while the form is closing or before the tab is built, so
            // the method stops if the intro label is missing or disposed.
            if (fairClosing || fairIntro == null || fairIntro.IsDisposed) return;
            bool premium = PlanAccess.Has("tradefairs");
            fairIntro.Text = premium ? L.T("fairLiveIntro") + " " + L.T("fairLicenseInternet") : L.T("fairPremiumNotice");
            // If access is lost during a live run, cancellation is only flagged. The worker stops
            // when it next polls the flag, and in live mode the rows shown so far are cleared at
            // once.
            if ((!premium || !EmployeeAccess.Has("tradefairs.read")) && fairLiveWorker != null)
            {
                fairLiveCancelled = true;
                if (fairLiveMode)
                {
                    fairShown.Clear();
                    fairLiveReport = null;
                    fairLiveProgress.Visible = false;
                    FairRenderResults();
                }
            }
            if (fairHotelsView != null) fairHotelsView.RefreshAccess();
            FairUpdateActions();
        }
        FairSearchQuery FairQuery()
        {
            // Checked brands are combined with custom brands split on commas, semicolons and line
            // breaks. For example "Acme, ;Beta" gives "Acme", " " and "Beta". The blank piece
            // trims to "" and is filtered out, leaving Acme and Beta.
            var brands = fairBrands.CheckedItems.Cast<string>().ToList();
            brands.AddRange(fairCustomBrands.Text.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => v.Trim()).Where(v => v != ""));
            // Brands are de-duplicated without regard to case, so "ACME" and "acme" keep only the
            // first. Dates are sent in invariant yyyy-MM-dd form only when a picker's checkbox is
            // ticked, otherwise as "". The shortlist filter never applies in live mode.
            return new FairSearchQuery
            {
                EditionId = FairSelectedEditionId(),
                Brands = brands.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                Country = fairCountry.Text.Trim(),
                Category = fairCategory.Text.Trim(),
                Text = fairWords.Text.Trim(),
                FromDate = fairFrom.Checked ? fairFrom.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "",
                ToDate = fairTo.Checked ? fairTo.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "",
                UpcomingOnly = fairUpcoming.Checked,
                IncludePossible = fairPossible.Checked,
                AllBrands = fairAllBrands.Checked,
                OnlyShortlist = fairShortlistOnly.Checked && !fairLiveMode,
                Limit = 500,
                SupplierRole = FairFilterValue(fairSupplierRole),
                EvidenceScope = FairFilterValue(fairEvidenceScope)
            };
        }
        /// <summary>
        /// Plain searches always use the indexed archive. FairToggleShortlist calls this to refresh
        /// the rows after it changes the shortlist.
        /// </summary>
        void FairSearch()
        {
            FairSearchIndexed();
        }

        void FairSearchLive()
        {
            // Only one live run at a time. A call while busy or closing is ignored.
            if (fairBusy || fairClosing) return;
            if (!FairRequirePremium()) return;
            // Live results leave saved mode and the shortlist filter.
            fairSavedMode = false;
            fairSavedRows.Clear();
            fairShortlistOnly.Checked = false;
            FairSearchQuery query = FairQuery();
            // Set again here because FairQuery reads fairLiveMode, which may still be false when
            // coming from indexed or saved mode.
            query.OnlyShortlist = false;
            // Country and dates alone are too broad. At least one brand, free text or category is
            // needed.
            if (query.Brands.Count == 0 && string.IsNullOrWhiteSpace(query.Text) && string.IsNullOrWhiteSpace(query.Category))
            { FairMessage(L.T("fairLiveNeedsQuery")); return; }
            // Checked only when both bounds are set, and only the date parts are compared.
            if (fairFrom.Checked && fairTo.Checked && fairFrom.Value.Date > fairTo.Value.Date)
            { FairMessage(L.T("fairInvalidDates")); return; }
            List<FairEdition> editions;
            try
            {
                // With no store open, the built-in edition list is searched. A live search
                // therefore works even when no project archive has been opened.
                editions = fairStore == null ? FairSources.DefaultEditions() : fairStore.Editions();
                // A permission status is mutable project data; only a current permission counts.
                if (fairStore != null)
                    foreach (FairEdition edition in editions)
                        if (edition.PermissionStatus == "permitted" && !fairStore.PermissionCurrent(edition))
                            edition.PermissionStatus = "unverified";
                string selectedEdition = FairSelectedEditionId();
                // An empty selection means every edition is searched.
                if (selectedEdition != "") editions = editions.Where(e => e.Id == selectedEdition).ToList();
            }
            catch (Exception ex) { FairFail(ex); return; }
            // State is set before the worker starts. fairShown gets a new empty list so the first
            // render clears the previous rows.
            fairLiveMode = true;
            fairLiveCancelled = false;
            fairLiveReport = null;
            fairShown = new List<FairResult>();
            fairBusy = true;
            BackgroundWorker worker = new BackgroundWorker();
            // Kept so the handlers below can tell whether they still belong to the current run.
            fairLiveWorker = worker;
            FairRenderResults();
            FairMessage(L.T("fairLiveSearching"));
            FairUpdateActions();
            fairLiveProgress.Value = 0;
            // Math.Max keeps Maximum at 1 or more. With zero editions the bar reads 0 of 1 rather
            // than having a zero range.
            fairLiveProgress.Maximum = Math.Max(1, editions.Count);
            fairLiveProgress.Visible = true;
            // Captured by the ProgressChanged handler and updated there, so the status line keeps
            // the last source message between count updates.
            int totalSources = editions.Count;
            string sourceMessage = "";
            worker.WorkerReportsProgress = true;
            // Raised on the UI thread. Updates are dropped when the form is closing, the run was
            // cancelled or replaced, or access has been revoked.
            worker.ProgressChanged += (s, e) =>
            {
                if (fairClosing || IsDisposed || !fairBusy || fairLiveCancelled || fairLiveWorker != worker ||
                    !PlanAccess.Has("tradefairs") || !EmployeeAccess.Has("tradefairs.read"))
                    return;
                // The worker sends two kinds of payload: a FairLiveUpdate with counts and results,
                // or a plain string source message.
                FairLiveUpdate update = e.UserState as FairLiveUpdate;
                if (update != null)
                {
                    totalSources = update.Total;
                    fairLiveProgress.Maximum = Math.Max(1, totalSources);
                    // ProgressBar throws when Value exceeds Maximum, so Completed is clamped. For
                    // example, 7 done of 5 total shows 5.
                    fairLiveProgress.Value = Math.Min(fairLiveProgress.Maximum, update.Completed);
                    fairShown = update.Results;
                    FairRenderResults();
                }
                else sourceMessage = e.UserState as string ?? "";
                FairMessage(L.F("fairLiveProgress", fairLiveProgress.Value, totalSources, fairShown.Count) + "  " + sourceMessage);
            };
            // Runs on a pool thread. It uses only the captured query and editions and reports back
            // through ReportProgress, never touching controls directly.
            worker.DoWork += delegate (object s, DoWorkEventArgs e)
            {
                // Cancellation is cooperative: FairLive.Search polls this lambda, which reads the
                // volatile flag.
                e.Result = FairLive.Search(query, editions, () => fairLiveCancelled,
                    delegate (string message) { worker.ReportProgress(0, message); },
                    delegate (int done, int total, List<FairResult> results)
                    {
                        worker.ReportProgress(0, new FairLiveUpdate { Completed = done, Total = total, Results = results });
                    });
            };
            worker.RunWorkerCompleted += (s, e) =>
            {
                // Busy state and the worker reference are cleared first, so they reset even when
                // the form is closing.
                fairBusy = false;
                fairLiveWorker = null;
                worker.Dispose();
                // After close, only the store is released. No controls are updated.
                if (fairClosing || IsDisposed) { FairDisposeStore(); return; }
                fairLiveProgress.Visible = false;
                // RunWorkerCompletedEventArgs.Result throws when Error is set, so the error branch
                // must come first.
                if (e.Error != null) FairFail(e.Error);
                else FairApplyLiveReport((FairLiveReport)e.Result);
                FairUpdateActions();
            };
            worker.RunWorkerAsync();
        }

        void FairApplyLiveReport(FairLiveReport result)
        {
            // Access may have been revoked during the run. In that case the report is discarded
            // and the rows are left unchanged.
            if (!FairRequirePremium()) return;
            fairSavedMode = false;
            fairLiveMode = true;
            fairLiveReport = result;
            fairShortlistOnly.Checked = false;
            fairShown = result.Results ?? new List<FairResult>();
            FairRefreshSavedFlags();
            FairRenderResults();
            // A source counts as queried only if its status is "searched" or "partial".
            int queriedSources = result.Sources.Count(s => s.Status == "searched" || s.Status == "partial");
            // Precedence is cancelled first, then the result count, then "unavailable" when no
            // source was searched or partially searched, and otherwise "no match".
            string summary = result.Cancelled ? L.F("fairLiveStopped", fairShown.Count) :
                fairShown.Count > 0 ? L.F("fairLiveCount", fairShown.Count) : queriedSources == 0 ? L.T("fairLiveUnavailable") : L.T("fairLiveNoMatch");
            FairMessage(summary + " " + L.F("fairLiveStamp", result.QueriedUtc, result.RequestCount) +
                (result.Limited ? " " + L.T("fairLiveLimited") : ""));
        }

        /// <summary>
        /// Static, so it can build the text without a form instance. Each source gets a blank line,
        /// a "name [id] — status" line, its message and its directory URL.
        /// </summary>
        internal static string FairLiveSourcesText(FairLiveReport result)
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.AppendLine(L.F("fairLiveStamp", result.QueriedUtc, result.RequestCount));
            text.AppendLine(L.T("fairLiveScope"));
            foreach (FairLiveSourceStatus status in result.Sources)
            {
                text.AppendLine();
                // The status text is looked up through the "fairLiveStatus_" key prefix plus the
                // raw status code.
                text.AppendLine(status.Fair + " [" + status.EditionId + "] — " + L.T("fairLiveStatus_" + status.Status));
                text.AppendLine(status.Message);
                text.AppendLine(status.DirectoryUrl);
            }
            return text.ToString();
        }

        void FairShowLiveSources()
        {
            // Not shown during a run, because the report is not complete until the run ends.
            if (fairLiveReport == null || fairBusy) return;
            FairShowSourceDialog(fairLiveReport, L.T("fairLiveSources"), L.T("fairLiveScope"));
        }

        /// <summary>
        /// Lists official exhibitor directories without querying them. Every entry is marked
        /// not_queried and carries its dates, directory status and any catalog note.
        /// </summary>
        FairLiveReport FairOfficialDirectoryReport()
        {
            var report = new FairLiveReport();
            FairSearchQuery query = FairQuery();
            // During a catalog refresh the cached entries are used instead of reading the catalog
            // again.
            foreach (FairCatalogEntry entry in fairCatalogBusy && fairCatalogEntries != null ? fairCatalogEntries : FairDirectoryCatalog.Entries(fairStore))
            {
                FairEdition edition = entry.Edition;
                string directory = FairCatalogDirectoryUrl(query, entry);
                // Entries that yield no directory URL for this query are left out of the dialog.
                if (directory.Length == 0) continue;
                report.Sources.Add(new FairLiveSourceStatus
                {
                    EditionId = edition.Id,
                    Fair = edition.Fair + " " + edition.Year.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Status = "not_queried",
                    DirectoryUrl = directory,
                    Message = L.T("fairDates") + ": " + FairDates(edition) + "\r\n" +
                        L.T("fairDirectoryStatus") + ": " + L.T("fairDirectory_" + FairSources.DirectoryStatus(edition)) + "\r\n" +
                        L.T("fairOfficialUnqueried") + (string.IsNullOrEmpty(entry.Note) ? "" : "\r\n" + entry.Note)
                });
            }
            return report;
        }

        void FairShowOfficialDirectories()
        {
            // Allowed when idle, or when the only busy work is a catalog refresh.
            if (fairBusy && !fairCatalogBusy) return;
            FairShowSourceDialog(FairOfficialDirectoryReport(), L.T("fairOfficialDirectories"), L.T("fairOfficialNotice"));
        }

        void FairShowSourceDialog(FairLiveReport report, string caption, string notice)
        {
            // The using block disposes the dialog and its child controls once the modal ShowDialog
            // returns.
            using (Form dialog = new Form { Text = caption, Width = 940, Height = 580,
                    StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, Font = Font })
            {
                ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details,
                    FullRowSelect = true, GridLines = true, HideSelection = false };
                list.Columns.Add(L.T("fairEvent"), 240);
                list.Columns.Add(L.T("fairLiveSourceStatus"), 230);
                list.Columns.Add(L.T("fairSource"), 400);
                TextBox details = new TextBox { Dock = DockStyle.Bottom, Height = 130, Multiline = true,
                    ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White };
                Label label = new Label { Dock = DockStyle.Top, Height = 70, Text = notice,
                    UseMnemonic = false };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom,
                    AutoSize = true, WrapContents = true };
                Button open = FairButton(buttons);
                open.Text = L.T("fairOpenDirectory");
                // Stays disabled until a source whose URL passes FairIsSafeUrl is selected.
                open.Enabled = false;
                Button close = FairButton(buttons);
                close.Text = L.T("btnClose");
                close.Click += delegate { dialog.Close(); };
                // Shared by the selection, button and double-click handlers to read the selected
                // source from the item Tag.
                Func<FairLiveSourceStatus> picked = delegate
                { return list.SelectedItems.Count == 0 ? null : list.SelectedItems[0].Tag as FairLiveSourceStatus; };
                list.SelectedIndexChanged += delegate
                {
                    FairLiveSourceStatus status = picked();
                    details.Text = status == null ? "" : status.Message + "\r\n\r\n" + status.DirectoryUrl;
                    open.Enabled = status != null && FairIsSafeUrl(status.DirectoryUrl);
                };
                open.Click += delegate
                { FairLiveSourceStatus status = picked(); if (status != null) FairOpenUrl(status.DirectoryUrl); };
                // Double-click ignores the button state, but FairOpenUrl checks the URL itself
                // before opening it.
                list.DoubleClick += delegate
                { FairLiveSourceStatus status = picked(); if (status != null) FairOpenUrl(status.DirectoryUrl); };
                foreach (FairLiveSourceStatus source in report.Sources)
                {
                    ListViewItem item = new ListViewItem(new[] { source.Fair + " [" + source.EditionId + "]",
                        L.T("fairLiveStatus_" + source.Status), source.DirectoryUrl }) { Tag = source };
                    list.Items.Add(item);
                }
                if (list.Items.Count > 0) list.Items[0].Selected = true;
                // WinForms docks the last-added control first. The top label, the button bar and
                // the details box take their edges, and the list added first fills the space left
                // over.
                dialog.Controls.Add(list);
                dialog.Controls.Add(details);
                dialog.Controls.Add(buttons);
                dialog.Controls.Add(label);
                Quiet.Place(dialog, this);
                dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// With no start and no end date it shows a localized "to be announced". With no end date,
        /// or an end equal to the start, only the start is shown. Otherwise it shows "start - end".
        /// </summary>
        static string FairDates(FairEdition edition)
        {
            if (string.IsNullOrEmpty(edition.StartDate) && string.IsNullOrEmpty(edition.EndDate))
                return PlanText("Dates to be announced", "Dates à annoncer", "Fechas por anunciar", "Termine werden bekannt gegeben", "日期待公布");
            return (edition.StartDate ?? "") + (string.IsNullOrEmpty(edition.EndDate) || edition.EndDate == edition.StartDate ? "" : " - " + edition.EndDate);
        }
        /// <summary>
        /// An empty relation is shown as "possible".
        /// </summary>
        static string FairRelation(string value) { return L.T("fairRel_" + (string.IsNullOrEmpty(value) ? "possible" : value)); }
        /// <summary>
        /// Translated relation labels are de-duplicated after translation and joined with commas.
        /// </summary>
        static string FairRelationship(IEnumerable<FairBrandClaim> claims)
        { return string.Join(", ", claims.Select(c => FairRelation(c.Relation)).Distinct().ToArray()); }
        static string FairValue(string value) { return string.IsNullOrEmpty(value) ? L.T("fairNotPublished") : value; }
        void FairRenderResults()
        {
            // The selected exhibitor id is remembered before the list is cleared, and the row with
            // that id is selected again after the rebuild.
            string selectedId = FairPicked() == null ? "" : FairPicked().Exhibitor.Id;
            fairRenderingResults = true;
            fairResults.BeginUpdate();
            try
            {
                fairResults.Items.Clear();
                foreach (FairResult r in fairShown)
                {
                    FairExhibitor e = r.Exhibitor;
                    // Twelve cells per row in the column order of fairResults. Shortlisted rows
                    // get a star prefix on the name.
                    string[] items = new[] { (r.Shortlisted ? "★ " : "") + e.Name, FairValue(FairProductSummary(e)), r.Edition.Fair + " " + r.Edition.Year,
                    FairValue(e.Hall), FairValue(e.Stand), string.Join(", ", r.Matches.Select(c => c.Brand).Distinct().ToArray()),
                    string.Join(", ", e.Products.Select(p => L.T("fairScope_" + p.Scope)).Distinct().ToArray()) + " | " + e.ProfileUrl,
                    string.Join(", ", e.SupplierRoles.Select(v => L.T("fairRole_" + v.Role)).Concat(new[] { FairRelationship(r.Matches) }).Where(v => v.Length > 0).Distinct().ToArray()),
                    e.Country, FairDates(r.Edition), e.Section, e.VerifiedUtc };
                    ListViewItem li = new ListViewItem(items) { Tag = r, ToolTipText = e.Name + "\r\n" + e.ProfileUrl + "\r\n" + L.T("fairEvidenceHint") };
                    fairResults.Items.Add(li);
                    if (e.Id == selectedId) li.Selected = true;
                }
            }
            finally
            {
                fairResults.EndUpdate();
                fairRenderingResults = false;
            }
            // The hint and panel logic runs only once the empty-state panel has been built.
            if (fairEmptyHint != null)
            {
                fairEmptyHint.Text = fairSavedMode
                    ? PlanText("No saved suppliers match the current filters. Save a live result or adjust the brand, edition and date filters.", "Aucun fournisseur enregistré ne correspond aux filtres. Enregistrez un résultat ou ajustez les filtres de marque, d’édition et de date.", "Ningún proveedor guardado coincide. Guarde un resultado o ajuste los filtros de marca, edición y fecha.", "Keine gespeicherten Lieferanten passen zu den Filtern. Ergebnis speichern oder Marken-, Ausgabe- und Datumsfilter anpassen.", "没有符合当前筛选条件的已保存供应商。请保存实时结果，或调整品牌、届次和日期筛选条件。")
                    : L.T(fairBusy && !fairCatalogBusy ? "fairSearchingHint" : "fairEmptyState");
                // Idle indexed mode overrides both texts above with its own empty hint.
                if (!fairSavedMode && !fairLiveMode && !fairBusy)
                    fairEmptyHint.Text = L.T("fairIndexedEmpty");
                // Exactly one of the list and the empty panel is visible, depending on whether any
                // rows are shown.
                fairResults.Visible = fairShown.Count > 0;
                fairEmptyPanel.Visible = fairShown.Count == 0;
                RefreshFairFirstStep();
                if (fairEmptyPanel.Visible) fairEmptyPanel.BringToFront();
            }
            // Details are refreshed last, and that in turn re-evaluates the action buttons.
            FairShowDetails();
        }

        FairResult FairPicked()
        {
            // Returns null while closing, during a rebuild, or before the list control has a live
            // handle. Otherwise it returns the Tag of the first selected row.
            if (fairClosing || fairRenderingResults || fairResults == null || fairResults.IsDisposed ||
                fairResults.Disposing || !fairResults.IsHandleCreated) return null;
            foreach (ListViewItem item in fairResults.Items)
                if (item != null && item.Selected) return item.Tag as FairResult;
            return null;
        }
        /// <summary>
        /// This overload gives the full text, including contact fields and completeness.
        /// </summary>
        internal static string FairDetailsText(FairResult r) { return FairDetailsText(r, false); }
        /// <summary>
        /// The live form leaves out email, phone, address and completeness notes.
        /// </summary>
        static string FairDetailsText(FairResult r, bool live)
        {
            FairExhibitor e = r.Exhibitor;
            FairEdition edition = r.Edition;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Every value goes through FairValue, so empty fields read "not published" instead of
            // being blank.
            Action<string, string> add = (key, value) => sb.AppendLine(L.T(key) + ": " + FairValue(value));
            add("fairCompany", e.Name);
            add("fairCountry", e.Country);
            add("fairWebsite", e.Website);
            if (!live)
            {
                add("fairEmail", e.Email);
                add("fairPhone", e.Phone);
                add("fairAddress", e.Address);
            }
            add("fairProducts", e.Categories);
            add("fairEvent", edition.Fair + " " + edition.Year);
            add("fairDates", FairDates(edition));
            add("fairEventPlace", edition.City + (edition.Country == "" ? "" : ", " + edition.Country));
            add("fairHall", e.Hall);
            add("fairStand", e.Stand);
            add("fairSection", e.Section);
            add("fairAttendance", L.T("fairAttendance_" + e.Attendance));
            add("fairOfficialProfile", e.ProfileUrl);
            add("fairSource", e.SourceUrl);
            add("fairVerified", e.VerifiedUtc);
            if (!live) add("fairCompleteness", L.T("fairComplete_" + edition.Completeness));
            add("fairDirectoryStatus", L.T("fairDirectory_" + FairSources.DirectoryStatus(edition)));

            sb.AppendLine(); sb.AppendLine(L.T("fairBrandEvidence"));
            foreach (FairBrandClaim c in e.Brands)
            {
                sb.AppendLine(c.Brand + " — " + FairRelation(c.Relation));
                add("fairEvidence", c.EvidenceText);
                add("fairEvidenceUrl", c.EvidenceUrl);
                add("fairVerified", c.VerifiedUtc);
            }
            sb.AppendLine(); sb.AppendLine(L.T("fairEvidenceHint"));
            sb.AppendLine(); sb.AppendLine(FairProductEvidenceText(e));
            // An ordinal comparison works here because fixed-width yyyy-MM-dd strings sort in date
            // order, so the edition is marked historical once its end date is before today.
            if (!string.IsNullOrEmpty(edition.EndDate) && string.CompareOrdinal(edition.EndDate, DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) < 0)
                sb.AppendLine(L.T("fairHistorical"));
            if (!live && edition.Completeness != "complete") sb.AppendLine(L.T("fairIncomplete"));
            return sb.ToString();
        }
        void FairShowDetails()
        {
            FairResult r = FairPicked();
            // With no selection the pane shows a prompt. In live mode with a report, it adds a
            // hint pointing to the source details.
            fairDetails.Text = r == null ? L.T("fairPickRow") + (fairLiveMode && fairLiveReport != null ? "\r\n\r\n" + L.T("fairSourceDetailsHint") : "") : FairDetailsText(r, fairLiveMode);
            FairAppendSavedDetails(r);
            // Moves the caret to the start so the pane opens scrolled to the top.
            fairDetails.SelectionStart = 0; fairDetails.SelectionLength = 0; fairDetails.ScrollToCaret();
            FairUpdateActions();
        }
        internal static bool FairIsSafeUrl(string url)
        {
            Uri uri;
            // Accepts only absolute https URIs that have a host and no user info. Plain http,
            // relative paths and URIs with embedded credentials are refused.
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && uri.Scheme == Uri.UriSchemeHttps && !string.IsNullOrEmpty(uri.Host) && string.IsNullOrEmpty(uri.UserInfo);
        }
        void FairOpenUrl(string url)
        {
            if (!FairIsSafeUrl(url)) { FairMessage(L.T("fairUnsafeUrl")); return; }
            // The URL is passed to the shell in its canonical AbsoluteUri form rather than the raw
            // string.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(new Uri(url, UriKind.Absolute).AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception ex) { FairFail(ex); }
        }
        void FairUpdateActions()
        {
            FairResult r = FairPicked();
            bool premium = PlanAccess.Has("tradefairs") && EmployeeAccess.Has("tradefairs.read");
            bool selectedReadable = r != null && !fairBusy && premium;
            bool saveReady = ims != null && ims.Loaded && !ims.ReadOnly;
            bool writeAllowed = EmployeeAccess.Has("tradefairs.write");
            // Returns before touching any button when the fair controls have not been built yet.
            if (fairProfileButton == null) return;
            // r cannot be null here, because selectedReadable is true only when a row is picked.
            fairProfileButton.Enabled = selectedReadable && FairIsSafeUrl(r.Exhibitor.ProfileUrl);
            fairLiveStatusButton.Visible = fairLiveMode && fairLiveReport != null;
            fairLiveStatusButton.Enabled = !fairBusy;
            fairShortlistButton.Enabled = selectedReadable && saveReady && premium && writeAllowed;
            fairSupplierButton.Enabled = selectedReadable && saveReady && premium && writeAllowed;
            fairShortlistButton.Text = L.T(r != null && r.Shortlisted ? "fairRemoveShortlist" : "fairSaveShortlist");
            fairExportButton.Enabled = !fairBusy && fairShown.Count > 0 && premium;
            fairExportButton.Text = L.T(fairLiveMode ? "fairExportSession" : "fairExport");
            fairShortlistOnly.Enabled = !fairLiveMode && !fairBusy;
            fairWordsLabel.Text = L.T("fairUnifiedSearch");
            // The enrich button is optional, and it also needs the exhibitor to list a website.
            if (fairEnrichButton != null) fairEnrichButton.Enabled = selectedReadable && saveReady && premium && writeAllowed && !string.IsNullOrWhiteSpace(r.Exhibitor.Website);
            fairLiveButton.Enabled = !fairBusy && premium;
            fairSearchButton.Enabled = fairSourcesButton.Enabled = fairChangesButton.Enabled = !fairBusy && premium;
            // The directory list and edition picker stay usable while only a catalog refresh is
            // running.
            fairDirectoryButton.Enabled = !fairBusy || fairCatalogBusy;
            fairEditionPicker.Enabled = !fairBusy || fairCatalogBusy;
            fairCatalogRefreshButton.Enabled = !fairBusy && saveReady;
            // Shown while a worker reference exists, and enabled until cancellation has been
            // requested.
            fairCancelButton.Visible = fairLiveWorker != null;
            fairCancelButton.Enabled = fairLiveWorker != null && !fairLiveCancelled;
            fairUpdateButton.Enabled = !fairBusy && saveReady && premium && writeAllowed;
            fairHotelButton.Enabled = !fairBusy && fairHotelEdition != null && FairHotels.Allowed;
            // ---- Local-only mode (saved suppliers) ----------------------------
            FairApplySavedActions(selectedReadable, saveReady, premium, writeAllowed);
            UpdateRfqFairButton(premium, saveReady, writeAllowed);
            RefreshFairFirstStep();
        }
        void FairToggleShortlist()
        {
            // Needs a picked row, no running work and read access. Otherwise it does nothing,
            // apart from the access message.
            FairResult r = FairPicked(); if (r == null || fairBusy || !FairRequirePremium()) return;
            try
            {
                // Live rows, saved mode and rows already saved go through the saved-supplier path.
                // Only indexed archive rows change the store shortlist.
                if (fairLiveMode || fairSavedMode || fairSavedRows.ContainsKey(r))
                    FairToggleSavedSupplier(r);
                else if (FairEnsureStore())
                {
                    // The project guard runs before the write, then the indexed search runs again
                    // so the star and sort reflect the new shortlist state.
                    ims.Guard();
                    fairStore.SetShortlist(r.Exhibitor.Id, !r.Shortlisted); FairSearch();
                }
            }
            catch (Exception ex) { FairFail(ex); }
        }
    }
}
