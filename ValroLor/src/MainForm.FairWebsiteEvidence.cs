/*
 * Enriches a picked trade-fair exhibitor with product and supplier-role evidence found on its
 * website, then lets the user choose which findings to save. FairEnrichWebsite runs
 * FairWebsiteEnrichment.Find on a BackgroundWorker and hands completion to FairCompleteOnUi, which
 * either shows the result summary or opens FairReviewWebsiteFindings. Saving builds a copy of the
 * exhibitor with the checked evidence appended and writes it to fairStore when the exhibitor
 * already exists there, otherwise to fairSavedStore as a shortlisted result. fairBusy and
 * fairLiveWorker are set before the worker starts and cleared when it completes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        private void FairEnrichWebsite()
        {
            var picked = FairPicked();
            // Returns before the premium check when another fair operation is running or nothing
            // is picked.
            if (fairBusy || picked == null || !FairRequirePremium()) return;
            try
            {
                // Guard and permission failures go to FairFail before any busy state is set, so a
                // refused request leaves fairBusy false.
                ims.Guard();
                EmployeeAccess.Require("tradefairs.write");
            }
            catch (Exception ex) { FairFail(ex); return; }
            // fairLiveCancelled is reset so a cancel from an earlier run cannot stop this one;
            // fairLiveWorker is assigned before FairUpdateActions so the actions see the running
            // worker.
            fairBusy = true; fairLiveCancelled = false;
            FairMessage(L.T("fairEnrichWorking"));
            var w = new BackgroundWorker(); fairLiveWorker = w; FairUpdateActions();
            // Find receives a callback that returns true once the form is closing or the user
            // cancelled; picked is captured, so changing the selection later does not affect this
            // run.
            w.DoWork += (sender, e) => e.Result = FairWebsiteEnrichment.Find(picked.Exhibitor,
                () => fairClosing || fairLiveCancelled);
            w.RunWorkerCompleted += (sender, e) => FairCompleteOnUi(() =>
            {
                // Busy state is cleared first so every path below, including the early returns,
                // leaves it reset.
                fairBusy = false; fairLiveWorker = null; w.Dispose();
                // When the form is closing or disposed, only the store is disposed and no other UI
                // is touched.
                if (fairClosing || IsDisposed) { FairDisposeStore(); return; }
                try
                {
                    // Premium is checked again because the status may have changed while the
                    // worker ran.
                    if (!FairRequirePremium()) return;
                    if (e.Error != null) { FairFail(e.Error); return; }
                    if (fairLiveCancelled) { FairMessage(L.T("fairSearchCancelled")); return; }
                    var findings = (FairEnrichmentResult)e.Result;
                    // Because && binds tighter than ||, the last two tests form one clause meaning
                    // both lists are empty; in that case, or when identity is unverified or the
                    // lookup was skipped, only the summary is shown.
                    if (!findings.IdentityVerified || findings.Skipped ||
                        findings.Products.Count == 0 && findings.SupplierRoles.Count == 0)
                    {
                        FairMessage(findings.Summary);
                        return;
                    }
                    FairReviewWebsiteFindings(picked, findings);
                }
                catch (Exception ex) { FairFail(ex); }
                finally { FairUpdateActions(); }
            });
            w.RunWorkerAsync();
        }

        private void FairReviewWebsiteFindings(FairResult picked, FairEnrichmentResult findings)
        {
            using (var dialog = new Form
            {
                Text = L.T("fairReviewWebsite") + " — " + picked.Exhibitor.Name,
                Size = new Size(960, 590), MinimizeBox = false, MaximizeBox = false,
                StartPosition = FormStartPosition.CenterParent
            })
            {
                var scope = new Label { Dock = DockStyle.Top, Height = 72, Padding = new Padding(8),
                    Text = L.T("fairWebsiteScopeNote") + "\r\n" + findings.Summary, UseMnemonic = false };
                var list = new ListView { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true,
                    FullRowSelect = true, GridLines = true };
                list.Columns.Add(L.T("fairProducts"), 210);
                list.Columns.Add(L.T("fairEvidence"), 330);
                list.Columns.Add(L.T("fairSource"), 360);
                foreach (var p in findings.Products)
                    list.Items.Add(new ListViewItem(new[] { p.Product, p.EvidenceText, p.EvidenceUrl }) { Checked = true, Tag = p });
                foreach (var r in findings.SupplierRoles)
                    list.Items.Add(new ListViewItem(new[] { L.T("fairRole_" + r.Role), r.EvidenceText, r.EvidenceUrl }) { Checked = true, Tag = r });
                var evidence = new TextBox { Dock = DockStyle.Bottom, Multiline = true, ReadOnly = true,
                    Height = 80, ScrollBars = ScrollBars.Vertical };
                // Puts the selected row's three columns, one per line, into the read-only box
                // below the list.
                list.SelectedIndexChanged += (s, e) =>
                    { if (list.SelectedItems.Count > 0) evidence.Text = string.Join("\r\n",
                        list.SelectedItems[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text).ToArray()); };
                var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true,
                    Padding = new Padding(6), FlowDirection = FlowDirection.RightToLeft };
                var cancel = FairButton(bottom); cancel.Text = L.T("btnCancel"); cancel.DialogResult = DialogResult.Cancel;
                var save = FairButton(bottom); save.Text = L.T("fairSaveWebsiteFindings");
                save.Click += (s, e) =>
                {
                    try
                    {
                        // Access is checked again at save time, including the tradefairs plan.
                        ims.Guard(); PlanAccess.Require("tradefairs"); EmployeeAccess.Require("tradefairs.write");
                        var products = list.CheckedItems.Cast<ListViewItem>().Select(i => i.Tag)
                            .OfType<FairProductEvidence>().ToList();
                        var roles = list.CheckedItems.Cast<ListViewItem>().Select(i => i.Tag)
                            .OfType<FairSupplierRoleEvidence>().ToList();
                        // With nothing checked the click does nothing and the dialog stays open.
                        if (products.Count == 0 && roles.Count == 0) return;
                        var row = FairCopyWithWebsiteEvidence(picked.Exhibitor, products, roles);
                        // An exhibitor already in fairStore is updated there and re-read, so
                        // picked receives the stored row.
                        bool wasSaved = fairStore != null && fairStore.GetExhibitor(picked.Exhibitor.Id) != null;
                        if (wasSaved) { fairStore.SaveCompanyEvidence(row); row = fairStore.GetExhibitor(picked.Exhibitor.Id); }
                        else
                        {
                            if (!FairEnsureSavedStore()) return;
                            // Otherwise the result is written to the saved store as shortlisted,
                            // and picked is marked shortlisted to match.
                            var saved = fairSavedStore.SaveWebsiteEvidence(new FairResult { Edition = picked.Edition, Exhibitor = row, Matches = picked.Matches, Shortlisted = true });
                            row = saved.Result.Exhibitor; picked.Shortlisted = true;
                        }
                        picked.Exhibitor = row;
                        // Setting DialogResult closes the modal dialog; on an exception it stays
                        // open and the message appears in the evidence box.
                        dialog.DialogResult = DialogResult.OK;
                    }
                    catch (Exception ex) { evidence.Text = ex.Message; }
                };
                dialog.Controls.Add(list); dialog.Controls.Add(evidence); dialog.Controls.Add(bottom);
                dialog.Controls.Add(scope); dialog.CancelButton = cancel;
                // The results view is refreshed only after a successful save.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                { FairRefreshSavedFlags(); FairRenderResults(); FairMessage(L.T("fairWebsiteFindingsSaved")); }
            }
        }

        /// <summary>
        /// Existing products and roles come first, followed by the checked ones in list order, with
        /// no duplicate removal: two stored products plus one checked give three.
        /// </summary>
        private static FairExhibitor FairCopyWithWebsiteEvidence(FairExhibitor row,
            List<FairProductEvidence> products, List<FairSupplierRoleEvidence> roles)
        {
            return new FairExhibitor
            {
                Id = row.Id, EditionId = row.EditionId, CompanyId = row.CompanyId, SourceId = row.SourceId,
                Name = row.Name, Country = row.Country, Website = row.Website, Email = row.Email,
                Phone = row.Phone, Address = row.Address, Categories = row.Categories,
                Description = row.Description, Hall = row.Hall, Stand = row.Stand, Section = row.Section,
                ProfileUrl = row.ProfileUrl, SourceUrl = row.SourceUrl, VerifiedUtc = row.VerifiedUtc,
                Attendance = row.Attendance, Brands = row.Brands.ToList(),
                Products = row.Products.Concat(products).ToList(),
                SupplierRoles = row.SupplierRoles.Concat(roles).ToList()
            };
        }
    }
}
