/*
 * Declares the state that MainForm keeps for its pages: fixed numbers and captions, the controls
 * grouped for finder, inventory, sales, reports, landed cost, tracking, fairs, opportunities,
 * purchasing and the supplier desk, plus the flags, counters and records those pages read and
 * write. Because MainForm is a partial class, each instance field here is one slot shared by all
 * of its methods, so a flag set in one handler is seen by every other handler on the same form.
 * Static members, including the internal Func overrides and lookup tables, are shared by every
 * MainForm in the process and outlive any single window. Two constants hold a complete stylesheet
 * and filter script for a standalone HTML stock page. One P/Invoke binds a user32 window query.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValroLor {
    public partial class MainForm : Form {
        private const int AutomaticBuildAttempts = 2;
        /// <summary>
        /// A bare file name with no folder, so where it is found depends on the directory it is
        /// combined with, or on the process's current directory if it is opened as is.
        /// </summary>
        private const string ChecklistFile = "getting-started.txt";
        /// <summary>
        /// As a zero-based column index, 4 is the fifth column.
        /// </summary>
        private const int InvQtyColumn = 4;
        private const int SalesBaseRight = 676;
        private const int SalesMaxRight = 1060;
        private const int InvSaveLeft = 700;
        private const int InvCancelLeft = 804;
        /// <summary>
        /// Both markers begin with a space, so appending one to a caption leaves a gap ("Qty"
        /// becomes "Qty ▲"), and stripping a marker back off needs the same string, space included.
        /// </summary>
        private const string InvSortUp = " ▲";
        private const string InvSortDown = " ▼";
        /// <summary>
        /// An internal const is compiled into each use site as its literal value, so code that
        /// reads it sees a new value only after that code is rebuilt.
        /// </summary>
        internal const string HintSample = "fuel injection pump";
        private const string PhoneStockStyle =
            "*{box-sizing:border-box}body{margin:0;background:white;color:#172b38;font:16px/1.45 system-ui,sans-serif}\n" +
            "main{max-width:46rem;margin:auto;padding:1rem}h1{font-size:1.55rem;margin:0 0 .35rem}p{margin:.2rem 0}#tools{margin:1.15rem 0}\n" +
            "label{display:block;font-weight:600}input{font:inherit;width:100%;padding:.6rem;border:1px solid #687781;border-radius:.25rem}\n" +
            "table{width:100%;border-collapse:collapse;table-layout:fixed}td,th{text-align:start;vertical-align:top;padding:.6rem .3rem;border-bottom:1px solid #cbd4d9;overflow-wrap:anywhere}\n" +
            "th{background:#ecf1f3}th:first-child{width:39%}th:last-child{width:25%}td:last-child,th:last-child{text-align:end}td:first-child{font-weight:600}\n" +
            "[hidden]{display:none!important}@media print{#tools{display:none}}";

        /// <summary>
        /// Filter script held as C# text, where the doubled backslashes reach the browser as single
        /// ones, so its regexes read \s and [\s._\/-]. key() lowercases a value and drops spaces,
        /// dots, underscores, slashes and hyphens. The first two cells of each tbody row are keyed
        /// once, at load. On input, a row stays visible only if every non-empty term appears in one
        /// of its two keys, so an empty query shows all rows. For the query "ABC-12 pump", cells
        /// "ABC 12.3" and "Fuel pump" give the keys abc123 and fuelpump, and the row matches.
        /// </summary>
        private const string PhoneStockFilter =
            "(function(){\nvar search=document.getElementById('search'), rows=document.querySelectorAll('tbody tr'), empty=document.getElementById('empty');\n" +
            "function key(value){return value.toLowerCase().replace(/[\\s._\\/-]+/g,'');}\nvar entries=Array.prototype.map.call(rows,function(row){return [key(row.cells[0].textContent),key(row.cells[1].textContent)];});\n" +
            "search.addEventListener('input',function(){\n var terms=search.value.trim().split(/\\s+/).map(key).filter(Boolean), visible=0;\n" +
            " Array.prototype.forEach.call(rows,function(row,i){\n  var match=terms.every(function(term){return entries[i].some(function(field){return field.indexOf(term)!==-1;});});\n" +
            "  row.hidden=!match;if(match)visible++;\n });\n empty.hidden=visible!==0;\n});\ndocument.getElementById('tools').hidden=false;\n})();";

        /// <summary>
        /// Both widths are internal consts, so they are fixed at compile time in every place that
        /// reads them; the legacy value is 150 larger than the minimum.
        /// </summary>
        internal const int ReadableMinimumWidth = 750;
        internal const int ReadableLegacyWidth = 900;
        private const int ReadableFairResults = 150;
        private const int ReadableFairDetails = 120;
        internal const int ContactListLimit = 300;
        internal const int ContactReaders = 4;
        /// <summary>
        /// Static, so once code in the assembly assigns it, the override applies to every MainForm
        /// for the rest of the process. The Func takes a Version and an Action&lt;Action&gt;, a
        /// callback that is itself handed an action to run, and returns an
        /// ApplicationUpdateMonitor. While it is null it holds no delegate.
        /// </summary>
        internal static Func<Version, Action<Action>, ApplicationUpdateMonitor>
            ApplicationUpdateMonitorFactoryOverride;
        private ApplicationUpdateFooter applicationUpdateFooter;
        private BoschCatalog boschCatalogue;
        private BusinessAnalyticsDashboard businessAnalytics;
        private BusinessAnalyticsReport businessAnalyticsReport;
        private BusinessAnalyticsAccess businessAnalyticsAccess;
        private bool businessAnalyticsRefreshing;
        private Button businessButton;
        private ToolStripMenuItem businessBackupMenu;
        private ToolStripMenuItem businessSave;
        private ToolStripMenuItem businessRestore;
        private ToolStripMenuItem businessExport;
        private ToolStripMenuItem businessMove;
        private ToolStripMenuItem businessRead;
        /// <summary>
        /// Static, so its value is shared by all MainForm instances and survives one form being
        /// closed and another being created in the same process.
        /// </summary>
        private static bool reopenBusinessWorkspace;
        private CheckBox lifeShowArchivedCustomers;
        private CheckBox lifeShowArchivedItems;
        private Button lifeArchiveCustomer;
        private Button lifeVoidPayment;
        private Button lifeArchiveItem;
        private bool lifecycleAccessObserved;
        private Button tkFileButton;
        private Button tkLinkButton;
        private ToolStripMenuItem catalogueCacheSettingsMenu;
        private CatalogueCacheSettingsForm catalogueCacheSettingsForm;
        private int cataloguePrebuildRunning;
        private CaterpillarCatalog caterpillarCatalogue;
        private bool partListClipboardPasteBusy;
        private bool partListClipboardInitialized;
        private string partListClipboardDirectory;
        private string partListClipboardCapturePath;
        private string partListClipboardPendingPath;
        private ToolStripMenuItem companySetupMenu;
        private bool companySetupShowing;
        private bool finderChanging;
        private bool finderLoading;
        private bool finderLastAllowed;
        private bool finderLastTrial;
        private bool finderSourceWasPaid;
        private BrandFinderSession finderCatalogSession;
        private CatalogPart finderSelectedPart;
        private ComboBox finderFilterScope;
        private ComboBox finderFilterFamily;
        private ComboBox finderSourceList;
        private CheckBox finderIncludeCandidates;
        private Button finderOpenSource;
        private Button finderRefresh;
        private Button finderCatalogueTools;
        private Button finderVerifiedClaims;
        private FlowLayoutPanel finderFilters;
        private Label finderScopeLabel;
        private Label finderFamilyLabel;
        private Panel catalogueMachinePanel;
        private ComboBox catalogueEngineFamily;
        private ComboBox catalogueEngineModel;
        private TextBox catalogueEngineSerial;
        private ListView catalogueApplicationResults;
        private Label catalogueApplicationHint;
        private Button catalogueFindApplications;
        private Control hyundaiMachineControl;
        private HyundaiCatalog hyundaiMachineCatalogue;
        private BrandFinderSession catalogueBatchSession;
        private string catalogueBatchBrand;
        private TabPage pgCurrency;
        private TextBox currencyBaseCode;
        private CheckBox currencyConfirm;
        private Label currencyStatus;
        private Label currencyHelp;
        private Label currencyReportStatus;
        private ListView currencyRows;
        private Button currencyConfirmButton;
        private Button currencyDraftButton;
        private Button currencyAttachButton;
        private Button currencyRefreshButton;
        private Button currencySalesButton;
        private Button customerQuoteButton;
        private DesktopAppearanceController desktopAppearance;
        private ToolStripMenuItem appearanceMenu;
        private ToolStripMenuItem appearanceWebsite;
        private ToolStripMenuItem appearanceClassic;
        private Panel appearanceHeader;
        private Label appearanceHeaderRule;
        private bool appearanceHeaderLayout;
        /// <summary>
        /// Microsoft.Win32.SystemEvents events are static, so a handler attached to
        /// UserPreferenceChanged keeps its target object alive until it is removed. Removing it
        /// with -= needs this same delegate, which is why keeping it in a field matters.
        /// </summary>
        private Microsoft.Win32.UserPreferenceChangedEventHandler appearanceSystemPreferences;
        private Panel deutzPanel;
        private TabControl deutzTabs;
        private TabPage deutzSearchPage;
        private TabPage deutzSourcesPage;
        private TabPage deutzManagePage;
        private Label deutzTitle;
        private Label deutzIntro;
        private Label deutzSummary;
        private Label deutzUnknown;
        private Label deutzQueryLabel;
        private Label deutzFamilyLabel;
        private Label deutzResultNote;
        private Label deutzManageNote;
        private TextBox deutzQuery;
        private TextBox deutzFamily;
        private TextBox deutzDetails;
        private TextBox deutzSourceDetails;
        private TextBox deutzActionNote;
        private CheckBox deutzCandidates;
        private CheckBox deutzAllowLocal;
        private Button deutzFind;
        private Button deutzReload;
        private Button deutzOpenSource;
        private Button deutzOfficial;
        private Button deutzImport;
        private Button deutzExport;
        private Button deutzPublish;
        private Button deutzStock;
        private Button deutzInvoice;
        private ListView deutzResults;
        private ListView deutzSourceList;
        private DeutzCatalog deutzCatalog;
        private bool deutzLoaded;
        private DesktopDiagnostics desktopDiagnostics;
        private ToolStripMenuItem diagnosticMenu;
        /// <summary>
        /// Timer resolves to System.Windows.Forms.Timer, because no other imported namespace
        /// declares a Timer. This timer and the other Timer fields therefore raise Tick on the UI
        /// thread through the message loop and can touch controls directly, but Tick is delayed
        /// whenever that thread is busy.
        /// </summary>
        private Timer diagnosticTimer;
        private string employeeLoadProblem;
        private Button cImportSheet;
        private TextBox cSearch;
        private Label cSearchL;
        private OneLineLabel cSummary;
        private OneLineLabel cStatus;
        private OneLineLabel cNotice;
        private Button cNewB;
        private Button cPayB;
        private Button cRepriseB;
        private Button cCompleteB;
        private Panel cTop;
        private Panel cDetails;
        private Splitter cSplit;
        private ListView cList;
        private ListView cItems;
        private Label cName;
        private Label cInfo;
        private Label cAccLine;
        private ContextMenuStrip cItemMenu;
        private ToolStripMenuItem cVoidMenu;
        private AccountState cCur;
        private bool cUserSplit;
        private bool cRefreshing;
        private AccLineLabel sAccLine;
        private LinkLabel clientConfirmCurrency;
        /// <summary>
        /// Twelve integer digits and two decimals. The literal keeps a scale of 2, so ToString()
        /// prints 999999999999.99 exactly. As a decimal it is stored without the binary rounding
        /// that a double literal of this size would get.
        /// </summary>
        private static readonly decimal BigAmount = 999999999999.99m;

        private TabControl fairWorkspaceTabs;
        private TabPage fairExhibitorsPage;
        private TabPage fairHotelsPage;
        private Label fairHotelChooseHint;
        private Button fairHotelChooseButton;


        private ComboBox fairHotelEditionPicker;
        private Label fairHotelEditionPickerLabel;
        private bool fairHotelSelectingEdition;
        private FlowLayoutPanel fairHotelModeBar;
        private RadioButton fairHotelModeFair;
        private RadioButton fairHotelModeAny;
        private Panel fairHotelEditionBar;
        private HotelChoiceBar fairHotelChoiceBar;
        private bool fairHotelModeChosen;
        private bool fairHotelSyncingMode;

        private FairSavedSupplierStore fairSavedStore;
        private Button fairSavedBrowseButton;
        private Button fairSavedNotesButton;
        private Button fairRestoreSupplierButton;

        private FinderDetailRecord finderDetailRecord;
        private Panel finderDetailSurface;
        private Label finderDetailTitle;
        private Label finderHelpText;
        private ComboBox finderDetailSections;
        private DataGridView finderReferenceGrid;
        private TextBox finderSectionText;
        private Button finderDetailCopyNumber;
        private Button finderDetailCopyAll;
        private Button finderDetailHelp;
        private bool finderWritingDetail;
        private bool finderFillingSections;
        private bool finderDetailTrial;
        private Button finderInventoryButton;
        private Button finderSavedButton;
        private ContextMenuStrip finderSavedMenu;
        private string finderSavedMenuPath;
        private Timer finderRecentTimer;
        private string pendingRecentPath;
        private string pendingRecentCatalogue;
        private string pendingRecentText;
        private bool openingSavedFinderEntry;
        private bool tourDisplayActive;
        private bool tourChooserDisplay;
        private bool tourDisplayCaptured;
        private bool tourOriginalMultiline;
        private Size tourCanvasMinimum;
        private ToolStripMenuItem guidedTips;
        private SpotlightTour finderTour;
        private bool finderTourOriginalTimer;
        private TabPage guidedTourActivePage;
        private Button finderFirstStep;
        private Button fairFirstStep;
        private Button opportunityFirstStep;
        private ToolStripMenuItem gettingStartedMenu;
        /// <summary>
        /// Uses the default string comparer, so marks are matched ordinally and case-sensitively,
        /// and adding the same mark twice keeps only one copy. The set is null until it is
        /// assigned.
        /// </summary>
        private HashSet<string> gettingStartedMarks;
        private ToolStripMenuItem globalSearchMenu;
        /// <summary>
        /// Can hold a job that is still running. Awaiting it or reading Result waits until it
        /// finishes, and Result rethrows a failure wrapped in an AggregateException.
        /// </summary>
        private Task<GlobalPartsPage> globalCatalogueJob;
        private TabPage dashboardPage;
        private ListView dashboardRows;
        private Button dashboardRefresh;
        private string dashboardPermissions;
        /// <summary>
        /// All three fields are typed as object, so they can hold any value, and each use must cast
        /// back to the real type; a wrong cast throws InvalidCastException.
        /// </summary>
        private object keptImportDocument, keptImportCatalog, keptImportData;
        private TabPage pgFinder;

        // ---------------- inventory page ----------------
        private TextBox invSearch;
        private RadioButton invAll;
        private RadioButton invReorder;
        private RadioButton invOut;
        private Button invAddB, invReceiveB, invEditB, invHistoryB, invImportB, invCopyB;
        private Label invSummary;
        private ListView invList;

        private GroupBox invForm;
        private Label invMode;
        private int invItemId;
        private bool refreshingInv;
        private TextBox fSalePrice,fReorder,fQty,fCost,                        fSupplier,fDocRef,fNote,fReason;
        private ListBox fCatList;
        private ListView fHist;
        private CheckBox fOpening;
        private Label lCat, lNumber, lBrand, lName, lLocation, lSalePrice, lReorder, lQty, lCost,
                      lSupplier, lDocRef, lNote, lReason, lQtyWas, lQtyHint,
                      fCatHint;
        private Button fSave, fCancel;
        private Button invDuplicateReceive;
        private bool invInferredBrand, invInferredName;
        private ErrorProvider inventoryFieldErrors;
        private Label inventoryErrorSummary;

        private bool invColumnsQueued, invTopFitting;
        private int invTopWidth;
        private bool invColumnsUser, invColumnsFitting;
        private bool invCountsKnown;
        private int invLowCount, invOutCount;
        private static readonly Color InvLowColor = Color.Maroon;
        /// <summary>
        /// Starts at -1, which is below every valid zero-based column index, so no real column is
        /// selected until the field is set.
        /// </summary>
        private int invSortColumn = -1;
        private bool invSortDescending;
        private bool invSortChosen;
        private string invEditWarehouse;
        private decimal invQtyShown;
        private bool invQtyEditable, catalogueLoadFailed;

        private bool invDownOnQty;

        private string catNoneTyped;

        // ---------------- sales page ----------------
        private ComboBox sType, sPayment, sCustomer;
        private DateTimePicker sDate, sDue;
        private CheckBox sTvaOn, sPro;
        private TextBox sTvaRate, sTimbre;
        private TextBox sAddress, sPhone, sNif, sNis, sRc, sAi, sActivity;
        private TextBox sFind, sQty, sPrice;
        private ListBox sFindList;
        private ListView sLines;
        private ListView sDocs;
        private Label sTotals;
        private Label sDocTitle;
        private Label lsType, lsDate, lsPayment, lsDue, lsTimbre, lsCustomer, lsAddress, lsPhone, lsActivity, lsFind, lsQty, lsPrice;
        private ComboBox sDocFilter;
        private Button sAddLine, sRemoveLine, sNew, sValidate, sPrintInv, sPrintBl, sOpen,
                       sCancelDoc, sConvert, sSettings;
        private Panel sRight, sRightTop, sEd;
        private Splitter sSplit;
        private Label sDocsTitle;
        private int sListUserWidth;
        private bool sSplitDragging;
        private bool sSplitBusy;
        private ImsItem sQtyItem;

        // ---------------- reports page ----------------
        private DateTimePicker rFrom, rTo;
        private Button rRefresh, rCopy;
        private FlowLayoutPanel rTileRow;
        private TabControl rTabs;
        private ListView rSales, rLow, rJournal, rAudit, rInvoices;
        private Label lrFrom, lrTo;
        /// <summary>
        /// GetCultureInfo returns a cached, read-only culture. Formatting with UI is therefore
        /// fixed to en-US whatever the machine's regional settings are: 1234.5m.ToString("N2", UI)
        /// gives "1,234.50", with a comma for thousands and a point for decimals.
        /// </summary>
        private static readonly CultureInfo UI = CultureInfo.GetCultureInfo("en-US");

        /// <summary>
        /// Seven widths that add up to 482. The readonly keyword fixes only the array reference:
        /// its elements can still be overwritten, and because the field is static, any such change
        /// is seen by every form.
        /// </summary>
        private static readonly int[] SalesDocWidths = { 66, 82, 66, 66, 60, 72, 70 };
        private int[] sDocNeeds;
        private int sDocStatusHead;
        private int sDocsVersion;

        private bool rFittingTiles;

        private Button inventoryDeleteItem;

        private Button inventoryQuoteButton;
        private Label inventoryQuoteHint;

        private ComboBox brandBox, langBox, makeBox, typeBox, modelBox;
        private TabControl tabs;
        private TabPage tp, tm, tl;
        private SplitContainer split;
        private TextBox partBox,machPartBox,listBox;
        private ListView partList,engList,machParts;
        private Label machInfo,fitInfo,legend,brandLabel,langLabel,hint1,                      lblStep1,lblStep2,lblStep3,lblStep4,lblStep5,lblStep6,hint3,hintList;
        private FlowLayoutPanel catPanel;
        private Button stockBtn, lookupBtn, copyBtn, openInvBtn, saveXlsBtn,
                       sellerBtn, rfqBtn, docsBtn;
        private string lastInvoicePath;
        private Machine curMachine;
        private bool filling;
        /// <summary>
        /// A relative path with a backslash separator, so it resolves against the process's current
        /// directory when opened. PartsListCatalogues below names the same file under
        /// Resources/Data with forward slashes.
        /// </summary>
        private string dataFile = "Data\\ALL.txt";
        /// <summary>
        /// The three-argument FromArgb calls give fully opaque colours (alpha 255). Code that picks
        /// a colour by position depends on this order matching the markers noted beside each entry.
        /// </summary>
        private static readonly Color[] FitColor = {
            Color.FromArgb(0x00, 0x82, 0x3C), // $$: verified / all forms green
            Color.FromArgb(0x82, 0x32, 0x82), // $%: verified in one form purple
            Color.FromArgb(0x0F, 0x50, 0xB4), // $!: looks right blue
            Color.FromArgb(0xB4, 0x46, 0x00), // $#: should have checked orange
            Color.DarkRed                     // $0: wrong
        };
        private TextBox esnBox, cplBox, soBox;
        private Label lblPlate, lblEsn, lblCpl, lblSo;
        private Button shopBtn;
        private Panel topLeft, topRight;
        private FlowLayoutPanel plateRow;
        private bool plateBusy, machineLegendBusy;

        /// <summary>
        /// FromArgb with three arguments sets alpha to 255, so this background is fully opaque.
        /// </summary>
        private static readonly Color ListDuplicateBack = Color.FromArgb(0xFF, 0xED, 0xA8);
        private bool compactShown;

        /// <summary>
        /// Public fields, so any code holding the form can read or overwrite them without notice.
        /// They are null until assigned.
        /// </summary>
        public string ShotFile, ShotPart, ShotMachine, ShotMachPart;

        /// <summary>
        /// Static and created once, so cached answers are shared by every MainForm in the process.
        /// Keys are compared case-sensitively, so font names differing only in case get separate
        /// entries.
        /// </summary>
        private static Dictionary<string,bool> fontOk = new Dictionary<string,bool>();
        private NoticeLabel finderNoticeLabel;

        private Button lcAssessmentB;
        private Button lcReviewedCustomsB, lcExpenseReviewB, lcProductReviewB;
        private Button lcCalculationDetails;
        private bool reflowingLandedIssues;
        private Button lcRouteB;
        private Button lcOriginPick, lcDestPick, lcNamedPick;
        private ComboBox lcEdition;
        private Label lcRouteLegend;
        private LinkLabel lcRouteWarning;
        private bool lcRouteBusy;
        private int lcRouteKindBefore;
        private Button lcProfileEditor;

        // ---------------- Landed cost page ----------------

        private LandedStore lcStore;
        private Shipment lcCur;
        private LandedResult lcRes;
        private TaxProfile lcProfile;
        private bool lcBusy;
        private bool lcInHeader;
        private byte[] lcSavedXml;

        // Editor controls.
        private ComboBox lcList;
        private ComboBox lcTerm, lcRole, lcMode, lcInvCur, lcRepCur;
        private ComboBox lcAddType, lcPlaceKind;
        private ComboBox lcOriginC, lcDestC;
        private TextBox lcName;
        private TextBox lcPlace, lcOrigin, lcDest;
        private TextBox lcSupplier;
        private TextBox lcInvRate, lcCustRate;
        private TextBox lcPrefOrigin;
        private TextBox lcFiles;
        private CheckBox lcProof, lcResale, lcVatReg, lcSellerReg, lcDdpVat, lcCustOk, lcProfOk;
        private Label lcLTerm, lcLRole, lcLPlace, lcLMode, lcLOrigin, lcLDest, lcLCur, lcLSupplier,
            lcLInvRate, lcLCustRate, lcLPref, lcLFiles;
        private Label lcStageTitle, lcTaxNote;
        private TextBox lcSum;
        private Button lcNew, lcSave, lcScenario, lcCompare, lcHistory, lcFinal, lcReceive,
            lcRates, lcAddStd, lcAddCustom, lcDelExp, lcAttach, lcZero, lcAddLines, lcImportLines, lcDelLine, lcMarkupB,
            lcMarginB, lcCopyLines, lcPickLine, lcCustRatesB, lcActualsB;

        private Panel lcJourney;
        private ToolTip lcTip;

        private TabControl lcTabs;

        private TabPage lcTabExp, lcTabLines, lcTabTax;

        private DataGridView lcExp;
        private DataGridView lcLines;
        private ListView lcTax;
        private ListBox lcIssues;
        /// <summary>
        /// Fixed, opaque colours shared by all forms. Because Color is a struct, each read returns
        /// a copy, and a copy cannot change the shared value.
        /// </summary>
        private static readonly Color CYours = Color.FromArgb(0, 80, 190);
        private static readonly Color COther = Color.FromArgb(70, 120, 200);
        private static readonly Color CConfirm = Color.FromArgb(200, 92, 0);
        private static readonly Color CReadOnly = Color.FromArgb(110, 110, 110);

        /// <summary>
        /// Same culture as UI. Both come from the read-only culture cache, so neither can have its
        /// number or date formats changed at run time.
        /// </summary>
        private static readonly CultureInfo LIC = CultureInfo.GetCultureInfo("en-US");
        /// <summary>
        /// The columns of the goods-line grid, in display order: name, caption key, width and kind
        /// ("t" editable text, "c" check box, "r" read-only result). ShowLinesGrid and LineEdited
        /// address the cells by these names.
        /// </summary>
        private static readonly string[][] LineCols = {
            new[] { "num", "colNumber", "110", "r" }, new[] { "name", "colName", "180", "r" },
            new[] { "qty", "colQty", "60", "t" }, new[] { "price", "lcColUnitPrice", "85", "t" },
            new[] { "ucost", "lcColUnitCost", "85", "t" }, new[] { "kg", "lcColKg", "60", "t" },
            new[] { "cbm", "lcColCbm", "55", "t" }, new[] { "share", "lcColShare", "60", "t" },
            new[] { "hs6", "lcColHs6", "65", "t" }, new[] { "nat", "lcColNat", "95", "t" },
            new[] { "duty", "lcColDuty", "60", "t" }, new[] { "dutyok", "lcColOk", "35", "c" },
            new[] { "pref", "lcColPref", "60", "t" }, new[] { "prefok", "lcColOk", "35", "c" },
            new[] { "daps", "lcColDaps", "70", "t" }, new[] { "vat", "lcColVat", "55", "t" },
            new[] { "spec", "lcColSpec", "85", "t" }, new[] { "landed", "lcColLanded", "95", "r" },
            new[] { "goodsu", "lcColGoodsU", "85", "r" }, new[] { "frtu", "lcColFreightU", "85", "r" },
            new[] { "taxu", "lcColTaxU", "85", "r" }, new[] { "othu", "lcColOtherU", "85", "r" },
            new[] { "sell", "lcColSell", "85", "t" }, new[] { "sellexp", "lcColSellExp", "85", "t" },
            new[] { "margin", "lcColMargin", "65", "r" }, new[] { "markup", "lcColMarkup", "65", "r" },
            new[] { "profit", "lcColProfit", "85", "r" }, new[] { "net", "lcColNet", "85", "r" }
        };

        /// <summary>
        /// Static, so one dictionary is shared by all forms for the process lifetime. Its int keys
        /// and mutable List&lt;string&gt; values can be changed by any of them.
        /// </summary>
        private static readonly Dictionary<int,List<string>> lcCountryItems = new Dictionary<int,List<string>>();

        /// <summary>
        /// RectangleF stores float coordinates, so these rectangles can hold fractional positions.
        /// </summary>
        private RectangleF lcRiskTop, lcRiskPole;
        private Button manufacturerFinderButton;

        private ComboBox oppRegion, oppTedCategory, oppEuroReporter, oppEuroSavedScopes;

        private TextBox oppTedCountry, oppTedKeywords, oppEuroProduct, oppEuroPartner;

        private NumericUpDown oppEuroYear, oppEuroFrom, oppEuroTo, oppTedPages;
        private FlowLayoutPanel oppTedFilters;
        private Control oppBrazilMarketPanel, oppEuropeMarketPanel;
        private ListView oppEuroResults;
        private Label oppEuroMode;
        private Button oppEuroDownload, oppEuroSave, oppEuroListSaved, oppEuroLoadSaved, oppEuroCurrent;
        private TedQuery oppTedQuery;
        private TedReport oppTedReport;
        private EurostatReport oppEuroReport, oppEuroSavedReport;
        private bool oppEuropeSelected, oppShowSavedEurostat;
        private bool oppBrazilProfileOnly,oppEuropeProfileOnly;
        private int oppBrazilEligibility, oppEuropeEligibility;
        private ComboBox oppNationalSource;
        /// <summary>
        /// Static and internal. When assigned, it maps a string to an IOpportunityNationalSource
        /// for every form in the process; while it is null it holds no delegate.
        /// </summary>
        internal static Func<string, IOpportunityNationalSource> OpportunityNationalSourceOverride;

        private TextBox oppNationalKeywords, oppNationalCountry;
        private FlowLayoutPanel oppNationalFilters;
        private Control oppNationalMarketPanel;
        private bool oppNationalLoading;
        /// <summary>
        /// The OrdinalIgnoreCase comparer makes keys that differ only in letter case, such as "abc"
        /// and "ABC", share one entry. The readonly keyword fixes only the dictionary instance, not
        /// its contents.
        /// </summary>
        private readonly Dictionary<string,OpportunityNationalUiState> oppNationalStates = new Dictionary<string,OpportunityNationalUiState>(StringComparer.OrdinalIgnoreCase);
        private bool oppQueryLayout;
        private TabPage pgOpportunities;
        private TabControl oppViews;
        private ListView oppResults;
        private ListView oppMarketResults;
        private TextBox oppDetails, oppNotes, oppState, oppNcm, oppPartner;
        private Label oppProfileSummary, oppStatus, oppMarketMode;
        private Label oppNotesLabel, oppEligibilityLabel;
        private TableLayoutPanel oppQueryBar;
        private FlowLayoutPanel oppQueryFields, oppQueryOptions, oppQueryActions;
        private DateTimePicker oppFrom, oppTo;
        private NumericUpDown oppPages, oppYear, oppMonthFrom, oppMonthTo;
        private CheckBox oppProfileOnly, oppIncludeReview;
        private ComboBox oppDocuments, oppEligibility;
        private Button oppSearch, oppCancel, oppProfileButton, oppVerify, oppOpen, oppMatch,
        oppSave, oppExport, oppSources, oppReload, oppReadDocument, oppDownload, oppCsv,
        oppSaveMarket, oppLoadSavedMarket, oppCurrentMarket;
        private ComexReport oppMarketReport;
        private bool oppShowSavedMarket;
        private UnifiedPartCatalog oppCatalog;
        private PncpReport oppLastReport;
        private PncpQuery oppLastQuery;
        /// <summary>
        /// Because these fields are volatile, the compiler and JIT do not cache reads of them, so a
        /// write on one thread is seen by a later read on another thread.
        /// </summary>
        private volatile bool oppCancelled, oppClosing;
        private bool oppBusy, oppLoading, oppHadAccess;
        private int oppGeneration;
        private EventHandler oppAccessHandler;
        private Timer oppAccessTimer;


        // ---------------- second phase: U.S. federal opportunities ----------------
        internal static Func<OpportunityUsCredentialStore> OpportunityUsCredentialOverride;
        private ComboBox oppSamTypes, oppCensusPartner, oppCensusFlow, oppCensusSavedScopes;
        private TextBox oppSamTitle, oppSamState, oppSamPsc, oppSamNaics, oppSamSolnum;
        private TextBox oppCensusProduct, oppDibbsNsn, oppDibbsCage, oppDibbsReference, oppDibbsNomenclature;
        private NumericUpDown oppSamRequests, oppSamPages, oppCensusYear, oppCensusFrom, oppCensusTo;
        private FlowLayoutPanel oppSamFilters;
        private Control oppUsMarketPanel, oppDibbsPanel;
        private ListView oppCensusResults;
        private Label oppCensusMode, oppUsSetup;
        private Button oppDibbsButton, oppUsKeysButton, oppCensusDownload, oppCensusSave, oppCensusList, oppCensusLoad, oppCensusCurrent;
        private Form oppUsKeysDialog;
        private Form oppUsResearchDialog;
        private SamQuery oppSamQuery;
        private SamReport oppSamReport;
        private CensusReport oppCensusReport, oppCensusSavedReport;
        private bool oppShowSavedCensus,oppUsProfileOnly;
        private int oppUsEligibility;

        private int oppSelectedRegion;
        private int oppSamTypesView;

        private Button partListImageBtn;


        private MainForm.OtherBrandHit listOtherSelected;
        private Button listRfqBtn;
        /// <summary>
        /// A rectangular 5 by 3 array, so every row must have exactly three values: a catalogue
        /// name, a relative path under Resources/Data, and a third text value. GetLength(0) is 5.
        /// </summary>
        private readonly static string[,] PartsListCatalogues = new string[,] {
            { "ALL",       "Resources/Data/ALL.txt",       "42075/3/2026" },
            { "Cummins",   "Resources/Data/Cummins.txt",   "42272/1/2026" },
            { "Hyundai",   "Resources/Data/Hyundai.txt",   "42252/1/2026" },
            { "John Deere","Resources/Data/John Deere.txt","42107/1/2026" },
            { "Perkins",   "Resources/Data/Perkins.txt",   "42285/1/2026" }
        };
        private TabControl finderVariantTabs;
        private RelatedVariantsView finderVariants;
        private PartVariantCatalog variantCatalogue;
        private Data variantData;
        private string variantBundleStamp;

        private PerkinsCatalog perkinsCatalogue;
        private Button invPhoneSnapshot;
        private PictureBox brandMark;
        private Label brandName;
        private Button planButton;

        private CatalogueCacheManager preparedCatalogueManager;
        private CompositePartCatalog activePreparedCatalogue;
        private string activePreparedStamp;
        private Data trialPreparedData;
        private UnifiedPartCatalog trialPreparedCatalogue;
        /// <summary>
        /// Because the field is volatile, each read sees the latest write made by any thread rather
        /// than a cached value.
        /// </summary>
        private volatile bool preparedDisposePending;
        private Button poOnlineRate;
        private int purchaseRateGeneration;
        private TabPage pgPurchasing;
        private PurchaseStore poStore;
        private PurchaseOrder poCurrent;
        private ListView poOrders;
        private DataGridView poLines;
        private TextBox poSupplier, poReference, poCurrency, poFx, poFxSource, poNotes;
        private ComboBox poWarehouse;
        private ComboBox poSupplierCountry;
        private Button poSupplierRegistration;
        private DateTimePicker poDate, poFxDate;
        private Label poTitle, poTotals, poNotice, poFxLabel;
        private FlowLayoutPanel poActions;
        private Button poNew, poSave, poPlace, poReceive, poResume, poCancel, poPrint, poRefresh,
        poHistory, poAdd, poRemove;
        private bool poFilling, poDirty;
        private Button poArchive;
        private CheckBox poShowArchived;
        private ReadabilityInput readabilityInput;
        private Timer readabilityApply;
        private int readabilityTarget;
        private bool readabilityPending;
        private ReadabilityController readability;
        private TextAccessController textAccess;
        private Panel readabilityViewport, readabilityCanvas, readabilityHeader;
        private MenuStrip readabilityMenu;
        private ToolStripMenuItem readabilityFile, readabilityExit, readabilityOptions, readabilityLarger,
            readabilitySmaller, readabilityReset, readabilityPlan, readabilityHelp,
            readabilityGuide, readabilityAbout;
        private ToolStripButton readabilityMinus, readabilityPlus, readabilityResetButton;
        private ToolStripLabel readabilitySize;
        private bool readabilityLayout, readabilityBatch;
        /// <summary>
        /// Null until it is assigned. Calling it while it is null throws NullReferenceException, so
        /// a call through ?.Invoke() is needed wherever it may still be unset.
        /// </summary>
        private Action unifiedCatalogLayout;
        private int readableNeedUsed;

        private int readabilityLaidOut;
        private bool readabilityLanguage;
        private bool fairSplitByUser;
        private bool readabilityCanvasScrolls;
        private bool supplierQuoteRoomWatched;

        private Button sdFinderRequestShortcut;
        private bool sdBuyerEditorDirty;
        private Button fairContactsButton;
        /// <summary>
        /// Static and internal, so one assignment affects every form. The second argument is a
        /// bool-returning callback that is passed to the finder.
        /// </summary>
        internal static Func<FairExhibitor, Func<bool>, FairContactResult> RfqContactFinder;
        /// <summary>
        /// Starts as DialogResult.None, the enum's zero value. Because the field is static, a value
        /// set here persists for the rest of the process.
        /// </summary>
        internal static DialogResult RfqScopeQuietAnswer = DialogResult.None;
        internal static string RfqListQuietFile;
        internal static bool RfqFairContactsOffered;
        private string fairUpdateOutcome;

        /// <summary>
        /// Holds 17 distinct two-character digit strings. Lookups use the default ordinal,
        /// case-sensitive comparer and need an exact match, so "054" or " 54" is not found while
        /// "54" is.
        /// </summary>
        private static readonly HashSet<string> TwoDigitCallingCodes = new HashSet<string>(new[] {
            "54", "55", "57", "58", "60", "61", "62", "63", "64", "65", "66",
            "91", "92", "93", "94", "95", "98"
        });

        /// <summary>
        /// Static and internal. When assigned, it takes one string-keyed dictionary and returns
        /// another, for every form in the process.
        /// </summary>
        internal static Func<Dictionary<string, object>, Dictionary<string, object>> RfqSupplierDeskBuyer;

        private Button btnRfqAdd, btnRfqOpen;
        private RfqStore rfqStore;
        private static readonly Color RfqGreen = Color.FromArgb(0, 130, 60);
        private static readonly Color RfqRed = Color.FromArgb(185, 30, 30);

        private Button finderRequestMissing;
        private bool rfqRecordFailed;
        private bool salesDocumentsReady;
        private bool salesRegistrationLoading;
        private bool sDocumentLanguageExplicit;
        private ComboBox sRegistrationCountry;
        private ComboBox sDocumentLanguage;
        private Button sRegistrationEdit, sCopyDocument, sDocumentDetails;
        private Label sDocumentHelp, sRegistrationCountryLabel, sCountryDocumentHelp, sDocumentLanguageLabel;
        private ToolTip salesDocumentTips;
        private Button salesEditLine, salesShare;
        private ToolStripMenuItem sharedRecordPublish;
        private ToolStripMenuItem sharedRecordOpen;
        private Button invBarcodeLabelsB;
        private Button invPhoneStocktakeB;
        private Button invScanBatchB;
        private Label invScanHint;
        private ListBox sdBuyerList;
        private TextBox sdBuyerTitle, sdBuyerCompany, sdBuyerContact, sdBuyerDestination,
            sdBuyerNotes, sdInviteLabel, sdBuyerMessage, sdBuyerConversation;
        private DataGridView sdBuyerLines, sdInvitations, sdComparison;
        private DateTimePicker sdBuyerDeadline;
        private Button sdPublish, sdSaveLocal;
        private Label sdBuyerPublic;
        /// <summary>
        /// Field names in a fixed order. Four of them (reference, description, unit and quantity)
        /// also appear in SdQuoteFields, while brand appears only here.
        /// </summary>
        private static readonly string[] SdLineFields = {
            "brand", "reference", "description", "unit", "quantity"
        };
        private Label sdWorkspacePreference;
        private Dictionary<string, object> sdQuoteBusinessProfile;
        private bool sdBuyerProfileChanged;
        private bool sdQuoteProfilePresent;
        private DataGridView sdQuoteRequests;

        #pragma warning disable CS0414
        #pragma warning restore CS0414
        private bool sdOffersLoading;
        private ListBox sdConnections;
        private TextBox sdJoinCode, sdRequested;
        private TextBox sdQuoteCompany, sdQuoteContact, sdQuoteCurrency, sdQuoteReference,
                        sdQuoteDelivery, sdQuoteNotes, sdSupplierMessage,
                        sdSupplierConversation;
        private DataGridView sdQuoteLines, sdQuoteHistory;
        private CheckBox sdAcknowledge;
        private DateTimePicker sdQuoteValidity;
        private Button sdSubmit;
        private Dictionary<string, object> sdSupplierView;
        private object sdShownRevision, sdEditingRevision;
        /// <summary>
        /// Ten field names in a fixed order. The readonly keyword fixes only the array reference,
        /// so its elements could still be replaced.
        /// </summary>
        private static readonly string[] SdQuoteFields = {
            "reference", "manufacturer", "offeredReference", "description", "unit",
            "quantity", "unitPrice", "availability", "leadTime", "remarks"
        };
        private Label sdBuyerClockHeader, sdSupplierClockHeader;
        private Button sdBuyerTimeZoneButton, sdSupplierTimeZoneButton;

        private Timer sdChatClockTimer;

        private bool sdBuyerTimeZonesSupported;

        private bool sdSupplierTimeZonesSupported;
        private TabPage pgSupplierDesk;

        private TabPage sdBuyingPage, sdSupplyingPage;
        private Label sdStatus;
        private bool sdBusy, sdLoading;


        private ToolStripMenuItem supportContact, supportBug, supportTour, supportIllustrated;
        private TabPage lcTabTrack;

        private ComboBox tkLine, tkPod, tkRateCur, tkPodCountry;

        private TextBox tkMaster, tkHouse, tkBooking, tkAwbBox, tkFwd, tkPolBox, tkVesselBox,
            tkVoyage, tkImoBox, tkDemDays, tkDetDays, tkStoDays, tkDemRate, tkDetRate,
            tkStoRate, tkSource;
        private Label tkLLine, tkGuess, tkLMaster, tkLHouse, tkLBooking, tkLAwb, tkLFwd, tkLPol,
            tkLPod, tkLVessel, tkLDem, tkLDet, tkLSto, tkLDays, tkLRate, tkLSource, tkLPlan,
            tkLAct, tkEtaLabel, tkStatus;
        private Button tkConfirmB, tkTrackB, tkVesselB, tkPortB, tkPodPickB, tkAddBoxB, tkPasteB,
            tkDelBoxB;
        private LinkLabel tkWhoB;
        private CheckBox tkCombinedC, tkFirstDayC, tkClosedC;
        private Panel tkFree;
        private Label tkLFree;
        private DataGridView tkBoxes, tkSteps;
        private DateTimePicker tkPlanD, tkActD;
        private bool tkBusy;
        private byte[] lcSavedTrack;

        /// <summary>
        /// Static, so once it is set it stays set for every form until the process exits.
        /// </summary>
        private static bool tkXpNoted;
        private Font tkItalic;
        private Panel tkBody;
        private TableLayoutPanel tkHead, tkMid, tkFreeTable;
        private FlowLayoutPanel tkActs, tkBoxBar, tkPickBar, tkRules;
        private Panel tkTop, tkLeft, tkRight;
        private bool tkStacked;

        private ListView trList;
        private CheckBox trShowDone;
        private ComboBox trLine;
        private TextBox trSearch, trQuick;
        private Label trLLine, trLSearch, trStatus, trLQuick, trQuickHint, trEmpty;
        private Button trRefresh, trOpen, trTrack, trCopy, trClose, trQuickB;
        /// <summary>
        /// The tracking list starts at column index 4, with trSortDesc set to true, so the initial
        /// order is descending on that column.
        /// </summary>
        private int trSortCol = 4;
        private bool trSortDesc = true;
        private List<Shipment> trAll;
        private bool tkFitting;
        private bool tkRelayoutPosted, trShowing, trQuickResult, trFitting;

        private Label fairSupplierRoleLabel, fairEvidenceScopeLabel;
        private Button fairMoreFiltersButton;
        private Control fairAdvancedFilters;
        /// <summary>
        /// A nullable bool, so a state with no value at all is kept distinct from false.
        /// </summary>
        private bool? fairTourAdvancedOriginal;
        private TabPage pgFairs;
        private bool fairOpened;
        private FairCatalogState fairCatalogState;
        private bool fairSelectingEdition;
        private EventHandler fairPlanChanged;
        private Timer fairAutomaticTimer;
        private Label fairEditionLabel, fairEditionSummary;
        private Label fairCatalogStatus;
        private Label fairTitle,fairBrandLabel,fairCustomLabel,fairCountryLabel,            fairCategoryLabel,fairFromLabel,fairToLabel;

        private Button salesIncomingOrder, salesFutureOrders, salesShippingLabels;
        private TrialLookupPace trialLookupPace;
        private string trialLookupOwner;
        private ToolStripMenuItem trialCompanyMenu;
        private Button vaultPrevious, vaultNext;
        private FinderDetailRecord pagingRecord;
        private int vaultPage;
        private bool vaultLoading, vaultFormShown;
        private CatalogueDownloader vaultReader;
        private string vaultOpening;
        private int vaultEpoch;

        private Button unifiedCatalogButton;

        private Label unifiedCatalogHint;
        private int abandonedPreparations;

        private Panel volvoPanel;
        private TextBox volvoQuery, volvoDetails;
        private ComboBox volvoScope, volvoSources;
        private CheckBox volvoCandidates, volvoLocalUse;
        private ListView volvoResults;
        private Label volvoSummary, volvoNote;
        private Button volvoOpenSource, volvoImport;
        private UnifiedPartCatalog volvoSearchCatalog;

        private ComboBox whInventory, whSales;
        private Label whInventoryLabel, whSalesLabel;
        private Button whManageButton;
        private bool whFilling;
        private Data pendingFinderData;
        private MenuStrip workspaceBar;
        private ToolStripMenuItem workspaceHome;
        private ToolStripLabel workspaceTitle;
        private FlowLayoutPanel workspaceTourChoices;
        private bool refreshingWorkspaceNavigation;

        /// <summary>
        /// Binds the Win32 GetWindowLong export from user32. The first argument is a window handle,
        /// and index selects which 32-bit window value is returned, such as the style bits. The
        /// result is a plain int, so flag values are read bitwise.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr h, int index);

    }
}
