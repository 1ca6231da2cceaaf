/*
 * Builds the hotel-reservation tab of the trade-fair workspace and manages saved-supplier
 * snapshots for the exhibitor results. The hotel part keeps three things in step: the
 * fair/any-destination radio buttons, an edition picker copied from fairEditionPicker, and a
 * FairHotelsView created only when first needed. The radio handlers, the picker handler and the
 * tab handler all lead into FairEnsureHotelView or FairRefreshHotelWorkspace, and those finish in
 * FairSyncHotelMode. The flags fairHotelSyncingMode and fairHotelSelectingEdition stop code-driven
 * changes to the radios and picker from re-entering those handlers. The supplier part keeps
 * fairSavedRows and fairSavedLegacyIds, which map each displayed result to its snapshot in
 * fairSavedStore and to an older in-place shortlist id in fairStore; FairRefreshSavedFlags or
 * FairBrowseSavedSuppliers rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm
    {
        /// <summary>
        /// Splits pgFairs into an exhibitors tab and a hotels tab and wires every hotel control to
        /// the shared mode and edition fields. It returns the exhibitors page so the caller can
        /// fill it with the existing exhibitor search UI. The hotels tab starts with only the
        /// choice bar and the prompt panel; the FairHotelsView itself is created later by
        /// FairEnsureHotelView.
        /// </summary>
        private TabPage FairBuildHotelWorkspace()
        {
            fairWorkspaceTabs = new WorkspaceSectionTabs { Name = "fairWorkspaceTabs", Dock = DockStyle.Fill };
            fairExhibitorsPage = new TabPage { Name = "fairExhibitorsPage", Padding = new Padding(0), BackColor = SystemColors.Control };
            fairHotelsPage = new TabPage { Name = "fairHotelsPage", Padding = new Padding(6), BackColor = SystemColors.Control };

            var editionBar = new Panel { Name = "hotelEditionBar", TabIndex = 1 };
            fairHotelEditionBar = editionBar;
            fairHotelModeBar = new FlowLayoutPanel { Name = "hotelModeBar", WrapContents = true, Margin = Padding.Empty, TabIndex = 0 };
            fairHotelModeFair = new RadioButton {
                Name = "hotelModeFair", AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 2, 24, 2)
            };
            // Any-destination starts checked. It is set in the initializer, before the
            // CheckedChanged handlers are attached, so it does not mark the mode as chosen by the
            // user.
            fairHotelModeAny = new RadioButton {
                Name = "hotelModeAny", AutoSize = true, UseMnemonic = false,
                Margin = new Padding(0, 2, 6, 2), Checked = true
            };
            fairHotelModeBar.Controls.Add(fairHotelModeFair);
            fairHotelModeBar.Controls.Add(fairHotelModeAny);
            // CheckedChanged fires for the button being unchecked as well as the one being
            // checked, so each handler acts only for the newly checked button, giving one
            // FairChooseHotelMode call per switch.
            fairHotelModeFair.CheckedChanged += (sender, e) => { if (fairHotelModeFair.Checked) FairChooseHotelMode(false); };
            fairHotelModeAny.CheckedChanged += (sender, e) => { if (fairHotelModeAny.Checked) FairChooseHotelMode(true); };
            fairHotelEditionPickerLabel = new Label { UseMnemonic = false, TabIndex = 0 };
            fairHotelEditionPicker = new ComboBox {
                Name = "hotelFairEditionPicker",
                DropDownStyle = ComboBoxStyle.DropDownList,
                IntegralHeight = false, DropDownHeight = 250, TabIndex = 1
            };
            editionBar.Controls.Add(fairHotelEditionPicker);
            editionBar.Controls.Add(fairHotelEditionPickerLabel);
            // The choice bar gets references to the mode bar, the picker panel, the caption and
            // the combo box, so it can lay them out and hide the picker through ShowPicker.
            fairHotelChoiceBar = new HotelChoiceBar {
                Name = "hotelChoiceBar", Dock = DockStyle.Top, Height = 36,
                Padding = new Padding(0, 0, 0, 6), TabIndex = 0,
                Choice = fairHotelModeBar, Picker = editionBar,
                Caption = fairHotelEditionPickerLabel, List = fairHotelEditionPicker
            };
            fairHotelChoiceBar.Controls.Add(fairHotelModeBar);
            fairHotelChoiceBar.Controls.Add(editionBar);
            fairHotelEditionPicker.SelectedIndexChanged += (sender, e) => {
                // The guided tour borrows this control with its data access
                // withdrawn and then restores it; that restore is not a user
                // choice and must not pull a second workspace into the tour.
                if (finderTourNavigating || fairHotelSelectingEdition) return;
                // Picking the placeholder item, whose Edition is null, clears fairHotelEdition.
                fairHotelEdition = (fairHotelEditionPicker.SelectedItem as FairEditionChoice)?.Edition;
                FairRefreshHotelWorkspace(fromPicker: true);
                FairUpdateActions();
            };

            // The Fill control is added before the Bottom-docked actions panel. WinForms docks
            // from the back of the z-order, so the actions panel takes its strip first and the
            // hint fills what remains. The same order is used for the page and for the notes
            // dialog.
            var hotelPanel = new Panel { Dock = DockStyle.Fill, Name = "fairHotelChoosePanel", TabIndex = 1 };
            fairHotelChooseHint = new Label {
                Dock = DockStyle.Fill, Padding = new Padding(24),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter, UseMnemonic = false
            };
            var chooseActions = new FlowLayoutPanel {
                Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true, Padding = new Padding(6)
            };
            fairHotelChooseButton = FairButton(chooseActions);
            // The button gives keyboard and mouse users a direct way to open the edition list that
            // the hint text refers to.
            fairHotelChooseButton.Click += (sender, e) => {
                fairHotelEditionPicker.Focus();
                fairHotelEditionPicker.DroppedDown = true;
            };
            hotelPanel.Controls.Add(fairHotelChooseHint);
            hotelPanel.Controls.Add(chooseActions);

            fairHotelsPage.Controls.Add(hotelPanel);
            fairHotelsPage.Controls.Add(fairHotelChoiceBar);
            fairWorkspaceTabs.TabPages.Add(fairExhibitorsPage);
            fairWorkspaceTabs.TabPages.Add(fairHotelsPage);
            // The hotel view is built or refreshed only when the user actually opens the hotels
            // tab. Tab switches made by the guided tour are ignored.
            fairWorkspaceTabs.SelectedIndexChanged += (sender, e) => {
                if (!finderTourNavigating && fairWorkspaceTabs.SelectedTab == fairHotelsPage) FairEnsureHotelView();
            };
            pgFairs.Controls.Add(fairWorkspaceTabs);
            FairApplyHotelWorkspaceLanguage();
            return fairExhibitorsPage;
        }
        /// <summary>
        /// Creates the hotel view on first use, or points an existing view at the current mode. In
        /// fair mode with no edition picked it only syncs the bar, so the prompt stays visible
        /// instead of an empty view. On first creation, RefreshAccess and FairSyncHotelMode run
        /// again after FairCreateHotelView.
        /// </summary>
        private void FairEnsureHotelView()
        {
            if (fairClosing) return;
            if (fairHotelsView == null)
            {
                // Until the user picks a mode, it follows the edition. With no edition the default
                // is any-destination; with an edition it is fair mode.
                if (!fairHotelModeChosen) fairHotelAnyDestination = fairHotelEdition == null;
                // First entry begins with the complete mode decision.
                if (!fairHotelAnyDestination && fairHotelEdition == null) { FairSyncHotelMode(); return; }
                FairCreateHotelView();
            }
            else if (fairHotelAnyDestination) fairHotelsView.ShowAnyDestination();
            else fairHotelsView.UpdateEdition(fairHotelEdition);
            fairHotelsView.RefreshAccess();
            FairSyncHotelMode();
        }
        /// <summary>
        /// Builds the FairHotelsView with callbacks instead of fixed values. The folder, tour state
        /// and readability exclusion are read each time the view asks. The view replaces the prompt
        /// panel inside the hotels page.
        /// </summary>
        private FairHotelsView FairCreateHotelView()
        {
            if (!fairHotelModeChosen) fairHotelAnyDestination = fairHotelEdition == null;
            // In any-destination mode the view is given a null edition, so a previously picked
            // fair does not constrain it.
            var view = new FairHotelsView(fairHotelAnyDestination ? null : fairHotelEdition, fairHotelAnyDestination) {
                Name = "fairHotelsView", Dock = DockStyle.Fill, TabIndex = 2,
                WorkspaceFolder = () => ims != null ? ims.Folder : ImsStore.DefaultFolder(),
                TourNavigating = () => finderTourNavigating || (finderTour != null && !finderTour.IsDisposed),
                PhotoWindowOpening = window => { if (readability != null) readability.ExcludeDialog(window); }
            };
            FairConfigureHotelView(view);
            // Changes inside the view, such as a stay starting, feed back into the radio and
            // prompt state.
            view.StateChanged += (sender, e) => FairSyncHotelMode();
            fairHotelsView = view;
            fairHotelChooseHint.Parent.Visible = false;
            // The view is added to the hotels page itself, beside the prompt panel rather than
            // inside it. BringToFront makes it dock after the Top choice bar, so it fills the
            // space below the bar.
            fairHotelChooseHint.Parent.Parent.Controls.Add(view);
            view.BringToFront();
            FairSyncHotelMode();
            return view;
        }
        /// <summary>
        /// Handles a user's mode choice from the radios. It is skipped while FairSyncHotelMode is
        /// setting the radios itself or while the form is closing.
        /// </summary>
        private void FairChooseHotelMode(bool any)
        {
            if (fairHotelSyncingMode || fairClosing) return;
            fairHotelModeChosen = true;
            fairHotelAnyDestination = any;
            // Only fair mode without an edition skips view creation. That case just shows the
            // prompt to pick an edition.
            if (fairHotelsView != null || any || fairHotelEdition != null) FairEnsureHotelView();
            else FairSyncHotelMode();
        }
        /// <summary>
        /// Pushes the effective mode onto the UI: radio states, radio enabling, picker visibility,
        /// and whether the prompt or the view is shown. A live view's own AnyDestination takes
        /// priority over the field. Each property is assigned only when it differs, which avoids
        /// repeated change events and layout passes.
        /// </summary>
        private void FairSyncHotelMode()
        {
            if (fairHotelModeBar == null || fairHotelModeBar.IsDisposed) return;
            var view = fairHotelsView != null && !fairHotelsView.IsDisposed ? fairHotelsView : null;
            bool any = view != null ? view.AnyDestination : fairHotelAnyDestination;
            bool activeStay = view != null && view.ReservationActive;
            // While this flag is set, the CheckedChanged events caused below reach
            // FairChooseHotelMode and return at once. The finally block clears the flag even if a
            // handler throws.
            fairHotelSyncingMode = true;
            try {
                if (fairHotelModeAny.Checked != any) fairHotelModeAny.Checked = any;
                if (fairHotelModeFair.Checked == any) fairHotelModeFair.Checked = !any;
            } finally { fairHotelSyncingMode = false; }
            // Existing stays and their child records must not be orphaned by a
            // mode switch.
            fairHotelModeFair.Enabled = fairHotelModeAny.Enabled = !activeStay;
            if (fairHotelChoiceBar.ShowPicker == any) fairHotelChoiceBar.ShowPicker = !any;
            // The prompt shows only in fair mode when there is no view, or the view has neither a
            // stay nor an active reservation. For example, any=false with a view whose HasStay is
            // true gives showChoice=false, so the view stays visible.
            bool showChoice = !any && (view == null || (!view.HasStay && !activeStay));
            if (fairHotelChooseHint.Parent.Visible != showChoice) fairHotelChooseHint.Parent.Visible = showChoice;
            if (view != null && view.Visible == showChoice) view.Visible = !showChoice;
            var prompt = fairHotelChooseHint.Parent;
            // Passes the view (when one exists), the prompt panel and the choice bar to KeepOrder
            // in that order. With no view, only the last two are passed.
            FairHotelsView.KeepOrder(fairHotelChoiceBar.Parent, view != null ? new Control[] { view, prompt, fairHotelChoiceBar } : new Control[] { prompt, fairHotelChoiceBar });
        }
        /// <summary>
        /// Applies a new fairHotelEdition to the hotel workspace and then moves the picker to the
        /// matching item. fromPicker is true only when the user picked from this picker, and only
        /// then is the mode allowed to change.
        /// </summary>
        private void FairRefreshHotelWorkspace(bool fromPicker)
        {
            // A missing edition or a null Id both become "", so both compare equal to the
            // placeholder.
            string edition = fairHotelEdition != null ? (fairHotelEdition.Id ?? "") : "";
            if (fromPicker)
            {
                // The switch back to fair mode happens only when the id actually changed and a
                // view already exists. Re-selecting the same fair, or picking one before any view
                // exists, leaves the user's mode alone.
                if (fairHotelEdition != null && edition != fairHotelModeEditionId && fairHotelsView != null)
                    fairHotelAnyDestination = false;   // picking a fair returns to its constrained mode
                fairHotelModeEditionId = edition;
            }
            if (fairHotelsView != null) { if (!fairHotelAnyDestination) fairHotelsView.UpdateEdition(fairHotelEdition); FairSyncHotelMode(); }
            else if (fairWorkspaceTabs != null && fairWorkspaceTabs.SelectedTab == fairHotelsPage) FairEnsureHotelView();
            // The flag check stops a re-entrant call. Setting SelectedIndex below raises
            // SelectedIndexChanged, and the picker handler returns while the flag is set.
            if (fairHotelEditionPicker != null && !fairHotelSelectingEdition)
            {
                fairHotelSelectingEdition = true;
                try {
                    for (int i = 0; i < fairHotelEditionPicker.Items.Count; i++)
                    {
                        var choice = fairHotelEditionPicker.Items[i] as FairEditionChoice;
                        // Compares by Id, not by reference, because the picker holds copies of the
                        // choices. A null fairHotelEdition matches the placeholder item, whose
                        // Edition is null.
                        if ((choice != null && choice.Edition != null ? choice.Edition.Id : "") == (fairHotelEdition != null ? fairHotelEdition.Id : ""))
                        { fairHotelEditionPicker.SelectedIndex = i; break; }
                    }
                } finally { fairHotelSelectingEdition = false; }
            }
        }
        /// <summary>
        /// Rebuilds the hotel picker from the main fairEditionPicker. The result is a placeholder
        /// first, then a copy of each item that has an edition, with the current edition kept
        /// selected. The flag keeps the handler from treating the refill as a user choice.
        /// </summary>
        private void FairFillHotelEditions()
        {
            if (fairHotelEditionPicker == null || fairEditionPicker == null) return;
            string selected = fairHotelEdition != null ? fairHotelEdition.Id : "";
            fairHotelSelectingEdition = true;
            fairHotelEditionPicker.BeginUpdate();
            try
            {
                fairHotelEditionPicker.Items.Clear();
                fairHotelEditionPicker.Items.Add(new FairEditionChoice { Caption = L.T("fairChooseEdition") });
                foreach (FairEditionChoice choice in fairEditionPicker.Items)
                {
                    if (choice.Edition == null) continue;
                    int index = fairHotelEditionPicker.Items.Add(new FairEditionChoice { Edition = choice.Edition, Entry = choice.Entry, Caption = choice.Caption });
                    if (choice.Edition.Id == selected) fairHotelEditionPicker.SelectedIndex = index;
                }
                // If the current edition is no longer among the main picker's items, it is
                // appended with a "Fair · City" caption. That keeps it selected instead of
                // silently dropping to the placeholder.
                if (fairHotelEditionPicker.SelectedIndex < 0 && fairHotelEdition != null)
                    fairHotelEditionPicker.SelectedIndex = fairHotelEditionPicker.Items.Add(new FairEditionChoice {
                        Edition = fairHotelEdition, Caption = fairHotelEdition.Fair + " · " + fairHotelEdition.City });
                // If nothing matched and there is no current edition, the placeholder at index 0
                // is selected, so the list never shows a blank selection.
                if (fairHotelEditionPicker.SelectedIndex < 0) fairHotelEditionPicker.SelectedIndex = 0;
            } finally { fairHotelEditionPicker.EndUpdate(); fairHotelSelectingEdition = false; }
        }
        /// <summary>
        /// Returns early until FairBuildHotelWorkspace has run, because every control used here is
        /// created there. The open hotel view, if any, is re-translated too.
        /// </summary>
        private void FairApplyHotelWorkspaceLanguage()
        {
            if (fairWorkspaceTabs == null) return;
            fairExhibitorsPage.Text = PlanText("Exhibitors", "Exposants", "Expositores", "Aussteller", "参展商");
            fairHotelsPage.Text = PlanText("Hotel reservations", "Réservations d’hôtel", "Reservas de hotel", "Hotelreservierungen", "酒店预订");
            fairHotelChooseHint.Text = PlanText(
                "Choose a fair edition above to prepare your stay, or choose “Any destination” to book a hotel anywhere. You can edit the city, country and travel dates. Hotel stays are paid separately.",
                "Choisissez une édition ci-dessus, ou « Toute destination » pour réserver un hôtel n’importe où. Ville, pays et dates restent modifiables. Les séjours sont payés séparément.",
                "Seleccione arriba una edición, o «Cualquier destino» para reservar un hotel en cualquier lugar. Puede editar ciudad, país y fechas. El alojamiento se paga por separado.",
                "Oben eine Messeausgabe wählen oder „Beliebiges Reiseziel“, um ein Hotel überall zu buchen. Stadt, Land und Reisedaten sind änderbar. Hotelaufenthalte werden separat bezahlt.",
                "请在上方选择一届展会，或选择“任意目的地”在任何地方预订酒店。您可以修改城市、国家和旅行日期。酒店住宿需另行付费。");
            fairHotelModeFair.Text = L.T("hotelModeFair");
            fairHotelModeAny.Text = L.T("hotelModeAny");
            fairHotelChooseButton.Text = L.T("fairChooseEdition");
            fairHotelEditionPickerLabel.Text = L.T("fairChooseEdition");
            if (fairHotelsView != null) fairHotelsView.ApplyLanguage();
        }
        // Record-level shortlisting is independent of the global editable
        // shortlist.
        private bool FairEnsureSavedStore()
        {
            // The store is created once and cached. Later calls return true without checking ims
            // again.
            if (fairSavedStore != null) return true;
            if (ims == null || !ims.Loaded) { FairMessage(L.T("fairPickRow")); return false; }
            // Snapshots live in a TradeFairs subfolder of the loaded workspace and follow its
            // read-only flag.
            fairSavedStore = new FairSavedSupplierStore(System.IO.Path.Combine(ims.Folder, "TradeFairs"), ims.ReadOnly);
            return true;
        }
        /// <summary>
        /// Recomputes the Shortlisted flag and the snapshot map for the results now shown. Both
        /// maps are cleared first. If the store cannot be opened, the maps stay empty and the
        /// Shortlisted flags keep their previous values. A store error part way through is passed
        /// to FairFail, leaving the maps partly filled.
        /// </summary>
        private void FairRefreshSavedFlags()
        {
            fairSavedRows.Clear();
            fairSavedLegacyIds.Clear();
            if (!FairEnsureSavedStore()) return;
            try
            {
                foreach (var result in fairShown)
                {
                    string id = fairSavedStore.FindId(result);
                    // FindId returns an empty string when the result has no snapshot, so the flag
                    // follows the length check.
                    result.Shortlisted = id.Length > 0;
                    if (id.Length > 0) fairSavedRows[result] = fairSavedStore.Get(id);
                }
            } catch (Exception e) { FairFail(e); }
        }
        /// <summary>
        /// Replaces the shown results with saved snapshots that match the current filters, narrowed
        /// to the selected edition when one is set. Legacy in-place shortlist rows are merged in,
        /// and the view switches to saved mode.
        /// </summary>
        private void FairBrowseSavedSuppliers()
        {
            if (fairBusy || !FairRequirePremium() || !FairEnsureSavedStore()) return;
            try
            {
                EmployeeAccess.Require("tradefairs.read");
                var query = FairQuery(); query.OnlyShortlist = true;
                string editionId = FairSelectedEditionId();
                fairSavedRows.Clear();
                fairSavedLegacyIds.Clear();
                // An empty editionId means no edition is selected, so snapshots from every edition
                // are kept.
                var saved = fairSavedStore.List(query).Where(s => editionId.Length == 0 || s.Result.Edition.Id == editionId).ToList();
                fairShown = saved.Select(s => s.Result).ToList();
                foreach (var item in saved) fairSavedRows[item.Result] = item;
                // Older builds Shortlisted an exhibitor in place. Present those
                // rows beside true snapshots so no authority is lost. Editing one
                // mirrors the state in the old resource; new saves have no mirror.
                string cachePath = System.IO.Path.Combine(ims.Folder, "TradeFairs", "exhibitors.sqlite3");
                // Legacy rows are read only if the old exhibitor cache file exists and fairStore
                // can be opened. Otherwise the list holds snapshots alone.
                if (System.IO.File.Exists(cachePath) && FairEnsureStore())
                    foreach (var row in fairStore.Search(query).Where(r => editionId.Length == 0 || r.Edition.Id == editionId))
                    {
                        string snapshotId = fairSavedStore.FindId(row);
                        var existingSaved = saved.FirstOrDefault(s => s.Id == snapshotId);
                        // A legacy row that already has a snapshot is not shown twice. Its legacy
                        // id is attached to the snapshot's result instead, so removing the
                        // snapshot also clears the old flag.
                        if (existingSaved != null) fairSavedLegacyIds[existingSaved.Result] = row.Exhibitor.Id;
                        else if (fairShown.Count < query.Limit)
                        {
                            fairShown.Add(row);
                            fairSavedLegacyIds[row] = row.Exhibitor.Id;
                        }
                    }
                fairSavedMode = true;
                // Live mode and its report are dropped, and the shortlist-only box is ticked, so
                // the filter UI matches what is listed.
                fairLiveMode = false; fairLiveReport = null; fairShortlistOnly.Checked = true;
                FairRenderResults();
                FairMessage(PlanText("Saved suppliers", "Fournisseurs enregistrés", "Proveedores guardados", "Gespeicherte Lieferanten", "已保存供应商") + ": " + fairShown.Count + ". " +
                    PlanText("Current filters apply. Snapshots retain their original source verification date.",
                        "Les filtres actuels s’appliquent. Les fiches gardent la date de vérification de leur source.",
                        "Se aplican los filtros actuales. Las fichas conservan la fecha de verificación original.",
                        "Die aktuellen Filter gelten. Gespeicherte Einträge behalten das ursprüngliche Prüfdatum.",
                        "应用当前筛选条件。快照保留原始来源的核实日期。")
                );
            } catch (Exception e) { FairFail(e); }
        }
        /// <summary>
        /// Saves, removes or un-flags one result depending on what backs it. Guard and Require run
        /// outside any try here, so their exceptions reach the caller.
        /// </summary>
        private void FairToggleSavedSupplier(FairResult result)
        {
            if (!FairEnsureSavedStore()) return;
            ims.Guard(); EmployeeAccess.Require("tradefairs.write");
            string id = fairSavedStore.FindId(result);
            // A snapshot exists, so this is a removal. It asks for confirmation first, and
            // cancelling leaves everything unchanged.
            if (id.Length > 0)
            {
                if (Quiet.Box(this, BusinessActionsText.T("removeSupplierAsk"), "Harbor Lane Apps", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                fairSavedStore.Remove(id);
                // The legacy flag is cleared only when the row came with a legacy id, which
                // FairBrowseSavedSuppliers records.
                string legacy; if (fairSavedLegacyIds.TryGetValue(result, out legacy) && fairStore != null) fairStore.SetShortlist(legacy, false);
                result.Shortlisted = false;
                fairSavedRows.Remove(result);
            }
            else if (fairSavedMode && fairSavedLegacyIds.TryGetValue(result, out var legacyId) && fairStore != null)
            {
                fairStore.SetShortlist(legacyId, false);
                result.Shortlisted = false;
            }
            else
            {
                var saved = fairSavedStore.Save(result);
                fairSavedRows[result] = saved;
                result.Shortlisted = true;
            }
            // Saved mode reloads the list, so removed rows disappear. Otherwise the results are
            // re-rendered and the same row index is selected again, if it is still in range.
            if (fairSavedMode) { FairBrowseSavedSuppliers(); }
            else
            {
                int index = fairShown.IndexOf(result);
                FairRenderResults();
                if (index >= 0 && index < fairResults.Items.Count)
                {
                    fairResults.Items[index].Selected = true;
                    fairResults.Items[index].EnsureVisible();
                }
                FairMessage(PlanText("Supplier shortlist updated. Saved snapshots are available after restart.",
                    "Liste de fournisseurs mise à jour. Les fiches restent disponibles après redémarrage.",
                    "Lista actualizada. Las fichas siguen disponibles tras reiniciar.",
                    "Lieferantenliste aktualisiert. Gespeicherte Einträge bleiben nach dem Neustart verfügbar.",
                    "供应商清单已更新。重启后仍可查看保存的快照。"));
            }
        }
        /// <summary>
        /// Sets the text and enabled state of the saved-supplier buttons from the caller's flags
        /// and the current state. Notes can be edited only for the picked row when it has a
        /// snapshot in fairSavedRows.
        /// </summary>
        private void FairApplySavedActions(bool picked, bool writable, bool premium, bool employeeWrite)
        {
            if (fairSavedBrowseButton == null) return;
            fairSavedBrowseButton.Text = PlanText("Saved suppliers", "Fournisseurs enregistrés", "Proveedores guardados", "Gespeicherte Lieferanten", "已保存供应商");
            // Browsing needs a loaded workspace and read permission, because FairEnsureSavedStore
            // and the browse itself depend on both.
            fairSavedBrowseButton.Enabled = !fairBusy && premium && EmployeeAccess.Has("tradefairs.read") && ims != null && ims.Loaded;
            fairSavedNotesButton.Text = PlanText("Supplier notes", "Notes fournisseur", "Notas del proveedor", "Lieferantennotizen", "供应商备注");
            var picked_result = FairPicked();
            fairSavedNotesButton.Enabled = picked && writable && premium && employeeWrite && picked_result != null && fairSavedRows.ContainsKey(picked_result);
            if (fairRestoreSupplierButton != null)
            {
                fairRestoreSupplierButton.Text = BusinessActionsText.T("restoreSupplier");
                fairRestoreSupplierButton.Enabled = !fairBusy && writable && premium && employeeWrite;
            }
        }
        /// <summary>
        /// Lists removed snapshots in a drop-down menu under the restore button. Choosing one
        /// restores it and reloads the saved view.
        /// </summary>
        private void FairRestoreSupplier()
        {
            if (!FairRequirePremium() || !FairEnsureSavedStore()) return;
            ims.Guard(); EmployeeAccess.Require("tradefairs.write");
            var menu = new ContextMenuStrip();
            foreach (var item in fairSavedStore.ListRemoved())
            {
                // The id is copied into a local, so each menu item's handler restores its own
                // snapshot.
                string id = item.Id;
                menu.Items.Add(item.Result.Exhibitor.Name + " — " + item.Result.Edition.Fair + " " + item.Result.Edition.Year, null,
                    (sender, e) => {
                        // The workspace guard and write permission are checked again on click,
                        // because they are read when the item is chosen, not when the menu was
                        // built.
                        try { ims.Guard(); EmployeeAccess.Require("tradefairs.write"); fairSavedStore.Restore(id); FairBrowseSavedSuppliers(); }
                        catch (Exception error) { FairFail(error); }
                    });
            }
            // An empty menu is disposed at once and a message is shown instead of an empty pop-up.
            // A shown menu disposes itself when it closes.
            if (menu.Items.Count == 0) { menu.Dispose(); FairMessage(BusinessActionsText.T("noRemovedSuppliers")); return; }
            menu.Closed += (sender, e) => menu.Dispose();
            menu.Show(fairRestoreSupplierButton, new Point(0, fairRestoreSupplierButton.Height));
        }
        /// <summary>
        /// Appends the snapshot time, the notes and a reminder about what saving does not confirm
        /// to the details text. It does nothing for rows without a snapshot.
        /// </summary>
        private void FairAppendSavedDetails(FairResult result)
        {
            FairSavedSupplier saved;
            if (result == null || !fairSavedRows.TryGetValue(result, out saved) || saved == null) return;
            fairDetails.AppendText("\r\n" + PlanText("Saved snapshot", "Fiche enregistrée", "Ficha guardada", "Gespeicherter Eintrag", "保存的快照") + ": " + saved.SnapshotUtc +
                "\r\n" + PlanText("Notes", "Notes", "Notas", "Notizen", "备注") + ": " + saved.Notes +
                "\r\n" + PlanText("Saving preserves these source facts; it does not reconfirm future attendance or authorization.",
                    "La sauvegarde conserve les informations de la source ; elle ne reconfirme ni participation future ni agrément.",
                    "Guardar conserva los datos de la fuente; no confirma una asistencia futura ni una autorización.",
                    "Speichern bewahrt die Quelldaten; zukünftige Teilnahme oder Autorisierung werden nicht erneut bestätigt.",
                    "保存会保留来源信息，不代表重新确认未来参展或授权关系。"));
        }
        /// <summary>
        /// Opens a modal editor for the picked row's snapshot notes. Afterwards the details pane is
        /// redrawn, whether the dialog was saved or closed.
        /// </summary>
        private void FairEditSavedNotes()
        {
            FairResult result = FairPicked();
            FairSavedSupplier saved;
            if (fairBusy || result == null || !fairSavedRows.TryGetValue(result, out saved) || !FairRequirePremium() || !FairEnsureSavedStore()) return;
            using (var dialog = new Form { Text = PlanText("Supplier notes", "Notes fournisseur", "Notas del proveedor", "Lieferantennotizen", "供应商备注"), Width = 650, Height = 400, MinimumSize = new Size(350, 240), Font = this.Font, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false })
            {
                var header = new Label { Text = result.Exhibitor.Name + " — " + result.Edition.Fair + " " + result.Edition.Year, Dock = DockStyle.Top, Height = 40, Padding = new Padding(8), UseMnemonic = false };
                // MaxLength caps typed input at 8000 characters. The editor starts from the cached
                // snapshot's notes.
                var notes = new TextBox { Name = "fairSavedNotesEditor", Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 8000, Text = saved.Notes };
                var status = TextAccessController.Content(new Label { Dock = DockStyle.Bottom, Height = 38, UseMnemonic = false, ForeColor = Color.Firebrick });
                var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(5) };
                var save = FairButton(actions); save.Name = "fairSavedNotesSave"; save.Text = PlanText("Save notes", "Enregistrer les notes", "Guardar notas", "Notizen speichern", "保存备注");
                var close = FairButton(actions); close.Text = L.T("btnClose"); close.DialogResult = DialogResult.Cancel;
                save.Click += (sender, e) => {
                    // After saving, the snapshot is read back from the store into fairSavedRows,
                    // so the details pane shows the stored notes. A failure is shown in the status
                    // label and the dialog stays open for another try.
                    try { ims.Guard(); EmployeeAccess.Require("tradefairs.write"); fairSavedStore.UpdateNotes(saved.Id, notes.Text); fairSavedRows[result] = fairSavedStore.Get(saved.Id); dialog.DialogResult = DialogResult.OK; dialog.Close(); }
                    catch (Exception error) { status.Text = error.Message; }
                };
                dialog.Controls.Add(notes); dialog.Controls.Add(header); dialog.Controls.Add(status); dialog.Controls.Add(actions);
                // Setting the close button as CancelButton lets Escape close the dialog without
                // saving.
                dialog.CancelButton = close;
                dialog.ShowDialog(this);
            }
            FairShowDetails();
        }
        /// <summary>
        /// True only when finder reading is allowed and finderDetailTrial equals
        /// TrialCatalogue.IsActive. If either value changes so they no longer match, the result is
        /// false until they match again.
        /// </summary>
        private bool StructuredFinderAllowed {
            get { return FinderReadAllowed && finderDetailTrial == TrialCatalogue.IsActive; }
        }
    }
}
