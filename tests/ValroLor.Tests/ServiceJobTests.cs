using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ValroLor.Tests
{
    // Exchange rates, Supplier Desk, companion links and RFQ mail, each from its window's buttons with the
    // program pointed at the stand-ins (stubs/services/serve.py) through its one setting.
    public class ServiceJobTests
    {
        // The licence key the user saved (LicenseGate.Activate reads it from the key file); the lease
        // itself is granted by Lease.Grant, as for every test.
        static void SavedKey(string key)
        {
            // Writes the private static field through reflection; Reset passes an empty string
            // here after every test that saved a key.
            typeof(LicenseGate).GetField("currentKey", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, key);
        }

        // What the mail stand-in tells over http: its ports (""), the messages it kept ("messages?login=…").
        internal static Dictionary<string, object> Mail(string path)
        {
            using (var web = new WebClient()) return SupplierDeskJson.Decode(web.DownloadString(StandIns.Use() + "/mail/" + path));
        }

        /// <summary>
        /// Undoes every static setting these tests change, the three endpoint bases and the saved
        /// key, so that a failed assertion leaves nothing behind for the next test.
        /// </summary>
        static void Reset()
        {
            LandedFx.EndpointBase = null; SupplierDeskApi.EndpointBase = null; CompanionApi.EndpointBase = null;
            SavedKey("");
        }

        // Runs the window's message loop until the condition holds (the background work has answered).
        static void Until(Func<bool> done, string what)
        {
            DateTime limit = DateTime.UtcNow.AddSeconds(30);
            while (!done())
            {
                // The assertion sits inside the loop so that the test fails as soon as the
                // deadline passes, naming what it waited for.
                Assert.True(DateTime.UtcNow < limit, "timed out: " + what);
                // DoEvents lets the UI thread handle what the background work posts back; the 20
                // ms sleep keeps the loop from spinning.
                Application.DoEvents(); System.Threading.Thread.Sleep(20);
            }
        }

        // Works the next modal window the program opens (found by name, title or type) with the given steps.
        static Timer OnModal(Func<Form, bool> which, Action<Form> steps)
        {
            // A Windows Forms timer, so Tick runs on the UI thread every 100 ms, including inside
            // the message loop of a modal dialog.
            var t = new Timer { Interval = 100 };
            t.Tick += (s, e) =>
            {
                // Visible skips forms that exist but are not yet shown; the first visible match is
                // taken.
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && which(x));
                if (f == null) return;
                // Stopped before the steps run, because steps that call Until pump messages, and a
                // further tick would otherwise work the same form again.
                t.Stop();
                steps(f);
            };
            t.Start();
            // Handed back for a using block, which disposes the timer even when no matching window
            // ever appeared.
            return t;
        }

        static void LoadLandedTables()
        {
            string data = LogisticsSuiteTests.ShippedData();
            // Load returns false on failure and LoadError says why, which becomes the assertion
            // message; the currency table's load is not checked.
            Assert.True(LandedRules.Load(Path.Combine(data, "incoterms2020.tsv")), LandedRules.LoadError);
            Currencies.Load(Path.Combine(data, "currencies.tsv"));
        }

        [Fact]
        public void ExchangeRateLandsOnTheShipment()
        {
            try
            {
                using (var w = new Window("fx-landed"))
                {
                    StandIns.Use();
                    // The Incoterms and currency tables are loaded before the shipment is made.
                    LoadLandedTables();
                    w.Call("NewShipment");
                    w.Get<ComboBox>("lcInvCur").Text = "EUR";
                    w.Get<ComboBox>("lcRepCur").Text = "DZD";
                    // Runs the header handler, so the two currencies typed above reach the current
                    // shipment before rates are asked for.
                    w.Call("HeaderChanged");
                    // The count of message boxes so far, so that BoxesSince returns only what the
                    // rate press shows.
                    int boxes = w.Boxes;
                    Window.Press(w.Get<Button>("lcRates"));
                    // EUR to DZD goes through the dollar: 134.27 / 0.9234 = 145.408274 to six
                    // places, which the assertion expects.
                    var fx = w.Get<Shipment>("lcCur").InvoiceFx;
                    // The stand-in's table holds 0.9234 EUR and 134.27 DZD per US dollar, dated 2026-12-01.
                    Assert.True(fx != null && fx.Rate == 145.408274m && fx.Source.StartsWith("exchangerate-api.com 2026-12-01"),
                        fx == null ? "no rate" : fx.From + fx.To + fx.Rate + fx.Source);
                    Assert.Contains("2026-12-01", w.BoxesSince(boxes));
                }
            }
            finally { Reset(); }
        }

        [Fact]
        public void OnlineRateLandsOnThePurchaseOrder()
        {
            try
            {
                using (var w = new Window("fx-purchase"))
                {
                    StandIns.Use();
                    Window.Press(w.Get<Button>("poNew"));
                    string stock = w.Get<PurchaseOrder>("poCurrent").StockCurrency;
                    // The order currency is always different from the stock currency so that a
                    // conversion is asked for: EUR when stock is USD, USD otherwise.
                    string currency = stock == "USD" ? "EUR" : "USD";
                    w.Get<TextBox>("poCurrency").Text = currency;
                    Label shown = null;
                    using (OnModal(f => f is PurchaseOnlineRateForm, f =>
                    {
                        // The Use button is found by its localized text among the buttons of the
                        // form's flow panels; it becomes enabled once the rate has come back.
                        Button use = f.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<Button>()).First(b => b.Text == PurchaseText.T("poOnlineUse"));
                        Until(() => use.Enabled, "online rate");
                        // The first label holds the "1 X = ..." line and is kept before the click
                        // closes the form.
                        shown = f.Controls.OfType<Label>().First();
                        use.PerformClick();
                    }))
                        Window.Press(w.Get<Button>("poOnlineRate"));
                    // The stand-in's table: 134.27 DZD, 0.9234 EUR per US dollar.
                    Assert.StartsWith("1 " + currency + " = ", shown.Text);
                    Assert.Equal("exchangerate-api.com", w.Get<TextBox>("poFxSource").Text);
                    // With DZD stock the order is in USD, giving 134.27; with USD stock it is in
                    // EUR, giving 1 / 0.9234 = 1.082950.
                    Assert.Equal(stock == "DZD" ? "134.27" : "1.082950", w.Get<TextBox>("poFx").Text);
                }
            }
            finally { Reset(); }
        }

        [Fact]
        public void OnlineRateOfThreeDecimalsIsSavedWithThePurchaseOrder()
        {
            try
            {
                using (var w = new Window("fx-purchase-save"))
                {
                    StandIns.Use();
                    Window.Press(w.Get<Button>("poNew"));
                    // The expected 145.408 below holds only for DZD stock, so that is checked
                    // first.
                    Assert.Equal("DZD", w.Get<PurchaseOrder>("poCurrent").StockCurrency);
                    w.Get<TextBox>("poCurrency").Text = "EUR";
                    using (OnModal(f => f is PurchaseOnlineRateForm, f =>
                    {
                        Button use = f.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<Button>()).First(b => b.Text == PurchaseText.T("poOnlineUse"));
                        Until(() => use.Enabled, "online rate");
                        use.PerformClick();
                    }))
                        Window.Press(w.Get<Button>("poOnlineRate"));
                    // The stand-in's table: 134.27 DZD, 0.9234 EUR per US dollar, so 1 EUR = 145.408 DZD.
                    int boxes = w.Boxes;
                    Window.Press(w.Get<Button>("poSave"));
                    // No message box after the save means it went through without an error or
                    // warning.
                    Assert.Equal("", w.BoxesSince(boxes));
                    var order = w.Get<PurchaseOrder>("poCurrent");
                    // A non-empty Id shows the order was stored; the rate 145.408274 is kept as
                    // 145.408, three decimals.
                    Assert.True(order.Id != "" && order.ExchangeRate == 145.408m, order.Id + " " + order.ExchangeRate);
                    // The saved order shown again is saved again as it stands.
                    Window.Press(w.Get<Button>("poSave"));
                    // A second save of the same order must also show no message box.
                    Assert.Equal("", w.BoxesSince(boxes));
                }
            }
            finally { Reset(); }
        }

        // An open quotation of one workspace item, saved as the Sales tab saves it.
        static ImsDoc Quotation(ImsStore ims)
        {
            // Gives the workspace a company before any document is made.
            TestGuard.SyntheticCompany(ims);
            var item = ims.AddItem("Cummins", "3978818", "BEARING,MAIN", "A-12", 5200, 5, 20, 3000, "Supplier X", true, "main", "");
            var doc = new ImsDoc { Type = "QUO", Date = ImsStore.Today(), CustName = "Client Test", CustAddress = "Alger", TvaRate = 19, Payment = "VIREMENT" };
            doc.Lines.Add(new ImsLine { ItemId = item.Id, Number = item.Number, Name = item.Name, Qty = 2, Price = 5200 });
            // The draft quotation, two of the item at 5200, goes through Validate, and what
            // Validate returns is what the approval screen gets.
            return ims.Validate(doc);
        }

        [Fact]
        public void StocktakeSessionIsPublishedAndRevoked()
        {
            try
            {
                using (var w = new Window("companion-stocktake"))
                {
                    StandIns.Use();
                    SavedKey("TEST-KEY-0001");
                    var ims = w.Get<ImsStore>("ims");
                    // Makes sure an inventory target exists; its write id is the warehouse both
                    // the item and the stocktake use.
                    w.Call("WarehouseEnsureInventoryTarget");
                    string warehouse = (string)w.Call("WarehouseInventoryWriteId");
                    var item = ims.AddItem("Cummins", "3978818", "BEARING,MAIN", "A-12", 5200, 5, 20, 3000, "Supplier X", true, warehouse, "");
                    // As Inventory → Phone stocktake opens it for the selected items.
                    using (var take = new StocktakeForm(ims, new[] { item.Id }, warehouse))
                    {
                        take.Show();
                        var link = Window.Find<TextBox>(take, "stocktakeLink");
                        var status = Window.Find<Label>(take, "stocktakeStatus");
                        // Create comes before Publish; publishing works in the background and
                        // shows the stkContacting text until the companion service answers.
                        Window.Press(Window.Find<Button>(take, "stocktakeCreate"));
                        Window.Press(Window.Find<Button>(take, "stocktakePublish"));
                        Until(() => status.Text != L.T("stkContacting"), "publish");
                        // After publishing, the status must read stkLinkReady.
                        Assert.Equal(L.T("stkLinkReady"), status.Text);
                        // The link is on the companion's own origin, the one quote links use.
                        Assert.StartsWith(CompanionApi.Origin() + "/companion#", link.Text);
                        Window.Press(Window.Find<Button>(take, "stocktakeRevoke"));
                        Until(() => status.Text != L.T("stkContacting"), "revoke");
                        Assert.Equal(L.T("stkRevoked"), status.Text);
                        // Revoking also empties the link box.
                        Assert.Equal("", link.Text);
                    }
                }
            }
            finally { Reset(); }
        }

        [Fact]
        public void CustomerQuoteLinkIsPublishedAndRevoked()
        {
            try
            {
                using (var w = new Window("companion-quote"))
                {
                    StandIns.Use();
                    SavedKey("TEST-KEY-0001");
                    var ims = w.Get<ImsStore>("ims");
                    // As Sales → Customer approval link opens it for the picked quotation.
                    using (var screen = new CustomerQuoteForm(ims, Quotation(ims)))
                    {
                        screen.Show();
                        var link = Window.Find<TextBox>(screen, "customerQuoteLink");
                        var status = Window.Find<Label>(screen, "customerQuoteStatus");
                        Window.Press(Window.Find<Button>(screen, "customerQuotePublish"));
                        Until(() => !status.Text.StartsWith("Contacting"), "publish");
                        Assert.StartsWith("The approval link is ready", status.Text);
                        // Besides the origin, the fragment after '#' must be exactly 64 lowercase
                        // hex characters.
                        Assert.Matches("^" + CompanionApi.Origin() + "/companion#[0-9a-f]{64}$", link.Text);
                        Window.Press(Window.Find<Button>(screen, "customerQuoteRevoke"));
                        Until(() => !status.Text.StartsWith("Contacting"), "revoke");
                        Assert.Equal("The link was revoked.", status.Text);
                        // The state label must show the quote as revoked.
                        Assert.StartsWith("State: revoked", Window.Find<Label>(screen, "customerQuoteState").Text);
                        Assert.Equal("", link.Text);
                    }
                }
            }
            finally { Reset(); }
        }

        static IEnumerable<Control> All(Control root)
        {
            // Depth-first over every descendant, parents before children, so that a button nested
            // at any depth of a message box is found.
            foreach (Control c in root.Controls) { yield return c; foreach (Control d in All(c)) yield return d; }
        }

        [Fact]
        public void EnquiryGoesToTheSupplierAndTheQuoteComesBack()
        {
            try
            {
                using (var w = new Window("sd-round-trip"))
                {
                    StandIns.Use();
                    SavedKey("TEST-KEY-0001");
                    Control buying = w.Find<TabPage>("supplierDeskBuying"), supplying = w.Find<TabPage>("supplierDeskSupplying");
                    Label status = w.Get<Label>("sdStatus");
                    // Buyer: a new enquiry of one line, published (its revision warning answered OK), one supplier invited.
                    Window.Press(Window.Find<Button>(buying, "sd-new"));
                    Window.Find<TextBox>(buying, "sd-field-title").Text = "Pumps";
                    Window.Find<DataGridView>(buying, "sd-enquiry-lines").Rows.Add("Cummins", "KK1004", "Water pump", "pcs", "2");
                    // Publishing raises a message box, matched by its type name; its OK button is
                    // found with the '&' mnemonic stripped from its text.
                    using (OnModal(f => f.GetType().Name.Contains("MessageBox"), f => All(f).OfType<Button>().First(b => b.Text.Replace("&", "") == "OK").PerformClick()))
                        Window.Press(Window.Find<Button>(buying, "sd-publish"));
                    Assert.Equal(SupplierDeskText.T("ready"), status.Text);
                    w.Get<TextBox>("sdInviteLabel").Text = "Alpha Parts";
                    Window.Press(Window.Find<Button>(buying, "sd-invite"));
                    // Each invitation row keeps the server's invitation object in its Tag.
                    var invitation = (Dictionary<string, object>)Window.Find<DataGridView>(buying, "sd-private-invitations").Rows[0].Tag;
                    // The join code is read from the workspace's stored secrets under the
                    // invitation's id, as the supplier would be given it.
                    string code = new SupplierDeskStore(w.Get<ImsStore>("ims")).LoadSecret("invite-code-" + SupplierDeskJson.Text(invitation, "id"));
                    // Supplier: joins with the code, offers the requested pump at 61.75 EUR and submits.
                    w.Get<TextBox>("sdJoinCode").Text = code;
                    Window.Press(Window.Find<Button>(supplying, "sd-join"));
                    Assert.Contains("KK1004", Window.Find<TextBox>(supplying, "sd-requested-immutable").Text);
                    Window.Find<TextBox>(supplying, "sd-field-currency").Text = "EUR";
                    var requested = Window.Find<DataGridView>(supplying, "sd-requested-items");
                    // Selecting the first requested item makes the manufacturer offer be added for
                    // that line.
                    requested.CurrentCell = requested.Rows[0].Cells[0];
                    Window.Press(Window.Find<Button>(supplying, "sd-add-manufacturer-offer"));
                    Window.Find<DataGridView>(supplying, "sd-quote-response-lines").Rows[0].Cells["unitPrice"].Value = "61.75";
                    // Without the revision acknowledgement ticked, the submit would not be the
                    // plain save expected below.
                    Window.Find<CheckBox>(supplying, "sd-acknowledge-revision").Checked = true;
                    Window.Press(Window.Find<Button>(supplying, "sd-submit"));
                    Assert.Equal(SupplierDeskText.T("saved"), status.Text);
                    // Buyer: the enquiry read again shows the quote beside the supplier.
                    Window.Press(Window.Find<Button>(buying, "sd-refresh"));
                    Window.Find<ListBox>(buying, "sd-enquiries").SelectedIndex = 0;
                    var quote = w.Get<DataGridView>("sdComparison").Rows.Cast<DataGridViewRow>().Single();
                    // The total is 2 pcs at 61.75 = 123.50.
                    Assert.Equal("Alpha Parts|EUR|123.50", string.Join("|", new[] { "supplierLabel", "currency", "total" }.Select(c => Convert.ToString(quote.Cells[c].Value))));
                }
            }
            finally { Reset(); }
        }

        [Fact]
        public void RfqMailReachesTheMailStandInFromTheSendWindow()
        {
            // Kept so that the finally block can restore the account folder the program used
            // before.
            string accounts = MailAccountStore.FolderOverride;
            try
            {
                using (var w = new Window("rfq-mail"))
                {
                    // The mail accounts are kept in the test's workspace, so the user's own
                    // accounts folder is untouched.
                    MailAccountStore.FolderOverride = Path.Combine(w.Ws, "mail-accounts");
                    var ports = Mail("");
                    var store = (RfqStore)w.Call("Rfq");
                    store.AddLine("Cummins", "KK1004", "Water pump", 2m);
                    string to = "sales-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@alpha-parts.test";
                    store.Suppliers.Add(new RfqSupplier { Key = "alpha", Name = "Alpha Parts", Brands = "Cummins", Contacts = new List<RfqContact> { new RfqContact { Kind = "email", Value = to } } });
                    w.Call("RfqSave");
                    using (var send = (Form)w.Call("RfqBuildSendForm"))
                    {
                        send.Show();
                        Window.Find<ListView>(send, "rfqSuppliers").Items.Cast<ListViewItem>().Single().Checked = true;
                        // The account form: Detect knows no provider for this domain, so the servers are typed; Test, then Save.
                        string detected = null, tested = null;
                        using (OnModal(f => f.Name == "rfqAccount", f =>
                        {
                            Func<string, Control> c = name => Window.Find<Control>(f, name);
                            c("rfqEmail").Text = "buyer@example.test";
                            Window.Press(c("rfqDetect"));
                            Until(() => c("rfqDetected").Text != RfqText.T("detecting"), "detect");
                            detected = c("rfqDetected").Text;
                            c("rfqName").Text = "Buyer Co"; c("rfqPassword").Text = "app-password";
                            c("rfqSmtpHost").Text = "localhost"; ((NumericUpDown)c("rfqSmtpPort")).Value = Convert.ToInt32(ports["smtps"]);
                            c("rfqImapHost").Text = "localhost"; ((NumericUpDown)c("rfqImapPort")).Value = Convert.ToInt32(ports["imaps"]);
                            ((CheckBox)c("rfqSaveSent")).Checked = true;
                            Window.Press(c("rfq-testSend"));
                            Until(() => c("rfqTestResult").Text != RfqText.T("testing"), "test send");
                            tested = c("rfqTestResult").Text;
                            Window.Press(c("rfq-save"));
                        }))
                            Window.Press(Window.Find<Button>(send, "rfq-account"));
                        // Detect knew no provider for this address's domain, hence the servers
                        // typed by hand.
                        Assert.Equal(RfqText.T("detectUnknown"), detected);
                        Assert.StartsWith(RfqText.F("testOk", "buyer@example.test"), tested);
                        Window.Press(Window.Find<Button>(send, "rfq-sendEmails"));
                        // Ends either on success, when the form's Tag becomes "sent", or on
                        // failure, when Cancel is hidden and a message box has appeared; the
                        // assertion below tells the two apart.
                        Until(() => (send.Tag as string) == "sent" || !Window.Find<Button>(send, "rfq-cancel").Visible && w.Boxes > 0, "send");
                        Assert.Equal("sent", send.Tag);
                    }
                    // The stand-in kept the request and filed its copy in the mailbox's Sent folder.
                    var kept = SupplierDeskJson.Arr(Mail("messages?login=buyer@example.test"), "messages").Select(SupplierDeskJson.Obj).ToList();
                    // The message handed over for delivery is picked out by its envelope
                    // recipient.
                    var mail = kept.Single(m => SupplierDeskJson.Text(m, "envelopeTo") == to);
                    // Saving sent mail was ticked on the account, so a copy with the same subject
                    // must sit in the Sent folder.
                    Assert.Contains(kept, m => SupplierDeskJson.Text(m, "folder") == "Sent" && SupplierDeskJson.Text(m, "subject") == SupplierDeskJson.Text(mail, "subject") && SupplierDeskJson.Text(m, "to").Contains(to));
                }
            }
            finally { MailAccountStore.FolderOverride = accounts; }
        }

        [Fact]
        public void AddCurrentPartsListPutsTheTypedQuantityInTheQuantityColumn()
        {
            using (var w = new Window("sd-import", true))
            {
                Control buying = w.Find<TabPage>("supplierDeskBuying");
                // The first line's second column is a number and the second line's is text; the
                // import must put the number in quantity and the text in description.
                w.Get<TextBox>("listBox").Lines = new[] { "KK1004\t3", "KK1005\tGasket set" };
                // The parts list is looked up first, then a new enquiry is started and the list
                // imported into it.
                Window.Press(w.Get<Button>("lookupBtn"));
                Window.Press(Window.Find<Button>(buying, "sd-new"));
                Window.Press(Window.Find<Button>(buying, "sd-import"));
                // The grid's blank new-row placeholder is left out.
                var rows = Window.Find<DataGridView>(buying, "sd-enquiry-lines").Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow);
                Assert.Equal(new[] { "KK1004||3", "KK1005|Gasket set|" },
                    rows.Select(r => r.Cells["reference"].Value + "|" + r.Cells["description"].Value + "|" + r.Cells["quantity"].Value).ToArray());
            }
        }
    }
}
