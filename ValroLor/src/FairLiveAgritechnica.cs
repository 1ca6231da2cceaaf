/*
 * Runs a bounded brand or keyword lookup against one trade fair's public exhibitor search API and
 * turns the matches into FairExhibitor rows. Search first checks the edition, the query terms, the
 * robots rules and the landing page title. It then posts one small search per term. Each company's
 * profile link must pass AllowsProfile, and its hall and stand entries are expanded into rows.
 * Rows are collected in a list and also handed to the context through Publish, and a company seen
 * again under a later term only gains a brand claim. Failures inside the search loop are reported
 * to the context and end it, keeping the rows gathered so far.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor {
    // Official AGRITECHNICA 2025 public search for an explicitly identified past edition.
    public static class FairLiveAgritechnica {
        /// <summary>
        /// Invariant culture keeps number and timestamp formatting the same on every machine
        /// locale.
        /// </summary>
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        private const string Origin = "https://digital.agritechnica.com";
        private const string Api = Origin + "/api/v1/search/exhibitors";
        /// <summary>
        /// Results requested per term; also used to reject oversized responses and to detect
        /// partial results through the reported total.
        /// </summary>
        private const int PageSize = 3;
        /// <summary>
        /// Only this many distinct terms are queried; extra terms produce a Limit notice.
        /// </summary>
        private const int MaxTerms = 4;
        /// <summary>
        /// Cap on distinct companies, counted by profile URL in knownCompanies.
        /// </summary>
        private const int MaxCompanies = 12;
        /// <summary>
        /// Cap on rows across all companies; a company yields one row per stand.
        /// </summary>
        private const int MaxRows = 64;

        /// <summary>
        /// Accepts only absolute https URIs on the fair host at port 443, with no user info and no
        /// fragment; callers check the path and query.
        /// </summary>
        private static bool Official(Uri uri) {
            return uri != null && uri.IsAbsoluteUri && uri.Scheme == "https" &&
                   uri.DnsSafeHost == "digital.agritechnica.com" && uri.Port == 443 &&
                   uri.UserInfo.Length == 0 && uri.Fragment.Length == 0;
        }
        /// <summary>
        /// A profile is a lowercase slug of letters, digits and hyphens under /exhibitor/, with an
        /// optional trailing slash and no query: "/exhibitor/abc-12/" passes, "/exhibitor/ABC" does
        /// not.
        /// </summary>
        public static bool AllowsProfile(Uri uri) {
            return Official(uri) && uri.Query.Length == 0 &&
                   Regex.IsMatch(uri.AbsolutePath, @"^/exhibitor/[a-z0-9-]{1,256}/?$",
                       RegexOptions.CultureInvariant);
        }
        public static bool AllowsRequest(Uri uri) {
            if (!Official(uri)) return false;
            if (AllowsProfile(uri)) return true;
            // The marketplace page may carry only a single q parameter; "?q=a&b=1" fails because
            // the value pattern excludes '&'.
            if (uri.AbsolutePath == "/marketplace/exhibitors") {
                return uri.Query.Length == 0 || Regex.IsMatch(uri.Query, @"^\?q=[^&]{1,384}$",
                    RegexOptions.CultureInvariant);
            }
            return uri.Query.Length == 0 && (uri.AbsolutePath == "/" ||
                uri.AbsolutePath == "/robots.txt" || uri.AbsolutePath == "/api/v1/search/exhibitors");
        }

        /// <summary>
        /// Casts a parsed JSON node to an object dictionary, so a changed response shape stops the
        /// lookup instead of yielding empty rows.
        /// </summary>
        private static Dictionary<string, object> Object(object value, string name) {
            var d = value as Dictionary<string, object>;
            if (d == null) throw new FormatException("AGRITECHNICA returned an unexpected " + name +
                " structure.");
            return d;
        }
        /// <summary>
        /// A missing key yields null, which Text turns into "".
        /// </summary>
        private static object Node(Dictionary<string, object> row, string key) {
            object value; return row.TryGetValue(key, out value) ? value : null;
        }
        /// <summary>
        /// Null becomes "". A localized object resolves to its "en" entry, and only strings and
        /// integer or decimal values are accepted. The length and NUL checks run on the trimmed raw
        /// value before HTML decoding, so "&amp;amp;" becomes "&amp;".
        /// </summary>
        private static string Text(object value) {
            if (value == null) return "";
            var localized = value as Dictionary<string, object>;
            if (localized != null) return Text(Node(localized, "en"));
            if (!(value is string) && !(value is decimal) && !(value is int) && !(value is long))
                throw new FormatException("AGRITECHNICA returned a non-text exhibitor field.");
            string s = Convert.ToString(value, IC).Trim();
            if (s.Length > 16384 || s.IndexOf('\0') >= 0) throw new FormatException(
                "AGRITECHNICA returned an oversized or invalid exhibitor field.");
            return WebUtility.HtmlDecode(s);
        }
        private static string Get(Dictionary<string, object> row, string key) {
            return Text(Node(row, key));
        }
        /// <summary>
        /// A missing optional list becomes empty, but a value that is present and not a list throws
        /// even when optional.
        /// </summary>
        private static List<object> Array(object value, string name, bool optional) {
            if (value == null && optional) return new List<object>();
            var list = value as List<object>;
            if (list == null) throw new FormatException("AGRITECHNICA returned an unexpected " +
                name + " list.");
            return list;
        }
        private static string Json(string value) {
            var sb = new StringBuilder("\"");
            foreach (char c in value) {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", IC));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
        /// <summary>
        /// The url field may be an object with a pathname or plain text. A bare slug with no colon
        /// or leading slash gets /exhibitor/ prepended, so "abc" resolves to /exhibitor/abc on the
        /// origin. Anything failing AllowsProfile throws, including absolute URLs on other hosts.
        /// The returned URI is the company key used for deduplication and ReserveProfile.
        /// </summary>
        private static string Profile(object value) {
            var link = value as Dictionary<string, object>;
            string raw = link == null ? Text(value) : Get(link, "pathname");
            if (raw.Length == 0) throw new FormatException(
                "AGRITECHNICA did not supply this exhibitor's original profile link.");
            if (!raw.Contains(":") && !raw.StartsWith("/", StringComparison.Ordinal))
                raw = "/exhibitor/" + raw;
            Uri u;
            if (!Uri.TryCreate(new Uri(Origin), raw, out u) || !AllowsProfile(u)) {
                throw new FormatException("AGRITECHNICA supplied a profile outside the approved " +
                    "public directory.");
            }
            return u.AbsoluteUri;
        }
        /// <summary>
        /// Uppercases and NFKC-normalizes, collapses each run of non-letter, non-digit characters
        /// into one space, and pads both ends with a space. "Ab-cd  e" becomes " AB CD E ", so
        /// callers can test whole-word sequences with Contains.
        /// </summary>
        private static string Words(string text) {
            var sb = new StringBuilder(" ");
            bool previousSeparator = true;
            foreach (char c in text.ToUpperInvariant().Normalize(NormalizationForm.FormKC)) {
                if (char.IsLetterOrDigit(c)) { sb.Append(c); previousSeparator = false; }
                else if (!previousSeparator) { sb.Append(' '); previousSeparator = true; }
            }
            return (previousSeparator ? sb : sb.Append(' ')).ToString();
        }
        /// <summary>
        /// Applies only when the term's brand key equals the one key checked here. It then skips
        /// names that contain that key followed by the second word below, unless
        /// FairLiveEima.MatchesBrand still accepts the name for the key.
        /// </summary>
        private static bool WrongDeutzBrand(string name, string term) {
            if (FairStore.BrandKey(term) != "DEUTZ") return false;
            return Words(name).Contains(" DEUTZ FAHR ") && !FairLiveEima.MatchesBrand(name, "DEUTZ");
        }
        /// <summary>
        /// Every claim is recorded as "possible" with the search URL as evidence, and VerifiedUtc
        /// stays empty.
        /// </summary>
        private static FairBrandClaim Claim(string brand, string searchUrl) {
            return new FairBrandClaim {
                Brand = brand,
                Relation = "possible",
                EvidenceUrl = searchUrl,
                EvidenceText = "The official AGRITECHNICA search returned this company for the " +
                    "selected brand query. This is a possible match, not proof of a " +
                    "manufacturer or authorized-distributor relationship.",
                VerifiedUtc = ""
            };
        }
        /// <summary>
        /// Builds one row for one location and stamps it with the current UTC time. A missing
        /// company name throws, which the generic catch in Search turns into a Fail and ends the
        /// lookup. A brand claim is attached only when brand is non-empty, which happens only in
        /// brand searches.
        /// </summary>
        private static FairExhibitor Row(FairEdition edition, Dictionary<string, object> item,
                string profile, string searchUrl, string categories, string hall, string stand,
                string section, string brand) {
            var exhibitor = new FairExhibitor {
                EditionId = edition.Id,
                SourceId = Get(item, "id"),
                Name = Get(item, "name"),
                Country = Get(item, "country"),
                Categories = categories,
                Hall = hall,
                Stand = stand,
                Section = section,
                ProfileUrl = profile,
                SourceUrl = searchUrl,
                Attendance = "listed",
                VerifiedUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", IC)
            };
            if (exhibitor.Name.Length == 0) throw new FormatException(
                "AGRITECHNICA returned an exhibitor without a company name.");
            if (brand.Length > 0) exhibitor.Brands.Add(Claim(brand, searchUrl));
            return exhibitor;
        }

        public static List<FairExhibitor> Search(FairLiveContext context, FairSearchQuery query,
                FairEdition edition) {
            if (context == null || query == null || edition == null) throw new ArgumentNullException(
                "context, query and edition are required");
            // The year test runs before the identity test, so a 2027 edition gets the
            // not_published reason rather than unsupported.
            if (edition.Year == 2027) {
                throw new FairLiveUnavailableException("not_published",
                    "AGRITECHNICA 2027's exhibitor directory is announced for May 2027. The " +
                    "published 2025 archive cannot confirm 2027 attendance.");
            }
            // Every identity field must match exactly; any other edition is refused as
            // unsupported.
            if (edition.Id != "agritechnica-2025" || edition.Fair != "AGRITECHNICA" ||
                    edition.Year != 2025 || edition.StartDate != "2025-11-09" ||
                    edition.EndDate != "2025-11-15") {
                throw new FairLiveUnavailableException("unsupported",
                    "Only the explicitly identified historical AGRITECHNICA 2025 directory " +
                    "has a verified search connector.");
            }
            // yyyy-MM-dd strings sort in date order, so an ordinal comparison finds an end date
            // before today's local date.
            if (query.UpcomingOnly && string.CompareOrdinal(edition.EndDate,
                    DateTime.Today.ToString("yyyy-MM-dd", IC)) < 0) {
                throw new FairLiveUnavailableException("historical",
                    "AGRITECHNICA 2025 is a historical edition. Disable upcoming-only search to " +
                    "consult its past exhibitors.");
            }
            // Trims the terms, drops null and blank ones, and keeps the first spelling for each
            // BrandKey.
            var brands = (query.Brands ?? new List<string>()).Select(b => b == null ? ""
                : b.Trim()).Where(b => b.Length > 0).GroupBy(FairStore.BrandKey, StringComparer.Ordinal)
                .Select(g => g.First()).ToList();
            // Without selected brands, the free text becomes the only term, with no brand claims
            // and no brand filter.
            bool brandSearch = brands.Count > 0;
            if (!brandSearch && !String.IsNullOrWhiteSpace(query.Text)) {
                brands.Add(query.Text.Trim());
            }
            // Every term is length-checked, including those beyond MaxTerms that will not be
            // queried.
            if (brands.Count == 0 || brands.Any(t => t.Length > 128)) {
                throw new ArgumentException("Choose a short brand or company keyword before " +
                    "querying AGRITECHNICA.");
            }
            if (brands.Count > MaxTerms) context.Limit("AGRITECHNICA query terms are limited to " +
                "four; additional selected brands were not queried.");
            context.Status("AGRITECHNICA 2025 is historical. This connector consults only the " +
                "first three official search matches per term, at most twelve companies, with " +
                "no directory archive or floor-plan enrichment.");

            // The robots and landing fetches sit outside the try block, so their exceptions reach
            // the caller instead of being reported through Fail.
            context.ThrowIfStopped();
            string robots = context.Fetch(Origin + "/robots.txt");
            // A robots file over 64 KiB counts as not permitting, and both the API path and the
            // root must be allowed.
            if (robots.Length > 65536 || !FairLiveEima.RobotsAllows(robots, "/api/v1/search/exhibitors") ||
                    !FairLiveEima.RobotsAllows(robots, "/")) {
                context.Block("AGRITECHNICA robots rules do not permit this bounded public search.");
                throw new FairLiveAccessException("AGRITECHNICA robots rules do not permit this " +
                    "public search.");
            }
            string landing = context.Fetch(Origin + "/");
            // The landing page title must name the expected edition; otherwise results could
            // describe a different edition.
            if (!Regex.IsMatch(landing, @"<title[^>]*>\s*AGRITECHNICA\s+2025\s*</title>",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) {
                throw new FairLiveUnavailableException("not_published",
                    "The official AGRITECHNICA landing page no longer identifies the expected 2025 " +
                    "edition. Its current directory needs review before showing attendance.");
            }

            // Maps each profile URL to the rows created for that company, so later terms can add
            // claims to existing rows.
            var all = new List<FairExhibitor>();
            var knownCompanies = new Dictionary<string, List<FairExhibitor>>(StringComparer.Ordinal);
            try {
                foreach (string term in brands.Take(MaxTerms)) {
                    context.ThrowIfStopped();
                    // The marketplace URL is stored as evidence and has the single q shape that
                    // AllowsRequest accepts.
                    string searchUrl = Origin + "/marketplace/exhibitors?q=" +
                        Uri.EscapeDataString(term);
                    // Requests page 1 only, with the term embedded through Json.
                    string body = "{\"page\":1,\"limit\":" + PageSize + ",\"q\":" + Json(term) +
                        ",\"full\":true}";
                    var response = Object(FairSources.ParseJson(context.PostJson(Api, body)),
                        "search response");
                    // The code may arrive as a number or a string; Text turns 200 into "200"
                    // either way.
                    string code = Get(response, "code");
                    // Block records the restriction; the catch below swallows the access exception
                    // and keeps earlier rows.
                    if (code == "401" || code == "403" || code == "429") {
                        context.Block("AGRITECHNICA restricted the public query. No " +
                            "authentication or alternative route was attempted.");
                        throw new FairLiveAccessException("AGRITECHNICA restricted this public query.");
                    }
                    // Any other code reaches the generic catch and is reported through Fail.
                    if (code != "200") throw new InvalidOperationException("AGRITECHNICA did not " +
                        "return a successful public search response.");
                    var data = Object(Node(response, "data"), "search data");
                    var list = Array(Node(data, "list"), "exhibitors", false);
                    if (list.Count > PageSize) throw new FormatException("AGRITECHNICA returned " +
                        "more companies than requested; the response was not used as a directory " +
                        "download.");
                    int total;
                    // A missing or non-numeric total produces no partial-result notice.
                    if (Int32.TryParse(Get(data, "total"), NumberStyles.Integer, IC, out total) &&
                            total > PageSize) {
                        context.Limit("Additional AGRITECHNICA search matches were not requested; " +
                            "this result is deliberately partial.");
                    }
                    foreach (var entry in list) {
                        var item = Object(entry, "exhibitor");
                        string name = Get(item, "name");
                        // The name filter runs only in brand searches.
                        if (brandSearch && WrongDeutzBrand(name, term)) continue;
                        string profile = Profile(Node(item, "url"));
                        List<FairExhibitor> sameCompany;
                        // For a company already seen, each of its rows without a claim of the same
                        // brand key gains one for this term and is published again. The rows are
                        // already in all, so they are not added twice.
                        if (knownCompanies.TryGetValue(profile, out sameCompany)) {
                            if (brandSearch) {
                                foreach (var existing in sameCompany) {
                                    if (!existing.Brands.Any(c => FairStore.BrandKey(c.Brand) ==
                                            FairStore.BrandKey(term))) {
                                        existing.Brands.Add(Claim(term, searchUrl));
                                        context.Publish(existing);
                                    }
                                }
                            }
                            continue;
                        }
                        // Either budget ends the whole search at once, skipping the remaining
                        // entries and terms.
                        if (knownCompanies.Count >= MaxCompanies || !context.ReserveProfile(profile)) {
                            context.Limit("The AGRITECHNICA company budget was reached; remaining " +
                                "matches were not processed.");
                            return all;
                        }
                        // Categories are objects with a name or plain text. Empty names are
                        // dropped, duplicates are removed in first-seen order, and the rest are
                        // joined with "; ".
                        string categories = String.Join("; ", Array(Node(item, "categories"),
                            "product categories", true).Select(c => c is Dictionary<string, object>
                            ? Get((Dictionary<string, object>)c, "name") : Text(c))
                            .Where(c => c.Length > 0).Distinct().ToArray());
                        var companyRows = new List<FairExhibitor>();
                        foreach (var placeEntry in Array(Node(item, "stands"), "hall locations",
                                true)) {
                            context.ThrowIfStopped();
                            var place = Object(placeEntry, "hall location");
                            string hall = Get(place, "hall");
                            var stands = Array(Node(place, "stands"), "stands within one hall",
                                true);
                            // A hall without stands still yields one row with an empty stand and
                            // the hall's section.
                            if (stands.Count == 0) {
                                companyRows.Add(Row(edition, item, profile, searchUrl, categories,
                                    hall, "", Get(place, "section"), brandSearch ? term : ""));
                                // Once this company's rows plus the collected rows pass MaxRows,
                                // only enough rows to reach MaxRows exactly are added: with 62
                                // collected and 3 pending, 2 are added.
                                if (companyRows.Count + all.Count > MaxRows) {
                                    all.AddRange(companyRows.Take(MaxRows - all.Count));
                                    context.Limit("AGRITECHNICA location limit reached; the first " +
                                        "validated source locations are shown and additional " +
                                        "locations were not expanded.");
                                    return all;
                                }
                            }
                            foreach (var standEntry in stands) {
                                var stand = Object(standEntry, "stand location");
                                string section = Get(stand, "section");
                                // A stand without its own section inherits the hall's section.
                                if (section.Length == 0) section = Get(place, "section");
                                companyRows.Add(Row(edition, item, profile, searchUrl, categories,
                                    hall, Get(stand, "name"), section, brandSearch ? term : ""));
                                if (companyRows.Count + all.Count > MaxRows) {
                                    all.AddRange(companyRows.Take(MaxRows - all.Count));
                                    context.Limit("AGRITECHNICA location limit reached; the first " +
                                        "validated source locations are shown and additional " +
                                        "locations were not expanded.");
                                    return all;
                                }
                            }
                        }
                        // A company with no locations still yields one row with empty hall, stand
                        // and section.
                        if (companyRows.Count == 0) companyRows.Add(Row(edition, item, profile,
                            searchUrl, categories, "", "", "", brandSearch ? term : ""));
                        // The company is registered before publishing, so a later term finds it in
                        // knownCompanies.
                        knownCompanies.Add(profile, companyRows);
                        all.AddRange(companyRows);
                        foreach (var exhibitor in companyRows) context.Publish(exhibitor);
                    }
                }
            } catch (OperationCanceledException) {
                // Cancellation keeps the rows collected so far and returns them below.
                context.Status("AGRITECHNICA lookup cancelled; only completed source results are shown.");
            } catch (FairLiveAccessException) {
                // The blocked status has already been written.
            } catch (FairLiveLimitException limit) {
                // A limit raised by the context becomes a Limit notice instead of a failure.
                context.Limit(limit.Message);
            } catch (Exception ex) {
                // The message states that an unavailable source is different from finding no
                // match.
                context.Fail("AGRITECHNICA lookup stopped: " + ex.Message +
                    " An unavailable source is not a no-match result.");
            }
            return all;
        }
    }
}
