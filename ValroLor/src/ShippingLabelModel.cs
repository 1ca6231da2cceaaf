/*
 * Builds and checks a 100 by 150 mm shipping label, renders it as a bitmap, and works out where to
 * place it on a printed page. Field values are set directly on an instance. Render first calls
 * Validate, then draws the headings and fields in a 1000 by 1500 logical layout, and stamps a QR
 * or Code128 symbol from Symbol near the bottom. PrintTarget scans the finished bitmap for inked
 * pixels and positions the label within the printer's printable area. Any field text that cannot
 * fit its box fails the render rather than being cut off.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ValroLor
{
    sealed class ShippingLabelModel
    {
        internal const int SenderAddressLines=3, RecipientAddressLines=5;
        internal static readonly string[] Languages=new[]{"EN","FR","ES","DE","ZH"};
        /// <summary>
        /// One row per entry of Languages, in the same order. Column positions are fixed: 0 is the
        /// title, 1 is from, 2 is to, and so on up to 12 for the note, so every row must keep all
        /// thirteen entries in this order.
        /// </summary>
        static readonly string[][] Headings=new[]{
            new[]{"SHIPPING LABEL","FROM","TO","ITEM","REFERENCE","BRAND","QUANTITY","CARTON","DOCUMENT","INTERNAL STOCK ID","PHONE","WEIGHT","NOTE"},
            new[]{"ÉTIQUETTE D'EXPÉDITION","EXPÉDITEUR","DESTINATAIRE","ARTICLE","RÉFÉRENCE","MARQUE","QUANTITÉ","COLIS","DOCUMENT","IDENTIFIANT STOCK INTERNE","TÉL.","POIDS","NOTE"},
            new[]{"ETIQUETA DE ENVÍO","REMITENTE","DESTINATARIO","ARTÍCULO","REFERENCIA","MARCA","CANTIDAD","CAJA","DOCUMENTO","ID DE STOCK INTERNO","TEL.","PESO","NOTA"},
            new[]{"VERSANDETIKETT","ABSENDER","EMPFÄNGER","ARTIKEL","REFERENZ","MARKE","MENGE","KARTON","DOKUMENT","INTERNE BESTANDS-ID","TEL.","GEWICHT","HINWEIS"},
            new[]{"发货标签","发货人","收货人","品名","参考编号","品牌","数量","箱号","单据","内部库存编号","电话","重量","备注"}};
        internal string Language="EN", SenderCompany="", SenderAddress="", SenderPhone="";
        internal string RecipientCompany="", RecipientAddress="", RecipientPhone="", ItemName="", Reference="";
        internal string Brand="", Document="", Weight="", Note="", Code="", Format="QR";
        internal decimal Quantity=1;
        internal int Carton=1, Cartons=1, Copies=1;
        /// <summary>
        /// Resolves the current Language to a row of Headings. An unknown code throws, which is why
        /// Validate calls this first.
        /// </summary>
        internal string Heading(int index){
            int language=Array.IndexOf(Languages,Language);
            if(language<0)throw new ArgumentException("Choose EN, FR, ES, DE or ZH.");
            return Headings[language][index];
        }
        static bool Blank(string value){return value==null || value.Trim().Length==0;}
        internal static string OneLine(string value){
            return new string((value ?? "").Select(c=>char.IsControl(c)?' ':c).ToArray()).Trim();
        }
        /// <summary>
        /// If the text already has no more than the given number of raw lines, including blank
        /// ones, it is returned unchanged. Otherwise lines are trimmed and blanks dropped. If too
        /// many remain, the tail is merged into the last kept line. For example, with lines=3,
        /// "A\nB\nC\nD" becomes "A\nB\nC, D", and trailing commas or semicolons are stripped before
        /// joining.
        /// </summary>
        internal static string AtMostLines(string value,int lines){
            string text=value ?? "";
            if(text.Replace("\r\n","\n").Split(new[]{'\n','\r'}).Length<=lines)return text;
            string[] source=text.Replace("\r\n","\n").Split(new[]{'\n','\r'});
            var kept=source.Select(l=>l.Trim()).Where(l=>l.Length>0).ToList();
            if(kept.Count>lines){
                string overflow=string.Join(", ",kept.Skip(lines-1).Select(l=>l.TrimEnd(',',';',' ')).Where(l=>l.Length>0).ToArray());
                kept=kept.Take(lines-1).ToList();kept.Add(overflow);
            }
            return string.Join("\n",kept.ToArray());
        }
        /// <summary>
        /// Null is reported as bad characters. Length is checked before characters. CR and LF are
        /// allowed only for multiline fields, and any other control character is rejected.
        /// </summary>
        static void Text(string value,int maximum,bool multiline,string field){
            if(value==null)throw new ArgumentException(ShippingLabelText.F("badChars",ShippingLabelText.Field(field)));
            if(value.Length>maximum)throw new ArgumentException(ShippingLabelText.F("tooLong",ShippingLabelText.Field(field),maximum));
            if(value.Any(c=>char.IsControl(c) && (!multiline || (c!='\r' && c!='\n'))))
                throw new ArgumentException(ShippingLabelText.F(multiline ? "badChars" : "oneLine",ShippingLabelText.Field(field)));
        }
        /// <summary>
        /// An empty or whitespace weight counts as valid because the weight is optional. Otherwise
        /// the value allows up to six integer digits and up to three decimals, with either '.' or
        /// ',' as the separator, and must be positive. "2,5" passes as 2.5, while "0", "1.2345" and
        /// "-1" fail.
        /// </summary>
        internal static bool WeightAccepted(string text){
            if(text==null)return false;
            string value=text.Trim();
            if(value.Length==0)return true;
            decimal number;
            return Regex.IsMatch(value,"\\A[0-9]{1,6}(?:[.,][0-9]{1,3})?\\z") &&
                decimal.TryParse(value.Replace(',', '.'),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out number) && number>0;
        }
        /// <summary>
        /// Reformats a parseable weight through StocktakeSessions.Decimal after normalising ',' to
        /// '.'. Text that does not parse is printed as given after trimming.
        /// </summary>
        internal static string PrintedWeight(string text){
            string value=(text ?? "").Trim();decimal number;
            return decimal.TryParse(value.Replace(',', '.'),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out number)
                ? StocktakeSessions.Decimal(number) : value;
        }
        /// <summary>
        /// Weight is appended only when it is not blank. For example, Quantity 2, Carton 1 and
        /// Cartons 3 give "QUANTITY: 2   CARTON: 1 / 3" in English.
        /// </summary>
        internal string QuantityLine(){
            return Heading(6)+": "+StocktakeSessions.Decimal(Quantity)+"   "+Heading(7)+": "+Carton+" / "+Cartons+
                (Blank(Weight)?"":"   "+Heading(11)+": "+PrintedWeight(Weight)+" kg");
        }
        internal void Validate(){
            Heading(0);
            Text(SenderCompany,160,false,"SenderCompany");Text(SenderAddress,500,true,"SenderAddress");Text(SenderPhone,40,false,"SenderPhone");
            Text(RecipientCompany,160,false,"RecipientCompany");Text(RecipientAddress,500,true,"RecipientAddress");Text(RecipientPhone,40,false,"RecipientPhone");
            Text(ItemName,320,true,"ItemName");Text(Reference,160,false,"Reference");Text(Brand,80,false,"Brand");
            Text(Document,120,false,"Document");Text(Note,50,false,"Note");
            // Quantity must lie in the range greater than 0 and less than 10^12, with at most six
            // decimal places.
            if(Quantity<=0 || Quantity>=1000000000000m || decimal.Round(Quantity,6)!=Quantity)throw new ArgumentException(ShippingLabelText.T("badQuantity"));
            if(Carton<1 || Cartons<1 || Carton>Cartons || Cartons>9999)throw new ArgumentException(ShippingLabelText.T("badCarton"));
            if(Copies<1 || Copies>100)throw new ArgumentException(ShippingLabelText.T("badCopies"));
            if(!WeightAccepted(Weight))throw new ArgumentException(ShippingLabelText.T("badWeight"));
            // The code must be exactly 28 ASCII digits. Symbol repeats this check because it can
            // be called without Validate.
            if(Code==null || Code.Length!=28 || Code.Any(c=>c<'0' || c>'9'))
                throw new ArgumentException("A shipping label needs a valid internal inventory code.");
            if(Format!="QR" && Format!="Code128") throw new ArgumentException("Choose QR or Code128.");
        }
        internal static Bitmap Symbol(string code,string format,int dpi){
            if(dpi<96 || dpi>600) throw new ArgumentException("Use a resolution between 96 and 600 DPI.");
            if(code==null || code.Length!=28 || code.Any(c=>c<'0' || c>'9'))
                throw new ArgumentException("Use the internal 28 digit stock code.");
            if(format=="QR") return ValroLor.ShippingQrEncoder.Render(code,dpi);
            if(format!="Code128") throw new ArgumentException("Choose QR or Code128.");
            // Each narrow module is at least 0.25 mm wide. At 300 dpi, 300*0.25/25.4 is about
            // 2.95, which rounds up to 3 dots. The module count starts at 20 and then adds every
            // digit width from the pattern of each encoded value.
            int moduleDots=Math.Max(1,(int)Math.Ceiling(dpi*0.25/25.4)),modules=20;
            foreach(int value in InventoryBarcode.Encode(code))
                foreach(char width in InventoryBarcode.Patterns[value]) modules+=width-'0';
            // The bar height is 15 mm in dots but never less than 40. At 300 dpi that is
            // round(177.17) = 177.
            var image=new Bitmap(modules*moduleDots,Math.Max(40,(int)Math.Round(15m*dpi/25.4m)));
            image.SetResolution(dpi,dpi);
            using(Graphics g=Graphics.FromImage(image)){
                g.Clear(Color.White);
                InventoryBarcode.Draw(g,code,0,0,moduleDots,image.Height);
            }
            return image;
        }
        internal Bitmap Render(int dpi){
            Validate();
            if(dpi<96 || dpi>600) throw new ArgumentException("Use a resolution between 96 and 600 DPI.");
            // A 100 by 150 mm page in dots. At 300 dpi this gives 1181 by 1772 pixels.
            int width=(int)Math.Round(100m*dpi/25.4m),height=(int)Math.Round(150m*dpi/25.4m);
            var image=new Bitmap(width,height);
            image.SetResolution(dpi,dpi);
            try{
                using(Graphics g=Graphics.FromImage(image)){
                    g.Clear(Color.White);
                    // From here on, all text boxes use a fixed 1000 by 1500 coordinate space, so
                    // the layout below is independent of dpi.
                    g.ScaleTransform(width/1000f,height/1500f);
                    g.SmoothingMode=SmoothingMode.None;g.InterpolationMode=InterpolationMode.NearestNeighbor;g.PixelOffsetMode=PixelOffsetMode.Half;
                    DrawFit(g,Heading(0),new RectangleF(40,20,920,52),34,true,"Title");
                    DrawFit(g,Heading(1),new RectangleF(40,78,920,34),24,true,"Title");
                    DrawFit(g,SenderCompany,new RectangleF(40,112,920,42),30,true,"SenderCompany");
                    DrawFit(g,SenderAddress,new RectangleF(40,156,920,106),28,false,"SenderAddress");
                    if(!Blank(SenderPhone))DrawFit(g,Heading(10)+": "+SenderPhone.Trim(),new RectangleF(40,264,920,36),26,false,"SenderPhone");
                    g.DrawLine(Pens.Black,40,308,960,308);
                    DrawFit(g,Heading(2),new RectangleF(40,318,920,36),26,true,"Title");
                    DrawFit(g,RecipientCompany,new RectangleF(40,356,920,62),46,true,"RecipientCompany");
                    DrawFit(g,RecipientAddress,new RectangleF(40,422,920,176),38,false,"RecipientAddress");
                    if(!Blank(RecipientPhone))DrawFit(g,Heading(10)+": "+RecipientPhone.Trim(),new RectangleF(40,602,920,46),34,true,"RecipientPhone");
                    g.DrawLine(Pens.Black,40,655,960,655);
                    DrawFit(g,Heading(3)+": "+ItemName,new RectangleF(40,674,920,125),34,true,"ItemName");
                    DrawFit(g,Heading(4)+": "+Reference,new RectangleF(40,810,920,85),34,false,"Reference");
                    if(!Blank(Brand))DrawFit(g,Heading(5)+": "+Brand,new RectangleF(40,905,920,50),32,false,"Brand");
                    DrawFit(g,QuantityLine(),new RectangleF(40,967,920,70),32,true,"Quantity");
                    // When both a document and a note are present, they share the band from 1044
                    // in two shorter boxes. When only one is present, it gets a single taller
                    // 80-unit box.
                    bool document=!Blank(Document),note=!Blank(Note);
                    if(document && note){DrawFit(g,Heading(8)+": "+Document,new RectangleF(40,1044,920,38),28,false,"Document");
                        DrawFit(g,Heading(12)+": "+Note,new RectangleF(40,1084,920,44),30,true,"Note");}
                    else if(document)DrawFit(g,Heading(8)+": "+Document,new RectangleF(40,1044,920,80),30,false,"Document");
                    else if(note)DrawFit(g,Heading(12)+": "+Note,new RectangleF(40,1044,920,80),30,true,"Note");
                    DrawFit(g,Heading(9),new RectangleF(40,1135,920,35),25,true,"Title");
                }
                // The symbol is drawn in unscaled pixels on a fresh Graphics, so the earlier scale
                // transform does not stretch it. It starts at 1180/1500 of the height and must end
                // above the bottom 65/1500 strip. That strip holds the code digits in 7 pt Arial.
                using(Bitmap symbol=Symbol(Code,Format,dpi))
                using(Graphics g=Graphics.FromImage(image)){
                    int x=(width-symbol.Width)/2,y=(int)Math.Round(height*1180m/1500m);
                    if(x<0 || y+symbol.Height>height-(int)Math.Round(height*65m/1500m))
                        throw new InvalidOperationException("The selected code does not fit this label at the selected resolution.");
                    g.DrawImageUnscaled(symbol,x,y);
                    using(StringFormat center=new StringFormat{Alignment=StringAlignment.Center})
                    using(Font code=new Font("Arial",7f,FontStyle.Regular,GraphicsUnit.Point))
                        g.DrawString(Code,code,Brushes.Black,new RectangleF(0,height-height*48f/1500f,width,height*43f/1500f),center);
                }
                return image;
            }catch{image.Dispose();throw;}
        }
        /// <summary>
        /// 393.7008 by 590.5512 is 100 by 150 mm in hundredths of an inch, the unit of
        /// System.Drawing page bounds. The page must be at least that size, less a 0.5 tolerance.
        /// The printable area must be finite and positive, and it is clipped to the page.
        /// </summary>
        internal static RectangleF PrintTarget(Bitmap image,Rectangle pageBounds,RectangleF printableArea){
            if(image==null || pageBounds.Width<393.2008f || pageBounds.Height<590.0512f ||
                float.IsNaN(printableArea.X) || float.IsNaN(printableArea.Y) || float.IsNaN(printableArea.Width) || float.IsNaN(printableArea.Height) ||
                float.IsInfinity(printableArea.X) || float.IsInfinity(printableArea.Y) || float.IsInfinity(printableArea.Width) || float.IsInfinity(printableArea.Height) ||
                printableArea.Width<=0 || printableArea.Height<=0) throw new InvalidOperationException(ShippingLabelText.T("paperSmall"));
            printableArea=RectangleF.Intersect(printableArea,pageBounds);
            // Finds the bounding box of every pixel whose RGB is not pure white, with alpha
            // ignored by the 0xFFFFFF mask. The box starts inverted so that a page with no ink
            // leaves right<left.
            int left=image.Width,top=image.Height,right=-1,bottom=-1;
            int[] row=new int[image.Width];
            BitmapData data=image.LockBits(new Rectangle(0,0,image.Width,image.Height),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);
            try{
                for(int y=0;y<image.Height;y++){
                    // Each row is copied separately using Stride, because rows can be padded
                    // beyond Width*4 bytes. Each int holds one 32bpp ARGB pixel.
                    Marshal.Copy(new IntPtr(data.Scan0.ToInt64()+(long)y*data.Stride),row,0,row.Length);
                    for(int x=0;x<row.Length;x++)if((row[x] & 0xFFFFFF)!=0xFFFFFF){
                        left=Math.Min(left,x);right=Math.Max(right,x);top=Math.Min(top,y);bottom=Math.Max(bottom,y);
                    }
                }
            }finally{image.UnlockBits(data);}
            if(right<left || bottom<top) throw new InvalidOperationException("The shipping label is empty.");
            // Converts the inked pixel box to page units using the same 393.7008 by 590.5512 scale
            // as the whole label.
            var labelMillimetres=RectangleF.FromLTRB(left*393.7008f/image.Width,top*590.5512f/image.Height,
                (right+1)*393.7008f/image.Width,(bottom+1)*590.5512f/image.Height);
            if(printableArea.Width+0.01f<labelMillimetres.Width || printableArea.Height+0.01f<labelMillimetres.Height)
                throw new InvalidOperationException(ShippingLabelText.T("paperSmall"));
            float minimumDx=printableArea.Left-labelMillimetres.Left,maximumDx=printableArea.Right-labelMillimetres.Right;
            float minimumDy=printableArea.Top-labelMillimetres.Top,maximumDy=printableArea.Bottom-labelMillimetres.Bottom;
            // The offset is the page origin, clamped so the inked box stays inside the printable
            // area. The larger clamp wins, so the left and top edges take priority when both
            // limits apply.
            return new RectangleF(Math.Max(minimumDx,Math.Min(pageBounds.Left,maximumDx)),Math.Max(minimumDy,Math.Min(pageBounds.Top,maximumDy)),
                393.7008f,590.5512f);
        }
        /// <summary>
        /// Tries font sizes from size down to 26 pixels in the scaled space, one pixel at a time,
        /// and draws at the first size where every character fits within the box height. If size is
        /// already below 26, only that size is tried. LineLimit stops partially visible lines from
        /// counting as fitted, and reaching the end throws noFit for the field.
        /// </summary>
        static void DrawFit(Graphics g,string text,RectangleF area,float size,bool bold,string field){
            if(string.IsNullOrEmpty(text))return;
            using(StringFormat format=new StringFormat(StringFormat.GenericTypographic)){
                format.Trimming=StringTrimming.None;format.FormatFlags=StringFormatFlags.LineLimit;
                for(float attempt=size;attempt>=Math.Min(size,26);attempt--){
                    using(Font font=new Font("Microsoft YaHei",attempt,bold ? FontStyle.Bold : FontStyle.Regular,GraphicsUnit.Pixel)){
                        int fitted,lines;
                        SizeF measured=g.MeasureString(text,font,new SizeF(area.Width,area.Height),format,out fitted,out lines);
                        if(fitted>=text.Length && measured.Height<=area.Height+.5f){g.DrawString(text,font,Brushes.Black,area,format);return;}
                    }
                }
            }
            throw new InvalidOperationException(ShippingLabelText.F("noFit",ShippingLabelText.Field(field)));
        }
    }
}
