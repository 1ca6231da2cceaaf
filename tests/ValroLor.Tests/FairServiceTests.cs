/*
 * Tests the main window's Trade Fairs tab against the local services StandIns.Use sets up,
 * starting each job from its button and pumping until the tab's fairBusy flag stays false. The
 * Window helper reads and sets the window's members by name, and tests then check the results
 * list, status labels and saved state. Licence records a licensed update feed for one edition and
 * points updates at StandIns.Origin; Imported runs that update and a search so companies are
 * listed. Modal acts on a dialog that a press opens, while reflection reaches FairHotelsView's
 * non-public fields to fill guests and record the payment hand-over.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ValroLor.Tests
{
    // Trade Fairs against the outside-service stand-ins (stubs/services: fairs-feed, directories, websites,
    // fair-updates, hotels), each job started from its own button in the main window.
    public class FairServiceTests
    {
        /// <summary>
        /// Includes non-public instance members, so GetField can reach the view's private fields.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        static Window Open(string name)
        {
            // The services must be in use before the window is created and the tab selected.
            StandIns.Use();
            var w = new Window(name);
            w.Get<TabControl>("mainTabs").SelectedTab = w.Get<TabPage>("pgFairs");
            Idle(w);
            return w;
        }

        // Pumps until the tab's job (and the search it may start) has ended.
        static void Idle(Window w, int ms = 30000)
        {
            // waited counts passes of 100, not measured time, since each Pump may take longer.
            for (int waited = 0; waited < ms; waited += 100)
            {
                w.Pump();
                // The flag must read false twice with a pump between, so a search the job queues
                // on the next message is not mistaken for the end.
                if (!w.Get<bool>("fairBusy")) { w.Pump(); if (!w.Get<bool>("fairBusy")) return; }
            }
            Assert.True(false, "the Trade Fairs job did not end: " + Status(w));
        }

        static string Status(Window w) { return w.Get<Label>("fairStatus").Text; }

        static void Pick(Window w, string editionId)
        {
            var picker = w.Get<ComboBox>("fairEditionPicker");
            // First throws when no choice carries that edition id; choices without an edition are
            // skipped.
            picker.SelectedItem = picker.Items.Cast<object>().First(c => Edition(c) != null && Edition(c).Id == editionId);
        }

        /// <summary>
        /// GetField with no flags finds only public fields, so each choice must expose a public
        /// field named Edition.
        /// </summary>
        static FairEdition Edition(object choice) { return (FairEdition)choice.GetType().GetField("Edition").GetValue(choice); }

        static List<string> Rows(Window w) { return w.Get<ListView>("fairResults").Items.Cast<ListViewItem>().Select(i => i.Text).ToList(); }

        // The licensed update feed of the stand-in, as the Advanced sources dialog records it.
        static void Licence(Window w)
        {
            // Ensures the store field is set before it is read.
            w.Call("FairEnsureStore");
            var store = w.Get<FairStore>("fairStore");
            var eima = store.Editions().First(e => e.Id == "eima-2026");
            // The edition is marked permitted with redistribution allowed and evidence recorded;
            // the settings then enable updates, allow this edition and set the manifest address.
            eima.PermissionStatus = "permitted"; eima.RedistributionAllowed = true; eima.PermissionEvidence = "Licence 2026-17 from the organizer";
            store.SaveEdition(eima);
            store.SetSetting("updates.enabled", "true");
            store.SetSetting("updates.allowed.eima-2026", "true");
            store.SetSetting("updates.url", StandIns.Origin + "/fair-updates/manifest.json");
        }

        // The update's records, listed by the saved-data search.
        static void Imported(Window w)
        {
            Licence(w);
            // The update is run directly on the store rather than from its button; the search then
            // lists all brands, past editions included.
            FairUpdates.Check(w.Get<FairStore>("fairStore"));
            w.Get<CheckBox>("fairUpcoming").Checked = false;
            w.Get<CheckBox>("fairAllBrands").Checked = true;
            Window.Press(w.Get<Button>("fairSearchButton"));
            Idle(w);
        }

        // Runs act on the first modal window the press opens, while the press waits for it.
        static void Modal(Func<Form, bool> which, Action<Form> act, Action press)
        {
            bool done = false;
            // This is the WinForms timer (System.Windows.Forms is imported and System.Threading is
            // not), so ticks run on the UI thread, inside the dialog's modal loop too.
            var timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Modal && which(f));
                // done keeps act from running twice if a tick arrives before the dialog closes.
                if (form == null || done) return;
                done = true; timer.Stop();
                act(form);
            };
            timer.Start();
            // The timer is disposed even when press throws, and the assert then reports a dialog
            // that never appeared.
            try { press(); } finally { timer.Dispose(); }
            Assert.True(done, "the dialog was not shown");
        }

        [Fact]
        public void RefreshReadsTheReviewedEditionFeed()
        {
            using (var w = Open("fair-feed"))
            {
                Window.Press(w.Get<Button>("fairCatalogRefreshButton"));
                Idle(w);
                var picker = w.Get<ComboBox>("fairEditionPicker");
                // The refreshed feed must bring in an edition not listed before, with no offline
                // note and a current catalog state.
                Assert.Contains(picker.Items.Cast<object>(), c => Edition(c) != null && Edition(c).Id == "eima-2028");
                string label = w.Get<Label>("fairCatalogStatus").Text;
                Assert.DoesNotContain(L.T("fairCatalogOffline"), label);
                Assert.Equal("current", w.Get<FairCatalogState>("fairCatalogState").Status);
            }
        }

        [Fact]
        public void SearchOnlineListsTheOfficialDirectoryMatches()
        {
            using (var w = Open("fair-live"))
            {
                Pick(w, "agritechnica-2025");
                w.Get<CheckBox>("fairUpcoming").Checked = false;
                var brands = w.Get<CheckedListBox>("fairBrands");
                // Only DEUTZ is checked, and past editions are included by clearing Upcoming; the
                // live search gets 60 s.
                brands.SetItemChecked(brands.Items.IndexOf("DEUTZ"), true);
                Window.Press(w.Get<Button>("fairLiveButton"));
                Idle(w, 60000);
                var rows = Rows(w);
                // The company and its two stands; the DEUTZ-FAHR dealer the search also returns is not a DEUTZ match.
                Assert.Equal(new[] { "Acme Filtration GmbH", "Acme Filtration GmbH" }, rows.ToArray());
                var report = w.Get<FairLiveReport>("fairLiveReport");
                // The edition's source reports a partial result.
                Assert.Equal("partial", report.Sources.Single(s => s.EditionId == "agritechnica-2025").Status);
            }
        }

        [Fact]
        public void ImportUpdatesShowsItsOutcomeAfterTheSearch()
        {
            using (var w = Open("fair-updates"))
            {
                Licence(w);
                w.Get<CheckBox>("fairUpcoming").Checked = false;
                w.Get<CheckBox>("fairAllBrands").Checked = true;
                Window.Press(w.Get<Button>("fairUpdateButton"));
                Idle(w);
                // The status starts with the formatted update message for the edition, and the
                // three imported companies are listed in any order.
                Assert.StartsWith(L.F("fairUpdated", "EIMA International 2026: "), Status(w));
                Assert.Equal(new[] { "Acme Filtration GmbH", "Bologna Trattori Ricambi Srl", "Nordhydraulik AG" }, Rows(w).OrderBy(r => r).ToArray());
                // The same snapshot again is current; nothing is imported twice.
                Window.Press(w.Get<Button>("fairUpdateButton"));
                Idle(w);
                Assert.Contains("already current", Status(w));
                Assert.Equal(3, Rows(w).Count);
            }
        }

        [Fact]
        public void UpdateAddressesAreHttpsOrTheStandIn()
        {
            StandIns.Use();
            // Only the update path at StandIns.Origin counts: another path on the same origin,
            // another loopback port and a plain http host are all refused.
            Assert.True(FairUpdates.StandIn(StandIns.Origin + "/fair-updates/manifest.json"));
            Assert.False(FairUpdates.StandIn(StandIns.Origin + "/catalogue/manifest.json"));
            Assert.False(FairUpdates.StandIn("http://127.0.0.1:1/fair-updates/manifest.json"));
            Assert.False(FairUpdates.StandIn("http://updates.example.com/fair-updates/manifest.json"));
            // Setting the live endpoint to a plain http address throws instead of being stored.
            Assert.Throws<ArgumentException>(() => FairLive.EndpointBase = "http://192.0.2.1/directories");
        }

        [Fact]
        public void CheckWebsiteProductsSavesTheSiteEvidence()
        {
            using (var w = Open("fair-website"))
            {
                Imported(w);
                var list = w.Get<ListView>("fairResults");
                list.Items.Cast<ListViewItem>().First(i => i.Text == "Acme Filtration GmbH").Selected = true;
                // The pump lets the window act on the selection before the job starts.
                w.Pump();
                string seen = null;
                Modal(f => f.Text.StartsWith(L.T("fairReviewWebsite")), form =>
                {
                    var findings = form.Controls.OfType<ListView>().Single();
                    // Each finding is recorded as its text and its third column joined by "@", and
                    // entries by "|".
                    seen = string.Join("|", findings.Items.Cast<ListViewItem>().Select(i => i.Text + "@" + i.SubItems[2].Text));
                    Window.Press(form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().First(b => b.Text == L.T("fairSaveWebsiteFindings")));
                }, () => { Window.Press(w.Get<Button>("fairEnrichButton")); Idle(w); });
                Assert.Contains("Engine oil filters@https://www.acme-filtration.example/", seen);
                Assert.Contains("Fuel filters@https://www.acme-filtration.example/products", seen);
                Assert.Equal(L.T("fairWebsiteFindingsSaved"), Status(w));
                // The row is matched by its ending rather than equality once the findings are
                // saved, and its second column must now name the product.
                var shown = list.Items.Cast<ListViewItem>().First(i => i.Text.EndsWith("Acme Filtration GmbH"));
                Assert.Contains("Fuel filters", shown.SubItems[1].Text);
            }
        }

        [Fact]
        public void FindContactsReadsTheListedExhibitorsSites()
        {
            using (var w = Open("fair-contacts"))
            {
                Imported(w);
                var button = w.Get<Button>("fairContactsButton");
                // The button must exist before the press.
                Assert.NotNull(button);
                List<string> found = null;
                Modal(f => f.Name == "rfqReview", form =>
                {
                    // Each finding is its second and third columns joined by a space; closing the
                    // form lets the press return.
                    found = Window.Find<ListView>(form, "rfqFindings").Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text + " " + i.SubItems[2].Text).ToList();
                    form.Close();
                }, () =>
                {
                    // Quiet mode (a workspace override, or a suite's switch) reads without showing the review; the user sees it.
                    string workspace = ImsStore.Override;
                    bool quiet = Quiet.Forced;
                    ImsStore.Override = null;
                    Quiet.Forced = false;
                    // Both values are restored in finally, so later tests keep the workspace
                    // override and quiet flag even if the press throws.
                    try { Window.Press(button); } finally { ImsStore.Override = workspace; Quiet.Forced = quiet; }
                });
                // The company's own contact page, beside what the directory published for each listed exhibitor.
                Assert.Contains("sales@acme-filtration.example https://www.acme-filtration.example/contact", found);
                Assert.Contains("ordini@bolognatrattori.example https://www.eima.it/en/103/bologna-trattori-ricambi-srl", found);
            }
        }

        [Fact]
        public void ProductSummaryListsEachCategoryOnce()
        {
            using (var w = Open("fair-summary"))
            {
                Imported(w);
                var list = w.Get<ListView>("fairResults");
                var acme = list.Items.Cast<ListViewItem>().First(i => i.Text == "Acme Filtration GmbH");
                // Categories appear once each, joined by "; ".
                Assert.Equal("Engine components; Tractor spare parts", acme.SubItems[1].Text);
            }
        }

        [Fact]
        public void HotelBookingReachesThePaymentPage()
        {
            using (var w = Open("fair-hotel"))
            {
                Pick(w, "agritechnica-2027");
                Window.Press(w.Get<Button>("fairHotelButton"));
                w.Pump();
                var view = w.Get<FairHotelsView>("fairHotelsView");
                var payment = new List<string>();
                // The payment browser is the WebView2 stand-in's part: the hand-over is recorded here instead.
                typeof(FairHotelsView).GetField("PaymentRequested", Any).SetValue(view, (Action<string, string>)((url, token) => payment.Add(url + "|" + token)));
                view.Nationality.Text = "BR"; view.Adults.Value = 1; view.Rooms.Value = 1;
                Window.Press(view.SearchButton);
                Until(w, () => view.Hotels.Items.Count > 0);
                // Cheapest first, with the service's note.
                Assert.Equal(new[] { "Pension am Kronsberg", "Messehotel Hannover" }, view.Hotels.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
                Assert.Contains("city tax", view.Status.Text);
                view.Hotels.Items[1].Selected = true;
                Until(w, () => view.Photo.Image != null);
                Window.Press(view.ContinueButton);
                // The collection is fetched once, so waiting on it relies on the view filling this
                // same collection rather than replacing it; each guest has First and Last text
                // boxes.
                var guests = (IEnumerable)typeof(FairHotelsView).GetField("guestInputs", Any).GetValue(view);
                Until(w, () => guests.Cast<object>().Any());
                foreach (object guest in guests)
                {
                    ((TextBox)guest.GetType().GetField("First", Any).GetValue(guest)).Text = "Ana";
                    ((TextBox)guest.GetType().GetField("Last", Any).GetValue(guest)).Text = "Silva";
                }
                view.HolderFirstName.Text = "Ana"; view.HolderLastName.Text = "Silva"; view.HolderEmail.Text = "ana@example.com"; view.HolderPhone.Text = "+55 11 5555-1234";
                view.AcceptedPolicy.Checked = true;
                Window.Press(view.SubmitButton);
                Until(w, () => payment.Count > 0);
                string[] handed = payment.Single().Split('|');
                // The payment address must end with the token handed over with it.
                Assert.Equal("https://checkout.brivador.example/hotels/pay/" + handed[1], handed[0]);
                // After the hand-over the view must report that it is awaiting payment.
                Until(w, () => view.Status.Text == L.T("hotelStatus_awaiting_payment"));
            }
        }

        // A Buddhist-calendar desktop still takes the quote for the searched dates.
        [Fact]
        public void HotelQuoteIsTakenUnderABuddhistCalendar()
        {
            // The thread's culture is saved here and put back in finally, inside the using, so it
            // is restored before the window is disposed.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            using (var w = Open("fair-hotel-th"))
                try
                {
                    Pick(w, "agritechnica-2027");
                    Window.Press(w.Get<Button>("fairHotelButton"));
                    w.Pump();
                    var view = w.Get<FairHotelsView>("fairHotelsView");
                    view.Nationality.Text = "BR"; view.Adults.Value = 1; view.Rooms.Value = 1;
                    Window.Press(view.SearchButton);
                    Until(w, () => view.Hotels.Items.Count > 0);
                    // th-TH is set only after the search, so the search runs in the original
                    // culture while Continue and the quote run under th-TH, whose default calendar
                    // is the Thai Buddhist one.
                    System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
                    view.Hotels.Items[1].Selected = true;
                    Window.Press(view.ContinueButton);
                    var guests = (IEnumerable)typeof(FairHotelsView).GetField("guestInputs", Any).GetValue(view);
                    // The wait also stops on a bad-response status, which then fails at the assert
                    // below instead of running out the time.
                    Until(w, () => guests.Cast<object>().Any() || view.Status.Text == L.T("hotelBadResponse"));
                    Assert.NotEmpty(guests.Cast<object>());
                }
                finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
        }

        // What is not a list of offers is no result: a repeated hotel, a price without currency, a page.
        [Fact]
        public void HotelAnswersThatAreNoResultsAreRefused()
        {
            const string hotel = "{\"id\":\"h1\",\"name\":\"Hotel Fiera\",\"amount\":300.5,\"currency\":\"EUR\"}";
            // Three answers must each throw FormatException: one hotel listed twice, an amount
            // with no currency, and an HTML page.
            Assert.Throws<FormatException>(() => FairHotels.ParseSearch("{\"search_id\":\"s1\",\"hotels\":[" + hotel + "," + hotel + "]}"));
            Assert.Throws<FormatException>(() => FairHotels.ParseSearch("{\"search_id\":\"s1\",\"hotels\":[{\"id\":\"h\",\"name\":\"n\",\"amount\":1}]}"));
            Assert.Throws<FormatException>(() => FairHotels.ParseSearch("<html>maintenance</html>"));
        }

        static void Until(Window w, Func<bool> done, int ms = 15000)
        {
            // Pumps until done or the bound, then checks done once more, so a condition that turns
            // true on the last pass still passes.
            for (int waited = 0; !done() && waited < ms; waited += 100) w.Pump();
            Assert.True(done(), "timed out");
        }
    }
}
