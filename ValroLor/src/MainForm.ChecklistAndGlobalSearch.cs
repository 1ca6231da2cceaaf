/*
 * Drives two helpers of the main form: a getting-started checklist and a workspace-wide search.
 * The checklist keeps its marks in a text file of keys, loads them lazily into
 * gettingStartedMarks, and decides at startup whether to show a dialog whose buttons open the
 * matching tab or action. The search, opened with Ctrl+K, gathers up to 15 hits per area from
 * stock, customers, documents and the parts catalogue, then navigates to the chosen hit. Every
 * entry point rechecks plan and employee permissions, because they can change while a dialog is
 * open.
 */
using System;
using System.Data;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Drawing;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using System.Windows.Forms.Design;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns the label for a checklist key in the five supported languages; "title" and any
        /// unknown key fall through to the default heading.
        /// </summary>
        private static string ChecklistText(string step)
        {
            switch (step)
            {
                case "company": return PlanText("Set up company details", "Configurer l’entreprise", "Configurar los datos de la empresa", "Firmendaten einrichten", "设置公司资料");
                case "import": return PlanText("Import a stock list", "Importer une liste de stock", "Importar una lista de existencias", "Bestandsliste importieren", "导入库存清单");
                case "find": return PlanText("Find a part", "Rechercher une pièce", "Buscar una pieza", "Ein Teil suchen", "查找零件");
                case "quote": return PlanText("Create a quotation", "Créer un devis", "Crear un presupuesto", "Ein Angebot erstellen", "创建报价单");
                case "print": return PlanText("Open a saved invoice for printing", "Ouvrir une facture enregistrée pour l’imprimer", "Abrir una factura guardada para imprimirla", "Gespeicherte Rechnung zum Drucken öffnen", "打开已保存的发票以便打印");
                case "hide": return PlanText("Hide at startup", "Masquer au démarrage", "Ocultar al iniciar", "Beim Start ausblenden", "启动时隐藏");
                case "close": return PlanText("Close", "Fermer", "Cerrar", "Schließen", "关闭");
                default: return PlanText("Getting started", "Premiers pas", "Primeros pasos", "Erste Schritte", "入门指南");
            }
        }

        /// <summary>
        /// The checklist writes a file into the workspace, so it needs a loaded workspace that is
        /// not read-only, plus the stock plan feature and the data.write permission.
        /// </summary>
        private bool ChecklistWritable()
        {
            return ims != null && ims.Loaded && !ims.ReadOnly
                && PlanAccess.Has("stock") && EmployeeAccess.Has("data.write");
        }

        /// <summary>
        /// Loads the marks only once. After the first call the in-memory set is authoritative and
        /// the file is not reread.
        /// </summary>
        private void ReadChecklist()
        {
            if (gettingStartedMarks != null) return;
            // A missing file gives an empty set. Lines starting with "#" are skipped, so the
            // header written by SetChecklistMark never becomes a mark, and repeated keys collapse
            // in the set.
            string path = ims.P(ChecklistFile);
            gettingStartedMarks = new HashSet<string>(File.Exists(path)
                ? File.ReadAllLines(path).Where(s => !s.StartsWith("#"))
                : new string[0]);
        }

        /// <summary>
        /// Requires ReadChecklist to have run first, because gettingStartedMarks is dereferenced
        /// without a null check. Adding a key that is already present writes nothing.
        /// </summary>
        private void SetChecklistMark(string key)
        {
            if (gettingStartedMarks.Contains(key)) return;
            // The new set is built as a copy, so if WriteAll throws, the in-memory marks stay as
            // they were and still match the file.
            var saved = new HashSet<string>(gettingStartedMarks) { key };
            // Rewrites the whole file: a "#" header line, then every key in ordinal order. For
            // example, marks {"started", "find"} become the header, then "find", then "started".
            ims.WriteAll(ChecklistFile,
                "# Northbridge Parts getting started",
                saved.OrderBy(s => s, StringComparer.Ordinal));
            gettingStartedMarks = saved;
        }

        private void RecordChecklistAction(string key)
        {
            // Records an action only after the checklist has been started, once per key, and only
            // while the marks are loaded. Actions taken before the first checklist display leave
            // no trace.
            if (gettingStartedMarks == null || !gettingStartedMarks.Contains("started") || gettingStartedMarks.Contains(key)) return;
            if (!ChecklistWritable()) return;
            // Failures are swallowed so that a checklist write can never interrupt the action
            // being recorded.
            try { SetChecklistMark(key); } catch (Exception) { }
        }

        private void SetupAndChecklistOnStartup()
        {
            // Loads the profile once before setup runs; the second Load below reads it again after
            // the setup dialog may have saved it.
            CompanyProfile profile = CompanyProfileStore.Load(ims);
            bool freshProfile = !profile.Completed;
            // "clean" is evaluated before the setup dialog. NewWorkspace is only called for an
            // unfinished profile because of the short-circuit, and the workspace must also hold no
            // items, documents, moves or customers.
            bool clean = freshProfile && ims.NewWorkspace(profile.Company, profile.Address)
                && ims.Items.Count == 0 && ims.Docs.Count == 0 && ims.Moves.Count == 0 && ims.Customers.Count == 0;
            if (freshProfile) ShowCompanySetup();
            // Stops if the operator cannot edit the company or left setup unfinished. Because of
            // this, the "company" step is already done by the time the visibility test below runs.
            if (!CompanySetupUi.CanEdit(ims) || !CompanyProfileStore.Load(ims).Completed) return;
            ReadChecklist();
            // Only a brand-new, empty workspace starts the checklist automatically; elsewhere it
            // starts when the dialog is first shown.
            if (clean) SetChecklistMark("started");
            // Shows the dialog until hidden, or until import, find and print are all marked and at
            // least one quotation (QUO) exists. Quotations are checked through the documents, not
            // through a mark.
            if (gettingStartedMarks.Contains("started") && !gettingStartedMarks.Contains("hidden")
                && (!gettingStartedMarks.Contains("import") || !gettingStartedMarks.Contains("find")
                    || !gettingStartedMarks.Contains("print") || !ims.Docs.Any(d => d.Type == "QUO")))
                ShowGettingStarted();
        }

        /// <summary>
        /// Each step also depends on ChecklistWritable, so a read-only workspace disables every
        /// button. "print" additionally needs at least one saved invoice (FAC); unknown steps are
        /// never openable.
        /// </summary>
        private bool CanOpenChecklistStep(string step)
        {
            if (!ChecklistWritable()) return false;
            switch (step)
            {
                case "company": return CompanySetupUi.CanEdit(ims);
                case "import": return EmployeeAccess.Has("stock.read") && EmployeeAccess.Has("stock.write");
                case "find": return FinderReadAllowed;
                case "quote": return PlanAccess.Has("sales") && EmployeeAccess.Has("sales.read")
                               && EmployeeAccess.Has("sales.write");
                case "print": return PlanAccess.Has("sales") && EmployeeAccess.Has("sales.read")
                                  && ims.Docs.Any(d => d.Type == "FAC");
                default: return false;
            }
        }

        // Company is shown as done once saved; Quotation as done once a
        // quotation already exists; the others are the operator-marked entries.
        private bool ChecklistStepComplete(string step)
        {
            // A step the operator cannot open is shown unchecked, even if it was done earlier.
            if (!CanOpenChecklistStep(step)) return false;
            if (step == "company") return CompanyProfileStore.Load(ims).Completed;
            if (step == "quote") return ims.Docs.Any(d => d.Type == "QUO");
            return gettingStartedMarks.Contains(step);
        }

        /// <summary>
        /// Rechecks permissions because they may have changed since the dialog built its buttons.
        /// </summary>
        private void OpenChecklistStep(string step)
        {
            if (!CanOpenChecklistStep(step)) return;
            switch (step)
            {
                case "company": ShowCompanySetup(); break;
                case "import":
                    // Each tab switch is read back before acting, so nothing else happens if the
                    // selection did not take effect.
                    mainTabs.SelectedTab = pgInv;
                    if (mainTabs.SelectedTab == pgInv && invImportB.Enabled) invImportB.PerformClick();
                    break;
                case "find":
                    mainTabs.SelectedTab = pgFinder;
                    if (mainTabs.SelectedTab == pgFinder) { tabs.SelectedTab = tp; partBox.Focus(); }
                    break;
                case "quote":
                    mainTabs.SelectedTab = pgSales;
                    if (mainTabs.SelectedTab != pgSales) break;
                    // Ensures there is an editable current document before its type is changed.
                    if (sReadOnly || sCur == null) NewDoc();
                    if (SalesDocumentsSelectedType() != "QUO")
                    {
                        // A non-quotation draft with lines, import provenance or a customer name
                        // counts as work in progress. Answering anything but Yes leaves that draft
                        // untouched and skips focusing the customer field.
                        if (sCur.Lines.Count > 0 || !string.IsNullOrEmpty(sCur.ImportProvenance) || !string.IsNullOrWhiteSpace(sCustomer.Text))
                        {
                            if (Quiet.Box(L.T("askDiscardDraft"), Text, MessageBoxButtons.YesNo,
                                MessageBoxIcon.Question) != DialogResult.Yes) break;
                            NewDoc();
                        }
                        SalesDocumentsSelectType("QUO");
                    }
                    sCustomer.Focus(); break;
                case "print":
                    mainTabs.SelectedTab = pgSales;
                    if (mainTabs.SelectedTab != pgSales) break;
                    // Print an already open saved invoice when possible,
                    // otherwise select the first saved invoice in the list.
                    if (sReadOnly && sCur != null && sCur.Type == "FAC" && sPrintInv.Enabled)
                    {
                        sPrintInv.PerformClick();
                        break;
                    }
                    // Resets the document filter to its first entry, then takes the first FAC in
                    // the shown list. If no invoice is shown, only the list gets focus.
                    sDocFilter.SelectedIndex = 0;
                    int facIndex = sDocsShown.FindIndex(d => d.Type == "FAC");
                    if (facIndex >= 0)
                    {
                        sDocs.SelectedIndices.Clear();
                        sDocs.Items[facIndex].Selected = true;
                        sDocs.Items[facIndex].Focused = true;
                        sDocs.EnsureVisible(facIndex);
                    }
                    sDocs.Focus(); break;
            }
        }

        private void ShowGettingStarted()
        {
            // Returns quietly when the checklist cannot be written or the form is going away,
            // since the dialog itself writes the "started" mark.
            if (!ChecklistWritable() || IsDisposed || Disposing) return;
            try
            {
                ReadChecklist();
                // Opening the dialog counts as starting the checklist, which from now on lets
                // RecordChecklistAction store marks.
                SetChecklistMark("started");
                using (Form form = new Form())
                {
                    form.Name = "gettingStarted";
                    form.Text = ChecklistText("title");
                    form.StartPosition = FormStartPosition.CenterParent;
                    form.FormBorderStyle = FormBorderStyle.FixedDialog;
                    form.AutoSize = true;
                    form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                    form.MaximizeBox = false;
                    form.MinimizeBox = false;
                    form.Font = Font;
                    form.Icon = Icon;
                    form.ShowInTaskbar = false;
                    using (TableLayoutPanel panel = new TableLayoutPanel())
                    {
                        panel.Dock = DockStyle.Fill;
                        panel.AutoSize = true;
                        panel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                        panel.ColumnCount = 2;
                        panel.Padding = new Padding(14);
                        form.Controls.Add(panel);
                        // Set by the clicked button before the modal closes, then read after
                        // ShowDialog returns.
                        string chosen = null;
                        // The fixed order here is the row order of the dialog. Each row holds a
                        // checkbox showing completion and a button for the step.
                        foreach (string step in new[] { "company", "import", "find", "quote", "print" })
                        {
                            // Each click handler captures its own copy of the step key.
                            string stepForClick = step;
                            // RowCount++ yields the old count, so the first step lands in row 0
                            // and each later row follows.
                            int row = panel.RowCount++;
                            Button button = new Button();
                            button.Name = "gettingStarted_" + step;
                            button.Text = ChecklistText(step);
                            button.AutoSize = true;
                            button.MinimumSize = new Size(245, 32);
                            button.Dock = DockStyle.Fill;
                            button.Enabled = CanOpenChecklistStep(step);
                            CheckBox marker = new CheckBox();
                            marker.Name = "gettingStartedDone_" + step;
                            // AutoCheck off and no tab stop make the checkbox a display only;
                            // clicking it cannot change a mark.
                            marker.AutoCheck = false;
                            marker.TabStop = false;
                            marker.Checked = ChecklistStepComplete(step);
                            marker.AccessibleName = ChecklistText(step);
                            marker.AutoSize = true;
                            marker.Anchor = AnchorStyles.Left;
                            panel.Controls.Add(marker, 0, row);
                            panel.Controls.Add(button, 1, row);
                            // Closing with OK lets the code after ShowDialog act on "chosen" once
                            // the modal has ended.
                            button.Click += delegate { chosen = stepForClick; form.DialogResult = DialogResult.OK; };
                        }
                        FlowLayoutPanel actions = new FlowLayoutPanel();
                        actions.AutoSize = true;
                        actions.FlowDirection = FlowDirection.RightToLeft;
                        actions.Dock = DockStyle.Fill;
                        actions.WrapContents = false;
                        Button close = new Button();
                        close.Text = ChecklistText("close");
                        close.AutoSize = true;
                        // Close returns Cancel, and as the CancelButton it also answers Esc;
                        // neither path changes a mark.
                        close.DialogResult = DialogResult.Cancel;
                        Button hide = new Button();
                        hide.Name = "gettingStartedHide";
                        hide.Text = ChecklistText("hide");
                        hide.AutoSize = true;
                        // Disabled once the "hidden" mark exists, since writing it again would
                        // change nothing.
                        hide.Enabled = !gettingStartedMarks.Contains("hidden");
                        hide.Click += delegate { chosen = "hide"; form.DialogResult = DialogResult.OK; };
                        actions.Controls.Add(close);
                        actions.Controls.Add(hide);
                        if (TrialSampleCompany.Eligible(ims))
                        {
                            Button sample = new Button();
                            sample.Name = "gettingStartedSampleCompany";
                            sample.Text = TrialSampleText.T("open");
                            sample.AutoSize = true;
                            // The sample-company button does not close the dialog or set "chosen".
                            sample.Click += delegate { ExploreTrialCompany(form); };
                            actions.Controls.Add(sample);
                        }
                        // The action row is added after the last step row and spans both columns.
                        panel.Controls.Add(actions, 0, panel.RowCount++);
                        panel.SetColumnSpan(actions, 2);
                        form.CancelButton = close;
                        Quiet.Place(form, this);
                        if (form.ShowDialog(this) != DialogResult.OK) return;
                        // "hidden" only stops the automatic display at startup. Any other choice
                        // opens its step after the modal has closed.
                        if (chosen == "hide") SetChecklistMark("hidden");
                        else OpenChecklistStep(chosen);
                    }
                }
            }
            catch (Exception ex) { Warn(ex.Message); }
        }

        /// <summary>
        /// Search dialog labels in five languages; unknown keys return the dialog title. The "more"
        /// text names the same 15-per-area limit that SearchWorkspace and SearchGlobalCatalogue
        /// enforce.
        /// </summary>
        private static string SearchText(string key)
        {
            switch (key)
            {
                case "part": return PlanText("Part", "Pièce", "Pieza", "Teil", "零件");
                case "stock": return PlanText("Stock", "Stock", "Existencias", "Bestand", "库存");
                case "customer": return PlanText("Customer", "Client", "Cliente", "Kunde", "客户");
                case "document": return PlanText("Document", "Document", "Documento", "Beleg", "单据");
                case "area": return PlanText("Area", "Rubrique", "Sección", "Bereich", "类别");
                case "result": return PlanText("Result", "Résultat", "Resultado", "Ergebnis", "结果");
                case "detail": return PlanText("Details", "Détails", "Detalles", "Details", "详细信息");
                case "type": return PlanText("Enter at least two characters.", "Saisissez au moins deux caractères.", "Escriba al menos dos caracteres.", "Mindestens zwei Zeichen eingeben.", "请输入至少两个字符。");
                case "busy": return PlanText("Searching…", "Recherche en cours…", "Buscando…", "Suche läuft…", "正在搜索…");
                case "none": return PlanText("No matches.", "Aucun résultat.", "Sin resultados.", "Keine Treffer.", "没有匹配项。");
                case "more": return PlanText("Up to 15 results per area. Refine your search for more.", "Jusqu’à 15 résultats par rubrique. Précisez votre recherche.", "Hasta 15 resultados por sección. Precise la búsqueda.", "Bis zu 15 Treffer pro Bereich. Suche bei Bedarf eingrenzen.", "每类最多显示 15 条结果。请缩小搜索范围。");
                case "prepare": return PlanText("Prepare shared catalogue", "Préparer le catalogue commun", "Preparar el catálogo común", "Gemeinsamen Katalog vorbereiten", "准备共享目录");
                case "unavailable": return PlanText("Parts catalogue unavailable.", "Catalogue de pièces indisponible.", "Catálogo de piezas no disponible.", "Teilekatalog nicht verfügbar.", "零件目录暂不可用。");
                case "gone": return PlanText("That result is no longer available.", "Ce résultat n’est plus disponible.", "El resultado ya no está disponible.", "Dieser Treffer ist nicht mehr verfügbar.", "该结果已不可用。");
                default: return PlanText("Search everywhere", "Rechercher partout", "Buscar en todo", "Überall suchen", "全局搜索");
            }
        }

        /// <summary>
        /// Part search depends only on finder access, so it is tested before the workspace check;
        /// the other areas need a loaded workspace.
        /// </summary>
        private bool CanSearch(GlobalSource source)
        {
            if (source == GlobalSource.Part) return FinderReadAllowed;
            if (ims == null || !ims.Loaded) return false;
            switch (source)
            {
                case GlobalSource.Stock: return PlanAccess.Has("stock") && EmployeeAccess.Has("stock.read");
                // Customer search also needs erp to be present.
                case GlobalSource.Customer: return erp != null && PlanAccess.Has("customers") && EmployeeAccess.Has("customers.read");
                case GlobalSource.Document: return PlanAccess.Has("sales") && EmployeeAccess.Has("sales.read");
                default: return false;
            }
        }

        private void BuildGlobalSearch()
        {
            // Ctrl+K opens the search from anywhere on the form; the item sits in the
            // readabilityOptions menu.
            globalSearchMenu = new ToolStripMenuItem();
            globalSearchMenu.Name = "globalSearch";
            globalSearchMenu.ShortcutKeys = Keys.Control | Keys.K;
            globalSearchMenu.Click += delegate
            {
                using (GlobalSearchDialog dialog = new GlobalSearchDialog(this))
                {
                    Quiet.Place(dialog, this);
                    // Nothing happens if the dialog is cancelled or closed without a chosen hit.
                    if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Chosen == null) return;
                    try
                    {
                        // Rechecks the area's permission after the dialog closes. If access was
                        // lost, nothing is shown; if the hit can no longer be opened, the "gone"
                        // warning appears.
                        if (CanSearch(dialog.Chosen.Source) && !OpenGlobalHit(dialog.Chosen)) Warn(SearchText("gone"));
                    }
                    catch (UnauthorizedAccessException) { Warn(SearchText("gone")); }
                    catch (InvalidOperationException) { Warn(SearchText("gone")); }
                }
            };
            readabilityOptions.DropDownItems.Add(globalSearchMenu);
        }

        /// <summary>
        /// Returns an empty actor when the current actor cannot be read. Callers compare actors, so
        /// an unreadable actor still compares as a consistent value.
        /// </summary>
        private static string GlobalSearchActor()
        {
            try { return EmployeeAccess.CurrentActor; }
            catch (UnauthorizedAccessException) { return ""; }
        }

        /// <summary>
        /// True when any non-empty field contains the query as a substring, ignoring case by the
        /// current culture. For example, "bolt" matches "Hex Bolt M8"; null and empty fields never
        /// match.
        /// </summary>
        private static bool SearchMatches(string query, params string[] fields)
        {
            return fields.Any(f => !string.IsNullOrEmpty(f) && f.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        /// <summary>
        /// Being an iterator, this runs only when enumerated, so it reads the workspace as it
        /// stands at that moment.
        /// </summary>
        private IEnumerable<GlobalHit> SearchWorkspace(GlobalSource source, string query)
        {
            // Each area stops after 15 matches, which fits the "more" text. Stock and customers are
            // scanned by id and documents newest first, as the sales list shows them.
            int emitted = 0;
            switch (source)
            {
                case GlobalSource.Stock:
                    foreach (ImsItem item in ims.Items.Values.OrderBy(x => x.Id))
                    {
                        // The count is checked before each candidate, so enumeration stops as soon
                        // as 15 hits are out, without scanning the rest.
                        if (emitted >= 15) break;
                        // Items hidden by their lifecycle state are never offered, matching the
                        // check OpenGlobalHit makes again.
                        if (LifecycleInventoryVisible(item) && SearchMatches(query, item.Number, item.Name))
                            { emitted++; yield return new GlobalHit { Source = source, Id = item.Id, Title = item.Number, Detail = item.Name }; }
                    }
                    break;
                case GlobalSource.Customer:
                    foreach (ImsCustomer c in ims.Customers.Values.OrderBy(x => x.Id))
                    {
                        if (emitted >= 15) break;
                        // The customer id is formatted invariantly so that typing its digits finds
                        // it whatever the culture.
                        string id = c.Id.ToString(CultureInfo.InvariantCulture);
                        string name = c.Name;
                        if (SearchMatches(query, id, name, c.Phone, c.Email, c.Address, c.Nif, c.Registration))
                            { emitted++; yield return new GlobalHit { Source = source, Id = c.Id, Title = id + " — " + name, Detail = c.Email + " " + c.Phone}; }
                    }
                    break;
                case GlobalSource.Document:
                    foreach (ImsDoc doc in ims.Docs.OrderByDescending(d => d.Created))
                    {
                        if (emitted >= 15) break;
                        // A document whose customer is missing still matches on its other fields,
                        // with an empty name.
                        string name = ims.Customers.ContainsKey(doc.CustomerId) ? ims.Customers[doc.CustomerId].Name : "";
                        // The document type code (FAC, PRO, QUO) is matched together with
                        // number, customer id, customer name and date.
                        if (SearchMatches(query, doc.Type, doc.No, doc.CustomerId.ToString(CultureInfo.InvariantCulture), name, doc.Date))
                            { emitted++; yield return new GlobalHit { Source = source, Key = doc.No, Id = doc.CustomerId, Title = doc.Type + " " + doc.No, Detail = name + "   " + doc.Date + "   " + doc.Ttc.ToString("N2")}; }
                    }
                    break;
            }
        }

        /// <summary>
        /// Fills one page of part hits for a query. It throws on cancellation and returns an empty
        /// page if finder access or the requested trial state no longer holds. A prepared shared
        /// catalogue is used when available; otherwise each brand is searched in turn until 15 hits
        /// are gathered.
        /// </summary>
        private GlobalPartsPage SearchGlobalCatalogue(string text, string[] brands, bool trial, CancellationToken token)
        {
            GlobalPartsPage page = new GlobalPartsPage();
            token.ThrowIfCancellationRequested();
            // Comparing against the trial flag keeps trial and regular catalogue results from
            // being mixed when the catalogue state changes during a search.
            if (!FinderReadAllowed || TrialCatalogue.IsActive != trial) return page;
            UnifiedPartCatalog cached;
            if (TryPreparedCatalogue(out cached)) token.ThrowIfCancellationRequested();
            else
            {
                cached = trial ? BuildPreparedSharedCatalogue() : PreparedSharedCatalogue(false);
                token.ThrowIfCancellationRequested();
            }
            // Checked again after the possibly slow preparation step.
            if (!FinderReadAllowed || TrialCatalogue.IsActive != trial) return page;
            if (cached != null)
            {
                // Shared-catalogue hits carry only Key and no NativePart, which makes
                // OpenGlobalHit open them in the shared explorer.
                foreach (CatalogPart part in cached.Search(text, null, true, 15))
                    page.Add(new GlobalHit {
                        Source = GlobalSource.Part, Key = part.Id, Title = part.DisplayNumber,
                        Detail = (part.Brand + " " + part.Name).Trim(), Trial = trial
                    });
                return page;
            }
            // Tells the caller that the results come from the slower per-brand path.
            page.NeedsPreparation = true;
            foreach (string brandName in brands)
            {
                token.ThrowIfCancellationRequested();
                // Losing access mid-loop discards the partial results by returning a fresh empty
                // page.
                if (!FinderReadAllowed || TrialCatalogue.IsActive != trial) return new GlobalPartsPage();
                // The remaining room caps each brand. For example, with 9 hits already collected,
                // the next brand may add at most 6.
                int room = 15 - page.Count;
                if (room == 0) break;
                // This brand is searched in the in-memory Data tables rather than through a brand
                // session.
                if (brandName == "Cummins")
                {
                    Data d = data;
                    if (d == null) continue;
                    string used;
                    // Number matches come before word matches, and Distinct drops rows found both
                    // ways. For example, number rows 4 and 9 with word rows 9 and 12 give 4, 9,
                    // 12.
                    IEnumerable<int> rows = d.Rank(d.SearchNumber(text, ReadableFairResults), text).Concat(
                                             d.RankWords(d.WordSearch(text, ReadableFairResults, out used), used ?? text))
                                           .Distinct().Take(room);
                    foreach (int row in rows)
                    {
                        SavedFinderPart saved = new SavedFinderPart {
                            Catalogue = brandName, Brand = d.Brand[row], Number = d.Number[row], CatalogId = "" };
                        page.Add(new GlobalHit {
                            Source = GlobalSource.Part, NativePart = saved,
                            Title = saved.Number,
                            Detail = (saved.Brand + " " + d.Name[row]).Trim(), Trial = trial
                        });
                    }
                    continue;
                }
                try
                {
                    BrandFinderSession session;
                    // Reuses a prepared session when one exists, otherwise prepares one. A null
                    // session skips the brand.
                    if (!TryPreparedBrandSession(brandName, out session))
                        session = PreparedBrandSession(brandName, false);
                    token.ThrowIfCancellationRequested();
                    if (session == null) continue;
                    foreach (CatalogPart part in session.Search(text, "", "", true, room))
                    {
                        SavedFinderPart saved = new SavedFinderPart {
                            Catalogue = brandName, Brand = part.Brand, Number = part.DisplayNumber, CatalogId = part.Id };
                        page.Add(new GlobalHit {
                            Source = GlobalSource.Part, Key = part.Id, NativePart = saved,
                            Title = saved.Number,
                            Detail = (saved.Brand + " " + part.Name).Trim(), Trial = trial
                        });
                    }
                }
                catch (IOException) { continue; }
                catch (InvalidOperationException) { continue; }
            }
            token.ThrowIfCancellationRequested();
            return page;
        }

        /// <summary>
        /// Returns true only when the hit was found and shown. A false return makes the caller
        /// report the result as gone.
        /// </summary>
        private bool OpenGlobalHit(GlobalHit hit)
        {
            if (!CanSearch(hit.Source)) return false;
            switch (hit.Source)
            {
                case GlobalSource.Part:
                    // The trial catalogue state may have changed while the dialog was open.
                    if (hit.Trial != TrialCatalogue.IsActive) return false;
                    // Shared-catalogue hits open by catalogue id; native hits need their brand to
                    // still be listed in brandBox.
                    if (hit.NativePart == null) return OpenSharedExplorer(hit.Key);
                    if (!brandBox.Items.Contains(hit.NativePart.Catalogue)) return false;
                    mainTabs.SelectedTab = pgFinder;
                    // Permissions are tested again after switching tabs, as they are in the other
                    // branches below.
                    if (mainTabs.SelectedTab != pgFinder || !CanSearch(hit.Source)) return false;
                    OpenSavedFinderEntry(hit.NativePart.Catalogue, hit.NativePart.Number, hit.NativePart);
                    SavedFinderPart opened = SelectedSavedFinderPart();
                    // Success means the finder actually selected the same part, checked with
                    // SameFavourite.
                    return opened != null && SameFavourite(opened, hit.NativePart);
                case GlobalSource.Stock:
                    ImsItem item;
                    if (!ims.Items.TryGetValue(hit.Id, out item) || !LifecycleInventoryVisible(item)) return false;
                    mainTabs.SelectedTab = pgInv;
                    if (mainTabs.SelectedTab != pgInv || !CanSearch(hit.Source)) return false;
                    // Clearing the search text and showing all items makes sure the filtered list
                    // can contain the item.
                    invSearch.Text = "";
                    invAll.Checked = true;
                    RefreshInventory();
                    int foundIndex = invShown.FindIndex(delegate(ImsItem i) { return i.Id == hit.Id; });
                    if (foundIndex < 0) return false;
                    // While the inventory form is adding, receiving or editing, the list selection
                    // is left alone and the item's row is shown in a separate dialog.
                    if (invModeKey == "add" || invModeKey == "receive" || invModeKey == "edit")
                        ShowGlobalStock(foundIndex);
                    else { invList.SelectedIndices.Clear(); invList.Items[foundIndex].Selected = true; invList.EnsureVisible(foundIndex); invList.Focus(); }
                    return true;
                case GlobalSource.Customer:
                    if (!ims.Customers.ContainsKey(hit.Id)) return false;
                    mainTabs.SelectedTab = pgClients;
                    if (mainTabs.SelectedTab != pgClients || !CanSearch(hit.Source)) return false;
                    // Clears the customer filter so the refreshed list contains every customer
                    // before the id is looked up.
                    cSearch.Text = "";
                    RefreshClients();
                    int customerIndex = cShown.FindIndex(delegate(AccountState c) { return c.CustomerId == hit.Id; });
                    if (customerIndex < 0) return false;
                    cList.SelectedIndices.Clear(); cList.SelectedIndices.Add(customerIndex); cList.EnsureVisible(customerIndex); cList.Focus();
                    return true;
                case GlobalSource.Document:
                    mainTabs.SelectedTab = pgSales;
                    if (mainTabs.SelectedTab != pgSales || !CanSearch(hit.Source)) return false;
                    // Resets the filter and refreshes so that sDocsShown holds the document looked
                    // up by number.
                    sDocFilter.SelectedIndex = 0;
                    RefreshDocs();
                    int docIndex = sDocsShown.FindIndex(delegate(ImsDoc d) { return d.No == hit.Key; });
                    if (docIndex < 0) return false;
                    sDocs.SelectedIndices.Clear(); sDocs.Items[docIndex].Selected = true; sDocs.Items[docIndex].Focused = true; sDocs.EnsureVisible(docIndex);
                    // With no editable draft open, the document is loaded into the editor.
                    // Otherwise an open draft stays in place and the document is previewed in a
                    // dialog.
                    if (sReadOnly || sCur == null) LoadDoc(sDocsShown[docIndex]);
                    else ShowGlobalDocument(sDocsShown[docIndex]);
                    sDocs.Focus();
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// "index" must be valid for both invShown and invRowTexts, which must stay aligned with
        /// the list's columns; each row pairs a column header with its value.
        /// </summary>
        private void ShowGlobalStock(int index)
        {
            ImsItem item = invShown[index];
            using (Form dialog = new Form())
            {
                dialog.Name = "globalStock"; dialog.Text = item.Number; dialog.Font = Font; dialog.Icon = Icon;
                dialog.ClientSize = new Size(ContactListLimit + 190, ContactListLimit); dialog.MinimumSize = new Size(350, 200); dialog.ShowInTaskbar = false;
                dialog.StartPosition = FormStartPosition.CenterParent;
                ListView details = new ListView(); details.Name = "globalStockDetails"; details.View = View.Details;
                details.Dock = DockStyle.Fill; details.HeaderStyle = ColumnHeaderStyle.None;
                details.Columns.Add("", 150); details.Columns.Add("", 310);
                string[] values = invRowTexts[index];
                for (int i = 0; i < values.Length; i++) details.Items.Add(new ListViewItem(new string[] { invList.Columns[i].Text, values[i] ?? "" }));
                dialog.Controls.Add(details);
                ShowGlobalPreview(dialog, GlobalSource.Stock);
            }
        }

        private void ShowGlobalDocument(ImsDoc doc)
        {
            // The preview is opened only while document search is allowed.
            if (!CanSearch(GlobalSource.Document)) return;
            // Captures the actor at opening time so that rows stop rendering if a different
            // employee becomes current.
            string actor = GlobalSearchActor();
            using (Form dialog = new Form())
            {
                dialog.Name = "globalDocument"; dialog.Text = doc.No; dialog.Font = Font; dialog.Icon = Icon;
                dialog.ClientSize = new Size(650, 360); dialog.MinimumSize = new Size(400, 230); dialog.ShowInTaskbar = false;
                dialog.StartPosition = FormStartPosition.CenterParent;
                Label head = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8), Text = doc.CustName + "   " + doc.Date };
                Label foot = new Label { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8),
                    Text = L.F("totals", Money(doc.Ht), Money(doc.Tva), Money(doc.Ttc), Money(doc.Timbre)) + Environment.NewLine
                            + L.F("netToPay", Money(doc.Net) + " " + CurrencyLedger.DocumentCurrency(ims, doc)) };
                ListView lines = new ListView(); lines.Name = "globalDocumentLines"; lines.Dock = DockStyle.Fill;
                lines.View = View.Details; lines.HeaderStyle = ColumnHeaderStyle.Nonclickable; lines.FullRowSelect = true;
                // Virtual mode builds rows on demand in RetrieveVirtualItem, which lets each row
                // recheck access as it is drawn.
                lines.VirtualMode = true; lines.HideSelection = false;
                foreach (int width in new[] { 110, 205, 70, 95, 115 }) lines.Columns.Add("", width);
                SetColumns(lines, "colNumber", "colName", "colQty", "sPrice", "colTotal");
                Func<bool> allowed = delegate {
                    return CanSearch(GlobalSource.Document) && actor == GlobalSearchActor();
                };
                lines.RetrieveVirtualItem += delegate(object sender, RetrieveVirtualItemEventArgs e)
                {
                    // After access is lost or the actor changes, and for any out-of-range index, a
                    // blank row is returned instead of document data.
                    if (!allowed() || e.ItemIndex < 0 || e.ItemIndex >= doc.Lines.Count) { e.Item = new ListViewItem(""); return; }
                    ImsLine l = doc.Lines[e.ItemIndex];
                    e.Item = new ListViewItem(new[] { l.Number, l.Name, QtyExact(l.Qty), Money(l.Price), Money(l.Total) });
                };
                lines.VirtualListSize = doc.Lines.Count;
                // The Fill list is added before the Top and Bottom labels so that WinForms docks
                // the labels first and the list takes the space left between them.
                dialog.Controls.Add(lines); dialog.Controls.Add(head); dialog.Controls.Add(foot);
                ShowGlobalPreview(dialog, GlobalSource.Document);
            }
        }
    }
}
