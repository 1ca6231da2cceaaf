/*
 * Handles deletion of unused inventory masters, spreadsheet imports of new customers and selling
 * prices, a demo workspace writer, and a warehouse registry with per-warehouse stock balances.
 * Both imports check every row before touching the in-memory dictionaries, then save, undo the
 * in-memory change if the save throws, and ignore audit failures. The warehouse list is cached in
 * warehouseSiteCache, built from warehouses.tsv plus any warehouse ids that moves or docs refer
 * to, and SaveWarehouses clears that cache. Balances in warehouseBalances are built on first use
 * by summing move quantities per warehouse and item, after transfer pairs pass validation.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ValroLor {
  public partial class ImsStore {
    // Removes an inventory master that has never accumulated any inventory
    // evidence anywhere in the controlling workspace. The check is repeated
    // under the file lock, after a fresh snapshot, before the master is durably
    // replaced in the same atomic save.
    public void DeleteItem(int id) {
      lock (InventoryDeletionSync) {
        RequireItemCanBeDeleted(id);
        // Captured before removal so the audit entry can still report the master's Number.
        var old = Items[id];
        string path = P("items.tsv");
        // baseline is items.tsv as it stands now; the callback below compares against it to spot
        // any write made between this read and the save.
        byte[] baseline = File.ReadAllBytes(path), replacement;
        // Remaining masters plus a tombstone row for every earlier deleted id and this one,
        // ordered by the integer in the first field; with ids 1, 2, 3 and 2 being deleted, the
        // output is row 1, tombstone 2, row 3.
        var rows = Items.Values.Where(i => i.Id != id).Select(InventoryMasterRow)
          .Concat(deletedInventoryIds.Concat(new[] { id }).Select(DeletedInventoryRow))
          .OrderBy(row => Int(row.Split('\t')[0]));
        // UTF-8 without BOM, header extended by a record_state column, CRLF after every row
        // including the last.
        replacement = new UTF8Encoding(false).GetBytes(
          HItems + "\trecord_state\r\n" + string.Join("\r\n", rows.ToArray()) + "\r\n");
        // The callback repeats the deletion check and throws deleteChanged when the file differs
        // from baseline in any byte.
        SupplierDeskStore.Atomic(path, replacement, () => {
          RequireItemCanBeDeleted(id);
          if (!baseline.SequenceEqual(File.ReadAllBytes(path)))
            throw new InvalidOperationException(InventoryDeletionText.T("deleteChanged"));
        }, true);
        // In-memory state changes only after Atomic returns, so a thrown exception leaves Items
        // and deletedInventoryIds untouched.
        Items.Remove(id);
        deletedInventoryIds.Add(id);
        TryAudit("item-delete", id.ToString(IC), old.Number + " | unused inventory master deleted");
      }
    }

    //A saved source company is historical even after other data is purged.
    // It must never re-enter the active sales customer master.
    internal bool IsHistoricalImportName(string name) {
      // Runs before the lookup, and the name is normalised by LifecycleName so the key matches
      // historicalCustomerNames.
      EnsureBusinessRecordLifecycle();
      return historicalCustomerNames.ContainsKey(LifecycleName(name));
    }

    // Spreadsheet customer import: atomically add validated new master rows.
    // Names and any present VAT number remain unique, including against rows
    // added earlier in the same spreadsheet.
    internal void ImportNewCustomers(IList<ImsCustomer> rows) {
      // Plan, employee and store checks all run before any customer data is read.
      PlanAccess.Require("customers");
      EmployeeAccess.Require("customers.write");
      Guard();
      EnsureFree("customers.tsv");
      // Seeded with existing trimmed names, case-insensitive; HashSet.Add returns false on a
      // repeat, so an existing "Acme" rejects a row " acme ", as does an earlier row in the same
      // sheet.
      var names = new HashSet<string>(Customers.Values.Select(c => c.Name.Trim()),
        StringComparer.OrdinalIgnoreCase);
      // Only non-blank VAT numbers take part, so many customers may have none.
      var nifs = new HashSet<string>(Customers.Values.Where(c => !String.IsNullOrWhiteSpace(c.Nif))
        .Select(c => c.Nif.Trim()), StringComparer.OrdinalIgnoreCase);
      // New customers get consecutive ids starting here.
      int id = NextCustomerId();
      var added = new List<ImsCustomer>();
      foreach (var r in rows) {
        // Blank name, duplicate name, historical name or duplicate VAT all throw the same
        // filechanged message, before Customers has been changed, so the import is all-or-nothing.
        if (String.IsNullOrWhiteSpace(r.Name) || !names.Add(r.Name.Trim()) ||
            IsHistoricalImportName(r.Name) ||
            (!String.IsNullOrWhiteSpace(r.Nif) && !nifs.Add(r.Nif.Trim())))
          throw new InvalidOperationException(SpreadsheetWords.Get("filechanged"));
        // Refuses ids past MaxCustomerId or already in use, naming the id.
        if (id > MaxCustomerId || Customers.ContainsKey(id))
          throw new InvalidOperationException(
            L.F("erpErrCustId", id.ToString(IC)));
        // Uniqueness was checked on trimmed raw values; the stored values are the ErpStore.Clean
        // results.
        added.Add(new ImsCustomer {
          Id = id++, Name = ErpStore.Clean(r.Name, false),
          Email = ErpStore.Clean(r.Email, false), Phone = ErpStore.Clean(r.Phone, false),
          Address = ErpStore.Clean(r.Address, false), Nif = ErpStore.Clean(r.Nif, false) });
      }
      // Rows join Customers before SaveCustomers; if the save throws, the catch removes them again
      // and rethrows.
      foreach (var c in added) Customers.Add(c.Id, c);
      try { if (added.Count > 0) SaveCustomers(); }
      catch { foreach (var c in added) Customers.Remove(c.Id); throw; }
      // The save has already succeeded, so an audit failure is swallowed.
      if (added.Count > 0)
        try { AuditMany(added.Select(c =>
          new[] { "cust-add", c.Name, "Spreadsheet import" }).ToList()); } catch (Exception) { }
    }

    // Spreadsheet selling-price import: edit sale_price of matching
    // inventory masters only; owner/server authority and journal untouched.
    // Re-validates the owner-time mapping (key + recorded price unchanged)
    // and rolls back all changes if the atomic save step fails.
    internal void ImportSellingPrices(List<SpreadsheetRow> rows) {
      EmployeeAccess.Require("stock.write");
      Guard();
      EnsureFree("items.tsv");
      // First pass only validates: the item must accept new transactions, its stored price and
      // cleaned number must still match what the sheet recorded, and the new price must not be
      // negative.
      foreach (var r in rows) {
        RequireItemForNewTransaction(r.ItemId);
        var it = Items[r.ItemId];
        if (it.SalePrice != r.PreviousPrice || Data.Clean(it.Number) != r.Key ||
            r.Stock.Price < 0)
          throw new InvalidOperationException(SpreadsheetWords.Get("filechanged"));
      }
      // Prices change only after every row passed; on a save failure each item gets back
      // PreviousPrice, which validation showed equal to its prior SalePrice.
      foreach (var r in rows) Items[r.ItemId].SalePrice = r.Stock.Price;
      try { if (rows.Count > 0) SaveItems(); }
      catch { foreach (var r in rows) Items[r.ItemId].SalePrice = r.PreviousPrice; throw; }
      if (rows.Count > 0)
        try { AuditMany(rows.Select(r => new[] { "item-edit", r.Stock.Number,
          "price " + D(r.PreviousPrice) + " -> " + D(r.Stock.Price) }).ToList()); } catch (Exception) { }
    }

    // Writes a self-contained demo workspace (tiny invented catalogue).
    // Every value goes through the file format's own escaping.
    internal static void SeedTrialCompany(string stage) {
      // Parallel arrays; the document loop below indexes Number and Name up to 2, so at least
      // three sample items are needed.
      var source = Data.TrialSampleData();
      var today = DateTime.Today;
      // iso is yyyy-MM-dd, htmlDate adds 09:00, and the invoice and quote numbers carry the
      // current year.
      string iso = today.ToString("yyyy-MM-dd", IC), htmlDate = iso + " 09:00",
        year = today.ToString("yyyy", IC), invoiceNo = "FAC-" + year + "-0001", quoteNo = "QUO-" + year + "-0001";
      var itemRows = new List<string>(); var moveRows = new List<string>();
      // Item i gets id i+1, sale_price 12+8i, location A-id and an INI move of 14+3i at cost 6+4i;
      // for i=1 that is id 2, price 20, quantity 17, cost 10.
      for (int i = 0; i < source.Number.Length; i++) {
        string id = (i + 1).ToString(IC), stock = (12 + i * 8).ToString(IC);
        itemRows.Add(SampleRow(HItems, "id", id, "brand", source.Brand[i], "number", source.Number[i],
          "name", source.Name[i], "location", "A-" + id, "sale_price", stock, "created", htmlDate));
        moveRows.Add(SampleRow(HMoves, "id", id, "time", htmlDate, "item_id", id, "type", "INI",
          "qty", (14 + i * 3).ToString(IC), "unit_cost", (6 + i * 4).ToString(IC), "user", "Sample",
          "warehouse_id", "main"));
      }
      // The OUT move follows the INI moves and takes one unit of item 2 at price 20, matching the
      // invoice line below.
      long nextMoveId = moveRows.Count + 1L;
      moveRows.Add(SampleRow(HMoves, "id", nextMoveId.ToString(IC), "time", htmlDate, "item_id", "2",
        "type", "OUT", "qty", "-1", "unit_cost", "10", "unit_price", "20",
        "doc", invoiceNo, "user", "Sample", "warehouse_id", "main"));
      string[] names = { "Sample Fleet Workshop", "Sample Repair Co.", "Sample Equipment Services" };
      var customerRows = names.Select((name, n) => SampleRow(HCust,
        "id", (n + 1).ToString(IC), "name", name, "address", (n + 1) + " Example Road",
        "country", "US"));
      var docRows = new List<string>(); var lineRows = new List<string>();
      // n=0 is quote 0001 for item 1, two at 12 (total 24); n=1 the invoice for item 2, one at 20
      // with cost 10 and a BL number; n=2 quote 0002 for item 3, one at 28.
      for (int n = 0; n < names.Length; n++) {
        bool invoice = n == 1; string no = invoice ? invoiceNo : n == 0 ? quoteNo : "QUO-" + year + "-0002",
          total = ((12 + n * 8) * (n == 0 ? 2 : 1)).ToString(IC);
        docRows.Add(SampleRow(HDocs, "no", no, "type", invoice ? "FAC" : "QUO", "date", iso,
          "status", invoice ? "valid" : "open", "customer_id", (n + 1).ToString(IC),
          "cust_name", names[n], "cust_address", (n + 1) + " Example Road",
          "cust_country", "US", "payment", "VIREMENT", "created", htmlDate,
          "currency", NewWorkspaceCurrency, "base_currency", NewWorkspaceCurrency, "fx_rate", "1",
          "fx_date", iso, "base_net", total, "bl_no", invoice ? "BL-" + year + "-0001" : "",
          "warehouse_id", "main"));
        lineRows.Add(SampleRow(HLines, "doc_no", no, "item_id", (n + 1).ToString(IC),
          "number", source.Number[n], "name", source.Name[n], "qty", n == 0 ? "2" : "1",
          "price", (12 + n * 8).ToString(IC), "cost", invoice ? "10" : "0"));
      }
      // Each table is written header first, UTF-8 without BOM.
      SampleTable(stage, "items.tsv", HItems, itemRows); SampleTable(stage, "moves.tsv", HMoves, moveRows);
      SampleTable(stage, "customers.tsv", HCust, customerRows); SampleTable(stage, "docs.tsv", HDocs, docRows);
      SampleTable(stage, "lines.tsv", HLines, lineRows);
      var profile = new CompanyProfile { Company = "Sample Parts Workshop", Address = "10 Example Road",
        Country = "US", Currency = NewWorkspaceCurrency,
        Language = "en", Role = "both", Completed = true };
      // settings.txt writes currency=USD and tva=0 literally next to the encoded profile.
      File.WriteAllLines(Path.Combine(stage, "settings.txt"), new[] { "company=" + profile.Company,
        "address=" + profile.Address, "currency=USD", "tva=0",
        "company.profile.v1=" + CompanyProfileStore.Encode(profile) }, new UTF8Encoding(false));
    }
    static void SampleTable(string folder, string name, string header, IEnumerable<string> rows) {
      File.WriteAllLines(Path.Combine(folder, name), new[] { header }.Concat(rows), new UTF8Encoding(false));
    }
    /// <summary>
    /// values are name/value pairs placed into the header's columns; columns never named stay null
    /// and string.Join writes them empty, while a name missing from the header gives index -1 and
    /// throws.
    /// </summary>
    static string SampleRow(string header, params string[] values) {
      var columns = header.Split('\t'); var fields = new string[columns.Length];
      for (int i = 0; i < values.Length; i += 2) fields[Array.IndexOf(columns, values[i])] = Esc(values[i + 1]);
      return string.Join("\t", fields);
    }

    /// <summary>
    /// Blank or null means main; any other id must be main or WH- plus 32 lowercase hex digits,
    /// else whErrId is thrown.
    /// </summary>
    static string WarehouseId(string id) {
      id = (id ?? "").Trim();
      if (id.Length == 0) return "main";
      if (id != "main" && !Regex.IsMatch(id, "^WH-[a-f0-9]{32}$")) throw new InvalidDataException(WarehouseText.T("whErrId"));
      return id;
    }
    /// <summary>
    /// Returns copies of the cached sites, main first, then by Created and Id ordinally, so callers
    /// can edit them without touching the cache.
    /// </summary>
    public List<WarehouseSite> Warehouses() {
      if (warehouseSiteCache != null) {
        return warehouseSiteCache.Values.OrderBy(w => w.Id == "main" ? 0 : 1)
          .ThenBy(w => w.Created, StringComparer.Ordinal)
          .ThenBy(w => w.Id, StringComparer.Ordinal)
          .Select(w => new WarehouseSite {
            Id = w.Id, Name = w.Name, Active = w.Active, Created = w.Created
          }).ToList();
      }
      var byId = new Dictionary<string, WarehouseSite>(StringComparer.Ordinal);
      var ids = new HashSet<string>(StringComparer.Ordinal);
      // main is always present; a registry row for main replaces this default entry.
      byId["main"] = new WarehouseSite();
      foreach (var c in Table("warehouses.tsv", HWarehouses)) {
        string id = WarehouseId(G(c, 0)), name = G(c, 1).Trim();
        // Each row needs four columns, a name of 1 to 100 characters, an unseen id and flag 0 or
        // 1, and main must be active; any breach fails the whole registry.
        if (c.Length < 4 || name.Length == 0 || name.Length > 100 || !ids.Add(id) ||
          ((c[2] != "1" && c[2] != "0") || (id == "main" && c[2] != "1"))) throw new InvalidDataException(WarehouseText.T("whErrRegistry"));
        byId[id] = new WarehouseSite { Id = id, Name = name, Active = c[2] == "1", Created = c[3] };
      }
      // Ids used by moves or docs but absent from the registry become inactive entries named by
      // their id, so their stock stays reachable.
      foreach (string id in Moves.Select(m => WarehouseId(m.WarehouseId)).Concat(Docs.Select(d => WarehouseId(d.WarehouseId))).Distinct()) {
        if (!byId.ContainsKey(id)) byId[id] = new WarehouseSite { Id = id, Name = id, Active = false };
      }
      // Cached before the recursive call, which then returns sorted copies.
      warehouseSiteCache = byId;
      return Warehouses();
    }
    public string WarehouseName(string id) {
      id = WarehouseId(id); var site = Warehouses().FirstOrDefault(w => w.Id == id);
      // An unknown id comes back as itself; main under its stored default name shows the localised
      // whMain text.
      return site == null ? id : site.Id == "main" && site.Name == "Main warehouse" ? WarehouseText.T("whMain") : site.Name;
    }
    public decimal WarehouseQuantity(int itemId, string id) {
      id = WarehouseId(id);
      // Keys are warehouse id, a bar and the item id, e.g. "main|7".
      if (warehouseBalances == null) RecomputeWarehouseBalances();
      decimal v;
      return warehouseBalances.TryGetValue(id + "|" + itemId.ToString(IC), out v) ? v : 0m;
    }
    public bool WarehouseCanWrite(string id) {
      // Only these three exception types become false; any other propagates.
      try { CheckWarehouseWrite(id); return true; }
      catch (UnauthorizedAccessException) { return false; }
      catch (InvalidOperationException) { return false; }
      catch (InvalidDataException) { return false; }
    }
    void RecomputeWarehouseBalances() {
      // Every consistent balance rebuild also exercises the transfer invariant.
      ValidateWarehouseJournal(Moves);
      var values = new Dictionary<string, decimal>(StringComparer.Ordinal);
      // Each move adds its signed quantity, so INI 14 then OUT -1 in main leaves 13.
      foreach (var m in Moves) {
        string key = WarehouseId(m.WarehouseId) + "|" + m.ItemId.ToString(IC);
        decimal v; values.TryGetValue(key, out v); values[key] = v + m.Qty;
      }
      // Assigned only after the loop, so a throw leaves the previous balances in place.
      warehouseBalances = values;
    }
    internal static void ValidateWarehouseJournal(IEnumerable<ImsMove> moves) {
      // Each WTR document must hold exactly one XOUT and the XIN with the next id for the same
      // item, opposite quantities, equal non-negative cost, zero prices, equal time, user and
      // note, and two different warehouses; e.g. XOUT 40 of -5 from main and XIN 41 of 5 into a
      // WH- site.
      foreach (var group in moves.Where(m => m.Type == "XOUT" || m.Type == "XIN")
        .GroupBy(m => m.Doc, StringComparer.Ordinal)) {
        var rows = group.ToList();
        var outbound = rows.FirstOrDefault(m => m.Type == "XOUT");
        var inbound = rows.FirstOrDefault(m => m.Type == "XIN");
        if (!Regex.IsMatch(group.Key ?? "", "^WTR-[a-f0-9]{32}$") || rows.Count != 2 ||
          outbound == null || inbound == null || inbound.Id != outbound.Id + 1L ||
          outbound.ItemId != inbound.ItemId || outbound.Qty >= 0 || inbound.Qty <= 0 ||
          outbound.Qty != -inbound.Qty || outbound.UnitCost < 0 || outbound.UnitCost != inbound.UnitCost ||
          outbound.UnitPrice != 0 || inbound.UnitPrice != 0 || outbound.Time != inbound.Time ||
          outbound.User != inbound.User || outbound.Note != inbound.Note ||
          WarehouseId(outbound.WarehouseId) == WarehouseId(inbound.WarehouseId))
          throw new InvalidDataException(WarehouseText.T("whErrConflict"));
      }
    }
    public void CheckWarehouseWrite(string id) {
      id = WarehouseId(id); Guard();
      // position follows the Warehouses order among active sites, so main is 0.
      var active = Warehouses().Where(w => w.Active).ToList();
      int position = active.FindIndex(w => w.Id == id);
      if (position < 0) throw new InvalidOperationException(WarehouseText.T("whErrInactive"));
      if (id == "main") return;
      PlanAccess.Require("warehouses");
      PlanLease lease = PlanAccess.Current;
      // A negative MaxWarehouses means no limit; with 2, the site at position 1 passes and one at
      // position 2 is refused.
      if (lease == null || (lease.MaxWarehouses >= 0 && position >= lease.MaxWarehouses)) throw new UnauthorizedAccessException(WarehouseText.T("whErrLimit"));
    }
    void SaveWarehouses(List<WarehouseSite> sites) {
      // Writes the whole list, including entries synthesised from moves or docs, then drops the
      // cache so the next read reloads the file.
      WriteAll("warehouses.tsv", HWarehouses, sites.Select(w =>
        string.Join("\t", new[] { w.Id, Esc(w.Name), w.Active ? "1" : "0", Esc(w.Created) })));
      warehouseSiteCache = null;
    }
    public WarehouseSite CreateWarehouse(string name) {
      PlanAccess.Require("warehouses"); EmployeeAccess.Require("warehouses.write"); Guard();
      name = WarehouseNameInput(name);
      var sites = Warehouses(); PlanLease lease = PlanAccess.Current;
      // The limit counts all active sites, main included.
      if (lease == null || (lease.MaxWarehouses >= 0 && sites.Count(w => w.Active) >= lease.MaxWarehouses))
        throw new UnauthorizedAccessException(WarehouseText.T("whErrLimit"));
      // Names are compared case-insensitively against every site, inactive ones too.
      if (sites.Any(w => String.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)))
        throw new InvalidOperationException(WarehouseText.T("whErrDuplicate"));
      // The Guid "N" format is 32 lowercase hex digits, which WarehouseId accepts.
      var site = new WarehouseSite { Id = "WH-" + Guid.NewGuid().ToString("N"), Name = name, Created = Now() };
      sites.Add(site); SaveWarehouses(sites); TryAudit("warehouse-create", site.Id, site.Name); return site;
    }
    static string WarehouseNameInput(string name) {
      name = (name ?? "").Trim();
      // Trimmed names must hold 1 to 100 characters and no control characters.
      if (name.Length == 0 || name.Length > 100 || name.Any(Char.IsControl)) throw new ArgumentException(WarehouseText.T("whErrName"));
      return name;
    }
    public void RenameWarehouse(string id, string name) {
      EmployeeAccess.Require("warehouses.write"); Guard(); id = WarehouseId(id);
      // Renaming main needs no warehouses plan feature; inactive sites can be renamed too.
      if (id != "main") PlanAccess.Require("warehouses");
      name = WarehouseNameInput(name);
      var sites = Warehouses(); var site = sites.FirstOrDefault(w => w.Id == id);
      if (site == null) throw new InvalidOperationException(WarehouseText.T("whErrInactive"));
      if (sites.Any(w => w.Id != id && String.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)))
        throw new InvalidOperationException(WarehouseText.T("whErrDuplicate"));
      site.Name = name; SaveWarehouses(sites); TryAudit("warehouse-rename", id, name);
    }
    public void SetWarehouseActive(string id, bool active) {
      PlanAccess.Require("warehouses"); EmployeeAccess.Require("warehouses.write"); Guard(); id = WarehouseId(id);
      if (id == "main" && !active) throw new InvalidOperationException(WarehouseText.T("whErrMain"));
      var sites = Warehouses(); var site = sites.FirstOrDefault(w => w.Id == id);
      if (site == null) throw new InvalidOperationException(WarehouseText.T("whErrInactive")); if (site.Active == active) return;
      // Archiving requires a zero balance for every item in that warehouse.
      if (!active && Items.Keys.Any(item => WarehouseQuantity(item, id) != 0m))
        throw new InvalidOperationException(WarehouseText.T("whErrNotEmpty"));
      PlanLease lease = PlanAccess.Current;
      // Reactivation is refused once active sites already reach the plan limit.
      if (active && (lease == null || (lease.MaxWarehouses >= 0 && sites.Count(w => w.Active) >= lease.MaxWarehouses)))
        throw new UnauthorizedAccessException(WarehouseText.T("whErrLimit"));
      site.Active = active; SaveWarehouses(sites); TryAudit(active ? "warehouse-activate" : "warehouse-archive", id, site.Name);
    }
    List<ImsMove> ReadWarehouseJournal() {
      return ParseWarehouseJournal(Table("moves.tsv", HMoves));
    }
    // Pure parser. It accepts only positive, unique identified journal records.
    internal static List<ImsMove> ParseWarehouseJournal(IEnumerable<string[]> source) {
      var rows = new List<ImsMove>(); var identities = new HashSet<int>();
      foreach (var c in source) {
        int id, itemId; decimal qty, cost, price;
        // Rows need eleven columns, a positive unique id, a positive item id and three decimals;
        // commas become dots and parsing uses the invariant culture, so "2,5" reads as 2.5.
        if (c.Length < 11 || !int.TryParse(c[0], out id) || id < 1 || !identities.Add(id) ||
          !int.TryParse(c[2], out itemId) || itemId < 1 ||
          !decimal.TryParse(c[4].Replace(',', '.'), NumberStyles.Number, IC, out qty) ||
          !decimal.TryParse(c[5].Replace(',', '.'), NumberStyles.Number, IC, out cost) ||
          !decimal.TryParse(c[6].Replace(',', '.'), NumberStyles.Number, IC, out price))
          throw new InvalidDataException(WarehouseText.T("whErrJournal"));
        // Column 11 is optional; when blank the move belongs to main.
        rows.Add(new ImsMove { Id = id, ItemId = itemId, Time = c[1], Type = c[3], Qty = qty,
          UnitCost = cost, UnitPrice = price, Doc = c[7], Party = c[8], User = c[9], Note = c[10],
          WarehouseId = WarehouseId(G(c, 11)) });
      }
      return rows;
    }
    string TransferPath(string id) { return P(Path.Combine("warehouse-transfers", id + ".xml")); }
    WarehouseTransfer ReadTransfer(string id) {
      string path = TransferPath(id);
      // Returns null when no transfer file exists for that id.
      return File.Exists(path) ? ReadWarehouseTransferFile(path, id) : null;
    }
  }
}
