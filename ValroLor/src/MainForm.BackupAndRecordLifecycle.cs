/*
 * Wires the backup, export and restore actions for the business workspace, plus archive/restore
 * and payment-void controls on the customer and inventory pages. Backup and export each run
 * through BusinessWork after a save dialog. Restore builds a new workspace and can switch to it: a
 * one-shot FormClosed handler sets the static reopenBusinessWorkspace flag, which
 * RestartBusinessWorkspace reads after the form has closed. The two Build methods add the button
 * bars and then subscribe once to access-change events. Each event recomputes list contents and
 * button states through the Lifecycle* helpers, so controls follow the current employee and plan
 * rights.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;

namespace ValroLor
{
    /// <summary>
    /// Adds inventory archive/restore, customer lifecycle actions, payment voids
    /// and a workspace backup/export/restore path with restart.
    /// </summary>
    public partial class MainForm
    {
        /// <summary>
        /// The save dialog's suggested name is a prefix plus a yyyyMMdd-HHmmss timestamp, so two
        /// saves in the same second suggest the same name.
        /// </summary>
        private void BusinessFileAction(bool export)
        {
            // Returns silently, with no dialog, when no workspace lock is held or
            // BusinessBackup.CanUse rejects the store.
            if (imsLock == null || !BusinessBackup.CanUse(ims)) return;
            string action = export ? businessExport.Text : businessSave.Text;
            using (SaveFileDialog save = new SaveFileDialog { Title = action, Filter = "ZIP (*.zip)|*.zip", DefaultExt = "zip", AddExtension = true, FileName = (export ? "Tellelio-Nordara-CSV-" : "Tellelio-Nordara-backup-") + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip", RestoreDirectory = true })
            {
                if (save.ShowDialog(this) != DialogResult.OK) return;
                string target = save.FileName;
                // The chosen path is copied into a local first, so the delegate writes to that
                // file. The confirmation showing the path appears only when BusinessWork returns
                // true.
                if (BusinessWork(action, delegate { if (export) BusinessBackup.Export(ims, target); else BusinessBackup.Save(ims, target); }))
                    MessageBox.Show(this, target, action, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Restore order is: pick a ZIP, pick a parent folder, confirm, restore into a new
        /// workspace, then optionally close and restart.
        /// </summary>
        private void RestoreBusinessWorkspace()
        {
            if (imsLock == null || !BusinessBackup.CanUse(ims)) return;
            using (OpenFileDialog open = new OpenFileDialog { Title = businessRestore.Text, Filter = "ZIP (*.zip)|*.zip", RestoreDirectory = true })
            using (FolderBrowserDialog parent = new FolderBrowserDialog { Description = PlanText("Choose a parent folder for the restored workspace and safety backup.", "Choisissez le dossier parent du nouvel espace et de la sauvegarde de s\u00e9curit\u00e9.", "Elija la carpeta principal del nuevo espacio y la copia de seguridad.", "\u00dcbergeordneten Ordner f\u00fcr Datenbestand und Sicherheitskopie w\u00e4hlen.", "\u9009\u62e9\u7528\u4e8e\u5b58\u653e\u6062\u590d\u7684\u5de5\u4f5c\u533a\u548c\u5b89\u5168\u5907\u4efd\u7684\u4e0a\u7ea7\u6587\u4ef6\u5939\u3002") })
            {
                // Cancelling either dialog aborts before anything is touched. The next
                // confirmation defaults to Cancel through Button2.
                if (open.ShowDialog(this) != DialogResult.OK || parent.ShowDialog(this) != DialogResult.OK) return;
                if (MessageBox.Show(this,
                    PlanText("Restore this ZIP into a new workspace? Your current data stays in its original folder. Save any open drafts before restarting.", "Restaurer ce ZIP dans un nouvel espace ? Vos donn\u00e9es actuelles restent \u00e0 leur emplacement. Enregistrez les brouillons avant de red\u00e9marrer.", "\u00bfRestaurar este ZIP en un espacio nuevo? Los datos actuales permanecen en su carpeta. Guarde los borradores antes de reiniciar.", "Diese ZIP-Datei in einen neuen Datenbestand wiederherstellen? Bisherige Daten bleiben erhalten. Speichern Sie Entw\u00fcrfe vor dem Neustart.", "\u5c06\u6b64 ZIP \u6062\u590d\u5230\u65b0\u5de5\u4f5c\u533a\uff1f\u539f\u6570\u636e\u4fdd\u7559\u5728\u539f\u6587\u4ef6\u5939\u4e2d\u3002\u8bf7\u5728\u91cd\u542f\u524d\u4fdd\u5b58\u8349\u7a3f\u3002"),
                    businessRestore.Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;

                string source = open.FileName, target = parent.SelectedPath;
                BusinessRestore result = null;
                // result stays null if BusinessWork fails. The early return means result.Workspace
                // and result.SafetyBackup are only read after a successful restore.
                if (!BusinessWork(businessRestore.Text, delegate { result = BusinessBackup.Restore(ims, source, target); })) return;
                string done = PlanText("Restored workspace", "Espace restaur\u00e9", "Espacio restaurado", "Wiederhergestellter Datenbestand", "\u5df2\u6062\u590d\u5de5\u4f5c\u533a") + "\r\n" + result.Workspace + "\r\n\r\n" + PlanText("Safety backup", "Sauvegarde de s\u00e9curit\u00e9", "Copia de seguridad previa", "Sicherheitskopie", "\u5b89\u5168\u5907\u4efd") + "\r\n" + result.SafetyBackup + "\r\n\r\n" + PlanText("Restart now to use the restored workspace?", "Red\u00e9marrer pour utiliser l’espace restaur\u00e9 ?", "\u00bfReiniciar para usar el espacio restaurado?", "Jetzt mit dem wiederhergestellten Datenbestand neu starten?", "\u7acb\u5373\u91cd\u542f\u5e76\u4f7f\u7528\u5df2\u6062\u590d\u7684\u5de5\u4f5c\u533a\uff1f");
                if (MessageBox.Show(this, done, businessRestore.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Runs while the form closes and re-checks CanUse, because access may have changed
                // since the restore. On success it records the restored folder as the workspace
                // setting and raises the static reopen flag. Failures are shown as a warning
                // instead of thrown, so closing still completes.
                FormClosedEventHandler select = delegate
                {
                    try { if (!BusinessBackup.CanUse(ims)) throw new UnauthorizedAccessException(); BusinessBackup.SelectWorkspace(ImsStore.WorkspaceSetting, ims.Folder, result.Workspace, ImsStore.DefaultFolder); reopenBusinessWorkspace = true; }
                    catch (Exception ex) { MessageBox.Show(ex.GetBaseException().Message, businessRestore.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                };
                FormClosed += select;
                // The handler is attached only around this Close call, and finally removes it. If
                // the close is cancelled, a later ordinary close will not switch workspaces.
                try { Close(); } finally { FormClosed -= select; }
            }
        }

        /// <summary>
        /// Meant to be called after the form has closed. The flag is cleared before Process.Start,
        /// so a second call does nothing. UseShellExecute false launches the executable directly,
        /// with the startup folder as working directory.
        /// </summary>
        internal static void RestartBusinessWorkspace()
        {
            if (!reopenBusinessWorkspace) return;
            reopenBusinessWorkspace = false;
            // If the new process cannot start, the user is told to reopen the application
            // manually, and the exception message is appended.
            try { Process.Start(new ProcessStartInfo(Application.ExecutablePath) { WorkingDirectory = Application.StartupPath, UseShellExecute = false }); }
            catch (Exception ex) { MessageBox.Show(PlanText("Open the application again to use the restored workspace.", "Rouvrez l’application pour utiliser les donn\u00e9es restaur\u00e9es.", "Vuelva a abrir la aplicación para usar los datos restaurados.", "\u00d6ffnen Sie die Anwendung erneut, um die wiederhergestellten Daten zu verwenden.", "\u91cd\u65b0\u6253\u5f00\u5e94\u7528\u4ee5\u4f7f\u7528\u5df2\u6062\u590d\u7684\u6570\u636e\u3002") + "\r\n" + ex.Message); }
        }
        /// <summary>
        /// Buttons auto-size but stay at least 90x26. They are added to the parent at once, and
        /// their text is set later by LifecycleClientActions or LifecycleInventoryChanged.
        /// </summary>
        private static Button LifecycleButton(Control parent, string name)
        {
            Button b = new Button { Name = name, AutoSize = true, MinimumSize = new Size(90, 26), Margin = new Padding(3), FlatStyle = FlatStyle.System };
            parent.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// The controls are created before ObserveLifecycleAccess and LifecycleClientActions run,
        /// because both read the life* fields and would return early or fail if those were still
        /// null.
        /// </summary>
        private void BuildCustomerRecordLifecycle()
        {
            FlowLayoutPanel bar = new FlowLayoutPanel { Name = "customer-record-actions", Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(4, 1, 4, 1) };
            lifeArchiveCustomer = LifecycleButton(bar, "customerArchiveRestore");
            lifeArchiveCustomer.Click += delegate { LifecycleArchiveCustomer(); };
            lifeVoidPayment = LifecycleButton(bar, "customerVoidPayment");
            // The click re-checks LifecycleCanVoidPayment, since rights or the selected row may
            // have changed after the button state was last set.
            lifeVoidPayment.Click += delegate { if (LifecycleCanVoidPayment()) VoidClientRow(); };
            lifeShowArchivedCustomers = new CheckBox { Name = "customerShowArchived", AutoSize = true, Margin = new Padding(10, 7, 3, 3) };
            bar.Controls.Add(lifeShowArchivedCustomers);
            lifeShowArchivedCustomers.CheckedChanged += delegate { RefreshClients(); };
            pgClients.Controls.Add(bar);
            // Double-click opens the edit dialog only while cCompleteB is enabled, so it follows
            // the same write-permission rule as the edit button.
            cList.DoubleClick += delegate { if (cCur != null && cCur.Customer != null && cCompleteB.Enabled) CustomerDialog(cCur.Customer); };
            cItems.SelectedIndexChanged += delegate { LifecycleClientActions(); };
            ObserveLifecycleAccess();
            LifecycleClientActions();
        }

        /// <summary>
        /// This is the inventory counterpart of BuildCustomerRecordLifecycle, with one
        /// archive/restore button and a show-archived checkbox that reloads the inventory list.
        /// </summary>
        private void BuildInventoryRecordLifecycle()
        {
            FlowLayoutPanel bar = new FlowLayoutPanel { Name = "inventory-record-actions", Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(4, 1, 4, 1) };
            lifeArchiveItem = LifecycleButton(bar, "inventoryArchiveRestore");
            lifeArchiveItem.Click += delegate { LifecycleArchiveItem(); };
            lifeShowArchivedItems = new CheckBox { Name = "inventoryShowArchived", AutoSize = true, Margin = new Padding(10, 7, 3, 3) };
            bar.Controls.Add(lifeShowArchivedItems);
            lifeShowArchivedItems.CheckedChanged += delegate { RefreshInventory(); };
            pgInv.Controls.Add(bar);
            invList.SelectedIndexChanged += delegate { LifecycleInventoryChanged(); };
            ObserveLifecycleAccess();
            LifecycleInventoryChanged();
        }

        // Handle employee/plan revocation immediately instead of leaving
        // buttons bound to a signed-out or lower-privilege employee.
        private void ObserveLifecycleAccess()
        {
            // Both Build methods call this, and the flag keeps the form at one subscription.
            // Events may arrive off the UI thread, so the refresh is posted with BeginInvoke. It
            // is skipped when no handle exists, and InvalidOperationException covers a handle
            // destroyed between the check and the call. The handlers are removed on FormClosed so
            // the form stops receiving events.
            if (lifecycleAccessObserved) return;
            lifecycleAccessObserved = true;
            EventHandler changed = delegate
            {
                if (IsDisposed || Disposing || !IsHandleCreated) return;
                try { BeginInvoke(new Action(RefreshRecordLifecycleAccess)); }
                catch (InvalidOperationException) { }
            };
            EmployeeAccess.Changed += changed;
            PlanAccess.Changed += changed;
            FormClosed += delegate { EmployeeAccess.Changed -= changed; PlanAccess.Changed -= changed; };
        }

        /// <summary>
        /// Recomputes everything the access rules affect, in order: the client list, the customer
        /// buttons, the inventory buttons, the sales pickers and the sales line state.
        /// </summary>
        private void RefreshRecordLifecycleAccess()
        {
            if (IsDisposed || Disposing) return;
            if (cList != null)
            {
                // Without plan or read rights, the virtual list is emptied in place and
                // ShowClient(null) clears the detail view. No customer data stays on screen.
                if (PlanAccess.Has("customers") && EmployeeAccess.Has("customers.read")) RefreshClients();
                else { cShown.Clear(); cList.VirtualListSize = 0; cList.SelectedIndices.Clear(); ShowClient(null); }
            }
            LifecycleClientActions();
            LifecycleInventoryChanged();
            LifecycleRefreshSalesPickers();
            SalesLineMaintenanceState();
        }

        private void LifecycleRefreshSalesPickers()
        {
            // Skipped for a read-only sales view or before the store exists.
            if (sCustomer == null || sReadOnly || ims == null) return;
            bool sales = PlanAccess.Has("sales") && EmployeeAccess.Has("sales.read");
            // Refills the customer picker while keeping the typed text. If the record id for the
            // old text is an archived customer, the picker and sCur.CustomerId are cleared. If
            // that customer has been renamed, the text becomes the current name, compared
            // ordinally. When the id is 0 or less, neither branch applies.
            if (sales && PlanAccess.Has("customers") && EmployeeAccess.Has("customers.read")) { string old=sCustomer.Text; int id=ims.CustomerRecordIdForPicker(old); FillCustomerList(); if(id>0 && ims.IsCustomerArchived(id)){ sCustomer.SelectedIndex=-1; sCustomer.Text=""; if(sCur!=null) sCur.CustomerId=0;} else if(id>0 && ims.Customers.ContainsKey(id) && !string.Equals(old, ims.Customers[id].Name, StringComparison.Ordinal)) sCustomer.Text=ims.Customers[id].Name; }
            else sCustomer.Items.Clear();
            // Stock search hits are recomputed only with stock.read; otherwise the hits and the
            // list are cleared.
            if (sales && EmployeeAccess.Has("stock.read")) FindStockForSale(); else { sFindHits.Clear(); if (sFindList != null) sFindList.Items.Clear(); }
        }

        /// <summary>
        /// A row is hidden only when it is a known, archived customer, the checkbox exists and is
        /// unchecked, and the balance is zero. An archived customer owing 12.50 stays listed, and
        /// so does an Unknown account.
        /// </summary>
        private bool LifecycleCustomerVisible(AccountState account)
        {
            return account.Customer == null || !ims.IsCustomerArchived(account.CustomerId) ||
                lifeShowArchivedCustomers == null || lifeShowArchivedCustomers.Checked || account.Unknown || account.Balance != 0m;
        }

        private bool LifecycleInventoryVisible(ImsItem item)
        {
            // When the checkbox has not been built, archived items are always hidden.
            return !ims.IsItemArchived(item.Id) || (lifeShowArchivedItems != null && lifeShowArchivedItems.Checked);
        }

        private bool LifecycleCanVoidPayment()
        {
            // Requires a loaded, writable store, a writable erp, the customers plan, the
            // customers.read, payments.void and data.write rights, and a row that VoidableRow
            // returns.
            return ims != null && ims.Loaded && !ims.ReadOnly && erp != null && erp.CanWrite && PlanAccess.Has("customers") && EmployeeAccess.Has("customers.read") &&
                EmployeeAccess.Has("payments.void") && EmployeeAccess.Has("data.write") && VoidableRow() != null;
        }

        private void LifecycleClientActions()
        {
            // Returns until the customer bar exists.
            if (lifeArchiveCustomer == null) return;
            bool canArchive = ims != null && ims.Loaded && !ims.ReadOnly && PlanAccess.Has("customers") && EmployeeAccess.Has("customers.read") &&
                EmployeeAccess.Has("customers.write") && EmployeeAccess.Has("data.write");
            // The archived state of the selected customer chooses between the Restore and Archive
            // labels.
            bool arch = cCur != null && cCur.Customer != null && ims.IsCustomerArchived(cCur.CustomerId);
            lifeArchiveCustomer.Text = BusinessRecordLifecycleText.T(arch ? "lifeRestore" : "lifeArchive");
            lifeArchiveCustomer.Enabled = canArchive && cCur != null && cCur.Customer != null;
            lifeVoidPayment.Text = BusinessRecordLifecycleText.T("lifeVoid");
            lifeVoidPayment.Enabled = LifecycleCanVoidPayment();
            lifeShowArchivedCustomers.Text = BusinessRecordLifecycleText.T("lifeShowArchived");
            cCompleteB.Text = BusinessRecordLifecycleText.T("lifeEdit");
            // Editing follows the same rule as archiving: write rights and a selected known
            // customer.
            cCompleteB.Enabled = canArchive && cCur != null && cCur.Customer != null;
            cVoidMenu.Enabled = LifecycleCanVoidPayment();
        }

        private void LifecycleInventoryChanged()
        {
            if (lifeArchiveItem == null || ims == null) return;
            // Exactly one selected row is required. With none or several, the item is null, which
            // gives the Archive label and a disabled button.
            ImsItem it = invList.SelectedIndices.Count == 1 ? PickedItem(false) : null;
            lifeArchiveItem.Text = BusinessRecordLifecycleText.T(it != null && ims.IsItemArchived(it.Id) ? "lifeRestore" : "lifeArchive");
            lifeArchiveItem.Enabled = it != null && ims.Loaded && !ims.ReadOnly && PlanAccess.Has("stock") && EmployeeAccess.Has("stock.read") &&
                EmployeeAccess.Has("stock.write") && EmployeeAccess.Has("data.write");
            lifeShowArchivedItems.Text = BusinessRecordLifecycleText.T("lifeShowArchived");
        }

        /// <summary>
        /// Toggles the archived state. Only archiving asks for confirmation; restoring happens at
        /// once.
        /// </summary>
        private void LifecycleArchiveCustomer()
        {
            if (cCur == null || cCur.Customer == null) return;
            try
            {
                int id = cCur.CustomerId; bool archive = !ims.IsCustomerArchived(id);
                if (archive && Quiet.Box(this, L.F("lifeArchiveCustomerAsk", new object[] { cCur.Name }), "Tellelio & Nordara Software", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // cKeep becomes "#" plus the id, for example "#42", before the refresh. The sales
                // pickers and account line are then refreshed so the change shows there too.
                ims.SetCustomerArchived(id, archive); cKeep = "#" + id;
                RefreshClients(); LifecycleRefreshSalesPickers(); UpdateAccLine();
            }
            catch (Exception e) { Warn(e.Message); }
        }

        /// <summary>
        /// Works like LifecycleArchiveCustomer for a single selected item; if none is selected, it
        /// does nothing.
        /// </summary>
        private void LifecycleArchiveItem()
        {
            ImsItem it = invList.SelectedIndices.Count == 1 ? PickedItem(false) : null; if (it == null) return;
            try
            {
                bool archive = !ims.IsItemArchived(it.Id);
                if (archive && Quiet.Box(this, L.F("lifeArchiveItemAsk", new object[] { it.Number }), "Tellelio & Nordara Software", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                ims.SetItemArchived(it.Id, archive);
                // Hides the item form and clears invModeKey before the stock refresh, so no form
                // stays open on an item that has just changed state.
                invForm.Visible = false; invModeKey = "";
                AfterStockChange();
                FindStockForSale();
            }
            catch (Exception e) { Warn(e.Message); }
        }

        private void DescribeBuyingOpportunitiesTour(TabPage page, ModuleTourBuilder tour)
        {
            // Routes the tour description for three pages; any other page adds nothing.
            if (page == pgPurchasing) { DescribePurchasingTour(tour); return; }
            if (page == pgSupplierDesk) { DescribeSupplierDeskTour(tour); return; }
            if (page == pgOpportunities) DescribeOpportunitiesTour(tour);
        }

        private static void BuyingTourNamed(MainForm.ModuleTourBuilder tour, Control scope, string name, string en, string fr, string es, string de, string zh)
        {
            if (scope == null) return;
            // Walks the whole control tree under scope, including children of matching controls.
            // Every ButtonBase with the given Name is added with the five texts, so duplicates are
            // added more than once.
            foreach (Control c in scope.Controls) { if (c.Name == name && c is ButtonBase) tour.Add(c, en, fr, es, de, zh); BuyingTourNamed(tour, c, name, en, fr, es, de, zh); }
        }
    }
}
