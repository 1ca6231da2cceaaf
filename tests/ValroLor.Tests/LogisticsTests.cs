/*
 * Drives the program's logistics jobs (landed cost, container tracking, supplier documents and
 * pallet loading) through the MainForm methods, dialogs and static services its screens call, and
 * checks both what the screen shows and what is stored. Most tests build a Main, which points
 * ImsStore.Override at a fresh scratch workspace, grants the plan, creates an unshown MainForm and
 * loads the shipped incoterm, currency, country and carrier tables; disposing it undoes all of
 * that. Private members are reached by reflection. Modal dialogs are answered by Windows Forms
 * timers, and Quiet.Boxes is counted before and after a call to tell whether the call raised a
 * message.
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
    // Landed cost, container tracking, supplier documents and pallets, each job through the entry the
    // program's screen uses, on a scratch workspace.
    public class LogisticsTests
    {
        // The main window on a scratch workspace, with the reference tables the program ships. It is
        // not shown: a shown window hands tab changes to user32 (TabHold), which Mono lacks.
        internal sealed class Main : IDisposable
        {
            /// <summary>
            /// Takes private and public, static and instance members alike, so Call, Get and Set
            /// reach whatever MainForm declares under the given name.
            /// </summary>
            const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            public readonly MainForm F;
            public readonly string Ws;
            /// <summary>
            /// The ImsStore.Override value in force before this workspace was set; Dispose puts it
            /// back so later tests start with the setting they had.
            /// </summary>
            readonly string old;

            public Main()
            {
                Ws = Lease.TempDir("logistics-ws");
                old = ImsStore.Override;
                // Set before the form is constructed, so the form starts on the scratch workspace
                // rather than on whatever the previous setting named.
                ImsStore.Override = Ws;
                // The plan is granted before the form is built and revoked in Dispose.
                Lease.Grant();
                F = Lease.Track(new MainForm(Path.Combine(Ws, "kk-cummins.pack")));
                string data = LogisticsSuiteTests.ShippedData();
                // Each loader reports failure by returning false, and its LoadError text becomes
                // the assertion message, so a broken shipped table is named in the failure.
                Assert.True(LandedRules.Load(Path.Combine(data, "incoterms2020.tsv")), LandedRules.LoadError);
                Currencies.Load(Path.Combine(data, "currencies.tsv"));
                TaxProfiles.LoadCountries(Path.Combine(data, "countries.tsv"));
                Assert.True(Carriers.Load(Path.Combine(data, "carriers.tsv")), Carriers.LoadError);
            }

            /// <summary>
            /// Picks the first MainForm method with this name and this argument count, so overloads
            /// are told apart only by how many arguments are passed. TargetInvocationException is
            /// unwrapped so that a test, and Assert.Throws, sees the exception the program itself
            /// raised.
            /// </summary>
            public object Call(string name, params object[] a)
            {
                MethodInfo mi = typeof(MainForm).GetMethods(Any).First(x => x.Name == name && x.GetParameters().Length == a.Length);
                try { return mi.Invoke(F, a); }
                catch (TargetInvocationException e) { throw e.InnerException; }
            }

            /// <summary>
            /// Get casts the field's value to T, so a wrong type argument fails with
            /// InvalidCastException; Set writes the field directly, bypassing any logic the form
            /// runs on its own changes.
            /// </summary>
            public T Get<T>(string name) { return (T)typeof(MainForm).GetField(name, Any).GetValue(F); }
            public void Set(string name, object v) { typeof(MainForm).GetField(name, Any).SetValue(F, v); }
            /// <summary>
            /// Both are read afresh on every access, so after NewShipment or OpenShipment they
            /// already return the form's new shipment and store.
            /// </summary>
            public Shipment Cur { get { return Get<Shipment>("lcCur"); } }
            public LandedStore Store { get { return Get<LandedStore>("lcStore"); } }

            // A revision-1 shipment file as older versions wrote it: FOB Shanghai to Algiers in DZD,
            // one line of 90,000 DZD at 15 % duty, freight 9,000 and insurance 1,000, every other
            // expense of ours at 0.
            public string SaveOld(string id)
            {
                // Every currency is DZD at rate 1, so nothing is converted: customs value = 10 ×
                // 9,000 goods + 9,000 freight + 1,000 insurance = 100,000, and duty at 15 % is
                // 15,000, as ExpensesAreAddedEditedAndCalculated asserts.
                var s = new Shipment { Id = id, Name = "bearings", Incoterm = "FOB", NamedPlace = "Shanghai", PlaceKind = PlaceKind.OriginTerminal,
                    Mode = TransportMode.Sea, DestCountry = "DZ", InvoiceCurrency = "DZD", ReportCurrency = "DZD", CustomsCurrency = "DZD",
                    Supplier = "Shanghai Bearings", CustomsConfirmed = true, CustomsFx = new FxRate { From = "DZD", To = "DZD", Rate = 1m } };
                s.Lines.Add(new ShipLine { Id = "L1", Number = "3978818", Name = "BEARING,MAIN", Qty = 10, UnitPrice = 9000m,
                    DutyRate = 15m, DutyConfirmed = true, WeightKg = 5, Cbm = 0.1m });
                // One expense is written for each type LandedRules defines that is not computed,
                // so the rules must already be loaded, as the constructor does; ids run E1, E2, …
                // from the list's count at each step.
                foreach (ExpenseType t in LandedRules.Types.Where(t => !t.Computed))
                {
                    decimal amount = t.Code == "MAIN_FREIGHT" ? 9000m : t.Code == "CARGO_INSURANCE" ? 1000m : 0m;
                    s.Expenses.Add(new Expense { Id = "E" + (s.Expenses.Count + 1), Type = t.Code, Stage = t.Stage, Currency = "DZD",
                        Estimate = amount, Actual = amount, Fx = new FxRate { From = "DZD", To = "DZD", Rate = 1m } });
                }
                // The id passed in is returned unchanged, so callers open or load the shipment by
                // it.
                Store.Save(s, "test");
                return s.Id;
            }

            /// <summary>
            /// The form is disposed inside try so that the plan is revoked, the workspace setting
            /// restored and the folder removed even if disposal throws; an IOException from the
            /// delete is swallowed so a file still held open does not fail the test.
            /// </summary>
            public void Dispose()
            {
                try { F.Dispose(); }
                finally
                {
                    PlanAccess.Revoke();
                    ImsStore.Override = old;
                    try { Directory.Delete(Ws, true); } catch (IOException) { }
                }
            }
        }

        // Closes the next modal dialog the program opens with the given title (or name), answering OK.
        static Timer AnswerDialog(string title, Action<Form> fill)
        {
            // A Windows Forms timer ticks on the UI thread from whatever message loop is running,
            // including a modal dialog's own loop, which is how the answer reaches a dialog opened
            // by a call that blocks the test.
            var t = new Timer { Interval = 100 };
            t.Tick += (s, e) =>
            {
                // Only modal forms match, by caption or by Name, so the main window and other
                // non-modal windows are never touched.
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal && (x.Text == title || x.Name == title));
                if (f == null) return;
                // Stopped before fill runs so each dialog is handled once; the caller still
                // disposes the returned timer, which also ends it if no matching dialog ever
                // opens.
                t.Stop();
                fill(f);
            };
            t.Start();
            return t;
        }

        /// <summary>
        /// Both helpers read Quiet.Boxes under a lock on the list itself. Tests take Boxes() before
        /// a call and compare after: a higher count means the call raised a message, and LastBox
        /// gives its text, or "" when none has been raised.
        /// </summary>
        static int Boxes() { lock (Quiet.Boxes) return Quiet.Boxes.Count; }
        static string LastBox() { lock (Quiet.Boxes) return Quiet.Boxes.Count == 0 ? "" : Quiet.Boxes[Quiet.Boxes.Count - 1]; }

        // The supplier's Documents window, opened from the finder's Documents button.
        static void Documents(Window w, Action<Form> act)
        {
            ShellTests.Modal(L.T("docTitle"), act, () => Window.Press(w.Get<Button>("docsBtn")));
        }

        /// <summary>
        /// Returns the first label of the dialog whose text contains the given string, or null, so
        /// Assert.NotNull checks that the status was written.
        /// </summary>
        static Label Status(Form dialog, string containing)
        {
            return BusinessTests.All(dialog).OfType<Label>().FirstOrDefault(l => l.Text.Contains(containing));
        }

        [Fact]
        public void DocumentsWindowAddsASuppliersFileAndTracksItsBillOfLading()
        {
            using (var w = new Window("dossier-window"))
            {
                // The expected status is built from Carriers.Find, so the carrier table must be
                // loaded before the tracking step runs.
                Assert.True(Carriers.Load(Path.Combine(LogisticsSuiteTests.ShippedData(), "carriers.tsv")), Carriers.LoadError);
                // The supplier's folder sits under Dossiers.Root of the workspace and is created
                // before the Documents window opens on it.
                string folder = Path.Combine(Dossiers.Root(w.Ws), "Shanghai Bearings");
                Directory.CreateDirectory(folder);
                string bl = Path.Combine(w.Ws, "BL MEDU.txt");
                // The bill's text carries a B/L number whose prefix the tracking step resolves to
                // a carrier.
                File.WriteAllText(bl, "BILL OF LADING\nB/L No.: MEDUQ1234567\n");
                Documents(w, dialog =>
                {
                    // FileAnswer hands bl to the file dialog that the docAdd button opens, so the
                    // add goes through the same path as a user's choice.
                    ShellTests.FileAnswer(bl, () => Window.Press(BusinessTests.Labelled(dialog, L.T("docAdd"))));
                    var files = BusinessTests.All(dialog).OfType<ListView>().Single();
                    Assert.Equal("BL MEDU.txt", BusinessTests.Rows(files, 1));
                    Window.Press(BusinessTests.Labelled(dialog, L.T("docTrack")));
                    // The expected status comes from the same resource through L.F, filled with
                    // the number read from the file and the carrier's name, so the check holds in
                    // any interface language.
                    Assert.NotNull(Status(dialog, L.F("docTracked", "MEDUQ1234567", Carriers.Find("MSCU").Name)));
                });
                // No type was picked when adding, yet the file is kept typed bl.
                Assert.Equal("bl", Dossiers.List(folder).Single().Type);
            }
        }

        [Fact]
        public void PackingListInTheDocumentsIsPlannedAndItsPdfWritten()
        {
            using (var w = new Window("pallet-window"))
            {
                string folder = Path.Combine(Dossiers.Root(w.Ws), "Shanghai Bearings");
                Directory.CreateDirectory(folder);
                // Adding the demo packing list typed "packing" makes it the folder's first .xlsx
                // file.
                Dossiers.Add(folder, PalTests.DemoList(Path.Combine(w.Ws, "PL_DEMO.xlsx")), "packing", "");
                // The pallet window, found by the form name PalWindow, is opened from the
                // Documents dialog's palBtn2 button, so it runs nested inside the Documents
                // dialog's modal loop.
                Documents(w, dialog => ShellTests.Modal("PalWindow", pal =>
                {
                    ((ComboBox)ShellTests.Private(pal, "typeCombo")).SelectedItem = "40HC";
                    Window.Press(ShellTests.Private(pal, "calcB"));
                    // The plan runs while the window's running flag is set; the loop pumps
                    // messages every 50 ms for up to 600 turns, about 30 s, before the PDF and
                    // booking buttons are pressed.
                    for (int i = 0; i < 600 && (bool)ShellTests.Private(pal, "running"); i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
                    Window.Press(ShellTests.Private(pal, "pdfB"));
                    Window.Press(ShellTests.Private(pal, "bookB"));
                }, () => Window.Press(BusinessTests.Labelled(dialog, L.T("palBtn2")))));
                // Extensions of every file anywhere under the supplier folder: the two .xlsx are
                // the packing list added above and one more written by the window's actions.
                string[] written = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(Path.GetExtension).ToArray();
                Assert.Contains(".pdf", written);
                Assert.Equal(2, written.Count(x => x == ".xlsx"));
            }
        }

        [Fact]
        public void CarrierEventFileIsImportedFromTheTrackingButton()
        {
            using (var m = new Main())
            {
                // The shipment is given the booking and container that the sample's events name,
                // and saved, so the import has events that match it.
                string id = m.SaveOld("SHP-2026-0001");
                Shipment s = m.Store.Load(id);
                s.Tracking.Booking = "TESTBKG0001";
                s.Tracking.Boxes.Add(new TrackedBox { Number = "CSQU3054383" });
                m.Store.Save(s, "tracking");
                m.Call("OpenShipment", id);
                string file = Path.Combine(m.Ws, "events.json");
                // The DCSA sample is a private constant of TrackTests, read through
                // GetRawConstantValue, and written as UTF-8 without a byte-order mark.
                File.WriteAllText(file, (string)typeof(TrackTests).GetField("DcsaSample", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue(), new UTF8Encoding(false));
                int shown = 0;
                // The review dialog is opened by the tracking file button, with the file dialog
                // answered by the events file; the test counts the listed events and then applies
                // them.
                ShellTests.Modal("carrierFileReview", review =>
                {
                    shown = Window.Find<ListView>(review, "carrierFileEvents").Items.Count;
                    Window.Press(Window.Find<Button>(review, "carrierFileApply"));
                }, () => ShellTests.FileAnswer(file, () => Window.Press(m.Get<Button>("tkFileButton"))));
                // The events are staged on the open shipment and kept when it is saved.
                Assert.True(shown > 0 && m.Cur.Tracking.Events.Count > 0 && (bool)m.Call("Dirty"));
                // Saving writes the staged events, and LoadTracking reads back as many as the open
                // shipment holds.
                Assert.True((bool)m.Call("SaveShipment", ""), LastBox());
                Assert.Equal(m.Cur.Tracking.Events.Count, m.Store.LoadTracking(id).Tracking.Events.Count);
            }
        }

        [Fact]
        public void ShipmentFileIsCreatedSavedLeftAndOpened()
        {
            using (var m = new Main())
            {
                // A new shipment shows the lcNewName text as its name and starts unchanged.
                m.Call("NewShipment");
                Assert.Equal(L.T("lcNewName"), m.Get<TextBox>("lcName").Text);
                Assert.False((bool)m.Call("Dirty"));
                m.Get<TextBox>("lcName").Text = "Pumps from Shanghai";
                // Leaving with an unsaved edit asks; the quiet answer drops it.
                int asked = Boxes();
                // With quiet mode answering, ConfirmLeave returns true and its message names the
                // unsaved shipment, but the edit stays pending: Dirty is still true afterwards.
                Assert.True((bool)m.Call("ConfirmLeave"));
                Assert.True(Boxes() > asked && LastBox().Contains("Pumps from Shanghai"), LastBox());
                Assert.True((bool)m.Call("Dirty"));

                // The first save assigns the id, SHP, four digits and 0001 for the first shipment
                // in an empty store, writes <id>.xml into the store's folder and clears Dirty.
                Assert.True((bool)m.Call("SaveShipment", ""), LastBox());
                string id = m.Cur.Id;
                Assert.Matches("^SHP-[0-9]{4}-0001$", id);
                Assert.True(File.Exists(Path.Combine(m.Store.Folder, id + ".xml")));
                Assert.False((bool)m.Call("Dirty"));
                // Once saved, leaving raises no message at all.
                asked = Boxes();
                Assert.True((bool)m.Call("ConfirmLeave"));
                Assert.Equal(asked, Boxes());

                m.Call("NewShipment");
                // A new shipment's id stays empty until it is saved; reopening by id restores the
                // saved name, and Store.List reports the shipment by id and name.
                Assert.Equal("", m.Cur.Id);
                m.Call("OpenShipment", id);
                Assert.Equal(id, m.Cur.Id);
                Assert.Equal("Pumps from Shanghai", m.Get<TextBox>("lcName").Text);
                Assert.Contains(m.Store.List(), x => x.Id == id && x.Name == "Pumps from Shanghai");

                // A file that is not there leaves the open shipment in place and says why.
                asked = Boxes();
                m.Call("OpenShipment", "SHP-1999-0404");
                Assert.Equal(id, m.Cur.Id);
                Assert.True(Boxes() > asked);
            }
        }

        [Fact]
        public void HeaderIsReadBackIntoTheShipment()
        {
            using (var m = new Main())
            {
                m.Call("NewShipment");
                Assert.Equal(L.T("lcDdpVat"), m.Get<CheckBox>("lcDdpVat").Text);
                // The header boxes are typed directly; nothing reaches the shipment until
                // HeaderChanged reads them back.
                m.Get<ComboBox>("lcTerm").SelectedIndex = Array.IndexOf(LandedRules.Incoterms, "CIF");
                m.Get<TextBox>("lcPlace").Text = "Alger";
                m.Get<ComboBox>("lcInvCur").Text = "peso mexicain";
                m.Get<ComboBox>("lcRepCur").Text = "DZD";
                // A rate typed by hand becomes the invoice rate from the invoice currency to the
                // report currency, with Source "manual".
                m.Get<TextBox>("lcInvRate").Text = "7.5";
                m.Get<TextBox>("lcFiles").Text = "two";
                // Taken before HeaderChanged so the refusal of the files count shows as a new
                // message.
                int asked = Boxes();
                m.Call("HeaderChanged");
                Shipment s = m.Cur;
                Assert.Equal("CIF", s.Incoterm);
                Assert.Equal("Alger", s.NamedPlace);
                // A currency typed by its name in any language is read as its code.
                Assert.Equal("MXN", s.InvoiceCurrency);
                Assert.Equal("MXN", m.Get<ComboBox>("lcInvCur").Text);
                Assert.True(s.InvoiceFx.From == "MXN" && s.InvoiceFx.To == "DZD" && s.InvoiceFx.Rate == 7.5m && s.InvoiceFx.Source == "manual");
                // A number of files that is not a number is refused and the box shows the kept one.
                Assert.Equal(1, s.DomiciliationFiles);
                Assert.Equal("1", m.Get<TextBox>("lcFiles").Text);
                Assert.True(Boxes() > asked);

                // An ambiguous currency name is not guessed: the old code stays, with the choices named.
                m.Get<ComboBox>("lcInvCur").Text = "peso";
                m.Call("HeaderChanged");
                Assert.Equal("MXN", m.Cur.InvoiceCurrency);
                Assert.Contains("ARS", LastBox());
            }
        }

        [Fact]
        public void NewInvoiceCurrencyGetsItsOwnRateNotTheOldPairs()
        {
            // LandedFx.EndpointBase is set back to null in finally, whatever the asserts do, so
            // the endpoint used here does not carry into other tests.
            try
            {
                using (var w = new Window("fx-new-pair"))
                {
                    StandIns.Use();
                    string data = LogisticsSuiteTests.ShippedData();
                    Assert.True(LandedRules.Load(Path.Combine(data, "incoterms2020.tsv")), LandedRules.LoadError);
                    Currencies.Load(Path.Combine(data, "currencies.tsv"));
                    w.Call("NewShipment");
                    w.Get<ComboBox>("lcInvCur").Text = "EUR";
                    w.Get<ComboBox>("lcRepCur").Text = "DZD";
                    w.Call("HeaderChanged");
                    // Pressing lcRates fetches a rate for the current pair; for EUR to DZD it is
                    // 145.408274.
                    Window.Press(w.Get<Button>("lcRates"));
                    Assert.Equal(145.408274m, w.Get<Shipment>("lcCur").InvoiceFx.Rate);
                    // The stand-in's table holds 0.7891 GBP and 134.27 DZD per US dollar.
                    w.Get<ComboBox>("lcInvCur").Text = "GBP";
                    w.Call("HeaderChanged");
                    // The rate is fetched again for the new pair instead of the EUR pair's rate
                    // being kept.
                    Window.Press(w.Get<Button>("lcRates"));
                    var fx = w.Get<Shipment>("lcCur").InvoiceFx;
                    // 134.27 / 0.7891 rounded to six places is 170.155874, so the GBP rate is
                    // crossed through the dollar; Source names the service the rate came from.
                    Assert.True(fx.From == "GBP" && fx.To == "DZD" && fx.Rate == 170.155874m && fx.Source.StartsWith("exchangerate-api.com"),
                        fx.From + fx.To + fx.Rate + fx.Source);
                }
            }
            finally { LandedFx.EndpointBase = null; }
        }

        [Fact]
        public void ExpensesAreAddedEditedAndCalculated()
        {
            using (var m = new Main())
            {
                // Once the old-format file is open, lcRes already holds its calculation.
                m.Call("OpenShipment", m.SaveOld("SHP-2026-0001"));
                Shipment s = m.Cur;
                LandedResult r = m.Get<LandedResult>("lcRes");
                // 90,000 goods + 9,000 freight + 1,000 insurance (buyer's under FOB) = customs value 100,000.
                Assert.True(r.Ok, string.Join("; ", r.Errors.ToArray()));
                Assert.Equal(100000m, r.Lines[0].CvRep);
                Assert.Equal(15000m, r.Lines[0].Taxes.Where(t => t.Code == "DD").Sum(t => t.AmountCustoms));

                // The freight row of the main-carriage stage takes a new actual typed in the grid.
                Expense freight = s.Expenses.First(e => e.Type == "MAIN_FREIGHT");
                // lcStage chooses which stage's expenses ShowStage puts in the lcExp grid; each
                // row carries its Expense in Tag.
                m.Set("lcStage", Stage.MainCarriage);
                m.Call("ShowStage");
                DataGridView grid = m.Get<DataGridView>("lcExp");
                DataGridViewRow row = grid.Rows.Cast<DataGridViewRow>().First(x => x.Tag == freight);
                row.Cells["act"].Value = "11000";
                // ExpenseEdited is called with row and column index, as the grid's edit event
                // would; the calculation reruns: 90,000 + 11,000 + 1,000 = 102,000.
                m.Call("ExpenseEdited", row.Index, grid.Columns["act"].Index);
                Assert.Equal(11000m, freight.Actual);
                Assert.Equal(102000m, m.Get<LandedResult>("lcRes").Lines[0].CvRep);

                // A rate that is not a number is refused and the expense keeps its rate.
                row = grid.Rows.Cast<DataGridViewRow>().First(x => x.Tag == freight);
                // Switching the freight's currency to USD leaves its rate at 0, and with a zero
                // rate the calculation no longer comes out Ok.
                row.Cells["cur"].Value = "USD";
                m.Call("ExpenseEdited", row.Index, grid.Columns["cur"].Index);
                Assert.True(freight.Currency == "USD" && freight.Fx.Rate == 0m);
                Assert.False(m.Get<LandedResult>("lcRes").Ok);
                // The row is looked up again by Tag after each edit rather than the earlier row
                // object being reused.
                row = grid.Rows.Cast<DataGridViewRow>().First(x => x.Tag == freight);
                int asked = Boxes();
                row.Cells["rate"].Value = "abc";
                m.Call("ExpenseEdited", row.Index, grid.Columns["rate"].Index);
                Assert.True(Boxes() > asked && freight.Fx.Rate == 0m);

                // Adding a standard expense adds it to its stage with the next free id.
                ComboBox add = m.Get<ComboBox>("lcAddType");
                // Items of lcAddType expose a public Key field holding the expense type code, read
                // by reflection on the item's runtime type.
                add.SelectedItem = add.Items.Cast<object>().First(x => (string)x.GetType().GetField("Key").GetValue(x) == "CARRIER_SURCHARGES");
                int before = s.Expenses.Count;
                m.Call("AddStandardExpense");
                Expense added = s.Expenses.Last();
                // With n expenses from SaveOld, the added one is E(n+1), placed in the stage on
                // screen and in the shipment's currency DZD.
                Assert.True(s.Expenses.Count == before + 1 && added.Type == "CARRIER_SURCHARGES" && added.Stage == Stage.MainCarriage
                    && added.Id == "E" + (before + 1) && added.Currency == "DZD");

                // The customs rate table answered OK keeps the date a rate was stored with.
                s.CustomsRates.Add(new FxRate { From = "EUR", To = "DZD", Rate = 150m, Date = "2026-01-05", Source = "bank" });
                // The customs-rate dialog's caption is the lcCustRates text without its trailing
                // dots; it is answered OK without any edit.
                using (AnswerDialog(L.T("lcCustRates").TrimEnd('.'), f => f.DialogResult = DialogResult.OK))
                    m.Call("EditCustomsRates");
                FxRate eur = m.Cur.CustomsRates.Single(x => x.From == "EUR");
                Assert.True(eur.Rate == 150m && eur.Date == "2026-01-05", eur.Rate + " " + eur.Date + " / " + LastBox());
            }
        }

        [Fact]
        public void ReviewedCustomsTermsAreTakenOver()
        {
            using (var m = new Main())
            {
                m.Call("NewShipment");
                // The line has an HS code but no duty yet; the review dialog supplies it.
                m.Cur.Lines.Add(new ShipLine { Id = "L1", Number = "3978818", Name = "BEARING,MAIN", Qty = 1, UnitPrice = 100m, Hs6 = "848330" });
                // The first row is filled as ad valorem at 5 %, marked reviewed, with a source;
                // apply is pressed and the form closed if it is still open, so EditReviewedCustoms
                // can return.
                using (AnswerDialog("landed-customs-review", f =>
                {
                    var grid = (DataGridView)f.Controls.Find("landed-customs-terms", true)[0];
                    grid.Rows[0].Cells["kind"].Value = "advalorem";
                    grid.Rows[0].Cells["duty"].Value = "5";
                    grid.Rows[0].Cells["reviewed"].Value = true;
                    grid.Rows[0].Cells["source"].Value = "Tarif 2026";
                    ((Button)f.Controls.Find("landed-customs-apply", true)[0]).PerformClick();
                    if (f.Visible) f.Close();
                }))
                    m.Call("EditReviewedCustoms");
                ShipLine l = m.Cur.Lines[0];
                Assert.True(l.DutyRate == 5m && l.DutyReviewed && l.DutyConfirmed && l.DutySource == "Tarif 2026",
                    "duty " + l.DutyRate + " reviewed " + l.DutyReviewed + " / " + LastBox());
            }
        }

        [Fact]
        public void ScenarioIsANewFileOfTheFamily()
        {
            using (var m = new Main())
            {
                string id = m.SaveOld("SHP-2026-0001");
                m.Call("OpenShipment", id);
                // The scenario prompt is found by the program's window title; its first text box
                // takes the new name and the dialog is answered OK.
                using (AnswerDialog("Northgate Ledger Works", f =>
                {
                    f.Controls.OfType<TextBox>().First().Text = "CIF offer";
                    f.DialogResult = DialogResult.OK;
                }))
                    m.Call("MakeScenario");
                Assert.NotEqual(id, m.Cur.Id);
                Assert.True(m.Cur.ScenarioOf == id && m.Cur.Name == "CIF offer", m.Cur.Id + " of " + m.Cur.ScenarioOf + " " + LastBox());
                // Family(id) holds the original and its scenario, so two files.
                Assert.Equal(2, m.Store.Family(id).Count);

                // An unsaved shipment has no family yet.
                m.Call("NewShipment");
                int asked = Boxes();
                m.Call("MakeScenario");
                Assert.True(Boxes() > asked && m.Cur.Id == "");
            }
        }

        [Fact]
        public void FinalThenReceivedIntoStockAtLandedCost()
        {
            using (var m = new Main())
            {
                // A new draft without goods or amounts cannot be final.
                m.Call("NewShipment");
                // A blocked finalisation leaves the status at draft and raises a message that
                // starts with lcErrNotFinal; receiving a draft changes nothing.
                int asked = Boxes();
                m.Call("MarkFinal");
                Assert.True(m.Cur.Status == "draft" && Boxes() > asked && LastBox().StartsWith(L.T("lcErrNotFinal")));
                m.Call("ReceiveShipment");
                Assert.Equal("draft", m.Cur.Status);

                string id = m.SaveOld("SHP-2026-0001");
                m.Call("OpenShipment", id);
                m.Call("MarkFinal");
                LandedResult r = m.Get<LandedResult>("lcRes");
                // The SaveOld shipment has goods, confirmed duty and a customs rate, so it can be
                // finalised; if not, the message lists the calculation's errors and blockers.
                Assert.True(m.Cur.Status == "final", string.Join("; ", r.Errors.Concat(r.Blockers).ToArray()) + " / " + LastBox());
                Assert.Equal("final", m.Store.Load(id).Status);

                // The question before a receipt is never answered in quiet mode; a person answers OK.
                ImsStore.Override = null;
                // The override is cleared and quiet mode switched off only around the receipt;
                // finally restores m.Ws and the earlier quiet setting and stops the timer.
                bool quiet = Quiet.Forced;
                Quiet.Forced = false;
                var person = new Timer { Interval = 100 };
                // Every 100 ms each open modal form is answered OK, as a person clicking OK would.
                person.Tick += (o, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().Where(x => x.Modal).ToList()) f.DialogResult = DialogResult.OK; };
                try { person.Start(); m.Call("ReceiveShipment"); }
                finally { person.Dispose(); ImsStore.Override = m.Ws; Quiet.Forced = quiet; }
                Assert.True(m.Cur.Status == "received", LastBox());
                Assert.Equal("received", m.Store.Load(id).Status);
                ImsStore ims = m.Get<ImsStore>("ims");
                // Exactly one IN movement carries the shipment id as its document: 10 units at the
                // line's landed unit cost, which lies above the 9,000 invoice price once the other
                // costs are added.
                ImsMove move = ims.Moves.Single(x => x.Type == "IN" && x.Doc == id);
                Assert.Equal(10, move.Qty);
                Assert.Equal(r.Lines[0].LandedUnit, move.UnitCost);
                Assert.True(r.Lines[0].LandedUnit > 9000m);

                // Received is for good: a second receipt is refused.
                asked = Boxes();
                m.Call("ReceiveShipment");
                Assert.True(Boxes() > asked && ims.Moves.Count(x => x.Type == "IN" && x.Doc == id) == 1);

                // So is one whose lines all went to another warehouse (references "shipment:warehouse").
                var depot = ims.CreateWarehouse("Depot Oran");
                // The depot's Id routes the four units to it. The first receipt returns 1 for its
                // one line; the same reference received a second time throws, and the depot still
                // holds only the first 4.
                var lines = new List<ImsReceiptLine> { new ImsReceiptLine { ItemId = move.ItemId, Qty = 4, UnitCost = 100m, WarehouseId = depot.Id } };
                Assert.Equal(1, ims.ReceiveShipment(lines, "Shanghai Bearings", "SHP-2026-0002", "depot"));
                Assert.ThrowsAny<Exception>(() => ims.ReceiveShipment(lines, "Shanghai Bearings", "SHP-2026-0002", "depot"));
                Assert.Equal(4, ims.WarehouseQuantity(move.ItemId, depot.Id));
            }
        }

        [Fact]
        public void TrackingTabShowsAndReadsBackTheShipmentsTracking()
        {
            using (var m = new Main())
            {
                m.Call("OpenShipment", m.SaveOld("SHP-2026-0001"));
                Assert.NotNull(m.Get<TabPage>("lcTabTrack"));
                ShipTracking t = m.Cur.Tracking;
                t.MasterBl = "MEDU1234567";
                t.Boxes.Add(new TrackedBox { Number = "CSQU3054383" });
                t.DemurrageDays = 7;
                // ShowTracking fills the tracking boxes and container grid from Cur.Tracking;
                // TrackFromScreen reads them back and returns true when every box parses.
                m.Call("ShowTracking");
                Assert.Equal("MEDU1234567", m.Get<TextBox>("tkMaster").Text);
                Assert.Equal("7", m.Get<TextBox>("tkDemDays").Text);
                Assert.Equal(1, m.Get<DataGridView>("tkBoxes").Rows.Count);

                // The B/L typed with spaces and in lower case is stored trimmed and upper-cased.
                m.Get<TextBox>("tkMaster").Text = " medu7654321 ";
                m.Get<TextBox>("tkDemDays").Text = "10";
                m.Get<TextBox>("tkDemRate").Text = "25";
                Assert.True((bool)m.Call("TrackFromScreen"));
                Assert.Equal("MEDU7654321", t.MasterBl);
                Assert.True(t.DemurrageDays == 10 && t.DemurrageRate == 25m);
                // Days that are not a number are refused; the kept value shows again.
                int asked = Boxes();
                m.Get<TextBox>("tkDemDays").Text = "ten";
                m.Call("TrackFromScreen");
                Assert.True(t.DemurrageDays == 10 && Boxes() > asked);

                // After saving, the B/L read back from the store is the one taken from the screen.
                Assert.True((bool)m.Call("SaveShipment", ""), LastBox());
                Assert.Equal("MEDU7654321", m.Store.Load(m.Cur.Id).Tracking.MasterBl);
            }
        }

        [Fact]
        public void FreeTimeClocksAndTrackingIssues()
        {
            // FirstDayCounts decides whether the discharge day itself is one of the free days; the
            // rates apply per day over free time.
            var t = new ShipTracking { FirstDayCounts = false, DemurrageDays = 7, DetentionDays = 5, StorageDays = -1, DemurrageRate = 50m, RateCurrency = "USD" };
            t.Boxes.Add(new TrackedBox { Number = "CSQU3054383" });
            t.Milestones.Add(new Milestone { Code = "ARRIVED", Planned = "2026-10-09", Actual = "2026-10-12 14:20" });
            t.Milestones.Add(new Milestone { Code = "DISCHARGED", Box = "CSQU3054383", Actual = "2026-10-13 09:45" });
            // Free days counted from the day after discharge: 14..20 October; on the 25th five days over.
            TrackClock dem = TrackCalc.Clocks(t, new DateTime(2026, 10, 25)).Single(c => c.Kind == "DEM");
            Assert.Equal(new DateTime(2026, 10, 20), dem.F.LastFree);
            Assert.True(dem.F.Over == 5 && !dem.Ended && TrackCalc.Level(dem) == 3);
            // Counting the discharge day moves the last free day one earlier; with one day left
            // the level is 2, while level 3 marks a clock already over.
            t.FirstDayCounts = true;
            dem = TrackCalc.Clocks(t, new DateTime(2026, 10, 18)).Single(c => c.Kind == "DEM");
            Assert.True(dem.F.LastFree == new DateTime(2026, 10, 19) && dem.F.Left == 1 && TrackCalc.Level(dem) == 2);
            // Detention starts only at gate-out; no clock runs before it.
            Assert.DoesNotContain(TrackCalc.Clocks(t, new DateTime(2026, 10, 18)), c => c.Kind == "DET");
            // A full gate-out for the container ends its demurrage clock.
            t.Milestones.Add(new Milestone { Code = "GATE_OUT_FULL", Box = "CSQU3054383", Actual = "2026-10-17 16:00" });
            Assert.True(TrackCalc.Clocks(t, new DateTime(2026, 10, 30)).Single(c => c.Kind == "DEM").Ended);

            // Eta gives the arrival's actual time while one is set, and its planned time once the
            // actual is cleared.
            Assert.Equal("2026-10-12 14:20", TrackCalc.Eta(t));
            Assert.Equal((int)Stage.LocalTransport, TrackCalc.StageReached(t));
            Assert.Equal("GATE_OUT_FULL", TrackCalc.LastStep(t));
            // Each LogEta call appends to EtaLog, and EtaDrift reports the first logged estimate
            // in saw.
            TrackCalc.LogEta(t, "2026-09-01", "manual");
            t.Milestones.First(x => x.Code == "ARRIVED").Actual = "";
            TrackCalc.LogEta(t, "2026-09-02", "manual");
            string saw;
            Assert.True(TrackCalc.Eta(t) == "2026-10-09" && TrackCalc.EtaDrift(t, out saw) == -3 && saw == "2026-09-01" && t.EtaLog.Count == 2);

            // A step dated before the one it follows, and a clock over its free time on a received
            // shipment whose extra cost is ours, are both on the reading list.
            t.Milestones.Add(new Milestone { Code = "LOADED", Actual = "2026-11-01" });
            var s = new Shipment { Status = "received", Tracking = t };
            // With the gate-out removed, demurrage is running again on the day checked, which
            // makes the received-under issue apply.
            t.Milestones.RemoveAll(x => x.Code == "GATE_OUT_FULL");
            List<TrackIssue> issues = TrackCalc.Issues(s, new DateTime(2026, 10, 25), true);
            Assert.Contains(issues, i => i.Level == 2 && i.Text.Contains(L.T("tkM_LOADED")));
            Assert.Contains(issues, i => i.Text == L.T("tkReceivedUnder"));
            Assert.Contains(issues, i => i.Text.Contains("300")); // 6 days (first day counted) x 50 USD x 1 container
            // Closing the tracking drops the received-under issue.
            t.Closed = true;
            Assert.DoesNotContain(TrackCalc.Issues(s, new DateTime(2026, 10, 25), true), i => i.Text == L.T("tkReceivedUnder"));
        }

        [Fact]
        public void CarrierEventFileIsReadAndPreviewedAgainstTheShipment()
        {
            string dir = Lease.TempDir("dcsa");
            try
            {
                Lease.Grant();
                string sample = (string)typeof(TrackTests).GetField("DcsaSample", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
                string file = Path.Combine(dir, "events.json");
                File.WriteAllText(file, sample, new UTF8Encoding(false));
                int skipped;
                // ReadFile returns the events it could use and counts the others in skipped.
                List<TrackEvent> events = DcsaFileImport.ReadFile(file, out skipped);
                Assert.True(events.Count >= 18, events.Count + " events, " + skipped + " skipped");

                var s = new Shipment { Id = "SHP-2026-0001", Tracking = new ShipTracking { Booking = "TESTBKG0001" } };
                s.Tracking.Boxes.Add(new TrackedBox { Number = "CSQU3054383" });
                // Preview takes the open shipment and all known shipments; each event read or
                // skipped is counted exactly once as added, already present or rejected.
                CarrierFilePreview p = DcsaFileImport.Preview(s, new[] { s }, events, skipped);
                Assert.True(p.Added > 0 && p.Added + p.Already + p.Rejected == events.Count + skipped, p.Added + "/" + p.Already + "/" + p.Rejected);
                Assert.Equal(p.Added, p.Tracking.Events.Count);
                Assert.StartsWith("2026-10-13", TrackCalc.ActualFor(p.Tracking, "DISCHARGED", "CSQU3054383"));
                // The preview works on a copy: the shipment itself is unchanged until confirmed.
                Assert.Empty(s.Tracking.Events);
                // The same file a second time adds nothing.
                CarrierFilePreview again = DcsaFileImport.Preview(new Shipment { Id = s.Id, Tracking = p.Tracking }, new[] { s }, events, skipped);
                Assert.True(again.Added == 0 && again.Already == p.Added);

                // Another shipment's containers: nothing matches, nothing is added.
                var other = new Shipment { Id = "SHP-2026-0002", Tracking = new ShipTracking() };
                other.Tracking.Boxes.Add(new TrackedBox { Number = "MSCU1234566" });
                Assert.Equal(0, DcsaFileImport.Preview(other, new[] { s, other }, events, skipped).Added);
                // An unsaved shipment is refused.
                Assert.Throws<InvalidOperationException>(() => DcsaFileImport.Preview(new Shipment { Tracking = new ShipTracking() }, new[] { s }, events, 0));
                // A file that is not DCSA JSON is refused with a message.
                File.WriteAllText(file, "not json");
                Assert.ThrowsAny<Exception>(() => DcsaFileImport.ReadFile(file, out skipped));
            }
            finally
            {
                PlanAccess.Revoke();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ContainerListOpensTheShipmentsTrackingTab()
        {
            using (var m = new Main())
            {
                // Two shipments are saved but only the first gets a master B/L, so only it has
                // something to follow.
                string followed = m.SaveOld("SHP-2026-0001");
                m.SaveOld("SHP-2026-0002");
                Shipment s = m.Store.Load(followed);
                s.Tracking.MasterBl = "MEDU1234567";
                m.Store.Save(s, "tracking");
                m.F.Show();
                m.Get<TabControl>("mainTabs").SelectedTab = m.Get<TabPage>("pgTransit");
                Window.Press(m.Get<Button>("trRefresh"));
                ListView list = m.Get<ListView>("trList");
                // Only a shipment with something to follow is listed.
                Assert.Single(list.Items);
                Assert.Equal(followed, ((Shipment)list.Items[0].Tag).Id);

                // Opening from the list loads that shipment and selects both the landed page and
                // its tracking tab.
                list.Items[0].Selected = true;
                Window.Press(m.Get<Button>("trOpen"));
                Assert.Equal(followed, m.Cur.Id);
                Assert.Same(m.Get<TabPage>("pgLanded"), m.Get<TabControl>("mainTabs").SelectedTab);
                Assert.Same(m.Get<TabPage>("lcTabTrack"), m.Get<TabControl>("lcTabs").SelectedTab);
            }
        }

        [Fact]
        public void QuickTrackResolvesATypedNumber()
        {
            using (var m = new Main())
            {
                TextBox box = m.Get<TextBox>("trQuick");
                Label status = m.Get<Label>("trStatus");
                // Spaces, a label and a dash around the number are ignored; the status shows it
                // grouped as owner code, serial and check digit, and names the carrier.
                box.Text = "Container: MSKU 123456-5";
                m.Call("QuickTrackRun");
                Assert.True(status.Text.StartsWith("MSKU 123456 5") && status.Text.Contains("Maersk"), status.Text);

                // A container of an owner the directory does not know goes to track-trace.com; a B/L
                // is known by its carrier's prefix.
                QuickTrackResult q = QuickTrack.Resolve("CSQU3054383");
                // Kind is C for a container, B for a bill, A for an air waybill and X when nothing
                // is recognised; an owner the directory lacks falls back to
                // Carriers.TrackTraceContainer.
                Assert.True(q.Kind == "C" && q.Number == "CSQU3054383" && !q.CheckDigitWrong && q.Url == Carriers.TrackTraceContainer, q.Kind + " " + q.Url);
                q = QuickTrack.Resolve("B/L No: MEDUQ1234567");
                Assert.True(q.Kind == "B" && q.Carrier == "MSCU" && q.Basis == "bl-prefix" && q.Url == Carriers.Find("MSCU").TrackUrl, q.Kind + " " + q.Carrier + " " + q.Url);
                // Changing the last digit of a valid number sets CheckDigitWrong, and Expected
                // gives the digit the other characters imply, here 3.
                q = QuickTrack.Resolve("CSQU3054384");
                Assert.True(q.CheckDigitWrong && q.Expected == 3);
                q = QuickTrack.Resolve("AWB 176-12345675");
                Assert.True(q.Kind == "A" && q.Number == "176-12345675", q.Kind + " " + q.Number);
                Assert.Equal("X", QuickTrack.Resolve("hello").Kind);
                // An empty box gives the tkNoNumber status.
                box.Text = "";
                m.Call("QuickTrackRun");
                Assert.Equal(L.T("tkNoNumber"), status.Text);
            }
        }

        [Fact]
        public void SupplierDocumentsAreKeptTypedRemovedAndRead()
        {
            string dir = Lease.TempDir("dossier");
            try
            {
                Lease.Grant();
                Assert.True(Carriers.Load(Path.Combine(LogisticsSuiteTests.ShippedData(), "carriers.tsv")), Carriers.LoadError);
                string src = Path.Combine(dir, "in");
                Directory.CreateDirectory(src);
                string bl = Path.Combine(src, "BL MEDU.txt");
                File.WriteAllText(bl, "BILL OF LADING\nB/L No.: MEDUQ1234567\nContainer CSQU 305438 3\n");
                string folder = Path.Combine(Dossiers.Root(dir), "Shanghai Bearings");

                // Add returns the name the file is kept under; the same file added again gets "-2"
                // before its extension and keeps its own type.
                Assert.Equal("BL MEDU.txt", Dossiers.Add(folder, bl, null, "first"));
                Assert.Equal("BL MEDU-2.txt", Dossiers.Add(folder, bl, "invoice", ""));
                // Contains reports the source file as already kept in the folder.
                Assert.True(Dossiers.Contains(folder, bl));
                List<DossierFile> list = Dossiers.List(folder);
                Assert.Equal(new[] { "bl", "invoice" }, list.Select(d => d.Type).ToArray());
                Assert.Equal("first", list[0].Note);
                string exe = Path.Combine(src, "setup.exe");
                File.WriteAllText(exe, "MZ");
                // An .exe file is refused with Dossiers.DocRefused.
                Assert.Throws<Dossiers.DocRefused>(() => Dossiers.Add(folder, exe, null, ""));

                Dossiers.SetType(folder, "BL MEDU-2.txt", "packing");
                Assert.Equal("packing", Dossiers.List(folder)[1].Type);
                // Remove moves the file to the removed list with its note; Restore brings it back
                // with type and note; removing a name that is not kept throws
                // FileNotFoundException.
                Dossiers.Remove(folder, "BL MEDU.txt");
                Assert.Single(Dossiers.List(folder));
                Assert.True(Dossiers.ListRemoved(folder).Single().Note == "first");
                Dossiers.Restore(folder, "BL MEDU.txt");
                Assert.True(Dossiers.List(folder).Any(d => d.Name == "BL MEDU.txt" && d.Type == "bl" && d.Note == "first"));
                Assert.Throws<FileNotFoundException>(() => Dossiers.Remove(folder, "none.txt"));

                string problem;
                // ReadText signals success with an empty problem string.
                string text = Dossiers.ReadText(Path.Combine(folder, "BL MEDU.txt"), out problem);
                Assert.Equal("", problem);
                List<Dossiers.TrackNumber> numbers = Dossiers.Numbers(text);
                // The container number written with spaces is found joined, and the B/L is tied to
                // a carrier by its prefix, with Why "prefix".
                Assert.Contains(numbers, n => n.Kind == "container" && n.Number == "CSQU3054383");
                Assert.Contains(numbers, n => n.Kind == "bl" && n.Number == "MEDUQ1234567" && n.Carrier == "MSCU" && n.Why == "prefix");
                // A picture file yields empty text and the docNoText problem.
                string picture = Path.Combine(src, "scan.png");
                File.WriteAllBytes(picture, new byte[] { 137, 80, 78, 71 });
                Assert.Equal("", Dossiers.ReadText(picture, out problem));
                Assert.Equal(L.T("docNoText"), problem);
            }
            finally
            {
                PlanAccess.Revoke();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void CartonsArePalletisedWithinTheRules()
        {
            string dir = Lease.TempDir("pallets");
            try
            {
                Lease.Grant();
                PalList src = PalImport.Read(PalTests.CartonList(Path.Combine(dir, "PL_CARTONS.xlsx"), 10));
                // The cartons in the imported list, counted before palletising, are the total the
                // checks below account for.
                int cartons = src.Packages.Count(PalParts.IsCarton);
                PalSettings st = new PalSettings();
                PalPalletSet set = st.PalletSet("eur", null, null, null);
                PalBuildInfo info;
                // Apply builds pallets from the list's rows; info reports pallets, cartons placed,
                // loose cartons and invalid pallets.
                PalList built = PalPalletize.Apply(src, PalParts.Rows(src, null, null, null), set, out info);
                Assert.True(info.Pallets > 0 && info.Invalid.Count == 0, string.Join("; ", info.Invalid.ToArray()));
                // Every carton ends up either on a pallet or loose: placed plus loose equals the
                // list's cartons.
                Assert.Equal(cartons, info.Cartons + info.Loose.Count);
                Assert.All(info.Build.Pallets, p => Assert.Empty(PalPalletRules.Validate(p, set)));
                Assert.True(built.Packages.Count(x => x.Built) == info.Pallets, built.Packages.Count(x => x.Built) + " built of " + info.Pallets);

                // The independent check catches a pallet the planner got wrong: two cartons in one place,
                // the load over the pallet's limit.
                var c1 = new PalCtn { Key = "1", L = 400, W = 300, H = 250, Kg = 600 };
                // c2 starts at X 100, inside c1's 0–400 length, and the two weigh 600 + 600 =
                // 1,200 kg together.
                var c2 = new PalCtn { Key = "2", L = 400, W = 300, H = 250, Kg = 600 };
                var bad = new PalBuilt();
                bad.P.Add(new PalCtnAt { C = c1, Dx = 400, Dy = 300, Dz = 250 });
                bad.P.Add(new PalCtnAt { C = c2, X = 100, Dx = 400, Dy = 300, Dz = 250 });
                List<string> faults = PalPalletRules.Validate(bad, set);
                Assert.Contains(faults, f => f.StartsWith("P4"));
                Assert.Contains(faults, f => f.StartsWith("P10"));
                // A carton heavier than the pallet carries stays loose with its reason.
                PalBuild b = PalPalletizer.Build(new List<PalCtn> { c1, new PalCtn { Key = "3", L = 400, W = 300, H = 250, Kg = 1200 } }, set);
                // Build puts c1 on one pallet and leaves carton 3 in Left, with "weight" as its
                // reason in Why.
                Assert.True(b.Pallets.Count == 1 && b.Left.Single().Key == "3" && b.Why[b.Left[0]] == "weight");
            }
            finally
            {
                PlanAccess.Revoke();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void LoadingPlanPdfIsWrittenAndJournalled()
        {
            string dir = Lease.TempDir("palpdf");
            try
            {
                Lease.Grant();
                // The demo list is written into the temp folder and read back as the plan's
                // source.
                string listPath = PalTests.DemoList(Path.Combine(dir, "PL_DEMO.xlsx"));
                PalList l = PalImport.Read(listPath);
                PalSettings st = new PalSettings();
                // Units come from the list's items under default settings; the 40HC box gets its
                // per-metre value from the settings before the run.
                List<PalUnit> units = PalModel.Units(PalModel.Items(l, st), st);
                PalBox box = PalBoxes.Get("40HC");
                box.PerMetre = st.PerMetre(box);
                // The control sets a soft deadline of st.Time seconds and a hard one HardFactor
                // times longer.
                var ctl = new PalCtl { Deadline = DateTime.UtcNow.AddSeconds(st.Time), Hard = DateTime.UtcNow.AddSeconds(st.Time * PalWindow.HardFactor) };
                PalOutcome outcome = PalEngine.Run(units, new List<PalBox> { box }, st, ctl, false, false);
                var job = new PalPdfJob { Outcome = outcome, St = st, Supplier = "Shanghai Bearings", List = Path.GetFileName(listPath) };
                PalResult r = PalPdf.Write(dir, listPath, l.Sha256, job);
                Assert.True(r.Ok, r.Text);
                Assert.True(File.Exists(r.OutPath) && r.OutPath.StartsWith(Path.Combine(dir, "palettes")));
                // The file's first four bytes are the PDF header %PDF.
                Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(r.OutPath), 0, 4));
                // A plan written again replaces the program's own file, never one changed since.
                PalResult r2 = PalPdf.Write(dir, listPath, l.Sha256, job);
                Assert.True(r2.Ok && r2.OutPath == r.OutPath, r2.Text);
                File.AppendAllText(r.OutPath, "%% note");
                // After the append, a third write picks a new path and leaves the edited file
                // ending with the note.
                PalResult r3 = PalPdf.Write(dir, listPath, l.Sha256, job);
                Assert.True(r3.Ok && r3.OutPath != r.OutPath && File.ReadAllText(r.OutPath).EndsWith("%% note"), r3.Text);
            }
            finally
            {
                PlanAccess.Revoke();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void CrateOverThePayloadLeavesOnlyItselfBehind()
        {
            Lease.Grant();
            try
            {
                // Three 10 t crates and a long light case: the third crate would break the 40HC's
                // payload, the case still fits behind the first two.
                PalSettings st = new PalSettings();
                PalBox box = PalBoxes.Get("40HC");
                box.PerMetre = st.PerMetre(box);
                var units = new List<PalUnit>();
                // Three crates of 3,600 × 2,000 × 1,000 and 10,000 kg each, then a 4,000-long, 50
                // kg case that must not be stacked; Ord sets the order they are offered in.
                for (int i = 0; i < 3; i++) units.Add(new PalUnit { Key = "C" + i, L = 3600, W = 2000, H = 1000, Kg = 10000, Ord = i });
                units.Add(new PalUnit { Key = "TUBE", L = 4000, W = 500, H = 500, Kg = 50, NoStack = true, Ord = 3 });
                PalOutcome o = PalEngine.Run(units, new List<PalBox> { box }, st, null, false, false);
                // Only C2 is left: C0 and C1 load and the case still fits behind them.
                Assert.Equal(new[] { "C2" }, o.Left.Select(u => u.Key).ToArray());
            }
            finally { PlanAccess.Revoke(); }
        }

        // A journal held open by another user keeps the corrections already read, and says why.
        [Fact]
        public void JournalHeldOpenKeepsTheCorrections()
        {
            string dir = Lease.TempDir("paljournal");
            try
            {
                Lease.Grant();
                string list = PalTests.DemoList(Path.Combine(dir, "PL_DEMO.xlsx"));
                using (var w = new PalWindow(new PalContext { Dir = dir, ListPath = list, List = PalImport.Read(list) }))
                {
                    w.Show();
                    // AddPackage returns the new package's key, and jpath is the window's journal
                    // file.
                    string added = w.AddPackage(), journal = (string)ShellTests.Private(w, "jpath");
                    // FileShare.None blocks every other open while this stream lives, as another
                    // user's program holding the journal would.
                    using (new FileStream(journal, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        Exception e = Assert.ThrowsAny<Exception>(() => { int bad; PalJournal.Read(journal, out bad); });
                        // Reload cannot read the journal; the status carries the read error's
                        // reason, the added package stays, and a further AddPackage picks a new
                        // key rather than reusing it.
                        w.Reload();
                        Assert.Equal(L.F("palReadFail", Path.GetFileName(journal), InvoiceImport.Reason(e)), w.StatusText);
                        Assert.Contains(w.Items, i => i.Key == added);
                        Assert.NotEqual(added, w.AddPackage());
                    }
                }
            }
            finally
            {
                PlanAccess.Revoke();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ContainerNumberWrittenTwiceIsOneBox()
        {
            string dir = Lease.TempDir("blsizes");
            try
            {
                Lease.Grant();
                string bl = Path.Combine(dir, "BL.txt");
                // The container is written twice, once spaced and once joined, both with size
                // 40HC.
                File.WriteAllText(bl, "BILL OF LADING\nContainer CSQU 305438 3 40HC\nMarks and numbers: CSQU3054383 / 40HC / SEAL 123456\n");
                string folder = Path.Combine(Dossiers.Root(dir), "Shanghai Bearings");
                Dossiers.Add(folder, bl, "bl", "");
                // PalBl.Read gives one entry for the one bill, and its Sizes count 40HC once.
                PalBlInfo info = PalBl.Read(folder, Dossiers.List(folder), new PalList()).Single();
                Assert.Equal(new[] { new KeyValuePair<string, int>("40HC", 1) }, info.Sizes.ToArray());
            }
            finally
            {
                PlanAccess.Revoke();
                Directory.Delete(dir, true);
            }
        }
    }
}
