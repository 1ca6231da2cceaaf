/*
 * Keeps the product lines grid of the landed cost screen in step with the current shipment and its
 * last calculation result. ShowLinesGrid rebuilds one row per ShipLine, storing the line object in
 * the row's Tag, and UpdateLineResults, LineEdited, DeleteProduct and PriceSelected find the line
 * again through that Tag. Every change to the lines goes through the same sequence: change the
 * model, call Touched, redraw the grid where needed, then call UpdateLanded. lcBusy is held true
 * whenever the code itself writes cells, and it is always reset in a finally block. Lines come
 * from a search dialog or a file import, and both paths fill in tariff suggestions through
 * SuggestHs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ValroLor
{
    public partial class MainForm
    {
        /// <summary>
        /// Rebuilds every row from lcCur.Lines and then overlays the calculated figures. Column
        /// layout depends on the user's side of the trade. A buyer gets an editable sell price, a
        /// sell expense column and a net profit column. A seller gets a unit cost column and a
        /// read-only sell column that is filled from the result instead.
        /// </summary>
        private void ShowLinesGrid()
        {
            lcBusy = true;
            try
            {
                // Rows are cleared before the null check, so with no shipment the grid ends up
                // empty. The early return still runs the finally block but skips
                // UpdateLineResults.
                lcLines.Rows.Clear();
            if (lcCur == null)
                return;
            bool buyer = lcCur.UserIsBuyer;
            lcLines.Columns["ucost"].Visible = !buyer;
            lcLines.Columns["sell"].ReadOnly = !buyer;
            lcLines.Columns["sell"].DefaultCellStyle.BackColor = buyer ? Color.White : CReadOnly;
            lcLines.Columns["sellexp"].Visible = buyer;
            lcLines.Columns["net"].Visible = buyer;
            // The share column appears only when some expense is allocated manually or some line
            // already carries a manual share.
            lcLines.Columns["share"].Visible = lcCur.Expenses.Any(x => x.Alloc == AllocBasis.Manual) || lcCur.Lines.Any(l => l.ManualShare != 0);
            lcMarkupB.Enabled = buyer;
            lcMarginB.Enabled = buyer;

            foreach (ShipLine l in lcCur.Lines)
            {
                int i = lcLines.Rows.Add();
                DataGridViewRow row = lcLines.Rows[i];
                // The Tag keeps the ShipLine object itself, and the later methods match rows to
                // results by reference against it.
                row.Tag = l;
                Action<string, object> put = delegate (string col, object v) { row.Cells[col].Value = v; };
                put("num", l.Number); put("name", l.Name);
                put("qty", Plain(l.Qty));
                put("price", AmountText(l.UnitPrice));
                put("ucost", l.UnitCost > 0 ? AmountText(l.UnitCost) : "");
                put("kg", Plain(l.WeightKg)); put("cbm", Plain(l.Cbm));
                put("share", l.ManualShare != 0 ? Plain(l.ManualShare) : "");
                put("hs6", l.Hs6); put("nat", l.NationalCode);
                put("duty", Plain(l.DutyRate)); put("dutyok", l.DutyConfirmed);
                // A negative preferential or VAT rate means unset and is shown blank. LineEdited
                // stores -1 when either cell is cleared.
                put("pref", l.PrefRate >= 0 ? Plain(l.PrefRate) : ""); put("prefok", l.PrefEligible);
                put("daps", Plain(l.SafeguardRate));
                put("vat", l.VatRate >= 0 ? Plain(l.VatRate) : "");
                put("spec", Plain(l.SpecificTaxPerUnit));
                // For a non-buyer this stays blank here, and UpdateLineResults writes the
                // calculated sell price instead.
                put("sell", buyer && l.SellPrice > 0 ? AmountText(l.SellPrice) : "");
                put("sellexp", l.SellExpensePerUnit > 0 ? AmountText(l.SellExpensePerUnit) : "");
            }
            }
            finally
            {
                lcBusy = false;
            }
            // Runs after lcBusy is cleared. That method sets the flag again itself.
            UpdateLineResults();
        }

        /// <summary>Light up the duty cells the system had to guess, so they look at them.</summary>
        private void UpdateLineResults()
        {
            // Needs both a calculation result and a shipment. With either missing, the previous
            // result columns stay as they were.
            if (lcRes == null || lcCur == null)
                return;
            bool buyer = lcCur.UserIsBuyer;
            LandedReadiness readiness = LandedAssessment.Inspect(lcCur, lcRes);
            // Revision 2 or later switches to review formatting, to readiness checks and to the
            // expense breakdown computed below.
            bool reviewed = lcCur.CalculationRevision >= 2;
            lcBusy = true;
            try
            {
                foreach (DataGridViewRow row in lcLines.Rows)
                {
                    // Rows whose line has no result entry are skipped and keep their old values.
                    LineResult lr = lcRes.Lines.FirstOrDefault(x => (object)x.L == row.Tag);
                    if (lr == null)
                        continue;
                    // Turns a line total into a per-unit figure. A quantity of zero gives a blank,
                    // which avoids a division by zero. For example, 120 over a quantity of 4 gives
                    // 30.
                    Func<decimal, string> per = v => lr.L.Qty > 0
                        ? (reviewed ? ReviewMoney(v / lr.L.Qty) : LandedMoney(v / lr.L.Qty))
                        : "";
                    // In review mode, a result that cannot show totals displays a translated "not
                    // calculated" text. Totals that can be shown but are incomplete get a "~ "
                    // prefix.
                    row.Cells["landed"].Value = reviewed
                        ? (readiness.CanShowTotals ? (readiness.Complete ? "" : "~ ") + ReviewMoney(lr.LandedUnit) : ReviewP("Not calculated", "Non calculé", "Sin calcular", "Nicht berechnet","未计算"))
                        : LandedMoney(lr.LandedUnit);
                    // Goods per unit is the landed total less the expenses and the non-recoverable
                    // tax allocated to the line. For example, 1000 − 150 − 50 = 800, which over a
                    // quantity of 10 gives 80.
                    row.Cells["goodsu"].Value = per(lr.LandedTotal - lr.ExpensesRep - lr.TaxNonRecovRep);
                    row.Cells["frtu"].Value = per(lr.FreightRep);
                    row.Cells["taxu"].Value = per(lr.TaxNonRecovRep);
                    row.Cells["othu"].Value = per(lr.OtherRep);
                    if (reviewed)
                    {
                        // idx is the line's position in lcRes.Lines. Each PerLine array is indexed
                        // in that same order.
                        int idx = lcRes.Lines.IndexOf(lr);
                        Func<ExpenseResult, bool> has = x => x.PerLine != null;
                        decimal cost = lcRes.Expenses.Where(x => has(x) && x.Included && x.E.CostPurpose == "acquisition").Sum(x => x.PerLine[idx]);
                        decimal locT = lcRes.Expenses.Where(x => has(x) && x.Included && x.E.CostPurpose == "acquisition" && x.E.Stage == Stage.MainCarriage).Sum(x => x.PerLine[idx]);
                        row.Cells["goodsu"].Value = per(lr.LandedTotal - cost - lr.TaxNonRecovRep);
                        row.Cells["frtu"].Value = per(locT);
                        row.Cells["othu"].Value = per(cost - locT);
                    }
                    // A seller's sell price is the one the calculation derived, not the one typed
                    // in.
                    if (!buyer)
                        row.Cells["sell"].Value = lr.HasSellPrice ? AmountText(lr.SellPrice) : "";

                    row.Cells["margin"].Value = lr.HasSellPrice ? LandedQuantity(lr.MarginPct) + " %" : "";
                    row.Cells["markup"].Value = lr.HasSellPrice ? LandedQuantity(lr.MarkupPct) + " %" : "";
                    row.Cells["profit"].Value = lr.HasSellPrice ? LandedMoney(lr.ProfitUnit) : "";
                    row.Cells["net"].Value = buyer && lr.HasSellPrice ? LandedMoney(lr.NetProfitUnit) : "";
                    // In review mode, incomplete profit data blanks all four profit columns rather
                    // than showing partial figures.
                    if (reviewed && !readiness.ProfitComplete)
                    {
                        foreach (string c in new[] { "margin", "markup", "profit", "net" })
                            row.Cells[c].Value = "";
                    }
                    else if (reviewed)
                    {
                        // With no sell price both are zero; the reviewed presentation shows
                        // the confirmed zero sales profit.
                        row.Cells["profit"].Value = ReviewMoney(lr.ProfitUnit);
                        // Net profit is shown only to the buyer, matching the column visibility
                        // set in ShowLinesGrid.
                        if (buyer) row.Cells["net"].Value = ReviewMoney(lr.NetProfitUnit);
                    }
                    // Negative profit is shown in red.
                    row.Cells["profit"].Style.ForeColor = lr.ProfitUnit < 0 ? Color.Firebrick : Color.DarkGreen;
                    row.Cells["net"].Style.ForeColor = lr.NetProfitUnit < 0 ? Color.Firebrick : Color.DarkGreen;

                    // Duty rates that are not confirmed get the CConfirm background so they stand
                    // out.
                    row.Cells["duty"].Style.BackColor = lr.L.DutyConfirmed ? Color.White : CConfirm;
                    // For a seller, a missing or zero unit cost is highlighted in the same way.
                    row.Cells["ucost"].Style.BackColor = !buyer && lr.L.UnitCost <= 0 ? CConfirm : Color.White;
                    // Codes filled by a suggestion, with flag check, default or rule, are
                    // highlighted. Codes that were typed or have no flag are not.
                    row.Cells["hs6"].Style.BackColor = lr.L.Hs6Flag == "check" || lr.L.Hs6Flag == "default" || lr.L.Hs6Flag == "rule" ? CConfirm : Color.White;
                    row.Cells["hs6"].ToolTipText = lr.L.Hs6Flag == "" || lr.L.Hs6Flag == "typed" ? "" : L.T("lcHsSuggested") + (lr.L.Category != "" ? " (" + lr.L.Category + ")" : "");
                    row.Cells["duty"].ToolTipText = lr.L.DutySource;
                }
            }
            finally
            {
                lcBusy = false;
            }
        }

        /// <summary>
        /// Writes one edited cell back into its ShipLine and recalculates. A bad value is refused
        /// and the grid is redrawn from the model.
        /// </summary>
        private void LineEdited(int rowIndex, int col)
        {
            DataGridViewRow row = lcLines.Rows[rowIndex];
            ShipLine l = row.Tag as ShipLine;
            if (l == null || lcCur == null)
                return;
            // On a locked shipment the edit is discarded by redrawing the lines, and nothing is
            // saved.
            if (Locked()) { LaterShowLines(); return; }

            string c = lcLines.Columns[col].Name;
            object raw = row.Cells[col].Value;
            // A trailing percent sign is stripped, so "12 %" and "12" both parse as 12.
            string txt = raw == null ? "" : raw.ToString().Trim().TrimEnd('%').Trim();

            try
            {
                // A blank cell counts as 0. A negative number throws with a message naming the
                // line number, and the catch below shows that message.
                Func<decimal> num = () =>
                {
                    decimal v = txt == "" ? 0 : ParseDec(txt);
                    if (v < 0) throw new Exception(L.F("lcE_negline", l.Number));
                    return v;
                };
                switch (c)
                {
                    case "qty": l.Qty = num(); break;
                    case "price": l.UnitPrice = num(); break;
                    case "ucost": l.UnitCost = num(); break;
                    case "kg": l.WeightKg = num(); break;
                    case "cbm": l.Cbm = num(); break;
                    case "share": l.ManualShare = num(); break;
                    case "hs6": l.Hs6 = txt; l.Hs6Flag = "typed"; break;
                    case "nat": l.NationalCode = txt; break;
                    // Typing a duty rate marks it as typed and unconfirmed. The tick cell is
                    // cleared under lcBusy so that the code's own write is not taken as a user
                    // edit.
                    case "duty": l.DutyRate = num(); l.DutyConfirmed = false; l.DutySource = "typed"; lcBusy = true; try { row.Cells["dutyok"].Value = false; } finally { lcBusy = false; } break;
                    case "dutyok": l.DutyConfirmed = raw is bool && (bool)raw; break;
                    // Clearing the cell stores -1, the unset value that ShowLinesGrid displays as
                    // blank.
                    case "pref": l.PrefRate = txt == "" ? -1m : num(); break;
                    case "prefok": l.PrefEligible = raw is bool && (bool)raw; break;
                    case "daps": l.SafeguardRate = num(); break;
                    case "vat": l.VatRate = txt == "" ? -1m : num(); break;
                    case "spec": l.SpecificTaxPerUnit = num(); break;
                    case "sell": l.SellPrice = num(); break;
                    case "sellexp": l.SellExpensePerUnit = num(); break;
                }
                // Reached only when the value was accepted, so a failed edit never marks the
                // shipment as changed.
                Touched();
            }
            catch (Exception ex)
            {
                Warn(ex.Message);
                // Redrawing from the model puts the cell back to its stored value.
                LaterShowLines();
                return;
            }
            UpdateLanded();
        }

        /// <summary>
        /// Opens a search dialog and appends the chosen products as new lines with quantity 1. A
        /// shipment is created first if there is none.
        /// </summary>
        private void AddProducts()
        {
            if (lcCur == null)
                NewShipment();
            else if (Locked()) return;

            using (Form f = new Form
            {
                Width = 640,
                Height = 460,
                Text = L.T("lcAddLines"),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false
            })
            {
                TextBox q = new TextBox { Left = 10, Top = 10, Width = 400 };
                ListBox lb = new ListBox { Left = 10, Top = 40, Width = 605, Height = 330, SelectionMode = SelectionMode.MultiExtended };
                Button ok = new Button { Text = "OK", Left = 455, Top = 380, Width = 80, DialogResult = DialogResult.OK };
                Button ca = new Button { Text = L.T("btnCancel"), Left = 540, Top = 380, Width = 75, DialogResult = DialogResult.Cancel };

                List<ShipLine> hits = new List<ShipLine>();
                // Searches again on every keystroke. Fewer than two non-space characters just
                // empties the list.
                q.TextChanged += delegate
                {
                    hits.Clear();
                    lb.Items.Clear();
                    string s = q.Text.Trim();
                    if (s.Length < 2)
                        return;
                    string qc = Data.Clean(s), qn = Data.NormKey(s);
                    // Inventory items match on the cleaned number, only when that cleaned text is
                    // non-empty, or on the normalised name. At most 40 are kept.
                    foreach (ImsItem i in ims.Items.Values
                        .Where(i => (qc != "" && Data.Clean(i.Number).Contains(qc)) || Data.NormKey(i.Name).Contains(qn))
                        .Take(40))
                    {
                        hits.Add(new ShipLine { ItemId = i.Id, Brand = i.Brand, Number = i.Number, Name = i.Name });
                    }
                    // A query that contains a digit also searches the catalogue, adding up to 40
                    // more entries whose cleaned number is not already listed.
                    if (data != null && qc.Any(char.IsDigit))
                        foreach (int i in data.Rank(data.SearchNumber(s, 40), s).Take(40))
                            if (!hits.Any(h => Data.Clean(h.Number) == Data.Clean(data.Number[i])))
                                hits.Add(new ShipLine { Brand = data.Brand[i], Number = data.Number[i], Name = data.Name[i] ?? "" });
                    foreach (ShipLine l in hits)
                        lb.Items.Add((l.ItemId > 0 ? "[" + L.T("lcInStock") + "] " : "") + l.Brand + "  " + l.Number + "  " + l.Name);
                };

                f.Controls.AddRange(new Control[] { q, lb, ok, ca });
                f.AcceptButton = ok;
                f.CancelButton = ca;
                // Cancelling, or confirming with nothing selected, leaves the shipment untouched.
                if (f.ShowDialog(this) != DialogResult.OK || lb.SelectedIndices.Count == 0)
                    return;

                foreach (int i in lb.SelectedIndices)
                {
                    ShipLine l = hits[i];
                    // Each line is added before the next id is made, so NewLineId returns a new,
                    // higher number every time.
                    l.Id = NewLineId();
                    l.Qty = 1;
                    SuggestHs(l);
                    lcCur.Lines.Add(l);
                }
            }
            Touched();
            ShowLinesGrid();
            UpdateLanded();
            lcTabs.SelectedTab = lcTabLines;
        }

        /// <summary>
        /// Returns the next id of the form P plus a number: one more than the highest existing one.
        /// For example, P1, P3 and X7 give P4, and an empty list gives P1.
        /// </summary>
        private string NewLineId()
        {
            int n = 0;
            foreach (ShipLine l in lcCur.Lines)
            {
                int x;
                if (l.Id.StartsWith("P") && int.TryParse(l.Id.Substring(1), out x))
                    n = Math.Max(n, x);
            }
            return "P" + (n + 1);
        }

        /// <summary>
        /// Imports lines from a spreadsheet or text file. Plan and write permissions are checked
        /// before the file dialog and again after it.
        /// </summary>
        private void ImportProducts()
        {
            PlanAccess.Require("imports");
            RequireLandedWrite();
            if (lcCur == null)
                NewShipment();
            else if (Locked()) return;

            using (OpenFileDialog d = new OpenFileDialog { RestoreDirectory = true, Title = L.T("lcImportTitle"), Filter = "Excel, CSV, Word|*.xlsx;*.xlsm;*.xls;*.csv;*.tsv;*.txt;*.docx|*.*|*.*" })
            {
            if (d.ShowDialog(this) != DialogResult.OK)
                return;
            PlanAccess.Require("imports");
            RequireLandedWrite();

            List<string> bad = new List<string>();
            int n = 0;
            InvoiceImport.ListRead list = null;
            try
            {
                // Reads at most 100000 rows. If no rows come back, the file is read as plain text
                // lines instead.
                list = InvoiceImport.ListRows(d.FileName, 100000);
                List<List<string>> rows = list == null ? null : list.Rows;
                string[] lines = rows != null
                    ? rows.Select(InvoiceImport.QuotedLine).ToArray()
                    : InvoiceImport.TextLines(d.FileName);
                string first = lines.FirstOrDefault(l => l.Trim() != "") ?? "";
                // Spreadsheet rows are rejoined by QuotedLine and then split on tab. For a text
                // file, the first non-blank line picks the separator in this order: semicolon,
                // tab, pipe, then comma. For example, "A1;2;3,5" splits on the semicolon.
                char sep = (rows != null) ? '\t' :
                    first.Contains(";") ? ';' : first.Contains("\t") ? '\t' : first.Contains("|") ? '|' : ',';

                for (int li = 0; li < lines.Length; li++)
                {
                    string text = lines[li];
                    if (text.Trim() == "")
                        continue;
                    List<string> c = SplitCsv(text, sep);
                    // an item number has a digit; a header word or a totals line does not
                    if (!Data.Clean(c[0]).Any(char.IsDigit))
                        continue;
                    try
                    {
                        // Columns are read as number, quantity, unit price, kg, cbm and name, in
                        // that order. A missing or blank cell reads as 0.
                        Func<int, decimal> num = delegate (int k) { return c.Count > k && c[k].Trim() != "" ? LandedEngine.ParseMoney(c[k]) : 0; };
                        ShipLine l = new ShipLine { Id = NewLineId(), Number = c[0].Trim(), Qty = num(1), UnitPrice = num(2), WeightKg = num(3), Cbm = num(4), Name = c.Count > 5 ? c[5] : "" };
                        // A quantity that is not positive, or any negative amount, throws. The
                        // catch below records the line as rejected instead of adding it.
                        if (l.Qty <= 0 || l.UnitPrice < 0 || l.WeightKg < 0 || l.Cbm < 0) throw new Exception();
                        // An inventory match supplies the brand and a missing name. Otherwise only
                        // an exact cleaned-number match in the catalogue is used.
                        ImsItem i = ims.FindByNumber(null, l.Number);
                        if (i != null) { l.ItemId = i.Id; l.Brand = i.Brand; if (l.Name == "") l.Name = i.Name; }
                        else if (data != null)
                        {
                            List<int> cand = data.Rank(data.SearchNumber(l.Number, 5), l.Number);
                            int k = cand.FirstOrDefault(x => Data.Clean(data.Number[x]) == Data.Clean(l.Number));
                            // FirstOrDefault returns 0 when no candidate matches, so index 0 is
                            // checked again here before its brand is used.
                            if (data.Number.Length > k && Data.Clean(data.Number[k]) == Data.Clean(l.Number))
                            {
                                l.Brand = data.Brand[k]; if (l.Name == "") l.Name = data.Name[k] ?? "";
                            }
                        }
                        SuggestHs(l);
                        lcCur.Lines.Add(l);
                        n++;
                    }
                    catch (Exception)
                    {
                        // Rejected lines are reported by their 1-based position in the file.
                        bad.Add((li + 1).ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
            catch (Exception ex)
            {
                Warn(ex.Message);
                return;
            }

            // The shipment is marked as changed only when at least one line was added. The grid is
            // redrawn either way.
            if (n > 0)
                Touched();
            ShowLinesGrid();
            UpdateLanded();
            lcTabs.SelectedTab = lcTabLines;
            string done = L.F("lcImportDone", n, bad.Count);
            // The summary lists at most 40 rejected line numbers, followed by any note from the
            // spreadsheet reader.
            Quiet.Box(done + (bad.Count > 0 ? "\r\n" + string.Join(", ", bad.Take(40).ToArray()) : "") + (list == null ? "" : list.Paragraph()), "Cedar Row Tools");
            }
        }

        /// <summary>
        /// Removes the current row's line after the user confirms.
        /// </summary>
        private void DeleteProduct()
        {
            if (lcCur == null || lcLines.CurrentCell == null || Locked())
                return;
            ShipLine l = lcLines.Rows[lcLines.CurrentCell.RowIndex].Tag as ShipLine;
            if (l == null)
                return;
            if (Quiet.Box(L.F("lcAskDelete", l.Number), "Cedar Row Tools", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            lcCur.Lines.Remove(l);
            // Expenses assigned directly to the removed line fall back to value allocation and
            // drop the link, so they are spread over the remaining lines.
            foreach (Expense x in lcCur.Expenses.Where(x => x.DirectLineId == l.Id))
            {
                x.Alloc = AllocBasis.Value;
                x.DirectLineId = "";
            }
            Touched();
            ShowLinesGrid();
            UpdateLanded();
        }

        /// <summary>
        /// Sets sell prices on the selected rows from a markup or a margin on the landed unit cost.
        /// Markup gives landed × (1 + x/100). Margin gives landed / (1 − x/100). For a landed cost
        /// of 80, a markup of 25 or a margin of 20 both give 100.
        /// </summary>
        private void PriceSelected(bool markup)
        {
            if (lcRes == null || lcLines.SelectedCells.Count == 0)
            {
                Warn(L.T("pickItem"));
                return;
            }
            if (Locked() || !lcCur.UserIsBuyer) return;
            string a = Prompt(markup ? L.T("lcAskMarkup") : L.T("lcAskMargin"), "");
            if (a == null)
                return;
            try
            {
                decimal x = ParseDec(a.Trim().TrimEnd('%'));
                // A margin of 100 or more would make the divisor zero or negative, so it is
                // refused.
                if (!markup && x >= 100)
                    throw new ArgumentException(ReviewP("Margin must be below 100%.", "La marge doit être inférieure à 100%.", "El margen debe ser inferior al 100%.", "Marge muss unter 100% liegen.", "利润率必须低于100%。"));

                // Several selected cells in one row count as that row once.
                foreach (int i in lcLines.SelectedCells.Cast<DataGridViewCell>().Select(c => c.RowIndex).Distinct())
                {
                    LineResult lr = lcRes.Lines.FirstOrDefault(r => (object)r.L == (object)lcLines.Rows[i].Tag);
                    if (lr == null)
                        continue;
                    // Revision 2 and later round the price in the report currency. Earlier
                    // revisions use the engine's own markup and margin helpers.
                    lr.L.SellPrice = lcCur.CalculationRevision >= 2
                        ? LandedEngine.RoundMoney(lcCur, markup ? lr.LandedUnit * (1 + x / 100) : lr.LandedUnit / (1 - x / 100), lcCur.ReportCurrency)
                        : (markup ? LandedEngine.PriceForMarkup(lr.LandedUnit, x) : LandedEngine.PriceForMargin(lr.LandedUnit, x));
                }
            }
            catch (Exception ex)
            {
                Warn(ex.Message);
                return;
            }
            Touched();
            ShowLinesGrid();
            UpdateLanded();
        }

        /// <summary>Copy a grid to the clipboard as tab separated text.</summary>
        private static void CopyGrid(DataGridView g)
        {
            // Only visible columns are copied, one header line and then one line per row. Null
            // cells become empty text.
            StringBuilder sb = new StringBuilder();
            List<DataGridViewColumn> cols = g.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).ToList();
            sb.AppendLine(string.Join("\t", cols.Select(c => c.HeaderText).ToArray()));
            foreach (DataGridViewRow r in g.Rows)
                sb.AppendLine(string.Join("\t", cols.Select(c => r.Cells[c.Index].Value == null ? "" : r.Cells[c.Index].Value.ToString()).ToArray()));
            // A failure to write the clipboard is ignored silently.
            try { Clipboard.SetText(sb.ToString()); }
            catch (Exception) { }
        }

        private HsData Hs()
        {
            // The tariff pack is read from the data folder next to the program file.
            return HsData.Get(Path.Combine(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "data"), "kk-hs.pack"));
        }

        /// <summary>Fill in the product category and a tariff code suggestion for a line.</summary>
        private void SuggestHs(ShipLine l)
        {
            // Does nothing without both the plan feature and the employee permission.
            if (!PlanAccess.Has("hs") || !EmployeeAccess.Has("landed.read"))
                return;
            // The category is taken from an exact cleaned-number match in the catalogue, only when
            // it is still empty and the category indexes are within range.
            if (data != null && l.Category == "")
            {
                List<int> cand = data.Rank(data.SearchNumber(l.Number, 5), l.Number);
                int k = cand.FirstOrDefault(x => Data.Clean(data.Number[x]) == Data.Clean(l.Number));
                if (data.Number.Length > k && Data.Clean(data.Number[k]) == Data.Clean(l.Number)
                    && data.PCat != null && k < data.PCat.Length && data.PCat[k] >= 0 && data.PCat[k] < data.CatCode.Length)
                    l.Category = data.CatCode[data.PCat[k]];
            }
            // An existing tariff code is never replaced, though the category above may still be
            // filled in.
            if (l.Hs6 != "")
                return;
            HsData hs = Hs();
            if (hs == null)
                return;
            string flag;
            string code = hs.Suggest(l.Category, l.Name, out flag);
            // An empty suggestion leaves both the code and its flag unchanged.
            if (code != "")
            {
                l.Hs6 = code;
                l.Hs6Flag = flag;
            }
        }
    }
}
