/*
 * Dialog for running a stocktake: it captures a snapshot of the selected items for one warehouse,
 * publishes that snapshot to get a count link, pulls back the counted record and applies the
 * counts to stock once the user confirms what they reviewed. The snapshot and record fields are
 * the state that the session list, the grid and the buttons all share. Choosing a session resets
 * the record, Render rebuilds the grid from both fields, and Access then recomputes which controls
 * are enabled. Server calls go through Network one at a time on a background worker. Their results
 * are handled on the UI thread inside RunLocal, so any exception becomes status text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ValroLor
{
    internal sealed class StocktakeForm : Form
    {
        /// <summary>
        /// Localisation keys for the grid headers, index-aligned with ColumnWidths and with the
        /// cell order Render builds.
        /// </summary>
        private static readonly string[] ColumnKeys = { "stkColReference", "stkColDescription", "stkColFrozen", "stkColCounted", "stkColDifference" };
        /// <summary>
        /// Minimum pixel widths per column; FitColumns only ever widens beyond these.
        /// </summary>
        private static readonly int[] ColumnWidths = { 160, 260, 100, 110, 110 };
        private readonly ImsStore ims;
        /// <summary>
        /// Item ids to capture; create is enabled only for 1 to 1000 of them.
        /// </summary>
        private readonly int[] selected;
        private readonly string warehouse;
        private readonly ComboBox sessions;
        private readonly ListView grid;
        private readonly TextBox reason;
        private readonly TextBox url;
        private readonly CheckBox confirm;
        private readonly Button create;
        private readonly Button publish;
        private readonly Button refresh;
        private readonly Button revoke;
        private readonly Button apply;
        private readonly Button copy;
        private readonly Button close;
        private readonly Label status;
        private readonly Label intro;
        private readonly Label linkLabel;
        private readonly Label reasonLabel;
        private readonly TableLayoutPanel body;
        /// <summary>
        /// The session currently shown, either freshly captured or picked from the combo box; null
        /// disables publish, refresh and every network call.
        /// </summary>
        private Dictionary<string, object> snapshot;
        /// <summary>
        /// The latest server record for the snapshot, holding its state and counts; null means
        /// nothing has been fetched since the last session change.
        /// </summary>
        private Dictionary<string, object> record;
        /// <summary>
        /// True while a background call runs; Network refuses to start another and Access disables
        /// the action buttons.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set after a successful apply so the same record cannot be applied twice; cleared
        /// whenever a session is created or picked.
        /// </summary>
        private bool applied;
        internal StocktakeForm(ImsStore store, int[] ids, string warehouseId)
        {
            // Runs first, so a failing check stops construction before any control is built.
            StocktakeSessions.Require(store, false);
            ims = store;
            // A null id list becomes empty, so the Length checks in Access still work and create
            // stays disabled.
            selected = ids ?? new int[0];
            warehouse = warehouseId;
            Name = "stocktakeForm";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(940, 660);
            MinimumSize = new Size(720, 530);
            body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new Padding(8) };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The four auto-sized rows below the grid hold the link row, the reason row, the
            // confirm/apply row and the status label.
            for (int i = 0; i < 4; i++) body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            intro = new Label { AutoSize = true, Dock = DockStyle.Fill, MaximumSize = new Size(880, 0), UseMnemonic = false };
            body.Controls.Add(intro, 0, 0);
            FlowLayoutPanel top = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            sessions = new ComboBox { Name = "stocktakeSessions", DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };
            top.Controls.Add(sessions);
            create = Button(top); create.Name = "stocktakeCreate";
            publish = Button(top); publish.Name = "stocktakePublish";
            refresh = Button(top); refresh.Name = "stocktakeRefresh";
            revoke = Button(top); revoke.Name = "stocktakeRevoke";
            body.Controls.Add(top, 0, 1);
            grid = new ListView { Name = "stocktakeReview", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false };
            // Headers start blank and get their text in ApplyTexts, which also reapplies them when
            // the language changes.
            for (int i = 0; i < ColumnKeys.Length; i++) grid.Columns.Add("", ColumnWidths[i]);
            body.Controls.Add(grid, 0, 2);
            FlowLayoutPanel link = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            linkLabel = new Label { Name = "stocktakeLinkLabel", AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 7, 5, 0) };
            link.Controls.Add(linkLabel);
            url = new TextBox { Name = "stocktakeLink", ReadOnly = true, Width = 420 };
            link.Controls.Add(url);
            copy = Button(link); copy.Name = "stocktakeCopyLink";
            // Clipboard.SetText throws on an empty string, hence the guard.
            copy.Click += delegate { if (url.Text != "") Clipboard.SetText(url.Text); };
            body.Controls.Add(link, 0, 3);
            TableLayoutPanel submit = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2 };
            submit.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            submit.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            reasonLabel = new Label { Name = "stocktakeReasonLabel", AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 6, 8, 0) };
            submit.Controls.Add(reasonLabel, 0, 0);
            reason = new TextBox { Name = "stocktakeReason", MaxLength = 500, Dock = DockStyle.Fill };
            submit.Controls.Add(reason, 1, 0);
            body.Controls.Add(submit, 0, 4);
            FlowLayoutPanel bottom = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            confirm = new CheckBox { Name = "stocktakeConfirm", AutoSize = true, UseMnemonic = false };
            bottom.Controls.Add(confirm);
            apply = Button(bottom); apply.Name = "stocktakeApply";
            close = Button(bottom); close.Name = "stocktakeClose";
            close.Click += delegate { Close(); };
            body.Controls.Add(bottom, 0, 5);
            status = TextAccessController.Content(new Label { Name = "stocktakeStatus", AutoSize = true, Dock = DockStyle.Fill, MaximumSize = new Size(880, 0), UseMnemonic = false, Padding = new Padding(0, 5, 0, 0) });
            body.Controls.Add(status, 0, 6);
            Controls.Add(body);
            // The intro and status wrap widths follow the panel width, and a font change can make
            // headers need wider columns.
            body.SizeChanged += delegate { FitTexts(); };
            grid.FontChanged += delegate { FitColumns(); };
            ApplyTexts();
            // Capture errors are caught by RunLocal and shown in the status line instead of
            // escaping the click handler.
            create.Click += delegate
            {
                RunLocal(delegate
                {
                    // The title carries the local time formatted as year-month-day hours:minutes.
                    snapshot = StocktakeSessions.Capture(ims, selected, warehouse, L.F("stkSessionTitle", DateTime.Now.ToString("yyyy-MM-dd HH:mm")));
                    record = null;
                    applied = false;
                    // Reload lists the stored sessions again and selects the new one by requestId;
                    // that selection fires SelectedIndexChanged, which reassigns snapshot from the
                    // list entry.
                    Reload();
                    status.Text = L.T("stkFrozen");
                });
            };
            // A different session invalidates the fetched record, the link, the confirmation and
            // the applied flag, since they all belonged to the previous one.
            sessions.SelectedIndexChanged += delegate
            {
                Choice picked = sessions.SelectedItem as Choice;
                snapshot = picked == null ? null : picked.Snapshot;
                record = null;
                applied = false;
                url.Clear();
                confirm.Checked = false;
                Render();
            };
            publish.Click += delegate
            {
                // The snapshot is copied into a local so the worker thread uses the session from
                // the moment of the click, even if the selection changes meanwhile.
                Dictionary<string, object> saved = snapshot;
                Network(
                    delegate { return StocktakeSessions.Publish(ims, saved); },
                    delegate(Dictionary<string, object> response)
                    {
                        record = SupplierDeskJson.Obj(response, "record");
                        string value = StocktakeSessions.Text(response, "url");
                        // The returned link is accepted only under the companion's origin; anything else
                        // raises an error, which RunLocal turns into the status text, and the URL
                        // box is left unchanged.
                        if (!value.StartsWith(CompanionApi.Origin() + "/companion#", StringComparison.Ordinal)) throw new InvalidOperationException(L.T("stkBadLink"));
                        url.Text = value;
                        status.Text = L.T("stkLinkReady");
                        Render();
                    });
            };
            refresh.Click += delegate
            {
                Dictionary<string, object> saved = snapshot;
                // Cleared before fetching because a refreshed record may differ from what the user
                // confirmed.
                confirm.Checked = false;
                Network(
                    delegate { return StocktakeSessions.Refresh(ims, saved); },
                    delegate(Dictionary<string, object> result)
                    {
                        record = result;
                        status.Text = L.F("stkLatest", StateText(StocktakeSessions.Text(record, "state")));
                        Render();
                    });
            };
            revoke.Click += delegate
            {
                Dictionary<string, object> saved = snapshot;
                Dictionary<string, object> prior = record;
                Network(
                    delegate { StocktakeSessions.Revoke(ims, saved, prior); return StocktakeSessions.Refresh(ims, saved); },
                    delegate(Dictionary<string, object> result)
                    {
                        record = result;
                        url.Clear();
                        confirm.Checked = false;
                        status.Text = L.T("stkRevoked");
                        Render();
                    });
            };
            // Snapshot, reviewed record and reason are read on the UI thread at click time; the
            // worker only re-fetches the record.
            apply.Click += delegate
            {
                Dictionary<string, object> saved = snapshot;
                Dictionary<string, object> reviewed = record;
                string why = reason.Text;
                Network(
                    delegate { return StocktakeSessions.Refresh(ims, saved); },
                    delegate(Dictionary<string, object> latest)
                    {
                        // The confirm box stays usable during the fetch, so it is checked again
                        // here, and the fresh record's hash must equal the reviewed one's.
                        // Otherwise the new record is shown, confirmation is reset and the thrown
                        // message becomes the status, so the user must review again.
                        if (!confirm.Checked || StocktakeSessions.Hash(latest) != StocktakeSessions.Hash(reviewed))
                        {
                            record = latest;
                            confirm.Checked = false;
                            Render();
                            throw new InvalidOperationException(L.T("stkChanged"));
                        }
                        // Only the re-fetched record that matched the reviewed one is applied,
                        // together with the reason typed before the click.
                        int changed = ims.ApplyStocktake(saved, latest, why);
                        applied = true;
                        confirm.Checked = false;
                        status.Text = L.F("stkApplied", changed);
                        Render();
                    });
            };
            // Apply depends on a non-blank reason and the confirm box, so both re-run the enable
            // rules.
            reason.TextChanged += delegate { Access(); };
            confirm.CheckedChanged += delegate { Access(); };
            // Permission changes can disable actions or close the form, see AccessChanged.
            PlanAccess.Changed += AccessChanged;
            EmployeeAccess.Changed += AccessChanged;
            // These handlers are removed on close; otherwise the subscriptions would keep
            // referencing the closed form. The link and reason are cleared as well.
            FormClosed += delegate
            {
                PlanAccess.Changed -= AccessChanged;
                EmployeeAccess.Changed -= AccessChanged;
                url.Clear();
                reason.Clear();
            };
            // The initial load lists stored sessions with none selected, because snapshot is still
            // null.
            Reload();
            Access();
        }
        /// <summary>
        /// Creates a uniformly sized button, adds it to the given container and returns it so the
        /// caller can name it and wire it.
        /// </summary>
        private static Button Button(Control parent)
        {
            Button value = new Button { AutoSize = true, MinimumSize = new Size(90, 27), Margin = new Padding(3), UseMnemonic = false };
            parent.Controls.Add(value);
            return value;
        }
        /// <summary>
        /// Sets every visible string from the current language. When a session is shown it
        /// re-renders so the grid's "not counted" cells are also translated.
        /// </summary>
        internal void ApplyTexts()
        {
            Text = L.T("stocktakeTitle");
            intro.Text = L.T("stkIntro");
            create.Text = L.T("stkCreate");
            publish.Text = L.T("stkPublish");
            refresh.Text = L.T("stkRefresh");
            revoke.Text = L.T("stkRevoke");
            for (int i = 0; i < ColumnKeys.Length; i++) grid.Columns[i].Text = L.T(ColumnKeys[i]);
            linkLabel.Text = L.T("stkLink");
            copy.Text = L.T("stkCopyLink");
            reasonLabel.Text = L.T("stkReason");
            confirm.Text = L.T("stkConfirm");
            apply.Text = L.T("stkApply");
            close.Text = L.T("btnClose");
            FitColumns();
            FitTexts();
            if (snapshot != null) Render();
        }
        private void FitColumns()
        {
            for (int i = 0; i < ColumnKeys.Length && i < grid.Columns.Count; i++)
            {
                // The column must fit either its configured width or its header text plus 16
                // pixels, whichever is larger; existing wider widths are kept, so columns never
                // shrink here.
                int minimum = Math.Max(ColumnWidths[i], TextRenderer.MeasureText(grid.Columns[i].Text, grid.Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 16);
                if (grid.Columns[i].Width < minimum) grid.Columns[i].Width = minimum;
            }
        }
        private void FitTexts()
        {
            // Wrap width is the panel's inner width less padding and margins, but never below 120
            // so a tiny window still lays out.
            int width = Math.Max(120, body.ClientSize.Width - body.Padding.Horizontal - intro.Margin.Horizontal - 2);
            if (intro.MaximumSize.Width != width) intro.MaximumSize = new Size(width, 0);
            if (status.MaximumSize.Width != width) status.MaximumSize = new Size(width, 0);
        }
        /// <summary>
        /// Maps known record states to translated labels; an unknown state is shown as the raw
        /// string.
        /// </summary>
        private static string StateText(string state)
        {
            switch (state)
            {
                case "active": return L.T("stkStateActive");
                case "completed": return L.T("stkStateCompleted");
                case "revoked": return L.T("stkStateRevoked");
                case "expired": return L.T("stkStateExpired");
                case "cancelled": return L.T("stkStateCancelled");
                default: return state;
            }
        }
        /// <summary>
        /// Rebuilds the combo box from stored sessions and reselects the current snapshot by
        /// matching requestId; if none matches, nothing is selected but snapshot is kept.
        /// </summary>
        private void Reload()
        {
            sessions.Items.Clear();
            foreach (Dictionary<string, object> value in StocktakeSessions.Local(ims)) sessions.Items.Add(new Choice { Snapshot = value });
            if (snapshot != null)
            {
                for (int i = 0; i < sessions.Items.Count; i++)
                {
                    if (StocktakeSessions.Text(((Choice)sessions.Items[i]).Snapshot, "requestId") == StocktakeSessions.Text(snapshot, "requestId"))
                    {
                        sessions.SelectedIndex = i;
                        break;
                    }
                }
            }
            Render();
        }
        /// <summary>
        /// Combo-box entry wrapping one stored snapshot; the combo box shows ToString.
        /// </summary>
        private sealed class Choice
        {
            internal Dictionary<string, object> Snapshot;
            public override string ToString()
            {
                Dictionary<string, object> payload = SupplierDeskJson.Obj(Snapshot, "payload");
                // Shown as title · warehouse name · the first eight characters of the request id.
                return StocktakeSessions.Text(payload, "title") + " · " + StocktakeSessions.Text(payload, "warehouseName") + " · " + StocktakeSessions.Text(Snapshot, "requestId").Substring(0, 8);
            }
        }
        /// <summary>
        /// Rebuilds the review grid from the snapshot lines, overlaying counts from the record when
        /// there is one, then refreshes the enable rules.
        /// </summary>
        private void Render()
        {
            grid.Items.Clear();
            if (snapshot != null)
            {
                // Maps lineId to the counted quantity text from the record.
                Dictionary<string, string> counted = new Dictionary<string, string>();
                if (record != null)
                    foreach (object raw in SupplierDeskJson.Arr(record, "counts"))
                    {
                        Dictionary<string, object> count = SupplierDeskJson.Obj(raw);
                        string id = StocktakeSessions.Text(count, "lineId");
                        // A line counted twice is rejected rather than letting one count silently
                        // overwrite the other; the exception reaches the status line when Render
                        // runs inside RunLocal.
                        if (counted.ContainsKey(id)) throw new InvalidOperationException(L.T("stkDuplicate"));
                        counted[id] = StocktakeSessions.Text(count, "quantity");
                    }
                foreach (object raw in SupplierDeskJson.Arr(SupplierDeskJson.Obj(snapshot, "payload"), "lines"))
                {
                    Dictionary<string, object> line = SupplierDeskJson.Obj(raw);
                    string value;
                    bool exists = counted.TryGetValue(StocktakeSessions.Text(line, "id"), out value);
                    // The difference is the counted number minus the line's expected value, so a
                    // count of 7 against 10 shows -3. Uncounted lines leave the cell empty.
                    string difference = exists ? StocktakeSessions.Decimal(StocktakeSessions.CountNumber(value) - StocktakeSessions.Expected(line)) : "";
                    grid.Items.Add(new ListViewItem(new[]
                    {
                        StocktakeSessions.Text(line, "reference"),
                        StocktakeSessions.Text(line, "description") + " / " + StocktakeSessions.Text(line, "bin"),
                        StocktakeSessions.Text(line, "expected"),
                        exists ? value : L.T("stkNotCounted"),
                        difference
                    }));
                }
            }
            Access();
        }
        /// <summary>
        /// Runs UI-thread work and turns any exception into the status text, then refreshes the
        /// enable rules so they reflect whatever state changed before the failure.
        /// </summary>
        private void RunLocal(Action action)
        {
            try { action(); } catch (Exception error) { status.Text = error.Message; }
            Access();
        }
        /// <summary>
        /// Runs action on a worker thread and passes its result to finished on the UI thread. Calls
        /// are ignored while another is running or when no session is selected.
        /// </summary>
        private void Network(Func<Dictionary<string, object>> action, Action<Dictionary<string, object>> finished)
        {
            if (busy || snapshot == null) return;
            busy = true;
            Access();
            status.Text = L.T("stkContacting");
            BackgroundWorker worker = new BackgroundWorker();
            // An exception in the worker ends up in e.Error instead of crashing the worker.
            worker.DoWork += delegate(object sender, DoWorkEventArgs e) { e.Result = action(); };
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                worker.Dispose();
                // If the form closed during the call, the result is dropped without touching
                // disposed controls.
                if (IsDisposed || Disposing) return;
                busy = false;
                // Transport failures are shown as a network error; failures inside finished are
                // shown by RunLocal with their own message.
                if (e.Error != null) status.Text = L.F("stkNetworkFailed", e.Error.Message);
                else RunLocal(delegate { finished((Dictionary<string, object>)e.Result); });
                Access();
            };
            worker.RunWorkerAsync();
        }
        /// <summary>
        /// Derives every action's enabled state. Read needs the plan's stock feature and the
        /// stock.read permission. Write additionally needs stock.write and data.write and a
        /// writable store.
        /// </summary>
        private void Access()
        {
            bool read = PlanAccess.Has("stock") && EmployeeAccess.Has("stock.read");
            bool write = read && EmployeeAccess.Has("stock.write") && EmployeeAccess.Has("data.write") && !ims.ReadOnly;
            sessions.Enabled = !busy && read;
            create.Enabled = !busy && write && selected.Length > 0 && selected.Length <= 1000;
            publish.Enabled = !busy && write && snapshot != null;
            // Refresh needs the snapshot to carry a recordId.
            refresh.Enabled = !busy && read && snapshot != null && StocktakeSessions.Text(snapshot, "recordId") != "";
            revoke.Enabled = !busy && write && record != null;
            // Apply additionally needs stock.adjust, a record in the completed state, a checked
            // confirmation, a non-blank reason and no earlier apply for this record.
            apply.Enabled = !busy && !applied && write && EmployeeAccess.Has("stock.adjust") && record != null && StocktakeSessions.Text(record, "state") == "completed" && confirm.Checked && !String.IsNullOrWhiteSpace(reason.Text);
        }
        /// <summary>
        /// Handles permission changes, which may be raised off the UI thread. Losing read access
        /// clears every loaded value and closes the form; otherwise only the enable rules are
        /// recomputed.
        /// </summary>
        private void AccessChanged(object sender, EventArgs args)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                // Re-posts itself onto the UI thread. Without a window handle it cannot marshal,
                // so the change is skipped.
                if (IsHandleCreated) BeginInvoke((Action)delegate { AccessChanged(sender, args); });
                return;
            }
            if (!PlanAccess.Has("stock") || !EmployeeAccess.Has("stock.read"))
            {
                grid.Items.Clear();
                sessions.Items.Clear();
                url.Clear();
                reason.Clear();
                snapshot = null;
                record = null;
                Close();
            }
            else
            {
                Access();
            }
        }
    }
}
