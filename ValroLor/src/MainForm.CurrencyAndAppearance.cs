/*
 * Adds four features to the main form: a catalogue-source dialog for the selected finder brand, a
 * currency tab that lists sales documents and payments with their base-currency amounts, a
 * customer approval button on the sales pane, and a switch between website-style and classic
 * window appearance. All of them read the shared `ims` workspace and the permission checks
 * (`FinderReadAllowed`, `PlanAccess`, `EmployeeAccess`), so what they show follows the current
 * plan and user rights. `BuildCurrency` and `BuildDesktopAppearance` create the controls and
 * fields that the refresh and language methods use later. Those later methods return early while
 * their fields are still null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace ValroLor{
    public partial class MainForm : Form{
        /// <summary>
        /// Returns at once unless finder reading is allowed and the catalogue finder is selected.
        /// The brand flags are checked in order and the first match wins, and the last branch is
        /// the default. The first four branches return directly, so the catalogue refresh at the
        /// end runs only after the borrowed-tabs branch or the default dialog.
        /// </summary>
        void ShowFinderCatalogueTools(){
            if(!FinderReadAllowed || !CatalogueFinderSelected)return;
            // With no current session no dialog opens. The callback passed to `ObservePlanDialog`
            // closes the dialog once reading is no longer allowed or a trial catalogue is active.
            if(HyundaiSelected){EnsureFinderCatalogue();var session=CurrentHyundaiSession();if(session==null)return;using var d=new Form{Text="Hyundai · "+Cf("catalogues"),Icon=Icon,Size=new Size(1000,InvSaveLeft),MinimumSize=new Size(InvSaveLeft,460),StartPosition=FormStartPosition.CenterParent,Font=this.Font};d.Controls.Add(CreateHyundaiMachineView(session.Hyundai));ObservePlanDialog(d,()=>{if(!FinderReadAllowed||TrialCatalogue.IsActive)d.Close();});d.ShowDialog(this);return;}
            if(CaterpillarSelected){ShowCaterpillarCatalogueTools();return;}
            if(BoschSelected){ShowBoschCatalogueTools();return;}
            if(PerkinsSelected){ShowPerkinsCatalogueTools();return;}
            if(DeutzSelected){
                // The existing tab control is moved into the dialog rather than rebuilt, without
                // its search page. Its parent and selected index are saved first so the `finally`
                // block can put it back exactly.
                EnsureDeutzLoaded();var originalPanel=deutzTabs.Parent;var originalTab=deutzTabs.SelectedIndex;deutzTabs.TabPages.Remove(deutzSearchPage);
                using var d=new Form{Text="DEUTZ · "+Cf("catalogues"),Icon=Icon,Size=new Size(ReadableLegacyWidth,650),MinimumSize=new Size(InvSaveLeft,460),StartPosition=FormStartPosition.CenterParent,Font=this.Font};
                // Losing read permission while the dialog is open disables the borrowed tabs
                // instead of closing the dialog.
                d.Controls.Add(deutzTabs);deutzTabs.SelectedTab=deutzSourcesPage;ObservePlanDialog(d,()=>{if(!FinderReadAllowed){deutzTabs.Enabled=false;RefreshDeutzAccess();}else deutzTabs.Enabled=true;});
                // The `finally` block takes the tabs out of the dialog before `using` disposes it,
                // because disposing a form also disposes its child controls. It re-inserts the
                // search page at index 0 and clamps the old index to the tab count, so the main
                // panel keeps a working control even if the dialog throws.
                try{d.ShowDialog(this);}
                finally{d.Controls.Remove(deutzTabs);originalPanel.Controls.Add(deutzTabs);deutzTabs.TabPages.Insert(0,deutzSearchPage);deutzTabs.SelectedIndex=Math.Min(originalTab,deutzTabs.TabCount-1);deutzPanel.Visible=false;}
            }
            else{
            using var dialog=new Form{Text="Volvo · "+Cf("catalogues"),Icon=Icon,Size=new Size(ReadableLegacyWidth,600),MinimumSize=new Size(InvSaveLeft,420),StartPosition=FormStartPosition.CenterParent,Font=this.Font};
            // Sources are loaded once when the dialog opens, and each list row carries its source
            // object in `Tag` for the selection and open handlers.
            var sources=VolvoCatalog.Load(VolvoCatalog.DefaultDirectory,true).Sources;var list=MakeList(3,new[]{390,200,160});SetColumns(list,"colName","colBrand","dz.rights");var desc=new TextBox{Dock=DockStyle.Bottom,Height=160,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Both,WordWrap=true};
            var controls=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,WrapContents=true};var import=FinderButton("managing");import.Text=VolvoText.T("Import catalogue");var privateSource=new CheckBox{Text=Cf("privateImport"),AutoSize=true,Margin=new Padding(8,7,4,2)};var open=FinderButton("sources");open.Text=VolvoText.T("Open source");controls.Controls.AddRange(new Control[]{import,privateSource,open});
            foreach(var s in sources)list.Items.Add(new ListViewItem(new[]{s.Title,s.Publisher,s.Rights}){Tag=s});
            // The detail box is cleared rather than filled when reading is not allowed or nothing
            // is selected, so details never outlive a lost permission.
            list.SelectedIndexChanged+=(_,e)=>{if(!FinderReadAllowed||list.SelectedItems.Count==0){desc.Clear();return;}var s=(VolvoSource)list.SelectedItems[0].Tag;desc.Text=s.Title+"\r\n"+s.Publisher+" · "+s.Edition+"\r\n"+s.Url+"\r\n\r\n"+s.Scope+"\r\n"+s.Evidence;};
            // Opening the link uses the same two guards as the selection handler, checked again at
            // click time.
            open.Click+=(_,e)=>{if(FinderReadAllowed&&list.SelectedItems.Count>0)OpenDeutzUrl(((VolvoSource)list.SelectedItems[0].Tag).Url);};
            import.Click+=(_,e)=>{if(!FinderReadAllowed||!EmployeeAccess.Has("data.write")||ims==null||!ims.Loaded||ims.ReadOnly)return;using var fd=new FolderBrowserDialog{Description=Cf("chooseImport")};if(fd.ShowDialog(dialog)==DialogResult.OK){try{VolvoCatalog.Load(VolvoCatalog.DefaultDirectory).ImportBundle(fd.SelectedPath,privateSource.Checked);dialog.Close();}catch(Exception ex){desc.Text=ex.Message;}}};
            // Import is enabled only with read access, the `data.write` right and a loaded,
            // writable workspace, the same checks its click handler makes. On loss of access the
            // rows and the loaded `sources` collection are both cleared, so nothing can be shown
            // again without reopening the dialog.
            Action refresh=()=>{bool allowed=FinderReadAllowed;list.Enabled=allowed;import.Enabled=allowed&&EmployeeAccess.Has("data.write")&&ims!=null&&ims.Loaded&&!ims.ReadOnly;open.Enabled=allowed;if(!allowed){desc.Clear();list.Items.Clear();sources.Clear();}};
            // Calling `refresh` once before `ShowDialog` makes the initial enabled state match the
            // permissions, not just later changes.
            ObservePlanDialog(dialog,refresh);dialog.Controls.Add(list);dialog.Controls.Add(desc);dialog.Controls.Add(controls);refresh();dialog.ShowDialog(this);
            }
            if(FinderReadAllowed)RefreshConsistentFinderCatalogue();
        }
        #region Money and currency
        /// <summary>
        /// Builds the currency tab and also places controls on the sales and reports pages.
        /// `sValidate` and `pgRep` must already exist when this runs.
        /// </summary>
        void BuildCurrency(){
            CurrencyText.Add();pgCurrency=new TabPage{Padding=new Padding(10),Font=new Font("Tahoma",9F)};
            var actions=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,WrapContents=true,Padding=new Padding(0,0,0,6)};
            currencyBaseCode=new TextBox{Width=62,MaxLength=3,CharacterCasing=CharacterCasing.Upper,Text=CurrencyLedger.BaseCurrency(ims)};
            var baseLabel=new Label{AutoSize=true,Tag="moneyBase",Text=CurrencyText.T("moneyBase"),Padding=new Padding(0,5,4,0)};
            // Every currency button goes through this wrapper. After a successful action the view
            // refreshes, and any exception becomes a warning instead of escaping the click
            // handler.
            Func<string,Action,Button> makeButton=(key,action)=>{var b=new Button{Text=CurrencyText.T(key),Tag=key,AutoSize=true,Height=25,Margin=new Padding(5,0,0,0)};b.Click+=(s,e)=>{try{action();CurrencyRefresh();}catch(Exception x){Warn(x.Message);}};return b;};
            // The lambda reads `currencyConfirm`, which is created a few lines below. That works
            // because the lambda only runs at click time, after the build has finished.
            currencyConfirmButton=makeButton("moneyConfirm",delegate{ims.ConfirmCurrencyBaseline(currencyBaseCode.Text,currencyConfirm.Checked);RefreshClients();RefreshReports();});
            currencyDraftButton=makeButton("moneyEditDraft",CurrencyEditDraft);currencyAttachButton=makeButton("moneyAttach",CurrencyAttachLegacy);currencyRefreshButton=makeButton("moneyRefresh",CurrencyRefresh);
            actions.Controls.AddRange(new Control[]{baseLabel,currencyBaseCode,currencyConfirmButton,currencyDraftButton,currencyAttachButton,currencyRefreshButton});
            currencyConfirm=new CheckBox{Dock=DockStyle.Top,Height=48,Text=CurrencyText.T("moneyAcknowledge"),Tag="moneyAcknowledge"};
            currencyStatus=new Label{Dock=DockStyle.Top,Height=27,ForeColor=Color.Navy,Font=new Font(Font,FontStyle.Bold),UseMnemonic=false};
            currencyHelp=new Label{Dock=DockStyle.Bottom,Height=65,Text=CurrencyText.T("moneyHelp"),Tag="moneyHelp",ForeColor=Color.FromArgb(70,70,70),Padding=new Padding(0,7,0,0)};
            currencyRows=new ListView{Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,MultiSelect=false,HideSelection=false,GridLines=true,ShowItemToolTips=true};
            // Each definition is written as `key|width`. For example, `colDate|100` gives a column
            // titled by `L.T("colDate")` that is 100 pixels wide, and the key is kept in `Tag` so
            // a language change can retitle it.
            foreach(var def in new[]{"moneyRecord|150","colCustomer|180","colDate|100","moneyOriginal|140","moneyBaseAmount|155","colStatus|110","moneySource|330"}){var p=def.Split('|');currencyRows.Columns.Add(new ColumnHeader{Text=L.T(p[0]),Tag=p[0],Width=int.Parse(p[1])});}
            pgCurrency.Controls.Add(currencyRows);pgCurrency.Controls.Add(currencyStatus);pgCurrency.Controls.Add(currencyConfirm);pgCurrency.Controls.Add(actions);pgCurrency.Controls.Add(currencyHelp);mainTabs.TabPages.Add(pgCurrency);
            // A second edit-draft button with the same action is placed on the sales pane, just
            // below the validate button.
            currencySalesButton=makeButton("moneyEditDraft",CurrencyEditDraft);currencySalesButton.MinimumSize=new Size(75,25);currencySalesButton.AutoSizeMode=AutoSizeMode.GrowAndShrink;currencySalesButton.Left=8;currencySalesButton.Top=sValidate.Bottom+7;currencySalesButton.Margin=new Padding(0);sValidate.Parent.Controls.Add(currencySalesButton);
            currencyReportStatus=new Label{Dock=DockStyle.Bottom,Height=23,Padding=new Padding(8,3,0,0),Text=CurrencyLedger.DisplayCurrency(ims),ForeColor=Color.Navy,UseMnemonic=false};pgRep.Controls.Add(currencyReportStatus);
            // Entering the tab refreshes the list, except while the guided tour is switching tabs.
            mainTabs.SelectedIndexChanged+=(s,e)=>{if(!finderTourNavigating&&mainTabs.SelectedTab==pgCurrency)CurrencyRefresh();};ApplyCurrencyLanguage();CurrencyRefresh();
        }
        /// <summary>
        /// Only controls whose `Tag` is a string starting with `money` are retranslated, found by a
        /// recursive walk of the tab. This is why the build stores translation keys in `Tag`.
        /// Column headers use `L.T` instead.
        /// </summary>
        void ApplyCurrencyLanguage(){
            if(pgCurrency==null)return;pgCurrency.Text=CurrencyText.T("moneyTab");
            Action<Control> apply=null;apply=parent=>{foreach(Control c in parent.Controls){if(c.Tag is string tag&&tag.StartsWith("money"))c.Text=CurrencyText.T(tag);apply(c);}};apply(pgCurrency);
            foreach(ColumnHeader h in currencyRows.Columns)h.Text=L.T((string)h.Tag);
            if(currencySalesButton!=null)currencySalesButton.Text=CurrencyText.T("moneyEditDraft");
        }
        bool CanConfirmCurrencyBaseline()=>CurrencyConfirmation.CanReview(ims);
        /// <summary>
        /// Once the baseline is confirmed, or while a new workspace is still waiting for its
        /// company choice, the base code becomes read-only. The acknowledgment box is hidden after
        /// confirmation, and the attach button is enabled exactly when the confirm button is.
        /// </summary>
        void CurrencyRefresh(){
            if(currencyRows==null)return;bool confirmed=CurrencyLedger.Confirmed(ims),writable=ims.Loaded&&!ims.ReadOnly,choiceFirst=ims.Loaded&&ims.NewWorkspacePending;currencyStatus.Text=CurrencyLedger.DisplayCurrency(ims)+(choiceFirst?" · "+CurrencyNeedsCompanyHint():"");
            if(currencyReportStatus!=null)currencyReportStatus.Text=CurrencyLedger.DisplayCurrency(ims);currencyBaseCode.ReadOnly=confirmed||choiceFirst;currencyConfirm.Visible=!confirmed;
            currencyConfirmButton.Enabled=CanConfirmCurrencyBaseline();currencyAttachButton.Enabled=currencyConfirmButton.Enabled;currencyDraftButton.Enabled=writable&&PlanAccess.Has("sales")&&EmployeeAccess.Has("sales.write");
            currencyRows.BeginUpdate();currencyRows.Items.Clear();
            try{
                // Documents are listed newest first by date, then by number. Each row has its own
                // try, so a failing conversion shows `?` and the error text rather than stopping
                // the list. A rate above zero shows up to ten decimals (1.25 prints as `1.25`),
                // otherwise the row is labelled legacy. `Tag` holds the document number for
                // `CurrencyAttachLegacy`.
                foreach(var doc in ims.Docs.OrderByDescending(x=>x.Date).ThenByDescending(x=>x.No)){string baseAmount;string source;try{var value=CurrencyLedger.DocumentBaseNet(ims,doc);baseAmount=value.ToString("N2")+" "+CurrencyLedger.BaseCurrency(ims);source=doc.FxRate>0?doc.FxRate.ToString("0.##########")+" · "+doc.FxDate+" · "+doc.FxSource:CurrencyText.T("moneyLegacy");}catch(Exception x){baseAmount="?";source=x.Message;}var item=new ListViewItem(new[]{doc.No,doc.CustName,doc.Date,doc.Net.ToString("N2")+" "+CurrencyLedger.DocumentCurrency(ims,doc),baseAmount,L.T("st_"+doc.Status),source});item.Tag=doc.No;item.ToolTipText=source;currencyRows.Items.Add(item);}
                // Only `PAY` and `OB` entries are listed, highest `Seq` first. A payment counts as
                // voided when a `VOID` entry links to its `Seq` as invariant text (`Seq` 42
                // matches `Link` "42"). An empty currency is shown as the base currency and
                // labelled legacy. Payment rows get no `Tag`, so the attach action ignores them.
                foreach(var payment in erp.Payments.Where(x=>x.Kind=="PAY"||x.Kind=="OB").OrderByDescending(x=>x.Seq)){string baseAmount;try{var value=CurrencyLedger.PaymentBase(ims,payment);baseAmount=value.ToString("N2")+" "+CurrencyLedger.BaseCurrency(ims);}catch(Exception x){baseAmount=x.Message;}ImsCustomer customer;string name=ims.Customers.TryGetValue(payment.CustomerId,out customer)?customer.Name:"#"+payment.CustomerId;bool voided=erp.Payments.Any(x=>x.Kind=="VOID"&&x.Link==payment.Seq.ToString(CultureInfo.InvariantCulture));var item=new ListViewItem(new[]{payment.Key,name,payment.Date,payment.Amount.ToString("N2")+" "+(payment.Currency==""?CurrencyLedger.BaseCurrency(ims):payment.Currency),baseAmount,L.T(voided?"st_cancelled":"st_valid"),payment.Currency==""?CurrencyText.T("moneyLegacy"):payment.FxRate.ToString("0.##########")+" · "+payment.FxDate+" · "+payment.FxSource});item.ForeColor=voided?Color.Gray:Color.DarkSlateBlue;currencyRows.Items.Add(item);}
            }finally{currencyRows.EndUpdate();}
        }
        /// <summary>
        /// Returns the company-choice hint in five languages, picked by `ReadabilityText.P`.
        /// </summary>
        internal static string CurrencyNeedsCompanyHint()=>ReadabilityText.P("choose it in Company & workspace","à choisir dans Entreprise et espace de travail","elíjala en Empresa y espacio de trabajo","in Firma und Arbeitsbereich wählen","请在“公司与工作区”中选择");
        /// <summary>
        /// Only an unnumbered draft in a writable sales view can be edited. Otherwise this throws,
        /// and the button wrapper turns that into a warning. `ReadHeader` runs first so header
        /// edits reach `sCur` before its rate and date are read. With no stored rate, the dialog
        /// starts from a rate of 1 in the document's own currency.
        /// </summary>
        void CurrencyEditDraft(){
            if(sCur==null||sReadOnly||sCur.No!="")throw new InvalidOperationException(CurrencyText.T("moneyErrImmutable"));ReadHeader();
            var current=sCur.FxRate>0?CurrencyLedger.DocumentRate(sCur):new CurrencyRate{Currency=CurrencyLedger.DocumentCurrency(ims,sCur),BaseCurrency=CurrencyLedger.BaseCurrency(ims),Rate=1m,Date=sCur.Date,Source="same currency"};
            using var dialog=new CurrencyRateForm(current,sCur.Date,!PlanAccess.Has("multicurrency"),true,sCur.ManualStampConfirmed,sCur.Timbre,Font,ims);
            // After OK the rate is saved, the lines are redrawn and the sales tab is shown, so the
            // updated draft is visible.
            if(dialog.ShowDialog(this)==DialogResult.OK){CurrencyLedger.SetDraftRate(ims,sCur,dialog.Result,dialog.ManualStamp,dialog.Stamp);ShowLines();mainTabs.SelectedTab=pgSales;}
        }
        /// <summary>
        /// Acts only on a selected document row, since payment rows have no string `Tag`. `First`
        /// throws if no document has that number, and the wrapper reports it. The base currency
        /// comes from the text box, not from the ledger.
        /// </summary>
        void CurrencyAttachLegacy(){
            if(currencyRows.SelectedItems.Count==0||!(currencyRows.SelectedItems[0].Tag is string no))return;var doc=ims.Docs.First(x=>x.No==no);var current=new CurrencyRate{Currency=CurrencyLedger.HistoricalCurrency(doc),BaseCurrency=CurrencyLedger.Code(currencyBaseCode.Text),Rate=1m,Date=doc.Date,Source=""};
            using var dialog=new CurrencyRateForm(current,doc.Date,true,false,false,0,Font);if(dialog.ShowDialog(this)==DialogResult.OK)ims.AttachLegacyDocumentRate(no,dialog.Result);
        }
        #endregion
        #region Customer quotation requests
        /// <summary>
        /// Runs at most once: it returns when the button already exists or its host panel does not.
        /// A click uses the picked document, or the open document when the view is read-only, and
        /// checks the `quote` companion requirement before showing the form.
        /// </summary>
        void CustomerQuoteInitialize(){
            if(customerQuoteButton!=null||sRightTop==null)return;customerQuoteButton=new Button{Name="customerQuoteApproval",Text=SalesDocumentText.Get("customerApprovalLink"),AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,MinimumSize=new Size(75,28),Height=28};sRightTop.Controls.Add(customerQuoteButton);
            customerQuoteButton.Click+=(s,e)=>{var doc=PickedDoc()??(sReadOnly?sCur:null);if(doc==null)return;try{CompanionApi.Require(ims,"quote",false);using(var screen=new CustomerQuoteForm(ims,doc))screen.ShowDialog(this);}catch(Exception x){Warn(x.Message);}};
        }
        /// <summary>
        /// Places the button under the copy button and grows the host panel to fit, never shrinking
        /// it.
        /// </summary>
        void CustomerQuoteLayout(){if(customerQuoteButton==null||sCopyDocument==null)return;customerQuoteButton.Location=new Point(6,sCopyDocument.Bottom+4);sRightTop.Height=Math.Max(sRightTop.Height,customerQuoteButton.Bottom+4);}
        /// <summary>
        /// Enabled only for numbered `QUO` or `PRO` documents, with the sales plan and the
        /// `sales.read` right.
        /// </summary>
        void CustomerQuoteRefreshAction(){
            if(customerQuoteButton==null)return;customerQuoteButton.Text=SalesDocumentText.Get("customerApprovalLink");var doc=PickedDoc()??(sReadOnly?sCur:null);customerQuoteButton.Enabled=PlanAccess.Has("sales")&&EmployeeAccess.Has("sales.read")&&doc!=null&&doc.No!=""&&(doc.Type=="QUO"||doc.Type=="PRO");
        }
        #endregion
        #region Desktop appearance
        /// <summary>
        /// The header rule label is looked up by name and may be null. System preference changes
        /// arrive off the UI thread, so they are marshalled with `BeginInvoke`.
        /// `InvalidOperationException` is swallowed for a handle lost between the check and the
        /// call. `SystemEvents` is static, so the `Disposed` handler unsubscribes to stop it
        /// holding the form. The stored preference is applied with `save` false, so startup writes
        /// nothing.
        /// </summary>
        void BuildDesktopAppearance(Panel header){
            appearanceHeader=header;appearanceHeaderRule=header.Controls.OfType<Label>().FirstOrDefault(item=>item.Name=="brandHeaderRule");
            appearanceMenu=new ToolStripMenuItem{Name="appearanceMenu"};appearanceWebsite=new ToolStripMenuItem{Name="appearanceWebsite"};appearanceClassic=new ToolStripMenuItem{Name="appearanceClassic"};
            appearanceMenu.DropDownItems.AddRange(new ToolStripItem[]{appearanceWebsite,appearanceClassic});readabilityOptions.DropDownItems.Add(new ToolStripSeparator());readabilityOptions.DropDownItems.Add(appearanceMenu);
            appearanceWebsite.Click+=(s,e)=>SetDesktopAppearance(true,true);appearanceClassic.Click+=(s,e)=>SetDesktopAppearance(false,true);
            desktopAppearance=new DesktopAppearanceController(this);
            appearanceSystemPreferences=(s,e)=>{if(IsDisposed||!IsHandleCreated)return;try{BeginInvoke((Action)(()=>{if(IsDisposed)return;desktopAppearance.Refresh();ApplyDesktopAppearanceMenu();}));}catch(InvalidOperationException){}};
            Microsoft.Win32.SystemEvents.UserPreferenceChanged+=appearanceSystemPreferences;
            Disposed+=(s,e)=>{Microsoft.Win32.SystemEvents.UserPreferenceChanged-=appearanceSystemPreferences;desktopAppearance.Dispose();};
            SetDesktopAppearance(DesktopAppearancePreference.Read(),false);
        }
        /// <summary>
        /// Only menu clicks pass `save` true. If saving fails, the new appearance stays and an
        /// information box reports it.
        /// </summary>
        void SetDesktopAppearance(bool website,bool save){
            if(desktopAppearance==null||IsDisposed)return;desktopAppearance.SetEnabled(website);LayoutDesktopAppearanceHeader();ApplyDesktopAppearanceMenu();
            if(save&&!DesktopAppearancePreference.Save(website))Quiet.Box(this,PlanText("The appearance changed, but Windows could not save this preference.","L’apparence a changé, mais Windows n’a pas pu enregistrer cette préférence.","El aspecto cambió, pero Windows no pudo guardar esta preferencia.","Das Erscheinungsbild wurde geändert, aber Windows konnte die Einstellung nicht speichern.","外观已更改，但 Windows 无法保存此偏好设置。"),"Fernbrook Works",MessageBoxButtons.OK,MessageBoxIcon.Information);
        }
        /// <summary>
        /// The check marks always mirror `desktopAppearance.Enabled`, so exactly one item is
        /// checked.
        /// </summary>
        void ApplyDesktopAppearanceMenu(){
            if(appearanceMenu==null||desktopAppearance==null)return;appearanceMenu.Text=PlanText("Appearance","Apparence","Apariencia","Darstellung","外观");appearanceWebsite.Text=PlanText("Website style","Style du site","Estilo del sitio","Website-Stil","网站风格");appearanceClassic.Text=PlanText("Classic","Classique","Clásico","Klassisch","经典");appearanceWebsite.Checked=desktopAppearance.Enabled;appearanceClassic.Checked=!desktopAppearance.Enabled;LayoutDesktopAppearanceHeader();
        }
        /// <summary>
        /// Scales a size by the readability factor and never returns less than 1. For example, 8 at
        /// 1.25 gives 10, and 8 at 0.05 gives 1.
        /// </summary>
        int AppearancePixels(int value)=>Math.Max(1,(int)Math.Round(value*ReadabilityScale,MidpointRounding.AwayFromZero));
        /// <summary>
        /// The one-line width is the measured text plus 8 scaled pixels, never below a minimum that
        /// depends on the visual mode. For two lines, each break between words is tried, the wider
        /// half is kept, and the smallest such width wins. `North Field Tools` tries breaks after
        /// the first and after the second word. A single word skips the loop and returns the
        /// one-line width, and the result never exceeds it.
        /// </summary>
        int BrandNameWidth(bool twoLines){bool visual=desktopAppearance!=null&&desktopAppearance.Enabled&&!SystemInformation.HighContrast;string text=brandName.Text??"";var flags=TextFormatFlags.NoPrefix;int oneLine=Math.Max(AppearancePixels(visual?ReadableFairResults:122),TextRenderer.MeasureText(text,brandName.Font,Size.Empty,flags).Width+AppearancePixels(8));if(!twoLines)return oneLine;var words=text.Split(' ');int balanced=int.MaxValue;for(int break_=1;break_<words.Length;break_++)balanced=Math.Min(balanced,Math.Max(TextRenderer.MeasureText(string.Join(" ",words,0,break_),brandName.Font,Size.Empty,flags|TextFormatFlags.SingleLine).Width,TextRenderer.MeasureText(string.Join(" ",words,break_,words.Length-break_),brandName.Font,Size.Empty,flags|TextFormatFlags.SingleLine).Width));return balanced==int.MaxValue?oneLine:Math.Min(oneLine,balanced+AppearancePixels(8));}
        #endregion
    }
}
