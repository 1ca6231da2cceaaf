/*
 * Walks a user through booking a hotel stay as a Windows Forms control: stay inputs and search, a
 * result list narrowed by local distance and star filters, offer details and photos, a priced
 * quote with guest and billing entry, checkout, booking-status polling, cancellation and a
 * confirmation download. Each network call runs on its own BackgroundWorker and captures one of
 * four generation counters; its completion does nothing unless that counter is unchanged, the view
 * is open and FairHotels.Allowed still holds. RefreshAccess recomputes every enabled and visible
 * state after each change and then raises StateChanged. While `filling` is set, change handlers
 * ignore values the code writes itself. Once checkout starts or a booking token exists,
 * ReservationLocked freezes the inputs, and edition changes wait until StartNewStay.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace ValroLor {
sealed class FairHotelsView:UserControl{
/// <summary>
/// Stored as editionIdentity in any-destination mode, so SetContext can tell that mode apart from
/// the newline-joined Identity of an edition.
/// </summary>
const string AnyIdentity="\u0001any destination";
const string HeadingJoin="  —  ";
/// <summary>
/// One glow pulse in milliseconds for PaintGlow. The same value also sets the status clock interval
/// and the width cap of the policy checkbox in the constructor.
/// </summary>
const int GlowPeriod=1000;
static readonly Color GlowGold=Color.FromArgb(239,183,0);
static readonly Color GlowLight=Color.FromArgb(255,226,128);
static readonly Color GlowInk=Color.FromArgb(24,28,26);
/// <summary>
/// The open enlarged-photo window and the offer whose gallery it shows. FollowGallery pushes a
/// refreshed gallery only while that offer is still the one being viewed.
/// </summary>
FairHotelPhotoViewer largePhoto;FairHotelOffer largePhotoHotel;
internal Action<Form> PhotoWindowOpening;
internal Func<string> WorkspaceFolder;
/// <summary>
/// activeScope is the reservation scope that owns the current booking; RefreshAccess drops the
/// booking once the workspace scope differs. reservationSaved marks a booking that has a recovery
/// record, which lets CanBrowseRecent allow switching away before it resolves.
/// </summary>
string activeScope="",cancellationNotice="";bool reservationSaved;
internal readonly ComboBox FairDistanceFrom,FairDistanceTo,CentreDistanceFrom,CentreDistanceTo,StarFilter;
internal readonly Button ResetResultFilters;internal readonly Label ResultFilterSummary;
/// <summary>
/// renderingResultFilters makes PickHotel ignore selection events while the list is rebuilt.
/// resultFilterInvalid is set when Validate rejected the combo values. fittingAdvice stops
/// FitStrictAdvice from re-entering through the layout events it triggers.
/// </summary>
FairHotelResultFilters resultFilters=new FairHotelResultFilters();bool renderingResultFilters,resultFilterInvalid,fittingAdvice;
/// <summary>
/// A distance-filter entry in which a null Value means no limit and is shown as the "any" text.
/// </summary>
sealed class DistanceChoice{
 internal Decimal?Value;
 public override string ToString(){return Value.HasValue?Value.Value.ToString(CultureInfo.CurrentCulture)+" km":L.T("hotelFilterAny");}
}
/// <summary>
/// A star-filter entry. Minimum 0 means no filter, equal Minimum and Maximum means an exact count,
/// and a Maximum of 0 with a positive Minimum reads as "at least", e.g. Minimum 4 gives the
/// minimum-stars text.
/// </summary>
sealed class StarChoice{
 internal int Minimum,Maximum;
 public override string ToString(){
  if(Minimum==0)return L.T("hotelFilterAnyStars");
  return Maximum==Minimum?L.F("hotelFilterExactStars",Minimum):L.F("hotelFilterMinimumStars",Minimum);
 }
}
internal readonly TextBox City,Country,Children,Nationality,Currency;
internal readonly DateTimePicker CheckIn,CheckOut;
internal readonly NumericUpDown Adults,Rooms;
internal readonly ListView Hotels;
internal readonly Button SearchButton,ContinueButton,PreviousPhoto,NextPhoto,SubmitButton,RefreshStatusButton,ResumePaymentButton,NewStayButton,DownloadConfirmationButton,RecheckButton,CancelBookingButton,RecentBookingsButton;
internal readonly PictureBox Photo;internal readonly Label Status,PhotoStatus;
internal readonly TextBox HolderFirstName,HolderLastName,HolderEmail,HolderPhone;
internal readonly CheckBox AcceptedPolicy,FreeCancellationFilter,ArrivalCancellationFilter,BreakfastFilter,BusinessExpense;
internal readonly TextBox BillingCompany,BillingAddress,BillingTaxId;
internal readonly ComboBox DestinationCountry;
/// <summary>
/// The three advice buttons are fixed. strictActions holds the action each one currently runs, and
/// strictUsed records which are shown, so UpdateStrictAdvice re-lays out only when that set
/// changes.
/// </summary>
internal readonly Label StrictMessage;internal readonly Button[]StrictActions=new Button[3];
readonly Action[]strictActions=new Action[3];readonly bool[]strictUsed=new bool[3];
readonly FlowLayoutPanel strictButtons;readonly SplitContainer resultSplit;
/// <summary>
/// The *Order arrays keep the intended child order of their panels for KeepOrder to restore.
/// listShareBeforeAdvice is the fraction of the split height the list had before advice enlarged
/// it; 0 means nothing is saved.
/// </summary>
readonly Control countryField,destinationCountryField;readonly Control[]searchOrder,fieldOrder,resultFilterOrder,listOrder;bool anyDestination,pendingAny,strictShown;double listShareBeforeAdvice;
/// <summary>
/// fairColumnWidth remembers the fair-distance column width while that column is hidden.
/// autoCurrency is the currency last filled in automatically. lastDestination is static, so it
/// outlives this instance and prefills the next any-destination view.
/// </summary>
int fairColumnWidth=110;string autoCurrency="";static DestinationMemory lastDestination;
internal event EventHandler StateChanged;
internal bool AnyDestination{get{return anyDestination;}}
internal bool ReservationActive{get{return ReservationLocked;}}
internal bool HasStay{get{return initial!=null;}}
internal event Action<string,string>PaymentRequested;
internal Func<bool>TourNavigating;
bool IsTourNavigating{get{return TourNavigating!=null&&TourNavigating();}}
internal string BookingToken{get{return bookingToken;}}
/// <summary>
/// Locked while checkout runs, while its outcome is unknown, or while a booking token is held.
/// </summary>
bool ReservationLocked{get{return checkoutInFlight||checkoutUnknown||bookingToken.Length>0;}}
/// <summary>
/// Resolved only when no checkout, status or cancellation work runs and the latest booking status
/// is terminal. This gates NewStayButton and StartNewStay.
/// </summary>
bool ReservationResolved{get{return!checkoutInFlight&&!checkoutUnknown&&!cancellationBusy&&bookingStatus!=null&&bookingStatus.Terminal;}}
readonly TabControl steps;readonly TabPage searchPage,reviewPage,statusPage,paymentPage;
readonly FlowLayoutPanel guestFields;
readonly TextBox details,quoteDetails,bookingDetails;
readonly Label heading,expiry;readonly Panel paymentHost;
readonly List<GuestInputs> guestInputs=new List<GuestInputs>();
readonly List<Label> roomTitles=new List<Label>();
readonly Dictionary<string,FairHotelOffer> detailCache=new Dictionary<string,FairHotelOffer>();
readonly Control billingFields;int guestBaseCount;bool confirmationBusy;
readonly Timer clock;
/// <summary>
/// initial is the prefilled stay for the current context; searchedStay is the exact stay of the
/// last successful search, which RestoreActiveStay writes back while locked.
/// </summary>
FairHotelStay initial,searchedStay;FairHotelSearchResult results;FairHotelOffer selected;
/// <summary>
/// The quote under review, with the offer and search id it was made for. ContinueReservation
/// compares these with the current selection to decide whether guest entries are kept.
/// </summary>
FairHotelQuote quote;FairHotelOffer quotedOffer;string quotedSearchId="";
string managementToken="";bool cancellationBusy;FairHotelCancellationQuote cancellationQuote;
readonly Button confirmCancellation,recentStatusButton;
FairHotelBookingStatus bookingStatus;
string editionIdentity,bookingToken="",checkoutUrl="";
/// <summary>
/// pendingEdition with pendingAny holds a context change that arrived while locked; StartNewStay
/// applies it.
/// </summary>
FairEdition currentEdition,pendingEdition;bool hasPendingEdition,checkoutInFlight,checkoutUnknown;bool accessSuspended;
/// <summary>
/// Remembers the last keyed status message so ApplyLanguage can retranslate it. Say clears the key
/// when raw text is shown.
/// </summary>
string statusKey;string statusSuffix="";object[]statusArguments=new object[0];
int photoIndex;bool photoLoading;readonly Timer glowTimer;
/// <summary>
/// volatile because the stop callbacks passed to FairHotels read these counters and `closed` on
/// worker threads.
/// </summary>
volatile int requestGeneration,photoGeneration,statusGeneration,detailGeneration;volatile bool closed;
/// <summary>
/// filling starts true so change events raised while the constructor builds and fills controls are
/// ignored; the constructor clears it near its end.
/// </summary>
bool filling=true,busy,statusBusy,checkoutAttempted,manualDatesChosen;
/// <summary>
/// DateTime.MaxValue means no status poll is scheduled; Tick polls once UtcNow reaches nextPoll.
/// </summary>
DateTime nextPoll=DateTime.MaxValue;EventHandler accessChanged;
/// <summary>
/// Optional override for the high-contrast check; when null, SystemInformation.HighContrast is
/// used.
/// </summary>
internal static Func<bool>HighContrastProbe;
bool glowing,glowColored;int glowStart;Color statusColor=SystemColors.ControlText;
readonly GlowLine statusGlow,summaryGlow;
internal FairHotelPhotoViewer LargePhoto{get{return largePhoto==null||largePhoto.IsDisposed?null:largePhoto;}}
/// <summary>
/// Enlarging needs a selected offer with photos and either a shown image or a load in progress.
/// </summary>
bool CanEnlargePhoto{get{return !closed&&!IsDisposed&&selected!=null&&selected.Photos.Count>0&&
  FairHotels.Allowed&&(Photo.Image!=null||photoLoading);}}
void FollowGallery(FairHotelOffer hotel){
 var viewer=LargePhoto;
 if(viewer!=null&&ReferenceEquals(largePhotoHotel,hotel))viewer.ShowGallery(hotel.Photos);
}
/// <summary>
/// The cursor is assigned only when it differs. An empty tip clears both the help text and
/// AccessibleDescription, which is set to null rather than an empty string.
/// </summary>
void UpdatePhotoAffordance(){
 if(Photo==null||Photo.IsDisposed)return;
 bool enabled=CanEnlargePhoto;
 var cursor=enabled?Cursors.Hand:Cursors.Default;
 if(!Equals(Photo.Cursor,cursor))Photo.Cursor=cursor;
 string tip=enabled?L.T("hotelPhotoEnlargeTip"):"";
 TextAccessController.SetHelp(Photo,tip);Photo.AccessibleDescription=tip.Length==0?null:tip;
}
/// <summary>
/// Reuses an open viewer instead of opening a second one. The current image is copied into a new
/// Bitmap so the viewer gets its own object. A copy that fails leaves the viewer without a starting
/// image.
/// </summary>
internal void OpenLargePhoto(){
 if(!CanEnlargePhoto)return;
 if(LargePhoto!=null){largePhoto.Activate();return;}
 Form owner=FindForm();
 if(owner==null||owner.IsDisposed)return;
 var hotel=selected;
 Image image=null;
 if(Photo.Image!=null)try{image=new Bitmap(Photo.Image);}catch(ArgumentException){}catch(OutOfMemoryException){}
 var viewer=new FairHotelPhotoViewer(hotel.Name,hotel.Photos,photoIndex,image,Font,owner);
 // The viewer reports the URL and image it moved to. This returns true only when the view took img
 // as Photo.Image; it returns false when the report is ignored or when a load was started instead.
 viewer.HandBack=(url,img)=>{
  // Example: the viewer moves to the third photo of the still-selected offer; index is 2,
  // photoIndex becomes 2 and the counter shows 3 of the total. A null url, a closed view or a URL
  // not in the list yields -1, and the report is ignored.
  int index=url==null||closed||IsDisposed?-1:hotel.Photos.IndexOf(url);
  if(index<0||!ReferenceEquals(selected,hotel)||!FairHotels.Allowed||index==photoIndex)return false;
  photoIndex=index;
  if(img==null){BeginPhoto();return false;}
  ClearPhoto();
  Photo.Image=img;PhotoStatus.Text=L.F("hotelPhotoCount",index+1,hotel.Photos.Count);UpdatePhotoAffordance();
  return true;
 };
 // Clears the fields only if they still point at this viewer, so a late close of an older window
 // cannot forget a newer one.
 viewer.FormClosed+=(_,__)=>{
  if(ReferenceEquals(largePhoto,viewer)){largePhoto=null;largePhotoHotel=null;}
 };
 // Lets the host adjust the window before it is shown, with this control's form as owner.
 var opening=PhotoWindowOpening;
 if(opening!=null)opening(viewer);
 largePhoto=viewer;largePhotoHotel=hotel;viewer.Show(owner);
}
void CloseLargePhoto(){
 // The fields are cleared first, so the FormClosed handler's reference check fails. HandBack is
 // nulled so the closing viewer cannot push images back. Dispose runs only if Close left the form
 // undisposed.
 var viewer=largePhoto;largePhoto=null;largePhotoHotel=null;
 if(viewer==null||viewer.IsDisposed)return;
 viewer.HandBack=null;viewer.Close();
 if(!viewer.IsDisposed)viewer.Dispose();
}
/// <summary>
/// Browsing recent bookings needs idle state and either no booking, a saved one or a resolved one.
/// This way switching cannot abandon a booking with no recovery record.
/// </summary>
bool CanBrowseRecent{get{return!busy&&!statusBusy&&!cancellationBusy&&!checkoutInFlight&&!checkoutUnknown&&
 (bookingToken.Length==0||reservationSaved||ReservationResolved);}}
string CurrentReservationScope(){
 // Returns an empty scope when access is denied or the workspace location fails; any other
 // exception propagates.
 if(!FairHotels.Allowed)return"";
 try{return FairHotelRecovery.Scope(WorkspaceFolder==null?ImsStore.DefaultFolder():WorkspaceFolder());}
 catch(Exception ex){if(!WorkspaceStartup.IsLocationError(ex))throw;return"";}
}
/// <summary>
/// Runs on the checkout worker thread. IO, access and cryptographic failures become false, so the
/// booking proceeds and the user is told recovery is unavailable; other exceptions fail the worker.
/// </summary>
bool RememberCheckout(string scope,FairHotelCheckout checkout,FairHotelQuote accepted){
 try{FairHotelRecovery.Save(scope,checkout,accepted);return true;}
 catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}
 catch(CryptographicException){return false;}
}
/// <summary>
/// Builds one menu item per stored record. Each lambda captures its own copy of the loop variable,
/// and ampersands are doubled so captions show them literally instead of as mnemonics.
/// </summary>
void ShowRecentBookings(Button anchor){
 if(closed||!CanBrowseRecent||!FairHotels.Allowed)return;
 var scope=CurrentReservationScope();var menu=new ContextMenuStrip();
 try{
  foreach(var entry in FairHotelRecovery.Recent(scope)){
   var row=entry;menu.Items.Add(row.Caption.Replace("&","&&"),null,(_,__)=>ReopenBooking(scope,row));
  }
 }catch(IOException){menu.Dispose();SayKey("hotelRecoveryUnavailable",true);return;}
 catch(UnauthorizedAccessException){menu.Dispose();SayKey("hotelRecoveryUnavailable",true);return;}
 if(menu.Items.Count==0){menu.Dispose();SayKey("hotelNoRecentBookings",false);return;}
 // Disposal of the menu is queued with BeginInvoke when a handle exists, so it runs after the
 // current message rather than inside the Closed event.
 menu.Closed+=(_,__)=>{
  if(IsHandleCreated&&!IsDisposed)BeginInvoke(new Action(menu.Dispose));else menu.Dispose();
 };
 menu.Show(anchor,new Point(0,anchor.Height));
}
/// <summary>
/// Discards the current stay and booking, then adopts the stored tokens. reservationSaved is set
/// because the record came from storage. Setting nextPoll to now and polling right away fills in
/// the status.
/// </summary>
internal void ReopenBooking(string scope,FairHotelRecovery record){
 if(ReservationOutOfScope(scope)||!CanBrowseRecent||record==null)return;
 ClearBooking();ClearQuote();activeScope=scope;reservationSaved=true;
 managementToken=record.ManagementToken;bookingToken=record.BookingToken;checkoutUrl=record.PaymentUrl;
 bookingStatus=null;steps.SelectedTab=statusPage;bookingDetails.Text=L.T("hotelRefreshStatus");
 nextPoll=DateTime.UtcNow;RefreshBookingStatus();
}
bool ReservationOutOfScope(string scope){
 return closed||IsDisposed||string.IsNullOrEmpty(scope)||scope!=CurrentReservationScope();
}
internal void ReviewCancellation(){RunCancellation(false);}
internal void SubmitCancellation(){RunCancellation(true);}
/// <summary>
/// One path for both phases. Review asks the server for a cancellation quote; submit sends the
/// reviewed quote and needs it to still allow cancelling and not have expired. Bumping
/// statusGeneration makes any status poll still running discard its result. Clearing
/// cancellationQuote hides the confirm button while the request runs.
/// </summary>
void RunCancellation(bool submit){
 if(ReservationOutOfScope(activeScope)||
   statusBusy||cancellationBusy||bookingStatus==null||!bookingStatus.CancellationAvailable||
   !FairHotels.ValidToken(managementToken))return;
 FairHotelCancellationQuote reviewed=cancellationQuote;
 if(submit&&(reviewed==null||!reviewed.CanCancel||reviewed.Remaining(DateTime.UtcNow)<=TimeSpan.Zero)){
  SayKey("hotelCancelRecheck",true);return;
 }
 string token=bookingToken,management=managementToken,scope=activeScope;
 int generation=++statusGeneration;
 cancellationQuote=null;cancellationNotice="";cancellationBusy=true;RenderBooking();RefreshAccess();
 var worker=new System.ComponentModel.BackgroundWorker();
 worker.DoWork+=(_,args)=>{
  // Checked by FairHotels on the worker thread, so closing the view, a newer status or
  // cancellation request, or lost access ends the call.
  Func<bool>stop=()=>closed||generation!=statusGeneration||!FairHotels.Allowed;
  if(submit)args.Result=FairHotels.CancelReservation(token,management,reviewed,stop);
  else args.Result=FairHotels.CheckCancellation(token,management,stop);
 };
 worker.RunWorkerCompleted+=(_,args)=>{worker.Dispose();
  // The captured token must still be the current booking, so a reopened or new booking ignores
  // this result.
  if(closed||IsDisposed||generation!=statusGeneration||token!=bookingToken)return;
  cancellationBusy=false;
  if(ReservationOutOfScope(scope)){RefreshAccess();return;}
  if(submit){
   // After a submit, both actions stay off until the next status poll reports them again.
   bookingStatus.CancellationAvailable=bookingStatus.ConfirmationAvailable=false;
   var result=args.Error==null?(FairHotelCancellationResult)args.Result:null;
   var requestError=args.Error as FairHotelRequestException;
   // The two quote conflict codes mean nothing was cancelled: the status reverts to confirmed and
   // the user is asked to recheck. Any other failure shows cancellation_review, and a success
   // takes the server's status and notice. A poll then runs at once.
   bool conflicted=requestError!=null&&(requestError.Code=="cancellation_quote_changed"||
    requestError.Code=="cancellation_quote_expired");
   bookingStatus.Status=result!=null?result.Status:conflicted?"confirmed":"cancellation_review";
   cancellationNotice=result!=null?result.NoticeKey:conflicted?"hotelCancelRecheck":"";
   RenderBooking();nextPoll=DateTime.UtcNow;RefreshBookingStatus();
  }
  else if(args.Error==null){cancellationQuote=(FairHotelCancellationQuote)args.Result;RenderBooking();SayKey(cancellationQuote.CanCancel?"hotelReviewCancellation":"hotelCancelContact",false);}
  else SayKey("hotelCancelRecheck",true);
  RefreshAccess();
 };
 worker.RunWorkerAsync();
}
static Button ResultResetButton(Control parent){
 var button=new HotelResultResetButton{Name="hotelResetResultFilters",Tag="hotelResetResultFilters",Text=L.T("hotelResetResultFilters"),AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,
  Padding=new Padding(6,0,6,0),Margin=new Padding(0,0,6,0),UseMnemonic=false,UseVisualStyleBackColor=true};
 parent.Controls.Add(button);return button;
}
/// <summary>
/// The "from" list offers 0 to 50 km in 5 km steps (11 values) and the "to" list 5 to 50 km (10
/// values), each after a leading "any" entry, so an upper bound cannot be 0.
/// </summary>
static ComboBox ResultDistanceField(FlowLayoutPanel parent,string key,bool from){
 var panel=Field(parent,key,155);
 var combo=new ComboBox{Name=key,DropDownStyle=ComboBoxStyle.DropDownList,IntegralHeight=true,MaxDropDownItems=12};
 combo.Items.Add(new DistanceChoice());
 for(int km=from?0:5;km<=50;km+=5)combo.Items.Add(new DistanceChoice{Value=km});
 combo.SelectedIndex=0;panel.Controls.Add(combo);return combo;
}
/// <summary>
/// Eight entries, matching MaxDropDownItems: any, exactly one to five stars, and at least three or
/// four stars.
/// </summary>
static ComboBox ResultStarsField(FlowLayoutPanel parent){
 var panel=Field(parent,"hotelFilterStars",175);
 var combo=new ComboBox{Name="hotelFilterStars",DropDownStyle=ComboBoxStyle.DropDownList,IntegralHeight=true,MaxDropDownItems=8};
 combo.Items.Add(new StarChoice());
 for(int stars=1;stars<=5;stars++)combo.Items.Add(new StarChoice{Minimum=stars,Maximum=stars});
 combo.Items.Add(new StarChoice{Minimum=3});combo.Items.Add(new StarChoice{Minimum=4});
 combo.SelectedIndex=0;panel.Controls.Add(combo);return combo;
}
static Decimal?DistanceValue(ComboBox combo){
 var choice=combo.SelectedItem as DistanceChoice;return choice==null?null:choice.Value;
}
/// <summary>
/// Does not validate; callers run Validate and treat ArgumentException as an invalid range.
/// </summary>
FairHotelResultFilters ReadResultFilters(){
 var stars=StarFilter.SelectedItem as StarChoice;
 return new FairHotelResultFilters{FairMinKm=DistanceValue(FairDistanceFrom),FairMaxKm=DistanceValue(FairDistanceTo),
  CentreMinKm=DistanceValue(CentreDistanceFrom),CentreMaxKm=DistanceValue(CentreDistanceTo),
  StarMinimum=stars==null?0:stars.Minimum,StarMaximum=stars==null?0:stars.Maximum};
}
/// <summary>
/// Falls back to the "any" entry when the value is not in the list.
/// </summary>
static void SelectDistance(ComboBox combo,Decimal?value){
 for(int i=0;i<combo.Items.Count;i++){
  var item=(DistanceChoice)combo.Items[i];
  if(item.Value==value){combo.SelectedIndex=i;return;}
 }
 combo.SelectedIndex=0;
}
/// <summary>
/// Writes the applied resultFilters back into the combos under `filling`, so no change handler
/// fires. This undoes edits made while locked or without access. A star pair that is not in the
/// list leaves the star selection unchanged.
/// </summary>
void RestoreResultFilters(){
 bool was=filling;filling=true;
 try{
  SelectDistance(FairDistanceFrom,resultFilters.FairMinKm);SelectDistance(FairDistanceTo,resultFilters.FairMaxKm);
  SelectDistance(CentreDistanceFrom,resultFilters.CentreMinKm);SelectDistance(CentreDistanceTo,resultFilters.CentreMaxKm);
  for(int i=0;i<StarFilter.Items.Count;i++){
   var choice=(StarChoice)StarFilter.Items[i];
   if(choice.Minimum==resultFilters.StarMinimum&&choice.Maximum==resultFilters.StarMaximum){
    StarFilter.SelectedIndex=i;break;
   }
  }
 }finally{filling=was;}
}
/// <summary>
/// Removing and re-adding the same items makes each ComboBox re-read ToString, which returns text
/// in the current language. The drop-down is widened to the widest item plus 36 pixels, never
/// narrower than the box.
/// </summary>
void TranslateResultFilters(){
 bool was=filling;filling=true;
 try{
  foreach(var combo in new[]{FairDistanceFrom,FairDistanceTo,CentreDistanceFrom,CentreDistanceTo,StarFilter}){
   int index=combo.SelectedIndex;var items=combo.Items.Cast<object>().ToArray();
   combo.Items.Clear();combo.Items.AddRange(items);combo.SelectedIndex=index;
   combo.DropDownWidth=Math.Max(combo.Width,items.Select(item=>TextRenderer.MeasureText(item.ToString(),combo.Font).Width+36).DefaultIfEmpty(combo.Width).Max());
  }
 }finally{filling=was;}
 UpdateResultFilterSummary();
}
void ResetHotelResultFilters(){
 if(closed||ReservationLocked||!FairHotels.Allowed)return;
 bool was=filling;filling=true;
 try{foreach(var combo in new[]{FairDistanceFrom,FairDistanceTo,CentreDistanceFrom,CentreDistanceTo,StarFilter})combo.SelectedIndex=0;}
 finally{filling=was;}
 ResultFiltersChanged();
}
/// <summary>
/// Any combo edit invalidates the quote and leaves the review tab. A running request is abandoned
/// by bumping requestGeneration, since it was started for the old filters. A range Validate
/// rejects, e.g. from 20 km to 10 km, empties the list and keeps the old resultFilters.
/// </summary>
void ResultFiltersChanged(){
 if(filling||closed)return;
 if(ReservationLocked||!FairHotels.Allowed){RestoreResultFilters();return;}
 if(results!=null){requestGeneration++;busy=false;}
 ClearQuote();
 if(ReferenceEquals(steps.SelectedTab,reviewPage))steps.SelectedTab=searchPage;
 try{
  var updated=ReadResultFilters();updated.Validate();
  resultFilters=updated;resultFilterInvalid=false;
 }catch(ArgumentException){
  resultFilterInvalid=true;ClearFilteredSelection();renderingResultFilters=true;
  // The flag keeps the selection change from Clear from reaching PickHotel.
  try{Hotels.Items.Clear();}finally{renderingResultFilters=false;}
  UpdateResultFilterSummary();SayKey("hotelInvalidDistanceRange",true);RefreshAccess();return;
 }
 RenderFilteredHotels(false);
 RefreshAccess();
}
void ClearFilteredSelection(){
 // Dropping the selection bumps both the request and detail generations, so a pending quote or
 // detail load for that offer is discarded.
 CloseLargePhoto();requestGeneration++;busy=false;detailGeneration++;
 selected=null;ClearPhoto();ClearQuote();RenderSelection();
 if(ReferenceEquals(steps.SelectedTab,reviewPage))steps.SelectedTab=searchPage;
}
/// <summary>
/// The selection is kept if the offer still passes the filters; otherwise the photo, details and
/// quote are cleared first. Stars use a format with many optional digits, so 4 shows as "4" and 3.5
/// as "3.5"; 0 shows as a dash.
/// </summary>
void RenderFilteredHotels(bool selectFirst){
 if(Hotels==null)return;
 var visible=results==null||resultFilterInvalid?new List<FairHotelOffer>():results.Hotels.Where(resultFilters.Matches).ToList();
 var retained=selected!=null&&visible.Contains(selected)?selected:null;
 if(selected!=null&&retained==null)ClearFilteredSelection();
 renderingResultFilters=true;Hotels.BeginUpdate();
 try{
  Hotels.Items.Clear();
  foreach(var hotel in visible){
   var d=hotel.Distances??new FairHotelDistances();
   var item=new ListViewItem(new[]{hotel.Name,hotel.Stars==0?"—":hotel.Stars.ToString("0.############################",CultureInfo.InvariantCulture),
    hotel.Amount.HasValue?Money(hotel.Amount.Value,hotel.Currency):L.T("hotelUnavailablePrice"),hotel.Address,
    Km(d.FairKm),Km(d.TransportKm),Km(d.CentreKm)});
   item.Tag=hotel;item.ToolTipText=hotel.Name+"\r\n"+hotel.Address+"\r\n"+DistanceDetails(d);
   Hotels.Items.Add(item);
   // Selecting the kept offer while renderingResultFilters is set means PickHotel does not reload
   // its photo and details.
   if(ReferenceEquals(retained,hotel))item.Selected=true;
  }
 }finally{Hotels.EndUpdate();renderingResultFilters=false;}
 UpdateResultFilterSummary();
 // Selecting the first row goes through PickHotel, since the flag is cleared by now; this happens
 // only after a fresh search.
 if(selectFirst&&retained==null&&Hotels.Items.Count>0)Hotels.Items[0].Selected=true;
 RefreshAccess();
}
/// <summary>
/// While glowing, the summary mirrors the status text. Otherwise it shows the shown/total count
/// plus a hint, and a count of offers missing a distance that an active distance filter needs.
/// Example: a fair filter is set and 2 of 10 offers lack FairKm, so the extra line reports 2.
/// </summary>
void UpdateResultFilterSummary(){
 if(ResultFilterSummary==null)return;
 UpdateStrictAdvice();
 if(glowing){ResultFilterSummary.Text=Status.Text;return;}
 if(resultFilterInvalid){ResultFilterSummary.Text=L.T("hotelInvalidDistanceRange");return;}
 string noLimits=L.T(anyDestination?"hotelResultFilterHintAny":"hotelResultFilterHint");
 string text=results==null?L.T("hotelNativeHint"):CountLine(Hotels.Items.Count,results.Hotels.Count)+" "+noLimits;
 if(results!=null){
  bool fair=resultFilters.FairMinKm.HasValue||resultFilters.FairMaxKm.HasValue;
  bool centre=resultFilters.CentreMinKm.HasValue||resultFilters.CentreMaxKm.HasValue;
  int missing=results.Hotels.Count(h=>fair&&(h.Distances==null||!h.Distances.FairKm.HasValue)||
   centre&&(h.Distances==null||!h.Distances.CentreKm.HasValue));
  if(missing>0)text+="\r\n"+L.F("hotelMissingFilterDistance",missing);
 }
 ResultFilterSummary.Text=text;
}
/// <summary>
/// Example: 3 of 10 shown gives the filtered count; 1 of 1 gives the single-result text; 0 of 0
/// gives the none-found text.
/// </summary>
static string CountLine(int shown,int total){
 if(shown==total)return total==1?L.T("hotelFoundOne"):total==0?L.T("hotelFoundNone"):L.F("hotelFoundMany",total);
 return L.F("hotelFilteredResultCount",shown,total);
}
/// <summary>
/// Two cases. If the search returned at most one offer and used any of the three server-side
/// filters, one button per filter re-runs the search without it, at most three, matching the three
/// buttons. Otherwise, if local filters cut several results down to at most one, the single local
/// criterion whose removal shows the most offers is suggested.
/// </summary>
void UpdateStrictAdvice(){
 if(StrictMessage==null)return;
 bool hasResults=results!=null&&!resultFilterInvalid;int totalResults=hasResults?results.Hotels.Count:0;
 bool changed=false;var labels=new List<string>();var actions=new List<Action>();var advice="";
 if(hasResults&&searchedStay!=null&&totalResults<=1){
  var cleared=new List<string>();
  if(searchedStay.FreeCancellation)cleared.Add("hotelFilterFreeCancellation");
  if(searchedStay.CancellationThroughArrival)cleared.Add("hotelFilterArrivalCancellation");
  if(searchedStay.BreakfastIncluded)cleared.Add("hotelFilterBreakfast");
  if(cleared.Count>0){
   var names=string.Join(L.T("hotelListSeparator"),cleared.Select(L.T).ToArray());
   advice=L.T(totalResults==0?"hotelStrictNone":"hotelStrictOne")+" "+(cleared.Count==1?L.F("hotelStrictFilter",names):L.F("hotelStrictFilters",names));
   foreach(string item in cleared){
    string filter=item;
    labels.Add(L.F("hotelStrictClear",L.T(filter)));
    actions.Add(()=>SearchWithout(filter));
   }
  }
 }
 if(advice.Length==0&&hasResults&&totalResults>1&&resultFilters.IsActive&&Hotels.Items.Count<=1){
  int best=-1,bestCount=-1;
  // Example: 12 results with fair and star filters and nothing shown; dropping fair matches 5 and
  // dropping stars matches 2, so fair distance is suggested with 5. Ties keep the lower criterion
  // because the comparison is strict.
  for(int criterion=0;criterion<3;criterion++){
   if(!resultFilters.Uses(criterion))continue;
   var relaxed=resultFilters.Without(criterion);
   int count=results.Hotels.Count(relaxed.Matches);
   if(count>bestCount){best=criterion;bestCount=count;}
  }
  advice=L.F(Hotels.Items.Count==0?"hotelLocalStrictNone":"hotelLocalStrictOne",totalResults);
  // When no single criterion shows more than the current list, a full reset is offered instead.
  if(best>=0&&bestCount>Hotels.Items.Count){
   string name=CriterionName(best);int criterion=best;
   advice+=" "+(bestCount==1?L.F("hotelLocalStrictFilterOne",name):L.F("hotelLocalStrictFilter",name,bestCount));
   labels.Add(L.F("hotelLocalStrictClear",name));
   actions.Add(()=>ClearCriterion(criterion));
  }else{
   labels.Add(L.T("hotelResetResultFilters"));
   actions.Add(()=>ResetHotelResultFilters());
  }
 }
 bool show=advice.Length>0;
 StrictMessage.Text=advice;
 // Buttons past the number of labels lose their action and are hidden. Visibility is touched only
 // when it changes, and any change triggers the re-order and refit below.
 for(int i=0;i<StrictActions.Length;i++){
  bool used=i<labels.Count;strictActions[i]=used?actions[i]:null;
  if(used)StrictActions[i].Text=labels[i];
  if(strictUsed[i]!=used){StrictActions[i].Visible=strictUsed[i]=used;changed=true;}
 }
 if(strictShown!=show){StrictMessage.Visible=strictButtons.Visible=strictShown=show;changed=true;}
 if(!changed){if(strictShown)FitStrictAdvice();return;}
 KeepResultOrder();
 FitStrictAdvice();
 // Applied again after pending layout messages, which can move docked children.
 if(IsHandleCreated&&!IsDisposed&&!Disposing)BeginInvoke(new Action(KeepResultOrder));
}
void KeepResultOrder(){
 if(searchOrder==null||closed||IsDisposed||Disposing)return;
 KeepOrder(searchOrder[0].Parent,searchOrder);KeepOrder(Hotels.Parent,listOrder);
 KeepOrder(strictButtons,StrictActions);
}
/// <summary>
/// While advice is shown, the list docks to the top at the height of its rows so the advice sits
/// beneath it, and the splitter moves down as far as cap to make room. The earlier share is saved
/// first. When the advice goes away, the list fills again and the splitter returns to that share.
/// </summary>
void FitStrictAdvice(){
 if(fittingAdvice||resultSplit==null||closed||IsDisposed||Disposing)return;
 fittingAdvice=true;
 try{
  var upper=resultSplit.Panel1;int textWidth=Math.Max(200,upper.ClientSize.Width-4);
  if(StrictMessage.MaximumSize.Width!=textWidth)StrictMessage.MaximumSize=new Size(textWidth,0);
  if(!strictShown&&Hotels.Dock!=DockStyle.Fill)Hotels.Dock=DockStyle.Fill;
  // cap is the largest splitter distance that still leaves Panel2MinSize below. With Height 360,
  // Panel2MinSize 110 and a 4-pixel splitter it is 246.
  int cap=resultSplit.Height-resultSplit.Panel2MinSize-resultSplit.SplitterWidth;
  if(cap<resultSplit.Panel1MinSize)return;
  if(!strictShown){
   if(listShareBeforeAdvice>0){
    // The saved share is converted back to pixels and clamped between Panel1MinSize and cap. It is
    // applied only if it shrinks the upper panel.
    int restore=Math.Max(resultSplit.Panel1MinSize,Math.Min(cap,(int)Math.Round(listShareBeforeAdvice*resultSplit.Height)));
    listShareBeforeAdvice=0;
    if(restore>=resultSplit.Panel1MinSize&&restore<resultSplit.SplitterDistance)resultSplit.SplitterDistance=restore;
   }
   return;
  }
  // Font-based guesses, replaced by the first row's real rectangle once the list has a handle and
  // items.
  int headerHeight=Hotels.Font.Height+10,singleRow=Hotels.Font.Height+6;
  if(Hotels.IsHandleCreated&&Hotels.Items.Count>0){
   var first=Hotels.GetItemRect(0);
   if(first.Height>0){headerHeight=first.Top;singleRow=first.Height;}
  }
  int columnWidth=0;foreach(ColumnHeader column in Hotels.Columns)columnWidth+=column.Width;
  // The horizontal scrollbar height is added when the columns are wider than the list.
  int horizontalScroll=Hotels.Width-Hotels.ClientSize.Width+
   (Hotels.ClientSize.Width>0&&columnWidth>Hotels.Width-4?SystemInformation.HorizontalScrollBarHeight:0);
  // Example: header 24, rows 17 high, 2 items, no scrollbar gives 24 + 34 + 0 + 1 = 59 pixels. An
  // empty list still reserves one row.
  int wanted=headerHeight+singleRow*Math.Max(1,Hotels.Items.Count)+horizontalScroll+1;
  if(Hotels.Dock!=DockStyle.Top)Hotels.Dock=DockStyle.Top;
  if(Hotels.Height!=wanted)Hotels.Height=wanted;
  int preferred=wanted+StrictMessage.Height+strictButtons.Height;
  // Only grows: nothing moves once the upper panel fits the list plus advice or the splitter is
  // already at cap.
  if(upper.Height>=preferred||cap<=resultSplit.SplitterDistance)return;
  if(listShareBeforeAdvice<=0&&resultSplit.Height>0)listShareBeforeAdvice=resultSplit.SplitterDistance/(double)resultSplit.Height;
  resultSplit.SplitterDistance=Math.Min(cap,resultSplit.SplitterDistance+preferred-upper.Height);
 }finally{fittingAdvice=false;}
}
/// <summary>
/// Criterion numbers match ClearCriterion: 0 is fair distance, 1 is centre distance and anything
/// else is stars.
/// </summary>
static string CriterionName(int criterion){
 switch(criterion){case 0:return L.T("hotelFairDistance");case 1:return L.T("hotelCentreDistance");default:return L.T("hotelFilterStars");}
}
/// <summary>
/// Unchecking the box raises InvalidateSearch through its CheckedChanged handler before the new
/// search starts.
/// </summary>
void SearchWithout(string filterKey){
 if(closed||busy||ReservationLocked||!FairHotels.Allowed)return;
 var filter=filterKey=="hotelFilterFreeCancellation"?FreeCancellationFilter:
  filterKey=="hotelFilterArrivalCancellation"?ArrivalCancellationFilter:BreakfastFilter;
 filter.Checked=false;BeginSearch();
}
/// <summary>
/// Both ends of a distance range reset together, under `filling`, so ResultFiltersChanged runs once
/// afterwards.
/// </summary>
void ClearCriterion(int criterion){
 if(closed||ReservationLocked||!FairHotels.Allowed)return;
 bool was=filling;filling=true;
 try{
  if(criterion==0){FairDistanceFrom.SelectedIndex=FairDistanceTo.SelectedIndex=0;}
  else if(criterion==1){CentreDistanceFrom.SelectedIndex=CentreDistanceTo.SelectedIndex=0;}
  else StarFilter.SelectedIndex=0;
 }finally{filling=was;}
 ResultFiltersChanged();
}
/// <summary>
/// In WinForms the child index sets docking order, so only controls that drifted from their place
/// in the array are moved back.
/// </summary>
internal static void KeepOrder(Control parent,Control[]order){
 if(parent==null||parent.IsDisposed)return;
 for(int i=0;i<order.Length;i++)if(order[i]!=null&&ReferenceEquals(order[i].Parent,parent)&&parent.Controls.GetChildIndex(order[i],false)!=i)
  parent.Controls.SetChildIndex(order[i],i);
}
static bool HighContrast{get{var probe=HighContrastProbe;return probe==null?SystemInformation.HighContrast:probe();}}
internal bool StatusGlowing{get{return glowing;}}
internal bool StatusPulsing{get{return glowing&&glowColored;}}
/// <summary>
/// The pulse runs only during a busy search, quote or checkout request while access is allowed.
/// </summary>
bool GlowWanted{get{
 return busy&&!closed&&!IsDisposed&&!Disposing&&!Status.IsDisposed&&FairHotels.Allowed;
}}
void UpdateGlow(){
 if(glowTimer==null)return;
 bool wanted=GlowWanted;
 if(wanted&&!glowing)StartGlow();
 else if(!wanted&&glowing)StopGlow();
}
/// <summary>
/// The summary takes the status text so both lines pulse with the same message. ShowGlow is queued
/// to scroll it into view after layout.
/// </summary>
void StartGlow(){
 glowing=true;glowStart=Environment.TickCount;
 statusGlow.Start();summaryGlow.Start();ResultFilterSummary.Text=Status.Text;
 PaintGlow();glowTimer.Start();
 if(IsHandleCreated&&!Disposing)BeginInvoke(new Action(ShowGlow));
}
void GlowTick(){
 if(!GlowWanted){StopGlow();return;}
 PaintGlow();
}
void PaintGlow(){
 // Under high contrast the colouring is removed once and only the bold text from Start remains.
 if(HighContrast){
  if(glowColored){
   glowColored=false;statusGlow.Paint(null);summaryGlow.Paint(null);
  }
  return;
 }
 // phase runs from 0 to 1 over each period and `half` rises from 0 to 1 and back along a cosine.
 // Example: at 250 ms, half is 0.5 and the colour is (247, 204, 64), because Math.Round rounds
 // 204.5 to the even 204. At 500 ms it reaches the light gold.
 double phase=(Environment.TickCount-glowStart)%GlowPeriod/1000.0;
 double half=(1-Math.Cos(2*Math.PI*phase))/2;
 var background=Color.FromArgb((int)Math.Round(GlowGold.R+(GlowLight.R-GlowGold.R)*half),
  (int)Math.Round(GlowGold.G+(GlowLight.G-GlowGold.G)*half),(int)Math.Round(GlowGold.B+(GlowLight.B-GlowGold.B)*half));
 glowColored=true;statusGlow.Paint(background);summaryGlow.Paint(background);
}
/// <summary>
/// The timer stops even when no glow was running. The summary regains its own text only while the
/// view is alive.
/// </summary>
void StopGlow(){
 if(glowTimer!=null)glowTimer.Stop();
 if(!glowing)return;
 glowing=false;glowColored=false;statusGlow.Stop();summaryGlow.Stop();
 if(!closed&&!IsDisposed&&!Disposing&&!ResultFilterSummary.IsDisposed)UpdateResultFilterSummary();
}
/// <summary>
/// Scrolls each ancestor with a visible vertical scrollbar so the pulsing label, on whichever tab
/// is shown, comes into view.
/// </summary>
void ShowGlow(){
 if(!glowing||closed||IsDisposed||Disposing)return;
 var visible=ReferenceEquals(steps.SelectedTab,searchPage)?ResultFilterSummary:(Control)Status;
 if(visible.IsDisposed||!visible.Visible)return;
 for(var parent=visible.Parent;parent!=null;parent=parent.Parent){
  var scroll=parent as ScrollableControl;
  if(scroll==null||!scroll.AutoScroll||!scroll.VerticalScroll.Visible)continue;
  var host=scroll.RectangleToScreen(scroll.ClientRectangle);
  var mark=visible.RectangleToScreen(visible.ClientRectangle);
  // shift is positive when the label sits below the visible area and negative when it sits above.
  // AutoScrollPosition reads as negative and is set with positive values, so shift - offset.Y adds
  // to the current scroll. Example: scrolled 100 and 30 pixels too low gives 130.
  int shift=mark.Bottom>host.Bottom?mark.Bottom-host.Bottom:0;
  if(mark.Top-shift<host.Top)shift=mark.Top-host.Top;
  if(shift!=0){var offset=scroll.AutoScrollPosition;scroll.AutoScrollPosition=new Point(-offset.X,Math.Max(0,shift-offset.Y));}
 }
}
/// <summary>
/// True only after the user has ticked both pickers for a stay whose dates were unconfirmed.
/// </summary>
bool ManualDatesReady{get{return manualDatesChosen&&CheckIn.Checked&&CheckOut.Checked;}}
internal FairHotelsView(FairEdition edition):this(edition,false){}
/// <summary>
/// Builds the header, a tab control with search, review and status pages, and a status line. The
/// payment page is added only while ShowPayment hosts a payment control.
/// </summary>
internal FairHotelsView(FairEdition edition,bool startAnyDestination){
 Name="fairHotelsView";Dock=DockStyle.Fill;AutoScaleMode=AutoScaleMode.None;AutoScroll=true;Padding=new Padding(8);
 heading=new Label{Dock=DockStyle.Top,AutoSize=true,MaximumSize=new Size(1200,0),Padding=new Padding(0,0,0,5),UseMnemonic=false};
 Status=TextAccessController.Content(new Label{Name="hotelStatus",Dock=DockStyle.Bottom,Height=48,Padding=new Padding(0,5,0,2),UseMnemonic=false});
 steps=new TabControl{Name="hotelReservationSteps",Dock=DockStyle.Top,Height=400,MinimumSize=new Size(650,400)};
 searchPage=Page("hotelStepSearch");reviewPage=Page("hotelStepReview");statusPage=Page("hotelStepStatus");paymentPage=Page("hotelStepPayment");
 steps.TabPages.AddRange(new[]{searchPage,reviewPage,statusPage});
 var fields=new FlowLayoutPanel{Dock=DockStyle.Top,WrapContents=true,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Padding=new Padding(0,0,0,5)};
 City=TextField(fields,"hotelCity",220,"");Country=TextField(fields,"hotelCountry",128,"");
 DestinationCountry=CountryField(fields,"hotelDestinationCountry",230);
 // These parent panels are shown or hidden by mode: the free-text country for fair editions, the
 // country list for any destination.
 countryField=Country.Parent;destinationCountryField=DestinationCountry.Parent;destinationCountryField.Visible=false;
 CheckIn=DateField(fields,"hotelCheckIn",158);CheckOut=DateField(fields,"hotelCheckOut",158);fields.SetFlowBreak(CheckOut.Parent,true);
 Adults=NumberField(fields,"hotelAdults",96,1,8);Rooms=NumberField(fields,"hotelRooms",96,1,4);
 Children=TextField(fields,"hotelChildren",220,"");Nationality=TextField(fields,"hotelNationality",148,"");Currency=TextField(fields,"hotelCurrency",100,"");
 // Country and nationality take two-letter upper-case codes, currency three letters.
 Country.MaxLength=Nationality.MaxLength=2;Country.CharacterCasing=Nationality.CharacterCasing=CharacterCasing.Upper;
 Currency.MaxLength=3;Currency.CharacterCasing=CharacterCasing.Upper;City.MaxLength=100;Children.MaxLength=40;
 var filters=new FlowLayoutPanel{Dock=DockStyle.Top,WrapContents=true,AutoSize=true,Padding=new Padding(0,0,0,5)};
 FreeCancellationFilter=Filter(filters,"hotelFilterFreeCancellation");ArrivalCancellationFilter=Filter(filters,"hotelFilterArrivalCancellation");
 BreakfastFilter=Filter(filters,"hotelFilterBreakfast");
 SearchButton=Button(filters,"hotelSearch");SearchButton.Margin=new Padding(14,0,6,0);ContinueButton=Button(filters,"hotelContinue");
 RecentBookingsButton=Button(filters,"hotelRecentReservations");RecentBookingsButton.Click+=(_,__)=>ShowRecentBookings(RecentBookingsButton);
 var resultFiltersPanel=new HotelFilterRow{Name="hotelResultFilters",Dock=DockStyle.Top,WrapContents=true,AutoSize=true,Padding=new Padding(0,0,0,5)};
 FairDistanceFrom=ResultDistanceField(resultFiltersPanel,"hotelFairDistanceFrom",true);
 FairDistanceTo=ResultDistanceField(resultFiltersPanel,"hotelFairDistanceTo",false);
 CentreDistanceFrom=ResultDistanceField(resultFiltersPanel,"hotelCentreDistanceFrom",true);
 CentreDistanceTo=ResultDistanceField(resultFiltersPanel,"hotelCentreDistanceTo",false);
 StarFilter=ResultStarsField(resultFiltersPanel);
 ResetResultFilters=ResultResetButton(resultFiltersPanel);
 // Lets the row keep the star field and the reset button together when it wraps.
 resultFiltersPanel.KeepWith(StarFilter,CentreDistanceTo.Parent,(HotelResultResetButton)ResetResultFilters);
 // Snapshots of the initial child order, restored later by KeepOrder.
 fieldOrder=fields.Controls.Cast<Control>().ToArray();
 resultFilterOrder=resultFiltersPanel.Controls.Cast<Control>().ToArray();
 ResultFilterSummary=TextAccessController.Content(new Label{Name="hotelResultFilterSummary",Dock=DockStyle.Top,AutoSize=true,
  MaximumSize=new Size(1100,0),Padding=new Padding(0,0,0,5),UseMnemonic=false});
 StrictMessage=TextAccessController.Content(new Label{Name="hotelStrictMessage",Dock=DockStyle.Top,AutoSize=true,MaximumSize=new Size(1100,0),Padding=new Padding(0,3,0,4),
  UseMnemonic=false,ForeColor=Color.FromArgb(140,70,0),Visible=false});
 strictButtons=new FlowLayoutPanel{Name="hotelStrictActions",Dock=DockStyle.Top,WrapContents=true,AutoSize=true,Padding=new Padding(0,0,0,2),Visible=false};
 for(int i=0;i<StrictActions.Length;i++){
  // Tag is cleared so Translate does not overwrite the text UpdateStrictAdvice sets.
  int index=i;var button=Button(strictButtons,"hotelStrictClear");button.Tag=null;button.Visible=false;
  button.Margin=new Padding(0,0,6,4);
  button.Click+=(_,__)=>{var action=strictActions[index];if(action!=null)action();};
  StrictActions[i]=button;
 }
 Hotels=new ListView{Name="hotelResults",Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,HideSelection=false,MultiSelect=false,GridLines=true,ShowItemToolTips=true};
 Hotels.Columns.Add(L.T("hotelName"),225);Hotels.Columns.Add(L.T("hotelStars"),55);Hotels.Columns.Add(L.T("hotelTotal"),130);
 Hotels.Columns.Add(L.T("hotelAddress"),240);Hotels.Columns.Add(L.T("hotelFairDistance"),110);
 Hotels.Columns.Add(L.T("hotelTransportDistance"),140);Hotels.Columns.Add(L.T("hotelCentreDistance"),130);
 // The upper panel holds advice and the result list; the lower one holds the photo column and the
 // details text.
 var split=new SplitContainer{Size=new Size(850,360),MinimumSize=new Size(0,360),Dock=DockStyle.Top,Orientation=Orientation.Horizontal,SplitterDistance=160,
  Panel1MinSize=90,Panel2MinSize=110};resultSplit=split;
 listOrder=new Control[]{strictButtons,StrictMessage,Hotels};
 split.Panel1.Controls.Add(strictButtons);split.Panel1.Controls.Add(StrictMessage);split.Panel1.Controls.Add(Hotels);
 var photo=new Panel{Dock=DockStyle.Left,Width=290,Padding=new Padding(0,5,8,0)};
 Photo=new PictureBox{Name="hotelPhoto",Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.FromArgb(242,242,239),BorderStyle=BorderStyle.FixedSingle};
 var photoButtons=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,WrapContents=true};
 PreviousPhoto=Button(photoButtons,"hotelPreviousPhoto");NextPhoto=Button(photoButtons,"hotelNextPhoto");
 PhotoStatus=new Label{Dock=DockStyle.Bottom,Height=28,Text=L.T("hotelNoPhoto"),UseMnemonic=false};
 photo.Controls.Add(Photo);photo.Controls.Add(PhotoStatus);photo.Controls.Add(photoButtons);
 details=ReadOnlyText("hotelDetails");
 var detailsPanel=new Panel{Dock=DockStyle.Fill,Padding=new Padding(0,5,0,0)};
 detailsPanel.Controls.Add(details);
 split.Panel2.Controls.Add(detailsPanel);split.Panel2.Controls.Add(photo);
 searchOrder=new Control[]{split,ResultFilterSummary,resultFiltersPanel,filters,fields};
 searchPage.Controls.Add(split);searchPage.Controls.Add(ResultFilterSummary);searchPage.Controls.Add(resultFiltersPanel);searchPage.Controls.Add(filters);searchPage.Controls.Add(fields);
 bool sizingResults=false;
 searchPage.Layout+=(_,__)=>{
  if(sizingResults)return;sizingResults=true;
  try{
   // Fit is computed before any adaptive result advice changes the desired list height.
   int summaryWidth=Math.Max(200,searchPage.ClientSize.Width-searchPage.Padding.Horizontal-4);
   if(ResultFilterSummary.MaximumSize.Width!=summaryWidth)ResultFilterSummary.MaximumSize=new Size(summaryWidth,0);
   // With these settings the minimum is max(360, 90 + 110 + 4) = 360 pixels.
   int minimumList=Math.Max(split.MinimumSize.Height,split.Panel1MinSize+split.Panel2MinSize+split.SplitterWidth);
   int other=fields.Height+filters.Height+resultFiltersPanel.Height+ResultFilterSummary.Height;
   int desired=Math.Max(minimumList,searchPage.ClientSize.Height-searchPage.Padding.Vertical-other);
   if(split.Height!=desired)split.Height=desired;
   FitStrictAdvice();
  }finally{sizingResults=false;}
 };
 // Panel resizes refit the advice, except while the page handler is already sizing.
 split.Panel1.Layout+=(_,__)=>{if(!sizingResults)FitStrictAdvice();};
 var substepLayout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};
 substepLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
 substepLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
 substepLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
 // The review page scrolls the quote, countdown and guest fields in a percent row; the checkout
 // controls stay below in an auto-size row.
 var guestScroll=new Panel{Name="hotelReviewScroll",Dock=DockStyle.Fill,AutoScroll=true,MinimumSize=new Size(500,140)};
 var reviewContent=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,WrapContents=false,FlowDirection=FlowDirection.TopDown};
 quoteDetails=ReadOnlyText("hotelQuoteDetails");quoteDetails.Dock=DockStyle.None;
 quoteDetails.Size=new Size(900,190);quoteDetails.MinimumSize=new Size(450,150);
 reviewContent.Controls.Add(quoteDetails);
 expiry=TextAccessController.Content(new Label{AutoSize=true,MaximumSize=new Size(900,0),UseMnemonic=false,Margin=new Padding(0,4,0,8)});
 reviewContent.Controls.Add(expiry);
 guestFields=new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Width=900,WrapContents=false,
  FlowDirection=FlowDirection.TopDown,Margin=Padding.Empty};
 Label(guestFields,"hotelHolder",850);Label(guestFields,"hotelHolderHint",850);var holderRow=GuestRow();guestFields.Controls.Add(holderRow);
 HolderFirstName=TextField(holderRow,"hotelFirstName",250,"");HolderLastName=TextField(holderRow,"hotelLastName",250,"");
 var holderDelivery=GuestRow();guestFields.Controls.Add(holderDelivery);
 HolderEmail=TextField(holderDelivery,"hotelEmail",320,"");HolderPhone=TextField(holderDelivery,"hotelPhone",300,"");
 HolderFirstName.MaxLength=HolderLastName.MaxLength=80;HolderEmail.MaxLength=254;HolderPhone.MaxLength=40;
 BusinessExpense=new CheckBox{Name="hotelBusinessExpense",Tag="hotelBusinessExpense",Text=L.T("hotelBusinessExpense"),AutoSize=true,UseMnemonic=false,Margin=new Padding(0,8,0,6)};
 guestFields.Controls.Add(BusinessExpense);
 var taxDetails=new FlowLayoutPanel{AutoSize=true,WrapContents=true,Width=850,Margin=Padding.Empty};
 billingFields=taxDetails;
 BillingCompany=TextField(taxDetails,"hotelBillingCompany",420,"");taxDetails.SetFlowBreak(BillingCompany.Parent,true);
 BillingAddress=TextField(taxDetails,"hotelBillingAddress",420,"");BillingAddress.Multiline=true;
 BillingAddress.ScrollBars=ScrollBars.Vertical;taxDetails.SetFlowBreak(BillingAddress.Parent,true);
 BillingTaxId=TextField(taxDetails,"hotelBillingTaxId",300,"");taxDetails.SetFlowBreak(BillingTaxId.Parent,true);
 BusinessExpense.CheckedChanged+=(_,__)=>{billingFields.Visible=BusinessExpense.Checked;RefreshAccess();};
 BillingCompany.MaxLength=200;BillingAddress.MaxLength=1000;BillingTaxId.MaxLength=80;
 var taxHint=Label(taxDetails,"hotelTaxDocumentHint",800);taxDetails.SetFlowBreak(taxHint,true);
 guestFields.Controls.Add(taxDetails);taxDetails.Visible=false;
 // Children beyond this count are per-guest rows, which ClearGuestControls removes.
 guestBaseCount=guestFields.Controls.Count;
 reviewContent.Controls.Add(guestFields);guestScroll.Controls.Add(reviewContent);substepLayout.Controls.Add(guestScroll,0,0);
 // Fits the review content to the scroll area's width minus a scrollbar. The quote box takes a
 // third of the height, clamped to 150–190 pixels.
 EventHandler fitReview=(_,__)=>{
  int width=Math.Max(450,guestScroll.ClientSize.Width-SystemInformation.VerticalScrollBarWidth-12);
  reviewContent.Width=width;guestFields.MaximumSize=new Size(width,0);guestFields.Width=width;
  quoteDetails.Width=width-6;quoteDetails.Height=Math.Max(150,Math.Min(190,guestScroll.ClientSize.Height/3));
  expiry.MaximumSize=new Size(width-6,0);
  foreach(Control child in guestFields.Controls)child.MaximumSize=new Size(width-6,0);
 };
 guestScroll.SizeChanged+=fitReview;
 var checkout=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true,Padding=new Padding(0,5,0,0)};
 AcceptedPolicy=new CheckBox{Name="hotelAcceptPolicy",Tag="hotelAcceptPolicy",Text=L.T("hotelAcceptPolicy"),AutoSize=true,MaximumSize=new Size(GlowPeriod,0),UseMnemonic=false,Checked=false,Margin=new Padding(0,4,0,8)};
 checkout.Controls.Add(AcceptedPolicy);checkout.SetFlowBreak(AcceptedPolicy,true);
 SubmitButton=Button(checkout,"hotelPay");RecheckButton=Button(checkout,"hotelRecheckQuote");RecheckButton.Click+=(_,__)=>RecheckQuote();
 var backToResults=Button(checkout,"hotelBackSearch");backToResults.Click+=(_,__)=>steps.SelectedTab=searchPage;
 substepLayout.Controls.Add(checkout,0,1);reviewPage.Controls.Add(substepLayout);
 bookingDetails=ReadOnlyText("hotelBookingDetails");
 var statusButtons=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,WrapContents=true};
 RefreshStatusButton=Button(statusButtons,"hotelRefreshStatus");
 ResumePaymentButton=Button(statusButtons,"hotelResumePayment");
 DownloadConfirmationButton=Button(statusButtons,"hotelDownloadConfirmation");
 NewStayButton=Button(statusButtons,"hotelNewStay");
 statusPage.Controls.Add(bookingDetails);statusPage.Controls.Add(statusButtons);
 CancelBookingButton=Button(statusButtons,"hotelReviewCancellation");CancelBookingButton.Click+=(_,__)=>ReviewCancellation();
 confirmCancellation=Button(statusButtons,"hotelConfirmCancellation");confirmCancellation.Click+=(_,__)=>SubmitCancellation();
 recentStatusButton=Button(statusButtons,"hotelRecentReservations");
 recentStatusButton.Click+=(_,__)=>ShowRecentBookings(recentStatusButton);
 paymentHost=new Panel{Dock=DockStyle.Fill};paymentPage.Controls.Add(paymentHost);
 Controls.Add(steps);Controls.Add(Status);Controls.Add(heading);
 // The outer layout handler gives the tabs all height left after the heading and status, never
 // below the tab control's minimum size.
 bool sizingSteps=false;
 Layout+=(_,__)=>{
  if(sizingSteps)return;sizingSteps=true;
  try{
   int childWidth=Math.Max(200,ClientSize.Width-Padding.Horizontal);
   if(heading.MaximumSize.Width!=childWidth)heading.MaximumSize=new Size(childWidth,0);
   int desiredSteps=Math.Max(steps.MinimumSize.Height,ClientSize.Height-Padding.Vertical-heading.Height-Status.Height);
   if(steps.Height!=desiredSteps)steps.Height=desiredSteps;
  }finally{sizingSteps=false;}
 };
 SearchButton.Click+=(_,__)=>BeginSearch();ContinueButton.Click+=(_,__)=>ContinueReservation();SubmitButton.Click+=(_,__)=>BeginCheckout();
 RefreshStatusButton.Click+=(_,__)=>RefreshBookingStatus();AcceptedPolicy.CheckedChanged+=(_,__)=>RefreshAccess();
 ResumePaymentButton.Click+=(_,__)=>ResumePayment();NewStayButton.Click+=(_,__)=>StartNewStay();
 DownloadConfirmationButton.Click+=(_,__)=>SaveConfirmation();
 // The three server-side filters and all stay inputs invalidate the results; the local result
 // filters only re-filter them.
 var searchInputs=new[]{FreeCancellationFilter,ArrivalCancellationFilter,BreakfastFilter};
 foreach(var input in searchInputs)input.CheckedChanged+=(_,__)=>InvalidateSearch();
 City.TextChanged+=(_,__)=>{if(anyDestination&&!filling)UpdateHeading();};
 DestinationCountry.TextChanged+=(_,__)=>DestinationCountryChanged();
 DestinationCountry.SelectedIndexChanged+=(_,__)=>DestinationCountryChanged();
 DestinationCountry.Leave+=(_,__)=>NormalizeDestinationCountry();
 DestinationCountry.FontChanged+=(_,__)=>FitCountryList();
 DestinationCountry.SizeChanged+=(_,__)=>FitCountryList();
 // Only a check-in change passes true, which lets StayDateChanged push the departure forward.
 CheckIn.ValueChanged+=(_,__)=>StayDateChanged(true);CheckOut.ValueChanged+=(_,__)=>StayDateChanged(false);Adults.ValueChanged+=(_,__)=>InvalidateSearch();Rooms.ValueChanged+=(_,__)=>InvalidateSearch();
 foreach(var input in new[]{FairDistanceFrom,FairDistanceTo,CentreDistanceFrom,CentreDistanceTo,StarFilter})
  input.SelectedIndexChanged+=(_,__)=>ResultFiltersChanged();
 ResetResultFilters.Click+=(_,__)=>ResetHotelResultFilters();
 Hotels.SelectedIndexChanged+=(_,__)=>PickHotel();
 PreviousPhoto.Click+=(_,__)=>MovePhoto(-1);NextPhoto.Click+=(_,__)=>MovePhoto(1);
 Photo.MouseClick+=(_,e)=>{if(e.Button==MouseButtons.Left)OpenLargePhoto();};
 glowTimer=new Timer{Interval=40};glowTimer.Tick+=(_,__)=>GlowTick();
 Func<Color> statusBack=()=>statusColor;
 statusGlow=new GlowLine(Status,statusBack);
 summaryGlow=new GlowLine(ResultFilterSummary,null);
 Status.TextChanged+=(_,__)=>{if(glowing&&!closed&&!ResultFilterSummary.IsDisposed)ResultFilterSummary.Text=Status.Text;};
 var dataEdits=new[]{City,Country,Children,Nationality,Currency};
 foreach(var edit in dataEdits)edit.TextChanged+=(_,__)=>InvalidateSearch();
 // While dates are unconfirmed, these extra events re-run StayDateChanged so the pickers' checked
 // state, blank format and manualDatesChosen update after user interaction.
 foreach(var picker in new[]{CheckIn,CheckOut}){
  picker.CloseUp+=(_,__)=>{if(initial!=null&&initial.DatesUnconfirmed)StayDateChanged();};
  picker.MouseUp+=(_,__)=>{if(initial!=null&&initial.DatesUnconfirmed)StayDateChanged();};
  picker.KeyUp+=(_,__)=>{if(initial!=null&&initial.DatesUnconfirmed)StayDateChanged();};
 }
 // Blocks opening the review tab without a quote and the status tab with no booking or checkout,
 // except while tour navigation is under way.
 steps.SelectedIndexChanged+=(_,__)=>{
  if(IsTourNavigating)return;
  if((ReferenceEquals(steps.SelectedTab,reviewPage)&&quote==null)||
    (ReferenceEquals(steps.SelectedTab,statusPage)&&bookingToken.Length==0&&!checkoutUnknown&&!checkoutInFlight))
   steps.SelectedTab=searchPage;
 };accessChanged=delegate{
  if(closed||IsDisposed||!IsHandleCreated)return;
  try{if(InvokeRequired)BeginInvoke(new Action(RefreshAccess));else RefreshAccess();}
  catch(InvalidOperationException){}
 };
 PlanAccess.Changed+=accessChanged;EmployeeAccess.Changed+=accessChanged;
 // One tick per second drives the quote countdown, the cancellation-quote expiry and status
 // polling.
 clock=new Timer{Interval=GlowPeriod};clock.Tick+=(_,__)=>Tick();clock.Start();
 // Disposal runs Shutdown. `filling` is cleared only after the country list is filled, so the
 // first context setup below goes through normal change handling.
 Disposed+=(_,__)=>Shutdown();FillDestinationCountries();filling=false;
 if(startAnyDestination)ShowAnyDestination();else UpdateEdition(edition);ApplyLanguage();
}
static TabPage Page(string key){
 return new TabPage{Name=key,Tag=key,Text=L.T(key),Padding=new Padding(6),AutoScroll=true,BackColor=SystemColors.Control};
}
static TextBox ReadOnlyText(string name){
 return new TextBox{Name=name,Dock=DockStyle.Fill,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,WordWrap=true,BackColor=SystemColors.Window};
}
static Label Label(Control parent,string key,int width){
 var label=new Label{Tag=key,Text=L.T(key),AutoSize=true,MaximumSize=new Size(width,0),UseMnemonic=false,Margin=new Padding(0,5,8,6)};
 parent.Controls.Add(label);return label;
}
/// <summary>
/// InputPanel lays out its first child as the label and its second as the input, so the label must
/// be added first.
/// </summary>
static Panel Field(FlowLayoutPanel parent,string key,int width){
 var panel=new InputPanel{Width=width,Margin=new Padding(0,0,10,8)};
 panel.Controls.Add(new Label{Tag=key,AutoSize=true,Text=L.T(key),UseMnemonic=false});
 parent.Controls.Add(panel);return panel;
}
static TextBox TextField(FlowLayoutPanel parent,string key,int width,string value){
 var panel=Field(parent,key,width);var box=new TextBox{Name=key,Dock=DockStyle.Bottom,Text=value};panel.Controls.Add(box);return box;
}
static ComboBox CountryField(FlowLayoutPanel parent,string key,int width){
 var panel=Field(parent,key,width);
 var box=new ComboBox{Name=key,Dock=DockStyle.Bottom,DropDownStyle=ComboBoxStyle.DropDown,IntegralHeight=false,MaxDropDownItems=16,MaxLength=80,
  AutoCompleteMode=AutoCompleteMode.Suggest,AutoCompleteSource=AutoCompleteSource.ListItems};
 panel.Controls.Add(box);return box;
}
static DateTimePicker DateField(FlowLayoutPanel parent,string key,int width){
 var panel=Field(parent,key,width);
 var picker=new DateTimePicker{Name=key,Dock=DockStyle.Bottom,Format=DateTimePickerFormat.Custom,CustomFormat="yyyy-MM-dd"};
 panel.Controls.Add(picker);return picker;
}
static NumericUpDown NumberField(FlowLayoutPanel parent,string key,int width,int min,int max){
 var panel=Field(parent,key,width);
 var input=new NumericUpDown{Name=key,Dock=DockStyle.Bottom,Minimum=min,Maximum=max,Value=min};panel.Controls.Add(input);return input;
}
/// <summary>
/// Tag carries the resource key so Translate can relabel the button when the language changes.
/// </summary>
static Button Button(Control parent,string key){
 var button=new Button{Name=key,Tag=key,Text=L.T(key),AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,
  MinimumSize=new Size(65,30),Padding=new Padding(6,3,6,3),Margin=new Padding(0,0,6,0),UseMnemonic=false,
  UseVisualStyleBackColor=true};
 parent.Controls.Add(button);return button;
}
/// <summary>
/// Only buttons using GDI+ text rendering are measured again with GDI+. The result is the extra
/// width that text needs beyond the TextRenderer measure, plus 8, but never less than room.
/// Example: 90 against 80 gives 18, so room 20 is kept. Any failure falls back to room.
/// </summary>
internal static int DrawnTextRoom(ButtonBase button,int measured,int room){
 string text=button.Text??"";if(text.Length==0||!button.UseCompatibleTextRendering)return room;
 try{using(Graphics graphics=Graphics.FromHwnd(IntPtr.Zero))
  using(StringFormat format=new StringFormat()){
   format.HotkeyPrefix=button.UseMnemonic?System.Drawing.Text.HotkeyPrefix.Show:System.Drawing.Text.HotkeyPrefix.None;
   if(button.AutoSize)format.FormatFlags|=StringFormatFlags.MeasureTrailingSpaces;
   return Math.Max(room,(int)Math.Ceiling(graphics.MeasureString(text,button.Font,int.MaxValue,format).Width)-measured+8);
  }
 }catch(Exception){return room;}
}
/// <summary>
/// A button sized from its text; HotelFilterRow sets AlignHeight so the button can match the star
/// combo's height.
/// </summary>
sealed class HotelResultResetButton:Button{
 internal int AlignHeight;
 public override Size GetPreferredSize(Size proposedSize){
  var text=TextRenderer.MeasureText(Text??"",Font,Size.Empty,
   TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.NoPadding);
  // With AlignHeight set, the height is at least that value; otherwise it is text height plus
  // padding plus 10.
  int height=AlignHeight>0?Math.Max(AlignHeight,text.Height+Padding.Vertical+4):text.Height+Padding.Vertical+10;
  return new Size(text.Width+Padding.Horizontal+DrawnTextRoom(this,text.Width,20),height);
 }
}
/// <summary>
/// A flow row that keeps the star field and the reset button together. After each layout it repeats
/// layout up to four times while Arrange still changes something.
/// </summary>
sealed class HotelFilterRow:FlowLayoutPanel{
 ComboBox box;Control partner,before;HotelResultResetButton reset;bool arranging;
 internal void KeepWith(ComboBox stars,Control previous,HotelResultResetButton button){
  box=stars;partner=stars.Parent;before=previous;reset=button;PerformLayout();
 }
 protected override void OnLayout(LayoutEventArgs levent){
  base.OnLayout(levent);
  if(arranging||reset==null||IsDisposed)return;
  arranging=true;
  try{for(int pass=0;pass<4&&Arrange();pass++)base.OnLayout(levent);}finally{arranging=false;}
 }
 /// <summary>
 /// before_ is the width of the star field plus the reset button with margins. `wrapped` is true
 /// when the reset button does not start its line, and `fits` when the star field does not.
 /// </summary>
 bool Arrange(){
  if(box.IsDisposed||partner.IsDisposed||before.IsDisposed||reset.IsDisposed||!ReferenceEquals(box.Parent,partner))return false;
  var area=DisplayRectangle;
  int before_=partner.Margin.Horizontal+partner.Width+reset.Margin.Horizontal+reset.Width;
  bool wrapped=reset.Left-reset.Margin.Left>area.Left;
  bool fits=partner.Left-partner.Margin.Left>area.Left;
  bool split=GetFlowBreak(before);
  // With no break yet and both controls mid-line, a break after `before` moves the pair to a new
  // line when they fit its width. An existing break is removed when the reset button starts a line
  // or the pair fits after `before`.
  if(!split&&!wrapped&&fits&&before_<=area.Width){SetFlowBreak(before,true);return true;}
  if(split)
   if(!wrapped||before.Right+before.Margin.Right+before_<=area.Right){SetFlowBreak(before,false);return true;}
  bool changed=false;
  // Otherwise the reset button's top margin and height are aligned with the combo inside the star
  // field when it is not first on its line.
  int desiredTop=wrapped?partner.Margin.Top+box.Top:0,height=box.Height;
  if(reset.Margin.Top!=desiredTop){var m=reset.Margin;reset.Margin=new Padding(m.Left,desiredTop,m.Right,m.Bottom);changed=true;}
  if(reset.AlignHeight!=height){reset.AlignHeight=height;changed=true;}
  return changed;
 }
}
/// <summary>
/// What an any-destination search remembers for the next one; defaults are two adults in one room.
/// </summary>
sealed class DestinationMemory{
 internal DateTime CheckIn,CheckOut;
 internal string City="",Country="",Nationality="",Currency="",Children="";
 internal int Adults=2,Rooms=1;
}
sealed class GuestInputs{
 internal int RoomIndex;internal string Type;internal int?Age;
 internal TextBox First,Last;internal Label Title;
}
/// <summary>
/// Stacks the label above the input, 3 pixels apart and at full width. A multiline box gets at
/// least three lines or 52 pixels, and the panel's height follows the input.
/// </summary>
sealed class InputPanel:Panel{
 protected override void OnLayout(LayoutEventArgs e){
  if(Controls.Count>=2){
   var label=Controls[0] as Label;var input=Controls[1];
   if(label!=null){
    label.Dock=input.Dock=DockStyle.None;
    label.MaximumSize=new Size(Math.Max(20,ClientSize.Width),0);label.AutoSize=true;label.Location=Point.Empty;
    input.Location=new Point(0,label.Bottom+3);input.Width=ClientSize.Width;
    var text=input as TextBox;
    int height=text!=null&&text.Multiline?Math.Max(text.Font.Height*3,52):input.PreferredSize.Height;
    var combo=input as ComboBox;
    if(combo!=null)height=Math.Max(height,combo.PreferredHeight);
    input.Height=Math.Max(height,input.Font.Height+6);
    Height=input.Bottom+2;
   }
  }
  base.OnLayout(e);
 }
 protected override void OnFontChanged(EventArgs e){base.OnFontChanged(e);PerformLayout();}
}
/// <summary>
/// Makes a label pulse: bold text while started, and while lit, dark ink on a coloured back with 8
/// extra pixels on each side. Stop undoes all of it.
/// </summary>
sealed class GlowLine{
 const int Room=8;
 readonly Label line;readonly Func<Color>plainFore;
 bool on,lit,fontInherited;Font own;Padding plain,wide;float litSize;
 internal GlowLine(Label line,Func<Color>plainFore){this.line=line;this.plainFore=plainFore;}
 internal void Start(){
  if(on||line.IsDisposed)return;
  on=true;
  // Records whether the label's Font was only inherited, so Stop can reset it and keep following
  // the parent's font.
  var font=System.ComponentModel.TypeDescriptor.GetProperties(line)["Font"];
  fontInherited=font!=null&&!font.ShouldSerializeValue(line);
  Style(line.Font.Style|FontStyle.Bold);
 }
 internal void Paint(Color?back){
  if(!on||line.IsDisposed)return;
  if(!back.HasValue){
   if(lit){lit=false;line.ResetBackColor();Fore();line.Padding=Plain();}
   return;
  }
  if(!lit){
   // The padding and font size at the moment of lighting are saved, so Plain can restore or
   // rescale them.
   lit=true;plain=line.Padding;litSize=line.Font.SizeInPoints;
   wide=new Padding(plain.Left+Room,plain.Top,plain.Right+Room,plain.Bottom);
   line.ForeColor=GlowInk;line.Padding=wide;
  }
  if(line.BackColor!=back.Value)line.BackColor=back.Value;
 }
 internal void Stop(){
  if(!on)return;
  on=false;
  if(line.IsDisposed){Release();return;}
  if(lit){lit=false;line.ResetBackColor();line.Padding=Plain();}
  Fore();
  if(fontInherited){line.ResetFont();Release();return;}
  if(line.Font.Bold)Style(line.Font.Style&~FontStyle.Bold);
 }
 /// <summary>
 /// Returns the saved padding if nothing changed it while lit. If the font size changed meanwhile,
 /// the left and right values are rescaled. Example: plain left 4 saved at 9 pt, now 12 pt, gives
 /// 5.
 /// </summary>
 Padding Plain(){
  var current=line.Padding;
  if(current==wide)return plain;
  double scale=litSize>0?line.Font.SizeInPoints/litSize:1f;
  return new Padding((int)Math.Round(plain.Left*scale),current.Top,(int)Math.Round(plain.Right*scale),current.Bottom);
 }
 void Fore(){if(plainFore!=null)line.ForeColor=plainFore();else line.ResetForeColor();}
 /// <summary>
 /// If the label did not keep the new font, it is disposed at once. The font this class created
 /// before is released, and the new one is owned only if the label holds it.
 /// </summary>
 void Style(FontStyle style){
  var font=new Font(line.Font,style);line.Font=font;
  if(!ReferenceEquals(line.Font,font))font.Dispose();
  Release();
  if(ReferenceEquals(line.Font,font))own=font;
 }
 void Release(){if(own!=null&&!ReferenceEquals(line.Font,own)){own.Dispose();own=null;}}
}
static CheckBox Filter(Control parent,string key){
 var input=new HotelFilterCheckBox{Name=key,Tag=key,Text=L.T(key),Appearance=Appearance.Button,AutoSize=true,
  Padding=new Padding(6,3,6,3),Margin=new Padding(0,0,6,0),UseVisualStyleBackColor=true,UseMnemonic=false};
 parent.Controls.Add(input);return input;
}
sealed class HotelFilterCheckBox:CheckBox{
 public override Size GetPreferredSize(Size proposedSize){
  var text=TextRenderer.MeasureText(Text??"",Font,Size.Empty,
   TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.NoPadding);
  return new Size(text.Width+Padding.Horizontal+DrawnTextRoom(this,text.Width,16),text.Height+Padding.Vertical+10);
 }
}
static FlowLayoutPanel GuestRow(){
 return new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=true,MaximumSize=new Size(900,0),Margin=Padding.Empty};
}
/// <summary>
/// Joins edition fields with newlines, so a change to any of them counts as a new context. A null
/// edition gives an empty identity.
/// </summary>
static string Identity(FairEdition edition){
 return edition==null?"":string.Join("\n",edition.Id??"",edition.Fair??"",edition.Year.ToString(CultureInfo.InvariantCulture),
  edition.StartDate??"",edition.EndDate??"",edition.City??"",edition.Country??"");
}
internal void UpdateEdition(FairEdition edition){SetContext(false,edition);}
internal void ShowAnyDestination(){SetContext(true,null);}
/// <summary>
/// While locked, a different context is only queued and reported. An unchanged identity just
/// refreshes. Otherwise all generations are bumped, search and booking are cleared, and the inputs
/// are filled from the prefill.
/// </summary>
void SetContext(bool any,FairEdition edition){
 if(closed)return;
 string identity=any?AnyIdentity:Identity(edition);
 if(ReservationLocked){
  if(editionIdentity!=identity||hasPendingEdition){
   pendingEdition=edition;pendingAny=any;hasPendingEdition=true;if(FairHotels.Allowed)SayKey("hotelActiveContext",false);
  }
  RefreshAccess();return;
 }
 if(editionIdentity==identity){RefreshAccess();return;}
 // Leaving any-destination mode for an edition stores the typed destination first, so it is
 // offered again later.
 if(anyDestination&&!any&&editionIdentity!=null)RememberDestination();
 currentEdition=edition;anyDestination=any;editionIdentity=identity;filling=true;
 requestGeneration++;statusGeneration++;photoGeneration++;busy=statusBusy=false;
 ClearSearch();ClearBooking();
 initial=any?DestinationStay(DateTime.Today):edition==null?null:FairHotels.Prefill(edition,DateTime.Today);manualDatesChosen=false;
 if(any){
  var memory=lastDestination;
  City.Text=initial.City;SelectDestinationCountry(initial.Country);Country.Text="";
  Children.Text=memory==null?"":memory.Children;
  if(memory!=null&&memory.Nationality.Length>0)Nationality.Text=memory.Nationality;
  Currency.Text=autoCurrency=initial.Currency;
 }else{
  City.Text=initial==null?"":initial.City;Country.Text=initial==null?"":initial.Country;Children.Text=Nationality.Text="";
  Currency.Text=initial==null?"EUR":initial.Currency;
 }
 Adults.Value=initial==null?2:initial.Adults;Rooms.Value=initial==null?1:initial.Rooms;
 bool unconfirmed=initial!=null&&initial.DatesUnconfirmed;
 CheckIn.Value=ClampDate(initial==null||unconfirmed?DateTime.Today:initial.CheckIn);
 CheckOut.Value=ClampDate(initial==null||unconfirmed?DateTime.Today.AddDays(1):initial.CheckOut);
 // Unconfirmed dates show unchecked pickers with a blank format, so no date appears until the user
 // picks one.
 CheckIn.ShowCheckBox=CheckOut.ShowCheckBox=unconfirmed;CheckIn.Checked=CheckOut.Checked=!unconfirmed;
 CheckIn.CustomFormat=CheckOut.CustomFormat=unconfirmed?" ":"yyyy-MM-dd";
 ApplyModeLayout();
 filling=false;steps.SelectedTab=searchPage;UpdateHeading();
 if(any)SayKey(initial.City.Length>0&&initial.Country.Length>0?"hotelReady":"hotelAnyReady",false);
 else SayKey(initial==null?"hotelChooseFair":unconfirmed?"hotelDatesUnconfirmed":initial.Historical?"hotelArchiveDates":"hotelReady",false);
 RefreshAccess();
}
/// <summary>
/// Reuses remembered dates only if check-in falls between today and 730 days ahead and check-out
/// lies after it within 21 nights; otherwise the stay runs from tomorrow for one night. Adults and
/// rooms are clamped to the pickers' ranges of 1–8 and 1–4.
/// </summary>
FairHotelStay DestinationStay(DateTime today){
 var memory=lastDestination;today=today.Date;
 var stay=new FairHotelStay{FairEditionId="",Fair="",City=memory==null?"":memory.City,Country=memory==null?"":memory.Country};
 stay.CheckIn=memory!=null&&memory.CheckIn.Date>=today&&memory.CheckIn.Date<=today.AddDays(730)?memory.CheckIn.Date:today.AddDays(1);
 stay.CheckOut=memory!=null&&memory.CheckOut.Date>stay.CheckIn&&memory.CheckOut.Date<=stay.CheckIn.AddDays(21)?memory.CheckOut.Date:stay.CheckIn.AddDays(1);
 if(memory!=null){stay.Adults=Math.Max(1,Math.Min(8,memory.Adults));stay.Rooms=Math.Max(1,Math.Min(4,memory.Rooms));}
 stay.Currency=memory!=null&&memory.Currency.Length==3?memory.Currency:FairHotels.DefaultCurrency(stay.Country);
 return stay;
}
/// <summary>
/// Stores a snapshot of the current inputs in the static lastDestination.
/// </summary>
void RememberDestination(){
 if(!anyDestination||closed)return;
 lastDestination=new DestinationMemory{City=City.Text.Trim(),Country=DestinationCode(),Nationality=Nationality.Text.Trim().ToUpperInvariant(),Currency=Currency.Text.Trim().ToUpperInvariant(),Children=Children.Text.Trim(),
  CheckIn=CheckIn.Value.Date,CheckOut=CheckOut.Value.Date,Adults=(int)Adults.Value,Rooms=(int)Rooms.Value};
}
/// <summary>
/// Any-destination mode hides the fair-distance filters and column. It resets those filters and
/// revalidates, since a hidden filter could otherwise still cut the list. The column's width is
/// saved before it is set to 0.
/// </summary>
void ApplyModeLayout(){
 countryField.Visible=!anyDestination;destinationCountryField.Visible=anyDestination;
 FairDistanceFrom.Parent.Visible=FairDistanceTo.Parent.Visible=!anyDestination;
 if(anyDestination&&(FairDistanceFrom.SelectedIndex>0||FairDistanceTo.SelectedIndex>0)){
  bool was=filling;filling=true;
  try{FairDistanceFrom.SelectedIndex=FairDistanceTo.SelectedIndex=0;}finally{filling=was;}
  try{var updated=ReadResultFilters();updated.Validate();resultFilters=updated;resultFilterInvalid=false;}
  catch(ArgumentException){resultFilterInvalid=true;}
 }
 var distanceColumn=Hotels.Columns[4];
 if(anyDestination){if(distanceColumn.Width>0)fairColumnWidth=distanceColumn.Width;distanceColumn.Width=0;}
 else if(distanceColumn.Width==0)distanceColumn.Width=fairColumnWidth;
 // Native grids reorder during view/column notifications; restore only actual drift afterwards.
 KeepModeOrder();
 if(IsHandleCreated&&!IsDisposed&&!Disposing)BeginInvoke(new Action(KeepModeOrder));
}
void KeepModeOrder(){if(closed||IsDisposed||Disposing)return;KeepOrder(countryField.Parent,fieldOrder);KeepOrder(FairDistanceFrom.Parent.Parent,resultFilterOrder);}
/// <summary>
/// Keeps the chosen code, or the raw typed text, while the list is rebuilt for the current
/// language.
/// </summary>
void FillDestinationCountries(){
 string code=DestinationCode(),text=DestinationCountry.Text;bool was=filling;filling=true;
 try{
  var countries=FairHotelCountries.ForLanguage(L.Cur);
  DestinationCountry.BeginUpdate();
  try{DestinationCountry.Items.Clear();DestinationCountry.Items.AddRange(countries.ToArray());}finally{DestinationCountry.EndUpdate();}
  // Dropdown style does not filter the custom items, so reset autocomplete's cached prefix matches.
  DestinationCountry.AutoCompleteSource=AutoCompleteSource.None;
  DestinationCountry.AutoCompleteSource=AutoCompleteSource.ListItems;
  FitCountryList();
  if(code.Length==2)SelectDestinationCountry(code);else DestinationCountry.Text=text;
 }finally{filling=was;}
}
/// <summary>
/// The cache key and the widest item width used by FitCountryList.
/// </summary>
string countryListMeasure="";int countryListWidest;
void FitCountryList(){
 if(DestinationCountry==null||DestinationCountry.IsDisposed)return;
 // Cache the widest item against every input that can change it.
 string measure=DestinationCountry.Font.Name+"|"+
  DestinationCountry.Font.SizeInPoints.ToString(CultureInfo.InvariantCulture)+"|"+L.Cur+"|"+
  DestinationCountry.Items.Count;
 if(measure!=countryListMeasure){
  countryListMeasure=measure;
  countryListWidest=DestinationCountry.Items.Cast<object>().Select(
   delegate(object c){return TextRenderer.MeasureText(c.ToString(),DestinationCountry.Font).Width;}).DefaultIfEmpty(0).Max();
 }
 // The drop-down fits the widest name plus a scrollbar and 12 pixels, but is never narrower than
 // the box.
 int width=Math.Max(DestinationCountry.Width,countryListWidest+SystemInformation.VerticalScrollBarWidth+12);
 if(DestinationCountry.DropDownWidth!=width)DestinationCountry.DropDownWidth=width;
}
/// <summary>
/// Linear search by code. An unknown code clears both the selection and the text, all under
/// `filling`.
/// </summary>
void SelectDestinationCountry(string code){
 bool was=filling;filling=true;
 try{
  int index=-1;
  for(int i=0;i<DestinationCountry.Items.Count;i++)if(((FairHotelCountry)DestinationCountry.Items[i]).Code==code){index=i;break;}
  DestinationCountry.SelectedIndex=index;if(index<0)DestinationCountry.Text="";
 }finally{filling=was;}
}
/// <summary>
/// The selected item counts only while the text still matches its name, ignoring case in the
/// current culture. Otherwise the typed text is resolved by FairHotelCountries.Resolve. Callers
/// treat anything but two characters as no country.
/// </summary>
internal string DestinationCode(){
 if(DestinationCountry==null)return "";
 var selected=DestinationCountry.SelectedItem as FairHotelCountry;
 if(selected!=null&&string.Equals(selected.Name,DestinationCountry.Text.Trim(),StringComparison.CurrentCultureIgnoreCase))return selected.Code;
 return FairHotelCountries.Resolve(DestinationCountry.Text,L.Cur);
}
void DestinationCountryChanged(){
 if(filling||closed||!anyDestination)return;
 if(!ReservationLocked){
  // Follow the destination only while Currency is its automatic value; an explicit choice remains untouched.
  var code=DestinationCode();
  if(code.Length==2&&Currency.Text.Trim().ToUpperInvariant()==autoCurrency){
   var value=FairHotels.DefaultCurrency(code);
   if(value!=autoCurrency){autoCurrency=value;Currency.Text=value;}
  }
  UpdateHeading();
 }
 InvalidateSearch();
}
/// <summary>
/// On leaving the box, a typed name that resolves to a code is replaced by the list entry, so the
/// text shows that entry's name.
/// </summary>
void NormalizeDestinationCountry(){
 if(filling||closed||!anyDestination||ReservationLocked)return;
 var code=DestinationCode();
 if(code.Length==2){
  var selected=DestinationCountry.SelectedItem as FairHotelCountry;
  if(selected==null||selected.Code!=code||selected.Name!=DestinationCountry.Text){SelectDestinationCountry(code);UpdateHeading();}
 }
}
/// <summary>
/// Keeps values inside the range DateTimePicker accepts, since assigning outside it throws.
/// </summary>
static DateTime ClampDate(DateTime date){
 if(date<DateTimePicker.MinimumDateTime)return DateTimePicker.MinimumDateTime;
 return date>DateTimePicker.MaximumDateTime?DateTimePicker.MaximumDateTime:date;
}
void UpdateHeading(){
 if(anyDestination){
  var city=City.Text.Trim();
  var country=FairHotelCountries.Name(DestinationCode());
  heading.Text=(city.Length>0&&country.Length>0?L.F("hotelAnyHeading",city,country):L.T("hotelAnyHeadingEmpty"))+HeadingJoin+L.T("hotelAnyHint");
 }
 else heading.Text=initial==null?L.T("hotelChooseFair"):initial.Fair+"  ·  "+initial.City+" ("+initial.Country+")  —  "+(initial.DatesUnconfirmed?FairHotels.UnconfirmedDatesText:L.T(initial.Historical?"hotelArchiveDates":"hotelProposedDates"));
}
/// <summary>
/// The unconfirmed-dates status uses FairHotels' own text instead of a resource lookup.
/// </summary>
static string StatusText(string key){return key=="hotelDatesUnconfirmed"?FairHotels.UnconfirmedDatesText:L.T(key);}
/// <summary>
/// Relabels every control whose Tag holds a resource key, recursing through children.
/// </summary>
static void Translate(Control control){
 if(control.Tag is string)control.Text=L.T((string)control.Tag);
 foreach(Control child in control.Controls)Translate(child);
}
/// <summary>
/// Re-renders everything language-dependent, including numbered room titles and the last keyed
/// status with its saved suffix. Tick refreshes the countdown text.
/// </summary>
internal void ApplyLanguage(){
 Translate(this);FillDestinationCountries();UpdateHeading();TranslateResultFilters();
 string[]columns={"hotelName","hotelStars","hotelTotal","hotelAddress","hotelFairDistance","hotelTransportDistance","hotelCentreDistance"};
 for(int i=0;i<columns.Length;i++)Hotels.Columns[i].Text=L.T(columns[i]);
 for(int i=0;i<roomTitles.Count;i++)roomTitles[i].Text=L.T("hotelRoom")+" "+(i+1).ToString(CultureInfo.InvariantCulture);
 foreach(var guest in guestInputs)guest.Title.Text=GuestTitle(guest.Type,guest.Age);
 if(statusKey!=null)Status.Text=(statusArguments.Length>0?L.F(statusKey,statusArguments):StatusText(statusKey))+statusSuffix;
 RenderSelection();RenderQuote();RenderBooking();Tick();UpdatePhotoAffordance();
}
/// <summary>
/// Builds the stay to search from the inputs. In any-destination mode, a missing code yields the
/// city error when the city is blank and the country error otherwise. Dates count as unconfirmed
/// until both pickers are ticked.
/// </summary>
internal FairHotelStay ReadStay(){
 if(anyDestination){
  string code=DestinationCode();
  if(code.Length!=2)throw new ArgumentException(L.T(string.IsNullOrWhiteSpace(City.Text)?"hotelInvalidCity":"hotelInvalidDestinationCountry"));
  var data=new FairHotelStay{FairEditionId="",Fair="",City=City.Text.Trim(),Country=code,CheckIn=CheckIn.Value.Date,
   CheckOut=CheckOut.Value.Date,Adults=(int)Adults.Value,Rooms=(int)Rooms.Value,ChildrenAges=FairHotels.ParseChildren(Children.Text),
   Nationality=Nationality.Text.Trim().ToUpperInvariant(),Currency=Currency.Text.Trim().ToUpperInvariant(),
   FreeCancellation=FreeCancellationFilter.Checked,CancellationThroughArrival=ArrivalCancellationFilter.Checked,BreakfastIncluded=BreakfastFilter.Checked};
  FairHotels.Validate(data,DateTime.Today);return data;
 }
 if(initial==null)throw new ArgumentException(L.T("hotelChooseFair"));
 var stay=new FairHotelStay{FairEditionId=initial.FairEditionId,Fair=initial.Fair,City=City.Text.Trim(),Country=Country.Text.Trim().ToUpperInvariant(),
  CheckIn=CheckIn.Value.Date,CheckOut=CheckOut.Value.Date,DatesUnconfirmed=initial.DatesUnconfirmed&&!ManualDatesReady,Adults=(int)Adults.Value,Rooms=(int)Rooms.Value,
  ChildrenAges=FairHotels.ParseChildren(Children.Text),Nationality=Nationality.Text.Trim().ToUpperInvariant(),Currency=Currency.Text.Trim().ToUpperInvariant(),
  FreeCancellation=FreeCancellationFilter.Checked,CancellationThroughArrival=ArrivalCancellationFilter.Checked,BreakfastIncluded=BreakfastFilter.Checked};
 FairHotels.Validate(stay,DateTime.Today);return stay;
}
/// <summary>
/// While the glow is coloured, the glow ink stays and the colour is only remembered; GlowLine reads
/// it back through statusBack when it stops.
/// </summary>
void Say(string text,bool error){
 statusKey=null;statusSuffix="";Status.Text=text;statusColor=error?Color.Firebrick:SystemColors.ControlText;
 Status.ForeColor=glowColored?GlowInk:statusColor;
}
void SayKey(string key,bool error,params object[] arguments){
 // The key is stored after Say, because Say clears it.
 Say(arguments.Length==0?StatusText(key):L.F(key,arguments),error);statusKey=key;statusArguments=arguments;
}
internal void RefreshAccess(){
 if(closed)return;
 bool allowed=FairHotels.Allowed;
 // A workspace scope change drops the booking and search bound to the old scope.
 if(allowed&&activeScope.Length>0&&activeScope!=CurrentReservationScope()){
  activeScope="";statusGeneration++;requestGeneration++;busy=statusBusy=false;
  ClearBooking();ClearSearch();steps.SelectedTab=searchPage;
 }
 // Without access all requests are cancelled and the steps are hidden. A locked reservation keeps
 // its tokens, so that only the photo and payment are cleared; when access returns, it is rendered
 // again and polled at once.
 if(!allowed){
  requestGeneration++;statusGeneration++;photoGeneration++;detailGeneration++;
  statusBusy=cancellationBusy=false;cancellationQuote=null;
  if(!checkoutInFlight)busy=false;
  if(!ReservationLocked){ClearSearch();ClearBooking();}else{ClearPhoto();ClearPayment();}
  accessSuspended=true;steps.Visible=false;heading.Text=L.T("hotelAccessRequired");
  CloseLargePhoto();SayKey("hotelAccessRequired",true);
 }else{
  steps.Visible=true;
  if(accessSuspended){accessSuspended=false;UpdateHeading();RenderBooking();nextPoll=DateTime.UtcNow;}
 }
 bool editable=allowed&&!ReservationLocked;
 foreach(var c in new Control[]{City,Country,DestinationCountry,Children,Nationality,Currency,CheckIn,CheckOut,Adults,Rooms,Hotels,HolderFirstName,HolderLastName,HolderEmail,HolderPhone,AcceptedPolicy,BusinessExpense,FreeCancellationFilter,ArrivalCancellationFilter,BreakfastFilter})c.Enabled=editable;
 foreach(var filter in StrictActions)filter.Enabled=editable&&!busy;
 foreach(var c in new Control[]{FairDistanceFrom,FairDistanceTo,CentreDistanceFrom,CentreDistanceTo,StarFilter,ResetResultFilters})
  c.Enabled=editable;
 billingFields.Enabled=editable&&BusinessExpense.Checked;
 foreach(var guest in guestInputs){guest.First.Enabled=editable;guest.Last.Enabled=editable;}
 // Search needs editable inputs, a stay to start from, no request running, valid filters, and
 // confirmed or user-picked dates.
 SearchButton.Enabled=editable&&initial!=null&&!busy&&!resultFilterInvalid&&(!initial.DatesUnconfirmed||ManualDatesReady);
 // Continue needs a priced selection with an offer id from the last search.
 ContinueButton.Enabled=editable&&!busy&&!resultFilterInvalid&&searchedStay!=null&&selected!=null&&selected.Amount.HasValue&&selected.OfferId.Length>0;
 PreviousPhoto.Enabled=NextPhoto.Enabled=allowed&&selected!=null&&selected.Photos.Count>1;
 UpdateQuoteClock();
 RecentBookingsButton.Enabled=editable&&!busy;
 recentStatusButton.Enabled=allowed&&CanBrowseRecent;
 bool canCancel=allowed&&managementToken.Length>0&&bookingStatus!=null&&bookingStatus.CancellationAvailable;
 CancelBookingButton.Visible=canCancel;
 CancelBookingButton.Enabled=canCancel&&!cancellationBusy&&!statusBusy;
 bool canConfirm=canCancel&&cancellationQuote!=null&&cancellationQuote.CanCancel;
 confirmCancellation.Visible=canConfirm;
 confirmCancellation.Enabled=canConfirm&&!cancellationBusy&&!statusBusy&&cancellationQuote.Remaining(DateTime.UtcNow)>TimeSpan.Zero;
 RefreshStatusButton.Enabled=allowed&&bookingToken.Length>0&&!statusBusy&&!cancellationBusy;
 ResumePaymentButton.Enabled=allowed&&!checkoutInFlight&&bookingStatus!=null&&bookingStatus.Status=="awaiting_payment"&&FairHotels.SafePaymentUrl(checkoutUrl);
 NewStayButton.Enabled=allowed&&ReservationResolved;
 DownloadConfirmationButton.Enabled=allowed&&!confirmationBusy&&bookingStatus!=null&&bookingStatus.Status=="confirmed"&&bookingStatus.ConfirmationAvailable&&bookingToken.Length>0;
 UpdateGlow();
 UpdatePhotoAffordance();
 var changed=StateChanged;if(changed!=null)changed(this,EventArgs.Empty);
}
/// <summary>
/// Bumping photoGeneration makes an in-flight load dispose its image instead of showing it.
/// </summary>
void ClearPhoto(){photoGeneration++;photoLoading=false;var old=Photo.Image;Photo.Image=null;if(old!=null)old.Dispose();PhotoStatus.Text=L.T("hotelNoPhoto");}
/// <summary>
/// checkoutAttempted survives while locked, so a reservation in progress cannot be submitted again.
/// </summary>
void ClearQuote(){quote=null;quotedOffer=null;quotedSearchId="";if(!ReservationLocked)checkoutAttempted=false;
 AcceptedPolicy.Checked=false;guestInputs.Clear();roomTitles.Clear();ClearGuestControls();
 HolderFirstName.Clear();HolderLastName.Clear();HolderEmail.Clear();HolderPhone.Clear();quoteDetails.Clear();expiry.Text="";
 BusinessExpense.Checked=false;BillingCompany.Clear();BillingAddress.Clear();BillingTaxId.Clear();}
void ClearGuestControls(){
 // The snapshot is taken now, so guest rows added after this call are not removed by the deferred
 // delegate.
 var obsolete=guestFields.Controls.Cast<Control>().Skip(guestBaseCount).ToArray();
 if(obsolete.Length==0)return;
 // Remove only our dynamic rows and marshal.
 Action remove=delegate{
  if(IsDisposed||guestFields.IsDisposed)return;
  foreach(var control in obsolete)if(!control.IsDisposed&&!control.Disposing&&ReferenceEquals(control.Parent,guestFields)){guestFields.Controls.Remove(control);control.Dispose();}
 };
 if(IsHandleCreated&&!Disposing)BeginInvoke(remove);else remove();
}
void ClearSearch(){
 CloseLargePhoto();detailGeneration++;detailCache.Clear();
 results=null;selected=null;searchedStay=null;Hotels.Items.Clear();ClearPhoto();ClearQuote();details.Text=L.T("hotelChooseResult");
 UpdateResultFilterSummary();
}
void ClearBooking(){activeScope=bookingToken=managementToken=checkoutUrl=cancellationNotice="";checkoutInFlight=checkoutUnknown=checkoutAttempted=cancellationBusy=reservationSaved=false;bookingStatus=null;cancellationQuote=null;nextPoll=DateTime.MaxValue;bookingDetails.Text=L.T("hotelNoBooking");ClearPayment();}
/// <summary>
/// While locked, edits are reverted to the searched stay instead of dropping the results.
/// </summary>
void InvalidateSearch(){
 if(filling||closed)return;
 if(ReservationLocked){RestoreActiveStay();if(FairHotels.Allowed)SayKey("hotelActiveContext",false);return;}
 requestGeneration++;busy=false;ClearSearch();
 if(ReferenceEquals(steps.SelectedTab,reviewPage))steps.SelectedTab=searchPage;
 SayKey(initial!=null&&initial.DatesUnconfirmed&&!ManualDatesReady?"hotelDatesUnconfirmed":"hotelChanged",false);
 RefreshAccess();
}
void StayDateChanged(){StayDateChanged(false);}
/// <summary>
/// In any-destination mode, a check-in on or after check-out pushes check-out to the next day.
/// Example: check-in moved to the same day as check-out moves check-out one day later.
/// </summary>
void StayDateChanged(bool arrivalChanged){
 if(filling||closed)return;
 if(arrivalChanged&&anyDestination&&!ReservationLocked){
  DateTime previousDeparture=CheckOut.Value;
  if(previousDeparture.Date<=CheckIn.Value.Date){
   filling=true;try{CheckOut.Value=ClampDate(CheckIn.Value.Date.AddDays(1));}finally{filling=false;}
  }
 }
 if(!ReservationLocked&&initial!=null&&initial.DatesUnconfirmed){
  manualDatesChosen=CheckIn.Checked&&CheckOut.Checked;
  CheckIn.CustomFormat=CheckIn.Checked?"yyyy-MM-dd":" ";
  CheckOut.CustomFormat=CheckOut.Checked?"yyyy-MM-dd":" ";
 }
 InvalidateSearch();
}
void RestoreActiveStay(){
 if(searchedStay==null)return;
 filling=true;
 try{
  City.Text=searchedStay.City;if(anyDestination)SelectDestinationCountry(searchedStay.Country);else Country.Text=searchedStay.Country;Nationality.Text=searchedStay.Nationality;Currency.Text=searchedStay.Currency;
  Children.Text=string.Join(", ",searchedStay.ChildrenAges.Select(a=>a.ToString()).ToArray());
  CheckIn.Value=ClampDate(searchedStay.CheckIn);CheckOut.Value=ClampDate(searchedStay.CheckOut);
  Adults.Value=searchedStay.Adults;Rooms.Value=searchedStay.Rooms;FreeCancellationFilter.Checked=searchedStay.FreeCancellation;ArrivalCancellationFilter.Checked=searchedStay.CancellationThroughArrival;BreakfastFilter.Checked=searchedStay.BreakfastIncluded;
 }finally{filling=false;}
}
/// <summary>
/// A request is stale once the view closes, a newer request bumps requestGeneration or access is
/// lost.
/// </summary>
bool Stopped(int generation){return closed||generation!=requestGeneration||!FairHotels.Allowed;}
/// <summary>
/// Shared runner for search and quote. A request error that carries a booking token means the
/// server already created a booking, so the status flow starts. Exceptions thrown by `complete` are
/// shown as errors.
/// </summary>
void Run(Func<object>work,int generation,Action<object>complete){
 var worker=new System.ComponentModel.BackgroundWorker();
 worker.DoWork+=(_,args)=>args.Result=work();
 worker.RunWorkerCompleted+=(_,args)=>{worker.Dispose();
  if(closed||IsDisposed||generation!=requestGeneration||!FairHotels.Allowed)return;
  busy=false;
  if(args.Error!=null){
   var requestError=args.Error as FairHotelRequestException;
   if(requestError!=null&&requestError.BookingToken.Length>0)StartBooking(requestError.BookingToken);
   Say(args.Error is OperationCanceledException?L.T("hotelCancelled"):args.Error.Message,true);RefreshAccess();return;
  }
  try{complete(args.Result);}catch(Exception ex){Say(ex.Message,true);}
  RefreshAccess();
 };
 worker.RunWorkerAsync();
}
/// <summary>
/// The stay is read and validated before any state changes. InvalidateSearch clears old results
/// before the new generation is taken.
/// </summary>
internal void BeginSearch(){
 if(busy||closed||ReservationLocked)return;
 if(resultFilterInvalid){SayKey("hotelInvalidDistanceRange",true);return;}
 FairHotelStay stay;
 try{FairHotels.RequireAccess();stay=ReadStay();}catch(Exception ex){Say(ex.Message,true);return;}
 if(anyDestination){NormalizeDestinationCountry();RememberDestination();}
 InvalidateSearch();int generation=++requestGeneration;busy=true;RefreshAccess();SayKey("hotelNativeSearching",false);
 Run(()=>FairHotels.Search(stay,()=>Stopped(generation)),generation,value=>{
  searchedStay=stay;results=(FairHotelSearchResult)value;RenderFilteredHotels(true);
  if(results.Hotels.Count==0)SayKey("hotelNoResults",false);else SayKey("hotelSelectResult",false);
  // Supplier warnings are kept in statusSuffix so a language change keeps them under the
  // translated status.
  if(results.Warnings.Count>0){statusSuffix="\r\n"+string.Join(" · ",results.Warnings.ToArray());Status.Text+=statusSuffix;}
 });
}
static string Money(decimal amount,string currency){return amount.ToString("N2",CultureInfo.CurrentCulture)+" "+currency;}
/// <summary>
/// Ignored while the list is being rebuilt. A new pick closes the enlarged view and restarts the
/// photo and detail loads for the chosen offer.
/// </summary>
void PickHotel(){
 if(closed||renderingResultFilters)return;
 CloseLargePhoto();
 detailGeneration++;
 selected=Hotels.SelectedItems.Count==0?null:Hotels.SelectedItems[0].Tag as FairHotelOffer;ClearPhoto();photoIndex=0;RenderSelection();BeginPhoto();BeginDetails();RefreshAccess();
}
static string Km(Decimal?value){
 return value.HasValue?value.Value.ToString("0.00",CultureInfo.CurrentCulture)+" km":L.T("hotelDistanceUnavailable");
}
/// <summary>
/// The fair line is left out in any-destination mode. Sources, attribution and check time are added
/// only when supplied.
/// </summary>
string DistanceDetails(FairHotelDistances d){
 return L.T("hotelDistanceMethod")+"\r\n"+
  (anyDestination?"":L.T("hotelFairDistance")+": "+Km(d.FairKm)+" "+d.FairName+"\r\n")+
  L.T("hotelTransportDistance")+": "+Km(d.TransportKm)+" "+d.TransportName+" "+d.TransportType+
    (d.TransportRadiusKm.HasValue?" ("+L.F("hotelTransportRadius",Km(d.TransportRadiusKm))+")":"")+"\r\n"+
  L.T("hotelCentreDistance")+": "+Km(d.CentreKm)+" "+d.CentreName+
    (d.Sources.Count==0?"":"\r\n"+L.T("hotelDistanceSources")+":\r\n"+string.Join("\r\n",d.Sources.ToArray()))+
    (d.Attribution.Length==0?"":"\r\n"+d.Attribution)+(d.VerifiedAtUtc.Length==0?"":"\r\n"+L.T("hotelDistanceChecked")+": "+d.VerifiedAtUtc);
}
/// <summary>
/// Fresh details are merged into the listed offer object; photos are replaced only when some were
/// returned. An offer that now fails active filters causes a full re-render. Example: photoIndex 5
/// with 3 photos becomes 2.
/// </summary>
void ApplyDetails(FairHotelOffer hotel,FairHotelOffer fresh){
 if(fresh.Photos.Count>0)hotel.Photos=fresh.Photos;hotel.Distances=fresh.Distances;hotel.Features=fresh.Features;
 if(!ReservationLocked&&resultFilters.IsActive&&!resultFilters.Matches(hotel)){RenderFilteredHotels(false);return;}
 foreach(ListViewItem item in Hotels.Items)if(ReferenceEquals(item.Tag,hotel)){
  item.SubItems[4].Text=Km(hotel.Distances.FairKm);item.SubItems[5].Text=Km(hotel.Distances.TransportKm);item.SubItems[6].Text=Km(hotel.Distances.CentreKm);
  item.ToolTipText=hotel.Name+"\r\n"+DistanceDetails(hotel.Distances);
 }
 if(ReferenceEquals(selected,hotel)){
  photoIndex=Math.Min(photoIndex,Math.Max(0,hotel.Photos.Count-1));
  RenderSelection();RefreshAccess();
  BeginPhoto();FollowGallery(hotel);
 }
}
/// <summary>
/// Details are cached per search id and offer id. This does not bump detailGeneration; PickHotel
/// does that before calling it.
/// </summary>
void BeginDetails(){
 if(closed||selected==null||results==null||!FairHotels.Allowed)return;
 var hotel=selected;var key=results.SearchId+"\n"+hotel.Id;FairHotelOffer cached;
 if(detailCache.TryGetValue(key,out cached)){ApplyDetails(hotel,cached);return;}
 int generation=detailGeneration;var searchId=results.SearchId;
 var worker=new System.ComponentModel.BackgroundWorker();
 worker.DoWork+=(_,args)=>args.Result=FairHotels.Details(searchId,hotel.Id,()=>closed||generation!=detailGeneration||!FairHotels.Allowed);
 worker.RunWorkerCompleted+=(_,args)=>{worker.Dispose();
  if(closed||IsDisposed||generation!=detailGeneration||!FairHotels.Allowed||results==null||results.SearchId!=searchId||!ReferenceEquals(selected,hotel))return;
  if(args.Error!=null){details.AppendText("\r\n\r\n"+L.T("hotelDetailsUnavailable"));return;}
  var fresh=(FairHotelOffer)args.Result;detailCache[key]=fresh;ApplyDetails(hotel,fresh);
 };
 worker.RunWorkerAsync();
}
void RenderSelection(){
 if(selected==null){details.Text=L.T("hotelChooseResult");return;}
 var policy=selected.PolicyData==null?selected.Policy:FairHotels.PolicyText(selected.PolicyData);
 details.Text=selected.Name+"\r\n"+selected.Address+"\r\n\r\n"+DistanceDetails(selected.Distances)+
  "\r\n\r\n"+L.T("hotelRoom")+": "+(selected.RoomName.Length==0?L.T("hotelNotSupplied"):selected.RoomName)+"\r\n"+L.T("hotelTotal")+": "+(selected.Amount.HasValue?Money(selected.Amount.Value,selected.Currency):L.T("hotelUnavailablePrice"))+
  "\r\n\r\n"+L.T("hotelPolicy")+":\r\n"+(policy.Length==0?L.T("hotelNotSupplied"):policy)+"\r\n\r\n"+L.T("hotelNativeRecheck");
}
/// <summary>
/// Wraps around. Example: index 0 with offset -1 and 4 photos gives (0 + 4 - 1) % 4 = 3.
/// </summary>
void MovePhoto(int offset){if(selected!=null&&selected.Photos.Count>0){photoIndex=(photoIndex+selected.Photos.Count+offset)%selected.Photos.Count;BeginPhoto();}}
void BeginPhoto(){
 ClearPhoto();if(closed||selected==null||selected.Photos.Count==0||!FairHotels.Allowed){UpdatePhotoAffordance();return;}
 int generation=++photoGeneration,index=photoIndex,total=selected.Photos.Count;string url=selected.Photos[index];
 PhotoStatus.Text=L.F("hotelPhotoLoading",index+1,total);
 photoLoading=true;UpdatePhotoAffordance();
 var worker=new System.ComponentModel.BackgroundWorker();
 worker.DoWork+=(_,args)=>args.Result=FairHotels.LoadPhoto(url,()=>closed||generation!=photoGeneration||!FairHotels.Allowed);
 worker.RunWorkerCompleted+=(_,args)=>{worker.Dispose();
  var image=args.Error==null?args.Result as Image:null;
  // An image from a stale load is disposed, since nothing else owns it.
  if(closed||IsDisposed||generation!=photoGeneration||!FairHotels.Allowed){if(image!=null)image.Dispose();return;}
  photoLoading=false;
  if(image==null){PhotoStatus.Text=L.T("hotelNoPhoto");}else{Photo.Image=image;PhotoStatus.Text=L.F("hotelPhotoCount",index+1,total);}
  UpdatePhotoAffordance();
 };
 worker.RunWorkerAsync();
}
/// <summary>
/// A quote for the same search and offer keeps the entered guests; any other selection starts
/// fresh.
/// </summary>
internal void ContinueReservation(){
 if(busy||closed||ReservationLocked||selected==null||searchedStay==null||results==null||!selected.Amount.HasValue)return;
 try{FairHotels.RequireAccess();ReadStay();}catch(Exception ex){Say(ex.Message,true);return;}
 bool same=quote!=null&&quotedSearchId==results.SearchId&&quotedOffer.Id==selected.Id&&quotedOffer.OfferId==selected.OfferId;RequestQuote(results.SearchId,selected,same);
}
internal void RecheckQuote(){
 if(busy||closed||ReservationLocked||!FairHotels.Allowed||quote==null||quotedOffer==null||searchedStay==null)return;
 RequestQuote(quotedSearchId,quotedOffer,true);
}
void RequestQuote(string searchId,FairHotelOffer offer,bool preserveGuests){
 // Keeping guests sets checkoutAttempted, which keeps submit off until the new quote arrives.
 if(preserveGuests){checkoutAttempted=true;AcceptedPolicy.Checked=false;}else ClearQuote();
 int generation=++requestGeneration;busy=true;RefreshAccess();SayKey("hotelQuoting",false);
 var stay=searchedStay;
 Func<bool>stop=()=>Stopped(generation);
 Run(()=>{
  try{return FairHotels.Quote(searchId,offer.Id,offer.OfferId,stop);}
  catch(FairHotelRequestException ex){
   // Only an expired search re-runs discovery; other errors stay user actionable.
   if(!preserveGuests||ex.Code!="search_expired")throw;
   var fresh=FairHotels.Search(stay,stop);
   // The re-run search must yield exactly one priced match for the same hotel and currency, with
   // the same offer id or, if a room name is known, the same room name.
   var same=fresh.Hotels.Where(h=>h.Id==offer.Id&&h.Amount.HasValue&&h.Currency==offer.Currency&&(h.OfferId==offer.OfferId||(offer.RoomName.Length>0&&h.RoomName==offer.RoomName))).ToList();
   if(same.Count!=1)throw new InvalidOperationException(L.T("hotelNoMatchingRoom"));
   searchId=fresh.SearchId;offer=same[0];return FairHotels.Quote(searchId,offer.Id,offer.OfferId,stop);
  }
 },generation,value=>{
  var next=(FairHotelQuote)value;
  // The quote must match the searched stay: total adults, room count, children's ages as a sorted
  // list, and dates as yyyy-MM-dd. Example: 3 adults in 2 rooms matches a plan of 2 + 1 adults.
  if(searchedStay==null||next.RoomPlan.Sum(r=>r.Adults)!=searchedStay.Adults||next.RoomPlan.Count!=searchedStay.Rooms||!next.RoomPlan.SelectMany(r=>r.ChildrenAges).OrderBy(a=>a).SequenceEqual(searchedStay.ChildrenAges.OrderBy(a=>a))||next.CheckIn!=searchedStay.CheckIn.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)||next.CheckOut!=searchedStay.CheckOut.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture))throw new FormatException(L.T("hotelBadResponse"));
  if(preserveGuests){
   // Room count already matched above, so Zip compares each room's adults and children. Any
   // difference rejects the quote, since existing guest rows follow the old plan.
   if(!quote.RoomPlan.Zip(next.RoomPlan,(a,b)=>a.Adults==b.Adults&&a.ChildrenAges.SequenceEqual(b.ChildrenAges)).All(match=>match))
    throw new InvalidOperationException(L.T("hotelRoomPlanChanged"));
  }
  quote=next;quotedOffer=offer;quotedSearchId=searchId;checkoutAttempted=false;AcceptedPolicy.Checked=false;
  if(!preserveGuests)BuildGuests();
  RenderQuote();steps.SelectedTab=reviewPage;SayKey("hotelReviewHint",false);
 });
}
/// <summary>
/// Adds a numbered title per room, then one name row per adult and per child, in plan order.
/// </summary>
void BuildGuests(){for(int roomIndex=0;roomIndex<quote.RoomPlan.Count;roomIndex++){
 var title=new Label{AutoSize=true,UseMnemonic=false,Text=L.T("hotelRoom")+" "+(roomIndex+1),MaximumSize=new Size(850,0),Margin=new Padding(0,8,0,5)};guestFields.Controls.Add(title);roomTitles.Add(title);
 for(int i=0;i<quote.RoomPlan[roomIndex].Adults;i++)AddGuest(roomIndex,"adult",null);
 foreach(int age in quote.RoomPlan[roomIndex].ChildrenAges)AddGuest(roomIndex,"child",age);
}}
void AddGuest(int roomIndex,string type,int?age){
 var title=new Label{AutoSize=true,UseMnemonic=false,Text=GuestTitle(type,age),MaximumSize=new Size(850,0),Margin=new Padding(0,5,0,4)};guestFields.Controls.Add(title);
 var row=GuestRow();guestFields.Controls.Add(row);
 var first=TextField(row,"hotelFirstName",250,"");var last=TextField(row,"hotelLastName",250,"");first.MaxLength=last.MaxLength=80;
 guestInputs.Add(new GuestInputs{RoomIndex=roomIndex,Type=type,Age=age,First=first,Last=last,Title=title});
}
static string GuestTitle(string type,int?age){return L.T(type=="adult"?"hotelAdultGuest":"hotelChildGuest")+(age.HasValue?" ("+L.F("hotelAgeYears",age.Value)+")":"");}
void RenderQuote(){
 if(quote==null){quoteDetails.Text=L.T("hotelNoQuote");return;}
 quoteDetails.Text=quote.HotelName+"\r\n"+L.T("hotelRoom")+": "+quote.RoomName+"\r\n"+quote.CheckIn+" → "+quote.CheckOut+"\r\n"+L.T("hotelTotal")+": "+Money(quote.Amount,quote.Currency)+"\r\n\r\n"+L.T("hotelPolicy")+":\r\n"+(quote.PolicyData==null?quote.Policy:FairHotels.PolicyText(quote.PolicyData));
}
/// <summary>
/// The checkout body is validated on the UI thread first, so bad input never starts a request.
/// Bumping requestGeneration drops pending search and quote results. checkoutAttempted blocks a
/// second submit. The recovery record is written on the worker thread right after the server
/// answers.
/// </summary>
internal void BeginCheckout(){
 if(busy||closed||ReservationLocked||quote==null||checkoutAttempted)return;
 var holder=new FairHotelHolder{FirstName=HolderFirstName.Text,LastName=HolderLastName.Text,Email=HolderEmail.Text,Phone=HolderPhone.Text};
 var guests=guestInputs.Select(guest=>new FairHotelGuest{RoomIndex=guest.RoomIndex,Type=guest.Type,Age=guest.Age,FirstName=guest.First.Text,LastName=guest.Last.Text}).ToList();
 var billing=new FairHotelBilling{BusinessExpense=BusinessExpense.Checked,CompanyName=BillingCompany.Text,Address=BillingAddress.Text,TaxId=BillingTaxId.Text};
 try{FairHotels.RequireAccess();FairHotels.CheckoutBodyWithBilling(quote,holder,guests,AcceptedPolicy.Checked,DateTime.UtcNow,billing);}
 catch(Exception ex){Say(ex.Message,true);RefreshAccess();return;}
 var acceptedQuote=quote;string checkoutScope=CurrentReservationScope();
 requestGeneration++;checkoutAttempted=checkoutInFlight=true;busy=true;RefreshAccess();SayKey("hotelStartingPayment",false);
 bool saved=true;
 var worker=new System.ComponentModel.BackgroundWorker();
 worker.DoWork+=(_,args)=>{
  var value=FairHotels.CheckoutWithBilling(acceptedQuote,holder,guests,true,billing,null);
  saved=RememberCheckout(checkoutScope,value,acceptedQuote);
  args.Result=value;
 };
 worker.RunWorkerCompleted+=(_,args)=>{worker.Dispose();var checkout=args.Error==null?(FairHotelCheckout)args.Result:null;
  if(closed||IsDisposed)return;
  checkoutInFlight=false;busy=false;
  // A workspace scope change during checkout abandons the result for this view.
  if(checkoutScope!=CurrentReservationScope()&&FairHotels.Allowed){
   ClearBooking();ClearSearch();RefreshAccess();
   return;
  }
  if(args.Error!=null){
   var tokenError=args.Error as FairHotelRequestException;
   if(tokenError!=null&&tokenError.BookingToken.Length>0){
    // A booking token in the error means payment may already be committed, so it shows as pending
    // support.
    checkoutUnknown=false;activeScope=checkoutScope;StartBooking(tokenError.BookingToken);bookingStatus.Status="pending_support";RenderBooking();
   }else if(tokenError!=null&&KnownPrecommitDecline(tokenError.Code)){
    // No commitment token exists, so the reviewed stay stays available with its current bounded quote.
    checkoutUnknown=false;
    // These four codes need a fresh quote before another submit; the other known declines leave
    // the quote submittable.
    checkoutAttempted=Array.IndexOf(new[]{"offer_changed","quote_expired","search_expired","offer_not_found"},tokenError.Code)>=0;
    if(FairHotels.Allowed){steps.SelectedTab=reviewPage;Say(tokenError.Message,true);}
   }else{
    // With no token and an unknown error, the quote id is shown as the support reference.
    checkoutUnknown=true;bookingDetails.Text=L.T("hotelCheckoutUnknown")+"\r\n\r\n"+L.T("hotelSupportToken")+": "+acceptedQuote.QuoteId;
    if(FairHotels.Allowed){steps.SelectedTab=statusPage;SayKey("hotelCheckoutUnknown",true);}
   }
   RefreshAccess();return;
  }
  checkoutUrl=checkout.Url;managementToken=checkout.ManagementToken;activeScope=checkoutScope;reservationSaved=saved;StartBooking(checkout.BookingToken);
  if(FairHotels.Allowed)ResumePayment();
  RefreshAccess();
  if(!saved&&FairHotels.Allowed)SayKey("hotelRecoveryUnavailable",true);
 };
 worker.RunWorkerAsync();
}
/// <summary>
/// Error codes after which no booking exists, so the review can stay open.
/// </summary>
static bool KnownPrecommitDecline(string code){
 string[] codes={"offer_changed","quote_expired","invalid_request","settlement_unavailable",
  "checkout_disabled","rate_limited","invalid_origin","method_not_allowed","search_expired","offer_not_found"};
 return Array.IndexOf(codes,code)>=0;
}
/// <summary>
/// The status is seeded from the quote until the first poll, which starts at once.
/// </summary>
void StartBooking(string token){
 bookingToken=token;bookingStatus=new FairHotelBookingStatus{Status="awaiting_payment",HotelName=quote==null?"":quote.HotelName,RoomName=quote==null?"":quote.RoomName,CheckIn=quote==null?"":quote.CheckIn,CheckOut=quote==null?"":quote.CheckOut,Amount=quote==null?(decimal?)null:quote.Amount,Currency=quote==null?"":quote.Currency};
 RenderBooking();if(FairHotels.Allowed){steps.SelectedTab=statusPage;SayKey("hotelStatus_awaiting_payment",false);}nextPoll=DateTime.UtcNow;RefreshBookingStatus();
}
/// <summary>
/// An already hosted payment control is shown again. Otherwise the host is asked, through
/// PaymentRequested, to open the payment URL.
/// </summary>
internal void ResumePayment(){
 if(closed||!FairHotels.Allowed||checkoutInFlight||bookingStatus==null||bookingStatus.Status!="awaiting_payment"||!FairHotels.SafePaymentUrl(checkoutUrl)||bookingToken.Length==0)return;
 if(paymentHost.Controls.Count>0){steps.SelectedTab=paymentPage;return;}
 var requested=PaymentRequested;
 if(requested!=null)requested(checkoutUrl,bookingToken);
 else SayKey("hotelPaymentUnavailable",true);
}
/// <summary>
/// Applies a context queued while locked. Nulling editionIdentity forces SetContext to rebuild even
/// for the same edition.
/// </summary>
internal void StartNewStay(){
 if(closed||!FairHotels.Allowed||!ReservationResolved)return;
 var edition=hasPendingEdition?pendingEdition:currentEdition;
 bool any=hasPendingEdition?pendingAny:anyDestination;
 hasPendingEdition=false;pendingEdition=null;
 requestGeneration++;statusGeneration++;ClearBooking();ClearSearch();editionIdentity=null;
 SetContext(any,edition);
}
/// <summary>
/// After each result or error the next poll is 8 seconds away. Non-terminal statuses other than
/// awaiting_payment and fulfilling wait 30 seconds, and terminal ones stop polling.
/// </summary>
internal void RefreshBookingStatus(){
 if(closed||statusBusy||cancellationBusy||bookingToken.Length==0||!FairHotels.Allowed)return;string token=bookingToken;int generation=++statusGeneration;statusBusy=true;RefreshAccess();
 var worker=new System.ComponentModel.BackgroundWorker();
 worker.DoWork+=(_,args)=>args.Result=FairHotels.Status(token,()=>closed||generation!=statusGeneration||!FairHotels.Allowed);
 worker.RunWorkerCompleted+=(_,args)=>{worker.Dispose();
  if(closed||IsDisposed||generation!=statusGeneration||token!=bookingToken||!FairHotels.Allowed)return;
  statusBusy=false;nextPoll=DateTime.UtcNow.AddSeconds(8);
  if(args.Error!=null){Say(L.T("hotelStatusRetry")+" "+args.Error.Message,true);}
  else{bookingStatus=(FairHotelBookingStatus)args.Result;if(bookingStatus.Terminal)nextPoll=DateTime.MaxValue;
   else if(bookingStatus.Status!="awaiting_payment"&&bookingStatus.Status!="fulfilling")nextPoll=DateTime.UtcNow.AddSeconds(30);
   // pending_support and any status ending in _review are shown as errors.
   RenderBooking();SayKey("hotelStatus_"+bookingStatus.Status,bookingStatus.Status=="pending_support"||bookingStatus.Status.EndsWith("_review"),new object[0]);}
  RefreshAccess();
 };
 worker.RunWorkerAsync();
}
void RenderBooking(){
 if(!FairHotels.Allowed){bookingDetails.Clear();return;}
 if(checkoutUnknown){bookingDetails.Text=L.T("hotelCheckoutUnknown")+(quote==null?"":"\r\n\r\n"+L.T("hotelSupportToken")+": "+quote.QuoteId);return;}
 if(bookingStatus==null){bookingDetails.Text=L.T("hotelNoBooking");return;}
 var text=new StringBuilder();text.AppendLine(L.T("hotelStatus_"+bookingStatus.Status));text.AppendLine();
 text.AppendLine(bookingStatus.HotelName);text.AppendLine(bookingStatus.RoomName);text.AppendLine(bookingStatus.CheckIn+" → "+bookingStatus.CheckOut);
 if(bookingStatus.Amount.HasValue)text.AppendLine(L.T("hotelTotal")+": "+Money(bookingStatus.Amount.Value,bookingStatus.Currency));
 if(bookingStatus.RefundAmount.HasValue)text.AppendLine(L.F("hotelRefundAmount",Money(bookingStatus.RefundAmount.Value,bookingStatus.Currency)));
 if(bookingStatus.Status=="confirmed"&&bookingStatus.BookingReference.Length>0){
  text.AppendLine();text.AppendLine(L.T("hotelBookingReference")+": "+bookingStatus.BookingReference);
 }
 if(bookingStatus.Status=="pending_support"||bookingStatus.Status=="refund_pending"){text.AppendLine();text.AppendLine(L.T("hotelSupportToken")+": "+bookingToken);}
 if(bookingStatus.Status=="confirmed"){
  // A notice from the server takes precedence over the one set by the last local cancellation
  // attempt.
  var notice=bookingStatus.CancellationNotice.Length>0?bookingStatus.CancellationNotice:cancellationNotice;
  if(notice.Length>0){text.AppendLine();text.AppendLine(L.T(notice));}
 }
 if(cancellationQuote!=null&&bookingStatus.Status=="confirmed"){
  text.AppendLine();
  if(cancellationQuote.CanCancel)text.AppendLine(L.F("hotelCancelEstimate",Money(cancellationQuote.EstimatedRefund,cancellationQuote.Currency)));
  else text.AppendLine(L.T("hotelCancelContact"));
 }
 bookingDetails.Text=text.ToString();
}
/// <summary>
/// The PDF is written to a unique temporary file beside the target and then replaces or moves into
/// place, so a failed write leaves an existing file as it was. The temporary file is removed in
/// every case.
/// </summary>
internal void SaveConfirmation(){
 if(closed||!FairHotels.Allowed||confirmationBusy||bookingStatus==null||bookingStatus.Status!="confirmed"||!bookingStatus.ConfirmationAvailable||bookingToken.Length==0)return;
 string destination;
 using(var dialog=new SaveFileDialog{Title=L.T("hotelDownloadConfirmation"),Filter="PDF (*.pdf)|*.pdf",DefaultExt="pdf",AddExtension=true,
  FileName="Contoso Stays-hotel-confirmation.pdf",OverwritePrompt=true}){
  if(dialog.ShowDialog(FindForm())!=DialogResult.OK)return;destination=dialog.FileName;
 }
 string token=bookingToken;confirmationBusy=true;RefreshAccess();SayKey("hotelDownloadingConfirmation",false);
 var worker=new System.ComponentModel.BackgroundWorker();
 worker.DoWork+=(_,args)=>args.Result=FairHotels.Confirmation(token,()=>closed||token!=bookingToken||!FairHotels.Allowed);
 // confirmationBusy is cleared before the guard, so the button can come back even when the result
 // is ignored.
 worker.RunWorkerCompleted+=(_,args)=>{worker.Dispose();confirmationBusy=false;
  if(closed||IsDisposed||token!=bookingToken||!FairHotels.Allowed)return;
  if(args.Error!=null){Say(args.Error.Message,true);RefreshAccess();return;}
  string temporary=destination+"."+Guid.NewGuid().ToString("N")+".tmp";
  try{
   File.WriteAllBytes(temporary,(byte[])args.Result);
   if(File.Exists(destination))File.Replace(temporary,destination,null);else File.Move(temporary,destination);
   SayKey("hotelConfirmationSaved",false);
  }catch(Exception ex){Say(ex.Message,true);}
  finally{try{if(File.Exists(temporary))File.Delete(temporary);}catch{}}
  RefreshAccess();
 };
 worker.RunWorkerAsync();
}
void Tick(){
 if(closed||IsTourNavigating)return;
 UpdateQuoteClock();
 // An expired cancellation quote is dropped, so the user must review again before confirming.
 if(cancellationQuote!=null&&cancellationQuote.CanCancel&&cancellationQuote.Remaining(DateTime.UtcNow)<=TimeSpan.Zero){cancellationQuote=null;RenderBooking();SayKey("hotelCancelRecheck",true);RefreshAccess();}
 if(bookingToken.Length>0&&DateTime.UtcNow>=nextPoll&&!statusBusy&&FairHotels.Allowed)RefreshBookingStatus();
}
/// <summary>
/// Example: 125 seconds left shows 2:05. Ceiling turns 0.2 seconds into 0:01, and the recheck text
/// appears only after zero.
/// </summary>
void UpdateQuoteClock(){
 bool can=quote!=null&&FairHotels.Allowed&&!busy&&!ReservationLocked;
 RecheckButton.Enabled=can;
 var remaining=quote==null?TimeSpan.Zero:quote.Remaining(DateTime.UtcNow);
 bool valid=remaining>TimeSpan.Zero&&!checkoutAttempted;
 AcceptedPolicy.Enabled=can&&valid;
 SubmitButton.Enabled=can&&valid&&AcceptedPolicy.Checked;
 if(quote==null)return;
 long seconds=Math.Max(0,(long)Math.Ceiling(remaining.TotalSeconds));
 string countdown=string.Format(CultureInfo.InvariantCulture,"{0}:{1:00}",seconds/60,seconds%60);
 expiry.Text=valid||ReservationLocked?L.F("hotelQuoteCountdown",countdown):L.T("hotelQuoteRecheckNeeded");
 expiry.ForeColor=valid||ReservationLocked?SystemColors.ControlText:Color.Firebrick;
}
/// <summary>
/// Takes ownership of the control: it is disposed when it cannot be shown, and ClearPayment
/// disposes any previous one.
/// </summary>
internal void ShowPayment(Control payment){
 if(payment==null)return;
 if(closed||bookingToken.Length==0||!FairHotels.Allowed){payment.Dispose();return;}
 ClearPayment();payment.Dock=DockStyle.Fill;paymentHost.Controls.Add(payment);if(!steps.TabPages.Contains(paymentPage))steps.TabPages.Add(paymentPage);
 steps.SelectedTab=paymentPage;
}
internal void HidePayment(){
 if(closed)return;
 steps.SelectedTab=bookingToken.Length>0?statusPage:searchPage;ClearPayment();
}
void ClearPayment(){
 if(steps.TabPages.Contains(paymentPage))steps.TabPages.Remove(paymentPage);
 while(paymentHost.Controls.Count>0){var child=paymentHost.Controls[0];paymentHost.Controls.Remove(child);child.Dispose();}
}
/// <summary>
/// Called once, from Disposed or by the host. Bumping every generation makes running workers stop.
/// Unsubscribing keeps the static access events from holding this view.
/// </summary>
internal void Shutdown(){
 if(closed)return;
 if(!ReservationLocked&&!IsDisposed&&!Disposing)RememberDestination();
 CloseLargePhoto();
 StopGlow();glowTimer.Dispose();
 closed=true;requestGeneration++;statusGeneration++;photoGeneration++;detailGeneration++;clock.Stop();clock.Dispose();
 if(accessChanged!=null){PlanAccess.Changed-=accessChanged;EmployeeAccess.Changed-=accessChanged;accessChanged=null;}
 ClearPhoto();ClearBooking();ClearQuote();
}
}
}
