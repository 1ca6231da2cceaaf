/*
 * Adds two features to the main form: a Home tab summarising sales, stock and customers, and a
 * flow that reads a part list from a file, lets the user review it, and shows the result in the
 * parts list. The dashboard's sections depend on both the plan and the employee permissions.
 * RefreshHomeDashboard rebuilds its rows only while the Home tab is selected and the form is
 * visible. For an import, ReadReviewedImportedDocument picks a file, sends PDFs and pictures
 * through OCR and other files through InvoiceImport, then shows the review dialog.
 * OpenReviewedInvoice resolves the included lines and stores them with their catalogue for
 * FillReviewedImportRows, whose lookups are cached until the document, catalogue or data object
 * changes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Shows view modally and closes it as soon as CanSearch(source) turns false or the search
        /// actor differs from the one captured on entry. This is checked every 200 ms by the timer
        /// and whenever plan or employee access raises Changed.
        /// </summary>
        private void ShowGlobalPreview(Form view, GlobalSource source)
        {
            string actor = GlobalSearchActor();
            using (var close = new Timer { Interval = 200 })
            {
                Func<bool> allowed = () => CanSearch(source) && actor == GlobalSearchActor();
                Action check = () => { if (!view.IsDisposed && !allowed()) view.Close(); };
                // Access events may arrive off the UI thread, so the check is marshalled with
                // BeginInvoke. If the handle is not created yet the event is ignored and the timer
                // covers it. An InvalidOperationException from a handle going away in between is
                // swallowed.
                EventHandler checkLater = (sender, args) =>
                {
                    if (view.IsDisposed || !view.IsHandleCreated) return;
                    if (view.InvokeRequired) { try { view.BeginInvoke(check); } catch (InvalidOperationException) {} }
                    else check();
                };
                // KeyPreview lets Escape close the view even when a child control has focus.
                view.KeyPreview = true;
                view.KeyDown += delegate(object sender, KeyEventArgs e)
                {
                    if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; view.Close(); }
                };
                close.Tick += delegate { check(); };
                // Handlers are attached before the dialog opens and removed in finally, so the
                // access events hold no reference to the view after it closes.
                PlanAccess.Changed += checkLater;
                EmployeeAccess.Changed += checkLater;
                try
                {
                    Quiet.Place(view, this);
                    close.Start();
                    // If access is already gone on entry, the dialog never opens and the timer is
                    // simply disposed.
                    if (allowed()) view.ShowDialog(this);
                }
                finally
                {
                    PlanAccess.Changed -= checkLater;
                    EmployeeAccess.Changed -= checkLater;
                }
            }
        }

        private void BuildHomeDashboard()
        {
            // The Home tab is built in code, then inserted at index 0 and selected at the end.
            dashboardPage = new TabPage { Name = "homeDashboard" };
            dashboardRows = new ListView
            {
                Name = "homeSummary", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
                MultiSelect = false, HideSelection = false, HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            // Headers start empty; ApplyHomeDashboardLanguage fills them.
            dashboardRows.Columns.Add("", 255); dashboardRows.Columns.Add("", 390);
            dashboardRefresh = new Button { Name = "refreshHome", AutoSize = true, FlatStyle = FlatStyle.System };
            FlowLayoutPanel bar = new FlowLayoutPanel
                { Dock = DockStyle.Top, Height = 42, Padding = new Padding(6, 3, 0, 0), AutoSize = true };
            bar.Controls.Add(dashboardRefresh);
            dashboardPage.Controls.Add(dashboardRows); dashboardPage.Controls.Add(bar);
            // A row's Tag is an ImsDoc, a TabPage or null, and OpenHomeRow decides what each one
            // opens.
            dashboardRows.ItemActivate += delegate { if (dashboardRows.SelectedItems.Count != 0) OpenHomeRow(dashboardRows.SelectedItems[0].Tag); };
            dashboardRefresh.Click += delegate { RefreshHomeDashboard(); };
            // Refreshes are triggered by the button, by selecting the tab and by the form's first
            // Shown. RefreshHomeDashboard ignores calls made while the tab is not selected.
            mainTabs.SelectedIndexChanged += delegate { if (mainTabs.SelectedTab == dashboardPage) RefreshHomeDashboard(); };
            Shown += delegate { RefreshHomeDashboard(); };
            mainTabs.TabPages.Insert(0, dashboardPage);
            mainTabs.SelectedTab = dashboardPage;
        }

        /// <summary>
        /// Each section needs both the plan feature and the matching employee read permission.
        /// </summary>
        private bool DashboardSales { get { return PlanAccess.Has("sales") && EmployeeAccess.Has("sales.read"); } }
        private bool DashboardStock { get { return PlanAccess.Has("stock") && EmployeeAccess.Has("stock.read"); } }
        private bool DashboardCustomers { get { return PlanAccess.Has("customers") && EmployeeAccess.Has("customers.read"); } }

        private void UpdateHomeDashboardAccess()
        {
            if (dashboardPage == null) return;
            // Fingerprint of the three section flags, e.g. "True/False/True". When it matches the
            // last one, nothing happens. Otherwise the rows are cleared even if the tab is hidden,
            // so figures from a revoked section do not stay on screen.
            string current = DashboardSales + "/" + DashboardStock + "/" + DashboardCustomers;
            if (current == dashboardPermissions) return;
            dashboardPermissions = current;
            dashboardRows.Items.Clear();
            if (mainTabs.SelectedTab == dashboardPage) RefreshHomeDashboard();
        }

        private void ApplyHomeDashboardLanguage()
        {
            if (dashboardPage == null) return;
            // PlanText receives the same text in English, French, Spanish, German and Chinese, in
            // that order.
            dashboardPage.Text = PlanText("Home", "Accueil", "Inicio", "Start", "主页");
            dashboardRefresh.Text = PlanText("Refresh", "Actualiser", "Actualizar", "Aktualisieren", "刷新");
            dashboardRows.Columns[0].Text = PlanText("Workspace", "Espace de travail", "Área de trabajo", "Arbeitsbereich", "工作区");
            dashboardRows.Columns[1].Text = PlanText("Summary", "Synthèse", "Resumen", "Übersicht", "摘要");
            dashboardRows.AccessibleName = dashboardPage.Text;
            // Row labels are localised when they are filled, so a visible dashboard is rebuilt to
            // pick up the new language.
            if (mainTabs.SelectedTab == dashboardPage) RefreshHomeDashboard();
        }

        private void OpenHomeRow(object destination)
        {
            ImsDoc doc = destination as ImsDoc;
            if (doc != null)
            {
                // The document must still exist in ims.Docs and sales must still be allowed;
                // otherwise activation does nothing.
                if (!DashboardSales || !ims.Docs.Contains(doc)) return;
                mainTabs.SelectedTab = pgSales;
                // If the tab change did not take effect, stop before touching the sales list.
                if (mainTabs.SelectedTab != pgSales) return;
                // Resetting the filter to its first entry and reloading puts the document in
                // sDocsShown. Its index there is then used directly as the row index in sDocs.
                sDocFilter.SelectedIndex = 0;
                RefreshDocs();
                int row = sDocsShown.IndexOf(doc);
                if (row < 0) return;
                sDocs.SelectedIndices.Clear();
                sDocs.Items[row].Selected = true;
                sDocs.Items[row].Focused = true;
                sDocs.EnsureVisible(row);
                sDocs.Focus();
            }
            else
            {
                TabPage page = destination as TabPage;
                // Only these three pages are accepted, each with its own permission check. The
                // null tag of the placeholder row matches none of them.
                if ((page == pgInv && DashboardStock) || (page == pgSales && DashboardSales) || (page == pgClients && DashboardCustomers))
                    mainTabs.SelectedTab = page;
            }
        }

        private void AddHomeRow(string label, string value, object destination)
        {
            dashboardRows.Items.Add(new ListViewItem(new string[] { label, value }) { Tag = destination });
        }

        private void RefreshHomeDashboard()
        {
            // Filling is skipped unless the Home tab is on screen; the tab-change and Shown
            // handlers call again later.
            if (dashboardRows == null || IsDisposed || !Visible || mainTabs.SelectedTab != dashboardPage) return;
            dashboardRows.BeginUpdate();
            try
            {
                dashboardRows.Items.Clear();
                // Returning here still runs EndUpdate in finally, leaving the list empty.
                if (ims == null || !ims.Loaded) return;
                DateTime today = DateTime.Today;
                if (DashboardSales)
                {
                    string label = PlanText("Invoiced today, net of cancellations", "Facturé ce jour, annulations déduites", "Facturado hoy, tras anulaciones", "Heute fakturiert, abzüglich Stornos", "今日开票额（扣除作废）");
                    // Totals are kept per currency code in ordinal order, so "EUR" is listed
                    // before "USD".
                    SortedDictionary<string, decimal> totals = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
                    int unknown = 0;
                    // Today's sales add their Net and today's cancellations subtract it. For
                    // example, a 100 EUR sale and a 30 EUR cancellation show "70.00 EUR",
                    // formatted in the current culture.
                    AddHomeSales(ims.Sales(today, today), 1, totals, ref unknown);
                    AddHomeSales(ims.Cancellations(today, today), -1, totals, ref unknown);
                    // "0" appears only when there are neither totals nor unknown entries. If every
                    // entry has an unknown currency, the joined value is empty and the next row
                    // gives the count.
                    AddHomeRow(label, totals.Count == 0 && unknown == 0 ? "0" : string.Join("   ", System.Linq.Enumerable.Select(totals, delegate(KeyValuePair<string, decimal> pair) { return pair.Value.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " " + pair.Key; })), pgSales);
                    if (unknown > 0) AddHomeRow(PlanText("Entries with unconfirmed currency", "Écritures à devise non confirmée", "Apuntes con moneda sin confirmar", "Buchungen mit unbestätigter Währung", "币种未确认的记录"), unknown.ToString(), pgSales);
                    // Counts every open quotation, whatever its date.
                    AddHomeRow(PlanText("Open quotations", "Devis en cours", "Presupuestos abiertos", "Offene Angebote", "未结报价单"), System.Linq.Enumerable.Count(ims.Docs, delegate(ImsDoc d) { return d.Type == "QUO" && d.Status == "open"; }).ToString(), pgSales);
                }
                // Archived items are excluded, and an item exactly at its reorder level counts.
                if (DashboardStock)
                    AddHomeRow(PlanText("At or below reorder level", "Articles au seuil de réapprovisionnement", "Artículos en el punto de reposición o por debajo", "Artikel am oder unter dem Meldebestand", "达到或低于补货点的零件"), System.Linq.Enumerable.Count(ims.Items.Values, delegate(ImsItem i) { return !ims.IsItemArchived(i.Id) && i.Qty <= i.Reorder; }).ToString(), pgInv);
                // If any account is in an unknown state, the user is told to check the ledger
                // instead of getting a count. Otherwise distinct keys with Overdue above zero are
                // counted, so two overdue accounts with the same key count as one customer.
                if (DashboardCustomers && erp != null)
                {
                    List<AccountState> accounts = Accounts.All(ims, erp, today);
                    string value = System.Linq.Enumerable.Any(accounts, delegate(AccountState a) { return a.Unknown; })
                        ? PlanText("Check the customer ledger", "Vérifier le grand livre clients", "Revisar el libro de clientes", "Debitorenkonto prüfen", "请检查客户账簿")
                        : System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(accounts, delegate(AccountState a) { return a.Overdue > 0; }), delegate(AccountState a) { return a.Key; }))).ToString();
                    AddHomeRow(PlanText("Customers with overdue items", "Clients avec des échéances impayées", "Clientes con partidas vencidas", "Kunden mit überfälligen Posten", "有逾期款项的客户"), value, pgClients);
                }
                if (DashboardSales)
                {
                    string recentHeader = PlanText("Recent documents", "Documents récents", "Documentos recientes", "Letzte Belege", "最近的单据");
                    // Takes the five newest numbered documents. They are sorted descending by
                    // Created, or by Date when Created is empty, compared as ordinal strings, with
                    // ties broken by document number descending.
                    List<ImsDoc> recent = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(System.Linq.Enumerable.ThenByDescending(System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.Where(ims.Docs, delegate(ImsDoc d) { return !string.IsNullOrEmpty(d.No); }), delegate(ImsDoc d) { return string.IsNullOrEmpty(d.Created) ? d.Date : d.Created; }, StringComparer.Ordinal), delegate(ImsDoc d) { return d.No; }, StringComparer.Ordinal), 5));
                    // A single "0" row keeps the header visible when there is nothing to show.
                    // Each real row carries its document, so activating it selects that document
                    // on the Sales tab.
                    if (recent.Count == 0) AddHomeRow(recentHeader, "0", pgSales);
                    foreach (ImsDoc d in recent) AddHomeRow(recentHeader, d.Date + "   " + d.No, d);
                }
                // Placeholder for a profile with no allowed section; its null tag makes activation
                // a no-op.
                if (dashboardRows.Items.Count == 0)
                    AddHomeRow(dashboardPage.Text, PlanText("Your profile has no dashboard records to display.", "Aucune donnée à afficher pour ce profil.", "Este perfil no tiene datos que mostrar.", "Für dieses Profil sind keine Daten verfügbar.", "当前用户无可显示的数据。"), null);
            }
            finally
            {
                dashboardRows.EndUpdate();
            }
        }

        /// <summary>
        /// Adds each document's Net times sign to its currency's total. A currency that is not
        /// exactly three letters A to Z is counted as unknown and skipped. So is one that is only
        /// inferred, meaning the document has no own or historical currency while the ledger is
        /// unconfirmed. A missing key starts from 0 via TryGetValue.
        /// </summary>
        private void AddHomeSales(IEnumerable<ImsDoc> documents, int sign, SortedDictionary<string, decimal> totals, ref int unknown)
        {
            foreach (ImsDoc d in documents)
            {
                string currency = CurrencyLedger.DocumentCurrency(ims, d);
                if (currency.Length != 3 || System.Linq.Enumerable.Any(currency, delegate(char c) { return c < 'A' || c > 'Z'; }) || (string.IsNullOrEmpty(d.Currency) && CurrencyLedger.HistoricalCurrency(d) == "" && !CurrencyLedger.Confirmed(ims)))
                {
                    unknown++;
                    continue;
                }
                decimal courant; totals.TryGetValue(currency, out courant);
                totals[currency] = courant + sign * d.Net;
            }
        }

        /// <summary>
        /// Same as the two-argument overload, without requiring quantities.
        /// </summary>
        private ImportedPartDocument ReadReviewedImportedDocument(string path)
        {
            return ReadReviewedImportedDocument(path, false);
        }

        private ImportedPartDocument ReadReviewedImportedDocument(string path, bool requireQuantities)
        {
            // Guard runs again after each dialog or catalogue step below, not only on entry.
            ImportedPartAdapter.Guard();
            // A null path asks the user for a file; cancelling returns null.
            if (path == null)
            {
                using (var choose = new OpenFileDialog
                {
                    RestoreDirectory = true,
                    Filter = "Excel, Word, CSV, PDF, photos|*.xlsx;*.xlsm;*.xls;*.docx;*.docm;*.dotx;*.dotm;*.csv;*.tsv;*.txt;*.pdf;*.png;*.jpg;*.jpeg;*.jfif;*.tif;*.tiff;*.bmp;*.gif|All files|*.*",
                    Title = ImportedPartText.K("list.title")
                })
                {
                    if (choose.ShowDialog(this) != DialogResult.OK) return null;
                    path = choose.FileName;
                }
            }
            ImportedPartAdapter.Guard();
            // Pictures in an unreadable format are rejected with an exception, which
            // OpenReviewedInvoice turns into a warning box.
            if (PartListImageInput.IsUnreadablePicture(path)) throw new InvalidDataException(ImportedPartText.K("img.type"));
            // PDFs and supported pictures go through the OCR progress dialog; every other file is
            // read by InvoiceImport.
            bool pictureInput = PartOcrImport.IsPdf(path) || PartListImageInput.IsSupportedFile(path);
            ImportedPartDocument importedDocument;
            if (pictureInput)
            {
                using (var wait = new PartOcrProgressForm(path))
                {
                    Quiet.Place(wait, this);
                    // A non-OK result with an error text is a failure and throws; without one it
                    // is a user cancel and returns null.
                    if (wait.ShowDialog(this) != DialogResult.OK)
                    {
                        if (wait.Error != "") throw new InvalidDataException(wait.Error);
                        return null;
                    }
                    // The OCR document is disposed when this block ends, so the review dialog is
                    // shown and finished inside it.
                    using (PartOcrDocument ocr = wait.Document)
                    {
                        if (ocr.Original.Error != "") throw new InvalidDataException(ocr.Original.Error);
                        if (ocr.Original.Protected) throw new InvalidDataException(ImportedPartText.K("file.protected"));
                        // A review is needed when OCR flags one or read any line. Flagged with no
                        // lines at all means nothing usable was read, reported via NothingRead.
                        bool ocrReview = ocr.NeedsReview || ocr.Lines.Count > 0;
                        if (ocrReview && ocr.Lines.Count == 0) throw new InvalidDataException(NothingRead(ocr, path));
                        importedDocument = ImportedPartAdapter.FromOcr(ocr, path);
                        // The source pages go to the review, and the picture flag pre-ticks
                        // recognised lines and hides lines without a number.
                        return ReviewImportedDocument(importedDocument, ocr.Source.Pages, requireQuantities, ocrReview);
                    }
                }
            }
            // Non-picture files get no source pages and the picture flag is false.
            importedDocument = ImportedPartAdapter.FromImportResult(InvoiceImport.Read(path), path);
            return ReviewImportedDocument(importedDocument, null, requireQuantities, false);
        }

        private static string NothingRead(PartOcrDocument ocr, string path)
        {
            // Picks a message from the OCR warnings by case-insensitive substring, checking the
            // missing-language warning first. The fallback text differs for a supported picture
            // and for any other document such as a PDF.
            if (System.Linq.Enumerable.Any(ocr.Warnings, delegate(string w) { return w.IndexOf("No installed Windows OCR language", StringComparison.OrdinalIgnoreCase) >= 0; })) return ImportedPartText.K("note.noLanguage");
            if (System.Linq.Enumerable.Any(ocr.Warnings, delegate(string w) { return w.IndexOf("OCR unavailable", StringComparison.OrdinalIgnoreCase) >= 0; })) return ImportedPartText.K("note.ocrFailed");
            return ImportedPartText.K(PartListImageInput.IsSupportedFile(path) ? "ocr.noText" : "ocr.noTextDocument");
        }

        /// <summary>
        /// If the current finder brand cannot be canonicalised, the resolver gets an empty brand
        /// instead of the import failing.
        /// </summary>
        private MixedBrandResolver ImportResolver(ICatalogReadStore catalog)
        {
            string currentBrand = "";
            try { currentBrand = BrandCatalogRules.CanonicalBrand(finderCurrentBrand); }
            catch (ArgumentException) { }
            return new MixedBrandResolver(catalog, currentBrand);
        }

        private ImportedPartDocument ReviewImportedDocument(ImportedPartDocument document, IEnumerable<CompanySourcePage> pages, bool requireQuantities, bool picture)
        {
            ImportedPartAdapter.Guard();
            UnifiedPartCatalog catalog = PrepareSharedCatalogueForImport(this);
            ImportedPartAdapter.Guard();
            using (var review = new ImportedPartReviewForm(document, ImportResolver(catalog)))
            {
                review.RequireQuantities = requireQuantities;
                review.TickRecognised = picture;
                review.HideLinesWithoutNumber = picture;
                if (pages != null) review.AttachSourcePages(pages);
                Quiet.Place(review, this);
                // Result is returned only when the review ends with OK; any other close gives
                // null.
                return review.ShowDialog(this) == DialogResult.OK ? review.Result : null;
            }
        }

        private void OpenReviewedInvoice(string path)
        {
            // Any exception from reading, reviewing or resolving becomes a warning box. Because
            // the shown import state is assigned only after resolution, a failure leaves the
            // previous import in place.
            try
            {
                ImportedPartDocument reviewed = ReadReviewedImportedDocument(path);
                if (reviewed == null) return;
                ImportedPartAdapter.Guard();
                UnifiedPartCatalog catalog = PrepareSharedCatalogueForImport(this);
                MixedBrandResolver resolver = ImportResolver(catalog);
                // Only included lines are resolved, against the catalogue prepared here, using the
                // brand mode chosen during review.
                foreach (ImportedPartLine line in System.Linq.Enumerable.Where(reviewed.Lines, delegate(ImportedPartLine l) { return l.Included; }))
                    line.Resolution = resolver.Resolve(line, reviewed.BrandMode, reviewed.SingleBrand, false);
                ImportedPartAdapter.Guard();
                // The catalogue batch and finder selection are cleared before the new results are
                // stored, so the list shows only this import.
                ClearCatalogueBatch();
                ClearConsistentFinderSelection();
                // Document and catalogue are stored together; FillReviewedImportRows and the link
                // cache read parts from this exact catalogue.
                reviewedImportResults = reviewed; reviewedImportCatalog = catalog;
                listSource = Path.GetFileNameWithoutExtension(reviewed.SourceFileName);
                lastInvoicePath = reviewed.SourcePath; lastSeller = reviewed.ExtractedSellerText;
                sellerBtn.Enabled = lastSeller != "";
                // Writes the included lines as tab-separated brand, reference and quantity, one
                // per CRLF line.
                listBox.Text = string.Join("\r\n", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(reviewed.Lines, delegate(ImportedPartLine l) { return l.Included; }), delegate(ImportedPartLine l) { return l.ReviewedBrand + "\t" + l.Reference + "\t" + l.QuantityText; })));
                ApplyReviewedImportHeaders();
            }
            catch (Exception e) { Quiet.Box(this, e.Message, ImportedPartText.K("list.title"), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void ClearReviewedImportResults()
        {
            // Default column headers are restored only if an import was being shown.
            if (reviewedImportResults != null && listView != null)
                SetColumns(listView, "colLineNo", "colInput", "colBrand", "colNumber", "colName",
                    "colLatest", "colXrefsSame", "colStock", "colQty");
            reviewedImportResults = null;
            reviewedImportCatalog = null;
            // With the import references now null, KeepReviewedImportFor sees a change and empties
            // both lookup caches.
            KeepReviewedImportFor();
            ReleasePartListClipboardCapture();
        }

        private void ApplyReviewedImportHeaders()
        {
            // Column 5 gets an empty header. The loop stops at whichever is shorter, the header
            // array or the column count.
            if (reviewedImportResults == null || listView == null) return;
            string[] headers = {
                L.T("colLineNo"), L.T("colInput"), L.T("colBrand"), L.T("colNumber"),
                L.T("colName") + " / " + ImportedPartText.T("quantity / review", "quantité / contrôle", "cantidad / revisión", "Menge / Prüfung", "数量／审核"), "",
                ImportedPartText.T("Cross-reference suggestions", "Suggestions de références croisées", "Referencias alternativas sugeridas", "Vorgeschlagene Vergleichsnummern", "交叉件号建议"), L.T("colStock"), L.T("colQty") };
            for (int i = 0; i < headers.Length && i < listView.Columns.Count; i++) listView.Columns[i].Text = headers[i];
            FillReviewedImportRows();
        }

        /// <summary>
        /// Returns the index of the line's part in the local data, or -1. It is -1 when the
        /// catalogue finder is selected, data is missing, the reference is blank or not found, or a
        /// non-empty reviewed brand matches neither the part's brand nor its main part's brand.
        /// Brands compare case-insensitively, so "abc" matches "ABC".
        /// </summary>
        private int ReviewedImportPart(ImportedPartLine l)
        {
            if (l == null || CatalogueFinderSelected || data == null || string.IsNullOrWhiteSpace(l.Reference)) return -1;
            string matched;
            int p = PartsListXref.LookupLine(data, l.Reference, false, out matched);
            if (p < 0) return -1;
            string brand = (l.ReviewedBrand ?? "").Trim();
            if (brand != "" && !string.Equals(data.Brand[p], brand, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(data.Brand[data.Analyze(p).Main], brand, StringComparison.OrdinalIgnoreCase)) return -1;
            return p;
        }

        private void KeepReviewedImportFor()
        {
            // Both caches are valid for one combination of document, catalogue and data object,
            // compared by reference. Any change empties them before the new triple is recorded.
            if (object.ReferenceEquals(keptImportDocument, reviewedImportResults)
                && object.ReferenceEquals(keptImportCatalog, reviewedImportCatalog)
                && object.ReferenceEquals(keptImportData, data)) return;
            reviewedImportFinderParts.Clear();
            reviewedImportLinks.Clear();
            keptImportDocument = reviewedImportResults;
            keptImportCatalog = reviewedImportCatalog;
            keptImportData = data;
        }

        private int ReviewedImportPartKept(ImportedPartLine l)
        {
            // A null line cannot be a dictionary key, and the selected catalogue finder always
            // yields -1, so both bypass the cache.
            if (l == null || CatalogueFinderSelected) return ReviewedImportPart(l);
            KeepReviewedImportFor();
            int answer; if (!reviewedImportFinderParts.TryGetValue(l, out answer)) { answer = ReviewedImportPart(l); reviewedImportFinderParts[l] = answer; }
            return answer;
        }

        private List<string[]> ReviewedImportLinks(ICatalogReadStore catalog, CatalogPart part)
        {
            // Only relations from the import's own catalogue are cached, keyed by part Id; other
            // catalogues are queried every time.
            if (!object.ReferenceEquals(catalog, reviewedImportCatalog)) return ImportedRelations(catalog, part);
            KeepReviewedImportFor();
            List<string[]> cached;
            if (!reviewedImportLinks.TryGetValue(part.Id, out cached)) { cached = ImportedRelations(catalog, part); reviewedImportLinks[part.Id] = cached; }
            return cached;
        }

        private void ShowReviewedImportOnly(ImportedPartLine l)
        {
            // Clears the current part, so the details pane shows only the import line.
            curPart = -1;
            compactShown = false;
            ClearConsistentFinderSelection();
            if (FinderReadAllowed && l != null)
            {
                ImportedPartResolution resolution = l.Resolution;
                // Only an exact resolution is shown as a part; any other state falls to the "no
                // match" text.
                CatalogPart part = resolution != null && resolution.State == "exact" && reviewedImportCatalog != null ? reviewedImportCatalog.Get(resolution.SelectedPartId) : null;
                List<string> rows = new List<string>();
                if (part != null)
                {
                    rows.Add((part.Brand ?? "").ToUpperInvariant() + "  " + part.DisplayNumber);
                    if (!string.IsNullOrWhiteSpace(part.Name)) rows.Add(part.Name);
                    rows.Add("");
                    List<string[]> relations = ReviewedImportLinks(reviewedImportCatalog, part);
                    if (relations.Count == 0) rows.Add(L.T("cmpNone"));
                    else
                    {
                        rows.Add(L.F("cmpXrefs", relations.Count));
                        // Column width is the longest relation number capped at 24, plus 2. With
                        // numbers of 5 and 30 characters the width is 26. The 5-character one is
                        // padded to 26, while the 30-character one gets two spaces instead.
                        int width = Math.Min(24, System.Linq.Enumerable.Max(relations, delegate(string[] x) { return (x[0] ?? "").Length; })) + 2;
                        foreach (string[] relation in relations)
                        {
                            string value = (relation[0] ?? "").ToUpperInvariant(); rows.Add((value.Length <= width - 2 ? value.PadRight(width) : value + "  ") + relation[1]);
                        }
                    }
                }
                else { rows.Add(((l.ReviewedBrand ?? "").ToUpperInvariant() + "  " + l.Reference).Trim()); rows.Add(ImportedPartText.K("res.none")); }
                // The read-only note names different buttons depending on whether the line matched
                // a catalogue part.
                rows.Add(""); rows.Add(part != null ? ImportedPartText.F("list.readOnly", L.T("btnAddStock"), L.T("btnAddInv"), RfqText.T("addToRequest"), L.T("tabPart")) : ImportedPartText.F("list.readOnlyNone", L.T("btnAddStock"), L.T("btnAddInv"), RfqText.T("addToRequest"), L.T("invAdd"), L.T("tabInv")));
                rows.Add(""); rows.Add(L.T("cmpFull"));
                details.Text = string.Join("\r\n", rows.ToArray());
            }
            // Stock label and variants refresh even when read access is denied or the line is
            // null.
            UpdateFinderStockLabel(); RefreshFinderVariants();
        }

        private void FillReviewedImportRows()
        {
            ImportedPartDocument reviewed = reviewedImportResults;
            ICatalogReadStore catalog = reviewedImportCatalog;
            if (reviewed == null || catalog == null || listView == null) return;
            listView.BeginUpdate();
            try
            {
                // The parallel list collections are cleared but not refilled in this mode.
                listView.Items.Clear(); listHits.Clear(); listOther.Clear(); listLines.Clear(); listAsked.Clear();
                listNos.Clear(); listDescs.Clear();
                foreach (ImportedPartLine l in System.Linq.Enumerable.Where(reviewed.Lines, delegate(ImportedPartLine line) { return line.Included; }))
                {
                    ImportedPartResolution resolution = l.Resolution;
                    // Related suggestions show at most six entries, followed by "; ..." when there
                    // are more.
                    CatalogPart part = resolution != null && resolution.State == "exact" ? catalog.Get(resolution.SelectedPartId) : null;
                    List<string[]> relations = part == null ? new List<string[]>() : ReviewedImportLinks(catalog, part);
                    string related = string.Join("; ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(relations.Count > 6 ? relations.GetRange(0, 6) : relations, delegate(string[] x) { return ImportedPartText.F("list.suggestion", x[0], x[1]); }))) + (relations.Count > 6 ? "; ..." : "");
                    // Stock text appears only when the line also matches a local part, and such
                    // rows are coloured dark green.
                    int p = ReviewedImportPartKept(l);
                    string stock = p >= 0 ? data.StockText(p, null) : "";
                    string name = (part == null ? l.Description : part.Name) ?? "";
                    if (!string.IsNullOrWhiteSpace(l.QuantityText)) name += (name == "" ? "" : " · ") + ImportedPartText.F("list.quantity", l.QuantityText);
                    if (part == null) name += (name == "" ? "" : " · ") + ImportedPartText.K("res.none");
                    // Cell order matches the headers set in ApplyReviewedImportHeaders, including
                    // the empty sixth column.
                    ListViewItem item = new ListViewItem(new string[] { l.Row.ToString(), l.Reference, part == null ? l.ReviewedBrand : part.Brand, part == null ? l.Reference : part.DisplayNumber, name, "", related, stock, l.QuantityText ?? "" });
                    item.Tag = l;
                    if (stock != "") item.ForeColor = Color.DarkGreen;
                    listView.Items.Add(item);
                }
            }
            finally { listView.EndUpdate(); UpdateListRfqButton(); }
            string source = reviewed.SourceFileName ?? "";
            // A source named "Pasted screenshot - " plus 32 lowercase hex digits and ".png" is
            // shown as the localised pasted label.
            if (System.Text.RegularExpressions.Regex.IsMatch(source, @"^Pasted screenshot - [0-9a-f]{32}\.png$")) source = ImportedPartText.K("list.pasted");
            int count = System.Linq.Enumerable.Count(reviewed.Lines, delegate(ImportedPartLine l) { return l.Included; });
            // The singular summary key is used for exactly one included line.
            listSummary.Text = ImportedPartText.F(count == 1 ? "list.summaryOne" : "list.summary", count, source);
        }
    }
}
