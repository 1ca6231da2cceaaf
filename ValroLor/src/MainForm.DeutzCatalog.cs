/*
 * Builds and runs a parts-catalogue workspace on the finder tab, and also lays out the desktop
 * appearance header. BuildDeutzCatalog creates the panel, its three tab pages and the event
 * wiring, then loads the embedded source registry. Choosing the brand in brandBox goes through
 * SwitchReferenceBrand to RefreshDeutzAccess, which checks plan and employee permissions and calls
 * EnsureDeutzLoaded. EnsureDeutzLoaded loads deutzCatalog once, then RefreshDeutzCoverage fills
 * the sources list and RunDeutzSearch fills the results. Selecting a row drives ShowDeutzPart or
 * ShowDeutzSource, and UseDeutzReference passes the selected part to the stock or sales pages. The
 * shared state is deutzCatalog, deutzLoaded and deutzRegistry, and every later method relies on
 * the controls that BuildDeutzCatalog creates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Sizes the header for two modes. Compact mode is on when desktopAppearance is enabled and
        /// high contrast is off. Compact gives a 52-unit header, a 44-unit square mark and a name
        /// starting at 56. Otherwise the header is 40, the mark 32 and the name starts at 46. In
        /// both modes the name starts just right of the mark: 8+44+4=56 and 8+32+6=46. All units go
        /// through AppearancePixels.
        /// </summary>
        private void LayoutDesktopAppearanceHeader()
        {
            // appearanceHeaderLayout acts as a re-entrancy flag, so a call made while the header
            // is already being laid out returns here. The method also does nothing until every
            // header part exists, or once the form is disposed.
            if (appearanceHeaderLayout || appearanceHeader == null || brandMark == null || brandName == null
                || desktopAppearance == null || IsDisposed) return;
            // The flag is set before any layout work, so a nested call caused by the bounds
            // changes below stops at the guard.
            appearanceHeaderLayout = true;
            appearanceHeader.SuspendLayout();
            try
            {
                bool compact = desktopAppearance.Enabled && !SystemInformation.HighContrast;
                appearanceHeader.Height = AppearancePixels(compact ? 52 : 40);
                brandMark.SetBounds(AppearancePixels(8), AppearancePixels(compact ? 4 : 3),
                    AppearancePixels(compact ? 44 : 32), AppearancePixels(compact ? 44 : 32));
                brandName.SetBounds(AppearancePixels(compact ? 56 : 46), AppearancePixels(compact ? 4 : 3),
                    BrandNameWidth(false), AppearancePixels(compact ? 44 : 32));
                if (appearanceHeaderRule != null)
                {
                    appearanceHeaderRule.BorderStyle = compact ? BorderStyle.None : BorderStyle.Fixed3D;
                    appearanceHeaderRule.BackColor = compact
                        ? Color.FromArgb(0xEF, 0xB7, 0x00)
                        : SystemColors.Control;
                    appearanceHeaderRule.Height = AppearancePixels(2);
                }
                LayoutTopBar();
            }
            finally
            {
                // Clearing the flag in finally keeps it from staying set after an exception. If it
                // stayed set, every later call would return at the guard.
                appearanceHeader.ResumeLayout(true);
                appearanceHeaderLayout = false;
            }
            // While readabilityBatch is set, the canvas and module layouts are skipped. This step
            // runs only after the flag above has been cleared.
            if (!readabilityBatch)
            {
                LayoutReadableCanvas();
                LayoutReadableModules();
            }
        }
        /// <summary>
        /// True only when brandBox exists and PaidFinderBrand equals the brand string exactly,
        /// using an ordinal, case-sensitive comparison.
        /// </summary>
        private bool DeutzSelected
        {
            get { return brandBox != null && string.Equals(PaidFinderBrand, "DEUTZ", StringComparison.Ordinal); }
        }
        /// <summary>
        /// Looks up the value under a "dz." prefix and falls back to the raw value when L.T returns
        /// the key unchanged. For example, "candidate" becomes key "dz.candidate", and if that
        /// comes back as-is, "candidate" is shown.
        /// </summary>
        private static string DzValue(string value)
        {
            string key = "dz." + value;
            string text = L.T(key);
            return text == key ? value : text;
        }
        /// <summary>
        /// Labels dock to the top, so their stacking depends on the order they are added.
        /// UseMnemonic false shows an ampersand literally, and AutoEllipsis cuts long text instead
        /// of wrapping it past the fixed height.
        /// </summary>
        private static Label DzLabel(int height)
        {
            return new Label { Dock = DockStyle.Top, Height = height, Padding = new Padding(4, 4, 4, 0), UseMnemonic = false, AutoEllipsis = true };
        }
        /// <summary>
        /// The button caption is resolved once here. Later language changes need to set the text
        /// again.
        /// </summary>
        private Button DzButton(string key)
        {
            return new Button { Text = L.T(key), AutoSize = true, Height = 26, FlatStyle = FlatStyle.System, UseMnemonic = false, Margin = new Padding(3) };
        }
        // ----- Official DEUTZ catalogue workspace -----
        private void BuildDeutzCatalog()
        {
            // This must run before any other catalogue method, because they all use the fields
            // created here. RefreshDeutzAccess and RefreshDeutzPartActions return early while
            // those fields are still null.
            DeutzText.Init();
            deutzPanel = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = Color.White, Padding = new Padding(10, 6, 10, 8) };
            deutzTitle = DzLabel(30); deutzTitle.Font = new Font(Font.FontFamily, 12F, FontStyle.Bold); deutzTitle.ForeColor = Color.FromArgb(32, 48, 70);
            deutzIntro = DzLabel(37); deutzSummary = DzLabel(27);
            deutzTabs = new HoldTabs { Dock = DockStyle.Fill };
            TabHold.Attach(deutzTabs);
            deutzSearchPage = new TabPage { Padding = new Padding(7) };
            deutzSourcesPage = new TabPage { Padding = new Padding(7) };
            deutzManagePage = new TabPage { Padding = new Padding(12) };
            deutzTabs.TabPages.AddRange(new[] { deutzSearchPage, deutzSourcesPage, deutzManagePage });

            // Search page.
            TableLayoutPanel controls = new TableLayoutPanel { Dock = DockStyle.Top, Height = 60, ColumnCount = 4, RowCount = 2 };
            // Row 0 holds the two labels and row 1 holds the inputs. Query and family share the
            // width 55:30, while the button and checkbox columns size to their content.
            controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F)); controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            controls.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); controls.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            deutzQueryLabel = DzLabel(23); deutzFamilyLabel = DzLabel(23);
            deutzQuery = new TextBox { Dock = DockStyle.Fill, Font = new Font(Font.FontFamily, 11F) };
            deutzFamily = new TextBox { Dock = DockStyle.Fill, Font = deutzQuery.Font };
            deutzFind = DzButton("dz.find");
            deutzCandidates = new CheckBox { AutoSize = true, Checked = true, Margin = new Padding(8, 6, 5, 0) };
            controls.Controls.Add(deutzQueryLabel, 0, 0); controls.Controls.Add(deutzFamilyLabel, 1, 0);
            controls.Controls.Add(deutzQuery, 0, 1); controls.Controls.Add(deutzFamily, 1, 1);
            controls.Controls.Add(deutzFind, 2, 1); controls.Controls.Add(deutzCandidates, 3, 1);

            // 520 is only the starting split. The Resize handler below replaces it once the
            // container is wide enough.
            SplitContainer resultsSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterDistance = 520 };
            // The four columns match the items built in RunDeutzSearch: number, name, status and
            // the count of distinct evidence sources.
            deutzResults = MakeList(4, new[] { 110, 255, 125, 80 }); deutzResults.MultiSelect = false;
            deutzDetails = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = true, BackColor = Color.White, Font = new Font("Tahoma", 9F) };
            resultsSplit.Panel1.Controls.Add(deutzResults); resultsSplit.Panel2.Controls.Add(deutzDetails);
            FlowLayoutPanel resultActions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, WrapContents = false };
            deutzStock = DzButton("btnAddStock"); deutzInvoice = DzButton("btnAddInv");
            resultActions.Controls.AddRange(new Control[] { deutzStock, deutzInvoice });
            // resultActions is added after deutzDetails, so WinForms docks it first at the bottom,
            // and the fill textbox takes the remaining space above it.
            resultsSplit.Panel2.Controls.Add(resultActions);
            deutzStock.Click += delegate { UseDeutzReference(false); };
            deutzInvoice.Click += delegate { UseDeutzReference(true); };
            // Above 650 pixels the splitter stays at 54 percent, so a width of 1000 gives 540. At
            // 650 or narrower the last distance is kept.
            resultsSplit.Resize += delegate { if (resultsSplit.Width > 650) resultsSplit.SplitterDistance = resultsSplit.Width * 54 / 100; };
            deutzResultNote = DzLabel(38); deutzResultNote.Dock = DockStyle.Bottom;
            // The Fill control is added first so it docks last and takes whatever space the top
            // controls and bottom note leave free. The same ordering is used on the other pages
            // and on the outer panel.
            deutzSearchPage.Controls.Add(resultsSplit); deutzSearchPage.Controls.Add(controls); deutzSearchPage.Controls.Add(deutzResultNote);

            // Source page.
            deutzUnknown = DzLabel(42);
            // The columns match the items built in RefreshDeutzCoverage: title, rights, mapped
            // count and scope with edition.
            deutzSourceList = MakeList(4, new[] { 260, ReadableFairDetails, 155, 250 });
            deutzSourceDetails = new TextBox { Dock = DockStyle.Bottom, Height = 140, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White };
            FlowLayoutPanel sourceButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 37, WrapContents = false };
            deutzOpenSource = DzButton("dz.open"); deutzOfficial = DzButton("dz.official"); deutzReload = DzButton("dz.refresh");
            sourceButtons.Controls.AddRange(new Control[] { deutzOpenSource, deutzOfficial, deutzReload });
            deutzSourcesPage.Controls.Add(deutzSourceList); deutzSourcesPage.Controls.Add(deutzSourceDetails); deutzSourcesPage.Controls.Add(sourceButtons); deutzSourcesPage.Controls.Add(deutzUnknown);

            // Manage page.
            deutzManageNote = DzLabel(140); deutzManageNote.Dock = DockStyle.Top;
            FlowLayoutPanel manage = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 78, WrapContents = true };
            deutzImport = DzButton("dz.import"); deutzExport = DzButton("dz.export"); deutzPublish = DzButton("dz.publish");
            // Unchecked by default. Its state is passed to ImportBundle on each import.
            deutzAllowLocal = new CheckBox { AutoSize = true, Checked = false, Dock = DockStyle.Top, Height = 34 };
            manage.Controls.AddRange(new Control[] { deutzImport, deutzExport, deutzPublish });
            deutzActionNote = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White, ScrollBars = ScrollBars.Vertical };
            deutzManagePage.Controls.Add(deutzActionNote); deutzManagePage.Controls.Add(manage); deutzManagePage.Controls.Add(deutzAllowLocal); deutzManagePage.Controls.Add(deutzManageNote);

            // Top-docked controls added later are docked first, so the title ends up on top, then
            // the intro, then the summary, and the tabs fill the rest.
            deutzPanel.Controls.Add(deutzTabs); deutzPanel.Controls.Add(deutzSummary); deutzPanel.Controls.Add(deutzIntro); deutzPanel.Controls.Add(deutzTitle);
            pgFinder.Controls.Add(deutzPanel);

            // The timer acts as a debounce. Each keystroke stops and restarts it, so one search
            // runs after typing pauses, and Tick stops it so it fires only once.
            deutzTimer.Tick += delegate { deutzTimer.Stop(); RunDeutzSearch(); };
            deutzQuery.TextChanged += delegate { deutzTimer.Stop(); deutzTimer.Start(); };
            deutzFamily.TextChanged += delegate { deutzTimer.Stop(); deutzTimer.Start(); };
            deutzCandidates.CheckedChanged += delegate { RunDeutzSearch(); };
            deutzFind.Click += delegate { RunDeutzSearch(); };
            // Return runs the search at once. SuppressKeyPress keeps the key from also reaching
            // the textbox.
            deutzQuery.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; RunDeutzSearch(); } };
            deutzResults.SelectedIndexChanged += delegate { ShowDeutzPart(); };
            deutzSourceList.SelectedIndexChanged += delegate { ShowDeutzSource(); };
            // Item tags are DeutzSource objects set in RefreshDeutzCoverage. Nothing happens when
            // no row is selected.
            deutzOpenSource.Click += delegate { if (deutzSourceList.SelectedItems.Count > 0) OpenDeutzUrl(((DeutzSource)deutzSourceList.SelectedItems[0].Tag).Url); };
            deutzOfficial.Click += delegate { OpenDeutzUrl("https://serviceportal.deutz.com/parts-shop"); };
            // Clearing deutzLoaded makes EnsureDeutzLoaded call DeutzCatalog.Load again instead of
            // reusing the current catalog.
            deutzReload.Click += delegate { deutzLoaded = false; EnsureDeutzLoaded(); };
            deutzImport.Click += delegate { ImportDeutzBundle(); };
            deutzExport.Click += delegate { ExportDeutzBundle(false); };
            deutzPublish.Click += delegate { ExportDeutzBundle(true); };
            BrandSelectorText.Apply(brandBox);
            // The brand entry is offered only when TrialCatalogue is not active.
            if (!TrialCatalogue.IsActive) brandBox.Items.Add("DEUTZ");
            brandBox.SelectedIndexChanged += delegate { SwitchReferenceBrand(); };
            // Permission changes are sent to the UI thread with BeginInvoke. The check on
            // IsHandleCreated is needed because BeginInvoke requires a window handle.
            EventHandler access = delegate { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(delegate { RefreshDeutzAccess(); })); };
            EmployeeAccess.Changed += access; PlanAccess.Changed += access;
            // On close, the timer is disposed and both handlers are unsubscribed, so the change
            // events no longer call into the closed form.
            FormClosed += delegate { deutzTimer.Dispose(); EmployeeAccess.Changed -= access; PlanAccess.Changed -= access; };
            LoadDeutzSourceDirectory(); ApplyDeutzLanguage();
        }
        /// <summary>
        /// Reads the embedded resource as tab-separated text with a header row and appends one
        /// DeutzSource per row to deutzRegistry. Columns are found by header name, so their order
        /// does not matter, and a missing column or a short row yields an empty string. For
        /// example, header "id, title, url" with row "a1, Manual" gives Id "a1", Title "Manual" and
        /// Url "". Rights is always set to "reference-only", whatever the file holds.
        /// </summary>
        private void LoadDeutzSourceDirectory()
        {
            using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ValroLor.DeutzSources"))
            {
                // If the resource is absent, the registry is left unchanged.
                if (stream == null) return;
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string[] header = (reader.ReadLine() ?? "").Split('\t');
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] row = line.Split('\t');
                        Func<string, string> field = delegate(string key)
                        {
                            int index = Array.IndexOf(header, key);
                            return index < 0 || index >= row.Length ? "" : row[index];
                        };
                        // Rows without an id are skipped, since the id is the key used to merge
                        // with catalog sources.
                        if (field("id") == "") continue;
                        deutzRegistry.Add(new DeutzSource { Id = field("id"), Title = field("title"), Publisher = field("publisher"), Url = field("url"), Published = field("published"), Verified = field("verified"), Rights = "reference-only", Evidence = field("evidence"), Scope = field("scope"), Edition = field("edition"), DenominatorEvidence = field("denominator_evidence") });
                    }
                }
            }
        }
        /// <summary>
        /// Viewing needs plan "parts" and employee "data.read". Import additionally needs
        /// "data.write" and a loaded, writable ims. Export and publish need "data.export".
        /// </summary>
        private void RefreshDeutzAccess()
        {
            if (deutzPanel == null) return;
            bool allowed = PlanAccess.Has("parts") && EmployeeAccess.Has("data.read");
            deutzPanel.Enabled = allowed;
            deutzImport.Enabled = allowed && EmployeeAccess.Has("data.write") && ims != null && ims.Loaded && !ims.ReadOnly;
            deutzExport.Enabled = deutzPublish.Enabled = allowed && EmployeeAccess.Has("data.export");
            RefreshDeutzPartActions();
            // When access is lost, the catalog and every list and detail box are cleared so no
            // earlier data stays visible. Resetting deutzLoaded forces a fresh load once access
            // returns.
            if (!allowed)
            {
                deutzCatalog = null; deutzLoaded = false; deutzResults.Items.Clear(); deutzDetails.Clear();
                deutzSourceDetails.Clear(); deutzSourceList.Items.Clear(); deutzSummary.Text = "";
            }
            else if (DeutzSelected && !consistentFinderReady) EnsureDeutzLoaded();
        }
        /// <summary>
        /// When consistentFinderReady is set, the other finder handles the switch entirely.
        /// Otherwise exactly one of deutzPanel, volvoPanel or the ordinary split is visible, chosen
        /// by the brand.
        /// </summary>
        private void SwitchReferenceBrand()
        {
            if (consistentFinderReady) { SwitchConsistentFinderBrand(); return; }
            if (deutzPanel == null) return;
            bool deutz = DeutzSelected;
            bool volvo = VolvoSelected;
            deutzPanel.Visible = deutz;
            split.Visible = !deutz && !volvo;
            if (volvoPanel != null)
            {
                volvoPanel.Visible = volvo;
                if (volvo)
                {
                    volvoPanel.BringToFront();
                    RefreshVolvoAccess();
                    if (mainTabs != null) mainTabs.SelectedTab = pgFinder;
                }
            }
            if (deutz)
            {
                deutzPanel.BringToFront(); RefreshDeutzAccess();
                if (mainTabs != null) mainTabs.SelectedTab = pgFinder;
            }
            else if (!volvo && data != null) status.Text = StatusText();
        }
        /// <summary>
        /// Loads the catalog only once per deutzLoaded cycle, but refreshes coverage on every call.
        /// The second Load argument is true when ims is missing, not loaded or read-only.
        /// </summary>
        private void EnsureDeutzLoaded()
        {
            if (!PlanAccess.Has("parts") || !EmployeeAccess.Has("data.read")) return;
            try
            {
                if (!deutzLoaded)
                {
                    deutzCatalog = DeutzCatalog.Load(DeutzCatalog.DefaultDirectory, ims == null || !ims.Loaded || ims.ReadOnly);
                    LoadOwnerDeutzReferences();
                    deutzLoaded = true;
                }
                RefreshDeutzCoverage();
                if (!consistentFinderReady) RunDeutzSearch();
            }
            catch (Exception ex)
            {
                deutzLoaded = false; deutzCatalog = null;
                deutzActionNote.Text = ex.Message; deutzDetails.Text = ex.Message;
            }
        }
        private void LoadOwnerDeutzReferences()
        {
        }
        /// <summary>
        /// Merges the embedded registry with the catalog's own sources, and a catalog source
        /// replaces a registry entry with the same Id. Registry ids must be unique, because
        /// ToDictionary throws on a duplicate key.
        /// </summary>
        private void RefreshDeutzCoverage()
        {
            if (deutzCatalog == null || !PlanAccess.Has("parts") || !EmployeeAccess.Has("data.read")) return;
            DeutzCoverage coverage = deutzCatalog.GetCoverage();
            deutzSummary.Text = L.F("dz.summary", coverage.TotalReferences, coverage.TotalRelations, coverage.TotalApplications);
            if (DeutzSelected) status.Text = "DEUTZ · " + deutzSummary.Text;
            Dictionary<string, DeutzSource> directory = deutzRegistry.ToDictionary(s => s.Id, StringComparer.Ordinal);
            foreach (DeutzSource source in deutzCatalog.Sources) directory[source.Id] = source;
            deutzSourceList.BeginUpdate(); deutzSourceList.Items.Clear();
            foreach (DeutzSource source in directory.Values.OrderBy(s => s.Publisher).ThenBy(s => s.Title))
            {
                DeutzSourceCoverage row = coverage.Rows.FirstOrDefault(c => c.SourceId == source.Id);
                // The mapped column is built from the coverage row. With 1200 references, a
                // denominator of 4800 and 25 percent, it reads "1,200 / 4,800 (25%)" using the
                // current culture's grouping. With no row it reads "0 / —", and with a zero
                // denominator "1,200 / —". Percent.Value is read only when the denominator is
                // positive.
                string mapped = row == null ? "0 / —" : row.References.ToString("N0") + " / " + (row.Denominator > 0 ? row.Denominator.ToString("N0") + " (" + row.Percent.Value.ToString("0.##") + "%)" : "—");
                ListViewItem item = new ListViewItem(new[] { source.Title, DzValue(source.Rights), mapped, source.Scope + (source.Edition == "" ? "" : " · " + source.Edition) }) { Tag = source };
                deutzSourceList.Items.Add(item);
            }
            deutzSourceList.EndUpdate();
            // Selecting the first row raises SelectedIndexChanged, which fills the source details
            // through ShowDeutzSource.
            if (deutzSourceList.Items.Count > 0) deutzSourceList.Items[0].Selected = true;
        }
        /// <summary>
        /// Searches at most 500 parts, filtered by query and family. The candidates checkbox is
        /// passed to Search as well.
        /// </summary>
        private void RunDeutzSearch()
        {
            if (deutzCatalog == null || !DeutzSelected || !PlanAccess.Has("parts") || !EmployeeAccess.Has("data.read")) return;
            try
            {
                List<DeutzPart> parts = deutzCatalog.Search(deutzQuery.Text, deutzFamily.Text, deutzCandidates.Checked, 500);
                deutzResults.BeginUpdate(); deutzResults.Items.Clear(); deutzDetails.Clear();
                // The last column counts distinct source ids among the evidence. Evidence from
                // sources A, A and B shows "2".
                foreach (DeutzPart part in parts)
                    deutzResults.Items.Add(new ListViewItem(new[] { part.Number, part.Name, DzValue(part.Status), part.Evidence.Select(e => e.SourceId).Distinct(StringComparer.Ordinal).Count().ToString(CultureInfo.InvariantCulture) }) { Tag = part });
                deutzResults.EndUpdate();
                deutzResultNote.Text = parts.Count == 0 ? L.T("dz.empty") : L.F("dz.results", parts.Count);
                // Selecting the first result fills the details pane through the ShowDeutzPart
                // handler.
                if (parts.Count > 0) deutzResults.Items[0].Selected = true;
                RefreshDeutzPartActions();
            }
            catch (Exception ex) { deutzDetails.Text = ex.Message; }
        }
        /// <summary>
        /// Builds the details text in four blocks: header, evidence, relations and fitment. Each
        /// block looks up data by the selected part's number.
        /// </summary>
        private void ShowDeutzPart()
        {
            if (deutzCatalog == null || deutzResults.SelectedItems.Count == 0 || !PlanAccess.Has("parts") || !EmployeeAccess.Has("data.read")) return;
            try
            {
                DeutzPart part = (DeutzPart)deutzResults.SelectedItems[0].Tag;
                StringBuilder text = new StringBuilder();
                text.AppendLine("DEUTZ  " + part.Number); text.AppendLine(part.Name); text.AppendLine(DzValue(part.Status)); text.AppendLine();
                Dictionary<string, DeutzSource> directory = deutzCatalog.Sources.ToDictionary(s => s.Id, StringComparer.Ordinal);
                text.AppendLine(L.T("dz.evidence"));
                foreach (DeutzPartEvidence evidence in part.Evidence)
                {
                    directory.TryGetValue(evidence.SourceId, out DeutzSource source);
                    // An evidence entry whose source id is not among the catalog sources shows
                    // only the raw id, with no URL or edition lines.
                    text.AppendLine((source == null ? evidence.SourceId : source.Publisher + " · " + source.Title) + "  " + evidence.Page);
                    if (source != null) { text.AppendLine(source.Url); text.AppendLine(source.Edition + " · " + source.Verified); }
                }
                text.AppendLine(); text.AppendLine(L.T("dz.relations"));
                foreach (DeutzRelation relation in deutzCatalog.Relations(part.Number))
                {
                    // Candidate relations are hidden when the checkbox is unchecked, matching the
                    // filter passed to Search.
                    if (!deutzCandidates.Checked && relation.Relation == "candidate") continue;
                    text.AppendLine(relation.FromBrand + " " + relation.FromNumber + "  " + DzValue(relation.Relation) + "  " + relation.ToBrand + " " + relation.ToNumber);
                    text.AppendLine(relation.SourceId + "  " + relation.Page + "  " + relation.Note);
                }
                text.AppendLine(); text.AppendLine(L.T("dz.fitment"));
                List<DeutzApplication> fitments = deutzCatalog.Applications(part.Number);
                if (fitments.Count == 0) text.AppendLine(L.T("dz.nofit"));
                foreach (DeutzApplication fitment in fitments)
                    text.AppendLine(fitment.Family + "  " + fitment.Model + "  [" + (fitment.SerialFrom == "" && fitment.SerialTo == "" ? L.T("dz.serialUnknown") : fitment.SerialFrom + " – " + fitment.SerialTo) + "]  " + fitment.SourceId + " " + fitment.Page + "  " + fitment.Note);
                deutzDetails.Text = text.ToString();
                RefreshDeutzPartActions();
            }
            catch (Exception ex) { deutzDetails.Text = ex.Message; }
        }
        /// <summary>
        /// The button rules match the Require calls in UseDeutzReference. Stock needs a selection,
        /// a loaded writable ims, plan "stock", and "stock.read" plus "stock.write". Invoice also
        /// needs plan "sales" and "sales.read" plus "sales.write".
        /// </summary>
        private void RefreshDeutzPartActions()
        {
            if (deutzStock == null) return;
            bool selected = deutzResults.SelectedItems.Count > 0 && PlanAccess.Has("parts") && EmployeeAccess.Has("data.read");
            bool stockLoaded = ims != null && ims.Loaded && !ims.ReadOnly;
            deutzStock.Enabled = selected && stockLoaded != false && PlanAccess.Has("stock") && EmployeeAccess.Has("stock.read") && EmployeeAccess.Has("stock.write");
            deutzInvoice.Enabled = selected && stockLoaded != false && PlanAccess.Has("sales") && PlanAccess.Has("stock") && EmployeeAccess.Has("sales.read") && EmployeeAccess.Has("sales.write") && EmployeeAccess.Has("stock.read");
        }
        /// <summary>
        /// Each failed Require throws, and the exception ends as a warning in the catch block.
        /// Sales permissions are checked only on the invoice path, and "stock.write" only on the
        /// stock path.
        /// </summary>
        private void UseDeutzReference(bool invoice)
        {
            try
            {
                PlanAccess.Require("parts"); EmployeeAccess.Require("data.read"); PlanAccess.Require("stock"); EmployeeAccess.Require("stock.read");
                if (deutzResults.SelectedItems.Count == 0 || ims == null) return;
                ims.Guard();
                DeutzPart part = (DeutzPart)deutzResults.SelectedItems[0].Tag;
                // Only the stock item's number is passed through NormalizeNumber before it is
                // compared with the part number. The brand match ignores case.
                ImsItem match = ims.Items.Values.FirstOrDefault(i => string.Equals(i.Brand, "DEUTZ", StringComparison.OrdinalIgnoreCase) && DeutzCatalog.NormalizeNumber(i.Number) == part.Number);
                if (invoice)
                {
                    PlanAccess.Require("sales"); EmployeeAccess.Require("sales.read"); EmployeeAccess.Require("sales.write");
                    // A part not yet in stock cannot be invoiced. The user is warned and no
                    // document is touched.
                    if (match == null) { Warn(L.F("notInStock", part.Number)); return; }
                    mainTabs.SelectedTab = pgSales;
                    // A new document is started when the current one is read-only or absent, then
                    // one unit is added at the stock item's sale price.
                    if (sReadOnly || sCur == null) NewDoc();
                    AddLine(match, 1m, match.SalePrice);
                }
                else
                {
                    EmployeeAccess.Require("stock.write");
                    mainTabs.SelectedTab = pgInv;
                    // A known item opens in receive mode. An unknown part opens add mode prefilled
                    // with number, brand and name, and focus goes to the location field, which
                    // still needs filling.
                    if (match != null) { SelectInvItem(match.Id); InvMode("receive"); }
                    else { InvMode("add"); fNumber.Text = part.Number; fBrand.Text = "DEUTZ"; fName.Text = part.Name; fLocation.Focus(); }
                }
            }
            catch (Exception ex) { Warn(ex.Message); }
        }
        /// <summary>
        /// Without read access the details are cleared and the open button disabled. Otherwise the
        /// button follows the selection, and the details show title, publisher, dates, URL and both
        /// evidence texts.
        /// </summary>
        private void ShowDeutzSource()
        {
            if (!PlanAccess.Has("parts") || !EmployeeAccess.Has("data.read")) { deutzSourceDetails.Clear(); deutzOpenSource.Enabled = false; return; }
            deutzOpenSource.Enabled = deutzSourceList.SelectedItems.Count > 0;
            if (!deutzOpenSource.Enabled) { deutzSourceDetails.Clear(); return; }
            DeutzSource source = (DeutzSource)deutzSourceList.SelectedItems[0].Tag;
            deutzSourceDetails.Text = source.Title + "\r\n" + source.Publisher + " · " + source.Published + " · " + source.Verified + "\r\n" + source.Url + "\r\n\r\n" + source.Evidence + "\r\n" + source.DenominatorEvidence;
        }
        private void OpenDeutzUrl(string url)
        {
            try
            {
                PlanAccess.Require("parts"); EmployeeAccess.Require("data.read");
                // Only absolute http or https URLs without user info are launched. Anything else
                // is ignored without a message.
                Uri uri; if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != "https" && uri.Scheme != "http") || uri.UserInfo != "") return;
                System.Diagnostics.Process.Start(uri.AbsoluteUri);
            }
            catch (Exception ex) { Warn(ex.Message); }
        }
        /// <summary>
        /// The permission and Guard checks run before the folder dialog opens. Cancelling the
        /// dialog leaves the catalog untouched.
        /// </summary>
        private void ImportDeutzBundle()
        {
            try
            {
                PlanAccess.Require("parts"); EmployeeAccess.Require("data.write"); ims.Guard();
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = L.T("dz.choose"), ShowNewFolderButton = false })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    // A catalog is loaded first if none exists, with the same writability flag
                    // EnsureDeutzLoaded uses.
                    if (deutzCatalog == null) deutzCatalog = DeutzCatalog.Load(DeutzCatalog.DefaultDirectory, ims == null || !ims.Loaded || ims.ReadOnly);
                    DeutzImportReport report = deutzCatalog.ImportBundle(dialog.SelectedPath, deutzAllowLocal.Checked);
                    // Setting deutzLoaded keeps a later EnsureDeutzLoaded from loading again over
                    // this catalog. Coverage and search are then refreshed so the added counts
                    // appear.
                    deutzLoaded = true;
                    deutzActionNote.Text = L.F("dz.imported", report.AddedReferences, report.AddedRelations, report.AddedApplications);
                    RefreshDeutzCoverage(); RunDeutzSearch();
                }
            }
            catch (Exception ex) { deutzActionNote.Text = ex.Message; Warn(ex.Message); }
        }
    }
}
