/*
 * Runs the US opportunity sources on the main form: SAM notice searches and Census monthly import
 * queries build a query from the form controls, read per-user keys, and hand a client call to
 * OpportunityWork. Results land in shared fields (oppSamReport, oppUsNotices, oppCensusReport,
 * oppCensusSavedReport and the oppShowSavedCensus switch), which the renderer, status line, action
 * enabling and export all read back. Census results can be saved to, listed from and loaded from a
 * local store under ims.Folder, and a modal dialog edits or imports protected keys that
 * OpportunityClearUs wipes along with all US state. The remaining methods open part list tools,
 * read part list images, and find other installed manufacturer catalogues to open as sessions
 * alongside a selected one.
 */
using System.Linq;

namespace ValroLor {
  public partial class MainForm : System.Windows.Forms.Form {
    // Status line for the current US view: saved evidence, Census scope or SAM search result.
    private void OpportunityUsViewMessage() {
      // While a job is running the status is left untouched, so the busy message set for that job
      // is not overwritten by a view description.
      if (!OpportunityAllowed || !OpportunityUs || oppBusy) {
        return;
      }
      // Tab indices as used throughout: 3 is saved evidence, 2 is the Census market view, 1 is SAM
      // history and anything else is SAM competition.
      if (oppViews.SelectedIndex == 3) {
        OpportunityMessage("Saved evidence · all providers · offline snapshots require a fresh official check before bidding.");
      } else if (oppViews.SelectedIndex == 2) {
        // The same oppShowSavedCensus switch that the renderer and export use picks which of the
        // two reports is described.
        CensusReport c = oppShowSavedCensus ? oppCensusSavedReport : oppCensusReport;
        OpportunityMessage((oppShowSavedCensus ? "Saved Census exact scope · offline" : "Current Census result · unsaved")
            + (c == null ? " · No report loaded. Query one exact scope or explicitly load a saved scope."
              : " · " + c.Query.Product + " / " + c.Query.Partner + " / " + c.Query.Flow + " · "
                + c.Query.Year + " months " + c.Query.FromMonth + "–" + c.Query.ToMonth + " · " + c.Summary + " · " + c.Coverage));
      } else {
        // Only index 0 reaches here besides 1, so a false test means the competition view.
        bool historyView = oppViews.SelectedIndex == 1;
        string sign = historyView ? "SAM historical evidence" : "SAM competition";
        if (oppSamReport == null) {
          OpportunityMessage(sign + " · No search result loaded. Use award type a for history; competition types o / k for active tenders.");
        } else {
          SamReport r = oppSamReport;
          // The report's own Summary is used unless per-type coverage exists, in which case a
          // detailed breakdown replaces it.
          string paging = r.Summary;
          // Example: with MaxPages 2 and a type "o" that read 2 pages with 3 known remaining, the
          // part reads "Type o: 2 read / 3 known remaining (page cap)."; a type never inspected
          // shows "never inspected" with "request failed" or "budget" as the reason.
          // RemainingPages is only read for types whose TotalPages is known.
          if (r.TypeCoverage.Count > 0) {
            paging = (r.Limited ? "PARTIAL. " : "") + "known-type totals"
                + (r.TypeCoverage.Any(c => c.TotalPages == null) ? " (inspected types only)" : "")
                + ": " + r.TotalPages + " pages / " + r.TotalRecords + " records. "
                + string.Join(" ", r.TypeCoverage.Select(c => "Type " + c.Type + ": " + (c.TotalPages == null ? "never inspected; totals and remaining pages unknown (" + (c.RequestFailed ? "request failed" : "budget") + ")" : c.PagesRead + " read / " + c.RemainingPages.Value + " known remaining" + (c.RequestFailed ? " (request failed)" : c.RemainingPages.Value > 0 ? (c.PagesRead >= r.Query.MaxPages ? " (page cap)" : " (budget/paging stop)") : "")) + ".").ToArray());
          }
          OpportunityMessage(sign + " · Unsaved " + (r.Query.Historical ? "history" : "competition") + " · "
              + r.PagesRead + " pages / " + r.Requests + " requests. "
              + paging + " Verify status/documents manually at the official source.");
        }
      }
    }

    // Bounded SAM notice search for the current history or competition view; in-memory only.
    private void OpportunitySearchSam() {
      // The Census tab has no SAM search, so the call does nothing there.
      if (!OpportunityAllowed || oppBusy || !OpportunityUs || oppViews.SelectedIndex == 2) {
        return;
      }
      // Searching from the saved evidence tab first switches to the competition tab so the fresh
      // result is shown in a SAM view.
      if (oppViews.SelectedIndex == 3) {
        oppViews.SelectedIndex = 0;
      }
      // Stops before any request when OpportunitySamTypesMatchView rejects the entered types for
      // the current view.
      if (!OpportunitySamTypesMatchView()) {
        return;
      }
      try {
        OpportunityUsKeys keys = OpportunityUsReadKeys();
        // An empty or missing key ends here with no network request.
        if (string.IsNullOrEmpty(keys.SamKey)) {
          OpportunityMessage("SAM key required. Use US source keys; no request made.");
          return;
        }
        // Historical follows the history tab; dates are cut to whole days, the state is
        // upper-cased, and the request and page caps from the numeric controls bound the search,
        // while PageSize is fixed at 25.
        SamQuery query = new SamQuery {
          Historical = oppViews.SelectedIndex == 1,
          From = oppFrom.Value.Date,
          To = oppTo.Value.Date,
          Types = oppSamTypes.Text.Trim(),
          Title = oppSamTitle.Text.Trim(),
          State = oppSamState.Text.Trim().ToUpperInvariant(),
          Psc = oppSamPsc.Text.Trim(),
          Naics = oppSamNaics.Text.Trim(),
          Solnum = oppSamSolnum.Text.Trim(),
          MaxRequests = (int)oppSamRequests.Value,
          MaxPages = (int)oppSamPages.Value,
          PageSize = 25
        };
        // OpportunityWork receives a delegate taking a cancellation and a progress handle; its
        // result is cast to SamReport and passed to OpportunityPresentSam.
        OpportunityWork("SAM · bounded official search…", (cancel, progress) =>
            new SamClient(keys.SamKey).Search(query, cancel, progress), result => OpportunityPresentSam((SamReport)result));
      } catch {
        OpportunityMessage("SAM source setup unavailable. Review local key configuration.");
      }
    }

    // Show a SAM search result; nothing is retained.
    private void OpportunityPresentSam(SamReport report) {
      // The result callback may arrive after access or the provider mode changed, so the result is
      // dropped in that case.
      if (!OpportunityAllowed || !OpportunityUs) {
        return;
      }
      oppSamReport = report;
      oppSamQuery = report.Query;
      // A null notice list becomes an empty one so rendering always has a list to walk.
      oppUsNotices = report.Notices ?? new System.Collections.Generic.List<OpportunityNotice>();
      // Both fields now refer to the same list object, so clearing oppUsNotices later also empties
      // oppNotices while they still share it.
      oppNotices = oppUsNotices;
      OpportunityRender();
      OpportunityUsViewMessage();
    }

    // Bounded monthly Census import query for one exact scope.
    private void OpportunityLoadCensus() {
      if (!OpportunityAllowed || oppBusy || !OpportunityUs) {
        return;
      }
      try {
        OpportunityUsKeys keys = OpportunityUsReadKeys();
        if (string.IsNullOrEmpty(keys.CensusKey)) {
          OpportunityMessage("Census key required. Use US source keys; no request made.");
          return;
        }
        // Partner comes from OpportunityCensusPartnerCode rather than the raw text, and Flow is
        // taken untrimmed.
        CensusQuery query = new CensusQuery {
          Year = (int)oppCensusYear.Value,
          FromMonth = (int)oppCensusFrom.Value,
          ToMonth = (int)oppCensusTo.Value,
          Product = oppCensusProduct.Text.Trim(),
          Partner = OpportunityCensusPartnerCode(),
          Flow = oppCensusFlow.Text
        };
        OpportunityWork("Census · reading bounded monthly import scope…", (cancel, progress) =>
            new CensusClient(keys.CensusKey).Download(query, cancel, progress), value => {
              // A new download replaces only the current report and switches back to the current
              // view; any loaded saved report stays in oppCensusSavedReport.
              oppCensusReport = (CensusReport)value;
              oppShowSavedCensus = false;
              OpportunityRenderCensus();
              OpportunityUsViewMessage();
            });
      } catch {
        OpportunityMessage("Census source setup unavailable. Review local key configuration.");
      }
    }

    // List saved Census scope metadata without changing the current result.
    private void OpportunityListCensus() {
      if (!OpportunityAllowed || oppBusy || !OpportunityUs) {
        return;
      }
      try {
        // The store is opened for this call only and disposed by the using block.
        using (CensusMarketStore store = new CensusMarketStore(ims.Folder)) {
          System.Collections.Generic.List<CensusSnapshot> saved = store.ListSaved();
          // Only the choice list is replaced; neither the current nor the loaded saved report
          // changes.
          oppCensusSavedScopes.Items.Clear();
          foreach (CensusSnapshot snapshot in saved) {
            oppCensusSavedScopes.Items.Add(new OpportunityCensusChoice(snapshot));
          }
        }
        // The list was just cleared, so no item is selected and the Load button becomes disabled
        // until a scope is picked.
        OpportunityUpdateUsActions();
        OpportunityMessage("Saved Census metadata listed. Select one exact scope, then explicitly load it. Current result preserved.");
      } catch (System.Exception ex) {
        // Store failures are shown as their message rather than raised.
        OpportunityMessage(ex.Message);
      }
    }

    // Load the selected exact saved scope into the distinct offline view.
    private void OpportunityLoadSavedCensus() {
      if (!OpportunityAllowed || oppBusy || !OpportunityUs) {
        return;
      }
      // The as cast yields null both when nothing is selected and when the item is of another
      // type, and either case returns quietly.
      OpportunityCensusChoice choice = oppCensusSavedScopes.SelectedItem as OpportunityCensusChoice;
      if (choice == null) {
        return;
      }
      try {
        CensusReport saved;
        using (CensusMarketStore store = new CensusMarketStore(ims.Folder)) {
          // The snapshot's ScopeKey identifies the exact saved scope to read.
          saved = store.Load(choice.Snapshot.ScopeKey);
        }
        // A null load leaves the view as it was; access is checked again since it may have changed
        // during the read.
        if (!OpportunityAllowed || saved == null) {
          return;
        }
        // The saved report gets its own field so the unsaved current result survives browsing and
        // can be shown again.
        oppCensusSavedReport = saved;
        oppShowSavedCensus = true;
        OpportunityRenderCensus();
        OpportunityUsViewMessage();
      } catch (System.Exception ex) {
        OpportunityMessage(ex.Message);
      }
    }

    // Explicit separate saved-scope action for the current unsaved Census result.
    private void OpportunitySaveCensus() {
      // Only the current unsaved result can be saved; while the saved scope is shown, or with no
      // result, nothing happens.
      if (!OpportunityAllowed || oppBusy || !OpportunityUs || oppShowSavedCensus || oppCensusReport == null) {
        return;
      }
      try {
        // Any exception from the write check or from the store ends in the catch, which shows its
        // message.
        OpportunityAccess.RequireWrite();
        using (CensusMarketStore store = new CensusMarketStore(ims.Folder)) {
          store.Save(oppCensusReport);
        }
        OpportunityMessage("One exact Census scope/revision saved locally. Overlapping scopes remain separate.");
      } catch (System.Exception ex) {
        OpportunityMessage(ex.Message);
      }
    }

    // Render current Census rows unless the saved exact scope is being browsed.
    private void OpportunityRenderCensus() {
      // The results list is null until the Census controls exist, so rendering is skipped before
      // then.
      if (!OpportunityAllowed || oppCensusResults == null) {
        return;
      }
      CensusReport report = oppShowSavedCensus ? oppCensusSavedReport : oppCensusReport;
      // EndUpdate sits in finally so the list resumes drawing even if building a row throws.
      oppCensusResults.BeginUpdate();
      try {
        oppCensusResults.Items.Clear();
        if (report != null) {
          foreach (CensusObservation o in report.Observations) {
            // Columns: period, product, partner, flow/measure, value, unit/currency/valuation,
            // status, source update/revision. A missing value shows as text, and the invariant
            // culture keeps the decimal point, e.g. 1234.5, whatever the user locale.
            System.Windows.Forms.ListViewItem i = new System.Windows.Forms.ListViewItem(new[] {
              o.Period, o.Product + " · " + o.ProductLabel, o.Partner + " · " + o.PartnerName,
              o.Flow + " / " + o.Measure, o.Value.HasValue ? o.Value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "missing / unavailable",
              o.Unit + " / " + o.Currency + " / " + o.Valuation, o.Status,
              o.SourceUpdatedRaw + " / " + report.Revision
            });
            // The observation is kept in Tag so export can read the displayed rows back from the
            // list.
            i.Tag = o;
            oppCensusResults.Items.Add(i);
          }
        }
      } finally {
        oppCensusResults.EndUpdate();
      }
      // Unlike the status line, the mode label shows ScopeComplete instead of the summary.
      oppCensusMode.Text = (oppShowSavedCensus ? "Saved exact scope · offline" : "Current result · unsaved")
        + (report == null ? " · No report loaded."
          : " · " + report.Query.Product + " / " + report.Query.Partner + " / " + report.Query.Flow + " · "
            + report.Query.Year + " months " + report.Query.FromMonth + "–" + report.Query.ToMonth + " · complete " + report.ScopeComplete + " · " + report.Coverage);
      OpportunityUpdateUsActions();
      OpportunityUsViewMessage();
    }

    // Enable US source controls for the current access and busy state.
    private void OpportunityUpdateUsActions() {
      // The keys button stands in for all US controls: when it is null the panel is not built and
      // nothing is touched.
      if (oppUsKeysButton == null) {
        return;
      }
      bool ready = OpportunityAllowed && !oppBusy;
      // Changing keys also needs the data.write permission, not just a free, allowed session.
      oppUsKeysButton.Enabled = ready && EmployeeAccess.Has("data.write");
      oppDibbsButton.Enabled = ready;
      System.Windows.Forms.Control[] queryControls = {
        oppSamTypes, oppSamTitle, oppSamState, oppSamPsc, oppSamNaics, oppSamSolnum, oppSamRequests, oppSamPages,
        oppCensusYear, oppCensusFrom, oppCensusTo, oppCensusProduct, oppCensusPartner, oppCensusFlow,
        oppCensusDownload, oppCensusList, oppCensusSavedScopes, oppDibbsPanel
      };
      foreach (System.Windows.Forms.Control control in queryControls) {
        control.Enabled = ready;
      }
      // Mirrors the guard in OpportunitySaveCensus, plus the write permission.
      oppCensusSave.Enabled = ready && !oppShowSavedCensus && oppCensusReport != null && EmployeeAccess.Has("data.write");
      // Load is only offered once an actual saved-scope choice is selected.
      oppCensusLoad.Enabled = ready && oppCensusSavedScopes.SelectedItem is OpportunityCensusChoice;
      oppCensusCurrent.Enabled = ready && oppShowSavedCensus;
      OpportunityNotice n = OpportunitySelected();
      // For a selected SAM notice, or any US view except saved evidence, the verify button is
      // relabeled and the document reading controls are hidden and disabled.
      if (OpportunitySam(n) || (OpportunityUs && oppViews.SelectedIndex != 3)) {
        oppVerify.Text = "Refresh SAM metadata";
        oppDocuments.Visible = oppReadDocument.Visible = false;
        oppReadDocument.Enabled = false;
      }
    }

    // Clear sensitive/US query fields without changing IMS or non-US providers.
    private void OpportunityClearUs() {
      // Because oppNotices may be the same list object, this can also empty the visible notice
      // list.
      oppUsNotices.Clear();
      oppSamQuery = null;
      oppSamReport = null;
      oppCensusReport = oppCensusSavedReport = null;
      oppShowSavedCensus = false;
      // US filters go back to their defaults: include review on, profile only off, requirement
      // level 0.
      oppUsIncludeReview = true;
      oppUsProfileOnly = false;
      oppUsEligibility = 0;
      // Each control is null-checked since clearing can happen before the US panel is built.
      if (oppCensusResults != null) { oppCensusResults.Items.Clear(); }
      if (oppCensusSavedScopes != null) { oppCensusSavedScopes.Items.Clear(); }
      if (oppCensusMode != null) {
        oppCensusMode.Text = "Business licence and employee access required.";
      }
      foreach (System.Windows.Forms.TextBox t in new[] {
        oppDibbsNsn, oppDibbsCage, oppDibbsReference, oppDibbsNomenclature
      }) {
        if (t != null) { t.Clear(); }
      }
      // An open research dialog is closed; IsDisposed guards against a form that has already gone.
      if (oppUsResearchDialog != null && !oppUsResearchDialog.IsDisposed) { oppUsResearchDialog.Close(); }
      if (oppUsKeysDialog != null && !oppUsKeysDialog.IsDisposed) {
        // The key dialog's text boxes are found through the panel named usKeyBody, searched
        // recursively, and cleared before closing so typed keys do not stay in memory-backed
        // controls.
        foreach (System.Windows.Forms.TextBox t in oppUsKeysDialog.Controls.Find("usKeyBody", true)
            .SelectMany(c => c.Controls.OfType<System.Windows.Forms.TextBox>())) {
          t.Clear();
        }
        // Closing runs the dialog's FormClosed handler, which also resets oppUsKeysDialog to null.
        oppUsKeysDialog.Close();
      }
    }

    // Per-Windows-user protected key entry; existing values are never shown.
    private void OpportunityEditUsKeys() {
      // Key editing requires allowed access, no running job and data.write.
      if (!OpportunityAllowed || oppBusy || !EmployeeAccess.Has("data.write")) {
        return;
      }
      // The using block disposes the dialog once ShowDialog returns.
      using (System.Windows.Forms.Form form = new System.Windows.Forms.Form {
        Text = "US source keys · this Windows user",
        Icon = Icon,
        Font = this.Font,
        Width = 660,
        Height = 400,
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent
      }) {
        // The reference lets OpportunityClearUs find, wipe and close this dialog while it is open.
        oppUsKeysDialog = form;
        System.Windows.Forms.FlowLayoutPanel body = new System.Windows.Forms.FlowLayoutPanel {
          Name = "usKeyBody", Dock = System.Windows.Forms.DockStyle.Fill, FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
          WrapContents = false, AutoScroll = true, Padding = new System.Windows.Forms.Padding(12)
        };
        System.Windows.Forms.Label intro = new System.Windows.Forms.Label {
          AutoSize = true,
          MaximumSize = new System.Drawing.Size(600, 0),
          Text = "Protected for this Windows user outside business data. Existing keys are never displayed. "
            + "Blank replacement preserves a key; Clear explicitly removes it. Import accepts only SAM_API_KEY and CENSUS_API_KEY "
            + "in one selected UTF-8 file."
        };
        body.Controls.Add(intro);
        // Both entry boxes mask input and cap length at 4096 characters.
        System.Windows.Forms.TextBox sam = new System.Windows.Forms.TextBox { Name = "usSamKey", UseSystemPasswordChar = true, MaxLength = 4096, Width = 550 };
        System.Windows.Forms.TextBox census = new System.Windows.Forms.TextBox { Name = "usCensusKey", UseSystemPasswordChar = true, MaxLength = 4096, Width = 550 };
        body.Controls.Add(new System.Windows.Forms.Label { Text = "SAM replacement", AutoSize = true });
        body.Controls.Add(sam);
        System.Windows.Forms.CheckBox clearSam = new System.Windows.Forms.CheckBox { Name = "usClearSam", Text = "Clear SAM key", AutoSize = true };
        body.Controls.Add(clearSam);
        body.Controls.Add(new System.Windows.Forms.Label { Text = "Census replacement", AutoSize = true });
        body.Controls.Add(census);
        System.Windows.Forms.CheckBox clearCensus = new System.Windows.Forms.CheckBox { Name = "usClearCensus", Text = "Clear Census key", AutoSize = true };
        body.Controls.Add(clearCensus);
        System.Windows.Forms.Label status = TextAccessController.Content(new System.Windows.Forms.Label { AutoSize = true, MaximumSize = new System.Drawing.Size(600, 0) });
        body.Controls.Add(status);
        System.Windows.Forms.FlowLayoutPanel buttons = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Bottom, AutoSize = true };
        // The entry boxes are cleared whether saving succeeds or fails; the clear checkboxes are
        // reset only after a successful save.
        System.Windows.Forms.Button save = OppButton("usKeysSave", (s, e) => {
          try {
            OpportunityAccess.RequireWrite();
            OpportunityUsCredentials().Save(sam.Text, census.Text, clearSam.Checked, clearCensus.Checked);
            sam.Clear();
            census.Clear();
            clearSam.Checked = clearCensus.Checked = false;
            status.Text = "Protected source setup saved. A successful request is required to verify access.";
          } catch {
            sam.Clear();
            census.Clear();
            status.Text = "US source setup could not be saved. Review token format and Windows access.";
          }
        });
        save.Text = "Save replacements / clears";
        // Import reads keys from a chosen file through the credentials object; entry boxes are
        // cleared on success or failure.
        System.Windows.Forms.Button import = OppButton("usKeysImport", (s, e) => {
          try {
            OpportunityAccess.RequireWrite();
            using (System.Windows.Forms.OpenFileDialog picker = new System.Windows.Forms.OpenFileDialog {
              Filter = "US setup text (*.txt;*.env)|*.txt;*.env|All files (*.*)|*.*",
              CheckFileExists = true
            }) {
              if (picker.ShowDialog(form) != System.Windows.Forms.DialogResult.OK) {
                return;
              }
              // Access may change while the picker is open; re-check it after it closes.
              OpportunityAccess.RequireWrite();
              // The picked path is passed straight to ImportFile, which does the parsing.
              OpportunityUsCredentials().ImportFile(picker.FileName);
              sam.Clear();
              census.Clear();
              status.Text = "Selected source setup imported and protected. Original file retained.";
            }
          } catch {
            sam.Clear();
            census.Clear();
            status.Text = "Selected setup file could not be imported. Use recognized bounded KEY=value fields.";
          }
        });
        import.Text = "Import selected setup file…";
        // Close only closes the form; clearing happens in the FormClosed handler below.
        System.Windows.Forms.Button close = OppButton("usKeysClose", (s, e) => form.Close());
        close.Text = "Close";
        buttons.Controls.AddRange(new System.Windows.Forms.Control[] { save, import, close });
        form.Controls.Add(body);
        form.Controls.Add(buttons);
        // Runs however the dialog closes, wiping entries and releasing the shared reference.
        form.FormClosed += (s, e) => {
          sam.Clear();
          census.Clear();
          oppUsKeysDialog = null;
        };
        // The callback given to ObservePlanDialog re-checks access; when it is lost, the buttons
        // are disabled, entries wiped and the dialog closed.
        ObservePlanDialog(form, () => {
          bool ready = OpportunityAllowed && EmployeeAccess.Has("data.write");
          save.Enabled = import.Enabled = ready;
          if (!ready) {
            sam.Clear();
            census.Clear();
            form.Close();
          }
        });
        // Modal: this method does not return until the dialog closes.
        form.ShowDialog(this);
      }
    }

    // Metadata only; no description/document reads occur from SAM List/Detail alone.
    private static string OpportunitySamDetails(OpportunityNotice n) {
      // Non-SAM notices contribute no text, so callers can append the result unconditionally.
      if (!OpportunitySam(n)) {
        return "";
      }
      // Lines end in \r\n to match AppendLine on Windows.
      System.Text.StringBuilder b = new System.Text.StringBuilder("\r\nSAM metadata only. Automatic description/document reading is unavailable; manual official-source review is required for current status, related amendments, items and bidder eligibility.\r\n");
      b.AppendLine("Type: " + n.NoticeType + " · active/source status: " + n.SourceStatus).AppendLine(n.ProviderReviewNote);
      // Each source field is written as a name and locator line followed by its raw value line.
      foreach (OpportunitySourceField f in n.SourceFields) {
        b.AppendLine("SOURCE FIELD " + f.Name + " · " + f.Locator).AppendLine(f.Value);
      }
      return b.ToString();
    }

    // Export the rows of the current view with their notes and US source provenance.
    private byte[] OpportunityExportUsBytes() {
      // Read access is checked before any data is collected.
      OpportunityAccess.RequireRead();
      bool marketView = oppViews.SelectedIndex == 2;
      bool savedView = oppViews.SelectedIndex == 3;
      // The Census view exports no notice rows; other views take the notices behind the displayed
      // list rows, skipping items whose Tag is not a notice.
      System.Collections.Generic.List<OpportunityNotice> rows = marketView
        ? new System.Collections.Generic.List<OpportunityNotice>()
        : oppResults.Items.Cast<System.Windows.Forms.ListViewItem>().Select(x => x.Tag as OpportunityNotice).Where(n => n != null).ToList();
      CensusReport report = marketView ? (oppShowSavedCensus ? oppCensusSavedReport : oppCensusReport) : null;
      // SAM query and report are attached only for the live SAM views, never for saved evidence or
      // Census.
      OpportunityExportContext context = new OpportunityExportContext {
        View = oppViews.SelectedTab.Text,
        DisplayFilters = marketView
          ? (oppShowSavedCensus ? "Saved exact Census scope · offline" : "Current Census result")
          : "Profile only " + oppProfileOnly.Checked + "; include review " + oppIncludeReview.Checked + "; requirements " + oppEligibility.Text,
        SavedView = savedView,
        SavedMarketView = marketView && oppShowSavedCensus,
        SamQuery = savedView || marketView ? null : oppSamQuery,
        SamReport = savedView || marketView ? null : oppSamReport,
        CensusReport = report,
        CensusObservations = marketView ? oppCensusResults.Items.Cast<System.Windows.Forms.ListViewItem>().Select(x => x.Tag as CensusObservation).Where(x => x != null).ToList() : new System.Collections.Generic.List<CensusObservation>()
      };
      // Stored notes are looked up per exported row; a repeated Id just overwrites the same entry.
      using (OpportunityStore store = new OpportunityStore(ims.Folder)) {
        foreach (OpportunityNotice n in rows) {
          context.Notes[n.Id] = store.Notes(n.Id);
        }
      }
      // The notes box text for the selected row replaces its stored note, so unsaved edits are
      // exported.
      OpportunityNotice selected = OpportunitySelected();
      if (!marketView && selected != null && rows.Contains(selected)) {
        context.Notes[selected.Id] = oppNotes.Text;
      }
      // The catalogue argument is passed null for US export.
      return OpportunityExport.Build(rows, oppProfile, null, oppCatalog, context);
    }

    // Open the part list tools for one list and its supplier.
    private void ShowPal(System.Windows.Forms.Form owner, string dir, string listPath, PalList list, string supplier) {
      // Import read access is required before the tools open.
      RequireImportsRead();
      // A null supplier becomes an empty string; Shot is true only when a ShotFile is set.
      PalContext p = new PalContext {
        Dir = dir,
        ListPath = listPath,
        List = list,
        Supplier = supplier ?? "",
        BookLang = PalFlow.BookLang(ims.Settings),
        Settings = ims.Settings,
        Shot = ShotFile != null,
        Font = Font,
        Ims = ims
      };
      // The window is placed over the owner, shown modally and disposed afterwards.
      using (PalWindow w = new PalWindow(p)) {
        Quiet.Place(w, owner);
        w.ShowDialog(owner);
      }
    }

    /// <summary>
    /// The button is created once and reused; its text and state are refreshed on every call.
    /// </summary>
    private System.Windows.Forms.Button BuildPartListImageButton() {
      InitializePartListClipboardPaste();
      if (partListImageBtn == null) {
        partListImageBtn = new System.Windows.Forms.Button {
          Name = "partListReadImage", AutoSize = true, AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
          MinimumSize = new System.Drawing.Size(90, 24), Height = 24, Margin = new System.Windows.Forms.Padding(3, 0, 3, 0)
        };
        // A null path makes OpenPartListImage ask for a file.
        partListImageBtn.Click += (s, e) => OpenPartListImage(null);
      }
      RefreshPartListImageButton();
      return partListImageBtn;
    }

    private void RefreshPartListImageButton() {
      if (partListImageBtn == null) {
        return;
      }
      // Text is picked from five language variants by ImportedPartText.T.
      partListImageBtn.Text = ImportedPartText.T("Read image…", "Lire une image…", "Leer imagen…", "Bild lesen…", "读取图片…");
      bool planAllowsImages = PlanAccess.Has("imports");
      // Needs both finder read access and the imports plan feature; the help text says which one
      // is missing for the plan case.
      partListImageBtn.Enabled = FinderReadAllowed && planAllowsImages;
      TextAccessController.SetHelp(partListImageBtn, ImportedPartText.K(planAllowsImages ? "img.tip" : "img.tipPlan"));
    }

    private void OpenPartListImage(string path) {
      try {
        // Any exception from the guard, dialog, checks or reading is shown in a warning box rather
        // than raised.
        ImportedPartAdapter.Guard();
        if (path == null) {
          using (System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog {
            RestoreDirectory = true,
            Filter = ImportedPartText.K("img.filter")
              + "|*.png;*.jpg;*.jpeg;*.jfif;*.tif;*.tiff;*.bmp;*.gif",
            Title = ImportedPartText.T("Read a Part List image", "Lire une image de liste de pièces", "Leer una imagen de lista de piezas", "Bild einer Teileliste lesen", "读取零件清单图片")
          }) {
            if (dialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) {
              return;
            }
            path = dialog.FileName;
          }
        }
        // Known-unreadable pictures get their own message before the general supported-file check
        // runs.
        if (PartListImageInput.IsUnreadablePicture(path)) {
          throw new System.IO.InvalidDataException(ImportedPartText.K("img.type"));
        }
        if (!PartListImageInput.IsSupportedFile(path)) {
          throw new System.IO.InvalidDataException(ImportedPartText.K("img.choose"));
        }
        // Accepted image files go on to OpenReviewedInvoice.
        OpenReviewedInvoice(path);
      } catch (System.Exception exception) {
        // The exception message is shown as is, under a localized title.
        Quiet.Box(this, exception.Message, ImportedPartText.T("Read Part List image", "Lire l'image de liste", "Leer imagen de lista", "Teilelistenbild lesen", "读取清单图片"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
      }
    }

    // Installed catalogue folder for a parts-list root; null when the root has none.
    private static string PartsListCatalogueDirectory(string root) {
      // Roots are compared case-sensitively, so "Deutz" would return null just like an unknown
      // root.
      if (root == "DEUTZ") { return DeutzCatalog.DefaultDirectory; }
      if (root == "VOLVO") { return VolvoCatalog.DefaultDirectory; }
      if (root == "CATERPILLAR") { return CaterpillarCatalog.DefaultDirectory; }
      if (root == "PERKINS") { return PerkinsCatalog.DefaultDirectory; }
      if (root == "HYUNDAI") { return HyundaiCatalog.DefaultDirectory; }
      return null;
    }

    // Caterpillar selectors all match each other; everything else compares ignoring case.
    private static bool SameSelector(string a, string b) {
      // Null becomes empty and surrounding spaces are dropped before comparing.
      a = (a ?? "").Trim();
      b = (b ?? "").Trim();
      // Two selectors accepted by CaterpillarCatalog.Selected count as equal even with different
      // text; otherwise "volvo" and "VOLVO " match.
      if (CaterpillarCatalog.Selected(a) && CaterpillarCatalog.Selected(b)) {
        return true;
      }
      return string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);
    }

    // Every manufacturer catalogue (other than the one selected) that is
    // already installed. The trial offers none.
    private System.Collections.Generic.List<string> InstalledOtherCatalogues(string selected) {
      System.Collections.Generic.List<string> found = new System.Collections.Generic.List<string>();
      // In trial mode the list stays empty, so no other catalogue is ever opened.
      if (TrialCatalogue.IsActive) {
        return found;
      }
      // PartsListCatalogues column 0 holds the selector value and column 1 the root name.
      for (int i = 0; i < PartsListCatalogues.GetLength(0); i++) {
        string value = PartsListCatalogues[i, 0];
        string root = PartsListCatalogues[i, 1];
        // The selected catalogue, or any selector equal to it, is skipped.
        if (SameSelector(value, selected)) {
          continue;
        }
        try {
          // BOSCH counts only with a prepared session; the others need an installed snapshot.
          if (root == "BOSCH") {
            BrandFinderSession bosch;
            if (TryPreparedBrandSession(root, out bosch) && bosch != null) {
              found.Add(value);
            }
          } else {
            string directory = PartsListCatalogueDirectory(root);
            // A catalogue counts as installed when its folder holds a current.txt file.
            if (directory != null && System.IO.File.Exists(System.IO.Path.Combine(directory, "current.txt"))) {
              found.Add(value);
            }
          }
        } catch (System.Exception ex) {
          // Out-of-memory and access failures propagate; any other failure
          // leaves the catalogue unlisted.
          if (ex is System.OutOfMemoryException || ex is System.UnauthorizedAccessException) { throw; }
        }
      }
      return found;
    }

    // Opens the other installed catalogues for querying alongside the selected
    // one, in list order; those still preparing are added to preparing.
    private System.Collections.Generic.List<OtherBrandSource> OtherBrandSessions(string selected, System.Collections.Generic.List<string> preparing) {
      System.Collections.Generic.List<OtherBrandSource> sources = new System.Collections.Generic.List<OtherBrandSource>();
      foreach (string value in InstalledOtherCatalogues(selected)) {
        string root = null;
        // The whole table is scanned, so with duplicate values the last matching root wins.
        for (int i = 0; i < PartsListCatalogues.GetLength(0); i++) {
          if (PartsListCatalogues[i, 0] == value) {
            root = PartsListCatalogues[i, 1];
          }
        }
        BrandFinderSession session = null;
        try {
          // An already prepared session is used directly; BOSCH without one is skipped, while
          // other roots are prepared now.
          if (!TryPreparedBrandSession(root, out session)) {
            if (root == "BOSCH") {
              continue;
            }
            // The root is copied into a local for the lambda, which sets session as a side effect
            // when the catalogue gets built.
            string brand = root;
            PrepareUnifiedCatalogue(this, () => {
              session = BuildPreparedBrandSession(brand);
              return session == null ? null : session.Catalog;
            });
          }
        } catch (CataloguePreparingException) {
          preparing.Add(value);
          continue;
        } catch (System.Exception ex) {
          // The same guard-rail exceptions as above propagate; any other
          // failure just leaves that catalogue out of the filter.
          if (ex is System.OutOfMemoryException || ex is System.UnauthorizedAccessException || !FinderReadAllowed) { throw; }
          continue;
        }
        // Read access is checked again after a possibly long preparation.
        RequireFinderRead();
        // A responsive wrapper is unwrapped to its Inner session; a null session is not added.
        ResponsiveBrandSession responsive = session as ResponsiveBrandSession;
        if (session != null) {
          sources.Add(new OtherBrandSource {
            Selector = value, Session = responsive != null ? responsive.Inner : session
          });
        }
      }
      return sources;
    }
  }
}
