/*
 * Drives a parts-catalogue finder inside a Windows Forms form. It rebuilds the catalogue session,
 * runs searches into partList and renders a text detail for the selected part: relations,
 * replacement chains, engine applications, optional fitment, verified claims and deduplicated
 * sources. The fields finderCatalogSession, finderSelectedPart, finderSourceWasPaid,
 * finderLastTrial, finderLastAllowed and finderChanging hold the shared state. A search stores
 * each CatalogPart in its row's Tag and selects the first row, which feeds ShowSelectedFinderPart
 * and then ShowCatalogueFinderPart. RefreshConsistentFinderAccess tears the finder down when
 * reading is denied or a trial starts, and re-runs the search when access changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace ValroLor {
  public partial class MainForm : System.Windows.Forms.Form {
    /// <summary>
    /// Tears down every piece of catalogue state (Hyundai machine view, batch rows, application
    /// results, selected brand catalogues, the session reference and the current selection) before
    /// rebuilding. It then either reloads the catalogue and its applications or refreshes stock,
    /// and finally re-runs the part search so the list matches the new source.
    /// </summary>
    void RefreshConsistentFinderCatalogue() {
      if (!FinderReadAllowed) { return; }
      DisposeHyundaiMachineControl();
      ClearCatalogueBatch();
      catalogueApplicationResults.Items.Clear();
      if (CaterpillarSelected) { CloseCaterpillarCatalogue(); }
      if (BoschSelected) { CloseBoschCatalogue(); }
      if (PerkinsSelected) { ClosePerkinsCatalogue(); }
      finderCatalogSession = null;
      ClearConsistentFinderSelection();
      if (DeutzSelected) { deutzLoaded = false; }
      if (CatalogueFinderSelected) {
        EnsureFinderCatalogue();
        RefreshCatalogueApplications();
      } else { RefreshFinderStock(); }
      RunPartSearch();
    }
    /// <summary>
    /// Searches the current session for partBox.Text and fills partList with up to 500 hits. Stale
    /// results are discarded if the session changes or access is lost mid-way.
    /// </summary>
    void RunCatalogueFinderSearch() {
      ClearMissingFinderQuery();
      if (!FinderReadAllowed) { return; }
      EnsureFinderCatalogue();
      // Checked again after EnsureFinderCatalogue; without a session there is nothing to search.
      if (finderCatalogSession == null || !FinderReadAllowed) { return; }
      if (CaterpillarSelected && !GetCaterpillarCatalogue().Available) {
        hint1.Text = CaterpillarText.T("unavailable");
        return;
      }
      // Bosch unavailability blocks the search only when the session holds no references; with at
      // least one reference the search still runs.
      if (BoschSelected && !GetBoschCatalogue().Available
          && finderCatalogSession.ReferenceCount == 0) {
        hint1.Text = BoschText.T("unavailable");
        return;
      }
      // Unlike the Caterpillar and Bosch branches, this one also empties the list and hits, so no
      // earlier Perkins results stay on screen.
      if (PerkinsSelected && !GetPerkinsCatalogue().Available) {
        ClearConsistentFinderSelection();
        partList.Items.Clear();
        partHits.Clear();
        hint1.Text = PerkinsText.T("unavailable");
        return;
      }
      try {
        // Keeps a local snapshot so the identity check after Search can tell whether
        // finderCatalogSession was replaced meanwhile.
        var session = finderCatalogSession;
        if (session == null) { return; }
        var found = session.Search(partBox.Text, FinderScope, FinderFamily,
                          finderIncludeCandidates.Checked, 500);
        // Drops the results if reading is no longer allowed or the field no longer points at the
        // snapshot, so hits from an old session never reach the list.
        if (!FinderReadAllowed ||
            !System.Object.ReferenceEquals(session, finderCatalogSession)) {
          return;
        }
        ClearConsistentFinderSelection();
        partHits.Clear();
        // BeginUpdate is paired with EndUpdate in the finally, so an exception while adding rows
        // does not leave the list frozen.
        partList.BeginUpdate();
        try {
          partList.Items.Clear();
          foreach (CatalogPart p in found) {
            var row = partList.Items.Add(new System.Windows.Forms.ListViewItem(
              new[] { p.Brand, p.DisplayNumber, p.Name }));
            // The Tag is what ShowSelectedFinderPart reads back in catalogue mode.
            row.Tag = p;
            row.ToolTipText = p.Brand + " " + p.DisplayNumber + " — " + p.Name;
          }
        } finally { partList.EndUpdate(); }
     // With 0 hits the hint shows the "empty" text; with 3 hits it shows the "matches" text
     // formatted with 3.
     hint1.Text = found.Count == 0 ? Cf("empty")
       : ConsistentFinderText.F("matches", found.Count);
        if (found.Count == 0) {
          ShowMissingFinderQuery(partBox.Text.Trim(), false);
        }
        // Selecting row 0 is followed by an explicit ShowSelectedFinderPart call, so the detail
        // pane is filled right after the search.
        if (partList.Items.Count > 0) {
          partList.Items[0].Selected = true;
          ShowSelectedFinderPart();
        }
      } catch (System.UnauthorizedAccessException) {
        RefreshConsistentFinderAccess();
      } catch (System.Exception ex) {
        ClearConsistentFinderSelection();
        hint1.Text = ex.Message;
      }
    }
    /// <summary>
    /// Has two modes. Outside catalogue mode it shows the partHits entry at the selected index,
    /// only when that index is in range. In catalogue mode it reads the CatalogPart from the
    /// selected row's Tag.
    /// </summary>
    void ShowSelectedFinderPart() {
      if (!CatalogueFinderSelected) {
        if (partList.SelectedIndices.Count > 0 &&
            partList.SelectedIndices[0] < partHits.Count) {
          Show(partHits[partList.SelectedIndices[0]]);
        }
        return;
      }
      if (!FinderReadAllowed || partList.SelectedItems.Count == 0) {
        ClearConsistentFinderSelection();
        return;
      }
      var part = partList.SelectedItems[0].Tag as CatalogPart;
      if (part != null) { ShowCatalogueFinderPart(part, null); }
    }
    /// <summary>
    /// True only when reading is allowed and, during an active trial, the last access check also
    /// saw a trial and no source was added while outside trial. For example, with a trial active,
    /// finderLastTrial true and finderSourceWasPaid false, it gives true; with finderSourceWasPaid
    /// true it gives false.
    /// </summary>
    bool FinderSourceReadAllowed {
      get {
        return FinderReadAllowed && (!TrialCatalogue.IsActive ||
               (finderLastTrial && !finderSourceWasPaid));
      }
    }
    /// <summary>
    /// Resets the detail pane and source state. Each control is null-checked because this runs from
    /// paths such as searches and access refreshes where those controls may not exist yet.
    /// </summary>
    void ClearConsistentFinderSelection() {
      ClearMissingFinderQuery();
      finderSourceWasPaid = false;
      finderSelectedPart = null;
      details.Clear();
      if (finderSourceList != null) { finderSourceList.Items.Clear(); }
      if (finderOpenSource != null) { finderOpenSource.Enabled = false; }
      if (finderVariants != null) { finderVariants.ClearViews(); }
      if (finderStock != null) { finderStock.Text = ""; }
      if (btnAddStock != null) {
        btnAddStock.Enabled = btnAddInvoice.Enabled = false;
      }
      listOtherSelected = null; UpdateRfqFinderButtons();
    }
    /// <summary>
    /// Skips the entry when the list is missing, the URL fails PublicFinderUrl, or the exact same
    /// URL string is already listed. Each accepted add sets finderSourceWasPaid from whether a
    /// trial is active at that moment.
    /// </summary>
    void AddFinderSource(string label, string url) {
      if (finderSourceList == null || !PublicFinderUrl(url) ||
          finderSourceList.Items.Cast<FinderSourceChoice>()
                          .Any(s => s.Url == url)) { return; }
      finderSourceWasPaid = !TrialCatalogue.IsActive;
      finderSourceList.Items.Add(new FinderSourceChoice { Label = label, Url = url });
    }
    /// <summary>
    /// Builds the full text detail for one part. context is null when called from the search list
    /// and set when called from the applications list. A trial, a missing session or a null part
    /// only clears the selection.
    /// </summary>
    void ShowCatalogueFinderPart(CatalogPart part, EngineIdentity context) {
      if (!FinderReadAllowed || finderCatalogSession == null ||
          part == null || TrialCatalogue.IsActive) {
        ClearConsistentFinderSelection(); return;
      }
      try {
        ClearConsistentFinderSelection();
        // The part is fetched again from the current catalogue by Id. The rest of the method works
        // on this copy, not on the possibly stale row Tag, and stops if the Id is no longer
        // present.
        finderSelectedPart = finderCatalogSession.Catalog.Get(part.Id);
        curPart = -1;
        if (finderSelectedPart == null) { return; }
        part = finderSelectedPart;
        var catalog = finderCatalogSession.Catalog;
        FinderDetailRecord detailRecord = new FinderDetailRecord {
          Catalogue = catalog,
          Brand = part.Brand,
          Number = part.DisplayNumber,
          Name = part.Name,
          IncludeCandidates = finderIncludeCandidates.Checked
        };
        var text = new System.Text.StringBuilder();
        text.AppendLine(part.Brand + "  " + part.DisplayNumber);
        text.AppendLine(part.Name);
        text.AppendLine(L.T("up.status." + part.Status));
        if (CaterpillarSelected) {
          text.AppendLine(CaterpillarText.T("notice"));
        }
        if (BoschSelected) { text.AppendLine(BoschText.T("notice")); }
        if (PerkinsSelected) { text.AppendLine(PerkinsText.T("notice")); }
        if (HyundaiSelected) {
          text.AppendLine(HyundaiText.T("qualification"));
        }
        text.AppendLine();
        text.AppendLine(Cf("comparisons"));
        // A relation may name the selected part at either end, so the other end is taken: for part
        // 7, a relation 7→9 and a relation 9→7 both give part 9. Candidate relations are skipped
        // unless the checkbox is ticked.
        var rels = catalog.Relations(part.Id);
        var evidence = new List<CatalogEvidence>(part.Evidence);
        foreach (CatalogRelation r in rels) {
          if (!finderIncludeCandidates.Checked
              && (r.Kind == "candidate" || r.Evidence.Candidate)) { continue; }
          var other = catalog.Get(r.FromId == part.Id ? r.ToId : r.FromId);
          if (other != null) {
            var line = FinderRelationText(r);
            text.AppendLine(line); detailRecord.AddCatalogue(other, line);
            evidence.Add(r.Evidence);
          }
        }
        // The dash appears only when the catalogue has no relations at all; if every relation was
        // filtered out or pointed at a missing part, nothing is printed here.
        if (rels.Count == 0) { text.AppendLine("—"); }
        text.AppendLine(Cf("candidateNote"));
        text.AppendLine();
        // The value returned here is kept until the end, where RelatedNumbers.Continue uses it
        // after the detail text has been set.
        var relatedSearch = RelatedNumbers.AppendCatalogue(
          text, catalog, part, finderIncludeCandidates.Checked, rels,
          detailRecord.SetOtherNumbers);
        text.AppendLine(Cf("replacements"));
        // Only paths with at least one link are rendered; a path made of the part alone counts as
        // no replacement.
        var chain = catalog.ReplacementChains(part.Id, 12, 256);
        bool replacementShown = false;
        foreach (CatalogReplacementPath path in chain.Paths.Where(
                   p => p.Links.Count > 0)) {
          replacementShown = true;
          // Produces, for example, "A 1 → B 2 → C 3 [reason]". The bracketed text is the localized
          // end reason of that path.
          var sequence = string.Join(" → ", path.Parts.Select(
            p => p.Brand + " " + p.DisplayNumber).ToArray())
            + " [" + L.T("up.end." + path.EndReason) + "]";
          text.AppendLine(sequence);
          // Every part on the path except the selected one is recorded in the structured detail
          // under the full sequence text.
          foreach (CatalogPart item in path.Parts.Where(p => p.Id != part.Id)) {
            detailRecord.AddCatalogue(item, sequence);
          }
          evidence.AddRange(path.Links.Select(r => r.Evidence));
        }
        if (!replacementShown) {
          text.AppendLine(VerifiedReplacementUi.ChainNotice(
              catalog, part.Id, Cf("noReplacements")));
        }
        // The chain flags are independent, so several warning lines can appear together.
        if (chain.Ambiguous) { text.AppendLine(L.T("up.ambiguous")); }
        if (chain.CycleDetected) { text.AppendLine(L.T("up.cycle")); }
        if (chain.Truncated) { text.AppendLine(L.T("up.truncated")); }
        if (chain.HasMissingTarget) { text.AppendLine(L.T("up.end.missing_target")); }
        text.AppendLine();
        text.AppendLine(Cf("applications"));
        var apps = catalog.Applications(part.Id);
        if (apps.Count == 0) { text.AppendLine(Cf("noApplications")); }
        foreach (CatalogApplication a in apps) {
          // An empty serial bound is shown as "?", so an open-ended range reads "123 — ?".
          text.AppendLine(a.EngineBrand + "  " + a.Family + "  " + a.Model + "  " +
            Cf("serial") + ": " + (a.SerialFrom == "" ? "?" : a.SerialFrom) +
            " — " + (a.SerialTo == "" ? "?" : a.SerialTo));
          evidence.Add(a.Evidence);
        }
        // The fitment check runs only with an engine context, which the applications list supplies
        // through CatalogueEngineContext.
        if (context != null) {
          var f = catalog.Assess(part.Id, context);
          text.AppendLine();
          text.AppendLine(Cf("check") + ": " + L.T("up.status." + f.Status));
          foreach (CatalogFitmentRow row in f.Rows) {
            text.AppendLine(L.T("up.status." + row.Status) + " · " +
                            L.T("up.reason." + row.Reason));
          }
        }
        // Verified claims are optional per catalogue. The section and its sources are added only
        // when the description is non-empty.
        var replacementClaims = VerifiedReplacementClaims.For(catalog);
        var verified = replacementClaims == null ? ""
                       : replacementClaims.Describe(part.Id);
        if (verified != "") {
          text.AppendLine();
          text.AppendLine(VerifiedReplacementUi.Heading);
          text.AppendLine(verified);
          evidence.AddRange(replacementClaims.Sources(part.Id));
        }
        text.AppendLine();
        text.AppendLine(Cf("sources"));
        // Null evidence is skipped. Entries sharing SourceId, Page and Note collapse to the first
        // one, so a source cited by several relations is listed once. Each listed source is also
        // offered in the source list through AddFinderSource.
        foreach (CatalogEvidence ev in evidence.Where(e => e != null)
                     .GroupBy(e => e.SourceId + "\t" + e.Page + "\t" + e.Note)
                     .Select(g => g.First())) {
          text.AppendLine(ev.Publisher + " · " + ev.Title);
          text.AppendLine(ev.Edition + " · " + ev.Page);
          text.AppendLine(ev.Url); text.AppendLine(ev.Note); text.AppendLine();
          AddFinderSource(ev.Publisher + " · " + ev.Title, ev.Url);
        }
        // The structured detail is set before the source list is selected and stock and variants
        // are refreshed, which these later steps may rely on.
        SetStructuredFinderDetail(detailRecord, text.ToString());
        if (finderSourceList.Items.Count > 0) { finderSourceList.SelectedIndex = 0; }
        UpdateFinderStockLabel(); RefreshFinderVariants();
        RelatedNumbers.Continue(details, relatedSearch);
      } catch (System.UnauthorizedAccessException) {
        ClearConsistentFinderSelection();
      } catch (System.ObjectDisposedException) {
        ClearConsistentFinderSelection(); finderCatalogSession = null;
      }
    }
    /// <summary>
    /// Fills the source list for a legacy part by walking a linked list of links: LinkHead[part]
    /// gives the first link and LinkNext the next. The walk stops on a negative or out-of-range
    /// index.
    /// </summary>
    void UpdateLegacyFinderSources(int part) {
      if (!consistentFinderReady || CatalogueFinderSelected
          || !FinderReadAllowed) { return; }
      finderSourceList.Items.Clear(); finderOpenSource.Enabled = false;
      finderSelectedPart = null;
      if (data == null || data.SrcUrl == null || part < 0
          || data.LinkHead == null || part >= data.LinkHead.Length) { return; }
      if (data.LSrc == null || data.LinkNext == null) { return; }
      for (int link = data.LinkHead[part]; link >= 0 &&
           link < data.LinkNext.Length; link = data.LinkNext[link]) {
        // Two link entries share one LSrc entry: link 4 and link 5 both map to LSrc[2].
        int linkIndex = link / 2;
        if (linkIndex >= data.LSrc.Length) { continue; }
        int src = data.LSrc[linkIndex];
        if (src < 0 || src >= data.SrcUrl.Length) { continue; }
        // A missing title array or an out-of-range index gives an empty label; the URL still has
        // to pass AddFinderSource's checks.
        AddFinderSource(data.SrcTitle != null && src < data.SrcTitle.Length
                        ? data.SrcTitle[src] : "", data.SrcUrl[src]);
      }
      if (finderSourceList.Items.Count > 0) { finderSourceList.SelectedIndex = 0; }
    }
    /// <summary>
    /// Re-evaluates access and updates the UI to match. trialChanged is true only on a switch into
    /// trial, and changed is true whenever the allowed flag flips. There are three cases: full
    /// teardown on denial or trial start; reopening the trial view when the loaded vault scope no
    /// longer matches; or a fresh search after access changes.
    /// </summary>
    void RefreshConsistentFinderAccess() {
      if (!consistentFinderReady || IsDisposed || Disposing) { return; }
      bool trialNow = TrialCatalogue.IsActive;
      bool trialChanged = trialNow && !finderLastTrial;
      finderLastTrial = trialNow; bool allowed = FinderReadAllowed;
      bool changed = finderLastAllowed != allowed; finderLastAllowed = allowed;
      finderVerifiedClaims.Visible = allowed && !trialNow;
      UpdateSavedFinderAccess(allowed);
      // The search box and list are enabled only when reading is allowed and there is something to
      // search: the catalogue finder, or loaded legacy data.
      partBox.Enabled = listBox.Enabled = allowed && (CatalogueFinderSelected ||
                                                      data != null);
      finderFilters.Enabled = allowed; catalogueMachinePanel.Enabled = allowed;
      // Clears every list, hit set, session and brand catalogue so nothing read before the change
      // stays visible. It then reopens the trial selection only if a trial is active and reading
      // is still allowed.
      if (!allowed || trialChanged) {
        typeTimer.Stop(); DisposeHyundaiMachineControl();
        CloseCaterpillarCatalogue(); CloseBoschCatalogue();
        ClosePerkinsCatalogue();
        ClearCatalogueBatch(); finderCatalogSession = null;
        ClearConsistentFinderSelection(); partList.Items.Clear();
        listView.Items.Clear(); listHits.Clear(); listOther.Clear(); partHits.Clear();
        catalogueApplicationResults.Items.Clear(); catalogueEngineFamily.Items.Clear();
        catalogueEngineModel.Items.Clear(); machParts.Items.Clear(); engList.Items.Clear();
        curPart = -1; hint1.Text = Cf("denied");
        if (trialNow) {
          ForgetTrialView();
          if (trialChanged) { SetTrialBrandChoices(); }
          if (allowed) { OpenTrialSelection(false); }
        }
      } else if (trialNow && data != null &&
                 data.VaultScope != TrialVault.ActiveScope()) {
        ForgetTrialView();
        OpenTrialSelection(false);
      } else if (changed) {
        if (trialNow) { OpenTrialSelection(false); }
        else if (CatalogueFinderSelected) { EnsureFinderCatalogue(); }
        RunPartSearch();
      }
      UpdateFinderStockLabel(); RefreshPartListImageButton();
    }
    /// <summary>
    /// Re-applies localized captions. In catalogue mode it re-runs the search so the list and
    /// detail text are rebuilt in the new language.
    /// </summary>
    void ApplyConsistentFinderLanguage() {
      if (!consistentFinderReady) { return; }
      finderVerifiedClaims.Text = VerifiedReplacementUi.Heading;
      finderScopeLabel.Text = Cf("scope"); finderFamilyLabel.Text = Cf("family");
      finderIncludeCandidates.Text = Cf("candidates"); finderSavedButton.Text = Cf("saved"); finderRefresh.Text = Cf("refresh");
      finderCatalogueTools.Text = Cf("catalogues"); finderOpenSource.Text = global::ValroLor.VolvoText.T("Open source");
      // The "all" entries are replaced while finderChanging is set, so selection handlers that
      // check this flag ignore the swap.
      finderChanging = true;
      try {
        if (finderFilterScope.Items.Count > 0) { finderFilterScope.Items[0] = Cf("all"); }
        if (finderFilterFamily.Items.Count > 0) { finderFilterFamily.Items[0] = Cf("all"); }
      } finally { finderChanging = false; }
      ApplyCatalogueApplicationsLanguage();
      if (CatalogueFinderSelected) {
        hintList.Text = Cf("batchHint"); FitHintList();
        if (FinderReadAllowed) { RunCatalogueFinderSearch(); }
      }
    }
    /// <summary>
    /// Reads the catalogue from the current session, so it needs finderCatalogSession to be
    /// non-null.
    /// </summary>
    string FinderRelationText(CatalogRelation relation) {
      return FinderRelationText(relation, finderCatalogSession.Catalog);
    }
    /// <summary>
    /// A relation end missing from the catalogue is shown as "?", for example "A 1 → (kind) → ?".
    /// </summary>
    string FinderRelationText(CatalogRelation relation, UnifiedPartCatalog catalog) {
      var from = catalog.Get(relation.FromId);
      var to = catalog.Get(relation.ToId);
      return (from == null ? "?" : from.Brand + " " + from.DisplayNumber) + " → " +
             L.T("up.relation." + relation.Kind) + " → " +
             (to == null ? "?" : to.Brand + " " + to.DisplayNumber);
    }
    ImsItem CatalogueFinderStockItem() {
      return CatalogueFinderStockItem(finderSelectedPart);
    }
    /// <summary>
    /// The buttons and stock label are visible whenever plan and employee stock-read rights exist.
    /// Enabling them needs more: a selected part, no trial, and a loaded, writable inventory. The
    /// invoice button also needs sales rights.
    /// </summary>
    void UpdateCatalogueFinderStockLabel() {
      bool canRead = FinderReadAllowed && !TrialCatalogue.IsActive
        && finderSelectedPart != null && PlanAccess.Has("stock")
        && EmployeeAccess.Has("stock.read");
      bool canWrite = canRead && ims != null && ims.Loaded && !ims.ReadOnly;
      btnAddStock.Visible = btnAddInvoice.Visible = finderStock.Visible =
        PlanAccess.Has("stock") && EmployeeAccess.Has("stock.read");
      btnAddStock.Enabled = canWrite && EmployeeAccess.Has("stock.write");
      btnAddInvoice.Enabled = canWrite && PlanAccess.Has("sales")
        && EmployeeAccess.Has("sales.read")
        && EmployeeAccess.Has("sales.write");
      // The stock text is looked up only when reading is allowed; otherwise the label is blank.
      ImsItem item = canRead ? CatalogueFinderStockItem() : null;
      finderStock.Text = item == null ? ""
        : L.F("finderInStock", Qty(item.Qty), Money(item.SalePrice) + " " + Cur(),
              item.Location);
    }
    /// <summary>
    /// Sends the selected catalogue part to Sales as one line at sale price when invoice is true;
    /// otherwise it goes to Inventory. The access requirements are checked before the null checks.
    /// </summary>
    void UseCatalogueFinderReference(bool invoice) {
      if (TrialCatalogue.IsActive) { ClearConsistentFinderSelection(); return; }
      RequireFinderRead();
      PlanAccess.Require("stock");
      EmployeeAccess.Require("stock.read");
      if (finderSelectedPart == null || ims == null) { return; }
      ims.Guard();
      var part = finderSelectedPart;
      var item = CatalogueFinderStockItem();
      if (invoice) {
        PlanAccess.Require("sales");
        EmployeeAccess.Require("sales.read");
        EmployeeAccess.Require("sales.write");
        if (item == null) { Warn(L.F("notInStock", part.DisplayNumber)); return; }
        mainTabs.SelectedTab = pgSales;
        // A new document is opened when the current one is read-only or there is none, so the line
        // always goes to an editable document.
        if (sReadOnly || sCur == null) { NewDoc(); }
        AddLine(item, 1, item.SalePrice);
        return;
      }
      EmployeeAccess.Require("stock.write");
      mainTabs.SelectedTab = pgInv;
      // A part already in stock opens in receive mode. An unknown part opens add mode with number,
      // brand and name filled and the focus on location.
      if (item != null) {
        SelectInvItem(item.Id);
        InvMode("receive");
      } else {
        InvMode("add");
        fNumber.Text = part.DisplayNumber;
        fBrand.Text = part.Brand;
        fName.Text = part.Name;
        fLocation.Focus();
      }
    }
    /// <summary>
    /// Empties the batch rows, session, brand, list view and summary, then updates the RFQ button
    /// to match the empty list.
    /// </summary>
    void ClearCatalogueBatch() {
      ClearReviewedImportResults();
      catalogueBatchRows.Clear(); catalogueBatchSession = null;
      catalogueBatchBrand = null;
      listView.Items.Clear(); listSummary.Text = ""; UpdateListRfqButton();
    }
    /// <summary>
    /// Unwraps a ResponsiveBrandSession to its inner session. The result is null when the session
    /// is missing or is not a Hyundai session.
    /// </summary>
    HyundaiFinderSession CurrentHyundaiSession() {
      var session = finderCatalogSession;
      var responsive = session as ResponsiveBrandSession;
      return (responsive == null ? session : responsive.Inner) as HyundaiFinderSession;
    }
    /// <summary>
    /// The fields are nulled before disposal, so code reading them never sees a disposed control.
    /// The panel's other children, hidden by RefreshHyundaiMachineControl, are made visible again.
    /// </summary>
    void DisposeHyundaiMachineControl() {
      var control = hyundaiMachineControl;
      hyundaiMachineControl = null;
      hyundaiMachineCatalogue = null;
      if (control != null) {
        if (control.Parent != null) { control.Parent.Controls.Remove(control); }
        control.Dispose();
      }
      if (catalogueMachinePanel != null) {
        foreach (System.Windows.Forms.Control item in catalogueMachinePanel.Controls) {
          item.Visible = true;
        }
      }
    }
    /// <summary>
    /// Returns the machine control when the catalogue is available. Otherwise it returns a fill
    /// panel with a message and a download button.
    /// </summary>
    System.Windows.Forms.Control CreateHyundaiMachineView(HyundaiCatalog catalogue) {
      CatalogueCacheSources.Guard();
      if (catalogue.Available) { return HyundaiUi.CreateMachineControl(catalogue); }
      var panel = new System.Windows.Forms.Panel {
        Name= "hyundai.unavailable", Dock = System.Windows.Forms.DockStyle.Fill
      };
      var label= new System.Windows.Forms.Label { Text = HyundaiText.T("unavailable"),
        Dock = System.Windows.Forms.DockStyle.Fill,
        TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
      var download = new System.Windows.Forms.Button {
        Name= "hyundai.download", AutoSize = true, Dock = System.Windows.Forms.DockStyle.Bottom,
        Text = ReadabilityText.P("Download Hyundai catalogue",
          "Télécharger le catalogue Hyundai", "Descargar el catálogo Hyundai",
          "Hyundai-Katalog herunterladen", "下载现代目录")
      };
      // Access is checked again at click time, since it may have changed after the panel was
      // built.
      download.Click += delegate { if (FinderReadAllowed && !TrialCatalogue.IsActive) {
        HyundaiDelivery.ShowDownload(this); } };
      panel.Controls.Add(label); panel.Controls.Add(download);
      return panel;
    }
    /// <summary>
    /// Rebuilds the Hyundai view when there is none, it was disposed, or the session now holds a
    /// different catalogue instance. The panel's other children are hidden while it is shown.
    /// </summary>
    void RefreshHyundaiMachineControl() {
      if (!HyundaiSelected || !FinderReadAllowed) { DisposeHyundaiMachineControl(); return; }
      var session = CurrentHyundaiSession();
      if (session == null) { return; }
      var catalogue = session.Hyundai;
      if (hyundaiMachineControl == null ||
          hyundaiMachineControl.IsDisposed ||
          !ReferenceEquals(hyundaiMachineCatalogue, catalogue)) {
        DisposeHyundaiMachineControl();
        hyundaiMachineControl = CreateHyundaiMachineView(catalogue);
        hyundaiMachineCatalogue = catalogue;
        foreach (System.Windows.Forms.Control item in catalogueMachinePanel.Controls) {
          item.Visible = false;
        }
        catalogueMachinePanel.Controls.Add(hyundaiMachineControl);
      }
      hyundaiMachineControl.Dock = System.Windows.Forms.DockStyle.Fill;
      hyundaiMachineControl.Visible = true;
      hyundaiMachineControl.BringToFront();
    }
    /// <summary>
    /// Builds the applications tab: a two-column table with family, model and serial in rows 0 to 2
    /// and the search button in row 3, a hint label and a results list.
    /// </summary>
    void BuildCatalogueApplications() {
      catalogueMachinePanel = new System.Windows.Forms.Panel {
        Name = "catalogueMachinePanel", Dock = System.Windows.Forms.DockStyle.Fill, Visible = false
      };
      var panel = new System.Windows.Forms.TableLayoutPanel {
        Dock = System.Windows.Forms.DockStyle.Top, AutoSize = true,
        AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink, ColumnCount = 2,
        Padding = new System.Windows.Forms.Padding(3)
      };
      panel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(
        System.Windows.Forms.SizeType.AutoSize));
      panel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(
        System.Windows.Forms.SizeType.Percent, 100F));
      catalogueEngineFamily = new System.Windows.Forms.ComboBox {
        Name = "catalogueEngineFamily", Dock = System.Windows.Forms.DockStyle.Fill,
        DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList
      };
      catalogueEngineModel = new System.Windows.Forms.ComboBox {
        Name = "catalogueEngineModel", Dock = System.Windows.Forms.DockStyle.Fill,
        DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList
      };
      catalogueEngineSerial = new System.Windows.Forms.TextBox {
        Name = "catalogueEngineSerial", Dock = System.Windows.Forms.DockStyle.Fill, MaxLength = 100
      };
      string[] keys = { "family", "model", "serial" };
      System.Windows.Forms.Control[] controls = { catalogueEngineFamily,
        catalogueEngineModel, catalogueEngineSerial };
      for (int i = 0; i < 3; i++) {
        var label = new System.Windows.Forms.Label {
          Text = Cf(keys[i]), AutoSize = true, Margin = new System.Windows.Forms.Padding(2, 7, 7, 3)
        };
        catalogueEngineLabels.Add(label);
        panel.Controls.Add(label, 0, i); panel.Controls.Add(controls[i], 1, i);
      }
      catalogueFindApplications = FinderButton("findApplications");
      panel.Controls.Add(catalogueFindApplications, 1, 3);
      catalogueApplicationHint = new System.Windows.Forms.Label {
        Text = Cf("applicationHint"), Dock = System.Windows.Forms.DockStyle.Top,
        AutoSize = true, MaximumSize = new System.Drawing.Size(500, 0),
        Padding = new System.Windows.Forms.Padding(4)
      };
      catalogueApplicationResults = MakeList(3, new[] { ReadableFairDetails, 130, 260 });
      catalogueApplicationResults.Name = "catalogueApplicationResults";
      // Order matters for docking: WinForms docks the last-added control first, so the input table
      // sits at the top with the hint below it.
      catalogueMachinePanel.Controls.Add(catalogueApplicationResults);
      catalogueMachinePanel.Controls.Add(catalogueApplicationHint);
      catalogueMachinePanel.Controls.Add(panel);
      tm.Controls.Add(catalogueMachinePanel);
      // Changing the family refills the model list, unless a programmatic change has set
      // finderChanging.
      catalogueEngineFamily.SelectedIndexChanged += delegate {
        if (!finderChanging) { FillCatalogueModels(); }
      };
      catalogueFindApplications.Click += delegate { RefreshCatalogueApplications(); };
      // Picking a result shows that part with the engine context typed in the form, so the fitment
      // check is included.
      catalogueApplicationResults.SelectedIndexChanged += delegate {
        if (catalogueApplicationResults.SelectedItems.Count == 0) { return; }
        var part = catalogueApplicationResults.SelectedItems[0].Tag as CatalogPart;
        if (part != null) { ShowCatalogueFinderPart(part, CatalogueEngineContext(part.Brand)); }
      };
      // The hint wraps at the panel width minus 8, with a floor of 100: a width of 600 gives 592,
      // and a width of 50 gives 100.
      catalogueMachinePanel.Resize += delegate {
        catalogueApplicationHint.MaximumSize = new System.Drawing.Size(
          System.Math.Max(100, catalogueMachinePanel.ClientSize.Width - 8), 0);
      };
      // Switching to the applications tab refreshes the results, except while the tour is
      // navigating.
      tabs.SelectedIndexChanged += delegate {
        if (!finderTourNavigating && consistentFinderReady &&
            CatalogueFinderSelected && tabs.SelectedTab == tm) {
          RefreshCatalogueApplications();
        }
      };
      ApplyCatalogueApplicationsLanguage();
    }
    /// <summary>
    /// Refills the family and model lists from the session. The previous finderChanging value is
    /// saved and restored rather than reset to false, so a caller's own guard survives nested
    /// calls.
    /// </summary>
    void FillCatalogueModels() {
      if (HyundaiSelected) { RefreshHyundaiMachineControl(); return; }
      if (catalogueEngineFamily == null || !FinderReadAllowed) { return; }
      bool oldChanging = finderChanging; finderChanging = true;
      try {
        // Index 0 is the "all" entry, so in that case the family falls back to FinderFamily.
        var family = catalogueEngineFamily.SelectedIndex > 0
          ? catalogueEngineFamily.SelectedItem as string : FinderFamily;
        var session = finderCatalogSession;
        var families = session == null ? new List<string>()
          : session.Families(FinderScope);
        var models = session == null ? new List<string>()
          : session.Models(FinderScope, family);
        // The lists are not touched if access was lost or the session was replaced during the
        // queries.
        if (!FinderReadAllowed || !ReferenceEquals(session, finderCatalogSession)) {
          return;
        }
        catalogueEngineFamily.Items.Clear(); catalogueEngineFamily.Items.Add(Cf("all"));
        foreach (string m in families) { catalogueEngineFamily.Items.Add(m); }
        // The previous family is re-selected if it still exists; otherwise "all" at index 0 is
        // selected.
        catalogueEngineFamily.SelectedIndex = family != null &&
          catalogueEngineFamily.Items.Contains(family)
          ? catalogueEngineFamily.Items.IndexOf(family) : 0;
        catalogueEngineModel.Items.Clear(); catalogueEngineModel.Items.Add(Cf("all"));
        foreach (string m in models) { catalogueEngineModel.Items.Add(m); }
        catalogueEngineModel.SelectedIndex = 0;
      } finally { finderChanging = oldChanging; }
    }
    /// <summary>
    /// Returns null for a Hyundai brand, which skips the fitment check. The "all" entries at index
    /// 0 become empty family and model values, and the serial is trimmed.
    /// </summary>
    EngineIdentity CatalogueEngineContext(string brand) {
      return HyundaiCatalog.Selected(brand) ? null : new EngineIdentity {
        Brand = brand,
        Family = catalogueEngineFamily.SelectedIndex > 0
          ? catalogueEngineFamily.Text : "",
        Model = catalogueEngineModel.SelectedIndex > 0
          ? catalogueEngineModel.Text : "",
        Serial = catalogueEngineSerial.Text.Trim()
      };
    }
  }
}
