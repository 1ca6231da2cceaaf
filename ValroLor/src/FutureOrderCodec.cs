/*
 * Converts future-order records, their frozen allocation plans and their invoice drafts to and
 * from the dictionary form handled by SupplierDeskJson. Anything malformed is rejected with
 * InvalidDataException. Reading goes through small strict accessors that check type, length and
 * range for each field, so a bad value fails at its own key. Encode runs Validate before
 * serialising and Decode runs it after rebuilding, so both directions enforce the same rules.
 * Validate also recomputes each plan's hash and decodes its stored draft, which ties the plan's
 * allocation arithmetic to the billable rows of that draft.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValroLor {
    /// <summary>
    /// All members are static, and the class holds no state apart from the culture constant.
    /// </summary>
    internal static class FutureOrderCodec {
        /// <summary>
        /// The invariant culture keeps number and timestamp parsing and formatting independent of
        /// the machine's regional settings.
        /// </summary>
        static readonly CultureInfo IC=CultureInfo.InvariantCulture;
        /// <summary>
        /// Returns a string field, or throws when the key is absent, the value is not a string, or
        /// it is too long. The cap is 2,097,152 characters for the "draft" key, which holds a whole
        /// serialised draft, and 16,000 for every other key.
        /// </summary>
        internal static string Text(Dictionary<string,object> d,string key){object v;if(!d.TryGetValue(key,out v)||!(v is string)||((string)v).Length>(key=="draft"?2097152:16000))throw new InvalidDataException("Missing or invalid future-order text: "+key);return (string)v;}
        /// <summary>
        /// Accepts only a boxed long or int and range-checks it as a long before narrowing, so an
        /// out-of-range value is rejected instead of wrapping. Every caller passes a high bound no
        /// larger than int.MaxValue, which keeps the cast exact.
        /// </summary>
        static int Int(Dictionary<string,object> d,string key,int low,int high){object v;long n;if(!d.TryGetValue(key,out v)||!(v is long||v is int)||!long.TryParse(Convert.ToString(v,IC),out n)||n<low||n>high)throw new InvalidDataException("Invalid future-order integer: "+key);return (int)n;}
        /// <summary>
        /// Identities must be exactly 32 lowercase hexadecimal characters, so uppercase or dashed
        /// forms fail. Null is tested as an empty string, so it fails too.
        /// </summary>
        internal static void Id(string id){if(!Regex.IsMatch(id??"","^[a-f0-9]{32}$"))throw new InvalidDataException("Invalid incoming-order identity.");}
        /// <summary>
        /// Hashes must be exactly 64 lowercase hexadecimal characters, and null fails the same way
        /// it does for identities.
        /// </summary>
        static void Hash(string value){if(!Regex.IsMatch(value??"","^[a-f0-9]{64}$"))throw new InvalidDataException("Invalid incoming-order hash.");}
        /// <summary>
        /// This only validates: the text must match the UTC pattern exactly, with three
        /// fractional-second digits and a trailing Z. The parsed value is discarded.
        /// </summary>
        static void Time(string value){DateTime t;if(!DateTime.TryParseExact(value,"yyyy-MM-dd'T'HH:mm:ss.fff'Z'",IC,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out t))throw new InvalidDataException("Invalid future-order UTC timestamp.");}
        /// <summary>
        /// Zero is allowed and only negative values are rejected; the same check serves quantities
        /// and prices.
        /// </summary>
        internal static void Quantity(decimal q){if(q<0)throw new InvalidDataException("Quantity/price must be a non-negative native decimal.");}
        /// <summary>
        /// Decimals travel as strings, and the text must be a plain non-negative number with no
        /// sign, exponent or leading zeros, at most 60 characters long. After parsing, the value is
        /// formatted back and compared with the input stripped of trailing fractional zeros, so a
        /// value that decimal would round is rejected. For example, "2.500" becomes canonical "2.5"
        /// and 2.500m formats as "2.5", so it passes; "7.0" trims to "7".
        /// </summary>
        static decimal Number(Dictionary<string,object> d,string k){string s=Text(d,k);decimal n;if(s.Length>60||!Regex.IsMatch(s,"^(?:0|[1-9][0-9]*)(?:\\.[0-9]+)?$")||!decimal.TryParse(s,NumberStyles.AllowDecimalPoint,IC,out n))throw new InvalidDataException("Invalid native decimal string: "+k);string canonical=s.Contains(".")?s.TrimEnd('0').TrimEnd('.'):s;if(n.ToString("0.############################",IC)!=canonical)throw new InvalidDataException("Future-order decimal cannot be represented exactly: "+k);return n;}
        /// <summary>
        /// Lists and nested objects must arrive as List&lt;object&gt; and
        /// Dictionary&lt;string,object&gt;; any other shape throws.
        /// </summary>
        static List<object> Array(Dictionary<string,object> d,string k){object v;if(!d.TryGetValue(k,out v)||!(v is List<object>))throw new InvalidDataException("Missing future-order list: "+k);return (List<object>)v;}
        static Dictionary<string,object> Obj(object o){var d=o as Dictionary<string,object>;if(d==null)throw new InvalidDataException("Invalid future-order object.");return d;}
        /// <summary>
        /// The provenance string must decode to exactly four keys: version (only 1), requestId and
        /// allocationId as identities, and allocationHash as a 64-character hash. The dictionary is
        /// returned only after all of these checks pass.
        /// </summary>
        internal static Dictionary<string,object> Provenance(string value){var d=SupplierDeskJson.Decode(value);if(d.Count!=4||Int(d,"version",1,1)!=1)throw new InvalidDataException("Unknown incoming-order provenance.");Id(Text(d,"requestId"));Id(Text(d,"allocationId"));Hash(Text(d,"allocationHash"));return d;}
        /// <summary>
        /// This is the single mapping from an allocation to its dictionary, shared by Allocations,
        /// PlanHash and the plans written by EncodeRecord. Renaming a key or adding a field here
        /// changes the input that PlanHash hashes, so hashes already stored on plans would stop
        /// matching in Validate.
        /// </summary>
        static object Allocation(IncomingOrderAllocation a){return new Dictionary<string,object>{{"id",a.SourceLineId},{"brand",a.Brand},{"reference",a.Reference},{"description",a.Description},{"item",a.ItemId},{"status",a.Status},{"requested",a.Requested},{"available",a.AvailableSnapshot},{"proposed",a.ProposedInvoice},{"shortage",a.Shortage},{"price",a.SalePrice}};}
        internal static string Allocations(List<IncomingOrderAllocation> list){return SupplierDeskJson.Encode(list.Select(Allocation).ToList());}
        /// <summary>
        /// The hash covers the request identity and the plan's identity, revision, creation time,
        /// draft hash and allocation lines. It does not cover the plan's own Hash or its DraftJson;
        /// the draft is bound indirectly through DocumentHash, which Validate checks against the
        /// decoded draft.
        /// </summary>
        internal static string PlanHash(string requestId,FutureOrderPlan p){return IncomingOrderDraft.Hash(SupplierDeskJson.Encode(new Dictionary<string,object>{{"requestId",requestId},{"allocationId",p.AllocationId},{"revision",p.Revision},{"createdUtc",p.CreatedUtc},{"documentHash",p.DocumentHash},{"lines",p.Lines.Select(Allocation).ToList()}}));}
        /// <summary>
        /// Only customer, header and line fields are written; DecodeDraft fills in the remaining
        /// document fields with fixed values.
        /// </summary>
        internal static string EncodeDraft(ImsDoc d){return SupplierDeskJson.Encode(new Dictionary<string,object>{{"customerId",d.CustomerId},{"company",d.CustName},{"address",d.CustAddress},{"phone",d.CustPhone},{"nif",d.CustNif},{"nis",d.CustNis},{"rc",d.CustRc},{"ai",d.CustAi},{"activity",d.CustActivity},{"professional",d.CustPro},{"country",d.CustCountry},{"registration",d.CustRegistration},{"date",d.Date},{"warehouse",d.WarehouseId},{"currency",d.Currency},{"lines",d.Lines.Select(x=>new Dictionary<string,object>{{"item",x.ItemId},{"number",x.Number},{"name",x.Name},{"qty",x.Qty},{"price",x.Price}}).ToList()}});}
        /// <summary>
        /// Rebuilds an invoice draft with fixed values that are not stored in the JSON: type FAC,
        /// cash payment, a due date equal to the date, a base currency equal to the currency, and a
        /// rate of 1. Draft lines need an item id of at least 1, unlike record lines where 0 is
        /// allowed. Quantity and price both go through the exact-decimal check.
        /// </summary>
        internal static ImsDoc DecodeDraft(string value){var d=SupplierDeskJson.Decode(value);var doc=new ImsDoc{Type="FAC",Date=Text(d,"date"),DueDate=Text(d,"date"),Payment="CASH",CustomerId=Int(d,"customerId",0,int.MaxValue),CustName=Text(d,"company"),CustAddress=Text(d,"address"),CustPhone=Text(d,"phone"),CustNif=Text(d,"nif"),CustNis=Text(d,"nis"),CustRc=Text(d,"rc"),CustAi=Text(d,"ai"),CustActivity=Text(d,"activity"),CustPro=SupplierDeskJson.Text(d,"professional")=="True",CustCountry=Text(d,"country"),CustRegistration=Text(d,"registration"),WarehouseId=Text(d,"warehouse"),Currency=Text(d,"currency"),BaseCurrency=Text(d,"currency"),FxRate=1m};foreach(var obj in Array(d,"lines")){var l=Obj(obj);doc.Lines.Add(new ImsLine{ItemId=Int(l,"item",1,int.MaxValue),Number=Text(l,"number"),Name=Text(l,"name"),Qty=Number(l,"qty"),Price=Number(l,"price")});}return doc;}
        /// <summary>
        /// Version is always written as 1, the only value Decode accepts. Events are stored as
        /// plain strings.
        /// </summary>
        static Dictionary<string,object> EncodeRecord(FutureOrderRecord r){return new Dictionary<string,object>{{"version",1},{"requestId",r.RequestId},{"operationId",r.OperationId},{"payloadHash",r.PayloadHash},{"revision",r.Revision},{"createdUtc",r.CreatedUtc},{"updatedUtc",r.UpdatedUtc},{"createdBy",r.CreatedBy},{"status",r.Status},{"customerId",r.CustomerId},{"company",r.Company},{"address",r.Address},{"sourceNo",r.SourceDocumentNo},{"sourceDate",r.SourceDocumentDate},{"file",r.SourceFileName},{"sourceSha256",r.SourceSha256},{"sourcePath",r.SourcePath},{"warehouse",r.WarehouseId},{"currency",r.Currency},{"cancelReason",r.CancelReason},{"cancelledUtc",r.CancelledUtc},{"lines",r.Lines.Select(l=>new Dictionary<string,object>{{"id",l.SourceLineId},{"brand",l.Brand},{"reference",l.Reference},{"description",l.Description},{"unit",l.Unit},{"evidence",l.OriginalText},{"sheet",l.Sheet},{"page",l.Page},{"row",l.Row},{"item",l.ItemId},{"catalogue",l.CatalogId},{"resolution",l.ResolutionState},{"sourcePrice",l.SourcePriceText},{"sourceCurrency",l.SourceCurrency},{"quantityText",l.QuantityText},{"requested",l.Requested},{"available",l.AvailableAtCreation},{"shortage",l.ShortageAtCreation},{"cancelled",l.Cancelled}}).ToList()},{"plans",r.Plans.Select(p=>new Dictionary<string,object>{{"id",p.AllocationId},{"revision",p.Revision},{"hash",p.Hash},{"documentHash",p.DocumentHash},{"createdUtc",p.CreatedUtc},{"draft",p.DraftJson},{"lines",p.Lines.Select(Allocation).ToList()}}).ToList()},{"events",r.Events.Cast<object>().ToList()}};}
        /// <summary>
        /// Validating first means an inconsistent record throws here and is never serialised.
        /// </summary>
        internal static string Encode(FutureOrderRecord r){Validate(r);return SupplierDeskJson.Encode(EncodeRecord(r));}
        /// <summary>
        /// Page may be -1 while row starts at 0, and each event must be a string of at most 8,000
        /// characters. Validate runs last so that the cross-field rules apply to the fully built
        /// record.
        /// </summary>
        internal static FutureOrderRecord Decode(string json){var d=SupplierDeskJson.Decode(json);Int(d,"version",1,1);var r=new FutureOrderRecord{RequestId=Text(d,"requestId"),OperationId=Text(d,"operationId"),PayloadHash=Text(d,"payloadHash"),Revision=Int(d,"revision",1,int.MaxValue),CreatedUtc=Text(d,"createdUtc"),UpdatedUtc=Text(d,"updatedUtc"),CreatedBy=Text(d,"createdBy"),Status=Text(d,"status"),CustomerId=Int(d,"customerId",0,int.MaxValue),Company=Text(d,"company"),Address=Text(d,"address"),SourceDocumentNo=Text(d,"sourceNo"),SourceDocumentDate=Text(d,"sourceDate"),SourceFileName=Text(d,"file"),SourceSha256=Text(d,"sourceSha256"),SourcePath=Text(d,"sourcePath"),WarehouseId=Text(d,"warehouse"),Currency=Text(d,"currency"),CancelReason=Text(d,"cancelReason"),CancelledUtc=Text(d,"cancelledUtc")};foreach(var o in Array(d,"lines")){var l=Obj(o);r.Lines.Add(new FutureOrderLine{SourceLineId=Text(l,"id"),Brand=Text(l,"brand"),Reference=Text(l,"reference"),Description=Text(l,"description"),Unit=Text(l,"unit"),OriginalText=Text(l,"evidence"),Sheet=Text(l,"sheet"),Page=Int(l,"page",-1,1000000),Row=Int(l,"row",0,1000000),ItemId=Int(l,"item",0,int.MaxValue),CatalogId=Text(l,"catalogue"),ResolutionState=Text(l,"resolution"),SourcePriceText=Text(l,"sourcePrice"),SourceCurrency=Text(l,"sourceCurrency"),QuantityText=Text(l,"quantityText"),Requested=Number(l,"requested"),AvailableAtCreation=Number(l,"available"),ShortageAtCreation=Number(l,"shortage"),Cancelled=Number(l,"cancelled")});}foreach(var o in Array(d,"plans")){var p=Obj(o);var plan=new FutureOrderPlan{AllocationId=Text(p,"id"),Revision=Int(p,"revision",1,int.MaxValue),Hash=Text(p,"hash"),DocumentHash=Text(p,"documentHash"),CreatedUtc=Text(p,"createdUtc"),DraftJson=Text(p,"draft")};foreach(var lo in Array(p,"lines")){var l=Obj(lo);plan.Lines.Add(new IncomingOrderAllocation{SourceLineId=Text(l,"id"),Brand=Text(l,"brand"),Reference=Text(l,"reference"),Description=Text(l,"description"),ItemId=Int(l,"item",0,int.MaxValue),Status=Text(l,"status"),Requested=Number(l,"requested"),AvailableSnapshot=Number(l,"available"),ProposedInvoice=Number(l,"proposed"),Shortage=Number(l,"shortage"),SalePrice=Number(l,"price")});}r.Plans.Add(plan);}foreach(var e in Array(d,"events")){if(!(e is string)||((string)e).Length>8000)throw new InvalidDataException("Invalid future-order audit event.");r.Events.Add((string)e);}Validate(r);return r;}
        /// <summary>
        /// Checks record rules first, then each plan. Request and operation identities must be
        /// equal, status must be open or cancelled (cancelled needs a timestamp and a reason), and
        /// line ids must be unique. Each allocation must name a known line once per plan, with
        /// requested equal to proposed plus shortage, proposed within the available snapshot, and
        /// status "Not Available" exactly when shortage is positive; for example, 10 requested
        /// against 6 available gives proposed 6 and shortage 4. Allocations are then grouped by
        /// item: 3 and 2 of item 42 at price 5 need one draft row for item 42 with quantity 5 and
        /// price 5.
        /// </summary>
        internal static void Validate(FutureOrderRecord r){Id(r.RequestId);Id(r.OperationId);Hash(r.PayloadHash);Time(r.CreatedUtc);Time(r.UpdatedUtc);if(r.RequestId!=r.OperationId||r.Revision<1||(r.Status!="open"&&r.Status!="cancelled")||string.IsNullOrWhiteSpace(r.Company)||r.CustomerId<0||r.Lines.Count<1||r.Lines.Count>2000||r.Plans.Count<1||r.Plans.Count>1000||r.Events.Count>5000||!Regex.IsMatch(r.Currency??"","^[A-Z]{3}$")||(r.WarehouseId!="main"&&!Regex.IsMatch(r.WarehouseId??"","^WH-[a-f0-9]{32}$")))throw new InvalidDataException("Invalid future-order request.");if(r.Status=="cancelled"){Time(r.CancelledUtc);if(string.IsNullOrWhiteSpace(r.CancelReason))throw new InvalidDataException("Missing cancellation reason.");}var ids=new HashSet<string>(StringComparer.Ordinal);foreach(var l in r.Lines){if(string.IsNullOrWhiteSpace(l.SourceLineId)||l.SourceLineId.Length>160||!ids.Add(l.SourceLineId)||l.Requested<=0||l.ItemId<0||!new[]{"exact","unmatched","ambiguous","conflict"}.Contains(l.ResolutionState))throw new InvalidDataException("Invalid future-order source line.");foreach(var q in new[]{l.Requested,l.AvailableAtCreation,l.ShortageAtCreation,l.Cancelled})Quantity(q);if(l.ShortageAtCreation>l.Requested||l.Cancelled>l.Requested)throw new InvalidDataException("Invalid future-order line arithmetic.");}var plans=new HashSet<string>(StringComparer.Ordinal);foreach(var p in r.Plans){Id(p.AllocationId);Time(p.CreatedUtc);Hash(p.DocumentHash);Hash(p.Hash);if(!plans.Add(p.AllocationId)||p.Revision<1||p.Revision>r.Revision||p.Hash!=PlanHash(r.RequestId,p)||p.Lines.Count==0||p.Lines.Count>r.Lines.Count)throw new InvalidDataException("Invalid frozen future-order plan.");var covered=new HashSet<string>(StringComparer.Ordinal);foreach(var a in p.Lines){if(!ids.Contains(a.SourceLineId)||!covered.Add(a.SourceLineId)||a.ItemId<0||a.Requested<=0||a.Requested!=a.ProposedInvoice+a.Shortage||a.ProposedInvoice>a.AvailableSnapshot||(a.ItemId==0&&a.ProposedInvoice>0)||a.Status!=(a.Shortage>0?"Not Available":"Available")||a.Requested>r.Lines.Single(x=>x.SourceLineId==a.SourceLineId).Requested)throw new InvalidDataException("Invalid allocation arithmetic.");foreach(var q in new[]{a.Requested,a.AvailableSnapshot,a.ProposedInvoice,a.Shortage,a.SalePrice})Quantity(q);}var draft=DecodeDraft(p.DraftJson);if(IncomingOrderDraft.DocumentHash(draft)!=p.DocumentHash||draft.CustomerId!=r.CustomerId||draft.CustName!=r.Company||draft.CustAddress!=r.Address||draft.WarehouseId!=r.WarehouseId||draft.Currency!=r.Currency)throw new InvalidDataException("Frozen draft does not match its request.");var groups=p.Lines.Where(x=>x.ProposedInvoice>0).GroupBy(x=>x.ItemId).ToList();if(groups.Count!=draft.Lines.Count||draft.Lines.Select(x=>x.ItemId).Distinct().Count()!=draft.Lines.Count)throw new InvalidDataException("Frozen billable rows disagree.");foreach(var group in groups){var bill=draft.Lines.SingleOrDefault(x=>x.ItemId==group.Key);if(bill==null||group.Sum(x=>x.ProposedInvoice)!=bill.Qty||group.Any(x=>x.SalePrice!=bill.Price))throw new InvalidDataException("Frozen quantities and prices disagree.");}}}
    }
}
