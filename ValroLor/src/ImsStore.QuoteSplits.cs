/*
 * Manages customer and item records and their archive state, sets up multi-currency data, splits
 * quotes into partial invoices with back-order tracking, and checks landed-cost journal entries.
 * Most writers follow one pattern: check access, change in-memory state, save to disk, put the
 * previous in-memory state back if the save throws, then audit. A quote split runs in two steps.
 * PreviewQuoteSplit computes outstanding quantities through QuoteOutstanding, allocates what can
 * ship, finds any blocking reason and hashes all of this into a key. CommitQuoteSplit recomputes
 * the preview and goes ahead only if the key is unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValroLor {
    // IMS store: items, moves, docs on disk
    public partial class ImsStore {
        public ImsCustomer EditCustomerRecord(ImsCustomer input) {
            PlanAccess.Require("customers"); EmployeeAccess.Require("customers.write"); Guard();
            EnsureBusinessRecordLifecycle();
            if (input == null) throw new ArgumentNullException("input");
            ImsCustomer existing; if (input.Id <= 0 || !Customers.TryGetValue(input.Id, out existing))
                throw new InvalidOperationException(BusinessRecordLifecycleText.T("lifeMissingCustomer"));
            string name = LifecycleName(input.Name); if (name == "") throw new ArgumentException(L.T("imsErrCustomer"));
            // Refuses a name held by another current customer (trimmed, ignoring case) or a
            // historical name owned by another id. For example, renaming customer 5 to "Acme"
            // fails when historicalCustomerNames["Acme"] is 3, but succeeds when it is 5.
            int owner; if (Customers.Values.Any(c => c.Id != input.Id && string.Equals(c.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)) || historicalCustomerNames.TryGetValue(name, out owner) && owner != input.Id)
                throw new InvalidOperationException(BusinessRecordLifecycleText.T("lifeDuplicateCustomer"));
            // Builds a new object instead of changing existing, so existing can be put back if
            // saving fails; a null Registration becomes "".
            var updated = new ImsCustomer{Id=existing.Id,Name=name,Address=LifecycleField(input.Address),Phone=LifecycleField(input.Phone),Email=LifecycleField(input.Email),Activity=LifecycleField(input.Activity),Nif=LifecycleField(input.Nif),Nis=LifecycleField(input.Nis),Rc=LifecycleField(input.Rc),Ai=LifecycleField(input.Ai),Pro=input.Pro,Country=LifecycleField(input.Country),Registration=input.Registration??""};
            SalesDocumentRules.ValidateRegistration(updated.Country, updated.Registration);
            EnsureFree("customers.tsv", BusinessRecordLifecycleFile);
            string oldName = LifecycleName(existing.Name);
            // True only when the name really changes (ignoring case) and the old name is not yet
            // recorded; "Acme" to "ACME" gives false.
            bool hadHistory = !string.Equals(oldName, name, StringComparison.OrdinalIgnoreCase) && !historicalCustomerNames.ContainsKey(oldName);
            // Snapshot taken before any write so a failed customer save can restore the lifecycle
            // file; null means the file did not exist and rollback deletes it.
            var oldLifecycleBytes = File.Exists(P(BusinessRecordLifecycleFile)) ? File.ReadAllBytes(P(BusinessRecordLifecycleFile)) : null;
            if (hadHistory) { historicalCustomerNames[oldName] = existing.Id;
                // The lifecycle file is saved before Customers is touched; if that save fails,
                // only the map entry is undone.
                try { SaveBusinessRecordLifecycle(); } catch { historicalCustomerNames.Remove(oldName); throw; } }
            Customers[existing.Id] = updated;
            // Rollback restores the customer and, if a history entry was added, removes it and
            // rewinds the file; if rewinding the file fails, the entry is re-added so memory keeps
            // what the earlier save wrote.
            try { SaveCustomers(); } catch { Customers[existing.Id] = existing; if(hadHistory){historicalCustomerNames.Remove(oldName); try{if(oldLifecycleBytes==null)File.Delete(P(BusinessRecordLifecycleFile));else File.WriteAllBytes(P(BusinessRecordLifecycleFile),oldLifecycleBytes);}catch{historicalCustomerNames[oldName]=existing.Id;}} throw; }
            TryAudit("cust-replace", existing.Id.ToString(IC), existing.Name+" -> "+updated.Name+" | explicit customer edit");
            return updated;
        }
        public void SetCustomerArchived(int id, bool archived) {
            PlanAccess.Require("customers"); EmployeeAccess.Require("customers.write"); Guard();
            // Archiving a customer has no balance or stock precondition beyond the customer
            // existing.
            EnsureBusinessRecordLifecycle(); if (!Customers.ContainsKey(id)) throw new InvalidOperationException(BusinessRecordLifecycleText.T("lifeMissingCustomer"));
            SetBusinessRecordArchived(archivedCustomerRecords, id, archived);
            TryAudit(archived ? "cust-archive" : "cust-restore", id.ToString(IC), Customers[id].Name);
        }
        public void SetItemArchived(int id, bool archived) {
            PlanAccess.Require("stock"); EmployeeAccess.Require("stock.write"); Guard();
            EnsureBusinessRecordLifecycle(); ImsItem item; if (!Items.TryGetValue(id, out item)) throw new InvalidOperationException(BusinessRecordLifecycleText.T("lifeItemArchived"));
            // Archiving requires zero stock both in total and in every warehouse: +5 in A and -5
            // in B sums to zero overall but is refused. The check applies only when moving into
            // the archived state, never on restore.
            if (archived && !archivedItemRecords.Contains(id) && (item.Qty != 0 || Moves.Where(m => m.ItemId == id).GroupBy(m => WarehouseId(m.WarehouseId)).Any(g => g.Sum(m => m.Qty) != 0)))
                throw new InvalidOperationException(BusinessRecordLifecycleText.T("lifeStockNotZero"));
            SetBusinessRecordArchived(archivedItemRecords, id, archived);
            TryAudit(archived ? "item-archive" : "item-restore", id.ToString(IC), item.Number);
        }
        /// <summary>
        /// Returns without saving when the record is already in the requested state; callers still
        /// write their audit entry.
        /// </summary>
        private void SetBusinessRecordArchived(HashSet<int> records, int id, bool archived) {
            bool old = records.Contains(id); if(old==archived)return;
            EnsureFree(BusinessRecordLifecycleFile); if(archived)records.Add(id);else records.Remove(id);
            // On save failure the set membership is put back to its previous value before
            // rethrowing.
            try{SaveBusinessRecordLifecycle();}catch{if(old)records.Add(id);else records.Remove(id);throw;}
        }

        /// <summary>
        /// Fixes the base currency once. The code must be three uppercase letters after normalising
        /// and must equal the stock currency setting. Historical data is validated before the three
        /// money settings are written.
        /// </summary>
        public void ConfirmCurrencyBaseline(string currency, bool historicalAmountsConfirmed) {
            PlanAccess.Require("multicurrency"); EmployeeAccess.Require("settings.manage"); Guard(); currency = CurrencyLedger.Code(currency);
            if (!historicalAmountsConfirmed || !Regex.IsMatch(currency, "^[A-Z]{3}$")) throw new InvalidOperationException(CurrencyText.T("moneyErrBaseline"));
            // Already confirmed: calling again with the same code returns without changes, and a
            // different code throws.
            if (CurrencyLedger.Confirmed(this)) { if (CurrencyLedger.BaseCurrency(this) != currency) throw new InvalidOperationException(CurrencyText.T("moneyErrImmutable")); return; }
            if (CurrencyLedger.Code(Settings["currency"]) != currency)
                throw new InvalidOperationException(CurrencyText.T("moneyErrStockBase"));
            if (NewWorkspacePending)
                throw new InvalidOperationException(ReadabilityText.P("Save Company & workspace first: the currency chosen there becomes your base currency.", "Enregistrez d'abord Entreprise et espace de travail : la devise choisie devient votre devise de base.", "Guarde primero Empresa y espacio de trabajo: la moneda elegida allí será su moneda base.", "Speichern Sie zuerst Firma und Arbeitsbereich: Die dort gewählte Währung wird Ihre Basiswährung.", "请先保存“公司与工作区”：在那里选择的币种将成为您的本位币。"));
            CurrencyLedger.ValidateHistoricalCurrencies(this, currency, true); var oldBase = Settings.ContainsKey("money.base_currency") ? Settings["money.base_currency"] : null;
            // Timestamp is UTC in ISO form with invariant culture, so it is independent of the
            // machine locale.
            Settings["money.base_currency"] = currency; Settings["money.legacy_confirmed_utc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            Settings["money.baseline_actor"] = EmployeeAccess.CurrentActor;
            // Rollback restores or removes the base currency, and removes the timestamp and actor
            // keys outright.
            try { SaveSettings(); } catch { if (oldBase == null) Settings.Remove("money.base_currency"); else Settings["money.base_currency"] = oldBase; Settings.Remove("money.legacy_confirmed_utc"); Settings.Remove("money.baseline_actor"); throw; }
            Audit("currency-baseline", currency, "User explicitly confirmed all untagged payments and opening balances in this base currency; original monetary amounts unchanged.");
        }

        /// <summary>
        /// Only allowed before the baseline is confirmed, and only for a document with no rate yet
        /// (FxRate not above zero). The rate must be valid for the document date, quote the
        /// document's historical currency, and use the stock currency as its base.
        /// </summary>
        public void AttachLegacyDocumentRate(string documentNo, CurrencyRate rate) {
            PlanAccess.Require("multicurrency"); EmployeeAccess.Require("settings.manage"); Guard(); if (CurrencyLedger.Confirmed(this)) throw new InvalidOperationException(CurrencyText.T("moneyErrImmutable"));
            var d = Docs.FirstOrDefault(x => x.No == documentNo); if (d == null || d.FxRate > 0) throw new InvalidOperationException(CurrencyText.T("moneyErrImmutable"));
            CurrencyLedger.ValidateRate(rate, d.Date); string currency = CurrencyLedger.HistoricalCurrency(d);
            if (currency == "" || CurrencyLedger.Code(rate.Currency) != currency || CurrencyLedger.Code(rate.BaseCurrency) != CurrencyLedger.Code(Settings["currency"])) throw new InvalidOperationException(CurrencyText.T("moneyErrLegacy"));
            d.Currency = currency; d.BaseCurrency = CurrencyLedger.Code(rate.BaseCurrency); d.FxRate = rate.Rate; d.FxDate = rate.Date; d.FxSource = rate.Source; d.BaseNet = rate.Convert(d.Net);
            // On failure the currency and rate fields are reset to empty strings and zero.
            try { SaveDocs(); } catch { d.Currency = d.BaseCurrency = d.FxDate = d.FxSource = ""; d.FxRate = d.BaseNet = 0; throw; }
            Audit("currency-legacy-rate", d.No, currency + " -> " + d.BaseCurrency + " | " + rate.Rate.ToString(CultureInfo.InvariantCulture) + " | " + rate.Date + " | " + rate.Source);
        }

        private void QuoteWriteStage(string stage) {
            // Fires the checkpoint callback only while CommitQuoteSplit has quoteSplitWriting set
            // and a callback is assigned.
            if (quoteSplitWriting && QuoteSplitCheckpoint != null) QuoteSplitCheckpoint(stage);
        }

        public static bool IsSplitQuote(ImsDoc doc) {
            // A split quote is a QUO or PRO whose SplitLink has the form
            // QuoteMarker|key|cancelled-list.
            return doc != null && (doc.Type == "QUO" || doc.Type == "PRO") && !string.IsNullOrEmpty(doc.SplitLink) && doc.SplitLink.StartsWith(QuoteMarker+"|", StringComparison.Ordinal);
        }
        private static Exception BadQuoteLink() { return new InvalidDataException(L.T("quoteSplitInvalid")); }
        /// <summary>
        /// Invariant text with trailing zeros dropped, for example 2.50m gives "2.5" and 3m gives
        /// "3"; quantities in links are compared as these exact tokens.
        /// </summary>
        private static string QuantityToken(decimal q) { return q.ToString("0.############################", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Reads the per-line cancelled quantities from the quote link. An empty link or an empty
        /// third field gives all zeros. Otherwise the link needs exactly three parts, the quote
        /// marker, a 64-character key, and one value per line.
        /// </summary>
        private static decimal[] CancelledQuoteAmounts(ImsDoc source) {
            var result = new decimal[source.Lines.Count]; if (source.SplitLink=="") return result;
            var parts = source.SplitLink.Split('|'); if (parts.Length!=3 || parts[0]!=QuoteMarker || parts[1].Length!=64) throw BadQuoteLink();
            if (parts[2]=="") return result;
            var values = parts[2].Split(',');
            if (values.Length!=result.Length) throw BadQuoteLink();
            for (int i=0;i<values.Length;i++) {
                // Each token must match its own QuantityToken form, so "1.50" or "01" is rejected.
                // Signs are not allowed, and the value must lie between 0 and the line's ordered
                // quantity; with a line qty of 4, "4.5" fails.
                decimal amount; if (!decimal.TryParse(values[i], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount) || QuantityToken(amount)!=values[i] || amount<0 || amount>source.Lines[i].Qty) throw BadQuoteLink();
                result[i]=amount;
            }
            return result;
        }
        /// <summary>
        /// Remaining per line = ordered qty minus cancelled minus qty on valid child invoices.
        /// Cancelled child invoices are still validated but not subtracted. Children are FAC
        /// documents whose From is the quote number and whose link starts with the invoice marker.
        /// </summary>
        public decimal[] QuoteOutstanding(ImsDoc source) {
            IncomingOrderDraft.RequireRead(this, false);
            // The source must be the very instance held in Docs and either convertible or already
            // a split quote.
            if (source==null || !Docs.Contains(source) || (!SalesDocumentRules.CanConvert(source) && !IsSplitQuote(source))) throw BadQuoteLink();
            var cancelled=CancelledQuoteAmounts(source);
            var remaining = source.Lines.Select((l,i)=>l.Qty-cancelled[i]).ToArray();
            foreach (var child in Docs.Where(d => d.Type=="FAC" && d.From==source.No && d.SplitLink.StartsWith(InvoiceMarker+"|", StringComparison.Ordinal))) {
                var parts=child.SplitLink.Split('|');
                if (parts.Length!=3 || parts[0]!=InvoiceMarker || parts[1].Length!=64) throw BadQuoteLink();
                var refs=parts[2].Split(',');
                // Each invoice line needs one reference, and only valid or cancelled invoices may
                // carry the link.
                if (refs.Length != child.Lines.Count || (child.Status!="valid" && child.Status!="cancelled")) throw BadQuoteLink();
                int previous=-1;
                for (int i=0;i<refs.Length;i++) {
                    // References must be plain non-negative integers (no sign or spaces), strictly
                    // increasing and within the quote's line count: "0,2" passes, "2,0" or "1,1"
                    // fails.
                    int index; if (!int.TryParse(refs[i], NumberStyles.None, CultureInfo.InvariantCulture, out index) || index<=previous || index>=remaining.Length) throw BadQuoteLink();
                    var live=child.Lines[i]; var orderLine=source.Lines[index];
                    // The invoice line must have the same item and price as the referenced quote
                    // line, and a quantity above zero and no more than ordered.
                    if (live.ItemId!=orderLine.ItemId || live.Price!=orderLine.Price || live.Qty<=0 || live.Qty>orderLine.Qty) throw BadQuoteLink();
                    if (child.Status=="valid") remaining[index] -= live.Qty;
                    previous=index;
                }
            }
            // Over-invoicing is treated as a corrupt link: ordered 10, cancelled 3, invoiced 8
            // leaves -1 and throws.
            if (remaining.Any(r=>r<0)) throw BadQuoteLink();
            return remaining;
        }
        /// <summary>
        /// Returns the first blocking reason as user text, or "" when the split may proceed.
        /// </summary>
        private string QuoteSplitBlock(ImsDoc q, string date, string currency, decimal[] remaining, decimal[] ship) {
            if (q.ImportProvenance!="") return L.T("quoteSplitImported");
            if (q.Payment=="CASH" && (q.ManualStampConfirmed || currency!=CurrencyLedger.BaseCurrency(this))) return L.T("quoteSplitStamp");
            var detail=SalesDocumentDetails.Decode(q.DocumentMetadata);
            if (!string.IsNullOrWhiteSpace(detail.GrossWeight) || !string.IsNullOrWhiteSpace(detail.NetWeight) || !string.IsNullOrWhiteSpace(detail.Packing)) return L.T("quoteSplitShipment");
            if (q.Currency=="" && (CurrencyLedger.HistoricalCurrency(q)=="" || currency!=CurrencyLedger.BaseCurrency(this)) || q.Currency!="" && q.BaseCurrency!=CurrencyLedger.BaseCurrency(this)) return L.T("quoteSplitCurrency");
            // Ordinal comparison matches date order for ISO dates such as date, which
            // PreviewQuoteSplit has already checked.
            if (q.Payment=="TERME" && string.CompareOrdinal(q.DueDate,date)<0) return L.T("quoteSplitOverdue");
            // Four trial invoices: the whole order, what remains, what ships now, and what ships
            // later (remaining minus ship).
            var full=QuotePortion(q,date,q.Lines.Select(line=>line.Qty).ToArray()); var rest=QuotePortion(q,date,remaining); var ready=QuotePortion(q,date,ship); var later=QuotePortion(q,date,remaining.Select((quantity,i)=>quantity-ship[i]).ToArray());
            decimal fx= q.FxRate>0 ? q.FxRate : 1;
            // The split is allowed only if the whole-order stamp equals the quote's stamp and the
            // now and later parts add up exactly to the remainder for HT, TVA, stamp and 2-decimal
            // base net. fx is 1 when there is no rate. A one-cent difference from per-part
            // rounding blocks the split.
            if (full.Timbre!=q.Timbre || ready.Ht+later.Ht!=rest.Ht || ready.Tva+later.Tva!=rest.Tva || ready.Timbre+later.Timbre!=rest.Timbre || R2(ready.Net*fx)+R2(later.Net*fx)!=R2(rest.Net*fx)) return L.T("quoteSplitRounding");
            return "";
        }
        /// <summary>
        /// Starts from the conversion-invoice header, copies only lines with a positive quantity in
        /// quote order, then applies the stamp. Invoice line positions therefore differ from quote
        /// line positions whenever a quantity is zero.
        /// </summary>
        private ImsDoc QuotePortion(ImsDoc source, string date, decimal[] quantities) {
            var doc=ConversionInvoice(source,date);
            for (int i=0;i<quantities.Length;i++) if (quantities[i]>0) { var l=source.Lines[i]; doc.Lines.Add(new ImsLine{ItemId=l.ItemId,Number=l.Number,Name=l.Name,Price=l.Price,Qty=quantities[i]}); }
            ApplyStamp(doc); return doc;
        }
        /// <summary>
        /// Finds the invoice already issued under this plan's key; SingleOrDefault throws if more
        /// than one matches.
        /// </summary>
        internal ImsDoc IssuedQuotePortion(QuoteSplitPlan plan) { return Docs.SingleOrDefault(d => d.Type=="FAC" && d.From==plan.Source.No && d.SplitLink.StartsWith(InvoiceMarker+"|"+plan.Key+"|", StringComparison.Ordinal)); }
        public QuoteSplitPlan PreviewQuoteSplit(ImsDoc source, string date) {
            IncomingOrderDraft.RequireRead(this, true); DateTime ignored; if (!IsoDate(date, out ignored)) throw new ArgumentException(L.T("imsErrDate"));
            // The shippable quantities come from allocating the outstanding quantities against the
            // quote's warehouse.
            var remaining=QuoteOutstanding(source); string currency=CurrencyLedger.DocumentCurrency(this,source); var draft=new ImsDoc{WarehouseId=source.WarehouseId}; foreach (int i in Enumerable.Range(0,remaining.Length)) draft.Lines.Add(new ImsLine{ItemId=source.Lines[i].ItemId,Qty=remaining[i]}); var ship=AllocateQuoteWarehouse(draft);
            // Everything that can change the outcome goes into the key, including the document
            // hash, customer fields, stamp, currency and rate details.
            var evidence=new List<string>{source.No,date,IncomingOrderDraft.DocumentHash(source),source.SplitLink,currency,source.Type,source.Date,source.CustPhone,source.CustRc,source.CustAi,source.CustNif,source.CustNis,source.CustActivity,source.CustPro.ToString(),source.CustCountry,source.CustRegistration,source.DueDate,source.Payment,source.WarehouseId,source.Seller,source.Note,source.DocumentMetadata,QuantityToken(source.TvaRate),QuantityToken(source.Timbre),source.ManualStampConfirmed.ToString(),source.FxSource,source.FxDate,source.ImportProvenance};
            evidence.AddRange(ship.Select(QuantityToken)); evidence.AddRange(remaining.Select(QuantityToken));
            // Other split quotes are added, sorted by number for a stable order, so any change to
            // their status or link also changes the key.
            foreach (var d in Docs.Where(x => x.No!=source.No && (x.Type=="QUO" || x.Type=="PRO") && x.SplitLink!="").OrderBy(x=>x.No,StringComparer.Ordinal)) { evidence.Add(d.No); evidence.Add(d.Status); evidence.Add(d.SplitLink); }
            return new QuoteSplitPlan{Source=source,Date=date,Currency=currency,Remaining=remaining,Ship=ship,BlockedReason=QuoteSplitBlock(source,date,currency,remaining,ship),Key=IncomingOrderDraft.Hash(SupplierDeskJson.Encode(evidence.Select(IncomingOrderDraft.PersistedText).ToList()))};
        }
        /// <summary>
        /// Runs under lock(this). Repeated commits are idempotent: an existing invoice for the key
        /// is returned after RepairMoves, and a quote already holding the key with no invoice
        /// returns null. Otherwise the preview is recomputed, and the key must match and nothing
        /// may block. A first split needs a shortage, and a later one needs something to ship.
        /// </summary>
        public ImsDoc CommitQuoteSplit(QuoteSplitPlan reviewed) {
            if (reviewed==null||reviewed.Source==null||string.IsNullOrEmpty(reviewed.Key)) throw BadQuoteLink();
            lock(this){
                var source=Docs.SingleOrDefault(d=>d.No==reviewed.Source.No && (d.Type=="QUO"||d.Type=="PRO")); if(source==null) throw BadQuoteLink();
                IncomingOrderDraft.RequireWrite(this, source.WarehouseId);
                var existing=IssuedQuotePortion(reviewed);
                if (existing!=null) { RepairMoves(); return existing; }
                if (IsSplitQuote(source) && source.SplitLink.Split('|').ElementAtOrDefault(1)==reviewed.Key) return null;
                RequireCustomerForNewTransaction(source.CustomerId,source.CustName); foreach (var l in source.Lines) RequireItemForNewTransaction(l.ItemId);
                var current=PreviewQuoteSplit(source,reviewed.Date);
                if (current.Key!=reviewed.Key) throw new InvalidOperationException(L.T("quoteSplitChanged"));
                if (current.BlockedReason!="") throw new InvalidOperationException(current.BlockedReason);
                bool existingBackOrder=IsSplitQuote(source);
                if (!existingBackOrder && !current.HasShortage) throw new InvalidOperationException(L.T("quoteSplitChanged"));
                if (existingBackOrder && !current.HasShipment) return null;
                string oldLink=source.SplitLink,oldStatus=source.Status; ImsDoc issued=null;
                try{
                    quoteSplitWriting=true;
                    // The first split marks the quote converted and stores the key with an empty
                    // cancelled list.
                    if(!existingBackOrder) { source.SplitLink=QuoteMarker+"|"+reviewed.Key+"|"; source.Status="converted"; }
                    // When nothing can ship, only the quote marking is saved and null is returned.
                    if(!current.HasShipment){ EnsureFree("docs.tsv","lines.tsv"); SaveDocs(); TryAudit("quote-backorder",source.No,L.T("quoteSplitHeld")); return null; }
                    int[] refs=Enumerable.Range(0,current.Ship.Length).Where(i=>current.Ship[i]>0).ToArray();
                    // The invoice link holds the key and the quote line indexes of its lines: Ship
                    // {2,0,1.5} gives refs "0,2", which QuoteOutstanding reads back.
                    issued=QuotePortion(source,reviewed.Date,current.Ship); issued.SplitLink=InvoiceMarker+"|"+reviewed.Key+"|"+string.Join(",",refs.Select(i=>i.ToString(IC)).ToArray());
                    return Validate(issued);
                }catch{ if(issued==null || issued.No=="") { source.Status=oldStatus; source.SplitLink=oldLink; } throw; }
                finally{quoteSplitWriting=false;}
            }
        }
        public void CancelQuoteRemainder(ImsDoc source, int index, decimal expected, string reason) {
            lock(this){ IncomingOrderDraft.RequireDemandCancel(this);
                if (!IsSplitQuote(source) || string.IsNullOrWhiteSpace(reason) || reason.Length>2000) throw BadQuoteLink();
                // A reason is required (non-blank, at most 2000 characters), and a stale expected
                // value throws.
                var remaining=QuoteOutstanding(source); if(index<0 || index>=remaining.Length || expected<=0 || remaining[index]!=expected) throw new InvalidOperationException(L.T("quoteSplitChanged"));
                var cancelled=CancelledQuoteAmounts(source); cancelled[index]+=expected; string old=source.SplitLink;
                EnsureFree("docs.tsv","lines.tsv","audit.tsv");
                source.SplitLink=QuoteMarker+"|"+source.SplitLink.Split('|')[1]+"|"+string.Join(",",cancelled.Select(QuantityToken).ToArray());
                try{ SaveDocs(); }catch{ source.SplitLink=old; throw; }
                TryAudit("quote-backorder-cancel",source.No,source.Lines[index].Number+" | "+QuantityToken(expected)+" | "+reason.Trim());
            }
        }

        internal void RequireLandedItem(int id) { RequireItemForNewTransaction(id); }

        internal List<ImsMove> ReadLandedJournal() {
            string path=P("moves.tsv");
            // Refuses a moves.tsv larger than 64 MiB before reading it.
            if(File.Exists(path) && new FileInfo(path).Length>67108864L) throw new InvalidDataException(LandedReceiptText.T("file"));
            var moves=ReadPurchaseJournal(); ValidateWarehouseJournal(moves); return moves;
        }

        /// <summary>
        /// Returns false for anything other than LCOST. An LCOST row carries a total cost change in
        /// UnitCost, with zero Qty and UnitPrice, a doc of "LCA-" plus 32 lowercase hex characters,
        /// and a note ending in " | precision=N" with N from 0 to 4. A zero cost is accepted
        /// without change.
        /// </summary>
        internal static bool ApplyLandedCostMove(ImsMove move, ImsItem item) {
            if (move.Type!="LCOST") return false;
            if (move.Qty!=0 || move.UnitPrice!=0 || !Regex.IsMatch(move.Doc ?? "", "^LCA-[a-f0-9]{32}$") || Math.Abs(move.UnitCost)>1000000000000m) throw new InvalidDataException(LandedReceiptText.T("journal"));
            var m=Regex.Match(move.Note ?? "", @" \| precision=([0-4])$"); if(!m.Success) throw new InvalidDataException(LandedReceiptText.T("journal")); int precision=int.Parse(m.Groups[1].Value);
            if(move.UnitCost==0) return true;
            if(item.Qty<=0) throw new InvalidDataException(LandedReceiptText.T("cost"));
            decimal old=item.Qty*item.AvgCost,next=old+move.UnitCost; if(next<0) throw new InvalidDataException(LandedReceiptText.T("cost"));
            // The new average is rounded to 4 places, and its implied change must round back to
            // UnitCost. With Qty 3, Avg 10 and cost 1, the average becomes 10.3333 and the change
            // is 0.9999. At precision 2 that rounds to 1 and passes; at precision 4 it stays
            // 0.9999 and throws.
            decimal average=Math.Round(next/item.Qty,4,MidpointRounding.AwayFromZero); if(Math.Round(average*item.Qty-old,precision,MidpointRounding.AwayFromZero)!=move.UnitCost) throw new InvalidDataException(LandedReceiptText.T("precision"));
            item.AvgCost=average; return true;
        }

        /// <summary>
        /// Requires both plan features and both write permissions; cost entries also need
        /// stock.adjust.
        /// </summary>
        private void LandedJournalGuard(bool cost) {
            PlanAccess.Require("landed"); PlanAccess.Require("stock"); EmployeeAccess.Require("landed.write"); EmployeeAccess.Require("stock.write");
            if(cost) EmployeeAccess.Require("stock.adjust"); Guard();
        }
        /// <summary>
        /// Cost uses invariant G29 text, and the warehouse is normalised, so equal moves yield
        /// equal keys.
        /// </summary>
        private static string LandedRowKey(ImsMove m){ return m.Type+"|"+m.ItemId+"|"+m.UnitCost.ToString("G29", IC)+"|"+WarehouseId(m.WarehouseId); }
        private List<ImsMove> ReceiptRows(LandedReceipt receipt, string shipmentId, string supplier) {
            // Drops lines with no accepted quantity, then merges lines with the same item and unit
            // cost into one IN move. For example, item 7 at cost 5 accepted as 2 and 3 becomes a
            // single IN of 5.
            return receipt.Lines.Where(l=>l.Accepted>0).GroupBy(l=>l.ItemId+"|"+l.UnitCost.ToString("G29",IC)).Select(g=>NewMove(0,g.First().ItemId,"IN",g.Sum(l=>l.Accepted),g.First().UnitCost,0,receipt.Id,supplier,"Landed receipt "+shipmentId,receipt.WarehouseId)).ToList();
        }
    }
}
