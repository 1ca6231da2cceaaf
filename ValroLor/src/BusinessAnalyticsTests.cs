/*
 * Runs a regression suite for BusinessAnalytics.Project against an ImsStore built in code, and
 * writes a pass/fail log to a file. Run resets the shared counters and log. Each scenario then
 * builds a store with Fixture, projects it with a filter from Period and a
 * BusinessAnalyticsAccess, and passes each expectation to Check. The scenarios in Run keep
 * mutating one store, so later expected totals include documents and settings left by earlier
 * steps. An unexpected exception counts as one failure and skips every remaining check, and the
 * exit code is 0 only when nothing failed.
 */
using System;
using System.Linq;
using System.Text;

namespace ValroLor
{
    public static class BusinessAnalyticsTests
    {
        /// <summary>
        /// Shared by Run and both helper scenarios. Run resets them, so Check can only be used
        /// after Run has created the log.
        /// </summary>
        private static int checks;
        private static int fails;
        private static StringBuilder log;

        /// <summary>
        /// Records one expectation: every call adds to checks, and a false result also adds to
        /// fails before the PASS or FAIL line is logged.
        /// </summary>
        private static void Check(bool yes, string text)
        {
            checks++;
            if (!yes) fails++;
            log.AppendLine((yes ? "PASS " : "FAIL ") + text);
        }

        /// <summary>
        /// Builds the baseline store. Two items share Number "SAME" under different brands, and
        /// item 2 has no recorded cost. FAC-1 is cancelled on Oct 10, FAC-2 is valid, and there is
        /// an open proforma plus opening INI moves. The legacy-confirmation setting makes DZD
        /// totals usable.
        /// </summary>
        private static ImsStore Fixture()
        {
            // A fresh GUID folder under the temp path that is never created. The last check in Run
            // asserts it still does not exist.
            var s = new ImsStore(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "analytics-unused-" + Guid.NewGuid().ToString("N")));
            s.Settings["currency"] = "DZD";
            s.Settings["money.base_currency"] = "DZD";
            s.Settings["money.legacy_confirmed_utc"] = "2026-10-01";
            // Reorder 12 against Qty 9 gives the target gap of 3 checked in Run. Item 2's Created
            // date of Oct 27 is one day before the Oct 28 "today" used there.
            s.Items[1] = new ImsItem { Id = 1, Brand = "A", Number = "SAME", Name = "Part A", Qty = 9, AvgCost = 4, Reorder = 12, Created = "2025-01-01" };
            s.Items[2] = new ImsItem { Id = 2, Brand = "B", Number = "SAME", Name = "Part B", Qty = 3, AvgCost = 0, Created = "2026-10-27" };
            // Sells 2 × 10 = 20 with cost 4 on Oct 1, and is cancelled on Oct 10. A period
            // covering both days nets it to zero, while Oct 10 alone shows −20.
            var fac = new ImsDoc { BaseNet = 20, No = "FAC-1", Type = "FAC", Date = "2026-10-01", Status = "cancelled", CancelDate = "2026-10-10", Currency = "DZD", BaseCurrency = "DZD", FxRate = 1, FxDate = "2026-10-01", FxSource = "same currency", WarehouseId = "main" };
            fac.Lines.Add(new ImsLine { ItemId = 1, Number = "SAME", Name = "Part A", Qty = 2, Price = 10, Cost = 4 });
            s.Docs.Add(fac);
            var fac2 = new ImsDoc { BaseNet = 30, No = "FAC-2", Type = "FAC", Date = "2026-10-02", Status = "valid", Currency = "DZD", BaseCurrency = "DZD", FxRate = 1, FxDate = "2026-10-02", FxSource = "same currency", WarehouseId = "main" };
            fac2.Lines.Add(new ImsLine { ItemId = 2, Number = "SAME", Name = "Part B", Qty = 1, Price = 30, Cost = 0 });
            s.Docs.Add(fac2);
            // The proforma carries a large line, so it inflates revenue if the projection counts
            // it.
            var pro = new ImsDoc { No = "PRO-1", Type = "PRO", Status = "open", Date = "2026-10-02", Currency = "DZD" };
            pro.Lines.Add(new ImsLine { ItemId = 1, Number = "SAME", Qty = 10, Price = 100, Cost = 4 });
            s.Docs.Add(pro);
            // INI moves are opening stock. The purchases check expects them to be excluded from
            // receipts.
            s.Moves.Add(new ImsMove { ItemId = 1, Qty = 9, WarehouseId = "main", Type = "INI", Time = "2025-01-01" });
            s.Moves.Add(new ImsMove { ItemId = 2, Qty = 3, WarehouseId = "main", Type = "INI", Time = "2026-10-27" });
            return s;
        }

        /// <summary>
        /// Builds a base-currency DZD filter for October 2026, from day `from` to day `to`.
        /// Period(20, 1) is used to test rejection of a reversed range.
        /// </summary>
        private static BusinessAnalyticsFilter Period(int from, int to)
        {
            return new BusinessAnalyticsFilter { From = new DateTime(2026, 10, from), To = new DateTime(2026, 10, to), Currency = "DZD", BaseView = true };
        }

        /// <summary>
        /// Covers stock valuation when the base currency is not confirmed. Revenue documents are
        /// removed, so only recorded average costs, document currencies and the currency setting
        /// decide whether StockValue exists.
        /// </summary>
        private static void CheckUnconfirmedStock(BusinessAnalyticsAccess access)
        {
            var s = Fixture();
            // Removing the confirmation and base-currency settings puts the store in the
            // unconfirmed state. Setting "DA" makes the expected stock currency come from
            // CurrencyLedger.DisplayCurrency.
            s.Settings.Remove("money.legacy_confirmed_utc");
            s.Settings.Remove("money.base_currency");
            s.Settings["currency"] = "DA";
            s.Docs.Clear();
            var f = Period(1, 31);
            var r = BusinessAnalytics.Project(s, f, access, DateTime.Today);
            // Expects 36 = item 1's Qty 9 × AvgCost 4. Item 2, with AvgCost 0, is counted as the
            // single unverified item. Purchase and margin totals stay absent.
            Check(r.StockValue == 36 && r.StockValue.HasValue && r.StockCurrency == CurrencyLedger.DisplayCurrency(s)
                && r.UnverifiedStockItems == 1 && !r.PurchaseValue.HasValue && !r.Margin.HasValue, "S6 unconfirmed single stock currency values only recorded average costs and keeps other totals gated");
            // A valid document whose Seller text names a different currency is expected to
            // withdraw the stock value.
            var mixed = new ImsDoc { No = "FAC-S6", Type = "FAC", Date = "2026-10-03", Status = "valid", Seller = "currency=EUR" };
            s.Docs.Add(mixed);
            Check(!BusinessAnalytics.Project(s, f, access, DateTime.Today).StockValue.HasValue, "S6 conflicting historical currency suppresses the stock valuation");
            // With the Seller text cleared the document has no currency at all, and the value is
            // still expected to be missing.
            mixed.Seller = "";
            Check(!BusinessAnalytics.Project(s, f, access, DateTime.Today).StockValue.HasValue, "S6 legacy document without any frozen currency keeps the stock valuation unavailable");
            mixed.Seller = "currency=EUR";
            // Gives the document explicit EUR currency with a DZD base and recorded FX. With the
            // warehouse filter below, the stock value is expected back.
            mixed.Currency = "EUR"; mixed.BaseCurrency = "DZD"; mixed.FxRate = 130; mixed.FxDate = mixed.Date; mixed.FxSource = "recorded";
            // In warehouse "second", only this 2-unit receipt exists, so the expected value is 2 ×
            // 4 = 8. The document has no lines, so revenue is 0.
            s.Moves.Add(new ImsMove { ItemId = 1, Qty = 2, WarehouseId = "second", Type = "IN", Time = "2026-10-03" });
            f.WarehouseId = "second";
            var second = BusinessAnalytics.Project(s, f, access, DateTime.Today);
            Check(second.StockValue == 8 && second.StockValue.HasValue && second.Revenue == 0
                && !second.PurchaseValue.HasValue, "S6 dated foreign document with matching stock base preserves warehouse valuation only");
            // Each step here changes one input, checks that the value disappears, then restores
            // the input for the next step.
            s.Items[1].AvgCost = 0;
            Check(!BusinessAnalytics.Project(s, f, access, DateTime.Today).StockValue.HasValue, "S6 items without recorded cost cannot produce an unconfirmed zero valuation");
            s.Items[1].AvgCost = 4;
            s.Settings.Remove("currency");
            Check(!BusinessAnalytics.Project(s, f, access, DateTime.Today).StockValue.HasValue, "S6 missing stock currency cannot produce a monetary value");
            s.Settings["currency"] = "DZD";
            // An access object with no flags set must hide both the value and all stock rows.
            var denied = BusinessAnalytics.Project(s, f, new BusinessAnalyticsAccess(), DateTime.Today);
            Check(!denied.StockValue.HasValue && denied.Stock.Count == 0, "S6 stock access gates recorded-cost information");
        }

        /// <summary>
        /// Covers last-sale dates and per-warehouse quantities. The report period is only Oct 1–2,
        /// but "today" is Oct 20.
        /// </summary>
        private static void CheckStockHistory()
        {
            var s = Fixture();
            var access = new BusinessAnalyticsAccess { Sales = true, Stock = true };
            var filter = Period(1, 2); filter.WarehouseId = "main";
            DateTime today = new DateTime(2026, 10, 20);
            // The dates include an unparseable value, one after "today" (Oct 21) and one in
            // warehouse "other" (Oct 15). Each document has two lines for item 1.
            string[] dates = { "2026-10-09", "2026-10-04", "invalid", "2026-10-21", "2026-10-15" };
            foreach (string day in dates)
            {
                var d = new ImsDoc { No = "HISTORY-" + day, Type = "FAC", Status = "valid", Date = day,
                    WarehouseId = day == "2026-10-15" ? "other" : "main" };
                d.Lines.Add(new ImsLine { ItemId = 1 });
                d.Lines.Add(new ImsLine { ItemId = 1 });
                s.Docs.Add(d);
            }
            // A move with an empty warehouse id. The next check expects it to count toward "main":
            // 9 − 2 = 7.
            s.Moves.Add(new ImsMove { ItemId = 1, Qty = -2, WarehouseId = "" });
            var r = BusinessAnalytics.Project(s, filter, access, today);
            var item = Enumerable.Single(r.Stock, _ => _.Item.Id == 1);
            // Oct 9 is expected because Oct 21 is after today, "invalid" does not parse, and Oct
            // 15 belongs to "other". It also lies outside the Oct 1–2 report period.
            Check(item.LastSale == new DateTime(2026, 10, 9) && item.Quantity == 7,
                "S58 last sale includes history outside the report period and legacy main-warehouse moves");
            filter.WarehouseId = "other";
            var other = BusinessAnalytics.Project(s, filter, access, today);
            var otherItem = Enumerable.Single(other.Stock, _ => _.Item.Id == 1);
            // "other" has no moves, so every quantity is 0. Its only invoice gives item 1 a last
            // sale of Oct 15, and item 2 has none.
            Check(otherItem.LastSale == new DateTime(2026, 10, 15) && Enumerable.All(other.Stock, _ => _.Quantity == 0)
                && !Enumerable.Single(other.Stock, _ => _.Item.Id == 2).LastSale.HasValue,
                "S58 warehouse without movements has zero stock and only its own invoice history");
            access.Sales = false; filter.WarehouseId = "";
            var stockOnly = BusinessAnalytics.Project(s, filter, access, today);
            // Without Sales access and with no warehouse filter, each row shows the item's own Qty
            // and no sale dates.
            Check(Enumerable.All(stockOnly.Stock, _ => !_.LastSale.HasValue && _.Quantity == _.Item.Qty),
                "S58 stock-only user sees company quantities without sales dates");
        }

        public static int Run(string path)
        {
            // The counters are static, so each Run starts from zero.
            checks = fails = 0; log = new StringBuilder();
            try
            {
                var s = Fixture(); var sales = new BusinessAnalyticsAccess { Sales = true, Stock = true };
                var r = BusinessAnalytics.Project(s, Period(1, 31), sales, new DateTime(2026, 10, 28));
                // FAC-1's +20 on Oct 1 and −20 on Oct 10 cancel out, and the proforma is ignored.
                // That leaves FAC-2's 30 and quantity 2 − 2 + 1 = 1.
                Check(r.Revenue == 30 && r.Quantity == 1, "FAC and cancellation net once; proforma excluded");
                Check(r.Products.Count == 2, "Same reference in two brands remains two ItemIds");
                // The known lines are FAC-1's sale and its cancellation: (20 − 8) + (−20 + 8) = 0
                // profit. Item 2's zero cost makes one unknown line, and zero known revenue must
                // give no margin.
                Check(r.KnownProfit == 0 && r.KnownLines == 2 && r.UnknownLines == 1 && !r.Margin.HasValue, "Zero cost excluded; net-zero known sales never claim 100 percent margin");
                Check(Enumerable.Sum(r.Trend, _ => _.Revenue) == 30, "Trend reconciles to sales table");
                var c = BusinessAnalytics.Project(s, Period(10, 10), sales, new DateTime(2026, 10, 28));
                // Only the cancellation falls on Oct 10: revenue −20, profit −20 + 2 × 4 = −12,
                // quantity −2.
                Check(c.Revenue == -20 && c.KnownProfit == -12 && c.Quantity == -2, "Cancellation-only period retains signed original cost");
                Check(Enumerable.Single(r.Stock, _ => _.Item.Id == 1).TargetGap == 3, "Global reorder target uses company quantity");
                // Item 2 was created the day before the Oct 28 "today".
                Check(!Enumerable.Single(r.Stock, _ => _.Item.Id == 2).EnoughHistory, "New item without history not labelled dead stock");
                var denied = BusinessAnalytics.Project(s, Period(1, 31), new BusinessAnalyticsAccess(), DateTime.Today);
                Check(denied.Sales.Count == 0 && denied.Products.Count == 0 && denied.Stock.Count == 0, "Denied facets expose no protected projection rows");

                // A EUR invoice with FX rate 100 and a frozen BaseNet of 200. Its line cost of 4
                // is in base currency.
                var f = new ImsDoc { BaseNet = 200, No = "FAC-3", Type = "FAC", Date = "2026-10-03", Status = "valid", Currency = "EUR", BaseCurrency = "DZD", FxRate = 100, FxDate = "2026-10-03", FxSource = "Recorded bank rate" };
                f.Lines.Add(new ImsLine { ItemId = 1, Number = "SAME", Qty = 1, Price = 2, Cost = 4 });
                s.Docs.Add(f);
                var native = Period(1, 31); native.BaseView = false; native.Currency = "EUR";
                var n = BusinessAnalytics.Project(s, native, sales, DateTime.Today);
                // In the native EUR view, only the EUR price of 2 counts, and the DZD cost is not
                // paired with it.
                Check(n.Revenue == 2 && n.KnownLines == 0, "Native foreign revenue stays separate from base-currency cost");
                var baseView = BusinessAnalytics.Project(s, Period(1, 31), sales, DateTime.Today);
                // In base view, revenue is 30 + 200 = 230 and profit is 0 + (200 − 4) = 196.
                Check(baseView.Revenue == 230 && baseView.KnownProfit == 196, "Recorded FX only converts foreign sales and captured cost");
                f.FxRate = 0;
                var rate = BusinessAnalytics.Project(s, Period(1, 31), sales, DateTime.Today);
                // A zero FX rate excludes FAC-3 alone and leaves the DZD total of 30.
                Check(rate.ExcludedDocuments == 1 && rate.Revenue == 30, "Invalid FX excluded visibly without blanking unrelated sales");

                // Item 3 sells 10 units for 10 in total. FAC-3 is still excluded here because its
                // FxRate is still 0.
                var large = new ImsDoc { BaseNet = 10, No = "FAC-4", Type = "FAC", Date = "2026-10-03", Status = "valid",
                    Currency = "DZD", BaseCurrency = "DZD", FxRate = 1, FxDate = "2026-10-03", FxSource = "same currency" };
                large.Lines.Add(new ImsLine { ItemId = 3, Number = "MANY", Qty = 10, Price = 1, Cost = 0.5M });
                s.Docs.Add(large);
                var prices = Period(1, 31); prices.Ranking = "quantity";
                // By revenue, item 2 (30) would lead. By quantity, item 3's 10 units come first.
                Check(BusinessAnalytics.Project(s, prices, sales, DateTime.Today).Products[0].ItemId == 3,
                    "Quantity ranking differs from revenue ranking");
                large.BaseNet = 0;
                var mismatch = BusinessAnalytics.Project(s, Period(1, 31), sales, DateTime.Today);
                // A BaseNet of 0 that does not match the lines excludes FAC-4 as well as FAC-3.
                // BaseNet is restored right after.
                Check(mismatch.ExcludedDocuments == 2 && mismatch.Revenue == 30,
                    "Frozen base net mismatch excludes a document consistently with customer accounts");
                large.BaseNet = 10;

                // Three 0.01 EUR lines at 0.5 make 0.015, frozen as a BaseNet of 0.02. Products
                // and trend must both add up to that document value.
                var tiny = new ImsDoc { No = "FAC-5", Type = "FAC", Date = "2026-10-04", Status = "valid",
                    Currency = "EUR", BaseCurrency = "DZD", FxRate = 0.5M, FxDate = "2026-10-04", FxSource = "recorded",
                    BaseNet = 0.02M };
                for (int i = 0; i < 3; i++)
                    tiny.Lines.Add(new ImsLine { ItemId = 10 + i, Number = "PENNY-" + i, Qty = 1, Price = 0.01M, Cost = 0.001M });
                s.Docs.Add(tiny);
                var exactSplit = BusinessAnalytics.Project(s, Period(4, 4), sales, DateTime.Today);
                Check(exactSplit.Revenue == 0.02M && Enumerable.Sum(exactSplit.Products, _ => _.Revenue) == 0.02M && Enumerable.Single(exactSplit.Trend).Revenue == 0.02M,
                    "Fractional FX converts document HT once and allocates cent remainder across exact line tables");
                // Two 0.01 EUR lines at 1.5 give a BaseNet of 0.03. With captured cost 0.02, the
                // expected profit is 0.01.
                var residual = new ImsDoc { No = "FAC-6", Type = "FAC", Date = "2026-10-06", Status = "valid",
                    Currency = "EUR", BaseCurrency = "DZD", FxRate = 1.5M, FxDate = "2026-10-06", FxSource = "recorded",
                    BaseNet = 0.03M };
                for (int i = 0; i < 2; i++) residual.Lines.Add(new ImsLine { ItemId = 30 + i, Number = "ROUND-" + i,
                    Qty = 1, Price = 0.01M, Cost = 0.01M });
                s.Docs.Add(residual);
                var residualProjection = BusinessAnalytics.Project(s, Period(6, 6), sales, DateTime.Today);
                Check(residualProjection.Revenue == 0.03M && residualProjection.KnownProfit == 0.01M,
                    "Recorded gross profit equals allocated document revenue less captured cost after fractional FX rounding");
                // 100 lines of 0.01 EUR at 0.5 give 0.5 base, or 0.005 per line. Spreading the
                // rounding remainder must not push any line below zero.
                var tinyEach = new ImsDoc { No = "FAC-7", Type = "FAC", Date = "2026-10-07", Status = "valid",
                    Currency = "EUR", BaseCurrency = "DZD", FxRate = 0.5M, FxDate = "2026-10-07", FxSource = "recorded", BaseNet = 0.5M };
                for (int i = 0; i < 100; i++) tinyEach.Lines.Add(new ImsLine { ItemId = 40 + i, Number = "TINY-" + i,
                    Qty = 1, Price = 0.01M, Cost = 0.01M });
                s.Docs.Add(tinyEach);
                var eachProjection = BusinessAnalytics.Project(s, Period(7, 7), sales, DateTime.Today);
                Check(eachProjection.Revenue == 0.5M && Enumerable.All(eachProjection.Sales, _ => _.Revenue >= 0),
                    "Distributing cent residual never invents negative revenue for a positive tiny invoice line");

                // Turns on purchasing for the rest of Run, including CheckUnconfirmedStock, which
                // reuses this access object.
                sales.Purchasing = true;
                s.Moves.Add(new ImsMove { Type = "IN", Time = "2026-10-15", Qty = 2, UnitCost = 4, WarehouseId = "main" });
                var purchases = BusinessAnalytics.Project(s, Period(1, 31), sales, DateTime.Today);
                // Only the 2 × 4 IN receipt counts as a purchase. A StockQuantity of 12 matches
                // the items' Qty of 9 + 3.
                Check(purchases.PurchaseValue == 8 && purchases.StockCurrency == "DZD" && purchases.StockQuantity == 12,
                    "Stock summary identifies base currency and receipts exclude opening INI");
                s.Settings.Remove("money.legacy_confirmed_utc");
                // Without legacy confirmation, revenue drops to 0 and a "baseline" warning is
                // expected.
                var unconfirmed = BusinessAnalytics.Project(s, Period(1, 31), sales, DateTime.Today);
                Check(unconfirmed.Revenue == 0 && unconfirmed.Warnings.Contains("baseline"),
                    "Unconfirmed base cannot create mixed-currency consolidated total");
                CheckUnconfirmedStock(sales);
                CheckStockHistory();
                bool reversed = false;
                // Period(20, 1) sets From after To. Only ArgumentException counts as a pass, and
                // any other exception reaches the outer catch.
                try { BusinessAnalytics.Project(s, Period(20, 1), sales, DateTime.Today); }
                catch (ArgumentException) { reversed = true; }
                Check(reversed, "Reversed date range rejected");
                // Confirms that no projection created the fixture's folder.
                Check(!System.IO.Directory.Exists(s.Folder), "Projection does not create or write storage");
            }
            catch (Exception ex) { fails++; log.AppendLine("FAIL unexpected: " + ex); }
            log.AppendLine(fails == 0 ? "ALL PASS - " + checks + " checks" : fails + " FAIL - " + checks + " checks");
            // Written as UTF-8 without a byte-order mark. Any existing file at path is replaced.
            System.IO.File.WriteAllText(path, log.ToString(), new UTF8Encoding(false));
            return fails == 0 ? 0 : 1;
        }
    }
}
