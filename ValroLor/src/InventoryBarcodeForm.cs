/*
 * Builds a print preview of Code 128 stock labels, one 70 × 35 mm page per copy of each selected
 * item, and sends the document to a printer. The constructor checks the store and item ids, then
 * wires one PrintDocument to both the preview control and the print button. Both paths run
 * PrintPage with a shared page counter that BeginPrint resets. The form listens to the static
 * PlanAccess and EmployeeAccess change events and closes itself once stock read access is gone.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
namespace ValroLor {
internal sealed class InventoryBarcodeForm:Form {
/// <summary>
/// page counts the labels rendered in the current print or preview pass, and is also the index that
/// PrintPage maps back to an item.
/// </summary>
ImsStore ims; int[] ids; PrintDocument document; PrintPreviewControl preview;
NumericUpDown copies; Button print; Label status; int page;
internal InventoryBarcodeForm(ImsStore store,int[] itemIds) {
StocktakeSessions.Require(store,false);
if(itemIds==null||itemIds.Length<1||itemIds.Length>1000)throw new ArgumentException("Select 1–1,000 items for labels.");
// Duplicates are removed, so the item count and the label total are based on distinct ids.
ims=store; ids=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(itemIds));
// The value is fetched for every id before any control is built, so an exception from any item
// stops the form from opening.
foreach(int id in ids)InventoryBarcode.Value(ims,id);
Name="inventoryBarcodeForm"; Text="Internal inventory barcode labels";ClientSize=new Size(820,600);MinimumSize=new Size(620,430);StartPosition=FormStartPosition.CenterParent;
Label guidance=new Label{Dock=DockStyle.Top,Height=56,Padding=new Padding(8),Text="70 × 35 mm labels • Code 128 • internal stock identity\r\nCheck printer paper size and actual label alignment in this preview before printing.",UseMnemonic=false};
FlowLayoutPanel actions=new FlowLayoutPanel{Name="barcodeActions",Dock=DockStyle.Bottom,AutoSize=true,WrapContents=true,Padding=new Padding(8)};
actions.Controls.Add(new Label{Text="Copies per item",AutoSize=true,Margin=new Padding(3,7,3,3)});
// The maximum keeps the total at or below 1,000 labels. For example, 30 items allow 1000/30 = 33
// copies, which is 990 labels. With 5 items, 1000/5 = 200 is capped at 100.
copies=new NumericUpDown{Name="barcodeCopies",Minimum=1,Maximum=Math.Min(100,1000/ids.Length),Value=1,Width=70};
print=new Button{Text="Print labels…",AutoSize=true};Button close=new Button{Text="Close",AutoSize=true,DialogResult=DialogResult.Cancel};
actions.Controls.AddRange(new Control[]{copies,print,close});
Button previous=new Button{Name="barcodePrevious",Text="Previous label",AutoSize=true},next=new Button{Name="barcodeNext",Text="Next label",AutoSize=true};
actions.Controls.AddRange(new Control[]{previous,next});
status=TextAccessController.Content(new Label{AutoSize=true,MaximumSize=new Size(650,0),UseMnemonic=false,Margin=new Padding(8,7,3,3)});actions.Controls.Add(status);
document=new PrintDocument{DocumentName="Internal stock labels"};
// PaperSize is measured in hundredths of an inch, so 276 × 138 is about 70 × 35 mm.
document.DefaultPageSettings.PaperSize=new PaperSize("70 x 35 mm",276,138);document.DefaultPageSettings.Margins=new Margins(0,0,0,0);
// The preview and a real print both run the same document, so the counter must restart at zero for
// each pass.
document.BeginPrint+=delegate{page=0;};
// Copies of one item are printed next to each other. With 3 copies, pages 0–2 use ids[0] and pages
// 3–5 use ids[1].
document.PrintPage+=delegate(object sender,PrintPageEventArgs e){StocktakeSessions.Require(ims,false);int perItem=(int)copies.Value;using(Bitmap image=InventoryBarcode.Label(ims,ids[page/perItem],perItem))e.Graphics.DrawImage(image,new Rectangle(0,0,276,138));page++;e.HasMorePages=page<ids.Length*perItem;};
preview=new PrintPreviewControl{Name="barcodePreview",Dock=DockStyle.Fill,AutoZoom=true,Document=document};
// StartPage is zero-based, so it is shown plus one and compared against the total number of
// labels.
Action pageStatus=delegate{int totalLabels=ids.Length*(int)copies.Value;previous.Enabled=preview.StartPage>0;next.Enabled=preview.StartPage+1<totalLabels;status.Text="Label "+(preview.StartPage+1)+" / "+totalLabels;};
previous.Click+=delegate{if(preview.StartPage>0)preview.StartPage--;pageStatus();};
next.Click+=delegate{if(preview.StartPage+1<ids.Length*(int)copies.Value)preview.StartPage++;pageStatus();};
// Changing the copy count changes the page count, so the preview is regenerated from the first
// label.
copies.ValueChanged+=delegate{preview.StartPage=0;preview.InvalidatePreview();pageStatus();};
pageStatus();
print.Click+=delegate{
// The store check runs again after the modal print dialog, because things may have changed while
// the dialog was open. Any failure appears in the status label and does not close the form.
try{StocktakeSessions.Require(ims,false);using(PrintDialog dialog=new PrintDialog{Document=document,UseEXDialog=true})if(dialog.ShowDialog(this)==DialogResult.OK){StocktakeSessions.Require(ims,false);document.Print();}}catch(Exception ex){status.Text=ex.Message;}
};
Controls.Add(preview);Controls.Add(guidance);Controls.Add(actions);CancelButton=close;
PlanAccess.Changed+=AccessChanged;EmployeeAccess.Changed+=AccessChanged;
// The access events are static, so the handlers are removed here to stop them from reaching a
// closed form.
FormClosed+=delegate{PlanAccess.Changed-=AccessChanged;EmployeeAccess.Changed-=AccessChanged;document.Dispose();};
}
void AccessChanged(object sender,EventArgs args){
if(IsDisposed)return;
// Calls from other threads are moved to the UI thread. They are dropped if the window handle does
// not exist yet.
if(InvokeRequired){if(IsHandleCreated)BeginInvoke(new Action(delegate{AccessChanged(sender,args);}));return;}
// The preview's document is detached before closing, so no further pages are rendered.
if(!PlanAccess.Has("stock")||!EmployeeAccess.Has("stock.read")){print.Enabled=false;preview.Document=null;Close();}
}
}}
