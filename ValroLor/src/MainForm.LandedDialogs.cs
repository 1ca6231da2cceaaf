/*
 * Gives the landed-cost screen its modal tools: picking a national tariff line for a shipment
 * line, filling the taxes list, editing customs exchange rates and declared tax amounts, comparing
 * sibling scenarios, viewing saved versions, and receiving a final shipment into stock. They all
 * work on the current shipment `lcCur` and its last calculation `lcRes`. Each editing tool writes
 * its changes back into `lcCur` and then calls `Touched` and `UpdateLanded` so the result is
 * recalculated. The generic `GridDialog` builds the tables for the rate and declared-amount
 * editors, and those callers must dispose its form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Applies a national tariff line from the HS data to the selected shipment line, using the
        /// tariff of the shipment's destination country. On success it sets the line's national
        /// code, duty source text, duty rate and confirmation flag, then refreshes the grid and the
        /// calculation.
        /// </summary>
        void PickNationalLine()
        {
            PlanAccess.Require("hs"); RequireLandedWrite();
            if (lcCur == null || lcLines.CurrentCell == null) { Warn(L.T("pickItem")); return; }
            if (Locked()) { return; }
            ShipLine line = lcLines.Rows[lcLines.CurrentCell.RowIndex].Tag as ShipLine;
            if (line == null) { return; }
            HsData hs = Hs();
            if (hs == null) { Warn(L.T("lcHsMissing") + " " + HsData.LoadError); return; }
            int hsVia; HsTariff t = hs.TariffFor(lcCur.DestCountry, out hsVia);
            if (t == null) { Warn(L.F("lcHsNoTariff", lcCur.DestCountry)); return; }
            // Keeps only the digits, so a stored "8471.30" becomes "847130". A stored value that
            // already has six or more digits is used as it stands.
            string hs6 = new string((line.Hs6 ?? "").Where(char.IsDigit).ToArray());
            if (hs6.Length < 6)
            {
                // With fewer than six digits the user is asked for the code. An entry such as
                // "8471 30 00" is reduced to its digits and cut to "847130"; cancelling the prompt
                // or entering too few digits stops silently.
                string typed = Prompt(L.T("lcHsAskLine"), hs6);
                if (typed == null) { return; }
                hs6 = new string(typed.Where(char.IsDigit).ToArray());
                if (hs6.Length < 6) { return; }
                hs6 = hs6.Substring(0, 6);
            }
            // `hsVia` comes from `TariffFor` and is passed back here to choose which tariff's
            // lines are listed for this six-digit code.
            List<HsLine> opts = hs.Lines(hsVia, hs6);
            if (opts.Count == 0) { Warn(L.F("lcHsNoLines", hs6, t.Code)); return; }
            bool fr = L.Codes[L.Cur] == "fr";
            Form f = new Form { Width = ReadableLegacyWidth, Height = 420, Text = L.T("lcPickLine") + "  " + t.Code + " (" + t.Date + ")",
                StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false };
            try
            {
                Label head = TextAccessController.Content(new Label { Dock = DockStyle.Top, Height = 34, Padding = new Padding(6),
                    Text = "HS " + hs6 + "  " + hs.Hs6Desc(hs6, fr) + "\r\n" + line.Number + "  " + line.Name, ForeColor = System.Drawing.Color.Navy });
                ListView lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, MultiSelect = false };
                string[] lvCols = { "lcColNat", "lcColLineText", "lcColDuty", "lcColUnit" };
                foreach (string cn in lvCols) lv.Columns.Add(L.T(cn), cn == "lcColLineText" ? 560 : 100);
                foreach (HsLine opt in opts)
                {
                    // The description follows the interface language. French uses `DescFr` and
                    // English uses `DescEn` when those are non-empty; otherwise the generic `Desc`
                    // is shown.
                    string txt = fr && opt.DescFr != "" ? opt.DescFr : !fr && opt.DescEn != "" ? opt.DescEn : opt.Desc;
                    ListViewItem one = new ListViewItem(new[] { opt.Code, (opt.Path != "" ? opt.Path + " > " : "") + txt, opt.Duty, opt.Unit });
                    one.Tag = opt; lv.Items.Add(one);
                }
                Panel bar = new Panel { Dock = DockStyle.Bottom, Height = 36 };
                Button ok = new Button { Text = "OK", Left = 690, Top = 5, Width = 85, DialogResult = DialogResult.OK };
                Button no = new Button { Text = L.T("btnCancel"), Left = 780, Top = 5, Width = 85, DialogResult = DialogResult.Cancel };
                Label note = new Label { Left = 6, Top = 10, Width = 670,
                    ForeColor = System.Drawing.Color.DimGray, Text = L.T("lcHsPickNote") };
                bar.Controls.AddRange(new Control[] { note, ok, no });
                f.Controls.Add(lv); f.Controls.Add(head); f.Controls.Add(bar);
                f.AcceptButton = ok; f.CancelButton = no;
                lv.DoubleClick += delegate { f.DialogResult = DialogResult.OK; };
                // A lone option is preselected so that OK applies it without a click.
                if (opts.Count == 1) lv.Items[0].Selected = true;
                // Cancelling or confirming with nothing selected returns from inside the try. The
                // form is still disposed, but the refresh calls at the end are skipped.
                if (f.ShowDialog(this) != DialogResult.OK || lv.SelectedItems.Count == 0) return;
                // Access is checked again after the modal closes, so nothing is written unless
                // write access still holds at that moment.
                PlanAccess.Require("hs"); RequireLandedWrite();
                HsLine pick = (HsLine)lv.SelectedItems[0].Tag;
                line.Hs6 = hs6; if (line.Hs6Flag != "typed") line.Hs6Flag = "typed";
                line.NationalCode = pick.Code;
                line.DutySource = t.Code + " " + t.Date + ": " + pick.Code + " (" + pick.Duty + ")";
                // Only a duty text that `AdValorem` can read as a percentage sets the rate and
                // marks it confirmed. Any other duty leaves the rate unchanged, marks it
                // unconfirmed and warns the user to enter it by hand.
                decimal? r = HsData.AdValorem(pick.Duty);
                if (r.HasValue) { line.DutyRate = r.Value; line.DutyConfirmed = true; } else { line.DutyConfirmed = false;
                    Warn(L.F("lcHsDutyManual", pick.Duty)); }
            }
            finally { if (f != null) f.Dispose(); }
            Touched(); ShowLinesGrid(); UpdateLanded();
        }

        /// <summary>
        /// Rebuilds the taxes list from `lcRes`: one bold header row per shipment line, followed by
        /// one row per tax. With no result the list is just cleared.
        /// </summary>
        void ShowTaxes()
        {
            lcTax.BeginUpdate(); lcTax.Items.Clear();
            if (lcRes != null)
                foreach (LineResult lr in lcRes.Lines)
                {
                    // Shipments at calculation revision 2 or later use the review money
                    // formatters; older ones use `LandedMoney`. The preference marker is appended
                    // to the rate only when a preferential rate was applied.
                    ListViewItem head = new ListViewItem(new[] { lr.L.Number, lr.L.Name,
                        lcCur.CalculationRevision >= 2 ? ReviewCustomsMoney(lr.CvCustoms) : LandedMoney(lr.CvCustoms),
                        L.T("lcCv"), LandedQuantity(lr.DutyRateUsed) + " %" + (lr.PrefUsed ? " (" + L.T("lcPref") + ")" : ""),
                        "", "", "" });
                    head.Font = new System.Drawing.Font(lcTax.Font, System.Drawing.FontStyle.Bold);
                    lcTax.Items.Add(head);

                    foreach (LineTax lt in lr.Taxes)
                    {
                        // The recoverability column reads "other" for taxes that are not the
                        // user's, otherwise recoverable or cost. From revision 2, a partial
                        // recovery shows its share first, so a fraction of 0.5 reads "50%
                        // recoverable". A declared tax shows the declared label even when
                        // unconfirmed.
                        ListViewItem one = new ListViewItem(new[] { "", "",
                            lcCur.CalculationRevision >= 2 ? ReviewCustomsMoney(lt.AmountCustoms) : LandedMoney(lt.AmountCustoms),
                            lt.Label, "",
                            lcCur.CalculationRevision >= 2 ? ReviewMoney(lt.AmountRep) : LandedMoney(lt.AmountRep),
                            !lt.Yours ? L.T("lcTaxOther") : lt.Recoverable
                                ? (lcCur.CalculationRevision >= 2 && lt.RecoveryFraction < 1m ? (lt.RecoveryFraction * 100m).ToString("0.####", LIC) + "% " : "") + L.T("lcRecoverable")
                                : L.T("lcCost"),
                            lt.Declared ? L.T("lcDeclared") : lt.Confirmed ? "" : L.T("lcToConfirm") });
                        // Other parties' taxes are grey, unconfirmed own taxes orange and
                        // confirmed ones black.
                        one.ForeColor = !lt.Yours ? System.Drawing.Color.DimGray : lt.Confirmed ? System.Drawing.Color.Black : System.Drawing.Color.DarkOrange;
                        lcTax.Items.Add(one);
                    }
                }
            lcTax.EndUpdate();
        }

        // Tableau éditable générique modal ; renvoie la grille ou null si annulé.
        DataGridView GridDialog(string title, string intro, string[][] cols, IEnumerable<object[]> rows, int width)
        {
            Form f = new Form { Width = width, Height = 340, Text = title, FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false };
            Label head = new Label { Dock = DockStyle.Top, Height = 40, Padding = new Padding(6), Text = intro };
            DataGridView g = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, BackgroundColor = System.Drawing.Color.White };
            foreach (string[] cdef in cols)
                g.Columns.Add(new DataGridViewTextBoxColumn { Name = cdef[0], HeaderText = cdef[1], Width = int.Parse(cdef[2], LIC), ReadOnly = cdef[3] != "t", Visible = cdef[3] != "h" });
            foreach (object[] r in rows) g.Rows.Add(r);
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
            Button cancel = new Button { Text = L.T("btnCancel"), Width = 85, DialogResult = DialogResult.Cancel };
            Button ok = new Button { Text = "OK", Width = 85, DialogResult = DialogResult.OK };
            bar.Controls.Add(cancel); bar.Controls.Add(ok); f.Controls.Add(g); f.Controls.Add(head); f.Controls.Add(bar);
            f.AcceptButton = ok; f.CancelButton = cancel;
            if (f.ShowDialog(this) != DialogResult.OK) { f.Dispose(); return null; }
            // Commits a cell still being edited, so the value typed last is present when the
            // caller reads the rows.
            g.EndEdit();
            return g;
        }

        // Tableau de gestion des cours du dossier : toute devise du dossier
        // (facture et frais) vers la monnaie douane.
        void EditCustomsRates()
        {
            if (lcCur == null || Locked()) return;
            HeaderChanged();
            string cc = lcCur.CustomsCurrency;
            List<string> curs = new List<string>();
            if (lcCur.InvoiceCurrency != cc) curs.Add(lcCur.InvoiceCurrency);
            foreach (Expense e in lcCur.Expenses.Where(x => x.Currency != cc)) if (!curs.Contains(e.Currency)) curs.Add(e.Currency);
            foreach (FxRate x in lcCur.CustomsRates.Where(x => x.To == cc)) if (!curs.Contains(x.From)) curs.Add(x.From);
            List<object[]> rows = (from c in curs select (object[])new object[] { c, RateTxt(lcCur.CustomsRate(c, cc)), lcCur.CustomsRates.FirstOrDefault(x => x.From == c && x.To == cc)?.Date ?? "",
                                                                                 lcCur.CustomsRates.FirstOrDefault(x => x.From == c && x.To == cc)?.Source ?? "" }).ToList();
            string title = L.T("lcCustRates").TrimEnd('.');
            DataGridView g = GridDialog(title, L.F("lcCustRatesTitle", cc),
                new[] { new[] { "cur", L.T("lcColCur"), "70", "r" }, new[] { "rate", L.T("lcColRate"), "180", "t" }, new[] { "date", L.T("lcColDate"), "120", "t" }, new[] { "source", ReviewP("Source", "Source", "Fuente", "Quelle", "来源"), "290", "t" } }, rows, 730);
            if (g == null) return;
            List<FxRate> rates = new List<FxRate>();
            foreach (DataGridViewRow r in g.Rows)
            {
                string v = Convert.ToString(r.Cells["rate"].Value).Trim();
                // A blank rate drops that currency from the saved list.
                if (v == "") continue;
                // Unreadable text leaves the rate at zero, so it is rejected with the same warning
                // as a zero or negative rate. That rejection discards the whole edit.
                decimal rate = 0; try { rate = ParseRate(v); } catch (System.Exception) { }
                if (rate <= 0) { Warn(L.F("lcErrRate", v)); g.FindForm().Dispose(); return; }
                rates.Add(new FxRate { From = Convert.ToString(r.Cells["cur"].Value), To = cc, Rate = rate, Date = Convert.ToString(r.Cells["date"].Value).Trim(), Source = Convert.ToString(r.Cells["source"].Value).Trim() });
            }
            g.FindForm().Dispose();
            // The new list replaces `CustomsRates` entirely, so only rows with a rate survive, all
            // of them into the customs currency.
            lcCur.CustomsRates = rates; Touched(); UpdateLanded();
        }

        // Montants déclarés au relevé douanier : un par taxe calculée,
        // saisis par l'utilisateur.
        void EditDeclaredAmounts()
        {
            if (lcCur == null || Locked()) return;
            HeaderChanged();
            // Without computed totals there is nothing to declare, so no dialog opens.
            if (lcRes == null || lcRes.ComputedTaxTotals.Count == 0) return;
            List<LineTax> taxes = lcRes.Lines.SelectMany(x => x.Taxes).ToList();
            List<object[]> rows = (from kv in lcRes.ComputedTaxTotals let decl = lcCur.CustomsActuals.FirstOrDefault(x => x.Code == kv.Key) let lt = taxes.FirstOrDefault(x => x.Code == kv.Key) select (object[])new object[] { kv.Key, lt != null ? lt.Label : kv.Key, LandedMoney(kv.Value), decl != null ? AmountText(decl.Amount) : "" }).ToList();
            string title = L.T("lcActuals").TrimEnd('.');
            DataGridView g = GridDialog(title, L.F("lcActualsTitle", lcCur.CustomsCurrency),
                new[] { new[] { "code", "", "40", "h" }, new[] { "tax", L.T("lcColTax"), "150", "r" }, new[] { "calc", L.T("lcColComputed"), "130", "r" }, new[] { "decl", L.T("lcColDeclared"), "130", "t" } }, rows, 470);
            if (g == null) return;
            List<TaxActual> acts = new List<TaxActual>();
            foreach (DataGridViewRow r in g.Rows)
            {
                string s = Convert.ToString(r.Cells["decl"].Value).Trim();
                // A blank declared cell means no declared amount for that tax. Zero is kept as a
                // real declared value.
                if (s == "") continue;
                decimal v;
                // A parse error or a negative amount aborts the whole edit, leaving
                // `CustomsActuals` as it was.
                try { v = ParseDec(s); } catch (System.Exception x) { Warn(x.Message); g.FindForm().Dispose(); return; }
                if (v < 0) { Warn(L.F("lcE_neg", r.Cells["tax"].Value)); g.FindForm().Dispose(); return; }
                acts.Add(new TaxActual { Code = Convert.ToString(r.Cells["code"].Value), Amount = v });
            }
            g.FindForm().Dispose();
            lcCur.CustomsActuals = acts; Touched(); UpdateLanded();
        }

        // Comparaison entre les scénarios d'une même famille de dossiers.
        void CompareScenarios()
        {
            if (lcCur == null || (lcCur.Id ?? "") == "") { Warn(L.T("saveFirst")); return; }
            List<ShipmentInfo> fam = lcStore.Family(lcCur.Id);
            Form f = new Form { Width = 1040, Height = 360, Text = L.T("lcCompare"),
                StartPosition = FormStartPosition.CenterParent };
            try
            {
                ListView lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
                string[] hc = { "colDocNo", "lcName", "lcTermShort", "lcSumInvoice", "lcSumExpenses", "lcSumCustoms", "lcSumLanded", "lcSumCash", "lcSumProfit", "colStatus" };
                foreach (string c in hc) lv.Columns.Add(L.T(c), 100);
                foreach (ShipmentInfo i in fam)
                {
                    try
                    {
                        // The current shipment is taken from memory rather than from the store, so
                        // its unsaved edits show in the comparison, and it is drawn in bold.
                        Shipment s = i.Id == lcCur.Id ? lcCur : lcStore.Load(i.Id);
                        LandedResult r = LandedEngine.Calculate(s, LandedCustomsRules.ProfileFor(s));
                        // " *" after the status marks a scenario whose result cannot be final.
                        string[] ret = { s.Id ?? "", ShipmentDisplayName(s.Name), s.Incoterm + " " + s.NamedPlace,
                             LandedMoney(r.InvoiceRep), LandedMoney(r.ExpensesRep), LandedMoney(r.TaxNonRecovRep),
                             LandedMoney(r.LandedRep), LandedMoney(r.CashRep), LandedMoney(r.ProfitTotal),
                             L.T("lcStatus_" + s.Status) + (r.CanBeFinal ? "" : " *") };
                        ListViewItem li = new ListViewItem(ret);
                        li.Font = ReferenceEquals(s, lcCur) ? new System.Drawing.Font(lv.Font, System.Drawing.FontStyle.Bold) : lv.Font;
                        lv.Items.Add(li);
                    }
                    catch (System.Exception ex) { lv.Items.Add(new ListViewItem(new[] { i.Id ?? "", ex.Message })); }
                }
                f.Controls.Add(lv); f.ShowDialog(this);
            }
            finally { if (f != null) f.Dispose(); }
        }

        /// <summary>
        /// Lists the saved versions of the current shipment, each recalculated with its own customs
        /// profile. The last column is the current total minus the estimate.
        /// </summary>
        void ShowHistory()
        {
            if (lcCur == null || (lcCur.Id ?? "") == "") { Warn(L.T("saveFirst")); return; }
            Form f = new Form { Width = ReadableLegacyWidth, Height = 380, Text = L.T("lcHistory") + " " + lcCur.Id,
                StartPosition = FormStartPosition.CenterParent };
            try
            {
                ListView lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
                string[] hc = { "colTime", "colStatus", "lcTermShort", "lcSumInvoice", "lcSumExpenses", "lcSumCustoms", "lcSumLanded", "lcSumEstAct" };
                foreach (string c in hc) lv.Columns.Add(L.T(c), 105);
                foreach (string f2 in lcStore.History(lcCur.Id))
                {
                    try
                    {
                        Shipment v = lcStore.LoadVersion(f2); LandedResult r = LandedEngine.Calculate(v, LandedCustomsRules.ProfileFor(v));
                        lv.Items.Add(new ListViewItem(new[] { v.Modified, L.T("lcStatus_" + v.Status), v.Incoterm + " " + v.NamedPlace,
                        LandedMoney(r.InvoiceRep), LandedMoney(r.ExpensesRep), LandedMoney(r.TaxNonRecovRep), LandedMoney(r.LandedRep), LandedMoney(r.CurrentRep - r.EstimateRep) }));
                    }
                    catch (System.Exception) { }
                }
                f.Controls.Add(lv); f.ShowDialog(this);
            }
            finally { if (f != null) f.Dispose(); }
        }

        /// <summary>
        /// Books a final shipment into stock at landed unit cost. Shipments at revision 2 or later
        /// go to `ReceiveShipmentReviewed` instead.
        /// </summary>
        void ReceiveShipment()
        {
            if (lcCur != null && lcCur.CalculationRevision >= 2) { ReceiveShipmentReviewed(); return; }
            RequireLandedWrite(); PlanAccess.Require("stock"); EmployeeAccess.Require("stock.write");
            if (lcCur == null || lcRes == null) return;
            if (lcCur.Status == "received") { Warn(L.T("lcErrAlreadyReceived")); return; }
            if (lcCur.Status != "final" || !lcRes.CanBeFinal) { Warn(L.T("lcErrFinalFirst")); return; }
            // The stock currency is derived from `Cur()`, which maps "DA" to "DZD" and keeps any
            // other value. The shipment's report currency must equal it.
            string reportCcy = Cur() != "DA" ? Cur() : "DZD";
            if (lcCur.ReportCurrency != reportCcy) { Warn(L.F("lcErrStockCurrency", reportCcy)); return; }
            if (!lcCur.UserIsBuyer) { Warn(L.T("lcErrBuyerOnly")); return; }
            // Une seule réception par famille de dossiers.
            ShipmentInfo busyLeg = lcStore.Family(lcCur.Id).FirstOrDefault(x => x.Id != lcCur.Id && (x.Status == "received" || ims.Moves.Any(m => m.Type == "IN" && m.Doc == x.Id)));
            if (busyLeg != null) { Warn(L.F("lcErrFamily", busyLeg.Id)); return; }
            if (Quiet.Box(L.F("lcAskReceive", lcCur.Lines.Count, lcCur.Id), "Tellelio & Nordara Software", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            // Permissions are checked again after the confirmation box, and the store is checked
            // for write problems before any stock is touched.
            RequireLandedWrite(); PlanAccess.Require("stock"); EmployeeAccess.Require("stock.write");
            string w = lcStore.WriteProblem();
            if (w != null) { Warn(w); return; }
            int n;
            try
            {
                // Lines without a known stock item are matched to an existing item by part number
                // or get a new item. The ids are written onto the lines before the receipt call,
                // so they stay even if the receipt then fails.
                foreach (ShipLine sl in lcCur.Lines.Where(x => x.ItemId == 0 || !ims.Items.ContainsKey(x.ItemId)))
                {
                    ImsItem byNum = ims.FindByNumber(null, sl.Number);
                    sl.ItemId = byNum != null ? byNum.Id : ims.AddItem(sl.Brand, sl.Number, sl.Name, "", sl.SellPrice, 0, 0, 0, lcCur.Supplier, false, "main", "").Id;
                }
                // Each receipt line carries the quantity and the landed unit cost from the current
                // result `lcRes`.
                List<ImsReceiptLine> recs = lcRes.Lines.Select(x => new ImsReceiptLine
                {
                    ItemId = x.L.ItemId, Qty = x.L.Qty,
                    UnitCost = x.LandedUnit
                }).ToList();
                n = ims.ReceiveShipment(recs, lcCur.Supplier, lcCur.Id, L.T("lcLandedNote") + " " + lcCur.Incoterm + " " + lcCur.NamedPlace);
            }
            catch (System.Exception x) { Warn(x.Message); return; }
            // The status changes only after the stock receipt succeeded.
            lcCur.Status = "received";
            if (lcCur.Tracking != null) TrackCalc.LogEta(lcCur.Tracking, DateTime.Now.ToString("yyyy-MM-dd HH:mm", LIC), "manual");
            try
            {
                lcStore.Save(lcCur, "received into stock");
                MarkSaved();
                RefreshShipmentList(lcCur.Id);
            }
            catch (System.Exception ex) { Warn(L.F("lcErrReceivedNotSaved", ex.Message)); }
            AfterStockChange(); UpdateLanded();
            Quiet.Box(L.F("lcReceived", n, lcCur.Id), "Tellelio & Nordara Software");
        }
    }
}
