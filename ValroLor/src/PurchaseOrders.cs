/*
 * Stores purchase orders as one XML file per order in a "purchasing" folder under the inventory
 * store. Every change reloads the order, checks the caller's revision, validates it, raises the
 * revision and rewrites the file through a temporary file. Orders move from draft to ordered and
 * then to partial or received, or to cancelled; archiving is limited to draft, cancelled and
 * received orders. Receiving has two phases: the receipt is first saved as pending in the order
 * file, then posted to stock through the inventory store, then saved again as posted. Repeating a
 * Receive call with the same operation id, or calling RecoverPending, re-runs the posting step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
namespace ValroLor
{
    public sealed class PurchaseStore
    {
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(PurchaseOrder));
        /// <summary>
        /// Order ids are "PO-", a four-digit year and a 4 to 8 digit sequence; NextId reads the
        /// sequence from character 8 onward.
        /// </summary>
        private static readonly Regex OrderId = new Regex("^PO-[0-9]{4}-[0-9]{4,8}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Receipt ids are "POR-" plus 32 lowercase hex digits, which is exactly the form
        /// NewReceiptId produces with Guid format "N".
        /// </summary>
        private static readonly Regex ReceiptId = new Regex("^POR-[a-f0-9]{32}$", RegexOptions.CultureInvariant);
        public const int FormatVersion = 1;
        public readonly string Folder;
        private readonly ImsStore ims;
        /// <summary>
        /// Static hook shared by all instances; Hit passes it named points in the write and receipt
        /// paths, and when it is null those calls do nothing.
        /// </summary>
        internal static Action<string> Checkpoint;
        /// <summary>
        /// Requires a matching revision and no pending receipts. Asking for the flag the order
        /// already has returns it unchanged, with no write and no revision bump.
        /// </summary>
        public PurchaseOrder SetArchived(string id, int expectedRevision, bool archived) {
            Guard();
            PurchaseOrder order = Load(id);
            if (order.Revision != expectedRevision || order.HasPendingReceipts) throw new InvalidOperationException(PurchaseText.T("poErrChanged"));
            if (order.Status != "draft" && order.Status != "cancelled" && order.Status != "received") throw new InvalidOperationException(PurchaseText.T("poErrArchive"));
            if (order.Archived == archived) return order;
            order.Archived = archived; Event(order, archived ? "archived" : "restored", archived ? "Hidden from active orders; history retained" : "Returned to active orders"); Write(order, archived ? "archived" : "restored"); return order;
        }
        public PurchaseStore(ImsStore inventory) {
            if (inventory == null) throw new ArgumentNullException("inventory");
            ims = inventory; Folder = Path.Combine(ims.Folder, "purchasing"); PurchaseText.Add();
        }
        /// <summary>
        /// Reports write ability without throwing: the inventory must be loaded and not read-only,
        /// and the plan and employee permissions must be present.
        /// </summary>
        public bool CanWrite { get { return ims.Loaded && !ims.ReadOnly && PlanAccess.Has("purchasing") && EmployeeAccess.Has("purchasing.write") && EmployeeAccess.Has("data.write"); } }
        private void Guard() { PlanAccess.Require("purchasing"); EmployeeAccess.Require("purchasing.write"); ims.Guard(); }
        private void GuardRead() { PlanAccess.Require("purchasing"); EmployeeAccess.Require("purchasing.read"); }
        /// <summary>
        /// UTC time with milliseconds and a trailing Z, formatted with the invariant culture so the
        /// result does not depend on the machine's locale.
        /// </summary>
        private static string Now() { return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", IC); }
        private static void Hit(string point) { Action<string> h = Checkpoint; if (h != null) h(point); }
        /// <summary>
        /// Null becomes empty and the value is trimmed before the length check. Control characters
        /// other than CR, LF and tab are rejected, so "  abc\n " is returned as "abc".
        /// </summary>
        private static string Text(string value, int max) {
            string s = (value ?? "").Trim();
            if (s.Length > max || s.Any(c => char.IsControl(c) && c != '\r' && c != '\n' && c != '\t')) throw new InvalidOperationException(PurchaseText.T("poErrText"));
            return s;
        }
        /// <summary>
        /// Trims and upper-cases the code and maps "DA" to "DZD". Empty input stays empty and later
        /// fails the three-letter check in ValidateCurrency.
        /// </summary>
        public static string CanonicalCurrency(string currency) { string c = (currency ?? "").Trim().ToUpperInvariant(); return c == "DA" ? "DZD" : c; }
        public string InventoryCurrency { get { return CurrencyLedger.BaseCurrency(ims); } }
        /// <summary>
        /// The id is matched against the order pattern before it is combined into a path, so only
        /// well-formed names reach the folder.
        /// </summary>
        private string PathOf(string id) { if (!OrderId.IsMatch(id ?? "")) throw new InvalidOperationException(PurchaseText.T("poErrId")); return Path.Combine(Folder, id + ".xml"); }
        public static string NewReceiptId() { return "POR-" + Guid.NewGuid().ToString("N"); }
        /// <summary>
        /// Null or empty means "main"; any other value must be "WH-" plus 32 lowercase hex digits.
        /// </summary>
        private static string Warehouse(string id) { string value = string.IsNullOrEmpty(id) ? "main" : id; if (value != "main" && !Regex.IsMatch(value, "^WH-[a-f0-9]{32}$")) throw new InvalidOperationException(PurchaseText.T("poErrItem")); return value; }
        /// <summary>
        /// Needs only read permission. Both currencies start as the inventory base currency, and
        /// the FX source uses the same text that ValidateDraft sets when the currencies are equal.
        /// </summary>
        public PurchaseOrder NewOrder() { GuardRead(); return new PurchaseOrder{Date=ImsStore.Today(),Currency=InventoryCurrency,StockCurrency=InventoryCurrency,FxDate=ImsStore.Today(),FxSource="same currency"}; }
        /// <summary>
        /// Files are taken in descending path order. A file that fails to load becomes an
        /// "unreadable" placeholder that keeps the error message, but UnauthorizedAccessException
        /// still propagates. Read permission is checked again after the loop, before the list is
        /// returned.
        /// </summary>
        public List<PurchaseOrder> List() {
            GuardRead(); var result = new List<PurchaseOrder>(); if (!Directory.Exists(Folder)) return result;
            foreach (var path in Directory.GetFiles(Folder, "PO-*.xml").OrderByDescending(x=>x)) {
                string id = Path.GetFileNameWithoutExtension(path); if (!OrderId.IsMatch(id)) continue;
                try { result.Add(Load(id)); } catch(UnauthorizedAccessException) { throw; } catch(Exception ex) { result.Add(new PurchaseOrder{Id=id,Status="unreadable",LoadError=ex.Message}); }
            }
            GuardRead(); return result;
        }
        /// <summary>
        /// The id stored inside the file must match the file name. ValidateStored also normalizes
        /// warehouse ids, and Recalculate fills in the derived fields.
        /// </summary>
        public PurchaseOrder Load(string id) {
            GuardRead(); PurchaseOrder order=Read(PathOf(id));
            if (order.Id!=id) throw new InvalidDataException(PurchaseText.T("poErrId")); ValidateStored(order); order.Recalculate(); GuardRead(); return order;
        }
        /// <summary>
        /// Rejects empty files and files over 8 MiB. DTDs are prohibited and no resolver is set, so
        /// the reader never loads external entities.
        /// </summary>
        private static PurchaseOrder Read(string path) {
            var fileInfo = new FileInfo(path); if (!fileInfo.Exists) throw new FileNotFoundException(PurchaseText.T("poErrMissing"));
            if (fileInfo.Length<=0 || fileInfo.Length>8*1024*1024) throw new InvalidDataException(PurchaseText.T("poErrFile"));
            using (var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)) using (var reader=XmlReader.Create(stream,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=8*1024*1024})) return (PurchaseOrder)Serializer.Deserialize(reader);
        }
        /// <summary>
        /// UTF-8 without a BOM. The writer is disposed by the inner using, which flushes it before
        /// the stream length is checked against the 8 MiB limit.
        /// </summary>
        private static byte[] Bytes(PurchaseOrder order) { using (var stream=new MemoryStream()) { using(var writer=XmlWriter.Create(stream,new XmlWriterSettings{Encoding=new UTF8Encoding(false),Indent=true}))Serializer.Serialize(writer,order); if(stream.Length>8*1024*1024)throw new InvalidOperationException(PurchaseText.T("poErrFile"));return stream.ToArray();} }
        /// <summary>
        /// Deep copy through a serialize and deserialize round trip, so SaveDraft never changes the
        /// caller's object. XmlIgnore members are not carried across.
        /// </summary>
        private static PurchaseOrder Copy(PurchaseOrder order) { byte[] bytes=Bytes(order);using(var stream=new MemoryStream(bytes))return (PurchaseOrder)Serializer.Deserialize(stream); }
        /// <summary>
        /// Structural check used on both load and write. Any failure here marks the file as bad
        /// rather than reporting a user input error.
        /// </summary>
        private static void ValidateStored(PurchaseOrder order) {
            if(order==null||order.Version!=1||order.Revision<1||!OrderId.IsMatch(order.Id??"")||!new[]{"draft","ordered","partial","received","cancelled"}.Contains(order.Status)||order.Lines==null||order.Receipts==null||order.Events==null||order.Lines.Count>1000||order.Receipts.Count>2000||order.Events.Count>10000)throw new InvalidDataException(PurchaseText.T("poErrFile"));
            var lineIds=new HashSet<string>(StringComparer.Ordinal);order.WarehouseId=Warehouse(order.WarehouseId);foreach(var line in order.Lines){if(line==null||!Regex.IsMatch(line.Id??"","^L[a-f0-9]{32}$")||!lineIds.Add(line.Id)||line.ItemId<=0||line.Quantity<=0||line.Quantity>1000000000||line.UnitPrice<0||line.UnitPrice>1000000000000m)throw new InvalidDataException(PurchaseText.T("poErrFile"));}
            // An order past draft must have at least one line unless it was cancelled.
            if(order.Status!="draft"&&order.Lines.Count==0&&order.Status!="cancelled") throw new InvalidDataException(PurchaseText.T("poErrLines"));
            // Received quantities are summed per order line across all receipts, pending and
            // posted. For example, a line of 10 with receipts of 6 and 5 reaches 11 and fails with
            // poErrOver.
            var receiptIds=new HashSet<string>(StringComparer.Ordinal);var received=new Dictionary<string,decimal>();
            foreach(var receipt in order.Receipts){
                if(receipt==null||!ReceiptId.IsMatch(receipt.Id??"")||!receiptIds.Add(receipt.Id)||(receipt.State!="pending"&&receipt.State!="posted")||receipt.Lines==null||receipt.Lines.Count==0||receipt.Lines.Count>1000)throw new InvalidDataException(PurchaseText.T("poErrFile"));receipt.WarehouseId=Warehouse(receipt.WarehouseId);var seenLines=new HashSet<string>();
                // Each receipt line's stored cost must equal the cost recomputed from the current
                // price and rate, so changing either after a receipt makes the file fail to load.
                foreach(var entry in receipt.Lines){var line=order.Lines.FirstOrDefault(x=>x.Id==entry.OrderLineId);if(line==null||!seenLines.Add(entry.OrderLineId)||line.ItemId!=entry.ItemId||entry.Quantity<=0||entry.UnitCost<0||entry.UnitCost!=ReceiptCost(order,line))throw new InvalidDataException(PurchaseText.T("poErrFile"));decimal done;received.TryGetValue(line.Id,out done);received[line.Id]=done+entry.Quantity;if(received[line.Id]>line.Quantity)throw new InvalidDataException(PurchaseText.T("poErrOver"));}
            }
            // A draft or cancelled order must not carry pending receipts.
            if((order.Status=="draft"||order.Status=="cancelled")&&order.HasPendingReceipts)throw new InvalidDataException(PurchaseText.T("poErrPending"));
            ValidateCurrency(order);
        }
        /// <summary>
        /// Converts the order price into stock currency, rounded to 4 places with midpoints away
        /// from zero. For example, a price of 1.00005 at a rate of 1 gives 1.0001.
        /// </summary>
        private static decimal ReceiptCost(PurchaseOrder order,PurchaseLine line){return Math.Round(line.UnitPrice*order.ExchangeRate,4,MidpointRounding.AwayFromZero);}
        /// <summary>
        /// Both codes must be three upper-case letters and the rate must be above 0 and at most
        /// 1e9. Equal currencies require a rate of exactly 1. Different currencies require an FX
        /// date that parses and is not in the future, and a non-blank source other than "same
        /// currency".
        /// </summary>
        private static void ValidateCurrency(PurchaseOrder order){
            if(!Regex.IsMatch(order.Currency??"","^[A-Z]{3}$")||!Regex.IsMatch(order.StockCurrency??"","^[A-Z]{3}$")||order.ExchangeRate<=0||order.ExchangeRate>1000000000)throw new InvalidOperationException(PurchaseText.T("poErrCurrency"));
            if(order.Currency==order.StockCurrency){if(order.ExchangeRate!=1)throw new InvalidOperationException(PurchaseText.T("poErrCurrency"));}
            else{DateTime fx;if(!DateTime.TryParseExact(order.FxDate??"","yyyy-MM-dd",IC,DateTimeStyles.None,out fx)||fx>DateTime.Today||string.IsNullOrWhiteSpace(order.FxSource)||string.Equals(order.FxSource.Trim(), "same currency", StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException(PurchaseText.T("poErrFx"));}
        }
        /// <summary>
        /// Set issue to false when saving a draft and true when placing the order. Only draft saves
        /// refresh the warehouse name and the line brand, number and description from inventory, so
        /// placing an order keeps the last saved snapshot.
        /// </summary>
        private void ValidateDraft(PurchaseOrder order,bool issue) {
            order.Supplier=Text(order.Supplier,500);order.SupplierReference=Text(order.SupplierReference,500);order.Notes=Text(order.Notes,12000);
            // Text rejects anything longer than two characters before the regex runs, so "DZA"
            // fails with poErrText.
            order.SupplierCountry = Text(order.SupplierCountry, 2).ToUpperInvariant();
            if (order.SupplierCountry != "" && !Regex.IsMatch(order.SupplierCountry, "^[A-Z]{2}$")) throw new InvalidOperationException("Use a two-letter supplier country code.");
            PartyRegistration.Validate(order.SupplierRegistration);
            order.Currency=CanonicalCurrency(order.Currency);order.StockCurrency=CanonicalCurrency(order.StockCurrency);order.FxDate=Text(order.FxDate,10);order.FxSource=Text(order.FxSource,500);
            order.WarehouseId=Warehouse(order.WarehouseId);ims.CheckWarehouseWrite(order.WarehouseId);if(!issue)order.WarehouseName=ims.WarehouseName(order.WarehouseId);
            // This runs before ValidateCurrency, so a same-currency order always passes with rate
            // 1, whatever the caller sent.
            if(order.Currency==order.StockCurrency){order.ExchangeRate=1;order.FxSource="same currency";}
            ValidateCurrency(order);
            DateTime date;if(!DateTime.TryParseExact(order.Date??"","yyyy-MM-dd",IC,DateTimeStyles.None,out date)||date>DateTime.Today)throw new InvalidOperationException(PurchaseText.T("poErrDate"));
            // Drafts may have no lines and no supplier; placing the order needs both.
            if(order.Lines==null||order.Lines.Count>1000||(issue&&order.Lines.Count==0))throw new InvalidOperationException(PurchaseText.T("poErrLines"));if(issue&&order.Supplier=="")throw new InvalidOperationException(PurchaseText.T("poErrSupplier"));
            var ids=new HashSet<string>();ImsItem item;
            // Every item must exist in inventory. Lines without an id get "L" plus a new Guid, and
            // supplied ids must be well-formed and unique within the order.
            foreach(var line in order.Lines){if(line==null||!ims.Items.TryGetValue(line.ItemId,out item))throw new InvalidOperationException(PurchaseText.T("poErrItem"));if(line.Quantity<=0||line.Quantity>1000000000||line.UnitPrice<0||line.UnitPrice>1000000000000m)throw new InvalidOperationException(PurchaseText.T("poErrQty"));if(string.IsNullOrEmpty(line.Id))line.Id="L"+Guid.NewGuid().ToString("N");if(!Regex.IsMatch(line.Id,"^L[a-f0-9]{32}$")||!ids.Add(line.Id))throw new InvalidOperationException(PurchaseText.T("poErrId"));if(!issue){line.Brand=item.Brand;line.Number=item.Number;line.Description=item.Name;}ReceiptCost(order,line);}
        }
        /// <summary>
        /// Takes the highest sequence among existing files for the year and adds one, padded to at
        /// least four digits; if PO-2024-0007 exists, the result is PO-2024-0008. The 99999999
        /// ceiling matches the pattern's eight-digit limit. The date has already passed
        /// ValidateDraft, so Substring(0,4) is the year.
        /// </summary>
        private string NextId(string date) {
            string prefix="PO-"+date.Substring(0,4);int max=0;if(Directory.Exists(Folder))foreach(var path in Directory.GetFiles(Folder,prefix+"-*.xml")){string id=Path.GetFileNameWithoutExtension(path);int n;if(OrderId.IsMatch(id)&&int.TryParse(id.Substring(8),NumberStyles.None,IC,out n))max=Math.Max(max,n);}if(max>=99999999)throw new InvalidOperationException(PurchaseText.T("poErrId"));return prefix+"-"+(max+1).ToString("0000",IC);
        }
        /// <summary>
        /// Appends a history entry stamped with the current actor and UTC time; a null detail is
        /// stored as empty.
        /// </summary>
        private static void Event(PurchaseOrder order,string action,string detail){order.Events.Add(new PurchaseEvent{WhenUtc=Now(),Actor=EmployeeAccess.CurrentActor,Action=action,Detail=detail??""});}
        private void Write(PurchaseOrder order,string action) {
            // The revision is raised and the whole order is validated before serializing, so a
            // file that fails ValidateStored is never written.
            Guard();order.Version=FormatVersion;order.Revision++;order.UpdatedUtc=Now();ValidateStored(order);byte[] bytes=Bytes(order);Directory.CreateDirectory(Folder);string path=PathOf(order.Id);string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            // The bytes go to a uniquely named temp file, are flushed to disk, and then
            // permissions are checked again. The real file is swapped in with File.Replace, which
            // keeps the previous version as .bak, or with a move on the first write. The finally
            // block removes any temp file left behind.
            try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}Hit("before-order-commit");Guard();if(File.Exists(path))File.Replace(temp,path,path+".bak",true);else File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}
            // Audit failures are swallowed, so a committed order file is not reported as failed.
            try{ims.Audit("purchase-"+action,order.Id,(order.Supplier??"")+" | "+order.Status);}catch(Exception){}
        }
        /// <summary>
        /// An empty Id means a new order. For an existing id, the saved file must still be an
        /// unarchived draft at the caller's revision. History, receipts and creation time always
        /// come from the saved file, never from the input.
        /// </summary>
        public PurchaseOrder SaveDraft(PurchaseOrder input) {
            Guard();if(input==null)throw new ArgumentNullException("input");PurchaseOrder order=Copy(input);
            if(order.Id!=""){PurchaseOrder saved=Load(order.Id);if(saved.Archived||saved.Status!="draft"||saved.Revision!=order.Revision)throw new InvalidOperationException(PurchaseText.T("poErrChanged"));order.Events=saved.Events;order.Receipts=saved.Receipts;order.CreatedUtc=saved.CreatedUtc;}
            else{order.Revision=0;order.Receipts=new List<PurchaseReceipt>();order.Events=new List<PurchaseEvent>();order.CreatedUtc=Now();}
            order.Archived=false;order.Status="draft";ValidateDraft(order,false);if(order.Id=="")order.Id=NextId(order.Date);
            Event(order,"draft","Saved draft");Write(order,"draft");order.Recalculate();return order;
        }
        /// <summary>
        /// Draft rules are checked again in issue mode, then business approval is required and the
        /// stock currency must equal the current inventory base currency. Company name and address
        /// are copied from settings (empty if absent) and frozen with the order.
        /// </summary>
        public PurchaseOrder Order(string id,int expectedRevision) {
            Guard();PurchaseOrder order=Load(id);if(order.Archived||order.Status!="draft"||order.Revision!=expectedRevision)throw new InvalidOperationException(PurchaseText.T("poErrChanged"));ValidateDraft(order,true);new BusinessApprovalStore(ims).RequireApproved(order);if(order.StockCurrency!=InventoryCurrency)throw new InvalidOperationException(PurchaseText.T("poErrStockCurrency"));
            string value;order.Company=ims.Settings.TryGetValue("company",out value)?value:"";order.CompanyAddress=ims.Settings.TryGetValue("address",out value)?value:"";order.Status="ordered";Event(order,"ordered","Supplier and currency snapshot frozen");Write(order,"ordered");return order;
        }
        /// <summary>
        /// Needs the cancel permission plus the write guard and a non-blank reason of up to 2000
        /// characters. Drafts, ordered and partial orders can be cancelled, but not while a receipt
        /// is pending.
        /// </summary>
        public PurchaseOrder Cancel(string id,int expectedRevision,string reason) {
            EmployeeAccess.Require("purchasing.cancel");Guard();PurchaseOrder order=Load(id);reason=Text(reason,2000);if(reason=="")throw new InvalidOperationException(PurchaseText.T("poErrReason"));
            if(order.Archived||order.Revision!=expectedRevision||order.Status=="received"||order.Status=="cancelled")throw new InvalidOperationException(PurchaseText.T("poErrChanged"));if(order.HasPendingReceipts)throw new InvalidOperationException(PurchaseText.T("poErrPending"));
            order.Status="cancelled";order.CancelReason=reason;Event(order,"cancelled",reason);Write(order,"cancelled");return order;
        }
        /// <summary>
        /// A null warehouse falls back to the existing receipt's warehouse or the order's
        /// warehouse.
        /// </summary>
        public PurchaseOrder Receive(string id,string operationId,string date,string reference,IList<PurchaseReceiveLine> quantities) {
            return Receive(id,operationId,date,reference,quantities,null);
        }
        /// <summary>
        /// The operation id is the caller's idempotency key, normally made with NewReceiptId.
        /// </summary>
        public PurchaseOrder Receive(string id,string operationId,string date,string reference,IList<PurchaseReceiveLine> quantities,string warehouseId) {
            Guard(); PurchaseOrder order=Load(id); if(!ReceiptId.IsMatch(operationId??""))throw new InvalidOperationException(PurchaseText.T("poErrId"));
            PurchaseReceipt existing=order.Receipts.FirstOrDefault(x=>x.Id==operationId);string warehouse=Warehouse(warehouseId??(existing==null?order.WarehouseId:existing.WarehouseId));
            // A repeated operation must match the saved receipt exactly: warehouse, date,
            // reference, and line ids with quantities compared after sorting by line id. Posting
            // is then re-run without adding a new receipt.
            if(existing!=null){
                var requested=(quantities??new PurchaseReceiveLine[0]).OrderBy(x=>x.OrderLineId).ToList();var saved=existing.Lines.OrderBy(x=>x.OrderLineId).ToList();if(existing.WarehouseId!=warehouse||existing.Date!=date||existing.Reference!=Text(reference,500)||requested.Count!=saved.Count||requested.Where((x,n)=>x.OrderLineId!=saved[n].OrderLineId||x.Quantity!=saved[n].Quantity).Any())throw new InvalidOperationException(PurchaseText.T("poErrReceiptConflict"));
                return Post(order,existing);
            }
            if(order.Status!="ordered"&&order.Status!="partial")throw new InvalidOperationException(PurchaseText.T("poErrState"));if(order.HasPendingReceipts)throw new InvalidOperationException(PurchaseText.T("poErrPending"));
            // The date cannot be in the future or before the order date; an ordinal comparison
            // works because both dates use yyyy-MM-dd.
            DateTime receipt;if(!DateTime.TryParseExact(date??"","yyyy-MM-dd",IC,DateTimeStyles.None,out receipt)||receipt>DateTime.Today||string.CompareOrdinal(date,order.Date)<0)throw new InvalidOperationException(PurchaseText.T("poErrDate"));
            if(quantities==null||quantities.Count==0||quantities.Count>1000)throw new InvalidOperationException(PurchaseText.T("poErrLines"));ims.CheckWarehouseWrite(warehouse);
            PurchaseReceipt pending=new PurchaseReceipt{Id=operationId,Date=date,Reference=Text(reference,500),CreatedUtc=Now(),WarehouseId=warehouse,WarehouseName=ims.WarehouseName(warehouse)};var used=new HashSet<string>();
            // Each order line may appear once with a positive quantity no larger than what is
            // still outstanding. The unit cost is fixed at this moment.
            foreach(var entry in quantities){PurchaseLine line=order.Lines.FirstOrDefault(x=>x.Id==entry.OrderLineId);if(line==null||!used.Add(entry.OrderLineId))throw new InvalidOperationException(PurchaseText.T("poErrItem"));if(entry.Quantity<=0||entry.Quantity>line.Outstanding)throw new InvalidOperationException(PurchaseText.T("poErrOver"));pending.Lines.Add(new PurchaseReceiptLine{OrderLineId=line.Id,ItemId=line.ItemId,Quantity=entry.Quantity,UnitCost=ReceiptCost(order,line)});}
            if(order.StockCurrency!=InventoryCurrency)throw new InvalidOperationException(PurchaseText.T("poErrStockCurrency"));
            // The pending receipt is written to the order file before stock is touched. If posting
            // then fails, the receipt stays pending and can be finished by RecoverPending or by
            // repeating the same operation id.
            order.Receipts.Add(pending);Event(order,"receipt-prepared",pending.Id+" | "+pending.Reference);Write(order,"receipt-prepared");Hit("receipt-prepared");return Post(order,pending);
        }
        private PurchaseOrder Post(PurchaseOrder order,PurchaseReceipt receipt) {
            // Stock posting happens before the state check, so retrying an already posted receipt
            // still calls the inventory store with the same receipt id and order id; only the
            // order file update is skipped.
            Guard();ims.CheckWarehouseWrite(receipt.WarehouseId);if(order.StockCurrency!=InventoryCurrency)throw new InvalidOperationException(PurchaseText.T("poErrStockCurrency"));ims.ReceivePurchaseReceipt(receipt.Lines.Select(x=>new ImsReceiptLine{ItemId=x.ItemId,Qty=x.Quantity,UnitCost=x.UnitCost,WarehouseId=receipt.WarehouseId}).ToList(),order.Supplier,receipt.Id,order.Id);Hit("receipt-stock-posted");
            // The status becomes received once nothing is outstanding after Recalculate, and
            // partial otherwise.
            if(receipt.State=="posted"){order.Recalculate();return order;}receipt.State="posted";receipt.PostedUtc=Now();order.Recalculate();order.Status=order.OutstandingQuantity==0?"received":"partial";Event(order,"receipt-posted",receipt.Id+" | "+receipt.Reference);Write(order,"receipt-posted");return order;
        }
        public PurchaseOrder RecoverPending(string id) {
            // Ids of pending receipts are captured first, then each is posted in file order; any
            // failure stops the loop and leaves later receipts pending.
            Guard();PurchaseOrder order=Load(id);foreach(var receiptId in order.Receipts.Where(x=>x.State=="pending").Select(x=>x.Id).ToList()){PurchaseReceipt receipt=order.Receipts.First(x=>x.Id==receiptId);order=Post(order,receipt);}return order;
        }
    }
    public sealed class PurchaseLine {
        public string Id="";public int ItemId;public string Brand="",Number="",Description="";public decimal Quantity,UnitPrice;
        /// <summary>
        /// Received is not stored; it is filled in after loading. Outstanding never goes below
        /// zero, so 10 ordered with 4 received gives 6. Total is rounded through ImsStore.R2.
        /// </summary>
        [XmlIgnore]public decimal Received;[XmlIgnore]public decimal Outstanding{get{return Math.Max(0,Quantity-Received);}}[XmlIgnore]public decimal Total{get{return ImsStore.R2(Quantity*UnitPrice);}}
    }
    /// <summary>
    /// A caller's receive request: which order line and how much.
    /// </summary>
    public sealed class PurchaseReceiveLine {public string OrderLineId="";public decimal Quantity;}
    /// <summary>
    /// A stored receipt line, holding the item id and the cost in stock currency that were fixed
    /// when the receipt was prepared.
    /// </summary>
    public sealed class PurchaseReceiptLine {public string OrderLineId="";public int ItemId;public decimal Quantity,UnitCost;}
}
