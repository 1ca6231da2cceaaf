/*
 * Shows and edits a buyer enquiry in the supplier desk, and sends it to the buyer API. SdShowBuyer
 * fills the editor, invitation grid and quote comparison from an enquiry dictionary. Mutations and
 * publishing send that dictionary through SdRun, and SdAcceptBuyer loads each reply back into the
 * editor. A draft message is kept for each invitation in sdBuyerUnsent, keyed by sdMessageInvite,
 * and SdBuyerMessages swaps these drafts as the selected invitation changes. Company-profile
 * helpers prefill new transactions and decide which business profile is shared; part-choice guards
 * check permissions and state before and after the part picker runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
namespace ValroLor {
  public partial class MainForm : Form {
    /// <summary>
    /// Fills every buyer control from enquiry e. sdLoading stays true for the whole fill and is
    /// reset in finally, even if a step throws.
    /// </summary>
    void SdShowBuyer(Dictionary<string,object> e){
      sdLoading=true;
      try{
        bool changed=SdText(sdBuyer,"id")!=SdText(e,"id");
        // When the same enquiry is reloaded, the draft typed for the current invitation is saved
        // before the message box is cleared, so a refresh does not lose it.
        if(!changed && sdMessageInvite!="")sdBuyerUnsent[sdMessageInvite]=sdBuyerMessage.Text;
        // A different enquiry, or a reply that carries _unsentMessages, replaces the whole draft
        // map instead of merging into it.
        if(changed || e.ContainsKey("_unsentMessages"))sdBuyerUnsent=new Dictionary<string,object>(SdObj(e,"_unsentMessages"));
        // Resetting sdMessageInvite means the SdBuyerMessages call at the end sees a changed
        // selection and loads that invitation's draft without saving anything over it.
        sdMessageInvite="";sdBuyerMessage.Clear();
        sdBuyer=e; sdBuyerProfileChanged=string.Equals(SdText(e,"_businessProfileChanged"),"true",StringComparison.OrdinalIgnoreCase);
        if(SdText(e,"id")!="")sdBuyerLocal="buyer-draft-"+SdSafe(SdText(e,"id"));
        // This text stays only when no invitation row is current; otherwise SdBuyerMessages
        // replaces it with the draft of the selected invitation.
        sdBuyerMessage.Text=SdText(e,"_unsentMessage");
        sdBuyerTitle.Text=SdText(e,"title");SdBuyerPublicCaption();sdBuyerCompany.Text=SdText(e,"company");sdBuyerContact.Text=SdText(e,"contact");sdBuyerDestination.Text=SdText(e,"destination");
        // A new enquiry (empty id) passes 30 as the last argument and a saved one passes 0.
        SdSetDate(sdBuyerDeadline,SdText(e,"deadline"),SdText(e,"id")==""?30:0);sdBuyerNotes.Text=SdText(e,"notes");
        SdFillGrid(sdBuyerLines,SdArr(e,"lines"),SdLineFields);sdInvitations.Rows.Clear();sdComparison.Rows.Clear();
        foreach(object invitationValue in SdArr(e,"invitations")){
          Dictionary<string,object> i=SdObj(invitationValue);
          int n=sdInvitations.Rows.Add(SdText(i,"supplierLabel"),SdText(i,"state"),SdDisplayTime(SdText(i,"expiresAt")));sdInvitations.Rows[n].Tag=i;
          foreach(object revision in SdArr(i,"quotes")){
            // The row Tag gets a top-level copy of the revision with _invitationId added, so the
            // added key stays out of the enquiry's own data.
            Dictionary<string,object> q=new Dictionary<string,object>(SdObj(revision));q["_invitationId"]=SdText(i,"id");
            string fastest="",leads="";
            // Joins the availability and lead time of each flattened offer row, each followed by
            // "; ". For example, two rows with lead times "5 days" and "2 weeks" give "5 days; 2
            // weeks; ".
            foreach(Dictionary<string,object> row in SupplierDeskOffers.Flatten(q)){if(SdText(row,"availability")!="")fastest+=SdText(row,"availability")+"; ";if(SdText(row,"leadTime")!="")leads+=SdText(row,"leadTime")+"; ";}
            // A revision counts as chosen only when both the selection's invitationId and its
            // quoteRevision match this row.
            Dictionary<string,object> sel=SdObj(e,"selection");bool chosen=SdText(sel,"invitationId")==SdText(i,"id") && SdText(sel,"quoteRevision")==SdText(q,"revision");
            // Only the chosen row shows selectedTotal, and its label depends on whether
            // selectionComplete is "true" in any letter case.
            int r=sdComparison.Rows.Add(SdText(i,"supplierLabel"),SdText(q,"revision"),SdText(q,"currency"),SupplierDeskOffers.TotalLabel(q),chosen?SdText(sel,"selectedTotal"):"",chosen?(string.Equals(SdText(sel,"selectionComplete"),"true",StringComparison.OrdinalIgnoreCase)?"Total — all items priced":"Subtotal — review remaining items"):"",fastest,leads);sdComparison.Rows[r].Tag=q;
          }
        }
        // Moves the current cell to the row whose invitation id matches _unsentInvitationId, or to
        // row 0 when none matches; if several match, the last one wins.
        if(sdInvitations.Rows.Count>0){int pending=0;for(int r=0;r<sdInvitations.Rows.Count;r++)if(SdText(SdObj(sdInvitations.Rows[r].Tag),"id")==SdText(e,"_unsentInvitationId"))pending=r;sdInvitations.CurrentCell=sdInvitations.Rows[pending].Cells[0];}
        SdBuyerMessages();sdBuyerEditorDirty=false;
      } finally { sdLoading=false; }
    }
    /// <summary>
    /// Falls back to the enquiry id while no publicNumber has been assigned.
    /// </summary>
    void SdBuyerPublicCaption(){ if(sdBuyerPublic!=null)sdBuyerPublic.Text=SupplierDeskText.T("publicNumber")+": "+(SdText(sdBuyer,"publicNumber")==""?SdText(sdBuyer,"id"):SdText(sdBuyer,"publicNumber")); }
    /// <summary>
    /// Takes a buyer API reply. An empty enquiry returns at once, so neither the snapshot nor any
    /// invite code is stored.
    /// </summary>
    void SdAcceptBuyer(Dictionary<string,object> result){
      SdTimeZoneCapability(true,result);
      Dictionary<string,object> d=SdObj(result,"enquiry"); if(d.Count==0)return; SdShowBuyer(d);
      // Saves the accepted enquiry locally under a key built from its id, only when
      // SdAllowed(true,true) permits it.
      if(SdAllowed(true,true))SdStore().Save("buyer-snapshot-"+SdSafe(SdText(d,"id")),d);
      string code=SdText(result,"code"),inv=SdText(result,"invitationId");
      // Stores the invite code and link as secrets keyed by invitation id, then selects that
      // invitation's row so the new invite is the one in focus.
      if(code!="" && inv!="" && SdAllowed(true,true)) {SdStore().SaveSecret("invite-code-"+SdSafe(inv),code);SdStore().SaveSecret("invite-link-"+SdSafe(inv),SdText(result,"link"));foreach(DataGridViewRow row in sdInvitations.Rows)if(SdText(SdObj(row.Tag),"id")==inv){sdInvitations.ClearSelection();row.Selected=true;sdInvitations.CurrentCell=row.Cells[0];break;}}
    }
    string SdSelectedInvite(){if(sdInvitations.CurrentRow==null)throw new InvalidOperationException(SupplierDeskText.T("select"));return SdText(SdObj(sdInvitations.CurrentRow.Tag),"id");}
    Dictionary<string,object> SdSelectedQuote(){if(sdComparison.CurrentRow==null)throw new InvalidOperationException(SupplierDeskText.T("select"));return SdObj(sdComparison.CurrentRow.Tag);}
    /// <summary>
    /// Copies the stored code or link of the selected invitation. An empty stored value raises the
    /// reissue message instead of copying.
    /// </summary>
    void SdCopyInvite(bool link){SdRequire(true,false);string key=SdStore().LoadSecret((link?"invite-link-":"invite-code-")+SdSafe(SdSelectedInvite()));if(key=="")throw new InvalidOperationException(SupplierDeskText.T("reissue"));Clipboard.SetText(key);}
    /// <summary>
    /// Saves the outgoing invitation's draft and loads the incoming one only when the selection
    /// changes. The conversation text is rebuilt on every call.
    /// </summary>
    void SdBuyerMessages(){
      if(sdBuyerConversation==null)return;
      string selected=sdInvitations.CurrentRow==null?"":SdText(SdObj(sdInvitations.CurrentRow.Tag),"id");
      if(selected!=sdMessageInvite){
        if(sdMessageInvite!="")sdBuyerUnsent[sdMessageInvite]=sdBuyerMessage.Text;
        sdMessageInvite=selected;sdBuyerMessage.Text=SdText(sdBuyerUnsent,selected);
      }
      sdBuyerConversation.Text=sdInvitations.CurrentRow==null?"":SdMessages(SdArr(SdObj(sdInvitations.CurrentRow.Tag),"messages"));
      SdRefreshChatClocks();
    }
    /// <summary>
    /// Writes each message as "time · author", a line break, the text, then a blank line from the
    /// trailing line break plus AppendLine.
    /// </summary>
    static string SdMessages(List<object> messages){StringBuilder b=new StringBuilder();foreach(object v in messages){Dictionary<string,object> m=SdObj(v);b.AppendLine(SdDisplayTime(SdText(m,"createdAt"))+" · "+SdText(m,"author")+"\r\n"+SdText(m,"text")+"\r\n");}return b.ToString();}
    /// <summary>
    /// Sends one buyer operation. The local draft is saved first, and version falls back to 0 when
    /// the enquiry has none.
    /// </summary>
    void SdBuyerMutation(string op,Dictionary<string,object> extra){
      SdRequire(true,true);SdSaveBuyerLocal();Dictionary<string,object> req=SdMap("op",op);string id=SdText(sdBuyer,"id");
      if(id!="")req["id"]=id;req["version"]=SdValue(sdBuyer,"version") ?? 0;
      // Only "save" carries the captured enquiry; any other op needs an id, so it is refused for
      // an enquiry never saved online.
      if(op=="save")req["enquiry"]=SdCaptureBuyer(false);else if(id=="")throw new InvalidOperationException(SupplierDeskText.T("online"));
      // Keys in extra are copied last, so they override op, id or version when present.
      if(extra!=null)foreach(KeyValuePair<string,object> p in extra)req[p.Key]=p.Value;
      SdAttachTimeZone(req);
      // The requestId comes from SdPending before the call runs. On success, a "message" op clears
      // the draft of the invitation it was sent to before the reply is loaded.
      req["requestId"]=SdPending("buyer-"+op,req);SdRun(true,true,()=>SupplierDeskApi.Buyer(req),r=>{if(op=="message"){sdBuyerUnsent[SdText(req,"invitationId")]="";sdBuyerMessage.Clear();}SdAcceptBuyer(r);});
    }
    /// <summary>
    /// Compares the editor capture with the last loaded enquiry: the profile flag, six header
    /// fields, line count, then each line's id, its SdLineFields and its manufacturer preferences.
    /// Swapping two lines changes the id found at each index and so returns true.
    /// </summary>
    bool SdBuyerNeedsSave(Dictionary<string,object> editor) {
      if(sdBuyerProfileChanged)return true;
      foreach(string field in new[]{"title","company","contact","destination","deadline","notes"})
        if(SdText(editor,field)!=SdText(sdBuyer,field))return true;
      List<object> editedLines=SdArr(editor,"lines"),savedLines=SdArr(sdBuyer,"lines");
      if(editedLines.Count!=savedLines.Count)return true;
      for(int i=0;i<editedLines.Count;i++){
        Dictionary<string,object> line=SdObj(editedLines[i]),saved=SdObj(savedLines[i]);
        if(SdText(line,"id")!=SdText(saved,"id"))return true;
        foreach(string field in SdLineFields)if(SdText(line,field)!=SdText(saved,field))return true;
        // Preferences are compared by their JSON encoding, so the same manufacturers in another
        // order count as a change.
        if(SupplierDeskJson.Encode(SdArr(line,"manufacturerPreferences")) != SupplierDeskJson.Encode(SdArr(saved,"manufacturerPreferences")))return true;
      }
      return false;
    }
    /// <summary>
    /// Capture runs once before the confirmation prompt, with its result discarded. An unchanged
    /// saved enquiry is published directly. Otherwise it is saved first, and publish runs in the
    /// save callback after SdAcceptBuyer has loaded the new version it reads.
    /// </summary>
    void SdPublishBuyer(){SdRequire(true,true);SdCaptureBuyer(true);if(MessageBox.Show(this,SupplierDeskText.T("revWarning"),SupplierDeskText.T("publish"),MessageBoxButtons.OKCancel,MessageBoxIcon.Asterisk)!=DialogResult.OK)return;if(SdText(sdBuyer,"id")!="" && !SdBuyerNeedsSave(SdCaptureBuyer(true))){SdBuyerMutation("publish",null);return;}SdSaveBuyerLocal();Dictionary<string,object> save=SdMap("op","save","version",SdValue(sdBuyer,"version") ?? 0,"enquiry",SdCaptureBuyer(true));if(SdText(sdBuyer,"id")!="")save["id"]=SdText(sdBuyer,"id");SdAttachTimeZone(save);save["requestId"]=SdPending("buyer-save",save);SdRun(true,true,()=>SupplierDeskApi.Buyer(save),result=>{SdAcceptBuyer(result);SdBuyerMutation("publish",null);});}
    /// <summary>
    /// Requires a saved enquiry. Access is checked again after the folder dialog closes, and the
    /// status label then shows the written path.
    /// </summary>
    void SdExportBuyer(bool pdf){SdRequire(true,false);if(SdText(sdBuyer,"id")=="")throw new InvalidOperationException(SupplierDeskText.T("select"));using(FolderBrowserDialog f=new FolderBrowserDialog()){if(f.ShowDialog(this)==DialogResult.OK){SdRequire(true,false);string path=SupplierDeskExport.Write(f.SelectedPath,sdBuyer,pdf);sdLabels.Remove(sdStatus);sdStatus.Text=path;}}}
    void SupplierDeskApplyCompanyProfile() {
      if(sdBuyingPage==null || sdSupplyingPage==null || ims == null || !ims.Loaded)return;
      CompanyProfile profile=CompanyProfileStore.Load(ims);
      TabControl tabs=sdBuyingPage.Parent as TabControl;
      if(tabs != null) {
        // Role "supplier" opens the supplying tab; any other role opens the buying tab.
        TabPage selectedTab=profile.Role=="supplier" ? sdSupplyingPage : sdBuyingPage;
        if(tabs.TabPages.Contains(selectedTab))tabs.SelectedTab=selectedTab;
      }
      SdCompanyPreferenceCaption();SdRefreshChatClocks();
    }
    void SdCompanyPreferenceCaption() {
      if(sdWorkspacePreference==null || ims == null || !ims.Loaded)return;
      string role=CompanyProfileStore.Load(ims).Role;
      // "buyer" maps to buying, "supplier" to supplying, and any other value to both.
      sdWorkspacePreference.Text=SupplierDeskText.T("workspacePreference")+": "+SupplierDeskText.T(role=="buyer" ? "buying" : role=="supplier" ? "supplying" : "both");
    }
    /// <summary>
    /// Trims and uppercases the value, maps "DA" to DZD, keeps any other three letters A–Z, and
    /// returns "" for anything else. " eur " gives "EUR"; "€" gives "".
    /// </summary>
    static string SdIsoCurrency(string value) {
      value=(value ?? "").Trim().ToUpperInvariant();
      return value=="DA" ? "DZD" : System.Text.RegularExpressions.Regex.IsMatch(value,"^[A-Z]{3}$") ? value : "";
    }
    /// <summary>
    /// Builds prefill fields from the company profile. An incomplete profile yields an empty map.
    /// </summary>
    Dictionary<string,object> SdNewCompanyTransaction(bool buyer) {
      CompanyProfile profile=CompanyProfileStore.Load(ims);
      var businessProfile=CompanyProfileStore.Snapshot(ims);
      var fields=new Dictionary<string,object>();
      if(!profile.Completed)return fields;
      fields["company"]=profile.Company;
      // Blank phone or email parts are skipped, so one value alone appears without a separator.
      fields["contact"]=string.Join(" · ",new[]{profile.Phone,profile.Email}.Where(s=>!string.IsNullOrWhiteSpace(s)).ToArray());
      if(buyer)fields["destination"]=string.Join(", ",new[]{profile.Address,profile.Country}.Where(s=>!string.IsNullOrWhiteSpace(s)).ToArray());
      else {
        string iso=SdIsoCurrency(profile.Currency);
        if(iso=="") {
          // A missing setting leaves questionCurrency null, which SdIsoCurrency turns into "".
          string questionCurrency;ims.Settings.TryGetValue("currency",out questionCurrency);iso=SdIsoCurrency(questionCurrency);
        }
        fields["currency"]=iso;
      }
      if(businessProfile != null && businessProfile.Count>0){
        // The JSON round trip gives a separate copy, so normalizing its currency leaves the stored
        // snapshot unchanged.
        Dictionary<string,object> legal=SupplierDeskJson.Decode(SupplierDeskJson.Encode(businessProfile));
        if(legal.ContainsKey("currency"))legal["currency"]=SdIsoCurrency(Convert.ToString(legal["currency"]));
        fields["businessProfile"]=legal;
      }
      return fields;
    }
    void SdClearBusinessProfile(bool buyer) {
      // Setting the profile changed flag makes SdBuyerNeedsSave report a change, so the removal is
      // saved.
      if(buyer) { sdBuyer["businessProfile"]=null;sdBuyerProfileChanged=true;sdBuyerEditorDirty=true; }
      else { sdQuoteBusinessProfile=null;sdQuoteProfilePresent=true; }
    }
    /// <summary>
    /// Returns the profile to share for this transaction, or null. If the company typed in the
    /// editor differs from the profile's company (trimmed, ordinal and case-sensitive), the profile
    /// is cleared as a side effect. "Acme" against "Acme Ltd" clears it.
    /// </summary>
    Dictionary<string,object> SdTransactionBusinessProfile(bool buyer) {
      Dictionary<string,object> shared=buyer ? SdValue(sdBuyer,"businessProfile") as Dictionary<string,object> : sdQuoteBusinessProfile;
      if(shared==null || shared.Count==0)return null;
      string company=buyer ? sdBuyerCompany.Text : sdQuoteCompany.Text;
      if(!string.Equals(company.Trim(),SdText(shared,"company").Trim(),StringComparison.Ordinal)) {
        SdClearBusinessProfile(buyer);return null;
      }
      // Works on a copy and overwrites company and contact with the editor text, so the shared
      // values follow what the user typed.
      Dictionary<string,object> result=SupplierDeskJson.Decode(SupplierDeskJson.Encode(shared));
      result["company"]=company;result["contact"]=buyer ? sdBuyerContact.Text : sdQuoteContact.Text;
      return result;
    }
    /// <summary>
    /// Shows the profile that would be shared. Building it may already clear a mismatched profile.
    /// </summary>
    void SdReviewCompanyDetails(bool buyer) {
      SdRequire(buyer,false);
      Dictionary<string,object> shared=SdTransactionBusinessProfile(buyer);
      var details=new StringBuilder();
      details.AppendLine(SupplierDeskText.T("shareProfileNotice"));details.AppendLine();
      if(shared == null)details.AppendLine(SupplierDeskText.T("noSharedProfile"));
      else {
        foreach(string field in new[]{"company","contact","address","country","language","currency"})
          details.AppendLine(SupplierDeskText.T(field)+": "+SdText(shared,field));
        foreach(object obj in SdArr(shared,"identifiers")){
          Dictionary<string,object> identifier=SdObj(obj);
          details.AppendLine(SdText(identifier,"label")+": "+SdText(identifier,"value"));
        }
      }
      using(Form dialog=new Form{Text=SupplierDeskText.T("reviewCompany"),Font=Font,Size=new Size(760,540),MinimumSize=new Size(580,400),
       StartPosition=FormStartPosition.CenterParent,BackColor=Color.FromArgb(247,244,235),MinimizeBox=false}){
        TextBox body=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Text=details.ToString()};
        FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,Padding=new Padding(8)};
        // Clear is enabled only with a profile to clear and write access; a supplier also needs
        // SdSupplierCanWrite.
        Button clear=new Button{Text=SupplierDeskText.T("clearSharedProfile"),AutoSize=true,Enabled=shared != null && SdAllowed(buyer,true) && (buyer || SdSupplierCanWrite())};
        Button close=new Button{Text=SupplierDeskText.T("closeReview"),AutoSize=true,DialogResult=DialogResult.Cancel};
        buttons.Controls.Add(clear);buttons.Controls.Add(close);
        // Permissions are checked again on click. A failure shows its message in the dialog body
        // and disables the button.
        clear.Click+=(s,e)=>{try{SdRequire(buyer,true);if(!buyer)SdRequireSupplierWrite();SdClearBusinessProfile(buyer);dialog.Close();}catch(Exception ex){body.Text=ex.Message;clear.Enabled=false;}};
        dialog.Controls.Add(body);dialog.Controls.Add(buttons);dialog.CancelButton=close;dialog.ShowDialog(this);
      }
    }
    /// <summary>
    /// Runs the checks needed before and after part picking: plan and employee access, write
    /// access, not busy, and a state that still allows edits (empty, draft or open for a buyer;
    /// empty or open for a supplier, plus supplier write access).
    /// </summary>
    void SdRequirePartChoice(bool buyer) {
      PlanAccess.Require("parts");EmployeeAccess.Require("data.read");
      SdRequire(buyer,true);
      if(sdBusy)throw new InvalidOperationException(SupplierDeskText.T("denied"));
      if(buyer){string state=SdText(sdBuyer,"state");if(state!="" && state!="draft" && state!="open")throw new InvalidOperationException(SupplierDeskText.T("denied"));}
      else {
        SdRequireSupplierWrite();
        string state=SdText(SdObj(sdSupplierView,"enquiry"),"state");
        if(state!="" && state!="open")throw new InvalidOperationException(SupplierDeskText.T("denied"));
      }
    }
    void SupplierDeskChoosePart(bool buyer) {
      SdRequirePartChoice(buyer);
      var context=buyer ? sdBuyer : sdSupplierView;
      var expectedRequest=buyer ? new Dictionary<string,object>() : SdCurrentRequest();
      if(!buyer && expectedRequest.Count==0)throw new InvalidOperationException(SupplierDeskText.T("selectPartLine"));
      // Captures the request id and revision before the picker opens, using sdEditingRevision when
      // it is set and sdShownRevision otherwise, in invariant culture.
      string expectedRequestId=SdText(expectedRequest,"id"),expectedRequestRevision=Convert.ToString(sdEditingRevision ?? sdShownRevision,System.Globalization.CultureInfo.InvariantCulture);
      string requestedReference=buyer ? "" : SdText(expectedRequest,"reference");
      var session=PrepareManufacturerSession();
      // Checked again after the session is prepared, and passed to the picker as a callback, so a
      // change during these steps is caught.
      SdRequirePartChoice(buyer);
      using(var picker=new SupplierDeskPartPicker(session,buyer,requestedReference,Font,()=>SdRequirePartChoice(buyer))) {
        picker.SelectEquipmentBrand(buyer ? Convert.ToString(brandBox.SelectedItem) : SdText(expectedRequest,"brand"));
        if(!buyer)picker.BindRequestedReference(SdText(expectedRequest,"brand"),SdText(expectedRequest,"reference"));
        picker.Icon=Icon;
        if(picker.ShowDialog(this)!=DialogResult.OK)return;
        if(buyer){
          SdApplyChosenParts(true,picker.SelectedParts,context,null);
          if(picker.SelectedManufacturers!=null){
            // Preferences attach to the last non-new row, which is the last part appended when any
            // were chosen.
            var target=sdBuyerLines.Rows.Cast<DataGridViewRow>().Where(r=>!r.IsNewRow).LastOrDefault();
            if(target!=null)SdObj(target.Tag)["manufacturerPreferences"]=picker.SelectedManufacturers.Select(x=>(object)x).ToList();
          }
          return;
        }
        SdApplyManufacturerChoices(picker,context,expectedRequestId,expectedRequestRevision);
      }
    }
    void SdApplyChosenParts(bool buyer,List<CatalogPart> chosen,object context,DataGridViewRow row){
      SdRequirePartChoice(buyer);
      // Bind every mutation to the exact transaction context rather than whichever control has focus now.
      if(!ReferenceEquals(context,buyer ? (object)sdBuyer : sdSupplierView))throw new InvalidOperationException(SupplierDeskText.T("denied"));
      if(chosen==null || chosen.Count==0)return;
      if(buyer) {
        sdBuyerLines.EndEdit();
        int current=sdBuyerLines.Rows.Cast<DataGridViewRow>().Count(r=>!r.IsNewRow);
        // Caps the grid at 500 lines. With 498 lines and 3 chosen parts, 3 > 2 and it throws.
        if(chosen.Count>500-current)throw new InvalidOperationException(SupplierDeskText.T("quantityReview"));
        // Each new line gets a fresh 32-character hex id, with unit and quantity left blank for
        // the user to fill in.
        foreach(CatalogPart part in chosen){int i=sdBuyerLines.Rows.Add(part.Brand,part.DisplayNumber,part.Name,"","");sdBuyerLines.Rows[i].Tag=SdMap("id",Guid.NewGuid().ToString("N"));}
        SdStatus("quantityReview");return;
      }
      Dictionary<string,object> request=SdCurrentRequest();string id=SdText(request,"id");
      if(id=="")throw new InvalidOperationException(SupplierDeskText.T("selectPartLine"));
      // Grid edits are stored into sdOfferGroups before counting, so the limits see current
      // offers.
      SdStoreActiveOffers();
      List<object> offers;if(!sdOfferGroups.TryGetValue(id,out offers))offers=new List<object>();
      // Allows 16 offers per item and 1000 in total. With 14 existing offers and 3 chosen, 17 > 16
      // and it throws.
      if(offers.Count+chosen.Count>16 || sdOfferGroups.Values.Sum(g=>g.Count)+chosen.Count>1000)throw new InvalidOperationException("Use at most 16 offers per requested item and 1000 per quotation.");
      foreach(CatalogPart part in chosen){Dictionary<string,object> offer=SdNewOffer(request);offer["manufacturer"]=part.Brand;offer["offeredReference"]=part.DisplayNumber;offer["description"]=part.Name;offer["unit"]="";offer["quantity"]="";offer["remarks"]="Manual alternative; review original anchor and physical unit.";offers.Add(offer);}
      sdOfferGroups[id]=offers;SdDisplayActiveOffers();SdStatus("alternativeReview");
    }
  }
}
