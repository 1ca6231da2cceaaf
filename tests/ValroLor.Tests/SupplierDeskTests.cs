/*
 * Exercises the request-for-quote and Supplier Desk features of the main window without a live
 * service. Window builds the form on a temp workspace behind a granted lease, optionally hands it
 * a three-part catalogue, and offers reflection helpers to read private fields, call private
 * methods and press controls by name. Dispose undoes the lease, the overrides and the temp folder.
 * Tests swap MainForm's static hooks for in-memory fakes such as Desk, restore the old hooks in
 * finally blocks, and read results back through RfqStore and SupplierDeskStore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace ValroLor.Tests
{
    // The main window built behind the lease on a fresh workspace in a temp folder, the way Main
    // builds it (optionally with a small parts catalogue); tests press its buttons by name and read
    // its private state by reflection.
    sealed class Window : IDisposable
    {
        /// <summary>
        /// Temp workspace folder that every store of this window saves into; it is deleted on
        /// Dispose.
        /// </summary>
        internal readonly string Ws;
        internal readonly MainForm Main;
        /// <summary>
        /// The ImsStore.Override in force before construction, put back on Dispose so one test's
        /// workspace does not leak into the next.
        /// </summary>
        readonly string oldOverride;

        // Three Cummins parts in the catalogue's sectioned text.
        const string Pack = "#SRC 1\n0\tTest\tTest Supply\t0\n#PARTS 3\n"
            + "Cummins\tKK1003\tKK1003\tOil filter\t2\nCummins\tKK1004\tKK1004\tWater pump\t3\nCummins\tKK1005\tKK1005\tGasket\t4\n"
            + "#LINKS 0\n#ENG 0\n#APPS 0\n#WORDS 0\n";

        /// <summary>
        /// The workspace and UI-preference overrides and the lease are set before MainForm is
        /// constructed, so the form is built against the temp folder and inside the grant; before
        /// runs last, so a test can seed state just ahead of construction.
        /// </summary>
        internal Window(string name, bool catalogue = false, Action before = null)
        {
            Ws = Lease.TempDir(name);
            oldOverride = ImsStore.Override;
            ImsStore.Override = Ws;
            ReadabilityPreference.OverrideDirectory = Path.Combine(Ws, "ui");
            Lease.Grant();
            if (before != null) before();
            Main = Lease.Track(new MainForm(Path.Combine(Ws, "kk-cummins.pack")));
            Main.Show();
            // Lets the shown form handle its queued messages before a test touches its controls.
            Pump();
            if (catalogue)
            {
                // Data.Load checks the pack file with the Windows file-identity call
                // (kernel32 GetFileInformationByHandle); the parsed catalogue is handed over the way
                // the loader's completion hands it over, so these tests do not rest on that call.
                typeof(MainForm).GetField("pendingFinderData", BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(Main, Data.ReadCatalogue(new StringReader(Pack)));
                // PublishFinderCatalogue takes the pending catalogue; the NotNull check confirms
                // it became the form's data field, so finder searches have the three parts.
                Call("PublishFinderCatalogue");
                Assert.NotNull(Get<Data>("data"));
            }
        }

        internal void Pump()
        {
            // Five rounds of DoEvents with 20 ms sleeps, roughly 100 ms; anything the form
            // finishes later than that may not be done when Pump returns.
            for (int i = 0; i < 5; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        }

        internal T Get<T>(string field)
        {
            // Static is in the flags, so static fields can be read too, and GetValue ignores the
            // instance for them; a misspelled name yields a null FieldInfo and a
            // NullReferenceException.
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(Main);
        }

        internal object Call(string method, params object[] args)
        {
            // The first method with this name and argument count is taken, so same-count overloads
            // are not told apart; a null argument still counts toward the length.
            var m = typeof(MainForm).GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .First(x => x.Name == method && x.GetParameters().Length == args.Length);
            // Static methods get no target. The inner exception is rethrown with its stack, so
            // Assert.Throws sees the real type; the trailing throw is never reached because Throw
            // always throws.
            try { return m.Invoke(m.IsStatic ? null : Main, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        internal static T Find<T>(Control root, string name) where T : Control
        {
            // Finds searches all nested controls by Control.Name; the first one of type T wins, so
            // same-named controls of other types are skipped.
            var found = root.Controls.Find(name, true).OfType<T>().FirstOrDefault();
            // A missing control fails here with its name rather than as a null dereference later.
            Assert.True(found != null, "no control " + name);
            return found;
        }

        internal T Find<T>(string name) where T : Control { return Find<T>(Main, name); }

        // The control's own Click handlers, as a press runs them.
        internal static void Press(object c)
        {
            // OnClick is protected, so it is invoked by reflection to run the Click handlers
            // without mouse input; this works on any object with OnClick(EventArgs), including
            // controls read by Get.
            var m = c.GetType().GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(EventArgs) }, null);
            // As in Call, the inner exception is rethrown unwrapped; no trailing throw is needed
            // because the method returns nothing.
            try { m.Invoke(c, new object[] { EventArgs.Empty }); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        internal void Press(string name) { Press(Find<Control>(name)); }

        /// <summary>
        /// Read under the same lock on Quiet.Boxes that BoxesSince takes.
        /// </summary>
        internal int Boxes { get { lock (Quiet.Boxes) return Quiet.Boxes.Count; } }

        internal string BoxesSince(int count)
        {
            // Given a count taken earlier from Boxes, returns every box recorded since then,
            // joined with " | "; empty when none were added.
            lock (Quiet.Boxes) return string.Join(" | ", Quiet.Boxes.Skip(count).ToArray());
        }

        public void Dispose()
        {
            // The finally block runs even if closing throws, so the lease, workspace override and
            // preference folder are always reset.
            try { Main.Close(); Main.Dispose(); }
            finally
            {
                PlanAccess.Revoke();
                ImsStore.Override = oldOverride;
                ReadabilityPreference.OverrideDirectory = null;
                // Failures from locked or read-only files are ignored, which may leave the folder
                // behind in temp.
                try { Directory.Delete(Ws, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    public class SupplierDeskTests
    {
        // The text entries of a zip (the XML parts of a workbook), read with the program's own zip reader.
        internal static string ZipText(byte[] bytes, string extension = ".xml")
        {
            // Concatenates, in entry order, the full text of every entry whose name ends with the
            // extension, so a test can look for cell text without parsing the XML.
            var text = new StringBuilder();
            using (var zip = new BusinessZip(new MemoryStream(bytes), false))
                foreach (object entry in zip.Entries)
                    if (BusinessZip.Name(entry).EndsWith(extension))
                        using (var reader = new StreamReader(BusinessZip.Open(entry))) text.Append(reader.ReadToEnd());
            return text.ToString();
        }

        static void ListLookup(Window w, params string[] lines)
        {
            // One parts-list line per argument, with a tab before an optional quantity, as in
            // KK1004\t3; then Lookup is pressed.
            w.Get<TextBox>("listBox").Lines = lines;
            Window.Press(w.Get<Button>("lookupBtn"));
        }

        [Fact]
        public void FinderPartAndPartsListGoIntoTheSavedRequest()
        {
            // The catalogue is loaded so the finder can find KK1004.
            using (var w = new Window("rfq-add", true))
            {
                // Finder: search, select the hit, "Add to request" (quiet mode asks no quantity).
                w.Get<TextBox>("partBox").Text = "KK1004";
                // The search is run by calling the method directly, not through a key or button.
                w.Call("RunPartSearch");
                var hits = w.Get<ListView>("partList");
                Assert.True(hits.Items.Count > 0, "no finder hit");
                hits.Items[0].Selected = true;
                w.Pump();
                w.Press("btnRfqAdd");
                // Parts list: a found line with a quantity merges into the same request line.
                ListLookup(w, "KK1004\t3", "KK1003\t2");
                w.Press("listRfqBtn");
                var draft = RfqStore.Load(w.Ws).Draft;
                // The finder adds KK1004 once; the list adds 3 more, so 1 + 3 = 4 on one line, and
                // KK1003 becomes a second line with 2.
                Assert.Equal(new[] { "KK1004:4", "KK1003:2" }, draft.Lines.Select(l => l.Reference + ":" + l.Qty.ToString("0")).ToArray());
                Assert.Equal("Cummins", draft.Lines[0].Brand);
                // The open-request button's text shows the line count, here 2.
                Assert.Contains("2", w.Find<Button>("btnRfqOpen").Text);
                // An unmatched typed line needs a Yes; the quiet Cancel leaves the request as it was.
                ListLookup(w, "ZZ-NOPE-77");
                w.Press("listRfqBtn");
                Assert.Equal(2, RfqStore.Load(w.Ws).Draft.Lines.Count);
            }
        }

        [Fact]
        public void RequestFormEditsAreSavedAndExportedToExcel()
        {
            using (var w = new Window("rfq-form"))
            {
                // Rfq returns the form's store; a line is added and saved before the form opens,
                // so the grid starts with one row.
                var store = (RfqStore)w.Call("Rfq");
                store.AddLine("Cummins", "KK1004", "Water pump", 2m);
                w.Call("RfqSave");
                using (var form = (Form)w.Call("RfqRequestFormFor", null, false))
                {
                    form.Show();
                    var grid = Window.Find<DataGridView>(form, "rfqLines");
                    Assert.Equal(1, grid.Rows.Count);
                    // A new quantity is saved; a rejected one is put back.
                    grid.Rows[0].Cells["qty"].Value = "5";
                    // OnCellEndEdit is protected, so the end-of-edit handling is triggered by
                    // reflection after setting the value, as when a user finishes editing.
                    typeof(DataGridView).GetMethod("OnCellEndEdit", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(grid, new object[] { new DataGridViewCellEventArgs(grid.Columns["qty"].Index, 0) });
                    // -1 is rejected and put back, so the saved quantity stays 5.
                    grid.Rows[0].Cells["qty"].Value = "-1";
                    typeof(DataGridView).GetMethod("OnCellEndEdit", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(grid, new object[] { new DataGridViewCellEventArgs(grid.Columns["qty"].Index, 0) });
                    Window.Find<TextBox>(form, "rfqNotes").Text = "Urgent";
                    form.Close();
                }
                var draft = RfqStore.Load(w.Ws).Draft;
                Assert.Equal(5m, draft.Lines[0].Qty);
                Assert.Equal("Urgent", draft.Notes);
                // The Excel file the export button writes.
                byte[] xlsx = RfqMessage.Excel(draft, "Test Buyer", "en");
                string all = ZipText(xlsx);
                Assert.Contains("KK1004", all);
                Assert.Contains("Water pump", all);
                Assert.Contains("Urgent", all);
            }
        }

        static RfqContactTarget Target(string name, string website)
        {
            return new RfqContactTarget { Exhibitor = new FairExhibitor { Name = name, Website = website, Country = "DE" } };
        }

        [Fact]
        public void FoundContactsAreReviewedKeptOnTheSupplierAndSavedAsAList()
        {
            var old = MainForm.RfqContactFinder;
            string oldFile = MainForm.RfqListQuietFile;
            try
            {
                using (var w = new Window("rfq-contacts"))
                {
                    // Without a test finder the program's own website reader runs (an exhibitor
                    // without a website is not fetched).
                    MainForm.RfqContactFinder = null;
                    var bare = Target("No Site", "");
                    // No hook is set and the website is empty, so the program's own reader only
                    // records why nothing was fetched.
                    MainForm.RfqFindContactsCore(new List<RfqContactTarget> { bare }, () => false, null, 1);
                    Assert.StartsWith("No company website", bare.Found.Summary);
                    var read = new List<string>();
                    // The fake records each name read, locking the list in case calls run in
                    // parallel, throws for the broken site and returns one verified email per
                    // site.
                    MainForm.RfqContactFinder = (exhibitor, cancelled) =>
                    {
                        lock (read) read.Add(exhibitor.Name);
                        if (exhibitor.Website.Contains("broken")) throw new IOException("site down");
                        var r = new FairContactResult { IdentityVerified = true, Summary = "ok" };
                        r.Contacts.Add(new FairContactFinding { Kind = "email", Value = "sales@" + exhibitor.Website, SourceUrl = "https://" + exhibitor.Website + "/contact" });
                        return r;
                    };
                    var acme = Target("ACME GmbH", "acme.example");
                    // The same site with scheme, www and trailing slash and another spelling of
                    // the name; it is read once as acme.example, as the assertions below show.
                    var acmeAgain = Target("acme-gmbh", "https://www.acme.example/");
                    var broken = Target("Broken Ltd", "broken.example");
                    var targets = new List<RfqContactTarget> { acme, acmeAgain, broken };
                    // A cancelled run reads nothing.
                    MainForm.RfqFindContactsCore(targets, () => true, null, 4);
                    Assert.Empty(read);
                    var progress = new List<int>();
                    // Progress reports are collected; the highest count is 3, one per target,
                    // though only 2 sites are read.
                    MainForm.RfqFindContactsCore(targets, () => false, (n, name) => { lock (progress) progress.Add(n); }, 4);
                    // One site under two spellings is read once and shared; a failing site gives its reason.
                    Assert.Equal(2, read.Count);
                    Assert.Same(acme.Found, acmeAgain.Found);
                    Assert.Equal("site down", broken.Found.Summary);
                    Assert.Equal(3, progress.Max());

                    using (var review = (Form)w.Call("RfqBuildReviewForm", targets, targets.Count))
                    {
                        review.Show();
                        var list = Window.Find<ListView>(review, "rfqFindings");
                        // Two rows: the shared ACME email appears once for each of the two ACME
                        // targets, and the failed site adds none.
                        Assert.Equal(2, list.Items.Count);
                        Assert.True(list.Items.Cast<ListViewItem>().All(i => i.Checked));
                        string csv = Path.Combine(w.Ws, "contacts.csv");
                        // The save-list button writes to this path, a CSV inside the workspace.
                        MainForm.RfqListQuietFile = csv;
                        Window.Press(Window.Find<Button>(review, "rfq-saveList"));
                        string text = File.ReadAllText(csv);
                        Assert.Contains("ACME GmbH", text);
                        Assert.Contains("sales@acme.example", text);
                        Window.Press(Window.Find<Button>(review, "rfq-keep"));
                        Assert.Equal(DialogResult.OK, review.DialogResult);
                    }
                    var saved = RfqStore.Load(w.Ws).Suppliers;
                    // Keep stores one supplier with one contact, so the two ACME rows end up
                    // merged into a single entry.
                    var supplier = Assert.Single(saved);
                    Assert.Equal("ACME GmbH", supplier.Name);
                    Assert.Equal("sales@acme.example", Assert.Single(supplier.Contacts).Value);
                }
            }
            finally { MainForm.RfqContactFinder = old; MainForm.RfqListQuietFile = oldFile; }
        }

        // Supplier Desk buyer answers shaped like the service's.
        sealed class Desk
        {
            /// <summary>
            /// Each request is copied before it is kept, so later changes to the caller's
            /// dictionary leave the recorded call as sent.
            /// </summary>
            internal readonly List<Dictionary<string, object>> Calls = new List<Dictionary<string, object>>();
            /// <summary>
            /// LinkScheme and State can be changed mid-test to return non-https links or a closed
            /// enquiry.
            /// </summary>
            internal string LinkScheme = "https";
            internal string State = "published";
            /// <summary>
            /// version numbers answers 1, 2, 3 and onward; invites numbers invite answers from 1.
            /// </summary>
            int version, invites;

            /// <summary>
            /// Every answer carries enquiry enq-1 with the next version and the current State;
            /// publish also sets publishedRevision 1, and the second invite, for example, gives
            /// inv-2, CODE2 and a link ending /q/2.
            /// </summary>
            internal Dictionary<string, object> Buyer(Dictionary<string, object> req)
            {
                Calls.Add(new Dictionary<string, object>(req));
                string op = (string)req["op"];
                var enquiry = new Dictionary<string, object> { { "id", "enq-1" }, { "version", ++version }, { "state", State } };
                if (op == "publish") enquiry["publishedRevision"] = 1;
                var answer = new Dictionary<string, object> { { "enquiry", enquiry } };
                if (op == "invite")
                {
                    invites++;
                    answer["invitationId"] = "inv-" + invites;
                    answer["code"] = "CODE" + invites;
                    answer["link"] = LinkScheme + "://supplier-desk.example/q/" + invites;
                }
                return answer;
            }

            /// <summary>
            /// Operation names of the recorded calls, in order and comma-joined, as in
            /// save,publish,invite,invite.
            /// </summary>
            internal string Ops { get { return string.Join(",", Calls.Select(c => (string)c["op"]).ToArray()); } }
        }

        [Fact]
        public void QuoteLinksPublishOneEnquiryAndInviteEachSupplier()
        {
            var old = MainForm.RfqSupplierDeskBuyer;
            try
            {
                using (var w = new Window("rfq-links"))
                {
                    var desk = new Desk();
                    MainForm.RfqSupplierDeskBuyer = desk.Buyer;
                    var request = new RfqRequest { Number = "RFQ-2030-0001", ReplyBy = "2030-05-06", Notes = "Asap" };
                    request.Lines.Add(new RfqLine { Brand = "Cummins", Reference = "KK1004", Name = "Water pump", Qty = 2m });
                    var suppliers = new List<RfqSupplier> { new RfqSupplier { Key = "s1", Name = "Alpha" }, new RfqSupplier { Key = "s2", Name = "Beta" } };
                    var account = new MailAccount { DisplayName = "Buyer Co", Email = "buyer@buyer.example" };
                    string published = null;
                    // Request, null, account, suppliers, a cancel check and a callback receiving
                    // the published enquiry id; the result maps each supplier key to its link.
                    var links = (Dictionary<string, string>)w.Call("RfqCreateQuoteLinks", request, null, account, suppliers,
                        (Func<bool>)(() => false), (Action<string>)(id => published = id));
                    // One save and one publish for the request, then one invite per supplier.
                    Assert.Equal("save,publish,invite,invite", desk.Ops);
                    var enquiry = (Dictionary<string, object>)desk.Calls[0]["enquiry"];
                    Assert.Equal("RFQ-2030-0001 Cummins", enquiry["title"]);
                    Assert.Equal("Buyer Co", enquiry["company"]);
                    // Quantity 2m is sent as the text "2".
                    Assert.Equal("2", ((Dictionary<string, object>)((List<object>)enquiry["lines"])[0])["quantity"]);
                    // Each call carries the version the previous answer gave.
                    Assert.Equal(new object[] { 0, 1, 2, 3 }, desk.Calls.Select(c => c["version"]).ToArray());
                    Assert.Equal("enq-1", published);
                    // Beta, key s2, got the second invite, so its link ends /q/2.
                    Assert.Equal("https://supplier-desk.example/q/2", links["s2"]);
                    var sd = new SupplierDeskStore(w.Get<ImsStore>("ims"));
                    // The invite code is kept as a secret under invite-code- plus the invitation
                    // id.
                    Assert.Equal("CODE1", sd.LoadSecret("invite-code-inv-1"));

                    // A retry for a request already linked to a live enquiry only invites.
                    request.DeskId = "enq-1";
                    desk.Calls.Clear();
                    w.Call("RfqCreateQuoteLinks", request, null, account, suppliers.Take(1).ToList(), (Func<bool>)(() => false), null);
                    // With DeskId set and the enquiry still published, get takes the place of save
                    // and publish.
                    Assert.Equal("get,invite", desk.Ops);
                    // A closed enquiry is not reused; a link that is not https stops the run.
                    desk.State = "closed"; desk.LinkScheme = "http"; desk.Calls.Clear();
                    var ex = Assert.Throws<InvalidOperationException>(() => w.Call("RfqCreateQuoteLinks", request, null, account, suppliers, (Func<bool>)(() => false), null));
                    Assert.Contains("Alpha", ex.Message);
                    // get sees closed, so a new enquiry is saved and published; the first invite
                    // returns an http link and the run stops at Alpha, before Beta is invited.
                    Assert.Equal("get,save,publish,invite", desk.Ops);
                    // Cancelled before the first call.
                    Assert.Throws<OperationCanceledException>(() => w.Call("RfqCreateQuoteLinks", request, null, account, suppliers, (Func<bool>)(() => true), null));
                    // Without the hook, test data never reaches the live service.
                    MainForm.RfqSupplierDeskBuyer = null;
                    Assert.Throws<InvalidOperationException>(() => w.Call("RfqCreateQuoteLinks", request, null, account, suppliers, (Func<bool>)(() => false), null));
                }
            }
            finally { MainForm.RfqSupplierDeskBuyer = old; }
        }

        /// <summary>
        /// A tab page of the main window by name, returned as a search root for Find.
        /// </summary>
        static Control Page(Window w, string name) { return w.Find<TabPage>(name); }

        [Fact]
        public void BuyerDraftIsBuiltFromThePartsListSavedAndRestoredLocally()
        {
            using (var w = new Window("sd-buyer", true))
            {
                Control buying = Page(w, "supplierDeskBuying");
                Label status = w.Get<Label>("sdStatus");
                // KK1004 with quantity 3 and KK1005 without one are looked up in the loaded
                // catalogue.
                ListLookup(w, "KK1004\t3", "KK1005");
                Window.Press(Window.Find<Button>(buying, "sd-new"));
                Window.Find<TextBox>(buying, "sd-field-title").Text = "Pumps";
                Window.Press(Window.Find<Button>(buying, "sd-import"));
                var lines = Window.Find<DataGridView>(buying, "sd-enquiry-lines");
                // References arrive in list order; the grid's new-row placeholder is skipped.
                Assert.Equal(new[] { "KK1004", "KK1005" }, lines.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
                    .Select(r => Convert.ToString(r.Cells["reference"].Value)).ToArray());
                Window.Press(Window.Find<Button>(buying, "sd-local"));
                Assert.Equal(SupplierDeskText.T("saved"), status.Text);
                var sd = new SupplierDeskStore(w.Get<ImsStore>("ims"));
                // A local save writes exactly one key starting with buyer-draft-, holding the
                // title.
                string key = Assert.Single(sd.List("buyer-draft-"));
                Assert.Equal("Pumps", SupplierDeskJson.Text(sd.Load(key), "title"));
                // Restore brings the saved draft back over an edit.
                Window.Find<TextBox>(buying, "sd-field-title").Text = "Changed";
                Window.Press(Window.Find<Button>(buying, "sd-restore"));
                Assert.Equal("Pumps", Window.Find<TextBox>(buying, "sd-field-title").Text);
                // Closing needs an online enquiry; an online save keeps the local draft first, and
                // without a licence credential the desk refuses before any connection.
                Window.Press(Window.Find<Button>(buying, "sd-close"));
                Assert.Equal(SupplierDeskText.T("online"), status.Text);
                Window.Find<TextBox>(buying, "sd-field-title").Text = "Pumps 2";
                // Imported lines come without quantities, which the desk refuses.
                Window.Press(Window.Find<Button>(buying, "sd-online"));
                // The first online save stops on the missing quantities, before the access message
                // can appear.
                Assert.DoesNotContain("Supplier Desk access", status.Text);
                foreach (DataGridViewRow row in lines.Rows) if (!row.IsNewRow) row.Cells["quantity"].Value = "3";
                Window.Press(Window.Find<Button>(buying, "sd-online"));
                // The second online save rewrites the local draft with the new title before
                // failing on access.
                Assert.Equal("Pumps 2", SupplierDeskJson.Text(sd.Load(key), "title"));
                Assert.Contains("Supplier Desk access is unavailable", status.Text);
                // The busy flag is cleared after the failed online save.
                Assert.False(w.Get<bool>("sdBusy"));
            }
        }

        [Fact]
        public void EnquiryWithQuotesIsExportedAsWorkbookAndPdf()
        {
            using (var w = new Window("sd-export"))
            {
                // One quote at revision 1 prices line l1 at 61.75 for 2 pcs, total 123.50; line id
                // l1 and invitation inv-1 tie it to supplier Alpha.
                var quote = new Dictionary<string, object> { { "revision", 1 }, { "currency", "EUR" }, { "total", "123.50" },
                    { "lines", new List<object> { new Dictionary<string, object> { { "lineId", "l1" }, { "unitPrice", "61.75" }, { "quantity", "2" }, { "unit", "pcs" } } } } };
                var enquiry = new Dictionary<string, object> { { "id", "enq-9" }, { "title", "Pumps" }, { "publishedRevision", 1 },
                    { "lines", new List<object> { new Dictionary<string, object> { { "id", "l1" }, { "brand", "Cummins" }, { "reference", "KK1004" }, { "description", "Water pump" }, { "quantity", "2" }, { "unit", "pcs" } } } },
                    { "invitations", new List<object> { new Dictionary<string, object> { { "id", "inv-1" }, { "supplierLabel", "Alpha" }, { "state", "active" }, { "quotes", new List<object> { quote } } } } } };
                string dir = Path.Combine(w.Ws, "export");
                // false writes a workbook and true a PDF; each call returns the path of the
                // written file.
                string xlsx = SupplierDeskExport.Write(dir, enquiry, false);
                string all = ZipText(File.ReadAllBytes(xlsx));
                Assert.Contains("KK1004", all);
                Assert.Contains("Alpha", all);
                Assert.Contains("123.50", all);
                string pdf = SupplierDeskExport.Write(dir, enquiry, true);
                // A PDF file begins with the four bytes %PDF.
                Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4));
                // Without the buying rights nothing is written.
                PlanAccess.Grant(new PlanLease(60, "business", "tiers-v2", "sub_test1", new[] { "parts" }, 15, 10, false, 7, Lease.Device, 3));
                Assert.ThrowsAny<Exception>(() => SupplierDeskExport.Write(Path.Combine(w.Ws, "none"), enquiry, false));
                // The folder may be created, but it must hold no files.
                Assert.False(Directory.Exists(Path.Combine(w.Ws, "none")) && Directory.GetFiles(Path.Combine(w.Ws, "none")).Length > 0);
            }
        }

        [Fact]
        public void SupplierConnectionShowsTheEnquiryAndKeepsTheQuoteDraft()
        {
            using (var w = new Window("sd-supplier"))
            {
                Control supplying = Page(w, "supplierDeskSupplying");
                Label status = w.Get<Label>("sdStatus");
                // A connection the join answer left behind (the session itself is kept only as a secret).
                var sd = new SupplierDeskStore(w.Get<ImsStore>("ims"));
                // The snapshot holds write access, version 3, one requested line, one buyer
                // message and no quotes.
                sd.Save("supplier-snapshot-inv-7", new Dictionary<string, object>
                {
                    { "session", "secret-session" }, { "invitationId", "inv-7" }, { "canWrite", true }, { "version", 3 },
                    { "enquiry", new Dictionary<string, object> { { "title", "Pumps" }, { "publishedRevision", 2 }, { "buyerTimeZone", "Europe/Paris" },
                        { "lines", new List<object> { new Dictionary<string, object> { { "id", "l1" }, { "brand", "Cummins" }, { "reference", "KK1004" }, { "description", "Water pump" }, { "quantity", "2" }, { "unit", "pcs" } } } } } },
                    { "quotes", new List<object>() }, { "messages", new List<object> { new Dictionary<string, object> { { "author", "Buyer" }, { "text", "Hello" }, { "createdAt", "2030-01-01T10:00:00Z" } } } }
                });
                // Saving keeps the session value out of the JSON file on disk.
                Assert.DoesNotContain("secret-session", File.ReadAllText(Path.Combine(sd.Folder, "supplier-snapshot-inv-7.json")));
                // The button and the connections list share the name sd-connections; Find tells
                // them apart by type.
                Window.Press(Window.Find<Button>(supplying, "sd-connections"));
                var connections = Window.Find<ListBox>(supplying, "sd-connections");
                Assert.Equal(1, connections.Items.Count);
                // Selecting the connection fills the read-only requested text with its lines.
                connections.SelectedIndex = 0;
                Assert.Contains("KK1004", Window.Find<TextBox>(supplying, "sd-requested-immutable").Text);
                Window.Find<TextBox>(supplying, "sd-field-company").Text = "Supplier Co";
                Window.Press(Window.Find<Button>(supplying, "sd-local"));
                // The supplier draft is kept under supplier-draft- plus the invitation id, with
                // the company inside its quote object.
                Assert.Equal("Supplier Co", SupplierDeskJson.Text(SupplierDeskJson.Obj(sd.Load("supplier-draft-inv-7"), "quote"), "company"));
                Window.Find<TextBox>(supplying, "sd-field-company").Text = "Other";
                Window.Press(Window.Find<Button>(supplying, "sd-restore"));
                Assert.Equal("Supplier Co", Window.Find<TextBox>(supplying, "sd-field-company").Text);
                // Without a session (no join on this computer) nothing is sent.
                Window.Press(Window.Find<Button>(supplying, "sd-draft"));
                Assert.Equal(SupplierDeskText.T("join"), status.Text);
            }
        }
    }
}
