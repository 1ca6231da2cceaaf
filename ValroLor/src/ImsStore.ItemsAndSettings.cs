/*
 * Keeps the store's settings, item master data, documents, customers, audit trail and stock
 * movements in tab- or key-separated files, and rebuilds stock figures from the movement history.
 * Settings, items, documents and customers are rewritten whole through WriteAll, while movements
 * and audit rows are appended through AppendLines. Every stock change goes through WriteMoves. It
 * appends the rows to the file, adds them to the in-memory Moves list, then replays all movements
 * in id order to refresh quantities and average costs. Public write methods check EmployeeAccess
 * permissions and Guard before changing anything, and restore in-memory item fields when the save
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ValroLor
{
    public partial class ImsStore
    {
        /// <summary>
        /// True only while all of these hold: the workspace is marked, no company profile is saved,
        /// and the currency ledger is unconfirmed. The recorded currency code must also equal
        /// NewWorkspaceCurrency, and company and address must be missing or blank. Typing a company
        /// name, for example, ends the pending state.
        /// </summary>
        internal bool NewWorkspacePending
        {
            get
            {
                string recordedCurrency;
                string company, address;
                return NewWorkspaceMarked && !Settings.ContainsKey("company.profile.v1") &&
                    !CurrencyLedger.Confirmed(this) && Settings.TryGetValue("currency", out recordedCurrency) &&
                    CurrencyLedger.Code(recordedCurrency) == NewWorkspaceCurrency &&
                    (!Settings.TryGetValue("company", out company) || string.IsNullOrWhiteSpace(company)) &&
                    (!Settings.TryGetValue("address", out address) || string.IsNullOrWhiteSpace(address));
            }
        }

        // One criterion drives creating and recognizing an untouched new workspace: no setup saved and
        // no records.
        internal bool NewWorkspace(string company, string address)
        {
            // A saved profile, or a non-blank company or address from the caller, rules the
            // workspace out before the pending state is looked at.
            if (Settings.ContainsKey("company.profile.v1") || !string.IsNullOrWhiteSpace(company) ||
                !string.IsNullOrWhiteSpace(address)) return false;
            // Otherwise the workspace counts as new if it is still pending, or if there is no
            // settings file and there are no documents or movements. Items and customers are not
            // counted in this second test.
            return NewWorkspacePending || (!File.Exists(P("settings.txt")) && Docs.Count == 0 && Moves.Count == 0);
        }

        internal bool MarkNewWorkspace()
        {
            // Marking is refused unless the store is loaded and writable, has no settings file, is
            // not already marked, has no profile, and holds no items, movements, documents or
            // customers.
            if (!Loaded || ReadOnly || File.Exists(P("settings.txt")) || NewWorkspaceMarked ||
                Settings.ContainsKey("company.profile.v1") ||
                Items.Count + Moves.Count + Docs.Count + Customers.Count > 0) return false;
            try
            {
                // At the top level only the lock file and the two shell metadata files are
                // tolerated. Any other file returns false before anything is written.
                foreach (string path in Directory.GetFiles(Folder))
                {
                    string name = Path.GetFileName(path).ToLowerInvariant();
                    if (name != "ims.lock" && name != "desktop.ini" && name != "thumbs.db") return false;
                }
                // A subfolder may hold files only if it is named backup (case-insensitive) and
                // every file in it, at any depth, starts with ".complete". An empty subfolder of
                // any name passes, because the inner loop never runs.
                foreach (string folder in Directory.GetDirectories(Folder))
                {
                    bool completeBackups = string.Equals(Path.GetFileName(folder), "backup",
                        StringComparison.OrdinalIgnoreCase);
                    foreach (string path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                    {
                        if (!completeBackups || !Path.GetFileName(path).StartsWith(".complete",
                                StringComparison.OrdinalIgnoreCase)) return false;
                    }
                }
                // The marker holds the currency code followed by CRLF, in UTF-8 without a
                // byte-order mark. Any of the three caught exceptions returns false before
                // Settings is touched.
                File.WriteAllText(P(NewWorkspaceFile), NewWorkspaceCurrency + "\r\n", new UTF8Encoding(false));
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (System.Security.SecurityException) { return false; }
            // These values change only in memory. They reach disk when SaveSettings runs.
            Settings["currency"] = NewWorkspaceCurrency;
            Settings["tva"] = "0";
            return true;
        }

        void DefaultSettings()
        {
            // Only missing keys are filled, so loaded values survive. The bool result exists only
            // so the lambda fits Func.
            Func<string, string, bool> def = (k, v) => { if (!Settings.ContainsKey(k)) Settings[k] = v; return true; };
            def("company", ""); def("activity", ""); def("address", ""); def("phone", ""); def("email", "");
            def("nif", ""); def("nis", ""); def("rc", ""); def("ai", ""); def("capital", "");
            // A marked workspace gets tva 0 and NewWorkspaceCurrency. Any other workspace gets 19
            // and "DA".
            def("rib", ""); def("bank", ""); bool fresh = NewWorkspaceMarked;
            def("tva", fresh ? "0" : "19"); def("currency", fresh ? NewWorkspaceCurrency : "DA");
            // These stamp defaults match the fallbacks StampDuty passes to SetDec.
            def("stamp.free", "300"); def("stamp.t1", "30000");
            def("stamp.r1", "1"); def("stamp.t2", "100000"); def("stamp.r2", "1.5");
            def("stamp.r3", "2"); def("stamp.min", "5"); def("stamp.max", "0");
        }

        decimal SetDec(string k, decimal def)
        {
            string s;
            // Parsing allows only a decimal point, so a sign, whitespace or thousands separator
            // makes parsing fail and returns the fallback. For example, "-1" or " 2" yields def.
            return Settings.TryGetValue(k, out s) && decimal.TryParse(s, NumberStyles.AllowDecimalPoint, IC, out var v) ? v : def;
        }

        // Algerian "timbre proportionnel" on cash sales: brackets apply to the full amount including tax.
        public decimal StampDuty(decimal amount)
        {
            // Amounts up to and including the free threshold pay nothing. With the defaults, 300
            // gives 0.
            if (amount <= SetDec("stamp.free", 300m)) return 0m;
            // Each bracket's upper bound is inclusive. With the defaults, 30000 takes rate 1,
            // while 30000.01 takes 1.5.
            decimal rate = amount <= SetDec("stamp.t1", 30000m) ? SetDec("stamp.r1", 1m)
                         : amount <= SetDec("stamp.t2", 100000m) ? SetDec("stamp.r2", 1.5m)
                         : SetDec("stamp.r3", 2m);
            // The amount is counted in started hundreds, times the rate, then passed through R2
            // and raised to the minimum. For 50000: 500 × 1.5 = 750. For 301: ceiling(3.01) = 4,
            // times 1 gives 4, which is raised to 5.
            decimal v = Math.Max(R2(Math.Ceiling(amount / 100m) * rate), SetDec("stamp.min", 5m));
            decimal mx = SetDec("stamp.max", 0m);
            // A maximum of 0 or less means no cap.
            return mx > 0m ? Math.Min(v, mx) : v;
        }

        // Cash documents in the base currency under Algerian rules get the computed timbre;
        // otherwise only a confirmed manual amount is kept.
        public void ApplyStamp(ImsDoc d)
        {
            // Anything other than the exact payment "CASH" clears the timbre, even a confirmed
            // manual amount.
            if (d.Payment != "CASH") { d.Timbre = 0m; return; }
            // Outside these rules a confirmed manual amount is left as entered. Otherwise the
            // timbre is cleared.
            if (!CompanyProfileStore.AlgerianRules(this, d))
            {
                if (!d.ManualStampConfirmed) d.Timbre = 0m;
                return;
            }
            // A document counts as foreign only after the ledger is confirmed. Before that, every
            // document is treated as base currency.
            bool foreign = CurrencyLedger.Confirmed(this) &&
                CurrencyLedger.DocumentCurrency(this, d) != CurrencyLedger.BaseCurrency(this);
            // The computed duty on Ttc overwrites any manual amount.
            if (!foreign) { d.Timbre = StampDuty(d.Ttc); return; }
            if (!d.ManualStampConfirmed) d.Timbre = 0m;
        }

        public void SaveSettings()
        {
            EmployeeAccess.Require("settings.manage");
            string recordedCurrency;
            Settings.TryGetValue("currency", out recordedCurrency);
            // Once the ledger is confirmed, the recorded currency code must equal the base
            // currency. Otherwise this throws before anything is written.
            if (CurrencyLedger.Confirmed(this) &&
                CurrencyLedger.Code(recordedCurrency) != CurrencyLedger.BaseCurrency(this))
                throw new InvalidOperationException(CurrencyText.T("moneyErrStockBase"));
            // Keys are written sorted, one key=value line each, with values passed through Esc,
            // below a comment header.
            WriteAll("settings.txt", "# Contoso IMS settings", Settings.OrderBy(k => k.Key).Select(k => k.Key + "=" + Esc(k.Value)));
        }

        void SaveItems()
        {
            WriteAll("items.tsv", "id\tbrand\tnumber\tname\tlocation\tsale_price\treorder\tcreated\tnotes\trecord_state", InventoryMasterRows());
        }
        void SaveDocs()
        {
            // Lines are written before documents, and each line row carries its document number so
            // it can be linked back to its document. A stage label is passed between the two
            // writes.
            WriteAll("lines.tsv", HLines, Docs.SelectMany(d => d.Lines.Select(l =>
                string.Join("\t", new[] { Esc(d.No), l.ItemId.ToString(), Esc(l.Number), Esc(l.Name), D(l.Qty), D(l.Price), D(l.Cost) }))));
            QuoteWriteStage("after-lines-before-docs");
            // The first 24 columns are fixed, and the optional trailing columns follow.
            WriteAll("docs.tsv", HDocs, Docs.Select(d => string.Join("\t", new[] { Esc(d.No), d.Type, Esc(d.Date),
            d.Status, d.CustomerId.ToString(), Esc(d.CustName), Esc(d.CustAddress), Esc(d.CustPhone), Esc(d.CustNif),
            Esc(d.CustNis), Esc(d.CustRc), Esc(d.CustAi), D(d.TvaRate), D(d.Timbre), Esc(d.Payment), Esc(d.BlNo),
            Esc(d.From), Esc(d.Created), Esc(d.Note), Esc(d.DueDate), Esc(d.CancelDate),
            d.CustPro ? "1" : "0", Esc(d.CustActivity), Esc(d.Seller)
        }.Concat(DocumentOptionalColumns(d)).ToArray())));
        }
        /// <summary>
        /// Optional columns are positional. Slots 0–7 hold the warehouse (blank for main),
        /// currency, base currency, rate, rate date, source, base net and manual-stamp flag.
        /// Country and registration go in slots 8–9, metadata in 10, provenance in 11 and split
        /// link in 12. For example, a document with no money data in a non-main warehouse, carrying
        /// only metadata, gets the warehouse column, nine blanks and then the metadata as its
        /// eleventh extra column.
        /// </summary>
        IEnumerable<string> DocumentOptionalColumns(ImsDoc d)
        {
            // Preserve the historic column count when the main warehouse and no foreign money are used.
            List<string> columns = (d.Currency == "" && d.FxRate == 0m ?
                (WarehouseId(d.WarehouseId) == "main" ? new string[0] : new[] { d.WarehouseId })
                : new[] { WarehouseId(d.WarehouseId) == "main" ? "" : d.WarehouseId, Esc(d.Currency),
                Esc(d.BaseCurrency), D(d.FxRate), Esc(d.FxDate), Esc(d.FxSource), D(d.BaseNet),
                d.ManualStampConfirmed ? "1" : "0" }).ToList();
            // Each later field pads with blanks up to its own slot, so a missing earlier field
            // leaves an empty column rather than shifting positions.
            if (d.CustCountry != "" || d.CustRegistration != "") { while (columns.Count < 8) columns.Add(""); columns.Add(Esc(d.CustCountry)); columns.Add(Esc(d.CustRegistration)); }
            if (d.DocumentMetadata != "") { while (columns.Count < 10) columns.Add(""); columns.Add(Esc(d.DocumentMetadata)); }
            if (d.ImportProvenance != "") { while (columns.Count < 11) columns.Add(""); columns.Add(Esc(d.ImportProvenance)); }
            if (d.SplitLink != "") { while (columns.Count < 12) columns.Add(""); columns.Add(Esc(d.SplitLink)); }
            return columns;
        }
        /// <summary>
        /// The customer leaves memory first, then the whole file is rewritten.
        /// </summary>
        internal void DropCustomer(int id) { Customers.Remove(id); SaveCustomers(); }
        void SaveCustomers()
        {
            // Rows are written in id order. Country and registration add two columns only when
            // either one is non-empty, so other rows keep eleven columns.
            WriteAll("customers.tsv", HCust, Customers.Values.OrderBy(c => c.Id).Select(c =>
                string.Join("\t", new[] { c.Id.ToString(), Esc(c.Name), Esc(c.Address), Esc(c.Phone),
                    Esc(c.Nif), Esc(c.Nis), Esc(c.Rc), Esc(c.Ai),
                    Esc(c.Email), c.Pro ? "1" : "0", Esc(c.Activity) }.Concat(c.Country == "" && c.Registration == ""
                        ? new string[0] : new[] { Esc(c.Country), Esc(c.Registration) }).ToArray())));
        }

        // Audit trail: who did what, when, and what changed.
        public void Audit(string action, string reference, string details)
        {
            // One row per call, holding the timestamp, current actor, action, reference and
            // details. The last four pass through Esc.
            AppendLines("audit.tsv", HAudit, new[] { string.Join("\t",
                new[] { Now(), Esc(EmployeeAccess.CurrentActor), Esc(action), Esc(reference), Esc(details) }) });
        }

        internal void AuditMany(IList<string[]> rows)
        {
            // Only the first three elements of each array are used. Now() is evaluated per row, so
            // the rows of one batch can carry different seconds.
            AppendLines("audit.tsv", HAudit, rows.Select(r => string.Join("\t",
                new[] { Now(), Esc(EmployeeAccess.CurrentActor), Esc(r[0]), Esc(r[1]), Esc(r[2]) })).ToList());
        }

        // Audit is best-effort: a failed log append must never block a business operation.
        void TryAudit(string action, string reference, string details)
        {
            // Every exception is swallowed, including permission failures raised inside Audit.
            try { Audit(action, reference, details); } catch (Exception) { }
        }

        public IEnumerable<string[]> AuditRows()
        {
            string path = P("audit.tsv");
            // With no file, the result is an empty sequence.
            if (!File.Exists(path)) return new string[0][];
            // The header is skipped and blank lines dropped. Fields are split on tabs as stored,
            // with no unescaping, and the list is built at once so the file is read only once.
            return File.ReadAllLines(path, Encoding.UTF8).Skip(1)
                .Where(l => l.Trim() != "").Select(l => l.Split('\t')).ToList();
        }

        /// <summary>
        /// Local time to the second, in a form that sorts as text.
        /// </summary>
        internal static string Now() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", IC); }

        /// Rebuild every item's quantity + moving-average cost from the movement history.
        public void Recompute()
        {
            // Warehouse balances are rebuilt first, then the per-item totals are reset and
            // replayed.
            RecomputeWarehouseBalances();
            foreach (var it in Items.Values) { it.Qty = 0m; it.AvgCost = 0m; }
            // Movements are replayed in id order, not file order, so the average depends on ids.
            foreach (var m in Moves.OrderBy(x => x.Id))
            {
                ImsItem it;
                // Movements for items that no longer exist are skipped.
                if (!Items.TryGetValue(m.ItemId, out it)) continue;
                // Movements that ApplyLandedCostMove handles do not change the quantity here.
                if (ApplyLandedCostMove(m, it)) continue;
                // Only positive IN, INI, RET or ADJ movements reprice the stock. Outgoing
                // movements change the quantity only.
                if (m.Qty > 0m && (m.Type == "IN" || m.Type == "INI" || m.Type == "RET" || m.Type == "ADJ"))
                {
                    // An ADJ with no cost reuses the current average, so it adds quantity without
                    // moving the cost.
                    decimal c = (m.Type == "ADJ" && m.UnitCost == 0m) ? it.AvgCost : m.UnitCost;
                    // Negative stock is weighted as zero. With 10 at 5, receiving 30 at 9 gives
                    // (50 + 270) / 40 = 8. With −5 at 5, receiving 10 at 8 gives 8.
                    decimal oldq = Math.Max(0m, it.Qty);
                    it.AvgCost = Math.Round((oldq * it.AvgCost + m.Qty * c) / (oldq + m.Qty), 4, MidpointRounding.AwayFromZero);
                }
                it.Qty += m.Qty;
            }
        }

        /// <summary>
        /// The next id is max + 1, so gaps are never refilled. An empty list starts at 1.
        /// </summary>
        int NextMoveId() { return Moves.Count == 0 ? 1 : Moves.Max(m => m.Id) + 1; }

        /// <summary>
        /// A row has eleven columns, plus a twelfth only for a non-main warehouse.
        /// </summary>
        static string MoveRow(ImsMove m)
        {
            return string.Join("\t", new[] { m.Id.ToString(), m.Time, m.ItemId.ToString(), m.Type,
            D(m.Qty), D(m.UnitCost), D(m.UnitPrice), Esc(m.Doc), Esc(m.Party), Esc(m.User), Esc(m.Note)
        }.Concat(WarehouseId(m.WarehouseId) == "main" ? new string[0] : new[] { m.WarehouseId }).ToArray());
        }

        /// <summary>
        /// Null doc, party or note become empty. Time and actor are taken at creation, and the
        /// warehouse passes through WarehouseId.
        /// </summary>
        ImsMove NewMove(int id, int item, string type, decimal qty, decimal cost, decimal price, string doc, string party, string note,
        string warehouseId = "main")
        {
            return new ImsMove
            {
                Id = id,
                Time = Now(),
                ItemId = item,
                Type = type,
                Qty = qty,
                UnitCost = cost,
                UnitPrice = price,
                Doc = doc ?? "",
                Party = party ?? "",
                User = EmployeeAccess.CurrentActor,
                Note = note ?? "",
                WarehouseId = WarehouseId(warehouseId)
            };
        }
        void WriteMoves(List<ImsMove> add)
        {
            // An empty batch writes nothing and skips the recompute.
            if (add.Count == 0) return;
            // The file is appended first. If the append throws, the in-memory list and the totals
            // stay as they were.
            AppendLines("moves.tsv", HMoves, add.Select(MoveRow).ToList());
            Moves.AddRange(add);
            Recompute();
        }

        // Rebuild missing movements from the saved invoices: a stock-out per line, and for a cancelled
        // invoice also the RET reversal. Returns the number of movements added.
        public int RepairMoves()
        {
            // Existing movements are matched by type, document, item and warehouse; each quantity is
            // consumed at most once and only the missing quantity is appended.
            var matched = new Dictionary<string, decimal>();
            // Existing OUT and RET quantities are tallied per key as absolute values, so negative
            // OUT quantities add up positively.
            foreach (var existing in Moves)
                if (existing.Type == "OUT" || existing.Type == "RET")
                {
                    string ek = existing.Type + "|" + existing.Doc + "|" + existing.ItemId + "|" +
                        WarehouseId(existing.WarehouseId);
                    decimal already; matched.TryGetValue(ek, out already);
                    matched[ek] = already + Math.Abs(existing.Qty);
                }
            var add = new List<ImsMove>();
            int id = NextMoveId();
            foreach (var d in Docs)
            {
                // Only FAC documents with a number and a valid or cancelled status are rebuilt.
                if (d.Type != "FAC" || d.No == "") continue;
                if (d.Status != "valid" && d.Status != "cancelled") continue;
                // A cancelled invoice needs both its original OUT and a RET stored under "ANNUL "
                // plus the number.
                foreach (var droneType in d.Status == "cancelled" ? new[] { "OUT", "RET" } : new[] { "OUT" })
                {
                    string refNo = droneType == "OUT" ? d.No : "ANNUL " + d.No;
                    foreach (var l in d.Lines)
                    {
                        string k = droneType + "|" + refNo + "|" + l.ItemId + "|" + WarehouseId(d.WarehouseId);
                        decimal already; matched.TryGetValue(k, out already);
                        // Each line takes what it can from the tally. For a line of 5 with 3
                        // matched, 2 are missing and the tally drops to 0. Two lines of the same
                        // item, 5 each, against 5 matched, leave the second line missing 5.
                        decimal remainingMatched = Math.Min(already, l.Qty);
                        matched[k] = already - remainingMatched;
                        decimal missing = l.Qty - remainingMatched;
                        if (missing <= 0m) continue;
                        // OUT is stored negative and RET positive. The cost comes from the line,
                        // the price from BaseLinePrice, and only RET carries the document note.
                        add.Add(NewMove(id++, l.ItemId, droneType, droneType == "OUT" ? -missing : missing, l.Cost,
                            CurrencyLedger.BaseLinePrice(this, d, l), refNo, d.CustName, droneType == "RET" ? d.Note : "",
                            d.WarehouseId));
                    }
                }
            }
            // When nothing is missing, Guard is not called and nothing is written.
            if (add.Count == 0) return 0;
            // A repair has to pass the same gates as a normal change.
            Guard();
            WriteMoves(add);
            return add.Count;
        }

        // Finds an item by its cleaned number, optionally restricted to a brand (case-insensitive).
        public ImsItem FindByNumber(string brand, string number)
        {
            // Both sides go through Data.Clean. A null brand matches any brand, and the first hit
            // in Items.Values order is returned.
            string n = Data.Clean(number);
            return Items.Values.FirstOrDefault(i => Data.Clean(i.Number) == n
                && (brand == null || string.Equals(i.Brand, brand, StringComparison.OrdinalIgnoreCase)));
        }

        // Item ids are never reused: the next id lies above the recorded floors and every id still
        // referenced by items, movements or document lines.
        int NextItemId()
        {
            // The floors keep ids of deleted items and business records from being handed out
            // again.
            int max = Math.Max(BusinessRecordItemIdFloor, DeletedInventoryIdFloor);
            foreach (var id in Items.Keys) max = Math.Max(max, id);
            foreach (var m in Moves) max = Math.Max(max, m.ItemId);
            foreach (var d in Docs) foreach (var l in d.Lines) max = Math.Max(max, l.ItemId);
            return max + 1;
        }

        public ImsItem AddItem(string brand, string number, string name, string location, decimal salePrice,
            decimal reorder, decimal qty, decimal unitCost, string supplier, bool opening = false, string warehouseId = "main", string notes = "")
        {
            // Notes are escaped and trimmed before the permission check.
            notes = Esc(notes).Trim();
            EmployeeAccess.Require("stock.write");
            Guard();
            // The warehouse is checked only when there is an opening quantity.
            if (qty > 0m) CheckWarehouseWrite(warehouseId);
            if (string.IsNullOrEmpty((number ?? "").Trim())) throw new Exception(L.T("imsErrNumber"));
            // The duplicate check ignores brand, so the same number under another brand is
            // refused.
            var dup = FindByNumber(null, number);
            if (dup != null) throw new Exception(L.F("imsErrExists", number));
            if (qty < 0m) throw new Exception(L.T("imsErrQty"));
            if (unitCost < 0m) throw new Exception(L.T("imsErrCost"));
            if (salePrice < 0m) throw new Exception(L.T("imsErrPrice"));
            // The number is stored trimmed. The quantity is not set here: it comes from the
            // Receive call below.
            ImsItem it = new ImsItem { Id = NextItemId(), Brand = brand ?? "", Number = number.Trim(), Name = name ?? "",
                Location = location ?? "", SalePrice = R2(salePrice), Reorder = reorder, Notes = notes, Created = Now() };
            Items[it.Id] = it;
            // If the save fails, the item is removed from memory again and the error is rethrown.
            try { SaveItems(); }
            catch { Items.Remove(it.Id); throw; }
            TryAudit("item-add", it.Number, it.Brand + " " + it.Name + " | price " + D(it.SalePrice)
                + " | location " + it.Location);
            // The item is already saved and audited at this point, so if Receive throws the item
            // stays without stock.
            if (qty > 0m) Receive(it.Id, qty, unitCost, supplier, "", L.T("imsInitialStock"), opening ? "INI" : "IN", warehouseId);
            return it;
        }
        public void EditItem(int id, string name, string location, decimal salePrice, decimal reorder, string notes)
        {
            notes = Esc(notes).Trim();
            EmployeeAccess.Require("stock.write");
            Guard();
            if (salePrice < 0m) throw new Exception(L.T("imsErrPrice"));
            var it = Items[id];
            // The comparison uses the price after R2, so an input R2 maps to the stored price
            // counts as unchanged.
            salePrice = R2(salePrice);
            var changes = new List<string>();
            if (it.SalePrice != salePrice) changes.Add("price " + D(it.SalePrice) + " -> " + D(salePrice));
            if (it.Location != location) changes.Add("location '" + it.Location + "' -> '" + location + "'");
            if (it.Reorder != reorder) changes.Add("reorder " + D(it.Reorder) + " -> " + D(reorder));
            if (it.Name != name) changes.Add("name '" + it.Name + "' -> '" + name + "'");
            if (it.Notes != notes) changes.Add("notes changed");
            // With no change there is no save and no audit.
            if (changes.Count == 0) return;
            // These old values are captured so the catch below can put them back.
            string prevName = it.Name, prevLoc = it.Location, prevNotes = it.Notes;
            decimal prevPrice = it.SalePrice, prevReorder = it.Reorder;
            it.Name = name; it.Location = location; it.SalePrice = salePrice; it.Reorder = reorder; it.Notes = notes;
            try { SaveItems(); }
            catch { it.Name = prevName; it.Location = prevLoc; it.SalePrice = prevPrice; it.Reorder = prevReorder; it.Notes = prevNotes; throw; }
            if (changes.Count > 0) TryAudit("item-edit", it.Number, string.Join("; ", changes.ToArray()));
        }

        public void Receive(int id, decimal qty, decimal unitCost, string supplier, string docRef, string note, string type = "IN", string warehouseId = "main")
        {
            EmployeeAccess.Require("stock.write");
            Guard();
            CheckWarehouseWrite(warehouseId);
            // Validation runs after the permission, Guard and warehouse checks. A zero quantity is
            // refused.
            if (qty <= 0m) throw new Exception(L.T("imsErrQty"));
            if (unitCost < 0m) throw new Exception(L.T("imsErrCost"));
            if (!Items.ContainsKey(id)) throw new Exception(L.T("imsErrItem"));
            RequireItemForNewTransaction(id);
            // Any type other than "INI" is stored as "IN", and the unit price is 0.
            WriteMoves(new List<ImsMove> { NewMove(NextMoveId(), id, type == "INI" ? "INI" : "IN", qty, unitCost, 0m,
            docRef, supplier, note, warehouseId) });
        }

        // Receives a supplier shipment of several lines as one batch of IN movements; a shipment number
        // can be received only once.
        public int ReceiveShipment(List<ImsReceiptLine> lines, string supplier, string shipmentNo, string note)
        {
            // A plan check and two employee permissions are required, plus Guard, before any
            // validation.
            PlanAccess.Require("landed"); EmployeeAccess.Require("landed.write"); EmployeeAccess.Require("stock.write");
            Guard();
            // The shipment number identifies the receipt and must not be blank.
            if ((shipmentNo ?? "").Trim() == "") throw new Exception(L.T("imsErrNumber"));
            // A shipment already present under this document reference, or under it with a
            // warehouse suffix (shipmentNo + ":" + warehouse), is refused.
            if (Moves.Any(m => m.Doc == shipmentNo || (m.Doc ?? "").StartsWith(shipmentNo + ":", StringComparison.Ordinal))) throw new Exception(L.F("lcErrReceived", shipmentNo));
            // All lines are validated before anything is written, so one bad line rejects the
            // whole shipment. Quantities above one billion are refused.
            foreach (var rl in lines)
            {
                CheckWarehouseWrite(rl.WarehouseId);
                if (!Items.ContainsKey(rl.ItemId)) throw new Exception(L.T("imsErrItem"));
                RequireItemForNewTransaction(rl.ItemId);
                if (rl.Qty <= 0m) throw new Exception(L.T("imsErrQty"));
                if (rl.Qty > 1000000000m) throw new Exception(QuantityTooLarge());
                if (rl.UnitCost < 0m) throw new Exception(L.T("imsErrCost"));
            }

            EnsureFree("moves.tsv", "audit.tsv");
            // Ids are given out consecutively within the batch.
            int id = NextMoveId();
            // Main-warehouse lines use the bare shipment number. Other warehouses get
            // "number:warehouse", the same form the duplicate check above looks for.
            WriteMoves(lines.Select(rl => NewMove(id++, rl.ItemId, "IN", rl.Qty, rl.UnitCost, 0m,
                WarehouseId(rl.WarehouseId) == "main" ? shipmentNo : shipmentNo + ":" + WarehouseId(rl.WarehouseId),
                supplier, note, rl.WarehouseId)).ToList());
            // The audit is best-effort. An empty line list writes no movements but still records
            // "0 lines" and returns 0.
            TryAudit("shipment-receive", shipmentNo, lines.Count + " lines, landed cost");
            return lines.Count;
        }
    }
}
