/*
 * Previews and applies a spreadsheet import of customers, selling prices or stock into an
 * ImsStore. The constructor reads the source rows, counts keys, matches each row against the store
 * and gives it a status string; the row properties Ready and Skipped are then tallied. Apply
 * rebuilds the plan against the current store, refuses to continue if any row's outcome changed,
 * and sends the ready rows to the store. In stock mode a pending file and a batch-tagged note on
 * initial moves let a rerun of the same file into the same warehouse find work that was already
 * done or left unfinished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ValroLor {
	/// <summary>
	/// The plan keeps the arguments it was built from so Apply can rebuild an identical plan from
	/// them.
	/// </summary>
	internal sealed class SpreadsheetPlan {
		internal readonly List<SpreadsheetRow> Rows;
		internal readonly SpreadsheetSource Source;
		internal readonly SpreadsheetMode Mode;
		internal readonly bool Header;
		internal readonly bool ReceiveExisting;
		internal readonly int[] Mapping;
		internal readonly string Warehouse;
		internal readonly string Batch;
		internal int Ready;
		internal int Skipped;
		internal int Rejected;

		internal SpreadsheetPlan(SpreadsheetSource source, ImsStore store, SpreadsheetMode mode, bool header, int[] map, bool receiveExisting, string warehouse) {
			Rows = new List<SpreadsheetRow>();
			Source = source;
			Mode = mode;
			Header = header;
			// The mapping is cloned so later changes to the caller's array cannot change what
			// Apply's rebuilt plan reads.
			Mapping = (int[])map.Clone();
			ReceiveExisting = receiveExisting;
			Warehouse = warehouse;
			if (SpreadsheetSource.MappingError(mode, map) != null) throw new ArgumentException(SpreadsheetWords.Get("maprequired"));
			// The same file digest into the same warehouse always gives the same Batch, which
			// names the pending file and tags the initial movements.
			Batch = SpreadsheetSource.Hash(source.Digest + "|" + warehouse);
			var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			// Pass one: skip blank rows, give every other row a key, set aside repeated header
			// rows and count how often each key appears.
			for (int n = source.First + (header ? 1 : 0); n < source.Rows.Count; n++) {
				if (!source.Rows[n].Any(text => !string.IsNullOrWhiteSpace(text))) continue;
				var raw = source.Cell(n, map[0]);
				if (mode == SpreadsheetMode.Customers) raw = ErpStore.Clean(raw, false);
				string key = mode == SpreadsheetMode.Customers ? raw : Data.Clean(raw);
				var row = new SpreadsheetRow { Index = n, Key = key };
				Rows.Add(row);
				// A row whose mapped cells all equal the header row, ignoring case, is marked
				// headerrow and left out of the counts.
				if (header && map.Where(c => c >= 0).All(c => string.Equals(source.Cell(n, c), source.Cell(source.First, c), StringComparison.OrdinalIgnoreCase))) {
					row.Status = "headerrow"; continue;
				}
				// Counting ignores case, so "A1" and "a1" count as one key seen twice and both
				// rows become duplicate.
				counts.TryGetValue(key, out int seen);
				counts[key] = seen + 1;
			}
			// Lookups are built only for the current mode and are null otherwise; later code reads
			// only the ones for its mode.
			var itemsByName = mode == SpreadsheetMode.Customers ? null : store.Items.Values.ToLookup(i => Data.Clean(i.Number), StringComparer.OrdinalIgnoreCase);
			var customersByName = mode != SpreadsheetMode.Customers ? null : store.Customers.Values.ToLookup(c => c.Name.Trim(), StringComparer.OrdinalIgnoreCase);
			var customersByNif = mode != SpreadsheetMode.Customers ? null : store.Customers.Values.Where(c => !string.IsNullOrWhiteSpace(c.Nif)).ToLookup(c => c.Nif.Trim(), StringComparer.OrdinalIgnoreCase);
			// Items that already have an INI move tagged with this batch were imported by an
			// earlier run of the same file.
			var importedItems = mode == SpreadsheetMode.Stock
				? new HashSet<int>(store.Moves.Where(m => m.Type == "INI" && m.Note == "spreadsheet:" + Batch).Select(m => m.ItemId))
				: null;
			string pending = store.P(PendingFile);
			// The first line of the pending file is skipped; the rest are references Apply
			// recorded before importing.
			var pendingRefs = mode == SpreadsheetMode.Stock && File.Exists(pending) ? new HashSet<string>(File.ReadAllLines(pending).Skip(1), StringComparer.Ordinal) : new HashSet<string>();
			var pendingItems = pendingRefs.Count > 0 ? new HashSet<int>(store.Moves.Select(m => m.ItemId)) : null;
			foreach (var row in Rows) {
				if (row.Status == "headerrow") continue;
				int n = row.Index;
				// Pass two: give each counted row a status.
				string referenceText = mode == SpreadsheetMode.Customers ? row.Key : source.Cell(n, map[0]);
				// Stock and price references may not contain separators or line breaks; customer
				// names may not be longer than 500 characters.
				if (string.IsNullOrWhiteSpace(row.Key) || (mode == SpreadsheetMode.Customers && referenceText.Length > 500) || (mode != SpreadsheetMode.Customers && referenceText.IndexOfAny(new[] { ';', ',', '\t', '\r', '\n' }) >= 0)) row.Status = "missing";
				else if (counts[row.Key] > 1) row.Status = "duplicate";
				else if (mode == SpreadsheetMode.Customers) {
					var customer = new ImsCustomer {
						Name = referenceText, Email = source.Cell(n, map[1]), Phone = source.Cell(n, map[2]),
						Address = source.Cell(n, map[3]), Nif = source.Cell(n, map[4])
					};
					row.Customer = customer;
					var candidates = customersByName[referenceText].ToArray();
					if (candidates.Length > 1) row.Status = "ambiguous";
					else if (candidates.Length == 1) row.Status = store.IsCustomerArchived(candidates[0].Id) ? "archived" : "exists";
					else if (customer.Nif.Length > 0 && customersByNif.Contains(customer.Nif)) row.Status = "ambiguous";
					else row.Status = store.IsHistoricalImportName(referenceText) ? "exists" : "addcust";
				} else {
					var matches = itemsByName[row.Key].ToArray();
					var item = matches.FirstOrDefault();
					// The first match's id and price are kept even when the row turns out
					// ambiguous, so SameAs can compare them.
					if (item != null) { row.ItemId = item.Id; row.PreviousPrice = item.SalePrice; }
					if (matches.Length > 1) row.Status = "ambiguous";
					else if (item != null && store.IsItemArchived(item.Id)) row.Status = "archived";
					else if (mode == SpreadsheetMode.Prices) PreviewPrice(row, item);
					else if (item == null && !referenceText.Any(char.IsDigit)) row.Status = "missing";
					else if (item != null && importedItems.Contains(item.Id)) row.Status = "done";
					else {
						// An existing item counts as exists unless receiveExisting is set, or its
						// reference is pending and the item has no moves yet, which lets an
						// unfinished earlier import be finished.
						if (item != null && !receiveExisting && (!pendingRefs.Contains(row.Key) || pendingItems.Contains(item.Id))) { row.Status = "exists"; continue; }
						PreviewStock(row, item);
					}
				}
			}
			if (mode == SpreadsheetMode.Customers) {
				// Ready new customers that share a NIF, ignoring case, are all marked duplicate.
				foreach (var group in Rows.Where(row => row.Ready && row.Customer.Nif.Length > 0).GroupBy(row => row.Customer.Nif, StringComparer.OrdinalIgnoreCase)) if (group.Count() > 1) foreach (var row in group) row.Status = "duplicate";
			}
			Ready = Rows.Count(r => r.Ready);
			Skipped = Rows.Count(r => r.Skipped);
			// Whatever is neither ready nor skipped counts as rejected.
			Rejected = Rows.Count - Ready - Skipped;
		}
		private string PendingFile { get { return "spreadsheet-" + Batch + ".pending"; } }
		/// <summary>
		/// Sets a prices-mode status: unknown, needprice, numeric, same or update.
		/// </summary>
		private void PreviewPrice(SpreadsheetRow row, ImsItem item) {
			if (item == null) { row.Status = "unknown"; return; }
			if (Source.Cell(row.Index, Mapping[1]).Length == 0) { row.Status = "needprice"; return; }
			try {
				var price = Source.Number(row.Index, Mapping[1]);
				if (price < 0m) { row.Status = "numeric"; return; }
				row.Stock = new ImsImportRow { Number = item.Number, Price = ImsStore.R2(price) };
				// The price is rounded before it is compared, so a cell of 5 against a sale price
				// of 5 gives same.
				row.Status = row.Stock.Price == item.SalePrice ? "same" : "update";
			} catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex.GetType() == typeof(Exception)) { row.Status = "numeric"; }
		}
		/// <summary>
		/// Sets a stock-mode status; empty quantity, cost or price cells count as 0.
		/// </summary>
		private void PreviewStock(SpreadsheetRow row, ImsItem item) {
			int n = row.Index; var map = Mapping;
			try {
				var qty = Source.Cell(n, map[1]) == "" ? 0m : Source.Number(n, map[1]);
				// Stock received needs a cost: a quantity of 3 with an empty cost cell gives
				// needcost.
				if (qty > 0m && Source.Cell(n, map[2]) == "") { row.Status = "needcost"; return; }
				var cost = Source.Cell(n, map[2]) == "" ? 0m : Source.Number(n, map[2]);
				var price = Source.Cell(n, map[3]) == "" ? 0m : Source.Number(n, map[3]);
				if (qty < 0m || qty > 1000000000m || cost < 0m || price < 0m) { row.Status = "numeric"; return; }
				// For example a quantity of 3 at cost 2.50 on an item valued 10 gives 17.50;
				// overflow here is caught below as numeric.
				var added = qty * cost + (item == null ? 0m : item.Value);
				if (added < 0m) { row.Status = "numeric"; return; }
				row.Stock = new ImsImportRow { Number = Source.Cell(n, map[0]), Qty = qty, Cost = cost, Price = price, Location = Source.Cell(n, map[4]), Name = Source.Cell(n, map[5]) };
				row.Status = item == null ? "addstock" : (qty > 0m ? "receiveaction" : "zero");
			} catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex.GetType() == typeof(Exception)) { row.Status = "numeric"; }
		}
		/// <summary>
		/// Plans match only when every row at the same index has the same status, item id and
		/// previous price.
		/// </summary>
		internal bool SameAs(SpreadsheetPlan other) {
			return Rows.Count == other.Rows.Count && Rows.Select((row, i) => row.Status == other.Rows[i].Status && row.ItemId == other.Rows[i].ItemId && row.PreviousPrice == other.Rows[i].PreviousPrice).All(equal => equal);
		}
		internal int Apply(ImsStore store, Action<ImsImportRow> enrich, string sourceName) {
			// The rebuilt plan sees the store as it is now, so changes made since the preview are
			// detected here.
			var fresh = new SpreadsheetPlan(Source, store, Mode, Header, Mapping, ReceiveExisting, Warehouse);
			if (!SameAs(fresh)) throw new InvalidOperationException(SpreadsheetWords.Get("filechanged"));
			var apply = fresh.Rows.Where(row => row.Ready).ToList();
			if (apply.Count == 0) return 0;
			// Customers and prices return before the stock permission and warehouse checks.
			if (Mode == SpreadsheetMode.Customers) { store.ImportNewCustomers(apply.Select(row => row.Customer).ToList()); return apply.Count; }
			if (Mode == SpreadsheetMode.Prices) { store.ImportSellingPrices(apply); return apply.Count; }
			PlanAccess.Require("stock");
			EmployeeAccess.Require("stock.write");
			store.Guard();
			store.CheckWarehouseWrite(Warehouse);
			// The enrich callback sees only rows for items that do not exist yet.
			if (enrich != null) foreach (var row in apply.Where(row => row.ItemId == 0)) enrich(row.Stock);
			string pendingName = store.P(PendingFile);
			var existing = File.Exists(pendingName) ? File.ReadAllLines(pendingName).Skip(1) : Enumerable.Empty<string>();
			var references = new HashSet<string>(existing, StringComparer.Ordinal);
			// New references with a positive quantity are added to the pending file before the
			// batch is imported, so a rerun after a failure treats them as unfinished rather than
			// as exists.
			foreach (var row in apply.Where(row => row.ItemId == 0 && row.Stock.Qty > 0m)) references.Add(row.Key);
			if (references.Count > 0) store.WriteAll(PendingFile, "# New references awaiting their initial stock movement", references);
			store.ImportBatch(apply.Select(row => row.Stock).ToList(), true, sourceName, Warehouse, "spreadsheet:" + Batch);
			// Failing to delete the pending file is ignored; a leftover entry affects only items
			// that still have no moves.
			try { File.Delete(store.P(PendingFile)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
			return apply.Count;
		}
	}
}
