/*
 * Windows Forms screens for outstanding customer demand. FutureOrderForm lists request lines from
 * FutureOrderStore next to the remaining quantities of split quotes, and shows evidence for the
 * selected row. It can reopen a row, either by returning the quote or by previewing and accepting
 * a draft, and it can cancel the remaining demand. When it closes with OK, the caller reads
 * SelectedDraft or SelectedQuote. IncomingOrderAccessWatch is attached to each of these forms; it
 * rechecks permissions every second and on access-change events, and it clears and closes a form
 * that loses read access.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace ValroLor;

internal static class IncomingOrderAccessWatch
{
    /// <summary>
    /// Walks the control tree depth-first and clears children before their parent. A control is
    /// cleared only by the first type test it matches.
    /// </summary>
    private static void ClearSensitive(Control control)
    {
        foreach (Control child in control.Controls) ClearSensitive(child);
        if (control is ListView view) view.Items.Clear();
        else if (control is TextBox box) box.Clear();
        else if (control is ComboBox combo) combo.Items.Clear();
        else if (control is Label lbl) lbl.Text = "";
    }

    /// <summary>
    /// Must be called before the form is shown, because checking begins in the Shown handler. The
    /// changed callback runs whenever the permission fingerprint differs from the last one.
    /// </summary>
    internal static void Attach(Form form, ImsStore ims, bool stock, Action changed,
        Func<bool> sourceRead = null)
    {
        Timer timer = new() { Interval = 1000 };
        // Starts empty, so the first check that passes always calls changed once.
        string previous = "";
        Action check = () =>
        {
            if (form.IsDisposed || form.Disposing) return;
            // Stock rights are required only when stock is true, and sourceRead is consulted only
            // when it is supplied.
            bool allowed = ims != null && ims.Loaded && PlanAccess.Has("sales") &&
                EmployeeAccess.Has("data.read") && EmployeeAccess.Has("sales.read") &&
                (!stock || PlanAccess.Has("stock") && EmployeeAccess.Has("stock.read")) &&
                (sourceRead == null || sourceRead());
            if (!allowed)
            {
                // Contents are wiped and the selected outputs are nulled before closing, so
                // nothing readable is left behind and the caller gets Cancel with no draft or
                // quote.
                ClearSensitive(form);
                if (form is FutureOrderForm fo) { fo.SelectedDraft = null; fo.SelectedQuote = null; }
                form.Hide();
                form.DialogResult = DialogResult.Cancel;
                form.Close();
                return;
            }
            // Fingerprint of the write, cancel and stock rights plus the store's read-only flag.
            // If any one of these flips, the string changes and changed runs, so the buttons and
            // columns can be recomputed.
            string state = EmployeeAccess.Has("stock.read") + "|" + PlanAccess.Has("stock") + "|" +
                EmployeeAccess.Has("sales.write") + "|" + EmployeeAccess.Has("data.write") + "|" +
                EmployeeAccess.Has("sales.cancel") + "|" + ims.ReadOnly;
            if (state != previous)
            {
                previous = state;
                changed();
            }
        };
        // The static Changed events may be raised off the UI thread, so the check is marshalled
        // with BeginInvoke. It is skipped if the form has no handle yet, and the call is ignored
        // if the handle goes away during the call.
        EventHandler notify = (_, _) =>
        {
            if (form.IsDisposed || form.Disposing) return;
            if (form.InvokeRequired)
            {
                if (!form.IsHandleCreated) return;
                try { form.BeginInvoke(check); } catch (InvalidOperationException) { }
            }
            else check();
        };
        timer.Tick += notify;
        EmployeeAccess.Changed += notify;
        PlanAccess.Changed += notify;
        // Checks once as soon as the form appears, then polls every 1000 ms.
        form.Shown += (_, _) => { check(); if (!form.IsDisposed) timer.Start(); };
        // The static events are unhooked here; otherwise they would keep the closed form
        // referenced and keep calling check.
        form.FormClosed += (_, _) =>
        {
            timer.Stop(); timer.Dispose();
            EmployeeAccess.Changed -= notify;
            PlanAccess.Changed -= notify;
        };
    }
}

public sealed class FutureOrderForm : Form
{
    private readonly ImsStore ims; private readonly FutureOrderStore store;
    private readonly ListView list = new();
    private readonly TextBox evidence = new();
    private readonly Button reopen = new(), cancel = new();
    private readonly Label summary = TextAccessController.Content(new Label());
    /// <summary>
    /// These are outputs for the caller: a request reopen sets SelectedDraft, a quote reopen sets
    /// SelectedQuote, and the access watch resets both to null.
    /// </summary>
    public ImsDoc SelectedDraft, SelectedQuote;

    public FutureOrderForm(ImsStore inventory)
    {
        ims = inventory; store = new FutureOrderStore(ims);
        // Read access is checked before any UI is built.
        IncomingOrderDraft.RequireRead(ims, false);
        Text = "Future Orders — incoming customer demand"; StartPosition = FormStartPosition.CenterParent;
        Size = new(1150, 720); MinimumSize = new(850, 550);
        var strip = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 45, Padding = new(8) };
        var refresh = new Button { Text = "Refresh", AutoSize = true };
        reopen.Name = "futureOrderReopen"; reopen.Text = "Review available-stock draft";
        reopen.AutoSize = true;
        cancel.Text = "Cancel remaining request"; cancel.AutoSize = true;
        strip.Controls.AddRange(new Control[] { refresh, reopen, cancel });
        list.Dock = DockStyle.Fill; list.View = View.Details; list.FullRowSelect = true;
        list.GridLines = true; list.MultiSelect = false;
        var cols = new[] { "Status", "Added (local)", "Originating company", "Source document", "Brand",
            "Reference", "Outstanding", "Original shortage", "Requested", "Source file", "Warehouse" };
        var widths = new[] { 150, 140, 160, 120, 80, 100, 85, 100, 75, 135, 120 };
        for (int i = 0; i < cols.Length; i++) list.Columns.Add(cols[i], widths[i]);
        evidence.Dock = DockStyle.Bottom; evidence.Height = 160; evidence.Multiline = true;
        evidence.ScrollBars = ScrollBars.Vertical; evidence.ReadOnly = true;
        summary.Dock = DockStyle.Bottom; summary.Height = 30; summary.Padding = new(8, 3, 0, 0);
        // Docked controls are laid out from the last one added, so the strip takes the top,
        // summary and evidence take the bottom, and the list fills the rest.
        Controls.Add(list); Controls.Add(evidence); Controls.Add(summary); Controls.Add(strip);
        refresh.Click += (_, _) => Run(RefreshRows); list.SelectedIndexChanged += (_, _) => ShowEvidence();
        reopen.Click += (_, _) => Run(Reopen); cancel.Click += (_, _) => Run(Cancel);
        Shown += (_, _) => Run(RefreshRows);
        // stock is false here, and each rights change rebuilds the rows, so the shortage column
        // and the buttons follow the current permissions.
        IncomingOrderAccessWatch.Attach(this, ims, false, () => Run(RefreshRows));
    }

    /// <summary>
    /// Any exception from a button action is shown as a warning box, and the form stays open.
    /// </summary>
    private void Run(Action action)
    {
        try { action(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Future Orders", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
    /// <summary>
    /// Returns null for quote rows, because their Tag is a QuoteRow and not a FutureRow.
    /// </summary>
    private FutureOrderRecord Selected() => list.SelectedItems.Count == 0 ? null :
        (list.SelectedItems[0].Tag as FutureRow)?.Request;
    private QuoteRow SelectedQuoteRow() => list.SelectedItems.Count == 0 ? null :
        list.SelectedItems[0].Tag as QuoteRow;
    /// <summary>
    /// Rebuilds the whole list from two sources: stored requests, then split quotes that still have
    /// quantity left. It counts the outstanding lines as it goes.
    /// </summary>
    private void RefreshRows()
    {
        IncomingOrderDraft.RequireRead(ims, false);
        list.Items.Clear();
        // Without stock rights the "Original shortage" column is left blank.
        bool stockRead = EmployeeAccess.Has("stock.read") && PlanAccess.Has("stock");
        int open = 0;
        foreach (var request in store.List())
        {
            var outstanding = store.Outstanding(request);
            // Ordering on a bool descending puts lines that had a shortage first. LINQ ordering is
            // stable, so the stored order is kept within each group.
            foreach (var line in request.Lines.OrderByDescending(x => x.ShortageAtCreation > 0))
            {
                // Relies on Outstanding returning an entry for every line's SourceLineId.
                var q = outstanding[line.SourceLineId];
                if (q > 0) open++;
                // True when a cancelled FAC document's import provenance names this request id. It
                // depends only on the request, so it is the same for every line of that request.
                bool invoiceReversed = ims.Docs.Any(d => d.Type == "FAC" &&
                    d.Status == "cancelled" && !string.IsNullOrEmpty(d.ImportProvenance) &&
                    FutureOrderCodec.Text(FutureOrderCodec.Provenance(d.ImportProvenance), "requestId") == request.RequestId);
                // Example: for an open request with q = 3 and no reversed invoice, a shortage of 2
                // gives "Not Available" and a shortage of 0 gives "Pending — unissued". For a
                // cancelled request, q = 3 gives "Invoice reversed — review". For any status other
                // than "cancelled", q = 0 gives "Fulfilled / cancelled".
                string status = request.Status == "cancelled" ? (q > 0 ? "Invoice reversed — review" : "Cancelled")
                    : q == 0 ? "Fulfilled / cancelled" : invoiceReversed ? "Invoice cancelled — review"
                    : line.ShortageAtCreation > 0 ? "Not Available" : "Pending — unissued";
                var item = new ListViewItem(new[] { status, Local(request.CreatedUtc),
                    request.Company, request.SourceDocumentNo, line.Brand, line.Reference,
                    Q(q), stockRead ? Q(line.ShortageAtCreation) : "", Q(line.Requested),
                    request.SourceFileName, ims.WarehouseName(request.WarehouseId) });
                item.Tag = new FutureRow { Request = request, Line = line };
                if (q > 0 && line.ShortageAtCreation > 0) item.ForeColor = Color.DarkRed;
                list.Items.Add(item);
            }
        }
        // Each split-quote line with a positive remaining quantity becomes one row. Index i ties
        // the row back to both source.Lines and the outstanding array.
        foreach (var source in ims.Docs.Where(ImsStore.IsSplitQuote))
        {
            var outstanding = ims.QuoteOutstanding(source);
            for (int i = 0; i < outstanding.Length; i++)
            {
                if (outstanding[i] <= 0) continue;
                var line = source.Lines[i];
                open++;
                // Quote rows show source.Created as stored, without the UTC-to-local conversion
                // used for requests.
                var item = new ListViewItem(new[] { L.T("quoteForLater"), source.Created, source.CustName,
                    source.No, "", line.Number, Q(outstanding[i]), "", Q(line.Qty), "",
                    ims.WarehouseName(source.WarehouseId) })
                { Tag = new QuoteRow { Source = source, Index = i, Outstanding = outstanding[i] } };
                list.Items.Add(item);
            }
        }
        summary.Text = open.ToString(CultureInfo.CurrentCulture) +
            " outstanding lines. Drafts are advisory; only issued valid invoices fulfil demand.";
        // The list was cleared, so this resets the buttons and the evidence text to the
        // no-selection state.
        ShowEvidence();
    }
    /// <summary>
    /// Shows up to 28 decimals with trailing zeros dropped; for example, 2.500m becomes "2.5" using
    /// the current culture's separator.
    /// </summary>
    private static string Q(decimal q) => q.ToString("0.############################", CultureInfo.CurrentCulture);
    /// <summary>
    /// A timestamp with no offset is taken as UTC and then converted to local time. Unparseable
    /// text makes DateTime.Parse throw, which Run reports.
    /// </summary>
    internal static string Local(string utc)
    {
        var parsed = DateTime.Parse(utc, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        return parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture);
    }
    /// <summary>
    /// Sets both button states as well as the evidence text. Quote rows and request rows have
    /// different rules.
    /// </summary>
    private void ShowEvidence()
    {
        var selectedQuote = SelectedQuoteRow();
        if (selectedQuote != null)
        {
            // For a quote row, reopening needs write rights, stock.read and the stock plan.
            reopen.Enabled = !ims.ReadOnly && EmployeeAccess.Has("sales.write") && EmployeeAccess.Has("data.write") && EmployeeAccess.Has("stock.read") && PlanAccess.Has("stock");
            cancel.Enabled = !ims.ReadOnly && EmployeeAccess.Has("sales.write") && EmployeeAccess.Has("sales.cancel") && EmployeeAccess.Has("data.write");
            var source = selectedQuote.Source; var quoteLine = source.Lines[selectedQuote.Index];
            evidence.Text = source.No + " · " + source.CustName + "\r\n" + quoteLine.Number + " · " + quoteLine.Name +
                "\r\n" + L.T("sPrice") + " " + QuoteSplitReview.Format(quoteLine.Price) + " " + CurrencyLedger.DocumentCurrency(ims, source);
            return;
        }
        var request = Selected();
        // A request can be reopened while it is open, or while any quantity is still outstanding
        // even if it was cancelled, which covers the reversed-invoice case.
        reopen.Enabled = !ims.ReadOnly && request != null && (request.Status == "open" ||
            store.Outstanding(request).Values.Any(x => x > 0)) &&
            EmployeeAccess.Has("sales.write") && EmployeeAccess.Has("data.write") && EmployeeAccess.Has("stock.read");
        // Cancelling is offered only for requests whose status is still "open".
        cancel.Enabled = !ims.ReadOnly && request != null && request.Status == "open" &&
            EmployeeAccess.Has("sales.write") && EmployeeAccess.Has("sales.cancel") && EmployeeAccess.Has("data.write");
        if (request == null) { evidence.Text = "Select a row to see the original evidence and request history."; return; }
        // This cast holds because Selected returned a request, which happens only for a FutureRow
        // tag.
        var line = ((FutureRow)list.SelectedItems[0].Tag).Line;
        evidence.Text = "Request: " + request.RequestId + "   Revision: " + request.Revision + "\r\n" +
            "Originating company: " + request.Company + "\r\nSource: " + request.SourceFileName + "  " +
            request.SourceDocumentNo + "  " + request.SourceDocumentDate + "\r\nSource line " +
            line.SourceLineId + "  page " + (line.Page < 0 ? "unknown" : (line.Page + 1).ToString()) +
            " row " + line.Row + "  " + line.Sheet + "\r\n" + line.OriginalText + "\r\n" +
            string.Join("\r\n", request.Events);
    }
    /// <summary>
    /// A quote row returns its source document at once. A request row goes through the preview, and
    /// AcceptReopen is called only after OK and only when the draft has lines.
    /// </summary>
    private void Reopen()
    {
        var selectedQuote = SelectedQuoteRow();
        if (selectedQuote != null)
        {
            // Write access is checked against the quote's own warehouse before the form closes
            // with OK.
            IncomingOrderDraft.RequireWrite(ims, selectedQuote.Source.WarehouseId);
            SelectedQuote = selectedQuote.Source;
            DialogResult = DialogResult.OK; Close(); return;
        }
        var request = Selected(); if (request == null) return;
        var preview = store.PrepareReopen(request.RequestId);
        using (var form = new IncomingOrderPreviewForm(preview, request.Company, request.SourceDocumentNo, ims))
            if (form.ShowDialog(this) != DialogResult.OK) { RefreshRows(); return; }
        // An empty draft means no stock could be allocated, so nothing is accepted and the demand
        // stays listed.
        if (preview.Draft.Lines.Count == 0)
        {
            MessageBox.Show(this, "Not Available. All demand remains in Future Orders. Receive stock, then review this request again.", Text);
            RefreshRows(); return;
        }
        var accepted = store.AcceptReopen(preview);
        SelectedDraft = accepted.Draft;
        DialogResult = DialogResult.OK; Close();
    }
    private void Cancel()
    {
        // A selected row carries one kind of Tag, so at most one of these two is non-null.
        var quote = SelectedQuoteRow(); var request = Selected();
        if (request == null && quote == null) return;
        using var prompt = new Form { Text = "Cancel outstanding customer demand", StartPosition = FormStartPosition.CenterParent,
            Size = new(530, 230), FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false };
        var msg = new Label { Text = "Company: " + (quote == null ? request.Company
                 : quote.Source.CustName) + "\r\nRecord the customer's cancellation reason:",
            Dock = DockStyle.Top, Height = 50 };
        var reason = new TextBox { Dock = DockStyle.Fill, Multiline = true, MaxLength = 2000 };
        var ok = new Button { Text = "Cancel remaining demand", Dock = DockStyle.Bottom, Height = 35 };
        // DialogResult is set only when the cancellation succeeds. On failure the error is shown
        // and the prompt stays open for another try. The request path also passes the revision
        // that was loaded into the list.
        ok.Click += (_, _) => { try { if (quote != null) ims.CancelQuoteRemainder(quote.Source, quote.Index,
                        quote.Outstanding, reason.Text.Trim()); else store.Cancel(request.RequestId,
                        request.Revision, reason.Text.Trim()); prompt.DialogResult = DialogResult.OK; }
                    catch (Exception ex) { MessageBox.Show(prompt, ex.Message, "Future Orders"); } };
        prompt.Controls.Add(reason); prompt.Controls.Add(msg); prompt.Controls.Add(ok);
        // If rights are lost, the prompt closes with Cancel, so the list is not refreshed.
        IncomingOrderAccessWatch.Attach(prompt, ims, false, () => { });
        if (prompt.ShowDialog(this) == DialogResult.OK) RefreshRows();
    }
    /// <summary>
    /// Row tags that link a list item back to its source: a quote line by index, or a request and
    /// one of its lines.
    /// </summary>
    private sealed class QuoteRow { internal ImsDoc Source; internal int Index; internal decimal Outstanding; }
    private sealed class FutureRow { internal FutureOrderRecord Request; internal FutureOrderLine Line; }
}

internal sealed class IncomingOrderPreviewForm : Form
{
    internal IncomingOrderPreviewForm(IncomingOrderDraftResult preview, string company,
        string reference, ImsStore inventory = null)
    {
        Text = "Review available-stock invoice draft"; StartPosition = FormStartPosition.CenterParent;
        Size = new(1080, 560); MinimumSize = new(850, 460);
        // When the draft reactivates cancelled demand, the notice is made taller to fit the extra
        // line.
        var notice = new Label { Dock = DockStyle.Top, Height = preview.ReactivatesCancelled ? 88 : 65, Padding = new(10),
            Text = "Originating company: " + company + "   Source: " + reference +
                "\r\nWarehouse: " + preview.Draft.WarehouseId + "   Current stock sale prices: " + preview.Draft.Currency +
                ". Shortages are Not Available and retained in Future Orders." +
                (preview.ReactivatesCancelled ? "\r\nInvoice reversal: accepting explicitly reactivates only outstanding quantities. Previously cancelled demand stays cancelled." : "") };
        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
        string[] cols = { "Source row", "Brand", "Reference", "Description", "Status", "Requested",
            "Available pool", "Invoice qty", "Not Available", "Stock price" };
        int[] widths = { 80, 75, 95, 175, 95, 75, 90, 75, 95, 90 };
        for (int i = 0; i < cols.Length; i++) list.Columns.Add(cols[i], widths[i]);
        // Sale price is left blank for lines with ItemId 0. Numbers use the default ToString, not
        // the Q format used in the main list.
        foreach (var line in preview.Lines)
            list.Items.Add(new ListViewItem(new[] { line.SourceLineId, line.Brand, line.Reference,
                line.Description, line.Status, line.Requested.ToString(), line.AvailableSnapshot.ToString(),
                line.ProposedInvoice.ToString(), line.Shortage.ToString(),
                line.ItemId == 0 ? "" : line.SalePrice.ToString() }));
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft, Padding = new(8) };
        // Because both buttons have a DialogResult, clicking either one ends the modal dialog with
        // that result.
        var ok = new Button { Text = preview.ReactivatesCancelled ? "Reactivate outstanding + draft" : "Accept request + draft", AutoSize = true, DialogResult = DialogResult.OK };
        var back = new Button { Text = "Back / Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        bar.Controls.Add(ok); bar.Controls.Add(back); Controls.Add(list); Controls.Add(notice); Controls.Add(bar);
        AcceptButton = ok; CancelButton = back;
        // Stock rights are required here because the preview shows available stock and prices. The
        // changed callback does nothing, and no watch is attached when no inventory is passed.
        if (inventory != null) IncomingOrderAccessWatch.Attach(this, inventory, true, () => { });
    }
}
