/*
 * Lays out, fills and drives the sales workspace of the main form: the issued-document list, the
 * document editor and its line table. A draft lives in sCur while sReadOnly is false. NewDoc
 * starts it, AddLine grows it, and ShowLines recomputes its totals from the form. ValidateDoc
 * copies the header through ReadHeader and hands the document to ims.Validate. LoadDoc then shows
 * any stored document read-only. RefreshDocs rebuilds sDocsShown in the same order as the rows of
 * sDocs, so PickedDoc can map a selected row back to its document for open, cancel, convert and
 * print.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor {
    // Sales workspace geometry. Business decisions remain in ImsStore/AccountingStore.
    public partial class MainForm {
        // A table child is measured from its own header and rows.
        private void LayoutSalesDocColumns() {
            // The indexes below assume exactly the five columns that RefreshDocs fills (number,
            // date, customer, amount, status), so any other column count leaves the widths
            // untouched.
            if (sDocs == null || sDocs.Columns.Count != 5) return;
            // Subtracting the vertical scroll bar width always reserves room for the bar, so the
            // columns do not need a horizontal scroll bar when rows overflow.
            int usable = sDocs.Width - 4
                       - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth;

            // Date, amount and status keep their intrinsic content; their slack
            // moves to the two elastic columns. The document number keeps up to
            // 110 px once that lack of slack is established.
            int[] wantedNo   = SalesDocNeeds();
            // Column 2 (customer name) is skipped here because it is sized last and takes whatever
            // width remains.
            int[] minimumNo  = SalesDocMins();
            int[] widths = new int[5];
            for (int i = 0; i < 5; i++) {
                if (i != 2) widths[i] = Math.Max(SalesDocWidths[i], wantedNo[i]);
            }

            // noSlack is how far the space left for the customer column falls short of 110 scaled
            // pixels. For example, if SalesPx(110) is 110 and slack is 50, then noSlack is 60; a
            // positive value means other columns must give up width.
            int slack = usable - SalesDocOthers(widths);
            int noSlack = SalesPx(110) - slack;
            // The shortfall is taken first from width above each column's wanted size. The value
            // this call returns is passed on and taken next from width above each column's
            // minimum.
            noSlack = SalesDocGive(widths, wantedNo, noSlack);
            SalesDocGive(widths, minimumNo, noSlack);
            // The customer column absorbs all remaining width but never drops below its own
            // minimum, even if the row then overflows.
            widths[2] = Math.Max(minimumNo[2], usable - SalesDocOthers(widths));

            // Widths are written only when they differ, so a layout pass with unchanged sizes
            // resizes no column.
            for (int i = 0; i < 5; i++)
                if (sDocs.Columns[i].Width != widths[i])
                    sDocs.Columns[i].Width = widths[i];
        }

        // Document editor: the main fields use the real panel, but long texts
        // and browse are bounded.
        private void LayoutSalesEditor(int right) {
            // Every pixel distance here goes through SalesPx, except the 200 minimum of the
            // description column and the 12 and 60 used for sAccLine, which are raw pixels. The
            // margin m separates field groups.
            int m = SalesPx(12);
            // The 28 extra pixels beyond the caption leave room for the check box glyph, and the
            // width never falls below 70 scaled pixels.
            sTvaOn.Width = Math.Max(SalesPx(70), TextWidth(sTvaOn) + SalesPx(28));
            sTvaRate.Left = sTvaOn.Right + SalesPx(2);
            // The stamp label starts at the later of a fixed offset from the TVA check box and
            // just after the rate box, then stretches up to the stamp box.
            lsTimbre.Left = Math.Max(sTvaOn.Left + SalesPx(127), sTvaRate.Right + SalesPx(6));
            lsTimbre.Width = sTimbre.Left - SalesPx(3) - lsTimbre.Left;
            // The phone pair is anchored to the right edge first, because the customer box width
            // below is derived from the phone label position.
            sPhone.Left = right - sPhone.Width;
            lsPhone.Left = sPhone.Left - SalesPx(2) - lsPhone.Width;
            sCustomer.Width = Math.Max(SalesPx(260), lsPhone.Left - m - sCustomer.Left);
            sAddress.Width = Math.Max(SalesPx(200), right - sAddress.Left);
            sActivity.Width = Math.Max(SalesPx(ReadableFairDetails), right - sActivity.Left);
            if (sDocumentHelp != null)
                sDocumentHelp.Width = Math.Max(SalesPx(200), right - sDocumentHelp.Left);
            if (sRegistrationEdit != null && sRegistrationCountry != null)
                SalesBoxAndButton(sRegistrationCountry, sRegistrationEdit, right);
            if (sDocumentDetails != null && sDocumentLanguage != null)
                SalesBoxAndButton(sDocumentLanguage, sDocumentDetails, right);
            // The line entry row is chained right to left: add button, price, price label,
            // quantity, quantity label. The find box then fills whatever is left on the left side.
            sAddLine.Left = right - sAddLine.Width;
            sPrice.Left = sAddLine.Left - SalesPx(8) - sPrice.Width;
            lsPrice.Left = sPrice.Left - SalesPx(2) - lsPrice.Width;
            sQty.Left = lsPrice.Left - SalesPx(8) - sQty.Width;
            lsQty.Left = sQty.Left - SalesPx(3) - lsQty.Width;
            lsFind.Left = lsCustomer.Left;
            sFind.Left = lsFind.Right + SalesPx(2);
            sFind.Width = Math.Max(SalesPx(ReadableFairResults), lsQty.Left - SalesPx(10) - sFind.Left);
            // The drop-down hit list starts under the find box and is at least as wide as the span
            // from the find box to the price box, so long item descriptions stay readable.
            sFindList.SetBounds(sFind.Left, sFindList.Top, Math.Max(sFind.Width, sPrice.Right - sFind.Left), sFindList.Height);
            sLines.Width = Math.Max(SalesPx(ContactListLimit), right - sLines.Left);
            // Column 1 is the item name. Every other column keeps its current width, and column 1
            // takes the rest of the table width, minus border and scroll bar, with at least 200
            // pixels.
            if (sLines.Columns.Count > 1) {
                int fixedWidths = 0;
                for (int i = 0; i < sLines.Columns.Count; i++)
                    if (i != 1) fixedWidths += sLines.Columns[i].Width;
                int desc = Math.Max(200,
                    sLines.Width - 4 - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth
                    - fixedWidths);
                if (sLines.Columns[1].Width != desc) sLines.Columns[1].Width = desc;
            }
            if (salesEditLine != null) salesEditLine.Top = sRemoveLine.Bottom + SalesPx(4);
            // The totals box starts right of the lower of the remove and edit line buttons. It is
            // at least 240 scaled pixels wide even when that runs past right.
            int totalsLeft = Math.Max(sRemoveLine.Right, salesEditLine == null ? 0 : salesEditLine.Right) + m;
            sTotals.SetBounds(totalsLeft, sTotals.Top, Math.Max(SalesPx(240), right - totalsLeft), sTotals.Height);
            if (sAccLine != null) {
                int lineLeft = sDocTitle.Right + 12;
                // The account line fills from the title to the right edge and is hidden when under
                // 60 pixels, rather than shown truncated to a sliver.
                sAccLine.SetBounds(lineLeft, sAccLine.Top, Math.Max(0, right - lineLeft), sAccLine.Height);
                sAccLine.Visible = right - lineLeft >= 60;
            }
        }

        // Supplemental gutter only. It never changes business calculations or
        // the bill model.
        private void LayoutSalesHeight() {
            // The line table height is clamped between 170 and 570 scaled pixels; margin is the
            // gap kept under the lowest control.
            int minimum = SalesPx(170), maximum = SalesPx(570), margin = SalesPx(10);
            // AutoScrollPosition.Y is zero or negative when the panel is scrolled, so subtracting
            // it turns each Bottom into a position in scrollable content.
            int scroll = sEd.AutoScrollPosition.Y;
            // The old bottom of the line table is captured before resizing, because it decides
            // which controls sit below the table and must move.
            int previousMove = sLines.Bottom;
            int fixedBottom = 0;
            foreach (System.Windows.Forms.Control c in sEd.Controls)
                fixedBottom = Math.Max(fixedBottom, c.Bottom - scroll);

            // After subtracting all fixed controls, the remaining viewport is
            // distributed just to this one bill table, then later controls move
            // down by that exact delta.
            int available = sEd.ClientSize.Height - margin - fixedBottom;
            // For example, a client height of 800, a margin of 10 and a lowest bottom of 700 leave
            // 90 spare pixels. A 300 pixel table then grows to 390 and delta is 90. Negative spare
            // space shrinks the table down to its minimum.
            int height = Math.Max(minimum, Math.Min(maximum, sLines.Height + available));
            int delta = height - sLines.Height;
            // An unchanged height returns early, so repeated layout passes move no control.
            if (delta == 0) return;
            // Controls whose top is at or below the table's old bottom, with one pixel of
            // tolerance, shift by exactly delta. This keeps their spacing to the table after it is
            // resized.
            foreach (System.Windows.Forms.Control c in sEd.Controls)
                if (!ReferenceEquals(c, sLines) && c.Top >= previousMove - 1)
                    c.Top += delta;
            sLines.Height = height;
        }

        private void SalesBoxAndButton(System.Windows.Forms.Control box,
                                       System.Windows.Forms.Control button, int right) {
            // The button is pinned to the right edge at its computed width, and the box fills up
            // to 8 scaled pixels before it with a 230 pixel floor.
            int width = SalesButtonWidth(button);
            button.SetBounds(right - width, button.Top, width, button.Height);
            box.Width = Math.Max(SalesPx(230), button.Left - SalesPx(8) - box.Left);
        }

        private void FillSalesCombos() {
            // Both selections are saved because clearing the items resets them. The rebuilt lists
            // are in the same order, so the same positions select the same choices in the new
            // language.
            int sp = sPayment.SelectedIndex,
                fd = sDocFilter.SelectedIndex;
            SalesDocumentsFillTypes();
            sPayment.Items.Clear();
            foreach (string k in ImsStore.PayKeys) sPayment.Items.Add(L.T(k));
            // A missing selection (-1) falls back to the first entry rather than leaving the combo
            // empty.
            sPayment.SelectedIndex = sp < 0 ? 0 : sp;
            sDocFilter.Items.Clear();
            // The order of these filter keys is the index RefreshDocs tests: 0 all, 1 valid FAC, 2
            // PRO, 3 cancelled, 4 QUO. The two lists must change together.
            foreach (string k in new string[] { "fltAll", "fltFAC", "fltPRO", "fltCancelled", "fltQUO" }) sDocFilter.Items.Add(L.T(k));
            sDocFilter.SelectedIndex = fd < 0 ? 0 : fd;
        }

        // Record-backed customer selection. The list label alone cannot identify
        // duplicate names, and a successful filter is not allowed to overwrite
        // the address, phone, tax fields or pro flag by itself.
        private void FillCustomerList() {
            // The typed text, caret and selection are saved because clearing and refilling the
            // combo items resets them.
            string cur = sCustomer.Text; int selStart = sCustomer.SelectionStart,
                   selLen = sCustomer.SelectionLength; bool prevLoad = salesRegistrationLoading;
            // The previous flag value is restored in finally rather than set to false, so a call
            // made while an outer load is running does not end that outer load early.
            salesRegistrationLoading = true; // synthetic ComboBox text changes rebuild only the picker.
            sCustomer.BeginUpdate();
            try {
                sCustomer.Items.Clear();
                // Only customers that are not archived are listed, sorted by name. Duplicate names
                // appear as separate identical entries, so later code resolves a record through
                // ims rather than the label.
                foreach (ImsCustomer c in ims.Customers.Values.Where(c => ims.IsCustomerArchived(c.Id) == false).OrderBy(c => c.Name))
                    sCustomer.Items.Add(c.Name);
                // FindStringExact returns -1 when no entry matches, which leaves no selection. The
                // text is then written back because changing the selection can replace what the
                // user typed.
                sCustomer.SelectedIndex = sCustomer.FindStringExact(cur); sCustomer.Text = cur;
                sCustomer.SelectionStart = Math.Min(selStart, cur.Length);
                // The caret and selection are clamped to the restored text length so they never
                // point past its end.
                sCustomer.SelectionLength = Math.Min(selLen, cur.Length - sCustomer.SelectionStart);
            } finally { sCustomer.EndUpdate(); salesRegistrationLoading = prevLoad; }
        }

        private void FillCustomer(string name, bool overwrite) {
            // Read-only documents, a missing store and blank names are ignored silently rather
            // than treated as errors.
            if (sReadOnly || ims == null || string.IsNullOrEmpty(name)) return;
            // A picker name that the store rejects with either exception counts as no match, so
            // the draft is left as typed.
            int id; try { id = ims.CustomerRecordIdForPicker(name); }
            catch (System.InvalidOperationException) { return; } catch (ArgumentException) { return; }
            // Ids of zero or below, unknown ids and archived customers are also treated as no
            // match.
            ImsCustomer c; if (id <= 0 || !ims.Customers.TryGetValue(id, out c) || ims.IsCustomerArchived(c.Id)) return;
            // An explicit list pick replaces drafted fields; automatic text
            // resolution remains blank-only even when the record has an address.
            Action<TextBox, string> put = (t, v) => { if (overwrite || t.Text.Trim() == "") t.Text = v ?? ""; };
            put(sAddress, c.Address); put(sPhone, c.Phone); put(sNif, c.Nif); put(sNis, c.Nis);
            put(sRc, c.Rc); put(sAi, c.Ai); put(sActivity, c.Activity);
            // Without overwrite the pro flag can only be turned on, never cleared, matching the
            // blank-only rule for text fields.
            if (overwrite) sPro.Checked = c.Pro; else if (c.Pro) sPro.Checked = true;
            SalesDocumentsFillCustomer(c, overwrite);
        }

        private void NewDoc() {
            // Resetting sReadOnly here is what lets ShowLines recompute totals for the new draft
            // instead of showing stored ones.
            sCur = new ImsDoc(); sReadOnly = false;
            // The default TVA rate comes from the "tva" setting, or "0" when it is absent.
            string tva; if (!ims.Settings.TryGetValue("tva", out tva)) tva = "0";
            sTvaRate.Text = tva; sTvaOn.Checked = true; sTimbre.Text = "";
            sDate.Value = DateTime.Today; sDue.Value = DateTime.Today.AddDays(30);
            sCustomer.Text = ""; sAddress.Text = sPhone.Text = sNif.Text = sNis.Text = sRc.Text = sAi.Text = sActivity.Text = "";
            sPro.Checked = false; sType.SelectedIndex = 0; sPayment.SelectedIndex = 0;
            // SetEditable runs before ShowLines, so the controls are enabled when the totals are
            // recomputed from the TVA box.
            SetEditable(true); sDocTitle.Text = DocTitle(); ShowLines(); FillCustomerList(); UpdateAccLine();
            WarehouseLoadSalesSelection();
            SalesDocumentsNew();
        }

        private void SetEditable(bool on) {
            foreach (System.Windows.Forms.Control c in new System.Windows.Forms.Control[] {
                sType, sDate, sPayment, sTvaOn, sTvaRate, sCustomer, sAddress, sPhone, sNif, sNis, sRc, sAi, sPro, sActivity,
                sFind, sQty, sPrice, sAddLine, sRemoveLine, sFindList, sValidate})
                c.Enabled = on;
            // The due date picker is enabled only while editing and while payment position 3 is
            // selected.
            sDue.Enabled = on && sPayment.SelectedIndex == 3;
            // Editing a validated document is not an invitation to change its
            // persisted source warehouse. Keep the control on the issuing truth.
            if (whSales != null) whSales.Enabled = on && EmployeeAccess.Has("data.write");
            SalesLineMaintenanceState();
            SalesDocumentsRefreshActions();
        }

        private bool ConfirmDiscardDraft() {
            // There is nothing to lose when a stored document is shown, no document exists or the
            // draft has no lines. Only otherwise does the user get the Yes/No question.
            if (sReadOnly || sCur == null || sCur.Lines.Count == 0) return true;
            return Quiet.Box(L.T("askDiscardDraft"), "Northgate Ledger Works",
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes;
        }

        private void FindStockForSale() {
            // Hits and list rows are cleared first, so a blank query leaves both empty and
            // sFindHits always matches the list row for row.
            sFindHits = new List<ImsItem>();
            sFindList.Items.Clear();
            string q = sFind.Text.Trim(); if (q.Length < 1) return;
            string qn = Data.NormKey(q), qc = Data.Clean(q);
            // The number test is skipped when the cleaned query is empty, since an empty string is
            // contained in every number and would match all items.
            sFindHits = ims.Items.Values
                .Where(i => ims.IsItemArchived(i.Id) == false &&
                       ((qc != "" && Data.Clean(i.Number).Contains(qc)) || Data.NormKey(i.Name).Contains(qn)))
                .OrderByDescending(i => ims.WarehouseQuantity(i.Id, WarehouseSalesId()) > 0)
                .ThenBy(i => i.Number).Take(50).ToList();
            foreach (ImsItem i in sFindHits) sFindList.Items.Add(i.Number + "  " + i.Name + "   (" + Qty(ims.WarehouseQuantity(i.Id, WarehouseSalesId())) + ")   " +
                Money(i.SalePrice) + " " + Cur() + (i.Location != "" ? "   [" + i.Location + "]" : ""));
            // A single hit is preselected so it can be added without clicking the list.
            if (sFindHits.Count == 1) sFindList.SelectedIndex = 0;
        }

        private static bool WarnBelowStockCost(decimal price, decimal cost, string currency) {
            // Returns true only when a warning was shown; a price equal to the cost is not below
            // it.
            if (price >= cost) return false;
            // The format always shows two decimals and many optional ones, so a cost that differs
            // from the price only in far decimals still shows the difference.
            const string fmt = "#,##0.00##########################";
            // TrimEnd drops the trailing space left when the currency code is empty.
            Warn(L.F("saleBelowStockCost",
                (price.ToString(fmt, L.DisplayCulture) + " " + currency).TrimEnd(),
                (cost.ToString(fmt, L.DisplayCulture) + " " + currency).TrimEnd()));
            return true;
        }

        private bool CanCompareRecordedCost(string currency) {
            // All four conditions must hold: the stock plan, the stock.read right, a currency
            // code, and either a confirmed ledger or an allowed stock value preview.
            return PlanAccess.Has("stock") && EmployeeAccess.Has("stock.read")
                && !string.IsNullOrEmpty(currency)
                && (CurrencyLedger.Confirmed(ims) || CurrencyLedger.CanPreviewStockValue(ims, currency));
        }

        private bool CheckSaleLineCost(decimal price, decimal cost) {
            // A zero or negative recorded cost means there is nothing to compare against, so no
            // warning is given.
            if (cost <= 0) return false;
            // Legacy BASE costs may be compared with a foreign sale only after
            // resolving that sale to the controlled BASE currency. Any other
            // foreign combination has no exact cost identity and is skipped.
            string b = CurrencyLedger.BaseCurrency(ims);
            if (!CanCompareRecordedCost(b)) return false;
            // In a foreign currency document, the sale price is converted to the base currency
            // before comparison. This happens only when the document records that same base
            // currency.
            if (CurrencyLedger.DocumentCurrency(ims, sCur) != b) {
                if (CurrencyLedger.Code(sCur.BaseCurrency) != b) return false;
                try { CurrencyLedger.ValidateRate(CurrencyLedger.DocumentRate(sCur),
                    sDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                    // For example, a price of 10 at an FxRate of 150 is compared as 1500 against
                    // the base cost.
                    price *= sCur.FxRate; }
                catch (System.InvalidOperationException) { return false; }
                catch (OverflowException) { return false; }
            }
            return WarnBelowStockCost(price, cost, b);
        }

        private void AddLine(ImsItem it, decimal qty, decimal price) {
            if (sReadOnly) { Quiet.Box(L.T("readOnly"), "Northgate Ledger Works"); return; }
            // Adding a line with no current document starts a new draft first.
            if (sCur == null) NewDoc();
            ims.RequireItemForNewTransaction(it.Id);
            if (qty <= 0) throw new Exception(L.T("imsErrQty"));
            if (price < 0) throw new Exception(L.T("imsErrPrice"));
            // Rounding happens before the cost check, so the price warned about is the same price
            // stored on the line.
            price = ImsStore.R2(price);
            // Cost-vs-sale review can wait while another process deletes or
            // restores the catalog item. Rebind against its current identity
            // before any local caller state changes.
            ImsDoc basis = sCur;
            // The warning dialog only warns; the line is still added. While that dialog is open,
            // permissions, session and document can change, so everything is checked again
            // afterwards.
            if (CheckSaleLineCost(price, it.AvgCost)) {
                // A second local user may have changed the active session while
                // the operator was reviewing a below-cost warning. Re-bind to
                // the current process truth before any document state changes.
                PlanAccess.Require("sales");
                EmployeeAccess.Require("sales.write");
                ims.Guard();
                // The add is dropped silently if the draft became read-only, was replaced by
                // another document, or received a number while the warning was shown.
                if (sReadOnly || !ReferenceEquals(sCur, basis) || sCur.No != "") return;
                ims.RequireItemForNewTransaction(it.Id);
            }
            // The line gets its own copy of the item number and name, so the line list shows them
            // without looking up the item again.
            sCur.Lines.Add(new ImsLine { ItemId = it.Id, Number = it.Number, Name = it.Name, Qty = qty, Price = price });
            ShowLines();
        }

        private decimal TvaFromBox() {
            if (!sTvaOn.Checked) return 0;
            // A trailing percent sign and surrounding spaces are accepted, so "19 %" and "19" read
            // the same. ParseDec can still throw on other text, which ShowLines shows instead of
            // totals.
            return ParseDec(sTvaRate.Text.Trim().TrimEnd('%').Trim());
        }

        private void ReadHeader() {
            sCur.WarehouseId = WarehouseSalesId();
            sCur.Type = SalesDocumentsSelectedType();
            sCur.Date = sDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // A missing payment selection maps to the first pay code instead of throwing an index
            // error.
            sCur.Payment = ImsStore.PayCodes[Math.Max(0, sPayment.SelectedIndex)];
            // Only "TERME" payments keep a separate due date; every other payment is due on the
            // document date.
            sCur.DueDate = sCur.Payment == "TERME" ? sDue.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : sCur.Date;
            sCur.TvaRate = TvaFromBox();
            // The 0 to 100 range applies only when TVA is on; when it is off, TvaFromBox already
            // returned 0.
            if (sTvaOn.Checked && (sCur.TvaRate < 0 || sCur.TvaRate > 100)) throw new Exception(L.T("imsErrTva"));
            sCur.CustName = sCustomer.Text.Trim(); sCur.CustAddress = sAddress.Text.Trim();
            sCur.CustPhone = sPhone.Text.Trim(); sCur.CustNif = sNif.Text.Trim();
            sCur.CustNis = sNis.Text.Trim(); sCur.CustRc = sRc.Text.Trim();
            sCur.CustAi = sAi.Text.Trim(); sCur.CustPro = sPro.Checked;
            sCur.CustActivity = sActivity.Text.Trim(); SalesDocumentsReadRegistration();
            // ApplyStamp runs after the TVA rate and payment are set, the same order ShowLines
            // uses for a draft.
            ims.ApplyStamp(sCur);
        }

        private void ShowLines() {
            sLines.BeginUpdate(); sLines.Items.Clear();
            if (sCur != null) foreach (ImsLine l in sCur.Lines)
                sLines.Items.Add(new System.Windows.Forms.ListViewItem(new string[] { l.Number, l.Name, Qty(l.Qty), Money(l.Price), Money(l.Total) }));
            sLines.EndUpdate();
            // With no document the totals box is cleared and nothing else is computed.
            if (sCur == null) { sTotals.Text = ""; return; }
            // Totals are only recalculated for the current draft. A read-only
            // saved document must display its persisted totals.
            sTotals.ForeColor = System.Drawing.SystemColors.ControlText;
            // Only drafts take TVA and payment from the form; a loaded document keeps its stored
            // values and totals.
            if (!sReadOnly) {
                try { sCur.TvaRate = TvaFromBox(); }
                catch (Exception e) { sTotals.ForeColor = System.Drawing.Color.Firebrick;
                    // An unparsable TVA rate is shown in red in the totals box, and the stale
                    // totals and stamp are left as they were.
                    sTotals.Text = e.Message; return; }
                sCur.Payment = ImsStore.PayCodes[Math.Max(0, sPayment.SelectedIndex)];
                ims.ApplyStamp(sCur);
            }
            sTimbre.Text = Money(sCur.Timbre);
            // Two lines are shown: the breakdown with its stamp, then the net amount followed by
            // the document currency.
            sTotals.Text = L.F("totals", Money(sCur.Ht), Money(sCur.Tva), Money(sCur.Ttc), Money(sCur.Timbre)) + "\r\n" +
                L.F("netToPay", Money(sCur.Net) + " " + CurrencyLedger.DocumentCurrency(ims, sCur));
            SalesDocumentsUpdateTotals();
        }

        // Localization keys are an exact domain mapping. Do not infer a missing
        // no-stock quotation key by stripping a word from the factory key.
        internal static string ValidateQuestionKey(string type) { return type == "FAC" ? "askValidate" : "askValidateNoStock"; }

        private void ValidateDoc() {
            if (sReadOnly || sCur == null) return;
            try {
                // An imported document keeps its source customer as recorded. Only typed drafts
                // are matched against, and may add, the customer file.
                bool hasSourceCustomer = !string.IsNullOrEmpty(sCur.ImportProvenance);
                // Passing false fills only blank fields, so anything the user typed survives the
                // lookup.
                if (!hasSourceCustomer) FillCustomer(sCustomer.Text, false);
                ReadHeader();
                // The question ends with AccountAsk text for the customer name, and anything other
                // than OK cancels validation before any record is written.
                if (Quiet.Box(L.F(ValidateQuestionKey(sCur.Type), sType.Text, sCur.CustName,
                    Money(sCur.Net) + " " + CurrencyLedger.DocumentCurrency(ims, sCur)) +
                    AccountAsk(0, sCur.CustName), "Northgate Ledger Works",
                    System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Question)
                        != System.Windows.Forms.DialogResult.OK) return;
                // Typed entry may add or volontarily change the customer file
                // only at validation. The imported source name is immutable, and
                // a failed validation/authorization creates no orphan record.
                int customers = ims.Customers.Count;
                if (!hasSourceCustomer) {
                    ImsCustomer newCustomer = ims.SaveCustomer(new ImsCustomer {
                        Id = 0, Name = sCur.CustName, Address = sCur.CustAddress, Phone = sCur.CustPhone,
                        Nif = sCur.CustNif, Nis = sCur.CustNis, Rc = sCur.CustRc, Ai = sCur.CustAi,
                        Pro = sCur.CustPro, Activity = sCur.CustActivity,
                        Country = sCur.CustCountry, Registration = sCur.CustRegistration });
                    sCur.CustomerId = newCustomer.Id;
                }
                // A refused document takes back the customer record it added.
                try { ims.Validate(sCur); } catch { if (sCur.No == "" && ims.Customers.Count > customers) ims.DropCustomer(sCur.CustomerId); throw; }
                // The stock views and document list are refreshed before LoadDoc, so the validated
                // document shows in its stored read-only form.
                AfterStockChange(); RefreshDocs(); LoadDoc(sCur);
                Quiet.Box(L.F("validated", sCur.No + (sCur.BlNo != "" ? " / " + sCur.BlNo : "")), "Northgate Ledger Works");
            } catch (Exception e) { Warn(e.Message);
                // If the document was issued despite the failure, show its
                // persisted view.
                if (sCur != null && sCur.No != "" && ims.Docs.Contains(sCur)) {
                    AfterStockChange(); RefreshDocs(); LoadDoc(sCur); } }
        }

        private void LoadDoc(ImsDoc d) {
            // Setting sReadOnly first makes ShowLines, further down, display the stored totals
            // instead of recalculating them.
            sCur = d; sReadOnly = true;
            SalesDocumentsSelectType(d.Type);
            // Dates are parsed with the invariant culture because they are stored as yyyy-MM-dd. A
            // date that fails to parse leaves the picker on its previous value.
            DateTime ds; if (DateTime.TryParse(d.Date, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out ds)) sDate.Value = ds;
            // An unknown payment code maps to the first entry because IndexOf returns -1.
            sPayment.SelectedIndex = Math.Max(0, System.Array.IndexOf(ImsStore.PayCodes, d.Payment));
            DateTime dd; if (DateTime.TryParse(d.DueDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dd)) sDue.Value = dd;
            // The TVA box is ticked only for a rate above zero, and the rate text drops trailing
            // zeros.
            sTvaOn.Checked = d.TvaRate > 0; sTvaRate.Text = d.TvaRate.ToString("0.##", UI);
            sCustomer.Text = d.CustName; sAddress.Text = d.CustAddress; sPhone.Text = d.CustPhone;
            sNif.Text = d.CustNif; sNis.Text = d.CustNis; sRc.Text = d.CustRc; sAi.Text = d.CustAi;
            sPro.Checked = d.CustPro; sActivity.Text = d.CustActivity;
            SetEditable(false); WarehouseLoadSalesSelection();
            sDocTitle.Text = DocTitle(); ShowLines(); UpdateAccLine();
            SalesDocumentsLoadRegistration(d);
        }

        private string DocTitle() {
            ImsDoc d = sCur;
            if (d == null || !sReadOnly) return L.T("newDoc");
            // The title shows the number, the delivery number when present, the localized status
            // and, for a cancelled document, its cancel date.
            return d.No + (d.BlNo != "" ? "  /  " + d.BlNo : "") + "   (" + L.T("st_" + d.Status) + (d.Status == "cancelled" && d.CancelDate != "" ? " " + d.CancelDate : "") + ")";
        }

        private ImsDoc PickedDoc() {
            // Only the first selected row is used, and it is bounds checked against sDocsShown in
            // case the list and the cached documents are briefly out of step.
            return sDocs.SelectedIndices.Count > 0 && sDocs.SelectedIndices[0] < sDocsShown.Count ? sDocsShown[sDocs.SelectedIndices[0]] : null;
        }

        private void OpenDoc() {
            // Opening another document asks about discarding a draft that has lines first.
            ImsDoc d = PickedDoc(); if (d != null && ConfirmDiscardDraft()) LoadDoc(d);
        }

        private void RefreshDocs() {
            if (ims == null || sDocs == null) return;
            int f = sDocFilter.SelectedIndex;
            // An unset or zero filter shows every document, and newest created documents come
            // first.
            sDocsShown = ims.Docs.Where(d => f <= 0
                || (f == 1 && d.Type == "FAC" && d.Status == "valid")
                || (f == 2 && d.Type == "PRO")
                || (f == 3 && d.Status == "cancelled")
                || (f == 4 && d.Type == "QUO")).OrderByDescending(d => d.Created).ToList();
            sDocs.BeginUpdate(); sDocs.Items.Clear();
            foreach (ImsDoc d in sDocsShown) {
                System.Windows.Forms.ListViewItem it = new System.Windows.Forms.ListViewItem(new string[] {
                    d.No, d.Date, d.CustName, Money(d.Net) + " " + CurrencyLedger.DocumentCurrency(ims, d), L.T("st_" + d.Status) });
                // Cancelled documents are greyed out, and PRO documents are shown in dark blue.
                if (d.Status == "cancelled") it.ForeColor = System.Drawing.Color.Gray;
                else if (d.Type == "PRO") it.ForeColor = System.Drawing.Color.DarkBlue;
                sDocs.Items.Add(it);
            }
            sDocs.EndUpdate();
            // sDocsVersion is bumped after each rebuild, then the split and column widths are laid
            // out for the new rows. The customer picker is also rebuilt.
            sDocsVersion++; LayoutSalesSplit();
            LayoutSalesDocColumns(); FillCustomerList();
            SalesDocumentsRefreshActions();
        }

        private void CancelDoc() {
            // Already cancelled documents and empty selections are ignored.
            ImsDoc d = PickedDoc(); if (d == null || d.Status == "cancelled") return;
            if (!ConfirmDiscardDraft()) return;
            // Prompt returns null only when the dialog is cancelled; an empty note confirmed with
            // OK still cancels the document.
            string note = Prompt(L.F("askCancel", d.No), ""); if (note == null) return;
            try { ims.Cancel(d, note); } catch (Exception e) { Warn(e.Message); }
            // Even after a failed cancel, the list and document are reloaded so the stored state
            // is shown.
            AfterStockChange(); RefreshDocs(); LoadDoc(d);
        }

        private void ConvertDoc() {
            ImsDoc d = PickedDoc();
            // SalesDocumentRules.CanConvert decides which selected documents may be converted at
            // all.
            if (!SalesDocumentRules.CanConvert(d)) return;
            // A shortage preview goes through the split review instead of the
            // plain conversion prompt.
            if (PlanAccess.Has("stock") && EmployeeAccess.Has("stock.read")
                && EmployeeAccess.Has("data.read")) {
                // The shortage preview runs only with the stock plan and both read rights. Without
                // them, conversion goes straight to the plain prompt.
                try { QuoteSplitPlan plan = ims.PreviewQuoteSplit(d, ImsStore.Today());
                    if (plan.HasShortage) {
                        // The review asks about discarding the current draft itself.
                        ReviewQuoteConversion(plan, false); return;
                    }
                } catch (Exception e) { Warn(e.Message); return; }
            }
            if (ConfirmDiscardDraft() == false) return;
            if (Quiet.Box(L.F("askConvert", d.No)
                 + AccountAsk(d.CustomerId, d.CustName), "Northgate Ledger Works",
                 System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Question)
                    != System.Windows.Forms.DialogResult.OK) return;
            ImsDoc fac = null;
            // A document is converted with today's store date.
            try { fac = ims.Convert(d, ImsStore.Today()); }
            catch (Exception e) { Warn(e.Message);
                // The conversion may have been stored despite the error; open
                // the active document derived from the source if there is one.
                fac = ims.Docs.FirstOrDefault(x => x.From == d.No && x.Status != "cancelled"); }
            // When no converted document exists, the source is shown again.
            AfterStockChange(); RefreshDocs(); LoadDoc(fac ?? d);
        }

        private void ReviewQuoteConversion(QuoteSplitPlan plan, bool discardReviewed) {
            ImsDoc fac;
            // discardReviewed true skips the draft question; otherwise the review asks
            // ConfirmDiscardDraft at its own chosen moment. A false result means the user backed
            // out, and nothing is refreshed.
            try { if (!QuoteSplitReview.ReviewAndCommit(this, ims, plan,
                    () => discardReviewed || ConfirmDiscardDraft(), out fac)) return; }
            catch (Exception e) { Warn(e.Message);
                // Open whatever portion was issued despite the error.
                fac = ims.IssuedQuotePortion(plan); }
            AfterStockChange(); RefreshDocs();
            // After a failure, any part already issued is shown, or else the source quotation.
            LoadDoc(fac ?? plan.Source);
        }

        private void PrintDoc(bool bl) {
            // Only stored documents print; a draft must be validated first.
            if (sCur == null || !sReadOnly) { Quiet.Box(L.T("saveFirst"), "Northgate Ledger Works"); return; }
            // A delivery note print (bl) exists only for FAC documents, and any other type returns
            // silently.
            if (bl && sCur.Type != "FAC") return;
            try {
                string path = ImsPrint.Write(ims, sCur, bl);
                // The written file is opened with its default shell handler.
                System.Diagnostics.Process.Start(path);
                // The print checklist step is recorded only for FAC prints that are not delivery
                // notes, and only after the file opened without an error.
                if (!bl && sCur.Type == "FAC") RecordChecklistAction("print");
            }
            catch (Exception e) { Quiet.Box(e.Message, "Northgate Ledger Works"); }
        }

        /// <summary>
        /// Shows a modal one-line question and returns the edited text on OK. It returns null on
        /// Cancel, Escape or closing the window.
        /// </summary>
        private static string Prompt(string question, string value) {
            using (System.Windows.Forms.Form f = new System.Windows.Forms.Form { Width = 460, Height = ReadableFairResults,
                Text = "Northgate Ledger Works", FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog, StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false }) {
                System.Windows.Forms.Label l = new System.Windows.Forms.Label { Left = 10, Top = 10, Width = 430, Text = question };
                System.Windows.Forms.TextBox t = new System.Windows.Forms.TextBox { Left = 10, Top = 36, Width = 425, Text = value };
                System.Windows.Forms.Button ok = new System.Windows.Forms.Button { Text = "OK", Left = 270, Top = 70, Width = 80, DialogResult = System.Windows.Forms.DialogResult.OK };
                System.Windows.Forms.Button no = new System.Windows.Forms.Button { Text = L.T("btnCancel"), Left = 355, Top = 70, Width = 80, DialogResult = System.Windows.Forms.DialogResult.Cancel };
                f.Controls.AddRange(new System.Windows.Forms.Control[] { l, t, ok, no });
                // Enter triggers OK and Escape triggers Cancel through the accept and cancel
                // buttons.
                f.AcceptButton = ok; f.CancelButton = no;
                return f.ShowDialog() == System.Windows.Forms.DialogResult.OK ? t.Text : null;
            }
        }

        private void CompanySettings() { ShowCompanySetup(); }

        // ---- reports & archive ----
        private void BuildReportsPage() { BuildBusinessAnalyticsPage(); }

        // Automatic date presets advance once per local day. Manual/custom
        // period choices are deliberately treated as fixed user intent.
        private void AdvanceReportDates() {
            // rAutoDay holds the day the presets were last advanced, so this does nothing more
            // than once per day.
            if (DateTime.Today == rAutoDay) return;
            DateTime todayOld = rTo.Value.Date;
            // The end date moves to today only if it still equals the last automatic day, so a
            // date the user picked stays as chosen.
            if (todayOld == rAutoDay) rTo.Value = DateTime.Today;
            DateTime fromOld = rFrom.Value.Date;
            // The start date moves only while it is still the first of rAutoDay's month. For
            // example, when the previous automatic day was the last day of a month and today is
            // the first of the next, both dates move to today.
            if (fromOld == new DateTime(rAutoDay.Year, rAutoDay.Month, 1))
                rFrom.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            rAutoDay = DateTime.Today;
        }
    }
}
