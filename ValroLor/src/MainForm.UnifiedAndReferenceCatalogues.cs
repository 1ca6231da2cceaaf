/*
 * Runs catalogue-building work behind a modal loading dialog, opens the shared parts explorer, and
 * builds a searchable Volvo reference panel, with every path gated on the plan's "parts" right and
 * the employee's "data.read" right. RunCatalogueWork runs a builder delegate on a BackgroundWorker
 * while the dialog shows elapsed time and the build phase. It then returns the result, rethrows
 * the build's failure, or throws CataloguePreparingException if the user sent the work to the
 * background. BuildVolvoCatalog creates the panel and wires its events. Searches go through
 * EnsureVolvoLoaded, which fills the cached volvoSearchCatalog, and then RunVolvoSearch, which
 * fills the result list. Access changes, a polling timer and language changes call
 * RefreshVolvoAccess or ApplyVolvoLanguage, and these clear the views and the cache when access is
 * lost.
 */
using Microsoft.Win32;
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
        /// <summary>
        /// Blocks the caller in a modal dialog until build finishes on a worker thread. When
        /// allowBackground is true, the user can close the dialog instead. The build then keeps
        /// running, the abandonedPreparations counter tracks it, and CataloguePreparationEnded is
        /// called when it completes, while this call throws CataloguePreparingException at once.
        /// </summary>
        private UnifiedPartCatalog RunCatalogueWork(Form owner, Func<UnifiedPartCatalog> build, bool allowBackground, bool preparing = false)
        {
            // The closures below share these locals. The worker thread writes result. The
            // completion handler sets completed. FormClosed sets abandoned only if the work has
            // not completed yet.
            UnifiedPartCatalog result = null; Exception failure = null; bool completed = false, abandoned = false;
            DateTime started = DateTime.UtcNow;
            var worker = new BackgroundWorker();
            // This is the Windows Forms timer, so show() runs on the UI thread every 500 ms and
            // can touch the labels directly.
            using (var tick = new Timer { Interval = 500 })
            using (var loading = new Form { Text = L.T("unified.loading"), Icon = Icon, ClientSize = new Size(460, allowBackground ? 150 : 116), FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ControlBox = allowBackground, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent })
            {
                var caption = new Label { Text = L.T("unified.loading"), Location = new Point(12, 10), Size = new Size(436, 20), UseMnemonic = false };
                var detail = TextAccessController.Content(new Label { Location = new Point(12, 32), Size = new Size(436, 20), UseMnemonic = false, AutoEllipsis = true });
                var bar = new ProgressBar { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Location = new Point(12, 56), Size = new Size(436, 18) };
                var note = new Label { Text = L.T("unified.note"), Location = new Point(12, 80), Size = new Size(436, 30), UseMnemonic = false, ForeColor = SystemColors.GrayText };
                // Clicking this Cancel-result button closes the modal dialog, which is how the
                // user sends the work to the background; it is hidden when backgrounding is not
                // allowed.
                var hide = new Button { Text = L.T("unified.background"), AutoSize = true, MinimumSize = new Size(120, 28), DialogResult = DialogResult.Cancel, UseMnemonic = false, Visible = allowBackground };
                loading.Controls.Add(caption); loading.Controls.Add(detail); loading.Controls.Add(bar); loading.Controls.Add(note); loading.Controls.Add(hide);
                // Makes Escape act as the background button, but only when backgrounding is
                // allowed.
                if (allowBackground) loading.CancelButton = hide;
                note.Visible = preparing;
                Action show = () =>
                {
                    var elapsed = DateTime.UtcNow - started;
                    // Formats whole minutes and two-digit seconds, so 75 seconds shows as "1:15",
                    // preceded by the phase text and three spaces while preparing.
                    detail.Text = (preparing ? PreparationPhaseText() + "   " : "") + (int)elapsed.TotalMinutes + ":" + elapsed.Seconds.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
                    // Re-anchors the button to the bottom-right corner on each refresh because
                    // AutoSize may change its width; at client width 460 a 120-pixel button lands
                    // at x = 328.
                    hide.Location = new Point(loading.ClientSize.Width - hide.Width - 12, loading.ClientSize.Height - hide.Height - 8);
                };
                tick.Tick += (s, e) => show();
                // Runs on the worker thread, and an exception thrown by build surfaces later as
                // e.Error instead of escaping here.
                worker.DoWork += delegate { result = build(); };
                worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
                {
                    // The completed handler runs on the UI thread because RunWorkerAsync is called
                    // from the dialog's Shown event, so setting these flags does not race the
                    // dialog's own handlers.
                    failure = e.Error; completed = true; worker.Dispose();
                    // If the user is still waiting, closing the dialog ends ShowDialog so the
                    // method can return. If the work was abandoned, the method has already thrown,
                    // so only the counter and the end notification remain.
                    if (!abandoned) { if (!loading.IsDisposed) loading.Close(); }
                    else { abandonedPreparations--; CataloguePreparationEnded(e.Error); }
                }; loading.FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!completed && !allowBackground && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; }; loading.FormClosed += delegate { if (!completed && !abandoned && allowBackground) { abandoned = true; abandonedPreparations++; if (!IsDisposed && !Disposing && status != null) status.Text = L.T("unified.preparing"); } };
                // Starting the work from Shown ensures the dialog is open before completion tries
                // to close it. FormClosing keeps the user from closing it early when backgrounding
                // is not allowed. FormClosed marks an unfinished allowed close as abandoned and
                // shows the preparing text in the status bar.
                loading.Shown += delegate { show(); tick.Start(); worker.RunWorkerAsync(); };
                // ShowDialog returns only after completion closes the dialog or the user
                // backgrounds it.
                Quiet.Place(loading, owner ?? this); loading.ShowDialog(owner ?? this); tick.Stop();
            }
            // Reaching this line without completion means the user backgrounded the work; the
            // worker still runs, disposes itself on completion, and its result is never returned
            // from this call.
            if (!completed) throw new CataloguePreparingException();
            if (failure != null) throw new InvalidOperationException(L.T("unified.unavailable"), failure);
            // Finder access is paid for: never hand out data the current
            // employee's permission store does not grant in THIS workspace.
            PlanAccess.Require("parts");
            // These checks run after the build, so permissions revoked during a long build still
            // apply before the result is handed out.
            EmployeeAccess.Require("data.read");
            return result;
        }
        /// <summary>
        /// Maps the catalogue's current build phase to display text. "parts" fills the part count
        /// into its format string, and the four named phases use the key "unified.phase." plus the
        /// phase name, so "index" gives "unified.phase.index". Any other value, null included,
        /// shows the load text.
        /// </summary>
        private static string PreparationPhaseText()
        {
            string phase = PersistentPartCatalog.BuildPhase;
            if (phase == "parts") return string.Format(System.Globalization.CultureInfo.CurrentCulture, L.T("unified.phase.parts"), PersistentPartCatalog.BuildParts);
            if (phase == "links" || phase == "index" || phase == "check" || phase == "verify") return L.T("unified.phase." + phase);
            return L.T("unified.phase.load");
        }
        /// <summary>
        /// Returns true only when the explorer dialog was shown. It returns false when reading is
        /// not allowed, preparation fails, or a requested partId is absent from the catalogue.
        /// Errors are reported to the user only when no specific part was requested.
        /// </summary>
        private bool OpenSharedExplorer(string partId)
        {
            // Read access is checked again after preparation because preparing may take minutes
            // and access can change meanwhile.
            if (!FinderReadAllowed) return false;
            try
            {
                var catalog = PrepareSharedCatalogue(this);
                if (!FinderReadAllowed || catalog == null || (partId != null && catalog.Get(partId) == null)) return false;
                // The explorer variable is declared before construction so the rebuild lambda can
                // capture it and use the open explorer as the loading dialog's owner; rebuild also
                // resets the variant catalogue first.
                UnifiedPartsForm explorer = null; Func<UnifiedPartCatalog> rebuild = () => { ResetPartVariantCatalogue(); return PrepareSharedCatalogue(explorer); };
                using (explorer = new UnifiedPartsForm(catalog, rebuild, LoadPartVariantCatalogue, VariantStockText))
                {
                explorer.Icon = Icon;
                explorer.StartPosition = FormStartPosition.CenterParent;
                // The part is opened only after the form is shown, when its controls exist on
                // screen.
                if (partId != null) explorer.Shown += delegate { explorer.OpenExactPart(partId); };
                explorer.ShowDialog(this);
                }
                return true;
            }
            catch (CataloguePreparingException e) { if (status != null) status.Text = e.Message; }
            catch (Exception) { if (partId == null) Warn(L.T("unified.unavailable")); }
            return false;
        }

        /// <summary>
        /// Sizes the button to its measured translated text plus 24 pixels of padding, and enables
        /// it only under the same two rights checked elsewhere.
        /// </summary>
        private void ApplyUnifiedCatalogueLanguage()
        {
            if (unifiedCatalogButton == null) return;
            unifiedCatalogButton.Text = L.T("unified.open");
            unifiedCatalogButton.Width = TextRenderer.MeasureText(unifiedCatalogButton.Text, unifiedCatalogButton.Font).Width + 24;
            unifiedCatalogButton.Enabled = PlanAccess.Has("parts") && EmployeeAccess.Has("data.read");
            RefreshManufacturerFinderButton();
            unifiedCatalogHint.Text = L.T("unified.hint");
        }

        private UnifiedPartCatalog BuildUnifiedCatalogueProjection()
        {
            return BuildPreparedSharedCatalogue();
        }

        /// <summary>
        /// Requires brandBox to exist and PaidFinderBrand to equal "Volvo" exactly, with
        /// case-sensitive ordinal comparison.
        /// </summary>
        private bool VolvoSelected { get { return brandBox != null && String.Equals(PaidFinderBrand, "Volvo", StringComparison.Ordinal); } }
        private bool VolvoAllowed { get { return PlanAccess.Has("parts") && EmployeeAccess.Has("data.read"); } }
        /// <summary>
        /// Tag keeps the untranslated text so ApplyVolvoLanguage can translate it again when the
        /// language changes.
        /// </summary>
        private static Label VLabel(string text, int height)
        { return new Label { Text = VolvoText.T(text), Tag = text, Dock = DockStyle.Top, Height = height, UseMnemonic = false, Padding = new Padding(3, 4, 3, 0) }; }
        private static Button VButton(string text)
        { return new Button { Text = VolvoText.T(text), Tag = text, AutoSize = true, MinimumSize = new Size(0, 27), FlatStyle = FlatStyle.System, UseMnemonic = false, Margin = new Padding(4, 1, 4, 1) }; }

        /// <summary>
        /// Creates the hidden Volvo panel as a sibling of deutzPanel, so deutzPanel must already
        /// have a parent. Each call builds a new panel and subscribes all handlers again. "Volvo"
        /// is offered in brandBox only outside the trial catalogue.
        /// </summary>
        private void BuildVolvoCatalog()
        {
            volvoPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 5, 10, 8), Visible = false, BackColor = Color.White };
            var volvoTitle = VLabel("Volvo reference catalogue", 31); volvoTitle.Font = new Font(Font.FontFamily, 12f, FontStyle.Bold);
            var volvoIntro = VLabel("Search original references or supplier codes. Divisions stay separate; check source, engine and serial details before choosing a replacement.", 36);
            volvoSummary = VLabel("", 27);
            var toolbar = new TableLayoutPanel { Dock = DockStyle.Top, Height = 63, ColumnCount = 4, RowCount = 2 };
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64f)); toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36f));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            toolbar.Controls.Add(VLabel("Reference or supplier code", 23), 0, 0); toolbar.Controls.Add(VLabel("Volvo division", 23), 1, 0);
            volvoQuery = new TextBox { Name = "volvoQuery", Dock = DockStyle.Fill, MaxLength = 160, Font = new Font(Font.FontFamily, 11f) };
            volvoScope = new ComboBox { Name = "volvoScope", Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            // Entry 0 is the translated "all" choice. The other entries are literal brand strings
            // that RunVolvoSearch compares exactly with part.Brand.
            volvoScope.Items.AddRange(new object[] { VolvoText.T("All Volvo divisions"), "VOLVO", "VOLVO TRUCKS", "VOLVO BUS", "VOLVO CE", "VOLVO PENTA", "VOLVO CARS", "VOLVO BM" }); volvoScope.SelectedIndex = 0;
            var volvoSearchButton = VButton("Search");
            volvoCandidates = new CheckBox { Text = VolvoText.T("Include candidates"), Tag = "Include candidates", Checked = true, AutoSize = true, Margin = new Padding(8, 6, 2, 0) };
            toolbar.Controls.Add(volvoQuery, 0, 1); toolbar.Controls.Add(volvoScope, 1, 1); toolbar.Controls.Add(volvoSearchButton, 2, 1); toolbar.Controls.Add(volvoCandidates, 3, 1);
            // The explicit Size comes before SplitterDistance in the initializer. Otherwise the
            // default-sized container could reject a distance of 550 as out of range for its min
            // sizes.
            var body = new SplitContainer { Size = new Size(1100, 400), Dock = DockStyle.Fill, SplitterDistance = 550, Panel1MinSize = 330, Panel2MinSize = ContactListLimit };
            volvoResults = new ListView { Name = "volvoResults", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, ShowItemToolTips = true };
            volvoResults.Columns.Add(VolvoText.T("Original reference"), 130); volvoResults.Columns.Add(VolvoText.T("Division"), 130); volvoResults.Columns.Add(VolvoText.T("Description"), 210); volvoResults.Columns.Add(VolvoText.T("State"), 90);
            volvoResults.Resize += delegate { SizeVolvoColumns(); };
            volvoResults.FontChanged += delegate { SizeVolvoColumns(); };
            volvoDetails = new TextBox { Name = "volvoDetails", Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, WordWrap = true, ScrollBars = ScrollBars.Both, BackColor = Color.White };
            var volvoActions = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 36, ColumnCount = 2 };
            volvoActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); volvoActions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            volvoSources = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            volvoOpenSource = VButton("Open source"); volvoOpenSource.Enabled = false;
            volvoActions.Controls.Add(volvoSources, 0, 0); volvoActions.Controls.Add(volvoOpenSource, 1, 0);
            body.Panel1.Controls.Add(volvoResults); body.Panel2.Controls.Add(volvoDetails); body.Panel2.Controls.Add(volvoActions);
            body.Resize += delegate
            {
                Size clientSize = body.ClientSize;
                // Above InvSaveLeft pixels, the splitter keeps the left pane at 51 percent, so a
                // 1000-pixel width gives 510.
                if (clientSize.Width > InvSaveLeft)
                    body.SplitterDistance = body.ClientSize.Width * 51 / 100;
            };
            var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, WrapContents = false };
            var refreshVolvo = VButton("Refresh catalogue"); volvoImport = VButton("Import catalogue");
            volvoLocalUse = new CheckBox { Text = VolvoText.T("Allow private local-use import"), Tag = "Allow private local-use import", AutoSize = true, Margin = new Padding(9, 6, 4, 0) };
            footer.Controls.AddRange(new Control[] { refreshVolvo, volvoImport, volvoLocalUse });
            volvoNote = VLabel("", 40); volvoNote.Dock = DockStyle.Bottom;
            volvoPanel.Controls.Add(body); volvoPanel.Controls.Add(footer); volvoPanel.Controls.Add(volvoNote); volvoPanel.Controls.Add(toolbar); volvoPanel.Controls.Add(volvoSummary); volvoPanel.Controls.Add(volvoIntro); volvoPanel.Controls.Add(volvoTitle);
            deutzPanel.Parent.Controls.Add(volvoPanel);
            if (!TrialCatalogue.IsActive) brandBox.Items.Add("Volvo");

            volvoSearchButton.Click += delegate { RunVolvoSearch(); };
            volvoScope.SelectedIndexChanged += delegate { RunVolvoSearch(); };
            volvoCandidates.CheckedChanged += delegate { RunVolvoSearch(); };
            // Enter runs the search, and suppressing the key press stops the text box from also
            // handling it.
            volvoQuery.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; RunVolvoSearch(); } };
            volvoResults.SelectedIndexChanged += delegate { ShowVolvoPart(); };
            volvoSources.SelectedIndexChanged += delegate { volvoOpenSource.Enabled = VolvoAllowed && (volvoSources.SelectedItem as VolvoSourceChoice) != null; };
            // Access is checked again at click time because it can be revoked after the button was
            // enabled.
            volvoOpenSource.Click += delegate { if (VolvoAllowed) { var choice = volvoSources.SelectedItem as VolvoSourceChoice; if (choice != null) OpenDeutzUrl(choice.Url); } };
            // Dropping the cached catalogue makes EnsureVolvoLoaded prepare it again instead of
            // reusing it.
            refreshVolvo.Click += delegate { volvoSearchCatalog = null; EnsureVolvoLoaded(); };
            volvoImport.Click += delegate { ImportVolvoCatalogue(); };
            // Access events may fire on another thread, so the refresh is marshalled with
            // BeginInvoke. InvalidOperationException is ignored for a handle destroyed between the
            // check and the call.
            EventHandler access = delegate
            {
                if (IsDisposed || !IsHandleCreated) return;
                try { BeginInvoke((Action)RefreshVolvoAccess); }
                catch (InvalidOperationException) { }
            }; PlanAccess.Changed += access; EmployeeAccess.Changed += access;
            // Unsubscribing on close stops the access events from referencing this form once it is
            // gone.
            FormClosed += delegate { PlanAccess.Changed -= access; EmployeeAccess.Changed -= access; };
            // Polling backs up the events: it refreshes when access is lost but a catalogue is
            // still cached, or when the panel's enabled state disagrees with current access.
            volvoAccessTimer.Tick += delegate { if (volvoPanel != null && !IsDisposed && ((!VolvoAllowed && volvoSearchCatalog != null) || volvoPanel.Enabled != VolvoAllowed)) RefreshVolvoAccess(); };
            Shown += delegate { volvoAccessTimer.Start(); };
            FormClosed += delegate { volvoAccessTimer.Stop(); volvoAccessTimer.Dispose(); };
            EventHandler language = delegate { ApplyVolvoLanguage(); };
            langBox.SelectedIndexChanged += language;
            FormClosed += delegate { langBox.SelectedIndexChanged -= language; };
            RefreshVolvoAccess();
        }

        /// <summary>
        /// Walks the whole panel tree and translates every control whose Tag holds its source text.
        /// Then it updates the list headers and the first scope entry, which are not controls, and
        /// reloads when Volvo is selected and allowed and consistentFinderReady is false.
        /// </summary>
        private void ApplyVolvoLanguage()
        {
            if (volvoPanel == null) return;
            Action<Control> apply = null;
            apply = delegate(Control c)
            {
                if (c.Tag is string) c.Text = VolvoText.T((string)c.Tag);
                foreach (Control child in c.Controls) apply(child);
            };
            apply(volvoPanel);
            string[] columns = { "Original reference", "Division", "Description", "State" };
            for (int i = 0; i < columns.Length; i++) volvoResults.Columns[i].Text = VolvoText.T(columns[i]);
            SizeVolvoColumns();
            volvoScope.Items[0] = VolvoText.T("All Volvo divisions");
            if (VolvoSelected && VolvoAllowed && !consistentFinderReady) EnsureVolvoLoaded();
        }

        /// <summary>
        /// Each fixed column gets the wider of a minimum (125, 125 or 80) or its widest header or
        /// cell plus 20 pixels. Description takes the remaining width, at least 120. With total
        /// 779, reference 130, division 140 and state 90, description gets 419.
        /// </summary>
        private void SizeVolvoColumns()
        {
            // Exits if the list is missing or not yet set up with exactly four columns.
            if (volvoResults == null || volvoResults.Columns.Count != 4) return;
            int reference = Math.Max(125, TextRenderer.MeasureText(volvoResults.Columns[0].Text, volvoResults.Font).Width + 20);
            int division = Math.Max(125, TextRenderer.MeasureText(volvoResults.Columns[1].Text, volvoResults.Font).Width + 20);
            int state = Math.Max(80, TextRenderer.MeasureText(volvoResults.Columns[3].Text, volvoResults.Font).Width + 20);
            foreach (ListViewItem l in volvoResults.Items)
                if (l != null && l.SubItems.Count >= 4)
                {
                    reference = Math.Max(reference, TextRenderer.MeasureText(l.SubItems[0].Text, volvoResults.Font).Width + 20);
                    division = Math.Max(division, TextRenderer.MeasureText(l.SubItems[1].Text, volvoResults.Font).Width + 20);
                    state = Math.Max(state, TextRenderer.MeasureText(l.SubItems[3].Text, volvoResults.Font).Width + 20);
                }
            int total = volvoResults.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
            volvoResults.Columns[0].Width = reference; volvoResults.Columns[1].Width = division; volvoResults.Columns[3].Width = state;
            volvoResults.Columns[2].Width = Math.Max(120, total - reference - division - state);
        }

        /// <summary>
        /// Import also needs "data.write" and a loaded, writable ims. Losing access discards the
        /// cached catalogue and clears every view, so no earlier results stay visible.
        /// </summary>
        private void RefreshVolvoAccess()
        {
            if (volvoPanel == null) return;
            bool allowed = VolvoAllowed;
            volvoPanel.Enabled = allowed;
            volvoImport.Enabled = allowed && EmployeeAccess.Has("data.write") && ims != null && ims.Loaded && !ims.ReadOnly;
            if (!allowed) { volvoSearchCatalog = null; ClearVolvoViews(); volvoSummary.Text = VolvoText.T("Access is unavailable. Verify your plan and workspace access."); }
            else if (VolvoSelected && !consistentFinderReady) EnsureVolvoLoaded();
        }

        /// <summary>
        /// Creates a unified catalogue from the Volvo data in the default directory, passed as the
        /// third argument with the first two left null.
        /// </summary>
        private UnifiedPartCatalog BuildVolvoProjection()
        {
            return UnifiedPartAdapters.CreateCatalog(null, null, VolvoCatalog.Load(VolvoCatalog.DefaultDirectory, true));
        }

        /// <summary>
        /// Reuses an already prepared VOLVO brand session when one exists, and otherwise prepares
        /// one with this form as owner. Any failure resets the cache so the next call tries again.
        /// A backgrounded preparation shows only its message.
        /// </summary>
        private void EnsureVolvoLoaded()
        {
            if (volvoPanel == null || !VolvoAllowed) return;
            try
            {
                if (volvoSearchCatalog == null)
                {
                    BrandFinderSession volvo;
                    volvoSearchCatalog = TryPreparedBrandSession("VOLVO", out volvo) ? volvo.Catalog : PrepareUnifiedCatalogue(this, () => BuildPreparedBrandSession("VOLVO").Catalog);
                }
                // Coverage counts come from a fresh VolvoCatalog load on every call, separate from
                // the cached search catalogue.
                VolvoCoverage c = VolvoCatalog.Load(VolvoCatalog.DefaultDirectory, true).GetCoverage();
                volvoSummary.Text = VolvoText.F("{0:N0} scoped reference candidates · {1:N0} source comparison records", c.TotalReferences, c.TotalRelations);
                // The status bar is updated only while Volvo is the selected brand.
                if (VolvoSelected) status.Text = "Volvo · " + volvoSummary.Text;
                RunVolvoSearch();
            }
            catch (CataloguePreparingException e) { volvoSearchCatalog = null; ClearVolvoViews(); volvoNote.Text = e.Message; }
            catch (Exception e) { volvoSearchCatalog = null; ClearVolvoViews(); volvoNote.Text = VolvoText.T("Catalogue could not be loaded.") + " " + e.Message; }
        }

        private void ClearVolvoViews()
        {
            if (volvoResults == null) return;
            volvoResults.Items.Clear(); volvoDetails.Clear(); volvoSources.Items.Clear(); volvoNote.Text = ""; volvoOpenSource.Enabled = false;
        }

        /// <summary>
        /// Clears the views first, so old results disappear even when access is missing or no
        /// catalogue is loaded. An empty query lists up to 500 parts per Volvo brand. Any other
        /// query takes up to 2000 matches plus both ends of each match's relations, and shows at
        /// most 500 rows sorted by brand and NumberKey.
        /// </summary>
        private void RunVolvoSearch()
        {
            if (volvoResults == null) return; ClearVolvoViews();
            if (!VolvoAllowed || volvoSearchCatalog == null) return;
            // An access failure also drops the cached catalogue, while other errors keep it and
            // show their message.
            try
            {
                // A null scope means all divisions; any other value must equal the part's brand
                // exactly.
                string scope = volvoScope.SelectedIndex > 0 ? volvoScope.SelectedItem as string : null;
                string query = volvoQuery.Text.Trim();
                bool include = volvoCandidates.Checked;
                var selected = new Dictionary<string, CatalogPart>(StringComparer.Ordinal);
                // Keyed by part Id, so a part reached several times, directly or through
                // relations, appears once. Each part must be non-null and a Volvo brand, match the
                // scope, and have a non-candidate status unless candidates are included.
                Action<CatalogPart> add = delegate(CatalogPart part) { if (part != null && VolvoCatalog.IsVolvoBrand(part.Brand) && (scope == null || part.Brand == scope) && (include || part.Status != "candidate")) selected[part.Id] = part; };
                if (query == "")
                {
                    foreach (string brand in volvoSearchCatalog.Brands.Where(VolvoCatalog.IsVolvoBrand))
                        if (scope == null || scope == brand) foreach (var part in volvoSearchCatalog.Search("", brand, include, 500)) add(part);
                }
                else foreach (var part in volvoSearchCatalog.Search(query, null, include, 2000))
                    {
                        add(part);
                        // When candidates are excluded, a relation is skipped if its kind is
                        // "candidate" or its evidence is marked candidate. An endpoint that Get
                        // cannot find comes back null and the add filter drops it.
                        foreach (CatalogRelation relation in volvoSearchCatalog.Relations(part.Id))
                            if (include || (relation.Kind != "candidate" && !relation.Evidence.Candidate)) { add(volvoSearchCatalog.Get(relation.FromId)); add(volvoSearchCatalog.Get(relation.ToId)); }
                    }
                // Suspends redrawing while rows are added; EndUpdate and column sizing follow
                // once.
                volvoResults.BeginUpdate();
                foreach (CatalogPart part in selected.Values.OrderBy(p => p.Brand).ThenBy(p => p.NumberKey).Take(500))
                {
                    // Candidate status is shown translated and other states as stored. The part
                    // rides along in Tag.
                    var item = new ListViewItem(new string[] { part.DisplayNumber, part.Brand, part.Name, part.Status == "candidate" ? VolvoText.T("Candidate") : part.Status }); item.Tag = part; item.ToolTipText = part.Brand + " " + part.DisplayNumber + " — " + part.Name; volvoResults.Items.Add(item);
                }
                volvoResults.EndUpdate(); SizeVolvoColumns();
                volvoNote.Text = volvoResults.Items.Count == 0 ? VolvoText.T("No matching references. Try an exact original or supplier code, or another division.") : VolvoText.F("{0:N0} references shown (maximum 500). Source comparisons require application verification; whole-Volvo coverage is unmeasured.", volvoResults.Items.Count);
                // Selecting the first row raises SelectedIndexChanged, which calls ShowVolvoPart
                // for it.
                if (volvoResults.Items.Count > 0) volvoResults.Items[0].Selected = true;
            }
            catch (UnauthorizedAccessException) { volvoSearchCatalog = null; ClearVolvoViews(); }
            catch (Exception e) { ClearVolvoViews(); volvoNote.Text = e.Message; }
        }
    }
}
