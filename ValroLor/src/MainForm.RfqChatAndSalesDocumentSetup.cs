/*
 * Covers two parts of the main form: a modal dialog for reaching request-for-quote suppliers over
 * WhatsApp or WeChat, and the setup of the sales document editor's extra controls for customer
 * registration, document language, document type and per-document details. RfqShowChat filters the
 * suppliers and checks that a sender name exists, then RfqBuildChatForm builds the dialog, whose
 * buttons open links or copy text and record contacts in the store's Sent list.
 * SalesDocumentsInitialize runs once, shifting existing controls to make room and wiring events
 * that end in SalesDocumentsRefreshActions. Registration and details live in sRegistrationJson and
 * sDocumentMetadata until SalesDocumentsReadRegistration copies them onto sCur, and
 * SalesDocumentsSyncLegacy mirrors the registration into the four older text boxes. EmployeeAccess
 * and PlanAccess change events may arrive off the UI thread, so they are marshalled with
 * BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor {
    public partial class MainForm : Form {
        /// <summary>
        /// Drops suppliers that are flagged DoNotContact, whose email is on the store's
        /// do-not-contact list, whose WhatsApp number (normalized with RfqStore.Digits) is blocked,
        /// or whose trimmed WeChat id is blocked.
        /// </summary>
        void RfqShowChat(IWin32Window owner, List<RfqSupplier> suppliers, string language) {
            var store = Rfq();
            var blockedNumbers = store.BlockedNumbers();
            var blockedWeChat = store.BlockedWeChat();
            suppliers = suppliers.Where(s => !s.DoNotContact &&
                !store.DoNotContactAddress(s.Email) &&
                !blockedNumbers.Contains(RfqStore.Digits(s.WhatsApp)) &&
                !blockedWeChat.Contains(s.WeChat.Trim())).ToList();
            // Stops before any mail or profile loading when the filter leaves nobody to contact.
            if (suppliers.Count == 0) { Warn(RfqText.T("chatNone")); return; }
            string mailError;
            var account = MailAccountStore.Load(ims.Folder, out mailError);
            var profile = CompanyProfileStore.Load(ims);
            // A sender name is required: the company profile name or the mail account display name
            // must be non-blank. The account is null when loading failed, and mailError is not
            // shown here.
            if (profile.Company.Trim().Length == 0 && (account == null || account.DisplayName.Trim().Length == 0)) {
                Warn(RfqText.T("needCompanyName"));
                return;
            }
            // The dialog is disposed by the using block as soon as ShowDialog returns.
            RfqWindowOnce("chat", () => {
                using (var form = RfqBuildChatForm(suppliers, language)) form.ShowDialog(owner);
            });
        }

        /// <summary>
        /// Gives the draft a number before any message is composed, because both the message text
        /// and every RfqSent record use draft.Number. Without write permission nothing is numbered
        /// or saved, so the number may stay empty.
        /// </summary>
        Form RfqBuildChatForm(List<RfqSupplier> suppliers, string language) {
            var store = Rfq();
            var draft = store.Draft;
            if (draft.Number.Length == 0 && RfqWriteAllowed) {
                store.Number(DateTime.UtcNow);
                RfqSave();
            }
            string mailError;
            // A failed load falls back to an empty MailAccount so that Compose always receives an
            // account object.
            var account = MailAccountStore.Load(ims.Folder, out mailError) ?? new MailAccount();
            var company = CompanyProfileStore.Load(ims);
            var form = new Form {
                Name = "rfqChat",
                Text = RfqText.T("chatTitle"),
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(860, 520),
                MinimumSize = new Size(720, 420),
                ShowInTaskbar = false,
                MinimizeBox = false,
                Font = Font,
            };
            var note = new Label {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 46,
                Padding = new Padding(8, 6, 8, 0),
                Text = RfqText.T("chatNote"),
                UseMnemonic = false,
            };
            RfqFitLabel(note, form);
            var list = new RfqListView {
                Name = "rfqChatList",
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                HideSelection = false,
                MultiSelect = false,
            };
            // The fourth column, index 3, is left blank here and filled by the log action with the
            // contact status.
            list.Columns.Add(RfqText.T("company"), 250);
            list.Columns.Add(RfqText.T("whatsapp"), ReadableFairResults);
            list.Columns.Add(RfqText.T("wechat"), 130);
            list.Columns.Add(RfqText.T("result"), 160);
            foreach (var supplier in suppliers) {
                // The empty fourth cell makes sure SubItems[3] exists when log writes a status
                // into it.
                var item = new ListViewItem(new[] { supplier.Name, supplier.WhatsApp, supplier.WeChat, "" });
                // The row keeps the supplier object itself; picked and log find suppliers by this
                // reference.
                item.Tag = supplier;
                list.Items.Add(item);
            }
            // Selects the first row so the buttons are usable at once; the selection event fires
            // before any handler is attached, so states() is called at the end.
            if (list.Items.Count > 0) list.Items[0].Selected = true;
            // Returns null when no row is selected. MultiSelect is off, so at most one row can be
            // selected.
            Func<RfqSupplier> picked = () => list.SelectedItems.Count == 0 ? null : list.SelectedItems[0].Tag as RfqSupplier;
            // Composes the message again on every click from the current draft, company and
            // account, with a language chosen from the supplier's country and the dialog language.
            Func<RfqSupplier, string> message = supplier => RfqMessage.Compose(draft, company, account, supplier,
                RfqMessage.LanguageFor(supplier.Country, language), false, "").Text;
            var buttons = new FlowLayoutPanel {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                Padding = new Padding(6),
                WrapContents = true,
            };
            var open = RfqButton(buttons, "openWhatsApp");
            var copy = RfqButton(buttons, "copyMessage");
            var copyId = RfqButton(buttons, "copyWeChat");
            var mark = RfqButton(buttons, "markSent");
            var close = RfqButton(buttons, "close");
            close.DialogResult = DialogResult.Cancel;
            form.CancelButton = close;
            // When writes are not allowed, nothing is recorded and the result cell stays blank.
            // Otherwise it appends a record, saves at once, and labels the matching row: status
            // "sent" shows statusSent, and any other status shows statusOpened.
            Action<RfqSupplier, string, string, string> log = (supplier, channel, address, status) => {
                if (!RfqWriteAllowed) return;
                store.Sent.Add(new RfqSent { Request = draft.Number, SupplierKey = supplier.Key, Supplier = supplier.Name,
                    Channel = channel, Address = address, SentUtc = RfqStore.Utc(DateTime.UtcNow), Status = status });
                RfqSave();
                foreach (ListViewItem row in list.Items) if (row.Tag == supplier)
                    row.SubItems[3].Text = RfqText.T(status == "sent" ? "statusSent" : "statusOpened");
            };
            // Needs a WhatsApp number and a non-empty link. Under Quiet.On the link is not
            // launched, but the contact is still logged as "opened".
            open.Click += (sender, args) => RfqGuarded(() => {
                var supplier = picked();
                if (supplier == null || supplier.WhatsApp.Length == 0) return;
                var link = RfqMessage.WhatsAppLink(supplier.WhatsApp, message(supplier));
                if (link.Length == 0) return;
                if (!Quiet.On) Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
                log(supplier, "whatsapp", supplier.WhatsApp, "opened");
            });
            // Copying the message records nothing; only the open and mark buttons log.
            copy.Click += (sender, args) => RfqGuarded(() => {
                var supplier = picked();
                if (supplier == null) return;
                if (!Quiet.On) Clipboard.SetText(message(supplier));
            });
            // Copies only the WeChat id, not the message, and does not log.
            copyId.Click += (sender, args) => RfqGuarded(() => {
                var supplier = picked();
                if (supplier == null || supplier.WeChat.Length == 0) return;
                if (!Quiet.On) Clipboard.SetText(supplier.WeChat);
            });
            // WeChat takes priority when an id exists. For example, a supplier with both ids is
            // logged as "wechat" with the WeChat id, and one with neither is logged as "whatsapp"
            // with an empty address.
            mark.Click += (sender, args) => RfqGuarded(() => {
                var supplier = picked();
                if (supplier == null) return;
                log(supplier, supplier.WeChat.Length > 0 ? "wechat" : "whatsapp",
                    supplier.WeChat.Length > 0 ? supplier.WeChat : supplier.WhatsApp, "sent");
            });
            // Open needs a WhatsApp number and copy-id needs a WeChat id, while copy and mark only
            // need a selection.
            Action states = () => {
                var supplier = picked();
                open.Enabled = supplier != null && supplier.WhatsApp.Length > 0;
                copyId.Enabled = supplier != null && supplier.WeChat.Length > 0;
                copy.Enabled = mark.Enabled = supplier != null;
            };
            list.SelectedIndexChanged += (sender, args) => states();
            // The Fill list is added first because WinForms docks controls in reverse order of
            // addition. The buttons and note claim their edges first, and the list takes the
            // remaining space.
            form.Controls.Add(list);
            form.Controls.Add(buttons);
            form.Controls.Add(note);
            // Sets the initial button state for the row preselected above.
            states();
            return form;
        }

        /// <summary>
        /// Reads the registration JSON back into the four legacy text boxes; missing keys become
        /// empty text. Does nothing in read-only mode, so stored documents are never changed.
        /// </summary>
        void SalesDocumentsSyncLegacy()
        {
            if (sReadOnly) return;
            var fields = PartyRegistration.Fields("DZ", sRegistrationJson, "", "", "", "");
            // Returns the first field with the key, or "" when none exists.
            Func<string, string> value = key => {
                var field = fields.FirstOrDefault(x => x.Key == key);
                return field == null ? "" : field.Value;
            };
            sNif.Text = value("nif");
            sNis.Text = value("nis");
            sRc.Text = value("rc");
            sAi.Text = value("ai");
            // Also copies the values onto the current document so the legacy customer fields match
            // the JSON.
            if (sCur != null) { sCur.CustNif = sNif.Text; sCur.CustNis = sNis.Text; sCur.CustRc = sRc.Text; sCur.CustAi = sAi.Text; }
        }

        void SalesDocumentsEditDetails()
        {
            // Leaves silently when there is no document or the plan or employee lacks sales read
            // access.
            if (sCur == null || !PlanAccess.Has("sales") || !EmployeeAccess.Has("sales.read")) return;
            var draft = sCur;
            // Write permission is fixed when the dialog opens; later access changes can only take
            // it away, because allowedWrite is ANDed with this value.
            bool writable = !sReadOnly && EmployeeAccess.Has("sales.write") && EmployeeAccess.Has("data.write") && ims.Loaded && !ims.ReadOnly;
            // Works on the editor's working copy in sDocumentMetadata, not on
            // sCur.DocumentMetadata.
            var details = SalesDocumentDetails.Decode(sDocumentMetadata);
            // The live selection goes through SalesDocumentsSelectedType, so COM and TAX are
            // treated as FAC here.
            string type = sReadOnly ? draft.Type : SalesDocumentsSelectedType();
            using (var form = new Form {
                Name = "salesDocumentDetailsDialog",
                Text = SalesDocumentText.Get("detailsTitle"), ClientSize = new Size(740, 500),
                MinimumSize = new Size(580, 380), StartPosition = FormStartPosition.CenterParent,
                Font = Font, BackColor = Color.FromArgb(245, 242, 234),
            }) {
                var fields = new List<CompanyIdentifier>();
                Action<string, string> add = (key, value) => fields.Add(new CompanyIdentifier {
                    Key = key, Label = SalesDocumentText.Get(key), Value = value,
                });
                add("transaction", details.Transaction);
                add("placeOfSupplyCountry", details.PlaceOfSupplyCountry);
                add("destinationCountry", details.DestinationCountry);
                // The validity row appears only for quotes. For other types, save keeps the
                // existing ValidUntil because no grid row supplies it.
                if (type == "QUO") add("validUntil", details.ValidUntil);
                add("paymentTerms", details.PaymentTerms);
                add("deliveryTerms", details.DeliveryTerms);
                add("incoterm", details.Incoterm);
                add("deliveryPlace", details.DeliveryPlace);
                add("originCountry", details.OriginCountry);
                add("packing", details.Packing);
                add("shipmentDate", details.ShipmentDate);
                add("hsCode", details.HsCode);
                add("grossWeight", details.GrossWeight);
                add("netWeight", details.NetWeight);
                // Row order follows the add calls, so row 0 is the transaction row replaced below.
                var grid = PartyRegistrationUi.BuildGrid("salesDocumentDetailsFields", fields, writable);
                grid.Columns["label"].ReadOnly = true;
                grid.Columns["value"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
                grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
                ((DataGridViewTextBoxColumn)grid.Columns["value"]).MaxInputLength = 1200;
                // The transaction value is picked from a fixed list: the Key is stored and the
                // localized text is shown, and the blank first entry allows no choice.
                var transaction = new DataGridViewComboBoxCell {
                    DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
                    DisplayMember = "Value",
                    ValueMember = "Key",
                    DataSource = new KeyValuePair<string, string>[] {
                        new KeyValuePair<string, string>("", ""),
                        new KeyValuePair<string, string>("domestic", SalesDocumentText.Get("domestic")),
                        new KeyValuePair<string, string>("export", SalesDocumentText.Get("export")),
                    },
                };
                grid.Rows[0].Cells["value"] = transaction;
                // The value is set only after the cell is in the grid.
                transaction.Value = details.Transaction;
                // A read-only document uses the company snapshot saved with it, otherwise the
                // current profile. It is used only for the country named in the warning.
                var company = sReadOnly ? CompanyProfileStore.FromDocument(draft) : CompanyProfileStore.Load(ims);
                var selectedType = sType.SelectedItem as SalesDocumentChoice;
                // The warning is shown only for writable invoices presented nationally. For
                // example, choosing COM in the combo makes type "FAC" while selectedType.Code is
                // "COM", so the warning appears.
                bool nationalPresentation = writable && type == "FAC" &&
                    ((selectedType != null && (selectedType.Code == "COM" || selectedType.Code == "TAX")) ||
                    details.Presentation == "commercial" || details.Presentation == "tax");
                // With zero height and Visible false, the label takes no space when it does not
                // apply.
                var warning = new Label {
                    Name = "salesDocumentNationalReview",
                    Dock = DockStyle.Bottom,
                    Height = nationalPresentation ? 56 : 0,
                    Visible = nationalPresentation,
                    Padding = new Padding(8, 4, 8, 2),
                    ForeColor = Color.FromArgb(116, 72, 0),
                    Text = nationalPresentation ?
                        string.Format(SalesDocumentText.Get("nationalReview"),
                            company != null && company.Country != "" ? company.Country : SalesDocumentText.Get("countryUnspecified")) : "",
                };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
                var close = new Button { Text = L.T(writable ? "btnCancel" : "btnClose"), AutoSize = true, DialogResult = DialogResult.Cancel };
                buttons.Controls.Add(close);
                Button save = null;
                if (writable) {
                    save = new Button { Text = L.T("btnSave"), AutoSize = true };
                    buttons.Controls.Add(save);
                    // Repeats the access checks at click time because rights may have changed
                    // while the dialog was open; any exception, including these, ends in Warn and
                    // the dialog stays open.
                    save.Click += delegate {
                        try {
                            PlanAccess.Require("sales"); EmployeeAccess.Require("sales.read"); EmployeeAccess.Require("sales.write"); EmployeeAccess.Require("data.write"); ims.Guard();
                            // Refuses if the editor has moved to another document, the document
                            // already has a number, or the selected type differs from the one the
                            // dialog opened with.
                            if (sReadOnly || sCur != draft || draft.No != "" || type != SalesDocumentsSelectedType()) throw new InvalidOperationException(L.T("readOnly"));
                            var values = PartyRegistrationUi.Read(grid).ToDictionary(x => x.Key, x => x.Value);
                            // Takes the grid text when a row for the key exists, otherwise keeps
                            // the original, e.g. validUntil on a non-quote.
                            Func<string, string, string> value = (key, original) => { string text; return values.TryGetValue(key, out text) ? text : original; };
                            details.Transaction = value("transaction", details.Transaction);
                            details.PlaceOfSupplyCountry = value("placeOfSupplyCountry", details.PlaceOfSupplyCountry);
                            details.DestinationCountry = value("destinationCountry", details.DestinationCountry);
                            details.ValidUntil = value("validUntil", details.ValidUntil);
                            details.PaymentTerms = value("paymentTerms", details.PaymentTerms);
                            details.DeliveryTerms = value("deliveryTerms", details.DeliveryTerms);
                            details.Incoterm = value("incoterm", details.Incoterm);
                            details.DeliveryPlace = value("deliveryPlace", details.DeliveryPlace);
                            // The origin country is stored in upper case, so "fr" becomes "FR".
                            details.OriginCountry = value("originCountry", details.OriginCountry).ToUpperInvariant();
                            details.Packing = value("packing", details.Packing);
                            details.ShipmentDate = value("shipmentDate", details.ShipmentDate);
                            details.HsCode = value("hsCode", details.HsCode);
                            details.GrossWeight = value("grossWeight", details.GrossWeight);
                            details.NetWeight = value("netWeight", details.NetWeight);
                            // Re-encodes the working copy. SalesDocumentsReadRegistration then
                            // pushes it to sCur together with the registration, language and
                            // presentation.
                            sDocumentMetadata = SalesDocumentDetails.Encode(details);
                            SalesDocumentsReadRegistration();
                            form.DialogResult = DialogResult.OK; form.Close();
                        } catch (Exception ex) { Warn(ex.Message); }
                    };
                }
                // As in the chat dialog, the Fill grid is added first so the bottom panels dock
                // around it.
                form.Controls.Add(grid); form.Controls.Add(warning); form.Controls.Add(buttons); form.CancelButton = close;
                // Closes the dialog and clears its rows when read access is lost; otherwise it
                // switches editing and the save button to match current write access.
                Action access = () => {
                    if (form.IsDisposed) return;
                    bool allowed = PlanAccess.Has("sales") && EmployeeAccess.Has("sales.read");
                    if (!allowed) { grid.Rows.Clear(); warning.Text = ""; form.DialogResult = DialogResult.Cancel; form.Close(); return; }
                    bool allowedWrite = writable && EmployeeAccess.Has("sales.write") &&
                        EmployeeAccess.Has("data.write") && ims.Loaded && !ims.ReadOnly;
                    grid.ReadOnly = !allowedWrite;
                    if (save != null) save.Enabled = allowedWrite;
                };
                // Changes raised before the handle exists are ignored because access() runs
                // directly below. InvalidOperationException from BeginInvoke on a closing form is
                // swallowed.
                EventHandler changed = (sender, args) => {
                    if (form.IsDisposed || !form.IsHandleCreated) return;
                    if (form.InvokeRequired) { try { form.BeginInvoke(access); } catch (InvalidOperationException) { } }
                    else access();
                };
                // Subscriptions are removed in the finally block so the access events do not keep
                // the closed dialog alive.
                EmployeeAccess.Changed += changed;
                PlanAccess.Changed += changed;
                try {
                    access();
                    // Checks again before showing, since access() may already have closed the
                    // form.
                    if (!form.IsDisposed && PlanAccess.Has("sales") && EmployeeAccess.Has("sales.read")) form.ShowDialog(this);
                }
                finally {
                    EmployeeAccess.Changed -= changed;
                    PlanAccess.Changed -= changed;
                }
            }
        }

        /// <summary>
        /// Runs once, guarded by salesDocumentsReady, and only after sType exists. It first records
        /// labels on the same row as sNif, offset 3 down and left of 600, as the legacy
        /// registration labels.
        /// </summary>
        void SalesDocumentsInitialize()
        {
            if (salesDocumentsReady || sType == null) return;
            salesDocumentsReady = true;
            var parent = sNif.Parent;
            foreach (Control child in parent.Controls)
                if (child is Label && child.Top == sNif.Top + 3 && child.Left < 600) sLegacyRegistrationLabels.Add(child);
            // Moves every control below sNif up by 27.
            foreach (Control child in parent.Controls.Cast<Control>().ToArray()) if (child.Top > sNif.Bottom) child.Top -= 27;
            // Moves the action row and everything under it down 28, except sDocTitle, leaving the
            // freed line at actionTop for sDocumentHelp.
            int actionTop = lsType.Top - 3;
            foreach (Control child in parent.Controls.Cast<Control>().ToArray())
                if (child != sDocTitle && child.Top >= actionTop) child.Top += 28;
            sDocumentHelp = new Label { Name = "salesDocumentHelp", Left = 8, Top = actionTop, Width = 660, Height = 24, ForeColor = Color.FromArgb(80, 67, 38) };
            parent.Controls.Add(sDocumentHelp);
            // y is read after the earlier shifts; every control from y-1 down moves 76 to make
            // room for the country row at y and the language row at y+31.
            int y = lsFind.Top - 3;
            foreach (Control child in parent.Controls.Cast<Control>().ToArray()) if (child.Top >= y - 1) child.Top += 76;
            sRegistrationCountryLabel = new Label { Left = 8, Top = y + 3, Width = 140, Height = 24 };
            sRegistrationCountry = new ComboBox { Name = "salesCustomerCountry", Left = ReadableFairResults, Top = y, Width = 230, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (var country in CompanyCountries.All()) sRegistrationCountry.Items.Add(country);
            sRegistrationEdit = new Button { Name = "salesCustomerRegistration", Left = 388, Top = y - 1, Width = 278, Height = 27 };
            sCountryDocumentHelp = new Label { Visible = false };
            sDocumentLanguageLabel = new Label { Left = 8, Top = y + 34, Width = 140, Height = 24 };
            sDocumentLanguage = new ComboBox { Name = "salesDocumentLanguage", Left = ReadableFairResults, Top = y + 31, Width = 230, DropDownStyle = ComboBoxStyle.DropDownList };
            sDocumentLanguage.FormattingEnabled = true;
            // The items are language codes, and each shows the name at the same index in
            // LanguageNames. Codes not found in Languages display as they are, so the two arrays
            // must stay aligned.
            sDocumentLanguage.Format += (sender, e) => {
                int index = Array.IndexOf(SalesDocumentText.Languages, Convert.ToString(e.ListItem));
                if (index >= 0) e.Value = SalesDocumentText.LanguageNames[index];
            };
            foreach (string code in SalesDocumentText.Languages) sDocumentLanguage.Items.Add(code);
            sDocumentDetails = new Button { Name = "salesDocumentDetails", Left = 388, Top = y + 30, Width = 278, Height = 27 };
            parent.Controls.AddRange(new Control[] { sRegistrationCountryLabel, sRegistrationCountry, sRegistrationEdit, sCountryDocumentHelp, sDocumentLanguageLabel, sDocumentLanguage, sDocumentDetails });
            // Placed just below the current contents of sRightTop, which then grows to fit it.
            sCopyDocument = new Button { Name = "salesCopyDraft", Text = SalesDocumentText.Get("copy"), AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(75, 27), Height = 27,
                Left = 6, Top = sRightTop.Height + 3 };
            sRightTop.Controls.Add(sCopyDocument);
            sRightTop.Height += 34;
            salesDocumentTips = new ToolTip();
            salesDocumentTips.SetToolTip(sRegistrationEdit, SalesDocumentText.Get("countryHelp"));
            sType.SelectedIndexChanged += (sender, args) => SalesDocumentsRefreshActions();
            sDocs.SelectedIndexChanged += (sender, args) => SalesDocumentsRefreshActions();
            // Programmatic country changes set salesRegistrationLoading, so only user changes
            // trigger a refresh here.
            sRegistrationCountry.SelectedIndexChanged += (sender, args) => { if (!salesRegistrationLoading) SalesDocumentsRefreshActions(); };
            // SelectionChangeCommitted fires only for user choices, so setting the language in
            // code leaves the explicit flag false.
            sDocumentLanguage.SelectionChangeCommitted += (sender, args) => sDocumentLanguageExplicit = true;
            sDocumentDetails.Click += (sender, args) => SalesDocumentsEditDetails();
            sRegistrationEdit.Click += (sender, args) => SalesDocumentsEditRegistration();
            sCopyDocument.Click += (sender, args) => SalesDocumentsCopyDraft();
            // A new customer name clears the registration and resets the country to the company's.
            // The comparison is trimmed and case-insensitive, so changing "Alpha" to " alpha "
            // keeps the registration.
            sCustomer.TextChanged += (sender, args) => {
                if (!sReadOnly && !salesRegistrationLoading && !string.Equals(sRegistrationCustomerName.Trim(), sCustomer.Text.Trim(), StringComparison.OrdinalIgnoreCase)) {
                    sRegistrationJson = ""; sNif.Text = sNis.Text = sRc.Text = sAi.Text = "";
                    sRegistrationCustomerName = sCustomer.Text.Trim();
                    SalesDocumentsSelectCountry(CompanyProfileStore.Load(ims).Country);
                }
            };
            // Access changes can arrive off the UI thread. The refresh is marshalled only once a
            // handle exists, and errors from a closing form are swallowed.
            EventHandler changed = (sender, args) => {
                if (IsDisposed || Disposing) return;
                if (InvokeRequired) {
                    if (IsHandleCreated) {
                        try { BeginInvoke(new Action(SalesDocumentsRefreshActions)); }
                        catch (InvalidOperationException) { }
                    }
                }
                else SalesDocumentsRefreshActions();
            };
            EmployeeAccess.Changed += changed;
            PlanAccess.Changed += changed;
            // Unsubscribes from the access events and disposes the tooltips when the main form
            // closes.
            FormClosed += (sender, args) => { EmployeeAccess.Changed -= changed; PlanAccess.Changed -= changed; salesDocumentTips.Dispose(); };
            CustomerQuoteInitialize();
            InitializeSalesShare();
            sRightTop.SizeChanged += (sender, args) => SalesDocumentsLayoutActions();
            // Starts the editor on a fresh document, then refreshes the actions for it.
            SalesDocumentsNew();
            SalesDocumentsRefreshActions();
        }
        /// <summary>
        /// COM and TAX are presentations of an invoice, so both map to "FAC", as does no selection.
        /// For example, TAX returns "FAC" and PRO returns "PRO".
        /// </summary>
        string SalesDocumentsSelectedType()
        {
            var choice = sType.SelectedItem as SalesDocumentChoice;
            return choice != null && choice.Code != "COM" && choice.Code != "TAX" ? choice.Code : "FAC";
        }
        /// <summary>
        /// Leaves the selection unchanged when no choice has the code.
        /// </summary>
        void SalesDocumentsSelectType(string code)
        {
            if (sType == null) return;
            var choice = sType.Items.Cast<object>().OfType<SalesDocumentChoice>().FirstOrDefault(x => x.Code == code);
            if (choice != null) sType.SelectedItem = choice;
        }
        /// <summary>
        /// Rebuilds the choices but keeps the previously selected code, defaulting to FAC the first
        /// time.
        /// </summary>
        void SalesDocumentsFillTypes()
        {
            if (sType == null) return;
            var old = sType.SelectedItem as SalesDocumentChoice;
            string code = old == null ? "FAC" : old.Code;
            sType.Items.Clear();
            foreach (string item in new[] { "FAC", "TAX", "COM", "PRO", "QUO" })
                sType.Items.Add(new SalesDocumentChoice(item));
            SalesDocumentsSelectType(code);
            SalesDocumentsRefreshActions();
        }
        /// <summary>
        /// Returns "" when the combo does not exist yet or no country is selected.
        /// </summary>
        string SalesDocumentsCountry()
        {
            var country = sRegistrationCountry == null ? null : sRegistrationCountry.SelectedItem as CompanyCountry;
            return country == null ? "" : country.Code;
        }
        /// <summary>
        /// Suppresses the country refresh during the assignment and restores the earlier flag, so
        /// nested calls keep the outer state. An unknown code clears the selection, because
        /// FirstOrDefault returns null.
        /// </summary>
        void SalesDocumentsSelectCountry(string code)
        {
            if (sRegistrationCountry == null) return;
            bool old = salesRegistrationLoading;
            salesRegistrationLoading = true;
            try { sRegistrationCountry.SelectedItem = sRegistrationCountry.Items.Cast<CompanyCountry>().FirstOrDefault(x => x.Code == code); }
            finally { salesRegistrationLoading = old; }
        }
        /// <summary>
        /// Does nothing before initialization. Resets the registration and starts metadata with
        /// only the company's language, marked as not chosen by the user.
        /// </summary>
        void SalesDocumentsNew()
        {
            if (!salesDocumentsReady) return;
            sRegistrationJson = "";
            sRegistrationCustomerName = "";
            var company = CompanyProfileStore.Load(ims);
            sDocumentMetadata = SalesDocumentDetails.Encode(new SalesDocumentDetails { Language = company.Language });
            sDocumentLanguage.SelectedItem = company.Language; sDocumentLanguageExplicit = false;
            SalesDocumentsSelectCountry(company.Country);
            SalesDocumentsRefreshActions();
        }
        /// <summary>
        /// Copies editor state onto the current document. Migrate folds the legacy text box values
        /// into the registration JSON for the selected country.
        /// </summary>
        void SalesDocumentsReadRegistration()
        {
            if (!salesDocumentsReady || sCur == null || sReadOnly) return;
            sCur.CustCountry = SalesDocumentsCountry();
            sRegistrationJson = PartyRegistration.Migrate(sCur.CustCountry, sRegistrationJson,
                sNif.Text, sNis.Text, sRc.Text, sAi.Text);
            sCur.CustRegistration = sRegistrationJson;
            // Runs before the metadata is written, so if validation throws, sCur keeps its old
            // DocumentMetadata.
            SalesDocumentRules.ValidateRegistration(sCur.CustCountry, sCur.CustRegistration);
            var details = SalesDocumentDetails.Decode(sDocumentMetadata);
            details.Language = Convert.ToString(sDocumentLanguage.SelectedItem);
            // COM sets "commercial" and TAX sets "tax", while a plain invoice clears the
            // presentation. PRO and QUO keep whatever was stored.
            var type = sType.SelectedItem as SalesDocumentChoice;
            string selectedType = type == null ? SalesDocumentsSelectedType() : type.Code;
            if (selectedType == "COM") details.Presentation = "commercial";
            else if (selectedType == "TAX") details.Presentation = "tax";
            else if (SalesDocumentsSelectedType() == "FAC") details.Presentation = "";
            sCur.DocumentMetadata = SalesDocumentDetails.Encode(details);
            sDocumentMetadata = sCur.DocumentMetadata;
            // Mirrors the migrated registration back into the legacy boxes and sCur's customer
            // fields.
            SalesDocumentsSyncLegacy();
        }
    }
}
