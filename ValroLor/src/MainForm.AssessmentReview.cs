/*
 * Shows a modal review dialog for the current shipment's landed-cost assessment and edits a copy
 * of the shipment rather than the live object. The copy comes from a round trip through XML, and
 * each grid row keeps its Expense, ShipLine or FxRate object from that copy in Tag, so edits in a
 * cell are written onto the copied object. Whether anything can be edited is decided once, up
 * front, and an enable checkbox also controls the inputs. On save, the handler writes the control
 * values into the copy and validates them. Only if the copy's XML differs from the original XML
 * does it check the locks again, copy the fields onto the live shipment and reload the main
 * screen.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Data;
using System.Xml.XPath;
using System.Linq;
using System.Reflection;
using Microsoft.Web.WebView2.Core;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        private void ReviewAssessmentDialog() {
            // Returns before any dialog exists when there is no current shipment or landed access
            // is missing; a user who may read but not write still gets the dialog, with every
            // input disabled.
            if (lcCur == null || !PlanAccess.Has("landed") || !EmployeeAccess.Has("landed.read")) return;
            // editable needs all of these: a writable store, data.write permission, a status other
            // than "received", Version 4 or lower, and no reviewed receipt. It is captured once by
            // the handlers below, which is why the save handler runs the lock checks again itself.
            bool editable = lcStore!=null && lcStore.CanWrite && EmployeeAccess.Has("data.write") && lcCur.Status!="received" &&
                            lcCur.Version<=4 && !ReviewedReceiptExists();
            // In an editable session, pending screen edits are pushed into lcCur before the
            // snapshot on the next line is taken; HeaderChanged runs only when the screen
            // signature differs from lcScreenSig.
            if (editable) { if (ScreenSig()!=lcScreenSig) HeaderChanged(); TrackFromScreen(); }
            // originalXml is both the source of the working copy and the baseline that save
            // compares against to decide whether anything changed.
            Shipment original=lcCur; byte[] originalXml=LandedStore.ToXml(original);
            Shipment work;
            // Deserializing builds a new Shipment object graph, so changes made in the dialog land
            // on work and its child objects and reach lcCur only through the field copy at save.
            using (MemoryStream ms=new MemoryStream(originalXml)) work=(Shipment)new XmlSerializer(typeof(Shipment)).Deserialize(ms);
            using(Form dialog=new Form{Name="LandedAssessmentDialog",Text=AT("review"),StartPosition=FormStartPosition.CenterParent,ShowInTaskbar=false,
                Size=new Size(1120,710),MinimumSize=new Size(820,560),Font=new Font("Tahoma",9f),Padding=new Padding(8),MinimizeBox=false})
            {
                // Rows are hint, checkbox, tabs and footer; only the tab row is percent-sized, so
                // it alone takes up extra height.
                TableLayoutPanel shell=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4};
                shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));shell.RowStyles.Add(new RowStyle(SizeType.Percent,100f));shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                Label hint=new Label{AutoSize=true,Text=AT("hint"),MaximumSize=new Size(SalesMaxRight,0),Margin=new Padding(2,2,2,8)};
                shell.Controls.Add(hint,0,0);
                // A CalculationRevision of 2 or more starts checked and disabled, so an assessment
                // already on that revision cannot be switched off here; below 2 it starts
                // unchecked and can be ticked only when editable.
                CheckBox enable=new CheckBox{Name="assessmentEnable",AutoSize=true,Text=AT("enable"),Checked=work.CalculationRevision>=2,
                    Enabled=editable && work.CalculationRevision<2,Margin=new Padding(4,2,4,8)};shell.Controls.Add(enable,0,1);
                TabControl tabs=new TabControl{Name="assessmentTabs",Dock=DockStyle.Fill};shell.Controls.Add(tabs,0,2);
                Dictionary<string,TabPage> pages=new Dictionary<string,TabPage>();
                foreach(string key in new[]{"overview","expenses","payments","products","rates"}) { TabPage p=new TabPage(AT(key)){Name="assessment_"+key,AutoScroll=true};pages[key]=p;tabs.TabPages.Add(p); }
                // lcAssessmentTab is used once to choose the starting tab and is cleared whether
                // or not it matched a key.
                if(pages.ContainsKey(lcAssessmentTab)) tabs.SelectedTab=pages[lcAssessmentTab]; lcAssessmentTab="";
                // inputs holds only the overview and payment-summary editors that enableInputs
                // toggles; the read-only dates and the customs label are never added.
                List<Control> inputs=new List<Control>();
                TableLayoutPanel overview=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=2,RowCount=0,Padding=new Padding(8)};
                overview.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));overview.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
                pages["overview"].Controls.Add(overview);
                ComboBox supplier=new ComboBox{Name="assessmentSupplier",Width=350,DropDownStyle=ComboBoxStyle.DropDown,Text=work.Supplier};
                // The supplier list is filled on a best-effort basis: the three caught exception
                // types leave it empty, and typing still works because the style is DropDown.
                try { supplier.Items.AddRange(Dossiers.Suppliers(Dossiers.Root(ims.Folder)).Cast<object>().ToArray()); }
                catch(InvalidOperationException){} catch(IOException){} catch(UnauthorizedAccessException){}
                AField(overview,"supplier",supplier,"");inputs.Add(supplier);
                ComboBox supplierCountry=new ComboBox{Name="SupplierCountry",Width=240,DropDownStyle=ComboBoxStyle.DropDownList,DropDownWidth=320};
                // The empty first item is the only way to pick no country, since a DropDownList
                // accepts no typed text.
                supplierCountry.Items.Add("");supplierCountry.Items.AddRange(CountryItems().ToArray());SelectCountry(supplierCountry,work.SupplierCountry);
                AField(overview,"supplierCountry",supplierCountry,"");inputs.Add(supplierCountry);
                ComboBox invoiceMode=ACombo("InvoiceChargeMode",new[]{"lines_include_charges","separate_invoice_charges"},work.InvoiceChargeMode);
                AField(overview,"invoiceMode",invoiceMode,"");inputs.Add(invoiceMode);
                // A null total shows as an empty box, and save turns an empty box back into null,
                // so blank and absent are the same value.
                TextBox invoiceTotal=new TextBox{Name="SupplierInvoiceTotal",Width=180,Text=work.SupplierInvoiceTotal.HasValue?AN(work.SupplierInvoiceTotal.Value):""};
                AField(overview,"invoiceTotal",invoiceTotal,work.InvoiceCurrency);inputs.Add(invoiceTotal);
                // A negative percentage shows as blank and save stores blank as -1, so -1 is the
                // stored form of no percentage.
                TextBox recovery=new TextBox{Name="VatRecoveryPercent",Width=100,Text=work.VatRecoveryPercent>=0?AN(work.VatRecoveryPercent):""};
                AField(overview,"recovery",recovery,"%");inputs.Add(recovery);
                TextBox recoveryBasis=new TextBox{Name="VatRecoveryBasis",Width=480,Text=work.VatRecoveryBasis};AField(overview,"basis",recoveryBasis,"");inputs.Add(recoveryBasis);
                CheckBox recoveryConfirmed=new CheckBox{Name="VatRecoveryConfirmed",AutoSize=true,Text=AT("confirmed"),Checked=work.VatRecoveryConfirmed};
                AField(overview,"",recoveryConfirmed,"");inputs.Add(recoveryConfirmed);
                // Both dates are read-only and are never read back on save, so work keeps its
                // existing values unchanged.
                foreach(string[] pair in new[]{new[]{"AssessmentDate",work.AssessmentDate},new[]{"DeclarationDate",work.DeclarationDate}}) {
                    TextBox readOnlyDate = new TextBox { Name = pair[0], Width = 160, Text = pair[1], ReadOnly = true };
                    AField(overview, pair[0] == "AssessmentDate" ? "assessmentDate" : "declarationDate", readOnlyDate, "YYYY-MM-DD");
                }
                // This label is display only; procedure, rule id, edition and source are not
                // edited or written back here.
                Label customsReview=new Label{AutoSize=true,MaximumSize=new Size(InvSaveLeft,0),Text=AT(work.CustomsProcedure)+"  "+work.CustomsRuleId+"  "+work.CustomsRuleEdition+"\r\n"+work.CustomsRuleSource};
                AField(overview,"customsReview",customsReview,"");
                // The column names given here, such as treatment, estimate, decision and freight,
                // are the keys the save loop reads each row by, so a rename must be made in both
                // places.
                DataGridView expenses=AssessmentGrid("assessmentExpenses");pages["expenses"].Controls.Add(expenses);
                AColumn(expenses,"id","id",54,true);AColumn(expenses,"description","description",190,true);
                AChoices(expenses,"treatment","treatment",new[]{"","unresolved","additional","included","another_party","not_applicable"},
                    work.Expenses.Select(x=>x.Treatment),210);ACheck(expenses,"known","known");
                AColumn(expenses,"estimate","estimate",92,false);AColumn(expenses,"actual","actual",110,false);
                AColumn(expenses,"currency","currency",62,true);AChoices(expenses,"purpose","purpose",new[]{"acquisition","overhead"},
                    work.Expenses.Select(x=>x.CostPurpose),180);AChoices(expenses,"customs","customs",new[]{"auto","add","deduct","none"},
                    work.Expenses.Select(x=>x.CustomsAdjustment),185);AColumn(expenses,"decision","source",225,false);
                AChoices(expenses,"vatbase","vatbase",new[]{"","first_destination","known_onward","excluded"},
                    work.Expenses.Select(x=>x.VatBaseTreatment),190);AColumn(expenses,"vatsource","source",225,false);
                AColumn(expenses,"freight","freight",160,false);
                expenses.Columns.Add(new DataGridViewButtonColumn{Name="chooseFreight",HeaderText=AT("freight"),Text=AT("choose"),UseColumnTextForButtonValue=true,Width=80});
                foreach(var expense in work.Expenses) {
                    // The values follow the column order; the trailing chooseFreight button column
                    // gets none. The Tag holds the Expense from work, so save writes straight into
                    // it.
                    int r=expenses.Rows.Add(expense.Id,expense.Description,expense.Treatment,expense.EstimateKnown,AN(expense.Estimate),expense.Actual.HasValue?AN(expense.Actual.Value):"",expense.Currency,expense.CostPurpose,expense.CustomsAdjustment,expense.DecisionSource,expense.VatBaseTreatment,expense.VatBaseSource,expense.FreightReferenceKey);
                    expenses.Rows[r].Tag=expense;
                }
                DataGridView products=AssessmentGrid("assessmentProducts");pages["products"].Controls.Add(products);
                AColumn(products,"id","id",54,true);AColumn(products,"number","number",180,true);ACheck(products,"priceKnown","priceKnown");
                AColumn(products,"unit","unit",95,false);AColumn(products,"package","package",95,false);AColumn(products,"packages","packages",95,false);
                products.Columns.Add(new DataGridViewButtonColumn{Name="chooseUnit",HeaderText=AT("unit"),Text=AT("choose"),UseColumnTextForButtonValue=true,Width=95});
                products.Columns.Add(new DataGridViewButtonColumn{Name="choosePackage",HeaderText=AT("package"),Text=AT("choose"),UseColumnTextForButtonValue=true,Width=95});
                foreach(var line in work.Lines) {
                    // Number and name are joined into one read-only display cell; save never
                    // parses them back.
                    int r=products.Rows.Add(line.Id,line.Number+"  "+line.Name,line.UnitPriceKnown,line.QuantityUnit,line.PackageCode,AN(line.PackageCount));
                    products.Rows[r].Tag=line;
                }
                pages["products"].Controls.Add(new Label{AutoSize=true,Dock=DockStyle.Top,Text=AT("refHint"),MaximumSize=new Size(1050,0),Padding=new Padding(4)});
                // The summary sits in the auto-sized top row and the detail grid fills the
                // remaining height.
                TableLayoutPanel payments=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};
                payments.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));payments.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                payments.RowStyles.Add(new RowStyle(SizeType.Percent,100f));pages["payments"].Controls.Add(payments);
                TableLayoutPanel summary=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=2,RowCount=0,Padding=new Padding(6)};
                summary.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
                payments.Controls.Add(summary,0,0);
                ComboBox supplierStatus=ACombo("SupplierPaymentStatus",new[]{"unknown","unpaid","partial","paid","deferred"},work.SupplierPaymentStatus);
                AField(summary,"supplierPay",supplierStatus,work.InvoiceCurrency);inputs.Add(supplierStatus);
                TextBox supplierPaid=new TextBox{Name="SupplierPaidAmount",Width=160,Text=AN(work.SupplierPaidAmount)};
                AField(summary,"paid",supplierPaid,work.InvoiceCurrency);inputs.Add(supplierPaid);
                TextBox supplierSource=new TextBox{Name="SupplierPaymentSource",Width=480,Text=work.SupplierPaymentSource};
                AField(summary,"source",supplierSource,"");inputs.Add(supplierSource);
                ComboBox customsStatus=ACombo("CustomsPaymentStatus",new[]{"unknown","unpaid","partial","paid","deferred"},work.CustomsPaymentStatus);
                AField(summary,"customsPay",customsStatus,work.CustomsCurrency);inputs.Add(customsStatus);
                TextBox customsPaid=new TextBox{Name="CustomsPaidAmount",Width=160,Text=AN(work.CustomsPaidAmount)};
                AField(summary,"paid",customsPaid,work.CustomsCurrency);inputs.Add(customsPaid);
                TextBox customsSource=new TextBox{Name="CustomsPaymentSource",Width=480,Text=work.CustomsPaymentSource};
                AField(summary,"source",customsSource,"");inputs.Add(customsSource);
                TextBox due=new TextBox{Name="PaymentDueDate",Width=160,Text=work.PaymentDueDate};AField(summary,"due",due,"");inputs.Add(due);
                // This grid tags the same Expense objects as the expenses grid but edits only
                // payment status, paid amount, source and due date, so the two save loops write
                // separate fields of one object.
                DataGridView detail=AssessmentGrid("assessmentPayments");payments.Controls.Add(detail,0,1);
                AColumn(detail,"id","id",54,true);AColumn(detail,"description","description",205,true);
                AChoices(detail,"status","status",new[]{"unknown","unpaid","partial","paid","deferred"},work.Expenses.Select(x=>x.PaymentStatus),ReadableFairResults);
                AColumn(detail,"paid","paid",100,false);AColumn(detail,"currency","currency",65,true);AColumn(detail,"source","source",240,false);AColumn(detail,"due","due",ReadableFairResults,false);
                foreach(var expense in work.Expenses) {
                    int r=detail.Rows.Add(expense.Id,expense.Description,expense.PaymentStatus,AN(expense.PaidAmount),expense.Currency,expense.PaymentSource,expense.PaymentDueDate);
                    detail.Rows[r].Tag=expense;
                }
                DataGridView rates=AssessmentGrid("assessmentRates");pages["rates"].Controls.Add(rates);
                AColumn(rates,"id","id",ReadableFairResults,true);AColumn(rates,"pair","pair",220,true);AColumn(rates,"rate","rate",180,false);
                AColumn(rates,"date","date",145,false);AColumn(rates,"source","source",ContactListLimit,false);
                // Null rates add no row. The id records each row's origin, e.g. an expense with Id
                // 7 gets "expense:7" and the third official rate "official:2". The pair text is
                // display only, e.g. From EUR and To USD shows "1 EUR → USD".
                Action<string,FxRate> addRate=delegate(string id,FxRate rate) {
                    if(rate==null) return;
                    int r=rates.Rows.Add(id,"1 "+rate.From+" → "+rate.To,AN(rate.Rate),rate.Date,rate.Source);
                    rates.Rows[r].Tag=rate;
                };
                addRate("invoice",work.InvoiceFx);addRate("customs",work.CustomsFx);
                foreach(var expense in work.Expenses) addRate("expense:"+expense.Id,expense.Fx);
                for(int i=0;i<work.CustomsRates.Count;i++) addRate("official:"+i,work.CustomsRates[i]);
                DataGridView[] grids=new[]{expenses,products,detail,rates};
                // Inputs are live only when editable and the checkbox are both true; otherwise
                // every collected input is disabled and all four grids become read-only. The call
                // right after the subscription sets the starting state.
                Action enableInputs=delegate {
                    bool enabled=editable && enable.Checked;
                    foreach(Control c in inputs) c.Enabled=enabled;
                    foreach(DataGridView grid in grids) grid.ReadOnly=!enabled;
                };
                enable.CheckedChanged+=delegate{enableInputs();};enableInputs();
                expenses.CellContentClick+=delegate(object s,DataGridViewCellEventArgs e) {
                    // Ignores header clicks, other columns and clicks while locked; a null pick
                    // means the chooser was cancelled.
                    if(e.RowIndex<0 || expenses.Columns[e.ColumnIndex].Name!="chooseFreight" || !editable || !enable.Checked) return;
                    object pick=PickAssessmentReference("freight",AC(expenses.Rows[e.RowIndex],"freight"));
                    if(pick==null) return;
                    FreightChargeReference charge=(FreightChargeReference)pick;
                    Expense expense=(Expense)expenses.Rows[e.RowIndex].Tag;
                    // The pick is written onto the Expense and the cell together, so at save the
                    // cell key equals FreightReferenceKey and the save loop keeps the code, mode,
                    // source and edition chosen here.
                    expense.FreightReferenceKey=charge.Key;expense.FreightReferenceCode=charge.Code;expense.FreightMode=charge.Mode;
                    expense.FreightReferenceSource=charge.Source;expense.FreightReferenceEdition=charge.Edition;
                    expenses.Rows[e.RowIndex].Cells["freight"].Value=charge.Key;
                };
                products.CellContentClick+=delegate(object s,DataGridViewCellEventArgs e) {
                    // Same guard as the freight chooser; the empty string means no current value
                    // is passed for units or packages.
                    if(e.RowIndex<0 || !editable || !enable.Checked) return;
                    string name=products.Columns[e.ColumnIndex].Name;
                    if(name!="chooseUnit" && name!="choosePackage") return;
                    ShipLine line=(ShipLine)products.Rows[e.RowIndex].Tag;
                    object pick=PickAssessmentReference(name=="chooseUnit"?"unit":"package","");
                    if(pick==null) return;
                    if(name=="chooseUnit") {
                        // Setting the Code on the line and in the cell together makes the save
                        // loop see no change and keep this Source and Edition.
                        UnitReference unit=(UnitReference)pick;line.QuantityUnit=unit.Code;line.UnitSource=unit.Source;line.UnitEdition=unit.Edition;
                        products.Rows[e.RowIndex].Cells["unit"].Value=unit.Code;
                    } else {
                        PackageReference package=(PackageReference)pick;line.PackageCode=package.Code;line.PackageSource=package.Source;line.PackageEdition=package.Edition;
                        products.Rows[e.RowIndex].Cells["package"].Value=package.Code;
                    }
                };
                TableLayoutPanel footer=new TableLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,ColumnCount=2};
                footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                // Save failures are shown in this label, and the dialog stays open.
                Label error=TextAccessController.Content<Label>(new Label{Name="assessmentError",AutoSize=true,ForeColor=Color.Firebrick,MaximumSize=new Size(800,0)});
                footer.Controls.Add(error,0,0);
                FlowLayoutPanel actions=new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=false,FlowDirection=FlowDirection.RightToLeft,Dock=DockStyle.Fill,Margin=new Padding(0)};
                // Cancel carries DialogResult.Cancel and is also the dialog's CancelButton, so
                // Escape closes without saving. Save has no DialogResult, so the dialog closes
                // only when the handler closes it.
                Button cancel=new Button{Text=RouteText.T(editable?"cancel":"close"),AutoSize=true,DialogResult=DialogResult.Cancel};
                Button applyButton=new Button{Name="assessmentApply",Text=RouteText.T("save"),AutoSize=true,Enabled=editable};
                actions.Controls.Add(cancel);actions.Controls.Add(applyButton);
                footer.Controls.Add(actions,1,0);shell.Controls.Add(footer,0,3);
                dialog.Controls.Add(shell);dialog.CancelButton=cancel;
                applyButton.Click+=delegate {
                    if(!editable) return;
                    // A never-enabled assessment (original revision below 2, box still unchecked)
                    // closes with OK and writes nothing.
                    if(!enable.Checked && original.CalculationRevision<2) {
                        dialog.DialogResult=DialogResult.OK;
                        dialog.Close();
                        return;
                    }
                    try {
                        RequireLandedWrite();
                        // The dialog must still belong to the same live shipment, not yet received
                        // or covered by a reviewed receipt; otherwise the receiptLocked text
                        // appears in the error label.
                        if(!ReferenceEquals(lcCur,original) || lcCur.Status=="received" || ReviewedReceiptExists()) throw new InvalidOperationException(AT("receiptLocked"));
                        string blocked=lcStore==null?L.T("imsNotLoaded"):lcStore.WriteProblem();
                        if(blocked!=null) throw new InvalidOperationException(blocked);
                        // Commits any cell still in edit so the loops below read its final value.
                        foreach(DataGridView grid in grids) grid.EndEdit();
                        // Setting revision 2 here means the next opening starts checked and
                        // locked; it also makes the XML differ from a revision-1 original, so
                        // enabling alone counts as a change.
                        work.CalculationRevision=2;
                        work.Supplier=supplier.Text.Trim();
                        work.SupplierCountry=CountryOf(supplierCountry)??"";
                        work.InvoiceChargeMode=AValue(invoiceMode);
                        work.SupplierInvoiceTotal=invoiceTotal.Text.Trim()==""?(decimal?)null:AD(invoiceTotal.Text);
                        if(work.SupplierInvoiceTotal.HasValue) APositive(work.SupplierInvoiceTotal.Value);
                        work.VatRecoveryConfirmed=recoveryConfirmed.Checked;
                        // Rules: a blank box becomes -1; otherwise the value must be 0 to 100, so
                        // a typed -1 or -0.5 is rejected. When confirmed, both a percentage and a
                        // non-empty basis are required, e.g. confirmed with 20 and no basis
                        // throws.
                        work.VatRecoveryPercent=recovery.Text.Trim()==""?-1m:AD(recovery.Text);
                        work.VatRecoveryBasis=recoveryBasis.Text.Trim();
                        if(work.VatRecoveryPercent<-1m || work.VatRecoveryPercent>100m ||
                           (work.VatRecoveryPercent<0 && recovery.Text.Trim()!="") ||
                           (work.VatRecoveryConfirmed && (work.VatRecoveryPercent<0 || work.VatRecoveryBasis==""))) throw new FormatException(AT("percentError"));
                        work.SupplierPaymentStatus=AValue(supplierStatus);work.SupplierPaidAmount=AZ(supplierPaid.Text);APositive(work.SupplierPaidAmount);
                        work.SupplierPaymentSource=supplierSource.Text.Trim();work.CustomsPaymentStatus=AValue(customsStatus);
                        work.CustomsPaidAmount=AZ(customsPaid.Text);APositive(work.CustomsPaidAmount);work.CustomsPaymentSource=customsSource.Text.Trim();
                        work.PaymentDueDate=due.Text.Trim();ADate(work.PaymentDueDate);
                        foreach(DataGridViewRow row in expenses.Rows) {
                            Expense expense=(Expense)row.Tag;string oldTreatment=expense.Treatment;
                            string treatment=AC(row,"treatment");
                            // InSupplierInvoice changes only when the treatment changes to
                            // included (true) or additional (false); e.g. unresolved to additional
                            // sets false, and any other change leaves it as it was.
                            if(treatment!=oldTreatment && (treatment=="included" || treatment=="additional")) expense.InSupplierInvoice=treatment=="included";
                            expense.Treatment=treatment;expense.EstimateKnown=AB(row,"known");
                            expense.Estimate=AZ(AC(row,"estimate"));expense.Actual=AC(row,"actual").Trim()==""?(decimal?)null:AD(AC(row,"actual"));
                            APositive(expense.Estimate);if(expense.Actual.HasValue) APositive(expense.Actual.Value);
                            expense.CostPurpose=AC(row,"purpose");expense.CustomsAdjustment=AC(row,"customs");
                            expense.DecisionSource=AC(row,"decision").Trim();expense.VatBaseTreatment=AC(row,"vatbase");
                            expense.VatBaseSource=AC(row,"vatsource").Trim();
                            // A customs adjustment of add, deduct or none, or a VAT base of
                            // first_destination, known_onward or excluded, needs a non-empty
                            // source; auto or blank needs none. The message names the expense.
                            if((new[]{"add","deduct","none"}.Contains(expense.CustomsAdjustment) && expense.DecisionSource=="") ||
                               (new[]{"first_destination","known_onward","excluded"}.Contains(expense.VatBaseTreatment) && expense.VatBaseSource==""))
                                throw new FormatException(AT("decisionError")+" "+expense.Description);
                            string chargeKey=AC(row,"freight").Trim();
                            // A typed key that differs is looked up; an unknown key is kept, and
                            // code, mode, source and edition become empty strings.
                            if(chargeKey!=expense.FreightReferenceKey) {
                                FreightChargeReference charge=ReferenceCatalog.FindCharge(chargeKey);
                                expense.FreightReferenceKey=chargeKey;expense.FreightReferenceCode=charge==null?"":charge.Code;
                                expense.FreightMode=charge==null?"":charge.Mode;expense.FreightReferenceSource=charge==null?"":charge.Source;
                                expense.FreightReferenceEdition=charge==null?"":charge.Edition;
                            }
                        }
                        foreach(DataGridViewRow row in products.Rows) {
                            // As with freight, unit and package codes are looked up only when they
                            // differ from the line, and unknown codes clear their source and
                            // edition.
                            ShipLine line=(ShipLine)row.Tag;line.UnitPriceKnown=AB(row,"priceKnown");line.PackageCount=AZ(AC(row,"packages"));APositive(line.PackageCount);
                            string unitCode=AC(row,"unit").Trim(),packageCode=AC(row,"package").Trim();
                            if(unitCode!=line.QuantityUnit) { UnitReference unit=ReferenceCatalog.FindUnit(unitCode);line.QuantityUnit=unitCode;line.UnitSource=unit==null?"":unit.Source;line.UnitEdition=unit==null?"":unit.Edition; }
                            if(packageCode!=line.PackageCode) { PackageReference package=ReferenceCatalog.FindPackage(packageCode);line.PackageCode=packageCode;line.PackageSource=package==null?"":package.Source;line.PackageEdition=package==null?"":package.Edition; }
                        }
                        foreach(DataGridViewRow row in detail.Rows) {
                            Expense expense=(Expense)row.Tag;expense.PaymentStatus=AC(row,"status");expense.PaidAmount=AZ(AC(row,"paid"));APositive(expense.PaidAmount);
                            expense.PaymentSource=AC(row,"source").Trim();expense.PaymentDueDate=AC(row,"due").Trim();ADate(expense.PaymentDueDate);
                        }
                        // Tags hold the FxRate objects from work, so these writes change work's
                        // invoice, customs, expense and official rates.
                        foreach(DataGridViewRow row in rates.Rows) {
                            FxRate rate=(FxRate)row.Tag;rate.Rate=AZ(AC(row,"rate"));APositive(rate.Rate);rate.Date=AC(row,"date").Trim();ADate(rate.Date);
                            rate.Source=AC(row,"source").Trim();
                        }
                        // Byte-for-byte equal XML means nothing changed: the dialog closes with OK
                        // and does not write.
                        if(LandedStore.ToXml(work).SequenceEqual(originalXml)) {
                            dialog.DialogResult=DialogResult.OK;
                            dialog.Close();
                            return;
                        }
                        // The same lock and write-problem checks run again right before the live
                        // shipment is changed.
                        RequireLandedWrite();
                        if(!ReferenceEquals(lcCur,original) || lcCur.Status=="received" || ReviewedReceiptExists()) throw new InvalidOperationException(AT("receiptLocked"));
                        blocked=lcStore.WriteProblem();if(blocked!=null) throw new InvalidOperationException(blocked);
                        // A changed assessment never stays final; it goes back to draft.
                        if(work.Status=="final") work.Status="draft";
                        // Copies each public field that GetFields returns from work onto original,
                        // so lcCur keeps its identity and takes the new values and child objects;
                        // properties are not copied by this loop.
                        foreach(FieldInfo field in typeof(Shipment).GetFields()) field.SetValue(original,field.GetValue(work));
                        LoadShipmentIntoScreen();dialog.DialogResult=DialogResult.OK;dialog.Close();
                    } catch(Exception ex) {
                        // Only the listed exception types become a message in the label; any other
                        // exception is rethrown.
                        if(!(ex is FormatException || ex is ArgumentException || ex is OverflowException || ex is UnauthorizedAccessException || ex is InvalidOperationException)) throw;
                        error.Text=AT("invalid")+ex.Message;
                    }
                };
                // The hint wraps at the shell width with a floor of 500; the error label wraps in
                // the space left of the buttons.
                shell.SizeChanged+=delegate {hint.MaximumSize=new Size(Math.Max(500,shell.ClientSize.Width-8),0);error.MaximumSize=new Size(Math.Max(ContactListLimit,shell.ClientSize.Width-actions.Width-20),0);};
                // The three selections are set again after the dialog is shown, with null mapped
                // to an empty string.
                dialog.Shown+=delegate{ invoiceMode.SelectedValue=work.InvoiceChargeMode??"";supplierStatus.SelectedValue=work.SupplierPaymentStatus??"";customsStatus.SelectedValue=work.CustomsPaymentStatus??""; };
                dialog.ShowDialog(this);
            }
            // Runs after any close: cancel, an unchanged save or a real save.
            RefreshAssessmentUi();
        }
    }
}
