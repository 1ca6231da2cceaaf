/*
 * Builds the main window, with the brand and language header, the finder's three-tab split view
 * and the grouped workspace tabs, and declares the state fields those pieces share. The data file
 * named by the constructor argument is loaded on a BackgroundWorker; its result is kept for the
 * finder only when no trial catalogue is active, and then goes out through PublishFinderCatalogue.
 * Keystrokes in the finder inputs restart one 180 ms timer, and its tick chooses a search by the
 * selected finder tab and the focused box. Plan and employee access changes, the Shown event and a
 * successful load all republish the finder catalogue. PlaceSplitter and FinderDetailsRoom size the
 * split so the details pane keeps about 61 monospaced columns.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ValroLor
{
public partial class MainForm : Form
{
    public MainForm(string dataFile)
    {
        // The path is stored before the loader is created at the end of the constructor, and the
        // worker reads it back from this field.
        this.dataFile = dataFile;
        Quiet.Install();

        try {
            // VERSION.txt is looked for beside the executable. When it is missing or unreadable,
            // every exception is swallowed and version keeps its initial empty string.
            string vf = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "VERSION.txt");
            if (File.Exists(vf)) version = File.ReadAllText(vf).Trim();
        } catch (Exception) { }

        Width = 1180; Height = 760;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Tahoma", 9f);

        // The header is 40 px high and holds a 220 px left panel for the brand, a 200 px right
        // panel for the language, a Fill status label between them and a 2 px rule along its
        // bottom.
        Panel topBar = new Panel { Name = "brandHeader", Dock = DockStyle.Top, Height = 40 };
        topLeft = new Panel { Dock = DockStyle.Left, Width = 220 };
        topRight = new Panel { Dock = DockStyle.Right, Width = 200 };
        brandLabel = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, UseCompatibleTextRendering = false };
        brandBox = new ComboBox { Width = ReadableFairDetails, DropDownStyle = ComboBoxStyle.DropDownList };
        // In trial mode the brand choices come from SetTrialBrandChoices. Otherwise the box holds
        // the single item "Cummins", which matches the initial value of finderCurrentBrand.
        if (TrialCatalogue.IsActive)
            SetTrialBrandChoices();
        else
        {
            brandBox.Items.Add("Cummins"); brandBox.SelectedIndex = 0;
        }
        langLabel = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleRight, UseCompatibleTextRendering = false };
        langBox = new ComboBox { Width = 142, DropDownStyle = ComboBoxStyle.DropDownList };
        langBox.Items.AddRange(L.Names);
        // The index is set before the handler below is attached, so this first selection does not
        // trigger a save or ApplyLanguage.
        langBox.SelectedIndex = L.Cur;
        langBox.SelectedIndexChanged += delegate {
            // The guard skips the save and relayout when nothing is selected (index -1) or when
            // the choice already equals L.Cur.
            if (langBox.SelectedIndex < 0 || langBox.SelectedIndex == L.Cur) return;
            L.Cur = langBox.SelectedIndex; L.SaveSetting(); ApplyLanguage();
        };
        stockBtn = new Button { Width = 80, Height = 24, Visible = false };
        stockBtn.Click += delegate { ChooseStock(); };
        status = new FinderStatusLabel { Dock = DockStyle.Fill, Padding = new Padding(14, 0, 10, 0) };
        // Each status text change recalculates the header counts, so whatever sets the status also
        // refreshes them.
        status.TextChanged += delegate { RefreshHeaderCounts(); };
        Label rule = new Label { Name = "brandHeaderRule", Dock = DockStyle.Bottom, Height = 2, BorderStyle = BorderStyle.Fixed3D };
        topLeft.Controls.Add(brandLabel); topLeft.Controls.Add(brandBox); topLeft.Controls.Add(stockBtn);
        topRight.Controls.Add(langLabel); topRight.Controls.Add(langBox);
        BuildBrandHeader();
        // WinForms lays out docked controls in reverse order of addition. Adding the Fill status
        // label first makes it lay out last, so it takes only the width left between topLeft,
        // topRight and the bottom rule.
        topBar.Controls.Add(status);
        topBar.Controls.Add(topRight); topBar.Controls.Add(topLeft); topBar.Controls.Add(rule);
        topBar.Resize += delegate { LayoutTopBar(); };

        // The initial SplitterDistance of 520 is overridden by PlaceSplitter once the form loads
        // and the split has its real width.
        split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 520 };
        details = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, WordWrap = true,
            Font = new Font("Courier New", 9f), BackColor = Color.White };
        split.Panel2.Controls.Add(details);
        // The details box is read-only, uses a monospaced font and fills Panel2; FinderDetailsRoom
        // measures this box when sizing the split.
        TextAccessController.NoHoverTip(details);
        split.Panel2.Controls.Add(BuildFinderBar());

        // Left panel: three tabs — Part number / Machine / List.
        tabs = new HoldTabs { Dock = DockStyle.Fill, HideVisibleCaptionTips = true };
        TabHold.Attach(tabs);

        tp = new TabPage();
        partBox = new TextBox { Dock = DockStyle.Top, Font = new Font("Tahoma", 12f) };
        hint1 = new Label { Dock = DockStyle.Top, Height = 20 };
        // Three columns are created; the first two take the ReadableFairDetails width and the
        // third is 260 px.
        partList = MakeList(3, new int[] { ReadableFairDetails, ReadableFairDetails, 260 });
        partList.SelectedIndexChanged += delegate { ShowSelectedFinderPart(); };
        finderRequestMissing = new Button { Name = "finderRequestMissing", Dock = DockStyle.Top, AutoSize = true, Visible = false, Enabled = false, FlatStyle = FlatStyle.System, UseMnemonic = false, Text = L.T("finderRequestMissing") };
        // The click goes through RfqGuarded rather than calling RequestMissingFinderPart directly.
        finderRequestMissing.Click += delegate { RfqGuarded(new Action(RequestMissingFinderPart)); };
        // The list is added first and the Top-docked controls after it. The last one added,
        // partBox, is docked first and sits highest, with hint1 below it and then the request
        // button.
        tp.Controls.Add(partList);
        BuildFinderFirstStep();
        tp.Controls.Add(finderRequestMissing);
        tp.Controls.Add(hint1); tp.Controls.Add(partBox);


        // BuildMachineTab and BuildListTab must assign tm and tl before they are added below. The
        // timer tick and PlaceSplitter treat index 0 as the part tab, 1 as the machine tab and 2
        // as the list tab, so the order of these three Add calls matters.
        BuildMachineTab();

        BuildListTab();

        tabs.TabPages.Add(tp);
        tabs.TabPages.Add(tm);
        tabs.TabPages.Add(tl);
        // The finder tab and the other tabs use different splitter ratios, so switching tabs moves
        // the splitter again.
        tabs.SelectedIndexChanged += delegate { PlaceSplitter(); };
        split.Panel1.Controls.Add(tabs);

        mainTabs = new GroupedWorkspaceTabs { Dock = DockStyle.Fill, Padding = new Point(10, 4) };
        TabHold.Attach(mainTabs);
        pgFinder = new TabPage();
        pgFinder.Controls.Add(split);
        // The finder split is the first page of mainTabs; the Build calls that follow add or set
        // up the other workspaces.
        mainTabs.TabPages.Add(pgFinder);
        BuildIms();
        BuildTradeFairs();
        BuildPurchasing();
        BuildSupplierDesk();
        BuildWarehouses();
        BuildCurrency();
        BuildBusinessApprovals();
        BuildDeutzCatalog();
        BuildUnifiedCatalogueLauncher();
        BuildVolvoCatalog();
        BuildCaterpillarCatalogue();
        BuildBoschCatalogue();
        BuildPerkinsCatalogue();
        BuildRelatedVariantDetails();
        BuildConsistentFinder();
        BuildFinderInventoryUi();
        BuildFinderNotice();
        BuildOpportunities();
        BuildPlanOrganization();
        InitialiseEmployeeAccess();
        BuildEmployeeWorkspaceAccess();
        BuildHomeDashboard();
        // mainTabs (Fill) is added before topBar (Top) so the header docks first and the tabs fill
        // the space below it, following the same reverse-order docking rule.
        Controls.Add(mainTabs);
        Controls.Add(topBar);
        // Before Load the split has no final width, and PlaceSplitter returns early while it is
        // under 200 px, so placement is repeated here and on every resize.
        Load += delegate { PlaceSplitter(); LayoutTopBar(); };
        Resize += delegate { PlaceSplitter(); };
        // Each change stops and restarts the 180 ms timer, so one search runs after typing pauses.
        // For example, five quick keystrokes produce a single tick 180 ms after the last one.
        // partBox also clears the stored missing-part query.
        partBox.TextChanged += delegate { ClearMissingFinderQuery(); typeTimer.Stop(); typeTimer.Start(); };
        machPartBox.TextChanged += delegate { typeTimer.Stop(); typeTimer.Start(); };
        modelBox.TextUpdate += delegate { typeTimer.Stop(); typeTimer.Start(); };
        // The timer is stopped first so each pause fires only once. Nothing runs while
        // FinderReadAllowed is false.
        typeTimer.Tick += delegate {
            typeTimer.Stop();
            if (!FinderReadAllowed) return;
            // When the catalogue finder is selected, only the part tab searches, and it does so
            // even while data is still null.
            if (CatalogueFinderSelected)
            {
                if (tabs.SelectedIndex == 0) RunPartSearch();
                return;
            }
            // The local data search needs the loaded data. On the machine tab the focused box
            // decides the work: the model box finds models, the ESN, CPL and SO boxes recompute
            // the fit, and any other focus runs the machine part search. The list tab does nothing
            // here.
            if (data == null) return;
            if (tabs.SelectedIndex == 0) RunPartSearch();
            else if (tabs.SelectedIndex == 1)
            {
                if (modelBox.Focused) FindModels();
                else if (esnBox.Focused || cplBox.Focused || soBox.Focused) RecomputeFit();
                else RunMachinePartSearch();
            }
        };
        // All six finder inputs start disabled, and this constructor never enables them again.
        partBox.Enabled = machPartBox.Enabled = modelBox.Enabled = makeBox.Enabled = typeBox.Enabled = listBox.Enabled = false;

        // ApplyLanguage runs only after all the tabs, pages and controls above exist.
        ApplyLanguage();
        BuildReadability(topBar);
        BuildDesktopAppearance(topBar);
        BuildCompanySetup();
        BuildApplicationUpdateStatus();
        BuildCatalogueCacheSettings();

        BackgroundWorker loader = new BackgroundWorker();
        // Data.Load runs on the worker thread. RunWorkerCompleted is raised back on the UI thread
        // that created the worker, so the handler can touch controls directly.
        loader.DoWork += delegate(object s, DoWorkEventArgs e) { e.Result = Data.Load(this.dataFile); };
        loader.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs e) {
            // On a load error the message goes to the status label only when the catalogue finder
            // is not selected, but CatalogueLoadFailed is called in both cases.
            if (e.Error != null) {
                if (!CatalogueFinderSelected)
                    status.Text = L.T("loaderr") + e.Error.Message;
                CatalogueLoadFailed();
                return;
            }
            // With an active trial the loaded result is not kept at all. The trial selection opens
            // only when no vault is opening and no data is present.
            if (TrialCatalogue.IsActive)
            {
                // The trial's working file is ready; offer the catalogue
                // selector the first time.
                if (vaultOpening == null && data == null) OpenTrialSelection(false);
                return;
            }
            // The result is staged in pendingFinderData and handed on through
            // PublishFinderCatalogue rather than being assigned to data here.
            pendingFinderData = (Data)e.Result;
            PublishFinderCatalogue();
        };
        // Access changes may be raised on any thread. Off the UI thread the publish is queued with
        // BeginInvoke, but only once a handle exists. An InvalidOperationException, which occurs
        // when the handle is destroyed between the check and the call, is ignored.
        EventHandler finderAccessChanged = delegate {
            if (IsDisposed || Disposing) return;
            if (InvokeRequired)
            {
                if (!IsHandleCreated) return;
                try { BeginInvoke(new Action(PublishFinderCatalogue)); }
                catch (InvalidOperationException) { }
            }
            else PublishFinderCatalogue();
        };
        PlanAccess.Changed += finderAccessChanged;
        EmployeeAccess.Changed += finderAccessChanged;
        // Both handlers are removed when the form closes, so later access changes no longer reach
        // a closed form.
        FormClosed += delegate {
            PlanAccess.Changed -= finderAccessChanged;
            EmployeeAccess.Changed -= finderAccessChanged;
        };
        Shown += delegate { PublishFinderCatalogue(); };
        // The loader starts last, after every handler above is attached, so a fast completion
        // cannot arrive before the form is wired.
        loader.RunWorkerAsync();
    }

    /// <summary>
    /// On the finder tab the left pane aims for 42% of the split width and elsewhere for 58%, with
    /// a minimum of 380 px. On the finder tab it is also capped so the details pane keeps
    /// FinderDetailsRoom. For example, with a width of 1000, a SplitterWidth of 4 and a room of
    /// 500, wanted is 420 and widest is 496, so 420 stands. The target is then limited to the width
    /// minus ReadableFairResults.
    /// </summary>
    private void PlaceSplitter()
    {
        if (split == null || split.Width < 200) return;
        bool finderTab = tabs.SelectedIndex == 0;
        int wanted = Math.Max(380, (int)(split.Width * (finderTab ? 0.42 : 0.58)));
        if (finderTab)
        {
            int widest = Math.Max(380, split.Width - split.SplitterWidth - FinderDetailsRoom());
            if (wanted > widest) wanted = widest;
        }
        int target = Math.Min(wanted, split.Width - ReadableFairResults);
        // The finder tab moves on any difference. Other tabs move only when the splitter is more
        // than 8 px from wanted, which ignores small drift but still applies the clamped target.
        bool move = finderTab ? split.SplitterDistance != target
                              : Math.Abs(split.SplitterDistance - wanted) > 8;
        if (move) split.SplitterDistance = target;
    }

    /// <summary>
    /// Returns the pixel width the details box needs for 61 characters plus its frame, or 0 when
    /// the box does not exist or is disposed.
    /// </summary>
    private int FinderDetailsRoom()
    {
        if (details == null || details.IsDisposed) return 0;
        // The width of 40 'M's divided by 40 gives the character width of the Courier New font.
        // For example, 288 px gives 7.2 px, and 61 columns then need ceil(439.2) = 440 px before
        // chrome.
        Size sample = TextRenderer.MeasureText(new string('M', 40), details.Font,
            new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
        double charWidth = sample.Width / 40d;
        // The chrome is the difference between the box's outer and client width, plus 6 px, plus
        // Panel2's horizontal padding. A different parent's padding and the frame of
        // finderVariantTabs are added when they are present.
        int chrome = details.Width - details.ClientSize.Width + 6 + split.Panel2.Padding.Horizontal;
        if (details.Parent != null && details.Parent != split.Panel2)
            chrome += details.Parent.Padding.Horizontal;
        if (finderVariantTabs != null && !finderVariantTabs.IsDisposed)
            chrome += Math.Max(0, finderVariantTabs.Width - finderVariantTabs.DisplayRectangle.Width);
        return (int)Math.Ceiling(61d * charWidth) + chrome;
    }

    #region Private fields

    private readonly Timer consistentFinderAccessTimer = new Timer { Interval = 500 };
    /// <summary>
    /// Keys are compared ordinally, so queries differing only in case are stored separately.
    /// </summary>
    private readonly Dictionary<string, string> finderQueries = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// This starts as the same brand as the single non-trial entry in brandBox.
    /// </summary>
    private string finderCurrentBrand = "Cummins";
    #endregion

    readonly List<Label> catalogueEngineLabels = new List<Label>();
    readonly List<CatalogueBatchRow> catalogueBatchRows = new List<CatalogueBatchRow>();
    private readonly List<DeutzSource> deutzRegistry = new List<DeutzSource>();
    private readonly Timer deutzTimer = new Timer { Interval = 220 };
    /// <summary>
    /// These three maps are keyed by TabPage instance, so each page has its own body panel, notice
    /// label and action text.
    /// </summary>
    private readonly Dictionary<TabPage, Panel> employeeBodies = new Dictionary<TabPage, Panel>();
    private readonly Dictionary<TabPage, Label> employeeNotices = new Dictionary<TabPage, Label>();
    private readonly Dictionary<TabPage, string> employeeActions = new Dictionary<TabPage, string>();
    private List<AccountState> cShown = new List<AccountState>();
    private List<object> cItemTags = new List<object>();
    private string cKeep = "";
    private bool fairHotelAnyDestination = true;
    private string fairHotelModeEditionId = "";
    private readonly Dictionary<FairResult, FairSavedSupplier> fairSavedRows = new Dictionary<FairResult, FairSavedSupplier>();
    private readonly Dictionary<FairResult, string> fairSavedLegacyIds = new Dictionary<FairResult, string>();
    private readonly List<string> finderSectionBodies = new List<string>();
    private readonly Timer finderInventoryAccessTimer = new Timer { Interval = 500 };
    private FinderInventoryLookup.TypedStockLookup finderTypedStock =
        new FinderInventoryLookup.TypedStockLookup();
    private readonly Dictionary<TabControl, TabPage> guidedTourOriginalTabs = new Dictionary<TabControl, TabPage>();
    private readonly Dictionary<ScrollableControl, Point> finderTourScrolls = new Dictionary<ScrollableControl, Point>();
    private readonly Dictionary<ImportedPartLine, int> reviewedImportFinderParts = new Dictionary<ImportedPartLine, int>();
    private readonly Dictionary<string, List<string[]>> reviewedImportLinks =
        new Dictionary<string, List<string[]>>(StringComparer.Ordinal);
    private string invModeKey = "";
    private List<ImsItem> invShown = new List<ImsItem>();

    #region IMS state
    private List<int> catHits = new List<int>();
    private List<string[]> invRowTexts = new List<string[]>();
    private string invQtyText = ""; // pqty, used only by the 4-row Stock sizing
    private List<ImsItem> sFindHits = new List<ImsItem>();
    private List<ImsDoc> sDocsShown = new List<ImsDoc>();
    /// <summary>
    /// The array has exactly five label slots, all null until assigned.
    /// </summary>
    private Label[] rTiles = new Label[5];
    private DateTime rAutoDay = DateTime.Today;
    private string sDocNeedsKey = "";
    #endregion

    #region Private fields (tracking and draft)

    private List<string> listNos = new List<string>();
    private List<string> listDescs = new List<string>();
    private string lastSeller = "";
    #endregion

    #region Finder state

    private List<string> listLines = new List<string>();
    private List<string> listAsked = new List<string>();
    /// <summary>
    /// This is the debounce timer used by the finder inputs; its 180 ms interval sets the pause
    /// after typing before a search runs.
    /// </summary>
    private readonly Timer typeTimer = new Timer { Interval = 180 };
    private List<int> partHits = new List<int>();
    private List<int> machPartHits = new List<int>();
    private List<int> listHits = new List<int>();
    private List<Machine> engHits = new List<Machine>();
    private List<string> makeKeys = new List<string>();
    private List<string> typeKeys = new List<string>();
    private List<Data.FitRow> fitRows = new List<Data.FitRow>();
    /// <summary>
    /// curCat starts at -2 and curPart at -1, unlike the zero a default int would give.
    /// </summary>
    private int curCat = -2;
    private string version = "";
    private int curPart = -1;
    private int plateWidth = -1;
    #endregion

    private string machText = "";
    private string listSource = "";

    private string lcAssessmentTab = "";
    private string lcRouteOriginLoaded = "";
    private string lcRouteDestLoaded = "";
    private string lcRouteNamedLoaded = "";
    private string lcScreenSig = "";
    private Stage lcStage = Stage.MainCarriage;
    #region Logistics page state

    private readonly List<ShipmentInfo> lcShown = new List<ShipmentInfo>();
    private int lcCountryLanguage = -1;
    private float lcBoxTop = 16;
    private string lcRiskTipShown = "";
    #endregion

    #region Tours and opportunities

    private Dictionary<TabPage, List<string>> moduleTourMissing = new Dictionary<TabPage, List<string>>();
    private Dictionary<TabPage, int> moduleTourCoverage = new Dictionary<TabPage, int>();
    private List<OpportunityNotice> oppBrazilNotices = new List<OpportunityNotice>();
    private List<OpportunityNotice> oppEuropeNotices = new List<OpportunityNotice>();
    private bool oppBrazilIncludeReview = true;
    private bool oppEuropeIncludeReview = true;
    private string oppNationalSourceId = "";
    private int oppNationalLegacyPages = 3;
    private OpportunityProfile oppProfile = new OpportunityProfile();
    private List<OpportunityNotice> oppNotices = new List<OpportunityNotice>();
    private List<OpportunityNotice> oppSavedNotices = new List<OpportunityNotice>();
    private List<ComexObservation> oppSavedMarket = new List<ComexObservation>();
    private List<ComexReport> oppSavedMarketReports = new List<ComexReport>();
    private List<OpportunityNotice> oppUsNotices = new List<OpportunityNotice>();
    private bool oppUsIncludeReview = true;
    /// <summary>
    /// These are stored as text exactly as written and are not parsed here.
    /// </summary>
    private string oppSamCompetitionTypes = "o k";
    private string oppSamHistoricalTypes = "a";
    /// <summary>
    /// These three arrays are parallel, with four entries each. The DateTime entries start as
    /// DateTime.MinValue until they are set.
    /// </summary>
    private int[] oppRegionViews = new int[4];
    private DateTime[] oppRegionFrom = new DateTime[4];
    private DateTime[] oppRegionTo = new DateTime[4];
    private List<OtherBrandHit> listOther = new List<OtherBrandHit>();
    #endregion

    #region Plans and prepared catalogues

    private List<PlanFeatureNotice> planFeatureNotices = new List<PlanFeatureNotice>();
    private Dictionary<string, Panel> planBodies = new Dictionary<string, Panel>();
    private Dictionary<string, Label> planNotices = new Dictionary<string, Label>();
    private Dictionary<TabPage, Panel> planPageBodies = new Dictionary<TabPage, Panel>();
    private Dictionary<TabPage, string> planPageFeatures = new Dictionary<TabPage, string>();
    /// <summary>
    /// Two separate lock objects are declared here, one for the prepared catalogues and one for the
    /// prepared state.
    /// </summary>
    private readonly object preparedCatalogueGate = new object();
    private readonly object preparedStateGate = new object();
    private Dictionary<string, CompositePartCatalog> preparedComposites =
        new Dictionary<string, CompositePartCatalog>(StringComparer.Ordinal);
    private Dictionary<UnifiedPartCatalog, ManufacturerCandidateSession> preparedManufacturerSessions =
        new Dictionary<UnifiedPartCatalog, ManufacturerCandidateSession>();
    private Dictionary<string, PreparedBrand> preparedBrands =
        new Dictionary<string, PreparedBrand>(StringComparer.Ordinal);
    private Dictionary<string, PreparedPacks> preparedPacks =
        new Dictionary<string, PreparedPacks>(StringComparer.Ordinal);
    private int readableTabFrame = 8;
    /// <summary>
    /// Keys are compared ordinally, and duplicates collapse because this is a set.
    /// </summary>
    private HashSet<string> rfqOpenWindows = new HashSet<string>(StringComparer.Ordinal);
    private string missingFinderQuery = "";
    private string missingFinderBrand = "";
    #endregion

    #region Supplier desk and registration

    private List<Control> sLegacyRegistrationLabels = new List<Control>();
    private string sRegistrationJson = "";
    private string sRegistrationCustomerName = "";
    private string sDocumentMetadata = "";
    private Dictionary<string, object> sdBuyer = new Dictionary<string, object>();
    private string sdBuyerLocal = "buyer-draft-new";
    private string sdMessageInvite = "";
    private Dictionary<string, object> sdBuyerUnsent = new Dictionary<string, object>();
    private Dictionary<string, List<object>> sdOfferGroups =
        new Dictionary<string, List<object>>(StringComparer.Ordinal);
    private string sdActiveOfferLine = "";
    private string sdSession = "";
    private string sdConnection = "";
    private List<SdGuard> sdGuards = new List<SdGuard>();
    private Dictionary<Control, string> sdLabels = new Dictionary<Control, string>();
    private Dictionary<DataGridViewColumn, string> sdColumns = new Dictionary<DataGridViewColumn, string>();
    private List<DataGridView> sdBuyerGrids = new List<DataGridView>();
    private List<DataGridView> sdSupplierGrids = new List<DataGridView>();
    private SupportHelpActions supportActions = new SupportHelpActions();
    #endregion

    #region Tracking, fairs and workspaces

    private List<string> tkLineCodes = new List<string>();
    /// <summary>
    /// This starts as an empty array rather than null, so its length can be read before any ETA is
    /// loaded.
    /// </summary>
    private string[] tkEtaTexts = new string[0];
    private string tkPlanShown = "";
    private string tkActShown = "";
    private List<string> trLineCodes = new List<string>();
    private int tkBoxGridW = 350;
    private readonly HashSet<int> trUserCols = new HashSet<int>();
    private List<FairResult> fairShown = new List<FairResult>();
    /// <summary>
    /// The twelve column keys are listed in the order given here.
    /// </summary>
    private readonly string[] fairColumns = { "fairCompany", "fairProducts",
        "fairEvent", "fairHall", "fairStand", "fairMatchedBrands", "fairSource",
        "fairRelationship", "fairCountry", "fairDates", "fairSection", "fairChecked" };
    private List<TrialVaultDetails.Cursor> vaultPages = new List<TrialVaultDetails.Cursor>();
    private readonly Timer volvoAccessTimer = new Timer { Interval = 500 };
    private Dictionary<TabPage, Button> workspaceTourButtons = new Dictionary<TabPage, Button>();
    private List<ToolStripMenuItem> workspaceGroups = new List<ToolStripMenuItem>();
    private List<WorkspaceRoute> workspaceRoutes = new List<WorkspaceRoute>();
    #endregion
}
}
