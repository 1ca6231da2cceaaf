using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ValroLor
{
    /// <summary>
    /// Looks for a newer release of the application: once when started, then again whenever the
    /// last check is more than CheckEvery old. The transport returns the release service's answer,
    /// a JSON object {"version":"1.2.3.4","url":"https://..."}; the check runs off the UI thread
    /// and its result is applied through dispatch, so Phase, Latest and Changed only change on
    /// the owner's thread. A failed or garbled answer gives Unavailable.
    /// </summary>
    internal sealed class ApplicationUpdateMonitor : IDisposable
    {
        static string endpointBase;
        internal static string ReleaseUrl { get { return (endpointBase ?? "https://brivador.example") + "/api/app/latest"; } }

        /// Redirects the release check at another base address; only https, or http on this computer.
        internal static string EndpointBase
        {
            get { return endpointBase; }
            set
            {
                Uri target;
                if (value != null && (!Uri.TryCreate(value, UriKind.Absolute, out target) || !CatalogueDownload.Allowed(target)
                    || target.Query.Length > 0 || target.Fragment.Length > 0))
                    throw new ArgumentException("The release endpoint must be https, or http on this computer (127.0.0.1 / localhost).");
                endpointBase = value == null ? null : value.TrimEnd('/');
            }
        }
        internal const int MaxAnswerBytes = 4096;
        internal static int TimeoutMs = 15000;
        internal static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);
        static readonly TimeSpan Poll = TimeSpan.FromMinutes(5);

        readonly Version current;
        readonly Func<Func<bool>, string> transport;
        readonly Func<DateTime> clock;
        readonly Action<string> openUrl;
        readonly Action<Action> dispatch;
        System.Threading.Timer timer;
        int running;
        volatile bool disposed;

        internal event EventHandler Changed;
        internal ApplicationUpdatePhase Phase { get; private set; }
        internal Version Current { get { return current; } }
        internal Version Latest { get; private set; }
        internal string DownloadUrl { get; private set; }
        /// <summary>When the last check ended (UTC from the clock); MinValue before the first.</summary>
        internal DateTime CheckedAt { get; private set; }

        internal ApplicationUpdateMonitor(Version current, Func<Func<bool>, string> transport,
            Func<DateTime> clock, Action<string> openUrl, Action<Action> dispatch)
        {
            this.current = current ?? new Version(0, 0);
            this.transport = transport;
            this.clock = clock;
            this.openUrl = openUrl;
            this.dispatch = dispatch;
            Phase = ApplicationUpdatePhase.NotChecked;
            CheckedAt = DateTime.MinValue;
        }

        /// <summary>Starts the first check at once and the periodic look at the check's age.</summary>
        internal void Start()
        {
            if (disposed || timer != null) return;
            timer = new System.Threading.Timer(delegate { CheckIfDue(); }, null, TimeSpan.Zero, Poll);
        }

        void CheckIfDue()
        {
            if (disposed) return;
            DateTime last = CheckedAt;
            if (last != DateTime.MinValue && clock() - last < CheckEvery) return;
            Check();
        }

        /// <summary>Runs one check on the calling (worker) thread unless one is already running.</summary>
        void Check()
        {
            if (Interlocked.CompareExchange(ref running, 1, 0) != 0) return;
            try
            {
                dispatch(delegate { if (!disposed) { Phase = ApplicationUpdatePhase.Checking; Raise(); } });
                Version latest = null;
                string url = null;
                try
                {
                    string answer = transport(delegate { return disposed; });
                    if (!disposed) Read(answer, out latest, out url);
                }
                catch (Exception)
                {
                    latest = null;
                }
                if (disposed) return;
                DateTime at = clock();
                Version found = latest;
                string link = url;
                dispatch(delegate
                {
                    if (disposed) return;
                    CheckedAt = at;
                    Latest = found;
                    DownloadUrl = link;
                    Phase = found == null ? ApplicationUpdatePhase.Unavailable
                        : found > current ? ApplicationUpdatePhase.Available
                        : ApplicationUpdatePhase.NoNewerRelease;
                    Raise();
                });
            }
            finally { Interlocked.Exchange(ref running, 0); }
        }

        void Raise()
        {
            EventHandler handler = Changed;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reads the release answer. Both keys are required, the version must parse and the
        /// download address must be https (or http on this computer); anything else leaves
        /// latest null.
        /// </summary>
        internal static bool Read(string answer, out Version latest, out string url)
        {
            latest = null; url = null;
            if (string.IsNullOrEmpty(answer) || answer.Length > MaxAnswerBytes) return false;
            Dictionary<string, object> document;
            try { document = new CatalogueDownload.ManifestJson(answer).Document() as Dictionary<string, object>; }
            catch (FormatException) { return false; }
            object version, link;
            Version parsed;
            Uri uri;
            if (document == null || !document.TryGetValue("version", out version) || !document.TryGetValue("url", out link)
                || !(version is string) || !(link is string) || !Version.TryParse((string)version, out parsed)
                || !Uri.TryCreate((string)link, UriKind.Absolute, out uri) || !CatalogueDownload.Allowed(uri))
                return false;
            latest = parsed;
            url = uri.AbsoluteUri;
            return true;
        }

        /// <summary>Opens the download page of an available release.</summary>
        internal void Open()
        {
            if (Phase == ApplicationUpdatePhase.Available && !string.IsNullOrEmpty(DownloadUrl)) openUrl(DownloadUrl);
        }

        /// <summary>
        /// The release service transport: a GET of ReleaseUrl, at most MaxAnswerBytes of UTF-8.
        /// Throws on any failure or in quiet mode, and returns null once stop() is true.
        /// </summary>
        internal static string Fetch(Func<bool> stop)
        {
            if (stop != null && stop()) return null;
            Uri uri = new Uri(ReleaseUrl);
            // Quiet (test) runs never reach the release service; only a loopback address may be contacted.
            if (Quiet.On && !uri.IsLoopback) throw new InvalidOperationException("The release service is not contacted in quiet mode.");
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            request.Accept = "application/json";
            request.Timeout = TimeoutMs;
            request.ReadWriteTimeout = TimeoutMs;
            request.AllowAutoRedirect = false;
            request.UserAgent = "TellelioNordara/" + typeof(ApplicationUpdateMonitor).Assembly.GetName().Version;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK) throw new WebException("Release service answered " + (int)response.StatusCode + ".");
                using (Stream stream = response.GetResponseStream())
                {
                    byte[] buffer = new byte[MaxAnswerBytes + 1];
                    int count = 0, read;
                    while (count < buffer.Length && (read = stream.Read(buffer, count, buffer.Length - count)) > 0)
                    {
                        if (stop != null && stop()) return null;
                        count += read;
                    }
                    if (count > MaxAnswerBytes) throw new InvalidDataException("The release answer is too long.");
                    return new UTF8Encoding(false, true).GetString(buffer, 0, count);
                }
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            System.Threading.Timer t = timer;
            timer = null;
            if (t != null) t.Dispose();
        }
    }
}
