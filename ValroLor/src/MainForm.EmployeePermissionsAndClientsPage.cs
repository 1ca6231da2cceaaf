/*
 * Builds two access-related pieces of the main form and the customer accounts page. It opens a
 * modal per-employee permission editor and wraps chosen tab pages in a panel with a notice label,
 * toggling them whenever employee or plan access changes. The pages are tracked in three
 * dictionaries keyed by page: employeeBodies, employeeNotices and employeeActions. It also builds
 * the Clients page, where cShown supplies the rows of a virtual accounts list through ClientRow
 * and ClientCells, and a second list holds the account history. Layout helpers size columns from
 * measured text and then hand leftover width to one flexible column; ApplyClientsLanguage sets the
 * texts first and then runs that sizing and layout.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Data;
using System.Runtime.Serialization.Json;

namespace ValroLor {
    public partial class MainForm : Form {
        /// <summary>
        /// Each row of the grid is one non-admin action whose combo shows Inherit, Allow or Deny.
        /// Saving sends only the non-Inherit rows, with true for Allow and false for Deny. Stored
        /// values are read only when the plan has "permissions" and the current employee has
        /// "employees.manage". Otherwise every row starts as Inherit and refreshPermissions fills
        /// it in once access appears.
        /// </summary>
        private void ShowEmployeePermissions(EmployeeProfile person, Form owner) {
            // The using block disposes the dialog after ShowDialog returns.
            using (Form dialog = new Form()) {
                dialog.Text = EmployeeLabel("Business permissions") + " · " +
                    person.DisplayName;
                dialog.Icon = Icon;
                dialog.Width = 710;
                dialog.Height = 650;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Font = Font;

                Label intro = new Label();
                intro.Dock = DockStyle.Top;
                intro.Height = 90;
                intro.Padding = new Padding(12);
                intro.Text = PlanText(
                    "Inherit uses the fixed role. Extra Allow rules require Business; Deny rules still apply after downgrade. Employee, settings and approval administration remain Admin-only. Saving ends the employee's previous sessions.",
                    "Hériter utilise le rôle fixe. Les autorisations supplémentaires nécessitent Business ; les refus restent actifs après changement d'offre. La gestion des employés, des paramètres et des approbations reste réservée aux administrateurs. L'enregistrement ferme les anciennes sessions.",
                    "Heredar usa el rol fijo. Los permisos adicionales requieren Business; las denegaciones se mantienen tras bajar de plan. Solo Admin gestiona empleados, ajustes y aprobaciones. Guardar cierra las sesiones anteriores.",
                    "Vererben nutzt die feste Rolle. Zusätzliche Freigaben benötigen Business; Verbote bleiben nach einem Tarifwechsel bestehen. Mitarbeiter-, Einstellungs- und Freigabeverwaltung sind Admin vorbehalten. Speichern beendet bestehende Sitzungen.",
                    "继承使用固定角色。额外允许规则需要 Business 套餐；拒绝规则在降级后仍生效。员工、设置与审批管理仅限管理员。保存会结束该员工已有会话。");

                DataGridView grid = new DataGridView();
                grid.Dock = DockStyle.Fill;
                grid.AllowUserToAddRows = false;
                grid.AllowUserToDeleteRows = false;
                grid.RowHeadersVisible = false;
                grid.AutoSizeColumnsMode =
                    DataGridViewAutoSizeColumnsMode.Fill;
                grid.Columns.Add(new DataGridViewTextBoxColumn {
                    Name = "action",
                    HeaderText = PlanText("Action", "Action", "Acción",
                        "Aktion", "操作"),
                    ReadOnly = true
                });
                // Combo cells hold these localized strings, not codes, so the load and save code
                // compares cell text against these same captured values. In a German UI, for
                // example, an allowed action is stored as "Erlauben" and saved as true because
                // mode == allow.
                string inherit = PlanText("Inherit", "Hériter", "Heredar",
                    "Vererben", "继承");
                string allow = PlanText("Allow", "Autoriser", "Permitir",
                    "Erlauben", "允许");
                string deny = PlanText("Deny", "Refuser", "Denegar",
                    "Verbieten", "拒绝");
                DataGridViewComboBoxColumn choice =
                    new DataGridViewComboBoxColumn();
                choice.Name = "choice";
                choice.HeaderText = PlanText("Permission", "Autorisation",
                    "Permiso", "Berechtigung", "权限");
                choice.Items.AddRange(new object[] { inherit, allow, deny });
                grid.Columns.Add(choice);

                // Records whether the grid already shows stored values, so refreshPermissions
                // reads the store at most once more.
                bool loaded = PlanAccess.Has("permissions") &&
                    EmployeeAccess.Has("employees.manage");
                Dictionary<string, bool> current = loaded
                    ? EmployeeAccess.Store.Permissions(
                        EmployeeAccess.ActiveSession, person.Id)
                    : new Dictionary<string, bool>(StringComparer.Ordinal);
                // Admin-only actions get no row, so the saved dictionary never contains them.
                foreach (string action in EmployeeAccess.Actions) {
                    if (EmployeeAccess.IsAdminOnly(action)) {
                        continue;
                    }
                    bool value;
                    // A missing key shows Inherit, true shows Allow and false shows Deny.
                    grid.Rows.Add(action, current.TryGetValue(action, out value)
                        ? (value ? allow : deny) : inherit);
                }

                FlowLayoutPanel buttons = new FlowLayoutPanel();
                buttons.Dock = DockStyle.Bottom;
                buttons.Height = 40;
                buttons.Padding = new Padding(8, 6, 8, 5);
                buttons.FlowDirection = FlowDirection.RightToLeft;
                Button save = new Button();
                save.Name = "employeePermissionsSave";
                save.Height = 25;
                save.AutoSize = true;
                save.Text = PlanText("Save permissions",
                    "Enregistrer les autorisations", "Guardar permisos",
                    "Berechtigungen speichern", "保存权限");
                buttons.Controls.Add(save);
                save.Click += delegate {
                    try {
                        // Commits a combo edit still in progress; without it the last changed cell
                        // could still report its previous value.
                        grid.EndEdit();
                        Dictionary<string, bool> values =
                            new Dictionary<string, bool>(StringComparer.Ordinal);
                        foreach (DataGridViewRow row in grid.Rows) {
                            string mode = Convert.ToString(row.Cells[1].Value);
                            // Inherit rows are left out entirely rather than stored, so removing a
                            // rule means setting it back to Inherit.
                            if (mode != inherit) {
                                values.Add(Convert.ToString(
                                    row.Cells[0].Value), mode == allow);
                            }
                        }
                        // If Add or SetPermissions throws, the exception message goes to Warn and
                        // the dialog stays open with the user's choices intact.
                        EmployeeAccess.Store.SetPermissions(
                            EmployeeAccess.ActiveSession, person.Id, values);
                        // The dialog closes only after a save that did not throw.
                        dialog.Close();
                    } catch (Exception exception) {
                        Warn(exception.Message);
                    }
                };

                // WinForms docks controls in reverse order of addition, so intro takes the top
                // edge and buttons the bottom, and the earlier-added Fill grid gets the space
                // between.
                dialog.Controls.Add(grid);
                dialog.Controls.Add(intro);
                dialog.Controls.Add(buttons);
                PlanFeatureNotice permissionNotice = MountPlanNotice(
                    dialog, "permissions");
                // Recomputes access. If it has just become available and the rows still hold
                // defaults, it overwrites column 1 from the store and marks loaded. The grid and
                // save button are enabled only while access holds.
                Action refreshPermissions = delegate {
                    permissionNotice.RefreshAccess();
                    bool available = PlanAccess.Has("permissions") &&
                        EmployeeAccess.Has("employees.manage");
                    if (available && !loaded) {
                        Dictionary<string, bool> fresh =
                            EmployeeAccess.Store.Permissions(
                                EmployeeAccess.ActiveSession, person.Id);
                        foreach (DataGridViewRow row in grid.Rows) {
                            bool remote;
                            row.Cells[1].Value = fresh.TryGetValue(
                                Convert.ToString(row.Cells[0].Value), out remote)
                                    ? (remote ? allow : deny) : inherit;
                        }
                        loaded = true;
                    }
                    grid.Enabled = save.Enabled = available;
                };
                ObservePlanDialog(dialog, refreshPermissions);
                // Run once now, before ShowDialog, so the grid's enabled state and contents match
                // current access from the start.
                refreshPermissions();
                Quiet.Place(dialog, owner);
                dialog.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Registers each workspace page with the read action it needs. Several pages share
        /// sales.read, purchasing.read or data.read. One handler then listens to both access
        /// Changed events.
        /// </summary>
        private void BuildEmployeeWorkspaceAccess() {
            AddEmployeeWorkspace(pgFinder, "data.read");
            AddEmployeeWorkspace(pgInv, "stock.read");
            AddEmployeeWorkspace(pgSales, "sales.read");
            AddEmployeeWorkspace(pgRep, "sales.read");
            AddEmployeeWorkspace(pgClients, "customers.read");
            AddEmployeeWorkspace(pgCurrency, "sales.read");
            AddEmployeeWorkspace(pgLanded, "landed.read");
            AddEmployeeWorkspace(pgTransit, "shipments.read");
            AddEmployeeWorkspace(fairExhibitorsPage, "tradefairs.read");
            AddEmployeeWorkspace(fairHotelsPage, "hotels.read");
            AddEmployeeWorkspace(pgPurchasing, "purchasing.read");
            AddEmployeeWorkspace(pgOpportunities, "data.read");
            AddEmployeeWorkspace(sdBuyingPage, "purchasing.read");
            AddEmployeeWorkspace(sdSupplyingPage, "sales.read");
            EventHandler changed = delegate {
                // BeginInvoke needs a live window handle, so the handler returns early without
                // one. The InvalidOperationException catch covers the handle going away between
                // the check and the call.
                if (IsDisposed || !IsHandleCreated) return;
                // The refresh is posted to the UI thread, since Changed may be raised from
                // elsewhere.
                try { BeginInvoke(new Action(RefreshEmployeeWorkspaceAccess)); }
                catch (InvalidOperationException) { }
            };
            EmployeeAccess.Changed += changed;
            PlanAccess.Changed += changed;
            // Unsubscribes on close so the static-looking events keep no reference to a closed
            // form.
            FormClosed += delegate {
                EmployeeAccess.Changed -= changed;
                PlanAccess.Changed -= changed;
            };
            // Applies access once immediately; later updates come only through the Changed events.
            RefreshEmployeeWorkspaceAccess();
        }

        /// <summary>
        /// A null page, or one already registered, is ignored, so repeated calls never double-wrap
        /// a page.
        /// </summary>
        private void AddEmployeeWorkspace(TabPage page, string action) {
            if (page == null || employeeBodies.ContainsKey(page)) return;
            Panel body = new Panel();
            body.Dock = DockStyle.Fill;
            // The controls are copied to an array first because adding a control to body removes
            // it from page.Controls.
            Control[] children = new Control[page.Controls.Count];
            page.Controls.CopyTo(children, 0);
            body.Controls.AddRange(children);

            Label notice = new Label();
            notice.Dock = DockStyle.Fill;
            notice.Padding = new Padding(24);
            notice.TextAlign = ContentAlignment.MiddleCenter;
            notice.UseMnemonic = false;
            page.Controls.Add(body);
            page.Controls.Add(notice);
            // The notice sits above body in z-order; Refresh decides which of the two is visible.
            notice.BringToFront();
            // All three dictionaries are filled together, so every key of employeeBodies is also
            // present in the other two.
            employeeBodies.Add(page, body);
            employeeNotices.Add(page, notice);
            employeeActions.Add(page, action);
        }

        private void RefreshEmployeeWorkspaceAccess() {
            if (IsDisposed) return;
            // Each wrapped page shows either its body or the notice, never both.
            foreach (KeyValuePair<TabPage, Panel> item in employeeBodies) {
                bool available;
                // The report page ignores its registered action and is open when any of the four
                // analytics flags is set.
                if (item.Key == pgRep) {
                    BusinessAnalyticsAccess analysis =
                        BusinessAnalyticsPermissions();
                    available = analysis.Sales || analysis.Stock ||
                        analysis.Customers || analysis.Audit;
                } else {
                    available = EmployeeAccess.Has(employeeActions[item.Key]);
                }
                item.Value.Visible = available;
                item.Value.Enabled = available;
                Label notice = employeeNotices[item.Key];
                notice.Visible = !available;
                // The text is reassigned on every refresh, so it follows the current interface
                // language.
                notice.Text = PlanText(
                    "This workspace is unavailable to your current local employee profile. Open Plan & features → Employees to sign in or contact your local administrator. Saved records are preserved.",
                    "Cet espace n'est pas accessible à votre profil employé local. Ouvrez Offre et fonctions → Employés pour vous connecter, ou contactez votre administrateur. Les données sont conservées.",
                    "Su perfil de empleado local no tiene acceso a esta sección. Abra Plan y funciones → Empleados para acceder o contacte al administrador. Los registros se conservan.",
                    "Ihr lokales Mitarbeiterprofil hat keinen Zugriff auf diesen Bereich. Unter Tarif und Funktionen → Mitarbeiter anmelden oder den Administrator kontaktieren. Gespeicherte Daten bleiben erhalten.",
                    "当前本地员工配置无权访问此工作区。请打开套餐与功能 → 员工进行登录，或联系本地管理员。已保存的记录会保留。");
                if (!available) notice.BringToFront();
            }
            // The remaining workspace-specific refreshes run after the pages are toggled.
            // PurchaseEnable is skipped while poStore has not been created.
            if (poStore != null) PurchaseEnable();
            FairRefreshPlanAccess();
            UpdateHomeDashboardAccess();
            SupplierDeskRefreshAccess();
            RefreshWorkspaceNavigation();
        }

        static Color ToneColor(string tone) {
            // A null or unknown tone falls to default and gives DimGray; "red" and "bad" share one
            // colour.
            switch (tone) {
                case "red": case "bad": return Color.Firebrick;
                case "amber": return Color.DarkOrange;
                case "green": return Color.ForestGreen;
                case "blue": return Color.RoyalBlue;
                default: return Color.DimGray;
            }
        }

        // Paiements et Remises
        static string Day(string iso) {
            // Only an exact yyyy-MM-dd value is reformatted, using the short date pattern of UI.
            // Any other text is returned unchanged, and null becomes "".
            DateTime d;
            if (!DateTime.TryParseExact(iso ?? "", "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None,
                out d)) return iso ?? "";
            return d.ToString("d", UI);
        }

        /// <summary>
        /// Builds the top bar, the accounts list, a splitter, and a right-hand area with details,
        /// an account line and the history list. Positions left unset here are filled in by
        /// LayoutClientsTop, LayoutClientDetails and the column fitting methods.
        /// </summary>
        void BuildClientsPage() {
            cTop = new Panel {
                Dock = DockStyle.Top, Height = 60
            };
            cSearchL = new Label {
                Left = 6, Top = 10, AutoSize = false, Height = 18
            };
            cSearch = new TextBox {
                Left = ReadableFairDetails, Top = 6, Width = 230,
                Font = new Font("Tahoma", 11f)
            };
            // The buttons get Left and Width only in LayoutClientsTop, once their texts are known.
            cNewB = new Button { Top = 5, Height = 26 };
            cPayB = new Button { Top = 5, Height = 26 };
            cRepriseB = new Button { Top = 5, Height = 26 };
            cSummary = new OneLineLabel {
                Left = 6, Top = 36, Height = 20,
                ForeColor = Color.DarkBlue
            };
            cStatus = new OneLineLabel {
                Top = 36, Height = 20,
                ForeColor = Color.DarkGreen
            };
            cNotice = new OneLineLabel {
                Left = 6, Top = 58, Height = 20,
                ForeColor = Color.Firebrick, Visible = false
            };
            clientConfirmCurrency = new LinkLabel {
                Name = "clientConfirmCurrency", AutoSize = true,
                Visible = false,
                Text = CurrencyText.T("moneyConfirmNow")
            };
            clientConfirmCurrency.LinkClicked += delegate {
                ReviewWorkspaceCurrency(); };
            cImportSheet = Btn(cTop, 0, cNewB.Top, 100);
            cImportSheet.Name = "customerSpreadsheetImport";
            cImportSheet.Click += delegate {
                OpenSpreadsheetImport(SpreadsheetMode.Customers); };
            cTop.Controls.AddRange(new Control[] {
                cSearchL, cSearch, cNewB,
                cPayB, cRepriseB, cImportSheet,
                cSummary, cStatus, cNotice, clientConfirmCurrency });
            // The account list is refreshed on every change to the search text.
            cSearch.TextChanged += delegate { RefreshClients(); };
            cNewB.Click += delegate { CustomerDialog(null); };
            cPayB.Click += delegate { PayDialog(); };
            cRepriseB.Click += delegate { RepriseDialog(); };
            cTop.Resize += delegate { LayoutClientsTop(); };

            // In virtual mode rows are not stored in the list; each visible row is built on demand
            // by ClientRow.
            cList = new SmoothList {
                Dock = DockStyle.Top, Height = 220, View = View.Details,
                FullRowSelect = true, HideSelection = false, MultiSelect = false,
                GridLines = true, VirtualMode = true, ShowItemToolTips = true
            };
            // The six columns are customer, phone, balance, overdue, days and last payment,
            // matching the order of ClientCells. Headers stay blank until ApplyClientsLanguage.
            int[] cCols = { 160, 95, 95, 95, 60, 85 };
            foreach (int w in cCols)
                cList.Columns.Add("", w);
            cList.Resize += delegate { FitClientColumns(); };
            // Balance, overdue and days columns (indices 2 to 4) are right-aligned.
            for (int i = 2; i <= 4; i++)
                cList.Columns[i].TextAlign = HorizontalAlignment.Right;
            cList.RetrieveVirtualItem += delegate(object sender,
                RetrieveVirtualItemEventArgs e) {
                e.Item = ClientRow(e.ItemIndex);
            };
            // cRefreshing suppresses ShowClient while the list is being repopulated.
            cList.SelectedIndexChanged += delegate {
                if (!cRefreshing) ShowClient(PickedClient());
            };

            cSplit = new Splitter {
                Dock = DockStyle.Top, Height = 5, MinSize = 100, MinExtra = 220
            };
            // Once the user drags the splitter, the automatic list height in pgClients.Resize
            // stops applying.
            cSplit.SplitterMoved += delegate { cUserSplit = true; };

            Panel right = new Panel { Dock = DockStyle.Fill };
            cDetails = new Panel {
                Dock = DockStyle.Top, Height = 100
            };
            cName = new Label {
                Left = 8, Top = 6, Height = 20, AutoSize = false,
                Font = new Font("Tahoma", 10f, FontStyle.Bold),
                UseMnemonic = false
            };
            cInfo = new Label {
                Left = 8, Top = 28, Height = 70, AutoSize = false,
                UseMnemonic = false
            };
            // Starts disabled; it acts only when the current account has a customer card.
            cCompleteB = new Button { Top = 4, Height = 26, Enabled = false };
            cDetails.Controls.AddRange(new Control[] { cName, cInfo, cCompleteB });
            cDetails.Resize += delegate { LayoutClientDetails(); };
            cCompleteB.Click += delegate {
                if (cCur != null && cCur.Customer != null) CustomerDialog(cCur.Customer);
            };

            cAccLine = new Label {
                Dock = DockStyle.Top, Height = 30,
                Font = new Font("Tahoma", 12f, FontStyle.Bold),
                Padding = new Padding(6, 4, 0, 0), UseMnemonic = false
            };
            cAccLine.Resize += delegate { FitAccLine(); };

            cItems = new SmoothList {
                Dock = DockStyle.Fill, View = View.Details,
                FullRowSelect = true, HideSelection = false, MultiSelect = false,
                GridLines = true, ShowItemToolTips = true
            };
            // Eight history columns. Label (index 2) is the flexible one, and debit, credit and
            // rest (4 to 6) are right-aligned.
            int[] iCols = { 74, 96, 200, 74, 86, 86, 86, 110 };
            foreach (int w in iCols)
                cItems.Columns.Add("", w);
            cItems.Resize += delegate { FitItemColumns(); };
            for (int i = 4; i <= 6; i++)
                cItems.Columns[i].TextAlign = HorizontalAlignment.Right;
            // Only rows tagged with an OpenItem that has a document respond to a double-click.
            cItems.DoubleClick += delegate {
                OpenItem item = PickedItemTag() as OpenItem;
                if (item != null && item.Doc != null)
                    OpenDocFromClients(item.Doc);
            };
            // The one thing you can do from the account history: undo an
            // encaissement that was just typed in by accident.
            cItemMenu = new ContextMenuStrip();
            cVoidMenu = new ToolStripMenuItem();
            cItemMenu.Items.Add(cVoidMenu);
            // Cancelling Opening keeps the menu from appearing at all when the selected row cannot
            // be voided.
            cItemMenu.Opening += delegate(object sender, CancelEventArgs e) {
                e.Cancel = !LifecycleCanVoidPayment();
            };
            cVoidMenu.Click += delegate { VoidClientRow(); };
            cItems.ContextMenuStrip = cItemMenu;

            // Reverse docking order places cDetails at the top, cAccLine below it and cItems in
            // the rest. On pgClients the order is cTop, then cList, then cSplit, with right
            // filling the remainder.
            right.Controls.Add(cItems);
            right.Controls.Add(cAccLine);
            right.Controls.Add(cDetails);
            pgClients.Controls.Add(right);
            pgClients.Controls.Add(cSplit);
            pgClients.Controls.Add(cList);
            pgClients.Controls.Add(cTop);
            // Until the user moves the splitter, the list takes 38% of the height below cTop, but
            // never less than ReadableFairResults. With a client height of 660 and cTop at 60, it
            // gets 600 * 38 / 100 = 228.
            pgClients.Resize += delegate {
                if (!cUserSplit) {
                    Size z = pgClients.ClientSize;
                    if (z.Height > 0)
                        cList.Height = Math.Max(
                            ReadableFairResults, (pgClients.ClientSize.Height -
                            cTop.Height) * 38 / 100);
                }
            };
            // Called last, after every control it may touch exists.
            BuildCustomerRecordLifecycle();
        }

        void LayoutClientsTop() {
            if (cTop == null) return;
            // Lays out left to right from measured text. Each button gets max(100, text + 24)
            // pixels with a 6 pixel gap, so a 90 pixel text yields a 114 pixel button.
            cSearchL.Width = TextWidth(cSearchL) + 4;
            cSearch.Left = cSearchL.Right + 2;
            int x = cSearch.Right + 12;
            foreach (Button b in new Button[] { cNewB, cPayB, cRepriseB,
                    cImportSheet }) {
                b.SetBounds(x, b.Top, Math.Max(100, TextWidth(b) + 24), b.Height);
                x = b.Right + 6;
            }
            int width = cTop.ClientSize.Width - 12;
            // The summary width is capped at half the usable width and floored at 60. For a 800
            // pixel bar, usable width is 788, so the cap is 394.
            cSummary.Width = Math.Max(60, Math.Min(width / 2,
                TextRenderer.MeasureText(cSummary.Text ?? "", cSummary.Font).Width + 8));
            clientConfirmCurrency.Location = new Point(
                cSummary.Right + 8, cSummary.Top + 1);
            // Status starts after the currency link when the link is shown, otherwise after the
            // summary.
            int statusX = clientConfirmCurrency.Visible ?
                clientConfirmCurrency.Right + 12 : cSummary.Right + 16;
            cStatus.SetBounds(statusX, cStatus.Top, Math.Max(40,
                width - statusX), cStatus.Height);
            cNotice.Width = Math.Max(60, width);
            // The bar grows to 80 so the notice line at Top 58 fits. Height is set only when it
            // differs, because the change raises Resize, which calls this method again.
            int height = cNotice.Visible ? 80 : 60;
            if (cTop.Height != height) cTop.Height = height;
        }

        void LayoutClientDetails() {
            if (cDetails == null) return;
            int width = cDetails.ClientSize.Width;
            // The edit button is right-aligned with an 8 pixel margin and a width of max(110, text
            // + 24), but never placed left of cName.Left + ReadableFairDetails.
            cCompleteB.SetBounds(Math.Max(cName.Left + ReadableFairDetails, width - 8 - Math.Max(110,
                TextWidth(cCompleteB) + 24)), cCompleteB.Top,
                Math.Max(110, TextWidth(cCompleteB) + 24), cCompleteB.Height);
            // The name takes the space up to the button, and the info label spans the full width;
            // both keep at least 60 pixels.
            cName.Width = Math.Max(60, cCompleteB.Left - cName.Left - 8);
            cInfo.Width = Math.Max(60, width - cInfo.Left - 8);
        }

        void FitClientColumns() { FitColumns(cList, 0, 130); }
        void FitItemColumns() { FitColumns(cItems, 2, ReadableFairDetails); }

        /// <summary>
        /// Gives the flex column whatever width the other columns leave, with a lower bound of min.
        /// The target always reserves a vertical scrollbar's width. For a 600 pixel list with a 596
        /// client width and a 17 pixel scrollbar, target = min(596, 579) - 2 = 577; with 430 pixels
        /// of other columns, the flex column gets 147.
        /// </summary>
        static void FitColumns(ListView lv, int flex, int min) {
            if (lv == null || lv.Columns.Count == 0 || lv.ClientSize.Width <= 0)
                return;
            int fixedW = 0;
            for (int i = 0; i < lv.Columns.Count; i++)
                if (i != flex) fixedW += lv.Columns[i].Width;
            int target = Math.Min(lv.ClientSize.Width,
                lv.Width - 4 - SystemInformation.VerticalScrollBarWidth) - 2;
            int w = Math.Max(min, target - fixedW);
            if (lv.Columns[flex].Width != w) lv.Columns[flex].Width = w;
        }

        // Rétrécit une colonne jusqu'à la plus longue valeur qu'elle doit
        // contenir réellement : l'en-tête et les quelques valeurs les plus
        // longues. Un espace disponible plus grand reste sur la colonne
        // extensible, plutôt que mélangé entre les colonnes.
        internal static int ColumnNeed(ListView lv, int col,
                                       IEnumerable<string> texts) {
            // Starts from the header width plus 16. It then measures the three longest distinct
            // non-empty values, ranked by character count, adding 20 in column 0 and 14 elsewhere,
            // and keeps the largest width.
            int width = TextRenderer.MeasureText(lv.Columns[col].Text ?? "",
                lv.Font).Width + 16;
            foreach (string value in texts.Where(t => !string.IsNullOrEmpty(t))
                    .Distinct().OrderByDescending(t => t.Length).Take(3))
                width = Math.Max(width, TextRenderer.MeasureText(value,
                    lv.Font).Width + (col == 0 ? 20 : 14));
            return width;
        }

        /// <summary>
        /// Column 0 is reset to 130 before measuring, since FitClientColumns later gives it the
        /// leftover width. The other columns take the wider of the shown rows and the sample
        /// strings, so they don't shrink when few or short rows are visible.
        /// </summary>
        void SizeClientColumns() {
            if (cList == null) return;
            var rows = cShown.Select(ClientCells).ToList();
            if (cList.Columns[0].Width != 130)
                cList.Columns[0].Width = 130;
            // Samples line up with column indices. Column 0 has none, and the loop below starts at
            // 1.
            string[][] samples = {
                new string[0],
                new[] { "0550 00 00 00" },
                new[] { Money(BigAmount) },
                new[] { Money(BigAmount) },
                new[] { "9999" },
                new[] { Day("2026-12-31") }
            };
            for (int c = 1; c < cList.Columns.Count; c++) {
                // Copied so the lambda captures this iteration's column index.
                int col = c;
                cList.Columns[c].Width = ColumnNeed(cList, c,
                    rows.Select(x => x[col]).Concat(samples[c]));
            }
            FitClientColumns();
        }

        /// <summary>
        /// Reads the texts of the history rows currently in the list, then sizes every column
        /// except the label column.
        /// </summary>
        void SizeItemColumns() {
            if (cItems == null) return;
            var rows = new List<string[]>();
            for (int i = 0; i < cItems.Items.Count; i++) {
                ListViewItem r = cItems.Items[i];
                string[] cells = r.SubItems.Cast<ListViewItem.ListViewSubItem>()
                    .Select(s => s.Text).ToArray();
                // Las líneas combinadas tienen unos datos más largos que su
                // etiqueta ("todas las facturas"): no deben servir para
                // medir la columna, que pasaría a varios miles de píxeles.
                if (i < cItemTags.Count &&
                    cItemTags[i] is KeyValuePair<PayRow, PayRow>)
                    cells[7] = "";
                rows.Add(cells);
            }
            // The label column is flexible: it is reset to its minimum here, skipped in the loop,
            // and widened by FitItemColumns.
            if (cItems.Columns[2].Width != ReadableFairDetails)
                cItems.Columns[2].Width = ReadableFairDetails;
            string day = Day("2026-12-31");
            string money = Money(BigAmount);
            // One sample set per column: date, document number, none for the label, due date,
            // three amounts, and every status text including a late status with a four-digit day
            // count.
            string[][] samples = {
                new[] { day },
                new[] { "FAC-2026-0000" },
                new string[0],
                new[] { day },
                new[] { money }, new[] { money }, new[] { money },
                new[] { L.T("erpStPaid"), L.T("erpStPaidAtIssue"),
                    L.T("erpStPartial"), L.T("erpStOpen"),
                    L.F("erpStLate", 9999) }
            };
            for (int i = 0; i < cItems.Columns.Count; i++) {
                if (i == 2) continue;
                int col = i;
                int width = ColumnNeed(cItems, i,
                    rows.Select(x => x[col]).Concat(samples[i]));
                // The document-number column is capped at 160 but never narrower than its sample.
                // Rows needing 220 with a sample needing 110 give max(110, min(160, 220)) = 160.
                if (i == 1) width = Math.Max(ColumnNeed(cItems, 1, samples[1]),
                                             Math.Min(160, width));
                cItems.Columns[i].Width = width;
            }
            FitItemColumns();
        }

        void FitAccLine() {
            if (cAccLine == null || cAccLine.Width <= 0) return;
            // Measures the wrapped text height at the available width and clamps it between 30 and
            // 64. With padding (6,4,0,0), a 40 pixel text height gives 40 + 4 + 4 = 48.
            int width = Math.Max(60, cAccLine.ClientSize.Width -
                cAccLine.Padding.Horizontal - 4);
            int need = TextRenderer.MeasureText(cAccLine.Text ?? "",
                cAccLine.Font, new Size(width, 0),
                TextFormatFlags.WordBreak).Height + cAccLine.Padding.Vertical + 4;
            need = Math.Max(30, Math.Min(64, need));
            if (cAccLine.Height != need) cAccLine.Height = need;
        }

        /// <summary>
        /// The headers must be set before the Size methods, since ColumnNeed measures header text.
        /// Column sizing runs before the layout calls, which use the new button and label texts.
        /// </summary>
        void ApplyClientsLanguage() {
            if (pgClients == null) return;
            pgClients.Text = L.T("erpTab");
            cSearchL.Text = L.T("erpSearch");
            cNewB.Text = L.T("erpNewCust");
            cPayB.Text = L.T("erpPay");
            cRepriseB.Text = L.T("erpReprise");
            cCompleteB.Text = BusinessRecordLifecycleText.T("lifeEdit");
            cImportSheet.Text = SpreadsheetWords.Get("importbutton");
            cVoidMenu.Text = L.T("erpVoidLine");
            SetColumns(cList, new[] { "colCustomer", "sPhone", "erpColBalance",
                "erpColOverdue", "erpColDays", "erpColLastPay" });
            SetColumns(cItems, new[] { "colDate", "erpColPiece", "erpColLabel",
                "erpColDue", "erpColDebit", "erpColCredit", "erpColRest",
                "colStatus" });
            SizeClientColumns();
            SizeItemColumns();
            cStatus.Text = "";
            LayoutClientsTop();
            LayoutClientDetails();
            LifecycleClientActions();
        }

        /// <summary>
        /// Returns null when nothing is selected, or when the selected virtual index is beyond
        /// cShown after the list has shrunk.
        /// </summary>
        AccountState PickedClient() {
            return cList.SelectedIndices.Count > 0 &&
                cList.SelectedIndices[0] < cShown.Count
                ? cShown[cList.SelectedIndices[0]] : null;
        }

        static string ClientName(AccountState a) {
            // A missing card shows its id in the erpMissingCard text. An id of zero or less shows
            // the name in the erpNoCard text; otherwise the plain name is used.
            return a.Missing ? L.F("erpMissingCard", a.CustomerId) :
                a.CustomerId <= 0 ? L.F("erpNoCard", a.Name) : a.Name;
        }

        static string[] ClientCells(AccountState a) {
            // Cell order matches the cList columns. Phone is "" when there is no customer card.
            string phone = a.Customer != null ? a.Customer.Phone : "";
            // An account whose figures are unknown shows "?" in all four figure columns.
            if (a.Unknown)
                return new[] { ClientName(a), phone, "?", "?", "?", "?" };
            return new[] {
                ClientName(a), phone, Money(a.Balance),
                a.Overdue > 0 ? Money(a.Overdue) : "",
                a.OldestDays > 0 ? a.OldestDays.ToString(UI) : "",
                Day(a.LastPayment) };
        }
    }
}
