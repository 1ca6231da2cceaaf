/*
 * Records stock adjustments, posts purchase receipts, imports item batches, maintains the customer
 * registry, numbers documents and validates sales documents before they are saved. Most write
 * paths check permissions and Guard first and validate all input before changing anything.
 * In-memory collections are changed before saving and restored if the save throws. A purchase
 * receipt is reconciled against the journal read from disk, and only the quantity not yet posted
 * under the same receipt id is appended. The journal is then rewritten through a temporary file
 * and File.Replace, and memory is resynced from disk.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor {
    public partial class ImsStore {
        // Stock adjustments. A positive change means stock came in, a negative
        // change means it went out.
        public void Adjust(int id, decimal counted, string reason, string warehouseId = "main")
        {
            // Passes no expected prior, so the adjustment applies whatever the current warehouse
            // quantity is.
            AdjustTo(id, counted, reason, warehouseId, null);
        }
        public void Adjust(int id, decimal counted, string reason, string warehouseId, decimal expectedPrior)
        {
            // With an expected prior, the adjustment is refused if the warehouse quantity no
            // longer equals the value the caller saw.
            AdjustTo(id, counted, reason, warehouseId, expectedPrior);
        }
        /// <summary>
        /// Sets an item's warehouse quantity to the counted value by recording only the difference
        /// as one ADJ move. For example, prior 12 and counted 10 give a change of -2.
        /// </summary>
        private void AdjustTo(int id, decimal counted, string reason, string warehouseId, decimal? expectedPrior)
        {
            EmployeeAccess.Require("stock.write");
            EmployeeAccess.Require("stock.adjust");
            Guard();
            CheckWarehouseWrite(warehouseId);
            // A reason that is null, empty or only whitespace is rejected; the trimmed reason is
            // what gets stored.
            if (string.IsNullOrEmpty((reason ?? "").Trim())) throw new Exception(L.T("imsErrReason"));
            if (counted < 0) throw new Exception(L.T("imsErrQtyNegative"));
            // Counts above one billion are refused before any lookup.
            if (counted > 1000000000) throw new Exception(QuantityTooLarge());
            // The item is read here because an outgoing adjustment is costed at its current
            // average cost.
            var it = Items[id]; RequireItemForNewTransaction(id);
            decimal prior = WarehouseQuantity(id, warehouseId);
            decimal change = counted - prior;
            // The comparison is exact, so any movement since the caller read the quantity makes
            // this throw.
            if (expectedPrior.HasValue && prior != expectedPrior.Value)
                throw new Exception(L.F("imsErrQtyMoved",
                    expectedPrior.Value.ToString(QuantityExactFormat, System.Globalization.CultureInfo.CurrentCulture),
                    prior.ToString(QuantityExactFormat, System.Globalization.CultureInfo.CurrentCulture)));
            // A count equal to the stock produces no move and no write.
            if (change == 0) return;
            var batch = new List<ImsMove>();
            // Everything about the movement is recorded in its own line; the
            // note just repeats the before/after in words for humans.
            batch.Add(NewMove(NextMoveId(), id, "ADJ", change, change > 0 ? 0 : it.AvgCost, 0,
                "", "", reason.Trim() + " (" + D(prior) + " -> " + D(counted) + ")", warehouseId));
            WriteMoves(batch);
        }
        /// <summary>
        /// The query is lazy, so it reflects Moves as they are when enumerated, in move-id order.
        /// </summary>
        public IEnumerable<ImsMove> MovesOf(int id) { return Moves.Where(m => m.ItemId == id).OrderBy(m => m.Id); }
        /// <summary>
        /// Returns the number of new journal rows. A repeated call with the same receipt id and
        /// lines posts nothing and returns 0.
        /// </summary>
        public int ReceivePurchaseReceipt(List<ImsReceiptLine> lines, string supplier, string receiptId, string orderNo)
        {
            EmployeeAccess.Require("purchasing.write"); EmployeeAccess.Require("stock.write");
            PlanAccess.Require("purchasing"); Guard();
            // The receipt id must be "POR-" plus 32 lowercase hex digits. The order number must be
            // "PO-", four digits, a hyphen and 4 to 8 digits.
            if (!System.Text.RegularExpressions.Regex.IsMatch(receiptId ?? "", "^POR-[a-f0-9]{32}$") || !System.Text.RegularExpressions.Regex.IsMatch(orderNo ?? "", "^PO-[0-9]{4}-[0-9]{4,8}$")) throw new InvalidOperationException(PurchaseText.T("poErrId"));
            // Between 1 and 1000 lines are accepted.
            if (lines == null || lines.Count == 0 || lines.Count > 1000) throw new InvalidOperationException(PurchaseText.T("poErrLines"));
            // Lines are merged by item, rounded unit cost and warehouse, so split lines of the
            // same purchase add up.
            var normalized = new Dictionary<string, ImsReceiptLine>();
            foreach (var raw in lines)
            {
                if (raw == null || !Items.ContainsKey(raw.ItemId)) throw new InvalidOperationException(PurchaseText.T("poErrItem"));
                if (raw.Qty <= 0 || raw.UnitCost < 0) throw new InvalidOperationException(PurchaseText.T("poErrQty"));
                var warehouse = string.IsNullOrEmpty(raw.WarehouseId) ? "main" : raw.WarehouseId;
                CheckWarehouseWrite(warehouse);
                // Costs are rounded to 4 places before keying: lines for item 7 at 1.23455 (qty 2)
                // and 1.2346 (qty 3) become one key "7|1.2346|main" with qty 5.
                decimal cost = Math.Round(raw.UnitCost, 4, MidpointRounding.AwayFromZero);
                // G29 with the invariant culture drops trailing zeros; journal rows are keyed the
                // same way so both sides match.
                string key = raw.ItemId.ToString(IC) + "|" + cost.ToString("G29", IC) + "|" + warehouse;
                ImsReceiptLine line; if (!normalized.TryGetValue(key, out line)) normalized[key] = line = new ImsReceiptLine { ItemId = raw.ItemId, UnitCost = cost, WarehouseId = warehouse };
                line.Qty += raw.Qty;
                decimal amount = line.Qty * cost;
                if (amount < 0) throw new InvalidOperationException(PurchaseText.T("poErrQty"));
            }
            EnsureFree("moves.tsv");
            // The journal is read from disk rather than from Moves, so rows written since the last
            // load are taken into account.
            var journal = ReadPurchaseJournal(); ValidateWarehouseJournal(journal);
            var confirmed = new Dictionary<string, decimal>();
            foreach (var m in journal.Where(m => m.Doc == receiptId))
            {
                string key = m.ItemId.ToString(IC) + "|" + m.UnitCost.ToString("G29", IC) + "|" + (string.IsNullOrEmpty(m.WarehouseId) ? "main" : m.WarehouseId);
                // Every existing row for this receipt must be a positive IN row with the same
                // supplier and order note, for a requested key; anything else is a conflict.
                if (m.Type != "IN" || m.Qty <= 0 || m.Party != (supplier ?? "") || m.Note != "Purchase order " + orderNo || !normalized.ContainsKey(key)) throw new InvalidOperationException(PurchaseText.T("poErrReceiptConflict"));
                decimal prior; confirmed.TryGetValue(key, out prior);
                confirmed[key] = prior + m.Qty;
                // Already-posted quantity may not exceed the requested quantity. With 5 requested
                // and 3 in the journal, 2 remain to post.
                if (confirmed[key] > normalized[key].Qty) throw new InvalidOperationException(PurchaseText.T("poErrReceiptConflict"));
            }
            // New ids continue after the highest journal id; checked throws on overflow instead of
            // wrapping.
            int nextId = journal.Count == 0 ? 1 : checked(journal.Max(m => m.Id) + 1);
            var fresh = new List<ImsMove>();
            foreach (var pair in normalized)
            {
                decimal already; confirmed.TryGetValue(pair.Key, out already);
                decimal remaining = pair.Value.Qty - already;
                if (remaining > 0) fresh.Add(NewMove(nextId++, pair.Value.ItemId, "IN", remaining, pair.Value.UnitCost, 0, receiptId, supplier, "Purchase order " + orderNo, pair.Value.WarehouseId));
            }
            if (fresh.Count == 0)
            {
                // With nothing left to post, memory is still refreshed from the disk journal
                // before returning 0.
                Moves.Clear(); Moves.AddRange(journal); Recompute(); return 0;
            }
            // Only items that actually receive new rows must still accept transactions.
            foreach (int checkedItem in fresh.Select(m => m.ItemId).Distinct())
                RequireItemForNewTransaction(checkedItem);
            // Items are copied so the whole journal can be replayed without touching the live
            // records.
            var projection = Items.Values.ToDictionary(x => x.Id, x => new ImsItem {
                Id = x.Id, Brand = x.Brand, Number = x.Number,
                Name = x.Name, Location = x.Location, SalePrice = x.SalePrice,
                Created = x.Created, Qty = x.Qty, AvgCost = x.AvgCost, Reorder = x.Reorder,
                Notes = x.Notes
            });
            // Replays old and new moves in id order. Moves that ApplyLandedCostMove reports as
            // handled skip the standard step, and checked arithmetic makes an overflow throw
            // before anything is written.
            foreach (var m in journal.Concat(fresh).OrderBy(m => m.Id)) if (projection.TryGetValue(m.ItemId, out var projected) && !ApplyLandedCostMove(m, projected))
            {
                if (m.Qty > 0 && (m.Type == "IN" || m.Type == "INI" || m.Type == "RET" || m.Type == "ADJ"))
                {
                    // Weighted average: 10 on hand at 2.00 plus 5 received at 3.20 gives (20 + 16)
                    // / 15 = 2.40. An ADJ with zero cost keeps the current average.
                    decimal cost = m.Type == "ADJ" && m.UnitCost == 0 ? projected.AvgCost : m.UnitCost;
                    // Negative stock counts as zero, so receiving into -4 sets the average to the
                    // incoming cost.
                    decimal existing = Math.Max(0, projected.Qty); decimal after = existing + m.Qty;
                    checked { projected.AvgCost = Math.Round((existing * projected.AvgCost + m.Qty * cost) / after, 4, MidpointRounding.AwayFromZero); }
                }
                checked { projected.Qty += m.Qty; }
            }
            Directory.CreateDirectory(Folder);
            string path = P("moves.tsv");
            // A unique temporary name per call keeps parallel receipts from sharing a file; the
            // finally block deletes it whatever happens.
            string tmp = path + ".purchase-" + Guid.NewGuid().ToString("N") + ".tmp";
            long copied = -1;
            try
            {
                // CreateNew fails instead of overwriting if the temporary file already exists.
                using (var output = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    if (File.Exists(path))
                    {
                        // FileShare.None holds the live journal exclusively while it is copied; its
                        // length is kept so rows appended before the replace are caught below.
                        using (var current = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                            current.CopyTo(output); copied = current.Length;
                            // If the copied journal does not end in a newline, CRLF is added so
                            // the first new row starts on its own line.
                            if (current.Length > 0)
                            {
                                current.Seek(-1, SeekOrigin.End);
                                int last = current.ReadByte();
                                if (last != (int)'\n')
                                {
                                    output.WriteByte(0x0D); output.WriteByte(0x0A);
                                }
                            }
                        }
                    }
                    else
                    {
                        // A missing journal starts with the header row before the new rows.
                        string header = HMoves + "\r\n";
                        byte[] headerBytes = Encoding.UTF8.GetBytes(header);
                        output.Write(headerBytes, 0, headerBytes.Length);
                    }
                    byte[] appended = new UTF8Encoding(false).GetBytes(string.Join("\r\n", fresh.Select(MoveRow)) + "\r\n");
                    output.Write(appended, 0, appended.Length);
                    // Flushing to disk before the replace means the swapped-in file already holds
                    // all new rows.
                    output.Flush(true);
                }
                // File.Replace keeps the previous journal as moves.tsv.bak. File.Move is used only
                // when no journal exists yet. The live journal is held against writers during the
                // replace, and a length other than the copied one means another writer appended
                // after the copy, so the replace is refused rather than losing its rows.
                if (File.Exists(path)) using (var held = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                {
                    if (held.Length != copied) throw new IOException(L.F("imsErrFileBusy", "moves.tsv"));
                    // The final true ignores metadata merge errors during the replace.
                    File.Replace(tmp, path, path + ".bak", true);
                }
                else File.Move(tmp, path);
                // Memory is updated only after the file swap succeeded, with the new rows
                // following the journal that was read.
                Moves.Clear(); Moves.AddRange(journal); Moves.AddRange(fresh); Recompute();
            }
            catch
            {
                // On any failure memory is reloaded from whatever is on disk. A reload error is
                // swallowed so the original exception is rethrown.
                try { var current = ReadPurchaseJournal(); Moves.Clear(); Moves.AddRange(current); Recompute(); }
                catch (Exception) { }
                throw;
            }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
            // Auditing happens only after a successful write with at least one new row.
            TryAudit("purchase-receive", receiptId, orderNo + " | " + fresh.Count.ToString(IC) + " stock rows");
            return fresh.Count;
        }
        /// <summary>
        /// Strict parse: at least 11 columns, positive unique ids, a positive item id and numeric
        /// qty, cost and price, with a comma accepted as the decimal point ("1,5" reads as 1.5).
        /// Any bad row aborts with InvalidDataException.
        /// </summary>
        private List<ImsMove> ReadPurchaseJournal()
        {
            var journal = new List<ImsMove>(); var seen = new HashSet<int>();
            foreach (var r in Table("moves.tsv", HMoves))
            {
                int id, item; decimal qty, cost, price;
                if (r.Length < 11 || !int.TryParse(r[0], out id) || id <= 0 || !seen.Add(id) || !int.TryParse(r[2], out item) || item <= 0 || !decimal.TryParse(r[4].Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, IC, out qty) || !decimal.TryParse(r[5].Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, IC, out cost) || !decimal.TryParse(r[6].Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, IC, out price)) throw new InvalidDataException(PurchaseText.T("poErrJournal"));
                // The optional twelfth column is the warehouse; when it is absent or empty, the
                // row belongs to "main".
                journal.Add(new ImsMove { Id = id, Time = r[1], ItemId = item, Type = r[3], Qty = qty, UnitCost = cost, UnitPrice = price, Doc = r[7], Party = r[8], User = r[9], Note = r[10], WarehouseId = (G(r, 11) == "" ? "main" : G(r, 11)) });
            }
            return journal;
        }
        /// <summary>
        /// The public overload stores an empty receipt marker as the note of each move.
        /// </summary>
        public int[] ImportBatch(List<ImsImportRow> rows, bool receiveExisting, string source, string warehouseId = "main") { return ImportBatch(rows, receiveExisting, source, warehouseId, ""); }
        /// <summary>
        /// Matches rows to items by cleaned number and creates items for unknown numbers. It
        /// returns {new items, INI moves written}.
        /// </summary>
        internal int[] ImportBatch(List<ImsImportRow> rows, bool receiveExisting, string source, string warehouseId, string receiptMarker)
        {
            EmployeeAccess.Require("stock.write"); Guard();
            CheckWarehouseWrite(warehouseId);
            // One oversized row rejects the whole batch before any change.
            var tooLarge = rows.FirstOrDefault(r => r.Qty > 1000000000);
            if (tooLarge != null) throw new Exception(tooLarge.Number + ": " + QuantityTooLarge());
            EnsureFree(new[] { "items.tsv", "moves.tsv", "audit.tsv" });
            var byNumber = new Dictionary<string, ImsItem>();
            // When existing items share a cleaned number, the first one enumerated is the match.
            foreach (var existing in Items.Values)
            {
                string k = Data.Clean(existing.Number);
                if (!byNumber.ContainsKey(k)) byNumber[k] = existing;
            }
            var added = new List<ImsItem>(); var addedIds = new HashSet<int>(); var batch = new List<ImsMove>();
            int nextItem = NextItemId(), nextMove = NextMoveId();
            foreach (var row in rows)
            {
                string key = Data.Clean(row.Number);
                ImsItem item; bool isNew;
                if (!byNumber.TryGetValue(key, out item))
                {
                    // New items take the trimmed number, blank text fields and the price passed
                    // through R2.
                    item = new ImsItem { Id = nextItem++, Brand = row.Brand ?? "", Number = row.Number.Trim(), Name = row.Name ?? "", Location = row.Location ?? "", SalePrice = R2(row.Price), Created = Now() };
                    // The new item is registered by number at once, so later rows with the same
                    // number update it instead of creating another.
                    byNumber[key] = item; added.Add(item); addedIds.Add(item.Id);
                    isNew = true;
                }
                else
                {
                    // A row repeating a number created earlier in this batch still counts as new,
                    // so its quantity is received even when receiveExisting is false.
                    isNew = addedIds.Contains(item.Id);
                    if (!isNew) RequireItemForNewTransaction(item.Id);
                }
                // Zero or negative quantities only create or match the item and never write a
                // move.
                if (row.Qty > 0 && (isNew || receiveExisting))
                    batch.Add(NewMove(nextMove++, item.Id, "INI", row.Qty, row.Cost, 0, source, source, receiptMarker, warehouseId));
            }
            // New items enter Items before saving and are removed again if SaveItems throws.
            foreach (var it in added) Items[it.Id] = it;
            if (added.Count > 0)
            {
                try { SaveItems(); }
                catch { foreach (var it in added) Items.Remove(it.Id); throw; }
            }
            // Moves are written only after the new items are on disk, so every move refers to a
            // saved item.
            WriteMoves(batch);
            TryAudit("import-csv", source, rows.Count + " rows, " + added.Count + " new, " + batch.Count + " receipts");
            return new int[] { added.Count, batch.Count };
        }
        /// <summary>
        /// Matches by id, then by trimmed name ignoring case. An unknown customer is added with a
        /// new id; a known one keeps its id and name and takes only non-blank new field values.
        /// </summary>
        public ImsCustomer SaveCustomer(ImsCustomer c)
        {
            PlanAccess.Require("customers"); Guard();
            if (string.IsNullOrEmpty((c.Name ?? "").Trim())) throw new Exception(L.T("imsErrCustomer"));
            c.Id = CustomerRecordId(c.Id, c.Name);
            RequireCustomerForNewTransaction(c.Id, c.Name);
            SalesDocumentRules.ValidateRegistration(c.Country, c.Registration);
            ImsCustomer e = null;
            if (c.Id != 0)
                Customers.TryGetValue(c.Id, out e);
            if (e == null) e = Customers.Values.FirstOrDefault(x => string.Equals(x.Name.Trim(), c.Name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (e == null)
            {
                // Write permission is checked only once a record will actually be created or
                // changed.
                EmployeeAccess.Require("customers.write");
                c.Name = c.Name.Trim();
                c.Id = NextCustomerId();
                Customers[c.Id] = c;
                try { SaveCustomers(); }
                catch { Customers.Remove(c.Id); throw; }
                return c;
            }
            // A blank or whitespace value keeps the old one, so this method cannot clear a field.
            Func<string, string, string> on = delegate (string v, string old) { v = (v ?? "").Trim(); return v == "" ? old : v; };
            ImsCustomer updated = new ImsCustomer { Id = e.Id, Name = e.Name,
                Email = on(c.Email, e.Email), Address = on(c.Address, e.Address),
                Phone = on(c.Phone, e.Phone), Nif = on(c.Nif, e.Nif), Nis = on(c.Nis, e.Nis),
                Rc = on(c.Rc, e.Rc), Ai = on(c.Ai, e.Ai), Activity = on(c.Activity, e.Activity),
                Country = on(c.Country, e.Country), Registration = on(c.Registration, e.Registration),
                Pro = c.Pro || e.Pro };
            // When nothing changed, the stored instance is returned without saving or a permission
            // check.
            if (updated.Email == e.Email && updated.Address == e.Address && updated.Phone == e.Phone && updated.Nif == e.Nif && updated.Nis == e.Nis && updated.Rc == e.Rc && updated.Ai == e.Ai && updated.Activity == e.Activity && updated.Country == e.Country && updated.Registration == e.Registration && updated.Pro == e.Pro)
                return e;
            EmployeeAccess.Require("customers.write");
            Customers[updated.Id] = updated;
            try { SaveCustomers(); }
            catch { Customers[e.Id] = e; throw; }
            return updated;
        }
        // Allocates the next free customer id.
        int NextCustomerId()
        {
            int high = Math.Min(Math.Max(Math.Max(0, CustomerIdFloor), BusinessRecordCustomerIdFloor), MaxCustomerId);
            foreach (int k in Customers.Keys) if (k > high && k <= MaxCustomerId) high = k;
            foreach (ImsDoc d in Docs) if (d.CustomerId > high && d.CustomerId <= MaxCustomerId) high = d.CustomerId;
            // The next id can already be taken only when ids above MaxCustomerId exist, and that
            // case throws.
            if (Customers.ContainsKey(high + 1)) throw new Exception(L.F("erpErrCustId", (high + 1).ToString(IC)));
            return high + 1;
        }
        // Draft import: names not in the registry get a record carrying only the
        // name, so the full record can be completed later from the customer
        // screen.
        internal List<ImsCustomer> AddCustomers(IList<string> names, List<ImsCustomer> created)
        {
            PlanAccess.Require("customers"); Guard();
            if (names.Any(n => (n ?? "").Trim() == "")) throw new Exception(L.T("imsErrCustomer"));
            // Every name is checked before anything changes, so one refused name stops the whole
            // list.
            foreach (string n in names) RequireCustomerForNewTransaction(CustomerRecordId(0, n), n);
            var byName = new Dictionary<string, ImsCustomer>(StringComparer.OrdinalIgnoreCase);
            // For names that differ only in case or spacing, the customer with the lowest id wins.
            foreach (var existing in Customers.Values.OrderBy(x => x.Id))
            {
                string k = existing.Name.Trim();
                if (!byName.ContainsKey(k)) byName[k] = existing;
            }
            // Write permission is demanded only when at least one name is new.
            if (names.Any(n => !byName.ContainsKey(n.Trim()))) EmployeeAccess.Require("customers.write");
            var result = new List<ImsCustomer>(); var added = new List<ImsCustomer>();
            foreach (string n in names)
            {
                ImsCustomer c;
                int id = CustomerRecordId(0, n);
                // A positive id from CustomerRecordId selects that customer directly, bypassing
                // the name lookup.
                if (id > 0) c = Customers[id];
                else if (!byName.TryGetValue(n.Trim(), out c))
                {
                    c = new ImsCustomer { Name = n.Trim(), Id = NextCustomerId() };
                    Customers[c.Id] = c;
                    // Registering the new name means a repeat later in the list reuses this
                    // record.
                    byName[c.Name] = c;
                    added.Add(c);
                }
                result.Add(c);
            }
            if (added.Count > 0)
            {
                try { SaveCustomers(); }
                catch { foreach (var c in added) Customers.Remove(c.Id); throw; }
            }
            created.AddRange(added);
            return result;
        }

        /// <summary>
        /// The year is the first four characters of the date. The number is one above the larger of
        /// the stored counter and the highest number already used for that type and year: counter
        /// 41 and highest used 43 give "FAC-yyyy-0044".
        /// </summary>
        private string NextNo(string type, string date)
        {
            string year = date.Substring(0, 4);
            string key = "seq." + type + "." + year;
            int high = Settings.TryGetValue(key, out var v) ? Int(v) : 0;
            // BL documents are counted by their delivery number, all other types by their main
            // number.
            int used = Docs.Where(d => type == "BL" ? d.BlNo.StartsWith("BL-" + year + "-") : d.No.StartsWith(type + "-" + year + "-"))
                .Select(d => Int((type == "BL" ? d.BlNo : d.No).Split('-').Last())).DefaultIfEmpty(0).Max();
            int no = Math.Max(high, used) + 1;
            // The counter is updated only in Settings here; persisting it is left to the caller.
            Settings[key] = no.ToString();
            return type + "-" + year + "-" + no.ToString("0000");
        }
        private static bool IsoDate(string s, out DateTime d)
        {
            // Only the exact yyyy-MM-dd form is accepted; null is treated as an empty string and
            // fails.
            return DateTime.TryParseExact(s ?? "", "yyyy-MM-dd", IC, DateTimeStyles.None, out d);
        }

        /// <summary>
        /// Stores the frozen seller fields plus format version, language and issuer country as
        /// key=value pairs separated by the 0x1F character.
        /// </summary>
        private string SellerSnapshot() { return CompanyProfileStore.FreezeSeller(this) + "\x1fsales.document.v1=1\x1fdocument.language=" + L.Codes[L.Cur] + "\x1fdocument.issuer.country=" + CompanyProfileStore.Load(this).Country; }
        public static Dictionary<string, string> SellerOf(ImsDoc d)
        {
            var s = new Dictionary<string, string>();
            foreach (var line in (d.Seller ?? "").Split('\x1f'))
            {
                // Pairs with no '=' or a leading '=' are skipped, values may contain '=', and a
                // repeated key keeps the last value.
                int eq = line.IndexOf('='); if (eq > 0) s[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            return s;
        }
        // Safety net against a document being saved with no lines.
        private void Check(ImsDoc d)
        {
            // Only FAC, PRO and QUO documents are accepted.
            if (d.Type != "FAC" && d.Type != "PRO" && d.Type != "QUO") throw new Exception(L.T("imsErrNoLines"));
            if (d.Lines.Count == 0) throw new Exception(L.T("imsErrNoLines"));
            if (string.IsNullOrEmpty((d.CustName ?? "").Trim())) throw new Exception(L.T("imsErrCustomer"));
            RequireCustomerForNewTransaction(d.CustomerId, d.CustName);
            SalesDocumentRules.ValidateRegistration(d.CustCountry, d.CustRegistration);
            foreach (ImsLine l in d.Lines)
            {
                if (l.Qty <= 0) throw new Exception(L.T("imsErrQty"));
                if (l.Price < 0) throw new Exception(L.T("imsErrPrice"));
                if (!Items.ContainsKey(l.ItemId)) throw new Exception(L.T("imsErrItem"));
                RequireItemForNewTransaction(l.ItemId);
            }
            if (d.TvaRate < 0 || d.TvaRate > 100) throw new Exception(L.T("imsErrTva"));
            DateTime day;
            if (!IsoDate(d.Date, out day)) throw new Exception(L.T("imsErrDate"));
            // An empty payment defaults to CASH, and the normalized code is written back to the
            // document.
            string pc = PayCode(d.Payment == "" ? "CASH" : d.Payment);
            if (pc == "") throw new Exception(L.T("imsErrPayment"));
            d.Payment = pc;
            // Term payment needs a due date on or after the document date; any other payment has
            // the due date set to the document date.
            if (pc == "TERME")
            {
                DateTime due;
                if (!IsoDate(d.DueDate, out due) || due < day) throw new Exception(L.T("imsErrDue"));
            }
            else d.DueDate = d.Date;

            // Tax invoices additionally need to be complete for the tax control.
            if (d.Type != "FAC") return;
            // From here on the checks apply to tax invoices only, starting with a ban on future
            // dates.
            if (day > DateTime.Today) throw new Exception(L.T("imsErrFutureDate"));
            // An invoice may not be dated before the previous one - a backdated
            // invoice would otherwise sit between documents the tax authority
            // already received.
            string lastDate = Docs.Where(x => x.Type == "FAC" && x.No != "").Select(x => x.Date).DefaultIfEmpty("").Max();
            if (string.CompareOrdinal(d.Date, lastDate) < 0) throw new Exception(L.F("imsErrDateOrder", lastDate));
            CompanyProfile profile = CompanyProfileStore.Load(this);
            if (profile.Completed) CompanyProfileStore.Validate(profile);
            bool algerianRules = CompanyProfileStore.AlgerianRules(this, d);
            // A completed profile or non-Algerian rules need only company and address settings;
            // otherwise every RequiredSettings key must be set.
            foreach (string k in profile.Completed || !algerianRules ? new string[] { "company", "address" } : RequiredSettings) {
                string v;
                if (!Settings.TryGetValue(k, out v) || v.Trim() == "")
                    throw new Exception(L.F("imsErrSetting", L.T("set_" + k)));
            }
            if ((d.CustAddress ?? "").Trim() == "")
                throw new Exception(L.T("imsErrAddress"));
            // Professional customers in Algeria, or with no country, need RC, NIF, NIS and
            // activity unless the document's transaction is export.
            if (algerianRules && d.CustPro) {
                if (d.CustCountry == "" || d.CustCountry == "DZ") {
                    if (SalesDocumentDetails.Decode(d.DocumentMetadata).Transaction != "export" && (d.CustRc.Trim() == "" || d.CustNif.Trim() == "" ||
                        d.CustNis.Trim() == "" || d.CustActivity.Trim() == ""))
                        throw new Exception(L.T("imsErrPro"));
                }
            }
        }
    }
}
