/*
 * Records a stock transfer between two warehouses in two steps: the transfer's details are first
 * saved to their own XML file, then a matching outbound XOUT row and inbound XIN row are added to
 * the moves.tsv journal. TransferWarehouse drives the flow, SaveTransfer writes the record, and
 * AppendWarehouseTransferAtomic rebuilds the journal in a temp file before swapping it in. When a
 * saved record for the id already exists, its cost, time and actor are reused, so a repeated call
 * yields the same rows or only verifies rows already posted. The in-memory Moves list is reloaded
 * from disk before and after the journal write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace ValroLor
{
    public partial class ImsStore
    {
        /// <summary>
        /// Rejects the file with InvalidDataException unless the root is a version 1 transfer
        /// element whose id equals the requested id, the item is an integer, the quantity is above
        /// zero and the cost is zero or more; from and to go through WarehouseId as
        /// TransferWarehouse's arguments do.
        /// </summary>
        internal static WarehouseTransfer ReadWarehouseTransferFile(string path, string id)
        {
            // With DTDs prohibited, no resolver and a 16000 character cap, loading fails on a DTD
            // or a larger file instead of expanding or fetching it.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16000 };
            var document = new XmlDocument { XmlResolver = null };
            using (var reader = XmlReader.Create(path, settings)) document.Load(reader);
            var e = document.DocumentElement;
            if (e == null || e.Name != "transfer" || e.GetAttribute("version") != "1" || e.GetAttribute("id") != id
                || !int.TryParse(e.GetAttribute("item"), out int itemId)
                || !decimal.TryParse(e.GetAttribute("quantity"), NumberStyles.Number, IC, out decimal quantity)
                || !decimal.TryParse(e.GetAttribute("cost"), NumberStyles.Number, IC, out decimal cost)
                || quantity <= 0m || cost < 0m) throw new InvalidDataException(WarehouseText.T("whErrTransfer"));
            return new WarehouseTransfer { Id = id, ItemId = itemId, From = WarehouseId(e.GetAttribute("from")), To = WarehouseId(e.GetAttribute("to")), Quantity = quantity, Cost = cost, Note = e.GetAttribute("note"), Time = e.GetAttribute("time"), Actor = e.GetAttribute("actor") };
        }

        /// <summary>
        /// The record is written to a uniquely named temp file and then swapped in by File.Replace,
        /// keeping the old file as .bak, or by a move when none exists; the finally block deletes
        /// the temp file only if the swap did not happen.
        /// </summary>
        private void SaveTransfer(WarehouseTransfer transfer)
        {
            string path = TransferPath(transfer.Id);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // CloseOutput is false so the stream stays open after the writer is disposed,
                    // letting Flush(true) push the bytes to disk before the rename.
                    var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, CloseOutput = false };
                    using (var writer = XmlWriter.Create(stream, settings))
                    {
                        writer.WriteStartElement("transfer");
                        writer.WriteAttributeString("version", "1");
                        writer.WriteAttributeString("id", transfer.Id);
                        writer.WriteAttributeString("item", transfer.ItemId.ToString(IC));
                        writer.WriteAttributeString("quantity", D(transfer.Quantity));
                        writer.WriteAttributeString("cost", D(transfer.Cost));
                        writer.WriteAttributeString("from", transfer.From);
                        writer.WriteAttributeString("to", transfer.To);
                        writer.WriteAttributeString("note", transfer.Note);
                        writer.WriteAttributeString("time", transfer.Time);
                        writer.WriteAttributeString("actor", transfer.Actor);
                        writer.WriteEndElement();
                    }
                    stream.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Returns 2 after posting the XOUT and XIN rows, or 0 when rows for this transfer id
        /// already exist and match the request, so repeating an id does not post twice.
        /// </summary>
        public int TransferWarehouse(string transferId, int itemId, decimal quantity, string fromId, string toId, string note)
        {
            PlanAccess.Require("warehouses"); EmployeeAccess.Require("warehouses.write"); Guard();
            // The id must be WTR- plus exactly 32 lowercase hex digits, the shape of a Guid
            // formatted with "N"; null becomes empty and fails.
            if (!Regex.IsMatch(transferId ?? "", "^WTR-[a-f0-9]{32}$")) throw new ArgumentException(WarehouseText.T("whErrTransfer"));
            fromId = WarehouseId(fromId); toId = WarehouseId(toId); note = (note ?? "").Trim();
            if (!Items.ContainsKey(itemId) || quantity <= 0m || fromId == toId || note.Length > 500 || note.Any(char.IsControl)) throw new ArgumentException(WarehouseText.T("whErrTransfer"));
            EnsureFree("moves.tsv");
            // The journal is reread and Moves rebuilt so the duplicate check, next id and stock
            // figure below use what is on disk now.
            var journal = ReadWarehouseJournal(); Moves.Clear(); Moves.AddRange(journal); Recompute();
            var transfer = ReadTransfer(transferId);
            // A saved record for this id must match item, quantity, warehouses and note; reusing
            // an id with different values is a conflict.
            if (transfer != null && (transfer.ItemId != itemId || transfer.Quantity != quantity || transfer.From != fromId || transfer.To != toId || transfer.Note != note))
                throw new InvalidOperationException(WarehouseText.T("whErrConflict"));
            var existing = journal.Where(m => m.Doc == transferId).ToList();
            if (existing.Count > 0)
            {
                var outbound = existing.FirstOrDefault(m => m.Type == "XOUT" && m.ItemId == itemId && m.WarehouseId == fromId && m.Qty == -quantity && m.Note == note);
                var inbound = existing.FirstOrDefault(m => m.Type == "XIN" && m.ItemId == itemId && m.WarehouseId == toId && m.Qty == quantity && m.Note == note);
                // Exactly the mirrored pair must exist, e.g. quantity 5 from A to B means XOUT -5
                // at A and XIN +5 at B, with equal unit cost and time that also match any saved
                // record; anything else throws InvalidDataException.
                if (existing.Count != 2 || outbound == null || inbound == null || outbound.UnitCost != inbound.UnitCost || outbound.Time != inbound.Time || (transfer != null && (outbound.UnitCost != transfer.Cost || outbound.Time != transfer.Time))) throw new InvalidDataException(WarehouseText.T("whErrConflict"));
                return 0;
            }
            if (!Warehouses().Any(w => w.Id == fromId)) throw new InvalidOperationException(WarehouseText.T("whErrInactive"));
            CheckWarehouseWrite(toId);
            if (WarehouseQuantity(itemId, fromId) < quantity) throw new InvalidOperationException(WarehouseText.T("whErrStock"));
            // Without a saved record, the item's current average cost, the time and the actor are
            // fixed now and saved before any journal write.
            if (transfer == null)
            {
                transfer = new WarehouseTransfer { Id = transferId, ItemId = itemId, From = fromId, To = toId, Quantity = quantity, Cost = Items[itemId].AvgCost, Note = note, Time = Now(), Actor = EmployeeAccess.CurrentActor };
                SaveTransfer(transfer);
            }
            if (WarehouseCheckpoint != null) WarehouseCheckpoint("prepared");
            // Ids continue after the highest existing one, e.g. max 41 gives XOUT 42 and XIN 43;
            // checked arithmetic throws on overflow rather than wrapping.
            int id = journal.Count == 0 ? 1 : checked(journal.Max(m => m.Id) + 1);
            var outMove = NewMove(id, itemId, "XOUT", -quantity, transfer.Cost, 0m, transferId, "", note, fromId);
            var inMove = NewMove(checked(id + 1), itemId, "XIN", quantity, transfer.Cost, 0m, transferId, "", note, toId);
            // Time and user come from the record so a retried posting carries the values the pair
            // check above compares.
            outMove.Time = inMove.Time = transfer.Time; outMove.User = inMove.User = transfer.Actor;
            AppendWarehouseTransferAtomic(new[] { outMove, inMove });
            if (WarehouseCheckpoint != null) WarehouseCheckpoint("posted");
            TryAudit("warehouse-transfer", transferId, fromId + " -> " + toId + " | " + itemId + " | " + D(quantity));
            return 2;
        }

        private void AppendWarehouseTransferAtomic(ImsMove[] add)
        {
            string path = P("moves.tsv");
            string temp = path + ".warehouse-" + Guid.NewGuid().ToString("N") + ".tmp";
            long copied = -1;
            try
            {
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // A fresh header is written and the old header line is skipped below, so the
                    // result has exactly one header.
                    byte[] header = Encoding.UTF8.GetBytes("id\ttime\titem_id\ttype\tqty\tunit_cost\tunit_price\tdoc\tparty\tuser\tnote\twarehouse_id\r\n");
                    output.Write(header, 0, header.Length);
                    if (File.Exists(path))
                    {
                        // FileShare.None keeps other writers out during the copy, and copied
                        // stores the length seen for the check at commit.
                        using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                            // Bytes up to and including the first LF, the old header, are
                            // discarded before the rest is copied.
                            int first; do { first = input.ReadByte(); } while (first >= 0 && first != 10); input.CopyTo(output); copied = input.Length;
                            // If the journal does not end with LF, a CRLF is added so the first
                            // new row does not join the last old one.
                            if (input.Length > 0) { input.Seek(-1, SeekOrigin.End); if (input.ReadByte() != 10) { output.WriteByte(13); output.WriteByte(10); } }
                        }
                    }
                    byte[] rows = Encoding.UTF8.GetBytes(string.Join("\r\n", add.Select(MoveRow).ToArray()) + "\r\n");
                    output.Write(rows, 0, rows.Length); output.Flush(true);
                }
                // Permissions and write access to the destination warehouse, add[1] being the XIN
                // row, are checked again after the copy and just before the commit.
                PlanAccess.Require("warehouses"); EmployeeAccess.Require("warehouses.write"); CheckWarehouseWrite(add[1].WarehouseId);
                // The live journal is held against writers during the replace, which is refused
                // if another writer changed its length after the copy.
                if (File.Exists(path)) using (var held = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete)) { if (held.Length != copied) throw new IOException(L.F("imsErrFileBusy", "moves.tsv")); File.Replace(temp, path, path + ".bak", true); } else File.Move(temp, path);
                // Moves is reloaded after success, and the catch does the same after any failure,
                // so memory matches the journal on disk before the error is rethrown.
                Moves.Clear(); Moves.AddRange(ReadWarehouseJournal()); Recompute();
            }
            catch { try { Moves.Clear(); Moves.AddRange(ReadWarehouseJournal()); Recompute(); } catch {} throw; }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
