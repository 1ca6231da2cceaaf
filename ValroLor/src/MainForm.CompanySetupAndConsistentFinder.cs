/*
 * Wires company setup, the getting-started checklist, global search and a brand-aware parts finder
 * into the main window. It also pushes company profile changes out to the currency, sales,
 * shipment, purchasing, stock and report views. BuildCompanySetup adds menu items and subscribes
 * to plan and employee access events so that menu enablement follows permissions; when the setup
 * editor returns true, ApplyCompanyWorkspace reloads the saved profile and reapplies language and
 * money settings. BuildConsistentFinder creates the finder's filter bar and source bar and then
 * calls SwitchConsistentFinderBrand, which resets search state on every brand change;
 * EnsureFinderCatalogue builds a catalogue session on demand, and FillFinderFamilies reads that
 * session. The finderChanging flag silences filter event handlers while code repopulates the combo
 * boxes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Media;
namespace ValroLor
{
    /// Main window.
    public partial class MainForm : Form
    {
        /// <summary>
        /// Adds one guided-tour entry per currency control, with English text followed by French,
        /// Spanish, German and Chinese variants. The base-code, status and rows entries pass a
        /// heading before the five texts and the rest pass only the texts, so ModuleTourBuilder.Add
        /// must accept both argument shapes.
        /// </summary>
        private void DescribeCurrencyTour(ModuleTourBuilder tour) {
            tour.Add(currencyBaseCode, CurrencyText.T("moneyBase"),
                "Enter the three-letter company/stock base currency. It must match the currency of recorded inventory costs; after confirmation the baseline is fixed.",
                "Saisissez le code sur trois lettres de la devise société/stock. Elle doit correspondre aux coûts du stock ; après confirmation, la base est figée.",
                "Introduzca tres letras de moneda base de empresa/stock. Debe coincidir con costes registrados; una vez confirmada queda fija.",
                "Dreistelligen Firmen-/Lagerwährungscode eingeben. Er muss zu erfassten Bestandskosten passen; nach Bestätigung ist die Basis fest.",
                "输入三字母公司/库存本位币代码，必须与已记录库存成本币种一致；确认后基准固定。");
            tour.Add(currencyConfirm, "Acknowledge that all existing untagged payments and opening debts are already in this currency. This assigns their historical currency without converting their amounts.",
                "Confirmez que paiements et dettes initiales sans devise sont déjà dans cette devise. Leurs montants ne sont pas convertis.",
                "Confirme que pagos y deudas iniciales sin etiqueta ya están en esta moneda. Se asigna su moneda sin convertir importes.",
                "Bestätigen, dass bisherige Zahlungen und Anfangsschulden ohne Kennzeichnung bereits diese Währung haben. Beträge werden nicht umgerechnet.",
                "确认所有未标记币种的历史收款和期初欠款已经使用此币种；这只指定历史币种，不换算金额。");
            tour.Add(currencyConfirmButton, "Confirm the historical baseline after verifying the acknowledgement and any legacy foreign-invoice rates. It fixes the basis used for customer balances and consolidated amounts.",
                "Confirmez la base après vérification de l'attestation et des taux historiques nécessaires. Elle fixe la base des soldes et montants consolidés.",
                "Confirme la base tras revisar la declaración y tipos históricos necesarios. Fija la base de saldos e importes consolidados.",
                "Historische Basis nach Prüfung der Bestätigung und nötiger Altrechnungskurse festlegen. Sie bestimmt Kundensalden und konsolidierte Beträge.",
                "核对确认声明及所需历史外币发票汇率后确认基准；此基准用于客户余额及合并金额。");
            tour.Add(currencyDraftButton, "Open currency and exchange-rate details for the current unsaved sales draft. Changing currency does not convert entered prices; review prices, rate date, source and stamp settings.",
                "Ouvre devise et taux du brouillon non enregistré. Changer la devise ne convertit pas les prix ; vérifiez prix, date, source et timbre.",
                "Abre moneda y cambio del borrador sin guardar. Cambiar moneda no convierte precios; revise precios, fecha, fuente y timbre.",
                "Öffnet Währung und Kurs des ungespeicherten Entwurfs. Währungswechsel rechnet Preise nicht um; Preise, Datum, Quelle und Stempel prüfen.",
                "打开当前未保存销售草稿的币种和汇率详情。更改币种不会换算已输入价格；请检查价格、汇率日期、来源和印花税。");
            tour.Add(currencyAttachButton, "Assign a dated, sourced exchange rate to the selected eligible legacy invoice. Its original currency and amount are preserved while a base amount can be established.",
                "Attribue un taux daté et sourcé à une ancienne facture admissible. Devise et montant d'origine sont préservés pour établir le montant de base.",
                "Asigna cambio fechado y con fuente a una factura histórica admisible. Conserva moneda e importe originales para establecer el importe base.",
                "Weist einer geeigneten Altrechnung einen datierten belegten Kurs zu. Originalwährung und -betrag bleiben für die Basisberechnung erhalten.",
                "为选中且符合条件的历史发票指定有日期和来源的汇率；保留原币种及金额，以建立本币金额。");
            tour.Add(currencyRefreshButton, "Refresh the currency ledger from currently loaded documents and payments and recalculate the visible currency-status messages.",
                "Actualise le registre depuis les documents et paiements chargés et recalcule les messages de devise.",
                "Actualiza el libro con documentos y pagos cargados y recalcula mensajes de moneda.",
                "Aktualisiert die Währungsübersicht aus geladenen Belegen und Zahlungen sowie ihre Statushinweise.",
                "根据当前已加载单据和收款刷新币种账簿，并重新计算显示的币种状态信息。");
            tour.Add(currencyStatus, PlanText("Currency baseline status", "État de la base devise", "Estado de base monetaria", "Status der Währungsbasis", "币种基准状态"), "Shows the current company base currency and whether the historical baseline has been confirmed. Resolve an unconfirmed baseline before trusting consolidated balances.",
                "Indique devise de base et confirmation historique. Résolvez une base non confirmée avant d'utiliser les soldes consolidés.",
                "Muestra moneda base y confirmación histórica. Confirme la base antes de confiar en saldos consolidados.",
                "Zeigt Basiswährung und historische Bestätigung. Unbestätigte Basis vor Nutzung konsolidierter Salden klären.",
                "显示公司本位币及历史基准是否已确认；依赖合并余额前请先处理未确认基准。");
            tour.Add(currencyRows, CurrencyText.T("moneyTab"), "Review each document or payment's record number, customer, date, original amount/currency, base amount, status and recorded rate/date/source. Unknown or conflicting conversions are surfaced instead of guessed.",
                "Vérifiez numéro, client, date, montant/devise d'origine, base, état et taux/date/source des documents et paiements. Les conversions inconnues ou contradictoires sont signalées.",
                "Revise número, cliente, fecha, importe/moneda original, base, estado y cambio/fecha/fuente. Conversiones desconocidas o contradictorias se señalan.",
                "Beleg/Zahlung mit Nummer, Kunde, Datum, Originalbetrag/-währung, Basisbetrag, Status und Kurs/Datum/Quelle prüfen. Unklare Umrechnungen werden angezeigt.",
                "查看每份单据或收款的编号、客户、日期、原币金额/币种、本币金额、状态及已记录汇率/日期/来源；未知或冲突的换算会明确提示。");
            tour.Add(currencyHelp, "Historical baseline confirmation does not convert old amounts. Foreign transactions require an explicit dated rate and source; customer allocations and balances use the company base currency.",
                "Confirmer la base ne convertit pas les anciens montants. Les devises exigent taux daté et source ; affectations et soldes utilisent la base société.",
                "Confirmar la base no convierte importes antiguos. Operaciones extranjeras requieren cambio fechado y fuente; aplicaciones y saldos usan moneda base.",
                "Basisbestätigung rechnet alte Beträge nicht um. Fremdwährungen benötigen datierten Kurs mit Quelle; Zuordnungen und Salden nutzen die Firmenbasis.",
                "确认历史基准不会换算旧金额。外币交易必须提供明确汇率日期及来源；客户分配和余额使用公司本位币。");
        }
        /// <summary>
        /// Returns the form's readability field itself, under the name CompanyLayoutTextSize.
        /// </summary>
        internal ReadabilityController CompanyLayoutTextSize { get { return readability; } }

        /// <summary>
        /// Places the company setup and getting-started items after a new separator in the
        /// readability options menu, then builds global search and hooks access changes. It reads
        /// readabilityOptions, partList and partBox, so those must already exist when it runs.
        /// </summary>
        void BuildCompanySetup() {
            companySetupMenu = new ToolStripMenuItem { Name = "companySetupMenu" };
            companySetupMenu.Click += delegate { ShowCompanySetup(); };
            readabilityOptions.DropDownItems.Add(new ToolStripSeparator());
            readabilityOptions.DropDownItems.Add(companySetupMenu);
            gettingStartedMenu = new ToolStripMenuItem { Name = "gettingStartedMenu" };
            gettingStartedMenu.Click += delegate { ShowGettingStarted(); };
            readabilityOptions.DropDownItems.Add(gettingStartedMenu);
            BuildGlobalSearch();
            // The "find" checklist step is recorded only when finder reading is allowed, the
            // trimmed query has at least two characters and an item is selected. A one-letter
            // query, or a selection change that leaves nothing selected, records nothing.
            partList.SelectedIndexChanged += delegate { if (FinderReadAllowed && partBox.Text.Trim().Length >= 2 && partList.SelectedItems.Count > 0) RecordChecklistAction("find"); };
            // Sets the menu texts and enablement once now, before any access event has fired.
            RefreshCompanySetupAccess();
            SupplierDeskApplyCompanyProfile();
            SalesDocumentsApplyCountry();
            // Access events may be raised off the UI thread, so the handler marshals them with
            // BeginInvoke. If the window handle does not exist yet, the event is dropped. An
            // InvalidOperationException, raised when the handle goes away between the check and
            // the call, is swallowed.
            EventHandler accessChanged = delegate {
                if (IsDisposed || Disposing) return;
                if (InvokeRequired) {
                    if (IsHandleCreated) {
                        try { BeginInvoke(new Action(RefreshCompanySetupAccess)); } catch (InvalidOperationException) {}
                    }
                } else RefreshCompanySetupAccess();
            };
            PlanAccess.Changed += accessChanged;
            EmployeeAccess.Changed += accessChanged;
            // Unsubscribing on close stops the shared access events from keeping this form alive
            // and from calling into it after it has closed.
            FormClosed += delegate { PlanAccess.Changed -= accessChanged; EmployeeAccess.Changed -= accessChanged; };
            Shown += delegate {
                // The startup checklist runs only in an interactive session: it is skipped when
                // Quiet.On is set, when an ImsStore override exists or when the checklist cannot
                // be written. Failures become warnings instead of escaping the Shown event.
                if (IsDisposed || Disposing || Quiet.On || ImsStore.Override != null || !ChecklistWritable()) return;
                try { ReadChecklist(); if (CompanySetupUi.CanEdit(ims)) SetupAndChecklistOnStartup(); } catch (Exception ex) { Warn(ex.Message); }
            };
        }
        void RefreshCompanySetupAccess() {
            if (companySetupMenu == null || companySetupMenu.IsDisposed) return;
            // The ampersand is doubled so WinForms shows "Company & workspace" literally instead
            // of treating "&" as a mnemonic marker.
            companySetupMenu.Text = PlanText("Company & workspace", "Entreprise et espace de travail", "Empresa y espacio de trabajo", "Firma und Arbeitsbereich", "公司与工作区").Replace("&", "&&");
            companySetupMenu.Enabled = CompanySetupUi.CanEdit(ims);
            gettingStartedMenu.Text = ChecklistText("title");
            globalSearchMenu.Text = SearchText("title");
            // Global search is enabled when at least one of the part, stock, customer or document
            // sources can be searched.
            globalSearchMenu.Enabled = CanSearch(GlobalSource.Part) || CanSearch(GlobalSource.Stock) || CanSearch(GlobalSource.Customer) || CanSearch(GlobalSource.Document);
            gettingStartedMenu.Enabled = ChecklistWritable();
        }
        void ShowCompanySetup() {
            // The companySetupShowing flag keeps a second setup editor from opening while one is
            // running. The finally block clears the flag and refreshes the menus even when Edit
            // throws.
            if (companySetupShowing || IsDisposed || Disposing) return;
            companySetupShowing = true;
            try { if (CompanySetupUi.Edit(this, ims)) ApplyCompanyWorkspace(); } catch(Exception ex) { Warn(ex.Message); } finally { companySetupShowing = false; RefreshCompanySetupAccess(); }
        }
        /// <summary>
        /// Reloads the profile from CompanyProfileStore rather than reusing editor state. The
        /// language changes only when the profile is completed, its code is found in L.Codes and it
        /// differs from the current language. For example, a profile language at index 2 while
        /// L.Cur is 0 saves 2, syncs langBox and reapplies the UI language.
        /// </summary>
        void ApplyCompanyWorkspace() {
            CompanyProfile profile = CompanyProfileStore.Load(ims);
            if (profile.Completed) {
                int language = Array.IndexOf(L.Codes, profile.Language);
                if (language >= 0 && language != L.Cur) {
                    L.Cur = language; L.SaveSetting();
                    // The combo box is updated only when it shows a different index, which avoids
                    // a redundant selection change.
                    if (langBox.SelectedIndex != language) langBox.SelectedIndex = language;
                    ApplyLanguage();
                }
            }
            SupplierDeskApplyCompanyProfile();
            SalesDocumentsApplyCountry();
            ApplyCompanyMoney();
            RefreshCompanySetupAccess();
        }
        /// <summary>
        /// Does nothing until the store has loaded. Otherwise it shows the base currency, refreshes
        /// the ledger and then reseeds only the blank drafts, so that work already entered is never
        /// overwritten.
        /// </summary>
        void ApplyCompanyMoney() {
            if (ims == null || !ims.Loaded) return;
            if (currencyBaseCode != null) currencyBaseCode.Text = CurrencyLedger.BaseCurrency(ims);
            CurrencyRefresh();
            // The sales draft's VAT rate is reset only when the draft is untouched: it is editable
            // and has no number, no lines, no customer and no registration JSON. The rate comes
            // from the "tva" setting, or "0" when that setting is absent.
            if (salesDocumentsReady && !sReadOnly && sCur != null && sCur.No == "" && sCur.Lines.Count == 0 && sCustomer.Text.Trim() == "" && sRegistrationJson == "") {
                string rate; sTvaRate.Text = ims.Settings.TryGetValue("tva", out rate) ? rate : "0"; ShowLines();
            }
            // Pending grid edits are committed first so that TrackFromScreen reads current values;
            // errors from EndEdit are ignored. A fresh shipment replaces the screen only when the
            // current one is unsaved (empty Id), has no ShotFile, still matches lcScreenSig and
            // neither dirty check reports changes.
            if (lcCur != null && lcCur.Id == "" && ShotFile == null) {
                try { lcExp.EndEdit(); lcLines.EndEdit(); tkBoxes.EndEdit(); tkSteps.EndEdit(); } catch (Exception) {}
                TrackFromScreen(); HeaderChanged();
                if (ScreenSig() == lcScreenSig && !Dirty() && !TrackDirty()) NewShipment();
            }
            // A new purchase order is shown only when the current one is unsaved and not dirty,
            // and both plan and employee access allow purchasing. In every other case, including
            // an access denial while creating the order, only the rate label is refreshed.
            try { if (poStore != null && poCurrent != null && poCurrent.Id == "" && !poDirty && PlanAccess.Has("purchasing") && EmployeeAccess.Has("purchasing.read")) PurchaseShow(poStore.NewOrder()); else PurchaseRateLabel(); } catch (UnauthorizedAccessException) { PurchaseRateLabel(); }
            RefreshFinderStock(); UpdateFinderStockLabel(); RefreshInventory();
            // Only the selected tab among clients, reports and sales is refreshed; reports and
            // sales also require loaded data.
            TabPage tab = mainTabs == null ? null : mainTabs.SelectedTab;
            if (tab != null && object.ReferenceEquals(tab, pgClients)) RefreshClients();
            else if (tab != null && object.ReferenceEquals(tab, pgRep) && data != null) RefreshReports();
            else if (tab != null && object.ReferenceEquals(tab, pgSales) && data != null) { RefreshDocs(); UpdateAccLine(); }
        }

        /// <summary>
        /// Returns null in trial mode or before brandBox exists, so brand checks such as
        /// HyundaiSelected see no brand during a trial.
        /// </summary>
        string PaidFinderBrand { get { return !TrialCatalogue.IsActive && brandBox != null ? brandBox.SelectedItem as string : null; } }
        /// <summary>
        /// Replaces the brand list with the trial labels and keeps the previous selection if it is
        /// still present. IndexOf returns -1 for a missing label, and Math.Max turns that into
        /// index 0. finderChanging is raised so that SwitchConsistentFinderBrand, which returns
        /// early while the flag is set, ignores the intermediate changes; the old flag value is
        /// then restored rather than forced to false.
        /// </summary>
        void SetTrialBrandChoices() {
            string selected = brandBox.SelectedItem as string;
            bool old = finderChanging; finderChanging = true; brandBox.BeginUpdate();
            try { brandBox.Items.Clear(); brandBox.Items.AddRange(TrialVault.BrandLabels); brandBox.SelectedIndex = Math.Max(0, brandBox.Items.IndexOf(selected ?? "")); }
            finally { brandBox.EndUpdate(); finderChanging = old; }
        }
        bool HyundaiSelected { get { return HyundaiCatalog.Selected(PaidFinderBrand); } }
        /// <summary>
        /// Catalogue mode is always off during a trial, whichever catalogue brand is selected.
        /// </summary>
        bool CatalogueFinderSelected { get { return !TrialCatalogue.IsActive && (DeutzSelected || VolvoSelected || CaterpillarSelected || BoschSelected || PerkinsSelected || HyundaiSelected); } }
        static string Cf(string key) { return ConsistentFinderText.T(key); }
        /// <summary>
        /// Accepts only absolute http or https URLs without user info. Relative paths, other
        /// schemes and URLs that carry a user name are rejected.
        /// </summary>
        static bool PublicFinderUrl(string value) { Uri u; return Uri.TryCreate(value, UriKind.Absolute, out u) && u.UserInfo == "" && (u.Scheme == "https" || u.Scheme == "http"); }
        /// <summary>
        /// UseMnemonic is off so ampersands in translated captions display literally; the text and
        /// the "cf."-prefixed Tag both derive from the same key.
        /// </summary>
        Button FinderButton(string key) { return new Button { Name = "finder-" + key, Text = Cf(key), Tag = "cf." + key, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(0, 26), UseMnemonic = false, FlatStyle = FlatStyle.System, Margin = new Padding(3) }; }
        /// <summary>
        /// The text tables are initialised first because the captions created below come from Cf.
        /// Hyundai is added only outside trial mode and only when it is missing, so the brand list
        /// never gets a duplicate.
        /// </summary>
        void BuildConsistentFinder() {
            ConsistentFinderText.Init(); UnifiedPartsText.Init(); HyundaiText.Register();
            if (!TrialCatalogue.IsActive && !brandBox.Items.Contains("Hyundai")) brandBox.Items.Add("Hyundai");
            finderFilters = new FlowLayoutPanel { Name = "finderFilters", Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Padding = new Padding(0, 2, 0, 3) };
            finderScopeLabel = new Label { AutoSize = true, Text = Cf("scope"), Margin = new Padding(2, 8, 2, 0) };
            finderFamilyLabel = new Label { AutoSize = true, Text = Cf("family"), Margin = new Padding(2, 8, 2, 0) };
            finderFilterScope = new ComboBox { Name = "finderFilterScope", Width = 155, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(2, 3, 5, 3) };
            finderFilterFamily = new ComboBox { Name = "finderFilterFamily", Width = 160, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(2, 3, 5, 3) };
            finderIncludeCandidates = new CheckBox { Name = "finderIncludeCandidates", Text = Cf("candidates"), Checked = true, AutoSize = true, Margin = new Padding(4, 6, 3, 2) };
            finderRefresh = FinderButton("refresh"); finderCatalogueTools = FinderButton("catalogues");
            finderVerifiedClaims = TranslatedActionButton.Create("", VerifiedReplacementUi.Heading);
            // Guard runs first, and the claims snapshot for the current external key is then taken
            // under preparedCatalogueGate. An access denial or a disposed object clears the finder
            // selection instead of raising an error.
            finderVerifiedClaims.Click += delegate { try { CatalogueCacheSources.Guard(); VerifiedReplacementClaims snapshot; lock (preparedCatalogueGate) snapshot = GetPreparedPacks(CatalogueCacheSources.CaptureExternalKey()).Claims; VerifiedReplacementUi.Show(this, snapshot); } catch (UnauthorizedAccessException) { ClearConsistentFinderSelection(); } catch (ObjectDisposedException) { ClearConsistentFinderSelection(); } };
            finderFilters.Controls.AddRange(new Control[] { finderScopeLabel, finderFilterScope, finderFamilyLabel, finderFilterFamily, finderIncludeCandidates, finderRefresh, finderCatalogueTools, finderVerifiedClaims });
            BuildSavedFinder();
            // Inserting the filter bar at child index 1 fixes its place in tp's z-order, and
            // WinForms uses that order to decide how docked controls stack.
            tp.Controls.Add(finderFilters); tp.Controls.SetChildIndex(finderFilters, 1);
            TableLayoutPanel sourceBar = new TableLayoutPanel {
                Name = "finderSourceBar", Dock = DockStyle.Bottom, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, Padding = new Padding(2)
            };
            // The percent column lets the source list stretch while the button keeps its natural
            // width.
            sourceBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); sourceBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            finderSourceList = new ComboBox {
                Name = "finderSourceList", Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList, DropDownWidth = 650, Margin = new Padding(2, 4, 3, 2)
            };
            // The open-source button starts disabled and is enabled only by a source selection.
            finderOpenSource = FinderButton("sources"); finderOpenSource.Text = VolvoText.T("Open source"); finderOpenSource.Enabled = false;
            sourceBar.Controls.Add(finderSourceList, 0, 0); sourceBar.Controls.Add(finderOpenSource, 1, 0); split.Panel2.Controls.Add(sourceBar);
            // Bringing finderVariantTabs to the front of Panel2's z-order makes WinForms dock it
            // after the source bar, so the bar keeps its bottom strip.
            split.Panel2.Controls.SetChildIndex(finderVariantTabs, 0);
            // Each filter handler does nothing while finderChanging is set. A scope change refills
            // the families before searching, because the family list depends on the scope.
            finderFilterScope.SelectedIndexChanged += delegate { if (!finderChanging) { FillFinderFamilies(); RunPartSearch(); RefreshCatalogueApplications(); } };
            finderFilterFamily.SelectedIndexChanged += delegate { if (!finderChanging) { RunPartSearch(); FillCatalogueModels(); RefreshCatalogueApplications(); } };
            finderIncludeCandidates.CheckedChanged += delegate { if (!finderChanging) { RunPartSearch(); RefreshCatalogueApplications(); } };
            finderRefresh.Click += delegate { if (TrialCatalogue.IsActive) OpenTrialSelection(true); else RefreshConsistentFinderCatalogue(); };
            finderCatalogueTools.Click += delegate { ShowFinderCatalogueTools(); };
            // Enabled only when finder reading is allowed, a FinderSourceChoice is selected and
            // source reading is allowed.
            finderSourceList.SelectedIndexChanged += delegate { finderOpenSource.Enabled = FinderReadAllowed && finderSourceList.SelectedItem is FinderSourceChoice && FinderSourceReadAllowed; };
            finderOpenSource.Click += delegate {
                // Access is checked again at click time because it can change after the button was
                // enabled, and the URL must pass PublicFinderUrl before it is opened.
                if (!FinderSourceReadAllowed) { ClearConsistentFinderSelection(); return; }
                FinderSourceChoice choice = finderSourceList.SelectedItem as FinderSourceChoice; if (choice != null && PublicFinderUrl(choice.Url)) OpenDeutzUrl(choice.Url);
            };
            // Enter searches at once and stops the typing timer so that the timer does not fire a
            // second search; SuppressKeyPress keeps the key from reaching the text box.
            partBox.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; typeTimer.Stop(); RunPartSearch(); } };
            BuildCatalogueApplications();
            // This handler always defers through BeginInvoke, even on the UI thread, and ignores
            // events that arrive before the handle exists.
            EventHandler access = delegate {
                if (IsDisposed || Disposing || !IsHandleCreated) return;
                try { BeginInvoke(new Action(RefreshConsistentFinderAccess)); } catch (InvalidOperationException) { }
            };
            PlanAccess.Changed += access; EmployeeAccess.Changed += access;
            // Polls for trial or read-permission changes that raise no event. It also refreshes
            // when reading is denied but a selection, a session, list items or details text still
            // remain.
            consistentFinderAccessTimer.Tick += delegate { if (finderLastTrial != TrialCatalogue.IsActive || finderLastAllowed != FinderReadAllowed || (!FinderReadAllowed && (finderSelectedPart != null || finderCatalogSession != null || partList.Items.Count > 0 || details.TextLength > 0))) RefreshConsistentFinderAccess(); };
            // The timer starts only once the form is shown, so that each refresh runs with a
            // window handle.
            Shown += delegate { vaultFormShown = true; consistentFinderAccessTimer.Start(); RefreshConsistentFinderAccess(); if (TrialCatalogue.IsActive) OpenTrialSelection(false); };
            FormClosed += delegate { consistentFinderAccessTimer.Dispose(); PlanAccess.Changed -= access; EmployeeAccess.Changed -= access; DisposeHyundaiMachineControl(); };
            // consistentFinderReady must be set before the first switch, because
            // SwitchConsistentFinderBrand returns immediately without it. The last-seen values are
            // initialised here so the timer's first tick does not see a spurious change.
            consistentFinderReady = true; finderLastAllowed = FinderReadAllowed; finderLastTrial = TrialCatalogue.IsActive; SwitchConsistentFinderBrand();
        }
        /// <summary>
        /// Index 0 is the "all" entry, which maps to null and means no scope filter; FinderFamily
        /// below follows the same rule.
        /// </summary>
        string FinderScope { get { return finderFilterScope == null || finderFilterScope.SelectedIndex <= 0 ? null : finderFilterScope.SelectedItem as string; } }
        string FinderFamily { get { return finderFilterFamily == null || finderFilterFamily.SelectedIndex <= 0 ? null : finderFilterFamily.SelectedItem as string; } }
        /// <summary>
        /// Saves the query for the outgoing brand in finderQueries and restores the incoming
        /// brand's query, with Cummins as the fallback when nothing is selected. It then discards
        /// every result, selection and catalogue session, so EnsureFinderCatalogue rebuilds for the
        /// new brand.
        /// </summary>
        void SwitchConsistentFinderBrand() {
            if (!consistentFinderReady || finderChanging) return;
            finderQueries[finderCurrentBrand] = partBox.Text; finderCurrentBrand = brandBox.SelectedItem as string ?? "Cummins";
            typeTimer.Stop(); DisposeHyundaiMachineControl(); ClearConsistentFinderSelection(); ClearCatalogueBatch(); catalogueApplicationResults.Items.Clear(); catalogueEngineSerial.Clear(); partList.Items.Clear(); listView.Items.Clear(); listHits.Clear(); listOther.Clear(); partHits.Clear(); curPart = -1; compactShown = false;
            if (deutzPanel != null) deutzPanel.Visible = false; if (volvoPanel != null) volvoPanel.Visible = false; split.Visible = true; finderCatalogSession = null;
            // Raised while the combo boxes are rebuilt so the filter handlers do not search
            // against half-reset state.
            finderChanging = true;
            try {
                string saved; partBox.Text = finderQueries.TryGetValue(finderCurrentBrand, out saved) ? saved : "";
                finderFilterScope.Items.Clear(); finderFilterScope.Items.Add(Cf("all")); finderFilterScope.SelectedIndex = 0;
                finderFilterFamily.Items.Clear(); finderFilterFamily.Items.Add(Cf("all")); finderFilterFamily.SelectedIndex = 0; catalogueEngineFamily.Items.Clear(); catalogueEngineModel.Items.Clear();
                // Scope filters show only for Volvo or Hyundai, and the catalogue filters only for
                // catalogue brands. In catalogue mode the tm tab's own controls are hidden and
                // catalogueMachinePanel is shown in front.
                Control[] scopeMode = { finderScopeLabel, finderFilterScope }; foreach (Control c in scopeMode) c.Visible = VolvoSelected || HyundaiSelected;
                Control[] catalogueMode = { finderFamilyLabel, finderFilterFamily, finderIncludeCandidates, finderCatalogueTools }; foreach (Control c in catalogueMode) c.Visible = CatalogueFinderSelected;
                foreach (Control c in tm.Controls) c.Visible = !CatalogueFinderSelected;
                catalogueMachinePanel.Visible = CatalogueFinderSelected; if (CatalogueFinderSelected) catalogueMachinePanel.BringToFront();
                hint1.Text = CatalogueFinderSelected ? Cf("hint") : L.T("hintPart");
                hintList.Text = CatalogueFinderSelected ? Cf("batchHint") : L.T("hintList")+"  "+L.T("dropHint")+"  "+L.T("clickForAll"); FitHintList();
            } finally { finderChanging = false; }
            finderVerifiedClaims.Visible = FinderReadAllowed && !TrialCatalogue.IsActive;
            // The inputs are enabled when reading is allowed and either a catalogue brand is
            // selected or data is loaded.
            partBox.Enabled = listBox.Enabled = FinderReadAllowed && (CatalogueFinderSelected || data != null); typeTimer.Stop();
            // There are three paths. A trial opens the trial selection. A catalogue brand loads
            // its session and searches, refreshing applications only when tm is the selected tab.
            // Any other brand needs loaded data.
            if (FinderReadAllowed && TrialCatalogue.IsActive) OpenTrialSelection(false);
            else if (FinderReadAllowed && CatalogueFinderSelected) { EnsureFinderCatalogue(); RunCatalogueFinderSearch(); if (tabs.SelectedTab == tm) RefreshCatalogueApplications(); }
            else if (FinderReadAllowed && data != null) { status.Text = StatusText(); RunPartSearch(); }
            UpdateFinderStockLabel();
            PlaceSplitter();
        }
        /// <summary>
        /// finderLoading blocks re-entry while a load is under way. A session is built only when
        /// none exists, and the brand flags are captured before loading begins.
        /// </summary>
        void EnsureFinderCatalogue() { if (!CatalogueFinderSelected || !FinderReadAllowed || finderLoading) return;
            try {
                if (finderCatalogSession == null) { if (DeutzSelected) EnsureDeutzLoaded(); BrandFinderSession session = null; bool deutz = DeutzSelected, caterpillar = CaterpillarSelected, bosch = BoschSelected, perkins = PerkinsSelected;
                    finderLoading = true; typeTimer.Stop();
                    try {
                        // Hyundai is tested first and Volvo is the fallback; for example, with
                        // Perkins selected preparedBrand is "PERKINS".
                        string preparedBrand = HyundaiSelected ? "HYUNDAI" : perkins ? "PERKINS" : bosch ? "BOSCH" : caterpillar ? "CATERPILLAR" : deutz ? "DEUTZ" : "VOLVO";
                        // A prepared session is used when one is available; otherwise
                        // PrepareUnifiedCatalogue runs the delegate, which builds the session and
                        // returns its catalogue.
                        if (!TryPreparedBrandSession(preparedBrand, out session)) PrepareUnifiedCatalogue(this, delegate { session = BuildPreparedBrandSession(preparedBrand); return session.Catalog; });
                    } finally { finderLoading = false; }
                    // Read access is checked again after the load, before the session is stored
                    // and wrapped.
                    RequireFinderRead(); finderCatalogSession = new ResponsiveBrandSession(session, this);
                    finderChanging = true; try {
                        finderFilterScope.Items.Clear(); finderFilterScope.Items.Add(Cf("all"));
                        foreach (string scope in session.Scopes()) finderFilterScope.Items.Add(scope);
                        finderFilterScope.SelectedIndex = 0;
                    } finally { finderChanging = false; }
                    FillFinderFamilies(); FillCatalogueModels();
                }
                BrandFinderSession ready = finderCatalogSession; if (ready == null) return;
                if (!FinderReadAllowed) { RefreshConsistentFinderAccess(); return; }
                // Permission is checked again after reading the counts. The ReferenceEquals test
                // skips the summary if a brand switch replaced the session in the meantime.
                int refs = ready.ReferenceCount, comparisons = ready.ComparisonCount; if (!FinderReadAllowed) { RefreshConsistentFinderAccess(); return; }
                if (!object.ReferenceEquals(ready, finderCatalogSession)) return; status.Text = ConsistentFinderText.F("summary", finderCurrentBrand, refs, comparisons);
            } catch (Exception ex) { finderCatalogSession = null; ClearConsistentFinderSelection(); hint1.Text = ex is UnauthorizedAccessException ? Cf("denied") : ex.Message; }
        }
        /// <summary>
        /// Rebuilds the family list for the current scope and keeps the previous family when it is
        /// still offered; otherwise it falls back to "all" at index 0. Without read access or a
        /// session, only "all" remains. If the session changes while families are being read, the
        /// list is left untouched.
        /// </summary>
        void FillFinderFamilies() { if (finderFilterFamily == null) return; bool old = finderChanging; finderChanging = true;
            try {
                string previous = FinderFamily; BrandFinderSession session = finderCatalogSession;
                List<string> families = FinderReadAllowed && session != null ? session.Families(FinderScope) : new List<string>();
                if (!object.ReferenceEquals(session, finderCatalogSession)) return;
                finderFilterFamily.Items.Clear(); finderFilterFamily.Items.Add(Cf("all")); foreach (string family in families) finderFilterFamily.Items.Add(family);
                finderFilterFamily.SelectedIndex = previous != null && finderFilterFamily.Items.Contains(previous) ? finderFilterFamily.Items.IndexOf(previous) : 0;
            } finally { finderChanging = old; }
        }
    }
}
