/*
 * Searches a unified parts catalogue and shows, for the chosen part, its sources, its fitment
 * against an engine the user describes, its replacement chains and its related variants. A search
 * fills the results list, and selecting a row runs ShowSelection. That method builds the sources
 * text, the link list and the replacement chains, then calls AssessSelection for fitment.
 * Navigation methods set the filters while the updating flag is raised, search again and reselect
 * a row. Access is rechecked on events, on a timer and before each action, and Stale drops results
 * once access is lost or the catalogue field has been replaced.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ValroLor {
    /// <summary>
    /// Window that owns every control and the catalogue reference. Catalogue calls happen on the UI
    /// thread, and each one is followed by a Stale check before any control is written.
    /// </summary>
    public sealed class UnifiedPartsForm : Form {
        /// <summary>
        /// Null when nothing is loaded, or after access was denied or trial mode began. Readers
        /// copy it to a local first so that Stale can tell whether it was swapped during a call.
        /// </summary>
        private UnifiedPartCatalog catalog;
        /// <summary>
        /// Called only by Reload; when it is null, Reload throws internally and the user sees the
        /// unavailable note.
        /// </summary>
        private readonly Func<UnifiedPartCatalog> reloadCatalog;
        /// <summary>
        /// Both delegates are handed to RelatedVariantsView in Build; the two-argument constructor
        /// leaves them null.
        /// </summary>
        private readonly Func<PartVariantCatalog> variantsFactory;
        private readonly Func<string, string, string> variantStock;
        private RelatedVariantsView relatedVariants;
        private ComboBox brand, engineBrand, replacementTarget, sourceLinks;
        private TextBox query, family, model, serial, cpl, configuration, emissions, plant, stockOrder;
        private CheckBox candidates;
        private Button search, reload, assess, goReplacement, openSource;
        private ListView results;
        private TextBox details, compatibility, replacements;
        private Label note;
        private Panel filters;
        private GroupBox context;
        private TabControl tabs;
        /// <summary>
        /// Polls RefreshAccess every 500 ms after the form is shown, so access changes that raise
        /// no event are still picked up; Release stops and disposes it.
        /// </summary>
        private readonly System.Windows.Forms.Timer accessTimer = new System.Windows.Forms.Timer {Interval = 500};
        /// <summary>
        /// Kept in a field so that Release can unsubscribe the same delegate instance it
        /// subscribed.
        /// </summary>
        private EventHandler accessChanged;
        /// <summary>
        /// updating is raised while code changes filter controls itself, so their change handlers
        /// do not start searches. denied records the result of the last RefreshAccess. released
        /// makes Release run once. catalogWasPaid marks a catalogue loaded outside trial, which
        /// Allowed then blocks while trial is active. lastTrial holds the previous trial state,
        /// used to detect a switch into trial.
        /// </summary>
        private bool updating, denied, released, catalogWasPaid, lastTrial;
        /// <summary>
        /// Note text saved by Busy(true) and restored by Busy(false).
        /// </summary>
        private string busyNote;
        /// <summary>
        /// Combo entry that shows Label through ToString and carries Id, which holds a URL in the
        /// sources list and a part id in the replacement list.
        /// </summary>
        private sealed class ChoiceItem {
            internal string Id;
            internal string Label;
            public override string ToString() { return Label; }
        }
        /// <summary>
        /// Convenience overload that supplies no variant catalogue and no stock lookup.
        /// </summary>
        public UnifiedPartsForm(UnifiedPartCatalog catalog, Func<UnifiedPartCatalog> reload)
            : this(catalog, reload, null, null) { }
        public UnifiedPartsForm(UnifiedPartCatalog catalog, Func<UnifiedPartCatalog> reload,
            Func<PartVariantCatalog> variants, Func<string, string, string> stock) {
            // Trial state is read before the catalogue is wrapped; a catalogue passed in while
            // trial is off counts as paid, so a later switch into trial blocks it.
            lastTrial = TrialCatalogue.IsActive;
            catalogWasPaid = catalog != null && !lastTrial;
            UnifiedPartsText.Init();
            PartVariantsText.Init();
            // Wraps the catalogue together with this form and the Busy callback, which swaps the
            // note for a searching message while the flag is on.
            this.catalog = catalog == null ? null : new ResponsiveCatalog(catalog, this, Busy);
            reloadCatalog = reload;
            variantsFactory = variants; variantStock = stock;
            Text = L.T("up.title"); Font = new Font("Tahoma", 9F); BackColor = Color.White;
            ForeColor = Color.FromArgb(32, 48, 70); MinimumSize = new Size(900, 650);
            Size = new Size(1100, 780); StartPosition = FormStartPosition.CenterParent;
            Padding = new Padding(12); AutoScaleMode = AutoScaleMode.Font;
            Build();
            // The access events may fire off the UI thread. Once the handle exists, RefreshAccess
            // is marshalled with BeginInvoke; before that it runs directly; after disposal the
            // event is ignored.
            accessChanged = delegate { if (this.IsDisposed) return; if (this.IsHandleCreated && this.InvokeRequired) this.BeginInvoke(new Action(RefreshAccess)); else RefreshAccess(); };
            // These are static events, so the subscription keeps the form alive until Release
            // removes it.
            PlanAccess.Changed += accessChanged; EmployeeAccess.Changed += accessChanged;
            accessTimer.Tick += delegate { RefreshAccess(); };
            Shown += delegate { accessTimer.Start(); RefreshAccess(); };
            FormClosed += delegate { Release(); };
            // Runs before the first show, so that controls start disabled when access is missing.
            RefreshAccess();
            // In an interactive session nothing is searched at start: once shown, the form prompts
            // for input and focuses the query box. Without a message loop it searches at once,
            // unless access was denied.
            if (System.Windows.Forms.Application.MessageLoop) {
                Shown += delegate { if (!denied && !this.IsDisposed) { note.Text = L.T("up.typeFirst"); query.Focus(); } };
            } else if (!denied) {
                RunSearch();
            }
        }
        /// <summary>
        /// On: saves the note and shows the searching text. Off: restores the note only if it still
        /// shows the searching text, so a message written during the wait is kept.
        /// </summary>
        private void Busy(bool on) {
            if (on) { busyNote = note.Text; note.Text = CatalogueWait.SearchingText; return; }
            if (note.Text == CatalogueWait.SearchingText) note.Text = busyNote;
        }
        /// <summary>
        /// Idempotent because it runs from both FormClosed and Dispose; the released flag prevents
        /// a second Dispose of the timer.
        /// </summary>
        private void Release() {
            if (released) return;
            released = true; accessTimer.Stop(); accessTimer.Dispose();
            PlanAccess.Changed -= accessChanged; EmployeeAccess.Changed -= accessChanged;
        }
        protected override void Dispose(bool disposing) { if (disposing) Release(); base.Dispose(disposing); }
        /// <summary>
        /// UseMnemonic is off so that an ampersand in translated text is shown literally instead of
        /// becoming an access key.
        /// </summary>
        private static Label LabelFor(string key) {
            return new Label {Text = L.T(key), Dock = DockStyle.Top, Height = 21, UseMnemonic = false,
                AutoEllipsis = true, Padding = new Padding(0, 3, 0, 0)};
        }
        private static Button ButtonFor(string name, string key) {
            return new Button {Name = name, Text = L.T(key), AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(0, 26),
                FlatStyle = FlatStyle.System, UseMnemonic = false, Margin = new Padding(4, 0, 0, 0)};
        }
        private static TextBox ReadBox(string name) {
            return new TextBox {Name = name, Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                WordWrap = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle};
        }
        /// <summary>
        /// Every free-text filter and engine field is limited to 160 characters.
        /// </summary>
        private static TextBox Entry(string name) {
            return new TextBox {Name = name, Dock = DockStyle.Top, MaxLength = 160};
        }
        private static ComboBox Choice(string name) {
            return new ComboBox {Name = name, Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList};
        }
        /// <summary>
        /// The input is added before the label. Docking is laid out from the last-added control
        /// first, so the label takes the top and the input sits under it.
        /// </summary>
        private static void AddField(TableLayoutPanel table, Control input, string label,
            int column, int row) {
            Panel panel = new Panel {Dock = DockStyle.Fill, Margin = new Padding(0, 0, 10, 0)};
            panel.Controls.Add(input); panel.Controls.Add(LabelFor(label));
            table.Controls.Add(panel, column, row);
        }
        private void Build() {
            Label title = LabelFor("up.title"); title.Font = new Font(Font.FontFamily, 13F, FontStyle.Bold);
            title.Height = 31;
            Label intro = LabelFor("up.intro"); intro.Height = 40; intro.AutoEllipsis = false;
            filters = new Panel {Dock = DockStyle.Top, Height = 64};
            // Columns: brand 27 %, query 73 % of the remaining width, then the checkbox and the
            // two buttons at their natural size.
            TableLayoutPanel searchBar = new TableLayoutPanel {Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1};
            searchBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27));
            searchBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 73));
            searchBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            searchBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            searchBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            brand = Choice("brand"); BrandSelectorText.Apply(brand);
            // Index 0 is the "all brands" entry; elsewhere SelectedIndex > 0 means that one
            // specific brand is chosen.
            brand.Items.Add(L.T("up.all")); brand.SelectedIndex = 0;
            query = Entry("query"); AddField(searchBar, brand, "up.brand", 0, 0); AddField(searchBar, query, "up.query", 1, 0);
            candidates = new CheckBox {Name = "candidates", Text = L.T("up.candidates"), Checked = true,
                AutoSize = true, Margin = new Padding(0, 24, 6, 0)};
            search = ButtonFor("search", "up.search"); reload = ButtonFor("reload", "up.reload");
            search.Margin = reload.Margin = new Padding(4, 22, 0, 0);
            searchBar.Controls.Add(candidates, 2, 0); searchBar.Controls.Add(search, 3, 0);
            searchBar.Controls.Add(reload, 4, 0); filters.Controls.Add(searchBar);
            context = new GroupBox {Text = L.T("up.context"), Dock = DockStyle.Top, Height = 193,
                Padding = new Padding(9, 16, 1, 4)};
            TableLayoutPanel fields = new TableLayoutPanel {Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4};
            for (int i = 0; i < 3; i++) fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3333F));
            for (int i = 0; i < 3; i++) fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 43));
            fields.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            engineBrand = Choice("engineBrand"); BrandSelectorText.Apply(engineBrand);
            // Index 0 is the "unspecified" entry, which Engine() turns into an empty brand.
            engineBrand.Items.AddRange(new object[]{L.T("up.unspecified"), "Cummins", "DEUTZ", "VOLVO", "VOLVO TRUCKS", "VOLVO BUS",
                "VOLVO CE", "VOLVO PENTA", "VOLVO CARS", "VOLVO BM", "PERKINS"});
            engineBrand.SelectedIndex = 0;
            family = Entry("family"); model = Entry("model"); serial = Entry("serial");
            cpl = Entry("cpl"); configuration = Entry("configuration"); emissions = Entry("emissions");
            plant = Entry("plant"); stockOrder = Entry("stockOrder");
            // The order of these nine controls matches the keys array: index i gets the label key
            // "up.field." + keys[i]. AssessSelection uses the same suffixes when it names missing
            // fields.
            Control[] engine = {engineBrand, family, model, serial, cpl, configuration, emissions, plant, stockOrder};
            string[] keys = {"brand", "family", "model", "serial", "cpl", "configuration", "emissions", "plant", "stockOrder"};
            // Three inputs per row: column i % 3, row i / 3. For example, index 4 (configuration)
            // lands in column 1, row 1, and index 8 (stockOrder) in column 2, row 2.
            for (int i = 0; i < engine.Length; i++) AddField(fields, engine[i], "up.field." + keys[i], i % 3, i / 3);
            assess = ButtonFor("assess", "up.assess"); assess.Margin = new Padding(0, 0, 0, 0);
            // The assess button fills the fourth row, spanning all three columns.
            fields.Controls.Add(assess, 0, 3); fields.SetColumnSpan(assess, 3); context.Controls.Add(fields);
            SplitContainer split = new SplitContainer {Size = new Size(1000, 350), Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical, SplitterWidth = 6, SplitterDistance = 420,
                Panel1MinSize = 270, Panel2MinSize = 350};
            results = new ListView {Name = "results", Dock = DockStyle.Fill, View = View.Details,
                FullRowSelect = true, HideSelection = false, MultiSelect = false, ShowItemToolTips = true,
                BorderStyle = BorderStyle.FixedSingle};
            results.Columns.Add(L.T("up.brand"), 82); results.Columns.Add(L.T("up.number"), 108);
            results.Columns.Add(L.T("up.name"), 200); results.Columns.Add(L.T("up.state"), 180);
            // Brand, number and state columns get fixed widths totalling 75 + 108 + 105 = 288, and
            // the name column takes the rest. For example, a 700 px client width with a 17 px
            // scrollbar gives 679, so the name column becomes 391. Below 330 usable pixels the
            // widths are left alone.
            results.Resize += delegate {
                int width = results.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                if (width < 330) return;
                results.Columns[0].Width = 75; results.Columns[1].Width = 108; results.Columns[3].Width = 105;
                results.Columns[2].Width = width - 288;
            };
            tabs = new TabControl {Name = "tabs", Dock = DockStyle.Fill};
            details = ReadBox("details"); compatibility = ReadBox("compatibility"); replacements = ReadBox("replacements");
            TextBox[] boxes = {details, compatibility, replacements};
            string[] tabKeys = {"up.sources", "up.fitment", "up.replacements"};
            for (int i = 0; i < boxes.Length; i++) {
                TabPage page = new TabPage(L.T(tabKeys[i])) {Padding = new Padding(5), BackColor = Color.White};
                page.Controls.Add(boxes[i]); tabs.TabPages.Add(page);
            }
            // Clicking a variant in this view calls NavigateVariant with that variant's brand and
            // number.
            relatedVariants = new RelatedVariantsView(variantsFactory,
                (selectedBrand, number) => NavigateVariant(selectedBrand, number), variantStock);
            TabPage variantsPage = new TabPage(L.T("pv.title")) {Padding = new Padding(3), BackColor = Color.White};
            variantsPage.Controls.Add(relatedVariants);
            tabs.TabPages.Add(variantsPage);
            // Opening the variants tab runs AssessSelection, which fills the variants view only
            // while that tab is selected; leaving the tab empties the view.
            tabs.SelectedIndexChanged += delegate { if (tabs.SelectedTab == variantsPage) AssessSelection(); else relatedVariants.ClearViews(); };
            sourceLinks = Choice("sourceLinks"); openSource = ButtonFor("openSource", "up.openSource"); openSource.Enabled = false;
            TableLayoutPanel sourceBar = new TableLayoutPanel {Dock = DockStyle.Top, Height = 33, ColumnCount = 2, RowCount = 1};
            sourceBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            sourceBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            sourceBar.Controls.Add(sourceLinks, 0, 0); sourceBar.Controls.Add(openSource, 1, 0);
            // Tab 0 (sources) gets the link picker; tab 2 (replacements) gets the replacement
            // picker. Later code relies on these tab indexes.
            tabs.TabPages[0].Controls.Add(sourceBar);
            replacementTarget = Choice("replacementTarget"); goReplacement = ButtonFor("goReplacement", "up.goReplacement");
            goReplacement.Enabled = false;
            TableLayoutPanel replacementBar = new TableLayoutPanel {Dock = DockStyle.Top, Height = 33,
                ColumnCount = 2, RowCount = 1};
            replacementBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            replacementBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            replacementBar.Controls.Add(replacementTarget, 0, 0); replacementBar.Controls.Add(goReplacement, 1, 0);
            tabs.TabPages[2].Controls.Add(replacementBar);
            split.Panel1.Controls.Add(results); split.Panel2.Controls.Add(tabs);
            // From 640 px upward the splitter sits at 42 % of the width, but never below 270. For
            // example, 1000 px gives 420.
            split.Resize += delegate {
                Size size = split.ClientSize;
                if (size.Width >= 640) split.SplitterDistance = Math.Max(270, split.ClientSize.Width * 42 / 100);
            };
            note = LabelFor("up.select"); note.Name = "note"; note.Dock = DockStyle.Bottom; note.Height = 36;
            Controls.Add(split);
            // Later-added controls dock first, so the title ends up at the top, followed by intro,
            // filters and context, with the note at the bottom. The split, added first, fills the
            // space that remains.
            Controls.Add(note); Controls.Add(context); Controls.Add(filters); Controls.Add(intro); Controls.Add(title);
            search.Click += (s, e) => RunSearch(); reload.Click += (s, e) => Reload();
            assess.Click += delegate { AssessSelection(); tabs.SelectedIndex = 1; };
            // The updating guard keeps programmatic changes made by navigation or brand refills
            // from starting a second search.
            brand.SelectedIndexChanged += delegate { if (!updating) RunSearch(); };
            candidates.CheckedChanged += delegate { if (!updating) RunSearch(); };
            query.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; RunSearch(); } };
            results.SelectedIndexChanged += delegate { ShowSelection(); };
            // Only the text boxes among the engine inputs get TextChanged; the engine brand combo
            // is wired separately just below.
            foreach (Control c in engine) {
                TextBox t = c as TextBox;
                if (t != null) t.TextChanged += delegate { if (!updating) AssessSelection(); };
            }
            engineBrand.SelectedIndexChanged += delegate { if (!updating) AssessSelection(); };
            // Item 0 is the "choose a replacement" placeholder, so a real target needs an index
            // above 0.
            replacementTarget.SelectedIndexChanged += delegate { goReplacement.Enabled = Allowed && replacementTarget.SelectedIndex > 0; };
            goReplacement.Click += delegate { NavigateReplacement(); };
            // The source list has no placeholder, so any selection is enough to enable the button.
            sourceLinks.SelectedIndexChanged += delegate { openSource.Enabled = Allowed && sourceLinks.SelectedIndex >= 0; };
            openSource.Click += delegate { OpenSource(); };
            // The catalogue is already set by the constructor at this point, so the brand list can
            // be filled from it.
            FillBrands();
        }
        /// <summary>
        /// Needs the "parts" plan right and the "data.read" employee right. A catalogue loaded
        /// outside trial is also refused while trial mode is active.
        /// </summary>
        private bool Allowed { get { return PlanAccess.Has("parts") && EmployeeAccess.Has("data.read") && (!catalogWasPaid || !TrialCatalogue.IsActive); } }
        private void ClearViews() {
            results.Items.Clear(); details.Clear(); compatibility.Clear(); replacements.Clear();
            sourceLinks.Items.Clear(); replacementTarget.Items.Clear(); openSource.Enabled = goReplacement.Enabled = false;
            if (relatedVariants != null) relatedVariants.ClearViews();
        }
        /// <summary>
        /// When trial mode has just started, drops the catalogue, clears the views and resets the
        /// brand list, with updating raised so no search fires. It then enables or disables the
        /// main areas. On denial it clears everything; when access returns it asks for a reload,
        /// because the catalogue was dropped.
        /// </summary>
        private void RefreshAccess() {
            bool trial = TrialCatalogue.IsActive;
            // Clearing catalogWasPaid here keeps Allowed from blocking a catalogue that is
            // reloaded during trial.
            if (trial && !lastTrial) { catalog = null; catalogWasPaid = false; ClearViews(); updating = true;
                try { brand.Items.Clear(); brand.Items.Add(L.T("up.all")); brand.SelectedIndex = 0; }
                finally { updating = false; } note.Text = L.T("up.reloadNeeded"); }
            lastTrial = trial;
            bool allowed = Allowed; filters.Enabled = allowed; context.Enabled = allowed; results.Enabled = allowed; tabs.Enabled = allowed;
            if (!allowed) { denied = true; catalog = null; ClearViews(); note.Text = L.T("up.denied"); }
            else if (denied) { denied = false; note.Text = L.T("up.reloadNeeded"); }
        }
        /// <summary>
        /// Reads the brand list before the Stale check, so the result is discarded if the catalogue
        /// changed meanwhile. A specific brand that was selected stays selected if it still exists;
        /// otherwise selection falls back to "all".
        /// </summary>
        private void FillBrands() {
            if (catalog == null) return;
            UnifiedPartCatalog loaded = catalog;
            List<string> brands = loaded.Brands;
            if (Stale(loaded)) return;
            string wanted = brand.SelectedIndex > 0 ? brand.SelectedItem as string : null;
            updating = true;
            try { brand.Items.Clear(); brand.Items.Add(L.T("up.all"));
                foreach (string item in brands) brand.Items.Add(item);
                brand.SelectedIndex = wanted != null && brand.Items.Contains(wanted) ? brand.Items.IndexOf(wanted) : 0;
            } finally { updating = false; }
        }
        /// <summary>
        /// Replaces the catalogue through the reload delegate, then refills brands and searches.
        /// Access errors clear and show the denied note. A cancellation shows its own message and
        /// keeps the current catalogue. Any other failure, including a missing delegate or a null
        /// result, clears and shows unavailable.
        /// </summary>
        private void Reload() {
            RefreshAccess();
            if (denied) return;
            try {
                if (reloadCatalog == null) throw new InvalidOperationException();
                UnifiedPartCatalog loaded = reloadCatalog();
                if (loaded == null) throw new InvalidOperationException();
                // The paid flag follows the trial state at load time, feeding Allowed later on.
                catalogWasPaid = !TrialCatalogue.IsActive;
                catalog = new ResponsiveCatalog(loaded, this, Busy);
                FillBrands(); RunSearch();
            }
            catch (UnauthorizedAccessException) {
                catalog = null; ClearViews(); note.Text = L.T("up.denied");
            }
            catch (OperationCanceledException error) {
                note.Text = error.Message;
            }
            catch {
                catalog = null; ClearViews(); note.Text = L.T("up.unavailable");
            }
        }
        /// <summary>
        /// Clears the views first, so every exit leaves an empty or fresh list. Search returns at
        /// most 500 parts. The rows are dropped if the form closed, access was lost or the
        /// catalogue was replaced during the call.
        /// </summary>
        private void RunSearch() {
            RefreshAccess(); if (denied) return; ClearViews();
            if (catalog == null) { note.Text = L.T("up.reloadNeeded"); return; }
            try {
                UnifiedPartCatalog loaded = catalog;
                string selected = brand.SelectedIndex > 0 ? brand.SelectedItem as string : null;
                List<CatalogPart> parts = loaded.Search(query.Text, selected, candidates.Checked, 500);
                int count = loaded.Count;
                if (IsDisposed || denied || !ReferenceEquals(loaded, catalog)) return;
                foreach (CatalogPart part in parts) AddPartRow(part);
                // The summary shows the rows displayed next to the catalogue's total Count. For
                // example, 500 rows of 12000 means the search hit its cap.
                note.Text = results.Items.Count == 0 ? L.T("up.empty") : L.F("up.summary", results.Items.Count, count);
                // Selecting the first row raises SelectedIndexChanged, which runs ShowSelection
                // for it.
                if (results.Items.Count > 0) results.Items[0].Selected = true;
            } catch (UnauthorizedAccessException) {
                ClearViews(); note.Text = L.T("up.denied");
            } catch {
                ClearViews(); note.Text = L.T("up.unavailable");
            }
        }
        /// <summary>
        /// The row Tag holds the part id set by AddPartRow; the result is null unless exactly one
        /// row is selected.
        /// </summary>
        private string SelectedId {
            get { return results.SelectedItems.Count == 1 ? results.SelectedItems[0].Tag as string : null; }
        }
        /// <summary>
        /// Looks up "up.status." + value, e.g. "up.status.verified". A lookup that returns its own
        /// key is treated as missing and replaced by the unknown text; null counts as "unknown".
        /// </summary>
        private static string Status(string value) {
            string key = "up.status." + (value ?? "unknown");
            return L.T(key) != key ? L.T(key) : L.T("up.status.unknown");
        }
        /// <summary>
        /// The stored status is shown only for a validated number that is not marked candidate and
        /// has at least one evidence entry that is non-null and not a candidate. Anything else is
        /// labelled candidate.
        /// </summary>
        private static string PartStatus(CatalogPart part) {
            bool trusted = !part.UnvalidatedNumber && part.Status != "candidate" && part.Evidence.Count > 0 &&
                !part.Evidence.All(e => e == null || e.Candidate);
            return trusted ? Status(part.Status) : Status("candidate");
        }
        /// <summary>
        /// A null reason reads as no_engine_context; an untranslated reason falls back to the
        /// unknown status text.
        /// </summary>
        private static string Reason(string value) {
            string key = "up.reason." + (value ?? "no_engine_context");
            return L.T(key) != key ? L.T(key) : L.T("up.status.unknown");
        }
        /// <summary>
        /// A null or untranslated relation kind falls back to the "other" text.
        /// </summary>
        private static string Relation(string value) {
            string key = "up.relation." + (value ?? "other");
            return L.T(key) != key ? L.T(key) : L.T("up.relation.other");
        }
        /// <summary>
        /// Empty or null values produce no line at all.
        /// </summary>
        private static void Value(StringBuilder text, string label, string value) {
            if (!string.IsNullOrEmpty(value)) text.AppendLine(L.T(label) + ": " + value);
        }
        /// <summary>
        /// The source line uses the title, or the source id when the title is empty. A URL line is
        /// always written, replaced by a missing-URL marker when there is none.
        /// </summary>
        private static void Evidence(StringBuilder text, CatalogEvidence evidence) {
            if (evidence == null) { text.AppendLine(L.T("up.noEvidence")); return; }
            Value(text, "up.source", string.IsNullOrEmpty(evidence.Title) ? evidence.SourceId : evidence.Title);
            Value(text, "up.sourceId", evidence.SourceId); Value(text, "up.publisher", evidence.Publisher);
            Value(text, "up.edition", evidence.Edition); Value(text, "up.page", evidence.Page);
            text.AppendLine(string.IsNullOrEmpty(evidence.Url) ? L.T("up.urlMissing") : evidence.Url);
            Value(text, "up.note", evidence.Note); if (evidence.Candidate) text.AppendLine(Status("candidate"));
        }
        private static void Application(StringBuilder text, CatalogApplication application) {
            Value(text, "up.field.brand", application.EngineBrand);
            Value(text, "up.field.family", application.Family);
            Value(text, "up.field.model", application.Model);
            Value(text, "up.field.serial", application.ExactSerial);
            Value(text, "up.field.cpl", application.Cpl);
            // The range line appears when any bound or open flag is set. Each side shows the
            // value, else the open marker if flagged open, else the unknown marker. For example,
            // from "A100", no "to", and OpenEnd gives "A100 → " plus the open marker.
            if (!string.IsNullOrEmpty(application.SerialFrom) || !string.IsNullOrEmpty(application.SerialTo) ||
                application.OpenStart || application.OpenEnd) Value(text, "up.serialRange", (!string.IsNullOrEmpty(application.SerialFrom) ? application.SerialFrom : application.OpenStart ? L.T("up.openBound") : L.T("up.unknownBound")) + " → " + (!string.IsNullOrEmpty(application.SerialTo) ? application.SerialTo : application.OpenEnd ? L.T("up.openBound") : L.T("up.unknownBound")));
            Value(text, "up.field.configuration", application.Configuration);
            Value(text, "up.field.emissions", application.Emissions);
            Value(text, "up.field.plant", application.Plant);
            Value(text, "up.field.stockOrder", application.StockOrder);
            if (application.Excludes) text.AppendLine(L.T("up.exclusion"));
            Evidence(text, application.Evidence);
        }
        /// <summary>
        /// Empties every detail view before anything else, so a cleared selection or an early
        /// return leaves nothing stale behind. It then writes the header, evidence, applications,
        /// direct relations and verified replacement claims, fills the links and chains, and
        /// finally runs the fitment assessment.
        /// </summary>
        private void ShowSelection() {
            details.Clear(); compatibility.Clear(); replacements.Clear(); sourceLinks.Items.Clear();
            replacementTarget.Items.Clear(); openSource.Enabled = goReplacement.Enabled = false;
            relatedVariants.ClearViews();
            string id = SelectedId;
            if (id == null || catalog == null || !Allowed) return;
            try {
                UnifiedPartCatalog loaded = catalog;
                CatalogPart part = loaded.Get(id);
                if (part == null || Stale(loaded)) return;
                StringBuilder text = new StringBuilder();
                text.AppendLine(part.Brand + "  " + part.DisplayNumber);
                text.AppendLine(part.Name); text.AppendLine(PartStatus(part));
                if (part.UnvalidatedNumber) text.AppendLine(L.T("up.unvalidated"));
                // A brand-specific notice is added when that catalogue reports the part's brand as
                // selected.
                if (PerkinsCatalog.Selected(part.Brand)) text.AppendLine(PerkinsText.T("notice"));
                text.AppendLine(); if (part.Evidence.Count == 0) text.AppendLine(L.T("up.noEvidence"));
                foreach (CatalogEvidence e in part.Evidence) { Evidence(text, e); text.AppendLine(); }
                text.AppendLine(L.T("up.applications"));
                List<CatalogApplication> applications = loaded.Applications(id);
                if (applications.Count == 0) text.AppendLine(L.T("up.noApplications"));
                foreach (CatalogApplication application in applications) { Application(text, application); text.AppendLine(); }
                List<CatalogRelation> relations = loaded.Relations(id);
                if (relations.Count > 0) text.AppendLine(L.T("up.directRelations"));
                foreach (CatalogRelation relation in relations) {
                    text.AppendLine(PartLabel(loaded, relation.FromId) + " → " + Relation(relation.Kind) + " → " + PartLabel(loaded, relation.ToId));
                    Evidence(text, relation.Evidence); text.AppendLine();
                }
                // Relations and labels come from further catalogue calls, so freshness is checked
                // again before anything more is built.
                if (Stale(loaded)) return;
                VerifiedReplacementClaims verified = VerifiedReplacementClaims.For(loaded);
                // The verified section appears when the part has claims or when an unavailable
                // reason is set, so the user also learns why the claims are missing.
                if (verified != null && (verified.HasClaims(id) || verified.UnavailableReason != "")) {
                    text.AppendLine(VerifiedReplacementUi.Heading);
                    text.AppendLine(verified.Describe(id));
                }
                // Links are gathered from the part, its applications, its relations and the
                // verified sources; FillSourceLinks skips nulls and repeats.
                FillSourceLinks(part.Evidence.Concat(applications.Select(a => a.Evidence)).Concat(relations.Select(r => r.Evidence)).Concat(verified == null ? Enumerable.Empty<CatalogEvidence>() : verified.Sources(id)));
                // The replacement chains are built before the assessment; AssessSelection then
                // fills only the fitment tab and, when shown, the variants view.
                details.Text = text.ToString(); ShowReplacements(loaded, id);
                if (Stale(loaded)) return;
                AssessSelection();
            }
            catch (UnauthorizedAccessException) { ClearViews(); note.Text = L.T("up.denied"); }
            catch { ClearViews(); note.Text = L.T("up.unavailable"); }
        }
        /// <summary>
        /// True once the form is disposed, access is gone, or the field no longer holds the
        /// catalogue that produced a result.
        /// </summary>
        private bool Stale(UnifiedPartCatalog source) {
            return IsDisposed || denied || !Allowed || !ReferenceEquals(source, catalog);
        }
        /// <summary>
        /// An id with no part in the catalogue shows the missing-target text instead of a label.
        /// </summary>
        private string PartLabel(UnifiedPartCatalog source, string id) {
            CatalogPart part = source.Get(id);
            return part != null ? part.Brand + " " + part.DisplayNumber : L.T("up.end.missing_target");
        }
        /// <summary>
        /// Accepts only absolute http or https addresses of at most 4096 characters with no
        /// user-info part. It is checked when the list is filled and again just before opening.
        /// </summary>
        private static bool SafeUrl(string value) {
            if (string.IsNullOrEmpty(value) || value.Length > 4096) return false;
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && string.IsNullOrEmpty(uri.UserInfo);
        }
        /// <summary>
        /// Duplicate URLs are dropped by exact comparison. Each label is the title, or the source
        /// id, followed by the page when there is one.
        /// </summary>
        private void FillSourceLinks(IEnumerable<CatalogEvidence> evidence) {
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (CatalogEvidence value in evidence) {
                if (value == null || !SafeUrl(value.Url) || !seen.Add(value.Url)) continue;
                sourceLinks.Items.Add(new ChoiceItem {Id = value.Url, Label = (string.IsNullOrEmpty(value.Title) ? value.SourceId : value.Title) + (string.IsNullOrEmpty(value.Page) ? "" : " · " + value.Page)});
            }
            // Selecting the first link raises the handler that enables the open button.
            if (sourceLinks.Items.Count > 0) sourceLinks.SelectedIndex = 0;
        }
        /// <summary>
        /// Hands the URL to the shell so that the default handler opens it; any failure only sets a
        /// note.
        /// </summary>
        private void OpenSource() {
            RefreshAccess(); if (denied) return;
            ChoiceItem item = sourceLinks.SelectedItem as ChoiceItem; if (item == null || !SafeUrl(item.Id)) return;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo{FileName=item.Id,UseShellExecute=true}); }
            catch { note.Text = L.T("up.openFailed"); }
        }
        /// <summary>
        /// Null fields show as empty cells, and the Tag stores the part id that SelectedId reads
        /// back.
        /// </summary>
        private ListViewItem AddPartRow(CatalogPart part) {
            ListViewItem item = new ListViewItem(part.Brand ?? "");
            item.SubItems.Add(part.DisplayNumber ?? ""); item.SubItems.Add(part.Name ?? "");
            string status = PartStatus(part); item.SubItems.Add(status);
            item.ToolTipText = part.Brand + " " + part.DisplayNumber + "\r\n" + part.Name + "\r\n" + status;
            item.Tag = part.Id; results.Items.Add(item);
            return item;
        }
        /// <summary>
        /// Entry point for showing one known part without a search. The filters are set to its
        /// brand and number with updating raised, but only that single row is listed, and the note
        /// is emptied. Only access errors are caught here.
        /// </summary>
        internal void OpenExactPart(string id) {
            RefreshAccess(); if (denied || catalog == null) return;
            try {
                UnifiedPartCatalog loaded = catalog;
                CatalogPart part = loaded.Get(id);
                if (part == null || Stale(loaded)) { ClearViews(); note.Text = L.T("up.unavailable"); return; }
                updating = true;
                try {
                    brand.SelectedIndex = brand.Items.Contains(part.Brand) ? brand.Items.IndexOf(part.Brand) : 0;
                    query.Text = part.DisplayNumber; candidates.Checked = true;
                } finally { updating = false; }
                // Selecting the row raises ShowSelection through the list's handler, and the
                // explicit call afterwards runs it once more.
                results.Items.Clear(); ListViewItem item = AddPartRow(part); item.Selected = true; item.Focused = true;
                ShowSelection(); results.Focus(); note.Text = "";
            } catch (UnauthorizedAccessException) { ClearViews(); note.Text = L.T("up.denied"); }
        }
        /// <summary>
        /// The placeholder item has no Id and is ignored. The search is rerun with the target's
        /// brand and number; if the target is not among the 500 results, no row is selected and
        /// ShowSelection leaves the views empty. The fitment tab (index 1) is then shown.
        /// </summary>
        private void NavigateReplacement() {
            RefreshAccess(); if (denied || catalog == null) return;
            ChoiceItem item = replacementTarget.SelectedItem as ChoiceItem; if (item == null || string.IsNullOrEmpty(item.Id)) return;
            try {
                CatalogPart part = catalog.Get(item.Id); if (part == null) return;
                updating = true; try { brand.SelectedIndex = brand.Items.Contains(part.Brand) ? brand.Items.IndexOf(part.Brand) : 0;
                    query.Text = part.DisplayNumber; candidates.Checked = true; } finally { updating = false; }
                RunSearch();
                foreach (ListViewItem row in results.Items) if ((string)row.Tag == part.Id) { row.Selected = true; row.EnsureVisible(); break; }
                ShowSelection(); tabs.SelectedIndex = 1;
            } catch (UnauthorizedAccessException) { ClearViews(); note.Text = L.T("up.denied"); }
            catch { ClearViews(); note.Text = L.T("up.unavailable"); }
        }
        /// <summary>
        /// Index 0 of the engine brand list means unspecified and becomes an empty brand; the text
        /// fields are passed as typed.
        /// </summary>
        private EngineIdentity Engine() {
            return new EngineIdentity {Brand = engineBrand.SelectedIndex > 0 ? engineBrand.SelectedItem as string : "",
                Family = family.Text, Model = model.Text, Serial = serial.Text, Cpl = cpl.Text,
                Configuration = configuration.Text, Emissions = emissions.Text, Plant = plant.Text,
                StockOrder = stockOrder.Text};
        }
        /// <summary>
        /// Finds the variant by its expected id, or by a case-insensitive match on brand and
        /// number, within a 500-result search. An unknown brand leaves IndexOf at -1, which falls
        /// back to "all". Switching to tab 3 (variants) triggers AssessSelection, which fills the
        /// variants view. Other failures only set the note.
        /// </summary>
        private void NavigateVariant(string selectedBrand, string number) {
            RefreshAccess(); if (denied || catalog == null) return;
            try {
                string targetId = BrandCatalogRules.IdFor(selectedBrand, number);
                CatalogPart target = catalog.Search(number, selectedBrand, true, 500)
                    .FirstOrDefault(p => p.Id == targetId || string.Equals(p.Brand, selectedBrand, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(p.DisplayNumber, number, StringComparison.OrdinalIgnoreCase));
                if (target == null) { note.Text = L.T("pv.missingBase"); return; }
                updating = true;
                try { brand.SelectedIndex = brand.Items.IndexOf(target.Brand); if (brand.SelectedIndex < 0) brand.SelectedIndex = 0;
                    query.Text = target.DisplayNumber; candidates.Checked = true; } finally { updating = false; }
                RunSearch();
                foreach (ListViewItem item in results.Items) {
                    item.Selected = (string)item.Tag == target.Id;
                    if (item.Selected) item.EnsureVisible();
                }
                ShowSelection(); tabs.SelectedIndex = 3;
            } catch (UnauthorizedAccessException) { ClearViews(); note.Text = L.T("up.denied"); }
            catch { note.Text = L.T("up.unavailable"); }
        }
        /// <summary>
        /// Fills only the compatibility tab, and the variants view when that tab is showing; the
        /// other tabs are left as they are.
        /// </summary>
        private void AssessSelection() {
            compatibility.Clear(); string id = SelectedId;
            if (id == null || catalog == null || !Allowed) return;
            try {
                UnifiedPartCatalog loaded = catalog;
                CatalogCompatibility result = loaded.Assess(id, Engine());
                if (Stale(loaded)) return;
                StringBuilder text = new StringBuilder();
                text.AppendLine(Status(result.Status)); text.AppendLine(L.T("up.fitNotice")); text.AppendLine();
                // Missing field names are translated with the same "up.field." keys that label the
                // engine inputs.
                if (result.MissingFields.Count > 0) text.AppendLine(L.F("up.missingFields", string.Join(", ", result.MissingFields.Select(field => L.T("up.field." + field)).ToArray())));
                if (result.Rows.Count == 0) text.AppendLine(L.T("up.noApplications"));
                foreach (CatalogFitmentRow row in result.Rows) {
                    text.AppendLine();
                    text.AppendLine(Status(row.Status));
                    text.AppendLine(Reason(row.Reason));
                    Application(text, row.Application);
                }
                compatibility.Text = text.ToString();
                // The variants view is refreshed only while its tab is selected, so hidden tabs
                // cost no catalogue work.
                if (tabs.SelectedTab != null && tabs.SelectedTab.Controls.Contains(relatedVariants)) {
                    CatalogPart selected = loaded.Get(id);
                    if (selected != null && !Stale(loaded))
                        relatedVariants.ShowPart(selected.Brand, selected.DisplayNumber, Engine());
                }
            }
            catch (UnauthorizedAccessException) { ClearViews(); note.Text = L.T("up.denied"); }
            catch { compatibility.Clear(); note.Text = L.T("up.unavailable"); }
        }
        /// <summary>
        /// Asks the catalogue for chains, passing the limits 16 and 200. Flags in the result add
        /// warning lines, and each path lists its parts, its links with their evidence, and a
        /// translated end reason. The picker starts with a placeholder with no Id; each link target
        /// is added once, skipping the selected part and targets that are missing.
        /// </summary>
        private void ShowReplacements(UnifiedPartCatalog source, string id) {
            CatalogReplacementResult result = source.ReplacementChains(id, 16, 200);
            StringBuilder text = new StringBuilder();
            text.AppendLine(L.T("up.chainNotice")); text.AppendLine();
            List<ChoiceItem> targets = new List<ChoiceItem> {new ChoiceItem {Label = L.T("up.chooseReplacement")}};
            HashSet<string> targetIds = new HashSet<string>(StringComparer.Ordinal);
            if (result.Ambiguous) text.AppendLine(L.T("up.ambiguous"));
            if (result.CycleDetected) text.AppendLine(L.T("up.cycle"));
            if (result.HasMissingTarget) text.AppendLine(L.T("up.missingTarget"));
            if (result.Truncated) text.AppendLine(L.T("up.truncated"));
            // When there are no paths, or every path has no links, a no-chains notice is written
            // instead.
            if (result.Paths.Count == 0 || result.Paths.All(path => path.Links.Count == 0))
                text.AppendLine(VerifiedReplacementUi.ChainNotice(source, id, L.T("up.noChains")));
            int number = 0;
            foreach (CatalogReplacementPath path in result.Paths) {
                text.AppendLine(); text.AppendLine(L.F("up.path", ++number));
                foreach (CatalogPart part in path.Parts) text.AppendLine(part.Brand + "  " + part.DisplayNumber + " · " + PartStatus(part));
                foreach (CatalogRelation relation in path.Links) {
                    text.AppendLine(Relation(relation.Kind) + ": " + PartLabel(source, relation.FromId) + " → " + PartLabel(source, relation.ToId));
                    Evidence(text, relation.Evidence);
                    CatalogPart target = source.Get(relation.ToId);
                    if (target != null && target.Id != id && targetIds.Add(target.Id))
                        targets.Add(new ChoiceItem {Id = target.Id, Label = target.Brand + " " + target.DisplayNumber + " · " + PartStatus(target)});
                }
                string end = "up.end." + path.EndReason;
                text.AppendLine(L.T(end) != end ? L.T(end) : L.T("up.status.unknown"));
            }
            // Nothing is written to the controls if the catalogue changed while the chains were
            // being built.
            if (Stale(source)) return;
            // Selecting the placeholder keeps the go button disabled until the user picks a real
            // target.
            replacementTarget.Items.AddRange(targets.ToArray()); replacementTarget.SelectedIndex = 0;
            replacements.Text = text.ToString();
        }
    }
}
