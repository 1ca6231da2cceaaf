/*
 * Runs the supplier side of a quoting desk: joining with a code, keeping a local snapshot of each
 * supplier connection, showing an enquiry with its current quote, editing and submitting quotes
 * and messages, and showing buyer and supplier clocks. A join returns a session and a connection
 * key. Later refresh and mutation calls reuse that session, render the server result through
 * SdShowSupplier and store a trimmed copy that SdLoadConnections lists. The sdLoading flag is
 * raised while controls are filled from code. A 30-second timer and each rendered result redraw
 * the clock headers, and a changed zone is saved locally, then sent to the server when the last
 * response reported time zone capability. Small static helpers read the loosely typed dictionaries
 * and return empty values for missing keys.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ValroLor
{
    // Supplier Desk: supplier connections, quote editing, chat clocks and shared time zones.
    public partial class MainForm : Form
    {
        /// <summary>
        /// Rebuilds the connection list from stored snapshots whose key starts with
        /// "supplier-snapshot-", keeping only those whose enquiry is non-empty; the shown name is
        /// the key with that prefix cut off, so a snapshot that SdCacheSupplier saved for
        /// connection "abc" appears as "abc".
        /// </summary>
        private void SdLoadConnections()
        {
            SdRequire(false, false);
            // Raised while the list is repopulated from code; the finally block clears it even
            // when loading a snapshot throws.
            sdLoading = true;
            try
            {
                sdConnections.Items.Clear();
                foreach (string key in SdStore().List("supplier-snapshot-"))
                {
                    Dictionary<string, object> data = SdStore().Load(key);
                    Dictionary<string, object> enquiry = SdObj(data, "enquiry");
                    if (enquiry.Count > 0)
                    {
                        sdConnections.Items.Add(new SdRecord { Name = key.Substring("supplier-snapshot-".Length), Data = data, Local = true });
                    }
                }
            }
            finally
            {
                sdLoading = false;
            }
        }

        /// <summary>
        /// Exchanges a join code for a supplier session and makes it the active connection; a blank
        /// code does nothing.
        /// </summary>
        private void SdJoinSupplier()
        {
            SdRequire(false, true);
            string code = sdJoinCode.Text.Trim();
            if (code == "") { return; }
            // Unsent edits of the current connection are stored first, because the success handler
            // replaces sdConnection and sdSession.
            if (sdSession != "") { SdSaveSupplierLocal(); }
            SdRun(false, true, () => SupplierDeskApi.Join(code), result =>
            {
                string session = SdText(result, "session");
                string invitationId = SdText(result, "invitationId");
                // A response missing either field counts as a failure and is rejected before any
                // state changes.
                if (session == "" || invitationId == "")
                {
                    throw new InvalidOperationException(SupplierDeskText.T("failed"));
                }
                // The invitation id, passed through SdSafe, becomes the connection key used in the
                // "session-", "supplier-snapshot-" and "supplier-draft-" store keys.
                sdConnection = SdSafe(invitationId);
                sdSession = session;
                SdStore().SaveSecret("session-" + sdConnection, session);
                sdJoinCode.Clear();
                SdShowSupplier(result);
                SdCacheSupplier(result);
                // Reloaded after SdCacheSupplier has written the snapshot, so the new connection
                // shows up in the list.
                SdLoadConnections();
                // Runs after SdShowSupplier has read the capability flag from this result, so the
                // zone is only shared if the server advertised time zone support.
                SdShareTimeZone(false);
            });
        }

        /// <summary>
        /// Fetches the current supplier view with op "get"; it requires an existing session and
        /// throws the "join" text otherwise.
        /// </summary>
        private void SdRefreshSupplier()
        {
            SdRequire(false, false);
            if (sdSession == "")
            {
                throw new InvalidOperationException(SupplierDeskText.T("join"));
            }
            if (SdAllowed(false, true) && sdSupplierView != null) { SdSaveSupplierLocal(); }
            // Copied into a local so the background call uses the session in force when the
            // request was made, even if sdSession changes meanwhile.
            string session = sdSession;
            // When an enquiry is already shown, the editor and acknowledgement are captured before
            // the call so the callback can merge the fresh result through SdPreserveSupplierEditor
            // instead of overwriting unsaved edits; on a first load the result is shown directly.
            Dictionary<string, object> preserved = sdSupplierView == null ? null : SdCaptureQuote(false);
            bool acknowledged = sdAcknowledge.Checked;
            SdRun(false, false, () => SupplierDeskApi.Supplier(session, SdMap("op", "get")), result =>
            {
                if (preserved == null) { SdShowSupplier(result); }
                else { SdPreserveSupplierEditor(result, preserved, acknowledged); }
                SdCacheSupplier(result);
            });
        }

        /// <summary>
        /// Stores the latest server result as the connection's snapshot, but only when supplier
        /// writes are allowed and a connection exists.
        /// </summary>
        private void SdCacheSupplier(Dictionary<string, object> result)
        {
            if (!SdAllowed(false, true) || sdConnection == "") { return; }
            // A shallow copy, so removing keys below does not change the result that
            // SdShowSupplier keeps as sdSupplierView.
            Dictionary<string, object> snapshot = new Dictionary<string, object>(result);
            // The session, code and link are left out of the snapshot; the session is stored
            // separately through SaveSecret when joining.
            snapshot.Remove("session");
            snapshot.Remove("code");
            snapshot.Remove("link");
            SdStore().Save("supplier-snapshot-" + sdConnection, snapshot);
        }

        /// <summary>
        /// Renders a supplier result into the enquiry text, acknowledgement box, quote editor,
        /// quote history and conversation, with sdLoading raised throughout.
        /// </summary>
        private void SdShowSupplier(Dictionary<string, object> result)
        {
            SdTimeZoneCapability(false, result);
            sdLoading = true;
            try
            {
                sdSupplierView = result;
                Dictionary<string, object> enquiry = SdObj(result, "enquiry");
                // Prefers publishedRevision, then revision, then 0; an enquiry with revision 3 and
                // publishedRevision 2 shows 2.
                sdShownRevision = SdValue(enquiry, "publishedRevision") ?? SdValue(enquiry, "revision") ?? 0;
                sdRequested.Text = SdEnquiryText(enquiry);
                // Cleared on each render, so a newly shown revision must be acknowledged again
                // before SdSupplierMutation allows a submit.
                sdAcknowledge.Checked = false;
                sdAcknowledge.Text = SupplierDeskText.T("ack") + " · " + Convert.ToString(sdShownRevision, CultureInfo.InvariantCulture);
                // The quote comes from draft first, then quote, then the last entry of quotes; if
                // all are empty, SdShowQuote starts a fresh one.
                Dictionary<string, object> quote = SdObj(result, "draft");
                if (quote.Count == 0) { quote = SdObj(result, "quote"); }
                if (quote.Count == 0)
                {
                    List<object> quotes = SdArr(result, "quotes");
                    if (quotes.Count > 0) { quote = SdObj(quotes[quotes.Count - 1]); }
                }
                SdShowQuote(quote);
                SdFillGrid(sdQuoteHistory, SdArr(result, "quotes"), new[] { "revision", "enquiryRevision", "currency", "total", "submittedAt" });
                sdSupplierConversation.Text = SdMessages(SdArr(result, "messages"));
                SdRefreshChatClocks();
            }
            finally
            {
                sdLoading = false;
            }
        }

        /// <summary>
        /// Sets the acknowledgement caption to the shown revision and appends the editing revision
        /// when the two differ, e.g. shown 3 and editing 2 give "… · 3 | …: 2".
        /// </summary>
        private void SdRevisionCaption()
        {
            if (sdAcknowledge == null) { return; }
            sdAcknowledge.Text = SupplierDeskText.T("ack") + " · " + Convert.ToString(sdShownRevision, CultureInfo.InvariantCulture);
            // Compared as invariant strings, so an int 2 and a long 2 held in the dictionaries
            // count as equal.
            if (Convert.ToString(sdEditingRevision, CultureInfo.InvariantCulture) != Convert.ToString(sdShownRevision, CultureInfo.InvariantCulture))
            {
                sdAcknowledge.Text += " | " + SupplierDeskText.T("enquiryRevision") + ": " + Convert.ToString(sdEditingRevision, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Loads a quote dictionary into the editor; an empty one is replaced by a new company
        /// transaction and is treated as fresh when the validity date is set.
        /// </summary>
        private void SdShowQuote(Dictionary<string, object> q)
        {
            bool fresh = q.Count == 0;
            if (fresh) { q = SdNewCompanyTransaction(false); }
            // Presence is recorded apart from the value, because a key holding null gives true
            // here but a null profile below.
            sdQuoteProfilePresent = q.ContainsKey("businessProfile");
            sdQuoteBusinessProfile = SdValue(q, "businessProfile") as Dictionary<string, object>;
            if (sdQuoteBusinessProfile != null)
            {
                // A JSON encode and decode round trip yields a deep copy, so editing the profile
                // does not alter the nested dictionary inside the source quote.
                sdQuoteBusinessProfile = SupplierDeskJson.Decode(SupplierDeskJson.Encode(sdQuoteBusinessProfile));
            }
            // A quote written against an older enquiry keeps its own enquiryRevision; only quotes
            // without one take the shown revision.
            sdEditingRevision = SdValue(q, "enquiryRevision") ?? sdShownRevision;
            sdQuoteCompany.Text = SdText(q, "company");
            sdQuoteContact.Text = SdText(q, "contact");
            sdQuoteCurrency.Text = SdText(q, "currency");
            sdQuoteReference.Text = SdText(q, "reference");
            SdSetDate(sdQuoteValidity, SdText(q, "validUntil"), fresh ? 7 : 0);
            sdQuoteDelivery.Text = SdText(q, "deliveryTerms");
            sdQuoteNotes.Text = SdText(q, "notes");
            SdLoadOfferGroups(q);
            sdAcknowledge.Checked = false;
            SdRevisionCaption();
        }

        /// <summary>
        /// Callers pass true only when submitting, so saves and message sends capture the quote
        /// without validation.
        /// </summary>
        private Dictionary<string, object> SdCaptureQuote(bool validate)
        {
            return SdGroupedCapture(validate);
        }

        /// <summary>
        /// Saves the editor as a draft under "supplier-draft-" plus the connection, with the server
        /// version, enquiry revision and unsent message; nothing is saved until a connection and a
        /// view exist.
        /// </summary>
        private void SdSaveSupplierLocal()
        {
            SdRequire(false, true);
            if (sdConnection == "" || sdSupplierView == null) { return; }
            SdStore().Save("supplier-draft-" + sdConnection, SdMap("quote", SdCaptureQuote(false), "version", SdValue(sdSupplierView, "version"), "enquiryRevision", sdEditingRevision ?? sdShownRevision, "message", sdSupplierMessage.Text));
            SdStatus("saved");
        }

        /// <summary>
        /// Reloads the stored draft quote and message into the editor; it throws the "join" text
        /// without a connection and the "select" text when no draft quote is stored.
        /// </summary>
        private void SdRestoreSupplierLocal()
        {
            SdRequire(false, false);
            if (sdConnection == "")
            {
                throw new InvalidOperationException(SupplierDeskText.T("join"));
            }
            Dictionary<string, object> saved = SdStore().Load("supplier-draft-" + sdConnection);
            if (SdObj(saved, "quote").Count == 0)
            {
                throw new InvalidOperationException(SupplierDeskText.T("select"));
            }
            SdShowQuote(SdObj(saved, "quote"));
            sdSupplierMessage.Text = SdText(saved, "message");
            // The stored version is not restored, and the acknowledgement is cleared so a restored
            // draft must be acknowledged again.
            sdAcknowledge.Checked = false;
            SdRevisionCaption();
        }

        /// <summary>
        /// Sends one supplier operation; "message" sends the trimmed message text, and every other
        /// op sends the captured quote.
        /// </summary>
        private void SdSupplierMutation(string op)
        {
            SdRequireSupplierWrite();
            if (sdSession == "" || sdSupplierView == null)
            {
                throw new InvalidOperationException(SupplierDeskText.T("join"));
            }
            if (op == "submit" && !sdAcknowledge.Checked)
            {
                throw new InvalidOperationException(SupplierDeskText.T("ackRequired"));
            }
            // The local draft is saved before the request is built, so edits survive a failed
            // call.
            SdSaveSupplierLocal();
            // The version falls back from the view to its enquiry and then to 0; enquiryRevision
            // tells the server which enquiry revision the quote answers.
            Dictionary<string, object> req = SdMap("op", op, "version", SdValue(sdSupplierView, "version") ?? SdValue(SdObj(sdSupplierView, "enquiry"), "version") ?? 0, "enquiryRevision", sdEditingRevision ?? sdShownRevision);
            if (op == "message")
            {
                // A blank message returns quietly, after the local save above has already run.
                if (sdSupplierMessage.Text.Trim() == "") { return; }
                req["text"] = sdSupplierMessage.Text.Trim();
            }
            else
            {
                req["quote"] = SdCaptureQuote(op == "submit");
            }
            SdAttachTimeZone(req);
            // SdPending, keyed by connection and op, receives the request and supplies its
            // requestId.
            req["requestId"] = SdPending("supplier-" + sdConnection + "-" + op, req);
            string session = sdSession;
            // For messages the editor is captured so the response does not wipe unsaved quote
            // edits; for quote operations the server's result is shown as it is.
            Dictionary<string, object> preserved = op == "message" ? SdCaptureQuote(false) : null;
            bool acknowledged = sdAcknowledge.Checked;
            SdRun(false, true, () => SupplierDeskApi.Supplier(session, req), result =>
            {
                if (preserved == null) { SdShowSupplier(result); }
                else { SdPreserveSupplierEditor(result, preserved, acknowledged); }
                SdCacheSupplier(result);
                // The message box is cleared only after success, then the draft is saved again so
                // the stored message matches.
                if (op == "message") { sdSupplierMessage.Clear(); }
                SdSaveSupplierLocal();
            });
        }

        /// <summary>
        /// Adds a clock header and a change-zone button to a chat area and keeps references to them
        /// in the buyer or supplier fields.
        /// </summary>
        private void SdBuildChatClock(Control messages, bool buyer)
        {
            FlowLayoutPanel panel = new FlowLayoutPanel { Name = buyer ? "sd-buyer-clock-panel" : "sd-supplier-clock-panel", Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(6), BackColor = Color.FromArgb(237, 228, 202) };
            Label header = TextAccessController.Content<Label>(new Label { Name = buyer ? "sd-buyer-clock" : "sd-supplier-clock", AutoSize = true, MaximumSize = new Size(850, 0), UseMnemonic = false, Margin = new Padding(4) });
            Button change = new Button { Name = buyer ? "sd-buyer-timezone" : "sd-supplier-timezone", AutoSize = true, Margin = new Padding(4), UseMnemonic = false };
            // Errors are routed to SdShowError instead of escaping the click event, and editing is
            // skipped while a request is busy.
            change.Click += (s, e) =>
            {
                try
                {
                    SdRequire(buyer, false);
                    if (!sdBusy) { SdEditTimeZone(buyer); }
                }
                catch (Exception ex)
                {
                    SdShowError(ex);
                }
            };
            panel.Controls.Add(header);
            panel.Controls.Add(change);
            messages.Controls.Add(panel);
            // SdRefreshChatClocks does nothing until both the buyer and supplier headers have been
            // built.
            if (buyer)
            {
                sdBuyerClockHeader = header;
                sdBuyerTimeZoneButton = change;
                return;
            }
            sdSupplierClockHeader = header;
            sdSupplierTimeZoneButton = change;
        }

        /// <summary>
        /// Starts the clock timer once; later calls return at once because the field is already
        /// set.
        /// </summary>
        private void SdStartChatClock()
        {
            if (sdChatClockTimer != null) { return; }
            // At 30000 ms, a display in minutes can lag the real minute by up to 30 seconds.
            sdChatClockTimer = new Timer { Interval = 30000 };
            sdChatClockTimer.Tick += (s, e) => SdRefreshChatClocks();
            sdChatClockTimer.Start();
            // The timer is stopped and disposed together with the form.
            this.Disposed += (s, e) =>
            {
                if (sdChatClockTimer != null)
                {
                    sdChatClockTimer.Stop();
                    sdChatClockTimer.Dispose();
                }
            };
            // Refreshed immediately so the headers are not blank for the first 30 seconds.
            SdRefreshChatClocks();
        }

        /// <summary>
        /// The flag is true only when capabilities.timeZones reads "true" ignoring case; a bool
        /// true converts to "True" and matches, and a missing capabilities object gives false.
        /// </summary>
        private void SdTimeZoneCapability(bool buyer, Dictionary<string, object> result)
        {
            bool supported = string.Equals(SdText(SdObj(result, "capabilities"), "timeZones"), "true", StringComparison.OrdinalIgnoreCase);
            if (buyer)
            {
                sdBuyerTimeZonesSupported = supported;
                return;
            }
            sdSupplierTimeZonesSupported = supported;
        }

        /// <summary>
        /// Builds one clock line with wall time, UTC offset and zone name for a role's zone
        /// metadata.
        /// </summary>
        private string SdClockLine(string role, object metadata, DateTime utc, bool own)
        {
            string label = SupplierDeskText.T(role);
            if (!SupplierDeskTimeZones.Known(metadata))
            {
                // An unknown zone of the other party shows only the unknown text; an unknown own
                // zone falls back to this machine's local zone.
                if (!own) { return label + ": " + SupplierDeskText.T("timeZoneUnknown"); }
                TimeZoneInfo local = TimeZoneInfo.Local;
                return label + ": " + TimeZoneInfo.ConvertTimeFromUtc(utc, local).ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture)
                    + " · " + SupplierDeskTimeZones.OffsetText(local.GetUtcOffset(utc)) + " · " + local.DisplayName;
            }
            string line = label + ": " + SupplierDeskTimeZones.WallTime(metadata, utc).ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture)
                + " · " + SupplierDeskTimeZones.OffsetText(SupplierDeskTimeZones.Offset(metadata, utc)) + " · " + SdText(metadata as Dictionary<string, object>, "ianaId");
            // The system suffix is added only to the user's own line, and only when the saved
            // preference is the default.
            return line + (own && SupplierDeskTimeZones.IsDefault(ims) ? " (" + SupplierDeskText.T("timeZoneSystem") + ")" : "");
        }

        /// <summary>
        /// The user's own zone comes from the local preference; a buyer takes the supplier zone
        /// from the selected invitation row's Tag, and a supplier takes the buyer zone from the
        /// shown enquiry.
        /// </summary>
        private string SdChatClockText(bool buyer, DateTime utc)
        {
            object own = SupplierDeskTimeZones.LocalMetadata(ims);
            object buyerZone = buyer ? own : SdValue(SdObj(sdSupplierView, "enquiry"), "buyerTimeZone");
            object supplierZone = buyer ? (sdInvitations == null || sdInvitations.CurrentRow == null ? null : SdValue(SdObj(sdInvitations.CurrentRow.Tag), "supplierTimeZone")) : own;
            StringBuilder text = new StringBuilder();
            text.AppendLine(SdClockLine("buyerClock", buyerZone, utc, buyer));
            text.AppendLine(SdClockLine("supplierClock", supplierZone, utc, !buyer));
            if (SupplierDeskTimeZones.Known(buyerZone) && SupplierDeskTimeZones.Known(supplierZone))
            {
                // The sign picks ahead or behind, and the absolute minutes become hh:mm, e.g. −330
                // minutes gives "05:30" with the supplierBehind text.
                TimeSpan difference = SupplierDeskTimeZones.Difference(buyerZone, supplierZone, utc);
                int minutes = (int)Math.Abs(difference.TotalMinutes);
                text.Append(difference == TimeSpan.Zero
                    ? SupplierDeskText.T("timeZoneSame")
                    : string.Format(CultureInfo.CurrentCulture, SupplierDeskText.T(difference > TimeSpan.Zero ? "supplierAhead" : "supplierBehind"),
                        (minutes / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (minutes % 60).ToString("00", CultureInfo.InvariantCulture)));
            }
            else
            {
                text.Append(SupplierDeskText.T("timeDifferenceUnknown"));
            }
            return text.ToString();
        }

        /// <summary>
        /// Redraws both clock headers and the change buttons; it returns early once the form is
        /// disposed or before the headers exist.
        /// </summary>
        private void SdRefreshChatClocks()
        {
            if (this.IsDisposed || this.Disposing || sdBuyerClockHeader == null || sdSupplierClockHeader == null) { return; }
            DateTime now = DateTime.UtcNow;
            // A role the user may not view gets a blank header instead of clock text.
            sdBuyerClockHeader.Text = SdAllowed(true, false) ? SdChatClockText(true, now) : "";
            sdSupplierClockHeader.Text = SdAllowed(false, false) ? SdChatClockText(false, now) : "";
            if (sdBuyerTimeZoneButton != null)
            {
                sdBuyerTimeZoneButton.Text = SupplierDeskText.T("changeTimeZone");
                // Enabled only when no request is busy, the role is allowed and the zone
                // preference is editable.
                sdBuyerTimeZoneButton.Enabled = !sdBusy && SdAllowed(true, false) && SupplierDeskTimeZones.CanEdit(ims);
            }
            if (sdSupplierTimeZoneButton != null)
            {
                sdSupplierTimeZoneButton.Text = SupplierDeskText.T("changeTimeZone");
                sdSupplierTimeZoneButton.Enabled = !sdBusy && SdAllowed(false, false) && SupplierDeskTimeZones.CanEdit(ims);
            }
        }

        /// <summary>
        /// Shows a modal zone picker, saves the chosen Windows and IANA ids, and shares the new
        /// zone after OK.
        /// </summary>
        private void SdEditTimeZone(bool buyer)
        {
            if (!SupplierDeskTimeZones.CanEdit(ims))
            {
                throw new InvalidOperationException(SupplierDeskText.T("denied"));
            }
            Dictionary<string, object> current = SupplierDeskTimeZones.LocalMetadata(ims);
            List<SupplierDeskTimeZones.Choice> choices = SupplierDeskTimeZones.Choices();
            using (Form form = new Form { Name = "sd-timezone-picker", Text = SupplierDeskText.T("changeTimeZone"), Font = this.Font, ClientSize = new Size(790, 220), MinimumSize = new Size(600, 260), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false })
            {
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(12) };
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                Label note = new Label { Text = SupplierDeskText.T("timeZonePreferenceNotice"), AutoSize = true, MaximumSize = new Size(ReadableMinimumWidth, 0) };
                ComboBox picker = new ComboBox { Name = "sd-timezone-choice", Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, DropDownWidth = 1000 };
                foreach (SupplierDeskTimeZones.Choice choice in choices)
                {
                    picker.Items.Add(choice);
                }
                // Preselects the choice matching both ids of the current preference; if none
                // matches, nothing is selected.
                picker.SelectedItem = choices.FirstOrDefault(c => c.WindowsId == SdText(current, "windowsId") && c.IanaId == SdText(current, "ianaId"));
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
                Button cancel = new Button { Text = L.T("btnCancel"), AutoSize = true, DialogResult = DialogResult.Cancel };
                Button save = new Button { Text = SupplierDeskText.T("saveTimeZone"), AutoSize = true };
                Button system = new Button { Text = SupplierDeskText.T("timeZoneSystem"), AutoSize = true };
                system.Click += (s, e) =>
                {
                    // Only selects the first choice whose WindowsId equals the machine's zone id
                    // ignoring case; it saves nothing by itself.
                    picker.SelectedItem = choices.FirstOrDefault(c => string.Equals(c.WindowsId, TimeZoneInfo.Local.Id, StringComparison.OrdinalIgnoreCase));
                };
                save.Click += (s, e) =>
                {
                    try
                    {
                        SupplierDeskTimeZones.Choice selected = picker.SelectedItem as SupplierDeskTimeZones.Choice;
                        // Save with nothing selected does nothing, and the dialog stays open.
                        if (selected == null) { return; }
                        SupplierDeskTimeZones.Save(ims, selected.WindowsId, selected.IanaId);
                        form.DialogResult = DialogResult.OK;
                        form.Close();
                    }
                    catch (Exception ex)
                    {
                        // A save failure is shown in the note label and the dialog stays open.
                        note.Text = ex.Message;
                    }
                };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(save);
                buttons.Controls.Add(system);
                layout.Controls.Add(note, 0, 0);
                layout.Controls.Add(picker, 0, 1);
                layout.Controls.Add(buttons, 0, 2);
                form.Controls.Add(layout);
                form.CancelButton = cancel;
                form.AcceptButton = save;
                // Clocks are redrawn and the zone is shared only after a successful save closes
                // the dialog with OK.
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    SdRefreshChatClocks();
                    SdShareTimeZone(buyer);
                }
            }
        }

        /// <summary>
        /// Adds the local zone under "timeZone" only when it is known; SdShareTimeZone relies on
        /// the key being absent otherwise.
        /// </summary>
        private void SdAttachTimeZone(Dictionary<string, object> request)
        {
            Dictionary<string, object> zone = SupplierDeskTimeZones.LocalMetadata(ims);
            if (SupplierDeskTimeZones.Known(zone))
            {
                request["timeZone"] = zone;
            }
        }

        /// <summary>
        /// Sends the local zone to the server as op "timezone" for the buyer enquiry or the
        /// supplier connection.
        /// </summary>
        private void SdShareTimeZone(bool buyer)
        {
            // Skipped while busy, when the role may not write, or when the last response did not
            // advertise time zone support.
            if (sdBusy || !SdAllowed(buyer, true) || !(buyer ? sdBuyerTimeZonesSupported : sdSupplierTimeZonesSupported)) { return; }
            // With && binding tighter than ||, a buyer needs an enquiry id, and a supplier needs a
            // session, a shown view and write permission.
            if (buyer && SdText(sdBuyer, "id") == "" || !buyer && (sdSession == "" || sdSupplierView == null || !SdSupplierCanWrite())) { return; }
            object version = buyer ? SdValue(sdBuyer, "version") ?? 0 : SdValue(sdSupplierView, "version") ?? 0;
            Dictionary<string, object> request = SdMap("op", "timezone", "version", version);
            if (buyer) { request["id"] = SdText(sdBuyer, "id"); }
            SdAttachTimeZone(request);
            // Nothing is sent when no known zone was attached.
            if (!request.ContainsKey("timeZone")) { return; }
            request["requestId"] = SdPending(buyer ? "buyer-timezone" : "supplier-" + sdConnection + "-timezone", request);
            string session = sdSession;
            SdRun(buyer, true, () => buyer ? SupplierDeskApi.Buyer(request) : SupplierDeskApi.Supplier(session, request), result =>
            {
                SdAcceptTimeZoneResponse(buyer, result);
            });
        }

        /// <summary>
        /// Merges a time zone response into the held buyer enquiry or supplier view without
        /// replacing the rest of it, then redraws the clocks.
        /// </summary>
        private void SdAcceptTimeZoneResponse(bool buyer, Dictionary<string, object> result)
        {
            SdTimeZoneCapability(buyer, result);
            if (buyer)
            {
                Dictionary<string, object> enquiry = SdObj(result, "enquiry");
                // A buyer response for an enquiry other than the open one is ignored, apart from
                // the capability flag set above.
                if (SdText(enquiry, "id") != SdText(sdBuyer, "id")) { return; }
                if (enquiry.ContainsKey("version")) { sdBuyer["version"] = enquiry["version"]; }
                if (enquiry.ContainsKey("buyerTimeZone")) { sdBuyer["buyerTimeZone"] = enquiry["buyerTimeZone"]; }
                // Only supplierTimeZone is copied into existing invitations matched by id;
                // invitations missing from the response are left unchanged and new ones are not
                // added.
                foreach (object entry in SdArr(sdBuyer, "invitations"))
                {
                    Dictionary<string, object> invitation = SdObj(entry);
                    Dictionary<string, object> updated = SdArr(enquiry, "invitations").Select(item => SdObj(item)).FirstOrDefault(i => SdText(i, "id") == SdText(invitation, "id"));
                    if (updated != null && updated.ContainsKey("supplierTimeZone"))
                    {
                        invitation["supplierTimeZone"] = updated["supplierTimeZone"];
                    }
                }
            }
            else if (sdSupplierView != null)
            {
                // The version is copied so the next mutation sends the version the server just
                // returned.
                if (result.ContainsKey("version")) { sdSupplierView["version"] = result["version"]; }
                if (result.ContainsKey("supplierTimeZone")) { sdSupplierView["supplierTimeZone"] = result["supplierTimeZone"]; }
                Dictionary<string, object> received = SdObj(result, "enquiry");
                // SdObj returns the nested dictionary itself when it exists, so these writes
                // update sdSupplierView; if the view has no enquiry, they land in a throwaway
                // dictionary.
                Dictionary<string, object> shown = SdObj(sdSupplierView, "enquiry");
                if (received.ContainsKey("buyerTimeZone")) { shown["buyerTimeZone"] = received["buyerTimeZone"]; }
                if (received.ContainsKey("version")) { shown["version"] = received["version"]; }
            }
            SdRefreshChatClocks();
        }

        /// <summary>
        /// Null or any other type yields a new empty dictionary, so lookups can be chained, but
        /// writes to that empty result are lost.
        /// </summary>
        private static Dictionary<string, object> SdObj(object x)
        {
            return x as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        private static Dictionary<string, object> SdObj(Dictionary<string, object> x, string k)
        {
            object value;
            if (x == null || !x.TryGetValue(k, out value)) { return new Dictionary<string, object>(); }
            return SdObj(value);
        }

        /// <summary>
        /// A List&lt;object&gt; is returned as the same instance, an object[] is copied into a new
        /// list, and anything else gives an empty list.
        /// </summary>
        private static List<object> SdArr(Dictionary<string, object> x, string k)
        {
            object value;
            if (x == null || !x.TryGetValue(k, out value) || value == null) { return new List<object>(); }
            List<object> list = value as List<object>;
            if (list != null) { return list; }
            object[] array = value as object[];
            if (array != null) { return new List<object>(array); }
            return new List<object>();
        }

        /// <summary>
        /// A missing or null value gives ""; the invariant culture keeps numbers like 1.5 as "1.5".
        /// </summary>
        private static string SdText(Dictionary<string, object> x, string k)
        {
            object value;
            if (x == null || !x.TryGetValue(k, out value) || value == null) { return ""; }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds a dictionary from alternating keys and values; a repeated key keeps its last
        /// value.
        /// </summary>
        private static Dictionary<string, object> SdMap(params object[] p)
        {
            Dictionary<string, object> map = new Dictionary<string, object>();
            for (int i = 0; i < p.Length; i += 2)
            {
                map[(string)p[i]] = p[i + 1];
            }
            return map;
        }

        /// <summary>
        /// Returns null both for a missing key and for a stored null, which lets callers chain
        /// fallbacks with ??.
        /// </summary>
        private static object SdValue(Dictionary<string, object> x, string k)
        {
            object value;
            if (x == null || !x.TryGetValue(k, out value)) { return null; }
            return value;
        }

        /// <summary>
        /// Builds the Supplier Desk tab once; later calls return because pgSupplierDesk is already
        /// set.
        /// </summary>
        private void BuildSupplierDesk()
        {
            if (pgSupplierDesk != null) { return; }
            SupplierDeskText.Add();
            mainTabs.Multiline = true;
            pgSupplierDesk = new TabPage { Name = "supplierDesk", BackColor = Color.FromArgb(247, 244, 235) };
            sdBuyingPage = new TabPage { Name = "supplierDeskBuying", BackColor = pgSupplierDesk.BackColor };
            sdSupplyingPage = new TabPage { Name = "supplierDeskSupplying", BackColor = pgSupplierDesk.BackColor };
            sdLabels[pgSupplierDesk] = "desk";
            sdLabels[sdBuyingPage] = "buying";
            sdLabels[sdSupplyingPage] = "supplying";
            WorkspaceSectionTabs sections = new WorkspaceSectionTabs { Dock = DockStyle.Fill };
            sections.TabPages.Add(sdBuyingPage);
            sections.TabPages.Add(sdSupplyingPage);
            sdStatus = new Label { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(10, 5, 10, 0), ForeColor = Color.FromArgb(55, 49, 38), UseMnemonic = false };
            sdWorkspacePreference = new Label { Name = "sd-workspace-preference", Dock = DockStyle.Top, Height = 32, Padding = new Padding(10, 7, 0, 0), UseMnemonic = false, BackColor = Color.FromArgb(237, 228, 202) };
            // The Fill control is added before the Top and Bottom labels, so the labels claim
            // their edges first in WinForms docking and the sections fill the space left.
            pgSupplierDesk.Controls.Add(sections);
            pgSupplierDesk.Controls.Add(sdWorkspacePreference);
            pgSupplierDesk.Controls.Add(sdStatus);
            mainTabs.TabPages.Add(pgSupplierDesk);
            BuildSupplierDeskBuying();
            TrackRfqBuyerEdits();
            BuildSupplierDeskSupplying();
            SupplierDeskApi.Configure(ims);
            SdStartChatClock();
            // Open editors are saved on closing unless a request is still running.
            FormClosing += (s, e) =>
            {
                if (!sdBusy) { SdTrySaveEditors(); }
            };
            SupplierDeskLanguage();
            SupplierDeskRefreshAccess();
            SdStatus("ready");
        }
    }
}
