/*
 * Runs jobs of the main window through their own entry points, mostly by reflection through Window
 * and LogisticsTests.Main, and checks their results. Pump runs the message loop until a condition
 * holds or time runs out. Dialogs answers each modal form the job opens by using a WinForms timer
 * that ticks inside the modal loop. AsPerson, and several tests, change global state
 * (ImsStore.Override, Quiet.Forced, environment variables, the HsData cache) and put it back in
 * finally, so later tests see it unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace ValroLor.Tests
{
    // The faults found by running the jobs from the main window, each through the job's own start.
    public class FaultTests
    {
        /// <summary>
        /// Processes window messages in 20 ms steps until done() is true or about ms milliseconds
        /// have passed. A timeout raises nothing, so callers assert on the state afterwards.
        /// </summary>
        static void Pump(Func<bool> done, int ms)
        {
            for (int waited = 0; waited < ms && !done(); waited += 20) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        }

        // Runs the job while a timer hands each modal window it opens to answer, once.
        static void Dialogs(Action<Form> answer, Action job)
        {
            // Holds the forms already answered; seen.Add returns false for them, so each form is
            // answered at most once.
            var seen = new HashSet<Form>();
            // A Windows Forms timer ticks on the UI thread, and it also ticks inside the modal
            // loop that the job's dialog runs.
            var timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                // ToList takes a snapshot of the open forms before answering, because the answer
                // can close a form and change Application.OpenForms.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(x => x.Modal && x.Visible && seen.Add(x)).ToList()) answer(f);
            };
            timer.Start();
            // The timer is disposed even if the job throws, so it cannot answer a later test's
            // dialogs.
            try { job(); }
            finally { timer.Dispose(); }
        }

        // A question is never answered in quiet mode: a person answers each one OK.
        static void AsPerson(string ws, Action job)
        {
            // During the job, Override is null and quiet mode is off. Afterwards Override becomes
            // ws and the previous quiet setting returns.
            ImsStore.Override = null;
            bool quiet = Quiet.Forced;
            Quiet.Forced = false;
            // Setting DialogResult on a modal form closes it, so every question is answered OK.
            try { Dialogs(f => f.DialogResult = DialogResult.OK, job); }
            finally { ImsStore.Override = ws; Quiet.Forced = quiet; }
        }

        // The main window with FinderTests' Cummins pack loaded behind the lease.
        static Window Finder(string name)
        {
            // Writes the Cummins pack into the workspace before the window loads.
            var w = new Window(name, false, () => File.WriteAllBytes(Path.Combine(ImsStore.Override, "kk-cummins.pack"),
                StandIns.Pack("kk-cummins.pack")));
            // Waits up to ten seconds for the catalogue to load or to report failure.
            Pump(() => w.Get<Data>("data") != null || w.Get<bool>("catalogueLoadFailed"), 10000);
            if (w.Get<Data>("data") == null)
            {
                // Data.Load stamps the pack with kernel32 (not on Mono): hand the loader's completion the same pack.
                typeof(MainForm).GetField("pendingFinderData", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(w.Main, FinderTests.Pack());
                // Publishes the injected pack as if the loader had finished.
                w.Call("PublishFinderCatalogue");
            }
            return w;
        }

        static ListView Search(Window w, string text)
        {
            // Types into the search box, then waits up to three seconds for the first row's second
            // column to show the typed reference.
            var list = w.Get<ListView>("partList");
            w.Get<TextBox>("partBox").Text = text;
            Pump(() => list.Items.Count > 0 && list.Items[0].SubItems[1].Text == text, 3000);
            return list;
        }

        // A hit without a Cummins twin shows itself, and a part with a resolved
        // cross reference shows its reference grid and leaves the search running.
        [Fact]
        public void FinderShowsTheHitItselfAndItsResolvedReferences()
        {
            using (var w = Finder("fault-finder"))
            {
                // FF5052 has no Cummins twin; its details begin with the brand and the number
                // themselves.
                Search(w, "FF5052");
                Assert.StartsWith("Fleetguard  FF5052", w.Get<TextBox>("details").Text);
                // The first reference row links to 3908120 through a link cell.
                var link = Assert.IsType<DataGridViewLinkCell>(w.Get<DataGridView>("finderReferenceGrid").Rows[0].Cells[1]);
                Assert.Equal("3908120", link.Value);
                // A second search after the reference grid is shown still returns results, so the
                // search keeps running.
                Assert.Equal("3908121", Search(w, "3908121").Items[0].SubItems[1].Text);
            }
        }

        // Machine tab > Find applications keeps only the parts whose recorded serial range
        // holds the typed serial (the DEUTZ bundle records 10000000-19999999 for 04123457).
        [Fact]
        public void FindApplicationsHonoursTheTypedSerial()
        {
            // The window's setup imports the DEUTZ bundle into the default catalogue directory
            // before the form opens.
            using (var w = new Window("fault-serial", false, () => DeutzCatalog.Load(DeutzCatalog.DefaultDirectory)
                .ImportBundle(FinderTests.DeutzBundle(ImsStore.Override, "deutz-bundle"), false)))
            {
                w.Get<ComboBox>("brandBox").SelectedItem = "DEUTZ";
                var results = w.Get<ListView>("catalogueApplicationResults");
                var serial = w.Get<TextBox>("catalogueEngineSerial");
                // 15000000 is inside the recorded range, so one part remains; 25000000 is outside,
                // so none remain.
                serial.Text = "15000000";
                Window.Press(w.Get<Button>("catalogueFindApplications"));
                Assert.Equal(1, results.Items.Count);
                serial.Text = "25000000";
                Window.Press(w.Get<Button>("catalogueFindApplications"));
                Assert.Equal(0, results.Items.Count);
            }
        }
        // A shipment of two lines received into stock gives each line its own move.
        [Fact]
        public void ReceivedShipmentGivesEachLineItsOwnMove()
        {
            using (var m = new LogisticsTests.Main())
            {
                // SaveOld stores a shipment that already has one line; a second line is added and
                // saved before it is opened.
                string id = m.SaveOld("SHP-2026-0001");
                var s = m.Store.Load(id);
                s.Lines.Add(new ShipLine { Id = "L2", Number = "3978819", Name = "BEARING,ROD", Qty = 4, UnitPrice = 2000m,
                    DutyRate = 15m, DutyConfirmed = true, WeightKg = 2, Cbm = 0.05m });
                m.Store.Save(s, "test");
                m.Call("OpenShipment", id);
                // The shipment is marked final before receiving, and ReceiveShipment runs with a
                // person answering its questions OK.
                m.Call("MarkFinal");
                AsPerson(m.Ws, () => m.Call("ReceiveShipment"));
                Assert.Equal("received", m.Cur.Status);
                var moves = m.Get<ImsStore>("ims").Moves.Where(x => x.Type == "IN" && x.Doc == id).ToList();
                // Each of the two lines must get its own IN move for this shipment, so two
                // distinct move ids.
                Assert.Equal(2, moves.Select(x => x.Id).Distinct().Count());
            }
        }

        // Inventory > Shipping labels opens with the label languages listed by name.
        [Fact]
        public void ShippingLabelsOpenFromInventory()
        {
            using (var w = new Window("fault-labels"))
            {
                // One item is added and the inventory refreshed so a row can be selected for the
                // labels command.
                w.Get<ImsStore>("ims").AddItem("Cummins", "KK1004", "Water pump", "", 5200, 5, 3, 3000, "Supplier X", true, "main", "");
                w.Call("RefreshInventory");
                w.Get<ListView>("invList").SelectedIndices.Add(0);
                string[] languages = null;
                // Reads the language list from the label form and then closes each dialog that
                // opens.
                Dialogs(f => { if (f.Name == "shippingLabelForm") languages = Window.Find<ComboBox>(f, "shippingLabelLanguage").Items.Cast<string>().ToArray(); f.Close(); },
                    () => w.Press("inventoryShippingLabels"));
                // Each language code is lowercased and looked up in L.Codes; the name at the same
                // index in L.Names is what the combo must list.
                Assert.Equal(ShippingLabelModel.Languages.Select(c => L.Names[Array.IndexOf(L.Codes, c.ToLowerInvariant())]), languages);
            }
        }

        // Sales > Validate refuses an invoice whose new customer has no address and keeps no customer.
        [Fact]
        public void RefusedInvoiceKeepsNoNewCustomer()
        {
            using (var w = new Window("fault-validate"))
            {
                var ims = w.Get<ImsStore>("ims");
                // A synthetic company is set up before creating the sale.
                TestGuard.SyntheticCompany(ims);
                var item = ims.AddItem("Cummins", "KK1004", "Water pump", "", 5200, 5, 3, 3000, "Supplier X", true, "main", "");
                w.Call("NewDoc");
                // A customer name typed without an address, which validation must refuse.
                w.Get<ComboBox>("sCustomer").Text = "Client Sans Adresse";
                w.Get<ImsDoc>("sCur").Lines.Add(new ImsLine { ItemId = item.Id, Number = item.Number, Name = item.Name, Qty = 1, Price = 5200 });
                AsPerson(w.Ws, () => w.Call("ValidateDoc"));
                // The refused invoice gets no number.
                Assert.Equal("", w.Get<ImsDoc>("sCur").No);
                Assert.DoesNotContain(ims.Customers.Values, c => c.Name == "Client Sans Adresse");
                // The customer appears neither in memory nor in customers.tsv.
                Assert.DoesNotContain("Client Sans Adresse", File.ReadAllText(Path.Combine(ims.Folder, "customers.tsv")));
            }
        }

        // File > Open shared records opens the viewer, which shows a published register.
        [Fact]
        public void SharedRecordsOpenInTheViewer()
        {
            // The shared file is published outside the workspace; the directory is deleted in
            // finally.
            string outside = Lease.TempDir("fault-share");
            try
            {
                using (var w = new Window("fault-shared"))
                {
                    // Shared records need a multi-PC lease, which names its device.
                    PlanAccess.Grant(new PlanLease(60, "business", "tiers-v2", "sub_test1", Lease.All, 15, 10, false, 7, new string('a', 64), 3));
                    var ims = w.Get<ImsStore>("ims");
                    TestGuard.SyntheticCompany(ims);
                    ims.AddItem("Cummins", "KK1004", "Water pump", "", 5200, 5, 3, 3000, "Supplier X", true, "main", "");
                    // A new access code is created and the stock register is published with it.
                    string file = Path.Combine(outside, "stock.kkshare"), code = SharedRecordSnapshot.NewCode();
                    SharedRecordSnapshot.Publish(ims, SharedRecordScope.Stock, file, code, DateTime.UtcNow, false);
                    // The count of quiet errors is taken before opening, so any error raised by
                    // the viewer would change it.
                    int rows = -1, errors = Quiet.Errors.Count;
                    Dialogs(f =>
                    {
                        // The handler fills in the file and code, runs the viewer's action, counts
                        // the rows and closes the viewer.
                        Window.Find<TextBox>(f, "sharedFile").Text = file;
                        Window.Find<TextBox>(f, "sharedCode").Text = code;
                        Window.Press(Window.Find<Button>(f, "sharedAction"));
                        rows = Window.Find<DataGridView>(f, "sharedRows").RowCount;
                        f.Close();
                    }, () => Window.Press(w.Get<ToolStripMenuItem>("sharedRecordOpen")));
                    // The register has the one added item.
                    Assert.Equal(1, rows);
                    Assert.Equal(errors, Quiet.Errors.Count);
                }
            }
            finally { Directory.Delete(outside, true); }
        }

        // The packing window's cartons button names the first and last carton.
        [Fact]
        public void PackingWindowNamesTheCartonRange()
        {
            using (var w = new Window("fault-pal"))
            {
                // Builds a carton list file with 10 as its count argument.
                string list = PalTests.CartonList(Path.Combine(w.Ws, "PL_CARTONS.xlsx"), 10);
                string text = null;
                // The cartons button is a private field of PalWindow, so its text is read by
                // reflection before the window closes.
                Dialogs(f => { text = ((Button)typeof(PalWindow).GetField("ctnB", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f)).Text; f.Close(); },
                    () => w.Call("ShowPal", w.Main, w.Ws, list, PalImport.Read(list), "Supplier X"));
                Assert.Equal(L.F("palCartons", "01", "40"), text);
            }
        }

        // After Business backup > Restore and its restart, the pointer to the restored workspace is used.
        [Fact]
        public void RestoredWorkspaceOpensAtTheRestart()
        {
            // XDG_CONFIG_HOME points to a temporary home so the workspace pointer is written
            // there; the old value comes back in finally.
            string home = Lease.TempDir("fault-home"), old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            bool quiet = Quiet.Forced;
            try
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
                BusinessRestore restored;
                using (var w = new Window("fault-restore"))
                {
                    var ims = w.Get<ImsStore>("ims");
                    BusinessBackup.Save(ims, Path.Combine(home, "backup.zip"));
                    // Restores the backup into the temporary home and returns the restored
                    // workspace.
                    restored = BusinessBackup.Restore(ims, Path.Combine(home, "backup.zip"), home);
                    // What the restore's restart writes as the main window closes.
                    BusinessBackup.SelectWorkspace(ImsStore.WorkspaceSetting, ims.Folder, restored.Workspace, ImsStore.DefaultFolder);
                }
                // Startup runs quietly; if it is not ready, the assertion message shows the last
                // quiet message box.
                Quiet.Forced = true;
                Assert.True(WorkspaceStartup.ReadyForLaunch(), string.Join(" | ", Quiet.Boxes.Skip(Math.Max(0, Quiet.Boxes.Count - 1))));
                // The default folder must now be the full path of the restored workspace.
                Assert.Equal(Path.GetFullPath(restored.Workspace), ImsStore.DefaultFolder());
            }
            finally
            {
                Quiet.Forced = quiet;
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
                Directory.Delete(home, true);
            }
        }

        // Sales > Invoice from PO / quotation drafts the invoice at the workspace's VAT rate.
        [Fact]
        public void InvoiceFromAPurchaseOrderCarriesTheVatRate()
        {
            using (var w = new Window("fault-vat"))
            {
                var ims = w.Get<ImsStore>("ims");
                TestGuard.SyntheticCompany(ims);
                // Sets DZD as the confirmed currency baseline before the order is brought in.
                ims.ConfirmCurrencyBaseline("DZD", true);
                ims.AddItem("Cummins", "3803361", "Water pump", "", 5200, 5, 10, 3000, "Supplier X", true, "main", "");
                // A purchase order with one line whose quantity and brand are already marked as
                // checked.
                var po = new ImportedPartDocument { SourceDocumentNo = "PO-7" };
                po.Lines.Add(new ImportedPartLine { SourceLineId = "1", Reference = "3803361", ExplicitBrand = "Cummins", RequestedQuantity = 2,
                    QuantityReviewed = true, BrandReviewed = true });
                Dialogs(f =>
                {
                    // The preview form is accepted as it is; any other form gets a customer name
                    // and a city in its first two text boxes, and then its allocation button is
                    // pressed.
                    if (f is IncomingOrderPreviewForm) { f.DialogResult = DialogResult.OK; return; }
                    var boxes = AllTextBoxes(f);
                    boxes[0].Text = "Client PO"; boxes[1].Text = "Alger";
                    AllButtons(f).First(b => b.Text == "Review allocation").PerformClick();
                }, () => w.Call("IncomingOrderReview", po));
                // The drafted invoice keeps the order's quantity of 2.
                Assert.Equal(2, w.Get<ImsDoc>("sCur").Lines.Single().Qty);
                // VAT is switched on and the draft carries the workspace's rate of 19.
                Assert.True(w.Get<CheckBox>("sTvaOn").Checked);
                Assert.Equal(19m, w.Get<ImsDoc>("sCur").TvaRate);
            }
        }

        static List<TextBox> AllTextBoxes(Control root) { return Descendants(root).OfType<TextBox>().ToList(); }
        static List<Button> AllButtons(Control root) { return Descendants(root).OfType<Button>().ToList(); }
        /// <summary>
        /// Walks the control tree depth first and yields each parent before its children.
        /// </summary>
        static IEnumerable<Control> Descendants(Control root)
        {
            foreach (Control c in root.Controls) { yield return c; foreach (Control d in Descendants(c)) yield return d; }
        }

        // The goods line's HS prompt and the found-contacts count show their texts, not their keys.
        [Fact]
        public void HsPromptAndContactCountShowTheirTexts()
        {
            // HsData keeps a private static cache; its value is saved and put back in finally so
            // the loaded pack does not affect other tests.
            var cache = typeof(HsData).GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static);
            object before = cache.GetValue(null);
            try
            {
                using (var m = new LogisticsTests.Main())
                {
                    m.Call("OpenShipment", m.SaveOld("SHP-2026-0001"));
                    m.Cur.DestCountry = "FR";
                    string pack = Path.Combine(m.Ws, "kk-hs.pack");
                    File.WriteAllBytes(pack, StandIns.Pack("kk-hs.pack"));
                    // Loads the HS pack through the private Load method and puts the result in the
                    // cache.
                    cache.SetValue(null, typeof(HsData).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { pack }));
                    var lines = m.Get<DataGridView>("lcLines");
                    // The first goods line is made current so PickNationalLine has a line to ask
                    // about.
                    lines.CurrentCell = lines.Rows[0].Cells[0];
                    string asked = null;
                    // Reads the prompt's first label and cancels the prompt.
                    Dialogs(f => { asked = f.Controls.OfType<Label>().First().Text; f.DialogResult = DialogResult.Cancel; }, () => m.Call("PickNationalLine"));
                    Assert.NotNull(asked);
                    // The prompt must show text, not the raw key "lcHsAskLine".
                    Assert.NotEqual("lcHsAskLine", asked);
                }
            }
            finally { cache.SetValue(null, before); }
            using (var w = new Window("fault-rfq"))
            {
                // One verified email contact for a single exhibitor target.
                var found = new FairContactResult { IdentityVerified = true, Summary = "ok" };
                found.Contacts.Add(new FairContactFinding { Kind = "email", Value = "sales@acme.example", SourceUrl = "https://acme.example/contact" });
                var targets = new List<RfqContactTarget> { new RfqContactTarget { Exhibitor = new FairExhibitor { Name = "ACME GmbH", Website = "acme.example", Country = "DE" }, Found = found } };
                using (var review = (Form)w.Call("RfqBuildReviewForm", targets, targets.Count))
                {
                    review.Show();
                    // The count label must not contain the placeholder name "shownCount".
                    Assert.DoesNotContain("shownCount", Window.Find<Label>(review, "rfqReviewCount").Text);
                }
            }
        }

        // Container tracking > Linked event file links a local file of this platform.
        [Fact]
        public void CarrierEventFileIsLinked()
        {
            // XDG_DATA_HOME points to a temporary folder, which is restored and deleted in
            // finally.
            string data = Lease.TempDir("fault-data"), old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            try
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
                using (var m = new LogisticsTests.Main())
                {
                    string id = m.SaveOld("SHP-2026-0001");
                    m.Call("OpenShipment", id);
                    // The shipment gets a booking and a container and is saved before the carrier
                    // file is read.
                    m.Cur.Tracking.Booking = "TESTBKG0001";
                    m.Cur.Tracking.Boxes.Add(new TrackedBox { Number = "CSQU3054383" });
                    m.Call("SaveShipment", "");
                    string file = Path.Combine(m.Ws, "events.json");
                    // The sample is a constant field of TrackTests, read through
                    // GetRawConstantValue and written as UTF-8 without a byte order mark.
                    File.WriteAllText(file, (string)typeof(TrackTests).GetField("DcsaSample", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue(), new UTF8Encoding(false));
                    Dialogs(f => f.DialogResult = DialogResult.OK, () => m.Call("ReviewCarrierFile", file, true));
                    // The carrier preference must now link to the exact file that was read.
                    Assert.Equal(file, CarrierFileLink.Read((string)m.Call("CurrentCarrierPreference")));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
                Directory.Delete(data, true);
            }
        }
    }
}
