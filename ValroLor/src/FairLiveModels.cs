/*
 * Runs bounded live exhibitor lookups against a fixed set of official trade-fair directories. The
 * small report, status and exception types carry each lookup's outcome. FairLiveContext holds one
 * operation's budget: a request count, a profile count and a wall-clock limit. Fetch, FetchJson
 * and PostJson all go through FetchCore. It checks the URL against the allowed hosts and paths,
 * spends one request from the budget, and waits so that requests from every context in the process
 * are at least one second apart. It then returns either a test fixture or a network body that has
 * passed checks on redirects, size, content type and human-verification pages. BeginSource clears
 * the per-source flags between sources, while the budget carries across all of them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor {
    /// <summary>
    /// Status starts as "unsupported" until a source fills it in.
    /// </summary>
    public sealed class FairLiveSourceStatus {
        public int Matches;
        public string EditionId = "";
        public string Fair = "";
        public string Status = "unsupported";
        public string Message = "";
        public string DirectoryUrl = "";
    }

    public sealed class FairLiveReport {
        public int RequestCount;
        public bool Cancelled;
        public bool Limited;
        public List<FairResult> Results = new List<FairResult>();
        public List<FairLiveSourceStatus> Sources = new List<FairLiveSourceStatus>();
        public string QueriedUtc = "";
    }

    public sealed class FairLiveLimitException : InvalidOperationException {
        public FairLiveLimitException(string message) : base(message) { }
    }

    public sealed class FairLiveAccessException : InvalidOperationException {
        public FairLiveAccessException(string message) : base(message) { }
    }

    public sealed class FairLiveUnavailableException : InvalidOperationException {
        public string Status { get; private set; }
        public FairLiveUnavailableException(string status, string message) : base(message) {
            // Only these six statuses are accepted, so any instance carries one of them; any other
            // value throws before Status is set.
            if (status != "not_published" && status != "permission_required" && status != "api_access_required"
                && status != "unsupported" && status != "blocked" && status != "historical")
                throw new ArgumentException("Unknown official-directory availability status.");
            Status = status;
        }
    }

    // A per-operation budget enforced in the fetch core.
    public sealed class FairLiveContext {
		/// <summary>
		/// The response cap is 2 MB (2 * 1024 * 1024 bytes); the network path in FetchCore repeats
		/// the same literal.
		/// </summary>
		private const int MaxBytes = 2097152;
		private readonly Func<bool> cancelled;
		/// <summary>
		/// When set, this clock replaces the stopwatch for every time check, so tests can drive the
		/// deadline.
		/// </summary>
		private readonly Func<long> elapsedFixture;
		/// <summary>
		/// Holds the absolute URIs of profiles already reserved, compared ordinally, so each
		/// profile is counted once.
		/// </summary>
		private readonly HashSet<string> profiles = new HashSet<string>(StringComparer.Ordinal);
		private readonly Stopwatch elapsed = Stopwatch.StartNew();
		private int maxRequests = 32;
		private int maxProfiles = 24;
		private long maxMs = 60000; // whole-request wall clock
		/// <summary>
		/// These are static, so pacing is shared by every context in the process; RequestGate
		/// guards reads and writes of lastRequest.
		/// </summary>
		private static DateTime lastRequest = DateTime.MinValue;
		private static readonly object RequestGate = new object();
		private int requests;
		private bool exhausted;
        public readonly List<string> Notices = new List<string>();
		internal Action<string> Progress;
        internal Action<FairExhibitor> ResultReady;
        /// <summary>
        /// Does nothing when no listener is attached.
        /// </summary>
        internal void Publish(FairExhibitor row) { if (ResultReady != null) ResultReady(row); }
		internal FairLiveContext(Func<bool> cancelled) : this(cancelled, null) { }
		internal FairLiveContext(Func<bool> cancelled, Func<long> elapsedFixture) { this.cancelled = cancelled; this.elapsedFixture = elapsedFixture; }
		private long ElapsedMs { get { return elapsedFixture != null ? elapsedFixture() : elapsed.ElapsedMilliseconds; } }
		public int RequestCount { get { return requests; } }
		public long ElapsedMilliseconds { get { return ElapsedMs; } }
		public long LimitMilliseconds { get { return maxMs; } }

		/// <summary>
		/// Limits can only rise. For example, Extend(10, 50, 30000) on the defaults leaves 32
		/// requests and 60000 ms, and raises profiles to 50.
		/// </summary>
		internal void Extend(int requests, int profiles, long milliseconds) {
			maxRequests = Math.Max(maxRequests, requests); maxProfiles = Math.Max(maxProfiles, profiles); maxMs = Math.Max(maxMs, milliseconds);
		}
		public void Report(string message) {
			var reporter = Progress;
			if (reporter == null || string.IsNullOrWhiteSpace(message)) return;
			// An exception from the progress listener is swallowed so that a failing display
			// cannot stop the query.
			try { reporter(message); } catch (Exception) { }
		}
        public int ProfileCount { get { return profiles.Count; } }
        public bool Exhausted { get { return exhausted; } }
        public bool Blocked { get; private set; }
        public bool Failed { get; private set; }
        public bool Cancelled() { return cancelled != null && cancelled(); }
        /// <summary>
        /// Clears only the per-source flags and notices. The request count, reserved profiles,
        /// exhausted flag and clock stay, so the budget covers every source in the operation.
        /// </summary>
        internal void BeginSource() { Blocked = false; Failed = false; Notices.Clear(); }
        public void Block(string message) { Blocked = true; Status(message); }
        public void Limit(string message) { exhausted = true; Status(message); }
        public void Fail(string message) { Failed = true; Status(message); }
        /// <summary>
        /// Checks run in this order: cancellation, then the time limit, then a block by the source.
        /// </summary>
        public void ThrowIfStopped() {
            if (Cancelled()) throw new OperationCanceledException("Live exhibitor search cancelled.");
			// The limit appears in whole seconds; 60000 ms reads as "60-second".
			if (ElapsedMs >= maxMs) { exhausted = true; throw new FairLiveLimitException("The live query reached its " + (maxMs / 1000).ToString(CultureInfo.InvariantCulture) + "-second time limit. Results are partial; retry with fewer brands."); }
            if (Blocked) throw new FairLiveAccessException("This official source restricted access. No additional pages will be requested.");
        }
        public void Status(string message) {
            // Keeps at most 20 notices, each trimmed and cut to 1024 characters, and ignores exact
            // duplicates.
            if (string.IsNullOrWhiteSpace(message) || Notices.Count >= 20) return;
            var clean = message.Trim(); if (clean.Length > 1024) clean = clean.Substring(0, 1024);
            if (!Notices.Contains(clean)) Notices.Add(clean);
        }

        internal static Uri AllowedUrl(string value) {
            Uri uri;
            if (value == null || value.Length > 2048 || !Uri.TryCreate(value, UriKind.Absolute, out uri)
                || uri.Scheme != "https" || uri.Port != 443 || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0) throw new InvalidOperationException("Live queries require an approved official HTTPS URL without credentials or fragments.");
            var path = uri.AbsolutePath;
            bool fairPath = (uri.DnsSafeHost == "www.eima.it" || uri.DnsSafeHost == "eima.it")
                && (path == "/robots.txt" || path == "/en/catalogo.php" || path == "/en/elenco_espositori.php" || Regex.IsMatch(path, "^/en/[0-9]+/[a-z0-9-]+/?$", RegexOptions.CultureInvariant));
            if (!fairPath && !FairLiveGlobal.AllowsRequest(uri) && !FairLiveBauma.AllowsRequest(uri) && !FairLiveAgritechnica.AllowsRequest(uri) && !FairLiveAutomechanika.AllowsRequest(uri) && !FairLiveIntermat.AllowsRequest(uri)
                && !FairLiveAgritechnica.AllowsProfile(uri) && !FairLiveAutomechanika.AllowsProfile(uri))
                throw new InvalidOperationException("This official-site path is outside the supported public exhibitor search.");
            if (uri.Query.Length > 512) throw new InvalidOperationException("The official-directory query is too long.");
            return uri;
        }

        public bool ReserveProfile(string url) {
            Uri uri = AllowedUrl(url);
            // A profile is the numeric-id-and-slug path on EIMA or a URL that one of the per-fair
            // profile checks accepts; plain listing pages are refused here.
            bool fairProfile = (uri.DnsSafeHost == "www.eima.it" || uri.DnsSafeHost == "eima.it") && Regex.IsMatch(uri.AbsolutePath, "^/en/[0-9]+/[a-z0-9-]+/?$", RegexOptions.CultureInvariant);
            if (!fairProfile && !FairLiveGlobal.AllowsProfile(uri) && !FairLiveBauma.AllowsProfile(uri) && !FairLiveAgritechnica.AllowsProfile(uri) && !FairLiveAutomechanika.AllowsProfile(uri) && !FairLiveIntermat.AllowsProfile(uri)) throw new InvalidOperationException("Only an explicit official exhibitor profile can be reserved.");
            // A repeat reservation returns false without touching the budget. Hitting the cap
            // instead marks the operation exhausted and records a notice.
            if (profiles.Contains(uri.AbsoluteUri)) return false;
            if (profiles.Count >= maxProfiles) { exhausted = true; Status("Profile limit reached. This is a partial query, not a full directory search."); return false; }
            profiles.Add(uri.AbsoluteUri); return true;
        }

        /// <summary>
        /// Rejects loopback and, for IPv4, 0/8, 10/8, 127/8, 224 and above, 169.254/16, 172.16/12,
        /// 192.168/16, 100.64/10 and 198.18/15. For IPv6 it rejects link-local, multicast,
        /// site-local, fc00::/7 and the all-zero address.
        /// </summary>
        private static bool PublicAddress(IPAddress address) {
            if (IPAddress.IsLoopback(address)) return false;
            byte[] b = address.GetAddressBytes();
            if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
                return b[0] != 0 && b[0] != 10 && b[0] != 127 && b[0] < 224 && !(b[0] == 169 && b[1] == 254)
                    && !(b[0] == 172 && b[1] >= 16 && b[1] <= 31) && !(b[0] == 192 && b[1] == 168)
                    && !(b[0] == 100 && b[1] >= 64 && b[1] <= 127) && !(b[0] == 198 && (b[1] == 18 || b[1] == 19));
            }
            if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6 || address.IsIPv6LinkLocal
                || address.IsIPv6Multicast || address.IsIPv6SiteLocal || (b[0] & 0xfe) == 0xfc) return false;
            bool mapped = true;
            for (int i = 0; i < 10; i++) if (b[i] != 0) mapped = false;
            if (mapped && b[10] == 0xff && b[11] == 0xff) return PublicAddress(new IPAddress(new[] { b[12], b[13], b[14], b[15] }));
            return !b.All(v => v == 0);
        }

        /// <summary>
        /// Resolves asynchronously and polls every 50 ms so that cancellation or the deadline can
        /// stop the wait. The whole host is refused if any resolved address is not public.
        /// </summary>
        private IPAddress[] ResolvePublicHost(string host) {
            IPAddress[] addresses = null; Exception failure = null;
            using (var done = new ManualResetEvent(false)) {
                Dns.BeginGetHostAddresses(host, lookup => {
                    // Setting the event can race with its disposal when ThrowIfStopped has already
                    // left the using block, so ObjectDisposedException is ignored.
                    try { addresses = Dns.EndGetHostAddresses(lookup); } catch (Exception ex) { failure = ex; }
                    finally { try { done.Set(); } catch (ObjectDisposedException) { } }
                }, null);
                while (!done.WaitOne(50)) ThrowIfStopped();
                ThrowIfStopped();
                if (failure != null) throw new InvalidOperationException("The official directory's public host could not be resolved.", failure);
            }
            if (addresses == null || addresses.Length == 0 || addresses.Any(a => !PublicAddress(a))) throw new InvalidOperationException("The official directory did not resolve to a public network address.");
            return addresses;
        }

        private void BeforeRequest() {
            ThrowIfStopped();
            // The request budget is checked before pacing, so a request refused here neither waits
            // nor counts.
            if (requests >= maxRequests) { exhausted = true; throw new FairLiveLimitException("Live query request limit reached. Existing results are partial."); }
            bool paced = false;
            try {
                // The ref flag makes the finally block release the lock only if it was taken,
                // including when ThrowIfStopped throws during the wait.
                Monitor.Enter(RequestGate, ref paced);
                // The one-second spacing is skipped when either fixture override is installed. The
                // timestamp and counter still update.
                if (FairLive.FetchOverride == null && FairLive.PostJsonOverride == null)
                while (DateTime.UtcNow - lastRequest < TimeSpan.FromSeconds(1.0)) { ThrowIfStopped(); Thread.Sleep(50); }
                lastRequest = DateTime.UtcNow;
                requests++;
            } finally { if (paced) Monitor.Exit(RequestGate); }
        }

        private string CheckBody(string body) {
            string bodyLower = body.ToLowerInvariant();
            // Markers are matched on a lowercased copy. A match blocks the context, so later
            // ThrowIfStopped calls also refuse further pages.
            if (bodyLower.Contains("<title>just a moment") || bodyLower.Contains("<title>access denied") || bodyLower.Contains("<title>attention required") || bodyLower.Contains("cf-chl-") || bodyLower.Contains("verify you are human") || (bodyLower.Contains("captcha") && (bodyLower.Contains("complete the captcha") || bodyLower.Contains("solve the captcha")))) {
                Block("The official source returned an access restriction or human-verification challenge. The query stopped; no bypass was attempted.");
                throw new FairLiveAccessException(Notices[Notices.Count - 1]);
            }
            return body;
        }

        // No account/keys. Follows only HTTPS same-host redirects, bypasses caches, bounds by deadline too.
        public string Fetch(string url) {
            return FetchCore(url, false, null);
        }

        public string FetchJson(string url) {
            return FetchCore(url, true, null);
        }

        public string PostJson(string url, string jsonBody) {
            // The body must be non-blank and at most 4096 UTF-8 bytes.
            if (string.IsNullOrWhiteSpace(jsonBody) || Encoding.UTF8.GetByteCount(jsonBody) > 4096) throw new ArgumentException("A bounded public search requires a JSON body of at most 4096 bytes.");
            var body = FairSources.Object(FairSources.ParseJson(jsonBody));
            int page, limit;
            var keyword = FairSources.Value(body, "q").Trim();
            // Only these inputs pass: a trimmed keyword of 1 to 128 characters, page exactly 1,
            // and limit from 1 to 12. Both numbers must parse with NumberStyles.None, so signs and
            // spaces fail, and keys other than q, page, limit and full are rejected.
            if (keyword.Length == 0 || keyword.Length > 128 || !int.TryParse(FairSources.Value(body, "page"), NumberStyles.None, CultureInfo.InvariantCulture, out page) || page != 1
                || !int.TryParse(FairSources.Value(body, "limit"), NumberStyles.None, CultureInfo.InvariantCulture, out limit) || limit < 1 || limit > 12
                || body.Keys.Any(k => k != "q" && k != "page" && k != "limit" && k != "full"))
                throw new ArgumentException("Only a first-page keyword query of at most twelve exhibitors is supported.");
            Uri uri = AllowedUrl(url);
            // POST is limited to this one endpoint and path, with no query string.
            if (uri.DnsSafeHost != "digital.agritechnica.com" || uri.AbsolutePath != "/api/v1/search/exhibitors" || uri.Query.Length != 0) throw new InvalidOperationException("POST is only supported for the observed read-only AGRITECHNICA public search endpoint.");
            return FetchCore(url, true, jsonBody);
        }

        private string FetchCore(string url, bool json, string jsonBody) {
            Uri uri = AllowedUrl(url);
            // Each pass spends one request from the budget. The loop repeats only on a redirect,
            // so at most two redirects are followed before the final throw.
            for (int attempt = 0; attempt < 3; attempt++) {
                byte[] postBytes;
                BeforeRequest();
                // With a matching override installed, the fixture is returned after the budget
                // check, with no DNS lookup and no network request.
                if ((jsonBody == null && FairLive.FetchOverride != null) || (jsonBody != null && FairLive.PostJsonOverride != null)) {
                    string fixture = jsonBody == null ? FairLive.FetchOverride(uri.AbsoluteUri) : FairLive.PostJsonOverride(uri.AbsoluteUri, jsonBody);
                    if (fixture == null || Encoding.UTF8.GetByteCount(fixture) > MaxBytes) throw new InvalidOperationException("Official-directory response exceeds the 2 MB query limit.");
                    return CheckBody(fixture);
                }
                // The public-address check is skipped when EndpointBase is set, because the
                // request then goes to that base instead of the resolved host.
                if (FairLive.EndpointBase == null) ResolvePublicHost(uri.DnsSafeHost);
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(FairLive.EndpointBase == null ? uri : new Uri(FairLive.EndpointBase + "/" + uri.DnsSafeHost + uri.PathAndQuery));
                request.Method = jsonBody == null ? "GET" : "POST";
                request.UserAgent = "BrivaDor-TradeFairs/1.3 (limited user-requested public exhibitor lookup)";
                postBytes = jsonBody == null ? null : Encoding.UTF8.GetBytes(jsonBody);
                if (postBytes != null) {
                    request.ContentType = "application/json";
                    request.ContentLength = postBytes.Length;
                    request.Headers["x-application"] = "3";
                    request.Headers["x-lang"] = "en";
                }
                request.Accept = json ? "application/json" : "text/html,application/xhtml+xml,text/plain;q=0.5";
                // Redirects are handled by hand so each target goes back through AllowedUrl and
                // the same-host rule.
                request.AllowAutoRedirect = false;
                request.UseDefaultCredentials = false;
                request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                // Both timeouts use the remaining budget, clamped between 1 and 12000 ms. With
                // 55000 of 60000 ms used this gives 5000; past the deadline it gives 1.
                int remaining = (int)Math.Max(1, Math.Min(12000, maxMs - ElapsedMs));
                request.Timeout = remaining; request.ReadWriteTimeout = remaining;
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                // Every 100 ms the watchdog aborts the in-flight request on cancellation or at the
                // deadline. The abort surfaces as a WebException, handled below.
                TimerCallback cancel = ignored => {
                    try { if (Cancelled() || ElapsedMs >= maxMs) request.Abort(); }
                    catch (Exception) { try { request.Abort(); } catch (Exception) { } }
                };
                using (System.Threading.Timer watchdog = new System.Threading.Timer(cancel, null, 100, 100)) try {
                    if (postBytes != null) using (Stream output = request.GetRequestStream()) { ThrowIfStopped(); output.Write(postBytes, 0, postBytes.Length); }
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                        int code = (int)response.StatusCode;
                        if (code >= 300 && code < 400) {
                            if (postBytes != null) throw new InvalidOperationException("The official read-only search redirected unexpectedly; its POST body was not forwarded.");
                            // Location is resolved against the current URI; a missing header
                            // resolves to the current URI itself and still passes through
                            // AllowedUrl.
                            Uri redirect = AllowedUrl(new Uri(uri, response.Headers["Location"] ?? "").AbsoluteUri);
                            if (!string.Equals(redirect.DnsSafeHost, uri.DnsSafeHost, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidOperationException("Cross-host official-directory redirects are not allowed.");
                            uri = redirect; continue;
                        }
                        // ContentLength is -1 when the server omits it, which passes here; the
                        // streaming loop below then enforces the 2 MB cap.
                        if (code != 200 || response.ContentLength > 2097152) throw new InvalidOperationException("The official directory is unavailable or its response is too large.");
                        string type = response.ContentType ?? "";
                        bool typeOk = json ? type.IndexOf("application/json", StringComparison.OrdinalIgnoreCase) >= 0
                            : type.IndexOf("text/html", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("application/xhtml+xml", StringComparison.OrdinalIgnoreCase) >= 0
                              || (uri.AbsolutePath == "/robots.txt" && type.IndexOf("text/plain", StringComparison.OrdinalIgnoreCase) >= 0);
                        // An empty content type is accepted. robots.txt is the only path where
                        // text/plain is allowed.
                        if (type.Length > 0 && !typeOk) throw new InvalidOperationException(json ? "The official directory did not return the expected public JSON response." : "The official directory did not return a supported public HTML page.");
                        using (Stream stream = response.GetResponseStream()) using (MemoryStream buffer = new MemoryStream()) {
                            byte[] chunk = new byte[8192]; int got;
                            while ((got = stream.Read(chunk, 0, chunk.Length)) > 0) {
                                ThrowIfStopped();
                                // The cap is checked before each write, so the buffer never grows
                                // past 2 MB.
                                if (buffer.Length + got > 2097152) throw new InvalidOperationException("Official-directory response exceeds the 2 MB query limit.");
                                buffer.Write(chunk, 0, got);
                            }
                            // The decoder is built to throw on invalid UTF-8 bytes.
                            return CheckBody(new UTF8Encoding(false, true).GetString(buffer.ToArray()));
                        }
                    }
                } catch (WebException webError) {
                    // Checking first lets a watchdog abort report as cancellation or the time
                    // limit rather than as an unavailable directory.
                    ThrowIfStopped();
                    using (HttpWebResponse response = webError.Response as HttpWebResponse) {
                        if (response != null) { int code = (int)response.StatusCode;
                            // 401, 403 and 429 block the context and stop the query without a
                            // retry. Any other web error is rethrown as unavailable, with the
                            // original error kept as the inner exception.
                            if (code == 401 || code == 403 || code == 429) { Block("The official source returned HTTP " + code.ToString(CultureInfo.InvariantCulture) + ". Access was stopped; no retry or alternative route was attempted."); throw new FairLiveAccessException(Notices[Notices.Count - 1]); }
                        }
                        throw new InvalidOperationException("The official public directory is temporarily unavailable. Existing offline data was not changed.", webError);
                    }
                }
            }
            // Reached after three consecutive redirect responses.
            throw new InvalidOperationException("Too many official-directory redirects.");
        }
    }
}
