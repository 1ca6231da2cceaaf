using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValroLor
{
    /// <summary>
    /// The Secure payment page of the hotel view: the provider's checkout page in a browser, with
    /// "Refresh reservation status" (Returned) and "Close" (Closed) once the user is done there.
    /// Whether the booking was paid is only ever read from the booking status afterwards.
    /// </summary>
    internal sealed class FairHotelPaymentView : UserControl
    {
        readonly Label note;
        readonly Panel host;
        IFairHotelPaymentBrowser browser;
        internal event Action Closed, Returned;

        internal FairHotelPaymentView()
        {
            Name = "hotelPaymentPanel"; Dock = DockStyle.Fill;
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Padding = new Padding(4) };
            var back = new Button { Name = "hotelPaymentReturn", Text = L.T("hotelRefreshStatus"), AutoSize = true, UseMnemonic = false, UseVisualStyleBackColor = true };
            var close = new Button { Name = "hotelPaymentClose", Text = L.T("hotelPhotoClose"), AutoSize = true, UseMnemonic = false, UseVisualStyleBackColor = true };
            note = new Label { AutoSize = true, UseMnemonic = false, Text = L.T("hotelStepPayment"), Margin = new Padding(8, 8, 3, 3), MaximumSize = new Size(700, 0) };
            back.Click += delegate { var handler = Returned; if (handler != null) handler(); };
            close.Click += delegate { var handler = Closed; if (handler != null) handler(); };
            bar.Controls.Add(back); bar.Controls.Add(close); bar.Controls.Add(note);
            host = new Panel { Dock = DockStyle.Fill };
            Controls.Add(host); Controls.Add(bar);
        }

        /// <summary>
        /// Opens the checkout page of the booking. An unsafe page or an invalid booking token
        /// opens nothing and says that payment cannot be shown.
        /// </summary>
        internal void ShowPayment(string checkoutUrl, string bookingToken)
        {
            ClearBrowser();
            if (!FairHotels.SafePaymentUrl(checkoutUrl) || !FairHotels.ValidToken(bookingToken)) { Unavailable(); return; }
            var created = new FairHotelPaymentBrowser();
            created.Failed += delegate { if (!IsDisposed) Unavailable(); };
            browser = created;
            host.Controls.Add(browser.Control);
            browser.Load(checkoutUrl);
        }

        void Unavailable() { note.Text = L.T("hotelPaymentUnavailable"); note.ForeColor = Color.Firebrick; }

        void ClearBrowser()
        {
            if (browser == null) return;
            host.Controls.Remove(browser.Control); browser.Dispose(); browser = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) ClearBrowser();
            base.Dispose(disposing);
        }
    }
}
