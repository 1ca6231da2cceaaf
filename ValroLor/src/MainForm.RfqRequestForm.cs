/*
 * Builds the dialog for editing one RFQ request and holds the helpers that load saved trade-fair
 * exhibitors into the RFQ supplier list. The dialog shows the draft's lines in a grid whose rows
 * carry their RfqLine in Tag. Cell edits, detail fields and button actions write straight into
 * that draft object and persist it through RfqSave. Local closures share the draft, write and
 * editable state, so they must be re-pointed with draft = store.Draft whenever the store's current
 * draft may change. Access-change events keep the controls' enabled state current until the form
 * is disposed. The static helpers build and filter the supplier brand and role strings that the
 * import writes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using Microsoft.Web.WebView2.Core;
namespace ValroLor
{
    public partial class MainForm : Form
    {
        // Lines as typed, one per row.
        private Form RfqRequestFormFor(RfqRequest selected, bool unrelated)
        {
            // A null selection opens the store's current draft.
            var store = Rfq(); var draft = selected ?? store.Draft;
            // Archived means any request other than the current draft object; such a request is
            // only viewed, never edited.
            bool archived = selected != null && !ReferenceEquals(selected, store.Draft);
            // The write flag is fixed when the dialog opens, so an archived or unrelated request
            // stays read-only even if rights are granted later.
            bool write = !archived && !unrelated && RfqWriteAllowed;
            Button openDesk = null;
            // Unlike write, this is checked on every call, so it turns false as soon as rights are
            // withdrawn or the draft is marked sent.
            Func<bool> editable = () => write && RfqWriteAllowed && !store.DraftSent;
            Form f = new Form { Name = "rfqRequest", Text = RfqText.T("requestTitle"), StartPosition = FormStartPosition.CenterParent,
                Size = new Size(920, 620), MinimumSize = new Size(760, 500), ShowInTaskbar = false,
                MinimizeBox = false, Font = Font };
            var head = new Label { Name = "rfqHead", Dock = DockStyle.Top, AutoSize = false, Height = 34,
                Font = new Font("Tahoma", 11f, FontStyle.Bold), ForeColor = Color.Navy,
                Padding = new Padding(8, 8, 0, 0), UseMnemonic = false };
            // The caption shows the request number, or a not-sent marker while the number is
            // empty, then the line count, and the sent count only for archived or sent requests.
            // It also relabels the desk button depending on whether DeskId is set.
            Action caption = delegate
            {
                head.Text = RfqText.T("requestTitle") + "  "
                    + (draft.Number.Length > 0 ? draft.Number : "(" + RfqText.T("notSentYet") + ")")
                    + "  ·  " + RfqText.F("lines", draft.Lines.Count)
                    + (archived || store.DraftSent ? "  ·  " + RfqText.F("sentTo", store.SentCount(draft.Number)) : "");
                // The button is created further down, so calls made before that point skip it.
                if (openDesk != null) openDesk.Text = RfqText.T(string.IsNullOrEmpty(draft.DeskId) ? "openDesk" : "openLinkedDesk");
            };
            var grid = new DataGridView { Name = "rfqLines", Dock = DockStyle.Fill, AllowUserToAddRows = false,
                AllowUserToResizeRows = false, RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = SystemColors.Window, ReadOnly = !write, MultiSelect = true };
            // Text columns limit typed length; the qty column has no limit because its text is
            // parsed and rewritten.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "brand", HeaderText = RfqText.T("brand"), FillWeight = 16f, MaxInputLength = 80 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "reference", HeaderText = RfqText.T("reference"), FillWeight = 20f, MaxInputLength = 80 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "name", HeaderText = RfqText.T("partName"), FillWeight = 44f, MaxInputLength = 200 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "qty", HeaderText = RfqText.T("qty"), FillWeight = 10f,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "unit", HeaderText = RfqText.T("unit"), FillWeight = 10f, MaxInputLength = 20 });
            Label typedNote = null;
            // Rebuilds every row from draft.Lines. Each row's Tag holds its RfqLine, so later
            // edits and deletions act on the model object rather than on cell text.
            Action fill = delegate
            {
                grid.Rows.Clear();
                foreach (RfqLine l in draft.Lines)
                {
                    int i = grid.Rows.Add(l.Brand, l.Reference, l.Name, RfqMessage.Qty(l.Qty), l.Unit);
                    grid.Rows[i].Tag = l;
                    RfqMarkTyped(grid.Rows[i]);
                }
                caption();
                // typedNote is assigned after this closure is declared, hence the null check.
                if (typedNote != null) typedNote.Visible = draft.Lines.Any(l => l.Typed);
            };
            typedNote = new Label { Name = "rfqTypedNote", Dock = DockStyle.Top, AutoSize = false, Height = 26,
                Padding = new Padding(8, 4, 0, 0), ForeColor = Color.DarkOrange, UseMnemonic = false,
                Text = RfqText.T("typedNote"), Visible = draft.Lines.Any(l => l.Typed) };
            RfqFitLabel(typedNote, f);
            var empty = new Label { Name = "rfqEmpty", Dock = DockStyle.Top, AutoSize = false, Height = 26,
                Padding = new Padding(8, 4, 0, 0), ForeColor = Color.DimGray, UseMnemonic = false,
                Text = RfqText.T("empty") };
            // Nothing is saved for read-only views; the empty-list label and caption still refresh
            // on every real save.
            Action persist = delegate { if (write) { RfqSave(); empty.Visible = draft.Lines.Count == 0; caption(); } };
            grid.CellEndEdit += delegate(object sender, DataGridViewCellEventArgs e)
            {
                RfqGuarded(delegate
                {
                    // Rights may have changed or the draft may have been sent since the cell
                    // became editable, so the edit is dropped without touching the model.
                    if (!editable()) return;
                    DataGridViewRow row = grid.Rows[e.RowIndex];
                    RfqLine l = (RfqLine)row.Tag;
                    // A null cell value becomes an empty string before trimming.
                    string text = Convert.ToString(row.Cells[e.ColumnIndex].Value ?? "").Trim();
                    string col = grid.Columns[e.ColumnIndex].Name;
                    if (col == "qty")
                    {
                        decimal qty;
                        // Invalid quantity text keeps the old value. The cell is rewritten from
                        // l.Qty in both cases so it always shows the formatted quantity.
                        if (RfqTryQty(text, out qty)) l.Qty = qty; else Warn(RfqText.T("badQty"));
                        row.Cells[e.ColumnIndex].Value = RfqMessage.Qty(l.Qty);
                    }
                    else if (col == "reference")
                    {
                        string oldReference = l.Reference;
                        // An empty reference is refused and the cell is restored to the previous
                        // reference.
                        if (text.Length > 0) l.Reference = text; else row.Cells[e.ColumnIndex].Value = l.Reference;
                        // Changing the reference or the brand clears the Typed flag and the orange
                        // marking. The note hides once no typed line is left. Name and unit edits
                        // keep the flag.
                        if (l.Typed && l.Reference != oldReference)
                        {
                            l.Typed = false; RfqMarkTyped(row); typedNote.Visible = draft.Lines.Any(x => x.Typed);
                        }
                    }
                    else if (col == "brand")
                    {
                        bool changed = l.Brand != text;
                        l.Brand = text;
                        if (l.Typed && changed)
                        {
                            l.Typed = false; RfqMarkTyped(row); typedNote.Visible = draft.Lines.Any(x => x.Typed);
                        }
                    }
                    else if (col == "name") l.Name = text;
                    else if (col == "unit") l.Unit = text.Length > 0 ? text : "pcs";
                    // Every finished cell edit unlinks the draft from its desk, even when the
                    // value did not change.
                    draft.DeskId = "";
                    persist();
                });
            };
            Action removeSelected = delegate { RfqGuarded(delegate
            {
                if (!editable()) return;
                // Selected rows are turned into model objects first, because fill clears the grid
                // rows.
                List<RfqLine> gone = grid.SelectedRows.Cast<DataGridViewRow>().Select(r => (RfqLine)r.Tag).ToList();
                if (gone.Count == 0) return;
                foreach (RfqLine l in gone) draft.Lines.Remove(l);
                draft.DeskId = ""; fill(); persist();
            }); };
            grid.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Delete removes lines only outside cell edit mode, so within an open cell editor
                // the key still edits text.
                if (e.KeyCode == Keys.Delete && editable() && !grid.IsCurrentCellInEditMode)
                {
                    removeSelected(); e.Handled = true;
                }
            };
            // Four columns: label, wide field (60%), label, narrower field (40%).
            var details = new TableLayoutPanel { Name = "rfqDetails", Dock = DockStyle.Bottom, AutoSize = true,
                ColumnCount = 4, Padding = new Padding(8, 6, 8, 2) };
            details.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60f));
            details.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40f));
            var deliver = new TextBox { Name = "rfqDeliver", Dock = DockStyle.Fill, MaxLength = 200, Text = draft.DeliverTo, ReadOnly = !write };
            var reply = new DateTimePicker { Name = "rfqReplyBy", Format = DateTimePickerFormat.Short,
                ShowCheckBox = true, Width = 140, Enabled = write };
            DateTime parsed;
            // ReplyBy is stored as invariant yyyy-MM-dd. If it does not parse and the user has not
            // switched the date off on an editable, unlinked draft, a default date is set and
            // written into the draft. Otherwise the default is only shown, unchecked.
            if (DateTime.TryParseExact(draft.ReplyBy, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed)) { reply.Value = parsed; reply.Checked = true; }
            else if (!draft.ReplyByOff && editable() && draft.DeskId.Length == 0)
            {
                reply.Value = RfqDefaultReplyBy(DateTime.Today);
                reply.Checked = true;
                draft.ReplyBy = reply.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            }
            else { reply.Value = RfqDefaultReplyBy(DateTime.Today); reply.Checked = false; }
            bool replyShowing = false;
            // For an unchecked picker, this re-applies the current value while checked and then
            // unchecks it again. replyShowing keeps ValueChanged from running capture during this
            // toggle.
            reply.HandleCreated += delegate
            {
                if (reply.Checked) return;
                replyShowing = true;
                try { DateTime value = reply.Value; reply.Checked = true; reply.Value = value; reply.Checked = false; }
                finally { replyShowing = false; }
            };
            var notes = new TextBox { Name = "rfqNotes", Dock = DockStyle.Fill, Multiline = true, Height = 50,
                MaxLength = 2000, ScrollBars = ScrollBars.Vertical, Text = draft.Notes, ReadOnly = !write };
            // The company address is only a default for requests not linked to a desk.
            if (draft.DeliverTo.Length == 0 && editable() && string.IsNullOrEmpty(draft.DeskId))
                try { var c = CompanyProfileStore.Load(ims); deliver.Text = c.Address.Replace("\r\n", ", ").Replace("\n", ", ").Trim(); }
                catch (Exception e) { if (e is OutOfMemoryException) throw; }
            // Row 0 holds deliver-to and reply-by side by side; row 1 holds notes spanning columns
            // 1 to 3.
            details.Controls.Add(RfqLabel("deliverTo"), 0, 0); details.Controls.Add(deliver, 1, 0);
            details.Controls.Add(RfqLabel("replyBy"), 2, 0); details.Controls.Add(reply, 3, 0);
            details.Controls.Add(RfqLabel("notes"), 0, 1); details.Controls.Add(notes, 1, 1);
            details.SetColumnSpan(notes, 3);
            // Copies the three detail fields into the draft and saves. Any difference first clears
            // DeskId. ReplyByOff then follows the checkbox only if the date changed or the draft
            // is unlinked. Example: a linked draft with nothing changed keeps its ReplyByOff;
            // editing only the notes clears DeskId, so ReplyByOff is refreshed too.
            Action capture = delegate
            {
                if (!editable()) return;
                string newReplyBy = reply.Checked ? reply.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "";
                if (draft.DeliverTo != deliver.Text.Trim() || draft.Notes != notes.Text.Trim() || draft.ReplyBy != newReplyBy) draft.DeskId = "";
                draft.DeliverTo = deliver.Text.Trim(); draft.Notes = notes.Text.Trim();
                if (draft.ReplyBy != newReplyBy || string.IsNullOrEmpty(draft.DeskId)) draft.ReplyByOff = !reply.Checked;
                // Saves on every editable capture, even when no field changed.
                draft.ReplyBy = newReplyBy; RfqSave();
            };
            // Text boxes commit when focus leaves; the picker commits on each value change, except
            // during programmatic toggles.
            deliver.Leave += delegate { RfqGuarded(capture); };
            notes.Leave += delegate { RfqGuarded(capture); };
            reply.ValueChanged += delegate { if (!replyShowing) RfqGuarded(capture); };
            // Right-to-left flow puts the first-added button, close, at the far right.
            var buttons = new FlowLayoutPanel { Name = "rfqButtons", Dock = DockStyle.Bottom, AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6), WrapContents = true };
            Button close = RfqButton(buttons, "close"); close.DialogResult = DialogResult.Cancel;
            f.CancelButton = close;
            Button send = RfqButton(buttons, "chooseSend");
            send.Font = new Font(Font, FontStyle.Bold); send.Name = "rfqChooseSend";
            Button excel = RfqButton(buttons, "excel");
            Button clear = RfqButton(buttons, "newRequest");
            Button remove = RfqButton(buttons, "removeLine");
            // These actions stay disabled for archived or unrelated requests, whatever rights
            // arrive later.
            send.Enabled = excel.Enabled = clear.Enabled = remove.Enabled = write;
            openDesk = RfqButton(buttons, "openDesk"); openDesk.Name = "rfqOpenDesk";
            openDesk.Visible = SdAllowed(true, false);
            // Commits a pending cell edit and the detail fields before handing the draft to the
            // desk view, then closes this dialog.
            openDesk.Click += delegate { RfqGuarded(delegate { RequireRfqDeskRead(); grid.EndEdit(); capture(); ShowRfqBuyer(draft); f.Close(); }); };
            // Applies editable to the edit controls only; after sending, editing locks while send,
            // Excel and new-request keep their own state.
            Action lockSent = delegate
            {
                bool canEdit = editable();
                grid.ReadOnly = !canEdit; remove.Enabled = canEdit;
                deliver.ReadOnly = notes.ReadOnly = !canEdit; reply.Enabled = canEdit;
            };
            // Skips a form that is closing. Button states are always capped by the write flag
            // taken at open.
            Action refreshAccess = delegate
            {
                if (f.IsDisposed || f.Disposing) return;
                openDesk.Visible = RfqReadAllowed && SdAllowed(true, false);
                send.Enabled = excel.Enabled = clear.Enabled = write && RfqWriteAllowed;
                lockSent();
            };
            // The access events may be raised off the UI thread, so the refresh is marshalled with
            // BeginInvoke. Events arriving before the handle exists are ignored; the Shown refresh
            // covers them.
            EventHandler accessChanged = delegate
            {
                if (!f.IsHandleCreated || f.IsDisposed || f.Disposing) return;
                if (f.InvokeRequired) f.BeginInvoke((Delegate)refreshAccess);
                else refreshAccess();
            };
            // Refreshes once when shown, in case rights changed between building the form and its
            // first display.
            f.Shown += delegate { refreshAccess(); };
            PlanAccess.Changed += accessChanged; EmployeeAccess.Changed += accessChanged;
            // The access events outlive the form, so the handlers are removed on dispose to stop
            // them running against a dead form.
            f.Disposed += delegate
            { PlanAccess.Changed -= accessChanged; EmployeeAccess.Changed -= accessChanged; };
            remove.Click += delegate { removeSelected(); };
            // Does nothing for an empty unsent draft. A sent draft is archived; an unsent one is
            // emptied in place, losing its number and desk link. Both paths reset the reply date
            // to the default, checked, with ReplyByOff cleared.
            clear.Click += delegate { RfqGuarded(delegate
            {
                if (draft.Lines.Count == 0 && !store.DraftSent) return;
                if (Quiet.Box(f, RfqText.T(store.DraftSent ? "newRequestAsk" : "clearAsk"),
                        "Tellelio & Nordara Software", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                if (store.DraftSent) store.Archive();
                else { draft.Lines.Clear(); draft.Number = ""; draft.DeskId = ""; }
                // Re-reads the store's draft so caption, fill, capture and later edits all act on
                // the current draft after archiving.
                draft = store.Draft;
                deliver.Text = draft.DeliverTo; notes.Text = draft.Notes;
                // Suppresses capture while the picker is reset; the value is written into the
                // draft explicitly just after.
                replyShowing = true;
                try { reply.Checked = true; reply.Value = RfqDefaultReplyBy(DateTime.Today); }
                finally { replyShowing = false; }
                draft.ReplyBy = reply.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); draft.ReplyByOff = false;
                // persist saves only when write is true; lockSent reopens editing for the fresh
                // draft.
                fill(); persist(); empty.Visible = draft.Lines.Count == 0; lockSent();
            }); };
            excel.Click += delegate { RfqGuarded(delegate
            {
                // Commits the detail fields first so the workbook includes them.
                capture();
                if (draft.Lines.Count == 0) { Warn(RfqText.T("empty")); return; }
                // The default file name is the request number, or "request" before one exists.
                using (SaveFileDialog dlg = new SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx",
                    FileName = (draft.Number.Length > 0 ? draft.Number : "request") + ".xlsx" })
                {
                    if (dlg.ShowDialog(f) != DialogResult.OK) return;
                    CompanyProfile me = CompanyProfileStore.Load(ims);
                    string ignored;
                    // The sender name comes from the company profile and the mail account; the
                    // load's out message is not used.
                    File.WriteAllBytes(dlg.FileName, RfqMessage.Excel(draft, RfqMessage.SenderName(me, MailAccountStore.Load(ims.Folder, out ignored)),
                        RfqUiLanguage()));
                }
            }); };
            // After the send dialog returns, the draft is re-read and the grid refilled; lockSent
            // then locks editing if the draft is now sent.
            send.Click += delegate { RfqGuarded(delegate
            {
                grid.EndEdit(); capture();
                if (draft.Lines.Count == 0) { Warn(RfqText.T("empty")); return; }
                ShowRfqSend(f);
                draft = store.Draft;
                fill(); empty.Visible = draft.Lines.Count == 0;
                lockSent();
            }); };
            // Closing commits any pending cell edit and the detail fields.
            f.FormClosing += delegate { RfqGuarded(delegate { grid.EndEdit(); capture(); }); };
            // Docked controls added later are laid out outside earlier ones. The filled grid
            // therefore takes the remaining space, and head, added last, sits above the optional
            // context label.
            f.Controls.Add(grid); f.Controls.Add(typedNote); f.Controls.Add(empty); f.Controls.Add(details); f.Controls.Add(buttons);
            if (unrelated || archived)
            {
                Label context = new Label { Name = "rfqLinkContext", Dock = DockStyle.Top, AutoSize = true,
                    Padding = new Padding(8, 3, 8, 3), Text = RfqText.T(archived ? "linkedHistory" : "unlinkedCurrent") };
                f.Controls.Add(context);
            }
            f.Controls.Add(head);
            // Initial population; the empty label and lock state are set right after from the same
            // draft.
            fill();
            empty.Visible = draft.Lines.Count == 0; lockSent();
            return f;
        }
        // Typed rows are shown in dark orange, with an explanatory tooltip on brand and reference.
        private static void RfqMarkTyped(DataGridViewRow row)
        {
            // Rows without an RfqLine tag are shown as not typed.
            RfqLine l = row.Tag as RfqLine;
            bool typed = l != null && l.Typed;
            row.DefaultCellStyle.ForeColor = typed ? Color.DarkOrange : Color.Empty;
            // Cells are looked up by column name, so the grid must have brand and reference
            // columns.
            foreach (string name in new[] { "brand", "reference" }) row.Cells[name].ToolTipText = typed ? RfqText.T("typedTip") : "";
        }

        // Grows the label so its wrapped text fits the form's client width.
        private static void RfqFitLabel(Label label, Form form)
        {
            Action fit = delegate
            {
                // The label is never measured narrower than ReadableFairDetails. Height is the
                // word-wrapped text height plus vertical padding and 6 pixels.
                int width = Math.Max(ReadableFairDetails, form.ClientSize.Width - label.Padding.Horizontal - 8);
                label.Height = TextRenderer.MeasureText(label.Text, label.Font, new Size(width, 0), TextFormatFlags.WordBreak).Height
                    + label.Padding.Vertical + 6;
            };
            // Recomputed on Load and on every resize, since wrapping changes with width.
            form.Load += delegate { fit(); }; form.Resize += delegate { fit(); };
        }

        private static Label RfqLabel(string key)
        {
            // Mnemonics are off so an ampersand in translated text shows literally.
            return new Label { Text = RfqText.T(key), AutoSize = true, Margin = new Padding(3, 7, 6, 3), UseMnemonic = false };
        }

        private static Button RfqButton(Control parent, string key)
        {
            // The control name is "rfq-" plus the key, for example "rfq-close"; some callers
            // rename buttons afterwards.
            Button b = new Button { Text = RfqText.T(key), AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(90, 28),
                Padding = new Padding(6, 0, 6, 0),
                FlatStyle = FlatStyle.System, Name = "rfq-" + key, UseMnemonic = false };
            parent.Controls.Add(b);
            return b;
        }

        private static string RfqUiLanguage()
        {
            // When Extended is true for the current UI language, the English entry is used;
            // otherwise L.Cur indexes RfqMessage.Languages directly.
            return RfqMessage.Languages[AdditionalUiLanguages.Extended(L.Cur) ? (int)KKLanguage.EN : L.Cur];
        }

        // Existing saved exhibitor rows are copied into RFQ suppliers only when absent.
        private void RfqSyncFairSuppliers()
        {
            // Returns silently unless the data set is loaded and both the plan and the employee
            // allow trade fairs.
            if (ims == null || !ims.Loaded || !PlanAccess.Has("tradefairs") || !EmployeeAccess.Has("tradefairs.read")) return;
            string folder = Path.Combine(ims.Folder, "TradeFairs");
            // With no saved-suppliers database there is nothing to import.
            if (!File.Exists(Path.Combine(folder, "saved-suppliers.sqlite3"))) return;
            RfqStore store = Rfq(); bool imported = false; DateTime when = DateTime.UtcNow;
            // When the supplier list cannot be read, the user is warned and nothing is imported.
            if (store.SuppliersUnreadable) { Warn(RfqText.T("suppliersUnreadable")); return; }
            using (var fair = new FairSavedSupplierStore(folder, true))
                foreach (FairSavedSupplier row in fair.List(null))
                {
                    if (row == null || row.Result == null || row.Result.Exhibitor == null) continue;
                    // Imported suppliers get the id "fair-" plus the saved row id. Existing ones
                    // are skipped, so re-running never changes a supplier already imported.
                    string id = "fair-" + row.Id;
                    if (store.FindSupplier(id) != null) continue;
                    FairExhibitor e = row.Result.Exhibitor;
                    // The source text is "Fair Year", trimmed, or empty when the result has no
                    // edition.
                    RfqSupplier s = store.Upsert(id, e.Name, e.Country, e.Website, RfqBrands(row.Result),
                        RfqRoles(e), (row.Result.Edition == null ? "" : row.Result.Edition.Fair + " " + row.Result.Edition.Year).Trim(),
                        row.Id, when);
                    // Only a valid e-mail address or a phone number with at least seven digits is copied.
                    if (MailPresets.LooksLikeAddress(e.Email)) RfqStore.AddContact(s, "email", e.Email.Trim(), e.ProfileUrl, "", true, when);
                    if (RfqStore.Digits(e.Phone).Length >= 7) RfqStore.AddContact(s, "phone", e.Phone.Trim(), e.ProfileUrl, "", true, when);
                    imported = true;
                }
            // Saves only when something was imported and writing is allowed; otherwise the
            // additions stay only in memory.
            if (imported && RfqWriteAllowed) RfqSave();
        }
        /// <summary>
        /// Merges exhibitor brands with matched brands, drops blanks, trims, and removes duplicates
        /// case-insensitively, keeping the first spelling. Example: "ABC", " abc " and a blank
        /// brand give "ABC".
        /// </summary>
        private static string RfqBrands(FairResult r)
        {
            var brands = new List<string>();
            if (r.Exhibitor != null && r.Exhibitor.Brands != null)
                brands.AddRange(r.Exhibitor.Brands.Where(b => b != null).Select(b => b.Brand));
            if (r.Matches != null) brands.AddRange(r.Matches.Where(b => b != null).Select(b => b.Brand));
            return string.Join(", ", brands.Where(b => !string.IsNullOrWhiteSpace(b)).Select(b => b.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        }
        /// <summary>
        /// Joins non-empty role keys with duplicates removed (case-sensitive); returns an empty
        /// string when there are no roles.
        /// </summary>
        private static string RfqRoles(FairExhibitor e)
        {
            if (e != null && e.SupplierRoles != null)
                return string.Join(", ", e.SupplierRoles.Where(r => r != null && r.Role.Length > 0).Select(r => r.Role).Distinct().ToArray());
            return "";
        }
        /// <summary>
        /// Each comma-separated role key is translated through the "fairRole_" prefix; blank
        /// entries are dropped.
        /// </summary>
        private static string RfqRoleText(string roles)
        {
            return string.Join(", ", (roles ?? "").Split(new[]{','}, StringSplitOptions.RemoveEmptyEntries).Select(r => r.Trim()).Where(r => r.Length > 0).Select(r => L.T("fairRole_"+r)).ToArray());
        }
        /// <summary>
        /// Type 0 or below accepts all. Type 1 is any manufacturer or OE role, type 2 authorized
        /// distributor, and any other positive type reseller. Example: "reseller, oe_supplier"
        /// matches types 1 and 3 but not 2.
        /// </summary>
        private static bool RfqTypeMatches(string roles, int type)
        {
            if (type <= 0) return true;
            List<string> r = (roles ?? "").Split(',').Select(x => x.Trim()).ToList();
            if (type == 1) return r.Contains("component_manufacturer") || r.Contains("aftermarket_manufacturer") || r.Contains("oe_supplier");
            if (type == 2) return r.Contains("authorized_distributor");
            return r.Contains("reseller");
        }
        /// <summary>
        /// Filter and supplier brands both split on commas or semicolons. An empty filter matches
        /// everything; otherwise one whole-name, case-insensitive match is enough. Example: filter
        /// "abc; XYZ" matches "ABC, DEF", but "AB" does not.
        /// </summary>
        private static bool RfqBrandMatches(string supplierBrands, string filter)
        {
            List<string> wanted = (filter ?? "").Split(new[]{',',';'}, StringSplitOptions.RemoveEmptyEntries).Select(b => b.Trim()).Where(b => b.Length > 0).ToList();
            if (wanted.Count == 0) return true;
            string have = supplierBrands ?? ""; var brands = have.Split(new[]{',',';'}, StringSplitOptions.RemoveEmptyEntries).Select(b => b.Trim()).Where(b => b.Length > 0).ToList();
            return wanted.Any(b => brands.Any(x => string.Equals(x, b, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
