/*
 * Builds and runs the opportunity-search parts of the main form. It covers the import-market tab
 * layout, localized captions, button enabling, and the search, verify, document-reading,
 * part-matching and save actions on procurement notices. Long reads go through
 * OpportunityWorkWithFailure, which runs the supplied work on a BackgroundWorker and stamps each
 * run with an incremented oppGeneration. It then calls apply on the UI thread only while that run
 * is current and access still holds. Results land in shared fields such as oppNotices,
 * oppSavedNotices and oppLastReport, and OpportunityRender filters them into oppResults by view
 * tab, profile and eligibility. Most actions finish with OpportunityUpdateActions, which
 * recomputes enabled buttons from access, the busy flag, the active tab and the selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.OleDb;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Timers;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Data.Common;
using System.Security;
using Microsoft.Web.WebView2.Core;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Lays out the market tab as four stacked rows: the explanatory label, the query fields
        /// with download, CSV and save buttons, the saved/current mode switches, and the results
        /// list.
        /// </summary>
        private void OpportunityBuildMarket(TabPage page) {
            TableLayoutPanel root = new TableLayoutPanel {
                Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Only this last row is percent-sized, so the ListView takes all height left after the
            // three auto-sized rows.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.Controls.Add(new Label {
                AutoSize = true, Dock = DockStyle.Fill, MaximumSize = new Size(1100, 0),
                Padding = new Padding(6),
                Text = "Brazil import market · Comex Stat / MDIC\n" +
                       "Official NCM categories, USD FOB, statistical quantities and net kg. This is import context, not brand share or total domestic demand. Annual downloads are streamed and may take several minutes. Quantity units must be checked in the official NCM_UNIDADE dictionary. No calibrated total-market estimate is available."
            }, 0, 0);
            FlowLayoutPanel query = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            oppYear = new NumericUpDown { Minimum = 1997, Maximum = DateTime.Today.Year, Value = DateTime.Today.Year };
            oppMonthFrom = new NumericUpDown { Minimum = 1, Maximum = 12, Value = 1 };
            // Defaults to the previous month, clamped so January gives 1 instead of 0; in March,
            // for example, the range is months 1 to 2.
            oppMonthTo = new NumericUpDown { Minimum = 1, Maximum = 12, Value = Math.Max(1, DateTime.Today.Month - 1) };
            // Eight characters covers the longest prefix the field label allows; the default is a
            // four-digit prefix.
            oppNcm = new TextBox { Text = "8409", MaxLength = 8 };
            oppPartner = new TextBox { MaxLength = 3 };
            OppField(query, "Year", oppYear, 75);
            OppField(query, "From month", oppMonthFrom, 90);
            OppField(query, "To month", oppMonthTo, 90);
            OppField(query, "NCM prefix (2–8 digits)", oppNcm, 175);
            OppField(query, "Origin country code (optional)", oppPartner, 180);
            // The download and CSV buttons share one loader and differ only by the boolean passed
            // to OpportunityLoadMarket.
            oppDownload = OppButton("opportunityComexDownload", delegate { OpportunityLoadMarket(false); });
            oppCsv = OppButton("opportunityComexCsv", delegate { OpportunityLoadMarket(true); });
            oppSaveMarket = OppButton("opportunityComexSave", delegate { OpportunitySaveMarket(); });
            query.Controls.AddRange(new Control[] { oppDownload, oppCsv, oppSaveMarket });
            root.Controls.Add(query, 0, 1);
            FlowLayoutPanel modes = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
            oppLoadSavedMarket = OppButton("opportunityLoadSavedMarket", delegate { OpportunityLoadSavedMarket(); });
            oppCurrentMarket = OppButton("opportunityCurrentMarket", delegate {
                // Switching back is ignored without access or while a background job runs, so the
                // list cannot be redrawn mid-operation.
                if (!OpportunityAllowed || oppBusy) return;
                oppShowSavedMarket = false;
                OpportunityRenderMarket();
                // Shows the summary of the last downloaded report, or a localized empty notice
                // when none is loaded.
                OpportunityMessage(oppMarketReport == null ? OT("currentMarketEmpty") : oppMarketReport.Summary);
            });
            // UseMnemonic is off so an ampersand in translated text is drawn literally instead of
            // becoming an access-key underline.
            oppMarketMode = new Label { AutoSize = true, MaximumSize = new Size(ReadableMinimumWidth, 0),
                Margin = new Padding(8, 8, 4, 4), UseMnemonic = false };
            modes.Controls.AddRange(new Control[] { oppLoadSavedMarket, oppCurrentMarket, oppMarketMode });
            root.Controls.Add(modes, 0, 2);
            oppMarketResults = new ListView {
                Name = "opportunityMarketResults",
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false
            };
            // ListView maps subitems to columns by position, so whatever fills these rows must
            // emit values in this order.
            string[] headers = {
                "Period", "NCM", "Statistical unit code", "Origin country code",
                "Statistical quantity", "Net kg", "USD FOB", "Freight USD", "Insurance USD", "Source revision"
            };
            foreach (string header in headers) oppMarketResults.Columns.Add(header, 140);
            root.Controls.Add(oppMarketResults, 0, 3);
            page.Controls.Add(root);
        }
        /// <summary>
        /// Re-applies localized captions to the opportunity controls; if the opportunity page was
        /// never built, only the first-step prompt is refreshed.
        /// </summary>
        private void ApplyOpportunityLanguage() {
            RefreshOpportunityFirstStep();
            if (pgOpportunities == null) return;
            pgOpportunities.Text = OT("title");
            string[] resultHeadings = { "active", "buyers", "market", "saved" };
            // These four tab positions are relied on elsewhere: index 1 is treated as historical,
            // 2 as the market tab and 3 as saved notices.
            for (int i = 0; i < resultHeadings.Length; i++) oppViews.TabPages[i].Text = OT(resultHeadings[i]);
            // The state caption is found as the first Label sharing oppState's parent, so
            // inserting another Label ahead of it would relabel the wrong control.
            oppState.Parent.Controls.OfType<Label>().First().Text = OT("state");
            oppEligibilityLabel.Text = OT("eligibilityFilter");
            oppNotesLabel.Text = OT("notes");
            // Column headers carry their translation key in Name, so no separate key list is
            // needed here.
            foreach (ColumnHeader c in oppResults.Columns) c.Text = OT(c.Name);
            // The status is replaced only while it shows a ready message, so an error or result
            // summary survives a language switch.
            if (OpportunityText.IsReadyMessage(oppStatus.Text)) oppStatus.Text = OT("ready");
            // Buttons and keys are paired by index; both arrays hold 16 entries and must be edited
            // together, or a caption lands on the wrong button (oppVerify uses the "details" key).
            Button[] buttons = { oppProfileButton, oppSearch, oppCancel, oppVerify, oppOpen, oppMatch,
                oppSave, oppExport, oppSources, oppReload, oppReadDocument, oppDownload, oppCsv,
                oppSaveMarket, oppLoadSavedMarket, oppCurrentMarket };
            string[] keys = { "profile", "search", "cancel", "details", "open", "parts", "save", "export",
                "sources", "reload", "document", "download", "csv", "saveMarket",
                "loadSavedMarket", "currentMarket" };
            for (int i = 0; i < buttons.Length; i++) buttons[i].Text = OT(keys[i]);
            OpportunityApplyRegion();
            oppMarketMode.Text = OT(oppShowSavedMarket ? "savedMarketMode" : "currentMarketMode");
            oppProfileOnly.Text = OT("profileOnly");
            oppIncludeReview.Text = OT("review");
            // Clearing the combo resets its selection, so the old index is captured first;
            // Math.Max turns -1 (nothing selected) into the first entry.
            int old = oppEligibility.SelectedIndex;
            oppEligibility.Items.Clear();
            foreach (string key in new[] { "eligibilityAll", "eligibilityHideFailed", "eligibilityReview", "eligibilityNoRestriction" })
                oppEligibility.Items.Add(OT(key));
            oppEligibility.SelectedIndex = Math.Max(0, old);
            OpportunityProfileSummary();
            OpportunityApplyNational();
            OpportunityLayoutQuery();
        }
        /// <summary>
        /// A missing profile or one with Version 0 shows the hint; otherwise name, brands,
        /// categories and version are joined with dots.
        /// </summary>
        private void OpportunityProfileSummary() {
            if (oppProfileSummary != null)
                oppProfileSummary.Text = oppProfile == null || oppProfile.Version == 0
                    ? OT("profileHint")
                    : oppProfile.Name + " · " + oppProfile.Brands + " · " + oppProfile.Categories +
                      " · profile v" + oppProfile.Version;
            if (oppProfileButton != null) {
                oppProfileButton.Text = OT("profile") + (oppProfile != null && oppProfile.Version > 0
                    ? " · v" + oppProfile.Version : "");
                // The button's accessible description mirrors the summary text, so assistive tools
                // read the same detail.
                oppProfileButton.AccessibleDescription = oppProfileSummary == null ? "" : oppProfileSummary.Text;
            }
        }
        /// <summary>
        /// On the market tab (index 2) the query bar and notice-level controls are hidden, since
        /// that tab lists import rows rather than notices.
        /// </summary>
        private void OpportunityLayoutView() {
            bool itemResults = oppViews.SelectedIndex != 2;
            oppQueryBar.Visible = itemResults;
            // Before the notes box exists, only the query bar is toggled.
            if (oppNotes == null) return;
            foreach (Control c in new Control[] { oppVerify, oppOpen, oppMatch, oppSave, oppDocuments,
                oppReadDocument, oppNotesLabel, oppNotes }) c.Visible = itemResults;
        }
        /// <summary>
        /// Ignored during shutdown or after the status label is disposed, so late background
        /// callbacks cannot touch a dead control; null is shown as empty text.
        /// </summary>
        private void OpportunityMessage(string value) {
            if (oppClosing || oppStatus == null || oppStatus.IsDisposed) return;
            oppStatus.Text = value ?? "";
            OpportunityLayoutQuery();
        }
        /// <summary>
        /// Enabled states derive from three inputs: ready (access and not busy), the selected view
        /// tab, and item (exactly one notice row selected outside the market tab).
        /// </summary>
        private void OpportunityUpdateActions() {
            RefreshOpportunityFirstStep();
            if (oppSearch == null) return;
            bool ready = OpportunityAllowed && !oppBusy;
            bool item = ready && oppViews.SelectedIndex != 2 && OpportunitySelected() != null;
            oppSearch.Enabled = ready && oppViews.SelectedIndex != 2;
            oppProfileButton.Enabled = ready && EmployeeAccess.Has("data.write");
            oppReload.Enabled = ready;
            oppSources.Enabled = ready;
            oppCancel.Enabled = oppBusy;
            oppVerify.Enabled = oppOpen.Enabled = oppMatch.Enabled = item;
            oppSave.Enabled = item && EmployeeAccess.Has("data.write");
            oppExport.Enabled = ready && EmployeeAccess.Has("data.write");
            // Reading also needs the selected document entry to be an OpportunityDocumentChoice,
            // not just any list entry.
            oppReadDocument.Enabled = item && oppDocuments.SelectedItem is OpportunityDocumentChoice;
            oppDownload.Enabled = oppCsv.Enabled = oppLoadSavedMarket.Enabled = ready;
            // Returning to the current report only applies while the saved one is shown; saving
            // needs a current, non-saved report plus write permission.
            oppCurrentMarket.Enabled = ready && oppShowSavedMarket;
            oppSaveMarket.Enabled = ready && !oppShowSavedMarket && oppMarketReport != null &&
                EmployeeAccess.Has("data.write");
            oppFrom.Enabled = oppTo.Enabled = oppPages.Enabled = ready;
            // The state filter is disabled on the historical tab because OpportunitySearch sends
            // an empty state for historical queries.
            oppState.Enabled = ready && oppViews.SelectedIndex != 1;
            oppCancel.Enabled = oppBusy;
            OpportunityUpdateEuropeActions();
            OpportunityUpdateNationalActions();
        }
        /// <summary>
        /// Acts only on access transitions, comparing the previous flag in oppHadAccess with the
        /// current OpportunityAllowed.
        /// </summary>
        private void OpportunityAccessChanged() {
            if (oppClosing || IsDisposed || Disposing) return;
            bool hadAccess = oppHadAccess;
            oppHadAccess = OpportunityAllowed;
            if (!oppHadAccess) {
                // Losing access cancels any running job, because the generation bump makes its
                // cancellation probe true, and it drops every in-memory notice, report and list;
                // the store on disk is not touched here.
                oppCancelled = true; oppGeneration++; oppNotices.Clear(); OpportunityClearEurope();
        OpportunityClearUs(); OpportunityClearNational(); oppSavedNotices.Clear(); oppSavedMarket.Clear();
                oppSavedMarketReports.Clear(); oppShowSavedMarket = false;
                oppCatalog = null; oppLastReport = null; oppLastQuery = null; oppMarketReport = null;
                oppResults.Items.Clear(); oppMarketResults.Items.Clear(); oppDetails.Clear();
                // A fresh empty profile replaces the loaded one, so the summary falls back to the
                // hint.
                oppNotes.Clear(); oppDocuments.Items.Clear(); oppProfile = new OpportunityProfile();
                OpportunityProfileSummary();
                OpportunityMessage("Business licence and employee access are required. Saved records are preserved.");
            } else if (!hadAccess) {
                OpportunityLoadProfile();
                if (oppViews.SelectedIndex == 3) { OpportunityRefreshSaved(); OpportunityRender(); }
                OpportunityMessage(OT("ready"));
            }
            OpportunityUpdateActions();
        }
        private void OpportunityShutdown() {
            // Repeat calls are no-ops; setting oppClosing first makes pending completions,
            // progress posts and messages bail out.
            if (oppClosing) return;
            oppClosing = true; oppCancelled = true; oppGeneration++;
            if (oppAccessTimer != null) { oppAccessTimer.Stop(); oppAccessTimer.Dispose(); }
            if (oppAccessHandler != null) {
                // The same handler is removed from both access events, so the form stops receiving
                // access notifications after close.
                PlanAccess.Changed -= oppAccessHandler;
                EmployeeAccess.Changed -= oppAccessHandler;
                oppAccessHandler = null;
            }
        }
        /// <summary>
        /// Passes no failure callback, so errors end up in the status line.
        /// </summary>
        private void OpportunityWork(string label, Func<Func<bool>, Action<string>, object> work,
            Action<object> apply) {
            OpportunityWorkWithFailure(label, work, apply, null);
        }
        /// <summary>
        /// Runs work off the UI thread and applies its result on it. Work receives a cancellation
        /// probe and a progress reporter and returns an object that apply casts. Only one job runs
        /// at a time: calls while busy or without access return silently.
        /// </summary>
        private void OpportunityWorkWithFailure(string label, Func<Func<bool>, Action<string>, object> work,
            Action<object> apply, Action<Exception> failed) {
            if (!OpportunityAllowed || oppBusy) return;
            // Checked before oppBusy is set, so if it throws, the busy flag stays clear and no
            // worker starts.
            OpportunityAccess.RequireRead();
            oppBusy = true; oppCancelled = false;
            // Each job keeps its own generation number. For example, job A gets 5; a logout bumps
            // the counter to 6, so A's probe turns true and its result is discarded.
            int generation = ++oppGeneration;
            OpportunityMessage(label);
            OpportunityUpdateActions();
            BackgroundWorker worker = new BackgroundWorker();
            // Polled by work and by progress; true for an explicit cancel, shutdown, a newer job,
            // or lost access.
            Func<bool> cancelled = () => oppCancelled || oppClosing || generation != oppGeneration ||
                !OpportunityAllowed;
            // Progress is posted asynchronously and rechecked on the UI thread, since cancellation
            // can happen in between; InvalidOperationException from a handle destroyed meanwhile
            // is swallowed.
            Action<string> progress = message => {
                if (cancelled() || !IsHandleCreated || IsDisposed) return;
                try { BeginInvoke((Action)(() => { if (!cancelled()) OpportunityMessage(message); })); }
                catch (InvalidOperationException) { }
            };
            worker.DoWork += delegate(object sender, DoWorkEventArgs e) {
                // A job cancelled before it starts throws, so completion sees an
                // OperationCanceledException instead of running the work.
                if (cancelled()) throw new OperationCanceledException();
                e.Result = work(cancelled, progress);
            };
            // Runs on the UI thread; oppBusy is cleared first so every exit path, including the
            // early returns, frees the form for the next job.
            Action<RunWorkerCompletedEventArgs> completed = delegate(RunWorkerCompletedEventArgs e) {
                try {
                    oppBusy = false;
                    if (oppClosing || IsDisposed || Disposing) return;
                    if (cancelled()) {
                        // A newer operation or a logout owns the visible status.
                        if (generation == oppGeneration)
                            OpportunityMessage("Search cancelled or access changed. No result was saved.");
                        return;
                    }
                    if (e.Error != null) {
                        // A supplied failure callback takes over reporting entirely; otherwise the
                        // status shows either a cancel notice or the exception message.
                        if (failed != null) failed(e.Error);
                        else OpportunityMessage(e.Error is OperationCanceledException ? "Search cancelled."
                            : "Source could not be read: " + e.Error.Message);
                        return;
                    }
                    // A plan/role can be withdrawn while a long legal source is being read.
                    // Reject its result instead of showing an authored record after logout.
                    OpportunityAccess.RequireRead();
                    // Reached only for the current generation with read access confirmed; an
                    // exception from apply goes to the failure callback while access remains,
                    // otherwise to the status line.
                    apply(e.Result);
                } catch (Exception ex) { if (failed != null && OpportunityAllowed) failed(ex); else OpportunityMessage(ex.Message); }
                finally { worker.Dispose(); if (!oppClosing) OpportunityUpdateActions(); }
            };
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) {
                // If the form is closing or has no window handle, completed will never run, so the
                // worker is disposed here and the result dropped.
                if (oppClosing || IsDisposed || Disposing || !IsHandleCreated) { worker.Dispose(); return; }
                if (InvokeRequired) {
                    // BackgroundWorker usually raises completion on the UI context captured at
                    // start; this branch covers the other case and disposes the worker if posting
                    // fails.
                    try { BeginInvoke((Action)(() => completed(e))); }
                    catch (InvalidOperationException) { worker.Dispose(); }
                }
                else completed(e);
            };
            worker.RunWorkerAsync();
        }
        private void OpportunityLoadProfile() {
            if (!OpportunityAllowed) return;
            try {
                // A null profile from the store becomes an empty one; the store is disposed right
                // after reading.
                using (OpportunityStore store = new OpportunityStore(ims.Folder)) oppProfile = store.LoadProfile() ?? new OpportunityProfile();
                // Without stored search settings, "profile only" is checked exactly when a profile
                // with a positive version exists; otherwise the stored settings are restored.
                if (string.IsNullOrWhiteSpace(oppProfile.SearchSettings)) oppProfileOnly.Checked = oppProfile.Version > 0;
                else OpportunityRestoreSearchSettings();
                OpportunityProfileSummary();
            } catch (Exception ex) { OpportunityMessage(ex.Message); }
        }
        /// <summary>
        /// National, US and Europe regions each go to their own search; only the remaining case
        /// queries PNCP here.
        /// </summary>
        private void OpportunitySearch() {
            if (!OpportunityAllowed || oppBusy) return;
            if (OpportunityNational) { OpportunitySearchNational(); return; }
            if (OpportunityUs) { OpportunitySearchSam(); return; }
            if (OpportunityEurope) { OpportunitySearchTed(); return; }
            // A search started from the saved tab switches to the active tab so results are
            // visible.
            if (oppViews.SelectedIndex == 3) oppViews.SelectedIndex = 0;
            bool historical = oppViews.SelectedIndex == 1;
            // Dates are cut to midnight and the page count comes from the spinner at 50 records
            // per page; the state, outside the historical tab, is trimmed and upper-cased, so " sp
            // " becomes "SP".
            PncpQuery query = new PncpQuery {
                Historical = historical, From = oppFrom.Value.Date, To = oppTo.Value.Date,
                State = historical ? "" : oppState.Text.Trim().ToUpperInvariant(),
                MaxPages = (int)oppPages.Value, PageSize = 50
            };
            // oppLastQuery is set only when results are applied, so a cancelled or failed search
            // leaves the previous query in place.
            OpportunityWork("PNCP · searching official records…",
                (cancel, progress) => new PncpClient().Search(query, cancel, progress),
                result => { oppLastQuery = query; OpportunityPresent((PncpReport)result); });
        }
        private void OpportunityPresent(PncpReport report) {
            if (!OpportunityAllowed) return;
            oppLastReport = report;
            // A null notice list becomes empty, and oppBrazilNotices is pointed at the same list
            // object as oppNotices.
            oppNotices = report.Notices ?? new List<OpportunityNotice>(); oppBrazilNotices = oppNotices;
            OpportunityRender();
            OpportunityMessage(report.Summary + " · Profile matching uses available text. Verify items/documents for references missing from notice descriptions.");
        }
        private OpportunityNotice OpportunitySelected() {
            // Returns null unless exactly one row is selected, or when that row's Tag is not a
            // notice.
            if (oppResults == null || oppResults.SelectedItems.Count != 1) return null;
            return oppResults.SelectedItems[0].Tag as OpportunityNotice;
        }
        /// <summary>
        /// Rebuilds the results list from scratch. The market tab is handed to
        /// OpportunityRenderMarket; other tabs draw from saved or current notices, assess each one,
        /// and skip those filtered out.
        /// </summary>
        private void OpportunityRender() {
            if (oppResults == null || oppViews == null || !OpportunityAllowed) return;
            // Redraw is suspended for the rebuild; the finally block calls EndUpdate even on the
            // market-tab early return.
            oppResults.BeginUpdate();
            try {
                oppResults.Items.Clear(); oppDetails.Clear(); oppDocuments.Items.Clear();
                if (OpportunityNational && oppNotes != null) oppNotes.Clear();
                if (oppViews.SelectedIndex == 2) { OpportunityRenderMarket(); return; }
                List<OpportunityNotice> source = oppViews.SelectedIndex == 3 ? oppSavedNotices : oppNotices;
                foreach (OpportunityNotice n in source) {
                    // Assessment is recomputed on each render rather than cached, against the
                    // current profile, catalogue and UTC time.
                    OpportunityAssessment a = OpportunityRules.Assess(n, oppProfile, oppCatalog, DateTime.UtcNow);
                    if (!OpportunityNationalVisible(n, a)) continue;
                    bool historical = a.Activity == "historical" || a.Activity == "cancelled";
                    // Outside the national region, the active tab drops historical or cancelled
                    // notices and, unless review is included, anything not exactly "active"; the
                    // historical tab keeps only historical or cancelled ones.
                    if (!OpportunityNational && oppViews.SelectedIndex == 0 && (historical ||
                        (!oppIncludeReview.Checked && a.Activity != "active"))) continue;
                    if (!OpportunityNational && oppViews.SelectedIndex == 1 && !historical) continue;
                    if (oppProfileOnly.Checked && !a.Relevant) continue;
                    // Filter indexes follow the item order set in ApplyOpportunityLanguage: 0
                    // shows all, 1 hides failed, 2 keeps only review, 3 keeps only
                    // no_known_restriction.
                    int eligibilityFilter = oppEligibility.SelectedIndex;
                    if (eligibilityFilter == 1 && a.Eligibility == "failed") continue;
                    if (eligibilityFilter == 2 && a.Eligibility != "review") continue;
                    if (eligibilityFilter == 3 && a.Eligibility != "no_known_restriction") continue;
                    // The last column joins a TED or SAM prefix, the source id and the retrieval
                    // time in universal "u" format.
                    ListViewItem item = new ListViewItem(new[] { n.Buyer, n.Title, n.DeadlineRaw,
                        OpportunityActivityText(n, a), a.MatchLevel, a.Eligibility, (OpportunityTed(n) ? "TED · " : OpportunitySam(n) ? "SAM · " : "") + n.SourceId + " · " +
                        n.RetrievedUtc.ToString("u") });
                    // The notice is kept in Tag so selection, verification and saving can map a
                    // row back to its object by reference.
                    item.Tag = n; oppResults.Items.Add(item);
                }
            }
            finally { oppResults.EndUpdate(); }
            OpportunityUpdateActions();
        }
        private void OpportunityShowDetails() {
            if (!OpportunityAllowed) return;
            // Documents, details and notes are cleared first, so a deselection leaves the panes
            // empty.
            OpportunityNotice n = OpportunitySelected(); oppDocuments.Items.Clear(); oppDetails.Clear(); oppNotes.Clear();
            if (n == null) { OpportunityUpdateActions(); return; }
            OpportunityAssessment a = OpportunityRules.Assess(n, oppProfile, oppCatalog, DateTime.UtcNow);
            StringBuilder builder = new StringBuilder();
            // A missing timezone or amount is written out explicitly; amounts use invariant N2
            // formatting, so 1234.5 shows as 1,234.50.
            builder.AppendLine(n.Title).AppendLine(n.Buyer + " · " + n.Country)
                .AppendLine("Source: " + n.SourceUrl)
                .AppendLine("Publication: " + n.PublicationRaw + " · updated: " + n.UpdatedRaw)
                .AppendLine("Bid deadline (source): " + n.DeadlineRaw + " · timezone: " +
                    (String.IsNullOrWhiteSpace(n.DeadlineZone) ? "not provided / verify official documents" : n.DeadlineZone))
                .AppendLine("Activity: " + a.Activity + " · profile match: " + a.MatchLevel +
                    " · requirements: " + a.Eligibility).AppendLine(a.Explanation)
                .AppendLine("Amount: " + (n.Value.HasValue ? n.Value.Value.ToString("N2", CultureInfo.InvariantCulture) +
                    " " + n.Currency + " (" + n.ValueKind + ")" : "not provided"))
                .AppendLine("Details: " + (n.DetailsComplete ? "official item/document lists retrieved; complete bid documents still require review"
                    : n.DetailNote + " · not fully checked"))
                .AppendLine().AppendLine(n.Description);
            foreach (OpportunityItem item in n.Items) {
                builder.AppendLine().AppendLine("ITEM " + item.Id + " · " + item.Locator)
                    .AppendLine(item.Description)
                    .AppendLine("Quantity: " + (item.Quantity.HasValue ? item.Quantity.Value.ToString(CultureInfo.InvariantCulture) : "unknown") + " " + item.Unit);
            }
            // For a notice saved earlier, this records the profile and rules versions it was saved
            // under next to the profile version used now, so changed match results can be traced.
            if (n.SavedProfileVersion > 0) builder.AppendLine("Saved against profile v" + n.SavedProfileVersion + " / " + n.SavedRulesVersion + ". Current assessment uses profile v" + a.ProfileVersion + ".");
            foreach (OpportunityEvidenceMatch match in a.Matches)
                builder.AppendLine().AppendLine("MATCH " + match.Level + " · " + match.Brand + " " + match.Reference)
                    .AppendLine(match.Evidence).AppendLine(match.Locator + " · " + match.Fitment);
            foreach (string requirement in a.Requirements) builder.AppendLine("Requirement: " + requirement);
            // Every document is offered for reading, but its text is appended only once it is
            // non-blank.
            foreach (OpportunityDocument document in n.Documents) {
                oppDocuments.Items.Add(new OpportunityDocumentChoice(document));
                if (!String.IsNullOrWhiteSpace(document.Text)) builder.AppendLine().AppendLine("DOCUMENT " + document.Title + " · " + document.Locator).AppendLine(document.Text);
                if (!String.IsNullOrWhiteSpace(document.Note)) builder.AppendLine(document.Note);
            }
            // Region-specific detail blocks follow the common text.
            oppDetails.Text = builder.ToString() + OpportunityTedDetails(n) + OpportunitySamDetails(n) + OpportunityNationalDetails(n);
            // Preselecting the first document lets the read action become enabled.
            if (oppDocuments.Items.Count > 0) oppDocuments.SelectedIndex = 0;
            // Notes are loaded by notice id; a store failure is reported but leaves the details
            // text in place.
            try { using (OpportunityStore store = new OpportunityStore(ims.Folder)) oppNotes.Text = store.Notes(n.Id); }
            catch (Exception ex) { OpportunityMessage(ex.Message); }
            OpportunityUpdateActions();
        }
        private void OpportunityVerify() {
            OpportunityNotice n = OpportunitySelected(); if (n == null || !OpportunityAllowed) return;
            // The list is chosen at click time, so the refresh replaces the entry in whichever
            // list, saved or current, was showing.
            List<OpportunityNotice> source = oppViews.SelectedIndex == 3 ? oppSavedNotices : oppNotices;
            if (OpportunityNationalSources.IsNational(n)) { OpportunityVerifyNational(n, source); return; }
            OpportunityUsKeys samKeys = null;
            if (OpportunitySam(n)) {
                try {
                    // SAM keys are read before the job starts, so a missing key or unreadable
                    // setup stops with a message instead of a failing background call.
                    samKeys = OpportunityUsReadKeys();
                    if (String.IsNullOrEmpty(samKeys.SamKey)) { OpportunityMessage("SAM key required for metadata refresh."); return; }
                } catch (Exception) { OpportunityMessage("US source setup unavailable."); return; }
            }
            OpportunityWork(OpportunitySam(n) ? "SAM · refreshing exact metadata…" : OpportunityTed(n) ? "TED · refreshing exact official API publication…" : "PNCP · verifying this notice and item lists…",
                (cancel, progress) => OpportunitySam(n) ? (object)new SamClient(samKeys.SamKey).Details(n, cancel, progress)
                    : OpportunityTed(n) ? (object)new TedClient().Details(n, cancel, progress)
                    : new PncpClient().Details(n, cancel, progress),
                result => {
                    OpportunityNotice refreshed = (OpportunityNotice)result;
                    // Saved version stamps are copied onto the fetched notice so the "saved
                    // against profile" line still appears after replacement.
                    refreshed.SavedProfileVersion = n.SavedProfileVersion;
                    refreshed.SavedRulesVersion = n.SavedRulesVersion;
                    // If n is no longer in the list, nothing is replaced and the rerender will not
                    // contain the refreshed notice.
                    int i = source.IndexOf(n); if (i >= 0) source[i] = refreshed;
                    OpportunityRender();
                    // Render rebuilds every row, so the refreshed notice is reselected by
                    // reference and scrolled into view.
                    foreach (ListViewItem item in oppResults.Items)
                        if (item.Tag == refreshed) { item.Selected = true; item.EnsureVisible(); break; }
                    OpportunityMessage(refreshed.DetailNote + " · Bidding eligibility and document completeness still require review.");
                });
        }
        private void OpportunityReadDocument() {
            OpportunityDocumentChoice choice = oppDocuments.SelectedItem as OpportunityDocumentChoice;
            OpportunityNotice n = OpportunitySelected();
            if (choice == null || n == null || !OpportunityAllowed) return;
            // Only PNCP notices get automatic document reading; national, SAM and TED notices
            // receive a manual-review message.
            if (OpportunityNationalSources.IsNational(n)) { OpportunityMessage(NT("manual")); return; }
            if (OpportunitySam(n)) { OpportunityMessage("SAM description/documents require manual official-source review. Automatic reading is unavailable."); return; }
            if (OpportunityTed(n)) { OpportunityMessage("TED document text requires manual review at the official source. Automatic XML reading is unavailable."); return; }
            // The read document replaces the old entry in the notice's list, and the details pane
            // is rebuilt to show its text.
            OpportunityWork("Reading bounded official document text…", (cancel, progress) => new PncpClient().ReadDocument(choice.Document, cancel),
                result => { OpportunityDocument refreshed = (OpportunityDocument)result; int i = n.Documents.IndexOf(choice.Document); if (i >= 0) n.Documents[i] = refreshed; OpportunityShowDetails(); OpportunityMessage(refreshed.Note); });
        }
        /// <summary>
        /// Loads the shared part catalogue and rerenders with it so assessments can use catalogue
        /// matches. It then opens the parts dialog modally.
        /// </summary>
        private void OpportunityMatchParts() {
            if (!OpportunityAllowed || OpportunitySelected() == null) return;
            try {
                OpportunityNotice selected = OpportunitySelected();
                UnifiedPartCatalog catalogue = PrepareSharedCatalogue(this);
                // Access is rechecked after catalogue preparation and again after the dialog
                // closes, since either can take long enough for access to change.
                if (!OpportunityAllowed) return;
                oppCatalog = catalogue; OpportunityRender();
                // Restores the selection that the rerender cleared.
                foreach (ListViewItem item in oppResults.Items) if (item.Tag == selected) { item.Selected = true; break; }
                using (UnifiedPartsForm parts = new UnifiedPartsForm(catalogue,
                        () => { ResetPartVariantCatalogue(); return PrepareSharedCatalogue(this); },
                        LoadPartVariantCatalogue, VariantStockText)) {
                    parts.Icon = Icon; parts.StartPosition = FormStartPosition.CenterParent;
                    parts.ShowDialog(this);
                }
                if (!OpportunityAllowed) return;
                OpportunityMessage("Catalogue matching completed. Engine/category candidates do not confirm fitment. Select a row to inspect source evidence.");
            }
            catch (Exception ex) { OpportunityMessage(ex.Message); }
        }
        /// <summary>
        /// Stamps the notice with the profile and rules versions of a fresh assessment, then stores
        /// it together with the current notes text.
        /// </summary>
        private void OpportunitySaveSelected() {
            if (!OpportunityAllowed || oppBusy) return;
            OpportunityNotice n = OpportunitySelected(); if (n == null) return;
            try {
                // Checked inside the try, so a refusal shows up as a status message.
                OpportunityAccess.RequireWrite();
                OpportunityAssessment assessment = OpportunityRules.Assess(n, oppProfile, oppCatalog, DateTime.UtcNow);
                // The stamps are set on the in-memory notice before the store write, so they
                // remain even if saving throws.
                n.SavedProfileVersion = assessment.ProfileVersion; n.SavedRulesVersion = assessment.RulesVersion;
                using (OpportunityStore store = new OpportunityStore(ims.Folder)) store.Save(n, oppNotes.Text);
                OpportunityMessage("Evidence and your notes saved locally. Source dates and history are preserved.");
            } catch (Exception ex) { OpportunityMessage(ex.Message); }
        }
        private bool OpportunityRefreshSaved() {
            if (!OpportunityAllowed) return false;
            // On any failure the saved list is emptied and false is returned, so callers can skip
            // rendering stale saved notices.
            try { OpportunityAccess.RequireRead(); using (OpportunityStore store = new OpportunityStore(ims.Folder)) oppSavedNotices = store.LoadSaved(); return true; }
            catch (Exception ex) { oppSavedNotices.Clear(); OpportunityMessage(ex.Message); return false; }
        }
    }
}
