/*
 * Queries a trade fair's official public exhibitor search for one hard-coded edition and turns the
 * JSON hits into FairExhibitor rows, one per hall and stand. Search validates the edition and
 * derives up to three terms from the query. It then checks the site's robots rules and directory
 * page through the shared FairLiveContext, and only after that fetches one small first page per
 * term, merging rows that share profile, hall and stand. ReadSearchResponse does the parsing and
 * rejects any layout or edition-date change with FormatException. AllowsRequest and AllowsProfile
 * describe the exact URL shapes this adapter builds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
namespace ValroLor
{
    /// <summary>Conservative official Automechanika Frankfurt public exhibitor API adapter.</summary>
    public static class FairLiveAutomechanika
    {
        public const string DirectoryUrl = "https://automechanika.messefrankfurt.com/frankfurt/en/exhibitor-search.html";
        public const string ApiSearchUrl = "https://api.messefrankfurt.com/service/esb_api/exhibitor-service/api/2.1/public/exhibitor/search";
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// Profile identifiers become a path segment of the profile URL, so only letters, digits,
        /// underscore and hyphen are accepted, from 1 to 200 characters; AllowsProfile repeats the
        /// same character class.
        /// </summary>
        private static readonly Regex RewriteId = new Regex(@"^[A-Za-z0-9_-]{1,200}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// MaxTerms caps the terms queried. HitsPerTerm is both the pageSize sent and the largest
        /// hit count accepted back. MaxLocations caps rows per parsed response and, separately, in
        /// total across terms.
        /// </summary>
        private const int MaxTerms = 3, HitsPerTerm = 5, MaxLocations = 24;
        /// <summary>
        /// Accepts only absolute https URIs on the default port with no user info or fragment; a
        /// null uri yields false instead of throwing. Host, path and query are left to the callers.
        /// </summary>
        private static bool Https(Uri uri) { return uri != null && uri.IsAbsoluteUri && uri.Scheme == "https" && uri.Port == 443 && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0; }
        /// <summary>
        /// A profile page must have no query, the site host, and the detail path ending in an
        /// identifier of 1 to 200 letters, digits, underscores or hyphens followed by .html; an
        /// extra path segment or a dot inside the identifier fails.
        /// </summary>
        public static bool AllowsProfile(Uri uri)
        {
            return Https(uri) && uri.Query.Length == 0 && uri.DnsSafeHost.Equals("automechanika.messefrankfurt.com", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(uri.AbsolutePath, @"^/frankfurt/en/exhibitor-search\.detail\.html/[A-Za-z0-9_-]{1,200}\.html$", RegexOptions.CultureInvariant);
        }
        /// <summary>
        /// Splits the query string into unescaped key/value pairs. A pair without '=' gets an empty
        /// value, and empty segments from doubled '&amp;' are skipped. A repeated key throws
        /// ArgumentException, which AllowsRequest catches to reject the URI, so two differing q
        /// values cannot both be present.
        /// </summary>
        private static Dictionary<string,string> Parameters(Uri uri)
        {
            Dictionary<string,string> result = new Dictionary<string,string>(StringComparer.Ordinal);
            foreach (string pair in uri.Query.TrimStart('?').Split('&'))
            {
                if (pair.Length == 0) continue;
                string[] part = pair.Split(new char[] { '=' }, 2);
                string key = Uri.UnescapeDataString(part[0]), value = Uri.UnescapeDataString(part.Length == 2 ? part[1] : "");
                if (result.ContainsKey(key)) throw new ArgumentException("Duplicate official-search query parameter.");
                result.Add(key, value);
            }
            return result;
        }
        /// <summary>
        /// Admits three request shapes: robots.txt or the directory page on the site host with no
        /// query, and the API search path whose query carries exactly the eight parameters QueryUrl
        /// emits. q must be non-blank, at most 128 characters after unescaping and free of control
        /// characters. pageSize must be plain digits from 1 to 5, so the value HitsPerTerm sends
        /// passes while '+5' or '6' fails.
        /// </summary>
        public static bool AllowsRequest(Uri uri)
        {
            if (!Https(uri)) return false;
            if (uri.DnsSafeHost.Equals("automechanika.messefrankfurt.com", StringComparison.OrdinalIgnoreCase))
                return uri.Query.Length == 0 && (uri.AbsolutePath == "/robots.txt" || uri.AbsolutePath == "/frankfurt/en/exhibitor-search.html");
            if (!uri.DnsSafeHost.Equals("api.messefrankfurt.com", StringComparison.OrdinalIgnoreCase) || uri.AbsolutePath != "/service/esb_api/exhibitor-service/api/2.1/public/exhibitor/search") return false;
            try
            {
                Dictionary<string,string> p = Parameters(uri);
                string q;
                int page;
                string[] names = new string[] { "language", "q", "orderBy", "pageNumber", "pageSize", "findEventVariable", "orSearchFallback", "showJumpLabels" };
                // Requiring an equal count and every expected key means neither an extra nor a
                // missing parameter is tolerated.
                return p.Count == names.Length && names.All(p.ContainsKey) && p["language"] == "en-GB" && p["findEventVariable"] == "AUTOMECHANIKA" &&
                    p["pageNumber"] == "1" && p["orderBy"] == "relevance" && p["orSearchFallback"] == "true" && p["showJumpLabels"] == "false" &&
                    p.TryGetValue("q", out q) && q.Trim().Length > 0 && q.Length <= 128 && q.All(c => !char.IsControl(c)) &&
                    int.TryParse(p["pageSize"], NumberStyles.None, IC, out page) && page > 0 && page <= 5;
            }
            catch (ArgumentException) { return false; }
            catch (UriFormatException) { return false; }
        }
        /// <summary>
        /// Guard shared by Search and ReadSearchResponse. A null edition throws
        /// ArgumentNullException. The later edition is refused as not_published because the source
        /// still shows the earlier one. Anything but the exact supported id, year, start and end
        /// dates, with a fair name containing the fair's name, is refused as unsupported.
        /// </summary>
        private static void Edition(FairEdition edition)
        {
            if (edition == null) throw new ArgumentNullException("edition");
            if (edition.Id == "automechanika-2028" && edition.Year == 2028) throw new FairLiveUnavailableException("not_published", "Automechanika's official search is still labelled 2026. Its 2028 event header does not make 2026 exhibitors confirmed for 2028.");
            if (edition.Id != "automechanika-2026" || edition.Year != 2026 || edition.StartDate != "2026-09-08" || edition.EndDate != "2026-09-12" || edition.Fair.IndexOf("Automechanika", StringComparison.OrdinalIgnoreCase) < 0)
                throw new FairLiveUnavailableException("unsupported", "Only the observed Automechanika Frankfurt 2026 search contract is supported. No other edition is inferred.");
        }
        /// <summary>
        /// Builds terms from the trimmed non-blank brands followed by the trimmed free text, then
        /// drops case-insensitive duplicates, keeping the first spelling. Brands ' abc ' and 'ABC'
        /// with text 'pads' give ['abc', 'pads']. An empty list, or any term over 128 characters or
        /// containing a control character, throws ArgumentException.
        /// </summary>
        private static List<string> Terms(FairSearchQuery query)
        {
            List<string> terms = (query.Brands ?? new List<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToList();
            if (!string.IsNullOrWhiteSpace(query.Text)) terms.Add(query.Text.Trim());
            terms = terms.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (terms.Count == 0 || terms.Any(s => s.Length > 128 || s.Any(char.IsControl))) throw new ArgumentException("Enter a short brand or company query; full-directory searches are not supported.");
            return terms;
        }
        /// <summary>
        /// Returns a browser link, not an API URL. The later edition goes to the site's home page,
        /// and a missing query or any other edition goes to the plain directory. The supported
        /// edition gets a search pre-filled with the first term, where Terms can still throw for a
        /// query with no usable term.
        /// </summary>
        public static string OfficialSearchUrl(FairSearchQuery query, FairEdition edition)
        {
            if (edition != null && edition.Id == "automechanika-2028") return "https://automechanika.messefrankfurt.com/frankfurt/en.html";
            if (query == null || edition == null || edition.Id != "automechanika-2026" || edition.Year != 2026) return DirectoryUrl;
            List<string> terms = Terms(query);
            return "https://automechanika.messefrankfurt.com/frankfurt/en/exhibitor-search.html?q=" + Uri.EscapeDataString(terms[0]) + "&page=1&pagesize=25";
        }
        /// <summary>
        /// Emits exactly the parameter set and values AllowsRequest demands, so changing or adding
        /// one here makes AllowsRequest reject the result. Escaping the term keeps an '&amp;' or
        /// '=' inside it from creating extra parameters.
        /// </summary>
        internal static string QueryUrl(string term)
        {
            return ApiSearchUrl + "?language=en-GB&q=" + Uri.EscapeDataString(term) + "&orderBy=relevance&pageNumber=1&pageSize=" + HitsPerTerm.ToString(IC) + "&findEventVariable=AUTOMECHANIKA&orSearchFallback=true&showJumpLabels=false";
        }
        /// <summary>
        /// The order matters: argument and edition checks, then robots.txt, then the directory
        /// page, and only then API calls. A robots refusal, or a page that no longer names the
        /// edition, therefore stops before any query is sent. Each term's JSON goes through
        /// ReadSearchResponse, and each kept row is either added and published or merged into an
        /// earlier one.
        /// </summary>
        public static List<FairExhibitor> Search(FairLiveContext context, FairSearchQuery query, FairEdition edition)
        {
            if (context == null) throw new ArgumentNullException("context");
            if (query == null) throw new ArgumentNullException("query");
            Edition(edition);
            // The supported edition is treated as past, so an upcoming-only query is refused
            // before any network access.
            if (query.UpcomingOnly) throw new FairLiveUnavailableException("historical", "Automechanika Frankfurt 2026 has ended. Disable the upcoming-only filter to consult that historical edition.");
            List<string> terms = Terms(query);
            List<FairExhibitor> results = new List<FairExhibitor>();
            context.ThrowIfStopped();
            string robots = context.Fetch("https://automechanika.messefrankfurt.com/robots.txt");
            // Only the site's robots rules are consulted, for the directory path; the API host's
            // robots file is not fetched here.
            if (!FairLiveEima.RobotsAllows(robots, "/frankfurt/en/exhibitor-search.html"))
                throw new FairLiveUnavailableException("blocked", "The official Automechanika robots rules restrict this directory lookup. No alternate route was attempted.");
            string pageBody = context.Fetch(DirectoryUrl);
            // Tags are replaced by spaces before matching so markup between words, for example
            // "Exhibitors &amp; products 2026", still matches.
            if (!Regex.IsMatch(Regex.Replace(pageBody, @"<[^>]+>", " "), @"Exhibitors\s*(?:&amp;|&)?\s*(?:and\s+)?products\s+2026", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                throw new FairLiveUnavailableException("not_published", "The official directory no longer confirms the observed 2026 edition. The adapter stopped rather than relabelling a later edition.");
            context.Status("Automechanika: historical 2026 only, first 5 hits for at most 3 explicit terms. Search-response locations only; no full directory, profile crawl or frontend API key is copied. Ordinary no-key API access was HTTP 401 during validation.");
            // The notice is sent only when terms beyond the third are actually dropped.
            if (terms.Count > MaxTerms) context.Limit("Automechanika lookup uses only the first 3 terms; remaining terms were not queried.");
            foreach (string term in terms.Take(MaxTerms))
            {
                // Any failure within one term ends the whole search. An unavailable error is
                // rethrown when nothing has been gathered yet, and otherwise reported through
                // Block with the partial rows returned. Access, cancellation, limit and other
                // errors are reported through Block, Status, Limit or Fail, and the rows gathered
                // so far are returned.
                try
                {
                    context.ThrowIfStopped();
                    string body;
                    try { body = context.FetchJson(QueryUrl(term)); }
                    catch (FairLiveAccessException ex)
                    {
                        // Only an access error whose message mentions HTTP 401 becomes
                        // api_access_required; other access errors are rethrown unchanged to the
                        // outer handler.
                        if (ex.Message.IndexOf("HTTP 401", StringComparison.OrdinalIgnoreCase) >= 0)
                            throw new FairLiveUnavailableException("api_access_required", "The official Automechanika API returned HTTP 401. Organizer-approved API access is required; no website key was copied, retry made or alternative route attempted. Open the official search in your browser.");
                        throw;
                    }
                    // qualifying is the brand as the caller gave it, untrimmed, when the term came
                    // from Brands, or empty when it came only from the free text. Brands ['abc']
                    // with text 'pads' give 'abc' for term 'abc' and '' for term 'pads'.
                    string qualifying = ((query.Brands == null ? new List<string>() : query.Brands).FirstOrDefault(b => !string.IsNullOrWhiteSpace(b) && string.Equals(b.Trim(), term, StringComparison.OrdinalIgnoreCase))) ?? "";
                    foreach (FairExhibitor row in ReadSearchResponse(body, edition, qualifying))
                    {
                        // Brand terms were already filtered by MatchesBrand inside
                        // ReadSearchResponse. Free-text terms keep only rows whose name contains
                        // the term case-insensitively, so a relevance hit on some other field is
                        // dropped.
                        if (qualifying.Length > 0 || row.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Rows are merged on profile URL, hall and stand. A company found
                            // under two brand terms becomes one row that gains the second claim,
                            // unless FairStore.BrandKey reports it as an existing brand, and the
                            // row is published again. Distinct stands stay separate rows.
                            FairExhibitor existing = results.FirstOrDefault(r => r.ProfileUrl == row.ProfileUrl && r.Hall == row.Hall && r.Stand == row.Stand);
                            if (existing == null)
                            {
                                // The cap is checked only before adding a new location, so merges
                                // still proceed. Reaching it returns at once, skipping the
                                // remaining terms and the final first-page notice.
                                if (results.Count >= MaxLocations) { context.Limit("Automechanika reached its 24-location limit. No additional locations or pages were collected."); return results; }
                                results.Add(row); context.Publish(row);
                            }
                            else { foreach (FairBrandClaim claim in row.Brands) if (!existing.Brands.Any(c => FairStore.BrandKey(c.Brand) == FairStore.BrandKey(claim.Brand))) existing.Brands.Add(claim); context.Publish(existing); }
                        }
                    }
                }
                catch (FairLiveUnavailableException ex) { if (results.Count == 0) throw; context.Block(ex.Message + " Only results checked before this refusal are shown."); return results; }
                catch (FairLiveAccessException ex) { context.Block(ex.Message + " Only already checked results are shown."); return results; }
                catch (OperationCanceledException) { context.Status("Automechanika lookup cancelled; only completed source results are shown."); return results; }
                catch (FairLiveLimitException ex) { context.Limit(ex.Message); return results; }
                catch (Exception ex) { context.Fail("Automechanika lookup stopped: " + ex.Message + " Only already checked results are shown."); return results; }
            }
            // Reached only when every selected term finished without hitting the location cap or
            // an error.
            context.Limit("Automechanika results cover only the requested first page, not its complete exhibitor directory.");
            return results;
        }
        /// <summary>
        /// A missing or null key is handed to FairSources.Object(null) instead of failing, so an
        /// absent nested object does not stop parsing. A present value that is not a JSON object
        /// means the layout changed and throws FormatException.
        /// </summary>
        private static Dictionary<string,object> Object(Dictionary<string,object> parent, string key)
        {
            object value;
            if (!parent.TryGetValue(key, out value) || value == null) return FairSources.Object(null);
            Dictionary<string,object> result = value as Dictionary<string,object>;
            if (result == null) throw new FormatException("The official search returned a changed " + key + " object layout.");
            return result;
        }
        /// <summary>
        /// A missing or null key yields a new empty list that the caller may add to. A non-array
        /// value, or any element that is not an object, throws FormatException.
        /// </summary>
        private static List<object> OptionalArray(Dictionary<string,object> parent, string key)
        {
            object value;
            if (!parent.TryGetValue(key, out value) || value == null) return new List<object>();
            List<object> result = value as List<object>;
            if (result == null || result.Any(item => !(item is Dictionary<string,object>))) throw new FormatException("The official search returned an invalid " + key + " location list.");
            return result;
        }
        /// <summary>
        /// Accepts the bare day string, or that day followed by a time, an optional fraction of up
        /// to seven digits and an optional Z or offset with or without a colon, which
        /// DateTimeOffset must then parse. For a day D, 'DT10:00:00+02:00' passes. 'DT25:00:00'
        /// matches the pattern but fails TryParse, and the following day never matches.
        /// </summary>
        private static bool EditionDate(string value, string day)
        {
            if (value == day) return true;
            if (!Regex.IsMatch(value, "^" + Regex.Escape(day) + @"T[0-9]{2}:[0-9]{2}:[0-9]{2}(?:\.[0-9]{1,7})?(?:Z|[+-][0-9]{2}:?[0-9]{2})?$", RegexOptions.CultureInvariant)) return false;
            DateTimeOffset parsed;
            return DateTimeOffset.TryParse(value, IC, DateTimeStyles.None, out parsed);
        }
        /// <summary>
        /// A raw value over 1024 characters throws before any cleanup. A shorter one has its tags
        /// replaced by spaces, its entities decoded and its ends trimmed, so
        /// '&lt;b&gt;A&amp;amp;B&lt;/b&gt;' becomes 'A&amp;B'.
        /// </summary>
        private static string Text(Dictionary<string,object> row, string key)
        {
            string value = FairSources.Value(row, key);
            if (value.Length > 1024) throw new FormatException("Official search text exceeds its field limit.");
            return WebUtility.HtmlDecode(Regex.Replace(value, @"<[^>]+>", " ")).Trim();
        }
        /// <summary>
        /// Requires success and a result.hits array of at most HitsPerTerm entries; a longer page
        /// is treated as a contract change, not truncated. Each hit must have a name and a valid
        /// rewriteId. It is skipped if it fails a non-empty brand, and it must then match the
        /// edition dates. Valid hits fan out into one row per non-virtual hall and stand. Any
        /// FormatException aborts the whole response, not just the hit.
        /// </summary>
        internal static List<FairExhibitor> ReadSearchResponse(string json, FairEdition edition, string brand)
        {
            Edition(edition);
            Dictionary<string,object> root = FairSources.Object(FairSources.ParseJson(json));
            if (!FairSources.Flag(root, "success")) throw new FormatException("The official search did not report a successful response.");
            Dictionary<string,object> result = Object(root, "result");
            object hits;
            if (!result.TryGetValue("hits", out hits) || !(hits is List<object>)) throw new FormatException("The official search response has no confirmed result.hits array.");
            List<object> rows = (List<object>)hits;
            if (rows.Count > HitsPerTerm) throw new FormatException("The official source exceeded the bounded first-page hit count.");
            List<FairExhibitor> results = new List<FairExhibitor>();
            foreach (object item in rows)
            {
                Dictionary<string,object> hit = FairSources.Object(item), company = Object(hit, "exhibitor");
                string name = Text(company, "name"), id = Text(company, "rewriteId");
                if (name.Length == 0 || !RewriteId.IsMatch(id)) throw new FormatException("An official search hit has no valid company name/profile identifier.");
                // Brand filtering comes before the date check, so a non-matching hit is skipped
                // even when its dates are missing.
                if (brand.Length > 0 && !FairLiveEima.MatchesBrand(name, brand)) continue;
                Dictionary<string,object> exhibition = Object(company, "exhibition");
                // Both start and end must agree with the edition, so a listing for another edition
                // is refused, not returned under this one.
                if (!EditionDate(Text(exhibition, "startdate"), edition.StartDate) || !EditionDate(Text(exhibition, "enddate"), edition.EndDate))
                    throw new FormatException("The search response does not confirm the exact requested edition dates. No historical attendance was relabelled.");
                // The profile URL is rebuilt from the validated identifier and rechecked with
                // AllowsProfile, not taken from the response.
                string profile = "https://automechanika.messefrankfurt.com/frankfurt/en/exhibitor-search.detail.html/" + id + ".html";
                if (!AllowsProfile(new Uri(profile))) throw new FormatException("The returned profile route is outside the observed official format.");
                // Each missing level of company, address and country falls back through Object
                // instead of throwing.
                Dictionary<string,object> country = Object(Object(Object(company, "company"), "address"), "country");
                string countryName = Text(country, "label");
                List<object> halls = OptionalArray(exhibition, "exhibitionHall");
                // A company with no halls still yields a row, built from an empty placeholder
                // hall; the same applies to stands below.
                if (halls.Count == 0) halls.Add(new Dictionary<string,object>());
                // Both loops are bounded by MaxLocations, and the early return below caps the rows
                // produced by one response at 24.
                foreach (object hallItem in halls.Take(MaxLocations))
                {
                    Dictionary<string,object> hall = FairSources.Object(hallItem);
                    string hallName = Text(hall, "name");
                    // A hall named VIR.0 is skipped along with all its stands.
                    if (hallName == "VIR.0") continue;
                    List<object> stands = OptionalArray(hall, "stand");
                    if (stands.Count == 0) stands.Add(new Dictionary<string,object>());
                    foreach (object standItem in stands.Take(MaxLocations))
                    {
                        Dictionary<string,object> stand = FairSources.Object(standItem);
                        // A stand whose boothType reads virtual stand, in any letter case,
                        // produces no row.
                        if (Text(stand, "boothType").Equals("virtual stand", StringComparison.OrdinalIgnoreCase)) continue;
                        // VerifiedUtc is stamped with the current UTC time at second precision, in
                        // a fixed invariant format.
                        FairExhibitor exhibitor = new FairExhibitor { EditionId=edition.Id, SourceId=id, Name=name, Country=countryName, Hall=hallName, Stand=Text(stand,"name"), ProfileUrl=profile, SourceUrl=profile, VerifiedUtc=DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", IC), Attendance="listed" };
                        // The claim keeps the caller's brand spelling and is marked possible,
                        // because only the name match was checked.
                        if (brand.Length > 0) exhibitor.Brands.Add(new FairBrandClaim { Brand=brand, Relation="possible", EvidenceUrl=profile, EvidenceText="The requested brand occurs in this official exhibitor name. Its manufacturer/distributor relationship has not been verified.", VerifiedUtc="" });
                        results.Add(exhibitor);
                        if (results.Count >= MaxLocations) return results;
                    }
                }
            }
            return results;
        }
    }
}
