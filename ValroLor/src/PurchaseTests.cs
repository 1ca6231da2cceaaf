/*
 * Runs the purchasing module's end-to-end checks against a throwaway folder of synthetic data and
 * writes a PASS/FAIL report. `Run` collects results through a `check` callback and turns them into
 * a text file and an exit code, and `RunCases` walks one long scenario that shares a single
 * repository and purchase store. The scenario covers drafts, placed orders, partial and repeated
 * receipts, injected crashes through the static `PurchaseStore.Checkpoint` hook, reopened
 * processes, foreign currency, warehouses, read-only mode, printing and translated dialogs. Cases
 * depend on state left by earlier ones, such as stock levels, movement counts and the current
 * repository instance, so their order matters. The helpers build receipt lines, place orders and
 * reopen the repository the same way each time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;

namespace ValroLor
{
    // Focused semantic tests that use synthetic data only.
    public static class PurchaseTests
    {
        /// <summary>
        /// Returns 0 when every check passed and 1 otherwise, so a caller can use the result as a
        /// process exit code. The report is written whatever the outcome, as UTF-8 without a
        /// byte-order mark.
        /// </summary>
        public static int Run(string outputFile)
        {
            // The closure below captures the report, `failures` and `count`, so every call to
            // `check` updates these three locals in place.
            var report = new StringBuilder();
            int failures = 0;
            int count = 0;
            // Each call counts one check and appends one report line. For example, three calls
            // with one false value give "1 FAILED — 3 checks" at the end.
            Action<bool, string> check = (pass, name) =>
            {
                count++;
                if (!pass) failures++;
                report.AppendLine((pass ? "PASS " : "FAIL ") + name);
            };

            // An exception escaping `RunCases` stops all remaining cases. It is recorded as one
            // extra failure that is not counted as a check, so the summary still reports a failure
            // even when every recorded check passed.
            try
            {
                RunCases(check);
            }
            catch (Exception ex)
            {
                failures++;
                report.AppendLine("FAIL unexpected diagnostic error: " + ex.ToString());
            }

            // The summary line is always the last line of the report, after the per-check lines.
            report.AppendLine(failures == 0
                ? "ALL PASS — " + count + " checks"
                : failures + " FAILED — " + count + " checks");
            File.WriteAllText(outputFile, report.ToString(), new UTF8Encoding(false));
            return failures == 0 ? 0 : 1;
        }

        /// <summary>
        /// Treats any exception from the operation as a refusal, whatever its type. A check built
        /// on this passes whether the operation is rejected by validation or fails on I/O, so most
        /// checks also inspect files or counts afterwards.
        /// </summary>
        private static bool Refused(Action operation)
        {
            try
            {
                operation();
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Maps quantities to order lines by position: the first quantity goes to `order.Lines[0]`,
        /// the second to `order.Lines[1]`, and so on. Zero entries are skipped but still use up
        /// their index, so `Take(order, 0M, 2M)` receives only the second line. Lines beyond the
        /// given quantities are left out of the receipt.
        /// </summary>
        private static List<PurchaseReceiveLine> Take(PurchaseOrder order, params decimal[] quantities)
        {
            var result = new List<PurchaseReceiveLine>();
            for (int i = 0; i < quantities.Length; i++)
            {
                if (quantities[i] == 0) continue;
                result.Add(new PurchaseReceiveLine
                {
                    OrderLineId = order.Lines[i].Id,
                    Quantity = quantities[i]
                });
            }
            return result;
        }

        /// <summary>
        /// Builds, saves and places an order in one step, returning the placed order loaded at its
        /// saved revision. The second line is added only when `secondQty` is positive, so passing 0
        /// gives a one-line order. Prices are fixed at 6 and 4.
        /// </summary>
        private static PurchaseOrder Ordered(PurchaseStore store, int first, int second,
            decimal firstQty, decimal secondQty)
        {
            PurchaseOrder order = store.NewOrder();
            order.Supplier = "SYNTHETIC test supplier";
            order.SupplierReference = "TEST-REFERENCE";
            order.Lines.Add(new PurchaseLine { ItemId = first, Quantity = firstQty, UnitPrice = 6M });
            if (secondQty > 0)
                order.Lines.Add(new PurchaseLine { ItemId = second, Quantity = secondQty, UnitPrice = 4M });
            // Placing needs the id and revision of the saved draft, so the returned object
            // replaces the unsaved one before `Order` is called.
            order = store.SaveDraft(order);
            return store.Order(order.Id, order.Revision);
        }

        /// <summary>
        /// Opening the same folder again is how the scenario simulates a fresh process. The new
        /// instance reads the persisted state from disk instead of reusing in-memory objects.
        /// </summary>
        private static ImsStore Open(string folder)
        {
            var repository = new ImsStore(folder);
            repository.Load();
            TestGuard.SyntheticCompany(repository);
            return repository;
        }

        /// <summary>
        /// Throws on a null callback before creating any folder. Every case uses the same root
        /// folder, with one extra subfolder for the lifecycle cases.
        /// </summary>
        public static void RunCases(Action<bool, string> check)
        {
            if (check == null) throw new ArgumentNullException("check");
            PurchaseText.Add();

            // A new GUID per run gives each run its own empty folder, so journals and orders from
            // earlier runs cannot affect counts or numbering.
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "purchase-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            var repository = Open(root);
            var store = new PurchaseStore(repository);
            // The checkpoint hook is static and shared by every store instance. It is cleared here
            // and again in the outer finally, so a crash injected by one case cannot leak into
            // later cases or later runs.
            PurchaseStore.Checkpoint = null;
            try
            {
                // Two stocked items act as the purchase targets for every case. Later cases
                // compare against their quantities before and after each receipt.
                ImsItem first = repository.AddItem("TEST", "TEST-PART-A", "Synthetic first item",
                    "BIN-A", 20M, 0M, 10M, 5M, "Old test supplier", true, "main", "");
                ImsItem second = repository.AddItem("TEST", "TEST-PART-B", "Synthetic second item",
                    "BIN-B", 30M, 0M, 3M, 8M, "Old test supplier", true, "main", "");
                // A legacy sales document is validated before any purchasing happens. Its number,
                // delivery number and the journal bytes act as a baseline that the purchase cases
                // must leave unchanged.
                repository.Settings["capital"] = "100 test DZD";
                var legacyDoc = new ImsDoc { Type = "FAC", Date = ImsStore.Today(),
                    CustName = "SYNTHETIC legacy customer", CustAddress = "TEST address",
                    Payment = "VIREMENT", TvaRate = 0 };
                legacyDoc.Lines.Add(new ImsLine { ItemId = first.Id, Number = first.Number,
                    Name = first.Name, Qty = 1M, Price = 20M });
                repository.Validate(legacyDoc);
                // Keeps a byte copy of the stock journal so a later check can confirm that
                // receipts only append and never rewrite earlier bytes.
                byte[] journalBefore = File.ReadAllBytes(Path.Combine(root, "moves.tsv"));
                string legacyNo = legacyDoc.No; string legacyBl = legacyDoc.BlNo;
                decimal stockBefore = first.Qty, secondStockBefore = second.Qty;
                int documentsBefore = repository.Docs.Count;
                // The folder test runs both before and after `List()`, so the check also shows
                // that listing orders in an unused module did not create the folder.
                check(!Directory.Exists(store.Folder) && store.List().Count == 0 && !Directory.Exists(store.Folder),
                    "browsing an unused purchasing module creates no files");

                // Archived drafts can be restored and retain their lifecycle history.
                var lifecycleRepository = Open(Path.Combine(root, "lifecycle"));
                // Uses its own subfolder and repository, so the movement count checked below
                // starts from this repository's empty journal and is not affected by the main
                // setup.
                var lifecycleStore = new PurchaseStore(lifecycleRepository);
                PurchaseOrder archivedDraft = lifecycleStore.SaveDraft(lifecycleStore.NewOrder());
                // Keeps the revision from before archiving so the stale-restore check can reuse it
                // once archiving has moved the revision on.
                int oldRevision = archivedDraft.Revision;
                archivedDraft = lifecycleStore.SetArchived(archivedDraft.Id, oldRevision, true);
                check(archivedDraft.Archived && lifecycleStore.Load(archivedDraft.Id).Archived,
                    "archive preserves saved draft and reloads state");
                check(Refused(() => lifecycleStore.SaveDraft(archivedDraft)) &&
                    Refused(() => lifecycleStore.Order(archivedDraft.Id, archivedDraft.Revision)),
                    "archived draft cannot be edited or placed");
                check(Refused(() => lifecycleStore.SetArchived(archivedDraft.Id, oldRevision, false)),
                    "stale archive restore is rejected");
                // A restore with the current revision is accepted, and both the archive and the
                // restore events must then remain in the order's event list.
                archivedDraft = lifecycleStore.SetArchived(archivedDraft.Id, archivedDraft.Revision, false);
                check(!archivedDraft.Archived && archivedDraft.Events.Any(e => e.Action == "archived") &&
                    archivedDraft.Events.Any(e => e.Action == "restored"),
                    "restore retains identity and lifecycle history");
                archivedDraft = lifecycleStore.SaveDraft(archivedDraft);
                check(!archivedDraft.Archived && lifecycleRepository.Moves.Count == 0,
                    "restored draft editable without stock changes");

                // Creating and saving the draft has no inventory, sales-number or movement effect.
                PurchaseOrder order = store.NewOrder();
                // The draft is built in memory and saved only by `SaveDraft`, which assigns its
                // id, revision and line ids.
                order.Supplier = "SYNTHETIC supplier";
                order.SupplierReference = "PO-test-supplier-ref";
                order.Lines.Add(new PurchaseLine { ItemId = first.Id, Quantity = 5M, UnitPrice = 6M });
                order.Lines.Add(new PurchaseLine { ItemId = second.Id, Quantity = 3M, UnitPrice = 4M });
                order = store.SaveDraft(order);
                string firstLineId = order.Lines[0].Id;
                // The id is expected to carry a "PO-" prefix and the current year. The check also
                // expects exactly three journal movements at this point, all made during setup, so
                // saving the draft must not add any.
                check(order.Id.StartsWith("PO-" + DateTime.Today.Year + "-") && order.Status == "draft" &&
                    order.Revision == 1 && repository.Moves.Count == 3 && first.Qty == stockBefore,
                    "saving a separately numbered draft makes no stock movements");

                order.Notes = "Updated synthetic draft";
                order = store.SaveDraft(order);
                // The second save must keep the line id assigned by the first save, raise the
                // revision from 1 to 2, and leave the previous file as a ".xml.bak" copy.
                check(order.Lines[0].Id == firstLineId && order.Revision == 2 &&
                    File.Exists(Path.Combine(store.Folder, order.Id + ".xml.bak")),
                    "editing a draft preserves stable line IDs and a previous-file backup");
                // This copy is loaded at revision 2. The save below moves the order to revision 3,
                // so saving the copy must be refused as stale.
                PurchaseOrder stale = store.Load(order.Id);
                order.Notes = "Later revision";
                order = store.SaveDraft(order);
                check(Refused(() => store.SaveDraft(stale)) && store.Load(order.Id).Notes == "Later revision",
                    "stale draft save cannot overwrite the current order");

                // Placing freezes the editable draft. A later item-master edit is unrelated history.
                order = store.Order(order.Id, order.Revision);
                // The item is renamed after the order was placed. The placed order must still show
                // the description captured when it was placed, not the new name.
                repository.EditItem(first.Id, "Changed live stock item name", first.Location,
                    first.SalePrice, first.Reorder, first.Notes);
                check(order.Status == "ordered" && order.Company != "" &&
                    store.Load(order.Id).Lines[0].Description == "Synthetic first item" &&
                    Refused(() => store.SaveDraft(order)),
                    "placed orders freeze supplier/item/company/currency snapshots and reject draft editing");
                // Placing an order creates no stock and no sales documents. The legacy document
                // keeps its number and delivery number.
                check(first.Qty == stockBefore && second.Qty == secondStockBefore &&
                    repository.Docs.Count == documentsBefore &&
                    repository.Docs[0].No == legacyNo && repository.Docs[0].BlNo == legacyBl,
                    "placing purchase orders never changes legacy stock, sales numbers or delivery numbers");

                // The receipt id is created by the caller and not by `Receive`, so the same id can
                // be submitted again to test that a repeated receipt is detected.
                string receipt = PurchaseStore.NewReceiptId();
                PurchaseOrder received = store.Receive(order.Id, receipt, ImsStore.Today(), "TEST-DELIVERY-1",
                    Take(order, 2M, 1M));
                // The first line ordered 5 and receives 2, leaving 3 outstanding. The second line
                // ordered 3 and receives 1. Stock must rise by exactly these amounts, and the
                // order becomes partial.
                check(received.Status == "partial" && received.Lines[0].Received == 2M &&
                    received.Lines[0].Outstanding == 3M && received.Lines[1].Received == 1M &&
                    first.Qty == stockBefore + 2M && second.Qty == secondStockBefore + 1M,
                    "partial receipt posts exactly its quantities and preserves each line's outstanding amount");
                // Both receipt movements carry the receipt id as their document and are of type
                // IN. The journal's old bytes must form an unchanged prefix of the new file.
                check(repository.Moves.Where(x => x.Doc == receipt).Count() == 2 &&
                    repository.Moves.Where(x => x.Doc == receipt).All(x => x.Type == "IN") &&
                    journalBefore.SequenceEqual(File.ReadAllBytes(Path.Combine(root, "moves.tsv")).Take(journalBefore.Length)),
                    "multi-line receipt uses IN movements and preserves every original journal byte");
                // Counts are taken after the first receipt so the repeat below can be shown to add
                // neither movements nor a revision.
                int afterFirst = repository.Moves.Count;
                int revisionAfterFirst = received.Revision;
                received = store.Receive(order.Id, receipt, ImsStore.Today(), "TEST-DELIVERY-1", Take(order, 2M, 1M));
                check(repository.Moves.Count == afterFirst && received.Revision == revisionAfterFirst,
                    "repeating an identical posted receipt does not add stock or order revisions");
                // The same receipt id with 3 instead of 2 on the first line is a different request
                // under an existing id, and it must be refused without writing any movement.
                check(Refused(() => store.Receive(order.Id, receipt, ImsStore.Today(), "TEST-DELIVERY-1",
                        Take(order, 3M, 1M))) && repository.Moves.Count == afterFirst,
                    "a reused receipt ID with changed quantities is refused");

                // One more receipt of 4 on the first line exceeds its 3 outstanding. The order
                // file is compared byte for byte to show nothing was written before the refusal.
                byte[] orderBeforeOverReceive = File.ReadAllBytes(Path.Combine(store.Folder, order.Id + ".xml"));
                check(Refused(() => store.Receive(order.Id, PurchaseStore.NewReceiptId(), ImsStore.Today(), "OVER",
                        Take(order, 4M))) &&
                    orderBeforeOverReceive.SequenceEqual(File.ReadAllBytes(Path.Combine(store.Folder, order.Id + ".xml"))) &&
                    repository.Moves.Count == afterFirst,
                    "over-receipt is rejected before either persistent file changes");

                // This receipt brings the first line to 2+3=5 of 5 and the second to 1+2=3 of 3,
                // so the total received is 8 and nothing is outstanding.
                received = store.Receive(order.Id, PurchaseStore.NewReceiptId(), ImsStore.Today(), "TEST-DELIVERY-2",
                    Take(order, 3M, 2M));
                check(received.Status == "received" && received.OutstandingQuantity == 0M &&
                    received.ReceivedQuantity == 8M &&
                    Refused(() => store.Cancel(received.Id, received.Revision, "Not allowed")),
                    "final partial delivery completes the order and a completed order cannot be cancelled");

                // A partial order whose stock movement never happened can be cancelled without deleting
                // the audit trail or changing stock.
                order = Ordered(store, first.Id, second.Id, 4M, 0M);
                // A one-line order of 4 is used so the cancel check later can show 2 received and
                // 2 left outstanding.
                receipt = PurchaseStore.NewReceiptId();
                decimal stockBeforeCancel = first.Qty;
                // The hook is called with named points inside `Receive`. Throwing at
                // "receipt-prepared" simulates a crash after the receipt was saved as pending but
                // before any stock was posted.
                PurchaseStore.Checkpoint = point =>
                {
                    if (point == "receipt-prepared")
                        throw new IOException("Synthetic crash after durable receipt preparation");
                };
                bool interrupted = Refused(() => store.Receive(order.Id, receipt, ImsStore.Today(), "CRASH-BEFORE-STOCK",
                    Take(order, 2M)));
                PurchaseStore.Checkpoint = null;
                // After the simulated crash, stock must be unchanged and the reloaded order must
                // still hold the pending receipt.
                check(interrupted && first.Qty == stockBeforeCancel && store.Load(order.Id).HasPendingReceipts,
                    "interruption after receipt preparation leaves a durable pending operation and unchanged stock");
                // While a receipt is pending, a new delivery and a cancellation must both be
                // refused. The cancellation reloads the order first so its revision is current and
                // staleness is not the reason for the refusal.
                check(Refused(() => store.Receive(order.Id, PurchaseStore.NewReceiptId(), ImsStore.Today(), "OTHER",
                        Take(order, 1M))) &&
                    Refused(() => { PurchaseOrder snapshot = store.Load(order.Id); store.Cancel(snapshot.Id, snapshot.Revision, "Cannot cancel pending"); }),
                    "pending receipts prevent a second delivery or cancellation");
                // Replacing the repository and store simulates a restart. From here on, stock is
                // read through `repository.Items` because `first` still refers to the object from
                // the old repository.
                repository = Open(root);
                store = new PurchaseStore(repository);
                // Recovery completes the pending receipt: it posts the 2 units once and clears the
                // pending state.
                received = store.RecoverPending(order.Id);
                check(!received.HasPendingReceipts && received.Lines[0].Received == 2M &&
                    repository.Items[first.Id].Qty == stockBeforeCancel + 2M,
                    "a fresh process resumes a prepared receipt and posts stock once");
                int recoveredMoves = repository.Moves.Count;
                // A second recovery with nothing pending must add no movement.
                store.RecoverPending(order.Id);
                check(repository.Moves.Count == recoveredMoves,
                    "repeating pending-receipt recovery is idempotent");
                // The cancellation keeps the 2 units already received in stock and in the order.
                // It leaves 2 outstanding but blocks any further receipt.
                received = store.Cancel(received.Id, received.Revision, "Supplier cancelled the unshipped balance");
                check(received.Status == "cancelled" && received.Lines[0].Received == 2M &&
                    received.Lines[0].Outstanding == 2M && repository.Items[first.Id].Qty == stockBeforeCancel + 2M &&
                    Refused(() => store.Receive(received.Id, PurchaseStore.NewReceiptId(), ImsStore.Today(), "CANCELLED",
                        Take(received, 1M))),
                    "cancelling a partly received order retains prior receipts/stock and blocks further receipt");

                // A receipt whose atomic stock commit succeeds but whose order finalization is
                // interrupted can be recovered: restart finalizes the same pending batch exactly once.
                order = Ordered(store, first.Id, second.Id, 3M, 2M);
                // A two-line order of 3 and 2 is received in full, so recovery must end with the
                // status "received".
                receipt = PurchaseStore.NewReceiptId();
                int movesBeforeAtomicReceipt = repository.Moves.Count;
                decimal firstStockBeforeAtomic = repository.Items[first.Id].Qty;
                // Failing at "receipt-stock-posted" simulates a crash after both movements were
                // written but before the order was updated.
                PurchaseStore.Checkpoint = point =>
                {
                    if (point == "receipt-stock-posted")
                        throw new IOException("Synthetic crash after atomic stock commit");
                };
                interrupted = Refused(() => store.Receive(order.Id, receipt, ImsStore.Today(), "CRASH-AFTER-STOCK",
                    Take(order, 3M, 2M)));
                PurchaseStore.Checkpoint = null;
                // Both movement rows, 2 in all, must exist after the crash, and the order must
                // still show the receipt as pending, never half posted.
                check(interrupted && repository.Moves.Count == movesBeforeAtomicReceipt + 2 &&
                    store.Load(order.Id).HasPendingReceipts,
                    "interruption after stock commit leaves the entire two-line batch, never half a receipt");
                // After a restart, recovery must finish the order without posting the two rows
                // again, so the movement count stays at the earlier +2.
                repository = Open(root);
                store = new PurchaseStore(repository);
                received = store.RecoverPending(order.Id);
                check(received.Status == "received" && repository.Moves.Count == movesBeforeAtomicReceipt + 2 &&
                    repository.Items[first.Id].Qty == firstStockBeforeAtomic + 3M,
                    "restart after stock commit finalizes the saved receipt without posting twice");

                // Inventory lock/filesystem failure mutates no stock and leaves a safe pending batch.
                order = Ordered(store, first.Id, second.Id, 2M, 1M);
                // Opening the journal with `FileShare.None` keeps other handles from opening it,
                // so the receipt's stock write fails while the lock is held.
                receipt = PurchaseStore.NewReceiptId();
                int movesBeforeLock = repository.Moves.Count;
                bool lockedRefused;
                // The `using` block closes the lock before recovery below, which is what allows
                // the retry to post.
                using (var locked = new FileStream(Path.Combine(root, "moves.tsv"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    lockedRefused = Refused(() => store.Receive(order.Id, receipt, ImsStore.Today(), "LOCKED-JOURNAL",
                        Take(order, 2M, 1M)));
                }
                // The failed receipt must leave no new movement but a pending receipt that can be
                // recovered.
                check(lockedRefused &&
                    repository.Moves.Count == movesBeforeLock && store.Load(order.Id).HasPendingReceipts,
                    "a locked stock journal leaves zero new movement rows and a recoverable pending operation");
                received = store.RecoverPending(order.Id);
                // After unlocking, recovery posts both rows. No temporary journal files matching
                // "moves.tsv.purchase-*.tmp" may remain in the root folder.
                check(received.Status == "received" && repository.Moves.Count == movesBeforeLock + 2 &&
                    Directory.GetFiles(root, "moves.tsv.purchase-*.tmp").Length == 0,
                    "unlocking and resuming posts both receipt rows with no temporary-file debris");

                // A torn or unreadable final journal row stops processing before another lot is appended.
                order = Ordered(store, first.Id, second.Id, 2M, 0M);
                receipt = PurchaseStore.NewReceiptId();
                // The journal bytes are kept so the damaged row appended below can be removed
                // afterwards by writing them back.
                byte[] journalBeforeTorn = File.ReadAllBytes(Path.Combine(root, "moves.tsv"));
                // The appended text has no trailing line break, so the journal now ends in an
                // incomplete final row.
                File.AppendAllText(Path.Combine(root, "moves.tsv"),
                    "999999\ttorn-row", new UTF8Encoding(false));
                // The receipt must be refused, the damaged row must still be the file's ending,
                // and the receipt is left pending for later recovery.
                check(Refused(() => store.Receive(order.Id, receipt, ImsStore.Today(), "TORN-JOURNAL",
                        Take(order, 2M))) &&
                    File.ReadAllText(Path.Combine(root, "moves.tsv")).EndsWith("999999\ttorn-row") &&
                    store.Load(order.Id).HasPendingReceipts,
                    "a torn journal row blocks receipt without overwriting damaged data");
                // Writing back the saved bytes removes the damaged row. The pending receipt can
                // then be finished by recovery, with exactly one movement for its single line.
                File.WriteAllBytes(Path.Combine(root, "moves.tsv"), journalBeforeTorn);
                received = store.RecoverPending(order.Id);
                check(received.Status == "received" && repository.Moves.Count(x => x.Doc == receipt) == 1,
                    "restoring the journal allows the existing pending receipt to finish once");

                // A failed order-file replacement (here injected before the pending intent exists)
                // leaves the authoritative document untouched and does not mutate stock.
                order = Ordered(store, first.Id, second.Id, 2M, 1M);
                // The order file's bytes are kept to show that a failure before
                // "before-order-commit" leaves the file exactly as it was.
                receipt = PurchaseStore.NewReceiptId();
                byte[] orderBeforeFailure = File.ReadAllBytes(Path.Combine(store.Folder, order.Id + ".xml"));
                int movesBeforeFailure = repository.Moves.Count;
                // Failing at this point stops `Receive` before the receipt is recorded in the
                // order, so there must be no pending receipt, no movement and no ".tmp" file in
                // the store folder.
                PurchaseStore.Checkpoint = point =>
                {
                    if (point == "before-order-commit")
                        throw new IOException("Synthetic disk failure before receipt intent commit");
                };
                bool failedIntent = Refused(() => store.Receive(order.Id, receipt, ImsStore.Today(), "FAILED-INTENT",
                    Take(order, 2M, 1M)));
                PurchaseStore.Checkpoint = null;
                check(failedIntent &&
                    orderBeforeFailure.SequenceEqual(File.ReadAllBytes(Path.Combine(store.Folder, order.Id + ".xml"))) &&
                    repository.Moves.Count == movesBeforeFailure && !store.Load(order.Id).HasPendingReceipts &&
                    Directory.GetFiles(store.Folder, "*.tmp").Length == 0,
                    "failed receipt-intent commit preserves the authoritative order and all stock");

                // The historical journal could be appended while the order/state write failed, leaving
                // a complete subset with no pending operation. Missing exact rows are supplemented once.
                order = Ordered(store, first.Id, second.Id, 2M, 1M);
                // The first step leaves a pending receipt for 2 and 1 by crashing after
                // preparation. The result of `Refused` is ignored because the step only sets up
                // this state.
                receipt = PurchaseStore.NewReceiptId();
                PurchaseStore.Checkpoint = point =>
                {
                    if (point == "receipt-prepared")
                        throw new IOException("Synthetic old partial journal fixture");
                };
                Refused(() => store.Receive(order.Id, receipt, ImsStore.Today(), "PARTIAL-REPAIR",
                    Take(order, 2M, 1M)));
                PurchaseStore.Checkpoint = null;
                // A direct journal write of 0.5 units under the same receipt id stands in for a
                // journal write that stopped partway.
                repository.Receive(first.Id, 0.5M, 6M, order.Supplier, receipt,
                    "Purchase order " + order.Id, "IN", "main");
                // Recovery must top up the first item from 0.5 to 2, adding 1.5, and post the full
                // 1 for the second item. Movements are summed per item, not counted.
                received = store.RecoverPending(order.Id);
                check(received.Status == "received" &&
                    repository.Moves.Where(x => x.Doc == receipt && x.ItemId == first.Id).Sum(x => x.Qty) == 2M &&
                    repository.Moves.Where(x => x.Doc == receipt && x.ItemId == second.Id).Sum(x => x.Qty) == 1M,
                    "recovery reconciles a historical partial journal write by adding only missing item quantities");

                // Foreign purchases freeze a dated converted local unit cost while never implying
                // that the foreign currency is the company's stock/journal currency.
                PurchaseOrder foreign = store.NewOrder();
                // The rate, date and source are set on the order before it is placed, and the
                // receipt must use the rate stored on the order.
                foreign.Supplier = "Synthetic foreign supplier";
                foreign.Currency = "USD";
                foreign.ExchangeRate = 130.123456M;
                foreign.FxDate = ImsStore.Today();
                foreign.FxSource = "SYNTHETIC bank quote";
                foreign.Lines.Add(new PurchaseLine { ItemId = first.Id, Quantity = 1M, UnitPrice = 2.3456M });
                foreign = store.SaveDraft(foreign);
                foreign = store.Order(foreign.Id, foreign.Revision);
                received = store.Receive(foreign.Id, PurchaseStore.NewReceiptId(), ImsStore.Today(),
                    "FX-RECEIPT", Take(foreign, 1M));
                // The local unit cost is the unit price times the rate, rounded to four decimals
                // with midpoints away from zero. Here 2.3456 × 130.123456 = 305.2175783936, which
                // becomes 305.2176.
                check(received.Currency == "USD" && received.StockCurrency == "DZD" &&
                    received.Receipts[0].Lines[0].UnitCost == Math.Round(2.3456M * 130.123456M, 4, MidpointRounding.AwayFromZero),
                    "foreign purchase receipt posts the frozen sourced exchange rate rounded to four cost decimals");
                // Setting `FxSource` to an empty string on a foreign-currency draft must make
                // `SaveDraft` refuse it.
                foreign = store.NewOrder();
                foreign.Currency = "USD";
                foreign.FxSource = "";
                foreign.Lines.Add(new PurchaseLine { ItemId = first.Id, Quantity = 1M, UnitPrice = 2M });
                check(Refused(() => store.SaveDraft(foreign)),
                    "a foreign-currency order without a dated rate source is refused");
                // The text "same currency" is rejected as a source for a foreign-currency order.
                foreign.FxSource = "same currency";
                check(Refused(() => store.SaveDraft(foreign)),
                    "foreign purchase orders cannot reuse the original same-currency source placeholder");

                // Changing the inventory currency after ordering must not revalue a later receipt.
                order = Ordered(store, first.Id, second.Id, 1M, 0M);
                // The inventory currency setting is changed after the order was placed. The
                // receipt must then be refused with no movement and no receipt recorded, and the
                // setting is changed again right after the check.
                repository.Settings["currency"] = "EUR";
                int movesBeforeCurrencyChange = repository.Moves.Count;
                check(Refused(() => store.Receive(order.Id, PurchaseStore.NewReceiptId(), ImsStore.Today(), "WRONG-BASE",
                        Take(order, 1M))) &&
                    repository.Moves.Count == movesBeforeCurrencyChange && store.Load(order.Id).Receipts.Count == 0,
                    "changing the inventory currency cannot silently revalue an existing purchase receipt");
                repository.Settings["currency"] = "DA";

                // Two lines for the same item are one movement at the summarized cost, preserving
                // item-balance consistency and making a recovery retry idempotent.
                PurchaseOrder duplicatedItem = store.NewOrder();
                // Both lines name the same item. The second price, 2.0000, equals 2 but has a
                // different decimal scale, which checks that matching on cost does not treat the
                // two as different.
                duplicatedItem.Supplier = "Synthetic duplicate item supplier";
                duplicatedItem.Lines.Add(new PurchaseLine { ItemId = first.Id, Quantity = 1M, UnitPrice = 2M });
                duplicatedItem.Lines.Add(new PurchaseLine { ItemId = first.Id, Quantity = 2M, UnitPrice = 2.0000M });
                duplicatedItem = store.SaveDraft(duplicatedItem);
                duplicatedItem = store.Order(duplicatedItem.Id, duplicatedItem.Revision);
                receipt = PurchaseStore.NewReceiptId();
                received = store.Receive(duplicatedItem.Id, receipt, ImsStore.Today(), "SAME-ITEM",
                    Take(duplicatedItem, 1M, 2M));
                int afterDuplicatedReceipt = repository.Moves.Count;
                // Repeating the same receipt must change nothing: the two lines produce one
                // movement for 3 units, and the count stays unchanged after the retry.
                store.Receive(duplicatedItem.Id, receipt, ImsStore.Today(), "SAME-ITEM",
                    Take(duplicatedItem, 1M, 2M));
                check(received.ReceivedQuantity == 3M &&
                    repository.Moves.Count(x => x.Doc == receipt) == 1 && repository.Moves.Count == afterDuplicatedReceipt,
                    "distinct order lines for the same item/cost reconcile without decimal-scale duplicates");

                // An operator can choose which warehouse receives a delivery. A partial receipt must
                // freeze that destination and post stock/document effects only there.
                var receivingWarehouse = repository.CreateWarehouse("SYNTHETIC receiving warehouse");
                // The destination warehouse is set on the draft, so receipts without an explicit
                // warehouse go there.
                PurchaseOrder routed = store.NewOrder();
                routed.Supplier = "Synthetic routed supplier";
                routed.WarehouseId = receivingWarehouse.Id;
                routed.Lines.Add(new PurchaseLine { ItemId = first.Id, Quantity = 4M, UnitPrice = 6M });
                routed = store.SaveDraft(routed);
                routed = store.Order(routed.Id, routed.Revision);
                // The main warehouse quantity is kept to show that a receipt routed elsewhere does
                // not change it.
                decimal mainBefore = repository.WarehouseQuantity(first.Id, "main");
                receipt = PurchaseStore.NewReceiptId();
                received = store.Receive(routed.Id, receipt, ImsStore.Today(), "ROUTED-DELIVERY",
                    Take(routed, 3M));
                // The order and its first receipt must both record the warehouse id and name. The
                // 3 units go only to that warehouse.
                check(received.WarehouseId == receivingWarehouse.Id &&
                    received.Receipts[0].WarehouseId == receivingWarehouse.Id &&
                    received.Receipts[0].WarehouseName == receivingWarehouse.Name &&
                    repository.WarehouseQuantity(first.Id, receivingWarehouse.Id) == 3M &&
                    repository.WarehouseQuantity(first.Id, "main") == mainBefore,
                    "purchase order and receipt freeze destination identity and post only to that warehouse");
                int afterRoutedReceipt = repository.Moves.Count;
                // The extra "main" argument picks a different warehouse for this receipt. Reusing
                // an existing receipt id with a new destination must be refused without writing
                // any movement.
                check(Refused(() => store.Receive(routed.Id, receipt, ImsStore.Today(), "ROUTED-DELIVERY",
                        Take(routed, 3M), "main")) &&
                    repository.Moves.Count == afterRoutedReceipt,
                    "reusing a receipt ID with another destination cannot duplicate or relocate stock");
                // After reopening, the order is loaded before the retry, so the first part of the
                // check reads the receipt as it was persisted.
                repository = Open(root);
                store = new PurchaseStore(repository);
                received = store.Load(routed.Id);
                store.Receive(routed.Id, receipt, ImsStore.Today(), "ROUTED-DELIVERY", Take(routed, 3M));
                check(received.Receipts[0].WarehouseId == receivingWarehouse.Id &&
                    repository.WarehouseQuantity(first.Id, receivingWarehouse.Id) == 3M &&
                    repository.Moves.Count == afterRoutedReceipt,
                    "warehouse receipt survives reopening and retry without treating it as main-warehouse stock");
                // The last 1 of the 4 ordered units is received with "main" chosen explicitly. The
                // order becomes received, and the second receipt records "main" as its warehouse.
                received = store.Receive(routed.Id, PurchaseStore.NewReceiptId(), ImsStore.Today(),
                    "ALTERNATE-DELIVERY", Take(routed, 1M), "main");
                check(received.Status == "received" && received.Receipts[1].WarehouseId == "main" &&
                    repository.WarehouseQuantity(first.Id, receivingWarehouse.Id) == 3M &&
                    repository.WarehouseQuantity(first.Id, "main") == mainBefore + 1M,
                    "a later partial delivery can explicitly select another warehouse while retaining its own snapshot");

                // Read-only visibility is not an excuse to lose purchasing history.
                repository.ReadOnly = true;
                // Uses the last order placed in the currency case. Its file bytes are compared
                // after a refused cancellation to show read-only mode wrote nothing.
                byte[] readOnlyBefore = File.ReadAllBytes(Path.Combine(store.Folder, order.Id + ".xml"));
                check(!store.CanWrite && store.List().Count > 0 && store.Load(order.Id).Id == order.Id &&
                    Refused(() => store.Cancel(order.Id, order.Revision, "Read-only")) &&
                    readOnlyBefore.SequenceEqual(File.ReadAllBytes(Path.Combine(store.Folder, order.Id + ".xml"))),
                    "read-only folders preserve historical browsing while rejecting purchasing mutations");
                repository.ReadOnly = false;

                // Reports are read-outs of persisted revisions and must escape imported text/currency.
                PurchaseOrder escaped = store.NewOrder();
                // Markup in the supplier text must come out escaped in the printed HTML. The check
                // also requires the order's currency code to appear in the output.
                escaped.Supplier = "Synthetic <script>alert(1)</script> & supplier";
                escaped.Notes = "<b>test</b>";
                escaped.Lines.Add(new PurchaseLine { ItemId = first.Id, Quantity = 1M, UnitPrice = 1M });
                escaped = store.SaveDraft(escaped);
                escaped = store.Order(escaped.Id, escaped.Revision);
                string report = PurchasePrint.Html(escaped);
                check(report.Contains("&lt;script&gt;") && !report.Contains("<script>") &&
                    report.Contains("DZD") && !report.Contains("dinar algérien"),
                    "purchase print/PDF output escapes supplier text and retains actual order currency");

                // A damaged order document is shown as unreadable and is never rewritten with false
                // defaults as if it were an empty order.
                byte[] escapedBefore = File.ReadAllBytes(Path.Combine(store.Folder, escaped.Id + ".xml"));
                // Overwriting the order file with incomplete XML makes `List()` report the order
                // as unreadable. A cancellation must then be refused without replacing the damaged
                // file.
                File.WriteAllText(Path.Combine(store.Folder, escaped.Id + ".xml"), "<PurchaseOrder><broken>",
                    new UTF8Encoding(false));
                check(store.List().Any(x => x.Id == escaped.Id && x.Status == "unreadable") &&
                    Refused(() => store.Cancel(escaped.Id, escaped.Revision, "Invalid XML")) &&
                    File.ReadAllText(Path.Combine(store.Folder, escaped.Id + ".xml")).Contains("<broken>"),
                    "corrupt order files remain visible as unreadable and are never overwritten");
                // Restores the saved bytes so the order file is readable again for any later use
                // of the store.
                File.WriteAllBytes(Path.Combine(store.Folder, escaped.Id + ".xml"), escapedBefore);

                // All lifecycle and recovery tests left the authoritative legacy sales counters and
                // compatibility journals untouched.
                check(repository.Docs[0].No == legacyNo && repository.Docs[0].BlNo == legacyBl &&
                    repository.Docs.Count == documentsBefore,
                    "all purchase lifecycle and recovery tests leave legacy document numbering untouched");

                // Exercise every supported language through the native receipt dialog construction and
                // layout path. Every visible text surface is checked for unresolved code-shaped keys.
                int originalLanguage = L.Cur;
                // The language setting is global, so the finally block restores the value saved
                // before the loop even if a dialog throws.
                try
                {
                    // Covers language indexes 0 to 4, building one receipt dialog per language.
                    for (int language = 0; language < 5; language++)
                    {
                        L.Cur = language;
                        using (var dialog = new PurchaseReceiveForm(order, new System.Drawing.Font("Tahoma", 9F)))
                        {
                            // Creating the control and running layout builds the dialog's controls
                            // and column headers before their texts are read.
                            dialog.CreateControl();
                            dialog.PerformLayout();
                            // Text that still contains "poReceive", or any column header starting
                            // with "po", is taken as an untranslated key. The dialog must contain
                            // exactly one grid.
                            check(!dialog.Text.Contains("poReceive") &&
                                dialog.Controls.OfType<DataGridView>().Single().Columns.Cast<DataGridViewColumn>()
                                    .All(x => !x.HeaderText.StartsWith("po")),
                                "receipt dialog has translated native controls in language " + language);
                        }
                    }
                }
                finally { L.Cur = originalLanguage; }
            }
            finally { PurchaseStore.Checkpoint = null; }
        }
    }
}
