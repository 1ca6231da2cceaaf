/*
 * Answers whether stock items in the warehouse store match a catalogue part's exact brand and
 * number, and how many units each warehouse holds. Each public entry point checks plan and
 * employee read rights, builds Reference objects for one typed part, a catalogue part with its
 * comparable relations, or a legacy BOM row projected into a temporary catalogue, and passes them
 * to StockRows. StockRows takes a byte-stable capture of the four stock files and parses it into
 * items, warehouses, archived ids and summed quantities. It then emits one row per reference,
 * matching item and warehouse. TypedStockLookup keeps a cached parse of the items file for
 * repeated typed-entry checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Drawing.Imaging;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ValroLor {
    /// <summary>
    /// Bridges FINDER and the current warehouse store without creating a second book
    /// of stock. ItemCard and ImsStore remain their owners.
    /// </summary>
    public static class FinderInventoryLookup {
        /// <summary>
        /// The order is fixed: ParseStockSnapshot reads index 0 as items, 1 as moves, 2 as
        /// warehouses and 3 as lifecycle records, and ReadStockSnapshot compares them against the
        /// live files in reverse order.
        /// </summary>
        private static readonly string[] StockFiles = new[] {
            "items.tsv", "moves.tsv", "warehouses.tsv", "business-record-lifecycle.tsv" };
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Writes no byte-order mark and throws on invalid UTF-8 instead of substituting
        /// replacement characters.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// SnapshotRows also accepts this header with a trailing record_state column.
        /// </summary>
        private const string ItemsHeader = "id\tbrand\tnumber\tname\tlocation\tsale_price\treorder\tcreated\tnotes";
        /// <summary>
        /// SnapshotRows also accepts this header with a trailing warehouse_id column.
        /// </summary>
        private const string MovesHeader = "id\ttime\titem_id\ttype\tqty\tunit_cost\tunit_price\tdoc\tparty\tuser\tnote";

        /// <summary>
        /// Every parse failure uses this one localized message naming the file, so it reports which
        /// file is bad but not which row.
        /// </summary>
        private static InvalidDataException BadStock(string file) { return new InvalidDataException(L.F("imsBadFile", file)); }

        /// <summary>
        /// Reads a whole file while other processes may still write or delete it, and returns null
        /// when it does not exist, so a missing journal is read as empty rather than as an error.
        /// </summary>
        private static byte[] CaptureFile(string path) {
            try { using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                // The size cap keeps the cast to int for the buffer from overflowing.
                if (input.Length > 268435456L) throw new InvalidDataException("The stock snapshot file exceeds the supported read size.");
                var data = new byte[(int)input.Length]; int got = 0; int read;
                while (got < data.Length && (read = input.Read(data, got, data.Length - got)) > 0) got += read;
                // The capture counts only if the loop filled the buffer, no further byte follows
                // and the length is unchanged; a file that grew or shrank mid-read raises the
                // retryable IOException.
                if (got != data.Length || input.ReadByte() != -1 || input.Length != data.Length)
                    throw new IOException("Inventory changed during the check. Retry the inventory check.");
                return data;
            } } catch (FileNotFoundException) { return null; }
        }

        /// <summary>
        /// True only when the live file still has the captured contents. Stock files
        /// are small, so exact comparison is the only freshness proof that cannot be
        /// mistaken by clock or size behavior.
        /// </summary>
        private static bool SameFile(string path, byte[] expected) {
            // A missing file equals a null capture, so a journal that is still absent counts as
            // unchanged.
            try { using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                // A null capture means the file was absent, so finding it now is a change.
                if (expected == null || input.Length != expected.Length) return false;
                var buffer = new byte[65536]; int position = 0; int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                    // More bytes arrived than the capture holds, so the file grew.
                    if (read > expected.Length - position) return false;
                    for (int i = 0; i < read; i++) if (buffer[i] != expected[position + i]) return false;
                    position += read;
                }
                // Example: a 10-byte capture read back as 10 bytes and then 0 leaves position at
                // 10, so the file is unchanged.
                return position == expected.Length && input.Length == expected.Length;
            } } catch (FileNotFoundException) { return expected == null; }
        }

        // Captured reads of the four stock journals. The three-pass identity
        // check makes an append while FINDER is reading retryable instead of linking
        // a row from history B to an item from history A.
        private static StockSnapshot ReadStockSnapshot(ImsStore ims) {
            // Checked before touching the folder, so a user without stock rights never causes any
            // file to be read.
            RequireRead(ims);
            // Resolved once; every later check compares against this absolute path.
            var folder = Path.GetFullPath(ims.Folder);
            IOException lastRace = null;
            // Up to three attempts, each starting a fresh capture of all four files.
            for (int attempt = 0; attempt < 3; attempt++) {
                // Once ImsStore.Load has accepted this folder, reconstructing each
                // stock path from it keeps the four-file identity scan in one tree.
                RequireRead(ims);
                // This check sits outside the try, so a missing or redirected workspace ends the
                // loop at once instead of being retried.
                if (!Directory.Exists(folder) || !string.Equals(folder, Path.GetFullPath(ims.Folder), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The inventory workspace changed. Reopen the inventory check.");
                try {
                // All four files are captured first and then each is compared with its live file;
                // only if every one is still byte-identical are they parsed together, so items,
                // moves and warehouses come from one consistent state.
                byte[][] first = StockFiles.Select(name => CaptureFile(Path.Combine(folder, name))).ToArray();
                bool stable = true;
                for (int i = StockFiles.Length - 1; i >= 0; i--)
                    if (!SameFile(Path.Combine(folder, StockFiles[i]), first[i]))
                        { stable = false; break; }
                if (!stable) { lastRace = new IOException("Inventory changed during the check. Retry the inventory check."); continue; }
                // Malformed content throws InvalidDataException, which is not an IOException, so
                // it escapes the loop immediately rather than being retried.
                var snapshot = ParseStockSnapshot(first);
                RequireRead(ims);
                // This second check sits inside the try, so a workspace change after parsing is
                // caught below and the attempt is retried.
                if (!Directory.Exists(folder) || !string.Equals(folder, Path.GetFullPath(ims.Folder), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The inventory workspace changed. Reopen the inventory check.");
                return snapshot;
                // A transient non-race error is a stale snapshot, retryable even when
                // the scan itself was byte-stable. Final failure is fail-closed.
                } catch (IOException e) { lastRace = e; }
            }
            // After three failed attempts the last recorded race or I/O error is rethrown.
            throw lastRace ?? new IOException("Inventory changed during the check. Retry the inventory check.");
        }

        /// <summary>
        /// Returns no rows for a missing file. Otherwise the first line must equal one accepted
        /// header exactly, and every later non-blank line is split on tabs; callers check the
        /// column counts.
        /// </summary>
        private static List<string[]> SnapshotRows(byte[] bytes, string file, params string[] headers) {
            var rows = new List<string[]>();
            if (bytes == null) return rows;
            // Same contract as ImsStore.Table: UTF-8 only and one BOM only at file start.
            string text = StrictUtf8.GetString(bytes).TrimStart('\uFEFF');
            // A NUL character anywhere rejects the whole file.
            if (text.IndexOf('\0') >= 0) throw BadStock(file);
            // Splitting on CRLF before LF keeps a Windows line ending from leaving a CR in the
            // last column. An empty file yields one empty line, which fails the header check.
            string[] lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            if (lines.Length == 0 || !headers.Contains(lines[0], StringComparer.Ordinal)) throw BadStock(file);
            // Blank or whitespace-only lines are skipped, so a trailing newline adds no row.
            foreach (string line in lines.Skip(1)) if (!string.IsNullOrWhiteSpace(line)) rows.Add(line.Split('\t'));
            return rows;
        }

        /// <summary>
        /// NumberStyles.None accepts digits only, so "12" gives 12 while " 12", "+12", "0" and
        /// values above int.MaxValue all reject the file.
        /// </summary>
        private static int StockId(string text, string file) {
            int id;
            if (!int.TryParse(text, NumberStyles.None, Invariant, out id) || id < 1) throw BadStock(file);
            return id;
        }

        /// <summary>
        /// A comma is read as the decimal point, so "1,5" becomes 1.5; an empty or null value,
        /// whitespace, thousands separators and exponents all reject the file.
        /// </summary>
        private static decimal StockNumber(string text, string file) {
            decimal value;
            if (!decimal.TryParse((text ?? "").Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                Invariant, out value)) throw BadStock(file);
            return value;
        }

        /// <summary>
        /// An empty id means the default warehouse main; any other id must be WH- followed by 32
        /// lowercase hex digits, and the error always names warehouses.tsv.
        /// </summary>
        private static string StockWarehouseId(string text) {
            string id = (text ?? "").Trim();
            if (id.Length == 0) return "main";
            if (id != "main" && !Regex.IsMatch(id, @"\AWH-[a-f0-9]{32}\z"))
                throw BadStock("warehouses.tsv");
            return id;
        }

        /// <summary>Parses the item rows of one captured items file.</summary>
        private static void ReadItemRows(byte[] bytes, Dictionary<int, ImsItem> items) {
            // Ids must be unique across live and deleted rows alike.
            var seenItems = new HashSet<int>();
            foreach (string[] r in SnapshotRows(bytes, "items.tsv", ItemsHeader,
                ItemsHeader + "\trecord_state")) {
                // Rows have 9 columns, or 10 when a record_state is present.
                if (r.Length != 9 && r.Length != 10) throw BadStock("items.tsv");
                int id = StockId(r[0], "items.tsv");
                if (!seenItems.Add(id)) throw BadStock("items.tsv");
                string state = r.Length == 10 ? r[9] : "";
                if (state == "deleted") {
                    // A deleted row carries only its id and empty fields; it adds nothing to items
                    // but keeps its id in seenItems.
                    if (r.Skip(1).Take(8).Any(v => v != "")) throw BadStock("items.tsv");
                    // A pre-delete node proves this same Item.Id was once used and
                    // therefore is never a reusable exact identity.
                    continue;
                }
                // Any state other than empty or deleted rejects the file.
                if (state != "") throw BadStock("items.tsv");
                // Add cannot collide here because seenItems already rejected duplicate ids.
                items.Add(id, new ImsItem { Id = id, Brand = r[1], Number = r[2], Name = r[3], Location = r[4],
                    SalePrice = StockNumber(r[5], "items.tsv"), Reorder = StockNumber(r[6], "items.tsv"),
                    Created = r[7], Notes = r[8] });
            }
        }

        /// <summary>
        /// Items are parsed first because moves must reference live items, and warehouses before
        /// moves so known sites exist before orphan moves add inactive placeholders.
        /// </summary>
        private static StockSnapshot ParseStockSnapshot(byte[][] files) {
            var snapshot = new StockSnapshot();

            var items = snapshot.Items;
            ReadItemRows(files[0], items);

            var otherArchived = new HashSet<int>();
            var identityOwners = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var fields in SnapshotRows(files[3], "business-record-lifecycle.tsv", "kind\tid\tarchived\talias")) {
                if (fields.Length != 4) throw BadStock("business-record-lifecycle.tsv");
                int subject = StockId(fields[1], "business-record-lifecycle.tsv");
                if (fields[0] == "I" || fields[0] == "C") {
                    if (fields[2] != "1" || fields[3] != ""
                        || !(fields[0] == "I" ? snapshot.Archived : otherArchived).Add(subject))
                        throw BadStock("business-record-lifecycle.tsv");
                } else if (fields[0] == "A") {
                    if (fields[2] != "" || fields[3] == "" || fields[3] != fields[3].Trim()
                        || fields[3].Any(char.IsControl) || identityOwners.TryGetValue(fields[3], out int owner)
                        && owner != subject) throw BadStock("business-record-lifecycle.tsv");
                    // This is only the exact-finder identity projection. Normal search
                    // owns genuine substring finds; ImsStore owns transactional checks.
                    identityOwners[fields[3]] = subject;
                } else throw BadStock("business-record-lifecycle.tsv");
            }

            // main exists even without a warehouses file, so moves without a warehouse column have
            // a site; a main row in the file replaces this entry and must be active.
            snapshot.Sites.Add("main", new WarehouseSite());
            // Collects warehouse ids, so a repeated id rejects the file.
            var activeNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (var fields in SnapshotRows(files[2], "warehouses.tsv", "id\tname\tactive\tcreated")) {
                if (fields.Length != 4) throw BadStock("warehouses.tsv");
                string id = StockWarehouseId(fields[0]);
                string name = fields[1].Trim();
                // Names are trimmed and must be 1 to 100 characters without control characters,
                // and the active flag must be 0 or 1.
                if (!activeNames.Add(id) || name.Length < 1 || name.Length > 100 || name.Any(char.IsControl)
                    || (fields[2] != "0" && fields[2] != "1") || (id == "main" && fields[2] != "1"))
                    throw BadStock("warehouses.tsv");
                snapshot.Sites[id] = new WarehouseSite { Id = id, Name = name, Active = fields[2] == "1",
                    Created = fields[3] };
            }

            var loadedMoves = new List<ImsMove>();
            var moveIds = new HashSet<int>();
            foreach (string[] r in SnapshotRows(files[1], "moves.tsv", MovesHeader,
                MovesHeader + "\twarehouse_id")) {
                // 11 columns, or 12 with warehouse_id; rows without it belong to main.
                if (r.Length != 11 && r.Length != 12) throw BadStock("moves.tsv");
                int id = StockId(r[0], "moves.tsv");
                int itemId = StockId(r[2], "moves.tsv");
                // A move needs a unique id, a non-empty type and an item that is live in
                // items.tsv; a move for a deleted or unknown item rejects the file.
                if (!moveIds.Add(id) || !items.ContainsKey(itemId) || r[3] == "") throw BadStock("moves.tsv");
                string warehouseId = StockWarehouseId(r.Length == 12 ? r[11] : "main");
                var move = new ImsMove { Id = id, ItemId = itemId, Time = r[1], Type = r[3],
                    Qty = StockNumber(r[4], "moves.tsv"), UnitCost = StockNumber(r[5], "moves.tsv"),
                    UnitPrice = StockNumber(r[6], "moves.tsv"), Doc = r[7], Party = r[8], User = r[9], Note = r[10],
                    WarehouseId = warehouseId };
                loadedMoves.Add(move);
                // Quantities are keyed by item id, a newline and the warehouse id; moves of +5 and
                // -2 for item 7 in main sum to 3 under the key for 7 and main.
                var key = itemId.ToString(Invariant) + "\n" + warehouseId;
                // TryGetValue leaves current at 0 for a new key, so the first move sets the sum.
                decimal current; snapshot.Quantities.TryGetValue(key, out current); snapshot.Quantities[key] = current + move.Qty;
                // A genuine orphan is visible as quantity, but never becomes a second
                // active warehouse identity.
                if (!snapshot.Sites.ContainsKey(warehouseId))
                    snapshot.Sites.Add(warehouseId, new WarehouseSite { Id = warehouseId, Name = warehouseId, Active = false });
            }
            // Complete quantity ancestry, not a synthetic opening row, is required
            // before either identity can be exposed to FINDER.
            ImsStore.ValidateWarehouseJournal(loadedMoves);
            return snapshot;
        }

        /// <summary>
        /// Throws unless the parts and stock plans, the data.read and stock.read employee rights
        /// and a loaded store are all present. The public methods call it on entry and again before
        /// returning, so a rights or store change during the read discards the result.
        /// </summary>
        public static void RequireRead(ImsStore ims) {
            PlanAccess.Require("parts");
            // The parts plan proves BOM Finder/Stocklist. Inventory counts are a
            // separate business privilege and must fail closed even for a
            // manufacturing B or C plan.
            PlanAccess.Require("stock");
            EmployeeAccess.Require("data.read");
            EmployeeAccess.Require("stock.read");
            if (ims == null || !ims.Loaded) throw new InvalidOperationException(L.T("imsNotLoaded"));
        }

        // A supplier/IC alias is not itself hidden. The queried row's own conflict,
        // source, number-resolution, or target doubt is the exact-discovery hazard.
        private static bool Candidate(CatalogPart part) {
            // A part is unconfirmed if its number did not validate, its status is candidate, or it
            // has no evidence, or every evidence entry is null or a candidate; one non-candidate
            // entry confirms it.
            return part.UnvalidatedNumber
                || string.Equals(part.Status, "candidate", StringComparison.OrdinalIgnoreCase)
                || part.Evidence == null || part.Evidence.Count == 0 || part.Evidence.All(e => e == null || e.Candidate);
        }

        private static bool Candidate(CatalogRelation relation) {
            // A relation without evidence is treated as a candidate.
            return relation.Kind == "candidate" || relation.Evidence == null || relation.Evidence.Candidate;
        }

        private static bool Comparison(CatalogRelation relation, string selected) {
            // These kinds compare the selected part with another. Because && binds tighter than
            // ||, replaced_by counts only when the selected part is the replaced side, so its
            // replacement is listed but its predecessor is not. Any other kind is ignored.
            return relation.Kind == "supplier_equivalent"
                || relation.Kind == "same_as"
                || relation.Kind == "source_cross_reference"
                || relation.Kind == "candidate"
                || relation.Kind == "replaced_by" && relation.FromId == selected;
        }

        // The exact finder never quotes one brand's identifier into another brand.
        // Invalid Bosch spacing fails closed instead of falling back to raw match.
        private static bool Exact(ImsItem item, CatalogPart part) {
            // An unvalidated number never matches stock. Bosch parts with a canonical key use
            // Bosch matching; otherwise the canonical brand and normalized number must both equal
            // the item's, and an ArgumentException from normalization counts as no match.
            if (part.UnvalidatedNumber) return false;
            var key = BoschCatalog.CanonicalStockKey(part);
            if (key != null) return BoschCatalog.MatchesStock(item, key);
            try {
                var brand = BrandCatalogRules.CanonicalBrand(part.Brand);
                var number = BrandCatalogRules.NumberKey(brand, part.DisplayNumber);
                // A null key means the catalogue number cannot be normalized for the brand, so
                // nothing matches.
                return number != null && BrandCatalogRules.CanonicalBrand(item.Brand) == brand
                    && BrandCatalogRules.NumberKey(brand, item.Number) == number;
            } catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Fills only the catalogue fields of a row; StockRows adds the item, site and quantity.
        /// </summary>
        private static FinderInventoryRow Row(Reference reference) {
            var part = reference.Part;
            return new FinderInventoryRow { PartId = part.Id, Brand = part.Brand, Number = part.DisplayNumber,
                Name = part.Name, Requested = reference.Requested, UnvalidatedNumber = part.UnvalidatedNumber,
                Candidate = !reference.Typed && (reference.AnchorCandidate || Candidate(part)
                    || !reference.Requested && reference.Assertions.All(Candidate)),
                RelationKind = reference.Requested ? "requested" : string.Join(", ", reference.Assertions.Select(a => a.Kind).Distinct(StringComparer.Ordinal)),
                Assertions = new List<CatalogRelation>(reference.Assertions) };
        }

        /// <summary>
        /// Returns null when the number has no key for the brand, which ResolveIdentity reports as
        /// incomplete input; for Bosch, Bosch's own key feeds both the id and NumberKey.
        /// </summary>
        private static CatalogPart TypedStockPart(string brand, string number) {
            var key = BrandCatalogRules.NumberKey(brand, number); if (key == null) return null;
            brand = BrandCatalogRules.CanonicalBrand(brand);
            var bosch = brand == "BOSCH" ? BoschCatalog.NumberKey(number) : null;
            return new CatalogPart { Id = BrandCatalogRules.IdFor(brand, bosch ?? number), Brand = brand,
                DisplayNumber = number.Trim(), NumberKey = bosch ?? key, Name = "" };
        }

        /// <summary>Exact literal ItemCard only. Typed text is never evidence.</summary>
        public static List<FinderInventoryRow> ResolveIdentity(ImsStore ims, string brand, string number) {
            RequireRead(ims);
            brand = BrandCatalogRules.CanonicalBrand(brand);
            var part = TypedStockPart(brand, number);
            if (part == null) throw new ArgumentException(
                "Enter one complete reference for the selected brand.", "number");
            // Typed keeps this row from ever being a candidate; the entered text is only matched
            // against stock.
            var rows = StockRows(ims, new[] { new Reference { Part = part, Requested = true, Typed = true } });
            RequireRead(ims);
            return rows;
        }

        /// <summary>Exact brand/number matches for an existing catalogue part and its queryable relations.</summary>
        public static List<FinderInventoryRow> Resolve(ImsStore ims, UnifiedPartCatalog catalogue,
            string selectedPartId, bool includeCandidates) {
            RequireRead(ims);
            if (catalogue == null) throw new ArgumentNullException("catalogue");
            var selected = catalogue.Get(selectedPartId);
            if (selected == null) throw new ArgumentException(
                "Select an existing catalogue reference.", "selectedPartId");
            var references = new Dictionary<string, Reference>(StringComparer.Ordinal);
            // When the selected part is itself a candidate, related parts inherit AnchorCandidate
            // and, without includeCandidates, no relation is followed at all.
            bool selectCandidate = Candidate(selected);
            // One row per exact part identity, never one row per relation.
            references.Add(selected.Id, new Reference { Part = selected, Requested = true, AnchorCandidate = selectCandidate });
            foreach (var relation in catalogue.Relations(selected.Id)) {
                if (!Comparison(relation, selected.Id)
                    || !includeCandidates && (selectCandidate || Candidate(relation))) continue;
                // Takes the other end whichever direction the relation was stored in; a
                // self-relation is skipped.
                string other = relation.FromId == selected.Id ? relation.ToId : relation.FromId;
                if (other == selected.Id) continue;
                var part = catalogue.Get(other);
                // Missing parts are skipped, and so are candidate parts unless includeCandidates
                // is set.
                if (part == null || !includeCandidates && Candidate(part)) continue;
                // A catalogue list's proved test-instrument/IC-family lookup never
                // proves a published government-identifier comparison equality.
                if (relation.Kind == "same_as" && (selected.Brand == "NSN" || part.Brand == "NSN"
                    || relation.Evidence != null && Data.GovIdSourceTitle(relation.Evidence.Title))) continue;
                // Several relations to the same part share one Reference and accumulate in its
                // Assertions.
                Reference reference;
                if (!references.TryGetValue(part.Id, out reference)) {
                    reference = new Reference { Part = part, AnchorCandidate = selectCandidate };
                    references.Add(part.Id, reference);
                }
                reference.Assertions.Add(relation);
            }
            // Dictionary order does not matter because StockRows sorts the references.
            var rows = StockRows(ims, references.Values);
            RequireRead(ims);
            return rows;
        }

        private static List<FinderInventoryRow> StockRows(ImsStore ims, IEnumerable<Reference> references) {
            var snapshot = ReadStockSnapshot(ims);
            var items = snapshot.Items.Values.OrderBy(i => i.Id).ToList();
            // main comes first, then the others by creation text and id, compared ordinally.
            var sites = snapshot.Sites.Values.OrderBy(w => w.Id == "main" ? 0 : 1)
                .ThenBy(w => w.Created, StringComparer.Ordinal).ThenBy(w => w.Id, StringComparer.Ordinal).ToList();

            var rows = new List<FinderInventoryRow>();
            // The requested reference comes first, then related ones by brand and number key.
            foreach (var reference in references.OrderBy(r => r.Requested ? 0 : 1).ThenBy(r => r.Part.Brand, StringComparer.Ordinal).ThenBy(r => r.Part.NumberKey, StringComparer.Ordinal)) {
                var matches = items.Where(item => Exact(item, reference.Part)).ToList();
                // A reference with no matching item still yields one row without stock fields, so
                // the caller sees that it was looked up.
                if (matches.Count == 0) { rows.Add(Row(reference)); continue; }
                // Each matching item gets a row for every site, inactive and orphan sites
                // included, with quantity 0 where no moves exist; two matching items and three
                // sites give six rows.
                foreach (var item in matches) foreach (var site in sites) {
                    var row = Row(reference);
                    row.ItemId = item.Id; row.Name = item.Name; row.Location = item.Location;
                    row.Notes = (item.Notes ?? "").Trim();
                    decimal qty; snapshot.Quantities.TryGetValue(item.Id.ToString(Invariant) + "\n" + site.Id, out qty);
                    row.Quantity = qty; row.WarehouseId = site.Id;
                    // Only the default main name is localized; a renamed main keeps its own name.
                    row.WarehouseName = site.Id == "main" && site.Name == "Main warehouse"
                        ? WarehouseText.T("whMain") : site.Name;
                    // An exact brand/number card can still be several valid rows. Never
                    // collapse two part Ids or two inventory Items into one claim.
                    row.Duplicate = matches.Count > 1;
                    row.Archived = snapshot.Archived.Contains(item.Id);
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>
        /// A null array, an out-of-range index or a null entry becomes an empty string, so legacy
        /// arrays of uneven length never throw here.
        /// </summary>
        private static string Value(string[] values, int index) {
            return values == null || index < 0 || index >= values.Length ? "" : values[index] ?? "";
        }

        /// <summary>
        /// An invalid number gets an unvalidated id and key, candidate status and candidate
        /// evidence, so Resolve treats it as a candidate; a valid one is listed with non-candidate
        /// evidence.
        /// </summary>
        private static CatalogPart LegacyPart(Data data, int index) {
            var brand = BrandCatalogRules.CanonicalBrand(Value(data.Brand, index));
            var number = Value(data.Number, index);
            var key = BrandCatalogRules.NumberKey(brand, number);
            bool invalid = key == null;
            return new CatalogPart { Id = invalid ? BrandCatalogRules.UnvalidatedIdFor(brand, number) : BrandCatalogRules.IdFor(brand, number), Brand = brand, DisplayNumber = number,
                NumberKey = invalid ? BrandCatalogRules.UnvalidatedNumberKey(brand, number) : key, Name = Value(data.Name, index),
                Status = invalid ? "candidate" : "listed", UnvalidatedNumber = invalid,
                Evidence = new List<CatalogEvidence> { new CatalogEvidence { Candidate = invalid, Title = "Legacy catalogue identity" } } };
        }

        /// <summary>Exact finder for the synchronous legacy BOM without mutating its catalogue indexes.</summary>
        public static List<FinderInventoryRow> ResolveLegacy(ImsStore ims, Data data, int selected,
            bool includeCandidates) {
            RequireRead(ims);
            // data.Number defines the range of valid indexes.
            if (data == null || data.Number == null || selected < 0 || selected >= data.Number.Length)
                throw new ArgumentException("Select an existing legacy reference.", "selected");
            var projection = new CatalogProjection();
            var selectedPart = LegacyPart(data, selected);
            projection.Parts.Add(selectedPart);
            var seen = new HashSet<string>(StringComparer.Ordinal) { selectedPart.Id };
            var seenLinks = new HashSet<int>();
            // Links are walked only when all the required link arrays exist.
            if (data.LinkHead != null && selected < data.LinkHead.Length && data.LinkNext != null
                && data.LA != null && data.LB != null && data.LRel != null) {
                // Follows the linked list from LinkHead; seenLinks stops a cycle, and a negative
                // or out-of-range link ends the walk.
                for (int link = data.LinkHead[selected]; link >= 0 && link < data.LinkNext.Length
                    && seenLinks.Add(link); link = data.LinkNext[link]) {
                    // Two link indexes map to each row: links 6 and 7 both give row 3.
                    int row = link / 2;
                    if (row >= data.LA.Length || row >= data.LB.Length || row >= data.LRel.Length) continue;
                    int a = data.LA[row], b = data.LB[row];
                    // Skips a row that does not involve the selected index.
                    if (a != selected && b != selected) continue;
                    int otherIndex = a == selected ? b : a;
                    if (otherIndex < 0 || otherIndex >= data.Number.Length) continue;
                    char relation = data.LRel[row];
                    int sourceIndex = data.LSrc != null && row < data.LSrc.Length ? data.LSrc[row] : -1;
                    // Supplier links touching NSN or a government-identifier source are skipped,
                    // matching what Resolve does for same_as.
                    bool privacyOptIn = relation == 'S' && (Value(data.Brand, a) == "NSN"
                        || Value(data.Brand, b) == "NSN" || data.IsGovIdSource(sourceIndex));
                    // K and X links are never followed.
                    if (privacyOptIn || relation == 'K' || relation == 'X') continue;
                    // A replacement link is followed only when the selected part is side A, the
                    // replaced part.
                    if (relation == 'R' && a != selected) continue;
                    var other = LegacyPart(data, otherIndex);
                    // Each other part enters the projection once, but every link becomes its own
                    // relation.
                    if (seen.Add(other.Id)) projection.Parts.Add(other);
                    string sourceTitle = Value(data.SrcTitle, sourceIndex);
                    string publisher = Value(data.SrcPublisher, sourceIndex);
                    var evidence = new CatalogEvidence { SourceId = Value(data.SrcId, sourceIndex),
                        Title = sourceTitle, Publisher = publisher, Url = Value(data.SrcUrl, sourceIndex),
                        Page = Value(data.LPage, row),
                        // A source-catalogue name is still metadata. It never upgrades
                        // an identifier or link whose own source has no proved title.
                        Candidate = selectedPart.UnvalidatedNumber || other.UnvalidatedNumber
                            || sourceTitle == "" && publisher == "" };
                    // A maps to FromId and B to ToId, so Comparison sees the replacement
                    // direction; S becomes supplier_equivalent, R becomes replaced_by and any
                    // other letter candidate.
                    projection.Relations.Add(new CatalogRelation { FromId = a == selected ? selectedPart.Id : other.Id,
                        ToId = b == selected ? selectedPart.Id : other.Id,
                        Kind = relation == 'S' ? "supplier_equivalent"
                            : relation == 'R' ? "replaced_by" : "candidate",
                        Evidence = evidence });
                }
            }
            // The temporary catalogue holds only this projection, leaving the legacy data
            // untouched, and Resolve applies the same candidate and comparison rules as for
            // catalogue parts.
            var catalogue = new UnifiedPartCatalog(projection);
            var rows = Resolve(ims, catalogue, selectedPart.Id, includeCandidates);
            RequireRead(ims);
            return rows;
        }

        /// <summary>
        /// One part to look up: Requested marks the selected part, Typed a part built from entered
        /// text, AnchorCandidate that the selected part was a candidate, and Assertions the
        /// relations linking it to the selected part.
        /// </summary>
        private sealed class Reference {
            internal CatalogPart Part;
            internal bool Requested;
            internal bool Typed;
            internal bool AnchorCandidate;
            internal List<CatalogRelation> Assertions = new List<CatalogRelation>();
        }

        /// <summary>
        /// Parsed state of one consistent capture: live items by id, sites by id, archived item
        /// ids, and summed quantities keyed by item id, a newline and the warehouse id.
        /// </summary>
        private sealed class StockSnapshot {
            internal readonly Dictionary<int, ImsItem> Items = new Dictionary<int, ImsItem>();
            internal readonly Dictionary<string, WarehouseSite> Sites = new Dictionary<string, WarehouseSite>(StringComparer.Ordinal);
            internal readonly HashSet<int> Archived = new HashSet<int>();
            internal readonly Dictionary<string, decimal> Quantities = new Dictionary<string, decimal>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Resident typed-entry probe. The refresh flag is a hard user refresh
        /// boundary; ordinary typing still stats on every query and rebuilds
        /// identities only when the file metadata changes or once a minute.
        /// </summary>
        internal sealed class TypedStockLookup {
            /// <summary>
            /// path, length and written identify the parsed file version; lastBrand, lastNumber and
            /// lastMatch memoize the last query.
            /// </summary>
            private string path, lastBrand, lastNumber;
            private long length;
            private DateTime written, recheckAt;
            private Dictionary<int, ImsItem> items;
            private bool lastMatch;

            /// <summary>True only for an exact normalized owned card. Partial/history matches are false.</summary>
            internal bool Contains(ImsStore ims, string brand, string number, bool refresh) {
                FinderInventoryLookup.RequireRead(ims);
                var file = new FileInfo(ims.P("items.tsv"));
                // The cache is rebuilt on refresh, on any change of path, size or write
                // time, and at least once a minute. A capture that changes while it is
                // read publishes nothing.
                if (!file.Exists) { items = null; return false; }
                if (refresh || items == null || file.FullName != path || file.Length != length || file.LastWriteTimeUtc != written || DateTime.UtcNow >= recheckAt) {
                    var bytes = FinderInventoryLookup.CaptureFile(file.FullName);
                    // A file that changed between capture and comparison drops the cache, and a
                    // malformed file throws from ReadItemRows before items is replaced.
                    if (bytes == null || !FinderInventoryLookup.SameFile(file.FullName, bytes)) { items = null; return false; }
                    var parsed = new Dictionary<int, ImsItem>();
                    FinderInventoryLookup.ReadItemRows(bytes, parsed);
                    // Clearing lastNumber forces the next query to be matched against the new
                    // items.
                    items = parsed; path = file.FullName; length = file.Length; written = file.LastWriteTimeUtc; lastNumber = null;
                    recheckAt = DateTime.UtcNow.AddMinutes(1);
                }
                // Repeating the same brand and number reuses lastMatch until the cache is rebuilt.
                if (lastBrand != brand || lastNumber != number) {
                    var part = FinderInventoryLookup.TypedStockPart(brand, number);
                    // Deleted rows are not in items, so a number that exists only in history does
                    // not match.
                    lastMatch = part != null && items.Values.Any(item => FinderInventoryLookup.Exact(item, part));
                    lastBrand = brand; lastNumber = number;
                }
                return lastMatch;
            }
        }
    }
}
