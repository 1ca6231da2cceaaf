/*
 * Draws an invoice page template scaled to fit the control and lets the user select, move and
 * resize its elements with the mouse. Painting and At use the same scale from PageArea, so hit
 * tests land on what was painted. OnMouseDown selects an element and snapshots its bounds;
 * OnMouseMove sets position or size from that snapshot plus the cursor offset until OnMouseUp.
 * SelectionChanged and GeometryChanged let the host refresh after each change.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
namespace ValroLor {
internal sealed class CompanyLayoutCanvas : Control {
 private const float Gap=10;
 public CompanyInvoiceTemplate Template; public CompanyTemplateElement Selected; public ImsStore Ims;
 public System.Collections.Generic.IDictionary<string,byte[]> Assets;
 public event EventHandler SelectionChanged,GeometryChanged;
 private PointF start; private double x,y,w,h; private bool drag,resize;
 public CompanyLayoutCanvas(){DoubleBuffered=true;ResizeRedraw=true;BackColor=Color.FromArgb(222,219,213);}
 /// <summary>
 /// Keeps a 10-pixel margin per side and the page's aspect ratio by taking the smaller scale, then
 /// centres. Example: client 620×420 and page 600×800 give f = min(1, 0.5) = 0.5, a 300×400
 /// rectangle at (160, 10).
 /// </summary>
 internal RectangleF PageArea { get { CompanyInvoiceTemplate t=Template; if(t==null||t.PageWidth<=0||t.PageHeight<=0)return RectangleF.Empty; float f=(float)Math.Min((ClientSize.Width-20)/t.PageWidth,(ClientSize.Height-20)/t.PageHeight); if(f<=0)return RectangleF.Empty; float w=(float)(t.PageWidth*f),h=(float)(t.PageHeight*f); return new RectangleF((ClientSize.Width-w)/2,(ClientSize.Height-h)/2,w,h);} }
 internal float Zoom { get { var p=PageArea; return p.IsEmpty?0:(float)(p.Width/Template.PageWidth);} }
 /// <summary>
 /// Handle sizes in template units: dividing by zoom keeps a fixed pixel size when zoomed in, and
 /// Max keeps at least 7 or 10 units when zoomed out, e.g. zoom 0.5 gives a 14-unit corner.
 /// </summary>
 private static float Corner(float zoom){return Math.Max(7,7/zoom);} private static float Grip(float zoom){return Math.Max(Gap,Gap/zoom);}
 /// <summary>
 /// After translate and scale all drawing is in template units, so pen widths are divided by k to
 /// stay 1 or 2 pixels.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);var t=Template;var page=PageArea;if(t==null||page.IsEmpty)return;float k=(float)(page.Width/t.PageWidth);e.Graphics.TranslateTransform(page.X,page.Y);e.Graphics.ScaleTransform(k,k);e.Graphics.FillRectangle(Brushes.White,0,0,(float)t.PageWidth,(float)t.PageHeight);
  using(var b=new SolidBrush(Color.FromArgb(240,237,230))) e.Graphics.FillRectangle(b,(float)t.TableX,(float)t.TableY,(float)t.TableWidth,(float)(t.TableBottom-t.TableY));
  e.Graphics.DrawRectangle(Pens.Gray,(float)t.TableX,(float)t.TableY,(float)t.TableWidth,(float)(t.TableBottom-t.TableY));
  e.Graphics.DrawString(CompanySetupText.T("layTableHint"),Font,Brushes.Gray,(float)t.TableX+5,(float)t.TableY+5);
  foreach(var x in t.Elements){var r=new RectangleF((float)x.X,(float)x.Y,(float)x.Width,(float)x.Height);Color color;try{color=ColorTranslator.FromHtml(x.Color);}catch{color=Color.Black;}
   using(var p=new Pen(x==Selected?Color.DarkGoldenrod:x.Included?Color.SteelBlue:Color.LightGray,(x==Selected?2:1)/k)){if(!x.Included)p.DashStyle=System.Drawing.Drawing2D.DashStyle.Dot;e.Graphics.DrawRectangle(p,r.X,r.Y,r.Width,r.Height);}
   // Bytes come from Assets first, else from the asset file; any failure, including an unreadable
   // image, draws the missing-logo text instead.
   if(x.Kind=="Image"){try{byte[] data;if(Assets==null||!Assets.TryGetValue(x.Asset,out data))data=File.ReadAllBytes(CompanyTemplateStore.AssetPath(Ims,t,x.Asset));
    using(MemoryStream stream=new MemoryStream(data))using(Image i=Image.FromStream(stream))e.Graphics.DrawImage(i,r);}catch{e.Graphics.DrawString(CompanySetupText.T("layLogoMissing"),Font,Brushes.Gray,r);}}
   else if(x.Kind=="Line")e.Graphics.DrawLine(Pens.Black,r.Left,r.Top,r.Right,r.Top);
   else if(x.Kind=="Text")using(var f=new Font(x.Font,(float)Math.Max(6,x.FontSize),x.Bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel))using(var b=new SolidBrush(x.Included?color:Color.Silver))e.Graphics.DrawString(x.Binding!=""?"{"+CompanyLayoutTexts.Binding(x.Binding)+"}":x.Text,f,b,r);
   // The handle is at most a third of the element's width, matching the resize zone tested in
   // OnMouseDown.
   if(x==Selected){float corner=Corner(k);float d=Math.Min(corner,r.Width/3);e.Graphics.FillRectangle(Brushes.DarkGoldenrod,r.Right-d,r.Bottom-corner,d,corner);}}
 }
 /// <summary>
 /// Inverts the paint transform; callers check PageArea first, since an empty area would divide by
 /// zero.
 /// </summary>
 private PointF At(Point p){var s=PageArea;float k=(float)(s.Width/Template.PageWidth);return new PointF((p.X-s.X)/k,(p.Y-s.Y)/k);}
 /// <summary>
 /// LastOrDefault picks the element painted on top; a click on empty page clears Selected and still
 /// raises SelectionChanged. Pressing in the bottom-right handle zone resizes, elsewhere moves.
 /// </summary>
 protected override void OnMouseDown(MouseEventArgs e){if(Template==null||PageArea.IsEmpty)return;start=At(e.Location);Selected=Template.Elements.LastOrDefault(item=>new RectangleF((float)item.X,(float)item.Y,(float)item.Width,(float)item.Height).Contains(start));if(SelectionChanged!=null)SelectionChanged(this,EventArgs.Empty);if(Selected!=null){float grip=Grip(Zoom);x=Selected.X;y=Selected.Y;w=Selected.Width;h=Selected.Height;resize=start.X>x+w-Math.Min(grip,(float)w/3)&&start.Y>y+h-grip;drag=true;Capture=true;}Invalidate();}
 /// <summary>
 /// Offsets from the press point apply to the snapshot, not per event. Moving stays inside the
 /// page; resizing keeps at least 5 by 2 units.
 /// </summary>
 protected override void OnMouseMove(MouseEventArgs e){if(!drag||Selected==null||PageArea.IsEmpty)return;var p=At(e.Location);if(resize){Selected.Width=Math.Max(5,Math.Min(Template.PageWidth-x,w+p.X-start.X));Selected.Height=Math.Max(2,Math.Min(Template.PageHeight-y,h+p.Y-start.Y));}else{Selected.X=Math.Max(0,Math.Min(Template.PageWidth-w,x+p.X-start.X));Selected.Y=Math.Max(0,Math.Min(Template.PageHeight-h,y+p.Y-start.Y));}if(GeometryChanged!=null)GeometryChanged(this,EventArgs.Empty);Invalidate();}
 protected override void OnMouseUp(MouseEventArgs e){drag=false;Capture=false;}
}
}
