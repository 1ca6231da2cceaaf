/*
 * Fetches exchange rates from an online quote service into the open shipment's invoice, expense
 * and customs conversions, re-labels the landed tab for the current language, and routes tour
 * requests for logistics tabs. FetchRates pushes header edits into the model, takes one USD-based
 * quote, and derives every other currency pair from it as a cross rate. It leaves manual or locked
 * conversions alone and names them in the closing message. ApplyLandedLanguage rebuilds combo
 * lists and grid headers while the busy flag holds off change handlers, then redraws the open
 * shipment, or starts a new one when none is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        /// <summary>Fetches the latest rates and fills in what is missing; keeps the manual ones.</summary>
        private void FetchRates()
        {
            RequireLandedWrite();
            PlanAccess.Require("multicurrency");
            if (Locked()) return;
            // Header edits on screen reach the model first, so the currency pairs read below are
            // current.
            HeaderChanged();
            // A missing setting leaves the key null, and it is passed on as is.
            string key; ims.Settings.TryGetValue("fx.apikey", out key);
            try
            {
                // The wait cursor is reset after the quote arrives and in both catch blocks, so a
                // failure does not leave it showing.
                Cursor.Current = Cursors.WaitCursor;
                // The call returns the quote directly and blocks the form until it does; failures
                // surface as exceptions handled below.
                FxQuote q = LandedFx.Latest(key, "USD");
                // the fetch waits on the network; re-run the same guards before changing the open shipment
                Dictionary<string, decimal> rates = q.Rates; string date = q.Date;
                RequireLandedWrite();
                PlanAccess.Require("multicurrency");
                Cursor.Current = Cursors.Default;
                // The quote is USD-based, so USD is pinned at 1 to let any pair involving USD
                // resolve.
                rates["USD"] = 1m;
                string rep = lcCur.ReportCurrency, src = q.Source + " " + date;
                int n = 0; var kept = new List<string>();
                // Both figures are per USD, so from→to is b/a, rounded to six places. For example,
                // EUR 0.9 and GBP 0.8 give EUR→GBP 0.8/0.9 = 0.888889. A missing or non-positive
                // figure gives 0, and callers treat 0 as no rate.
                Func<string, string, decimal> cross = (from, to) =>
                {
                    decimal a, b;
                    return rates.TryGetValue(from, out a) && rates.TryGetValue(to, out b) && a > 0 && b > 0
                        ? Math.Round(b / a, 6, MidpointRounding.AwayFromZero) : 0;
                };
                // a rate the customer typed (or already confirmed with Fetch) is never overwritten
                Func<FxRate, bool> manual = f => f != null && f.Rate > 0 && (f.Source ?? "").StartsWith("manual", StringComparison.Ordinal);
                if (lcCur.InvoiceCurrency != rep)
                {
                    decimal r = cross(lcCur.InvoiceCurrency, rep);
                    // the invoice rate is what the money column computes from: never overwrite a manual one
                    if (manual(lcCur.InvoiceFx)) kept.Add(L.T("lcInvRate"));
                    else if (r > 0) { lcCur.InvoiceFx = new FxRate { From = lcCur.InvoiceCurrency, To = rep, Rate = r, Date = date, Source = src }; n++; }
                }
                // actual and manual conversions are kept; the service only fills the rest
                foreach (Expense x in lcCur.Expenses.Where(x => x.Currency != rep && x.Currency != ""))
                {
                    // A rate is locked only when it is positive and runs from the expense currency
                    // to the report currency. A locked rate is kept if the expense has an actual
                    // or the rate is manual. Any other rate, including a reversed or zero one, is
                    // replaced when a cross rate exists.
                    bool locked = x.Fx != null && x.Fx.Rate > 0 && x.Fx.From == x.Currency && x.Fx.To == rep;
                    if (locked && (x.IsActual || manual(x.Fx)))
                    {
                        // Kept expenses are named only when their current amount is not zero, so
                        // empty lines do not crowd the message.
                        if (x.Current != 0) kept.Add(ExpenseDisplayName(x));
                        continue;
                    }
                    decimal r = cross(x.Currency, rep);
                    if (r > 0) { x.Fx = new FxRate { From = x.Currency, To = rep, Rate = r, Date = date, Source = src }; n++; }
                }
                // the customs declaration leg converts the other way: report amounts into customs currency
                if (lcCur.CustomsCurrency != rep)
                {
                    // Unlike the invoice and expense rates, any positive report→customs rate is
                    // kept, manual or not.
                    bool locked = lcCur.CustomsFx != null && lcCur.CustomsFx.Rate > 0 && lcCur.CustomsFx.From == rep && lcCur.CustomsFx.To == lcCur.CustomsCurrency;
                    decimal r2 = cross(rep, lcCur.CustomsCurrency);
                    if (locked) kept.Add(L.T("lcCustRate"));
                    else if (r2 > 0) { lcCur.CustomsFx = new FxRate { From = rep, To = lcCur.CustomsCurrency, Rate = r2, Date = date,
                        Source = src + " (replace with the customs rate of the declaration date)" }; n++; }
                }
                // Per-line customs rates are never changed here; they are only listed as kept.
                if (lcCur.CustomsRates.Count > 0) kept.Add(L.T("lcCustRates").TrimEnd('.'));
                // The shipment is marked changed only when at least one rate was written.
                if (n > 0) Touched();
                LoadShipmentIntoScreen(); // before the summary, so a failure above can never say the rates were updated
                string done = L.F("lcRatesDone", n, date);
                // The kept list is deduplicated and capped at 12 names, with an ellipsis when more
                // exist.
                if (kept.Count > 0) done += "\r\n\r\n" + L.F("lcRatesKept", string.Join(", ", kept.Distinct().Take(12).ToArray()) + (kept.Distinct().Count() > 12 ? "..." : ""));
                done += "\r\n\r\n" + L.T("lcRatesBy");
                Quiet.Box(done, "Brightpath Labs");
            }
            catch (FxException fe)
            {
                Cursor.Current = Cursors.Default;
                // Offline, unsupported-currency and other service failures each get their own
                // message.
                Warn(fe.Kind == FxFail.Offline ? L.T("lcFxOffline")
                    : fe.Kind == FxFail.Currency ? L.F("lcFxCurrency", fe.Detail) : L.F("lcFxService", fe.Detail));
                // When the invoice rate is needed, focus moves to its box so it can be typed by
                // hand.
                if (lcCur != null && lcCur.InvoiceCurrency != lcCur.ReportCurrency && lcInvRate.CanFocus) lcInvRate.Focus();
            }
            catch (Exception ex)
            {
                Cursor.Current = Cursors.Default;
                Warn(L.F("lcFxService", ex.Message));
            }
        }

        // ---------- localization ----------

        private void ApplyLandedLanguage()
        {
            if (pgLanded == null) return;
            pgLanded.Text = L.T("tabLanded");
            lcNew.Text = L.T("btnNew"); lcSave.Text = L.T("btnSave"); lcScenario.Text = L.T("lcScenario");
            lcCompare.Text = L.T("lcCompare"); lcHistory.Text = L.T("lcHistory");
            lcFinal.Text = L.T("lcFinal"); lcReceive.Text = L.T("lcReceive"); lcRates.Text = L.T("lcRates");
            lcLTerm.Text = L.T("lcTermShort"); lcLPlace.Text = L.T("lcPlace"); lcLMode.Text = L.T("lcMode");
            lcLRole.Text = L.T("lcRole");
            lcLOrigin.Text = L.T("lcOrigin"); lcLDest.Text = L.T("lcDest"); lcLSupplier.Text = L.T("fSupplier");
            lcLCur.Text = L.T("lcCurrencies"); lcLInvRate.Text = L.T("lcInvRate");
            // Clearing and refilling the combos changes their selection; the busy flag keeps those
            // changes from being handled as header edits.
            lcBusy = true;
            try
            {
                ApplyLandedCountries();
                // The name is replaced only when both the box and the stored name are among the
                // placeholder texts from L.All.
                if (lcCur != null && L.All("lcNewName").Contains(lcName.Text) && L.All("lcNewName").Contains(lcCur.Name))
                    lcName.Text = L.T("lcNewName"); // only the placeholder, never a name the customer typed
                // Each selected index is saved before the refill and restored after it, which
                // relies on the enum order staying the same. Place kind and role fall back to 0,
                // while mode stays unselected if it had no selection.
                int kk = lcPlaceKind.SelectedIndex; lcPlaceKind.Items.Clear();
                foreach (PlaceKind k in Enum.GetValues(typeof(PlaceKind))) lcPlaceKind.Items.Add(L.T("lcPK_" + k));
                lcPlaceKind.SelectedIndex = kk < 0 ? 0 : kk;
                int mm = lcMode.SelectedIndex; lcMode.Items.Clear();
                foreach (TransportMode m in Enum.GetValues(typeof(TransportMode))) lcMode.Items.Add(L.T("lcMode_" + m));
                if (mm >= 0) lcMode.SelectedIndex = mm;
                int rr = lcRole.SelectedIndex; lcRole.Items.Clear();
                lcRole.Items.Add(L.T("lcBuyer")); lcRole.Items.Add(L.T("lcSeller"));
                lcRole.SelectedIndex = rr < 0 ? 0 : rr;
            }
            finally { lcBusy = false; }
            lcTabExp.Text = L.T("lcTabExp"); lcTabLines.Text = L.T("lcTabLines"); lcTabTax.Text = L.T("lcTabTax");
            lcProfileEditor.Text = TaxScheduleText.T("title");
            lcAddStd.Text = L.T("lcAdd"); lcAddCustom.Text = L.T("lcAddCustom"); lcDelExp.Text = L.T("lcDelete");
            lcAttach.Text = L.T("lcAttach"); lcZero.Text = L.T("lcZeroUnused");
            lcAddLines.Text = L.T("lcAddLines"); lcImportLines.Text = L.T("invImport"); lcDelLine.Text = L.T("lcDelete");
            lcMarkupB.Text = L.T("lcByMarkup"); lcMarginB.Text = L.T("lcByMargin");
            lcCopyLines.Text = L.T("btnCopy"); lcPickLine.Text = L.T("lcPickLine");
            lcLPref.Text = L.T("lcPrefOrigin");
            lcProof.Text = L.T("lcProof"); lcResale.Text = L.T("lcResale"); lcVatReg.Text = L.T("lcVatReg");
            lcSellerReg.Text = L.T("lcSellerReg");
            lcDdpVat.Text = L.T("lcDdpVat");
            lcLFiles.Text = L.T("lcFiles");
            lcLCustRate.Text = L.T("lcCustRate"); lcCustRatesB.Text = L.T("lcCustRates");
            lcActualsB.Text = L.T("lcActuals");
            lcCustOk.Text = L.T("lcCustOk"); lcProfOk.Text = L.T("lcProfOk");
            // These combo items use the same PartyText and AllocText strings that ExpenseEdited
            // matches against, so a translated value still maps back to its enum.
            var pc = (DataGridViewComboBoxColumn)lcExp.Columns["payer"]; pc.Items.Clear();
            foreach (Party p in Enum.GetValues(typeof(Party))) pc.Items.Add(PartyText(p));
            var ac = (DataGridViewComboBoxColumn)lcExp.Columns["alloc"]; ac.Items.Clear();
            foreach (AllocBasis a in Enum.GetValues(typeof(AllocBasis))) ac.Items.Add(AllocText(a));
            // Headers are set by column index, so this key order must match the expense grid's
            // column order.
            string[] expHdr = { "lcColDesc", "lcColPayer", "lcColEst", "lcColAct", "lcColCur", "lcColRate", "lcColInInv", "lcColAlloc", "lcColState", "colNote", "lcColDoc" };
            for (int i = 0; i < expHdr.Length; i++) lcExp.Columns[i].HeaderText = L.T(expHdr[i]);
            foreach (string[] hc in LineCols) lcLines.Columns[hc[0]].HeaderText = L.T(hc[1]);
            // The tax list headers are likewise set by column index.
            string[] taxHdr = { "colNumber", "colName", "lcColCustomsAmt", "lcColTax", "lcColRateUsed", "lcColRepAmt", "lcColKind", "lcColCheck" };
            for (int i = 0; i < taxHdr.Length; i++) lcTax.Columns[i].Text = L.T(taxHdr[i]);
            ApplyTrackLanguage();
            // The open shipment's id is passed so the list refresh can keep it selected; an empty
            // id is passed when none is open.
            RefreshShipmentList(lcCur != null ? lcCur.Id : "");
            // the open shipment is kept; only its rendering is refreshed
            if (lcCur == null) NewShipment();
            else { TrackFromScreen(); lcScreenSig = ScreenSig(); ShowStage(); ShowLinesGrid(); UpdateLanded(); ShowTracking(); }
        }

        // ---------- guided tour ----------

        /// <summary>
        /// Describes the guided tour that belongs to the given logistics tab.
        /// </summary>
        private void DescribeLogisticsTour(TabPage page, ModuleTourBuilder tour)
        {
            // Tabs are matched by reference. The fairs tab gets two tour parts, fairs first and
            // then the request-for-quote part, and an unmatched tab adds nothing.
            if (ReferenceEquals(page, pgFairs))
            {
                DescribeFairsTour(tour);
                DescribeRfqFairTour(tour);
            }
            else if (ReferenceEquals(page, pgLanded)) DescribeLandedTour(tour);
            else if (ReferenceEquals(page, pgTransit)) DescribeTransitTour(tour);
        }
    }
}
