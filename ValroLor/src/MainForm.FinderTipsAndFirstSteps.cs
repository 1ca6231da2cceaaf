/*
 * Builds the Finder's saved-search menu of favourites and recent queries, reopens a saved entry
 * into the part search, runs the guided spotlight tour across the workspace tabs, and adds "first
 * step" prompt buttons to the Finder, fair and opportunity panes. Each saved-menu action goes back
 * through UseSavedFinderStore with the file path of the store the menu was built from, so a later
 * click acts on that same store. The tour snapshots scroll positions and selected tabs over the
 * whole control tree before it starts, builds each tab's steps only when that tab is opened, and
 * puts the snapshot back when the tour is disposed. Each first-step button is created once by its
 * Build method, and its Refresh method recomputes its text and visibility.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Ampersands are doubled so a catalogue name or part number holding "&amp;" shows it
        /// literally instead of underlining the next letter. Name marks the item's role, so all
        /// favourite entries share one name. A null click leaves the item as a plain submenu
        /// header.
        /// </summary>
        private static ToolStripMenuItem SavedMenuItem(string label, string name, Action click)
        {
            var item = new ToolStripMenuItem { Text = label.Replace("&", "&&"), Name = name };
            if (click != null)
                item.Click += delegate { click(); };
            return item;
        }
        /// <summary>
        /// The button follows the access flag directly. An open menu survives only while access is
        /// allowed and UseSavedFinderStore still runs its callback for the path the menu was built
        /// from. Otherwise the menu is disposed and both fields are cleared, so none of its items
        /// can act later.
        /// </summary>
        private void UpdateSavedFinderAccess(bool allowed)
        {
            finderSavedButton.Enabled = allowed;
            if (finderSavedMenu == null) return;
            bool current = false;
            // current stays false when access is denied or when the callback is not run for the
            // remembered path, and either case falls through to disposing the menu.
            if (allowed) UseSavedFinderStore(finderSavedMenuPath, true, delegate(FinderSavedStore store) { current = true; });
            if (current) return;
            finderSavedMenu.Dispose();
            finderSavedMenu = null;
            finderSavedMenuPath = null;
        }
        private void OpenSavedFinderMenu()
        {
            // FlushRecentFinderSearch runs before the store is opened, ahead of store.Recent()
            // being read below.
            FlushRecentFinderSearch();
            UseSavedFinderStore(null, false, delegate(FinderSavedStore store)
            {
                // Only one menu is kept. The previous one is disposed, and finderSavedMenuPath
                // records the store the new one came from for UpdateSavedFinderAccess.
                if (finderSavedMenu != null) finderSavedMenu.Dispose();
                var menu = new ContextMenuStrip();
                finderSavedMenu = menu;
                finderSavedMenuPath = store.FilePath;
                // Favourites are filtered to catalogues currently listed in brandBox. Entries for
                // other catalogues are hidden here but stay in the store.
                var favourites = store.Favourites().Where(p => brandBox.Items.Contains(p.Catalogue)).ToList();
                // The selection is captured when the menu is built, so the Add action stores this
                // part even if the selection changes before the click.
                var selected = SelectedSavedFinderPart();
                var add = SavedMenuItem(Cf("addFavourite"), "addFavourite",
                    delegate { UseSavedFinderStore(store.FilePath, false, s => s.SetFavourite(selected, true)); });
                // Add is disabled when nothing is selected or when SameFavourite reports the part
                // is already a favourite.
                add.Enabled = selected != null && !favourites.Any(p => SameFavourite(p, selected));
                menu.Items.Add(add);
                var favouriteMenu = SavedMenuItem(Cf("favourites"), "favourites", null);
                var remove = SavedMenuItem(Cf("removeFavourite"), "removeFavourite", null);
                foreach (var favourite in favourites)
                {
                    SavedFinderPart item = favourite;
                    // The brand is shown only when it differs from the catalogue, ignoring case.
                    // Catalogue "A", brand "a", number "12" gives "A · 12", while brand "B" gives
                    // "A · B 12".
                    string label = String.Equals(item.Catalogue, item.Brand, StringComparison.OrdinalIgnoreCase) ? item.Catalogue + " · " + item.Number : item.Catalogue + " · " + item.Brand + " " + item.Number;
                    // Opening a favourite passes the saved part, so OpenSavedFinderEntry tries to
                    // select that exact row. Forgetting one calls SetFavourite with false.
                    favouriteMenu.DropDownItems.Add(SavedMenuItem(label, "openFavourite", delegate { UseSavedFinderStore(store.FilePath, false, s => OpenSavedFinderEntry(item.Catalogue, item.Number, item)); }));
                    remove.DropDownItems.Add(SavedMenuItem(label, "forgetFavourite", delegate { UseSavedFinderStore(store.FilePath, false, s => s.SetFavourite(item, false)); }));
                }
                // Both submenus are enabled only if at least one favourite survived the catalogue
                // filter.
                favouriteMenu.Enabled = remove.Enabled = favourites.Count > 0;
                menu.Items.Add(favouriteMenu);
                menu.Items.Add(remove);
                menu.Items.Add(new ToolStripSeparator());
                var recents = SavedMenuItem(Cf("recents"), "recent", null);
                // Each recent row is read as catalogue at index 0 and query at index 1.
                foreach (var row in store.Recent())
                {
                    string catalogue = row[0];
                    string query = row[1];
                    // Recents for unlisted catalogues are skipped. Opening one passes no part, so
                    // no row is preselected, and then calls Remember for that catalogue and query
                    // again.
                    if (brandBox.Items.Contains(catalogue))
                        recents.DropDownItems.Add(SavedMenuItem(catalogue + " · " + query, "openRecent", delegate { UseSavedFinderStore(store.FilePath, false, s => { OpenSavedFinderEntry(catalogue, query, null); s.Remember(catalogue, query); }); }));
                }
                recents.Enabled = recents.DropDownItems.Count > 0;
                menu.Items.Add(recents);
                var clear = SavedMenuItem(Cf("clearRecent"), "clearRecent", delegate { UseSavedFinderStore(store.FilePath, false, s => s.ClearRecent()); });
                // Clear follows recents.Enabled, which counts only the rows listed here, not every
                // row in the store.
                clear.Enabled = recents.Enabled;
                menu.Items.Add(clear);
                // The menu drops down directly below the button's bottom edge.
                menu.Show(finderSavedButton, 0, finderSavedButton.Height);
            });
        }
        /// <summary>
        /// Returns without any change when finder reading is not allowed or the catalogue is not in
        /// brandBox. openingSavedFinderEntry is true for the rest of the call and is reset in
        /// finally even if a step throws.
        /// </summary>
        private void OpenSavedFinderEntry(string catalogue, string query, SavedFinderPart part)
        {
            if (!FinderReadAllowed || !brandBox.Items.Contains(catalogue)) return;
            openingSavedFinderEntry = true;
            try
            {
                brandBox.SelectedItem = catalogue;
                tabs.SelectedTab = tp;
                // For a favourite in catalogue mode, the filters are reset to the first scope, the
                // first family and included candidates, so filters left from an earlier search do
                // not hide the saved part. finderChanging is held while this happens.
                if (part != null && CatalogueFinderSelected)
                {
                    finderChanging = true;
                    try
                    {
                        if (finderFilterScope.Items.Count > 0) finderFilterScope.SelectedIndex = 0;
                        // Families are refilled after the scope change, so index 0 is picked from
                        // the list that matches the new scope.
                        FillFinderFamilies();
                        if (finderFilterFamily.Items.Count > 0) finderFilterFamily.SelectedIndex = 0;
                        finderIncludeCandidates.Checked = true;
                    }
                    finally { finderChanging = false; }
                }
                // The query is written, typeTimer is stopped and RunPartSearch is called directly,
                // so the search does not wait on the timer.
                partBox.Text = query; typeTimer.Stop(); RunPartSearch();
                if (part != null)
                {
                    foreach (ListViewItem item in partList.Items)
                    {
                        var row = item.Tag as CatalogPart;
                        // In catalogue mode the row's CatalogPart tag must match the saved id,
                        // brand and display number. In other modes the first two columns must
                        // equal the brand and number. All comparisons are exact and
                        // case-sensitive.
                        bool match = CatalogueFinderSelected ? row != null && row.Id == part.CatalogId && row.Brand == part.Brand && row.DisplayNumber == part.Number : item.SubItems.Count >= 2 && item.SubItems[0].Text == part.Brand && item.SubItems[1].Text == part.Number;
                        if (!match) continue;
                        // The first matching row is selected, focused, scrolled into view and
                        // shown in the detail pane, and the method ends.
                        item.Selected = true; item.Focused = true; item.EnsureVisible(); ShowSelectedFinderPart(); return;
                    }
                    // When no listed row matches, the part is fetched from the catalogue by id. It
                    // is accepted only if its brand and display number still equal the saved ones.
                    if (CatalogueFinderSelected && finderCatalogSession != null && !TrialCatalogue.IsActive && FinderReadAllowed)
                    {
                        var exact = finderCatalogSession.Catalog.Get(part.CatalogId);
                        if (exact != null && exact.Brand == part.Brand && exact.DisplayNumber == part.Number) { SelectExactFinderDetail(exact); return; }
                    }
                    // If nothing is found, the selection and curPart are cleared and the hint
                    // tells the user the saved entry is unavailable.
                    partList.SelectedIndices.Clear(); curPart = -1; ClearConsistentFinderSelection();
                    hint1.Text = Cf("savedUnavailable");
                }
            }
            finally { openingSavedFinderEntry = false; }
        }

        /// <summary>
        /// Puts the tips item at the top of readabilityOptions with a separator beneath it. On form
        /// close, any open tour window is closed.
        /// </summary>
        private void BuildFinderTipsMenu()
        {
            guidedTips = new ToolStripMenuItem
            {
                Name = "guidedTips",
                Text = FinderTourText.T("menu"),
            };
            readabilityOptions.Name = "optionsMenu";
            readabilityOptions.DropDownItems.Insert(0, guidedTips);
            readabilityOptions.DropDownItems.Insert(1, new ToolStripSeparator());
            guidedTips.Click += delegate { StartFinderTips(); };
            FormClosed += delegate
            {
                if (finderTour != null && !finderTour.IsDisposed)
                    finderTour.Close();
            };
        }

        /// <summary>
        /// Only relabels the menu item. Before BuildFinderTipsMenu has run, guidedTips is null and
        /// nothing happens.
        /// </summary>
        private void ApplyFinderTipsLanguage()
        {
            if (guidedTips != null)
                guidedTips.Text = FinderTourText.T("menu");
        }

        /// <summary>
        /// Only one tour can exist at a time. A second request brings the live tour to the front
        /// instead of building another.
        /// </summary>
        private void StartFinderTips()
        {
            if (finderTour != null && !finderTour.IsDisposed)
            {
                finderTour.Activate();
                return;
            }
            try
            {
                // A denial is thrown so it goes through the same catch as any other start failure,
                // ending in a warning.
                if (!TourAnyModuleAllowed())
                    throw new UnauthorizedAccessException(FinderTourText.T("denied"));
                // A display mode left active is restored before new snapshots are taken, so they
                // record the normal layout.
                if (tourDisplayActive)
                    TourWithNavigation(TourRestoreDisplay);
                guidedTourActivePage = null;
                // The timer's running state is saved before it is stopped. It is restarted on
                // close only if it was running and reading is still allowed.
                finderTourOriginalTimer = typeTimer.Enabled;
                typeTimer.Stop();
                // Scroll positions and selected tabs are recorded for every descendant of the
                // form, and the Disposed handler reapplies them.
                finderTourScrolls.Clear();
                RememberFinderTourScrolls(this);
                guidedTourOriginalTabs.Clear();
                RememberTourTabs(this);
                // One tour tab is built per main tab. Bounds and Steps are delegates, so layout
                // and permissions are checked when the tab is shown, and a disallowed page yields
                // null steps.
                var tabsForTour = new List<SpotlightTab>();
                foreach (TabPage page in mainTabs.TabPages)
                {
                    TabPage captured = page;
                    tabsForTour.Add(new SpotlightTab
                    {
                        Title = page.Text,
                        Bounds = delegate { return TourTabBounds(mainTabs, captured); },
                        Steps = delegate
                        {
                            if (!TourModuleAllowed(captured))
                                return null;
                            return BuildModuleTour(captured);
                        },
                    });
                }
                // The tour keeps running while the form is alive and either some module is allowed
                // on the chooser or the active page is still allowed. FinderTourText.T is passed
                // in for text lookup.
                var tour = new SpotlightTour(this, tabsForTour,
                    delegate { return !IsDisposed && (guidedTourActivePage == null ? TourAnyModuleAllowed() : TourModuleAllowed(guidedTourActivePage)); }, FinderTourText.T);
                finderTour = tour;
                if (readability != null)
                    readability.ExcludeDialog(tour);
                if (desktopAppearance != null)
                    desktopAppearance.Exclude(tour);
                // Returning to the chooser clears the active page, switches the tour display on
                // and scrolls the viewport to its top-left corner.
                tour.PrepareChooser = delegate
                {
                    guidedTourActivePage = null;
                    TourWithNavigation(delegate
                    {
                        TourSetDisplay(true);
                        if (readabilityViewport != null)
                            readabilityViewport.AutoScrollPosition = Point.Empty;
                    });
                };
                // State is restored only when the form itself is not being disposed. The finally
                // block always empties the snapshots and clears finderTour only if it still points
                // to this tour, so a newer tour is kept.
                tour.Disposed += delegate
                {
                    try
                    {
                        if (!IsDisposed && !Disposing)
                        {
                            TourWithNavigation(delegate
                            {
                                FairRestoreProductTour();
                                // Nested tab controls are restored, but mainTabs is skipped. A
                                // null snapshot becomes SelectedIndex -1, and pages that are
                                // disposed or no longer in their control are left alone.
                                foreach (KeyValuePair<TabControl, TabPage> selected in guidedTourOriginalTabs)
                                    if (selected.Key != mainTabs && !selected.Key.IsDisposed)
                                    {
                                        if (selected.Value == null) selected.Key.SelectedIndex = -1;
                                        else if (!selected.Value.IsDisposed && selected.Key.TabPages.Contains(selected.Value)) selected.Key.SelectedTab = selected.Value;
                                    }
                                TourRestoreDisplay(); PlaceSplitter();
                            });
                            // Scroll positions are applied after tabs and display are restored, so
                            // layout changes from those steps do not move them again.
                            foreach (KeyValuePair<ScrollableControl, Point> scroll in finderTourScrolls)
                                if (!scroll.Key.IsDisposed) scroll.Key.AutoScrollPosition = scroll.Value;
                            if (finderTourOriginalTimer && FinderReadAllowed) typeTimer.Start();
                        }
                    }
                    finally
                    {
                        finderTourScrolls.Clear();
                        guidedTourOriginalTabs.Clear();
                        guidedTourActivePage = null;
                        if (ReferenceEquals(finderTour, tour)) finderTour = null;
                    }
                };
                tour.Start();
            }
            catch (Exception ex)
            {
                // Any tour that was partly built is closed, the display is restored, the timer
                // restarted under the same rule as on close, and the message shown.
                if (finderTour != null && !finderTour.IsDisposed)
                    finderTour.Close();
                finderTour = null;
                TourWithNavigation(TourRestoreDisplay);
                if (finderTourOriginalTimer && FinderReadAllowed) typeTimer.Start();
                Warn(ex.Message);
            }
        }

        /// <summary>
        /// AutoScrollPosition reads back negative offsets but must be set with positive ones. A
        /// panel scrolled 120 pixels down reads (0,-120) and is stored as (0,120), ready to assign
        /// back. The first value seen for a control is kept.
        /// </summary>
        private void RememberFinderTourScrolls(Control parent)
        {
            var scroll = parent as ScrollableControl;
            if (scroll != null && !finderTourScrolls.ContainsKey(scroll))
            {
                Point p = scroll.AutoScrollPosition;
                finderTourScrolls[scroll] = new Point(-p.X, -p.Y);
            }
            foreach (Control child in parent.Controls)
                RememberFinderTourScrolls(child);
        }

        /// <summary>
        /// If no tab is selected and the handle is not yet created, the first page is recorded.
        /// With no pages, null is recorded and later restored as no selection.
        /// </summary>
        private void RememberTourTabs(Control parent)
        {
            TabControl tabs = parent as TabControl;
            if (tabs != null && !guidedTourOriginalTabs.ContainsKey(tabs))
                guidedTourOriginalTabs[tabs] = tabs.SelectedTab
                    ?? (!tabs.IsHandleCreated && tabs.TabPages.Count > 0 ? tabs.TabPages[0] : null);
            foreach (Control child in parent.Controls)
                RememberTourTabs(child);
        }

        /// <summary>
        /// False when the form is disposed or mainTabs is missing. Otherwise true if any main tab
        /// passes TourModuleAllowed.
        /// </summary>
        private bool TourAnyModuleAllowed()
        {
            return !IsDisposed && mainTabs != null
                && mainTabs.TabPages.Cast<TabPage>().Any(TourModuleAllowed);
        }

        /// <summary>
        /// Every page first needs an active plan and the data.read permission. Each page then needs
        /// its plan feature and usually a matching employee permission. Any page not listed gets
        /// false.
        /// </summary>
        private bool TourModuleAllowed(TabPage page)
        {
            if (page == null || !PlanAccess.IsActive || !EmployeeAccess.Has("data.read")) return false;
            if (page == pgFinder) return FinderReadAllowed;
            if (page == pgInv) return PlanAccess.Has("stock") && EmployeeAccess.Has("stock.read");
            if (page == pgSales) return PlanAccess.Has("sales") && EmployeeAccess.Has("sales.read");
            if (page == pgClients) return PlanAccess.Has("customers") && EmployeeAccess.Has("customers.read");
            if (page == pgRep)
            {
                BusinessAnalyticsAccess access = BusinessAnalyticsPermissions();
                // Reports need the sales plan feature plus any one of the four analytics
                // permissions.
                return PlanAccess.Has("sales") && (access.Sales || access.Stock || access.Customers || access.Audit);
            }
            if (page == pgLanded) return PlanAccess.Has("landed") && EmployeeAccess.Has("landed.read");
            if (page == pgTransit) return PlanAccess.Has("shipments") && EmployeeAccess.Has("shipments.read");
            // && binds tighter than ||, so FairHotels.Allowed alone opens the fairs page once the
            // shared checks above pass.
            if (page == pgFairs) return PlanAccess.Has("tradefairs") && EmployeeAccess.Has("tradefairs.read") || FairHotels.Allowed;
            if (page == pgPurchasing) return PlanAccess.Has("purchasing") && EmployeeAccess.Has("purchasing.read");
            // The supplier desk opens with either the purchasing pair or the sales pair.
            if (page == pgSupplierDesk) return PlanAccess.Has("purchasing") && EmployeeAccess.Has("purchasing.read")
                || (PlanAccess.Has("sales") && EmployeeAccess.Has("sales.read"));
            if (page == pgCurrency) return PlanAccess.Has("multicurrency") && EmployeeAccess.Has("sales.read");
            if (page == pgOpportunities) return PlanAccess.Has("opportunities");
            return false;
        }

        /// <summary>
        /// The previous flag value is restored rather than false, so a call made while already
        /// navigating leaves the flag set afterward.
        /// </summary>
        private void TourSelectPage(TabPage page)
        {
            if (page == null || page.IsDisposed) return;
            bool wasNavigating = finderTourNavigating;
            finderTourNavigating = true;
            try { tabs.SelectedTab = page; PlaceSplitter(); }
            finally { finderTourNavigating = wasNavigating; }
        }

        /// <summary>
        /// Permission is checked again each time a step is prepared, so losing finder access
        /// mid-tour throws the denied text. The Finder tab is selected before the inner page so the
        /// target can be reached.
        /// </summary>
        private void TourShowControl(Control target, TabPage page)
        {
            if (!FinderReadAllowed) throw new UnauthorizedAccessException(FinderTourText.T("denied"));
            TourWithNavigation(delegate
            {
                mainTabs.SelectedTab = pgFinder;
                TourSelectPage(page);
                TourSetDisplay(false);
                TourPanTo(target);
            });
        }

        /// <summary>
        /// The rectangle is intersected with the client area of each ancestor up to the form, and
        /// any hidden ancestor yields empty. A control at screen x 100, width 300, inside a panel
        /// ending at x 250 clips to width 150. Results under 2 pixels either way are empty, and the
        /// rest are returned in form coordinates.
        /// </summary>
        private Rectangle TourClip(Rectangle screen, Control control)
        {
            Rectangle result = screen;
            for (Control p = control; p != null; p = p.Parent)
            {
                if (!p.Visible) return Rectangle.Empty;
                result = Rectangle.Intersect(result, p.RectangleToScreen(p.ClientRectangle));
                if (p == this) break;
            }
            if (result.Width < 2 || result.Height < 2) return Rectangle.Empty;
            return RectangleToClient(result);
        }

        private Rectangle TourControlBounds(Control control)
        {
            return control == null || control.IsDisposed
                ? Rectangle.Empty
                : TourClip(
                    control.RectangleToScreen(control.ClientRectangle),
                    control);
        }

        /// <summary>
        /// Main tabs are highlighted by their workspace buttons. Section tabs with hidden headers
        /// highlight the workspace title instead. Other tab controls use the page's header
        /// rectangle, and a page not in the control gives empty.
        /// </summary>
        private Rectangle TourTabBounds(TabControl control, TabPage page)
        {
            if (control == mainTabs)
            {
                Button button;
                return workspaceTourButtons.TryGetValue(page, out button)
                    ? TourControlBounds(button)
                    : Rectangle.Empty;
            }
            var sections = control as WorkspaceSectionTabs;
            if (sections != null && !sections.ShowHeaders)
                return TourClip(workspaceBar.RectangleToScreen(workspaceTitle.Bounds), workspaceBar);
            int index = control.TabPages.IndexOf(page);
            return index < 0
                ? Rectangle.Empty
                : TourClip(
                    control.RectangleToScreen(control.GetTabRect(index)),
                    control);
        }

        /// <summary>
        /// Returns the union of every non-empty page header rectangle of tabs, or empty if none is
        /// visible.
        /// </summary>
        private Rectangle TourModesBounds()
        {
            Rectangle result = Rectangle.Empty;
            foreach (TabPage page in tabs.TabPages)
            {
                Rectangle bounds = TourTabBounds(tabs, page);
                if (!bounds.IsEmpty)
                    result = result.IsEmpty ? bounds : Rectangle.Union(result, bounds);
            }
            return result;
        }

        /// <summary>
        /// A null target adds no step. Prepare and Bounds run when the step is shown, so the
        /// highlight follows the current layout.
        /// </summary>
        private void AddFinderTourStep(List<SpotlightStep> steps, string id,
            Control target, TabPage page)
        {
            if (target == null) return;
            TabPage captured = page;
            steps.Add(new SpotlightStep
            {
                Id = id,
                Title = FinderTourText.T(id + ".title"),
                Text = FinderTourText.T(id + ".body"),
                Prepare = delegate { TourShowControl(target, captured); },
                Bounds = delegate { return TourControlBounds(target); },
            });
        }

        /// <summary>
        /// Shows the tabs control and highlights only the header of the given page.
        /// </summary>
        private void AddFinderTourTabStep(List<SpotlightStep> steps, string id,
            TabPage page)
        {
            steps.Add(new SpotlightStep
            {
                Id = id,
                Title = FinderTourText.T(id + ".title"),
                Text = FinderTourText.T(id + ".body"),
                Prepare = delegate { TourShowControl(tabs, page); },
                Bounds = delegate { return TourTabBounds(tabs, page); },
            });
        }

        /// <summary>
        /// The order is part search, then machine, then batch. Division, family, candidate and
        /// machine-field steps depend on the selected catalogue mode, and the stock, invoice and
        /// image steps depend on plan and permission checks.
        /// </summary>
        private IList<SpotlightStep> BuildFinderTourSteps()
        {
            RequireFinderRead();
            var steps = new List<SpotlightStep>();
            AddFinderTourStep(steps, "brand", brandBox, tp);
            steps.Add(new SpotlightStep
            {
                Id = "modes",
                Title = FinderTourText.T("modes.title"),
                Text = FinderTourText.T("modes.body"),
                Prepare = delegate { TourShowControl(tabs, tp); },
                Bounds = delegate { return TourModesBounds(); },
            });
            AddFinderTourStep(steps, "reference", partBox, tp);
            if (VolvoSelected) AddFinderTourStep(steps, "division", finderFilterScope, tp);
            if (CatalogueFinderSelected)
            {
                AddFinderTourStep(steps,"family",finderFilterFamily,tp);
                AddFinderTourStep(steps, "candidates", finderIncludeCandidates, tp);
            }
            AddFinderTourStep(steps, "refresh", finderRefresh, tp);
            AddFinderTourStep(steps, "results", partList, tp);
            AddFinderTourStep(steps, "details", finderVariantTabs, tp);
            steps.Add(new SpotlightStep
            {
                Id = "variants",
                Title = FinderTourText.T("variants.title"),
                Text = FinderTourText.T("variants.body"),
                Prepare = delegate { TourShowControl(finderVariantTabs, tp); },
                Bounds = delegate { return TourTabBounds(finderVariantTabs, finderVariantTabs.TabPages[1]); },
            });
            // The sources step highlights the list's parent container rather than the list itself.
            AddFinderTourStep(steps, "sources", finderSourceList.Parent, tp);
            AddFinderTourStep(steps, "shared", unifiedCatalogButton, tp);
            AddFinderTourStep(steps, "manufacturer", manufacturerFinderButton, tp);
            if (PlanAccess.Has("stock") && EmployeeAccess.Has("stock.read"))
            {
                AddFinderTourStep(steps, "inventoryCheck", finderInventoryButton, tp);
                AddFinderTourStep(steps, "addStock", btnAddStock, tp);
                if (PlanAccess.Has("sales") && EmployeeAccess.Has("sales.read"))
                {
                    AddFinderTourStep(steps, "addInvoice", btnAddInvoice, tp);
                }
            }
            AddFinderTourTabStep(steps, "machine", tm);
            if (CatalogueFinderSelected)
            {
                AddFinderTourStep(steps, "engineFamily", catalogueEngineFamily, tm);
                AddFinderTourStep(steps, "engineModel", catalogueEngineModel, tm);
                AddFinderTourStep(steps, "engineSerial", catalogueEngineSerial, tm);
                AddFinderTourStep(steps, "applications", catalogueFindApplications, tm);
                AddFinderTourStep(steps, "applicationResults", catalogueApplicationResults, tm);
            }
            else
            {
                AddFinderTourStep(steps, "make", makeBox, tm);
                AddFinderTourStep(steps, "machineType", typeBox, tm);
                AddFinderTourStep(steps, "model", modelBox, tm);
                AddFinderTourStep(steps, "engine", engList, tm);
                AddFinderTourStep(steps, "esn", esnBox, tm);
                AddFinderTourStep(steps, "cpl", cplBox, tm);
                AddFinderTourStep(steps, "so", soBox, tm);
                AddFinderTourStep(steps, "machinePart", machPartBox, tm);
                AddFinderTourStep(steps, "machineResults", machParts, tm);
            }
            AddFinderTourTabStep(steps, "batch", tl);
            AddFinderTourStep(steps, "paste", listBox, tl);
            AddFinderTourStep(steps, "lookup", lookupBtn, tl);
            AddFinderTourStep(steps, "openInvoice", openInvBtn, tl);
            if (PlanAccess.Has("imports")) AddFinderTourStep(steps, "readImage", partListImageBtn, tl);
            AddFinderTourStep(steps, "copy", copyBtn, tl);
            AddFinderTourStep(steps, "export", saveXlsBtn, tl);
            AddFinderTourStep(steps, "rfq", rfqBtn, tl);
            AddFinderTourStep(steps, "supplier", sellerBtn, tl);
            AddFinderTourStep(steps, "documents", docsBtn, tl);
            return steps;
        }

        /// <summary>
        /// Docked at the top and autosized, so the button sits above its pane's other content.
        /// </summary>
        private static Button FirstStepButton(string name, EventHandler click)
        {
            // UseMnemonic off: the sentence may say 100% and must show it.
            var button = new Button
            {
                Name = name,
                Dock = DockStyle.Top,
                AutoSize = true,
                UseMnemonic = false,
                FlatStyle = FlatStyle.System,
            };
            button.Click += click;
            return button;
        }

        private void BuildFinderFirstStep()
        {
            // Acts only when reading is allowed and the part box is enabled and empty. It always
            // focuses the box, and outside catalogue mode with data loaded it also fills in an
            // example and searches.
            finderFirstStep = FirstStepButton("finderFirstStep", delegate
            {
                if (!FinderReadAllowed || !partBox.Enabled || partBox.Text.Trim() != "") return;
                partBox.Focus();
                if (CatalogueFinderSelected || data == null) return;
                string example = FirstStepExample();
                if (example == null) return;
                partBox.Text = example;
                typeTimer.Stop();
                RunPartSearch();
            });
            // GrowAndShrink: a long sentence wraps to two lines, and a
            // fixed height would clip its second line.
            finderFirstStep.MinimumSize = new Size(0, 23);
            finderFirstStep.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tp.Controls.Add(finderFirstStep);
            partBox.TextChanged += delegate { RefreshFinderFirstStep(); };
            partBox.EnabledChanged += delegate { RefreshFinderFirstStep(); };
            brandBox.SelectedIndexChanged += delegate { RefreshFinderFirstStep(); };
            hint1.TextChanged += delegate { RefreshFinderFirstStep(); };
            // List selection changes refresh the prompt only in catalogue mode, where visibility
            // depends on the list's contents.
            partList.SelectedIndexChanged += delegate
            {
                if (CatalogueFinderSelected) RefreshFinderFirstStep();
            };
            // The initial refresh sets text and visibility before any event fires.
            RefreshFinderFirstStep();
        }

        /// <summary>
        /// Returns the first number that is not blank, contains a digit and is at least two
        /// characters after Data.Clean. A value like "-" is rejected for having no digit. Returns
        /// null when there is no data.
        /// </summary>
        private string FirstStepExample()
        {
            if (data == null || data.Number == null) return null;
            return data.Number.FirstOrDefault(n => !String.IsNullOrWhiteSpace(n)
                && n.Any(Char.IsDigit) && Data.Clean(n).Length >= 2);
        }

        /// <summary>
        /// The prompt shows only when the part box is usable and empty, and then only with an empty
        /// result list in catalogue mode or with data loaded otherwise.
        /// </summary>
        private void RefreshFinderFirstStep()
        {
            if (finderFirstStep == null) return;
            bool catalogue = CatalogueFinderSelected;
            bool empty = FinderReadAllowed && partBox.Enabled && partBox.Text.Trim() == "";
            finderFirstStep.Visible = empty && (catalogue ? partList.Items.Count == 0 : data != null);
            // This reads as catalogue || (empty && no example). The "Enter" wording is used in
            // catalogue mode or when no example exists, and the "Try" wording when a click will
            // fill one in.
            finderFirstStep.Text = catalogue || empty && FirstStepExample() == null
                ? PlanText("Enter a reference from this catalogue", "Saisir une référence de ce catalogue", "Introducir una referencia de este catálogo", "Nummer aus diesem Katalog eingeben", "输入此目录中的零件号")
                : PlanText("Try a part from this catalogue", "Essayer une référence du catalogue", "Probar una pieza de este catálogo", "Ein Teil aus diesem Katalog suchen", "试查此目录中的一个零件");
        }

        /// <summary>
        /// The panel fills the parent and copies the hint's back colour. Setting equal minimum and
        /// maximum sizes fixes the button at 25 pixels high.
        /// </summary>
        private void BuildFairFirstStep(Control parent)
        {
            fairEmptyPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = fairEmptyHint.BackColor,
            };
            fairFirstStep = FirstStepButton("fairFirstStep", delegate
            {
                // Clicks are ignored while the fair pane is busy, unless only the catalogue part
                // is busy. The picker gets focus only with fair permissions and when it can take
                // focus.
                if (fairBusy && !fairCatalogBusy) return;
                if (PlanAccess.Has("tradefairs") && EmployeeAccess.Has("tradefairs.read")
                    && fairEditionPicker.CanFocus) fairEditionPicker.Focus();
            });
            fairFirstStep.MinimumSize = new Size(0, 25);
            fairFirstStep.MaximumSize = new Size(0, 25);
            fairFirstStep.Height = 25;
            // Dock last added is docked first: Top, then Fill.
            fairEmptyPanel.Controls.Add(fairEmptyHint);
            fairEmptyPanel.Controls.Add(fairFirstStep);
            parent.Controls.Add(fairEmptyPanel);
        }

        /// <summary>
        /// Shown only with nothing listed, outside saved mode, with tradefairs permissions, and
        /// while not busy or busy only with the catalogue. Only the button's visibility is set
        /// here, not the panel's.
        /// </summary>
        private void RefreshFairFirstStep()
        {
            if (fairFirstStep == null) return;
            fairFirstStep.Text = PlanText("Choose a fair edition to find exhibitors", "Choisir une édition du salon pour trouver des exposants", "Elegir una edición de la feria para buscar expositores", "Messeausgabe für die Ausstellersuche wählen", "选择展会届次以查找参展商");
            fairFirstStep.Visible = fairShown.Count == 0 && !fairSavedMode
                && (!fairBusy || fairCatalogBusy)
                && PlanAccess.Has("tradefairs") && EmployeeAccess.Has("tradefairs.read");
        }

        /// <summary>
        /// The button is added to the same container as oppResults. Its click focuses the region
        /// picker only when allowed, not busy, and the picker can take focus.
        /// </summary>
        private void BuildOpportunityFirstStep()
        {
            opportunityFirstStep = FirstStepButton("opportunityFirstStep", delegate
            {
                if (OpportunityAllowed && !oppBusy && oppRegion != null && oppRegion.CanFocus)
                    oppRegion.Focus();
            });
            oppResults.Parent.Controls.Add(opportunityFirstStep);
        }

        private void RefreshOpportunityFirstStep()
        {
            if (opportunityFirstStep == null) return;
            opportunityFirstStep.Text = PlanText("Choose a source region, then search for notices", "Choisir une région, puis rechercher des avis de marché", "Elegir una región y buscar convocatorias", "Region wählen, dann nach Ausschreibungen suchen", "选择来源地区，然后搜索采购公告");
            // Shown only on the first view, with no results, while not busy and allowed.
            opportunityFirstStep.Visible = OpportunityAllowed && !oppBusy
                && oppViews.SelectedIndex == 0 && oppResults.Items.Count == 0;
        }

    }
}
