/*
 * Lets a user review and correct the packages of an imported packing list in a grid, choose a bill
 * of lading and a container set, and work out a load plan on a background thread. Each correction
 * or plan choice is appended as a row to a journal file kept beside the list. Reload reads that
 * journal back and folds it, together with rows whose write failed, into a correction set (corr).
 * It then rebuilds the items from the current list and refills the grid. For a list with cartons,
 * Palletise first builds pallets from the cartons and replaces ctx.List, so the correction set is
 * recomputed after a build. Calculate hands snapshots to a worker whose result returns through
 * Post to Done; a chosen decision journals an acceptance and recalculates, and Book and Pdf write
 * outputs from the corrected list and the current outcome.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
namespace ValroLor{
/// <summary>
/// Everything here runs on the UI thread except the worker started in Calculate. The worker reads
/// its own unit snapshot, a copy of the settings and the PalCtl, and its callbacks reach controls
/// only through Post.
/// </summary>
public sealed class PalWindow:Form{
  /// <summary>
  /// Multiplier for the hard deadline handed to the engine: with st.Time of 30 s the soft deadline
  /// is 30 s after start and the hard one 36 s.
  /// </summary>
  internal const double HardFactor=1.2;
  /// <summary>
  /// Upper bound on the pallet-building time set inside this window (see PalletSetNow): a pallet
  /// set with Time 10 is cut to 3.
  /// </summary>
  internal const double UiBuildCap=3;
  /// <summary>
  /// Passed to PalCtl.SlowMs; any positive value also lifts the hard deadline to DateTime.MaxValue,
  /// so a slowed run is stopped only by the soft deadline or by Stop.
  /// </summary>
  internal static int TestSlowMs;
  /// <summary>
  /// Passed through unchanged as PalCtl.ThrowAfter.
  /// </summary>
  internal static long TestThrowAfter;
  /// <summary>
  /// Counts posts that were queued although the window was disposed between Post's check and its
  /// BeginInvoke.
  /// </summary>
  internal static int PostedAfterDispose;
  /// <summary>
  /// Passed through unchanged as PalCtl.RefuseAll.
  /// </summary>
  internal static bool TestRefuseAll;
  /// <summary>
  /// items is replaced by Rebuild, and grid row i always shows items[i]; Fill, CellEdited,
  /// ApplyReadOnly and SeenState index one by the other.
  /// </summary>
  readonly PalContext ctx;readonly PalSettings st;List<PalItem> items=new List<PalItem>();
  /// <summary>
  /// Reading needs both the plan feature and the employee read right; CanEditPlan additionally
  /// needs the write right, so editing implies reading.
  /// </summary>
  static bool CanReadPlan{get{return PlanAccess.Has("imports")&&EmployeeAccess.Has("data.read");}}
  static bool CanEditPlan{get{return CanReadPlan&&EmployeeAccess.Has("data.write");}}
  /// <summary>
  /// Drops the last run's result and everything tied to it, including lastInternal, so Pdf no
  /// longer reports an old internal error.
  /// </summary>
  void ClearPlanOutcome(){outcome=null;outcomeUnits=null;outcomeBoxes=null;decisions=null;outcomeAcc=null;lastInternal=null;}
  /// <summary>
  /// Re-applies access after a change. Losing the edit right during a run only asks the worker to
  /// stop; Done then sees the same check and discards whatever comes back.
  /// </summary>
  void RefreshPlanAccess(){
    if(IsDisposed||Disposing)return;
    if(!CanEditPlan){if(ctl!=null&&running)ctl.Stop=true;ClearPlanOutcome();result.Text="";progressLbl.Text="";}
    // SetBusy recomputes every enable flag from the new CanEditPlan. Every control except the
    // cover is shown or hidden by the read right.
    SetBusy(running);foreach(Control con in Controls)if(!ReferenceEquals(con,accessCover))con.Visible=CanReadPlan;
    // The cover is brought to the front so it lies over the docked panels rather than beside them.
    accessCover.Visible=!CanReadPlan;if(accessCover.Visible)accessCover.BringToFront();
  }
  Panel accessCover;
  /// <summary>
  /// Filled by PalSettings.Read with problems in the settings; shown once in the status line at the
  /// end of construction.
  /// </summary>
  readonly List<string> setWarn=new List<string>();
  /// <summary>
  /// In the same order as blCombo's items from index 1; index 0 is the "no document" entry.
  /// </summary>
  List<PalBlInfo> bls=new List<PalBlInfo>();
  PalOutcome outcome;List<PalUnit> outcomeUnits;List<PalBox> outcomeBoxes;
  /// <summary>
  /// moment is "a" or "b". filling is set while code fills controls, so the change handlers neither
  /// journal nor record edits for values they did not come from the user.
  /// </summary>
  string moment="a";bool filling;
  readonly DataGridView grid;
  readonly Label head,checksLbl,matchLbl,fromBlLbl,progressLbl,status,askLbl,extraLbl;
  readonly Button seeB,calcB,stopB,bookB,pdfB,closeB,yesB,noB,addB,revertB,seenB;
  readonly RadioButton momA,momB;
  readonly ComboBox blCombo,typeCombo,grossCombo,pdfLang;
  readonly NumericUpDown countN;readonly TextBox tareBox,result;
  readonly FlowLayoutPanel askPanel;
  /// <summary>
  /// Message from the last Internal call; Pdf shows it when there is no outcome, instead of a
  /// generic refusal.
  /// </summary>
  string lastInternal;
  readonly FlowLayoutPanel decPanel;
  readonly Font italic;
  /// <summary>
  /// running is volatile because it is read in the Wait loop and the worker's posted lambdas.
  /// disposedFlag is set by the Disposed handler and checked by Post.
  /// </summary>
  PalCtl ctl;Thread worker;volatile bool running;bool disposedFlag;
  /// <summary>
  /// jpath is null when no journal path could be built. Append then fails and keeps the row
  /// pending, while Journal skips the row.
  /// </summary>
  string jpath;List<PalJournalRow> jrows=new List<PalJournalRow>();
  PalBlInfo askBl;DateTime lastProgress=DateTime.MinValue;
  /// <summary>
  /// pending holds journal rows whose write failed. They are folded into every PalCorr.From call,
  /// so the user's edits still apply for as long as the window is open.
  /// </summary>
  PalCorr corr=new PalCorr();readonly List<PalJournalRow> pending=new List<PalJournalRow>();
  /// <summary>
  /// Last write failure message; Clear keeps showing it while rows are pending.
  /// </summary>
  string writeErr;
  PalDecisions decisions;
  PalAccUsed outcomeAcc;
  readonly List<string> extra=new List<string>();
  readonly PalList src;
  PalBuildInfo binfo;
  /// <summary>
  /// Carton rows from PalParts.Rows keyed by part key; refreshed by each Palletise call and read by
  /// RecordList and ApplyCartons.
  /// </summary>
  Dictionary<string,PalPartRow> parts=new Dictionary<string,PalPartRow>(StringComparer.Ordinal);
  /// <summary>
  /// items-x contents, keyed by item id and then by column name.
  /// </summary>
  Dictionary<int,Dictionary<string,string>> stock=new Dictionary<int,Dictionary<string,string>>();
  /// <summary>
  /// Signature of the inputs of the last pallet build; Palletise skips the build when it is
  /// unchanged, and setting it to null forces one.
  /// </summary>
  string buildIn;
  readonly Button ctnB;
  readonly Label buildLbl;
  /// <summary>
  /// Signature of the data the grid was last drawn from (see GridSig).
  /// </summary>
  string gridSig;
  /// <summary>
  /// Set when items-x could not be read; RecordList and ApplyCartons then leave the file unwritten.
  /// </summary>
  bool stockBad;
  public bool Busy{get{return running;}}
  internal PalBuildInfo BuildInfo{get{return binfo;}}
  internal Dictionary<string,PalPartRow> Parts{get{return parts;}}
  internal string BuildText{get{return buildLbl.Text;}}
  internal PalList CurrentList{get{return ctx.List;}}
  public string ResultText{get{return result.Text;}}
  public string StatusText{get{return status.Text;}}
  public PalOutcome Outcome{get{return outcome;}}
  public List<PalItem> Items{get{return items;}}
  public string Moment{get{return moment;}}
  public DataGridView Grid{get{return grid;}}
  /// <summary>
  /// Combo index i maps to bls[i-1]; the bound check returns null if the combo and bls ever
  /// disagree in length.
  /// </summary>
  internal PalBlInfo SelectedBl{get{return blCombo.SelectedIndex>0&&blCombo.SelectedIndex-1<bls.Count?bls[blCombo.SelectedIndex-1]:null;}}
  internal bool Asking{get{return askPanel.Visible;}}
  internal string AskText{get{return askLbl.Text;}}

  /// <summary>
  /// Layout check of the question card: the wrapped label is as tall as it wants, no wider than its
  /// limit, the buttons sit below it and inside the panel, and the panel fits in its parent.
  /// </summary>
  internal bool AskFits{get{
    // Everything on the card: the question, wrapped, both buttons, the panel's own edge
    // and the window's.
    Size wanted=askLbl.GetPreferredSize(new Size(askLbl.MaximumSize.Width,0));
    return askPanel.Visible&&askLbl.Height>=wanted.Height&&askLbl.Width<=askLbl.MaximumSize.Width
      &&askPanel.Right<=askPanel.Parent.ClientSize.Width
      &&yesB.Parent.Top>=askLbl.Bottom
      &&yesB.Parent.Bottom<=askPanel.Height
      &&askPanel.Bottom<=askPanel.Parent.ClientSize.Height;}}
  /// <summary>
  /// Empty while the "choose" placeholder is selected, otherwise the code and count, such as "40HC"
  /// and 2 giving "40HCx2".
  /// </summary>
  internal string BoxText{get{
    if(typeCombo.SelectedIndex<=0)return "";
    return((string)typeCombo.SelectedItem)+"x"+countN.Value;}}
  internal string FromBlText{get{return fromBlLbl.Text;}}
  internal string MatchText{get{return matchLbl.Text;}}
  internal PalCorr Corr{get{return corr;}}
  internal PalDecisions Decisions{get{return decisions;}}
  internal List<PalBox> BoxesNow{get{return Boxes();}}
  /// <summary>
  /// The captions of the decision buttons currently shown, in order.
  /// </summary>
  internal List<string> DecisionTexts{get{return decPanel.Controls.Cast<Control>().Select(b=>b.Text).ToList();}}
  /// <summary>
  /// The two Require calls come before any control is built. st is read once here, and its warnings
  /// go to setWarn.
  /// </summary>
  public PalWindow(PalContext c){
    PlanAccess.Require("imports");EmployeeAccess.Require("data.read");ctx=c;src=c.List;st=PalSettings.Read(c.Settings,setWarn);
    Text=L.F("palWin",Path.GetFileName(c.ListPath));
    // Auto-scaling is off, so every size and margin below is in plain pixels.
    AutoScaleMode=AutoScaleMode.None;Font=c.Font??new Font("Tahoma",9);
    Size=new Size(1000,640);MinimumSize=new Size(820,600);StartPosition=FormStartPosition.CenterParent;
    ShowInTaskbar=false;MinimizeBox=false;
    // UI language code used for localised texts that are built into controls, such as the combo
    // items of the grid.
    string ui=L.Codes[L.Cur];

    // ── head ──
    TableLayoutPanel h1=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=2,Padding=new Padding(6,4,6,2)};
    h1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));h1.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    head=new Label{AutoSize=true,Font=new Font(Font,FontStyle.Bold),Margin=new Padding(0,2,0,2)};
    FlowLayoutPanel checksBox=new FlowLayoutPanel{AutoSize=true,WrapContents=false,Margin=new Padding(0)};
    checksLbl=TextAccessController.Content(new Label{AutoSize=true,Margin=new Padding(0,6,4,0),ForeColor=Color.Firebrick});
    seeB=new Button{Text=L.T("palSee"),AutoSize=true,MinimumSize=new Size(60,24)};
    checksBox.Controls.Add(checksLbl);checksBox.Controls.Add(seeB);
    FlowLayoutPanel momRow=new FlowLayoutPanel{AutoSize=true,WrapContents=false,Margin=new Padding(0),
      Anchor=AnchorStyles.Right};
    momRow.Controls.Add(new Label{Text=L.T("palMoment")+" :",AutoSize=true,Margin=new Padding(0,6,4,0)});
    momA=new RadioButton{Text=L.T("palMomentA"),AutoSize=true};momB=new RadioButton{Text=L.T("palMomentB"),AutoSize=true};
    FlowLayoutPanel momv=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Margin=new Padding(0)};
    momv.Controls.Add(momA);momv.Controls.Add(momB);momRow.Controls.Add(momv);
    h1.Controls.Add(head,0,0);h1.SetColumnSpan(head,2);
    h1.Controls.Add(checksBox,0,1);h1.Controls.Add(momRow,1,1);
    // Hidden until Fill has a build summary or a "no pallet type" note to show.
    buildLbl=TextAccessController.Content(new Label{AutoSize=true,MaximumSize=new Size(960,0),
      ForeColor=Color.DarkSlateGray,Margin=new Padding(0,0,0,2),Visible=false});
    h1.Controls.Add(buildLbl,0,2);h1.SetColumnSpan(buildLbl,2);

    // ── bottom ──
    TableLayoutPanel bot=new TableLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,ColumnCount=3,RowCount=2,
      Padding=new Padding(6,2,6,4)};
    bot.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    bot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
    bot.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    FlowLayoutPanel leftBox=new FlowLayoutPanel{AutoSize=true,WrapContents=false,Margin=new Padding(0)};
    bookB=new Button{Text=L.T("palBookBtn"),AutoSize=true,MinimumSize=new Size(120,28),Font=new Font(Font,FontStyle.Bold)};
    pdfB=new Button{Text=L.T("palPdfBtn"),AutoSize=true,MinimumSize=new Size(120,28),Font=new Font(Font,FontStyle.Bold),
      Margin=new Padding(8,3,3,3)};
    pdfLang=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=92,Margin=new Padding(3,6,3,3)};
    // pdfLang's items follow PalPdf.Langs in order; SetPdfLang, PdfLangNow and ChoosePdfLang
    // depend on that index match.
    for(int i=0;i<PalPdf.Langs.Length;i++)
      pdfLang.Items.Add(L.Names[Array.IndexOf(L.Codes,PalPdf.Langs[i])]);
    leftBox.Controls.Add(bookB);leftBox.Controls.Add(pdfB);
    leftBox.Controls.Add(new Label{Text=L.T("palPdfLang"),AutoSize=true,Margin=new Padding(6,10,4,0),UseCompatibleTextRendering=false});
    leftBox.Controls.Add(pdfLang);
    status=TextAccessController.Content(new Label{Dock=DockStyle.Fill,AutoEllipsis=true,ForeColor=Color.DarkGreen,
      TextAlign=ContentAlignment.MiddleLeft,Height=36});
    // As DialogResult Cancel and the form's CancelButton, Escape closes the window through this
    // button.
    closeB=new Button{Text=L.T("btnClose"),AutoSize=true,MinimumSize=new Size(90,28),DialogResult=DialogResult.Cancel};
    bot.Controls.Add(leftBox,0,0);bot.Controls.Add(closeB,2,0);bot.Controls.Add(status,0,1);
    bot.SetColumnSpan(status,3);CancelButton=closeB;

    // ── right ──
    TableLayoutPanel right=new TableLayoutPanel{Dock=DockStyle.Right,Width=284,ColumnCount=1,
      Padding=new Padding(6,0,6,0)};
    right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
    // Appends an auto-size row and puts the control in it, so the right column stacks in call
    // order. The result box then gets a final percent row that takes the remaining height.
    Func<Control,Control> add=x=>{right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      right.Controls.Add(x,0,right.RowStyles.Count-1);return x;};
    Func<string,Label> lab=t=>new Label{Text=t,AutoSize=true,Margin=new Padding(0,4,0,1)};
    add(lab(L.T("palBl")));
    blCombo=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Top,Margin=new Padding(0,0,0,2)};
    add(blCombo);
    matchLbl=TextAccessController.Content(new Label{AutoSize=true,MaximumSize=new Size(272,0),
      ForeColor=Color.DarkSlateGray,Margin=new Padding(0,0,0,2)});
    add(matchLbl);
    // Hidden unless Restore finds exactly one document that was added after the list.
    askPanel=new FlowLayoutPanel{FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoSize=true,
      AutoSizeMode=AutoSizeMode.GrowAndShrink,Visible=false,Margin=new Padding(0)};
    askLbl=TextAccessController.Content(new Label{AutoSize=true,MaximumSize=new Size(272,0),ForeColor=Color.DarkRed,
      Margin=new Padding(0,2,0,2),UseMnemonic=false,UseCompatibleTextRendering=false});
    FlowLayoutPanel askBtns=new FlowLayoutPanel{AutoSize=true,WrapContents=false,Margin=new Padding(0)};
    yesB=new Button{Text=L.T("palYes"),AutoSize=true,MinimumSize=new Size(60,24)};
    noB=new Button{Text=L.T("palNo"),AutoSize=true,MinimumSize=new Size(60,24)};
    askBtns.Controls.Add(yesB);askBtns.Controls.Add(noB);
    askPanel.Controls.Add(askLbl);askPanel.Controls.Add(askBtns);add(askPanel);

    add(lab(L.T("palContainer")));
    fromBlLbl=TextAccessController.Content(new Label{AutoSize=true,MaximumSize=new Size(272,0),ForeColor=Color.DarkSlateGray,
      Margin=new Padding(0,0,0,2)});
    add(fromBlLbl);
    FlowLayoutPanel boxRow=new FlowLayoutPanel{AutoSize=true,WrapContents=false,Margin=new Padding(0)};
    typeCombo=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=110};
    // Index 0 is the placeholder; SelectedIndex <= 0 means no container is chosen, and the codes
    // follow PalBoxes.All.
    typeCombo.Items.Add(L.T("palChoose"));
    foreach(PalBox b in PalBoxes.All)typeCombo.Items.Add(b.Code);
    // 1 to 3, the same limit as the three-container cap in Boxes and the pattern Restore accepts.
    countN=new NumericUpDown{Minimum=1,Maximum=3,Value=1,Width=48};
    boxRow.Controls.Add(typeCombo);boxRow.Controls.Add(new Label{Text="×",AutoSize=true,Margin=new Padding(4,6,4,0)});
    boxRow.Controls.Add(countN);add(boxRow);
    extraLbl=TextAccessController.Content(new Label{AutoSize=true,MaximumSize=new Size(272,0),ForeColor=Color.DarkSlateGray,
      Margin=new Padding(0,0,0,2)});
    add(extraLbl);
    // The labels take what is left over; the inputs keep a fixed column.
    TableLayoutPanel plate=new TableLayoutPanel{AutoSize=true,ColumnCount=2,Dock=DockStyle.Top,
      Margin=new Padding(0,2,0,0)};
    plate.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
    plate.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,100));
    // DropDown rather than DropDownList, so a rating can be picked or a different gross typed.
    grossCombo=new ComboBox{DropDownStyle=ComboBoxStyle.DropDown,Width=96};
    tareBox=new TextBox{Width=96};
    plate.Controls.Add(new Label{Text=L.T("palMaxGross"),AutoSize=true,Anchor=AnchorStyles.Left|AnchorStyles.Right,
      Margin=new Padding(0,4,2,2)},0,0);
    plate.Controls.Add(grossCombo,1,0);
    plate.Controls.Add(new Label{Text=L.T("palTare"),AutoSize=true,Anchor=AnchorStyles.Left|AnchorStyles.Right,
      Margin=new Padding(0,4,2,2)},0,1);
    plate.Controls.Add(tareBox,1,1);
    add(plate);
    FlowLayoutPanel calcRow=new FlowLayoutPanel{AutoSize=true,WrapContents=false,Margin=new Padding(0,4,0,0)};
    calcB=new Button{Text=L.T("palCalc"),AutoSize=true,MinimumSize=new Size(100,28),Font=new Font(Font,FontStyle.Bold)};
    stopB=new Button{Text=L.T("palStop"),AutoSize=true,MinimumSize=new Size(80,28),Enabled=false};
    calcRow.Controls.Add(calcB);calcRow.Controls.Add(stopB);add(calcRow);
    progressLbl=TextAccessController.Content(new Label{AutoSize=true,MaximumSize=new Size(272,0),ForeColor=Color.DarkSlateGray,
      Margin=new Padding(0,2,0,2)});
    add(progressLbl);
    result=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,
      BackColor=SystemColors.Window,WordWrap=true};
    right.RowStyles.Add(new RowStyle(SizeType.Percent,100));right.Controls.Add(result,0,right.RowStyles.Count-1);

    // ── decision buttons, below the grid ──
    decPanel=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,FlowDirection=FlowDirection.LeftToRight,
      WrapContents=true,Margin=new Padding(0),Padding=new Padding(0,2,0,0)};

    // ── grid ──
    grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=false,AllowUserToAddRows=false,AllowUserToDeleteRows=false,
      AllowUserToResizeRows=false,RowHeadersVisible=false,SelectionMode=DataGridViewSelectionMode.CellSelect,
      EditMode=DataGridViewEditMode.EditOnEnter,MultiSelect=false,BackgroundColor=SystemColors.Window,
      AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None,ShowCellToolTips=true};
    // The grid columns are 0 include, 1 package key, 2 kind, 3 to 5 length, width and height, 6
    // declared kg, 7 content, 8 stacking, 9 on pallet. Fill, CellEdited, ApplyReadOnly and SetBusy
    // use these numbers directly.
    grid.Columns.Add(new DataGridViewCheckBoxColumn{HeaderText=L.T("palColInclude"),Width=50});
    string[][] cols={new[]{"palColPkg","40"},new[]{"palColKind","92"},new[]{"palColLen","36"},new[]{"palColWid","36"},
      new[]{"palColHei","36"},new[]{"palColDeclared","66"},
      new[]{"palColContent","60"},new[]{"palColStack","120"}};
    foreach(string[] q in cols){
      int wcol=int.Parse(q[1],CultureInfo.InvariantCulture);
      // Kind and stacking are combo columns holding localised texts; CellEdited maps the chosen
      // text back to its code by comparing texts in the same language.
      if(q[0]=="palColKind"||q[0]=="palColStack"){
        DataGridViewComboBoxColumn cc=new DataGridViewComboBoxColumn{HeaderText=L.T(q[0]),Width=wcol,
          SortMode=DataGridViewColumnSortMode.NotSortable,DisplayStyle=DataGridViewComboBoxDisplayStyle.ComboBox,
          DisplayStyleForCurrentCellOnly=true,FlatStyle=FlatStyle.Flat};
        // The empty code stands for an unknown kind; CellEdited journals it as "unknown".
        if(q[0]=="palColKind")foreach(string k in KindCodes)cc.Items.Add(PalText.In(ui,"palKind_"+k));
        else foreach(string k in StackCodes)cc.Items.Add(PalText.In(ui,"palStack_"+k));
        grid.Columns.Add(cc);
      }else grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText=L.T(q[0]),Width=wcol,
        SortMode=DataGridViewColumnSortMode.NotSortable});
    }
    grid.Columns.Add(new DataGridViewCheckBoxColumn{HeaderText=L.T("palColOnPallet"),Width=64});
    // The key and content columns can never be edited, and the stacking column takes whatever
    // width is left.
    grid.Columns[1].ReadOnly=true;grid.Columns[7].ReadOnly=true;grid.Columns[8].AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill;grid.Columns[8].MinimumWidth=100;
    for(int i=3;i<=7;i++)grid.Columns[i].DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight;
    grid.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.AutoSize;
    grid.ColumnHeadersDefaultCellStyle.WrapMode=DataGridViewTriState.True;

    FlowLayoutPanel actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,WrapContents=false,Margin=new Padding(0),
      Padding=new Padding(0,2,0,0)};
    addB=new Button{Text=L.T("palAdd"),AutoSize=true,MinimumSize=new Size(90,26)};
    revertB=new Button{Text=L.T("palRevert"),AutoSize=true,MinimumSize=new Size(90,26)};
    seenB=new Button{Text=L.T("palSeen"),AutoSize=true,MinimumSize=new Size(60,26),Enabled=false};
    actions.Controls.Add(addB);actions.Controls.Add(revertB);actions.Controls.Add(seenB);
    // Out of flow until there are cartons, so a list nobody packs by cartons gains no button.
    ctnB=new Button{Text=PalParts.HasCartons(src)?L.F("palCartons",src.Packages.Where(PalParts.IsCarton).Min(p=>p.No).ToString("00"),
      src.Packages.Where(PalParts.IsCarton).Max(p=>p.No).ToString("00")):L.T("palCartons"),AutoSize=true,MinimumSize=new Size(90,26),
      Margin=new Padding(12,3,3,3),Visible=PalParts.HasCartons(src)};
    actions.Controls.Add(ctnB);
    // Font of cells holding a typed value; Fill applies it.
    italic=new Font(grid.Font,FontStyle.Italic);
    // One wrapper for the grid and the two things below it, so the grid keeps the whole left column.
    Panel below=new Panel{Dock=DockStyle.Fill,Padding=new Padding(6,0,0,0)};
    below.Controls.Add(grid);below.Controls.Add(decPanel);below.Controls.Add(actions);
    // The decision buttons are sized to the panel's width, so they are laid out again when it
    // changes.
    below.SizeChanged+=delegate{if(decisions!=null&&decPanel.Controls.Count>0)ShowDecisions();};
    Controls.Add(below);
    // Docked controls added later are laid out first, so the header, the bottom bar and the right
    // column take their space before the grid's wrapper fills what is left.
    Controls.Add(right);Controls.Add(bot);Controls.Add(h1);
    h1.TabIndex=0;below.TabIndex=1;right.TabIndex=2;bot.TabIndex=3;
    // Restore reads the journal and picks the document and container first, and LoadStock must
    // come before Reload because the pallet build reads stock. RecordList needs the parts that
    // Reload filled, and Wire is last so none of this setup fires a handler.
    Restore();LoadStock();Reload();RecordList();Wire();
    // Settings warnings take the status line; otherwise Changed reports packages needing review.
    if(setWarn.Count>0)Bad(string.Join("  ",setWarn.ToArray()));else Changed();
    // Asks a running worker to stop and waits up to a second for it. The thread is a background
    // one, so a worker that is still running does not keep the process alive.
    FormClosing+=delegate{if(running){ctl.Stop=true;if(worker!=null)worker.Join(1000);}};
    // Read by Post, which can be called from the worker thread.
    Disposed+=delegate{disposedFlag=true;};
    accessCover=new Panel{Dock=DockStyle.Fill,BackColor=SystemColors.Control,Visible=false};
    Label accessMessage=new Label();accessMessage.Dock=DockStyle.Top;accessMessage.Height=130;accessMessage.Padding=new Padding(20);
    accessMessage.Text=AdditionalUiLanguages.Select(new[]{"Packing and loading requires Professional or Business and an authorized employee profile. Restore access to continue. Saved records are preserved.","Le colisage et le chargement nécessitent Professional ou Business et un profil employé autorisé. Rétablissez l’accès pour continuer. Les données enregistrées sont conservées.","El embalaje y la carga requieren Professional o Business y un perfil de empleado autorizado. Restaure el acceso para continuar. Se conservan los datos guardados.","Verpackung und Beladung erfordern Professional oder Business sowie ein berechtigtes Mitarbeiterprofil. Zugriff wiederherstellen, um fortzufahren. Gespeicherte Daten bleiben erhalten.","包装和装载需要 Professional 或 Business 套餐及获得授权的员工账户。恢复访问权限后即可继续。已保存的记录会保留。"},L.Cur);
    Button accessClose=new Button{Text=L.T("btnClose"),Dock=DockStyle.Bottom,Height=32};
    accessClose.Click+=delegate{Close();};
    accessCover.Controls.Add(accessMessage);accessCover.Controls.Add(accessClose);Controls.Add(accessCover);
    // Access events can arrive on any thread; they are marshalled onto the window's thread, and a
    // window whose handle is already gone is left alone.
    System.EventHandler accessChanged=delegate{
      if(IsDisposed||Disposing||!IsHandleCreated)return;
      if(InvokeRequired){try{BeginInvoke(new Action(RefreshPlanAccess));}catch(InvalidOperationException){}}else RefreshPlanAccess();};
    // Besides the events, PlanAccess.IsActive is polled once a second, and only a change of its
    // value triggers a refresh.
    bool active=PlanAccess.IsActive;
    System.Windows.Forms.Timer accessTimer=new System.Windows.Forms.Timer{Interval=1000};
    accessTimer.Tick+=delegate{bool now=PlanAccess.IsActive;if(active!=now){active=now;RefreshPlanAccess();}};
    PlanAccess.Changed+=accessChanged;EmployeeAccess.Changed+=accessChanged;
    // The access events are static, so the handlers are removed on dispose, or they would keep
    // this window reachable.
    Disposed+=delegate{PlanAccess.Changed-=accessChanged;EmployeeAccess.Changed-=accessChanged;accessTimer.Dispose();};
    accessTimer.Start();
    // Run once all controls exist, so a window opened without the rights starts under the cover.
    RefreshPlanAccess();
  }

  // ── data ──
  string GridSig(string ui){
    // Everything the grid draws from.
    System.Globalization.CultureInfo ic=CultureInfo.InvariantCulture;
    StringBuilder sb=new StringBuilder(ui);
    foreach(PalItem i in items){
      sb.Append('\n').Append(i.Key).Append('|').Append(i.Include).Append(i.Built)
        .Append(i.Kind).Append(i.KindDeduced).Append('|').Append(i.L).Append('x').Append(i.W)
        .Append('x').Append(i.H).Append('/').Append(i.ListL).Append('x').Append(i.ListW)
        .Append('x').Append(i.ListH).Append('|').Append(i.Kg.ToString("R",ic)).Append(i.EstKg)
        .Append(i.EstSize).Append(i.EstFrom).Append('|').Append(i.Content.ToString("R",ic))
        .Append('|').Append(i.Stack).Append(i.OnPallet).Append(i.Review).Append('|');
      foreach(KeyValuePair<string,PalJournalRow> tp in i.Typed)
        sb.Append(tp.Key).Append('=').Append(tp.Value.User).Append('@').Append(tp.Value.Time).Append(';');
      foreach(KeyValuePair<string,string> tp in i.Old)
        sb.Append(tp.Key).Append('~').Append(tp.Value).Append(';');
      if(i.Accepted!=null)sb.Append("acc ").Append(i.Accepted.User).Append('@').Append(i.Accepted.Time);
      // A built pallet's tooltip shows the list's gross and tare, so those come from the current
      // list rather than from the item.
      if(i.Built){PalPackage bp=ctx.List.Find(i.Key);
        if(bp!=null)sb.Append('|').Append(bp.Kg.ToString("R",ic)).Append('/').Append(bp.Tare.ToString("R",ic));}
    }
    return sb.ToString();
  }
  void Fill(string ui){Fill(ui,false);}
  /// <summary>
  /// With skipSame, the header and build labels are refreshed, but the rows are rebuilt only when
  /// GridSig differs or the row count no longer matches.
  /// </summary>
  void Fill(string ui,bool skipSame){
    PalList list=ctx.List;
    // The gross sum is NaN, shown through PalText.N, when no line carries a gross; lines without
    // one are left out of the sum, not counted as zero.
    bool anyGross=list.Lines.Any(x=>!double.IsNaN(x.GrossT));
    double sumGross=anyGross?list.Lines.Where(x=>!double.IsNaN(x.GrossT)).Sum(x=>x.GrossT):double.NaN;
    List<PalPackage> pk=list.Packages.Where(p=>p.No>0).ToList();
    // The declared volume wins; otherwise the positive package volumes are summed, such as 1.2, 0
    // and 0.8 giving 2.0; with none at all the value is NaN.
    double ctnCbm=!double.IsNaN(list.DeclCbm)?list.DeclCbm:
      (pk.Any(p=>p.Cbm>0)?pk.Sum(p=>p.Cbm):double.NaN);
    head.Text=L.F("palHead",ctx.Supplier,Path.GetFileName(ctx.ListPath),PalText.Num(ui,pk.Count),
      PalText.Num(ui,list.Lines.Sum(x=>x.Qty)),PalText.N(ui,sumGross,"#,##0"),
      PalText.N(ui,list.DeclGross,"#,##0"),PalText.N(ui,ctnCbm,"#,##0.00"));
    // Only checks of level "W" are counted for the warning label and the "see" button.
    int cs=list.Checks.Count(c=>c.Level=="W");
    checksLbl.Text=cs>0?L.F("palChecksN",cs):"";seeB.Visible=cs>0;
    buildLbl.Text=binfo!=null?PalPalletize.Summary(ui,binfo):
      PalParts.HasCartons(src)?PalText.In(ui,"palType_none"):"";
    buildLbl.Visible=buildLbl.Text!="";
    // Rebuilding the rows is most of the work; it is skipped when nothing they draw from changed.
    string sig=GridSig(ui);
    if(skipSame&&sig==gridSig&&grid.Rows.Count==items.Count){SeenState();return;}
    gridSig=sig;
    // The previous flag is restored, not cleared, so a Fill inside another filling section keeps
    // that section guarded.
    bool was=filling;filling=true;
    try{
    System.Windows.Forms.DataGridViewCell cur=grid.CurrentCell;
    // The current cell is remembered by the row's key, because the rebuilt rows can be in
    // different positions.
    string curKey=cur!=null&&cur.RowIndex>=0&&cur.RowIndex<grid.Rows.Count?grid.Rows[cur.RowIndex].Tag as string:null;
    int curCol=cur!=null?cur.ColumnIndex:-1;
    if(grid.IsCurrentCellInEditMode)grid.CancelEdit();
    // Clearing the rows while the cursor still points at one of them throws.
    grid.CurrentCell=null;
    grid.Rows.Clear();
    Color warn=Color.FromArgb(255,236,179);Color red=Color.FromArgb(255,205,210);
    // Maps each grid column to its journal field name; an empty entry has no typed or old value to
    // mark.
    string[] cols={"include","","kind","L","W","H","kg","","stack",""};
    foreach(PalItem it in items){
      // A pallet built from cartons shows its own kind text in place of the kind code.
      bool built=it.Built&&it.Kind=="pallet";
      string kind=built?PalText.In(ui,"palKind_built"):
        PalText.In(ui,"palKind_"+it.Kind)+(it.KindDeduced?"*":"");
      // Sizes are held in millimetres and shown in centimetres, such as 1205 becoming "120.5". A
      // star marks an estimate that was neither typed nor listed for that dimension.
      Func<int,string,string> ds=(v,f)=>PalText.N(ui,v/10.0,"0.#")+
        (it.EstSize&&!it.Typed.ContainsKey(f)&&Listed(it,f)<=0?"*":"");
      int r=grid.Rows.Add(it.Include,it.Key,kind,ds(it.L,"L"),ds(it.W,"W"),ds(it.H,"H"),
        PalText.N(ui,it.Kg,"#,##0.#")+(it.EstKg?"*":""),PalText.N(ui,it.Content,"#,##0"),
        PalText.In(ui,"palStack_"+it.Stack),it.OnPallet);
      DataGridViewRow row=grid.Rows[r];row.Tag=it.Key;
      // A deduced or built kind is not one of the choices, so the cell gets it as its own.
      if(it.KindDeduced||built)((DataGridViewComboBoxCell)row.Cells[2]).Items.Add(kind);
      for(int i=3;i<=5;i++)
        if(it.EstSize&&!it.Typed.ContainsKey(cols[i])&&Listed(it,cols[i])<=0){
          row.Cells[i].Style.BackColor=warn;
          row.Cells[i].ToolTipText=it.EstFrom!=""?L.F("palEstSize",it.EstFrom):L.T("palEstimated");}
      if(it.EstKg){row.Cells[6].Style.BackColor=warn;row.Cells[6].ToolTipText=L.T("palEstKg");}
      // For a built pallet with an estimated size, every untyped dimension is marked, even one the
      // list gives.
      if(built&&it.EstSize)for(int i=3;i<=5;i++)
        if(!it.Typed.ContainsKey(cols[i])){row.Cells[i].Style.BackColor=warn;
          row.Cells[i].ToolTipText=L.T("palEstCtnSize");}
      // The tooltip gives gross, net and tare of the built pallet, such as 520 kg with 25 kg of
      // tare showing 495 kg net. A typed weight keeps the typed tooltip instead.
      PalPackage bp=built?list.Find(it.Key):null;
      if(bp!=null&&!it.Typed.ContainsKey("kg")){
        DataGridViewCell kc=row.Cells[6];
        string t=PalText.F(ui,"palWeightBuilt",bp.Kg,bp.Kg-bp.Tare,bp.Tare);
        kc.ToolTipText=t+(it.EstKg?" ("+PalText.In(ui,"palEstimated")+")":"");}
      if(it.KindDeduced)row.Cells[2].ToolTipText=
        PalText.F(ui,"palDeduced",PalText.In(ui,"palKind_"+it.Kind));
      // A typed value is shown in italics with who typed it and when. A value typed before the
      // current one is coloured red, with a tooltip comparing the old value to the cell's text
      // without its estimate star.
      for(int i=0;i<cols.Length;i++){if(cols[i]=="")continue;
        PalJournalRow typed;
        if(it.Typed.TryGetValue(cols[i],out typed)){row.Cells[i].Style.Font=italic;
          row.Cells[i].ToolTipText=PalReport.By(ui,"palTyped",typed);}
        string prev;
        if(it.Old.TryGetValue(cols[i],out prev)){row.Cells[i].Style.BackColor=red;
          row.Cells[i].ToolTipText=L.F("palOldTyped",
            AsShown(ui,cols[i],prev),Convert.ToString(row.Cells[i].Value,CultureInfo.InvariantCulture).TrimEnd('*'));}}
      if(it.Accepted!=null)row.Cells[9].ToolTipText=PalReport.By(ui,"palAccepted",it.Accepted);
      if(it.Review){row.Cells[1].Style.BackColor=red;
        row.Cells[1].ToolTipText=L.T("palReview");}
    }
    // The remembered cell is found again by key; if the grid refuses to make it current, the
    // cursor is simply left unset.
    if(curKey!=null&&curCol>=0){int at=items.FindIndex(x=>x.Key==curKey);
      if(at>=0&&curCol<grid.Columns.Count)try{grid.CurrentCell=grid.Rows[at].Cells[curCol];}catch(InvalidOperationException){}}
    }finally{filling=was;}
    // Per-row read-only flags, column widths and the "seen" button all depend on the new rows, so
    // they follow the rebuild.
    ApplyReadOnly();FitColumns();SeenState();
  }
  /// <summary>
  /// The listed dimension in millimetres, or 0 when the list gives none or the field is not a
  /// dimension.
  /// </summary>
  static int Listed(PalItem it,string f){return f=="L"?it.ListL:f=="W"?it.ListW:f=="H"?it.ListH:0;}
  /// <summary>
  /// Turns a journalled invariant value into the grid's display form: "1070" for L shows as "107",
  /// and kind "unknown" maps to the empty kind code's text.
  /// </summary>
  static string AsShown(string ui,string field,string v){
    int mm;
    if((field=="L"||field=="W"||field=="H")&&int.TryParse(v,NumberStyles.None,CultureInfo.InvariantCulture,out mm))
      return PalText.N(ui,mm/10.0,"0.#");
    double kg;
    if(field=="kg"&&double.TryParse(v,NumberStyles.Float,CultureInfo.InvariantCulture,out kg))
      return PalText.N(ui,kg,"#,##0.#");
    if(field=="kind")return PalText.In(ui,"palKind_"+(v=="unknown"?"":v));
    if(field=="stack")return PalText.In(ui,"palStack_"+v);
    return v;
  }
  static readonly string[] KindCodes={"pallet","case","carton",""};
  static readonly string[] StackCodes={"case","pallet","fragile"};
  /// <summary>
  /// The on-pallet box can be changed only for items stacked as "case". Any row beyond the items
  /// list is locked.
  /// </summary>
  void ApplyReadOnly(){
    foreach(DataGridViewRow r in grid.Rows){
      PalItem it=r.Index<items.Count?items[r.Index]:null;
      r.Cells[9].ReadOnly=it==null||it.Stack!="case";
    }
  }
  /// <summary>
  /// "Seen" is offered only for the current row when it is flagged for review and no run is in
  /// progress.
  /// </summary>
  void SeenState(){
    DataGridViewCell cc=grid.CurrentCell;
    PalItem it=cc!=null&&cc.RowIndex>=0&&cc.RowIndex<items.Count?items[cc.RowIndex]:null;
    seenB.Enabled=!running&&it!=null&&it.Review;
  }
  /// <summary>
  /// Columns set to fill keep their automatic width; every other one is sized to its widest header
  /// word or cell text plus 10 pixels, never below 30.
  /// </summary>
  void FitColumns(){
    Font hf=grid.ColumnHeadersDefaultCellStyle.Font??grid.Font;
    Font cf=grid.DefaultCellStyle.Font??grid.Font;
    for(int c=0;c<grid.Columns.Count;c++){
      DataGridViewColumn col=grid.Columns[c];
      if(col.AutoSizeMode==DataGridViewAutoSizeColumnMode.Fill)continue;
      int w=0;
      // The header wraps per word, and each piece must fit: the column is as wide as
      // its widest word. Words in CJK script are measured four characters at a time.
      List<string> hp=new List<string>();
      string[] hw=(col.HeaderText??"").Split(' ');
      for(int i=0;i<hw.Length;i++){string ht=hw[i];
        // Any character at or above U+2E80 makes a word count as CJK; a six-character word is
        // measured as four characters and then two.
        if(ht.Any(ch=>ch>=0x2E80)) for(int k=0;k<ht.Length;k+=4)hp.Add(ht.Substring(k,Math.Min(4,ht.Length-k)));
        else hp.Add(ht);}
      foreach(string hp2 in hp)
        w=Math.Max(w,TextRenderer.MeasureText(hp2,hf,Size.Empty,
          TextFormatFlags.SingleLine|TextFormatFlags.NoPadding).Width);
      // Check box columns are sized by the header alone, since their values are booleans rather
      // than text.
      if(!(col is DataGridViewCheckBoxColumn))
      foreach(DataGridViewRow r in grid.Rows)
        w=Math.Max(w,TextRenderer.MeasureText(Convert.ToString(r.Cells[c].Value,CultureInfo.InvariantCulture),cf,Size.Empty,
          TextFormatFlags.SingleLine|TextFormatFlags.NoPadding).Width);
      col.Width=Math.Max(30,w+10);
    }
  }
  /// <summary>
  /// Runs with filling set, so the controls it sets do not journal their own values back.
  /// </summary>
  void Restore(){
    filling=true;
    try{
    string dir=Path.Combine(ctx.Dir,"palettes");
    // Any failure building the path leaves jpath null, which turns off journalling for this
    // window.
    try{jpath=PalJournal.PathFor(dir,PalFiles.Stem(dir,Path.GetFileNameWithoutExtension(ctx.ListPath)," - palettes",".xlsx"));}
    catch(Exception){jpath=null;}
    int skipped;
    if(jpath!=null)try{jrows=PalJournal.Read(jpath,out skipped);}catch(Exception e){Bad(L.F("palReadFail",Path.GetFileName(jpath),InvoiceImport.Reason(e)));}
    // The last plan row for a field wins, so a later choice overrides an earlier one.
    Func<string,string> plan=f=>{PalJournalRow r=jrows.Where(x=>x.Kind=="plan"&&x.Field==f).LastOrDefault();
      return r==null?null:r.Value;};
    List<DossierFile> files;
    try{files=Dossiers.List(ctx.Dir);}catch(Exception){files=new List<DossierFile>();}
    bls=PalBl.Read(ctx.Dir,files,ctx.List);
    blCombo.Items.Clear();blCombo.Items.Add(L.T("palBlNone"));
    foreach(PalBlInfo b in bls)blCombo.Items.Add(b.Label);
    PalBlInfo pick=null;askBl=null;
    string jbl=plan("bl");
    // A recorded "none" is an explicit choice of no document. A recorded file name that is no
    // longer among the documents also leaves nothing picked.
    if(jbl!=null){if(jbl!="none")pick=bls.FirstOrDefault(b=>string.Equals(b.File.Name,jbl,StringComparison.OrdinalIgnoreCase));}
    else{
      // No record: the first document that matches this list is taken; failing that, a
      // single one added to the dossier after the list is asked about.
      List<PalBlInfo> same=bls.Where(b=>b.Why!="").ToList();
      if(same.Count>=1)pick=same[0];
      else{
        DossierFile mine=files.FirstOrDefault(d=>string.Equals(d.Name,
          Path.GetFileName(ctx.ListPath),StringComparison.OrdinalIgnoreCase));
        if(mine!=null&&mine.Added!="")
        {List<PalBlInfo> later=bls.Where(b=>string.CompareOrdinal(b.File.Added,mine.Added)>0).ToList();
         if(later.Count==1)askBl=later[0];}
      }
    }
    blCombo.SelectedIndex=pick==null?0:bls.IndexOf(pick)+1;ShowBl();
    askPanel.Visible=askBl!=null;
    if(askBl!=null)askLbl.Text=L.F("palBlAsk",askBl.Label);
    // A recorded moment wins; otherwise moment B is used when a document was picked and moment A
    // when not.
    string jm=plan("moment");moment=jm=="a"||jm=="b"?jm:(pick!=null?"b":"a");
    momA.Checked=moment=="a";momB.Checked=moment=="b";
    SetPdfLang(PalPdf.LangFor(st.PdfLang,plan("pdflang"),moment));
    string jct=plan("container");
    // Only the three listed codes with a count of 1 to 3 are accepted, such as "40HCx2" giving
    // 40HC and 2; anything else falls back to the document's sizes or to no container.
    Match m=jct==null?null:Regex.Match(jct,"^(20GP|40GP|40HC)x([1-3])$");
    if(m!=null&&m.Success){SetType(m.Groups[1].Value);countN.Value=int.Parse(m.Groups[2].Value,CultureInfo.InvariantCulture);}
    else if(pick!=null&&pick.Sizes.Count>0){SetType(pick.Sizes[0].Key);
      // The document's first size is used, with its count clamped to 1 to 3, so 5 containers on
      // the document become 3.
      countN.Value=Math.Max(1,Math.Min(3,pick.Sizes[0].Value));}
    else SetType(null);
    string jg=plan("maxgross.1"),jt=plan("tare.1");
    // SetType has already filled the defaults for the type; recorded gross and tare replace them
    // only when a type is selected.
    if(jg!=null&&typeCombo.SelectedIndex>0)grossCombo.Text=jg;
    if(jt!=null&&typeCombo.SelectedIndex>0)tareBox.Text=jt;
    extra.Clear();
    string jx=plan("extra");
    if(jx!=null&&jx!="none"&&typeCombo.SelectedIndex>0)
      foreach(string cx in jx.Split(',')){
        // Unknown codes are dropped, and extras stop where the total reaches three containers:
        // with a count of 2, at most one extra is kept.
        if(PalBoxes.Get(cx)!=null&&extra.Count<3-(int)countN.Value)extra.Add(cx);}
    ShowExtra();
    }finally{filling=false;}
  }
  void ShowExtra(){
    extraLbl.Text=extra.Count==0?"":
      L.F("palExtra",string.Join(", ",extra.Select(x=>"1 × "+x).ToArray()));
  }
  /// <summary>
  /// The journal is read first because the build depends on the corrections. A build can replace
  /// ctx.List, so corr is then recomputed against that list's Sha256 before the items are rebuilt.
  /// </summary>
  internal void Reload(){
    ReadJournal();
    if(Palletise())corr=PalCorr.From(jrows.Concat(pending),ctx.List.Sha256);
    Rebuild();
    Fill(L.Codes[L.Cur],true);
  }
  /// <summary>
  /// items-x is read only when there is an item store and the list has cartons. A read failure
  /// leaves an empty stock and marks it bad.
  /// </summary>
  void LoadStock(){
    stockBad=false;
    if(ctx.Ims==null||!PalParts.HasCartons(src))return;
    try{stock=PalItemsX.Load(ctx.Ims.Folder);}
    catch(Exception e){stock=new Dictionary<int,Dictionary<string,string>>();
      stockBad=true;Bad(L.F("palReadFail","items-x.tsv",InvoiceImport.Reason(e)));}
  }
  // The last plan row recorded for a field, written or still pending.
  string PlanRow(string field){
    PalJournalRow r=jrows.Concat(pending).LastOrDefault(x=>x.Kind=="plan"&&x.Field==field);
    return r==null?null:r.Value;
  }
  string PalletTypeNow(){
    // A recorded pallet type wins; otherwise the default depends on the list, the moment and the
    // settings, so changing the moment can change the build.
    return PlanRow("pallet.type")??PalParts.DefaultType(src,moment,st);}
  PalPalletSet PalletSetNow(){
    PalPalletSet ps=st.PalletSet(PalletTypeNow(),PlanRow("pallet.h"),PlanRow("pallet.kg"),PlanRow("pallet.stack"));
    // The set can be null, in which case the build gets no pallet set.
    if(ps!=null)ps.Time=Math.Min(ps.Time,UiBuildCap);
    return ps;}
  // Returns whether the build changed, so a caller that read the plan before the
  // build knows to recompute it.
  bool Palletise(){
    if(!PalParts.HasCartons(src))return false;
    PalPalletSet ps=PalletSetNow();
    parts=PalParts.Rows(src,corr,ctx.Ims,stock);
    System.Globalization.CultureInfo ic=CultureInfo.InvariantCulture;
    StringBuilder sb=new StringBuilder();
    if(ps!=null)sb.Append(ps.Type).Append('/').Append(ps.L).Append('x').Append(ps.W).Append('/')
      .Append(ps.Deck).Append('/').Append(ps.Tare.ToString("R",ic)).Append('/').Append(ps.MaxH)
      .Append('/').Append(ps.MaxKg.ToString("R",ic)).Append('/').Append(ps.Single.ToString("R",ic))
      .Append('/').Append(ps.Stack);
    sb.Append('#');
    foreach(PalPartRow pr in parts.Values)
      sb.Append(pr.Key).Append('|').Append(pr.L).Append('x').Append(pr.W).Append('x').Append(pr.H)
        .Append(pr.SizeFrom).Append('|').Append(pr.Kg.ToString("R",ic)).Append(pr.KgFrom).Append('|')
        .Append(pr.UnitGross.ToString("R",ic)).Append('|').Append(pr.Marks.Code()).Append('\n');
    string sig=sb.ToString();
    if(sig==buildIn)return false;
    buildIn=sig;
    PalBuildInfo info;
    Cursor prev=Cursor.Current;Cursor.Current=Cursors.WaitCursor;
    // The cursor is restored even if the build throws.
    try{ctx.List=PalPalletize.Apply(src,parts,ps,out info);binfo=info;}
    finally{Cursor.Current=prev;}
    // Invalid builds are written to plan-error.txt in the palettes folder, with any write failure
    // ignored, and the first problem is shown in the status line.
    if(info!=null&&info.Invalid.Count>0){
      try{
        string f=Path.Combine(Path.Combine(ctx.Dir,"palettes"),"plan-error.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(f));
        PalFiles.Write(f,new UTF8Encoding(false).GetBytes(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",ic)
          +"  "+Path.GetFileName(ctx.ListPath)+"  pallets\r\n"+string.Join("\r\n",info.Invalid.ToArray())+"\r\n"));
      }catch(Exception){}
      Bad(L.F("palBuiltCheck",info.Invalid[0]));
    }
    string braw=info!=null?info.Sig:"none";
    // The build's signature is journalled only when a build ran and its value differs from the
    // last recorded one.
    if(PlanRow("pallet.build")!=braw&&info!=null)Journal("pallet.build",braw);
    return true;
  }
  // What is packed goes back to items-x, so the next list that contains one measures
  // the same.
  void RecordList(){
    if(ctx.Ims==null||stockBad||ctx.Ims.ReadOnly||!ctx.Ims.Loaded||parts.Count==0)return;
    Dictionary<int,Dictionary<string,string>> w=PalParts.FromList(parts,stock);
    if(w.Count==0)return;
    // After a successful save, stock is read again so the next build sees what the file now holds.
    try{if(PalItemsX.Save(ctx.Ims,w))stock=PalItemsX.Load(ctx.Ims.Folder);}
    catch(Exception e){Bad(L.F("palWriteError","items-x.tsv",InvoiceImport.Reason(e)));}
  }
  void Cartons(){
    if(!CanEditPlan)return;
    // Quiet.On and a screenshot run both skip the modal carton editor.
    if(running||!PalParts.HasCartons(src)||Quiet.On||ctx.Shot)return;
    if(grid.IsCurrentCellInEditMode)grid.EndEdit();
    // Reload first, so the editor opens with the current parts and pallet set.
    Reload();
    PalCartonEdit e;
    using(PalCartonForm f=new PalCartonForm(Path.GetFileName(ctx.ListPath),
      parts.Values.ToList(),st,PalletSetNow(),PalletTypeNow(),ctx.Ims!=null&&ctx.Ims.ReadOnly,Font)){
      Quiet.Place(f,this);
      if(f.ShowDialog(this)!=DialogResult.OK||f.Result==null)return;
      // Access is checked again after the dialog closes, because it can be lost while the dialog
      // is open.
      if(!CanEditPlan)return;
      e=f.Result;
    }
    ApplyCartons(e);
  }
  // The carton editor's result: plan rows and part corrections are journalled, the
  // carton figures kept in items-x, and the pallets rebuilt.
  internal void ApplyCartons(PalCartonEdit e){
    if(!CanEditPlan)return;
    if(running||e==null)return;
    // Only plan values that differ from the current ones are journalled; a null value means the
    // editor leaves that field alone.
    foreach(KeyValuePair<string,string> q in e.Plan)
      if(q.Value!=null&&q.Value!=(PlanRow(q.Key)??""))Journal(q.Key,q.Value);
    // Every part correction is journalled, changed or not.
    foreach(string[] p in e.Parts)
      Append(PalJournal.New(src.Sha256,"part",p[0],p[1],p[2]));
    ReadJournal();
    if(ctx.Ims!=null&&!stockBad&&!ctx.Ims.ReadOnly&&ctx.Ims.Loaded){
      Dictionary<int,Dictionary<string,string>> w=
        new Dictionary<int,Dictionary<string,string>>();
      foreach(string[] p in e.Parts){PalPartRow pr;
        if(!parts.TryGetValue(p[0],out pr)||pr.ItemId<=0)continue;
        Dictionary<string,string> m;
        if(!w.TryGetValue(pr.ItemId,out m))w[pr.ItemId]=m=new Dictionary<string,string>(StringComparer.Ordinal);
        // The editor's field names map to items-x columns: L, W, H and kg to their carton columns,
        // and anything else to the flags column. Parts without an item id are skipped.
        string c=p[1]=="L"?"pal_ctn_l":p[1]=="W"?"pal_ctn_w":p[1]=="H"?"pal_ctn_h"
          :p[1]=="kg"?"pal_ctn_kg":"pal_flags";
        m[c]=p[2];}
      try{if(PalItemsX.Save(ctx.Ims,w)){stock=PalItemsX.Load(ctx.Ims.Folder);
          Ok(L.F("palCtnKept",w.Count));}}
      catch(Exception ex){Bad(L.F("palWriteError","items-x.tsv",InvoiceImport.Reason(ex)));}}
    // Cleared so the next Palletise builds even if its input signature looks unchanged.
    buildIn=null;
    if(Palletise())corr=PalCorr.From(jrows.Concat(pending),ctx.List.Sha256);
    // Stale drops any outcome before Fill, so the result box asks for a recalculation.
    Rebuild();Stale();Fill(L.Codes[L.Cur]);
  }
  void ReadJournal(){
    // A failed read keeps the rows read before and shows the error, but corr is still recomputed
    // from them and the pending rows.
    if(jpath!=null){try{int h;jrows=PalJournal.Read(jpath,out h);}catch(Exception e){Bad(L.F("palReadFail",Path.GetFileName(jpath),InvoiceImport.Reason(e)));}}
    corr=PalCorr.From(jrows.Concat(pending),ctx.List.Sha256);
  }
  void Rebuild(){items=PalModel.Items(ctx.List,st,corr,moment);}
  void Changed(){
    // Reports the number of items flagged for review, also when none are and only void corrections
    // exist.
    int review=items.Count(i=>i.Review);
    if(review>0||corr.Void>0)Bad(L.F("palChanged",review));
  }
  /// <summary>
  /// Every row needs the plan and write rights. A failed write, including a missing path, keeps the
  /// row pending, shows the error and returns false; the row is added to jrows only after the line
  /// reached the file.
  /// </summary>
  bool Append(PalJournalRow r){
    PlanAccess.Require("imports");EmployeeAccess.Require("data.write");
    // One line per record; a row that cannot be written is kept pending and reported.
    try{
      if(jpath==null)throw new IOException(L.F("palPathLong",Path.Combine(ctx.Dir,"palettes")));
      Directory.CreateDirectory(Path.GetDirectoryName(jpath));
      PalFiles.Append(jpath,"time\tuser\tsha\tkind\tkey\tfield\tvalue",new[]{PalJournal.Line(r)});
      jrows.Add(r);return true;
    }catch(Exception e){
      pending.Add(r);writeErr=L.F("palCorrNoWrite",InvoiceImport.Reason(e));Bad(writeErr);return false;}
  }
  // One cell's worth: a value typed for one field of one package.
  internal void Edit(string key,string field,string value){Edit(key,field,value,true);}
  void Edit(string key,string field,string value,bool refill){
    if(!CanEditPlan)return;
    // The on-pallet and hypothesis choices are journalled as acceptances; every other field is a
    // package correction.
    string kind=(field=="onpallet"||field=="hyp")?"acc":"pkg";
    Append(PalJournal.New(ctx.List.Sha256,kind,key,field,value));
    corr=PalCorr.From(jrows.Concat(pending),ctx.List.Sha256);
    // A correction makes any existing plan stale; Clear empties the status unless a write error is
    // still outstanding.
    Rebuild();Stale();Clear();
    if(refill)Fill(L.Codes[L.Cur]);
  }
  void Clear(){
    // While rows remain pending, the write error stays in the status line.
    if(pending.Count>0&&writeErr!=null){Bad(writeErr);return;}
    Ok("");
  }
  // A plan worked out before a change no longer answers the question; it is dropped
  // and has to be calculated again.
  void Stale(){
    // Without an outcome there is nothing to drop, and the result text stays as it is.
    if(outcome==null)return;
    outcome=null;decisions=null;outcomeAcc=null;
    result.Text=L.T("palRecalc");ShowDecisions();
  }
  /// <summary>
  /// Each attempt reads the journal, takes corr.NextKey and records an "add". The journal is then
  /// read again: if the first "add" for that key is not this attempt's line, another writer used
  /// the key first, and the loop tries again, up to five times.
  /// </summary>
  internal string AddPackage(){
    string key=null;
    // Tried again when another writer recorded the same new key first.
    for(int n=0;n<5;n++){
      ReadJournal();
      key=corr.NextKey;
      PalJournalRow r=PalJournal.New(ctx.List.Sha256,"add",key,"-","-");
      // A failed write ends the loop; the key is still returned because the row stays pending.
      if(!Append(r))break;
      ReadJournal();
      string k=key;
      PalJournalRow first=jrows.FirstOrDefault(x=>x.Kind=="add"&&x.Key==k);
      if(first==null||PalJournal.Line(first)==PalJournal.Line(r))break;
    }
    corr=PalCorr.From(jrows.Concat(pending),ctx.List.Sha256);
    Rebuild();Stale();Clear();
    Fill(L.Codes[L.Cur]);
    int at=items.FindIndex(x=>x.Key==key);
    // The new row's length cell becomes current so the user can type its size straight away.
    if(at>=0&&!running)try{grid.CurrentCell=grid.Rows[at].Cells[3];}catch(InvalidOperationException){}
    return key;
  }
  internal void Revert(){
    if(!CanEditPlan)return;
    // One "reset" row; corr works out from it which earlier corrections no longer apply.
    Append(PalJournal.New(ctx.List.Sha256,"reset","-","-","-"));
    corr=PalCorr.From(jrows.Concat(pending),ctx.List.Sha256);
    Rebuild();Stale();Clear();
    Fill(L.Codes[L.Cur]);
  }
  internal void Seen(string key){
    Append(PalJournal.New(ctx.List.Sha256,"seen",key,"-","-"));
    corr=PalCorr.From(jrows.Concat(pending),ctx.List.Sha256);
    Rebuild();Clear();
    Fill(L.Codes[L.Cur]);
  }
  /// <summary>
  /// Turns a committed cell value into one journal row. It returns without recording when the value
  /// equals what the item already has, and on a rejected value it refills so the cell shows the
  /// item again.
  /// </summary>
  void CellEdited(int r,int c){
    if(!CanEditPlan)return;
    if(filling||r<0||r>=items.Count||running)return;
    PalItem it=items[r];
    DataGridViewCell cell=grid.Rows[r].Cells[c];
    string ui=L.Codes[L.Cur];
    string f=null,v=null;
    switch(c){
      case 0:f="include";v=Convert.ToBoolean(cell.Value)?"yes":"no";
        if(v=="yes"==it.Include)return;break;
      case 2:
        // The chosen text is matched against each kind's localised text; choosing the kind already
        // shown is ignored unless that kind was only deduced, in which case it is recorded to
        // confirm it.
        int i=Array.FindIndex(KindCodes,x=>PalText.In(ui,"palKind_"+x)==Convert.ToString(cell.Value));
        if(i<0||(KindCodes[i]==it.Kind&&!it.KindDeduced))return;
        f="kind";v=KindCodes[i]==""?"unknown":KindCodes[i];break;
      case 3:case 4:case 5:case 6:
        // * is the estimate marker and not part of the value.
        PalNum.Val v2=PalNum.Read(Convert.ToString(cell.Value,CultureInfo.InvariantCulture).Replace("*","").Trim());
        // The star and spaces are dropped first, so "830*" reads as 830; the UI's decimal
        // separator is passed to PalNum when the number is taken out.
        double d=v2.Ok?v2.Get(PalText.Nfi(ui).NumberDecimalSeparator[0]):double.NaN;
        string field;switch(c){case 3:field="L";break;case 4:field="W";break;case 5:field="H";break;default:field="kg";break;}
        f=field;
        // Up to 100 000 kg for a weight, 2000 cm for a dimension.
        double max=c==6?100000:2000;
        // Weights up to 100 000 kg and dimensions up to 2000 cm are accepted, and anything that
        // rounds to zero is rejected: 0.04 cm is 0.4 mm, which rounds to 0.
        if(double.IsNaN(d)||d<=0||d>max||(c==6?Math.Round(d,3):Math.Round(d*10))<=0){
          Bad(L.F("palBadValue",Convert.ToString(cell.Value,CultureInfo.InvariantCulture)));Later();return;}
        // A weight that is not estimated and differs by less than 0.05 kg is ignored; an estimated
        // weight is always recorded, so it becomes a typed one.
        if(c==6){if(!it.EstKg&&Math.Abs(d-it.Kg)<0.05)return;
          v=d.ToString("0.###",CultureInfo.InvariantCulture);break;}
        // Centimetres become whole millimetres, so 107 becomes 1070. An unchanged value is still
        // recorded if it was only an estimate, which turns it into a typed one.
        int dm=(int)Math.Round(d*10);
        int cur=c==4?it.W:c==3?it.L:it.H;
        if(dm==cur)if(it.Typed.ContainsKey(f)||Listed(it,f)>0)return;
        v=dm.ToString(CultureInfo.InvariantCulture);break;
      case 8:
        int k=Array.FindIndex(StackCodes,x=>PalText.In(ui,"palStack_"+x)==Convert.ToString(cell.Value));
        if(k<0||StackCodes[k]==it.Stack)return;
        f="stack";v=StackCodes[k];break;
      case 9:
        // The same column records a hypothesis under moment B and an on-pallet acceptance under A.
        // A refused or unchanged tick is reverted by the later refill.
        f=moment=="b"?"hyp":"onpallet";v=Convert.ToBoolean(cell.Value)?"yes":"no";
        if(v=="yes"==it.OnPallet||it.Stack!="case"){Later();return;}break;
      default:return;}
    // The grid is still inside its own value update here, so the refill is deferred to Later.
    Edit(it.Key,f,v,false);Later();
  }
  void Later(){
    // After the bound control has finished its own update: not redrawing the grid under its own cursor.
    try{if(IsHandleCreated&&!IsDisposed)BeginInvoke(new Action(()=>{if(!IsDisposed)Fill(L.Codes[L.Cur]);}));
      else Fill(L.Codes[L.Cur]);}catch(InvalidOperationException){}
  }
  /// <summary>
  /// Test hooks that set the container without going through the combo's events.
  /// </summary>
  internal void SetType40GP(){SetType("40GP");countN.Value=1;}
  internal void SetBoxes(string code,int count){SetType(code);countN.Value=count;ClearExtra();}
  internal void SetPlate(string gross,string tare){if(gross!=null)grossCombo.Text=gross;if(tare!=null)tareBox.Text=tare;}
  /// <summary>
  /// An unknown or null code selects the placeholder, which turns the gross, tare and count inputs
  /// off.
  /// </summary>
  void SetType(string code){int i=code==null?0:typeCombo.Items.IndexOf(code);
    typeCombo.SelectedIndex=Math.Max(0,i);TypeChanged();}
  void TypeChanged(){
    grossCombo.Items.Clear();PalBox b=typeCombo.SelectedIndex>0?PalBoxes.Get((string)typeCombo.SelectedItem):null;
    if(b==null){grossCombo.Text="";tareBox.Text="";grossCombo.Enabled=tareBox.Enabled=countN.Enabled=false;return;}
    grossCombo.Enabled=tareBox.Enabled=countN.Enabled=true;
    // The ratings become the gross choices, with the first one and the box's tare as the defaults.
    double g;foreach(double r in b.Ratings){g=r;grossCombo.Items.Add(g.ToString("0",CultureInfo.InvariantCulture));}
    grossCombo.Text=b.Ratings[0].ToString("0",CultureInfo.InvariantCulture);
    tareBox.Text=b.Tare.ToString("0",CultureInfo.InvariantCulture);
  }
  void ShowBl(){
    PalBlInfo pk=SelectedBl;
    // A matching document shows why it matched; one that does not match shows its problem text, if
    // any.
    matchLbl.Text=pk==null?"":(pk.Why!=""?L.F("palBlMatch",pk.File.Name,pk.File.Added,pk.WhyText):
      (pk.Problem!=""?pk.Problem:""));
    int k=bls.Count(x=>x.Why!="");
    // "Several" is added only when the shown document is the first of more than one match.
    if(pk!=null&&pk.Why!=""&&k>1&&pk==bls.First(x=>x.Why!=""))
      matchLbl.Text+="  "+L.F("palBlSeveral",k);
    if(pk==null){fromBlLbl.Text="";return;}
    // A Size45 text takes precedence over the document's container sizes.
    if(pk.Size45!="")fromBlLbl.Text=L.F("pal45",pk.Size45);
    else if(pk.Sizes.Count>0)fromBlLbl.Text=L.F("palFromBl",pk.File.Name,pk.File.Added,
      string.Join(", ",pk.Sizes.Select(s=>s.Value+" × "+s.Key).ToArray()));
    else fromBlLbl.Text="";
  }
  void Wire(){
    seeB.Click+=delegate{ShowChecks();};
    momA.CheckedChanged+=delegate{if(momA.Checked)SetMoment("a");};
    momB.CheckedChanged+=delegate{if(momB.Checked)SetMoment("b");};
    // The labels follow the selection even while filling; only a user's choice is journalled,
    // closes the question card and sets the container and moment from the document.
    blCombo.SelectedIndexChanged+=delegate{ShowBl();
      if(filling)return;
      PalBlInfo pk=SelectedBl;askPanel.Visible=false;
      Journal("bl",pk==null?"none":pk.File.Name);
      // The container is taken from the document's first size unless it has a Size45 text; picking
      // a document switches to moment B and picking none to moment A.
      if(pk!=null&&pk.Sizes.Count>0&&pk.Size45==""){SetType(pk.Sizes[0].Key);
        countN.Value=Math.Max(1,Math.Min(3,pk.Sizes[0].Value));}
      if(pk!=null)momB.Checked=true;else momA.Checked=true;};
    yesB.Click+=delegate{Confirm(true);};noB.Click+=delegate{Confirm(false);};
    // A user change of type or count drops any extra containers, since they were chosen for the
    // old setup.
    typeCombo.SelectedIndexChanged+=delegate{if(!filling){TypeChanged();ClearExtra();}};
    countN.ValueChanged+=delegate{if(!filling)ClearExtra();};
    calcB.Click+=delegate{Calculate();};
    stopB.Click+=delegate{if(running&&ctl!=null)ctl.Stop=true;};
    closeB.Click+=delegate{Close();};
    bookB.Click+=delegate{Book();};pdfB.Click+=delegate{Pdf();};pdfLang.SelectedIndexChanged+=delegate{if(!filling)Journal("pdflang",PdfLangNow);};
    // Check box and combo cells are committed as soon as they change, so CellValueChanged and the
    // journal row follow the click rather than leaving the cell.
    grid.CurrentCellDirtyStateChanged+=delegate{
      if(grid.IsCurrentCellDirty&&(grid.CurrentCell is DataGridViewCheckBoxCell
        ||grid.CurrentCell is DataGridViewComboBoxCell))
        grid.CommitEdit(DataGridViewDataErrorContexts.Commit);};
    grid.CellValueChanged+=delegate(object s,DataGridViewCellEventArgs e){
      CellEdited(e.RowIndex,e.ColumnIndex);};
    // Errors of the grid's own value conversion are swallowed instead of being shown as dialogs.
    grid.DataError+=delegate(object s,DataGridViewDataErrorEventArgs e){e.ThrowException=false;};
    grid.CurrentCellChanged+=delegate{if(!filling)SeenState();};
    addB.Click+=delegate{grid.EndEdit();AddPackage();};
    ctnB.Click+=delegate{Cartons();};
    revertB.Click+=delegate{if(!CanEditPlan)return;grid.EndEdit();
      // Access is checked again after the confirmation, as the rights can change while the
      // question is open.
      if(Quiet.Box(this,L.T("palRevertAsk"),Text,MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes&&CanEditPlan)Revert();};
    seenB.Click+=delegate{DataGridViewCell cc=grid.CurrentCell;
      if(cc!=null&&cc.RowIndex>=0&&cc.RowIndex<items.Count)Seen(items[cc.RowIndex].Key);};
  }
  internal void ShowChecks(){
    string ui=L.Codes[L.Cur];
    // Every check except those of level "I", each prefixed by its package when there is one.
    string all=string.Join("\r\n",ctx.List.Checks.Where(c=>c.Level!="I")
      .Select(c=>(c.Package!=""?c.Package+" · ":"")+c.Code+" "+PalBook.Message(ui,c)).ToArray());
    // With a finished outcome, the checks are added below the plan text rather than replacing it.
    result.Text=outcome!=null&&!running?(ResultText0()+"\r\n\r\n"+all):all;
  }
  internal int ResultHeight{get{return result.Height;}}
  /// <summary>
  /// Journals "none" only when there were extras to drop.
  /// </summary>
  void ClearExtra(){if(extra.Count==0)return;extra.Clear();ShowExtra();Journal("extra","none");}
  /// <summary>
  /// The question card is hidden and cleared before the combo changes, so its handler does not ask
  /// again. "Yes" selects the document through the combo, which journals it; "no" records an
  /// explicit "none".
  /// </summary>
  internal void Confirm(bool yes){
    // Cleared first, so selecting the document below does not ask again.
    PalBlInfo b=askBl;
    askPanel.Visible=false;askBl=null;
    if(b==null)return;
    if(yes){blCombo.SelectedIndex=bls.IndexOf(b)+1;return;}
    Journal("bl","none");
  }
  void SetPdfLang(string code){
    // Guarded with filling, so selecting the language here does not journal it.
    bool was=filling;filling=true;
    try{pdfLang.SelectedIndex=Math.Max(0,Array.IndexOf(PalPdf.Langs,code));}
    finally{filling=was;}
  }
  /// <summary>
  /// Falls back to "en" when nothing valid is selected.
  /// </summary>
  internal string PdfLangNow{get{return pdfLang.SelectedIndex>=0&&pdfLang.SelectedIndex<PalPdf.Langs.Length?PalPdf.Langs[pdfLang.SelectedIndex]:"en";}}
  internal void ChoosePdfLang(string code){
    int k=Array.IndexOf(PalPdf.Langs,code);
    // Not guarded: the combo's handler journals the new language.
    pdfLang.SelectedIndex=k<0?0:k;
  }
  /// <summary>
  /// Setting the radio buttons re-enters this method, which returns at once because moment already
  /// equals m. While filling, the method stops after syncing the controls.
  /// </summary>
  internal void SetMoment(string m){
    if(moment==m)return;
    moment=m;
    PalJournalRow pdf=jrows.Concat(pending).LastOrDefault(x=>x.Kind=="plan"&&x.Field=="pdflang");
    // The PDF language is derived again from the settings, the recorded choice and the new moment.
    SetPdfLang(PalPdf.LangFor(st.PdfLang,pdf==null?null:pdf.Value,m));
    if(!filling)Journal("moment",m);
    if(momA.Checked!=(m=="a"))momA.Checked=(m=="a");
    if(momB.Checked!=(m=="b"))momB.Checked=(m=="b");
    if(filling)return;
    // The default pallet type depends on the moment, so the pallets may need rebuilding; a rebuild
    // makes any plan stale.
    bool rebuilt=Palletise();
    if(rebuilt)corr=PalCorr.From(jrows.Concat(pending),ctx.List.Sha256);
    Rebuild();Fill(L.Codes[L.Cur]);
    if(rebuilt && outcome!=null){Stale();return;}
    // A plan that used acceptances, or one made under B that left pallets over, does
    // not carry over to the other moment.
    bool swap=outcome!=null && m=="a" && outcomeAcc!=null && outcomeAcc.Moment=="b"
      && (outcome.Left.Count>0 || outcome.Plans.Any(p=>p.NonConf));
    // Otherwise the plan is also made stale if it used acceptances, or if acceptances now apply to
    // its signature; if not, only its text is redrawn for the new moment.
    if(outcome!=null && (swap || AnyAcc(outcomeAcc) || AnyAcc(AccNow(PalModel.PlanSig(outcomeUnits,outcomeBoxes,false))))){Stale();}
    else if(outcome!=null){
      result.Text=ResultText0();
    }
    ShowDecisions();
  }
  string ResultText0(){
    // Items the user set apart are passed along with their recorded rows, so the report can name
    // who set them apart.
    return PalReport.Text(L.Codes[L.Cur],outcome,st,moment,ctx.BookLang,outcomeAcc,
      items.Where(i=>!i.Include&&i.Apart&&i.Typed.ContainsKey("include")).Select(i=>i.Typed["include"]));
  }
  static bool AnyAcc(PalAccUsed a){
    // True when any relaxation, floor or centre-of-gravity acceptance is present.
    return a!=null&&(a.Relax.Count>0||a.Cog!=null||a.Floor!=null);}
  PalAccUsed AccNow(string sig){
    // Collects the acceptances a run would use: relaxations of included on-pallet items under
    // either moment, and floor and centre-of-gravity ones only under A.
    PalAccUsed u=new PalAccUsed{Moment=moment,CogLen=st.CogLen,CogLenMax=st.CogLenMax};
    foreach(PalItem i in items.Where(i=>i.Include&&i.OnPallet&&i.Accepted!=null))
      u.Relax[i.Key]=i.Accepted;
    if(moment=="a"){
      PalJournalRow f=corr.Acc("plan","floor");
      // A floor or centre-of-gravity acceptance counts only when PalPlanAcc.For gives a number for
      // this plan signature.
      double fv=PalPlanAcc.For(f,sig);if(!double.IsNaN(fv)){u.Floor=f;u.FloorKg=fv;}
      PalJournalRow c=corr.Acc("plan","cog");
      double cv=PalPlanAcc.For(c,sig);if(!double.IsNaN(cv)){u.Cog=c;u.CogCm=cv;}}
    return u;
  }
  void Journal(string field,string value){
    if(!CanEditPlan)return;
    if(jpath==null){return;}
    // Nothing is written when the latest recorded value, written or pending, is already this one.
    PalJournalRow cur=jrows.Concat(pending).LastOrDefault(x=>x.Kind=="plan"&&x.Field==field);
    if(cur!=null&&cur.Value==value)return;
    PalJournalRow r=PalJournal.New(ctx.List.Sha256,"plan","-",field,value);
    try{
      // An access exception leaves the row neither written nor pending; other failures keep it
      // pending and show the error.
      PlanAccess.Require("imports");EmployeeAccess.Require("data.read");EmployeeAccess.Require("data.write");
      Directory.CreateDirectory(Path.GetDirectoryName(jpath));
      PalFiles.Append(jpath,"time\tuser\tsha\tkind\tkey\tfield\tvalue",new[]{PalJournal.Line(r)});
      jrows.Add(r);
    }catch(UnauthorizedAccessException){
    }catch(Exception e){pending.Add(r);writeErr=L.F("palWriteError",Path.GetFileName(jpath),InvoiceImport.Reason(e));Bad(writeErr);}
  }
  void Ok(string t){status.ForeColor=Color.DarkGreen;status.Text=t;}
  void Bad(string t){status.ForeColor=Color.Firebrick;status.Text=t;}
  /// <summary>
  /// Builds the containers to plan with, or shows why it cannot and returns null. The first type is
  /// repeated countN times, and the extras follow until there are three.
  /// </summary>
  internal List<PalBox> Boxes(){
    if(typeCombo.SelectedIndex<=0){Bad(L.T("palNoBox"));return null;}
    PalBox b=PalBoxes.Get((string)typeCombo.SelectedItem);
    double gross,tare;bool ok;
    double g=PalNum.Parse(grossCombo.Text.Trim(),out ok,out gross),
           t=PalNum.Parse(tareBox.Text.Trim(),out ok,out tare);
    // Tare must be 0 or more and the gross above it and at most 100 000: a gross of 30480 with a
    // tare of 3750 passes, while 3000 against 3750 is refused.
    if(double.IsNaN(g)||double.IsNaN(t)||t<0||g<=t||g>100000){Bad(L.T("palBadPlate"));return null;}
    b.MaxGross=g;b.Tare=t;b.PerMetre=st.PerMetre(b);
    List<PalBox> boxes=new List<PalBox>();
    for(int n=0;n<(int)countN.Value;n++)boxes.Add(b.Copy());
    // The extra containers, up to three containers in all.
    foreach(string e in extra){
      if(boxes.Count>=3)break;
      PalBox x=PalBoxes.Get(e);x.PerMetre=st.PerMetre(x);boxes.Add(x);
    }
    return boxes;
  }
  /// <summary>
  /// The edit right is required before anything runs. A second call while running does nothing.
  /// </summary>
  public void Calculate(){
    PlanAccess.Require("imports");EmployeeAccess.Require("data.read");EmployeeAccess.Require("data.write");
    if(running)return;
    if(grid.IsCurrentCellInEditMode)grid.EndEdit();
    // Reload makes the plan see every correction typed so far.
    Reload();
    List<PalBox> boxes=Boxes();if(boxes==null)return;
    // A run needs a positive weight on every included item; the first one without is named.
    PalItem bad=items.FirstOrDefault(i=>i.Include&&(double.IsNaN(i.Kg)||i.Kg<=0));
    if(bad!=null){Bad(L.F("palNeedKg",bad.Key));return;}
    List<PalUnit> plain=PalModel.Units(items,st);
    if(plain.Count==0){
      // With no items at all, a nested-list check L1/n, when present, explains why instead of the
      // generic message.
      PalCheck nest=items.Count==0?ctx.List.Checks.FirstOrDefault(x=>x.Code=="L1"&&x.Variant=="n"):null;
      Bad(nest!=null?PalBook.Message(L.Codes[L.Cur],nest):L.T("palNoUnits"));return;}
    PalAccUsed acc=AccNow(PalModel.PlanSig(plain,boxes,false));
    bool acceptFloor=acc.Floor!=null;
    // The container that was looked at is the container that gets used: journalled
    // before it is planned with.
    Journal("container",boxes[0].Code+"x"+(int)countN.Value);
    Journal("maxgross.1",boxes[0].MaxGross.ToString("0",CultureInfo.InvariantCulture));
    Journal("tare.1",boxes[0].Tare.ToString("0",CultureInfo.InvariantCulture));
    DateTime t0=DateTime.UtcNow;
    // The soft deadline is st.Time after start and the hard one st.Time times HardFactor.
    PalCtl c=new PalCtl{Deadline=t0.AddSeconds(st.Time),Hard=TestSlowMs>0?DateTime.MaxValue:t0.AddSeconds(st.Time*HardFactor),
      SlowMs=TestSlowMs,ThrowAfter=TestThrowAfter,RefuseAll=TestRefuseAll};
    string ui=L.Codes[L.Cur];
    // At most one progress update every 150 ms, and always the last one.
    c.Progress=(done,max,best,tot)=>{
      DateTime n=DateTime.UtcNow;
      if((n-lastProgress).TotalMilliseconds<150 && done<max)return;
      lastProgress=n;Post(delegate{if(running)progressLbl.Text=PalText.F(ui,"palProgress",done,max,best,tot);});};
    c.Trying=delegate(){Post(delegate{if(running)progressLbl.Text=PalText.In(ui,"palTrying");});};
    // The previous outcome and decisions are cleared first, so ShowDecisions removes their
    // buttons.
    ctl=c;running=true;outcome=null;decisions=null;lastInternal=null;
    ShowDecisions();
    SetBusy(true);Clear();
    progressLbl.Text=PalText.F(ui,"palProgress",0,st.Starts,0,plain.Count);
    // The units, the copied settings and the moment are fixed here, so edits made during the run
    // do not reach the worker.
    List<PalUnit> snapshot=plain;PalSettings job=st.Copy();
    double cogAcc=acc.Cog!=null?acc.CogCm:0;
    // The moment as it was when the run started.
    string mom=moment;
    worker=new Thread(delegate(){
      PalOutcome o=null;PalDecisions d=null;string err=null;
      // Decide runs on the same worker, right after the plan; any exception becomes text for Done.
      try{o=PalEngine.Run(snapshot,boxes,job,c,acceptFloor,true);
        d=PalEngine.Decide(o,snapshot,boxes,job,c,acceptFloor,cogAcc,mom);}
      catch(Exception ex){err=ex.ToString();}
      Post(delegate{Done(o,err,snapshot,boxes,d,acc);});});
    worker.IsBackground=true;worker.Name="pal-plan";
    worker.Start();
  }
  // Onto this window's thread; nothing is posted to a window that is gone.
  void Post(Action a){
    try{
      if(disposedFlag||IsDisposed||!IsHandleCreated)return;
      BeginInvoke(a);
      if(disposedFlag)Interlocked.Increment(ref PostedAfterDispose);
    }catch(InvalidOperationException){}
  }
  /// <summary>
  /// Runs on the window's thread. It has four outcomes: access lost, error or invalid result,
  /// nothing planned, or a plan that becomes the current one.
  /// </summary>
  void Done(PalOutcome o,string err,List<PalUnit> units,List<PalBox> boxes,PalDecisions d,PalAccUsed acc){
    // The access could have gone while the worker ran; never publish a plan outcome it granted.
    if(!CanEditPlan){
      running=false;ClearPlanOutcome();SetBusy(false);result.Text="";progressLbl.Text="";return;
    }
    running=false;SetBusy(false);string ui=L.Codes[L.Cur];
    // An engine error or invalid result is written to the error file, and its message goes to both
    // the result box and the status line.
    if(err!=null||o!=null&&!o.Valid){
      outcome=null;result.Text=Internal(units,boxes,err,o!=null?o.Invalid:null);
      progressLbl.Text="";Bad(result.Text);return;
    }
    // No plans means the run was stopped before finding any; the number of starts completed is
    // shown.
    if(o==null||o.Plans.Count==0){outcome=null;result.Text=PalText.F(ui,"palStopped",o==null?0:o.StartsDone);
      progressLbl.Text="";return;}
    // An accepted centre-of-gravity offset counts only if a plan really used it.
    if(acc!=null&&acc.Cog!=null){
      // The offset is taken as a percentage of the box length: 300 mm in a 12 000 mm box is 2.5.
      // It counts only above CogLen and up to CogLenMax, and only within the accepted centimetres;
      // with an accepted 30 cm, 300 mm is 30 cm and passes.
      bool respread=o.Plans.Any(p=>{
        double cm=Math.Abs(p.CogOff)/p.Box.L*100;
        return cm>st.CogLen+1e-9&&cm<=st.CogLenMax+1e-9&&Math.Abs(p.CogOff)/10<=acc.CogCm+0.05+1e-9;});
      if(!respread)acc.Cog=null;
    }
    outcome=o;outcomeUnits=units;outcomeBoxes=boxes;decisions=d;outcomeAcc=acc;
    progressLbl.Text=o.Stopped?PalText.F(ui,"palStopped",o.StartsDone):"";
    result.Text=ResultText0();
    ShowDecisions();
  }
  /// <summary>
  /// The stop button is the only control enabled while busy. The grid is locked while busy or
  /// without the edit right.
  /// </summary>
  void SetBusy(bool busy){
    bool edit=CanEditPlan;
    calcB.Enabled=!busy&&edit;stopB.Enabled=busy;bookB.Enabled=!busy&&edit;pdfB.Enabled=pdfLang.Enabled=!busy&&edit;
    typeCombo.Enabled=blCombo.Enabled=!busy&&edit;
    grossCombo.Enabled=tareBox.Enabled=countN.Enabled=!busy&&edit&&typeCombo.SelectedIndex>0;
    momA.Enabled=momB.Enabled=addB.Enabled=revertB.Enabled=ctnB.Enabled=!busy&&edit;
    if(busy&&grid.IsCurrentCellInEditMode)grid.CancelEdit();
    grid.ReadOnly=busy||!edit;
    // The fixed read-only columns and per-row flags are set again after the grid-wide flag has
    // changed.
    if(!busy){grid.Columns[1].ReadOnly=true;grid.Columns[7].ReadOnly=true;ApplyReadOnly();}
    SeenState();
    if(!edit)seenB.Enabled=false;
    Cursor=busy?Cursors.AppStarting:Cursors.Default;
  }
  /// <summary>
  /// Writes the units, containers, settings and error to plan-error.txt for diagnosis, ignoring any
  /// write failure, and returns the message naming that file.
  /// </summary>
  string Internal(List<PalUnit> units,List<PalBox> boxes,string err,IEnumerable<string> invalid){
    string f=Path.Combine(Path.Combine(ctx.Dir,"palettes"),"plan-error.txt");
    try{
      StringBuilder sb=new StringBuilder();
      sb.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture)+"  "+Path.GetFileName(ctx.ListPath)+"  sha "+ctx.List.Sha256);
      if(boxes!=null)sb.AppendLine("containers: "+string.Join(", ",boxes.Select(b=>
        b.Code+" max gross "+b.MaxGross+" tare "+b.Tare).ToArray()));
      sb.AppendLine("settings: cog "+st.CogLen+"/"+st.CogLenMax+" floor "+st.Floor20+"/"+st.Floor40+" cap "+st.FloorCap+
        " support "+st.Support+" relax "+st.RelaxShare+" clear "+st.ClearTop+"/"+st.ClearDoor+" starts "+st.Starts+" time "+st.Time);
      if(units!=null)foreach(PalUnit u in units)
        sb.AppendLine("unit "+u.Key+" "+u.Stack+" "+u.L+"x"+u.W+"x"+u.H+" "+
          u.Kg.ToString(CultureInfo.InvariantCulture)+" kg"+(u.Relax?" relax":""));
      if(err!=null)sb.AppendLine(err);
      if(invalid!=null)foreach(string s in invalid)sb.AppendLine(s);
      Directory.CreateDirectory(Path.GetDirectoryName(f));
      PalFiles.Write(f,Encoding.UTF8.GetBytes(sb.ToString()));
    }catch(Exception){}
    return lastInternal=L.F("palInternal","palettes\\"+Path.GetFileName(f));
  }
  /// <summary>
  /// The old buttons are removed and disposed each time; nothing new is shown without decisions,
  /// without an outcome or while running.
  /// </summary>
  void ShowDecisions(){
    decPanel.SuspendLayout();
    try{
      foreach(Control old in decPanel.Controls.Cast<Control>().ToList()){decPanel.Controls.Remove(old);old.Dispose();}
      PalDecisions d=decisions;
      if(d==null||outcome==null||running)return;
      string ui=L.Codes[L.Cur];
      List<KeyValuePair<string,string>> opts=new List<KeyValuePair<string,string>>();
      // Under moment B only the hypothesis is offered; the others belong to moment A.
      if(moment=="b"){
        if(d.Relax!="")opts.Add(new KeyValuePair<string,string>("hyp",PalText.F(ui,"palDecHyp",d.Relax)));
      }else{
        if(d.Relax!="")opts.Add(new KeyValuePair<string,string>("relax",PalText.F(ui,"palDecRelax",d.Relax)));
        if(d.Floor)opts.Add(new KeyValuePair<string,string>("floor",PalText.F(ui,"palDecFloor",
          PalText.N(ui,d.FloorKg,"#,##0"))));
        if(d.Cog)opts.Add(new KeyValuePair<string,string>("cog",PalText.F(ui,"palDecCog",
          PalText.N(ui,d.CogCm,"0"),PalText.N(ui,d.CogLimCm,"0"),PalText.N(ui,d.CogMaxCm,"0"))));
        if(d.AddBox!="")opts.Add(new KeyValuePair<string,string>("add",PalText.F(ui,"palDecAddBox",
          d.AddBox,d.AddCount,PalText.N(ui,d.AddKg,"#,##0"))));
        if(d.Apart!="")opts.Add(new KeyValuePair<string,string>("apart",PalText.F(ui,"palDecApart",d.Apart)));
      }
      if(opts.Count==0)return;
      // With a panel 900 wide and three options, each button is 296 wide. With five, 200 each
      // would need 1020, so the width becomes 900/(900/204)-4 = 221 and four fit per row.
      int w=Math.Max(200,(decPanel.Parent!=null?decPanel.Parent.ClientSize.Width-decPanel.Parent.Padding.Horizontal:grid.Width)-2);
      int bw=Math.Max(200,w/opts.Count-4);if(bw*opts.Count+4*opts.Count>w)bw=Math.Max(200,w/Math.Max(1,w/204)-4);
      // Every button gets the height of the tallest wrapped caption plus 10, with 26 as the
      // minimum.
      int ht=0;foreach(KeyValuePair<string,string> o in opts)
        ht=Math.Max(ht,TextRenderer.MeasureText(o.Value,Font,new Size(bw-14,0),TextFormatFlags.WordBreak).Height);
      foreach(KeyValuePair<string,string> o in opts){string what=o.Key;
        Button b=new Button{Text=o.Value,Width=bw,Height=Math.Max(26,ht+10),TextAlign=ContentAlignment.MiddleCenter,
          Tag=what,Margin=new Padding(0,1,4,1),UseVisualStyleBackColor=true};
        b.Click+=delegate{Decide(what);};
        decPanel.Controls.Add(b);}
    }finally{decPanel.ResumeLayout();}
  }
  /// <summary>
  /// Each choice is journalled and followed by a new Calculate. A choice that no longer fits the
  /// decisions or the moment returns without either.
  /// </summary>
  internal void Decide(string what){
    PalDecisions d=decisions;
    if(d==null||running)return;
    string head=ctx.List.Sha256;
    // The plan's signature binds floor and centre-of-gravity acceptances to the units and
    // containers they were given for.
    string sig=outcomeUnits!=null?PalModel.PlanSig(outcomeUnits,outcomeBoxes,false):string.Empty;
    switch(what){
      case "relax":
        if(d.Relax==""||moment!="a")return;Append(PalJournal.New(head,"acc",d.Relax,"onpallet","yes"));break;
      case "hyp":
        if(d.Relax==""||moment!="b")return;Append(PalJournal.New(head,"acc",d.Relax,"hyp","yes"));break;
      case "floor":
        if(!d.Floor||moment!="a")return;
        Append(PalJournal.New(head,"acc","plan","floor",PalPlanAcc.Value(st.FloorAccept.ToString("0.##",CultureInfo.InvariantCulture),d.FloorKg,sig)));
        break;
      case "cog":
        if(!d.Cog||moment!="a")return;
        // The offset is rounded up to a tenth of a centimetre, such as 12.34 becoming 12.4, so the
        // accepted value never falls short of the plan's.
        Append(PalJournal.New(head,"acc","plan","cog",PalPlanAcc.Value("yes",Math.Ceiling(d.CogCm*10)/10,sig)));
        break;
      case "apart":
        if(d.Apart==""||moment!="a")return;
        Append(PalJournal.New(head,"pkg",d.Apart,"include","apart"));
        break;
      case "add":
        if(d.AddBox==""||moment!="a")return;
        // Another container of the same type raises the count under filling, so the extras are not
        // dropped; any other type becomes an extra, within the cap of three.
        if(typeCombo.SelectedIndex>0&&(string)typeCombo.SelectedItem==d.AddBox
          &&countN.Value+extra.Count<3){filling=true;try{countN.Value=countN.Value+1;}finally{filling=false;}}
        else if((int)countN.Value+extra.Count<3){extra.Add(d.AddBox);ShowExtra();
          Journal("extra",string.Join(",",extra.ToArray()));}
        break;
      default:return;
    }
    Calculate();
  }
  /// <summary>
  /// Pumps the message loop so posted results can run, and reports whether the worker finished
  /// within the time.
  /// </summary>
  internal bool Wait(int ms){
    DateTime until=DateTime.UtcNow.AddMilliseconds(ms);
    while(running && DateTime.UtcNow<until){Application.DoEvents();Thread.Sleep(10);}
    Application.DoEvents();return !running;
  }
  internal void StopNow(){if(running&&ctl!=null)ctl.Stop=true;}
  /// <summary>
  /// The signature of the current plan's inputs, or null without one.
  /// </summary>
  string PlanBefore(){
    return outcome==null||outcomeUnits==null?null:PalModel.PlanSig(outcomeUnits,outcomeBoxes,true);}
  /// <summary>
  /// A container setup that is no longer valid counts as a change.
  /// </summary>
  bool PlanChanged(string before){
    if(before==null)return false;
    List<PalBox> bs=Boxes();
    return bs==null||PalModel.PlanSig(PalModel.Units(items,st),bs,true)!=before;}
  // Books the corrected list, with the plan when there is one that still matches it.
  internal PalResult Book(){
    PlanAccess.Require("imports");EmployeeAccess.Require("data.read");EmployeeAccess.Require("data.write");
    if(grid.IsCurrentCellInEditMode)grid.EndEdit();
    string before=PlanBefore();
    Reload();
    bool stale=PlanChanged(before);if(stale)Stale();
    PalList lst=PalModel.Corrected(ctx.List,items);
    Cursor=Cursors.WaitCursor;
    PalResult r;
    try{
      r=PalFlow.Run(ctx.Dir,ctx.ListPath,lst,ctx.Supplier,ctx.BookLang,
        outcome==null?null:new PalBookLoad{Outcome=outcome,Moment=moment,Acc=outcomeAcc});
    }finally{Cursor=Cursors.Default;}
    if(!r.Ok){Bad(PalFlow.Status(string.Empty,r,null));return r;}
    // Without a plan, the status says whether one has to be calculated again or has not been made
    // yet.
    Ok((outcome==null?L.T(stale?"palRecalc":"palNoPlanYet")+"  ":"")+PalFlow.Status(string.Empty,r,null));
    string err=PalFlow.Open(r.OutPath,ctx.Shot);
    if(err!=null)Bad(PalFlow.Status(string.Empty,r,err));
    return r;
  }
  // A sheet is valid or it is not written, and one without a plan is not one.
  internal PalResult Pdf(){
    PlanAccess.Require("imports");EmployeeAccess.Require("data.read");EmployeeAccess.Require("data.write");
    if(running)return null;
    if(grid.IsCurrentCellInEditMode)grid.EndEdit();
    string ui=L.Codes[L.Cur];
    string before=PlanBefore();
    Reload();
    if(PlanChanged(before))Stale();
    if(outcome==null&&lastInternal!=null){Bad(lastInternal);return null;}
    string why=PalPdf.Refusal(ui,outcome,st,moment,outcomeAcc,items);
    if(why!=null){Bad(L.F("palPdfRefused",why));return null;}
    List<string> bad=new List<string>();
    foreach(PalPlan p in outcome.Plans)bad.AddRange(PalRules.Validate(p,p.Input,st));
    // The check that every unit is placed applies only to a run that was not stopped.
    if(!outcome.Stopped)bad.AddRange(PalRules.Accounted(outcome));
    // A plan that fails the rules is dropped and reported as an internal error.
    if(bad.Count>0){outcome=null;result.Text=Internal(outcomeUnits,outcomeBoxes,null,bad);Bad(result.Text);return null;}
    Dictionary<string,string> ks=new Dictionary<string,string>();
    // Built pallets get the kind "built"; every other item passes its own kind code.
    foreach(PalItem i in items)ks[i.Key]=i.Built&&i.Kind=="pallet"?"built":i.Kind;
    PalBlInfo bl=SelectedBl;
    PalPdfJob job=new PalPdfJob{Outcome=outcome,St=st,Moment=moment,Lang=PdfLangNow,Acc=outcomeAcc,
      Supplier=ctx.Supplier,List=Path.GetFileName(ctx.ListPath),BlNo=bl==null?"":(bl.Number??""),
      Kinds=ks,
      Apart=items.Where(i=>!i.Include&&i.Apart&&i.Typed.ContainsKey("include"))
        .Select(i=>i.Typed["include"]).ToList()};
    Cursor=Cursors.WaitCursor;
    PalResult r;
    try{r=PalPdf.Write(ctx.Dir,ctx.ListPath,ctx.List.Sha256,job);}finally{Cursor=Cursors.Default;}
    if(!r.Ok){Bad(r.Text);return r;}
    Ok(r.Text);
    string err=PalPdf.Open(r.OutPath,ctx.Shot);
    if(err!=null)Bad(PalFlow.Status(string.Empty,r,err));
    return r;
  }
  // Screenshots and sample outputs of the window on demo lists.
  internal static void Shot(Form owner,string imsFolder,string file){
    string dir=Path.Combine(Dossiers.Root(imsFolder),"Demo supplier");
    string scratch=Path.Combine(imsFolder,"shot-src");
    Directory.CreateDirectory(dir);Directory.CreateDirectory(scratch);
    string list=PalTests.DemoList(Path.Combine(scratch,"PL_DEMO_2026.xlsx"));
    string blSrc=Path.Combine(scratch,"BL_DEMO.txt");
    // A bill of lading for the planner to match the demo list against.
    File.WriteAllText(blSrc,"BILL OF LADING\r\nB/L No. MEDUDE123456\r\nL/C NO. DEMO2026LC0001\r\n1 X 40'HQ\r\n27 PACKAGES\r\n",new UTF8Encoding(false));
    // A list already in the demo dossier is reused; otherwise it is added and the name returned by
    // Dossiers.Add is used.
    string dest=Path.Combine(dir,Dossiers.Contains(dir,list)?"PL_DEMO_2026.xlsx":Dossiers.Add(dir,list,"packing",""));
    if(!Dossiers.Contains(dir,blSrc))Dossiers.Add(dir,blSrc,"bl","");
    PalContext ctx=new PalContext{Dir=dir,ListPath=dest,List=PalImport.Read(dest),
      Supplier="Demo supplier",Shot=true,Font=owner.Font};
    PalWindow w=new PalWindow(ctx);
    w.StartPosition=FormStartPosition.Manual;w.Location=new Point(-4000,-4000);
    try{
    w.Show(owner);
    Action<string> png=f=>{
      Application.DoEvents();
      using(Bitmap bmp=new Bitmap(w.Width,w.Height)){
        w.DrawToBitmap(bmp,new Rectangle(0,0,w.Width,w.Height));
        bmp.Save(f,System.Drawing.Imaging.ImageFormat.Png);}
    };
    string stem=file.EndsWith(".png")?file.Substring(0,file.Length-4):file;
    Action<string> pdf=delegate(string f){
      PalResult r=w.Pdf();if(r!=null&&r.Ok)File.Copy(r.OutPath,f,true);};
    w.Calculate();w.Wait(60000);
    // Moment B first, then A with its first relaxation accepted.
    pdf(stem+"-plan-b.pdf");png(file);
    // Moment A is computed and then rerun with its first relaxation accepted.
    w.SetMoment("a");w.Calculate();w.Wait(60000);png(stem+"-a.png");w.Decide("relax");w.Wait(60000);
    pdf(stem+"-plan-a.pdf");
    png(stem+"-accepted.png");
    // Typed corrections: an added package and a changed one.
    string np=w.AddPackage();w.Edit(np,"kg","120");
    w.Edit("6","kg","830");w.Edit("6","L","1070");
    png(stem+"-edit.png");w.Close();
    }finally{w.Dispose();}
    // The carton list, packed into pallets and a container.
    string cl=PalTests.CartonList(Path.Combine(scratch,"PL_CARTONS_DEMO.xlsx"),10);
    string cd=Path.Combine(dir,Dossiers.Contains(dir,cl)?"PL_CARTONS_DEMO.xlsx":Dossiers.Add(dir,cl,"packing",""));
    PalContext c2=new PalContext{Dir=dir,ListPath=cd,List=PalImport.Read(cd),
      Supplier="Demo supplier",Shot=true,Font=owner.Font};
    string stem2=file.EndsWith(".png")?file.Substring(0,file.Length-4):file;
    PalWindow w2=new PalWindow(c2);
    w2.StartPosition=FormStartPosition.Manual;w2.Location=new Point(-4000,-4000);
    try{
    w2.Show(owner);
    // The carton list is planned into one 40HC. When pallets were built, the carton editor's
    // picture follows.
    w2.SetBoxes("40HC",1);w2.Calculate();w2.Wait(60000);
    Application.DoEvents();
    using(Bitmap bmp=new Bitmap(w2.Width,w2.Height)){
      w2.DrawToBitmap(bmp,new Rectangle(0,0,w2.Width,w2.Height));
      bmp.Save(stem2+"-cartons.png",System.Drawing.Imaging.ImageFormat.Png);}
    PalResult bk=w2.Book();
    if(bk!=null&&bk.Ok)File.Copy(bk.OutPath,stem2+"-cartons.xlsx",true);
    if(w2.BuildInfo!=null)
      PalCartonForm.Shot(owner,stem2+"-cartons-dialog.png",
        w2.Parts.Values.ToList(),new PalSettings(),w2.BuildInfo.Set);
    w2.Close();
    }finally{w2.Dispose();}
  }
}
}
