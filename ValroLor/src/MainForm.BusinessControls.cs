/*
 * Adds the business controls to the main window: a Business backup submenu under the File menu, a
 * purchase-order approvals and audit dialog opened from a button among the purchase-order actions,
 * and opening a report row in the workspace that holds its record. The Build methods create the
 * menu items and the button, and store them in fields. The Apply…Language methods set their
 * captions later, and they do nothing until those fields exist. The approvals dialog reads and
 * changes data only through a BusinessApprovalStore built over the current inventory (ims), and
 * its list of requests is rebuilt after every action.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    /// <summary>
    /// Business controls of the main window: the File ▸ Business backup menu (save, restore,
    /// CSV export, shared records), the purchase-order approvals and audit window, and opening a
    /// report row in its own workspace.
    /// </summary>
    public partial class MainForm
    {
        #region Business backup

        /// <summary>
        /// Runs one backup, restore or export step with the wait cursor. A failure is shown under
        /// the action's name and reported as false; nothing is retried.
        /// </summary>
        private bool BusinessWork(string action, Action work)
        {
            // The wait cursor is set before the work runs and cleared in finally, so it is reset
            // whether the step succeeds or throws.
            UseWaitCursor = true;
            try
            {
                work();
                return true;
            }
            catch (Exception ex)
            {
                // GetBaseException takes the innermost exception, so a failure wrapped by other
                // layers shows its root message, with the action's name as the box title.
                Quiet.Box(this, ex.GetBaseException().Message, action, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            finally { UseWaitCursor = false; }
        }

        private void BuildBusinessBackupMenu()
        {
            businessBackupMenu = new ToolStripMenuItem { Name = "businessBackup" };
            businessSave = new ToolStripMenuItem { Name = "businessSave" };
            businessRestore = new ToolStripMenuItem { Name = "businessRestore" };
            businessExport = new ToolStripMenuItem { Name = "businessExport" };
            // Save and export share one handler; the flag selects export (true) or save (false),
            // while restore has a handler of its own.
            businessSave.Click += delegate { BusinessFileAction(false); };
            businessRestore.Click += delegate { RestoreBusinessWorkspace(); };
            businessExport.Click += delegate { BusinessFileAction(true); };
            businessBackupMenu.DropDownItems.AddRange(new ToolStripItem[] { businessSave, businessRestore, businessExport });
            // The same checks as the actions themselves: the workspace lock and the backup rights;
            // export also needs the records loaded.
            businessBackupMenu.DropDownOpening += delegate
            {
                // This is computed again each time the dropdown opens, so the items follow changes
                // made since the last opening; export is also disabled while the records are not
                // loaded.
                bool allowed = imsLock != null && BusinessBackup.CanUse(ims);
                businessSave.Enabled = businessRestore.Enabled = allowed;
                businessExport.Enabled = allowed && ims.Loaded;
            };
            BuildSharedRecordActions();
            // The backup submenu is appended at the end of the File dropdown and followed by a
            // separator.
            readabilityFile.DropDownItems.Add(businessBackupMenu);
            readabilityFile.DropDownItems.Add(new ToolStripSeparator());
        }

        private void ApplyBusinessBackupLanguage()
        {
            // This may be called before BuildBusinessBackupMenu has run; the items are created
            // together, so checking one field is enough, while the shared-record items are checked
            // separately.
            if (businessBackupMenu == null) return;
            // PlanText gets one caption per language in the same order each time: English, French,
            // Spanish, German, Chinese.
            businessBackupMenu.Text = PlanText("Business backup", "Sauvegarde de gestion", "Copia de seguridad de gestión", "Geschäftsdatensicherung", "业务数据备份");
            businessSave.Text = PlanText("Save backup (ZIP)…", "Enregistrer une sauvegarde (ZIP)…", "Guardar copia de seguridad (ZIP)…", "Sicherung speichern (ZIP)…", "保存备份（ZIP）…");
            businessRestore.Text = PlanText("Restore backup into a new workspace…", "Restaurer une sauvegarde dans un nouvel espace…", "Restaurar copia en un espacio nuevo…", "Sicherung in neuen Datenbestand wiederherstellen…", "将备份恢复到新工作区…");
            businessExport.Text = PlanText("Export tables as CSV (ZIP)…", "Exporter les tables en CSV (ZIP)…", "Exportar tablas como CSV (ZIP)…", "Tabellen als CSV exportieren (ZIP)…", "将数据表导出为 CSV（ZIP）…");
            if (sharedRecordPublish != null) sharedRecordPublish.Text = SharedRecordText.Publish;
            if (sharedRecordOpen != null) sharedRecordOpen.Text = SharedRecordText.Open;
        }

        #endregion

        #region Approvals and audit

        private static string ApprovalsTitle
        {
            get { return PlanText("Approvals / audit", "Approbations / audit", "Aprobaciones / auditoría", "Freigaben / Prüfung", "审批 / 审计"); }
        }

        private void BuildBusinessApprovals()
        {
            businessButton = new Button { Name = "businessApprovals", AutoSize = true, Height = 25, MinimumSize = new Size(68, 25), Margin = new Padding(0, 0, 5, 0), FlatStyle = FlatStyle.System };
            businessButton.Click += delegate { ShowBusinessApprovals(); };
            // The button joins the purchase-order action panel, and its caption is set later by
            // ApplyBusinessLanguage.
            poActions.Controls.Add(businessButton);
        }

        private void ApplyBusinessLanguage()
        {
            if (businessButton != null) businessButton.Text = ApprovalsTitle;
        }

        /// <summary>
        /// The local purchase-order approval policy, its requests and the audit history. Every
        /// action goes through BusinessApprovalStore, which checks the plan, the employee rights
        /// and the signed-in profile itself; a refusal is shown in the status line.
        /// </summary>
        private void ShowBusinessApprovals()
        {
            // Without loaded inventory no store is built and only a warning is shown.
            if (ims == null || !ims.Loaded) { Warn(L.T("imsNotLoaded")); return; }
            // A new store is created each time the dialog opens, bound to the ims of that moment.
            BusinessApprovalStore store = new BusinessApprovalStore(ims);
            using (Form dialog = new Form { Name = "businessApprovalsDialog", Text = ApprovalsTitle, Font = Font, Icon = Icon, Size = new Size(940, 560), MinimumSize = new Size(640, 400), StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, MinimizeBox = false })
            {
                CheckBox policy = new CheckBox { Name = "approvalPolicy", AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(8, 6, 8, 6),
                    Text = PlanText("Require approval by a different employee before a purchase order is placed", "Exiger l’approbation d’un autre employé avant de passer une commande d’achat", "Exigir la aprobación de otro empleado antes de emitir un pedido de compra", "Freigabe durch einen anderen Mitarbeiter vor dem Bestellen verlangen", "下采购单前须由其他员工审批") };
                ListView requests = new ListView { Name = "approvalRequests", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
                requests.Columns.Add(PurchaseText.T("poNumber"), 150);
                requests.Columns.Add(PlanText("Revision", "Révision", "Revisión", "Revision", "修订"), 70);
                requests.Columns.Add(PurchaseText.T("poStatus"), 90);
                requests.Columns.Add(PlanText("Submitted by", "Soumis par", "Enviado por", "Eingereicht von", "提交人"), 130);
                requests.Columns.Add(PlanText("Submitted", "Soumis le", "Enviado", "Eingereicht am", "提交时间"), 150);
                requests.Columns.Add(PlanText("Reviewer", "Examinateur", "Revisor", "Prüfer", "审核人"), 130);
                requests.Columns.Add(PlanText("Decided", "Décidé le", "Decidido", "Entschieden am", "决定时间"), 150);
                requests.Columns.Add(PlanText("Reason", "Motif", "Motivo", "Grund", "原因"), 200);
                ListView history = new ListView { Name = "approvalAudit", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
                history.Columns.Add(PlanText("Time (UTC)", "Heure (UTC)", "Hora (UTC)", "Zeit (UTC)", "时间（UTC）"), 170);
                history.Columns.Add(PlanText("Employee", "Employé", "Empleado", "Mitarbeiter", "员工"), 150);
                history.Columns.Add(PlanText("Action", "Action", "Acción", "Aktion", "操作"), 130);
                history.Columns.Add(PurchaseText.T("poNumber"), 150);
                history.Columns.Add(PlanText("Details", "Détails", "Detalles", "Details", "详情"), 300);
                TabControl pages = new TabControl { Dock = DockStyle.Fill };
                TabPage requestPage = new TabPage(PlanText("Requests", "Demandes", "Solicitudes", "Anträge", "申请"));
                TabPage auditPage = new TabPage(PlanText("Audit history", "Historique d’audit", "Historial de auditoría", "Prüfverlauf", "审计历史"));
                requestPage.Controls.Add(requests); auditPage.Controls.Add(history);
                pages.TabPages.Add(requestPage); pages.TabPages.Add(auditPage);
                Label status = new Label { Name = "approvalStatus", Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8, 4, 8, 4), UseMnemonic = false };
                // Right-to-left flow puts Close at the far right and then Refresh, Reject, Approve
                // and Submit toward the left, in the order they are added.
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true, Padding = new Padding(8, 5, 8, 5), FlowDirection = FlowDirection.RightToLeft };
                Button close = new Button { Text = PlanText("Close", "Fermer", "Cerrar", "Schließen", "关闭"), AutoSize = true, MinimumSize = new Size(85, 28), DialogResult = DialogResult.Cancel };
                Button refreshButton = new Button { Text = PurchaseText.T("poRefresh"), AutoSize = true, MinimumSize = new Size(85, 28) };
                Button reject = new Button { Name = "approvalReject", Text = PlanText("Reject…", "Refuser…", "Rechazar…", "Ablehnen…", "驳回…"), AutoSize = true, MinimumSize = new Size(85, 28) };
                Button approve = new Button { Name = "approvalApprove", Text = PlanText("Approve", "Approuver", "Aprobar", "Freigeben", "批准"), AutoSize = true, MinimumSize = new Size(85, 28) };
                Button submit = new Button { Name = "approvalSubmit", Text = PlanText("Submit the open draft", "Soumettre le brouillon ouvert", "Enviar el borrador abierto", "Offenen Entwurf einreichen", "提交当前草稿"), AutoSize = true, MinimumSize = new Size(85, 28) };
                buttons.Controls.AddRange(new Control[] { close, refreshButton, reject, approve, submit });
                // The tab control is added first so it is docked last and fills the space left by
                // the policy box at the top and the status line and buttons at the bottom.
                dialog.Controls.Add(pages);
                dialog.Controls.Add(policy);
                dialog.Controls.Add(status);
                dialog.Controls.Add(buttons);
                // With Close as the cancel button, Escape closes the dialog as well.
                dialog.CancelButton = close;

                // Set while refresh writes policy.Checked, so that programmatic change does not
                // reach CheckedChanged and call Configure again.
                bool loading = false;
                Func<BusinessApproval> selected = delegate
                {
                    // Gives null when nothing is selected; the Tag holds the BusinessApproval that
                    // refresh stored on the row.
                    return requests.SelectedItems.Count == 1 ? requests.SelectedItems[0].Tag as BusinessApproval : null;
                };
                Action actions = delegate
                {
                    BusinessApproval a = selected();
                    // Only pending requests can be decided, and both the plan feature and the
                    // employee review right are needed; the store checks them again when it acts.
                    bool pending = a != null && a.Status == "pending";
                    approve.Enabled = reject.Enabled = pending && PlanAccess.Has("approvals") && EmployeeAccess.Has("approvals.review");
                    // Submitting needs an open purchase order that already has an id and is still
                    // in draft status.
                    submit.Enabled = poCurrent != null && poCurrent.Id != "" && poCurrent.Status == "draft"
                        && PlanAccess.Has("approvals") && EmployeeAccess.Has("approvals.submit");
                };
                Action refresh = delegate
                {
                    loading = true;
                    status.Text = "";
                    // Clearing the lists also drops the selection, which is why actions() runs at
                    // the end of refresh.
                    requests.Items.Clear(); history.Items.Clear();
                    try
                    {
                        // Each section has its own try, so a failure in one still lets the others
                        // load; the messages are appended to the status line.
                        try { policy.Checked = store.Enabled; }
                        catch (Exception ex) { status.Text += ex.Message + " "; }
                        policy.Enabled = PlanAccess.Has("approvals") && EmployeeAccess.Has("approvals.manage");
                        try
                        {
                            // Cell order matches the eight request columns, and the Tag keeps the
                            // approval for the selection and the buttons.
                            foreach (BusinessApproval a in store.List())
                                requests.Items.Add(new ListViewItem(new[] { a.Document, a.Revision.ToString(L.DisplayCulture), a.Status, a.SubmittedBy, a.CreatedUtc, a.Reviewer, a.DecidedUtc, a.Reason }) { Tag = a });
                        }
                        catch (Exception ex) { status.Text += ex.Message + " "; }
                        // Without both audit rights the history tab stays empty, because it was
                        // cleared above.
                        if (PlanAccess.Has("audit") && EmployeeAccess.Has("audit.read"))
                            try
                            {
                                // Each row is fitted to the five columns: a three-cell row gets
                                // two empty cells, and cells past the fifth are dropped.
                                foreach (string[] row in store.History())
                                    history.Items.Add(new ListViewItem(Enumerable.Range(0, 5).Select(i => row.Length > i ? row[i] : "").ToArray()));
                            }
                            catch (Exception ex) { status.Text += ex.Message; }
                    }
                    finally { loading = false; }
                    actions();
                };
                // Refresh runs after success and after failure; on failure it runs before the
                // error is written, because refresh clears the status line.
                Action<Action> run = delegate(Action work)
                {
                    try { work(); refresh(); }
                    catch (Exception ex) { refresh(); status.Text = ex.Message; }
                };
                policy.CheckedChanged += delegate
                {
                    if (loading) return;
                    // The wanted state is read before run, since a failed Configure leads to a
                    // refresh that resets the box to store.Enabled.
                    bool wanted = policy.Checked;
                    run(delegate { store.Configure(wanted); });
                };
                requests.SelectedIndexChanged += delegate { actions(); };
                refreshButton.Click += delegate { refresh(); };
                submit.Click += delegate
                {
                    if (poCurrent == null || poCurrent.Id == "") return;
                    // The id is copied before the call so the store receives the order that was
                    // open when the button was clicked.
                    string id = poCurrent.Id;
                    run(delegate { store.Submit(id); });
                };
                approve.Click += delegate
                {
                    BusinessApproval a = selected();
                    // Approval passes an empty reason, and only rejection asks for one.
                    if (a != null) run(delegate { store.Decide(a.Id, true, ""); });
                };
                reject.Click += delegate
                {
                    BusinessApproval a = selected();
                    if (a == null) return;
                    using (ReasonForm ask = new ReasonForm(PlanText("Why is this request rejected?", "Pourquoi cette demande est-elle refusée ?", "¿Por qué se rechaza esta solicitud?", "Warum wird dieser Antrag abgelehnt?", "驳回此申请的原因？"), Font))
                    {
                        // Cancelling the reason prompt leaves the request untouched.
                        if (ask.ShowDialog(dialog) != DialogResult.OK) return;
                        string reason = ask.Reason;
                        run(delegate { store.Decide(a.Id, false, reason); });
                    }
                };
                // Plan or employee changes while the window is open are applied at once, so a
                // withdrawn right also empties the lists.
                ObservePlanDialog(dialog, refresh);
                // The lists are filled once before the dialog is shown modally; after it closes,
                // using disposes it.
                refresh();
                dialog.ShowDialog(this);
            }
        }

        #endregion

        #region Reports

        /// <summary>
        /// Opens the selected report row where it lives: a product, stock row or journal move in
        /// Inventory, a sale in Sales, an account in Customers. Rows with no record (trend,
        /// audit) open nothing.
        /// </summary>
        private void BusinessAnalyticsOpen()
        {
            // Nothing opens when there is no report view or the current facet may not be read.
            if (businessAnalytics == null || !BusinessAnalyticsReadFacet(businessAnalytics.CurrentFacet)) return;
            ListView table = businessAnalytics.SelectedTable;
            if (table == null || table.SelectedItems.Count == 0) return;
            object tag = table.SelectedItems[0].Tag;
            GlobalHit hit = null;
            // Product, stock and journal-move rows open the stock item by id; sale and document
            // rows open the document by its number.
            if (tag is BusinessAnalyticsProduct) hit = new GlobalHit { Source = GlobalSource.Stock, Id = ((BusinessAnalyticsProduct)tag).ItemId };
            else if (tag is BusinessAnalyticsStock) hit = new GlobalHit { Source = GlobalSource.Stock, Id = ((BusinessAnalyticsStock)tag).Item.Id };
            else if (tag is ImsMove) hit = new GlobalHit { Source = GlobalSource.Stock, Id = ((ImsMove)tag).ItemId };
            else if (tag is BusinessAnalyticsSale) hit = new GlobalHit { Source = GlobalSource.Document, Key = ((BusinessAnalyticsSale)tag).Document.No };
            else if (tag is ImsDoc) hit = new GlobalHit { Source = GlobalSource.Document, Key = ((ImsDoc)tag).No };
            else if (tag is AccountState && ((AccountState)tag).CustomerId > 0) hit = new GlobalHit { Source = GlobalSource.Customer, Id = ((AccountState)tag).CustomerId };
            // Any other tag leaves hit null, so the click has no effect.
            if (hit != null) OpenGlobalHit(hit);
        }

        #endregion
    }
}
