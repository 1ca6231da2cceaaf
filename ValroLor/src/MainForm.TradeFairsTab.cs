/*
 * Builds the trade-fair tab in code and wires its events. BuildTradeFairs creates the header,
 * brand list, search and edition controls, filters, action buttons, the results list over a
 * details box, and a row of result actions, but sets none of their captions. It then inserts
 * pgFairs into mainTabs and hooks each control to a Fair* method. FairShutdown runs from both
 * FormClosed and Disposed to stop live work, the hourly timer, plan-access subscriptions and
 * stores. FairFillEditions rebuilds the edition picker under fairSelectingEdition so the picker's
 * change handler skips the rebuild, and FairCatalogDirectoryUrl decides whether the current query
 * can be carried into an official search address.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Globalization;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        void BuildTradeFairs()
        {
            pgFairs = new TabPage { Padding = new Padding(6), BackColor = System.Drawing.SystemColors.Control };

            // Height 82 leaves room for the title (25) and the status row (26) plus 6 of bottom
            // padding, so the intro label fills the remaining 25 pixels.
            Panel head = new Panel { Dock = DockStyle.Top, Height = 82, Padding = new Padding(0, 0, 0, 6) };
            fairTitle = new Label { Dock = DockStyle.Top, Height = 25,
                Font = new System.Drawing.Font(Font.FontFamily, 11, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.Navy, UseMnemonic = false };
            fairIntro = new Label { Dock = DockStyle.Fill, AutoEllipsis = true,
                ForeColor = System.Drawing.SystemColors.ControlText, UseMnemonic = false };
            Panel fairDataStatusRow = new Panel { Dock = DockStyle.Bottom, Height = 26 };
            // A maximum width of 0 means no width limit, so AutoSize can widen the button for
            // longer text while its height stays at 25.
            fairCatalogRefreshButton = new Button { Dock = DockStyle.Right, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new System.Drawing.Size(75, 25),
                MaximumSize = new System.Drawing.Size(0, 25), Height = 25, Padding = new Padding(2, 0, 2, 0),
                UseMnemonic = false, FlatStyle = FlatStyle.System, UseVisualStyleBackColor = true };
            // Mnemonic text is never scanned or painted by this label:
            // exhibitor content and file paths may legitimately contain ampersands.
            fairCatalogStatus = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                ForeColor = System.Drawing.SystemColors.ControlText, UseMnemonic = false, AutoEllipsis = true };
            // The Fill label is added before the Right button; WinForms docks the last-added
            // control first, so the button takes the right edge and the label fills what is left.
            fairDataStatusRow.Controls.Add(fairCatalogStatus); fairDataStatusRow.Controls.Add(fairCatalogRefreshButton);
            // Same docking order rule: the title is added last and docks first at the top, the
            // status row docks at the bottom, and the intro fills the gap between them.
            head.Controls.Add(fairIntro); head.Controls.Add(fairDataStatusRow); head.Controls.Add(fairTitle);

            Panel left = new Panel { Dock = DockStyle.Left, Width = 180, Padding = new Padding(0, 0, 10, 0) };
            fairBrandLabel = new Label { Dock = DockStyle.Top, Height = 24, Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.SystemColors.ControlText, UseMnemonic = false };
            fairBrands = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false,
                HorizontalScrollbar = true, BorderStyle = BorderStyle.Fixed3D, BackColor = System.Drawing.SystemColors.Window };
            BrandSelectorText.Apply(fairBrands);
            fairBrands.Items.AddRange(new object[] { "Cummins", "DEUTZ", "Caterpillar", "Atlas Copco",
                "Perkins", "Volvo", "Kubota", "Bosch", "John Deere", "Yanmar", "FPT", "Liebherr" });
            // With 5 pixels of top padding and a 35-pixel label, the custom-brand text box gets
            // the remaining 38 of the 78 pixels.
            Panel brandFoot = new Panel { Dock = DockStyle.Bottom, Height = 78, Padding = new Padding(0, 5, 0, 0) };
            fairCustomLabel = new Label { Dock = DockStyle.Top, Height = 35, UseMnemonic = false };
            fairCustomBrands = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };
            brandFoot.Controls.Add(fairCustomBrands); brandFoot.Controls.Add(fairCustomLabel);
            // The Fill list is added first so the footer and the bold label dock around it and the
            // list gets the leftover height.
            left.Controls.Add(fairBrands); left.Controls.Add(brandFoot); left.Controls.Add(fairBrandLabel);

            Panel right = new Panel { Dock = DockStyle.Fill };
            // 52 pixels minus the 23-pixel label and 4 of padding leave 25 for the search box.
            Panel wordPanel = new Panel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(0, 0, 0, 4) };
            fairWordsLabel = new Label { Dock = DockStyle.Top, Height = 23, UseMnemonic = false,
                Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold) };
            fairWords = new TextBox { Dock = DockStyle.Fill, AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.CustomSource };
            Panel fairWordsInner = new Panel { Dock = DockStyle.Fill };
            fairWordsInner.Controls.Add(fairWords);
            wordPanel.Controls.Add(fairWordsInner);
            wordPanel.Controls.Add(fairWordsLabel);

            // 70 pixels minus the 21-pixel label, the 26-pixel edition line and 4 of padding leave
            // 19 for the summary label.
            Panel directoryPanel = new Panel { Dock = DockStyle.Top, Height = 70, Padding = new Padding(0, 0, 0, 4) };
            fairEditionLabel = new Label { Dock = DockStyle.Top, Height = 21,
                Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.Navy, UseMnemonic = false };
            Panel editionLine = new Panel { Dock = DockStyle.Top, Height = 26 };
            fairEditionPicker = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList,
                IntegralHeight = false, DropDownHeight = 250 };
            fairDirectoryButton = new Button { Dock = DockStyle.Right, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new System.Drawing.Size(135, 25),
                MaximumSize = new System.Drawing.Size(0, 25), Height = 25, Padding = new Padding(2, 0, 2, 0),
                UseMnemonic = false, FlatStyle = FlatStyle.System, UseVisualStyleBackColor = true,
                Margin = new Padding(4, 0, 0, 0) };
            fairHotelButton = new Button { Dock = DockStyle.Right, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new System.Drawing.Size(105, 25),
                MaximumSize = new System.Drawing.Size(0, 25), Height = 25, Padding = new Padding(2, 0, 2, 0),
                UseMnemonic = false, FlatStyle = FlatStyle.System, UseVisualStyleBackColor = true };
            // The directory button is added last, so it docks first and ends up rightmost; the
            // hotel button sits to its left and the picker fills the rest.
            editionLine.Controls.Add(fairEditionPicker); editionLine.Controls.Add(fairHotelButton); editionLine.Controls.Add(fairDirectoryButton);
            fairEditionSummary = new Label { Dock = DockStyle.Fill,
                ForeColor = System.Drawing.SystemColors.ControlText, AutoEllipsis = true, UseMnemonic = false,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            directoryPanel.Controls.Add(fairEditionSummary); directoryPanel.Controls.Add(editionLine); directoryPanel.Controls.Add(fairEditionLabel);

            // The advanced filters start hidden and are toggled by the more-filters button;
            // AutoSize lets the panel collapse when it is hidden.
            FlowLayoutPanel advanced = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true,
                Padding = new Padding(0, 6, 0, 3), Visible = false };
            fairAdvancedFilters = advanced;
            fairCountry = FairFilter(advanced, out fairCountryLabel, 115);
            fairCategory = FairFilter(advanced, out fairCategoryLabel, ReadableFairResults);
            fairFrom = FairDateFilter(advanced, out fairFromLabel);
            fairTo = FairDateFilter(advanced, out fairToLabel);
            // The returned row later also receives the enrich button and the RFQ button, so it
            // must be a container that accepts child controls.
            Control productRow = FairBuildProductFilters();

            FlowLayoutPanel options = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true };
            // The upcoming and possible options start checked, while all-brands and shortlist-only
            // start unchecked.
            fairUpcoming = FairCheck(options, true);
            fairPossible = FairCheck(options, true);
            fairAllBrands = FairCheck(options, false);
            fairShortlistOnly = FairCheck(options, false);

            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Padding = new Padding(0, 2, 0, 3) };
            fairSearchButton = FairButton(actions);
            fairSearchButton.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
            fairLiveButton = FairButton(actions);
            fairMoreFiltersButton = FairButton(actions);
            fairMoreFiltersButton.Click += (s, e) => { fairAdvancedFilters.Visible = !fairAdvancedFilters.Visible; };
            fairSavedBrowseButton = FairButton(actions);
            fairSourcesButton = FairButton(actions);
            fairUpdateButton = FairButton(actions);
            fairChangesButton = FairButton(actions);
            fairCancelButton = FairButton(actions);

            // The Size is set before the other properties so that a SplitterDistance of 272 fits
            // inside 400 pixels with both 60-pixel panel minimums, since 272 is no more than 400
            // minus 60; FixedPanel.Panel2 keeps the details box at its height when the window is
            // resized, and the list absorbs the change.
            SplitContainer results = new SplitContainer { Size = new System.Drawing.Size(InvSaveLeft, 400), Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal, SplitterDistance = 272, FixedPanel = FixedPanel.Panel2,
                Panel1MinSize = 60, Panel2MinSize = 60 };
            fairResults = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true,
                HideSelection = false, ShowItemToolTips = true, BorderStyle = BorderStyle.Fixed3D };
            // The loop indexes fairWidths by fairColumns.Length, so fairColumns must not have more
            // than the twelve widths listed here; headers start empty and get their text
            // elsewhere.
            int[] fairWidths = { 170, 180, 160, 60, 80, 125, 260, 145, 95, 165, 100, ReadableFairResults };
            for (int k = 0; k < fairColumns.Length; k++) fairResults.Columns.Add("", fairWidths[k]);
            fairDetails = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Both, WordWrap = true,
                BackColor = System.Drawing.SystemColors.Window, ForeColor = System.Drawing.SystemColors.WindowText };
            fairEmptyHint = new Label { Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                BackColor = System.Drawing.SystemColors.Window, ForeColor = System.Drawing.SystemColors.GrayText,
                Padding = new Padding(12), UseMnemonic = false };
            results.Panel1.Controls.Add(fairResults);
            BuildFairFirstStep(results.Panel1);
            results.Panel2.Controls.Add(fairDetails);

            FlowLayoutPanel fairRow = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true };
            fairProfileButton = FairButton(fairRow);
            fairLiveStatusButton = FairButton(fairRow);
            fairShortlistButton = FairButton(fairRow);
            fairSavedNotesButton = FairButton(fairRow);
            fairExportButton = FairButton(fairRow);
            fairSupplierButton = FairButton(fairRow);
            fairRestoreSupplierButton = FairButton(fairRow);
            // The enrich button is created in fairRow by FairButton and then added to productRow,
            // which moves it out of fairRow, because a control has only one parent.
            fairEnrichButton = FairButton(fairRow);
            fairEnrichButton.Click += (s, e) => FairEnrichWebsite();
            productRow.Controls.Add(fairEnrichButton);
            // The 23-pixel top margin matches the label height in the FairFilter and
            // FairDateFilter hosts, so the button lines up with their input boxes.
            fairEnrichButton.Margin = new Padding(0, 23, 4, 0);
            BuildRfqFairButton(productRow);
            // Errors from restoring a supplier are caught here and passed to FairFail, so they
            // don't escape the click handler.
            fairRestoreSupplierButton.Click += (s, e) => { try { FairRestoreSupplier(); } catch (Exception ex) { FairFail(ex); } };
            fairStatus = new Label { Dock = DockStyle.Bottom, Height = 36, AutoEllipsis = true,
                Padding = new Padding(0, 3, 0, 0), ForeColor = System.Drawing.SystemColors.ControlText, UseMnemonic = false };
            // The progress bar is created hidden and is 9 pixels high.
            fairLiveProgress = new ProgressBar { Name = "fairLiveProgress", Dock = DockStyle.Bottom, Height = 9, Visible = false };

            // Adding controls in this order docks them in reverse: wordPanel ends up topmost with
            // directoryPanel and the other top rows below it, fairStatus sits lowest with the
            // progress bar and fairRow above it, and the results split fills the middle.
            right.Controls.Add(results);
            right.Controls.Add(fairRow);
            right.Controls.Add(fairLiveProgress);
            right.Controls.Add(fairStatus); right.Controls.Add(actions);
            right.Controls.Add(options); right.Controls.Add(productRow); right.Controls.Add(advanced);
            right.Controls.Add(directoryPanel); right.Controls.Add(wordPanel);
            TabPage hotelWorkspace = FairBuildHotelWorkspace();
            // The right panel is added first as Fill, so the left brand column and the header dock
            // around it.
            hotelWorkspace.Controls.Add(right); hotelWorkspace.Controls.Add(left); hotelWorkspace.Controls.Add(head);

            // With pages A, B, C the result is A, B, fairs, C; with only one page the fairs page
            // is appended. The collection is cleared and refilled because the new page has to go
            // at a position rather than at the end.
            var tabPages = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<TabPage>(mainTabs.TabPages));
            tabPages.Insert(Math.Min(2, tabPages.Count), pgFairs);
            mainTabs.TabPages.Clear();
            mainTabs.TabPages.AddRange(tabPages.ToArray());

            fairLiveButton.Click += (s, e) => FairSearchLive();
            fairDirectoryButton.Click += (s, e) => FairOpenSelectedDirectory();
            fairHotelButton.Click += (s, e) => FairReserveHotel();
            // Changes made during tour navigation or during the FairFillEditions rebuild are
            // ignored, so only a real user choice refreshes the summary and the hotel context.
            // Picking a past edition also clears the upcoming option, so that filter doesn't stay
            // on for an edition that is already over.
            fairEditionPicker.SelectedIndexChanged += (s, e) => {
                if (finderTourNavigating || fairSelectingEdition) return;
                FairRefreshEditionSummary();
                FairSetHotelContext(false);
                var newChoice = fairEditionPicker.SelectedItem as FairEditionChoice;
                if (newChoice != null && newChoice.Edition != null && FairSeries.IsHistorical(newChoice.Edition, DateTime.Today))
                    fairUpcoming.Checked = false;
            };
            fairCatalogRefreshButton.Click += (s, e) => FairBeginCatalogRefresh(true);
            // Cancelling only sets fairLiveCancelled and disables the button, so a second click
            // can't resend it.
            fairCancelButton.Click += (s, e) => { fairLiveCancelled = true; fairCancelButton.Enabled = false;
                FairMessage(L.T("fairLiveCancelling")); };
            fairSearchButton.Click += (s, e) => FairSearch();
            fairSavedBrowseButton.Click += (s, e) => FairBrowseSavedSuppliers();
            fairSavedNotesButton.Click += (s, e) => FairEditSavedNotes();
            fairSourcesButton.Click += (s, e) => FairShowSources();
            fairUpdateButton.Click += (s, e) => FairCheckUpdates();
            fairChangesButton.Click += (s, e) => FairShowChanges();
            fairProfileButton.Click += (s, e) => { FairResult p = FairPicked(); if (p != null) FairOpenUrl(p.Exhibitor.ProfileUrl); };
            fairLiveStatusButton.Click += (s, e) => FairShowLiveSources();
            fairShortlistButton.Click += (s, e) => FairToggleShortlist();
            fairExportButton.Click += (s, e) => FairExport();
            fairSupplierButton.Click += (s, e) => FairAddSupplier();
            // The hotel context follows the selected result only when the list isn't being
            // repopulated, so refilling the results doesn't move it.
            fairResults.SelectedIndexChanged += (s, e) => { if (finderTourNavigating) return; FairShowDetails(); if (!fairRenderingResults) FairSetHotelContext(true); };
            fairResults.DoubleClick += (s, e) => { FairResult p = FairPicked(); if (p != null) FairOpenUrl(p.Exhibitor.ProfileUrl); };
            // SuppressKeyPress stops the Enter key from reaching the single-line box after it
            // starts the search.
            fairWords.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; FairSearch(); } };
            // This runs once, on the first switch to the fairs tab while no work is busy; if the
            // tab is opened while busy, fairOpened stays false and a later switch does the
            // first-open steps instead.
            mainTabs.SelectedIndexChanged += (s, e) => {
                if (finderTourNavigating || mainTabs.SelectedTab != pgFairs || fairOpened || fairBusy) return;
                fairOpened = true;
                FairMessage(L.T("fairIndexedReady"));
                FairShowDetails();
                FairBeginCatalogRefresh(false);
            };
            // This is the Windows Forms timer, so Tick runs on the UI thread; 60 * 60 * 1000 ms is
            // one hour. The catalogue is refreshed on a tick only after the tab has been opened
            // once.
            fairAutomaticTimer = new Timer();
            fairAutomaticTimer.Interval = 60 * 60 * 1000;
            fairAutomaticTimer.Tick += (s, e) => { FairTryAutomaticUpdates(); if (fairOpened) FairBeginCatalogRefresh(false); };
            fairAutomaticTimer.Start();
            // The handler is kept in a field so the same delegate can be unsubscribed in
            // FairShutdown. Events from another thread are marshalled with BeginInvoke, and an
            // InvalidOperationException from a handle destroyed between the check and the call is
            // swallowed.
            fairPlanChanged = (s, e) => {
                if (fairClosing || IsDisposed || !IsHandleCreated) return;
                if (InvokeRequired) { try { BeginInvoke(new Action(FairRefreshPlanAccess)); } catch (InvalidOperationException) {} }
                else FairRefreshPlanAccess();
            };
            PlanAccess.Changed += fairPlanChanged;
            EmployeeAccess.Changed += fairPlanChanged;
            // Both events call FairShutdown, so it can run twice; it nulls the timer, delegate and
            // saved store after releasing them and checks fairWords.IsDisposed before touching it.
            FormClosed += (s, e) => FairShutdown();
            Disposed += (s, e) => FairShutdown();
            FairUpdateActions();
        }

        void FairShutdown()
        {
            // The closing and cancel flags are set first, so the plan-change handler and the live
            // search see shutdown before resources are released.
            fairClosing = true;
            fairLiveCancelled = true;
            // In Windows Forms, AutoCompleteSource.CustomSource may create a
            // native User32 autocomplete handle for the TextBox, so close that
            // native child explicitly before disposal.
            if (fairWords != null && !fairWords.IsDisposed) {
                fairWords.AutoCompleteMode = AutoCompleteMode.None;
                fairWords.AutoCompleteSource = AutoCompleteSource.None;
                fairWords.Dispose();
            }
            if (fairPlanChanged != null) {
                PlanAccess.Changed -= fairPlanChanged;
                EmployeeAccess.Changed -= fairPlanChanged;
                fairPlanChanged = null;
            }
            if (fairHotelsView != null) fairHotelsView.Shutdown();
            if (fairAutomaticTimer != null) { fairAutomaticTimer.Stop(); fairAutomaticTimer.Dispose(); fairAutomaticTimer = null; }
            // If cancellation has not reached the worker yet, its store is
            // disposed by the worker; otherwise dispose it here.
            BackgroundWorker w = fairLiveWorker;
            // The store is disposed here when no live search is running or its worker has already
            // finished; if the worker is still busy, it is left for the worker to dispose.
            if (!fairBusy || (w != null && !w.IsBusy)) FairDisposeStore();
            if (fairSavedStore != null) { fairSavedStore.Dispose(); fairSavedStore = null; }
        }

        /// <summary>
        /// Builds a 48-pixel host with a 23-pixel label on top and the text box docked at the
        /// bottom, then returns the text box and passes the label out for later captioning.
        /// </summary>
        static TextBox FairFilter(Control parent, out Label label, int width)
        {
            Panel host = new Panel { Width = width, Height = 48, Margin = new Padding(0, 0, 8, 0) };
            label = new Label { Dock = DockStyle.Top, Height = 23, UseMnemonic = false };
            TextBox text = new TextBox { Dock = DockStyle.Bottom };
            host.Controls.Add(text); host.Controls.Add(label); parent.Controls.Add(host);
            return text;
        }

        static DateTimePicker FairDateFilter(Control parent, out Label label)
        {
            Panel host = new Panel { Width = 134, Height = 48, Margin = new Padding(0, 0, 8, 0) };
            label = new Label { Dock = DockStyle.Top, Height = 23, UseMnemonic = false };
            // With ShowCheckBox and Checked false, the date filter starts switched off until the
            // user ticks it; dates are shown as year-month-day.
            DateTimePicker picker = new DateTimePicker { Dock = DockStyle.Bottom,
                Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", ShowCheckBox = true,
                Checked = false };
            host.Controls.Add(picker); host.Controls.Add(label); parent.Controls.Add(host);
            return picker;
        }

        static CheckBox FairCheck(Control parent, bool check)
        {
            CheckBox box = new CheckBox { AutoSize = true, Checked = check, Margin = new Padding(0, 4, 12, 3), UseMnemonic = false };
            parent.Controls.Add(box); return box;
        }

        static Button FairButton(Control parent)
        {
            Button button = new Button { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new System.Drawing.Size(50, 25), MaximumSize = new System.Drawing.Size(0, 25),
                Height = 25, Margin = new Padding(0, 2, 4, 2), Padding = new Padding(2, 0, 2, 0),
                UseMnemonic = false, FlatStyle = FlatStyle.System, UseVisualStyleBackColor = true };
            parent.Controls.Add(button); return button;
        }

        /// <summary>
        /// Returns an empty string when the picker doesn't exist, nothing is selected, or the
        /// all-editions entry (which has no Edition) is chosen.
        /// </summary>
        string FairSelectedEditionId() {
            FairEditionChoice selected = fairEditionPicker == null ? null : fairEditionPicker.SelectedItem as FairEditionChoice;
            return selected != null && selected.Edition != null ? selected.Edition.Id : "";
        }

        void FairFillEditions()
        {
            if (fairEditionPicker == null) return;
            string previous = FairSelectedEditionId();
            // The hotel context counts as inherited when there is no hotel edition yet, or when it
            // equals the edition selected before the rebuild; a hotel context taken from a
            // different edition is left as it is.
            bool editionInheritedHotelContext = fairHotelEdition == null || (previous != "" && fairHotelEdition.Id == previous);
            fairSelectingEdition = true;   // this is a rebuild, not a user choice
            try
            {
              // While a catalogue refresh is running and entries are cached, the cached list is
              // reused instead of reading fairStore again.
              var catalog = fairCatalogBusy && fairCatalogEntries != null ? fairCatalogEntries
                  : FairDirectoryCatalog.Entries(fairStore);
              fairCatalogEntries = catalog;
              fairEditionPicker.BeginUpdate();
              fairEditionPicker.Items.Clear();
              // Index 0 is the all-editions entry with a null Edition, which FairSelectedEditionId
              // and the summary treat as no edition.
              fairEditionPicker.Items.Add(new FairEditionChoice { Caption = L.T("fairAllEditions") });
              // Editions are ordered by the series sort key, then by fair name, then by year.
              foreach (FairCatalogEntry item in catalog.OrderBy(v => FairSeries.SortKey(v.Edition))
                      .ThenBy(v => v.Edition.Fair)
                      .ThenBy(v => v.Edition.Year))
              {
                FairEdition edition = item.Edition;
                bool historical = FairSeries.IsHistorical(edition, DateTime.Today);
                FairEditionChoice choice = new FairEditionChoice {
                  Edition = edition, Entry = item,
                  Caption = edition.Fair + " " + edition.Year.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + "  ·  " + edition.City + ", " + edition.Country + (historical ? "  ·  " + L.T("fairArchiveBadge") : "")
                };
                int idx = fairEditionPicker.Items.Add(choice);
                // The previous choice is restored by Id; if that edition is no longer in the
                // catalogue, the check below falls back to index 0.
                if (edition.Id == previous) fairEditionPicker.SelectedIndex = idx;
              }
              if (fairEditionPicker.SelectedIndex < 0) fairEditionPicker.SelectedIndex = 0;
              fairEditionPicker.EndUpdate();
            } catch (Exception ex) { FairFail(ex); }
            finally { fairSelectingEdition = false; }
            // The summary is refreshed here because the picker's change handler was suppressed
            // during the rebuild.
            FairRefreshEditionSummary();
            // A directory/edition correction is broader than a hotel inherited
            // from a city filter: fall back to the selected venue's area.
            if (editionInheritedHotelContext) FairSetHotelContext(false);
            FairFillHotelEditions();
        }

        void FairRefreshEditionSummary()
        {
            FairEditionChoice choice = fairEditionPicker.SelectedItem as FairEditionChoice;
            if (choice == null || choice.Edition == null) {
                fairEditionSummary.Text = L.T("fairChooseEditionHint");
                fairEditionSummary.ForeColor = System.Drawing.SystemColors.ControlText;
                return;
            }
            FairEdition e = choice.Edition;
            // The availability comes from the catalogue entry when there is one, otherwise from
            // FairSources, and a past edition is always shown as historical whatever its source
            // says.
            string availability = choice.Entry == null ? FairSources.DirectoryStatus(e) : choice.Entry.Availability;
            if (FairSeries.IsHistorical(e, DateTime.Today)) availability = "historical";
            // Published maps to the catalogue badge and not_yet_published to the coming-soon
            // badge; any other value, including an empty one, shows the official-website badge.
            string label = availability == "historical" ? L.T("fairArchiveBadge")
                : availability == "published" ? L.T("fairCatalogueBadge")
                : availability == "not_yet_published" ? L.T("fairComingSoonBadge")
                : L.T("fairOfficialWebsiteBadge");
            fairEditionSummary.Text = FairDates(e) + "  ·  " + e.City + ", " + e.Country + "  ·  " + label
                + (choice.Entry == null || string.IsNullOrEmpty(choice.Entry.Note) ? "" : "  ·  " + choice.Entry.Note);
            fairEditionSummary.ForeColor = System.Drawing.SystemColors.ControlText;
        }

        internal string FairSelectedDirectoryUrl()
        {
            FairEditionChoice choice = fairEditionPicker.SelectedItem as FairEditionChoice;
            // The all-editions choice gives an empty string, and so does an entry whose official
            // URL fails the FairIsSafeUrl check.
            return choice != null && choice.Edition != null ? FairCatalogDirectoryUrl(FairQuery(), choice.Entry) : "";
        }

        // Carry the user's search into the official search page when the
        // link for the same endpoint can take the query; otherwise the
        // official search URL is opened as it is.
        internal static string FairCatalogDirectoryUrl(FairSearchQuery query, FairCatalogEntry entry)
        {
            // An empty result makes FairOpenSelectedDirectory show the list of official
            // directories instead of opening a page.
            if (entry == null || entry.Edition == null || !FairIsSafeUrl(entry.OfficialSearchUrl)) return "";
            string query2 = FairLive.DirectoryLink(query, entry.Edition);
            Uri source = new Uri(entry.OfficialSearchUrl);
            Uri parsedKnown;
            // This is the same directory link built for an empty query, used only to find the host
            // and path that FairLive targets for this edition.
            string known = FairLive.DirectoryLink(new FairSearchQuery(), entry.Edition);
            // The query link is used only when it is non-empty, the empty-query link parses as
            // absolute, both host and path match the official search URL, and that URL has no
            // query string of its own; otherwise the official URL is returned unchanged.
            bool sameVerifiedEndpoint = query2.Length > 0 && Uri.TryCreate(known, UriKind.Absolute, out parsedKnown) && source.Host == parsedKnown.Host && source.AbsolutePath == parsedKnown.AbsolutePath && source.Query.Length == 0;
            return sameVerifiedEndpoint ? query2 : source.AbsoluteUri;
        }

        void FairOpenSelectedDirectory()
        {
            // Opening a remote page is safe while a catalogue refresh is running.
            if (fairBusy && !fairCatalogBusy) return;
            string url = FairSelectedDirectoryUrl();
            // When no directory URL is available, the official directories list is shown instead.
            if (url == "") { FairShowOfficialDirectories(); return; }
            FairOpenUrl(url);
        }
    }
}
