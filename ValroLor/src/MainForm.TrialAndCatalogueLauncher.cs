/*
 * Extends the main window with the trade-fair changes dialog and tab texts, the extra sales-page
 * actions, trial lookup pacing, the trial sample company menu, paged vault details, trial
 * catalogue loading and the shared-catalogue launcher bar. Several builders subscribe to the
 * static PlanAccess.Changed and EmployeeAccess.Changed events, unsubscribe on FormClosed, and
 * check InvokeRequired or post with BeginInvoke so that UI updates run on the form's thread. Trial
 * catalogue opening runs on a BackgroundWorker and uses vaultEpoch as a generation counter, so a
 * result that arrives after ForgetTrialView or after a newer open is dropped. Vault detail paging
 * keeps one cursor per page reached and resets it when the detail record changes. Catalogue
 * preparation funnels into RunCatalogueWork.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor {
public partial class MainForm : Form {
    /// <summary>
    /// Shows a modal list of trade-fair changes. The premium check runs first, then the busy and
    /// store checks, so a non-premium user never opens the store. Any failure while the dialog is
    /// built or shown goes to FairFail.
    /// </summary>
    private void FairShowChanges() {
      if (!FairRequirePremium()) { return; }
      if (fairBusy || !FairEnsureStore()) { return; }
      try {
        using (Form dialog = new Form { Text = L.T("fairChanges"), Width = MainForm.ReadableLegacyWidth, Height = 570,
                                  Font = this.Font, StartPosition = FormStartPosition.CenterParent,
                                  ShowInTaskbar = false }) {
          ListView items = new ListView { Dock = DockStyle.Fill, View = View.Details,
                                           FullRowSelect = true, GridLines = true };
          items.Columns.Add(L.T("fairVerified"), 160); items.Columns.Add(L.T("fairCompany"), 220);
          items.Columns.Add(L.T("fairChange"), 160); items.Columns.Add(L.T("fairEvidence"), MainForm.ContactListLimit);
          // The dialog lists Changes(false), while the badge counts Changes(true). Rows whose Read
          // flag is false get a "● " prefix on the timestamp, and the Kind value picks a localized
          // label through the key "fairChange_" + Kind.
          foreach (FairChange change in fairStore.Changes(false))
            items.Items.Add(new ListViewItem(new string[] { (change.Read ? "" : "● ") + change.Timestamp,
              change.Name, L.T("fairChange_" + change.Kind), change.Detail }));
          Label note = new Label { Dock = DockStyle.Top, Height = 52, Text = L.T("fairChangesNotice"), UseMnemonic = false };
          FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
          Button markRead = FairButton(actions); markRead.Text = L.T("fairMarkRead");
          // A user who may not modify trade data must still be able to read what changed and close the window.
          markRead.Enabled = !ims.ReadOnly && EmployeeAccess.Has("tradefairs.write");
          // Guard runs before anything is marked. If Guard or MarkChangesRead throws, the dialog
          // stays open and the note label shows the error instead. On success the badge is
          // refreshed so the main window's count matches the store before the dialog closes.
          markRead.Click += delegate { try { ims.Guard(); fairStore.MarkChangesRead(); FairRefreshChangesBadge();
            dialog.Close(); } catch (Exception e) { note.Text = L.F("fairError", e.Message); } };
          Button close = FairButton(actions); close.Text = L.T("btnClose");
          close.Click += delegate { dialog.Close(); };
          // WinForms docks controls in reverse order of the collection. Because the Fill list is
          // added first, it is laid out last and takes the space left between the top note and the
          // bottom button row.
          dialog.Controls.Add(items); dialog.Controls.Add(note); dialog.Controls.Add(actions);
          Quiet.Place(dialog, this); dialog.ShowDialog(this);
        }
      } catch (Exception e) { FairFail(e); }
    }
    /// <summary>
    /// The count is 0 when there is no store or work is busy, so the button shows only its plain
    /// name. A count of 3 gives the name plus " (3)", with digits formatted by the invariant
    /// culture.
    /// </summary>
    private void FairRefreshChangesBadge() {
      try {
        int count = fairStore == null || fairBusy ? 0 : fairStore.Changes(true).Count;
        fairChangesButton.Text = L.T("fairChanges") + (count > 0 ? " (" +
          count.ToString(CultureInfo.InvariantCulture) + ")" : "");
      } catch (Exception e) { FairFail(e); }
    }

    /// <summary>
    /// Re-applies localized text to every trade-fair control and returns at once if the tab was
    /// never built. It then refreshes the views whose text depends on the language: editions,
    /// catalogue label, results, plan access and product texts.
    /// </summary>
    private void ApplyTradeFairsLanguage() {
      if (pgFairs == null) { return; }
      pgFairs.Text = L.T("fairTab");
      fairTitle.Text = L.T("fairTitle");
      fairIntro.Text = L.T("fairLiveIntro") + " " + L.T("fairLicenseInternet");
      fairBrandLabel.Text = L.T("fairBrands"); fairCustomLabel.Text = L.T("fairCustomBrands");
      fairCountryLabel.Text = L.T("fairCountry"); fairCategoryLabel.Text = L.T("fairCategory");
      fairWordsLabel.Text = L.T("fairText"); fairFromLabel.Text = L.T("fairFrom");
      fairToLabel.Text = L.T("fairTo"); fairUpcoming.Text = L.T("fairUpcoming");
      fairPossible.Text = L.T("fairPossible"); fairAllBrands.Text = L.T("fairAllBrands");
      fairShortlistOnly.Text = L.T("fairOnlyShortlist");
      fairLiveButton.Text = L.T("fairLiveSearch"); fairCancelButton.Text = L.T("fairLiveCancel");
      fairSearchButton.Text = L.T("fairSearch"); fairSourcesButton.Text = L.T("fairSources");
      fairUpdateButton.Text = L.T("fairUpdate"); fairChangesButton.Text = L.T("fairChanges");
      fairDirectoryButton.Text = L.T("fairOpenOfficialSearch");
      fairEditionLabel.Text = L.T("fairChooseEdition");
      fairCatalogRefreshButton.Text = L.T("fairCatalogRefresh");
      fairHotelButton.Text = L.T("hotelReserve");
      FairApplyHotelWorkspaceLanguage();
      fairLiveStatusButton.Text = L.T("fairLiveSources"); fairProfileButton.Text = L.T("fairOpenProfile");
      fairExportButton.Text = L.T("fairExport"); fairSupplierButton.Text = L.T("fairAddSupplier");
      for (int i = 0; i < fairColumns.Length; i++)
        fairResults.Columns[i].Text = L.T(fairColumns[i]);
      FairFillEditions();
      FairRefreshCatalogLabel();
      FairRenderResults();
      FairRefreshPlanAccess();
      FairApplyProductLanguage();
      if (!fairBusy && fairStore != null) FairRefreshChangesBadge();
      // The status is replaced by the indexed-ready message only when nothing is busy. In
      // addition, either the tab has not been opened yet, or the current status equals one of the
      // texts L.All gives for either ready key. A status showing an error or a running search is
      // therefore kept across a language change.
      if (!fairBusy && (!fairOpened || System.Linq.Enumerable.Contains(L.All("fairLiveReady"), fairStatus.Text) ||
        System.Linq.Enumerable.Contains(L.All("fairIndexedReady"), fairStatus.Text)))
        FairMessage(L.T("fairIndexedReady"));
    }

    /// <summary>
    /// Builds the sales action row once. A non-null salesIncomingOrder marks it as built, so later
    /// calls return without adding a second row or duplicate handlers.
    /// </summary>
    private void BuildTradingUpgradeActions() {
      if (salesIncomingOrder != null) { return; }
      FlowLayoutPanel row = new FlowLayoutPanel { Name = "salesIncomingActions", Dock = DockStyle.Top,
        AutoSize = true, WrapContents = true, Padding = new Padding(6, 3, 6, 3) };
      salesIncomingOrder = TranslatedActionButton.Create("salesImportIncomingOrder", "");
      salesFutureOrders = TranslatedActionButton.Create("salesFutureOrders", "");
      salesShippingLabels = TranslatedActionButton.Create("salesShippingLabels", "");
      row.Controls.AddRange(new Control[] { salesIncomingOrder, salesFutureOrders, salesShippingLabels });
      pgSales.Controls.Add(row);
      salesIncomingOrder.Click += delegate { IncomingOrderImportFile(); };
      salesFutureOrders.Click += delegate { OpenFutureOrders(); };
      salesShippingLabels.Click += delegate { OpenShippingLabelsFromSales(); };
      // Access-change events can arrive off the UI thread, so the handler reposts itself there. If
      // the handle is gone between the check and BeginInvoke, the InvalidOperationException is
      // swallowed and the update is skipped.
      EventHandler refresh = delegate {
        if (IsDisposed || Disposing) { return; }
        if (InvokeRequired) {
          if (IsHandleCreated) { try { BeginInvoke(new Action(ApplyTradingUpgradeLanguage)); }
            catch (InvalidOperationException) { } }
          return;
        }
        ApplyTradingUpgradeLanguage();
      };
      PlanAccess.Changed += refresh; EmployeeAccess.Changed += refresh;
      // Detaching from the static events on close keeps them from holding the closed form and
      // calling into it.
      FormClosed += delegate { PlanAccess.Changed -= refresh; EmployeeAccess.Changed -= refresh; };
      ApplyTradingUpgradeLanguage();
    }

    /// <summary>
    /// Sets five-language button texts and enables each action from the plan and employee rights.
    /// Future orders need a loaded session, the sales plan, sales.read and data.read. Importing an
    /// invoice also needs a writable session, the imports, parts and stock plans, and stock.read,
    /// sales.write and data.write. Shipping labels need the stock plan and stock.read.
    /// </summary>
    private void ApplyTradingUpgradeLanguage() {
      if (salesIncomingOrder == null) { return; }
      salesIncomingOrder.Text = PlanText("Invoice from PO / quotation…", "Facturer un bon / devis…",
        "Facturar pedido / presupuesto…", "Rechnung aus Bestellung / Angebot…", "从订单／报价生成发票…");
      salesFutureOrders.Text = PlanText("Future Orders…", "Commandes à suivre…",
        "Pedidos pendientes…", "Offene Kundenbestellungen…", "待供订单…");
      salesShippingLabels.Text = PlanText("Shipping labels…", "Étiquettes d'expédition…",
        "Etiquetas de envío…", "Versandetiketten…", "发货标签…");
      bool signedIn = ims != null && ims.Loaded;
      bool shared = signedIn && PlanAccess.Has("sales") && EmployeeAccess.Has("sales.read") && EmployeeAccess.Has("data.read");
      salesFutureOrders.Enabled = shared;
      // ims.ReadOnly is only reached when shared is true, and shared already requires ims to be
      // non-null.
      salesIncomingOrder.Enabled = shared &&
        !ims.ReadOnly && PlanAccess.Has("imports") && PlanAccess.Has("parts") && PlanAccess.Has("stock") &&
        EmployeeAccess.Has("stock.read") && EmployeeAccess.Has("sales.write") && EmployeeAccess.Has("data.write");
      salesShippingLabels.Enabled = shared && PlanAccess.Has("stock") && EmployeeAccess.Has("stock.read");
    }

    /// <summary>
    /// Returns true at once when the trial catalogue is inactive, and false when it is active but
    /// the current lease is not a trial. Otherwise one TrialLookupPace per organization decides.
    /// Its state lives in a "&lt;organizationId&gt;.lock" file inside a trial-lookup folder next to
    /// the settings file, and it is rebuilt when the organization changes. For example, switching
    /// from organization A to B creates a pace bound to B.lock.
    /// </summary>
    private bool TrialLookupAllowed(string reference) {
      if (!TrialCatalogue.IsActive) { return true; }
      PlanLease lease = PlanAccess.Current;
      if (!TrialCatalogue.IsTrial(lease)) { return false; }
      if (trialLookupPace == null || trialLookupOwner != lease.OrganizationId) {
        trialLookupOwner = lease.OrganizationId;
        string folder = Path.Combine(Path.GetDirectoryName(L.SettingsFile()), "trial-lookup");
        // The clock is passed as a delegate returning UtcNow, so the pace works on UTC time.
        trialLookupPace = new TrialLookupPace(Path.Combine(folder, trialLookupOwner + ".lock"),
          delegate { return DateTime.UtcNow; });
      }
      if (trialLookupPace.Allow(reference)) { return true; }
      // A refused lookup clears the current part (curPart -1 means none, as VaultSectionBody
      // checks) and replaces the detail view with the pause message.
      curPart = -1; compactShown = false;
      ClearConsistentFinderSelection();
      SetStructuredFinderDetail(null, TrialLookupPauseText());
      return false;
    }


    /// <summary>
    /// Language indexes 5 and 6 get Portuguese and Arabic text directly. Every other language goes
    /// through ReadabilityText.P, which takes five variants. All versions state the same
    /// five-minute wait and the limit of 120 references.
    /// </summary>
    private static string TrialLookupPauseText() {
      if (L.Cur == 5) {
        return "Muitas referências consultadas em pouco tempo. Aguarde cinco minutos para continuar. Para listas grandes, pesquise até 120 referências por vez.";
      }
      if (L.Cur == 6) {
        return "تم البحث عن عدد كبير من المراجع خلال وقت قصير. انتظر خمس دقائق للمتابعة. للقوائم الكبيرة، ابحث عن 120 مرجعًا على الأكثر في كل مرة.";
      }
      return ReadabilityText.P(
        "Many different references were requested quickly. Try again in five minutes. For large lists, look up at most 120 references at a time.",
        "De nombreuses références ont été consultées en peu de temps. Réessayez dans cinq minutes. Pour une longue liste, recherchez au maximum 120 références à la fois.",
        "Se consultaron muchas referencias en poco tiempo. Vuelva a intentarlo en cinco minutos. Para listas largas, busque hasta 120 referencias a la vez.",
        "Viele verschiedene Referenzen wurden in kurzer Zeit abgefragt. Versuchen Sie es in fünf Minuten erneut. Suchen Sie in langen Listen höchstens 120 Referenzen auf einmal.",
        "短时间内查询了大量不同的参考编号。请在五分钟后重试。对于较长的清单，每次最多查询 120 个编号。");
    }

    /// <summary>
    /// Adds the trial company item to the File menu. Its visibility is recomputed when the menu
    /// opens, whenever plan or employee access changes, and once now.
    /// </summary>
    private void BuildTrialCompanyMenu() {
      trialCompanyMenu = new ToolStripMenuItem { Name = "trialCompanyOpen" };
      trialCompanyMenu.Click += delegate { ExploreTrialCompany(this); };
      readabilityFile.DropDownItems.Add(trialCompanyMenu);
      readabilityFile.DropDownOpening += new EventHandler(UpdateTrialCompanyMenu);
      PlanAccess.Changed += new EventHandler(UpdateTrialCompanyMenu);
      EmployeeAccess.Changed += new EventHandler(UpdateTrialCompanyMenu);
      FormClosed += delegate {
        // A new delegate over the same method and target compares equal to the one that was added,
        // so these removals detach the earlier handlers.
        PlanAccess.Changed -= new EventHandler(UpdateTrialCompanyMenu);
        EmployeeAccess.Changed -= new EventHandler(UpdateTrialCompanyMenu);
      };
      UpdateTrialCompanyMenu(null, EventArgs.Empty);
    }

    /// <summary>
    /// Posts itself to the UI thread only when a handle exists. Without a handle it sets visibility
    /// directly, which is what the construction-time call relies on.
    /// </summary>
    private void UpdateTrialCompanyMenu(object sender, EventArgs args) {
      if (IsDisposed || Disposing) { return; }
      if (IsHandleCreated && InvokeRequired) {
        BeginInvoke((Action)delegate { UpdateTrialCompanyMenu(null, EventArgs.Empty); });
        return;
      }
      trialCompanyMenu.Visible = TrialSampleCompany.Eligible(ims);
    }

    /// <summary>
    /// Eligibility is checked again at click time because access may have changed since the menu
    /// was shown. The sample and its window are disposed once the modal dialog closes, and any
    /// failure is reported with the innermost exception's message.
    /// </summary>
    private void ExploreTrialCompany(IWin32Window owner) {
      if (!TrialSampleCompany.Eligible(ims)) { return; }
      try {
        using (TrialSampleCompany sample = TrialSampleCompany.Open(ims)) {
          using (TrialSampleWindow window = new TrialSampleWindow(sample)) {
            window.Font = this.Font; window.Icon = Icon;
            window.ShowDialog(owner);
          }
        }
      } catch (Exception e) { Warn(e.GetBaseException().Message); }
    }

    /// <summary>
    /// Both buttons start hidden, and only VaultSectionBody makes them visible. Previous stops at
    /// page 0, and Next stops at the last cursor collected so far, before the section is shown
    /// again.
    /// </summary>
    void BuildVaultPaging(FlowLayoutPanel tools) {
      vaultPrevious = new Button { Name = "vaultPrevious", AutoSize = true, Visible = false };
      vaultNext = new Button { Name = "vaultNext", AutoSize = true, Visible = false };
      vaultPrevious.Click += delegate { if (vaultPage > 0) { vaultPage -= 1; ShowFinderDetailSection(); } };
      vaultNext.Click += delegate {
        if (vaultPage + 1 < vaultPages.Count) { vaultPage += 1; ShowFinderDetailSection(); }
      };
      tools.Controls.Add(vaultPrevious);
      tools.Controls.Add(vaultNext);
    }

    /// <summary>
    /// Renders one page of trial vault details. vaultPages holds the start cursor of every page
    /// reached so far. Page 0 comes from Start(curPart), and rendering a page returns the cursor
    /// after it. For example, on first view pages=[c0]; page 0 returns c1 with HasMore, so
    /// pages=[c0,c1], both buttons show, Previous is disabled and Next is enabled. After Next, page
    /// 1 renders from c1; if it has no more, nothing is appended and Next is disabled.
    /// </summary>
    string VaultSectionBody(string body) {
      if (vaultNext == null) { return body; }
      // Buttons are hidden first, so every early return leaves them hidden.
      vaultPrevious.Visible = vaultNext.Visible = false;
      // A different detail record invalidates the collected cursors, so paging restarts at page 0.
      if (!object.ReferenceEquals(pagingRecord, finderDetailRecord)) {
        pagingRecord = finderDetailRecord; vaultPages.Clear(); vaultPage = 0;
      }
      string heading = finderDetailSections.SelectedItem as string;
      // The plain body is returned unless the vault heading is selected, a valid part of the
      // current data is selected, the record belongs to this data, finder access is allowed, and
      // the data's vault scope is the active scope.
      if (heading != TrialVaultDetails.Heading || data == null || curPart < 0 ||
          curPart >= data.Number.Length || pagingRecord == null ||
          !object.ReferenceEquals(pagingRecord.Pack, data) ||
          !StructuredFinderAllowed || data.VaultScope == null ||
          data.VaultScope != TrialVault.ActiveScope()) { return body; }
      if (vaultPages.Count == 0) { vaultPages.Add(data.vaultDetails.Start(curPart)); }
      StringBuilder page = new StringBuilder();
      TrialVaultDetails.Cursor next = data.vaultDetails.Page(page, data, curPart, vaultPages[vaultPage]);
      // A cursor is appended only when viewing the last known page, so revisiting earlier pages
      // never adds duplicates.
      if (vaultPage + 1 == vaultPages.Count && next.HasMore) { vaultPages.Add(next); }
      vaultPrevious.Text = TrialCatalogue.Words("Previous", "Précédent", "Anterior", "Zurück",
                                                "上一页", "Anterior", "السابق");
      vaultNext.Text = TrialCatalogue.Words("Next", "Suivant", "Siguiente", "Weiter",
                                            "下一页", "Próximo", "التالي");
      vaultPrevious.Visible = vaultNext.Visible = vaultPages.Count > 1;
      vaultPrevious.Enabled = vaultPage > 0; vaultNext.Enabled = vaultPage + 1 < vaultPages.Count;
      return page.ToString().TrimEnd();
    }

    /// <summary>
    /// Incrementing vaultEpoch makes any completion still in flight fail its generation check. It
    /// then cancels the download, clears loading state and the current data, and drops prepared
    /// catalogues.
    /// </summary>
    void ForgetTrialView() {
      vaultEpoch += 1;
      if (vaultReader != null) { vaultReader.Cancel(); }
      vaultReader = null; vaultLoading = false; vaultOpening = null; pendingFinderData = null;
      data = null; DisposePreparedCatalogues(); ResetPartVariantCatalogue();
      if (finderDetailSurface != null) { ClearConsistentFinderSelection(); }
    }
    /// <summary>
    /// Opens the vault catalogue for the selected brand in the background. Without force, it does
    /// nothing if the same brand is already loading or already loaded for the active scope. A null
    /// scope only clears the view.
    /// </summary>
    void OpenTrialSelection(bool force) {
      if (!vaultFormShown || !TrialCatalogue.IsActive || !FinderReadAllowed) { return; }
      if (!IsHandleCreated || IsDisposed || Disposing) { return; }
      string brand = TrialVault.Brand(brandBox.SelectedItem as string);
      if (brand == null) { return; }
      string scope = TrialVault.ActiveScope();
      if (scope == null) { ForgetTrialView(); return; }
      if (!force && ((vaultLoading && vaultOpening == brand) || (data != null &&
          data.VaultBrand == brand && data.VaultScope == scope))) { return; }
      // The generation is captured after ForgetTrialView has incremented the epoch, so only this
      // request's completion matches it.
      ForgetTrialView(); int generation = vaultEpoch;
      vaultLoading = true; vaultOpening = brand;
      // Finder inputs are disabled while the vault loads.
      partBox.Enabled = listBox.Enabled = machPartBox.Enabled = modelBox.Enabled =
        makeBox.Enabled = typeBox.Enabled = false; status.Text = TrialCatalogue.Opening;
      CatalogueDownloader client = new CatalogueDownloader(null,
        LicenseGate.CatalogueCredential, LicenseDeviceIdentity.Id, LicenseDeviceIdentity.Name);
      vaultReader = client;
      BackgroundWorker worker = new BackgroundWorker();
      // OpenVault runs on the worker thread, and its Data result becomes the worker's Result.
      worker.DoWork += delegate(object sender, DoWorkEventArgs args) {
        args.Result = client.OpenVault(brand, scope);
      };
      worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs args) {
        worker.Dispose(); Exception error = args.Error;
        // Result is read only when Error is null, because reading it after a failure rethrows the
        // error.
        Data loaded = error == null ? (Data)args.Result : null;
        if (!IsDisposed && !Disposing && IsHandleCreated) {
          // Completion is posted back to the UI thread. If the form lost its handle meanwhile, the
          // post fails and the result is dropped.
          try { BeginInvoke((Action)delegate { CompleteTrialSelection(generation, scope, loaded, error); }); }
          catch (InvalidOperationException) { }
        }
      };
      worker.RunWorkerAsync();
    }

    /// <summary>
    /// Drops stale results whose generation no longer matches. Access, activity and scope are
    /// checked again because they may have changed during the download.
    /// </summary>
    void CompleteTrialSelection(int generation, string scope, Data loaded, Exception error) {
      if (IsDisposed || Disposing || generation != vaultEpoch) { return; }
      vaultLoading = false; vaultReader = null;
      if (!FinderReadAllowed || !TrialCatalogue.IsActive || scope != TrialVault.ActiveScope()) { return; }
      if (error != null) {
        CatalogueFailure failure = error as CatalogueFailure;
        // Errors map in this order: a missing file, then a CatalogueFailure code with the vault
        // folder, then a cryptographic failure, and otherwise a generic open failure.
        status.Text = error is FileNotFoundException ? TrialCatalogue.MissingParts :
                      failure != null ? CatalogueDownload.FailureText(failure.Code, TrialVault.VaultFolder(scope)) :
                      error is CryptographicException ? TrialCatalogue.DeviceLocked :
                      TrialCatalogue.OpenFailed;
        return;
      }
      // Loaded data is handed over as pending, then published, and the part search is run again
      // against it.
      pendingFinderData = loaded; PublishFinderCatalogue(); RunPartSearch();
    }

    /// <summary>
    /// Registers the launcher's localized strings with L.A, then moves the finder's split and
    /// deutzPanel into a fill panel beneath a new top bar. The bar holds the shared-catalogue
    /// button, the manufacturer finder button and a hint label.
    /// </summary>
    void BuildUnifiedCatalogueLauncher() {
      L.A("unified.open", "Shared catalogue", "Catalogue commun", "Catálogo común",
          "Gemeinsamer Katalog", "统一零件目录");
      L.A("unified.hint", "Search brands, replacements and engine applications together.",
          "Recherchez marques, remplacements et applications moteur ensemble.",
          "Busque marcas, sustituciones y aplicaciones de motor juntas.",
          "Marken, Ersetzungen und Motoranwendungen gemeinsam durchsuchen.",
          "统一搜索品牌、替代链及发动机适用信息。");
      L.A("unified.unavailable", "The catalogue could not be opened. Check your access and reload your catalogues.",
          "Le catalogue n'a pas pu être ouvert. Vérifiez votre accès et actualisez les catalogues.",
          "No se pudo abrir el catálogo. Compruebe su acceso y vuelva a cargar los catálogos.",
          "Katalog konnte nicht geöffnet werden. Zugriff prüfen und Kataloge neu laden.",
          "无法打开目录。请检查访问权限并重新加载目录。");
      L.A("unified.loading", "Preparing catalogue…", "Préparation du catalogue…",
          "Preparando el catálogo…", "Katalog wird vorbereitet…", "正在准备目录…");
      L.A("unified.note", "Needed once after each update. Afterwards the catalogue opens at once.",
          "Nécessaire une fois après chaque mise à jour. Ensuite, le catalogue s'ouvre immédiatement.",
          "Necesario una vez después de cada actualización. Después, el catálogo se abre al instante.",
          "Einmal nach jedem Update nötig. Danach öffnet sich der Katalog sofort.",
          "每次更新后只需一次。之后目录会立即打开。");
      L.A("unified.background", "Continue in background", "Continuer en arrière-plan",
          "Continuar en segundo plano", "Im Hintergrund fortsetzen", "在后台继续");
      L.A("unified.preparing", "The catalogue is still being prepared in the background. It opens at once when it is ready.",
          "Le catalogue est encore en préparation en arrière-plan. Il s'ouvrira immédiatement dès qu'il sera prêt.",
          "El catálogo aún se está preparando en segundo plano. Se abrirá al instante cuando esté listo.",
          "Der Katalog wird noch im Hintergrund vorbereitet. Er öffnet sich sofort, sobald er bereit ist.",
          "目录仍在后台准备中。准备好后会立即打开。");
      L.A("unified.ready", "Catalogue ready.", "Catalogue prêt.", "Catálogo listo.",
          "Katalog bereit.", "目录已就绪。");
      L.A("unified.phase.load", "Reading catalogue data", "Lecture des données du catalogue",
          "Leyendo los datos del catálogo", "Katalogdaten werden gelesen", "正在读取目录数据");
      L.A("unified.phase.parts", "Writing parts: {0:N0}", "Écriture des pièces : {0:N0}",
          "Escribiendo piezas: {0:N0}", "Teile werden geschrieben: {0:N0}", "正在写入零件：{0:N0}");
      L.A("unified.phase.links", "Writing replacements and engine applications",
          "Écriture des remplacements et applications moteur",
          "Escribiendo sustituciones y aplicaciones de motor",
          "Ersetzungen und Motoranwendungen werden geschrieben",
          "正在写入替代关系和发动机适用信息");
      L.A("unified.phase.index", "Building search indexes", "Création des index de recherche",
          "Creando índices de búsqueda", "Suchindizes werden erstellt", "正在建立搜索索引");
      L.A("unified.phase.check", "Checking the catalogue", "Vérification du catalogue",
          "Comprobando el catálogo", "Katalog wird geprüft", "正在检查目录");
      L.A("unified.phase.verify", "Saving the catalogue", "Enregistrement du catalogue",
          "Guardando el catálogo", "Katalog wird gespeichert", "正在保存目录");
      Panel body = new Panel { Dock = DockStyle.Fill };
      pgFinder.Controls.Remove(split); pgFinder.Controls.Remove(deutzPanel);
      body.Controls.Add(split); body.Controls.Add(deutzPanel);
      FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 37,
        Padding = new Padding(6, 3, 6, 3), WrapContents = false, BackColor = Color.White };
      unifiedCatalogButton = new Button { Name = "unifiedCatalogButton", Height = 27,
        FlatStyle = FlatStyle.System, UseMnemonic = false, Margin = new Padding(2, 1, 8, 1) };
      unifiedCatalogHint = new Label {
        AutoEllipsis = true, UseMnemonic = false, Height = 27,
        TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(2, 1, 2, 1) };
      // The hint width is the bar width minus both buttons and 50, with a floor of 60. For
      // example, a bar of 800 with buttons of 150 and 120 gives 480, while a bar of 300 gives -20
      // and is raised to 60.
      Action layout = unifiedCatalogLayout = delegate {
        unifiedCatalogHint.Width = Math.Max(60, bar.ClientSize.Width -
          unifiedCatalogButton.Width - (manufacturerFinderButton == null ? 0 : manufacturerFinderButton.Width) - 50); };
      bar.Controls.Add(unifiedCatalogButton);
      bar.Controls.Add(BuildManufacturerFinderButton());
      bar.Controls.Add(unifiedCatalogHint);
      bar.Resize += delegate { layout(); };
      // The fill body is added before the bar, so the bar docks to the top first and the body
      // takes the rest.
      pgFinder.Controls.Add(body); pgFinder.Controls.Add(bar);
      unifiedCatalogButton.Click += delegate { OpenSharedExplorer(null); };
      // Access changes post a text refresh only when a handle exists. A language change applies
      // the texts directly and recomputes the hint width, because button widths change with the
      // text.
      EventHandler refresh = delegate {
        if (IsDisposed || !IsHandleCreated) { return; }
        BeginInvoke((Action)ApplyUnifiedCatalogueLanguage);
      };
      PlanAccess.Changed += refresh; EmployeeAccess.Changed += refresh;
      EventHandler language = delegate { ApplyUnifiedCatalogueLanguage(); layout(); };
      langBox.SelectedIndexChanged += language;
      FormClosed += delegate {
        PlanAccess.Changed -= refresh; EmployeeAccess.Changed -= refresh;
        langBox.SelectedIndexChanged -= language;
      };
      ApplyUnifiedCatalogueLanguage(); layout();
    }

    /// <summary>
    /// Refuses while any earlier preparation left running in the background is still counted. It
    /// shows the preparing status and throws CataloguePreparingException instead of starting
    /// another build. Otherwise it builds and allows the user to move the work to the background.
    /// </summary>
    UnifiedPartCatalog PrepareUnifiedCatalogue(Form owner, Func<UnifiedPartCatalog> build) {
      if (abandonedPreparations > 0) {
        if (!IsDisposed && !Disposing && status != null) { status.Text = L.T("unified.preparing"); }
        throw new CataloguePreparingException();
      }
      return RunCatalogueWork(owner, build, true);
    }

    /// <summary>
    /// Same work as PrepareUnifiedCatalogue, but without the background option and without the
    /// abandoned-preparation check.
    /// </summary>
    UnifiedPartCatalog RunCatalogueBatch(Form owner, Func<UnifiedPartCatalog> build) {
      return RunCatalogueWork(owner, build, false);
    }

    /// <summary>
    /// Reuses an already prepared catalogue when one exists. Otherwise it builds the unified
    /// projection without the background option, passing true as the final argument.
    /// </summary>
    UnifiedPartCatalog PrepareSharedCatalogueForImport(Form owner) {
      UnifiedPartCatalog ready;
      if (TryPreparedCatalogue(out ready)) { return ready; }
      return RunCatalogueWork(owner, BuildUnifiedCatalogueProjection, false, true);
    }

    /// <summary>
    /// Passes allowBackground for both trailing parameters of the four-argument overload.
    /// </summary>
    UnifiedPartCatalog RunCatalogueWork(Form owner, Func<UnifiedPartCatalog> build, bool allowBackground) {
      return RunCatalogueWork(owner, build, allowBackground, allowBackground);
    }

  }
}
