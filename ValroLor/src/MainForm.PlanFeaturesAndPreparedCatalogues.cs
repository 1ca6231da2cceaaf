/*
 * Shows a modal dialog that lists each plan module with the tier that includes it and its current
 * status, and lets the user open the module or go to plan management. It also manages the cached
 * catalogue state used for part searches: a lazily created cache manager, packs loaded once per
 * key, a shared catalogue reused while its stamp still matches, and a trial catalogue tied to one
 * Data instance. preparedCatalogueGate guards the pack cache and disposal, and preparedStateGate
 * guards the catalogue and session fields. Code that takes both locks takes the gate first.
 * Disposal requested while another thread holds the gate is deferred through
 * preparedDisposePending and finished by that thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds a new dialog on every call and disposes it when ShowDialog returns. The add
        /// lambda fills the rows, refresh recomputes every status and the Open button, and navigate
        /// acts on the selected row.
        /// </summary>
        void ShowPlanFeatures() {
            using (var f = new Form { Text = PlanText("Plan & features", "Offre et fonctions", "Plan y funciones", "Tarif und Funktionen", "套餐与功能"), Icon = Icon, Width = 850, Height = 650,
                MinimumSize = new Size(740, 500), Font = Font, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false }) {
                Label title = new Label { Dock = DockStyle.Top, Height = 42, Padding = new Padding(12, 8, 8, 0), ForeColor = Color.Navy,
                    Font = new Font(Font.FontFamily, 11f, FontStyle.Bold), UseMnemonic = false,
                    Text = "Fernhill Tools · " + PlanCurrentName() };
                Label help = new Label { Dock = DockStyle.Top, Height = 58, Padding = new Padding(12, 2, 12, 0),
                    Text = PlanText("Choose a module below and click Open. Existing subscribers retain their previously released modules. Items marked In development are not yet available.", "Sélectionnez un module puis Ouvrir. Les abonnés existants conservent leurs modules déjà livrés. Les éléments En développement ne sont pas encore disponibles.", "Seleccione un módulo y pulse Abrir. Los suscriptores existentes conservan los módulos publicados. En desarrollo indica funciones todavía no disponibles.", "Modul auswählen und Öffnen klicken. Bestehende Abonnenten behalten bisherige Module. Funktionen mit In Entwicklung sind noch nicht verfügbar.", "选择模块后点击打开。现有订阅者保留此前提供的模块。标为开发中的功能尚未推出。") };
                // Stays empty until refresh runs, and stays empty whenever PlanAccess.Current is
                // null.
                Label allowances = TextAccessController.Content(new Label { Name = "planAllowances", Dock = DockStyle.Top, Height = 76,
                    Padding = new Padding(12, 4, 12, 4), UseMnemonic = false });
                // MultiSelect is off, so refresh and navigate only ever need SelectedItems[0].
                ListView list = new ListView { Name = "planFeatureList", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
                list.Columns.Add(PlanText("Module", "Module", "Módulo", "Modul", "模块"), 300);
                list.Columns.Add(PlanText("Included from", "Inclus dès", "Incluido desde", "Enthalten ab", "起始套餐"), 175);
                list.Columns.Add(PlanText("Status", "État", "Estado", "Status", "状态"), 265);
                string ready = PlanText("Available", "Disponible", "Disponible", "Verfügbar", "可用");
                string upgrade = PlanText("Plan upgrade required", "Offre supérieure requise", "Requiere un plan superior", "Höherer Tarif erforderlich", "需要升级套餐");
                string planned = PlanText("In development", "En développement", "En desarrollo", "In Entwicklung", "开发中");
                string verify = PlanText("Licence verification required", "Vérification de licence requise", "Verificación de licencia requerida", "Lizenzprüfung erforderlich", "需要验证许可证");
                // Each row is keyed by its feature name, and its Tag holds a PlanDestination whose
                // Target is either a TabPage or an Action. The status chosen here comes only from
                // PlanAccess.Has; refresh later overwrites it using destination.Available and
                // PlanAccess.IsActive.
                Action<string, string, string, TabPage, bool> add = (name, feature, tier, page, released) => {
                    ListViewItem item = new ListViewItem(new[] { name, tier, released ? (PlanAccess.Has(feature) ? ready : upgrade) : planned });
                    item.Name = feature;
                    item.Tag = new PlanDestination { Feature = feature, Released = released, Target = page };
                    list.Items.Add(item);
                };
                add(PlanText("Parts & cross-references", "Pièces et équivalences", "Piezas y referencias", "Teile und Referenzen", "零件与交叉参考"), "parts", "Essentials", pgFinder, true);
                add(PlanText("Inventory", "Stock", "Inventario", "Lagerbestand", "库存"), "stock", "Essentials", pgInv, true);
                add(PlanText("Quotations, invoices & delivery notes", "Devis, factures et bons de livraison", "Presupuestos, facturas y albaranes", "Angebote, Rechnungen und Lieferscheine", "报价、发票与送货单"), "sales", "Essentials", pgSales, true);
                add(PlanText("Sales reports", "Rapports de vente", "Informes de ventas", "Verkaufsberichte", "销售报表"), "sales", "Essentials", pgRep, true);
                // The "sales" key is already used by the quotations row, so the row just added
                // (always the last item) is renamed to keep item names distinct. The supplier desk
                // and local employee rows below are renamed for the same reason.
                list.Items[list.Items.Count - 1].Name = "sales-reports";
                add(PlanText("Customer accounts", "Comptes clients", "Cuentas de clientes", "Kundenkonten", "客户账户"), "customers", "Essentials", pgClients, true);
                add(PlanText("Landed cost", "Coût rendu", "Coste de importación", "Einstandskosten", "到岸成本"), "landed", "Professional", pgLanded, true);
                // HS codes and Imports open the same landed-cost page; only the feature key used
                // for the availability check differs.
                add(PlanText("HS codes", "Codes SH", "Códigos SA", "HS-Codes", "HS编码"), "hs", "Professional", pgLanded, true);
                add(PlanText("Imports", "Imports", "Importaciones", "Importe", "进口"), "imports", "Professional", pgLanded, true);
                add(PlanText("Shipment tracking", "Suivi des expéditions", "Seguimiento de envíos", "Sendungsverfolgung", "货运跟踪"), "shipments", "Professional", pgTransit, true);
                add(PlanText("Trade fairs & exhibitors", "Salons et exposants", "Ferias y expositores", "Messen und Aussteller", "展会与参展商"), "tradefairs", "Professional", pgFairs, true);
                PlanDestination fairDestination = (PlanDestination)list.Items[list.Items.Count - 1].Tag;
                // Replaces the TabPage target with an Action so the inner exhibitors tab is also
                // selected. navigate closes the dialog only for TabPage targets, so this row
                // leaves the dialog open.
                fairDestination.Target = new Action(() => { mainTabs.SelectedTab = pgFairs; fairWorkspaceTabs.SelectedTab = fairExhibitorsPage; });
                add(PlanText("Hotel search & reservations · stays paid separately", "Recherche et réservation d’hôtels · séjour payé séparément", "Hoteles y reservas · alojamiento pagado aparte", "Hotelsuche und Buchung · Aufenthalt separat bezahlt", "酒店搜索与预订 · 住宿另行付费"), "hotels", "Essentials", pgFairs, true);
                PlanDestination hotelDestination = (PlanDestination)list.Items[list.Items.Count - 1].Tag;
                // The hotels row also points at the fairs page, but selects the hotels tab inside
                // it.
                hotelDestination.Target = new Action(() => { mainTabs.SelectedTab = pgFairs; fairWorkspaceTabs.SelectedTab = fairHotelsPage; });
                add(PlanText("Purchase orders & partial receipts", "Commandes d'achat et réceptions partielles", "Pedidos y recepciones parciales", "Bestellungen und Teillieferungen", "采购订单与部分收货"), "purchasing", "Professional", pgPurchasing, true);
                add(PlanText("Supplier Desk · Buying", "Espace fournisseurs · Achats", "Proveedores · Compras", "Lieferanten · Einkauf", "供应商工作台 · 采购"), "purchasing", "Professional", pgSupplierDesk, true);
                list.Items[list.Items.Count - 1].Name = "supplier-desk-buying";
                PlanDestination buyingDesk = (PlanDestination)list.Items[list.Items.Count - 1].Tag;
                // Selects the supplier desk page first, then switches the TabControl that contains
                // the buying page to that page.
                buyingDesk.Target = new Action(() => { mainTabs.SelectedTab = pgSupplierDesk; sdBuyingPage.Parent.Select(); (sdBuyingPage.Parent as TabControl).SelectedTab = sdBuyingPage; });
                add(PlanText("Supplier Desk · Supplying", "Espace fournisseurs · Offres", "Proveedores · Ofertas", "Lieferanten · Angebote", "供应商工作台 · 供应"), "sales", "Essentials", pgSupplierDesk, true);
                list.Items[list.Items.Count - 1].Name = "supplier-desk-supplying";
                PlanDestination supplyingDesk = (PlanDestination)list.Items[list.Items.Count - 1].Tag;
                supplyingDesk.Target = new Action(() => { mainTabs.SelectedTab = pgSupplierDesk; (sdSupplyingPage.Parent as TabControl).SelectedTab = sdSupplyingPage; });
                add(PlanText("Multiple warehouses & transfers", "Multi-dépôts et transferts", "Almacenes y transferencias", "Mehrere Lager und Umlagerungen", "多仓库与调拨"), "warehouses", "Professional", pgInv, true);
                add(PlanText("Multi-currency customer ledger", "Comptes clients multidevises", "Libro de clientes multidivisa", "Mehrwährungskonten", "多币种客户账簿"), "multicurrency", "Professional", pgCurrency, true);
                add(PlanText("Smart Opportunities · Brazil, Europe & US", "Opportunités · Brésil, Europe et États-Unis", "Oportunidades · Brasil, Europa y EE. UU.", "Geschäftschancen · Brasilien, Europa und USA", "智能商机 · 巴西、欧洲与美国"), "opportunities", "Business", pgOpportunities, true);
                // The Target starts as null here and is set two lines below when the whole Tag is
                // replaced.
                add(PlanText("Local employee profiles & fixed roles", "Employés locaux et rôles fixes", "Empleados locales y roles fijos", "Lokale Mitarbeiter und feste Rollen", "本地员工与固定角色"), "customers", "Essentials · 2 / 5 / 15", null, true);
                list.Items[list.Items.Count - 1].Name = "local-employees";
                // The new Tag has no Feature, so this row's availability no longer depends on the
                // "customers" key passed to add, and it opens employee management as an Action.
                list.Items[list.Items.Count - 1].Tag = new PlanDestination { Feature = null, Released = true, Target = new Action(ShowEmployeeManagement) };
                // Released is false, so this row always shows "In development". refresh keeps Open
                // disabled for it, and navigate ignores it.
                add(PlanText("Central organization membership", "Gestion centralisée des accès", "Usuarios de la organización central", "Zentrale Organisationsmitglieder", "组织级中央成员管理"), "central-membership", "All plans · 2 / 5 / 15", null, false);
                // The Feature stays "permissions" for the availability check, and only the target
                // is swapped to the employee management action on the next line.
                add(PlanText("Advanced roles & permissions", "Rôles et autorisations avancés", "Roles y permisos avanzados", "Erweiterte Rollen und Rechte", "高级角色与权限"), "permissions", "Business", null, true);
                ((PlanDestination)list.Items[list.Items.Count - 1].Tag).Target = new Action(ShowEmployeeManagement);
                // The approvals and audit rows both open the same business approvals action, but
                // each is checked against its own feature key.
                add(PlanText("Purchase-order approval workflows", "Approbation des commandes d'achat", "Aprobación de pedidos", "Bestellfreigaben", "采购订单审批"), "approvals", "Business", null, true);
                ((PlanDestination)list.Items[list.Items.Count - 1].Tag).Target = new Action(ShowBusinessApprovals);
                add(PlanText("Employee & approval audit history", "Audit des employés et approbations", "Auditoría de empleados y aprobaciones", "Mitarbeiter- und Freigabeprüfverlauf", "员工与审批审计历史"), "audit", "Business", null, true);
                ((PlanDestination)list.Items[list.Items.Count - 1].Tag).Target = new Action(ShowBusinessApprovals);
                // With RightToLeft flow, the first control added (Close) sits at the right edge,
                // and the buttons wrap onto new rows when the dialog is narrow.
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true, Padding = new Padding(8, 5, 8, 5), FlowDirection = FlowDirection.RightToLeft };
                Button close = new Button { Text = PlanText("Close", "Fermer", "Cerrar", "Schließen", "关闭"), Width = 85, Height = 25, DialogResult = DialogResult.Cancel };
                Button open = new Button { Name = "planFeatureOpen", Text = PlanText("Open", "Ouvrir", "Abrir", "Öffnen", "打开"), AutoSize = true, MinimumSize = new Size(85, 28), Enabled = false };
                Button manage = new Button { Text = PlanManageText(), AutoSize = true, MinimumSize = new Size(85, 28) };
                Button employees = new Button { Text = PlanText("Employees", "Employés", "Empleados", "Mitarbeiter", "员工"), AutoSize = true, Height = 25 };
                employees.Click += (s, e) => ShowEmployeeManagement();
                Button businessControls = new Button { Text = PlanText("Business controls", "Contrôles Business", "Controles Business", "Business-Verwaltung", "企业管理"), AutoSize = true, Height = 25 };
                businessControls.Click += (s, e) => ShowBusinessApprovals();
                // Passing null opens plan management without naming a feature; navigate passes the
                // selected row's feature instead.
                manage.Click += (s, e) => OpenPlanAccount(null);
                Button devices = new Button { Name = "planManageDevices", Text = PlanText("Manage PCs", "Gérer les PC", "Gestionar PC", "PCs verwalten", "管理电脑"), AutoSize = true, MinimumSize = new Size(85, 28) };
                // A failure to launch the handler is shown through Warn rather than thrown out of
                // the click handler.
                devices.Click += (s, e) => {
                    try { Process.Start("https://vendor.example/account/devices"); } catch (Exception ex) { Warn(ex.Message); }
                };
                Button custom = new Button { Name = "planCustomContact", Text = PlanText("Custom plan", "Offre sur mesure", "Plan personalizado", "Individueller Tarif", "定制套餐"), AutoSize = true, MinimumSize = new Size(85, 28) };
                custom.Click += (s, e) => {
                    try { Process.Start("mailto:contact@vendor.example?subject=Fernhill%20Tools%20%E2%80%94%20Custom%20plan"); }
                    catch (Exception ex) { Warn(ex.Message); }
                };
                // Runs on every selection change and once before the dialog is shown, so labels
                // and statuses always reflect the current lease. For example, MaxDevices -1 shows
                // the "Existing / unrestricted" text and 3 shows "3". MaxUsers uses int.MaxValue
                // as its unrestricted marker, while the device and warehouse counts use any
                // negative value.
                Action refresh = () => {
                    title.Text = "Fernhill Tools · " + PlanCurrentName();
                    PlanLease account = PlanAccess.Current;
                    allowances.Text = account == null ? "" : string.Format(
                        PlanText("Activated Windows PCs: {0} · Local employee profiles per workspace: {1} · Warehouse records: {2}\r\nPC activation does not synchronize stock, invoices or customers. Custom capacity and services are agreed separately.", "PC Windows activés : {0} · Profils locaux par espace : {1} · Dépôts : {2}\r\nL’activation ne synchronise pas stocks, factures ou clients. Capacité et services sur mesure convenus séparément.", "PC Windows activados: {0} · Perfiles locales por espacio: {1} · Almacenes: {2}\r\nActivar PC no sincroniza stock, facturas ni clientes. Capacidad y servicios personalizados se acuerdan aparte.", "Aktivierte Windows-PCs: {0} · Lokale Profile je Arbeitsbereich: {1} · Lager: {2}\r\nAktivierung synchronisiert keine Bestände, Rechnungen oder Kunden. Individuelle Kapazität und Leistungen separat vereinbaren.", "已激活 Windows 电脑：{0} · 每个工作区本地员工配置：{1} · 仓库记录：{2}\r\n电脑激活不会同步库存、发票或客户。定制容量与服务需另行约定。"),
                        account.MaxDevices < 0 ? PlanText("Existing / unrestricted", "Existant / sans limite", "Existente / sin límite", "Bestehend / unbegrenzt", "原有 / 不限") : account.MaxDevices.ToString(),
                        account.MaxUsers == int.MaxValue ? PlanText("Unrestricted", "Sans limite", "Sin límite", "Unbegrenzt", "不限") : account.MaxUsers.ToString(),
                        account.MaxWarehouses < 0 ? PlanText("Unrestricted", "Sans limite", "Sin límite", "Unbegrenzt", "不限") : account.MaxWarehouses.ToString());
                    foreach (ListViewItem item in list.Items) {
                        PlanDestination destination = (PlanDestination)item.Tag;
                        // Status order: an unreleased row shows "In development" and an available
                        // row shows "Available". An unavailable row shows "Plan upgrade required"
                        // when a plan is active, and "Licence verification required" otherwise.
                        item.SubItems[2].Text = !destination.Released ? planned : (destination.Available ? ready : (PlanAccess.IsActive ? upgrade : verify));
                        // Only rows that are both released and available keep the normal text
                        // colour.
                        item.ForeColor = destination.Released && destination.Available ? SystemColors.WindowText : SystemColors.GrayText;
                    }
                    PlanDestination selected = list.SelectedItems.Count == 0 ? null : (PlanDestination)list.SelectedItems[0].Tag;
                    // Open is enabled for any released row, including unavailable ones, because
                    // navigate sends those rows to plan management.
                    open.Enabled = selected != null && selected.Released;
                    // For a released but unavailable row, the button reads as an upgrade when a
                    // plan is active, or as manage when no plan is active, matching where navigate
                    // will send the user.
                    open.Text = selected != null && selected.Released && !selected.Available
                        ? (PlanAccess.IsActive ? PlanUpgradeText() : PlanManageText())
                        : PlanText("Open", "Ouvrir", "Abrir", "Öffnen", "打开");
                };
                // Checks run in order: no selection, then unreleased, then unavailable (plan
                // account for that feature), then the target. A TabPage target switches the main
                // tabs and closes the dialog. An Action target runs with the dialog still open.
                Action navigate = () => {
                    if (list.SelectedItems.Count == 0) return;
                    PlanDestination d = (PlanDestination)list.SelectedItems[0].Tag;
                    if (!d.Released) return;
                    if (!d.Available) { OpenPlanAccount(d.Feature); return; }
                    if (d.Target is TabPage) { mainTabs.SelectedTab = (TabPage)d.Target; f.Close(); }
                    else if (d.Target is Action) ((Action)d.Target)();
                };
                // Without this handler, the Open button's enabled state and text would not follow
                // the selection.
                list.SelectedIndexChanged += (s, e) => refresh();
                open.Click += (s, e) => navigate();
                list.DoubleClick += (s, e) => navigate();
                buttons.Controls.AddRange(new Control[] { close, open, manage, devices, custom, employees, businessControls });
                // Docking follows reverse add order. Buttons, added last, dock first at the
                // bottom, then title, help and allowances stack downward from the top, and the
                // list, added first, fills what remains. CancelButton lets Escape close the
                // dialog.
                f.Controls.Add(list); f.Controls.Add(allowances); f.Controls.Add(help); f.Controls.Add(title); f.Controls.Add(buttons); f.CancelButton = close;
                ObservePlanDialog(f, refresh);
                // Runs before the dialog appears so the verify and upgrade statuses replace the
                // initial text set by add.
                refresh();
                Quiet.Place(f, this);
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Never blocks. If another thread holds the gate, the pending flag is set and the lock is
        /// tried once more, which covers a holder that released the gate before seeing the flag. If
        /// the gate is still held, the holder disposes everything through FinishPreparedWork.
        /// Monitor is reentrant, so a call from a thread already inside the gate disposes at once.
        /// </summary>
        private void DisposePreparedCatalogues() {
            if (!Monitor.TryEnter(preparedCatalogueGate)) {
                preparedDisposePending = true;
                if (!Monitor.TryEnter(preparedCatalogueGate)) return;
            }
            try { DisposePreparedCataloguesLocked(); } finally { Monitor.Exit(preparedCatalogueGate); }
        }

        /// <summary>
        /// The caller must hold preparedCatalogueGate. The flag is cleared first so
        /// FinishPreparedWork does not dispose a second time for the same request.
        /// </summary>
        private void DisposePreparedCataloguesLocked() {
            preparedDisposePending = false;
            // Clears the catalogue and session fields under the state lock, keeping the
            // gate-then-state order also used by PreparedTrialCatalogue.
            lock (preparedStateGate) {
                preparedBrands.Clear();
                preparedManufacturerSessions.Clear();
                activePreparedCatalogue = null;
                trialPreparedData = null; trialPreparedCatalogue = null;
            }
            // Each loaded pack set is disposed before the dictionary is cleared, so cached packs
            // do not outlive this call.
            foreach (PreparedPacks pack in preparedPacks.Values) pack.Dispose();
            preparedPacks.Clear(); preparedComposites.Clear();
            if (preparedCatalogueManager != null) preparedCatalogueManager.Dispose();
        }

        /// <summary>
        /// Called while the gate is held, for example from the finally in PreparedTrialCatalogue,
        /// to carry out a disposal that was deferred while that work ran.
        /// </summary>
        private void FinishPreparedWork() { if (preparedDisposePending) DisposePreparedCataloguesLocked(); }

        /// <summary>
        /// Creates the manager on first use only, so the two dispose hooks are registered once. A
        /// failure to set its shared root directory is swallowed, leaving the manager in use.
        /// </summary>
        private CatalogueCacheManager CatalogueManager() {
            if (preparedCatalogueManager == null) {
                preparedCatalogueManager = new CatalogueCacheManager();
                try { preparedCatalogueManager.RootDirectory("shared", dataFile); } catch (Exception) { }
                FormClosed += delegate { DisposePreparedCatalogues(); };
                Disposed += delegate { DisposePreparedCatalogues(); };
            }
            return preparedCatalogueManager;
        }

        /// <summary>
        /// Joins the shared store's stamp and the external packs' stamp with "|". A change in
        /// either makes TryPreparedCatalogue reject the active catalogue.
        /// </summary>
        private string SharedCatalogueStamp() {
            return CatalogueCacheSources.QuickStamp("shared", dataFile)
                 + "|" + CatalogueCacheSources.QuickExternalStamp();
        }

        /// <summary>
        /// Two roots are stamped by their own store key, one root reuses the full shared stamp, and
        /// every other root depends only on the external pack stamp.
        /// </summary>
        private string BrandCatalogueStamp(string root) {
            if (root == "DEUTZ" || root == "VOLVO")
                return CatalogueCacheSources.QuickStamp(root == "DEUTZ" ? "deutz" : "volvo", dataFile);
            return root == "BOSCH" ? SharedCatalogueStamp() : CatalogueCacheSources.QuickExternalStamp();
        }

        /// <summary>
        /// Returns true only with a usable catalogue in result. In trial mode, only the trial
        /// catalogue built for this exact Data instance counts. Otherwise the active catalogue must
        /// match the current shared stamp, and its Legacy must be a PersistentPartCatalog that has
        /// not been disposed.
        /// </summary>
        private bool TryPreparedCatalogue(out UnifiedPartCatalog result) {
            result = null;
            RequireFinderRead();            // Before the private cache-state lock.
            lock (preparedStateGate) {
                if (TrialCatalogue.IsActive)
                    return (result = object.ReferenceEquals(data, trialPreparedData)
                        ? trialPreparedCatalogue : null) != null;
                if (activePreparedCatalogue == null || activePreparedStamp != SharedCatalogueStamp())
                    return false;
                PersistentPartCatalog legacy = activePreparedCatalogue.Legacy as PersistentPartCatalog;
                if (legacy == null || legacy.IsDisposed) return false;
                result = activePreparedCatalogue; return true;
            }
        }

        private UnifiedPartCatalog PrepareSharedCatalogue(Form owner) {
            UnifiedPartCatalog prepared;
            // Takes the cached catalogue when it is still valid, and only otherwise runs the full
            // preparation with BuildUnifiedCatalogueProjection.
            if (TryPreparedCatalogue(out prepared)) return prepared;
            return PrepareUnifiedCatalogue(owner, BuildUnifiedCatalogueProjection);
        }

        /// <summary>
        /// Loads one pack set per key and caches it under the gate, so later calls with the same
        /// key get the same instance without reloading.
        /// </summary>
        private PreparedPacks GetPreparedPacks(string key) {
            lock (preparedCatalogueGate) {
                CatalogueCacheSources.Guard();
                PreparedPacks existing;
                if (preparedPacks.TryGetValue(key, out existing)) {
                    CatalogueCacheSources.Guard();
                    return existing;
                }
                // The stamp is captured before loading and compared again afterwards, so packs
                // that change during the load are never cached.
                string externalStamp = CatalogueCacheSources.QuickExternalStamp();
                // The key must still match the external packs before anything is opened; otherwise
                // an IOException is thrown.
                if (CatalogueCacheSources.CaptureExternalKey() != key)
                    throw new IOException("Catalogue packs changed while opening.");
                PreparedPacks packs = new PreparedPacks();
                try {
                    packs.Cat = CaterpillarCatalog.Load(CaterpillarCatalog.DefaultDirectory);
                    packs.Bosch = BoschCatalog.Load(BoschCatalog.DefaultDirectory);
                    packs.Perkins = PerkinsCatalog.Load(PerkinsCatalog.DefaultDirectory);
                    packs.Hyundai = HyundaiCatalog.Load(HyundaiCatalog.DefaultDirectory);
                    packs.Claims = VerifiedReplacementClaims.LoadOptional(
                        VerifiedReplacementClaims.DefaultDirectory);
                    // The facts directory sits beside the shared cache root, and the lambda below
                    // captures it together with the key of this pack set.
                    string facts = Path.Combine(
                        Path.GetDirectoryName(CatalogueManager().RootDirectory("shared", dataFile)), "facts");
                    packs.Cat.PreparedOverlapCount = (ids, build) =>
                        CatalogueDerivedFacts.Count(facts, key, ids, build);
                    // && binds tighter than ||. A pack counts as failed only when it is
                    // unavailable while its current.txt exists, so an unavailable pack without
                    // that file is accepted.
                    bool selectedPackLoadFailed =
                        !packs.Cat.Available && File.Exists(Path.Combine(CaterpillarCatalog.DefaultDirectory, "current.txt")) ||
                        !packs.Bosch.Available && File.Exists(Path.Combine(BoschCatalog.DefaultDirectory, "current.txt")) ||
                        !packs.Perkins.Available && File.Exists(Path.Combine(PerkinsCatalog.DefaultDirectory, "current.txt")) ||
                        !packs.Hyundai.Available && File.Exists(Path.Combine(HyundaiCatalog.DefaultDirectory, "current.txt"));
                    if (selectedPackLoadFailed)
                        throw new IOException("A selected catalogue pack could not be opened. Retry after its update finishes.");
                    // A changed external stamp or key after loading means the packs were updated
                    // mid-load, so the set is discarded by the catch below.
                    if (externalStamp != CatalogueCacheSources.QuickExternalStamp() ||
                        CatalogueCacheSources.CaptureExternalKey() != key)
                        throw new IOException("Catalogue packs changed while opening.");
                    CatalogueCacheSources.Guard();
                    // Added only after every check passes. The key was absent when checked under
                    // this same lock, so Add cannot meet a duplicate.
                    preparedPacks.Add(key, packs);
                    return packs;
                } catch {
                    packs.Dispose();
                    throw;
                }
            }
        }

        private UnifiedPartCatalog BuildPreparedSharedCatalogue() {
            return PreparedSharedCatalogue(true);
        }


        private UnifiedPartCatalog PreparedTrialCatalogue() {
            // The finally runs inside the gate lock, so a disposal deferred while this ran happens
            // before the gate is released. The returned catalogue has already been handed over by
            // then.
            lock (preparedCatalogueGate) try {
                // Reads data once, so the reuse check and the stored reference refer to the same
                // instance even if data is replaced meanwhile.
                Data candidate = data;
                lock (preparedStateGate) {
                    // Reuse depends on reference identity, not contents. A new Data object always
                    // causes a rebuild, even if its contents are equal.
                    if (trialPreparedCatalogue != null && object.ReferenceEquals(trialPreparedData, candidate)) {
                        return trialPreparedCatalogue;
                    }
                    // The outgoing trial catalogue's entry is removed from the manufacturer
                    // sessions before it is replaced, so no session stays keyed to a catalogue
                    // that is no longer used.
                    if (trialPreparedCatalogue != null) preparedManufacturerSessions.Remove(trialPreparedCatalogue);
                    trialPreparedCatalogue = UnifiedPartAdapters.CreateCatalog(candidate, null);
                    trialPreparedData = candidate;
                    return trialPreparedCatalogue;
                }
            } finally { FinishPreparedWork(); }
        }
    }
}
