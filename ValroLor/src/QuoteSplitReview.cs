/*
 * Shows a modal review of a quote split plan and commits it through the store only when the user
 * confirms a plan that is not blocked. ReviewAndCommit calls Show, then the allowDiscard callback,
 * then CommitQuoteSplit. A cancelled dialog, a blocked plan or a refused discard each return false
 * with issued left null. Show lists every line that still has a quantity outstanding, explains
 * either the terms or the reason for the block, and hands the issue button's enabled state to a
 * callback that checks access rights and read-only stock.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    internal static class QuoteSplitReview
    {
        // Opening and cancelling must not change stock or leave a partial sale. Only the explicit issue
        // action creates the two documents.
        internal static bool ReviewAndCommit(Form parent, ImsStore stock, QuoteSplitPlan plan,
            Func<bool> allowDiscard, out ImsDoc issued)
        {
            // Assigned before anything else, so every false return leaves issued null.
            issued = null;
            // The && short-circuits, so allowDiscard is asked only after the user confirmed, and a
            // cancelled review never prompts.
            if (!Show(parent, stock, plan) || !allowDiscard()) return false;
            issued = stock.CommitQuoteSplit(plan);
            return true;
        }
        static bool Show(Form parent, ImsStore stock, QuoteSplitPlan plan)
        {
            using (var dialog = new Form { Name = "quoteSplitReview", Text = L.F("quoteSplitReview", plan.Source.No),
                Size = new Size(880, 480), MinimumSize = new Size(640, 360), StartPosition = FormStartPosition.CenterParent,
                Font = parent.Font, MinimizeBox = false, ShowInTaskbar = false })
            {
                var list = new ListView { Name = "quoteSplitLines", Dock = DockStyle.Fill, View = View.Details,
                    FullRowSelect = true, GridLines = true };
                list.Columns.Add(L.T("colNumber"), 130); list.Columns.Add(L.T("colName"), 185);
                list.Columns.Add(L.T("sPrice") + " (" + plan.Currency + ")", 130);
                list.Columns.Add(L.T("quoteOutstanding"), 115); list.Columns.Add(L.T("quoteShipNow"), 115);
                list.Columns.Add(L.T("quoteForLater"), 135);
                // Remaining and Ship are indexed in step with Source.Lines. For example, remaining
                // 5 and ship 3 give a row showing 5, 3 and 2 for later.
                for (var i = 0; i < plan.Remaining.Length; i++)
                {
                    if (plan.Remaining[i] <= 0) continue;
                    var line = plan.Source.Lines[i];
                    list.Items.Add(new ListViewItem(new[] { line.Number, line.Name, Format(line.Price),
                        Format(plan.Remaining[i]), Format(plan.Ship[i]), Format(plan.Remaining[i] - plan.Ship[i]) }));
                }
                var isSplit = ImsStore.IsSplitQuote(plan.Source);
                var reason = plan.BlockedReason;
                // A split quote with nothing to ship yet is held whole.
                if (isSplit && !plan.HasShipment && reason == "") reason = L.T("quoteNoStockYet");
                var explanation = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8),
                    UseMnemonic = false,
                    Text = reason == "" ? L.T(plan.HasShipment ? "quoteSplitTerms" : "quoteSplitHeld") : reason };
                // Keep the label wrapping within the form's width.
                dialog.ClientSizeChanged += delegate
                {
                    // Width is kept at least 1, and a height of 0 sets no height limit, so only
                    // the width constrains the wrapping.
                    explanation.MaximumSize = new Size(Math.Max(1, dialog.ClientSize.Width), 0);
                };

                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true,
                    FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
                var back = new Button { Name = "quoteSplitBack", AutoSize = true, Text = L.T("btnCancel"),
                    DialogResult = DialogResult.Cancel };
                // UseMnemonic=false: a literal '&' in a translation is shown as written.
                var issue = new Button { Name = "quoteSplitIssue", AutoSize = true, UseMnemonic = false,
                    // Hidden while the split is blocked, since it could do nothing.
                    Visible = reason == "",
                    Text = L.T(!plan.HasShipment ? "quoteHoldAll" : plan.HasShipment && plan.HasShortage ? "quoteIssuePart" : "quoteIssueRest"),
                    DialogResult = DialogResult.OK };

                // In a right-to-left flow the first control added sits rightmost, so back appears
                // to the right of issue.
                buttons.Controls.Add(back);
                buttons.Controls.Add(issue);

                dialog.Controls.Add(list);
                dialog.Controls.Add(explanation);
                dialog.Controls.Add(buttons);
                dialog.CancelButton = back;
                // Enter and Escape both map to back, so no keystroke alone issues; only clicking
                // issue yields OK.
                dialog.AcceptButton = back;
                IncomingOrderAccessWatch.Attach(dialog, stock, true, delegate
                {
                    // Enabled only when nothing blocks the split, both write rights are held and
                    // the store is writable.
                    issue.Enabled = reason == "" && EmployeeAccess.Has("sales.write") && EmployeeAccess.Has("data.write") && !stock.ReadOnly;
                }, null);
                // A blocked split never commits, whatever closed the dialog.
                return dialog.ShowDialog(parent) == DialogResult.OK && reason == "";
            }
        }
        /// <summary>
        /// Up to 28 optional decimals drop trailing zeros, so 2.500 shows as 2.5 and 3 as 3, with
        /// the display culture's separator.
        /// </summary>
        internal static string Format(decimal n) { return n.ToString("0.############################", L.DisplayCulture); }
    }
}
