// Stand-in for the Microsoft Edge WebView2 control (package Microsoft.Web.WebView2: Microsoft.Web.WebView2.Core and
// .WinForms), whose browser runtime ships only for Windows; the Linux (Mono) build compiles this in its place.
// It holds only the types and members ValroLor calls. No browser engine is rebuilt: a navigation raises the control's
// events in the runtime's order (NavigationStarting, the document's WebResourceRequested, NavigationCompleted) on the
// UI thread after Navigate returns, and keeps the page's HTML: the answer a WebResourceRequested handler gives, or the
// file of a file: address (other addresses open without content). The page runs no script and asks for no
// permission, window or download. The control draws that HTML through Debian's `wkhtmltoimage` (package wkhtmltopdf)
// and PrintToPdfAsync hands it to `wkhtmltopdf`, both with local files and, when scripts are off, JavaScript refused;
// ShowPrintUI prints it on the default printer (`lp`). A page without HTML stays blank.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Nothing in this stub throws this exception, whereas the runtime's initialization throws it
    /// when no WebView2 runtime is installed.
    /// </summary>
    public class WebView2RuntimeNotFoundException : Exception { }

    public enum CoreWebView2WebResourceContext { All = 0 }

    public enum CoreWebView2PermissionState { Default = 0, Deny = 2 }

    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
        /// <summary>
        /// Stored but never read by this stub, whereas the runtime starts an InPrivate session when
        /// it is true.
        /// </summary>
        public bool IsInPrivateModeEnabled { get; set; }
    }

    /// <summary>
    /// Of these settings the stub reads only IsScriptEnabled, to refuse JavaScript in the drawing
    /// and printing tools; the others change nothing here, unlike in the runtime.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool IsScriptEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2PrintSettings
    {
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; } = true;
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; }
        public string Uri { get; }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal Stream Content; internal int StatusCode;
    }

    public class CoreWebView2Environment
    {
        public CoreWebView2PrintSettings CreatePrintSettings() { return new CoreWebView2PrintSettings(); }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            // ReasonPhrase and Headers are dropped, whereas the runtime sends both with the
            // response.
            return new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode };
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success) { IsSuccess = success; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(string uri) { Request = new CoreWebView2WebResourceRequest(uri); }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }

    public class CoreWebView2
    {
        readonly Control owner;
        readonly SynchronizationContext ui;
        readonly List<Regex> filters = new List<Regex>();
        internal Action<string> SourceChanged;
        internal Action<Image> Drawn;
        string html;

        internal CoreWebView2(Control owner, SynchronizationContext ui) { this.owner = owner; this.ui = ui; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Environment Environment { get; } = new CoreWebView2Environment();

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
            // The resource context is ignored, and only the navigated document is checked against
            // the patterns; the runtime also matches a page's images, scripts and other requests
            // by their context.
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase));
        }

        public void Navigate(string uri)
        {
            Uri address = new Uri(uri);
            ui.Post(delegate { Load(uri, address); }, null);
        }

        void Load(string uri, Uri address)
        {
            if (owner.IsDisposed) return;
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false)); return; }
            var request = new CoreWebView2WebResourceRequestedEventArgs(uri);
            if (filters.Any(f => f.IsMatch(uri))) WebResourceRequested?.Invoke(this, request);
            CoreWebView2WebResourceResponse answer = request.Response;
            try
            {
                html = answer != null ? (answer.StatusCode >= 400 ? null : answer.Content == null ? "" : new StreamReader(answer.Content).ReadToEnd())
                    : address.IsFile ? File.ReadAllText(address.LocalPath) : "";
            }
            catch (IOException) { html = null; }
            catch (UnauthorizedAccessException) { html = null; }
            SourceChanged?.Invoke(uri);
            string page = html;
            bool scripts = Settings.IsScriptEnabled;
            Task.Run(() =>
            {
                Image image = Draw(page, scripts);
                ui.Post(delegate { if (owner.IsDisposed || page != html) image?.Dispose(); else Drawn?.Invoke(image); }, null);
            });
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(html != null));
        }

        public Task<bool> PrintToPdfAsync(string ResultFilePath, CoreWebView2PrintSettings printSettings = null)
        {
            string page = html;
            bool scripts = Settings.IsScriptEnabled;
            CoreWebView2PrintSettings settings = printSettings ?? Environment.CreatePrintSettings();
            return Task.Run(() => Print(page, scripts, settings, ResultFilePath));
        }

        public void ShowPrintUI()
        {
            // Prints at once with default settings and shows no dialog, unlike the runtime, which
            // opens its print preview for the user.
            string page = html, file = Path.Combine(Path.GetTempPath(), "webview2-print-" + Guid.NewGuid().ToString("N") + ".pdf");
            bool scripts = Settings.IsScriptEnabled;
            Task.Run(() =>
            {
                if (Print(page, scripts, Environment.CreatePrintSettings(), file))
                    using (Process lp = Process.Start(new ProcessStartInfo("lp", "\"" + file + "\"") { UseShellExecute = false })) lp.WaitForExit();
                File.Delete(file);
            });
        }

        static string Refusals(bool scripts)
        {
            return "-q --disable-local-file-access --load-error-handling ignore --load-media-error-handling ignore" + (scripts ? "" : " --disable-javascript");
        }

        static Image Draw(string page, bool scripts)
        {
            if (string.IsNullOrEmpty(page)) return null;
            string file = Path.Combine(Path.GetTempPath(), "webview2-page-" + Guid.NewGuid().ToString("N") + ".png");
            try { return Run("wkhtmltoimage", Refusals(scripts) + " -f png - \"" + file + "\"", page, file) ? new Bitmap(new MemoryStream(File.ReadAllBytes(file))) : null; }
            finally { File.Delete(file); }
        }

        static bool Print(string page, bool scripts, CoreWebView2PrintSettings settings, string file)
        {
            if (page == null) return false;
            string args = Refusals(scripts) + (settings.ShouldPrintBackgrounds ? " --background" : " --no-background")
                + (settings.ShouldPrintHeaderAndFooter ? " --header-left [title] --header-right [date] --footer-right [page]/[topage]" : "")
                + " - \"" + file + "\"";
            return Run("wkhtmltopdf", args, page, file);
        }

        // wkhtmltopdf and wkhtmltoimage read the page from their input; they exit 1 when a refused resource fails to
        // load, so the written file tells whether the page was made.
        static bool Run(string tool, string args, string page, string file)
        {
            var start = new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true };
            try
            {
                File.Delete(file);
                using (Process p = Process.Start(start))
                {
                    p.ErrorDataReceived += delegate { };
                    p.BeginErrorReadLine();
                    byte[] bytes = Encoding.UTF8.GetBytes(page);
                    p.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                    p.StandardInput.Close();
                    p.WaitForExit();
                }
            }
            catch (System.ComponentModel.Win32Exception) { return false; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            return File.Exists(file) && new FileInfo(file).Length > 0;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : ScrollableControl
    {
        Task init;
        Uri source;
        Image page;

        public WebView2() { AutoScroll = true; }

        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public bool AllowExternalDrop { get; set; } = true;
        public CoreWebView2 CoreWebView2 { get; private set; }

        // Setting Source before the core exists keeps it for the navigation that follows initialization.
        public Uri Source
        {
            get { return source; }
            // Setting Source does not start initialization here. The real control begins creating
            // its core when Source is set, so this stub navigates only after
            // EnsureCoreWebView2Async.
            set { if (CoreWebView2 == null) source = value; else CoreWebView2.Navigate(value.AbsoluteUri); }
        }

        public Task EnsureCoreWebView2Async() { return init ?? (init = Initialize()); }

        // The runtime makes the profile's user data folder before the core exists.
        async Task Initialize()
        {
            if (CreationProperties != null && CreationProperties.UserDataFolder != null) Directory.CreateDirectory(CreationProperties.UserDataFolder);
            await Task.Yield();
            CoreWebView2 = new CoreWebView2(this, SynchronizationContext.Current) { SourceChanged = uri => source = new Uri(uri), Drawn = Show };
            if (source != null) CoreWebView2.Navigate(source.AbsoluteUri);
        }

        // The page's image, drawn at its size and scrolled like the runtime's page.
        void Show(Image image)
        {
            page?.Dispose();
            page = image;
            AutoScrollMinSize = image?.Size ?? Size.Empty;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (page != null) e.Graphics.DrawImage(page, AutoScrollPosition.X, AutoScrollPosition.Y, page.Width, page.Height);
        }
    }
}
