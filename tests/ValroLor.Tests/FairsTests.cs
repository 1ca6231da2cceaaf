/*
 * Tests for the trade-fair features, built on xUnit. They run three self-checking suites that
 * write a report file, then check edition ordering, the saved-supplier store, the spreadsheet
 * export, dossier profiles, website evidence and contacts, the hotel parsing and validation rules,
 * and the menu switch. xUnit makes a new instance for each test, so each test gets its own
 * temporary directory and its own call to Lease.Grant in the constructor. Dispose revokes
 * PlanAccess and deletes that directory. Most tests build their input with the Result helper: an
 * edition of next year's fair and one exhibitor with optional brand claims.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ValroLor.Tests
{
    // Trade Fairs: the first commit's own suites, then the jobs they do not reach (edition picker,
    // saved suppliers, export, dossier profile, website evidence and contacts, hotels, start switch).
    public class FairsTests : IDisposable
    {
        /// <summary>
        /// Every date string in these tests is formatted with the invariant culture, so the text
        /// does not depend on the culture of the test machine.
        /// </summary>
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// A fresh directory for each test instance; Dispose removes it.
        /// </summary>
        readonly string dir = Lease.TempDir("fairs");

        /// <summary>
        /// Runs before every test. The export test shows that after PlanAccess.Revoke,
        /// FairExportBytes throws, so gated calls depend on this grant.
        /// </summary>
        public FairsTests() { Lease.Grant(); }

        public void Dispose()
        {
            // Revoking first means a test that granted a narrower lease leaves no access behind
            // for the next test.
            PlanAccess.Revoke();
            // An IOException while deleting, such as a file still held open, is swallowed so
            // cleanup cannot fail a passing test; other exceptions still propagate.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// A UTC time five minutes in the past, in the "yyyy-MM-ddTHH:mm:ssZ" form used for
        /// VerifiedUtc and claim stamps, so no record claims to be verified in the future.
        /// </summary>
        static string Stamp() { return DateTime.UtcNow.AddMinutes(-5).ToString("yyyy-MM-ddTHH:mm:ssZ", IC); }

        static FairResult Result(string name, string hall, params string[] brands)
        {
            // Next year's edition runs from 10 to 14 November, so it is never archived today, and
            // a ToDate filter of today excludes it.
            int year = DateTime.Today.Year + 1;
            var edition = new FairEdition { Id = "eima-" + year, Fair = "EIMA International", Year = year, Country = "Italy", City = "Bologna",
                StartDate = year + "-11-10", EndDate = year + "-11-14", DirectoryUrl = "https://www.eima.it/en/", Completeness = "partial" };
            // Spaces in the name become hyphens in the profile and source URLs: "Diesel Parts
            // GmbH" gives ".../100/Diesel-Parts-GmbH". The profile URL is https, which the store's
            // Save requires.
            var exhibitor = new FairExhibitor { Id = "x-" + name, EditionId = edition.Id, SourceId = "100", Name = name, Country = "Germany", Website = "https://www.example-parts.test/",
                Email = "sales@example-parts.test", Categories = "Engine parts", Hall = hall, Stand = "A1", ProfileUrl = "https://www.eima.it/en/100/" + name.Replace(' ', '-'),
                SourceUrl = "https://www.eima.it/en/100/" + name.Replace(' ', '-'), VerifiedUtc = Stamp() };
            // Each brand becomes a "possible" claim whose evidence points at the exhibitor's
            // profile page.
            foreach (string brand in brands)
                exhibitor.Brands.Add(new FairBrandClaim { Brand = brand, Relation = "possible", EvidenceUrl = exhibitor.ProfileUrl, EvidenceText = "Directory mentions " + brand, VerifiedUtc = Stamp() });
            // Matches is a new list made by ToList, so adding to Brands afterwards does not change
            // it.
            return new FairResult { Edition = edition, Exhibitor = exhibitor, Matches = exhibitor.Brands.ToList() };
        }

        // The first commit's own suites (Main returns 2 for every test switch, so they are called here).
        [Fact]
        public void TradeFairsSuitePasses()
        {
            string file = Path.Combine(dir, "fairtest.txt");
            // The suite writes its verdict into the file; the report text is passed as the
            // assertion message so a failure shows it.
            TradeFairsTests.RunStage("all", file);
            string text = File.ReadAllText(file);
            Assert.True(text.StartsWith("ALL PASS"), text);
        }

        [Fact]
        public void TradeFairsUiSuitePasses()
        {
            string file = Path.Combine(dir, "fairuitest.txt");
            // The UI suite may change Quiet.Forced, so the previous value is saved and put back in
            // finally for the tests that follow.
            bool quiet = Quiet.Forced;
            try
            {
                int code = TradeFairsUiTests.Run(file);
                string text = File.ReadAllText(file);
                Assert.True(code == 0 && text.StartsWith("ALL PASS"), text);
            }
            finally { Quiet.Forced = quiet; }
        }

        [Fact]
        public void TradeFairsLiveSuitePasses()
        {
            string file = Path.Combine(dir, "fairlivetest.txt");
            // The live suite must both return 0 and write a report that starts with "ALL PASS".
            int code = TradeFairsLiveTests.Run(file);
            string text = File.ReadAllText(file);
            Assert.True(code == 0 && text.StartsWith("ALL PASS"), text);
        }

        // The edition picker lists the curated series in their order, unknown series last,
        // and marks an edition archived only once its last day has passed.
        [Fact]
        public void EditionPickerOrdersSeriesAndMarksArchive()
        {
            // Sorts the catalogue the way the picker does: series key first, then fair name, then
            // year.
            var entries = FairDirectoryCatalog.Entries(null);
            var ordered = entries.OrderBy(v => FairSeries.SortKey(v.Edition)).ThenBy(v => v.Edition.Fair).ThenBy(v => v.Edition.Year).Select(v => v.Edition).ToList();
            var keys = FairSeries.All().Select(d => d.Key).ToList();
            // Distinct keeps the first appearance of each series key in sorted order. Comparing
            // that list with FairSeries.All filtered to the same keys proves the series appear in
            // curated order.
            var seen = ordered.Select(FairSeries.KeyFor).Distinct().ToList();
            Assert.Equal(keys.Where(seen.Contains).ToList(), seen);
            Assert.Equal("eima", FairSeries.KeyFor(ordered[0]));
            var unknown = new FairEdition { Id = "other-2026", Fair = "Other Fair", Year = 2026, Country = "Italy" };
            // A fair that belongs to no known series sorts after every catalogue entry.
            Assert.True(entries.All(e => FairSeries.SortKey(e.Edition) < FairSeries.SortKey(unknown)));

            // Today is the edition's last day, so it is not yet historical; the next day it is.
            var today = new DateTime(2026, 11, 14);
            var eima = new FairEdition { Id = "eima-2026", Fair = "EIMA International", Year = 2026, Country = "Italy", StartDate = "2026-11-10", EndDate = "2026-11-14" };
            Assert.False(FairSeries.IsHistorical(eima, today));
            Assert.True(FairSeries.IsHistorical(eima, today.AddDays(1)));
            // Dates that leave the edition year or run backwards are no dates at all.
            eima.EndDate = "2027-01-02";
            // With no usable dates, the edition is never archived, not even two years later.
            Assert.False(FairSeries.HasDates(eima));
            Assert.False(FairSeries.IsHistorical(eima, today.AddYears(2)));
        }

        // A supplier saved to the shortlist is found by the saved-data search, keeps its
        // notes, can be removed and restored; saving the same occurrence twice keeps one entry.
        [Fact]
        public void SavedSuppliersAreListedRemovedAndRestored()
        {
            using (var store = new FairSavedSupplierStore(dir))
            {
                // Saving an equal result a second time returns the Id of the first entry instead
                // of adding another.
                var saved = store.Save(Result("Diesel Parts GmbH", "Hall 19", "DEUTZ"));
                Assert.Equal(saved.Id, store.Save(Result("Diesel Parts GmbH", "Hall 19", "DEUTZ")).Id);
                store.Save(Result("Pump Works", "Hall 20", "Cummins"));
                // IsSaved matches on the exhibitor and hall: the same company with no brands
                // counts as saved, but the same company in another hall does not.
                Assert.True(store.IsSaved(Result("Diesel Parts GmbH", "Hall 19")));
                Assert.False(store.IsSaved(Result("Diesel Parts GmbH", "Hall 21")));

                // The brand filter is lowercase yet matches the "DEUTZ" claim, so brand search
                // ignores case.
                var query = new FairSearchQuery { Brands = new List<string> { "deutz" } };
                var found = Assert.Single(store.List(query));
                Assert.Equal("Diesel Parts GmbH", found.Result.Exhibitor.Name);
                Assert.Equal(2, store.List(new FairSearchQuery { AllBrands = true }).Count);
                // Both editions start next year, so a ToDate of today leaves nothing.
                Assert.Empty(store.List(new FairSearchQuery { AllBrands = true, ToDate = DateTime.Today.ToString("yyyy-MM-dd", IC) }));

                // The notes are written before the removal so the test can show that Restore
                // brings them back.
                store.UpdateNotes(saved.Id, "Ask for DEUTZ 1013 prices");
                store.Remove(saved.Id);
                Assert.Empty(store.List(query));
                // A removed entry leaves the active list and appears in ListRemoved under the same
                // Id.
                Assert.Equal(saved.Id, Assert.Single(store.ListRemoved()).Id);
                var back = store.Restore(saved.Id);
                Assert.Equal("Ask for DEUTZ 1013 prices", back.Notes);
                Assert.Single(store.List(query));
                // A note of 8001 characters is refused with an ArgumentException.
                Assert.Throws<ArgumentException>(() => store.UpdateNotes(saved.Id, new string('x', 8001)));
                // A profile URL that is not https makes Save throw.
                var bad = Result("No Profile", "Hall 1"); bad.Exhibitor.ProfileUrl = "http://www.eima.it/en/1";
                Assert.Throws<ArgumentException>(() => store.Save(bad));
            }
        }

        // The export has the 20 titled columns and one row per shown result.
        [Fact]
        public void ExportWritesTwentyColumnsPerResult()
        {
            // The second result has no brands, so its brand column stays empty.
            var rows = new List<FairResult> { Result("Diesel Parts GmbH", "Hall 19", "DEUTZ"), Result("Pump Works", "Hall 20") };
            var sheet = Assert.Single(OpportunitiesTests.Sheets(MainForm.FairExportBytes(rows)));
            // One header row plus one row for each of the two results.
            Assert.Equal(3, sheet.Rows.Count);
            Assert.Equal(20, sheet.Rows[0].Count);
            Assert.Equal(L.T("fairCompany"), sheet.Rows[0][0]);
            // Columns 0 to 3 hold company, country, website and email, taken directly from the
            // exhibitor.
            Assert.Equal(new[] { "Diesel Parts GmbH", "Germany", "https://www.example-parts.test/", "sales@example-parts.test" }, sheet.Rows[1].Take(4).ToArray());
            Assert.Equal("DEUTZ", sheet.Rows[1][5]);
            Assert.Equal("Hall 19", sheet.Rows[1][10]);
            // Column 18 holds the brand evidence, prefixed with the brand name and a colon.
            Assert.Contains("DEUTZ: ", sheet.Rows[1][18]);
            // With access revoked, the same export call must fail with an
            // UnauthorizedAccessException.
            PlanAccess.Revoke();
            Assert.ThrowsAny<UnauthorizedAccessException>(() => MainForm.FairExportBytes(rows));
        }

        // Adding an exhibitor to the suppliers writes its profile into the supplier's dossier.
        [Fact]
        public void AddToSuppliersWritesTheDossierProfile()
        {
            // Load runs before the profile is saved so the store's folder and data are in place.
            var ims = new ImsStore(dir);
            ims.Load();
            // Returns the dossier folder name; the profile file is written inside that folder
            // under Dossiers.Root.
            string name = MainForm.FairSaveSupplierProfile(ims, Result("Diesel Parts GmbH", "Hall 19", "DEUTZ"));
            string folder = Path.Combine(Dossiers.Root(dir), name);
            var file = Assert.Single(Dossiers.List(folder));
            Assert.StartsWith("Trade-fair-profile-", file.Name);
            string text = File.ReadAllText(Path.Combine(folder, file.Name));
            Assert.Contains("Diesel Parts GmbH", text);
            Assert.Contains("Hall 19", text);
            // A second profile joins the same dossier.
            Assert.Equal(name, MainForm.FairSaveSupplierProfile(ims, Result("Diesel Parts GmbH", "Hall 19")));
            // The second call adds a second file to the same folder instead of creating a new
            // dossier.
            Assert.Equal(2, Dossiers.List(folder).Count);
        }

        // Product and supplier-role statements on the company's own pages become evidence
        // proposals; the evidence is saved on the saved supplier. A site naming another company gives nothing.
        [Fact]
        public void WebsiteCheckProposesProductAndRoleEvidence()
        {
            var result = Result("Acme Filtration", "Hall 19");
            // Empty categories let enrichment run; the last part of this test shows that a product
            // family named in the categories skips it.
            result.Exhibitor.Categories = ""; result.Exhibitor.Website = "https://www.acme-filtration.test/";
            var pages = new Dictionary<string, string> {
                { "https://www.acme-filtration.test/", "<html><head><title>Acme Filtration - engine filters</title></head><body><h1>Acme Filtration</h1>" +
                    "<p>We manufacture oil filters for diesel engines.</p><a href='/products'>Products</a><a href='/login'>Login</a></body></html>" },
                { "https://www.acme-filtration.test/products", "<html><head><title>Products - Acme Filtration</title></head><body><ul><li>Fuel filters</li></ul></body></html>" } };
            // Each URL the fetch delegate receives is recorded, which shows which pages the lookup
            // visits and in what order.
            var asked = new List<string>();
            // The third argument returns false, so the lookup is never cancelled.
            var found = FairWebsiteEnrichment.Find(result.Exhibitor, url => { asked.Add(url); return pages[url]; }, () => false);
            Assert.True(found.IdentityVerified, found.Summary);
            // The home page links to both /products and /login, but only the home page and the
            // products page are fetched.
            Assert.Equal(new[] { "https://www.acme-filtration.test/", "https://www.acme-filtration.test/products" }, asked.ToArray());
            // Oil filters come from the home page sentence and fuel filters from the products
            // list. The ids are sorted so the order of discovery does not matter.
            Assert.Equal(new[] { "fuel_filters", "oil_filters" }, found.Products.Select(p => p.CategoryId).OrderBy(x => x).ToArray());
            Assert.Contains(found.SupplierRoles, r => r.Role == "component_manufacturer" && r.Scope == "company_website");

            // The findings are copied onto the exhibitor, because SaveWebsiteEvidence reads them
            // from the result.
            result.Exhibitor.Products = found.Products; result.Exhibitor.SupplierRoles = found.SupplierRoles;
            using (var store = new FairSavedSupplierStore(dir))
            {
                var saved = store.SaveWebsiteEvidence(result);
                Assert.Equal(2, saved.Result.Exhibitor.Products.Count);
                // The search combines the evidence scope with free text that matches the saved
                // product.
                var query = new FairSearchQuery { AllBrands = true, EvidenceScope = "company_website", Text = "oil filters" };
                Assert.Single(store.List(query));
            }

            // Every page has a title naming a different company, so identity fails and no product
            // is proposed, even though the body states one.
            var other = FairWebsiteEnrichment.Find(result.Exhibitor, url => "<html><head><title>Other Company Ltd</title></head><body>We manufacture oil filters.</body></html>", () => false);
            Assert.False(other.IdentityVerified);
            Assert.Empty(other.Products);
            // A record whose categories already name a product family is never enriched.
            result.Exhibitor.Products.Clear(); result.Exhibitor.Categories = "Oil filters";
            // The fetch delegate throws, so a Skipped result proves that no page was requested.
            var skipped = FairWebsiteEnrichment.Find(result.Exhibitor, url => { throw new InvalidOperationException("no fetch expected"); }, () => false);
            Assert.True(skipped.Skipped, skipped.Summary);
        }

        // Contacts are read from the exhibitor's own site and contact page.
        [Fact]
        public void ContactLookupReadsOwnSiteContacts()
        {
            var exhibitor = Result("Acme Filtration", "Hall 19").Exhibitor;
            exhibitor.Website = "https://www.acme-filtration.test/";
            var pages = new Dictionary<string, string> {
                { "https://www.acme-filtration.test/", "<html><head><title>Acme Filtration</title></head><body><h1>Acme Filtration</h1><a href='/contact'>Contact us</a></body></html>" },
                { "https://www.acme-filtration.test/contact", "<html><head><title>Contact - Acme Filtration</title></head><body><p>Acme Filtration sales: <a href='mailto:sales@acme-filtration.test'>sales@acme-filtration.test</a></p>" +
                    "<p>Phone: <a href='tel:+49 511 123456'>+49 511 123456</a></p></body></html>" } };
            // URLs with no page return null instead of throwing, so the contact lookup can probe
            // pages that do not exist.
            var result = FairWebsiteEnrichment.FindContacts(exhibitor, url => pages.ContainsKey(url) ? pages[url] : null, () => false);
            Assert.True(result.IdentityVerified, result.Summary);
            // The email's domain matches the website, so the finding is flagged OwnDomain.
            Assert.Contains(result.Contacts, c => c.Value == "sales@acme-filtration.test" && c.OwnDomain);
            // Spaces are removed before comparing, so the check does not depend on how the number
            // is spaced.
            Assert.Contains(result.Contacts, c => c.Value.Replace(" ", "").Contains("+49511123456"));
            // A bare IP website whose pages are empty yields no contacts.
            var none = FairWebsiteEnrichment.FindContacts(new FairExhibitor { Name = "X", Website = "https://127.0.0.1/" }, url => "", () => false);
            Assert.Empty(none.Contacts);
        }

        // ---- Hotel reservations. The booking runs against the stand-in (FairServiceTests); here the
        // rules of the stay, the checkout and the answers.

        static FairHotelStay Stay()
        {
            // A valid stay ten days ahead for three nights. Each rule check below starts from a
            // fresh copy and changes one field.
            return new FairHotelStay { City = "Bologna", Country = "IT", Nationality = "DE", CheckIn = DateTime.Today.AddDays(10), CheckOut = DateTime.Today.AddDays(13),
                Adults = 2, Rooms = 1, ChildrenAges = new List<int>(), Currency = "EUR" };
        }

        /// <summary>
        /// ThrowsAny also accepts subclasses of ArgumentException; the message is compared with the
        /// localized text of each rule.
        /// </summary>
        static string Message(Action action) { return Assert.ThrowsAny<ArgumentException>(action).Message; }

        [Fact]
        public void HotelStayIsPrefilledFromTheFairAndChecked()
        {
            int year = DateTime.Today.Year + 1;
            var stay = FairHotels.Prefill(new FairEdition { Id = "eima-" + year, Fair = "EIMA International", Year = year, Country = "Italy", City = "Bologna",
                StartDate = year + "-11-10", EndDate = year + "-11-14" }, DateTime.Today);
            // Check-in is the fair's first day and check-out the day after its last: an end date
            // of 14 November gives 15 November.
            Assert.Equal(new DateTime(year, 11, 10), stay.CheckIn);
            Assert.Equal(new DateTime(year, 11, 15), stay.CheckOut);
            Assert.True(stay.Country == "IT" && stay.Currency == "EUR" && !stay.Historical && !stay.DatesUnconfirmed);
            // An edition without dates is prefilled as unconfirmed; the country name "United
            // States" maps to "US" and the currency to USD.
            var tba = FairHotels.Prefill(new FairEdition { Id = "x", Fair = "X", Year = year, Country = "United States", City = "Las Vegas" }, DateTime.Today);
            Assert.True(tba.DatesUnconfirmed && tba.Country == "US" && tba.Currency == "USD");
            // Nationality is set so that only the missing dates can make validation fail.
            tba.Nationality = "DE";
            Assert.Equal(L.T("hotelInvalidDates"), Message(() => FairHotels.Validate(tba, DateTime.Today)));

            // "uk" is accepted as an alias of GB; "AQ" gets an empty code.
            Assert.Equal("GB", FairHotels.CountryCode("uk"));
            Assert.Equal("", FairHotels.CountryCode("AQ"));
            // Surrounding spaces are trimmed; 17 is accepted while 18 is refused, and seven
            // children are too many.
            Assert.Equal(new List<int> { 3, 17 }, FairHotels.ParseChildren(" 3, 17"));
            Assert.Equal(L.T("hotelInvalidChildren"), Message(() => FairHotels.ParseChildren("18")));
            Assert.Equal(L.T("hotelInvalidChildren"), Message(() => FairHotels.ParseChildren("1,2,3,4,5,6,7")));

            // The baseline stay passes validation without throwing.
            FairHotels.Validate(Stay(), DateTime.Today);
            // Twenty-two nights are refused as invalid dates.
            var s = Stay(); s.CheckOut = s.CheckIn.AddDays(22);
            Assert.Equal(L.T("hotelInvalidDates"), Message(() => FairHotels.Validate(s, DateTime.Today)));
            // Three rooms for two adults break the occupancy rule.
            s = Stay(); s.Rooms = 3;
            Assert.Equal(L.T("hotelInvalidOccupancy"), Message(() => FairHotels.Validate(s, DateTime.Today)));
            // Validation needs the two-letter code; the full country name is refused here, even
            // though Prefill accepts names.
            s = Stay(); s.Country = "Italy";
            Assert.Equal(L.T("hotelInvalidCountry"), Message(() => FairHotels.Validate(s, DateTime.Today)));
            s = Stay(); s.Currency = "JPY";
            Assert.Equal(L.T("hotelInvalidCurrency"), Message(() => FairHotels.Validate(s, DateTime.Today)));
        }

        /// <summary>
        /// Two 40-character tokens; the checkout test below shows that a token like "short" is
        /// refused.
        /// </summary>
        static readonly string Token = new string('b', 40), Manage = new string('m', 40);

        [Fact]
        public void HotelQuoteLeadsToACheckedCheckout()
        {
            // The service's time is three hours behind the local clock, and the quote expires ten
            // minutes after that service time.
            DateTime server = DateTime.UtcNow.AddHours(-3);
            // The stopwatch starts just before parsing and goes to ParseQuote together with the
            // service time.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var quote = FairHotels.ParseQuote("{\"quote_id\":\"q1\",\"amount\":410,\"currency\":\"EUR\",\"hotel_name\":\"Hotel Fiera\",\"room_name\":\"Double\",\"check_in\":\"2030-11-10\",\"check_out\":\"2030-11-15\"," +
                "\"room_plan\":[{\"adults\":2,\"children_ages\":[5]}],\"expires_at\":\"" + server.AddMinutes(10).ToString("yyyy-MM-ddTHH:mm:ssZ", IC) + "\",\"server_time\":\"" + server.ToString("yyyy-MM-ddTHH:mm:ssZ", IC) + "\"}", clock);
            // The service's clock decides: a local clock three hours ahead does not expire the quote.
            Assert.True(quote.Remaining(DateTime.UtcNow) > TimeSpan.FromMinutes(9));
            var holder = new FairHotelHolder { FirstName = "Ana", LastName = "Silva", Email = "ana@example.com", Phone = "+55 11 5555-1234" };
            var guests = new List<FairHotelGuest> { new FairHotelGuest { FirstName = "Ana", LastName = "Silva" }, new FairHotelGuest { FirstName = "Rui", LastName = "Silva" },
                new FairHotelGuest { Type = "child", Age = 5, FirstName = "Leo", LastName = "Silva" } };
            var billing = new FairHotelBilling { BusinessExpense = true, CompanyName = "Silva Pecas Ltda", Address = "Rua 1, Sao Paulo", TaxId = "12.345.678/0001-90" };
            // The checkout body is parsed back to check its fields.
            var body = MiniJson.Parse(FairHotels.CheckoutBodyWithBilling(quote, holder, guests, true, DateTime.UtcNow, billing));
            Assert.Equal("q1", MiniJson.Str(body, "quote_id"));
            Assert.Equal("Silva Pecas Ltda", MiniJson.Str(body, "billing", "company_name"));
            // Two adults and a five-year-old child match the quote's room plan, so all three
            // guests are sent.
            Assert.Equal(3, ((List<object>)MiniJson.Node(body, "guests")).Count);
            // Leaving the terms unaccepted is refused before anything else is checked.
            Assert.Equal(L.T("hotelAcceptRequired"), Message(() => FairHotels.CheckoutBodyWithBilling(quote, holder, guests, false, DateTime.UtcNow, billing)));
            // A child aged 6 no longer matches the room plan's child age of 5.
            guests[2].Age = 6;
            Assert.Equal(L.T("hotelGuestMismatch"), Message(() => FairHotels.CheckoutBodyWithBilling(quote, holder, guests, true, DateTime.UtcNow, billing)));
            guests[2].Age = 5;
            // A business expense with no company details is refused.
            Assert.Equal(L.T("hotelInvalidBilling"), Message(() => FairHotels.CheckoutBodyWithBilling(quote, holder, guests, true, DateTime.UtcNow, new FairHotelBilling { BusinessExpense = true })));
            // A phone number that is too short is refused as an invalid contact.
            holder.Phone = "5555";
            Assert.Equal(L.T("hotelInvalidContact"), Message(() => FairHotels.CheckoutBodyWithBilling(quote, holder, guests, true, DateTime.UtcNow, billing)));
            // This quote expired a minute ago and has no server time or stopwatch, so only the
            // local clock applies.
            var expired = FairHotels.ParseQuote("{\"quote_id\":\"q2\",\"amount\":1,\"currency\":\"EUR\",\"hotel_name\":\"H\",\"check_in\":\"2030-11-10\",\"check_out\":\"2030-11-11\",\"room_plan\":[{\"adults\":1}]," +
                "\"expires_at\":\"" + DateTime.UtcNow.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:ssZ", IC) + "\"}", null);
            // The phone is valid again and the single adult guest matches the one-adult room plan,
            // so expiry is the only rule left to fail.
            holder.Phone = "+55 11 5555-1234";
            Assert.Equal(L.T("hotelQuoteExpired"), Message(() => FairHotels.CheckoutBodyWithBilling(expired, holder, new List<FairHotelGuest> { guests[0] }, true, DateTime.UtcNow, new FairHotelBilling())));

            var checkout = FairHotels.ParseCheckout("{\"checkout_url\":\"https://pay.example.com/c/1\",\"booking_token\":\"" + Token + "\",\"management_token\":\"" + Manage + "\"}");
            Assert.True(checkout.Url == "https://pay.example.com/c/1" && checkout.BookingToken == Token && checkout.ManagementToken == Manage);
            // Once a booking token exists, a bad payment page is a support case for that booking.
            var support = Assert.Throws<FairHotelRequestException>(() => FairHotels.ParseCheckout("{\"checkout_url\":\"http://pay.example.com/c/1\",\"booking_token\":\"" + Token + "\"}"));
            // The exception keeps the booking token so that the support case can name the booking.
            Assert.Equal(Token, support.BookingToken);
            // A token that is too short is a FormatException, not a support case.
            Assert.Throws<FormatException>(() => FairHotels.ParseCheckout("{\"checkout_url\":\"https://pay.example.com/c/1\",\"booking_token\":\"short\"}"));
        }

        [Fact]
        public void HotelBookingStatusCancellationAndRefusalsAreRead()
        {
            // While the booking awaits payment, both flags read false even though the JSON says
            // true.
            var waiting = FairHotels.ParseStatus("{\"status\":\"awaiting_payment\",\"confirmation_available\":true,\"cancellation_available\":true,\"amount\":410,\"currency\":\"EUR\"}");
            Assert.False(waiting.ConfirmationAvailable || waiting.CancellationAvailable);
            var confirmed = FairHotels.ParseStatus("{\"status\":\"confirmed\",\"booking_reference\":\"BR-1\",\"confirmation_available\":true,\"cancellation_available\":true,\"cancellation_notice\":\"busy\"}");
            // The notice "busy" becomes the localization key "hotelCancelBusy".
            Assert.True(confirmed.ConfirmationAvailable && confirmed.CancellationAvailable && confirmed.CancellationNotice == "hotelCancelBusy");
            // An unknown status such as "paid" is refused.
            Assert.Throws<FormatException>(() => FairHotels.ParseStatus("{\"status\":\"paid\"}"));

            var offer = FairHotels.ParseCancellationQuote("{\"can_cancel\":true,\"estimated_refund\":350,\"currency\":\"EUR\",\"quote_id\":\"cq1\",\"expires_at\":\"" + DateTime.UtcNow.AddMinutes(5).ToString("yyyy-MM-ddTHH:mm:ssZ", IC) + "\"}", null);
            // The refund amount is read as a decimal.
            Assert.True(offer.CanCancel && offer.EstimatedRefund == 350m && offer.QuoteId == "cq1");
            Assert.False(FairHotels.ParseCancellationQuote("{\"can_cancel\":false,\"message\":\"Non-refundable\"}", null).CanCancel);
            // A cancellable quote without a refund amount and quote id is refused as malformed.
            Assert.Throws<FormatException>(() => FairHotels.ParseCancellationQuote("{\"can_cancel\":true,\"currency\":\"EUR\"}", null));
            Assert.Equal("cancelled_refund_pending", FairHotels.ParseCancellation("{\"status\":\"cancelled_refund_pending\"}").Status);
            // Cancelling on a quote that says it cannot cancel is refused with an
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => FairHotels.CancelReservation(Token, Manage, new FairHotelCancellationQuote { CanCancel = false }, null));

            // A JSON error body becomes a FairHotelRequestException that carries the service's
            // code and message.
            var refusal = Assert.IsType<FairHotelRequestException>(FairHotels.ParseError(409, "{\"error\":{\"code\":\"search_expired\",\"message\":\"Search again\"}}"));
            Assert.True(refusal.Code == "search_expired" && refusal.Message == "Search again");
            // A non-JSON error body becomes a plain InvalidOperationException.
            Assert.IsType<InvalidOperationException>(FairHotels.ParseError(502, "<html>Bad gateway</html>"));

            // Bytes that start with the PDF signature are returned in full, all 8 of them here;
            // HTML is refused.
            Assert.Equal(8, FairHotels.ParseConfirmation(System.Text.Encoding.ASCII.GetBytes("%PDF-1.4")).Length);
            Assert.Throws<FormatException>(() => FairHotels.ParseConfirmation(System.Text.Encoding.ASCII.GetBytes("<html>")));
            // A real 3×2 PNG is encoded in memory, so the photo parser gets valid image bytes.
            using (var bitmap = new System.Drawing.Bitmap(3, 2))
            using (var png = new MemoryStream())
            {
                bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                using (var image = FairHotels.ParsePhoto(png.ToArray())) Assert.Equal(3, image.Width);
            }
            // Three bytes that form no image are refused with a FormatException.
            Assert.Throws<FormatException>(() => FairHotels.ParsePhoto(new byte[] { 1, 2, 3 }));
        }

        // --trade-fairs opens the first Trade Fairs section the plan and rights allow.
        [Fact]
        public void TradeFairsSwitchOpensTheAllowedSection()
        {
            // ImsStore.Override is global; the old value is restored in finally so the workspace
            // change does not leak into other tests.
            string old = ImsStore.Override;
            ImsStore.Override = dir;
            try
            {
                // The tab fields and OpenTradeFairs may be private, so they are reached by
                // reflection on any instance member.
                const BindingFlags any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                Func<MainForm, string, object> get = (m, n) => typeof(MainForm).GetField(n, any).GetValue(m);
                Action<MainForm> open = m => typeof(MainForm).GetMethod("OpenTradeFairs", any).Invoke(m, null);
                PlanAccess.Revoke();
                // Every feature except "tradefairs": the Fairs tab opens on its hotels page.
                Lease.Grant(Lease.All.Where(f => f != "tradefairs").ToArray());
                using (var main = Lease.Track(new MainForm(Path.Combine(dir, "kk-cummins.pack"))))
                {
                    open(main);
                    Assert.Same(get(main, "pgFairs"), ((TabControl)get(main, "mainTabs")).SelectedTab);
                    Assert.Same(get(main, "fairHotelsPage"), ((TabControl)get(main, "fairWorkspaceTabs")).SelectedTab);
                }
                PlanAccess.Revoke();
                // With only parts and stock granted, opening Trade Fairs leaves a different main
                // tab selected.
                Lease.Grant("parts", "stock");
                using (var main = Lease.Track(new MainForm(Path.Combine(dir, "kk-cummins.pack"))))
                {
                    open(main);
                    Assert.NotSame(get(main, "pgFairs"), ((TabControl)get(main, "mainTabs")).SelectedTab);
                }
            }
            finally { ImsStore.Override = old; }
        }
    }
}
