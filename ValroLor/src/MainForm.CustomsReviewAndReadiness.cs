/*
 * Customs review and readiness display for the landed-cost screens of MainForm.
 * EditReviewedCustoms copies the current shipment lcCur into a draft, lets the user edit per-line
 * duty terms and origin-proof rows in two grids, and on save writes the draft back into lcCur,
 * then recomputes warnings, reloads the landed views, stores the shipment and records an audit
 * entry. PickAssessmentReference is a modal catalog search that returns the chosen reference
 * object. The readiness members turn LandedAssessment.Inspect results into the summary text, the
 * grouped issue list and a one-line customs coverage note, and size the summary box and the
 * owner-drawn issue list to fit their text. Most members read the shared fields lcCur and lcRes,
 * so those must be set before they run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace ValroLor {
    public partial class MainForm : Form {
        /// <summary>
        /// Shows a modal search over ReferenceCatalog and returns the Tag of the row the user
        /// picks, or null when the dialog is cancelled or closed without a choice. The kind
        /// "freight" searches charges, "unit" searches units, and any other value, the empty string
        /// included, searches packages. Each row's Tag holds the catalog object itself, so callers
        /// must test the returned type. Every control is in a using block and is disposed when the
        /// dialog returns.
        /// </summary>
        object PickAssessmentReference(string kind, string initial) {
            object selected = null;
            using (var form = new Form { Text = AT("search"), StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, Size = new Size(930, 560), MinimumSize = new Size(680, 420), Font = new Font("Tahoma", 9), Padding = new Padding(8) })
            using (var search = new TextBox { Dock = DockStyle.Top, Text = initial ?? "" })
            using (var hint = new Label { Text = AT("refHint"), Dock = DockStyle.Top, Height = 38, Padding = new Padding(0, 5, 0, 0) })
            using (var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false })
            using (var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft })
            using (var cancel = new Button { Text = RouteText.T("cancel"), AutoSize = true, DialogResult = DialogResult.Cancel })
            using (var choose = new Button { Text = AT("choose"), AutoSize = true }) {
                // Four columns in every mode: an id or code, the kind-specific name, the source
                // and the edition. The first column's width is the ReadableFairResults value.
                list.Columns.Add(AT("id"), ReadableFairResults); list.Columns.Add(AT(kind), 380); list.Columns.Add(AT("source"), 190); list.Columns.Add(RouteText.T("edition"), 130);
                buttons.Controls.Add(cancel); buttons.Controls.Add(choose); form.Controls.Add(list); form.Controls.Add(buttons); form.Controls.Add(hint); form.Controls.Add(search); form.CancelButton = cancel;
                // Clears and rebuilds the list from a fresh catalog search of the current search
                // text, capped at 1000 results. BeginUpdate and EndUpdate keep the list from
                // redrawing once per added row.
                Action refresh = () => { list.BeginUpdate(); list.Items.Clear();
                    // Unit rows show name and symbol joined by a space in one column. For example,
                    // a unit named Kilogram with symbol kg appears as "Kilogram kg".
                    if (kind == "freight") foreach (var c in ReferenceCatalog.SearchCharges(search.Text, 1000)) { var it = new ListViewItem(new[] { c.Key, c.Name, c.Source, c.Edition }) { Tag = c }; list.Items.Add(it); }
                    else if (kind == "unit") foreach (var u in ReferenceCatalog.SearchUnits(search.Text, 1000)) { var it = new ListViewItem(new[] { u.Code, u.Name + " " + u.Symbol, u.Source, u.Edition }) { Tag = u }; list.Items.Add(it); }
                    else foreach (var p in ReferenceCatalog.SearchPackages(search.Text, 1000)) { var it = new ListViewItem(new[] { p.Code, p.Name, p.Source, p.Edition }) { Tag = p }; list.Items.Add(it); }
                    list.EndUpdate(); };
                // Does nothing unless exactly one row is selected. On a pick it stores the row's
                // Tag in the captured variable and closes the dialog with OK.
                Action pick = () => { if (list.SelectedItems.Count == 1) { selected = list.SelectedItems[0].Tag; form.DialogResult = DialogResult.OK; form.Close(); } };
                // Every keystroke in the search box runs a new search. The first refresh() fills
                // the list from the initial text before the dialog opens, and ShowDialog blocks
                // until the user closes it.
                search.TextChanged += (s, e) => refresh(); choose.Click += (s, e) => pick(); list.DoubleClick += (s, e) => pick(); refresh(); form.ShowDialog(this);
            }
            return selected;
        }

        /// <summary>
        /// Opens the customs review dialog for lcCur. The edits go into a separate draft, and lcCur
        /// is only changed when the user presses save.
        /// </summary>
        void EditReviewedCustoms() {
            // Returns silently when there is no current shipment, when its calculation revision is
            // below 2, when it is locked, or when a reviewed receipt already exists, so the dialog
            // only opens for editable revision-2 shipments.
            RequireLandedWrite(); if (lcCur == null || lcCur.CalculationRevision < 2 || Locked() || ReviewedReceiptExists()) return;
            // Serializing lcCur to XML and reading it back gives an independent Shipment. Grid
            // edits therefore touch only the draft, and cancelling leaves lcCur unchanged.
            Shipment draft; using (var ms = new MemoryStream(LandedStore.ToXml(lcCur))) draft = (Shipment)new XmlSerializer(typeof(Shipment)).Deserialize(ms);
            using (var dialog = new Form { Name = "landed-customs-review", Text = LandedCustomsUiText.T("title"), Size = new Size(1120, 700), MinimumSize = new Size(860, 540), StartPosition = FormStartPosition.CenterParent }) {
                var tabs = new TabControl { Dock = DockStyle.Fill }; var termsTab = new TabPage(LandedCustomsUiText.T("terms")); var proofTab = new TabPage(LandedCustomsUiText.T("proofs")); tabs.TabPages.Add(termsTab); tabs.TabPages.Add(proofTab); dialog.Controls.Add(tabs);
                var header = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 100, Padding = new Padding(6), AutoScroll = true };
                var assessment = new TextBox { Name = "landed-assessment-date", Text = draft.AssessmentDate, Width = 105 }; var declaration = new TextBox { Name = "landed-declaration-date", Text = draft.DeclarationDate, Width = 105 }; var procedure = new ComboBox { Name = "landed-customs-procedure", DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
                // Maps the stored procedure code to the list position: "ordinary_import" selects
                // index 1, the empty string selects index 0 (unassessed), and any other code, null
                // included, selects index 2 (other procedure).
                procedure.Items.Add(new CustomsChoice("", LandedCustomsUiText.T("unassessed"))); procedure.Items.Add(new CustomsChoice("ordinary_import", LandedCustomsUiText.T("ordinary"))); procedure.Items.Add(new CustomsChoice("other_procedure", LandedCustomsUiText.T("other"))); procedure.SelectedIndex = draft.CustomsProcedure == "ordinary_import" ? 1 : draft.CustomsProcedure == "" ? 0 : 2;
                header.Controls.Add(new Label { Text = LandedCustomsUiText.T("assessment"), AutoSize = true }); header.Controls.Add(assessment); header.Controls.Add(new Label { Text = LandedCustomsUiText.T("declaration"), AutoSize = true }); header.Controls.Add(declaration); header.Controls.Add(procedure); header.Controls.Add(new Label { Text = LandedCustomsUiText.T("coverage"), AutoSize = true, MaximumSize = new Size(1040, 0) });
                // The terms grid is built with add set to false, so its rows are exactly the draft
                // lines. Users can edit them but cannot add or delete them.
                var grid = CustomsGrid(false); grid.Name = "landed-customs-terms"; termsTab.Controls.Add(grid); termsTab.Controls.Add(header);
                // Column names such as "duty", "basis" and "claim" are the keys that the save
                // handler reads back through CustomsCell, CustomsNumber and Cells[...]. Renaming
                // one here breaks saving.
                AddCustomsText(grid, "number", L.T("colNumber"), 120, true); AddCustomsText(grid, "hs6", L.T("lcColHs6"), 85, false); AddCustomsText(grid, "origin", LandedCustomsUiText.T("origin"), 75, false); grid.Columns.Add(new DataGridViewComboBoxColumn { Name = "kind", HeaderText = LandedCustomsUiText.T("kind"), Width = 150, DataSource = new[] { new CustomsChoice("advalorem", LandedCustomsUiText.T("advalorem")), new CustomsChoice("specific", LandedCustomsUiText.T("specific")), new CustomsChoice("compound", LandedCustomsUiText.T("compound")) }, ValueMember = "Code", DisplayMember = "Caption" }); AddCustomsText(grid, "duty", L.T("lcColDuty"), 75, false); AddCustomsText(grid, "specific", LandedCustomsUiText.T("specificRate"), 105, false); AddCustomsText(grid, "basis", LandedCustomsUiText.T("basisQuantity"), 100, false); AddCustomsText(grid, "unit", LandedCustomsUiText.T("basisUnit"), 100, false); AddCustomsText(grid, "suppqty", LandedCustomsUiText.T("suppQuantity"), 115, false); AddCustomsText(grid, "suppunit", LandedCustomsUiText.T("suppUnit"), 100, false); grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "reviewed", HeaderText = LandedCustomsUiText.T("reviewed"), Width = 85 }); AddCustomsText(grid, "source", LandedReceiptText.T("reference"), 220, false); AddCustomsText(grid, "pref", L.T("lcColPref"), 85, false); grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "claim", HeaderText = LandedCustomsUiText.T("claim"), Width = 90 });
                // The reviewed checkbox shows ticked only when the line is both reviewed and
                // confirmed. A negative preferential rate is shown as an empty cell, and other
                // rates are written with the invariant culture. The row Tag keeps the line Id,
                // which is how the save handler finds the line again.
                foreach (var line in draft.Lines) { int row = grid.Rows.Add(line.Number, line.Hs6, line.OriginCountry, line.DutyKind, line.DutyRate, line.DutySpecificRate, line.DutySpecificBasisQuantity, line.DutySpecificUnit, line.DutySupplementaryQuantity, line.DutySupplementaryUnit, line.DutyReviewed && line.DutyConfirmed, line.DutySource, line.PrefRate < 0 ? "" : line.PrefRate.ToString(System.Globalization.CultureInfo.InvariantCulture), line.PrefEligible); grid.Rows[row].Tag = line.Id; }
                // The proof grid allows adding and deleting rows, unlike the terms grid.
                var proofGrid = CustomsGrid(true); proofGrid.Name = "landed-origin-proofs"; proofTab.Controls.Add(proofGrid); var hint = new Label { Text = LandedCustomsUiText.T("proofHint"), Dock = DockStyle.Top, Height = 76, Padding = new Padding(8) }; proofTab.Controls.Add(hint);
                AddCustomsText(proofGrid, "arrangement", LandedCustomsUiText.T("arrangement"), 180, false); AddCustomsText(proofGrid, "origin", LandedCustomsUiText.T("origin"), 75, false); AddCustomsText(proofGrid, "type", LandedCustomsUiText.T("proofType"), 160, false); AddCustomsText(proofGrid, "reference", LandedReceiptText.T("reference"), 200, false); AddCustomsText(proofGrid, "issued", LandedCustomsUiText.T("issued"), 105, false); AddCustomsText(proofGrid, "expires", LandedCustomsUiText.T("expires"), 105, false); AddCustomsText(proofGrid, "covered", LandedCustomsUiText.T("covered"), 200, true); proofGrid.Columns.Add(new DataGridViewButtonColumn { Name = "choose", HeaderText = "", Text = RouteText.T("choose"), UseColumnTextForButtonValue = true, Width = 90 });
                proofGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "verified", HeaderText = LandedCustomsUiText.T("verified"), Width = 85 }); AddCustomsText(proofGrid, "verifier", LandedCustomsUiText.T("verifier"), 150, false); AddCustomsText(proofGrid, "verifiedDate", LandedCustomsUiText.T("verifiedDate"), 105, false); AddCustomsText(proofGrid, "source", LandedReceiptText.T("reference"), 200, false);
                // The covered cell lists the numbers of the draft lines whose Id appears in the
                // proof's LineIds, in draft line order. For example, LineIds {b, a} over lines a=1
                // and b=2 shows "1, 2". The row Tag keeps the proof Id and its own copy of the
                // line-id list.
                foreach (var proof in draft.OriginClaims) { int row = proofGrid.Rows.Add(proof.Arrangement, proof.OriginCountry, proof.ProofType, proof.Reference, proof.IssueDate, proof.ValidUntil, string.Join(", ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(draft.Lines, l => proof.LineIds.Contains(l.Id)), l => l.Number))), null, proof.Verified, proof.VerifiedBy, proof.VerifiedDate, proof.Source); proofGrid.Rows[row].Tag = new CustomsProofChoice { Id = proof.Id, Lines = new List<string>(proof.LineIds) }; }
                // Handles clicks on the choose button column only. It builds candidate reference
                // lists from DropDown, preselects by the first code that matches the row's
                // arrangement, origin or proof type, and opens PickAssessmentReference.
                proofGrid.CellContentClick += delegate(object sender, DataGridViewCellEventArgs e) {
                    if (e.RowIndex < 0 || e.ColumnIndex != proofGrid.Columns["choose"].Index) return;
                    var row = proofGrid.Rows[e.RowIndex]; var arrangements = DropDown(procedure.DropDownStyle == ComboBoxStyle.DropDownList ? "international_trade_agreement_or_arrangement" : "free_trade_arrangement"); var origins = DropDown("country"); var proofs = DropDown(ZeroProofsExempt(procedure.SelectedItem as CustomsChoice) ? "zero_origin_proof_exemption" : "origin_proof");
                    var selected = PickAssessmentReference("", (arrangements.Concat(origins).Concat(proofs).FirstOrDefault(x => x.Code == Convert.ToString(row.Cells["arrangement"].Value) || x.Code == Convert.ToString(row.Cells["origin"].Value) || x.Code == Convert.ToString(row.Cells["type"].Value)) ?? new EconomicReference { Code = "" }).Code);
                    // When the picked object has one of the accepted reference types, the three
                    // code cells are overwritten so that only the matching one is filled. The Tag
                    // is rebuilt with the same Id and line list plus the reference's Source, which
                    // the save handler prefers over the typed source cell.
                    if (selected is InternationalTradeTermReference || selected is CountryReference || selected is OriginProofReference) { row.Cells["arrangement"].Value = selected is InternationalTradeTermReference term ? term.Code : selected is FreeTradeArrangementReference arrangement ? arrangement.Code : ""; row.Cells["origin"].Value = selected is CountryReference country ? country.Code : ""; row.Cells["type"].Value = selected is OriginProofReference proof ? proof.Code : ""; row.Tag = new CustomsProofChoice { Id = ((CustomsProofChoice)row.Tag).Id, Lines = ((CustomsProofChoice)row.Tag).Lines, Source = (selected as EconomicReference)?.Source }; }
                };
                var buttonsPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft }; var cancel = new Button { Name = "landed-customs-cancel", Text = RouteText.T("cancel"), DialogResult = DialogResult.Cancel, AutoSize = true }; var apply = new Button { Name = "landed-customs-apply", Text = RouteText.T("save"), AutoSize = true }; buttonsPanel.Controls.Add(cancel); buttonsPanel.Controls.Add(apply); dialog.Controls.Add(buttonsPanel); dialog.CancelButton = cancel;
                // Save copies the header fields and both grids into the draft, then pushes the
                // draft into lcCur and refreshes everything that depends on it.
                apply.Click += delegate(object sender, EventArgs e) {
                    draft.AssessmentDate = assessment.Text.Trim(); draft.DeclarationDate = declaration.Text.Trim(); var selectedProcedure = procedure.SelectedItem as CustomsChoice; draft.CustomsProcedure = selectedProcedure == null ? "" : selectedProcedure.Code;
                    // Rows whose Tag no longer matches a draft line Id are skipped. Empty numeric
                    // cells save as 0. A ticked claim box enables the preferential claim with the
                    // pref cell text and the line's origin, dated by the declaration date when the
                    // draft calculation is locked and otherwise by the assessment date.
                    foreach (DataGridViewRow row in grid.Rows) { var line = draft.Lines.Find(x => x.Id == Convert.ToString(row.Tag)); if (line == null) continue; line.DutyKind = Convert.ToString(row.Cells["kind"].Value); line.DutyRate = CustomsNumber(row, "duty"); line.DutySpecificRate = CustomsNumber(row, "specific"); line.DutySpecificBasisQuantity = CustomsNumber(row, "basis"); line.DutySpecificUnit = CustomsCell(row, "unit"); line.DutySupplementaryQuantity = CustomsNumber(row, "suppqty"); line.DutySupplementaryUnit = CustomsCell(row, "suppunit"); line.DutyReviewed = Convert.ToBoolean(row.Cells["reviewed"].Value); line.DutySource = CustomsCell(row, "source"); if (Convert.ToBoolean(row.Cells["claim"].Value)) LandedDataHelpers.EnablePreferentialClaim(line, CustomsCell(row, "pref"), line.OriginCountry, draft.CalculationLocked ? draft.DeclarationDate : draft.AssessmentDate); }
                    // The proof list is rebuilt from the grid, so proof rows the user deleted
                    // disappear from the draft.
                    draft.OriginClaims.Clear();
                    // A proof row is saved only if its Tag holds at least one line id that still
                    // exists on the draft. Rows with none are skipped. The source comes from a
                    // reference picked through the choose button when one was picked, and
                    // otherwise from the typed source cell.
                    foreach (DataGridViewRow row in proofGrid.Rows) { var lines = (row.Tag is CustomsProofChoice c ? c.Lines : new List<string>()).Where(id => draft.Lines.Any(l => l.Id == id)).ToList(); if (lines.Count == 0) continue; draft.OriginClaims.Add(new LandedOriginClaim { Id = row.Tag is CustomsProofChoice p ? p.Id : Guid.NewGuid().ToString("N"), Arrangement = CustomsCell(row, "arrangement"), OriginCountry = CustomsCell(row, "origin"), ProofType = CustomsCell(row, "type"), Reference = CustomsCell(row, "reference"), IssueDate = CustomsCell(row, "issued"), ValidUntil = CustomsCell(row, "expires"), Source = row.Tag is CustomsProofChoice choice && !string.IsNullOrWhiteSpace(choice.Source) ? choice.Source : CustomsCell(row, "source"), Verified = Convert.ToBoolean(row.Cells["verified"].Value), VerifiedBy = CustomsCell(row, "verifier"), VerifiedDate = CustomsCell(row, "verifiedDate"), LineIds = lines }); }
                    // Order matters here. The draft is revised and copied into lcCur before the
                    // warnings are rebuilt, because LandedAssessment.Warnings reads lcCur. After
                    // that, the sliders, stored shipment, origin proofs, routes and landed UI are
                    // reloaded, and the audit entry is recorded before the dialog closes with OK.
                    ReviseCommercialAssessment(draft); LandedStore.ReplaceLines(lcCur, draft.Lines); lcCur.AssessmentDate = draft.AssessmentDate; lcCur.DeclarationDate = draft.DeclarationDate; lcCur.CustomsProcedure = draft.CustomsProcedure; lcCur.OriginClaims = draft.OriginClaims; lcCur.Warnings.Clear(); lcCur.Warnings.AddRange(LandedAssessment.Warnings(lcCur, RouteText.T("productWarnings"))); LoadLandedSliders(); WriteShipment(); LandedOrigins.LoadProofs(lister.LandedOrigins()); LoadLandedRoutes(); LandedUI.Refresh(lcCur); RecordAudit("customs_review_save", lcCur.Id); dialog.DialogResult = DialogResult.OK; dialog.Close();
                }; dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// The add flag switches row adding, row deleting and row headers together. The terms grid
        /// passes false and the proof grid passes true.
        /// </summary>
        static DataGridView CustomsGrid(bool add) { return new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = add, AllowUserToDeleteRows = add, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None, BackgroundColor = Color.White, RowHeadersVisible = add, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize }; }
        static void AddCustomsText(DataGridView grid, string name, string caption, int width, bool readOnly) { grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = caption, Width = width, ReadOnly = readOnly }); }
        /// <summary>
        /// Reads a cell as trimmed text. A null cell value becomes an empty string.
        /// </summary>
        static string CustomsCell(DataGridViewRow row, string name) { return Convert.ToString(row.Cells[name].Value).Trim(); }
        /// <summary>
        /// An empty or whitespace-only cell yields 0. Any other text goes through
        /// ImsStore.ParseNumber.
        /// </summary>
        static decimal CustomsNumber(DataGridViewRow row, string name) { string text = CustomsCell(row, name); return text == "" ? 0 : ImsStore.ParseNumber(text); }

        static string ReviewP(string en, string fr, string es, string de, string zh) { return LandedReviewText.P(en, fr, es, de, zh); }
        /// <summary>
        /// Formats with the report currency's minor-unit count, falling back to 2 decimals when the
        /// catalog has none or there is no shipment. For example, a currency with 0 minor units
        /// gives format "N0", so 1234.5 is shown without decimals.
        /// </summary>
        string ReviewMoney(decimal value) { return value.ToString("N" + (ReferenceCatalog.CurrencyMinorUnits(lcCur == null ? "" : lcCur.ReportCurrency) ?? 2), L.DisplayCulture); }
        /// <summary>
        /// Same as ReviewMoney, but uses the customs currency of lcCur for the decimal count.
        /// </summary>
        string ReviewCustomsMoney(decimal value) { return value.ToString("N" + (ReferenceCatalog.CurrencyMinorUnits(lcCur == null ? "" : lcCur.CustomsCurrency) ?? 2), L.DisplayCulture); }
        /// <summary>
        /// Sets the summary box height to its measured wrapped text height plus 16, limited to the
        /// parent height minus 100 and never below 75. For example, with parent height 400 and text
        /// needing 500, the result is min(500, 300) = 300. With parent height 150, the result is
        /// 75.
        /// </summary>
        void SizeReadinessSummary() {
            if (lcSum == null || lcSum.Parent == null) return;
            const int buffer = 16;
            int available = lcSum.Parent.ClientSize.Height;
            // The measuring width removes the 3D borders, a vertical scroll bar and 10 pixels of
            // slack from the box width, with a floor of 100 so that narrow boxes still measure
            // sensibly.
            int textWidth = Math.Max(100, lcSum.Width - 2 * SystemInformation.Border3DSize.Width - SystemInformation.VerticalScrollBarWidth - 10);
            int needed = TextRenderer.MeasureText(lcSum.Text, lcSum.Font, new Size(textWidth, 5000), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + buffer;
            int target = Math.Max(75, Math.Min(needed, Math.Max(75, available - 100)));
            // The height is only assigned when it changes, which avoids needless layout passes.
            if (lcSum.Height != target) lcSum.Height = target;
        }
        void InitializeReadinessDetails() {
            // Adds the details button to the same FlowLayoutPanel as lcSave. The cast requires
            // lcSave to already sit in a FlowLayoutPanel when this runs.
            lcCalculationDetails = LcBtn((FlowLayoutPanel)lcSave.Parent);
            lcCalculationDetails.Click += delegate { ShowLandedCalculationDetails(); };
        }
        void RefreshReadinessDetails() {
            if (lcCalculationDetails == null) return;
            lcCalculationDetails.Text = ReviewP("Calculation details", "Détail du calcul", "Detalle del cálculo", "Berechnungsdetails", "计算详情");
            // The button is enabled only with a current shipment, the "landed" plan access, and
            // the "landed.read" employee access.
            lcCalculationDetails.Enabled = lcCur != null && PlanAccess.Has("landed") && EmployeeAccess.Has("landed.read");
        }
        /// <summary>
        /// Builds the summary text from the shipment, its result and the legacy summary. Sections
        /// are left out or replaced by "Not calculated" according to the flags returned by
        /// LandedAssessment.Inspect.
        /// </summary>
        string AssessmentSummary(Shipment s, LandedResult result, string legacy) {
            var assessment = LandedAssessment.Inspect(s, result);
            string notCalculated = ReviewP("Not calculated","Non calculé","Sin calcular","Nicht berechnet","未计算");
            // Revision-1 shipments that have products and no errors keep the legacy text. Only the
            // profit segment, matched as the profit label, two spaces and Money(ProfitTotal), is
            // replaced by "Not calculated" unless every line has a sell price. If the legacy text
            // uses a different format, nothing is replaced.
            if (s.CalculationRevision < 2 && assessment.HasProducts && result.Errors.Count == 0) return legacy.Replace(L.T("lcSumProfit") + "  " + Money(result.ProfitTotal), L.T("lcSumProfit") + "  " + (result.Lines.All(x => x.HasSellPrice) ? Money(result.ProfitTotal) : notCalculated));
            var sb = new StringBuilder(); string cur = " " + s.ReportCurrency;
            sb.AppendLine(L.F("lcSumStatus", L.T("lcStatus_" + s.Status), s.Id == "" ? L.T("lcNotSaved") : s.Id)); sb.AppendLine();
            // With no products, the summary stops after the status line with a not-calculated
            // notice.
            if (!assessment.HasProducts) { sb.AppendLine(notCalculated); sb.AppendLine(LandedReviewText.T("products")); return sb.ToString(); }
            sb.AppendLine(assessment.Complete ? ReviewP("Reviewed calculation","Calcul vérifié","Cálculo revisado","Geprüfte Berechnung","已审核计算") : ReviewP("Incomplete estimate — required inputs remain","Estimation incomplète — données à compléter","Estimación incompleta — faltan datos","Unvollständige Schätzung — Angaben fehlen","估算不完整——仍缺少必需信息"));
            // When totals cannot be shown, only a nonzero known landed subtotal is added after the
            // not-calculated notice.
            if (!assessment.CanShowTotals) { sb.AppendLine(notCalculated); if (result.LandedRep != 0) sb.AppendLine(ReviewP("Known subtotal only","Sous-total connu seulement","Solo subtotal conocido","Nur bekannte Zwischensumme","仅已知小计") + ": " + ReviewMoney(result.LandedRep) + cur); return sb.ToString(); }
            sb.AppendLine(L.T("lcSumInvoice") + "  " + ReviewMoney(result.InvoiceRep) + cur);
            sb.AppendLine(L.T("lcSumExpenses") + "  " + ReviewMoney(result.ExpensesRep) + cur);
            sb.AppendLine(L.T("lcSumCustoms") + "  " + ReviewMoney(result.TaxNonRecovRep) + cur);
            sb.AppendLine(L.T("lcSumRecov") + "  " + ReviewMoney(result.TaxRecovRep) + cur);
            // The landed line is labeled as the landed total only for a complete assessment.
            // Otherwise the same amount is labeled as a known acquisition subtotal.
            sb.AppendLine(); sb.AppendLine((assessment.Complete ? L.T("lcSumLanded") : ReviewP("Known acquisition subtotal","Sous-total d’acquisition connu","Subtotal de adquisición conocido","Bekannte Anschaffungszwischensumme","已知采购成本小计")) + "  " + ReviewMoney(result.LandedRep) + cur);
            if (assessment.UnknownExpenses > 0) sb.AppendLine(ReviewP("Unresolved expenses","Dépenses non résolues","Gastos sin resolver","Ungeklärte Kosten","未解决费用") + ": " + assessment.UnknownExpenses);
            sb.AppendLine(ReviewP("Total funding (before payments)","Financement total (avant paiements)","Financiación total (antes de pagos)","Gesamtbedarf (vor Zahlungen)","资金总额（付款前）") + "  " + ReviewMoney(result.CashRep) + cur);
            // Payments still due shows an amount only when the payments are known. A nonzero
            // deferred amount gets its own line under the same condition.
            sb.AppendLine(ReviewP("Payments still due","Paiements encore dus","Pagos pendientes","Noch fällige Zahlungen","尚欠付款") + "  " + (assessment.PaymentsKnown ? ReviewMoney(assessment.PaymentsRemaining) + cur : notCalculated));
            if (assessment.PaymentsKnown && assessment.DeferredPayments != 0) sb.AppendLine(ReviewP("Deferred payments","Paiements différés","Pagos aplazados","Aufgeschobene Zahlungen","延期付款") + "  " + ReviewMoney(assessment.DeferredPayments) + cur);
            sb.AppendLine(ReviewP("Gross profit","Bénéfice brut","Beneficio bruto","Bruttogewinn","毛利润") + "  " + (assessment.ProfitComplete ? ReviewMoney(result.ProfitTotal) + cur : notCalculated));
            // The overheads line appears only when overheads are nonzero, and shows the sum of the
            // per-line net profits.
            if (result.OverheadsRep != 0) sb.AppendLine(ReviewP("After selected overheads","Après frais généraux sélectionnés","Tras gastos generales seleccionados","Nach gewählten Gemeinkosten","扣除所选间接费用后") + "  " + (assessment.ProfitComplete ? ReviewMoney(result.Lines.Sum(x => x.NetProfitTotal)) + cur : notCalculated));
            return sb.ToString();
        }
        /// <summary>
        /// Appends issues to lcIssues without clearing it, grouped in the fixed order required,
        /// assumptions, information. Each group is preceded by a heading item, and issues with the
        /// same message inside a group are collapsed to the first. For example, two required issues
        /// with the same text produce one heading and one issue. Empty groups get no heading.
        /// </summary>
        void AddAssessmentIssues() {
            var assessment = LandedAssessment.Inspect(lcCur, lcRes);
            foreach (string group in new[] { "required", "assumptions", "information" }) {
                var grouped = assessment.Issues.Where(x => x.Group == group).GroupBy(x => x.Message).Select(x => x.First()).ToList();
                if (grouped.Count == 0) continue;
                lcIssues.Items.Add(new LandedReadinessIssue { Group = "heading", Message = group == "required" ? ReviewP("Required to calculate","Requis pour calculer","Necesario para calcular","Für Berechnung erforderlich","计算所需") : group == "assumptions" ? ReviewP("Assumptions to confirm","Hypothèses à confirmer","Supuestos por confirmar","Annahmen bestätigen","需确认的假设") : ReviewP("Information","Informations","Información","Information","信息") });
                foreach (var issue in grouped) lcIssues.Items.Add(issue);
            }
        }
        string CompactCustomsCoverage() {
            if (lcCur == null) return "";
            // A stored applied tax schedule takes priority. The note shows the schedule's name and
            // revision, or a mismatch text when UserTaxSchedule.Applied returns null.
            if (!string.IsNullOrEmpty(lcCur.AppliedTaxScheduleXml)) {
                var applied = UserTaxSchedule.Applied(lcCur);
                return applied == null ? TaxScheduleText.T("mismatch") : TaxScheduleText.T("custom") + " — " + applied.Name + " · " + TaxScheduleText.T("checked") + " (v" + applied.Revision + ")";
            }
            // Customs coverage counts as not assessed when there are no lines, or, on revision 2
            // or later, when any line lacks an origin country or an HS6 code. Revision-1 shipments
            // with lines skip this check and get the general coverage note.
            if (lcCur.Lines.Count == 0 || (lcCur.CalculationRevision >= 2 && lcCur.Lines.Any(x => string.IsNullOrWhiteSpace(x.OriginCountry) || string.IsNullOrWhiteSpace(x.Hs6))))
                return ReviewP("Applicability not assessed. Add products, tariff classifications, origins and date; open Customs review for details.", "Applicabilité non évaluée. Ajoutez produits, classements tarifaires, origines et date ; ouvrez la révision douanière.", "Aplicabilidad sin evaluar. Añada productos, códigos arancelarios, orígenes y fecha; abra la revisión aduanera.", "Anwendbarkeit nicht bewertet. Waren, Tarifcodes, Ursprung und Datum ergänzen; Details in der Zollprüfung.", "适用性尚未评估。请添加产品、税则分类、原产国和日期；在海关审核中查看详情。");
            return ReviewP("Customs coverage: reviewed profile or limited estimate. Product measures need verification; open Customs review.", "Couverture douanière : profil vérifié ou estimation limitée. Mesures par produit à vérifier ; ouvrez la révision douanière.", "Cobertura aduanera: perfil revisado o estimación limitada. Verifique medidas por producto en la revisión aduanera.", "Zollabdeckung: geprüftes Profil oder begrenzte Schätzung. Warenbezogene Maßnahmen in der Zollprüfung prüfen.", "海关覆盖范围：已审核规则或有限估算。产品措施需要核实；请打开海关审核。");
        }
        /// <summary>
        /// Gives each owner-drawn issue item the height of its wrapped text plus 10, never less
        /// than one font line plus 10. Indexes outside the list are ignored.
        /// </summary>
        void MeasureLandedIssue(object sender, MeasureItemEventArgs e) {
            if (e.Index < 0 || e.Index >= lcIssues.Items.Count) return;
            string text = lcIssues.Items[e.Index].ToString();
            // The wrap width is the client width minus a scroll bar and 25 pixels, at least 50.
            // For example, a width of 300 with a 17-pixel scroll bar gives 258.
            int padding = Math.Max(50, lcIssues.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 25);
            e.ItemHeight = Math.Max(lcIssues.Font.Height + 10, TextRenderer.MeasureText(text, lcIssues.Font, new Size(padding, 10000), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + 10);
        }
        /// <summary>
        /// Re-adds every issue item so the list measures the item heights again at its current
        /// width. The selected index is restored by position.
        /// </summary>
        void ReflowLandedIssues() {
            // The reflowingLandedIssues flag stops a nested call, raised while the items are being
            // re-added, from starting a second reflow. Disposed or missing lists are ignored.
            if (lcIssues == null || reflowingLandedIssues || lcIssues.IsDisposed) return;
            reflowingLandedIssues = true;
            try {
                var items = lcIssues.Items.Cast<object>().ToArray();
                int selected = lcIssues.SelectedIndex;
                lcIssues.BeginUpdate(); lcIssues.Items.Clear(); lcIssues.Items.AddRange(items);
                if (selected >= 0 && selected < items.Length) lcIssues.SelectedIndex = selected;
                // Resets the horizontal extent, since the items wrap to the list width.
                lcIssues.HorizontalExtent = 0;
                lcIssues.EndUpdate();
            } finally { reflowingLandedIssues = false; }
        }
    }
}
