/*
 * Looks up the exhibitors of one supported trade-fair edition by working through that fair's
 * official web directory. It checks the robots rules first, then reads each keyword's result pages
 * in order, then opens individual company profiles, and parses every page with the small bounded
 * HTML tree builder at the end of the class. A requested edition is first replaced by the catalog
 * entry whose fields all match. Only one edition has a live path; every other supported edition
 * ends in a FairLiveUnavailableException that gives the reason. The URL gates AllowsRequest and
 * AllowsProfile define the exact request shapes, and the search and pagination code check against
 * them. Listing rows are grouped into per-profile candidates, enriched from the profile when it
 * could be read, filtered by term and brand evidence, and published one at a time through
 * FairLiveContext, which also carries status, limits, cancellation and elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor
{
    /// <summary>
    /// Fair-level live exhibitor collection from the reviewed official exhibitor directories.
    ///
    /// bauma CHINA 2026 publishes an online exhibitor directory: ordinary keyword searches with their
    /// result pages, then each candidate's own official company profile. Profile labels and text are
    /// stored only as evidence; no authorization is inferred. Separate venue locations are never merged.
    /// </summary>
    public static class FairLiveGlobal
    {
        /// <summary>
        /// Used for every number and timestamp written into messages and rows, so the text does not
        /// depend on the current culture.
        /// </summary>
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>
        /// Browser entry point returned by DirectoryLink; the keyword query is appended to it
        /// there.
        /// </summary>
        public const string ChinaDirectory = "https://community.b-china.cn/en/exhibitions";
        const string ChinaHost = "community.b-china.cn";
        /// <summary>
        /// Fetched once at the start of each live search, and its rules gate every later result
        /// page and profile request.
        /// </summary>
        const string ChinaRobots = "https://community.b-china.cn/robots.txt";
        /// <summary>
        /// Cap on the search names used per lookup; Terms itself accepts up to 120, and only the
        /// first eight are searched.
        /// </summary>
        const int MaxTerms = 8;
        /// <summary>
        /// Result pages read per search name, counting the first page.
        /// </summary>
        const int MaxPagesPerTerm = 8;
        /// <summary>
        /// Cap on profiles actually opened; candidates beyond it keep only their listing data.
        /// </summary>
        const int MaxProfiles = 110;
        /// <summary>
        /// Cap on published location rows; ChinaSearch also stops adding candidates once their
        /// count times two reaches it, which is at 225 companies.
        /// </summary>
        const int MaxRows = 450;
        // Stop opening new profiles a little before the user's time limit. An already started official
        // request can still complete within its own bounded HTTP timeout, so render comfortably inside
        // that single request's remaining time.
        const long ProfileReserveMs = 45000;

        /// <summary>Family key per reviewed fair series (the official event name without year).</summary>
        static readonly Dictionary<string, string> Families = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"bauma-china", "bauma CHINA"}, {"conexpo", "CONEXPO-CON/AGG"},
            {"automechanika-dubai", "Automechanika Dubai"}, {"bauma-india", "bauma CONEXPO INDIA"},
            {"minexpo", "MINExpo INTERNATIONAL"}, {"hillhead", "Hillhead"}, {"sitp", "SITP Algeria"}
        };

        /// <summary>
        /// Returns the family key whose display name equals edition.Fair and whose key, followed by
        /// a hyphen and exactly four digits, forms edition.Id. For example, key "x" matches the Id
        /// "x-1234" but not "x-12345". Returns "" for null or when no family matches.
        /// </summary>
        static string Family(FairEdition edition)
        {
            if (edition == null) return "";
            // The key is regex-escaped, so hyphens inside keys are matched literally.
            foreach (var kv in Families)
                if (edition.Fair == kv.Value && System.Text.RegularExpressions.Regex.IsMatch(edition.Id ?? "", "^" + System.Text.RegularExpressions.Regex.Escape(kv.Key) + "-[0-9]{4}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)) return kv.Key;
            return "";
        }

        /// <summary>True only for reviewed editions whose official source is wired in this file.</summary>
        public static bool Supports(FairEdition edition)
        {
            // Only a name-and-Id match is checked here; Canonical additionally requires a catalog
            // entry with identical fields.
            return Family(edition).Length > 0;
        }
        /// <summary>
        /// Shared base check: absolute https on port 443, no user info and no fragment. Both URL
        /// gates build on it.
        /// </summary>
        static bool Https(Uri uri)
        {
            return uri != null && uri.IsAbsoluteUri && uri.Scheme == "https" && uri.Port == 443
                && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0;
        }
        /// <summary>
        /// A profile URL must be on the directory host with no query, and its path must end in a
        /// numeric id of one to nine digits with no leading zero.
        /// </summary>
        public static bool AllowsProfile(Uri uri)
        {
            return Https(uri) && uri.Query.Length == 0 && uri.DnsSafeHost.Equals(ChinaHost, StringComparison.OrdinalIgnoreCase)
                && Regex.IsMatch(uri.AbsolutePath, "^/en/exhibition/info/[1-9][0-9]{0,8}$", RegexOptions.CultureInvariant);
        }
        /// <summary>
        /// Decides which URLs may be fetched from the directory host: profiles, robots.txt without
        /// a query, the bare directory, a first keyword page, or a later page in one exact
        /// parameter order. The 512-character query bound is checked before any pattern matching.
        /// </summary>
        public static bool AllowsRequest(Uri uri)
        {
            if (!Https(uri) || !uri.DnsSafeHost.Equals(ChinaHost, StringComparison.OrdinalIgnoreCase) || uri.Query.Length > 512) return false;
            if (AllowsProfile(uri)) return true;
            if (uri.AbsolutePath == "/robots.txt") return uri.Query.Length == 0;
            if (uri.AbsolutePath != "/en/exhibitions") return false;
            // The bare directory without a query is allowed.
            if (uri.Query.Length == 0) return true;
            // Later pages must keep the fixed parameter order with the page number between 2 and
            // 99. For example, page=1 or page=100 fails here and is then also rejected by the
            // first-page rule, because the query contains '&'.
            Match page = Regex.Match(uri.Query, "^\\?ctype=0&keyword=([^&;#]{1,400})&hall=0&page=([2-9]|[1-9][0-9])$", RegexOptions.CultureInvariant);
            if (page.Success) return KeywordAllowed(page.Groups[1].Value);
            // A first page carries the keyword as its only parameter, so any '&' or ';' rejects
            // it. Substring(9) skips the nine characters of "?keyword=".
            if (!uri.Query.StartsWith("?keyword=", StringComparison.Ordinal) || uri.Query.IndexOf('&') >= 0 || uri.Query.IndexOf(';') >= 0) return false;
            return KeywordAllowed(uri.Query.Substring(9));
        }
        /// <summary>
        /// Decodes form-style escaping: '+' becomes a space before percent-decoding. Returns null
        /// when decoding throws a UriFormatException.
        /// </summary>
        static string Keyword(string escaped)
        {
            try { return Uri.UnescapeDataString((escaped ?? "").Replace('+', ' ')); } catch (UriFormatException) { return null; }
        }
        static bool KeywordAllowed(string escaped)
        {
            string text = Keyword(escaped);
            // A decoded keyword must have 1 to 128 characters and no control characters, the same
            // bounds that Terms applies to user input.
            return text != null && text.Length > 0 && text.Length <= 128 && !text.Any(char.IsControl);
        }
        /// <summary>
        /// Returns the catalog's own edition only when every compared field equals the caller's
        /// (Id, Fair, Year, dates, City). Any difference gives null, so later code always works on
        /// catalog values.
        /// </summary>
        static FairEdition Canonical(FairEdition edition)
        {
            if (!Supports(edition) || FairSeries.ForEdition(edition) == null) return null;
            return FairSources.DefaultEditions().FirstOrDefault(e =>
                e.Id == edition.Id && e.Fair == edition.Fair && e.Year == edition.Year
                && e.StartDate == edition.StartDate && e.EndDate == edition.EndDate && e.City == edition.City);
        }
        /// <summary>
        /// Picks a single keyword for the browser link: the first non-blank brand, otherwise Text,
        /// otherwise Category. The result is trimmed, and anything over 128 characters or
        /// containing control characters becomes "", which gives a link with no keyword.
        /// </summary>
        static string FirstTerm(FairSearchQuery query)
        {
            if (query == null) return "";
            string value = (query.Brands ?? new List<string>()).FirstOrDefault(b => !string.IsNullOrWhiteSpace(b)) ?? "";
            if (string.IsNullOrWhiteSpace(value)) value = query.Text ?? "";
            if (string.IsNullOrWhiteSpace(value)) value = query.Category ?? "";
            value = value.Trim();
            return value.Length <= 128 && !value.Any(char.IsControl) ? value : "";
        }
        public static string DirectoryLink(FairSearchQuery query, FairEdition edition)
        {
            FairEdition reviewed = Canonical(edition);
            if (reviewed == null) return "";
            string term = FirstTerm(query);
            // Each of the two directories uses its own query parameter name. Other editions get
            // the catalog DirectoryUrl with no keyword.
            if (reviewed.Id == "bauma-china-2026")
                return ChinaDirectory + (term.Length == 0 ? "" : "?keyword=" + Uri.EscapeDataString(term));
            if (reviewed.Id == "automechanika-dubai-2026")
                return DubaiDirectory + (term.Length == 0 ? "" : "?q=" + Uri.EscapeDataString(term));
            return reviewed.DirectoryUrl;
        }
        public const string DubaiDirectory = "https://automechanika-dubai.ae.messefrankfurt.com/dubai/en/exhibitor-list.html";

        /// <summary>
        /// Search the exact reviewed edition's official exhibitor/product directory and return only
        /// companies returned by that source for what the user typed.
        /// </summary>
        public static List<FairExhibitor> Search(FairLiveContext context, FairSearchQuery query, FairEdition edition)
        {
            if (context == null) throw new ArgumentNullException("context");
            if (query == null) throw new ArgumentNullException("query");
            // Cancellation is checked before any catalog lookup or network work.
            context.ThrowIfStopped();
            FairEdition reviewed = Canonical(edition);
            if (reviewed == null) throw new FairLiveUnavailableException("unsupported",
                "This fair edition has no exact reviewed official source. Its exhibitors were not substituted from another edition.");
            // Only reached when the caller asked for upcoming editions only; a historical edition
            // then fails without any request being made.
            if (query.UpcomingOnly && FairSeries.IsHistorical(reviewed, DateTime.Today))
                throw new FairLiveUnavailableException("historical",
                    "This is a historical official directory. Enable historical editions to consult it; past attendance does not confirm an upcoming fair.");
            // The only branch that returns results; every later branch throws with a
            // machine-readable code first and a user message second.
            if (reviewed.Id == "bauma-china-2026") return ChinaSearch(context, query, reviewed);
            if (reviewed.Id == "automechanika-dubai-2026")
                throw new FairLiveUnavailableException("api_access_required",
                    "The official 2026 Dubai directory is published, but its observed public client API returned HTTP 401 without credentials during the 25 October 2026 review. In-app results are unavailable. Open the official keyword search in your browser; no website key was copied or alternative API tried.");
            if (reviewed.Id == "conexpo-2026") throw new FairLiveUnavailableException("blocked",
                "The official CONEXPO-CON/AGG 2026 historical directory returned HTTP 403 to its normal robots request during the source review. Automated requests stopped. Open the historical official directory in your browser.");
            // Checked after the exact-Id case above, so only the other editions of that family
            // reach the "not_published" answer.
            string family = Family(reviewed);
            if (family == "conexpo")
                throw new FairLiveUnavailableException("not_published",
                    "The official event page currently links a 2026 historical exhibitor directory. A directory for this upcoming edition has not been verified; no past attendance was relabelled. Open the official directory information page.");
            // The final two branches separate "no directory yet" from "directory exists but has no
            // verified keyword contract".
            if (FairSources.DirectoryStatus(reviewed.Id) == "not_yet_published")
                throw new FairLiveUnavailableException("not_published", "The reviewed official source has not published a verified exhibitor directory for " + reviewed.Fair + " " + reviewed.Year.ToString(IC) + ". Older exhibitor lists were not substituted. Open the official event page for publication updates.");
            throw new FairLiveUnavailableException("unsupported", "An official event/directory browser link is available for " + reviewed.Fair + " " + reviewed.Year.ToString(IC)
                + ", but no ordinary public keyword response contract has been verified for this exact edition. Open its official source; no API or exhibitor results were guessed.");
        }

        /// <summary>
        /// Builds the ordered, de-duplicated list of search names. Order is explicit brands, then
        /// Text or (only when Text is blank) Category, then each brand's other family names.
        /// SearchNames(b).Skip(1) drops the first name of each family list. Distinct keeps the
        /// first spelling met, ignoring case. Empty, oversized or control-character input throws
        /// ArgumentException before any request is made.
        /// </summary>
        static List<string> Terms(FairSearchQuery query)
        {
            var primary = (query.Brands ?? new List<string>()).Where(b => !string.IsNullOrWhiteSpace(b)).Select(b => b.Trim()).ToList();
            var terms = new List<string>(primary);
            if (!string.IsNullOrWhiteSpace(query.Text)) terms.Add(query.Text.Trim());
            else if (!string.IsNullOrWhiteSpace(query.Category)) terms.Add(query.Category.Trim());
            // Each brand's other family names are searched too, after the explicit terms.
            terms.AddRange(primary.SelectMany(b => FairBrandFamilies.SearchNames(b).Skip(1)));
            terms = terms.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (terms.Count == 0 || terms.Count > 120 || terms.Any(t => t.Length > 128 || t.Any(char.IsControl)))
                throw new ArgumentException("Choose short explicit brand, company or product keywords for the live lookup.");
            return terms;
        }
        /// <summary>
        /// Case-insensitive substring test that treats null text as "". A null or empty term
        /// matches everything, because IndexOf("") returns 0.
        /// </summary>
        static bool Contains(string text, string term) { return (text ?? "").IndexOf(term ?? "", StringComparison.OrdinalIgnoreCase) >= 0; }

        /// <summary>
        /// One entry per distinct profile URL. Terms and Sources are parallel lists: Sources[k] is
        /// the result-page URL on which Terms[k] first returned this company, and the claim
        /// evidence below looks up that index. Locations gathers the distinct hall/stand/section
        /// rows seen on any page.
        /// </summary>
        sealed class ChinaCandidate
        {
            public string ProfileUrl = "", Name = "", ProfileNote = "";
            public readonly List<FairExhibitor> Locations = new List<FairExhibitor>();
            public readonly List<string> Terms = new List<string>(), Sources = new List<string>();
            public ProfileData Detail;
        }
        /// <summary>
        /// Runs in two phases. Phase one collects candidates from the result pages of each term.
        /// Phase two walks the candidates in discovery order, reading each profile while time and
        /// limits allow, then filters and publishes its rows immediately. The shared stopped flag
        /// ends all further profile reads but still lets the remaining candidates be published from
        /// listing data.
        /// </summary>
        static List<FairExhibitor> ChinaSearch(FairLiveContext context, FairSearchQuery query, FairEdition edition)
        {
            var terms = Terms(query);
            var results = new List<FairExhibitor>();
            context.Status("bauma CHINA 2026: every official result page for each searched name (brands bring the other names of their engine family, e.g. DCEC with Dongfeng Cummins and Cummins), then the company profiles one per second while time allows. Supplier types are read from each company's own profile text; no authorization is inferred. SNIEC and SWEECC locations remain separate.");
            if (terms.Count > MaxTerms) context.Limit("Only the first " + MaxTerms.ToString(IC) + " search names are used at this source.");

            context.Report("bauma CHINA: checking the official robots rules…");
            string robots = context.Fetch(ChinaRobots);
            // A robots file over 64 KiB, or one that disallows the directory path, stops the
            // lookup before any search page is requested.
            if (robots.Length > 65536 || !FairLiveEima.RobotsAllows(robots, "/en/exhibitions"))
            {
                context.Block("The official bauma CHINA robots rules restrict this public lookup.");
                throw new FairLiveAccessException("bauma CHINA robots rules do not allow the lookup. No search, profile or alternative route was requested.");
            }

            var candidates = new List<ChinaCandidate>();
            var byUrl = new Dictionary<string, ChinaCandidate>(StringComparer.Ordinal);
            // Counts every result page read, across all terms, for the closing status line.
            int listPages = 0;
            var stopped = false;
            var full = false;
            foreach (string term in terms.Take(MaxTerms))
            {
                // Set once the company cap is hit; the remaining terms are skipped.
                if (full) break;
                string url = "https://community.b-china.cn/en/exhibitions?keyword=" + Uri.EscapeDataString(term);
                try
                {
                    for (int page = 1; url != null; page++)
                    {
                        context.ThrowIfStopped();
                        // Each page URL is rechecked against robots, so a rule that covers only
                        // later pages still stops paging for that term.
                        if (!FairLiveEima.RobotsAllows(robots, new Uri(url).PathAndQuery)) { context.Status("The official robots rules restrict further result pages for “" + term + "”."); break; }
                        context.Report("bauma CHINA: reading the official results for “" + term + "”, page " + page.ToString(IC) + "…");
                        string html = PublicPage(context, url);
                        listPages++;
                        foreach (FairExhibitor row in ReadChinaListing(html, edition, url))
                        {
                            ChinaCandidate candidate;
                            // A company returned by several terms or pages becomes one candidate.
                            // Later sightings only add their term and their locations.
                            if (!byUrl.TryGetValue(row.ProfileUrl, out candidate))
                            {
                                // With MaxRows 450 the cap is reached when 225 candidates exist,
                                // which leaves room for roughly two locations per company.
                                if (candidates.Count * 2 >= MaxRows) { context.Limit("bauma CHINA reached its company limit; later results are not included."); url = null; full = true; break; }
                                candidate = new ChinaCandidate { ProfileUrl = row.ProfileUrl, Name = row.Name };
                                byUrl.Add(row.ProfileUrl, candidate); candidates.Add(candidate);
                            }
                            // Records only the first page on which each term returned the company,
                            // keeping Terms and Sources aligned.
                            if (!candidate.Terms.Contains(term, StringComparer.OrdinalIgnoreCase)) { candidate.Terms.Add(term); candidate.Sources.Add(url); }
                            if (!candidate.Locations.Any(r => r.Hall == row.Hall && r.Stand == row.Stand && r.Section == row.Section)) candidate.Locations.Add(row);
                        }
                        // Set to null by the company-cap break above, which also ends this term's
                        // paging.
                        if (url == null) break;
                        string next = ChinaNextPage(html, term, page, url);
                        // The eighth page is the last one read. A next link found on it is dropped
                        // with a limit message.
                        if (next != null && page >= MaxPagesPerTerm) { context.Limit("bauma CHINA: only the first " + MaxPagesPerTerm.ToString(IC) + " result pages for “" + term + "” were read."); next = null; }
                        url = next;
                    }
                }
                catch (OperationCanceledException) { stopped = true; context.Status("Lookup cancelled; the companies already listed are shown."); break; }
                catch (FairLiveAccessException) { if (candidates.Count == 0) throw; context.Block("Official access was restricted; the companies already listed are shown."); stopped = true; break; }
                catch (FairLiveLimitException limit) { if (candidates.Count == 0) throw; context.Limit(limit.Message); stopped = true; break; }
                catch (Exception exception)
                { context.Fail("The official results for “" + term + "” could not be fully read: " + exception.Message + " Companies already listed are kept."); }
            }

            // unreadableInRow resets on each successful profile and stops reading after three
            // consecutive unreadable ones. networkFailures is never reset, so three load failures
            // anywhere stop reading.
            int opened = 0, unreadable = 0, networkFailures = 0, unreadableInRow = 0;
            // Reads one candidate's profile into candidate.Detail, or leaves a ProfileNote
            // explaining why not. Any stop condition sets stopped, and the calling loop then skips
            // this lambda for all later candidates.
            Action<int, ChinaCandidate> readProfile = (i, candidate) =>
            {
                // The time cut-off keeps ProfileReserveMs in hand: with a 120000 ms limit, no
                // profile is started after 75000 ms. The count candidates.Count - i includes the
                // current one; for example, 30 candidates cut off at i = 20 reports 10 unopened.
                if (opened >= MaxProfiles || context.ElapsedMilliseconds >= context.LimitMilliseconds - ProfileReserveMs)
                { context.Limit("bauma CHINA: " + (candidates.Count - i).ToString(IC) + " company profiles were not opened within the lookup time; those companies are listed from the official search only."); stopped = true; return; }
                try
                {
                    context.ThrowIfStopped();
                    var uri = new Uri(candidate.ProfileUrl);
                    if (!FairLiveEima.RobotsAllows(robots, uri.PathAndQuery)) { candidate.ProfileNote = "The official robots rules restrict this profile."; return; }
                    // The context may refuse a profile URL; that is treated as a stop for all
                    // remaining profiles.
                    if (!context.ReserveProfile(candidate.ProfileUrl)) { stopped = true; return; }
                    context.Report("bauma CHINA: " + candidates.Count.ToString(IC) + " companies found; reading company profile " + (opened + 1).ToString(IC) + "…");
                    opened++;
                    ProfileData detail = null;
                    try { detail = ReadChinaProfile(PublicPage(context, candidate.ProfileUrl), edition); }
                    catch (FormatException exception) { unreadable++; candidate.ProfileNote = "The official profile could not be read (" + exception.Message + ")."; }
                    // detail is non-null here, because a FormatException sets ProfileNote and any
                    // other exception goes to the outer catch.
                    if (candidate.ProfileNote.Length == 0 && !string.Equals(detail.Name, candidate.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        unreadable++; candidate.ProfileNote = "The official profile shows a different company name.";
                    }
                    if (candidate.ProfileNote.Length > 0)
                    {
                        // The official search listing is already verified; a profile that will not load
                        // simply leaves the company unchecked while the source is demonstrably reachable.
                        if (++unreadableInRow >= 3)
                        { context.Fail("bauma CHINA company profiles could not be read (the page layout may have changed); the companies already listed are shown from the official search."); stopped = true; }
                        return;
                    }
                    // Only a successfully matched profile resets the consecutive-unreadable count
                    // and sets Detail.
                    unreadableInRow = 0;
                    candidate.Detail = detail;
                }
                catch (OperationCanceledException) { context.Status("Lookup cancelled; the companies already listed are shown."); stopped = true; }
                catch (FairLiveAccessException) { context.Block("Official access was restricted; the companies already listed are shown."); stopped = true; }
                catch (FairLiveLimitException limit) { context.Limit(limit.Message); stopped = true; }
                catch (Exception exception)
                { candidate.ProfileNote = "The official profile did not load (" + exception.Message + ")."; if (++networkFailures >= 3) { context.Fail("bauma CHINA profiles stopped loading; the companies already listed are shown."); stopped = true; } }
            };
            // Brands as the user typed them, trimmed and de-duplicated ignoring case. Each one
            // that is kept needs its own evidence below.
            var requested = (query.Brands ?? new List<string>()).Where(b => !string.IsNullOrWhiteSpace(b)).Select(b => b.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // One timestamp shared by all supplier-role evidence from this run; listing rows carry
            // their own parse times.
            string readAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", IC);
            int unavailable = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                ChinaCandidate candidate = candidates[i];
                // Profiles are read inside the publishing loop, so each company is published as
                // soon as its profile has been handled.
                if (!stopped) readProfile(i, candidate);
                ProfileData detail = candidate.Detail;
                var searchable = detail == null ? "" : detail.Name + " " + detail.AllLabels + " " + detail.Description;
                // A company whose profile was read is dropped unless some search term that
                // returned it appears in its profile name, labels or description. Companies
                // without a profile are kept unchecked.
                if (detail != null && !candidate.Terms.Any(t => Contains(searchable, t))) continue;
                var claims = new List<FairBrandClaim>();
                foreach (string brand in requested)
                {
                    var names = FairBrandFamilies.SearchNames(brand);
                    // A mention of any of the brand's family names counts for that brand.
                    if (detail != null)
                    {
                        // With a profile, the first family name mentioned anywhere in the
                        // searchable profile text becomes the evidence, and its excerpt is quoted.
                        string mention = names.FirstOrDefault(n => BrandMention(searchable, n));
                        if (mention == null) continue;
                        string note = FairBrandFamilies.Reason(brand, mention);
                        claims.Add(new FairBrandClaim
                        {
                            Brand = brand, Relation = "possible", EvidenceUrl = candidate.ProfileUrl,
                            EvidenceText = "The official company profile or its displayed products mention “" + mention + "”. "
                                           + (note.Length > 0 ? note + " " : "") + "Authorization is unverified. " + Excerpt(searchable, mention),
                            VerifiedUtc = ""
                        });
                        continue;
                    }
                    // The official profile could not be read; the search result itself is still a real
                    // entry of this name on the company's exhibiting page, so the claim stays and the
                    // unchecked profile is stated.
                    string term = candidate.Terms.FirstOrDefault(t => names.Contains(t, StringComparer.OrdinalIgnoreCase));
                    if (term == null) continue;
                    string why = FairBrandFamilies.Reason(brand, term);
                    claims.Add(new FairBrandClaim
                    {
                        Brand = brand, Relation = "possible", EvidenceUrl = candidate.Sources[candidate.Terms.FindIndex(t => string.Equals(t, term, StringComparison.OrdinalIgnoreCase))],
                        EvidenceText = "Returned by the official bauma CHINA search for “" + term + "”. " + (why.Length > 0 ? why + " " : "")
                                      + (candidate.ProfileNote.Length > 0 ? "The company profile was not used (" + candidate.ProfileNote.TrimEnd('.') + ")" : "The company profile was not opened") + ", so the mention and the supplier type are unchecked. Open the official profile.",
                        VerifiedUtc = ""
                    });
                }
                // When brands were requested, a company with no claim for any of them is not
                // published, even if a Text term returned it.
                if (requested.Count > 0 && claims.Count == 0) continue;
                // Supplier roles come only from profile text; a company without a profile gets
                // none.
                var rows = detail == null ? new List<FairSupplierRoleEvidence>() : FairProducts.ProfileRoles(detail.Description, detail.Name, candidate.ProfileUrl, readAt);
                if (detail == null) unavailable++;
                foreach (FairExhibitor row in candidate.Locations)
                {
                    // Returning here also skips the closing status summary below.
                    if (results.Count >= MaxRows) { context.Limit("The source reached its " + MaxRows.ToString(IC) + "-location limit."); return results; }
                    if (detail != null)
                    {
                        row.Categories = detail.Categories;
                        row.Description = Bounded(detail.Description, 4000);
                        // When the user's Text appears in the description, an excerpt is appended:
                        // the categories are cut to 1000 characters first, and the whole value to
                        // 1500.
                        if (!string.IsNullOrWhiteSpace(query.Text) && Contains(detail.Description, query.Text.Trim()))
                            row.Categories = Bounded(Bounded(row.Categories, 1000) + " | Profile excerpt: " + Excerpt(detail.Description, query.Text.Trim()), 1500);
                    }
                    else
                    {
                        row.Categories = "";
                        // Without a profile, the description lists the search names that returned
                        // the company, giving the user the only evidence available.
                        row.Description = string.Join("; ", candidate.Terms.ToArray());
                    }
                    // Claims and roles are copied for each row, so rows for separate locations of
                    // one company do not share evidence objects.
                    row.Brands = claims.Select(c => new FairBrandClaim { Brand = c.Brand, Relation = c.Relation, EvidenceUrl = c.EvidenceUrl, EvidenceText = c.EvidenceText, VerifiedUtc = c.VerifiedUtc }).ToList();
                    row.SupplierRoles = rows.Select(r => new FairSupplierRoleEvidence { Role = r.Role, Scope = r.Scope, EvidenceUrl = r.EvidenceUrl, EvidenceText = r.EvidenceText, VerifiedUtc = r.VerifiedUtc }).ToList();
                    results.Add(row);
                    context.Publish(row);
                }
            }
            context.Status("bauma CHINA: " + candidates.Count.ToString(IC) + " companies on " + listPages.ToString(IC) + " official result pages; " + opened.ToString(IC) + " profiles opened" + (unreadable > 0 ? " (" + unreadable.ToString(IC) + " could not be read)" : "") + (unavailable > 0 ? "; " + unavailable.ToString(IC) + " results come from the official search only (profile not opened)." : "."));
            return results;
        }

        /// <summary>Next pagination page URL of an official search result, or null.</summary>
        internal static string ChinaNextPage(string html, string term, int page, string currentUrl)
        {
            Uri current;
            if (!Uri.TryCreate(currentUrl, UriKind.Absolute, out current)) return null;
            var pagination = Find(Parse(html), n => n.Tag == "ul" && HasClass(n, "pagination")).FirstOrDefault();
            if (pagination == null) return null;
            foreach (var a in Find(pagination, n => n.Tag == "a" && Attr(n, "href").Length > 0))
            {
                Uri target;
                if (!Uri.TryCreate(current, Attr(a, "href"), out target) || !AllowsRequest(target)) continue;
                var match = Regex.Match(target.Query, "^\\?ctype=0&keyword=([^&;#]+)&hall=0&page=([0-9]+)$", RegexOptions.CultureInvariant);
                if (match.Success && match.Groups[2].Value == (page + 1).ToString(IC) && string.Equals(Keyword(match.Groups[1].Value), term, StringComparison.OrdinalIgnoreCase))
                    return target.AbsoluteUri;
            }
            return null;
        }
        /// <summary>
        /// Plain truncation to the first limit characters, with no marker added.
        /// </summary>
        static string Bounded(string text, int limit) { return text.Length <= limit ? text : text.Substring(0, limit); }

        /// <summary>
        /// Word-boundary mention through the general brand matcher for most names. For DEUTZ, a
        /// whole-word DEUTZ counts unless it merely starts the different name "DEUTZ-FAHR".
        /// </summary>
        internal static bool BrandMention(string text, string brand)
        {
            // Every brand except the one special key uses the general matcher.
            if (FairStore.BrandKey(brand) != "DEUTZ") return FairLiveEima.MatchesBrand(text, brand);
            string normalized = (text ?? "").Normalize(NormalizationForm.FormKC).ToUpperInvariant();
            // Runs of anything other than letters and digits become single spaces and the string
            // is padded at both ends, so "A-B" turns into " A B " and whole words can be matched
            // between spaces.
            string words = " " + Regex.Replace(normalized, @"[^\p{L}\p{Nd}]+", " ").Trim() + " ";
            // A whole-word DEUTZ that does not merely start the different company name "DEUTZ-FAHR".
            return Regex.IsMatch(words, " DEUTZ (?!FAHR )", RegexOptions.CultureInvariant);
        }
        /// <summary>
        /// Every result and profile fetch goes through here. A human-verification page ends the
        /// whole lookup with an access exception instead of being parsed as content.
        /// </summary>
        static string PublicPage(FairLiveContext context, string url)
        {
            string html = context.Fetch(url);
            if (FairLiveBauma.IsHumanVerification(html))
            {
                context.Block("The official source requires human verification. This lookup stopped without solving a challenge or trying another route.");
                throw new FairLiveAccessException("The official directory requires interactive human verification. Open its browser link.");
            }
            return html;
        }
        /// <summary>
        /// Returns up to 220 characters starting 70 before the first case-insensitive match, with a
        /// leading ellipsis when cut. For example, a match at index 100 gives "…" followed by
        /// characters 30 to 249. No match gives "".
        /// </summary>
        static string Excerpt(string text, string term)
        {
            int i = (text ?? "").IndexOf(term ?? "", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return "";
            int start = Math.Max(0, i - 70);
            return (start > 0 ? "…" : "") + Bounded(text.Substring(start), 220);
        }

        /// <summary>
        /// Listing and profile parsing both refuse any edition other than the single catalog entry
        /// this parser was written for, by its exact Id, fair name, year and both dates.
        /// </summary>
        static void ChinaEdition(FairEdition edition)
        {
            if (edition == null || edition.Id != "bauma-china-2026" || edition.Fair != "bauma CHINA"
                || edition.Year != 2026 || edition.StartDate != "2026-11-23" || edition.EndDate != "2026-11-27")
                throw new FormatException("Only the exact reviewed overall bauma CHINA 2026 edition (23–27 November, two venues) is supported.");
        }
        /// <summary>
        /// The page title must still name the expected directory edition. Otherwise a
        /// FormatException marks the page as unusable, which makes a listing term fail or a profile
        /// count as unreadable.
        /// </summary>
        static void ChinaPage(Node doc, FairEdition edition)
        {
            ChinaEdition(edition);
            string title = Text(Find(doc, n => n.Tag == "title").FirstOrDefault());
            if (!Contains(title, "Official bauma CHINA 2026 Exhibitor Directory")) throw new FormatException("The official page no longer confirms its 2026 exhibitor-directory edition.");
        }
        /// <summary>
        /// Turns one result page into one row per company and location. Up to 24 cards are read; a
        /// single card with a missing name or a non-profile link rejects the whole page. Without
        /// the card list, the page counts as empty only when it shows the "No results available"
        /// marker; otherwise the layout is treated as changed.
        /// </summary>
        internal static List<FairExhibitor> ReadChinaListing(string html, FairEdition edition, string sourceUrl)
        {
            Uri source;
            // The source URL must itself be an approved directory search URL, because profile
            // links are resolved against it.
            if (!Uri.TryCreate(sourceUrl, UriKind.Absolute, out source) || !AllowsRequest(source) || source.AbsolutePath != "/en/exhibitions") throw new FormatException("The listing requires its original approved keyword-search URL.");
            Node doc = Parse(html);
            ChinaPage(doc, edition);
            Node online = Find(doc, n => Attr(n, "id") == "onlineCard" && HasClass(n, "online-list")).FirstOrDefault();
            if (online == null && Find(doc, n => HasClass(n, "online-main")).Any(main => Find(main, n => HasClass(n, "nodedata")).Any(n => Text(n) == "No results available"))) return new List<FairExhibitor>();
            if (online == null) throw new FormatException("The official first-page exhibitor-card layout changed.");
            var results = new List<FairExhibitor>();
            foreach (Node card in online.Children.Where(n => n.Tag == "div" && HasClass(n, "item")).Take(24))
            {
                Node text = Find(card, n => HasClass(n, "txtbox")).FirstOrDefault();
                Node link = Find(text, n => n.Tag == "a" && Attr(n, "href").Length > 0).FirstOrDefault();
                string name = Text(Find(link, n => n.Tag == "h3").FirstOrDefault());
                Uri profile;
                if (name.Length == 0 || !Uri.TryCreate(source, Attr(link, "href"), out profile) || !AllowsProfile(profile)) throw new FormatException("An exhibitor card has an invalid official name/profile route.");
                // The "Country/Region:" prefix is removed, and only what follows it is kept.
                string country = Text(Find(link, n => n.Tag == "span" && Text(n).StartsWith("Country/Region:", StringComparison.OrdinalIgnoreCase)).FirstOrDefault());
                if (country.Length > 0) country = country.Substring("Country/Region:".Length).Trim();
                List<Node> locations = Find(link, n => n.Tag == "span" && HasClass(n, "p") && HasClass(n, "luenone")).ToList();
                // A card without location spans still yields one row, through an empty placeholder
                // node.
                if (locations.Count == 0) locations.Add(new Node());
                foreach (Node location in locations.Take(4))
                {
                    string hallText = Text(Find(location, n => HasClass(n, "booth-tag")).FirstOrDefault());
                    string stand = Text(Find(location, n => HasClass(n, "mobile-two")).FirstOrDefault());
                    // Section keeps the raw hall label and stand text joined with " | ", so that
                    // the row can still be traced when the pattern below does not match.
                    var row = new FairExhibitor { EditionId = edition.Id, SourceId = profile.Segments.Last(), Name = Bounded(name, 300), Country = Bounded(country, 150), ProfileUrl = profile.AbsoluteUri, SourceUrl = source.AbsoluteUri, VerifiedUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", IC), Attendance = "listed", Section = Bounded(hallText + (stand.Length == 0 ? "" : " | " + stand), 500) };
                    // Splits a stand text such as "Hall E2.410" into Hall "E2" and Stand "410".
                    // Other shapes leave Hall and Stand unset.
                    Match hall = Regex.Match(stand, "^Hall\\s+([A-Za-z][0-9]{1,2})\\.([0-9][A-Za-z0-9/., -]{0,150})$", RegexOptions.CultureInvariant);
                    if (hall.Success) { row.Hall = hall.Groups[1].Value; row.Stand = hall.Groups[2].Value.Trim(); }
                    results.Add(row);
                }
            }
            return results;
        }
        /// <summary>
        /// A profile needs a non-empty company name; the introduction may be missing, which gives
        /// an empty description. Labels are de-duplicated in page order and capped at 400.
        /// Categories keeps the first 16 of them, while AllLabels keeps all of them for the term
        /// and brand searches.
        /// </summary>
        static ProfileData ReadChinaProfile(string html, FairEdition edition)
        {
            Node doc = Parse(html);
            ChinaPage(doc, edition);
            string name = Text(Find(doc, n => HasClass(n, "companyname")).FirstOrDefault());
            Node intro = Find(doc, n => HasClass(n, "js-introduction")).FirstOrDefault();
            if (name.Length == 0) throw new FormatException("The official company-profile layout changed or requires interactive access.");
            var labels = Find(doc, n => (n.Tag == "ul" && HasClass(n, "tags")) || HasClass(n, "item-tit")).Select(Text).Where(t => t.Length > 0).Distinct().Take(400).ToList();
            return new ProfileData { Name = name, Description = Bounded(Text(intro), 16000), Categories = Bounded(string.Join(" | ", labels.Take(16).ToArray()), 1500), AllLabels = Bounded(string.Join(" | ", labels.ToArray()), 40000) };
        }

        sealed class ProfileData { public string Name = "", Description = "", Categories = "", AllLabels = ""; }

        /// <summary>
        /// Minimal parse-tree node. Text runs use the tag "#text" with the content in Value, and
        /// attribute names are matched ignoring case.
        /// </summary>
        sealed class Node { public string Tag = "", Value = ""; public readonly Dictionary<string, string> Attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); public readonly List<Node> Children = new List<Node>(); }
        /// <summary>
        /// Returns "" for a null node or a missing attribute, so callers can chain lookups without
        /// null checks.
        /// </summary>
        static string Attr(Node n, string key) { string value; return n != null && n.Attrs.TryGetValue(key, out value) ? value : ""; }
        /// <summary>
        /// Splitting with a null separator splits on any whitespace, so multi-class attributes
        /// match on any single class.
        /// </summary>
        static bool HasClass(Node n, string value) { return Attr(n, "class").Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Contains(value, StringComparer.OrdinalIgnoreCase); }
        /// <summary>
        /// Lazy depth-first, pre-order search below root; root itself is never tested. A null root
        /// yields nothing, which lets callers chain Find on a possibly missing node.
        /// </summary>
        static IEnumerable<Node> Find(Node root, Func<Node, bool> predicate)
        {
            if (root == null) yield break;
            foreach (Node child in root.Children)
            {
                if (predicate(child)) yield return child;
                foreach (Node found in Find(child, predicate)) yield return found;
            }
        }
        /// <summary>
        /// Concatenates descendant text with a space after each element, HTML-decodes it, turns
        /// non-breaking spaces into spaces and collapses whitespace. A null node gives "".
        /// </summary>
        static string Text(Node node)
        {
            if (node == null) return "";
            var value = new StringBuilder(); Append(node, value);
            return Regex.Replace(WebUtility.HtmlDecode(value.ToString()).Replace('\u00A0', ' '), @"\s+", " ").Trim();
        }
        static void Append(Node node, StringBuilder value)
        {
            if (node.Tag == "#text") value.Append(node.Value);
            else { foreach (Node child in node.Children) Append(child, value); value.Append(' '); }
        }
        /// <summary>
        /// Tolerant single-pass tree builder bounded in input size (2 MiB of characters), loop
        /// steps, tag length and nesting depth. Malformed or oversized input throws
        /// FormatException, which the callers treat as an unreadable page.
        /// </summary>
        static Node Parse(string html)
        {
            if (html == null || html.Length > 2 * 1024 * 1024) throw new FormatException("The official page exceeds the bounded HTML parser size.");
            var root = new Node(); var stack = new List<Node> { root }; int i = 0, tags = 0;
            while (i < html.Length)
            {
                // Counts every loop step (text runs, comments and tags), not only elements.
                if (++tags > 50000) throw new FormatException("The official page exceeds the HTML element limit.");
                if (html[i] != '<') { int end = html.IndexOf('<', i); if (end < 0) end = html.Length; stack.Last().Children.Add(new Node { Tag = "#text", Value = html.Substring(i, end - i) }); i = end; continue; }
                if (string.CompareOrdinal(html, i, "<!--", 0, Math.Min(4, html.Length - i)) == 0)
                { int end = html.IndexOf("-->", i + 4, StringComparison.Ordinal); if (end < 0) throw new FormatException("Unclosed official HTML comment."); i = end + 3; continue; }
                int j = i + 1; char quote = '\0';
                // Scans to the closing '>' while ignoring any '>' inside quoted attribute values.
                for (; j < html.Length; j++) { char c = html[j]; if (quote != '\0') { if (c == quote) quote = '\0'; } else if (c == '\'' || c == '"') quote = c; else if (c == '>') break; }
                if (j >= html.Length || j - i > 16000) throw new FormatException("Invalid official HTML tag.");
                string raw = html.Substring(i + 1, j - i - 1); i = j + 1;
                Match end2 = Regex.Match(raw, @"^\s*(/?)\s*([A-Za-z][A-Za-z0-9:-]*)");
                // Declarations and processing instructions such as "<!DOCTYPE" have no tag name
                // after the '<' and are skipped.
                if (!end2.Success) continue;
                string tag = end2.Groups[2].Value.ToLowerInvariant();
                // A closing tag pops back to the nearest open element with that name. An unmatched
                // closing tag is ignored, and the root at index 0 is never popped.
                if (end2.Groups[1].Value.Length > 0) { for (int k = stack.Count - 1; k > 0; k--) if (stack[k].Tag == tag) { stack.RemoveRange(k, stack.Count - k); break; } continue; }
                // Script and style bodies are skipped up to their closing tag and produce no node.
                // The closing tag is then read on the next step and ignored as unmatched.
                if (tag == "script" || tag == "style") { int end = html.IndexOf("</" + tag, i, StringComparison.OrdinalIgnoreCase); if (end < 0) throw new FormatException("Unclosed official HTML script/style."); i = end; continue; }
                var node = new Node { Tag = tag };
                // Attribute values may be double-quoted, single-quoted or unquoted; each is
                // HTML-decoded, and a repeated name keeps its last value.
                foreach (Match attr in Regex.Matches(raw.Substring(end2.Length), @"([A-Za-z_:][A-Za-z0-9_:.-]*)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s/>]+))"))
                    node.Attrs[attr.Groups[1].Value] = WebUtility.HtmlDecode(attr.Groups[2].Success ? attr.Groups[2].Value : attr.Groups[3].Success ? attr.Groups[3].Value : attr.Groups[4].Value);
                stack.Last().Children.Add(node);
                // Self-closed and void elements are added as children but never opened, so the
                // elements that follow them stay siblings.
                if (!raw.TrimEnd().EndsWith("/", StringComparison.Ordinal) && !new[] { "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "param", "source", "track", "wbr" }.Contains(tag))
                { if (stack.Count >= 64) throw new FormatException("The official HTML nesting is too deep."); stack.Add(node); }
            }
            return root;
        }
    }
}
