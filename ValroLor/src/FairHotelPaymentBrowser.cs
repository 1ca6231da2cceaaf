using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor
{
    /// <summary>
    /// WebView2 host of the payment provider's checkout page. Only pages that pass
    /// FairHotels.SafePaymentUrl are opened or followed; pop-up windows, permissions and
    /// downloads are refused. Failed is raised when the browser runtime cannot start.
    /// </summary>
    internal sealed class FairHotelPaymentBrowser : IFairHotelPaymentBrowser
    {
        readonly WebView2 view;
        internal event Action<Exception> Failed;

        internal FairHotelPaymentBrowser()
        {
            view = new WebView2 { Name = "hotelPaymentView", Dock = DockStyle.Fill, AllowExternalDrop = false };
            view.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = Path.Combine(Path.GetTempPath(), "KKHotelPaymentBrowser") };
        }

        public Control Control { get { return view; } }

        public void Load(string url)
        {
            if (!FairHotels.SafePaymentUrl(url)) throw new ArgumentException(L.T("hotelPaymentUnavailable"));
            Open(url);
        }

        // Any failure, including a missing WebView2 runtime, is reported through Failed: an
        // async void method must not let an exception escape.
        async void Open(string url)
        {
            try
            {
                await view.EnsureCoreWebView2Async();
                if (view.IsDisposed) return;
                view.CoreWebView2.Settings.AreDevToolsEnabled = false;
                view.CoreWebView2.Settings.IsWebMessageEnabled = false;
                view.CoreWebView2.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
                view.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                view.CoreWebView2.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
                view.CoreWebView2.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) { if (!FairHotels.SafePaymentUrl(e.Uri)) e.Cancel = true; };
                view.Source = new Uri(url);
            }
            catch (Exception ex)
            {
                var failed = Failed;
                if (failed != null && !view.IsDisposed) failed(ex);
            }
        }

        public void Dispose() { view.Dispose(); }
    }
}
