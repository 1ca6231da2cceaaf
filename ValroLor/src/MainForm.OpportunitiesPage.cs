/*
 * Builds the main form's Opportunities tab and keeps its layout in step with its size.
 * BuildOpportunities creates a five-row page: a top bar, a three-row query bar, a tab control of
 * result views, action buttons with notes, and a status line. It also wires the events that
 * re-render, re-layout or reload. OpportunityLayoutQuery runs on every resize of the root or query
 * bar and sizes rows, label heights and scroll minimums, with the oppQueryLayout flag blocking
 * re-entry. OpportunityRestoreNationalSearchSettings rebuilds per-source national search state
 * from a Base64 text block, and page access is rechecked through change events and a one-second
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        private bool OpportunityRestoreNationalSearchSettings(string value){if(string.IsNullOrEmpty(value)||value.Length>24000) return false; try{var lines=Encoding.UTF8.GetString(Convert.FromBase64String(value)).Split('\n'); if(lines.Length<2||lines.Length>12) return false; var ids=OpportunityNationalSources.All.Select(s=>s.Id).ToArray(); foreach(var line in lines.Skip(2)){var p=line.Split(';'); if(p.Length!=9||!ids.Contains(p[0])) continue; var next=new OpportunityNationalUiState{From=OpportunitySettingDate(p[1],DateTime.Today.AddDays(-30)),To=OpportunitySettingDate(p[2],DateTime.Today.AddDays(30)),Keywords=Uri.UnescapeDataString(p[3]),Country=Uri.UnescapeDataString(p[4]),IncludeReview=p[6]=="1",ProfileOnly=p[7]=="1",Eligibility=OpportunitySettingIndex(p[8])}; int pages; if(int.TryParse(p[5],out pages)) next.Pages=Math.Max(1,Math.Min(5,pages)); if(next.Keywords.Length>160||next.Country.Length>80) continue; if(oppNationalStates.TryGetValue(p[0],out var old)){next.Views[0]=old.Views[0]; next.Views[1]=old.Views[1];} oppNationalStates[p[0]]=next;} var selected=Array.IndexOf(ids,lines[1]); if(selected>=0){oppNationalLoading=true; try{oppNationalSource.SelectedIndex=selected; oppNationalSourceId=lines[1];} finally{oppNationalLoading=false;}} return lines[0]=="1";}catch(FormatException){return false;}catch(ArgumentException){return false;}}
        /// <summary>
        /// wrap decides whether the row's controls flow onto extra lines; the actions row is built
        /// with false, so its buttons stay on one line.
        /// </summary>
        private static FlowLayoutPanel OpportunityQueryRow(string name,bool wrap){return new FlowLayoutPanel{Name=name,Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=wrap,Margin=Padding.Empty,Padding=new Padding(0,2,0,2)};}
        private void OpportunityLayoutQuery()
        {
            // Changing MaximumSize and Height below can raise the SizeChanged handlers wired in
            // BuildOpportunities, and the flag stops that recursion. The null checks make calls
            // that arrive before the page is built do nothing.
            if(oppQueryLayout||oppQueryBar==null||oppQueryFields==null||pgOpportunities==null) return;
            oppQueryLayout=true;
            try
            {
                // While the page is showing outside the tour, the readability canvas is pinned to
                // the viewport's current scroll offset.
                if(mainTabs!=null&&mainTabs.SelectedTab==pgOpportunities&&!tourDisplayActive&&readabilityCanvas!=null&&readabilityViewport!=null&&readabilityCanvas.Parent==readabilityViewport&&readabilityCanvas.Location!=readabilityViewport.AutoScrollPosition) readabilityCanvas.Location=readabilityViewport.AutoScrollPosition;
                // The width never drops below 320. Inside a readability viewport it is also capped
                // at the part of the viewport to the right of this page, so rows wrap instead of
                // overflowing. The page's screen position is read only once it has its window: asking
                // earlier (while the window is still being built) would create the page's window with
                // no parent, and under Mono it then never shows.
                var width=Math.Max(320,pgOpportunities.ClientSize.Width-pgOpportunities.Padding.Horizontal-6);
                // Example: a viewport 1000 wide, the page 200 px to its right and horizontal
                // padding 16 give 1000-200-16-10=774. That caps a page-based width of, say, 878
                // down to 774.
                if(readabilityViewport!=null&&readabilityViewport.ClientSize.Width>0&&pgOpportunities.IsHandleCreated) width=Math.Min(width,Math.Max(320,readabilityViewport.ClientSize.Width-(pgOpportunities.PointToScreen(Point.Empty).X-readabilityViewport.PointToScreen(Point.Empty).X)-pgOpportunities.Padding.Horizontal-10));
                // A height of 0 in MaximumSize leaves height unlimited, so only width is
                // constrained.
                var availableLimit=new Size(width,0);
                oppQueryBar.MaximumSize=availableLimit;
                oppQueryFields.MaximumSize=oppQueryOptions.MaximumSize=oppQueryActions.MaximumSize=availableLimit; if(oppTedFilters!=null) oppTedFilters.MaximumSize=availableLimit; if(oppSamFilters!=null) oppSamFilters.MaximumSize=availableLimit; if(oppNationalFilters!=null) oppNationalFilters.MaximumSize=availableLimit;
                // Gathers the visible label-over-field boxes from the common query row and from
                // whichever market filter panels have been built.
                var filterRows=oppQueryFields.Controls.OfType<TableLayoutPanel>().Concat(oppTedFilters==null?Enumerable.Empty<TableLayoutPanel>():oppTedFilters.Controls.OfType<TableLayoutPanel>()).Concat(oppSamFilters==null?Enumerable.Empty<TableLayoutPanel>():oppSamFilters.Controls.OfType<TableLayoutPanel>()).Concat(oppNationalFilters==null?Enumerable.Empty<TableLayoutPanel>():oppNationalFilters.Controls.OfType<TableLayoutPanel>()).Where(box=>box.Visible).ToArray();
                // Takes the tallest label's preferred height at its wrap width plus its margin, or
                // 0 when there is no box.
                var labelHeight=filterRows.Select(box=>box.Controls.OfType<Label>().FirstOrDefault()).Where(label=>label!=null).Select(label=>label.GetPreferredSize(new Size(label.MaximumSize.Width,0)).Height+label.Margin.Vertical).DefaultIfEmpty(0).Max();
                // Giving every box the same fixed label row height keeps the fields aligned across
                // a row even when one label wraps to two lines.
                foreach(TableLayoutPanel box in filterRows)
                {
                    // Boxes made by OppField start with no RowStyles, so the first pass adds a
                    // fixed label row and an auto-sized field row, and later passes only update
                    // the height.
                    if(box.RowStyles.Count==0)
                    {
                        box.RowStyles.Add(new RowStyle(SizeType.Absolute,labelHeight));
                        box.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    }
                    else
                    {
                        box.RowStyles[0].SizeType=SizeType.Absolute;
                        box.RowStyles[0].Height=labelHeight;
                    }
                }
                // The search covers only direct children of the actions row, and the button is
                // shown only in the US market.
                var moreButton=oppQueryActions.Controls.Find("opportunitySamMoreFilters",false).FirstOrDefault();
                if(moreButton!=null) moreButton.Visible=OpportunityUs;
                oppQueryBar.PerformLayout();
                // The query bar is not auto-sized, so its height is the sum of the three rows'
                // preferred heights at the computed width plus their margins.
                var queryHeight=new[]{oppQueryFields,oppQueryOptions,oppQueryActions}.Sum(row=>row.GetPreferredSize(new Size(width,0)).Height+row.Margin.Vertical);
                if(oppQueryBar.Height!=queryHeight) oppQueryBar.Height=queryHeight;
                // The remaining sizing needs the bar inside the root table and the result controls
                // in place; otherwise layout ends after the query bar.
                if(!(oppQueryBar.Parent is TableLayoutPanel content)||oppResults==null||oppViews==null||oppStatus==null||oppSave==null) return;
                // Cell (0,0) of the root holds the top bar with the profile and source buttons.
                var findRow=content.GetControlFromPosition(0,0) as FlowLayoutPanel;
                var actionRow=oppSave.Parent as FlowLayoutPanel;
                if(findRow!=null) findRow.MaximumSize=availableLimit;
                if(actionRow!=null) actionRow.MaximumSize=availableLimit;
                oppStatus.MaximumSize=availableLimit;
                var splitter=oppResults.Parent==null?null:oppResults.Parent.Parent as SplitContainer;
                // Three lines of the results font plus 30; for example, a font height of 15 gives
                // 75.
                var readable=(int)Math.Ceiling(oppResults.Font.GetHeight()*3+30);
                var detailsMinimum=splitter==null?80:splitter.Panel2MinSize;
                // Example: 75 readable + 80 details + 2*15 for the tab strip + 12 gives 197.
                var tableMinimum=readable+detailsMinimum+(int)Math.Ceiling(oppViews.Font.GetHeight()*2)+12;
                // Index 2 is the alerts tab, whose market dashboard can need more room than the
                // results table.
                if(oppViews.SelectedIndex==2)
                {
                    // Picks the US, Europe or Brazil market panel by region; national mode is
                    // excluded just below.
                    var market=(OpportunityUs?oppUsMarketPanel:OpportunityEurope?oppEuropeMarketPanel:oppBrazilMarketPanel) as TableLayoutPanel;
                    if(!OpportunityNational&&market!=null)
                    {
                        var dashboardMinimum=readable+(int)Math.Ceiling(oppViews.Font.GetHeight()*2)+12;
                        foreach(Control child in market.Controls)
                        {
                            // List views are left out because the readable term already reserves
                            // their room.
                            if(child.Visible&&!(child is ListView)) dashboardMinimum+=child.GetPreferredSize(new Size(width,0)).Height+child.Margin.Vertical;
                        }
                        tableMinimum=Math.Max(tableMinimum,dashboardMinimum);
                    }
                }
                oppViews.MinimumSize=new Size(0,tableMinimum);
                // Starts from the views' minimum plus the page's vertical padding, then adds the
                // other root rows.
                var fixedStackMinimum=tableMinimum+pgOpportunities.Padding.Vertical;
                // Rows 0, 1, 3 and 4 are the top bar, query bar, notes panel and status; row 2 is
                // the view tabs, already counted in tableMinimum.
                foreach(var row in new[]{0,1,3,4})
                {
                    var control=content.GetControlFromPosition(0,row);
                    if(control!=null&&control.Visible) fixedStackMinimum+=control.GetPreferredSize(new Size(width,0)).Height+control.Margin.Vertical;
                }
                // When the window is shorter than the stack, the page scrolls instead of squeezing
                // the views below their minimum.
                pgOpportunities.AutoScroll=true;
                pgOpportunities.AutoScrollMinSize=new Size(0,fixedStackMinimum);
                // Re-lays out the alerts tab so its dashboard picks up the new minimum size.
                if(oppViews.SelectedIndex==2&&oppViews.SelectedTab!=null) oppViews.SelectedTab.PerformLayout();
            }
            finally { oppQueryLayout=false; }
        }

        private static string OT(string key){return OpportunityText.Get(key);}
        /// <summary>
        /// The page counts as usable only when it is not closing, the plan grants "opportunities"
        /// and the employee grants "data.read".
        /// </summary>
        private bool OpportunityAllowed{get{return !oppClosing&&PlanAccess.Has("opportunities")&&EmployeeAccess.Has("data.read");}}

        /// <summary>
        /// The buttons grow with their text down to an 80x28 minimum. UseMnemonic=false makes
        /// '&amp;' in captions show literally.
        /// </summary>
        private static Button OppButton(string name,EventHandler click){var b=new Button{Name=name,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,MinimumSize=new Size(80,28),Margin=new Padding(3),Padding=new Padding(5,2,5,2),UseMnemonic=false,FlatStyle=System.Windows.Forms.FlatStyle.System};b.Click+=click;return b;}
        /// <summary>
        /// Puts a wrapping label over the field in a fixed-width, one-column box, adds the box to
        /// parent and returns the field itself.
        /// </summary>
        private static Control OppField(FlowLayoutPanel parent,string label,Control field,int width){
            var box=new TableLayoutPanel{AutoSize=true,ColumnCount=1,RowCount=2,Width=width,Margin=new Padding(3,0,7,2)};
            box.Controls.Add(new Label{Text=label,AutoSize=true,UseMnemonic=false,MaximumSize=new Size(width,0)},0,0);
            field.Width=width; field.Dock=DockStyle.Top; box.Controls.Add(field,0,1); parent.Controls.Add(box); return field;
        }

        private void BuildOpportunities()
        {
            pgOpportunities=new System.Windows.Forms.TabPage{Name="opportunitiesPage",Padding=new Padding(8)};
            // The five root rows are, in order: top bar, query bar, views (taking all spare
            // height), notes panel and status line.
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5};
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var topBar=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
            oppProfileButton=OppButton("opportunityProfile",delegate{OpportunityEditProfile();});
            oppSources=OppButton("opportunitySources",delegate{OpportunityShowSources();});
            oppReload=OppButton("opportunityReload",delegate{OpportunityLoadSaved();});
            oppProfileSummary=new Label{AutoSize=true,MaximumSize=new Size(ReadableMinimumWidth,0),Margin=new Padding(8,8,5,5),UseMnemonic=false}; topBar.Controls.AddRange(new Control[]{oppProfileButton,oppSources,oppReload,oppProfileSummary}); root.Controls.Add(topBar,0,0);

            // AutoSize is off because OpportunityLayoutQuery sets this bar's height from its rows.
            oppQueryBar=new TableLayoutPanel{Name="opportunityQuery",Dock=DockStyle.Top,AutoSize=false,ColumnCount=1,RowCount=3,Margin=Padding.Empty};
            oppQueryBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            for(int i=0;i<3;i++) oppQueryBar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            oppQueryFields=OpportunityQueryRow("opportunityQueryFields",true);
            oppQueryOptions=OpportunityQueryRow("opportunityQueryOptions",true);
            oppQueryActions=OpportunityQueryRow("opportunityQueryActions",false);
            oppQueryBar.Controls.Add(oppQueryFields,0,0);
            oppQueryBar.Controls.Add(oppQueryOptions,0,1);
            oppQueryBar.Controls.Add(oppQueryActions,0,2);

            // The default search window runs from 30 days back to 30 days ahead.
            oppFrom=new DateTimePicker{Format=DateTimePickerFormat.Custom,CustomFormat="yyyy-MM-dd",Value=DateTime.Today.AddDays(-30)};
            oppTo=new DateTimePicker{Format=DateTimePickerFormat.Custom,CustomFormat="yyyy-MM-dd",Value=DateTime.Today.AddDays(30)};
            oppState=new TextBox{MaxLength=2};
            oppPages=new NumericUpDown{Minimum=1,Maximum=10,Value=3};
            OppField(oppQueryFields,OT("from"),oppFrom,ReadableFairResults);OppField(oppQueryFields,OT("to"),oppTo,140);OppField(oppQueryFields,OT("state"),oppState,155);OppField(oppQueryFields,OT("pages"),oppPages,95);
            oppSearch=OppButton("opportunitySearch",delegate{OpportunitySearch();});
            // Cancel sets oppCancelled and posts a message; it does not clear or change the
            // results on screen.
            oppCancel=OppButton("opportunityCancel",delegate{oppCancelled=true;OpportunityMessage("Cancelling; existing evidence remains unchanged.");});
            oppQueryActions.Controls.Add(oppSearch);oppQueryActions.Controls.Add(oppCancel);
            oppProfileOnly=new CheckBox{AutoSize=true,UseMnemonic=false};
            oppIncludeReview=new CheckBox{AutoSize=true,Checked=true,UseMnemonic=false};
            // Toggling these options re-renders the current results without a new search.
            oppProfileOnly.CheckedChanged+=delegate{OpportunityRender();};
            oppIncludeReview.CheckedChanged+=delegate{OpportunityRender();};
            oppQueryOptions.Controls.Add(oppProfileOnly);oppQueryOptions.Controls.Add(oppIncludeReview);
            root.Controls.Add(oppQueryBar,0,1);
            oppEligibility=new ComboBox{Name="opportunityEligibility",DropDownStyle=ComboBoxStyle.DropDownList,Width=235};
            oppEligibility.SelectedIndexChanged+=delegate{OpportunityRender();};
            var eligibilityBox=new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=false,Margin=new Padding(3),Padding=Padding.Empty};
            oppEligibilityLabel=new Label{AutoSize=true,UseMnemonic=false,Margin=new Padding(0,4,6,0)};eligibilityBox.Controls.Add(oppEligibilityLabel);eligibilityBox.Controls.Add(oppEligibility);
            oppQueryOptions.Controls.Add(eligibilityBox);
            // Both the query bar and the root trigger layout on resize; the reentrancy flag keeps
            // the nested calls from looping.
            oppQueryBar.SizeChanged+=delegate{OpportunityLayoutQuery();};
            root.SizeChanged+=delegate{OpportunityLayoutQuery();};

            oppViews=new TabControl{Dock=DockStyle.Fill};
            var results=new System.Windows.Forms.TabPage();
            var browserTab=new System.Windows.Forms.TabPage();
            var alertsTab=new System.Windows.Forms.TabPage();
            var saved=new System.Windows.Forms.TabPage();
            // The insertion order fixes the indexes used elsewhere: 0 results, 1 browser, 2
            // alerts, 3 saved.
            oppViews.TabPages.AddRange(new[]{results,browserTab,alertsTab,saved});
            var evidencePanel=new Panel{Dock=DockStyle.Fill};
            // FixedPanel=Panel2 keeps the details height steady when the window resizes. The 80
            // minimum matches the fallback used by the layout code.
            var bottom=new SplitContainer{Dock=DockStyle.Fill,Orientation=Orientation.Horizontal,FixedPanel=FixedPanel.Panel2,Panel2MinSize=80};
            oppResults=new ListView{Name="opportunityResults",Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,MultiSelect=false,HideSelection=false};
            // Notice gets 350 px, buyer 200 and every other column 160.
            foreach(var key in new[]{"resultBuyer","resultNotice","resultDeadline","resultActivity","resultProfileMatch","resultRequirements","resultSource"})oppResults.Columns.Add(key,OT(key),key=="resultNotice"?350:key=="resultBuyer"?200:160);
            oppDetails=new TextBox{Name="opportunityDetails",Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=System.Windows.Forms.ScrollBars.Both,WordWrap=true,BackColor=SystemColors.Window};
            bottom.Panel1.Controls.Add(oppResults);bottom.Panel2.Controls.Add(oppDetails);
            evidencePanel.Controls.Add(bottom);results.Controls.Add(evidencePanel);
            BuildOpportunityFirstStep();
            oppViews.SelectedIndexChanged+=delegate{
                OpportunityLayoutView();
                // The single evidence panel is moved into whichever non-alerts tab is selected,
                // since adding it to a new parent removes it from the old one.
                if(oppViews.SelectedIndex!=2){oppViews.SelectedTab.Controls.Add(evidencePanel);evidencePanel.Dock=DockStyle.Fill;}
                // During tour navigation a running national search is abandoned by raising the
                // cancel flag and bumping the generation. Notes, rendering and the per-market view
                // hooks are skipped.
                if(finderTourNavigating) {
                    if(OpportunityNational&&oppBusy){oppCancelled=true;oppGeneration++;}
                    OpportunityUpdateActions();
                    OpportunityApplyRegion();
                    return;
                }
                oppNotes.Clear();
                // The saved-evidence notice is shown only when OpportunityRefreshSaved reports
                // true.
                if(oppViews.SelectedIndex==3&&OpportunityRefreshSaved()) OpportunityMessage("Saved evidence · offline snapshots need a fresh official check before bidding.");
                OpportunityNationalViewChanged();OpportunityRender();OpportunityUpdateActions();OpportunityApplyRegion();OpportunityEuropeViewMessage();OpportunityUsViewChanged();
            };
            // The market builders fill the alerts tab, and the Europe and US ones also add
            // controls to the top bar, so they run after both exist.
            OpportunityBuildMarket(alertsTab);
            OpportunityBuildEurope(topBar,alertsTab);
            OpportunityBuildUs(topBar,alertsTab);
            OpportunityBuildNational(alertsTab);
            // Selection changes made by the tour do not redraw the details box.
            oppResults.SelectedIndexChanged+=delegate{if(!finderTourNavigating)OpportunityShowDetails();};
            oppResults.DoubleClick+=delegate{OpportunityVerify();};

            root.Controls.Add(oppViews,0,2);
            var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
            oppVerify=OppButton("opportunityVerify",delegate{OpportunityVerify();});
            oppOpen=OppButton("opportunityOpen",delegate{var selected=OpportunitySelected();if(selected!=null)OpportunityOpenUrl(selected.SourceUrl);});
            oppMatch=OppButton("opportunityMatch",delegate{OpportunityMatchParts();});
            oppSave=OppButton("opportunitySave",delegate{OpportunitySaveSelected();});
            oppExport=OppButton("opportunityExport",delegate{OpportunityExportResults();});
            oppDocuments=new System.Windows.Forms.ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=ContactListLimit,DropDownWidth=650,IntegralHeight=false,MaxDropDownItems=12,Margin=new Padding(4,5,4,4)};
            oppDocuments.SelectedIndexChanged+=delegate{OpportunityUpdateActions();};
            oppReadDocument=OppButton("opportunityDocument",delegate{OpportunityReadDocument();});
            buttons.Controls.AddRange(new Control[]{oppVerify,oppOpen,oppMatch,oppSave,oppExport,oppDocuments,oppReadDocument});
            var notesPanel=new TableLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,ColumnCount=1};
            notesPanel.Controls.Add(buttons,0,0);
            oppNotesLabel=new Label{Text=OT("notes"),AutoSize=true,UseMnemonic=false};notesPanel.Controls.Add(oppNotesLabel,0,1);
            oppNotes=new TextBox{Dock=DockStyle.Fill,Multiline=true,Height=42,MaxLength=8000,ScrollBars=System.Windows.Forms.ScrollBars.Vertical};
            notesPanel.Controls.Add(oppNotes,0,2);root.Controls.Add(notesPanel,0,3);
            oppStatus=new Label{AutoSize=true,Dock=DockStyle.Fill,MaximumSize=new Size(1600,0),Padding=new Padding(4),UseMnemonic=false};
            root.Controls.Add(oppStatus,0,4);
            root.Resize+=delegate{OpportunityLayoutQuery();};
            pgOpportunities.Controls.Add(root);
            mainTabs.TabPages.Add(pgOpportunities);
            // The profile loads when the tab is selected, with oppLoading set first so repeated
            // tab switches do not start another load.
            mainTabs.SelectedIndexChanged+=delegate{if(!finderTourNavigating&&mainTabs.SelectedTab==pgOpportunities&&!oppLoading&&OpportunityAllowed){oppLoading=true;OpportunityLoadProfile();}};
            // The access change is posted to the UI thread with BeginInvoke. It is skipped once
            // the form is disposing or has no handle, and an InvalidOperationException from a
            // handle lost after the check is ignored.
            oppAccessHandler=delegate{
                if(IsDisposed||Disposing||!IsHandleCreated) return;
                try{BeginInvoke((Action)OpportunityAccessChanged);}catch(InvalidOperationException){}
            };
            // oppHadAccess records the starting state that the timer compares against.
            PlanAccess.Changed+=oppAccessHandler;EmployeeAccess.Changed+=oppAccessHandler;oppHadAccess=OpportunityAllowed;
            // Every second the timer checks whether access differs from the last known state,
            // which catches changes no event reported.
            oppAccessTimer=new System.Windows.Forms.Timer{Interval=1000};oppAccessTimer.Tick+=delegate{if(oppHadAccess!=OpportunityAllowed) OpportunityAccessChanged();};oppAccessTimer.Start();
            // Shutdown is hooked to both closing and disposal, so it can run twice.
            FormClosed+=delegate{OpportunityShutdown();};Disposed+=delegate{OpportunityShutdown();};
            // Language is applied before the ready message so the status and labels use the
            // current texts.
            ApplyOpportunityLanguage();OpportunityMessage(OT("ready"));OpportunityUpdateActions();
        }
    }
}
