/*
 * Turns the finder's hidden detail text into a navigable view, and adds an inventory-check button
 * and saved recent searches to the parts finder. Each refresh parses the `details` text into
 * headed sections listed in a combo box. When a record is attached, a leading references section
 * shows related numbers in a grid whose resolved entries can open the matching part. The inventory
 * button's state follows access, tab and selection, and its dialog gets a loader built from
 * whatever is selected or typed. Recent searches are held by a timer and written to a store file
 * chosen per folder, actor and trial mode; `finderWritingDetail` and `finderFillingSections` stop
 * the code's own changes from re-triggering handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
using System.Linq;
using System.Text;

namespace ValroLor {
 public partial class MainForm : Form {
  /// <summary>
  /// Builds the detail surface in front of `details`, which is hidden but still holds the text and
  /// is still parsed on each refresh.
  /// </summary>
  void BuildStructuredFinderDetails(TabPage page) {
   FinderDetailsText.Register();
   finderDetailSurface=new Panel{Name="finderDetailSurface",Dock=DockStyle.Fill};
   finderDetailTitle=new Label{Name="finderDetailTitle",Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(5,4,5,3)};
   var titleFont=new Font(finderDetailTitle.Font,FontStyle.Bold);
   finderDetailTitle.Font=titleFont;
   // The bold font is created here, so it is disposed together with the label that uses it.
   finderDetailTitle.Disposed+=(s,e)=>titleFont.Dispose();
   var buttons=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,WrapContents=true,Padding=new Padding(2)};
   finderDetailSections=new ComboBox{Name="finderDetailSections",Width=188,DropDownStyle=ComboBoxStyle.DropDownList};
   finderDetailCopyNumber=FinderButton("detailCopyNumber");finderDetailCopyAll=FinderButton("detailCopyAll");finderDetailHelp=FinderButton("detailHelp");
   buttons.Controls.AddRange(new Control[]{finderDetailSections,finderDetailCopyNumber,finderDetailCopyAll,finderDetailHelp});
   BuildVaultPaging(buttons);
   finderHelpText=new Label{Name="finderDetailHelpText",Dock=DockStyle.Top,AutoSize=true,Visible=false,Padding=new Padding(5)};
   finderSectionText=new TextBox{Name="finderSectionText",Dock=DockStyle.Fill,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,WordWrap=true,BorderStyle=BorderStyle.None,Font=details.Font};
   finderReferenceGrid=new DataGridView{Name="finderDetailReferences",Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToResizeRows=false,RowHeadersVisible=false,MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.DisplayedCellsExceptHeaders,BackgroundColor=SystemColors.Window,BorderStyle=BorderStyle.None,ClipboardCopyMode=DataGridViewClipboardCopyMode.Disable,EditMode=DataGridViewEditMode.EditProgrammatically};
   foreach(var name in new[]{"detailBrand","detailNumber","detailRelation"})finderReferenceGrid.Columns.Add(new DataGridViewTextBoxColumn{Name=name,SortMode=DataGridViewColumnSortMode.NotSortable,FillWeight=name=="detailRelation"?48:26,MinimumWidth=45});
   finderReferenceGrid.DefaultCellStyle.WrapMode=DataGridViewTriState.True;
   // The text box and the grid fill the same panel; `ShowFinderDetailSection` makes exactly one of
   // them visible.
   var panel=new Panel{Dock=DockStyle.Fill,Padding=new Padding(5)};panel.Controls.Add(finderSectionText);panel.Controls.Add(finderReferenceGrid);
   // Docking is laid out from the last-added control back, so the title sits at the top, then the
   // buttons, then the help text, and the panel fills what remains.
   finderDetailSurface.Controls.Add(panel);finderDetailSurface.Controls.Add(finderHelpText);finderDetailSurface.Controls.Add(buttons);finderDetailSurface.Controls.Add(finderDetailTitle);
   page.Controls.Add(finderDetailSurface);finderDetailSurface.BringToFront();details.TabStop=false;details.Visible=false;
   // A zero maximum height with a capped width makes the auto-sized labels wrap; the width never
   // drops below 100 pixels.
   finderDetailSurface.Resize+=(s,e)=>finderDetailTitle.MaximumSize=finderHelpText.MaximumSize=new Size(Math.Max(100,finderDetailSurface.ClientSize.Width-10),0);
   // Ignores selection changes made while the combo box is being refilled, which would otherwise
   // redraw the section once per item.
   finderDetailSections.SelectedIndexChanged+=(s,e)=>{if(!finderFillingSections)ShowFinderDetailSection();};
   finderDetailHelp.Click+=(s,e)=>finderHelpText.Visible=!finderHelpText.Visible;
   finderDetailCopyNumber.Click+=(s,e)=>CopyFinderDetail(false);finderDetailCopyAll.Click+=(s,e)=>CopyFinderDetail(true);
   // Column 1 holds the number; clicks on unresolved rows are rejected later by
   // `OpenFinderDetailReference`.
   finderReferenceGrid.CellContentClick+=(sender,e)=>{if(e.ColumnIndex==1)OpenFinderDetailReference(e.RowIndex);};
   finderReferenceGrid.KeyDown+=(sender,e)=>{if(e.KeyCode==Keys.Return&&finderReferenceGrid.CurrentRow!=null){e.SuppressKeyPress=true;OpenFinderDetailReference(finderReferenceGrid.CurrentRow.Index);}
    if(e.Control&&e.KeyCode==Keys.C){e.SuppressKeyPress=true;CopyFinderDetail(false);}};
   // Edits to `details` made elsewhere drop the attached record when the text is emptied or the
   // `RelatedNumbers.Continuing` check fails, so stale references are not shown beside new text.
   details.TextChanged+=(s,e)=>{if(finderWritingDetail)return;if(details.TextLength==0||!RelatedNumbers.Continuing(details)){finderDetailRecord=null;finderDetailTrial=TrialCatalogue.IsActive;}RefreshStructuredFinderDetails();};
   ApplyStructuredFinderLanguage();
  }
  void ApplyStructuredFinderLanguage() {
   if(finderDetailSurface==null)return;finderDetailCopyNumber.Text=Cf("detailCopyNumber");finderDetailCopyAll.Text=Cf("detailCopyAll");finderDetailHelp.Text=Cf("detailHelp");finderHelpText.Text=Cf("detailHelpText");
   finderDetailSections.AccessibleName=Cf("detailSection");foreach(DataGridViewColumn c in finderReferenceGrid.Columns)c.HeaderText=Cf(c.Name);RefreshStructuredFinderDetails();
  }
  /// <summary>
  /// Stores the record before writing the text and raises `finderWritingDetail` around the write,
  /// so the `TextChanged` handler neither drops the record nor refreshes twice.
  /// </summary>
  void SetStructuredFinderDetail(FinderDetailRecord record,string text) {
   finderDetailRecord=record;finderDetailTrial=TrialCatalogue.IsActive;finderWritingDetail=true;
   try{details.Text=text;}finally{finderWritingDetail=false;}RefreshStructuredFinderDetails();
  }
  /// <summary>
  /// Splits the text into sections. A line starts a section only when it begins without whitespace
  /// and matches a known or calculated heading. A trailing "  (…)" is ignored for the match, so
  /// "Fitments  (3)" matches the heading "Fitments" but keeps its full text as the section name.
  /// Lines that come before any heading go into an overview section, and blank lines at the start
  /// are skipped.
  /// </summary>
  void RefreshStructuredFinderDetails() {
   if(finderDetailSurface==null)return;
   // When the structured view is not allowed, the snapshot is empty, which leaves no sections, an
   // empty title and copy-all disabled.
   var snapshot=StructuredFinderAllowed?details.Text:"";var selected=finderDetailSections.SelectedItem as string;
   var headings=new HashSet<string>(FinderDetailsText.Headings(finderDetailRecord!=null?finderDetailRecord.Brand:null),StringComparer.Ordinal);
   headings.Add(TrialVaultDetails.Heading);
   var names=new List<string>();var bodies=new List<StringBuilder>();
   foreach(var raw in snapshot.Replace("\r","").Split('\n')){
    // `cut>0` requires text before the suffix, so a line that is only "  (…)" is never shortened
    // to an empty name.
    var line=raw.Trim();var name=line;var cut=name.LastIndexOf("  (",StringComparison.Ordinal);
    if(cut>0&&name.EndsWith(")",StringComparison.Ordinal))name=name.Substring(0,cut);
    if(raw.Length>0&&!char.IsWhiteSpace(raw[0])&&(headings.Contains(name)||FinderDetailsText.IsCalculatedHeading(name))){names.Add(line);bodies.Add(new StringBuilder());continue;}
    if(line.Length>0||bodies.Count>0){if(bodies.Count==0){names.Add(Cf("detailOverview"));bodies.Add(new StringBuilder());}bodies[bodies.Count-1].AppendLine(raw);}
   }
   finderFillingSections=true;
   try{
    finderSectionBodies.Clear();finderDetailSections.Items.Clear();
    // The references entry goes first with a null body; `ShowFinderDetailSection` treats null as
    // the signal to show the grid.
    if(snapshot.Length>0&&finderDetailRecord!=null&&finderDetailRecord.References.Count+finderDetailRecord.OtherNumbers.Count>0){
     finderDetailSections.Items.Add(Cf("detailReferences"));finderSectionBodies.Add(null);
    }
    for(int i=0;i<names.Count;i++){finderDetailSections.Items.Add(names[i]);finderSectionBodies.Add(bodies[i].ToString().TrimEnd());}
    // Keeps the previously selected section when an item with the same text still exists;
    // otherwise selects the first item.
    if(finderDetailSections.Items.Count>0)finderDetailSections.SelectedIndex=selected!=null&&finderDetailSections.Items.Contains(selected)?finderDetailSections.Items.IndexOf(selected):0;
   }finally{finderFillingSections=false;}
   // Without a record, the first line of the text becomes the title; with a record, the brand and
   // number are shown, with the name on a second line.
   var title=finderDetailRecord==null?snapshot.Split('\n')[0].Trim():finderDetailRecord.Brand+"  "+finderDetailRecord.Number;
   if(finderDetailRecord!=null&&!string.IsNullOrWhiteSpace(finderDetailRecord.Name))title+=Environment.NewLine+finderDetailRecord.Name;
   finderDetailTitle.Text=snapshot.Length==0?"":title;finderDetailCopyAll.Enabled=snapshot.Length>0;ShowFinderDetailSection();
  }
  void ShowFinderDetailSection() {
   var selected=finderDetailSections.SelectedIndex;
   // An index outside the body list gives an empty string, not null, so it shows an empty text and
   // never the grid.
   var body=selected<0||selected>=finderSectionBodies.Count?"":finderSectionBodies[selected];
   var references=body==null&&finderDetailRecord!=null&&StructuredFinderAllowed;
   finderReferenceGrid.Rows.Clear();
   if(references){
    var rows=new List<DataGridViewRow>();
    foreach(var item in finderDetailRecord.References.Concat(finderDetailRecord.OtherNumbers)){
     var row=new DataGridViewRow();row.CreateCells(finderReferenceGrid);
     row.Cells[0].Value=item.Brand;row.Cells[1].Value=item.Number;row.Cells[2].Value=item.Relationship;row.Tag=item;rows.Add(row);
    }
    finderReferenceGrid.Rows.AddRange(rows.ToArray());
    // A resolved number becomes a link once its row is in the grid (Mono cannot add a row whose cell was swapped).
    for(int i=0;i<rows.Count;i++)if(((FinderDetailReference)rows[i].Tag).Resolved)finderReferenceGrid.Rows[i].Cells[1]=new DataGridViewLinkCell{TrackVisitedState=false,LinkBehavior=LinkBehavior.HoverUnderline,Value=rows[i].Cells[1].Value};
    // Clears the grid's current row so "copy number" copies the record's own number until the user
    // picks a reference row.
    finderReferenceGrid.ClearSelection();finderReferenceGrid.CurrentCell=null;
   }
   finderReferenceGrid.Visible=references;finderSectionText.Visible=!references;finderSectionText.Text=VaultSectionBody(body??"");
   finderDetailCopyNumber.Enabled=StructuredFinderAllowed&&finderDetailRecord!=null&&!string.IsNullOrEmpty(finderDetailRecord.Number);
  }
  /// <summary>
  /// `complete` copies the whole detail text. Otherwise it copies the number of the highlighted
  /// reference row when the grid is visible, or the record's number. Nothing is copied when the
  /// value is empty.
  /// </summary>
  void CopyFinderDetail(bool complete) {
   if(!StructuredFinderAllowed)return;
   var value=complete?details.Text:(finderDetailRecord==null?"":finderDetailRecord.Number);
   if(!complete&&finderReferenceGrid.Visible&&finderReferenceGrid.CurrentRow!=null){var reference=finderReferenceGrid.CurrentRow.Tag as FinderDetailReference;if(reference!=null)value=reference.Number;}
   // `Clipboard.SetText` throws `ExternalException` when the clipboard cannot be opened; this
   // becomes a warning.
   if(!string.IsNullOrEmpty(value)){try{Clipboard.SetText(value);}catch(System.Runtime.InteropServices.ExternalException ex){Warn(ex.Message);}}
  }
  /// <summary>
  /// Opens a resolved reference row. Catalogue records need a non-trial session on the same
  /// catalogue object, a re-fetched part whose brand and number still match, and candidate parts
  /// only when candidates are included. Pack records need the same `data` object, with the stored
  /// index still holding the same brand and number.
  /// </summary>
  void OpenFinderDetailReference(int index) {
   var record=finderDetailRecord;
   if(!StructuredFinderAllowed||record==null||index<0||index>=finderReferenceGrid.Rows.Count)return;
   var reference=finderReferenceGrid.Rows[index].Tag as FinderDetailReference;
   if(reference==null||!reference.Resolved)return;
   if(record.Catalogue!=null){
    if(TrialCatalogue.IsActive||finderCatalogSession==null||!ReferenceEquals(record.Catalogue,finderCatalogSession.Catalog))return;
    // A denied read clears the finder selection rather than leaving a part that can no longer be
    // read shown as selected.
    CatalogPart part;try{part=record.Catalogue.Get(reference.Id);}catch(UnauthorizedAccessException){ClearConsistentFinderSelection();return;}
    if(part!=null&&part.Brand==reference.Brand&&part.DisplayNumber==reference.Number&&(finderIncludeCandidates.Checked||part.Status!="candidate"))OpenExactFinderDetail(part);
    return;
   }
   if(record.Pack!=null&&ReferenceEquals(record.Pack,data)&&reference.Index>=0&&reference.Index<data.Number.Length&&data.Number[reference.Index]==reference.Number&&data.Brand[reference.Index]==reference.Brand){
    tabs.SelectedTab=tp;partBox.Text=reference.Number;typeTimer.Stop();RunPartSearch();
    // `RunPartSearch` may change access or replace `data`, so both are checked again before the
    // results are used.
    if(!FinderReadAllowed||!ReferenceEquals(record.Pack,data))return;
    var result=partHits.IndexOf(reference.Index);
    // `partHits` and `partList.Items` are kept in step by position. If the search did not list
    // this index, it is appended to both so the returned position is valid in each.
    if(result<0){partHits.Add(reference.Index);
     result=partList.Items.Add(new ListViewItem(new[]{reference.Brand,reference.Number,data.TrName(data.Name[reference.Index]??"")})).Index;}
    partList.SelectedIndices.Clear();partList.Items[result].Selected=true;partList.Items[result].EnsureVisible();
    Show(reference.Index);
   }
  }
  /// <summary>
  /// Keeps the session from before the search; if the search leaves a different session, or trial
  /// mode or no read access, nothing is selected.
  /// </summary>
  void OpenExactFinderDetail(CatalogPart target) {
   var session=finderCatalogSession;
   tabs.SelectedTab=tp;partBox.Text=target.DisplayNumber;typeTimer.Stop();RunPartSearch();
   if(!FinderReadAllowed||TrialCatalogue.IsActive||session==null||!ReferenceEquals(session,finderCatalogSession))return;
   SelectExactFinderDetail(target);
  }
  void SelectExactFinderDetail(CatalogPart target) {
   // Reuses the list item whose tagged part has the same Id; otherwise appends a new item tagged
   // with the target.
   var item=partList.Items.Cast<ListViewItem>().FirstOrDefault(i=>i.Tag is CatalogPart&&((CatalogPart)i.Tag).Id==target.Id)??partList.Items.Add(
    new ListViewItem(new[]{target.Brand,target.DisplayNumber,target.Name??""}){Tag=target});
   partList.SelectedIndices.Clear();item.Selected=true;item.EnsureVisible();ShowSelectedFinderPart();
  }
  /// <summary>
  /// True only with finder read access, the "stock" plan feature, the "stock.read" permission and a
  /// loaded inventory store.
  /// </summary>
  bool FinderInventoryAllowed {get{return FinderReadAllowed&&PlanAccess.Has("stock")&&EmployeeAccess.Has("stock.read")&&ims!=null&&ims.Loaded;}}
  /// <summary>
  /// Runs once: it returns when the button already exists or there is no row containing
  /// `btnAddStock`. The button is placed at child index 2, or last when the row has fewer children.
  /// </summary>
  void BuildFinderInventoryUi() {
   if(finderInventoryButton!=null||btnAddStock==null||btnAddStock.Parent==null)return;
   finderInventoryButton=new Button{Name="finderInventoryButton",AutoSize=true,Height=24,FlatStyle=FlatStyle.System,Margin=new Padding(3,0,3,0)};
   var row=btnAddStock.Parent;row.Controls.Add(finderInventoryButton);row.Controls.SetChildIndex(finderInventoryButton,Math.Min(2,row.Controls.Count-1));
   finderInventoryButton.Click+=(s,e)=>{try{ShowFinderInventory();}catch(Exception ex){Warn(ex.Message);}};
   // Access-change events may arrive from another thread, so the refresh is posted to the UI
   // thread. `BeginInvoke` throws `InvalidOperationException` when the handle is gone, and that
   // call is skipped.
   EventHandler changed=(s,e)=>{
    if(IsDisposed||Disposing||!IsHandleCreated)return;Action refresh=()=>{if(!IsDisposed&&!Disposing)RefreshFinderInventoryButton();};
    if(InvokeRequired){try{BeginInvoke(refresh);}catch(InvalidOperationException){}}else refresh();
   };
   PlanAccess.Changed+=changed;EmployeeAccess.Changed+=changed;
   finderInventoryAccessTimer.Tick+=(s,e)=>RefreshFinderInventoryButton();
   Shown+=(s,e)=>{finderInventoryAccessTimer.Start();RefreshFinderInventoryButton();};
   // Unhooks the static `Changed` events, so a disposed form is not kept referenced or refreshed.
   Disposed+=(s,e)=>{finderInventoryAccessTimer.Dispose();PlanAccess.Changed-=changed;EmployeeAccess.Changed-=changed;};
   RefreshFinderInventoryButton();
  }
  void RefreshFinderInventoryButton() {
   if(finderInventoryButton==null)return;
   finderInventoryButton.Text=FinderInventoryText.T("check");
   // A part counts as selected when a catalogue part and session exist, or, for the legacy view,
   // when `curPart` is a valid row of `data`.
   bool selected=CatalogueFinderSelected?(finderSelectedPart!=null&&finderCatalogSession!=null):(data!=null&&curPart>=0&&curPart<data.Number.Length);
   finderInventoryButton.Enabled=FinderInventoryAllowed&&tabs!=null&&tabs.SelectedTab==tp&&
    (selected||TypedReferenceFound());
  }
  string FinderTypedStockBrand {
   // When `VolvoSelected` is true the finder scope gives the brand; otherwise, or when the scope
   // is null, the brand box's item is used.
   get{string brand=VolvoSelected?FinderScope:null;if(brand==null)brand=Convert.ToString(brandBox.SelectedItem);return brand;}
  }
  /// <summary>
  /// A non-empty query counts as found while a search is pending or once any result is listed,
  /// without reading stock. The store is queried only when neither holds.
  /// </summary>
  bool TypedReferenceFound(bool refreshStock=false) {
   string query=partBox==null?"":partBox.Text.Trim();
   if(query.Length==0)return false;
   if((typeTimer!=null&&typeTimer.Enabled)||(partList!=null&&partList.Items.Count>0))return true;
   if(ims==null||!ims.Loaded)return false;
   try{return finderTypedStock.Contains(ims,FinderTypedStockBrand,query,refreshStock);}
   catch(Exception ex){if(!refreshStock&&(ex is IOException||ex is UnauthorizedAccessException||ex is InvalidDataException||ex is DecoderFallbackException))return false;throw;}
  }
  /// <summary>
  /// The read checks throw rather than return, and the button's click handler turns that into a
  /// warning. A pending search is run first so the selection reflects the typed text.
  /// </summary>
  void ShowFinderInventory() {
   if(TrialCatalogue.IsActive&&(!finderLastTrial||CatalogueFinderSelected))return;
   FinderInventoryLookup.RequireRead(ims);RequireFinderRead();
   if(tabs==null||tabs.SelectedTab!=tp)throw new InvalidOperationException(FinderInventoryText.T("partTab"));
   if(typeTimer.Enabled){typeTimer.Stop();RunPartSearch();}
   bool selected=CatalogueFinderSelected?(finderSelectedPart!=null&&finderCatalogSession!=null):(data!=null&&curPart>=0&&curPart<data.Number.Length);
   if(!selected&&!TypedReferenceFound(true)){RefreshFinderInventoryButton();return;}
   // The loader captures local copies of the store, catalogue, id or row, so later changes to the
   // form's fields do not change what the dialog loads.
   var store=ims;bool include=finderIncludeCandidates==null||finderIncludeCandidates.Checked;string title;Func<List<FinderInventoryRow>> load;
   if(CatalogueFinderSelected&&finderSelectedPart!=null&&finderCatalogSession!=null){
    var catalogue=finderCatalogSession.Catalog;string id=finderSelectedPart.Id;
    title=finderSelectedPart.Brand+" · "+finderSelectedPart.DisplayNumber;
    load=()=>FinderInventoryLookup.Resolve(store,catalogue,id,include);
   }else if(!CatalogueFinderSelected&&data!=null&&curPart>=0&&curPart<data.Number.Length){
    var source=data;int row=curPart;var brand=source.Brand[row];var number=source.Number[row];title=brand+" · "+number;
    UnifiedPartCatalog prepared;
    if(TryPreparedCatalogue(out prepared)){
     // Numbers that `NumberKey` rejects still get an id through `UnvalidatedIdFor` instead of
     // being left out.
     string id=BrandCatalogRules.NumberKey(brand,number)==null?BrandCatalogRules.UnvalidatedIdFor(brand,number):BrandCatalogRules.IdFor(brand,number);
     var catalogue=prepared;load=()=>FinderInventoryLookup.Resolve(store,catalogue,id,include);
    }else load=()=>FinderInventoryLookup.ResolveLegacy(store,source,row,include);
   }else{
    string brand=FinderTypedStockBrand,number=partBox.Text.Trim();title=brand+" · "+number;
    load=()=>FinderInventoryLookup.ResolveIdentity(store,brand,number);
   }
   // The final delegate re-checks access and that `ims` is still the same store, so the dialog
   // stops when the inventory workspace has been swapped.
   using(var dialog=new FinderInventoryForm(store,title,load,Font,
    () => {RequireFinderRead();FinderInventoryLookup.RequireRead(store);if(!ReferenceEquals(ims,store))throw new InvalidOperationException(
     "The inventory workspace changed. Reopen the inventory check.");})){
    dialog.Icon=Icon;dialog.ShowDialog(this);
   }
   RefreshFinderInventoryButton();
  }
  void BuildSavedFinder() {
   // Each `L.A` call registers one text key with translations in five languages.
   L.A("cf.saved","Recent and favourites","Récents et favoris","Recientes y favoritos","Verlauf und Favoriten","最近搜索与收藏");
   L.A("cf.recents","Recent searches","Recherches récentes","Búsquedas recientes","Letzte Suchanfragen","最近搜索");
   L.A("cf.favourites","Favourite parts","Pièces favorites","Piezas favoritas","Favorisierte Teile","收藏的零件");
   L.A("cf.addFavourite","Add this part to favourites","Ajouter cette pièce aux favoris","Añadir esta pieza a favoritos","Dieses Teil als Favorit speichern","收藏此零件");
   L.A("cf.removeFavourite","Remove a favourite","Retirer un favori","Quitar un favorito","Favorit entfernen","移除收藏");
   L.A("cf.clearRecent","Clear recent searches","Effacer les recherches récentes","Borrar búsquedas recientes","Suchverlauf löschen","清除搜索记录");
   L.A("cf.savedUnavailable","This saved part is unavailable in the current catalogue.","Cette pièce enregistrée ne figure pas dans le catalogue actuel.","Esta pieza guardada no está disponible en el catálogo actual.","Dieses gespeicherte Teil ist im aktuellen Katalog nicht verfügbar.","当前目录中找不到此收藏的零件。");
   L.A("cf.savedError","Could not access your saved searches and favourites on this PC.","Impossible d’accéder à vos recherches et favoris sur ce PC.","No se ha podido acceder a sus búsquedas y favoritos en este equipo.","Auf die gespeicherten Suchanfragen und Favoriten auf diesem PC konnte nicht zugegriffen werden.","无法访问此电脑上保存的搜索记录和收藏。");
   finderSavedButton=FinderButton("saved");finderSavedButton.Click+=(s,e)=>OpenSavedFinderMenu();finderFilters.Controls.Add(finderSavedButton);
   // Debounce interval for saving a recent search: 1.5 seconds after the last keystroke.
   finderRecentTimer=new System.Windows.Forms.Timer{Interval=1500};
   finderRecentTimer.Tick+=(s,e)=>FlushRecentFinderSearch();
   // Only typing into the focused box with read access is recorded; changes made by code or while
   // opening a saved entry are ignored.
   partBox.TextChanged+=(s,e)=>{if(finderChanging||openingSavedFinderEntry||!partBox.Focused||!FinderReadAllowed)return;
    // Each keystroke restarts the timer and records the store path at that moment, so the flush
    // writes only to that same store.
    UseSavedFinderStore(null,true,store=>{pendingRecentPath=store.FilePath;pendingRecentCatalogue=finderCurrentBrand;pendingRecentText=partBox.Text;finderRecentTimer.Stop();finderRecentTimer.Start();});};
   partBox.Leave+=(s,e)=>FlushRecentFinderSearch();
   partBox.KeyDown+=(sender,e)=>{if(e.KeyCode!=Keys.Return||finderChanging||openingSavedFinderEntry)return;
    // Enter saves the pending text through the flush; if nothing is pending, it saves the current
    // text directly.
    if(pendingRecentPath!=null){FlushRecentFinderSearch();return;}
    UseSavedFinderStore(null,true,s=>s.Remember(finderCurrentBrand,partBox.Text));};
   FormClosed+=(s,e)=>{FlushRecentFinderSearch();finderRecentTimer.Dispose();if(finderSavedMenu!=null)finderSavedMenu.Dispose();};
  }
  /// <summary>
  /// Returns null without read access, without an inventory folder or without a current actor.
  /// Otherwise the file path depends on the inventory folder, the actor and trial mode, so each
  /// combination keeps separate entries.
  /// </summary>
  FinderSavedStore CurrentSavedFinderStore() {
   if(!FinderReadAllowed||ims==null||string.IsNullOrEmpty(ims.Folder))return null;
   string actor=EmployeeAccess.CurrentActor;if(string.IsNullOrEmpty(actor))return null;
   // `ImsStore.Override`, when set, replaces the local application-data folder as the base path.
   string data=ImsStore.Override==null?Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData):ImsStore.Override;
   return new FinderSavedStore(FinderSavedStore.PathFor(Path.Combine(data,"BrivaDor","Finder"),ims.Folder,actor,TrialCatalogue.IsActive));
  }
  /// <summary>
  /// With an `expectedPath`, the action runs only while the current store still has that path. IO,
  /// access, invalid-operation and missing-DLL errors are swallowed, with a warning unless `quiet`;
  /// any other exception is rethrown.
  /// </summary>
  void UseSavedFinderStore(string expectedPath,bool quiet,Action<FinderSavedStore> action) {
   try {FinderSavedStore store=CurrentSavedFinderStore();if(store!=null&&(expectedPath==null||expectedPath==store.FilePath))action(store);}
   catch(Exception ex){if(!(ex is IOException||ex is UnauthorizedAccessException||ex is InvalidOperationException||ex is DllNotFoundException))throw;if(!quiet)Warn(Cf("savedError"));}
  }
  void FlushRecentFinderSearch() {
   finderRecentTimer.Stop();if(pendingRecentPath==null)return;
   string path=pendingRecentPath,catalogue=pendingRecentCatalogue,query=pendingRecentText;
   // Pending values are cleared before writing, so a failed write is dropped rather than retried
   // on every flush.
   pendingRecentPath=pendingRecentText=pendingRecentCatalogue=null;
   UseSavedFinderStore(path,true,store=>store.Remember(catalogue,query));
  }
  SavedFinderPart SelectedSavedFinderPart() {
   if(tabs.SelectedTab!=tp||!FinderReadAllowed)return null;
   if(CatalogueFinderSelected){var part=finderSelectedPart;if(part!=null)return new SavedFinderPart{Catalogue=finderCurrentBrand,Brand=part.Brand,Number=part.DisplayNumber,CatalogId=part.Id};}
   else if(data!=null&&curPart>=0&&data.Number!=null&&curPart<data.Number.Length&&partHits.Contains(curPart))return new SavedFinderPart{Catalogue=finderCurrentBrand,Brand=data.Brand[curPart],Number=data.Number[curPart],CatalogId=""};
   return null;
  }
  /// <summary>
  /// Two favourites are the same only when the catalogue, brand, number and catalogue id are all
  /// equal; a legacy entry with an empty id never equals a catalogue entry for the same number.
  /// </summary>
  static bool SameFavourite(SavedFinderPart a,SavedFinderPart b) {
   return a.Catalogue==b.Catalogue&&a.Brand==b.Brand&&a.Number==b.Number&&a.CatalogId==b.CatalogId;
  }
 }
}
