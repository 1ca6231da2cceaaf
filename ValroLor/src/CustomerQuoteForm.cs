/*
 * The constructor checks companion-service rights and document eligibility before building any
 * control, then loads the locally kept record for the document. Each button hands its service call
 * to Network, which runs it on a BackgroundWorker, stores the returned dictionary in record and
 * calls Render. Render rebuilds the state text and link, then Access sets which controls are
 * enabled from rights, the busy flag and the record. The record field is the state they share:
 * null means nothing is published, and an empty dictionary is always turned into null.
 * Access-change events raised off the UI thread are re-posted to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace ValroLor
{
    /// <summary>
    /// Sales ▸ Customer approval link: publishes a saved open quotation or proforma to the
    /// companion service (CustomerQuoteStore keeps the request, record and DPAPI-protected link),
    /// shows and copies the link, refreshes the customer's decision and revokes the link. Network
    /// calls run on a worker; one at a time.
    /// </summary>
    internal sealed class CustomerQuoteForm : Form
    {
        readonly ImsStore ims;
        readonly ImsDoc doc;
        readonly CustomerQuoteStore store;
        /// <summary>
        /// Publish adds this many days, from 1 to 30, to the current UTC time to get the link's
        /// expiry.
        /// </summary>
        readonly NumericUpDown days = new NumericUpDown { Name = "customerQuoteDays", Minimum = 1, Maximum = 30, Value = 14, Width = 60 };
        readonly TextBox url = new TextBox { Name = "customerQuoteLink", ReadOnly = true, Width = 460 };
        readonly Label state = new Label { Name = "customerQuoteState", AutoSize = true, UseMnemonic = false, MaximumSize = new Size(640, 0) };
        readonly Label status = new Label { Name = "customerQuoteStatus", AutoSize = true, UseMnemonic = false, MaximumSize = new Size(640, 0) };
        readonly Button publish = new Button { Name = "customerQuotePublish", Text = "Publish link", AutoSize = true };
        readonly Button refresh = new Button { Name = "customerQuoteRefresh", Text = "Refresh", AutoSize = true };
        readonly Button revoke = new Button { Name = "customerQuoteRevoke", Text = "Revoke", AutoSize = true };
        readonly Button copy = new Button { Name = "customerQuoteCopy", Text = "Copy link", AutoSize = true };
        readonly Button close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        /// <summary>
        /// Last known service record for this document, or null; Render, Access, refresh and revoke
        /// all read it.
        /// </summary>
        Dictionary<string, object> record;
        /// <summary>
        /// True while a worker runs; Network ignores any call made while it is set, so only one
        /// request is in flight.
        /// </summary>
        bool busy;

        internal CustomerQuoteForm(ImsStore inventory, ImsDoc document)
        {
            CompanionApi.Require(inventory, "quote", false);
            if (!CustomerQuoteSnapshot.Eligible(inventory, document)) throw new InvalidOperationException("Select a saved, open quotation or proforma first.");
            ims = inventory; doc = document; store = new CustomerQuoteStore(ims);
            Name = "customerQuoteForm";
            Text = SalesDocumentText.Get("customerApprovalLink") + " · " + doc.No;
            StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(680, 250);
            var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(10), AutoScroll = true };
            body.Controls.Add(new Label { AutoSize = true, UseMnemonic = false, Text = doc.No + " · " + doc.CustName + " · " + doc.Net.ToString("N2", CultureInfo.CurrentCulture) + " " + CurrencyLedger.DocumentCurrency(ims, doc) });
            var expiry = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
            expiry.Controls.Add(new Label { Text = "Link valid for (days)", AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
            expiry.Controls.Add(days); expiry.Controls.Add(publish); expiry.Controls.Add(refresh); expiry.Controls.Add(revoke);
            body.Controls.Add(expiry);
            var link = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
            link.Controls.Add(url); link.Controls.Add(copy);
            body.Controls.Add(link);
            body.Controls.Add(state); body.Controls.Add(status);
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            bottom.Controls.Add(close);
            Controls.Add(body); Controls.Add(bottom); CancelButton = close;

            // Nothing is copied while no link is shown, since Clipboard.SetText rejects "".
            copy.Click += delegate { if (url.Text != "") Clipboard.SetText(url.Text); };
            publish.Click += delegate
            {
                // Read on the UI thread before the worker starts; with 14 days at 09:00 UTC the
                // link expires at 09:00 UTC fourteen days later.
                DateTime expires = DateTime.UtcNow.AddDays((double)days.Value);
                Network(delegate
                {
                    // The prepared request is sent, the response is handed to the store, and the
                    // record is then read back from the store so Render shows what was kept.
                    var request = store.Prepare(doc, expires);
                    store.Published(doc, CompanionApi.Owner(ims, "quote", request));
                    return store.Record(doc.No);
                }, "The approval link is ready. Copy it or add it when sharing the document.");
            };
            refresh.Click += delegate
            {
                // The id is read on the UI thread; an empty id makes Fetch throw, and its message
                // appears in the status line.
                string id = SupplierDeskJson.Text(record, "id");
                Network(delegate { return Fetch(id); }, "");
            };
            revoke.Click += delegate
            {
                // The current record is captured so the worker uses this copy even if record is
                // replaced meanwhile.
                Dictionary<string, object> prior = record;
                Network(delegate
                {
                    object version;
                    // The service request needs the record's version, so a record without one is
                    // refused and the user is asked to refresh.
                    if (prior == null || !prior.TryGetValue("version", out version)) throw new InvalidDataException("Refresh this link before revoking it.");
                    string id = SupplierDeskJson.Text(prior, "id");
                    // A new requestId is generated for each revoke; afterwards the record is
                    // fetched again so Render shows the service's state.
                    CompanionApi.Owner(ims, "quote", new Dictionary<string, object> { { "op", "revoke" }, { "id", id }, { "version", version }, { "requestId", Guid.NewGuid().ToString("D") } });
                    return Fetch(id);
                }, "The link was revoked.");
            };
            // Both are static events; FormClosed removes the handlers so a closed form is no
            // longer called, and clears the shown link.
            PlanAccess.Changed += AccessChanged;
            EmployeeAccess.Changed += AccessChanged;
            FormClosed += delegate { PlanAccess.Changed -= AccessChanged; EmployeeAccess.Changed -= AccessChanged; url.Clear(); };
            // A stored empty dictionary counts as no record; if reading fails, record stays null
            // and the reason is shown.
            try { record = store.Record(doc.No); if (record.Count == 0) record = null; }
            catch (Exception ex) { status.Text = ex.Message; }
            Render();
        }

        /// <summary>Reads the record back from the service and caches it if it is still this quotation.</summary>
        Dictionary<string, object> Fetch(string id)
        {
            // An empty id means no record has been loaded, so there is nothing to ask the service
            // for.
            if (id == "") throw new InvalidOperationException("Publish the link first.");
            var response = CompanionApi.Owner(ims, "quote", new Dictionary<string, object> { { "op", "get" }, { "id", id } });
            var latest = SupplierDeskJson.Obj(response, "record");
            store.Cache(doc, latest);
            return latest;
        }

        void Render()
        {
            // Cleared first so that a failure or a stale record leaves no link on screen.
            url.Text = "";
            state.Text = "";
            // Reading the saved link can fail (rights, another Windows user); the reason is shown.
            if (record != null) try
            {
                // False when the document no longer matches what was published; the link is then
                // hidden even while the record is open.
                bool current = CustomerQuoteSnapshot.Matches(ims, doc, store.WorkspaceId(false), record);
                var decision = SupplierDeskJson.Obj(record, "decision");
                string answer = SupplierDeskJson.Text(decision, "decision");
                state.Text = "State: " + SupplierDeskJson.Text(record, "state") + " · expires " + SupplierDeskJson.Text(record, "expiresAt")
                    + (answer == "" ? "" : "\r\nCustomer decision: " + answer + " · " + SupplierDeskJson.Text(decision, "name") + " · " + SupplierDeskJson.Text(decision, "at"))
                    + (current ? "" : "\r\nThe quotation changed after this link was published. Publish a new link.");
                // For example, an open record for an edited quotation shows its state and the
                // warning but no link, so Copy stays disabled.
                if (current && SupplierDeskJson.Text(record, "state") == "open")
                    url.Text = store.Link(doc.No);
            }
            catch (Exception ex) { status.Text = ex.Message; }
            // Called last because Copy's state depends on the link text just set.
            Access();
        }

        void Network(Func<Dictionary<string, object>> action, string done)
        {
            // A click while busy is dropped, not queued.
            if (busy) return;
            busy = true; Access();
            status.Text = "Contacting the service…";
            var worker = new BackgroundWorker();
            // The action runs on the worker thread; any exception it throws arrives as e.Error.
            worker.DoWork += (s, e) => { e.Result = action(); };
            worker.RunWorkerCompleted += (s, e) =>
            {
                worker.Dispose();
                // If the form was closed meanwhile, nothing is touched on its controls.
                if (IsDisposed || Disposing) return;
                busy = false;
                // On failure the previous record is kept and only the message is shown.
                if (e.Error != null) status.Text = e.Error.Message;
                else { record = (Dictionary<string, object>)e.Result; if (record != null && record.Count == 0) record = null; status.Text = done; }
                Render();
            };
            worker.RunWorkerAsync();
        }

        void Access()
        {
            // Reading needs the sales plan and two employee rights; writing also needs two write
            // rights and a writable inventory store.
            bool read = PlanAccess.Has("sales") && EmployeeAccess.Has("sales.read") && EmployeeAccess.Has("data.read");
            bool write = read && EmployeeAccess.Has("sales.write") && EmployeeAccess.Has("data.write") && !ims.ReadOnly;
            publish.Enabled = !busy && write; days.Enabled = !busy && write;
            refresh.Enabled = !busy && read && record != null;
            // Revoke is offered only while the record's state is "open".
            revoke.Enabled = !busy && write && record != null && SupplierDeskJson.Text(record, "state") == "open";
            // Copy ignores busy and rights and depends only on whether a link is shown.
            copy.Enabled = url.Text != "";
        }

        void AccessChanged(object sender, EventArgs args)
        {
            if (IsDisposed) return;
            // Events raised on another thread are re-posted to the UI thread; if no window handle
            // exists yet, the event is dropped.
            if (InvokeRequired) { if (IsHandleCreated) BeginInvoke((Action)delegate { AccessChanged(sender, args); }); return; }
            // Losing read access clears the link before the window closes.
            if (!PlanAccess.Has("sales") || !EmployeeAccess.Has("sales.read")) { url.Clear(); record = null; Close(); }
            else Access();
        }
    }
}
