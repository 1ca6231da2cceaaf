/*
 * Validates a trade fair edition and then, instead of searching, hands the user off to the
 * official directory; Search never returns, and every path ends in an exception. The later edition
 * is refused as not_published, any other than the exact supported one as unsupported, and an
 * upcoming-only query as historical. Otherwise at most a robots fetch and one directory page fetch
 * run through FairLiveContext. A robots refusal or a human-verification page ends in
 * FairLiveAccessException after a Block message, and a normal page still ends as unsupported.
 */
using System;
using System.Collections.Generic;
namespace ValroLor
{
    /// <summary>Official bauma directory handoff. Broad brand queries stop on current access barriers.</summary>
    public static class FairLiveBauma
    {
        public const string ReviewDirectoryUrl = "https://exhibitors.bauma.de/en/";
        public const string DirectoryLandingUrl = "https://bauma.de/en/trade-fair/exhibitor-directory/exhibitors-brands/";
        private const string RobotsUrl = "https://exhibitors.bauma.de/robots.txt";
        /// <summary>
        /// Applies the usual https checks plus no query, the directory host, and only the
        /// robots.txt or /en/ path, matching the two fetches Search makes.
        /// </summary>
        public static bool AllowsRequest(Uri uri)
        {
            return uri != null && uri.IsAbsoluteUri && uri.Scheme == "https" && uri.Port == 443 && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0 && uri.Query.Length == 0 && uri.DnsSafeHost.Equals("exhibitors.bauma.de", StringComparison.OrdinalIgnoreCase) && (uri.AbsolutePath == "/robots.txt" || uri.AbsolutePath == "/en/");
        }
        /// <summary>
        /// No profile URL is accepted, because Search never produces exhibitor rows.
        /// </summary>
        public static bool AllowsProfile(Uri uri) { return false; }
        public static List<FairExhibitor> Search(FairLiveContext context, FairSearchQuery query, FairEdition edition)
        {
            if (context == null) throw new ArgumentNullException("context");
            if (query == null) throw new ArgumentNullException("query");
            if (edition == null) throw new ArgumentNullException("edition");
            // Editions must match id, fair, year and both dates exactly. The later edition is
            // tested first so it gets the not_published reason, not unsupported.
            if (edition.Id == "bauma-2028" && edition.Fair == "BAUMA Munich" && edition.Year == 2028 && edition.StartDate == "2028-04-03" && edition.EndDate == "2028-04-09")
                throw new FairLiveUnavailableException("not_published", "BAUMA Munich's official site says its 2028 exhibitor directory will be published later. The 2025 review is historical and was not substituted. Open the official directory information page.");
            if (edition.Id != "bauma-2025" || edition.Fair != "BAUMA Munich" || edition.Year != 2025 || edition.StartDate != "2025-04-07" || edition.EndDate != "2025-04-13")
                throw new FairLiveUnavailableException("unsupported", "This BAUMA edition has no verified public live-search interface. Open the official event directory; no historical records were relabelled.");
            if (query.UpcomingOnly) throw new FairLiveUnavailableException("historical", "BAUMA 2025 is a historical review, not confirmed upcoming attendance. Enable historical editions to consult its official directory.");
            context.ThrowIfStopped();
            context.Status("BAUMA 2025 handoff: " + ReviewDirectoryUrl + ". Historical edition only. No public search form or API has been verified past the official directory's access restriction.");
            string robots;
            // A refused robots request is reported through Status and rethrown unchanged, so the
            // caller still receives the access failure.
            try
            {
                robots = context.Fetch(RobotsUrl);
            }
            catch (FairLiveAccessException)
            {
                context.Status("The official BAUMA directory refused its normal robots request. The source stopped immediately; open the official 2025 directory in your browser. No alternate endpoint or bypass was attempted.");
                throw;
            }
            // The robots rules are asked about /en/, the same path ReviewDirectoryUrl fetches
            // next.
            if (!FairLiveEima.RobotsAllows(robots, "/en/"))
            {
                context.Block("The BAUMA directory's robots response does not permit this limited public-directory request. Open its official 2025 directory directly.");
                throw new FairLiveAccessException("BAUMA 2025 lookup stopped at the official robots/access restriction. No exhibitor query or profile was fetched.");
            }
            context.ThrowIfStopped();
            string body = context.Fetch(ReviewDirectoryUrl);
            if (IsHumanVerification(body))
            {
                context.Block("The official BAUMA directory requires robot/human verification. Open its official 2025 review in a browser; no challenge was solved or bypassed.");
                throw new FairLiveAccessException("BAUMA 2025 requires interactive verification. Automated lookup stopped without trying another route.");
            }
            // Reaching here means the page loaded without a challenge, but no result schema is
            // parsed, so the method still throws.
            throw new FairLiveUnavailableException("unsupported", "The BAUMA 2025 directory responded, but its current public search form and result schema have not been verified. Open the official directory in a browser. No guessed query or exhibitor result was produced.");
        }
        /// <summary>
        /// Uses case-insensitive substring checks for a few challenge phrases and a
        /// JavaScript-disabled title; a null body counts as no challenge. A page that merely
        /// mentions one of these phrases is also treated as a challenge.
        /// </summary>
        internal static bool IsHumanVerification(string body)
        {
            string value = body ?? "";
            return value.IndexOf("not a robot", StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("verify you are human", StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("verify that you are human", StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("robot verification", StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("<title>JavaScript is disabled", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
