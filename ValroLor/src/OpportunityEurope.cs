/*
 * Maps curated category names to CPV code terms and performs the bounded HTTP calls to TED notice
 * search and the Eurostat Comext dataset, alongside two plain data holders. MatchingCodes filters
 * eight-digit codes against the space-separated terms that GetCpvForCategory returns. Read accepts
 * only the exact Eurostat GET route or the exact TED POST route and serializes calls per source
 * through a Gate. It also honors and records cooldowns, and reads at most 8 MB of JSON within a
 * 35-second budget. A background timer aborts the request on cancellation, failed access checks or
 * timeout, and the catch block maps that abort to a specific exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ValroLor
{
    /// <summary>Curated inclusive CPV prefix expansion for Europe opportunity classifications.</summary>
    public static class OpportunityEuropeClassification
    {
        /// <summary>
        /// Builds a new array on each access, so a caller that changes it cannot affect the shared
        /// list.
        /// </summary>
        public static string[] Categories => new[] { "machinery", "engine parts", "filters", "pumps", "gaskets" };
        /// <summary>
        /// Terms are separated by single spaces; a trailing * means prefix match, otherwise the
        /// match is exact. Blank returns "" and any unlisted category throws.
        /// </summary>
        public static string GetCpvForCategory(string category)
        {
            switch ((category ?? "").Trim().ToLowerInvariant())
            {
                case "": return "";
                case "machinery": return "432*";
                case "engine parts": return "34312*";
                case "filters": return "42913300 42913400 42913500";
                case "pumps": return "42122130";
                case "gaskets": return "34312500";
                default: throw new ArgumentException("Select a curated TED category.", "category");
            }
        }
        /// <summary>
        /// As an iterator, this runs only on enumeration, and an unknown category yields an empty
        /// sequence instead of throwing. For example, 34312500 matches engine parts through prefix
        /// 34312 and gaskets exactly.
        /// </summary>
        internal static IEnumerable<string> MatchingCodes(IEnumerable<string> codes, string category)
        {
            string prefixes;
            try { prefixes = GetCpvForCategory(category); }
            catch (ArgumentException) { yield break; }
            foreach (var row in codes ?? new string[0])
            {
                if (row == null || row.Length != 8 || !row.All(char.IsDigit)) continue;
                // A blank category splits into one empty term, which no eight-digit code equals,
                // so nothing matches.
                string[] terms = prefixes.Split(' ');
                if (!terms.Any(x => x.EndsWith("*", StringComparison.Ordinal)
                    ? row.StartsWith(x.TrimEnd('*'), StringComparison.Ordinal) : row == x)) continue;
                yield return row;
            }
        }
    }

    internal static class OpportunityEuropeHttp
    {
        internal const string TedUrl = "https://api.ted.europa.eu/v3/notices/search";
        internal const string EurostatUrl = "https://ec.europa.eu/eurostat/api/comext/dissemination/statistics/1.0/data/DS-045409";
        /// <summary>
        /// Maximum is 8 MiB of response bytes; Seconds is the whole-call budget measured from
        /// Read's start, waiting for the gate included.
        /// </summary>
        const int Maximum = 8388608, Seconds = 35;
        /// <summary>
        /// Next is the earliest UTC time another request to the source may start; Sync serializes
        /// requests to that source.
        /// </summary>
        sealed class Gate { internal DateTime Next; internal readonly object Sync = new object(); }
        /// <summary>
        /// There is one gate per source, so TED and Eurostat calls do not wait on each other.
        /// </summary>
        static readonly Gate Ted = new Gate(), Eurostat = new Gate();
        internal static string GetJson(string url, Func<bool> cancel) { return Read(url, null, cancel); }
        internal static string PostJson(string url, string body, Func<bool> cancel)
        {
            OpportunityAccess.RequireRead();
            // The 1 MiB cap is measured in UTF-8 bytes, not characters.
            if (body == null || Encoding.UTF8.GetByteCount(body) > 1048576)
                throw new ArgumentException("TED request body exceeds its bounded query budget.");
            return Read(url, body, cancel);
        }
        /// <summary>
        /// The query string is not checked, so dataset filters can vary while scheme, host, port
        /// and path stay fixed.
        /// </summary>
        internal static bool OfficialEurostat(Uri uri)
        {
            return uri != null && uri.Scheme == Uri.UriSchemeHttps &&
                uri.DnsSafeHost == "ec.europa.eu" && uri.Port == 443 &&
                uri.UserInfo == "" && uri.Fragment == "" &&
                uri.AbsolutePath == "/eurostat/api/comext/dissemination/statistics/1.0/data/DS-045409";
        }
        static void Check(Func<bool> cancel, Stopwatch watch)
        {
            OpportunityAccess.RequireRead();
            if (cancel != null && cancel()) throw new OperationCanceledException("Europe source request cancelled.");
            if (watch.Elapsed.TotalSeconds > Seconds) throw new IOException("Europe source exceeded its time budget.");
        }
        static string Read(string url, string body, Func<bool> cancel)
        {
            OpportunityAccess.RequireRead();
            Uri uri;
            // A GET must hit the Eurostat route; a POST must equal TedUrl both as written and
            // after normalization, so no query or alternate spelling passes.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (body==null ? !OfficialEurostat(uri) : (uri.AbsoluteUri != TedUrl || url != TedUrl)))
                throw new ArgumentException("Source URL is outside the exact verified Europe HTTPS routes.");
            var watch = Stopwatch.StartNew();
            Check(cancel, watch);
            var gate = body == null ? Eurostat : Ted;
            while (!Monitor.TryEnter(gate.Sync, 100)) Check(cancel, watch);
            // The finally below moves Next to at least 400 ms after completion and releases the
            // lock, which spaces calls to one source; a later Retry-After time is kept.
            try
            {
                Check(cancel, watch);
                // A cooldown more than 5 seconds away fails at once; shorter ones are waited out
                // in 100 ms steps.
                if (gate.Next > DateTime.UtcNow.AddSeconds(5))
                    throw new IOException("Official source requested a cooldown until " + gate.Next.ToString("u", CultureInfo.InvariantCulture) + ". Retry after that time.");
                while (gate.Next > DateTime.UtcNow)
                {
                    Check(cancel, watch);
                    Thread.Sleep(100);
                }
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(OpportunityHttp.Target(uri));
                // Redirects are not followed, so only the validated target can answer.
                request.Method = body == null ? "GET" : "POST"; request.AllowAutoRedirect = false;
                // The 30-second per-operation timeouts sit inside the 35-second overall budget
                // that Check and the timer enforce.
                request.Timeout = 30000; request.ReadWriteTimeout = 30000;
                request.Accept = "application/json";
                request.UserAgent = "NorthwindTrade-Opportunities/1.0 (bounded official Europe research)";
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                request.Credentials = null; request.UseDefaultCredentials = false; request.PreAuthenticate = false; request.CookieContainer = null;
                bool cancelled = false, expired = false, denied = false;
                // Every 100 ms, the timer aborts the request on cancellation, failed access checks
                // or timeout; the flags record which reason applied, and any exception in these
                // checks also aborts.
                var abortTimer = new System.Threading.Timer(ignored => {
                    try {
                        if (cancel != null && cancel()) {cancelled = true; request.Abort();}
                        else if (!PlanAccess.Has("opportunities") || !EmployeeAccess.Has("data.read")) {denied = true; request.Abort();}
                        else if (watch.Elapsed.TotalSeconds > Seconds) {expired = true; request.Abort();}
                    } catch { request.Abort(); } }, null, 100, 100);
                try
                {
                    Check(cancel, watch);
                    if (body != null)
                    {
                        // The strict encoder throws on invalid text, and ContentLength is the
                        // encoded byte count.
                        byte[] data = new UTF8Encoding(false, true).GetBytes(body);
                        request.ContentType = "application/json; charset=utf-8"; request.ContentLength = data.Length;
                        using (var stream = request.GetRequestStream()) { Check(cancel, watch); stream.Write(data, 0, data.Length); }
                    }
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("Europe source did not return HTTP 200 JSON.");
                        string type = (response.ContentType ?? "").Split(';')[0].Trim();
                        if (!string.Equals(type, "application/json", StringComparison.OrdinalIgnoreCase) && (!type.StartsWith("application/", StringComparison.OrdinalIgnoreCase) || !type.EndsWith("+json", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Expected Europe JSON; HTML/error documents are not empty source results.");
                        // The declared length is checked up front; the actual bytes are checked
                        // while reading, because the header may be absent or -1.
                        if (response.ContentLength > Maximum) throw new InvalidDataException("Europe response exceeds the 8 MB budget.");
                        using (var stream = response.GetResponseStream())
                        using (var buffer = new MemoryStream())
                        {
                            byte[] chunk = new byte[8192];
                            for (;;)
                            {
                                Check(cancel, watch);
                                int count = stream.Read(chunk, 0, chunk.Length); if (count == 0) break;
                                // Stops before exceeding the cap; with 8,386,000 bytes buffered, a
                                // further 8192-byte chunk throws.
                                if (buffer.Length + count > Maximum) throw new InvalidDataException("Europe response exceeds the 8 MB budget.");
                                buffer.Write(chunk, 0, count);
                            }
                            Check(cancel, watch);
                            // Strict decoding throws on invalid UTF-8 instead of substituting
                            // characters.
                            string json = new UTF8Encoding(false, true).GetString(buffer.ToArray());
                            string start = json.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
                            // This is only a shallow check that the text begins with an object or
                            // an array.
                            if (!start.StartsWith("{", StringComparison.Ordinal) && !start.StartsWith("[", StringComparison.Ordinal))
                                throw new InvalidDataException("Europe JSON response has no JSON object or array.");
                            return json;
                        }
                    }
                }
                catch (WebException ex)
                {
                    // The abort reason is mapped in order: permission loss first, then
                    // cancellation, then timeout.
                    if (denied) throw new UnauthorizedAccessException("Europe source permission expired during the request.", ex);
                    if (cancelled || (cancel != null && cancel())) throw new OperationCanceledException("Europe source request cancelled.", ex);
                    if (expired) throw new IOException("Europe source exceeded its time budget.", ex);
                    var response = ex.Response as HttpWebResponse;
                    if (response != null) using (response)
                    {
                        // On 429 or 503, the cooldown is stored on the gate so that later calls
                        // wait or fail fast instead of retrying.
                        if ((int)response.StatusCode == 429 || response.StatusCode == HttpStatusCode.ServiceUnavailable)
                        {
                            gate.Next = OpportunityHttp.RetryAfterUtc(response.Headers["Retry-After"] ?? "", DateTime.UtcNow);
                            throw new IOException("Official Europe source requested Retry-After cooldown until "+gate.Next.ToString("u",CultureInfo.InvariantCulture)+". No automatic retry was performed.", ex);
                        }
                    }
                    // Other web errors propagate unchanged.
                    throw;
                }
                finally { abortTimer.Dispose(); }
            }
            finally { if (gate.Next<DateTime.UtcNow.AddMilliseconds(400))gate.Next=DateTime.UtcNow.AddMilliseconds(400); Monitor.Exit(gate.Sync); }
        }
    }

    public sealed class OpportunitySourceField
    {
        /// <summary>
        /// All four fields start empty rather than null.
        /// </summary>
        public string Name = "", Language = "", Value = "", Locator = "";
    }

    public sealed class TedQuery
    {
        public bool Historical;
        public DateTime From, To;
        public string Country = "", Keywords = "", Category = "";
        /// <summary>
        /// Defaults to 3 pages of 25 results, and the strings start empty.
        /// </summary>
        public int MaxPages = 3, PageSize = 25;
    }
}
