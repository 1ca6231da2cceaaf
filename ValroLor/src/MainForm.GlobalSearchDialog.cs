/*
 * A modal search dialog nested in MainForm searches stock, customers, documents and a parts
 * catalogue at once, alongside small display wrappers, a natural-order string comparer, a
 * double-buffered panel and a builder that maps controls to tour descriptions. Typing calls
 * Restart, which clears results, snapshots the query, rights, trial mode and actor, and sets a 220
 * ms delay. A 45 ms timer then runs UpdateSearch, which opens one enumerator per workspace source
 * and drains each in small time slices. Parts are searched in a background task, which
 * UpdateSearch polls. Choose checks access again before it returns the selected hit as Chosen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor {
 public partial class MainForm : Form {
  sealed partial class GlobalSearchDialog : Form {
   /// <summary>
   /// Nothing is searched until Shown, which calls Restart and starts the timer. The access
   /// handlers subscribed here are removed again in Dispose.
   /// </summary>
   internal GlobalSearchDialog(MainForm owner) {
    pulse=new System.Windows.Forms.Timer{Interval=45};
    scans=new Dictionary<GlobalSource, IEnumerator<GlobalHit>>();
    // Holds one hit count per source, indexed by (int)source, so every GlobalSource value must be
    // below 4.
    counts=new int[4];
    app=owner;
    Name="globalSearchDialog";
    Text=SearchText("title");
    Font=owner.Font;
    Icon=owner.Icon;
    ShowInTaskbar=false;
    MinimizeBox=false;
    MaximizeBox=false;
    StartPosition=FormStartPosition.CenterParent;
    ClientSize=new Size(670,390);
    MinimumSize=new Size(420,245);
    TableLayoutPanel layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(10)};
    layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    layout.RowStyles.Add(new RowStyle(SizeType.Percent,100f));
    layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    input=new TextBox{Name="globalQuery",Dock=DockStyle.Fill,MaxLength=100,AccessibleName=Text};
    list=new ListView{Name="globalResults",Dock=DockStyle.Fill,View=View.Details,HeaderStyle=ColumnHeaderStyle.Nonclickable,MultiSelect=false,FullRowSelect=true,HideSelection=false,AccessibleName=SearchText("result")};
    list.Columns.Add(SearchText("area"),90);
    list.Columns.Add(SearchText("result"),205);
    list.Columns.Add(SearchText("detail"),290);
    // The detail column takes the remaining width. For example, with a client width of 600 and a
    // 17 px scroll bar it gets 600-90-205-17-4=284, and it never goes below 100.
    list.Resize+=(sender,e)=>{ list.Columns[2].Width=Math.Max(100,list.ClientSize.Width-list.Columns[0].Width-list.Columns[1].Width-SystemInformation.VerticalScrollBarWidth-4); };
    note=new Label{Name="globalStatus",AutoSize=true,Dock=DockStyle.Fill};
    prepare=new Button{Name="globalPrepare",AutoSize=true,Text=SearchText("prepare"),Visible=false,Dock=DockStyle.Right};
    TableLayoutPanel footer=new TableLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,ColumnCount=2};
    footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
    footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    footer.Controls.Add(note,0,0);
    footer.Controls.Add(prepare,1,0);
    prepare.Click+=(sender,e)=>{
     // If parts searching was lost or trial mode changed since the query began, the query is rerun
     // instead of preparing the catalogue.
     if (!app.CanSearch(GlobalSource.Part) || trial!=TrialCatalogue.IsActive) { Restart(); return; }
     // A successful preparation restarts the query, so the catalogue is searched again.
     try { app.PrepareSharedCatalogue(this); Restart(); }
     catch (CataloguePreparingException) { note.Text=L.T("unified.preparing"); }
     catch (Exception) { note.Text=SearchText("unavailable"); }
    };
    layout.Controls.Add(input,0,0);
    layout.Controls.Add(list,0,1);
    layout.Controls.Add(footer,0,2);
    Controls.Add(layout);
    input.TextChanged+=(sender,e)=>Restart();
    input.KeyDown+=(sender,e)=>{
     // The Down arrow moves focus into the results and selects the first row, but only when there
     // are rows.
     if (e.KeyCode==Keys.Down && list.Items.Count>0) { e.SuppressKeyPress=true; list.Focus(); list.Items[0].Selected=true; }
     if (e.KeyCode==Keys.Return) { e.SuppressKeyPress=true; Choose(); }
    };
    list.KeyDown+=(sender,e)=>{ if (e.KeyCode==Keys.Return) { e.SuppressKeyPress=true; Choose(); } };
    list.DoubleClick+=(sender,e)=>Choose();
    KeyPreview=true;
    // Because KeyPreview is set, the form sees Escape whichever control has focus. Setting
    // DialogResult closes the modal dialog.
    KeyDown+=(sender,e)=>{ if (e.KeyCode==Keys.Escape) { e.SuppressKeyPress=true; DialogResult=DialogResult.Cancel; } };
    // Access change events may arrive on another thread, so Restart is marshalled with
    // BeginInvoke. An InvalidOperationException from BeginInvoke is ignored.
    accessChanged=(sender,e)=>{
     if (IsDisposed || Disposing || !IsHandleCreated) return;
     if (InvokeRequired) { try { BeginInvoke(new Action(Restart)); } catch (InvalidOperationException) { } }
     else Restart();
    };
    PlanAccess.Changed+=accessChanged;
    EmployeeAccess.Changed+=accessChanged;
    pulse.Tick+=(sender,e)=>UpdateSearch();
    Shown+=(sender,e)=>{ Restart(); input.Focus(); pulse.Start(); };
   }
   /// <summary>
   /// Builds a bit mask with bit (int)source set for each searchable source. For example, allowed
   /// sources with values 1 and 3 give 2|8=10. A single integer compare can then detect any change
   /// in rights.
   /// </summary>
   int CurrentRights() {
    int result=0;
    foreach (GlobalSource source in Enum.GetValues(typeof(GlobalSource)))
     if (app.CanSearch(source)) result|=1<<(int)source;
    return result;
   }
   /// <summary>
   /// Cancels the token and forgets the running task without waiting for it. The task may still be
   /// stored in app.globalCatalogueJob, so no new catalogue task starts until that one completes.
   /// </summary>
   void EndQuery() {
    if (cancel!=null) { cancel.Cancel(); cancel.Dispose(); cancel=null; }
    mine=null;
    foreach (IEnumerator<GlobalHit> scan in scans.Values) scan.Dispose();
    scans.Clear();
   }
   /// <summary>
   /// Only resets state and schedules the search 220 ms ahead. Each keystroke pushes the start back
   /// again, so fast typing does not scan for every character.
   /// </summary>
   void Restart() {
    if (IsDisposed || Disposing) return;
    EndQuery();
    prepare.Visible=false;
    list.Items.Clear();
    Array.Clear(counts,0,counts.Length);
    query=input.Text.Trim();
    rights=CurrentRights();
    trial=TrialCatalogue.IsActive;
    actor=GlobalSearchActor();
    // Queries shorter than two characters are never searched.
    pending=query.Length>=2;
    partsFailed=false;
    // When parts may not be searched, partsDone starts true, so no catalogue task is launched.
    partsDone=!app.CanSearch(GlobalSource.Part);
    due=DateTime.UtcNow.AddMilliseconds(220);
    note.Text=pending ? SearchText("busy") : SearchText("type");
   }
   void Add(GlobalHit hit) {
    // Drops the hit if it is null, if its source is no longer allowed, if that source already has
    // Limit rows, or if it is a part hit from the other trial mode.
    if (hit==null || !app.CanSearch(hit.Source) || counts[(int)hit.Source]>=Limit || hit.Source==GlobalSource.Part && hit.Trial!=TrialCatalogue.IsActive) return;
    counts[(int)hit.Source]++;
    ListViewItem item=new ListViewItem(SearchText(hit.Source.ToString().ToLowerInvariant())){Tag=hit};
    item.SubItems.Add(hit.Title ?? "");
    item.SubItems.Add(hit.Detail ?? "");
    list.Items.Add(item);
    // The first row is selected automatically, so Enter in the query box picks it.
    if (list.Items.Count==1) item.Selected=true;
   }
   void UpdateSearch() {
    DateTime now=DateTime.UtcNow;
    // The rights, trial and actor check runs at most every 200 ms.
    if (now>=nextAccessCheck) {
     nextAccessCheck=now.AddMilliseconds(200);
     if (rights!=CurrentRights() || trial!=TrialCatalogue.IsActive || actor!=GlobalSearchActor()) { Restart(); return; }
    }
    // Returns early for a short query, during the delay, or once every source has finished.
    if (query.Length<2 || now<due || !pending && partsDone && scans.Count==0) return;
    if (pending) {
     pending=false;
     cancel=new CancellationTokenSource();
     // Part is left out here because the catalogue is searched in a background task below.
     foreach (GlobalSource source in new[]{GlobalSource.Stock,GlobalSource.Customer,GlobalSource.Document})
      if (app.CanSearch(source)) scans[source]=app.SearchWorkspace(source,query).GetEnumerator();
    }
    try {
     list.BeginUpdate();
     foreach (GlobalSource source in scans.Keys.ToArray()) {
      Stopwatch watch=Stopwatch.StartNew();
      IEnumerator<GlobalHit> scan=scans[source];
      // Each source gets at most 256 items or 5 ms per tick. The enumerators run on the UI thread,
      // so these slices keep the dialog responsive.
      for (int step=0; step<256 && watch.ElapsedMilliseconds<5; step++) {
       // A source is finished when it hits Limit or runs out. Removing it from scans inside the
       // loop works because the loop walks a ToArray copy of the keys.
       if (counts[(int)source]>=Limit || !scan.MoveNext()) { scan.Dispose(); scans.Remove(source); break; }
       Add(scan.Current);
      }
     }
     // One catalogue job is shared through app. A new one starts only when no job is recorded or
     // the previous one, possibly from a cancelled query, has completed.
     if (!partsDone && mine==null && (app.globalCatalogueJob==null || app.globalCatalogueJob.IsCompleted)) {
      // The query, trial flag, token and brand list are copied into locals on the UI thread. The
      // task therefore never reads fields that a later Restart changes.
      CancellationToken token=cancel.Token;
      string text=query;
      bool trialOnly=trial;
      string[] available=app.brandBox.Items.Cast<string>().ToArray();
      mine=Task.Factory.StartNew(()=>app.SearchGlobalCatalogue(text,available,trialOnly,token),token,TaskCreationOptions.None,TaskScheduler.Default);
      app.globalCatalogueJob=mine;
      // Reading job.Exception observes the fault, so a failed search is not reported as an
      // unobserved task exception.
      mine.ContinueWith(job=>{ var observed=job.Exception; },TaskContinuationOptions.OnlyOnFaulted);
     }
     // Completion is polled on each tick rather than awaited, so results are added on the UI
     // thread.
     if (mine!=null && mine.IsCompleted) {
      partsDone=true;
      if (mine.Status==TaskStatus.RanToCompletion) {
       foreach (GlobalHit hit in mine.Result) Add(hit);
       prepare.Visible=mine.Result.NeedsPreparation && app.CanSearch(GlobalSource.Part);
      }
      else partsFailed=mine.IsFaulted;
      mine=null;
     }
    }
    catch (InvalidOperationException) { Restart(); return; }
    finally { list.EndUpdate(); }
    // The status shows the first match among: busy while anything is still running, then
    // unavailable, then no results, then "more" if any source reached Limit, else empty.
    note.Text=!partsDone || scans.Count!=0 ? SearchText("busy") : partsFailed ? SearchText("unavailable") : list.Items.Count==0 ? SearchText("none") : counts.Any(n=>n==Limit) ? SearchText("more") : "";
   }
   void Choose() {
    // Access is checked here at once, because the timer check can lag by up to 200 ms.
    if (rights!=CurrentRights() || trial!=TrialCatalogue.IsActive || actor!=GlobalSearchActor()) { Restart(); return; }
    if (list.SelectedItems.Count==0) return;
    GlobalHit hit=list.SelectedItems[0].Tag as GlobalHit;
    // A hit that is missing, no longer allowed, or a part from the other trial mode restarts the
    // search instead of being returned.
    if (hit==null || !app.CanSearch(hit.Source) || hit.Source==GlobalSource.Part && hit.Trial!=TrialCatalogue.IsActive) { Restart(); return; }
    Chosen=hit;
    DialogResult=DialogResult.OK;
   }
   /// <summary>
   /// Unsubscribes from the access events and stops the timer and any query, so no handler or tick
   /// runs against the disposed dialog.
   /// </summary>
   protected override void Dispose(bool disposing) {
    if (disposing) {
     PlanAccess.Changed-=accessChanged;
     EmployeeAccess.Changed-=accessChanged;
     pulse.Dispose();
     EndQuery();
    }
    base.Dispose(disposing);
   }
  }
  sealed class IncomingCustomerChoice {
   internal ImsCustomer Customer;
   /// <summary>
   /// A null Customer stands for the choice of a reviewed company without creating a customer.
   /// </summary>
   public override string ToString() { return Customer!=null ? Customer.Name : "Reviewed company (without creating customer)"; }
  }
  sealed class IncomingWarehouseChoice {
   internal WarehouseSite Site;
   public override string ToString() { return Site.Name; }
  }
  /// <summary>
  /// Compares strings so that runs of digits count as numbers and other characters are compared
  /// case-insensitively. For example, "file9" sorts before "file10" because 9&lt;10.
  /// </summary>
  class NaturalOrder : IComparer<string> {
   public int Compare(string a, string b) {
    a=a ?? ""; b=b ?? "";
    int left=0, right=0;
    while (left<a.Length && right<b.Length) {
     if (char.IsDigit(a[left]) && char.IsDigit(b[right])) {
      int leftStart=left, rightStart=right;
      while (left<a.Length && char.IsDigit(a[left])) left++;
      while (right<b.Length && char.IsDigit(b[right])) right++;
      // Only the first 18 digits of a run are parsed so the value fits in a long. Digits after
      // that are ignored when comparing.
      long leftNumber; long.TryParse(a.Substring(leftStart,Math.Min(18,left-leftStart)),out leftNumber);
      long rightNumber; long.TryParse(b.Substring(rightStart,Math.Min(18,right-rightStart)),out rightNumber);
      // Equal numbers with different text, such as "07" and "7", do not decide the order, and
      // comparison continues after both runs.
      if (leftNumber!=rightNumber) return leftNumber<rightNumber ? -1 : 1;
     }
     else {
      int compared=char.ToUpperInvariant(a[left]).CompareTo(char.ToUpperInvariant(b[right]));
      if (compared!=0) return compared;
      left++; right++;
     }
    }
    // When one string runs out, the one with fewer characters left sorts first. For example, "a"
    // versus "ab" gives 0 compared with 1, which is -1.
    return (a.Length-left).CompareTo(b.Length-right);
   }
  }
  sealed class AssessmentOption {
   public string Code { get; set; }
   public string Text { get; set; }
  }
  sealed class CustomsChoice {
   public string Code { get; set; }
   public string Caption { get; set; }
   public CustomsChoice(string code, string caption) { Code=code; Caption=caption; }
   public override string ToString() { return Caption; }
  }
  sealed class CustomsProofChoice {
   public string Id="";
   public List<string> Lines=new List<string>();
   public string Source="";
  }
  sealed class ReviewedWarehouseChoice {
   public string Id;
   public string Name;
   public ReviewedWarehouseChoice(string id, string name) { Id=id; Name=name; }
   public override string ToString() { return Name; }
  }
  sealed class ReviewedDispositionChoice {
   public string Code { get; set; }
   public string Caption { get; set; }
   public ReviewedDispositionChoice(string code, string caption) { Code=code; Caption=caption; }
  }
  sealed class RouteEditorRow {
   public ComboBox Country;
   public TextBox Name;
   public LocationSnapshot Point;
   public Label Warning;
   public string Kind;
  }
  class DoubleBufferedPanel : Panel {
   /// <summary>
   /// Double buffering reduces flicker, and ResizeRedraw repaints the whole panel on every resize.
   /// </summary>
   public DoubleBufferedPanel() { DoubleBuffered = true; ResizeRedraw = true; }
  }
  class ListItem { public string Key, Text; public ListItem(string k, string t) { Key=k; Text=t; } public override string ToString(){ return Text; } }
  sealed partial class ModuleTourBuilder {
   readonly MainForm form;
   readonly TabPage module;
   readonly Dictionary<Control, Description> controls=new Dictionary<Control, Description>();
   readonly Dictionary<string, Description> names=new Dictionary<string, Description>(StringComparer.Ordinal);
   readonly Dictionary<string, Description> captions=new Dictionary<string, Description>(StringComparer.Ordinal);
   readonly Dictionary<TabPage, Func<bool>> access=new Dictionary<TabPage, Func<bool>>();
   readonly Dictionary<TabPage, Action> setup=new Dictionary<TabPage, Action>();
   readonly List<SpotlightStep> steps=new List<SpotlightStep>();
   readonly List<string> missing=new List<string>();
   internal ModuleTourBuilder(MainForm owner, TabPage page) { form=owner; module=page; }
   static Description Copy(string title, string en, string fr, string es, string de, string zh) {
    // Each description body is built by ReadabilityText.P from the five language texts given in
    // the order en, fr, es, de, zh.
    return new Description{Title=title,Body=ReadabilityText.P(en,fr,es,de,zh)};
   }
   internal void AddLocalized(Control target, string title, string description) {
    // The description is stored as given, without going through ReadabilityText.P.
    if (target!=null) controls[target]=new Description{Title=title,Body=description};
   }
   internal void Add(Control target, string title, string en, string fr, string es, string de, string zh) {
    if (target!=null) controls[target]=Copy(title,en,fr,es,de,zh);
   }
   internal void Add(Control target, string en, string fr, string es, string de, string zh) {
    Add(target,(string)null,en,fr,es,de,zh);
   }
   internal void Named(string name, string en, string fr, string es, string de, string zh) {
    if (!string.IsNullOrEmpty(name)) names[name]=Copy(null,en,fr,es,de,zh);
   }
   internal void Named(string name, string title, string en, string fr, string es, string de, string zh) {
    if (!string.IsNullOrEmpty(name)) names[name]=Copy(title,en,fr,es,de,zh);
   }
   internal void Caption(string caption, string en, string fr, string es, string de, string zh) {
    // Captions are keyed after Clean, so a registration for "&Save…" matches a button whose text
    // is "Save...".
    if (!string.IsNullOrEmpty(caption)) captions[Clean(caption)]=Copy(null,en,fr,es,de,zh);
   }
   internal void PageAccess(TabPage page, Func<bool> allowed) {
    if (page!=null) access[page]=allowed;
   }
   internal void PageSetup(TabPage page, Action prepare) {
    if (page!=null) setup[page]=prepare;
   }
   /// <summary>
   /// Removes mnemonic ampersands, turns the ellipsis character into three dots and trims. For
   /// example, " &amp;Open…" becomes "Open...".
   /// </summary>
   static string Clean(string text) { return (text ?? "").Replace("&","").Replace("…","...").Trim(); }
   bool PageAllowed(TabPage page) {
    Func<bool> allowed;
    // A page with no rule, or with a null rule, is allowed.
    return !access.TryGetValue(page,out allowed) || allowed==null || allowed();
   }
   /// <summary>
   /// A target needs the whole module to be allowed, and every page on its path must still exist
   /// and be allowed.
   /// </summary>
   bool TargetAllowed(Control target, IList<TabPage> path) {
    if (target==null || target.IsDisposed) return false;
    if (!form.TourModuleAllowed(module)) return false;
    foreach (TabPage page in path)
     if (page.IsDisposed || !PageAllowed(page)) return false;
    return true;
   }
   /// <summary>
   /// Lookup order is the control itself, then its Name, then its cleaned caption, which is only
   /// used for buttons and link labels.
   /// </summary>
   Description Find(Control target) {
    Description found;
    if (controls.TryGetValue(target,out found)) return found;
    if (!string.IsNullOrEmpty(target.Name) && names.TryGetValue(target.Name,out found)) return found;
    if ((target is ButtonBase || target is LinkLabel) && captions.TryGetValue(Clean(target.Text),out found)) return found;
    return null;
   }
   /// <summary>
   /// The title comes from the first source that applies: the description's own title, the
   /// control's text, its accessible name, a nearby label, list view column headers, the control
   /// name, and finally the module's text.
   /// </summary>
   string Title(Control target, Description description) {
    if (!string.IsNullOrWhiteSpace(description.Title)) return Clean(description.Title);
    if (target is ButtonBase || target is LinkLabel || target is TabPage || target is GroupBox) return Clean(target.Text);
    if (!string.IsNullOrWhiteSpace(target.AccessibleName)) return Clean(target.AccessibleName);
    // A nearby label is one that sits left of the target with tops within 24 px, or above it with
    // a gap under 24 px. Among these, the label closest by horizontal plus vertical distance wins.
    Label label=target.Parent==null ? null : target.Parent.Controls.OfType<Label>()
     .Where(l=>l.Visible && !string.IsNullOrWhiteSpace(l.Text) && l.Text.Length<100 && (l.Right<=target.Left+8 && Math.Abs(l.Top-target.Top)<24 || l.Top<target.Top && target.Top-l.Bottom<24))
     .OrderBy(l=>Math.Abs(l.Left-target.Left)+Math.Abs(l.Bottom-target.Top)).FirstOrDefault();
    if (label!=null) return Clean(label.Text);
    ListView view=target as ListView;
    // A list view is titled with the module text and up to its first three column headers.
    if (view!=null && view.Columns.Count>0) return module.Text+" · "+string.Join(" / ",view.Columns.Cast<ColumnHeader>().Take(3).Select(c=>c.Text).ToArray());
    if (!string.IsNullOrEmpty(target.Name)) return target.Name;
    return module.Text;
   }
   /// <summary>
   /// These control kinds are the ones that need a description.
   /// </summary>
   static bool NeedsDescription(Control c) {
    return c is TextBoxBase || c is ComboBox || c is DateTimePicker || c is NumericUpDown || c is ButtonBase || c is ListView || c is DataGridView || c is ListBox || c is TreeView || c is TrackBar || c is LinkLabel;
   }
  }
 }
} // namespace ValroLor
