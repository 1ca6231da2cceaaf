/*
 * Builds trade-fair spreadsheet exports, files an exhibitor's details as a text document in a
 * supplier dossier, runs a modal console for each edition's redistribution permission and the
 * update-feed settings, and starts background update and catalog checks. Export and dossier saving
 * are static and check PlanAccess (and EmployeeAccess for writes) themselves, so FairExport and
 * FairAddSupplier only add UI guards and error reporting around them. Both background paths share
 * fairBusy with the rest of the form: they set it before the worker starts, clear it on
 * completion, and dispose the store instead of touching the UI when the form is closing. The
 * settings updates.enabled, updates.url and updates.discovery.url link the sources dialog to
 * FairCheckUpdates and FairTryAutomaticUpdates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Drawing;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Windows.Forms;
using System.Globalization;
using System.Linq;

namespace ValroLor {
public partial class MainForm : Form {
    /// <summary>
    /// Builds a one-sheet workbook in memory: row 1 holds the headers and each record fills one row
    /// from row 2 down. The plan check throws before any work is done. An empty list yields a sheet
    /// with only the header row.
    /// </summary>
    internal static byte[] FairExportBytes(IList<FairResult> records) {
        PlanAccess.Require("tradefairs");
        XlsxBook book = new XlsxBook();
        XSheet sheet = book.Add(L.T("fairTab"));
        sheet.FreezeRows = 1; sheet.AutoFilter = true;
        // Twenty header keys. Cells are written by index, so this order must match the values
        // array built for each record below.
        string[] headers = new string[] { "fairCompany", "fairCountry", "fairWebsite",
            "fairEmail", "fairPhone", "fairMatchedBrands", "fairRelationship", "fairEvent",
            "fairYear", "fairDates", "fairHall", "fairStand", "fairSection", "fairCategory",
            "fairOfficialProfile", "fairSource", "fairVerified", "fairCompleteness",
            "fairBrandEvidence", "fairProductEvidence" };
        for (int column = 0; column < headers.Length; column++) {
            sheet.Text(1, column + 1, L.T(headers[column]), XStyle.Head);
            // Column index 0 (company) and indexes 14 to 19 (profile, source, verified,
            // completeness and both evidence columns) are 36 wide; the rest are 22. For example,
            // index 13 (category) gets 22 and index 14 (official profile) gets 36.
            sheet.Width(column + 1, column == 0 || column >= 14 ? 36 : 22);
        }
        int row = 2;
        foreach (FairResult result in records) {
            FairExhibitor exhibitor = result.Exhibitor;
            FairEdition edition = result.Edition;
            // Matched brands are joined with ", ". Brand evidence gets one line per claim in the
            // form "brand: relation | text | url". The year uses invariant culture.
            string[] values = new string[] { exhibitor.Name, exhibitor.Country, exhibitor.Website,
                exhibitor.Email, exhibitor.Phone,
                string.Join(", ", result.Matches.Select(delegate (FairBrandClaim value) { return value.Brand; }).ToArray()),
                FairRelationship(result.Matches), edition.Fair,
                edition.Year.ToString(CultureInfo.InvariantCulture), FairDates(edition), exhibitor.Hall,
                exhibitor.Stand, exhibitor.Section, exhibitor.Categories, exhibitor.ProfileUrl,
                exhibitor.SourceUrl, exhibitor.VerifiedUtc, L.T("fairComplete_" + edition.Completeness),
                string.Join("\n", exhibitor.Brands.Select(delegate (FairBrandClaim value) {
                    return value.Brand + ": " + FairRelation(value.Relation) + " | " +
                        value.EvidenceText + " | " + value.EvidenceUrl; }).ToArray()) };
            // Appending product evidence makes the twentieth value, which lines up with the last
            // header, fairProductEvidence.
            values = values.Concat(new string[] { FairProductEvidenceText(exhibitor) }).ToArray();
            // Every data cell uses the Wrap style, so multi-line evidence cells show all their
            // lines.
            for (int column = 0;
                 column < values.Length; column++) sheet.Text(row, column + 1, values[column], XStyle.Wrap);
            row++;
        }
        return book.Save();
    }

    /// <summary>
    /// Does nothing when no results are shown, a background job is running, or the premium check
    /// fails. Only fairShown is exported, which is the current result list and not the whole store.
    /// Cancelling the dialog returns quietly, and write errors go to FairFail.
    /// </summary>
    void FairExport() {
        if (fairShown.Count == 0 || fairBusy || !FairRequirePremium()) return;
        using (SaveFileDialog dialog = new SaveFileDialog()) {
            dialog.Filter = L.T("fairExcelFilter");
            dialog.FileName = "Trade-fair-exhibitors.xlsx";
            dialog.RestoreDirectory = true;
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try {
                // The bytes are built before the file is opened, so a failed plan check inside
                // FairExportBytes throws before any file is created.
                File.WriteAllBytes(dialog.FileName, FairExportBytes(fairShown));
                FairMessage(L.F("fairExported", dialog.FileName));
            } catch (Exception ex) { FairFail(ex); }
        }
    }

    /// <summary>
    /// Checks the plan, then the write entitlement, then rejects a null store, result, exhibitor or
    /// edition with an ArgumentNullException that always names "result". The details text is
    /// written to a temporary file, which Dossiers.Add files under category "other" with the fair
    /// name and year as its label. The returned folder name lets the caller open that dossier.
    /// </summary>
    internal static string FairSaveSupplierProfile(ImsStore store, FairResult result) {
        PlanAccess.Require("tradefairs");
        EmployeeAccess.Require("tradefairs.write");
        if (store == null || result == null || result.Exhibitor == null || result.Edition == null)
            throw new ArgumentNullException("result");
        string folder = null;
        try {
            store.Guard();
            string library = Dossiers.Root(store.Folder);
            // The sanitized exhibitor name is passed to Dossiers.Existing, and its result is both
            // the destination folder and the return value.
            string name = Dossiers.Existing(library, Dossiers.SafeName(result.Exhibitor.Name));
            string destination = Path.Combine(library, name);
            Directory.CreateDirectory(destination);
            // A GUID in "N" format (32 hex digits, no hyphens) gives each call its own temporary
            // folder, so two saves cannot overwrite each other's file.
            folder = Path.Combine(Path.GetTempPath(), "BrivaDor-fair-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Today's local date goes into the file name as yyyyMMdd using invariant culture.
            string source = Path.Combine(folder, "Trade-fair-profile-" +
                DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".txt");
            // UTF-8 without a byte-order mark.
            File.WriteAllText(source, FairDetailsText(result), new UTF8Encoding(false));
            Dossiers.Add(destination, source, "other", result.Edition.Fair + " " + result.Edition.Year);
            return name;
        } finally {
            // Runs on success and on failure. folder stays null if the failure happened before it
            // was named, so there is nothing to remove. Only top-level files are deleted before
            // the folder. Cleanup errors are swallowed so they do not replace the return value or
            // the original exception.
            if (folder != null) {
                try {
                    foreach (string file in Directory.GetFiles(folder)) File.Delete(file);
                    Directory.Delete(folder);
                } catch (Exception) {
                }
            }
        }
    }

    /// <summary>
    /// Saves the selected result into the ims store, reports the folder name, then opens the
    /// dossier view on that folder. Access and null failures thrown by the save are shown through
    /// FairFail.
    /// </summary>
    void FairAddSupplier() {
        FairResult result = FairPicked();
        if (result == null || fairBusy || !FairRequirePremium()) return;
        try {
            string name = FairSaveSupplierProfile(ims, result);
            FairMessage(L.F("fairSupplierSaved", name));
            ShowDossiers(name, null);
        } catch (Exception ex) { FairFail(ex); }
    }

    /// <summary>
    /// Builds and shows a modal console. It has a notice, the edition list, a details box, the
    /// permission and feed inputs, and a button row. Two closures drive it: fill reloads editions
    /// from fairStore, and select applies entitlements and loads the picked edition into the
    /// inputs. Both run again after saves, imports and plan changes.
    /// </summary>
    void FairShowSources() {
        if (!FairRequirePremium()) return;
        if (fairBusy || !FairEnsureStore()) return;
        try {
            Rectangle area = Screen.FromControl(this).WorkingArea;
            // Each side is clamped to a range. Width is the working width minus 30, kept between
            // 640 and 1050; height is the working height minus 50, kept between 520 and 820. A
            // 1366x728 area gives 1050x678, and an 800x600 area gives 770x550.
            Size size = new Size(Math.Max(640, Math.Min(1050, area.Width - 30)),
                Math.Max(520, Math.Min(820, area.Height - 50)));
            using (Form dialog = new Form()) {
                dialog.Text = L.T("fairSources");
                dialog.Size = size;
                // Taking the minimum with the initial size keeps the minimum size from ever
                // exceeding the starting size on small screens.
                dialog.MinimumSize = new Size(Math.Min(820, size.Width), Math.Min(640, size.Height));
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Font = this.Font;
                dialog.MinimizeBox = false;
                // Keep the source-permission console out of the window switcher.
                dialog.ShowInTaskbar = false;
                TableLayoutPanel layout = new TableLayoutPanel();
                // Five rows: the notice sizes to its text, the list takes 45% and the details box
                // 25% of the remaining height, and the inputs and buttons size to their content.
                layout.Dock = DockStyle.Fill; layout.ColumnCount = 1; layout.RowCount = 5;
                layout.Padding = new Padding(8);
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                Label note = new Label(); note.AutoSize = true; note.Dock = DockStyle.Fill;
                note.MaximumSize = new Size(970, 0);
                note.Text = L.T("fairSourceNotice"); note.Margin = new Padding(0, 0, 0, 7);
                note.UseMnemonic = false;
                ListView list = new ListView(); list.Dock = DockStyle.Fill;
                list.View = View.Details; list.FullRowSelect = true; list.GridLines = true;
                list.HideSelection = false;
                string[] headers = new string[] { "fairEvent", "fairDates", "fairEventPlace",
                    "fairDirectoryStatus", "fairCompleteness", "fairPermission" };
                // Widths pair with headers by index.
                int[] widths = new int[] { 205, 165, 140, 155, 140, 155 };
                for (int i = 0; i < headers.Length; i++) list.Columns.Add(L.T(headers[i]), widths[i]);
                TextBox details = new TextBox(); details.Dock = DockStyle.Fill;
                details.ReadOnly = true; details.Multiline = true; details.ScrollBars = ScrollBars.Vertical;
                details.BackColor = Color.White;
                TableLayoutPanel inputs = new TableLayoutPanel();
                inputs.Dock = DockStyle.Fill; inputs.AutoSize = true; inputs.ColumnCount = 1; inputs.RowCount = 8;
                CheckBox allow = new CheckBox(); allow.Dock = DockStyle.Fill;
                allow.AutoSize = true; allow.Text = L.T("fairPermissionCheck");
                allow.UseMnemonic = false;
                Label proofLabel = new Label(); proofLabel.Dock = DockStyle.Fill;
                proofLabel.AutoSize = true; proofLabel.Text = L.T("fairPermissionProof");
                proofLabel.UseMnemonic = false;
                TextBox proof = new TextBox(); proof.Dock = DockStyle.Fill; proof.Height = 45;
                proof.Multiline = true; proof.ScrollBars = ScrollBars.Vertical;
                CheckBox automatic = new CheckBox(); automatic.Dock = DockStyle.Fill;
                automatic.AutoSize = true; automatic.Text = L.T("fairAutomaticUpdates");
                // Only the exact stored string "true" checks the box. Any other value, including a
                // missing setting, leaves it unchecked.
                automatic.Checked = fairStore.GetSetting("updates.enabled", "false") == "true";
                automatic.UseMnemonic = false;
                CheckBox updateAllowed = new CheckBox(); updateAllowed.Dock = DockStyle.Fill;
                updateAllowed.AutoSize = true; updateAllowed.Text = L.T("fairPermissionUpdates");
                updateAllowed.UseMnemonic = false;
                Label feedLabel = new Label(); feedLabel.Dock = DockStyle.Fill;
                feedLabel.AutoSize = true; feedLabel.Text = L.T("fairFeedUrl");
                feedLabel.UseMnemonic = false;
                TextBox feedUrl = new TextBox(); feedUrl.Dock = DockStyle.Fill;
                feedUrl.Text = fairStore.GetSetting("updates.url", "");
                Label discoveryLabel = new Label(); discoveryLabel.Dock = DockStyle.Fill;
                discoveryLabel.AutoSize = true; discoveryLabel.Text = L.T("fairDiscoveryUrl");
                discoveryLabel.UseMnemonic = false;
                TextBox discoveryUrl = new TextBox(); discoveryUrl.Dock = DockStyle.Fill;
                discoveryUrl.Text = fairStore.GetSetting("updates.discovery.url", "");
                inputs.Controls.Add(allow, 0, 0); inputs.Controls.Add(proofLabel, 0, 1);
                inputs.Controls.Add(proof, 0, 2); inputs.Controls.Add(updateAllowed, 0, 3);
                inputs.Controls.Add(automatic, 0, 4);
                TableLayoutPanel feedBox = new TableLayoutPanel(); feedBox.Dock = DockStyle.Fill;
                feedBox.AutoSize = true; feedBox.ColumnCount = 2; feedBox.RowCount = 2;
                feedBox.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                feedBox.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                feedBox.Controls.Add(feedLabel, 0, 0); feedBox.Controls.Add(feedUrl, 1, 0);
                feedBox.Controls.Add(discoveryLabel, 0, 1); feedBox.Controls.Add(discoveryUrl, 1, 1);
                inputs.Controls.Add(feedBox, 0, 5);
                FlowLayoutPanel buttons = new FlowLayoutPanel(); buttons.Dock = DockStyle.Fill;
                buttons.AutoSize = true; buttons.WrapContents = true;
                Button open = FairButton(buttons); open.Text = L.T("fairOpenDirectory");
                Button save = FairButton(buttons); save.Text = L.T("fairSavePermission");
                Button import = FairButton(buttons); import.Text = L.T("fairImportFile");
                Button close = FairButton(buttons); close.Text = L.T("btnClose");
                close.Click += delegate { dialog.Close(); };
                layout.Controls.Add(note, 0, 0); layout.Controls.Add(list, 0, 1);
                layout.Controls.Add(details, 0, 2); layout.Controls.Add(inputs, 0, 3);
                layout.Controls.Add(buttons, 0, 4);
                dialog.Controls.Add(layout);
                PlanFeatureNotice planNotice = MountPlanNotice(dialog, "tradefairs");
                // A colleague may access this shared file with a plan but without the read entitlement.
                // Cached editions must not remain interactive after her employee authorization is removed.
                Label employeeNotice = new Label(); employeeNotice.Dock = DockStyle.Top;
                // This label is docked on the dialog itself, not inside layout, so it stays
                // visible when select hides layout.
                employeeNotice.AutoSize = true; employeeNotice.Padding = new Padding(12);
                employeeNotice.Text = "Your local employee profile cannot read Trade Fairs sources.";
                employeeNotice.Visible = false;
                dialog.Controls.Add(employeeNotice);
                // Caps label and checkbox widths at the layout's client width minus padding and
                // 12, but never below ContactListLimit. Long texts then wrap instead of widening
                // the dialog. It runs once now and again on every resize.
                Action fitText = delegate {
                    int width = Math.Max(ContactListLimit, layout.ClientSize.Width - layout.Padding.Horizontal - 12);
                    foreach (Label label in new Label[] { note, proofLabel }) label.MaximumSize = new Size(width, 0);
                    foreach (CheckBox check in new CheckBox[] { allow, updateAllowed, automatic })
                        check.MaximumSize = new Size(width, 0);
                };
                layout.Resize += delegate { fitText(); };
                fitText();
                List<FairEdition> editions = null;
                // Returns the Tag of the first selected row, or null when nothing is selected.
                Func<FairEdition> picked = delegate {
                    return list.SelectedItems.Count == 0 ? null :
                        list.SelectedItems[0].Tag as FairEdition; };
                // Returns without touching the list when either entitlement is missing. Otherwise
                // it remembers the selected edition's Id, reloads all editions, and reselects the
                // row with that Id. If none matches, the first row is selected, and each selection
                // change fires select through SelectedIndexChanged.
                Action fill = delegate {
                    if (!PlanAccess.Has("tradefairs") || !EmployeeAccess.Has("tradefairs.read")) return;
                    string selected = picked() == null ? "" : picked().Id;
                    editions = fairStore.Editions(); list.Items.Clear();
                    foreach (FairEdition edition in editions) {
                        ListViewItem item = new ListViewItem(new string[] { edition.Fair + " " + edition.Year,
                            FairDates(edition), edition.City + ", " + edition.Country,
                            L.T("fairDirectory_" + FairSources.DirectoryStatus(edition)),
                            L.T("fairComplete_" + edition.Completeness),
                            L.T("fairPermission_" + edition.PermissionStatus) });
                        item.Tag = edition; list.Items.Add(item);
                        if (edition.Id == selected) item.Selected = true;
                    }
                    if (list.SelectedItems.Count == 0 && list.Items.Count > 0) list.Items[0].Selected = true;
                };
                // layout is shown and enabled only with both the plan and the read entitlement.
                // The employee notice appears when the plan is present but read is missing. When
                // not entitled, every input is disabled and select returns before reading any
                // edition.
                Action select = delegate {
                    bool entitled = PlanAccess.Has("tradefairs") &&
                        EmployeeAccess.Has("tradefairs.read");
                    layout.Visible = layout.Enabled = entitled; planNotice.RefreshAccess();
                    employeeNotice.Visible = PlanAccess.Has("tradefairs") && !EmployeeAccess.Has("tradefairs.read");
                    if (!entitled) {
                        list.Enabled = open.Enabled = save.Enabled = import.Enabled = false;
                        allow.Enabled = proof.Enabled = updateAllowed.Enabled = automatic.Enabled =
                            feedUrl.Enabled = discoveryUrl.Enabled = false;
                        return;
                    }
                    list.Enabled = true;
                    FairEdition edition = picked();
                    // The per-edition inputs need a picked edition, a loaded and writable ims
                    // store, and both plan and write entitlements. The global update fields below
                    // need the same except a selection, because they are not tied to one edition.
                    bool writable = edition != null && ims.Loaded && !ims.ReadOnly &&
                        PlanAccess.Has("tradefairs") && EmployeeAccess.Has("tradefairs.write");
                    // Opening the directory needs only a selected edition whose DirectoryUrl
                    // passes FairIsSafeUrl, not write access.
                    open.Enabled = edition != null && FairIsSafeUrl(edition.DirectoryUrl);
                    save.Enabled = writable; import.Enabled = writable;
                    allow.Enabled = proof.Enabled = updateAllowed.Enabled = writable;
                    automatic.Enabled = feedUrl.Enabled = discoveryUrl.Enabled =
                        !ims.ReadOnly && ims.Loaded && PlanAccess.Has("tradefairs") &&
                        EmployeeAccess.Has("tradefairs.write");
                    // The box is checked only when the edition is both marked redistributable and
                    // has status "permitted".
                    allow.Checked = edition != null && edition.RedistributionAllowed &&
                        edition.PermissionStatus == "permitted";
                    updateAllowed.Checked = edition != null &&
                        fairStore.GetSetting("updates.allowed." + edition.Id, "false") == "true";
                    proof.Text = edition == null ? "" : edition.PermissionEvidence;
                    details.Text = edition == null ? L.T("fairPickSource") :
                        L.T("fairSource") + ": " + edition.DirectoryUrl + "\r\n" +
                        L.T("fairDirectoryStatus") + ": " + L.T("fairDirectory_" +
                            FairSources.DirectoryStatus(edition)) + "\r\n" +
                        L.T("fairVerified") + ": " + edition.VerifiedUtc + "\r\n" +
                        L.T("fairPermission") + ": " + L.T("fairPermission_" + edition.PermissionStatus) +
                        "\r\n" + L.T("fairPermissionProof") + "\r\n" + edition.PermissionEvidence;
                };
                list.SelectedIndexChanged += delegate { select(); };
                open.Click += delegate { if (!FairRequirePremium()) return; FairEdition edition = picked();
                    if (edition != null) FairOpenUrl(edition.DirectoryUrl); };
                // Validates in order: premium, write entitlement, ims guard, proof when
                // redistribution is allowed, both URLs, and update permission requiring
                // redistribution plus proof. Any failed check returns before anything is written.
                // Exceptions go to the details box and leave the dialog open.
                save.Click += delegate {
                    FairEdition edition = picked(); if (edition == null) return;
                    try {
                        if (!FairRequirePremium()) { details.Text = L.T("fairPremiumRequired"); return; }
                        EmployeeAccess.Require("tradefairs.write");
                        this.ims.Guard();
                        if (allow.Checked && proof.Text.Trim() == "") {
                            Quiet.Box(dialog, L.T("fairProofRequired"), L.T("fairSources"), MessageBoxButtons.OK, MessageBoxIcon.None); return;
                        }
                        // A blank URL is accepted and clears the setting. A non-blank one must
                        // pass FairIsSafeUrl or start with the stand-in's base.
                        if ((feedUrl.Text.Trim() != "" && !FairIsSafeUrl(feedUrl.Text.Trim()) && !FairUpdates.StandIn(feedUrl.Text.Trim())) ||
                            (discoveryUrl.Text.Trim() != "" && !FairIsSafeUrl(discoveryUrl.Text.Trim()) && !FairUpdates.StandIn(discoveryUrl.Text.Trim()))) {
                            Quiet.Box(dialog, L.T("fairUnsafeUrl"), L.T("fairSources"), MessageBoxButtons.OK, MessageBoxIcon.None); return;
                        }
                        // Update permission also fails when allow is unchecked, even if proof text
                        // is present.
                        if (updateAllowed.Checked && (!allow.Checked || proof.Text.Trim() == "")) {
                            Quiet.Box(dialog, L.T("fairProofRequired"), L.T("fairSources"), MessageBoxButtons.OK, MessageBoxIcon.None); return;
                        }
                        // Re-check immediately before the first persisted mutation.
                        PlanAccess.Require("tradefairs");
                        EmployeeAccess.Require("tradefairs.read"); EmployeeAccess.Require("tradefairs.write");
                        // The edition is saved first and the four settings are then written one at
                        // a time, so a failure part way through keeps the writes already made.
                        edition.RedistributionAllowed = allow.Checked;
                        // Unchecking always resets the status to "unverified", whatever it was
                        // before.
                        edition.PermissionStatus = allow.Checked ? "permitted" : "unverified";
                        edition.PermissionEvidence = proof.Text.Trim();
                        fairStore.SaveEdition(edition);
                        fairStore.SetSetting("updates.enabled", automatic.Checked ? "true" : "false");
                        fairStore.SetSetting("updates.allowed." + edition.Id, updateAllowed.Checked ? "true" : "false");
                        fairStore.SetSetting("updates.url", feedUrl.Text.Trim());
                        fairStore.SetSetting("updates.discovery.url", discoveryUrl.Text.Trim());
                        // fill runs before select so the inputs show the reloaded edition rather
                        // than the old object.
                        fill(); select(); FairMessage(L.T("fairPermissionSaved"));
                    } catch (Exception ex) { details.Text = L.F("fairError", ex.Message); }
                };
                import.Click += delegate {
                    // Import checks the saved state of the edition, not the unsaved checkboxes.
                    // The stored edition must be redistributable, "permitted" and carry evidence,
                    // so a permission must be saved before any import.
                    FairEdition edition = picked(); if (edition == null) return;
                    if (!FairRequirePremium()) { details.Text = L.T("fairPremiumRequired"); return; }
                    if (!edition.RedistributionAllowed || edition.PermissionStatus != "permitted" ||
                        string.IsNullOrEmpty(edition.PermissionEvidence)) {
                        details.Text = L.T("fairImportPermissionRequired"); return;
                    }
                    using (OpenFileDialog dialogOpen = new OpenFileDialog()) {
                        dialogOpen.Filter = L.T("fairImportFilter");
                        dialogOpen.RestoreDirectory = true;
                        if (dialogOpen.ShowDialog(dialog) != DialogResult.OK) return;
                        // The answer is passed to fairStore.Import as its complete flag, and the
                        // result's added, updated, unchanged and removed counts are shown
                        // afterwards.
                        bool complete = Quiet.Box(dialog, L.T("fairCompleteQuestion"), L.T("fairSources"),
                            MessageBoxButtons.YesNo, MessageBoxIcon.None) == DialogResult.Yes;
                        try {
                            PlanAccess.Require("tradefairs");
                            EmployeeAccess.Require("tradefairs.read"); EmployeeAccess.Require("tradefairs.write");
                            // The finally block clears the wait cursor whether ReadFile or Import
                            // succeeds or throws.
                            ims.Guard(); dialog.UseWaitCursor = true;
                            List<FairExhibitor> records = FairImporters.ReadFile(dialogOpen.FileName, edition);
                            FairImportResult result = fairStore.Import(edition, records, complete);
                            fill(); select();
                            details.Text = L.F("fairImportDone", result.Added, result.Updated,
                                result.Unchanged, result.Removed);
                            // Reruns the main search so the form's results reflect the imported
                            // exhibitors.
                            FairSearch();
                        } catch (Exception ex) { details.Text = L.F("fairError", ex.Message); }
                        finally { dialog.UseWaitCursor = false; }
                    }
                };
                // select is passed to ObservePlanDialog, then fill and select run once before the
                // dialog is placed and shown.
                ObservePlanDialog(dialog, select);
                fill(); select(); Quiet.Place(dialog, this); dialog.ShowDialog(this);
            }
        } catch (Exception ex) { FairFail(ex); }
    }

    /// <summary>
    /// After the guards and access checks, fairBusy is set and FairUpdates.Check runs on a worker
    /// thread. When a discovery URL is stored, FairUpdates.Discover runs too, and its text is
    /// joined to Check's with a newline. Because the worker starts on the UI thread, the completion
    /// handler runs there as well.
    /// </summary>
    void FairCheckUpdates() {
        if (fairBusy || !FairRequirePremium() || !FairEnsureStore()) return;
        try {
            EmployeeAccess.Require("tradefairs.write"); ims.Guard();
        } catch (Exception ex) { FairFail(ex); return; }
        fairBusy = true; FairUpdateActions(); FairMessage(L.T("fairUpdating"));
        BackgroundWorker worker = new BackgroundWorker();
        worker.DoWork += delegate(object s, DoWorkEventArgs e) {
            string result = FairUpdates.Check(fairStore);
            if (fairStore.GetSetting("updates.discovery.url", "") != "")
                result = result + Environment.NewLine + FairUpdates.Discover(fairStore);
            e.Result = result;
        };
        worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs e) {
            // fairBusy is cleared before the closing check, so the flag never stays set after the
            // form has gone.
            fairBusy = false; worker.Dispose();
            // If the form is closing or disposed, only the store is disposed here, since the
            // worker was still using it.
            if (fairClosing || IsDisposed) { FairDisposeStore(); return; }
            // The search shows its result count when it ends; the update's outcome is shown after it.
            if (e.Error == null) fairUpdateOutcome = L.F("fairUpdated", Convert.ToString(e.Result, CultureInfo.InvariantCulture));
            FairSearch();
            // On error, fairUpdateOutcome keeps its previous value and FairFail reports the
            // exception instead.
            if (e.Error != null) FairFail(e.Error);
            else FairMessage(fairUpdateOutcome);
            FairUpdateActions();
        };
        worker.RunWorkerAsync();
    }

    /// <summary>
    /// Returns true when lastAttempt is missing or cannot be parsed, or when at least 24 hours have
    /// passed since it. A gap of exactly 24 hours is due; 23 hours 59 minutes is not. A timestamp
    /// later than utcNow gives a negative gap, so it is not due.
    /// </summary>
    internal static bool FairAutomaticDue(string lastAttempt, DateTime utcNow) {
        DateTime previous;
        return !DateTime.TryParse(lastAttempt, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out previous) ||
            utcNow.ToUniversalTime() - previous >= TimeSpan.FromHours(24);
    }

    /// <summary>
    /// Returns silently unless the view is opened, not in live mode, idle, not closing, and
    /// entitled to write. It also returns while any owned form (such as the sources dialog) is
    /// open, or when the ims store is not loaded or is read-only.
    /// </summary>
    void FairTryAutomaticUpdates() {
        if (!fairOpened || fairLiveMode || fairBusy || fairClosing ||
            !PlanAccess.Has("tradefairs") || !EmployeeAccess.Has("tradefairs.write") ||
            OwnedForms.Length > 0 || fairStore == null || ims == null || !ims.Loaded ||
            ims.ReadOnly) return;
        try {
            // The update runs only when automatic updates are set to exactly "true" and
            // FairAutomaticDue accepts the stored last-attempt time.
            if (fairStore.GetSetting("updates.enabled", "false") == "true" &&
                FairAutomaticDue(fairStore.GetSetting("updates.last_attempt", ""), DateTime.UtcNow)) FairCheckUpdates();
        } catch (Exception ex) { FairFail(ex); }
    }

    /// <summary>
    /// Parses the value as UTC and formats the UTC calendar date as yyyy-MM-dd. Unparseable or
    /// empty input shows an em dash.
    /// </summary>
    static string FairCatalogDate(string value) {
        DateTime parsed;
        return DateTime.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed) ?
            parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "—";
    }

    /// <summary>
    /// While a check is running, the label shows only the checking text. Otherwise the base text
    /// gets the last success date, the next check date, and an offline marker when LastError is
    /// non-empty; the error text itself is not shown.
    /// </summary>
    void FairRefreshCatalogLabel() {
        if (fairCatalogStatus == null) return;
        if (fairCatalogBusy) {
            fairCatalogStatus.Text = L.T("fairCatalogChecking"); return;
        }
        FairCatalogState state = fairCatalogState;
        string text = L.T("fairCatalogAutomatic");
        if (state != null && !string.IsNullOrEmpty(state.LastSuccessUtc))
            text += "  ·  " + L.F("fairCatalogUpdated", FairCatalogDate(state.LastSuccessUtc));
        if (state != null && !string.IsNullOrEmpty(state.NextCheckUtc))
            text += "  ·  " + L.F("fairCatalogNext", FairCatalogDate(state.NextCheckUtc));
        if (state != null && !string.IsNullOrEmpty(state.LastError))
            text += "  ·  " + L.T("fairCatalogOffline");
        fairCatalogStatus.Text = text;
        fairCatalogStatus.ForeColor = SystemColors.ControlText;
    }

    void FairBeginCatalogRefresh(bool force) {
        // force skips the Quiet.Forced test and the due test, but not the busy, closing, loaded,
        // read-only or owned-form guards.
        if ((!force && Quiet.Forced) || fairBusy || fairClosing || !fairOpened || ims == null ||
            !ims.Loaded || ims.ReadOnly || OwnedForms.Length > 0) return;
        if (!FairEnsureStore()) return;
        try {
            fairCatalogState = FairDirectoryCatalog.ReadState(fairStore);
            // When the catalog is not due, the editions and the label are refreshed from the
            // stored state without starting a worker.
            if (!force && !FairDirectoryCatalog.IsDue(fairCatalogState, DateTime.UtcNow)) {
                FairFillEditions(); FairRefreshCatalogLabel(); return;
            }
        } catch (Exception ex) { FairFail(ex); return; }
        fairBusy = true; fairCatalogBusy = true; FairUpdateActions(); FairRefreshCatalogLabel();
        BackgroundWorker worker = new BackgroundWorker();
        worker.DoWork += delegate(object sender, DoWorkEventArgs args) {
            // The delegate returns fairClosing, so the check can see that the form is closing
            // while it runs.
            args.Result = FairDirectoryCatalog.Check(fairStore, force, delegate { return fairClosing; });
        };
        worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs args) {
            fairBusy = false; fairCatalogBusy = false; worker.Dispose();
            if (fairClosing || IsDisposed) { FairDisposeStore(); return; }
            // On error the state is replaced by one holding only the message, so the label shows
            // offline without dates. A result that is not a FairCatalogState becomes null through
            // as, and the label then shows only its base text.
            if (args.Error != null) fairCatalogState = new FairCatalogState { LastError = args.Error.Message };
            else fairCatalogState = args.Result as FairCatalogState;
            FairFillEditions(); FairRefreshCatalogLabel(); FairUpdateActions();
        };
        worker.RunWorkerAsync();
    }
}
}
