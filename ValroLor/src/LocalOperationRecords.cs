/*
 * Builds read-only tabular views over records saved in a local workspace: warehouse transfers,
 * pending customer orders, stocktake sessions and payment exchange rates. Sections lists the
 * section descriptors, and each view's row producer runs only when the view is read, receiving the
 * workspace and an optional record id. Producers locate their files through Files, which bounds
 * and orders the directory listing. Each record is checked against its journal row, marker file or
 * embedded hash, and any mismatch throws InvalidDataException instead of skipping the record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor {
    internal static class LocalOperationRecords {
        /// <summary>
        /// Every number is formatted with the invariant culture, so output does not depend on the
        /// machine's regional settings.
        /// </summary>
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// \A and \z anchor the whole string, so a trailing newline is rejected, which $ would
        /// allow. Only lowercase hex matches.
        /// </summary>
        private static readonly Regex transferId = new Regex(
            @"\AWTR-[a-f0-9]{32}\z", RegexOptions.CultureInvariant);
        private static readonly Regex orderId = new Regex(
            @"\A[a-f0-9]{32}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Lowercase GUID in "D" layout, 8-4-4-4-12, matching the stocktake file names.
        /// </summary>
        private static readonly Regex countId = new Regex(
            @"\A[a-f0-9]{8}(?:-[a-f0-9]{4}){3}-[a-f0-9]{12}\z",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Yields the descriptors in a fixed order. The lambdas capture reader. Transfers and
        /// PaymentCurrencies ignore the id argument, so those two views always cover every record.
        /// </summary>
        internal static IEnumerable<LocalRecordsReader.Section> Sections(
            LocalRecordsReader reader) {
            yield return new LocalRecordsReader.Section(
                "warehouses.tsv", "stock.read",
                "id\tname\tactive\tcreated",
                LocalRecordsReader.P("Saved warehouses", "Entrepôts enregistrés",
                    "Almacenes guardados", "Gespeicherte Lager", "已保存的仓库"));
            // The space-separated column names follow the element order of TransferValues, ten
            // columns.
            yield return LocalSavedRecords.View("warehouse-transfers", "stock.read",
                "id status time item_id from to quantity unit_cost user notes",
                (w, id) => Transfers(reader, w),
                "Warehouse transfers", "Transferts entre entrepôts",
                "Traslados entre almacenes", "Lagerumbuchungen", "仓库调拨");
            // The orders, lines and events views share FutureOrders, and each one rereads every
            // order file independently.
            yield return LocalSavedRecords.View("future-orders", "sales.read",
                "workspace_record number date revision status customer_id company address "
                + "warehouse_id currency created_utc modified user cancel_date cancel_reason",
                (w, id) => FutureOrders(w, id, "orders"),
                "Saved customer demand", "Demandes clients enregistrées",
                "Pedidos pendientes guardados", "Gespeicherter Kundenbedarf", "已保存的客户需求");
            yield return LocalSavedRecords.View("future-order-lines", "sales.read",
                "workspace_record order_line_id brand reference description unit "
                + "requested_quantity cancelled_quantity",
                (w, id) => FutureOrders(w, id, "lines"),
                "Customer demand lines", "Lignes de demande client",
                "Líneas de pedidos pendientes", "Kundenbedarfspositionen", "客户需求明细");
            yield return LocalSavedRecords.View("future-order-events", "sales.read",
                "workspace_record activity",
                (w, id) => FutureOrders(w, id, "events"),
                "Customer demand history", "Historique des demandes clients",
                "Historial de pedidos pendientes", "Verlauf des Kundenbedarfs", "客户需求记录");
            // Sessions and baselines both run the full validation in Stocktakes. The bool only
            // picks summary rows or line rows.
            yield return LocalSavedRecords.View("stocktake-sessions", "stock.read",
                "workspace_record name warehouse_id warehouse_name expires_utc",
                (w, id) => Stocktakes(w, id, false),
                "Saved stocktake sessions", "Sessions d’inventaire enregistrées",
                "Sesiones de inventario guardadas", "Gespeicherte Inventuren", "已保存的盘点");
            yield return LocalSavedRecords.View("stocktake-baselines", "stock.read",
                "workspace_record item_id brand reference description location expected",
                (w, id) => Stocktakes(w, id, true),
                "Stocktake starting quantities", "Quantités initiales d’inventaire",
                "Cantidades iniciales del inventario", "Anfangsbestände der Inventur",
                "盘点初始数量");
            yield return LocalSavedRecords.View("payment-currencies", "sales.read",
                "seq date customer_id amount currency base_amount base_currency "
                + "fx_rate fx_date fx_source",
                (w, id) => PaymentCurrencies(reader, w),
                "Recorded payment exchange rates", "Taux enregistrés des paiements",
                "Tipos de cambio registrados en pagos",
                "Gespeicherte Zahlungswechselkurse", "收款汇率记录");
        }

        /// <summary>
        /// A missing directory yields nothing, and this check comes before the id check, so a
        /// malformed id against an absent directory does not throw. Because this is an iterator,
        /// none of the checks run until the first MoveNext.
        /// </summary>
        private static IEnumerable<string> Files(
            string workspace, string subdir, string ext, Regex pattern, string id) {
            string dir = Path.Combine(workspace, subdir);
            if (!LocalSavedRecords.Exists(dir)) yield break;
            // The patterns admit only hex, dashes and the prefix, so a validated id cannot put
            // wildcard characters into the search pattern below.
            if (id != null && pattern.IsMatch(id) == false)
                throw new InvalidDataException(subdir);
            // Take(10001) reads at most one entry past the limit, which is enough to detect more
            // than 10000 files without listing the whole directory.
            var files = Directory
                .EnumerateFiles(dir, (id ?? "*") + ext)
                .Where(path => pattern.IsMatch(Path.GetFileNameWithoutExtension(path)))
                .Take(10001)
                .ToList();
            if (files.Count > 10000) throw new InvalidDataException(subdir);
            // Ordinal ordering gives the same row order on every platform and culture.
            foreach (string path in files.OrderBy(path => path, StringComparer.Ordinal)) {
                LocalRecordsReader.CheckPath(path);
                yield return path;
            }
        }

        /// <summary>
        /// Posted transfers come from the moves.tsv journal and prepared ones from saved XML files.
        /// A saved file whose id is already posted must agree with the journal, otherwise the read
        /// throws. The output lists prepared transfers in file order, then posted ones sorted by
        /// id.
        /// </summary>
        private static IEnumerable<string[]> Transfers(
            LocalRecordsReader reader, string workspace) {
            LocalRecordsReader.Section moves = reader.Sections
                .Single(s => s.FileName == "moves.tsv");
            List<ImsMove> journal = ImsStore.ParseWarehouseJournal(
                reader.Rows(moves, "", false).Where(r => r.Length >= 4
                    && (r[3] == "XIN" || r[3] == "XOUT")));
            ImsStore.ValidateWarehouseJournal(journal);
            var posted = new Dictionary<string, WarehouseTransfer>(
                StringComparer.Ordinal);
            foreach (var g in journal.GroupBy(m => m.Doc)) {
                // Single throws unless a document has exactly one XOUT and one XIN. The source
                // warehouse comes from XOUT, and every other field comes from XIN.
                ImsMove o = g.Single(m => m.Type == "XOUT");
                ImsMove i = g.Single(m => m.Type == "XIN");
                posted.Add(g.Key, new WarehouseTransfer {
                    Id = g.Key, ItemId = i.ItemId, From = o.WarehouseId,
                    To = i.WarehouseId, Quantity = i.Qty, Cost = i.UnitCost,
                    Time = i.Time, Actor = i.User, Note = i.Note});
            }
            foreach (string path in Files(workspace, "warehouse-transfers",
                ".xml", transferId, null)) {
                string id = Path.GetFileNameWithoutExtension(path);
                WarehouseTransfer t = ImsStore.ReadWarehouseTransferFile(path, id);
                WarehouseTransfer match;
                if (posted.TryGetValue(id, out match)) {
                    // Both sides use the same state label, so only the data fields decide the
                    // match.
                    if (!TransferValues(match, "posted").SequenceEqual(
                        TransferValues(t, "posted"))) throw new InvalidDataException(id);
                } else yield return TransferValues(t, "prepared");
            }
            foreach (var p in posted.OrderBy(p => p.Key, StringComparer.Ordinal))
                yield return TransferValues(p.Value, "posted");
        }

        private static string[] TransferValues(WarehouseTransfer t, string state) {
            return new[] {t.Id, state, t.Time,
                t.ItemId.ToString(IC), t.From, t.To, Q(t.Quantity), Q(t.Cost),
                t.Actor, t.Note};
        }

        /// <summary>
        /// Writes up to 28 fractional digits, decimal's maximum scale, without trailing zeros or
        /// group separators. For example, 2.500m becomes "2.5", 3.000m becomes "3" and -0.250m
        /// becomes "-0.25".
        /// </summary>
        private static string Q(decimal amount) {
            return amount.ToString("0.############################", IC);
        }

        /// <summary>
        /// When specific is non-null, only that one order file is read. Any view name other than
        /// "orders" or "events" produces line rows.
        /// </summary>
        private static IEnumerable<string[]> FutureOrders(
            string workspace, string specific, string view) {
            foreach (string path in Files(workspace, "future-orders", ".json",
                orderId, specific)) {
                // A throwing UTF-8 decoder rejects invalid byte sequences instead of replacing
                // them. The file read is capped at 2 MiB.
                string text = new UTF8Encoding(false, true).GetString(
                    SupplierDeskStore.ReadBounded(path, 2 * 1024 * 1024));
                FutureOrderRecord r = FutureOrderCodec.Decode(text);
                // The decoded request id must equal the file name, so a renamed or copied file is
                // refused.
                if (r.RequestId != Path.GetFileNameWithoutExtension(path))
                    throw new InvalidDataException("Future order identity does not match its file.");
                if (view == "orders") {
                    yield return new[] {r.RequestId, r.SourceDocumentNo, r.SourceDocumentDate,
                        r.Revision.ToString(IC), r.Status, r.CustomerId.ToString(IC), r.Company,
                        r.Address, r.WarehouseId, r.Currency, r.CreatedUtc, r.UpdatedUtc,
                        r.CreatedBy, r.CancelledUtc, r.CancelReason};
                } else if (view == "events") {
                    foreach (string e in r.Events)
                        yield return new[] {r.RequestId, e};
                } else {
                    foreach (FutureOrderLine l in r.Lines)
                        yield return new[] {r.RequestId, l.SourceLineId, l.Brand, l.Reference,
                            l.Description, l.Unit, Q(l.Requested), Q(l.Cancelled)};
                }
            }
        }

        private static IEnumerable<string[]> Stocktakes(
            string workspace, string specific, bool detail) {
            foreach (string path in Files(workspace, "stocktake", ".json",
                countId, specific)) {
                // The workspace marker is reread for each file. Its trimmed text must be a
                // "D"-format GUID and must match the payload's workspaceId.
                Dictionary<string, object> root = LocalSavedRecords.Json(path);
                Dictionary<string, object> s = SupplierDeskJson.Obj(root, "payload");
                string prefix = Path.GetFileNameWithoutExtension(path);
                string marker = Path.Combine(workspace, "inventory-workspace.id");
                LocalRecordsReader.CheckPath(marker);
                var encoding = new UTF8Encoding(false, true);
                Guid workspaceId;
                if (!Guid.TryParseExact(encoding.GetString(SupplierDeskStore.ReadBounded(marker, 128)).Trim(),
                        "D", out workspaceId)
                    || StocktakeSessions.Text(root, "requestId") != prefix
                    || StocktakeSessions.Text(s, "workspaceId") != workspaceId.ToString("D")
                    || StocktakeSessions.Text(s, "baselineHash") != StocktakeSessions.BaselineHash(s))
                    throw new InvalidDataException(prefix);
                List<object> lines = SupplierDeskJson.Arr(s, "lines");
                // A session with 0 lines or with 1001 lines is rejected.
                if (lines.Count < 1 || lines.Count > 1000) throw new InvalidDataException(prefix);
                // All rows are built before anything is yielded, so a bad line fails the whole
                // file before any of its rows are emitted.
                var rows = new List<string[]>();
                var ids = new HashSet<int>();
                foreach (object o in lines) {
                    Dictionary<string, object> l = SupplierDeskJson.Obj(o);
                    string id = StocktakeSessions.Text(l, "id");
                    int lineId;
                    // NumberStyles.None rejects signs and spaces but accepts leading zeros. "007"
                    // parses to 7, so "7" and "007" in one session collide in ids and throw.
                    if (!int.TryParse(id, NumberStyles.None, IC, out lineId) || lineId <= 0
                        || !ids.Add(lineId)
                        || StocktakeSessions.Text(l, "barcode")
                            != InventoryBarcode.RecordedValue(workspaceId.ToString("D"), lineId)
                        || StocktakeSessions.Text(l, "baselineMarker").Length != 64)
                        throw new InvalidDataException(prefix);
                    decimal expected = StocktakeSessions.Expected(l);
                    rows.Add(new[] {prefix, id,
                        StocktakeSessions.Text(l, "brand"),
                        StocktakeSessions.Text(l, "reference"),
                        StocktakeSessions.Text(l, "description"),
                        StocktakeSessions.Text(l, "bin"), Q(expected)});
                }
                // When detail is false, the session still goes through all the line checks above,
                // but only one summary row is emitted.
                if (!detail) yield return new[] {prefix,
                    StocktakeSessions.Text(s, "title"),
                    StocktakeSessions.Text(s, "warehouseId"),
                    StocktakeSessions.Text(s, "warehouseName"),
                    StocktakeSessions.Text(s, "expiresAt")};
                else foreach (string[] row in rows) yield return row;
            }
        }

        /// <summary>
        /// Only payments.tsv rows with at least 14 fields whose r[13] is "currency-v1" are
        /// reported. Other rows are skipped silently, while invalid tagged rows throw.
        /// </summary>
        private static IEnumerable<string[]> PaymentCurrencies(
            LocalRecordsReader reader, string workspace) {
            LocalRecordsReader.Section s = reader.Sections
                .Single(x => x.FileName == "payments.tsv");
            foreach (string[] r in reader.Rows(s, "", false)) {
                if (r.Length <= 13 || r[13] != "currency-v1") continue;
                int seq;
                decimal amount;
                // The comma is turned into a dot before parsing, so "12,50" reads as 12.50. Only a
                // leading sign and a decimal point are allowed, so "1.234,50" fails.
                if (!int.TryParse(r[0], NumberStyles.None, IC, out seq)
                    || seq < 1
                    || !decimal.TryParse(r[7].Replace(',', '.'),
                        NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                        IC, out amount))
                    throw new InvalidDataException("payments.tsv");
                // The sidecar is named after the sequence number. For example, seq 42 maps to
                // currency-payments/42.xml. ReadSnapshot receives the whole row joined by tabs.
                string sidecar = Path.Combine(workspace, "currency-payments",
                    seq.ToString(IC) + ".xml");
                LocalRecordsReader.CheckPath(sidecar);
                CurrencyPaymentSnapshot c = CurrencyPayments.ReadSnapshot(sidecar, seq,
                    string.Join("\t", r));
                var rate = new CurrencyRate {
                    Currency = c.Currency, BaseCurrency = c.BaseCurrency, Rate = c.FxRate,
                    Date = c.FxDate, Source = c.FxSource};
                CurrencyLedger.ValidateRate(rate, r[4]);
                // The converted amount must equal the stored base amount exactly, with no
                // tolerance, and must be positive.
                if (c.BaseAmount <= 0m || rate.Convert(amount) != c.BaseAmount)
                    throw new InvalidDataException("payments.tsv");
                // A missing FX date or source is written as an empty string.
                yield return new[] {r[0], r[4], r[5], r[7], c.Currency,
                    Q(c.BaseAmount), c.BaseCurrency, Q(c.FxRate),
                    c.FxDate ?? "", c.FxSource ?? ""};
            }
        }
    }
}
