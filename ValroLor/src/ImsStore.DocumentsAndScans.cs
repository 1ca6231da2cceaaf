/*
 * Issues, cancels and converts sales documents, takes a daily folder backup, filters moves and
 * documents by date, and applies barcode scan batches to the stock journal. Issuing checks access,
 * warehouse, rules and free files before it assigns numbers. It then saves documents first and
 * restores the in-memory state if that save fails, and rebuilds stock moves afterwards through
 * RepairMoves. Scan methods run under the stocktake lock and swap Moves for a fresh disk read,
 * restoring the earlier list when done or on failure. A scan batch is published only if the
 * journal text still matches what was read before review.
 */
using System;
using System.Collections.Generic; 
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor
{
  public partial class ImsStore
  {
    /// <summary>
    /// Turns an unsaved draft into a numbered document. For invoices ("FAC") it also checks stock,
    /// takes a delivery number and sets status "valid"; other types get status "open".
    /// </summary>
    public ImsDoc Validate(ImsDoc d) {
      PlanAccess.Require("sales"); EmployeeAccess.Require("sales.write"); Guard();
      d.WarehouseId = WarehouseId(d.WarehouseId); CheckWarehouseWrite(d.WarehouseId);
      // A document that already has a number, or is already in Docs, counts as saved and cannot be
      // issued again.
      if (d.No != "" || Docs.Contains(d)) throw new Exception(L.T("imsErrAlreadySaved"));
      if (d.SplitLink != "" && !quoteSplitWriting) throw BadQuoteLink();
      CurrencyLedger.ValidateDraft(this, d);
      SalesDocumentDetails.Validate(d);
      Check(d);
      IncomingOrderDraft.ValidateIssue(this, d);
      EnsureFree(new[] { "docs.tsv", "lines.tsv", "moves.tsv", "settings.txt", "audit.tsv" });
      // Stock is checked per item across all lines, after RepairMoves refreshes quantities. With 5
      // in stock, two lines of 3 for one item fail (6 > 5), even though each line alone would fit.
      if (d.Type == "FAC") {
        RepairMoves();
        foreach (var g in d.Lines.GroupBy(l => l.ItemId)) {
          var item = Items[g.Key];
          var q = g.Sum(l => l.Qty);
          var have = WarehouseQuantity(item.Id, d.WarehouseId);
          if (q > have) throw new Exception(L.F("imsErrStock", item.Number, have.ToString("0.##", CultureInfo.CurrentCulture), q.ToString("0.##", CultureInfo.CurrentCulture)));
        }
      }
      foreach (var l in d.Lines) {
        l.Price = R2(l.Price);
        // Invoice lines freeze the item's current average cost; other document types carry zero
        // cost.
        l.Cost = d.Type == "FAC" ? Items[l.ItemId].AvgCost : 0;
      }
      ApplyStamp(d);
      CurrencyLedger.FreezeDocument(this, d);
      // NextNo may change Settings, so a copy is kept and restored if the document save fails.
      var previousSettings = new Dictionary<string, string>(Settings);
      d.No = NextNo(d.Type, d.Date);
      d.BlNo = d.Type == "FAC" ? NextNo("BL", d.Date) : "";
      d.Created = Now();
      d.Status = d.Type == "FAC" ? "valid" : "open";
      d.Seller = SellerSnapshot();
      Docs.Add(d); 
      // On a failed save the document is removed and every assigned field is blanked, so No is ""
      // again. Convert relies on this to tell a failure before numbering.
      try {
        SaveDocs();
      } catch {
        Docs.Remove(d); d.No = d.BlNo = d.Created = d.Status = d.Seller = "";
        Settings.Clear(); foreach (var pair in previousSettings) Settings[pair.Key] = pair.Value;
        throw;
      } QuoteWriteStage("after-docs-before-stock");
      // A settings save failure is ignored, because the document itself is already on disk.
      try { SaveSettings(); } catch { }
      TryAudit("doc-" + d.Type.ToLowerInvariant(), d.No, d.CustName + " | HT " + D(d.Ht) + " | TTC " + D(d.Ttc) + " | net " + D(d.Net) + (d.From != "" ? " | from " + d.From : ""));
      if (d.Type == "FAC") {
        // The document already exists at this point, so a stock rebuild failure is reported with
        // its number rather than undone.
        try { RepairMoves(); } catch (Exception ex) { throw new Exception(L.F("imsErrStockLater", d.No, ex.Message)); }
      }
      return d;
    }
    /// <summary>
    /// Needs a non-blank reason and a saved document. It returns quietly when the document is
    /// already cancelled and refuses converted ones. The reason is appended to Note.
    /// </summary>
    public void Cancel(ImsDoc d, string reason) {
      PlanAccess.Require("sales"); EmployeeAccess.Require("sales.write"); EmployeeAccess.Require("sales.cancel"); Guard();
      if (string.IsNullOrEmpty((reason ?? "").Trim())) throw new Exception(L.T("imsErrReason"));
      if (d.No == "" || !Docs.Contains(d)) throw new Exception(L.T("saveFirst"));
      if (d.Status == "cancelled") return;
      if (d.Status == "converted") throw new Exception(L.T("imsErrCancelConverted"));
      EnsureFree(new[] { "docs.tsv", "lines.tsv", "moves.tsv", "audit.tsv" });
      var oldStatus = d.Status; var oldNote = d.Note; var oldCancelled = d.CancelDate;
      d.Status = "cancelled"; d.CancelDate = Today(); d.Note = (d.Note + " " + L.T("imsCancelled") + ": " + reason.Trim()).Trim();
      // If the save fails, status, note and cancel date go back to their earlier values before the
      // error is rethrown.
      try { SaveDocs(); } catch { d.Status = oldStatus; d.Note = oldNote; d.CancelDate = oldCancelled; throw; }
      TryAudit("doc-cancel", d.No, reason);
      // For invoices, RepairMoves runs again once the cancelled status is saved.
      if (d.Type == "FAC") {
        try { RepairMoves(); } catch (Exception ex) { throw new Exception(L.F("imsErrStockLater", d.No, ex.Message)); }
      }
    }
    /// <summary>
    /// Returns, for each line, how much the document's warehouse can cover. Lines with a zero or
    /// negative quantity are rejected first.
    /// </summary>
    public decimal[] QuoteAvailableQuantities(ImsDoc source) {
      IncomingOrderDraft.RequireRead(this, true);
      if (source == null) throw new ArgumentNullException("source");
      if (source.Lines.Any(line => line.Qty <= 0)) throw new InvalidOperationException(L.T("imsErrQty"));
      return AllocateQuoteWarehouse(source);
    }
    /// <summary>
    /// Stock is shared across lines of the same item in line order, and negative stock counts as
    /// zero. With 5 in stock, lines of 3 and 4 receive 3 and 2.
    /// </summary>
    private decimal[] AllocateQuoteWarehouse(ImsDoc source) {
      var remaining = new Dictionary<int, decimal>();
      var allocated = new decimal[source.Lines.Count];
      for (var i = 0; i < source.Lines.Count; i++) {
        var line = source.Lines[i];
        decimal pool;
        if (!remaining.TryGetValue(line.ItemId, out pool)) pool = Math.Max(0, WarehouseQuantity(line.ItemId, source.WarehouseId));
        allocated[i] = Math.Min(line.Qty, pool);
        remaining[line.ItemId] = pool - allocated[i];
      }
      return allocated;
    }
    /// <summary>
    /// The quote must be in Docs, pass CanConvert and not already be the From of another document.
    /// Only item, number, name, quantity and price are copied; Validate sets cost.
    /// </summary>
    public ImsDoc Convert(ImsDoc pro, string date) {
      PlanAccess.Require("sales"); EmployeeAccess.Require("sales.write"); Guard();
      if (!Docs.Contains(pro) || !SalesDocumentRules.CanConvert(pro) ||
          Docs.Any(x => x.From == pro.No)) throw new Exception(L.T("imsErrConverted"));
      var facture = ConversionInvoice(pro, date);
      foreach (var l in pro.Lines) facture.Lines.Add(new ImsLine { ItemId = l.ItemId, Number = l.Number, Name = l.Name, Qty = l.Qty, Price = l.Price });
      // Status is set before Validate. If Validate fails before numbering (No still ""), status is
      // set back to "open"; once numbered it stays "converted".
      pro.Status = "converted";
      try { Validate(facture); } catch { if (facture.No == "") pro.Status = "open"; throw; }
      // The invoice is already saved here, so failing to save the quote's updated note is ignored.
      pro.Note = (pro.Note + " -> " + facture.No).Trim();
      try { SaveDocs(); } catch { }
      return facture;
    }
    /// <summary>
    /// Copies the customer, tax, payment, currency, stamp and metadata fields into a new invoice.
    /// For "TERME" payment the quote's due date is kept unless it compares, as an ordinal string,
    /// before the invoice date. Otherwise the due date is the invoice date.
    /// </summary>
    private static ImsDoc ConversionInvoice(ImsDoc pro, string date) {
      return new ImsDoc { Type = "FAC", Date = date,
        CustomerId = pro.CustomerId, CustName = pro.CustName, CustAddress = pro.CustAddress,
        CustPhone = pro.CustPhone, CustNif = pro.CustNif, CustNis = pro.CustNis,
        CustRc = pro.CustRc, CustAi = pro.CustAi, CustPro = pro.CustPro,
        CustActivity = pro.CustActivity, CustCountry = pro.CustCountry,
        CustRegistration = pro.CustRegistration, TvaRate = pro.TvaRate,
        Payment = pro.Payment, From = pro.No, Note = pro.Note,
        DueDate = pro.Payment == "TERME" ? (string.CompareOrdinal(pro.DueDate, date) >= 0 ? pro.DueDate : date) : date,
        WarehouseId = pro.WarehouseId,
        Currency = pro.Currency, BaseCurrency = pro.BaseCurrency, FxRate = pro.FxRate,
        FxDate = pro.FxDate, FxSource = pro.FxSource, ManualStampConfirmed = pro.ManualStampConfirmed, Timbre = pro.Timbre,
        DocumentMetadata = pro.DocumentMetadata, ImportProvenance = pro.ImportProvenance };
    }
    /// <summary>
    /// Runs at most once per day folder. A stamp file marks completion, and the method skips when
    /// the folder is missing, not loaded or read-only. All errors are swallowed, so a failed run
    /// leaves no stamp and is retried on the next call.
    /// </summary>
    public void DailyBackup() {
      try {
        if (!Directory.Exists(Folder) || !Loaded || ReadOnly) return;
        var root = Path.Combine(Folder, "backup");
        var day = Path.Combine(root, DateTime.Now.ToString("yyyy-MM-dd") + "-v110");
        var stamp = Path.Combine(day, ".complete-v110");
        if (File.Exists(stamp)) return;
        Directory.CreateDirectory(day);
        foreach (var f in Directory.GetFiles(Folder)) {
          var x = Path.GetFileName(f).ToLowerInvariant();
          // Temporary files, .bak files and the lock file are not copied.
          if (!x.EndsWith(".tmp") && !x.EndsWith(".bak") && x != "ims.lock") File.Copy(f, Path.Combine(day, Path.GetFileName(f)), true);
        }
        var shipDir = Path.Combine(Folder, "shipments");
        if (Directory.Exists(shipDir)) foreach (var f in Directory.GetFiles(shipDir, "*", SearchOption.AllDirectories)) {
          var rel = f.Substring(shipDir.Length).TrimStart('\\', '/'); var lo = rel.ToLowerInvariant();
          if (lo.EndsWith(".tmp") || lo.EndsWith(".bak")) continue;
          // Files under shipments/docs go once into a shared shipment-docs folder outside the day
          // folder, and existing copies are kept. Substring(5) drops "docs" plus its separator.
          // Other shipment files are copied into the day's own shipments folder.
          var isObject = lo.StartsWith("docs\\") || lo.StartsWith("docs/");
          var target = isObject
            ? Path.Combine(Path.Combine(root, "shipment-docs"), rel.Substring(5))
            : Path.Combine(Path.Combine(day, "shipments"), rel);
          if (isObject && File.Exists(target)) continue;
          Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(f, target, true);
        }
        var trackDir = Path.Combine(Folder, "tracking");
        if (Directory.Exists(trackDir)) foreach (var f in Directory.GetFiles(trackDir)) {
          var lo = Path.GetFileName(f).ToLowerInvariant(); if (lo.EndsWith(".tmp") || lo.EndsWith(".bak")) continue;
          Directory.CreateDirectory(Path.Combine(day, "tracking")); File.Copy(f, Path.Combine(Path.Combine(day, "tracking"), Path.GetFileName(f)), true);
        }
        BackupAdditionalStores(day);
        // The stamp is written last, so only a run that got through every copy is marked complete.
        File.WriteAllText(stamp, DateTime.UtcNow.ToString("o", IC));
        var old = Directory.GetDirectories(root).Where(IsDailyBackupFolder).ToList();
        // Folder names are grouped by their first 10 characters, and the 30 newest groups are
        // kept. Several folders sharing a prefix count as one day. Older ones are deleted only
        // where OrdinaryBackupTree agrees.
        var expired = new HashSet<string>(old.Select(p => Path.GetFileName(p).Substring(0, 10)).Distinct().OrderByDescending(x => x).Skip(30));
        foreach (var f in old.Where(p => expired.Contains(Path.GetFileName(p).Substring(0, 10))))
          if (OrdinaryBackupTree(f, root)) Directory.Delete(f, true);
      } catch { }
    }
    public static bool InRange(string date, DateTime from, DateTime to) {
      DateTime d;
      // Only the first 10 characters are parsed, with the IC culture. Null or unparseable dates
      // return false, and both bounds are inclusive on the date part.
      if (!DateTime.TryParse((date ?? "").Length >= 10 ? date.Substring(0, 10) : date, IC, DateTimeStyles.None, out d)) return false;
      return d.Date >= from.Date && d.Date <= to.Date;
    }
    public decimal Purchases(DateTime from, DateTime to) {
      // Sums quantity times unit cost over "IN" moves in the range.
      return Moves.Where(m => m.Type == "IN" && InRange(m.Time, from, to)).Sum(m => m.Qty * m.UnitCost);
    }
    /// <summary>
    /// Cancelled invoices stay in sales by issue date, while Cancellations selects them by cancel
    /// date, so a period can show both.
    /// </summary>
    public IEnumerable<ImsDoc> Sales(DateTime from, DateTime to) {
      return Docs.Where(d => d.Type == "FAC" && d.No != ""
        && (d.Status == "valid" || d.Status == "cancelled") && InRange(d.Date, from, to));
    }
    public IEnumerable<ImsDoc> Cancellations(DateTime from, DateTime to) {
      return Docs.Where(d => d.Type == "FAC"
        && d.Status == "cancelled" && InRange(d.CancelDate, from, to));
    }

      /// <summary>
      /// Reads the journal from disk just to measure current quantity and marker, then restores
      /// Moves in the finally block whatever happens.
      /// </summary>
      internal InventoryScanRow CaptureScanRow(int id, string code, string warehouse) {
        lock (StocktakeSessions.Sync) {
          InventoryScanBatch.RequireRead(this);
          RequireItemForNewTransaction(id);
          var original = Moves;
          try {
            Moves = ReadWarehouseJournal();
            Recompute();
            return new InventoryScanRow(Items[id], code, WarehouseQuantity(id, warehouse), StocktakeMarker(id, warehouse));
          } finally { Moves = original; Recompute(); }
        }
      }
      private void RequireScanWrite(InventoryScanAction action, string warehouse) {
        InventoryScanBatch.RequireRead(this);
        EmployeeAccess.Require("stock.write");
        // Verify and Remove change counted stock, so they also need "stock.adjust".
        if (action == InventoryScanAction.Verify || action == InventoryScanAction.Remove) EmployeeAccess.Require("stock.adjust");
        Guard(); CheckWarehouseWrite(warehouse);
      }
      /// <summary>
      /// Returns how many non-zero adjustments were written, or 0 when the same batch is already in
      /// the journal.
      /// </summary>
      internal int ApplyScanBatch(InventoryScanBatch queue, InventoryScanAction action, string reason) {
        lock (StocktakeSessions.Sync) {
          if (queue == null || !Enum.IsDefined(typeof(InventoryScanAction), action))
            throw new ArgumentException("Choose a scan batch action.");
          RequireScanWrite(action, queue.WarehouseId);
          reason = (reason ?? "").Trim();
          if (reason.Length < 1 || reason.Length > 500 || reason.Any(char.IsControl))
            throw new ArgumentException("Enter a review reason of 1–500 characters without control characters.");
          if (queue.WorkspaceId == "" || queue.WorkspaceId != InventoryBarcode.WorkspaceId(this))
            throw new InvalidOperationException("This queue belongs to another inventory workspace.");
          // Rows are ordered by ItemId, so rows[0] is the lowest id. It carries the header move,
          // both on write and in the retry check.
          var rows = queue.Rows.Where(r => r.Selected).OrderBy(r => r.ItemId).ToList();
          if (rows.Count < 1 || rows.Count > 1000 || rows.Select(r => r.ItemId).Distinct().Count() != rows.Count)
            throw new ArgumentException("Select 1–1,000 different scanned rows.");
          foreach (var row in rows) {
            InventoryScanBatch.ValidateQuantity(row.Quantity,
                action == InventoryScanAction.Verify);
            // Each row's code must still resolve to the same item in this workspace.
            if (InventoryBarcode.Lookup(this, row.Code) != row.ItemId)
              throw new InvalidDataException("A queued item identity no longer matches this workspace.");
          }

          var doc = "SCAN-" + queue.OperationId;
          // The marker holds a hash of action, reason and rows, so a retry matches only an
          // identical batch.
          var marker = "Scan batch v1 " + queue.Hash(action, reason, rows);
          EnsureFree(new[] { "moves.tsv" });
          // The journal text is read before and after parsing, and any difference means another
          // writer interfered.
          var journalPath = P("moves.tsv"); var original = File.Exists(journalPath)
            ? File.ReadAllText(journalPath, Encoding.UTF8) : null;
          var current = ReadWarehouseJournal();
          if ((File.Exists(journalPath) ? File.ReadAllText(journalPath, Encoding.UTF8) : null) != original)
            throw new InvalidOperationException("The stock journal changed while reading this batch. Review a fresh queue.");
          var prior = current.Where(m => m.Doc == doc).ToList();
          // Verify writes counted minus expected (counted 7, expected 10 gives -3), Add writes
          // +quantity, and Remove writes -quantity. Zero deltas are dropped.
          var deltas = rows.Select(r => new KeyValuePair<InventoryScanRow, decimal>(r,
            action == InventoryScanAction.Verify ? r.Quantity - r.Expected
            : action == InventoryScanAction.Add ? r.Quantity : -r.Quantity)).Where(p => p.Value != 0).ToList();
          if (prior.Count > 0) {
            // A retry is accepted only if the existing moves are exactly the header plus one ADJ
            // per delta with matching quantities and warehouse. Anything else throws.
            if (prior.Count == deltas.Count + 1 && prior.Count(m => m.Note == marker
              && m.Type == "ADJ" && m.Qty == 0 && m.ItemId == rows[0].ItemId && WarehouseId(m.WarehouseId) == queue.WarehouseId) == 1
              && deltas.All(p => prior.Count(m => m.ItemId == p.Key.ItemId && m.Type == "ADJ"
              && m.Qty == p.Value && WarehouseId(m.WarehouseId) == queue.WarehouseId) == 1)) return 0;
            throw new InvalidDataException("This operation identity already has a different or incomplete batch. Review the existing journal before retrying.");
          }
          var saved = Moves;
          try {
            Moves = current; Recompute();
            foreach (var row in rows) {
              RequireItemForNewTransaction(row.ItemId);
              // Quantity and marker must equal the baseline captured at scan time, or the whole
              // batch is refused.
              if (WarehouseQuantity(row.ItemId, queue.WarehouseId) != row.Expected
                || StocktakeMarker(row.ItemId, queue.WarehouseId) != row.BaselineMarker)
                throw new InvalidOperationException("Stock changed after a selected item was first scanned. No changes were saved. Review a fresh queue.");
              if (action == InventoryScanAction.Remove && row.Quantity > row.Expected)
                throw new InvalidOperationException("Removal exceeds the selected warehouse stock. No changes were saved.");
            }
            var maxId = current.Count == 0 ? 0 : current.Max(m => m.Id);
            // Keeps every new id within int range before ids continue from the current maximum.
            if (maxId > int.MaxValue - deltas.Count - 1) throw new InvalidOperationException("The stock journal has reached its movement ID limit.");
            var nextId = maxId + 1;
            var written = new List<ImsMove> { NewMove(nextId++, rows[0].ItemId, "ADJ", 0, 0, 0, doc,
              "", marker, queue.WarehouseId) };
            // Additions carry zero cost and removals carry the average cost. The note records
            // action, reason and the expected-to-new quantity.
            foreach (var item in deltas) written.Add(NewMove(nextId++, item.Key.ItemId, "ADJ", item.Value,
              item.Value > 0 ? 0 : Items[item.Key.ItemId].AvgCost, 0, doc, "", action + ": " + reason
              + " (" + D(item.Key.Expected) + " -> " + D(item.Key.Expected + item.Value) + ")", queue.WarehouseId));
            if (File.Exists(journalPath) && (File.GetAttributes(journalPath) & FileAttributes.ReadOnly) != 0)
              throw new IOException("The stock journal is read-only.");
            // Rewrites the whole journal as UTF-8 without BOM, with a header row and CRLF line
            // ends.
            var bytes = new UTF8Encoding(false).GetBytes("id\ttime\titem_id\ttype\tqty\tunit_cost\tunit_price\tdoc\tparty\tuser\tnote\twarehouse_id\r\n"
              + string.Join("\r\n", current.Concat(written).Select(MoveRow).ToArray()) + "\r\n");
            // Moves is updated before publishing; the catch below restores the earlier list if
            // publishing throws.
            Moves = current.Concat(written).ToList(); Recompute();
            SupplierDeskStore.Atomic(journalPath, bytes, () => {
              // The callback repeats the permission, workspace, item and journal-text checks.
              RequireScanWrite(action, queue.WarehouseId);
              if (queue.WorkspaceId != InventoryBarcode.WorkspaceId(this))
                throw new InvalidOperationException("Inventory workspace changed before publication.");
              foreach (var row in rows) RequireItemForNewTransaction(row.ItemId);
              if ((File.Exists(journalPath) ? File.ReadAllText(journalPath, Encoding.UTF8) : null) != original)
                throw new InvalidOperationException("The journal changed during review. No scan changes were saved.");
            }, true);
            return deltas.Count;
          } catch { Moves = saved; Recompute(); throw; }
        }
      }
      internal void RefreshStocktakeJournal() {
        // Replaces the contents of the existing Moves list in place rather than assigning a new
        // list.
        Guard(); var fresh = ReadWarehouseJournal(); Moves.Clear(); Moves.AddRange(fresh); Recompute();
      }
      internal string StocktakeMarker(int itemId, string warehouseId) {
        // Hashes every move of the item in that warehouse in id order, so any new or changed move
        // yields a different marker.
        return StocktakeSessions.Hash(Moves.Where(m => m.ItemId == itemId && WarehouseId(m.WarehouseId) == WarehouseId(warehouseId)).OrderBy(m => m.Id).Select(m => (object)MoveRow(m)).ToList());
      }
  }
}
