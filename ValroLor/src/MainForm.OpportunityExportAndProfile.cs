/*
 * Handles saved evidence, the import-market view, Excel export, the sources text and the
 * business-profile editor for the opportunity features. Most entry points return early unless
 * OpportunityAllowed holds and, where checked, oppBusy is false. Each call opens an
 * OpportunityStore on ims.Folder and disposes it when done. Market rows come either from a Comex
 * Stat download or local CSV into oppMarketReport, or from the store into oppSavedMarket and
 * oppSavedMarketReports; oppShowSavedMarket picks which list the market view renders and export
 * reads. The profile dialog writes an OpportunityProfile back to the store, and
 * OpportunitySearchSettings packs the filter controls into one pipe-joined string kept with that
 * profile.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ValroLor {
public partial class MainForm : Form {
  /// <summary>
  /// Needs the saved tab (index 3) to be showing. If another tab is selected, the first call only
  /// switches tabs and returns without loading, so a second call actually refreshes. The evidence
  /// message appears only when OpportunityRefreshSaved returns true; the national region shows its
  /// own message instead.
  /// </summary>
  void OpportunityLoadSaved() {
    if(!OpportunityAllowed || oppBusy) return;
    if(oppViews.SelectedIndex!=3) { oppViews.SelectedIndex=3; return; }
    bool fresh=OpportunityRefreshSaved(); OpportunityRender();
    if(fresh) { if(OpportunityNational) OpportunityNationalViewMessage(); else OpportunityMessage("Saved evidence · offline snapshots need a fresh official check before bidding."); }
  }
  void OpportunityOpenUrl(string value) {
    if(!OpportunityAllowed) return;
    // Only absolute https URIs with no user-info part are opened; anything else, including http
    // links or an unparsable string, is ignored without a message.
    Uri uri; if(!Uri.TryCreate(value,UriKind.Absolute,out uri) || uri.Scheme!=Uri.UriSchemeHttps || !String.IsNullOrEmpty(uri.UserInfo)) return;
    // Process.Start gives the absolute URI to the shell. Any launch failure becomes a status
    // message rather than an exception.
    try { Process.Start(uri.AbsoluteUri); } catch(Exception e) { OpportunityMessage(e.Message); }
  }
  void OpportunityLoadMarket(bool local) {
    if(!OpportunityAllowed || oppBusy) return;
    // The query is read from the controls here, on the UI thread, before background work starts.
    // Edits made while the work runs do not change it.
    var query=new ComexQuery { Year=(int)oppYear.Value, FromMonth=(int)oppMonthFrom.Value, ToMonth=(int)oppMonthTo.Value, NcmPrefix=oppNcm.Text.Trim(), PartnerCode=oppPartner.Text.Trim() };
    string file=null;
    // In local mode the user must pick an existing CSV. OpportunityAllowed is checked again after
    // the modal dialog closes, because access can change while the dialog is open; cancelling
    // returns with no work started.
    if(local) using(var open=new OpenFileDialog { Filter="Official Comex Stat import CSV (*.csv)|*.csv", CheckFileExists=true }) { if(open.ShowDialog(this)!=DialogResult.OK || !OpportunityAllowed) return; file=open.FileName; }
    // The work delegate returns the report, and the completion delegate casts it back to
    // ComexReport. With no file chosen the data is downloaded; otherwise the chosen CSV is parsed
    // with the same query and the same cancel and progress callbacks.
    OpportunityWork("Comex Stat · streaming selected import context…", delegate(Func<bool> cancel, Action<string> progress) {
      if(file==null) return new ComexStatClient().Download(query,cancel,progress);
      // UTF-8 is the default, but the true flag lets a byte-order mark at the start of the file
      // choose the encoding.
      using(var reader=new StreamReader(file,Encoding.UTF8,true)) return new ComexStatClient().ReadCsv(reader,query,cancel,progress);
    }, delegate(object value) { oppMarketReport=(ComexReport)value; oppShowSavedMarket=false; OpportunityRenderMarket(); OpportunityMessage(oppMarketReport.Summary); });
  }
  void OpportunityLoadSavedMarket() {
    if(!OpportunityAllowed || oppBusy) return;
    // RequireRead and store failures throw and end up as the status message, leaving the previous
    // saved lists unchanged. The store is disposed before the fields are assigned. The view then
    // switches to the market tab (index 2) in saved mode, and the counts in the message cover all
    // loaded rows, even though rendering caps at 5,000.
    try { OpportunityAccess.RequireRead(); List<ComexObservation> rows; List<ComexReport> reports; using(var store=new OpportunityStore(ims.Folder)) { rows=store.LoadMarkets(); reports=store.LoadMarketReports(); } oppSavedMarket=rows; oppSavedMarketReports=reports; oppShowSavedMarket=true; oppViews.SelectedIndex=2; OpportunityRenderMarket(); OpportunityMessage(OT("savedMarketMode")+" · "+rows.Count.ToString(CultureInfo.InvariantCulture)+" observations; "+reports.Count.ToString(CultureInfo.InvariantCulture)+" retained query scopes. Up to 5,000 observations shown. Source revisions and local-origin qualifications remain separate."); } catch(Exception e) { OpportunityMessage(e.Message); }
  }
  /// <summary>
  /// Dispatches by region in this order: national, US, Europe. Only the remaining Brazil case fills
  /// oppMarketResults, and it also returns when that list control does not exist yet.
  /// </summary>
  void OpportunityRenderMarket() {
    if(OpportunityNational) { OpportunityNationalViewMessage(); return; }
    if(OpportunityUs) { OpportunityRenderCensus(); return; }
    if(OpportunityEurope) { OpportunityRenderEurostat(); return; }
    if(!OpportunityAllowed || oppMarketResults==null) return;
    oppMarketMode.Text=OT(oppShowSavedMarket?"savedMarketMode":"currentMarketMode");
    // BeginUpdate pauses redrawing during the bulk refill. The finally block makes sure EndUpdate
    // runs even if building an item throws.
    oppMarketResults.BeginUpdate();
    try {
    oppMarketResults.Items.Clear();
    // Saved mode shows oppSavedMarket. Current mode shows the report's observations, or an empty
    // list when nothing has been loaded.
    var rows=oppShowSavedMarket ? oppSavedMarket : (oppMarketReport==null ? new List<ComexObservation>() : oppMarketReport.Observations);
    // At most the first 5,000 observations are listed. The period column pads the month, so year
    // 2023 month 3 shows as "2023-03". Each item's Tag holds its observation, which is how export
    // gets back exactly the displayed rows.
    foreach(var row in rows.Take(5000)) { var item=new ListViewItem(new string[] { row.Year.ToString(CultureInfo.InvariantCulture)+"-"+row.Month.ToString("00"),row.Ncm,row.UnitCode,row.PartnerCode,row.Quantity.ToString(CultureInfo.InvariantCulture),row.NetKg.ToString("N2",CultureInfo.InvariantCulture),row.FobUsd.ToString("N2",CultureInfo.InvariantCulture),row.FreightUsd.ToString("N2",CultureInfo.InvariantCulture),row.InsuranceUsd.ToString("N2",CultureInfo.InvariantCulture),row.Revision }); item.Tag=row; oppMarketResults.Items.Add(item); }
    } finally { oppMarketResults.EndUpdate(); }
    OpportunityUpdateActions();
  }
  void OpportunitySaveMarket() {
    // Only a freshly loaded current report can be saved. The saved view and an empty report both
    // return silently.
    if(!OpportunityAllowed || oppBusy || oppShowSavedMarket || oppMarketReport==null) return;
    try { OpportunityAccess.RequireWrite(); using(var store=new OpportunityStore(ims.Folder)) store.SaveMarket(oppMarketReport); OpportunityMessage("Import-market snapshot saved. It remains separate from procurement and total demand."); } catch(Exception e) { OpportunityMessage(e.Message); }
  }
  /// <summary>
  /// RequireRead throws when reading is not permitted, and callers catch this. Non-Brazil regions
  /// use their own exporters; the rest of the method builds the Brazil workbook from what the list
  /// views currently display.
  /// </summary>
  byte[] OpportunityExportBytes() {
    OpportunityAccess.RequireRead();
    if(OpportunityNational) return OpportunityExportNationalBytes();
    if(OpportunityUs) return OpportunityExportUsBytes();
    if(OpportunityEurope) return OpportunityExportEuropeBytes();
    // Tab index 2 is the market view and index 3 is saved evidence. Any other tab is treated as
    // the live notice search.
    bool market=oppViews.SelectedIndex==2, saved=oppViews.SelectedIndex==3;
    // Notices come from the list items' Tags, so the export holds only what is on screen. Items
    // whose Tag is not an OpportunityNotice are dropped.
    var notices=market ? new List<OpportunityNotice>() : oppResults.Items.Cast<ListViewItem>().Select(r=>r.Tag as OpportunityNotice).Where(n=>n!=null).ToList();
    var rows=market ? oppMarketResults.Items.Cast<ListViewItem>().Select(r=>r.Tag as ComexObservation).Where(r=>r!=null).ToList() : new List<ComexObservation>();
    // The last query and coverage report are attached only for the live notice view. A market
    // export carries either the single current report or the list of saved report scopes,
    // depending on oppShowSavedMarket, so the two kinds are never mixed.
    var context=new OpportunityExportContext { View=oppViews.SelectedTab.Text, DisplayFilters=market ? OT(oppShowSavedMarket?"savedMarketMode":"currentMarketMode") : "Only profile matches: "+oppProfileOnly.Checked+"; include deadline/status needing review: "+oppIncludeReview.Checked+"; bid requirements: "+oppEligibility.Text, SavedView=saved, SavedMarketView=market && oppShowSavedMarket, Query=saved || market ? null : oppLastQuery, Coverage=saved || market ? null : oppLastReport, MarketReport=market && !oppShowSavedMarket ? oppMarketReport : null, MarketReports=market && oppShowSavedMarket ? oppSavedMarketReports : new List<ComexReport>() };
    // Stored notes are loaded for every exported notice. If a notice id appears twice, the later
    // assignment wins.
    using(var store=new OpportunityStore(ims.Folder)) foreach(var notice in notices) context.Notes[notice.Id]=store.Notes(notice.Id);
    // For the selected notice, the note editor's text replaces the stored note, so unsaved edits
    // also reach the workbook.
    var selected=OpportunitySelected(); if(!market && selected!=null && notices.Contains(selected)) context.Notes[selected.Id]=oppNotes.Text;
    return OpportunityExport.Build(notices,oppProfile,rows,oppCatalog,context);
  }
  void OpportunityExportResults() {
    if(!OpportunityAllowed || oppBusy) return;
    try {
      // Write access is checked before the dialog, after it closes, and again after the bytes are
      // built. This means access lost while the dialog is open or during building stops the export
      // before anything is written to disk.
      OpportunityAccess.RequireWrite();
      using(var save=new SaveFileDialog { Filter="Excel workbook (*.xlsx)|*.xlsx", DefaultExt="xlsx", AddExtension=true, FileName=OpportunityNational ? "Contoso-national-tenders.xlsx" : OpportunityUs ? "Contoso-US-opportunities.xlsx" : OpportunityEurope ? "Contoso-Europe-opportunities.xlsx" : "Contoso-Brazil-opportunities.xlsx", OverwritePrompt=true }) {
        if(save.ShowDialog(this)!=DialogResult.OK) return;
        OpportunityAccess.RequireWrite();
        // The file name must end in .xlsx, compared without regard to case. Otherwise an exception
        // is thrown, and it is caught below and shown as the message.
        if(!String.Equals(Path.GetExtension(save.FileName),".xlsx",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Choose an .xlsx file.");
        var data=OpportunityExportBytes();
        OpportunityAccess.RequireWrite();
        // WriteAllBytes replaces any existing file. OverwritePrompt in the dialog has already
        // asked the user to confirm that.
        File.WriteAllBytes(save.FileName,data);
        OpportunityMessage("Excel exported with displayed records, notes, source dates, query coverage and assessment qualifications.");
      }
    } catch(Exception e) { OpportunityMessage(e.Message); }
  }
  /// <summary>
  /// Shows one fixed, read-only text describing each data source and its limits. The national
  /// reference text is placed before the US, Europe and Brazil sections.
  /// </summary>
  void OpportunityShowSources() {
    if(!OpportunityAllowed) return;
    OpportunityShowText(OT("sources"), OpportunityNationalSourceReference()+"\r\n"+"UNITED STATES — SAM / CENSUS / DIBBS\r\nSAM public search: bounded two-request default, maximum six; title-only filter. Current competition, active/receipt/archive/amendment evidence and complete official documents need manual review. No automatic description reader. Awards are historical. Keys are protected for this Windows user; blank preserves, explicit Clear removes; no automatic import or automatic saves.\r\nCensus monthly national imports: one exact HS6/HTS10, one origin Schedule C/world partner, GEN/CON and <=12 months/year. Whole USD customs/CIF/charges separate; HS6 quantities unavailable; flags and missing values retained. Current and exact saved scopes never merge.\r\nThis product uses the Census Bureau Data API but is not endorsed or certified by the Census Bureau.\r\nDIBBS https://www.dibbs.bsm.dla.mil/ is manual official research only. Copy supplied research fields and open homepage explicitly; no automatic consent, search, result count, NSN association or deadline claim.\r\n\r\n"+
      "EUROPE — TED / EUROSTAT\r\n\r\nTED: https://api.ted.europa.eu/v3/notices/search\r\nBounded official API queries; competition and historical result notices remain separate. Publication, procedure and amendment identities are evidence, never machine counts. API detail refresh does not establish superseding/current status or complete document verification. Flat lot/deadline arrays have unknown associations unless explicitly resolved. Review multilingual original fields and complete official documents manually. XML may require human verification and is not automatically read.\r\n\r\nEurostat: https://ec.europa.eu/eurostat/api/comext/dissemination/statistics/1.0/data/DS-045409\r\nOne exact HS6/CN8 product, one partner, one year and one reporter or 27 individual EU members. EUR/CIF, 100 kg and supplementary quantities stay separate. Missing values stay unavailable; source flags, annual classification context and per-reporter coverage remain explicit. WORLD includes intra-EU trade; member imports do not represent the EU external-import market, domestic demand or brand share. Saved snapshots load one exact selected scope; overlapping scopes never merge. No automatic saves.\r\n\r\n"+
      "BRAZIL — PNCP / COMEX STAT\r\n\r\nPNCP: https://pncp.gov.br/api/consulta/swagger-ui/index.html\r\nOpen proposals and historical signed contracts are separate queries. A search inspects only the selected number of pages (50 notices/page), then matches available text locally. Results are partial; no national coverage percentage is implied. Verify official items and documents before relying on a match. Original timestamps may omit a timezone. Do not assume an open feed record meets your bid requirements.\r\n\r\nComex Stat / MDIC: https://www.gov.br/mdic/pt-br/assuntos/comercio-exterior/estatisticas/base-de-dados-bruta\r\nImport CSVs use NCM and statistical unit/country dictionaries. The annual download is streamed, filtered and aggregated; cancellation saves nothing. Monetary values are USD FOB, freight and insurance separately. Quantities may be kg or another statistical unit; no brand/model share is inferred. Data revisions and partial years remain explicit.\r\n\r\nHistorical awards/maintenance commitments identify evidence, not current purchase intention or delivered machines. Source URLs and retrieval dates are retained in saved results and Excel. Profiles and saved evidence stay in a separate local Opportunities database; existing business records/catalogues are not rewritten.\r\n\r\nCalibrated total-market forecasts and alerts are planned later. macOS/Linux support is a separate future release.");
  }
  void OpportunityShowText(string title,string text) {
    // The window is a modal child sized to hold long text, and the using block disposes it when
    // ShowDialog returns.
    using(var owner=new Form { Text=title, Icon=Icon, Font=Font, Width=850, Height=650, MinimumSize=new Size(600,400), StartPosition=FormStartPosition.CenterParent }) {
      owner.Controls.Add(new TextBox { Dock=DockStyle.Fill, Multiline=true, ReadOnly=true, ScrollBars=ScrollBars.Both, Text=text, BackColor=SystemColors.Window });
      // The callback given to ObservePlanDialog closes the window once OpportunityAllowed turns
      // false, so the text does not stay open after access is lost.
      ObservePlanDialog(owner,delegate() { if(!OpportunityAllowed) owner.Close(); }); owner.ShowDialog(this);
    }
  }
  void OpportunityEditProfile() {
    // Requires the data.write permission as well as the usual access and idle checks. Without it
    // the editor does not open.
    if(!OpportunityAllowed || oppBusy || !EmployeeAccess.Has("data.write")) return;
    using(var form=new Form { Text=OT("profile"), Icon=Icon, Font=Font, Width=850, Height=740, MinimumSize=new Size(650,480), StartPosition=FormStartPosition.CenterParent }) {
      var outer=new Panel { Dock=DockStyle.Fill, AutoScroll=true, Padding=new Padding(12) };
      var table=new TableLayoutPanel { Dock=DockStyle.Top, AutoSize=true, ColumnCount=2 }; table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,35)); table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,65));
      // Labels, values and fields are matched by index, so the order must stay the same in all
      // three. Index 7 (certificates) gets the tallest box and a 6000-character limit. Indexes 2
      // and above are multiline, and the first two are single-line at 1500 characters.
      var labels=new[] { "Business / profile name","Company country (ISO)","Brands sold (comma or line separated)","Product categories (English or Portuguese)","Delivery / service markets (ISO codes)","Genuine parts capability (genuine / aftermarket / both / unknown)","OEM authorization (yes / no / unknown)\nSelf-reported; official proof still required.","Certificates / registrations and expiry dates\nKeep document proof; unknown is not a pass.","Part references (Brand:reference)\nExample: Cummins:3800745" };
      // With no profile loaded yet, a fresh one is edited. The filters button below changes this
      // same object p.
      var p=oppProfile ?? new OpportunityProfile();
      var values=new[] { p.Name,p.Country,p.Brands,p.Categories,p.Markets,p.GenuineCapability,p.OemAuthorization,p.Certificates,p.References };
      var fields=new TextBox[labels.Length];
      for(int i=0;i<labels.Length;i++) {
        var field=new TextBox { Dock=DockStyle.Fill, Text=values[i] ?? "", Multiline=i>=2, Height=i==7 ? 95 : (i>=2 ? 55 : 28), ScrollBars=i>=2 ? ScrollBars.Vertical : ScrollBars.None, MaxLength=i==7 ? 6000 : 1500, Margin=new Padding(4,5,4,10) };
        fields[i]=field; table.Controls.Add(new Label { Text=labels[i], AutoSize=true, MaximumSize=new Size(260,0), UseMnemonic=false, Margin=new Padding(4,8,8,10) },0,i); table.Controls.Add(field,1,i);
      }
      // The error label shows failures from both save buttons inside the dialog, in addition to
      // the main status message.
      var errorLabel=TextAccessController.Content(new Label { AutoSize=true, ForeColor=Color.Maroon, MaximumSize=new Size(720,0), UseMnemonic=false });
      table.Controls.Add(errorLabel,0,labels.Length); table.SetColumnSpan(errorLabel,2); outer.Controls.Add(table);
      // RightToLeft flow places the first control added at the right edge, so Close appears
      // rightmost and Save sits to its left.
      var buttons=new FlowLayoutPanel { Dock=DockStyle.Bottom, AutoSize=true, FlowDirection=FlowDirection.RightToLeft, Padding=new Padding(8) };
      var close=OppButton("profileClose", delegate(object sender,EventArgs args) { form.Close(); }); close.Text="Close";
      var save=OppButton("profileSave", delegate(object sender,EventArgs args) {
        try {
          OpportunityAccess.RequireWrite();
          // A new profile keeps the old Version and SearchSettings, and every field comes from the
          // trimmed text boxes. Country and market codes are upper-cased with the invariant
          // culture, so "br, us" is saved as "BR, US".
          var updated=new OpportunityProfile { Version=p.Version, Name=fields[0].Text.Trim(), Country=fields[1].Text.Trim().ToUpperInvariant(), Brands=fields[2].Text.Trim(), Categories=fields[3].Text.Trim(), Markets=fields[4].Text.Trim().ToUpperInvariant(), GenuineCapability=fields[5].Text.Trim(), OemAuthorization=fields[6].Text.Trim(), Certificates=fields[7].Text.Trim(), References=fields[8].Text.Trim(), SearchSettings=p.SearchSettings };
          using(var store=new OpportunityStore(ims.Folder)) store.SaveProfile(updated);
          // If access was lost while saving, the dialog closes without updating oppProfile or the
          // views.
          if(!OpportunityAllowed) { form.Close(); return; }
          // Profile-only matching is switched on when brands, categories or references are
          // non-empty, and off when all three are blank. The message shows the Version held by the
          // profile after SaveProfile returns.
          oppProfile=updated; oppProfileOnly.Checked=updated.Brands.Length>0 || updated.Categories.Length>0 || updated.References.Length>0; OpportunityProfileSummary(); OpportunityRender(); OpportunityMessage("Business profile saved. Matches and bid requirements use profile v"+updated.Version.ToString(CultureInfo.InvariantCulture)+"; unknown requirements still need review."); form.Close();
        } catch(Exception e) { errorLabel.Text=e.Message; OpportunityMessage(e.Message); }
      }); save.Text="Save profile";
      buttons.Controls.Add(close); buttons.Controls.Add(save);
      var filters=OppButton("profileSaveSearch", delegate(object sender,EventArgs args) {
        // Saves the original profile p with a freshly packed filter string. Text edited in the
        // form but not yet saved is not included, because p's other fields are kept as they are.
        try { OpportunityAccess.RequireWrite(); p.SearchSettings=OpportunitySearchSettings(); using(var store=new OpportunityStore(ims.Folder)) store.SaveProfile(p); oppProfile=p; OpportunityProfileSummary(); OpportunityMessage("Search filters saved with profile v"+p.Version.ToString(CultureInfo.InvariantCulture)+"."); } catch(Exception e) { errorLabel.Text=e.Message; OpportunityMessage(e.Message); }
      });
      filters.Text="Save current search filters"; buttons.Controls.Add(filters);
      form.Controls.Add(outer); form.Controls.Add(buttons);
      // Each time the dialog is observed, both save buttons are enabled only while access and
      // data.write hold, and the form closes once access is lost.
      ObservePlanDialog(form,delegate() { save.Enabled=filters.Enabled=OpportunityAllowed && EmployeeAccess.Has("data.write"); if(!OpportunityAllowed) form.Close(); }); form.ShowDialog(this);
    }
  }
  string OpportunitySearchSettings() {
    // A missing region selection (-1) is treated as region 0, which is Brazil. The current date
    // pickers are stored into that region's slot first, so the packed dates include edits not yet
    // kept elsewhere.
    int region=Math.Max(0,oppRegion.SelectedIndex); oppRegionFrom[region]=oppFrom.Value.Date; oppRegionTo[region]=oppTo.Value.Date; bool brazil=region==0,europe=region==1,us=region==2;
    // Free text goes through Uri.EscapeDataString, so a "|" typed by the user cannot break the
    // field split. "EU1" and "US1" mark the start of the Europe and US sections. For the active
    // region the live checkbox and eligibility values are written; other regions write their
    // remembered values. Region 3 writes oppNationalLegacyPages instead of the pages control. The
    // national settings string is appended directly, with no separator added here.
    return String.Join("|",new[] { oppRegionFrom[0].ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),oppRegionTo[0].ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),Uri.EscapeDataString(oppState.Text),((region==3 ? oppNationalLegacyPages : (int)oppPages.Value)).ToString(CultureInfo.InvariantCulture),oppYear.Value.ToString(CultureInfo.InvariantCulture),oppMonthFrom.Value.ToString(CultureInfo.InvariantCulture),oppMonthTo.Value.ToString(CultureInfo.InvariantCulture),Uri.EscapeDataString(oppNcm.Text),Uri.EscapeDataString(oppPartner.Text),(brazil?oppProfileOnly.Checked:oppBrazilProfileOnly)?"1":"0",Math.Max(0,brazil?oppEligibility.SelectedIndex:oppBrazilEligibility).ToString(CultureInfo.InvariantCulture),(brazil?oppIncludeReview.Checked:oppBrazilIncludeReview)?"1":"0","EU1",europe?"1":"0",Uri.EscapeDataString(oppTedCountry.Text),Uri.EscapeDataString(oppTedKeywords.Text),Uri.EscapeDataString(oppTedCategory.Text),oppEuroYear.Value.ToString(CultureInfo.InvariantCulture),oppEuroFrom.Value.ToString(CultureInfo.InvariantCulture),oppEuroTo.Value.ToString(CultureInfo.InvariantCulture),Uri.EscapeDataString(oppEuroReporter.Text),Uri.EscapeDataString(oppEuroProduct.Text),Uri.EscapeDataString(oppEuroPartner.Text),oppTedPages.Value.ToString(CultureInfo.InvariantCulture),(europe?oppProfileOnly.Checked:oppEuropeProfileOnly)?"1":"0",(europe?oppIncludeReview.Checked:oppEuropeIncludeReview)?"1":"0",Math.Max(0,europe?oppEligibility.SelectedIndex:oppEuropeEligibility).ToString(CultureInfo.InvariantCulture),"US1",region.ToString(CultureInfo.InvariantCulture),oppRegionFrom[2].ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),oppRegionTo[2].ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),Uri.EscapeDataString(oppSamTypes.Text),Uri.EscapeDataString(oppSamTitle.Text),Uri.EscapeDataString(oppSamState.Text),Uri.EscapeDataString(oppSamPsc.Text),Uri.EscapeDataString(oppSamNaics.Text),Uri.EscapeDataString(oppSamSolnum.Text),oppSamRequests.Value.ToString(CultureInfo.InvariantCulture),oppSamPages.Value.ToString(CultureInfo.InvariantCulture),oppCensusYear.Value.ToString(CultureInfo.InvariantCulture),oppCensusFrom.Value.ToString(CultureInfo.InvariantCulture),oppCensusTo.Value.ToString(CultureInfo.InvariantCulture),Uri.EscapeDataString(oppCensusProduct.Text),Uri.EscapeDataString(OpportunityCensusPartnerCode()),Uri.EscapeDataString(oppCensusFlow.Text),(us?oppProfileOnly.Checked:oppUsProfileOnly)?"1":"0",(us?oppIncludeReview.Checked:oppUsIncludeReview)?"1":"0",Math.Max(0,us?oppEligibility.SelectedIndex:oppUsEligibility).ToString(CultureInfo.InvariantCulture),oppRegionFrom[0].ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),oppRegionTo[0].ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),oppRegionFrom[1].ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),oppRegionTo[1].ToString("yyyy-MM-dd",CultureInfo.InvariantCulture) })+OpportunityNationalSearchSettings();
  }
  // Malformed saved filters mean defaults.
  static int OpportunitySettingIndex(string text) { int value; return Int32.TryParse(text,NumberStyles.Integer,CultureInfo.InvariantCulture,out value) && value>=0 && value<4 ? value : 0; }
  /// <summary>
  /// Accepts only integer text. A value outside the control's range is clamped, so "99" on a
  /// control with maximum 12 sets 12. Text that does not parse leaves the control as it was.
  /// </summary>
  static void OpportunitySettingNumber(NumericUpDown control,string text) { decimal value; if(Decimal.TryParse(text,NumberStyles.Integer,CultureInfo.InvariantCulture,out value)) control.Value=Math.Max(control.Minimum,Math.Min(control.Maximum,value)); }
  /// <summary>
  /// Accepts only exact yyyy-MM-dd text with a year from 1753 to 9998, which is within the range
  /// DateTimePicker accepts. Anything else, such as "2024-1-5" or year 1700, returns the fallback.
  /// </summary>
  static DateTime OpportunitySettingDate(string text,DateTime fallback) { DateTime value; return DateTime.TryParseExact(text,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out value) && value.Year>=1753 && value.Year<=9998 ? value : fallback; }
}
}
