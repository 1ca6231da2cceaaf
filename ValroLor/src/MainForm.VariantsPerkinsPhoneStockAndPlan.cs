/*
 * Links variant rows to the part finder, totals exact stock for a variant, and browses source
 * evidence held by the PerkinsCatalog. It also exports selected inventory rows as a standalone
 * HTML page and shows plan and permission state across the main form. Every entry point first
 * checks PlanAccess and EmployeeAccess. The checks either throw (Require) or degrade to a text or
 * a disabled control (Has). Plan changes reach open dialogs and the tab pages through
 * ObservePlanDialog, which calls RefreshPlanOrganization, and through the header's own
 * PlanAccess.Changed handler. The Perkins catalogue is opened lazily and kept in the
 * perkinsCatalogue field until it becomes unavailable or the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm
    {
        // Perkins is selected by its exact paid capability.
        bool PerkinsSelected { get { return brandBox != null && PerkinsCatalog.Selected(PaidFinderBrand); } }

        // Open one variant by its stored brand + number: switch to its
        // brand, fill the box, and stop the type-ahead so brand and number
        // both stay exact.
        void OpenVariantPart(string brand, string number)
        {
            // Both checks throw before any control is touched, so a denied call leaves the finder
            // unchanged.
            PlanAccess.Require("parts"); EmployeeAccess.Require("data.read");
            bool deutz = string.Equals(brand, "DEUTZ", StringComparison.OrdinalIgnoreCase);
            // Brands that have their own consistent finder catalogue are opened through the brand
            // picker and catalogue filters. Every other brand falls through to a scan of the base
            // data arrays below.
            if (consistentFinderReady && (deutz || VolvoCatalog.IsVolvoBrand(brand)))
            {
                brandBox.SelectedItem = deutz ? "DEUTZ" : "Volvo";
                mainTabs.SelectedTab = pgFinder; tabs.SelectedTab = tp;
                EnsureFinderCatalogue();
                // finderChanging is raised while the three filter controls are reset, so handlers
                // that read the flag can tell these edits apart. The finally block clears it even
                // if a setter throws.
                finderChanging = true;
                try
                {
                    // The scope falls back to index 0 when the stored brand is not one of its
                    // entries.
                    finderFilterScope.SelectedIndex = finderFilterScope.Items.Contains(brand) ? finderFilterScope.Items.IndexOf(brand) : 0;
                    finderFilterFamily.SelectedIndex = 0;
                    finderIncludeCandidates.Checked = true;
                }
                finally { finderChanging = false; }
                // Stopping typeTimer after setting the text keeps a pending type-ahead tick from
                // running a second search and overwriting the exact result.
                partBox.Text = number; typeTimer.Stop(); RunPartSearch();
                string canonical = BrandCatalogRules.CanonicalBrand(brand);
                string key = BrandCatalogRules.NumberKey(canonical, number);
                // Every row whose CatalogPart has the same canonical brand and number key is
                // selected. Every other row, including rows without a CatalogPart tag, is
                // deselected.
                foreach (ListViewItem row in partList.Items)
                {
                    CatalogPart part = row.Tag as CatalogPart;
                    row.Selected = part != null && part.Brand == canonical && part.NumberKey == key;
                }
                ShowSelectedFinderPart();
                finderVariantTabs.SelectedIndex = 0;
                return;
            }
            int found = -1;
            string baseBrand = BrandCatalogRules.CanonicalBrand(brand);
            // The fallback key lets numbers that fail brand validation still be matched against
            // stored data.
            string baseKey = VariantNumberKey(baseBrand, number);
            if (data != null && baseKey != null)
                for (int i = 0; i < data.Number.Length; i++)
                    if (BrandCatalogRules.CanonicalBrand(data.Brand[i]) == baseBrand && VariantNumberKey(baseBrand, data.Number[i]) == baseKey) { found = i; break; }
            // No matching base row means nothing to open, so the user gets a message and the
            // finder keeps its current state.
            if (found < 0) { Quiet.Box(L.T("pv.missingBase"), Text); return; }
            // If a brand with its own catalogue is active, the picker is switched back so the
            // search runs against the base data.
            if (DeutzSelected || VolvoSelected) brandBox.SelectedItem = "Cummins";
            mainTabs.SelectedTab = pgFinder; tabs.SelectedTab = tp;
            partBox.Text = data.Number[found]; typeTimer.Stop(); RunPartSearch();
            // partHits maps list rows to data indices, so IndexOf finds the list row for the base
            // index. A result of -1 (row filtered out) still lets Show display the part.
            int hit = partHits.IndexOf(found);
            if (hit >= 0 && hit < partList.Items.Count) { partList.Items[hit].Selected = true; partList.Items[hit].EnsureVisible(); }
            Show(found);
            finderVariantTabs.SelectedIndex = 0;
        }

        static string VariantNumberKey(string brand, string number)
        {
            // NumberKey returns null for a number it rejects; the unvalidated key is used only in
            // that case.
            return BrandCatalogRules.NumberKey(brand, number) ?? BrandCatalogRules.UnvalidatedNumberKey(brand, number);
        }

        /// <summary>
        /// Returns either a localized status text or the summed quantity of every inventory item
        /// with the same canonical brand and number key. For example, quantities 12.5 and 3 give
        /// "15.5" in the current culture, and a whole total prints without decimals.
        /// </summary>
        string VariantStockText(string brand, string number)
        {
            // Needs both plan features and both employee rights. Any one missing yields the denied
            // text instead of a number.
            if (!PlanAccess.Has("parts") || !PlanAccess.Has("stock") || !EmployeeAccess.Has("data.read") || !EmployeeAccess.Has("stock.read"))
                return L.T("pv.stockDenied");
            if (ims == null) return L.T("pv.noExactStock");
            string canonical, key;
            try { canonical = BrandCatalogRules.CanonicalBrand(brand); key = VariantNumberKey(canonical, number); }
            catch (ArgumentException) { return L.T("pv.noExactStock"); }
            List<ImsItem> matches = ims.Items.Values.Where(item => {
                // Items whose own brand cannot be canonicalized are skipped. A null key matches
                // nothing.
                try { return BrandCatalogRules.CanonicalBrand(item.Brand) == canonical && key != null && VariantNumberKey(canonical, item.Number) == key; }
                catch (ArgumentException) { return false; }
            }).ToList();
            return matches.Count == 0 ? L.T("pv.noExactStock") : matches.Sum(item => item.Qty).ToString("0.##", CultureInfo.CurrentCulture);
        }

        void BuildPerkinsCatalogue()
        {
            PerkinsText.T("notice");
            // An active trial does not offer the Perkins brand in the picker.
            if (!TrialCatalogue.IsActive) brandBox.Items.Add("Perkins");
            // Releases the open catalogue when the main form closes.
            FormClosed += delegate { ClosePerkinsCatalogue(); };
        }

        PerkinsCatalog GetPerkinsCatalogue()
        {
            RequireFinderRead();
            // A catalogue that has stopped reporting Available is closed and loaded again from the
            // default directory on the next request.
            if (perkinsCatalogue == null || !perkinsCatalogue.Available)
            {
                ClosePerkinsCatalogue();
                perkinsCatalogue = PerkinsCatalog.Load(PerkinsCatalog.DefaultDirectory);
            }
            return perkinsCatalogue;
        }

        void ClosePerkinsCatalogue()
        {
            // Safe to call repeatedly: the field is cleared after disposal, and later calls return
            // early.
            if (perkinsCatalogue == null) return;
            perkinsCatalogue.Dispose();
            perkinsCatalogue = null;
        }

        // ------------------------------------------------------------------
        // Source-document evidence browser.
        // ------------------------------------------------------------------

        void ShowPerkinsCatalogueTools()
        {
            RequireFinderRead();
            PerkinsCatalog catalog = GetPerkinsCatalogue();
            // The part is captured once when the dialog opens. Selecting another part in the
            // finder afterwards does not change what this dialog pages through.
            string partId = finderSelectedPart == null ? null : finderSelectedPart.Id;
            int page = 0, total = partId == null ? 0 : catalog.EvidenceCount(partId);
            using (Form form = new Form { Name = "perkinsCatalogueTools", Text = PerkinsText.T("sources"), Font = Font, Icon = Icon, Size = new Size(980, 650), MinimumSize = new Size(700, 430), StartPosition = FormStartPosition.CenterParent })
            {
                TextBox text = new TextBox { Name = "perkinsEvidenceText", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both };
                FlowLayoutPanel row = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true };
                Button previous = new Button { Name = "perkinsEvidencePrevious", Text = PerkinsText.T("previous"), AutoSize = true };
                Button next = new Button { Name = "perkinsEvidenceNext", Text = PerkinsText.T("next"), AutoSize = true };
                Label count = TextAccessController.Content(new Label { Name = "perkinsEvidenceCount", AutoSize = true, Margin = new Padding(6) });
                row.Controls.AddRange(new Control[] { previous, next, count });
                form.Controls.Add(text); form.Controls.Add(row);
                // Rebuilds the whole text for the current page of 64 evidence entries. If read
                // access has been lost it clears the text, disables paging and closes the dialog
                // instead.
                Action refresh = delegate {
                    if (!FinderReadAllowed) { text.Clear(); previous.Enabled = next.Enabled = false; form.Close(); return; }
                    RequireFinderRead();
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine(PerkinsText.T("notice")).AppendLine().AppendLine("PERKINS · " + catalog.Generation).AppendLine(catalog.Count.ToString(CultureInfo.CurrentCulture));
                    if (!catalog.Available) sb.AppendLine(PerkinsText.T("unavailable"));
                    if (partId != null)
                        foreach (CatalogEvidence item in catalog.EvidencePage(partId, page * 64, 64))
                            sb.AppendLine().AppendLine(item.Title + " · " + item.Publisher).AppendLine(item.Edition + " · " + item.Page).AppendLine(item.Url).AppendLine(item.Note);
                    text.Text = sb.ToString();
                    // Shows a one-based range. With 150 entries, page 1 shows "65–128 / 150", and
                    // page 2 shows "129–150 / 150" because Math.Min caps the end at the total.
                    count.Text = total == 0 ? "0" : (page * 64 + 1).ToString() + "–" + Math.Min(total, (page + 1) * 64).ToString() + " / " + total.ToString();
                    // Next stays enabled only while another page starts below the total. On page 2
                    // of 150 entries, 3 × 64 = 192 is not below 150, so Next is disabled.
                    previous.Enabled = page > 0; next.Enabled = (page + 1) * 64 < total;
                };
                // Both handlers repeat the bounds test, so a click that arrives after the state
                // changed cannot move past either end.
                previous.Click += delegate { if (page > 0) { page--; refresh(); } };
                next.Click += delegate { if ((page + 1) * 64 < total) { page++; refresh(); } };
                // A plan or permission change only closes the dialog when reading is denied; it
                // does not rebuild the evidence text.
                ObservePlanDialog(form, delegate {
                    if (!FinderReadAllowed) { text.Clear(); previous.Enabled = next.Enabled = false; form.Close(); }
                });
                refresh(); Quiet.Place(form, this); form.ShowDialog(this);
            }
        }

        // -------------------------------------------------------------
        // Phone-stock page actions.
        // -------------------------------------------------------------

        bool CanExportPhoneStock()
        {
            // Same conditions as RequirePhoneStockExport, but as a bool for showing the button
            // instead of throwing.
            return ims != null && ims.Loaded && PlanAccess.Has("stock")
                && EmployeeAccess.Has("data.read") && EmployeeAccess.Has("stock.read")
                && EmployeeAccess.Has("data.export");
        }

        void RefreshPhoneStockAction()
        {
            if (invPhoneSnapshot == null) return;
            // Visibility follows the rights, while Enabled follows the list selection, so a hidden
            // button can still be enabled.
            invPhoneSnapshot.Visible = CanExportPhoneStock();
            invPhoneSnapshot.Enabled = invList != null && invList.SelectedIndices.Count > 0;
        }

        void BuildPhoneStockAction(FlowLayoutPanel row)
        {
            invPhoneSnapshot = TranslatedActionButton.Create("inventoryPhoneSnapshot", L.T("phoneStockAction"));
            row.Controls.Add(invPhoneSnapshot);
            // Re-evaluates the button whenever the inventory selection changes.
            invList.SelectedIndexChanged += delegate { RefreshPhoneStockAction(); };
            invPhoneSnapshot.Click += delegate {
                // Rights and selection are checked again at click time, because they can change
                // after the button state was last set.
                if (!CanExportPhoneStock() || invList.SelectedIndices.Count == 0) return;
                using (SaveFileDialog dialog = new SaveFileDialog {
                    Title = L.T("phoneStockAction"), Filter = "HTML (*.html)|*.html", DefaultExt = "html",
                    AddExtension = true, RestoreDirectory = true, OverwritePrompt = true,
                    FileName = "BrivaDor-stock-" + DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".html"
                })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    // Any failure, including a denied permission or a wrong extension thrown by
                    // SavePhoneStock, is shown as a warning rather than escaping the click
                    // handler.
                    try { SavePhoneStock(dialog.FileName, DateTime.UtcNow); Quiet.Box(L.T("phoneStockSaved"), L.T("phoneStockTitle")); }
                    catch (Exception ex) { Warn(ex.Message); }
                }
            };
            RefreshPhoneStockAction();
        }

        void RequirePhoneStockExport()
        {
            PlanAccess.Require("stock"); EmployeeAccess.Require("data.read"); EmployeeAccess.Require("stock.read");
            EmployeeAccess.Require("data.export");
            if (ims == null || !ims.Loaded) throw new InvalidOperationException(L.T("phoneStockUnavailable"));
        }

        /// <summary>
        /// Every piece of data or localized text placed in the page goes through this encoder; null
        /// becomes empty.
        /// </summary>
        static string PhoneStockHtml(string text) { return System.Net.WebUtility.HtmlEncode(text ?? ""); }

        void SavePhoneStock(string path, DateTime asOf)
        {
            RequirePhoneStockExport();
            // Only a .html path is accepted, compared without regard to case; anything else throws
            // before any file work.
            if (!string.Equals(Path.GetExtension(path), ".html", StringComparison.OrdinalIgnoreCase)) throw new IOException(L.T("phoneStockExtension"));
            int[] selection = invList.SelectedIndices.Cast<int>().ToArray();
            // Each selected index must still address a row of invShown; a stale index aborts the
            // export instead of writing a wrong row.
            if (selection.Length == 0 || selection.Any(delegate(int i) { return i < 0 || i >= invShown.Count; }))
                throw new InvalidOperationException(L.T("phoneStockSelect"));
            StringBuilder rows = new StringBuilder(); foreach (int i in selection) { ImsItem item = invShown[i];
                // Language index 6 marks number cells as left-to-right inside a right-to-left
                // page. Quantities use the invariant culture with up to 28 decimals and no
                // grouping, so 1234.5 is written as "1234.5".
                rows.Append(L.Cur == 6 ? "<tr><td dir=\"ltr\">" : "<tr><td>").Append(PhoneStockHtml(item.Number)).Append("</td><td>").Append(PhoneStockHtml(item.Brand)).Append("</td><td>").Append(WarehouseShownQuantity(item).ToString("0.############################", CultureInfo.InvariantCulture)).Append("</td></tr>\n"); }
            // The time is converted to UTC and labelled as such, whatever the machine's time zone.
            string snapshot = asOf.ToUniversalTime().ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);
            // Without a warehouse picker or a selection, the page is labelled with the
            // all-warehouses text.
            string warehouse = whInventory == null || whInventory.SelectedItem == null ? WarehouseText.T("whAll") : whInventory.SelectedItem.ToString();
            string title = PhoneStockHtml(L.T("phoneStockTitle"));
            StringBuilder html = new StringBuilder("<!doctype html><html lang=\"");
            // The Content-Security-Policy meta allows only the inline style and script written
            // into the page itself, plus no base URL and no form targets.
            html.Append(L.Codes[L.Cur]).Append(L.Cur == 6 ? "\" dir=\"rtl" : "").Append("\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">")
                .Append("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; script-src 'unsafe-inline'; base-uri 'none'; form-action 'none'\">")
                .Append("<title>").Append(title).Append("</title><style>").Append(PhoneStockStyle).Append("</style></head><body><main>")
                .Append("<h1>").Append(title).Append("</h1><p>").Append(PhoneStockHtml(L.F("phoneStockAsOf", snapshot))).Append("</p><p>").Append(PhoneStockHtml(warehouse)).Append("</p><div id=\"tools\" hidden><label for=\"search\">").Append(PhoneStockHtml(L.T("phoneStockSearch"))).Append("</label><input id=\"search\" type=\"search\" autocomplete=\"off\"></div>")
                .Append("<table><thead><tr><th scope=\"col\">").Append(PhoneStockHtml(L.T("colNumber"))).Append("</th><th scope=\"col\">").Append(PhoneStockHtml(L.T("colBrand")))
                .Append("</th><th scope=\"col\">").Append(PhoneStockHtml(L.T("phoneStockOnHand"))).Append("</th></tr></thead><tbody>").Append(rows).Append("</tbody></table><p id=\"empty\" role=\"status\" hidden>").Append(PhoneStockHtml(L.T("phoneStockNoResults"))).Append("</p></main><script>").Append(PhoneStockFilter).Append("</script></body></html>");
            // UTF-8 without a byte-order mark, matching the charset declared in the page head.
            byte[] bytes = new UTF8Encoding(false).GetBytes(html.ToString());
            // RequirePhoneStockExport is handed to SupplierDeskStore.Atomic as a callback, so the
            // write path can check the export rights again.
            SupplierDeskStore.Atomic(Path.GetFullPath(path), bytes, delegate { RequirePhoneStockExport(); }, false);
        }

        // -----------------------------------------------------------------
        // Plan presentation.
        // -----------------------------------------------------------------

        static string PlanFeatureTier(string feature)
        {
            // Sorts a feature into one of three tiers. Any feature not listed, including the core
            // ones, falls to Essentials.
            switch (feature)
            {
                case "permissions": case "approvals": case "audit": case "opportunities": return "Business";
                case "landed": case "imports": case "hs": case "multicurrency": case "shipments":
                case "tradefairs": case "purchasing": case "warehouses": return "Professional";
                default: return "Essentials";
            }
        }

        static string PlanAccountUrl(string feature)
        {
            // A null feature skips the tier lookup, giving the plans address with no plan query.
            string tier = feature == null ? "" : PlanFeatureTier(feature);
            return "https://brivador.example/account/plans" +
                (tier == "Business" ? "?plan=business" : tier == "Professional" ? "?plan=professional" : "");
        }

        void OpenPlanAccount(string feature)
        {
            // Process.Start opens the address with the shell. A failure such as no registered
            // handler is shown as a warning.
            try { System.Diagnostics.Process.Start(PlanAccountUrl(feature)); }
            catch (Exception ex) { Warn(ex.Message); }
        }

        static string PlanUpgradeText() { return PlanText("Upgrade", "Changer d'offre", "Mejorar plan", "Tarif erweitern", "升级套餐"); }
        static string PlanManageText() { return PlanText("Manage licence", "Gérer la licence", "Gestionar licencia", "Lizenz verwalten", "管理许可证"); }
        /// <summary>
        /// Shows the plan name only while a plan is active; otherwise it shows a localized
        /// no-subscription text.
        /// </summary>
        static string PlanCurrentName() { return PlanAccess.IsActive ? PlanAccess.PlanName : PlanText("No active subscription", "Aucun abonnement actif", "Sin suscripción activa", "Kein aktives Abonnement", "没有有效订阅"); }

        static string PlanNoticeContext(string feature)
        {
            // Only five features have a context line; every other feature gets an empty string.
            switch (feature)
            {
                case "opportunities": return PlanText("Smart Opportunities · Brazil tenders, buyer evidence and import context", "Opportunités commerciales · Appels d'offres, acheteurs et importations au Brésil", "Oportunidades comerciales · Licitaciones, compradores e importaciones de Brasil", "Geschäftschancen · Ausschreibungen, Käuferbelege und Importdaten aus Brasilien", "智能商机 · 巴西招标、买方证据与进口背景");
                case "approvals": return PlanText("Purchase-order approvals", "Approbation des commandes d'achat", "Aprobación de pedidos", "Bestellfreigaben", "采购订单审批");
                case "audit": return PlanText("Audit history", "Historique d'audit", "Historial de auditoría", "Prüfverlauf", "审计历史");
                case "permissions": return PlanText("Advanced employee permissions", "Autorisations avancées des employés", "Permisos avanzados de empleados", "Erweiterte Mitarbeiterrechte", "高级员工权限");
                case "warehouses": return PlanText("Multiple warehouses and transfers", "Multi-dépôts et transferts", "Almacenes y transferencias", "Mehrere Lager und Umlagerungen", "多仓库与调拨");
                default: return "";
            }
        }

        /// <summary>
        /// The notice's button opens the plan account page for its own feature.
        /// </summary>
        PlanFeatureNotice MountPlanNotice(Control parent, string feature)
        {
            PlanFeatureNotice notice = new PlanFeatureNotice(feature, delegate { OpenPlanAccount(feature); });
            planFeatureNotices.Add(notice);
            // Removing the notice on disposal keeps RefreshPlanOrganization from refreshing
            // notices that no longer exist.
            notice.Disposed += delegate { planFeatureNotices.Remove(notice); };
            parent.Controls.Add(notice);
            return notice;
        }

        /// <summary>
        /// Calls refresh when plan or employee rights change, posting it to the dialog's thread
        /// when the event is raised on another thread. All subscriptions and the timer are released
        /// when the dialog is disposed.
        /// </summary>
        void ObservePlanDialog(Form dialog, Action refresh)
        {
            EventHandler changed = delegate {
                // Events arriving before the handle exists or during disposal are dropped, since
                // BeginInvoke needs a live handle.
                if (dialog.IsDisposed || dialog.Disposing || !dialog.IsHandleCreated) return;
                Action apply = delegate { if (!dialog.IsDisposed && !dialog.Disposing) refresh(); };
                // BeginInvoke can still throw if the handle is destroyed after the check; that
                // late event is ignored.
                if (dialog.InvokeRequired) { try { dialog.BeginInvoke(apply); } catch (InvalidOperationException) { } }
                else apply();
            };
            bool active = PlanAccess.IsActive;
            // The one-second timer polls PlanAccess.IsActive and calls refresh only when the value
            // flips while the dialog is visible. This catches a change that raised no Changed
            // event.
            System.Windows.Forms.Timer monitor = new System.Windows.Forms.Timer { Interval = 1000 };
            monitor.Tick += delegate {
                bool now = PlanAccess.IsActive;
                if (active != now && !dialog.IsDisposed && dialog.Visible) { active = now; refresh(); }
            };
            PlanAccess.Changed += changed; EmployeeAccess.Changed += changed;
            dialog.Disposed += delegate { PlanAccess.Changed -= changed; EmployeeAccess.Changed -= changed; monitor.Dispose(); };
            monitor.Start();
        }

        static string PlanText(string en, string fr, string es, string de, string zh)
        { return AdditionalUiLanguages.Select(new string[] { en, fr, es, de, zh }, L.Cur); }

        void BuildBrandHeader()
        {
            brandMark = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Width = 32, Height = 32, Left = 8, Top = 3 };
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValroLor.BrandLogo"))
                if (stream != null)
                    using (Image image = Image.FromStream(stream)) brandMark.Image = new Bitmap(image);
            brandName = new Label { Text = "Tellelio & Nordara Software", UseMnemonic = false, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Left = 46, Width = 210, Height = 32, Top = 3, Font = new Font("Tahoma", 9F, FontStyle.Bold) };
            topLeft.Controls.Add(brandMark);
            topLeft.Controls.Add(brandName);
            // If the executable's icon cannot be extracted, the form keeps its current icon.
            try { Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); } catch (Exception) { }

            planButton = new Button { Name = "planFeatures", FlatStyle = FlatStyle.System, Height = 25, Width = 120, UseMnemonic = true };
            planButton.Click += delegate { ShowPlanFeatures(); };
            topRight.Controls.Add(planButton);
            // Unlike ObservePlanDialog, this handler always posts through BeginInvoke, even on the
            // UI thread, so the header is updated after the current event finishes.
            EventHandler changed = delegate {
                if (!IsDisposed && !Disposing && IsHandleCreated)
                {
                    Action update = delegate { if (!IsDisposed && !Disposing) ApplyPlanHeader(); };
                    try { BeginInvoke(update); } catch (InvalidOperationException) { }
                }
            };
            PlanAccess.Changed += changed;
            // Unsubscribing on close keeps PlanAccess from reaching a closed form. The copied logo
            // bitmap is released here.
            FormClosed += delegate { PlanAccess.Changed -= changed; if (brandMark.Image != null) brandMark.Image.Dispose(); };
            ApplyPlanHeader();
        }

        void ApplyPlanHeader()
        {
            if (planButton == null) return;
            // The ampersand is doubled because the button uses mnemonics; a single one would
            // underline the next letter instead of showing.
            planButton.Text = PlanText("Plan & features", "Offre et fonctions", "Plan y funciones", "Tarif und Funktionen", "套餐与功能").Replace("&", "&&");
            // Width is the measured text plus 20 pixels of padding, never below 110.
            planButton.Width = Math.Max(110, TextRenderer.MeasureText(planButton.Text, Font).Width + 20);
            LayoutTopBar();
            RefreshPlanOrganization();
        }

        // Each plan page keeps its workspace in a body panel beside a feature notice.
        void BuildPlanOrganization()
        {
            // Some features cover several pages ("sales" and "purchasing" each appear more than
            // once). Each page still gets its own body panel and notice.
            AddPlanPage(pgFinder, "parts"); AddPlanPage(pgInv, "stock"); AddPlanPage(pgSales, "sales"); AddPlanPage(pgRep, "sales"); AddPlanPage(pgClients, "customers");
            AddPlanPage(pgLanded, "landed"); AddPlanPage(pgTransit, "shipments"); AddPlanPage(fairExhibitorsPage, "tradefairs"); AddPlanPage(fairHotelsPage, "hotels");
            AddPlanPage(pgPurchasing, "purchasing"); AddPlanPage(pgCurrency, "multicurrency"); AddPlanPage(pgOpportunities, "opportunities"); AddPlanPage(sdBuyingPage, "purchasing"); AddPlanPage(sdSupplyingPage, "sales");
            // The main form itself is observed, so plan or permission changes re-run
            // RefreshPlanOrganization for as long as it lives.
            ObservePlanDialog(this, RefreshPlanOrganization);
            RefreshPlanOrganization();
        }

        void AddPlanPage(TabPage page, string feature)
        {
            Panel body = new Panel { Name = "planBody-" + feature, Dock = DockStyle.Fill };
            // The controls are copied to an array first, because adding a control to the body
            // removes it from page.Controls and would change the collection being read.
            Control[] workspace = new Control[page.Controls.Count]; page.Controls.CopyTo(workspace, 0);
            body.Controls.AddRange(workspace); page.Controls.Add(body);
            PlanFeatureNotice notice = MountPlanNotice(page, feature);
            planPageBodies.Add(page, body); planPageFeatures.Add(page, feature);
            // For a feature shared by several pages, only the first page's body and notice caption
            // are stored in the per-feature maps.
            if (!planBodies.ContainsKey(feature)) { planBodies.Add(feature, body); planNotices.Add(feature, notice.Caption); }
        }

        void RefreshPlanOrganization()
        {
            // Guards against late calls from the observer timer or a posted event during shutdown.
            if (IsDisposed || Disposing) return;
            // Hotel pages follow the fair-hotels access rather than the plan feature.
            foreach (KeyValuePair<TabPage, Panel> pair in planPageBodies)
            {
                string feature = planPageFeatures[pair.Key];
                // Denied pages are disabled rather than hidden, so the body stays visible next to
                // its notice.
                pair.Value.Enabled = feature == "hotels" ? FairHotels.HasPlanAccess : PlanAccess.Has(feature);
            }
            // The list is copied first, so a notice that is disposed or added during a refresh
            // cannot disturb the loop.
            foreach (PlanFeatureNotice notice in planFeatureNotices.ToArray()) notice.RefreshAccess();
            SupplierDeskRefreshAccess();
        }
    }
}
