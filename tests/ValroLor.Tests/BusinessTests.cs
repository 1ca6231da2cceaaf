/*
 * Exercises the stock, sales, customer, purchasing, printing, company-profile, sharing and mail
 * jobs through the entry points the program's own screens use. Two setups are used. Ws builds a
 * store directly on a leased temp folder for store-level checks. Window objects open the main
 * window, and the tests drive its controls by name, answer modal dialogs through ShellTests.Modal
 * and answer file pickers through ShellTests.FileAnswer. Refusal turns a thrown exception into its
 * message so that refused operations can be asserted, and Reload reads the folder back into a
 * fresh store so that a test also checks what was written to disk. Rows, Labelled and All read and
 * search a window's controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ValroLor;
using Xunit;

namespace ValroLor.Tests
{
    // The business jobs (stock, sales, printing, company, quotes, approvals, backup, mail), each through
    // the entry the program's own screens call, on a workspace made in a temp folder.
    public class BusinessTests
    {
        // A loaded workspace with the synthetic company and a lease, as the program has it behind the gate.
        sealed class Ws : IDisposable
        {
            /// <summary>
            /// Folder from Lease.TempDir that holds every workspace file of the test; the store is
            /// opened on it and Dispose deletes it.
            /// </summary>
            internal readonly string Dir;
            /// <summary>
            /// Store loaded on Dir. Tests change it in memory and then compare it with the
            /// independent copy returned by Reload.
            /// </summary>
            internal ImsStore Ims;
            /// <summary>
            /// Quiet.Forced as it stood before the constructor forced it on. It is read at field
            /// initialisation, before the constructor body runs, and Dispose puts it back so the
            /// next test starts with the setting it had.
            /// </summary>
            readonly bool quiet = Quiet.Forced;

            /// <summary>
            /// The order matters: quiet is forced on and the lease granted before the store is
            /// created and loaded. The synthetic company and the capital setting are written only
            /// after Load, so SaveSettings persists them together with whatever Load read.
            /// </summary>
            internal Ws()
            {
                Dir = Lease.TempDir("business");
                // With Quiet forced, any question the store or a form asks gets the quiet answer
                // instead of waiting for a user; the inventory test notes that a quiet run answers
                // no.
                Quiet.Forced = true;
                // Granted before the store exists; Dispose undoes it with PlanAccess.Revoke.
                Lease.Grant();
                Ims = new ImsStore(Dir);
                Ims.Load();
                // Fills in the company details; later prints are expected to contain SYNTHETIC
                // TEST COMPANY.
                TestGuard.SyntheticCompany(Ims);
                // The capital is set in memory and only reaches disk through the SaveSettings call
                // on the next line.
                Ims.Settings["capital"] = "100 000 DA";
                Ims.SaveSettings();
            }

            /// <summary>
            /// Opens a second, independent ImsStore on the same folder. Nothing held in memory by
            /// Ims carries over, so asserts on the result prove what was actually saved.
            /// </summary>
            internal ImsStore Reload()
            {
                var fresh = new ImsStore(Dir);
                fresh.Load();
                return fresh;
            }

            /// <summary>
            /// Adds an item whose brand, description, location and sale price (5200) are fixed;
            /// only the part number, the opening quantity and the unit cost vary. The stock test
            /// checks that the opening quantity is booked as an INI move.
            /// </summary>
            internal ImsItem Item(string number, decimal qty, decimal cost)
            {
                // AddItem returns the live item object; later tests read its Qty and AvgCost after
                // other calls and see them change.
                return Ims.AddItem("Cummins", number, "BEARING,MAIN", "A-12", 5200, 5, qty, cost, "Supplier X", true, "main", "");
            }

            /// <summary>
            /// Builds an unissued one-line draft dated today with TVA 19 and the address Alger.
            /// Validate refuses an empty address with imsErrAddress. Only a TERME payment gets a
            /// due date, 30 days ahead in invariant yyyy-MM-dd; other payments leave DueDate unset.
            /// </summary>
            internal ImsDoc Doc(string type, ImsItem item, decimal qty, decimal price, string payment = "VIREMENT")
            {
                var d = new ImsDoc { Type = type, Date = ImsStore.Today(), CustName = "Client Test", CustAddress = "Alger", TvaRate = 19, Payment = payment };
                if (payment == "TERME") d.DueDate = DateTime.Today.AddDays(30).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // The line copies the item's id, number and name but no cost. After Validate the
                // invoice test finds Lines[0].Cost equal to the item's average cost of 3000.
                d.Lines.Add(new ImsLine { ItemId = item.Id, Number = item.Number, Name = item.Name, Qty = qty, Price = price });
                return d;
            }

            /// <summary>
            /// Runs even when a test fails: the plan access is revoked, Quiet is restored and the
            /// folder is deleted. IOException and UnauthorizedAccessException are ignored, so a
            /// file still held open cannot turn a passed test into a failure at cleanup.
            /// </summary>
            public void Dispose()
            {
                PlanAccess.Revoke();
                Quiet.Forced = quiet;
                try { Directory.Delete(Dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Returns null when the action completes, otherwise the exception's message. Any exception
        /// type counts, so a non-null result only proves that something threw; tests that need the
        /// reason compare it with an L.T text.
        /// </summary>
        static string Refusal(Action a)
        {
            try { a(); return null; }
            catch (Exception e) { return e.Message; }
        }

        // The jobs started from the main window's own buttons and menus, read from what the window shows.
        internal static string Rows(System.Windows.Forms.ListView list, int column = 0)
        {
            // Joins the text of one column of every row with "|", so "3978818|LF9325" means
            // exactly those two rows in that order. An empty list gives "", which the inventory
            // test uses to see an archived item leave the list.
            return string.Join("|", list.Items.Cast<System.Windows.Forms.ListViewItem>().Select(i => i.SubItems[column].Text));
        }

        /// <summary>
        /// Issues a one-line TERME invoice for one unit at 1000, due in 30 days, optionally for a
        /// customer id. Because it goes through Validate, the item's stock drops by one and the
        /// invoice gets its number.
        /// </summary>
        static ImsDoc Invoice(ImsStore ims, ImsItem item, int customer = 0)
        {
            var d = new ImsDoc { Type = "FAC", Date = ImsStore.Today(), CustomerId = customer, CustName = "Client Test", CustAddress = "Alger", TvaRate = 19, Payment = "TERME",
                DueDate = DateTime.Today.AddDays(30).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
            d.Lines.Add(new ImsLine { ItemId = item.Id, Number = item.Number, Name = item.Name, Qty = 1, Price = 1000 });
            // Returns what Validate returns. The home test compares it by reference with a list
            // row's Tag, and the sales test finds it with IndexOf in the window's shown list, so
            // it is the same object the window later displays.
            return ims.Validate(d);
        }

        /// <summary>
        /// The item starts with 2 in stock; the one-unit invoice leaves 1. The summary's first
        /// three rows are expected to read: the invoice's net with DZD, 0, and 1.
        /// </summary>
        [Fact]
        public void HomeSummaryCountsTheDayAndOpensTheRecentDocument()
        {
            using (var w = new Window("home"))
            {
                var ims = w.Get<ImsStore>("ims");
                TestGuard.SyntheticCompany(ims);
                var item = ims.AddItem("Cummins", "3978818", "BEARING", "", 5200, 5, 2, 3000, "", true, "main", "");
                // The base currency is confirmed before invoicing so the summary can label the
                // day's amount in DZD.
                ims.ConfirmCurrencyBaseline("DZD", true);
                var doc = Invoice(ims, item);
                // Items and invoices added straight through the store show up on the home page
                // only after this refresh.
                w.Press("refreshHome");
                // Column 1 holds the values; only the first three rows are compared, because the
                // rows after them list recent documents.
                var rows = w.Find<System.Windows.Forms.ListView>("homeSummary");
                // Today's invoiced amount, and the one item now at its reorder level.
                Assert.Equal(doc.Net.ToString("N2") + " DZD|0|1", string.Join("|", Rows(rows, 1).Split('|').Take(3)));
                // Single fails unless exactly one summary row carries this invoice as its Tag.
                var recent = rows.Items.Cast<System.Windows.Forms.ListViewItem>().Single(i => i.Tag == doc);
                Assert.EndsWith(doc.No, recent.SubItems[1].Text);
                // Opening that row must switch the main tabs to the Sales page.
                w.Call("OpenHomeRow", doc);
                Assert.Same(w.Get<System.Windows.Forms.TabPage>("pgSales"), w.Get<System.Windows.Forms.TabControl>("mainTabs").SelectedTab);
            }
        }

        [Fact]
        public void InventoryListSearchesShowsHistoryAndRestoresAnArchivedItem()
        {
            using (var w = new Window("inventory"))
            {
                var ims = w.Get<ImsStore>("ims");
                // Opening stock is 20 at 3000. The receipt of 10 at 3600 below brings it to 30,
                // which the list shows in column 4.
                var a = ims.AddItem("Cummins", "3978818", "BEARING,MAIN", "A-12", 5200, 5, 20, 3000, "", true, "main", "");
                ims.AddItem("Fleetguard", "LF9325", "FILTER", "B-01", 900, 0, 3, 500, "", true, "main", "");
                ims.Receive(a.Id, 10, 3600, "Supplier Y", "SUP-1", "", "IN", "main");
                // The inventory page is selected first, then refreshed explicitly, before the list
                // is read.
                w.Get<System.Windows.Forms.TabControl>("mainTabs").SelectedTab = w.Get<System.Windows.Forms.TabPage>("pgInv");
                w.Call("RefreshInventory");
                var list = w.Get<System.Windows.Forms.ListView>("invList");
                Assert.Equal("3978818|LF9325", Rows(list));
                // Setting the search text filters the list at once, without another refresh.
                // "filter" matches the lowercase form of the FILTER description.
                w.Get<System.Windows.Forms.TextBox>("invSearch").Text = "filter";
                Assert.Equal("LF9325", Rows(list));
                // The item's barcode label, as InventoryBarcode.Value gives it, also finds the
                // item.
                w.Get<System.Windows.Forms.TextBox>("invSearch").Text = InventoryBarcode.Value(ims, a.Id);
                Assert.Equal("3978818", Rows(list));
                // A hyphen inside the typed number still matches 3978818.
                w.Get<System.Windows.Forms.TextBox>("invSearch").Text = "3978-818";
                Assert.Equal("3978818", Rows(list));
                Assert.Equal("30", list.Items[0].SubItems[4].Text);
                list.Items[0].Selected = true;
                Window.Press(w.Get<System.Windows.Forms.Button>("invHistoryB"));
                // Two history rows: the INI opening move and the IN receipt.
                Assert.Equal(2, w.Get<System.Windows.Forms.ListView>("fHist").Items.Count);
                // Archiving asks first (a quiet run answers no); an archived item leaves the list and
                // the lifecycle button brings it back.
                var spare = ims.AddItem("Fleetguard", "FF5052", "FILTER", "", 900, 0, 0, 0, "", false, "main", "");
                // The search is narrowed to the spare item, which has no stock, so it is the only
                // row and can be selected as row 0.
                w.Get<System.Windows.Forms.TextBox>("invSearch").Text = "FF5052";
                list.Items[0].Selected = true;
                var archive = w.Get<System.Windows.Forms.Button>("lifeArchiveItem");
                // Boxes counts the message boxes shown so far; BoxesSince returns the text of
                // those shown after that count.
                int boxes = w.Boxes;
                Window.Press(archive);
                // A non-empty text proves the question was asked; the quiet answer then leaves the
                // item unarchived, as the next assert checks.
                Assert.NotEqual("", w.BoxesSince(boxes));
                Assert.False(ims.IsItemArchived(spare.Id));
                // The item is archived directly. After the refresh the search for FF5052 matches
                // nothing, because archived items are left out of the list.
                ims.SetItemArchived(spare.Id, true);
                w.Call("RefreshInventory");
                Assert.Equal("", Rows(list));
                // Showing archived items brings the row back without an explicit refresh, so row 0
                // can be selected at once.
                w.Get<System.Windows.Forms.CheckBox>("lifeShowArchivedItems").Checked = true;
                list.Items[0].Selected = true;
                // On an archived item the same button restores it, with no question in the way:
                // the item is unarchived right after the press.
                Window.Press(archive);
                Assert.False(ims.IsItemArchived(spare.Id));
            }
        }

        [Fact]
        public void GlobalSearchFindsStockCustomersAndDocuments()
        {
            using (var w = new Window("global"))
            {
                var ims = w.Get<ImsStore>("ims");
                TestGuard.SyntheticCompany(ims);
                var item = ims.AddItem("Cummins", "3978818", "BEARING", "", 5200, 5, 2, 3000, "", true, "main", "");
                var doc = Invoice(ims, item);
                // Modal is given the dialog's name, what to do while the dialog is open, and the
                // action that opens it from the Search menu.
                ShellTests.Modal("GlobalSearchDialog", dialog =>
                {
                    Window.Find<System.Windows.Forms.TextBox>(dialog, "globalQuery").Text = "3978";
                    var results = Window.Find<System.Windows.Forms.ListView>(dialog, "globalResults");
                    // Results may arrive after the query changes, so the loop pumps messages and
                    // sleeps 50 ms, up to 40 times (about 2 s), before the assert.
                    for (int i = 0; i < 40 && results.Items.Count == 0; i++) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(50); }
                    Assert.Contains("3978818", Rows(results, 1));
                    // The second query is the invoice number, so the search covers documents as
                    // well as stock.
                    Window.Find<System.Windows.Forms.TextBox>(dialog, "globalQuery").Text = doc.No;
                    for (int i = 0; i < 40 && !Rows(results, 1).Contains(doc.No); i++) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(50); }
                    Assert.Contains(doc.No, Rows(results, 1));
                }, () => Window.Press(w.Get<System.Windows.Forms.ToolStripMenuItem>("globalSearchMenu")));
            }
        }

        [Fact]
        public void GettingStartedChecklistOpensTheChosenStep()
        {
            using (var w = new Window("checklist"))
            {
                // Pressing the quote step must leave the window on the Sales page with quotations
                // (QUO) selected, and must write the started state to getting-started.txt in the
                // workspace.
                ShellTests.Modal("gettingStarted", dialog => Window.Press(Window.Find<System.Windows.Forms.Button>(dialog, "gettingStarted_quote")),
                    () => w.Call("ShowGettingStarted"));
                Assert.Same(w.Get<System.Windows.Forms.TabPage>("pgSales"), w.Get<System.Windows.Forms.TabControl>("mainTabs").SelectedTab);
                Assert.Equal("QUO", w.Call("SalesDocumentsSelectedType"));
                Assert.Contains("started", File.ReadAllText(Path.Combine(w.Ws, "getting-started.txt")));
            }
        }

        [Fact]
        public void CustomerCardAndPaymentAreEnteredFromTheCustomersTab()
        {
            using (var w = new Window("customers"))
            {
                var ims = w.Get<ImsStore>("ims");
                TestGuard.SyntheticCompany(ims);
                // The customer form is filled through its private boxes array: index 0 takes the
                // name and index 1 the city.
                ShellTests.Modal("CustomerForm", dialog =>
                {
                    var boxes = (System.Windows.Forms.TextBox[])ShellTests.Private(dialog, "boxes");
                    boxes[0].Text = "Sarl Atlas"; boxes[1].Text = "Oran";
                    Window.Press(dialog.AcceptButton);
                }, () => Window.Press(w.Get<System.Windows.Forms.Button>("cNewB")));
                var customer = ims.Customers.Values.Single(c => c.Name == "Sarl Atlas");
                var item = ims.AddItem("Cummins", "3978818", "BEARING", "", 5200, 5, 2, 3000, "", true, "main", "");
                // The invoice gives the customer 1000 + 19 % TVA = 1190 owed on TERME. The 500
                // payment below leaves 690, which the customers list must show.
                Invoice(ims, item, customer.Id);
                w.Call("RefreshClients");
                var list = w.Get<System.Windows.Forms.ListView>("cList");
                // The pay form is opened from the Customers tab with the customer list just
                // refreshed.
                ShellTests.Modal("PayForm", dialog =>
                {
                    var pick = (System.Windows.Forms.ComboBox)ShellTests.Private(dialog, "cust");
                    // The combo index is taken from the dialog's private custs list, so this
                    // relies on the combo listing customers in the same order.
                    pick.SelectedIndex = ((List<ImsCustomer>)ShellTests.Private(dialog, "custs")).FindIndex(c => c.Id == customer.Id);
                    ((System.Windows.Forms.TextBox)ShellTests.Private(dialog, "amount")).Text = "500";
                    Window.Press(ShellTests.Private(dialog, "ok"));
                    // An empty error label after OK means the payment was accepted.
                    Assert.Equal("", ((System.Windows.Forms.Label)ShellTests.Private(dialog, "lErr")).Text);
                }, () => Window.Press(w.Get<System.Windows.Forms.Button>("cPayB")));
                // The status line names the paid customer; column 2 of that customer's row holds
                // the balance.
                Assert.Contains("Sarl Atlas", w.Get<System.Windows.Forms.Control>("cStatus").Text);
                Assert.Contains("690", Enumerable.Range(0, list.Items.Count).Select(i => list.Items[i]).Single(i => i.Text == "Sarl Atlas").SubItems[2].Text);
            }
        }

        [Fact]
        public void OpeningBalanceIsImportedVoidedAndTheCustomerRestored()
        {
            using (var w = new Window("reprise"))
            {
                var ims = w.Get<ImsStore>("ims");
                TestGuard.SyntheticCompany(ims);
                w.Get<System.Windows.Forms.TabControl>("mainTabs").SelectedTab = w.Get<System.Windows.Forms.TabPage>("pgClients");
                string file = Path.Combine(w.Ws, "soldes.tsv");
                // The file has a header row and one balance of 1500 for a new customer, due
                // 2024-02-15, so it is already overdue.
                File.WriteAllText(file, "Client\tRef\tDate\tDue\tAmount\nSarl Atlas\tOB-1\t2024-01-15\t2024-02-15\t1500\n");
                ShellTests.Modal("RepriseForm", dialog =>
                {
                    // FileAnswer supplies the path to the file picker opened by the dialog's Open
                    // button, found by its label text.
                    ShellTests.FileAnswer(file, () => Window.Press(Labelled(dialog, L.T("erpRepOpen"))));
                    // The import must leave the error label empty and create the customer Sarl
                    // Atlas.
                    Window.Press(ShellTests.Private(dialog, "import"));
                    Assert.Equal("", ((System.Windows.Forms.Label)ShellTests.Private(dialog, "lErr")).Text);
                }, () => Window.Press(w.Get<System.Windows.Forms.Button>("cRepriseB")));
                var customer = ims.Customers.Values.Single(c => c.Name == "Sarl Atlas");
                var list = w.Get<System.Windows.Forms.ListView>("cList");
                // Reads column 2 of the first row every time it is called, so the later check sees
                // the value after the void.
                Func<string> balance = () => list.Items[0].SubItems[2].Text;
                // Selecting the only customer makes the open items listed below that customer's.
                list.SelectedIndices.Add(0);
                // Due in 2024, the balance is overdue.
                Assert.True(balance().Contains("1") && list.Items[0].SubItems[3].Text.Contains("1"), list.Items[0].SubItems[3].Text);
                // The opening balance is voided with a reason from the account's open items.
                var items = w.Get<System.Windows.Forms.ListView>("cItems");
                // cItemTags runs parallel to the rows of cItems; the position of the first
                // OpenItem tag is the row of the imported balance.
                items.Items[w.Get<List<object>>("cItemTags").FindIndex(t => t is OpenItem)].Selected = true;
                // The reason dialog is opened by the void button, and its reason box is filled
                // before it is accepted.
                ShellTests.Modal("ReasonForm", dialog =>
                {
                    ((System.Windows.Forms.TextBox)ShellTests.Private(dialog, "box")).Text = "entered twice";
                    Window.Press(dialog.AcceptButton);
                }, () => Window.Press(w.Get<System.Windows.Forms.Button>("lifeVoidPayment")));
                // After the void, no digit 1 is left in the balance text, so the 1500 is no longer
                // owed.
                Assert.DoesNotContain("1", balance());
                // Archiving asks first; an archived customer is restored without a question.
                int boxes = w.Boxes;
                // With Quiet forced the archive question is answered no: its text names the
                // customer and the customer stays unarchived.
                Window.Press(w.Get<System.Windows.Forms.Button>("lifeArchiveCustomer"));
                Assert.True(w.BoxesSince(boxes).Contains("Sarl Atlas") && !ims.IsCustomerArchived(customer.Id));
                // The customer is archived directly; pressing the same button then restores it
                // without asking.
                ims.SetCustomerArchived(customer.Id, true);
                Window.Press(w.Get<System.Windows.Forms.Button>("lifeArchiveCustomer"));
                Assert.False(ims.IsCustomerArchived(customer.Id));
            }
        }

        [Fact]
        public void DraftExchangeRateAndStampAreSetFromTheSalesTab()
        {
            using (var w = new Window("draft-rate"))
            {
                var ims = w.Get<ImsStore>("ims");
                TestGuard.SyntheticCompany(ims);
                // The ledger's base currency is confirmed once on the Currency tab.
                w.Get<System.Windows.Forms.TextBox>("currencyBaseCode").Text = "DZD";
                w.Get<System.Windows.Forms.CheckBox>("currencyConfirm").Checked = true;
                int boxes = w.Boxes;
                Window.Press(w.Get<System.Windows.Forms.Button>("currencyConfirmButton"));
                // Any message boxes shown are put in the failure text, so a refused confirmation
                // explains itself.
                Assert.True(CurrencyLedger.Confirmed(ims), w.BoxesSince(boxes));
                w.Get<System.Windows.Forms.TabControl>("mainTabs").SelectedTab = w.Get<System.Windows.Forms.TabPage>("pgSales");
                // A new draft is opened on the Sales page before the rate dialog is used.
                w.Call("NewDoc");
                // The rate form's private fields take EUR at 150, a source text and a stamp of 200
                // that is marked as entered by hand, and it is saved through the button labelled
                // moneySave.
                ShellTests.Modal("CurrencyRateForm", dialog =>
                {
                    ((System.Windows.Forms.TextBox)ShellTests.Private(dialog, "original")).Text = "EUR";
                    ((System.Windows.Forms.TextBox)ShellTests.Private(dialog, "rate")).Text = "150";
                    ((System.Windows.Forms.TextBox)ShellTests.Private(dialog, "source")).Text = "bank notice";
                    ((System.Windows.Forms.TextBox)ShellTests.Private(dialog, "stamp")).Text = "200";
                    ((System.Windows.Forms.CheckBox)ShellTests.Private(dialog, "manual")).Checked = true;
                    Window.Press(Labelled(dialog, CurrencyText.T("moneySave")));
                }, () => Window.Press(w.Get<System.Windows.Forms.Button>("currencySalesButton")));
                var draft = w.Get<ImsDoc>("sCur");
                // All four values must reach the current draft in the window, and the failure text
                // shows what did arrive.
                Assert.True(draft.Currency == "EUR" && draft.FxRate == 150 && draft.ManualStampConfirmed && draft.Timbre == 200,
                    draft.Currency + " " + draft.FxRate + " " + draft.Timbre + " " + w.BoxesSince(boxes));
            }
        }

        [Fact]
        public void IncomingOrderBecomesAnInvoiceDraftAndAFutureOrder()
        {
            using (var w = new Window("incoming"))
            {
                var ims = w.Get<ImsStore>("ims");
                TestGuard.SyntheticCompany(ims);
                ims.AddItem("Cummins", "3978818", "BEARING", "", 5200, 5, 5, 3000, "", true, "main", "");
                // The base currency is confirmed before the order is imported.
                ims.ConfirmCurrencyBaseline("DZD", true);
                string csv = Path.Combine(w.Ws, "po.csv");
                // A one-line order for 2 units of the stocked bearing, in CSV with a header row.
                File.WriteAllText(csv, "Brand,Reference,Description,Quantity\nCummins,3978818,BEARING,2\n");
                w.Get<System.Windows.Forms.TabControl>("mainTabs").SelectedTab = w.Get<System.Windows.Forms.TabPage>("pgSales");
                // Boxes are counted before the import so the draft assert can report anything
                // shown during it.
                int boxes = w.Boxes;
                // The modal calls nest, and the innermost one acts first. Pressing
                // salesIncomingOrder opens the file picker, which gets the CSV. The part review
                // form is then accepted through its private AcceptReview method, the company and
                // warehouse dialog gets its first two text boxes filled and its allocation button
                // pressed, and the preview is accepted last.
                ShellTests.Modal("IncomingOrderPreviewForm", preview => Window.Press(preview.AcceptButton), () =>
                    ShellTests.Modal("Review originating company and warehouse", context =>
                    {
                        // The context dialog's text boxes are taken in the order All walks them,
                        // so index 0 is the first box the walk meets.
                        var boxes2 = All(context).OfType<System.Windows.Forms.TextBox>().ToList();
                        boxes2[0].Text = "Sarl Atlas"; boxes2[1].Text = "Oran";
                        Window.Press(Labelled(context, "Review allocation"));
                    }, () => ShellTests.Modal("ImportedPartReviewForm", review => review.GetType().GetMethod("AcceptReview", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(review, null),
                        () => ShellTests.FileAnswer(csv, () => Window.Press(w.Get<System.Windows.Forms.Control>("salesIncomingOrder"))))));
                var draft = w.Get<ImsDoc>("sCur");
                // The result is an unnumbered FAC draft (No is empty) with the single imported
                // line of 2 units.
                Assert.True(draft.Type == "FAC" && draft.No == "" && draft.Lines.Single().Number == "3978818" && draft.Lines.Single().Qty == 2, w.BoxesSince(boxes));
                // With the draft's line removed nothing unsaved is at stake, and Future Orders lists
                // the accepted request.
                w.Get<System.Windows.Forms.ListView>("sLines").Items[0].Selected = true;
                // With the line removed the draft holds nothing unsaved, so Future Orders opens
                // without a question and shows the one accepted request.
                Window.Press(w.Get<System.Windows.Forms.Button>("sRemoveLine"));
                ShellTests.Modal("FutureOrderForm", orders => Assert.Equal(1, ((System.Windows.Forms.ListView)ShellTests.Private(orders, "list")).Items.Count),
                    () => Window.Press(w.Get<System.Windows.Forms.Control>("salesFutureOrders")));
            }
        }

        // A picture's lines go to review with the lines that carry no number folded away.
        [Fact]
        public void PictureReviewFoldsTheLinesWithoutANumber()
        {
            using (var w = new Window("review-fold"))
            {
                var doc = new ImportedPartDocument();
                // One line has a reference; the other has only page text and is excluded.
                doc.Lines.Add(new ImportedPartLine { SourceLineId = "l1", Row = 1, Reference = "3978818", Description = "BEARING", OriginalText = "3978818 BEARING" });
                doc.Lines.Add(new ImportedPartLine { SourceLineId = "l2", Row = 2, OriginalText = "Page 1", Included = false });
                bool[] shown = null;
                ShellTests.Modal("ImportedPartReviewForm", review =>
                {
                    // Pending messages are handled first so the grid has applied its row
                    // visibility before it is read.
                    System.Windows.Forms.Application.DoEvents();
                    shown = ((System.Windows.Forms.DataGridView)ShellTests.Private(review, "grid")).Rows.Cast<System.Windows.Forms.DataGridViewRow>().Select(r => r.Visible).ToArray();
                }, () => w.Call("ReviewImportedDocument", doc, null, false, true));
                // The numbered line stays visible and the excluded line without a number is
                // hidden.
                Assert.Equal(new[] { true, false }, shown);
            }
        }

        [Fact]
        public void ManufacturerQuoteOfTheSelectedItemsBecomesASalesQuotation()
        {
            using (var w = new Window("maker-quote"))
            {
                var ims = w.Get<ImsStore>("ims");
                TestGuard.SyntheticCompany(ims);
                ims.AddItem("Cummins", "3978818", "BEARING", "", 5200, 5, 5, 3000, "", true, "main", "");
                w.Get<System.Windows.Forms.TabControl>("mainTabs").SelectedTab = w.Get<System.Windows.Forms.TabPage>("pgInv");
                w.Call("RefreshInventory");
                // The selected inventory row is what the quote form works on.
                w.Get<System.Windows.Forms.ListView>("invList").Items[0].Selected = true;
                // Captures the quote form's status text so that a failed assert shows what the
                // form reported.
                string said = "";
                ShellTests.Modal("inventoryQuoteForm", quote =>
                {
                    Window.Find<System.Windows.Forms.ComboBox>(quote, "quote-customer").Text = "Sarl Atlas";
                    Window.Press(Window.Find<System.Windows.Forms.Button>(quote, "quote-create"));
                    said = Window.Find<System.Windows.Forms.Label>(quote, "quote-status").Text;
                }, () => Window.Press(w.Get<System.Windows.Forms.Button>("inventoryQuoteButton")));
                var draft = w.Get<ImsDoc>("sCur");
                // The new quotation has the one selected item at its sale price of 5200, and the
                // Sales page has QUO selected.
                Assert.True((string)w.Call("SalesDocumentsSelectedType") == "QUO" && draft.Lines.Single().Number == "3978818" && draft.Lines.Single().Price == 5200, said);
                // The customer typed into the quote form carries over to the sales draft's
                // customer field.
                Assert.Equal("Sarl Atlas", w.Get<System.Windows.Forms.Control>("sCustomer").Text);
                Assert.Same(w.Get<System.Windows.Forms.TabPage>("pgSales"), w.Get<System.Windows.Forms.TabControl>("mainTabs").SelectedTab);
            }
        }

        [Fact]
        public void RequestForQuotationIsExportedAsAWorkbook()
        {
            using (var w = new Window("rfq-export"))
            {
                ((RfqStore)w.Call("Rfq")).AddLine("Cummins", "KK1004", "Water pump", 2m);
                // The request line is saved before the dialog opens, so the dialog's grid shows
                // exactly that one row.
                w.Call("RfqSave");
                string xlsx = Path.Combine(w.Ws, "request.xlsx");
                ShellTests.Modal("rfqRequest", request =>
                {
                    Assert.Equal(1, Window.Find<System.Windows.Forms.DataGridView>(request, "rfqLines").Rows.Count);
                    // FileAnswer supplies the .xlsx path to the save dialog opened by the Excel
                    // button.
                    ShellTests.FileAnswer(xlsx, () => Window.Press(Window.Find<System.Windows.Forms.Button>(request, "rfq-excel")));
                }, () => Window.Press(w.Get<System.Windows.Forms.Button>("btnRfqOpen")));
                // An xlsx file is a zip archive; ZipText reads its text so the part number can be
                // found in the workbook.
                Assert.Contains("KK1004", SupplierDeskTests.ZipText(File.ReadAllBytes(xlsx)));
            }
        }

        internal static System.Windows.Forms.Button Labelled(System.Windows.Forms.Control root, string text)
        {
            // Takes the first button anywhere under root whose text matches exactly; First throws
            // when none does, so a missing or renamed label fails the test at this point.
            return All(root).OfType<System.Windows.Forms.Button>().First(b => b.Text == text);
        }

        internal static IEnumerable<System.Windows.Forms.Control> All(System.Windows.Forms.Control root)
        {
            // Walks the whole control tree depth first, returning each parent before its children.
            foreach (System.Windows.Forms.Control c in root.Controls) { yield return c; foreach (var d in All(c)) yield return d; }
        }

        [Fact]
        public void SalesDraftDetailsAndRegistrationAreKeptAndAnInvoiceIsCopied()
        {
            using (var w = new Window("sales-docs"))
            {
                var ims = w.Get<ImsStore>("ims");
                TestGuard.SyntheticCompany(ims);
                var item = ims.AddItem("Cummins", "3978818", "BEARING", "", 5200, 5, 5, 3000, "", true, "main", "");
                var invoice = Invoice(ims, item);
                w.Get<System.Windows.Forms.TabControl>("mainTabs").SelectedTab = w.Get<System.Windows.Forms.TabPage>("pgSales");
                w.Call("NewDoc");
                // The details dialog is opened from the Sales page with a new draft in place.
                ShellTests.Modal("salesDocumentDetailsDialog", dialog =>
                {
                    var grid = Window.Find<System.Windows.Forms.DataGridView>(dialog, "salesDocumentDetailsFields");
                    // Rows are keyed by their key cell; Single fails unless exactly one row is
                    // paymentTerms.
                    grid.Rows.Cast<System.Windows.Forms.DataGridViewRow>().Single(r => (string)r.Cells["key"].Value == "paymentTerms").Cells["value"].Value = "30 days net";
                    Window.Press(Labelled(dialog, L.T("btnSave")));
                }, () => Window.Press(w.Get<System.Windows.Forms.Button>("sDocumentDetails")));
                // The edited terms are stored in the draft's metadata string and read back with
                // Decode.
                Assert.Equal("30 days net", SalesDocumentDetails.Decode(w.Get<string>("sDocumentMetadata")).PaymentTerms);
                // The customer's registration IDs, in the form of the customer's country.
                w.Get<System.Windows.Forms.Control>("sCustomer").Text = "Sarl Atlas";
                ShellTests.Modal("salesCustomerRegistrationDialog", dialog =>
                {
                    // The first registration field receives the value, and the saved JSON must
                    // contain it.
                    Window.Find<System.Windows.Forms.DataGridView>(dialog, "salesRegistrationFields").Rows[0].Cells["value"].Value = "000016001234567";
                    Window.Press(Labelled(dialog, L.T("btnSave")));
                }, () => Window.Press(w.Get<System.Windows.Forms.Button>("sRegistrationEdit")));
                Assert.Contains("000016001234567", w.Get<string>("sRegistrationJson"));
                // Copy: the issued invoice picked in the list becomes a new draft with its lines.
                w.Call("RefreshDocs");
                var docs = w.Get<System.Windows.Forms.ListView>("sDocs");
                // sDocsShown runs parallel to the rows of sDocs, so IndexOf gives the invoice's
                // row to select.
                docs.Items[w.Get<List<ImsDoc>>("sDocsShown").IndexOf(invoice)].Selected = true;
                int boxes = w.Boxes;
                Window.Press(w.Get<System.Windows.Forms.Button>("sCopyDocument"));
                var draft = w.Get<ImsDoc>("sCur");
                // The copy is a new, unnumbered and editable draft holding the invoice's one line.
                Assert.True(draft != invoice && draft.No == "" && draft.Lines.Single().Number == "3978818" && !w.Get<bool>("sReadOnly"));
                // Exactly one box is shown, the draftReview text, and nothing else.
                Assert.Equal(SalesDocumentText.Get("draftReview"), w.BoxesSince(boxes));
            }
        }

        [Fact]
        public void PurchaseOrderIsWrittenPlacedAndReceivedFromThePurchasingTab()
        {
            using (var w = new Window("purchasing"))
            {
                var ims = w.Get<ImsStore>("ims");
                // Starts with 2 in stock; receiving the 5 ordered brings it to 7.
                var item = ims.AddItem("Cummins", "3978818", "BEARING", "", 5200, 5, 2, 3000, "", true, "main", "");
                w.Get<System.Windows.Forms.TabControl>("mainTabs").SelectedTab = w.Get<System.Windows.Forms.TabPage>("pgPurchasing");
                Window.Press(w.Get<System.Windows.Forms.Button>("poNew"));
                w.Get<System.Windows.Forms.TextBox>("poSupplier").Text = "Shanghai Bearings";
                // The supplier's registration IDs, in the form of the chosen country.
                var country = w.Get<System.Windows.Forms.ComboBox>("poSupplierCountry");
                // The registration dialog builds its fields from the chosen country, so DZ is set
                // first.
                country.SelectedItem = country.Items.Cast<CompanyCountry>().First(c => c.Code == "DZ");
                ShellTests.Modal("partyRegistrationDialog", dialog =>
                {
                    Window.Find<System.Windows.Forms.DataGridView>(dialog, "partyRegistrationFields").Rows[0].Cells["value"].Value = "000016001234567";
                    Window.Press(Window.Find<System.Windows.Forms.Button>(dialog, "registrationSave"));
                }, () => Window.Press(w.Get<System.Windows.Forms.Button>("poSupplierRegistration")));
                // The add dialog is found by its title, the poAdd text; its only list's first row
                // is the bearing.
                ShellTests.Modal(PurchaseText.T("poAdd"), dialog =>
                {
                    All(dialog).OfType<System.Windows.Forms.ListView>().Single().Items[0].Selected = true;
                    Window.Press(Labelled(dialog, PurchaseText.T("poAdd")));
                }, () => Window.Press(w.Get<System.Windows.Forms.Button>("poAdd")));
                var lines = w.Get<System.Windows.Forms.DataGridView>("poLines");
                // The added line takes the item's number; the quantity and price are typed into
                // the grid cells.
                Assert.Equal("3978818", lines.Rows[0].Cells["number"].Value);
                lines.Rows[0].Cells["quantity"].Value = "5";
                lines.Rows[0].Cells["price"].Value = "3100";
                // Boxes are counted once here, so both later BoxesSince checks must stay empty
                // from the save onward.
                int boxes = w.Boxes;
                Window.Press(w.Get<System.Windows.Forms.Button>("poSave"));
                Window.Press(w.Get<System.Windows.Forms.Button>("poPlace"));
                Assert.Equal("", w.BoxesSince(boxes));
                var order = w.Get<PurchaseOrder>("poCurrent");
                // Saved and then placed, the order is ordered, keeps the supplier's registration
                // and appears in the orders list.
                Assert.Equal("ordered", order.Status);
                Assert.Contains("000016001234567", order.SupplierRegistration);
                Assert.Contains(order.Id, Rows(w.Get<System.Windows.Forms.ListView>("poOrders")));
                // The receive dialog receives everything (poAll) and posts it (poPost).
                ShellTests.Modal("PurchaseReceiveForm", dialog =>
                {
                    Window.Press(Labelled(dialog, PurchaseText.T("poAll")));
                    Window.Press(Labelled(dialog, PurchaseText.T("poPost")));
                }, () => Window.Press(w.Get<System.Windows.Forms.Button>("poReceive")));
                Assert.Equal("", w.BoxesSince(boxes));
                // 2 + 5 = 7 in stock, and the line shows 5 received.
                Assert.Equal(7, ims.Items[item.Id].Qty);
                Assert.Equal("5", Convert.ToString(lines.Rows[0].Cells["received"].Value));
                // Print writes the order's page and hands it to the browser (none here: the user is told).
                Window.Press(w.Get<System.Windows.Forms.Button>("poPrint"));
                Assert.Contains("Shanghai Bearings", File.ReadAllText(Path.Combine(ims.Folder, "purchasing", "prints", order.Id + ".html")));
            }
        }

        [Fact]
        public void ReportsListTheSoldProductsAndExportTheTable()
        {
            using (var w = new Window("reports"))
            {
                var ims = w.Get<ImsStore>("ims");
                TestGuard.SyntheticCompany(ims);
                Invoice(ims, ims.AddItem("Cummins", "3978818", "BEARING", "", 5200, 5, 5, 3000, "", true, "main", ""));
                w.Get<System.Windows.Forms.TabControl>("mainTabs").SelectedTab = w.Get<System.Windows.Forms.TabPage>("pgRep");
                // The Reports page hosts the analytics view; it must be refreshed before its
                // products list holds the invoiced item.
                var view = w.Get<BusinessAnalyticsDashboard>("businessAnalytics");
                Window.Press(view.RefreshButton);
                view.Tabs.SelectedTab = view.Tabs.TabPages["products"];
                // Searches every cell of every row, so the number may sit in any column.
                Assert.Contains("3978818", string.Join("|", view.Products.Items.Cast<System.Windows.Forms.ListViewItem>().SelectMany(i => i.SubItems.Cast<System.Windows.Forms.ListViewItem.ListViewSubItem>()).Select(x => x.Text)));
                // The CSV path lies beside the workspace folder rather than in it, so the finally
                // block deletes it itself.
                string csv = Path.Combine(w.Ws, "..", Path.GetFileName(w.Ws) + "-report.csv");
                try
                {
                    ShellTests.FileAnswer(csv, () => Window.Press(view.ExportButton));
                    // The status text goes into the failure message when no file was written.
                    Assert.True(File.Exists(csv), view.Status.Text);
                    Assert.Contains("3978818", File.ReadAllText(csv));
                }
                finally { File.Delete(csv); }
            }
        }

        [Fact]
        public void PlanAndFeaturesOpensAModuleAndTheLeaseGatesItsPage()
        {
            using (var w = new Window("plan"))
            {
                ShellTests.Modal("Plan & features", dialog =>
                {
                    var list = Window.Find<System.Windows.Forms.ListView>(dialog, "planFeatureList");
                    // The purchasing module is chosen in the plan list and opened; the main tabs
                    // must move to the Purchasing page.
                    list.Items["purchasing"].Selected = true;
                    Window.Press(Window.Find<System.Windows.Forms.Button>(dialog, "planFeatureOpen"));
                }, () => w.Press("planFeatures"));
                Assert.Same(w.Get<System.Windows.Forms.TabPage>("pgPurchasing"), w.Get<System.Windows.Forms.TabControl>("mainTabs").SelectedTab);
                var body = w.Find<System.Windows.Forms.Panel>("planBody-purchasing");
                // Under the lease from the window's setup the purchasing page's body is enabled.
                Assert.True(body.Enabled);
                // A new lease without purchasing is granted; after pumping messages the purchasing
                // body is disabled while stock stays enabled.
                Lease.Grant("parts", "stock", "sales");
                w.Pump();
                Assert.False(body.Enabled);
                Assert.True(w.Find<System.Windows.Forms.Panel>("planBody-stock").Enabled);
                // The plan dialog must then show a different state in column 2 for stock and for
                // purchasing.
                ShellTests.Modal("Plan & features", dialog =>
                    Assert.NotEqual(Window.Find<System.Windows.Forms.ListView>(dialog, "planFeatureList").Items["stock"].SubItems[2].Text,
                        Window.Find<System.Windows.Forms.ListView>(dialog, "planFeatureList").Items["purchasing"].SubItems[2].Text), () => w.Press("planFeatures"));
            }
        }

        [Fact]
        public void SharedRecordsArePublishedAndOpenedWithTheirCode()
        {
            using (var w = new Window("shared"))
            {
                var ims = w.Get<ImsStore>("ims");
                TestGuard.SyntheticCompany(ims);
                ims.AddItem("Cummins", "3978818", "BEARING", "", 5200, 5, 5, 3000, "", true, "main", "");
                // The share file is written to its own temp folder, which the finally block
                // deletes, away from the workspace.
                string file = Path.Combine(Lease.TempDir("shared-out"), "stock.kkshare"), code = null;
                try
                {
                    var menu = w.Get<System.Windows.Forms.ToolStripMenuItem>("businessBackupMenu");
                    // The menu is opened first, and the publish item must then be enabled.
                    ShellTests.Opening(menu);
                    Assert.True(w.Get<System.Windows.Forms.ToolStripMenuItem>("sharedRecordPublish").Enabled);
                    ShellTests.Modal("SharedRecordForm", dialog =>
                    {
                        Window.Find<System.Windows.Forms.TextBox>(dialog, "sharedFile").Text = file;
                        var scope = Window.Find<System.Windows.Forms.ComboBox>(dialog, "sharedRegister");
                        // The register combo is set to the stock scope by matching its display
                        // text.
                        scope.SelectedIndex = Enumerable.Range(0, scope.Items.Count).First(i => scope.Items[i].ToString() == SharedRecordText.Scope(SharedRecordScope.Stock));
                        Window.Press(Window.Find<System.Windows.Forms.Button>(dialog, "sharedAction"));
                        // Publishing reports NewCode, and the code box then holds the code needed
                        // to open the file.
                        Assert.Equal(SharedRecordText.NewCode, Window.Find<System.Windows.Forms.Label>(dialog, "sharedStatus").Text);
                        code = Window.Find<System.Windows.Forms.TextBox>(dialog, "sharedCode").Text;
                    }, () => Window.Press(w.Get<System.Windows.Forms.ToolStripMenuItem>("sharedRecordPublish")));
                    ShellTests.Modal("SharedRecordForm", dialog =>
                    {
                        Window.Find<System.Windows.Forms.TextBox>(dialog, "sharedFile").Text = file;
                        // Dropping the first character and appending x keeps the code's length but
                        // changes it; opening with it shows no rows.
                        Window.Find<System.Windows.Forms.TextBox>(dialog, "sharedCode").Text = code.Substring(1) + "x";
                        Window.Press(Window.Find<System.Windows.Forms.Button>(dialog, "sharedAction"));
                        Assert.Equal(0, Window.Find<System.Windows.Forms.DataGridView>(dialog, "sharedRows").RowCount);
                        Window.Find<System.Windows.Forms.TextBox>(dialog, "sharedCode").Text = code;
                        // With the right code the one stocked item is shown, together with the
                        // publishing company's identity.
                        Window.Press(Window.Find<System.Windows.Forms.Button>(dialog, "sharedAction"));
                        var rows = Window.Find<System.Windows.Forms.DataGridView>(dialog, "sharedRows");
                        Assert.Equal(1, rows.RowCount);
                        Assert.Contains("SYNTHETIC TEST COMPANY", Window.Find<System.Windows.Forms.Label>(dialog, "sharedIdentity").Text);
                    }, () => Window.Press(w.Get<System.Windows.Forms.ToolStripMenuItem>("sharedRecordOpen")));
                }
                finally { Directory.Delete(Path.GetDirectoryName(file), true); }
            }
        }

        // The main window opens the workspace; a second copy finds ims.lock taken and stays read-only,
        // the owner takes the daily copy.
        [Fact]
        public void WorkspaceIsOpenedReadOnlyWhileAnotherCopyHoldsItsLock()
        {
            // A plain store workspace with one item is written first; the two windows below then
            // open the same folder.
            using (var w = new Ws())
            {
                w.Item("3978818", 20, 3000);
                // Override points new stores at this folder and is put back in finally; the pack
                // path is the argument both windows are created with.
                string old = ImsStore.Override, pack = Path.Combine(w.Dir, "kk-cummins.pack");
                // The window's private ims field is read by reflection to inspect the store each
                // window opened.
                var field = typeof(MainForm).GetField("ims", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // The daily copy is expected under backup in a folder named after today's local
                // date with a -v110 suffix.
                string backup = Path.Combine(w.Dir, "backup", DateTime.Now.ToString("yyyy-MM-dd") + "-v110");
                try
                {
                    ImsStore.Override = w.Dir;
                    // The lock file is opened with FileShare.None before the second window starts.
                    // Both usings end together, so the lock is released before the owner window
                    // opens.
                    using (new FileStream(Path.Combine(w.Dir, "ims.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    using (var second = Lease.Track(new MainForm(pack)))
                    {
                        var ims = (ImsStore)field.GetValue(second);
                        // The read-only store still loads the data: it is marked loaded and holds
                        // the one item.
                        Assert.True(ims.Loaded && ims.ReadOnly && ims.Items.Count == 1);
                        Assert.Contains(L.T("imsLocked"), Quiet.Boxes);
                        // Writes are refused with the imsReadOnly text.
                        Assert.Equal(L.T("imsReadOnly"), Refusal(() => ims.Receive(ims.Items.Keys.First(), 1, 1, "", "", "")));
                        // The read-only copy takes no daily copy.
                        Assert.False(Directory.Exists(backup));
                    }
                    using (var owner = Lease.Track(new MainForm(pack)))
                    {
                        Assert.False(((ImsStore)field.GetValue(owner)).ReadOnly);
                        // With the lock free, the store opens writable and writes the day's backup
                        // folder with items.tsv and the .complete-v110 marker.
                        Assert.True(File.Exists(Path.Combine(backup, "items.tsv")) && File.Exists(Path.Combine(backup, ".complete-v110")));
                    }
                }
                finally { ImsStore.Override = old; }
            }
        }

        [Fact]
        public void StockItemIsAddedReceivedEditedAndCounted()
        {
            using (var w = new Ws())
            {
                var a = w.Item("3978818", 20, 3000);
                // The opening quantity is booked as an INI move at the given cost.
                Assert.True(a.Qty == 20 && a.AvgCost == 3000 && w.Ims.Moves.Last().Type == "INI");
                // The same number padded with spaces is refused, so numbers are compared after
                // trimming.
                Assert.NotNull(Refusal(() => w.Item(" 3978818 ", 1, 1)));

                // Weighted average: (20 × 3000 + 10 × 3600) / 30 = 96 000 / 30 = 3200.
                w.Ims.Receive(a.Id, 10, 3600, "Supplier Y", "SUP-1", "", "IN", "main");
                // weighted: (20 x 3000 + 10 x 3600) / 30
                Assert.True(a.Qty == 30 && a.AvgCost == 3200, a.Qty + " @ " + a.AvgCost);

                // Changes the location to B-03 and the sale price to 5500, which the reload must
                // keep.
                w.Ims.EditItem(a.Id, a.Name, "B-03", 5500, 5, "");
                // A blank reason is refused with imsErrReason, and a negative count with
                // imsErrQtyNegative.
                Assert.Equal(L.T("imsErrReason"), Refusal(() => w.Ims.Adjust(a.Id, 28, " ")));
                Assert.Equal(L.T("imsErrQtyNegative"), Refusal(() => w.Ims.Adjust(a.Id, -1, "shelf")));
                // The move count is taken so the refused call can be shown to add no move.
                int moves = w.Ims.Moves.Count;
                // The call passing 31 is refused and the one passing 30, the quantity held after
                // the receipt, is accepted.
                Assert.NotNull(Refusal(() => w.Ims.Adjust(a.Id, 28, "shelf", "main", 31)));
                Assert.Equal(moves, w.Ims.Moves.Count);
                w.Ims.Adjust(a.Id, 28, "counted on the shelf", "main", 30);
                // The count sets the quantity to 28 as an ADJ move and leaves the average cost at
                // 3200.
                Assert.True(a.Qty == 28 && a.AvgCost == 3200 && w.Ims.Moves.Last().Type == "ADJ");

                var back = w.Reload();
                var b = back.Items[a.Id];
                // The reload must agree on every field and report no load warnings.
                Assert.True(b.Qty == 28 && b.AvgCost == 3200 && b.SalePrice == 5500 && b.Location == "B-03" && back.LoadWarnings.Count == 0,
                    b.Qty + " " + b.AvgCost + " " + b.SalePrice + " " + b.Location + " " + string.Join("; ", back.LoadWarnings));
            }
        }

        [Fact]
        public void OnlyAnUnusedItemCanBeDeleted()
        {
            using (var w = new Ws())
            {
                // The item with an opening quantity of 3 has stock and moves; the other starts at
                // zero.
                var used = w.Item("LF9325", 3, 1700);
                var unused = w.Ims.AddItem("Fleetguard", "FF5052", "FILTER", "", 900, 0, 0, 0, "", false, "main", "");
                // Deleting the item with stock is refused, while the unused one is removed.
                Assert.NotNull(Refusal(() => w.Ims.DeleteItem(used.Id)));
                w.Ims.DeleteItem(unused.Id);
                var back = w.Reload();
                // After the reload the used item remains, the deleted one is gone, and no warnings
                // are reported.
                Assert.True(back.Items.ContainsKey(used.Id) && !back.Items.ContainsKey(unused.Id) && back.LoadWarnings.Count == 0);
                // the deleted id is never given to a new item
                Assert.NotEqual(unused.Id, back.AddItem("Fleetguard", "FF5053", "FILTER", "", 900, 0, 0, 0, "", false, "main", "").Id);
            }
        }

        [Fact]
        public void StockIsTransferredBetweenWarehousesOnce()
        {
            using (var w = new Ws())
            {
                var a = w.Item("3978818", 20, 3000);
                // The warehouse name check ignores case: depot oran is refused as a duplicate.
                var depot = w.Ims.CreateWarehouse("Depot Oran");
                Assert.NotNull(Refusal(() => w.Ims.CreateWarehouse("depot oran")));
                // The caller supplies the transfer id; replaying the same id must not move the
                // stock again.
                string id = "WTR-" + Guid.NewGuid().ToString("N");
                // The first call returns 2; replaying the same transfer returns 0.
                Assert.Equal(2, w.Ims.TransferWarehouse(id, a.Id, 4, "main", depot.Id, "to depot"));
                Assert.Equal(0, w.Ims.TransferWarehouse(id, a.Id, 4, "main", depot.Id, "to depot"));
                // The same id with a different quantity is refused rather than treated as a
                // replay.
                Assert.NotNull(Refusal(() => w.Ims.TransferWarehouse(id, a.Id, 5, "main", depot.Id, "to depot")));
                // Moving 5 out of the depot, which holds only 4, is refused.
                Assert.NotNull(Refusal(() => w.Ims.TransferWarehouse("WTR-" + Guid.NewGuid().ToString("N"), a.Id, 5, depot.Id, "main", "")));
                // Deactivating the depot while it holds stock is refused.
                Assert.NotNull(Refusal(() => w.Ims.SetWarehouseActive(depot.Id, false)));

                var back = w.Reload();
                // The reload shows 16 + 4 = 20 in total: a transfer changes neither the item's
                // quantity nor its average cost.
                Assert.True(back.WarehouseQuantity(a.Id, "main") == 16 && back.WarehouseQuantity(a.Id, depot.Id) == 4
                    && back.Items[a.Id].Qty == 20 && back.Items[a.Id].AvgCost == 3000);
            }
        }

        [Fact]
        public void TwoEqualTransfersFromTheWarehouseDialogBothMove()
        {
            using (var w = new Window("wh-transfer"))
            {
                var ims = w.Get<ImsStore>("ims");
                var a = ims.AddItem("Cummins", "3978818", "BEARING,MAIN", "A-12", 5200, 5, 20, 3000, "", true, "main", "");
                var depot = ims.CreateWarehouse("Depot Oran");
                ShellTests.Modal(WarehouseText.T("whTitle"), dialog =>
                {
                    // The amount row: quantity, note and the transfer button; from/to/item keep their defaults (main, depot, the item).
                    var row = dialog.Controls.Find("warehouseBody", true)[0].Controls[4].Controls;
                    var boxes = row.OfType<System.Windows.Forms.TextBox>().ToList();
                    boxes[0].Text = "4"; boxes[1].Text = "to depot";
                    var move = row.OfType<System.Windows.Forms.Button>().Single();
                    // Each press is its own transfer, so two equal presses move 4 + 4 = 8 into the
                    // depot.
                    Window.Press(move); Window.Press(move);
                }, () => Window.Press(w.Get<System.Windows.Forms.Button>("whManageButton")));
                Assert.Equal(8, ims.WarehouseQuantity(a.Id, depot.Id));
            }
        }

        [Fact]
        public void PhoneStocktakeCountIsAppliedOnce()
        {
            using (var w = new Ws())
            {
                var a = w.Item("3978818", 20, 3000);
                var b = w.Item("LF9325", 7, 1700);
                // Capturing a session of the two items registers it locally, so Local lists
                // exactly one.
                var session = StocktakeSessions.Capture(w.Ims, new[] { a.Id, b.Id }, "main", "Shelf A");
                Assert.Single(StocktakeSessions.Local(w.Ims));
                // The session's payload and its lines are read back as JSON; each line's id is
                // what a count refers to.
                var payload = SupplierDeskJson.Obj(session, "payload");
                var lines = SupplierDeskJson.Arr(payload, "lines").Select(SupplierDeskJson.Obj).ToList();
                // what the companion service sends back once the phone count is completed
                var record = new Dictionary<string, object> {
                    { "id", "rec-1" }, { "feature", "stocktake" }, { "payload", payload }, { "state", "completed" },
                    { "expiresAt", DateTime.UtcNow.AddHours(2).ToString("o", CultureInfo.InvariantCulture) },
                    { "counts", new List<object> {
                        new Dictionary<string, object> { { "lineId", StocktakeSessions.Text(lines[0], "id") }, { "quantity", "18" } },
                        new Dictionary<string, object> { { "lineId", StocktakeSessions.Text(lines[1], "id") }, { "quantity", "7" } } } } };
                // An empty reason is refused. The first apply returns 1, and applying the same
                // record again returns 0.
                Assert.NotNull(Refusal(() => w.Ims.ApplyStocktake(session, record, "")));
                Assert.Equal(1, w.Ims.ApplyStocktake(session, record, "phone count"));
                Assert.Equal(0, w.Ims.ApplyStocktake(session, record, "phone count"));
                var back = w.Reload();
                // The counts of 18 and 7 are stored and survive the reload.
                Assert.True(back.Items[a.Id].Qty == 18 && back.Items[b.Id].Qty == 7);

                // a count made before the stock moved is refused
                var late = StocktakeSessions.Capture(w.Ims, new[] { a.Id }, "main", "Shelf B");
                // The late session is captured while the item holds 18; the receipt of 1 raises it
                // to 19 before the count arrives.
                w.Ims.Receive(a.Id, 1, 3000, "", "", "");
                // The late record copies the first one and then replaces its payload, its id and
                // its counts.
                var lateRecord = new Dictionary<string, object>(record);
                lateRecord["payload"] = SupplierDeskJson.Obj(late, "payload");
                lateRecord["id"] = "rec-2";
                lateRecord["counts"] = new List<object> { new Dictionary<string, object> {
                    { "lineId", a.Id.ToString(CultureInfo.InvariantCulture) }, { "quantity", "10" } } };
                // The late count is refused and the quantity stays at 19 after the reload.
                Assert.NotNull(Refusal(() => w.Ims.ApplyStocktake(late, lateRecord, "phone count")));
                Assert.Equal(19, w.Reload().Items[a.Id].Qty);
            }
        }

        [Fact]
        public void BatchScanQueueIsBookedOnce()
        {
            using (var w = new Ws())
            {
                var a = w.Item("3978818", 5, 3000);
                var queue = new InventoryScanBatch(w.Ims, "main");
                // A row captured for the item's barcode in the main warehouse; its quantity is set
                // to 3 by hand.
                var row = w.Ims.CaptureScanRow(a.Id, InventoryBarcode.Value(w.Ims, a.Id), "main");
                row.Quantity = 3;
                queue.Rows.Add(row);
                // An empty reason is refused.
                Assert.NotNull(Refusal(() => w.Ims.ApplyScanBatch(queue, InventoryScanAction.Remove, "")));
                // The lambda sets the quantity to 6 before applying, so the refusal is for
                // removing 6 of the 5 held; the next line sets it back to 3.
                Assert.NotNull(Refusal(() => { row.Quantity = 6; w.Ims.ApplyScanBatch(queue, InventoryScanAction.Remove, "shelf"); }));
                row.Quantity = 3;
                // Adding 3 books once: the first apply returns 1, the replay returns 0, and 5 + 3
                // = 8.
                Assert.Equal(1, w.Ims.ApplyScanBatch(queue, InventoryScanAction.Add, "delivery"));
                Assert.Equal(0, w.Ims.ApplyScanBatch(queue, InventoryScanAction.Add, "delivery"));
                Assert.Equal(8, w.Ims.Items[a.Id].Qty);

                // a queue scanned before the stock moved is refused whole
                var stale = new InventoryScanBatch(w.Ims, "main");
                // The stale queue captures the item at 8; the receipt then raises it to 9 before
                // the queue is applied.
                stale.Rows.Add(w.Ims.CaptureScanRow(a.Id, InventoryBarcode.Value(w.Ims, a.Id), "main"));
                w.Ims.Receive(a.Id, 1, 3000, "", "", "");
                // The whole queue is refused and the quantity stays 9 after the reload.
                Assert.NotNull(Refusal(() => w.Ims.ApplyScanBatch(stale, InventoryScanAction.Verify, "count")));
                Assert.Equal(9, w.Reload().Items[a.Id].Qty);
            }
        }

        [Fact]
        public void BatchScanWindowQueuesRepeatedScansAndBooksThem()
        {
            // The form is placed off screen so it can be shown without covering the desktop.
            using (var w = new Ws())
            using (var form = new InventoryScanBatchForm(w.Ims, "main") { StartPosition = System.Windows.Forms.FormStartPosition.Manual, Location = new System.Drawing.Point(-4000, -4000) })
            {
                // The item is added after the form was built on the same store, and the scans
                // below still find it.
                var a = w.Item("3978818", 5, 3000);
                form.Show();
                Func<string, System.Windows.Forms.Control> find = name => form.Controls.Find(name, true).Single();
                var code = (System.Windows.Forms.TextBox)find("scanBatchCode");
                var grid = (System.Windows.Forms.DataGridView)find("scanBatchRows");
                // A scan types the code and raises the box's protected OnKeyDown with Enter
                // through reflection, the way a scanner ends a code.
                Action<string> scan = text =>
                {
                    code.Text = text;
                    typeof(System.Windows.Forms.Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        .Invoke(code, new object[] { new System.Windows.Forms.KeyEventArgs(System.Windows.Forms.Keys.Enter) });
                };
                string label = InventoryBarcode.Value(w.Ims, a.Id);
                // The item's label is scanned twice and one unknown code once. The repeat raises
                // the row to 2, and the unknown code adds no row.
                scan(label); scan(label); scan("9100000000000000000000000001");
                Assert.Equal(1, grid.Rows.Count);
                Assert.Equal("2", Convert.ToString(grid.Rows[0].Cells["quantity"].Value));
                ((System.Windows.Forms.ComboBox)find("scanBatchAction")).SelectedItem = InventoryScanAction.Add;
                find("scanBatchReason").Text = "delivery without paperwork";
                ((System.Windows.Forms.Button)find("scanBatchApply")).PerformClick();
                // Adding the queued 2 to the 5 held gives 7, which the reload confirms.
                Assert.Equal(7, w.Reload().Items[a.Id].Qty);
                // a fresh queue follows a booked one
                Assert.Equal(0, grid.Rows.Count);
            }
        }

        [Fact]
        public void InvoiceIsIssuedCancelledAndProformaConverted()
        {
            using (var w = new Ws())
            {
                var a = w.Item("3978818", 20, 3000);
                // The numbering series carries the year, taken from the first four characters of
                // Today.
                string year = ImsStore.Today().Substring(0, 4);
                var d = w.Doc("FAC", a, 5, 5200);
                d.CustAddress = "";
                // An empty address is refused with imsErrAddress, and 21 units against the 20 held
                // are refused too.
                Assert.Equal(L.T("imsErrAddress"), Refusal(() => w.Ims.Validate(d)));
                d.CustAddress = "Alger";
                var big = w.Doc("FAC", a, 21, 5200);
                Assert.NotNull(Refusal(() => w.Ims.Validate(big)));
                w.Ims.Validate(d);
                // The first issued invoice takes FAC and BL number 0001 and takes 5 out of stock,
                // leaving 15.
                Assert.True(d.No == "FAC-" + year + "-0001" && d.BlNo == "BL-" + year + "-0001" && a.Qty == 15, d.No + " " + a.Qty);
                // 5 × 5200 = 26 000; TVA 19 % = 4940; net 30 940. A transfer payment carries no
                // stamp, and the line's cost is the average cost of 3000.
                Assert.True(d.Ht == 26000 && d.Tva == 4940 && d.Net == 30940 && d.Timbre == 0 && d.Lines[0].Cost == 3000);
                var cash = w.Doc("FAC", a, 5, 5200, "CASH");
                // The cash invoice takes the next number, 0002, and 5 more units, leaving 10.
                w.Ims.Validate(cash);
                // cash sales carry the stamp duty: 30 940 -> 310 x 1.5
                Assert.True(cash.No == "FAC-" + year + "-0002" && cash.Timbre == 465 && cash.Net == 31405 && a.Qty == 10);

                // Cancelling twice returns the stock only once: 10 + 5 = 15, with the average
                // unchanged.
                w.Ims.Cancel(d, "returned");
                w.Ims.Cancel(d, "again");
                Assert.True(d.Status == "cancelled" && a.Qty == 15 && a.AvgCost == 3000);

                // A pro forma takes its own series, PRO-0001, and leaves the stock at 15.
                var p = w.Doc("PRO", a, 2, 5000, "TERME");
                w.Ims.Validate(p);
                Assert.True(p.No == "PRO-" + year + "-0001" && a.Qty == 15);
                // The conversion issues FAC-0003 from the pro forma, copies its due date, marks it
                // converted and takes 2, leaving 13.
                var fac = w.Ims.Convert(p, ImsStore.Today());
                Assert.True(fac.No == "FAC-" + year + "-0003" && fac.From == p.No && fac.DueDate == p.DueDate && p.Status == "converted" && a.Qty == 13);
                // A second conversion of the same pro forma is refused with imsErrConverted.
                Assert.Equal(L.T("imsErrConverted"), Refusal(() => w.Ims.Convert(p, ImsStore.Today())));
                // Sales > Copy: the cancelled invoice becomes a new draft of its own
                var copy = SalesDocumentRules.CopyDraft(d, ImsStore.Today());
                // The copy is unnumbered and holds its own line object with the same quantity of
                // 5.
                Assert.True(copy.No == "" && copy.Lines.Single().Qty == 5 && copy.Lines.Single() != d.Lines.Single());
                // Issuing the copy takes FAC-0004 and 5 more units: 13 − 5 = 8.
                Assert.Equal("FAC-" + year + "-0004", w.Ims.Validate(copy).No);

                var back = w.Reload();
                // The reload shows 5 documents (two invoices, the pro forma, its conversion and
                // the copy). The cancelled invoice keeps its status and payment, and the cash
                // invoice keeps its 465 stamp.
                Assert.True(back.Items[a.Id].Qty == 8 && back.Docs.Count == 5 && back.LoadWarnings.Count == 0
                    && back.Docs.Single(x => x.No == d.No).Status == "cancelled" && back.Docs.Single(x => x.No == d.No).Payment == "VIREMENT"
                    && back.Docs.Single(x => x.No == cash.No).Timbre == 465);
            }
        }

        [Fact]
        public void InvoiceAndDeliveryNoteArePrinted()
        {
            using (var w = new Ws())
            {
                var a = w.Item("3978818", 20, 3000);
                var d = w.Doc("FAC", a, 5, 5200);
                w.Ims.Validate(d);
                // The same invoice is written once as an invoice and once as a delivery note, to
                // two different files under documents.
                string invoice = ImsPrint.Write(w.Ims, d, false), note = ImsPrint.Write(w.Ims, d, true);
                Assert.True(invoice.StartsWith(Path.Combine(w.Dir, "documents")) && invoice != note);
                string html = File.ReadAllText(invoice);
                Assert.Contains(d.No, html);
                Assert.Contains("SYNTHETIC TEST COMPANY", html);
                // The net amount written in words by FrenchWords.Dinars appears HTML-encoded in
                // the page.
                Assert.Contains(System.Net.WebUtility.HtmlEncode(FrenchWords.Dinars(d.Net)), html);
                // The delivery note carries the BL number.
                Assert.Contains(d.BlNo, File.ReadAllText(note));
            }
        }

        [Fact]
        public void CompanyProfileIsSavedWithItsLayoutAndPrintsTheInvoice()
        {
            using (var w = new Ws())
            {
                var profile = CompanyProfileStore.Load(w.Ims);
                // A new workspace's profile is not completed yet and defaults to country DZ.
                Assert.True(!profile.Completed && profile.Country == "DZ");
                profile.Role = "both"; profile.Language = "fr";
                profile.Identifiers.Single(x => x.Key == "nif").Value = "000000000000009";
                profile.Country = "Algeria";
                // A country name instead of its code is refused with ArgumentException; the code
                // DZ is accepted.
                Assert.Throws<ArgumentException>(() => CompanyProfileStore.Save(w.Ims, profile));
                profile.Country = "DZ";
                CompanyProfileStore.Save(w.Ims, profile);

                var back = w.Reload();
                var saved = CompanyProfileStore.Load(back);
                // After saving, the profile is completed, its layout is at version 1, and the NIF
                // is also stored in the store's settings.
                Assert.True(saved.Completed && saved.TemplateVersion == 1 && saved.Company == "SYNTHETIC TEST COMPANY"
                    && back.Settings["nif"] == "000000000000009");
                var standard = CompanyTemplateStore.Load(back, saved.TemplateId, 1);
                standard.Columns[0].Label = "Réf.";
                // Saving an edited layout keeps its id and makes version 2, while version 1 keeps
                // its old label.
                var edited = CompanyTemplateStore.Save(back, standard, null, "");
                Assert.True(edited.Id == standard.Id && edited.Version == 2 && CompanyTemplateStore.Load(back, edited.Id, 1).Columns[0].Label != "Réf.");

                // an invoice issued under the completed profile prints through its frozen layout
                var a = w.Item("3978818", 20, 3000);
                var d = w.Doc("FAC", a, 5, 5200);
                w.Ims.Validate(d);
                // An invoice issued after the profile is completed prints to a file whose name
                // starts with company-, showing the company and its NIF.
                string path = ImsPrint.Write(w.Ims, d, false);
                Assert.StartsWith("company-", Path.GetFileName(path));
                string html = File.ReadAllText(path);
                Assert.Contains(System.Net.WebUtility.HtmlEncode("SYNTHETIC TEST COMPANY"), html);
                Assert.Contains("000000000000009", html);
            }
        }

        [Fact]
        public void PlacedPurchaseOrderIsPrinted()
        {
            using (var w = new Ws())
            {
                var item = w.Item("3978818", 2, 3000);
                var purchases = new PurchaseStore(w.Ims);
                // The order goes through the store's steps: draft, saved draft, then ordered at
                // the revision just saved. Each call returns the order to use next.
                var order = purchases.NewOrder();
                order.Supplier = "SYNTHETIC <Supplier> & Co";
                order.Lines.Add(new PurchaseLine { ItemId = item.Id, Quantity = 5, UnitPrice = 3100 });
                order = purchases.SaveDraft(order);
                order = purchases.Order(order.Id, order.Revision);
                string path = PurchasePrint.Write(purchases.Folder, order);
                Assert.Equal(Path.Combine(purchases.Folder, "prints", order.Id + ".html"), path);
                string html = File.ReadAllText(path);
                // The supplier's <, > and & are HTML-escaped in the page.
                Assert.Contains("SYNTHETIC &lt;Supplier&gt; &amp; Co", html);
                Assert.Contains("3978818", html);
                // An id containing ../ would point the print outside the prints folder and is
                // refused with InvalidOperationException.
                order.Id = "../PO-2024-0001";
                Assert.Throws<InvalidOperationException>(() => PurchasePrint.Write(purchases.Folder, order));
            }
        }

        [Fact]
        public void RequestsForQuotationAreMailedThroughTheSavedAccount()
        {
            // The accounts folder override and RfqSender.PauseMs are saved here and put back in
            // finally.
            string folder = Lease.TempDir("mail");
            string old = MailAccountStore.FolderOverride;
            int pause = RfqSender.PauseMs;
            try
            {
                // The mail stand-in of stubs/services (SMTP over TLS for "localhost").
                int port = Convert.ToInt32(ServiceJobTests.Mail("")["smtps"]);
                // Counts the messages the mail service holds in the buyer's Outbox, so each send
                // can be checked against the service itself.
                Func<int> kept = () => SupplierDeskJson.Arr(ServiceJobTests.Mail("messages?login=buyer@example.test&folder=Outbox"), "messages").Count;
                int before = kept();
                MailAccountStore.FolderOverride = Path.Combine(folder, "accounts");
                MailAccountStore.Save(folder, new MailAccount { Email = "buyer@example.test", DisplayName = "Buyer", SmtpHost = "localhost",
                    SmtpPort = port, SmtpSecurity = MailSecurity.Ssl, SaveSentCopy = false }, "app-password");
                string password;
                var account = MailAccountStore.Load(folder, out password);
                Assert.True(account != null && account.SmtpSecurity == MailSecurity.Ssl && account.SmtpPort == port && password == "app-password");
                // The only file in the accounts folder must not contain the password text.
                Assert.DoesNotContain("app-password", File.ReadAllText(Directory.GetFiles(MailAccountStore.FolderOverride).Single()));

                // PauseMs is set to 0 for these sends and restored in finally.
                RfqSender.PauseMs = 0;
                Func<string, RfqOutgoing> rfq = to => new RfqOutgoing { Email = to, Supplier = new RfqSupplier { Name = "Supplier " + to },
                    Message = new RfqMessageParts { Subject = "RFQ 3978818", Text = "Please quote 5 x 3978818." } };
                // Three recipients: the .invalid one fails with Recipient, the other two are sent,
                // and the Outbox grows by exactly 2.
                var sent = RfqSender.Send(account, password, new[] { rfq("sales@one.test"), rfq("nobody@two.invalid"), rfq("parts@three.test") }, null, null);
                Assert.True(sent[0].Sent && !sent[1].Sent && sent[1].Failure == MailFailure.Recipient && sent[2].Sent,
                    string.Join(" | ", sent.Select(o => o.Failure + " " + o.Detail)));
                Assert.Equal(before + 2, kept());

                // A wrong password fails every message with Login and adds nothing to the Outbox.
                var refused = RfqSender.Send(account, "wrong", new[] { rfq("sales@one.test"), rfq("parts@three.test") }, null, null);
                Assert.True(refused.All(o => !o.Sent && o.Failure == MailFailure.Login) && kept() == before + 2);

                account.SmtpHost = "192.0.2.1"; account.SmtpSecurity = MailSecurity.None;
                Assert.Equal(MailFailure.Setup, RfqSender.Send(account, password, new[] { rfq("sales@one.test") }, null, null)[0].Failure);
            }
            finally
            {
                RfqSender.PauseMs = pause;
                MailAccountStore.FolderOverride = old;
                Directory.Delete(folder, true);
            }
        }
    }
}
