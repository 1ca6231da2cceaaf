/*
 * Fetches documents from a fixed set of official HTTPS routes: PNCP API paths and ComexStat import
 * CSV files. Read checks the URL, serializes requests per source behind a gate, sends a plain GET
 * (no redirects, cookies or credentials) to the address chosen by Target, and hands the body to a
 * caller-supplied parser through a BoundedStream that enforces size, time and cancellation limits.
 * The gate keeps requests to one source at least 400 ms apart and stores the Retry-After cooldown
 * after a 429 or 503 response. Json is the PNCP wrapper; it requires a JSON content type and turns
 * 204 into an empty page.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ValroLor
{
    internal static class OpportunityHttp
    {
        /// <summary>
        /// PNCP requests share this gate; every other accepted URL, which is a ComexStat CSV, uses
        /// ComexGate. Each source is therefore throttled independently.
        /// </summary>
        private static readonly SourceGate PncpGate = new SourceGate();
        private static readonly SourceGate ComexGate = new SourceGate();
        /// <summary>
        /// Gate is held for the whole request. Next is the earliest UTC time the next request to
        /// that source may start.
        /// </summary>
        private sealed class SourceGate { internal readonly object Gate = new object(); internal DateTime Next = DateTime.MinValue; }
        /// <summary>
        /// The host is compared case-insensitively. The scheme, default port 443 and absence of
        /// user info must match exactly.
        /// </summary>
        internal static bool PncpHost(Uri uri) { return uri.Scheme == Uri.UriSchemeHttps && String.Equals(uri.DnsSafeHost, "pncp.gov.br", StringComparison.OrdinalIgnoreCase) && uri.Port == 443 && uri.UserInfo == ""; }
        /// <summary>
        /// PNCP URLs may carry a query but no fragment and must sit under one of three API
        /// prefixes. Any other URL must be a query-less ComexStat path ending in IMP_ plus four
        /// digits and .csv, with the host compared ordinally.
        /// </summary>
        private static bool Trusted(Uri uri) { if (PncpHost(uri)) return uri.Fragment == "" && (uri.AbsolutePath.StartsWith("/api/consulta/v1/", StringComparison.Ordinal) || uri.AbsolutePath.StartsWith("/api/pncp/v1/", StringComparison.Ordinal) || uri.AbsolutePath.StartsWith("/pncp-api/v1/", StringComparison.Ordinal)); return uri.Scheme == Uri.UriSchemeHttps && uri.DnsSafeHost == "balanca.mdic.gov.br" && uri.Port == 443 && uri.UserInfo == "" && uri.Query == "" && uri.Fragment == "" && System.Text.RegularExpressions.Regex.IsMatch(uri.AbsolutePath, "^/balanca/bd/comexstat-bd/ncm/IMP_[0-9]{4}\\.csv$"); }
        /// <summary>
        /// Maps a real host to its override base. It is locked on itself because SetEndpointBase
        /// and Target may run on different threads.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> Bases = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Points the requests for one real host of the opportunity and market sources at another base (null
        /// restores the real host); like LicenseGate.EndpointBase only https, or http on this computer, is accepted.
        /// The checks above still run on the real address; only the request goes to base + path and query.
        /// </summary>
        internal static void SetEndpointBase(string host, string value) { Uri target; if (value != null && (!Uri.TryCreate(value, UriKind.Absolute, out target) || !CatalogueDownload.Allowed(target) || target.Query.Length > 0 || target.Fragment.Length > 0)) throw new ArgumentException("A source endpoint must be https, or http on this computer (127.0.0.1 / localhost)."); lock (Bases) { if (value == null) Bases.Remove(host); else Bases[host] = value.TrimEnd('/'); } }
        internal static Uri Target(Uri real) { string value; lock (Bases) if (!Bases.TryGetValue(real.DnsSafeHost, out value)) return real; return new Uri(value + real.PathAndQuery); }
        private static void Cancel(Func<bool> cancelled) { if (cancelled != null && cancelled()) throw new OperationCanceledException("Source request cancelled."); }
        /// <summary>
        /// Integer seconds are clamped to at least 1 and kept below DateTime.MaxValue: "0" gives
        /// now+1 s and "120" gives now+120 s. An HTTP date is read as UTC, and a past date gives
        /// now+1 s. Anything unparseable, including an empty header, gives now+10 s.
        /// </summary>
        internal static DateTime RetryAfterUtc(string raw, DateTime nowUtc) { long seconds; if (Int64.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out seconds)) return nowUtc.AddSeconds(Math.Min(Math.Max(1L, seconds), (DateTime.MaxValue - nowUtc).TotalSeconds - 1)); DateTime at; if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out at)) return at > nowUtc ? at : nowUtc.AddSeconds(1); return nowUtc.AddSeconds(10); }
        internal static string Json(string url, Func<bool> cancelled)
        {
            // Uses a 4 MiB, 35-second budget. The strict UTF-8 decoder throws on invalid bytes
            // instead of substituting characters.
            return Read(url, 4 * 1024 * 1024, 35, cancelled, delegate(System.Net.HttpWebResponse response, Stream stream) { if (response.StatusCode == System.Net.HttpStatusCode.NoContent) return "{\"data\":[],\"totalPaginas\":0,\"numeroPagina\":1,\"empty\":true}"; if ((response.ContentType ?? "").IndexOf("json", StringComparison.OrdinalIgnoreCase) < 0) throw new FormatException("Expected PNCP JSON; an HTML/error document is not a successful empty result."); using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), true, 8192)) return reader.ReadToEnd(); });
        }
        internal static T Read<T>(string url, long maximum, int seconds, Func<bool> cancelled, Func<System.Net.HttpWebResponse, Stream, T> read)
        {
            // The URL is validated before the gate is taken, so rejected URLs never delay or
            // throttle others.
            Uri uri; if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !Trusted(uri)) throw new ArgumentException("Source URL is outside the verified official HTTPS routes.");
            // Waiting in 100 ms slices lets a caller cancel while another request holds the gate.
            SourceGate gate = PncpHost(uri) ? PncpGate : ComexGate; Cancel(cancelled); while (!System.Threading.Monitor.TryEnter(gate.Gate, 100)) Cancel(cancelled);
            // A cooldown more than 5 s away fails immediately instead of blocking. Shorter waits
            // are slept out in 100 ms steps that remain cancellable.
            try { if (gate.Next > DateTime.UtcNow.AddSeconds(5)) throw new IOException("Official source requested a cooldown until " + gate.Next.ToString("u", CultureInfo.InvariantCulture) + ". Retry after that time."); while (DateTime.UtcNow < gate.Next) { Cancel(cancelled); System.Threading.Thread.Sleep(100); } Cancel(cancelled);
            // This adds TLS 1.2 to the process-wide protocol set without removing the others
            // already enabled.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            // Redirects are disabled so a 3xx status reaches the check below and is refused rather
            // than followed to another host.
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(Target(uri)); request.Method = "GET"; request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000; request.UserAgent = "SampleTrader-Opportunities/1.0 (bounded public source research)"; request.Accept = "application/json, text/csv, application/pdf, application/octet-stream;q=0.8"; request.AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate; request.Credentials = null; request.PreAuthenticate = false; request.CookieContainer = null;
            // The timer polls every 100 ms and aborts the request on cancellation or once the
            // overall budget passes. The flags tell the catch below which of the two caused the
            // WebException. The stopwatch covers connecting as well as reading the body.
            var watch = System.Diagnostics.Stopwatch.StartNew(); bool wasCancelled = false; bool expired = false; System.Threading.TimerCallback poll = delegate { try { if (cancelled != null && cancelled()) { wasCancelled = true; request.Abort(); } else if (watch.Elapsed.TotalSeconds > seconds) { expired = true; request.Abort(); } } catch { request.Abort(); } };
            using (var timer = new System.Threading.Timer(poll, null, 100, 100))
            {
                // An unknown ContentLength (-1) passes the length check, and BoundedStream still
                // enforces the limit. In the catch, cancellation is checked first, then expiry,
                // then 429/503, which sets gate.Next. Any other WebException is rethrown
                // unchanged. The finally afterwards pushes Next at least 400 ms ahead.
                try { using (var response = (System.Net.HttpWebResponse)request.GetResponse()) { if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400) throw new FormatException("Source redirect refused; no alternate attachment host was contacted."); if (response.ContentLength > maximum) throw new FormatException("Source response exceeds the download budget."); using (var stream = response.GetResponseStream()) using (var bounded = new BoundedStream(stream, maximum, watch, seconds, cancelled)) { T parsed = read(response, bounded); Cancel(cancelled); return parsed; } } } catch (System.Net.WebException exception) { if (wasCancelled || (cancelled != null && cancelled())) throw new OperationCanceledException("Source request cancelled."); if (expired) throw new IOException("Source request exceeded its time budget.", exception); var response = exception.Response as System.Net.HttpWebResponse; if (response != null) using (response) if (response.StatusCode == (System.Net.HttpStatusCode)429 || response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable) { gate.Next = RetryAfterUtc(response.Headers["Retry-After"] ?? "", DateTime.UtcNow); throw new IOException("Official source is rate-limited/unavailable. Retry later; Retry-After respected. No automatic retry was performed.", exception); } throw; }
            }
            } finally { if (gate.Next < DateTime.UtcNow.AddMilliseconds(400)) gate.Next = DateTime.UtcNow.AddMilliseconds(400); System.Threading.Monitor.Exit(gate.Gate); }
        }
        /// <summary>
        /// Wraps the response stream so a parser that reads slowly or endlessly still hits the
        /// limits.
        /// </summary>
        private sealed class BoundedStream : Stream
        {
            private readonly Stream source; private readonly long max; private readonly System.Diagnostics.Stopwatch watch; private readonly int seconds; private readonly Func<bool> cancelled; private long count;
            internal BoundedStream(Stream source, long max, System.Diagnostics.Stopwatch watch, int seconds, Func<bool> cancelled) { this.source = source; this.max = max; this.watch = watch; this.seconds = seconds; this.cancelled = cancelled; }
            /// <summary>
            /// Cancellation and elapsed time are checked before each read, and size after it. With
            /// a 4 MiB maximum, the read that brings the count to 4 MiB + 1 throws.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int length) { Cancel(cancelled); if (watch.Elapsed.TotalSeconds > seconds) throw new IOException("Source stream exceeded its time budget."); int read = source.Read(buffer, offset, length); count += read; if (count > max) throw new IOException("Source stream exceeded its size budget."); return read; }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            /// <summary>
            /// Reports the bytes read so far, which is the only position a forward-only stream can
            /// give.
            /// </summary>
            public override long Position { get { return count; } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int length) { throw new NotSupportedException(); }
        }
    }
}
