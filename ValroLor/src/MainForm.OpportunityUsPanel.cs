/*
 * Restores the opportunity search settings from a pipe-delimited profile string, builds the United
 * States region controls (SAM filters, the Census import panel and the DIBBS research fields), and
 * runs the modal dialogs that borrow some of those controls. The restore writes into oppSam*,
 * oppCensus* and the four-slot oppRegionFrom/oppRegionTo arrays, so it relies on
 * OpportunityBuildUs having created those controls first. The two dialogs move existing controls
 * into a temporary form, set oppUsResearchDialog while open, and hand the controls back in a
 * finally block before the form is disposed. Region index 2 means United States throughout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Accepts several layouts: 10 to 12 fields (Brazil only), 23, 24 or 27 fields with "EU1"
        /// at index 12, or 52 fields with "EU1" at 12 and "US1" at 27. An ArgumentException thrown
        /// part way is swallowed, which leaves the fields applied so far in place and skips the
        /// final region selection.
        /// </summary>
        void OpportunityRestoreSearchSettings() {
            try {
                string[] values = (oppProfile.SearchSettings ?? "").Split('|');
                // A "NAT1" marker counts only when exactly one value follows it, e.g. 13 parts
                // with NAT1 at index 11 yields part 12. The list is still cut at the marker even
                // when that value is missing.
                int national = Array.IndexOf(values, "NAT1");
                string nationalSettings = national >= 0 && values.Length == national + 2 ? values[national + 1] : "";
                if (national >= 0) values = values.Take(national).ToArray();
                bool us = values.Length == 52 && values[12] == "EU1" && values[27] == "US1";
                // Rejects anything under 10 parts, and anything over 12 that is neither the US
                // layout nor a 23, 24 or 27 part European layout; for example 13 parts returns
                // with nothing changed.
                if (values.Length < 10 || values.Length > 12 && !us && (values.Length != 23 && values.Length != 24 && values.Length != 27 || values[12] != "EU1")) return;
                if (oppRegion.SelectedIndex != 0) oppRegion.SelectedIndex = 0;
                oppFrom.Value = OpportunitySettingDate(values[0], oppFrom.Value);
                oppTo.Value = OpportunitySettingDate(values[1], oppTo.Value);
                // Every region slot first gets the global range, so layouts without per-region
                // dates give all four regions the same dates.
                for (int index = 0; index < 4; index++) {
                    oppRegionFrom[index] = oppFrom.Value.Date;
                    oppRegionTo[index] = oppTo.Value.Date;
                }
                oppState.Text = Uri.UnescapeDataString(values[2]);
                NumericUpDown[] numbers = { oppPages, oppYear, oppMonthFrom, oppMonthTo };
                // Parts 3 to 6 map in order to pages, year, month from and month to.
                for (int index = 0; index < numbers.Length; index++) OpportunitySettingNumber(numbers[index], values[index + 3]);
                oppNcm.Text = Uri.UnescapeDataString(values[7]);
                oppPartner.Text = Uri.UnescapeDataString(values[8]);
                oppProfileOnly.Checked = values[9] == "1";
                // A 10-part string falls back to eligibility index 0 and an 11-part string to
                // review checked, because both read their default when the part is absent.
                oppEligibility.SelectedIndex = values.Length > 10 ? OpportunitySettingIndex(values[10]) : 0;
                oppIncludeReview.Checked = values.Length < 12 || values[11] == "1";
                // The shared checkboxes and combo hold Brazil's values at this point, so they are
                // copied into the Brazil-specific fields.
                oppBrazilProfileOnly = oppProfileOnly.Checked;
                oppBrazilIncludeReview = oppIncludeReview.Checked;
                oppBrazilEligibility = oppEligibility.SelectedIndex;
                int region = 0;
                // The European block occupies parts 13 to 22; part 23 adds TED pages and parts 24
                // to 26 the Europe flags. The 52-part US layout passes both length checks and
                // reads all of them.
                if (values.Length >= 23) {
                    oppTedCountry.Text = Uri.UnescapeDataString(values[14]);
                    oppTedKeywords.Text = Uri.UnescapeDataString(values[15]);
                    // IndexOf returns -1 for an unknown category, which Math.Max turns into the
                    // first item.
                    oppTedCategory.SelectedIndex = Math.Max(0, oppTedCategory.Items.IndexOf(Uri.UnescapeDataString(values[16])));
                    NumericUpDown[] euro = { oppEuroYear, oppEuroFrom, oppEuroTo };
                    for (int index = 0; index < euro.Length; index++) OpportunitySettingNumber(euro[index], values[17 + index]);
                    oppEuroReporter.Text = Uri.UnescapeDataString(values[20]);
                    oppEuroProduct.Text = Uri.UnescapeDataString(values[21]);
                    oppEuroPartner.Text = Uri.UnescapeDataString(values[22]);
                    if (values.Length >= 24) OpportunitySettingNumber(oppTedPages, values[23]);
                    if (values.Length >= 27) {
                        oppEuropeProfileOnly = values[24] == "1";
                        oppEuropeIncludeReview = values[25] == "1";
                        oppEuropeEligibility = OpportunitySettingIndex(values[26]);
                    }
                    // Region becomes Europe (1) only when part 13 is "1"; the US and national
                    // blocks below may override it.
                    region = values[13] == "1" ? 1 : 0;
                }
                // The US block spans parts 28 to 51: the saved region, US dates, SAM text filters,
                // five numeric limits at 37 to 41, Census fields, the US flags, and then the
                // region 0 and 1 dates. Slot 3 keeps the global range.
                if (us) {
                    oppRegionFrom[2] = OpportunitySettingDate(values[29], oppRegionFrom[2]);
                    oppRegionTo[2] = OpportunitySettingDate(values[30], oppRegionTo[2]);
                    oppSamTypes.Text = Uri.UnescapeDataString(values[31]);
                    oppSamTitle.Text = Uri.UnescapeDataString(values[32]);
                    oppSamState.Text = Uri.UnescapeDataString(values[33]);
                    oppSamPsc.Text = Uri.UnescapeDataString(values[34]);
                    oppSamNaics.Text = Uri.UnescapeDataString(values[35]);
                    oppSamSolnum.Text = Uri.UnescapeDataString(values[36]);
                    NumericUpDown[] usNumbers = { oppSamRequests, oppSamPages, oppCensusYear, oppCensusFrom, oppCensusTo };
                    for (int index = 0; index < usNumbers.Length; index++) OpportunitySettingNumber(usNumbers[index], values[37 + index]);
                    oppCensusProduct.Text = Uri.UnescapeDataString(values[42]);
                    oppCensusPartner.Text = Uri.UnescapeDataString(values[43]);
                    // Only "CON" selects the second flow; any other text falls back to GEN.
                    oppCensusFlow.SelectedIndex = Uri.UnescapeDataString(values[44]) == "CON" ? 1 : 0;
                    oppUsProfileOnly = values[45] == "1";
                    oppUsIncludeReview = values[46] == "1";
                    oppUsEligibility = OpportunitySettingIndex(values[47]);
                    oppRegionFrom[0] = OpportunitySettingDate(values[48], oppRegionFrom[0]);
                    oppRegionTo[0] = OpportunitySettingDate(values[49], oppRegionTo[0]);
                    oppRegionFrom[1] = OpportunitySettingDate(values[50], oppRegionFrom[1]);
                    oppRegionTo[1] = OpportunitySettingDate(values[51], oppRegionTo[1]);
                    int saved;
                    // A saved region outside 0 to 2, or one that does not parse, is ignored and
                    // the European choice stands.
                    if (int.TryParse(values[28], out saved) && saved >= 0 && saved <= 2) region = saved;
                }
                // Successfully restored national settings take precedence over any region chosen
                // above.
                if (OpportunityRestoreNationalSearchSettings(nationalSettings)) region = 3;
                // The visible pickers are loaded with region 0's range before the region index
                // changes and OpportunityApplyRegion runs.
                oppFrom.Value = oppRegionFrom[0];
                oppTo.Value = oppRegionTo[0];
                oppRegion.SelectedIndex = region;
                OpportunityApplyRegion();
            } catch (ArgumentException) {
            }
        }

        /// <summary>
        /// False until the region combo exists, so early callers do not throw.
        /// </summary>
        bool OpportunityUs {
            get { return oppRegion != null && oppRegion.SelectedIndex == 2; }
        }

        /// <summary>
        /// The provider match ignores case; a null notice is never counted as SAM.
        /// </summary>
        static bool OpportunitySam(OpportunityNotice n) {
            return n != null && string.Equals(n.Provider, "SAM", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The override delegate is used when it is set; otherwise each call builds a new store
        /// with a null argument.
        /// </summary>
        OpportunityUsCredentialStore OpportunityUsCredentials() {
            if (OpportunityUsCredentialOverride != null) return OpportunityUsCredentialOverride();
            return new OpportunityUsCredentialStore(null);
        }

        /// <summary>
        /// The read-access check comes before any keys are loaded.
        /// </summary>
        OpportunityUsKeys OpportunityUsReadKeys() {
            OpportunityAccess.RequireRead();
            return OpportunityUsCredentials().Load();
        }

        /// <summary>
        /// The region item is appended, so it lands at index 2 only if exactly two region items
        /// were added before. That is the index OpportunityUs tests for.
        /// </summary>
        void OpportunityBuildUs(FlowLayoutPanel header, TabPage market) {
            for (int index = 0; index < 4; index++) {
                oppRegionFrom[index] = oppFrom.Value.Date;
                oppRegionTo[index] = oppTo.Value.Date;
            }
            oppRegion.Items.Add("United States · SAM / Census / DIBBS");
            oppUsKeysButton = OppButton("opportunityUsKeys", (sender, ev) => OpportunityEditUsKeys()); oppUsKeysButton.Text = "US source keys"; oppUsKeysButton.Visible = false; header.Controls.Add(oppUsKeysButton);
            oppUsSetup = new Label { AutoSize = true, MaximumSize = new Size(700, 0), Visible = false, Text = "SAM/Census require local keys; access and availability are checked per request. DIBBS is manual.", Margin = new Padding(3) }; header.Controls.Add(oppUsSetup);
            oppSamFilters = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Visible = false, Margin = Padding.Empty };
            // The combo stays editable so users can type space-separated type codes;
            // OpportunitySamTypesMatchView validates them before a request.
            oppSamTypes = new ComboBox { Name = "opportunitySamTypes", DropDownStyle = ComboBoxStyle.DropDown }; oppSamTypes.Items.AddRange(new object[] { "o k", "o", "k", "a" }); oppSamTypes.Text = "o k";
            oppSamTitle = new TextBox { Name = "opportunitySamTitle", MaxLength = 160 }; oppSamState = new TextBox { MaxLength = 2 }; oppSamPsc = new TextBox { MaxLength = 4 }; oppSamNaics = new TextBox { MaxLength = 6 }; oppSamSolnum = new TextBox { MaxLength = 160 };
            oppSamRequests = new NumericUpDown { Minimum = 1, Maximum = 6, Value = 2 }; oppSamPages = new NumericUpDown { Minimum = 1, Maximum = 3, Value = 1 };
            OppField(oppSamFilters, "Types (o k / a)", oppSamTypes, 145); OppField(oppSamFilters, "SAM title only (optional)", oppSamTitle, 180);
            OppField(oppSamFilters, "State", oppSamState, 60); OppField(oppSamFilters, "Exact PSC", oppSamPsc, 80); OppField(oppSamFilters, "Exact NAICS", oppSamNaics, 85); OppField(oppSamFilters, "Solicitation", oppSamSolnum, 135); OppField(oppSamFilters, "Request budget", oppSamRequests, 100); OppField(oppSamFilters, "Pages per type", oppSamPages, 95);
            oppQueryFields.Controls.Add(oppSamFilters);
            // Hides the parent field containers, not the inputs themselves; they appear only
            // inside the SAM filters dialog.
            foreach (Control control in new Control[] { oppSamState, oppSamPsc, oppSamNaics, oppSamSolnum, oppSamPages }) control.Parent.Visible = false;
            Button moreFilters = OppButton("opportunitySamMoreFilters", (sender, ev) => OpportunityEditSamFilters()); moreFilters.Text = "More SAM filters…"; oppQueryActions.Controls.Add(moreFilters);
            oppDibbsButton = OppButton("opportunityDibbsResearch", (sender, ev) => OpportunityShowDibbs()); oppDibbsButton.Text = "DIBBS research…"; oppDibbsButton.Visible = false; header.Controls.Add(oppDibbsButton);
            TableLayoutPanel panel = new TableLayoutPanel { Name = "opportunityCensusPanel", Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Visible = false };
            // Three auto-sized rows hold the notice, filters and mode buttons, and the last row
            // takes the remaining height for the results list.
            for (int index = 0; index < 3; index++) panel.RowStyles.Add(new RowStyle(SizeType.AutoSize)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); oppUsMarketPanel = panel;
            panel.Controls.Add(new Label { AutoSize = true, Dock = DockStyle.Fill, MaximumSize = new Size(1100, 0), Padding = new Padding(4), Text = "Census monthly imports · exact HS6 / HTS10; GEN / CON and USD valuations remain separate. Missing ≠ 0; HS6 quantities unavailable. World is the default origin scope. Candidate month is UTC now − 2 months; source access and availability are checked per request and selected month. HTS10 quantity flags remain raw source evidence; no meaning is inferred.\nThis product uses the Census Bureau Data API but is not endorsed or certified by the Census Bureau." }, 0, 0);
            FlowLayoutPanel filters = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            // The default month is two months back in UTC; in January this gives November of the
            // previous year, which stays within the year's range because the maximum is the
            // current UTC year.
            DateTime census = DateTime.UtcNow.AddMonths(-2);
            oppCensusYear = new NumericUpDown { Minimum = 2010, Maximum = DateTime.UtcNow.Year, Value = census.Year };
            oppCensusFrom = new NumericUpDown { Minimum = 1, Maximum = 12, Value = census.Month };
            oppCensusTo = new NumericUpDown { Minimum = 1, Maximum = 12, Value = census.Month };
            oppCensusProduct = new TextBox { Text = "840999", MaxLength = 10 };
            oppCensusPartner = new ComboBox { Name = "opportunityCensusPartner", DropDownStyle = ComboBoxStyle.DropDown, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems };
            // Entries read "code · name", which OpportunityCensusPartnerCode splits back into the
            // code.
            foreach (string code in CensusClient.PartnerCodes) oppCensusPartner.Items.Add(code + " · " + CensusClient.PartnerName(code));
            oppCensusPartner.Text = "- · " + CensusClient.PartnerName("-");
            oppCensusFlow = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; oppCensusFlow.Items.AddRange(new object[] { "GEN", "CON" }); oppCensusFlow.SelectedIndex = 0;
            OppField(filters, "Year", oppCensusYear, 75); OppField(filters, "From month", oppCensusFrom, 75); OppField(filters, "To month", oppCensusTo, 75); OppField(filters, "Exact HS6 / HTS10", oppCensusProduct, 115); OppField(filters, "Origin Schedule C code / name", oppCensusPartner, 220); OppField(filters, "Flow", oppCensusFlow, 65);
            oppCensusDownload = OppButton("opportunityCensusDownload", (sender, ev) => OpportunityLoadCensus()); oppCensusDownload.Text = "Download Census"; oppCensusSave = OppButton("opportunityCensusSave", (sender, ev) => OpportunitySaveCensus()); oppCensusSave.Text = "Save current scope"; filters.Controls.AddRange(new Control[] { oppCensusDownload, oppCensusSave }); panel.Controls.Add(filters, 0, 1);
            // "Current result" ignores clicks while busy or without access; otherwise it leaves
            // saved-scope mode and redraws the current data.
            FlowLayoutPanel modes = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true }; oppCensusList = OppButton("opportunityCensusList", (sender, ev) => OpportunityListCensus()); oppCensusList.Text = "List saved scopes"; oppCensusSavedScopes = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, DropDownWidth = ReadableLegacyWidth }; oppCensusSavedScopes.SelectedIndexChanged += (sender, ev) => OpportunityUpdateUsActions(); oppCensusLoad = OppButton("opportunityCensusLoad", (sender, ev) => OpportunityLoadSavedCensus()); oppCensusLoad.Text = "Load selected scope"; oppCensusCurrent = OppButton("opportunityCensusCurrent", (sender, ev) => { if (!OpportunityAllowed || oppBusy) return; oppShowSavedCensus = false; OpportunityRenderCensus(); }); oppCensusCurrent.Text = "Current result"; oppCensusMode = new Label { AutoSize = true, MaximumSize = new Size(1000, 0) };
            modes.Controls.AddRange(new Control[] { oppCensusList, oppCensusSavedScopes, oppCensusLoad, oppCensusCurrent, oppCensusMode }); panel.Controls.Add(modes, 0, 2);
            oppCensusResults = new ListView { Name = "opportunityCensusResults", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            foreach (string name in new[] { "Period", "Product", "Origin", "Flow / measure", "Value (missing ≠ 0)", "Unit / currency / valuation", "Source flag", "Source updated / revision" }) oppCensusResults.Columns.Add(name, 185); panel.Controls.Add(oppCensusResults, 0, 3); market.Controls.Add(panel);
            // The DIBBS panel is not added to any container here; OpportunityShowDibbs hosts it in
            // its dialog only while that dialog is open.
            FlowLayoutPanel dibbs = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Bottom, WrapContents = true, Visible = false, Padding = new Padding(3) }; oppDibbsPanel = dibbs;
            dibbs.Controls.Add(new Label { Text = "DIBBS · manual research only; result availability, NSN associations and deadlines unverified.", AutoSize = true, MaximumSize = new Size(950, 0) }); dibbs.SetFlowBreak(dibbs.Controls[0], true);
            oppDibbsNsn = new TextBox { MaxLength = 32 }; oppDibbsCage = new TextBox { MaxLength = 16 }; oppDibbsReference = new TextBox { MaxLength = 120 }; oppDibbsNomenclature = new TextBox { MaxLength = 160 };
            OppField(dibbs, "NSN (your evidence)", oppDibbsNsn, 140); OppField(dibbs, "CAGE", oppDibbsCage, 85); OppField(dibbs, "Part reference", oppDibbsReference, 170); OppField(dibbs, "Nomenclature", oppDibbsNomenclature, 180);
            Button copy = OppButton("opportunityDibbsCopy", (sender, ev) => { if (!OpportunityAllowed) return; try { Clipboard.SetText(OpportunityDibbsText()); } catch (Exception) { OpportunityMessage("Clipboard unavailable."); } }); copy.Text = "Copy research fields";
            Button open = OppButton("opportunityDibbsOpen", (sender, ev) => OpportunityOpenUrl("https://www.dibbs.bsm.dla.mil/")); open.Text = "Open official DIBBS";
            dibbs.Controls.AddRange(new Control[] { copy, open }); dibbs.Dock = DockStyle.Top;
            // Width is the smaller of the market tab width and the form width minus 36, but at
            // least 600. For example, a 1000-wide form with a 900-wide tab gives 900, so filters
            // wrap at 888.
            Action fit = delegate {
                int width = Math.Max(600, Math.Min(market.ClientSize.Width, ClientSize.Width - 36));
                filters.MaximumSize = modes.MaximumSize = new Size(width - 12, 0); panel.GetControlFromPosition(0, 0).MaximumSize = new Size(width - 12, 0);
                oppCensusMode.MaximumSize = new Size(width - 24, 0); dibbs.MaximumSize = new Size(width - 12, 0); OpportunityLayoutQuery();
            };
            // Runs on form resize, on panel resize, and once immediately so the first layout is
            // sized.
            Resize += (sender, ev) => fit(); panel.SizeChanged += (sender, ev) => fit(); fit();
        }

        /// <summary>
        /// Records each control's parent and child index before moving the controls into the
        /// dialog. The eligibility entry is its container, while the two checkboxes move directly.
        /// </summary>
        void OpportunityEditSamFilters() {
            if (!OpportunityAllowed || oppBusy) return;
            Control[] controls = { oppSamState.Parent, oppSamPsc.Parent, oppSamNaics.Parent, oppSamSolnum.Parent, oppSamPages.Parent, oppProfileOnly, oppIncludeReview, oppEligibility.Parent };
            Control[] parents = controls.Select(box => box.Parent).ToArray();
            int[] indexes = controls.Select(box => box.Parent.Controls.GetChildIndex(box)).ToArray();
            using (Form form = new Form { Text="SAM exact source filters", Icon=Icon, Font=this.Font, Width=700, Height=320, StartPosition=FormStartPosition.CenterParent }) {
                // oppUsResearchDialog stays set for as long as this form is showing.
                oppUsResearchDialog = form; FlowLayoutPanel panel=new FlowLayoutPanel { Dock=DockStyle.Fill, AutoScroll=true, WrapContents=true, Padding=new Padding(8) }; Button close = OppButton("samFiltersClose", (sender, ev)=>form.Close()); close.Text="Apply / close"; close.Dock=DockStyle.Bottom; form.Controls.Add(panel); form.Controls.Add(close); if (readability != null) readability.AddSurface(form);
                foreach (Control control in controls) { panel.Controls.Add(control); control.Visible=true; }
                // The callback closes the dialog once OpportunityAllowed turns false while it is
                // open.
                ObservePlanDialog(form, () => { if (!OpportunityAllowed) form.Close(); });
                // Every control is re-added before any index is set, because Add appends and the
                // saved indexes refer to the completed collections. This runs before disposal, so
                // the borrowed controls are not disposed along with the form.
                try { form.ShowDialog(this); } finally { for(int index=0; index<controls.Length; index++){parents[index].Controls.Add(controls[index]); controls[index].Visible=false;} for(int index=0; index<controls.Length; index++)parents[index].Controls.SetChildIndex(controls[index],indexes[index]); oppUsResearchDialog=null; OpportunityLayoutQuery(); }
            }
        }

        /// <summary>
        /// Works only in the US region when access is allowed and nothing is busy.
        /// </summary>
        void OpportunityShowDibbs() {
            if (!OpportunityAllowed || oppBusy || !OpportunityUs) return;
            using (Form form = new Form { Text="DIBBS · manual official research", Icon=Icon, Font=this.Font, Width=950, Height=400, MinimumSize=new Size(650,300), StartPosition=FormStartPosition.CenterParent }) {
                oppUsResearchDialog = form; Panel session=new Panel{Dock=DockStyle.Fill,AutoScroll=true}; session.Controls.Add(oppDibbsPanel); oppDibbsPanel.Visible=true; Button close = OppButton("dibbsResearchClose", (sender, ev)=>form.Close()); close.Text="Close"; close.Dock=DockStyle.Bottom; form.Controls.Add(session); form.Controls.Add(close);
                ObservePlanDialog(form, () => { if (!OpportunityAllowed) form.Close(); });
                // The panel is removed before the form's using block disposes the form, which
                // would otherwise dispose the shared panel too.
                try { form.ShowDialog(this); } finally { session.Controls.Remove(oppDibbsPanel); oppDibbsPanel.Visible=false; oppUsResearchDialog=null; }
            }
        }
        /// <summary>
        /// Lines use CRLF so the pasted text keeps its breaks.
        /// </summary>
        string OpportunityDibbsText() { return "NSN: " + oppDibbsNsn.Text + "\r\nCAGE: " + oppDibbsCage.Text + "\r\nPart reference: " + oppDibbsReference.Text + "\r\nNomenclature: " + oppDibbsNomenclature.Text + "\r\nManual official research: https://www.dibbs.bsm.dla.mil/"; }

        /// <summary>
        /// Takes the first token split on spaces and middle dots; "- · name" gives "-", and empty
        /// text gives "".
        /// </summary>
        string OpportunityCensusPartnerCode() { string code = oppCensusPartner.Text.Split(new[] { ' ', '·' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? ""; return code; }

        /// <summary>
        /// When moving between views 0 and 1, the types text of the view being left is stored, and
        /// the other view's text is loaded. Views above 1 leave the text as it is.
        /// </summary>
        void OpportunityUsViewChanged() {
            if (!OpportunityUs || oppSamTypes == null) return;
            int active = oppViews.SelectedIndex;
            if (active <= 1 && active != oppSamTypesView) {
                if (oppSamTypesView == 1) oppSamHistoricalTypes = oppSamTypes.Text; else oppSamCompetitionTypes = oppSamTypes.Text;
                oppSamTypesView = active; oppSamTypes.Text = active == 1 ? oppSamHistoricalTypes : oppSamCompetitionTypes;
            }
            OpportunityUsViewMessage();
        }

        /// <summary>
        /// Split on spaces or commas: view 1 accepts only "a", and other views accept only "o" and
        /// "k". For example, "o,k" passes for active tenders, while "o a" or empty text shows the
        /// message and returns false.
        /// </summary>
        bool OpportunitySamTypesMatchView() {
            bool historical = oppViews.SelectedIndex == 1;
            string[] vals = oppSamTypes.Text.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (vals.Length == 0 || vals.Any(t => historical ? t != "a" : t != "o" && t != "k")) {
                OpportunityMessage(historical ? "Historical SAM requires award type a. Select a, or use Active tenders for competition types o / k. No request made." : "Active SAM requires competition types o / k. Select o and/or k, or use Potential buyers for award type a. No request made.");
                return false;
            }
            return true;
        }
    }
}
