/*
 * Runs a sequence of checks against FairLiveAgritechnica.Search by swapping FairLive's GET and
 * POST hooks for lambdas that answer from locally built robots, landing-page and JSON strings. Run
 * counts the checks, turns them into PASS/FAIL lines and writes a summary file. RunCases holds the
 * scenarios, which share counters and response strings captured by those lambdas, so later cases
 * depend on the state that earlier cases leave behind. The original hooks are restored in a
 * finally block whether the cases finish or throw.
 */
using System;
using System.Linq;

namespace ValroLor
{
    public static class TradeFairsLiveAgritechnicaTests
    {
        /// <summary>
        /// Used to match the expected GET URLs and to build the expected profile and source links
        /// in the result checks.
        /// </summary>
        private const string Origin = "https://digital.agritechnica.com";
        private const string Endpoint = Origin + "/api/v1/search/exhibitors";

        /// <summary>
        /// Single throws if the default editions contain no entry or several entries with this id.
        /// With permitted false the permission fields are left untouched, and the first case then
        /// expects "unverified" with empty evidence.
        /// </summary>
        private static FairEdition Edition(bool permitted)
        {
            FairEdition edition = FairSources.DefaultEditions().Single(e => e.Id == "agritechnica-2025");
            if (permitted)
            {
                edition.PermissionStatus = "permitted";
                edition.PermissionEvidence = "SYNTHETIC TEST ONLY, not actual organizer consent";
            }
            return edition;
        }

        /// <summary>
        /// UpcomingOnly is false so the historical 2025 edition is not filtered out; one case sets
        /// it to true. Calling it with no arguments gives an empty brand list, which the
        /// invalid-query and keyword-only cases rely on.
        /// </summary>
        private static FairSearchQuery Query(params string[] brands)
        {
            return new FairSearchQuery { Brands = brands.ToList(), UpcomingOnly = false };
        }

        /// <summary>
        /// Builds JSON by plain concatenation with no escaping, so name and slug must not contain
        /// quotes or backslashes, and locations must already be a valid JSON array.
        /// </summary>
        private static string Item(string name, string slug, string locations)
        {
            return "{\"id\":\"SYNTHETIC-900\",\"name\":\"" + name +
                "\",\"url\":\"" + slug + "\",\"country\":\"Synthetic supplier country\"" +
                ",\"categories\":[{\"name\":\"SYNTHETIC engines\"}],\"stands\":" + locations + "}";
        }

        /// <summary>
        /// The total is passed separately from the items, so a case can send four companies with
        /// total 4 against a requested limit of 3.
        /// </summary>
        private static string Envelope(string items, int total)
        {
            return "{\"code\":200,\"data\":{\"list\":[" + items + "],\"total\":" + total + "}}";
        }

        /// <summary>
        /// Returns "" on success, the exception's Status for FairLiveUnavailableException, and
        /// "invalid" for ArgumentException. Any other exception reaches the outer catch in RunCases
        /// and is recorded as a failed check.
        /// </summary>
        private static string Failure(System.Action action)
        {
            try
            {
                action();
                return "";
            }
            catch (FairLiveUnavailableException exception)
            {
                return exception.Status;
            }
            catch (ArgumentException)
            {
                return "invalid";
            }
        }

        /// <summary>
        /// Returns 0 only when no check failed, otherwise 1. The header is inserted at position 0
        /// after every check has run, so the counts are final; for example, 2 failures out of 20
        /// gives "2 FAIL — 20 checks". The file is written as UTF-8 without a byte order mark.
        /// </summary>
        public static int Run(string outputFile)
        {
            var output = new System.Text.StringBuilder();
            int checks = 0, failures = 0;
            RunCases((value, message) =>
            {
                checks++;
                if (!value) failures++;
                output.AppendLine((value ? "PASS " : "FAIL ") + message);
            });
            output.Insert(0, (failures == 0 ? "ALL PASS" : failures + " FAIL") + " — " + checks + " checks\r\n");
            System.IO.File.WriteAllText(outputFile, output.ToString(), new System.Text.UTF8Encoding(false));
            return failures == 0 ? 0 : 1;
        }

        /// <summary>
        /// The cases must run in this order, because the counters, robots, landing and response
        /// values are shared across them, and the POST hook is replaced partway through.
        /// </summary>
        public static void RunCases(Action<bool, string> check)
        {
            // Saved so the finally block can put back whatever hooks were installed before the
            // tests started.
            var originalFetch = FairLive.FetchOverride;
            var originalPost = FairLive.PostJsonOverride;
            // Counting GETs and POSTs lets a case assert exactly how many requests a search made,
            // including zero when it must reject the query first.
            int gets = 0, posts = 0;
            string lastBody = "", lastUrl = "";
            // The fetch lambda captures these variables rather than copying them, so reassigning
            // robots or landing later changes what every following search receives.
            string robots = "User-agent: *\nAllow: /\n";
            string landing = @"<html><title>AGRITECHNICA 2025</title></html>";
            // One company with hall A holding A1 and A2, and hall B holding B1, so the expected
            // result is three rows, one for each stand.
            string response = Envelope(Item(
                "SYNTHETIC TEST DEUTZ supplier", "synthetic-deutz-test",
                "[{\"hall\":\"TEST-HALL-A\",\"stands\":[{\"name\":\"TEST-A1\"},{\"name\":\"TEST-A2\"}]}," +
                "{\"hall\":\"TEST-HALL-B\",\"stands\":[{\"name\":\"TEST-B1\"}]}]"), 1);

            try
            {
                FairLive.FetchOverride = url =>
                {
                    gets++;
                    if (url == Origin + "/robots.txt") return robots;
                    if (url == Origin + "/") return landing;
                    // Any GET outside robots.txt and the landing page throws here, and the outer
                    // catch records it as a failure.
                    throw new InvalidOperationException("Unexpected fixture GET: " + url);
                };
                // Keeps the last URL and body so the request shape can be checked after the search
                // at 125.
                FairLive.PostJsonOverride = (url, body) => { posts++; lastUrl = url; lastBody = body; return response; };
                FairEdition temporary = Edition(false);
                var unverified = FairLiveAgritechnica.Search(
                    new FairLiveContext(() => false), Query("DEUTZ"), temporary);
                // Two GETs (robots and landing) and one POST are expected, and the edition's
                // permission fields must come out as "unverified" with empty evidence.
                check(unverified.Count == 3 && gets == 2 && posts == 1 &&
                    temporary.PermissionStatus == "unverified" && temporary.PermissionEvidence == "",
                    "Limited session-only public consultation works without setup and does not grant import or redistribution permission.");

                FairEdition trusted = Edition(true);
                trusted.PermissionEvidence = "";
                check(FairLiveAgritechnica.Search(new FairLiveContext(() => false), Query("DEUTZ"), trusted).Count == 3 &&
                    trusted.PermissionEvidence == "",
                    "Existing bulk-import permission fields are neither required nor rewritten by a public session lookup.");

                // The counters are reset so the next three cases can require that no request is
                // made at all.
                gets = posts = 0;
                FairEdition future = FairSources.DefaultEditions().Single(e => e.Id == "agritechnica-2027");
                future.PermissionStatus = "permitted"; future.PermissionEvidence = "SYNTHETIC TEST ONLY";
                // The 2027 edition is marked permitted, yet the search must still fail as
                // "not_published" before any GET or POST.
                check(Failure(() => FairLiveAgritechnica.Search(new FairLiveContext(() => false), Query("DEUTZ"), future)) == "not_published" &&
                    gets == 0 && posts == 0,
                    "The announced 2027 directory cannot reuse historical 2025 exhibitors.");

                FairSearchQuery upcoming = Query("DEUTZ"); upcoming.UpcomingOnly = true;
                check(Failure(() => FairLiveAgritechnica.Search(new FairLiveContext(() => false), upcoming, Edition(true))) == "historical" &&
                    gets == 0 && posts == 0,
                    "The direct adapter respects upcoming-only filtering for its historical archive.");

                // With no brands and no Text the query is empty, so the search must throw
                // ArgumentException, which Failure maps to "invalid".
                check(Failure(() => FairLiveAgritechnica.Search(
                    new FairLiveContext(() => false), Query(), Edition(true))) == "invalid" && gets == 0 && posts == 0,
                    "An empty query cannot request an unfiltered directory page.");

                var context = new FairLiveContext(() => false);
                var found = FairLiveAgritechnica.Search(context, Query("DEUTZ"), Edition(true));
                // Parses the JSON body that was posted, to check that page is "1", limit is "3"
                // and q is the brand keyword.
                var request = FairSources.Object(FairSources.ParseJson(lastBody));
                check(gets == 2 && posts == 1 && lastUrl == Endpoint &&
                    FairSources.Value(request, "page") == "1" && FairSources.Value(request, "limit") == "3" &&
                    FairSources.Value(request, "q") == "DEUTZ",
                    "Public lookup uses the observed read-only keyword POST with one page and a three-company limit.");
                // The two nested halls must give three exact pairs, not the six of a hall-by-stand
                // cross product; the TEST-HALL-A/TEST-B1 check confirms that.
                check(found.Count == 3 && found.Any(r => r.Hall == "TEST-HALL-A" && r.Stand == "TEST-A1") &&
                    found.Any(r => r.Hall == "TEST-HALL-A" && r.Stand == "TEST-A2") &&
                    found.Any(r => r.Hall == "TEST-HALL-B" && r.Stand == "TEST-B1") &&
                    !found.Any(r => r.Hall == "TEST-HALL-A" && r.Stand == "TEST-B1"),
                    "Nested locations retain each exact hall/stand pair without a cross-product.");
                check(found.All(r => r.EditionId == "agritechnica-2025" && r.Country == "Synthetic supplier country" &&
                    r.Categories == "SYNTHETIC engines" && r.ProfileUrl == Origin + "/exhibitor/synthetic-deutz-test" &&
                    r.SourceUrl == Origin + "/marketplace/exhibitors?q=DEUTZ"),
                    "Results retain historical edition, actual supplier country, product categories and original official links.");
                check(found.All(r => r.Brands.Single().Relation == "possible" && r.Email == "" && r.Phone == "" &&
                    r.Address == "" && r.Website == ""),
                    "An official query hit remains only a possible relationship and performs no contact-data enrichment.");

                // Each search gets a fresh context, so ProfileCount and the Failed, Exhausted and
                // Blocked flags reflect only that search.
                context = new FairLiveContext(() => false);
                found = FairLiveAgritechnica.Search(
                    context, Query("DEUTZ", "Atlas Copco"), Edition(true));
                // The same response answers both brand POSTs, so one company is returned twice;
                // the case expects a single profile whose three rows each carry both brands.
                check(found.Count == 3 && context.ProfileCount == 1 && found.All(r => r.Brands.Count == 2),
                    "The same company returned for two brand queries merges possible claims while preserving its separate booth rows.");

                // Reassigning response changes what the POST lambda returns from now on. An empty
                // stands array is expected to leave hall and stand blank.
                response = Envelope(Item(
                    "SYNTHETIC TEST unknown location", "synthetic-unknown-test", "[]"), 1);
                var keywordOnly = Query();
                keywordOnly.Text = "unknown";
                found = FairLiveAgritechnica.Search(new FairLiveContext(() => false), keywordOnly, Edition(true));
                check(found.Count == 1 && found[0].Hall == "" && found[0].Stand == "" && found[0].Brands.Count == 0,
                    "Keyword-only results keep missing hall and stand blank and invent no brand relationship.");

                response = Envelope(Item(
                    "SYNTHETIC TEST DEUTZ-FAHR", "synthetic-deutz-fahr-test", "[]"), 1);
                // The company name contains DEUTZ-FAHR, and a DEUTZ query is expected to return no
                // rows for it.
                check(FairLiveAgritechnica.Search(new FairLiveContext(() => false), Query("DEUTZ"), Edition(true)).Count == 0,
                    "DEUTZ query hits cannot silently absorb the distinct DEUTZ-FAHR brand.");

                // Four items against a limit of 3 are expected to be discarded with the context
                // marked Failed.
                response = Envelope(string.Join(",", Enumerable.Repeat(
                    Item("SYNTHETIC TEST too many", "synthetic-over-limit", "[]"), 4)), 4);
                context = new FairLiveContext(() => false);
                found = FairLiveAgritechnica.Search(context, Query("DEUTZ"), Edition(true));
                check(found.Count == 0 && context.Failed,
                    "A server response that exceeds the requested page limit is discarded instead of processed as a whole-directory download.");

                // The first POST after before gets a valid one-company response. The second gets
                // the over-limit response still held in response, so the first brand succeeds and
                // the second fails.
                int before = posts;
                FairLive.PostJsonOverride = (url, body) =>
                {
                    posts++;
                    if (posts != before + 1) return response;
                    return Envelope(Item("SYNTHETIC TEST first completed supplier", "synthetic-first-test",
                        "[{\"hall\":\"TEST-HALL-A\",\"stands\":[{\"name\":\"TEST-A1\"},{\"name\":\"TEST-A2\"}]}," +
                        "{\"hall\":\"TEST-HALL-B\",\"stands\":[{\"name\":\"TEST-B1\"}]}]"), 1);
                };
                context = new FairLiveContext(() => false);
                found = FairLiveAgritechnica.Search(context, Query("DEUTZ", "Cummins"), Edition(true));
                // The search is expected to keep the three rows from the first brand, set Failed,
                // and stop after exactly two POSTs.
                check(found.Count == 3 && context.Failed && posts == before + 2,
                    "A later malformed query response stops the source while retaining previously completed company results.");

                FairLive.PostJsonOverride = (url, body) => { posts++; return response; };
                // 65 halls with empty stands, one more than the expected cap of 64 rows; the
                // search must stop at 64 in source order and set Exhausted.
                response = Envelope(Item(
                    "SYNTHETIC TEST excessive empty halls", "synthetic-hall-limit",
                    "[" + string.Join(",", Enumerable.Range(0, 65).Select(i =>
                    "{\"hall\":\"TEST-HALL-" + i + "\",\"stands\":[]}")) + "]"), 1);
                context = new FairLiveContext(() => false);
                found = FairLiveAgritechnica.Search(context, Query("DEUTZ"), Edition(true));
                check(found.Count == 64 && context.Exhausted &&
                    found.Select(r => r.Hall).SequenceEqual(Enumerable.Range(0, 64).Select(i => "TEST-HALL-" + i)) &&
                    found.All(r => r.Stand == ""),
                    "Hall-only overflow preserves the first 64 validated source halls and keeps missing stands blank.");

                // The same cap applied to 65 stands inside one hall: the first 64 stands are kept
                // in order, all under TEST-HALL-ONE.
                response = Envelope(Item(
                    "SYNTHETIC TEST excessive explicit stands", "synthetic-stand-limit",
                    "[{\"hall\":\"TEST-HALL-ONE\",\"stands\":[" + string.Join(",", Enumerable.Range(0, 65).Select(i =>
                    "{\"name\":\"TEST-STAND-" + i + "\"}")) + "]}]"), 1);
                context = new FairLiveContext(() => false);
                found = FairLiveAgritechnica.Search(context, Query("DEUTZ"), Edition(true));
                check(found.Count == 64 && context.Exhausted && found.All(r => r.Hall == "TEST-HALL-ONE") &&
                    found.Select(r => r.Stand).SequenceEqual(Enumerable.Range(0, 64).Select(i => "TEST-STAND-" + i)),
                    "A first company with 65 explicit stands retains its first 64 exact hall/stand pairs instead of returning zero results.");

                // An empty list with five brands checks the query cap: exactly four POSTs, after
                // which Exhausted is set.
                response = Envelope("", 0);
                before = posts;
                context = new FairLiveContext(() => false);
                FairLiveAgritechnica.Search(
                    context, Query("DEUTZ", "Cummins", "Perkins", "Carraro", "Atlas Copco"), Edition(true));
                check(posts == before + 4 && context.Exhausted,
                    "A large brand selection runs at most four bounded keyword queries rather than paging or crawling the directory.");

                // A 403 code in the envelope must set Blocked after the first brand, so the second
                // brand is never posted.
                response = "{\"code\":403,\"data\":{\"list\":[]}}";
                before = posts;
                context = new FairLiveContext(() => false);
                found = FairLiveAgritechnica.Search(context, Query("DEUTZ", "Cummins"), Edition(true));
                check(found.Count == 0 && context.Blocked && posts == before + 1,
                    "A public API access refusal stops further brand queries without login or an alternative route.");

                // Disallowing /api/ must make the search throw FairLiveAccessException and set
                // Blocked without posting.
                robots = "User-agent: *\nDisallow: /api/\n";
                before = posts;
                context = new FairLiveContext(() => false);
                bool blocked = false;
                try { FairLiveAgritechnica.Search(context, Query("DEUTZ"), Edition(true)); }
                catch (FairLiveAccessException) { blocked = true; }
                check(blocked && context.Blocked && posts == before,
                    "Robots restrictions prevent a search POST before it is sent.");

                // robots is restored so the next refusal can only come from the landing title,
                // which now names 2027 instead of 2025.
                robots = "User-agent: *\nAllow: /\n";
                landing = "<html><title>AGRITECHNICA 2027</title></html>";
                before = posts;
                check(Failure(() => FairLiveAgritechnica.Search(new FairLiveContext(() => false), Query("DEUTZ"), Edition(true))) == "not_published" &&
                    posts == before,
                    "A changed official landing edition halts the archive adapter instead of relabelling attendance.");

                // The lookalike host only ends with the official host name followed by another
                // suffix, and the floor-plan path is on the official host but outside the allowed
                // search route; both must be refused, as must the /profile/ path.
                check(FairLiveAgritechnica.AllowsRequest(new Uri(Endpoint)) &&
                    FairLiveAgritechnica.AllowsProfile(new Uri(Origin + "/exhibitor/synthetic-test")) &&
                    !FairLiveAgritechnica.AllowsRequest(new Uri("https://digital.agritechnica.com.evil.test/api/v1/search/exhibitors")) &&
                    !FairLiveAgritechnica.AllowsRequest(new Uri(Origin + "/api/v1/floorplan/getExhibitorByStandID")) &&
                    !FairLiveAgritechnica.AllowsProfile(new Uri(Origin + "/profile/private")),
                    "The connector allowlist admits only observed official routes, excluding lookalike hosts, floor-plan enrichment and private profiles.");
            }
            catch (Exception exception) { check(false, "Unexpected AGRITECHNICA fixture exception: " + exception); }
            finally { FairLive.FetchOverride = originalFetch; FairLive.PostJsonOverride = originalPost; }
        }
    }
}
