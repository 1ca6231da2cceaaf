/*
 * Keeps the landed-cost screen in step with the current shipment `lcCur`: header edits, the
 * per-stage expense grid, adding, deleting and zeroing expenses, and attaching documents. Each
 * edit changes the model, calls `Touched`, and then `UpdateLanded` rebuilds `lcProfile` and
 * `lcRes` and refreshes every summary and panel. `ShowStage` and `UpdateStateCells` match each
 * grid row to its result through the expense held in `row.Tag`. The flag `lcBusy` is set while
 * rows are rewritten, and `lcInHeader` is set while the header is copied into the model;
 * `HeaderChanged` returns at once while either is set. Edits are refused when `Locked()` is true
 * or the shipment counts as received.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.Serialization.Json;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor
{
	public partial class MainForm : Form
	{
		private void HeaderChanged()
		{
			// Nothing happens during a finder tour, while grid rows are being rewritten, while a
			// header change is already being applied, or when there is no shipment.
			if (finderTourNavigating || lcBusy || lcInHeader || lcCur == null) return;
			// A received shipment cannot change its header. The screen is reloaded from the model
			// and a warning shown, unless the screen signature still equals `lcScreenSig`; that
			// case is a control event with no real change.
			if (lcCur.Status == "received" || ReviewedReceiptExists())
			{
				if (ScreenSig() == lcScreenSig) return;
				LoadShipmentIntoScreen();
				Warn(L.T("lcErrAlreadyReceived"));
				return;
			}
			// Any re-entry during `HeaderToModel` and the steps after it returns at once. The
			// `finally` clears the flag even when a step throws.
			lcInHeader = true;
			try
			{
				// The signature is taken before `HeaderToModel`, so `Touched` runs only when the
				// header values in the model really changed, not on every control event.
				string sig = HeaderSig(lcCur);
				string oldIncoterm = lcCur.Incoterm, oldCountry = lcCur.DestCountry;
				bool oldBuyer = lcCur.UserIsBuyer;
				HeaderToModel();
				// The comparison ignores case, so typing "de" over "DE" keeps the foreign port.
				if (!string.Equals(oldCountry, lcCur.DestCountry, StringComparison.OrdinalIgnoreCase))
					ClearForeignPodForDestinationChange();
				if (HeaderSig(lcCur) != sig) Touched();
				// Stamped overrides only need rechecking when the incoterm or the user's role
				// changes.
				if (lcCur.Incoterm != oldIncoterm || lcCur.UserIsBuyer != oldBuyer) RecheckOverrides();
				// The new screen signature is stored while still guarded, so a later
				// received-shipment check compares against this screen.
				lcScreenSig = ScreenSig();
			}
			finally { lcInHeader = false; }
			FillPodList();
			UpdateLanded();
			ShowStage();
			ShowLinesGrid();
		}

		private void RecheckOverrides()
		{
			string role = lcCur.UserIsBuyer ? "buyer" : "seller";
			// An overridden expense is out of date when its stamped term or stamped role is set
			// and differs from the current one. A blank stamp matches anything.
			var changed = lcCur.Expenses.Where(e => e.PayerOverridden
				&& ((( e.OverrideTerm ?? "") != "" && e.OverrideTerm != lcCur.Incoterm) || ((e.OverrideRole ?? "") != "" && e.OverrideRole != role))).ToList();
			if (changed.Count == 0) return;
			// A single question covers all affected expenses. Yes keeps their payers, and No
			// resets them.
			bool keep = Quiet.Box(this, L.F("lcAskOverrides", changed.Count), "Northwind Freight Desk",
				MessageBoxButtons.YesNo, MessageBoxIcon.Question, DialogResult.Yes) == DialogResult.Yes;
			foreach (var e in changed)
			{
				// On No, a standard expense loses its override and falls back to the rule payer. A
				// CUSTOM expense has no rule payer, so it stays overridden and its payer is reset
				// instead: `(Party)1` when the user is the buyer, `(Party)0` otherwise.
				if (!keep && e.Type != "CUSTOM") { e.PayerOverridden = false; e.OverrideReason = ""; e.OverrideTerm = ""; e.OverrideRole = ""; continue; }
				if (!keep) e.Payer = (Party)(lcCur.UserIsBuyer ? 1 : 0);
				// Every expense still overridden is passed to `StampOverride`, whether its payer
				// was kept or reset.
				StampOverride(e);
			}
		}

		private void UpdateLanded()
		{
			// With no shipment, the summary, issue list, journey drawing and risk tip are cleared
			// instead.
			if (lcCur == null) { lcSum.Text = ""; lcIssues.Items.Clear(); lcJourney.Invalidate(); RiskTipRefresh(); return; }
			// The profile must be built first because `Calculate` takes it as input.
			lcProfile = LandedAssessment.Profile(lcCur, LandedCustomsRules.ProfileFor(lcCur));
			lcRes = LandedEngine.Calculate(lcCur, lcProfile);
			string c = " " + lcCur.ReportCurrency;
			string s = "";
			// A null or empty Id is shown as not saved.
			s += L.F("lcSumStatus", L.T("lcStatus_" + lcCur.Status), lcCur.Id == null || lcCur.Id == "" ? L.T("lcNotSaved") : lcCur.Id) + "\r\n\r\n";
			s += L.T("lcSumInvoice") + "  " + LandedMoney(lcRes.InvoiceRep) + c + "\r\n";
			s += L.T("lcSumExpenses") + "  " + LandedMoney(lcRes.ExpensesRep) + c + "\r\n";
			s += L.T("lcSumCustoms") + "  " + LandedMoney(lcRes.TaxNonRecovRep) + c + "\r\n";
			s += L.T("lcSumRecov") + "  " + LandedMoney(lcRes.TaxRecovRep) + c + "\r\n";
			s += "--------------------------------------\r\n";
			s += L.T("lcSumLanded") + "  " + LandedMoney(lcRes.LandedRep) + c + "\r\n";
			s += L.T("lcSumCash") + "  " + LandedMoney(lcRes.CashRep) + c + "\r\n\r\n";
			// The estimate-to-actual line is `CurrentRep - EstimateRep`. For example, an estimate
			// of 1,000 against a current 1,150 shows 150.
			s += L.T("lcSumEstAct") + "  " + LandedMoney(lcRes.CurrentRep - lcRes.EstimateRep) + c + "\r\n";
			s += L.T("lcSumProfit") + "  " + LandedMoney(lcRes.ProfitTotal) + c + "\r\n";
			// The net-profit line appears only for a buyer, and only when at least one line has a
			// sell expense per unit above zero.
			if (lcCur.UserIsBuyer && lcCur.Lines.Any(l => l.SellExpensePerUnit > 0))
				s += L.T("lcSumNet") + "  " + LandedMoney(lcRes.Lines.Sum(x => x.NetProfitTotal)) + c + "\r\n";
			s += L.F("lcSumBasis", lcRes.Basis) + "\r\n";
			lcSum.Text = AssessmentSummary(lcCur, lcRes, s);
			SizeReadinessSummary();
			lcIssues.Items.Clear();
			AddAssessmentIssues();
			AddTrackIssues();
			if (LandedAssessment.Inspect(lcCur, lcRes).Complete) lcIssues.Items.Add(L.T("lcReadyFinal"));
			IssueExtent();
			lcTaxNote.Text = CompactCustomsCoverage();
			// The profile editor is enabled only with a writable store, a draft shipment, Version
			// 4 or lower, and no reviewed receipt.
			lcProfileEditor.Enabled = lcStore != null && lcStore.CanWrite && lcCur.Status == "draft" && lcCur.Version <= 4 && !ReviewedReceiptExists();
			// Only the out flag is used; it decides, together with the profile's confirmation,
			// whether `lcProfOk` shows.
			bool basisOk; LandedRules.ValuationBasis(lcCur.DestCountry, out basisOk);
			lcSellerReg.Visible = !lcCur.UserIsBuyer;
			lcDdpVat.Visible = lcCur.Incoterm == "DDP";
			lcProfOk.Visible = !lcProfile.Confirmed || !basisOk;
			lcVatReg.Visible = lcCur.CalculationRevision < 2; lcZero.Visible = lcCur.CalculationRevision < 2;
			// Each rate field and its label appear only when that currency differs from the report
			// currency.
			lcLCustRate.Visible = lcCustRate.Visible = lcCur.CustomsCurrency != lcCur.ReportCurrency;
			lcLInvRate.Visible = lcInvRate.Visible = lcCur.InvoiceCurrency != lcCur.ReportCurrency;
			// The two labels show opposite directions: the invoice rate converts invoice currency
			// into report currency, while the customs rate converts report currency into customs
			// currency.
			lcLInvRate.Text = ReviewP("Bank/payment rate", "Taux bancaire/paiement", "Tipo bancario/pago", "Bank-/Zahlungskurs", "银行／付款汇率") + " 1 " + lcCur.InvoiceCurrency + " → " + lcCur.ReportCurrency;
			lcLCustRate.Text = ReviewP("Customs rate", "Taux douanier", "Tipo aduanero", "Zollkurs", "海关汇率") + " 1 " + lcCur.ReportCurrency + " → " + lcCur.CustomsCurrency;
			// When no positive rate is stored, the tooltip is emptied rather than left over from
			// an earlier shipment.
			lcTip.SetToolTip(lcInvRate, lcCur.InvoiceFx != null && lcCur.InvoiceFx.Rate > 0 ? L.F("lcRateTip", lcCur.InvoiceFx.Date, lcCur.InvoiceFx.Source) : "");
			lcTip.SetToolTip(lcRepCur, L.F("lcRepCurTip", lcCur.ReportCurrency, Currencies.Name(lcCur.ReportCurrency, L.Cur)));
			lcTip.SetToolTip(lcInvCur, L.F("lcInvCurTip", lcCur.InvoiceCurrency, Currencies.Name(lcCur.InvoiceCurrency, L.Cur)));
			lcTip.SetToolTip(lcCustRate, lcCur.CustomsFx != null && lcCur.CustomsFx.Rate > 0 ? L.F("lcRateTip", lcCur.CustomsFx.Date, lcCur.CustomsFx.Source) : "");
			ShowTaxes();
			UpdateStateCells();
			UpdateLineResults();
			lcJourney.Invalidate();
			RiskTipRefresh();
			UpdateRouteUi();
			RefreshAssessmentUi();
			RefreshReadinessDetails();
		}

		// The grid is a view of the current stage; every shown row remembers
		// its expense, so editing needs no index arithmetic.
		private void ShowStage()
		{
			if (lcCur == null) { lcExp.Rows.Clear(); return; }
			lcStageTitle.Text = StageName((int)lcStage);
			lcAddType.Items.Clear();
			// Only non-computed types of the current stage can be added, and the first one is
			// preselected.
			foreach (ExpenseType t in LandedRules.Types.Where(t => t.Stage == lcStage && !t.Computed))
				lcAddType.Items.Add(new ListItem(t.Code, L.T("lcX_" + t.Code)));
			if (lcAddType.Items.Count > 0) lcAddType.SelectedIndex = 0;

			// `HeaderChanged` ignores calls while `lcBusy` is held.
			lcBusy = true;
			try
			{
				lcExp.Rows.Clear();
				// From revision 2 on, the payer comes from the calculation result and the invoice
				// flag drives `Treatment`, so both columns are read-only.
				lcExp.Columns["payer"].ReadOnly = lcExp.Columns["inv"].ReadOnly = lcCur.CalculationRevision >= 2;
				foreach (Expense e in lcCur.Expenses.Where(x => x.Stage == lcStage))
				{
					LandedRules.Cell r = LandedRules.Rule(lcCur.Incoterm, e.Type, lcCur.PlaceKind, lcCur.DestCountry);
					ExpenseResult er = lcRes == null ? null : lcRes.Expenses.FirstOrDefault(x => x.E == e);
					// Payer column: from revision 2 on it shows "—" for not_applicable, otherwise
					// the result's payer. Earlier revisions show the override payer or the rule
					// payer. The estimate cell is blank for zero unless revision 2 or later marks
					// it known, so a typed 0 still shows.
					int i = lcExp.Rows.Add(
						ExpenseDisplayName(e),
						lcCur.CalculationRevision >= 2 && e.Treatment == "not_applicable" ? "—" : PartyText(lcCur.CalculationRevision >= 2 && er != null ? er.Payer : ((e.PayerOverridden ? e.Payer : r.Payer))),
						(e.Estimate != 0 || (lcCur.CalculationRevision >= 2 && e.EstimateKnown)) ? AmountText(e.Estimate) : "",
						e.Actual.HasValue ? AmountText(e.Actual.Value) : "",
						e.Currency,
						e.Fx != null && e.Fx.Rate > 0 ? RateText(e.Fx.Rate) : "",
						e.InSupplierInvoice, AllocText(e.Alloc), "", e.Notes);
					DataGridViewRow row = lcExp.Rows[i];
					row.Tag = e;
					if (e.Fx != null && e.Fx.Rate > 0)
						row.Cells["rate"].ToolTipText = L.F("lcRateTip", e.Fx.Date, e.Fx.Source);
					if (e.Attachment != "")
						row.Cells["doc"].ToolTipText = e.Attachment;
				}
			}
			finally { lcBusy = false; }
			// Called after `lcBusy` is released, because `UpdateStateCells` sets and clears the
			// flag per row itself.
			UpdateStateCells();
		}

		// State and "why it is or is not counted" change with every
		// recalculation, while the rows do not, so they are refreshed alone.
		private void UpdateStateCells()
		{
			// Before the first calculation there are no results to show, so the rows are left as
			// they are.
			if (lcRes == null) return;
			foreach (DataGridViewRow row in lcExp.Rows)
			{
				Expense e = row.Tag as Expense;
				if (e == null) continue;
				ExpenseResult er = lcRes.Expenses.FirstOrDefault(x => x.E == e);
				// A row whose expense has no result keeps its previous colours and text.
				if (er == null) continue;
				row.DefaultCellStyle.BackColor = er.State == "yours" ? CYours : er.State == "confirm" ? CConfirm : COther;
				row.DefaultCellStyle.ForeColor = er.State == "other" ? Color.DimGray : Color.Black;
				// The label starts with "[+] " when the expense is counted. The reason key is
				// "invoice" when a buyer's expense is in the supplier invoice, otherwise the
				// state. A rule condition is added only for "confirm". The estimated mark appears
				// only when the amount is non-zero and no actual exists.
				string why = (er.Included ? "[+] " : "[ ] ") + L.T("lcWhy_" + (er.E.InSupplierInvoice && lcCur.UserIsBuyer ? "invoice" : er.State))
					+ (er.Rule.Condition != "" && er.State == "confirm" ? ": " + er.Rule.Condition : "")
					+ (e.IsActual ? "" : (er.AmountRep != 0 ? "  (" + L.T("lcEstimated") + ")" : ""));
				// From revision 2 on, the label is the chosen treatment, and an empty treatment
				// reads as unresolved.
				if (lcCur.CalculationRevision >= 2)
					why = ChoiceLabel(string.IsNullOrEmpty(e.Treatment) ? "unresolved" : e.Treatment) + (e.IsActual ? "" : " (" + L.T("lcEstimated") + ")");
				lcBusy = true;
				try
				{
					row.Cells["state"].Value = why;
					row.Cells["state"].ToolTipText = er.Why + (e.PayerOverridden ? "\r\n" + L.T("lcOverride") + ": " + e.OverrideReason : "");
				}
				finally { lcBusy = false; }
			}
		}

		private string PartyText(Party p) { return L.T("lcParty_" + p); }
		private string AllocText(AllocBasis a) { return L.T("lcAlloc_" + a); }

		private void ExpenseEdited(int rowIndex, int col)
		{
			DataGridViewRow row = lcExp.Rows[rowIndex];
			Expense e = row.Tag as Expense;
			if (e == null || lcCur == null) return;
			// A locked shipment rejects the edit, and the grid is redrawn to undo the typed value.
			if (Locked()) { LaterShowStage(); return; }
			string name = lcExp.Columns[col].Name;
			object raw = row.Cells[col].Value;
			string val = raw == null ? "" : raw.ToString();
			bool needUi = false, needLines = false;
			try
			{
				switch (name)
				{
					case "desc":
						// The text is stored only when it differs from the display name, so an
						// untouched default name is not copied into Description.
						if (val.Trim() != ExpenseDisplayName(e)) e.Description = val.Trim();
						break;
					case "est":
						// A blank entry gives 0 with EstimateKnown false. This keeps "unknown"
						// apart from a typed 0.
						e.Estimate = val.Trim() == "" ? 0 : ParseDec(val);
						e.EstimateKnown = val.Trim() != "";
						break;
					case "act":
						// A blank actual becomes null, meaning no actual yet, not an actual of 0.
						if (val.Trim() == "") e.Actual = null; else e.Actual = ParseDec(val);
						break;
					case "cur":
						string nc = val.Trim().ToUpperInvariant();
						// The code is trimmed and upper-cased first, so " usd" is accepted as
						// "USD", while "US$" throws.
						if (!Regex.IsMatch(nc, "^[A-Z]{3}$")) throw new Exception(L.F("lcErrCurrency", val.Trim()));
						// The rate is replaced only when the currency really changes.
						if (nc != e.Currency) { e.Currency = nc; e.Fx = DefaultFx(nc, e); }
						needUi = true;
						break;
					case "rate":
						// For a blank entry, the report currency gets 1:1; any other currency gets
						// a rate record with no rate.
						if (val.Trim() == "") e.Fx = e.Currency == lcCur.ReportCurrency ? DefaultFx(e.Currency, e) : new FxRate { From = e.Currency, To = lcCur.ReportCurrency };
						else
						{
							decimal rr = ParseRate(val);
							if (rr <= 0) throw new Exception(L.F("lcErrRate", val.Trim()));
							// A typed rate is stamped with today's date and source "manual". For
							// the report currency the typed value is ignored and 1:1 is used.
							e.Fx = e.Currency == lcCur.ReportCurrency ? DefaultFx(e.Currency, e) : new FxRate { From = e.Currency, To = lcCur.ReportCurrency, Rate = rr, Date = ImsStore.Today(), Source = "manual" };
						}
						needUi = true;
						break;
					case "inv":
						// A cell value that is not a bool counts as unchecked.
						e.InSupplierInvoice = raw is bool && (bool)raw;
						if (lcCur.CalculationRevision >= 2) e.Treatment = e.InSupplierInvoice ? "included" : "unresolved";
						break;
					case "notes":
						e.Notes = val;
						break;
					case "alloc":
						// The choice is matched by its display text. Unmatched text leaves the
						// basis unchanged.
						foreach (AllocBasis a in Enum.GetValues(typeof(AllocBasis)))
							if (AllocText(a) == val) e.Alloc = a;
						if (e.Alloc == AllocBasis.Direct)
						{
							// Direct allocation needs a target line. Cancelling the picker falls
							// back to allocation by value.
							string lid = PickLine();
							if (lid == null) e.Alloc = AllocBasis.Value; else e.DirectLineId = lid;
						}
						needUi = true; needLines = true;
						break;
					case "payer":
						Party np = e.Payer;
						foreach (Party p in Enum.GetValues(typeof(Party)))
							if (PartyText(p) == val) np = p;
						// CUSTOM expenses have no standard payer, so any choice is recorded as an
						// override with the default reason.
						if (e.Type == "CUSTOM")
						{
							e.Payer = np;
							e.PayerOverridden = true;
							if ((e.OverrideReason ?? "") == "") e.OverrideReason = L.T("lcCustomReason");
							StampOverride(e);
							break;
						}
						LandedRules.Cell std = LandedRules.Rule(lcCur.Incoterm, e.Type, lcCur.PlaceKind, lcCur.DestCountry);
						// Choosing the rule payer clears every override field.
						if (np == std.Payer) { e.PayerOverridden = false; e.OverrideReason = ""; e.OverrideTerm = ""; e.OverrideRole = ""; e.Payer = np; }
						else
						{
							string reason = Prompt(L.F("lcAskOverride", PartyText(std.Payer), PartyText(np)), e.OverrideReason);
							// An empty reason cancels the change before `Touched`, and the redraw
							// restores the old payer.
							if (string.IsNullOrEmpty((reason ?? "").Trim())) { LaterShowStage(); return; }
							e.Payer = np; e.PayerOverridden = true;
							e.OverrideReason = reason.Trim();
							StampOverride(e);
						}
						break;
				}
				// Reached only when the edit succeeded, so failed input never marks the shipment
				// changed.
				Touched();
			}
			catch (Exception ex)
			{
				// Parse errors and the currency and rate checks all end here; the message is
				// shown, the grid is redrawn and the recalculation is skipped.
				Warn(ex.Message);
				LaterShowStage();
				return;
			}
			UpdateLanded();
			// Grid rebuilds are deferred through the Later methods rather than rebuilt here.
			if (needUi) LaterShowStage();
			if (needLines) LaterShowLines();
		}

		// A rate already known for the same currency pair makes a sensible
		// starting proposal; otherwise just a placeholder.
		private FxRate DefaultFx(string cur, Expense except)
		{
			// The report currency itself, or no shipment, gives a 1:1 rate.
			if (lcCur == null || cur == lcCur.ReportCurrency) return new FxRate { From = cur, To = cur, Rate = 1, Date = ImsStore.Today(), Source = "same currency" };
			string rep = lcCur.ReportCurrency;
			Func<FxRate, bool> fits = f => f != null && f.Rate > 0 && f.From == cur && f.To == rep;
			// A copy is returned, so later edits to this expense's rate leave the source record
			// unchanged.
			Func<FxRate, FxRate> give = f => new FxRate { From = f.From, To = f.To, Rate = f.Rate, Date = f.Date, Source = f.Source };
			// The invoice rate is preferred. After it comes another expense's rate for the same
			// pair, skipping the expense being edited.
			if (cur == lcCur.InvoiceCurrency && fits(lcCur.InvoiceFx)) return give(lcCur.InvoiceFx);
			Expense other = lcCur.Expenses.FirstOrDefault(x => x != except && x.Currency == cur && fits(x.Fx));
			if (other != null) return give(other.Fx);
			return new FxRate { From = cur, To = rep };
		}

		private string PickLine()
		{
			// With no lines there is nothing to pick, so the user is warned and null is returned.
			if (lcCur == null || lcCur.Lines.Count == 0) { Warn(L.T("lcErrNoLines")); return null; }
			using (Form f = new Form { Width = 420, Height = 320, Text = "Northwind Freight Desk", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false })
			{
				ListBox lb = new ListBox { Left = 10, Top = 10, Width = 385, Height = 230 };
				foreach (ShipLine l in lcCur.Lines) lb.Items.Add(l.Number + "  " + l.Name);
				Button ok = new Button { Text = "OK", Left = 315, Top = 245, Width = 80, DialogResult = DialogResult.OK };
				f.Controls.Add(lb);
				f.Controls.Add(ok);
				f.AcceptButton = ok;
				// List positions match `lcCur.Lines` because items were added in the same order.
				// Closing without OK or without a selection returns null.
				return f.ShowDialog(this) == DialogResult.OK && lb.SelectedIndex >= 0 ? lcCur.Lines[lb.SelectedIndex].Id : null;
			}
		}

		private void AddStandardExpense()
		{
			if (lcAddType.SelectedItem == null || Locked()) return;
			ListItem sel = (ListItem)lcAddType.SelectedItem;
			ExpenseType t = LandedRules.TypeOf(sel.Key);
			// Stages from Customs onward use the customs currency, and earlier stages use the
			// invoice currency; this relies on the order of the Stage values.
			string cur = t.Stage >= Stage.Customs ? lcCur.CustomsCurrency : lcCur.InvoiceCurrency;
			lcCur.Expenses.Add(new Expense { Id = NewExpenseId(), Type = t.Code, Description = sel.Text, Stage = t.Stage, Currency = cur, Fx = DefaultFx(cur, null) });
			Touched();
			ShowStage();
			UpdateLanded();
		}

		private void AddCustomExpense()
		{
			if (Locked()) return;
			string d = Prompt(L.T("lcAskCustom"), "");
			if (string.IsNullOrEmpty((d ?? "").Trim())) return;
			string cur = lcStage >= Stage.Customs ? lcCur.CustomsCurrency : lcCur.InvoiceCurrency;
			// A custom expense starts as an override with the user's own side as payer: `(Party)1`
			// for a buyer, `(Party)0` for a seller.
			Expense e = new Expense { Id = NewExpenseId(), Type = "CUSTOM", Description = d.Trim(), Stage = lcStage, Currency = cur, Fx = DefaultFx(cur, null),
				Payer = (Party)(lcCur.UserIsBuyer ? 1 : 0), PayerOverridden = true, OverrideReason = L.T("lcCustomReason") };
			StampOverride(e);
			lcCur.Expenses.Add(e);
			Touched();
			ShowStage();
			UpdateLanded();
		}

		private string NewExpenseId()
		{
			// The new number is one above the highest "E<n>" Id, and gaps are never reused. For
			// example, E1, E7 and X3 give E8, and an empty list gives E1.
			int max = 0;
			foreach (Expense e in lcCur.Expenses)
			{
				int n;
				if (e.Id.StartsWith("E") && int.TryParse(e.Id.Substring(1), out n) && n > max) max = n;
			}
			return "E" + (max + 1);
		}

		private Expense CurrentExpense()
		{
			// The current cell's row gives the expense; with no current cell the result is null.
			return lcExp.CurrentCell == null ? null : lcExp.Rows[lcExp.CurrentCell.RowIndex].Tag as Expense;
		}

		private void DeleteExpense()
		{
			Expense e = CurrentExpense();
			if (e == null || Locked()) return;
			if (Quiet.Box(L.F("lcAskDelete", ExpenseDisplayName(e)), "Northwind Freight Desk", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
			// Only the expense object is removed; `ShowStage` then rebuilds the rows without it.
			lcCur.Expenses.Remove(e);
			Touched();
			ShowStage();
			UpdateLanded();
		}

		// Marks own counted expenses that have no actual and nothing estimated as 0 actual.
		private void ZeroUnused()
		{
			// From revision 2 on, the review dialog replaces this action.
			if (lcCur != null && lcCur.CalculationRevision >= 2) { ReviewAssessmentDialog(); return; }
			if (lcRes == null || Locked()) return;
			// Candidates are counted expenses of state "yours" with no actual and a current amount
			// of 0.
			List<Expense> unused = lcRes.Expenses.Where(x => x.Included && x.State == "yours" && !x.E.IsActual && x.E.Current == 0).Select(x => x.E).ToList();
			if (unused.Count == 0) return;
			if (Quiet.Box(L.F("lcAskZero", unused.Count), "Northwind Freight Desk", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
			foreach (Expense e in unused) e.Actual = 0m;
			Touched();
			ShowStage();
			UpdateLanded();
		}

		private void AttachDocument()
		{
			Expense e = CurrentExpense();
			if (e == null || lcCur == null) return;
			// A store write problem stops the attachment before any dialog opens.
			string why = lcStore.WriteProblem(); if (why != null) { Warn(why); return; }
			// The received state is read before any save, because it decides how the shipment is
			// saved afterwards.
			bool received = lcCur.Status == "received" || ReviewedReceiptExists();
			// An unsaved shipment is saved first, because its Id names the document folder. If
			// that save fails, the attachment is dropped.
			if ((lcCur.Id ?? "") == "" && !SaveShipment("before attachment")) return;
			using (OpenFileDialog dlg = new OpenFileDialog { RestoreDirectory = true, Title = L.T("lcAttach") })
			{
				if (dlg.ShowDialog(this) != DialogResult.OK) return;
				try
				{
					string folder = Path.Combine(Path.Combine(lcStore.Folder, "docs"), lcCur.Id);
					Directory.CreateDirectory(folder);
					// The stored name is prefixed with the expense Id. On a collision a counter is
					// added, so E3-bill.pdf becomes E3-bill-2.pdf, then E3-bill-3.pdf.
					string stored = e.Id + "-" + Path.GetFileName(dlg.FileName);
					string chosen = stored; int tries = 2;
					while (File.Exists(Path.Combine(folder, chosen)))
					{ string s = Path.GetFileNameWithoutExtension(stored) + "-" + (tries++).ToString(LIC) + Path.GetExtension(stored); chosen = s; }
					File.Copy(dlg.FileName, Path.Combine(folder, chosen), false);
					// The path is kept relative to the store folder.
					e.Attachment = Path.Combine(Path.Combine("docs", lcCur.Id), chosen);
					// A received shipment is saved straight through the store with a manual
					// tracking entry, rather than through `SaveShipment`.
					if (received) {
						TrackFromScreen(); if (lcCur.Tracking != null) TrackCalc.LogEta(lcCur.Tracking, DateTime.Now.ToString("yyyy-MM-dd HH:mm", LIC), "manual");
						lcStore.Save(lcCur, "attachment", true); MarkSaved(); RefreshShipmentList(lcCur.Id); ShowEta(); LearnPrefixes();
					} else SaveShipment("attachment");
					ShowStage();
				}
				catch (Exception ex) { Warn(ex.Message); }
			}
		}

		// With no attachment yet the same click goes on to attach one.
		private void OpenAttachment(int rowIndex)
		{
			Expense e = lcExp.Rows[rowIndex].Tag as Expense;
			if (e == null) return;
			if (e.Attachment == "")
			{
				// The row is selected first, because `AttachDocument` works on the current
				// expense.
				lcExp.CurrentCell = lcExp.Rows[rowIndex].Cells[0];
				AttachDocument();
				return;
			}
			// A stored path must never point outside the store folder.
			if (!Dossiers.InsideFolder(lcStore.Folder, e.Attachment)) { Warn(L.F("docOutside", e.Attachment)); return; }
			Dossiers.OpenFile(Path.Combine(lcStore.Folder, e.Attachment), Warn);
		}
	}
}
