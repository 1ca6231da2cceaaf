/*
 * Adds a national-source region (region index 3) to the opportunity screen, with source-specific
 * filters, searches, single-notice refreshes, detail text, exports and saved settings. Filter
 * values are kept per source id in a dictionary. OpportunityNationalRemember copies the shared
 * filter controls into the current source's entry, and OpportunityNationalRestore copies them back
 * while a loading flag blocks change handlers from writing half-restored values. Each source entry
 * holds a separate result snapshot for view 1 (historical searches) and one shared by every other
 * view. Searches and refreshes write into a snapshot, then point the displayed notice list at that
 * snapshot's list and re-render. The file also builds the Europe export and the TED evidence text.
 */
namespace ValroLor {
    using System;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using WebView2Control = Microsoft.Web.WebView2.WinForms.WebView2;

    public partial class MainForm : Form {
        /// <summary>
        /// Export views are chosen by tab index: 2 exports no notices but does export the Eurostat
        /// observations listed on screen and a report, and 3 drops the TED query and report. Other
        /// tabs export the visible notice rows in display order, with notes taken from the store
        /// and the current TED query and report.
        /// </summary>
        private byte[] OpportunityExportEuropeBytes() {
            OpportunityAccess.RequireRead();
            bool saved = oppViews.SelectedIndex == 2;
            bool savedGlobal = oppViews.SelectedIndex == 3;
            // Notices come from the row Tags, so the export follows the current filtering and
            // order; rows whose Tag is not a notice are skipped.
            List<OpportunityNotice> notices = saved
                ? new List<OpportunityNotice>()
                : oppResults.Items.Cast<ListViewItem>().Select(r => r.Tag as OpportunityNotice)
                    .Where(n => n != null).ToList();
            // Only tab 2 carries a Eurostat report, either the saved one or the live one depending
            // on which is being shown; other tabs pass null.
            EurostatReport marketReport = saved
                ? (oppShowSavedEurostat ? oppEuroSavedReport : oppEuroReport)
                : null;
            OpportunityExportContext context = new OpportunityExportContext {
                View = oppViews.SelectedTab.Text,
                DisplayFilters = saved
                    ? (oppShowSavedEurostat ? "Saved exact Eurostat scope · offline" : "Current Eurostat result")
                    : "Only profile matches: " + oppProfileOnly.Checked +
                      "; include review: " + oppIncludeReview.Checked +
                      "; bid requirements: " + oppEligibility.Text,
                SavedView = savedGlobal, SavedMarketView = saved && oppShowSavedEurostat,
                TedQuery = savedGlobal || saved ? null : oppTedQuery,
                TedReport = savedGlobal || saved ? null : oppTedReport,
                EurostatReport = marketReport,
                EurostatObservations = saved ? oppEuroResults.Items.Cast<ListViewItem>()
                    .Select(r => r.Tag as EurostatObservation).Where(r => r != null).ToList()
                    : new List<EurostatObservation>()
            };
            // Stored notes are loaded per notice id; a later notice with the same id overwrites
            // the earlier entry.
            using (OpportunityStore store = new OpportunityStore(ims.Folder)) {
                foreach (OpportunityNotice notice in notices) context.Notes[notice.Id] = store.Notes(notice.Id);
            }
            OpportunityNotice selected = OpportunitySelected();
            // The editor text replaces the stored notes for the selected notice, so unsaved edits
            // appear in the export.
            if (!saved && selected != null && notices.Contains(selected)) context.Notes[selected.Id] = oppNotes.Text;
            return OpportunityExport.Build(notices, oppProfile, null, oppCatalog, context);
        }

        /// <summary>
        /// Returns an empty string for non-TED notices; otherwise a block that starts with a blank
        /// line, so it can be appended after other detail text. Each list is joined with ", ", and
        /// an empty list leaves nothing after its label.
        /// </summary>
        private static string OpportunityTedDetails(OpportunityNotice n) {
            if (!OpportunityTed(n)) return "";
            StringBuilder text = new StringBuilder();
            text.AppendLine().AppendLine("TED API evidence · complete tender documents require manual official-source review. Automatic XML reading is unavailable; human-verification pages are not XML evidence.")
                .AppendLine("Publication: " + n.Id + " · notice identifier: " + n.NoticeIdentifier + " · version: " + n.NoticeVersion)
                .AppendLine("Procedure: " + n.ProcedureId + " · predecessor: " + n.PreviousNoticeId + " · type: " + n.NoticeType)
                .AppendLine("CPV: " + string.Join(", ", n.CpvCodes.ToArray()) + " · lots: " + string.Join(", ", n.LotIdentifiers.ToArray()))
                .AppendLine("Receipt dates: " + string.Join(", ", n.ReceiptDates.ToArray()) +
                    " · times: " + string.Join(", ", n.ReceiptTimes.ToArray()))
                .AppendLine("Lot/deadline associations ambiguous: " + n.LotDeadlineAmbiguous + " · " + n.DeadlineNote)
                .AppendLine("Change reference: " + n.ChangeNoticeReference + " · reason: " + n.ChangeReason)
                .AppendLine("Previous publications: " + string.Join(", ", n.PreviousNoticeIds.ToArray()) +
                    " · changed sections: " + string.Join(", ", n.ChangedSections.ToArray()))
                .AppendLine("Procedure terminated: " + n.ProcedureTerminated + " · " + n.ProviderReviewNote);
            // Each source field adds a header line with name, language and locator, then its raw
            // value on the next line.
            foreach (OpportunitySourceField field in n.SourceFields) {
                text.AppendLine("SOURCE FIELD " + field.Name + " [" + field.Language + "] · " + field.Locator)
                    .AppendLine(field.Value);
            }
            return text.ToString();
        }

        private static string NT(string key) { return OpportunityNationalText.Get(key); }
        /// <summary>
        /// The region combo may not exist yet during construction, so a null combo counts as not
        /// national.
        /// </summary>
        private bool OpportunityNational { get { return oppRegion != null && oppRegion.SelectedIndex == 3; } }

        /// <summary>
        /// Creates the state for the current source id on first use and stores it, so later calls
        /// return the same object and edits to it persist.
        /// </summary>
        private OpportunityNationalUiState OpportunityNationalState() {
            OpportunityNationalUiState state;
            if (!oppNationalStates.TryGetValue(oppNationalSourceId, out state)) {
                state = new OpportunityNationalUiState();
                oppNationalStates[oppNationalSourceId] = state;
            }
            return state;
        }
        /// <summary>
        /// View 1 uses snapshot 1 and every other view shares snapshot 0.
        /// </summary>
        private OpportunityNationalUiSnapshot OpportunityNationalSnapshot() {
            OpportunityNationalUiState state = OpportunityNationalState();
            return state.Views[oppViews.SelectedIndex == 1 ? 1 : 0];
        }
        /// <summary>
        /// When the override delegate is set, it replaces the default source factory for every
        /// creation here.
        /// </summary>
        private IOpportunityNationalSource OpportunityNationalCreate(string id) {
            return OpportunityNationalSourceOverride == null
                ? OpportunityNationalSources.Create(id) : OpportunityNationalSourceOverride(id);
        }

        /// <summary>
        /// The region item is appended, and index 3 is assumed to be where it lands, because
        /// OpportunityNational and OpportunityApplyNational both use that index. The filter panel
        /// and the market panel start hidden and only appear once OpportunityApplyNational sees the
        /// national region.
        /// </summary>
        private void OpportunityBuildNational(TabPage market) {
            oppRegion.Items.Add(NT("region"));
            oppNationalFilters = new FlowLayoutPanel { Name = "opportunityNationalFilters",
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true, Visible = false, Margin = Padding.Empty };
            oppNationalSource = new ComboBox { Name = "opportunityNationalSource",
                DropDownStyle = ComboBoxStyle.DropDownList, DropDownWidth = 600 };
            foreach (IOpportunityNationalSource source in OpportunityNationalSources.All)
                oppNationalSource.Items.Add(new OpportunityNationalSourceChoice(source));
            oppNationalKeywords = new TextBox { Name = "opportunityNationalKeywords", MaxLength = 160 };
            oppNationalCountry = new TextBox { Name = "opportunityNationalCountry", MaxLength = 80 };
            OppField(oppNationalFilters, NT("source"), oppNationalSource, 280);
            OppField(oppNationalFilters, NT("keywords"), oppNationalKeywords, 190);
            OppField(oppNationalFilters, NT("country"), oppNationalCountry, 200);
            oppQueryFields.Controls.Add(oppNationalFilters);
            Panel panel = new Panel { Name = "opportunityNationalMarketPanel",
                Dock = DockStyle.Fill, Visible = false, AutoScroll = true, Padding = new Padding(12) };
            Label text = new Label { AutoSize = true, MaximumSize = new Size(650, 0),
                Text = NT("market"), UseMnemonic = false };
            panel.Controls.Add(text);
            // Keeps the label inside both the panel and the form. For example, an 800-pixel panel
            // in a 1000-pixel form gives min(776, 940) = 776, and a 200-pixel panel gives max(220,
            // 176) = 220.
            panel.SizeChanged += delegate { text.MaximumSize = new Size(Math.Max(220,
                Math.Min(panel.ClientSize.Width - 24, ClientSize.Width - 60)), 0); };
            oppNationalMarketPanel = panel;
            market.Controls.Add(panel);
            oppNationalSource.SelectedIndexChanged += delegate { OpportunityNationalChangeSource(); };
            // The handler is attached first, so this selection runs
            // OpportunityNationalChangeSource. Outside the national region it only records the
            // source id and returns.
            if (oppNationalSource.Items.Count > 0) oppNationalSource.SelectedIndex = 0;
        }

        /// <summary>
        /// Skipped while a restore is running and before any source id is known. Pages are capped
        /// at 5 to match the national maximum, and a missing eligibility selection (-1) is stored
        /// as 0.
        /// </summary>
        private void OpportunityNationalRemember() {
            if (oppNationalLoading || string.IsNullOrEmpty(oppNationalSourceId)) return;
            OpportunityNationalUiState state = OpportunityNationalState();
            state.From = oppFrom.Value.Date; state.To = oppTo.Value.Date;
            state.Keywords = oppNationalKeywords.Text; state.Country = oppNationalCountry.Text;
            state.Pages = Math.Min(5, (int)oppPages.Value);
            state.IncludeReview = oppIncludeReview.Checked; state.ProfileOnly = oppProfileOnly.Checked;
            state.Eligibility = Math.Max(0, oppEligibility.SelectedIndex);
        }
        /// <summary>
        /// The loading flag makes Remember and ChangeSource return early while the controls fire
        /// change events, and finally clears it even if an assignment throws.
        /// </summary>
        private void OpportunityNationalRestore() {
            if (string.IsNullOrEmpty(oppNationalSourceId)) return;
            OpportunityNationalUiState state = OpportunityNationalState();
            oppNationalLoading = true;
            try {
                oppFrom.Value = state.From; oppTo.Value = state.To;
                oppNationalKeywords.Text = state.Keywords; oppNationalCountry.Text = state.Country;
                // Stored pages are clamped to 1..5, so a stored 0 becomes 1 and a stored 9 becomes
                // 5.
                oppPages.Value = Math.Max(1, Math.Min(5, state.Pages));
                oppIncludeReview.Checked = state.IncludeReview;
                oppProfileOnly.Checked = state.ProfileOnly;
                // Clamps to a valid item index; with an empty list the upper bound is -1, which
                // clears the selection.
                oppEligibility.SelectedIndex = Math.Min(Math.Max(0, state.Eligibility),
                    oppEligibility.Items.Count - 1);
            } finally { oppNationalLoading = false; }
        }
        /// <summary>
        /// Saves the filters of the source being left, but only when the national region is active.
        /// Outside that region it just records the new id, so that id is ready when the region is
        /// opened.
        /// </summary>
        private void OpportunityNationalChangeSource() {
            if (oppNationalLoading) return;
            OpportunityNationalSourceChoice choice = oppNationalSource.SelectedItem as OpportunityNationalSourceChoice;
            if (choice == null) return;
            if (OpportunityNational) OpportunityNationalRemember();
            oppNationalSourceId = choice.Source.Id;
            if (!OpportunityNational) return;
            // Any running work is flagged as cancelled and the generation counter advances before
            // the new source's filters and notices replace the old ones.
            oppCancelled = true; oppGeneration++;
            OpportunityNationalRestore();
            // Shows the notices this source already has for the current view without searching
            // again, then clears row, detail, notes and document state from the previous source.
            oppNotices = OpportunityNationalSnapshot().Notices;
            OpportunityNationalClearSelection();
            OpportunityApplyRegion(); OpportunityRender();
            OpportunityNationalViewMessage(); OpportunityUpdateActions();
        }
        /// <summary>
        /// Each control is null-checked because this runs from clearing and source changes, which
        /// may happen before the controls are built.
        /// </summary>
        private void OpportunityNationalClearSelection() {
            if (oppResults != null) oppResults.Items.Clear();
            if (oppDetails != null) oppDetails.Clear();
            if (oppNotes != null) oppNotes.Clear();
            if (oppDocuments != null) oppDocuments.Items.Clear();
        }
        /// <summary>
        /// A running search is cancelled because its results belong to the snapshot of the view
        /// being left. The list then switches to the new view's snapshot.
        /// </summary>
        private void OpportunityNationalViewChanged() {
            if (!OpportunityNational) return;
            if (oppBusy) { oppCancelled = true; oppGeneration++; }
            oppNotices = OpportunityNationalSnapshot().Notices;
            OpportunityNationalClearSelection();
            OpportunityNationalViewMessage();
        }
        /// <summary>
        /// Runs for every region, so it can hide the national controls again and refresh localised
        /// texts after a language change. The labels are located as the first Label in each
        /// control's parent; First throws if a parent has none.
        /// </summary>
        private void OpportunityApplyNational() {
            if (oppNationalFilters == null) return;
            bool national = OpportunityNational;
            oppNationalFilters.Visible = national; oppNationalMarketPanel.Visible = national;
            oppRegion.Items[3] = NT("region");
            oppNationalSource.AccessibleName = NT("source");
            oppNationalKeywords.AccessibleName = NT("keywords");
            oppNationalCountry.AccessibleName = NT("country");
            foreach (KeyValuePair<Control, string> pair in new[] {
                    new KeyValuePair<Control, string>(oppNationalSource, "source"),
                    new KeyValuePair<Control, string>(oppNationalKeywords, "keywords"),
                    new KeyValuePair<Control, string>(oppNationalCountry, "country")})
                pair.Key.Parent.Controls.OfType<Label>().First().Text = NT(pair.Value);
            // Only the "wb-procurement" source gets a country field, which matches the search
            // query: every other source is sent an empty country.
            oppNationalCountry.Parent.Visible = national && oppNationalSourceId == "wb-procurement";
            oppNationalMarketPanel.Controls.OfType<Label>().First().Text = NT("market");
            // Lowering a NumericUpDown's Maximum also lowers a larger Value, so entering the
            // national region can change pages, for example from 8 to 5.
            // OpportunityNationalRegionPages keeps the earlier value.
            oppPages.Maximum = national ? 5 : 10;
            if (!national) return;
            oppSearch.Text = NT("search");
            oppFrom.Parent.Controls.OfType<Label>().First().Text = NT("from");
            oppTo.Parent.Controls.OfType<Label>().First().Text = NT("to");
            oppPages.Parent.Controls.OfType<Label>().First().Text = NT("pages");
            oppIncludeReview.Text = NT("reviewFilter");
        }
        /// <summary>
        /// The source combo stays enabled during a search as long as access allows it, so the user
        /// can switch source, and switching cancels the running work. Keywords and country are
        /// editable only when idle.
        /// </summary>
        private void OpportunityUpdateNationalActions() {
            if (oppNationalSource == null) return;
            bool idle = OpportunityAllowed && !oppBusy;
            oppNationalSource.Enabled = OpportunityAllowed;
            oppNationalKeywords.Enabled = oppNationalCountry.Enabled = idle;
            OpportunityNotice selected = OpportunitySelected();
            // National notices, and every national view except tab 2, use the refresh label and
            // hide document reading. Tab 2 turns export off.
            if (OpportunityNationalSources.IsNational(selected) ||
                (OpportunityNational && oppViews.SelectedIndex != 2)) {
                oppVerify.Text = NT("refresh");
                oppDocuments.Visible = oppReadDocument.Visible = false;
                oppReadDocument.Enabled = false;
            }
            if (OpportunityNational && oppViews.SelectedIndex == 2) oppExport.Enabled = false;
        }
        /// <summary>
        /// Builds the status line for national views. Tabs 2 and 3 get fixed texts. Otherwise the
        /// line starts with the source id and then shows either unavailability with the last
        /// success time (or "never"), or the last check time. The warning count is added only when
        /// it is nonzero. Times use the "u" format, yyyy-MM-dd HH:mm:ssZ.
        /// </summary>
        private void OpportunityNationalViewMessage() {
            if (!OpportunityNational || !OpportunityAllowed || oppBusy) return;
            if (oppViews.SelectedIndex == 2) { OpportunityMessage(NT("market")); return; }
            if (oppViews.SelectedIndex == 3) { OpportunityMessage(NT("saved")); return; }
            OpportunityNationalUiSnapshot state = OpportunityNationalSnapshot();
            string prefix = oppNationalSourceId + " · ";
            if (state.Unavailable) {
                OpportunityMessage(prefix + NT("unavailable") + " · " +
                    (state.LastSuccess == DateTime.MinValue ? NT("never") :
                        NT("last") + ": " + state.LastSuccess.ToString("u")));
                return;
            }
            OpportunityNationalReport report = state.Report;
            OpportunityMessage(prefix + (report == null ? NT("ready") :
                NT("last") + ": " + report.CheckedUtc.ToString("u") + " · " + NT("bounded") +
                (report.Warnings.Count == 0 ? "" : " · " + NT("warnings") + ": " + report.Warnings.Count)));
        }
        /// <summary>
        /// Tab 3 is moved to tab 0 first, and the filters are saved before the query is built from
        /// the stored state, so the query matches exactly what was stored. The snapshot is captured
        /// now, so results are written to the view and source where the search started.
        /// </summary>
        private void OpportunitySearchNational() {
            if (!OpportunityAllowed || oppBusy || !OpportunityNational) return;
            if (oppViews.SelectedIndex == 3) oppViews.SelectedIndex = 0;
            OpportunityNationalRemember();
            OpportunityNationalUiState state = OpportunityNationalState();
            OpportunityNationalUiSnapshot snapshot = OpportunityNationalSnapshot();
            OpportunityNationalQuery query = new OpportunityNationalQuery {
                Source = oppNationalSourceId,
                Keywords = state.Keywords.Trim(), Country = oppNationalSourceId ==
                    "wb-procurement" ? state.Country.Trim() : "",
                From = state.From, To = state.To, Historical = oppViews.SelectedIndex == 1,
                MaxPages = state.Pages, PageSize = 25
            };
            try {
                // Validation and source creation happen before any snapshot change, so a rejected
                // query goes straight to the catch block.
                OpportunityNationalQuery.Validate(query, query.Source);
                IOpportunityNationalSource source = OpportunityNationalCreate(query.Source);
                // The previous results are replaced with a fresh empty list and the screen is
                // rendered, so old rows disappear before the search starts.
                snapshot.Query = query; snapshot.Report = null;
                snapshot.Notices = new List<OpportunityNotice>(); snapshot.Unavailable = false;
                oppNotices = snapshot.Notices; OpportunityNationalClearSelection(); OpportunityRender();
                OpportunityWorkWithFailure(oppNationalSource.Text + " · " + NT("searching"),
                    delegate(Func<bool> cancel, Action<string> progress) {
                        // The raw search output is reconciled, the cancel callback is checked once
                        // more, and the result is then filtered against the same query.
                        OpportunityNationalReport loaded = OpportunityNationalSources.Reconcile(
                            source.Search(query, cancel, progress));
                        OpportunityNationalQuery.Check(cancel);
                        return OpportunityNationalSources.Filter(loaded, query);
                    },
                    delegate(object result) {
                        OpportunityNationalReport loaded = (OpportunityNationalReport)result;
                        snapshot.Report = loaded;
                        // A report without notices is stored as an empty list, so later rendering
                        // and Clear calls never meet null. The report's check time becomes the
                        // last success time.
                        snapshot.Notices = loaded.Notices ?? new List<OpportunityNotice>();
                        snapshot.LastSuccess = loaded.CheckedUtc; snapshot.Unavailable = false;
                        oppNotices = snapshot.Notices; OpportunityRender();
                        OpportunityNationalViewMessage();
                    },
                    delegate(Exception error) {
                        // The list is cleared in place, and LastSuccess is left untouched, so the
                        // message can still show the last good check.
                        snapshot.Unavailable = true; snapshot.Report = null;
                        snapshot.Notices.Clear(); oppNotices = snapshot.Notices;
                        OpportunityNationalClearSelection(); OpportunityRender();
                        OpportunityNationalViewMessage();
                    });
            } catch (Exception) {
                // Handles exceptions thrown before or while starting the work, such as validation
                // or source creation failures, in the same way as a failed search.
                snapshot.Unavailable = true; snapshot.Report = null; snapshot.Notices.Clear();
                oppNotices = snapshot.Notices; OpportunityNationalClearSelection();
                OpportunityRender(); OpportunityNationalViewMessage();
            }
        }
        /// <summary>
        /// Outside the national region every notice passes. Inside it, only national notices from
        /// the selected source pass, and tab 3 shows all of them. Tab 1 shows awarded, cancelled,
        /// closed or historical notices. Other tabs show the rest, and only "active" ones unless
        /// review is included; for example, an "awarded" notice is hidden in tab 0 and shown in tab
        /// 1.
        /// </summary>
        private bool OpportunityNationalVisible(OpportunityNotice notice,
                                                OpportunityAssessment assessment) {
            if (!OpportunityNational) return true;
            if (!OpportunityNationalSources.IsNational(notice) ||
                notice.SourceId != oppNationalSourceId) return false;
            if (oppViews.SelectedIndex == 3) return true;
            bool closed = assessment.Activity == "awarded" ||
                assessment.Activity == "cancelled" || assessment.Activity == "closed" ||
                assessment.Activity == "historical";
            return oppViews.SelectedIndex == 1 ? closed : (!closed &&
                (oppIncludeReview.Checked || assessment.Activity == "active"));
        }
        private static string OpportunityActivityText(OpportunityNotice notice,
                                                      OpportunityAssessment assessment) {
            if (!OpportunityNationalSources.IsNational(notice)) return assessment.Activity;
            // For national notices, "active" is shown with the "open" text and "historical" with
            // the "closed" text; any other activity is looked up as a text key.
            string key = assessment.Activity == "active" ? "open" :
                assessment.Activity == "historical" ? "closed" : assessment.Activity;
            return NT(key);
        }

        /// <summary>
        /// Returns an empty string for non-national notices; otherwise a block starting with a line
        /// break that lists the lifecycle state, identifiers, deadline precision, coverage,
        /// licence, attribution, source fields and document links.
        /// </summary>
        private static string OpportunityNationalDetails(OpportunityNotice n) {
            if (!OpportunityNationalSources.IsNational(n)) return "";
            StringBuilder text = new StringBuilder("\r\n");
            text.AppendLine(NT("manual"))
                .AppendLine(NT("state") + ": " + NT(n.LifecycleState == "open" ?
                    "open" : n.LifecycleState) + " · " + n.SourceStatus +
                    " · " + n.StatusReason)
                .AppendLine("ID: " + n.Id + " · " + n.NoticeIdentifier +
                    " · version: " + n.NoticeVersion)
                .AppendLine("Procedure: " + n.ProcedureId + " · lots: " +
                    string.Join(", ", n.LotIdentifiers.ToArray()) + " · language: " + n.SourceLanguage)
                .AppendLine(NT("precision") + ": " + n.DeadlinePrecision + " · " + n.DeadlineNote)
                .AppendLine(NT("coverage") + ": " + n.SourceCoverage + " · " + n.QueryCoverage)
                .AppendLine(NT("licence") + ": " + n.SourceLicense + " · " + n.SourceLicenseUrl)
                .AppendLine(n.SourceAttribution).AppendLine(n.ProviderReviewNote);
            foreach (OpportunitySourceField field in n.SourceFields)
                text.AppendLine("SOURCE FIELD " + field.Name + " [" + field.Language + "] · " + field.Locator)
                    .AppendLine(field.Value);
            foreach (OpportunityDocument document in n.Documents)
                text.AppendLine(document.Title + " · " + document.Url);
            return text.ToString();
        }

        /// <summary>
        /// Builds reference text: fixed national texts and one bullet per source choice, using the
        /// choice's string form. Outside the national region it stops there; tab 3 adds only the
        /// saved text.
        /// </summary>
        private string OpportunityNationalSourceReference() {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(NT("region")).AppendLine(NT("ready")).AppendLine(NT("manual")).AppendLine(NT("market"));
            foreach (object source in oppNationalSource.Items) builder.AppendLine("• " + source);
            if (!OpportunityNational) return builder.AppendLine().ToString();
            builder.AppendLine().AppendLine(oppNationalSource.Text);
            if (oppViews.SelectedIndex == 3) return builder.AppendLine(NT("saved")).ToString();
            OpportunityNationalUiSnapshot state = OpportunityNationalSnapshot();
            OpportunityNationalReport report = state.Report;
            // When there is no report, the text says unavailable or never, followed by the last
            // success time or an empty line.
            if (report == null) return builder.AppendLine(state.Unavailable ? NT("unavailable") : NT("never"))
                .AppendLine(state.LastSuccess == DateTime.MinValue ? "" : NT("last") + ": " + state.LastSuccess.ToString("u")).ToString();
            builder.AppendLine(NT("last") + ": " + report.CheckedUtc.ToString("u"))
                .AppendLine(NT("coverage")).AppendLine(report.Summary).AppendLine(report.Coverage)
                .AppendLine(NT("licence")).AppendLine(report.License).AppendLine(report.LicenseUrl)
                .AppendLine(report.Attribution).AppendLine(report.SourceUrl);
            // Each report warning gets its own line.
            foreach (string warning in report.Warnings) builder.AppendLine(NT("warnings") + ": " + warning);
            return builder.AppendLine().ToString();
        }

        /// <summary>
        /// The source id is captured before the work starts, and the result must have that same
        /// source id and notice id. Otherwise the result callback throws.
        /// </summary>
        private void OpportunityVerifyNational(OpportunityNotice notice, List<OpportunityNotice> collection) {
            string sourceId = notice.SourceId;
            OpportunityWorkWithFailure(NT("refresh") + " · " + sourceId,
                delegate(Func<bool> cancelled, Action<string> progress) {
                    return OpportunityNationalCreate(sourceId).Refresh(notice, cancelled);
                },
                delegate(object value) {
                    OpportunityNotice updated = (OpportunityNotice)value;
                    if (updated == null || updated.SourceId != sourceId || updated.Id != notice.Id)
                        throw new InvalidOperationException(NT("unavailable"));
                    // The refreshed notice keeps the closure data and the saved profile and rules
                    // versions of the notice it replaces.
                    updated = OpportunityNationalSources.PreserveClosure(notice, updated);
                    updated.SavedProfileVersion = notice.SavedProfileVersion;
                    updated.SavedRulesVersion = notice.SavedRulesVersion;
                    // The notice is replaced by reference in the given list; if it is no longer
                    // there, nothing is replaced, but the screen is still rendered.
                    int index = collection.IndexOf(notice);
                    if (index >= 0) collection[index] = updated;
                    OpportunityRender();
                    // The refreshed row is found by reference after rendering, then selected and
                    // scrolled into view.
                    foreach (ListViewItem row in oppResults.Items)
                        if (row.Tag == updated) { row.Selected = true; row.EnsureVisible(); break; }
                    OpportunityMessage(NT("manual"));
                },
                delegate(Exception error) { OpportunityNationalRefreshFailed(notice); });
        }
        /// <summary>
        /// In live national views, a failed refresh marks the whole snapshot unavailable and gives
        /// it a new empty list. If the snapshot has never succeeded, it takes the notice's
        /// retrieval time as its last success. Elsewhere only the selection is cleared and a
        /// saved-unavailable message names that retrieval time.
        /// </summary>
        private void OpportunityNationalRefreshFailed(OpportunityNotice notice) {
            if (OpportunityNational && oppViews.SelectedIndex != 3) {
                OpportunityNationalUiSnapshot state = OpportunityNationalSnapshot();
                state.Unavailable = true; state.Report = null; state.Notices = new List<OpportunityNotice>();
                if (state.LastSuccess == DateTime.MinValue) state.LastSuccess = notice.RetrievedUtc;
                oppNotices = state.Notices; OpportunityNationalClearSelection(); OpportunityRender();
                OpportunityNationalViewMessage(); return;
            }
            OpportunityNationalClearSelection(); OpportunityRender();
            OpportunityMessage(NT("saved") + " · " + NT("unavailable") + " · " + NT("last") + ": " + notice.RetrievedUtc.ToString("u"));
        }

        private byte[] OpportunityExportNationalBytes() {
            OpportunityAccess.RequireRead();
            // Tab 2 exports no notices. Tabs 2 and 3 both drop the live query and report, so only
            // tabs 0 and 1 carry the search that produced their rows.
            bool savedGlobal = oppViews.SelectedIndex == 3, saved = oppViews.SelectedIndex == 2;
            List<OpportunityNotice> notices = saved ? new List<OpportunityNotice>() :
                oppResults.Items.Cast<ListViewItem>().Select(r => r.Tag as OpportunityNotice)
                    .Where(n => n != null).ToList();
            OpportunityNationalUiSnapshot state = OpportunityNationalSnapshot();
            OpportunityExportContext context = new OpportunityExportContext {
                View = oppViews.SelectedTab.Text, DisplayFilters = oppNationalSource.Text + "; " +
                    NT("reviewFilter") + ": " + oppIncludeReview.Checked + "; " + OT("profileOnly") + ": " +
                    oppProfileOnly.Checked + "; " + oppEligibility.Text,
                SavedView = savedGlobal, NationalQuery = savedGlobal || saved ? null : state.Query,
                NationalReport = savedGlobal || saved ? null : state.Report
            };
            using (OpportunityStore store = new OpportunityStore(ims.Folder))
                foreach (OpportunityNotice notice in notices) context.Notes[notice.Id] = store.Notes(notice.Id);
            OpportunityNotice selected = OpportunitySelected();
            // The editor text replaces the stored notes for the selected exported notice.
            if (selected != null && notices.Contains(selected)) context.Notes[selected.Id] = oppNotes.Text;
            return OpportunityExport.Build(notices, oppProfile, null, oppCatalog, context);
        }

        /// <summary>
        /// Drops every source's stored state and resets the region 3 defaults to thirty days before
        /// and after today, with view 0. The shared controls are reset only while the national
        /// region is showing.
        /// </summary>
        private void OpportunityClearNational() {
            oppNationalStates.Clear(); OpportunityNationalClearSelection();
            if (oppNationalKeywords != null) oppNationalKeywords.Clear();
            if (oppNationalCountry != null) oppNationalCountry.Clear();
            oppRegionFrom[3] = DateTime.Today.AddDays(-30); oppRegionTo[3] = DateTime.Today.AddDays(30);
            oppRegionViews[3] = 0;
            if (OpportunityNational) {
                oppFrom.Value = oppRegionFrom[3]; oppTo.Value = oppRegionTo[3];
                oppPages.Value = 3; oppIncludeReview.Checked = true;
                oppProfileOnly.Checked = false; oppEligibility.SelectedIndex = 0;
            }
        }
        /// <summary>
        /// Entering region 3 records the current page count. Leaving it raises the maximum back to
        /// 10 and restores the recorded count, clamped to 1..10. For example, 8 is capped to 5 on
        /// entry and returns as 8.
        /// </summary>
        private void OpportunityNationalRegionPages(int old, int current) {
            if (old != 3 && current == 3) oppNationalLegacyPages = (int)oppPages.Value;
            if (old == 3 && current != 3) {
                oppPages.Maximum = 10;
                oppPages.Value = Math.Max(1, Math.Min(10, oppNationalLegacyPages));
            }
        }
        /// <summary>
        /// Returns an empty string when the national region is not active and no state exists.
        /// Otherwise the first line is "1" or "0" for whether the region is active and the second
        /// is the source id. Then each source adds one semicolon-separated line, in key order so
        /// the output is stable.
        /// </summary>
        private string OpportunityNationalSearchSettings() {
            if (!OpportunityNational && oppNationalStates.Count == 0) return "";
            if (OpportunityNational) OpportunityNationalRemember();
            List<string> lines = new List<string>();
            lines.Add(OpportunityNational ? "1" : "0"); lines.Add(oppNationalSourceId);
            foreach (KeyValuePair<string, OpportunityNationalUiState> pair in
                    oppNationalStates.OrderBy(p => p.Key)) {
                OpportunityNationalUiState state = pair.Value;
                // Keywords and country are URI-escaped, so a semicolon or line break in them
                // cannot split fields or lines. A source with empty text, 3 pages, review on,
                // profile-only off and eligibility 0 ends in ";;;3;1;0;0".
                lines.Add(string.Join(";", new[] { pair.Key,
                    state.From.ToString("yyyy-MM-dd"), state.To.ToString("yyyy-MM-dd"),
                    Uri.EscapeDataString(state.Keywords), Uri.EscapeDataString(state.Country),
                    state.Pages.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    state.IncludeReview ? "1" : "0", state.ProfileOnly ? "1" : "0",
                    state.Eligibility.ToString(System.Globalization.CultureInfo.InvariantCulture) }));
            }
            // The lines are joined with "\n", encoded as UTF-8 and base64, and prefixed with the
            // "|NAT1|" marker.
            return "|NAT1|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", lines.ToArray())));
        }
    }


}
