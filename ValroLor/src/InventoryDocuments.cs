/*
 * Validates a manufacturer quotation held as a JSON-style dictionary and writes it out as an XLSX
 * sheet or a PDF. Every public path first passes plan and employee permission checks. Write
 * re-checks those permissions between stages and again inside the atomic save. Check applies size
 * limits and field rules. Write validates the encoded and decoded form, flattens it into
 * three-cell rows through Rows, then renders those rows and stores them under a unique file name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValroLor
{
  internal static class InventoryManufacturerQuoteExport
  {
    internal static void Guard(ImsStore ims)
    {
      PlanAccess.Require("parts");PlanAccess.Require("sales");EmployeeAccess.Require("sales.read");InventoryOfferProfiles.RequireRead(ims);
    }
    /// <summary>
    /// Export needs everything Guard demands plus the data.export permission.
    /// </summary>
    static void RequireExport(ImsStore ims){Guard(ims);EmployeeAccess.Require("data.export");}
    internal static void Check(ImsStore ims,Dictionary<string,object> quote)
    {
      RequireExport(ims);
      var lines=SupplierDeskJson.Arr(quote,"lines").Select(SupplierDeskJson.Obj).ToList();
      if(lines.Count==0)throw new InvalidOperationException(ManufacturerText.T("sNoItems"));
      if(lines.Count>500)throw new InvalidOperationException(ManufacturerText.T("sTooMany"));
      // The currency must be exactly three uppercase letters: "EUR" passes, while "eur" or "EURO"
      // throws.
      if(!Regex.IsMatch(T(quote,"currency"),"^[A-Z]{3}$"))throw new InvalidOperationException(ManufacturerText.T("sCurrency"));
      int offers=0;
      foreach(var l in lines)
      {
        string item=(T(l,"brand")+" "+T(l,"reference")).Trim();
        var choices=SupplierDeskJson.Arr(l,"offers").Select(SupplierDeskJson.Obj).ToList();
        if(choices.Count==0)throw new InvalidOperationException(ManufacturerText.F("sNoChoice",item));
        // The running total grows only when the per-line limit of 16 holds. With 16 choices on
        // each line, 62 lines reach 992 and pass, but the 63rd line reaches 1008 and throws.
        if(choices.Count>16||(offers+=choices.Count)>1000)throw new InvalidOperationException(ManufacturerText.T("sLimit"));
        foreach(var o in choices)
        {
          // Every choice needs a non-blank manufacturer, offered reference and unit, plus a
          // quantity that parses as greater than zero.
          if(T(o,"manufacturer").Trim().Length==0||T(o,"offeredReference").Trim().Length==0||T(o,"unit").Trim().Length==0||!Positive(T(o,"quantity")))
            throw new InvalidOperationException(ManufacturerText.F("sIncomplete",item));
          // A blank price is allowed and later shown as on request. A non-blank price must parse.
          if(T(o,"unitPrice").Length>0&&!Decimal(T(o,"unitPrice")))throw new InvalidOperationException(ManufacturerText.F("sOptionPrice",item));
        }
      }
      // Validation runs on the encoded and decoded form, the same shape Write uses.
      SupplierDeskOffers.Validate(SupplierDeskJson.Decode(SupplierDeskJson.Encode(quote)));
      RequireExport(ims);
    }
    static bool Decimal(string text){try{SupplierDeskJson.Number(text);return true;}catch(FormatException){return false;}}
    /// <summary>
    /// Only FormatException is treated as invalid, so "0" and "-2" give false, while any other
    /// exception from the parse propagates.
    /// </summary>
    static bool Positive(string text){try{return SupplierDeskJson.Number(text)>0m;}catch(FormatException){return false;}}
    static string X(string key){return ManufacturerText.T(key);}
    /// <summary>
    /// Each row is label, value and a third cell, which holds the currency, the amount or an
    /// unverified marker.
    /// </summary>
    static List<string[]> Rows(Dictionary<string,object> copy,string currency)
    {
      var rows=new List<string[]>();
      rows.Add(new[]{X("xTitle"),T(copy,"company"),currency});
      if(T(copy,"customer").Trim()!="")rows.Add(new[]{X("qCustomer"),T(copy,"customer").Trim(),""});
      // The sheet date uses local time, while the file name uses UTC.
      rows.Add(new[]{X("xDate"),DateTime.Now.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),""});
      rows.Add(new[]{X("xHow"),X("xHowText"),""});
      if(T(copy,"notes").Trim()!="")rows.Add(new[]{X("xNote"),T(copy,"notes").Trim(),""});
      var lines=SupplierDeskJson.Arr(copy,"lines").Select(SupplierDeskJson.Obj).ToList();
      for(int number=0;number<lines.Count;number++)
      {
        var line=lines[number];
        // Items are numbered from 1, so the second option of the first item is formatted with (1,
        // 2).
        rows.Add(new[]{ManufacturerText.F("xItem",number+1),Joined(T(line,"brand"),T(line,"reference"),T(line,"description")),Amount(line)});
        var offers=SupplierDeskJson.Arr(line,"offers").Select(SupplierDeskJson.Obj).ToList();
        for(int choice=0;choice<offers.Count;choice++)
        {
          var offer=offers[choice];string price=T(offer,"unitPrice").Trim();
          rows.Add(new[]{ManufacturerText.F("xOption",number+1,choice+1),Joined(T(offer,"manufacturer"),T(offer,"offeredReference"),T(offer,"description")),Amount(offer)});
          rows.Add(new[]{X("cUnitPrice"),price==""?X("xOnRequest"):price,price==""?"":currency});
          // Availability, lead time and remarks each add a row only when non-blank.
          foreach(var f in new[]{new[]{"availability","cAvailability"},new[]{"leadTime","cLeadTime"},new[]{"remarks","cRemarks"}})
            if(T(offer,f[0]).Trim()!="")rows.Add(new[]{X(f[1]),T(offer,f[0]).Trim(),""});
          foreach(var e in SupplierDeskJson.Arr(offer,"evidence").Select(SupplierDeskJson.Obj))
          {
            string kind=T(e,"kind").Trim()==""?"":ManufacturerPickerForm.KindText(T(e,"kind"));
            string unverified=ManufacturerText.T("mUnverified");
            rows.Add(new[]{
              X("xSource"),Joined(ManufacturerText.SourceName(T(e,"sourceId"),T(e,"title")),kind,
                T(e,"page").Trim()==""?"":ManufacturerText.F("xPage",T(e,"page").Trim())),
              string.Equals(T(e,"candidate"),"true",StringComparison.OrdinalIgnoreCase)&&kind!=unverified?unverified:""
            });
            if(T(e,"url").Trim()!="")rows.Add(new[]{X("xWeb"),T(e,"url").Trim(),""});
            var notes=ManufacturerText.NoteLines(T(e,"note"));
            if(notes.Count>0)rows.Add(new[]{X("xSourceNote"),string.Join("; ",notes.ToArray()),""});
          }
        }
      }
      return rows;
    }
    /// <summary>
    /// Quantity "5" with unit "pcs" gives "5 pcs". With no unit it gives "5", and with both blank
    /// it gives "".
    /// </summary>
    static string Amount(Dictionary<string,object> x){return (T(x,"quantity").Trim()+" "+T(x,"unit").Trim()).Trim();}
    /// <summary>
    /// Null and blank parts are dropped: ("ACME", " ", "X1") gives "ACME · X1".
    /// </summary>
    static string Joined(params string[] parts){return string.Join(" · ",parts.Select(p=>(p??"").Trim()).Where(p=>p!="").ToArray());}
    static string T(Dictionary<string,object> x,string key){return SupplierDeskJson.Text(x,key);}
    internal static string Write(ImsStore ims,string folder,Dictionary<string,object> quote,bool pdf)
    {
      // Rows and validation work on the value returned by Decode rather than on quote itself.
      RequireExport(ims);var copy=SupplierDeskJson.Decode(SupplierDeskJson.Encode(quote));SupplierDeskOffers.Validate(copy);
      string currency=T(copy,"currency");if(!Regex.IsMatch(currency,"^[A-Z]{3}$"))throw new InvalidOperationException("Review the quotation currency.");
      // Unlike Check, this only requires at least one line and at least one offer per line.
      if(SupplierDeskJson.Arr(copy,"lines").Count==0||SupplierDeskJson.Arr(copy,"lines").Select(SupplierDeskJson.Obj).Any(l=>SupplierDeskJson.Arr(l,"offers").Count==0))throw new InvalidOperationException("Add at least one reviewed manufacturer choice to each requested item.");
      // For a PDF with L.Cur equal to 4, L.Cur is set to 0 while labels are built. The finally
      // restores it even if Rows throws.
      int oldCurrency=L.Cur;if(pdf&&L.Cur==4)L.Cur=0;
      List<string[]> rows;string title,sentence,sheet,pageOf;
      try{rows=Rows(copy,currency);title=X("xTitle");sentence=X("xNoTotal");sheet=X("xSheet");pageOf=X("xPageOf");}finally{L.Cur=oldCurrency;}
      byte[] bytes;
      if(!pdf)
      {
        // Row 1 gets the title style and stays frozen. The three columns are 28, 105 and 26 wide.
        var book=new XlsxBook();var sh=book.Add(sheet);sh.Landscape=true;sh.FreezeRows=1;sh.Width(1,28);sh.Width(2,105);sh.Width(3,26);int row=1;
        foreach(var r in rows){for(int c=0;c<r.Length;c++)sh.Text(row,c+1,r[c],row==1?XStyle.Title16:XStyle.Wrap);row++;}
        bytes=book.Save();
      }
      else
      {
        var canvas=new PdfCanvas();double y=0;
        Action page=()=>{
          // Each page gets the header and sentence, and y is reset to 524 for body text.
          canvas.NewPage();canvas.Fill(0,0,0);canvas.Text(28,566,13,true,title+" · "+currency);
          canvas.Text(28,546,9,false,sentence);y=524;
        };
        page();
        foreach(var row in rows)
        {
          // Each row prints as "label: value · extra" and is wrapped at width 780.
          foreach(var l in PdfCanvas.Wrap(row[0]+": "+row[1]+(row[2]==""?"":" · "+row[2]),780,9,false))
          {
            // A line that would fall below 40 starts a new page. Lines step down by 13, with 6
            // more between rows.
            if(y<40)page();canvas.Text(28,y,9,false,l);y-=13;
          }
          y-=6;
        }
        // Footers are stamped after drawing because the page total is only known then.
        for(int i=1;i<=canvas.Count;i++){canvas.Go(i);canvas.Text(28,22,8,false,string.Format(pageOf,i,canvas.Count));}
        bytes=canvas.Save();
      }
      RequireExport(ims);
      string root=Path.GetFullPath(folder);Directory.CreateDirectory(root);
      // A UTC timestamp plus eight GUID hex characters keeps exports made within the same second
      // distinct.
      string path=Path.Combine(root,"ManufacturerQuotation-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss",CultureInfo.InvariantCulture)+"-"+Guid.NewGuid().ToString("N").Substring(0,8)+(pdf?".pdf":".xlsx"));
      // The callback lets the save re-run the permission check.
      SupplierDeskStore.Atomic(path,bytes,()=>RequireExport(ims),false);return path;
    }
  }
  internal sealed class InventoryQuoteLine
  {
    internal int ItemId;
    internal decimal Quantity;
    internal decimal UnitPrice;
  }
}
