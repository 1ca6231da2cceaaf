using System;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValroLor
{
    /// <summary>
    /// Fetches the latest reference rate from the order currency to the stock currency (through
    /// LandedFx), shows it with its provider date and source, and returns it as Result when the
    /// user applies it. Result stays null on cancel, failure or when the draft changed meanwhile.
    /// </summary>
    internal sealed class PurchaseOnlineRateForm : Form
    {
        readonly string currency, stockCurrency;
        readonly Func<bool> stillCurrent;
        readonly Label status = new Label { Dock = DockStyle.Fill, Padding = new Padding(8), AutoSize = false };
        readonly Button use = new Button { Text = PurchaseText.T("poOnlineUse"), AutoSize = true, Height = 25, Enabled = false };
        CurrencyRate quote;
        public CurrencyRate Result { get; private set; }

        internal PurchaseOnlineRateForm(string currency, string stockCurrency, Func<bool> stillCurrent, Font font)
        {
            this.currency = PurchaseStore.CanonicalCurrency(currency);
            this.stockCurrency = PurchaseStore.CanonicalCurrency(stockCurrency);
            this.stillCurrent = stillCurrent ?? (() => true);
            Text = PurchaseText.T("poOnlineTitle");
            Font = font; Width = 520; Height = 300; MinimumSize = new Size(420, 260);
            StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            var note = new Label { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(8, 0, 8, 0), Text = PurchaseText.T("poOnlineNote") + "\r\n" + PurchaseText.T("poOnlineAttribution") };
            var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(8, 5, 8, 5), FlowDirection = FlowDirection.RightToLeft };
            var close = new Button { Text = PurchaseText.T("poOnlineClose"), Width = 85, Height = 25, DialogResult = DialogResult.Cancel };
            use.Click += delegate
            {
                // The draft may have changed while the dialog was open; a stale quote is not handed back.
                if (quote == null || !this.stillCurrent()) { status.Text = PurchaseText.T("poErrChanged"); use.Enabled = false; return; }
                Result = quote; DialogResult = DialogResult.OK;
            };
            footer.Controls.AddRange(new Control[] { close, use });
            Controls.Add(status); Controls.Add(note); Controls.Add(footer);
            CancelButton = close; AcceptButton = use;
            Shown += delegate { Fetch(); };
        }

        void Fetch()
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(currency, "^[A-Z]{3}$") || !System.Text.RegularExpressions.Regex.IsMatch(stockCurrency, "^[A-Z]{3}$") || currency == stockCurrency)
            { status.Text = PurchaseText.T("poOnlinePair"); return; }
            status.Text = PurchaseText.T("poOnlineLoading");
            string from = currency, to = stockCurrency;
            Task.Run(() => LandedFx.Latest("", from)).ContinueWith(t =>
            {
                if (IsDisposed || Disposing) return;
                try { BeginInvoke((Action)(() => ShowQuote(t))); }
                catch (InvalidOperationException) { } // the dialog closed before the answer came
            });
        }

        void ShowQuote(Task<FxQuote> t)
        {
            if (IsDisposed) return;
            if (t.IsFaulted || t.Result == null) { status.Text = PurchaseText.T("poOnlineUnavailable"); return; }
            FxQuote q = t.Result;
            decimal rate; DateTime date;
            // The rate must be positive, dated in yyyy-MM-dd no later than today and name a source.
            if (!q.Rates.TryGetValue(stockCurrency, out rate) || rate <= 0 || rate > 1000000000m ||
                !DateTime.TryParseExact(q.Date ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ||
                date > DateTime.Today || string.IsNullOrWhiteSpace(q.Source))
            { status.Text = PurchaseText.T("poOnlineInvalid"); return; }
            quote = new CurrencyRate { Currency = currency, BaseCurrency = stockCurrency, Rate = rate, Date = q.Date, Source = q.Source };
            status.Text = string.Format(PurchaseText.T("poOnlineResult"), currency,
                rate.ToString("0.############################", CultureInfo.CurrentCulture), stockCurrency, q.Date, q.Source);
            use.Enabled = stillCurrent();
        }
    }
}
