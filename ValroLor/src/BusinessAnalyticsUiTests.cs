/*
 * Runs an off-screen UI self-test of the business analytics dashboard, writes a PASS/FAIL log to
 * the given path and returns 0 when every check passed, 1 otherwise. Run hosts the dashboard in a
 * hidden form and grants full access. It first calls ReportWording for per-language tile wording,
 * footer exceptions and help text, then drives Bind, BindAccounts, SetAccess and tab selection
 * with synthetic data. Every assertion goes through Check, which updates static counters and a log
 * that Run resets first. The global language index and Quiet.Forced are restored in finally
 * blocks, and PNG screenshots are saved beside the log file.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace ValroLor
{
    public static class BusinessAnalyticsUiTests
    {
        /// <summary>
        /// Running totals shared by every Check call; Run zeroes them at the start and turns them
        /// into the final summary and exit code.
        /// </summary>
        static int checks, failures;
        /// <summary>
        /// Created by Run, so Check and ReportWording must only be called from within Run.
        /// </summary>
        static StringBuilder log;
        /// <summary>
        /// Records one assertion: every call counts toward the total, a false value also counts as
        /// a failure, and the name is logged with a PASS or FAIL prefix.
        /// </summary>
        static void Check(bool value, string name)
        {
            checks++;
            if (!value) failures++;
            log.AppendLine((value ? "PASS " : "FAIL ") + name);
        }

        /// <summary>
        /// Goes through the five languages and checks the short tile headings, the footer
        /// exceptions, and that tooltips, accessible descriptions and the definitions guide carry
        /// the same explanations. It then checks the guide under stock-only access. The caller's
        /// access is re-applied in the finally block, so Run can go on with full rights.
        /// </summary>
        static void ReportWording(BusinessAnalyticsDashboard view, BusinessAnalyticsFilter filter,
            BusinessAnalyticsAccess access)
        {
            // One row per language index 0 to 4, in the order Tiles[0], Tiles[2], Tiles[3], the
            // fifth Stock column header and Tiles[4], matching actualHeaders below.
            string[][] expectedHeaders =
            {
                new[] { "Sales", "Profit", "Margin", "Stock value", "Lines with cost" },
                new[] { "Ventes", "Marge brute", "Marge (%)", "Valeur du stock", "Lignes avec coût" },
                new[] { "Ventas", "Beneficio bruto", "Margen (%)", "Valor del inventario", "Líneas con coste" },
                new[] { "Umsatz", "Rohertrag", "Marge (%)", "Lagerwert", "Positionen mit Kosten" },
                new[] { "销售额", "毛利", "毛利率", "库存价值", "有成本的明细行" }
            };
            // The tooltip component is read through reflection from a non-public instance field;
            // if that field is not found, tips stays null and the hover check fails instead of
            // throwing.
            var reportTipsField = typeof(BusinessAnalyticsDashboard).GetField("reportTips", BindingFlags.Instance | BindingFlags.NonPublic);
            var tips = reportTipsField == null ? null : (ToolTip)reportTipsField.GetValue(view);
            // Searches nested controls recursively; a missing button gives null, which every later
            // use guards against so the checks fail cleanly.
            var definitions = view.Controls.Find("definitions", true).OfType<Button>().FirstOrDefault();
            // Keeps the previous Forced value so the finally block can restore it. While Forced is
            // set, each guide click is expected to add exactly one entry to Quiet.Boxes.
            bool limits = Quiet.Forced;
            Quiet.Forced = true;
            try
            {
                for (int i = 0; i < expectedHeaders.Length; i++)
                {
                    // Languages are selected by index, so row i of expectedHeaders must match
                    // language i.
                    L.Cur = i;
                    view.ApplyLanguage();
                    // An empty report with only a currency exercises the no-data wording, where
                    // the coverage tile must end in a dash.
                    var report = new BusinessAnalyticsReport { Currency = "DZD" };
                    view.Bind(report, filter);
                    // A tile heading is the first line of its text, trimmed, so the figure printed
                    // on later lines does not affect the comparison.
                    var actualHeaders = new[]
                    {
                        view.Tiles[0].Text.Split('\n')[0].Trim(), view.Tiles[2].Text.Split('\n')[0].Trim(),
                        view.Tiles[3].Text.Split('\n')[0].Trim(), view.Stock.Columns[4].Text,
                        view.Tiles[4].Text.Split('\n')[0].Trim()
                    };
                    Check(actualHeaders.SequenceEqual(expectedHeaders[i]) && view.Tiles[4].Text.EndsWith("—"),
                        "S29 short metric names and empty coverage in language " + i);
                    // Captured from the empty-report bind so the later check can prove that the
                    // exceptions lengthen the footer and that the currency was already shown.
                    string statusBeforeException = view.Status.Text;
                    // Worked figures: coverage is KnownLines over KnownLines plus UnknownLines, 2
                    // / (2 + 7) = "2 / 9"; margin uses only costed revenue, 12 / 60 = 20,
                    // formatted as 20.0 in the current culture, not 12 / 100 on all revenue.
                    var exceptional = new BusinessAnalyticsReport
                    {
                        Revenue = 100m, KnownProfit = 12m, KnownRevenue = 60m,
                        KnownLines = 2, UnknownLines = 7, ExcludedDocuments = 11, Currency = "DZD"
                    };
                    // The warning key is expected back in the footer as its translated text,
                    // BusinessAnalyticsText.T("baseline").
                    exceptional.Warnings.Add("baseline");
                    view.Bind(exceptional, filter);
                    Check(view.Tiles[4].Text.EndsWith("2 / 9")
                        && view.Tiles[3].Text.Contains(20m.ToString("N1", CultureInfo.CurrentCulture))
                        && view.Status.Text.Contains(BusinessAnalyticsText.F("missingCosts", 7))
                        && view.Status.Text.Contains(BusinessAnalyticsText.F("excludedDocuments", 11))
                        && view.Status.Text.Contains(BusinessAnalyticsText.T("baseline"))
                        && statusBeforeException.Length < view.Status.Text.Length
                        && statusBeforeException.Contains("DZD"),
                        "S29 real coverage, comparable margin and footer exceptions remain visible in language " + i);
                    // Holds only when every tile and the stock note has a non-blank accessible
                    // description and its tooltip shows exactly that text.
                    bool hoverExplanations = tips != null
                        && view.Tiles.All(t => !string.IsNullOrWhiteSpace(t.AccessibleDescription)
                            && tips.GetToolTip(t) == t.AccessibleDescription)
                        && !string.IsNullOrWhiteSpace(view.StockNote.AccessibleDescription)
                        && tips.GetToolTip(view.StockNote) == view.StockNote.AccessibleDescription;
                    // The count before the click lets the check confirm that the click added
                    // exactly one message, and that this message covers every tile's description
                    // and the stock note's.
                    int boxesBeforeHelp = Quiet.Boxes.Count;
                    if (definitions != null) definitions.PerformClick();
                    Check(hoverExplanations && definitions != null && definitions.CanSelect
                        && definitions.TabStop && Quiet.Boxes.Count == boxesBeforeHelp + 1
                        && view.Tiles.All(t => Quiet.Boxes.Last().Contains(t.AccessibleDescription))
                        && Quiet.Boxes.Last().Contains(view.StockNote.AccessibleDescription),
                        "S29 hover, accessible descriptions and keyboard guide explain the same figures in language " + i);
                }
                // Runs in the last language of the loop. With only Stock granted, the guide must
                // still explain stock valuation and must leave out the profit help text.
                view.SetAccess(new BusinessAnalyticsAccess { Stock = true });
                view.ApplyLanguage();
                int boxesBeforeStockOnlyHelp = Quiet.Boxes.Count;
                if (definitions != null) definitions.PerformClick();
                Check(definitions != null && Quiet.Boxes.Count == boxesBeforeStockOnlyHelp + 1
                    && Quiet.Boxes.Last().Contains(view.StockNote.AccessibleDescription)
                    && !Quiet.Boxes.Last().Contains(BusinessAnalyticsText.T("profitHelp")),
                    "S29 stock-only guide includes stock valuation and omits sales metrics");
            }
            finally { Quiet.Forced = limits; view.SetAccess(access); }
        }

        /// <summary>
        /// Any exception thrown during the checks is logged and counted as one failure instead of
        /// ending the run, so the log file and exit code are always produced.
        /// </summary>
        public static int Run(string path)
        {
            log = new StringBuilder();
            checks = failures = 0;
            // L.Cur is global state shared with the rest of the program, so it is restored both
            // after ReportWording and in the finally block.
            int originalLanguage = L.Cur;
            try
            {
                // The form sits far off-screen and out of the taskbar, so it can be shown and laid
                // out for real during an unattended run.
                using (var form = new Form { Size = new Size(1024, 768), ShowInTaskbar = false,
                    StartPosition = FormStartPosition.Manual, Location = new Point(-20000, -20000) })
                using (var view = new BusinessAnalyticsDashboard())
                {
                    form.Controls.Add(view);
                    // Showing the form and pumping messages creates the control handles that
                    // layout and DrawToBitmap depend on.
                    form.Show(); Application.DoEvents();
                    // Full rights make every tab and table available; ReportWording and the gold
                    // screenshot re-apply this same object afterwards.
                    var access = new BusinessAnalyticsAccess
                    {
                        Sales = true, Stock = true, Customers = true, Audit = true,
                        Currencies = true, Warehouses = true, Export = true
                    };
                    view.SetAccess(access);
                    view.SetChoices(new[]
                    {
                        new BusinessAnalyticsChoice("", "All"),
                        new BusinessAnalyticsChoice("main", "Main")
                    }, new[] { new BusinessAnalyticsChoice("DZD", "DZD") });
                    var filter = new BusinessAnalyticsFilter
                    {
                        From = new DateTime(2026, 10, 1), To = new DateTime(2026, 10, 28), Currency = "DZD"
                    };
                    ReportWording(view, filter, access);
                    L.Cur = originalLanguage; view.ApplyLanguage();
                    // A negative-only report, such as pure returns, checks that the chart and
                    // table keep the sign instead of clipping to zero.
                    var report = new BusinessAnalyticsReport
                    {
                        Revenue = -20m, Quantity = -2m, KnownProfit = -12m,
                        KnownRevenue = -20m, KnownLines = 1, Currency = "DZD"
                    };
                    report.Trend.Add(new BusinessAnalyticsTrend { Date = new DateTime(2026, 10, 10),
                        Revenue = -20m, Quantity = -2m });
                    report.Products.Add(new BusinessAnalyticsProduct { ItemId = 1, Identity = "#1",
                        Brand = "A", Number = "=LONG-REF-001", Name = "Long synthetic product",
                        Revenue = -20m, Quantity = -2m, KnownProfit = -12m, KnownRevenue = -20m });
                    view.Bind(report, filter);
                    Check(view.Trend.Items.Count == 1 && view.TrendChart.Values.Single() == -20m,
                        "Negative-only chart and exact table retain signed revenue");
                    view.Tabs.SelectedTab = view.Tabs.TabPages.Cast<TabPage>()
                        .Single(t => t.Name == "products");
                    Check(view.CanExportCurrent && view.Products.Items.Count == 1,
                        "Allowed product table exposes explicit guarded export target");
                    // With the guard enabled, a cell that begins with "=" is expected to get a
                    // leading apostrophe so spreadsheets show it as text and do not evaluate it.
                    string csv = BusinessAnalyticsDashboard.SerializeTable(view.Products, true);
                    Check(csv.Contains("'=LONG-REF-001"), "CSV output neutralizes formula-like references");
                    // Worked figures: one open item of 100 with 0 paid leaves a residual of 100,
                    // which must appear in the fifth column; the unknown account must stay listed
                    // with a dash in its second column.
                    var someone = new AccountState
                    {
                        Name = "SYNTHETIC", Balance = 110m, NotDue = 10m, Currency = "DZD", RepriseDone = true
                    };
                    someone.Items.Add(new OpenItem { Amount = 100m, Paid = 0m, DaysLate = 45 });
                    var noone = new AccountState { Name = "UNKNOWN", Unknown = true };
                    view.BindAccounts(new[] { someone, noone });
                    Check(view.Customers.Items.Count == 2
                        && view.Customers.Items[0].SubItems[4].Text == 100m.ToString("N2", CultureInfo.CurrentCulture)
                        && view.Customers.Items[1].SubItems[1].Text == "—",
                        "Current aging buckets use residuals and preserve unknown accounts");
                    // A fresh GUID-named folder under the temp path keeps this store separate from
                    // the program's own data and from earlier runs.
                    var store = new ImsStore(Path.Combine(Path.GetTempPath(), "analytics-stock-unused-" + Guid.NewGuid().ToString("N")));
                    store.Settings["currency"] = "DZD";
                    // Item A has a cost, so its stock value is 8 × 418 = 3344 DZD; item B has no
                    // AvgCost, so its value cell must show the "unavailable" text.
                    store.Items[1] = new ImsItem { Id = 1, Number = "A", Qty = 8m, AvgCost = 418m };
                    store.Items[2] = new ImsItem { Id = 2, Number = "B", Qty = 2m };
                    foreach (int language in new[] { 0, 1, 2, 3, 4 })
                    {
                        L.Cur = language;
                        view.ApplyLanguage();
                        // Projects the store into a report dated today, using the same filter and
                        // full access, so the stock figures come from BusinessAnalytics rather
                        // than being built by hand.
                        view.Bind(BusinessAnalytics.Project(store, filter, access, DateTime.Today), filter);
                        string value = 3344m.ToString("N2", CultureInfo.CurrentCulture) + " DZD";
                        string provisional = CurrencyText.T("moneyUnconfirmed");
                        Check(view.Stock.Items[0].SubItems[4].Text.Contains(value)
                            && view.Stock.Items[1].SubItems[4].Text == BusinessAnalyticsText.T("unavailable")
                            && view.StockNote.Text.Contains(value) && view.StockNote.Text.Contains(provisional),
                            "S6 Reports shows cost, currency and provisional status in language " + language);
                    }
                    // Runs after the loop, so L.Cur is language 4 and the expected link text is
                    // looked up in that language.
                    view.Tabs.SelectedTab = view.Tabs.TabPages.Cast<TabPage>().Single(t => t.Name == "stock");
                    var confirmLink = view.Controls.Find("stockConfirmCurrency", true).OfType<LinkLabel>().SingleOrDefault();
                    Check(confirmLink != null && confirmLink.Text == CurrencyText.T("moneyConfirmNow") && !confirmLink.Visible,
                        "S6 Reports provides the localized confirmation link only when authorized");
                    // 15 combinations: five languages times 8.25, 12.375 and 16.5 point, which are
                    // 100, 150 and 200 percent of the base size.
                    foreach (int language in new[] { 0, 1, 2, 3, 4 })
                    foreach (float emSize in new[] { 8.25f, 12.375f, 16.5f })
                    {
                        L.Cur = language;
                        view.Font = new Font("Tahoma", emSize);
                        view.ApplyLanguage();
                        view.Bind(report, filter);
                        form.PerformLayout(); view.PerformLayout(); Application.DoEvents();
                        // Math.Max keeps both bitmap dimensions at least 1, because a Bitmap
                        // cannot be created with a zero width or height.
                        using (var bmp = new Bitmap(Math.Max(1, view.Width), Math.Max(1, view.Height)))
                        {
                            view.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
                            // && binds tighter than ||, so only two images are saved: language 0
                            // at 8.25 point and language 3 at 16.5 point.
                            if (language == 0 && emSize == 8.25f || language == 3 && emSize == 16.5f)
                                bmp.Save(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)),
                                    "analytics-" + language + "-" + emSize.ToString(CultureInfo.InvariantCulture) + ".png"));
                        }
                        Check(view.Tabs.Height >= 170, "Exact tables retain a usable viewport at font " + emSize + " language " + language);
                        int buttonWidth = view.RefreshButton.Width;
                        var size = TextRenderer.MeasureText(view.RefreshButton.Text, view.RefreshButton.Font);
                        // The refresh button must be at least as wide as its measured caption, and
                        // every tile must be visible and at least three lines of the current font
                        // tall.
                        Check(buttonWidth >= size.Width && view.Tiles.All(t => t.Width > 0 && t.Height >= view.Font.Height * 3),
                            "Five-language dashboard renders at font " + emSize + " language " + language);
                    }
                    // Resets to language 0 at 150 percent and re-applies full access before the
                    // overview screenshot is taken.
                    L.Cur = 0; view.Font = new Font("Tahoma", 12.375f);
                    view.ApplyLanguage(); view.SetAccess(access);
                    // Three trend points and three products give both charts three values each,
                    // which the check after the screenshot counts.
                    var overview = new BusinessAnalyticsReport
                    {
                        Currency = "DZD", Revenue = 7500m, Quantity = 32m,
                        KnownProfit = 2100m, KnownRevenue = 7000m, KnownLines = 12, UnknownLines = 2
                    };
                    overview.Trend.Add(new BusinessAnalyticsTrend { Date = new DateTime(2026, 10, 1),
                        Revenue = 2000m, Quantity = 10m });
                    overview.Trend.Add(new BusinessAnalyticsTrend { Date = new DateTime(2026, 10, 8),
                        Revenue = 3500m, Quantity = 14m });
                    overview.Trend.Add(new BusinessAnalyticsTrend { Date = new DateTime(2026, 10, 15),
                        Revenue = 2000m, Quantity = 8m });
                    overview.Products.Add(new BusinessAnalyticsProduct { Brand = "TEST", Number = "FILTER-001",
                        Name = "Synthetic filter", Revenue = 3500m, Quantity = 14m, KnownProfit = 1000m,
                        KnownRevenue = 3500m, KnownLines = 5 });
                    overview.Products.Add(new BusinessAnalyticsProduct { Brand = "TEST", Number = "SEAL-002",
                        Name = "Synthetic seal", Revenue = 2500m, Quantity = 10m, KnownProfit = 700m,
                        KnownRevenue = 2500m, KnownLines = 4 });
                    overview.Products.Add(new BusinessAnalyticsProduct { Brand = "TEST", Number = "PUMP-003",
                        Name = "Synthetic pump", Revenue = 1500m, Quantity = 8m, KnownProfit = 400m,
                        KnownRevenue = 1000m, KnownLines = 3, UnknownLines = 2 });
                    view.Bind(overview, filter);
                    view.Tabs.SelectedTab = view.Tabs.TabPages.Cast<TabPage>().Single(p => p.Name == "overview");
                    view.Status.Text = "SYNTHETIC TEST DATA — " + view.Status.Text;
                    // The appearance controller is enabled on the host form for this screenshot
                    // only and is disposed when the block ends.
                    using (var appearance = new DesktopAppearanceController(form))
                    {
                        appearance.SetEnabled(true);
                        form.PerformLayout(); view.PerformLayout(); Application.DoEvents();
                        // No Math.Max guard here; the view has already gone through layout in the
                        // loop above.
                        using (var bmp = new Bitmap(view.Width, view.Height))
                        {
                            view.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
                            bmp.Save(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), "analytics-gold-overview-1024-150.png"));
                        }
                        Check(view.TrendChart.Values.Count == 3 && view.TopChart.Values.Count == 3
                            && view.Tabs.Height >= 170, "Gold theme at 1024 and 150 percent keeps chart series and exact-table viewport");
                    }
                    // The overview tab was selected last, so CanExportCurrent must be false, and
                    // every tab outside the four sales tabs must be removed with its rows cleared.
                    view.SetAccess(new BusinessAnalyticsAccess { Sales = true });
                    Check(view.Stock.Items.Count == 0 && view.Customers.Items.Count == 0
                        && view.Audit.Items.Count == 0 && view.Tabs.TabPages.Cast<TabPage>()
                        .All(p => p.Name == "overview" || p.Name == "trendTable" || p.Name == "products" || p.Name == "events")
                        && !view.CanExportCurrent, "Access change clears protected tables and removes unavailable facets/export");
                    // Empty access stands for logout: every tab, product row and chart value must
                    // be gone.
                    view.SetAccess(new BusinessAnalyticsAccess());
                    Check(view.Tabs.TabCount == 0 && view.Products.Items.Count == 0
                        && view.TrendChart.Values.Count == 0, "Logout clears exact tables and chart values");
                }
            }
            catch (Exception e) { failures++; log.AppendLine("FAIL unexpected: " + e); }
            finally { L.Cur = originalLanguage; }
            // The summary line is appended even after an unexpected exception, so the log always
            // ends with the totals.
            log.AppendLine(failures == 0 ? "ALL PASS - " + checks + " checks"
                : failures + " FAIL - " + checks + " checks");
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(path, log.ToString(), new UTF8Encoding(false));
            return failures == 0 ? 0 : 1;
        }
    }

    /// <summary>
    /// Plain data holder for one approval record: the identifiers, submitter, reviewer, status,
    /// reason and UTC timestamps are all kept as strings, and the revision is kept as an int.
    /// </summary>
    sealed class BusinessApproval
    {
        internal string Id, Document, Digest, SubmittedBy, Status, Reviewer, Reason, CreatedUtc, DecidedUtc;
        internal int Revision;
    }
}
