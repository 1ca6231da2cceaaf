/*
 * Plain data types for an inventory and sales model: items, stock journal rows, customers,
 * documents with their lines, import rows, receipt lines and a quote split plan. ImsDoc stores no
 * totals; it recomputes them from Lines on every read. Each line total is rounded by ImsStore.R2
 * first, then summed into Ht, from which Tva, Ttc and Net follow in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace ValroLor
{
  public class ImsItem
  {
    public int Id; public decimal SalePrice; public decimal Reorder;
    public string Brand="",Number="",Name="",Location="",Notes="",Created=""; public decimal Qty,AvgCost;
    /// <summary>
    /// Stock value is computed on each read from quantity and average cost, so it follows any
    /// change to either field.
    /// </summary>
    public decimal Value{get{return Qty*AvgCost;}}
  }

  // one row of the stock journal
  public class ImsMove
  {
    /// <summary>
    /// WarehouseId defaults to "main", the same default that ImsDoc and ImsReceiptLine use.
    /// </summary>
    public int Id; public int ItemId; public string WarehouseId="main"; public decimal Qty,UnitCost,UnitPrice;
    public string Time="",Type="",Doc="",Party="",User="",Note="";
  }

  public class ImsCustomer
  {
    public int Id; public bool Pro; public string Name="",Address="",Phone="",Nif="",Nis="",Rc="",Ai="",Email="",Activity="",Country="",Registration="";
  }

  public class ImsLine
  {
    public int ItemId; public string Number="",Name=""; public decimal Qty,Price,Cost;
    /// <summary>
    /// Rounded per line, so a document's Ht is a sum of already-rounded line amounts rather than a
    /// rounding of the raw sum.
    /// </summary>
    public decimal Total{get{return ImsStore.R2(Qty*Price);}}
  }

  public class ImsDoc
  {
    public string No="",Type="",Date="",Status="",Payment="",Note="",Created="",BlNo="",From="",DueDate="",CancelDate="";
    public string Seller="",WarehouseId="main";
    public string Currency="",BaseCurrency="",FxDate="",FxSource="";
    public decimal FxRate,BaseNet;
    public bool ManualStampConfirmed;
    public string CustName="",CustAddress="",CustPhone="",CustNif="",CustNis="",CustRc="",CustAi="";
    public string CustActivity="",CustCountry="",CustRegistration="";
    public string DocumentMetadata="";
    public string ImportProvenance="";
    public string SplitLink="";
    public int CustomerId; public bool CustPro;
    public List<ImsLine> Lines=new List<ImsLine>();
    public decimal TvaRate,Timbre;
    public decimal Ht{get{decimal t=0;foreach(ImsLine l in Lines)t+=l.Total;return t;}}
    /// <summary>
    /// Tax is taken on the rounded Ht, with TvaRate given as a percentage: Ht 1000 at TvaRate 19
    /// gives 190.
    /// </summary>
    public decimal Tva{get{return ImsStore.R2(Ht*TvaRate/100);}}
    public decimal Ttc{get{return Ht+Tva;}}
    /// <summary>
    /// The stamp duty is added after tax, so it is not part of the taxed base.
    /// </summary>
    public decimal Net{get{return Ttc+Timbre;}}
    /// <summary>
    /// Margin is computed per line as quantity times (price minus cost), rounded, then summed; the
    /// document's tax and stamp have no effect on it.
    /// </summary>
    public decimal Profit{get{decimal p=0;foreach(ImsLine l in Lines)p+=ImsStore.R2(l.Qty*(l.Price-l.Cost));return p;}}
  }

  // one imported row
  public class ImsImportRow { public string Brand="",Number="",Name="",Location=""; public decimal Qty,Cost,Price; }
  // one line of a goods receipt
  public class ImsReceiptLine { public string WarehouseId="main"; public int ItemId; public decimal Qty,UnitCost; }

  public sealed class QuoteSplitPlan
  {
    public ImsDoc Source; public decimal[] Remaining,Ship;
    public string Date,Currency,BlockedReason;
    internal string Key;
    /// <summary>
    /// Ship is read at each index of Remaining, so both arrays are expected to have the same
    /// length. A shortage means some line still has more remaining than is being shipped.
    /// </summary>
    public bool HasShortage{get{return Remaining.Where((q,i)=>q>Ship[i]).Any();}}
    public bool HasShipment{get{return Ship.Any(q=>q>0);}}
  }
}
