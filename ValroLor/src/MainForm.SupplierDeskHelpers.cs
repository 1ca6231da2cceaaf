using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValroLor
{
    // Supplier Desk: access checks, background requests, status line, retry identities and the small
    // control builders the buying and supplying pages are made of.
    public partial class MainForm : Form
    {
        /// <summary>
        /// Buying needs the purchasing plan feature and rights, supplying the sales ones, the same
        /// rules SupplierDeskApi.Require enforces. Every desk action also reads or writes the local
        /// SupplierDesk folder, so the data rights and a loaded (and, for writes, writable)
        /// inventory folder are part of the answer.
        /// </summary>
        private bool SdAllowed(bool buyer, bool write)
        {
            string side = buyer ? "purchasing" : "sales";
            if (!PlanAccess.Has(side) || !EmployeeAccess.Has(side + ".read") || !EmployeeAccess.Has("data.read")) return false;
            if (write && (!EmployeeAccess.Has(side + ".write") || !EmployeeAccess.Has("data.write"))) return false;
            return ims != null && ims.Loaded && (!write || !ims.ReadOnly);
        }

        private void SdRequire(bool buyer, bool write)
        {
            if (!SdAllowed(buyer, write)) throw new InvalidOperationException(SupplierDeskText.T("denied"));
        }

        private SupplierDeskStore SdStore()
        {
            return new SupplierDeskStore(ims);
        }

        /// <summary>
        /// Turns a server id into a record-name part. An id that is already short and made of
        /// letters, digits, dash and underscore is kept as it is, so "buyer-draft-" + id names the
        /// same record everywhere; anything else becomes its SHA-256 in hex.
        /// </summary>
        private static string SdSafe(string value)
        {
            value = value ?? "";
            if (value.Length <= 81 && Regex.IsMatch(value, "^[A-Za-z0-9_-]*$")) return value;
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }

        private void SdStatus(string key)
        {
            if (sdStatus == null) return;
            // Kept in sdLabels so a language change translates the current status as well.
            sdLabels[sdStatus] = key;
            sdStatus.Text = SupplierDeskText.T(key);
        }

        private void SdShowError(Exception ex)
        {
            if (sdStatus == null || sdStatus.IsDisposed) { Warn(ex.Message); return; }
            // The message is not a text key, so it is taken out of the language refresh.
            sdLabels.Remove(sdStatus);
            sdStatus.Text = ex.Message;
        }

        /// <summary>
        /// Returns the retry identity for a write. The same unchanged request (same key, same
        /// content apart from the identity) gets the identity it was given before, so retrying after
        /// a lost answer cannot apply it twice; any change gets a new one. The pair is kept in the
        /// SupplierDesk folder so it also survives a restart.
        /// </summary>
        private string SdPending(string key, Dictionary<string, object> request)
        {
            Dictionary<string, object> content = new Dictionary<string, object>(request);
            content.Remove("requestId");
            string fingerprint;
            using (SHA256 sha = SHA256.Create())
                fingerprint = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(SupplierDeskJson.Encode(content)))).Replace("-", "").ToLowerInvariant();
            string name = "pending-" + SdSafe(key);
            Dictionary<string, object> pending = SdStore().Load(name);
            Guid known;
            if (SdText(pending, "fingerprint") == fingerprint && Guid.TryParseExact(SdText(pending, "requestId"), "D", out known)) return known.ToString("D");
            string id = Guid.NewGuid().ToString("D");
            SdStore().Save(name, SdMap("requestId", id, "fingerprint", fingerprint));
            return id;
        }

        /// <summary>
        /// Runs one Supplier Desk request off the UI thread. The desk is busy meanwhile, so its
        /// guarded controls are disabled and no second request starts; the answer (or the failure)
        /// is handled back on the UI thread, where done runs after the busy state is cleared, so it
        /// may start the next request itself.
        /// </summary>
        private void SdRun(bool buyer, bool write, Func<Dictionary<string, object>> work, Action<Dictionary<string, object>> done)
        {
            SdRequire(buyer, write);
            if (sdBusy) throw new InvalidOperationException(SupplierDeskText.T("busy"));
            SupplierDeskApi.Configure(ims);
            sdBusy = true;
            SdStatus("busy");
            SupplierDeskRefreshAccess();
            Action<Dictionary<string, object>, Exception> finish = delegate (Dictionary<string, object> result, Exception error)
            {
                sdBusy = false;
                try
                {
                    if (error != null) { SdShowError(error); return; }
                    SdStatus("ready");
                    if (done != null) done(result);
                }
                catch (Exception ex) { SdShowError(ex); }
                finally { SupplierDeskRefreshAccess(); }
            };
            // Without a window (quiet runs, tests) there is no message loop to come back to, so
            // the request runs in line.
            if (Quiet.On || !IsHandleCreated)
            {
                Dictionary<string, object> result = null; Exception error = null;
                try { result = work(); }
                catch (Exception ex) { if (ex is OutOfMemoryException) throw; error = ex; }
                finish(result, error);
                return;
            }
            Task.Run(work).ContinueWith(task =>
            {
                Exception error = task.IsFaulted ? task.Exception.GetBaseException() : null;
                Dictionary<string, object> result = task.IsFaulted ? null : task.Result;
                try { BeginInvoke(new Action(() => finish(result, error))); }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// Saves both editors locally when the form closes. A failure must not stop the closing,
        /// so it is only logged.
        /// </summary>
        private void SdTrySaveEditors()
        {
            try { if (sdBuyerEditorDirty && sdBuyerTitle != null && SdAllowed(true, true)) SdSaveBuyerLocal(); }
            catch (Exception ex) { if (ex is OutOfMemoryException) throw; ErrorLog.Write(ex, "supplier desk buyer draft on close"); }
            try { if (sdSupplierView != null && sdConnection != "" && SdAllowed(false, true)) SdSaveSupplierLocal(); }
            catch (Exception ex) { if (ex is OutOfMemoryException) throw; ErrorLog.Write(ex, "supplier desk quote draft on close"); }
        }

        private void SupplierDeskLanguage()
        {
            if (pgSupplierDesk == null) return;
            foreach (KeyValuePair<Control, string> entry in sdLabels) entry.Key.Text = SupplierDeskText.T(entry.Value);
            foreach (KeyValuePair<DataGridViewColumn, string> entry in sdColumns) entry.Key.HeaderText = SupplierDeskText.T(entry.Value);
            // These captions add live values to their translated text.
            SdRevisionCaption();
            SdBuyerPublicCaption();
            SdCompanyPreferenceCaption();
            SdRefreshChatClocks();
        }

        /// <summary>
        /// Enables each guarded control for its side and right; supplier quotation controls also
        /// need the joined invitation to allow writing. Everything guarded is off while a request
        /// runs.
        /// </summary>
        private void SupplierDeskRefreshAccess()
        {
            if (pgSupplierDesk == null || IsDisposed) return;
            if (InvokeRequired) { try { BeginInvoke(new Action(SupplierDeskRefreshAccess)); } catch (InvalidOperationException) { } return; }
            bool supplierWrite = SdSupplierCanWrite();
            foreach (SdGuard guard in sdGuards)
                guard.Control.Enabled = !sdBusy && SdAllowed(guard.Buyer, guard.Write) && (!guard.SupplierScope || supplierWrite);
            foreach (DataGridView grid in sdBuyerGrids) grid.ReadOnly = sdBusy || !SdAllowed(true, true);
            foreach (DataGridView grid in sdSupplierGrids) grid.ReadOnly = sdBusy || !SdAllowed(false, true) || !supplierWrite;
            sdBuyingPage.Enabled = SdAllowed(true, false);
            sdSupplyingPage.Enabled = SdAllowed(false, false);
            SdRefreshChatClocks();
        }

        private void SdGuardControl(Control control, bool buyer, bool write)
        {
            // Joining and saving the local draft work without a joined invitation that allows
            // writing; the other supplier write controls act on the joined quotation.
            bool supplierScope = !buyer && write && control != sdJoinCode && control.Name != "sd-join" && control.Name != "sd-local";
            sdGuards.Add(new SdGuard { Control = control, Buyer = buyer, Write = write, SupplierScope = supplierScope });
        }

        private FlowLayoutPanel SdBar()
        {
            return new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(4, 2, 4, 2) };
        }

        /// <summary>
        /// A desk button named "sd-" + key (the tour finds it by that name). The click checks the
        /// access again and shows any failure in the status line.
        /// </summary>
        private Button SdButton(string key, Control parent, bool buyer, bool write, Action click)
        {
            Button button = new Button { Name = "sd-" + key, Text = SupplierDeskText.T(key), AutoSize = true, MinimumSize = new Size(80, 28), Margin = new Padding(3), UseMnemonic = false, FlatStyle = FlatStyle.System };
            button.Click += delegate
            {
                if (sdBusy) return;
                try { SdRequire(buyer, write); click(); }
                catch (Exception ex) { SdShowError(ex); }
            };
            sdLabels[button] = key;
            SdGuardControl(button, buyer, write);
            parent.Controls.Add(button);
            return button;
        }

        private Label SdLabel(string key)
        {
            Label label = new Label { Text = SupplierDeskText.T(key), AutoSize = true, MaximumSize = new Size(850, 0), Margin = new Padding(3, 8, 3, 3), UseMnemonic = false };
            sdLabels[label] = key;
            return label;
        }

        private TableLayoutPanel SdForm()
        {
            TableLayoutPanel form = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = 0, Padding = new Padding(6) };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return form;
        }

        private void SdFormRow(TableLayoutPanel form, string key, Control field)
        {
            int row = form.RowCount++;
            form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label label = SdLabel(key);
            label.Anchor = AnchorStyles.Left | AnchorStyles.Top;
            form.Controls.Add(label, 0, row);
            form.Controls.Add(field, 1, row);
        }

        private TextBox SdField(TableLayoutPanel form, string key, bool buyer, bool multiline)
        {
            TextBox box = new TextBox { Name = "sd-field-" + key, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top, Multiline = multiline };
            if (multiline) { box.Height = 60; box.ScrollBars = ScrollBars.Vertical; }
            SdFormRow(form, key, box);
            SdGuardControl(box, buyer, true);
            return box;
        }

        /// <summary>
        /// An optional date: unticked means no date. A new record starts the given number of days
        /// ahead.
        /// </summary>
        private DateTimePicker SdDateField(TableLayoutPanel form, string key, bool buyer, int days)
        {
            DateTimePicker picker = new DateTimePicker { Name = "sd-field-" + key, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Width = 160, Anchor = AnchorStyles.Left | AnchorStyles.Top };
            SdSetDate(picker, "", days);
            SdFormRow(form, key, picker);
            SdGuardControl(picker, buyer, true);
            return picker;
        }

        /// <summary>
        /// Shows a stored UTC time as a local date. The stored text is remembered, so an untouched
        /// picker gives back exactly what was loaded.
        /// </summary>
        private void SdSetDate(DateTimePicker picker, string text, int days)
        {
            text = text ?? "";
            DateTime value = DateTime.Today;
            bool known = text != "" && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value);
            if (known)
            {
                // A UTC time is shown as the local day; a plain date is taken as it is.
                if (value.Kind == DateTimeKind.Utc) value = value.ToLocalTime();
                known = value >= picker.MinDate && value <= picker.MaxDate;
            }
            // The value is set before Checked, because setting the value ticks the box again.
            if (known) { picker.Value = value; picker.Checked = true; }
            else if (days > 0) { picker.Value = DateTime.Today.AddDays(days); picker.Checked = true; }
            else { picker.Value = DateTime.Today; picker.Checked = false; }
            // A default date has no stored text; it is written out like a picked date.
            picker.Tag = new SdDateState { Original = known || days <= 0 ? text : null, Display = picker.Value, Checked = picker.Checked };
        }

        /// <summary>
        /// A picked date means the end of that local day, sent as UTC
        /// ("yyyy-MM-ddTHH:mm:ss.fffZ", as the RFQ quote links do); unticked gives "".
        /// </summary>
        private string SdDateText(DateTimePicker picker)
        {
            SdDateState state = picker.Tag as SdDateState;
            if (state != null && state.Original != null && state.Checked == picker.Checked && (!picker.Checked || picker.Value == state.Display)) return state.Original;
            if (!picker.Checked) return "";
            return DateTime.SpecifyKind(picker.Value.Date.AddHours(23).AddMinutes(59), DateTimeKind.Local).ToUniversalTime()
                .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        private static string SdDisplayTime(string value)
        {
            DateTime time;
            if (string.IsNullOrEmpty(value) || !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time)) return value ?? "";
            if (time.Kind == DateTimeKind.Utc) time = time.ToLocalTime();
            return time.ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Columns are named by their field key, so cells are read by key; editable grids let the
        /// user add and delete rows.
        /// </summary>
        private DataGridView SdGrid(bool editable, params string[] keys)
        {
            DataGridView grid = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = !editable, AllowUserToAddRows = editable, AllowUserToDeleteRows = editable,
                AllowUserToResizeRows = false, MultiSelect = false, RowHeadersVisible = editable,
                SelectionMode = editable ? DataGridViewSelectionMode.CellSelect : DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White
            };
            foreach (string key in keys)
            {
                DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn { Name = key, HeaderText = SupplierDeskText.T(key), SortMode = DataGridViewColumnSortMode.NotSortable };
                grid.Columns.Add(column);
                sdColumns[column] = key;
            }
            return grid;
        }

        private static string SdCell(DataGridViewRow row, string field)
        {
            object value = row.Cells[field].Value;
            return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }

        /// <summary>
        /// Rows show the given fields of each record, and each row's Tag keeps the record itself.
        /// </summary>
        private static void SdFillGrid(DataGridView grid, List<object> records, string[] fields)
        {
            grid.Rows.Clear();
            foreach (object item in records)
            {
                Dictionary<string, object> record = SdObj(item);
                int index = grid.Rows.Add(fields.Select(field => (object)SdText(record, field)).ToArray());
                grid.Rows[index].Tag = record;
            }
        }

        /// <summary>
        /// Checks a typed amount and returns its exact decimal text (Supplier Desk keeps amounts as
        /// decimal strings).
        /// </summary>
        private static string SdDecimal(string text, bool positive, bool blankAllowed)
        {
            text = (text ?? "").Trim();
            if (text == "")
            {
                if (blankAllowed) return "";
                throw new InvalidOperationException(SupplierDeskText.T("quantityReview"));
            }
            decimal value = SupplierDeskJson.Number(text);
            if (positive && value <= 0m) throw new InvalidOperationException(SupplierDeskText.T("quantityReview"));
            return text;
        }

        /// <summary>
        /// The enquiry revision a quotation answered: the published revision of that number, or the
        /// enquiry itself when it is that revision. Empty when it is unknown.
        /// </summary>
        private static Dictionary<string, object> SdQuoteSource(Dictionary<string, object> enquiry, string revision)
        {
            if (string.IsNullOrEmpty(revision)) return new Dictionary<string, object>();
            foreach (object value in SdArr(enquiry, "revisions"))
            {
                Dictionary<string, object> item = SdObj(value);
                string label = SdText(item, "revision") != "" ? SdText(item, "revision") : SdText(item, "publishedRevision");
                if (label == revision) return item;
            }
            string own = SdText(enquiry, "publishedRevision") != "" ? SdText(enquiry, "publishedRevision") : SdText(enquiry, "revision");
            return own == revision ? enquiry : new Dictionary<string, object>();
        }

        /// <summary>
        /// The shared enquiry as read-only text for the supplier: header, shared company details and
        /// the requested lines.
        /// </summary>
        private string SdEnquiryText(Dictionary<string, object> enquiry)
        {
            StringBuilder text = new StringBuilder();
            foreach (string field in new[] { "title", "company", "contact", "destination", "deadline", "notes" })
                text.AppendLine(SupplierDeskText.T(field) + ": " + (field == "deadline" ? SdDisplayTime(SdText(enquiry, field)) : SdText(enquiry, field)));
            object revision = SdValue(enquiry, "publishedRevision") ?? SdValue(enquiry, "revision");
            text.AppendLine(SupplierDeskText.T("revision") + ": " + Convert.ToString(revision, CultureInfo.InvariantCulture));
            SdAppendProfile(text, SdObj(enquiry, "businessProfile"));
            text.AppendLine();
            text.AppendLine(SupplierDeskText.T("lines"));
            int number = 0;
            foreach (object value in SdArr(enquiry, "lines"))
            {
                Dictionary<string, object> line = SdObj(value);
                text.AppendLine((++number).ToString(CultureInfo.InvariantCulture) + ". " + SdText(line, "brand") + " · " + SdText(line, "reference") + " · " + SdText(line, "description")
                    + " · " + SupplierDeskText.T("quantity") + ": " + SdText(line, "quantity") + " " + SdText(line, "unit"));
            }
            return text.ToString();
        }

        private static void SdAppendProfile(StringBuilder text, Dictionary<string, object> profile)
        {
            if (profile.Count == 0) return;
            foreach (string field in new[] { "address", "country", "language", "currency" })
                if (SdText(profile, field) != "") text.AppendLine(SupplierDeskText.T(field) + ": " + SdText(profile, field));
            foreach (object value in SdArr(profile, "identifiers"))
            {
                Dictionary<string, object> identifier = SdObj(value);
                text.AppendLine(SdText(identifier, "label") + ": " + SdText(identifier, "value"));
            }
        }

        /// <summary>
        /// One submitted quotation in full: its terms, then every offer beside the requested line of
        /// the enquiry revision it answered.
        /// </summary>
        private void SdQuoteDetails(Dictionary<string, object> quote, bool buyer)
        {
            SdRequire(buyer, false);
            Dictionary<string, object> enquiry = buyer ? sdBuyer : SdObj(sdSupplierView, "enquiry");
            Dictionary<string, object> source = SdQuoteSource(enquiry, SdText(quote, "enquiryRevision"));
            StringBuilder text = new StringBuilder();
            text.AppendLine(SupplierDeskText.T("revision") + ": " + SdText(quote, "revision"));
            text.AppendLine(SupplierDeskText.T("enquiryRevision") + ": " + SdText(quote, "enquiryRevision"));
            text.AppendLine(SupplierDeskText.T("submittedAt") + ": " + SdDisplayTime(SdText(quote, "submittedAt") != "" ? SdText(quote, "submittedAt") : SdText(quote, "createdAt")));
            foreach (string field in new[] { "company", "contact", "currency", "reference", "validUntil", "deliveryTerms", "notes" })
                text.AppendLine(SupplierDeskText.T(field) + ": " + (field == "validUntil" ? SdDisplayTime(SdText(quote, field)) : SdText(quote, field)));
            text.AppendLine(SupplierDeskText.T("total") + ": " + SupplierDeskOffers.TotalLabel(quote));
            SdAppendProfile(text, SdObj(quote, "businessProfile"));
            text.AppendLine();
            if (source.Count == 0) text.AppendLine(SupplierDeskText.T("sourceUnavailable"));
            List<Dictionary<string, object>> requested = SdArr(source, "lines").Select(SdObj).ToList();
            foreach (Dictionary<string, object> offer in SupplierDeskOffers.Flatten(quote))
            {
                Dictionary<string, object> line = requested.FirstOrDefault(l => SdText(l, "id") == SdText(offer, "lineId")) ?? new Dictionary<string, object>();
                text.AppendLine(SupplierDeskText.T("reference") + ": " + SdText(line, "brand") + " " + SdText(line, "reference") + " · " + SdText(line, "description") + " · " + SdText(line, "quantity") + " " + SdText(line, "unit"));
                text.AppendLine("  " + SupplierDeskText.T("manufacturer") + ": " + SdText(offer, "manufacturer") + " · " + SupplierDeskText.T("offeredReference") + ": " + SdText(offer, "offeredReference") + " · " + SdText(offer, "description"));
                text.AppendLine("  " + SupplierDeskText.T("quantity") + ": " + SdText(offer, "quantity") + " " + SdText(offer, "unit") + " · " + SupplierDeskText.T("unitPrice") + ": "
                    + (SdText(offer, "unitPrice") == "" ? SupplierDeskText.T("unquoted") : SdText(offer, "unitPrice") + " " + SdText(quote, "currency"))
                    + (SdText(offer, "lineTotal") != "" ? " · " + SupplierDeskText.T("lineTotal") + ": " + SdText(offer, "lineTotal") : ""));
                foreach (string field in new[] { "availability", "leadTime", "remarks" })
                    if (SdText(offer, field) != "") text.AppendLine("  " + SupplierDeskText.T(field) + ": " + SdText(offer, field));
                string evidence = SdEvidenceText(offer);
                if (evidence != "") text.AppendLine("  " + SupplierDeskText.T("evidence") + ":\r\n" + evidence);
                text.AppendLine();
            }
            SdReadDialog(SupplierDeskText.T("quoteDetails"), text.ToString());
        }

        private void SdReadDialog(string title, string text)
        {
            using (Form dialog = new Form { Text = title, Font = Font, Size = new Size(760, 540), MinimumSize = new Size(580, 400), StartPosition = FormStartPosition.CenterParent, BackColor = Color.FromArgb(247, 244, 235), MinimizeBox = false })
            {
                TextBox body = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = true, Text = text };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8) };
                Button close = new Button { Text = SupplierDeskText.T("closeReview"), AutoSize = true, DialogResult = DialogResult.Cancel };
                buttons.Controls.Add(close);
                dialog.Controls.Add(body); dialog.Controls.Add(buttons); dialog.CancelButton = close;
                dialog.ShowDialog(this);
            }
        }
    }
}
