/*
 * Keeps future orders as one JSON file per request id in a "future-orders" folder under the
 * inventory store's folder, and works out how much of each order's demand is still outstanding.
 * Creating and reopening both rebuild a draft with IncomingOrderDraft.Prepare and compare its
 * document hash and allocations with what the user reviewed. Each then appends a new plan and
 * publishes through SupplierDeskStore.Atomic, passing a validate callback that re-checks
 * permission, revision and the draft. Outstanding demand is requested minus cancelled minus the
 * quantities of valid invoices, which are linked back to the order through the ImportProvenance
 * metadata that Draft writes. CreateOrGet, AcceptReopen and CancelLine run under one static lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ValroLor
{
    public sealed class FutureOrderStore
    {
        /// <summary>
        /// Sync is static, so every instance in the process shares one lock. Checkpoint is a static
        /// hook that the validate callback in Save calls with "before-publish"; CancelLine swaps it
        /// for the length of its own save.
        /// </summary>
        private static readonly object Sync=new object();readonly ImsStore ims;internal static Action<string> Checkpoint;
        public FutureOrderStore(ImsStore inventory){ims=inventory;}
        string Folder { get { return Path.Combine(ims.Folder,"future-orders"); } }
        /// <summary>
        /// Every record path is built here: the id goes through FutureOrderCodec.Id first, and the
        /// file is named after it with ".json".
        /// </summary>
        string PathFor(string id){FutureOrderCodec.Id(id);return Path.Combine(Folder,id+".json");}
        public FutureOrderRecord Load(string requestId)
        {
            // Reads at most 2 * 1024 * 1024 = 2,097,152 bytes and decodes them as UTF-8 that
            // throws on invalid bytes rather than replacing them.
            IncomingOrderDraft.RequireRead(ims,false);string path=PathFor(requestId);
            FutureOrderRecord r=FutureOrderCodec.Decode(new UTF8Encoding(false,true).GetString(SupplierDeskStore.ReadBounded(path,2*1024*1024)));
            // The id stored inside the file must equal the id used to find it, so a file copied or
            // renamed under another id is rejected.
            if(r.RequestId!=requestId)throw new InvalidDataException("Future-order file identity does not match.");return r;
        }
        public List<FutureOrderRecord> List()
        {
            // A missing folder simply means no orders yet, and the result is an empty list.
            IncomingOrderDraft.RequireRead(ims,false);if(!Directory.Exists(Folder))return new List<FutureOrderRecord>();
            string[] files=Directory.GetFiles(Folder,"*.json");if(files.Length>10000)throw new InvalidDataException("Too many future-order records. Archive reviewed completed orders.");
            // Each file is fully loaded and checked, so one unreadable record makes the whole
            // listing throw. Sorting CreatedUtc with an ordinal comparison is newest-first because
            // Stamp writes fixed-width UTC text.
            return files.Select(x=>Load(Path.GetFileNameWithoutExtension(x))).OrderByDescending(x=>x.CreatedUtc,StringComparer.Ordinal).ToList();
        }
        /// <summary>
        /// Fixed-width UTC text with milliseconds, formatted with the invariant culture so that
        /// string order matches time order.
        /// </summary>
        static string Stamp(){return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",CultureInfo.InvariantCulture);}
        /// <summary>
        /// Fingerprints the reviewed demand for idempotency. It covers context fields and only
        /// included lines, and an empty document number or date in the context falls back to the
        /// source's own value, the same way the record fields are filled.
        /// </summary>
        string Payload(ImportedPartDocument source,IncomingOrderContext context)
        {
            var payload=new Dictionary<string,object>{{"customer",context.CustomerId},{"company",context.Company},{"address",context.Address},
                {"warehouse",context.WarehouseId},{"sourceNo",context.SourceDocumentNo==""?source.SourceDocumentNo:context.SourceDocumentNo},
                {"sourceDate",context.SourceDocumentDate==""?source.SourceDocumentDate:context.SourceDocumentDate},{"file",source.SourceFileName},
                {"sha256",source.SourceSha256},{"path",source.SourcePath},{"lines",source.Lines.Where(x=>x.Included).Select(x=>new Dictionary<string,object>{
                    {"id",x.SourceLineId},{"brand",IncomingOrderDraft.Brand(x,source)},{"ref",x.Reference},{"description",x.Description},
                    {"quantity",x.RequestedQuantity.HasValue?(object)x.RequestedQuantity.Value:null},{"unit",x.Unit},{"evidence",x.OriginalText},
                    {"page",x.Page},{"row",x.Row},{"sheet",x.Sheet},{"quantityText",x.QuantityText},{"sourcePrice",x.SourcePriceText},
                    {"sourceCurrency",x.SourceCurrency},{"catalogue",x.Resolution==null?"":x.Resolution.SelectedPartId},
                    {"resolution",x.Resolution==null?"":x.Resolution.State}}).Cast<object>().ToList()}};
            // The hash of the encoded payload is kept as PayloadHash, and CreateOrGet compares it
            // when the same operation id is submitted again.
            return IncomingOrderDraft.Hash(SupplierDeskJson.Encode(payload));
        }
        /// <summary>
        /// A null expected revision means create-only and fails if the file already exists. A value
        /// means the file on disk must still carry that revision.
        /// </summary>
        void Save(FutureOrderRecord record,int? expected,Action finalReview,bool demandOnly=false)
        {
            // The bytes are encoded before validate is defined, so nothing the final review does
            // can change what gets written.
            string path=PathFor(record.RequestId);byte[] data=Encoding.UTF8.GetBytes(FutureOrderCodec.Encode(record));
            Action validate=()=>{ if(demandOnly)IncomingOrderDraft.RequireDemandCancel(ims);else IncomingOrderDraft.RequireWrite(ims,record.WarehouseId);
                // The revision is compared against a fresh load of the file, not against the
                // in-memory record.
                if(expected.HasValue){ if(Load(record.RequestId).Revision!=expected.Value)throw new InvalidOperationException("Future order changed in another window. Reload it."); }
                else if(File.Exists(path))throw new InvalidOperationException("This incoming-order operation was already accepted.");
                if(Checkpoint!=null)Checkpoint("before-publish");
                // Permission is checked again after the Checkpoint hook, so rights lost while the
                // hook ran still stop the write. finalReview runs last.
                if(demandOnly)IncomingOrderDraft.RequireDemandCancel(ims);else IncomingOrderDraft.RequireWrite(ims,record.WarehouseId);if(finalReview!=null)finalReview(); };
            SupplierDeskStore.Atomic(path,data,validate,true);
        }
        /// <summary>
        /// Idempotent per operation id: a repeat call with the same id and identical payload
        /// returns the stored record without changing it.
        /// </summary>
        public FutureOrderRecord CreateOrGet(ImportedPartDocument source,IncomingOrderContext context,IncomingOrderDraftResult preview,string operationId)
        {
            lock(Sync){
                IncomingOrderDraft.RequireWrite(ims,context.WarehouseId);FutureOrderCodec.Id(operationId);string payload=Payload(source,context);
                if (File.Exists(PathFor(operationId)))
                {
                    FutureOrderRecord existing=Load(operationId);
                    // The same operation id with different demand is refused instead of
                    // overwriting the accepted order.
                    if(existing.OperationId!=operationId||existing.PayloadHash!=payload)throw new InvalidOperationException("This operation was already accepted with different reviewed demand.");
                    return existing;
                }
                IncomingOrderDraftResult current=IncomingOrderDraft.Prepare(ims,source,context);
                // A null preview is refused. The preview must match a freshly prepared draft in
                // both document hash and allocations, or the user has to review again.
                if(preview==null||IncomingOrderDraft.DocumentHash(preview.Draft)!=IncomingOrderDraft.DocumentHash(current.Draft)
                    ||FutureOrderCodec.Allocations(preview.Lines)!=FutureOrderCodec.Allocations(current.Lines))
                    throw new InvalidOperationException("Availability or prices changed. Review the updated allocation before accepting it.");
                // One stamp serves as created time, updated time, the first plan's time and the
                // acceptance event.
                string now=Stamp();
                // The operation id doubles as the request id and file name, and a new record
                // starts at revision 1.
                FutureOrderRecord r=new FutureOrderRecord{RequestId=operationId,OperationId=operationId,PayloadHash=payload,Revision=1,CreatedUtc=now,UpdatedUtc=now,
                    CreatedBy=EmployeeAccess.CurrentActor,Company=context.Company,Address=context.Address,CustomerId=context.CustomerId,
                    SourceDocumentNo=context.SourceDocumentNo==""?source.SourceDocumentNo:context.SourceDocumentNo,
                    SourceDocumentDate=context.SourceDocumentDate==""?source.SourceDocumentDate:context.SourceDocumentDate,
                    SourceFileName=source.SourceFileName,SourceSha256=source.SourceSha256,SourcePath=source.SourcePath,WarehouseId=context.WarehouseId,Currency=current.Draft.Currency};
                foreach(ImportedPartLine line in source.Lines.Where(x=>x.Included)){
                    // Single throws unless exactly one allocation exists for each included line.
                    IncomingOrderAllocation d=current.Lines.Single(x=>x.SourceLineId==line.SourceLineId);
                    // A line without a resolution is stored as "unmatched" here, while the payload
                    // hash records "" for the same case.
                    r.Lines.Add(new FutureOrderLine{SourceLineId=line.SourceLineId,Brand=IncomingOrderDraft.Brand(line,source),Reference=line.Reference,
                        Description=line.Description,Unit=line.Unit,OriginalText=line.OriginalText,Sheet=line.Sheet,Page=line.Page,Row=line.Row,
                        QuantityText=line.QuantityText,SourcePriceText=line.SourcePriceText,SourceCurrency=line.SourceCurrency,
                        CatalogId=line.Resolution==null?"":line.Resolution.SelectedPartId,ResolutionState=line.Resolution==null?"unmatched":line.Resolution.State,
                        Requested=d.Requested,ItemId=d.ItemId,AvailableAtCreation=d.AvailableSnapshot,ShortageAtCreation=d.Shortage});
                }
                AddPlan(r,current,now);r.Events.Add(now+" | accepted | "+r.CreatedBy);
                // The final review rebuilds both the payload and the draft right before
                // publication and throws if demand, availability or prices moved after the first
                // check.
                Save(r,null,()=>{ IncomingOrderDraftResult verify=IncomingOrderDraft.Prepare(ims,source,context);
                    if(Payload(source,context)!=payload||IncomingOrderDraft.DocumentHash(verify.Draft)!=IncomingOrderDraft.DocumentHash(current.Draft)
                        ||FutureOrderCodec.Allocations(verify.Lines)!=FutureOrderCodec.Allocations(current.Lines))
                        throw new InvalidOperationException("Demand, availability or selling prices changed before publication. Review again."); },false);
                // Returns the record reloaded from disk, so the caller sees exactly what was
                // persisted.
                return Load(r.RequestId);
            }
        }
        void AddPlan(FutureOrderRecord r,IncomingOrderDraftResult preview,string now){
            // Each plan gets a new 32-character GUID as allocation id and records the record's
            // current revision, which in AcceptReopen is the revision after the increment.
            FutureOrderPlan plan=new FutureOrderPlan{AllocationId=Guid.NewGuid().ToString("N"),Revision=r.Revision,CreatedUtc=now,
                DocumentHash=IncomingOrderDraft.DocumentHash(preview.Draft),DraftJson=FutureOrderCodec.EncodeDraft(preview.Draft),Lines=preview.Lines};
            // The plan hash is computed over the request id and the plan, and is later compared
            // with the allocationHash carried by linked invoices.
            plan.Hash=FutureOrderCodec.PlanHash(r.RequestId,plan);r.Plans.Add(plan);
        }
        public ImsDoc Draft(FutureOrderRecord request,FutureOrderPlan plan)
        {FutureOrderCodec.Validate(request);ImsDoc draft=FutureOrderCodec.DecodeDraft(plan.DraftJson);
            // Like a new document, the draft takes its VAT rate from the settings' "tva".
            string tva;draft.TvaRate=ims.Settings.TryGetValue("tva",out tva)?ImsStore.ParseNumber(tva.Trim().TrimEnd('%')):0m;
            // Outstanding later uses these provenance fields to tie an invoice built from this
            // draft to its request and plan.
            draft.ImportProvenance=SupplierDeskJson.Encode(new Dictionary<string,object>{{"version",1},{"requestId",request.RequestId},{"allocationId",plan.AllocationId},{"allocationHash",plan.Hash}});return draft;}
        /// <summary>
        /// Returns remaining quantity per source line id. For example, requested 10 with 2
        /// cancelled and one valid linked invoice allocating 5 leaves 3.
        /// </summary>
        public Dictionary<string,decimal> Outstanding(FutureOrderRecord request)
        {
            IncomingOrderDraft.RequireRead(ims,false);FutureOrderCodec.Validate(request);
            var result=request.Lines.ToDictionary(x=>x.SourceLineId,x=>x.Requested-x.Cancelled,StringComparer.Ordinal);
            HashSet<string> invoices=new HashSet<string>(StringComparer.Ordinal);
            // Only invoices of type "FAC" that carry provenance are considered, and those naming
            // another request are skipped.
            foreach(ImsDoc invoice in ims.Docs.Where(x=>x.Type=="FAC" && !string.IsNullOrEmpty(x.ImportProvenance))){
                Dictionary<string,object> meta=FutureOrderCodec.Provenance(invoice.ImportProvenance);if(FutureOrderCodec.Text(meta,"requestId")!=request.RequestId)continue;
                string allocationId=FutureOrderCodec.Text(meta,"allocationId");FutureOrderPlan plan=request.Plans.SingleOrDefault(x=>x.AllocationId==allocationId);
                // Any mismatch with the plan throws, whatever the invoice's status, and so does a
                // linked invoice without a number.
                if(plan==null || plan.Hash!=FutureOrderCodec.Text(meta,"allocationHash") || IncomingOrderDraft.DocumentHash(invoice)!=plan.DocumentHash || string.IsNullOrEmpty(invoice.No))
                    throw new InvalidDataException("Linked invoice does not match its immutable future-order allocation.");
                // Each allocation may back at most one invoice.
                if(!invoices.Add(allocationId))throw new InvalidDataException("More than one invoice uses the same incoming-order allocation.");
                // Only invoices with status "valid" reduce demand. The indexer throws if a plan
                // line is not one of the record's lines.
                if(invoice.Status=="valid")foreach(IncomingOrderAllocation line in plan.Lines)result[line.SourceLineId]-=line.ProposedInvoice;
            }
            // Anything below zero means more was invoiced than remains requested, which is treated
            // as corrupt data.
            foreach(string id in result.Keys.ToList())if(result[id]<0)throw new InvalidDataException("Issued allocations exceed the retained incoming demand.");
            return result;
        }
        /// <summary>
        /// Rebuilds an import document holding only lines with positive outstanding quantity,
        /// marked as already reviewed, so Prepare can allocate just the remainder.
        /// </summary>
        ImportedPartDocument RemainingSource(FutureOrderRecord r)
        {
            var outstanding=Outstanding(r);
            ImportedPartDocument source=new ImportedPartDocument{ImportId=r.OperationId,SourceFileName=r.SourceFileName,SourceDocumentNo=r.SourceDocumentNo,SourceDocumentDate=r.SourceDocumentDate};
            foreach(FutureOrderLine line in r.Lines.Where(x=>outstanding[x.SourceLineId]>0)) source.Lines.Add(new ImportedPartLine{
                SourceLineId=line.SourceLineId,ReviewedBrand=line.Brand,Reference=line.Reference,Description=line.Description,Unit=line.Unit,
                RequestedQuantity=outstanding[line.SourceLineId],QuantityReviewed=true,BrandReviewed=true,OriginalText=line.OriginalText,
                Page=line.Page,Row=line.Row,Sheet=line.Sheet,Resolution=new ImportedPartResolution{State=line.ResolutionState,SelectedPartId=line.CatalogId}});
            if(source.Lines.Count==0)throw new InvalidOperationException("This incoming request has no outstanding quantity.");
            return source;
        }
        static IncomingOrderContext RecordContext(FutureOrderRecord r)
        {
            return new IncomingOrderContext{CustomerId=r.CustomerId,Company=r.Company,Address=r.Address,WarehouseId=r.WarehouseId,
                SourceDocumentNo=r.SourceDocumentNo,SourceDocumentDate=r.SourceDocumentDate};
        }
        /// <summary>
        /// Takes no lock and checks only read permission. It records the revision it saw so that
        /// AcceptReopen can detect a change made during review.
        /// </summary>
        public IncomingOrderDraftResult PrepareReopen(string requestId)
        {
            FutureOrderRecord r=Load(requestId);IncomingOrderDraftResult result=IncomingOrderDraft.Prepare(ims,RemainingSource(r),RecordContext(r));
            result.RequestId=r.RequestId;result.RequestRevision=r.Revision;result.ReactivatesCancelled=r.Status=="cancelled";return result;
        }
        public IncomingOrderDraftResult AcceptReopen(IncomingOrderDraftResult reviewed)
        {
            if(reviewed==null)throw new ArgumentNullException("reviewed");
            lock(Sync){
                // The record is reloaded under the lock, and a revision different from the
                // reviewed one is refused.
                FutureOrderRecord r=Load(reviewed.RequestId);IncomingOrderDraft.RequireWrite(ims,r.WarehouseId);
                if(r.Revision!=reviewed.RequestRevision)throw new InvalidOperationException("This request changed during review. Refresh the allocation.");
                ImportedPartDocument source=RemainingSource(r);IncomingOrderContext context=RecordContext(r);
                IncomingOrderDraftResult current=IncomingOrderDraft.Prepare(ims,source,context);
                if(IncomingOrderDraft.DocumentHash(reviewed.Draft)!=IncomingOrderDraft.DocumentHash(current.Draft)||FutureOrderCodec.Allocations(reviewed.Lines)!=FutureOrderCodec.Allocations(current.Lines))
                    throw new InvalidOperationException("Availability or prices changed during review. Refresh the allocation.");
                // The expected revision is captured before the increment so that Save can compare
                // it with the file on disk.
                int expected=r.Revision;bool wasCancelled=r.Status=="cancelled";
                // A cancelled order is set back to open, but its Cancelled quantities stay as they
                // are, so only invoice-reversed demand comes back.
                r.Status="open";r.Revision++;r.UpdatedUtc=Stamp();AddPlan(r,current,r.UpdatedUtc);
                if(wasCancelled)r.Events.Add(r.UpdatedUtc+" | explicitly reactivated invoice-reversal outstanding; previously cancelled quantities retained | "+EmployeeAccess.CurrentActor);
                r.Events.Add(r.UpdatedUtc+" | accepted refreshed allocation | "+EmployeeAccess.CurrentActor);
                // The final check reruns Prepare on the remaining demand just before the write and
                // throws if the draft or the allocations changed.
                Save(r,expected,()=>{ IncomingOrderDraftResult check=IncomingOrderDraft.Prepare(ims,RemainingSource(r),context);
                    if(IncomingOrderDraft.DocumentHash(check.Draft)!=IncomingOrderDraft.DocumentHash(current.Draft)||FutureOrderCodec.Allocations(check.Lines)!=FutureOrderCodec.Allocations(current.Lines))
                        throw new InvalidOperationException("Availability or demand changed before publication. Review again."); },false);
                // The last plan is the one added above, and its allocation id and the new revision
                // are handed back to the caller.
                FutureOrderPlan plan=r.Plans.Last();current.RequestId=r.RequestId;current.RequestRevision=r.Revision;current.AllocationId=plan.AllocationId;
                current.Draft=Draft(r,plan);return current;
            }
        }
        /// <summary>
        /// Prepares and accepts in one step, with no user review in between.
        /// </summary>
        public IncomingOrderDraftResult Reopen(string requestId)
        {return AcceptReopen(PrepareReopen(requestId));}
        /// <summary>
        /// An empty line id with quantity 0 means cancel the whole request.
        /// </summary>
        public void Cancel(string requestId, int expectedRevision, string reason) { CancelLine(requestId,expectedRevision,"",0,reason); }
        public void CancelLine(string requestId,int expectedRevision,string sourceLineId,decimal quantity,string reason)
        {
            lock(Sync)
            {
                FutureOrderRecord r=Load(requestId);IncomingOrderDraft.RequireDemandCancel(ims);
                // Only an open record at the expected revision can be cancelled.
                if(r.Revision!=expectedRevision||r.Status!="open")throw new InvalidOperationException("Reload this future order before cancelling demand.");
                // The reason must contain non-whitespace text and be at most 2000 characters.
                if(string.IsNullOrWhiteSpace(reason)||reason.Length>2000)throw new ArgumentException("Record a cancellation reason.");
                var outstanding=Outstanding(r);
                if(sourceLineId=="")
                {
                    // Each line's outstanding quantity is added to Cancelled. For example,
                    // requested 10 with 4 invoiced raises Cancelled by 6, which brings outstanding
                    // to 0.
                    foreach(FutureOrderLine line in r.Lines)line.Cancelled+=outstanding[line.SourceLineId];
                    r.Status="cancelled";r.CancelReason=reason;r.CancelledUtc=Stamp();
                }
                else
                {
                    FutureOrderLine line=r.Lines.SingleOrDefault(x=>x.SourceLineId==sourceLineId);FutureOrderCodec.Quantity(quantity);
                    // The quantity must be above zero and no greater than the line's outstanding
                    // amount.
                    if(line==null||quantity<=0||quantity>outstanding[sourceLineId])throw new ArgumentException("Cancel only a positive outstanding quantity.");
                    line.Cancelled+=quantity;
                }
                r.Revision++;r.UpdatedUtc=Stamp();
                r.Events.Add(r.UpdatedUtc+" | cancelled "+(sourceLineId==""?"request":sourceLineId+" quantity "+quantity.ToString(CultureInfo.InvariantCulture))+" | "+reason+" | "+EmployeeAccess.CurrentActor);
                Action<string> old=Checkpoint;
                try{
                    // For this save only, the before-publish checkpoint also requires
                    // "sales.cancel" and then calls any earlier hook. The finally block restores
                    // the previous hook even when the save fails.
                    Checkpoint=point=>{EmployeeAccess.Require("sales.cancel");if(old!=null)old(point);};
                    // demandOnly makes validate check demand-cancel permission instead of
                    // warehouse write permission.
                    Save(r,expectedRevision,()=>IncomingOrderDraft.RequireDemandCancel(ims),true);
                }finally{Checkpoint=old;}
            }
        }
    }
}
