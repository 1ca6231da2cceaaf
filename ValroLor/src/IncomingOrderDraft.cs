/*
 * Builds an incoming-order invoice draft from a reviewed imported parts document, and later checks
 * such a draft before it is issued. Prepare checks access and the originating context, then
 * matches each included source row to a single unarchived catalog item by brand and number key. It
 * splits each row's request between warehouse stock not yet claimed by earlier rows and a
 * shortage. Matched quantities go into one FAC draft in the base currency, with one line per item.
 * ValidateIssue recomputes DocumentHash and compares it with the stored allocation plan, rejecting
 * stale, repeated or over-demand issues.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Security.Cryptography; using System.Text;
namespace ValroLor {
/// <summary>
/// CustomerId 0 means no linked customer. WarehouseId defaults to "main", the only warehouse
/// Context accepts without the warehouses plan feature.
/// </summary>
public sealed class IncomingOrderContext { public int CustomerId; public string Company = ""; public string Address = ""; public string SourceDocumentNo = ""; public string SourceDocumentDate = ""; public string WarehouseId = "main"; }
/// <summary>
/// Prepare sets Shortage to Requested minus ProposedInvoice, and sets Status to "Not Available"
/// whenever that shortage is positive.
/// </summary>
public sealed class IncomingOrderAllocation { public string SourceLineId = ""; public string Status = ""; public int ItemId; public string Brand = ""; public string Reference = ""; public string Description = ""; public decimal Requested, AvailableSnapshot, ProposedInvoice, Shortage, SalePrice; }
public sealed class IncomingOrderDraftResult { public string RequestId = "", AllocationId = ""; public ImsDoc Draft; public List<IncomingOrderAllocation> Lines = new List<IncomingOrderAllocation>(); internal int RequestRevision; public bool ReactivatesCancelled; }
public static class IncomingOrderDraft {
 /// <summary>
 /// Sales read checks always run; the workspace must be loaded. Passing stock adds the stock plan
 /// feature and the stock.read permission, which Prepare needs before it reads warehouse
 /// quantities.
 /// </summary>
 internal static void RequireRead(ImsStore ims,bool stock){ if(ims==null)throw new ArgumentNullException("ims"); PlanAccess.Require("sales"); EmployeeAccess.Require("data.read"); EmployeeAccess.Require("sales.read"); if(!ims.Loaded)throw new InvalidOperationException("Load the inventory workspace first."); if(stock){PlanAccess.Require("stock");EmployeeAccess.Require("stock.read");} }
 /// <summary>
 /// Cancelling demand needs no stock access, only sales and data write, sales.cancel and the
 /// store's sales guard.
 /// </summary>
 internal static void RequireDemandCancel(ImsStore ims){ RequireRead(ims,false); EmployeeAccess.Require("sales.write"); EmployeeAccess.Require("data.write"); EmployeeAccess.Require("sales.cancel"); ims.GuardFor("sales"); }
 /// <summary>
 /// Write access builds on full read access, including stock, and adds the sales guard and a write
 /// check on the given warehouse.
 /// </summary>
 internal static void RequireWrite(ImsStore ims,string warehouse){ RequireRead(ims,true); EmployeeAccess.Require("sales.write"); EmployeeAccess.Require("data.write"); ims.GuardFor("sales"); ims.CheckWarehouseWrite(warehouse);}
 /// <summary>
 /// Company must be non-blank and at most 500 characters, Address non-null and at most 4000, and
 /// CustomerId at least 0. The warehouse limit is applied by position in the active list: with
 /// MaxWarehouses 2, only active warehouses at index 0 and 1 pass, and a negative limit means no
 /// limit. A positive CustomerId must name an unarchived customer whose name matches Company.
 /// </summary>
 internal static void Context(ImsStore ims,IncomingOrderContext context){ if(context==null||string.IsNullOrWhiteSpace(context.Company)||context.Company.Length>500||context.Address==null||context.Address.Length>4000||context.CustomerId<0)throw new ArgumentException("Review the originating company, address and customer explicitly."); var warehouses=ims.Warehouses().Where(w=>w.Active).ToList(); int index=warehouses.FindIndex(w=>w.Id==context.WarehouseId); if(index<0)throw new ArgumentException("Select an active warehouse."); if(context.WarehouseId!="main"){ PlanAccess.Require("warehouses"); var plan=PlanAccess.Current; if(plan==null||(plan.MaxWarehouses>=0&&index>=plan.MaxWarehouses))throw new System.UnauthorizedAccessException(WarehouseText.T("whErrLimit"));} if(context.CustomerId>0){PlanAccess.Require("customers");EmployeeAccess.Require("customers.read");ImsCustomer c;if(!ims.Customers.TryGetValue(context.CustomerId,out c)||ims.IsCustomerArchived(c.Id)||!ims.CustomerNameMatches(c.Id,context.Company))throw new ArgumentException("Review the selected customer and originating company together.");} }
 /// <summary>
 /// More than 2000 rows are rejected. The base currency must be confirmed because the draft is
 /// always priced in it at FxRate 1.
 /// </summary>
 public static IncomingOrderDraftResult Prepare(ImsStore ims,ImportedPartDocument reviewed,IncomingOrderContext context){RequireRead(ims,true);Context(ims,context); if(reviewed==null||reviewed.Lines==null||reviewed.Lines.Count>2000)throw new ArgumentException("Review an incoming parts document first.");if(!CurrencyLedger.Confirmed(ims))throw new InvalidOperationException("Confirm the stock base currency before creating an incoming-order draft.");string base0=CurrencyLedger.BaseCurrency(ims);
 // remaining maps each item id to the stock left after earlier rows of this same document, so two
 // rows for one item cannot both claim the whole warehouse quantity. identities rejects repeated
 // source row ids.
 var profiles=InventoryOfferProfiles.Load(ims);var remaining=new Dictionary<int,decimal>();var identities=new HashSet<string>(StringComparer.Ordinal);
 var draft=new ImsDoc{Type="FAC",Date=ImsStore.Today(),DueDate=ImsStore.Today(),Payment="CASH",CustomerId=context.CustomerId,CustName=context.Company,CustAddress=context.Address,WarehouseId=context.WarehouseId,Currency=base0,BaseCurrency=base0,FxRate=1m};
 // Copies the linked customer's contact and registration fields; with CustomerId 0 they stay
 // unset.
 ImsCustomer linked;if(context.CustomerId>0&&ims.Customers.TryGetValue(context.CustomerId,out linked)){draft.CustPhone=linked.Phone;draft.CustNif=linked.Nif;draft.CustNis=linked.Nis;draft.CustRc=linked.Rc;draft.CustAi=linked.Ai;draft.CustActivity=linked.Activity;draft.CustPro=linked.Pro;draft.CustCountry=linked.Country;draft.CustRegistration=linked.Registration;}
 var result=new IncomingOrderDraftResult{Draft=draft};
 // An ambiguous or conflicting resolution, or a missing number key, yields no candidates. An item
 // is used only when exactly one candidate matches; otherwise available stays 0 and the whole row
 // becomes shortage. Negative warehouse stock counts as 0. A zero sale price on an item with stock
 // needs a profile confirming a zero price in the base currency.
 foreach(var line in reviewed.Lines.Where(x=>x.Included)){if(string.IsNullOrWhiteSpace(line.SourceLineId)||line.SourceLineId.Length>160||!identities.Add(line.SourceLineId)||!line.RequestedQuantity.HasValue||line.RequestedQuantity.Value<=0m)throw new ArgumentException("Each included row needs a unique source identity and reviewed positive quantity.");FutureOrderCodec.Quantity(line.RequestedQuantity.Value);var brand=Brand(line,reviewed);var key=BrandCatalogRules.NumberKey(brand,line.Reference);if(!line.QuantityReviewed||!line.BrandReviewed||brand=="")throw new ArgumentException("Review the brand and quantity of every included source row before drafting.");bool ambiguous=line.Resolution!=null&&(line.Resolution.State=="ambiguous"||line.Resolution.State=="conflict");var candidates=ambiguous||key==null?new List<ImsItem>():ims.Items.Values.Where(x=>!ims.IsItemArchived(x.Id)&&string.Equals(x.Brand.Trim(),brand,StringComparison.OrdinalIgnoreCase)&&BrandCatalogRules.NumberKey(brand,x.Number)==key).ToList();var item=candidates.Count==1?candidates[0]:null;decimal available=0m,price=0m;if(item!=null){if(!remaining.TryGetValue(item.Id,out available))available=Math.Max(0m,ims.WarehouseQuantity(item.Id,context.WarehouseId));price=item.SalePrice;FutureOrderCodec.Quantity(price);if(available>0m&&price==0m){InventoryOfferProfile profile;if(!profiles.TryGetValue(item.Id,out profile)||!profile.ZeroPriceConfirmed||profile.ConfirmedPrice!=0m||profile.Currency!=base0)throw new InvalidOperationException("Review the current zero selling price for "+item.Number+" before drafting it.");}}
 // Example: the warehouse holds 5 and row A asks 3, giving invoice 3 and remaining 2. Row B for
 // the same item asks 4, so available is 2, invoice 2, shortage 2 and Status is Not Available.
 decimal requested=line.RequestedQuantity.Value,invoice=Math.Min(requested,available);if(item!=null)remaining[item.Id]=available-invoice;var resultLine=new IncomingOrderAllocation{SourceLineId=line.SourceLineId,Brand=brand,Reference=line.Reference,Description=line.Description,ItemId=item==null?0:item.Id,Requested=requested,AvailableSnapshot=available,ProposedInvoice=invoice,Shortage=requested-invoice,SalePrice=price,Status=requested>invoice?"Not Available":"Available"};result.Lines.Add(resultLine);
 // item is non-null here because a positive invoice needs positive available stock, which only a
 // matched item gives. Rows for one item merge, so the example above yields a single draft line of
 // 5.
 if(invoice>0m){var existing=draft.Lines.FirstOrDefault(x=>x.ItemId==item.Id);if(existing==null)draft.Lines.Add(new ImsLine{ItemId=item.Id,Number=item.Number,Name=item.Name,Qty=invoice,Price=price});else existing.Qty+=invoice;}}
 // Included rows count here even when they matched no item.
 if(result.Lines.Count==0)throw new ArgumentException("Include at least one requested part.");
 // Computing Net from quantities and prices can overflow decimal; that is reported as a request
 // for smaller quantities.
 try{decimal value=draft.Net;if(value<0m)throw new InvalidOperationException("Invalid draft total.");}catch(OverflowException){throw new InvalidOperationException("Requested quantities and stock prices exceed the supported invoice total. Review smaller quantities.");}
 // Access is checked again before the result is returned.
 RequireRead(ims,true);return result;}
 /// <summary>
 /// The brand comes from the reviewed value first, then the explicit one, then the document-wide
 /// single brand. A blank result gives "", which Prepare rejects.
 /// </summary>
 internal static string Brand(ImportedPartLine line,ImportedPartDocument document){string value=!string.IsNullOrWhiteSpace(line.ReviewedBrand)?line.ReviewedBrand:!string.IsNullOrWhiteSpace(line.ExplicitBrand)?line.ExplicitBrand:document.BrandMode==ImportedBrandMode.Single?document.SingleBrand:"";return string.IsNullOrWhiteSpace(value)?"":BrandCatalogRules.CanonicalBrand(value);}
 /// <summary>
 /// Produces 64 lowercase hex characters.
 /// </summary>
 internal static string Hash(string text){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// Null becomes "", and tabs and line breaks become spaces, so each value hashes as one line.
 /// </summary>
 internal static string PersistedText(string value){return(value??"").Replace('\t',' ').Replace('\r',' ').Replace('\n',' ');}
 /// <summary>
 /// Hashes type, customer, company, address, warehouse, currencies, rate and each line's item,
 /// number, name, quantity and price. Date, payment and the copied customer registration fields are
 /// left out, so editing them keeps the hash. Decimals are formatted invariantly, so the machine's
 /// culture does not change the hash.
 /// </summary>
 internal static string DocumentHash(ImsDoc d){return Hash(SupplierDeskJson.Encode(new Dictionary<string,object>{{"type",d.Type},{"customerId",d.CustomerId},{"company",PersistedText(d.CustName)},{"address",PersistedText(d.CustAddress)},{"warehouse",d.WarehouseId},{"currency",d.Currency},{"baseCurrency",d.BaseCurrency},{"fx",d.FxRate.ToString("G29",CultureInfo.InvariantCulture)},{"lines",d.Lines.Select(x=>(object)new Dictionary<string,object>{{"item",x.ItemId},{"number",PersistedText(x.Number)},{"name",PersistedText(x.Name)},{"qty",x.Qty.ToString("G29",CultureInfo.InvariantCulture)},{"price",x.Price.ToString("G29",CultureInfo.InvariantCulture)}}).ToList()}}));}
 /// <summary>
 /// A document without import provenance skips every check. Otherwise the provenance supplies the
 /// request id, allocation id and hash. The request must be open, the plan must match the current
 /// revision and hash, and the recomputed DocumentHash must equal the stored one. Any edit to a
 /// hashed field therefore forces a fresh allocation.
 /// </summary>
 public static void ValidateIssue(ImsStore ims,ImsDoc document)
 {if(document==null)throw new ArgumentNullException("document");if(string.IsNullOrEmpty(document.ImportProvenance))return;RequireWrite(ims,document.WarehouseId);var link=FutureOrderCodec.Provenance(document.ImportProvenance);var store=new FutureOrderStore(ims);var record=store.Load(FutureOrderCodec.Text(link,"requestId"));var plan=record.Plans.SingleOrDefault(x=>x.AllocationId==FutureOrderCodec.Text(link,"allocationId"));if(record.Status!="open"||plan==null||plan.Revision!=record.Revision||plan.Hash!=FutureOrderCodec.Text(link,"allocationHash")||DocumentHash(document)!=plan.DocumentHash)throw new InvalidOperationException("This incoming-order draft changed or is stale. Reopen and review a fresh allocation in Future Orders.");
  // An FAC that already carries the same request and allocation ids blocks a second issue.
  foreach(ImsDoc other in ims.Docs.Where(x=>x.Type=="FAC"&&!string.IsNullOrEmpty(x.ImportProvenance))){var id=FutureOrderCodec.Provenance(other.ImportProvenance);if(FutureOrderCodec.Text(id,"requestId")==record.RequestId&&FutureOrderCodec.Text(id,"allocationId")==plan.AllocationId)throw new InvalidOperationException("This allocation already has invoice "+other.No+". Open that invoice; do not issue it again.");}
  // Each planned quantity must still fit within the outstanding demand for its source row, so
  // demand reduced after drafting rejects the draft.
  var outstanding=store.Outstanding(record);foreach(var line in plan.Lines)if(line.ProposedInvoice>outstanding[line.SourceLineId])throw new InvalidOperationException("Demand changed after this draft. Review a fresh allocation.");
 // Write access is checked again after the validation work.
 RequireWrite(ims,document.WarehouseId);}
}
}
