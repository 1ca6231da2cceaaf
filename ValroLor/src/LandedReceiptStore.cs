/*
 * Keeps a per-shipment receiving ledger as an XML file: cost lines fixed from a finalized
 * shipment, stock receipts, and cost adjustments. Receive and AdjustCost follow the same steps:
 * check permissions, validate the request, block conflicting shipments in the same family, and
 * verify that the shipment's financial hash still matches the one stored in the ledger. Each new
 * operation is then written to disk as "pending" and passed to ims. After that it is marked
 * "posted" and written again, so ResumePending can retry any work that was interrupted. A request
 * that reuses an existing id with identical content is treated as a retry, not a new operation.
 * GuardFinancialMutation lets other code refuse shipment changes once a ledger records that
 * shipment's hash.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace ValroLor
{
    public sealed class LandedReceiptStore
    {
        /// <summary>
        /// Size cap of 8 MiB, applied both to ledger files read from disk and to serialized output
        /// before it is written.
        /// </summary>
        private const int Limit = 8 * 1024 * 1024;
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(LandedReceiptLedger));
        /// <summary>
        /// Shipment ids must be "SHP-", four digits, a dash, then 4 to 8 digits, e.g.
        /// SHP-0001-0042. FileOf and GuardFinancialMutation use this before turning an id into a
        /// file name.
        /// </summary>
        private static readonly Regex ShipmentId = new Regex(@"^SHP-[0-9]{4}-[0-9]{4,8}$");
        private readonly ImsStore ims;
        private readonly LandedStore shipments;
        public readonly string Folder;
        public LandedReceiptStore(ImsStore store) { ims = store; shipments = new LandedStore(store); Folder = Path.Combine(shipments.Folder, "receipts"); }
        /// <summary>
        /// Produces "LCR-" plus 32 lowercase hex digits from the "N" Guid format, which is the form
        /// ValidateReceipt requires.
        /// </summary>
        public static string NewReceiptId() { return "LCR-" + Guid.NewGuid().ToString("N"); }
        public static string NewAdjustmentId() { return "LCA-" + Guid.NewGuid().ToString("N"); }
        /// <summary>
        /// UTC timestamp with second precision, used for CreatedUtc and PostedUtc.
        /// </summary>
        private static string Now() { return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Write-side check: plan features, write permissions, then ims.Guard(). It runs again just
        /// before each file replace and item creation, so the check happens at the point of the
        /// side effect.
        /// </summary>
        private void Guard() { PlanAccess.Require("landed"); PlanAccess.Require("stock"); EmployeeAccess.Require("landed.write"); EmployeeAccess.Require("stock.write"); ims.Guard(); }
        private void GuardRead() { PlanAccess.Require("landed"); EmployeeAccess.Require("landed.read"); if (!ims.Loaded) throw new InvalidOperationException(L.T("imsNotLoaded")); }
        /// <summary>
        /// Rejects any id that does not match ShipmentId before it is joined to Folder. Only names
        /// of that fixed form ever reach the file system.
        /// </summary>
        private string FileOf(string id) { if (!ShipmentId.IsMatch(id ?? "")) throw new InvalidOperationException(LandedReceiptText.T("identity")); return Path.Combine(Folder, id + ".xml"); }
        /// <summary>
        /// BitConverter gives dash-separated uppercase hex; removing the dashes leaves 64
        /// characters, which is what GuardFinancialMutation checks for.
        /// </summary>
        private static string Hash(byte[] data) { using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(data)).Replace("-", ""); }
        /// <summary>
        /// Fingerprints every input that fixes a shipment's landed cost: a version tag, the
        /// assessment input hash, id, status, engine version, frozen profile and frozen result.
        /// BinaryWriter length-prefixes each string, so values cannot run together. Line endings in
        /// the profile XML are reduced to "\n", so CRLF and LF copies hash the same.
        /// </summary>
        public static string FinancialHash(Shipment s)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write("landed-receipt-input-v1"); writer.Write(LandedAssessment.InputHash(s));
                writer.Write(s.Id ?? ""); writer.Write(s.Status ?? ""); writer.Write(s.FrozenEngineVersion ?? "");
                writer.Write((s.FrozenProfileXml ?? "").Replace("\r\n", "\n").Replace('\r', '\n')); writer.Write(s.FrozenResultJson ?? "");
                writer.Flush(); return Hash(stream.ToArray());
            }
        }
        public bool HasOperations(string id) { GuardRead(); return File.Exists(FileOf(id)); }
        /// <summary>
        /// Returns silently when the shipment has no id or has no receipt file yet. Once a file
        /// exists, its stored SourceHash must equal the hash of the shipment as it is now,
        /// otherwise this throws "changed".
        /// </summary>
        internal static void GuardFinancialMutation(ImsStore ims, Shipment shipment)
        {
            if (shipment == null || string.IsNullOrWhiteSpace(shipment.Id)) return;
            if (!ShipmentId.IsMatch(shipment.Id)) throw new InvalidDataException(LandedReceiptText.T("identity"));
            string f = Path.Combine(Path.Combine(Path.Combine(ims.Folder, "shipments"), "receipts"), shipment.Id + ".xml");
            if (!File.Exists(f)) return;
            FileInfo i = new FileInfo(f); if (i.Length <= 0 || i.Length > 8 * 1024 * 1024) throw new InvalidDataException(LandedReceiptText.T("file"));
            string h = "";
            using (FileStream s = File.OpenRead(f))
            {
                // Streams only as far as the first SourceHash element instead of deserializing the
                // whole ledger. If the element is missing, h stays empty and fails the check
                // below.
                using (XmlReader r = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8 * 1024 * 1024 })) { if (r.ReadToFollowing("SourceHash")) h = r.ReadElementContentAsString(); }
            }
            if (!Regex.IsMatch(h, "^[A-F0-9]{64}$") || h != FinancialHash(shipment)) throw new InvalidOperationException(LandedReceiptText.T("changed"));
        }
        private static byte[] Bytes(LandedReceiptLedger ledger)
        {
            using (var stream = new MemoryStream())
            {
                // UTF-8 without a byte-order mark. The size is checked after serializing, so an
                // oversized ledger is never returned for writing.
                using (XmlWriter w = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true })) Serializer.Serialize(w, ledger);
                if (stream.Length > Limit) throw new InvalidDataException(LandedReceiptText.T("file")); return stream.ToArray();
            }
        }
        /// <summary>
        /// Deep copy by serialize/deserialize round trip. Callers use it to detach request objects,
        /// so later edits to the caller's instance do not reach the ledger.
        /// </summary>
        private static LandedReceiptLedger Copy(LandedReceiptLedger ledger) { using (var stream = new MemoryStream(Bytes(ledger))) return (LandedReceiptLedger)Serializer.Deserialize(stream); }
        public LandedReceiptLedger Load(string id)
        {
            // A missing file returns null, which callers read as "no operations recorded for this
            // shipment yet".
            GuardRead(); string file = FileOf(id); if (!File.Exists(file)) return null;
            FileInfo info = new FileInfo(file); if (info.Length <= 0 || info.Length > Limit) throw new InvalidDataException(LandedReceiptText.T("file"));
            LandedReceiptLedger ledger;
            using (FileStream s = File.OpenRead(file)) using (XmlReader r = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = Limit })) ledger = (LandedReceiptLedger)Serializer.Deserialize(r);
            // Structural checks before content checks: version 1, matching shipment id, non-null
            // lists, at least one cost line, and caps of 1000 costs and 2000 receipts or
            // adjustments.
            if (ledger == null || ledger.Version != 1 || ledger.ShipmentId != id || ledger.Costs == null || ledger.Receipts == null || ledger.Adjustments == null || ledger.Costs.Count == 0 || ledger.Costs.Count > 1000 || ledger.Receipts.Count > 2000 || ledger.Adjustments.Count > 2000) throw new InvalidDataException(LandedReceiptText.T("file"));
            ValidateLedger(ledger); GuardRead(); return ledger;
        }
        private static void ValidateLedger(LandedReceiptLedger ledger)
        {
            var costs = new HashSet<string>();
            // Cost lines need unique ShipmentLineIds, a positive item and ordered quantity, and a
            // non-negative unit cost.
            foreach (var cost in ledger.Costs) { if (cost == null || string.IsNullOrWhiteSpace(cost.ShipmentLineId) || !costs.Add(cost.ShipmentLineId) || cost.ItemId <= 0 || cost.Ordered <= 0 || cost.UnitCost < 0) throw new InvalidDataException(LandedReceiptText.T("file")); }
            var ids = new HashSet<string>();
            var received = new Dictionary<string, decimal>();
            foreach (var receipt in ledger.Receipts)
            {
                // One id set covers both receipts and adjustments, so any repeated id rejects the
                // whole file.
                ValidateReceipt(receipt); if (!ids.Add(receipt.Id)) throw new InvalidDataException(LandedReceiptText.T("file"));
                foreach (var row in receipt.Lines)
                {
                    var line = ledger.Costs.FirstOrDefault(x => x.ShipmentLineId == row.ShipmentLineId);
                    // Each receipt row must carry the same item and unit cost as its cost line.
                    // Receive copies these values onto the rows, so a mismatch means the file was
                    // altered.
                    if (line == null || row.ItemId != line.ItemId || row.UnitCost != line.UnitCost) throw new InvalidDataException(LandedReceiptText.T("file"));
                    // Totals every receipt, pending or posted, per line. For example, with 10
                    // ordered, a receipt of 6 accepted plus 1 damaged followed by one with 4
                    // missing reaches 11 and throws "over".
                    received.TryGetValue(line.ShipmentLineId, out decimal previous); received[line.ShipmentLineId] = previous + row.Accepted + row.Damaged + row.Missing;
                    if (received[line.ShipmentLineId] > line.Ordered) throw new InvalidDataException(LandedReceiptText.T("over"));
                }
            }
            foreach (var adjustment in ledger.Adjustments)
            {
                ValidateAdjustment(adjustment, ledger.Currency); if (!ids.Add(adjustment.Id)) throw new InvalidDataException(LandedReceiptText.T("file"));
                foreach (var row in adjustment.Lines)
                {
                    var line = ledger.Costs.FirstOrDefault(x => x.ShipmentLineId == row.ShipmentLineId);
                    // An adjustment row is valid only for a cost line that has at least one posted
                    // receipt with a positive accepted quantity.
                    if (line == null || row.ItemId != line.ItemId || !ledger.Receipts.Any(x => x.State == "posted" && x.Lines.Any(l => l.ShipmentLineId == row.ShipmentLineId && l.Accepted > 0))) throw new InvalidDataException(LandedReceiptText.T("file"));
                }
            }
        }
        /// <summary>
        /// Null becomes empty and the value is trimmed. Values over max length, or containing
        /// control characters other than CR, LF and tab, are rejected. Callers store the returned
        /// value.
        /// </summary>
        private static string Text(string value, int max) { value = (value ?? "").Trim(); if (value.Length > max || value.Any(c => char.IsControl(c) && c != '\r' && c != '\n' && c != '\t')) throw new InvalidDataException(LandedReceiptText.T("file")); return value; }
        /// <summary>
        /// The date must parse under LandedCustomsRules and must not be later than the local date
        /// today.
        /// </summary>
        private static void ValidDate(string date) { DateTime parsed; if (!LandedCustomsRules.Date(date, out parsed) || parsed > DateTime.Today) throw new InvalidOperationException(LandedCustomsText.T("date")); }
        private static bool ValidState(string state) { return state == "pending" || state == "posted"; }
        private static void ValidateReceipt(LandedReceipt receipt)
        {
            if (receipt == null || !Regex.IsMatch(receipt.Id ?? "", "^LCR-[a-f0-9]{32}$") || !ValidState(receipt.State) || receipt.Lines == null || receipt.Lines.Count == 0 || receipt.Lines.Count > 1000) throw new InvalidOperationException(LandedReceiptText.T("identity"));
            ValidDate(receipt.Date); receipt.Reference = Text(receipt.Reference, 500); if (receipt.Reference == "") throw new InvalidOperationException(LandedReceiptText.T("reference"));
            // Only "main" or "WH-" plus 32 lowercase hex digits are accepted.
            if (receipt.WarehouseId != "main" && !Regex.IsMatch(receipt.WarehouseId ?? "", @"^WH-[a-f0-9]{32}$")) throw new InvalidOperationException(LandedReceiptText.T("identity"));
            // Each row needs a unique line id, non-negative parts, and a total between 1 and
            // 1,000,000,000. Any damaged quantity needs a disposition of "rejected" or
            // "quarantine".
            var seen = new HashSet<string>(); foreach (var row in receipt.Lines) if (row == null || !seen.Add(row.ShipmentLineId ?? "") || string.IsNullOrWhiteSpace(row.ShipmentLineId) || row.Accepted < 0 || row.Damaged < 0 || row.Missing < 0 || row.Accepted + row.Damaged + row.Missing <= 0 || row.Accepted + row.Damaged + row.Missing > 1000000000 || (row.Damaged > 0 && row.DamageDisposition != "rejected" && row.DamageDisposition != "quarantine")) throw new InvalidOperationException(LandedReceiptText.T("quantity"));
        }
        private static void ValidateAdjustment(LandedCostAdjustment adjustment, string currency)
        {
            if (adjustment == null || !Regex.IsMatch(adjustment.Id ?? "", "^LCA-[a-f0-9]{32}$") || !ValidState(adjustment.State) || adjustment.Lines == null || adjustment.Lines.Count == 0 || adjustment.Lines.Count > 1000) throw new InvalidOperationException(LandedReceiptText.T("identity"));
            ValidDate(adjustment.Date); adjustment.Reference = Text(adjustment.Reference, 500); adjustment.Reason = Text(adjustment.Reason, 1000); adjustment.SplitBasis = Text(adjustment.SplitBasis, 2000);
            if (!adjustment.SplitConfirmed || adjustment.Reference == "" || adjustment.Reason == "" || adjustment.SplitBasis == "") throw new InvalidOperationException(LandedReceiptText.T("split"));
            // The currency's minor units set the rounding. A currency that is unknown, or has more
            // than 4 decimals, is refused.
            int? decimals = ReferenceCatalog.CurrencyMinorUnits(currency); if (!decimals.HasValue || decimals.Value > 4) throw new InvalidOperationException(LandedReceiptText.T("split"));
            Func<decimal, decimal> round = v => Math.Round(v, decimals.Value, MidpointRounding.AwayFromZero);
            var keys = new HashSet<string>();
            // Amounts must already be rounded and must split exactly. With 2 decimals, 10.00 =
            // 7.50 + 2.50 passes, but 10.005 fails. A negative amount needs both parts ≤ 0, and a
            // non-negative amount needs both parts ≥ 0.
            foreach (var row in adjustment.Lines) if (row == null || !keys.Add(row.ShipmentLineId ?? "") || row.Amount != round(row.Amount) || row.InventoryAmount != round(row.InventoryAmount) || row.ExpenseAmount != round(row.ExpenseAmount) || row.Amount != row.InventoryAmount + row.ExpenseAmount || Math.Abs(row.Amount) > 1000000000000m || (row.Amount >= 0 && (row.InventoryAmount < 0 || row.ExpenseAmount < 0)) || (row.Amount < 0 && (row.InventoryAmount > 0 || row.ExpenseAmount > 0))) throw new InvalidOperationException(LandedReceiptText.T("split"));
        }
        private void Write(LandedReceiptLedger ledger)
        {
            // Validates and serializes before touching the disk, so an invalid ledger never
            // produces a file.
            Guard(); ValidateLedger(ledger); byte[] data = Bytes(ledger); Directory.CreateDirectory(Folder);
            string file = FileOf(ledger.ShipmentId), temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // CreateNew with a unique temp name never overwrites, and Flush(true) pushes data to
            // disk before the swap. File.Replace keeps the previous file as ".bak". The finally
            // block deletes the temp file only if the swap did not consume it.
            try { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(data, 0, data.Length); stream.Flush(true); } Guard(); if (File.Exists(file)) File.Replace(temp, file, file + ".bak", true); else File.Move(temp, file); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        private void FamilyGuard(string id)
        {
            // Other shipments in the family block this one if they are already received or have
            // any receipts. Any member, this one included, blocks it if the landed journal has an
            // "IN" move whose Doc is that member's id.
            var family = shipments.Family(id); var moves = ims.ReadLandedJournal();
            foreach (var member in family)
            {
                if (member.Id != id) { var other = Load(member.Id); if (member.Status == "received" || (other != null && other.Receipts.Count > 0)) throw new InvalidOperationException(L.F("lcErrFamily", member.Id)); }
                if (moves.Any(m => m.Type == "IN" && m.Doc == member.Id)) throw new InvalidOperationException(LandedReceiptText.T("legacy"));
            }
        }
        private LandedReceiptLedger NewLedger(Shipment s)
        {
            var profile = LandedAssessment.Profile(s, LandedCustomsRules.ProfileFor(s)); var result = LandedEngine.Calculate(s, profile);
            // Builds a ledger only from a final shipment on calculation revision 2, version 4 or
            // lower, bought by the user. The shipment must have a complete assessment, frozen
            // profile and result, and no customs problems.
            if (s.CalculationRevision != 2 || s.Version > 4 || s.Status != "final" || !s.UserIsBuyer || !LandedAssessment.Inspect(s, result).Complete || string.IsNullOrWhiteSpace(s.FrozenProfileXml) || string.IsNullOrWhiteSpace(s.FrozenResultJson) || LandedCustomsRules.Problems(s, profile).Any()) throw new InvalidOperationException(L.T("lcErrFinalFirst"));
            if (s.ReportCurrency != CurrencyLedger.BaseCurrency(ims)) throw new InvalidOperationException(L.F("lcErrStockCurrency", CurrencyLedger.BaseCurrency(ims)));
            // Stores the hash and a snapshot of the shipment so later edits can be detected and
            // the original inputs kept.
            var ledger = new LandedReceiptLedger { ShipmentId = s.Id, Supplier = s.Supplier, Currency = s.ReportCurrency, SourceHash = FinancialHash(s), ShipmentSnapshotXml = Encoding.UTF8.GetString(LandedStore.ToXml(s)) };
            using (var profileStream = new MemoryStream()) { new XmlSerializer(typeof(TaxProfile)).Serialize(profileStream, profile); ledger.ProfileSnapshotXml = Encoding.UTF8.GetString(profileStream.ToArray()); }
            var frozen = SupplierDeskJson.Decode(s.FrozenResultJson); var lines = SupplierDeskJson.Arr(frozen, "lines");
            // The frozen result must use the same currency and have one line per shipment line.
            if (SupplierDeskJson.Text(frozen, "currency") != s.ReportCurrency || lines.Count != s.Lines.Count) throw new InvalidDataException(LandedReceiptText.T("file"));
            var seen = new HashSet<string>(); var landedByLine = new Dictionary<string, decimal>();
            foreach (var result_line in result.Lines)
            {
                var line = result_line.L; if (string.IsNullOrWhiteSpace(line.Id) || !seen.Add(line.Id) || line.Qty <= 0 || result_line.LandedUnit < 0) throw new InvalidOperationException(LandedReceiptText.T("identity"));
                // Unit cost comes from the frozen result's "unitLanded", not from the fresh
                // calculation. The frozen row must match on id, quantity and number.
                var rows = lines.Select(SupplierDeskJson.Obj).Where(x => SupplierDeskJson.Text(x, "id") == line.Id).ToList(); if (rows.Count != 1 || SupplierDeskJson.Number(rows[0], "qty") != line.Qty || SupplierDeskJson.Text(rows[0], "number") != line.Number) throw new InvalidDataException(LandedReceiptText.T("file")); landedByLine[line.Id] = SupplierDeskJson.Number(rows[0], "unitLanded");
            }
            foreach (var result_line in result.Lines)
            {
                var line = result_line.L;
                ImsItem item;
                // Uses the item linked to the shipment line if it exists. Otherwise it looks up by
                // brand and number, and creates an item only when none is found and a number is
                // present.
                if (line.ItemId > 0 && ims.Items.TryGetValue(line.ItemId, out item)) ims.RequireLandedItem(item.Id);
                else
                {
                    item = ims.FindByNumber(line.Brand, line.Number);
                    if (item == null) { if (string.IsNullOrWhiteSpace(line.Number)) throw new InvalidOperationException(LandedReceiptText.T("identity")); Guard(); item = ims.AddItem(line.Brand, line.Number, line.Name, "", line.SellPrice, 0, 0, 0, s.Supplier, false, "main", ""); }
                    ims.RequireLandedItem(item.Id);
                }
                ledger.Costs.Add(new LandedReceiptCost { ShipmentLineId = line.Id, ItemId = item.Id, Number = line.Number, Brand = line.Brand, Name = line.Name, Ordered = line.Qty, UnitCost = landedByLine[line.Id] });
            }
            return ledger;
        }
        /// <summary>
        /// Compares only caller-supplied fields. State, timestamps, ItemId and UnitCost are
        /// ignored. Lines are matched regardless of order, and validation has already ruled out
        /// duplicate line ids.
        /// </summary>
        private static bool SameReceipt(LandedReceipt a, LandedReceipt b) { return a.Date == b.Date && a.Reference == b.Reference && a.WarehouseId == b.WarehouseId && a.Lines.Count == b.Lines.Count && a.Lines.All(x => b.Lines.Any(y => x.ShipmentLineId == y.ShipmentLineId && x.Accepted == y.Accepted && x.Damaged == y.Damaged && x.Missing == y.Missing && x.DamageDisposition == y.DamageDisposition)); }
        private static bool SameAdjustment(LandedCostAdjustment a, LandedCostAdjustment b) { return a.Date == b.Date && a.Reference == b.Reference && a.Reason == b.Reason && a.SplitBasis == b.SplitBasis && a.SplitConfirmed == b.SplitConfirmed && a.Lines.Count == b.Lines.Count && a.Lines.All(x => b.Lines.Any(y => x.ShipmentLineId == y.ShipmentLineId && x.Amount == y.Amount && x.InventoryAmount == y.InventoryAmount && x.ExpenseAmount == y.ExpenseAmount)); }
        public LandedReceiptLedger Receive(string shipmentId, LandedReceipt request)
        {
            // Permission and request checks run before the shipment is loaded and the family is
            // checked.
            Guard(); ValidateReceipt(request); ims.CheckWarehouseWrite(request.WarehouseId); var shipment = shipments.Load(shipmentId); FamilyGuard(shipmentId);
            var ledger = Load(shipmentId);
            // For a first receipt, the request is checked against the shipment's own quantities
            // before NewLedger runs, because NewLedger may create items.
            if (ledger == null) { foreach (var row in request.Lines) { var line = shipment.Lines.FirstOrDefault(x => x.Id == row.ShipmentLineId); if (line == null || row.Accepted + row.Damaged + row.Missing > line.Qty) throw new InvalidOperationException(LandedReceiptText.T("over")); } ledger = NewLedger(shipment); }
            if (ledger.SourceHash != FinancialHash(shipment)) throw new InvalidOperationException(LandedReceiptText.T("changed"));
            var existing = ledger.Receipts.FirstOrDefault(x => x.Id == request.Id);
            // Reusing an id with identical content is a retry and re-runs posting. Reusing it with
            // different content throws "conflict".
            if (existing != null) { if (!SameReceipt(existing, request)) throw new InvalidOperationException(LandedReceiptText.T("conflict")); return PostReceipt(ledger, existing); }
            // Only one pending operation may exist. ResumePending must clear it before anything
            // new is accepted.
            if (ledger.Receipts.Any(x => x.State == "pending") || ledger.Adjustments.Any(x => x.State == "pending")) throw new InvalidOperationException(LandedReceiptText.T("pending"));
            // Server-side fields replace whatever the request carried in state and timestamps.
            var receipt = Copy(new LandedReceiptLedger { Receipts = new List<LandedReceipt> { request } }).Receipts[0]; receipt.State = "pending"; receipt.CreatedUtc = Now(); receipt.PostedUtc = "";
            foreach (var row in receipt.Lines) { var cost = ledger.Costs.FirstOrDefault(x => x.ShipmentLineId == row.ShipmentLineId); if (cost == null) throw new InvalidOperationException(LandedReceiptText.T("identity")); row.ItemId = cost.ItemId; row.UnitCost = cost.UnitCost; }
            // The pending receipt is saved before posting. If PostReceipt fails, the file still
            // records it and ResumePending can retry.
            ledger.Receipts.Add(receipt); ValidateLedger(ledger); Write(ledger); return PostReceipt(ledger, receipt);
        }
        private LandedReceiptLedger PostReceipt(LandedReceiptLedger ledger, LandedReceipt receipt)
        {
            Guard(); ims.PostLandedReceipt(receipt, ledger.ShipmentId, ledger.Supplier);
            // Status becomes "received" only when every cost line's posted total equals Ordered.
            // With 10 ordered, posting 6 gives "partial", and a later 4 gives "received".
            if (receipt.State != "posted") { receipt.State = "posted"; receipt.PostedUtc = Now(); ledger.Status = ledger.Costs.All(c => ledger.Receipts.Where(r => r.State == "posted").SelectMany(r => r.Lines).Where(l => l.ShipmentLineId == c.ShipmentLineId).Sum(l => l.Accepted + l.Damaged + l.Missing) == c.Ordered) ? "received" : "partial"; Write(ledger); }
            return ledger;
        }
        public LandedReceiptLedger AdjustCost(string shipmentId, LandedCostAdjustment request)
        {
            // Adjustments also need "stock.adjust" and an existing ledger, and are validated
            // against the ledger's currency.
            Guard(); EmployeeAccess.Require("stock.adjust"); var ledger = Load(shipmentId); if (ledger == null) throw new InvalidOperationException(LandedReceiptText.T("noReceipt")); ValidateAdjustment(request, ledger.Currency); FamilyGuard(shipmentId);
            if (ledger.SourceHash != FinancialHash(shipments.Load(shipmentId))) throw new InvalidOperationException(LandedReceiptText.T("changed"));
            var existing = ledger.Adjustments.FirstOrDefault(x => x.Id == request.Id);
            if (existing != null) { if (!SameAdjustment(existing, request)) throw new InvalidOperationException(LandedReceiptText.T("conflict")); return PostAdjustment(ledger, existing); }
            if (ledger.Receipts.Any(x => x.State == "pending") || ledger.Adjustments.Any(x => x.State == "pending")) throw new InvalidOperationException(LandedReceiptText.T("pending"));
            var adjustment = Copy(new LandedReceiptLedger { Adjustments = new List<LandedCostAdjustment> { request } }).Adjustments[0]; adjustment.State = "pending"; adjustment.CreatedUtc = Now(); adjustment.PostedUtc = ""; adjustment.Actor = EmployeeAccess.CurrentActor;
            // Rows may only target lines that have posted accepted stock. Their ItemId is taken
            // from the cost line.
            foreach (var row in adjustment.Lines) { var cost = ledger.Costs.FirstOrDefault(x => x.ShipmentLineId == row.ShipmentLineId); if (cost == null || !ledger.Receipts.Any(r => r.State == "posted" && r.Lines.Any(l => l.ShipmentLineId == row.ShipmentLineId && l.Accepted > 0))) throw new InvalidOperationException(LandedReceiptText.T("noReceipt")); row.ItemId = cost.ItemId; }
            // Any adjustment resets the cost status to "provisional" and clears earlier
            // confirmation details. ims validates the adjustment before it is saved as pending.
            ledger.Adjustments.Add(adjustment); ledger.CostStatus = "provisional"; ledger.CostConfirmationSource = ""; ledger.CostConfirmationDate = ""; ValidateLedger(ledger); ims.ValidateLandedAdjustment(adjustment, ledger.ShipmentId, ledger.Supplier, ledger.Currency); Write(ledger); return PostAdjustment(ledger, adjustment);
        }
        public LandedReceiptLedger ResumePending(string shipmentId)
        {
            // Returns null when there is no ledger. The family and hash checks run as they do for
            // new operations.
            Guard(); var ledger = Load(shipmentId); if (ledger == null) return null; FamilyGuard(shipmentId); if (ledger.SourceHash != FinancialHash(shipments.Load(shipmentId))) throw new InvalidOperationException(LandedReceiptText.T("changed"));
            // Receipts are posted before adjustments. ToList takes a snapshot because posting
            // changes each item's state.
            foreach (var receipt in ledger.Receipts.Where(x => x.State == "pending").ToList()) ledger = PostReceipt(ledger, receipt);
            foreach (var adjustment in ledger.Adjustments.Where(x => x.State == "pending").ToList()) ledger = PostAdjustment(ledger, adjustment);
            return ledger;
        }
        public LandedReceiptLedger ConfirmCosts(string shipmentId, string source, string date)
        {
            Guard(); ValidDate(date); source = Text(source, 1000); var ledger = Load(shipmentId);
            // Costs can be confirmed only once every line is fully received, nothing is pending,
            // and a non-empty source is given.
            if (ledger == null || ledger.Status != "received" || ledger.Receipts.Any(x => x.State == "pending") || ledger.Adjustments.Any(x => x.State == "pending") || source == "") throw new InvalidOperationException(LandedReceiptText.T("split"));
            if (ledger.SourceHash != FinancialHash(shipments.Load(shipmentId))) throw new InvalidOperationException(LandedReceiptText.T("changed"));
            ledger.CostStatus = "reconciled"; ledger.CostConfirmationSource = source; ledger.CostConfirmationDate = date; Write(ledger); return ledger;
        }
        private LandedReceiptLedger PostAdjustment(LandedReceiptLedger ledger, LandedCostAdjustment adjustment)
        {
            // Called again on retries even when already posted. The ledger is rewritten only on
            // the move from pending to posted.
            Guard(); EmployeeAccess.Require("stock.adjust"); ims.PostLandedAdjustment(adjustment, ledger.ShipmentId, ledger.Supplier, ledger.Currency);
            if (adjustment.State != "posted") { adjustment.State = "posted"; adjustment.PostedUtc = Now(); Write(ledger); }
            return ledger;
        }
    }
}
