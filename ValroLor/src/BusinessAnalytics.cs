/*
 * Builds an analytics report of sales, stock and purchases from an ImsStore for a date range,
 * filtered by warehouse and currency and gated by the access flags. Project turns each line of a
 * numbered "FAC" document into one or two sale entries through AddSale, then groups those entries
 * into product totals ordered by Rank and into trend periods from Bucket. In base view,
 * AllocateRemainder corrects the converted line values first so that they add up to the converted
 * document total. Day supplies every date parse, and a text it cannot parse drops that sale or
 * date silently.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Xml.XPath;
using System.Windows.Forms;
namespace ValroLor {
/// <summary>
/// A null filter or access, or From after To, throws, while a null ims gives an empty report. In
/// base view, sales are read only once the currency baseline is confirmed.
/// </summary>
public static class BusinessAnalytics { public static BusinessAnalyticsReport Project(ImsStore ims,BusinessAnalyticsFilter filter,BusinessAnalyticsAccess access,DateTime today){if(filter==null||access==null)throw new ArgumentNullException();if(filter.From.Date>filter.To.Date)throw new ArgumentException("range");BusinessAnalyticsReport report=new BusinessAnalyticsReport();if(ims==null)return report;bool confirmed=CurrencyLedger.Confirmed(ims);string baseCurrency=CurrencyLedger.BaseCurrency(ims);report.Currency=filter.BaseView?baseCurrency:CurrencyLedger.Code(filter.Currency);if(!confirmed)report.Warnings.Add("baseline");if(access.Sales)if(!filter.BaseView||confirmed){foreach(ImsDoc document in ims.Docs.Where(d=>d.Type=="FAC"&&d.No!=""&&(d.Status=="valid"||d.Status=="cancelled"))){if(filter.WarehouseId!=""&&document.WarehouseId!=filter.WarehouseId)continue;
// A cancelled document whose own date and cancel date both fall in the range yields a positive and
// a negative entry, which net to zero. A currency code that is not exactly three letters A–Z
// excludes the document with the reason "baseline".
bool inRange=ImsStore.InRange(document.Date,filter.From,filter.To);bool cancelledInRange=document.Status=="cancelled"&&ImsStore.InRange(document.CancelDate,filter.From,filter.To);if(!(inRange||cancelledInRange))continue;string currency=CurrencyLedger.DocumentCurrency(ims,document);if(!(filter.BaseView||currency==report.Currency))continue;if(currency.Length!=3||currency.Any(c=>c<'A'||c>'Z')||(!confirmed&&document.Currency==""&&CurrencyLedger.HistoricalCurrency(document)==""))
{report.ExcludedDocuments++;report.Excluded[document]="baseline";continue;}
// Values are computed before any AddSale call, so a conversion or allocation failure excludes the
// whole document and adds no partial lines. Profit is known only for a positive cost, a confirmed
// baseline and revenue in base currency. Identity is "#42" for item 42, or "?" with number and
// name for lines with no item.
try{if(confirmed)CurrencyLedger.DocumentBaseNet(ims,document);decimal[] values=document.Lines.Select(l=>filter.BaseView?CurrencyLedger.BaseValue(ims,document,l.Total):l.Total).ToArray();if(filter.BaseView&&values.Length>0)AllocateRemainder(values,document.Lines.Select(l=>l.Total>0).ToArray(),CurrencyLedger.BaseValue(ims,document,document.Ht));for(int index=0;index<document.Lines.Count;index++){ImsLine line=document.Lines[index];ImsItem item;ims.Items.TryGetValue(line.ItemId,out item);decimal revenue=values[index];decimal?profit=null;if(line.Cost>0&&confirmed&&(filter.BaseView||currency==baseCurrency))profit=revenue-ImsStore.R2(line.Qty*line.Cost);string identity=line.ItemId>0?("#"+line.ItemId.ToString(CultureInfo.InvariantCulture)):("?"+line.Number+"|"+line.Name);if(inRange)AddSale(report,document,line,item,identity,document.Date,false,revenue,profit);if(cancelledInRange)AddSale(report,document,line,item,identity,document.CancelDate,true,revenue,profit);}}
catch(InvalidOperationException error){report.ExcludedDocuments++;report.Excluded[document]=error.Message;}}
// The first sale supplies the descriptive fields. KnownRevenue counts only lines with a profit, so
// KnownProfit can be compared against it.
foreach(var productSales in report.Sales.GroupBy(s=>s.Identity)){BusinessAnalyticsSale first=productSales.First();BusinessAnalyticsProduct product=new BusinessAnalyticsProduct{ItemId=first.Line.ItemId,Identity=productSales.Key,Brand=first.Brand,Number=first.Line.Number,Name=first.Line.Name,Revenue=productSales.Sum(s=>s.Revenue),Quantity=productSales.Sum(s=>s.Quantity),KnownProfit=productSales.Sum(s=>s.Profit??0),KnownRevenue=productSales.Where(s=>s.Profit.HasValue).Sum(s=>s.Revenue),KnownLines=productSales.Count(s=>s.Profit.HasValue),UnknownLines=productSales.Count(s=>!s.Profit.HasValue)};
report.Products.Add(product);}
// The order is descending by the chosen rank, and ties are ordered by ordinal identity so the
// result is stable.
report.Products.Sort((a,b)=>{int c=Rank(b,filter.Ranking).CompareTo(Rank(a,filter.Ranking));return c==0?string.CompareOrdinal(a.Identity,b.Identity):c;});
// Bucket size follows the range length, so a range of 89 days groups sales by week.
foreach(var period in report.Sales.GroupBy(s=>Bucket(s.Date,(filter.To.Date-filter.From.Date).Days)).OrderBy(g=>g.Key))report.Trend.Add(new BusinessAnalyticsTrend{Date=period.Key,Revenue=period.Sum(s=>s.Revenue),Quantity=period.Sum(s=>s.Quantity)});}
// Moves with an empty warehouse count as "main". With a warehouse filter, item quantity is the sum
// of that warehouse's moves instead of the company quantity.
if(access.Stock){report.StockCurrency=CurrencyLedger.DisplayCurrency(ims);Dictionary<int,decimal> warehouseQuantities=filter.WarehouseId==""?null:ims.Moves.Where(m=>(m.WarehouseId==""?"main":m.WarehouseId)==filter.WarehouseId).GroupBy(m=>m.ItemId).ToDictionary(group=>group.Key,group=>group.Sum(m=>m.Qty));Dictionary<int,DateTime> lastSales=new Dictionary<int,DateTime>();
if(access.Sales)foreach(ImsDoc doc in ims.Docs){if(doc.Type!="FAC"||doc.No=="")continue;
if(doc.Status!="valid"&&doc.Status!="cancelled")continue;
if(filter.WarehouseId!=""&&doc.WarehouseId!=filter.WarehouseId)continue;
// Keeps the latest sale day for each item, including cancelled documents, and ignores days after
// today.
DateTime saleDay;if(!Day(doc.Date,out saleDay)||saleDay>today.Date)continue;foreach(ImsLine docLine in doc.Lines){DateTime known;if(!lastSales.TryGetValue(docLine.ItemId,out known)||saleDay>known)lastSales[docLine.ItemId]=saleDay;}
}
// TryGetValue sets quantity to 0 for an item that has no moves in the filtered warehouse.
foreach(ImsItem stockItem in ims.Items.Values.OrderBy(i=>i.Number,StringComparer.OrdinalIgnoreCase).ThenBy(i=>i.Id)){decimal quantity=stockItem.Qty;if(warehouseQuantities!=null)warehouseQuantities.TryGetValue(stockItem.Id,out quantity);DateTime? found;DateTime lastDate;if(!lastSales.TryGetValue(stockItem.Id,out lastDate))found=null;else found=lastDate;DateTime? lastSale=found;
// History counts as enough once the item is at least max(1, InactiveDays) days old. The gap is set
// only company-wide, for example reorder 10 and quantity 4 gives 6. Days is 0 when the item has no
// sale.
DateTime created;bool enoughHistory=Day(stockItem.Created,out created)&&(today.Date-created).Days>=Math.Max(1,filter.InactiveDays);report.Stock.Add(new BusinessAnalyticsStock{Item=stockItem,Quantity=quantity,CompanyQuantity=stockItem.Qty,Value=quantity*stockItem.AvgCost,TargetGap=filter.WarehouseId==""?Math.Max(0,stockItem.Reorder-stockItem.Qty):0,LastSale=lastSale,EnoughHistory=enoughHistory,Days=lastSale.HasValue?Math.Max(0,(today.Date-lastSale.Value).Days):0});}
// Items held with no positive average cost are counted as unverified and left out of the value.
report.StockQuantity=report.Stock.Sum(s=>s.Quantity);report.UnverifiedStockItems=report.Stock.Count(s=>s.Quantity!=0&&s.Item.AvgCost<=0);var costed=report.Stock.Where(s=>s.Item.AvgCost>0);
// Without a confirmed baseline, the value is set only if the ledger allows a preview and some
// costed item has positive quantity.
if(confirmed||(costed.Any(s=>s.Quantity>0)&&CurrencyLedger.CanPreviewStockValue(ims,baseCurrency)))report.StockValue=costed.Sum(s=>s.Value);
// Purchase value sums quantity times unit cost of "IN" moves in the range, and only once the
// baseline is confirmed.
if(access.Purchasing&&confirmed)report.PurchaseValue=ims.Moves.Where(m=>m.Type=="IN"&&ImsStore.InRange(m.Time,filter.From,filter.To)&&(filter.WarehouseId==""||(m.WarehouseId==""?"main":m.WarehouseId)==filter.WarehouseId)).Sum(m=>m.Qty*m.UnitCost);}return report;}
/// <summary>
/// A cancellation uses sign -1 on revenue, quantity, profit and the report totals, so it offsets
/// the original sale.
/// </summary>
static void AddSale(BusinessAnalyticsReport report,ImsDoc doc,ImsLine line,ImsItem item,string identity,string dateText,bool cancellation,decimal revenue,decimal? profit) { DateTime day; if(!Day(dateText,out day))return; decimal sign=cancellation?-1:1;report.Sales.Add(new BusinessAnalyticsSale{Document=doc,Line=line,Date=day,Cancellation=cancellation,Revenue=sign*revenue,Quantity=sign*line.Qty,Profit=profit.HasValue?sign*profit.Value:(decimal?)null,Currency=CurrencyLedger.Code(doc.Currency),Brand=item==null?"":item.Brand,Identity=identity});report.Revenue+=sign*revenue;report.Quantity+=sign*line.Qty;if(profit.HasValue){report.KnownLines++;report.KnownRevenue+=sign*revenue;report.KnownProfit+=sign*profit.Value;}else report.UnknownLines++; }
/// <summary>
/// Only the first ten characters are parsed, so a date followed by a time is read as that day. A
/// null text fails.
/// </summary>
static bool Day(string text,out DateTime date) { return DateTime.TryParseExact((text??"").Length>=10?text.Substring(0,10):text,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out date); }
/// <summary>
/// Up to 62 days gives daily periods, and up to 180 gives weeks that start on Monday. A Sunday (0)
/// moves back (0-1+7)%7=6 days and a Wednesday moves back 2. Longer ranges use the first day of the
/// month.
/// </summary>
static DateTime Bucket(DateTime date,int days) { if(days<=62)return date.Date;if(days<=180)return date.Date.AddDays(-((int)date.DayOfWeek-1+7)%7);return new DateTime(date.Year,date.Month,1); }
/// <summary>
/// Any other ranking text falls back to revenue.
/// </summary>
public static decimal Rank(BusinessAnalyticsProduct product,string ranking) { if(ranking=="quantity")return product.Quantity;if(ranking=="profit")return product.KnownProfit;return product.Revenue; }
/// <summary>
/// Moves the remainder one cent at a time, from the last line backwards, onto lines whose original
/// total was positive, and never takes a line below zero. For example, 3.33×3 with a target of
/// 10.00 turns the last line into 3.34. A pass that moves nothing throws.
/// </summary>
static void AllocateRemainder(decimal[] values,bool[] charged,decimal target) { decimal remainder=target-values.Sum();while(remainder!=0){bool moved=false;for(int i=values.Length-1;i>=0&&remainder!=0;i--){decimal step=remainder>0?Math.Min(.01m,remainder):-Math.Min(.01m,-remainder);if(!charged[i])continue;if(step<0&&values[i]<-step)continue;values[i]+=step;remainder-=step;moved=true;}if(!moved)throw new InvalidOperationException("Invalid converted line total.");} }
}}
