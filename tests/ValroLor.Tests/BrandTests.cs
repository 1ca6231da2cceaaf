/*
 * Drives MainForm through reflection on its private fields and methods. Each test points
 * ImsStore.Override at its own temporary folder, then restores the old value and deletes the
 * folder in Dispose. The brand tests show the window and pump its message loop until the part
 * search settles. The landed tests keep the window hidden and open dialogs by raising Click. They
 * answer each modal dialog from a timer armed beforehand, because the modal call does not return
 * until the dialog closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ValroLor.Tests
{
    // The brand catalogues and reference lists the build ships beside the exe (data/<brand>/, the embedded lists),
    // read through the jobs' own starts in a main window built as Main builds it.
    public class BrandTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own temporary folder.
        /// </summary>
        readonly string dir = Lease.TempDir("brands");
        /// <summary>
        /// Saved so Dispose can restore whatever override was set before this test.
        /// </summary>
        readonly string oldOverride = ImsStore.Override;

        public BrandTests() { ImsStore.Override = dir; Lease.Grant(); }

        public void Dispose()
        {
            PlanAccess.Revoke();
            ImsStore.Override = oldOverride;
            // Failures to delete are swallowed, so a file still held open cannot fail a test that
            // already passed.
            try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Reads a private field of the window by name. A misspelled or renamed field makes
        /// GetField return null, and the call then throws NullReferenceException rather than
        /// failing to compile.
        /// </summary>
        static object Member(MainForm form, string name)
        {
            return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        static void Pump(Func<bool> done, int milliseconds)
        {
            // Pumps the message loop every 20 ms until done is true or the time runs out; 300 ms
            // with a never-true check runs 15 rounds. Running out does not fail the test by
            // itself; the caller's asserts do.
            for (int waited = 0; waited < milliseconds && !done(); waited += 20) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        }

        // The brand box's choice opens the shipped catalogue; a typed number finds its part and the
        // detail pane shows it with its source. Returns the detail text. (Parts with a cross reference are not
        // shown here: Mono's DataGridView cannot add the reference row whose number cell was swapped for a link cell.)
        string FindInBrand(string brand, string number, string display)
        {
            using (var main = Lease.Track(new MainForm(Path.Combine(dir, "kk-cummins.pack"))))
            {
                main.Show();
                // The check never succeeds, so this always waits the full 300 ms.
                Pump(() => false, 300); // the window's first events
                ((ComboBox)Member(main, "brandBox")).SelectedItem = brand;
                var list = (ListView)Member(main, "partList");
                var details = (TextBox)Member(main, "details");
                // Mono keeps no selection in a list whose window is not made yet (the finder page is not in front).
                Assert.NotEqual(IntPtr.Zero, list.Handle);
                ((TextBox)Member(main, "partBox")).Text = number;
                // Waits up to ten seconds for exactly one listed part and for detail text that
                // mentions the displayed number.
                Pump(() => list.Items.Count == 1 && details.Text.Contains(display), 10000);
                // If this fails, the message is the hint label's text.
                Assert.True(list.Items.Count == 1, ((Label)Member(main, "hint1")).Text);
                // The second column shows the number in display form: Bosch 0986452041, typed
                // plainly, is listed as 0 986 452 041.
                Assert.Equal(display, list.Items[0].SubItems[1].Text);
                string text = details.Text;
                main.Close();
                return text;
            }
        }

        [Fact]
        public void CaterpillarNumberIsFoundWithItsDetail()
        {
            string detail = FindInBrand("Caterpillar", "326-1644", "326-1644");
            Assert.Contains("Fuel filter", detail);
            Assert.Contains("Caterpillar part numbers (sample)", detail);
        }

        [Fact]
        public void BoschNumberIsFoundWithItsDetail()
        {
            string detail = FindInBrand("Bosch", "0986452041", "0 986 452 041");
            Assert.Contains("Oil filter", detail);
            Assert.Contains("Bosch part numbers (sample)", detail);
        }

        [Fact]
        public void PerkinsNumberIsFoundWithItsDetail()
        {
            string detail = FindInBrand("Perkins", "2654403", "2654403");
            Assert.Contains("Oil filter", detail);
            Assert.Contains("Perkins part numbers (sample)", detail);
        }

        static object Call(MainForm f, string name, params object[] a)
        {
            // Takes the first non-public method with this name and argument count; a null form is
            // passed for static methods such as AT.
            var mi = typeof(MainForm).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).First(x => x.Name == name && x.GetParameters().Length == a.Length);
            // Unwraps TargetInvocationException so the test sees the exception the window itself
            // threw.
            try { return mi.Invoke(f, a); } catch (TargetInvocationException e) { throw e.InnerException; }
        }

        static T Field<T>(object o, string name)
        {
            // Uses the object's runtime type, so it also works on dialog classes the test never
            // names.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        // The landed screen of a main window on this workspace (not shown: Mono hands a shown window's tab
        // changes to user32), with a new shipment of this mode between these countries.
        MainForm Landed(TransportMode mode, string origin, string destination)
        {
            // Neither shown nor disposed here; each caller disposes it through using.
            var f = Lease.Track(new MainForm(Path.Combine(dir, "kk-cummins.pack")));
            Call(f, "NewShipment");
            ((ComboBox)Member(f, "lcMode")).SelectedIndex = (int)mode;
            Call(f, "SelectCountry", Member(f, "lcOriginC"), origin);
            Call(f, "SelectCountry", Member(f, "lcDestC"), destination);
            // Called last, once the mode and both countries are set.
            Call(f, "HeaderChanged");
            return f;
        }

        // Answers the next modal dialog that matches: fill reads and works it while it is open.
        static Timer Answer(Func<Form, bool> match, Action<Form> fill)
        {
            // A Windows Forms timer ticks on the UI thread, so it keeps running inside a modal
            // dialog's own message loop while the test's call is blocked.
            var t = new Timer { Interval = 100 };
            t.Tick += (o, e) =>
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal && match(x));
                if (f == null) return;
                // Stopping before fill means each Answer handles one dialog; fill may arm another
                // Answer for a dialog it opens itself.
                t.Stop();
                // The dialog is closed even if fill throws, so the blocked modal call returns and
                // the test fails instead of hanging.
                try { fill(f); } finally { if (f.Visible) f.Close(); }
            };
            t.Start();
            return t;
        }

        // The location picker lists the country's entries; typing a name leaves one, which Choose takes.
        static string[] PickLocation(Form picker, string name)
        {
            // Rows are read before the query is typed, so the result is the full list shown for
            // the country, not the filtered one.
            var rows = Field<ListView>(picker, "results").Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).ToArray();
            Field<TextBox>(picker, "query").Text = name;
            Field<Button>(picker, "choose").PerformClick();
            return rows;
        }

        [Fact]
        public void LandedHeaderPickerListsCities()
        {
            using (var f = Landed(TransportMode.Sea, "CN", "DZ"))
            {
                string[] listed = null;
                // The answer is armed before the click, because the click opens the picker modally
                // and does not return until it closes.
                Answer(x => x is ReferencePickerForm, x => listed = PickLocation(x, "Oran"));
                Click((Control)Member(f, "lcDestPick"));
                Assert.Equal(new[] { "Algiers", "Oran" }, listed);
                Assert.Equal("Oran", ((TextBox)Member(f, "lcDest")).Text);
            }
        }

        [Fact]
        public void LandedNamedPlacePickerListsPortsOfTheTerm()
        {
            using (var f = Landed(TransportMode.Sea, "CN", "DZ"))
            {
                ((ComboBox)Member(f, "lcTerm")).SelectedItem = "FOB";
                string[] listed = null;
                Answer(x => x is ReferencePickerForm, x => listed = PickLocation(x, "Shanghai"));
                Click((Control)Member(f, "lcNamedPick"));
                // With FOB the named place is on the origin side, so the picker lists Chinese
                // ports.
                Assert.Equal(new[] { "Ningbo", "Qingdao", "Shanghai" }, listed);
                Assert.Equal("Shanghai", ((TextBox)Member(f, "lcPlace")).Text);
            }
        }

        [Fact]
        public void RouteDialogPicksTheLoadingAirport()
        {
            using (var f = Landed(TransportMode.Air, "GB", "DZ"))
            {
                string[] listed = null;
                Answer(x => x.Text == RouteText.T("route"), route =>
                {
                    // The route dialog has several Choose buttons; the second one opens the picker
                    // used here for the loading airport.
                    var chooses = Descendants(route).OfType<Button>().Where(b => b.Text == RouteText.T("choose")).ToList();
                    // A second Answer is armed inside the first, for the picker that this Choose
                    // click opens while the route dialog is still open.
                    Answer(x => x is ReferencePickerForm, x => listed = PickLocation(x, "LHR"));
                    chooses[1].PerformClick();
                    // Save is pressed after the pick so the chosen airport reaches the shipment's
                    // route.
                    Descendants(route).OfType<Button>().Single(b => b.Text == RouteText.T("save")).PerformClick();
                });
                Click((Control)Member(f, "lcRouteB"));
                Assert.Equal(new[] { "London Heathrow Airport" }, listed);
                var cur = (Shipment)Member(f, "lcCur");
                Assert.Equal("London Heathrow Airport", cur.Route.Loading.Name);
            }
        }

        [Fact]
        public void TrackingListsAndPicksDischargePorts()
        {
            using (var f = Landed(TransportMode.Sea, "CN", "DZ"))
            {
                Call(f, "FillPodList");
                var pod = (ComboBox)Member(f, "tkPod");
                // Each entry is the five-character location code, two spaces and the port name.
                Assert.Equal(new[] { "DZALG  Algiers", "DZAAE  Annaba", "DZBJA  Bejaia", "DZMOS  Mostaganem", "DZORN  Oran", "DZSKI  Skikda" }, pod.Items.Cast<string>());
                // Cleared first so that the final check proves the picker wrote the value.
                pod.Text = "";
                Answer(x => x is PortPickerForm, x =>
                {
                    // The query Wahran must leave the Oran row first, since row 0 is the one
                    // chosen.
                    Field<TextBox>(x, "query").Text = "Wahran";
                    Field<ListView>(x, "results").Items[0].Selected = true;
                    Field<Button>(x, "choose").PerformClick();
                });
                Click((Control)Member(f, "tkPodPickB"));
                Assert.Equal("DZORN  Oran", pod.Text);
            }
        }

        // The assessment review's Choose cells open the reference search: a freight charge for an expense, a unit
        // and a package for a goods line.
        [Fact]
        public void AssessmentPickersListChargesUnitsAndPackages()
        {
            using (var f = Landed(TransportMode.Sea, "CN", "DZ"))
            {
                ((Shipment)Member(f, "lcCur")).Lines.Add(new ShipLine { Id = "L1", Number = "1R-0750", Name = "Fuel filter", Qty = 4, UnitPrice = 20m });
                var picked = new System.Collections.Generic.List<string>();
                Answer(x => x.Name == "LandedAssessmentDialog", review =>
                {
                    Descendants(review).OfType<CheckBox>().Single(c => c.Name == "assessmentEnable").Checked = true;
                    var grids = Descendants(review).OfType<DataGridView>().ToList();
                    // Each triple names the button column, the search text and the column read
                    // back after the pick.
                    foreach (var pick in new[] { new[] { "chooseFreight", "Terminal handling", "freight" }, new[] { "chooseUnit", "kilogram", "unit" }, new[] { "choosePackage", "Pallet", "package" } })
                    {
                        var grid = grids.Single(g => g.Columns.Contains(pick[0]));
                        Answer(x => x.Text == AT("search"), search =>
                        {
                            Descendants(search).OfType<TextBox>().Single().Text = pick[1];
                            var list = Descendants(search).OfType<ListView>().Single();
                            list.Items[0].Selected = true;
                            Descendants(search).OfType<Button>().Single(b => b.Text == AT("choose")).PerformClick();
                        });
                        // Calls the grid's protected OnCellContentClick for row 0 of the button
                        // column, since a hidden grid cannot be clicked with the mouse.
                        typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.NonPublic | BindingFlags.Instance)
                            .Invoke(grid, new object[] { new DataGridViewCellEventArgs(grid.Columns[pick[0]].Index, 0) });
                        picked.Add(Convert.ToString(grid.Rows[0].Cells[pick[2]].Value));
                    }
                });
                Click((Control)Member(f, "lcProductReviewB"));
                // Expected picks: the charge's stored value, the unit code and the package code,
                // in the order of the triples.
                Assert.Equal(new[] { "201000:0:0", "KGM", "PX" }, picked);
            }
        }

        /// <summary>
        /// Reads the window's static AT text by key, so the test matches the dialog captions the
        /// window itself uses.
        /// </summary>
        static string AT(string key) { return (string)Call(null, "AT", key); }

        /// <summary>
        /// Depth-first walk that yields each control before its own children.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Control> Descendants(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (Control d in Descendants(child)) yield return d;
            }
        }

        static void Click(Control c)
        {
            // Control has no public PerformClick, so calling the protected OnClick raises Click on
            // a control of any type, shown or not.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        }
    }
}
