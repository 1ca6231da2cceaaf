/*
 * Sizes the scaled readability canvas inside its scrolling viewport and refits page modules and
 * page scroll ranges after a scale change. It also runs the linked request-for-quotation buyer
 * workflow and the fair contacts search. LayoutReadableCanvas derives the canvas size from the
 * scale percent and decides which scrollbars are needed. LayoutReadableModules then calls
 * per-module fitters, ending with the fair exhibitor room and the supplier quote room, which set
 * AutoScrollMinSize on their tab pages. The RFQ methods re-check read access at each step, use a
 * stored draft or snapshot before a remote fetch, and select or add the matching buyer list entry
 * while sdLoading is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Web;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ValroLor {
  public partial class MainForm : Form {
    /// <summary>
    /// Sizes the canvas from a 750x560 logical base times the scale. At 150% that is 1125 wide and
    /// 840 minus the legacy header high, widened when ReadableNeededWidth needs more. The
    /// readabilityLayout flag stops reentry from resize events raised by the size changes below.
    /// </summary>
    private void LayoutReadableCanvas() {
      if (readability == null || readabilityLayout || readabilityViewport.ClientSize.Width < 1) return;
      readabilityLayout = true;
      try {
        float scale = readability.Percent / 100f;
        // Math.Max keeps the height at least 1 even when the legacy header is taller than the
        // scaled base.
        int width = (int)Math.Ceiling(750f * scale), height = Math.Max(1, (int)Math.Ceiling(560f * scale) - ReadableLegacyHeaderHeight);
        readableNeedUsed = ReadableNeededWidth(scale);
        if (readableNeedUsed > width) width = readableNeedUsed;
        // In tour chooser display the canvas fills the viewport's client area with scrolling off,
        // whatever size was computed above.
        if (tourDisplayActive && tourChooserDisplay) {
          readabilityViewport.AutoScrollMinSize = Size.Empty;
          readabilityViewport.AutoScroll = false;
          readabilityViewport.AutoScrollPosition = Point.Empty;
          readabilityCanvas.Location = Point.Empty;
          readabilityCanvas.Size = readabilityViewport.ClientSize;
          return;
        }
        // During a tour the canvas is never smaller than the tour's own minimum size.
        if (tourDisplayActive) {
          width = Math.Max(width, tourCanvasMinimum.Width);
          height = Math.Max(height, tourCanvasMinimum.Height);
        }
        Size viewport = readabilityViewport.Size;
        int scrollbar = SystemInformation.VerticalScrollBarWidth, horizontalScrollbar = SystemInformation.HorizontalScrollBarHeight;
        // Vertical scrolling is needed when the viewport is shorter than the canvas. Horizontal
        // scrolling is needed when the width left beside any vertical bar is too narrow.
        bool vertical = viewport.Height < height;
        bool horizontal = viewport.Width - (vertical ? scrollbar : 0) < width;
        // A horizontal bar eats height, which can force a vertical bar after all. For example,
        // with an 800x600 viewport and a 900x590 canvas, 600 minus the bar height is below 590, so
        // both bars are recomputed with vertical on.
        if (horizontal && !vertical && viewport.Height - horizontalScrollbar < height) { vertical = true; horizontal = viewport.Width - scrollbar < width; }
        // Records only vertical scrolling; FairResultsHeight and FitFairExhibitorsRoom read this
        // flag to choose larger result and detail heights.
        readabilityCanvasScrolls = vertical;
        // With no scrollbars the canvas takes the full viewport Size, not ClientSize, and any
        // earlier scroll range is cleared.
        if (!vertical && !horizontal) {
          readabilityViewport.AutoScrollMinSize = Size.Empty;
          readabilityViewport.AutoScroll = false;
          readabilityViewport.AutoScrollPosition = Point.Empty;
          readabilityCanvas.Location = Point.Empty;
          readabilityCanvas.Size = readabilityViewport.Size;
          return;
        }
        readabilityViewport.AutoScroll = true;
        // The canvas fills at least the area left beside the scrollbars, so it is never smaller
        // than what is visible.
        int measuredWidth = Math.Max(viewport.Width - (vertical ? scrollbar : 0), width), measuredHeight = Math.Max(viewport.Height - (horizontal ? horizontalScrollbar : 0), height);
        readabilityCanvas.Size = new Size(measuredWidth, measuredHeight);
        // The scroll range equals the canvas size exactly.
        readabilityViewport.AutoScrollMinSize = readabilityCanvas.Size;
      } finally {
        readabilityLayout = false;
        // Runs after every exit, including the early returns, so the opportunities layout is
        // requeried whenever that tab is showing.
        if (mainTabs != null && mainTabs.SelectedTab == pgOpportunities && pgOpportunities != null) OpportunityLayoutQuery();
      }
    }
    /// <summary>
    /// Returns the results list's grandparent when it is a SplitContainer, otherwise null.
    /// </summary>
    private SplitContainer FairResultSplit { get { return fairResults == null || fairResults.Parent == null ? null : fairResults.Parent.Parent as SplitContainer; } }
    // Keep the page scrollbar's final content range in view while opening a wider
    // Readability canvas. The natural geometry remains the layout input; this never
    // changes the saved readability level.
    private void FitFairExhibitorsRoom() {
      // The separated exhibitor room begins below the docked banners. Their measured
      // height is the same geometry that determines the page's scrollable range.
      SplitContainer split = FairResultSplit;
      Control room = split == null ? null : split.Parent;
      TabPage page = null;
      // Walks up from the room's parent to the first TabPage ancestor; the update clause does all
      // the work and the body is empty.
      for (Control c = room == null ? null : room.Parent; c != null && page == null; page = c as TabPage, c = c.Parent) {}
      if (page == null || !split.Visible || readability == null || readability.Behind(split)) return;
      // Adds up the heights of visible siblings docked to the top or bottom; the split itself is
      // excluded.
      int docked = 0; foreach (Control child in room.Controls) if (!ReferenceEquals(child,split) && child.Visible && (child.Dock==DockStyle.Top || child.Dock==DockStyle.Bottom)) docked+=child.Height;
      // When the canvas scrolls vertically, the details panel asks for its scaled preferred
      // height; otherwise it asks only for its minimum.
      int resultPreferred=readabilityCanvasScrolls?FairDetailsHeight(split):split.Panel2MinSize;
      int required=docked+room.Padding.Vertical+split.SplitterWidth+FairResultsHeight(split)+resultPreferred;
      // Swaps the room's present height for the required height within the page's scrollable
      // height. For example, a display height of 900, a room of 700 and a requirement of 800 give
      // 1000.
      int desired=(page.DisplayRectangle.Height-room.Height)+required;
      // A floor is set only when it exceeds the client height, and Size.Empty clears an older one.
      // Values are compared first so that unchanged sizes are not reassigned.
      Size minimum=desired>page.ClientSize.Height?new Size(0,desired):Size.Empty; if (!page.AutoScroll) page.AutoScroll=true; if (page.AutoScrollMinSize!=minimum) page.AutoScrollMinSize=minimum;
    }
    // Compute the show-all-rows floor at the user's current scale.
    private int FairResultsHeight(SplitContainer split) {
      // Fallback estimates for when no item can be measured. A row is the font height plus 6
      // scaled pixels, the header is the font height plus 10, and the chrome is a horizontal
      // scrollbar plus two 3D borders.
      int row=fairResults.Font.Height+(int)Math.Ceiling(6f*ReadabilityScale), top=fairResults.Font.Height+(int)Math.Ceiling(10f*ReadabilityScale), chrome=SystemInformation.HorizontalScrollBarHeight+2*SystemInformation.Border3DSize.Height;
      // When the list has a handle and items, the first visible item's real rectangle replaces the
      // row and header estimates. The chrome becomes the larger of the estimate and the actual
      // non-client height.
      if (fairResults.Visible && fairResults.IsHandleCreated && fairResults.Items.Count>0) { ListViewItem first=fairResults.TopItem; if (first!=null) { Rectangle box=fairResults.GetItemRect(first.Index); if (box.Height>0) { row=box.Height; top=Math.Max(top,box.Top); } } chrome=Math.Max(chrome,fairResults.Height-fairResults.ClientSize.Height); }
      // The floor is the header plus four rows plus the chrome. At scale 1 with a 13 px font: 23 +
      // 4*19 + 21 = 120. A scrolling canvas raises this to at least 150 scaled pixels, and the
      // result never drops below Panel1MinSize.
      int result=top+4*row+chrome; if (readabilityCanvasScrolls) result=Math.Max(result,(int)Math.Round(150f*ReadabilityScale)); return Math.Max(split.Panel1MinSize,result);
    }
    /// <summary>
    /// The details panel prefers 120 scaled pixels, never less than Panel2MinSize.
    /// </summary>
    private int FairDetailsHeight(SplitContainer split) { return Math.Max(split.Panel2MinSize,(int)Math.Round(120f*ReadabilityScale)); }
    // At wide scales, scale logical results itself into the real viewport. Repeated
    // resize events keep it fully visible; a deliberate user divider move wins.
    private void PlaceFairResults() {
      // Stops adjusting once fairSplitByUser is set, so a divider the user placed is kept.
      SplitContainer split = FairResultSplit; if (split == null || fairSplitByUser || !split.Visible || readability == null || readability.Behind(split)) return;
      // The details panel gets its preferred height unless that would push the results below their
      // floor, and it never gets less than Panel2MinSize. With a height of 500, a 4 px splitter, a
      // results floor of 120 and a details preference of 120, the distance becomes 376.
      int minimumDetails=Math.Max(split.Panel2MinSize,Math.Min(FairDetailsHeight(split),split.Height-split.SplitterWidth-FairResultsHeight(split)));
      int preferredDistance=split.Height-split.SplitterWidth-minimumDetails;
      // Skips any distance that would fall below Panel1MinSize, and skips assigning an unchanged
      // value.
      if (preferredDistance>=split.Panel1MinSize && split.SplitterDistance!=preferredDistance) split.SplitterDistance=preferredDistance;
    }
    /// <summary>
    /// Counts only when the header is a direct child of the form. It is 52 appearance pixels with
    /// the themed appearance enabled outside high contrast, otherwise 40.
    /// </summary>
    private int ReadableLegacyHeaderHeight { get {
      if (readabilityHeader == null || !ReferenceEquals(readabilityHeader.Parent, this)) return 0;
      bool xp = desktopAppearance != null && desktopAppearance.Enabled && !SystemInformation.HighContrast;
      return AppearancePixels(xp ? 52 : 40);
    } }
    /// <summary>
    /// Scrolls the viewport back to its origin; this is skipped during a tour.
    /// </summary>
    private void ResetReadableScroll() {
      if (readabilityViewport == null || readabilityCanvas == null || tourDisplayActive) return;
      readabilityViewport.AutoScrollPosition = Point.Empty;
      // When the canvas is hosted directly in the viewport, its location is moved to match the
      // scroll position, which is now the origin.
      if (ReferenceEquals(readabilityCanvas.Parent,readabilityViewport) && readabilityCanvas.Location!=readabilityViewport.AutoScrollPosition) readabilityCanvas.Location=readabilityViewport.AutoScrollPosition;
    }
    /// <summary>
    /// Each fitter runs only for controls that ReadableNow passes. Between groups, readability.Tick
    /// is called.
    /// </summary>
    private void LayoutReadableModules() {
      LayoutTopBar(); ApplyPlanHeader();
      // Setting plateWidth to -1 makes LayoutPlate recompute the plate row from scratch.
      if (ReadableNow(hint3)) FitHint3(); if (ReadableNow(hintList)) FitHintList(); if (ReadableNow(plateRow)) { plateWidth=-1; LayoutPlate(); }
      if (readability != null) readability.Tick();
      if (ReadableNow(pgInv)) { LayoutInvTop(); LayoutInvQuantityRow(); }
      if (ReadableNow(pgRep)) LayoutRepTop();
      if (ReadableNow(pgClients)) { LayoutClientsTop(); LayoutClientDetails(); }
      if (readability != null) readability.Tick();
      if (ReadableNow(pgSales)) { LayoutSalesRows(); LayoutSalesSplit(); }
      if (readability != null) readability.Tick();
      if (ReadableNow(split)) PlaceSplitter();
      // Both run on every pass; each one checks visibility and Behind on the split itself.
      FitFairExhibitorsRoom(); PlaceFairResults();
      // Fixes the machine info box at three line heights plus 8 pixels.
      if (machInfo != null && ReadableNow(machInfo)) machInfo.Height=(int)Math.Ceiling(Font.GetHeight())*3+8;
      if (legend != null && ReadableNow(legend)) FitMachineLegend();
      if (lblStep3 != null && ReadableNow(lblStep3)) FitMachineSteps();
      if (lcJourney != null) lcJourney.Invalidate();
      // The button width is its text width plus 24 scaled pixels of padding, assigned only when it
      // differs.
      if (unifiedCatalogButton!=null && ReadableNow(pgFinder)) { int buttonWidth=TextRenderer.MeasureText(unifiedCatalogButton.Text??"",unifiedCatalogButton.Font).Width+(int)Math.Round(24f*ReadabilityScale); if (unifiedCatalogButton.Width!=buttonWidth) unifiedCatalogButton.Width=buttonWidth; }
      if (unifiedCatalogLayout!=null && ReadableNow(pgFinder)) unifiedCatalogLayout();
      if (ReadableNow(pgSales)) UpdateAccLine();
      if (ReadableNow(hint1)) FitReadablePartHint();
      if (ReadableNow(pgOpportunities)) OpportunityLayoutQuery();
      // Runs last on every pass; on its first call it also hooks itself to page events.
      FitSupplierQuoteRoom();
    }

    // Supplier Desk has several independently scaled row families. Give its one page
    // virtual height only when a direct content edge escapes it; other pages and
    // ordinary zooms remain completely unchanged.
    private void FitSupplierQuoteRoom() {
      // Works on whichever tab page hosts sdAcknowledge, and does nothing if there is none or it
      // is disposed.
      TabPage page=sdAcknowledge==null?null:sdAcknowledge.Parent as TabPage;
      if (page==null || page.IsDisposed) return;
      // The flag subscribes the handlers only once. Only children present at that first call get
      // the SizeChanged hook.
      if (!supplierQuoteRoomWatched) {
        supplierQuoteRoomWatched=true;
        page.ClientSizeChanged+=delegate{ FitSupplierQuoteRoom(); };
        page.VisibleChanged+=delegate{ FitSupplierQuoteRoom(); };
        EventHandler available=delegate{ FitSupplierQuoteRoom(); };
        foreach (Control child in page.Controls) child.SizeChanged+=available;
      }
      int desired=page.Padding.Vertical;
      foreach (Control child in page.Controls)
        if ((child.Visible || !page.Visible) && (child.Dock==DockStyle.Top || child.Dock==DockStyle.Bottom)) desired+=child.Height;
      foreach (Control child in page.Controls) {
        if (!(child.Visible || !page.Visible) || child.Dock!=DockStyle.Fill) continue;
        SplitContainer room=child as SplitContainer;
        // Each fill-docked child adds at least 220 scaled pixels, which is 330 at 1.5, or more if
        // it is a split container whose two panel minima plus the splitter exceed that.
        desired+=Math.Max((int)Math.Round(220f*ReadabilityScale),room==null?0:room.Panel1MinSize+room.Panel2MinSize+room.SplitterWidth);
      }
      Size minimum=desired>page.ClientSize.Height?new Size(0,desired):Size.Empty;
      // AutoScroll is switched on when a floor is needed and is never switched off here.
      if (minimum!=Size.Empty && !page.AutoScroll) page.AutoScroll=true;
      if (page.AutoScrollMinSize!=minimum) page.AutoScrollMinSize=minimum;
    }

    /// <summary>
    /// Returns true when there is no readability state or no control, so callers that need a
    /// non-null control check it themselves.
    /// </summary>
    private bool ReadableNow(Control control) { return readability == null || control == null || !readability.Behind(control); }

    private void FitReadablePartHint() {
      if (readability == null || hint1 == null) return;
      // A client width under 50 pixels is left alone.
      Size room = hint1.ClientSize; if (room.Width < 50) return;
      // Measures the text word-wrapped at the current client width, with NoPrefix so ampersands
      // print literally, and adds 3 pixels.
      int height = TextRenderer.MeasureText(hint1.Text ?? "", hint1.Font, new Size(hint1.ClientSize.Width, 0), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + 3;
      if (hint1.Height != height) hint1.Height = height;
    }
    // Suppress scale reflow while the language's own text is being assigned, and apply
    // the requested scale in exactly one final layout at the end rather than per label.
    private void BeginReadabilityLanguage() { if (readability == null) return; readabilityLanguage = true; readability.BeginLanguageChange(); }
    /// <summary>
    /// EndLanguageChange runs inside try so the language flag clears even if it throws.
    /// SettleLanguage is queued through BeginInvoke to run once after pending messages. An
    /// InvalidOperationException from BeginInvoke is ignored.
    /// </summary>
    private void EndReadabilityLanguage() { if (readability == null) return; RefreshFinderInventoryButton(); try { readability.EndLanguageChange(); } finally { readabilityLanguage = false; } ApplyReadabilityMenu(); ResetReadableScroll(); if (IsHandleCreated) { try { MethodInvoker settleOnce = delegate { if (readability != null && !IsDisposed) { readability.SettleLanguage(); ResetReadableScroll(); } }; BeginInvoke(settleOnce); } catch (InvalidOperationException) {} } }
    /// <summary>
    /// Shows a modal read-only text window. With about set, it shows the version and a localized
    /// description; otherwise it shows the guide body. The window is disposed on close.
    /// </summary>
    private void ShowReadabilityHelp(bool about) {
      using (Form help = new Form()) {
        help.Text = about ? ReadabilityText.About : ReadabilityText.Guide; help.Width = 620; help.Height = 350;
        help.StartPosition = FormStartPosition.CenterParent; help.MinimizeBox = false; help.MaximizeBox = false;
        help.Font = Font; help.Icon = Icon;
        string body = about ? "Harbor Lane Tools\r\n" + L.T("version") + " " + version + "\r\n\r\n" + ReadabilityText.P("Parts, trade and business software.", "Logiciel de pièces, commerce et gestion.", "Software de piezas, comercio y gestión.", "Software für Teile, Handel und Geschäft.", "零件、贸易与业务管理软件。") + "\r\n\r\ncontact@harborlane.example" : ReadabilityText.GuideBody;
        TextBox text = new TextBox(); text.Dock = DockStyle.Fill; text.Multiline = true; text.ReadOnly = true; text.WordWrap = true;
        text.ScrollBars = ScrollBars.Vertical; text.BackColor = Color.White; text.Text = body;
        // The button's Cancel result together with CancelButton lets Escape close the window too.
        Button close = new Button(); close.Dock = DockStyle.Bottom; close.Height = 34; close.Text = L.T("btnClose"); close.DialogResult = DialogResult.Cancel;
        help.Controls.Add(text); help.Controls.Add(close); help.CancelButton = close; help.ShowDialog(this);
      }
    }
    private void MarkContentLabels() {
      // Passes a fixed set of result and status labels to TextAccessController.MarkContent in one
      // call.
      TextAccessController.MarkContent(new Label[] {finderStock,fitInfo,machInfo,listSummary,deutzSummary,deutzResultNote,deutzUnknown,
        volvoSummary,volvoNote,invSummary,fairStatus,fairEditionSummary,fairCatalogStatus,
        sTotals,cName,cInfo,cAccLine,cSummary,cStatus,cNotice,currencyStatus,currencyReportStatus,
        lcTaxNote,tkStatus,tkEtaLabel,tkGuess,trStatus,poTotals,
        sdStatus,sdBuyerPublic,
        oppStatus,oppProfileSummary,oppMarketMode,oppEuroMode,oppCensusMode});
    }

    private void TrackRfqBuyerEdits() {
      // Text and deadline edits mark the buyer editor dirty only outside sdLoading and when the
      // sender is enabled, so programmatic fills do not count.
      EventHandler changed=delegate(object sender,EventArgs e){ if(!sdLoading && ((Control)sender).Enabled) sdBuyerEditorDirty=true; };
      foreach(TextBox field in new TextBox[] {sdBuyerTitle,sdBuyerCompany,sdBuyerContact,sdBuyerDestination,sdBuyerNotes,sdBuyerMessage}) field.TextChanged+=changed;
      sdBuyerDeadline.ValueChanged+=changed;
      // Grid edits, added rows and removed rows count only while the grid is editable and not
      // loading.
      Action gridEdited=delegate { if(!sdLoading && !sdBuyerLines.ReadOnly) sdBuyerEditorDirty=true; };
      sdBuyerLines.CellValueChanged+=delegate { gridEdited(); };
      sdBuyerLines.RowsAdded+=delegate { gridEdited(); };
      sdBuyerLines.RowsRemoved+=delegate { gridEdited(); };
    }

    private void RequireRfqDeskRead() {
      // Requires both RFQ read permission and desk access, and rejects any call while the desk
      // reports busy.
      if (!RfqReadAllowed || !SdAllowed(true,false)) throw new InvalidOperationException(RfqText.T("noAccess"));
      if (sdBusy) throw new InvalidOperationException(SupplierDeskText.T("busy"));
    }
    private void SelectRfqBuyerTab() {
      RequireRfqDeskRead();
      // The buying page must sit in a TabControl, and the supplier desk page must still be among
      // the main tabs.
      TabControl book = sdBuyingPage==null?null:sdBuyingPage.Parent as TabControl;
      if (book==null || !mainTabs.TabPages.Contains(pgSupplierDesk)) throw new InvalidOperationException(RfqText.T("noAccess"));
      mainTabs.SelectedTab=pgSupplierDesk; book.SelectedTab=sdBuyingPage;
    }
    /// <summary>
    /// Accepts 1 to 81 ASCII letters, digits, hyphens or underscores. The id is checked before it
    /// is joined into store keys.
    /// </summary>
    private static bool RfqDeskId(string value) { return !String.IsNullOrEmpty(value) && value.Length<=81 && value.All(delegate(char c) { return (c>='a' && c<='z') || (c>='A' && c<='Z') || (c>='0' && c<='9') || c=='-' || c=='_'; }); }
    private void ShowRfqBuyer(RfqRequest request) {
      RequireRfqDeskRead(); string id = request.DeskId ?? "";
      // An empty id, or the buyer already shown, only switches tabs.
      if (id=="" || id==SdText(sdBuyer,"id")) { SelectRfqBuyerTab(); return; }
      if (!RfqDeskId(id)) throw new InvalidOperationException(RfqText.T("linkedMissing"));
      // The draft key is tried first and the snapshot key second. A loaded record must carry the
      // same id.
      SupplierDeskStore store=SdStore(); string localKey="buyer-draft-"+id;
      Dictionary<string,object> local=store.Load(localKey);
      if (local.Count==0) { localKey="buyer-snapshot-"+id; local=store.Load(localKey); }
      if (local.Count>0 && SdText(local,"id")!=id) throw new InvalidOperationException(RfqText.T("linkedMissing"));
      // Protect the Buyer's current edit before moving the single workflow aside.
      if (SdAllowed(true,true)) SdSaveBuyerLocal(); else if (sdBuyerEditorDirty) throw new InvalidOperationException(SupplierDeskText.T("keepBuyer"));
      // A stored record is shown without a remote call, with the list entry keyed as a draft, and
      // the status set to linkedLocal.
      if (local.Count>0) {
        SelectRfqBuyerTab(); SdShowBuyer(local); SelectRfqBuyerRecord(id,local,"buyer-draft-"+id); SdStatus("linkedLocal"); return;
      }
      // The getter, when set, replaces SupplierDeskApi.Buyer. Without it, in RfqTestData mode, the
      // call fails instead of reaching the live API.
      Func<Dictionary<string,object>,Dictionary<string,object>> getter=RfqSupplierDeskBuyer;
      if (getter==null && RfqTestData) throw new InvalidOperationException(RfqText.T("linkedMissing"));
      SelectRfqBuyerTab();
      Dictionary<string,object> query=SdMap("op","get","id",id);
      // SdRun performs the fetch and then the callback. The callback repeats the access check and
      // requires that the returned enquiry carry the requested id before accepting it.
      SdRun(true,false,delegate { return getter==null?SupplierDeskApi.Buyer(query):getter(query); }, delegate(Dictionary<string,object> result) {
        RequireRfqDeskRead(); Dictionary<string,object> enquiry=SdObj(result,"enquiry");
        if (SdText(enquiry,"id")!=id) throw new InvalidOperationException(RfqText.T("linkedMissing"));
        SdAcceptBuyer(result); SelectRfqBuyerRecord(id,enquiry,null);
      });
    }
    private void SelectRfqBuyerRecord(string id,Dictionary<string,object> enquiry,string localKey) {
      // sdLoading stays set while the selection changes, and the finally clears it even after the
      // early return.
      sdLoading=true;
      try {
        // A match needs both the same id and the same kind, local or remote; otherwise a new
        // record is appended and selected.
        for (int i=0;i<sdBuyerList.Items.Count;i++) { SdRecord item=sdBuyerList.Items[i] as SdRecord; if (item!=null && SdText(item.Data,"id")==id && item.Local==(localKey!=null)) { sdBuyerList.SelectedIndex=i; return; } }
        SdRecord entry=new SdRecord(); entry.Data=enquiry; entry.Local=localKey!=null; entry.Name=localKey; sdBuyerList.SelectedIndex=sdBuyerList.Items.Add(entry);
      } finally { sdLoading=false; }
    }

    private void ShowDeskFinderRequest() {
      // Collects the draft and every history request linked to the current buyer id; an invalid id
      // leaves the list empty.
      RequireRfqDeskRead(); string id=SdText(sdBuyer,"id"); RfqStore store=Rfq(); List<RfqRequest> matches=new List<RfqRequest>();
      if (RfqDeskId(id)) { if (store.Draft.DeskId==id) matches.Add(store.Draft); matches.AddRange(store.History.Where(delegate(RfqRequest request){ return request.DeskId==id; })); }
      RfqWindowOnce("request",delegate {
        // With one match or none, that match or null is opened directly. With none, the form is
        // created for a new request.
        RfqRequest selected=matches.FirstOrDefault();
        if (matches.Count>1) {
          using (Form chooser=new Form()) {
            chooser.Name="rfqLinkedRequestList";chooser.Text=RfqText.T("pickLinked");chooser.StartPosition=FormStartPosition.CenterParent;chooser.Width=480;chooser.Height=305;chooser.ShowInTaskbar=false;
            ListBox list=new ListBox();list.Dock=DockStyle.Fill;foreach (RfqRequest candidate in matches) list.Items.Add(candidate.Number+"  "+candidate.CreatedUtc);list.SelectedIndex=0;
            Button choose=new Button();choose.Dock=DockStyle.Bottom;choose.AutoSize=true;choose.Text=RfqText.T("openLinked");choose.DialogResult=DialogResult.OK;
            chooser.Controls.Add(list);chooser.Controls.Add(choose);chooser.AcceptButton=choose;list.DoubleClick+=delegate { if (list.SelectedIndex>=0) chooser.DialogResult=DialogResult.OK; };
            // Closing or cancelling the chooser opens nothing.
            if (chooser.ShowDialog(this)!=DialogResult.OK || list.SelectedIndex<0) return; selected=matches[list.SelectedIndex];
          }
        }
        // Access is checked again because the chooser may have waited on the user.
        RequireRfqDeskRead();
        using (Form form=RfqRequestFormFor(selected,matches.Count==0)) form.ShowDialog(this);
      });
      UpdateRfqFinderButtons();
    }
    private void BuildRfqFairButton(Control actions) {
      // Offered to a user who may write RFQs in this workspace (the button's own enabling rule).
      RfqFairContactsOffered=RfqWriteAllowed;
      // Without write rights no button is built, and the field stays null; the update and tour
      // methods check for that.
      if (!RfqFairContactsOffered) return; fairContactsButton=FairButton(actions);
      // Clicks pass through RfqGuarded before FairFindContacts runs.
      fairContactsButton.Name="fairContactsButton";fairContactsButton.Margin=new Padding(0,23,4,0);fairContactsButton.Click+=delegate { RfqGuarded(FairFindContacts); };
    }

    /// <summary>
    /// Adds the tour entry only when the button exists, with the text in five languages.
    /// </summary>
    private void DescribeRfqFairTour(ModuleTourBuilder t) { if (fairContactsButton!=null) t.Add(fairContactsButton,"Reads the e-mail, WhatsApp, WeChat and phone of the exhibitors in your results (all of them, or the ones you select) from their own websites and the official fair directory. Review each contact and the page it came from, keep the ones you want for requests for quotation, or save the list as CSV or Excel.","Lit l'e-mail, le WhatsApp, le WeChat et le téléphone des exposants de vos résultats (tous, ou ceux que vous choisissez) sur leur propre site et dans l'annuaire officiel du salon. Vérifiez chaque contact et sa page, gardez ceux utiles pour vos demandes de prix ou enregistrez la liste en CSV ou Excel.","Lee el correo, WhatsApp, WeChat y teléfono de los expositores de sus resultados (todos o los que elija) en su propio sitio y en el directorio oficial de la feria. Revise cada contacto y su página, guarde los que quiera para sus solicitudes de cotización o guarde la lista en CSV o Excel.","Liest E-Mail, WhatsApp, WeChat und Telefon der Aussteller in Ihren Ergebnissen (alle oder die gewählten) von ihren eigenen Websites und aus dem offiziellen Messeverzeichnis. Jeden Kontakt mit seiner Seite prüfen, die gewünschten für Preisanfragen behalten oder die Liste als CSV oder Excel speichern.","从参展商官网和展会官方名录读取结果中参展商（全部或所选）的邮箱、WhatsApp、微信和电话。核对每条联系方式及其来源页面，保留需要的用于询价，或将列表保存为 CSV 或 Excel。"); }
    private void UpdateRfqFairButton(bool premium,bool writable,bool employeeWrite) {
      if (fairContactsButton==null) return;
      fairContactsButton.Text=RfqText.T("findContacts");
      // Any live listed result may be the single chosen check. Fair Contacts itself
      // decides multi-selection vs Yes/No for all listed rows.
      fairContactsButton.Enabled=!fairBusy && premium!=false && writable!=false && employeeWrite!=false && RfqWriteAllowed && fairResults!=null && fairResults.Items.Count>0;
    }

    // ---- Fair Contacts: listed rows and selected rows ----
    // Exhibitor-bearing rows from the current result list. Independent
    // snapshots keep a running check away from live Results state.
    private List<FairResult> FairListedRows() {
      // Keeps rows whose Tag is a FairResult with an exhibitor and drops the rest; each call
      // builds a new list.
      return fairResults==null ? new List<FairResult>() : fairResults.Items.Cast<ListViewItem>().Select(item => item.Tag as FairResult).Where(r => r!=null && r.Exhibitor!=null).ToList();
    }
    private List<FairResult> FairSelectedRows() {
      return fairResults==null ? new List<FairResult>() : fairResults.SelectedItems.Cast<ListViewItem>().Select(item => item.Tag as FairResult).Where(r => r!=null && r.Exhibitor!=null).ToList();
    }
    // Several selected rows are the target; one selected row among several asks
    // whether to check all listed rows or only that one.
    private void FairFindContacts() {
      // A failed premium check returns quietly; the employee and RFQ write checks follow.
      if (!FairRequirePremium()) return;
      EmployeeAccess.Require("tradefairs.write"); RfqRequireWrite();
      List<FairResult> listed=FairListedRows(), selected=FairSelectedRows();
      if (listed.Count==0) { FairMessage(RfqText.T("searchFirst")); return; }
      List<FairResult> targets;
      // Two or more selected rows are the target. One selected row among several listed asks for
      // the scope: Yes checks all listed rows, No checks only the selected one, and any other
      // answer cancels. Otherwise all listed rows are checked.
      if (selected.Count>=2) targets=selected;
      else if (selected.Count==1 && listed.Count>1) {
        DialogResult scope=RfqAskScope(Math.Min(listed.Count,ContactListLimit),listed.Count,selected[0].Exhibitor.Name);
        if (scope!=DialogResult.Yes && scope!=DialogResult.No) return;
        targets=scope==DialogResult.Yes?listed:selected;
      } else targets=listed;
      // The count is taken before the list is capped at ContactListLimit. With a limit of 100 and
      // 250 targets, 100 are sent and 250 is reported as requested.
      int requested=targets.Count;
      // Each target carries both its fair row and its exhibitor; when the review ends, the fair
      // actions are refreshed.
      RfqFindAndReview(this,targets.Take(ContactListLimit).Select(r => new RfqContactTarget { Fair=r, Exhibitor=r.Exhibitor }).ToList(),delegate { FairUpdateActions(); },requested);
    }
  }
}
