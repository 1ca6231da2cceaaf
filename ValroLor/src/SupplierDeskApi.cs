/*
 * Runs two flows: stocktake count sessions and JSON calls to the Supplier Desk service.
 * StocktakeSessions snapshots selected items' warehouse quantities into a payload that carries its
 * own SHA-256 hash, and saves it under the inventory folder keyed by a GUID request id. It then
 * publishes, refreshes or revokes the session through CompanionApi and checks every server record
 * against the saved payload hash. SupplierDeskApi checks access, vets the operation, fields and
 * retry id, and POSTs to the buyer, join or supplier endpoint. It maps HTTP failures to
 * SupplierDeskException codes. Both classes re-run their access checks through guard callbacks
 * between steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Globalization;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace ValroLor {
 /// <summary>
 /// Snapshots are plain dictionaries: requestId, recordId (empty until published) and a payload
 /// with title, workspace, warehouse, expiry, lines and baselineHash.
 /// </summary>
 internal static class StocktakeSessions {
  /// <summary>
  /// Capture and Publish hold this lock, so two session writes in one process cannot overlap.
  /// </summary>
  internal static readonly object Sync = new object();
  /// <summary>
  /// Read access needs the stock plan plus stock.read and a loaded store; writes also need
  /// stock.write and whatever ims.Guard enforces.
  /// </summary>
  internal static void Require(ImsStore ims,bool write){ PlanAccess.Require("stock"); EmployeeAccess.Require("stock.read"); if(!ims.Loaded)throw new InvalidOperationException("Load inventory first."); if(write){EmployeeAccess.Require("stock.write"); ims.Guard();} }
  internal static string Text(Dictionary<string,object> d,string k){return SupplierDeskJson.Text(d,k);}
  /// <summary>
  /// Writes invariant digits with no trailing zeros, so 12.500m becomes "12.5" and 3m becomes "3".
  /// </summary>
  internal static string Decimal(decimal d){return d.ToString("0.############################",CultureInfo.InvariantCulture);}
  /// <summary>
  /// Accepts 1–12 whole digits and an optional 1–6 digit fraction; 12+1+6 gives the 19-character
  /// cap. "12.5" passes, while "-1", "1e3" and ".5" throw.
  /// </summary>
  internal static decimal CountNumber(string text){ decimal n; if(text==null||text.Length>19||!Regex.IsMatch(text,@"\A[0-9]{1,12}(?:\.[0-9]{1,6})?\z")||!decimal.TryParse(text,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out n))throw new FormatException("Enter a non-negative count with up to 12 whole digits and 6 decimal places."); return n;}
  /// <summary>
  /// Baselines may be negative but have no leading zeros: "-3.25" passes and "007" fails. Values
  /// decimal cannot hold also fail TryParse.
  /// </summary>
  internal static decimal Expected(Dictionary<string,object> d){decimal n;string t=Text(d,"expected"); if(!Regex.IsMatch(t,@"\A-?(?:0|[1-9][0-9]{0,28})(?:\.[0-9]{1,28})?\z")||!decimal.TryParse(t,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out n))throw new InvalidDataException("Damaged stocktake baseline quantity.");return n;}
  /// <summary>
  /// Sorts dictionary keys ordinally at every depth and keeps list order, so equal content always
  /// encodes to the same JSON text.
  /// </summary>
  static object Canonical(object value){var d=value as Dictionary<string,object>;if(d!=null){var o=new Dictionary<string,object>();foreach(string k in d.Keys.OrderBy(x=>x,StringComparer.Ordinal))o[k]=Canonical(d[k]);return o;}var l=value as List<object>;return l==null?value:l.Select(Canonical).ToList();}
  /// <summary>
  /// The result is 64 lowercase hex characters of SHA-256 over the canonical UTF-8 JSON.
  /// </summary>
  internal static string Hash(object value){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(SupplierDeskJson.Encode(Canonical(value))))).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// Hashes a shallow copy without its own baselineHash key, so a payload can store and later
  /// re-check its hash.
  /// </summary>
  internal static string BaselineHash(Dictionary<string,object> payload){var h=new Dictionary<string,object>(payload);h.Remove("baselineHash");return Hash(h);}
  /// <summary>
  /// Accepts only the 36-character hyphenated form and returns it in lowercase. Load requires the
  /// stored requestId to equal that form.
  /// </summary>
  static string RequestId(string requestId){Guid id;if(!Guid.TryParseExact(requestId,"D",out id))throw new InvalidDataException("A saved stocktake retry identity is required.");return id.ToString("D");}
  /// <summary>
  /// The file name is limited to GUID characters, so an id cannot leave the stocktake folder.
  /// </summary>
  static string PathFor(ImsStore ims,string id){return Path.Combine(ims.Folder,"stocktake",RequestId(id)+".json");}
  /// <summary>
  /// The write callback re-runs the write checks, so access lost while saving stops the save.
  /// </summary>
  static void Save(ImsStore ims,Dictionary<string,object> snapshot){Require(ims,true);byte[] b=Encoding.UTF8.GetBytes(SupplierDeskJson.Encode(snapshot));SupplierDeskStore.Atomic(PathFor(ims,Text(snapshot,"requestId")),b,()=>Require(ims,true),true);}
  /// <summary>
  /// Reads at most 2,097,152 bytes, then rejects a file whose stored requestId differs from its
  /// name before full snapshot validation.
  /// </summary>
  internal static Dictionary<string,object> Load(ImsStore ims,string id){Require(ims,false);var d=SupplierDeskJson.Decode(Encoding.UTF8.GetString(SupplierDeskStore.ReadBounded(PathFor(ims,id),2097152)));if(Text(d,"requestId")!=RequestId(id))throw new InvalidDataException("Stocktake identity conflict.");ValidateSnapshot(ims,d);return d;}
  /// <summary>
  /// Returns the newest 1,000 files by last write time, each loaded and validated as in Load.
  /// </summary>
  internal static List<Dictionary<string,object>> Local(ImsStore ims){Require(ims,false);string folder=Path.Combine(ims.Folder,"stocktake");var result=new List<Dictionary<string,object>>();if(!Directory.Exists(folder))return result;foreach(string file in Directory.GetFiles(folder,"*.json").OrderByDescending(File.GetLastWriteTimeUtc).Take(1000))result.Add(Load(ims,Path.GetFileNameWithoutExtension(file)));return result;}
  internal static Dictionary<string,object> Capture(ImsStore ims,int[] itemIds,string warehouseId,string title){lock(Sync){Require(ims,true); if(itemIds==null||itemIds.Length<1||itemIds.Length>1000||itemIds.Distinct().Count()!=itemIds.Length)throw new ArgumentException("Select 1–1,000 different inventory items."); title=(title??"").Trim();if(title.Length<1||title.Length>160||title.Any(char.IsControl))throw new ArgumentException("Use a short count title."); ims.CheckWarehouseWrite(warehouseId); ims.RefreshStocktakeJournal(); var lines=new List<object>();foreach(int id in itemIds.OrderBy(i=>i)){ImsItem current;if(!ims.Items.TryGetValue(id,out current))throw new ArgumentException("An inventory item no longer exists.");ims.RequireItemForNewTransaction(id);lines.Add(new Dictionary<string,object>{{"id",id.ToString(CultureInfo.InvariantCulture)},{"barcode",InventoryBarcode.Value(ims,id)},{"reference",Bound(current.Number,160)},{"brand",Bound(current.Brand,80)},{"description",Bound(current.Name,320)},{"bin",Bound(current.Location,160)},{"expected",Decimal(ims.WarehouseQuantity(id,warehouseId))},{"baselineMarker",ims.StocktakeMarker(id,warehouseId)}});}var payload=new Dictionary<string,object>{{"title",title},{"workspaceId",InventoryBarcode.WorkspaceId(ims)},{"warehouseId",warehouseId},{"warehouseName",ims.WarehouseName(warehouseId)},{"expiresAt",DateTime.UtcNow.AddHours(24).ToString("o",CultureInfo.InvariantCulture)},{"lines",lines}};payload["baselineHash"]=BaselineHash(payload);var s=new Dictionary<string,object>{{"requestId",Guid.NewGuid().ToString("D")},{"payload",payload},{"recordId",""}};Save(ims,s);return s;}}
  /// <summary>
  /// Null becomes empty; text over n characters or with control characters makes the whole capture
  /// fail.
  /// </summary>
  static string Bound(string text,int n){text=text??"";if(text.Length>n||text.Any(char.IsControl))throw new ArgumentException("A selected item has an unsupported long reference, name or bin. Edit it before publishing.");return text;}
  /// <summary>
  /// Rejects a snapshot whose workspace, self-hash or 1–1,000 line count does not match. Each line
  /// needs a unique unsigned id of at least 1 whose barcode resolves back to that id, a
  /// 64-character marker and a parsable baseline. Returns the payload.
  /// </summary>
  internal static Dictionary<string,object> ValidateSnapshot(ImsStore ims,Dictionary<string,object> snapshot){Require(ims,false);RequestId(Text(snapshot,"requestId"));var p=SupplierDeskJson.Obj(snapshot,"payload");var lines=SupplierDeskJson.Arr(p,"lines");if(Text(p,"workspaceId")!=InventoryBarcode.WorkspaceId(ims)||Text(p,"baselineHash")!=BaselineHash(p)||lines.Count<1||lines.Count>1000)throw new InvalidDataException("This stocktake does not match the saved workspace snapshot.");var seen=new HashSet<string>();foreach(object o in lines){var d=SupplierDeskJson.Obj(o);int n;if(!seen.Add(Text(d,"id"))||!int.TryParse(Text(d,"id"),NumberStyles.None,CultureInfo.InvariantCulture,out n)||InventoryBarcode.Lookup(ims,Text(d,"barcode"))!=n||n<1||Text(d,"baselineMarker").Length!=64)throw new InvalidDataException("Stocktake item identity conflict.");Expected(d);}return p;}
  /// <summary>
  /// Record payloads are compared by canonical hash, so key order from the server does not matter.
  /// Once recordId is set, only that record id is accepted. Both the server and local expiries must
  /// still be in the future, and applying a count also needs state "completed".
  /// </summary>
  internal static void ValidateRecord(ImsStore ims,Dictionary<string,object> snapshot,Dictionary<string,object> record,bool completed){var p=ValidateSnapshot(ims,snapshot);string id=Text(record,"id"),requested=Text(snapshot,"recordId");if(id.Length<1||id.Length>100||id.Any(char.IsControl)||Text(record,"feature")!="stocktake"||(requested!=""&&id!=requested)||Hash(SupplierDeskJson.Obj(record,"payload"))!=Hash(p))throw new InvalidDataException("Server count belongs to another workspace, warehouse or snapshot.");DateTime expiry,snapshotExpiry;if(!DateTime.TryParse(Text(record,"expiresAt"),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out expiry)||!DateTime.TryParse(Text(p,"expiresAt"),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out snapshotExpiry)||expiry.ToUniversalTime()<=DateTime.UtcNow||snapshotExpiry.ToUniversalTime()<=DateTime.UtcNow)throw new InvalidOperationException("This count session has expired.");if(completed&&Text(record,"state")!="completed")throw new InvalidOperationException("Only an explicitly completed phone count can be applied.");}
  /// <summary>
  /// The snapshot is saved before the server call, so a failed call leaves a retryable file. The
  /// same requestId is sent on retries, and recordId is stored and saved only after the returned
  /// record passes validation.
  /// </summary>
  internal static Dictionary<string,object> Publish(ImsStore ims,Dictionary<string,object> snapshot){lock(Sync){Require(ims,true);ValidateSnapshot(ims,snapshot);Save(ims,snapshot);var r=CompanionApi.Owner(ims,"stocktake",new Dictionary<string,object>{{"op","create"},{"requestId",Text(snapshot,"requestId")},{"payload",SupplierDeskJson.Obj(snapshot,"payload")}});var record=SupplierDeskJson.Obj(r,"record");ValidateRecord(ims,snapshot,record,false);snapshot["recordId"]=Text(record,"id");Save(ims,snapshot);return r;}}
  /// <summary>
  /// Needs the recordId stored by Publish, and checks that the fetched record's id, feature and
  /// payload hash match the saved snapshot.
  /// </summary>
  internal static Dictionary<string,object> Refresh(ImsStore ims,Dictionary<string,object> snapshot){Require(ims,false);ValidateSnapshot(ims,snapshot);string id=Text(snapshot,"recordId");if(id=="")throw new InvalidOperationException("Publish or retry this saved session first.");var response=CompanionApi.Owner(ims,"stocktake",new Dictionary<string,object>{{"op","get"},{"id",id}});var record=SupplierDeskJson.Obj(response,"record");if(Text(record,"id")!=id||Text(record,"feature")!="stocktake"||Hash(SupplierDeskJson.Obj(record,"payload"))!=Hash(SupplierDeskJson.Obj(snapshot,"payload")))throw new InvalidDataException("Server count does not match the saved snapshot.");return record;}
  /// <summary>
  /// The record must come from Refresh for this snapshot and carry a version, which is passed back
  /// unchanged. Each revoke call gets a fresh requestId.
  /// </summary>
  internal static void Revoke(ImsStore ims,Dictionary<string,object> snapshot,Dictionary<string,object> record){Require(ims,true);if(Text(snapshot,"recordId")==""||Text(record,"id")!=Text(snapshot,"recordId"))throw new InvalidOperationException("Refresh this session before revoking.");object version;if(!record.TryGetValue("version",out version))throw new InvalidDataException("Refresh this session first.");CompanionApi.Owner(ims,"stocktake",new Dictionary<string,object>{{"op","revoke"},{"id",Text(record,"id")},{"version",version},{"requestId",Guid.NewGuid().ToString("D")}});}
 }
 /// <summary>
 /// Code is a short category such as "conflict" or "offline"; StatusCode is the HTTP status, or 0
 /// when no response arrived.
 /// </summary>
 internal sealed class SupplierDeskException : InvalidOperationException { internal string Code{get;private set;} internal int StatusCode{get;private set;} internal SupplierDeskException(string message,string code,int status):base(message){Code=code;StatusCode=status;} }
 internal static class SupplierDeskApi {
  /// <summary>
  /// Default base address, used by Post whenever EndpointBase is null.
  /// </summary>
  internal const string Origin = "https://supplier-desk.example";
  static string endpointBase;
  /// Redirects the desk at another base address (null: Origin); only https, or http on this computer, is accepted.
  internal static string EndpointBase { get { return endpointBase; } set { if(value==null){endpointBase=null;return;} Uri target; if(!Uri.TryCreate(value,UriKind.Absolute,out target)||!CatalogueDownload.Allowed(target)||target.Query.Length>0||target.Fragment.Length>0)throw new ArgumentException("The Supplier Desk endpoint must be https, or http on this computer (127.0.0.1 / localhost)."); endpointBase=value.TrimEnd('/'); } }
  /// <summary>
  /// Set by Configure and read once per Require call into a local, so one check sees a single
  /// store.
  /// </summary>
  static ImsStore current;
  internal static void Configure(ImsStore ims){ current = ims; }
  /// <summary>
  /// For a buyer write this requires the purchasing plan plus purchasing.read and purchasing.write;
  /// the supplier side uses the sales feature names. Read-only folders block writes only.
  /// </summary>
  internal static void Require(bool buyer,bool write){ PlanAccess.Require(buyer?"purchasing":"sales");EmployeeAccess.Require((buyer?"purchasing":"sales")+".read");if(write)EmployeeAccess.Require((buyer?"purchasing":"sales")+".write"); var ims=current; if(ims==null||!ims.Loaded)throw new InvalidOperationException("Load the inventory folder before using Supplier Desk."); if(write&&ims.ReadOnly)throw new InvalidOperationException("The inventory folder is read-only. Supplier Desk changes are unavailable."); }
  /// <summary>
  /// Bearer values must be 1–8,192 characters, all printable non-space ASCII (! through ~).
  /// Anything else is reported as an access failure.
  /// </summary>
  static string Credential(string value){ if(string.IsNullOrWhiteSpace(value)||value.Length>8192) throw new UnauthorizedAccessException("Supplier Desk access is unavailable. Verify your license or join the enquiry again."); foreach(char c in value) if(c<'!'||c>'~') throw new UnauthorizedAccessException("Supplier Desk access is unavailable. Verify your license or join the enquiry again."); return value; }
  /// <summary>
  /// "get" is always a read, and "list" is a read for buyers only; suppliers have no list. Other
  /// operations must appear in the side's list, so a buyer "publish" returns true and an empty op
  /// throws.
  /// </summary>
  static bool Mutation(Dictionary<string,object> request,bool buyer){ string op=SupplierDeskJson.Text(request,"op"); if(op=="get"||(buyer&&op=="list"))return false; string allowed=buyer?"|save|publish|invite|revoke|reissue|close|archive|select|message|timezone|":"|draft|submit|message|timezone|"; if(op.Length==0||allowed.IndexOf("|"+op+"|",StringComparison.Ordinal)<0)throw new ArgumentException("Select a supported Supplier Desk action."); return true; }
  /// <summary>
  /// A write without requestId gets a new GUID written into the caller's dictionary, so resending
  /// that dictionary reuses the id. A supplied id must parse as a GUID but is sent as given.
  /// </summary>
  static void Identity(Dictionary<string,object> request,bool write){ if(!write)return; string id=SupplierDeskJson.Text(request,"requestId"); if(id.Length==0){request["requestId"]=Guid.NewGuid().ToString("D");return;} Guid generated; if(!Guid.TryParse(id,out generated))throw new ArgumentException("A valid Supplier Desk retry identity is required."); }
  /// <summary>
  /// Runs only for buyer "save" and supplier "draft" or "submit". Grouped supplier offers go to
  /// SupplierDeskOffers.Validate. Otherwise every quantity must be positive, and a supplier
  /// unitPrice, when present and not null, must be a string that is empty or a parsable number.
  /// </summary>
  internal static void ValidateDecimals(Dictionary<string,object> request,bool buyer){ string op=SupplierDeskJson.Text(request,"op"); if((buyer&&op!="save")||(!buyer&&op!="draft"&&op!="submit"))return; Dictionary<string,object> enquiry=SupplierDeskJson.Obj(request,buyer?"enquiry":"quote"); List<object> lines=SupplierDeskJson.Arr(enquiry,"lines"); if(lines.Count>500)throw new ArgumentException("An enquiry can contain at most 500 lines."); if(!buyer && SupplierDeskOffers.Grouped(enquiry)){SupplierDeskOffers.Validate(enquiry);return;} foreach(object line in lines){Dictionary<string,object> data=SupplierDeskJson.Obj(line);if(SupplierDeskJson.Number(data,"quantity")<=0)throw new FormatException("Enter a positive quantity for every line.");object raw;if(!buyer&&data.TryGetValue("unitPrice",out raw)&&raw!=null){if(!(raw is string))throw new FormatException("A unit price must be a decimal string.");if(((string)raw).Length>0)SupplierDeskJson.Number((string)raw);}} }
  /// <summary>
  /// Validation and the retry id come before the license credential is read; the same access check
  /// runs again inside Post.
  /// </summary>
  internal static Dictionary<string,object> Buyer(Dictionary<string,object> request){ if(request==null)throw new ArgumentNullException("request"); bool write=Mutation(request,true); Require(true,write); ValidateDecimals(request,true); Identity(request,write); string credential=LicenseGate.SupplierDeskCredential; return Post("buyer",Credential(credential),request,()=>Require(true,write)); }
  /// <summary>
  /// Joining always counts as a supplier write. The trimmed code is sent in the body rather than as
  /// a bearer header.
  /// </summary>
  internal static Dictionary<string,object> Join(string code){ Require(false,true); code=Credential((code??"").Trim()); var body=new Dictionary<string,object>{{"code",code}}; return Post("join",null,body,()=>Require(false,true)); }
  internal static Dictionary<string,object> Supplier(string session,Dictionary<string,object> request){ if(request==null)throw new ArgumentNullException("request"); bool write=Mutation(request,false); Require(false,write); ValidateDecimals(request,false); Identity(request,write); return Post("supplier",Credential(session),request,()=>Require(false,write)); }
  /// <summary>
  /// guard runs after encoding, after headers are set and after the body is read, so access lost
  /// mid-call stops the request before decoding.
  /// </summary>
  static Dictionary<string,object> Post(string side,string credential,Dictionary<string,object> data,Action guard){
   // Works on a copy, so clientSchema never appears in the caller's dictionary.
   data=new Dictionary<string,object>(data); data["clientSchema"]=2;
   byte[] body=Encoding.UTF8.GetBytes(SupplierDeskJson.Encode(data)); guard();
   // Catches: an HTTP error response maps through Failure; no response becomes "offline" with
   // status 0; FormatException becomes "invalid_response" 503; IOException becomes "offline".
   try{
    // Adds TLS 1.2 to the enabled protocols. Redirects are not followed, connections are not
    // reused, responses are marked no-store, and each step times out after 20 seconds.
    try{ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12; HttpWebRequest req=(HttpWebRequest)WebRequest.Create((endpointBase??Origin)+"/api/supplier-desk/"+side); req.Method="POST"; req.ContentType="application/json; charset=utf-8"; req.Accept="application/json"; req.AllowAutoRedirect=false; req.Timeout=20000;req.ReadWriteTimeout=20000;req.ContentLength=body.Length;req.KeepAlive=false;req.Headers[HttpRequestHeader.CacheControl]="no-store";if(credential!=null)req.Headers[HttpRequestHeader.Authorization]="Bearer "+credential;guard();
     // A declared length over 2 MiB is refused early. Each read asks for at most one byte past the
     // limit: at 2,097,150 buffered bytes only 3 are read, so overflow reaches 2,097,153 and
     // throws. The body is decoded with a UTF-8 decoder that throws on invalid bytes.
     using(Stream s=req.GetRequestStream())s.Write(body,0,body.Length);using(HttpWebResponse hr=(HttpWebResponse)req.GetResponse()){int status=(int)hr.StatusCode; if(status!=200)throw Failure(status); if(hr.ContentLength>2097152)throw new SupplierDeskException("Supplier Desk response is too large. Your local draft is retained.","response_limit",413);using(Stream s=hr.GetResponseStream())using(var ms=new MemoryStream()){byte[] buf=new byte[8192];int n;while((n=s.Read(buf,0,Math.Min(buf.Length,2097153-(int)ms.Length)))>0){ms.Write(buf,0,n);if(ms.Length>2097152)throw new SupplierDeskException("Supplier Desk response is too large. Your local draft is retained.","response_limit",413);}guard();return SupplierDeskJson.Decode(new UTF8Encoding(false,true).GetString(ms.ToArray()));}}}
    catch(WebException ex){HttpWebResponse hr=ex.Response as HttpWebResponse;if(hr!=null){int status=(int)hr.StatusCode;hr.Close();throw Failure(status);}throw new SupplierDeskException("Supplier Desk could not connect. Check your connection and retry; your local draft is retained.","offline",0);}catch(FormatException){throw new SupplierDeskException("Supplier Desk returned an unreadable response. Your local draft is retained.","invalid_response",503);}catch(IOException){throw new SupplierDeskException("Supplier Desk could not finish the request. Retry using the retained draft.","offline",0);} }
   finally{Array.Clear(body,0,body.Length);}
  }
  /// <summary>
  /// 409 becomes conflict, 401 or 403 forbidden, 413 limit, 429 rate_limited and 400 invalid. Any
  /// other status, such as 500 or an unfollowed 302, becomes unavailable and keeps its status.
  /// </summary>
  static SupplierDeskException Failure(int status){
   if(status==409) return new SupplierDeskException("The enquiry or quotation changed. Refresh it and review the current revision before retrying. Your unsent draft is retained.","conflict",status);
   if(status==401||status==403) return new SupplierDeskException("Supplier Desk access is unavailable. Check your active license, invitation expiry or revoked access.","forbidden",status);
   if(status==413) return new SupplierDeskException("Supplier Desk data is too large. Use at most 500 enquiry lines and 4,000 characters per message.","limit",status);
   if(status==429) return new SupplierDeskException("Supplier Desk is receiving too many requests. Wait briefly before retrying.","rate_limited",status);
   if(status==400) return new SupplierDeskException("Supplier Desk could not accept this data. Check quantities, prices, currency and required fields.","invalid",status);
   return new SupplierDeskException("Supplier Desk is temporarily unavailable. Your local draft is retained; try again later.","unavailable",status);
  }
 }
}
