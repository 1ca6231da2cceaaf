/*
 * Gives each inventory item a 28-digit internal barcode tied to a per-workspace identity, prints
 * it as Code 128, and maps scanned codes back to item ids. WorkspaceId reads or creates the
 * identity under a lock, and RecordedValue derives the digits from it. Encode turns the text into
 * symbol values, which Draw renders from Patterns, and Label lays them out on a printable bitmap.
 * Lookup accepts a code only when recomputing it gives the identical text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace ValroLor
{
	internal static class InventoryBarcode
	{
		private static readonly object Sync = new object();
		/// <summary>
		/// Indexed by symbol value. Draw reads each entry's digits as alternating bar and space
		/// widths in modules, starting with a bar.
		/// </summary>
		internal static readonly string[] Patterns = ("212222 222122 222221 121223 121322 131222 122213 122312 132212 221213 221312 231212 112232 122132 122231 113222 123122 123221 223211 221132 221231 213212 223112 312131 311222 321122 321221 312212 322112 322211 212123 212321 232121 111323 131123 131321 112313 132113 132311 211313 231113 231311 112133 112331 132131 113123 113321 133121 313121 211331 231131 213113 213311 213131 311123 311321 331121 312113 312311 332111 314111 221411 431111 111224 111422 121124 121421 141122 141221 112214 112412 122114 122411 142112 142211 241211 221114 413111 241112 134111 111242 121142 121241 114212 124112 124211 411212 421112 421211 212141 214121 412121 111143 111341 131141 114113 114311 411113 411311 113141 114131 311141 411131 211412 211214 211232 2331112").Split(' ');
		internal static string WorkspaceId(ImsStore ims)
		{
			PlanAccess.Require("stock"); EmployeeAccess.Require("stock.read"); if(!ims.Loaded)throw new InvalidOperationException("Load inventory first.");
			// An existing identity must parse as a hyphenated GUID. A damaged file raises an error
			// rather than being replaced, since a new identity would change every item's barcode.
			// Creating the identity needs the store guard and stock.write, and the file is written
			// atomically.
			lock(Sync){string path=Path.Combine(ims.Folder,"inventory-workspace.id");if(File.Exists(path)){string s=Encoding.UTF8.GetString(SupplierDeskStore.ReadBounded(path,128)).Trim();Guid g;if(!Guid.TryParseExact(s,"D",out g))throw new InvalidDataException("Inventory workspace identity is damaged. Restore its backup before printing or counting.");return g.ToString("D");}ims.Guard();EmployeeAccess.Require("stock.write");string value=Guid.NewGuid().ToString("D");SupplierDeskStore.Atomic(path,Encoding.UTF8.GetBytes(value),ims.Guard,true);return value;}
		}
		internal static string Value(ImsStore ims,int itemId){if(itemId<1||!ims.Items.ContainsKey(itemId))throw new ArgumentException("Choose an inventory item.");return RecordedValue(WorkspaceId(ims),itemId);}
		/// <summary>
		/// The result is "91", then 16 digits from the first 8 digest bytes read big-endian modulo
		/// 10^16, then the item id padded to 10 digits: 2+16+10 = 28 characters. Item 42, for
		/// example, ends in 0000000042.
		/// </summary>
		internal static string RecordedValue(string workspaceId,int itemId)
		{byte[] digest;using(var sha=SHA256.Create())digest=sha.ComputeHash(Encoding.ASCII.GetBytes(workspaceId));ulong part=0UL;for(int i=0;i<8;i++)part=(part<<8)|digest[i];return "91"+(part%10000000000000000UL).ToString("D16",CultureInfo.InvariantCulture)+itemId.ToString("D10",CultureInfo.InvariantCulture);}
		/// <summary>
		/// Returns 0 instead of throwing on malformed input. Checking that the identity file exists
		/// first means a scan never creates one. The item id is read from the last 10 digits, and
		/// the full comparison rejects codes from another workspace.
		/// </summary>
		internal static int Lookup(ImsStore ims,string barcode){if(barcode==null||barcode.Length!=28||!barcode.All(c=>c>='0'&&c<='9'))return 0;if(!File.Exists(Path.Combine(ims.Folder,"inventory-workspace.id")))return 0;int id;if(!int.TryParse(barcode.Substring(18),System.Globalization.NumberStyles.None,CultureInfo.InvariantCulture,out id)||!ims.Items.ContainsKey(id))return 0;return string.Equals(Value(ims,id),barcode,StringComparison.Ordinal)?id:0;}
		/// <summary>
		/// An even-length all-digit value uses start 105 and one symbol per digit pair; anything
		/// else uses start 104 and character code minus 32. The check value is the start value plus
		/// each following value times its position, mod 103, followed by stop 106. Example: for
		/// "12", the values are 105 and 12, and the check is (105+12)%103 = 14.
		/// </summary>
		internal static int[] Encode(string value){if(string.IsNullOrEmpty(value)||value.Length>64||value.Any(c=>c<32||c>126))throw new ArgumentException("Code 128 supports 1–64 printable ASCII characters only.");bool digits=value.Length%2==0&&value.All(c=>c>='0'&&c<='9');var values=new List<int>();values.Add(digits?105:104);for(int i=0;i<value.Length;i+=digits?2:1)values.Add(digits?int.Parse(value.Substring(i,2),CultureInfo.InvariantCulture):value[i]-32);int check=values[0];for(int i=1;i<values.Count;i++)check+=i*values[i];values.Add(check%103);values.Add(106);return values.ToArray();}
		/// <summary>
		/// Drawing begins 10 modules right of x, leaving a light margin before the start symbol;
		/// only the dark bars are painted.
		/// </summary>
		internal static void Draw(Graphics g,string value,int x,int y,int module,int height){if(module<1||height<1)throw new ArgumentException("Use positive barcode dimensions.");int current=x+module*10;foreach(int code in Encode(value)){bool dark=true;foreach(char c in Patterns[code]){int width=(c-'0')*module;if(dark)g.FillRectangle(Brushes.Black,current,y,width,height);current+=width;dark=!dark;}}}
		/// <summary>
		/// copies must be 1 to 100. The 560×280 bitmap is set to 203 dpi with smoothing off, so bar
		/// edges stay on whole pixels.
		/// </summary>
		internal static Bitmap Label(ImsStore ims,int itemId,int copies){if(copies<1||copies>100)throw new ArgumentException("Choose between 1 and 100 copies per item.");var item=ims.Items[itemId];string value=Value(ims,itemId);var bitmap=new Bitmap(560,280);bitmap.SetResolution(203f,203f);using(var g=Graphics.FromImage(bitmap))using(var numberFont=new Font("Arial",10f,FontStyle.Bold))using(var font=new Font("Arial",8f)){g.Clear(Color.White);g.SmoothingMode=SmoothingMode.None;g.InterpolationMode=InterpolationMode.NearestNeighbor;var format=new StringFormat{Trimming=StringTrimming.EllipsisCharacter,FormatFlags=StringFormatFlags.NoWrap};g.DrawString("INTERNAL STOCK ID",font,Brushes.Black,new RectangleF(12,5,536,22),format);Draw(g,value,60,32,2,96);g.DrawString(value,font,Brushes.Black,new RectangleF(70,132,480,28),format);g.DrawString(item.Number+"  "+item.Brand,numberFont,Brushes.Black,new RectangleF(12,166,536,34),format);g.DrawString(item.Name??"",font,Brushes.Black,new RectangleF(12,207,536,26),format);g.DrawString("Bin: "+(item.Location??""),font,Brushes.Black,new RectangleF(12,241,536,27),format);format.Dispose();}return bitmap;}
	}
}
