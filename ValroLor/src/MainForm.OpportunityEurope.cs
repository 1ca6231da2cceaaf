/*
 * Adds manufacturer choices as offers to the open supplier enquiry, drives guided-tour navigation,
 * and builds and runs the Europe region of the opportunities module (TED notice search and the
 * Eurostat monthly import panel). Manufacturer offers are built in a local list while the
 * enquiry's id and revision are checked again and again, and they are written into the shared
 * sdOfferGroups only after every check and the size limits pass. Switching region saves the
 * outgoing region's dates, view, notices and filter states into per-region fields and restores the
 * incoming region's before re-rendering. Eurostat results live in two slots, a current download
 * and a saved offline scope, and oppShowSavedEurostat picks which one is rendered, saved or
 * described.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Globalization;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Linq;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor {
public partial class MainForm : Form {
        /// <summary>
        /// Both offer limits are checked before anything is added, so a failing batch leaves the
        /// stored group unchanged. Example: a group holding 14 offers plus 3 new choices gives 17,
        /// which is over 16, so it throws.
        /// </summary>
        private void SdApplyManufacturerChoices(ManufacturerPickerForm picker, object context, string requestedId, string revision) {
            SdRequirePartChoice(false);
            // The revision compared is sdEditingRevision when it is non-null, otherwise
            // sdShownRevision, formatted with the invariant culture so it matches the revision
            // string captured by the caller.
            if (!ReferenceEquals(context, sdSupplierView) || SdText(SdCurrentRequest(), "id") != requestedId || Convert.ToString(sdEditingRevision ?? sdShownRevision, CultureInfo.InvariantCulture) != revision)
                throw new InvalidOperationException("The requested enquiry changed. Your previous draft is retained; reopen its manufacturer choices.");
            Dictionary<string,object> req = SdCurrentRequest();
            // Called here with the request read before the loop, and again after the loop with
            // freshly read brand and reference values.
            picker.RequireRequestedAnchor(SdText(req,"brand"), SdText(req,"reference"));
            List<object> offers = new List<object>();
            // Read once, so every offer built in this call carries the same upper-cased currency.
            string currency = sdQuoteCurrency.Text.Trim().ToUpperInvariant();
            // Repeats the entry guard with a different message. It is handed to
            // ChooseManufacturerStock and also run after each stock choice, so an enquiry swapped
            // during stock selection aborts before that offer is kept. Offers built so far exist
            // only in the local list and are dropped.
            Action revalidate = delegate() { SdRequirePartChoice(false); if (!ReferenceEquals(context, sdSupplierView) || SdText(SdCurrentRequest(), "id") != requestedId || Convert.ToString(sdEditingRevision ?? sdShownRevision, CultureInfo.InvariantCulture) != revision) throw new InvalidOperationException("The requested enquiry changed during source review."); };
            foreach (ManufacturerCandidate choice in picker.SelectedCandidates) {
                InventoryOfferStock stock = ChooseManufacturerStock(choice.Offered, revalidate);
                revalidate();
                // Unit and quantity come from the request snapshot taken before the loop. The
                // revalidate call just before this ensures that snapshot still belongs to
                // requestedId.
                offers.Add(ManufacturerOfferProjection.Create(choice, stock, SdText(req,"unit"), SdText(req,"quantity"), currency));
            }
            revalidate();
            picker.RequireRequestedAnchor(SdText(SdCurrentRequest(),"brand"), SdText(SdCurrentRequest(),"reference"));
            SdStoreActiveOffers();
            // A request with no group yet starts with an empty list. That list is registered in
            // sdOfferGroups only when it is stored back after AddRange.
            List<object> group; if (!sdOfferGroups.TryGetValue(requestedId, out group)) group = new List<object>();
            if (group.Count + offers.Count > 16 || sdOfferGroups.Values.Sum(g => g.Count) + offers.Count > 1000) throw new InvalidOperationException("Use at most 16 offers per requested item and 1000 per quotation.");
            group.AddRange(offers); sdOfferGroups[requestedId] = group; SdDisplayActiveOffers(); SdStatus("alternativeReview");
        }

        /// <summary>
        /// Saves the previous flag and restores it in finally, so nested calls give back the outer
        /// value and an exception inside the action cannot leave the flag set.
        /// </summary>
        private void TourWithNavigation(Action action) {
            bool should = finderTourNavigating;
            finderTourNavigating = true;
            try { action(); }
            finally { finderTourNavigating = should; }
        }

        /// <summary>
        /// Selects each page of the path in order in its parent TabControl, skipping pages whose
        /// parent is not a TabControl, then hides the display and pans to the target. All of this
        /// runs with the navigation flag set.
        /// </summary>
        private void TourPrepareModuleControl(Control target,TabPage module,IList<TabPage> path) {
            if(!TourModuleAllowed(module))throw new UnauthorizedAccessException();
            TourWithNavigation(()=>{foreach(TabPage page in path){TabControl tabs=page.Parent as TabControl;if(tabs!=null)tabs.SelectedTab=page;}TourSetDisplay(false);TourPanTo(target);});
        }

        /// <summary>
        /// Records the active page before building. The finder page has its own step list; every
        /// other page is given to all three describer methods with the same builder, and the
        /// builder's collected steps are returned.
        /// </summary>
        private IList<SpotlightStep> BuildModuleTour(TabPage page){
            if(!TourModuleAllowed(page))throw new UnauthorizedAccessException();
            guidedTourActivePage=page;
            if(ReferenceEquals(page,pgFinder))return BuildFinderTourSteps();
            ModuleTourBuilder tour=new ModuleTourBuilder(this,page);
            TourWithNavigation(()=>{DescribeCommerceTour(page,tour);DescribeLogisticsTour(page,tour);DescribeBuyingOpportunitiesTour(page,tour);});
            return tour.Build();
        }

        /// <summary>
        /// Index 1 of oppRegion is Europe. This is false before the region combo exists.
        /// </summary>
        private bool OpportunityEurope { get { return oppRegion!=null && oppRegion.SelectedIndex==1; } }
        /// <summary>
        /// A notice counts as TED when its SourceId is "ted" or its Provider is "TED", ignoring
        /// case. A null notice is false.
        /// </summary>
        private static bool OpportunityTed(OpportunityNotice n) { return n!=null && (string.Equals(n.SourceId,"ted",StringComparison.OrdinalIgnoreCase) || string.Equals(n.Provider,"TED",StringComparison.OrdinalIgnoreCase)); }

        /// <summary>
        /// The region combo is inserted as the first header control. The TED filter row and the
        /// Eurostat panel start hidden, and OpportunityApplyRegion toggles them.
        /// </summary>
        private void OpportunityBuildEurope(FlowLayoutPanel header, TabPage market) {
            oppRegion=new ComboBox{Name="opportunityRegion",DropDownStyle=ComboBoxStyle.DropDownList};
            // Item order defines region indexes: 0 is Brazil and 1 is Europe, as OpportunityEurope
            // expects.
            oppRegion.Items.AddRange(new object[]{"Brazil · PNCP / Comex Stat","Europe · TED / Eurostat"});
            oppRegion.SelectedIndex=0;oppRegion.Width=245;oppRegion.DropDownWidth=600;oppRegion.Margin=new Padding(3);
            oppRegion.AccessibleName=OT("region");
            // SelectedIndex was set before the SelectedIndexChanged handler is attached at the
            // end, so building does not trigger a region change.
            header.Controls.Add(oppRegion);header.Controls.SetChildIndex(oppRegion,0);

            oppTedFilters=new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=true,Visible=false,Margin=Padding.Empty};
            oppTedCountry=new TextBox{Name="opportunityTedCountry",MaxLength=3};
            oppTedKeywords=new TextBox{Name="opportunityTedKeywords",MaxLength=160};
            oppTedCategory=new ComboBox{Name="opportunityTedCategory",DropDownStyle=ComboBoxStyle.DropDownList};
            // The leading empty item allows no category. If "engine parts" is not among the listed
            // items, assigning SelectedItem leaves nothing selected.
            oppTedCategory.Items.Add("");oppTedCategory.Items.AddRange((object[])OpportunityEuropeClassification.Categories);oppTedCategory.SelectedItem="engine parts";
            // Together with PageSize 25 in OpportunitySearchTed, a search asks for at most 3 × 25
            // = 75 notices.
            oppTedPages=new NumericUpDown{Minimum=1,Maximum=3,Value=3};
            OppField(oppTedFilters,"TED country (FRA, optional)",oppTedCountry,165);OppField(oppTedFilters,"TED keywords (optional)",oppTedKeywords,200);
            OppField(oppTedFilters,"Curated CPV category",oppTedCategory,170);OppField(oppTedFilters,"TED pages (1–3)",oppTedPages,110);
            oppQueryFields.Controls.Add(oppTedFilters);
            // The market page's first control at this point is kept as the Brazil panel, captured
            // before the Eurostat panel is added to the same page.
            oppBrazilMarketPanel=market.Controls[0];
            TableLayoutPanel panel=new TableLayoutPanel{Name="opportunityEurostatPanel",Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Visible=false};
            // Three auto-sized rows (note, filters, modes) and a last row that takes the remaining
            // height for the results list.
            for(int i=0;i<3;i++)panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));panel.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            oppEuropeMarketPanel=panel;
            panel.Controls.Add(new Label{AutoSize=true,Dock=DockStyle.Fill,MaximumSize=new Size(1100,0),Padding=new Padding(6),Text="Eurostat Comext DS-045409 · monthly imports: EUR / CIF, 100 kg and supplementary units. Missing ≠ 0.\nOne exact HS6/CN8 product and partner. WORLD includes intra-EU trade; EU27 lists individual members. Compare equal periods; no brand share or total-demand estimate."},0,0);
            FlowLayoutPanel filters=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,WrapContents=true};
            // Year runs from 1988 to the current year. To-month defaults to the previous month,
            // clamped to 1, so in January the default range is January to January.
            oppEuroYear=new NumericUpDown{Minimum=1988,Maximum=DateTime.Today.Year,Value=DateTime.Today.Year};
            oppEuroFrom=new NumericUpDown{Minimum=1,Maximum=12,Value=1};oppEuroTo=new NumericUpDown{Minimum=1,Maximum=12,Value=Math.Max(1,DateTime.Today.Month-1)};
            // DropDown style makes the reporter editable, so codes outside the list can be typed.
            // The text is upper-cased when the query is built.
            oppEuroReporter=new ComboBox{Name="opportunityEurostatReporter",DropDownStyle=ComboBoxStyle.DropDown};oppEuroReporter.Items.Add("EU27");oppEuroReporter.Items.AddRange((object[])EurostatClient.ReporterCodes);oppEuroReporter.Text="FR";
            // Product allows up to 8 characters for CN8 codes. Partner allows 5, enough for
            // "WORLD".
            oppEuroProduct=new TextBox{Name="opportunityEurostatProduct",MaxLength=8,Text="840999"};oppEuroPartner=new TextBox{MaxLength=5,Text="WORLD"};
            OppField(filters,"Classification year",oppEuroYear,100);OppField(filters,"From month",oppEuroFrom,75);OppField(filters,"To month",oppEuroTo,75);
            OppField(filters,"Reporter ISO / EU27 (GR)",oppEuroReporter,140);OppField(filters,"Exact HS6 / CN8",oppEuroProduct,110);OppField(filters,"Partner ISO / WORLD",oppEuroPartner,130);
            oppEuroDownload=OppButton("opportunityEurostatDownload",delegate{OpportunityLoadEurostat();});oppEuroDownload.Text=OT("euroDownload");oppEuroSave=OppButton("opportunityEurostatSave",delegate{OpportunitySaveEurostat();});oppEuroSave.Text=OT("saveMarket");
            filters.Controls.Add(oppEuroDownload);filters.Controls.Add(oppEuroSave);panel.Controls.Add(filters,0,1);
            FlowLayoutPanel modes=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,WrapContents=true};
            oppEuroListSaved=OppButton("opportunityEurostatList",delegate{OpportunityListEurostat();});oppEuroListSaved.Text=OT("euroList");
            oppEuroSavedScopes=new ComboBox{Name="opportunityEurostatScopes",DropDownStyle=ComboBoxStyle.DropDownList,Width=420,DropDownWidth=ReadableLegacyWidth};
            oppEuroSavedScopes.SelectedIndexChanged+=delegate{OpportunityUpdateEuropeActions();};
            oppEuroLoadSaved=OppButton("opportunityEurostatLoad",delegate{OpportunityLoadSavedEurostat();});oppEuroLoadSaved.Text=OT("euroLoad");
            // Switches the display back to the current report already in memory, without
            // downloading again.
            oppEuroCurrent=OppButton("opportunityEurostatCurrent",delegate{if(OpportunityAllowed&&!oppBusy){oppShowSavedEurostat=false;OpportunityRenderEurostat();}});oppEuroCurrent.Text=OT("currentMarket");
            oppEuroMode=new Label{AutoSize=true,MaximumSize=new Size(1050,0),Margin=new Padding(5)};
            modes.Controls.Add(oppEuroListSaved);modes.Controls.Add(oppEuroSavedScopes);modes.Controls.Add(oppEuroLoadSaved);modes.Controls.Add(oppEuroCurrent);modes.Controls.Add(oppEuroMode);
            panel.Controls.Add(modes,0,2);
            oppEuroResults=new ListView{Name="opportunityEurostatResults",Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,MultiSelect=false};
            // The two long text columns get 230 pixels and the rest 155. Column order must match
            // the value array built in OpportunityRenderEurostat.
            foreach(string h in new[]{"Reporter","Period","HS6 / CN8","Partner","Source indicator","Value (missing ≠ 0)","Unit / valuation","Status (blank = not supplied)","Product label / annual context","Source update / revision"})oppEuroResults.Columns.Add(h,h=="Source indicator"||h=="Product label / annual context"?230:155);
            panel.Controls.Add(oppEuroResults,0,3);
            market.Controls.Add(panel);
            // Usable width is the smaller of the market page width and the form width minus 36,
            // never below 600. Example: page 900 and form 1000 give min(900, 964) = 900, so
            // filters and modes get 888, the mode label 876, and the scope combo at most max(240,
            // 300) = 300.
            Action fitEurope=delegate{
                int useful=Math.Max(600,Math.Min(market.ClientSize.Width,ClientSize.Width-36));panel.MaximumSize=new Size(useful,0);
                filters.MaximumSize=modes.MaximumSize=new Size(Math.Max(580,useful-12),0);
                // Cell (0,0) holds the explanatory Eurostat label added above.
                panel.GetControlFromPosition(0,0).MaximumSize=new Size(Math.Max(580,useful-12),0);
                oppEuroMode.MaximumSize=new Size(Math.Max(580,useful-24),0);
                // Math.Min with the current width means this can only shrink the combo, never grow
                // it back.
                oppEuroSavedScopes.Width=Math.Min(oppEuroSavedScopes.Width,Math.Max(240,useful/3));
            };panel.SizeChanged+=delegate{fitEurope();};Resize+=delegate{fitEurope();};fitEurope();
            // Attached last, once every control touched by OpportunityChangeRegion exists.
            oppRegion.SelectedIndexChanged+=delegate{OpportunityChangeRegion();};
        }
        private void OpportunityChangeRegion() {
            // A cleared selection (-1) and reselecting the current region are ignored.
            int value=oppRegion.SelectedIndex;if(value<0||value==oppSelectedRegion)return;
            // Flags cancellation and bumps the generation before any state moves, so work still
            // running for the old region can be recognised as outdated.
            oppCancelled=true;oppGeneration++;
            int oldRegion=oppSelectedRegion;
            // Dates and view are kept in arrays indexed by region. Notices and filter states go
            // into per-region fields below, and any region other than 1, 2 or 3 falls back to the
            // Brazil fields.
            oppRegionFrom[oldRegion]=oppFrom.Value.Date;oppRegionTo[oldRegion]=oppTo.Value.Date;oppRegionViews[oldRegion]=oppViews.SelectedIndex;
            if(oldRegion==1){oppEuropeNotices=oppNotices;oppEuropeIncludeReview=oppIncludeReview.Checked;oppEuropeProfileOnly=oppProfileOnly.Checked;oppEuropeEligibility=oppEligibility.SelectedIndex;}
            else if(oldRegion==2){oppUsNotices=oppNotices;oppUsIncludeReview=oppIncludeReview.Checked;oppUsProfileOnly=oppProfileOnly.Checked;oppUsEligibility=oppEligibility.SelectedIndex;}
            else if(oldRegion==3)OpportunityNationalRemember();
            else{oppBrazilNotices=oppNotices;oppBrazilIncludeReview=oppIncludeReview.Checked;oppBrazilProfileOnly=oppProfileOnly.Checked;oppBrazilEligibility=oppEligibility.SelectedIndex;}
            // Runs while oppSelectedRegion still holds the old region.
            OpportunityNationalRegionPages(oldRegion,value);
            // For region 3 the ternaries fall through to the Brazil checkbox and eligibility
            // values. The national restore that follows then replaces them and reads the notices
            // from the snapshot again. Eligibility is clamped to at least 0.
            oppSelectedRegion=value;oppEuropeSelected=value==1;oppNotices=value==3?OpportunityNationalSnapshot().Notices:(value==2?oppUsNotices:(value==1?oppEuropeNotices:oppBrazilNotices));oppFrom.Value=oppRegionFrom[value];oppTo.Value=oppRegionTo[value];oppViews.SelectedIndex=oppRegionViews[value];oppIncludeReview.Checked=value==2?oppUsIncludeReview:(value==1?oppEuropeIncludeReview:oppBrazilIncludeReview);oppProfileOnly.Checked=value==2?oppUsProfileOnly:(value==1?oppEuropeProfileOnly:oppBrazilProfileOnly);oppEligibility.SelectedIndex=Math.Max(0,value==2?oppUsEligibility:(value==1?oppEuropeEligibility:oppBrazilEligibility));
            if(value==3){OpportunityNationalRestore();oppNotices=OpportunityNationalSnapshot().Notices;}
            // Visibility is applied before rendering, and stale notes are cleared so the new
            // region starts without the old region's messages.
            OpportunityApplyRegion();oppNotes.Clear();OpportunityRender();OpportunityUpdateActions();
            if(value==3)OpportunityNationalViewMessage();else if(value==1)OpportunityEuropeViewMessage();else if(value==2)OpportunityUsViewChanged();else OpportunityMessage(OT("ready"));
        }
        private void OpportunityApplyRegion() {
            if(oppRegion==null)return;
            // Button captions are reapplied from OT on every call.
            oppEuroDownload.Text=OT("euroDownload");oppEuroSave.Text=OT("saveMarket");oppEuroListSaved.Text=OT("euroList");oppEuroLoadSaved.Text=OT("euroLoad");oppEuroCurrent.Text=OT("currentMarket");
            bool europe=OpportunityEurope,us=OpportunityUs,national=OpportunityNational;
            oppIncludeReview.Text=OT("review");oppProfileSummary.Visible=false;
            oppSearch.Text=us?"Search SAM":OT(europe?"tedSearch":"search");
            // The caption is taken to be the first Label beside the date picker in the same
            // parent.
            oppFrom.Parent.Controls.OfType<Label>().First().Text=europe?"TED published from":(us?"SAM posted from":OT("from"));
            oppTo.Parent.Controls.OfType<Label>().First().Text=europe?"TED published through":(us?"SAM posted through":OT("to"));
            // The state filter and the Brazil market panel show only when no other region is
            // active.
            oppState.Parent.Visible=!europe&&!us&&!national;
            oppTedFilters.Visible=europe;oppBrazilMarketPanel.Visible=!europe&&!us&&!national;oppEuropeMarketPanel.Visible=europe;oppProfileOnly.Visible=oppIncludeReview.Visible=oppEligibility.Parent.Visible=!us;
            // The generic page count is hidden for Europe, which uses its own TED pages control,
            // and for US.
            oppPages.Parent.Visible=!europe&&!us;oppPages.Parent.Controls.OfType<Label>().First().Text=OT("pages");
            // SAM controls are touched only once they have been built.
            if(oppSamFilters!=null){oppSamFilters.Visible=us;oppUsMarketPanel.Visible=us;oppUsKeysButton.Visible=oppUsSetup.Visible=oppDibbsButton.Visible=us;}
            OpportunityApplyNational();OpportunityLayoutQuery();
        }
        private void OpportunityEuropeViewMessage() {
            if(!OpportunityEurope)return;
            // View 2 describes the Eurostat slot currently shown, using the same flag as
            // rendering. View 3 describes saved evidence. Any other view shows the TED summary, or
            // the ready text before any search.
            if(oppViews.SelectedIndex==2){EurostatReport e=oppShowSavedEurostat?oppEuroSavedReport:oppEuroReport;OpportunityMessage(e==null?"Eurostat · no result loaded. Query an exact scope or explicitly load one saved scope.":(oppShowSavedEurostat?"Saved Eurostat scope · offline · ":"Current Eurostat result · ")+e.Summary+" · "+e.Coverage);return;}
            if(oppViews.SelectedIndex==3){OpportunityMessage("Saved evidence · all providers · offline snapshots require a fresh official check before bidding.");return;}
            OpportunityMessage(oppTedReport==null?OT("europeReady"):oppTedReport.Summary);
        }
        private void OpportunitySearchTed() {
            // Leaving the saved-evidence view (3) moves to view 0 before searching. View 1 marks
            // the query as historical.
            if(!OpportunityAllowed||oppBusy)return;if(oppViews.SelectedIndex==3)oppViews.SelectedIndex=0;
            TedQuery q=new TedQuery{Historical=oppViews.SelectedIndex==1,From=oppFrom.Value.Date,To=oppTo.Value.Date,Country=oppTedCountry.Text.Trim().ToUpperInvariant(),Keywords=oppTedKeywords.Text.Trim(),Category=oppTedCategory.Text,MaxPages=(int)oppTedPages.Value,PageSize=25};
            // The query is stored in oppTedQuery only inside the success callback, so a failed or
            // cancelled search keeps the previous one.
            OpportunityWork("TED · searching official publications…",delegate(Func<bool> cancel,Action<string> progress){return new TedClient().Search(q,cancel,progress);},delegate(object value){oppTedQuery=q;OpportunityPresentTed((TedReport)value);});
        }
        private void OpportunityPresentTed(TedReport report) {
            // A result that arrives after the user has left Europe is dropped. Null notices become
            // an empty list, and the same list object is shared by oppEuropeNotices and
            // oppNotices.
            if(!OpportunityAllowed||!OpportunityEurope)return;oppTedReport=report;oppEuropeNotices=report.Notices??new List<OpportunityNotice>();oppNotices=oppEuropeNotices;OpportunityRender();OpportunityMessage(report.Summary+" · API fields are partial evidence. Review complete official documents, amendments and lot associations manually.");
        }
        private void OpportunityLoadEurostat() {
            // Runs only while the Europe region is active. Reporter and partner are upper-cased;
            // the product code is only trimmed.
            if(!OpportunityAllowed||oppBusy||!OpportunityEurope)return;EurostatQuery q=new EurostatQuery{Year=(int)oppEuroYear.Value,FromMonth=(int)oppEuroFrom.Value,ToMonth=(int)oppEuroTo.Value,Reporter=oppEuroReporter.Text.Trim().ToUpperInvariant(),Partner=oppEuroPartner.Text.Trim().ToUpperInvariant(),Product=oppEuroProduct.Text.Trim()};
            // A successful download replaces the current report and switches the display away from
            // any saved scope.
            OpportunityWork("Eurostat · bounded monthly imports…",delegate(Func<bool> cancel,Action<string> progress){return new EurostatClient().Download(q,cancel,progress);},delegate(object value){oppEuroReport=(EurostatReport)value;oppShowSavedEurostat=false;OpportunityRenderEurostat();OpportunityMessage(oppEuroReport.Summary+" · "+oppEuroReport.Coverage);});
        }
        private void OpportunityListEurostat() {
            // Only the scope list is replaced; the current report is left as it is. Store errors
            // are shown as a message instead of propagating.
            if(!OpportunityAllowed||oppBusy)return;try{using(EurostatMarketStore store=new EurostatMarketStore(ims.Folder)){List<EurostatSnapshot> snaps=store.ListSaved();oppEuroSavedScopes.Items.Clear();foreach(EurostatSnapshot s in snaps)oppEuroSavedScopes.Items.Add(new OpportunityEurostatChoice(s));}OpportunityUpdateEuropeActions();OpportunityMessage("Saved Eurostat scope metadata listed. Select one exact scope, then Load selected scope. Current result is preserved.");}catch(Exception ex){OpportunityMessage(ex.Message);}
        }
        private void OpportunityLoadSavedEurostat() {
            // Needs a selected scope. A null load result is reported and changes nothing;
            // otherwise the saved slot is filled and shown, and the current report is kept.
            if(!OpportunityAllowed||oppBusy)return;OpportunityEurostatChoice choice=oppEuroSavedScopes.SelectedItem as OpportunityEurostatChoice;if(choice==null)return;try{EurostatReport report;using(EurostatMarketStore store=new EurostatMarketStore(ims.Folder))report=store.Load(choice.Snapshot.ScopeKey);if(report==null){OpportunityMessage("This saved scope is unavailable. Select and reload an existing scope.");return;}oppEuroSavedReport=report;oppShowSavedEurostat=true;OpportunityRenderEurostat();OpportunityMessage("Saved Eurostat scope · offline · "+oppEuroSavedReport.Coverage);}catch(Exception ex){OpportunityMessage(ex.Message);}
        }
        private void OpportunitySaveEurostat() {
            // Saves only the current report, never a loaded saved scope. The write permission
            // check runs before the store is opened, and its exception becomes a message.
            if(!OpportunityAllowed||oppBusy||oppShowSavedEurostat||oppEuroReport==null)return;try{OpportunityAccess.RequireWrite();using(EurostatMarketStore store=new EurostatMarketStore(ims.Folder))store.Save(oppEuroReport);OpportunityMessage("This exact Eurostat scope/revision saved locally. No other scope was combined.");}catch(Exception ex){OpportunityMessage(ex.Message);}
        }
        private void OpportunityRenderEurostat() {
            // The slot rendered is chosen by oppShowSavedEurostat. With no report, the list is
            // still cleared and the mode label says so.
            if(!OpportunityAllowed||oppEuroResults==null)return;EurostatReport report=oppShowSavedEurostat?oppEuroSavedReport:oppEuroReport;
            // EndUpdate sits in finally so a failure while filling cannot leave the list
            // suspended. A missing value is shown as text, not 0, and numbers use the invariant
            // culture. Each row's Tag keeps its observation.
            oppEuroResults.BeginUpdate();try{oppEuroResults.Items.Clear();if(report!=null)foreach(EurostatObservation value in report.Observations){ListViewItem item=new ListViewItem(new[]{value.Reporter+" · "+value.ReporterName,value.Period,value.Product,value.Partner,value.Indicator,value.Value.HasValue?value.Value.Value.ToString(CultureInfo.InvariantCulture):"missing / unavailable",value.Unit+" / "+value.Valuation,value.Status,value.ProductLabel+" · classification year "+report.Query.Year,report.SourceUpdatedRaw+" / "+report.Revision});item.Tag=value;oppEuroResults.Items.Add(item);}}finally{oppEuroResults.EndUpdate();}
            oppEuroMode.Text=(oppShowSavedEurostat?"Saved scope · offline":"Current result · unsaved")+(report==null?" · No report loaded.":" · "+report.Query.Reporter+" / "+report.Query.Partner+" / "+report.Query.Product+" · "+report.Query.Year+" months "+report.Query.FromMonth+"–"+report.Query.ToMonth+" · "+report.Coverage);OpportunityUpdateActions();
        }
        private void OpportunityUpdateEuropeActions() {
            // free means allowed and not busy. The region combo depends only on access, not on
            // busy. Load needs a listed scope selected, Current needs a saved scope on display,
            // and Save also needs the data.write permission.
            if(oppRegion==null)return;bool free=OpportunityAllowed&&!oppBusy;oppRegion.Enabled=OpportunityAllowed;oppTedCountry.Enabled=oppTedKeywords.Enabled=oppTedCategory.Enabled=oppTedPages.Enabled=free;oppEuroDownload.Enabled=oppEuroListSaved.Enabled=oppEuroSavedScopes.Enabled=free;oppEuroLoadSaved.Enabled=free&&oppEuroSavedScopes.SelectedItem is OpportunityEurostatChoice;oppEuroCurrent.Enabled=free&&oppShowSavedEurostat;oppEuroSave.Enabled=free&&!oppShowSavedEurostat&&oppEuroReport!=null&&EmployeeAccess.Has("data.write");
            foreach(Control c in new Control[]{oppEuroYear,oppEuroFrom,oppEuroTo,oppEuroReporter,oppEuroPartner,oppEuroProduct})c.Enabled=free;
            // TED mode applies when the selected notice is from TED, or when Europe is active
            // outside the saved-evidence view. In that mode the verify button shows the TED
            // refresh text and the document buttons are hidden; a selected TED notice also
            // disables the read-document button.
            OpportunityNotice selected=OpportunitySelected();bool noticeView=oppViews.SelectedIndex!=2,tedDetails=OpportunityTed(selected)||(OpportunityEurope&&oppViews.SelectedIndex!=3);oppVerify.Text=OT(tedDetails?"tedRefresh":"details");oppDocuments.Visible=oppReadDocument.Visible=noticeView&&!tedDetails;if(OpportunityTed(selected)){oppReadDocument.Enabled=false;oppReadDocument.Text=OT("tedManual");}else oppReadDocument.Text=OT("document");OpportunityUpdateUsActions();
        }
        private void OpportunityClearEurope() {
            // Restores defaults for both Brazil and Europe: include-review on, profile-only off,
            // eligibility 0. Controls are null-checked because this can run before the Europe
            // panel is built.
            oppBrazilNotices.Clear();oppEuropeNotices.Clear();oppTedQuery=null;oppTedReport=null;oppEuroReport=null;oppEuroSavedReport=null;oppShowSavedEurostat=false;oppBrazilIncludeReview=oppEuropeIncludeReview=true;oppBrazilProfileOnly=oppEuropeProfileOnly=false;oppBrazilEligibility=oppEuropeEligibility=0;if(oppEuroResults!=null)oppEuroResults.Items.Clear();if(oppEuroSavedScopes!=null)oppEuroSavedScopes.Items.Clear();if(oppEuroMode!=null)oppEuroMode.Text="Business licence and employee access required.";
        }
}
}
