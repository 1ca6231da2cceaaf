/*
 * Nested helper types for MainForm. ModuleTourBuilder walks a module tab's control tree in reading
 * order. Each control with a description, and each tab page it can open, becomes a spotlight step
 * whose callbacks check access, prepare the control and measure where to highlight. Controls that
 * still need a description are recorded, and Build stores that list and the step count on the
 * form. The other types are small holders: choice wrappers whose ToString gives the caption, UI
 * state records, a plan notice panel, a disposable group of catalogs and a workspace route test.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor {
    public partial class MainForm : Form {
        private sealed partial class ModuleTourBuilder {
            /// <summary>
            /// Adds one step per call; tabHeader is non-null only for a page's own header step. The
            /// TabPage chain is gathered innermost first into a stack, so ToArray yields it
            /// outermost first. For example, a target on page B inside a TabControl on page A
            /// pushes B then A and gives [A, B].
            /// </summary>
            private void AddStep(Control target, Description description, TabPage tabHeader) {
                var captured = target;
                var page = tabHeader; // null except for a tab's own header step
                var path = new Stack<TabPage>();
                for (Control owner = target; owner != null; owner = owner.Parent)
                    if (owner is TabPage ownedPage) path.Push(ownedPage);
                var requiredPath = path.ToArray();
                // Ids run from "module-0" because Count is read before this Add.
                steps.Add(new SpotlightStep {
                    Id = "module-" + steps.Count, Title = Title(target, description), Text = description.Body,
                    Allowed = () => TargetAllowed(captured, requiredPath),
                    Prepare = () => {
                        // Access is checked again when the step is shown, so a step whose access
                        // was lost after Build throws instead of revealing the control.
                        if (!TargetAllowed(captured, requiredPath)) throw new UnauthorizedAccessException();
                        form.TourPrepareModuleControl(captured, module, requiredPath);
                    },
                    Bounds = () => page != null
                        ? form.TourTabBounds((TabControl)page.Parent, page)
                        : form.TourControlBounds(captured)
                });
            }
            private void Walk(Control parent) {
                // A disposed or hidden control is skipped along with its whole subtree.
                if (parent.IsDisposed || !parent.Visible) return;
                // A blank label collapsed to under two pixels in either direction is separator filler.
                bool emptySeparator = parent is Label && !(parent is LinkLabel) && string.IsNullOrWhiteSpace(parent.Text)
                    && (parent.ClientSize.Width < 2 || parent.ClientSize.Height < 2);
                // An empty separator label never gets a step of its own.
                var description = Find(parent);
                if (description != null && !emptySeparator) AddStep(parent, description, null);
                else if (NeedsDescription(parent)) missing.Add(DescribeControl(parent));
                // A control that needs a description is treated as a leaf whether or not it had
                // one, so its children are never walked.
                if (NeedsDescription(parent)) return;
                if (parent is TabControl tabs) {
                    // The current tab is kept so it can be restored after every page has been
                    // visited. Without a handle there may be no selection, so the first page
                    // stands in.
                    var selected = tabs.SelectedTab ?? (!tabs.IsHandleCreated && tabs.TabPages.Count > 0 ? tabs.TabPages[0] : null);
                    // The pages are copied first so that prepare callbacks can change the
                    // collection without breaking the loop.
                    foreach (TabPage page in tabs.TabPages.Cast<TabPage>().ToArray()) {
                        if (!PageAllowed(page)) continue;
                        // Each allowed page is selected before its children are walked, so they
                        // are laid out and visible. A registered setup action runs once per visit,
                        // and the form then records the page's tabs and scroll positions.
                        tabs.SelectedTab = page;
                        if (setup.TryGetValue(page, out var prepare) && prepare != null) {
                            prepare();
                            form.RememberTourTabs(page);
                            form.RememberFinderTourScrolls(page);
                        }
                        // A page that is still not visible after being selected adds neither a
                        // header step nor child steps.
                        if (!page.Visible) continue;
                        // With no description, the page's own text becomes the title and a generic
                        // body is supplied in five languages.
                        var pageDescription = Find(page) ?? Copy(page.Text, "This view contains the fields and records explained in the following tips.", "Cette vue contient les champs et données expliqués dans les conseils suivants.", "Esta vista contiene los campos y registros explicados en los siguientes consejos.", "Diese Ansicht enthält die Felder und Datensätze, die in den nächsten Tipps erklärt werden.", "此视图包含接下来提示中说明的字段和记录。");
                        AddStep(page, pageDescription, page);
                        // Children are visited top to bottom, then left to right. For example, a
                        // control at (Top 10, Left 200) comes before one at (Top 40, Left 0).
                        foreach (Control child in page.Controls.Cast<Control>().OrderBy(c => c.Top).ThenBy(c => c.Left).ToArray())
                            Walk(child);
                    }
                    // The earlier selection is restored only if that page still exists in this
                    // TabControl.
                    if (selected != null && !selected.IsDisposed && tabs.TabPages.Contains(selected)) tabs.SelectedTab = selected;
                } else {
                    // Non-tab containers recurse in the same top-then-left order.
                    foreach (Control child in parent.Controls.Cast<Control>().OrderBy(c => c.Top).ThenBy(c => c.Left).ToArray())
                        Walk(child);
                }
            }
            /// <summary>
            /// Builds the line stored for a control that lacks a description. Reflection finds the
            /// MainForm instance field that holds this exact control, if any. The result is "type |
            /// field | name | text", where the text appears only for buttons and link labels after
            /// Clean. A button held in field saveButton and named save gives "Button | saveButton |
            /// save | " followed by its cleaned text.
            /// </summary>
            private string DescribeControl(Control c) {
                var field = typeof(MainForm).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    .FirstOrDefault(f => typeof(Control).IsAssignableFrom(f.FieldType) && ReferenceEquals(f.GetValue(form), c));
                return c.GetType().Name + " | " + (field == null ? "" : field.Name) + " | " + c.Name + " | " +
                    (c is ButtonBase || c is LinkLabel ? Clean(c.Text) : "");
            }
            /// <summary>
            /// Selects the module tab and calls TourSetDisplay(false) before walking, all inside
            /// the form's navigation wrapper. The missing list and the step count are then stored
            /// per module, and the same steps list is returned.
            /// </summary>
            internal IList<SpotlightStep> Build() {
                form.TourWithNavigation(() => {
                    form.mainTabs.SelectedTab = module;
                    form.TourSetDisplay(false); Walk(module);
                });
                form.moduleTourMissing[module] = missing;
                form.moduleTourCoverage[module] = steps.Count;
                return steps;
            }
            /// <summary>
            /// Title and body text for one step.
            /// </summary>
            private sealed class Description {
                internal string Title;
                internal string Body;
            }
        }
        /// <summary>
        /// Wraps a Eurostat snapshot for a list control.
        /// </summary>
        private sealed class OpportunityEurostatChoice {
            internal readonly EurostatSnapshot Snapshot;
            internal OpportunityEurostatChoice(EurostatSnapshot value) { Snapshot = value; }
            /// <summary>
            /// Months are zero-padded, so months 1 and 6 show as "01–06", followed by value and
            /// cell counts and the revision.
            /// </summary>
            public override string ToString() {
                var q = Snapshot.Query;
                return q.Reporter + " / " + q.Partner + " / " + q.Product + " · " + q.Year + "-" +
                       q.FromMonth.ToString("00") + "–" + q.ToMonth.ToString("00") + " · " +
                       Snapshot.ValueCount + " values / " + Snapshot.ObservationCount + " cells · " + Snapshot.Revision;
            }
        }
        /// <summary>
        /// Defaults span 30 days before to 30 days after today, with 3 pages, eligibility 0 and
        /// review included. Views always holds exactly two snapshot slots.
        /// </summary>
        private sealed class OpportunityNationalUiState {
            internal DateTime From = DateTime.Today.AddDays(-30), To = DateTime.Today.AddDays(30);
            internal string Keywords = "", Country = "";
            internal int Pages = 3, Eligibility = 0;
            internal bool IncludeReview = true, ProfileOnly = false;
            internal readonly OpportunityNationalUiSnapshot[] Views = { new OpportunityNationalUiSnapshot(), new OpportunityNationalUiSnapshot() };
        }
        /// <summary>
        /// State for one view slot: last query, report, notices, time of last success and an
        /// unavailability flag.
        /// </summary>
        private sealed class OpportunityNationalUiSnapshot {
            internal OpportunityNationalQuery Query;
            internal OpportunityNationalReport Report;
            internal List<OpportunityNotice> Notices = new List<OpportunityNotice>();
            internal DateTime LastSuccess;
            internal bool Unavailable;
        }
        private sealed class OpportunityNationalSourceChoice {
            internal readonly IOpportunityNationalSource Source;
            internal OpportunityNationalSourceChoice(IOpportunityNationalSource source) { Source = source; }
            /// <summary>
            /// Known source ids map to fixed captions, and any other id uses Source.Country. The
            /// country is prefixed unless the name already starts with it (ignoring case) or the id
            /// is wb-procurement. For example, id fr-boamp with name "Tenders" gives "France ·
            /// Tenders".
            /// </summary>
            public override string ToString() {
                string country;
                switch (Source.Id) {
                case "uk-fts": country = "United Kingdom"; break;
                case "fr-boamp": country = "France"; break;
                case "za-etender": country = "South Africa"; break;
                case "co-secop2": country = "Colombia"; break;
                case "uy-arce": country = "Uruguay"; break;
                case "ua-prozorro": country = "Ukraine"; break;
                case "ca-canadabuys": country = "Canada · federal"; break;
                case "wb-procurement": country = "World Bank · financed projects"; break;
                case "ec-sercop": country = "Ecuador"; break;
                case "es-pcsp": country = "Spain"; break;
                default: country = Source.Country; break;
                }
                return Source.Name.StartsWith(country, StringComparison.OrdinalIgnoreCase) || Source.Id == "wb-procurement"
                    ? Source.Name : country + " · " + Source.Name;
            }
        }
        /// <summary>
        /// The list caption is the document title.
        /// </summary>
        private sealed class OpportunityDocumentChoice {
            internal readonly OpportunityDocument Document;
            internal OpportunityDocumentChoice(OpportunityDocument document) { Document = document; }
            public override string ToString() { return Document.Title; }
        }
        private sealed class OpportunityCensusChoice {
            internal readonly CensusSnapshot Snapshot;
            internal OpportunityCensusChoice(CensusSnapshot value) { Snapshot = value; }
            /// <summary>
            /// Unlike the Eurostat caption, months are not padded, so months 1 and 6 show as "1–6".
            /// </summary>
            public override string ToString() {
                var q = Snapshot.Query;
                return q.Product + " / " + q.Partner + " / " + q.Flow + " · " + q.Year + "-" + q.FromMonth + "–" + q.ToMonth +
                    " · " + Snapshot.ValueCount + " values / " + Snapshot.ObservationCount + " cells · " + Snapshot.Revision;
            }
        }
        /// <summary>
        /// Defaults are LegacyPart -1 and MatchesOnInputLine 1.
        /// </summary>
        internal sealed class OtherBrandHit {
            internal string Selector;
            internal BrandFinderSession Session;
            internal string Brand = "", Number = "", Name = "";
            internal CatalogPart Part;
            internal int LegacyPart = -1;
            internal int MatchesOnInputLine = 1;
        }
        internal sealed class OtherBrandSource { internal string Selector; internal BrandFinderSession Session; }
        /// <summary>
        /// Qty defaults to 1.
        /// </summary>
        private sealed class ListRequestLine {
            internal string Brand = "", Reference = "", Name = "";
            internal decimal Qty = 1;
            internal bool Typed;
            internal bool Several;
        }
        /// <summary>
        /// Panel shown in place of a feature the current plan does not include.
        /// </summary>
        private sealed class PlanFeatureNotice : TableLayoutPanel {
            internal readonly string Feature;
            internal readonly Label Caption;
            internal readonly Button Upgrade;
            /// <summary>
            /// Builds a one-column, two-row auto-sized panel docked at the top, with the caption
            /// above the button. The button calls navigate, and every resize re-fits the caption.
            /// The constructor ends with RefreshAccess so text and visibility are set from the
            /// start.
            /// </summary>
            internal PlanFeatureNotice(string feature, Action navigate) {
                Feature = feature;
                Name = "planNotice-" + feature;
                Dock = DockStyle.Top; ColumnCount = 1; RowCount = 2; AutoSize = true;
                AutoSizeMode = AutoSizeMode.GrowAndShrink; Padding = new Padding(12,8,12,8); Margin = new Padding(0);
                ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                RowStyles.Add(new RowStyle(SizeType.AutoSize)); RowStyles.Add(new RowStyle(SizeType.AutoSize));
                Caption = new Label{ Name = "planExplanation-" + feature, AutoSize = true, Dock = DockStyle.Fill,
                    Margin = new Padding(0,0,0,5), UseMnemonic = false };
                Upgrade = new Button{ Name = "planUpgrade-" + feature, AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(100,28),
                    Padding = new Padding(8,3,8,3), UseMnemonic = false, Margin = new Padding(0) };
                Upgrade.Click += (s,e) => navigate();
                Controls.Add(Caption, 0, 0); Controls.Add(Upgrade, 0, 1);
                SizeChanged += (s,e) => FitExplanation();
                RefreshAccess();
            }
            /// <summary>
            /// Can be called again whenever the plan changes; a disposed panel is left alone.
            /// </summary>
            internal void RefreshAccess() {
                if (IsDisposed) return;
                // The "hotels" feature is checked through FairHotels, and every other feature
                // through PlanAccess.
                bool allowed = Feature == "hotels" ? FairHotels.HasPlanAccess : PlanAccess.Has(Feature);
                string context = MainForm.PlanNoticeContext(Feature);
                // A non-empty context is prefixed and followed by ". ". The message receives the
                // feature's tier and the current plan name.
                Caption.Text = (context == "" ? "" : context + ". ") + string.Format(
                    MainForm.PlanText("{0} includes this feature. Current plan: {1}. Upgrade or manage your licence to restore access. Saved records are preserved.",
                        "{0} inclut cette fonction. Offre actuelle : {1}. Changez d'offre ou gérez votre licence pour rétablir l'accès. Les données enregistrées sont conservées.",
                        "{0} incluye esta función. Plan actual: {1}. Mejore el plan o gestione su licencia para recuperar el acceso. Se conservan los datos guardados.",
                        "Diese Funktion ist in {0} enthalten. Aktueller Tarif: {1}. Tarif erweitern oder Lizenz verwalten, um den Zugriff wiederherzustellen. Gespeicherte Daten bleiben erhalten.",
                        "{0} 套餐提供此功能。当前套餐：{1}。升级套餐或管理许可证以恢复访问。已保存的记录会保留。"),
                    MainForm.PlanFeatureTier(Feature), MainForm.PlanCurrentName());
                // The button reads as an upgrade while a plan is active, and as licence management
                // otherwise.
                Upgrade.Text = PlanAccess.IsActive ? MainForm.PlanUpgradeText() : MainForm.PlanManageText();
                Upgrade.Enabled = true;
                // The panel shows only while access is missing.
                FitExplanation(); Visible = !allowed;
            }
            /// <summary>
            /// Caps the caption width so it wraps; a maximum height of 0 leaves height unbounded.
            /// For example, a 600-pixel panel with 12+12 padding gives 576. Inside a 500-pixel form
            /// with no readability viewport, the cap is 500-24-24 = 452. The result never drops
            /// below 100.
            /// </summary>
            private void FitExplanation() {
                int width = ClientSize.Width - Padding.Horizontal;
                Form owner = FindForm();
                if (owner is MainForm main && main.readabilityViewport != null)
                    width = Math.Min(width, main.readabilityViewport.ClientSize.Width - Padding.Horizontal - 24);
                else if (owner != null)
                    width = Math.Min(width, owner.ClientSize.Width - Padding.Horizontal - 24);
                Caption.MaximumSize = new Size(Math.Max(100, width), 0);
            }
        }
        private sealed class PlanDestination {
            internal string Feature;
            internal bool Released;
            internal object Target;
            /// <summary>
            /// Same rule as the notice, plus a null feature, which only requires an active plan.
            /// </summary>
            internal bool Available { get {
                if (Feature == "hotels") return FairHotels.HasPlanAccess;
                return Feature == null ? PlanAccess.IsActive : PlanAccess.Has(Feature);
            } }
        }
        private sealed class PreparedBrand {
            internal string Stamp;
            internal BrandFinderSession Session;
        }
        /// <summary>
        /// Dispose releases each catalog that was set, so any field may stay null.
        /// </summary>
        private sealed class PreparedPacks : IDisposable {
            internal CaterpillarCatalog Cat;
            internal BoschCatalog Bosch;
            internal PerkinsCatalog Perkins;
            internal HyundaiCatalog Hyundai;
            internal VerifiedReplacementClaims Claims;
            public void Dispose() {
                if (Cat != null) Cat.Dispose(); if (Bosch != null) Bosch.Dispose();
                if (Perkins != null) Perkins.Dispose(); if (Hyundai != null) Hyundai.Dispose();
                if (Claims != null) Claims.Dispose();
            }
        }
        private sealed class RfqSendView {
            public ListView List;
            public TextBox Brand, Subject, Body;
            public ComboBox Type, Language;
            public CheckBox OnlyEmail, Excel, QuoteLink;
            public Label From, Summary, PreviewLabel;
            public Button Send, Chat, Close, Cancel; public ProgressBar Progress;
            /// <summary>
            /// Ticked keys are compared ordinally; Results uses the default string comparer.
            /// </summary>
            public HashSet<string> Ticked = new HashSet<string>(StringComparer.Ordinal);
            public Dictionary<string, string> Results = new Dictionary<string, string>();
            public bool Filling, Busy, Cancelled, Ready, Confirming;
            public List<Control> Locked = new List<Control>();
        }
        private sealed class SdRecord { internal string Name; internal bool Local; internal Dictionary<string, object> Data;
            /// <summary>
            /// Uses the nested "enquiry" object when it has entries and falls back to Data itself.
            /// Local records are prefixed with "[local] ".
            /// </summary>
            public override string ToString() { var e = MainForm.SdObj(Data, "enquiry"); if (e.Count == 0) e = Data; return (Local ? "[local] " : "") + MainForm.SdText(e, "title") + " · " + MainForm.SdText(e, "state"); } }
        private sealed class SdGuard { internal Control Control; internal bool Buyer, Write, SupplierScope; }
        private sealed class SdDateState { internal string Original; internal DateTime Display; internal bool Checked; }
        /// <summary>
        /// Its ToString is the line text.
        /// </summary>
        private class IssueLine {
            public int Clock;
            public override string ToString() { return Text; }
            public string Text = "";
        }
        private sealed class FairFilterChoice {
            public string Value, Caption;
            public override string ToString() { return Caption; }
        }
        private sealed class FairIndexedResults {
            public List<FairResult> Rows;
            public List<FairSavedSupplier> Saved;
            public int Editions, Incomplete;
        }
        private sealed class FairLiveUpdate {
            public int Completed, Total;
            public List<FairResult> Results;
        }
        private sealed class FairEditionChoice {
            public FairEdition Edition;
            public FairCatalogEntry Entry;
            public string Caption;
            public override string ToString() { return Caption; }
        }
        private sealed class VolvoSourceChoice {
            internal string Url, Label;
            public override string ToString() { return Label; }
        }
        private sealed class WarehouseChoice {
            internal string Id, Name;
            public override string ToString() { return Name; }
        }
        private sealed class WorkspaceRoute {
            internal TabPage Main, Leaf;
            internal ToolStripMenuItem Item;
            /// <summary>
            /// True when Main is the selected top tab and Leaf is either Main itself or the
            /// selected page of its parent TabControl. That second case casts Leaf.Parent.
            /// </summary>
            internal bool Selected(TabControl tabs) {
                return tabs.SelectedTab == Main &&
                    (Leaf == Main || ((TabControl)Leaf.Parent).SelectedTab == Leaf);
            }
        }
    }
}
