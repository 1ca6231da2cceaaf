using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ValroLor
{
    /// <summary>
    /// Transport and provenance helpers for the two US sources (SAM.gov opportunities and the
    /// Census international trade API). Source URLs are kept key-free: the key is added only to
    /// the request that goes on the wire (SAM api_key=, Census key=) and is scrubbed from every
    /// text that may become evidence.
    /// </summary>
    internal static class OpportunityUsHttp
    {
        internal const string SamUrl = "https://api.sam.gov/opportunities/v2/search";
        internal const string CensusUrl = "https://api.census.gov/data/timeseries/intltrade/imports/hs";
        const int Maximum = 4194304, Seconds = 35;
        const string Removed = "[removed]";
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        static readonly Regex Credential = new Regex("^(?:api[_-]?key|key|authorization|access_token)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex CredentialText = new Regex("(?<![A-Za-z0-9_])(api[_-]?key|key|access_token)=[^&\\s\"'<>]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        sealed class Gate { internal DateTime Next; internal readonly object Sync = new object(); }
        static readonly Gate Sam = new Gate(), Census = new Gate();

        internal static UsSourceResponse GetSam(string url, string key, Func<bool> cancelled) { return Get(CanonicalSamUrl(url), "api_key", key, Sam, cancelled); }
        internal static UsSourceResponse GetCensus(string url, string key, Func<bool> cancelled) { return Get(CanonicalCensusUrl(url), "key", key, Census, cancelled); }

        internal static string CanonicalSamUrl(string url) { return Canonical(url, "api.sam.gov", "/opportunities/v2/search", SamUrl); }
        internal static string CanonicalCensusUrl(string url) { return Canonical(url, "api.census.gov", "/data/timeseries/intltrade/imports/hs", CensusUrl); }

        /// <summary>
        /// The decoded query parameters of a key-free SAM (census false) or Census (census true)
        /// source URL. Credential parameters never appear; a URL outside the route throws
        /// ArgumentException.
        /// </summary>
        internal static Dictionary<string, string> PublicQuery(string url, bool census)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in Pairs(census ? CanonicalCensusUrl(url) : CanonicalSamUrl(url))) result.Add(pair.Key, pair.Value);
            return result;
        }

        /// <summary>
        /// Text with the key (raw, URL-escaped and JSON-escaped) and any key-like query parameter
        /// replaced by "[removed]". Null gives "".
        /// </summary>
        internal static string SafeEvidence(string text, string key)
        {
            string value = text ?? "";
            foreach (string form in KeyForms(key)) value = value.Replace(form, Removed);
            return CredentialText.Replace(value, "$1=" + Removed);
        }

        /// <summary>
        /// JSON response text with the key scrubbed from it. The replacement holds no quote or
        /// backslash, so well-formed JSON stays well-formed.
        /// </summary>
        internal static string SafeJsonEvidence(string json, string key)
        {
            string value = json ?? "";
            foreach (string form in KeyForms(key)) value = value.Replace(form, Removed);
            return CredentialText.Replace(value, "$1=" + Removed);
        }

        static IEnumerable<string> KeyForms(string key)
        {
            if (string.IsNullOrEmpty(key)) return new string[0];
            string json = key.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("/", "\\/");
            return new[] { key, Uri.EscapeDataString(key), json }.Distinct(StringComparer.Ordinal).OrderByDescending(s => s.Length);
        }

        static string Escape(string value) { return Uri.EscapeDataString(value).Replace("%2C", ","); }

        static List<KeyValuePair<string, string>> Pairs(string canonical)
        {
            var result = new List<KeyValuePair<string, string>>();
            int q = canonical.IndexOf('?');
            if (q < 0) return result;
            foreach (string pair in canonical.Substring(q + 1).Split('&'))
            {
                int eq = pair.IndexOf('=');
                result.Add(new KeyValuePair<string, string>(Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq)), eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1))));
            }
            return result;
        }

        /// <summary>
        /// https, the exact host on port 443 and the exact path, no user info or fragment.
        /// Parameters keep their order; credential parameters are dropped, a repeated or empty
        /// name throws; names and values are re-escaped in one form (commas stay literal), so the
        /// canonical form of a canonical URL is itself.
        /// </summary>
        static string Canonical(string url, string host, string path, string endpoint)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps ||
                !string.Equals(uri.DnsSafeHost, host, StringComparison.OrdinalIgnoreCase) || uri.Port != 443 || uri.UserInfo != "" || uri.Fragment != "" || uri.AbsolutePath != path)
                throw new ArgumentException("Source URL is outside the exact official US HTTPS route.");
            var names = new HashSet<string>(StringComparer.Ordinal);
            var parts = new List<string>();
            foreach (string pair in uri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string name = Uri.UnescapeDataString((eq < 0 ? pair : pair.Substring(0, eq)).Replace('+', ' '));
                string value = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                if (Credential.IsMatch(name)) continue;
                if (name.Length == 0 || !names.Add(name)) throw new ArgumentException("Source URL repeats or omits a query parameter name.");
                parts.Add(Escape(name) + "=" + Escape(value));
            }
            return parts.Count == 0 ? endpoint : endpoint + "?" + string.Join("&", parts.ToArray());
        }

        static void Check(Func<bool> cancelled, Stopwatch watch)
        {
            OpportunityAccess.RequireRead();
            if (cancelled != null && cancelled()) throw new OperationCanceledException("US source request cancelled.");
            if (watch.Elapsed.TotalSeconds > Seconds) throw new IOException("US source exceeded its time budget.");
        }

        /// <summary>
        /// One GET per source at a time, at least 400 ms apart, no redirects, 35 s and 4 MiB. Any
        /// HTTP status comes back as a response (the callers decide what they accept); a
        /// 429/503 Retry-After also sets a cooldown for that source.
        /// </summary>
        static UsSourceResponse Get(string canonical, string keyName, string key, Gate gate, Func<bool> cancelled)
        {
            OpportunityAccess.RequireRead();
            if (string.IsNullOrWhiteSpace(key) || key.Length > 4096 || key.Any(char.IsControl)) throw new ArgumentException("Set a protected US source key before requesting data.");
            var uri = new Uri(canonical + (canonical.IndexOf('?') < 0 ? "?" : "&") + keyName + "=" + Uri.EscapeDataString(key));
            var watch = Stopwatch.StartNew();
            Check(cancelled, watch);
            while (!Monitor.TryEnter(gate.Sync, 100)) Check(cancelled, watch);
            try
            {
                Check(cancelled, watch);
                if (gate.Next > DateTime.UtcNow.AddSeconds(5))
                    throw new IOException("Official US source requested a cooldown until " + gate.Next.ToString("u", IC) + ". Retry after that time.");
                while (gate.Next > DateTime.UtcNow) { Check(cancelled, watch); Thread.Sleep(100); }
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(OpportunityHttp.Target(uri));
                request.Method = "GET"; request.AllowAutoRedirect = false;
                request.Timeout = 30000; request.ReadWriteTimeout = 30000;
                request.Accept = "application/json";
                request.UserAgent = "BrivaDor-Opportunities/1.0 (bounded official US research)";
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                request.Credentials = null; request.UseDefaultCredentials = false; request.PreAuthenticate = false; request.CookieContainer = null;
                bool wasCancelled = false, expired = false, denied = false;
                var abortTimer = new System.Threading.Timer(ignored => {
                    try {
                        if (cancelled != null && cancelled()) { wasCancelled = true; request.Abort(); }
                        else if (!PlanAccess.Has("opportunities") || !EmployeeAccess.Has("data.read")) { denied = true; request.Abort(); }
                        else if (watch.Elapsed.TotalSeconds > Seconds) { expired = true; request.Abort(); }
                    } catch { request.Abort(); } }, null, 100, 100);
                try
                {
                    HttpWebResponse response;
                    try { response = (HttpWebResponse)request.GetResponse(); }
                    catch (WebException ex)
                    {
                        if (denied) throw new UnauthorizedAccessException("US source permission expired during the request.", ex);
                        if (wasCancelled || (cancelled != null && cancelled())) throw new OperationCanceledException("US source request cancelled.", ex);
                        if (expired) throw new IOException("US source exceeded its time budget.", ex);
                        response = ex.Response as HttpWebResponse;
                        if (response == null) throw new IOException("US source could not be reached.", ex);
                        if ((int)response.StatusCode == 429 || response.StatusCode == HttpStatusCode.ServiceUnavailable)
                            gate.Next = OpportunityHttp.RetryAfterUtc(response.Headers["Retry-After"] ?? "", DateTime.UtcNow);
                    }
                    using (response)
                    {
                        var result = new UsSourceResponse { StatusCode = (int)response.StatusCode, ContentType = response.ContentType ?? "" };
                        if (response.ContentLength > Maximum) throw new InvalidDataException("US source response exceeds the 4 MiB budget.");
                        using (var stream = response.GetResponseStream())
                        using (var buffer = new MemoryStream())
                        {
                            byte[] chunk = new byte[8192];
                            for (;;)
                            {
                                Check(cancelled, watch);
                                int count = stream.Read(chunk, 0, chunk.Length); if (count == 0) break;
                                if (buffer.Length + count > Maximum) throw new InvalidDataException("US source response exceeds the 4 MiB budget.");
                                buffer.Write(chunk, 0, count);
                            }
                            Check(cancelled, watch);
                            // Strict UTF-8: invalid bytes throw instead of becoming replacement
                            // characters. The key is scrubbed before the body leaves here.
                            result.Body = SafeJsonEvidence(new UTF8Encoding(false, true).GetString(buffer.ToArray()), key);
                        }
                        return result;
                    }
                }
                catch (WebException ex)
                {
                    if (denied) throw new UnauthorizedAccessException("US source permission expired during the request.", ex);
                    if (wasCancelled || (cancelled != null && cancelled())) throw new OperationCanceledException("US source request cancelled.", ex);
                    if (expired) throw new IOException("US source exceeded its time budget.", ex);
                    throw new IOException("US source request failed.", ex);
                }
                finally { abortTimer.Dispose(); }
            }
            finally { if (gate.Next < DateTime.UtcNow.AddMilliseconds(400)) gate.Next = DateTime.UtcNow.AddMilliseconds(400); Monitor.Exit(gate.Sync); }
        }
    }
}
