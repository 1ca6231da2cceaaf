/*
 * Applies a reviewed stocktake count to the stock movement journal, and decides whether an
 * inventory item may be permanently deleted. ApplyStocktake validates the session and counts, then
 * either confirms that an identical batch is already journaled or appends a marker row plus one
 * ADJ row per changed count, rewriting the whole journal file. The deletion code keeps deleted ids
 * as tombstone rows in the item master, which are split off on load and merged back on save.
 * RequireItemCanBeDeleted chains the access, in-memory, master-file, lifecycle, table and
 * folder-scan checks, and any unreadable input blocks the deletion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ValroLor {
    public partial class ImsStore {
        // Applies a reviewed stocktake session as one journal batch: a zero-quantity ADJ marker row
        // followed by one ADJ row for each count that differs from the expected quantity. A repeated
        // request whose batch is already in the journal is a no-op; a different stored batch is rejected.
        internal int ApplyStocktake(Dictionary<string, object> snapshot, Dictionary<string, object> record, string reason) {
            // All steps run under the session lock, so two concurrent applies of one session
            // cannot both pass the duplicate-batch check and append.
            lock (StocktakeSessions.Sync) {
                StocktakeSessions.Require(this, true);
                EmployeeAccess.Require("stock.adjust");
                StocktakeSessions.ValidateRecord(this, snapshot, record, true);
                // A null reason becomes empty and is rejected with the same message as a blank or
                // overlong one.
                reason = (reason ?? "").Trim();
                if (reason.Length < 1 || reason.Length > 500 || reason.Any(char.IsControl))
                    throw new ArgumentException("Enter a reason for the reviewed stock corrections (1–500 characters).");
                var payload = SupplierDeskJson.Obj(snapshot, "payload");
                var warehouse = StocktakeSessions.Text(payload, "warehouseId");
                CheckWarehouseWrite(warehouse);
                // Line ids are later parsed as item ids. ToDictionary throws on a repeated line
                // id, so a snapshot with duplicate lines never reaches the journal.
                var lines = SupplierDeskJson.Arr(payload, "lines").Cast<object>().Select(SupplierDeskJson.Obj).ToDictionary(l=>StocktakeSessions.Text(l,"id"), StringComparer.Ordinal);
                if (!record.TryGetValue("counts", out var countsObj) || !(countsObj is List<object>))
                    throw new InvalidDataException("A complete phone count array is required. Refresh the session.");
                // Ordinal sorting makes the counts hash and the order of written rows independent
                // of the order in which the phone sent the counts.
                var counts=new SortedDictionary<string,decimal>(StringComparer.Ordinal);
                // At most one count per line is allowed. Fewer counts than lines pass, and lines
                // without a count get no ADJ row, although every line is still checked for
                // staleness below.
                var rows=(List<object>)countsObj; if(rows.Count>lines.Count)throw new InvalidDataException("Too many count lines.");
                foreach(var raw in rows){var row=SupplierDeskJson.Obj(raw); var id=StocktakeSessions.Text(row,"lineId"); if(!lines.ContainsKey(id)||counts.ContainsKey(id))throw new InvalidDataException("Unknown or duplicate count line."); if(!row.TryGetValue("quantity",out var qty)||!(qty is string))throw new InvalidDataException("A decimal count string is required."); counts.Add(id,StocktakeSessions.CountNumber((string)qty));}
                var doc="STK-"+StocktakeSessions.Text(snapshot,"requestId");
                // The marker binds the baseline hash to the hash of the counts. A retry of the
                // same request ID with different counts therefore fails the comparison below.
                var marker="Stocktake completion "+StocktakeSessions.Text(payload,"baselineHash")+" "+StocktakeSessions.Hash(counts.Select(p=>(object)new Dictionary<string,object>{["id"]=p.Key,["quantity"]=StocktakeSessions.Decimal(p.Value)}).ToList());
                EnsureFree("moves.tsv");
                // The journal returned by ReadWarehouseJournal, not the current Moves, is the base
                // for the duplicate check, the stale check and the rewritten file.
                var prior=ReadWarehouseJournal(); var priorMarker=prior.Where(m=>m.Doc==doc).ToList();
                // Only counts that differ from the expected quantity become adjustments. For
                // example, expected 5 and counted 5 is skipped, while expected 5 and counted 3 is
                // pending.
                var pending=counts.Where(p=>p.Value!=StocktakeSessions.Expected(lines[p.Key])).ToList();
                if(priorMarker.Count>0){
                    // A stored batch matches only if it has exactly one marker row and exactly
                    // pending+1 rows, with one exact-delta ADJ row per pending item. With 2
                    // pending counts, exactly 3 rows must carry this doc.
                    bool same=priorMarker.Count(m=>m.Note==marker&&m.Type=="ADJ"&&m.Qty==0m&&WarehouseId(m.WarehouseId)==warehouse)==1
                        && priorMarker.Count==pending.Count+1
                        && pending.All(p=>priorMarker.Count(m=>m.ItemId==int.Parse(p.Key,CultureInfo.InvariantCulture)&&m.Type=="ADJ"&&WarehouseId(m.WarehouseId)==warehouse&&m.Qty==p.Value-StocktakeSessions.Expected(lines[p.Key]))==1);
                    if(!same)throw new InvalidDataException("This stocktake already has a different or incomplete journal batch. Restore/review it before retrying.");
                    // A repeat returns 0, the same value as a session with no differences.
                    return 0;
                }
                var before=Moves;
                try{
                    // Moves is swapped to the journal and recomputed so that the quantity and
                    // marker checks see journal state. The catch below restores the previous Moves
                    // on any failure.
                    Moves=prior;Recompute();
                    foreach(var p in lines){
                        var id=int.Parse(p.Key,CultureInfo.InvariantCulture);RequireItemForNewTransaction(id);
                        // Every line, counted or not, must still show its expected warehouse
                        // quantity and baseline marker. Otherwise the session is stale and nothing
                        // is written.
                        if(!Items.ContainsKey(id)||WarehouseQuantity(id,warehouse)!=StocktakeSessions.Expected(p.Value)||StocktakeMarker(id,warehouse)!=StocktakeSessions.Text(p.Value,"baselineMarker"))throw new InvalidOperationException("Stock changed after this phone session was created. No corrections were saved. Create a fresh count session.");
                    }
                    // The batch needs pending+1 new ids, from max+1 to max+pending+1. With 3
                    // pending rows, max may be at most int.MaxValue-4. An empty journal starts at
                    // id 1.
                    int max=prior.Count==0?0:prior.Max(m=>m.Id),next=max>int.MaxValue-pending.Count-1?throw new InvalidOperationException("The stock movement journal has reached its ID limit. No corrections were saved."):max+1;
                    // The marker row is attached to the ordinally smallest line id, so for lines
                    // "9" and "10" it goes to item 10.
                    var updated=new List<ImsMove>();int first=int.Parse(lines.Keys.OrderBy(x=>x,StringComparer.Ordinal).First(),CultureInfo.InvariantCulture);
                    updated.Add(NewMove(next++,first,"ADJ",0m,0m,0m,doc,"",marker,warehouse));
                    // For example, expected 5 and counted 3 gives delta -2 at the item's AvgCost
                    // with the note "reason (5 -> 3)". A positive delta is written with unit cost
                    // 0.
                    foreach(var p in pending){var id=int.Parse(p.Key,CultureInfo.InvariantCulture);var exp=StocktakeSessions.Expected(lines[p.Key]);var delta=p.Value-exp;updated.Add(NewMove(next++,id,"ADJ",delta,delta>0?0m:Items[id].AvgCost,0m,doc,"",reason+" ("+D(exp)+" -> "+D(p.Value)+")",warehouse));}
                    var path=P("moves.tsv");if(File.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReadOnly)>0)throw new IOException("The stock journal is read-only.");
                    // The whole file is rebuilt from the header plus the prior and new rows, with
                    // CRLF line endings and a trailing CRLF.
                    var bytes=Encoding.UTF8.GetBytes("id\ttime\titem_id\ttype\tqty\tunit_cost\tunit_price\tdoc\tparty\tuser\tnote\twarehouse_id\r\n"+string.Join("\r\n",prior.Concat(updated).Select(MoveRow).ToArray())+"\r\n");
                    // Memory is updated before the atomic write. The callback re-checks the
                    // session and the permission, and if either the check or the write throws, the
                    // catch rolls memory back.
                    Moves=prior.Concat(updated).ToList();Recompute();SupplierDeskStore.Atomic(path,bytes,()=>{StocktakeSessions.Require(this,true);EmployeeAccess.Require("stock.adjust");},true);
                    return pending.Count;
                }catch{Moves=before;Recompute();throw;}
            }
        }
        /// <summary>
        /// The highest tombstoned id, or 0 when no item has been deleted.
        /// </summary>
        internal int DeletedInventoryIdFloor { get {
            return deletedInventoryIds.DefaultIfEmpty(0).Max(); } }
        /// <summary>
        /// Splits tombstone rows out of the item rows. The caller's list is left holding only live
        /// items, and their ids go into deletedInventoryIds.
        /// </summary>
        void ReadDeletedInventoryRows(List<string[]> rows) {
            deletedInventoryIds.Clear();
            var seen=new HashSet<int>();
            foreach(var row in rows) {
                int id;
                // NumberStyles.None rejects signs, spaces and separators, so "+5", " 5" and "-1"
                // fail. A repeated id fails too, whether the row is live or a tombstone.
                if(!int.TryParse(row[0],NumberStyles.None,IC,out id)||id<1||!seen.Add(id))
                    throw new InvalidDataException(L.F("imsBadFile",new object[]{"items.tsv"}));
                if(G(row,9)=="")continue;
                // A tombstone must carry DeletedInventoryState and nothing but its id. Any other
                // non-empty field makes the whole file invalid.
                if(G(row,9)!=DeletedInventoryState||row.Skip(1).Take(8).Any(x=>x!="")||row.Skip(10).Any(x=>x!=""))
                    throw new InvalidDataException(L.F("imsBadFile",new object[]{"items.tsv"}));
                deletedInventoryIds.Add(id);
            }
            rows.RemoveAll(row=>G(row,9)==DeletedInventoryState);
        }
        /// <summary>
        /// Nine fields with no state column make a live master row.
        /// </summary>
        static string InventoryMasterRow(ImsItem i) {
            return string.Join("\t",new[]{
                i.Id.ToString(IC),Esc(i.Brand),Esc(i.Number),Esc(i.Name),Esc(i.Location),D(i.SalePrice),
                D(i.Reorder),Esc(i.Created),Esc(i.Notes)});
        }
        /// <summary>
        /// Nine tabs give ten fields: the id, eight empty fields, and "deleted" as the tenth.
        /// </summary>
        static string DeletedInventoryRow(int id) { return id.ToString(IC)+"\t\t\t\t\t\t\t\t\tdeleted"; }
        /// <summary>
        /// Live and tombstone rows are merged and ordered by the numeric id in their first field.
        /// </summary>
        IEnumerable<string> InventoryMasterRows() {
            return Items.Values.Select(InventoryMasterRow).Concat(deletedInventoryIds.Select(DeletedInventoryRow))
                .OrderBy(row=>Int(row.Split('\t')[0]));
        }
        /// <summary>
        /// The plan and both stock permissions are checked before Guard, and this check runs again
        /// after the scans.
        /// </summary>
        void RequireInventoryDeletionAccess() {
            PlanAccess.Require("stock"); EmployeeAccess.Require("stock.read");
            EmployeeAccess.Require("stock.write"); Guard();
        }
        /// <summary>
        /// A reference value must be a plain non-negative integer. An empty or malformed value such
        /// as "12a" throws "deleteUncertain" instead of being treated as no match.
        /// </summary>
        static bool DeletionReferenceId(string value, int id) {
            int reference;
            if(!int.TryParse(value,NumberStyles.None,IC,out reference)||reference<0)
                throw new InvalidDataException(InventoryDeletionText.T("deleteUncertain"));
            return reference==id;
        }
        /// <summary>
        /// Rebuilds every row of items.tsv in the canonical row form and requires that set to equal
        /// the in-memory master, tombstones included.
        /// </summary>
        void RequireDeletionMasterCurrent() {
            // Reject ambiguous identities; do not silently choose one during a destructive path.
            var rows=Table("items.tsv",HItems);var identities=new List<string>();var ids=new HashSet<int>();
            foreach(var f in rows) {
                int id;decimal price,reorder;
                if(f.Length<9||!int.TryParse(f[0],NumberStyles.None,IC,out id)||id<1||!ids.Add(id))
                    throw new InvalidDataException(InventoryDeletionText.T("deleteUncertain"));
                if(G(f,9)==DeletedInventoryState) {
                    if(f.Skip(1).Take(8).Any(x=>x!=""))throw new InvalidDataException(InventoryDeletionText.T("deleteUncertain"));
                    identities.Add(DeletedInventoryRow(id));continue;
                }
                if(G(f,9)!=""||!decimal.TryParse(f[5],NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,IC,out price)
                    ||!decimal.TryParse(f[6],NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,IC,out reorder))
                    throw new InvalidDataException(InventoryDeletionText.T("deleteUncertain"));
                // The row is passed through the same formatter used for saving, so the comparison
                // ignores formatting differences only as far as that formatter does.
                identities.Add(InventoryMasterRow(new ImsItem{Id=id,Brand=f[1],Number=f[2],Name=f[3],Location=f[4],SalePrice=price,Reorder=reorder,Created=f[7],Notes=f[8]}));
            }
            // Both sides are sorted ordinally, so row order on disk does not matter, but any
            // changed, missing or extra row blocks the deletion.
            if(!identities.OrderBy(x=>x,StringComparer.Ordinal).SequenceEqual(InventoryMasterRows().OrderBy(x=>x,StringComparer.Ordinal)))
                throw new InvalidOperationException(InventoryDeletionText.T("deleteChanged"));
        }
        /// <summary>
        /// Checks the archive state stored on disk rather than only this store's loaded lifecycle.
        /// </summary>
        void RequireDeletionDiskLifecycle(int id) {
            // A directory in place of the lifecycle file makes the state unknown.
            if(Directory.Exists(P(BusinessRecordLifecycleFile)))
                throw new InvalidDataException(InventoryDeletionText.T("deleteUncertain"));
            // The temporary store is given a copy of the customer map, so loading cannot change
            // this store's dictionary.
            var lifecycle=new ImsStore(Folder)
                {Customers=new Dictionary<int,ImsCustomer>(Customers)};
            lifecycle.LoadBusinessRecordLifecycle();
            if(lifecycle.IsItemArchived(id))throw new InvalidOperationException(InventoryDeletionText.T("deleteHistory"));
        }
        /// <summary>
        /// Lists the files to scan under one record folder. Shipments are limited to their top
        /// level and their receipts and history subfolders.
        /// </summary>
        static string[] InventoryDeletionReferenceFiles(string folder, bool shipments) {
            if(!shipments)return Directory.GetFiles(folder,"*",SearchOption.AllDirectories);
            // For shipments only the top-level files and the receipts and history subfolders are scanned.
            var result=new List<string>(Directory.GetFiles(folder,"*",SearchOption.TopDirectoryOnly));
            foreach(var dir in new[]{"receipts","history"}) {
                var path=Path.Combine(folder,dir);
                // A file named like one of these subfolders makes the layout ambiguous.
                if(File.Exists(path))throw new InvalidDataException(InventoryDeletionText.T("deleteUncertain"));
                if(Directory.Exists(path))result.AddRange(Directory.GetFiles(path,"*",SearchOption.AllDirectories));
            }
            return result.ToArray();
        }
        // Deletion is permanent, so every in-memory and on-disk reference to the item must be
        // ruled out first; any file that cannot be read or checked blocks the deletion.
        public void RequireItemCanBeDeleted(int id) {
            RequireInventoryDeletionAccess();
            ImsItem item;
            // A missing item means the master changed since the caller looked.
            if(!Items.TryGetValue(id,out item))throw new InvalidOperationException(InventoryDeletionText.T("deleteChanged"));
            // Stock on hand, journal moves, document lines and archived history block first.
            if(item.Qty!=0m||Moves.Any(m=>m.ItemId==id))
                throw new InvalidOperationException(InventoryDeletionText.T(item.Qty!=0m?"deleteStock":"deleteHistory"));
            if(Docs.Any(d=>d.Lines.Any(l=>l.ItemId==id))||IsItemArchived(id))
                throw new InvalidOperationException(InventoryDeletionText.T("deleteHistory"));
            // After the in-memory checks, the disk lifecycle and the master file must agree before
            // the tables are read.
            RequireDeletionDiskLifecycle(id);
            RequireDeletionMasterCurrent();
            // Any uncertainty in a ledger/order artifact must block; never repair or guess.
            foreach(var m in Table("moves.tsv",HMoves)) {
                // Journal rows need at least 11 fields. The third field is the item id, and any
                // malformed value throws through DeletionReferenceId.
                if(m.Length<11)throw new InvalidDataException(InventoryDeletionText.T("deleteUncertain"));
                if(DeletionReferenceId(m[2],id))throw new InvalidOperationException(InventoryDeletionText.T("deleteHistory"));
            }
            foreach(var line in Table("lines.tsv",HLines)) {
                // Document lines need at least 7 fields, with the item id in the second field.
                if(line.Length<7)throw new InvalidDataException(InventoryDeletionText.T("deleteUncertain"));
                if(DeletionReferenceId(line[1],id))throw new InvalidOperationException(InventoryDeletionText.T("deleteHistory"));
            }
            if(PalItemsX.Load(Folder).ContainsKey(id))throw new InvalidOperationException(InventoryDeletionText.T("deleteHistory"));
            foreach(var row in Table("inventory-offer-profiles.tsv",
                "item_id\tunit\tcurrency\tzero_price_confirmed\tconfirmed_price")) {
                // Every offer profile row must carry all five fields.
                if(row.Length!=5)throw new InvalidDataException(InventoryDeletionText.T("deleteUncertain"));
                if(DeletionReferenceId(row[0],id))throw new InvalidOperationException(InventoryDeletionText.T("deleteHistory"));
            }
            // Scan every JSON and XML file, including .bak copies, in the purchasing, future order,
            // stocktake, shipment and warehouse transfer folders for a reference to the item.
            foreach(var dir in new[]{"purchasing","future-orders","stocktake","shipments","warehouse-transfers"}) {
                var path=P(dir);
                if(File.Exists(path))throw new InvalidDataException(InventoryDeletionText.T("deleteUncertain"));
                if(Directory.Exists(path)) {
                    var references=InventoryDeletionReferenceFiles(path,dir=="shipments");
                    // More than 100000 files in one folder is treated as uncertain rather than
                    // scanned.
                    if(references.Length>100000)throw new InvalidDataException(InventoryDeletionText.T("deleteUncertain"));
                    foreach(var file in references) {
                        var extension=Path.GetExtension(file);
                        var isJson=string.Equals(extension,".json",StringComparison.OrdinalIgnoreCase)
                            ||file.EndsWith(".json.bak",StringComparison.OrdinalIgnoreCase);
                        var isXml=string.Equals(extension,".xml",StringComparison.OrdinalIgnoreCase)
                            ||file.EndsWith(".xml.bak",StringComparison.OrdinalIgnoreCase);
                        // Only JSON and XML records, including their .bak copies, are read. Other
                        // files are skipped.
                        if(!isJson&&!isXml)continue;
                        bool found;
                        try {
                            found=isJson?ReadJsonDeletionReference(file,id,dir):XmlDeletionReference(file,id,dir);
                        } catch(Exception ex) { throw new InvalidDataException(InventoryDeletionText.T("deleteUncertain"),ex); }
                        if(found)throw new InvalidOperationException(InventoryDeletionText.T("deleteHistory"));
                    }
                }
            }
            // Access is checked again once the scans are done.
            RequireInventoryDeletionAccess();
        }
        // A record is canonical when its file name, ignoring a .bak suffix, follows its folder's naming scheme.
        static bool CanonicalDeletionRecord(string path,string dir) {
            // For example, "PO-17.xml.bak" becomes "PO-17.xml" and then "PO-17". Future orders
            // need a 32-digit "N" Guid, and stocktakes need a hyphenated "D" Guid.
            var name=Path.GetFileName(path);
            if(name.EndsWith(".bak",StringComparison.OrdinalIgnoreCase))name=Path.GetFileNameWithoutExtension(name);
            name=Path.GetFileNameWithoutExtension(name);
            Guid ignored;
            return(dir=="purchasing"&&name.StartsWith("PO-",StringComparison.Ordinal))
                ||(dir=="future-orders"&&Guid.TryParseExact(name,"N",out ignored))
                ||(dir=="stocktake"&&Guid.TryParseExact(name,"D",out ignored))
                ||(dir=="shipments"&&name.StartsWith("SHP-",StringComparison.Ordinal))
                ||(dir=="warehouse-transfers"&&name.StartsWith("WTR-",StringComparison.Ordinal));
        }
        // JSON records are read structurally at every key/value depth. A canonical record must
        // first pass its own schema check; only item fields count as a reference to the item.
        static bool ReadJsonDeletionReference(string path,int id,string dir) {
            // The strict decoder throws on invalid UTF-8 bytes. Reading is capped at 2097152
            // bytes.
            var json=new UTF8Encoding(false,true).GetString(SupplierDeskStore.ReadBounded(path,2097152));
            var decoded=SupplierDeskJson.Decode(json);
            if(CanonicalDeletionRecord(path,dir)) {
                // The decoded future order is discarded. The call only has to succeed as a schema
                // check.
                if(dir=="future-orders")FutureOrderCodec.Decode(json);
                else if(dir=="stocktake") {
                    var payload=SupplierDeskJson.Obj(decoded,"payload");
                    var lines=SupplierDeskJson.Arr(payload,"lines");
                    // A canonical stocktake must carry its request, workspace and complete line fields.
                    if(!decoded.ContainsKey("requestId")||SupplierDeskJson.Text(payload,"workspaceId")==""||lines.Count==0
                        ||lines.Any(raw=>!new[]{"id","barcode","expected","baselineMarker"}.All(key=>SupplierDeskJson.Obj(raw).ContainsKey(key))))
                        throw new InvalidDataException(InventoryDeletionText.T("deleteUncertain"));
                }
            }
            // The scan starts outside any lines array, so an "id" key counts only inside stocktake
            // lines.
            return JsonDeletionReference(decoded,id,dir=="stocktake",false);
        }
        // XML is loaded without DTDs or external resolution. A canonical file must have the
        // expected root and its required fields; then every element is inspected for an
        // ItemId element or item attribute that names the item.
        static bool XmlDeletionReference(string path,int id,string dir) {
            // Clearing the resolver and prohibiting DTDs stops external entity and DTD loading.
            // The reader also caps the document at 16777216 characters.
            var xml=new System.Xml.XmlDocument{XmlResolver=null};
            using(var reader=System.Xml.XmlReader.Create(path,new System.Xml.XmlReaderSettings{
                DtdProcessing=System.Xml.DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=16777216}))
                xml.Load(reader);
            if(CanonicalDeletionRecord(path,dir)) {
                var root=xml.DocumentElement;
                // Purchasing expects PurchaseOrder and warehouse transfers expect transfer. Other
                // files under a receipts directory expect LandedReceiptLedger, and the rest expect
                // Shipment.
                var expectedRoot=dir=="purchasing"?"PurchaseOrder":dir=="warehouse-transfers"?"transfer":path.IndexOf(Path.DirectorySeparatorChar+"receipts"+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)>=0?"LandedReceiptLedger":"Shipment";
                if(root==null||root.LocalName!=expectedRoot)throw new InvalidDataException(InventoryDeletionText.T("deleteUncertain"));
                var required=expectedRoot=="PurchaseOrder"?new[]{"Id","Version","Revision","Lines","Receipts"}:expectedRoot=="Shipment"?new[]{"Id","Version","Lines"}:expectedRoot=="LandedReceiptLedger"?new[]{"ShipmentId","Costs","Receipts","Adjustments"}:new string[0];
                if(required.Any(field=>root.SelectSingleNode(field)==null))throw new InvalidDataException(InventoryDeletionText.T("deleteUncertain"));
                // A transfer needs no child elements but must carry all six attributes on its
                // root.
                if(expectedRoot=="transfer"&&new[]{"id","item","from","to","quantity","cost"}.Any(attribute=>root.Attributes[attribute]==null))throw new InvalidDataException(InventoryDeletionText.T("deleteUncertain"));
            }
            // The first matching ItemId element or item attribute returns true. A non-numeric
            // value throws first and surfaces to the caller as uncertain.
            foreach(System.Xml.XmlNode node in xml.SelectNodes("//*")) {
                if(node.LocalName=="ItemId"&&DeletionReferenceId(node.InnerText,id))return true;
                if(node.Attributes!=null) {
                    var attr=node.Attributes["item"];
                    if(attr!=null&&DeletionReferenceId(attr.Value,id))return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Recursive scan of decoded JSON objects and lists. The lines flag is true only for
        /// elements of a "lines" array inside a stocktake record.
        /// </summary>
        static bool JsonDeletionReference(object raw,int id,bool stocktake,bool lines) {
            var map=raw as Dictionary<string,object>;
            if(map!=null) {
                // Probe every object key independently.
                foreach(var entry in map) {
                    if(entry.Key=="item"||entry.Key=="itemId"||entry.Key=="item_id"||entry.Key=="ItemId"||(stocktake&&lines&&entry.Key=="id")) {
                        // A null value converts to an empty string and therefore throws
                        // "deleteUncertain".
                        if(DeletionReferenceId(System.Convert.ToString(entry.Value,IC),id))return true;
                        continue;
                    }
                    // A string under "draft" holds nested JSON and is scanned as such.
                    if(entry.Key=="draft"&&entry.Value is string) {
                        // The nested draft is scanned as an ordinary record, with the stocktake
                        // rules off.
                        if(JsonDeletionReference(SupplierDeskJson.Decode((string)entry.Value),id,false,false))return true;
                        continue;
                    }
                    // For example, in {"payload":{"lines":[{"id":"42"}]}} within a stocktake, the
                    // "lines" key turns the flag on, and "42" is then compared as an item id.
                    if(JsonDeletionReference(entry.Value,id,stocktake,stocktake&&entry.Key=="lines"))return true;
                }
            }
            var list=raw as List<object>;
            // List elements inherit the caller's lines flag. Scalars and null return false.
            return list!=null&&list.Any(value=>JsonDeletionReference(value,id,stocktake,lines));
        }
    }
}
